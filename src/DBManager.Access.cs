/*
 * Manages a Jet OLE DB (Access .mdb) database for the application. It builds connection strings
 * from the settings file, from a linked product's record or from an explicit file. It keeps one
 * shared connection and one transaction: BeginTransaction opens them, and Commit or Rollback tear
 * them down. Statements go through Global.newDB.ConfigConnection so they join that transaction.
 * The upgrade methods read the expected schema and rows from Template, compare them with the live
 * file's OLE DB schema rows and issue DDL one statement at a time, with ExecuteNonQuery logging
 * failed statements instead of throwing. Restore, SaveAs and the nested dialog copy .mdb files and
 * rewrite the current connection in the saved settings.
 */
using System;
using System.Data;
using System.Text;
using System.Data.OleDb;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO;

using Drarivan.C.FileSetting;
using Drarivan.C.DataObject;
using Drarivan.C.Core;

namespace Drarivan.C
{
    public partial class DBManager
    {
        /// <summary>
        /// Access backend nested in DBManager. It takes the version check, data-object lookup,
        /// template row copy and fill helper from Base, and Template and BackUp derive from it to
        /// reuse the provider and password pieces.
        /// </summary>
        public class Access:Base
        {
            /// <summary>
            /// Shared connection. GetConnection or BeginTransaction makes it on first use, and
            /// finishTransaction disposes it and sets it to null, so the next call builds a fresh
            /// one.
            /// </summary>
            private OleDbConnection _con;
            /// <summary>
            /// The one active transaction. It is non-null from BeginTransaction until
            /// CommitTransaction or RollbackTransaction, and while it is set ConfigConnection puts
            /// every command of the configured Access type on its connection.
            /// </summary>
            private OleDbTransaction _Trans;

            /// <summary>
            /// Leaves DBSetting null, so such an instance needs SpecifyFilePath or an explicit file
            /// before ConnectionString() can fall back to the settings.
            /// </summary>
            public Access() : base() { }
            internal Access(string SettingFile)
            {
                // An empty name skips the settings file; this is how Template and BackUp build on
                // this class without reading it.
                if (SettingFile != "")
                    DBSetting = new DB(SettingFile);
            }
                

            /// <summary>
            /// Parsed settings file. Its currentDBConnection supplies the folder (CreateFilePath)
            /// and file name of the database used when no other file is given.
            /// </summary>
            internal DB DBSetting;

            /// <summary>
            /// When not null, this path wins over the dbFile argument of ConnectionString(string)
            /// and over the settings; DBManager.SetSpecifyDBFile sets it.
            /// </summary>
            internal string SpecifyFilePath { get; set; }
   
            private dialog _dialog;
            /// <summary>
            /// Created on first read and reused for the life of this manager.
            /// </summary>
            internal dialog Dialog
            {

                get {
                    if (_dialog == null)
                        _dialog = new dialog();
                    return _dialog;
                }
            }

            protected DateTime _UpdateDate;
            /// <summary>
            /// Read once from the Versions table of the configured database type and cached.
            /// MinValue marks "not loaded", so a stored MinValue is read again on every call.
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
            /// Builds the connection string for another product's database described by a link
            /// record. The file is CreateFilePath\DatabaseName, and the password comes from
            /// Global.Config.LinkAppCode for that product's name and version. Unlike
            /// ConnectionString(string), it leaves PasswordDB as it is.
            /// </summary>
            protected internal string ConnectionString(DB.LinkDB linkDB)
            {
                StringBuilder conString = new StringBuilder(Provider);
                string pfile = linkDB.CreateFilePath + "\\" + linkDB.DatabaseName;
                // ProductName ends in a separator character and two version digits. For "Stock_41"
                // the name is "Stock" (the last three characters are dropped), and "41" becomes
                // version "4.1" once a dot is inserted after the first digit. Names shorter than
                // three characters make Substring throw.
                string strProdName = linkDB.ProductName.Substring(0, linkDB.ProductName.Length - 3);
                string version = linkDB.ProductName.Substring(linkDB.ProductName.Length - 2, 2);
                version = version.Insert(1, ".");

                string cPassword = new StringBuilder(";JET OLEDB:Database Password ='")
                                .Append(Global.Config.LinkAppCode(strProdName, version))
                                .Append("'").ToString();
                if (pfile != "")
                    conString.Append(pfile).Append(cPassword);
                return conString.ToString();
            }

            /// <summary>
            /// Resolves the database file in this order: SpecifyFilePath if set, else the dbFile
            /// argument, else the settings' current connection. A file from either of the first two
            /// gets the cached PasswordDB clause appended, so a password left there by
            /// TestConnect(LinkDB) is reused. For example, "x.mdb" gives the provider prefix, then
            /// "x.mdb", then ";JET OLEDB:Database Password ='...'".
            /// </summary>
            protected internal string ConnectionString(String dbFile = "")
            {
                StringBuilder conString = new StringBuilder(Provider);
                if (this.SpecifyFilePath != null)
                    dbFile = SpecifyFilePath;
                if (dbFile != "")
                    conString.Append(dbFile).Append(PasswordDB);
                else
                {
                    DB.CurrentDBConnection cdbc = DBSetting.currentDBConnection;
                    // Clearing the cache makes the getter rebuild the clause from ApplicationCode,
                    // so the current database never opens with a linked product's password stored
                    // by TestConnect(LinkDB).
                    PasswordDB = null;
                    conString.Append(cdbc.CreateFilePath).Append("\\").Append(cdbc.DatabaseName).Append(PasswordDB);
                }
                return conString.ToString();
            }

