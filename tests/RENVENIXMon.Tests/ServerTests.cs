using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Xunit;

// The server monitor: ProcessEntries, the Logger's process members, ProcessRunner2 and ProcessMonitor
// as the service joins them, against the stand-in game server.
public class ServerTests
{
    // no synctimeout: the monitor passes follow one another without a pause
    private static readonly Dictionary<string, string> fast = new Dictionary<string, string> { { "synctimeout", null }, { "threadsfreq", "0" } };

    [Fact]
    public void Servers_that_should_run_start_one_after_another_with_tokens_and_masked_output()
    {
        using (Host host = new Host("sqlite"))
        {
            // Parameters go onto the command line but must be masked in the stored output.
            string first = host.AddServer("", ", parameters", ", '+map secretmap'");
            string second = host.AddServer();
            // threadsfreq 3 spaces the starts, so startedat values differ by at least 3.
            host.Start(host.WriteConfig(new Dictionary<string, string> { { "threadsfreq", "3" } }));
            host.WaitFor(() => host.Server(second, "pid") != "0", "second server not started");

            string pid = host.Server(first, "pid");
            Assert.True(Host.Alive(pid));
            // /proc cmdline separates arguments with NUL bytes.
            Assert.EndsWith("gameserver +map secretmap -port " + host.Server(first, "port"), File.ReadAllText("/proc/" + pid + "/cmdline").Replace('\0', ' ').Trim());
            Assert.True(long.Parse(host.Server(second, "startedat")) - long.Parse(host.Server(first, "startedat")) >= 3);
            host.WaitFor(() => host.Server(first, "output").Contains("listening"), "output not kept");
            Assert.DoesNotContain("secretmap", host.Server(first, "output"));
            Assert.Contains("Server " + first + " started as process " + pid, host.Log());
        }
    }

    [Fact]
    public void A_server_that_dies_is_started_again_and_given_up_after_five_starts()
    {
        using (Host host = new Host("sqlite"))
        using (UdpClient taken = new UdpClient(0))
        {
            // This server exits on its own, and the monitor must start it again with a new pid.
            string dying = host.AddServer("-exitafter 2");
            string failing = host.AddServer("", ", limitstarts", ", 1");
            // The port is held by taken, so every start of this server fails; after 5 starts it is
            // locked and startcount goes back to 0.
            host.Sql("UPDATE servers SET arguments='-port " + ((System.Net.IPEndPoint)taken.Client.LocalEndPoint).Port + "', querymonitor=0 WHERE id=" + failing);
            host.Start(host.WriteConfig(fast));
            host.WaitFor(() => host.Server(dying, "pid") != "0", "not started");
            string firstPid = host.Server(dying, "pid");
            host.WaitFor(() => host.Server(dying, "pid") != firstPid && Host.Alive(host.Server(dying, "pid")), "not started again");

            host.WaitFor(() => host.Server(failing, "locked") == "1", "not given up");
            Assert.Contains(StringTable.Get(1795910809) + failing + StringTable.Get(1795911311) + "5" + StringTable.Get(1795911395), host.Log());
            Assert.Equal("0", host.Server(failing, "startcount"));
        }
    }

    [Fact]
    public void Owner_rules_linked_servers_and_the_start_mail()
    {
        using (Host host = new Host("sqlite"))
        {
            SmtpSink sink = host.Mail();
            // User 2 is disabled, so the server owned by user 2 is locked, never started, and
            // logged.
            host.Sql("INSERT INTO users (id, name, email, enabled) VALUES (2, 'Bob', 'bob@example.org', 0)");
            string suspended = host.AddServer();
            host.Sql("UPDATE servers SET userid=2 WHERE id=" + suspended);
            // Starting main stops its linked server and mails startmessage with {name} replaced.
            string main = host.AddServer("", ", stoplinked, notifyonstart, startmessage", ", 1, 1, 'hello from {name}'");
            string linked = host.AddServer("", ", linkedto", ", " + main);
            // main stays unmonitored at first so that its linked server is running when main
            // starts.
            host.Sql("UPDATE servers SET monitored=0 WHERE id=" + main);
            host.Start(host.WriteConfig(fast));
            host.WaitFor(() => Host.Alive(host.Server(linked, "pid")), "linked server not started");
            string linkedPid = host.Server(linked, "pid");

            host.Sql("UPDATE servers SET monitored=1 WHERE id=" + main);
            host.WaitFor(() => Host.Alive(host.Server(main, "pid")), "server not started");
            host.WaitFor(() => sink.Mails.Count > 0, "no start mail");
            Assert.Contains("ann@example.org", sink.Mails[0]);
            Assert.Contains("hello from server", sink.Mails[0]);
            Assert.False(Host.Alive(linkedPid));
            Assert.Contains(StringTable.Get(1795903690) + linked, host.Log());

            Assert.Equal("1", host.Server(suspended, "locked"));
            Assert.Equal("0", host.Server(suspended, "pid"));
            Assert.Contains(StringTable.Get(1795911279) + suspended, host.Log());
        }
    }

