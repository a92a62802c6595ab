using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Xunit;

// File transfers between two machines (two services, one database): JobWorker, JobDispatcher and the relay.
public class TransferTests
{
    /// <summary>
    /// Base64 of the SHA-256 of the file's bytes, the hash form CheckFileCurrent is given.
    /// </summary>
    private static string Hash(string file)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = File.OpenRead(file))
            return Convert.ToBase64String(sha.ComputeHash(stream));
    }

    // machine 1 (A) and machine 2 (B), each with its own log folder; extra settings for both
    private static void StartMachines(Host host, Dictionary<string, string> a, Dictionary<string, string> b)
    {
        // Rows for machines 2 and 3 on the local host. Only 1 and 2 get a service here; machine 3
        // is started by the tests that need it.
        host.Sql("INSERT INTO machines (id, host, unix) VALUES (2, '127.0.0.1', 1), (3, '127.0.0.1', 1)");
        host.Sql("UPDATE machines SET host='127.0.0.1', unix=1 WHERE id=1");
        foreach (KeyValuePair<string, Dictionary<string, string>> machine in new Dictionary<string, Dictionary<string, string>> { { "1", a }, { "2", b } })
        {
            Dictionary<string, string> settings = new Dictionary<string, string>
            {
                { "sysid", machine.Key }, { "tcp", "true" }, { "tcpport", (19100 + new Random().Next(800)).ToString() }, { "logpath", Path.Combine(host.Dir, "log" + machine.Key) }
            };
            foreach (KeyValuePair<string, string> pair in machine.Value)
                settings[pair.Key] = pair.Value;
            host.Start(host.WriteConfig(settings));
        }
        // Both services write to the same log. Splitting it on the start message gives 3 parts
        // once the message has appeared twice.
        host.WaitFor(() => host.Log().Split(new[] { StringTable.Get(1795883621) }, StringSplitOptions.None).Length == 3, "both machines not started");
    }

    private static string Job(Host host, string sequence)
    {
        // The newest row of the sequence as "status message". An empty message gives, for example,
        // "3 ".
        return host.Value("SELECT status || ' ' || message FROM transfers WHERE sequence=" + sequence + " ORDER BY id DESC");
    }

    [Fact]
    public void In_database_mode_a_file_check_uploads_and_writes_the_file_byte_for_byte()
    {
        using (Host host = new Host("sqlite"))
        {
            byte[] content = new byte[50000];
            new Random(3).NextBytes(content);
            string source = Path.Combine(host.Dir, "a.bin"), same = Path.Combine(host.Dir, "same.bin"), target = Path.Combine(host.Dir, "b", "a.bin");
            File.WriteAllBytes(source, content);
            File.WriteAllBytes(same, content);
            StartMachines(host, new Dictionary<string, string>(), new Dictionary<string, string>());

            DatabaseConnector db = host.Connect();
            // The same bytes already at the target leave only the check row, done with status 3
            // and no message.
            int current = new JobDispatcher(1).CheckFileCurrent(ref db, 2, same, Hash(source), source);
            int copied = new JobDispatcher(1).CheckFileCurrent(ref db, 2, target, Hash(source), source);
            // With the source missing, the job must end with status 2 and the message checked
            // below.
            int missing = new JobDispatcher(1).CheckFileCurrent(ref db, 2, Path.Combine(host.Dir, "b", "none"), "x", Path.Combine(host.Dir, "none"));
            db.Disconnect();

            // Status 3 is checked only once the written file exists.
            host.WaitFor(() => File.Exists(target) && Job(host, copied.ToString()).StartsWith("3"), "file not copied");
            Assert.Equal(content, File.ReadAllBytes(target));
            Assert.Equal("1", host.Value("SELECT COUNT(*) FROM transfers WHERE sequence=" + current));
            Assert.Equal("3 ", Job(host, current.ToString()));
            host.WaitFor(() => Job(host, missing.ToString()) == "2 " + StringTable.Get(1795942664), "missing source not failed");
        }
    }

    [Fact]
    public void A_folder_upload_queues_a_check_per_file_with_the_target_machines_paths()
    {
        using (Host host = new Host("sqlite"))
        {
            string folder = Path.Combine(host.Dir, "maps");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "one.txt"), "1");
            File.WriteAllText(Path.Combine(folder, "sub", "two.txt"), "2");
            StartMachines(host, new Dictionary<string, string>(), new Dictionary<string, string>());
            // Three folder jobs owned by machine 2 and run on machine 1: a copy, a missing folder,
            // and one for machine 3 whose data3 is "0" and whose target is a Windows path.
            host.Sql("INSERT INTO transfers (created, sequence, step, priority, kind, machineid, status, owner, data1, data2, data3) VALUES (0, 900, 0, 9, "
                + (int)JobDispatcher.JobKind.uploadDirContents + ", 1, 0, 2, '" + folder + "', '" + host.Dir + "/copy', '1'), (0, 901, 0, 9, "
                + (int)JobDispatcher.JobKind.uploadDirContents + ", 1, 0, 2, '" + host.Dir + "/none', '/x', '1'), (0, 902, 0, 9, "
                + (int)JobDispatcher.JobKind.uploadDirContents + ", 1, 0, 3, '" + folder + "', 'C:\\srv\\tree', '0')");

            host.WaitFor(() => File.Exists(Path.Combine(host.Dir, "copy", "sub", "two.txt")) && File.Exists(Path.Combine(host.Dir, "copy", "one.txt")), "folder not copied");
            Assert.Equal("2", File.ReadAllText(Path.Combine(host.Dir, "copy", "sub", "two.txt")));
            Assert.Equal("3 ", Job(host, "900"));
            host.WaitFor(() => Job(host, "901") == "2 " + StringTable.Get(1795928075), "missing folder not failed");
            // Each file is queued for machine 3 with its relative path joined by backslashes, so
            // sub/two.txt becomes C:\srv\tree\sub\two.txt.
            host.WaitFor(() => host.Value("SELECT CAST(data1 AS TEXT) FROM transfers WHERE machineid=3 AND CAST(data1 AS TEXT) LIKE '%two.txt'") == "C:\\srv\\tree\\sub\\two.txt", "windows paths not queued");
        }
    }

    [Fact]
    public void In_ftp_mode_files_come_through_the_relay_passive_and_active_and_a_refused_login_retries_by_upload()
    {
        using (Host host = new Host("sqlite"))
        {
            string source = Path.Combine(host.Dir, "a.bin");
            File.WriteAllText(source, "relayed content");
            int apiPort = 20100 + new Random().Next(800);
            Dictionary<string, string> ftp = new Dictionary<string, string> { { "transfermode", "ftp" } };
            // Machine 1 serves the API on apiPort and relays on apiPort+1..apiPort+5. Machine 2
            // fetches in FTP mode.
            StartMachines(host, new Dictionary<string, string> { { "api", "true" }, { "apiport", apiPort.ToString() }, { "apibind", "127.0.0.1" }, { "relayportstart", (apiPort + 1).ToString() }, { "relayportend", (apiPort + 5).ToString() } }, ftp);
            // Recorded in machine 1's row so the other machines can find the relay.
            host.Sql("UPDATE machines SET apiport=" + apiPort + " WHERE id=1");
            // Machine 3 has usepassive off and so takes the active path. Its TCP port, apiPort+10,
            // stays clear of the relay range.
            host.Start(host.WriteConfig(new Dictionary<string, string> { { "sysid", "3" }, { "tcp", "true" }, { "tcpport", (apiPort + 10).ToString() }, { "logpath", Path.Combine(host.Dir, "log3") }, { "transfermode", "ftp" }, { "usepassive", "false" } }));

            DatabaseConnector db = host.Connect();
            new JobDispatcher(1).CheckFileCurrent(ref db, 2, Path.Combine(host.Dir, "passive", "a.bin"), "x", source);
            new JobDispatcher(1).CheckFileCurrent(ref db, 3, Path.Combine(host.Dir, "active", "a.bin"), "x", source);
            // Both downloads, passive for machine 2 and active for machine 3, must reach status 3.
            host.WaitFor(() => host.Value("SELECT COUNT(*) FROM transfers WHERE kind=" + (int)JobDispatcher.JobKind.ftpDownload + " AND status=3") == "2", "not fetched through the relay");
            Assert.Equal("relayed content", File.ReadAllText(Path.Combine(host.Dir, "passive", "a.bin")));
            Assert.Equal("relayed content", File.ReadAllText(Path.Combine(host.Dir, "active", "a.bin")));

            // With a wrong token the relay refuses the login. The download must be left with Retry
            // status while the file still arrives by upload.
            host.Sql("UPDATE machines SET apitoken='wrong' WHERE id=1");
            new JobDispatcher(1).CheckFileCurrent(ref db, 2, Path.Combine(host.Dir, "refused", "a.bin"), "x", source);
            db.Disconnect();
            host.WaitFor(() => File.Exists(Path.Combine(host.Dir, "refused", "a.bin")), "refused login not retried by upload");
            Assert.Equal("1", host.Value("SELECT COUNT(*) FROM transfers WHERE kind=" + (int)JobDispatcher.JobKind.ftpDownload + " AND status=" + (int)JobDispatcher.JobStatus.Retry));
        }
    }

    [Fact]
    public void Folder_copies_and_server_starts_run_as_jobs()
    {
        using (Host host = new Host("sqlite"))
        {
            string folder = Path.Combine(host.Dir, "cfg");
            Directory.CreateDirectory(Path.Combine(folder, "deep"));
            File.WriteAllText(Path.Combine(folder, "deep", "x.cfg"), "x");
            string server = host.AddServer();
            host.Sql("UPDATE servers SET monitored=0 WHERE id=" + server);
            StartMachines(host, new Dictionary<string, string>(), new Dictionary<string, string>());

            DatabaseConnector db = host.Connect();
            JobDispatcher dispatcher = new JobDispatcher(1);
            // Copy, first start and second start take steps 0, 1 and 2 of one sequence. The second
            // start finds the server running and fails with the message checked below.
            int sequence = dispatcher.CopyDirectory(ref db, 1, folder, Path.Combine(host.Dir, "cfg2"));
            dispatcher.StartServer(ref db, 1, server);
            dispatcher.StartServer(ref db, 1, server);
            db.Disconnect();
            host.WaitFor(() => File.Exists(Path.Combine(host.Dir, "cfg2", "deep", "x.cfg")), "folder not copied");
            host.WaitFor(() => Host.Alive(host.Server(server, "pid")), "server not started");
            host.WaitFor(() => host.Value("SELECT COUNT(*) FROM transfers WHERE sequence=" + sequence + " AND status=2 AND message='" + StringTable.Get(1795896160) + "'") == "1", "a running server started twice");
            Assert.Equal("0 1 2", host.Value("SELECT GROUP_CONCAT(step, ' ') FROM (SELECT step FROM transfers WHERE sequence=" + sequence + " ORDER BY id)"));
        }
    }

    [Fact]
    public void A_workshop_item_is_laid_by_steamcmd_into_the_servers_folder_and_a_missing_one_fails_after_five_tries()
    {
        using (Host host = new Host("sqlite"))
        {
            string server = host.AddServer();
            string folder = Path.GetDirectoryName(host.Server(server, "executable"));
            // The Steam password is stored encrypted by the no-argument TripleDesCipher. The log
            // below must show the login as ann.
            host.Sql("INSERT INTO users (id, steamuser, steampassword) VALUES (1, 'ann', '" + new TripleDesCipher().EncryptToBase64("secret") + "')");
            // {itemid} in workshopfolder becomes the item id, so item 555 lands in mods/555 under
            // the install path.
            host.Sql("UPDATE servers SET installpath='" + folder + "', steamappid=740, workshopfolder='mods/{itemid}' WHERE id=" + server);
            string tool = Path.Combine(host.Dir, "log1", "steamcmd");
            // Item 555 is laid out under machine 1's steamcmd folder. Item 666 has no folder
            // there.
            Directory.CreateDirectory(Path.Combine(tool, "depots", "740", "workshop", "555", "maps"));
            File.Copy(Path.Combine(Host.Root, "stubs", "steamcmd", "steamcmd.sh"), Path.Combine(tool, "steamcmd.sh"));
            File.WriteAllText(Path.Combine(tool, "depots", "740", "workshop", "555", "maps", "de_test.bsp"), "map");
            StartMachines(host, new Dictionary<string, string>(), new Dictionary<string, string>());

            DatabaseConnector db = host.Connect();
            int installed = new JobDispatcher(1).RunWorkshopInstaller(ref db, 1, server, "555");
            int missing = new JobDispatcher(1).RunWorkshopInstaller(ref db, 1, server, "666");
            db.Disconnect();
            host.WaitFor(() => Job(host, installed.ToString()).StartsWith("3"), "item not installed");
            Assert.Equal("map", File.ReadAllText(Path.Combine(folder, "mods", "555", "maps", "de_test.bsp")));
            Assert.Contains("Logging in user 'ann'", Job(host, installed.ToString()));
            // The missing item must fail only after five tries, with this message around its id.
            host.WaitFor(() => Job(host, missing.ToString()).StartsWith("2 " + StringTable.Get(1795929191) + "666" + StringTable.Get(1795929170) + "10"), "missing item not failed after five tries");
        }
    }

    [Fact]
    public void Jobs_left_running_are_failed_as_interrupted_when_the_worker_starts()
    {
        using (Host host = new Host("sqlite"))
        {
            // A row left at status 1 from an earlier run must be failed with status 2 when the
            // worker starts.
            host.Sql("INSERT INTO transfers (created, sequence, step, priority, kind, machineid, status, owner) VALUES (0, 1, 0, 9, 3, 1, 1, 1)");
            host.Start(host.WriteConfig(new Dictionary<string, string>()));
            host.WaitFor(() => Job(host, "1") == "2 " + StringTable.Get(1795935966), "not failed as interrupted");
        }
    }

    [Fact]
    public void With_ssl_the_relay_speaks_tls_to_clients_that_ask_and_without_its_certificate_stays_plain()
    {
        using (Host host = new Host("sqlite"))
        {
            string source = Path.Combine(host.Dir, "a.bin"), copy = Path.Combine(host.Dir, "copy.bin"), pem = Path.Combine(host.Dir, "relay.pem");
            byte[] content = new byte[70000];
            new Random(5).NextBytes(content);
            File.WriteAllBytes(source, content);
            Directory.CreateDirectory(host.LogPath);
            Host.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout " + pem + " -out " + pem + " -days 3650 -subj /CN=127.0.0.1", "");
            Host.Run("openssl", "pkcs12 -export -in " + pem + " -out " + Path.Combine(host.LogPath, "relay.pfx") + " -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1", "");
            int apiPort = 20900 + new Random().Next(800);
            string config = host.WriteConfig(new Dictionary<string, string> { { "api", "true" }, { "ssl", "true" }, { "apiport", apiPort.ToString() }, { "apibind", "127.0.0.1" }, { "relayportstart", (apiPort + 1).ToString() }, { "relayportend", (apiPort + 5).ToString() } });
            host.Start(config);
            host.WaitForLog(StringTable.Get(1795883621));
            PasswordHasher hasher = new PasswordHasher();
            string user = host.Value("SELECT apiuser FROM machines WHERE id=1");
            // The FTP password is the API token hashed with the user, then hashed again with the
            // logger's instance id.
            string password = hasher.HashPassword(hasher.HashPassword(host.Value("SELECT apitoken FROM machines WHERE id=1"), user), new Logger(host.LogPath).GetInstanceId().ToString());
            string arguments = "- " + apiPort + " " + user + " " + password + " " + source + " " + copy;
            // prints the answer to AUTH TLS; fetches with PROT P after 234, in plain after 431
            string fetch = "import ftplib, ssl, sys\nport, user, password, source, target = sys.argv[1:]\n"
                + "c = ssl.create_default_context(); c.check_hostname = False; c.verify_mode = ssl.CERT_NONE\n"
                + "f = ftplib.FTP_TLS(context=c); f.connect('127.0.0.1', int(port))\n"
                + "try:\n    print(f.auth()); f.login(user, password); f.prot_p()\n"
                + "except ftplib.error_temp as e:\n    print(e); ftplib.FTP.login(f, user, password)\n"
                + "f.retrbinary('RETR ' + source, open(target, 'wb').write); f.quit()\n";

            // With relay.pfx present, AUTH TLS is answered with 234, and the fetch then runs under
            // PROT P.
            Assert.StartsWith("234", Host.Run("python3", arguments, fetch));
            Assert.Equal(content, File.ReadAllBytes(copy));

            host.Terminate();
            // Restarts without relay.pfx. The relay must then stay plain and answer AUTH TLS with
            // 431.
            File.Delete(Path.Combine(host.LogPath, "relay.pfx"));
            File.Delete(copy);
            host.Start(config);
            host.WaitFor(() => host.Log().Split(new[] { StringTable.Get(1795883621) }, StringSplitOptions.None).Length == 3, "not started again");
            // a RETR without PASV or PORT ends only its own session
            using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient("127.0.0.1", apiPort))
            using (StreamReader reader = new StreamReader(client.GetStream()))
            {
                byte[] commands = System.Text.Encoding.ASCII.GetBytes("USER " + user + "\r\nPASS " + password + "\r\nRETR " + source + "\r\n");
                client.GetStream().Write(commands, 0, commands.Length);
                Assert.Contains("150 Sending", reader.ReadToEnd());
            }
            Assert.StartsWith("431", Host.Run("python3", arguments, fetch));
            Assert.Equal(content, File.ReadAllBytes(copy));
            // Exactly one "no TLS" line in the log: splitting on it gives 2 parts.
            Assert.Equal(2, host.Log().Split(new[] { "Relay: no TLS with " + Path.Combine(host.LogPath, "relay.pfx") }, StringSplitOptions.None).Length);
        }
    }
}