            /// <summary>
            /// Ends in "Data Source =", so every caller appends the file path and then a password
            /// clause directly.
            /// </summary>
            protected internal string Provider
            {
                get
                {
                    return "Provider=Microsoft.Jet.OLEDB.4.0 ; Data Source =";
                }
            }
            private string _PasswordDB;
            /// <summary>
            /// Password clause appended after the file path. A null or empty cache is rebuilt from
            /// Global.Config.ApplicationCode on read. The setter lets TestConnect(LinkDB) and
            /// ConnectionString(string) swap or clear it, and the value then sticks for later
            /// file-based strings.
            /// </summary>
            protected internal string PasswordDB {

                get {
                    if (_PasswordDB == null || _PasswordDB == "")
                        _PasswordDB = new StringBuilder(";JET OLEDB:Database Password ='")
                            .Append(Global.Config.ApplicationCode).Append("'").ToString();
                    return _PasswordDB;
                }

                set {
                    _PasswordDB = value;
                } 
            }

            /// <summary>
            /// Returns the shared connection. A non-empty connection string gives a new unopened
            /// connection of the caller's own and leaves the shared one and its transaction as they are.
            /// </summary>
            internal OleDbConnection GetConnection(string ConnectionString = "")
            {
                // An empty argument selects the shared connection, with its string from
                // ConnectionString(). A closed shared connection takes the freshly computed
                // string, so changes to the settings or SpecifyFilePath apply; an open one keeps
                // running on its current string.
                if (ConnectionString == "")
                    ConnectionString = this.ConnectionString();
                else
                    return new OleDbConnection(ConnectionString);
                if (_con == null)
                    _con = new OleDbConnection(ConnectionString);
                else if (_con.State == ConnectionState.Closed)
                    _con.ConnectionString = ConnectionString;
                return _con;
            }

            /// <summary>
            /// Maps a column's CLR type, compared by type name, to the OleDbType used for command
            /// parameters. Any type not listed, such as String, Double or Int64, stays VarWChar; a
            /// decimal column, for example, becomes Currency.
            /// </summary>
            public OleDbType GetDBType(DataColumn dc)
            {
                OleDbType t = OleDbType.VarWChar;
                switch (dc.DataType.Name)
                {
                    case var name when name == typeof(Int16).Name:
                        t = OleDbType.SmallInt;
                        break;
                    case var name when name == typeof(int).Name:
                        t = OleDbType.Integer;
                        break;
                    case var name when name == typeof(DateTime).Name:
                        t = OleDbType.Date;
                        break;
                    case var name when name == typeof(Single).Name:
                        t = OleDbType.Single;
                        break;
                    case var name when name == typeof(decimal).Name:
                        t = OleDbType.Currency;
                        break;
                    case var name when name == typeof(bool).Name:
                        t = OleDbType.Boolean;
                        break;
                    case var name when name ==  typeof(Byte[]).Name:
                        t = OleDbType.Binary;
                        break;
                }
                return t;
            }

            /// <summary>
            /// Same mapping keyed by DbType, used by DBManager.AddCmdParameter for Access, Template
            /// and Backup. Values not listed, such as String, Decimal or Double, give VarWChar.
            /// </summary>
            public OleDbType GetDBType(DbType dbType)
            {
                OleDbType t = OleDbType.VarWChar;
                switch (dbType)
                {
                    case DbType.Int16:
                        t = OleDbType.SmallInt;
                        break;
                    case DbType.Int32:
                        t = OleDbType.Integer;
                        break;
                    case DbType.DateTime:
                        t = OleDbType.Date;
                        break;
                    case DbType.Single:
                        t = OleDbType.Single;
                        break;
                    case DbType.Currency:
                        t = OleDbType.Currency;
                        break;
                    case DbType.Boolean:
                        t = OleDbType.Boolean;
                        break;
                    case DbType.Binary:
                        t = OleDbType.Binary;
                        break;

                }
                return t;
            }

            /// <summary>
            /// Checks that a linked product's database answers and belongs to that product. It
            /// stores the link password in PasswordDB and builds the expected Versions text
            /// "&lt;CompanyName&gt; &lt;name&gt; Manager &lt;version&gt;". It then opens a
            /// connection of its own (GetConnection with a non-empty string never returns the
            /// shared one) and passes both to Base.TestConnect, which closes the connection
            /// afterwards.
            /// </summary>
            internal bool TestConnect(DB.LinkDB LinkDB)
            {
                string strProdName = LinkDB.ProductName.Substring(0, LinkDB.ProductName.Length - 3);
                string version = LinkDB.ProductName.Substring(LinkDB.ProductName.Length - 2, 2);
                version = version.Insert(1, ".");
                // The link password stays in PasswordDB after this call, so later
                // ConnectionString(string) calls with a file use it until ConnectionString()
                // clears it.
                PasswordDB = new StringBuilder(";JET OLEDB:Database Password ='").Append(Global.Config.LinkAppCode(strProdName, version)).Append("'").ToString();
                // One product name is spaced out here so that the text matches the stored Versions
                // row.
                if (strProdName.Contains("CarService"))
                    strProdName = strProdName.Replace("CarService", "Car Service");
                // For a link named "Stock_41" this gives "<CompanyName> Stock Manager 4.1".
                string VersionName = new StringBuilder(Global.Config.CompanyName).Append(" ").Append(strProdName + " Manager")
                    .Append(" ").Append(version).ToString();
                OleDbCommand cmd = new OleDbCommand();
                cmd.Connection = GetConnection(ConnectionString(LinkDB));
                // Base.TestConnect runs its query straight away, so the connection must be open
                // before the call.
                cmd.Connection.Open();
                return base.TestConnect(cmd, VersionName);
            }

