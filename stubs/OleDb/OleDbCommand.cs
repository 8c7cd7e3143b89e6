// Stand-in for the Jet OLE DB provider (System.Data.OleDb), handing the work to System.Data.SQLite:
// Mono has no OleDb and there is no Jet here, so an "Access file" is a SQLite file.
using System.Data.Common;
using System.Data.SQLite;

namespace System.Data.OleDb
{
    /// <summary>Runs its Jet SQL, translated by <see cref="JetSql"/>, as a SQLite command. Parameters bind by name.</summary>
    public sealed class OleDbCommand : DbCommand
    {
        private readonly OleDbParameterCollection _parameters = new OleDbParameterCollection();

        public override string CommandText { get; set; } = "";

        public override int CommandTimeout { get; set; }

        public override CommandType CommandType { get; set; } = CommandType.Text;

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        public new OleDbConnection Connection { get; set; }

        public new OleDbTransaction Transaction { get; set; }

        public new OleDbParameterCollection Parameters => _parameters;

        protected override DbConnection DbConnection
        {
            get => Connection;
            set => Connection = (OleDbConnection)value;
        }

        protected override DbTransaction DbTransaction
        {
            get => Transaction;
            set => Transaction = (OleDbTransaction)value;
        }

        protected override DbParameterCollection DbParameterCollection => _parameters;

        public override void Cancel() { }

        public override void Prepare() { }

        protected override DbParameter CreateDbParameter()
        {
            return new OleDbParameter();
        }

        public override int ExecuteNonQuery()
        {
            using (SQLiteCommand command = CreateSQLiteCommand())
                return command == null ? 0 : command.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            using (SQLiteCommand command = CreateSQLiteCommand())
                return command?.ExecuteScalar();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            DbDataReader reader = CreateSQLiteCommand().ExecuteReader(behavior);
            Connection.Readers.RemoveAll(r => r.IsClosed);
            Connection.Readers.Add(reader);
            return reader;
        }

        /// <summary>The SQLite command for the translated text; null when the translation already did all the work.</summary>
        private SQLiteCommand CreateSQLiteCommand()
        {
            if (Connection == null || Connection.State != ConnectionState.Open)
                throw new InvalidOperationException("The command needs an open connection.");
            SQLiteTransaction transaction = Transaction?.Inner;
            string sql = JetSql.Translate(Connection.Inner, transaction, CommandText);
            if (sql == "")
                return null;
            SQLiteCommand command = new SQLiteCommand(sql, Connection.Inner, transaction);
            foreach (OleDbParameter parameter in _parameters)
                command.Parameters.Add(new SQLiteParameter(parameter.ParameterName, parameter.Value ?? DBNull.Value));
            return command;
        }
    }

    /// <summary>Fill, FillSchema and Update come from DbDataAdapter; the commands live in the base.</summary>
    public sealed class OleDbDataAdapter : DbDataAdapter
    {
        public new OleDbCommand SelectCommand
        {
            get => (OleDbCommand)base.SelectCommand;
            set => base.SelectCommand = value;
        }

        public new OleDbCommand InsertCommand
        {
            get => (OleDbCommand)base.InsertCommand;
            set => base.InsertCommand = value;
        }

        public new OleDbCommand UpdateCommand
        {
            get => (OleDbCommand)base.UpdateCommand;
            set => base.UpdateCommand = value;
        }

        public new OleDbCommand DeleteCommand
        {
            get => (OleDbCommand)base.DeleteCommand;
            set => base.DeleteCommand = value;
        }
    }
}
