using System;
using MashToolsSharp;
using RENVENIXMon.Properties;
using Convert = System.Convert;

/// <summary>
/// Fronts one of two backends picked by a type string. Only the matching connection field is ever
/// set, and every member dispatches on databaseType, so changing that public field after
/// construction reaches a null connection.
/// </summary>
public sealed class DatabaseConnector {
    private mysqlClass mysqlConnection;
    private sqlite sqliteConnection;
    public string connectionString;
    public string databaseType = string.Empty;

    /// <summary>
    /// The type is lowercased once here. A type that matches neither table entry throws, so a
    /// constructed instance always holds one backend object.
    /// </summary>
    public DatabaseConnector(string type, string connection) {
        this.connectionString = connection;
        this.databaseType = type.ToLower();
        string selectedType = this.databaseType;
        if (selectedType == StringTable.Get(1795884479)) {
            connection.ToString();
            this.ConnectMySql();
        } else if (selectedType == StringTable.Get(1795944672)) {
            this.sqliteConnection = new sqlite(connection);
        } else {
            throw new Exception(StringTable.Get(1795944693));
        }
    }

    private void ConnectMySql() {
        // Failover state lives in Settings.Default. While the flag is set and its expiry lies
        // ahead, dbconf2 replaces the string passed in. Once the expiry has passed, the flag and
        // time are cleared and the primary is tried again. Nothing here saves the settings.
        if (!string.IsNullOrEmpty(Settings.Default.dbconf2) && Settings.Default.failoverdb) {
            // The expiry is written with DateTime.ToString below and parsed back here, both under
            // the current culture, so both must run under the same culture.
            if (DateTime.Now > Convert.ToDateTime(Settings.Default.failoverdbtime)) {
                Settings.Default.failoverdb = false;
                Settings.Default.failoverdbtime = string.Empty;
            } else {
                this.connectionString = Settings.Default.dbconf2;
            }
        }
        this.AppendConnectionOptions();
        try {
            this.mysqlConnection = new mysqlClass(this.connectionString);
            // A probe answer other than the expected value becomes an exception, so it takes the
            // same failover path as a refused connection.
            if (this.mysqlConnection.custom_query(StringTable.Get(1795944667)) != StringTable.Get(1795915097)) {
                throw new Exception(StringTable.Get(1795945275));
            }
        } catch (Exception exception) {
            // Failover happens once per window. With the flag already set, or with no secondary
            // configured, the error goes to the caller.
            if (!string.IsNullOrEmpty(Settings.Default.dbconf2) && !Settings.Default.failoverdb) {
                Settings.Default.failoverdb = true;
                // For example, a failure at 10:00 keeps the secondary in use until 10:20, and the
                // first connect after that goes back to the primary.
                Settings.Default.failoverdbtime = DateTime.Now.AddMinutes(20d).ToString();
                this.connectionString = Settings.Default.dbconf2;
                // The string was just replaced, so the options must be appended again.
                this.AppendConnectionOptions();
                try {
                    this.mysqlConnection = new mysqlClass(this.connectionString);
                } catch {
                    // Clearing the flag lets a later call attempt failover again. On the secondary
                    // only construction is tried; the probe query is not repeated.
                    Settings.Default.failoverdb = false;
                    throw;
                }
                // This is logged only once the secondary connection exists, and it carries the
                // primary's error message.
                Logger logger = new Logger(string.Empty);
                logger.WriteEntry(StringTable.Get(1795945319) + exception.Message, string.Empty, string.Empty);
            } else {
                throw;
            }
        }
        // Runs on whichever connection ended up open.
        this.mysqlConnection.custom_query(StringTable.Get(1795945382));
    }

    /// <summary>
    /// Each option is appended only when absent, so repeated connects never duplicate it. The first
    /// check is case-sensitive. The second looks in the lowercased string and appends a different
    /// entry than the one it searches for.
    /// </summary>
    private void AppendConnectionOptions() {
        if (!this.connectionString.Contains(StringTable.Get(1795945471)))
            this.connectionString += StringTable.Get(1795945471);
        if (!this.connectionString.ToLower().Contains(StringTable.Get(1795945430))) {
            this.connectionString += StringTable.Get(1795945432);
        }
    }

    public int InsertBlob(string query, byte[] blob1, byte[] blob2, byte[] blob3, byte[] blob4) {
        string selectedType = this.databaseType;
        if (selectedType == StringTable.Get(1795884479)) {
            return this.mysqlConnection.custom_insert_blob(query, blob1, blob2, blob3, blob4);
        }
        if (selectedType == StringTable.Get(1795944672)) {
            return this.sqliteConnection.custom_insert_blob(query, blob1, blob2, blob3, blob4);
        }
        throw new Exception(StringTable.Get(1795944693));
    }