            /// <summary>
            /// Checks the current Access database, or dbFile, against Base's default Version text
            /// (the message box title). Without SpecifiedCMD it uses the configured backend's
            /// connection from Global.newDB, so the configured type must be Access for the cast to
            /// succeed. Base.TestConnect closes the connection and disposes the command afterwards.
            /// </summary>
            public bool TestConnect(string dbFile = "", OleDbCommand SpecifiedCMD = null)
            {
                OleDbCommand cmd = new OleDbCommand();
                if (SpecifiedCMD != null)
                {
                    cmd = SpecifiedCMD;
                }
                else
                    cmd.Connection = (OleDbConnection)Global.newDB.GetConnection();
                // A connection string cannot change while the connection is open, so it is closed
                // first. The new string is the provider, then the file, then the current
                // PasswordDB.
                if (dbFile != "")
                {
                    if (cmd.Connection.State == ConnectionState.Open)
                        cmd.Connection.Close();
                    cmd.Connection.ConnectionString = Provider + dbFile + PasswordDB;

                }
                try
                {
                    // Open failures are logged and replaced by one fixed message, so callers never
                    // see the provider's own error here.
                    if (cmd.Connection.State == ConnectionState.Closed)
                        cmd.Connection.Open();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    throw new Exception("ไม่สามารถติดต่อฐานข้อมูลได้");
                }
                return base.TestConnect(cmd);
            }

            public bool CompactDB(string FileDB = "")
            {
                return true;
            }

