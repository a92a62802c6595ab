// Stand-in for MashToolsSharp.mysqlClass: MariaDB/MySQL over MySqlConnector (see SqlClient.cs).
using System.Data.Common;
using MySqlConnector;

namespace MashToolsSharp
{
    public class mysqlClass : SqlClient
    {
        private readonly string connectionString;

        public mysqlClass(string connectionString)
        {
            // flag columns are read as the digits the callers compare with, not as booleans
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder(connectionString);
            builder.TreatTinyAsBoolean = false;
            this.connectionString = builder.ConnectionString;
            connection = Open();
        }

        protected override DbConnection Open()
        {
            MySqlConnection opened = new MySqlConnection(connectionString);
            opened.Open();
            return opened;
        }

        public override object check_strings(string value)
        {
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "''");
        }
    }
}
