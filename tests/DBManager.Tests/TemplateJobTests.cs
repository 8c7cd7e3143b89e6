/*
 * Tests the database manager's jobs that read the shared template file and the backup list, with
 * SQLite or another backend configured by Host.Start. WithTemplateTable and WithBackupList change
 * a file under the application's db folder only for the span of one test, and undo the change in a
 * finally block so a failing test does not leave it for the next. Read opens any file on a
 * connection of its own to check results without going through the manager. Test data is prepared
 * with SqliteJobTests.Sql, or with SqlServerJobTests.Sql for the SQL Server case.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

using Drarivan.C.Core;
using Drarivan.C.DataObject.BackupList;

namespace DBManager.Tests
{
    /// <summary>
    /// The jobs that read the Access template and the backup list, with SQLite configured, through
    /// Global.newDB as the host program joins it.
    /// </summary>
    public class TemplateJobTests
    {
        /// <summary>
        /// The text of the template's version row, which the tests expect back after Versions is
        /// copied from the template.
        /// </summary>
        internal const string VersionName = "Drarivan Shop Manager 4.5";
        /// <summary>
        /// The UpdateDate the template carries, which the UpToDate and default-data tests compare
        /// against.
        /// </summary>
        internal static readonly DateTime TemplateDate = new DateTime(2026, 8, 1);

        internal static string TemplateFile
        {
            // One template file under the startup folder is shared by every test that adds tables
            // to it.
            get { return Path.Combine(Application.StartupPath, "db", "Template.adt"); }
        }

        /// <summary>
        /// Runs test with a table that create makes in the shared template, and drops it after.
        /// </summary>
        internal static void WithTemplateTable(string table, string create, Action test)
        {
            // The create runs before the try, so if it fails neither the test nor the drop runs.
            SqliteJobTests.Sql(TemplateFile, create);
            try
            {
                test();
            }
            finally
            {
                SqliteJobTests.Sql(TemplateFile, "DROP TABLE [" + table + "]");
            }
        }

        internal static string BackupListFile
        {
            get { return Path.Combine(Application.StartupPath, "db", "BackUp_List.adt"); }
        }

        /// <summary>
        /// Reads a database file (SQLite, or Access: also a SQLite file) past the library.
        /// </summary>
        internal static DataTable Read(string file, string qry)
        {
            using (SQLiteConnection con = new SQLiteConnection("Data Source=" + file))
            {
                con.Open();
                DataTable dt = new DataTable();
                new SQLiteDataAdapter(qry, con).Fill(dt);
                return dt;
            }
        }

        /// <summary>
        /// Runs test on the shared backup list emptied of backups, and puts its rows back after.
        /// Native SQLite does the copying: under MONO_IOMAP=all, File.Copy or File.WriteAllBytes
        /// to the output's db/ folder can land in its case twin DB/ instead.
        /// </summary>
        internal static void WithBackupList(Action test)
        {
            string saved = Path.Combine(Host.Folder, "BackUp_List.saved");
            // VACUUM INTO writes a full copy of the list file, both its BackupList and Setting
            // tables, into Host.Folder.
            SqliteJobTests.Sql(BackupListFile, "VACUUM INTO '" + saved + "'");
            try
            {
                SqliteJobTests.Sql(BackupListFile, "DELETE FROM BackupList");
                test();
            }
            finally
            {
                // Restores both tables from the snapshot by attaching it, because a test can
                // change Setting through AutoBackupDailyTo as well as add backup rows. INSERT
                // SELECT * needs matching column order, which holds because the snapshot is a copy
                // of the same file.
                SqliteJobTests.Sql(BackupListFile, "ATTACH '" + saved + "' AS saved; "
                    + "DELETE FROM BackupList; INSERT INTO BackupList SELECT * FROM saved.BackupList; "
                    + "DELETE FROM Setting; INSERT INTO Setting SELECT * FROM saved.Setting");
            }
        }

        /// <summary>
        /// Turns daily automatic backup into folder on, as the backup screen saves it.
        /// </summary>
        internal static void AutoBackupDailyTo(string folder)
        {
            // Loading first keeps the other stored settings; only the backup fields below change.
            Setting setting = new Setting();
            setting.Load();
            setting.AutoBackup = true;
            setting.Daily = true;
            // Weekly is cleared so daily is the only interval set.
            setting.Weekly = false;
            setting.BackUpPath = folder;
            Assert.True(setting.Save());
        }

        internal static string[] Backups()
        {
            // Each entry reads as "name in folder", the form the backup tests compare with.
            return Read(BackupListFile, "SELECT FileName, FilePath FROM BackupList").Rows.Cast<DataRow>()
                .Select(r => r[0] + " in " + r[1]).ToArray();
        }

        [Fact]
        public void UpToDateComparesTheLiveDateWithTheTemplates()
        {
            string file = Host.Start(Global.Config.eDBType.SQLite);
            // UpToDate is true when the live UpdateDate is on or after the template's. One minute
            // before gives false, while the same moment and a later date give true.
            SqliteJobTests.Sql(file, "UPDATE Versions SET UpdateDate='2026-07-31 23:59:00'");
            Assert.False(Global.newDB.UpToDate());
            SqliteJobTests.Sql(file, "UPDATE Versions SET UpdateDate='2026-08-01 00:00:00'");
            Assert.True(Global.newDB.UpToDate());
            SqliteJobTests.Sql(file, "UPDATE Versions SET UpdateDate='2027-01-01 00:00:00'");
            Assert.True(Global.newDB.UpToDate());
        }

        [Fact]
        public void SaveUpdateDateStoresTheTemplatesDate()
        {
            string file = Host.Start(Global.Config.eDBType.SQLite);
            SqliteJobTests.Sql(file, "UPDATE Versions SET UpdateDate='2020-01-01 00:00:00'");
            // SaveUpdateDate shows a message, answered OK, and writes the template date into the
            // live row, after which UpToDate holds.
            using (Host.Answer(DialogResult.OK))
                Global.newDB.SaveUpdateDate();
            Assert.Equal(TemplateDate, SqliteJobTests.Query("SELECT UpdateDate FROM Versions").Rows[0][0]);
            Assert.True(Global.newDB.UpToDate());
        }

        [Fact]
        public void ADeletedTableIsCopiedBackFromTheTemplate()
        {
            string file = Host.Start(Global.Config.eDBType.SQLite);
            Assert.True(Global.newDB.DeleteTable("Versions"));
            Assert.Empty(Read(file, "PRAGMA table_info(Versions)").Rows);

            // Copying Versions back from the template restores its single row, so TestConnectDB
            // passes again.
            Global.newDB.CopyTable("Versions");
            Assert.Equal(VersionName, Read(file, "SELECT Version FROM Versions").Rows.Cast<DataRow>().Single()[0]);
            Assert.True(Global.newDB.TestConnectDB());
        }

        [Theory]
        [InlineData(Global.Config.eDBType.SQLite)]
        [InlineData(Global.Config.eDBType.SQLServer)]
        public void CopyingNewDataOnlyAddsTheMissingTextKeysAndClosesTheTemplate(Global.Config.eDBType type)
        {
            // The live Products holds key a with Name "kept"; the template holds a and b.
            string products = "CREATE TABLE Products ([ID] nvarchar(10) PRIMARY KEY, [Name] nvarchar(50)); INSERT INTO Products VALUES ('a', 'kept')";
            if (type == Global.Config.eDBType.SQLServer)
                SqlServerJobTests.Sql(Host.Start(type), products);
            else
                SqliteJobTests.Sql(Host.Start(type), products);
            WithTemplateTable("Products", "CREATE TABLE Products ([ID] TEXT(10), [Name] TEXT(50), PRIMARY KEY ([ID]));"
                + "INSERT INTO Products VALUES ('a', 'template'), ('b', 'new')", () =>
            {
                // Holds the template connections that were opened and not yet closed. An empty set
                // after CopyTable shows that every template connection it opened was closed.
                var templateOpen = new System.Collections.Generic.HashSet<object>();
                SQLiteConnectionEventHandler count = (sender, e) =>
                {
                    // Closed is handled for any connection; removing one that was never added
                    // leaves the set unchanged.
                    if (e.EventType == SQLiteConnectionEventType.Opened && ((SQLiteConnection)sender).FileName.EndsWith("Template.adt"))
                        templateOpen.Add(sender);
                    else if (e.EventType == SQLiteConnectionEventType.Closed)
                        templateOpen.Remove(sender);
                };
                SQLiteConnection.Changed += count;
                try
                {
                    Global.newDB.CopyTable("Products", true);
                }
                finally
                {
                    // Changed is a static event, so the handler is removed in finally, keeping it
                    // from counting other tests' connections.
                    SQLiteConnection.Changed -= count;
                }
                Assert.Empty(templateOpen);
                // With true, only the keys missing from the live table are copied: a keeps its
                // live Name and b is added.
                Assert.Equal(new[] { "a kept", "b new" }, SqliteJobTests.Query("SELECT ID, Name FROM Products ORDER BY ID").Rows
                    .Cast<DataRow>().Select(r => r[0] + " " + r[1]));
            });
        }

        [Fact]
        public void UpdateTableAddsTheTemplateColumnTheTableLacks()
        {
            // The factory's file replaces the default one and has a Versions table with only the
            // Version column, so UpdateDate is the template column it lacks.
            string file = Host.Start(Global.Config.eDBType.SQLite, () =>
            {
                string f = Host.NewSqlite();
                SqliteJobTests.Sql(f, "DROP TABLE Versions; CREATE TABLE Versions (Version TEXT PRIMARY KEY);"
                    + "INSERT INTO Versions VALUES ('" + VersionName + "')");
                return f;
            });
            Global.newDB.UpdateTable("Versions");
            // The added column follows the existing one, and the row keeps its Version.
            Assert.Equal(new[] { "Version", "UpdateDate" },
                Read(file, "PRAGMA table_info(Versions)").Rows.Cast<DataRow>().Select(r => (string)r["name"]));
            Assert.Equal(VersionName, Read(file, "SELECT Version FROM Versions").Rows[0][0]);
        }

        [Theory]
        [InlineData(Global.Config.eDBType.SQLite)]
        [InlineData(Global.Config.eDBType.Access)]
        public void UpdateTableNumbersANewKeyAndEndsItsTransaction(Global.Config.eDBType type)
        {
            Host.Start(type, () =>
            {
                // Both backends get the same Products table without ID, prepared with the SQLite
                // helper.
                string f = type == Global.Config.eDBType.SQLite ? Host.NewSqlite() : Host.NewAccess();
                SqliteJobTests.Sql(f, "CREATE TABLE Products ([Name] TEXT(50)); INSERT INTO Products VALUES ('a'), ('b')");
                return f;
            });
            WithTemplateTable("Products", "CREATE TABLE Products ([ID] INTEGER, [Name] TEXT(50), PRIMARY KEY ([ID]))", () =>
            {
                // The live rows lack the template's INTEGER key. UpdateTable numbers them 1 for a
                // and 2 for b, and leaves no active transaction behind.
                Global.newDB.UpdateTable("Products");
                Assert.Null(Global.newDB.GetActiveTransaction());
                Assert.Equal(new[] { "1 a", "2 b" }, SqliteJobTests.Query("SELECT ID, Name FROM Products ORDER BY Name").Rows
                    .Cast<DataRow>().Select(r => r[0] + " " + r[1]));
            });
        }

        [Fact]
        public void AutoBackupWritesADatedCopyOncePerInterval()
        {
            string file = Host.Start(Global.Config.eDBType.SQLite);
            string folder = Directory.CreateDirectory(Path.Combine(Host.Folder, "backups")).FullName;
            // The expected backup name is the database name with today's date as day-month-year
            // inserted before the extension.
            string name = "shop" + DateTime.Now.Date.ToString("dd-MM-yyyy") + ".db";
            WithBackupList(() =>
            {
                AutoBackupDailyTo(folder);
                Global.newDB.AutoBackup();
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(folder, name)));
                Assert.Equal(new[] { name + " in " + folder }, Backups());

                // A second run within the same interval adds nothing: there is still one file in
                // the folder and one row in the list.
                Global.newDB.AutoBackup();
                Assert.Single(Directory.GetFiles(folder));
                Assert.Single(Backups());
            });
        }

        [Fact]
        public void AutoBackupWarnsWhenTheBackupFolderIsMissing()
        {
            Host.Start(Global.Config.eDBType.SQLite);
            string missing = Path.Combine(Host.Folder, "missing");
            WithBackupList(() =>
            {
                AutoBackupDailyTo(missing);
                bool warned = false;
                // seen is called when a dialog is shown. A missing folder must produce a warning,
                // and AutoBackup must neither create the folder nor record a backup.
                using (Host.Answer(DialogResult.OK, seen: box => warned = true))
                    Global.newDB.AutoBackup();
                Assert.True(warned);
                Assert.False(Directory.Exists(missing));
                Assert.Empty(Backups());
            });
        }
    }
}
