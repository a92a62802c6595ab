using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

// The query of a running game server: ProcessEntries fills in where it listens, Query() asks it
// over UDP (the Source engine's A2S_INFO request) for its players and max players.
public sealed class AppConfig
{
    public bool Enabled;
    public string Host = string.Empty;
    public string QueryType = string.Empty;
    public string QueryString = string.Empty;
    public int GamePort;
    public int QueryPort;
    public int Timeout;
    public int Retries;
    public bool Answered;
    public string Players = string.Empty;
    public string MaxPlayers = string.Empty;

    public void Query()
    {
        Answered = false;
        if (!Enabled)
            return;
        // The request is four 0xFF bytes, 0x54, the query text and a zero byte; length marks its
        // end, where a challenge is appended and later replaced.
        List<byte> request = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, 0x54 };
        request.AddRange(Encoding.ASCII.GetBytes(string.IsNullOrEmpty(QueryString) ? "Source Engine Query" : QueryString));
        request.Add(0);
        int length = request.Count;
        using (UdpClient client = new UdpClient())
        {
            client.Connect(Host, QueryPort > 0 ? QueryPort : GamePort);
            // One send is always made: Retries of 0 or less gives one attempt, and Retries 2 gives
            // three.
            for (int attempt = 0; attempt <= Math.Max(Retries, 0) && !Answered; attempt++)
            {
                byte[] answer;
                client.Send(request.ToArray(), request.Count);
                try
                {
                    // Poll takes microseconds, so the millisecond Timeout is multiplied by 1000; a
                    // Timeout of 0 or less waits 2000 ms.
                    if (!client.Client.Poll((Timeout > 0 ? Timeout : 2000) * 1000, SelectMode.SelectRead))
                        continue;
                    IPEndPoint from = null;
                    answer = client.Receive(ref from);
                }
                catch (SocketException)
                {
                    continue;
                }
                // A 0x41 reply carries a four-byte challenge at bytes 5 to 8, so it needs at least
                // 9 bytes.
                if (answer.Length >= 9 && answer[4] == 0x41)
                {
                    // a challenge: ask again with it in place of an earlier one; only the first costs no attempt
                    if (request.Count == length)
                        attempt--;
                    request.RemoveRange(length, request.Count - length);
                    request.AddRange(new[] { answer[5], answer[6], answer[7], answer[8] });
                    continue;
                }
                Answered = ReadInfo(answer);
            }
        }
    }

    // FF FF FF FF 'I', protocol, name, map, folder, game (zero-ended), app id (2 bytes), players, max players
    private bool ReadInfo(byte[] answer)
    {
        if (answer.Length < 6 || answer[4] != 0x49)
            return false;
        // Skips the four header bytes, the 'I' and the protocol byte.
        int position = 6;
        for (int field = 0; field < 4; field++)
        {
            while (position < answer.Length && answer[position] != 0)
                position++;
            // Steps past the zero. A string with no zero runs past the end, and the check below
            // then returns false.
            position++;
        }
        position += 2;
        if (position + 1 >= answer.Length)
            return false;
        Players = answer[position].ToString();
        MaxPlayers = answer[position + 1].ToString();
        return true;
    }
}
