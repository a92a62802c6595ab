// Stand-in for the panel's side of the TCP command port (a plain stand-in): sends one command with the
// key, encrypted and compressed when asked as the service's ClientHandler reads it, and prints the answer.
//   mono panel.exe HOST PORT KEY [--encrypt] [--compress] COMMAND ARGUMENTS...
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;

public static class Panel
{
    public static int Main(string[] args)
    {
        bool encryption = args.Contains("--encrypt"), compression = args.Contains("--compress");
        string[] words = args.Where(arg => !arg.StartsWith("--")).ToArray();
        using (TcpClient client = new TcpClient(words[0], int.Parse(words[1])))
        using (StreamReader reader = new StreamReader(client.GetStream()))
        using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" })
        {
            writer.WriteLine(ClientHandler.Pack(words[2] + " " + string.Join(" ", words.Skip(3)), words[2], encryption, compression));
            string answer = ClientHandler.Unpack(reader.ReadLine() ?? string.Empty, words[2], encryption, compression);
            Console.WriteLine(answer);
            return answer.StartsWith("ok") ? 0 : 1;
        }
    }
}
