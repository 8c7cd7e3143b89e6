// Stand-in for the Jet OLE DB provider (System.Data.OleDb), handing the work to System.Data.SQLite:
// Mono has no OleDb and there is no Jet here, so an "Access file" is a SQLite file.
using System.Data.Common;
using StandIn;

namespace System.Data.OleDb
{
    public sealed partial class OleDbConnection : SQLiteBackedConnection
    {
        public OleDbConnection() { }

        public OleDbConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// The Data Source value of a string like <c>Provider=...;Data Source=file;JET OLEDB:Database Password='...'</c>,
        /// with its quotes stripped. The password is ignored.
        /// </summary>
        public override string DataSource
        {
            get
            {
                foreach (string part in ConnectionString.Split(';'))
                {
                    int equals = part.IndexOf('=');
                    if (equals > 0 && part.Substring(0, equals).Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                        return part.Substring(equals + 1).Trim().Trim('\'', '"');
                }
                return "";
            }
        }

        /// <summary>Jet does not create files, so a missing file fails here. A file that is not SQLite fails at its first query.</summary>
        public override void Open()
        {
            OpenFile(DataSource);
        }

        public new OleDbTransaction BeginTransaction()
        {
            return new OleDbTransaction(this);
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

    public sealed class OleDbTransaction : SQLiteBackedTransaction<OleDbConnection>
    {
        internal OleDbTransaction(OleDbConnection connection) : base(connection) { }
    }
}
