/*
 * Gives access to two Access files under db in the startup folder: the template, which defines the
 * expected schema and default rows, and the backup list. Both classes derive from Access to reuse
 * its provider and password pieces. They build their connection strings from the startup folder
 * instead of the settings file.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Windows.Forms;


using Drarivan.C;
using Drarivan.C.Core;
using Drarivan.C.DataObject;

namespace Drarivan.C
{
    public partial class DBManager
    {
        /// <summary>
        /// Template database read by the upgrade code of every backend; passing "" to Access skips
        /// the settings file.
        /// </summary>
        public class Template:Access
        {

            public Template() : base("") { }

            /// <summary>
            /// Date stamped in the template's own Versions table; DBManager.UpToDate compares it
            /// with the live one.
            /// </summary>
            internal DateTime UpdateDate
            {
                get
                {
                    if (_UpdateDate == DateTime.MinValue)
                    {
                        Versions v = new Versions(Global.Config.eDBType.Template);
                        v.Load();
                        _UpdateDate = v.UpdateDate;
                    }
                    return _UpdateDate;
                }
            }

            /// <summary>
            /// Relative to Application.StartupPath and starting with a backslash.
            /// </summary>
            internal string FilePath
            {
                get
                {                   
                    return "\\db\\Template.adt";
                }
            }
            
            /// <summary>
            /// Provider, startup folder, FilePath and the application-code password. Inside this
            /// class the name refers to this property, not to Access's ConnectionString methods.
            /// </summary>
            public string ConnectionString {
                get { 
                    return Provider + System.Windows.Forms.Application.StartupPath + FilePath + PasswordDB; 
                } 
            }

            /// <summary>
            /// Passes the template's connection string to the protected Access readers, which open
            /// their own connection to the template file.
            /// </summary>
            public DataTable GetColumnSchema(string TableName)
            {
                return GetColumnSchema(TableName, ConnectionString);

            }

            public DataTable GetPK_Schema(string TableName)
            {
                return GetPK_Schema(TableName, ConnectionString);
            }

            public DataTable GetFK_Schema(string TableName)
            {
                return GetFK_Schema(TableName, ConnectionString);
            }
            
            /// <summary>
            /// Opens its own connection, which the using disposes after the switch. Data returns
            /// all rows. Primary and Foreign return the OLE DB key schema rows, restricted as in
            /// Access.GetDBSchema. Schema, the default, returns the column schema unsorted. The
            /// result is renamed to TableName, which SMOManage.SyncTable and CreateTable use as the
            /// table to change.
            /// </summary>
            internal DataTable GetTable(string TableName,eTableType e = eTableType.Schema)
            {
                
                OleDbConnection connection = new OleDbConnection(ConnectionString);
                connection.Open();
                DataTable dt = new DataTable();
                using (connection)
                switch (e)
                {
                    case eTableType.Data:
                        OleDbCommand cmd = new OleDbCommand();
                        OleDbDataAdapter da = new OleDbDataAdapter();
                         cmd.CommandText = "Select * from [" + TableName  + "]";
                        cmd.Connection = connection;
                        da.SelectCommand = cmd;
                        da.Fill(dt);
                        cmd = null;
                        da = null;
                        break;
                    case eTableType.Primary :
                        dt = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Primary_Keys, new object[] { null, null, TableName });
                        break;
                    case eTableType.Foreign :
                         dt = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Foreign_Keys, new object[] { null, null, null, null, null, TableName });
                        break;
                    default :
                        dt = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[] { null, null, TableName });
                        break;

                }
                dt.TableName = TableName;
                return dt;
            }
            /// <summary>
            /// Kinds of table that GetTable can return; Schema is the default.
            /// </summary>
            public enum eTableType
            {
                Data = 1 ,
                Schema = 2,
                Primary = 3,
                Foreign = 4  



            }
           

        }

        /// <summary>
        /// Backup-list file, opened without a password; DBManager.GetConnection uses it for the
        /// Backup type.
        /// </summary>
        private class BackUp : Access
        {

            public BackUp() : base("") { }

            internal string FilePath
            {
                get
                {                   
                    return "\\db\\BackUp_List.adt";
                }
            }

            public string ConnectionString
            {
                get
                {

                    return Provider + System.Windows.Forms.Application.StartupPath + FilePath + PasswordDB;
                }
            }

            /// <summary>
            /// Hides Access.PasswordDB with an empty clause. Only code that sees this object as
            /// BackUp, such as its ConnectionString, gets the empty value; Access's own methods
            /// still read the base property.
            /// </summary>
            protected internal new string PasswordDB
            {

                get
                {
                    return "";
                }
            }
        }
    }
      
}
