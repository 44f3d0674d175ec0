/*
 * Gives one synchronized settings instance with a single user-scoped flag, ShowNotifications, true
 * by default; changes persist only after the inherited Save is called.
 */
using System.Configuration;

namespace WPFClient.Properties
{
    /// <summary>
    /// The program's user settings, kept by Save().
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool ShowNotifications
        {
            get { return (bool)this["ShowNotifications"]; }
            set { this["ShowNotifications"] = value; }
        }
    }
}
