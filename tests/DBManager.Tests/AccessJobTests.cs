using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

using Drarivan.C.Core;
using DBM = Drarivan.C.DBManager;

namespace DBManager.Tests
{
    /// <summary>
    /// The jobs of the database layer on the Access backend (a database made from the template),
    /// through Global.newDB as the host program joins it.
    /// </summary>
    public class AccessJobTests
    {
        const Global.Config.eDBType Access = Global.Config.eDBType.Access;
        const string VersionName = TemplateJobTests.VersionName;

        /// <summary>
        /// Hands the work to the SQLite tests' helpers, so the checks here match theirs.
        /// </summary>
        static void Sql(string file, string qry) { SqliteJobTests.Sql(file, qry); }

        static DataTable Query(string qry, params object[] nameValues) { return SqliteJobTests.Query(qry, nameValues); }

        /// <summary>
        /// An Access database from the template whose Versions table is made by create instead.
        /// </summary>
        static string StartWithVersions(string create)
        {
            // Host.Start takes a function that builds the file, so the Versions table is swapped
            // before the layer first sees the database.
            return Host.Start(Access, () =>
            {
                string file = Host.NewAccess();
                // The create text may hold several statements, such as an INSERT after the CREATE,
                // all run in this one call.
                Sql(file, "DROP TABLE Versions; " + create);
                return file;
            });
        }

        /// <summary>
        /// A table's columns as "name type", " key" added for a primary key column.
        /// </summary>
        static string Columns(string file, string table)
        {
            return string.Join(", ", TemplateJobTests.Read(file, "PRAGMA table_info([" + table + "])").Rows.Cast<DataRow>()
                .Select(r => r["name"] + " " + r["type"] + ((long)r["pk"] > 0 ? " key" : "")));
        }

        static string Versions()
        {
            // Only the date part of UpdateDate is shown, so a row stored as '2026-08-01 00:00:00'
            // reads as its version followed by 2026-08-01.
            return string.Join("; ", Query("SELECT Version, UpdateDate FROM Versions ORDER BY Version").Rows.Cast<DataRow>()
                .Select(r => r[0] + " " + ((DateTime)r[1]).ToString("yyyy-MM-dd")));
        }

        [Fact]
        public void TestsTheCurrentFileAndRefusesOneWithoutTheVersion()
        {
            Host.Start(Access);
            string noVersion = Host.NewAccess("old.mdb");
            // The table is emptied, not dropped, and that alone makes TestConnectDB refuse the
            // file.
            Sql(noVersion, "DELETE FROM Versions");
            Assert.True(Global.newDB.TestConnectDB());
            Assert.False(Global.newDB.TestConnectDB(noVersion));
        }

        [Fact]
        public void ASpecifiedFileTakesTheConnection()
        {
            Host.Start(Access);
            string other = Host.NewAccess("other.mdb");
            Sql(other, "CREATE TABLE OnlyHere (A INT)");
            // OnlyHere exists only in other.mdb, so the query succeeds only if the connection
            // moved there.
            Global.newDB.SetSpecifyDBFile(other);
            Assert.NotNull(Query("SELECT * FROM OnlyHere"));
        }

        [Fact]
        public void RunsAQueryWithParameters()
        {
            Host.Start(Access);
            Assert.Equal(1, Query("SELECT Version FROM Versions WHERE Version=@Version", "Version", VersionName).Rows.Count);
            // A DateTime parameter is compared with the stored date: the template row's UpdateDate
            // lies before TemplateDate plus one day.
            Assert.Equal(1, Query("SELECT Version FROM Versions WHERE UpdateDate<@UpdateDate", "UpdateDate", TemplateJobTests.TemplateDate.AddDays(1)).Rows.Count);
        }

        [Fact]
        public void TransactionsCommitAndRollBack()
        {
            Host.Start(Access);
            SqliteJobTests.CommitOneRowAndRollBackAnother();
        }

        [Fact]
        public void ALinkDatabaseTestInATransactionLeavesNoConnectionOpen()
        {
            Host.Start(Access);
            Host.NewAccess("link.mdb");
            // The transaction's connection is kept so the test can check that the commit closed
            // it, even though a link test ran inside the transaction.
            IDbConnection shared = Global.newDB.BeginTransaction().Connection;
            Assert.True(Global.newDB.TestConnectDB("Shop_45", new Drarivan.C.FileSetting.DB.LinkDB
                { DBType = "Access", ProductName = "Shop_45", CreateFilePath = Host.Folder, DatabaseName = "link.mdb" }));
            Global.newDB.CommitTransaction();
            Assert.Equal(ConnectionState.Closed, shared.State);
        }

