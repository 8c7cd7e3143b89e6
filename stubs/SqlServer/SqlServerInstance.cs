// Stand-in for SQL Server, which no machine here runs. The folder that the setting
// SQLSERVER_STANDIN_DIR names stands for this machine's SQL Server installation, and each of its
// subfolders for an installed instance. A database is a SQLite file; an instance's catalog of its
// databases and their files is its master.mdf, a SQLite file too. File names are kept in the
// server's own form (joined with '\', as a Windows server joins them) and made native to open.
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace System.Data.SqlClient
{
    internal sealed class SqlServerInstance
    {
        internal const string Setting = "SQLSERVER_STANDIN_DIR";

        private static readonly List<WeakReference<SqlConnection>> Sessions = new List<WeakReference<SqlConnection>>();

        internal readonly string Folder;

        private SqlServerInstance(string folder)
        {
            Folder = folder;
        }

        /// <summary>
        /// The instance that a data source like NAME\INSTANCE[,port] names. It answers when NAME is
        /// this machine and INSTANCE is installed; anything else fails, as a server that does not
        /// answer fails. Without an instance, NAME is the default instance, MSSQLSERVER.
        /// </summary>
        internal static SqlServerInstance Find(string dataSource)
        {
            string server = dataSource.Split(',')[0].Trim();
            int slash = server.IndexOf('\\');
            string machine = slash < 0 ? server : server.Substring(0, slash);
            string instance = slash < 0 ? "MSSQLSERVER" : server.Substring(slash + 1);
            string folder = new[] { Environment.MachineName, "localhost", "127.0.0.1", ".", "(local)" }.Contains(machine, StringComparer.OrdinalIgnoreCase)
                ? Installed().FirstOrDefault(f => Path.GetFileName(f).Equals(instance, StringComparison.OrdinalIgnoreCase)) : null;
            if (folder == null)
                throw new InvalidOperationException("A network-related or instance-specific error occurred while establishing a connection "
                    + "to SQL Server. The server was not found or was not accessible. (" + dataSource + ")");
            return new SqlServerInstance(folder);
        }

        /// <summary>The folders of the installed instances; none when the setting names no folder.</summary>
        internal static IEnumerable<string> Installed()
        {
            string root = Environment.GetEnvironmentVariable(Setting);
            return string.IsNullOrEmpty(root) || !Directory.Exists(root) ? new string[0] : Directory.GetDirectories(root);
        }

        internal static string Native(string file)
        {
            return file.Replace('\\', '/');
        }

        /// <summary>An existing SQLite file, opened.</summary>
        internal static SQLiteConnection OpenFile(string file)
        {
            SQLiteConnection connection = new SQLiteConnection("Data Source=" + Native(file) + ";FailIfMissing=True");
            connection.Open();
            return connection;
        }

        internal static void Execute(SQLiteConnection connection, string sql, params object[] values)
        {
            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>The catalog's file, made on first use.</summary>
        internal string Master()
        {
            OpenCatalog().Dispose();
            return MasterFile;
        }

        private string MasterFile => Folder + "\\master.mdf";

        private SQLiteConnection OpenCatalog()
        {
            SQLiteConnection connection = new SQLiteConnection("Data Source=" + Native(MasterFile));
            connection.Open();
            Execute(connection, "CREATE TABLE IF NOT EXISTS databases (name TEXT PRIMARY KEY COLLATE NOCASE, "
                + "data_name TEXT, data_file TEXT, log_name TEXT, log_file TEXT)");
            return connection;
        }

        /// <summary>The databases of the catalog, or the one named; names are case-insensitive.</summary>
        internal List<CatalogEntry> Databases(string name = null)
        {
            List<CatalogEntry> databases = new List<CatalogEntry>();
            using (SQLiteConnection master = OpenCatalog())
            using (SQLiteCommand command = new SQLiteCommand("SELECT name, data_name, data_file, log_name, log_file FROM databases "
                + "WHERE @name IS NULL OR name = @name ORDER BY name", master))
            {
                command.Parameters.AddWithValue("@name", name);
                using (SQLiteDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        databases.Add(new CatalogEntry
                        {
                            Name = reader.GetString(0), DataName = reader.GetString(1), DataFile = reader.GetString(2),
                            LogName = reader.GetString(3), LogFile = reader.GetString(4)
                        });
            }
            return databases;
        }

        internal CatalogEntry Database(string name)
        {
            return Databases(name).FirstOrDefault();
        }

        internal SQLiteConnection Open(string database)
        {
            return OpenFile((Database(database) ?? throw new InvalidOperationException("Database '" + database + "' does not exist.")).DataFile);
        }

        /// <summary>The place of a file that a backup names without a folder: the instance folder.</summary>
        internal string Locate(string file)
        {
            return Path.IsPathRooted(Native(file)) ? file : Folder + "\\" + file;
        }

        /// <summary>Makes the database's empty data and log files and enters it in the catalog.</summary>
        internal void Create(CatalogEntry entry)
        {
            if (Database(entry.Name) != null)
                throw new InvalidOperationException("Database '" + entry.Name + "' already exists. Choose a different database name.");
            foreach (string file in new[] { entry.DataFile, entry.LogFile })
                if (File.Exists(Native(file)))
                    throw new IOException("Cannot create file '" + file + "' because it already exists.");
            // An empty file is an empty SQLite database.
            File.Create(Native(entry.DataFile)).Dispose();
            File.Create(Native(entry.LogFile)).Dispose();
            Register(entry);
        }

        /// <summary>Enters the database in the catalog, or replaces its entry.</summary>
        internal void Register(CatalogEntry entry)
        {
            using (SQLiteConnection master = OpenCatalog())
                Execute(master, "INSERT OR REPLACE INTO databases VALUES (@p0, @p1, @p2, @p3, @p4)",
                    entry.Name, entry.DataName, entry.DataFile, entry.LogName, entry.LogFile);
        }

        internal void Drop(string name)
        {
            CatalogEntry entry = Database(name) ?? throw new InvalidOperationException("Cannot drop the database '" + name + "', because it does not exist.");
            CloseSessions(name);
            File.Delete(Native(entry.DataFile));
            File.Delete(Native(entry.LogFile));
            using (SQLiteConnection master = OpenCatalog())
                Execute(master, "DELETE FROM databases WHERE name = @p0", name);
        }

        internal static void Opened(SqlConnection connection)
        {
            lock (Sessions)
            {
                Sessions.RemoveAll(s => !s.TryGetTarget(out SqlConnection c) || c == connection || c.State != ConnectionState.Open);
                Sessions.Add(new WeakReference<SqlConnection>(connection));
            }
        }

        /// <summary>Ends the open connections to a database of this instance, as the server kills their processes.</summary>
        internal void CloseSessions(string database)
        {
            List<SqlConnection> open;
            lock (Sessions)
                open = Sessions.Select(s => s.TryGetTarget(out SqlConnection c) ? c : null)
                    .Where(c => c != null && c.State == ConnectionState.Open && c.Instance.Folder == Folder
                        && c.Database.Equals(database, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (SqlConnection connection in open)
                connection.Close();
        }
    }

    /// <summary>A database of the catalog: its name, and the logical and physical names of its data and log file.</summary>
    internal sealed class CatalogEntry
    {
        internal string Name;
        internal string DataName;
        internal string DataFile;
        internal string LogName;
        internal string LogFile;
    }
}
