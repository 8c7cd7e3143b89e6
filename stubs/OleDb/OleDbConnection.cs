// Stand-in for the Jet OLE DB provider (System.Data.OleDb), handing the work to System.Data.SQLite:
// Mono has no OleDb and there is no Jet here, so an "Access file" is a SQLite file.
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;

namespace System.Data.OleDb
{
    public sealed partial class OleDbConnection : DbConnection
    {
        internal SQLiteConnection Inner;

        /// <summary>Readers handed out on this connection: SQLite keeps the file locked until they are closed.</summary>
        internal readonly List<DbDataReader> Readers = new List<DbDataReader>();

        public OleDbConnection() { }

        public OleDbConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>Like <c>Provider=...;Data Source=file;JET OLEDB:Database Password='...'</c>. The password is ignored.</summary>
        public override string ConnectionString { get; set; } = "";

        public override string Database => "";

        /// <summary>The Data Source value with its quotes stripped and '\' made '/', which native SQLite needs.</summary>
        public override string DataSource
        {
            get
            {
                foreach (string part in ConnectionString.Split(';'))
                {
                    int equals = part.IndexOf('=');
                    if (equals > 0 && part.Substring(0, equals).Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                        return part.Substring(equals + 1).Trim().Trim('\'', '"').Replace('\\', '/');
                }
                return "";
            }
        }

        public override string ServerVersion => "";

        public override ConnectionState State =>
            Inner != null && Inner.State == ConnectionState.Open ? ConnectionState.Open : ConnectionState.Closed;

        /// <summary>Jet does not create files, so a missing file fails here. A file that is not SQLite fails at its first query.</summary>
        public override void Open()
        {
            Inner = new SQLiteConnection("Data Source=" + DataSource + ";FailIfMissing=True;Flags=Default, UseConnectionTypes");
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

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        public new OleDbTransaction BeginTransaction()
        {
            return new OleDbTransaction(this, Inner.BeginTransaction());
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return BeginTransaction();
        }

        protected override DbCommand CreateDbCommand()
        {
            return new OleDbCommand { Connection = this };
        }
    }

    public sealed class OleDbTransaction : DbTransaction
    {
        private readonly OleDbConnection _connection;

        /// <summary>Null once committed or rolled back.</summary>
        internal SQLiteTransaction Inner;

        internal OleDbTransaction(OleDbConnection connection, SQLiteTransaction inner)
        {
            _connection = connection;
            Inner = inner;
        }

        public new OleDbConnection Connection => _connection;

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
}
