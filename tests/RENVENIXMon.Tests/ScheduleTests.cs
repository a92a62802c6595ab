using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

// Scheduled, flagged, timed and pending actions, expiry and renewals, from the service's start.
public class ScheduleTests
{
    /// <summary>
    /// An empty config, so every setting takes its default.
    /// </summary>
    private static readonly Dictionary<string, string> plain = new Dictionary<string, string>();

    [Fact]
    public void A_scheduled_slot_restarts_stops_skips_and_flags_servers_by_their_rows()
    {
        using (Host host = new Host("sqlite"))
        {
            // A scheduled slot at 3:10; the service starts five seconds into that minute.
            string restart = host.AddServer("", ", scheduled, restartminute, restarthour", ", 1, 10, 3");
            // schedulestop together with restartinterval 2 makes the slot stop this server and
            // clear monitored instead of restarting it.
            string stop = host.AddServer("", ", scheduled, restartminute, restarthour, restartinterval, schedulestop", ", 1, 10, 1, 2, 1");
            // lastscheduled five minutes before the slot on the same day means it already ran, so
            // it is skipped and logged.
            string ranBefore = host.AddServer("", ", scheduled, restartminute, restarthour, lastscheduled", ", 1, 10, 3, " + Host.Timestamp(new DateTime(2026, 12, 14, 3, 5, 0)));
            // 2 players against a restartmaxplayers of 1: left running and flagged with waitempty.
            string busy = host.AddServer("-players 2", ", scheduled, restartminute, restarthour, restartmaxplayers", ", 1, 10, 3, 1");
            // A restartday that does not match the start day leaves the row untouched, and
            // lastscheduled stays 0.
            string otherDay = host.AddServer("", ", scheduled, restartminute, restarthour, restartday", ", 1, 10, 3, 2");
            Process[] running = { host.Run(restart), host.Run(stop), host.Run(ranBefore), host.Run(busy), host.Run(otherDay) };

            host.Start(host.WriteConfig(plain), "2026-12-14 03:10:05");
            host.WaitFor(() => Host.Alive(host.Server(restart, "pid")) && host.Server(restart, "pid") != running[0].Id.ToString(), "not restarted");
            host.WaitFor(() => running[1].HasExited && host.Server(stop, "monitored") == "0", "not stopped");
            host.WaitFor(() => host.Server(busy, "waitempty") == "1", "a busy server not flagged");
            Assert.False(running[3].HasExited);
            Assert.Contains(StringTable.Get(1795905556) + ranBefore, host.Log());
            Assert.False(running[2].HasExited || running[4].HasExited);
            Assert.Equal("0", host.Server(otherDay, "lastscheduled"));
            // lastscheduled is written within a minute of the service's start.
            Assert.InRange(long.Parse(host.Server(restart, "lastscheduled")) - Host.Timestamp(new DateTime(2026, 12, 14, 3, 10, 5)), 0, 60);
        }
    }

    [Fact]
    public void Flagged_servers_act_once_players_drop_and_timed_runs_end_after_their_minutes()
    {
        using (Host host = new Host("sqlite"))
        {
            // With no query port and query monitoring off, the player count is unknown, so the
            // waitempty flag must not act. A startedat of 0 keeps the timed run from ending it.
            string silent = host.AddServer("", ", waitempty, restartmaxplayers, timedrun, timedminutes, timedstop, startedat", ", 1, 5, 1, 1, 1, 0");
            host.Sql("UPDATE servers SET queryport='', querymonitor=0 WHERE id=" + silent);
            // 1 player is within the limit of 5, so the server restarts and waitempty is cleared;
            // 3 players against 2 keeps full flagged.
            string emptied = host.AddServer("-players 1", ", waitempty, restartmaxplayers", ", 1, 5");
            string full = host.AddServer("-players 3", ", waitempty, restartmaxplayers", ", 1, 2");
            // Started 120 ago with a one-minute timed run and timedstop set, so it is stopped and
            // left unmonitored.
            string timed = host.AddServer("", ", timedrun, timedminutes, timedstop, startedat", ", 1, 1, 1, " + (Host.Timestamp(DateTime.UtcNow) - 120));
            Process[] running = { host.Run(emptied), host.Run(full), host.Run(timed), host.Run(silent) };

            host.Start(host.WriteConfig(plain));
            host.WaitFor(() => host.Server(emptied, "waitempty") == "0" && Host.Alive(host.Server(emptied, "pid")) && host.Server(emptied, "pid") != running[0].Id.ToString(), "not restarted once empty");
            host.WaitFor(() => running[2].HasExited && host.Server(timed, "monitored") == "0", "timed run not stopped");
            Assert.Contains(StringTable.Get(1795907306) + timed, host.Log());
            Assert.Equal("1", host.Server(full, "waitempty"));
            Assert.False(running[1].HasExited || running[3].HasExited);
        }
    }

