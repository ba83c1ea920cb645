/*
 * Main device window: it takes an already-created device and binds the UI to it as the data
 * context. It then picks the title, the icon and a set of four images from embedded pack resources
 * according to the forPELMEVEX flag. The device drives the window through two events: a lost
 * connection replaces this window with a new connection window, and an about request shows the
 * assembly name and version. Resizing scales the whole root grid against a 700 by 600 design size.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ValreNia
    {
    public partial class MainWindow : Window, INotifyPropertyChanged
        {
        /// <summary>
        /// Set once in the constructor and kept so that a lost connection reopens the connection
        /// window in the same mode.
        /// </summary>
        private readonly bool forPELMEVEX;

        public RALLENIADevice Device { get; set; } = new RALLENIADevice();

        /// <summary>
        /// The passed device replaces the default instance from the property initializer. The
        /// handlers are attached before InitializeComponent, so the bindings already see the final
        /// data context.
        /// </summary>
        public MainWindow(RALLENIADevice device, bool forPELMEVEX)
            {
            this.forPELMEVEX = forPELMEVEX;
            Device = device;
            this.DataContext = Device;
            Device.ConnectionLost += Device_ConnectionLost;
            Device.ShowAboutWindow += Device_ShowAboutWindow;
            InitializeComponent();
            if (forPELMEVEX)
                {
                Title = "PELMEVEX ELECTRONIC Flashcontroller AO000655 " + device.DeviceIPAddress;
                Icon = new BitmapImage(new Uri("pack://application:,,,/PelmevexClient;component/pelmevex/1080x1080px_PELMEVEX_Logo.jpg"));
                controllerGeneralImage.Source = new BitmapImage(new Uri("pack://application:,,,/PelmevexClient;component/pelmevex/RALLENIA-52-Client-Grafiken_OEM.jpg"));
                buttonReset.Content = "Factory reset";
                buttonSaveToController.Content = "Save all settings to controller";
                // Overwrites the image list on the device's RALLENIA object in both branches, so
                // any list it held before is replaced.
                device.RALLENIA.Images = new List<BitmapImage>()
                    {
                    new BitmapImage(new Uri(@"pack://application:,,,/PelmevexClient;component/pelmevex/RALLENIA-52-Client-Grafiken_OEM3.jpg")),
                    new BitmapImage(new Uri(@"pack://application:,,,/PelmevexClient;component/pelmevex/RALLENIA-52-Client-Grafiken_OEM4.jpg")),
                    new BitmapImage(new Uri(@"pack://application:,,,/PelmevexClient;component/pelmevex/RALLENIA-52-Client-Grafiken_OEM5.jpg")),
                    new BitmapImage(new Uri(@"pack://application:,,,/PelmevexClient;component/pelmevex/RALLENIA-52-Client-Grafiken_OEM6.jpg")),
                    };
                }
            else
                {
                Title = "RALLENIA-52 Client " + device.DeviceIPAddress;
                device.RALLENIA.Images = new List<BitmapImage>()
                    {
                    new BitmapImage(new Uri(@"pack://application:,,,/ValreNia;component/melretra/RALLENIA-52-Client-Grafiken_MELRETRA3.jpg")),
                    new BitmapImage(new Uri(@"pack://application:,,,/ValreNia;component/melretra/RALLENIA-52-Client-Grafiken_MELRETRA4.jpg")),
                    new BitmapImage(new Uri(@"pack://application:,,,/ValreNia;component/melretra/RALLENIA-52-Client-Grafiken_MELRETRA5.jpg")),
                    new BitmapImage(new Uri(@"pack://application:,,,/ValreNia;component/melretra/RALLENIA-52-Client-Grafiken_MELRETRA6.jpg")),
                    };
                }
            }

        private void Device_ConnectionLost(object sender, EventArgs e)
            {
            // Invoke runs the body on the window's UI thread, so this also works if the event is
            // raised on another thread.
            Dispatcher.Invoke(() =>
            {
                // The new connection window is shown before this window closes.
                var cd = new ConnectDeviceWindow(forPELMEVEX);
                cd.Show();
                Close();
            });
            }

        private void Device_ShowAboutWindow(object sender, EventArgs e)
            {
            // Name and Version come from the assembly that contains this class.
            var program = System.Reflection.Assembly.GetExecutingAssembly().GetName();
            MessageBox.Show(this, "RALLENIA-52 Client " + program.Name + " " + program.Version, "About");
            }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given property name; nothing happens when no handler is
        /// attached.
        /// </summary>
        protected void OnPropertyChanged(string name)
            {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }

        /// <summary>
        /// Scales against a 700 by 600 base, so a 1400 by 900 window gives ScaleX 2 and ScaleY 1.5.
        /// The root Content must be a Grid whose LayoutTransform is a ScaleTransform, or the casts
        /// throw.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
            {
            ((ScaleTransform)((Grid)this.Content).LayoutTransform).ScaleX = e.NewSize.Width / 700;
            ((ScaleTransform)((Grid)this.Content).LayoutTransform).ScaleY = e.NewSize.Height / 600;
            }
        }
    }
