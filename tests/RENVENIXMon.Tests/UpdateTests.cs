using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

// Game-server updates: TaskRunner's pass (steam.inf against UpToDateCheck, appmanifest against
// steamcmd) and the update before a start in ProcessEntries.
public class UpdateTests
{
    // an update program that prints its argument, a line of a server folder
    private static string Updatable(Host host, string id, string steamInf)
    {
        string folder = Path.GetDirectoryName(host.Server(id, "executable"));
        // The assertions look for the line this script echoes, so its wording must stay as it is.
        File.WriteAllText(Path.Combine(folder, "update.sh"), "#!/bin/sh\necho update ran for $1\n");
        // The script runs directly as updateexecutable, so it needs the execute bit before the
        // pass starts.
        Process.Start("chmod", "+x " + Path.Combine(folder, "update.sh")).WaitForExit();
        if (steamInf != null)
            File.WriteAllText(Path.Combine(folder, "steam.inf"), steamInf);
        host.Sql("UPDATE servers SET autoupdate=1, notifyonupdate=1, installpath='" + folder + "', updateexecutable='" + folder + "/update.sh', updatearguments='{name}' WHERE id=" + id);
        return folder;
    }

    [Fact]
    public void Servers_behind_on_steam_inf_are_stopped_updated_started_and_reported()
    {
        using (Host host = new Host("sqlite"))
        {
            RENVENIXMon.Properties.Settings.Default.logconf = host.LogPath;
            Directory.CreateDirectory(host.LogPath);
            SmtpSink sink = host.Mail();
            // The port is picked at random from 18000 to 18999 so that runs close together are
            // less likely to collide on the check stub.
            int port = 18000 + new System.Random().Next(1000);
            StringBuilder asked = new StringBuilder();
            Process check = Process.Start(new ProcessStartInfo("mono", Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "UpToDateCheck.exe") + " " + port + " csgo=1.0.5 tf=2.0") { UseShellExecute = false, RedirectStandardOutput = true });
            // Output arrives on another thread, and StringBuilder is not thread-safe, hence the
            // lock.
            check.OutputDataReceived += (sender, e) => { lock (asked) asked.AppendLine(e.Data); };
            check.BeginOutputReadLine();
            // Routes the runner's web requests through the stub, which answers with the versions
            // given above: csgo 1.0.5 and tf 2.0.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            // Gives the stub time to start listening before any request is made.
            System.Threading.Thread.Sleep(1500);

            string outdated = host.AddServer();
            Updatable(host, outdated, "ProductName=csgo\nPatchVersion=1.0.0\n");
            string twin = host.AddServer();
            Updatable(host, twin, "ProductName=csgo\nPatchVersion=1.0.0\n");
            string current = host.AddServer();
            Updatable(host, current, "ProductName=tf\nPatchVersion=2.0\n");
            // Two players against updatemaxplayers=1, so this server must be skipped and logged.
            string busy = host.AddServer("-players 2");
            Updatable(host, busy, "ProductName=csgo\nPatchVersion=1.0.1\n");
            host.Sql("UPDATE servers SET updatemaxplayers=1 WHERE id=" + busy);
            string limited = host.AddServer();
            string limitedFolder = Updatable(host, limited, "ProductName=csgo\nPatchVersion=1.0.2\n");
            // updateinstances=1 with updateexecutable pointed at gameserver, while this server is
            // running; it is expected to be left alone and logged.
            host.Sql("UPDATE servers SET updateinstances=1, updateexecutable='" + limitedFolder + "/gameserver' WHERE id=" + limited);
            string missing = host.AddServer();
            // No steam.inf is written, so there is no version to check.
            Updatable(host, missing, null);
            Dictionary<string, Process> running = new Dictionary<string, Process>();
            // Twin and missing are never started; twin is still expected to be updated.
            foreach (string id in new[] { outdated, current, busy, limited })
                running[id] = host.Run(id);

            DatabaseConnector db = host.Connect();
            new TaskRunner(host.LogPath).RunTasks(ref db, false, string.Empty);
            check.Kill();

            Assert.True(running[outdated].HasExited);
            // A live pid here means the server was started again after its update.
            Assert.True(Host.Alive(host.Server(outdated, "pid")));
            Assert.Contains(StringTable.Get(1795903527), host.Server(outdated, "updatelog"));
            Assert.Contains("update ran for ***", host.Server(outdated, "updatelog"));
            Assert.Contains(sink.Mails, mail => mail.Contains("has started"));
            Assert.Contains(sink.Mails, mail => mail.Contains("has finished") && mail.Contains("update ran for ***"));
            Assert.Contains("update ran for ***", host.Server(twin, "updatelog"));
            Assert.Single(asked.ToString().Split('\n'), line => line.Contains("appid=csgo&version=1.0.0"));

            Assert.False(running[current].HasExited || running[busy].HasExited || running[limited].HasExited);
            Assert.Equal(string.Empty, host.Server(current, "updatelog"));
            Assert.Contains(StringTable.Get(1795887057) + busy + StringTable.Get(1795886619), host.Log());
            Assert.Contains(StringTable.Get(1795903974) + limited + StringTable.Get(1795903944), host.Log());
            Assert.Contains(StringTable.Get(1795886263) + missing + StringTable.Get(1795886223), host.Log());
            db.Disconnect();
        }
    }

    [Fact]
    public void Servers_behind_on_their_app_manifest_build_are_updated_by_branch()
    {
        using (Host host = new Host("sqlite"))
        {
            RENVENIXMon.Properties.Settings.Default.logconf = host.LogPath;
            string tool = Path.Combine(host.LogPath, "steamcmd");
            // The stub steamcmd reads each branch's build from depots/740/branches/<name>: public
            // is 120, beta is 90.
            Directory.CreateDirectory(Path.Combine(tool, "depots", "740", "branches"));
            File.Copy(Path.Combine(Host.Root, "stubs", "steamcmd", "steamcmd.sh"), Path.Combine(tool, "steamcmd.sh"));
            File.WriteAllText(Path.Combine(tool, "depots", "740", "branches", "public"), "120");
            File.WriteAllText(Path.Combine(tool, "depots", "740", "branches", "beta"), "90");
            Dictionary<string, string> servers = new Dictionary<string, string>();
            // The cases are build 100 on public (behind 120, so updated), build 100 on beta (ahead
            // of 90), build 0, and no manifest.
            foreach (string manifest in new[] { "\"buildid\"\t\t\"100\"", "\"buildid\"\t\t\"100\"\n\"betakey\"\t\t\"beta\"", "\"buildid\"\t\t\"0\"", null })
            {
                string id = host.AddServer();
                string folder = Updatable(host, id, null);
                host.Sql("UPDATE servers SET steamupdate=1, steamfolder='" + folder + "' WHERE id=" + id);
                Directory.CreateDirectory(Path.Combine(folder, "steamapps"));
                if (manifest != null)
                    File.WriteAllText(Path.Combine(folder, "steamapps", "appmanifest_740.acf"), "\"AppState\"\n{\n\"appid\"\t\t\"740\"\n" + manifest + "\n}\n");
                // A null manifest is stored under "none".
                servers[manifest ?? "none"] = id;
            }

            DatabaseConnector db = host.Connect();
            new TaskRunner(host.LogPath).RunTasks(ref db, true, "1");
            Assert.Contains("update ran for ***", host.Server(servers["\"buildid\"\t\t\"100\""], "updatelog"));
            Assert.Contains(StringTable.Get(1795886952) + "100" + StringTable.Get(1795886914) + "120", host.Log());
            foreach (string manifest in new[] { "\"buildid\"\t\t\"100\"\n\"betakey\"\t\t\"beta\"", "\"buildid\"\t\t\"0\"", "none" })
                Assert.Equal(string.Empty, host.Server(servers[manifest], "updatelog"));
            db.Disconnect();
        }
    }

    [Fact]
    public void A_server_flagged_to_update_before_it_starts_is_held_updated_then_started()
    {
        using (Host host = new Host("sqlite"))
        {
            string id = host.AddServer();
            string folder = Updatable(host, id, null);
            // The sleep keeps the update running long enough for locked=1 to be seen.
            File.WriteAllText(Path.Combine(folder, "update.sh"), "#!/bin/sh\necho update ran for $1\nsleep 3\n");
            // monitored=0 keeps the server out of the start-up pass. It is only turned on once
            // that pass has finished.
            host.Sql("UPDATE servers SET updateonstart=1, monitored=0 WHERE id=" + id);
            host.Start(host.WriteConfig(new Dictionary<string, string> { { "synctimeout", null }, { "joblog", "true" } }));
            host.WaitForLog(StringTable.Get(1795909886)); // the start-up pass, which does not update, is over
            host.Sql("UPDATE servers SET monitored=1 WHERE id=" + id);

            host.WaitFor(() => host.Server(id, "locked") == "1", "not held during its update");
            Assert.Equal("0", host.Server(id, "pid"));
            host.WaitFor(() => Host.Alive(host.Server(id, "pid")), "not started after its update");
            Assert.Equal("0", host.Server(id, "locked"));
            Assert.Contains("update ran for ***", host.Server(id, "updatelog"));
        }
    }

    [Fact]
    public void The_update_pass_gives_config_files_the_rows_ports_back_and_restarts_their_server()
    {
        using (Host host = new Host("sqlite"))
        {
            string id = host.AddServer(), other = host.AddServer(), apart = host.AddServer();
            string file = Path.Combine(host.Dir, "server.ini"), same = Path.Combine(host.Dir, "same.ini"), split = Path.Combine(host.Dir, "split.ini");
            File.WriteAllText(file, "[Server]\nPort=1\nQueryPort=2\n");
            File.WriteAllText(same, "[Server]\nPort=5\nQueryPort=6\n");
            // QueryPort sits under [Other] here, outside [Server].
            File.WriteAllText(split, "[Server]\nPort=7\n[Other]\nQueryPort=8\n");
            string port = host.Server(id, "port");
            // Only server.ini differs from its row's ports. same.ini already holds 5 and 6, so it
            // gets no .bak.
            host.Sql("INSERT INTO configfiles (id, path, port, queryport) VALUES (" + id + ", '" + file + "', '" + port + "', '" + port + "'), (" + other + ", '" + same + "', '5', '6'), (" + apart + ", '" + split + "', '7', '8')");
            Process running = host.Run(id);
            host.Start(host.WriteConfig(new Dictionary<string, string>()));
            host.WaitForLog(StringTable.Get(1795904146), 120);
            Assert.Equal("[Server]\nPort=" + port + "\nQueryPort=" + port + "\n", File.ReadAllText(file));
            Assert.Equal("[Server]\nPort=1\nQueryPort=2\n", File.ReadAllText(file + ".bak"));
            Assert.False(File.Exists(same + ".bak"));
            // The old process must exit and a new one must take its place, so the server starts
            // again on the rewritten ports.
            host.WaitFor(() => running.HasExited && Host.Alive(host.Server(id, "pid")), "not started again");
            // a key that [Server] lacks is not looked for in another section
            Assert.Equal("[Server]\nPort=7\n[Other]\nQueryPort=8\n", File.ReadAllText(split));
        }
    }
}
