using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;

internal sealed class ProcessMonitor {
    private bool debugMode;
    private int monitorId;
    public bool stopRequested;
    private string databaseType = string.Empty;
    private string connectionString = string.Empty;
    private string logName = string.Empty;

    public ProcessMonitor() {
    }

    public ProcessMonitor(string databaseType, string connectionString, string logName, int monitorId, bool debugMode) {
        this.databaseType = databaseType;
        this.connectionString = connectionString;
        this.logName = logName;
        this.monitorId = monitorId;
        this.debugMode = debugMode;
    }

    /// <summary>
    /// A thread abort ends the loop. Any other exception is logged, and the next MonitorTasks call
    /// starts over with a new connector.
    /// </summary>
    public void RunLoop() {
        while (!this.stopRequested) {
            try {
                this.MonitorTasks();
            } catch (ThreadAbortException) {
                return;
            } catch (Exception exception) {
                // an error of a pass (the database gone, a bad row) is logged, and the loop goes on
                new Logger(this.logName).WriteEntry(exception.Message, string.Empty, string.Empty);
                // Waits so that a lasting failure is retried every five seconds instead of in a
                // tight loop.
                Thread.Sleep(5000);
            }
        }
    }

    /// <summary>
    /// One connector serves every pass. The finally closes it at the end of a pass, and the
    /// IsConnected check reopens it at the start of the next.
    /// </summary>
    private void MonitorTasks() {
        Logger logger = new Logger(this.logName);
        DatabaseConnector database = new DatabaseConnector(this.databaseType, this.connectionString);
        if (this.debugMode) {
            logger.WriteEntry(ref database, StringTable.Get(1795942787), string.Empty, string.Empty);
        }
        while (!this.stopRequested) {
            if (!database.IsConnected()) {
                database.Reconnect();
            }
            if (this.debugMode) {
                logger.WriteEntry(ref database, StringTable.Get(1795942895), string.Empty, string.Empty);
            }
            try {
                // Each row is one task id. A task that throws ends the pass, and its exception
                // reaches RunLoop after the disconnect.
                foreach (object taskId in database.CustomQueryMulti(StringTable.Get(1795942858) + this.monitorId)) {
                    this.CleanupMatchingProcesses(ref database, taskId.ToString());
                }
            } finally {
                database.Disconnect();
            }
            Thread.Sleep(5000);
        }
    }

    /// <summary>
    /// Returns the one matching process id, -1 when several match, 0 when none do and -3 when the
    /// search throws. message is set only for -1 and 0.
    /// </summary>
    public int TryFindMatchingProcess(string criteria, ref DatabaseConnector database, string source, ref string message, string taskId) {
        try {
            return this.FindMatchingProcess(criteria, ref database, source, ref message, taskId);
        } catch (Exception exception) {
            Logger logger = new Logger(string.Empty);
            logger.WriteEntry(StringTable.Get(1795942400) + exception.Message + StringTable.Get(1795909419) + exception.StackTrace, string.Empty, string.Empty);
            return -3;
        }
    }

