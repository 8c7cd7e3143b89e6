/*
 * SQLite backend built on the same pattern as the Access one: a file connection string with
 * foreign keys switched on, one shared SQLiteConnection and transaction, and statements routed
 * through Global.newDB.ConfigConnection. Schema upgrades read the Access template's column rows
 * and map them through Access.GetStringDataType to SQLite types. SQLite's ALTER TABLE is limited,
 * so primary keys are emulated with unique indexes and type changes with rename, add, copy and
 * drop. Restore, SaveAs and the nested dialog copy files and update the saved settings.
 */
using System;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SQLite;
using System.IO;

using Drarivan.C.FileSetting;
using Drarivan.C.DataObject;
using Drarivan.C.Core;


namespace Drarivan.C
{
    public partial class DBManager
    {
        /// <summary>
        /// SQLite manager nested in DBManager, using Base for the version check, data-object lookup
        /// and template row copy.
        /// </summary>
        public class Sqlite : Base
        {
            /// <summary>
            /// Shared connection, created by GetConnection or BeginTransaction and released by
            /// finishTransaction or Disconnect.
            /// </summary>
            private SQLiteConnection _con;
            private SQLiteTransaction _Trans;
            /// <summary>
            /// Settings of the current database; public, unlike the Access field.
            /// </summary>
            public DB DBSetting;

            public Sqlite() : base() { }
            internal Sqlite(string SettingFile)
            {
                // An empty name skips the settings file.
                if(SettingFile != "")
                    DBSetting = new DB(SettingFile);
            }          

            /// <summary>
            /// When set, wins over the dbFile argument of ConnectionString(string), though a link
            /// in use wins over both.
            /// </summary>
            internal string SpecifyFilePath { get; set; }

            private dialog _dialog;
            internal dialog Dialog
            {

                get
                {
                    if (_dialog == null)
                        _dialog = new dialog();
                    return _dialog;
                }
            }

            protected DateTime _UpdateDate;
            /// <summary>
            /// Cached from Versions as in Access; MinValue means not loaded.
            /// </summary>
            internal DateTime UpdateDate
            {
                get
                {
                    if (_UpdateDate == DateTime.MinValue)
                    {
                        Versions v = new Versions(Global.Config.DatabaseType);
                        v.Load();
                        _UpdateDate = v.UpdateDate;
                    }
                    return _UpdateDate;
                }
            }

            /// <summary>
            /// Builds the path from the link and delegates.
            /// </summary>
            protected internal string ConnectionString(DB.LinkDB linkDB)
            {
                // The path still passes through ConnectionString(string), so SpecifyFilePath or a
                // link in use override it.
                string pfile = linkDB.CreateFilePath + "\\" + linkDB.DatabaseName;
                return ConnectionString(pfile) ;
            }

            /// <summary>
            /// Picks the file in this order: the dbFile argument, replaced by SpecifyFilePath when
            /// set, which is replaced by the link in use when there is one. With none of these, it
            /// uses the current connection from Global.newDB.DBSetting. For example,
            /// "C:\db\shop.db" gives "foreign keys=true;Version=3;Data Source =C:\db\shop.db".
            /// </summary>
            protected internal string ConnectionString(String dbFile = "")
            {
                StringBuilder conString = new StringBuilder(Provider);
                if (this.SpecifyFilePath != null)
                    dbFile = SpecifyFilePath;
                if(Global.Config.usedLinkDB != null)
                {
                    DB.LinkDB l = Global.Config.usedLinkDB;
                    dbFile = l.CreateFilePath + "//" + l.DatabaseName;
                }
                if (dbFile != "")
                    conString.Append(dbFile).Append(PasswordDB);
                else
                {
                    DB.CurrentDBConnection cdbc = Global.newDB.DBSetting.currentDBConnection;
                    conString.Append(cdbc.CreateFilePath).Append("\\").Append(cdbc.DatabaseName).Append(PasswordDB);
                }
                return conString.ToString();
            }

            /// <summary>
            /// foreign keys=true turns on SQLite's foreign-key enforcement, which is off by
            /// default, for every connection made from this string.
            /// </summary>
            protected internal string Provider
            {
                get
                {
                    return "foreign keys=true;Version=3;Data Source =";

                }
            }
            /// <summary>
            /// Always empty, so no password clause is added.
            /// </summary>
            protected internal string PasswordDB {

                get {
                    return "";
                }
            }

