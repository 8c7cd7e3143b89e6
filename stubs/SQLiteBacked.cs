// What the stand-ins for the Jet OLE DB provider (stubs/OleDb) and for SQL Server (stubs/SqlServer)
// share: ADO.NET types that hand their work to System.Data.SQLite, where a database of either
// provider is a SQLite file. Each provider's types derive from these and add what is its own.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;

namespace StandIn
{
    public abstract class SQLiteBackedConnection : DbConnection
    {
        internal SQLiteConnection Inner;

        /// <summary>Readers handed out on this connection: SQLite keeps the file locked until they are closed.</summary>
        internal readonly List<DbDataReader> Readers = new List<DbDataReader>();

        public override string ConnectionString { get; set; } = "";

        /// <summary>
        /// Always empty, whereas SqlConnection and OleDbConnection name the current database or
        /// catalog here.
        /// </summary>
        public override string Database => "";

        /// <summary>
        /// Always empty, whereas the providers' connections report a version string of the server
        /// or data source.
        /// </summary>
        public override string ServerVersion => "";

        public override ConnectionState State =>
            Inner != null && Inner.State == ConnectionState.Open ? ConnectionState.Open : ConnectionState.Closed;

        /// <summary>Opens an existing SQLite file; '\' in its name is made '/', which native SQLite needs.</summary>
        protected void OpenFile(string file)
        {
            Inner = new SQLiteConnection("Data Source=" + file.Replace('\\', '/') + ";FailIfMissing=True;Flags=Default, UseConnectionTypes");
            Inner.Open();
            // Jet type names that System.Data.SQLite would not map to the CLR types Jet gives.
            Inner.AddTypeMapping("COUNTER", DbType.Int32, false);
            Inner.AddTypeMapping("BYTE", DbType.Byte, false);
            Inner.AddTypeMapping("LONGBINARY", DbType.Binary, false);
        }

        /// <summary>Also closes the readers still open, so that the file is free again.</summary>
        public override void Close()
        {
            foreach (DbDataReader reader in Readers)
                reader.Close();
            Readers.Clear();
            Inner?.Dispose();
            Inner = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Throws, whereas SqlConnection switches the open connection to the named database.
        /// </summary>
        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }
    }

    public abstract class SQLiteBackedTransaction<TConnection> : DbTransaction where TConnection : SQLiteBackedConnection
    {
        private readonly TConnection _connection;

        /// <summary>Null once committed or rolled back.</summary>
        internal SQLiteTransaction Inner;

        protected SQLiteBackedTransaction(TConnection connection)
        {
            _connection = connection;
            Inner = connection.Inner.BeginTransaction();
        }

        public new TConnection Connection => _connection;

        protected override DbConnection DbConnection => _connection;

        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;

        public override void Commit()
        {
            Inner.Commit();
            Inner = null;
        }

        public override void Rollback()
        {
            Inner.Rollback();
            Inner = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner?.Dispose();
            Inner = null;
            base.Dispose(disposing);
        }
    }

    /// <summary>Runs its provider's SQL, translated by <see cref="Translate"/>, as a SQLite command. Parameters bind by name.</summary>
    public abstract class SQLiteBackedCommand<TConnection, TTransaction, TParameter, TParameterCollection> : DbCommand
        where TConnection : SQLiteBackedConnection
        where TTransaction : SQLiteBackedTransaction<TConnection>
        where TParameter : DbParameter, new()
        where TParameterCollection : SQLiteBackedParameterCollection<TParameter>, new()
    {
        private readonly TParameterCollection _parameters = new TParameterCollection();

        public override string CommandText { get; set; } = "";

        /// <summary>
        /// Starts at 0 and is never passed to SQLite, unlike the providers' commands, whose timeout
        /// starts at 30 seconds and is enforced.
        /// </summary>
        public override int CommandTimeout { get; set; }

        public override CommandType CommandType { get; set; } = CommandType.Text;

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        public new TConnection Connection { get; set; }

        public new TTransaction Transaction { get; set; }

        public new TParameterCollection Parameters => _parameters;

        protected override DbConnection DbConnection
        {
            get => Connection;
            set => Connection = (TConnection)value;
        }

        protected override DbTransaction DbTransaction
        {
            get => Transaction;
            set => Transaction = (TTransaction)value;
        }

        protected override DbParameterCollection DbParameterCollection => _parameters;

        /// <summary>
        /// Does nothing, so a running command is not stopped, unlike the providers' Cancel, which
        /// asks the data source to abort it.
        /// </summary>
        public override void Cancel() { }

        /// <summary>
        /// Does nothing, whereas the providers' Prepare makes a compiled form of the command on the
        /// data source.
        /// </summary>
        public override void Prepare() { }

        protected override DbParameter CreateDbParameter()
        {
            return new TParameter();
        }

        /// <summary>The SQLite text to run for <paramref name="sql"/>; "" when the translation already did the work.</summary>
        protected abstract string Translate(SQLiteConnection connection, SQLiteTransaction transaction, string sql);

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

        private SQLiteCommand CreateSQLiteCommand()
        {
            if (Connection == null || Connection.State != ConnectionState.Open)
                throw new InvalidOperationException("The command needs an open connection.");
            SQLiteTransaction transaction = Transaction?.Inner;
            string sql = Translate(Connection.Inner, transaction, CommandText);
            if (sql == "")
                return null;
            SQLiteCommand command = new SQLiteCommand(sql, Connection.Inner, transaction);
            foreach (TParameter parameter in _parameters)
                command.Parameters.Add(new SQLiteParameter(parameter.ParameterName, parameter.Value ?? DBNull.Value));
            return command;
        }
    }