    private int FindMatchingProcess(string criteria, ref DatabaseConnector database, string source, ref string message, string taskId) {
        string processName = string.Empty;
        int argumentCount = 0;
        // criteria is comma-separated. An entry starting with the name prefix supplies the process
        // name after '=', and every other entry must occur in the command line.
        string[] arguments = criteria.Split(new char[] {
            ','
        }, StringSplitOptions.RemoveEmptyEntries);
        Logger logger;
        ArrayList matches;
        bool mismatch;
        Process[] processes;
        bool matchByPath;
        for (int index = 0; index < arguments.Length; index++) {
            arguments[index] = arguments[index].Trim();
            if (arguments[index].ToLower().StartsWith(StringTable.Get(1795942497))) {
                // A value containing '=' keeps only the part before its next '='. An entry with
                // nothing after '=' throws, which the caller reports as -3. When several name
                // entries appear, the last one wins.
                processName = arguments[index].Split(new char[] {
                    '='
                }, StringSplitOptions.RemoveEmptyEntries)[1];
                arguments[index] = string.Empty;
            } else {
                argumentCount++;
            }
        }
        // Removes the blanked name entries and keeps the order, so {"a", "", "b"} becomes {"a",
        // "b"}.
        if (arguments.Length != argumentCount) {
            int skipped = 0;
            string[] remaining = new string[argumentCount];
            for (int index = 0; index < arguments.Length; index++) {
                if (!string.IsNullOrEmpty(arguments[index])) {
                    remaining[index - skipped] = arguments[index];
                } else {
                    skipped++;
                }
            }
            arguments = remaining;
        }
        logger = new Logger(string.Empty);
        matches = new ArrayList();
        mismatch = false;
        matchByPath = false;
        // On Unix the name is matched against the end of each process's path, across all
        // processes. Elsewhere it narrows the list through GetProcessesByName.
        if (Environment.OSVersion.Platform == PlatformID.Unix && !string.IsNullOrEmpty(processName)) {
            matchByPath = true;
        }
        if (!string.IsNullOrEmpty(processName) && Environment.OSVersion.Platform != PlatformID.Unix) {
            processes = Process.GetProcessesByName(processName);
        } else {
            processes = Process.GetProcesses();
        }
        foreach (Process process in processes) {
            mismatch = false;
            ProcessInfo info = this.GetProcessDetails(process.Id);
            // A null path means the details could not be read, so the process is skipped.
            if (info.ExecutablePath != null) {
                if (this.debugMode) {
                    logger.WriteEntry(ref database, StringTable.Get(1795942516) + process.Id.ToString() + StringTable.Get(1795903675) + info.ExecutablePath + StringTable.Get(1795896263) + info.CommandLine + StringTable.Get(1795908679), string.Empty, string.Empty);
                }
                string existingTask;
                if (!matchByPath || info.ExecutablePath.EndsWith(processName)) {
                    foreach (string argument in arguments) {
                        // A case-sensitive substring test that ignores the order and position of
                        // the arguments.
                        if (!info.CommandLine.Contains(argument)) {
                            mismatch = true;
                        }
                    }
                    if (!mismatch) {
                        // A process already on record with this task id is not counted again.
                        existingTask = database.GetData(StringTable.Get(1795911045), StringTable.Get(1795911140), StringTable.Get(1795904169), process.Id.ToString(), StringTable.Get(1795903737), taskId, string.Empty, string.Empty, string.Empty, false);
                        if (string.IsNullOrEmpty(existingTask)) {
                            if (this.debugMode) {
                                logger.WriteEntry(ref database, string.Format(StringTable.Get(1795942478), process.Id, info.ExecutablePath, info.CommandLine), source, string.Empty);
                            }
                            matches.Add(process.Id);
                        }
                    }
                }
            }
        }
        if (matches.Count == 1) {
            return Convert.ToInt32(matches[0]);
        }
        if (matches.Count > 1) {
            message = StringTable.Get(1795942552);
            return -1;
        }
        message = StringTable.Get(1795943229);
        return 0;
    }

