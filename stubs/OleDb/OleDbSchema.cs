// Stand-in for the Jet OLE DB provider (System.Data.OleDb), handing the work to System.Data.SQLite:
// Mono has no OleDb and there is no Jet here, so an "Access file" is a SQLite file.
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
    /// <summary>The OLE DB schema rowset GUIDs the code names.</summary>
    public static class OleDbSchemaGuid
    {
        public static readonly Guid Tables = new Guid("c8b52229-5cf3-11ce-ade5-00aa0044773d");
        public static readonly Guid Columns = new Guid("c8b52214-5cf3-11ce-ade5-00aa0044773d");
        public static readonly Guid Primary_Keys = new Guid("c8b522c5-5cf3-11ce-ade5-00aa0044773d");
        public static readonly Guid Foreign_Keys = new Guid("c8b522c4-5cf3-11ce-ade5-00aa0044773d");
    }

    public sealed partial class OleDbConnection
    {
        /// <summary>
        /// The Tables, Columns, Primary_Keys and Foreign_Keys rowsets, read from SQLite's own
        /// schema. The table name restriction is the third (the sixth for Foreign_Keys).
        /// </summary>
        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            DataTable dt = new DataTable();
            if (schema == OleDbSchemaGuid.Tables)
            {
                AddColumns(dt, "TABLE_NAME", typeof(string), "TABLE_TYPE", typeof(string));
                foreach (object[] table in JetSql.Rows(Inner, null, "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' ORDER BY name"))
                    dt.Rows.Add(table[0], "TABLE");
            }
            else if (schema == OleDbSchemaGuid.Columns)
            {
                string table = (string)restrictions[2];
                AddColumns(dt, "TABLE_NAME", typeof(string), "COLUMN_NAME", typeof(string), "ORDINAL_POSITION", typeof(long),
                    "COLUMN_HASDEFAULT", typeof(bool), "COLUMN_DEFAULT", typeof(string), "COLUMN_FLAGS", typeof(long),
                    "IS_NULLABLE", typeof(bool), "DATA_TYPE", typeof(int), "CHARACTER_MAXIMUM_LENGTH", typeof(long),
                    "NUMERIC_PRECISION", typeof(int), "NUMERIC_SCALE", typeof(short));
                // table_info: cid, name, type, notnull, dflt_value, pk
                foreach (object[] column in JetSql.Rows(Inner, null, "PRAGMA table_info([" + table + "])"))
                {
                    string type = (string)column[2];
                    (int code, object length, object precision, object scale) = DescribeType(type);
                    dt.Rows.Add(table, column[1], Convert.ToInt64(column[0]) + 1, !(column[4] is DBNull), column[4],
                        JetSql.IsAutoNumber(type) ? 90L : 122L, Convert.ToInt64(column[3]) == 0, code, length, precision, scale);
                }
            }
            else if (schema == OleDbSchemaGuid.Primary_Keys)
            {
                string table = (string)restrictions[2];
                AddColumns(dt, "TABLE_NAME", typeof(string), "COLUMN_NAME", typeof(string), "ORDINAL", typeof(long), "PK_NAME", typeof(string));
                foreach (object[] column in JetSql.Rows(Inner, null, "PRAGMA table_info([" + table + "])")
                    .Where(c => Convert.ToInt64(c[5]) > 0).OrderBy(c => Convert.ToInt64(c[5])))
                    dt.Rows.Add(table, column[1], Convert.ToInt64(column[5]), "PrimaryKey");
            }
            else if (schema == OleDbSchemaGuid.Foreign_Keys)
            {
                string table = (string)restrictions[5];
                AddColumns(dt, "PK_TABLE_NAME", typeof(string), "PK_COLUMN_NAME", typeof(string), "FK_TABLE_NAME", typeof(string),
                    "FK_COLUMN_NAME", typeof(string), "UPDATE_RULE", typeof(string), "DELETE_RULE", typeof(string));
                // foreign_key_list: id, seq, table, from, to, on_update, on_delete, match
                foreach (object[] reference in JetSql.Rows(Inner, null, "PRAGMA foreign_key_list([" + table + "])"))
                    dt.Rows.Add(reference[2], reference[4], table, reference[3], Rule(reference[5]), Rule(reference[6]));
            }
            else
                throw new NotSupportedException("Schema rowset " + schema + " is not supported.");
            return dt;
        }

        /// <summary>
        /// The OLE DB DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION and NUMERIC_SCALE of a
        /// declared column type. Memo (and TEXT without a length) is reported as Jet reports a Memo:
        /// 130 (a string) with length 0; DECIMAL(p,s) as 131 with its precision (18) and scale (0).
        /// </summary>
        private static (int, object, object, object) DescribeType(string declared)
        {
            Match type = Regex.Match(declared, @"^\s*(\w*)\s*(\(\s*(\d+)\s*(,\s*(\d+))?)?");
            object none = DBNull.Value;
            switch (type.Groups[1].Value.ToUpperInvariant())
            {
                case "COUNTER": case "INT": case "INTEGER": case "LONG": return (3, none, 10, none);
                case "SMALLINT": case "SHORT": return (2, none, 5, none);
                case "SINGLE": return (4, none, 7, none);
                case "DOUBLE": case "FLOAT": case "REAL": return (5, none, 15, none);
                case "CURRENCY": case "MONEY": return (6, none, 19, none);
                case "DECIMAL": case "NUMERIC": return (131, none, type.Groups[3].Success ? int.Parse(type.Groups[3].Value) : 18,
                    type.Groups[5].Success ? short.Parse(type.Groups[5].Value) : (short)0);
                case "DATE": case "DATETIME": return (7, none, none, none);
                case "YESNO": case "BIT": case "BOOLEAN": return (11, none, none, none);
                case "BYTE": case "TINYINT": return (17, none, 3, none);
                case "LONGBINARY": case "BLOB": return (128, 0L, none, none);
                default: return type.Groups[3].Success ? (130, long.Parse(type.Groups[3].Value), none, none) : (130, 0L, none, none);
            }
        }

        private static object Rule(object rule)
        {
            return "CASCADE".Equals(rule) ? "CASCADE" : (object)DBNull.Value;
        }

        private static void AddColumns(DataTable dt, params object[] namesAndTypes)
        {
            for (int i = 0; i < namesAndTypes.Length; i += 2)
                dt.Columns.Add((string)namesAndTypes[i], (Type)namesAndTypes[i + 1]);
        }
    }
}
