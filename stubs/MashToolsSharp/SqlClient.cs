// Stand-in for the MashToolsSharp database helpers (not served by any registry): the members
// DatabaseConnector calls, over ADO.NET. Query rows come back flattened into one string[]:
// the columns of row 1, then those of row 2, and so on.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace MashToolsSharp
{
    public abstract class SqlClient
    {
        protected DbConnection connection;

        protected abstract DbConnection Open();

        public abstract object check_strings(string value);

        public bool isconnected()
        {
            return connection != null && connection.State == ConnectionState.Open;
        }

        public void disconnect()
        {
            if (connection != null)
                connection.Close();
        }

        public void reconnect()
        {
            if (!isconnected())
                connection = Open();
        }

        private DbCommand Command(string sql, params object[] values)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + i;
                parameter.Value = values[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        private static string Text(object value)
        {
            return value == null || value is DBNull ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // " WHERE a=@pN AND b=@pN+1" for every pair whose column is given; the values join the parameters.
        private static string Where(List<object> values, params object[] pairs)
        {
            string where = string.Empty;
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                if (string.IsNullOrEmpty(Text(pairs[i])))
                    continue;
                where += (where.Length == 0 ? " WHERE " : " AND ") + Text(pairs[i]) + "=@p" + values.Count;
                values.Add(Text(pairs[i + 1]));
            }
            return where;
        }

        private static string Select(object table, object column, bool distinct, List<object> values, object option, params object[] pairs)
        {
            string sql = "SELECT " + (distinct ? "DISTINCT " : string.Empty) + Text(column) + " FROM " + Text(table) + Where(values, pairs);
            return Text(option).Length > 0 ? sql + " " + Text(option) : sql;
        }

        public string custom_query(string query)
        {
            using (DbCommand command = Command(query))
            using (DbDataReader reader = command.ExecuteReader())
            {
                if (reader.FieldCount == 0)
                    return reader.RecordsAffected.ToString();
                return reader.Read() ? Text(reader.GetValue(0)) : string.Empty;
            }
        }

        public object[] customqry_multi(string query)
        {
            List<string> cells = new List<string>();
            using (DbCommand command = Command(query))
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                    for (int i = 0; i < reader.FieldCount; i++)
                        cells.Add(Text(reader.GetValue(i)));
            }
            return cells.ToArray();
        }

        public object get_data(object table, object column, object whereColumn, object whereValue, object whereColumn2, object whereValue2, object whereColumn3, object whereValue3, object option, bool distinct)
        {
            List<object> values = new List<object>();
            string sql = Select(table, column, distinct, values, option, whereColumn, whereValue, whereColumn2, whereValue2, whereColumn3, whereValue3);
            using (DbCommand command = Command(sql, values.ToArray()))
            using (DbDataReader reader = command.ExecuteReader())
                return reader.Read() ? Text(reader.GetValue(0)) : string.Empty;
        }

        public string[] get_multidata(string table, string column, string whereColumn, string whereValue, string whereColumn2, string whereValue2, string option, bool distinct, int count)
        {
            List<object> values = new List<object>();
            string sql = Select(table, column, distinct, values, option, whereColumn, whereValue, whereColumn2, whereValue2);
            if (count > 0)
                sql += " LIMIT " + count;
            List<string> result = new List<string>();
            using (DbCommand command = Command(sql, values.ToArray()))
            using (DbDataReader reader = command.ExecuteReader())
                while (reader.Read())
                    result.Add(Text(reader.GetValue(0)));
            return result.ToArray();
        }

        public byte[] get_binarydata(object table, object column, object whereColumn, object whereValue, object whereColumn2, object whereValue2, object whereColumn3, object whereValue3, object option, bool distinct)
        {
            List<object> values = new List<object>();
            string sql = Select(table, column, distinct, values, option, whereColumn, whereValue, whereColumn2, whereValue2, whereColumn3, whereValue3);
            using (DbCommand command = Command(sql, values.ToArray()))
            {
                object value = command.ExecuteScalar();
                return value as byte[] ?? new byte[0];
            }
        }

        public void update_data(string table, string column, string value, string whereColumn, string whereValue, string whereColumn2, string whereValue2)
        {
            List<object> values = new List<object> { value };
            string sql = "UPDATE " + table + " SET " + column + "=@p0" + Where(values, whereColumn, whereValue, whereColumn2, whereValue2);
            using (DbCommand command = Command(sql, values.ToArray()))
                command.ExecuteNonQuery();
        }

        public void update_binarydata(object table, object column, byte[] data, object whereColumn, object whereValue, object whereColumn2, object whereValue2)
        {
            List<object> values = new List<object> { data };
            string sql = "UPDATE " + Text(table) + " SET " + Text(column) + "=@p0" + Where(values, whereColumn, whereValue, whereColumn2, whereValue2);
            using (DbCommand command = Command(sql, values.ToArray()))
                command.ExecuteNonQuery();
        }

        public void insert_data(string table, string[] columns, string[] values)
        {
            string[] names = new string[columns.Length];
            for (int i = 0; i < names.Length; i++)
                names[i] = "@p" + i;
            string sql = "INSERT INTO " + table + " (" + string.Join(", ", columns) + ") VALUES (" + string.Join(", ", names) + ")";
            using (DbCommand command = Command(sql, values))
                command.ExecuteNonQuery();
        }

        public object del_data(string table, string whereColumn, string whereValue, string whereColumn2, string whereValue2)
        {
            List<object> values = new List<object>();
            string sql = "DELETE FROM " + table + Where(values, whereColumn, whereValue, whereColumn2, whereValue2);
            using (DbCommand command = Command(sql, values.ToArray()))
                return command.ExecuteNonQuery();
        }

        // The query names its blobs @blob1 to @blob4; a missing blob is stored as NULL.
        public int custom_insert_blob(string query, byte[] blob1, byte[] blob2, byte[] blob3, byte[] blob4)
        {
            using (DbCommand command = Command(query))
            {
                byte[][] blobs = { blob1, blob2, blob3, blob4 };
                for (int i = 0; i < blobs.Length; i++)
                {
                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = "@blob" + (i + 1);
                    parameter.DbType = DbType.Binary;
                    parameter.Value = (object)blobs[i] ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }
                return command.ExecuteNonQuery();
            }
        }
    }
}
