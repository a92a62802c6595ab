using System;
using System.Text;
using RENVENIXMon.Properties;
using Xunit;

// The rules the database layer rests on, on both database types.
public class DatabaseTests
{
    [Theory]
    [InlineData("sqlite")]
    [InlineData("mysql")]
    public void Rows_come_back_flattened_row_after_row(string dbType)
    {
        using (Host host = new Host(dbType))
        {
            DatabaseConnector db = host.Connect();
            // Two rows of two columns come back as four cells. The schema ships these two settings
            // with these values.
            string[] rows = (string[])db.CustomQueryMulti("SELECT name, value FROM settings WHERE name IN ('timeout', 'maxqueryfailures') ORDER BY name");
            Assert.Equal(new[] { "maxqueryfailures", "3", "timeout", "112" }, rows);
            // No rows give an empty array, not null.
            Assert.Empty(db.CustomQueryMulti("SELECT name FROM settings WHERE name='none'"));
            db.Disconnect();
        }
    }

    [Theory]
    [InlineData("sqlite")]
    [InlineData("mysql")]
    public void UpdateMultiData_keeps_quotes_and_backslashes(string dbType)
    {
        using (Host host = new Host(dbType))
        {
            DatabaseConnector db = host.Connect();
            db.InsertData("servers", new[] { "name" }, new[] { "plain" });
            string id = (string)db.CustomQuery("SELECT MAX(id) FROM servers");
            // The quote and backslashes are escaped differently by each database, so both must
            // come back as written.
            db.UpdateMultiData("servers", new[] { "name", "startmessage" }, new[] { "it's", "C:\\games\\'x'" }, "id", id);
            Assert.Equal("it's", db.GetDataBasic("servers", "name", "id", id));
            Assert.Equal("C:\\games\\'x'", db.GetDataBasic("servers", "startmessage", "id", id));
            // A WHERE value holding a quote must still match its row.
            db.UpdateMultiData("servers", new[] { "startmessage" }, new[] { "found by name" }, "name", "it's");
            Assert.Equal("found by name", db.GetDataBasic("servers", "startmessage", "id", id));
            db.Disconnect();
        }
    }

    [Fact]
    public void A_failover_database_that_refuses_too_fails_the_connect_and_leaves_the_first_to_be_tried_again()
    {
        // Nothing is expected to listen on ports 1 and 2, so the main and failover connections
        // both fail.
        Settings.Default.dbconf2 = "Server=127.0.0.1;Port=2;User ID=renvenix;Password=renvenix";
        try
        {
            Exception refused = Record.Exception(() => new DatabaseConnector("mysql", "Server=127.0.0.1;Port=1;User ID=renvenix;Password=renvenix"));
            Assert.Contains("Unable to connect", refused.Message);
            // Stays false, so the next connect starts with the main database again.
            Assert.False(Settings.Default.failoverdb);
        }
        finally
        {
            // Cleared so that later tests never fail over.
            Settings.Default.dbconf2 = string.Empty;
        }
    }

    [Theory]
    [InlineData("sqlite")]
    [InlineData("mysql")]
    public void Blobs_go_in_and_come_out_unchanged(string dbType)
    {
        using (Host host = new Host(dbType))
        {
            DatabaseConnector db = host.Connect();
            // 70000 bytes is more than the 65535 a MySQL BLOB holds, so this also checks the
            // column type. The fixed seed gives the same bytes on every run.
            byte[] data = new byte[70000];
            new System.Random(7).NextBytes(data);
            new JobDispatcher(1).DownloadFile(ref db, 1, "remote", "local", "name", data);
            string id = (string)db.CustomQuery("SELECT MAX(id) FROM transfers");
            Assert.Equal(data, db.GetBinaryData("transfers", "data4", "id", id, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, false));
            // data1 holds the remote path as UTF-8.
            Assert.Equal("remote", Encoding.UTF8.GetString(db.GetBinaryData("transfers", "data1", "id", id, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, false)));

            db.UpdateBinaryData("transfers", "data4", new byte[] { 0, 1, 2 }, "id", id);
            Assert.Equal(new byte[] { 0, 1, 2 }, db.GetBinaryData("transfers", "data4", "id", id, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, false));
            db.Disconnect();
        }
    }

    [Theory]
    [InlineData("sqlite")]
    [InlineData("mysql")]
    public void Reconnect_opens_a_closed_connection(string dbType)
    {
        using (Host host = new Host(dbType))
        {
            DatabaseConnector db = host.Connect();
            db.Disconnect();
            Assert.False(db.IsConnected());
            db.Reconnect();
            Assert.True(db.IsConnected());
            Assert.Equal("112", db.GetDataBasic("settings", "value", "name", "timeout"));
            db.Disconnect();
        }
    }
}
