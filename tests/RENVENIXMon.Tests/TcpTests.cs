using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

// The TCP command port: ClientHandler as the service runs it, and the codecs and parsers it rests on.
public class TcpTests
{
    private static string Send(int port, string key, bool encryption, bool compression, string request)
    {
        using (TcpClient client = new TcpClient("127.0.0.1", port))
        using (StreamReader reader = new StreamReader(client.GetStream()))
        using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" })
        {
            // One packed request or answer per line. Pack and Unpack need the same key and the
            // same encryption and compression flags on both sides.
            writer.WriteLine(ClientHandler.Pack(request, key, encryption, compression));
            return ClientHandler.Unpack(reader.ReadLine(), key, encryption, compression);
        }
    }

    /// <summary>
    /// The port is released before it is returned, so another process may take it first.
    /// StartService therefore reads back the port the service recorded.
    /// </summary>
    private static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static int StartService(Host host, int port, bool encryption, bool compression)
    {
        // The describe command is expected to find its tool in logpath/tools, so the stub is
        // copied there before the start.
        Directory.CreateDirectory(Path.Combine(host.LogPath, "tools"));
        File.Copy(Path.Combine(Host.Root, "stubs", "describe", "describe"), Path.Combine(host.LogPath, "tools", "describe"));
        host.Start(host.WriteConfig(new Dictionary<string, string>
        {
            { "tcp", "true" }, { "tcpport", port.ToString() }, { "tcpkey", "k3y" }, { "tcpencryption", encryption.ToString() }, { "tcpcompression", compression.ToString() }
        }));
        host.WaitForLog(StringTable.Get(1795883621));
        // The port is recorded after the start line and can differ from the one asked for, so wait
        // until it is no longer 0.
        host.WaitFor(() => host.Value("SELECT tcpport FROM machines WHERE id=1") != "0", "port not recorded");
        return int.Parse(host.Value("SELECT tcpport FROM machines WHERE id=1"));
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void Commands_act_on_servers_queue_jobs_wait_and_describe_files(bool encryption, bool compression)
    {
        using (Host host = new Host("sqlite"))
        {
            string server = host.AddServer();
            // The server is unmonitored, so only the commands sent here start it. The stop below
            // must leave monitored at 0.
            host.Sql("UPDATE servers SET monitored=0 WHERE id=" + server);
            string folder = Path.Combine(host.Dir, "cfg");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "server.ini"), "[game]\nversion=7\n[game/rules]\nfriendlyfire=1\n");
            int port = StartService(host, FreePort(), encryption, compression);

            Assert.Equal("ok", Send(port, "k3y", encryption, compression, "k3y start " + server));
            string pid = host.Server(server, "pid");
            Assert.True(Host.Alive(pid));
            // A second start of a running server is refused and must keep its pid.
            Assert.Equal("error: " + StringTable.Get(1795896160), Send(port, "k3y", encryption, compression, "k3y start " + server));
            Assert.Equal(pid, host.Server(server, "pid"));
            Assert.Equal("ok running", Send(port, "k3y", encryption, compression, "k3y state " + server));
            Assert.Equal("ok", Send(port, "k3y", encryption, compression, "k3y restart " + server));
            Assert.NotEqual(pid, host.Server(server, "pid"));
            Assert.Equal("ok", Send(port, "k3y", encryption, compression, "k3y stop " + server));
            Assert.Equal("ok stopped", Send(port, "k3y", encryption, compression, "k3y state " + server));
            Assert.Equal("0", host.Server(server, "monitored"));
            // One unknown step rejects the whole queue. No transfers row is written, not even for
            // the valid start step.
            Assert.StartsWith("error: unknown step", Send(port, "k3y", encryption, compression, "k3y queue 1 5 0 start|" + server + ";dance|x"));
            Assert.Equal("0", host.Value("SELECT COUNT(*) FROM transfers"));

            string answer = Send(port, "k3y", encryption, compression, "k3y queue 1 12 0 copy|" + folder + "|" + host.Dir + "/cfg2;start|" + server);
            // The answer is "ok " followed by the sequence number. The next assertion checks that
            // prefix.
            string sequence = answer.Substring(3);
            Assert.Equal("ok " + sequence, answer);
            DatabaseConnector db = host.Connect();
            // The 12 in the request is stored as priority 9, the top of the range. Steps number 0
            // and 1 in request order: copy gets kind 3 and start gets kind 5.
            Assert.Equal(new[] { "3 9 0", "5 9 1" }, (string[])db.CustomQueryMulti("SELECT kind || ' ' || priority || ' ' || step FROM transfers WHERE sequence=" + sequence + " ORDER BY id"));
            db.Disconnect();
            Assert.Equal("ok", Send(port, "k3y", encryption, compression, "k3y wait 1"));
            host.WaitFor(() => File.Exists(Path.Combine(host.Dir, "cfg2", "server.ini")) && Host.Alive(host.Server(server, "pid")), "queued jobs not carried out");

            // The answer holds the file name, the values shown, the section names, then the
            // section tree as nested HTML list items.
            Assert.Equal("ok server.ini 7 game game/rules <li><span>game</span><ul><li><code>version=7</code></li><li><span>rules</span><ul><li><code>friendlyfire=1</code></li></ul></li></ul></li>",
                Send(port, "k3y", encryption, compression, "k3y describe " + Path.Combine(folder, "server.ini")));
        }
    }

    [Fact]
    public void A_wrong_key_an_unknown_command_an_unreadable_file_a_long_description_and_a_client_that_hangs_up_leave_the_service_going_on()
    {
        using (Host host = new Host("sqlite"))
        {
            string server = host.AddServer();
            int port = StartService(host, FreePort(), true, true);
            Assert.Equal("error: wrong key", Send(port, "k3y", true, true, "nope state 1"));
            Assert.Equal("error: unknown command", Send(port, "k3y", true, true, "k3y dance 1"));
            Assert.StartsWith("error: cannot read", Send(port, "k3y", true, true, "k3y describe /none.ini"));
            // 1500 lines of about 45 bytes each make roughly 67 KB, so the answer is far longer
            // than any small read buffer.
            File.WriteAllText(Path.Combine(host.Dir, "big.ini"), "[game]\n" + string.Concat(Enumerable.Range(0, 1500).Select(i => "key" + i + "=" + Guid.NewGuid() + "\n")));
            Assert.StartsWith("ok big.ini 1 game <li><span>game</span><ul><li><code>key0=", Send(port, "k3y", true, true, "k3y describe " + Path.Combine(host.Dir, "big.ini")));
            // The service logs a refused request with this prefix followed by its answer.
            host.WaitForLog("refused: error: wrong key");
            // Linger 0 makes the dispose send a reset right after the request. The service then
            // meets a dropped connection while answering, and the Send below proves it still
            // serves.
            using (TcpClient client = new TcpClient("127.0.0.1", port) { LingerState = new LingerOption(true, 0) })
            {
                byte[] line = System.Text.Encoding.UTF8.GetBytes(ClientHandler.Pack("k3y state " + server, "k3y", true, true) + "\n");
                client.GetStream().Write(line, 0, line.Length);
            }
            System.Threading.Thread.Sleep(1000);
            Assert.Equal("ok running", Send(port, "k3y", true, true, "k3y state " + server));
        }
    }

    [Fact]
    public void A_tcp_port_in_use_is_replaced_by_a_nearby_one_recorded_for_the_machine()
    {
        using (Host host = new Host("sqlite"))
        {
            string server = host.AddServer();
            int wanted = FreePort();
            // Bound on Any, so the service cannot take the wanted port on any interface.
            TcpListener taken = new TcpListener(IPAddress.Any, wanted);
            taken.Start();
            int port = StartService(host, wanted, false, false);
            taken.Stop();
            Assert.NotEqual(wanted, port);
            // The replacement port must lie within 5 of the wanted one.
            Assert.InRange(port, wanted - 5, wanted + 5);
            Assert.Equal("ok running", Send(port, "k3y", false, false, "k3y state " + server));
        }
    }

    [Fact]
    public void Text_goes_through_the_huffman_codec_and_the_cipher_unchanged()
    {
        foreach (string text in new[] { "k3y queue 1 9 0 copy|/srv/a b|/srv/c;start|12", "ok" + new string(' ', 40) + "[state]", "ok" + new string(' ', 40) + "café" })
            Assert.Equal(text, System.Text.Encoding.UTF8.GetString(new HuffmanCodec().Decode(new HuffmanCodec().Encode(System.Text.Encoding.UTF8.GetBytes(text)))));
        Assert.NotEqual(byte.MaxValue, new HuffmanCodec().Encode(System.Text.Encoding.UTF8.GetBytes("ok" + new string(' ', 40) + "[state]"))[0]);
        Assert.Equal("sécret", new TripleDesCipher("k3y").DecryptFromBase64(new TripleDesCipher("k3y").EncryptToBase64("sécret")));
        // Decrypting with a different key must throw rather than return text.
        Assert.ThrowsAny<Exception>(() => new TripleDesCipher("other").DecryptFromBase64(new TripleDesCipher("k3y").EncryptToBase64("sécret")));
    }

    [Fact]
    public void Tool_lines_are_parsed_by_prefix_with_escapes_into_a_section_tree_and_paths()
    {
        ScriptParser parser = new ScriptParser();
        // ParseLine returns 0 for a known prefix, 1 for an unknown line and -1 for "error:". %2C
        // and %25 decode to "," and "%", and the trailing newline is dropped.
        Assert.Equal(0, parser.ParseLine("title: a%2Cb\n"));
        Assert.Equal(0, parser.ParseLine("section: top,,section,Top%25,"));
        Assert.Equal(0, parser.ParseLine("section: top/low,top,section,Low,"));
        Assert.Equal(0, parser.ParseLine("parameters: 1"));
        Assert.Equal(0, parser.ParseLine("parameter: key,string,local,top/low,,,x=1,"));
        // A reference without a separator is still accepted but leaves ReferencePath empty.
        Assert.Equal(0, parser.ParseLine("reference: no separator"));
        Assert.Equal(string.Empty, parser.ReferencePath);
        Assert.Equal(1, parser.ParseLine("something else"));
        Assert.Equal(-1, parser.ParseLine("error: broken"));
        Assert.Equal("a,b", parser.Title);
        Assert.Equal("broken", parser.ErrorMessage);
        // Section 1's path joins its ancestors' display names with "/".
        Assert.Equal("Top%/Low", parser.BuildSectionPath(1));
        // The tree starts at section "top" at depth 0. Each parameter's value appears as a code
        // item under its section.
        parser.AppendSectionTree(ref parser, parser.Sections[0].Body, "top", 0);
        Assert.Equal("<li><span>Top%</span><ul><li><span>Low</span><ul><li><code>x=1</code></li></ul></li>\n</ul></li>\n", parser.Output);
    }

    [Fact]
    public void Job_priorities_stay_within_zero_and_nine_and_steps_number_within_a_sequence()
    {
        JobDispatcher dispatcher = new JobDispatcher(1);
        // Priority stays within 0..9 across calls: -5 gives 0 and 20 gives 9. From 9,
        // AdjustPriority(-1) gives 8, and RaisePriority(-1) brings it back to 9.
        Assert.Equal(0, dispatcher.AdjustPriority(-5));
        Assert.Equal(9, dispatcher.RaisePriority(20));
        Assert.Equal(8, dispatcher.AdjustPriority(-1));
        Assert.Equal(9, dispatcher.RaisePriority(-1));
        using (Host host = new Host("sqlite"))
        {
            DatabaseConnector db = host.Connect();
            // With sequence 40 set, the next two queued jobs get steps 500 and 501 in that
            // sequence.
            dispatcher.SetSequence(40);
            dispatcher.StartServer(ref db, 1, "1");
            dispatcher.CopyDirectory(ref db, 1, "/a", "/b");
            Assert.Equal("40 500,40 501", host.Value("SELECT GROUP_CONCAT(sequence || ' ' || step, ',') FROM transfers"));
            db.Disconnect();
        }
    }
}