            /// <summary>
            /// Runs a SELECT on the connection the command already carries, without
            /// ConfigConnection, so it does not join the shared transaction; DBManager.Execute uses
            /// it for commands that arrive with a connection. A failed fill returns null. Unless
            /// the configured type is SQLite, Base.Excecute disposes the command afterwards.
            /// </summary>
            internal DataTable ExcecuteWithSycnConnection(OleDbCommand cmd)
            {
                OleDbDataAdapter da = new OleDbDataAdapter();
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
            /// Lets ConfigConnection attach the command to the active transaction or to a
            /// connection of databaseType, then fills a table; Template passes its own type here.
            /// Failures return null, and the exception is kept in GetException.
            /// </summary>
            public DataTable Excecute(OleDbCommand cmd, IDbTransaction Trans = null, Global.Config.eDBType databaseType = Global.Config.eDBType.Access)
            {
                OleDbDataAdapter da = new OleDbDataAdapter();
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
            /// Opens the shared connection if needed, re-reading ConnectionString() while it is
            /// closed so the transaction runs on the current database. It then starts the
            /// transaction that GetActiveTransaction and ConfigConnection hand to later commands.
            /// DBManager.BeginTransaction also calls this for the Template and Backup types.
            /// </summary>
            internal OleDbTransaction BeginTransaction()
            {
                if (_con == null)
                    _con = new OleDbConnection(ConnectionString());
                if (_con.State == ConnectionState.Closed)
                {
                    _con.ConnectionString = ConnectionString();
                    _con.Open();
                }
                _Trans = _con.BeginTransaction();
                return _Trans;
            }

            internal OleDbTransaction GetActiveTransaction
            {
                get { return _Trans; }
            }

            /// <summary>
            /// Commits, then tears down both the transaction and the shared connection; an active
            /// transaction is required.
            /// </summary>
            internal void CommitTransaction()
            {
                _Trans.Commit();
                finishTransaction();

            }

            /// <summary>
            /// Does nothing when no transaction is active, so catch blocks can call it even when
            /// BeginTransaction failed.
            /// </summary>
            internal void RollbackTransaction()
            {
                if (_Trans != null)
                {
                    _Trans.Rollback();
                    finishTransaction();
                }

            }

            /// <summary>
            /// Closes and disposes the connection and the transaction, then nulls both fields.
            /// GetActiveTransaction then returns null, and the next GetConnection or
            /// BeginTransaction builds a new connection.
            /// </summary>
            private void finishTransaction()
            {
                _con.Close();
                _Trans.Dispose();
                _con.Dispose();
                _Trans = null;
                _con = null;

            }


            //--Create / Alter Database
            internal void CopyTable(string TableName, bool IsNewDataOnly = false)
            {
                // Brings one table from the template into the live file. It creates the table when
                // missing and adds the template key columns that the live key lacks. Only for the
                // Images table does it add missing foreign keys. Finally it copies template rows
                // through Base.CopyTableData: all rows, or with IsNewDataOnly only those whose key
                // is absent.
                Template t = new Template();
                DataTable dtSource = t.GetColumnSchema(TableName);

                //--Create Table to DB if not exist,or alter table type column
                string qry = "Create Table " + TableName;
                string strDelimiter = " ( ";
                foreach (DataRow dr in dtSource.Rows)
                {
                    // Builds the column list in template order, each column as "[name] type" from
                    // GetStringDataType. The first gets " ( " and the rest ",", giving for example
                    // "Create Table T ( [Id] AUTOINCREMENT, [Name] Text(50)".
                    qry += String.Format("{0} [{1}]  {2}", strDelimiter, dr["Column_Name"], GetStringDataType(dr));
                    strDelimiter = ",";
                }

                DataTable dtTarget = GetColumnSchema(TableName);
                // The table is created only when the live schema reports no columns for it and the
                // template gave at least one. An existing table is left as it is here, whatever
                // its column types.
                if (dtTarget.Rows.Count == 0 && strDelimiter == ",")
                    ExecuteNonQuery(qry + ")");

                //--Create Primary Key
                dtSource = t.GetPK_Schema(TableName);
                dtTarget = GetPK_Schema(TableName);
                string pkName = "";
                string pkDelimiter = "";
                // Collects the template key columns missing from the live key into one comma list.
                // A template key (A, B) on a table with no key therefore becomes a single ADD
                // PRIMARY KEY (A,B).
                foreach (DataRow dr in dtSource.Rows)
                {
                    if (dtTarget.Select("Column_Name='" + (string)dr["Column_Name"] + "'").Length < 1)
                    {
                        pkName = pkName + pkDelimiter + (String)dr["Column_Name"];
                        pkDelimiter = ",";

                    }
                }
                if (pkName != "")
                    AddPrimaryColumn(TableName, pkName);

                //--Create Forign Key if any
                if (TableName == "Images")
                {
                    // Each template foreign key is added when no live foreign key uses the same FK
                    // column.
                    dtSource = t.GetFK_Schema(TableName);
                    dtTarget = GetFK_Schema(TableName);
                    foreach (DataRow dr in dtSource.Rows)
                    {
                        if (dtTarget.Select("FK_Column_Name='" + (string)dr["FK_Column_Name"] + "'").Length < 1)
                            AddForeignColumn(TableName, dr);
                    }
                }
                CopyTableData(t, TableName, IsNewDataOnly);
            }


            /// <summary>
            /// Adds a primary key over the comma-separated column list. A failure is logged, and
            /// the -1 that ExecuteNonQuery returns is not checked.
            /// </summary>
            private void AddPrimaryColumn(string TableName, string PKName)
            {
                ExecuteNonQuery(new StringBuilder("Alter Table ").Append(TableName).Append(" ADD PRIMARY KEY (").Append(PKName).Append(")").ToString());

            }

            /// <summary>
            /// Adds a foreign key from FK_Column_Name to the column of the same name in
            /// PK_Table_Name, so both tables must name the column alike. Any non-empty delete or
            /// update rule adds the matching CASCADE clause.
            /// </summary>
            private void AddForeignColumn(string TableName, DataRow dr)
            {
                object PK_Table_Name = dr["PK_Table_Name"];
                object FK_Column_Name = dr["FK_Column_Name"];
                string Delete_Rule = dr["Delete_Rule"].ToString();
                string Update_Rule = dr["Update_Rule"].ToString();

                string qry = string.Format("Alter Table {0} ADD FOREIGN KEY ({1}) REFERENCES {2}({3})",
                                   TableName, FK_Column_Name, PK_Table_Name, FK_Column_Name);
                if (Delete_Rule != "")
                    qry = qry + " ON DELETE CASCADE";
                if (Update_Rule != "")
                    qry = qry + " ON Update CASCADE";
                ExecuteNonQuery(qry);

            }

            /// <summary>
            /// Renames by adding the new column, copying the data and dropping the old one. Returns
            /// early when OldColumnName is missing from the live table or both names are equal. The
            /// new column's type is taken from the template's row for NewColumnName.
            /// </summary>
            internal void RenameColumn(string TableName, string OldColumnName, string NewColumnName)
            {
                //---Check NewColumnName
                DataTable dt = GetColumnSchema(TableName);
                DataRow[] drs = dt.Select("Column_Name='" + OldColumnName + "'");
                if (drs.Length == 0)
                    return;
                if (NewColumnName == OldColumnName)
                    return;
                ///------ Add New Column
                string qry = "Alter Table " + TableName + " Add " + NewColumnName;
                Template t = new Template();
                DataTable dtTemplate = t.GetColumnSchema(TableName);
                DataRow[] drsTemplate = dtTemplate.Select("Column_Name='" + NewColumnName + "'");
                // The new name must exist in the template, otherwise drsTemplate[0] throws
                // IndexOutOfRangeException.
                qry = qry + " " + GetStringDataType(drsTemplate[0]);
                ExecuteNonQuery(qry);
                //---Update Data from Old Column
                qry = "Update " + TableName + " Set " + NewColumnName + "=" + OldColumnName;
                int res = ExecuteNonQuery(qry);
                // The old column stays when its data could not be copied.
                if (res < 0)
                    return;
                // Delete Old Column
                qry = "Alter Table " + TableName + " Drop Column " + OldColumnName;
                ExecuteNonQuery(qry);
            }

            /// <summary>
            /// Drops the view and creates it again from qry.
            /// </summary>
            internal void UpdateView(string ViewName, string qry)
            { 
                // A failed drop, such as when the view does not exist yet, is only logged, so the
                // CREATE still runs.
                ExecuteNonQuery("Drop VIEW " + ViewName);
                ExecuteNonQuery("Create VIEW " + ViewName + " AS " + qry);
                
            }
          
            /// <summary>
            /// Returns true whether or not the drop succeeded, since the -1 from ExecuteNonQuery is
            /// ignored.
            /// </summary>
            internal bool DeleteTable(string TableName)
            {
                ExecuteNonQuery("Drop Table " + TableName);
                return true;
            }

            /// <summary>
            /// Reads the rows of the saved query qryRelationShip for the table and drops each
            /// listed constraint from its RelatedTable, one ALTER TABLE per row. The connection is
            /// cast to OleDbConnection, so the configured type must be Access.
            /// </summary>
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
                    qry = "ALTER TABLE " + dr["RelatedTable"].ToString() + " DROP CONSTRAINT " + dr["RelationShipName"].ToString();
                    ExecuteNonQuery(qry);

                }

            }

