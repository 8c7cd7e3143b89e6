/*
 * Creates a new database on a SQL Server. The server box is filled once from ListServerName on its
 * first drop-down and can also be typed into. The folder box is filled from a folder dialog or by
 * typing. Create requires all three values, makes the folder end with a backslash and passes them
 * to CreateNewDB. It turns a false result into an exception, so a false result and any thrown
 * error end at the same warning.
 */
using System;
using System.Windows.Forms;

using Drarivan.C.Core;

namespace Drarivan.C
{
    /// <summary>
    /// A new database on a SQL Server: server, database name and the server folder of its files
    /// go to SQLServer.CreateNewDB.
    /// </summary>
    public class uSQLNewDB : UserControl
    {
        private readonly ComboBox cboServer;
        private readonly TextBox txtDatabaseName;
        private readonly TextBox txtPath;

        public uSQLNewDB()
        {
            Size = new System.Drawing.Size(440, 150);

            Label lblServer = new Label { Text = "Server", Location = new System.Drawing.Point(10, 15), AutoSize = true };
            cboServer = new ComboBox { Name = "cboServer", Location = new System.Drawing.Point(110, 12), Width = 320 };
            Label lblDatabaseName = new Label { Text = "ชื่อฐานข้อมูล", Location = new System.Drawing.Point(10, 47), AutoSize = true };
            txtDatabaseName = new TextBox { Name = "txtDatabaseName", Location = new System.Drawing.Point(110, 44), Width = 320 };
            Label lblPath = new Label { Text = "ที่เก็บไฟล์", Location = new System.Drawing.Point(10, 79), AutoSize = true };
            txtPath = new TextBox { Name = "txtPath", Location = new System.Drawing.Point(110, 76), Width = 280 };
            Button btnBrowsePath = new Button { Name = "btnBrowsePath", Text = "...", Location = new System.Drawing.Point(395, 74), Width = 35, Height = 28 };
            Button btnCreate = new Button { Name = "btnCreate", Text = "สร้าง", Location = new System.Drawing.Point(260, 112), Width = 80, Height = 28 };
            Button btnCancel = new Button { Name = "btnCancel", Text = "ยกเลิก", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(350, 112), Width = 80, Height = 28 };
            cboServer.DropDown += ListServer;
            btnBrowsePath.Click += BrowsePath;
            btnCreate.Click += Create;
            btnCancel.Click += (s, e) => FindForm()?.Close();
            Controls.AddRange(new Control[] { lblServer, cboServer, lblDatabaseName, txtDatabaseName, lblPath, txtPath, btnBrowsePath, btnCreate, btnCancel });
        }

        private void ListServer(object sender, EventArgs e)
        {
            // The list is loaded only while it is empty, so the server query runs once unless it
            // returned no rows.
            if (cboServer.Items.Count > 0)
                return;
            foreach (System.Data.DataRow dr in Global.newDB.SqlDB.ListServerName().Rows)
                cboServer.Items.Add(dr["Name"].ToString());
        }

        private void BrowsePath(object sender, EventArgs e)
        {
            // On cancel the folder box keeps its text.
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                if (dlg.ShowDialog() == DialogResult.OK)
                    txtPath.Text = dlg.SelectedPath;
        }

        private void Create(object sender, EventArgs e)
        {
            // The server text is used as shown, while the name and the folder are trimmed. A name
            // or folder of spaces only therefore counts as missing, and Create does nothing.
            string server = cboServer.Text;
            string name = txtDatabaseName.Text.Trim();
            string folder = txtPath.Text.Trim();
            if (server == "" || name == "" || folder == "")
                return;
            // CreateNewDB appends the name to the folder directly.
            if (!folder.EndsWith("\\"))
                folder += "\\";
            try
            {
                if (!Global.newDB.SqlDB.CreateNewDB(server, name, folder))
                    throw new Exception("ไม่สามารถสร้างฐานข้อมูลใหม่ได้");
            }
            catch (Exception ex)
            {
                Global.UI.MessageBox.Warning.Show(ex.Message);
                // Returning keeps frmLookup.Done for a database that was created, and the entries
                // stay for another try.
                return;
            }
            frmLookup.Done(this);
        }
    }
}