        [Fact]
        public void ADeletedTableIsCopiedBackWithItsKey()
        {
            string file = Host.Start(Access);
            Assert.True(Global.newDB.DeleteTable("Versions"));
            // After DeleteTable, the table has no columns at all.
            Assert.Equal("", Columns(file, "Versions"));

            Global.newDB.CopyTable("Versions");
            // CopyTable brings back the template's column types and its key on Version, as well as
            // the template row.
            Assert.Equal("Version Text(255) key, UpdateDate Date", Columns(file, "Versions"));
            Assert.Equal(VersionName + " 2026-08-01", Versions());
        }

        [Fact]
        public void UpdateTableAddsATemplateMemoColumnAsMemo()
        {
            TemplateJobTests.WithTemplateTable("Notes", "CREATE TABLE Notes ([ID] INTEGER PRIMARY KEY, [Body] MEMO)", () =>
            {
                string file = Host.Start(Access);
                // The file's Notes lacks Body, so UpdateTable must add Body with the template's
                // MEMO type.
                Sql(file, "DROP TABLE Notes; CREATE TABLE Notes ([ID] INTEGER PRIMARY KEY)");
                Global.newDB.UpdateTable("Notes");
                Assert.Equal("ID INTEGER key, Body Memo", Columns(file, "Notes"));
            });
        }

        /// <summary>
        /// With "" the UpdateDate column is missing and must be added; with TEXT(20) its type must
        /// change to Date. In both cases Version widens from TEXT(50) to Text(255) and its row is
        /// kept.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData(", [UpdateDate] TEXT(20)")]
        public void UpdateTableAddsAColumnAndChangesTypes(string updateDate)
        {
            string file = StartWithVersions("CREATE TABLE Versions ([Version] TEXT(50) PRIMARY KEY" + updateDate + "); INSERT INTO Versions ([Version]) VALUES ('" + VersionName + "')");
            Global.newDB.UpdateTable("Versions");
            Assert.Equal("Version Text(255) key, UpdateDate Date", Columns(file, "Versions"));
            Assert.Equal(VersionName, Query("SELECT Version FROM Versions").Rows.Cast<DataRow>().Single()[0]);
        }

        [Fact]
        public void UpdateTableKeysAColumnWithoutRenumberingItsValues()
        {
            string file = StartWithVersions("CREATE TABLE Versions ([Version] TEXT(255), [UpdateDate] DATETIME);"
                + "INSERT INTO Versions VALUES ('" + VersionName + "', '2026-08-01 00:00:00')");
            Global.newDB.UpdateTable("Versions");
            // Here only the key is added, and the types keep the file's own spelling, TEXT(255)
            // and DATETIME. In the tests above, rebuilt columns take the template's spelling
            // instead.
            Assert.Equal("Version TEXT(255) key, UpdateDate DATETIME", Columns(file, "Versions"));
            Assert.Equal(VersionName + " 2026-08-01", Versions());
        }

        [Fact]
        public void RenameColumnKeepsTheData()
        {
            string file = StartWithVersions("CREATE TABLE Versions ([Version] TEXT(255) PRIMARY KEY, [Updated] DATETIME);"
                + "INSERT INTO Versions VALUES ('" + VersionName + "', '2026-08-01 00:00:00')");
            Global.newDB.RenameColumn("Versions", "Updated", "UpdateDate");
            // Only the renamed column takes the template's Date spelling; Version keeps TEXT(255).
            Assert.Equal("Version TEXT(255) key, UpdateDate Date", Columns(file, "Versions"));
            Assert.Equal(VersionName + " 2026-08-01", Versions());
        }

        [Fact]
        public void ARenameWhoseDataCannotBeCopiedKeepsTheOldColumn()
        {
            // The UPDATE names the new column unbracketed, which a reserved word like Order fails.
            TemplateJobTests.WithTemplateTable("Items", "CREATE TABLE Items ([ID] INTEGER PRIMARY KEY, [Order] INTEGER)", () =>
            {
                string file = Host.Start(Access);
                Sql(file, "DROP TABLE Items; CREATE TABLE Items ([ID] INTEGER PRIMARY KEY, [Sort] INTEGER); INSERT INTO Items VALUES (1, 5)");
                Global.newDB.RenameColumn("Items", "Sort", "Order");
                // Sort still holds 5, so the failed copy left the old column and its value in
                // place.
                Assert.Equal(5L, TemplateJobTests.Read(file, "SELECT Sort FROM Items").Rows[0][0]);
            });
        }