            internal void UpdateTable(string TableName)
            {
            
                // Makes an existing table match the template. Missing columns are added in one
                // statement, and columns whose mapped type differs are altered one by one.
                // Template key columns missing from the live key are numbered and then made the
                // key.
                DataTable dtSource = GetColumnSchema(TableName);

                ///----- Create
                Template t = new Template();
                DataTable dtTemplate = t.GetColumnSchema(TableName);
                string qry = "Alter Table " + TableName;
                StringBuilder createQry = new StringBuilder(qry);
                string createDelimiter = " Add ";

                // All missing columns go into one ALTER TABLE ... ADD. Each changed column gets an
                // ALTER of its own, because Jet alters one column a statement.
                foreach (DataRow dr in dtTemplate.Rows)
                {
                    // A live column matches a template column by exact name. Both sides go through
                    // GetStringDataType, so a live Text(50) against a template Text(100) gives
                    // "Alter Table T Alter Name Text(100)".
                    DataRow[] drs = dtSource.Select("Column_Name='" + (string)dr["Column_Name"] + "'");
                    if (drs.Length < 1)
                    {
                        createQry.Append(createDelimiter).Append(dr["Column_Name"]).Append(" ").Append(GetStringDataType(dr));
                        createDelimiter = ",";
                        
                    }
                    else
                    {
                        //---Alter 
                        if (GetStringDataType(drs[0]) != GetStringDataType(dr))
                            ExecuteNonQuery(new StringBuilder(qry).Append(" Alter ").Append(dr["Column_Name"]).Append(" ").Append(GetStringDataType(dr)).ToString());

                    }
                }
                // Runs only when at least one column was appended, for example "Alter Table T Add
                // Code Text(10),Qty int".
                if (createDelimiter == ",")
                    ExecuteNonQuery(createQry.ToString());
                

                //------- PK
                dtTemplate = t.GetPK_Schema(TableName);
                dtSource = GetPK_Schema(TableName);
                foreach (DataRow dr in dtTemplate.Rows)
                {
                    // Existing rows without a value are numbered 1, 2, 3... before the key is added,
                    // so a new key column has unique non-null values.
                    if (dtSource.Select("Column_Name='" + (string)dr["Column_Name"] + "'").Length < 1)
                    {
                        try
                        {
                            // BeginTransaction opens the shared connection and transaction, and
                            // the data object's Load and Save run inside it. A failure rolls back
                            // and is rethrown, so the key is not added.
                            AddDefaultColumnValue(TableName, (string)dr["Column_Name"], BeginTransaction());
                            // Ended as every other caller ends it, so no finished transaction
                            // stays active for later commands.
                            CommitTransaction();
                        }catch(Exception ex)
                        {
                            RollbackTransaction();
                            throw ex;
                        }
                        // The key is added only after the commit, once every row has a value.
                        AddPrimaryColumn(TableName, (string)dr["Column_Name"]);
                    }

                }
                t = null;
            }

            /// <summary>
            /// Numbers the rows in load order starting at 1. For example, three rows get 1, 2 and
            /// 3. A row that already has a value keeps it. A table without a data object class fails
            /// on the cast result being null.
            /// </summary>
            private void AddDefaultColumnValue(string TableName, string ColumnName, IDbTransaction Trans = null)
            {                
                DataObject.Base dataObject = (DataObject.Base)GetDataObject(TableName);
                // Passing Trans keeps the read inside the same transaction as the Save below.
                DataTable dt = dataObject.Load(null, Trans);
                for (int i = 0; i < dt.Rows.Count; i++)                
                    if (dt.Rows[i][ColumnName] == DBNull.Value)
                        dt.Rows[i][ColumnName] = i + 1;
                dataObject.Save(dt, Trans);
                dataObject = null;

            }

