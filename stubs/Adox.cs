// Stand-in for ADOX of the Access database engine, which runs only on Windows. Only the member that
// this project calls is here: Create makes the SQLite file that stands in for the .mdb.
using System.Data.OleDb;
using System.IO;
using Microsoft.Data.Sqlite;

namespace ADOX {
    /// <summary>Creates database files.</summary>
    public class Catalog {
        /// <summary>Creates an empty database at the file that "Data Source" names; fails when it exists.</summary>
        public void Create(string connectString) {
            string file = OleDbConnection.DataSource(connectString);
            if (File.Exists(file)) {
                throw new IOException("Database already exists: " + file);
            }
            using SqliteConnection connection = new SqliteConnection(OleDbConnection.SqliteConnectionString(connectString, SqliteOpenMode.ReadWriteCreate));
            connection.Open();
        }
    }
}
