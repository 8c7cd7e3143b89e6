/*
 * SQL Server backend. It builds SQL-authentication connection strings from the settings, a link
 * record or explicit arguments, keeps one shared SqlConnection and transaction like the file
 * backends, and runs queries through Global.newDB.ConfigConnection. Schema upgrades go through
 * SMO: SMOManage turns the Access template's OLE DB column rows into SMO columns. It then adds,
 * alters or drops columns, keys and tables until the live database matches. The class also runs
 * the bundled SQLEXPR setup silently, attaches, creates, restores and backs up databases, and
 * lists servers and databases that pass the product version check.
 */
using System;
using System.Data;
using System.Text;
using System.Linq;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO;

using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;

using Drarivan.C.FileSetting;
using Drarivan.C.DataObject;
using Drarivan.C.Core;

namespace Drarivan.C
{
    public partial class DBManager
    {
        /// <summary>
        /// Built from the settings file by DBManager; SMO operations log in with UserID and
        /// Password.
        /// </summary>
        public class SQLServer:Base
        {
            /// <summary>
            /// Settings with the server, instance, port, database and login of the current
            /// connection.
            /// </summary>
            internal sqlDB DBSetting;
            /// <summary>
            /// Shared connection, managed as in the Access backend: GetConnection and
            /// BeginTransaction create it, and finishTransaction disposes it together with the
            /// transaction.
            /// </summary>
            private SqlConnection _con;
            private SqlTransaction _Trans;

            private dialog _dialog;
            internal dialog Dialog
            {

                get {
                    if (_dialog == null)
                        _dialog = new dialog();
                    return _dialog;
                }
            }

            
            /// <summary>
            /// Connect Timeout in seconds, appended to every catalog connection string.
            /// </summary>
            private string _TimeOut = "5";
            
            //---default value
            protected string DatabaseName = "";
            // The user and password that the settings give, else the built-in sa login.
            protected string UserID { get { return DBSetting.currentDBConnection.UserID != "" ? DBSetting.currentDBConnection.UserID : "sa"; } }
            protected string Password { get { return DBSetting.currentDBConnection.Password != "" ? DBSetting.currentDBConnection.Password : "SaPassword"; } }
            /// <summary>
            /// Fallback server name when the settings give none.
            /// </summary>
            protected string ServerName = "";
            /// <summary>
            /// Instance used when the settings name none. ServerConnectionString appends it,
            /// BackupDB and ListServerName strip or add it, and Setup installs under it.
            /// </summary>
            internal string InstanceName = "ASDB2005";
            /// <summary>
            /// Fallback port; empty means no port is appended.
            /// </summary>
            protected string Port = "";

            /// <summary>
            /// Parses the settings file at once; unlike the Access and SQLite constructors, an
            /// empty name is not skipped.
            /// </summary>
            public SQLServer(string SettingFile)
            {
                DBSetting = new sqlDB(SettingFile);
            }

            /// <summary>
            /// Connection string for a linked product's database. As side effects it sets Version
            /// to that product's text, so a later Base.TestConnect on this instance checks for the
            /// linked product, and it sets DatabaseName to the link's database.
            /// </summary>
            protected internal string ConnectionString(DB.LinkDB linkDB)
            {
                // A link named "Stock_41" gives the name "Stock" and the version "4.1".
                string strProdName = linkDB.ProductName.Substring(0, linkDB.ProductName.Length - 3);
                string version = linkDB.ProductName.Substring(linkDB.ProductName.Length - 2, 2);
                if (strProdName.Contains("CarService"))
                    strProdName = strProdName.Replace("CarService", "Car Service");
                version = version.Insert(1, ".");

                string VersionName = new StringBuilder(Global.Config.CompanyName).Append(" ").Append(strProdName + " Manager")
                    .Append(" ").Append(version).ToString();
                Version = VersionName;
                DatabaseName = linkDB.DatabaseName;
                return ConnectionString(linkDB.DatabaseName, linkDB.ServerName);
            }

            /// <summary>
            /// An empty DBName falls back to the settings' database, then to the DatabaseName
            /// field. When a link is in use, its server, database and port replace the arguments.
            /// For example, server "PC1", database "Shop" and no port give "Data
            /// Source=PC1\&lt;instance&gt;;...;Initial Catalog=Shop;Connect Timeout=5".
            /// </summary>
            protected string ConnectionString(string DBName = "", string ServerName = "", string InstanceName = "", string Port = "")
            {
                if (DBName == "")
                {
                    if(DBSetting != null && DBSetting.currentDBConnection.DatabaseName != "")
                        DBName = DBSetting.currentDBConnection.DatabaseName;
                    else
                        DBName = DatabaseName;
                }
                if (Global.Config.IsUsedLinkDB)
                {
                    ServerName = Global.Config.usedLinkDB.ServerName;
                    DBName = Global.Config.usedLinkDB.DatabaseName;
                    Port = Global.Config.usedLinkDB.Port;
                }
                return new StringBuilder(ServerConnectionString(ServerName, InstanceName, Port))
                                        .Append(";Initial Catalog=")
                                        .Append(DBName).Append(";Connect Timeout=").Append(_TimeOut)
                                        .ToString();
            }
            /// <summary>
            /// Resolves each empty part from the settings, then from the field. With no configured
            /// instance, a server name containing the default instance is cut back by the instance
            /// name and its backslash, so "PC1\&lt;instance&gt;" becomes "PC1" and the instance is
            /// not doubled; the server name must then end with that suffix. A port becomes ",port",
            /// so port 1433 gives "Data Source=PC1\&lt;instance&gt;,1433".
            /// </summary>
            protected string ServerConnectionString(string ServerName = "", string InstanceName = "", string Port = "")
            {
                if (ServerName == "")
                {
                    if (DBSetting.currentDBConnection.ServerName != "")
                        ServerName = DBSetting.currentDBConnection.ServerName;
                    else
                        ServerName = this.ServerName;
                }
                if (InstanceName == "")
                {
                    if (DBSetting.currentDBConnection.InstanceName != "")
                        InstanceName = DBSetting.currentDBConnection.InstanceName;
                    else
                    {
                        if (ServerName.Contains(this.InstanceName))                        
                            ServerName = ServerName.Substring(0, ServerName.Length - this.InstanceName.Length - 1);
                        InstanceName = this.InstanceName;                    
                    }
                }
                if (Port == "")
                {
                    if (DBSetting.currentDBConnection.Port != "")
                        Port = DBSetting.currentDBConnection.Port;
                    else
                        Port = this.Port;
                }
                   
                if (Port != "")
                    Port = "," + Port;
                    
                // Persist Security Info=True keeps the password in ConnectionString after opening,
                // which UpdatePrimaryKey relies on when it copies the shared connection's string.
                return new StringBuilder("Data Source=").Append(ServerName).Append("\\").Append(InstanceName).Append(Port)
                    .Append(";Persist Security Info=True;User ID=").Append(UserID).Append(";Password=").Append(Password).ToString();

            }
            
