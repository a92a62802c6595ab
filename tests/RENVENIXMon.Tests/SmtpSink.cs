using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// A local SMTP server that keeps the mails it is given (each: recipients, then the data).
public sealed class SmtpSink
{
    public readonly int Port;
    public readonly List<string> Mails = new List<string>();
    /// <summary>
    /// Port 0 lets the system pick a free port, read back once the listener has started.
    /// </summary>
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

    public SmtpSink()
    {
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // A background thread, so the endless accept loop does not keep the test process alive.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    private void Serve()
    {
        while (true)
        {
            try
            {
                // One client at a time. A second connection waits until the first sends QUIT or
                // closes.
                using (TcpClient client = listener.AcceptTcpClient())
                using (StreamReader reader = new StreamReader(client.GetStream()))
                using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                {
                    string mail = string.Empty, line;
                    writer.WriteLine("220 sink");
                    while ((line = reader.ReadLine()) != null)
                    {
                        string command = line.ToUpperInvariant();
                        if (command.StartsWith("EHLO") || command.StartsWith("HELO") || command.StartsWith("MAIL"))
                            writer.WriteLine("250 ok");
                        else if (command.StartsWith("RCPT"))
                        {
                            // Recipients are kept ahead of the data in each mail, one RCPT line
                            // each.
                            mail += line + "\n";
                            writer.WriteLine("250 ok");
                        }
                        else if (command == "DATA")
                        {
                            writer.WriteLine("354 go on");
                            // A lone "." ends the data. Every other line up to it, headers
                            // included, becomes part of the kept mail.
                            while ((line = reader.ReadLine()) != null && line != ".")
                                mail += line + "\n";
                            // The test thread reads Mails while this thread adds to it.
                            lock (Mails)
                                Mails.Add(mail);
                            writer.WriteLine("250 kept");
                        }
                        else if (command == "QUIT")
                        {
                            writer.WriteLine("221 bye");
                            break;
                        }
                        else
                            writer.WriteLine("250 ok");
                    }
                }
            }
            catch (IOException)
            {
                // the service was stopped in the middle of a mail
            }
        }
    }
}
