/*
 * Builds mails from the settings table and sends them through SmtpClient. Update notices fill a
 * template with the server's name and report, and they go to the owner's address, found by joining
 * users and servers. A failed send comes back as false with a reason, and the update notices write
 * that reason to the log instead of throwing.
 */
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

    // update mails go to owners whose server row asks for them (notifyonupdate), with the settings' texts
    public void SendUpdateStarted(ref DatabaseConnector db, string serverId)
    {
        SendUpdateMail(ref db, serverId, "updatestartedbody", string.Empty);
    }

    public void SendUpdateReport(ref DatabaseConnector db, string serverId, string html)
    {
        SendUpdateMail(ref db, serverId, "updatereportbody", html);
    }

    private void SendUpdateMail(ref DatabaseConnector db, string serverId, string template, string report)
    {
        // A server whose notifyonupdate field differs from the expected table value gets no mail
        // and no log entry.
        if (db.GetDataBasic(StringTable.Get(1795911045), "notifyonupdate", StringTable.Get(1795911140), serverId) != StringTable.Get(1795914684))
            return;
        string name = db.GetDataBasic(StringTable.Get(1795911045), "name", StringTable.Get(1795911140), serverId);
        // The template's {name} and {report} are replaced, and the started notice passes an empty
        // report.
        string body = Setting(ref db, template).Replace("{name}", name).Replace("{report}", report);
        string error = string.Empty;
        if (!SendOwnerMail(ref db, serverId, "Update of server " + name, body, ref error))
            new Logger(logPath).WriteEntry(ref db, "Update mail not sent: " + error, serverId, string.Empty);
    }

    public bool SendOwnerMail(ref DatabaseConnector db, string serverId, string subject, string body, ref string error)
    {
        // Convert.ToInt32 throws on a non-numeric id before the query runs. Only the first address
        // found is used.
        string[] owner = (string[])db.CustomQueryMulti("SELECT users.email FROM users, servers WHERE users.id=servers.userid AND servers.id=" + Convert.ToInt32(serverId));
        if (owner.Length == 0 || owner[0] == string.Empty)
        {
            error = "Server " + serverId + " has no owner with a mail address.";
            return false;
        }
        return SendMail(ref db, owner[0], string.Empty, subject, body, ref error);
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
            // A missing or non-numeric smtpport throws inside the try and comes back as false with
            // its message.
            using (SmtpClient client = new SmtpClient(host, Convert.ToInt32(Setting(ref db, "smtpport"))))
            using (MailMessage message = new MailMessage(string.IsNullOrEmpty(sender) ? Setting(ref db, "mailfrom") : sender, recipient, subject, body))
            {
                string user = Setting(ref db, "smtpuser");
                // Credentials are set only when smtpuser is not empty.
                if (!string.IsNullOrEmpty(user))
                    client.Credentials = new NetworkCredential(user, Setting(ref db, "smtppassword"));
                // SSL is on only when smtpssl equals the same table value that enables
                // notifyonupdate.
                client.EnableSsl = Setting(ref db, "smtpssl") == StringTable.Get(1795914684);
                // The body is sent as HTML only when it contains "<br".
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
