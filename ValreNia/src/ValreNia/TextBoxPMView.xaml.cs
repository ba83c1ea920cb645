/*
 * A numeric text box with minus and plus buttons: each click changes the parsed value by 20
 * percent, at least 1, and stores the result in FieldValue of the MinMaxModel data context. Typed
 * input is limited to digits, and Enter commits the text binding immediately.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace ValreNia
{
    public partial class TextBoxPMView : UserControl
    {
        DateTime lastMinus = DateTime.MinValue, lastPlus = DateTime.MinValue;
        public TextBoxPMView()
        {
            InitializeComponent();
        }
        private void MinusDown(object sender, RoutedEventArgs e)
        {
            int value = 0;
            // Unparsable text leaves the value unchanged. For example, 10 steps down by 2 to 8,
            // and 3 steps down by the minimum of 1 to 2. The result never drops below 1.
            if (int.TryParse(TextField.Text, out value))
            {
                double minus = Math.Max(1, 0.2 * value);
                value -= (int)minus;
                value = Math.Max(1, value);
                (this.DataContext as MinMaxModel).FieldValue = value;
            }
        }
        private void PlusDown(object sender, RoutedEventArgs e)
        {
            int value = 0;
            if (int.TryParse(TextField.Text, out value))
            {
                // Fractional steps are truncated, so 7 gives 1.4 and becomes 8, while 10 becomes
                // 12. No upper bound is applied here.
                double plus = Math.Max(1, 0.2 * value);
                value += (int)plus;
                (this.DataContext as MinMaxModel).FieldValue = value;
            }
        }
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Rejects any composition containing a non-digit, so minus signs and decimal points
            // cannot be typed.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void TextField_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter pushes the typed text to the bound ViewText at once, without waiting for the
            // binding's normal update trigger.
            if (e.Key == Key.Enter)
            {
                var textBox = sender as TextBox;
                if (textBox != null)
                {
                    // Get the binding expression from the text box
                    BindingExpression bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
                    if (bindingExpression != null)
                    {
                        // Update the binding source manually
                        bindingExpression.UpdateSource();
                    }
                }
            }
        }
    }
}
