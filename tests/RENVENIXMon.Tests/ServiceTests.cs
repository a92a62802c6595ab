using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

// The service as users run it: mono-service with a config file and a database.
public class ServiceTests
{
    private static readonly Dictionary<string, string> plain = new Dictionary<string, string>();

    [Theory]
    [InlineData("sqlite")]
    [InlineData("mysql")]
    public void Start_waits_for_the_timeout_setting_then_registers_the_machine(string dbType)
    {
        using (Host host = new Host(dbType))
        {
            // With timeout at 100 the service must log the line awaited below but not yet the
            // start line. Only the change to 112 lets the start go on.
            host.Sql("UPDATE settings SET value='100' WHERE name='timeout'");
            host.Start(host.WriteConfig(plain));
            host.WaitForLog(StringTable.Get(1795890272));
            Assert.DoesNotContain(StringTable.Get(1795883621), host.Log());

            host.Sql("UPDATE settings SET value='112' WHERE name='timeout'");
            host.WaitForLog(StringTable.Get(1795883621), 90);
            Assert.Equal(host.LogPath, host.Value("SELECT logpath FROM machines WHERE id=1"));
            Assert.Equal(StringTable.Get(1795892830), host.Value("SELECT machineinfo FROM machines WHERE id=1"));
            Assert.Equal(StringTable.Get(1795889611), host.Value("SELECT version FROM machines WHERE id=1"));
            Assert.NotEqual(string.Empty, host.Value("SELECT timezone FROM machines WHERE id=1"));
            // Exactly one logs row with the start message, so a repeated start line fails here.
            Assert.Equal("1", host.Value("SELECT COUNT(*) FROM logs WHERE message='" + StringTable.Get(1795883621) + "'"));
            // Gives the running service three seconds after the start to throw before the log is
            // scanned for exceptions.
            System.Threading.Thread.Sleep(3000);
            Assert.DoesNotContain("Exception", host.Log());
        }
    }

    [Fact]
    public void Start_fails_over_to_the_second_database_when_the_first_refuses()
    {
        using (Host host = new Host("mysql"))
        {
            host.Start(host.WriteConfig(new Dictionary<string, string>
            {
                { "dbconf", host.DbConf.Replace("Port=3306", "Port=1") }, { "dbconf2", host.DbConf }
            }));
            host.WaitForLog(StringTable.Get(1795883621));
            Assert.Contains(StringTable.Get(1795945319), host.Log());
            Assert.Equal(host.LogPath, host.Value("SELECT logpath FROM machines WHERE id=1"));
        }
    }

    [Fact]
    public void Without_a_valid_apiport_or_a_machine_row_the_relay_stays_off_and_the_start_goes_on()
    {
        using (Host host = new Host("sqlite"))
        {
            // The apiport "x" is not a number, so the relay stays off, apitoken stays empty and
            // the start still completes.
            host.Start(host.WriteConfig(new Dictionary<string, string> { { "api", "true" }, { "apiport", "x" } }));
            host.WaitForLog(StringTable.Get(1795883621));
            Assert.Contains(StringTable.Get(1795883302), host.Log());
            Assert.Equal(string.Empty, host.Value("SELECT apitoken FROM machines WHERE id=1"));

            // Second run as machine 2, with a random TCP port in 19900..19998 (Next(99) gives
            // 0..98) and a valid apiport.
            host.Start(host.WriteConfig(new Dictionary<string, string> { { "sysid", "2" }, { "tcp", "true" }, { "tcpport", (19900 + new System.Random().Next(99)).ToString() }, { "api", "true" }, { "apiport", "2121" } }));
            host.WaitForLog(StringTable.Get(1795883450));
        }
    }

    [Fact]
    public void Sigterm_stops_the_service_and_logs_the_stop()
    {
        using (Host host = new Host("sqlite"))
        {
            host.Start(host.WriteConfig(new Dictionary<string, string> { { "synctimeout", "10" } }));
            host.WaitForLog(StringTable.Get(1795883621));
            host.Terminate();
            // The synctimeout of 10 must appear in the log as 600000 ms, that is 10 × 60000.
            Assert.Contains(StringTable.Get(1795890522) + "600000 ms", host.Log());
            Assert.DoesNotContain("Thread was being aborted", host.Log());
            Assert.Contains(StringTable.Get(1795883752), host.Log());
            Assert.Equal("1", host.Value("SELECT COUNT(*) FROM logs WHERE message='" + StringTable.Get(1795883752) + "'"));
        }
    }

    [Fact]
    public void A_missing_config_file_ends_the_start_with_its_error()
    {
        using (Host host = new Host("sqlite"))
        {
            Process service = host.Start(System.IO.Path.Combine(host.Dir, "missing.conf"));
            // Without a config file the process must exit within 30 s with code 1. Its error goes
            // to the process output, not to the log.
            Assert.True(service.WaitForExit(30000));
            Assert.Equal(1, service.ExitCode);
            Assert.Contains(StringTable.Get(1795889280), host.Output.ToString());
        }
    }
}
