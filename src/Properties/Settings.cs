namespace RENVENIXMon.Properties
{
    // The service's user-scoped settings: what startmgen read from the config file and the failover state.
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string dbtype
        {
            get { return (string)this["dbtype"]; }
            set { this["dbtype"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string dbconf
        {
            get { return (string)this["dbconf"]; }
            set { this["dbconf"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string dbconf2
        {
            get { return (string)this["dbconf2"]; }
            set { this["dbconf2"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool failoverdb
        {
            get { return (bool)this["failoverdb"]; }
            set { this["failoverdb"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string failoverdbtime
        {
            get { return (string)this["failoverdbtime"]; }
            set { this["failoverdbtime"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string logconf
        {
            get { return (string)this["logconf"]; }
            set { this["logconf"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string sdefid
        {
            get { return (string)this["sdefid"]; }
            set { this["sdefid"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool throttle
        {
            get { return (bool)this["throttle"]; }
            set { this["throttle"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("0")]
        public ulong kbps
        {
            get { return (ulong)this["kbps"]; }
            set { this["kbps"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool transfermodeftp
        {
            get { return (bool)this["transfermodeftp"]; }
            set { this["transfermodeftp"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("True")]
        public bool usepassive
        {
            get { return (bool)this["usepassive"]; }
            set { this["usepassive"] = value; }
        }
    }
}
