using System.Configuration;

namespace xdeltagui
{
    // The user's settings, kept between runs, as a Settings.settings designer file gives them.
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the one shared instance so reads and writes from different threads
        /// are locked.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// User-scoped, so Save stores it per user; empty until first saved.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string xdeltaPath
        {
            get { return (string)this["xdeltaPath"]; }
            set { this["xdeltaPath"] = value; }
        }
    }
}
