using System;

using Drarivan.C.Core;

namespace Drarivan.C.DataObject.BackupList
{
    /// <summary>
    /// The backups taken, in the backup list database.
    /// </summary>
    public class BackupList : Base
    {
        public BackupList() : base("BackupList", Global.Config.eDBType.Backup) { }

        public string FileName
        {
            get { return (string)GetValue("FileName"); }
            set { CurrentDataRow["FileName"] = value; }
        }

        public string FilePath
        {
            get { return (string)GetValue("FilePath"); }
            set { CurrentDataRow["FilePath"] = value; }
        }

        public DateTime BackupTime
        {
            get { return Convert.ToDateTime(GetValue("BackupTime")); }
            set { CurrentDataRow["BackupTime"] = value; }
        }

        public string ServerName
        {
            get { return (string)GetValue("ServerName"); }
            set { CurrentDataRow["ServerName"] = value; }
        }
    }

    /// <summary>
    /// The automatic backup setting, one row in the backup list database.
    /// </summary>
    public class Setting : Base
    {
        public Setting() : base("Setting", Global.Config.eDBType.Backup) { }

        public bool AutoBackup
        {
            get { return Convert.ToBoolean(GetValue("AutoBackup")); }
            set { CurrentDataRow["AutoBackup"] = value; }
        }

        public bool Daily
        {
            get { return Convert.ToBoolean(GetValue("Daily")); }
            set { CurrentDataRow["Daily"] = value; }
        }

        public bool Weekly
        {
            get { return Convert.ToBoolean(GetValue("Weekly")); }
            set { CurrentDataRow["Weekly"] = value; }
        }

        public string BackUpPath
        {
            get { return (string)GetValue("BackUpPath"); }
            set { CurrentDataRow["BackUpPath"] = value; }
        }
    }
}
