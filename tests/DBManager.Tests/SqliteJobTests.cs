using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Windows.Forms;
using Xunit;

using Drarivan.C.Core;
using Drarivan.C.FileSetting;
using DBM = Drarivan.C.DBManager;

namespace DBManager.Tests
{
    /// <summary>
    /// The jobs of the database layer on the SQLite backend, through Global.newDB as the host
    /// program joins it.
    /// </summary>
    public class SqliteJobTests
    {
        internal static void Sql(string file, string qry)
        {
            using (SQLiteConnection con = new SQLiteConnection("Data Source=" + file))
            {
                con.Open();
                new SQLiteCommand(qry, con).ExecuteNonQuery();
            }
        }

        internal static DataTable Query(string qry, params object[] nameValues)
        {
            DbCommand cmd = Global.newDB.GetCommand();
            cmd.CommandText = qry;
            for (int i = 0; i < nameValues.Length; i += 2)
                Global.newDB.AddParameter(cmd, (string)nameValues[i], nameValues[i + 1]);
            return Global.newDB.Execute(cmd);
        }

        [Fact]
        public void OpensAndTestsTheConfiguredDatabase()
        {
            string file = Host.Start(Global.Config.eDBType.SQLite);
            string other = Host.NewSqlite("other.db");
            Assert.True(Global.newDB.TestConnectDB());
            Assert.True(Global.newDB.TestConnectDB(other));
            Assert.True(Global.newDB.TestConnectDB(new DB.LinkDB { DBType = "SQLite", ProductName = "Shop_45", CreateFilePath = Host.Folder, DatabaseName = "other.db" }));
            Assert.True(Global.newDB.Disconnect());
        }

        [Fact]
        public void AFileWithoutTheVersionRowFailsTheTest()
        {
            Host.Start(Global.Config.eDBType.SQLite);
            string noVersion = Host.NewSqlite("old.db");
            Sql(noVersion, "DELETE FROM Versions");
            Assert.False(Global.newDB.TestConnectDB(noVersion));
            Assert.False(Global.newDB.TestConnectDB(new DB.LinkDB { DBType = "SQLite", ProductName = "Shop_46", CreateFilePath = Host.Folder, DatabaseName = "shop.db" }));
        }

        [Fact]
        public void AVersionRowWithVBeforeTheVersionIsAccepted()
        {
            Host.Start(Global.Config.eDBType.SQLite);
            string file = Host.NewSqlite("v.db");
            Sql(file, "UPDATE Versions SET Version='Drarivan Shop Manager V 4.5'");
            Assert.True(Global.newDB.TestConnectDB(file));
        }

        [Fact]
        public void RunsAQueryWithParameters()
        {
            Host.Start(Global.Config.eDBType.SQLite);
            DataTable dt = Query("SELECT Version FROM Versions WHERE Version=@Version", "Version", "Drarivan Shop Manager 4.5");
            Assert.Equal(1, dt.Rows.Count);
            Assert.Null(Query("SELECT * FROM NoSuchTable"));
            Assert.Contains("NoSuchTable", Global.newDB.GetException.Message);
        }

        [Fact]
        public void ALinkDatabaseTakesTheQuery()
        {
            Host.Start(Global.Config.eDBType.SQLite);
            string link = Host.NewSqlite("link.db");
            Sql(link, "UPDATE Versions SET Version='Linked'");
            Global.Config.usedLinkDB = new DB.LinkDB { DBType = "SQLite", ProductName = "Shop_45", CreateFilePath = Host.Folder, DatabaseName = "link.db" };
            Assert.Equal("Linked", Query("SELECT Version FROM Versions").Rows[0][0]);
            Sql(Host.NewAccess("link.mdb"), "UPDATE Versions SET Version='Access link'");
            Global.Config.usedLinkDB = new DB.LinkDB { DBType = "Access", ProductName = "Shop_45", CreateFilePath = Host.Folder, DatabaseName = "link.mdb" };
            Assert.Single(Query("SELECT Version FROM Versions WHERE Version=@Version", "Version", "Access link").Rows);
            Global.Config.usedLinkDB = null;
        }

        [Fact]
        public void NullValuesAndForeignKeyDefaults()
        {
            Host.Start(Global.Config.eDBType.SQLite);
            DataTable dt = new DataTable();
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Qty", typeof(int));
            dt.Columns.Add("MasterID", typeof(int));
            DataRow dr = dt.Rows.Add(DBNull.Value, DBNull.Value, 1);
            Assert.Equal("", Global.newDB.GetDataRowValue("Name", dr));
            Assert.Equal(0, Global.newDB.GetDataRowValue("Qty", dr));
            Assert.Same(dr, Global.newDB.GetDataRowValue("Missing", dr));

            Global.newDB.UpdateForeignKeyColumn(dt.Columns["MasterID"], 7, dt);
            Assert.Equal(7, dt.Rows.Add("a", 1)["MasterID"]);
        }

        [Fact]
        public void TransactionsCommitAndRollBack()
        {
            Host.Start(Global.Config.eDBType.SQLite);
            CommitOneRowAndRollBackAnother();
        }