    [Fact]
    public void A_warned_pending_action_warns_in_order_then_acts_and_an_expired_one_is_cleared()
    {
        using (Host host = new Host("sqlite"))
        {
            string warned = host.AddServer("-password pw");
            // A pendingtime 10 in the past is expired: pendingaction and locked are both reset and
            // the reset is logged.
            string expired = host.AddServer("", ", pendingaction, pendingtime, locked", ", 2, " + (Host.Timestamp(DateTime.UtcNow) - 10) + ", 1");
            // A wrong console password refuses the warning once; the restart still happens at its
            // time.
            string refusing = host.AddServer("-password pw", ", rconuser, rconpassword, pendingmessage", ", 'admin', 'no', 'bye'");
            // Without pendingwarn, pendingmessage is sent with {name} replaced, and the update
            // through /bin/true must not log a failure.
            string updated = host.AddServer("-password pw", ", rconuser, rconpassword, pendingmessage, updateexecutable", ", 'admin', 'pw', 'bye {name}', '/bin/true'");
            // Both rows share warnid 7 and must be sent in insertion order.
            host.Sql("INSERT INTO warnings (warnid, message) VALUES (7, 'first {name}'), (7, 'second')");
            host.Start(host.WriteConfig(plain));
            host.WaitFor(() => Host.Alive(host.Server(warned, "pid")) && Host.Alive(host.Server(refusing, "pid")) && Host.Alive(host.Server(updated, "pid")), "not started");
            string pid = host.Server(warned, "pid"), refusingPid = host.Server(refusing, "pid");
            host.Sql("UPDATE servers SET pendingaction=" + (int)Logger.pending_action.restart + ", pendingtime=" + (Host.Timestamp(DateTime.UtcNow) + 8) + " WHERE id=" + refusing);
            host.Sql("UPDATE servers SET pendingaction=" + (int)Logger.pending_action.update + ", pendingtime=" + (Host.Timestamp(DateTime.UtcNow) + 4) + " WHERE id=" + updated);
            host.WaitFor(() => host.Server(updated, "output").Contains("console: say bye server"), "fallback message not sent");

            // pendingwarnid 7 selects the two warnings above; the restart is due 8 later.
            host.Sql("UPDATE servers SET pendingwarn=1, pendingwarnid=7, rconuser='admin', rconpassword='pw', pendingaction=" + (int)Logger.pending_action.restart
                + ", pendingtime=" + (Host.Timestamp(DateTime.UtcNow) + 8) + " WHERE id=" + warned);
            host.WaitFor(() => host.Server(warned, "output").Contains("console: say first server\nconsole: say second"), "warnings not sent in order");
            host.WaitFor(() => Host.Alive(host.Server(warned, "pid")) && host.Server(warned, "pid") != pid, "not restarted at its time");
            // Acting resets pendingaction and pendingagent to 0.
            host.WaitFor(() => host.Server(warned, "pendingaction") == "0" && host.Server(warned, "pendingagent") == "0", "pending columns not cleared");
            host.WaitFor(() => Host.Alive(host.Server(refusing, "pid")) && host.Server(refusing, "pid") != refusingPid, "not restarted after a refused warning");
            Assert.Single(host.Log().Split('\n'), line => line.Contains("Warning to server " + refusing + " not sent: console login refused"));
            Assert.DoesNotContain("Pending action of server " + updated + " failed", host.Log());

            Assert.Equal("0", host.Server(expired, "pendingaction"));
            Assert.Equal("0", host.Server(expired, "locked"));
            Assert.Contains("[" + expired + "] " + StringTable.Get(1795900299), host.Log());
        }
    }

