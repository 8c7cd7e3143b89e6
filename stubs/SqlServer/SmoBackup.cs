// Stand-in for SMO's backup and restore on the stand-in server of SqlServerInstance. Here a backup
// is a SQLite file: a copy of the database with its file list (the logical and physical names of
// its data and log file) in the table backup_files, which a restore reads and drops.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace Microsoft.SqlServer.Management.Smo
{
    public enum DeviceType { File = 2 }

    public enum BackupActionType { Database }

    public enum RestoreActionType { Database }

    public sealed class BackupDeviceList
    {
        internal readonly List<string> Files = new List<string>();

        public void AddDevice(string name, DeviceType deviceType)
        {
            Files.Add(name);
        }
    }

    public abstract class BackupRestoreBase
    {
        public BackupDeviceList Devices { get; } = new BackupDeviceList();

        public string Database { get; set; }

        internal string Device => SqlServerInstance.Native(Devices.Files.Single());

        /// <summary>Copies a SQLite file, consistently, to a file that does not exist yet.</summary>
        internal static void Copy(SQLiteConnection source, string target)
        {
            File.Delete(target);
            SqlServerInstance.Execute(source, "VACUUM INTO @p0", target);
        }
    }

    public sealed class Backup : BackupRestoreBase
    {
        public BackupActionType Action { get; set; }

        /// <summary>Every backup here makes new media, as Initialize = true asks.</summary>
        public bool Initialize { get; set; }

        public void SqlBackup(Server server)
        {
            CatalogEntry entry = server.Instance.Database(Database) ?? throw new InvalidOperationException("Database '" + Database + "' does not exist.");
            using (SQLiteConnection source = server.Instance.Open(Database))
                Copy(source, Device);
            using (SQLiteConnection backup = SqlServerInstance.OpenFile(Device))
                SqlServerInstance.Execute(backup, "CREATE TABLE backup_files (LogicalName TEXT, PhysicalName TEXT, Type TEXT);"
                    + "INSERT INTO backup_files VALUES (@p0, @p1, 'D'), (@p2, @p3, 'L')", entry.DataName, entry.DataFile, entry.LogName, entry.LogFile);
        }
    }

    public sealed class Restore : BackupRestoreBase
    {
        public RestoreActionType Action { get; set; }

        /// <summary>A restore here always replaces a database of that name.</summary>
        public bool ReplaceDatabase { get; set; }

        public List<RelocateFile> RelocateFiles { get; } = new List<RelocateFile>();

        /// <summary>LogicalName, PhysicalName and Type (D for the data file, L for the log), the data file first.</summary>
        public DataTable ReadFileList(Server server)
        {
            DataTable files = new DataTable();
            using (SQLiteConnection backup = SqlServerInstance.OpenFile(Device))
                new SQLiteDataAdapter("SELECT LogicalName, PhysicalName, Type FROM backup_files ORDER BY Type", backup).Fill(files);
            return files;
        }

        /// <summary>
        /// Each file goes where RelocateFiles puts its logical name, else where the backup names it
        /// (a name without a folder: in the instance folder). The database's connections are ended.
        /// </summary>
        public void SqlRestore(Server server)
        {
            SqlServerInstance instance = server.Instance;
            DataRow[] files = ReadFileList(server).Rows.Cast<DataRow>().ToArray();
            string Place(DataRow file) => RelocateFiles.FirstOrDefault(r => r.LogicalFileName.Equals((string)file["LogicalName"], StringComparison.OrdinalIgnoreCase))
                ?.PhysicalFileName ?? instance.Locate((string)file["PhysicalName"]);
            CatalogEntry entry = new CatalogEntry
            {
                Name = Database, DataName = (string)files[0]["LogicalName"], DataFile = Place(files[0]),
                LogName = (string)files[1]["LogicalName"], LogFile = Place(files[1])
            };
            instance.CloseSessions(Database);
            using (SQLiteConnection backup = SqlServerInstance.OpenFile(Device))
                Copy(backup, SqlServerInstance.Native(entry.DataFile));
            using (SQLiteConnection restored = SqlServerInstance.OpenFile(entry.DataFile))
                SqlServerInstance.Execute(restored, "DROP TABLE backup_files");
            if (!File.Exists(SqlServerInstance.Native(entry.LogFile)))
                File.Create(SqlServerInstance.Native(entry.LogFile)).Dispose();
            instance.Register(entry);
        }
    }

    public sealed class RelocateFile
    {
        public string LogicalFileName { get; set; }

        public string PhysicalFileName { get; set; }
    }

    public static class SmoApplication
    {
        /// <summary>Name (NAME\INSTANCE), Server and Instance of each instance installed on this machine, the one machine the stand-in knows.</summary>
        public static DataTable EnumAvailableSqlServers(bool localOnly)
        {
            DataTable servers = new DataTable();
            servers.Columns.Add("Name", typeof(string));
            servers.Columns.Add("Server", typeof(string));
            servers.Columns.Add("Instance", typeof(string));
            foreach (string instance in SqlServerInstance.Installed().Select(Path.GetFileName))
                servers.Rows.Add(Environment.MachineName + "\\" + instance, Environment.MachineName, instance);
            return servers;
        }
    }
}