    [Fact]
    public void Running_servers_are_queried_failures_counted_and_slots_held()
    {
        using (Host host = new Host("sqlite"))
        {
            SmtpSink sink = host.Mail();
            // queryport shifted by 1000 gets no answers; after 3 failures within the 200 timeout
            // the server is stopped and started again.
            string silent = host.AddServer("", ", querytimeout", ", 200");
            host.Sql("UPDATE servers SET queryport=queryport+1000 WHERE id=" + silent);
            // 12 players over maxslots 10, out of 20, is logged and mailed.
            string crowded = host.AddServer("-players 12 -maxplayers 20", ", maxslots, querytimeout", ", 10, 200");
            // A 0/0 answer counts as a failed query until the players file gives a real count.
            string empty = host.AddServer("-players 0 -maxplayers 0", ", querytimeout", ", 200");
            host.Start(host.WriteConfig(fast));
            host.WaitFor(() => Host.Alive(host.Server(silent, "pid")), "not started");
            string silentPid = host.Server(silent, "pid");

            host.WaitFor(() => host.Log().Contains(StringTable.Get(1795910809) + silent + StringTable.Get(1795910902) + "3" + StringTable.Get(1795910866)), "not stopped after 3 failed queries");
            host.WaitFor(() => Host.Alive(host.Server(silent, "pid")) && host.Server(silent, "pid") != silentPid, "not started again");

            host.WaitForLog(StringTable.Get(1795910809) + crowded + StringTable.Get(1795911497) + "10" + StringTable.Get(1795911671) + "20");
            host.WaitFor(() => sink.Mails.Exists(mail => mail.Contains("the 10 slots")), "no slot notice mailed");

            host.WaitForLog("[" + empty + "] " + StringTable.Get(1795910662));
            host.WaitFor(() => host.Server(empty, "queryfailures") != "0", "0/0 not counted as no answer");
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(host.Server(empty, "executable")), "players"), "1 8");
            host.WaitFor(() => host.Server(empty, "queryfailures") == "0", "an answer does not reset the failures");
        }
    }

    [Fact]
    public void Rows_with_a_wrong_port_or_no_host_lose_their_query_monitoring()
    {
        using (Host host = new Host("sqlite"))
        {
            string wrongPort = host.AddServer();
            string noHost = host.AddServer();
            // A queryport of 'x' is no port and an empty ip is no host; each loses query
            // monitoring, but the server keeps running.
            host.Sql("UPDATE servers SET queryport='x' WHERE id=" + wrongPort + "; UPDATE servers SET ip='' WHERE id=" + noHost);
            host.Start(host.WriteConfig(fast));
            host.WaitForLog(StringTable.Get(1795910377) + wrongPort + StringTable.Get(1795910361));
            host.WaitForLog(StringTable.Get(1795910377) + noHost + StringTable.Get(1795911149));
            host.WaitFor(() => host.Server(wrongPort, "querymonitor") == "0" && host.Server(noHost, "querymonitor") == "0", "monitoring not switched off");
            Assert.True(Host.Alive(host.Server(noHost, "pid")));
        }
    }

    [Fact]
    public void A_left_running_server_and_a_launched_one_get_their_pids_recorded()
    {
        using (Host host = new Host("sqlite"))
        {
            string orphan = host.AddServer();
            string executable = host.Server(orphan, "executable");
            // Started outside the service with the row's executable and port; the service must
            // adopt its pid.
            Process left = Process.Start(new ProcessStartInfo(executable, "-port " + host.Server(orphan, "port")) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(executable), RedirectStandardOutput = true });

            string launched = host.AddServer();
            string folder = Path.GetDirectoryName(host.Server(launched, "executable"));
            // The launcher script backgrounds the game server and exits. The launcher column names
            // the process and argument to look for.
            File.WriteAllText(Path.Combine(folder, "launch.sh"), "#!/bin/sh\n\"$(dirname \"$0\")/gameserver\" -port " + host.Server(launched, "port") + " -launched &\n");
            Process.Start("chmod", "+x " + Path.Combine(folder, "launch.sh")).WaitForExit();
            host.Sql("UPDATE servers SET executable='" + Path.Combine(folder, "launch.sh") + "', launcher='process=gameserver, -launched', querymonitor=0 WHERE id=" + launched);

            host.Start(host.WriteConfig(new Dictionary<string, string>()));
            host.WaitFor(() => host.Server(orphan, "pid") == left.Id.ToString(), "left running server not found");
            Assert.Contains(StringTable.Get(1795943897) + orphan, host.Log());
            host.WaitFor(() => Host.Alive(host.Server(launched, "pid")) && File.ReadAllText("/proc/" + host.Server(launched, "pid") + "/cmdline").Contains("-launched"), "launched server not recorded");
            // a process that has ended by the time its details are read comes back without a path, and the search skips it
            Process ended = Process.Start("true");
            ended.WaitForExit();
            Assert.Null(new ProcessMonitor().GetProcessDetails(ended.Id).ExecutablePath);
            left.Kill();
        }
    }

    [Fact]
    public void After_an_update_program_ends_its_post_actions_command_and_file_moves_run()
    {
        using (Host host = new Host("sqlite"))
        {
            RENVENIXMon.Properties.Settings.Default.logconf = host.Dir;
            string id = host.AddServer();
            host.Sql("UPDATE servers SET id=40000 WHERE id=" + id);
            id = "40000";
            string folder = Path.GetDirectoryName(host.Server(id, "executable"));
            Directory.CreateDirectory(Path.Combine(folder, "demos"));
            File.WriteAllText(Path.Combine(folder, "cache.tmp"), "old");
            // The sleep keeps the updater alive while ProcessEntries runs against it.
            File.WriteAllText(Path.Combine(folder, "update.sh"), "#!/bin/sh\necho updating $1\necho demo > demos/a.dem\nsleep 3\n");
            Process.Start("chmod", "+x " + Path.Combine(folder, "update.sh")).WaitForExit();
            // cache.tmp exists and is removed; none.tmp does not, so no removal is logged. Demo
            // files move to the archive folder.
            host.Sql("UPDATE servers SET updateexecutable='" + folder + "/update.sh', updatearguments='{name}', postupdatecommand='echo post command ran; sleep 3', runpostactions=1, postactions='"
                + folder + "/cache.tmp," + folder + "/none.tmp', moveoutput=1, movefiles='" + folder + "/demos/*.dem', movefilesto='" + host.Dir + "/archive' WHERE id=" + id);

            DatabaseConnector db = host.Connect();
            string message = string.Empty;
            ProcessRunner2 runner = new ProcessRunner2();
            // Started as an update, so the row gets an updatepid rather than a pid.
            Assert.True(runner.TryStart(id, true, ref db, ref message));
            host.WaitFor(() => Host.Alive(host.Server(id, "updatepid")), "update not running");
            // While the update runs, ProcessEntries must not start the server.
            new JobScheduler(host.Dir).ProcessEntries(ref db, false, "1", false, false, 0);
            Assert.Equal("0", host.Server(id, "pid"));
            string updater = host.Server(id, "updatepid");
            host.WaitFor(() => host.Server(id, "updatepid") != updater, "update program not ended");
            // After the updater ends, the post-update command is still sleeping, and the server
            // must still stay down.
            new JobScheduler(host.Dir).ProcessEntries(ref db, false, "1", false, false, 0);
            Assert.Equal("0", host.Server(id, "pid"));
            host.WaitFor(() => runner.IsDone, "update not done");

            string log = host.Server(id, "updatelog");
            Assert.Contains("updating", log);
            Assert.Contains("post command ran", log);
            Assert.False(File.Exists(Path.Combine(folder, "cache.tmp")));
            Assert.DoesNotContain("removed " + folder + "/none.tmp", host.Log());
            Assert.True(File.Exists(Path.Combine(host.Dir, "archive", "a.dem")));
            // The server starts only after the whole update is done, and updatepid returns to 0.
            host.WaitFor(() => Host.Alive(host.Server(id, "pid")), "not started after the update");
            Assert.Equal("0", host.Server(id, "updatepid"));
            db.Disconnect();
        }
    }
}
