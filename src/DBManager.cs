/*
 * Facade that the rest of the program reaches through Global.newDB. It holds lazily created
 * Access, SQLite and SQL Server managers plus the template. Each public method switches on
 * Global.Config.DatabaseType, or on a type passed in or taken from a link, to reach the matching
 * backend. It hands out provider-specific connections, commands, adapters and parameters, and
 * ConfigConnection enlists commands in the one active transaction. Execute rewrites commands for a
 * linked database. The class also runs the version check, stamps upgrades and makes file or SQL
 * backups.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Data;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.ComponentModel;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.OleDb;

using Drarivan.C.FileSetting;
using Drarivan.C.Core;
using Drarivan.Core;

namespace Drarivan.C
{
    public partial class DBManager
    {
        /// <summary>
        /// Backend managers. The constructor builds only the configured one, and the properties
        /// below build the others on first read. Members that read these fields directly rely on
        /// the configured one having been built.
        /// </summary>
        private DBManager.SQLServer _SqlDB;
        private DBManager.Access _AccessDB;
        private DBManager.Sqlite _SqliteDB;
        private DBManager.Template _Template;
        /// <summary>
        /// Cached wrapper that CurrentDB returns for Access and SQLite.
        /// </summary>
        private sqlDB.extCurrentDBConnection _CurrentDB;

        //-------------   Function     ---------
        public DBManager()
        {
            switch (Global.Config.DatabaseType)
            {
                case Global.Config.eDBType.SQLServer:                    
                    _SqlDB = new DBManager.SQLServer(Global.Config.dbSettingFile);
                    break;
                case Global.Config.eDBType.Access:
                    _AccessDB = new DBManager.Access(Global.Config.dbSettingFile);
                    break;
                case Global.Config.eDBType.SQLite:
                    _SqliteDB = new DBManager.Sqlite(Global.Config.dbSettingFile);
                    break;                   

            }

        }

        /// <summary>
        /// Last fill error of the configured backend, read from its field.
        /// </summary>
        public Exception GetException
        {
            get {
                switch (Global.Config.DatabaseType)
                {
                    case Global.Config.eDBType.SQLServer:
                        return _SqlDB.GetException;
                    case Global.Config.eDBType.Access:
                        return _AccessDB.GetException;
                    case Global.Config.eDBType.SQLite:
                        return _SqliteDB.GetException;
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Only drops the references; nothing is closed here.
        /// </summary>
        ~DBManager()
        {
            _SqlDB = null;
            _SqliteDB = null;
            _AccessDB = null;
        }

        /// <summary>
        /// Built on first read from the settings file; the setter replaces it.
        /// </summary>
        protected Access AccessDB
        {
            get
            {
                if (_AccessDB == null)
                    _AccessDB = new Access(Global.Config.dbSettingFile);
                return _AccessDB;
            }

            set
            {
                _AccessDB = value;
            }
        }

        protected Sqlite SqliteDB
        {
            get {
                if (_SqliteDB == null)
                    _SqliteDB = new Sqlite(Global.Config.dbSettingFile);
                return _SqliteDB;
            }

            set {
                _SqliteDB = value;
            }
        }
        public SQLServer SqlDB
        {
            get {
                if (_SqlDB == null)
                    _SqlDB = new SQLServer(Global.Config.dbSettingFile);
                return _SqlDB;
            }

            set {
                _SqlDB = value; 
            }
        }

        /// <summary>
        /// One shared Template, built on first read.
        /// </summary>
        public Template TemplateDB
        {
            get {
                if (_Template == null)
                    _Template = new Template();
                return _Template;
            }
        }

        private dialog _dialog;
        public dialog Dialog
        {
            
            get {
                if (_dialog == null)
                    _dialog = new dialog();
                return _dialog;
            }           
        }

        
        /// <summary>
        /// Replaces dtDetail's column of the same name with one whose DefaultValue is
        /// PrimaryKeyValue, so rows added afterwards get the parent key automatically. Removing the
        /// old column discards its values in existing rows, and the new column goes to the end.
        /// </summary>
        public void UpdateForeignKeyColumn(DataColumn dc, object PrimaryKeyValue, DataTable dtDetail)
        {
            DataColumn c = new DataColumn();
            c.ColumnName = dc.ColumnName;
            c.DataType = dc.DataType;
            c.DefaultValue = PrimaryKeyValue;

            System.Data.DataColumnCollection cols = dtDetail.Columns;
            if (cols.Contains(dc.ColumnName))
                cols.Remove(dc.ColumnName);

            cols.Add(c);
        }

        /// <summary>
        /// Compares the template's update date, or strDate when given, with the live Versions date.
        /// It returns false when the template is newer and true when it is equal or older. A null
        /// stored date counts as MinValue, so any later template date gives false. Errors,
        /// including an unparsable strDate, return false.
        /// </summary>
        public bool UpToDate(string strDate = "")
        {
            try
            {
            DateTime d = TemplateDB.UpdateDate;
            if (strDate != "")
                d = Convert.ToDateTime(strDate);
                DataObject.Versions v = new DataObject.Versions(Global.Config.DatabaseType);
                v.Load();
                if (v.CurrentDataRow["UpdateDate"] == DBNull.Value)
                    v.UpdateDate = System.DateTime.MinValue;
                if (d > v.UpdateDate)
                    return false;               
            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stamps the live Versions row with d, or by default with the template's date, inside a
        /// transaction committed at once, then shows a message. For SQLite, all connection pools
        /// are cleared first.
        /// </summary>
        public void SaveUpdateDate(DateTime d = new DateTime())
        {
            if (Global.Config.DatabaseType == Global.Config.eDBType.SQLite)
            {
                System.Data.SQLite.SQLiteConnection.ClearAllPools();
            }
            DataObject.Versions v = new DataObject.Versions(Global.Config.DatabaseType);
            v.Load();
            DataObject.Versions clientVersion = new DataObject.Versions(Global.Config.eDBType.Template);
            clientVersion.Load();
            if (d == default(DateTime)) 
                v.UpdateDate = clientVersion.UpdateDate;
            else
                v.UpdateDate = d;

            v.Save(Global.newDB.BeginTransaction());
            Global.newDB.CommitTransaction();
            Global.UI.MessageBox.Show("Update ฐานข้อมูลเรียบร้อยแล้ว ");
            clientVersion = null;
            v = null;
        }

        /// <summary>
        /// Unknown types do nothing.
        /// </summary>
        public void CopyTable(string TableName, bool IsNewDataOnly = false)
        {
            switch (Global.Config.DatabaseType)
            {
                case Global.Config.eDBType.SQLServer:
                    SqlDB.CopyTable(TableName,IsNewDataOnly);
                    break;
                case Global.Config.eDBType.Access:
                    AccessDB.CopyTable(TableName,IsNewDataOnly);
                    break;
                case Global.Config.eDBType.SQLite :
                    SqliteDB.CopyTable(TableName, IsNewDataOnly);
                    break;
                
            }
        }

        /// <summary>
        /// Only Access changes views; other types do nothing.
        /// </summary>
        public void UpdateView(string ViewName, string qry)
        {
            switch (Global.Config.DatabaseType)
            {
                case Global.Config.eDBType.SQLServer:                    
                    break;
                case Global.Config.eDBType.Access:
                    AccessDB.UpdateView(ViewName, qry);
                    break;
            }
        }

        public void UpdateTable(string TableName)
        {
            switch (Global.Config.DatabaseType)
            {
                case Global.Config.eDBType.SQLServer:
                    SqlDB.UpdateTable(TableName);
                    break;
                case Global.Config.eDBType.Access:
                    AccessDB.UpdateTable(TableName);
                    break;
                case Global.Config.eDBType.SQLite:
                    SqliteDB.UpdateTable(TableName);
                    break;
                
            }
        }  

        /// <summary>
        /// Only SQL Server can drop a column; the file backends return false.
        /// </summary>
        public bool DeleteColumn(string ColumnName, string TableName)
        {
            switch (Global.Config.DatabaseType)
            {
                case Global.Config.eDBType.SQLServer:
                    return SqlDB.DeleteColumn(ColumnName, TableName);                    
                case Global.Config.eDBType.Access:
                    return false;
                case Global.Config.eDBType.SQLite :
                    return false;
                default:
                    return false;             
            }
        }

        public bool DeleteTable(string TableName)
        {
            switch (Global.Config.DatabaseType)
            {
                case Global.Config.eDBType.SQLServer:
                    return SqlDB.DeleteTable(TableName);                   
                case Global.Config.eDBType.Access:
                    return AccessDB.DeleteTable(TableName);
                case Global.Config.eDBType.SQLite :
                    return SqliteDB.DeleteTable(TableName);
                default :
                    return false;               
            }         
        }
        
        /// <summary>
        /// Only Access reaches CompactDB; every other type returns false.
        /// </summary>
        public bool CompactDB(string FileDB = "")
        {
            switch (Global.Config.DatabaseType)
            {
                case Global.Config.eDBType.SQLServer:                   
                    break;
                case Global.Config.eDBType.Access:
                    return AccessDB.CompactDB(FileDB);                    
            }
            return false;
        }

        /// <summary>
        /// SQL Server restores a .bak file into the current database; SQLite and Access switch to
        /// the given file.
        /// </summary>
        public bool RestorDB(string FileDB = "")
        {
            switch (Global.Config.DatabaseType)
            {
                case Global.Config.eDBType.SQLServer:
                    return SqlDB.RestoreDB(FileDB);
                case Global.Config.eDBType.SQLite :
                    return SqliteDB.Restore(FileDB);
                case Global.Config.eDBType.Access :
                    return AccessDB.Restore(FileDB);
                default:
                    return false;
            }
        }        

        /// <summary>
        /// Only SQL Server and Access rename; other types do nothing.
        /// </summary>
        public void RenameColumn(string TableName, string OldColumnName, string NewColumnName)
        {
            switch (Global.Config.DatabaseType)
            {
                case Global.Config.eDBType.SQLServer:
                    SqlDB.RenameColumn(TableName,OldColumnName,NewColumnName);
                    break;
                case Global.Config.eDBType.Access:
                    AccessDB.RenameColumn(TableName, OldColumnName, NewColumnName);
                    break;
            }
        }

        /// <summary>
        /// SQL Server inserts every template row (UpdateData). Access overwrites the live rows that
        /// match the template's key. Other types do nothing.
        /// </summary>
        public void UpdateDefaultData(string TableName)
        {
            switch (Global.Config.DatabaseType)
            {
                case Global.Config.eDBType.SQLServer:
                    SqlDB.UpdateData(TableName);
                    break;
                case Global.Config.eDBType.Access:
                    AccessDB.UpdateDefaultData(TableName);
                    break;
            }
        }

        /// <summary>
        /// Only Access acts, through the field, so the Access manager must already exist.
        /// </summary>
        public void AddDefaultData(string TableName)
        {
            switch (Global.Config.DatabaseType)
            {
                case Global.Config.eDBType.SQLServer:                  
                    break;
                case Global.Config.eDBType.Access:
                    _AccessDB.AddDefaultData(TableName);
                    break;

            }
        }

        

        /// <summary>
        /// Settings of the configured backend. The SQL Server setter casts to sqlDB, so a plain DB
        /// throws. The SQLite setter first copies the new current connection into the old settings
        /// object, then replaces the object.
        /// </summary>
        public DB DBSetting
        {
            get
            {
                switch (Global.Config.DatabaseType)
                {
                    case Global.Config.eDBType.SQLServer:
                        return SqlDB.DBSetting;
                        
                    case Global.Config.eDBType.Access:
                        return AccessDB.DBSetting;
                    case Global.Config.eDBType.SQLite:
                        return SqliteDB.DBSetting;                    
                    default:
                        return null;
                }
            }
            set
            {
                switch (Global.Config.DatabaseType)
                {
                    case Global.Config.eDBType.SQLServer:
                        _SqlDB.DBSetting = (sqlDB)value; 
                        break;
                    case Global.Config.eDBType.Access:
                        _AccessDB.DBSetting = value;
                        break;
                    case Global.Config.eDBType.SQLite :
                        SqliteDB.DBSetting.currentDBConnection = value.currentDBConnection;
                        SqliteDB.DBSetting = value; 
                        break;
                }
            }
        }

        /// <summary>
        /// SQL Server returns its settings' current connection. The file backends wrap their
        /// current settings row in one cached extCurrentDBConnection, repointed at that row on
        /// every read, so values go through to the same row.
        /// </summary>
        public sqlDB.extCurrentDBConnection CurrentDB
        {
            get
            {
                switch (Global.Config.DatabaseType)
                {
                    case Global.Config.eDBType.SQLServer:
                        return _SqlDB.DBSetting.currentDBConnection;

                    case Global.Config.eDBType.Access:
                        if (_CurrentDB == null)
                            _CurrentDB = new sqlDB.extCurrentDBConnection();
                        DataRow drCurrent = _AccessDB.DBSetting.currentDBConnection.DataRow;
                        _CurrentDB.Table = drCurrent.Table;
                        _CurrentDB.DataRow = drCurrent;
                        return _CurrentDB;
                    case Global.Config.eDBType.SQLite :
                        if (_CurrentDB == null)
                            _CurrentDB = new sqlDB.extCurrentDBConnection();
                        DataRow dr = _SqliteDB.DBSetting.currentDBConnection.DataRow;
                        _CurrentDB.Table = dr.Table;
                        _CurrentDB.DataRow = dr;
                        return _CurrentDB;                    
                    default:
                        return null;
                }
            }
        }
        /// <summary>
        /// Copies the current and recent entries from Global.newDB's settings into this instance's;
        /// on Global.newDB itself it copies them onto themselves.
        /// </summary>
        public void SyncSetting()
        {            
            DBSetting.currentDBConnection = Global.newDB.DBSetting.currentDBConnection;
            DBSetting.recentDB = Global.newDB.DBSetting.recentDB;
            
        }

        /// <summary>
        /// The enum's default value stands for "not given" here and in the methods below, so the
        /// member with that value cannot be requested explicitly. Only Access supports a specified
        /// file.
        /// </summary>
        public void SetSpecifyDBFile(string filename, Global.Config.eDBType databaseType = default(Global.Config.eDBType))
        {
            if (databaseType == default(Global.Config.eDBType))
                databaseType = Global.Config.DatabaseType;
            switch (databaseType)
            {
                case Global.Config.eDBType.Access:
                    this.AccessDB.SpecifyFilePath = filename;
                    break;
                
            }
        }

        /// <summary>
        /// Access gives a new, unopened connection of the caller's own. SQLite gives the shared
        /// connection, repointed only when closed or not yet made. SQL Server gives the shared
        /// connection, closed if open and repointed. Other types give null.
        /// </summary>
        public DbConnection GetConnection(DB.LinkDB linkDB)
        {
            Global.Config.eDBType t = Global.Config.GetDBTypeEnum(linkDB.DBType);
            DbConnection con = null;
            switch (t)
            {
                case Global.Config.eDBType.Access:
                    con = AccessDB.GetConnection(this.AccessDB.ConnectionString(linkDB));
                    break;
                case Global.Config.eDBType.SQLite :
                    con = this.SqliteDB.GetConnection(this.SqliteDB.ConnectionString(linkDB));
                    break;
                    
               case Global.Config.eDBType.SQLServer:
                    con = this.SqlDB.GetConnection;
                    if (con.State == System.Data.ConnectionState.Open)
                        con.Close();
                    con.ConnectionString = this.SqlDB.ConnectionString(linkDB);
                    break;
            }
            return con;
        }


        /// <summary>
        /// Returns the connection for databaseType. Access, SQLite and SQL Server give their shared
        /// connection, Template and Backup give a new one on each call, and Web comes from the web
        /// manager; any other type gives null.
        /// </summary>
        public DbConnection GetConnection(Global.Config.eDBType databaseType = default(Global.Config.eDBType))
        {
            if (databaseType == default(Global.Config.eDBType))
                databaseType = Global.Config.DatabaseType;
            DbConnection con = null;

            switch (databaseType)
            {
                case Global.Config.eDBType.Access:
                    con = AccessDB.GetConnection();
                    break;
                case  Global.Config.eDBType.SQLite :
                    con = SqliteDB.GetConnection();
                    break;
                case Global.Config.eDBType.SQLServer:
                    con = SqlDB.GetConnection;
                    break;
                case Global.Config.eDBType.Template :
                    Template t = new Template();
                    con = t.GetConnection(t.ConnectionString);
                    t = null;
                    break;
                case Global.Config.eDBType.Backup:
                    BackUp b = new BackUp();
                    con = b.GetConnection(b.ConnectionString);
                    b = null;
                    break;
                case Global.Config.eDBType.Web :
                    con = Drarivan.Core.Global.DB.WebDB.GetConnection;
                    break;
            }
            return con;            
        }
        
        public DbCommand GetCommand(DB.LinkDB link)
        {
            Global.Config.eDBType t = Global.Config.GetDBTypeEnum(link.DBType);
            DbCommand cmd = this.GetCommand(t);
            return cmd;
        }
        /// <summary>
        /// Web uses SqlCommand; Access, Template and Backup use OleDbCommand.
        /// </summary>
        public DbCommand GetCommand(Global.Config.eDBType databaseType = default(Global.Config.eDBType))
        {
            if (databaseType == default(Global.Config.eDBType))
                databaseType = Global.Config.DatabaseType;
            DbCommand cmd = null;

            switch (databaseType)
            {
                case Global.Config.eDBType.SQLServer:
                case Global.Config.eDBType.Web :
                    cmd = new SqlCommand();
                    break;
                case Global.Config.eDBType.Access :
                case Global.Config.eDBType.Template :
                case Global.Config.eDBType.Backup :
                    cmd = new OleDbCommand();
                    break;
                case Global.Config.eDBType.SQLite :
                    cmd = new System.Data.SQLite.SQLiteCommand();
                    cmd.CommandText="";
                    break;
            }
            return cmd;
        }

        /// <summary>
        /// Adapters follow the same grouping as GetCommand.
        /// </summary>
        public DbDataAdapter GetDataAdaptor(Global.Config.eDBType databaseType = default(Global.Config.eDBType))
        {
            if (databaseType == default(Global.Config.eDBType))
                databaseType = Global.Config.DatabaseType;            
            DbDataAdapter da = null;
        
            switch (databaseType)
            {
                case Global.Config.eDBType.SQLServer:
                case Global.Config.eDBType.Web :
                    da = new SqlDataAdapter();
                    break;
                case Global.Config.eDBType.Access:
                case Global.Config.eDBType.Template:
                case Global.Config.eDBType.Backup:
                    da = new OleDbDataAdapter();
                    break;
                case Global.Config.eDBType.SQLite :
                    da = new System.Data.SQLite.SQLiteDataAdapter();
                    break;
            }
            return da;            
        }

        /// <summary>
        /// Only SQLite disconnects. On error the message box is skipped for names containing
        /// "Demo_&lt;ProductName&gt;".
        /// </summary>
        public bool Disconnect(string dbName = "", string serverName = "")
        {
            try
            {
                switch (Global.Config.DatabaseType)
                {

                    case Global.Config.eDBType.SQLite:
                        return SqliteDB.Disconnect(dbName);

                    default:
                        return false;

                }
            }catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
                if (!dbName.Contains("Demo_" + Global.Config.ProductName))
                    MessageBox.Show("ไม่สามารถติดต่อฐานข้อมูลได้", Global.Config.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }
        /// <summary>
        /// Errors are logged and give false; the finally only writes a fixed line to the console.
        /// </summary>
        public bool TestConnectDB(DB.LinkDB linkDB)
        {
            bool ret = false;
            try
            {
                ret = TestConnectDB(linkDB.ProductName, linkDB);
            }catch(Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            finally
            {
                Console.WriteLine("Reset LinkDB Password");
            }
            return ret;
        }
        /// <summary>
        /// AppName is split like link product names, so "Stock_41" gives "Stock" and "4.1". Only
        /// the SQLite check uses the split; the SQL Server and Access checks derive both from
        /// linkDB. The SQLite file is joined with "//".
        /// </summary>
        public bool TestConnectDB(string AppName, DB.LinkDB linkDB)
        {
            string strProdName = AppName.Substring(0, AppName.Length - 3);
            string version = AppName.Substring(AppName.Length - 2, 2);
            version = version.Insert(1, ".");
            string filename = linkDB.CreateFilePath + "//" + linkDB.DatabaseName;
            switch (Global.Config.GetDBTypeEnum(linkDB.DBType))
            {
                case Global.Config.eDBType.SQLServer:
                    return SqlDB.TestConnect(linkDB);
                                       
                case Global.Config.eDBType.Access:
                    return AccessDB.TestConnect(linkDB);
                
                case Global.Config.eDBType.SQLite:
                    return SqliteDB.TestConnect(filename, strProdName, version);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Checks the configured backend; empty arguments mean the current database, and Access
        /// ignores serverName. An exception shows a warning, except for names containing
        /// "Demo_&lt;ProductName&gt;", and gives false.
        /// </summary>
        public bool TestConnectDB(string dbName = "", string serverName = "")
        {

            try
            {
                switch (Global.Config.DatabaseType)
                {
                    case Global.Config.eDBType.SQLServer:
                        return SqlDB.TestConnect(dbName, serverName);
                    case Global.Config.eDBType.Access:
                        return AccessDB.TestConnect(dbName);

                    case Global.Config.eDBType.SQLite:
                        return SqliteDB.TestConnect(dbName);

                    default:
                        return false;

                }

            }  
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
                if(! dbName.Contains("Demo_" + Global.Config.ProductName))
                MessageBox.Show("ไม่สามารถติดต่อฐานข้อมูลได้", Global.Config.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Only SQL Server can be tested, through the field; other types return false.
        /// </summary>
        public bool TestConnectServer(string ServerName = "")
        {
            try
            {
                switch (Global.Config.DatabaseType)
                {
                    case Global.Config.eDBType.SQLServer:
                        return _SqlDB.TestConnectServer(ServerName);

                    default:
                        return false;

                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                MessageBox.Show("ไม่สามารถติดต่อ Server ฐานข้อมูลได้", Global.Config.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }
    
        /// <summary>
        /// When a link is in use, a command of another provider is replaced by one of the link's
        /// provider with the same text and parameters. The command is then put on the link's
        /// connection, and its type is taken from its class. Otherwise an unset type means the
        /// configured one. For file types, a command that already has a connection runs on it
        /// without joining the transaction, while one without goes through ConfigConnection.
        /// Returns null on failure and for types not listed.
        /// </summary>
        public DataTable Execute(IDbCommand cmd, IDbTransaction Trans = null, Global.Config.eDBType databaseType = default(Global.Config.eDBType))
        {
            if (Global.Config.IsUsedLinkDB)
            {
                DbCommand LinkDBCMD = Global.newDB.GetCommand(Global.Config.usedLinkDB);
                // Providers are compared by command class name, for example OleDbCommand against
                // SQLiteCommand.
                if (cmd.GetType().Name != LinkDBCMD.GetType().Name)
                {
                    IDataParameterCollection ParameterCollection = cmd.Parameters;
                    LinkDBCMD.CommandText = cmd.CommandText;
                    cmd = LinkDBCMD;
                    // A parameter of the configured provider cannot join the link's command, so
                    // each one is re-created for the link's provider through AddParameter with
                    // the name and value only.
                    Global.Config.eDBType linkType = Global.Config.GetDBTypeEnum(Global.Config.usedLinkDB.DBType);
                    for (int i = 0; i < ParameterCollection.Count; i++)
                    {
                        IDataParameter p = (IDataParameter)ParameterCollection[i];
                        Global.newDB.AddParameter(cmd, p.ParameterName, p.Value, linkType);
                    }
                }
                cmd.Connection = Global.newDB.GetConnection(Global.Config.usedLinkDB);
                switch (cmd.GetType())
                {
                    case Type t when t == typeof(OleDbCommand):
                        databaseType = Global.Config.eDBType.Access;
                        break;
                    case Type t when t == typeof(System.Data.SQLite.SQLiteCommand):
                        databaseType = Global.Config.eDBType.SQLite;
                        break;

                    case Type t when t == typeof(System.Data.SqlClient.SqlCommand):
                        databaseType = Global.Config.eDBType.SQLServer;
                        break;                   
                }
            }
            if (databaseType == default(Global.Config.eDBType))
                databaseType = Global.Config.DatabaseType;
            DataTable dt = null;
            switch (databaseType)
            {
                case Global.Config.eDBType.Web :
                    dt = Drarivan.Core.Global.DB.WebDB.Excecute((SqlCommand)cmd,(SqlTransaction)Trans);
                    break;
                case Global.Config.eDBType.Access:
                case Global.Config.eDBType.Backup:
                    if (cmd.Connection == null)
                    dt = AccessDB.Excecute((OleDbCommand)cmd, (OleDbTransaction)Trans);
                    else
                        dt = AccessDB.ExcecuteWithSycnConnection((OleDbCommand)cmd);
                    break;
                case Global.Config.eDBType.SQLServer:
                    dt = SqlDB.Excecute((SqlCommand)cmd, (SqlTransaction)Trans);
                    break;
                case Global.Config.eDBType.Template :
                    if(cmd.Connection == null)
                    dt = TemplateDB.Excecute((OleDbCommand)cmd, (OleDbTransaction)Trans, databaseType);
                    else
                    dt = AccessDB.ExcecuteWithSycnConnection((OleDbCommand)cmd);
                    break;
                case Global.Config.eDBType.SQLite :
                    if( cmd.Connection == null)
                        dt = SqliteDB.Excecute((System.Data.SQLite.SQLiteCommand)cmd, (System.Data.SQLite.SQLiteTransaction)Trans);
                    else
                        dt = SqliteDB.ExcecuteWithSycnConnection((System.Data.SQLite.SQLiteCommand)cmd);
                    break;
            }
            return dt;            
        }
        
        /// <summary>
        /// Returns the column's value, with DBNull first replaced in the row by a default: "" for
        /// text, 0 for numbers, false for bool, today's date, null for object and an empty byte
        /// array for binary. The write makes an Unchanged row Modified. A missing column returns
        /// the row itself.
        /// </summary>
        public object GetDataRowValue(string ColumnName, DataRow dr)
        {

            if (dr.Table.Columns.Contains(ColumnName) == false)
                return dr;
            if (dr[ColumnName] == DBNull.Value)
            {
                switch (dr.Table.Columns[ColumnName].DataType.Name)
                {
                    case var t when t == typeof(string).Name:
                        dr[ColumnName] = "";
                        break;
                    case var t when t == typeof(int).Name:
                    case var t1 when t1 == typeof(decimal).Name:
                    case var t2 when t2 == typeof(float).Name:
                    case var t3 when t3 == typeof(double).Name:
                    case var t4 when t4 == typeof(short).Name:
                    case var t5 when t5 == typeof(float).Name:
                    case var t6 when t6 == typeof(long).Name:
                        dr[ColumnName] = 0;
                        break;
                    case var t when t == typeof(bool).Name:
                        dr[ColumnName] = false;
                        break;
                    case var t when t == typeof(DateTime).Name:
                        dr[ColumnName] = DateTime.Now.Date;
                        break;
                    case var t when t == typeof(Object).Name:
                        dr[ColumnName] = null;
                        break ;
                    case var t when t == typeof(Byte[]).Name:
                        dr[ColumnName] = System.Text.Encoding.ASCII.GetBytes("");
                        break;

                }

            }
            return dr[ColumnName];
        }

        /// <summary>
        /// The active transaction of the configured type, when there is one, replaces Trans. That
        /// check ignores databaseType, so during a transaction a Template or Backup command is also
        /// put on it. Without a transaction, the command gets the connection for databaseType,
        /// opened if needed. Open errors are only logged, so they surface when the command runs.
        /// </summary>
        public void ConfigConnection(IDbCommand cmd, IDbTransaction Trans = null, Global.Config.eDBType databaseType = default(Global.Config.eDBType))
        {
            if (Global.newDB.GetActiveTransaction() != null)
                Trans = Global.newDB.GetActiveTransaction();
            if (Trans == null)
            {
                cmd.Connection = this.GetConnection(databaseType);
                if (cmd.Connection.State != ConnectionState.Open)
                {
                    try
                    {
                        cmd.Connection.Open();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }
            else
            {
                cmd.Connection = Trans.Connection;
                cmd.Transaction = Trans;
            }
            cmd.CommandType = CommandType.Text;
        }

        /// <summary>
        /// Value must not be null, since its type is read first. A string gets DbType.String with
        /// its length as size, so "abc" gives 3. int, decimal, bool, short and DateTime get their
        /// own DbType, and every other type stays String with size 0.
        /// </summary>
        public void AddParameter(IDbCommand cmd, string Name, object Value, Global.Config.eDBType DatabaseType = default(Global.Config.eDBType))
        {
            Type ValueType = Value.GetType().UnderlyingSystemType;
            DbType DBTYPE = DbType.String;
            Int32 Size = 0;

            switch (ValueType)
            {
                case Type t when t == typeof (string):                   
                    Size = ((string)Value).Length;
                    break;
                    
                case Type t when t == typeof (int):
                    DBTYPE = DbType.Int32;
                    break;
                    
                case Type t when t == typeof (decimal):
                    DBTYPE = DbType.Decimal;
                    break;
                    
                case Type t when t == typeof (bool):
                    DBTYPE = DbType.Boolean;
                    break;
                    
                case Type t when t == typeof (short):
                    DBTYPE = DbType.Int16;
                    break;
                                   
                case Type t when t == typeof (DateTime):
                    DBTYPE = DbType.DateTime;
                    break;                
            }
            IDataParameter parameter = AddCmdParameter(Name, DBTYPE, Size, DatabaseType);
            parameter.Value = Value;
            cmd.Parameters.Add(parameter);
        }

        public IDataParameter AddCmdParameter(string Name, DbType dbType, Int32 Size = 0, Global.Config.eDBType databaseType = default(Global.Config.eDBType))
        {
            DbParameter parameter = null;
            if (databaseType == default(Global.Config.eDBType))
                databaseType = Global.Config.DatabaseType;

            switch (databaseType)
            {
                case Global.Config.eDBType.SQLServer:
                    parameter = new SqlParameter(Name, SqlDB.GetDBType(dbType), Size);
                    break;
                case Global.Config.eDBType.Web :
                    parameter = new SqlParameter(Name, SqlDB.GetDBType(dbType), Size);
                    break;
                case Global.Config.eDBType.Access:
                case Global.Config.eDBType.Template:
                case Global.Config.eDBType.Backup :
                    parameter = new OleDbParameter("@" + Name, AccessDB.GetDBType(dbType), Size);
                    break;
                case Global.Config.eDBType.SQLite :
                    parameter = new System.Data.SQLite.SQLiteParameter(Name, SqliteDB.GetDBType(dbType), Size);
                    break;
                
            }
            return parameter;
        }

        /// <summary>
        /// Full parameter for a column, bound to its current value. SQL Server and Web build it
        /// through SqlDB.AddParameter, the OLE DB types as "@&lt;column&gt;", and SQLite through
        /// the field's GetDBType.
        /// </summary>
        public IDbDataParameter AddCmdParameter(DataColumn dc, Global.Config.eDBType DatabaseType = default(Global.Config.eDBType), bool Nullable = true)
        {
            if (DatabaseType == default(Global.Config.eDBType))
                DatabaseType = Global.Config.DatabaseType;
            DbParameter parameter = null;

            switch (DatabaseType)
            {
                case Global.Config.eDBType.SQLServer:
                case Global.Config.eDBType.Web :
                    parameter = Global.newDB.SqlDB.AddParameter(dc, Nullable);
                    break;
                case Global.Config.eDBType.Access:
                case Global.Config.eDBType.Template:
                case Global.Config.eDBType.Backup:
                    parameter = new OleDbParameter("@" + dc.ColumnName, AccessDB.GetDBType(dc),
                    dc.MaxLength, ParameterDirection.Input, Nullable, Convert.ToByte(0), Convert.ToByte(0), dc.ColumnName,
                    DataRowVersion.Current, null);
                    break;
                case Global.Config.eDBType.SQLite :
                    parameter = new System.Data.SQLite.SQLiteParameter("@" + dc.ColumnName, _SqliteDB.GetDBType(dc),
                    dc.MaxLength, ParameterDirection.Input, Nullable, Convert.ToByte(0), Convert.ToByte(0), dc.ColumnName,
                    DataRowVersion.Current, null);
                    break;
            }
            return parameter;
        }

        /// <summary>
        /// Starts the backend's one shared transaction; Template and Backup also start it on the
        /// Access manager's shared connection. SQL Server and SQLite are reached through the
        /// fields. Other types give null.
        /// </summary>
        public IDbTransaction BeginTransaction(Global.Config.eDBType DatabaseType = default(Global.Config.eDBType))
        {
            if (DatabaseType == default(Global.Config.eDBType))
                DatabaseType = Global.Config.DatabaseType;
            DbTransaction tran = null;
            switch (DatabaseType)
            {
                case Global.Config.eDBType.SQLServer:
                    tran = _SqlDB.BeginTransaction();
                    break;
                case Global.Config.eDBType.Access:
                case Global.Config.eDBType.Template:
                case Global.Config.eDBType.Backup:
                    tran = AccessDB.BeginTransaction();
                    break;
                case Global.Config.eDBType.SQLite:
                    tran = _SqliteDB.BeginTransaction();
                    break;
            }
            return tran;
        }
        public DbTransaction GetActiveTransaction(DB.LinkDB linkdb)
        {
            return this.GetActiveTransaction(Global.Config.GetDBTypeEnum(linkdb.DBType));
        }
        /// <summary>
        /// Web reads the SQL Server transaction; Template and Backup read the Access one.
        /// </summary>
        public DbTransaction GetActiveTransaction(Global.Config.eDBType DatabaseType = default(Global.Config.eDBType))
        {
            if (DatabaseType == default(Global.Config.eDBType))
                DatabaseType = Global.Config.DatabaseType;
            DbTransaction tran = null;
            switch (DatabaseType)
            {
                case Global.Config.eDBType.SQLServer:
                case Global.Config.eDBType.Web :
                    tran = SqlDB.GetActiveTransaction;
                    break;
                case Global.Config.eDBType.Access:
                case Global.Config.eDBType.Template:
                case Global.Config.eDBType.Backup:
                    tran = AccessDB.GetActiveTransaction;
                    break;
                case Global.Config.eDBType.SQLite:
                    tran = SqliteDB.GetActiveTransaction;
                    break;
            }
            return tran;
        }

        /// <summary>
        /// Ends the configured backend's transaction; types not listed do nothing.
        /// </summary>
        public void CommitTransaction(Global.Config.eDBType DatabaseType = default(Global.Config.eDBType))
        {
            if (DatabaseType == default(Global.Config.eDBType))
                DatabaseType = Global.Config.DatabaseType;            
            switch (DatabaseType)
            {
                case Global.Config.eDBType.SQLServer:
                    SqlDB.CommitTransaction();
                    break;
                case Global.Config.eDBType.Access:
                    AccessDB.CommitTransaction();
                    break;
                case Global.Config.eDBType.SQLite:
                    SqliteDB.CommitTransaction();
                    break;
                default:

                    break;
            }            
        }
        public void RollbackTransaction(Global.Config.eDBType DatabaseType = default(Global.Config.eDBType))
        {
            if (DatabaseType == default(Global.Config.eDBType))
                DatabaseType = Global.Config.DatabaseType;
            switch (DatabaseType)
            {
                case Global.Config.eDBType.SQLServer:
                    SqlDB.RollbackTransaction();
                    break;
                case Global.Config.eDBType.Access:
                    AccessDB.RollbackTransaction();
                    break;
                case Global.Config.eDBType.SQLite :
                    SqliteDB.RollbackTransaction();
                    break;
                default :

                    break;
            }
        }
       
        /// <summary>
        /// SQL Server makes a native backup to backupFile; every other type copies the current
        /// database file over it.
        /// </summary>
        public bool BackupTo(string backupFile)
        {
            string currentFile = DBSetting.currentDBConnection.CreateFilePath + "\\" + DBSetting.currentDBConnection.DatabaseName;
            switch (Global.Config.DatabaseType)
            {
                case Global.Config.eDBType.SQLServer:                    
                    return _SqlDB.Backup(backupFile);
                    
                default :
                    System.IO.File.Copy(currentFile, backupFile, true);
                    break;
            }
            return true;
        }


        /// <summary>
        /// An empty dbFile means the current database file, or for SQL Server "&lt;backup
        /// folder&gt;\&lt;database&gt;.bak"; when that folder does not exist, &lt;startup&gt;\DB is
        /// used instead. The target is the name CopyOfFileName derives from dbFile. Unless IsAuto
        /// is set, the user must confirm, and No throws "User cancel".
        /// </summary>
        public bool BackupDB(string dbFile = "", bool IsAuto = false)
        {
             
            if (string.IsNullOrEmpty(dbFile))
            {
                sqlDB.extCurrentDBConnection CurrentDB = Global.newDB.CurrentDB;
                dbFile = CurrentDB.CreateFilePath + "\\" + CurrentDB.DatabaseName;
                if(Global.Config.DatabaseType == Global.Config.eDBType.SQLServer)
                {                    
                    DataObject.BackupList.Setting backupSetting = new DataObject.BackupList.Setting();
                    backupSetting.Load();
                    if (!Directory.Exists(backupSetting.BackUpPath))
                    {
                        backupSetting.BackUpPath = Application.StartupPath + "\\DB";
                    }
                    dbFile = backupSetting.BackUpPath + "\\" + CurrentDB.DatabaseName+ ".bak";
                }
            }
            
            string newFileName = Global.utFormat.CopyOfFileName(dbFile);            
            if (!IsAuto)                
                if (Global.UI.MessageBox.Question.Show("ฐานข้อมูลมีการปรับปรุงโครงสร้าง โปรแกรมจะ Backup ฐานข้อมูลเดิม \nไว้ที่ " + newFileName + "\n ต้องการ Update ฐานข้อมูล ?")
                        != DialogResult.Yes)
                throw (new Exception("User cancel"));
            if (!BackupTo(newFileName))
                throw (new Exception("ไม่สามารถสำรองไฟล์ฐานข้อมูลได้"));
            return true;
        }

        /// <summary>
        /// Runs when auto backup is on and TimeToBackup finds no recent entry. It backs up to the
        /// backup folder under GetBackupFileName with today's date. It then records the file name,
        /// folder, time and, for SQL Server, the server in BackupList. Every error is shown as a
        /// warning.
        /// </summary>
        public void AutoBackup()
        {
            DataObject.BackupList.Setting Setting = new DataObject.BackupList.Setting();
            Setting.Load();
            if (Setting.AutoBackup)            if (TimeToBackup(Setting))
            {
                sqlDB.extCurrentDBConnection CurrentDB = Global.newDB.CurrentDB;
                // The date is written as day-month-year with dashes.
                string backupFileName = GetBackupFileName(DateTime.Now.Date.ToString("dd-MM-yyyy"));			
                try
                {
                    string backupPath = Setting.BackUpPath + "\\";

                    if (!Global.Utility.CanWriteFile(backupPath))
                        throw new Exception(backupPath + " ไม่มีในเครื่อง ไม่สามารถ backup ข้อมูลได้");

                    string newFileName = Global.utFormat.CopyOfFileName(backupPath + backupFileName);                    
                    //--backup                    
                    BackupDB(backupPath + backupFileName,true);                    
                    //Backup list To database Backup 
                    DataObject.BackupList.BackupList backupList = new DataObject.BackupList.BackupList();
                    backupList.CurrentDataRow = backupList.CurrentDataTable.NewRow();
                    backupList.FileName = newFileName.Replace(backupPath,"");
                    backupList.FilePath = Setting.BackUpPath;
                    backupList.BackupTime = DateTime.Now;
                    if (Global.Config.DatabaseType == Global.Config.eDBType.SQLServer)
                        backupList.ServerName = CurrentDB.ServerName;
                    else
                        backupList.ServerName = "";
                    backupList.CurrentDataTable.Rows.Add(backupList.CurrentDataRow);
                    if(! backupList.Save())
                        throw (new Exception("ไม่สามารถบันทึกไฟล์ลงในตำแหน่ง " + Setting.BackUpPath));                                             
                    backupList = null;
                }
                catch (Exception ex)
                {
                    Global.UI.MessageBox.Warning.Show(ex.Message);


                }
            }
            Setting = null;
        }
        
        /// <summary>
        /// SQL Server gives "&lt;db&gt;_&lt;ext&gt;.bak". SQLite and the rest insert ext before
        /// ".db" or ".mdb", so "shop.mdb" with "X" becomes "shopX.mdb". A name without that
        /// extension stays unchanged.
        /// </summary>
        internal string GetBackupFileName(string ext = "")
        {
            DB.CurrentDBConnection cdbcon = Global.newDB.DBSetting.currentDBConnection;
            string dbName = cdbcon.DatabaseName;
            switch (Global.Config.DatabaseType)
            {
                case Global.Config.eDBType.SQLServer:
                    dbName = dbName + "_" + ext + ".bak";
                
                    break;
                case Global.Config.eDBType.SQLite :

                    dbName = dbName.Replace(".db",ext + ".db");                
                    break;
                default:
                    dbName = dbName.Replace(".mdb",ext + ".mdb");
                    break;
            }
            return dbName;            
        } 

     

        /// <summary>
        /// The cutoff is one day, seven days or one month before now, for daily, weekly or any
        /// other setting. Any BackupList entry newer than the cutoff means a backup already exists;
        /// for SQL Server only entries for the same server count. For example, a weekly setting
        /// with a backup three days ago gives false.
        /// </summary>
        private bool TimeToBackup(DataObject.BackupList.Setting Setting)
        {
            string qry = "Select * from BackupList Where BackupTime > @backupTime";
            DateTime cutoff = DateTime.Now;
            if (Setting.Daily)
            {
                cutoff = cutoff.AddDays(-1);
            }
            else if (Setting.Weekly)
            {
                cutoff = cutoff.AddDays(-7);
            }
            else
            {
                cutoff = cutoff.AddMonths(-1);
            }
            DbCommand cmd =this.GetCommand(Global.Config.eDBType.Backup);
            // Giving the command a connection makes Execute run it through
            // AccessDB.ExcecuteWithSycnConnection, outside any transaction.
            cmd.Connection = GetConnection(Global.Config.eDBType.Backup);
            cmd.CommandText =qry;
            AddParameter(cmd,"backupTime",cutoff,Global.Config.eDBType.Backup);
            if (Global.Config.DatabaseType == Global.Config.eDBType.SQLServer)
            {
                string ServerName = Global.newDB.CurrentDB.ServerName;
                cmd.CommandText += " and ServerName=@ServerName";
                AddParameter(cmd,"ServerName",ServerName,Global.Config.eDBType.Backup);
            }
            DataTable dt = Execute(cmd,null,Global.Config.eDBType.Backup);
            // Any backup newer than the cutoff means it is not yet time. A list that cannot be
            // read (null) records none.
            if(dt != null && dt.Rows.Count > 0) 
            return false;
            return true;
        }
    }
   
}
