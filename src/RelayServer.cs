using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

// The FTP relay other machines' ftpDownload jobs fetch this machine's files from (by their full
// path). The password is the machine's api token hashed with its api user, then with the day
// (Logger.GetInstanceId), as JobWorker builds it. Data connections: passive on PortStart..PortEnd,
// or active (PORT); with throttle set, at most kbps per connection. With ssl set, AUTH TLS (or
// SSL) turns the control connection to TLS and PROT P the data connections, with the certificate
// <logpath>/relay.pfx (PKCS#12, empty password); without a readable one AUTH gets 431. Clients
// that do not ask stay plain.
public sealed class RelayServer
{
    public string ConnectionString;
    public string DatabaseType;
    public string SystemId;
    public string LogPath;
    public bool SslEnabled;
    public int PortStart;
    public int PortEnd;
    /// <summary>
    /// Setting this false ends Listen within about 50 ms. Sessions already accepted keep running.
    /// </summary>
    public bool Running = true;
    private readonly int port;
    private readonly IPAddress bind;
    private readonly string user;
    private readonly string token;
    private TcpListener listener;
    private int nextPassivePort;
    private X509Certificate2 certificate;

    public RelayServer(int port, string bind, string user, string token)
    {
        this.port = port;
        this.bind = IPAddress.Parse(bind);
        this.user = user;
        this.token = token;
    }

