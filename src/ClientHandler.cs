/*
 * Answers a single request per connection. HandleClient reads one line, and Unpack undoes Base64,
 * encryption and compression as the two flags say. The text then splits into key, command and
 * arguments, and after the key check Run passes the command to Logger, JobDispatcher or
 * ScriptParser. Failures along the way become answers starting with "error:", and those answers
 * are also logged through the database connection opened for the session. The answer is packed
 * like the request and sent as one line. Client must be set before HandleClient runs, and SystemId
 * is read only by queue and wait.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

// Serves one connection of the panel on the TCP command port: one request line, one answer line.
// A request is "<key> <command> <arguments>"; with compression its bytes go through HuffmanCodec, with
// encryption through TripleDesCipher (the key as passphrase), and then the line is their Base64.
// Commands:
//   start|stop|restart|state <server>            the server's process, as the monitor handles it
//   queue <machine> <priority> <sequence> <step>[;<step>...]   jobs of one sequence (0: a new one);
//        steps: start|<server>, copy|<from>|<to>, workshop|<server>|<item>
//   wait <machine>                                until the machine's pending files are done
//   describe <file>                               the description tool's sections as a tree
public sealed class ClientHandler
{
    public string LogPath;
    public TcpClient Client;
    public string SystemId;
    private readonly string key;
    private readonly string databaseType;
    private readonly string connectionString;
    private readonly bool encryption;
    private readonly bool compression;

    public ClientHandler(string key, string databaseType, string connectionString, bool encryption, bool compression)
    {
        this.key = key;
        this.databaseType = databaseType;
        this.connectionString = connectionString;
        this.encryption = encryption;
        this.compression = compression;
    }

    /// <summary>
    /// Compresses first, encrypts second and then Base64-encodes, and Unpack undoes these steps in
    /// reverse, so both ends need the same flags and key.
    /// </summary>
    public static string Pack(string text, string key, bool encryption, bool compression)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        if (compression)
            data = new HuffmanCodec().Encode(data);
        if (encryption)
            data = new TripleDesCipher(key).Encrypt(data);
        return encryption || compression ? Convert.ToBase64String(data) : text;
    }

    public static string Unpack(string line, string key, bool encryption, bool compression)
    {
        if (!encryption && !compression)
            return line;
        byte[] data = Convert.FromBase64String(line);
        if (encryption)
            data = new TripleDesCipher(key).Decrypt(data);
        if (compression)
            data = new HuffmanCodec().Decode(data);
        return Encoding.UTF8.GetString(data);
    }

    public void HandleClient()
    {
        DatabaseConnector db = new DatabaseConnector(databaseType, connectionString);
        Logger logger = new Logger(LogPath);
        using (Client)
        using (StreamReader reader = new StreamReader(Client.GetStream()))
        using (StreamWriter writer = new StreamWriter(Client.GetStream()) { AutoFlush = true, NewLine = "\n" })
        {
            string answer;
            try
            {
                // A closed stream gives null, which is taken as an empty line. The split keeps at
                // most three parts, so "k queue 1 5 0 start|7" gives "k", "queue" and "1 5 0
                // start|7".
                string[] words = Unpack(reader.ReadLine() ?? string.Empty, key, encryption, compression).Split(new[] { ' ' }, 3);
                // The key is checked before the command. A request with no arguments, such as "k
                // state", has fewer than three parts and is refused as unknown.
                if (words[0] != key)
                    answer = "error: wrong key";
                else if (words.Length < 3)
                    answer = "error: unknown command";
                else
                    answer = Run(words[1], words[2], ref db, logger);
            }
            catch (Exception ex)
            {
                answer = "error: " + ex.Message;
            }
            string packed;
            try
            {
                packed = Pack(answer, key, encryption, compression);
            }
            catch (Exception ex)
            {
                // If packing the answer fails, the error text is packed instead, so the client
                // still receives a line in the agreed encoding.
                answer = "error: " + ex.Message;
                packed = Pack(answer, key, encryption, compression);
            }
            // The entry is logged before the write, so a refused request is recorded even when the
            // client has already hung up.
            if (answer.StartsWith("error:"))
                logger.WriteEntry(ref db, "TCP command from " + Client.Client.RemoteEndPoint + " refused: " + answer, string.Empty, string.Empty);
            try
            {
                writer.WriteLine(packed);
            }
            catch (IOException)
            {
                // a client that hangs up before its answer ends only its own session
            }
        }
        db.Disconnect();
    }

    private string Run(string command, string arguments, ref DatabaseConnector db, Logger logger)
    {
        string error = string.Empty;
        bool done;
        switch (command)
        {
            case "start":
                // A server whose process already runs is refused before StartServer. A non-numeric
                // argument makes Convert.ToInt32 throw, which ends in an error answer.
                if (logger.IsProcessRunning(arguments, ref db))
                    return "error: " + StringTable.Get(1795896160);
                done = logger.StartServer(Convert.ToInt32(arguments), ref error, ref db, StringTable.Get(1795914684));
                break;
            case "stop":
                done = logger.KillProcess(arguments, ref db, ref error, false, false, true, Logger.pending_action.nothing, false, false);
                if (done)
                    db.UpdateDataDefault(StringTable.Get(1795911045), "monitored", StringTable.Get(1795915097), StringTable.Get(1795911140), arguments);
                break;
            case "restart":
                done = logger.RestartProcess(arguments, ref db, ref error, true);
                break;
            case "state":
                Logger.ProcessState state = logger.GetProcessState(Convert.ToInt32(arguments), ref db, ref error);
                // Success is judged by the error text staying empty, not by the state, and the
                // answer is "ok " followed by the state's enum name.
                return error == string.Empty ? "ok " + state : "error: " + error;
            case "queue":
                return "ok " + Queue(arguments.Split(new[] { ' ' }, 4), ref db);
            case "wait":
                new JobDispatcher(Convert.ToInt32(SystemId)).ProcessPendingFiles(ref db, Convert.ToInt32(arguments));
                return "ok";
            case "describe":
                return Describe(arguments);
            default:
                return "error: unknown command";
        }
        return done ? "ok" : "error: " + error;
    }

    // <machine> <priority> <sequence> <steps>: the sequence's number
    private int Queue(string[] words, ref DatabaseConnector db)
    {
        // Every step is checked before the dispatcher is touched, so one malformed step queues
        // nothing. Fewer than four words throws IndexOutOfRangeException, which becomes an error
        // answer.
        string[] steps = words[3].Split(';');
        foreach (string step in steps)
        {
            string[] parts = step.Split('|');
            // start takes one argument, and copy and workshop take two. "copy|a" is rejected, and
            // so is an empty step from a trailing ";".
            if (parts.Length != (parts[0] == "start" ? 2 : 3) || (parts[0] != "start" && parts[0] != "copy" && parts[0] != "workshop"))
                throw new ArgumentException("unknown step " + step);
        }
        JobDispatcher dispatcher = new JobDispatcher(Convert.ToInt32(SystemId));
        int machine = Convert.ToInt32(words[0]);
        dispatcher.RaisePriority(dispatcher.AdjustPriority(Convert.ToInt32(words[1])));
        // Only the exact text "0" starts a new sequence. "00" parses to 0 and goes to SetSequence.
        if (words[2] == "0")
            dispatcher.Reset();
        else
            dispatcher.SetSequence(Convert.ToInt32(words[2]));
        // Each step overwrites this value, so the last step's number is returned. Split yields at
        // least one step, so at least one call sets it.
        int sequence = 0;
        foreach (string step in steps)
        {
            string[] parts = step.Split('|');
            if (parts[0] == "start")
                sequence = dispatcher.StartServer(ref db, machine, parts[1]);
            else if (parts[0] == "copy")
                sequence = dispatcher.CopyDirectory(ref db, machine, parts[1], parts[2]);
            else
                sequence = dispatcher.RunWorkshopInstaller(ref db, machine, parts[1], parts[2]);
        }
        return sequence;
    }

    // the tool's top sections, each with its parameters and sections below it, and the sections' paths
    private string Describe(string file)
    {
        ScriptParser parser = new ScriptParser();
        if (parser.RunProcess(file, string.Empty, "describe", string.Empty, Path.Combine(LogPath, "tools")) < 0)
            return "error: " + parser.ErrorMessage;
        string paths = string.Empty;
        // Sections may be null, giving no paths. Every section adds its path after a space, but
        // only sections with no parent start a tree.
        for (int index = 0; parser.Sections != null && index < parser.Sections.Length; index++)
        {
            paths += " " + parser.BuildSectionPath(index);
            if (parser.Sections[index].ParentName == string.Empty)
                parser.AppendSectionTree(ref parser, parser.Sections[index].Body, parser.Sections[index].Name, 0);
        }
        // Line feeds are removed from Output so the answer stays on the one line the protocol
        // sends.
        return "ok " + parser.Title + " " + parser.Version + paths + " " + parser.Output.Replace("\n", string.Empty);
    }
}
