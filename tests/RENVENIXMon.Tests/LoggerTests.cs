using System.Diagnostics;
using System.IO;
using Xunit;

// The rules the server monitor rests on: process state, kill flags and tokens.
public class LoggerTests
{
    [Fact]
    public void Process_state_comes_from_the_pending_action_the_update_and_the_server_pid()
    {
        using (Host host = new Host("sqlite"))
        {
            string id = host.AddServer();
            Process running = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false });
            DatabaseConnector db = host.Connect();
            Logger logger = new Logger(host.Dir);
            string error = string.Empty;
            int server = int.Parse(id);
            Assert.Equal(Logger.ProcessState.stopped, logger.GetProcessState(server, ref db, ref error));
            host.Sql("UPDATE servers SET pid=" + running.Id + " WHERE id=" + id);
            Assert.Equal(Logger.ProcessState.running, logger.GetProcessState(server, ref db, ref error));
            host.Sql("UPDATE servers SET updatepid=" + running.Id + " WHERE id=" + id);
            Assert.Equal(Logger.ProcessState.updating, logger.GetProcessState(server, ref db, ref error));
            host.Sql("UPDATE servers SET pendingaction=" + (int)Logger.pending_action.stop + " WHERE id=" + id);
            Assert.Equal(Logger.ProcessState.pending_stop, logger.GetProcessState(server, ref db, ref error));
            running.Kill();
            running.WaitForExit();
            host.Sql("UPDATE servers SET pendingaction=0 WHERE id=" + id);
            Assert.Equal(Logger.ProcessState.stopped, logger.GetProcessState(server, ref db, ref error));
            Assert.Equal(Logger.ProcessState.stopped, logger.GetProcessState(server + 1, ref db, ref error));
            Assert.NotEqual(string.Empty, error);
            db.Disconnect();
        }
    }

    [Fact]
    public void A_warned_kill_waits_as_pending_and_a_plain_one_ends_the_server()
    {
        using (Host host = new Host("sqlite"))
        {
            RENVENIXMon.Properties.Settings.Default.logconf = host.Dir;
            string id = host.AddServer();
            host.Sql("UPDATE servers SET pendingwarn=1, pendingwait=120 WHERE id=" + id);
            DatabaseConnector db = host.Connect();
            Logger logger = new Logger(host.Dir);
            string error = string.Empty;
            Assert.True(logger.StartServer(id, ref db));
            string pid = host.Server(id, "pid");

            Assert.True(logger.KillProcess(id, ref db, ref error, true, true, true, Logger.pending_action.update, false, false));
            Assert.True(Host.Alive(pid));
            Assert.Equal(((int)Logger.pending_action.update).ToString(), host.Server(id, "pendingaction"));
            Assert.InRange(long.Parse(host.Server(id, "pendingtime")) - logger.GetTimestamp(), 110, 130);

            Assert.True(logger.KillProcess(id, ref db, ref error, false, false, true, Logger.pending_action.nothing, false, false));
            Assert.False(Host.Alive(pid));
            Assert.Equal("0", host.Server(id, "pid"));
            Assert.False(logger.IsProcessRunning(id, ref db));
            db.Disconnect();
        }
    }

    [Fact]
    public void Tokens_are_replaced_with_the_server_row()
    {
        using (Host host = new Host("sqlite"))
        {
            string id = host.AddServer();
            host.Sql("UPDATE servers SET installpath='/srv/game' WHERE id=" + id);
            DatabaseConnector db = host.Connect();
            Assert.Equal("/srv/game/run -ip 127.0.0.1:" + host.Server(id, "port") + " {other}",
                new Logger(host.Dir).ReplaceTokens("{installpath}/run -ip {ip}:{port} {other}", ref db, id));
            db.Disconnect();
        }
    }
}
