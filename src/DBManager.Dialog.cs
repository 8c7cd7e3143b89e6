/*
 * Dispatches database screens and actions to the backend chosen by Global.Config.DatabaseType:
 * creating a new database, the connect form, backup or restore, and save-as. Each form property
 * builds a new frmLookup around the backend's user control on every read.
 */
using System;
using System.Windows.Forms;
using Drarivan.C.Core;

namespace Drarivan.C
{
    public partial class DBManager
    {
        /// <summary>
        /// Top-level dialog reached through DBManager.Dialog; it calls the nested dialog class of
        /// each backend.
        /// </summary>
        public class dialog
        {
            public delegate bool IsWithCurrentDB_Event();
            public event IsWithCurrentDB_Event isWithCurrentDB;

            /// <summary>
            /// Unknown database types return false; the SQL Server dialog ignores IsCurrentDB.
            /// </summary>
            public bool NewDB(bool IsCurrentDB = false)
            {
                switch (Global.Config.DatabaseType)
                {
                    case Global.Config.eDBType.SQLServer:
                        return Global.newDB.SqlDB.Dialog.NewDB(IsCurrentDB);
                       
                    case Global.Config.eDBType.Access :
                        return Global.newDB.AccessDB.Dialog.NewDB(IsCurrentDB);
                        
                    case Global.Config.eDBType.SQLite:
                        return Global.newDB.SqliteDB.Dialog.NewDB(IsCurrentDB);

                    default:
                        return false;
                        
                }           
            }
   
            /// <summary>
            /// Builds a new form on each read; types other than the three listed give null.
            /// </summary>
            public Form DBConnect
            {
                get {
                    switch (Global.Config.DatabaseType)
                    {
                        case Global.Config.eDBType.Access:
                            return new frmLookup(new uAccessConnect());
                        case Global.Config.eDBType.SQLite:
                            return new frmLookup(new uSQLiteConnect());
                        case Global.Config.eDBType.SQLServer:
                            return new frmLookup(new uSQLConnect());
                        default:
                            return null;

                    }
                }
            }

            /// <summary>
            /// Standard edition always gets the restore control. Otherwise SQL Server offers backup
            /// only when run on the server machine, while Access and SQLite always get backup. Any
            /// other type wraps a null control.
            /// </summary>
            public Form BackupDB
            {
                
                get
                {
                    UserControl c =null;
                    if (Global.Config.Edition == Global.Config.eEdition.Standard)
                    {
                        c = new uRestoreDB();
                    }
                    else
                    {
                        switch (Global.Config.DatabaseType)
                        {
                            case Global.Config.eDBType.SQLServer:
                                string sqlServer = Global.newDB.SqlDB.DBSetting.currentDBConnection.ServerName;
                                // The configured instance suffix is removed, so "PC1\<instance>"
                                // becomes "PC1" before the machine-name comparison.
                                sqlServer = sqlServer.Replace("\\" + Global.newDB.SqlDB.InstanceName, "");

                                // A local alias names this computer too, and names are compared
                                // without regard to case. Any difference means the program is not
                                // running on the server, so only restore is offered.
                                if (sqlServer == "." || String.Compare(sqlServer, "localhost", true) == 0 || String.Compare(sqlServer, "(local)", true) == 0)
                                    sqlServer = System.Environment.MachineName;
                                // Compare returns 0 for equal names, so a non-zero result converts
                                // to true and means another machine.
                                int i = String.Compare(sqlServer, System.Environment.MachineName, true);
                                if (Convert.ToBoolean(i))
                                {
                                    MessageBox.Show("ไม่สามารถสำรองข้อมูลได้ เนื่องจากไม่ได้เปิดโปรแกรมจากเครื่อง Server", Global.Config.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    c = new uRestoreDB();
                                }
                                else
                                {
                                    c = new uBackupDB();
                                }
                                break;
                            case Global.Config.eDBType.Access:
                            case Global.Config.eDBType.SQLite:
                                c = new uBackupDB();
                                break;

                        }
                    }
                    return new frmLookup(c);
                }

            }

            /// <summary>
            /// Only Access supports save-as; SQLite and every other type return false.
            /// </summary>
            public bool SaveAs()
            {
                switch (Global.Config.DatabaseType)
                {
                    case Global.Config.eDBType.Access :
                        return Global.newDB.AccessDB.SaveAs();
                       
                    case Global.Config.eDBType.SQLite:
                    default:
                        return false;

                }
            }
        }
    }
}
