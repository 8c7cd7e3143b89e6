using System;
using System.IO;
using System.Windows.Forms;

using Drarivan.C.Core;

namespace Drarivan.C
{
    /// <summary>
    /// Connect to a database file: the file is tested with TestConnectDB and, when it passes,
    /// becomes the current database in the setting file.
    /// </summary>
    public abstract class FileConnect : UserControl
    {
        private readonly string _filter;
        private readonly TextBox txtFile;

        protected FileConnect(string filter)
        {
            _filter = filter;
            Size = new System.Drawing.Size(460, 90);

            Label lblFile = new Label { Text = "ไฟล์ฐานข้อมูล", Location = new System.Drawing.Point(10, 15), AutoSize = true };
            txtFile = new TextBox { Name = "txtFile", Location = new System.Drawing.Point(100, 12), Width = 310 };
            Button btnBrowse = new Button { Name = "btnBrowse", Text = "...", Location = new System.Drawing.Point(415, 10), Width = 35, Height = 28 };
            Button btnConnect = new Button { Name = "btnConnect", Text = "ตกลง", Location = new System.Drawing.Point(280, 50), Width = 80, Height = 28 };
            Button btnCancel = new Button { Name = "btnCancel", Text = "ยกเลิก", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(370, 50), Width = 80, Height = 28 };
            btnBrowse.Click += Browse;
            btnConnect.Click += Connect;
            btnCancel.Click += (s, e) => FindForm()?.Close();
            Controls.AddRange(new Control[] { lblFile, txtFile, btnBrowse, btnConnect, btnCancel });
        }

        private void Browse(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = _filter })
                if (dlg.ShowDialog() == DialogResult.OK)
                    txtFile.Text = dlg.FileName;
        }

        private void Connect(object sender, EventArgs e)
        {
            string file = txtFile.Text.Trim();
            if (file == "")
                return;
            if (!Global.newDB.TestConnectDB(file))
            {
                Global.UI.MessageBox.Warning.Show("ไม่สามารถติดต่อฐานข้อมูลได้");
                return;
            }
            FileSetting.DB setting = Global.newDB.DBSetting;
            setting.currentDBConnection.CreateFilePath = Path.GetDirectoryName(file);
            setting.currentDBConnection.DatabaseName = Path.GetFileName(file);
            setting.Save();
            frmLookup.Done(this);
        }
    }

    public class uSQLiteConnect : FileConnect
    {
        public uSQLiteConnect() : base("SQLite|*.db") { }
    }

    public class uAccessConnect : FileConnect
    {
        public uAccessConnect() : base("Access|*.mdb") { }
    }
}
