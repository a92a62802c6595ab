namespace RENVENIXMon.Properties
{
    // The service's settings: what startmgen read from the config file, and the failover state.
    // They live for the process: startmgen sets them from the config file on every start, and two
    // services on one machine keep their own.
    internal sealed class Settings
    {
        private static readonly Settings defaultInstance = new Settings();

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        public string dbtype = string.Empty;
        public string dbconf = string.Empty;
        public string dbconf2 = string.Empty;
        public bool failoverdb = false;
        public string failoverdbtime = string.Empty;
        public string logconf = string.Empty;
        public string sdefid = string.Empty;
        public bool throttle = false;
        public ulong kbps = 0ul;
        public bool transfermodeftp = false;
        public bool usepassive = true;

        public void Save()
        {
        }
    }
}
