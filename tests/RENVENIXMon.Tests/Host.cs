using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A folder of its own for one test: its database (SQLite file or MariaDB database made from the
// shipped schema), its config file and the service started from it with mono-service.
public sealed class Host : IDisposable
{
    public readonly string Dir;
    public readonly string DbType;
    public readonly string DbConf;
    public readonly string LogPath;
    private Process service;
    private readonly List<Process> services = new List<Process>();
    public readonly System.Text.StringBuilder Output = new System.Text.StringBuilder();
    private readonly string mariaDbName;

    public static readonly string Root = FindRoot();

    private static string FindRoot()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        // If no parent holds src/schema, GetDirectoryName reaches null and Path.Combine throws
        // ArgumentNullException.
        while (!Directory.Exists(Path.Combine(dir, "src", "schema")))
            dir = Path.GetDirectoryName(dir);
        return dir;
    }

    public Host(string dbType)
    {
        // The folder is "renvenix-test-" plus 8 hex digits.
        Dir = Path.Combine(Path.GetTempPath(), "renvenix-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        LogPath = Path.Combine(Dir, "log");
        Directory.CreateDirectory(Dir);
        DbType = dbType;
        if (dbType == "sqlite")
        {
            string file = Path.Combine(Dir, "monitor.db");
            Run("sqlite3", file, File.ReadAllText(Path.Combine(Root, "src", "schema", "sqlite.sql")));
            DbConf = "Data Source=" + file;
        }
        else
        {
            // Substring(14) drops "renvenix-test-", because a hyphen is not allowed in an unquoted
            // identifier. For example, renvenix-test-1a2b3c4d becomes renvenix_1a2b3c4d.
            mariaDbName = "renvenix_" + Path.GetFileName(Dir).Substring(14);
            // The user outlives single runs, so it is created only if missing. The grant covers
            // every database, so each test's new one is reachable.
            Run("mariadb", "-u root", "CREATE DATABASE " + mariaDbName + "; CREATE USER IF NOT EXISTS 'renvenix'@'localhost' IDENTIFIED BY 'renvenix'; GRANT ALL ON *.* TO 'renvenix'@'localhost';");
            Run("mariadb", "-u root " + mariaDbName, File.ReadAllText(Path.Combine(Root, "src", "schema", "mysql.sql")));
            DbConf = "Server=127.0.0.1;Port=3306;User ID=renvenix;Password=renvenix;Database=" + mariaDbName;
        }
    }

    public static string Run(string file, string arguments, string input)
    {
        ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process process = Process.Start(info))
        {
            process.StandardInput.Write(input);
            // Closing stdin gives the client end of input, so it runs the script and exits.
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            // A non-zero exit fails the test, with the tool's output in the message.
            Assert.True(process.ExitCode == 0, file + " " + arguments + ": " + output);
            return output;
        }
    }

    public DatabaseConnector Connect()
    {
        return new DatabaseConnector(DbType, DbConf);
    }

    /// <summary>
    /// Each call opens and closes its own connection.
    /// </summary>
    public void Sql(string query)
    {
        DatabaseConnector db = Connect();
        db.CustomQuery(query);
        db.Disconnect();
    }

    public string Value(string query)
    {
        DatabaseConnector db = Connect();
        string value = Convert.ToString(db.CustomQuery(query));
        db.Disconnect();
        return value;
    }

    // The config file: key lines and value lines; the defaults are a plain single machine.
    public string WriteConfig(IDictionary<string, string> settings)
    {
        Dictionary<string, string> all = new Dictionary<string, string>
        {
            { "dbtype", DbType }, { "dbconf", DbConf }, { "logpath", LogPath }, { "logfolder", Path.Combine(Dir, "files") },
            { "sysid", "1" }, { "tcp", "false" }, { "api", "false" }, { "synctimeout", "1" }, { "threadsfreq", "0" }
        };
        foreach (KeyValuePair<string, string> pair in settings)
            all[pair.Key] = pair.Value;
        // A null value removes the key, including a default.
        foreach (string unset in settings.Where(pair => pair.Value == null).Select(pair => pair.Key))
            all.Remove(unset);
        // The file name carries sysid, so configs of two machines in one folder stay apart.
        string path = Path.Combine(Dir, "monitor" + all["sysid"] + ".conf");
        // Every key line is followed by its value line.
        File.WriteAllLines(path, all.SelectMany(pair => new[] { pair.Key, pair.Value }));
        return path;
    }

    // fakeTime: the service's clock starts at that UTC time (libfaketime), e.g. "2026-12-15 00:01:00"
    public Process Start(string config, string fakeTime = null)
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RENVENIXMon.exe");
        // --no-daemon keeps the service in the foreground so its output is captured. Each config
        // gets its own lock file, so several services can run from one folder.
        string arguments = "--no-daemon -d:" + Dir + " -l:" + Path.Combine(Dir, Path.GetFileName(config) + ".lock") + " " + exe + " " + Path.GetFileName(config);
        ProcessStartInfo info = new ProcessStartInfo("mono-service", arguments)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        if (fakeTime != null)
        {
            // preloaded without the faketime wrapper, whose semaphore names clash with those of killed runs;
            // the monotonic clock is faked too, so that the sleeps libfaketime converts stay valid
            info.EnvironmentVariables["LD_PRELOAD"] = Directory.GetDirectories("/usr/lib", "*-linux-gnu").Select(lib => Path.Combine(lib, "faketime", "libfaketime.so.1")).First(File.Exists);
            // The leading @ sets the start time, from which the clock then runs on.
            info.EnvironmentVariables["FAKETIME"] = "@" + fakeTime;
            info.EnvironmentVariables["FAKETIME_DONT_FAKE_MONOTONIC"] = "0";
        }
        service = Process.Start(info);
        services.Add(service);
        // The handlers run on other threads, hence the lock.
        service.OutputDataReceived += (sender, e) => { lock (Output) Output.AppendLine(e.Data); };
        service.ErrorDataReceived += (sender, e) => { lock (Output) Output.AppendLine(e.Data); };
        service.BeginOutputReadLine();
        service.BeginErrorReadLine();
        return service;
    }

    public string Log()
    {
        // Joins every log file under the folder, in whatever order GetFiles returns them.
        return string.Concat(Directory.GetFiles(Dir, "RENVENIXMon-*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
    }

    // Waits until the log holds the text; fails after the timeout with the log as it is.
    public void WaitForLog(string text, int seconds = 60)
    {
        WaitFor(() => Log().Contains(text), "not logged: " + text, seconds);
    }

    public void WaitFor(Func<bool> done, string what, int seconds = 60)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            // Checked before each sleep, so a condition already met returns at once.
            Assert.True(DateTime.Now < end, what + "\n" + Log());
            Thread.Sleep(250);
        }
    }

    public static readonly string GameServer = Path.Combine(Root, "stubs", "gameserver", "bin", "gameserver");
    /// <summary>
    /// A random base in 27100-27899 makes clashes between runs less likely. Each server takes the
    /// next port for both its game port and its query port.
    /// </summary>
    private static int nextPort = 27100 + new Random().Next(800);

    // A server row of machine 1 that runs the stand-in game server from a folder of its own.
    public string AddServer(string arguments = "", string columns = "", string values = "")
    {
        int port = nextPort++;
        string folder = Path.Combine(Dir, "server" + port);
        Directory.CreateDirectory(folder);
        File.Copy(GameServer, Path.Combine(folder, "gameserver"));
        Process.Start("chmod", "+x " + Path.Combine(folder, "gameserver")).WaitForExit();
        DatabaseConnector db = Connect();
        db.CustomQuery("INSERT INTO servers (machineid, userid, name, ip, port, queryport, monitored, querymonitor, executable, arguments" + columns
            + ") VALUES (1, 1, 'server', '127.0.0.1', " + port + ", " + port + ", 1, 1, '" + Path.Combine(folder, "gameserver") + "', '-port {port} " + arguments + "'" + values + ")");
        string id = Convert.ToString(db.CustomQuery("SELECT MAX(id) FROM servers"));
        db.Disconnect();
        return id;
    }

    // mails go to the sink; user 1 is Ann
    public SmtpSink Mail()
    {
        SmtpSink sink = new SmtpSink();
        Sql("INSERT INTO users (id, name, email) VALUES (1, 'Ann', 'ann@example.org')");
        Sql("UPDATE settings SET value='127.0.0.1' WHERE name='smtphost'");
        Sql("UPDATE settings SET value='" + sink.Port + "' WHERE name='smtpport'");
        return sink;
    }

    public string Server(string id, string column)
    {
        return Value("SELECT " + column + " FROM servers WHERE id=" + id);
    }

    // starts the stand-in of a server row as if it had been running before, and records its pid
    public Process Run(string id)
    {
        string executable = Server(id, "executable");
        // {port} is replaced by the row's port.
        Process process = Process.Start(new ProcessStartInfo(executable, Server(id, "arguments").Replace("{port}", Server(id, "port"))) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(executable), RedirectStandardOutput = true });
        Sql("UPDATE servers SET pid=" + process.Id + " WHERE id=" + id);
        // Gives the process time to start before callers look at it.
        Thread.Sleep(300);
        return process;
    }

    public static long Timestamp(DateTime utc)
    {
        // Takes the value as UTC whatever its Kind: 1970-01-02 00:00 gives 86400.
        return (long)(utc - new DateTime(1970, 1, 1)).TotalSeconds;
    }

    public static bool Alive(string pid)
    {
        // A pid of "0" is never reported alive.
        return File.Exists("/proc/" + pid + "/cmdline") && pid != "0";
    }

    public void Terminate()
    {
        Process.Start("kill", "-TERM " + service.Id).WaitForExit();
        // Fails if the service has not ended within 20 seconds of SIGTERM.
        Assert.True(service.WaitForExit(20000), "mono-service did not end on SIGTERM");
    }

    public void Dispose()
    {
        foreach (Process started in services.Where(started => !started.HasExited))
            started.Kill();
        // Also ends the game servers started from this folder, whose command lines hold its path.
        Process.Start("pkill", "-f " + Dir).WaitForExit();
        try
        {
            // Files still held open leave the folder behind rather than failing the test.
            Directory.Delete(Dir, true);
        }
        catch (IOException)
        {
        }
        if (mariaDbName != null)
            Run("mariadb", "-u root", "DROP DATABASE IF EXISTS " + mariaDbName);
    }
}
