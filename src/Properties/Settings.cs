/*
 * Gives typed access to the persisted user settings through one shared instance; AntennaPower
 * reads false until another value is saved.
 */
using System.Configuration;

namespace C2Xpert.Properties
{
    /// <summary>
    /// The user settings, kept between runs.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// The Synchronized wrapper puts reads and writes from several threads behind a lock.
        /// </summary>
        private static Settings _defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return _defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AntennaPower
        {
            get { return (bool)this["AntennaPower"]; }
            set { this["AntennaPower"] = value; }
        }
    }
}
