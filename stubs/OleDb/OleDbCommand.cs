// Stand-in for the Jet OLE DB provider (System.Data.OleDb), handing the work to System.Data.SQLite:
// Mono has no OleDb and there is no Jet here, so an "Access file" is a SQLite file.
using System.Data.Common;
using System.Data.SQLite;
using StandIn;

namespace System.Data.OleDb
{
    /// <summary>Runs its Jet SQL, translated by <see cref="JetSql"/>, as a SQLite command.</summary>
    public sealed class OleDbCommand : SQLiteBackedCommand<OleDbConnection, OleDbTransaction, OleDbParameter, OleDbParameterCollection>
    {
        protected override string Translate(SQLiteConnection connection, SQLiteTransaction transaction, string sql)
        {
            return JetSql.Translate(connection, transaction, sql);
        }
    }

    public sealed class OleDbDataAdapter : SQLiteBackedDataAdapter<OleDbCommand>
    {
        /// <summary>
        /// Jet reports an autonumber column (here declared COUNTER) as AutoIncrement, which
        /// SQLite's own schema does not.
        /// </summary>
        protected override DataTable FillSchema(DataTable dataTable, SchemaType schemaType, IDbCommand command, CommandBehavior behavior)
        {
            DataTable dt = base.FillSchema(dataTable, schemaType, command, behavior);
            bool closed = command.Connection.State == ConnectionState.Closed;
            if (closed)
                command.Connection.Open();
            try
            {
                using (IDataReader reader = command.ExecuteReader(CommandBehavior.SchemaOnly))
                    for (int i = 0; i < reader.FieldCount; i++)
                        if (JetSql.IsAutoNumber(reader.GetDataTypeName(i)) && dt.Columns.Contains(reader.GetName(i)))
                            dt.Columns[reader.GetName(i)].AutoIncrement = true;
            }
            finally
            {
                if (closed)
                    command.Connection.Close();
            }
            return dt;
        }
    }
}