    [Fact]
    public void The_nightly_pass_stops_expired_servers_and_deletes_those_past_retention()
    {
        using (Host host = new Host("sqlite"))
        {
            // One minute past midnight, when the nightly pass runs.
            long night = Host.Timestamp(new DateTime(2026, 12, 15, 0, 1, 0));
            // Expired 100 before the pass while still running: stopped and marked expired.
            string expiring = host.AddServer("", ", expires", ", " + (night - 100));
            // Expired 10 days ago against a retention of 5: the row and its installpath folder are
            // deleted.
            string old = host.AddServer("", ", expired, expires", ", 1, " + (night - 10 * 86400));
            string folder = Path.GetDirectoryName(host.Server(old, "executable"));
            host.Sql("UPDATE servers SET installpath='" + folder + "' WHERE id=" + old);
            host.Sql("UPDATE settings SET value='5' WHERE name='retentiondays'");
            Process running = host.Run(expiring);

            host.Start(host.WriteConfig(plain), "2026-12-15 00:01:00");
            host.WaitFor(() => host.Value("SELECT COUNT(*) FROM servers WHERE id=" + old) == "0", "not deleted");
            Assert.False(Directory.Exists(folder));
            host.WaitFor(() => running.HasExited && host.Server(expiring, "expired") == "1", "expired server not stopped");
            Assert.Contains(StringTable.Get(1795905404) + expiring, host.Log());
        }
    }

    [Fact]
    public void Renewal_reminders_go_a_week_and_a_day_before_the_billing_day()
    {
        using (Host host = new Host("sqlite"))
        {
            SmtpSink sink = host.Mail();
            host.Sql("INSERT INTO users (id, name, email, renewalmails) VALUES (2, 'Bob', 'bob@example.org', 0)");
            // Started on the 29th of a 30-day month: 'week' (day 6) is 7 days off, 'day' (30) is
            // tomorrow, and 'monthend' (31) falls to the 30th. The owner of 'quiet' has
            // renewalmails 0, 'abc' is not a day, and 12 is not due, so three mails in all.
            foreach (string row in new[] { "'week', '6', 1", "'day', '30', 1", "'monthend', '31', 1", "'quiet', '30', 2", "'broken', 'abc', 1", "'other', '12', 1" })
                host.Sql("INSERT INTO servers (machineid, name, renewalday, userid) VALUES (1, " + row + ")");
            host.Start(host.WriteConfig(new Dictionary<string, string> { { "renewals", "true" } }), "2026-11-29 12:00:00");
            host.WaitFor(() => sink.Mails.Count >= 3 && host.Log().Contains(StringTable.Get(1795905018)), "reminders not sent");
            // An extra second so that a late fourth mail would be counted.
            System.Threading.Thread.Sleep(1000);

            Assert.Equal(3, sink.Mails.Count);
            Assert.All(sink.Mails, mail => Assert.Contains("ann@example.org", mail));
            // The billing date appears in both month/day and day/month order.
            Assert.Contains(sink.Mails, mail => mail.Contains("Server week") && mail.Contains("12/6 (6/12)"));
            Assert.Contains(sink.Mails, mail => mail.Contains("Server day") && mail.Contains("tomorrow"));
            Assert.Contains(sink.Mails, mail => mail.Contains("Server monthend") && mail.Contains("tomorrow"));
            // renewalslastrun is recorded so the pass does not send again.
            Assert.NotEqual("0", host.Value("SELECT value FROM settings WHERE name='renewalslastrun'"));
        }
    }
}
