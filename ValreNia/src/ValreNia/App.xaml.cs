using System.Windows;

namespace ValreNia
{
    public partial class App : Application
    {
        /// <summary>
        /// Opens the connect window in this program's own branding.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            new ConnectDeviceWindow(false).Show();
        }
    }
}
