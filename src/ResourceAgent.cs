using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

// Carries out one pending action of a server: sends its warnings to the running server's console
// (ip and port of its row; login with the row's console user and password) spread until the action's
// time, then carries out the action and clears the pending columns.
public sealed class ResourceAgent
{
    public string connectionString;
    public string databaseType;
    public string serverId;
    public string userName;
    public long startTicks;
    public string password;
    public short retryCount;
    public List<string> messages;
    public string defaultSection;
    public string fallbackMessage;
    public int maxWaitSeconds;

    /// <summary>
    /// The finally always clears pendingagent, whether the action succeeded or failed.
    /// </summary>
    public void RunSafely()
    {
        DatabaseConnector db = new DatabaseConnector(databaseType, connectionString);
        Logger logger = new Logger(string.Empty);
        string error = string.Empty;
        try
        {
            db.UpdateDataDefault(StringTable.Get(1795911045), "pendingagent", StringTable.Get(1795914684), StringTable.Get(1795911140), serverId);
            // The fallback is used only when there are no messages, with its tokens replaced for
            // this server.
            if (messages.Count == 0 && !string.IsNullOrEmpty(fallbackMessage))
                messages.Add(logger.ReplaceTokens(fallbackMessage, ref db, serverId));
            string[] row = (string[])db.CustomQueryMulti("SELECT ip, port, pendingaction FROM servers WHERE id=" + serverId);
            // The connection is closed during the waits and reopened only to log or write.
            db.Disconnect();
            for (int i = 0; i < messages.Count; i++)
            {
                try
                {
                    Send(row[0], Convert.ToInt32(row[1]), messages[i]);
                }
                catch (Exception ex)
                {
                    db.Reconnect();
                    logger.WriteEntry(ref db, "Warning to server " + serverId + " not sent: " + ex.Message, serverId, string.Empty);
                    db.Disconnect();
                }
                // Spreads the remaining seconds evenly over the messages left. For example, with
                // 300 s left and 3 messages, 100000 ms pass after the first. After the last
                // message the whole remainder passes. The Min keeps the int cast from overflowing.
                long left = startTicks - logger.GetTimestamp();
                if (left > 0)
                    Thread.Sleep((int)Math.Min(left * 1000 / (messages.Count - i), int.MaxValue));
            }
            // Still waits for the action time when there are no messages or a sleep ends early.
            while (logger.GetTimestamp() < startTicks)
                Thread.Sleep(500);
            db.Reconnect();
            // The pending columns are cleared before the action, so a failing action is not
            // carried out again.
            db.UpdateMultiData(StringTable.Get(1795911045), new string[] { "pendingaction", "pendingtime" }, new string[] { StringTable.Get(1795915097), StringTable.Get(1795915097) }, StringTable.Get(1795911140), serverId);
            // The action read before the waits is carried out, even if the row changed meanwhile.
            Carry((Logger.pending_action)Convert.ToInt32(row[2]), ref db, logger, ref error);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            if (!string.IsNullOrEmpty(error))
                logger.WriteEntry("Pending action of server " + serverId + " failed: " + error, serverId, string.Empty);
            db.Reconnect();
            db.UpdateDataDefault(StringTable.Get(1795911045), "pendingagent", StringTable.Get(1795915097), StringTable.Get(1795911140), serverId);
            db.Disconnect();
        }
    }

    private void Carry(Logger.pending_action action, ref DatabaseConnector db, Logger logger, ref string error)
    {
        logger.WriteEntry(ref db, "Carrying out the pending " + action + " of server " + serverId + ".", serverId, string.Empty);
        // A restart does its own stop; every other action kills the process first, with no pending
        // action.
        if (action == Logger.pending_action.restart)
        {
            logger.RestartProcess(serverId, ref db, ref error, true);
            return;
        }
        logger.KillProcess(serverId, ref db, ref error, false, false, true, Logger.pending_action.nothing, false, false);
        if (action == Logger.pending_action.stop)
            db.UpdateDataDefault(StringTable.Get(1795911045), "monitored", StringTable.Get(1795915097), StringTable.Get(1795911140), serverId);
        else if (action == Logger.pending_action.update && !new ProcessRunner2().TryStart(serverId, true, ref db, ref error))
            logger.WriteEntry(ref db, "Update of server " + serverId + " not started: " + error, serverId, string.Empty);
    }

    // one console session: "login <user> <password>", then "<section> <message>"; tries retryCount times
    private void Send(string host, int port, string message)
    {
        // At most retryCount + 1 attempts, 1 s apart. The last failure goes to RunSafely, which
        // logs it and moves to the next message.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using (TcpClient client = new TcpClient(host, port))
                using (StreamReader reader = new StreamReader(client.GetStream()))
                using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" })
                {
                    // A silent console makes the read throw after 5 s, which counts as a failed
                    // attempt.
                    client.ReceiveTimeout = 5000;
                    writer.WriteLine("login " + userName + " " + password);
                    if (reader.ReadLine() != "ok")
                        throw new IOException("console login refused");
                    writer.WriteLine((string.IsNullOrEmpty(defaultSection) ? "say" : defaultSection) + " " + message);
                    // Waits for the console's reply before closing; its content is not checked.
                    reader.ReadLine();
                    return;
                }
            }
            catch (Exception)
            {
                if (attempt >= retryCount)
                    throw;
                Thread.Sleep(1000);
            }
        }
    }
}
