using System;
using System.Net;
using System.Net.Mail;

// Mails the owner of a server: update notices and reports, and any mail the scheduler sends,
// over the SMTP settings of the settings table (smtphost, smtpport, smtpuser, smtppassword, smtpssl, mailfrom).
public sealed class ReportWriter
{
    private readonly string logPath;

    public ReportWriter(string path)
    {
        logPath = path;
    }

    public void SendUpdateStarted(ref DatabaseConnector db, string serverId)
    {
        throw new NotImplementedException();
    }

    public void SendUpdateReport(ref DatabaseConnector db, string serverId, string html)
    {
        throw new NotImplementedException();
    }

    private static string Setting(ref DatabaseConnector db, string name)
    {
        return db.GetDataBasic(StringTable.Get(1795914709), StringTable.Get(1795914278), StringTable.Get(1795914293), name);
    }

    // an empty sender is the settings' mailfrom; false with the reason when the mail could not be sent
    public bool SendMail(ref DatabaseConnector db, string recipient, string sender, string subject, string body, ref string error)
    {
        string host = Setting(ref db, "smtphost");
        if (string.IsNullOrEmpty(host))
        {
            error = "No SMTP host is set (smtphost).";
            return false;
        }
        try
        {
            using (SmtpClient client = new SmtpClient(host, Convert.ToInt32(Setting(ref db, "smtpport"))))
            using (MailMessage message = new MailMessage(string.IsNullOrEmpty(sender) ? Setting(ref db, "mailfrom") : sender, recipient, subject, body))
            {
                string user = Setting(ref db, "smtpuser");
                if (!string.IsNullOrEmpty(user))
                    client.Credentials = new NetworkCredential(user, Setting(ref db, "smtppassword"));
                client.EnableSsl = Setting(ref db, "smtpssl") == StringTable.Get(1795914684);
                message.IsBodyHtml = body.Contains("<br");
                client.Send(message);
            }
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