        [Fact]
        public void UpdateViewReplacesTheView()
        {
            Host.Start(Access);
            Global.newDB.UpdateView("qryVersions", "SELECT Version FROM Versions");
            // A second UpdateView with the same name replaces the first view instead of failing or
            // keeping it.
            Global.newDB.UpdateView("qryVersions", "SELECT UpdateDate FROM Versions");
            Assert.Equal("UpdateDate", Query("SELECT * FROM qryVersions").Columns.Cast<DataColumn>().Single().ColumnName);
        }

        [Fact]
        public void DefaultDataComesFromTheTemplate()
        {
            string file = Host.Start(Access);
            Sql(file, "UPDATE Versions SET UpdateDate='2020-01-01 00:00:00'; INSERT INTO Versions VALUES ('Other', '2020-01-01 00:00:00')");

            Global.newDB.UpdateDefaultData("Versions");
            // UpdateDefaultData puts the template row's date back and leaves the extra row Other
            // alone.
            Assert.Equal(VersionName + " 2026-08-01; Other 2020-01-01", Versions());

            Global.newDB.AddDefaultData("Versions");
            // AddDefaultData then leaves only the template's row.
            Assert.Equal(VersionName + " 2026-08-01", Versions());
        }

        [Theory]
        [InlineData("", "UPDATE Settings SET V=0 WHERE N='a'", "g a 0; g b 2")]
        [InlineData(", PRIMARY KEY ([G], [N])", "UPDATE Settings SET V=0", "g a 1; g b 2")]
        [InlineData(", PRIMARY KEY ([N])", "DELETE FROM Settings WHERE N='a'; UPDATE Settings SET V=0", "g b 2")]
        public void DefaultDataGoesOnlyToTheRowOfItsKey(string key, string change, string expected)
        {
            // Without a key, no row is changed, so a stays 0. With key G,N, both rows get their
            // template V back. With key N, the deleted row a is not added again, and b gets 2
            // back.
            TemplateJobTests.WithTemplateTable("Settings", "CREATE TABLE Settings ([G] TEXT(10), [N] TEXT(10), [V] INTEGER" + key + ");"
                + "INSERT INTO Settings VALUES ('g', 'a', 1), ('g', 'b', 2)", () =>
            {
                string file = Host.Start(Access);
                Sql(file, change);
                Global.newDB.UpdateDefaultData("Settings");
                Assert.Equal(expected, string.Join("; ", TemplateJobTests.Read(file, "SELECT * FROM Settings ORDER BY N").Rows.Cast<DataRow>()
                    .Select(r => string.Join(" ", r.ItemArray))));
            });
        }

        [Fact]
        public void BacksUpAndRestoresTheBackup()
        {
            string file = Host.Start(Access);
            string backup = Path.Combine(Host.Folder, "backup.mdb");
            Assert.True(Global.newDB.BackupTo(backup));
            // The backup is a byte-for-byte copy of the working file.
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(backup));

            Assert.True(Global.newDB.RestorDB(backup));
            // The restore points the saved setting at the backup file, and the connection then
            // works on it.
            Assert.Equal("backup.mdb", Host.Saved().DatabaseName);
            Assert.True(Global.newDB.TestConnectDB());
        }

        [Fact]
        public void AutoBackupWritesADatedAccessCopy()
        {
            Host.Start(Access);
            string folder = Directory.CreateDirectory(Path.Combine(Host.Folder, "backups")).FullName;
            // The expected file name carries today's date in the form dd-MM-yyyy.
            string name = "shop" + DateTime.Now.Date.ToString("dd-MM-yyyy") + ".mdb";
            TemplateJobTests.WithBackupList(() =>
            {
                TemplateJobTests.AutoBackupDailyTo(folder);
                Global.newDB.AutoBackup();
                Assert.True(File.Exists(Path.Combine(folder, name)));
                // Exactly one backup is listed, given as the file name followed by "in" and its
                // folder.
                Assert.Equal(new[] { name + " in " + folder }, TemplateJobTests.Backups());
            });
        }

        [Fact]
        public void CreateNewDBCopiesTheTemplateAndAsksToUseIt()
        {
            Host.Start(Access);
            bool asked = false;
            // The Yes answer is given to the question box, and seen records that the box was
            // shown.
            using (Host.Answer(DialogResult.Yes, seen: box => asked = true))
                Assert.True(new DBM.Access.dialog().CreateNewDB("new.mdb", Host.Folder));
            Assert.True(asked);
            // The new database is the template file Template.adt copied unchanged.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Application.StartupPath, "db", "Template.adt")),
                File.ReadAllBytes(Path.Combine(Host.Folder, "new.mdb")));
            Assert.Equal("new.mdb", Host.Saved().DatabaseName);
            Assert.True(Global.newDB.TestConnectDB());
        }
    }
}
