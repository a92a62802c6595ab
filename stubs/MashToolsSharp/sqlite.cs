// Stand-in for MashToolsSharp.sqlite: one SQLite file over Mono.Data.Sqlite (see SqlClient.cs).
using System.Data.Common;
using Mono.Data.Sqlite;

namespace MashToolsSharp
{
    public class sqlite : SqlClient
    {
        private readonly string connectionString;

        public sqlite(string connectionString)
        {
            this.connectionString = connectionString;
            connection = Open();
        }

        protected override DbConnection Open()
        {
            SqliteConnection opened = new SqliteConnection(connectionString);
            opened.Open();
            // the service's threads share the file: wait for a lock instead of failing at once
            using (SqliteCommand command = new SqliteCommand("PRAGMA busy_timeout=30000", opened))
                command.ExecuteNonQuery();
            return opened;
        }

        public override object check_strings(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
