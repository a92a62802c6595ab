using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

// The service's log (a daily file in the log folder and, given a connection, a row in the log table)
// and the helpers every part of the service shares: timestamps, tokens and the servers' processes.
public sealed class Logger
{
    private static readonly object fileLock = new object();
    private readonly string logPath;

    public Logger(string path)
    {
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
        string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        if (!string.IsNullOrEmpty(serverId))
            line += " [" + serverId + "]";
        line += " " + message;
        if (!string.IsNullOrEmpty(detail))
            line += " " + detail;
        string file = Path.Combine(logPath ?? string.Empty, StringTable.Get(1795884310).Replace("*", DateTime.Now.ToString("yyyyMMdd")));
        lock (fileLock)
        {
            File.AppendAllText(file, line + Environment.NewLine);
        }
    }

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
        char separator = osFlag == StringTable.Get(1795914684) ? '/' : '\\';
        return left.TrimEnd('/', '\\') + separator + right.TrimStart('/', '\\');
    }
    #endregion

    #region --> tokens
    // {column} tokens of a server's row, e.g. "{installpath}/srcds -port {port}"
    private static readonly string[] tokenColumns = { "id", "name", "ip", "port", "queryport", "maxslots", "installpath", "steamappid", "userid", "machineid" };

    public string ReplaceTokens(string text, ref DatabaseConnector db, string serverId)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0)
            return text;
        string[] row = (string[])db.CustomQueryMulti("SELECT " + string.Join(", ", tokenColumns) + " FROM " + StringTable.Get(1795911045) + " WHERE " + StringTable.Get(1795911140) + "=" + Convert.ToInt32(serverId));
        for (int i = 0; i < row.Length; i++)
            text = text.Replace("{" + tokenColumns[i] + "}", row[i]);
        return text;
    }
    #endregion

    #region --> processes
    public bool IsProcessRunning(string serverId, ref DatabaseConnector db)
    {
        throw new NotImplementedException();
    }

    public ProcessState GetProcessState(int serverId, ref DatabaseConnector db, ref string error)
    {
        throw new NotImplementedException();
    }

    public bool IsInstanceRunning(int limit, string path)
    {
        throw new NotImplementedException();
    }

    public bool StartServer(string serverId, ref DatabaseConnector db)
    {
        throw new NotImplementedException();
    }

    public bool StartServer(int serverId, ref string error, ref DatabaseConnector db, string restart)
    {
        throw new NotImplementedException();
    }

    public bool KillProcess(string serverId, ref DatabaseConnector db, ref string error, bool expired, bool warn, bool clearPid, pending_action action, bool queryFailed, bool shutdown)
    {
        throw new NotImplementedException();
    }

    public bool RestartProcess(string serverId, ref DatabaseConnector db, ref string error, bool immediate)
    {
        throw new NotImplementedException();
    }

    public bool StopProcess(string serverId, ref DatabaseConnector db, ref string error)
    {
        throw new NotImplementedException();
    }

    public bool DeleteServer(ref DatabaseConnector db, string serverId, ref string error)
    {
        throw new NotImplementedException();
    }

    public int GetPlayerCount(ref DatabaseConnector db, string serverId)
    {
        throw new NotImplementedException();
    }

    public void SendSlotNotice(ref DatabaseConnector db, string serverId, bool stopped, int slots)
    {
        throw new NotImplementedException();
    }

    public void LoadWarningMessages(uint warningSet, int serverId, ref List<string> messages)
    {
        throw new NotImplementedException();
    }

    public int GetInstanceId()
    {
        throw new NotImplementedException();
    }

    public void SetAffinity(int processId, string mask, string priority)
    {
        throw new NotImplementedException();
    }

    public bool RunPostActions(string serverId, ref DatabaseConnector db, string[] actions, ref string folders, bool log, bool preStart)
    {
        throw new NotImplementedException();
    }

    public bool MoveOutputFiles(ref DatabaseConnector db, string target, string serverId, bool first, ref string error)
    {
        throw new NotImplementedException();
    }

    public void InstallWorkshopItem(int itemId, int serverId)
    {
        throw new NotImplementedException();
    }

    public void InstallWorkshopItemUnix(string itemId, string serverId)
    {
        throw new NotImplementedException();
    }

    public double GetCpuUsage(ref Process process)
    {
        throw new NotImplementedException();
    }

    public void SendCpuAlert(ref DatabaseConnector db, string serverId, bool sendAlerts)
    {
        throw new NotImplementedException();
    }

    public void SendMemoryAlert(ref DatabaseConnector db, string serverId, bool sendAlerts)
    {
        throw new NotImplementedException();
    }
    #endregion
}
