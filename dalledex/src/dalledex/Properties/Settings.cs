using System.Configuration;

namespace dalledex.Properties
{
    /// <summary>
    /// The service's application settings, read from dalledex.exe.config (the group that the
    /// management tool edits).
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized so every service thread can read the settings. Application scope makes them
        /// read-only at runtime.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// FirstPort..LastPort, 4401..4410, is the Device Manager scan range. The service's own
        /// ports, 4411 to 4413, lie outside it.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("4401")]
        public int FirstPort { get { return (int)this["FirstPort"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("4410")]
        public int LastPort { get { return (int)this["LastPort"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("1")]
        public int LogLevel { get { return (int)this["LogLevel"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("4411")]
        public int DevicePort { get { return (int)this["DevicePort"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("4412")]
        public int VideoPort { get { return (int)this["VideoPort"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("4413")]
        public int CapturePort { get { return (int)this["CapturePort"]; } }
    }
}
