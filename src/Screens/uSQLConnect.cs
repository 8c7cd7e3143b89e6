/*
 * Picks a SQL Server and one of its databases and stores them as the current connection. The
 * server list is loaded once, on its first drop-down. The database list is reloaded on every
 * drop-down from whatever server text is shown, typed or picked. Connect tests the pair, and only
 * when the test succeeds does it write both names into DBSetting.currentDBConnection, save the
 * setting and call frmLookup.Done.
 */
using System;
using System.Windows.Forms;

using Drarivan.C.Core;

namespace Drarivan.C
{
    /// <summary>
    /// Connect to a database on a SQL Server: the server and the database are picked from the
    /// lists SQLServer gives, tested, and saved as the current database.
    /// </summary>
    public class uSQLConnect : UserControl
    {
        private readonly ComboBox cboServer;
        private readonly ComboBox cboDatabase;

        public uSQLConnect()
        {
            Size = new System.Drawing.Size(400, 120);

            Label lblServer = new Label { Text = "Server", Location = new System.Drawing.Point(10, 15), AutoSize = true };
            cboServer = new ComboBox { Name = "cboServer", Location = new System.Drawing.Point(100, 12), Width = 290 };
            Label lblDatabase = new Label { Text = "ฐานข้อมูล", Location = new System.Drawing.Point(10, 47), AutoSize = true };
            cboDatabase = new ComboBox { Name = "cboDatabase", Location = new System.Drawing.Point(100, 44), Width = 290 };
            Button btnConnect = new Button { Name = "btnConnect", Text = "ตกลง", Location = new System.Drawing.Point(220, 82), Width = 80, Height = 28 };
            Button btnCancel = new Button { Name = "btnCancel", Text = "ยกเลิก", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(310, 82), Width = 80, Height = 28 };
            cboServer.DropDown += ListServer;
            cboDatabase.DropDown += ListDatabase;
            btnConnect.Click += Connect;
            // FindForm is null while the control sits on no form, and the null-conditional call
            // then does nothing.
            btnCancel.Click += (s, e) => FindForm()?.Close();
            Controls.AddRange(new Control[] { lblServer, cboServer, lblDatabase, cboDatabase, btnConnect, btnCancel });
        }

        private void ListServer(object sender, EventArgs e)
        {
            // Once the list has items it is not queried again, so servers that come up later are
            // not shown. A query that gave no rows is run again on the next drop-down.
            if (cboServer.Items.Count > 0)
                return;
            foreach (System.Data.DataRow dr in Global.newDB.SqlDB.ListServerName().Rows)
                cboServer.Items.Add(dr["Name"].ToString());
        }

        private void ListDatabase(object sender, EventArgs e)
        {
            // The list is cleared before the check, so with no server it is empty rather than
            // holding the previous server's databases.
            cboDatabase.Items.Clear();
            if (cboServer.Text == "")
                return;
            try
            {
                foreach (System.Data.DataRow dr in Global.newDB.SqlDB.ListDatabaseName(cboServer.Text).Rows)
                    cboDatabase.Items.Add(dr["DatabaseName"].ToString());
            }
            catch (Exception ex)
            {
                // The detail goes only to the console and the user sees a general message. Names
                // added before the failure stay in the list.
                Console.WriteLine(ex.Message);
                Global.UI.MessageBox.Warning.Show("ไม่สามารถติดต่อ Server ฐานข้อมูลได้");
            }
        }

        private void Connect(object sender, EventArgs e)
        {
            if (cboServer.Text == "" || cboDatabase.Text == "")
                return;
            bool connected;
            try
            {
                connected = Global.newDB.SqlDB.TestConnect(cboDatabase.Text, cboServer.Text);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // An exception from TestConnect counts as a failed test, so both cases end at the
                // same warning and nothing is saved.
                connected = false;
            }
            if (!connected)
            {
                Global.UI.MessageBox.Warning.Show("ไม่สามารถติดต่อฐานข้อมูลได้");
                return;
            }
            FileSetting.sqlDB setting = Global.newDB.SqlDB.DBSetting;
            setting.currentDBConnection.ServerName = cboServer.Text;
            setting.currentDBConnection.DatabaseName = cboDatabase.Text;
            setting.Save();
            frmLookup.Done(this);
        }
    }
}
