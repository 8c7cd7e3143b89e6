using System;
using System.Data;
using System.IO;

namespace Drarivan.C.FileSetting
{
    /// <summary>
    /// The database setting file: an XML DataSet with the one-row table CurrentDB and the table
    /// RecentDB. A missing file gives empty values.
    /// </summary>
    public class DB
    {
        private static readonly string[] Columns = { "DatabaseName", "CreateFilePath", "ServerName", "InstanceName", "Port", "UserID", "Password" };
        private readonly string _settingFile;
        protected readonly DataSet Setting = new DataSet("DBSetting");
        private CurrentDBConnection _currentDBConnection;

        public DB(string settingFile)
        {
            _settingFile = settingFile;
            foreach (string name in new[] { "CurrentDB", "RecentDB" })
            {
                DataTable dt = Setting.Tables.Add(name);
                foreach (string column in Columns)
                    dt.Columns.Add(column, typeof(string)).DefaultValue = "";
            }
            if (File.Exists(settingFile))
                Setting.ReadXml(settingFile);
            DataTable current = Setting.Tables["CurrentDB"];
            if (current.Rows.Count == 0)
                current.Rows.Add(current.NewRow());
            _currentDBConnection = new CurrentDBConnection(current.Rows[0]);
        }

        /// <summary>
        /// Setting it copies the given connection's values into this file's current row.
        /// </summary>
        public CurrentDBConnection currentDBConnection
        {
            get { return _currentDBConnection; }
            set
            {
                if (value.DataRow != _currentDBConnection.DataRow)
                    foreach (string column in Columns)
                        _currentDBConnection.DataRow[column] = value.DataRow[column];
            }
        }

        /// <summary>
        /// Setting it replaces this file's recent list with a copy of the given rows.
        /// </summary>
        public DataTable recentDB
        {
            get { return Setting.Tables["RecentDB"]; }
            set
            {
                DataTable recent = Setting.Tables["RecentDB"];
                if (value == recent)
                    return;
                recent.Clear();
                foreach (DataRow dr in value.Rows)
                    recent.ImportRow(dr);
            }
        }

        /// <summary>
        /// Adds the current database to the recent list, once.
        /// </summary>
        public void UpdateRecent()
        {
            DataTable recent = Setting.Tables["RecentDB"];
            DataRow current = _currentDBConnection.DataRow;
            foreach (DataRow dr in recent.Rows)
                if (dr["DatabaseName"].Equals(current["DatabaseName"]) && dr["CreateFilePath"].Equals(current["CreateFilePath"])
                    && dr["ServerName"].Equals(current["ServerName"]))
                    return;
            recent.Rows.Add(current.ItemArray);
        }

        public void Save()
        {
            Setting.WriteXml(_settingFile);
        }

        /// <summary>
        /// A view of one settings row.
        /// </summary>
        public class CurrentDBConnection
        {
            protected CurrentDBConnection() { }
            public CurrentDBConnection(DataRow dr)
            {
                DataRow = dr;
            }

            public DataRow DataRow { get; protected set; }

            public string DatabaseName { get { return Get("DatabaseName"); } set { DataRow["DatabaseName"] = value; } }
            public string CreateFilePath { get { return Get("CreateFilePath"); } set { DataRow["CreateFilePath"] = value; } }
            public string ServerName { get { return Get("ServerName"); } set { DataRow["ServerName"] = value; } }
            public string InstanceName { get { return Get("InstanceName"); } set { DataRow["InstanceName"] = value; } }
            public string Port { get { return Get("Port"); } set { DataRow["Port"] = value; } }
            public string UserID { get { return Get("UserID"); } set { DataRow["UserID"] = value; } }
            public string Password { get { return Get("Password"); } set { DataRow["Password"] = value; } }

            private string Get(string column)
            {
                return DataRow[column].ToString();
            }
        }

        /// <summary>
        /// A link database: one of another product, opened beside the current one.
        /// </summary>
        public class LinkDB
        {
            public string DBType { get; set; }
            /// <summary>
            /// The product and its version without the dot, like "Shop_45".
            /// </summary>
            public string ProductName { get; set; }
            public string DatabaseName { get; set; }
            public string CreateFilePath { get; set; }
            public string ServerName { get; set; }
            public string Port { get; set; }
        }
    }

    /// <summary>
    /// The SQL Server setting file. Its current connection is an extCurrentDBConnection over the
    /// same row the base member sees.
    /// </summary>
    public class sqlDB : DB
    {
        public sqlDB(string settingFile) : base(settingFile)
        {
            _current = new extCurrentDBConnection();
            _current.Table = base.currentDBConnection.DataRow.Table;
            _current.DataRow = base.currentDBConnection.DataRow;
        }

        private readonly extCurrentDBConnection _current;
        public new extCurrentDBConnection currentDBConnection
        {
            get { return _current; }
            set { base.currentDBConnection = value; }
        }

        public class extCurrentDBConnection : DB.CurrentDBConnection
        {
            public extCurrentDBConnection() { }

            public DataTable Table { get; set; }

            public new DataRow DataRow
            {
                get { return base.DataRow; }
                set { base.DataRow = value; }
            }
        }
    }

    /// <summary>
    /// This computer's settings, an XML file beside the database setting file. Pending.RestoreDB
    /// is a database file to switch to at the next start.
    /// </summary>
    public class DeviceSetting
    {
        private readonly string _file;
        private readonly DataSet _setting = new DataSet("DeviceSetting");

        public DeviceSetting()
        {
            _file = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Core.Global.Config.dbSettingFile)), "DeviceSetting.xml");
            DataTable dt = _setting.Tables.Add("Pending");
            dt.Columns.Add("RestoreDB", typeof(string)).DefaultValue = "";
            if (File.Exists(_file))
                _setting.ReadXml(_file);
            if (dt.Rows.Count == 0)
                dt.Rows.Add(dt.NewRow());
            Pending = new PendingSetting(dt.Rows[0]);
        }

        public PendingSetting Pending { get; private set; }

        public void SaveChange()
        {
            _setting.WriteXml(_file);
        }

        public class PendingSetting
        {
            private readonly DataRow _row;
            internal PendingSetting(DataRow row)
            {
                _row = row;
            }

            public string RestoreDB
            {
                get { return _row["RestoreDB"].ToString(); }
                set { _row["RestoreDB"] = value; }
            }
        }
    }
}