            /// <summary>
            /// Derives the product name and version from the link as ConnectionString(LinkDB) does,
            /// and passes an empty instance so the settings' or default instance applies.
            /// </summary>
            internal bool TestConnect(DB.LinkDB LinkDB)
            {
                string strProdName = LinkDB.ProductName.Substring(0, LinkDB.ProductName.Length - 3);
                string version = LinkDB.ProductName.Substring(LinkDB.ProductName.Length -2, 2);
                version = version.Insert(1, ".");
                return TestConnect(LinkDB.DatabaseName, LinkDB.ServerName, strProdName,version, "");
            }
            /// <summary>
            /// Repoints the shared connection at DBName on ServerName, closing it first because its
            /// string cannot change while open. It then checks Versions for "&lt;CompanyName&gt;
            /// &lt;product&gt; Manager &lt;Version&gt;". A connection failure throws a fixed
            /// message, and a missing Versions row returns false. Base.TestConnect closes the
            /// shared connection afterwards.
            /// </summary>
            internal bool TestConnect(string DBName, string ServerName, string ProductName, string Version, string InstanceName ="",string Port="")
            {
                // One product name gains a space to match the stored Versions text.
                if (ProductName.Contains("CarService"))
                    ProductName = ProductName.Replace("CarService", "Car Service");
                string VersionName = new StringBuilder(Global.Config.CompanyName).Append(" ").Append(ProductName + " Manager")
                    .Append(" ").Append(Version).ToString();
                if(Port == "")
                    Port = DBSetting.currentDBConnection.Port;
                SqlCommand cmd = new SqlCommand();
                try
                {
                    cmd.Connection = (SqlConnection)Global.newDB.GetConnection(Global.Config.eDBType.SQLServer);
                    if (cmd.Connection.State == ConnectionState.Open)
                        cmd.Connection.Close();
                    cmd.Connection.ConnectionString = ConnectionString(DBName, ServerName, InstanceName, Port);
                    cmd.Connection.Open();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    throw new Exception("ไม่สามารถติดต่อฐานข้อมูลได้");
                }
                return base.TestConnect(cmd,VersionName);
            }

            /// <summary>
            /// Checks a database against the current Version text, filling every empty argument
            /// from the settings. The open is not wrapped, so connection errors reach the caller.
            /// </summary>
            public bool TestConnect(string DBName = "", string ServerName = "", string InstanceName = "", string Port = "")
            {
                if (DBName == "")
                    DBName = DBSetting.currentDBConnection.DatabaseName;
                if (ServerName == "")
                    ServerName = DBSetting.currentDBConnection.ServerName;
                if (InstanceName == "")
                    InstanceName = DBSetting.currentDBConnection.InstanceName;
                if (Port == "")
                    Port = DBSetting.currentDBConnection.Port;

                SqlCommand cmd = new SqlCommand();
                cmd.Connection = (SqlConnection)Global.newDB.GetConnection();
                if (cmd.Connection.State == ConnectionState.Open)                
                    cmd.Connection.Close();
                cmd.Connection.ConnectionString = ConnectionString(DBName,ServerName,InstanceName,Port);
                cmd.Connection.Open();
                return base.TestConnect(cmd);
            }

            /// <summary>
            /// Opens a connection without a catalog to see whether the server answers the SQL
            /// login, then closes it; any failure gives false.
            /// </summary>
            public bool TestConnectServer(string ServerName)
            {
                SqlConnection con = new SqlConnection();
                try
                {
                    con.ConnectionString  = ServerConnectionString(ServerName,"","");
                    con.Open();
                    con.Close();                    
                }catch(Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return false;
                }
                finally
                {
                    con = null;
                }
                return true;
            }

