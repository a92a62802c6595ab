using System.Net.Sockets;

// Serves one connection of the panel on the TCP command port.
public sealed class ClientHandler
{
    public string LogPath;
    public TcpClient Client;
    public string SystemId;

    public ClientHandler(string key, string databaseType, string connectionString, bool encryption, bool compression)
    {
    }

    public void HandleClient()
    {
        throw new System.NotImplementedException();
    }
}
