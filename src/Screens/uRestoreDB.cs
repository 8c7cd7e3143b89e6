/*
 * Lets the user pick a backup file and restore the current database from it. Browse fills the path
 * box through an open-file dialog whose filter follows the configured database type. Restore
 * passes the trimmed path to Global.newDB.RestorDB and turns a false result into an exception, so
 * a false result and any exception RestorDB throws end at the same warning.
 */
using System;
using System.Windows.Forms;

using Drarivan.C.Core;

namespace Drarivan.C
{
    /// <summary>
    /// Restore: a backup file goes to DBManager.RestorDB; a restore that fails shows why, one
    /// that succeeds closes the form.
    /// </summary>
    public class uRestoreDB : UserControl
    {
        private readonly TextBox txtRestoreFile;

        public uRestoreDB()
        {
            Size = new System.Drawing.Size(460, 80);

            Label lblRestoreFile = new Label { Text = "ไฟล์สำรองข้อมูล", Location = new System.Drawing.Point(10, 15), AutoSize = true };
            txtRestoreFile = new TextBox { Name = "txtRestoreFile", Location = new System.Drawing.Point(110, 12), Width = 300 };
            Button btnBrowseRestore = new Button { Name = "btnBrowseRestore", Text = "...", Location = new System.Drawing.Point(415, 10), Width = 35, Height = 28 };
            Button btnRestore = new Button { Name = "btnRestore", Text = "นำข้อมูลกลับ", Location = new System.Drawing.Point(340, 45), Width = 110, Height = 28 };
            btnBrowseRestore.Click += Browse;
            btnRestore.Click += Restore;
            Controls.AddRange(new Control[] { lblRestoreFile, txtRestoreFile, btnBrowseRestore, btnRestore });
        }

        /// <summary>
        /// The backup files of the configured database type.
        /// </summary>
        internal static string Filter
        {
            get
            {
                // Any database type other than SQL Server and Access, an unknown one included,
                // gets the SQLite filter. For Access the dialog lists only *.mdb files.
                switch (Global.Config.DatabaseType)
                {
                    case Global.Config.eDBType.SQLServer:
                        return "SQL Server Backup|*.bak";
                    case Global.Config.eDBType.Access:
                        return "Access|*.mdb";
                    default:
                        return "SQLite|*.db";
                }
            }
        }

        private void Browse(object sender, EventArgs e)
        {
            // On cancel the path box keeps its text.
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = Filter })
                if (dlg.ShowDialog() == DialogResult.OK)
                    txtRestoreFile.Text = dlg.FileName;
        }

        private void Restore(object sender, EventArgs e)
        {
            // The path is trimmed, so a path of spaces only counts as empty, and then nothing
            // happens and no message is shown.
            string file = txtRestoreFile.Text.Trim();
            if (file == "")
                return;
            try
            {
                if (!Global.newDB.RestorDB(file))
                    throw new Exception("นำฐานข้อมูลกลับ ไม่สำเร็จ");
            }
            catch (Exception ex)
            {
                Global.UI.MessageBox.Warning.Show(ex.Message);
                // Returning here keeps the success message and frmLookup.Done for a restore that
                // worked.
                return;
            }
            Global.UI.MessageBox.Show("นำฐานข้อมูลกลับ สำเร็จ");
            frmLookup.Done(this);
        }
    }
}
