// The FTP relay other machines' ftpDownload jobs fetch this machine's files from.
public sealed class RelayServer
{
    public string ConnectionString;
    public string DatabaseType;
    public string SystemId;
    public string LogPath;
    public bool SslEnabled;
    public int PortStart;
    public int PortEnd;
    public bool Running = true;

    public RelayServer(int port, string bind, string user, string token)
    {
    }

    public void Initialize()
    {
        throw new System.NotImplementedException();
    }

    public void Listen()
    {
        throw new System.NotImplementedException();
    }
}
