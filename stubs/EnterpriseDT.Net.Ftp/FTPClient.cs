// Stand-in for edtFTPnet's EnterpriseDT.Net.Ftp (not served by any registry): the FTPClient members
// JobWorker calls, as a plain FTP client over sockets (passive or active data connections).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace EnterpriseDT.Net.Ftp
{
    public enum FTPConnectMode
    {
        ACTIVE,
        PASV
    }

    public enum FTPTransferType
    {
        ASCII,
        BINARY
    }

    public class FTPException : Exception
    {
        public FTPException(string reply) : base(reply)
        {
        }
    }

    public class FTPClient
    {
        public string RemoteHost;
        public int ControlPort = 21;
        public int Timeout;
        public FTPConnectMode ConnectMode = FTPConnectMode.PASV;
        private TcpClient control;
        private StreamReader reader;
        private StreamWriter writer;

        public FTPTransferType TransferType
        {
            set { Command(value == FTPTransferType.BINARY ? "TYPE I" : "TYPE A", 200); }
        }

        public void Connect()
        {
            control = new TcpClient();
            control.ReceiveTimeout = control.SendTimeout = Timeout;
            control.Connect(RemoteHost, ControlPort);
            reader = new StreamReader(control.GetStream());
            writer = new StreamWriter(control.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
            Reply(220);
        }

        // the reply's text; throws unless its code is one of those expected
        private string Reply(params int[] expected)
        {
            string line = reader.ReadLine();
            while (line != null && line.Length > 3 && line[3] == '-')
                line = reader.ReadLine();
            if (line == null || Array.IndexOf(expected, int.Parse(line.Substring(0, 3))) < 0)
                throw new FTPException(line ?? "connection closed");
            return line;
        }

        private string Command(string command, params int[] expected)
        {
            writer.WriteLine(command);
            return Reply(expected);
        }

        public void Login(string user, string password)
        {
            if (Command("USER " + user, 230, 331).StartsWith("331"))
                Command("PASS " + password, 230);
        }

        public void Get(string localPath, string remoteFile)
        {
            TcpListener listener = null;
            TcpClient data;
            if (ConnectMode == FTPConnectMode.PASV)
            {
                Match address = Regex.Match(Command("PASV", 227), @"(\d+),(\d+),(\d+),(\d+),(\d+),(\d+)");
                data = new TcpClient(RemoteHost, int.Parse(address.Groups[5].Value) * 256 + int.Parse(address.Groups[6].Value));
                Command("RETR " + remoteFile, 150, 125);
            }
            else
            {
                IPAddress local = ((IPEndPoint)control.Client.LocalEndPoint).Address;
                listener = new TcpListener(local, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                Command("PORT " + local.ToString().Replace('.', ',') + "," + (port / 256) + "," + (port % 256), 200);
                Command("RETR " + remoteFile, 150, 125);
                data = listener.AcceptTcpClient();
                listener.Stop();
            }
            using (data)
            using (FileStream file = File.Create(localPath))
                data.GetStream().CopyTo(file);
            Reply(226, 250);
        }

        public void Quit()
        {
            Command("QUIT", 221);
            control.Close();
        }
    }
}
