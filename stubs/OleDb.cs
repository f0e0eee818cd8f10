// Stand-in for the Jet OLE DB provider of the Access database engine, which runs only on Windows.
// Only the members that this project calls are here. The file that "Data Source" names is a SQLite
// file standing in for the .mdb; Microsoft.Data.Sqlite does the storage.
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb {
    /// <summary>The field types used here, with the provider's numbers.</summary>
    public enum OleDbType { Integer = 3, Double = 5, DBDate = 133, VarChar = 200 }

    /// <summary>A connection to the database file that "Data Source" names.</summary>
    public class OleDbConnection : IDisposable {
        internal readonly SqliteConnection Sqlite;

        public OleDbConnection(string connectionString) {
            // ReadWrite, not ReadWriteCreate: opening a missing file fails, as it does with Jet.
            Sqlite = new SqliteConnection(SqliteConnectionString(connectionString, SqliteOpenMode.ReadWrite));
        }

        public void Open() { Sqlite.Open(); }

        public void Dispose() { Sqlite.Dispose(); }

        internal static string DataSource(string connectionString) {
            return (string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"];
        }

        internal static string SqliteConnectionString(string connectionString, SqliteOpenMode mode) {
            return new SqliteConnectionStringBuilder { DataSource = DataSource(connectionString), Mode = mode }.ToString();
        }
    }

    /// <summary>The values for a command's ? placeholders, bound in the order they were added.</summary>
    public class OleDbParameterCollection {
        internal readonly List<object> Values = new List<object>();

        /// <summary>Adds a value; as with Jet, the name plays no part in binding.</summary>
        public void AddWithValue(string parameterName, object value) { Values.Add(value); }
    }

    /// <summary>One SQL statement in Jet's dialect, run on an open connection.</summary>
    public class OleDbCommand {
        private readonly string _sql;
        private readonly OleDbConnection _connection;

        public OleDbCommand(string sql, OleDbConnection connection) {
            _sql = sql;
            _connection = connection;
        }

        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        public int ExecuteNonQuery() {
            using SqliteCommand command = _connection.Sqlite.CreateCommand();
            // Jet's "DELETE * FROM" is SQLite's "DELETE FROM"; each ? becomes a numbered parameter.
            string[] parts = _sql.Replace("DELETE * FROM", "DELETE FROM", StringComparison.OrdinalIgnoreCase).Split('?');
            StringBuilder text = new StringBuilder(parts[0]);
            for (int i = 1; i < parts.Length; i++) {
                text.Append("@p").Append(i).Append(parts[i]);
                command.Parameters.AddWithValue("@p" + i, Parameters.Values[i - 1]);
            }
            command.CommandText = text.ToString();
            return command.ExecuteNonQuery();
        }
    }
}
