using System.Configuration;

namespace ControllerLib.Properties
{
    /// <summary>
    /// The user's settings, kept between runs
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Address of the controller; the default is the drivers' default address.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("192.168.0.99")]
        public string IPAddress
        {
            get { return (string)this[nameof(IPAddress)]; }
            set { this[nameof(IPAddress)] = value; }
        }
    }
}