            /// <summary>
            /// An empty argument means the current database, or the link when one is in use. Unlike
            /// Access, a non-empty string is also applied to the shared connection, but only while
            /// it is closed or not yet made; an open connection is returned as it is.
            /// </summary>
            internal SQLiteConnection GetConnection(string ConnectionString = "")
            {
                if (ConnectionString == "")
                {
                    ConnectionString = this.ConnectionString();
                    if (Global.Config.usedLinkDB != null)
                        ConnectionString = this.ConnectionString(Global.Config.usedLinkDB);

                }
                if (_con == null)
                {
                    // Collecting and waiting for finalizers first lets earlier dropped connections
                    // run their finalizers before a new one opens the file.
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                    // A string ending in a backslash has no file name; an empty DatabaseName, for
                    // example, gives "...Data Source =C:\db\". The connection is then made with an
                    // empty string.
                    string Last = ConnectionString.Substring(ConnectionString.Length - 1);
                    if (Last.Contains("\\"))
                        _con = new SQLiteConnection ("",true );
                    else
                        _con = new SQLiteConnection(ConnectionString, true);
                }
                else if (_con.State == ConnectionState.Closed)
                    _con.ConnectionString = ConnectionString;
                return _con;
            }

            /// <summary>
            /// Maps a column's CLR type by name: Int32 and Int64 both give Int64, DateTime gives
            /// Date, and anything not listed gives String.
            /// </summary>
            public DbType GetDBType(DataColumn dc)
            {
                DbType t = DbType.String;
                switch (dc.DataType.Name)
                {
                    case var name when name == typeof(System.Int64).Name:
                    case var name1 when name1 == typeof(System.Int32).Name:
                        t = DbType.Int64;
                        break;
                    case var name when name == typeof(System.DateTime).Name:
                        t = DbType.Date;
                        break;
                    case var name when name == typeof(Single).Name:
                        t = DbType.Single;
                        break;
                    case var name when name == typeof(decimal).Name:
                        t = DbType.Currency;
                        break;
                    case var name when name == typeof(bool).Name:
                        t = DbType.Boolean;
                        break;
                    case var name when name == typeof(byte[]).Name:
                        t = DbType.Binary;
                        break;

                }
                return t;
            }
            
            /// <summary>
            /// Returns dbType unchanged.
            /// </summary>
            public DbType GetDBType(DbType dbType)
            {
                DbType t;
                switch (dbType)
                {
                    default:
                        t = dbType;
                        break;

                }
                return dbType;
            }

