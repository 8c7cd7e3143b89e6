// Stand-in for the SQL Server client (System.Data.SqlClient) on the stand-in server of
// SqlServerInstance, handing the work to System.Data.SQLite: a SQL Server database is a SQLite file.
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SQLite;
using System.Text.RegularExpressions;
using StandIn;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : SQLiteBackedConnection
    {
        internal SqlServerInstance Instance;
        private string _database = "";

        public SqlConnection() { }

        public SqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string Database => _database;

        public override string DataSource => Value("Data Source");

        /// <summary>
        /// Opens the Initial Catalog (without one, the instance's master) on the instance that the
        /// Data Source names. Logins are not checked.
        /// </summary>
        public override void Open()
        {
            Instance = SqlServerInstance.Find(DataSource);
            _database = Value("Initial Catalog");
            OpenFile(_database == "" ? Instance.Master() : (Instance.Database(_database)
                ?? throw new InvalidOperationException("Cannot open database \"" + _database + "\" requested by the login. The login failed.")).DataFile);
            SqlServerInstance.Opened(this);
        }

        private string Value(string key)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            return builder.TryGetValue(key, out object value) ? (string)value : "";
        }

        public new SqlTransaction BeginTransaction()
        {
            return new SqlTransaction(this);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return BeginTransaction();
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCommand { Connection = this };
        }
    }

    public sealed class SqlTransaction : SQLiteBackedTransaction<SqlConnection>
    {
        internal SqlTransaction(SqlConnection connection) : base(connection) { }
    }

    /// <summary>
    /// T-SQL goes to SQLite as it is, but for the forms SQLite lacks: an update through a derived
    /// table over one table (carried out row by row through the rowid), and ALTER TABLE ... ADD
    /// CONSTRAINT name PRIMARY KEY / FOREIGN KEY (carried out as the Jet stand-in adds a key).
    /// </summary>
    public sealed class SqlCommand : SQLiteBackedCommand<SqlConnection, SqlTransaction, SqlParameter, SqlParameterCollection>
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private static readonly Regex UpdateThroughDerivedTable = new Regex(@"^\s*UPDATE\s+(?<x>\w+)\s+SET\s+\k<x>\.(?<column>\w+)\s*=\s*\k<x>\.(?<value>\w+)"
            + @"\s+FROM\s*\(\s*SELECT\s+(?<select>.*)\s+FROM\s+(?<table>\[[^\]]+\]|\w+)\s*\)\s*\k<x>\s*$", Options);
        private static readonly Regex AddConstraint = new Regex(@"\bADD\s+CONSTRAINT\s+(\[[^\]]+\]|\S+)\s+", Options);

        protected override string Translate(SQLiteConnection connection, SQLiteTransaction transaction, string sql)
        {
            Match update = UpdateThroughDerivedTable.Match(sql);
            if (!update.Success)
                return JetSql.Translate(connection, transaction, AddConstraint.Replace(sql, "ADD "));
            string table = update.Groups["table"].Value;
            return "UPDATE " + table + " SET " + update.Groups["column"].Value + " = x." + update.Groups["value"].Value
                + " FROM (SELECT rowid AS standin_rowid, " + update.Groups["select"].Value + " FROM " + table + ") x"
                + " WHERE x.standin_rowid = " + table + ".rowid";
        }
    }

    public sealed class SqlDataAdapter : SQLiteBackedDataAdapter<SqlCommand>
    {
        public SqlDataAdapter() { }

        public SqlDataAdapter(SqlCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }
    }

    public sealed class SqlParameter : SQLiteBackedParameter
    {
        public SqlParameter() { }

        public SqlParameter(string name, SqlDbType type, int size)
        {
            ParameterName = name;
            SqlDbType = type;
            Size = size;
        }

        public SqlParameter(string name, SqlDbType type, int size, ParameterDirection direction, bool isNullable,
            byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion, object value)
            : base(name, size, direction, isNullable, precision, scale, sourceColumn, sourceVersion, value)
        {
            SqlDbType = type;
        }

        public SqlDbType SqlDbType { get; set; } = SqlDbType.NVarChar;
    }

    public sealed class SqlParameterCollection : SQLiteBackedParameterCollection<SqlParameter> { }
}
