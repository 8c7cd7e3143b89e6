/*
 * Tests the SQLite side of the database manager through the shared Global.newDB instance, and
 * every test begins with Host.Start to configure and open a SQLite database. The tests cover
 * connection checks, parameterised queries, link databases, transactions, settings, backup and
 * restore, and schema and default-data updates. Sql and Query are the two ways to reach data. Sql
 * opens its own SQLiteConnection to a file and bypasses the manager, which lets a test prepare or
 * damage a file. Query goes through the manager's GetCommand, AddParameter and Execute, so it
 * exercises which connection the manager picks. Some tests change shared state, such as
 * Global.Config.usedLinkDB, the saved settings and template tables, so the order of setup and
 * reset inside a test matters.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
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
        /// <summary>
        /// Runs qry as a non-query on file through a connection of its own, outside the manager.
        /// The callers pass semicolon-separated batches and rely on every statement taking effect.
        /// The using block closes the connection before the manager touches the file again.
        /// </summary>
        internal static void Sql(string file, string qry)
        {
            using (SQLiteConnection con = new SQLiteConnection("Data Source=" + file))
            {
                con.Open();
                new SQLiteCommand(qry, con).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs qry through the manager, with parameters given as alternating name and value pairs.
        /// For example, Query(q, "Version", "x") adds one parameter named Version with value x. An
        /// odd count reads past the end of nameValues on the last name. The tests rely on Execute
        /// returning null when the query fails.
        /// </summary>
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
            // TestConnectDB is used in three forms: with no argument it checks the configured
            // database, with a path it checks that file, and with a LinkDB it checks the file
            // named by backend, folder and database name.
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
            // Emptying Versions is the only change from a freshly made file, so the missing
            // version row is what makes this file fail.
            Sql(noVersion, "DELETE FROM Versions");
            Assert.False(Global.newDB.TestConnectDB(noVersion));
            // This LinkDB names shop.db, whose version row is untouched, but with ProductName
            // Shop_46 rather than the Shop_45 that passes elsewhere; the test expects it to fail.
            Assert.False(Global.newDB.TestConnectDB(new DB.LinkDB { DBType = "SQLite", ProductName = "Shop_46", CreateFilePath = Host.Folder, DatabaseName = "shop.db" }));
        }

        [Fact]
        public void AVersionRowWithVBeforeTheVersionIsAccepted()
        {
            Host.Start(Global.Config.eDBType.SQLite);
            string file = Host.NewSqlite("v.db");
            // Differs from the version text used by RunsAQueryWithParameters only by the "V "
            // before the number.
            Sql(file, "UPDATE Versions SET Version='Drarivan Shop Manager V 4.5'");
            Assert.True(Global.newDB.TestConnectDB(file));
        }

        [Fact]
        public void RunsAQueryWithParameters()
        {
            Host.Start(Global.Config.eDBType.SQLite);
            // Exactly one row matches, because the database Host.Start makes holds the version row
            // that the parameter names.
            DataTable dt = Query("SELECT Version FROM Versions WHERE Version=@Version", "Version", "Drarivan Shop Manager 4.5");
            Assert.Equal(1, dt.Rows.Count);
            // Execute does not throw on a bad query. It returns null and keeps the exception in
            // GetException, whose message names the missing table.
            Assert.Null(Query("SELECT * FROM NoSuchTable"));
            Assert.Contains("NoSuchTable", Global.newDB.GetException.Message);
        }

        [Fact]
        public void ALinkDatabaseTakesTheQuery()
        {
            Host.Start(Global.Config.eDBType.SQLite);
            string link = Host.NewSqlite("link.db");
            Sql(link, "UPDATE Versions SET Version='Linked'");
            // Setting usedLinkDB redirects the manager's own commands: the query returns the
            // Linked row from link.db even though Global.newDB was started on a different file.
            Global.Config.usedLinkDB = new DB.LinkDB { DBType = "SQLite", ProductName = "Shop_45", CreateFilePath = Host.Folder, DatabaseName = "link.db" };
            Assert.Equal("Linked", Query("SELECT Version FROM Versions").Rows[0][0]);
            // The file made by NewAccess can be prepared with the SQLite-based Sql helper, and the
            // manager then reads it as an Access link.
            Sql(Host.NewAccess("link.mdb"), "UPDATE Versions SET Version='Access link'");
            Global.Config.usedLinkDB = new DB.LinkDB { DBType = "Access", ProductName = "Shop_45", CreateFilePath = Host.Folder, DatabaseName = "link.mdb" };
            Assert.Single(Query("SELECT Version FROM Versions WHERE Version=@Version", "Version", "Access link").Rows);
            // usedLinkDB is static configuration, and clearing it sends later queries back to the
            // started database.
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
            // For a DBNull value, GetDataRowValue returns a default that follows the column type:
            // an empty string for a string column and 0 for an int column. For a column the row
            // lacks, it returns the row itself, which Assert.Same checks.
            Assert.Equal("", Global.newDB.GetDataRowValue("Name", dr));
            Assert.Equal(0, Global.newDB.GetDataRowValue("Qty", dr));
            Assert.Same(dr, Global.newDB.GetDataRowValue("Missing", dr));

            // Gives MasterID a default of 7, so a row added with only Name and Qty gets MasterID
            // 7.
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
            // The commit pass runs first and the rollback pass second, and each pass begins its
            // own transaction.
            foreach (bool commit in new[] { true, false })
            {
                Global.newDB.BeginTransaction();
                DbCommand cmd = Global.newDB.GetCommand();
                // ConfigConnection binds the command to the manager's active transaction, as the
                // next assert checks. Only a command bound this way is undone by the rollback.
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
            // Both counts are read through the manager after both transactions have ended, so only
            // the committed "kept" row is found.
            Assert.Equal(1, Query("SELECT * FROM Versions WHERE Version='kept'").Rows.Count);
            Assert.Equal(0, Query("SELECT * FROM Versions WHERE Version='gone'").Rows.Count);
        }

        [Fact]
        public void SettingsAreSavedAndReadBack()
        {
            string file = Host.Start(Global.Config.eDBType.SQLite);
            // CurrentDB and DBSetting.currentDBConnection expose the same settings: a rename
            // through one is seen through the other.
            Assert.Equal(Path.GetFileName(file), Global.newDB.CurrentDB.DatabaseName);
            Global.newDB.CurrentDB.DatabaseName = "renamed.db";
            Assert.Equal("renamed.db", Global.newDB.DBSetting.currentDBConnection.DatabaseName);

            // A new manager still reads the started file's name, so the rename exists only in
            // memory. The test expects SyncSetting to pick up the change made through
            // Global.newDB, and Save to store it where Host.Saved reads it.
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
            // BackupTo writes a byte-for-byte copy of the live file.
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(target));

            // When the target already exists, BackupDB with true leaves it alone. The first call
            // writes "Copy of backup.db" and the second writes "Copy (2) of backup.db".
            Assert.True(Global.newDB.BackupDB(target, true));
            Assert.True(File.Exists(Path.Combine(Host.Folder, "Copy of backup.db")));
            Assert.True(Global.newDB.BackupDB(target, true));
            Assert.True(File.Exists(Path.Combine(Host.Folder, "Copy (2) of backup.db")));

            // Host.Answer supplies the reply to the dialog that BackupDB shows. A No reply makes
            // it throw an Exception with the message "User cancel".
            using (Host.Answer(DialogResult.No))
                Assert.Equal("User cancel", Assert.Throws<Exception>(() => Global.newDB.BackupDB()).Message);
        }

        [Fact]
        public void RestoreSwitchesToAnotherValidFile()
        {
            Host.Start(Global.Config.eDBType.SQLite);
            string restored = Host.NewSqlite("restored.db");
            Assert.True(Global.newDB.RestorDB(restored));
            // After the restore, the stored settings name restored.db as the current database.
            Assert.Equal("restored.db", Host.Saved().DatabaseName);
        }

        [Fact]
        public void RestoreRefusesTheCurrentFileAndAFileWithoutTheVersion()
        {
            Host.Start(Global.Config.eDBType.SQLite);
            // The path of the database Host.Start configured, which the test expects to be shop.db
            // in Host.Folder.
            string current = Host.Folder + "\\shop.db";
            // Each refusal throws an Exception with its own message prefix, and neither one
            // changes the stored database name, as the last assert checks.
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
        public void SchemaChangesTakeEffectOrReportFailure()
        {
            string file = Host.Start(Global.Config.eDBType.SQLite);
            // Prepares three differences for the later calls to undo: a Products table whose ID is
            // TEXT, a Versions column renamed to Stamp, and a view over Version.
            Sql(file, "CREATE TABLE Products (ID TEXT, Name TEXT); ALTER TABLE Versions RENAME COLUMN UpdateDate TO Stamp;"
                + "CREATE VIEW Names AS SELECT Version FROM Versions");
            // The template declares Products.ID as INTEGER with a primary key, so UpdateTable
            // should change the type of the live column.
            TemplateJobTests.WithTemplateTable("Products", "CREATE TABLE Products ([ID] INTEGER, [Name] TEXT(50), PRIMARY KEY ([ID]))", () =>
            {
                Global.newDB.UpdateTable("Products");
                Assert.Equal("INTEGER", TemplateJobTests.Read(file, "SELECT type FROM pragma_table_info('Products') WHERE name='ID'").Rows[0][0]);

                // DeleteTable returns false for a table that does not exist and true when it drops
                // one.
                Assert.False(Global.newDB.DeleteTable("NoSuchTable"));
                Assert.True(Global.newDB.DeleteTable("Products"));
                Assert.Empty(TemplateJobTests.Read(file, "PRAGMA table_info(Products)").Rows);
                // CopyTable recreates Products from the template together with its primary key,
                // which is why inserting a duplicate ID then throws.
                Global.newDB.CopyTable("Products");
                Assert.Throws<SQLiteException>(() => Sql(file, "INSERT INTO Products (ID) VALUES (2), (2)"));
            });
            // A separate Sqlite instance works on the same configured file, as the reads on file
            // show.
            DBM.Sqlite sqlite = new DBM.Sqlite();
            sqlite.RenameColumn("Versions", "Stamp", "UpdateDate");
            // The stored value survives renaming the column back, so RenameColumn keeps the data.
            Assert.Equal("2026-08-01 00:00:00", TemplateJobTests.Read(file, "SELECT UpdateDate FROM Versions").Rows[0][0]);
            // UpdateView replaces the view's query, so the view's only column becomes UpdateDate.
            sqlite.UpdateView("Names", "SELECT UpdateDate FROM Versions");
            Assert.Equal("UpdateDate", TemplateJobTests.Read(file, "SELECT * FROM Names").Columns[0].ColumnName);
        }

        [Fact]
        public void DefaultDataComesFromTheTemplate()
        {
            string file = Host.Start(Global.Config.eDBType.SQLite);
            string old = "UPDATE Versions SET UpdateDate='2020-01-01 00:00:00'";
            Sql(file, old);
            // UpdateDefaultData overwrites the existing row with the template's data, which brings
            // back the template date.
            new DBM.Sqlite().UpdateDefaultData("Versions");
            Assert.Equal(TemplateJobTests.TemplateDate, Query("SELECT UpdateDate FROM Versions").Rows[0][0]);

            // Adds a second row with a NULL date. After AddDefaultData only one row is left, and
            // it holds the template's data.
            Sql(file, old + "; INSERT INTO Versions VALUES ('old', NULL)");
            new DBM.Sqlite().AddDefaultData("Versions");
            Assert.Equal(TemplateJobTests.TemplateDate, Query("SELECT UpdateDate FROM Versions").Rows.Cast<DataRow>().Single()[0]);

            // A row that refers to the version keeps it from being deleted: its data is updated instead.
            Sql(file, old + "; CREATE TABLE Child (Version TEXT REFERENCES Versions (Version)); INSERT INTO Child SELECT Version FROM Versions");
            new DBM.Sqlite().AddDefaultData("Versions");
            Assert.Equal(TemplateJobTests.TemplateDate, Query("SELECT UpdateDate FROM Versions").Rows[0][0]);

            // Without the UpdateDate column the update cannot run, and the SQLiteException reaches
            // the caller.
            Sql(file, "ALTER TABLE Versions DROP COLUMN UpdateDate");
            Assert.Throws<SQLiteException>(() => new DBM.Sqlite().UpdateDefaultData("Versions"));
        }

        [Fact]
        public void APendingRestoreIsAppliedAtTheNextStart()
        {
            Host.Start(Global.Config.eDBType.SQLite);
            string restored = Host.NewSqlite("restored.db");
            // A restore saved as pending in DeviceSetting is applied on the next read of
            // Global.newDB after it is set to null. The new manager opens restored.db, stores it
            // as current and clears the pending entry.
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
            // Text that cannot be parsed as a date makes UpToDate return false rather than throw.
            Assert.False(Global.newDB.UpToDate("not a date"));
        }
    }
}
