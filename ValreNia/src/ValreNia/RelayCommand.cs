using System;
using System.Windows.Input;

namespace ValreNia
{
    /// <summary>
    /// A command that runs the given action; without a can-execute test it can always run
    /// </summary>
    public class RelayCommand : ICommand
    {
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        /// <summary>
        /// WPF asks again whenever its CommandManager suggests it, as after input.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return canExecute?.Invoke(parameter) ?? true;
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }

        private readonly Action<object> execute;

        private readonly Predicate<object> canExecute;
    }
}