            /// <summary>
            /// Overwrites live rows with template values, matched by all primary key columns. Rows
            /// missing in the live table are not inserted, and a table without a key is left as is.
            /// </summary>
            internal void UpdateDefaultData(string TableName, OleDbCommand cmd = null, string SelectSource = "")
            {
                // Without a command, one is made on the configured backend's connection and
                // opened. Either way, the connection is closed at the end.
                if (cmd == null)
                {
                    cmd = new OleDbCommand();
                    cmd.Connection = (OleDbConnection)Global.newDB.GetConnection();
                    if (cmd.Connection.State == ConnectionState.Closed)
                        cmd.Connection.Open();
                }
                if (SelectSource == "")
                {
                    Template t = new Template();
                    // Jet's "[;DATABASE=file;PWD=...].Table" form reads the template file in place
                    // through the live connection. The source rows therefore come from the
                    // template, while the update below targets the live table.
                    SelectSource = " SELECT * FROM   [;DATABASE=" + System.Windows.Forms.Application.StartupPath + t.FilePath + ";PWD=" + Global.Config.ApplicationCode + "]." + TableName;
                    t = null;
                }
                OleDbDataAdapter da = new OleDbDataAdapter();
                cmd.CommandText = SelectSource;
                da.SelectCommand = cmd;
                // AddWithKey copies the template table's key into dt.PrimaryKey, which decides
                // both which rows are marked below and what goes into the WHERE clause.
                da.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                DataTable dt = new DataTable();
                da.Fill(dt);


                // Marking every row Modified makes the adapter send an UPDATE for each one. Without
                // a key no live row can be matched, so none is marked.
                if (dt.PrimaryKey.Length != 0)
                    foreach (DataRow dr in dt.Rows)
                        dr.SetModified();

                // Builds, for example, "Update Items Set [Name]=[@Name],[Price]=[@Price] Where
                // Id=@Id": every non-key column goes into SET, then each key column into WHERE,
                // joined by And. OLE DB binds parameters by position, so they are added in exactly
                // the order their placeholders appear.
                cmd.CommandText = "Update " + TableName + " Set ";
                string delimiter = " ";
                foreach (DataColumn C in dt.Columns)
                {
                    if (Array.IndexOf(dt.PrimaryKey, C) < 0)
                    {
                        cmd.CommandText = cmd.CommandText + delimiter + "[" + C.ColumnName + "]=[@" + C.ColumnName + "]";
                        delimiter = ",";
                        // SourceColumn with DataRowVersion.Current makes the adapter fill each
                        // parameter from the row's current value.
                        cmd.Parameters.Add(new OleDbParameter("@" + C.ColumnName, GetDBType(C),
                                           C.MaxLength, ParameterDirection.Input, true, Convert.ToByte(0), Convert.ToByte(0),
                                           C.ColumnName, DataRowVersion.Current, null));
                    }
                }
                delimiter = " Where ";
                foreach (DataColumn PK in dt.PrimaryKey)
                {
                    cmd.CommandText = cmd.CommandText + delimiter + PK.ColumnName + "=@" + PK.ColumnName;
                    delimiter = " And ";
                    cmd.Parameters.Add(new OleDbParameter("@" + PK.ColumnName, GetDBType(PK),
                                       PK.MaxLength, ParameterDirection.Input, true, Convert.ToByte(0), Convert.ToByte(0),
                                       PK.ColumnName, DataRowVersion.Current, null));
                }
                da.UpdateCommand = cmd;
                // A template row missing in the live table updates nothing; the rows after it still go.
                da.ContinueUpdateOnError = true;
                try
                {
                    da.Update(dt);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                // Closes the connection the command used, which is the shared one when the command
                // was made here.
                cmd.Connection.Close();
                cmd = null;
            }

            /// <summary>
            /// Replaces all rows of the live table with the template's: DELETE, then INSERT INTO
            /// ... SELECT from the template file, both in one transaction on the configured
            /// connection. INSERT takes SELECT * by position, so the two tables' columns must be in
            /// the same order. On failure it rolls back and calls UpdateDefaultData with the same
            /// command and source, which only updates rows whose key already exists.
            /// </summary>
            internal void AddDefaultData(string TableName)
            {
                OleDbCommand cmd = new OleDbCommand();
                cmd.Connection = (OleDbConnection)Global.newDB.GetConnection();
                if (cmd.Connection.State == ConnectionState.Closed)
                    cmd.Connection.Open();
                cmd.Transaction = cmd.Connection.BeginTransaction();
                cmd.CommandText = "Delete From " + TableName;
                Template t = new Template();
                String SelectSource = " SELECT * FROM   [;DATABASE=" + System.Windows.Forms.Application.StartupPath + t.FilePath + ";PWD=" + Global.Config.ApplicationCode + "]." + TableName;
                try
                {
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "INSERT INTO " + TableName + SelectSource;
                    cmd.ExecuteNonQuery();
                    cmd.Transaction.Commit();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    cmd.Transaction.Rollback();
                    UpdateDefaultData(TableName, cmd, SelectSource);
                }
            }

            //-------------   Local Function  ----------
            private DataTable GetTableSchema(string TableName)
            {
                // Lists all user tables of the file. TableName is not used, because GetDBSchema
                // restricts the Tables schema by type only.
                return GetDBSchema(OleDbSchemaGuid.Tables, TableName);

            }

            /// <summary>
            /// Returns the OLE DB Columns schema rows for the table in ordinal order; an empty
            /// ConnectionString means the current database.
            /// </summary>
            protected DataTable GetColumnSchema(string TableName, String ConnectionString = "")
            {
                return GetDBSchema(OleDbSchemaGuid.Columns, TableName, ConnectionString);

            }

            /// <summary>
            /// Returns the Primary_Keys schema rows for the table, one row per key column.
            /// </summary>
            protected DataTable GetPK_Schema(string TableName, String ConnectionString = "")
            {
                return GetDBSchema(OleDbSchemaGuid.Primary_Keys, TableName, ConnectionString);
            }

            /// <summary>
            /// The sixth restriction is FK_TABLE_NAME, so the rows are the foreign keys declared on
            /// TableName.
            /// </summary>
            protected DataTable GetFK_Schema(string TableName, string ConnectionString = "")
            {
                return GetDBSchema(OleDbSchemaGuid.Foreign_Keys, TableName, ConnectionString);
            }


            /// <summary>
            /// Opens a connection of its own on every call, so schema reads never use or close the
            /// shared connection or join its transaction. Schema must be Guid.Empty (which gives an
            /// empty table) or one of the four listed Guids, since any other leaves dt null.
            /// </summary>
            private DataTable GetDBSchema(Guid Schema = new Guid(), string TableName = "", string sConnectionString = "")
            {
                if (sConnectionString == "")
                    sConnectionString = ConnectionString();
                OleDbConnection connection = new OleDbConnection(sConnectionString);
                connection.Open();
                DataTable dt = null;
                switch (Schema)
                {
                    case var cs when cs == Guid.Empty :
                        dt = new DataTable();
                        break;
                    case var cs when cs == OleDbSchemaGuid.Columns :
                        dt = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[] { null, null, TableName });
                        break;
                    case var cs when cs == OleDbSchemaGuid.Tables:
                        dt = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "Table" });
                        break;
                    case var cs when cs == OleDbSchemaGuid.Primary_Keys :
                        dt = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Primary_Keys, new object[] { null, null, TableName });
                        break;
                    case var cs when cs == OleDbSchemaGuid.Foreign_Keys :
                        dt = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Foreign_Keys, new object[] { null, null, null, null, null, TableName });
                        break;

                }
                // Sorting by ordinal_position and copying with ToTable(true) puts the columns in
                // table order for CREATE TABLE; the true argument also drops rows that repeat
                // every value.
                if (dt.Columns.Contains("ordinal_position"))
                {
                    dt.DefaultView.Sort = "ordinal_position";
                    dt = dt.DefaultView.ToTable(true);
                }
               
                connection.Close();
                connection = null;
                return dt;
            }

            /// <summary>
            /// Runs DDL or DML on the shared connection, inside the active transaction if there is
            /// one. Errors are logged and the method returns -1.
            /// </summary>
            private int ExecuteNonQuery(string qry)
            {
                int ret = 0;
                OleDbCommand cmd = new OleDbCommand();
                // ConfigConnection puts the command on the configured backend's connection or on
                // the active transaction, so this method assumes the configured type is Access.
                Global.newDB.ConfigConnection(cmd);
                cmd.CommandText = qry;
                try
                {
                    ret = cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    ret = -1;
                }
                finally
                {
                    cmd = null;
                }
                return ret;
            }                

            /// <summary>
            /// Turns a row of the OLE DB Columns schema (DATA_TYPE, CHARACTER_MAXIMUM_LENGTH,
            /// Column_Flags, Column_DEFAULT) into Jet DDL text. CopyTable, UpdateTable and
            /// RenameColumn use it for Access, and Sqlite.GetEquivalentType maps its result on to
            /// SQLite types.
            /// </summary>
            internal string GetStringDataType(DataRow dr)
            {
                string ret = "";
                int nType = (int)dr["DATA_TYPE"];


                Int64 length = 0;
                // The length is cast to Int64, the type this schema column must hold; a null
                // length stays 0.
                if (dr["CHARACTER_MAXIMUM_LENGTH"] != System.DBNull.Value)
                    length = (Int64)dr["CHARACTER_MAXIMUM_LENGTH"];

                switch ((OleDbType)nType)
                {
                    case OleDbType.SmallInt:
                        ret = "int";
                        break;
                    case OleDbType.Integer:
                        int flags = 0;
                        if (dr["Column_Flags"] != DBNull.Value)
                            flags = Convert.ToInt32(dr["Column_Flags"]);
                        // Only flags 90 with no column default give AUTOINCREMENT; flags 90 with a
                        // default of 0, for example, give "int". Flags 122, null flags and every
                        // other value also give "int".
                        switch (flags)
                        {
                            case 122:
                                ret = "int";
                                break;

                            case 90:
                                if (dr["Column_DEFAULT"] == System.DBNull.Value)
                                    ret = "AUTOINCREMENT";
                                else
                                    ret = "int";
                                break;
                            default:
                                ret = "int";
                                break;
                        }
                        break;
                    case OleDbType.Single:
                        ret = "Single";
                        break;
                    case OleDbType.Double:
                        ret = "Double";
                        break;
                    case OleDbType.Currency:
                        ret = "Currency";
                        break;
                    case OleDbType.Date:
                        ret = "Date";
                        break;
                    case OleDbType.Boolean:
                        ret = "YESNO";
                        break;
                    case OleDbType.UnsignedTinyInt:
                        ret = "Byte";
                        break;
                    case OleDbType.Guid:
                        ret = "Memo";
                        break;
                    // For Binary, the length chooses between LONGBINARY, Memo and Text(n).
                    // For example, length 50 gives "Text(50)".
                    case OleDbType.Binary:
                        switch (length)
                        {
                            case -2:
                                ret = "LONGBINARY";
                                break;
                            case -1:
                                ret = "Memo";
                                break;
                            case 0:
                                ret = "LONGBINARY";
                                break;
                            default:
                                ret = "Text(" + length.ToString() + ")";
                                break;
                        }
                        break;
                    // Jet reports a Memo as WChar with length 0.
                    case OleDbType.WChar:
                        ret = length == 0 ? "Memo" : "Text(" + length.ToString() + ")";
                        break;
                    // Numeric becomes Currency. Every type not listed, such as VarWChar or
                    // LongVarWChar, becomes Memo.
                    case OleDbType.Numeric:
                        ret = "Currency";
                        break;
                    default:
                        ret = "Memo";
                        break;
                }
                return ret;
            }

            /// <summary>
            /// Makes another Access file the current database after checking that it opens and
            /// holds the expected Versions row; the current file itself is refused. A locked
            /// current file leads to a restart: the file is stored as a pending restore and the
            /// process exits. If the restart cannot start, it returns true with only the pending
            /// entry saved. Declining the restart throws. An unlocked current file is switched at
            /// once by saving the new folder and name in the settings.
            /// </summary>
            internal bool Restore(string file)
            {
                // TestConnect(file) uses the current PasswordDB, so the restored file must have
                // that password.
                if (Global.newDB.AccessDB.TestConnect(file))
                {
                    DB.CurrentDBConnection oldDB = Global.newDB.AccessDB.DBSetting.currentDBConnection;
                    string oldFile = oldDB.CreateFilePath + "\\" + oldDB.DatabaseName;

                    // Paths are compared as plain strings, so two spellings of the same file count
                    // as different.
                    if (file != oldFile)
                    {
                        // The first else belongs to the question (No throws) and the second to the
                        // lock check (an unlocked file is switched directly).
                        if (Global.Utility.IsFileLocked(oldFile))
                            if (Global.UI.MessageBox.Question.Show("จำเป็นต้องเริ่มต้นโปรแกรมใหม่ เพื่อใช้งานฐานข้อมูลที่นำกลับ restart โปรแกรม?")
                                == DialogResult.Yes)
                        {
                            DeviceSetting DeviceSetting = new DeviceSetting();
                            DeviceSetting.Pending.RestoreDB = file;
                            DeviceSetting.SaveChange();

                            if (Global.Utility.ProcessStart(Application.ExecutablePath))
                                System.Environment.Exit(0);
                        }
                        else
                        {
                            throw new Exception ("ยกเลิก นำฐานข้อมูลกลับโดยผู้ใช้งาน");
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
            /// Copies the current database to a file the user picks and makes the copy current. The
            /// dialog's own overwrite prompt is off because the method asks itself. No, a cancelled
            /// dialog or any error (shown as a warning) returns false.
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
            /// Copies with overwrite, then calls UpdateRecent while the settings still name the old
            /// file. Only then does it point the current connection at the copy and save. Windows
            /// path handling accepts the "//" join as a separator.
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
            /// File-dialog flow for making a new Access database; DBManager.dialog reaches it
            /// through Access.Dialog.
            /// </summary>
            public class dialog {
                /// <summary>
                /// Returns false for a cancelled dialog, an empty name, a declined overwrite or a
                /// failed copy (after a warning). Otherwise it returns true after a confirmation
                /// message.
                /// </summary>
                public bool NewDB(bool IsCurrentDB = false)
                {
                    SaveFileDialog dlg = new SaveFileDialog();
                    dlg.OverwritePrompt = false;
                    dlg.Filter = "Access|*.mdb";
                    // Suggests "New" plus the product name plus the version without dots; product
                    // version "4.1", for example, adds "41".
                    dlg.FileName = new StringBuilder("New").Append(Global.Config.ProductName).Append(Global.Config.ProductVersion.Replace(".", "")).ToString();
                    if (dlg.ShowDialog() != DialogResult.OK)
                        return false;
                    if (dlg.FileName == "")
                        return false;
                    string File = System.IO.Path.GetFileName(dlg.FileName);
                    string Path = System.IO.Path.GetDirectoryName(dlg.FileName);
                    try
                    {
                        // An existing file is overwritten only after confirmation. Answering No
                        // creates nothing.
                        if (System.IO.File.Exists(dlg.FileName))
                        {
                            if (MessageBox.Show("ไฟล์ " + dlg.FileName + " มีอยู่แล้ว ต้องการบันทึกซ้ำ ?", Global.Config.MessageBoxTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                                != DialogResult.Yes)
                                return false;
                            if (!CreateNewDB(File, Path, IsCurrentDB))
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
                /// Copies a source file to Path\File. The source is the template database from the
                /// startup folder, or with IsCurrentDB the current database as reloaded from the
                /// settings file. The copy must pass Global.newDB.TestConnectDB; the user then
                /// decides whether it becomes the current database.
                /// </summary>
                internal bool CreateNewDB(string File, string Path, bool IsCurrentDB = false)
                {
                    Template t = new Template();
                    string oleFile = System.Windows.Forms.Application.StartupPath + t.FilePath;
                    t = null; 
                    string newFile = Path + "\\" + File;
                    string oldDatabaseName = Global.newDB.DBSetting.currentDBConnection.DatabaseName;
                    if (IsCurrentDB)
                    {
                        // Reloading replaces Global.newDB.DBSetting with the saved file's content,
                        // so unsaved changes to the settings are dropped.
                        Global.newDB.DBSetting = new DB(Global.Config.dbSettingFile);
                        DB.CurrentDBConnection c = Global.newDB.DBSetting.currentDBConnection;
                        oleFile = c.CreateFilePath + "\\" + c.DatabaseName;

                    }
                    System.IO.File.Copy(oleFile, newFile, true);
                    // File.Copy keeps the source's attributes, so they are reset to Normal; a
                    // read-only source would otherwise give a read-only copy.
                    System.IO.File.SetAttributes(newFile, FileAttributes.Normal);

                    
                    // Checked through the configured backend with its current password and version
                    // text. A false result leaves the copied file in place.
                    if (!Global.newDB.TestConnectDB(newFile))
                        return false;
                    // Yes makes the copy current and saves the settings. No after an IsCurrentDB
                    // copy saves the reloaded settings with the database name read before the
                    // reload.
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
