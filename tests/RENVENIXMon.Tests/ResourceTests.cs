using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Xunit;

// Resource limits, log archiving, stopping servers on shutdown and the timer resolution setting.
public class ResourceTests
{
    [Fact]
    public void A_server_over_its_memory_limit_for_its_duration_gets_its_rows_action()
    {
        using (Host host = new Host("sqlite"))
        {
            SmtpSink sink = host.Mail();
            // A short resource interval lets the memduration of 2 pass within the wait.
            host.Sql("UPDATE settings SET value='1' WHERE name='resourceinterval'");
            // Values follow the column order: memwatch 1, memlimit 20, memduration 2, then
            // memaction 0, 1 or 2; the rows differ only in memaction.
            string limits = ", memwatch, memlimit, memduration, memaction, cpuwatch, cpulimit, cpuduration";
            string killed = host.AddServer("-memory 40", limits, ", 1, 20, 2, 0, 1, 1, 0");
            string restarted = host.AddServer("-memory 40", limits, ", 1, 20, 2, 1, 1, 1, 0");
            string alerted = host.AddServer("-memory 40", limits, ", 1, 20, 2, 2, 1, 1, 0");
            // Same limits without the memory load, so this row must never be acted on or logged.
            string below = host.AddServer("", limits, ", 1, 20, 2, 0, 1, 1, 0");
            Process[] running = { host.Run(killed), host.Run(restarted), host.Run(alerted), host.Run(below) };

            host.Start(host.WriteConfig(new Dictionary<string, string> { { "alerts", "true" } }));
            host.WaitFor(() => running[0].HasExited, "not killed");
            host.WaitForLog(StringTable.Get(1795910809) + killed + StringTable.Get(1795884942));
            host.WaitFor(() => Host.Alive(host.Server(restarted, "pid")) && host.Server(restarted, "pid") != running[1].Id.ToString(), "not restarted");
            host.WaitForLog(StringTable.Get(1795910809) + alerted + StringTable.Get(1795884631));
            // Exactly one mail: the alert action does not repeat on later passes.
            host.WaitFor(() => sink.Mails.Count(mail => mail.Contains("Server " + alerted + ": memory alert")) == 1, "alert not mailed");
            // Let several more intervals pass so that a repeated action would show in the log.
            System.Threading.Thread.Sleep(4000);

            Assert.Single(host.Log().Split('\n').Where(line => line.Contains(StringTable.Get(1795910809) + alerted + StringTable.Get(1795884631))));
            Assert.False(running[2].HasExited || running[3].HasExited);
            Assert.DoesNotContain("[" + below + "]", host.Log());
            Assert.DoesNotContain(StringTable.Get(1795884168), host.Log());
        }
    }

    [Fact]
    public void A_resource_monitor_error_is_logged_and_tried_again_after_a_pause()
    {
        using (Host host = new Host("sqlite"))
        {
            // A non-numeric interval makes the resource monitor fail.
            host.Sql("UPDATE settings SET value='x' WHERE name='resourceinterval'");
            host.Start(host.WriteConfig(new Dictionary<string, string>()));
            host.WaitForLog(StringTable.Get(1795884787));
            // Still one error after 5 seconds, so the retry waits longer than that.
            System.Threading.Thread.Sleep(5000);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(host.Log(), StringTable.Get(1795884787)));
        }
    }

    [Fact]
    public void Cpu_usage_is_the_share_of_the_processors_a_process_takes()
    {
        bool spin = true;
        // One busy thread keeps one processor loaded until spin is cleared.
        new System.Threading.Thread(() => { while (spin) { } }) { IsBackground = true }.Start();
        Process self = Process.GetCurrentProcess();
        try
        {
            // One loaded processor out of N gives about 100/N percent. The floor of 70/N allows
            // for sampling, so on 4 processors the range is 17.5 to 101.
            Assert.InRange(new Logger(Path.GetTempPath()).GetCpuUsage(ref self), 70.0 / Environment.ProcessorCount, 101);
        }
        finally
        {
            spin = false;
        }
    }

    [Fact]
    public void Daily_logs_older_than_two_days_go_into_the_archive()
    {
        using (Host host = new Host("sqlite"))
        {
            Directory.CreateDirectory(host.LogPath);
            // Five days old is past the two-day cut and gets archived; one day old is not.
            string old = "RENVENIXMon-" + DateTime.Now.AddDays(-5).ToString("yyyyMMdd") + ".log";
            string recent = "RENVENIXMon-" + DateTime.Now.AddDays(-1).ToString("yyyyMMdd") + ".log";
            File.WriteAllText(Path.Combine(host.LogPath, old), "an old line\n");
            File.WriteAllText(Path.Combine(host.LogPath, recent), "a recent line\n");
            host.Start(host.WriteConfig(new Dictionary<string, string>()));
            host.WaitFor(() => !File.Exists(Path.Combine(host.LogPath, old)), "old log not archived");

            Assert.True(File.Exists(Path.Combine(host.LogPath, recent)));
            // The archive entry keeps the log file's name.
            using (ZipArchive archive = ZipFile.OpenRead(Path.Combine(host.LogPath, StringTable.Get(1795884385))))
            using (StreamReader reader = new StreamReader(archive.GetEntry(old).Open()))
                Assert.Equal("an old line", reader.ReadToEnd().Trim());
        }
    }

    [Fact]
    public void Custom_command_15_stops_this_machines_running_servers_when_stoponshutdown_is_set()
    {
        using (Host host = new Host("sqlite"))
        {
            RENVENIXMon.Properties.Settings.Default.logconf = host.Dir;
            string running = host.AddServer();
            string stopped = host.AddServer();
            Process process = host.Run(running);
            ServiceHost service = new ServiceHost();
            // OnCustomCommand reads these private fields, not a config file, so they are set by
            // reflection; strSysID selects the machine whose servers are stopped.
            foreach (KeyValuePair<string, object> field in new Dictionary<string, object> { { "bStopOnShutdown", true }, { "strDBType", "sqlite" }, { "strDBConn", host.DbConf }, { "strLogPath", host.LogPath }, { "strSysID", "1" } })
                typeof(ServiceHost).GetField(field.Key, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, field.Value);
            // The log directory must exist before the command writes to it.
            Directory.CreateDirectory(host.LogPath);
            typeof(ServiceHost).GetMethod("OnCustomCommand", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { 15 });

            Assert.True(process.WaitForExit(15000));
            Assert.Equal(StringTable.Get(1795883666), host.Server(running, "pid"));
            // A row that was not running keeps pid 0.
            Assert.Equal("0", host.Server(stopped, "pid"));
            Assert.Contains(StringTable.Get(1795883597), host.Log());
        }
    }

    [Fact]
    public void Timer_resolution_is_logged_as_not_applying_on_linux()
    {
        using (Host host = new Host("sqlite"))
        {
            // On Linux the timer resolution setting only produces log lines, and the service still
            // ends with exit code 0.
            Process service = host.Start(host.WriteConfig(new Dictionary<string, string> { { "timerresolution", "true" } }));
            host.WaitForLog(StringTable.Get(1795883621));
            Assert.Contains(StringTable.Get(1795890840), host.Log());
            host.Terminate();
            Assert.Equal(0, service.ExitCode);
        }
    }
}