    public void Initialize()
    {
        if (SslEnabled)
        {
            try
            {
                // Mono ends TLS with a close_notify only when its (not public) default settings say
                // so; without it clients take a protected download as cut short
                Type type = Type.GetType("Mono.Security.Interface.MonoTlsSettings, Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
                if (type != null)
                    type.GetProperty("SendCloseNotify", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(type.GetProperty("DefaultSettings").GetValue(null), true);
                // Only a certificate that loads here enables AUTH; otherwise AUTH is answered 431.
                certificate = new X509Certificate2(Path.Combine(LogPath, "relay.pfx"), string.Empty);
            }
            catch (Exception e)
            {
                Log("Relay: no TLS with " + Path.Combine(LogPath, "relay.pfx") + ": " + e.Message);
            }
        }
        listener = new TcpListener(bind, port);
        listener.Start();
        nextPassivePort = PortStart;
    }

    public void Listen()
    {
        while (Running)
        {
            // Polls instead of blocking in AcceptTcpClient, so Running is checked every 50 ms.
            if (!listener.Pending())
            {
                Thread.Sleep(50);
                continue;
            }
            TcpClient client = listener.AcceptTcpClient();
            // A background thread per session, so open sessions do not keep the process alive.
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
        listener.Stop();
    }

    private void Log(string message)
    {
        DatabaseConnector db = new DatabaseConnector(DatabaseType, ConnectionString);
        new Logger(LogPath).WriteEntry(ref db, message, string.Empty, string.Empty);
        db.Disconnect();
    }

    // a free port of the passive range, taken in turn
    private TcpListener OpenPassive(IPAddress address)
    {
        // One try per port of the range, e.g. PortStart 50000 and PortEnd 50009 give 10 tries
        // before giving up.
        for (int tries = 0; tries <= PortEnd - PortStart; tries++)
        {
            int candidate;
            // Sessions run on separate threads and share the cursor, which wraps from PortEnd back
            // to PortStart.
            lock (this)
            {
                candidate = nextPassivePort;
                nextPassivePort = nextPassivePort >= PortEnd ? PortStart : nextPassivePort + 1;
            }
            try
            {
                TcpListener passive = new TcpListener(address, candidate);
                passive.Start();
                return passive;
            }
            catch (SocketException)
            {
            }
        }
        throw new IOException("no free passive port");
    }

    // server side TLS over a connection
    private SslStream Secure(Stream stream)
    {
        SslStream tls = new SslStream(stream);
        tls.AuthenticateAsServer(certificate);
        return tls;
    }

    private void Serve(TcpClient client)
    {
        using (client)
        {
            StreamReader reader = new StreamReader(client.GetStream());
            StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
            SslStream tls = null;
            bool protect = false;
            bool loggedIn = false;
            TcpListener passive = null;
            IPEndPoint active = null;
            // PASV listens on, and announces, the address the client reached.
            IPAddress local = ((IPEndPoint)client.Client.LocalEndPoint).Address;
            string line;
            writer.WriteLine("220 RENVENIX relay ready");
            try
            {
                while ((line = reader.ReadLine()) != null)
                {
                    string verb = line.Split(' ')[0].ToUpperInvariant();
                    // Everything after the first space, so paths with spaces stay whole. A bare
                    // verb gets an empty argument.
                    string argument = line.Length > verb.Length ? line.Substring(verb.Length + 1) : string.Empty;
                    if (verb == "USER")
                        writer.WriteLine("331 Password required");
                    else if (verb == "PASS")
                    {
                        PasswordHasher hasher = new PasswordHasher();
                        // Recomputed at each PASS from the current GetInstanceId, so a password
                        // built for another day is refused.
                        loggedIn = argument == hasher.HashPassword(hasher.HashPassword(token, user), new Logger(LogPath).GetInstanceId().ToString());
                        writer.WriteLine(loggedIn ? "230 Logged in" : "530 Login incorrect");
                        if (!loggedIn)
                            Log("Relay: login refused from " + ((IPEndPoint)client.Client.RemoteEndPoint).Address);
                    }
                    else if (verb == "QUIT")
                    {
                        writer.WriteLine("221 Bye");
                        break;
                    }
                    else if (verb == "AUTH" && SslEnabled && tls == null)
                    {
                        if (certificate == null)
                        {
                            writer.WriteLine("431 No certificate");
                            continue;
                        }
                        // The 234 reply must go out in plain before the handshake. Later commands
                        // and replies then use the TLS stream.
                        writer.WriteLine("234 Start TLS");
                        tls = Secure(client.GetStream());
                        reader = new StreamReader(tls);
                        writer = new StreamWriter(tls) { AutoFlush = true, NewLine = "\r\n" };
                    }
                    else if (verb == "PBSZ" && tls != null)
                        writer.WriteLine("200 PBSZ=0");
                    else if (verb == "PROT" && tls != null)
                    {
                        // Any value but P means clear data connections.
                        protect = argument.ToUpperInvariant() == "P";
                        writer.WriteLine("200 PROT " + (protect ? "P" : "C"));
                    }
                    else if (!loggedIn)
                        writer.WriteLine("530 Not logged in");
                    else if (verb == "TYPE" || verb == "NOOP")
                        writer.WriteLine("200 OK");
                    else if (verb == "PASV")
                    {
                        if (passive != null)
                            passive.Stop();
                        passive = OpenPassive(local);
                        int dataPort = ((IPEndPoint)passive.LocalEndpoint).Port;
                        // The port is sent as high and low byte, e.g. 50010 gives 195,90
                        // (195*256+90). The dotted-to-comma form assumes an IPv4 address.
                        writer.WriteLine("227 Entering Passive Mode (" + local.ToString().Replace('.', ',') + "," + (dataPort / 256) + "," + (dataPort % 256) + ")");
                    }
                    else if (verb == "PORT")
                    {
                        string[] parts = argument.Split(',');
                        // PORT h1,h2,h3,h4,p1,p2 gives port p1*256+p2.
                        active = new IPEndPoint(IPAddress.Parse(string.Join(".", parts, 0, 4)), int.Parse(parts[4]) * 256 + int.Parse(parts[5]));
                        writer.WriteLine("200 PORT OK");
                    }
                    else if (verb == "SIZE")
                        writer.WriteLine(File.Exists(argument) ? "213 " + new FileInfo(argument).Length : "550 No such file");
                    else if (verb == "RETR")
                    {
                        if (!File.Exists(argument))
                        {
                            writer.WriteLine("550 No such file");
                            continue;
                        }
                        writer.WriteLine("150 Sending " + argument);
                        // A passive listener takes precedence over an address from an earlier
                        // PORT.
                        TcpClient data = passive != null ? passive.AcceptTcpClient() : new TcpClient();
                        if (passive == null)
                            data.Connect(active);
                        using (data)
                        using (Stream stream = protect ? Secure(data.GetStream()) : data.GetStream())
                        using (FileStream file = File.OpenRead(argument))
                        {
                            Send(file, stream);
                            if (protect)
                                ((SslStream)stream).ShutdownAsync().GetAwaiter().GetResult();
                        }
                        if (passive != null)
                            passive.Stop();
                        // A passive listener serves a single transfer, so the next RETR needs a
                        // new PASV. A PORT address stays in use until replaced.
                        passive = null;
                        writer.WriteLine("226 Transfer complete");
                    }
                    else
                        writer.WriteLine("502 Not implemented");
                }
            }
            catch (Exception e) when (e is AuthenticationException || e is IOException)
            {
                // a client that refuses the certificate or drops the connection ends only its own session
            }
            catch (Exception e)
            {
                // so does a command that fails: a malformed PORT, a RETR without PASV or PORT, a refused data connection
                Log("Relay: " + e.Message);
            }
            finally
            {
                // Returns the passive port to the range however the session ends.
                if (passive != null)
                    passive.Stop();
            }
        }
    }

    private static void Send(Stream file, Stream data)
    {
        // kbps 0 disables throttling, which also keeps the division below from dividing by zero.
        bool throttle = RENVENIXMon.Properties.Settings.Default.throttle && RENVENIXMon.Properties.Settings.Default.kbps > 0;
        ulong rate = RENVENIXMon.Properties.Settings.Default.kbps;
        byte[] buffer = new byte[8192];
        long sent = 0;
        DateTime start = DateTime.UtcNow;
        int read;
        while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
        {
            data.Write(buffer, 0, read);
            sent += read;
            if (throttle)
            {
                // Milliseconds the transfer is ahead of rate, e.g. rate 100000, 819200 bytes sent
                // after 5000 ms: 8192 - 5000 = 3192 ms sleep.
                double ahead = sent * 1000.0 / rate - (DateTime.UtcNow - start).TotalMilliseconds;
                if (ahead > 0)
                    Thread.Sleep((int)ahead);
            }
        }
    }
}