            /// <summary>
            /// Closes, disposes and drops the shared connection, then collects so finalizers run.
            /// dbFile is not used. Without a shared connection the call fails inside the try and
            /// returns false.
            /// </summary>
            public bool Disconnect(string dbFile = "")
            {
                try
                {
                    _con.Close();
                    _con.Dispose();
                    _con = null; 
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Checks dbFile on the shared SQLite connection for "&lt;CompanyName&gt;
            /// &lt;ProductName&gt; Manager &lt;Version&gt;"; the product name is taken as given.
            /// </summary>
            internal bool TestConnect(string dbFile,string ProductName, string Version)
            {
                string VersionName = new StringBuilder(Global.Config.CompanyName).Append(" ").Append(ProductName + " Manager")
                    .Append(" ").Append(Version).ToString();
                
                SQLiteCommand cmd = new SQLiteCommand();
                cmd.Connection = (SQLiteConnection)Global.newDB.GetConnection(Global.Config.eDBType.SQLite);
                return TestConnect(dbFile, VersionName, cmd);
            }

            /// <summary>
            /// Repoints the given command's connection, or the configured backend's, at dbFile
            /// through ConnectionString(dbFile), then opens it; a link in use or SpecifyFilePath
            /// still override the file. Open failures throw a fixed message. The version check uses
            /// VersionName or, when that is empty, the current Version.
            /// </summary>
            public bool TestConnect(string dbFile = "", String VersionName = "",SQLiteCommand SpecifiedCMD = null)
            {
                SQLiteCommand cmd = new SQLiteCommand();
                if (SpecifiedCMD != null)
                    cmd = SpecifiedCMD;
                else
                cmd.Connection = (SQLiteConnection)Global.newDB.GetConnection();
                if (dbFile != "")
                {
                    if (cmd.Connection.State == ConnectionState.Open)
                        cmd.Connection.Close();
                    cmd.Connection.ConnectionString = ConnectionString(dbFile);

                }
                try
                {
                    if (cmd.Connection.State == ConnectionState.Closed)
                        cmd.Connection.Open();
                }catch(Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    throw new Exception("ไม่สามารถติดต่อฐานข้อมูลได้");
                }
                return base.TestConnect(cmd,VersionName );
            }

            public bool CompactDB(string FileDB = "")
            {
                return true;
            }

            /// <summary>
            /// Runs a SELECT on the command's own connection without ConfigConnection, outside the
            /// shared transaction; it returns null on failure.
            /// </summary>
            internal DataTable ExcecuteWithSycnConnection(SQLiteCommand cmd)
            {
                SQLiteDataAdapter da = new SQLiteDataAdapter();
                cmd.CommandType = CommandType.Text;
                da.SelectCommand = cmd;
                try
                {
                    return base.Excecute(da);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return null;
                }
            }

            /// <summary>
            /// Attaches the command through ConfigConnection and fills a table. It returns null on
            /// failure and keeps the error in GetException.
            /// </summary>
            public DataTable Excecute(SQLiteCommand cmd, IDbTransaction Trans = null,Global.Config.eDBType databaseType= Global.Config.eDBType.SQLite)
            {
                SQLiteDataAdapter da = new SQLiteDataAdapter();
                Global.newDB.ConfigConnection(cmd, Trans,databaseType);
               
                da.SelectCommand = cmd;
                try
                {
                    return base.Excecute(da);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return null;
                }
            }
            
            /// <summary>
            /// Same scheme as the Access version, on the shared SQLiteConnection.
            /// </summary>
            internal SQLiteTransaction BeginTransaction()
            {
                if (_con == null)
                    _con = new SQLiteConnection(ConnectionString(),true);
                if (_con.State == ConnectionState.Closed)
                {
                    _con.ConnectionString = ConnectionString();
                    _con.Open();
                }
                _Trans = _con.BeginTransaction();
                return _Trans;
            }

            internal SQLiteTransaction GetActiveTransaction
            {
                get { return _Trans; }
            }

            /// <summary>
            /// Commit and Rollback need an active transaction; both dispose the shared connection
            /// afterwards.
            /// </summary>
            internal void CommitTransaction()
            {           
                _Trans.Commit();
                finishTransaction();
              

            }

            internal void RollbackTransaction ()
            {
                _Trans.Rollback();
                finishTransaction();
            }

            private void finishTransaction()
            {
                _con.Close();
                _Trans.Dispose();
                _con.Dispose();
                _Trans = null;
                _con = null;
            }

          
            //--Create / Alter Database
            internal void CopyTable(string TableName,bool IsNewDataOnly = false)
            {
                // Creates the table when the live schema has none of its columns, using SQLite
                // types, for example "Create Table T ( Id INTEGER, Name TEXT)". It then adds the
                // key index and copies template rows through Base.CopyTableData.
                Template t = new Template();
                DataTable dtSource = t.GetColumnSchema(TableName);
                //--Create Table to DB if not exist,or alter table type column
                string qry = "Create Table " + TableName + " ";
                string strDelimiter = " ( ";
                foreach (DataRow dr in dtSource.Rows)
                {
                    qry += String.Format("{0} {1} {2}", strDelimiter, dr["Column_Name"], GetEquivalentType(dr));
                    strDelimiter = ",";
                }
                
                DataTable dtTarget = GetColumnSchema(TableName, "");

                if (dtTarget.Rows.Count == 0 && strDelimiter == ",")
                    ExecuteNonQuery(qry + ")");              

                //--Create Primary Key
                dtSource = t.GetPK_Schema(TableName);                
                // dtTarget was read before the CREATE, so for a table just created every template
                // key column gets AddPrimaryColumn. An existing table that already has the column
                // gets none.
                foreach (DataRow dr in dtSource.Rows)
                {
                    if (dtTarget.Select("Column_Name='" + (string)dr["Column_Name"] + "'").Length < 1)                    
                        AddPrimaryColumn(TableName, (string)dr["Column_Name"]);                                        
                }

                CopyTableData(t, TableName, IsNewDataOnly);

            }


            /// <summary>
            /// A failure, such as duplicate values in the column, is only logged.
            /// </summary>
            private void AddPrimaryColumn(string TableName, string PKName)
            {
                // SQLite cannot add a primary key to a table: the key is the unique index PK_<table>.
                ExecuteNonQuery(new StringBuilder("Create Unique Index PK_" )
                    .Append(TableName).Append(" On ")
                    .Append(TableName)
                    .Append(" (")
                    .Append(PKName)
                    .Append(")").ToString());

            }


            /// <summary>
            /// Same flow as the Access restore. A locked current file triggers a restart with the
            /// pending path, and an unlocked one is switched by saving the new path in the settings.
            /// </summary>
            internal bool Restore(string file)
            {
                // TestConnect(file) goes through ConnectionString(file), so the file must open and
                // hold the current Versions row.
                if (Global.newDB.SqliteDB.TestConnect(file))
                {
                    DB.CurrentDBConnection oldDB = Global.newDB.SqliteDB.DBSetting.currentDBConnection;
                    string oldFile = oldDB.CreateFilePath + "\\" + oldDB.DatabaseName;
                    if (file != oldFile)
                    {
                        if (Global.Utility.IsFileLocked(oldFile))
                            if (Global.UI.MessageBox.Question.Show("จำเป็นต้องเริ่มต้นโปรแกรมใหม่ เพื่อใช้งานฐานข้อมูลที่นำกลับ restart โปรแกรม?")
                                == DialogResult.Yes)
                            {
                                DeviceSetting DeviceSetting = new DeviceSetting();
                                DeviceSetting.Pending.RestoreDB = file;
                                DeviceSetting.SaveChange();
                                if (Global.Utility.ProcessStart(Application.ExecutablePath))
                                    Environment.Exit(0);
                            }
                            else
                            {
                                throw new Exception("ยกเลิก นำฐานข้อมูลกลับโดยผู้ใช้งาน");
                            }
                        else
                        {
                            Global.newDB.DBSetting.currentDBConnection.CreateFilePath = System.IO.Path.GetDirectoryName(file);
                            Global.newDB.DBSetting.currentDBConnection.DatabaseName = System.IO.Path.GetFileName(file);
                            Global.newDB.DBSetting.Save();
                        }
                    }
                    else
                    {
                        Exception ex = new Exception("ไม่สามารถ Restore ฐานข้อมูลเดียวกันกับฐานข้อมูลที่ใช้ปัจจุบันได้");
                        throw (ex);
                    }

                }
                else
                {
                    Exception ex = new Exception("ไม่สามารถ Restore ฐานข้อมูลนี้ได้ เนื่องจากไม่สามารถติดต่อฐานได้");
                    throw (ex);
                    
                }
                return true;
            }

            /// <summary>
            /// Proceeds only when OldColumnName exists in the live table, then adds, copies and
            /// drops.
            /// </summary>
            internal void RenameColumn(string TableName, string OldColumnName, string NewColumnName)
            {
                //---Check OldColumnName
                DataTable dt = GetColumnSchema(TableName, "");
                DataRow[] drs = dt.Select("Column_Name='" + OldColumnName + "'");
                if (drs.Length == 0)
                    return;
                if (NewColumnName == OldColumnName)
                    return;
                ///------ Add New Column
                string qry = "Alter Table " + TableName + " Add " + NewColumnName;
                Template t = new Template();
                DataTable dtTemplate = t.GetColumnSchema(TableName);
                // The template must contain NewColumnName, or drsTemplate[0] throws.
                DataRow[] drsTemplate = dtTemplate.Select("Column_Name='" + NewColumnName + "'");
                qry = qry + " " + GetEquivalentType(drsTemplate[0]);
                ExecuteNonQuery(qry);
                //---Update Data from Old Column
                qry = "Update " + TableName + " Set " + NewColumnName + "=" + OldColumnName;
                ExecuteNonQuery(qry);
                // Delete Old Column
                qry = "Alter Table " + TableName + " Drop Column " + OldColumnName;
                ExecuteNonQuery(qry);
            }

            internal void UpdateView(string ViewName, string qry)
            {              
                // A failed DROP, such as for a missing view, is only logged, so the CREATE still
                // runs.
                ExecuteNonQuery("Drop VIEW " + ViewName);
                ExecuteNonQuery("Create VIEW " + ViewName + " AS " + qry);
            }
            
            /// <summary>
            /// DROP TABLE is wrapped in its own transaction within one command text. It gives false
            /// when the statement fails.
            /// </summary>
            internal bool DeleteTable(string TableName)
            {
                string qry = "BEGIN TRANSACTION;" +
                             "Drop Table " + TableName + " ;" +
                             "Commit;";
                
                return ExecuteNonQuery(qry) != -1;
            }

            private void DropConstaint(string TableName)
            {
                string qry = "Select * from qryRelationShip Where TableName = @TableName";
                OleDbCommand cmd = new OleDbCommand();
                cmd.Connection = (OleDbConnection)Global.newDB.GetConnection();
                if (cmd.Connection.State == ConnectionState.Closed)
                    cmd.Connection.Open();
                OleDbDataAdapter adp = new OleDbDataAdapter();
                cmd.CommandText = qry;
                cmd.Parameters.AddWithValue("@TableName", TableName ?? "");
                adp.SelectCommand = cmd;
                adp.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                DataTable dt = new DataTable();
                adp.Fill(dt);
                foreach (DataRow dr in dt.Rows)
                {
                    qry = "ALTER TABLE " + dr["RelatedTable"].ToString() +
                          " DROP CONSTRAINT " + dr["RelationShipName"].ToString();
                    ExecuteNonQuery(qry);

                }

            }

            /// <summary>
            /// Maps the Access DDL name from GetStringDataType to a SQLite type. "int" and
            /// "AUTOINCREMENT" give INTEGER, "YESNO" gives NUMERIC, the floating-point and money
            /// types give REAL, and "Byte" and "LONGBINARY" give BLOB. Everything else, such as
            /// "Text(50)", "Memo" or "Date", gives TEXT.
            /// </summary>
            private string GetEquivalentType(DataRow dr)
            {
                string msDataType = Global.newDB.AccessDB.GetStringDataType(dr);
                string sqlDataType = "";
                switch (msDataType)
                {
                    case "int":                   
                    case "AUTOINCREMENT":
                        sqlDataType = "INTEGER";
                        break;
                    case "YESNO":
                        sqlDataType = "NUMERIC";
                        break;
                    case "Single":
                    case "Double":
                    case "Currency":
                        sqlDataType = "REAL";
                        break;
                    case "Byte":
                    case "LONGBINARY":
                        sqlDataType = "BLOB";
                        break;
                    default:
                        sqlDataType = "TEXT";
                        break;
                }
                return sqlDataType;
            }

            /// <summary>
            /// Changes a column's type by renaming it to tmp&lt;name&gt;, adding the new column,
            /// copying the data and dropping tmp&lt;name&gt;, all in one transaction. A result of -1
            /// (an error) counts as failure.
            /// </summary>
            private bool AlterColumn(string TableName, string ColumnName,string cTemplateType)
            {
               // For column Price of table Items, the text renames Price to tmpPrice, adds Price
               // with the new type, copies tmpPrice into it and drops tmpPrice. The statements run
               // one after another in a single command text.
               string qry = "BEGIN TRANSACTION;" +
                       "ALTER TABLE " +  TableName + " RENAME COLUMN " + ColumnName +  " TO tmp" + ColumnName + ";" +
                       "ALTER TABLE " + TableName + " Add COLUMN " + ColumnName + " " + cTemplateType + ";"   + 
                       "Update " + TableName + " set " + ColumnName + " = tmp" + ColumnName +  ";"+
                       "ALTER table " + TableName + " Drop Column tmp" + ColumnName + ";" +
                       "Commit;";
               int ret = ExecuteNonQuery(qry);
               if (ret == -1)
                   return false;
               return true;
            }

            /// <summary>
            /// Brings the live table in line with the template. Each missing column gets its own
            /// ALTER TABLE ... Add Column, since SQLite adds one column per statement; these are
            /// joined by ";" and run together in one transaction. A present column whose live
            /// Data_Type differs from the mapped type, compared without case (so "integer" matches
            /// "INTEGER"), is rebuilt by AlterColumn, and a failure throws.
            /// </summary>
            internal void UpdateTable(string TableName)
            {
                DataTable dtSource = GetColumnSchema(TableName, "");
                
                ///----- Create
                Template t = new Template();
                DataTable dtTemplate = t.GetColumnSchema(TableName);
                StringBuilder createQry = new StringBuilder();
                string createDelimiter = "";
               
                foreach (DataRow dr in dtTemplate.Rows)
                {
                    string ColumnName = dr["Column_Name"].ToString();
                    DataRow[] drs = dtSource.Select("Column_Name='" + ColumnName + "'");
                    if (drs.Length < 1)
                    {
                        createQry.Append(createDelimiter).Append("Alter Table " + TableName + " Add Column " + ColumnName + " " + GetEquivalentType(dr));
                        createDelimiter = ";";
                    }
                    else 
                    {
                        //---Alter 
                        string newType = GetEquivalentType(dr);
                        if (((string)drs[0]["Data_Type"]).ToUpper() != newType.ToUpper())
                        {
                            if (!AlterColumn(TableName, ColumnName, newType))
                                throw new Exception("ไม่สามารถแก้ไข columnName:" + TableName + "."+ ColumnName + " ได้");
                        }

                    }
                }
                // Sends, for example, "BEGIN TRANSACTION;Alter Table T Add Column A TEXT;Alter
                // Table T Add Column B REAL;Commit;".
                if (createDelimiter == ";")
                    ExecuteNonQuery("BEGIN TRANSACTION;" + createQry + ";Commit;");
                

                //------- PK
                dtTemplate = t.GetPK_Schema(TableName);             
                foreach (DataRow dr in dtTemplate.Rows)
                {
                    // dtSource holds the live columns read before the columns above were added, so
                    // a key column added in this call counts as missing. Its rows are numbered
                    // inside a transaction, and then the unique index is made.
                    if (dtSource.Select("Column_Name='" + (string)dr["Column_Name"] + "'").Length < 1)
                    {
                        try
                        {
                            AddDefaultColumnValue(TableName, (string)dr["Column_Name"], BeginTransaction());
                            CommitTransaction();
                        }catch(Exception ex)
                        {
                            RollbackTransaction();
                            throw ex;
                        }
                        AddPrimaryColumn(TableName, (string)dr["Column_Name"]);
                    }

                }
                t = null;
            }

            /// <summary>
            /// Unlike the Access version, it overwrites every row, numbering them in load order
            /// from 1, so three rows get 1, 2 and 3. The table needs a DataObject class.
            /// </summary>
            private void AddDefaultColumnValue(string TableName, string ColumnName, IDbTransaction Trans = null)
            {                
                DataObject.Base dataObject = (DataObject.Base)GetDataObject(TableName);
                DataTable dt = dataObject.Load(null, Trans);
                for (int i = 0; i < dt.Rows.Count; i++)                
                    dt.Rows[i][ColumnName] = i + 1;
                dataObject.Save(dt, Trans);
                dataObject = null;

            }

            /// <summary>
            /// Overwrites live rows with template values, matched by the first primary key column.
            /// The template (an Access file) is read through its own connection, the live rows are
            /// written with the configured backend's command and adapter.
            /// </summary>
            internal void UpdateDefaultData(string TableName, DbCommand cmd = null, string SelectSource = "")
            {
                if (cmd == null)
                {
                    cmd = Global.newDB.GetCommand();
                    cmd.Connection = Global.newDB.GetConnection();
                    if (cmd.Connection.State == ConnectionState.Closed)
                        cmd.Connection.Open();
                }
                // The default source reads the whole table of the same name from the template.
                if (SelectSource == "")
                    SelectSource = "SELECT * FROM [" + TableName + "]";
                DbDataAdapter da = Global.newDB.GetDataAdaptor(Global.Config.eDBType.Template);
                da.SelectCommand = Global.newDB.GetCommand(Global.Config.eDBType.Template);
                da.SelectCommand.Connection = Global.newDB.GetConnection(Global.Config.eDBType.Template);
                da.SelectCommand.CommandText = SelectSource;
                da.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                DataTable dt = new DataTable();
                da.Fill(dt);
                // The template adapter only reads; the configured backend's adapter sends the
                // updates.
                da = Global.newDB.GetDataAdaptor();


                // Marking every row Modified makes the adapter issue one UPDATE per template row.
                foreach (DataRow dr in dt.Rows)
                    dr.SetModified();
                // When the template table has no key, the placeholder name NotPrimaryKey matches
                // no column, so every column goes into SET and no WHERE clause is added.
                DataColumn PK = new DataColumn();
                if (dt.PrimaryKey.Length != 0)
                    PK = dt.PrimaryKey[0];
                else
                    PK.ColumnName = "NotPrimaryKey";

                cmd.CommandText = "Update " + TableName + " Set ";
                string delimiter = " ";
                foreach (DataColumn C in dt.Columns)
                {
                    if (C.ColumnName != PK.ColumnName)
                    {
                        // Builds, for example, "Update Items Set [Name]=@Name,[Price]=@Price Where
                        // Id=@Id". SQLite parameters bind by name, and SourceColumn fills each
                        // from the row's current value.
                        cmd.CommandText = cmd.CommandText + delimiter + "[" + C.ColumnName + "]=@" + C.ColumnName;
                        delimiter = ",";
                        cmd.Parameters.Add(new SQLiteParameter("@" + C.ColumnName, GetDBType(C),
                                           C.MaxLength, ParameterDirection.Input, true, Convert.ToByte(0), Convert.ToByte(0),
                                           C.ColumnName, DataRowVersion.Current, null));
                    }
                }
                if (dt.PrimaryKey.Length != 0)
                {
                    cmd.CommandText = cmd.CommandText + " Where " + PK.ColumnName + "=@" + PK.ColumnName;
                    cmd.Parameters.Add(new SQLiteParameter("@" + PK.ColumnName, GetDBType(PK),
                                       PK.MaxLength, ParameterDirection.Input, true, Convert.ToByte(0), Convert.ToByte(0),
                                       PK.ColumnName, DataRowVersion.Current, null));
                }
                da.UpdateCommand = cmd;
                // Unlike Access, update errors are logged and rethrown.
                try
                {
                    da.Update(dt);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    throw;
                }
                cmd.Connection.Close();
                cmd = null;
            }

            /// <summary>
            /// Replaces the live table's rows with the template's in one transaction: DELETE, then
            /// the template rows are marked Added and saved through the table's DataObject. A
            /// failed save throws; the catch then rolls back and falls back to UpdateDefaultData.
            /// </summary>
            internal void AddDefaultData(string TableName)
            {
                SQLiteCommand cmd = new SQLiteCommand();
                cmd.Connection = (SQLiteConnection)Global.newDB.GetConnection();
                if (cmd.Connection.State == ConnectionState.Closed)
                    cmd.Connection.Open();
                cmd.Transaction = cmd.Connection.BeginTransaction();
                cmd.CommandText = "Delete From " + TableName;
                Template t = new Template();
                try
                {
                    cmd.ExecuteNonQuery();
                    // The template's rows, read through its own connection, are saved as new rows.
                    DataTable dt = t.GetTable(TableName, Template.eTableType.Data);
                    foreach (DataRow dr in dt.Rows)
                        dr.SetAdded();
                    if (!((DataObject.Base)GetDataObject(TableName)).Save(dt, cmd.Transaction))
                        throw new Exception("Cannot save table " + TableName);
                    cmd.Transaction.Commit();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    cmd.Transaction.Rollback();
                    UpdateDefaultData(TableName);
                }
            }

            //-------------   Local Function  ----------
            private DataTable GetTableSchema(string TableName)
            {
                return null;

            }

            /// <summary>
            /// Returns the column rows from SQLite's GetSchema("Columns") on the shared connection,
            /// filtered to the table, for example Table_Name ='Items'. The connection is opened
            /// when needed and left open.
            /// </summary>
            protected DataTable GetColumnSchema(string TableName, String sConnectionString = "")
            {
                if (sConnectionString == "")
                    sConnectionString = ConnectionString();
                
                SQLiteConnection cn = GetConnection("");
                if (cn.State != ConnectionState.Open)
                    cn.Open();
                DataView dv = new DataView(cn.GetSchema("Columns"));
                dv.RowFilter = "Table_Name ='" + TableName + "'";
                return dv.ToTable();

            }

            protected DataTable GetPK_Schema(string TableName, String ConnectionString = "")
            {
                return null;
            }

            /// <summary>
            /// Runs a statement through ConfigConnection, so it joins any active transaction.
            /// Errors are logged and it returns -1.
            /// </summary>
            private int ExecuteNonQuery(string qry)
            {
                // Starts at -1 so that a failure returns -1, which DeleteTable and AlterColumn
                // test.
                int ret = -1;
                SQLiteCommand cmd = new SQLiteCommand();
                Global.newDB.ConfigConnection(cmd);
                cmd.CommandText = qry;
                try
                {
                    ret = cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    // A text that began its own transaction and failed before its Commit would leave
                    // the shared connection inside it.
                    if (cmd.Transaction == null && cmd.Connection.State == ConnectionState.Open && !cmd.Connection.AutoCommit)
                        new SQLiteCommand("ROLLBACK", cmd.Connection).ExecuteNonQuery();
                }
                finally
                {
                    cmd = null;
                }
                return ret;
            }

            /// <summary>
            /// Same flow as Access.SaveAs: the dialog's overwrite prompt is off, the method asks
            /// for confirmation itself, and it returns false on decline, cancel or error.
            /// </summary>
            internal bool SaveAs()
            {
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.OverwritePrompt = false;
                dlg.Filter = "Access (*.mdb)|*.mdb|*.*|*.*";
                if (dlg.ShowDialog() != DialogResult.OK)
                    return false;
                try
                {
                    string name = "บันทึกฐานข้อมูล";
                    if (File.Exists(dlg.FileName))
                        if (MessageBox.Show(dlg.FileName + " มีแล้ว\n ต้องการบันทึกทับไฟล์ ?", Global.Config.MessageBoxTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                            != DialogResult.Yes)
                            return false;

                    if (!SaveFile(dlg))
                        throw new Exception(name + " ไม่สำเร็จ");
                    MessageBox.Show(name + " สำเร็จ", Global.Config.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, Global.Config.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }

            /// <summary>
            /// Copies the file named by Global.newDB.AccessDB's settings and calls UpdateRecent. It
            /// then points that settings object's current connection at the copy and saves.
            /// </summary>
            private bool SaveFile(FileDialog dlg)
            {
                DB DB = Global.newDB.AccessDB.DBSetting;
                DB.CurrentDBConnection cdbCon = DB.currentDBConnection;
                File.Copy(cdbCon.CreateFilePath + "//" + cdbCon.DatabaseName, dlg.FileName, true);
                DB.UpdateRecent();
                cdbCon.DatabaseName = Path.GetFileName(dlg.FileName);
                cdbCon.CreateFilePath = Path.GetDirectoryName(dlg.FileName);
                DB.Save();
                return true;
            }
            
            /// <summary>
            /// New-database dialog for SQLite. The flow is the same as Access's, but it uses a .db
            /// filter and the empty database DB\New.dbl from the startup folder as the default
            /// source.
            /// </summary>
            public class dialog{
                public bool NewDB(bool IsCurrentDB = false)
                {
                    SaveFileDialog dlg = new SaveFileDialog();
                    dlg.OverwritePrompt = false;
                    dlg.Filter = "SQLite|*.db";
                    dlg.FileName = new StringBuilder("New").Append(Global.Config.ProductName).Append(Global.Config.ProductVersion.Replace(".","")).ToString();
                    if (dlg.ShowDialog() != DialogResult.OK)
                        return false;
                    if (dlg.FileName == "")
                        return false;
                    string File = System.IO.Path.GetFileName(dlg.FileName);
                    string Path = System.IO.Path.GetDirectoryName(dlg.FileName);
                    try
                    {
                        if (System.IO.File.Exists(dlg.FileName))
                        {
                            if (MessageBox.Show("ไฟล์ " + dlg.FileName + " มีอยู่แล้ว ต้องการบันทึกซ้ำ ?", Global.Config.MessageBoxTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                                != DialogResult.Yes)
                                return false;
                            else if (!CreateNewDB(File, Path, IsCurrentDB))
                                throw new Exception("ไม่สามารถสร้างฐานข้อมูลใหม่ได้");
                        }
                        else if (!CreateNewDB(File, Path, IsCurrentDB))
                            throw new Exception("ไม่สามารถสร้างฐานข้อมูลใหม่ได้");
                        MessageBox.Show("สร้างฐานข้อมูล " + dlg.FileName + " เรียบร้อยแแล้ว", Global.Config.MessageBoxTitle, MessageBoxButtons.OK);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, Global.Config.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                    dlg = null;
                    return true;

                }
                /// <summary>
                /// Copies DB//New.dbl, or with IsCurrentDB the current database as reloaded from
                /// the settings file, to Path\File, and resets its attributes. It checks the copy
                /// with Global.newDB.TestConnectDB, then asks whether it becomes current.
                /// </summary>
                internal bool CreateNewDB(string File, string Path, bool IsCurrentDB = false)
                {
                    string SqliteFile = System.Windows.Forms.Application.StartupPath + "//DB//New.dbl";
                    string newFile = Path + "\\" + File;
                    string oldDatabaseName = Global.newDB.DBSetting.currentDBConnection.DatabaseName;
                    if (IsCurrentDB)
                    {
                        // Reloading drops unsaved changes to Global.newDB.DBSetting.
                        Global.newDB.DBSetting = new DB(Global.Config.dbSettingFile);
                        DB.CurrentDBConnection c = Global.newDB.DBSetting.currentDBConnection;
                        SqliteFile = c.CreateFilePath + "\\" + c.DatabaseName;

                    }


                    System.IO.File.Copy(SqliteFile, newFile, true);
                    System.IO.File.SetAttributes(newFile, FileAttributes.Normal);                    
                    if (!Global.newDB.TestConnectDB(newFile))
                        return false;
                    if (MessageBox.Show("ต้องการใช้ฐานข้อมูล "+ File + " ?", Global.Config.MessageBoxTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                        == DialogResult.Yes)
                    {
                        DB.CurrentDBConnection cdbc = Global.newDB.DBSetting.currentDBConnection;
                        cdbc.DatabaseName = File;                        
                        cdbc.CreateFilePath = Path;
                        Global.newDB.DBSetting.Save();
                    }
                    else if (IsCurrentDB)
                    {
                        // No after an IsCurrentDB copy saves the reloaded settings with the name
                        // read before the reload.
                        DB.CurrentDBConnection cdbc = Global.newDB.DBSetting.currentDBConnection;
                        cdbc.DatabaseName = oldDatabaseName;
                        Global.newDB.DBSetting.Save();
                    }
                    return true;
                }
            }
        }
    }
}
