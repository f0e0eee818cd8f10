using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.OleDb;

namespace ValriRen.Database {
    #region CLASS, OleDbWrapper
    /// <summary>
    /// Creates, writes to and deletes from a Microsoft Access database (.mdb) through the Jet
    /// OLE DB provider.
    /// </summary>
    public class OleDbWrapper {

        #region PROPERTIES
        private string _databaseFile = String.Empty;
        /// <summary>
        /// Gets or sets the fully qualified path to the .mdb that the calls work on
        /// </summary>
        public string DatabaseFile { get { return _databaseFile; } set { _databaseFile = value; } }
        #endregion

        #region METHODS
        /// <summary>
        /// Creates an empty Access database
        /// </summary>
        /// <param name="file">Fully qualified path of the .mdb to create</param>
        /// <returns>true when created; false when it fails, as when the file already exists or
        /// its folder is missing</returns>
        public bool CreateEmptyDatabaseFile(string file) {
            try {
                new ADOX.Catalog().Create(ConnectionString(file));
                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Creates a table in DatabaseFile
        /// </summary>
        /// <param name="table">The table's name</param>
        /// <param name="fields">The table's fields, in order</param>
        /// <returns>true when created, false when it fails</returns>
        public bool CreateTable(string table, List<DatabaseFieldParameters> fields) {
            try {
                List<string> columns = new List<string>();
                foreach (DatabaseFieldParameters field in fields) {
                    columns.Add("[" + field.Name + "] " + SqlType(field));
                }
                Execute("CREATE TABLE [" + table + "] (" + String.Join(", ", columns) + ")", new List<object>());
                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Adds one row; a failure throws
        /// </summary>
        /// <param name="table">The table's name</param>
        /// <param name="data">Field names and their values; a null value is stored as null</param>
        public void Add(string table, Hashtable data) {
            List<object> values = new List<object>();
            List<string> columns = Columns(data, "[{0}]", values);
            Execute("INSERT INTO [" + table + "] (" + String.Join(", ", columns) + ") VALUES ("
                + String.Join(", ", columns.ConvertAll(column => "?")) + ")", values);
        }

        /// <summary>
        /// Runs a delete statement as it is given
        /// </summary>
        public void Delete(string sql) {
            Execute(sql, new List<object>());
        }

        /// <summary>
        /// Deletes the rows whose fields all equal the values given
        /// </summary>
        /// <param name="table">The table's name</param>
        /// <param name="data">Field names and the values to match</param>
        public void Delete(string table, Hashtable data) {
            List<object> values = new List<object>();
            List<string> conditions = Columns(data, "[{0}] = ?", values);
            Execute("DELETE FROM [" + table + "] WHERE " + String.Join(" AND ", conditions), values);
        }

        /// <summary>
        /// Formats each field name of data, and adds its value to values in the same order
        /// </summary>
        private static List<string> Columns(Hashtable data, string format, List<object> values) {
            List<string> columns = new List<string>();
            foreach (DictionaryEntry entry in data) {
                columns.Add(String.Format(format, entry.Key));
                values.Add(entry.Value ?? DBNull.Value);
            }
            return columns;
        }

        /// <summary>
        /// Runs one statement on DatabaseFile, with values for its ? placeholders in order
        /// </summary>
        private void Execute(string sql, List<object> values) {
            using (OleDbConnection connection = new OleDbConnection(ConnectionString(DatabaseFile))) {
                connection.Open();
                OleDbCommand command = new OleDbCommand(sql, connection);
                for (int i = 0; i < values.Count; i++) {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                command.ExecuteNonQuery();
            }
        }

        private static string ConnectionString(string file) {
            return "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + file;
        }

        private static string SqlType(DatabaseFieldParameters field) {
            switch (field.FieldType) {
                case OleDbType.DBDate: return "DATETIME";
                case OleDbType.VarChar: return "VARCHAR(" + field.FieldLength + ")";
                case OleDbType.Double: return "DOUBLE";
                case OleDbType.Integer: return "INTEGER";
                default: throw new NotSupportedException("Field type " + field.FieldType + " is not supported");
            }
        }
        #endregion

        #region CLASS, DatabaseFieldParameters
        /// <summary>
        /// Describes one field of a table that CreateTable makes.
        /// </summary>
        public class DatabaseFieldParameters {
            private string _Name = String.Empty;
            private int _FieldLength = 0;
            private OleDbType _FieldType;

            public DatabaseFieldParameters() {
            }
            public DatabaseFieldParameters(string name, OleDbType type) {
                _Name = name;
                _FieldType = type;
            }

            public string Name { get { return _Name; } set { _Name = value; } }
            public int FieldLength { get { return _FieldLength; } set { _FieldLength = value; } }
            public OleDbType FieldType { get { return _FieldType; } set { _FieldType = value; } }
        }
        #endregion
    }
    #endregion
}