    public object CheckStrings(string value) {
        string selectedType = this.databaseType;
        if (selectedType == StringTable.Get(1795884479)) {
            return this.mysqlConnection.check_strings(value);
        }
        if (selectedType == StringTable.Get(1795944672)) {
            return this.sqliteConnection.check_strings(value);
        }
        throw new Exception(StringTable.Get(1795945009));
    }

    public byte[] GetBinaryData(object table, object column, object whereColumn, object whereValue, object whereColumn2, object whereValue2, object whereColumn3, object whereValue3, object option, bool flag) {
        string selectedType = this.databaseType;
        if (selectedType == StringTable.Get(1795884479)) {
            return this.mysqlConnection.get_binarydata(table, column, whereColumn, whereValue, whereColumn2, whereValue2, whereColumn3, whereValue3, option, flag);
        }
        if (selectedType == StringTable.Get(1795944672)) {
            return this.sqliteConnection.get_binarydata(table, column, whereColumn, whereValue, whereColumn2, whereValue2, whereColumn3, whereValue3, option, flag);
        }
        throw new Exception(StringTable.Get(1795945009));
    }

    public void UpdateBinaryData(object table, object column, byte[] data, object whereColumn, object whereValue) {
        this.UpdateBinaryDataFull(table, column, data, whereColumn, whereValue, string.Empty, string.Empty);
    }

    public void UpdateBinaryDataFull(object table, object column, byte[] data, object whereColumn, object whereValue, object whereColumn2, object whereValue2) {
        string selectedType = this.databaseType;
        if (selectedType == StringTable.Get(1795884479)) {
            this.mysqlConnection.update_binarydata(table, column, data, whereColumn, whereValue, whereColumn2, whereValue2);
            return;
        }
        if (selectedType == StringTable.Get(1795944672)) {
            this.sqliteConnection.update_binarydata(table, column, data, whereColumn, whereValue, whereColumn2, whereValue2);
            return;
        }
        throw new Exception(StringTable.Get(1795945009));
    }

    public string[] GetMultiData(string table, string column, string whereColumn, string whereValue, string whereColumn2, string whereValue2, string option, bool flag, int count) {
        // Unlike most dispatchers, an unknown type yields an empty array here instead of an
        // exception.
        string[] result = new string[0];
        string selectedType = this.databaseType;
        if (selectedType == StringTable.Get(1795884479)) {
            result = this.mysqlConnection.get_multidata(table, column, whereColumn, whereValue, whereColumn2, whereValue2, option, flag, count);
        } else if (selectedType == StringTable.Get(1795944672)) {
            result = this.sqliteConnection.get_multidata(table, column, whereColumn, whereValue, whereColumn2, whereValue2, option, flag, count);
        }
        return result;
    }

    public string[] GetMultiDataBasic(string table, string column, string whereColumn, string whereValue) {
        return this.GetMultiData(table, column, whereColumn, whereValue, string.Empty, string.Empty, string.Empty, false, 0);
    }

    public string GetData(string table, string column, string whereColumn, string whereValue, string whereColumn2, string whereValue2, string whereColumn3, string whereValue3, string option, bool flag) {
        // An unknown type returns an empty string. Convert.ToString also turns a null backend
        // result into an empty string.
        object result = string.Empty;
        string selectedType = this.databaseType;
        if (selectedType == StringTable.Get(1795884479)) {
            result = this.mysqlConnection.get_data(table, column, whereColumn, whereValue, whereColumn2, whereValue2, whereColumn3, whereValue3, option, flag);
        } else if (selectedType == StringTable.Get(1795944672)) {
            result = this.sqliteConnection.get_data(table, column, whereColumn, whereValue, whereColumn2, whereValue2, whereColumn3, whereValue3, option, flag);
        }
        return Convert.ToString(result);
    }

    public string GetDataBasic(string table, string column, string whereColumn, string whereValue) {
        return this.GetData(table, column, whereColumn, whereValue, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, false);
    }

    /// <summary>
    /// Does nothing, with no error, when the type matches neither backend.
    /// </summary>
    public void UpdateData(string table, string column, string value, string whereColumn, string whereValue, string whereColumn2, string whereValue2) {
        string selectedType = this.databaseType;
        if (selectedType == StringTable.Get(1795884479)) {
            this.mysqlConnection.update_data(table, column, value, whereColumn, whereValue, whereColumn2, whereValue2);
        } else if (selectedType == StringTable.Get(1795944672)) {
            this.sqliteConnection.update_data(table, column, value, whereColumn, whereValue, whereColumn2, whereValue2);
        }
    }

