// Mails the owner of a server: update notices and reports, and any mail the scheduler sends.
public sealed class ReportWriter
{
    private readonly string logPath;

    public ReportWriter(string path)
    {
        logPath = path;
    }

    public void SendUpdateStarted(ref DatabaseConnector db, string serverId)
    {
        throw new System.NotImplementedException();
    }

    public void SendUpdateReport(ref DatabaseConnector db, string serverId, string html)
    {
        throw new System.NotImplementedException();
    }

    public bool SendMail(ref DatabaseConnector db, string recipient, string sender, string subject, string body, ref string error)
    {
        throw new System.NotImplementedException();
    }
}
