using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

// The service's log (a daily file in the log folder and, given a connection, a row in the log table)
// and the helpers every part of the service shares: timestamps, tokens and the servers' processes.
public sealed class Logger
{
    /// <summary>
    /// The lock is static, so every Logger in the process shares it and lines to the same daily
    /// file never interleave.
    /// </summary>
    private static readonly object fileLock = new object();
    private readonly string logPath;

    public Logger(string path)
    {
        // A null or empty path falls back to the logconf setting.
        logPath = string.IsNullOrEmpty(path) ? RENVENIXMon.Properties.Settings.Default.logconf : path;
    }

    public enum ProcessState
    {
        stopped,
        running,
        updating,
        pending_update,
        pending_stop,
        pending_restart
    }

    /// <summary>
    /// These values are stored as numbers in the pendingaction column. Reordering them changes the
    /// meaning of stored rows.
    /// </summary>
    public enum pending_action
    {
        nothing,
        update,
        stop,
        restart
    }

    #region --> log
    public void WriteEntry(string message, string serverId, string detail)
    {
        // The line and the file name use local time, while the log row gets UTC seconds.
        string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        if (!string.IsNullOrEmpty(serverId))
            line += " [" + serverId + "]";
        line += " " + message;
        if (!string.IsNullOrEmpty(detail))
            line += " " + detail;
        // The file name is the table string with "*" replaced by the date, so a new file starts
        // each local day.
        string file = Path.Combine(logPath ?? string.Empty, StringTable.Get(1795884310).Replace("*", DateTime.Now.ToString("yyyyMMdd")));
        lock (fileLock)
        {
            File.AppendAllText(file, line + Environment.NewLine);
        }
    }

    /// <summary>
    /// The file is written first. A database failure is swallowed, but a failed file write still
    /// throws.
    /// </summary>
    public void WriteEntry(ref DatabaseConnector db, string message, string serverId, string detail)
    {
        WriteEntry(message, serverId, detail);
        try
        {
            db.InsertData("logs", new string[] { "serverid", "time", "message" }, new string[] { serverId, GetTimestamp().ToString(), message });
        }
        catch
        {
        }
    }
    #endregion

    #region --> time
    private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public long GetTimestamp()
    {
        return GetTimestamp(DateTime.UtcNow);
    }

    public long GetTimestamp(DateTime time)
    {
        // ToUniversalTime treats an Unspecified time as local. Fractions are cut, so 1970-01-02
        // 00:00:30.9 UTC gives 86430.
        return (long)(time.ToUniversalTime() - epoch).TotalSeconds;
    }

    public DateTime ParseDate(string timestamp)
    {
        return epoch.AddSeconds(Convert.ToDouble(timestamp));
    }
    #endregion

    #region --> machine
    public bool TryGetMachineInfo(ref string info)
    {
        try
        {
            info = Environment.MachineName + ", " + Environment.OSVersion + ", " + Environment.ProcessorCount + " CPU";
            return true;
        }
        catch
        {
            return false;
        }
    }

    public bool TryGetToolPath(ref string path)
    {
        path = Path.Combine(logPath ?? string.Empty, StringTable.Get(1795888156));
        path = Path.Combine(path, Environment.OSVersion.Platform == PlatformID.Unix ? StringTable.Get(1795888367) : StringTable.Get(1795888244));
        return File.Exists(path);
    }

    public string CombinePath(string osFlag, string left, string right)
    {
        // For example, left "a\" and right "/b" with '/' give "a/b", and every '\' in the result
        // becomes '/'.
        char separator = osFlag == StringTable.Get(1795914684) ? '/' : '\\';
        return (left.TrimEnd('/', '\\') + separator + right.TrimStart('/', '\\')).Replace(separator == '/' ? '\\' : '/', separator);
    }
    #endregion

    #region --> tokens
    // {column} tokens of a server's row, e.g. "{installpath}/srcds -port {port}"
    private static readonly string[] tokenColumns = { "id", "name", "ip", "port", "queryport", "maxslots", "installpath", "steamappid", "userid", "machineid" };

