/*
 * Runs a long-lived host, either under the service controller or, when started interactively, from
 * the console, and turns a line-pair configuration file into a set of background worker threads.
 * OnStart only spawns a startup thread. startmgen parses the file into instance fields and
 * application settings, waits for a database connection and for a minimum timeout value stored
 * there, records this machine's details, and then launches the job, task, renewal, TCP,
 * resource-monitor, relay, transfer, log-cleaner and process-monitor threads. Those threads read
 * the shared configuration fields without locking. They loop until bStopping changes, or bContinue
 * for the TCP listener. OnStop, OnShutdown and custom command 15 flip those flags, abort the
 * threads and, when configured, kill the monitored processes.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;
using System.Security.Principal;
using System.Reflection;
using System.Collections;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;

using System.IO;
using System.IO.Compression;

/// <summary>
/// All worker loops run on threads of this one instance and share its fields. startmgen writes
/// every configuration field before it starts any worker, so workers see the parsed values.
/// </summary>
public sealed class ServiceHost : System.ServiceProcess.ServiceBase
{
    #region --> defs
    /// <summary>
    /// Disposed in Dispose when non-null; nothing in this class assigns it.
    /// </summary>
    public IContainer Components;
    /// <summary>
    /// Set by Main before the service starts and read by startmgen, where a first argument replaces
    /// the configuration file name.
    /// </summary>
    public string[] Arguments;
    /// <summary>
    /// Each Thread field is assigned in startmgen and is still null if startup returned early or
    /// threw, which is why OnStop checks every one for null before aborting it.
    /// </summary>
    private Thread thProcs;
    private Thread thRenewals;
    private Thread thTCP;
    private Thread thScheduledJobs;
    private Thread thExpiredJobs;
    private Thread thResourceMonitor;
    private Thread thRelay;
    private Thread thTaskScheduler;
    private Thread thPendingJobs;
    private Thread thTransfers;
    private Thread thLogCleaner;
    private JobWorker jobWorker;
    private ProcessMonitor processMonitor;
    private Thread thProcessMonitor;
    /// <summary>
    /// Parsed with Convert.ToInt32 in RENVENIXMon_TCP. That method rewrites it to the fallback port
    /// when the configured one can't be bound, and the database then receives the rewritten value.
    /// </summary>
    private string strTCPPort;
    private string strTCPKey;
    private bool bTCPEncryption;
    private bool bTCPCompression;
    private bool bTCP;
    private bool bSendAlerts;
    bool blnIsUnixlike;
    private bool bJobLog;
    private string strDBConn;
    private string strLogPath;
    private string strDBType;
    /// <summary>
    /// Milliseconds slept between threadProcs passes. It stays 0 when the configuration has no
    /// timeout key, so passes then run back to back.
    /// </summary>
    private int intSyncTimeout;
    private bool bTimerResolution;
    TcpListener listen;
    private bool bAPI;
    /// <summary>
    /// Set only by OnCustomCommand(15) and OnShutdown, and tested by worker loops at the top of
    /// each pass. OnStop leaves it unchanged and relies on aborting threads instead.
    /// </summary>
    private bool bStopping;
    private bool bSslEnabled;
    private RelayServer relay;
    private bool bStopOnShutdown;
    /// <summary>
    /// Kept at 10 when the key is missing or its value doesn't parse. Handed to
    /// JobScheduler.ProcessEntries and written to the log when threadProcs starts.
    /// </summary>
    private int intThreadsFreq = 10;
    private string strSysID = string.Empty;
    /// <summary>
    /// Cleared by OnStop and OnShutdown. It ends the TCP accept loop and the one-second waits
    /// inside startmgen's retry loops, which then return without starting workers.
    /// </summary>
    private bool bContinue = true;
    /// <summary>
    /// The API port and the relay range start from table defaults and are replaced by configuration
    /// lines. The range strings are parsed only when the relay is set up.
    /// </summary>
    private string apiport = StringTable.Get(1795888667);
    private string strRelayPortStart = StringTable.Get(1795888736);
    private string strRelayPortEnd = StringTable.Get(1795888759);
    /// <summary>
    /// Left empty unless configured; startmgen substitutes a table default before building the
    /// RelayServer.
    /// </summary>
    string apibind = string.Empty;
    private string strLogFolder = string.Empty;
    #endregion

    #region --> constructor

    public ServiceHost()
    {
        InitializeComponent();

        // Looks up a non-public instance field of ServiceBase by a table name and ORs bit 0x100
        // into its int value. If the lookup returns null, the instance keeps ServiceBase's default
        // value. Because this is done in the constructor, the change is in place before Main hands
        // the instance to ServiceBase.Run or RunInteractive.
        FieldInfo fields = typeof(ServiceBase).GetField(StringTable.Get(1795888763), BindingFlags.Instance | BindingFlags.NonPublic);
        if (fields != null)
        {
            int value = (int)fields.GetValue(this);
            fields.SetValue(this, value | 0x100);
        }
    }
    #endregion

    #region --> main entry point for service
    [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, Flags = System.Security.Permissions.SecurityPermissionFlag.ControlAppDomain)]
    private static void Main(string[] args)
    {
        ServiceHost RENVENIXMon = new ServiceHost();
        RENVENIXMon.Arguments = args;
        // In a user session the service controller is bypassed: a platform-specific banner is
        // printed, RunInteractive drives OnStart and OnStop directly, and a closing line is
        // printed before Main returns.
        if (Environment.UserInteractive)
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix)
                Console.WriteLine(StringTable.Get(1795888722));
            else
                Console.WriteLine(StringTable.Get(1795889469));

            RENVENIXMon.RunInteractive(args);
            Console.WriteLine(StringTable.Get(1795889546));
            return;
        }
        // Under the service controller, Run blocks while the service runs, and the controller
        // calls OnStart, OnStop, OnShutdown and OnCustomCommand.
        ServiceBase[] ServicesToRun = { RENVENIXMon };
        ServiceBase.Run(ServicesToRun);
    }
    #endregion

    #region --> set necessary variable values after RENVENIX Monitor is launched
    /// <summary>
    /// CanShutdown has to be true for the controller to deliver OnShutdown on system shutdown. The
    /// service name comes from the string table.
    /// </summary>
    private void InitializeComponent()
    {
        this.CanShutdown = true;
        this.ServiceName = StringTable.Get(1795900683);
    }
    #endregion

    #region --> dispose
    protected override void Dispose(bool disposing)
    {
        if (disposing && (Components != null))
        {
            Components.Dispose();
        }
        base.Dispose(disposing);
    }
    #endregion

    #region --> run in console (if not service)
    /// <summary>
    /// OnStart returns as soon as the startup thread is launched. The prompt can therefore appear,
    /// and Enter can be pressed, while startmgen is still parsing configuration or retrying the
    /// database; OnStop then aborts only the threads already assigned.
    /// </summary>
    public void RunInteractive(string[] args)
    {
        this.OnStart(args); //start service the first time.

        Console.WriteLine(StringTable.Get(1795889564));

        Console.ReadLine();
        this.OnStop(); //stop procs.
    }
    #endregion

    #region --> start of service
    protected override void OnStart(string[] args)
    {
        // The handler is attached for the whole AppDomain, so an exception escaping startmgen or
        // any worker thread ends up in main_UnhandledException, which exits the process.
        AppDomain currentDomain = AppDomain.CurrentDomain;
        currentDomain.UnhandledException +=
           new UnhandledExceptionEventHandler(main_UnhandledException);

        // Startup runs on its own named thread so OnStart returns without waiting on configuration
        // parsing and on the database retry loops, which have no upper bound.
        ThreadStart thStartMgen = new ThreadStart(this.startmgen);
        Thread thStart = new Thread(thStartMgen);
        thStart.Name = StringTable.Get(1795889663);
        thStart.Start();
    }

    /// <summary>
    /// Reads configuration, persists settings, connects to the database and starts the workers. Any
    /// exception not caught here reaches main_UnhandledException and ends the process.
    /// </summary>
    private void startmgen()
    {
        if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
            blnIsUnixlike = true;
        }

        string version = StringTable.Get(1795889611);
        // Both values are 112. The stored database timeout must be at least minTimeout before
        // startup continues, while a value that differs from recommendedTimeout, for example 200,
        // only produces a warning in the log.
        int recommendedTimeout = 112;
        int minTimeout = 112;
        // Holds the configuration file name: a table default unless the first command-line
        // argument replaces it. Filepath records which folder the file was found in, for the
        // startup log line.
        string ugccmon_v = StringTable.Get(1795889630);
        string Filepath = string.Empty;
        string dir = string.Empty;

        if (Arguments.Length > 0)
            ugccmon_v = Arguments[0].ToString();

        TextReader tr = null;
        try
        {
            // The system directory is tried first. On any failure, a second folder built from an
            // environment variable is tried, but only when the platform reports Win32Windows and a
            // marker file exists there. If neither opens, an exception with a platform-specific
            // message is thrown.
            tr = new StreamReader(Path.Combine(Environment.SystemDirectory, ugccmon_v));
            Filepath = Environment.SystemDirectory;
        }
        catch
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32Windows)
            {
                if (File.Exists(Environment.GetEnvironmentVariable(StringTable.Get(1795889196)) + StringTable.Get(1795889201)))
                {
                    tr = new StreamReader(Path.Combine(Environment.GetEnvironmentVariable(StringTable.Get(1795889196)) + StringTable.Get(1795889173), ugccmon_v));
                    Filepath = Environment.GetEnvironmentVariable(StringTable.Get(1795889196)) + StringTable.Get(1795889173);
                }
            }
            if (tr == null)
            {
                if (!blnIsUnixlike)
                    throw new Exception(StringTable.Get(1795889253));
                else
                    throw new Exception(StringTable.Get(1795889280));
            }
        }

        string text = string.Empty;
        bool bRenewals = false;
        string strDBConn2 = string.Empty;

        // The file is a sequence of pairs: a key line, compared in lower case after trimming,
        // followed by its value, which the inner ReadLine consumes. A line that matches no key is
        // skipped alone, so the line after it is read as a key. Convert.ToBoolean accepts only
        // true or false, ignoring case and surrounding spaces, and throws otherwise, which ends
        // startup.
        while ((text = tr.ReadLine()) != null)
        {
            string strID = text.ToLower().Trim();
            if (strID == StringTable.Get(1795889961))
                bSendAlerts = Convert.ToBoolean(tr.ReadLine());
            else if (strID == StringTable.Get(1795889927))
            {
                strDBType = tr.ReadLine();
                // Database type and connection strings are also copied into the application
                // settings object, which is saved after parsing.
                RENVENIXMon.Properties.Settings.Default.dbtype = strDBType;
            }
            else if (strID == StringTable.Get(1795889940))
            {
                strDBConn = tr.ReadLine();
                RENVENIXMon.Properties.Settings.Default.dbconf = strDBConn;
            }
            else if (strID == StringTable.Get(1795890021))
            {
                strDBConn2 = tr.ReadLine();
                RENVENIXMon.Properties.Settings.Default.dbconf2 = strDBConn2;
            }
            else if (strID == StringTable.Get(1795890035))
                strLogPath = tr.ReadLine();
            else if (strID == StringTable.Get(1795889985))
            {
                // A non-numeric value falls back to 10.
                if (!Int32.TryParse(tr.ReadLine(), out intThreadsFreq))
                    intThreadsFreq = 10;
            }
            else if (strID == StringTable.Get(1795890008))
            {
                // Leading zeros are stripped first. Four table tokens map directly to 30000 or
                // 15000 ms. Any other value is read as minutes, so 05 becomes 5 and gives 300000
                // ms, and an unparseable value counts as 1 minute, 60000 ms. A key on the last
                // line with no value line makes ReadLine return null, and TrimStart then throws.
                String to = tr.ReadLine().TrimStart(new char[] { '0' });
                if (to == StringTable.Get(1795890434))
                    intSyncTimeout = 30000;
                else if (to == StringTable.Get(1795890443))
                    intSyncTimeout = 30000;
                else if (to == StringTable.Get(1795890449))
                    intSyncTimeout = 15000;
                else if (to == StringTable.Get(1795890535))
                    intSyncTimeout = 15000;
                else
                {
                    if (!Int32.TryParse(to, out intSyncTimeout))
                        intSyncTimeout = 1;
                    intSyncTimeout = intSyncTimeout * 60000; //time is in minutes
                }
            }
            else if (strID == StringTable.Get(1795890100))
                bTimerResolution = Convert.ToBoolean(tr.ReadLine());
            else if (strID == StringTable.Get(1795890051))
                bTCP = Convert.ToBoolean(tr.ReadLine());
            else if (strID == StringTable.Get(1795890066))
                strTCPPort = tr.ReadLine();
            else if (strID == StringTable.Get(1795890151))
                strTCPKey = tr.ReadLine();
            else if (strID == StringTable.Get(1795890166))
                bTCPEncryption = Convert.ToBoolean(tr.ReadLine());
            else if (strID == StringTable.Get(1795890117))
                bTCPCompression = Convert.ToBoolean(tr.ReadLine());
            else if (strID == StringTable.Get(1795890141))
                bAPI = Convert.ToBoolean(tr.ReadLine());
            else if (strID == StringTable.Get(1795889697))
                apiport = tr.ReadLine();
            else if (strID == StringTable.Get(1795889713))
                strSysID = tr.ReadLine();
            else if (strID == StringTable.Get(1795889668))
                bRenewals = Convert.ToBoolean(tr.ReadLine());
            else if (strID == StringTable.Get(1795889681))
                strLogFolder = tr.ReadLine();
            else if (strID == StringTable.Get(1795889777))
                bJobLog = Convert.ToBoolean(tr.ReadLine());
            else if (strID == StringTable.Get(1795889742))
                strRelayPortStart = tr.ReadLine();
            else if (strID == StringTable.Get(1795889753))
                strRelayPortEnd = tr.ReadLine();
            else if (strID == StringTable.Get(1795889840))
                apibind = tr.ReadLine();
            else if (strID == StringTable.Get(1795889807))
                bStopOnShutdown = Convert.ToBoolean(tr.ReadLine());
            else if (strID == StringTable.Get(1795889818))
                bSslEnabled = Convert.ToBoolean(tr.ReadLine());
            else if (strID == StringTable.Get(1795889908))
                RENVENIXMon.Properties.Settings.Default.throttle = Convert.ToBoolean(tr.ReadLine());
            else if (strID == StringTable.Get(1795889856))
                RENVENIXMon.Properties.Settings.Default.kbps = Convert.ToUInt64(tr.ReadLine()) * 1024ul;
            else if (strID == StringTable.Get(1795889872))
                RENVENIXMon.Properties.Settings.Default.transfermodeftp = (tr.ReadLine().ToLower().Trim() == StringTable.Get(1795890538)) ? true : false;
            else if (strID == StringTable.Get(1795890474))
                RENVENIXMon.Properties.Settings.Default.usepassive = Convert.ToBoolean(tr.ReadLine());
        }
        // Settings the file didn't mention keep their field initialisers or defaults.
        tr.Close();

        // Without TCP, the configured system id is replaced by a fixed table value. Later the id
        // is converted with Convert.ToInt32 for JobWorker and ProcessMonitor, so it has to be
        // numeric.
        if (!bTCP)
            strSysID = StringTable.Get(1795914684);

        RENVENIXMon.Properties.Settings.Default.sdefid = strSysID;

        // With the API off, the port field is replaced by a fixed value, which is still stored in
        // the database below as the first registration value.
        if (!bAPI)
            apiport = StringTable.Get(1795915097);

        // Both folders are created when absent. The log path has to be set by the configuration,
        // since Directory.CreateDirectory rejects a null path.
        if (!Directory.Exists(strLogPath))
            Directory.CreateDirectory(strLogPath);

        if (!Directory.Exists(strLogFolder))
            Directory.CreateDirectory(strLogFolder);

        dir = strLogPath;

        // Makes sure a fixed-name file exists in the log folder, creating it empty if it doesn't.
        if (!File.Exists(Path.Combine(strLogPath, StringTable.Get(1795895302))))
        {
            FileStream fs = File.Create(Path.Combine(strLogPath, StringTable.Get(1795895302)));
            fs.Close();
        }

        // The failover flags are reset on every start, and the log path is stored before Save
        // persists everything written to the settings during parsing.
        RENVENIXMon.Properties.Settings.Default.dbconf2 = strDBConn2;
        RENVENIXMon.Properties.Settings.Default.failoverdb = false;
        RENVENIXMon.Properties.Settings.Default.failoverdbtime = string.Empty;
        RENVENIXMon.Properties.Settings.Default.logconf = strLogPath;
        RENVENIXMon.Properties.Settings.Default.Save();

        // setup logger
        Logger log = new Logger(strLogPath);

        // The startup line records the version, the database type, the sync timeout in ms, the
        // platform, the full configuration path and the account the process runs as.
        string logstring = StringTable.Get(1795890544) + version + StringTable.Get(1795890504) + strDBType + StringTable.Get(1795890522) + intSyncTimeout.ToString() + StringTable.Get(1795890601);
        if (blnIsUnixlike)
            logstring += StringTable.Get(1795890566);
        else
            logstring += StringTable.Get(1795890570);
        logstring = logstring + StringTable.Get(1795890576) + Path.Combine(Filepath, ugccmon_v) + StringTable.Get(1795890668) + WindowsIdentity.GetCurrent().Name.ToString();
        log.WriteEntry(logstring, string.Empty, string.Empty);

        //database connect
        bool blnConnected = false;
        DatabaseConnector conn = null;
        // Each failed attempt logs the error, sleeps 30 s unconditionally, then checks bContinue
        // once a second for 31 s, so attempts are about 61 s apart. A stop during the second phase
        // makes startmgen return before any worker starts.
        while (!blnConnected)
        {
            try
            {
                conn = new DatabaseConnector(strDBType, strDBConn);
                blnConnected = true;
            }
            catch (Exception ex)
            {
                log.WriteEntry(StringTable.Get(1795890685) + ex.Message, string.Empty, string.Empty);

                Thread.Sleep(30000);

                for (int ctr = 0; ctr < 31; ctr++)
                {
                    if (!bContinue)
                        return;
                    Thread.Sleep(1000);
                }
            }
        }
        //get timeout setting
        string strTimeOut = conn.GetDataBasic(StringTable.Get(1795914709), StringTable.Get(1795914278), StringTable.Get(1795914293), StringTable.Get(1795890204));

        // A missing or non-numeric value leaves intTo at 0, which is below minTimeout and holds
        // startup in the loop below.
        int intTo = 0;
        Int32.TryParse(strTimeOut, out intTo);

        // Polls about every 31 s, logging each time, until the stored value reaches 112. A
        // bContinue going false ends startup here as well.
        while (intTo < minTimeout)
        {
            log.WriteEntry(ref conn, StringTable.Get(1795890272) + minTimeout.ToString() + StringTable.Get(1795890297) + intTo.ToString() + StringTable.Get(1795890338), string.Empty, string.Empty);

            for (int ctr = 0; ctr < 31; ctr++)
            {
                if (!bContinue)
                    return;
                Thread.Sleep(1000);
            }
            strTimeOut = conn.GetDataBasic(StringTable.Get(1795914709), StringTable.Get(1795914278), StringTable.Get(1795914293), StringTable.Get(1795890204));
            Int32.TryParse(strTimeOut, out intTo);
        }

        // Values above the minimum are accepted and only logged when they differ from the
        // recommended 112.
        if (intTo != recommendedTimeout)
            log.WriteEntry(ref conn, StringTable.Get(1795891118) + intTo.ToString() + StringTable.Get(1795891085) + recommendedTimeout.ToString() + StringTable.Get(1795891096) + minTimeout.ToString() + StringTable.Get(1795907989), string.Empty, string.Empty);

        // A secondary connection string only triggers a log line here; it was already copied into
        // the settings.
        if (!string.IsNullOrEmpty(strDBConn2))
            log.WriteEntry(ref conn, StringTable.Get(1795891184), string.Empty, string.Empty);

        string machineInfo = string.Empty;
        if (!log.TryGetMachineInfo(ref machineInfo))
            machineInfo = string.Empty;

        // Names and values pair by index and are written to the row selected by strSysID: the API
        // port, a fixed value, the log path and machine details. On Unix the machine details are
        // replaced by a fixed value, and an empty string is stored when TryGetMachineInfo fails.
        string[] regNames = new string[] { StringTable.Get(1795891162), StringTable.Get(1795890732), StringTable.Get(1795890751), StringTable.Get(1795890688) };
        string[] regKeys = new string[] { apiport, StringTable.Get(1795892900), dir, machineInfo };
        if (blnIsUnixlike)
        {
            regKeys[3] = StringTable.Get(1795892830);
        }
        conn.UpdateMultiData(StringTable.Get(1795887140), regNames, regKeys, StringTable.Get(1795911140), strSysID);

        // get threads
        thProcs = new Thread(new ThreadStart(this.threadProcs)); thProcs.IsBackground = true;
        // Worker threads are background threads, so they never keep the process alive on their
        // own.
        thRenewals = new Thread(new ThreadStart(this.threadRenewals)); thRenewals.IsBackground = true;
        thTCP = new Thread(new ThreadStart(this.RENVENIXMon_TCP)); thTCP.IsBackground = true;
        thScheduledJobs = new Thread(new ThreadStart(this.threadScheduledJobs)); thScheduledJobs.IsBackground = true;
        thExpiredJobs = new Thread(new ThreadStart(this.threadExpiredJobs)); thExpiredJobs.IsBackground = true;
        thResourceMonitor = new Thread(new ThreadStart(this.threadResourceMonitor)); thResourceMonitor.IsBackground = true;
        thTaskScheduler = new Thread(new ThreadStart(this.runtasks)); thTaskScheduler.IsBackground = true;
        thPendingJobs = new Thread(new ThreadStart(this.threadPendingJobs)); thPendingJobs.IsBackground = true;
        thLogCleaner = new Thread(new ThreadStart(this.logcleaner)); thLogCleaner.IsBackground = true;

        // These five start unconditionally. Renewals and TCP depend on their flags, and the
        // resource monitor starts after the timer-resolution step.
        thProcs.Start();
        thPendingJobs.Start();
        thScheduledJobs.Start();
        thExpiredJobs.Start();
        thTaskScheduler.Start();

        if (bRenewals)
            thRenewals.Start();

        if (bTCP)
        {
            log.WriteEntry(ref conn, StringTable.Get(1795890718) + strSysID + StringTable.Get(1795890813) + strTCPPort + StringTable.Get(1795890767) + bTCPEncryption.ToString() + StringTable.Get(1795890776) + bTCPCompression.ToString(), string.Empty, string.Empty);
            thTCP.Start();
        }

        // BeginTimerResolution is called only off Unix, and on Unix only a log line is written.
        // OnStop calls EndTimerResolution under the same conditions.
        if (bTimerResolution)
        {
            if (!blnIsUnixlike)
            {
                log.WriteEntry(ref conn, StringTable.Get(1795890879), string.Empty, string.Empty);
                TimerResolution resolution = new TimerResolution();
                resolution.BeginTimerResolution();
            }
            else
            {
                log.WriteEntry(ref conn, StringTable.Get(1795890840), string.Empty, string.Empty);
            }
        }

        thResourceMonitor.Start();

        if (bAPI)
        {
            // An unparseable port logs a message and turns the API off, leaving intport at 0.
            int intport;
            if (!Int32.TryParse(apiport.Trim(), out intport))
            {
                log.WriteEntry(ref conn, StringTable.Get(1795883302), string.Empty, string.Empty);
                bAPI = false;
            }

            // The key query still runs when the API was just turned off. When it returns at least
            // two values and either of the first two is empty, a random file name becomes the user
            // and a generated token the secret. Both are stored for this system and replace the
            // query results.
            string[] apiKeys = (string[])conn.CustomQueryMulti(StringTable.Get(1795883370) + strSysID);
            if (bAPI && apiKeys.Length > 1 && (string.IsNullOrEmpty(apiKeys[0]) || string.IsNullOrEmpty(apiKeys[1])))
            {
                PasswordHasher hasher = new PasswordHasher();
                string apiUser = Path.GetRandomFileName();
                string apiToken = hasher.GenerateToken();
                conn.UpdateMultiData(StringTable.Get(1795887140), new string[] { StringTable.Get(1795915190), StringTable.Get(1795883439) }, new string[] { apiUser, apiToken }, StringTable.Get(1795911140), strSysID);
                apiKeys[0] = apiUser;
                apiKeys[1] = apiToken;
            }

            // No stored keys at all disables the API.
            if (bAPI && apiKeys.Length == 0)
            {
                log.WriteEntry(ref conn, StringTable.Get(1795883450), string.Empty, string.Empty);
                bAPI = false;
            }

            if (bAPI)
            {
                // An empty bind address falls back to a table default.
                if (string.IsNullOrEmpty(apibind))
                    apibind = StringTable.Get(1795909435);

                // RelayServer gets the port, the bind address and the two key values in its
                // constructor; database, system id, log path and SSL settings follow as properties
                // before Initialize.
                relay = new RelayServer(intport, apibind, apiKeys[0], apiKeys[1]);
                relay.ConnectionString = strDBConn;
                relay.DatabaseType = strDBType;
                relay.SystemId = strSysID;
                relay.LogPath = strLogPath;
                relay.SslEnabled = bSslEnabled;

                // Unparseable range bounds fall back to 10025 for the start and 65535 for the end,
                // with one log line each. The summary line below still shows the configured
                // strings, not the fallbacks.
                int portEnd;
                if (!Int32.TryParse(strRelayPortEnd, out portEnd))
                {
                    log.WriteEntry(ref conn, StringTable.Get(1795883016), string.Empty, string.Empty);
                    portEnd = 65535;
                }
                int portStart;
                if (!Int32.TryParse(strRelayPortStart, out portStart))
                {
                    log.WriteEntry(ref conn, StringTable.Get(1795883174), string.Empty, string.Empty);
                    portStart = 10025;
                }
                relay.PortEnd = portEnd;
                relay.PortStart = portStart;

                log.WriteEntry(ref conn, StringTable.Get(1795883252) + apiport + StringTable.Get(1795883219) + strRelayPortStart + StringTable.Get(1795912493) + strRelayPortEnd + StringTable.Get(1795883824) + RENVENIXMon.Properties.Settings.Default.throttle.ToString(), string.Empty, string.Empty);

                // Initialize runs on this thread and finishes before the Listen thread starts.
                thRelay = new Thread(new ThreadStart(relay.Listen)); thRelay.IsBackground = true;
                relay.Initialize();
                thRelay.Start();
            }
        }

        // JobWorker and ProcessMonitor receive their own database settings and run their own
        // loops. Convert.ToInt32 throws here if the system id is not numeric, which ends the
        // process through the unhandled-exception handler.
        jobWorker = new JobWorker(Convert.ToInt32(strSysID), strDBType, strDBConn, strLogPath, RENVENIXMon.Properties.Settings.Default.transfermodeftp, RENVENIXMon.Properties.Settings.Default.usepassive);
        thTransfers = new Thread(new ThreadStart(jobWorker.Run)); thTransfers.IsBackground = true;
        thTransfers.Start();
        thLogCleaner.Start();
        processMonitor = new ProcessMonitor(strDBType, strDBConn, strLogPath, Convert.ToInt32(strSysID), bJobLog);
        thProcessMonitor = new Thread(new ThreadStart(processMonitor.RunLoop)); thProcessMonitor.IsBackground = true;
        thProcessMonitor.Start();

        // On Unix, when the directory named by one environment variable doesn't exist, a
        // replacement is chosen. The first candidate is a fixed folder when the user name matches
        // a table value, then a per-user folder under a fixed prefix, which wins when both exist.
        // Otherwise a subfolder of the log path is used, and errors while creating it are ignored.
        if (blnIsUnixlike)
        {
            string homeDir = Environment.GetEnvironmentVariable(StringTable.Get(1795883803));
            if (!Directory.Exists(homeDir))
            {
                log.WriteEntry(ref conn, StringTable.Get(1795883886), string.Empty, string.Empty);
                string newHomeDir = string.Empty;
                string userName = WindowsIdentity.GetCurrent().Name.ToString();
                if (userName == StringTable.Get(1795883946) && Directory.Exists(StringTable.Get(1795883953)))
                    newHomeDir = StringTable.Get(1795883953);
                if (Directory.Exists(StringTable.Get(1795883909) + userName))
                    newHomeDir = StringTable.Get(1795883909) + userName;
                // A result shorter than two characters also falls back to the log-path subfolder.
                if (newHomeDir == string.Empty || newHomeDir.Length < 2)
                {
                    newHomeDir = dir + StringTable.Get(1795883926);
                    if (!Directory.Exists(newHomeDir))
                    {
                        try
                        {
                            Directory.CreateDirectory(newHomeDir);
                        }
                        catch
                        {
                        }
                    }
                }
                // SetEnvironmentVariable changes the value for this process only, including
                // processes it starts later.
                Environment.SetEnvironmentVariable(StringTable.Get(1795883803), newHomeDir);
            }
            // A second variable gets a fixed prefix unless it already contains a marker value.
            // When the variable is unset, the prefix is joined with null and becomes the whole
            // value.
            if (Environment.GetEnvironmentVariable(StringTable.Get(1795883930)) == null || !Environment.GetEnvironmentVariable(StringTable.Get(1795883930)).Contains(StringTable.Get(1795884020)))
                Environment.SetEnvironmentVariable(StringTable.Get(1795883930), StringTable.Get(1795883974) + Environment.GetEnvironmentVariable(StringTable.Get(1795883930)));

            log.WriteEntry(ref conn, StringTable.Get(1795883977) + Environment.GetEnvironmentVariable(StringTable.Get(1795883803)) + StringTable.Get(1795883559) + Environment.GetEnvironmentVariable(StringTable.Get(1795883930)), string.Empty, string.Empty);
        }

        // Stores the standard time-zone name with the current UTC offset, and the version string,
        // in the same system row.
        string[] tzNames = new string[] { StringTable.Get(1795883525), StringTable.Get(1795883530) };
        string[] tzValues = new string[] { TimeZone.CurrentTimeZone.StandardName + StringTable.Get(1795883537) + TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).ToString() + StringTable.Get(1795908015), version };
        conn.UpdateMultiData(StringTable.Get(1795887140), tzNames, tzValues, StringTable.Get(1795911140), strSysID);
        log.WriteEntry(ref conn, StringTable.Get(1795883621), string.Empty, string.Empty);
        // This connection serves startup only; every worker creates its own DatabaseConnector.
        conn.Disconnect();
    }

    #endregion

    #region --> custom commands to service
    /// <summary>
    /// Command 15 runs the full stop path. bStopping is set first so loops exit, then monitored
    /// processes are killed when configured, then OnStop runs. Base handling follows for every
    /// command.
    /// </summary>
    protected override void OnCustomCommand(int command)
    {
        if (command == 15)
        {
            bStopping = true;
            stopMonitoredProcesses(StringTable.Get(1795883597));
            OnStop();
        }
        base.OnCustomCommand(command);
    }

    /// <summary>
    /// Does nothing unless bStopOnShutdown is set. For each process id the database lists for this
    /// system, a running process is killed and two fields of its row are set to fixed values. The
    /// reason appears in the log line, and the method opens and closes its own connection.
    /// </summary>
    private void stopMonitoredProcesses(string reason)
    {
        if (bStopOnShutdown)
        {
            DatabaseConnector conn = new DatabaseConnector(strDBType, strDBConn);
            Logger log = new Logger(strLogPath);
            log.WriteEntry(ref conn, StringTable.Get(1795891507) + reason + StringTable.Get(1795883687), string.Empty, string.Empty);
            string error = string.Empty;
            foreach (string process in conn.GetMultiDataBasic(StringTable.Get(1795911045), StringTable.Get(1795911140), StringTable.Get(1795903737), strSysID))
            {
                if (log.IsProcessRunning(process, ref conn))
                {
                    log.KillProcess(process, ref conn, ref error, false, false, true, Logger.pending_action.nothing, false, true);
                    conn.UpdateMultiData(StringTable.Get(1795911045), new string[] { StringTable.Get(1795911495), StringTable.Get(1795904169) }, new string[] { StringTable.Get(1795915097), StringTable.Get(1795883666) }, StringTable.Get(1795911140), process);
                }
            }
            conn.Disconnect();
        }
    }
    #endregion

    #region --> called when system shuts down
    /// <summary>
    /// Unlike OnCustomCommand, this stops monitored processes only on Unix and does not call
    /// OnStop. The two flags end the worker loops, the TCP loop and any startup retry still
    /// waiting.
    /// </summary>
    protected override void OnShutdown()
    {
        bStopping = true;
        if (Environment.OSVersion.Platform == PlatformID.Unix && bStopOnShutdown)
        {
            stopMonitoredProcesses(StringTable.Get(1795883675));
        }
        bContinue = false;

        base.OnShutdown();
    }
    #endregion

    #region --> called when service is stopped
    /// <summary>
    /// The JobWorker stop flag is set first, so the transfers thread can see it before it is
    /// aborted below. A new connection is opened just for the stop log line and closed at the end.
    /// </summary>
    protected override void OnStop()
    {
        if (jobWorker != null)
            jobWorker.StopRequested = true;

        Logger log = new Logger(strLogPath);
        DatabaseConnector conn = new DatabaseConnector(strDBType, strDBConn);
        log.WriteEntry(ref conn, StringTable.Get(1795883752), string.Empty, string.Empty);
        // From here the TCP accept loop and the startup retry waits see the stop.
        bContinue = false;

        // Thread.Abort raises ThreadAbortException in each running worker at whatever point it has
        // reached. Fields still null because startup ended early are skipped.
        if (thProcs != null)
            thProcs.Abort();
        if (thRenewals != null)
            thRenewals.Abort();
        if (thResourceMonitor != null)
            thResourceMonitor.Abort();
        if (thExpiredJobs != null)
            thExpiredJobs.Abort();
        if (thScheduledJobs != null)
            thScheduledJobs.Abort();
        if (thTaskScheduler != null)
            thTaskScheduler.Abort();
        if (thPendingJobs != null)
            thPendingJobs.Abort();

        // The TCP thread is aborted only when TCP was configured.
        if (bTCP)
        {
            bContinue = false;
            if (thTCP != null)
                thTCP.Abort();
        }
        // A new TimerResolution instance is used, under the same flag and platform conditions
        // under which startmgen called BeginTimerResolution.
        if (bTimerResolution && !blnIsUnixlike)
        {
            TimerResolution resolution = new TimerResolution();
            resolution.EndTimerResolution();
        }
        // The relay is told to stop through its Running flag, and then its listening thread is
        // aborted.
        if (bAPI)
        {
            if (relay != null)
                relay.Running = false;
            if (thRelay != null)
                thRelay.Abort();
        }
        if (thTransfers != null)
        { thTransfers.Abort(); }
        if (thLogCleaner != null)
            thLogCleaner.Abort();
        // The process monitor is stopped only by its flag; its thread is not aborted.
        if (processMonitor != null)
            processMonitor.stopRequested = true;
        conn.Disconnect();
    }
    #endregion

    #region --> log archiving
    /// <summary>
    /// Once a day, moves log files dated more than two days back into a zip archive in the log
    /// folder and deletes the originals.
    /// </summary>
    private void logcleaner()
    {
        while (!bStopping)
        {
            DateTime nextRun;
            TimeSpan wait;
            try
            {
                // Only names that split on '-' and '.' into exactly three parts, with an
                // eight-character middle part, are handled. That part is read as YYYYMMDD, as in
                // prefix-YYYYMMDD.ext. A non-numeric or impossible date throws and ends the whole
                // pass through the catch below.
                foreach (string file in Directory.GetFiles(strLogPath, StringTable.Get(1795884310)))
                {
                    // Substring removes the folder prefix and Trim strips separators, leaving the
                    // bare file name, which is also used as the archive entry name.
                    string fileName = file.Substring(strLogPath.Length).Trim(new char[] { Path.DirectorySeparatorChar });
                    string[] parts = fileName.Split(new char[] { '-', '.' });
                    if (parts.Length == 3 && parts[1].Length == 8)
                    {
                        int year = Convert.ToInt32(parts[1].Substring(0, 4));
                        int month = Convert.ToInt32(parts[1].Substring(4, 2));
                        int day = Convert.ToInt32(parts[1].Substring(6, 2));
                        DateTime fileDate = new DateTime(year, month, day);
                        // The cutoff is two days before the current moment, so a file dated at
                        // midnight qualifies once that midnight is more than 48 hours past.
                        if (fileDate < DateTime.Now.AddDays(-2))
                        {
                            // The archive is reopened in Update mode for each file, and each file
                            // becomes a new entry copied line by line. The source is deleted only
                            // after the archive has been disposed.
                            using (FileStream archiveStream = new FileStream(Path.Combine(strLogPath, StringTable.Get(1795884385)), FileMode.OpenOrCreate))
                            using (ZipArchive archive = new ZipArchive(archiveStream, ZipArchiveMode.Update))
                            {
                                ZipArchiveEntry entry = archive.CreateEntry(fileName);
                                using (StreamWriter writer = new StreamWriter(entry.Open()))
                                using (StreamReader reader = new StreamReader(file))
                                {
                                    string line;
                                    while ((line = reader.ReadLine()) != null)
                                    {
                                        writer.WriteLine(line);
                                    }
                                }
                            }
                            File.Delete(file);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors go to a Logger built with an empty path rather than strLogPath.
                Logger errorLog = new Logger(string.Empty);
                errorLog.WriteEntry(StringTable.Get(1795884415) + ex.Message + StringTable.Get(1795912079) + ex.StackTrace, string.Empty, string.Empty);
            }
            // The next run is 00:15 on the following day, so a pass finishing at 22:00 waits 2 h
            // 15 min.
            nextRun = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
            nextRun = nextRun.AddDays(1);
            nextRun = nextRun.AddMinutes(15);
            wait = nextRun.Subtract(DateTime.Now);
            Thread.Sleep(Convert.ToInt32(wait.TotalMilliseconds));
        }
    }
    #endregion

    #region --> job threads
    /// <summary>
    /// Runs StartPendingJobs continuously, with a 1 s pause between passes and none before the
    /// first, and reconnects when the connection has dropped. A new JobScheduler is built for each
    /// pass, so no scheduler state survives between passes.
    /// </summary>
    private void threadPendingJobs()
    {
        Logger log = new Logger(strLogPath);
        DatabaseConnector conn = new DatabaseConnector(strDBType, strDBConn);
        bool bFirst = true;
        while (!bStopping)
        {
            if (!bFirst)
                Thread.Sleep(1000);
            try
            {
                if (!conn.IsConnected())
                    conn.Reconnect();
                JobScheduler scheduler = new JobScheduler(strLogPath);
                scheduler.LogEnabled = bJobLog;
                scheduler.StartPendingJobs(ref conn, bTCP, strSysID);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and the loop continues.
                log.WriteEntry(ref conn, ex.Message + StringTable.Get(1795912079) + ex.StackTrace, string.Empty, string.Empty);
            }
            bFirst = false;
        }
    }

    /// <summary>
    /// Runs ProcessEntries, sleeping intSyncTimeout before every pass except the first, and tells
    /// the scheduler which pass is the first through bFirst.
    /// </summary>
    private void threadProcs()
    {
        Logger log = new Logger(strLogPath);
        DatabaseConnector conn = new DatabaseConnector(strDBType, strDBConn);
        log.WriteEntry(ref conn, StringTable.Get(1795884419) + intThreadsFreq.ToString(), string.Empty, string.Empty);
        bool bFirst = true;
        while (!bStopping)
        {
            if (!bFirst)
                Thread.Sleep(intSyncTimeout);
            try
            {
                // For one database type, the connection is reopened before each pass after the
                // first and closed in finally, so it is not held across the sleep. Other types
                // keep the one connection.
                if (strDBType == StringTable.Get(1795884479) && !bFirst)
                    conn.Reconnect();
                JobScheduler scheduler = new JobScheduler(strLogPath);
                scheduler.LogEnabled = bJobLog;
                // bStopping is checked again because it may have changed during the sleep.
                if (!bStopping)
                    scheduler.ProcessEntries(ref conn, bTCP, strSysID, bFirst, bSendAlerts, intThreadsFreq);
            }
            catch (Exception ex)
            {
                log.WriteEntry(ref conn, ex.Message + StringTable.Get(1795912079) + ex.StackTrace, string.Empty, string.Empty);
            }
            finally
            {
                if (strDBType == StringTable.Get(1795884479))
                    conn.Disconnect();
            }
            bFirst = false;
        }
    }

    /// <summary>
    /// Waits 1 minute before the first pass and 20 minutes between later ones. Each pass runs the
    /// task runner, then syncs configuration files; the sync is skipped when RunTasks throws.
    /// </summary>
    private void runtasks()
    {
        Logger log = new Logger(strLogPath);
        DatabaseConnector conn = new DatabaseConnector(strDBType, strDBConn);
        bool bFirst = true;
        int intervalMinutes = 20;
        while (!bStopping)
        {
            if (!bFirst)
                Thread.Sleep(60000 * intervalMinutes);
            else
                Thread.Sleep(60000);
            try
            {
                if (strDBType == StringTable.Get(1795884479) && !bFirst)
                    conn.Reconnect();
                TaskRunner runner = new TaskRunner(strLogPath);
                runner.RunTasks(ref conn, bTCP, strSysID);
                new JobScheduler(strLogPath).SyncConfigFiles(ref conn);
            }
            catch (Exception ex)
            {
                log.WriteEntry(ref conn, ex.Message + StringTable.Get(1795912079) + ex.StackTrace, string.Empty, string.Empty);
            }
            finally
            {
                if (strDBType == StringTable.Get(1795884479))
                    conn.Disconnect();
            }
            bFirst = false;
        }
    }

    /// <summary>
    /// Schedules renewals at most once per day. A database setting equal to a specific table value
    /// stops the thread for good through break; the finally block still closes the connection.
    /// </summary>
    private void threadRenewals()
    {
        Logger log = new Logger(strLogPath);
        double waitTime = 3600000;
        while (!bStopping)
        {
            DatabaseConnector conn = null;
            try
            {
                JobScheduler scheduler = new JobScheduler(strLogPath);
                DateTime lastRun;
                conn = new DatabaseConnector(strDBType, strDBConn);
                string disabled = conn.GetDataBasic(StringTable.Get(1795914709), StringTable.Get(1795914278), StringTable.Get(1795914293), StringTable.Get(1795885357));
                if (!string.IsNullOrEmpty(disabled) && disabled == StringTable.Get(1795914684))
                {
                    log.WriteEntry(ref conn, StringTable.Get(1795885319), string.Empty, string.Empty);
                    break;
                }
                log.WriteEntry(ref conn, StringTable.Get(1795885420), string.Empty, string.Empty);
                try
                {
                    // If the last-run value can't be read or parsed, it is treated as yesterday,
                    // which forces a run.
                    lastRun = log.ParseDate(conn.GetDataBasic(StringTable.Get(1795914709), StringTable.Get(1795914278), StringTable.Get(1795914293), StringTable.Get(1795885385)));
                }
                catch
                {
                    lastRun = DateTime.Now.AddDays(-1);
                }
                // The last-run date is compared with today's UTC date, and a new timestamp from
                // GetTimestamp is stored after scheduling.
                if (lastRun.Date < DateTime.UtcNow.Date)
                {
                    scheduler.ScheduleRenewals(ref conn);
                    conn.UpdateDataDefault(StringTable.Get(1795914709), StringTable.Get(1795914278), log.GetTimestamp().ToString(), StringTable.Get(1795914293), StringTable.Get(1795885385));
                }
                else
                {
                    log.WriteEntry(ref conn, StringTable.Get(1795885476), string.Empty, string.Empty);
                }
                conn.Disconnect();
                // The next attempt is at 00:30 local time on the following day. If a pass throws,
                // waitTime keeps its last value, which is one hour before any pass has succeeded.
                DateTime nextRun = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                nextRun = nextRun.AddDays(1);
                nextRun = nextRun.AddMinutes(30);
                TimeSpan wait = nextRun.Subtract(DateTime.Now);
                waitTime = wait.TotalMilliseconds;
            }
            catch (Exception ex)
            {
                log.WriteEntry(ex.Message + StringTable.Get(1795912079) + ex.StackTrace, string.Empty, string.Empty);
            }
            finally
            {
                if (conn != null)
                    conn.Disconnect();
            }
            Thread.Sleep(Convert.ToInt32(waitTime));
        }
    }

    /// <summary>
    /// Runs scheduled jobs at each ten-minute boundary plus 15 seconds, reusing one scheduler and
    /// one connection across passes.
    /// </summary>
    private void threadScheduledJobs()
    {
        Logger log = new Logger(strLogPath);
        DatabaseConnector conn = new DatabaseConnector(strDBType, strDBConn);
        double waitTime = 3600000;
        int nextMinute = 0;
        int minute = 0;
        JobScheduler scheduler = new JobScheduler(strLogPath);
        DateTime nextRun = DateTime.Now;
        TimeSpan wait;
        bool bFirst = true;
        while (!bStopping)
        {
            try
            {
                if (strDBType == StringTable.Get(1795884479) && !bFirst && !conn.IsConnected())
                    conn.Reconnect();
                scheduler.RunScheduledJobs(ref conn, bTCP, strSysID);
                if (strDBType == StringTable.Get(1795884479) && conn.IsConnected())
                    conn.Disconnect();

                // The next boundary follows from the current minute. At 14:37 the target is
                // 14:40:15. At 14:55 the minute becomes 0 and one hour is added, giving 15:00:15,
                // and AddHours also carries over midnight and month ends.
                minute = DateTime.Now.Minute;
                nextMinute = 0;
                if (minute >= 0 && minute < 10)
                    nextMinute = 10;
                if (minute >= 10 && minute < 20)
                    nextMinute = 20;
                if (minute >= 20 && minute < 30)
                    nextMinute = 30;
                if (minute >= 30 && minute < 40)
                    nextMinute = 40;
                if (minute >= 40 && minute < 50)
                    nextMinute = 50;
                if (minute >= 50 && minute <= 59)
                    nextMinute = 0;

                nextRun = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, nextMinute, 0);
                if (nextMinute == 0)
                    nextRun = nextRun.AddHours(1);
                nextRun = nextRun.AddSeconds(15);
                wait = nextRun.Subtract(DateTime.Now);
                waitTime = wait.TotalMilliseconds;
            }
            catch (Exception ex)
            {
                // After an exception, waitTime keeps its previous value, initially one hour.
                log.WriteEntry(StringTable.Get(1795885537) + ex.Message + ex.StackTrace, string.Empty, string.Empty);
            }
            finally
            {
                if (strDBType == StringTable.Get(1795884479) && conn.IsConnected())
                    conn.Disconnect();
            }
            bFirst = false;
            Thread.Sleep(Convert.ToInt32(waitTime));
        }
    }

    /// <summary>
    /// Stops expired jobs every 60 seconds, with the same per-pass reconnect and disconnect for the
    /// one database type as threadScheduledJobs.
    /// </summary>
    private void threadExpiredJobs()
    {
        Logger log = new Logger(strLogPath);
        DatabaseConnector conn = new DatabaseConnector(strDBType, strDBConn);
        JobScheduler scheduler = new JobScheduler(strLogPath);
        bool bFirst = true;
        while (!bStopping)
        {
            try
            {
                if (strDBType == StringTable.Get(1795884479) && !bFirst && !conn.IsConnected())
                    conn.Reconnect();
                scheduler.StopExpiredJobs(ref conn, bTCP, strSysID);
                if (strDBType == StringTable.Get(1795884479) && conn.IsConnected())
                    conn.Disconnect();
            }
            catch (Exception ex)
            {
                log.WriteEntry(StringTable.Get(1795885515) + ex.Message + ex.StackTrace, string.Empty, string.Empty);
            }
            finally
            {
                if (strDBType == StringTable.Get(1795884479) && conn.IsConnected())
                    conn.Disconnect();
            }
            bFirst = false;
            Thread.Sleep(60000);
        }
    }
    #endregion

    #region --> process resource monitoring
    /// <summary>
    /// monitorResources runs its own loop and returns only when bStopping becomes true. An
    /// exception thrown outside its inner try, for example while reloading limits, lands here. The
    /// connection is then closed, and after 15 s monitorResources starts again with empty lists, so
    /// counters and alert times are lost.
    /// </summary>
    private void threadResourceMonitor()
    {
        DatabaseConnector conn = null;
        while (!bStopping)
        {
            try
            {
                monitorResources(ref conn);
            }
            catch (Exception ex) when (!(ex is ThreadAbortException))
            {
                new Logger(strLogPath).WriteEntry(StringTable.Get(1795884787) + ex.Message + StringTable.Get(1795912079) + ex.StackTrace, string.Empty, string.Empty);
                if (conn != null)
                    conn.Disconnect();
                Thread.Sleep(15000);
            }
        }
    }

    /// <summary>
    /// Samples CPU and memory of monitored processes at an interval taken from the database, and
    /// acts when a limit stays exceeded for longer than its allowed duration.
    /// </summary>
    private void monitorResources(ref DatabaseConnector conn)
    {
        int interval = 15000;
        bool bRefresh = true;
        bool bUnix = false;
        DateTime lastRefresh = DateTime.Now;
        // These are parallel lists: position i in each one describes the entry procIDs[i]. Entries
        // are only added, never removed, so ids that drop out of the query keep their slot.
        ArrayList cpuDuration = new ArrayList();
        ArrayList cpuLimit = new ArrayList();
        ArrayList cpuCount = new ArrayList();
        ArrayList memDuration = new ArrayList();
        ArrayList memLimit = new ArrayList();
        ArrayList memCount = new ArrayList();
        ArrayList procIDs = new ArrayList();
        ArrayList memWatch = new ArrayList();
        ArrayList cpuWatch = new ArrayList();
        ArrayList cpuAlerted = new ArrayList();
        ArrayList memAlerted = new ArrayList();
        Logger log = new Logger(strLogPath);
        Process process = new Process();
        conn = new DatabaseConnector(strDBType, strDBConn);
        if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
            bUnix = true;
        }
        long memoryUsage = 0L;
        long cpuUsage = 0L;
        while (!bStopping)
        {
            // Limits are reloaded on the first pass and then whenever more than five minutes have
            // passed since the last reload.
            if (lastRefresh.AddMinutes(5) < DateTime.Now || bRefresh)
            {
                lastRefresh = DateTime.Now;
                bRefresh = false;
                object[] entries = conn.CustomQueryMulti(StringTable.Get(1795884486) + strSysID);
                foreach (string entry in entries)
                {
                    int index = 0;
                    // The limits row holds at least six values in this order: memory limit, memory
                    // duration, CPU watch flag, memory watch flag, CPU limit, CPU duration. New
                    // ids start with zero counters and alert times far in the past, so their first
                    // alert-only action isn't suppressed. Known ids get fresh limits but keep
                    // their counters.
                    string[] limits = (string[])conn.CustomQueryMulti(StringTable.Get(1795884059) + entry);
                    if ((index = procIDs.IndexOf(entry)) == -1)
                    {
                        procIDs.Add(entry);
                        memLimit.Add(limits[0]);
                        memDuration.Add(limits[1]);
                        cpuWatch.Add(limits[2]);
                        memWatch.Add(limits[3]);
                        cpuLimit.Add(limits[4]);
                        cpuDuration.Add(limits[5]);
                        memCount.Add(0);
                        cpuCount.Add(0);
                        memAlerted.Add(new DateTime(1970, 1, 1));
                        cpuAlerted.Add(new DateTime(1970, 1, 1));
                    }
                    else
                    {
                        memLimit[index] = limits[0];
                        memDuration[index] = limits[1];
                        cpuWatch[index] = limits[2];
                        memWatch[index] = limits[3];
                        cpuLimit[index] = limits[4];
                        cpuDuration[index] = limits[5];
                    }
                }
                // The stored interval is in seconds, so 15 becomes 15000 ms; it also feeds the
                // duration check below.
                interval = Convert.ToInt32(conn.GetDataBasic(StringTable.Get(1795914709), StringTable.Get(1795914278), StringTable.Get(1795914293), StringTable.Get(1795884218))) * 1000;
            }
            // The sleep comes before sampling, and the connection is reopened if it dropped during
            // the sleep.
            Thread.Sleep(interval);
            if (!conn.IsConnected())
                conn.Reconnect();
            try
            {
                for (int i = 0; i < procIDs.Count; i++)
                {
                    int pid;
                    // A process is sampled only when its stored pid parses and IsProcessRunning
                    // reports it running. The previous Process object is disposed before a new one
                    // is obtained. GetProcessById throws if the pid has gone, which ends this
                    // sampling pass through the catch below.
                    if (Int32.TryParse(conn.GetDataBasic(StringTable.Get(1795911045), StringTable.Get(1795904169), StringTable.Get(1795911140), procIDs[i].ToString()), out pid) && log.IsProcessRunning(procIDs[i].ToString(), ref conn))
                    {
                        process.Dispose();
                        process = Process.GetProcessById(pid);
                        // CPU is checked only off Unix, and the usage value is truncated to a
                        // whole number.
                        if (cpuWatch[i].ToString() == StringTable.Get(1795914684) && !bUnix)
                        {
                            cpuUsage = (int)Convert.ToDouble(log.GetCpuUsage(ref process));
                            // A limit equal to a fixed table value means no limit. Each sample
                            // over the limit raises the counter, and an action fires when count
                            // times the interval in seconds exceeds the duration. With 15 s
                            // samples and a 60 s duration, the fifth consecutive sample fires (75
                            // s), not the fourth (60 s). A sample at or under the limit resets the
                            // counter.
                            if (cpuLimit[i].ToString() != StringTable.Get(1795915097) && cpuUsage > Convert.ToInt32(cpuLimit[i].ToString()))
                            {
                                int count = int.Parse(cpuCount[i].ToString()) + 1;
                                if (count * interval / 1000 > int.Parse(cpuDuration[i].ToString()))
                                {
                                    string error = string.Empty;
                                    // The action setting selects kill, restart or alert-only. Kill
                                    // and restart always send an alert and also clear the memory
                                    // counter. Alert-only sends at most one alert per four hours,
                                    // and any other value does nothing, though the count is still
                                    // reset.
                                    string action = conn.GetDataBasic(StringTable.Get(1795911045), StringTable.Get(1795894125), StringTable.Get(1795911140), procIDs[i].ToString());
                                    if (action == StringTable.Get(1795915097))
                                    {
                                        if (!log.KillProcess(procIDs[i].ToString(), ref conn, ref error, false, false, true, Logger.pending_action.nothing, false, false))
                                            log.WriteEntry(ref conn, StringTable.Get(1795911621) + procIDs[i] + StringTable.Get(1795898570) + error, procIDs[i].ToString(), string.Empty);
                                        log.WriteEntry(ref conn, StringTable.Get(1795910809) + procIDs[i] + StringTable.Get(1795884168) + cpuUsage.ToString(), procIDs[i].ToString(), string.Empty);
                                        log.SendCpuAlert(ref conn, procIDs[i].ToString(), bSendAlerts);
                                        memCount[i] = 0;
                                    }
                                    else if (action == StringTable.Get(1795914684))
                                    {
                                        log.RestartProcess(procIDs[i].ToString(), ref conn, ref error, true);
                                        log.WriteEntry(ref conn, StringTable.Get(1795910809) + procIDs[i] + StringTable.Get(1795884837) + cpuUsage.ToString(), procIDs[i].ToString(), string.Empty);
                                        log.SendCpuAlert(ref conn, procIDs[i].ToString(), bSendAlerts);
                                        memCount[i] = 0;
                                    }
                                    else if (action == StringTable.Get(1795894141))
                                    {
                                        if (Convert.ToDateTime(cpuAlerted[i]).AddHours(4) < DateTime.Now)
                                        {
                                            log.SendCpuAlert(ref conn, procIDs[i].ToString(), bSendAlerts);
                                            log.WriteEntry(ref conn, StringTable.Get(1795910809) + procIDs[i] + StringTable.Get(1795884915) + cpuUsage.ToString(), procIDs[i].ToString(), string.Empty);
                                            cpuAlerted[i] = DateTime.Now;
                                        }
                                    }
                                    // Reset after any action so the limit must again be exceeded
                                    // for the full duration.
                                    count = 0;
                                }
                                cpuCount[i] = count;
                            }
                            else
                            {
                                cpuCount[i] = 0;
                            }
                        }
                        if (memWatch[i].ToString() == StringTable.Get(1795914684))
                        {
                            // The working set is converted to MB by two integer divisions, so
                            // 524288000 bytes gives 500. Memory is watched on every platform.
                            memoryUsage = process.WorkingSet64 / 1024L / 1024L;
                            if (memLimit[i].ToString() != StringTable.Get(1795915097) && memoryUsage > Convert.ToInt64(memLimit[i].ToString()))
                            {
                                int count = int.Parse(memCount[i].ToString()) + 1;
                                // Same counting rule as for CPU, using the memory duration.
                                if (count * interval / 1000 > int.Parse(memDuration[i].ToString()))
                                {
                                    string error = string.Empty;
                                    // Same three actions as for CPU, read from a separate
                                    // memory-action setting; here kill and restart clear the CPU
                                    // counter.
                                    string action = conn.GetDataBasic(StringTable.Get(1795911045), StringTable.Get(1795893811), StringTable.Get(1795911140), procIDs[i].ToString());
                                    if (action == StringTable.Get(1795915097))
                                    {
                                        if (!log.KillProcess(procIDs[i].ToString(), ref conn, ref error, false, false, true, Logger.pending_action.nothing, false, false))
                                            log.WriteEntry(ref conn, StringTable.Get(1795911621) + procIDs[i] + StringTable.Get(1795898570) + error, procIDs[i].ToString(), string.Empty);
                                        log.WriteEntry(ref conn, StringTable.Get(1795910809) + procIDs[i] + StringTable.Get(1795884942) + memoryUsage.ToString(), procIDs[i].ToString(), string.Empty);
                                        log.SendMemoryAlert(ref conn, procIDs[i].ToString(), bSendAlerts);
                                        cpuCount[i] = 0;
                                    }
                                    else if (action == StringTable.Get(1795914684))
                                    {
                                        log.RestartProcess(procIDs[i].ToString(), ref conn, ref error, true);
                                        log.WriteEntry(ref conn, StringTable.Get(1795910809) + procIDs[i] + StringTable.Get(1795884584) + memoryUsage.ToString(), procIDs[i].ToString(), string.Empty);
                                        log.SendMemoryAlert(ref conn, procIDs[i].ToString(), bSendAlerts);
                                        cpuCount[i] = 0;
                                    }
                                    else if (action == StringTable.Get(1795894141))
                                    {
                                        if (Convert.ToDateTime(memAlerted[i]).AddHours(4) < DateTime.Now)
                                        {
                                            log.SendMemoryAlert(ref conn, procIDs[i].ToString(), bSendAlerts);
                                            log.WriteEntry(ref conn, StringTable.Get(1795910809) + procIDs[i] + StringTable.Get(1795884631) + memoryUsage.ToString(), procIDs[i].ToString(), string.Empty);
                                            memAlerted[i] = DateTime.Now;
                                        }
                                    }
                                    count = 0;
                                }
                                memCount[i] = count;
                            }
                            else
                            {
                                memCount[i] = 0;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions in a sampling pass are logged, and the loop goes on to the next sleep
                // with counters intact.
                log.WriteEntry(ref conn, StringTable.Get(1795884787) + ex.Message + StringTable.Get(1795912079) + ex.StackTrace, string.Empty, string.Empty);
            }
        }
    }
    #endregion

    #region --> tcp communication
    /// <summary>
    /// Listens for TCP clients and hands each one to a ClientHandler on its own thread.
    /// </summary>
    private void RENVENIXMon_TCP()
    {
        Random random = new Random();
        // Random.Next(-5, 5) returns -5 to 4 and the loop rejects 0, so for port 9000 the fallback
        // is one of 8995 to 9004 other than 9000. The fallback is picked before the first bind
        // attempt.
        int offset = random.Next(-5, 5);
        int altPort = Convert.ToInt32(strTCPPort) + offset;
        while (altPort == Convert.ToInt32(strTCPPort))
        {
            offset = random.Next(-5, 5);
            altPort = Convert.ToInt32(strTCPPort) + offset;
        }
        Logger log = new Logger(strLogPath);
        DatabaseConnector conn;
        try
        {
            listen = new TcpListener(IPAddress.Any, Convert.ToInt32(strTCPPort));
            listen.Start();
        }
        catch (Exception ex)
        {
            // If the configured port can't be bound, the fallback is tried and, on success,
            // becomes strTCPPort. If that fails too, the first exception is rethrown, which ends
            // the process through main_UnhandledException.
            log.WriteEntry(StringTable.Get(1795885058) + altPort.ToString(), string.Empty, string.Empty);
            try
            {
                listen = new TcpListener(IPAddress.Any, altPort);
                listen.Start();
                strTCPPort = altPort.ToString();
            }
            catch
            {
                log.WriteEntry(StringTable.Get(1795885129) + ex.Message + ex.StackTrace, string.Empty, string.Empty);
                throw ex;
            }
        }
        conn = new DatabaseConnector(strDBType, strDBConn);
        // Stores the port actually bound in this system's row.
        conn.UpdateDataDefault(StringTable.Get(1795887140), StringTable.Get(1795885203), strTCPPort.ToString(), StringTable.Get(1795911140), strSysID);
        conn.Disconnect();

        while (bContinue)
        {
            try
            {
                // Pending is polled with a 1 ms sleep instead of a blocking accept, so the loop
                // can notice bContinue turning false.
                if (listen.Pending())
                {
                    TcpClient client = listen.AcceptTcpClient();
                    ClientHandler handler = new ClientHandler(strTCPKey, strDBType, strDBConn, bTCPEncryption, bTCPCompression);
                    handler.LogPath = strLogPath;
                    handler.Client = client;
                    handler.SystemId = strSysID;
                    // Client threads keep the default foreground setting, unlike the worker
                    // threads.
                    Thread clientThread = new Thread(new ThreadStart(handler.HandleClient));
                    clientThread.Start();
                }
                else
                {
                    Thread.Sleep(1);
                }
            }
            catch (Exception ex)
            {
                // Errors raised once stopping has begun are not logged.
                if (bContinue)
                    log.WriteEntry(StringTable.Get(1795885286) + ex.Message + StringTable.Get(1795912079) + ex.StackTrace, string.Empty, string.Empty);
            }
        }
        listen.Stop();
    }
    #endregion

    #region --> main unhandled exception handler of main
    /// <summary>
    /// Reports an unhandled exception through four independent channels, each in its own try so
    /// that one failing doesn't skip the rest, then exits with code 1.
    /// </summary>
    private static void main_UnhandledException(object sender, UnhandledExceptionEventArgs objArgs)
    {
        Exception ex = (Exception)objArgs.ExceptionObject;
        try
        {
            Console.WriteLine(StringTable.Get(1795885306) + ex.Message + StringTable.Get(1795912079) + ex.StackTrace);
        }
        catch { }
        try
        {
            EventLog.WriteEntry(StringTable.Get(1795895365), ex.Message + StringTable.Get(1795909419) + ex.StackTrace, EventLogEntryType.Error);
        }
        catch { }
        try
        {
            // Uses a Logger with an empty path, as logcleaner does for its errors.
            Logger log = new Logger(string.Empty);
            log.WriteEntry(StringTable.Get(1795885887) + ex.Message + StringTable.Get(1795912079) + ex.StackTrace, string.Empty, string.Empty);
        }
        catch { }
        try
        {
            // Starts an external program through the shell with the message and stack trace
            // embedded in its arguments. Double quotes in them become single quotes first, and a
            // null message or trace becomes empty.
            Process p = new Process();
            p.StartInfo.FileName = StringTable.Get(1795895383);
            p.StartInfo.Arguments = StringTable.Get(1795885924) + (ex.Message ?? string.Empty).Replace("\"", "'") + StringTable.Get(1795885916) + (ex.StackTrace ?? string.Empty).Replace("\"", "'") + StringTable.Get(1795914695);
            p.StartInfo.UseShellExecute = true;
            p.Start();
        }
        catch { }
        // Environment.Exit terminates the process, so the throw after it is never reached.
        Environment.Exit(1);
        throw ex;
    }
    #endregion
}