    /// <summary>Fill, FillSchema and Update come from DbDataAdapter; the commands live in the base.</summary>
    public abstract class SQLiteBackedDataAdapter<TCommand> : DbDataAdapter where TCommand : DbCommand
    {
        public new TCommand SelectCommand
        {
            get => (TCommand)base.SelectCommand;
            set => base.SelectCommand = value;
        }

        public new TCommand InsertCommand
        {
            get => (TCommand)base.InsertCommand;
            set => base.InsertCommand = value;
        }

        public new TCommand UpdateCommand
        {
            get => (TCommand)base.UpdateCommand;
            set => base.UpdateCommand = value;
        }

        public new TCommand DeleteCommand
        {
            get => (TCommand)base.DeleteCommand;
            set => base.DeleteCommand = value;
        }
    }

    /// <summary>Its value goes to SQLite as it is; the provider's type is kept but not used.</summary>
    public abstract class SQLiteBackedParameter : DbParameter
    {
        protected SQLiteBackedParameter() { }

        protected SQLiteBackedParameter(string name, int size, ParameterDirection direction, bool isNullable,
            byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion, object value)
        {
            ParameterName = name;
            Size = size;
            Direction = direction;
            IsNullable = isNullable;
            Precision = precision;
            Scale = scale;
            SourceColumn = sourceColumn;
            SourceVersion = sourceVersion;
            Value = value;
        }

        public override DbType DbType { get; set; } = DbType.String;

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        public override bool IsNullable { get; set; }

        public override string ParameterName { get; set; } = "";

        public override byte Precision { get; set; }

        public override byte Scale { get; set; }

        public override int Size { get; set; }

        public override string SourceColumn { get; set; } = "";

        public override bool SourceColumnNullMapping { get; set; }

        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;

        public override object Value { get; set; }

        /// <summary>
        /// Does nothing, so DbType keeps its last value, whereas the providers' ResetDbType makes
        /// the type be inferred again from Value.
        /// </summary>
        public override void ResetDbType() { }
    }

    public abstract class SQLiteBackedParameterCollection<TParameter> : DbParameterCollection where TParameter : DbParameter
    {
        private readonly List<TParameter> _items = new List<TParameter>();

        public override int Count => _items.Count;

        public override object SyncRoot => _items;

        public TParameter Add(TParameter parameter)
        {
            _items.Add(parameter);
            return parameter;
        }

        public override int Add(object value)
        {
            _items.Add((TParameter)value);
            return _items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object value in values)
                Add(value);
        }

        public override void Clear()
        {
            _items.Clear();
        }

        public override bool Contains(object value)
        {
            return IndexOf(value) >= 0;
        }

        public override bool Contains(string name)
        {
            return IndexOf(name) >= 0;
        }

        public override void CopyTo(Array array, int index)
        {
            ((ICollection)_items).CopyTo(array, index);
        }

        public override IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        public override int IndexOf(object value)
        {
            return _items.IndexOf(value as TParameter);
        }

        public override int IndexOf(string name)
        {
            return _items.FindIndex(p => string.Equals(p.ParameterName, name, StringComparison.OrdinalIgnoreCase));
        }

        public override void Insert(int index, object value)
        {
            _items.Insert(index, (TParameter)value);
        }

        public override void Remove(object value)
        {
            _items.Remove((TParameter)value);
        }

        public override void RemoveAt(int index)
        {
            _items.RemoveAt(index);
        }

        public override void RemoveAt(string name)
        {
            _items.RemoveAt(IndexOf(name));
        }

        protected override DbParameter GetParameter(int index)
        {
            return _items[index];
        }

        protected override DbParameter GetParameter(string name)
        {
            return _items[IndexOf(name)];
        }

        protected override void SetParameter(int index, DbParameter value)
        {
            _items[index] = (TParameter)value;
        }

        protected override void SetParameter(string name, DbParameter value)
        {
            _items[IndexOf(name)] = (TParameter)value;
        }
    }
}