    /// <summary>
    /// Builds one update statement from parallel arrays, with values[i] written to columns[i].
    /// Values must be at least as long as columns, and at least one column is expected. Each value
    /// and the where value pass through CheckStrings first.
    /// </summary>
    public void UpdateMultiData(string table, string[] columns, string[] values, string whereColumn, string whereValue) {
        string query = StringTable.Get(1795944976) + table + StringTable.Get(1795945058);
        for (int index = 0; index < columns.Length; index++) {
            query = query + columns[index] + StringTable.Get(1795945078) + this.CheckStrings(values[index])?.ToString() + StringTable.Get(1795945085);
        }
        // Drops the last two characters, which assumes the entry appended after each pair is two
        // characters long.
        query = query.Substring(0, query.Length - 2);
        query = query + StringTable.Get(1795945027) + whereColumn + StringTable.Get(1795945045) + "'" + this.CheckStrings(whereValue) + "'";
        this.CustomQuery(query);
    }

    public void UpdateDataDefault(string table, string column, string value, string whereColumn, string whereValue) {
        this.UpdateData(table, column, value, whereColumn, whereValue, string.Empty, string.Empty);
    }

    public object CustomQuery(string query) {
        string selectedType = this.databaseType;
        if (selectedType == StringTable.Get(1795884479)) {
            return this.mysqlConnection.custom_query(query);
        }
        if (selectedType == StringTable.Get(1795944672)) {
            return this.sqliteConnection.custom_query(query);
        }
        throw new Exception(StringTable.Get(1795945009));
    }

    public object[] CustomQueryMulti(string query) {
        string selectedType = this.databaseType;
        if (selectedType == StringTable.Get(1795884479)) {
            object[] rows = this.mysqlConnection.customqry_multi(query);
            return rows;
        }
        if (selectedType == StringTable.Get(1795944672)) {
            object[] rows = this.sqliteConnection.customqry_multi(query);
            return rows;
        }
        throw new Exception(StringTable.Get(1795945009));
    }

    public void InsertData(string table, string[] columns, string[] values) {
        string selectedType = this.databaseType;
        if (selectedType == StringTable.Get(1795884479)) {
            this.mysqlConnection.insert_data(table, columns, values);
            return;
        }
        if (selectedType == StringTable.Get(1795944672)) {
            this.sqliteConnection.insert_data(table, columns, values);
            return;
        }
        throw new Exception(StringTable.Get(1795945009));
    }

    public void InsertSingleData(string table, string column, string value) {
        string[] columns = new string[1];
        string[] values = new string[1];
        values[0] = value;
        columns[0] = column;
        string selectedType = this.databaseType;
        if (selectedType == StringTable.Get(1795884479)) {
            this.mysqlConnection.insert_data(table, columns, values);
            return;
        }
        if (selectedType == StringTable.Get(1795944672)) {
            this.sqliteConnection.insert_data(table, columns, values);
            return;
        }
        throw new Exception(StringTable.Get(1795945009));
    }

    public object DeleteDataBasic(string table, string whereColumn, string whereValue) {
        return this.DeleteData(table, whereColumn, whereValue, string.Empty, string.Empty);
    }

    public object DeleteData(string table, string whereColumn, string whereValue, string whereColumn2, string whereValue2) {
        string selectedType = this.databaseType;
        if (selectedType == StringTable.Get(1795884479)) {
            return this.mysqlConnection.del_data(table, whereColumn, whereValue, whereColumn2, whereValue2);
        }
        if (selectedType == StringTable.Get(1795944672)) {
            return this.sqliteConnection.del_data(table, whereColumn, whereValue, whereColumn2, whereValue2);
        }
        throw new Exception(StringTable.Get(1795945009));
    }

    public void Disconnect() {
        string selectedType = this.databaseType;
        if (selectedType == StringTable.Get(1795884479)) {
            this.mysqlConnection.disconnect();
        } else if (selectedType == StringTable.Get(1795944672)) {
            this.sqliteConnection.disconnect();
        }
    }

    public void Reconnect() {
        string selectedType = this.databaseType;
        if (selectedType == StringTable.Get(1795884479)) {
            // Reconnects through ConnectMySql only when the link is down, so the failover and
            // expiry rules apply here too.
            if (!this.mysqlConnection.isconnected()) {
                this.ConnectMySql();
            }
        } else if (selectedType == StringTable.Get(1795944672)) {
            this.sqliteConnection.reconnect();
        } else {
            throw new Exception(StringTable.Get(1795945009));
        }
    }

    public bool IsConnected() {
        string selectedType = this.databaseType;
        if (selectedType == StringTable.Get(1795884479)) {
            return this.mysqlConnection.isconnected();
        }
        if (selectedType == StringTable.Get(1795944672)) {
            return this.sqliteConnection.isconnected();
        }
        throw new Exception(StringTable.Get(1795945009));
    }
}
