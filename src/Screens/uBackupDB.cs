using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

using Drarivan.C.Core;
using Drarivan.C.DataObject.BackupList;

namespace Drarivan.C
{
    /// <summary>
    /// Backup: copies the current database to a chosen file (DBManager.BackupTo), edits and
    /// saves the automatic backup Setting, and restores as uRestoreDB (which it holds).
    /// </summary>
    public class uBackupDB : UserControl
    {
        private readonly Setting _setting = new Setting();
        private readonly TextBox txtBackupFile;
        private readonly CheckBox chkAutoBackup;
        private readonly RadioButton rdoDaily;
        private readonly RadioButton rdoWeekly;
        private readonly RadioButton rdoMonthly;
        private readonly TextBox txtBackUpPath;

        public uBackupDB()
        {
            Size = new Size(480, 335);

            GroupBox grpBackup = new GroupBox { Text = "สำรองข้อมูล", Location = new Point(5, 5), Size = new Size(470, 90) };
            Label lblBackupFile = new Label { Text = "บันทึกไปที่", Location = new Point(10, 25), AutoSize = true };
            txtBackupFile = new TextBox { Name = "txtBackupFile", Location = new Point(110, 22), Width = 305 };
            Button btnBrowseBackup = new Button { Name = "btnBrowseBackup", Text = "...", Location = new Point(420, 20), Width = 35, Height = 28 };
            Button btnBackup = new Button { Name = "btnBackup", Text = "สำรองข้อมูล", Location = new Point(345, 50), Width = 110, Height = 28 };
            btnBrowseBackup.Click += BrowseBackup;
            btnBackup.Click += Backup;
            grpBackup.Controls.AddRange(new Control[] { lblBackupFile, txtBackupFile, btnBrowseBackup, btnBackup });

            GroupBox grpAuto = new GroupBox { Text = "สำรองข้อมูลอัตโนมัติ", Location = new Point(5, 100), Size = new Size(470, 120) };
            chkAutoBackup = new CheckBox { Name = "chkAutoBackup", Text = "สำรองข้อมูลอัตโนมัติ", Location = new Point(10, 22), AutoSize = true };
            rdoDaily = new RadioButton { Name = "rdoDaily", Text = "ทุกวัน", Location = new Point(30, 46), Size = new Size(95, 26) };
            rdoWeekly = new RadioButton { Name = "rdoWeekly", Text = "ทุกสัปดาห์", Location = new Point(130, 46), Size = new Size(110, 26) };
            rdoMonthly = new RadioButton { Name = "rdoMonthly", Text = "ทุกเดือน", Location = new Point(250, 46), Size = new Size(95, 26) };
            Label lblBackUpPath = new Label { Text = "ที่เก็บไฟล์", Location = new Point(10, 85), AutoSize = true };
            txtBackUpPath = new TextBox { Name = "txtBackUpPath", Location = new Point(110, 82), Width = 210 };
            Button btnBrowseBackUpPath = new Button { Name = "btnBrowseBackUpPath", Text = "...", Location = new Point(325, 80), Width = 35, Height = 28 };
            Button btnSaveSetting = new Button { Name = "btnSaveSetting", Text = "บันทึก", Location = new Point(375, 80), Width = 80, Height = 28 };
            btnBrowseBackUpPath.Click += BrowseBackUpPath;
            btnSaveSetting.Click += SaveSetting;
            grpAuto.Controls.AddRange(new Control[] { chkAutoBackup, rdoDaily, rdoWeekly, rdoMonthly, lblBackUpPath, txtBackUpPath, btnBrowseBackUpPath, btnSaveSetting });

            GroupBox grpRestore = new GroupBox { Text = "นำข้อมูลกลับ", Location = new Point(5, 225), Size = new Size(470, 105) };
            uRestoreDB restore = new uRestoreDB { Location = new Point(0, 20) };
            grpRestore.Controls.Add(restore);

            Controls.AddRange(new Control[] { grpBackup, grpAuto, grpRestore });

            _setting.Load();
            chkAutoBackup.Checked = _setting.AutoBackup;
            rdoDaily.Checked = _setting.Daily;
            rdoWeekly.Checked = !_setting.Daily && _setting.Weekly;
            rdoMonthly.Checked = !_setting.Daily && !_setting.Weekly;
            txtBackUpPath.Text = _setting.BackUpPath;
        }

        private void BrowseBackup(object sender, EventArgs e)
        {
            using (SaveFileDialog dlg = new SaveFileDialog { Filter = uRestoreDB.Filter })
                if (dlg.ShowDialog() == DialogResult.OK)
                    txtBackupFile.Text = dlg.FileName;
        }

        private void Backup(object sender, EventArgs e)
        {
            string file = txtBackupFile.Text.Trim();
            if (file == "")
                return;
            try
            {
                if (!Global.newDB.BackupTo(file))
                    throw new Exception("BackupTo: false");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Global.UI.MessageBox.Warning.Show("ไม่สามารถสำรองไฟล์ฐานข้อมูลได้");
                return;
            }
            Global.UI.MessageBox.Show("สำรองฐานข้อมูล สำเร็จ");
        }

        private void BrowseBackUpPath(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog { SelectedPath = txtBackUpPath.Text })
                if (dlg.ShowDialog() == DialogResult.OK)
                    txtBackUpPath.Text = dlg.SelectedPath;
        }

        private void SaveSetting(object sender, EventArgs e)
        {
            _setting.AutoBackup = chkAutoBackup.Checked;
            _setting.Daily = rdoDaily.Checked;
            _setting.Weekly = rdoWeekly.Checked;
            _setting.BackUpPath = txtBackUpPath.Text.Trim();
            if (_setting.CurrentDataRow.RowState == DataRowState.Detached)
                _setting.CurrentDataTable.Rows.Add(_setting.CurrentDataRow);
            if (_setting.Save())
                Global.UI.MessageBox.Show("บันทึก สำเร็จ");
            else
                Global.UI.MessageBox.Warning.Show("บันทึก ไม่สำเร็จ");
        }
    }
}
