/*
 * Shared base of the Access, SQL Server and SQLite managers. TestConnect decides whether an open
 * connection belongs to this product by looking up the expected text in the Versions table.
 * GetDataObject finds a table's DataObject class by reflection, and CopyTableData moves template
 * rows into the live table through that class. Excecute fills a table and records any error in
 * GetException instead of throwing.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Data.Common;

using Drarivan.C.DataObject;
using Drarivan.C.Core;

namespace Drarivan.C
{
    public partial class DBManager
    {
        /// <summary>
        /// Abstract; every backend passes its provider's command, adapter and template through
        /// these helpers.
        /// </summary>
        public abstract class  Base
        {
            /// <summary>
            /// Text looked up in Versions. It starts as Global.Config.MessageBoxTitle and is
            /// replaced by TestConnect(cmd, VersionName) and by SQLServer.ConnectionString(LinkDB).
            /// The new value stays for later checks on the same instance.
            /// </summary>
            protected string Version = Global.Config.MessageBoxTitle;
            protected Base() { }

            /// <summary>
            /// The row filter that finds a key value: a text value is quoted, others are written as is.
            /// </summary>
            protected static string KeyFilter(string pk, object value)
            {
                // For example, pk "Code" with "O'Neil" gives "Code='O''Neil'", while the value 5
                // gives "Code=5".
                return String.Format(pk + (value is string ? "='{0}'" : "={0}"), value.ToString().Replace("'", "''"));
            }

            /// <summary>
            /// Adds template rows to the live table through its DataObject and saves them in one
            /// Save. With IsNewDataOnly, a row is added only when no live row has the same value in
            /// the first template key column; a template table without a key then adds nothing. The
            /// table must have a DataObject class.
            /// </summary>
            protected void CopyTableData(Template t, string TableName, bool IsNewDataOnly = false)
            {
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
                        // The view over the live rows is refiltered for each template row with
                        // KeyFilter.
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
                                // Filled rows are Unchanged. SetAdded makes them Added and
                                // ImportRow keeps that state, so Save inserts them.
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
                // Save runs only when something was imported.
                if(b.CurrentDataTable.Rows.Count > 0)
                    b.Save();
                b = null;                          
            }
            
           /// <summary>
           /// An empty VersionName keeps the current Version.
           /// </summary>
           protected bool TestConnect(IDbCommand cmd,string VersionName)
           {
                    if (VersionName != "")
                        Version = VersionName;
                    return TestConnect(cmd);
           }

            /// <summary>
            /// Returns true when Versions holds a row equal to Version. On a miss it retries once
            /// with the product version preceded by "V ": "&lt;Company&gt; Stock Manager 4.1"
            /// becomes "&lt;Company&gt; Stock Manager V 4.1" when ProductVersion is "4.1". The
            /// connection must be open on entry, and errors return false. The finally closes the
            /// connection and disposes the command on every path, so callers must not reuse them.
            /// </summary>
            protected bool TestConnect(IDbCommand cmd)            
            {
                cmd.CommandText = "SELECT Version FROM Versions Where Version=@Version";
                IDbDataParameter pVersion = cmd.CreateParameter();
                pVersion.ParameterName = "@Version";
                pVersion.Value = Version ?? "";
                cmd.Parameters.Add(pVersion);
                try
                {
                    IDataReader reader = cmd.ExecuteReader();
                    if (!reader.Read())
                    {
                        pVersion.Value = (Version ?? "").Replace(Global.Config.ProductVersion, "V " + Global.Config.ProductVersion);
                        // The first reader is closed before the retry: a provider such as SQLite
                        // refuses a second reader on a command whose first one is still open.
                        reader.Close();
                        cmd.Connection.Close();
                        cmd.Connection.Open();
                        return cmd.ExecuteReader().Read();
                    }
                    
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return false;
                }
                finally
                {
                    cmd.Connection.Close();
                    cmd.Dispose();
                    cmd = null;
                }
                // Reached only when the first read found a row.
                return true;
            }

            /// <summary>
            /// Finds the table's DataObject class by name. The eleven shared tables listed resolve
            /// to the shared DataObject namespace with program name Common.C. Every other table
            /// resolves to "&lt;ProductName&gt;.C.DataObject.&lt;Table&gt;": product "Shop" with
            /// table "Items" gives "Shop.C.DataObject.Items". Returns null when neither assembly
            /// name yields the type. Otherwise it returns a new instance, built with cmd when
            /// given, which needs a matching constructor.
            /// </summary>
            protected object GetDataObject(string TableName, System.Data.Common.DbCommand cmd = null)
            {                                        
                string FileName = "DataObject." + TableName;
                Type t = null;
                string prgName="";
                string d = Global.Config.CompanyName;
                switch (TableName)
                {
                    case "PermissionCode":
                    case "GroupPermission":
                    case "System_Document":
                    case "PaymentDetail":
                    case "Stock_MoveIns":
                    case "Stock_MoveOuts":
                    case "Banks":
                    case "Versions":
                    case "FieldUsedDoc":
                    case "DocMasters":
                    case "DocDetails":
                        prgName = "Common.C";
                        FileName = "Drarivan.C.DataObject." + TableName;
                        break;
                    default:
                        prgName = Global.Config.ProductName + ".C";
                        FileName = prgName + ".DataObject." + TableName;
                        break;
                }
                try
                {
                    // The "Drarivan."-prefixed assembly name is tried first, then the bare name.
                    t = Type.GetType(FileName + ",Drarivan." + prgName);
                    if (t == null)
                        t = Type.GetType(FileName + "," + prgName);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                if (t == null)
                    return null; //no data object , not active

                object c = null;
                if (cmd != null)
                {

                    c = Activator.CreateInstance(t, cmd);
                }
                else
                {
                    c = Activator.CreateInstance(t);
                }
                return c;

            }

            /// <summary>
            /// Last exception caught by Excecute; a later successful fill does not clear it.
            /// </summary>
            public Exception GetException
            {
                get;
                set;
            }

            /// <summary>
            /// Fills a new table. On error it logs, stores the exception in GetException and
            /// returns null. The finally disposes the select command unless the configured type is
            /// SQLite, removes it from the adapter and disposes the adapter. A command passed in
            /// therefore cannot be reused after an Access or SQL Server call.
            /// </summary>
            protected DataTable Excecute(DbDataAdapter da)
            {
                
                DataTable dt = new DataTable();
                try
                {
                    da.Fill(dt);
                }
                catch (Exception ex)
                {                   
                    Console.WriteLine("1 " + ex.Message);
                    GetException = ex;
                    dt = null;
                }
                finally
                {
                    if(Global.Config.DatabaseType != Global.Config.eDBType.SQLite)
                    da.SelectCommand.Dispose();
                    da.SelectCommand = null;
                    da.Dispose();
                    da = null;
                }
                return dt;
            }
        }
    }
}
