/*
 * Runs the database layer's jobs through Global.newDB against SQL Server databases that
 * Host.NewSqlServer restores into the test folder. Each test begins with Host.Start(SQLServer),
 * which restores Shop and makes it current; other databases are restored beside it by name. Sql
 * and Read bypass the library and work on a database's .mdf file directly. This lets a test break
 * a database, for example by emptying Versions, and then check it independently of the code under
 * test. Table shape is read through SMO by Columns, and template tables are set up through
 * TemplateJobTests.WithTemplateTable.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

using Drarivan.C.Core;
using Drarivan.C.FileSetting;

namespace DBManager.Tests
{
    /// <summary>
    /// The jobs of the database layer on the SQL Server backend (on the stand-in server), through
    /// Global.newDB as the host program joins it.
    /// </summary>
    public class SqlServerJobTests
    {
        const Global.Config.eDBType SQLServer = Global.Config.eDBType.SQLServer;
        const string VersionName = TemplateJobTests.VersionName;

        static DataTable Query(string qry, params object[] nameValues) { return SqliteJobTests.Query(qry, nameValues); }

        /// <summary>
        /// Runs SQL on a database of the stand-in server past the library: its data file is a
        /// SQLite file in the test folder.
        /// </summary>
        internal static void Sql(string database, string qry) { SqliteJobTests.Sql(DataFile(database), qry); }

        internal static DataTable Read(string database, string qry) { return TemplateJobTests.Read(DataFile(database), qry); }

        /// <summary>
        /// For example Shop maps to Shop.mdf in Host.Folder, the path NewSqlServer relocates the
        /// data file to.
        /// </summary>
        static string DataFile(string database) { return Path.Combine(Host.Folder, database + ".mdf"); }

        /// <summary>
        /// A table's columns as "name type", with " key" for a key column and " identity" for one
        /// that numbers itself.
        /// </summary>
        static string Columns(string table)
        {
            // GetTable gives null for a missing table, and the result is then "", which is how a
            // dropped table is checked. For example: "ID int key identity, Name nvarchar".
            Microsoft.SqlServer.Management.Smo.Table tb = Global.newDB.SqlDB.SMO.GetTable(table);
            return tb == null ? "" : string.Join(", ", tb.Columns.Select(c => c.Name + " " + c.DataType.Name
                + (c.InPrimaryKey ? " key" : "") + (c.Identity ? " identity" : "")));
        }

        static string Products()
        {
            // One entry per row, with the values separated by spaces and the rows by commas; a
            // null value prints as empty.
            return string.Join(", ", Query("SELECT * FROM Products ORDER BY 1").Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray)));
        }

        /// <summary>
        /// The live table Products made by create, and the template's Products made by template
        /// with rows (1, 'a') and (2, 'b'), for the length of test.
        /// </summary>
        static void WithProducts(string create, string template, Action test)
        {
            Host.Start(SQLServer);
            // An empty create leaves Shop without a live Products table, so the job must make it
            // from the template.
            if (create != "")
                Sql("Shop", create);
            TemplateJobTests.WithTemplateTable("Products", template + "; INSERT INTO Products ([ID], [Name]) VALUES (1, 'a'), (2, 'b')", test);
        }

        [Fact]
        public void TestsTheDatabasesAndTheServerOfThisMachine()
        {
            Host.Start(SQLServer);
            Host.NewSqlServer("Other");
            // Three ways to name a database: the current one, a name and a server, or a LinkDB.
            Assert.True(Global.newDB.TestConnectDB());
            Assert.True(Global.newDB.TestConnectDB("Other", Host.SqlServer));
            Assert.True(Global.newDB.TestConnectDB(new DB.LinkDB { DBType = "SQLServer", ProductName = "Shop_45", ServerName = Host.SqlServer, DatabaseName = "Other" }));
            Assert.True(Global.newDB.TestConnectServer(Host.SqlServer));
            Assert.True(Global.newDB.SqlDB.IsConfigDB());

            // With a user and password set, the connection string carries a SQL login.
            Global.newDB.CurrentDB.UserID = "shop";
            Global.newDB.CurrentDB.Password = "secret";
            Assert.True(Global.newDB.TestConnectDB());
            Assert.Contains("User ID=shop;Password=secret", Global.newDB.GetConnection().ConnectionString);
        }

        [Fact]
        public void RefusesADatabaseWithoutItsVersionAndAServerOrInstanceThatDoesNotAnswer()
        {
            Host.Start(SQLServer);
            Host.NewSqlServer("Old");
            Sql("Old", "DELETE FROM Versions");
            // A database without its version row is refused, as are an unknown machine and an
            // unknown instance on this machine.
            Assert.False(Global.newDB.TestConnectDB("Old", Host.SqlServer));
            Assert.False(Global.newDB.TestConnectServer("elsewhere"));
            Assert.False(Global.newDB.TestConnectServer(Environment.MachineName + "\\OTHER"));
            bool warned = false;
            // Of these checks, only the database connect on an unknown server is shown to raise a
            // message box.
            using (Host.Answer(DialogResult.OK, seen: box => warned = true))
                Assert.False(Global.newDB.TestConnectDB("Shop", "elsewhere\\ASDB2005"));
            Assert.True(warned);
        }

        [Fact]
        public void IsConfigDBOffersToInstallSqlServerWhenNoInstanceAnswers()
        {
            Host.Start(SQLServer);
            // Removing the instance folder that NewSqlServer created leaves no instance to answer;
            // IsConfigDB offers an install, the No answer declines it, and IsConfigDB still
            // returns true.
            Directory.Delete(Path.Combine(Host.Folder, "server", "ASDB2005"), true);
            bool offered = false;
            using (Host.Answer(DialogResult.No, seen: box => offered = true))
                Assert.True(Global.newDB.SqlDB.IsConfigDB());
            Assert.True(offered);
        }

        [Fact]
        public void RunsAQueryWithParametersAndKeepsTheErrorOfABadOne()
        {
            Host.Start(SQLServer);
            // UpdateDate is before TemplateDate plus one day, so exactly one row matches.
            Assert.Equal(1, Query("SELECT Version FROM Versions WHERE Version=@Version AND UpdateDate<@UpdateDate",
                "Version", VersionName, "UpdateDate", TemplateJobTests.TemplateDate.AddDays(1)).Rows.Count);
            // A failing query returns null instead of throwing, and its error is kept in
            // GetException.
            Assert.Null(Query("SELECT * FROM NoSuchTable"));
            Assert.Contains("NoSuchTable", Global.newDB.GetException.Message);
        }

        [Fact]
        public void ALinkDatabaseTakesTheQuery()
        {
            Host.Start(SQLServer);
            Host.NewSqlServer("Link");
            Sql("Link", "UPDATE Versions SET Version='Linked'");
            // While usedLinkDB is set, Query runs on the linked database, not on Shop.
            Global.Config.usedLinkDB = new DB.LinkDB { DBType = "SQLServer", ProductName = "Shop_45", ServerName = Host.SqlServer, DatabaseName = "Link" };
            try
            {
                Assert.Equal("Linked", Query("SELECT Version FROM Versions").Rows[0][0]);
                SqliteJobTests.Sql(Host.NewSqlite("link.db"), "UPDATE Versions SET Version='SQLite link'");
                // A SQLite link is named by folder and file instead of server and database.
                Global.Config.usedLinkDB = new DB.LinkDB { DBType = "SQLite", ProductName = "Shop_45", CreateFilePath = Host.Folder, DatabaseName = "link.db" };
                Assert.Single(Query("SELECT Version FROM Versions WHERE Version=@Version", "Version", "SQLite link").Rows);
            }
            finally
            {
                // Reset in finally, so a failed assert cannot leave the link in place for later
                // tests.
                Global.Config.usedLinkDB = null;
            }
        }

        [Fact]
        public void TransactionsCommitAndRollBack()
        {
            Host.Start(SQLServer);
            // The shared commit and rollback check, run here on the SQL Server backend.
            SqliteJobTests.CommitOneRowAndRollBackAnother();
        }

        [Fact]
        public void UpToDateFollowsTheTemplateDateThatSaveUpdateDateStores()
        {
            Host.Start(SQLServer);
            // An old UpdateDate makes UpToDate false; SaveUpdateDate shows a box (answered OK) and
            // stores TemplateDate, after which UpToDate is true.
            Sql("Shop", "UPDATE Versions SET UpdateDate='2020-01-01 00:00:00'");
            Assert.False(Global.newDB.UpToDate());
            using (Host.Answer(DialogResult.OK))
                Global.newDB.SaveUpdateDate();
            Assert.Equal(TemplateJobTests.TemplateDate, Query("SELECT UpdateDate FROM Versions").Rows[0][0]);
            Assert.True(Global.newDB.UpToDate());
        }

        [Fact]
        public void CopyTableMakesTheTemplatesTableWithItsKeyAndIdentityAndCopiesItsRows()
        {
            // The template's COUNTER becomes int identity and TEXT(50) becomes nvarchar.
            WithProducts("", "CREATE TABLE Products ([ID] COUNTER, [Name] TEXT(50), PRIMARY KEY ([ID]))", () =>
            {
                Global.newDB.CopyTable("Products");
                Assert.Equal("ID int key identity, Name nvarchar", Columns("Products"));
                Assert.Equal("1 a, 2 b", Products());

                // The inserted row gets ID 3 from the identity. Copying again with true brings
                // back the deleted row 2 from the template and keeps row 3.
                Query("INSERT INTO Products (Name) VALUES ('c')");
                Query("DELETE FROM Products WHERE ID = 2");
                Global.newDB.CopyTable("Products", true);
                Assert.Equal("1 a, 2 b, 3 c", Products());
            });
        }

        [Fact]
        public void UpdateTableAddsRetypesAndDropsColumnsAndKeepsTheRows()
        {
            // The live table has an extra Old column, lacks Added and Rate, and holds Price as
            // text; the template holds Price as CURRENCY.
            WithProducts("CREATE TABLE Products (ID int NOT NULL PRIMARY KEY, Name nvarchar(50), Price nvarchar(20), Old nvarchar(5));"
                + "INSERT INTO Products VALUES (5, 'a', '1.5', 'x'), (7, 'b', '2', 'y')",
                "CREATE TABLE Products ([ID] INTEGER, [Name] TEXT(50), [Price] CURRENCY, [Added] DATETIME, [Rate] DECIMAL(10,2), PRIMARY KEY ([ID]))", () =>
            {
                Global.newDB.UpdateTable("Products");
                Assert.Equal("ID int key, Name nvarchar, Price money, Added datetime, Rate decimal", Columns("Products"));
                // Columns shows only the type name, so the precision is read from the data file's
                // own column type.
                Assert.Equal("decimal(10,2)", Read("Shop", "SELECT type FROM pragma_table_info('Products') WHERE name='Rate'").Rows[0][0]);
                // Rows 5 and 7 keep their values; Old is gone, and the added columns are empty.
                Assert.Equal("5 a 1.5 , 7 b 2 ", Products());
            });
        }

        [Fact]
        public void DeleteColumnDropsItsIndexFirstAndDeleteTableDropsTheTable()
        {
            Host.Start(SQLServer);
            // The index on Old has to be removed before the column can be dropped.
            Sql("Shop", "CREATE TABLE Products (ID int, Name nvarchar(50), Old nvarchar(5)); CREATE INDEX IX_Old ON Products (Old)");
            Assert.True(Global.newDB.DeleteColumn("Old", "Products"));
            Assert.Equal("ID int, Name nvarchar", Columns("Products"));
            Assert.True(Global.newDB.DeleteTable("Products"));
            Assert.Equal("", Columns("Products"));

            // PermissionCode is referenced by GroupPermission's foreign key, and DeleteTable still
            // drops it.
            Sql("Shop", "CREATE TABLE PermissionCode (Code int PRIMARY KEY); CREATE TABLE GroupPermission (GroupID int, Code int REFERENCES PermissionCode (Code))");
            Assert.True(Global.newDB.DeleteTable("PermissionCode"));
            Assert.Equal("", Columns("PermissionCode"));
        }

        [Fact]
        public void RenameColumnKeepsTheDataAndTakesTheTemplatesType()
        {
            WithProducts("CREATE TABLE Products (ID int, Name nvarchar(20), Cost nvarchar(10)); INSERT INTO Products VALUES (1, 'a', '5')",
                "CREATE TABLE Products ([ID] INTEGER, [Name] TEXT(50), [Price] CURRENCY)", () =>
            {
                // The data of Cost is kept under the new name, and the column takes the template's
                // money type.
                Global.newDB.RenameColumn("Products", "Cost", "Price");
                Assert.Equal("ID int, Name nvarchar, Price money", Columns("Products"));
                Assert.Equal("1 a 5", Products());
            });
        }

        [Fact]
        public void UpdateDefaultDataInsertsTheTemplatesRows()
        {
            Host.Start(SQLServer);
            Sql("Shop", "DELETE FROM Versions");
            // Single also proves the template row was inserted exactly once.
            Global.newDB.UpdateDefaultData("Versions");
            Assert.Equal(VersionName, Query("SELECT Version FROM Versions").Rows.Cast<DataRow>().Single()[0]);
        }

        [Fact]
        public void BacksUpToABakAndRestoresIt()
        {
            Host.Start(SQLServer);
            string backup = Path.Combine(Host.Folder, "backup.bak");
            Assert.True(Global.newDB.BackupTo(backup));
            string unreadable = Path.Combine(Host.Folder, "unreadable.bak");
            File.WriteAllText(unreadable, "not a backup");
            // Restoring a file that is not a backup throws (its message box answered OK), and
            // Shop, read directly, still has its version row.
            using (Host.Answer(DialogResult.OK))
                Assert.ThrowsAny<Exception>(() => Global.newDB.RestorDB(unreadable));
            Assert.Equal(VersionName, Read("Shop", "SELECT Version FROM Versions").Rows[0][0]);

            Sql("Shop", "DELETE FROM Versions");
            // Without its version row, Shop fails the connect check until the good backup is
            // restored.
            Assert.False(Global.newDB.TestConnectDB());

            Assert.True(Global.newDB.RestorDB(backup));
            Assert.True(Global.newDB.TestConnectDB());
        }

        [Fact]
        public void BackupDBWritesABakInTheBackupFolderAndACopyBesideIt()
        {
            Host.Start(SQLServer);
            // FullName gives the folder's absolute path.
            string folder = Directory.CreateDirectory(Path.Combine(Host.Folder, "backups")).FullName;
            TemplateJobTests.WithBackupList(() =>
            {
                TemplateJobTests.AutoBackupDailyTo(folder);
                // Two runs, each with a Yes answer queued, leave Shop.bak and Copy of Shop.bak
                // beside it.
                for (int i = 0; i < 2; i++)
                    using (Host.Answer(DialogResult.Yes))
                        Assert.True(Global.newDB.BackupDB());
            });
            Assert.Equal(new[] { "Copy of Shop.bak", "Shop.bak" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f));
            // The copy is a whole database that still holds the version row.
            Assert.Equal(VersionName, TemplateJobTests.Read(Path.Combine(folder, "Copy of Shop.bak"), "SELECT Version FROM Versions").Rows[0][0]);
        }

        [Fact]
        public void AutoBackupRecordsTheServerAndCountsTheIntervalPerServer()
        {
            Host.Start(SQLServer);
            string folder = Directory.CreateDirectory(Path.Combine(Host.Folder, "backups")).FullName;
            // The file name carries today's date in dd-MM-yyyy form.
            string name = "Shop_" + DateTime.Now.Date.ToString("dd-MM-yyyy") + ".bak";
            string[] servers = null;
            TemplateJobTests.WithBackupList(() =>
            {
                TemplateJobTests.AutoBackupDailyTo(folder);
                // The second run on the same server adds no record, since the daily interval has
                // not passed. After the server name changes, the third run backs up again, as a
                // Copy of file because the name already exists.
                Global.newDB.AutoBackup();
                Global.newDB.AutoBackup();
                Global.newDB.CurrentDB.ServerName = "localhost\\ASDB2005";
                Global.newDB.AutoBackup();
                servers = TemplateJobTests.Read(TemplateJobTests.BackupListFile, "SELECT FileName || ' ' || ServerName FROM BackupList ORDER BY BackupTime")
                    .Rows.Cast<DataRow>().Select(r => (string)r[0]).ToArray();
            });
            Assert.Equal(new[] { name + " " + Host.SqlServer, "Copy of " + name + " localhost\\ASDB2005" }, servers);
            // Only the two recorded backups exist in the folder.
            Assert.Equal(2, Directory.GetFiles(folder).Length);
        }

        [Fact]
        public void TheWebTypeRunsOnTheHostsWebDBConnection()
        {
            Host.Start(SQLServer);
            Host.NewSqlServer("Web");
            // The Web database's version row is changed so that results from it can be told apart
            // from Shop's.
            Sql("Web", "UPDATE Versions SET Version='Web'");
            // With the Web type, GetCommand, Execute and GetConnection all reach the Web database.
            DbCommand cmd = Global.newDB.GetCommand(Global.Config.eDBType.Web);
            cmd.CommandText = "SELECT Version FROM Versions";
            Assert.Equal("Web", Global.newDB.Execute(cmd, null, Global.Config.eDBType.Web).Rows[0][0]);
            using (DbConnection con = Global.newDB.GetConnection(Global.Config.eDBType.Web))
            {
                con.Open();
                cmd.Connection = con;
                Assert.Equal("Web", cmd.ExecuteScalar());
            }
        }
    }
}
