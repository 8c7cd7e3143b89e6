using System;
using System.Data;
using System.Data.Common;
using System.Linq;

using Drarivan.C.Core;

namespace Drarivan.C.DataObject
{
    /// <summary>
    /// A table of the database, read and written through Global.newDB. Subclasses name the table
    /// and read their properties from CurrentDataRow.
    /// </summary>
    public abstract class Base
    {
        protected readonly string TableName;
        protected readonly Global.Config.eDBType DatabaseType;
        private DataTable _currentDataTable;

        protected Base(string TableName, Global.Config.eDBType DatabaseType = default(Global.Config.eDBType))
        {
            this.TableName = TableName;
            if (DatabaseType == default(Global.Config.eDBType))
                DatabaseType = Global.Config.DatabaseType;
            this.DatabaseType = DatabaseType;
        }

        /// <summary>
        /// The table's rows, loaded on first use.
        /// </summary>
        public DataTable CurrentDataTable
        {
            get
            {
                if (_currentDataTable == null)
                    Load();
                return _currentDataTable;
            }
            set { _currentDataTable = value; }
        }

        public DataRow CurrentDataRow { get; set; }

        /// <summary>
        /// Reads the whole table. CurrentDataRow is its first row, or a new row when it has none.
        /// </summary>
        public DataTable Load(DbCommand cmd = null, IDbTransaction Trans = null)
        {
            if (cmd == null)
                cmd = Global.newDB.GetCommand(DatabaseType);
            if (DatabaseType == Global.Config.eDBType.Template || DatabaseType == Global.Config.eDBType.Backup)
                cmd.Connection = Global.newDB.GetConnection(DatabaseType);
            cmd.CommandText = "SELECT * FROM [" + TableName + "]";
            DataTable dt = Global.newDB.Execute(cmd, Trans, DatabaseType);
            if (dt == null)
                throw new Exception("Cannot read table " + TableName);
            dt.TableName = TableName;
            _currentDataTable = dt;
            CurrentDataRow = dt.Rows.Count > 0 ? dt.Rows[0] : dt.NewRow();
            return dt;
        }

        public bool Save(IDbTransaction Trans = null)
        {
            return Save(CurrentDataTable, Trans);
        }

        /// <summary>
        /// Writes the added, changed and deleted rows, keyed by the table's primary key, else its
        /// first column. False when the save failed.
        /// </summary>
        public bool Save(DataTable dt, IDbTransaction Trans)
        {
            try
            {
                DataColumn[] keys = dt.PrimaryKey.Length > 0 ? dt.PrimaryKey : new[] { dt.Columns[0] };
                DataColumn[] columns = dt.Columns.Cast<DataColumn>().ToArray();
                string where = " WHERE " + string.Join(" AND ", keys.Select(k => "[" + k.ColumnName + "]=@Original_" + k.ColumnName));

                DbDataAdapter da = Global.newDB.GetDataAdaptor(DatabaseType);
                da.InsertCommand = NewCommand(Trans, "INSERT INTO [" + TableName + "] (" + string.Join(",", columns.Select(c => "[" + c.ColumnName + "]"))
                    + ") VALUES (" + string.Join(",", columns.Select(c => "@" + c.ColumnName)) + ")", columns, new DataColumn[0]);
                da.UpdateCommand = NewCommand(Trans, "UPDATE [" + TableName + "] SET " + string.Join(",", columns.Select(c => "[" + c.ColumnName + "]=@" + c.ColumnName))
                    + where, columns, keys);
                da.DeleteCommand = NewCommand(Trans, "DELETE FROM [" + TableName + "]" + where, new DataColumn[0], keys);
                da.Update(dt);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
        }

        private DbCommand NewCommand(IDbTransaction Trans, string qry, DataColumn[] values, DataColumn[] keys)
        {
            DbCommand cmd = Global.newDB.GetCommand(DatabaseType);
            if (Trans != null)
            {
                cmd.Connection = (DbConnection)Trans.Connection;
                cmd.Transaction = (DbTransaction)Trans;
            }
            else if (DatabaseType == Global.Config.eDBType.Template || DatabaseType == Global.Config.eDBType.Backup)
                cmd.Connection = Global.newDB.GetConnection(DatabaseType);
            else
                Global.newDB.ConfigConnection(cmd, null, DatabaseType);
            cmd.CommandText = qry;
            foreach (DataColumn dc in values)
                cmd.Parameters.Add(Global.newDB.AddCmdParameter(dc, DatabaseType));
            foreach (DataColumn dc in keys)
            {
                IDbDataParameter p = Global.newDB.AddCmdParameter(dc, DatabaseType);
                p.ParameterName = "@Original_" + dc.ColumnName;
                p.SourceVersion = DataRowVersion.Original;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        protected object GetValue(string ColumnName)
        {
            return Global.newDB.GetDataRowValue(ColumnName, CurrentDataRow);
        }
    }
}
