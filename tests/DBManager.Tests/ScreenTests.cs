/*
 * Drives the database screens of Global.newDB.Dialog from start to finish and checks what they
 * leave on disk and in the setting file. Each test calls Host.Start to get a fresh folder and a
 * current database. Run then shows a screen modally and runs steps from its Shown event, or Guard
 * wraps a direct call such as NewDB or SaveAs. Message boxes and file dialogs are answered by
 * Host.Answer timers. A timer must be queued before the click or call that opens its dialog,
 * because that call blocks until the dialog closes. Results are read back afterwards through
 * SavedFile, which rereads the setting file, and through captured message texts.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

using Drarivan.C.Core;
using Drarivan.C.DataObject.BackupList;

namespace DBManager.Tests
{
    /// <summary>
    /// The jobs of the database screens, run through DBManager.dialog as the program runs them:
    /// controls found by name, text typed, buttons clicked, message boxes and file dialogs
    /// answered with Host.Answer.
    /// </summary>
    public class ScreenTests
    {
        /// <summary>
        /// Constants, so the backends can appear in InlineData attributes.
        /// </summary>
        const Global.Config.eDBType SQLite = Global.Config.eDBType.SQLite;
        const Global.Config.eDBType Access = Global.Config.eDBType.Access;
        const Global.Config.eDBType SQLServer = Global.Config.eDBType.SQLServer;

        [Theory]
        [InlineData(SQLite)]
        [InlineData(Access)]
        public void DBConnectScreenMakesThePickedFileCurrentAndRefusesOneWithoutItsVersion(Global.Config.eDBType type)
        {
            // current is the full path of the file that the setting file names at the start.
            string current = Host.Start(type);
            string other = NewDB(type, "other");
            // Emptying Versions is what makes the connect check refuse this file.
            string bad = WithoutVersion(NewDB(type, "bad"));
            string refusal = null, afterRefusal = null;

            DialogResult result = Run(Global.newDB.Dialog.DBConnect, form =>
            {
                Type(form, "txtFile", bad);
                // Queued before the click, because btnConnect does not return until the refusal
                // box is closed; the box's text is kept for the assert.
                Host.Answer(DialogResult.OK, seen: box => refusal = TextOf(box));
                Click(form, "btnConnect");
                // Read while the screen is still open, so it shows the state right after the
                // refusal.
                afterRefusal = SavedFile();

                // This timer answers the file dialog opened by btnBrowse by typing other's path
                // and pressing OK; btnConnect then uses the picked path.
                Host.Answer(DialogResult.OK, other);
                Click(form, "btnBrowse");
                Click(form, "btnConnect");
            });

            Assert.Equal("ไม่สามารถติดต่อฐานข้อมูลได้", refusal);
            // The refused file did not replace the current one in the setting file.
            Assert.Equal(current, afterRefusal);
            Assert.Equal(DialogResult.OK, result);
            // The setting file now names the picked file (its folder plus its name).
            Assert.Equal(other, SavedFile());
        }

        [Theory]
        [InlineData(SQLite)]
        [InlineData(Access)]
        public void BackupScreenBacksUpSavesTheAutomaticSettingAndRestores(Global.Config.eDBType type)
        {
            string current = Host.Start(type);
            // The backup file takes the current file's extension, so on Access it is backup.mdb.
            string backup = Path.Combine(Host.Folder, "backup" + Path.GetExtension(current));
            string failed = null, restored = null;
            Setting setting = new Setting();
            DialogResult result = DialogResult.None;
            // Both the screen and setting.Load run inside TemplateJobTests.WithBackupList, so Load
            // reads back the automatic-backup setting that btnSaveSetting wrote during the same
            // call.
            TemplateJobTests.WithBackupList(() =>
            {
                result = Run(Global.newDB.Dialog.BackupDB, form =>
                {
                    // A path inside a folder that does not exist makes the first backup fail; its
                    // message is captured.
                    Type(form, "txtBackupFile", Path.Combine(Host.Folder, "missing", "backup.db"));
                    Host.Answer(DialogResult.OK, seen: box => failed = TextOf(box));
                    Click(form, "btnBackup");

                    // The browse dialog is answered with backup's path, and the next OK answers
                    // the box shown after a successful backup.
                    Host.Answer(DialogResult.OK, backup);
                    Click(form, "btnBrowseBackup");
                    Host.Answer(DialogResult.OK);
                    Click(form, "btnBackup");

                    // Weekly automatic backup into the test folder; the OK answers the box shown
                    // after btnSaveSetting.
                    Find<CheckBox>(form, "chkAutoBackup").Checked = true;
                    Find<RadioButton>(form, "rdoWeekly").Checked = true;
                    Type(form, "txtBackUpPath", Host.Folder);
                    Host.Answer(DialogResult.OK);
                    Click(form, "btnSaveSetting");

                    // Restores from the file just backed up; the last assert shows the restored
                    // file then becomes current.
                    Type(form, "txtRestoreFile", backup);
                    Host.Answer(DialogResult.OK, seen: box => restored = TextOf(box));
                    Click(form, "btnRestore");
                });
                setting.Load();
            });

            Assert.Equal("ไม่สามารถสำรองไฟล์ฐานข้อมูลได้", failed);
            // The backup is a byte-for-byte copy of the current file.
            Assert.Equal(File.ReadAllBytes(current), File.ReadAllBytes(backup));
            // Checking rdoWeekly leaves Daily false.
            Assert.True(setting.AutoBackup && setting.Weekly && !setting.Daily);
            Assert.Equal(Host.Folder, setting.BackUpPath);
            Assert.Equal("นำฐานข้อมูลกลับ สำเร็จ", restored);
            Assert.Equal(DialogResult.OK, result);
            Assert.Equal(backup, SavedFile());
        }

        [Fact]
        public void StandardEditionBackupScreenOnlyRestoresAndShowsWhyARestoreIsRefused()
        {
            // The Standard edition builds a restore-only version of the backup screen.
            string current = Host.Start(SQLite, edition: Global.Config.eEdition.Standard);
            string backup = Host.NewSqlite("backup.db");
            string bad = WithoutVersion(Host.NewSqlite("bad.db"));
            bool offersBackup = true;
            string refusal = null, afterRefusal = null;

            DialogResult result = Run(Global.newDB.Dialog.BackupDB, form =>
            {
                // Searches all child controls; false means the Standard screen has no btnBackup at
                // all.
                offersBackup = form.Controls.Find("btnBackup", true).Any();
                Type(form, "txtRestoreFile", bad);
                Host.Answer(DialogResult.OK, seen: box => refusal = TextOf(box));
                Click(form, "btnRestore");
                // Read before the second restore, to show that the refused restore left the
                // current file in place.
                afterRefusal = SavedFile();

                // The restore file is picked through btnBrowseRestore's file dialog this time,
                // then the success box is answered OK.
                Host.Answer(DialogResult.OK, backup);
                Click(form, "btnBrowseRestore");
                Host.Answer(DialogResult.OK);
                Click(form, "btnRestore");
            });

            Assert.False(offersBackup);
            Assert.Equal("ไม่สามารถ Restore ฐานข้อมูลนี้ได้ เนื่องจากไม่สามารถติดต่อฐานได้", refusal);
            Assert.Equal(current, afterRefusal);
            Assert.Equal(DialogResult.OK, result);
            // After the restore, the setting file names backup.db itself as the current database.
            Assert.Equal(backup, SavedFile());
        }

        [Theory]
        [InlineData(SQLite)]
        [InlineData(Access)]
        public void NewDBMakesTheDatabaseAndAnsweredYesMakesItCurrent(Global.Config.eDBType type)
        {
            Host.Start(type);
            // The file name's extension follows the backend: .db on SQLite, .mdb on Access.
            string file = Path.Combine(Host.Folder, type == SQLite ? "NewShop.db" : "NewShop.mdb");
            bool made = false;

            // NewDB shows its own dialogs, so there is no Run here; Guard only bounds the wait.
            Guard(() =>
            {
                // Three timers run at the same time, each answering the first visible modal form
                // that has a button for its result and then stopping. One fills in file and
                // presses OK on the file dialog, one answers Yes, and one presses OK on a message
                // box.
                Host.Answer(DialogResult.OK, file);
                Host.Answer(DialogResult.Yes);
                Host.Answer(DialogResult.OK);
                made = Global.newDB.Dialog.NewDB();
            });

            Assert.True(made);
            // The new file passes the same check that DBConnect applies.
            Assert.True(Global.newDB.TestConnectDB(file));
            Assert.Equal(file, SavedFile());
        }

        [Fact]
        public void DeclinedOverwriteOfANewDatabaseMakesNothing()
        {
            Host.Start(SQLite);
            // An existing New.db is picked in the file dialog; the No answer declines overwriting
            // it.
            string existing = Host.NewSqlite("New.db");
            bool told = false, made = true;
            // The outer OK timer, disposed by using once Guard returns, catches any OK message box
            // shown after the decline; told stays false only if none was shown.
            using (Host.Answer(DialogResult.OK, seen: box => told = true))
                Guard(() =>
                {
                    Host.Answer(DialogResult.OK, existing);
                    Host.Answer(DialogResult.No);
                    made = Global.newDB.Dialog.NewDB();
                });
            // Declining makes NewDB return false.
            Assert.False(made);
            Assert.False(told);
        }

        [Fact]
        public void SaveAsCopiesTheAccessDatabaseAndMakesTheCopyCurrent()
        {
            string current = Host.Start(Access);
            string copy = Path.Combine(Host.Folder, "copy.mdb");
            bool saved = false;

            Guard(() =>
            {
                // The file dialog gets copy's path, and the following OK closes the box shown
                // after saving.
                Host.Answer(DialogResult.OK, copy);
                Host.Answer(DialogResult.OK);
                saved = Global.newDB.Dialog.SaveAs();
            });

            Assert.True(saved);
            // The copy is byte-for-byte equal to the current database.
            Assert.Equal(File.ReadAllBytes(current), File.ReadAllBytes(copy));
            Assert.Equal(copy, SavedFile());
        }

        [Fact]
        public void SqlServerConnectScreenListsTheDatabasesThatPassTheCheckAndSavesThePick()
        {
            // Start restores Shop; Other and Old are restored beside it on the same instance.
            Host.Start(SQLServer);
            Host.NewSqlServer("Other");
            // Old loses its version row, so it should not pass the check and should be left out of
            // the list.
            SqlServerJobTests.Sql(Host.NewSqlServer("Old"), "DELETE FROM Versions");
            string[] servers = null, databases = null;

            DialogResult result = Run(Global.newDB.Dialog.DBConnect, form =>
            {
                // DropDown raises the drop-down event, so the screen fills the server list just as
                // a click would.
                servers = DropDown(form, "cboServer");
                // The server is put in the combo's text before cboDatabase's list is opened.
                Type(form, "cboServer", servers.First());
                databases = DropDown(form, "cboDatabase");
                Type(form, "cboDatabase", "Other");
                Click(form, "btnConnect");
            });

            Assert.Equal(new[] { Host.SqlServer }, servers);
            // Only Other and Shop are listed; Old, with no version row, is not.
            Assert.Equal(new[] { "Other", "Shop" }, databases);
            Assert.Equal(DialogResult.OK, result);
            // Both values come from the setting file, reread from disk.
            Assert.Equal(Host.SqlServer + " Other", Host.Saved().ServerName + " " + Host.Saved().DatabaseName);
        }

        [Fact]
        public void SqlServerNewDBScreenMakesAConnectableDatabaseInTheChosenFolder()
        {
            Host.Start(SQLServer);

            Guard(() =>
            {
                // Queued before NewDB, which shows the SQL Server new-database form modally; the
                // steps fill it in and click btnCreate.
                OnNextForm(form =>
                {
                    Type(form, "cboServer", Host.SqlServer);
                    Type(form, "txtDatabaseName", "NewShop");
                    Type(form, "txtPath", Host.Folder);
                    Click(form, "btnCreate");
                });
                Assert.True(Global.newDB.Dialog.NewDB());
                // A second run is cancelled, and NewDB then returns false.
                OnNextForm(form => Click(form, "btnCancel"));
                Assert.False(Global.newDB.Dialog.NewDB());
            });

            // The data file is named after the typed database name and placed in the typed folder.
            Assert.True(File.Exists(Path.Combine(Host.Folder, "NewShop.mdf")));
            Assert.True(Global.newDB.TestConnectDB("NewShop", Host.SqlServer));
        }

        [Theory]
        [InlineData("127.0.0.1", false)]
        [InlineData("localhost", true)]
        public void SqlServerBackupScreenBacksUpOnlyOnTheServerAndRestores(string machine, bool onTheServer)
        {
            Host.Start(SQLServer);
            Drarivan.C.FileSetting.DB setting = new Drarivan.C.FileSetting.DB(Global.Config.dbSettingFile);
            setting.currentDBConnection.ServerName = machine + "\\ASDB2005";
            setting.Save();
            string backup = Path.Combine(Host.Folder, "backup.bak");
            // Backed up while Shop is intact; emptying Versions afterwards makes the connect check
            // fail until the restore brings the row back (last assert).
            Assert.True(Global.newDB.BackupTo(backup));
            SqlServerJobTests.Sql("Shop", "DELETE FROM Versions");
            string told = null, restored = null;
            // Starts opposite to the expected value, so the assert fails if the step never runs.
            bool offersBackup = !onTheServer;

            Form screen = null;
            // Reading the BackupDB property may already show the warning, so the Answer timer
            // covers just that read; told stays null if no box appeared.
            using (Host.Answer(DialogResult.OK, seen: box => told = TextOf(box)))
                screen = Global.newDB.Dialog.BackupDB;
            DialogResult result = Run(screen, form =>
            {
                offersBackup = form.Controls.Find("btnBackup", true).Any();
                Type(form, "txtRestoreFile", backup);
                Host.Answer(DialogResult.OK, seen: box => restored = TextOf(box));
                Click(form, "btnRestore");
            });

            Assert.Equal(onTheServer ? null : "ไม่สามารถสำรองข้อมูลได้ เนื่องจากไม่ได้เปิดโปรแกรมจากเครื่อง Server", told);
            Assert.Equal(onTheServer, offersBackup);
            Assert.Equal("นำฐานข้อมูลกลับ สำเร็จ", restored);
            Assert.Equal(DialogResult.OK, result);
            Assert.True(Global.newDB.TestConnectDB());
        }

        // ---- helpers

        static string NewDB(Global.Config.eDBType type, string name)
        {
            // Any type other than SQLite gets an Access file.
            return type == SQLite ? Host.NewSqlite(name + ".db") : Host.NewAccess(name + ".mdb");
        }

        /// <summary>
        /// The database file less its version row (Access files are SQLite files here).
        /// </summary>
        static string WithoutVersion(string file)
        {
            // Removing the version row is what the connect and restore checks refuse.
            SqliteJobTests.Sql(file, "DELETE FROM Versions");
            return file;
        }

        static string SavedFile()
        {
            // Saved rereads the setting file on each call, so this shows what is on disk now.
            return Path.Combine(Host.Saved().CreateFilePath, Host.Saved().DatabaseName);
        }

        static T Find<T>(Form form, string name) where T : Control
        {
            // Single throws unless exactly one control of that name exists anywhere in the form,
            // nested controls included.
            return (T)form.Controls.Find(name, true).Single();
        }

        static void Type(Form form, string name, string text) { Find<Control>(form, name).Text = text; }

        /// <summary>
        /// Opens the list of a combo box, as a click on its arrow does, and gives its items.
        /// </summary>
        static string[] DropDown(Form form, string name)
        {
            ComboBox combo = Find<ComboBox>(form, name);
            // OnDropDown is protected, so reflection is used to call it and run the screen's
            // drop-down handlers that fill Items.
            typeof(ComboBox).GetMethod("OnDropDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(combo, new object[] { EventArgs.Empty });
            return combo.Items.Cast<object>().Select(i => i.ToString()).ToArray();
        }

        /// <summary>
        /// Runs steps on the next modal form the program shows.
        /// </summary>
        static void OnNextForm(Action<Form> steps)
        {
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // A Windows Forms timer ticks on the UI message loop, so it still fires while
                // ShowDialog is blocking the call that opened the form.
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Modal);
                if (form == null)
                    return;
                // Stopped before the steps, so they run only once even if they open further forms.
                timer.Stop();
                steps(form);
            };
            timer.Start();
        }
        static void Click(Form form, string name) { Find<Button>(form, name).PerformClick(); }

        /// <summary>
        /// The text of a Mono message box.
        /// </summary>
        static string TextOf(Form box)
        {
            FieldInfo text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            // If that private field is absent, the form's Text, its caption, is returned instead.
            return text != null ? (string)text.GetValue(box) : box.Text;
        }

        /// <summary>
        /// Shows the screen's form modally, as the program does, and runs steps on it once shown;
        /// a form the steps leave open is closed. Returns the form's result.
        /// </summary>
        static DialogResult Run(Form form, Action<Form> steps)
        {
            DialogResult result = DialogResult.None;
            Guard(() =>
            {
                Exception failure = null;
                form.Shown += (s, e) =>
                {
                    // A step's exception is caught here, inside the modal loop, and is rethrown
                    // after ShowDialog returns, with the step's message.
                    try { steps(form); }
                    catch (Exception ex) { failure = ex; }
                    // Steps that end the form (such as btnConnect closing it with OK) set its
                    // result; any other form is closed here, which ends ShowDialog with Cancel.
                    if (form.DialogResult == DialogResult.None)
                        form.Close();
                };
                result = form.ShowDialog();
                if (failure != null)
                    throw new Exception("A step failed: " + failure.Message, failure);
            });
            return result;
        }

        /// <summary>
        /// Runs act; a dialog still unanswered after a minute is closed and fails the test.
        /// </summary>
        static void Guard(Action act)
        {
            bool timedOut = false;
            // 60000 ms, one minute.
            Timer watchdog = new Timer { Interval = 60000 };
            watchdog.Tick += (s, e) =>
            {
                watchdog.Stop();
                timedOut = true;
                // Reversed, so the newest forms, the dialogs on top, are closed before the forms
                // that opened them.
                foreach (Form f in Application.OpenForms.Cast<Form>().Reverse().ToList())
                    f.Close();
            };
            watchdog.Start();
            // The watchdog is stopped in finally, so it cannot close forms in a later test.
            try { act(); }
            finally { watchdog.Stop(); }
            // Checked after act returns, so a dialog that hung fails the test instead of blocking
            // the run.
            Assert.False(timedOut, "a dialog was left unanswered");
        }
    }
}
