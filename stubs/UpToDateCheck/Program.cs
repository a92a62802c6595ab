// Stand-in for Steam's ISteamApps/UpToDateCheck web API (a plain stand-in): a small HTTP server
// that answers the request as a proxy would be asked it (the service reaches it through http_proxy),
// computed from the appid and version asked against the required version it is given per app.
//   mono UpToDateCheck.exe <port> <appid>=<required version> ...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

public static class UpToDateCheck
{
    public static void Main(string[] args)
    {
        Dictionary<string, string> required = args.Skip(1).Select(arg => arg.Split('=')).ToDictionary(pair => pair[0], pair => pair[1]);
        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        while (true)
        {
            using (TcpClient client = listener.AcceptTcpClient())
            {
                StreamReader reader = new StreamReader(client.GetStream());
                string request = reader.ReadLine() ?? string.Empty;
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                }
                byte[] body = Encoding.UTF8.GetBytes(Answer(request, required));
                // Every request gets 200 OK with an XML body, whatever its path or format
                // parameter. Steam's web API answers only its own paths and uses the format asked
                // for, JSON by default.
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                client.GetStream().Write(head, 0, head.Length);
                client.GetStream().Write(body, 0, body.Length);
                Console.WriteLine(request);
            }
        }
    }

    // GET http://api.steampowered.com/ISteamApps/UpToDateCheck/v0001/?appid=X&version=Y&format=xml HTTP/1.1
    private static string Answer(string request, Dictionary<string, string> required)
    {
        string target = request.Split(' ').Length > 1 ? request.Split(' ')[1] : string.Empty;
        Dictionary<string, string> query = target.Contains('?')
            ? target.Substring(target.IndexOf('?') + 1).Split('&').Select(part => part.Split('=')).Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1]))
            : new Dictionary<string, string>();
        string appid, version, need;
        if (!query.TryGetValue("appid", out appid) || !query.TryGetValue("version", out version) || !required.TryGetValue(appid, out need))
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<response>\n\t<success>false</success>\n\t<error>Couldn't get app info for the app specified.</error>\n</response>";
        bool upToDate = Compare(version, need) >= 0;
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<response>\n\t<success>true</success>\n\t<up_to_date>" + (upToDate ? "true" : "false")
            + "</up_to_date>\n\t<version_is_listable>true</version_is_listable>\n\t<required_version>" + need.Replace(".", string.Empty) + "</required_version>\n</response>";
    }

    private static int Compare(string version, string other)
    {
        int[] a = version.Split('.').Select(part => int.TryParse(part, out int n) ? n : 0).ToArray();
        int[] b = other.Split('.').Select(part => int.TryParse(part, out int n) ? n : 0).ToArray();
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int difference = (i < a.Length ? a[i] : 0) - (i < b.Length ? b[i] : 0);
            if (difference != 0)
                return difference;
        }
        return 0;
    }
}
