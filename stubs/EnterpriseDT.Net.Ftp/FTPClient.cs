// Stand-in for edtFTPnet's EnterpriseDT.Net.Ftp (not served by any registry): the FTPClient members
// JobWorker calls.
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

    public class FTPClient
    {
        public string RemoteHost;
        public int ControlPort = 21;
        public int Timeout;
        public FTPConnectMode ConnectMode = FTPConnectMode.PASV;
        public FTPTransferType TransferType = FTPTransferType.BINARY;

        public void Connect()
        {
            throw new System.NotImplementedException();
        }

        public void Login(string user, string password)
        {
            throw new System.NotImplementedException();
        }

        public void Get(string localPath, string remoteFile)
        {
            throw new System.NotImplementedException();
        }

        public void Quit()
        {
            throw new System.NotImplementedException();
        }
    }
}
