using System.ComponentModel;
using System.Windows;

namespace ValreNia
{
    /// <summary>
    /// Asks for the address of a device and opens the main window once it is connected
    /// </summary>
    public partial class ConnectDeviceWindow : Window
    {
        private readonly bool forPELMEVEX;

        private readonly RALLENIADevice device = new RALLENIADevice();

        public ConnectDeviceWindow(bool forPELMEVEX)
        {
            this.forPELMEVEX = forPELMEVEX;
            DataContext = device;
            device.PropertyChanged += Device_PropertyChanged;
            InitializeComponent();
        }

        private void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The device's reading worker raises this too, so the switch runs once on the UI
            // thread.
            Dispatcher.Invoke(() =>
            {
                if (!device.Connected || !IsVisible)
                    return;
                device.PropertyChanged -= Device_PropertyChanged;
                new MainWindow(device, forPELMEVEX).Show();
                Close();
            });
        }
    }
}