            /// <summary>
            /// Tries this machine's server first, then the settings' server. When neither answers,
            /// it offers to install SQL Server. It returns true on every path, and a setup failure
            /// is shown as a warning.
            /// </summary>
            public bool IsConfigDB()
            {
                string ServerName = Environment.MachineName;
                string Msg = "";
                try
                {
                    if (TestConnectServer(ServerName))
                    {
                        return true;
                    }
                    else
                    {
                        ServerName = DBSetting.currentDBConnection.ServerName;
                        if (ServerName != "")
                        {
                            if (TestConnectServer(ServerName))
                            {
                                return true;
                            }
                            Msg = SetupResult();
                            if (Msg != "")
                                MessageBox.Show(Msg, Global.Config.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);

                        }
                        else
                        {
                            Msg = SetupResult();
                            if (Msg != "")
                                MessageBox.Show(Msg, Global.Config.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                }catch(Exception ex)
                {
                    MessageBox.Show(ex.Message, Global.Config.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);

                }
                return true;
            }
            /// <summary>
            /// Returns empty when the user declines, throws when Setup fails, and otherwise returns
            /// the success message.
            /// </summary>
            private string SetupResult()
            {          
                DialogResult result = MessageBox.Show("เริ่มใช้งานโปรแกรม ต้องการติดตั้ง SQL Server เพื่อติดต่อฐานข้อมูล?", Global.Config.MessageBoxTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result != DialogResult.Yes)
                    return "";
                if (!Setup())
                {
                    throw new Exception("ไม่สามารถติดตั้ง SQL Server ได้");
                }
                return "ติดตั้ง SQL Server เรียบร้อยแล้ว";
            }

            /// <summary>
            /// Runs Setup\SQLEXPR.exe from the startup folder quietly, with SQL authentication, the
            /// sa password from Password and the instance from InstanceName. It blocks the calling
            /// thread until setup exits, and a non-zero exit code is shown and returns false.
            /// </summary>
            internal bool Setup()

            {
                System.Diagnostics.ProcessStartInfo processStartInfo = new System.Diagnostics.ProcessStartInfo();
                // *  ADDLOCAL specifies the features to install. In this package only sqlengine is available.
                // * SECURITYMODE specifies the authentication mode. In this case we chose to use  SQL, to allow the app to login to SQL Server.
                // * SAPWD - specifies the sa password.
                processStartInfo.Arguments =
                    string.Format(" /q ADDLOCAL=SQL_Engine " +
                                  "SQLBROWSERACCOUNT= " +
                                  "SQLBROWSERPASSWORD= " +
                                  "SQLBROWSERAUTOSTART=1 " +
                                  "SAPWD={0} " +
                                  "SECURITYMODE=SQL " +
                                  "DISABLENETWORKPROTOCOLS=0 " +
                                  "INSTANCENAME={1}", Password, InstanceName);
                processStartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
                processStartInfo.FileName = Application.StartupPath + "\\Setup\\SQLEXPR.exe";

                var process = System.Diagnostics.Process.Start(processStartInfo);

                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    MessageBox.Show("ExitCode: " + process.ExitCode.ToString());
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Attaches &lt;Path&gt;\&lt;DBName&gt;.mdf and .ldf as DBName through sp_attach_db. It
            /// logs in with Windows authentication (SSPI) instead of the SQL login. Errors are
            /// shown, logged and return false.
            /// </summary>
            internal bool AttachDatabase(string DBName, string ServerName, string Path)
            {

                DbCommand cmd = Global.newDB.GetCommand();
                cmd.Connection = new SqlConnection(string.Format(@"Data source={0};Integrated Security=SSPI;Persist Security Info=False;", ServerName));
                cmd.Connection.Open();
                string file = Path + "\\" + DBName;
                cmd.CommandText = "EXEC sp_attach_db @dbname=@dbname";
                cmd.CommandText = cmd.CommandText + ",@filename1=@filename1";
                cmd.CommandText = cmd.CommandText + ",@filename2=@filename2";
                Global.newDB.AddParameter(cmd, "dbname", DBName ?? "");
                Global.newDB.AddParameter(cmd, "filename1", file + ".mdf");
                Global.newDB.AddParameter(cmd, "filename2", file + ".ldf");
                cmd.CommandType = CommandType.Text;
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception E)
                {
                    MessageBox.Show(E.Message);
                    Console.WriteLine(E.Message);
                    return false;
                }
                finally
                {
                    cmd.Dispose();
                    cmd.Connection.Close();
                    cmd.Connection = null;
                    cmd = null;

                }
                return true;
            }

            /// <summary>
            /// Lists the user databases on ServerName, with the port field appended, that pass
            /// TestConnect, together with the folder of a data file for each. SMO logs in with the
            /// SQL login. An error on one database is logged and that database is skipped.
            /// </summary>
            internal DataTable ListDatabaseName(string ServerName, string ProductName ="", string Version ="")
            {
                DataTable dt = new DataTable();
                dt.TableName = "Database";
                dt.Columns.Add("DatabaseName",typeof(string));
                dt.Columns.Add("FilePath",typeof(string));

                if (Port != "")
                    ServerName = ServerName +","+ Port;
                Server myServer = new Server(ServerName);
                ConfigConnectionContext(myServer);

                
                foreach (Database d in myServer.Databases)
                {
                    try
                    {
                        
                        if (!d.IsSystemObject)
                        {
                            if (ProductName == "")
                            {
                                if (TestConnect(d.Name, ServerName))
                                {
                                    DataRow dr = dt.NewRow();
                                    dr["DatabaseName"] = d.Name;

                                    foreach (FileGroup fg in d.FileGroups)
                                    {
                                        foreach (DataFile f in fg.Files)
                                            dr["FilePath"] = f.FileName.Substring(0, f.FileName.LastIndexOf("\\"));
                                    }
                                    dt.Rows.Add(dr);
                                }                               
                            }
                            else
                            {
                                if (d.Name.Contains("Car"))
                                    Console.WriteLine();
                                if (TestConnect(d.Name, ServerName, ProductName, Version))
                                {
                                    DataRow dr = dt.NewRow();
                                    dr["DatabaseName"] = d.Name;

                                    foreach (FileGroup fg in d.FileGroups)
                                    {
                                        foreach (DataFile f in fg.Files)
                                            dr["FilePath"] = f.FileName.Substring(0, f.FileName.LastIndexOf("\\"));
                                    }
                                    dt.Rows.Add(dr);
                                }                               
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }

                }
                return dt;

            }

            /// <summary>
            /// With localOnly, returns one row "&lt;MachineName&gt;\&lt;InstanceName&gt;" when this
            /// machine's server answers, or an empty table without even a Name column when it does
            /// not. Otherwise SMO enumerates servers on the network and keeps those with the
            /// configured instance; CopyToDataTable throws when none match.
            /// </summary>
            internal DataTable ListServerName(bool localOnly = true)
            {
                if (localOnly)
                {
                    DataTable dtServer = new DataTable("Server");
                    string instanceName = "\\" + InstanceName;
                    string server = new StringBuilder(System.Environment.MachineName).Append(instanceName).ToString();
                    // Only the machine name is passed, since ServerConnectionString adds the
                    // instance again.
                    if (TestConnectServer(server.Replace(instanceName, "")))
                    {
                        dtServer.Columns.Add("Name", typeof(string));
                        DataRow dr = dtServer.NewRow();
                        dr["Name"] = server;
                        dtServer.Rows.Add(dr);
                    }
                    return dtServer;
                }
                DataRow[] drs = SmoApplication.EnumAvailableSqlServers(localOnly).Select("Instance='"+ InstanceName +"'");
                
                return drs.CopyToDataTable(); 
            }

            /// <summary>
            /// Creates DatabaseName on ServerName with files &lt;Path&gt;&lt;DatabaseName&gt;.mdf
            /// and .ldf. Path is joined without a separator, so it must end with one. It then
            /// restores DB\New.bak from the startup folder over the new database and checks that it
            /// passes TestConnect. A missing backup file throws before anything is created, and
            /// every error is logged and rethrown.
            /// </summary>
            internal bool CreateNewDB(string ServerName, string DatabaseName,string Path)
            {
                
                string fileBak = System.Windows.Forms.Application.StartupPath + "//DB//New.bak";
                Server s;                               
                try
                {                    
                    if(! File.Exists(fileBak))
                        throw new Exception("ไม่พบไฟล์ " + fileBak + " กรุณาตรวจสอบ");
                    s = new Server(ServerName);
                    ServerConnection con = s.ConnectionContext;
                    con.LoginSecure = false;
                    con.Login = UserID;
                    con.Password = Password;
                    Database db = new Database(s, DatabaseName);
                    FileGroup fg = new FileGroup(db, "PRIMARY");
                    db.FileGroups.Add(fg);
                    string fileLocation = Path + DatabaseName;
                    DataFile dataFile = new DataFile(fg, DatabaseName, fileLocation + ".mdf");                    
                    dataFile.IsPrimaryFile = true;
                    fg.Files.Add(dataFile);
                    LogFile logFile = new LogFile(db, DatabaseName + "_log", fileLocation + ".ldf");
                    db.LogFiles.Add(logFile);
                    // Create runs only for a fresh SMO object, whose state is Creating.
                    if (db.State == SqlSmoState.Creating)
                    {
                        db.Create();                        
                    }
                    // The connection is released before RestoreDB opens a Server of its own.
                    con.Disconnect();
                    try
                    {
                        if (!RestoreDB(fileBak, DatabaseName,ServerName))
                            throw new Exception("ไม่สามารถสร้างฐานข้อมูลใหม่ได้");
                    }
                    catch
                    {
                        // RestoreDB keeps a database it did not make, so the new one is dropped here.
                        db.Drop();
                        throw;
                    }
                    if (!TestConnect(DatabaseName, ServerName))
                        throw new Exception( "ไม่สามารถติดต่อฐานข้อมูล " + DatabaseName + " ได้");
                    
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    throw ex;
                }
                return true;
            }

            /// <summary>
            /// Restores bakFile into NewDBName on ServerName, both defaulting to the settings, and
            /// creates the database first when absent. The backup's first logical file is relocated
            /// onto the target's first data file and its second onto the target's first log file,
            /// so the backup must list the data file before the log. The restore then replaces the
            /// target's own files rather than the paths stored in the backup.
            /// </summary>
            internal bool RestoreDB(string bakFile, string NewDBName = "",string ServerName="")
            {
                if (NewDBName == "")
                    NewDBName = DBSetting.currentDBConnection.DatabaseName;
                if (ServerName == "")
                    ServerName = DBSetting.currentDBConnection.ServerName;
                

                Server s = new Server(ServerName);
                bool created = false;
                try
                {
                    
                    ConfigConnectionContext(s);
                    Database db = null;
                    foreach (Database d in s.Databases)
                    {
                        if (String.Equals(d.Name, NewDBName))
                        {
                            db = d;
                            break;
                        }
                    }
                    if (db == null)
                    {
                        db = new Database(s, NewDBName);
                        db.Create();
                        created = true;
                    }
                    Restore restore = new Restore();
                    restore.Devices.AddDevice(bakFile, DeviceType.File);
                    restore.ReplaceDatabase = true;
                    restore.Database = NewDBName;
                    restore.Action = RestoreActionType.Database;
                    if (NewDBName != "")
                    {
                        RelocateFile rf = new RelocateFile();
                        rf.LogicalFileName = restore.ReadFileList(s).Rows[0][0].ToString();
                        rf.PhysicalFileName = db.FileGroups[0].Files[0].FileName;
                        restore.RelocateFiles.Add(rf);
                        rf = null;

                        RelocateFile lf = new RelocateFile();
                        lf.LogicalFileName = restore.ReadFileList(s).Rows[1][0].ToString();
                        lf.PhysicalFileName = db.LogFiles[0].FileName;
                        restore.RelocateFiles.Add(lf);
                        lf = null;
                    }
                    System.Threading.Thread.Sleep(2000);
                    // A restore needs exclusive access, so all sessions on an existing database
                    // are killed first.
                    if (s.Databases[restore.Database].State == SqlSmoState.Existing)
                        s.KillAllProcesses(restore.Database);

                    restore.SqlRestore(s);
                }
                catch (Exception x)
                {
                    MessageBox.Show("s.Databases.Contains(NewDBName):" + NewDBName);
                    // Only a database made here for the restore is dropped; one that was there
                    // before keeps its data.
                    if (created && s.Databases.Contains(NewDBName))
                        s.Databases[NewDBName].Drop();
                    throw x;
                }
                return true;
            }

            /// <summary>
            /// Sets SQL authentication with the resolved UserID and Password on each SMO Server
            /// made by this class.
            /// </summary>
            private void ConfigConnectionContext(Server server)
            {

                ServerConnection myCon = server.ConnectionContext;
                myCon.LoginSecure = false;
                myCon.Login = UserID;
                myCon.Password = Password;
            }

            /// <summary>
            /// Created on first read. While closed it re-reads ConnectionString(), so changes to
            /// the settings or link apply; an open connection is returned unchanged.
            /// </summary>
            internal SqlConnection GetConnection
            {
                get {
                    if (_con == null)
                        _con = new SqlConnection(ConnectionString());
                    else if (_con.State == ConnectionState.Closed)
                        _con.ConnectionString = ConnectionString();
                    return _con;

                }

            }

            /// <summary>
            /// Same scheme as Access.BeginTransaction, on the shared SqlConnection.
            /// </summary>
            internal SqlTransaction BeginTransaction()
            {
                if (_con == null)
                    _con = new SqlConnection(ConnectionString());
                if (_con.State == ConnectionState.Closed)
                {
                    _con.ConnectionString = ConnectionString();
                    _con.Open();
                }
                _Trans = _con.BeginTransaction();
                return _Trans;
            }

            internal SqlTransaction GetActiveTransaction
            {
                get { return _Trans; }
            }

            /// <summary>
            /// Commit and Rollback both call finishTransaction, which disposes the shared
            /// connection and clears _Trans so GetActiveTransaction returns null.
            /// </summary>
            internal void CommitTransaction()
            {           
                _Trans.Commit();
                finishTransaction();
              

            }

            /// <summary>
            /// Unlike the Access version, it needs an active transaction.
            /// </summary>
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
           
            /// <summary>
            /// Builds the parameter "@&lt;column&gt;", typed by GetDBType and sized by MaxLength
            /// (-1 for a column without a limit). SourceColumn binds it to the row's current value.
            /// </summary>
            internal SqlParameter AddParameter(System.Data.DataColumn dc, bool Nullable =true)
            {               
                return new SqlParameter ("@" + dc.ColumnName, GetDBType(dc),
                                   dc.MaxLength, ParameterDirection.Input, Nullable, Convert.ToByte(0), Convert.ToByte(0),
                                   dc.ColumnName, DataRowVersion.Current, null);  
            }
            
            /// <summary>
            /// Maps a column's CLR type by name; types not listed, such as String, Int64 or Double,
            /// give NVarChar.
            /// </summary>
            public System.Data.SqlDbType GetDBType(System.Data.DataColumn dc)
            {
                System.Data.SqlDbType t = System.Data.SqlDbType.NVarChar;
                switch (dc.DataType.Name)
                {
                    case var name when name == typeof(Int16).Name:
                        t = System.Data.SqlDbType.SmallInt;
                        break;
                    case var name when name == typeof(int).Name:
                        t = System.Data.SqlDbType.Int;
                        break;
                    case var name when name == typeof(DateTime).Name:
                        t = System.Data.SqlDbType.DateTime;
                        break;
                    case var name when name == typeof(Single).Name:
                        t = System.Data.SqlDbType.Real;
                        break;
                    case var name when name == typeof(decimal).Name:
                        t = System.Data.SqlDbType.Decimal;
                        break;
                    case var name when name == typeof(bool).Name:
                        t = System.Data.SqlDbType.Bit;
                        break;
                    case var name when name == typeof(Byte[]).Name:
                        t = System.Data.SqlDbType.Binary;
                        break;

                }
                return t;
            }

            /// <summary>
            /// Maps a DbType for DBManager.AddCmdParameter. This mapping gives Decimal for Single,
            /// and NVarChar for every value not listed, including Int16, Decimal and String.
            /// </summary>
            public System.Data.SqlDbType GetDBType(System.Data.DbType dbType)
            {
                System.Data.SqlDbType t = System.Data.SqlDbType.NVarChar;
                switch (dbType)
                {
                    case DbType.Int32:
                        t = System.Data.SqlDbType.Int;
                        break;
                    case DbType.DateTime:
                        t = System.Data.SqlDbType.DateTime;
                        break;
                    case DbType.Single:
                        t = System.Data.SqlDbType.Decimal;
                        break;
                    case DbType.Currency:
                        t = System.Data.SqlDbType.Money;
                        break;
                    case DbType.Boolean:
                        t = System.Data.SqlDbType.Bit;
                        break;
                    case DbType.Binary:
                        t = System.Data.SqlDbType.Binary;
                        break;

                }
                return t;
            }


            /// <summary>
            /// Attaches the command through ConfigConnection and fills a table through
            /// Base.Excecute; it returns null on failure.
            /// </summary>
            public DataTable Excecute(SqlCommand cmd, SqlTransaction Trans = null, Global.Config.eDBType dbtype = Global.Config.eDBType.SQLServer )
            {
                Global.newDB.ConfigConnection(cmd, Trans,dbtype);
                SqlDataAdapter da = new SqlDataAdapter();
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
            /// Makes a full backup of the settings' current database to bakFile through SMO with
            /// the SQL login; errors reach the caller.
            /// </summary>
            internal bool Backup(string bakFile)
            {
                Server s = new Server(DBSetting.currentDBConnection.ServerName);
                SMO.ConfigConnectionContext(s);
                Backup bkp = new Backup();
                bkp.Devices.AddDevice(bakFile, DeviceType.File);
                // Initialize, we'll create or set over an existing file
                bkp.Initialize = true;
                // Set the database that the backup has to be made on
                bkp.Database = DBSetting.currentDBConnection.DatabaseName;
                bkp.Action = BackupActionType.Database;
                // Backup finally.
                bkp.SqlBackup(s);
                bkp = null;
                s = null;
                return true;
            }
            
            SMOManage _smo;
            /// <summary>
            /// Made on first read with the current connection object and the login resolved at that
            /// moment, then reused.
            /// </summary>
            public SMOManage SMO
            { 
                get 
                {
                    if (_smo == null)
                        _smo = new SMOManage(DBSetting.currentDBConnection,UserID,Password);
                    return _smo;
                }
                
            }

            internal void RenameColumn(string TableName, string OldColumnName, string NewColumnName)
            {
                SMO.RenameColumn(TableName, OldColumnName, NewColumnName);
            }

            /// <summary>
            /// Saves every template row as a new row through the table's DataObject. AcceptChanges
            /// makes all rows Unchanged so SetAdded can mark them Added, and Save then inserts them
            /// without comparing them with live rows.
            /// </summary>
            internal void UpdateData(string TableName)
            {
                Template t = new Template();
                DataTable dt = t.GetTable(TableName,Template.eTableType.Data);
                t = null;
                dt.AcceptChanges();
                DataObject.Base db = (DataObject.Base)GetDataObject(TableName);
                db.Load();
                foreach (DataRow dr in dt.Rows)
                    dr.SetAdded();
                db.Save(dt, null);
                db = null;

            }

            internal void UpdateDefaultData(string TableName)
            {
             }

            /// <summary>
            /// Reads the live columns with "WHERE 1=2", which returns the schema and no rows. When
            /// that query fails, the table is created from the template. Otherwise SyncTable adds,
            /// alters and drops columns to match it.
            /// </summary>
            internal void UpdateTable(string TableName)
            {
                SqlCommand cmd = new SqlCommand();
                Global.newDB.ConfigConnection(cmd);
                cmd.CommandText = "Select * from " + TableName + " Where 1=2";
                DataTable dt = Excecute(cmd);
                cmd = null;
                Template t = new Template();
                if(dt == null)
                    SMO.SyncTable(dt, t.GetTable(TableName),false);
                else
                    SMO.SyncTable(dt, t.GetTable(TableName));                
                t = null;
            }

            /// <summary>
            /// Drops the table through SMO. For PermissionCode, every foreign key of
            /// GroupPermission is disabled and dropped first. A missing table gives true; a failed
            /// drop is logged and gives false.
            /// </summary>
            internal bool DeleteTable(string TableName)
            {
                Table tb = SMO.GetTable(TableName);
                if (TableName == "PermissionCode")
                {
                    Table grantTable = SMO.GetTable("GroupPermission");
                    ForeignKeyCollection grantFKColumn = grantTable.ForeignKeys;
                    if (grantFKColumn.Count > 0)
                    {
                        // A dropped key leaves the collection, so the keys are taken from a copy.
                        foreach (ForeignKey c in grantFKColumn.Cast<ForeignKey>().ToList())
                        {
                            c.IsEnabled = false;
                            c.Drop();
                        }
                    }

                }
                try
                {
                    if (tb != null)
                        tb.Drop();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Drops every index that uses the column, going backwards because each drop shrinks
            /// the collection, then drops the column itself. A missing column gives true, and
            /// errors give false.
            /// </summary>
            internal bool DeleteColumn(string ColumnName, string TableName)
            {
                Table tb = SMO.GetTable(TableName);
                if (tb.Columns.Contains(ColumnName))
                {
                    Column c =  tb.Columns[ColumnName];                  
                    try
                    {
                        for (int i = tb.Indexes.Count - 1; i >= 0; i--)
                        {
                            if (tb.Indexes[i].IndexedColumns.Contains(ColumnName))
                                tb.Indexes[i].Drop();
                        }
                        c.Drop();
                        tb.Alter();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Creates TargetTableName with the columns of the template's SourceTableName in
            /// ordinal order; no keys are set here.
            /// </summary>
            protected bool CreateTable(string SourceTableName, string TargetTableName,bool IsSetAutoNumber = true)
            {
                Template t = new Template();
                DataTable dtTemplate = t.GetTable(SourceTableName);
                dtTemplate.DefaultView.Sort = "ordinal_position";
                dtTemplate = dtTemplate.DefaultView.ToTable(true);
                SMO.CreateTable(dtTemplate,TargetTableName,IsSetAutoNumber);
                return true;
            }

            /// <summary>
            /// Creates the table from the template, then copies rows as Base.CopyTableData does,
            /// except that Save always runs.
            /// </summary>
            internal void CopyTable(string TableName,bool IsNewDataOnly = false)
            {
                Template t = new Template();
                DataTable dt = t.GetTable(TableName);
                dt.DefaultView.Sort = "ordinal_position";
                dt = dt.DefaultView.ToTable(true);
                // An empty, non-null source sends SyncTable down its compare branch. Every
                // template column counts as missing and is added, nothing is dropped, and
                // IsExisted false then creates the table with its keys.
                SMO.SyncTable(new DataTable(),dt,false);
               

                DataTable dtData = t.GetTable(TableName, Template.eTableType.Data);
                DataObject.Base b = (DataObject.Base)GetDataObject(TableName);
                string pk = "";
                DataView dv = null;      
                if (IsNewDataOnly)
                {
                    DataTable dtP = t.GetTable(TableName, Template.eTableType.Primary);                   
                    if (dtP.Rows.Count > 0)
                    {
                        pk = dtP.Rows[0]["Column_Name"].ToString();
                        b.Load();
                        dv = new DataView(b.Load());
                    }
                }
                foreach (DataRow dr in dtData.Rows)
                {

                    if (IsNewDataOnly)
                    {
                        if (pk != "")
                        {                            
                            dv.RowFilter = KeyFilter(pk, dr[pk]);
                            if (dv.Count == 0)
                            {
                                dr.SetAdded();
                                b.CurrentDataTable.ImportRow(dr);
                            }
                           
                        }

                    }
                    else
                    {
                        dr.SetAdded();
                        b.CurrentDataTable.ImportRow(dr);


                    }

                }
                t = null;
                b.Save();
                b = null;
                
            }

            /// <summary>
            /// Dialog for SQL Server; NewDB only shows the new-database form.
            /// </summary>
            internal class dialog
            {
                internal bool NewDB(bool IsCurrentDB = false)
                {
                    try
                    {
                        // A screen closed without making the database (cancelled) gives false.
                        using (frmLookup frm = new frmLookup(new uSQLNewDB()))
                            if (frm.ShowDialog() != DialogResult.OK)
                                return false;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);

                        return false;
                    }
                    return true;


                }
                
            }

            /// <summary>
            /// SMO helper bound to one current connection and SQL login. Every GetTable call makes
            /// a new Server object from the stored connection. Changes go through whichever table
            /// object the caller holds and take effect on Alter or Create.
            /// </summary>
            public class SMOManage
            {
                private sqlDB.extCurrentDBConnection _currentDB;
                private string _userID;
                private string _password;
                internal SMOManage(sqlDB.extCurrentDBConnection currentDB, string UserID, string Password)
                {
                    _currentDB = currentDB;
                    _userID = UserID;
                    _password = Password;
                }
                internal void ConfigConnectionContext(Server s)
                {
                    ServerConnection myCon = s.ConnectionContext;
                    myCon.LoginSecure = false;
                    myCon.Login = _userID;
                    myCon.Password = _password;
                }

                /// <summary>
                /// IsExisted true returns the live table, or null when it does not exist. IsExisted
                /// false returns a new Table object that exists on the server only after Create.
                /// </summary>
                internal Table GetTable(string TableName, bool IsExisted = true)
                {

                    Server s = new Server(_currentDB.ServerName);
                    ConfigConnectionContext(s);
                    Database db = s.Databases[_currentDB.DatabaseName];
                    s = null;
                    if (IsExisted)
                    return db.Tables[TableName];
                    else
                        return new Table(db, TableName);
                }

                /// <summary>
                /// Fills null precision, scale and length with 0 in the template row itself, builds
                /// the SMO type through CColumnDataType and adds the column to tb. Nothing reaches
                /// the server until the caller runs Alter or Create.
                /// </summary>
                internal void AddColumn(Table tb, System.Data.DataRow dr, bool IsSetAutoNumber = true)
                {
                    if (dr["NUMERIC_PRECISION"] == DBNull.Value)
                        dr["NUMERIC_PRECISION"] = 0;
                    if (dr["NUMERIC_SCALE"] == DBNull.Value)
                        dr["NUMERIC_SCALE"] = 0;
                    if (dr["CHARACTER_MAXIMUM_LENGTH"] == DBNull.Value)
                        dr["CHARACTER_MAXIMUM_LENGTH"] = 0;
                        Column c = new Column(tb, (string)dr["COLUMN_NAME"],
                                     CColumnDataType((int)dr["DATA_TYPE"],
                        Convert.ToInt32(dr["CHARACTER_MAXIMUM_LENGTH"]),
                        (int)dr["NUMERIC_PRECISION"],
                        (short)dr["NUMERIC_SCALE"]));
                    // A template AUTOINCREMENT column (Integer with flags 90) becomes an
                    // identity only when the template really auto-increments it and
                    // IsSetAutoNumber allows it.
                    if ((int)dr["DATA_TYPE"] == (int)OleDbType.Integer && Convert.ToInt32(dr["COLUMN_FLAGS"]) == 90)
                        if (IsAutoNumber(c.Name, dr.Table.TableName))
                            if (IsSetAutoNumber)                            
                                 c.Identity = true;
                    tb.Columns.Add(c);
                    c = null;
                }

                /// <summary>
                /// Reads the template table's schema through its own connection, using FillSchema
                /// on "WHERE 1=2" (no rows), and returns that column's AutoIncrement; a column not
                /// found gives false.
                /// </summary>
                private bool IsAutoNumber(string ColumnName, string TableName)
                {
                    DbConnection con = Global.newDB.GetConnection(Global.Config.eDBType.Template);
                    DbCommand cmd = Global.newDB.GetCommand(Global.Config.eDBType.Template);
                    cmd.Connection = con;
                    cmd.CommandText = "Select * from " + TableName + " where 1=2";
                    DbDataAdapter adp = Global.newDB.GetDataAdaptor(Global.Config.eDBType.Template);
                    adp.SelectCommand = cmd;
                    DataTable dt = adp.FillSchema(new DataTable(), SchemaType.Source);
                    if (dt.Columns.Contains(ColumnName))
                        return dt.Columns[ColumnName].AutoIncrement;
                    return false;
                }

                /// <summary>
                /// Renames through SMO and alters, then brings the type and identity in line with
                /// the template's row for NewName. Nothing happens when OldName is absent. The
                /// template must have NewName, or drs[0] throws.
                /// </summary>
                internal void RenameColumn(string TableName, string OldName, string NewName)
                {

                    Template t = new Template();
                    DataTable dt = t.GetTable(TableName);
                    DataRow[] drs = dt.Select("COLUMN_NAME='" + NewName + "'");
                    Table tb = GetTable(TableName);
                    Column c = tb.Columns[OldName];
                    if (c != null)
                    {
                        c.Rename(NewName);
                        tb.Alter();
                        SyncColumn(tb, drs[0]);
                        tb.Alter();

                    }
                    c = null;
                }

                /// <summary>
                /// Aligns one existing column with its template row. The type changes only when the
                /// DataType names differ. A template AUTOINCREMENT column that auto-increments in
                /// the template becomes an identity with seed 1 and step 1. Changes apply on the
                /// caller's Alter.
                /// </summary>
                internal void SyncColumn(Table tb, DataRow dr)
                {
                    if (dr["NUMERIC_PRECISION"] == DBNull.Value)
                        dr["NUMERIC_PRECISION"] = 0;
                    if (dr["NUMERIC_SCALE"] == DBNull.Value)
                        dr["NUMERIC_SCALE"] = 0;
                    if (dr["CHARACTER_MAXIMUM_LENGTH"] == DBNull.Value)
                        dr["CHARACTER_MAXIMUM_LENGTH"] = 0;
                    if (tb.Columns[(string)dr["COLUMN_NAME"]].Name == "TimePicture")
                        Console.WriteLine();
                    DataType dtType= CColumnDataType((int)dr["DATA_TYPE"],
                        Convert.ToInt32(dr["CHARACTER_MAXIMUM_LENGTH"]),
                        (int)dr["NUMERIC_PRECISION"],
                        (short)dr["NUMERIC_SCALE"]);
                    Column SyncColn = tb.Columns[(string)dr["COLUMN_NAME"]];
                    if (SyncColn.DataType.Name != dtType.Name)
                        SyncColn.DataType = dtType;
                    if ((int)dr["DATA_TYPE"] == (int)OleDbType.Integer && Convert.ToInt32(dr["COLUMN_FLAGS"]) == 90)
                        if (IsAutoNumber(SyncColn.Name, dr.Table.TableName))
                        {
                            SyncColn.Identity = true;
                            SyncColn.IdentityIncrement = 1;
                            SyncColn.IdentitySeed = 1;
                        }
                }

                /// <summary>
                /// Maps an OLE DB type from the template to an SMO type: SmallInt and Integer give
                /// Int, Single gives Real, Double Float, Currency Money, Date DateTime and Boolean
                /// Bit. Binary of size 0 gives Image, 255 gives VarBinaryMax and any other n gives
                /// VarBinary(n). WChar of positive size n gives NVarChar(n) and of size 0
                /// NVarCharMax. Numeric gives Decimal from scale and precision, and every other
                /// type gives NVarChar of the given size.
                /// </summary>
                private DataType CColumnDataType(int OLEDatatype, int ColumnSize, int NumericPrecision, int NumericScale)
                {
                    switch ((OleDbType)OLEDatatype)
                    {
                        case OleDbType.SmallInt:
                        case OleDbType.Integer:
                            return DataType.Int;
                        case OleDbType.Single:
                            return DataType.Real;
                        case OleDbType.Double:
                            return DataType.Float;
                        case OleDbType.Currency:
                            return DataType.Money;
                        case OleDbType.Date:
                            return DataType.DateTime;
                        case OleDbType.Boolean:
                            return DataType.Bit;
                        case OleDbType.Binary:
                            switch (ColumnSize)
                            {
                                case 0:
                                    return DataType.Image;
                                case 255:
                                    return DataType.VarBinaryMax;
                                    
                                default:
                                    return DataType.VarBinary(ColumnSize);
                                    
                                }
                        case OleDbType.WChar:
                            if(ColumnSize > 0)
                                return DataType.NVarChar(ColumnSize);
                            else
                                return DataType.NVarCharMax ;
                        case OleDbType.Numeric:
                            return DataType.Decimal(NumericScale, NumericPrecision);                        
                        default:
                            return DataType.NVarChar(ColumnSize);
                    }
                }

                /// <summary>
                /// With dtSource (the live columns), template columns missing from it are added and
                /// present ones synced. Live columns absent from the template are dropped after the
                /// indexes that use them. With dtSource null, every template column is added. An
                /// existing table is then altered and keyed without the IsNew steps, while a new
                /// one is created and keyed. Alter and Create errors are logged, not thrown.
                /// </summary>
                internal void SyncTable(DataTable dtSource, DataTable dtTemplate, bool IsExisted = true)
                {
                    Table tb = GetTable(dtTemplate.TableName, IsExisted);
                    if (dtSource != null)
                    {
                        foreach (DataRow dr in dtTemplate.Rows)
                        {
                            if (!dtSource.Columns.Contains((string)dr["COLUMN_NAME"]))
                                AddColumn(tb, dr);
                            else
                            {
                                SyncColumn(tb, dr);
                            }
                        }
                        foreach (DataColumn dc in dtSource.Columns)
                            if (dtTemplate.Select("COLUMN_NAME='" + dc.ColumnName + "'").Length == 0)
                            {                                
                                for (int i = tb.Indexes.Count - 1; i >= 0; i--)
                                {
                                    if(tb.Indexes[i].IndexedColumns.Contains(dc.ColumnName))
                                        tb.Indexes[i].Drop();
                                }
                                tb.Columns[dc.ColumnName].Drop();
                            }
                    }
                    else
                    {
                        foreach(DataRow dr in dtTemplate.Rows)                            
                            AddColumn(tb, dr);
                    }
                    if (IsExisted)
                    {
                        try
                        {
                            tb.Alter();
                        }catch(Exception ex)
                        {
                            Console.WriteLine(ex.Message);

                        }
                        SetPrimaryKey(dtTemplate, tb, false);
                        SetForeignKey(dtTemplate, tb, false);
                    }
                    else
                    {
                        try
                        {
                            tb.Create();
                            SetPrimaryKey(dtTemplate, tb);
                            SetForeignKey(dtTemplate, tb);
                        }catch(Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                        }


                    }
                }

                /// <summary>
                /// Reads the template key. With several columns, each becomes non-nullable and, for
                /// a new table, PK_&lt;table&gt; is added over all of them by SQL. A single column
                /// goes through UpdatePrimaryKey(Table, ...). A template with no key gives the
                /// table no key.
                /// </summary>
                private void SetPrimaryKey(DataTable dtSource, Table tb, bool IsNew = true)
                {                    
                    Template t = new Template();
                    DataTable dtPrimary =t.GetTable(tb.Name, Template.eTableType.Primary);                   
                    if (dtPrimary.Rows.Count > 1)
                    {                        
                        foreach (DataRow dr in dtPrimary.Rows)
                        {
                            Column c = tb.Columns[dr["COLUMN_NAME"].ToString()];
                            c.Nullable = false;
                        }
                        tb.Alter();
                        if (IsNew && dtPrimary.Rows.Count > 0)
                            UpdatePrimaryKey(tb.Name, dtPrimary);
                        return;
                    }

                    if (dtPrimary.Rows.Count > 0)
                        UpdatePrimaryKey(tb, dtPrimary);
                    else
                    {
                        foreach (Column c in tb.Columns)
                            if (IsPrimaryKey(c.Name, dtPrimary))
                                if (!c.InPrimaryKey)
                                    UpdatePrimaryKey(tb, dtPrimary);
                    }

                }

                /// <summary>
                /// Runs SQL on the configured connection or the active transaction. Unlike the
                /// Access and SQLite helpers, a failure is logged and returns 0, not -1.
                /// </summary>
                private int ExecuteNonQuery(string qry)
                {
                    int ret = 0;
                    SqlCommand cmd = new SqlCommand();
                    Global.newDB.ConfigConnection(cmd);
                    cmd.CommandText = qry;
                    try
                    {
                        ret = cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                    finally
                    {
                        cmd = null;
                    }
                    return ret;
                }

                private bool IsPrimaryKey(string columnName, System.Data.DataTable dtPrimary)
                {
                    foreach (System.Data.DataRow dr in dtPrimary.Rows)
                        if ((string)dr["Column_Name"] == columnName)
                            return true;
                    return false;
                }

                /// <summary>
                /// Renumbers a non-identity column that is not yet the key 1, 2, 3... in its order,
                /// then makes it non-nullable and adds PK_&lt;table&gt;.
                /// </summary>
                private void UpdatePrimaryKey(Table tb, System.Data.DataTable dtPrimary)
                {
                    SqlCommand cmd = new SqlCommand();
                    SqlConnection con = new SqlConnection();
                    // Only the first template key column is used.
                    string PkName = (string)dtPrimary.Rows[0]["Column_Name"];
                    // A separate connection, opened with the shared connection's string, keeps
                    // this UPDATE outside any shared transaction. The copied string still carries
                    // the password because of Persist Security Info.
                    con.ConnectionString = Global.newDB.GetConnection().ConnectionString;
                    con.Open();

                    //Update data type Autonumber to correct value. by Reset the first record to 1,2,3, .....
                    cmd.CommandText = "UPDATE x SET x." + PkName +
                                     " = x.NewID FROM("+
                                     " SELECT " + PkName + ", ROW_NUMBER() OVER (ORDER BY " + PkName + ") As NewID " +
                                     " From " + tb.Name + ") x";
                    // ROW_NUMBER renumbers in current value order, so values 10, 30, 20 become 1,
                    // 3, 2. NULLs sort first in SQL Server, so NULL, 10, 20 become 1, 2, 3.
                    cmd.Connection = con;

                    try
                    {
                        // A column that is already the key keeps its values.
                        if (!tb.Columns[PkName].Identity && !tb.Columns[PkName].InPrimaryKey)
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                    finally
                    {
                        cmd.Connection.Close();
                    }
                    con = null;
                    cmd = null;
                    //update Column to not nullable


                    foreach (Column c in tb.Columns)
                        if (c.Name == PkName)
                        {
                            c.Nullable = false;
                        }
                    tb.Alter();
                    // The index is added only when PK_<table> is missing, so a rerun does not add
                    // it twice; an Alter error is logged.
                    if (!tb.Indexes.Contains("PK_" + tb.Name))
                    {
                        Index idx = new Index(tb, "PK_" + tb.Name);
                        tb.Indexes.Add(idx);
                        idx.IndexedColumns.Add(new IndexedColumn(idx, PkName));
                        idx.IsUnique = true;
                        idx.IndexKeyType = IndexKeyType.DriPrimaryKey;
                        try
                        {
                            tb.Alter();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);                            
                        }
                    }

                }

                /// <summary>
                /// Adds a composite key by SQL: columns A and B give "Alter Table T ADD CONSTRAINT
                /// [PK_T] Primary KEY (A,B)". A failure is only logged.
                /// </summary>
                private void UpdatePrimaryKey(string TableName, System.Data.DataTable dt)
                {
                    string cName = "CONSTRAINT [PK_" + TableName + "]";
                    string qry = "Alter Table " + TableName + " ADD " + cName + " Primary KEY (";
                    string PKName = "";
                    string delimiter = "";
                    foreach (System.Data.DataRow dr in dt.Rows)
                    {
                        PKName = dr["COLUMN_NAME"].ToString();
                        qry = qry + delimiter + PKName;
                        delimiter = ",";
                    }
                    qry = qry + ")";
                    ExecuteNonQuery(qry);
                }

                /// <summary>
                /// Only ProductImage and DocUserDetail receive their template foreign keys.
                /// </summary>
                private void SetForeignKey(DataTable dtSource, Table tb, bool IsNew = true)
                {
                    if (tb.Name == "ProductImage" || tb.Name == "DocUserDetail" ) 
                    {
                        Template t = new Template();
                        System.Data.DataTable dtForeign = t.GetTable(tb.Name, Template.eTableType.Foreign);
                        System.Data.DataRowCollection drc = dtForeign.Rows;
                        if (drc.Count > 0)
                        {
                            for (int i = 0; i < drc.Count; i++)
                            {
                                UpdateForeignKey(tb.Name, drc[i]);
                            }
                        }
                    }
                }


                /// <summary>
                /// Adds FK_&lt;table&gt;_&lt;referenced table&gt; from FK_Column_Name to the column
                /// of the same name in PK_Table_Name; any non-empty rule adds its CASCADE clause.
                /// </summary>
                private void UpdateForeignKey(string TableName, System.Data.DataRow dr)
                {
                    object PK_Table_Name = dr["PK_Table_Name"];
                    object FK_Column_Name = dr["FK_Column_Name"];
                    string Delete_Rule = dr["Delete_Rule"].ToString();
                    string Update_Rule = dr["Update_Rule"].ToString();

                    string fkName = string.Format("CONSTRAINT [FK_{0}_{1}]", TableName, PK_Table_Name);
                    string qry = string.Format("Alter Table {0} ADD {1} FOREIGN KEY ({2}) REFERENCES {3}({4})",
                                       TableName, fkName, FK_Column_Name, PK_Table_Name, FK_Column_Name);
                    if (Delete_Rule != "")
                        qry = qry + " ON DELETE CASCADE";
                    if (Update_Rule != "")
                        qry = qry + " ON Update CASCADE";
                    ExecuteNonQuery(qry);
                }

                /// <summary>
                /// Adds every template row as a column and creates the table, without keys; an
                /// empty TableName uses the template table's name.
                /// </summary>
                internal void CreateTable(System.Data.DataTable dtTemplate, string TableName = "",bool IsSetAutoNumber = true)
                {
                    if (TableName == "")
                        TableName = dtTemplate.TableName;
                    Table tb = GetTable(TableName, false);
                    foreach (DataRow dr in dtTemplate.Rows)
                        AddColumn(tb, dr,IsSetAutoNumber);
                    tb.Create();
                }
            }

           
        }


    }
}
