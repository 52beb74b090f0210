using System.Configuration;

namespace SeltaVan.Properties
{
    /// <summary>
    /// The user's settings of the agent, kept in the user's config file.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single instance so that settings can be read and written from
        /// several threads.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The default of 3 is stored as a byte; the preferences form shows it clamped to the Info
        /// to Debug range.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("3")]
        public byte LogLevel
        {
            get { return (byte)this[nameof(LogLevel)]; }
            set { this[nameof(LogLevel)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ResetProxy
        {
            get { return (bool)this[nameof(ResetProxy)]; }
            set { this[nameof(ResetProxy)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string AutoConfigURL
        {
            get { return (string)this[nameof(AutoConfigURL)]; }
            set { this[nameof(AutoConfigURL)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int ProxyEnable
        {
            get { return (int)this[nameof(ProxyEnable)]; }
            set { this[nameof(ProxyEnable)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool UpgradeRequired
        {
            get { return (bool)this[nameof(UpgradeRequired)]; }
            set { this[nameof(UpgradeRequired)] = value; }
        }
    }
}
