using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using Drarivan.C.Core;
using Drarivan.C.FileSetting;
using Microsoft.SqlServer.Management.Smo;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DBManager.Tests
{
    /// <summary>
    /// Does the hosting program's part for a test: a folder of its own, a database made from the
    /// shipped files, a setting file naming it, Global.Config set and a fresh Global.newDB.
    /// </summary>
    static class Host
    {
        public static string Folder { get; private set; }

        /// <summary>
        /// The host program's assembly, where DBManager looks for a product's data objects
        /// (Shop.C.DataObject.Products), is the test assembly.
        /// </summary>
        static Host()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
                new System.Reflection.AssemblyName(e.Name).Name == "Drarivan.Shop.C" ? typeof(Host).Assembly : null;
            // Mono's file dialogs may open on the desktop folder and stop on a message box when
            // it is missing, as it is on a bare machine.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dbm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A copy of a shipped data file (DB/New.dbl, db/Template.adt, ...) in the test folder.
        /// </summary>
        public static string CopyOf(string shipped, string name)
        {
            string file = Path.Combine(Folder, name);
            File.Copy(Path.Combine(Application.StartupPath, shipped), file, true);
            return file;
        }

        public static string NewSqlite(string name = "shop.db") { return CopyOf("DB/New.dbl", name); }
        public static string NewAccess(string name = "shop.mdb") { return CopyOf("db/Template.adt", name); }

        /// <summary>
        /// This machine's SQL Server instance ASDB2005, the code's default: on the stand-in, a
        /// folder server/ASDB2005 in the test folder, named by SQLSERVER_STANDIN_DIR.
        /// </summary>
        public static string SqlServer
        {
            get { return Environment.MachineName + "\\ASDB2005"; }
        }

        /// <summary>
        /// A database on SqlServer restored from the shipped DB/New.bak, its files in the test
        /// folder; returns its name.
        /// </summary>
        public static string NewSqlServer(string name = "Shop")
        {
            string server = Path.Combine(Folder, "server");
            Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_DIR", server);
            Directory.CreateDirectory(Path.Combine(server, "ASDB2005"));
            Restore restore = new Restore { Database = name };
            restore.Devices.AddDevice(Path.Combine(Application.StartupPath, "DB", "New.bak"), DeviceType.File);
            restore.RelocateFiles.Add(new RelocateFile { LogicalFileName = "New", PhysicalFileName = Folder + "\\" + name + ".mdf" });
            restore.RelocateFiles.Add(new RelocateFile { LogicalFileName = "New_log", PhysicalFileName = Folder + "\\" + name + "_log.ldf" });
            restore.SqlRestore(new Server(SqlServer));
            return name;
        }

        /// <summary>
        /// Starts the "program" on a new folder with the database made by makeDB (a file, or on
        /// SQL Server a database name) as its current database.
        /// </summary>
        public static string Start(Global.Config.eDBType type, Func<string> makeDB = null,
            Global.Config.eEdition edition = Global.Config.eEdition.Professional)
        {
            Folder = NewFolder();
            string dbFile = makeDB != null ? makeDB() : type == Global.Config.eDBType.Access ? NewAccess()
                : type == Global.Config.eDBType.SQLServer ? NewSqlServer() : NewSqlite();
            Global.Config.dbSettingFile = Path.Combine(Folder, "DBSetting.xml");
            DB setting = new DB(Global.Config.dbSettingFile);
            setting.currentDBConnection.CreateFilePath = Path.GetDirectoryName(dbFile);
            setting.currentDBConnection.DatabaseName = Path.GetFileName(dbFile);
            if (type == Global.Config.eDBType.SQLServer)
                setting.currentDBConnection.ServerName = SqlServer;
            setting.Save();
            Global.Config.DatabaseType = type;
            Global.Config.CompanyName = "Drarivan";
            Global.Config.ProductName = "Shop";
            Global.Config.ProductVersion = "4.5";
            Global.Config.Edition = edition;
            Global.Config.usedLinkDB = null;
            Global.newDB = null;
            return dbFile;
        }

        /// <summary>
        /// A database setting file read afresh from disk.
        /// </summary>
        public static DB.CurrentDBConnection Saved()
        {
            return new DB(Global.Config.dbSettingFile).currentDBConnection;
        }

        /// <summary>
        /// Answers the next modal message box or dialog on this thread by clicking the button
        /// that gives result (or, for a file dialog, by setting the file name first: Mono's file
        /// dialogs answer OK with their Open or Save button). seen, when given, is shown the form
        /// before the click.
        /// </summary>
        public static Timer Answer(DialogResult result, string fileName = null, Action<Form> seen = null)
        {
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!form.Visible || !form.Modal)
                        continue;
                    Button button = AllControls(form).OfType<Button>().FirstOrDefault(b => b.DialogResult == result)
                        ?? AllControls(form).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == result.ToString())
                        ?? (fileName != null && result == DialogResult.OK
                            ? AllControls(form).OfType<Button>().FirstOrDefault(b => b.Text == "Open" || b.Text == "Save") : null);
                    if (button == null)
                        continue;
                    if (fileName != null)
                    {
                        TextBox box = AllControls(form).OfType<TextBox>().FirstOrDefault();
                        ComboBox combo = AllControls(form).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle != ComboBoxStyle.DropDownList);
                        if (combo != null) combo.Text = fileName; else if (box != null) box.Text = fileName;
                    }
                    timer.Stop();
                    seen?.Invoke(form);
                    button.PerformClick();
                    return;
                }
            };
            timer.Start();
            return timer;
        }

        private static System.Collections.Generic.IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control child in AllControls(c))
                    yield return child;
            }
        }
    }
}
