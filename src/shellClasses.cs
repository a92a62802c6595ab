/*
 * Launches and watches external server processes and carries out queued file and install jobs
 * against a database. ProcessRunner2.TryStart checks one job's row and starts RunProcess on a new
 * thread. That thread collects masked stdout and stderr, runs any post actions and post command
 * once the process exits, writes the output back and may restart the job. JobWorker.Run loops over
 * jobLoop, which polls for rows tied to its process id and dispatches each one by kind to hashing,
 * transfer, copy, start or install code. Compress and Decompress are the Deflate pair used for
 * file bodies stored in the database.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

/// <summary>
/// Runs one job's executable on a background thread: TryStart must be called first, since it fills
/// the fields that RunProcess reads and builds the mask list that the output handlers use.
/// </summary>
public sealed class ProcessRunner2 {
    /// <summary>
    /// Set by TryStart and parsed to an int in RunProcess, so it must hold a numeric id before the
    /// thread starts.
    /// </summary>
    private string jobId;
    private DatabaseConnector mysql;
    private Logger logger;
    /// <summary>
    /// Runs the optional post command after the main process exits; RunProcess polls its finished
    /// flag until it completes.
    /// </summary>
    private ProcessRunner postRunner;
    /// <summary>
    /// Set by RunProcess after output, file moves and logging are done, but before any automatic
    /// restart is attempted.
    /// </summary>
    public bool IsDone;
    /// <summary>
    /// Tokens from the launch arguments plus the working directory; every output line has each of
    /// them replaced by asterisks.
    /// </summary>
    private string[] taboo;
    private bool autoRestart = true;
    private string postCommand = string.Empty;
    private string runPostActions = string.Empty;
    private string postActions = string.Empty;
    /// <summary>
    /// Reused across a run: RunProcess closes it and, when a post command exists, swaps in a fresh
    /// Process.
    /// </summary>
    private Process myproc = new Process();
    /// <summary>
    /// Accumulates masked output from both stream handlers plus the status text RunProcess adds; it
    /// is written to the job's row at the end.
    /// </summary>
    public string Output = string.Empty;

    /// <summary>
    /// The Logger is built with an empty string and used for tokens, process checks and log entries
    /// throughout.
    /// </summary>
    public ProcessRunner2() {
        logger = new Logger(string.Empty);
        postRunner = new ProcessRunner();
    }

    /// <summary>
    /// Returns false with msg set when the job is already running, another instance is running or
    /// the executable is missing; otherwise it starts the worker thread and returns true. db
    /// belongs to the caller, so the thread gets its own connector.
    /// </summary>
    public bool TryStart(string id, bool restartIfStopped, ref DatabaseConnector db, ref string msg) {
        jobId = id;
        autoRestart = restartIfStopped;
        msg = string.Empty;
        // The query result is a flat array: 0 instance mode, 1 executable path, 4 arguments, 5
        // post command, 6 post-actions flag, 7 comma-separated post actions.
        string[] tmpsql = (string[])db.CustomQueryMulti(StringTable.Get(1795937487) + id);
        string instanceMode = tmpsql[0];
        bool alreadyRunning = false;
        // The stored path may hold tokens that ReplaceTokens expands for this job before the
        // existence check.
        string tmpfilePath = tmpsql[1];
        Convert.ToInt32(tmpsql[3]);
        tmpfilePath = logger.ReplaceTokens(tmpfilePath, ref db, id);
        if (logger.IsProcessRunning(id, ref db)) { msg = StringTable.Get(1795938160); return false; }
        // Unless the mode equals one fixed value, it is parsed as an int and passed to the
        // instance check with the path, so any other value must be numeric or Convert throws.
        if (instanceMode != StringTable.Get(1795915097)) {
            alreadyRunning = logger.IsInstanceRunning(Convert.ToInt32(instanceMode), tmpfilePath);
        }
        if (alreadyRunning) { msg = StringTable.Get(1795938211); return false; }
        // Shell execution must be off for redirection to work; stdin is redirected too, though
        // nothing here writes to it.
        myproc.StartInfo.UseShellExecute = false;
        myproc.StartInfo.RedirectStandardOutput = true;
        myproc.StartInfo.RedirectStandardError = true;
        myproc.StartInfo.RedirectStandardInput = true;
        myproc.StartInfo.FileName = tmpfilePath;

        // A missing executable is logged against the job and reported through msg; no thread is
        // started.
        if (!File.Exists(myproc.StartInfo.FileName)) {
            logger.WriteEntry(ref db, StringTable.Get(1795938177) + id, id.ToString(), string.Empty);
            msg = StringTable.Get(1795938247); return false;
        }
        // These fields are read later by RunProcess on the new thread, so they must be set before
        // thread.Start.
        postCommand = tmpsql[5];
        runPostActions = tmpsql[6];
        postActions = tmpsql[7];
        myproc.StartInfo.Arguments = tmpsql[4];
        myproc.StartInfo.Arguments = logger.ReplaceTokens(myproc.StartInfo.Arguments, ref db, id);
        // The working directory is the executable's folder. SetCurrentDirectory changes it for the
        // whole host process, and RunProcess resets it when it ends.
        myproc.StartInfo.WorkingDirectory = Path.GetDirectoryName(myproc.StartInfo.FileName);
        Directory.SetCurrentDirectory(myproc.StartInfo.WorkingDirectory);
        Thread thread = new Thread(RunProcess);
        // Builds the mask list from the expanded arguments and working directory before the thread
        // starts, so the handlers never see a null list.
        SetTabooWords(myproc.StartInfo.Arguments, myproc.StartInfo.WorkingDirectory);
        // A separate connector from the same settings, because the thread outlives this call and
        // must not share the caller's db. It stays disconnected until RunProcess reconnects.
        mysql = new DatabaseConnector(db.databaseType, db.connectionString);
        mysql.Disconnect();
        thread.Start();
        // Stores this instance's id on the job row once the thread is launched.
        db.UpdateDataDefault(StringTable.Get(1795911045), StringTable.Get(1795937835), logger.GetInstanceId().ToString(), StringTable.Get(1795911140), id);
        msg = (string)System.Web.HttpContext.GetGlobalResourceObject(StringTable.Get(1795937848), StringTable.Get(1795937805));
        logger.WriteEntry(ref db, StringTable.Get(1795937818) + id, id, string.Empty);
        return true;
    }

    /// <summary>
    /// Keeps only tokens longer than two characters, dropping one fixed word compared after
    /// lowercasing. Example: "-port 27015 -pass ab" keeps "-port", "27015" and "-pass", then adds
    /// defaultPath when it is not empty.
    /// </summary>
    private void SetTabooWords(string cons, string defaultPath) {
        // Only single spaces split tokens; RemoveEmptyEntries drops the gaps left by repeated
        // spaces.
        string[] spliting = cons.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        ArrayList pw = new ArrayList();

        foreach (string s in spliting) {
            if (s.Length > 2 && s.ToLower() != StringTable.Get(1795912817)) { pw.Add(s); }
        }
        if (!string.IsNullOrEmpty(defaultPath)) { pw.Add(defaultPath); }
        taboo = spliting;
        taboo = (string[])pw.ToArray(typeof(string));
    }

    /// <summary>
    /// Replaces each listed item, in list order, with asterisks half its length, rounded down.
    /// Example: "secret" (6) becomes "***" and "27015" (5) becomes "**". An earlier replacement can
    /// stop a later, overlapping item from matching.
    /// </summary>
    private string applyTaboo(string line) {
        string replacement = string.Empty;
        foreach (string item in taboo) {
            replacement = string.Empty;
            // PadLeft on an empty string yields exactly item.Length / 2 asterisks; a one-character
            // item gives an empty replacement and is simply removed.
            replacement = replacement.PadLeft((item.Length / 2), '*');
            line = line.Replace(item, replacement);
        }
        return line;
    }

    /// <summary>
    /// Thread body: starts the process, records its pid, waits for exit, then runs post actions,
    /// the post command, output storage, file moves and the optional restart in that order.
    /// </summary>
    public void RunProcess() {
        int applicationJobsid = Convert.ToInt32(jobId);
        // Copies of the post command and restart flag are taken at thread start.
        string command = postCommand;
        bool restart = autoRestart;
        int processID = 0;
        // Start is called here, on the worker thread, not in TryStart, so a start failure throws
        // on this thread.
        myproc.Start();
        // Handlers must be attached before BeginOutputReadLine and BeginErrorReadLine, or early
        // lines could be missed.
        myproc.OutputDataReceived += new DataReceivedEventHandler(mysqllog);
        myproc.ErrorDataReceived += new DataReceivedEventHandler(mysqlerr);
        myproc.BeginOutputReadLine();
        myproc.BeginErrorReadLine();
        // The pid is written to the job row through the thread's own connector, which is
        // reconnected only for this update.
        processID = myproc.Id;
        mysql.Reconnect();
        mysql.UpdateDataDefault(StringTable.Get(1795911045), StringTable.Get(1795903894), processID.ToString(), StringTable.Get(1795911140), applicationJobsid.ToString());
        mysql.Disconnect();
        // Priority and affinity changes are best effort: the empty catch covers a process that has
        // already exited or a failed affinity call.
        try {
            myproc.PriorityClass = ProcessPriorityClass.BelowNormal;
            if (Environment.OSVersion.Platform == PlatformID.Unix) { logger.SetAffinity(myproc.Id, StringTable.Get(1795899311), StringTable.Get(1795915097)); }
        } catch { }
        // The parameterless WaitForExit also waits for the asynchronous output events to drain, so
        // Output is complete after this line.
        myproc.WaitForExit();
        mysql.Reconnect();

        // Post actions run only when the flag equals one fixed value and the list is not empty;
        // the list is split on commas with empty entries dropped.
        if (runPostActions == StringTable.Get(1795914684) && !string.IsNullOrEmpty(postActions)) {
            Output += StringTable.Get(1795937862);
            string tmpFolders = string.Empty;
            string[] actions = postActions.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            logger.RunPostActions(applicationJobsid.ToString(), ref mysql, actions, ref tmpFolders, true, false);
            Output += StringTable.Get(1795937875);
        }
        // With a post command, the finished process is closed and replaced before postRunner
        // starts the command with this job id and connector.
        if (postCommand != string.Empty) {
            myproc.Close();
            myproc = new Process();
            string procOutput = string.Empty;
            Output = Output + StringTable.Get(1795937961) + postCommand;
            bool commandStarted = postRunner.Start(command, applicationJobsid.ToString(), ref mysql, ref procOutput);

            // Busy-waits in 10 ms steps until postRunner reports finished, so this thread blocks
            // as long as the post command runs.
            while (!postRunner.finished)
                Thread.Sleep(10);
            if (postRunner.GetOutputLength() > 0) { Output += postRunner.ReadOutput(); }

            // On a failed start, the text postRunner put into procOutput is appended in place of
            // the success text.
            if (commandStarted) { Output += StringTable.Get(1795937933); } else { Output = Output + StringTable.Get(1795938021) + procOutput; }
        } else { myproc.Close(); }

        // A UTC timestamp closes the output before it is logged and stored.
        Output = Output + StringTable.Get(1795938004) + DateTime.UtcNow.ToString() + StringTable.Get(1795938566);
        logger.WriteEntry(ref mysql, StringTable.Get(1795938573) + applicationJobsid.ToString(), applicationJobsid.ToString(), string.Empty);
        string processOutput = Output;
        string para = string.Empty;
        // Writes two columns together: the collected output, and one fixed value into the same
        // column that held the pid.
        string[] paraObj = new[] { StringTable.Get(1795903563), StringTable.Get(1795903894) };
        string[] conValue = new[] { processOutput, StringTable.Get(1795915097) };
        mysql.UpdateMultiData(StringTable.Get(1795911045), paraObj, conValue, StringTable.Get(1795911140), applicationJobsid.ToString());

        // A second read of the job row: 0 move flag, 1 and 2 enable the two moves, 3 and 4 hold
        // their token-bearing target paths.
        string[] jobRow = (string[])mysql.CustomQueryMulti(StringTable.Get(1795938676) + applicationJobsid.ToString());
        if (jobRow[0] == StringTable.Get(1795914684)) {
            if (jobRow[1] != string.Empty || jobRow[2] != string.Empty) {
                // Starts a log line, and each enabled move appends a success or failure part to
                // it. The fourth argument to MoveOutputFiles is true for the first move and false
                // for the second.
                string movestr = StringTable.Get(1795938700);

                if (jobRow[1] != string.Empty) {
                    bool test1 = logger.MoveOutputFiles(ref mysql, logger.ReplaceTokens(jobRow[3], ref mysql, applicationJobsid.ToString()), applicationJobsid.ToString(), true, ref para);
                    if (!test1) { movestr = movestr + StringTable.Get(1795938792); }
                    else { movestr = movestr + StringTable.Get(1795938773); }
                }

                if (jobRow[2] != string.Empty) {
                    bool test2 = logger.MoveOutputFiles(ref mysql, logger.ReplaceTokens(jobRow[4], ref mysql, applicationJobsid.ToString()), applicationJobsid.ToString(), false, ref para);
                    if (!test2) { movestr = movestr + StringTable.Get(1795938359); }
                    else { movestr = movestr + StringTable.Get(1795938334); }
                }
                logger.WriteEntry(ref mysql, movestr, applicationJobsid.ToString(), string.Empty);
            }
        }
        // Callers polling IsDone see true before any restart below has been attempted.
        IsDone = true;

        // Restarts only when autoRestart was set in TryStart and the job is not already running
        // again. On failure, para carries the reason into the log entry.
        if (restart && !logger.IsProcessRunning(applicationJobsid.ToString(), ref mysql)) {
            bool restarted = logger.StartServer(applicationJobsid, ref para, ref mysql, StringTable.Get(1795914684));
            if (restarted) {
                logger.WriteEntry(ref mysql, StringTable.Get(1795910809) + applicationJobsid.ToString() + StringTable.Get(1795938430), applicationJobsid.ToString(), string.Empty);
            } else { logger.WriteEntry(ref mysql, StringTable.Get(1795910809) + applicationJobsid.ToString() + StringTable.Get(1795938385) + para, applicationJobsid.ToString(), string.Empty); }
        }
        // Sets the host process's current directory back to the configured value that TryStart
        // changed.
        Directory.SetCurrentDirectory(RENVENIXMon.Properties.Settings.Default.logconf);
        mysql.Disconnect();
    }

    /// <summary>
    /// Stdout handler. A null Data marks end of stream and is ignored. Each line is masked and then
    /// followed by a fixed separator.
    /// </summary>
    private void mysqllog(object sendingProcess, DataReceivedEventArgs outLine) {
        if (outLine.Data == null) { return; }
        // The two handlers can fire on different threads, so locking keeps appends to Output from
        // interleaving.
        lock (this) { Output = Output + applyTaboo(outLine.Data) + StringTable.Get(1795909419); }
    }

    /// <summary>
    /// Stderr handler: same as the stdout one, except each line starts with a fixed marker so error
    /// lines can be told apart in Output.
    /// </summary>
    private void mysqlerr(object sendingProcess, DataReceivedEventArgs outLine) {
        if (outLine.Data == null) { return; }
        lock (this) { Output = Output + StringTable.Get(1795942832) + applyTaboo(outLine.Data) + StringTable.Get(1795909419); }
    }
}


/// <summary>
/// Polls for jobs assigned to one process id and runs them one after another until StopRequested is
/// set. Run restarts the polling loop after any exception.
/// </summary>
public sealed class JobWorker {
    /// <summary>
    /// Used in the job queries and given to every JobDispatcher, so only rows for this id are
    /// picked up.
    /// </summary>
    private int processId;
    /// <summary>
    /// Checked at the top of both loops; a job already underway finishes before the flag is seen.
    /// </summary>
    public bool StopRequested;
    /// <summary>
    /// Chooses the transfer direction used for out-of-date files and which startup message is
    /// logged.
    /// </summary>
    private bool smbFile;
    private string cssql = string.Empty;
    private string cnsql = string.Empty;
    private string cmisc = string.Empty;
    /// <summary>
    /// Holds the id of the job being processed so Run's catch can mark it Failed after an
    /// unexpected exception.
    /// </summary>
    private string currentJobId = string.Empty;
    /// <summary>
    /// True selects passive FTP mode and false selects active mode.
    /// </summary>
    private bool nonblockingftp = true;

    public JobWorker(int processid, string csrsyncssql, string csnsyncssql, string consmisc, bool smb, bool blockingftp) {
        processId = processid;
        cssql = csrsyncssql;
        cnsql = csnsyncssql;
        cmisc = consmisc;
        smbFile = smb;
        nonblockingftp = blockingftp;
    }

    /// <summary>
    /// Writes the numeric value of status and the message into two columns of the row whose id
    /// column matches jobId.
    /// </summary>
    private void updateRecord(ref DatabaseConnector db, string jobId, JobDispatcher.JobStatus status, string message) {
        db.UpdateMultiData(StringTable.Get(1795935361), new string[] { StringTable.Get(1795932270), StringTable.Get(1795933307) }, new string[] { Convert.ToString((int)status), message }, StringTable.Get(1795911140), jobId);
    }

    /// <summary>
    /// Supervisor loop. Each pass opens a connector, logs a start message and enters jobLoop. Any
    /// exception ends the pass, and the loop starts again while StopRequested is false.
    /// </summary>
    public void Run() {
        DatabaseConnector trasfersql = null;
        Logger logger = new Logger(string.Empty);

        while (!StopRequested) {
            try {
                // jobLoop replaces this connector through ref, so the catch below disconnects the
                // one that was actually in use.
                trasfersql = new DatabaseConnector(cssql, cnsql);

                if (smbFile) {
                    logger.WriteEntry(ref trasfersql, StringTable.Get(1795936182), string.Empty, string.Empty);
                } else {
                    logger.WriteEntry(ref trasfersql, StringTable.Get(1795936252), string.Empty, string.Empty);
                }
                trasfersql.Disconnect();
                jobLoop(ref trasfersql);
            } catch (Exception ex) {
                try {
                    if (trasfersql != null) { trasfersql.Disconnect(); }
                } catch { }

                if (!(ex is ThreadAbortException)) {
                    logger.WriteEntry(StringTable.Get(1795935749) + ex.Message + ex.StackTrace, string.Empty, string.Empty);

                    // The job that was running when the exception hit is marked Failed on a fresh
                    // connector, because the old one may be broken. Errors from that update are
                    // swallowed.
                    if (!string.IsNullOrEmpty(currentJobId)) {
                        try {
                            DatabaseConnector sqlObject = new DatabaseConnector(cssql, cnsql);
                            updateRecord(ref sqlObject, currentJobId, JobDispatcher.JobStatus.Failed, ex.Message);
                            sqlObject.Disconnect();
                        } catch { }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Resets leftover rows for this process, then polls with backoff. Each batch is a flat array
    /// of rows eight fields wide, dispatched on the kind name in field 5.
    /// </summary>
    private void jobLoop(ref DatabaseConnector trasfersql) {
        trasfersql = new DatabaseConnector(cssql, cnsql);
        Logger logger = new Logger(string.Empty);
        // Fields per job row: 0 id, 2 sequence, 5 kind name, 7 an integer passed to the dispatcher
        // calls. rs.Length must be a multiple of 8 or the index reads throw.
        int rowWidth = 8;
        int wakeCount = 0;
        bool logon = false;
        int wait = 0;
        // Before polling starts, each id returned here is logged and has its message and status
        // columns set to fixed values.
        string[] rscheck = (string[])trasfersql.CustomQueryMulti(StringTable.Get(1795935848) + processId.ToString() + StringTable.Get(1795935827));
        foreach (string item in rscheck) {
            logger.WriteEntry(ref trasfersql, StringTable.Get(1795935919) + item + StringTable.Get(1795935890), string.Empty, string.Empty);
            trasfersql.UpdateDataDefault(StringTable.Get(1795935361), StringTable.Get(1795933307), StringTable.Get(1795935966), StringTable.Get(1795911140), item);
            trasfersql.UpdateDataDefault(StringTable.Get(1795935361), StringTable.Get(1795932270), StringTable.Get(1795894141), StringTable.Get(1795911140), item);
        }

        while (!StopRequested) {
            // Reconnects only when the connection has dropped, so the poll query can run.
            if (!trasfersql.IsConnected()) { trasfersql.Reconnect(); }
            string[] rs = (string[])trasfersql.CustomQueryMulti(StringTable.Get(1795928321) + processId.ToString() + StringTable.Get(1795928492));

            if (rs.Length == 0) {
                // Backoff on an empty poll: the first poll retries at once, the next 29 wait 1 s
                // each, and every later one waits 15 s. Finding rows resets the count to zero.
                if (wakeCount == 0) { wait = 0; wakeCount++; } else if (wakeCount > 0 && wakeCount < 30) { wait = 1000; wakeCount++; } else { wait = 15000; }
                Thread.Sleep(wait);
                continue;
            }
            logon = true;
            wakeCount = 0;
            int i = 0;

            while (i < rs.Length) {
                // Writes the job id and kind name to the console.
                Console.WriteLine(StringTable.Get(1795928545) + rs[i] + StringTable.Get(1795928512) + rs[i + 5]);
                JobDispatcher dispatcher = new JobDispatcher(processId);
                dispatcher.SetSequence(Convert.ToInt32(rs[i + 2]));
                // Marks the row Running and records it as the current job before dispatching, so a
                // crash inside the switch is reported against it.
                updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Running, string.Empty);
                currentJobId = rs[i];
                string[] jobInfo;
                string filePath;
                string bid;
                string fileHash;
                byte[] content;
                // Enum.Parse throws on an unknown kind name. That exception leaves jobLoop, and
                // Run marks the job Failed and restarts the loop.
                switch ((JobDispatcher.JobKind)Enum.Parse(typeof(JobDispatcher.JobKind), rs[i + 5])) {
                    // Compares the local file's Base64 SHA-256 with the stored hash. A match
                    // completes the job; otherwise the file is transferred in the direction set by
                    // smbFile.
                    case JobDispatcher.JobKind.checkIfFileIsCurrent:
                        jobInfo = (string[])trasfersql.CustomQueryMulti(StringTable.Get(1795928542) + rs[i]);
                        filePath = jobInfo[0];
                        fileHash = jobInfo[1];
                        bid = jobInfo[2];

                        if (File.Exists(filePath)) {

                            using (SHA256 sha256Hash = SHA256.Create()) {
                                using (FileStream stream = File.OpenRead(filePath)) {
                                    string hash = Convert.ToBase64String(sha256Hash.ComputeHash(stream));
                                    if (hash == fileHash) {
                                        updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Completed, string.Empty);

                                        // This break leaves the switch, not just the using blocks,
                                        // so a matching file skips the transfer below.
                                        break;
                                    }
                                }
                            }
                        }

                        if (!smbFile) {
                            dispatcher.UploadFile(ref trasfersql, Convert.ToInt32(rs[i + 7]), bid, fileHash, filePath);
                        } else {
                            dispatcher.FtpDownload(ref trasfersql, processId, bid, fileHash, filePath, Convert.ToInt32(rs[i + 7]));
                        }

                        updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Completed, string.Empty);
                        break;

                    // Reads the whole file, Deflate-compresses it and hands the bytes to the
                    // dispatcher. A missing file marks the job Failed.
                    case JobDispatcher.JobKind.uploadFile:
                        jobInfo = (string[])trasfersql.CustomQueryMulti(StringTable.Get(1795928542) + rs[i]);
                        filePath = jobInfo[0];
                        fileHash = jobInfo[1];
                        bid = jobInfo[2];
                        content = new byte[0];
                        if (File.Exists(filePath)) {
                            using (FileStream reader = File.OpenRead(filePath)) {
                                // A single Read call is used, and Compress runs on the whole
                                // buffer it fills.
                                content = new byte[reader.Length];
                                reader.Read(content, 0, content.Length);
                                content = Compress(content);
                                dispatcher.DownloadFile(ref trasfersql, Convert.ToInt32(rs[i + 7]), bid, fileHash, filePath, content);
                                updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Completed, string.Empty);
                            }
                        } else { updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Failed, StringTable.Get(1795942664)); }
                        break;

                    // Hashes every file under the folder and passes each one to CheckFileCurrent
                    // along with a combined remote path. A missing folder marks the job Failed.
                    case JobDispatcher.JobKind.uploadDirContents:
                        jobInfo = (string[])trasfersql.CustomQueryMulti(StringTable.Get(1795928542) + rs[i]);
                        filePath = jobInfo[0];
                        fileHash = jobInfo[1];
                        bid = jobInfo[2];

                        if (Directory.Exists(filePath)) {
                            string[] files = Directory.GetFiles(filePath, StringTable.Get(1795909427), SearchOption.AllDirectories);

                            foreach (string file in files) {
                                // The relative path drops the root plus one separator. Example:
                                // root "/data/x" and file "/data/x/a/b.txt" give "a/b.txt". This
                                // assumes the root has no trailing separator.
                                string withpath = logger.CombinePath(bid, fileHash, file.Substring(filePath.Length + 1));
                                SHA256 sha256Hash = SHA256.Create();
                                string hash = null;
                                using (FileStream stream = File.OpenRead(file)) {
                                    hash = Convert.ToBase64String(sha256Hash.ComputeHash(stream));
                                }
                                sha256Hash.Dispose();
                                dispatcher.CheckFileCurrent(ref trasfersql, Convert.ToInt32(rs[i + 7]), withpath, hash, file);
                            }
                            updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Completed, string.Empty);
                        } else {
                            updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Failed, StringTable.Get(1795928075));
                        }
                        break;

                    // Reads the compressed body from the job row, creates the parent folder,
                    // decompresses and writes the file, then clears the stored body only after
                    // success.
                    case JobDispatcher.JobKind.downloadfile:
                        jobInfo = (string[])trasfersql.CustomQueryMulti(StringTable.Get(1795928542) + rs[i]);
                        filePath = jobInfo[0];
                        fileHash = jobInfo[1];
                        bid = jobInfo[2];
                        content = trasfersql.GetBinaryData(StringTable.Get(1795935361), StringTable.Get(1795928160), StringTable.Get(1795911140), rs[i], string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, false);
                        try {
                            if (!Directory.Exists(Directory.GetParent(filePath).ToString())) { Directory.CreateDirectory(Directory.GetParent(filePath).ToString()); }
                            content = Decompress(content);

                            using (FileStream writer = File.Create(filePath)) {
                                writer.Write(content, 0, content.Length);
                            }

                            updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Completed, string.Empty);
                            // Clearing the binary column only after a successful write leaves the
                            // data in place for another try if anything above fails.
                            trasfersql.UpdateDataDefault(StringTable.Get(1795935361), StringTable.Get(1795928160), string.Empty, StringTable.Get(1795911140), rs[i]);
                        } catch (Exception ex) {
                            updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Failed, ex.Message + StringTable.Get(1795908679) + ex.StackTrace);
                        }
                        break;

                    // FTP fetch. If connecting, logging in or the transfer fails, the job goes to
                    // Retry and dispatcher.UploadFile is called with jobInfo[3] parsed as an int.
                    case JobDispatcher.JobKind.ftpDownload:
                        jobInfo = (string[])trasfersql.CustomQueryMulti(StringTable.Get(1795928180) + rs[i]);
                        filePath = jobInfo[0];
                        fileHash = jobInfo[1];
                        bid = jobInfo[2];
                        string securekey = jobInfo[3];
                        EnterpriseDT.Net.Ftp.FTPClient ftp = new EnterpriseDT.Net.Ftp.FTPClient();
                        ftp.RemoteHost = jobInfo[4];
                        ftp.ControlPort = Convert.ToInt32(jobInfo[5]);
                        // A 15 000 ms timeout on the FTP client.
                        ftp.Timeout = 15000;

                        try {
                            ftp.Connect();

                            // The mode is set after Connect returns, so it applies to the data
                            // transfers that follow.
                            if (nonblockingftp) {
                                ftp.ConnectMode = EnterpriseDT.Net.Ftp.FTPConnectMode.PASV;
                            } else {
                                ftp.ConnectMode = EnterpriseDT.Net.Ftp.FTPConnectMode.ACTIVE;
                            }
                            // The login password is derived in two steps: hash jobInfo[6] with
                            // jobInfo[7], then hash that result with this instance's id.
                            PasswordHasher hasher = new PasswordHasher();
                            string hashedPass = hasher.HashPassword(jobInfo[6], jobInfo[7]);
                            string hashkey = hasher.HashPassword(hashedPass, logger.GetInstanceId().ToString());
                            ftp.Login(StringTable.Get(1795915190), hashkey);
                            ftp.TransferType = EnterpriseDT.Net.Ftp.FTPTransferType.BINARY;
                        } catch (Exception ex) {
                            updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Retry, StringTable.Get(1795928272) + ex.Message + StringTable.Get(1795909419) + ex.StackTrace);
                            dispatcher.UploadFile(ref trasfersql, Convert.ToInt32(securekey), filePath, fileHash, bid);
                            break;
                        }

                        try {
                            // bid is used as a local path here: its parent folder is created
                            // before Get.
                            if (!Directory.Exists(Directory.GetParent(bid).ToString())) { Directory.CreateDirectory(Directory.GetParent(bid).ToString()); }
                            ftp.Get(bid, filePath);
                            ftp.Quit();
                            updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Completed, string.Empty);
                        } catch (Exception ex) {
                            updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Retry, StringTable.Get(1795928844) + ex.Message + StringTable.Get(1795908679) + ex.StackTrace);
                            dispatcher.UploadFile(ref trasfersql, Convert.ToInt32(securekey), filePath, fileHash, bid);
                        }
                        break;

                    // jobInfo[0] holds a job id despite the variable name. It is parsed as an int
                    // for StartServer, and the job fails if that id is already running.
                    case JobDispatcher.JobKind.startServer:
                        jobInfo = (string[])trasfersql.CustomQueryMulti(StringTable.Get(1795928900) + rs[i]);
                        filePath = jobInfo[0];
                        try {
                            if (!logger.IsProcessRunning(filePath, ref trasfersql)) {
                                string strRes = string.Empty;
                                bool started = logger.StartServer(Convert.ToInt32(filePath), ref strRes, ref trasfersql, StringTable.Get(1795914684));

                                if (started) { updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Completed, string.Empty); } else { updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Failed, strRes); }
                            } else {
                                updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Failed, StringTable.Get(1795896160));
                            }
                        } catch (Exception ex) { updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Failed, ex.Message + StringTable.Get(1795908679) + ex.StackTrace); }
                        break;

                    // Copies every file under the source tree to the same relative path under the
                    // target, creating folders and overwriting existing files. Any error is logged
                    // and the job marked Failed.
                    case JobDispatcher.JobKind.copyDirContents:
                        jobInfo = (string[])trasfersql.CustomQueryMulti(StringTable.Get(1795928542) + rs[i]);
                        string sourcePath = jobInfo[0];
                        string targetPath = jobInfo[1];
                        try {
                            string[] files = Directory.GetFiles(sourcePath, StringTable.Get(1795909427), SearchOption.AllDirectories);
                            foreach (string file in files) {
                                string newpath = Path.Combine(targetPath, file.Substring(sourcePath.Length + 1));
                                if (!Directory.Exists(Directory.GetParent(newpath).ToString())) { Directory.CreateDirectory(Directory.GetParent(newpath).ToString()); }
                                File.Copy(file, newpath, true);
                            }

                            updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Completed, string.Empty);
                        } catch (Exception ex) {
                            logger.WriteEntry(ref trasfersql, StringTable.Get(1795929000) + rs[i] + StringTable.Get(1795911205) + ex.Message + ex.StackTrace, string.Empty, string.Empty);
                            updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Failed, ex.Message);
                        }
                        break;

                    // Runs an external tool to fetch an item identified by BBID into a download
                    // area, checks for the restored folder, then replaces the install folder with
                    // a copy of it.
                    case JobDispatcher.JobKind.workShopInstaller:
                        jobInfo = (string[])trasfersql.CustomQueryMulti(StringTable.Get(1795928991) + rs[i]);
                        string hname = jobInfo[0];
                        string BBID = jobInfo[1];
                        string entID = jobInfo[2];
                        string cmdOutput = string.Empty;
                        string errorMsg = string.Empty;
                        try {
                            // hostRow fields used below: 0 and 1 install roots, 4 and 5 path
                            // parts, 7 and 8 download-path parts, 10 to 13 fallback credentials.
                            string tsql = StringTable.Get(1795929051) + hname;
                            string[] hostRow = (string[])trasfersql.CustomQueryMulti(tsql);
                            string[] entRow = (string[])trasfersql.CustomQueryMulti(StringTable.Get(1795929372) + entID);
                            TripleDesCipher cipher = new TripleDesCipher();
                            string installRoot = logger.ReplaceTokens(hostRow[0], ref trasfersql, hname);
                            Convert.ToInt32(hostRow[2]);
                            int limcnt = 0;
                            string toolPath = string.Empty;
                            string csharpArg = trasfersql.GetDataBasic(StringTable.Get(1795914709), StringTable.Get(1795914278), StringTable.Get(1795914293), StringTable.Get(1795929419));
                            string integrationKey = string.Empty;
                            string topicOridnal = string.Empty;
                            // Credential order: the entity row's pair, decrypted, comes first;
                            // then host fields 12 and 13, decrypted; then host fields 10 and 11,
                            // used as stored. Each later pair is used only if no topic has been
                            // set yet, and a fixed default topic is used last.
                            if (!string.IsNullOrEmpty(entRow[0]) && !string.IsNullOrEmpty(entRow[1])) {
                                topicOridnal = entRow[0];
                                integrationKey = cipher.DecryptFromBase64(entRow[1]);
                            }
                            if (string.IsNullOrEmpty(topicOridnal) && !string.IsNullOrEmpty(hostRow[12]) && !string.IsNullOrEmpty(hostRow[13])) {
                                topicOridnal = hostRow[12];
                                integrationKey = cipher.DecryptFromBase64(hostRow[13]);
                            }
                            if (string.IsNullOrEmpty(topicOridnal) && !string.IsNullOrEmpty(hostRow[10]) && !string.IsNullOrEmpty(hostRow[11])) {
                                topicOridnal = hostRow[10];
                                integrationKey = hostRow[11];
                            }
                            // The bare key is kept before any wrapping so it can be masked in the
                            // logged command.
                            string secretKey = integrationKey;
                            if (string.IsNullOrEmpty(topicOridnal)) { topicOridnal = StringTable.Get(1795912817); }
                            // The topic, and the key when present, are wrapped on both sides by
                            // the same fixed string. They are joined with a separator, and Trim
                            // removes outer whitespace, which matters when the key is empty.
                            topicOridnal = StringTable.Get(1795889104) + topicOridnal + StringTable.Get(1795889104);

                            if (!string.IsNullOrEmpty(integrationKey)) { integrationKey = StringTable.Get(1795889104) + integrationKey + StringTable.Get(1795889104); }
                            integrationKey = (topicOridnal + StringTable.Get(1795908679) + integrationKey).Trim();
                            if (!string.IsNullOrEmpty(csharpArg)) { csharpArg = csharpArg + StringTable.Get(1795908679); }
                            // Falls back to the second install root when the first expands to
                            // empty; if both are empty the job fails.
                            if (string.IsNullOrEmpty(installRoot)) { installRoot = logger.ReplaceTokens(hostRow[1], ref trasfersql, hname); }
                            if (string.IsNullOrEmpty(installRoot)) { updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Failed, StringTable.Get(1795902282)); break; }
                            if (!logger.TryGetToolPath(ref toolPath)) { updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Failed, StringTable.Get(1795929432)); break; }
                            errorMsg = string.Empty;
                            string downloadFilePath = logger.CombinePath(hostRow[8], hostRow[7], StringTable.Get(1795929529));
                            if (!Directory.Exists(downloadFilePath)) { Directory.CreateDirectory(downloadFilePath); }
                            string fileRec = string.Empty;
                            errorMsg = string.Empty;
                            // Counts tool runs that returned a positive exit code; five of them in
                            // a row mark the job Failed.
                            int success = 0;
                            string checkQuery =
                                csharpArg + StringTable.Get(1795929480) + downloadFilePath + StringTable.Get(1795929580) + integrationKey + StringTable.Get(1795929596) + hostRow[4] + StringTable.Get(1795908679) + BBID + StringTable.Get(1795929564);
                            // From the second run on, the command is this variant, with one fixed
                            // substring of the first command replaced.
                            string mergeBack = checkQuery.Replace(StringTable.Get(1795929121), StringTable.Get(1795929141));

                            string loggedQuery = checkQuery;
                            // The command is logged with the bare key replaced by four asterisks.
                            if (!string.IsNullOrEmpty(secretKey)) { loggedQuery = loggedQuery.Replace(secretKey, "****"); }
                            logger.WriteEntry(ref trasfersql, StringTable.Get(1795929102) + loggedQuery, string.Empty, string.Empty);

                            bool check;
                            // Runs the tool until it cannot start, its exit code is zero or below,
                            // or five runs have passed. Example: exit codes 1, 1, 0 stop after the
                            // third run with success at 2.
                            do {
                                check = executeCmd(toolPath, checkQuery, ref errorMsg, ref limcnt, ref logger, ref cmdOutput);
                                // Output from all runs is gathered into fileRec, with the topic
                                // replaced and the download and tool folder paths removed, for the
                                // final status message.
                                fileRec += cmdOutput.Replace(topicOridnal, StringTable.Get(1795909427));
                                fileRec = fileRec.Replace(downloadFilePath, string.Empty);
                                fileRec = fileRec.Replace(Path.GetDirectoryName(toolPath), string.Empty);

                                if (!check || limcnt <= 0) { break; }
                                success++;
                                checkQuery = mergeBack;
                            } while (success != 5);

                            if (success == 5) {
                                updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Failed, StringTable.Get(1795929191) + BBID + StringTable.Get(1795929170) + limcnt.ToString() + StringTable.Get(1795909419) + fileRec);
                                break;
                            }

                            // check is false only when the tool executable is missing; errorMsg
                            // then carries that message into the record.
                            if (!check) { updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Failed, errorMsg); break; }
                            errorMsg = string.Empty;
                            string extractApp = hostRow[5];
                            string installFolder = string.Empty;
                            // If hostRow[5] contains a fixed placeholder, it is replaced by BBID
                            // to name the install folder; otherwise BBID becomes a subfolder under
                            // hostRow[5].
                            if (extractApp.Contains(StringTable.Get(1795929271))) {
                                extractApp = extractApp.Replace(StringTable.Get(1795929271), BBID);
                                installFolder = logger.CombinePath(hostRow[8], installRoot, extractApp);
                            } else {
                                installFolder = logger.CombinePath(hostRow[8], installRoot, hostRow[5]);
                                installFolder = logger.CombinePath(hostRow[8], installFolder, BBID);
                            }
                            // The restore folder is the download path plus three fixed segments,
                            // then hostRow[4] and BBID. Its absence fails the job with the last
                            // tool output.
                            string restoreFolder = logger.CombinePath(hostRow[8], downloadFilePath, StringTable.Get(1795944494));
                            restoreFolder = logger.CombinePath(hostRow[8], restoreFolder, StringTable.Get(1795929529));
                            restoreFolder = logger.CombinePath(hostRow[8], restoreFolder, StringTable.Get(1795929223));
                            restoreFolder = logger.CombinePath(hostRow[8], restoreFolder, hostRow[4]);
                            restoreFolder = logger.CombinePath(hostRow[8], restoreFolder, BBID);
                            if (!Directory.Exists(restoreFolder)) {
                                updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Failed, StringTable.Get(1795929225) + BBID + StringTable.Get(1795929314) + limcnt.ToString() + StringTable.Get(1795909419) + cmdOutput);
                                break;
                            }
                            // The existing install folder is deleted as a whole, so files missing
                            // from the restore folder do not survive.
                            if (Directory.Exists(installFolder)) { Directory.Delete(installFolder, true); }
                            string[] files = Directory.GetFiles(restoreFolder, StringTable.Get(1795909427), SearchOption.AllDirectories);

                            foreach (string file in files) {
                                string newpath = Path.Combine(installFolder, file.Substring(restoreFolder.Length + 1));
                                if (!Directory.Exists(Directory.GetParent(newpath).ToString())) { Directory.CreateDirectory(Directory.GetParent(newpath).ToString()); }
                                File.Copy(file, newpath, true);
                            }

                            // The Completed record carries a fixed prefix and the gathered tool
                            // output.
                            updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Completed, StringTable.Get(1795929899) + fileRec);
                        } catch (Exception ex) {
                            logger.WriteEntry(StringTable.Get(1795929000) + rs[i] + StringTable.Get(1795911205) + ex.Message + ex.StackTrace, string.Empty, string.Empty);
                            updateRecord(ref trasfersql, rs[i], JobDispatcher.JobStatus.Failed, ex.Message);
                        }
                        break;
                }

                i += rowWidth;
            }

            // After a batch that had jobs, prints a fixed line and forces a garbage collection.
            if (logon) {
                Console.WriteLine(StringTable.Get(1795929912));
                GC.Collect();
                logon = false;
            }
        }
    }

    /// <summary>
    /// Returns false with errMsg set only when appPath does not exist. Otherwise it runs the tool,
    /// stores its stdout in conResult and its exit code in tmt, and returns true whatever the exit
    /// code.
    /// </summary>
    private bool executeCmd(string appPath, string para, ref string errMsg, ref int tmt, ref Logger logger, ref string conResult) {
        Process proc = new Process();
        proc.StartInfo.UseShellExecute = false;
        proc.StartInfo.RedirectStandardOutput = true;
        proc.StartInfo.FileName = appPath;
        if (!File.Exists(proc.StartInfo.FileName)) { errMsg = StringTable.Get(1795942703) + appPath + StringTable.Get(1795942714); return false; }
        proc.StartInfo.Arguments = para;
        proc.StartInfo.WorkingDirectory = Path.GetDirectoryName(proc.StartInfo.FileName);
        // The working directory is the tool's own folder. Stderr is not redirected.
        proc.Start();

        try {
            proc.PriorityClass = ProcessPriorityClass.BelowNormal;
            if (Environment.OSVersion.Platform == PlatformID.Unix) { logger.SetAffinity(proc.Id, StringTable.Get(1795899311), StringTable.Get(1795915097)); }
        } catch { }
        // Stdout is read to the end before WaitForExit, so a full output pipe cannot leave both
        // processes waiting on each other.
        conResult = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit();
        tmt = proc.ExitCode;
        proc.Dispose();
        return true;
    }

    /// <summary>
    /// Raw Deflate, with no zlib or gzip header; Decompress expects this same format.
    /// </summary>
    public static byte[] Compress(byte[] content) {
        using (MemoryStream memory = new MemoryStream()) {
            // The DeflateStream must be disposed before ToArray so its final block is written;
            // Flush alone may not finish the stream. Disposing it also closes memory, but ToArray
            // still works on a closed MemoryStream.
            using (System.IO.Compression.DeflateStream compact = new System.IO.Compression.DeflateStream(memory, System.IO.Compression.CompressionLevel.Optimal))
            { compact.Write(content, 0, content.Length); compact.Flush(); }
            return memory.ToArray();
        }
    }

    /// <summary>
    /// Reads the decompressed data in 8192-byte chunks, keeps them in a list, then copies them into
    /// one array sized to the total.
    /// </summary>
    public static byte[] Decompress(byte[] content) {
        const int BUF_SIZE = 8192;
        int decompact_len = 0; int col = 0;
        byte[] buf = new byte[BUF_SIZE]; List<byte[]> t_buf = new List<byte[]>(); byte[] d_buf;
        using (MemoryStream memory = new MemoryStream(content)) {
            using (System.IO.Compression.DeflateStream decompress = new System.IO.Compression.DeflateStream(memory, System.IO.Compression.CompressionMode.Decompress))
            {
                // A full chunk is kept as is and a new buffer is allocated so the stored one is
                // not overwritten. A short read is copied to an exact-size array. Example: 20 000
                // bytes read as 8192, 8192 and 3616 give col = 20 000.
                while ((decompact_len = decompress.Read(buf, 0, BUF_SIZE)) > 0) { if (decompact_len == BUF_SIZE) { t_buf.Add(buf); buf = new byte[BUF_SIZE]; } else { byte[] bp = new byte[decompact_len]; Array.Copy(buf, 0, bp, 0, decompact_len); t_buf.Add(bp); } col += decompact_len; }
            }
        }

        // decompact_len is reused here as the write offset into the result array.
        d_buf = new byte[col]; decompact_len = 0;

        foreach (byte[] block in t_buf) { Array.Copy(block, 0, d_buf, decompact_len, block.Length); decompact_len += block.Length; }

        return d_buf;
    }
}