    public string ReplaceTokens(string text, ref DatabaseConnector db, string serverId)
    {
        // Text without '{' returns unchanged and runs no query.
        if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0)
            return text;
        // serverId goes into the SQL as an integer, so a non-numeric id throws FormatException
        // before the query runs. Row values line up with tokenColumns.
        string[] row = (string[])db.CustomQueryMulti("SELECT " + string.Join(", ", tokenColumns) + " FROM " + StringTable.Get(1795911045) + " WHERE " + StringTable.Get(1795911140) + "=" + Convert.ToInt32(serverId));
        for (int i = 0; i < row.Length; i++)
            text = text.Replace("{" + tokenColumns[i] + "}", row[i]);
        return text;
    }
    #endregion

    #region --> processes
    private static bool IsAlive(string pid)
    {
        int id;
        // A pid that is empty, not a number, or 0 or less counts as not running.
        if (!int.TryParse(pid, out id) || id <= 0)
            return false;
        try
        {
            using (Process process = Process.GetProcessById(id))
                return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    // ten seconds at most
    private static void WaitUntilGone(string pid)
    {
        // 40 × 250 ms gives ten seconds.
        for (int wait = 0; wait < 40 && IsAlive(pid); wait++)
            System.Threading.Thread.Sleep(250);
    }

    public bool IsProcessRunning(string serverId, ref DatabaseConnector db)
    {
        return IsAlive(db.GetDataBasic(StringTable.Get(1795911045), StringTable.Get(1795904169), StringTable.Get(1795911140), serverId));
    }

    // pendingaction holds the pending_action a warned action waits with
    public ProcessState GetProcessState(int serverId, ref DatabaseConnector db, ref string error)
    {
        // A pending action wins over live processes, and an update process wins over the server
        // process.
        string[] row = (string[])db.CustomQueryMulti("SELECT pendingaction, updatepid, pid FROM servers WHERE id=" + serverId);
        if (row.Length == 0)
        {
            error = "Server " + serverId + " does not exist.";
            return ProcessState.stopped;
        }
        if (row[0] == ((int)pending_action.update).ToString())
            return ProcessState.pending_update;
        if (row[0] == ((int)pending_action.stop).ToString())
            return ProcessState.pending_stop;
        if (row[0] == ((int)pending_action.restart).ToString())
            return ProcessState.pending_restart;
        if (IsAlive(row[1]))
            return ProcessState.updating;
        return IsAlive(row[2]) ? ProcessState.running : ProcessState.stopped;
    }

    // whether at least limit processes of that program run
    public bool IsInstanceRunning(int limit, string path)
    {
        ProcessMonitor monitor = new ProcessMonitor();
        int count = 0;
        // On Unix the process name keeps the extension; elsewhere it is dropped. Processes whose
        // path can't be read are not counted, and a limit of 0 is always met.
        foreach (Process process in Process.GetProcessesByName(Environment.OSVersion.Platform == PlatformID.Unix ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path)))
        {
            try
            {
                if (string.Equals(monitor.GetProcessDetails(process.Id).ExecutablePath, path, StringComparison.OrdinalIgnoreCase))
                    count++;
            }
            catch
            {
            }
        }
        return count >= limit;
    }

    public bool StartServer(string serverId, ref DatabaseConnector db)
    {
        string error = string.Empty;
        if (StartServer(Convert.ToInt32(serverId), ref error, ref db, StringTable.Get(1795915097)))
            return true;
        WriteEntry(ref db, "Server " + serverId + " could not be started: " + error, serverId, string.Empty);
        return false;
    }

    // monitor "1" also switches the row's monitoring on, as a start the panel asks for does
    public bool StartServer(int serverId, ref string error, ref DatabaseConnector db, string monitor)
    {
        string id = serverId.ToString();
        string[] row = (string[])db.CustomQueryMulti("SELECT executable, parameters, arguments, launcher, machineid FROM servers WHERE id=" + id);
        if (row.Length == 0)
        {
            error = "Server " + id + " does not exist.";
            return false;
        }
        Process process = new Process();
        process.StartInfo.FileName = ReplaceTokens(row[0], ref db, id);
        // Parameters come before arguments. Trim removes the space when either one is empty.
        process.StartInfo.Arguments = (ReplaceTokens(row[1], ref db, id) + " " + ReplaceTokens(row[2], ref db, id)).Trim();
        if (!File.Exists(process.StartInfo.FileName))
        {
            error = "File not found: " + process.StartInfo.FileName;
            return false;
        }
        process.StartInfo.WorkingDirectory = Path.GetDirectoryName(process.StartInfo.FileName);
        process.StartInfo.UseShellExecute = false;
        // Output must be redirected before Start so that ServerOutput can read it.
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
        // Capture begins right after Start, before the five-second wait for a launcher.
        new ServerOutput(process, db, id).Capture();
        int pid = process.Id;
        if (!string.IsNullOrEmpty(row[3]))
        {
            // a launcher hands over to the real server: record that one's pid
            System.Threading.Thread.Sleep(5000);
            string message = string.Empty;
            int found = new ProcessMonitor().TryFindMatchingProcess(row[3], ref db, id, ref message, row[4]);
            if (found > 0)
                pid = found;
            else
                WriteEntry(ref db, "Server " + id + ": the launched server was not found: " + message, id, string.Empty);
        }
        db.UpdateMultiData(StringTable.Get(1795911045), new string[] { StringTable.Get(1795904169), "startedat" }, new string[] { pid.ToString(), GetTimestamp().ToString() }, StringTable.Get(1795911140), id);
        if (monitor == StringTable.Get(1795914684))
            db.UpdateDataDefault(StringTable.Get(1795911045), "monitored", monitor, StringTable.Get(1795911140), id);
        WriteEntry(ref db, "Server " + id + " started as process " + pid + ": " + process.StartInfo.FileName, id, string.Empty);
        return true;
    }

    // Keeps the last lines a server printed in its row, words of its command line masked.
    private sealed class ServerOutput
    {
        private readonly Process process;
        private readonly DatabaseConnector db;
        private readonly string serverId;
        private readonly List<string> masked = new List<string>();
        private readonly System.Text.StringBuilder text = new System.Text.StringBuilder();
        private System.Threading.Timer timer;
        private bool changed;

        public ServerOutput(Process process, DatabaseConnector db, string serverId)
        {
            this.process = process;
            // This object has its own connection, because Save runs on a timer thread. The
            // connection stays closed between saves.
            this.db = new DatabaseConnector(db.databaseType, db.connectionString);
            this.db.Disconnect();
            this.serverId = serverId;
            // Words of two characters or fewer and the one listed word are left visible. Each
            // masked word becomes half its length in asterisks, so eight characters become "****".
            foreach (string word in process.StartInfo.Arguments.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (word.Length > 2 && word.ToLower() != StringTable.Get(1795912817))
                    masked.Add(word);
            masked.Add(process.StartInfo.WorkingDirectory);
        }

        public void Capture()
        {
            process.OutputDataReceived += Received;
            process.ErrorDataReceived += Received;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Save first runs after 2 s, then every 2 s.
            timer = new System.Threading.Timer(state => Save(), null, 2000, 2000);
        }

        private void Received(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null)
                return;
            string line = e.Data;
            foreach (string word in masked)
                line = line.Replace(word, new string('*', word.Length / 2));
            lock (text)
            {
                text.Append(line).Append('\n');
                // Only the last 8000 characters are kept: at 8100, the first 100 are dropped.
                if (text.Length > 8000)
                    text.Remove(0, text.Length - 8000);
                changed = true;
            }
        }

        private void Save()
        {
            string output;
            lock (text)
            {
                // The timer stops only on a tick with nothing new after the process has exited, so
                // output from before the exit is saved first.
                if (!changed)
                {
                    if (process.HasExited)
                        timer.Dispose();
                    return;
                }
                // changed is reset under the lock. Lines arriving during the write set it again,
                // and a failed write is retried with the whole text at the next change.
                changed = false;
                output = text.ToString();
            }
            try
            {
                db.Reconnect();
                db.UpdateDataDefault(StringTable.Get(1795911045), "output", output, StringTable.Get(1795911140), serverId);
                db.Disconnect();
            }
            catch
            {
            }
        }
    }

    // force: no time to end by itself; warn: with warnings set in the row, the action waits as pending
    public bool KillProcess(string serverId, ref DatabaseConnector db, ref string error, bool force, bool warn, bool clearPid, pending_action action, bool queryFailed, bool shutdown)
    {
        try
        {
            // An id with no row fails in the catch, with the exception's message as error.
            string[] row = (string[])db.CustomQueryMulti("SELECT pid, pendingwarn, pendingwait FROM servers WHERE id=" + Convert.ToInt32(serverId));
            // Warning only marks the row with pendingaction and pendingtime and kills nothing. For
            // example, at time 1000 with pendingwait 0, pendingtime becomes 1300.
            if (warn && row[1] == StringTable.Get(1795914684) && IsAlive(row[0]))
            {
                int wait = Convert.ToInt32(row[2]) > 0 ? Convert.ToInt32(row[2]) : 300;
                db.UpdateMultiData(StringTable.Get(1795911045), new string[] { "pendingaction", "pendingtime" }, new string[] { ((int)action).ToString(), (GetTimestamp() + wait).ToString() }, StringTable.Get(1795911140), serverId);
                WriteEntry(ref db, "Server " + serverId + ": " + action + " pending in " + wait + " seconds, players warned.", serverId, string.Empty);
                return true;
            }
            // On Unix, a stop that is neither forced nor a shutdown sends SIGTERM first and allows
            // up to ten seconds. Anything still alive is then killed.
            if (IsAlive(row[0]) && !force && !shutdown && Environment.OSVersion.Platform == PlatformID.Unix)
            {
                Process.Start("kill", "-TERM " + row[0]).WaitForExit();
                WaitUntilGone(row[0]);
            }
            if (IsAlive(row[0]))
            {
                Process.GetProcessById(Convert.ToInt32(row[0])).Kill();
                WaitUntilGone(row[0]);
            }
            if (clearPid)
                db.UpdateDataDefault(StringTable.Get(1795911045), StringTable.Get(1795904169), StringTable.Get(1795915097), StringTable.Get(1795911140), serverId);
            WriteEntry(ref db, "Server " + serverId + " stopped" + (queryFailed ? " after failed queries." : "."), serverId, string.Empty);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    // immediate: now, without the warnings a pending restart gives
    public bool RestartProcess(string serverId, ref DatabaseConnector db, ref string error, bool immediate)
    {
        if (!KillProcess(serverId, ref db, ref error, false, !immediate, true, pending_action.restart, false, false))
            return false;
        // KillProcess returns true both when it stopped the server and when it only queued the
        // action, so the state tells the two apart.
        if (GetProcessState(Convert.ToInt32(serverId), ref db, ref error) == ProcessState.pending_restart)
            return true;
        return StartServer(Convert.ToInt32(serverId), ref error, ref db, StringTable.Get(1795915097));
    }

    // stops the server (after the warnings, when its row sets them) and keeps it stopped
    public bool StopProcess(string serverId, ref DatabaseConnector db, ref string error)
    {
        if (!KillProcess(serverId, ref db, ref error, false, true, true, pending_action.stop, false, false))
            return false;
        // A stop left pending keeps monitored as it is until the stop runs.
        if (GetProcessState(Convert.ToInt32(serverId), ref db, ref error) != ProcessState.pending_stop)
            db.UpdateDataDefault(StringTable.Get(1795911045), "monitored", StringTable.Get(1795915097), StringTable.Get(1795911140), serverId);
        return true;
    }

    // removes the server's install folder, its row and its log rows
    public bool DeleteServer(ref DatabaseConnector db, string serverId, ref string error)
    {
        try
        {
            string folder = db.GetDataBasic(StringTable.Get(1795911045), "installpath", StringTable.Get(1795911140), serverId);
            // The folder goes first; if deleting it throws, the row and the logs stay.
            if (folder != string.Empty && Directory.Exists(folder))
                Directory.Delete(folder, true);
            db.DeleteDataBasic(StringTable.Get(1795911045), StringTable.Get(1795911140), serverId);
            db.DeleteDataBasic("logs", "serverid", serverId);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    // -1 when the server does not answer
    public int GetPlayerCount(ref DatabaseConnector db, string serverId)
    {
        string[] row = (string[])db.CustomQueryMulti("SELECT ip, queryip, port, queryport, querytimeout, queryretries, queryparams, querytype FROM servers WHERE id=" + Convert.ToInt32(serverId));
        try
        {
            // queryip is used unless it is empty or equals the table value; otherwise ip is used.
            AppConfig query = new AppConfig
            {
                Enabled = true,
                Host = row[1] != string.Empty && row[1] != StringTable.Get(1795915097) ? row[1] : row[0],
                GamePort = Convert.ToInt32(row[2]),
                QueryPort = Convert.ToInt32(row[3]),
                Timeout = Convert.ToInt32(row[4]),
                Retries = Convert.ToInt32(row[5]),
                QueryString = ReplaceTokens(row[6], ref db, serverId),
                QueryType = row[7]
            };
            query.Query();
            // Any exception, including columns that are not numbers, also gives -1.
            return query.Answered ? Convert.ToInt32(query.Players) : -1;
        }
        catch
        {
            return -1;
        }
    }

    // the notice of a server stopped for running more slots than its row allows: logged, and mailed to the owner
    public void SendSlotNotice(ref DatabaseConnector db, string serverId, bool stopped, int slots)
    {
        string notice = "Server " + serverId + (stopped ? " was stopped: " : ": ") + "it ran more than the " + slots + " slots it is allowed.";
        WriteEntry(ref db, notice, serverId, string.Empty);
        MailOwner(ref db, serverId, "Server " + serverId + (stopped ? " stopped" : ": slot alert"), notice);
    }

    private void MailOwner(ref DatabaseConnector db, string serverId, string subject, string text)
    {
        string error = string.Empty;
        if (!new ReportWriter(logPath).SendOwnerMail(ref db, serverId, subject, text, ref error))
            WriteEntry(ref db, "Mail to the owner of server " + serverId + " not sent: " + error, serverId, string.Empty);
    }

    // the warnings of a set, in order, tokens replaced
    public void LoadWarningMessages(uint warningSet, int serverId, ref List<string> messages)
    {
        // This opens its own connection from the settings, separate from any caller's.
        DatabaseConnector db = new DatabaseConnector(RENVENIXMon.Properties.Settings.Default.dbtype, RENVENIXMon.Properties.Settings.Default.dbconf);
        foreach (string message in db.GetMultiData("warnings", "message", "warnid", warningSet.ToString(), string.Empty, string.Empty, "ORDER BY id", false, 0))
            messages.Add(ReplaceTokens(message, ref db, serverId.ToString()));
        db.Disconnect();
    }

    // the day (since 1970, UTC): the same on every machine of the panel
    public int GetInstanceId()
    {
        // 86400 seconds per day, so timestamp 172800 gives day 2.
        return (int)(GetTimestamp() / 86400);
    }

    public void SetAffinity(int processId, string mask, string niceness)
    {
        Process.Start("taskset", "-p " + mask + " " + processId).WaitForExit();
        if (niceness != StringTable.Get(1795915097))
            Process.Start("renice", "-n " + niceness + " -p " + processId).WaitForExit();
    }

    // each action is a file or folder (tokens replaced) that is removed; recreate leaves an empty folder in its place
    public bool RunPostActions(string serverId, ref DatabaseConnector db, string[] actions, ref string folders, bool log, bool recreate)
    {
        bool done = true;
        foreach (string action in actions)
        {
            string path = ReplaceTokens(action.Trim(), ref db, serverId);
            try
            {
                bool removed = true;
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                    // Only folders are recreated; a removed file is not.
                    if (recreate)
                        Directory.CreateDirectory(path);
                }
                else if (File.Exists(path))
                    File.Delete(path);
                else
                    removed = false;
                // The path is added even when nothing existed there.
                folders += path + ";";
                if (log && removed)
                    WriteEntry(ref db, "Server " + serverId + ": removed " + path, serverId, string.Empty);
            }
            catch (Exception ex)
            {
                done = false;
                WriteEntry(ref db, "Server " + serverId + ": could not remove " + path + ": " + ex.Message, serverId, string.Empty);
            }
        }
        return done;
    }

    // moves the server's files (its row's movefiles, or movelogs: a folder or a pattern, tokens replaced) into target
    public bool MoveOutputFiles(ref DatabaseConnector db, string target, string serverId, bool files, ref string error)
    {
        try
        {
            string source = ReplaceTokens(db.GetDataBasic(StringTable.Get(1795911045), files ? "movefiles" : "movelogs", StringTable.Get(1795911140), serverId), ref db, serverId);
            string folder = Directory.Exists(source) ? source : Path.GetDirectoryName(source);
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(folder, Directory.Exists(source) ? "*" : Path.GetFileName(source)))
            {
                string moved = Path.Combine(target, Path.GetFileName(file));
                if (File.Exists(moved))
                    File.Delete(moved);
                File.Move(file, moved);
            }
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    // queues the item's workshop job on this machine and waits (ten minutes at most) until it has ended
    public void InstallWorkshopItem(int itemId, int serverId)
    {
        DatabaseConnector db = new DatabaseConnector(RENVENIXMon.Properties.Settings.Default.dbtype, RENVENIXMon.Properties.Settings.Default.dbconf);
        int machine = Convert.ToInt32(RENVENIXMon.Properties.Settings.Default.sdefid);
        int sequence = new JobDispatcher(machine).RunWorkshopInstaller(ref db, machine, serverId.ToString(), itemId.ToString());
        string status = string.Empty;
        // 1200 × 500 ms gives ten minutes. The status is compared as the numbers of Completed and
        // Failed.
        for (int wait = 0; wait < 1200 && status != ((int)JobDispatcher.JobStatus.Completed).ToString() && status != ((int)JobDispatcher.JobStatus.Failed).ToString(); wait++)
        {
            System.Threading.Thread.Sleep(500);
            status = db.GetDataBasic(StringTable.Get(1795935361), StringTable.Get(1795932270), "sequence", sequence.ToString());
        }
        // An empty status is logged as JobStatus 0.
        WriteEntry(ref db, "Workshop item " + itemId + " for server " + serverId + ": " + (JobDispatcher.JobStatus)Convert.ToInt32(status == string.Empty ? "0" : status), serverId.ToString(), string.Empty);
        db.Disconnect();
    }

    public void InstallWorkshopItemUnix(string itemId, string serverId)
    {
        InstallWorkshopItem(Convert.ToInt32(itemId), Convert.ToInt32(serverId));
    }

    // percent of all processors the process used over half a second
    public double GetCpuUsage(ref Process process)
    {
        TimeSpan before, after;
        using (Process current = Process.GetProcessById(process.Id))
            before = current.TotalProcessorTime;
        DateTime start = DateTime.UtcNow;
        System.Threading.Thread.Sleep(500);
        using (Process current = Process.GetProcessById(process.Id))
            after = current.TotalProcessorTime;
        // For example, 1000 ms of CPU over 500 ms on 4 processors gives 1000 / 500 / 4 × 100 = 50
        // percent.
        return (after - before).TotalMilliseconds / (DateTime.UtcNow - start).TotalMilliseconds / Environment.ProcessorCount * 100;
    }

    public void SendCpuAlert(ref DatabaseConnector db, string serverId, bool sendAlerts)
    {
        SendAlert(ref db, serverId, sendAlerts, "CPU");
    }

    public void SendMemoryAlert(ref DatabaseConnector db, string serverId, bool sendAlerts)
    {
        SendAlert(ref db, serverId, sendAlerts, "memory");
    }

    // logged, and with alerts on mailed to the server's owner
    private void SendAlert(ref DatabaseConnector db, string serverId, bool sendAlerts, string resource)
    {
        string alert = "Server " + serverId + " went over its " + resource + " limit.";
        WriteEntry(ref db, alert, serverId, string.Empty);
        if (sendAlerts)
            MailOwner(ref db, serverId, "Server " + serverId + ": " + resource + " alert", alert);
    }
    #endregion
}