    /// <summary>
    /// The task row is laid out as [0] executable, [1] arguments, [2] recorded process id, [3]
    /// parameters and [4] the value for the record lookup. Tokens are replaced first, and those
    /// results are kept for comparison with other tasks.
    /// </summary>
    public void CleanupMatchingProcesses(ref DatabaseConnector database, string taskId) {
        Logger logger = new Logger(this.logName);
        ArrayList candidates = new ArrayList();
        // The cast needs the backend to return a string array with at least five entries.
        string[] task = (string[])database.CustomQueryMulti(StringTable.Get(1795943260) + taskId);
        string executable = logger.ReplaceTokens(task[0], ref database, taskId);
        string originalExecutable = executable;
        string arguments = logger.ReplaceTokens(task[1], ref database, taskId);
        string originalArguments = arguments;
        string parameters = logger.ReplaceTokens(task[3], ref database, taskId);
        string originalParameters = parameters;
        string processName = Path.GetFileNameWithoutExtension(executable);
        // On Unix the full file name is the process name, and one table entry is stripped from the
        // arguments and parameters. Elsewhere the extension is dropped and paths compare
        // case-insensitively.
        if (Environment.OSVersion.Platform == PlatformID.Unix) {
            arguments = arguments.Replace(StringTable.Get(1795889104), string.Empty);
            parameters = parameters.Replace(StringTable.Get(1795889104), string.Empty);
            processName = Path.GetFileName(executable);
        } else {
            executable = executable.ToLower();
        }
        Process[] processes = Process.GetProcessesByName(processName);
        foreach (Process process in processes) {
            ProcessInfo info = this.GetProcessDetails(process.Id);
            if (info.ExecutablePath != null) {
                if (Environment.OSVersion.Platform != PlatformID.Unix) {
                    info.ExecutablePath = info.ExecutablePath.ToLower();
                }
                if (this.debugMode) {
                    logger.WriteEntry(ref database, StringTable.Get(1795942516) + process.Id.ToString() + StringTable.Get(1795903675) + info.ExecutablePath + StringTable.Get(1795896263) + info.CommandLine + StringTable.Get(1795908679), string.Empty, string.Empty);
                }
                if (info.ExecutablePath.ToLower() == executable.ToLower()) {
                    if (this.debugMode) {
                        logger.WriteEntry(ref database, string.Format(StringTable.Get(1795943399), taskId, process.Id), string.Empty, string.Empty);
                    }
                    // An exact match after trimming, with parameters and arguments accepted in
                    // either order, unlike the substring test in FindMatchingProcess.
                    if (info.CommandLine == (parameters + StringTable.Get(1795908679) + arguments).Trim() || info.CommandLine == (arguments + StringTable.Get(1795908679) + parameters).Trim()) {
                        if (this.debugMode) {
                            logger.WriteEntry(ref database, string.Format(StringTable.Get(1795943371), taskId, process.Id), string.Empty, string.Empty);
                        }
                        // The recorded process already matches, so there is nothing to attach. The
                        // candidates are dropped and the scan stops.
                        if (task[2] != process.Id.ToString()) {
                            string existingTask = database.GetData(StringTable.Get(1795911045), StringTable.Get(1795911140), StringTable.Get(1795904169), process.Id.ToString(), StringTable.Get(1795903737), task[4], string.Empty, string.Empty, string.Empty, false);
                            if (string.IsNullOrEmpty(existingTask)) {
                                logger.WriteEntry(ref database, string.Format(StringTable.Get(1795942972), process.Id, info.ExecutablePath, info.CommandLine), taskId, string.Empty);
                                candidates.Add(process.Id);
                            }
                        } else {
                            candidates.Clear();
                            logger.WriteEntry(ref database, StringTable.Get(1795942986) + taskId, string.Empty, string.Empty);
                            break;
                        }
                    }
                }
            }
        }
        if (this.debugMode && candidates.Count > 0) {
            logger.WriteEntry(ref database, string.Format(StringTable.Get(1795943098), candidates.Count), string.Empty, string.Empty);
        }
        if (candidates.Count > 0) {
            // The result is flat, with four entries per task: id, executable, arguments and
            // parameters. If another task resolves to the same three values, the process cannot be
            // assigned, so nothing is attached.
            string[] otherTasks = (string[])database.CustomQueryMulti(StringTable.Get(1795943061) + this.monitorId + StringTable.Get(1795943719) + taskId);
            for (int index = 0; index <= otherTasks.GetUpperBound(0); index += 4) {
                if (logger.ReplaceTokens(otherTasks[index + 1], ref database, otherTasks[index]) == originalExecutable) {
                    if (this.debugMode) {
                        logger.WriteEntry(ref database, StringTable.Get(1795910809) + otherTasks[index] + StringTable.Get(1795943735) + taskId + StringTable.Get(1795908015), string.Empty, string.Empty);
                    }
                    if (logger.ReplaceTokens(otherTasks[index + 2], ref database, otherTasks[index]) == originalArguments) {
                        if (this.debugMode) {
                            logger.WriteEntry(ref database, StringTable.Get(1795910809) + otherTasks[index] + StringTable.Get(1795943707) + taskId + StringTable.Get(1795908015), string.Empty, string.Empty);
                        }
                        if (logger.ReplaceTokens(otherTasks[index + 3], ref database, otherTasks[index]) == originalParameters) {
                            if (this.debugMode) {
                                logger.WriteEntry(ref database, StringTable.Get(1795910809) + otherTasks[index] + StringTable.Get(1795943750) + taskId + StringTable.Get(1795908015), string.Empty, string.Empty);
                            }
                            logger.WriteEntry(ref database, StringTable.Get(1795943842) + taskId + StringTable.Get(1795943857) + otherTasks[index] + StringTable.Get(1795943878), string.Empty, string.Empty);
                            candidates.Clear();
                            break;
                        }
                    }
                }
            }
        }
        // Only a single candidate is written. Its id goes into the task row, and then a second
        // column is set.
        if (candidates.Count == 1) {
            logger.WriteEntry(ref database, StringTable.Get(1795943897) + taskId, string.Empty, string.Empty);
            database.UpdateDataDefault(StringTable.Get(1795911045), StringTable.Get(1795904169), candidates[0].ToString(), StringTable.Get(1795911140), taskId);
            database.UpdateDataDefault(StringTable.Get(1795911045), StringTable.Get(1795911495), StringTable.Get(1795915097), StringTable.Get(1795911140), taskId);
        }
        // Several candidates are only logged, and the task row stays unchanged.
        if (candidates.Count > 1) {
            logger.WriteEntry(ref database, StringTable.Get(1795943542), string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// ExecutablePath stays null when details are unavailable, and callers skip such processes.
    /// </summary>
    public ProcessInfo GetProcessDetails(int processId) {
        ProcessInfo info = default(ProcessInfo);
        info.CommandLine = string.Empty;
        string[] parts;
        int index;
        if (Environment.OSVersion.Platform == PlatformID.Unix) {
            try {
                // new char[1] holds one '\0', so this splits NUL-separated fields: the first field
                // is the path and the rest are arguments. Only IOException is caught; other read
                // errors reach the caller.
                parts = File.ReadAllText(string.Format(StringTable.Get(1795943554), processId)).Split(new char[1]);
            } catch (IOException) {
                return info;
            }
            info.ExecutablePath = parts[0].Trim();
            for (index = 1; index <= parts.GetUpperBound(0); index++) {
                info.CommandLine = info.CommandLine + parts[index] + StringTable.Get(1795908679);
            }
            info.CommandLine = info.CommandLine.Trim();
            return info;
        }
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(StringTable.Get(1795943578) + processId.ToString())) {
            using (ManagementObjectCollection results = searcher.Get()) {
                // With no such process, or a null command line, the path stays null.
                string commandLine = results.Cast<ManagementBaseObject>().SingleOrDefault()?[StringTable.Get(1795943645)]?.ToString();
                if (commandLine == null) {
                    return info;
                }
                if (commandLine.StartsWith(StringTable.Get(1795889104))) {
                    // Splits into at most three parts, so "C:\a b\x.exe" -v gives an empty part,
                    // C:\a b\x.exe and " -v". Fewer than three parts leaves the path null.
                    string[] quoted = commandLine.Split(new char[] {
                        '"'
                    }, 3);
                    if (quoted.Length == 3) {
                        info.ExecutablePath = quoted[1].Trim();
                        info.CommandLine = quoted[2].Trim();
                    }
                } else {
                    string[] words = commandLine.Split(new char[] {
                        ' '
                    });
                    info.ExecutablePath = words[0];
                    int wordIndex = 1;
                    if (info.ExecutablePath.StartsWith(StringTable.Get(1795944235))) {
                        info.ExecutablePath = info.ExecutablePath.Replace(StringTable.Get(1795944235), string.Empty);
                    }
                    string systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
                    if (!File.Exists(info.ExecutablePath) && File.Exists(systemFolder + StringTable.Get(1795892906) + info.ExecutablePath)) {
                        info.ExecutablePath = systemFolder + StringTable.Get(1795892906) + info.ExecutablePath;
                    }
                    // Spaces make an unquoted path ambiguous, so words are appended one at a time
                    // until the path names an existing file, and the rest form the command line.
                    // If no such file exists, every word joins the path.
                    while (!File.Exists(info.ExecutablePath) && wordIndex <= words.GetUpperBound(0)) {
                        info.ExecutablePath = info.ExecutablePath + StringTable.Get(1795908679) + words[wordIndex];
                        wordIndex++;
                    }
                    for (int argumentIndex = wordIndex; argumentIndex <= words.GetUpperBound(0); argumentIndex++) {
                        info.CommandLine = info.CommandLine + StringTable.Get(1795908679) + words[argumentIndex];
                    }
                }
                info.CommandLine = info.CommandLine.Trim();
                return info;
            }
        }
    }

    public struct ProcessInfo {
        public string ExecutablePath;
        public string CommandLine;
    }
}
