using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

// The rules the server monitor rests on: process state, kill flags and tokens.
public class LoggerTests
{
    /// <summary>
    /// State is derived in precedence order: a pending action outranks an update pid, and an update
    /// pid outranks the server pid.
    /// </summary>
    [Fact]
    public void Process_state_comes_from_the_pending_action_the_update_and_the_server_pid()
    {
        using (Host host = new Host("sqlite"))
        {
            string id = host.AddServer();
            // A real live process, so the pid check finds it alive. It is killed before the checks
            // that expect stopped.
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
            // Wait for the exit so the stored pid no longer names a live process when stopped is
            // expected.
            running.Kill();
            running.WaitForExit();
            host.Sql("UPDATE servers SET pendingaction=0 WHERE id=" + id);
            Assert.Equal(Logger.ProcessState.stopped, logger.GetProcessState(server, ref db, ref error));
            // An id with no row reads as stopped and leaves a message in error instead of
            // throwing.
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
            // Set before StartServer so the logger's settings point at this host's directory.
            RENVENIXMon.Properties.Settings.Default.logconf = host.Dir;
            string id = host.AddServer();
            // pendingwarn with a pendingwait of 120 turns a warned kill into a pending action due
            // 120 later.
            host.Sql("UPDATE servers SET pendingwarn=1, pendingwait=120 WHERE id=" + id);
            DatabaseConnector db = host.Connect();
            Logger logger = new Logger(host.Dir);
            string error = string.Empty;
            Assert.True(logger.StartServer(id, ref db));
            string pid = host.Server(id, "pid");

            // The call succeeds but the process must stay alive; only pendingaction and
            // pendingtime are written.
            Assert.True(logger.KillProcess(id, ref db, ref error, true, true, true, Logger.pending_action.update, false, false));
            Assert.True(Host.Alive(pid));
            Assert.Equal(((int)Logger.pending_action.update).ToString(), host.Server(id, "pendingaction"));
            // The expected value is 120 after now; 110 to 130 allows for clock steps and run time.
            Assert.InRange(long.Parse(host.Server(id, "pendingtime")) - logger.GetTimestamp(), 110, 130);

            // Without the warning flags the same call ends the process and writes pid 0.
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
            // Known tokens come from the row, and an unknown one such as {other} is left as it is.
            Assert.Equal("/srv/game/run -ip 127.0.0.1:" + host.Server(id, "port") + " {other}",
                new Logger(host.Dir).ReplaceTokens("{installpath}/run -ip {ip}:{port} {other}", ref db, id));
            db.Disconnect();
        }
    }

    [Fact]
    public void Player_counts_are_asked_with_the_rows_tokens_and_a_server_that_only_challenges_is_asked_once_more()
    {
        using (Host host = new Host("sqlite"))
        using (UdpClient server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            int port = ((IPEndPoint)server.Client.LocalEndPoint).Port;
            // Queries go to queryport, the local socket, not to the game port 1; querytimeout is
            // 500.
            host.Sql("INSERT INTO servers (id, ip, port, queryport, querytimeout, queryparams) VALUES (7, '127.0.0.1', 1, " + port + ", 500, 'Source Engine Query {queryport}')");
            // Each ask opens its own connection on a worker thread, because this thread must
            // answer the socket.
            System.Func<Task<int>> ask = () => Task.Run(() => { DatabaseConnector db = host.Connect(); return new Logger(host.Dir).GetPlayerCount(ref db, "7"); });
            Task<int> count = ask();
            IPEndPoint client = null;
            byte[] request = server.Receive(ref client);
            // Skipping five leading bytes and the trailing one leaves the queryparams text with
            // {queryport} replaced.
            Assert.Equal("Source Engine Query " + port, System.Text.Encoding.ASCII.GetString(request, 5, request.Length - 6));
            // The asserted count of 3 is what GetPlayerCount must read from this reply.
            server.Send(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x49, 17, 0, 0, 0, 0, 0, 0, 3, 10 }, 14, client);
            Assert.Equal(3, count.Result);

            // This time every request gets only a challenge reply.
            count = ask();
            server.Client.ReceiveTimeout = 3000;
            int requests = 0;
            try
            {
                // Answer each request with a fresh challenge until no request comes for 3 seconds.
                for (; requests < 100; requests++)
                {
                    server.Receive(ref client);
                    server.Send(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x41, 1, 2, 3, (byte)requests }, 9, client);
                }
            }
            catch (SocketException)
            {
            }
            // Repeated challenges end in -1 after the first request and a single retry, so exactly
            // 2 requests.
            Assert.Equal(-1, count.Result);
            Assert.Equal(2, requests);
        }
    }
}