        /// <summary>
        /// Inserts a row in a committed transaction and one in a rolled-back transaction, each
        /// command joining it through ConfigConnection; only the committed row stays.
        /// </summary>
        internal static void CommitOneRowAndRollBackAnother()
        {
            foreach (bool commit in new[] { true, false })
            {
                Global.newDB.BeginTransaction();
                DbCommand cmd = Global.newDB.GetCommand();
                Global.newDB.ConfigConnection(cmd);
                Assert.Same(Global.newDB.GetActiveTransaction(), cmd.Transaction);
                cmd.CommandText = "INSERT INTO Versions (Version) VALUES (@Version)";
                Global.newDB.AddParameter(cmd, "Version", commit ? "kept" : "gone");
                cmd.ExecuteNonQuery();
                if (commit)
                    Global.newDB.CommitTransaction();
                else
                    Global.newDB.RollbackTransaction();
            }
            Assert.Equal(1, Query("SELECT * FROM Versions WHERE Version='kept'").Rows.Count);
            Assert.Equal(0, Query("SELECT * FROM Versions WHERE Version='gone'").Rows.Count);
        }

        [Fact]
        public void SettingsAreSavedAndReadBack()
        {
            string file = Host.Start(Global.Config.eDBType.SQLite);
            Assert.Equal(Path.GetFileName(file), Global.newDB.CurrentDB.DatabaseName);
            Global.newDB.CurrentDB.DatabaseName = "renamed.db";
            Assert.Equal("renamed.db", Global.newDB.DBSetting.currentDBConnection.DatabaseName);

            DBM other = new DBM();
            Assert.Equal(Path.GetFileName(file), other.DBSetting.currentDBConnection.DatabaseName);
            other.SyncSetting();
            other.DBSetting.Save();
            Assert.Equal("renamed.db", Host.Saved().DatabaseName);
        }

        [Fact]
        public void BacksUpToAFileAndNeverOverwrites()
        {
            string file = Host.Start(Global.Config.eDBType.SQLite);
            string target = Path.Combine(Host.Folder, "backup.db");
            Assert.True(Global.newDB.BackupTo(target));
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(target));

            Assert.True(Global.newDB.BackupDB(target, true));
            Assert.True(File.Exists(Path.Combine(Host.Folder, "Copy of backup.db")));
            Assert.True(Global.newDB.BackupDB(target, true));
            Assert.True(File.Exists(Path.Combine(Host.Folder, "Copy (2) of backup.db")));

            using (Host.Answer(DialogResult.No))
                Assert.Equal("User cancel", Assert.Throws<Exception>(() => Global.newDB.BackupDB()).Message);
        }

        [Fact]
        public void RestoreSwitchesToAnotherValidFile()
        {
            Host.Start(Global.Config.eDBType.SQLite);
            string restored = Host.NewSqlite("restored.db");
            Assert.True(Global.newDB.RestorDB(restored));
            Assert.Equal("restored.db", Host.Saved().DatabaseName);
        }

        [Fact]
        public void RestoreRefusesTheCurrentFileAndAFileWithoutTheVersion()
        {
            Host.Start(Global.Config.eDBType.SQLite);
            string current = Host.Folder + "\\shop.db";
            Assert.StartsWith("ไม่สามารถ Restore ฐานข้อมูลเดียวกัน", Assert.Throws<Exception>(() => Global.newDB.RestorDB(current)).Message);
            string noVersion = Host.NewSqlite("old.db");
            Sql(noVersion, "DELETE FROM Versions");
            Assert.StartsWith("ไม่สามารถ Restore ฐานข้อมูลนี้ได้", Assert.Throws<Exception>(() => Global.newDB.RestorDB(noVersion)).Message);
            Assert.Equal("shop.db", Host.Saved().DatabaseName);
        }

        [Fact]
        public void ANewDatabaseIsACopyOfTheEmptyOne()
        {
            Host.Start(Global.Config.eDBType.SQLite);
            using (Host.Answer(DialogResult.Yes))
                Assert.True(new DBM.Sqlite.dialog().CreateNewDB("new.db", Host.Folder));
            Assert.Equal("new.db", Host.Saved().DatabaseName);
            Assert.True(Global.newDB.TestConnectDB());
        }

        [Fact]
        public void APendingRestoreIsAppliedAtTheNextStart()
        {
            Host.Start(Global.Config.eDBType.SQLite);
            string restored = Host.NewSqlite("restored.db");
            DeviceSetting device = new DeviceSetting();
            device.Pending.RestoreDB = restored;
            device.SaveChange();
            Global.newDB = null;
            Assert.Equal("restored.db", Global.newDB.CurrentDB.DatabaseName);
            Assert.Equal("restored.db", Host.Saved().DatabaseName);
            Assert.Equal("", new DeviceSetting().Pending.RestoreDB);
        }

        [Fact]
        public void UpToDateIsFalseForAnUnparsableDate()
        {
            Host.Start(Global.Config.eDBType.SQLite);
            Assert.False(Global.newDB.UpToDate("not a date"));
        }
    }
}
