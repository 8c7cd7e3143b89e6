// Stand-in for the Jet OLE DB provider (System.Data.OleDb), handing the work to System.Data.SQLite:
// Mono has no OleDb and there is no Jet here, so an "Access file" is a SQLite file.
using StandIn;

namespace System.Data.OleDb
{
    /// <summary>The OLE DB type codes the code names.</summary>
    public enum OleDbType
    {
        SmallInt = 2,
        Integer = 3,
        Single = 4,
        Double = 5,
        Currency = 6,
        Date = 7,
        Boolean = 11,
        UnsignedTinyInt = 17,
        Guid = 72,
        Binary = 128,
        WChar = 130,
        Numeric = 131,
        VarWChar = 202
    }

    public sealed class OleDbParameter : SQLiteBackedParameter
    {
        public OleDbParameter() { }

        public OleDbParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        public OleDbParameter(string name, OleDbType type, int size)
        {
            ParameterName = name;
            OleDbType = type;
            Size = size;
        }

        public OleDbParameter(string name, OleDbType type, int size, ParameterDirection direction, bool isNullable,
            byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion, object value)
            : base(name, size, direction, isNullable, precision, scale, sourceColumn, sourceVersion, value)
        {
            OleDbType = type;
        }

        public OleDbType OleDbType { get; set; } = OleDbType.VarWChar;
    }

    public sealed class OleDbParameterCollection : SQLiteBackedParameterCollection<OleDbParameter>
    {
        public OleDbParameter AddWithValue(string name, object value)
        {
            return Add(new OleDbParameter(name, value));
        }
    }
}
