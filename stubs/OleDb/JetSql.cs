// Stand-in for the Jet OLE DB provider (System.Data.OleDb), handing the work to System.Data.SQLite:
// Mono has no OleDb and there is no Jet here, so an "Access file" is a SQLite file.
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
    /// <summary>
    /// Turns the Jet SQL that DBManager sends into SQLite. Jet column types stay as they are
    /// (the connection maps them to CLR types) except AUTOINCREMENT, which becomes COUNTER with a
    /// trigger that numbers rows inserted with a null value. ALTER of a column type and ADD
    /// PRIMARY/FOREIGN KEY rebuild the table; a [;DATABASE=file;PWD=...].Table reference is read
    /// from a TEMP copy of that table, since SQLite cannot ATTACH inside a transaction. The SQL
    /// Server stand-in shares the table rebuild (ReadShape, Rebuild) and the autonumber triggers.
    /// </summary>
    internal static class JetSql
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private const string Name = @"(\[[^\]]+\]|[^\s(\[]+)";
        private static readonly Regex CreateTable = new Regex(@"^\s*CREATE\s+TABLE\s+(?<t>" + Name + @")\s*\((?<body>.*)\)\s*$", Options);
        private static readonly Regex AlterTable = new Regex(@"^\s*ALTER\s+TABLE\s+(?<t>" + Name + @")\s+(?<verb>ADD|ALTER|DROP)\s+(?<rest>.*?)\s*$", Options);
        private static readonly Regex PrimaryKey = new Regex(@"^PRIMARY\s+KEY\s*\((?<columns>[^)]*)\)$", Options);
        private static readonly Regex ForeignKey = new Regex(@"^FOREIGN\s+KEY\b", Options);
        private static readonly Regex Definition = new Regex(@"^\s*(COLUMN\s+)?(?<c>" + Name + @")\s*(?<type>.*?)\s*$", Options);
        private static readonly Regex AutoNumber = new Regex(@"^(AUTOINCREMENT|COUNTER)(\s*\(\s*\d+\s*,\s*\d+\s*\))?", Options);
        private static readonly Regex External = new Regex(@"\[;\s*DATABASE=(?<file>[^;\]]*)[^\]]*\]\.(?<t>" + Name + ")", Options);
        private static readonly Regex BracketParameter = new Regex(@"\[(@\w+)\]");
        private static readonly Regex CreateTableName = new Regex(@"^\s*CREATE\s+TABLE\s+(""[^""]+""|" + Name + @")\s*", Options);

        /// <summary>The SQLite text to run for <paramref name="sql"/>; "" when the work is already done here.</summary>
        internal static string Translate(SQLiteConnection connection, SQLiteTransaction transaction, string sql)
        {
            Match match = CreateTable.Match(sql);
            if (match.Success)
                return CreateTableSql(match.Groups["t"].Value, Split(match.Groups["body"].Value));
            match = AlterTable.Match(sql);
            if (!match.Success)
            {
                sql = BracketParameter.Replace(sql, "$1");
                // Jet reads and writes the table of the other file itself. Here the
                // [;DATABASE=file].Table reference is swapped for a TEMP copy made while the
                // statement is translated, so a statement that writes through such a reference
                // changes only that copy and not the other file.
                return External.Replace(sql, m => CopyExternal(connection, transaction, m.Groups["file"].Value, m.Groups["t"].Value));
            }
            string table = Unquote(match.Groups["t"].Value);
            string rest = match.Groups["rest"].Value;
            string verb = match.Groups["verb"].Value.ToUpperInvariant();
            if (verb == "DROP")
            {
                // SQLite cannot drop a column that a trigger names, so an autonumber's trigger goes first.
                string column = Unquote(Definition.Match(rest).Groups["c"].Value);
                ExecuteAtomic(connection, transaction, "DROP TRIGGER IF EXISTS [" + TriggerName(table, column)
                    + "];\nALTER TABLE [" + table + "] DROP COLUMN [" + column + "]");
                return "";
            }
            if (verb == "ADD" && !PrimaryKey.IsMatch(rest) && !ForeignKey.IsMatch(rest))
            {
                ExecuteAtomic(connection, transaction, string.Join(";\n", Split(rest).Select(d => AddColumnSql(table, d))));
                return "";
            }
            // Jet's ALTER COLUMN names one column a statement.
            if (verb == "ALTER" && Split(rest).Count > 1)
                throw new InvalidOperationException("Syntax error in ALTER TABLE statement.");
            TableShape shape = ReadShape(connection, transaction, table);
            if (verb == "ALTER")
                foreach (string definition in Split(rest))
                {
                    Match column = Definition.Match(definition);
                    ColumnShape changed = shape.Column(Unquote(column.Groups["c"].Value));
                    changed.Type = SQLiteType(column.Groups["type"].Value);
                    changed.AutoNumber = IsAutoNumber(changed.Type);
                }
            else if ((match = PrimaryKey.Match(rest)).Success)
            {
                if (shape.Key.Count > 0)
                    throw new InvalidOperationException("Table '" + table + "' already has a primary key.");
                shape.Key.AddRange(Split(match.Groups["columns"].Value).Select(Unquote));
            }
            else
                shape.ForeignKeys.Add(rest);
            Rebuild(connection, transaction, table, shape);
            return "";
        }

        private static string CreateTableSql(string table, List<string> definitions)
        {
            table = Unquote(table);
            StringBuilder sql = new StringBuilder("CREATE TABLE [" + table + "] (");
            StringBuilder triggers = new StringBuilder();
            string delimiter = "";
            foreach (string definition in definitions)
            {
                Match column = Definition.Match(definition);
                string type = SQLiteType(column.Groups["type"].Value);
                sql.Append(delimiter).Append(column.Groups["c"].Value).Append(' ').Append(type);
                delimiter = ", ";
                if (IsAutoNumber(type))
                    triggers.Append(";\n").Append(AutoNumberTrigger(table, Unquote(column.Groups["c"].Value)));
            }
            return sql.Append(')').Append(triggers).ToString();
        }

        private static string AddColumnSql(string table, string definition)
        {
            Match column = Definition.Match(definition);
            string name = Unquote(column.Groups["c"].Value);
            string type = SQLiteType(column.Groups["type"].Value);
            string sql = "ALTER TABLE [" + table + "] ADD COLUMN [" + name + "] " + type;
            return IsAutoNumber(type) ? sql + ";\n" + AutoNumberTrigger(table, name) : sql;
        }

        /// <summary>The table's columns (an autonumber is a COUNTER or a column with its trigger), key and foreign keys.</summary>
        internal static TableShape ReadShape(SQLiteConnection connection, SQLiteTransaction transaction, string table)
        {
            TableShape shape = new TableShape();
            HashSet<string> triggers = new HashSet<string>(Rows(connection, transaction,
                "SELECT name FROM sqlite_master WHERE type = 'trigger' AND tbl_name = '" + table.Replace("'", "''") + "'")
                .Select(r => (string)r[0]), StringComparer.OrdinalIgnoreCase);
            SortedList<long, string> keys = new SortedList<long, string>();
            // table_info: cid, name, type, notnull, dflt_value, pk
            foreach (object[] column in Rows(connection, transaction, "PRAGMA table_info([" + table + "])"))
            {
                string name = (string)column[1];
                string type = (string)column[2];
                shape.Columns.Add(new ColumnShape { Name = name, Type = type, NotNull = Convert.ToInt64(column[3]) != 0, Default = column[4],
                    AutoNumber = IsAutoNumber(type) || triggers.Contains(TriggerName(table, name)) });
                if (Convert.ToInt64(column[5]) > 0)
                    keys.Add(Convert.ToInt64(column[5]), name);
            }
            if (shape.Columns.Count == 0)
                throw new InvalidOperationException("Table '" + table + "' does not exist.");
            shape.Key.AddRange(keys.Values);
            // foreign_key_list: id, seq, table, from, to, on_update, on_delete, match
            foreach (IGrouping<long, object[]> reference in Rows(connection, transaction, "PRAGMA foreign_key_list([" + table + "])")
                .GroupBy(r => Convert.ToInt64(r[0])))
            {
                object[] first = reference.First();
                shape.ForeignKeys.Add("FOREIGN KEY (" + string.Join(", ", reference.Select(r => "[" + r[3] + "]")) + ") REFERENCES ["
                    + first[2] + "] (" + string.Join(", ", reference.Select(r => "[" + r[4] + "]")) + ") ON UPDATE "
                    + first[5] + " ON DELETE " + first[6]);
            }
            return shape;
        }

        /// <summary>The CREATE TABLE statement of a shape; its autonumbers' triggers are <see cref="Triggers"/>.</summary>
        internal static string CreateSql(string table, TableShape shape)
        {
            IEnumerable<string> definitions = shape.Columns.Select(c => "[" + c.Name + "] " + c.Type + (c.NotNull ? " NOT NULL" : "")
                + (c.Default == null || c.Default is DBNull ? "" : " DEFAULT " + c.Default));
            if (shape.Key.Count > 0)
                definitions = definitions.Concat(new[] { "PRIMARY KEY (" + string.Join(", ", shape.Key.Select(k => "[" + k + "]")) + ")" });
            return "CREATE TABLE [" + table + "] (" + string.Join(", ", definitions.Concat(shape.ForeignKeys)) + ")";
        }

        internal static string Triggers(string table, TableShape shape)
        {
            return string.Concat(shape.Columns.Where(c => c.AutoNumber).Select(c => ";\n" + AutoNumberTrigger(table, c.Name)));
        }

        /// <summary>
        /// Recreates the table in a new shape, keeping the rows of the columns it keeps, its
        /// indexes and autonumbers, all or nothing.
        /// </summary>
        internal static void Rebuild(SQLiteConnection connection, SQLiteTransaction transaction, string table, TableShape shape)
        {
            HashSet<string> existing = new HashSet<string>(ReadShape(connection, transaction, table).Columns.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
            string columns = string.Join(", ", shape.Columns.Where(c => existing.Contains(c.Name)).Select(c => "[" + c.Name + "]"));
            StringBuilder sql = new StringBuilder("PRAGMA legacy_alter_table = ON;\n")
                .Append(CreateSql("jet_rebuild", shape)).Append(";\n")
                .Append("INSERT INTO [jet_rebuild] (").Append(columns).Append(") SELECT ").Append(columns).Append(" FROM [").Append(table).Append("];\n")
                .Append("DROP TABLE [").Append(table).Append("];\n")
                .Append("ALTER TABLE [jet_rebuild] RENAME TO [").Append(table).Append("]");
            foreach (object[] index in Rows(connection, transaction,
                "SELECT sql FROM sqlite_master WHERE type = 'index' AND sql IS NOT NULL AND tbl_name = '" + table.Replace("'", "''") + "'"))
                sql.Append(";\n").Append(index[0]);
            sql.Append(Triggers(table, shape));

            ExecuteAtomic(connection, transaction, sql.ToString());
        }

        /// <summary>
        /// Copies the table of another file into a TEMP table made from that table's own CREATE
        /// statement (so its primary key comes along) and gives the name to read it by.
        /// </summary>
        private static string CopyExternal(SQLiteConnection connection, SQLiteTransaction transaction, string file, string table)
        {
            file = file.Trim().Replace('\\', '/');
            table = Unquote(table);
            string copy = "[jet_external_" + table + "]";
            string create;
            List<object[]> rows;
            using (SQLiteConnection external = new SQLiteConnection("Data Source=" + file + ";FailIfMissing=True"))
            {
                external.Open();
                List<object[]> found = Rows(external, null,
                    "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = '" + table.Replace("'", "''") + "' COLLATE NOCASE");
                if (found.Count == 0)
                    throw new InvalidOperationException("Table '" + table + "' does not exist in '" + file + "'.");
                create = (string)found[0][0];
                // Each row as SQL literals, so the values are copied exactly as stored.
                string values = string.Join(" || ', ' || ", Rows(external, null, "PRAGMA table_info([" + table + "])")
                    .Select(c => "quote([" + c[1] + "])"));
                rows = Rows(external, null, "SELECT '(' || " + values + " || ')' FROM [" + table + "]");
            }
            string sql = "DROP TABLE IF EXISTS temp." + copy + ";\n" + CreateTableName.Replace(create, "CREATE TEMP TABLE " + copy + " ");
            if (rows.Count > 0)
                sql += ";\nINSERT INTO temp." + copy + " VALUES " + string.Join(", ", rows.Select(r => r[0]));
            Execute(connection, transaction, sql);
            return "temp." + copy;
        }

        private static string SQLiteType(string jetType)
        {
            // Jet's AUTOINCREMENT(seed, increment) or COUNTER(seed, increment) starts at the seed
            // and steps by the increment. Here the pair is dropped: "AUTOINCREMENT(100, 5) NOT
            // NULL" becomes "COUNTER NOT NULL", and rows are then numbered by the trigger, not
            // from 100 in steps of 5.
            return AutoNumber.Replace(jetType.Trim(), "COUNTER");
        }

        internal static bool IsAutoNumber(string type)
        {
            return type.StartsWith("COUNTER", StringComparison.OrdinalIgnoreCase);
        }

        private static string TriggerName(string table, string column)
        {
            return table + "_" + column + "_autonumber";
        }

        private static string AutoNumberTrigger(string table, string column)
        {
            // Jet's autonumber keeps its own counter. This trigger instead sets MAX + 1 of the
            // values present: an empty table gets 1, and after the row holding the highest number
            // is deleted, the next insert gets that number again.
            return "CREATE TRIGGER [" + TriggerName(table, column) + "] AFTER INSERT ON [" + table + "] WHEN NEW.[" + column
                + "] IS NULL BEGIN UPDATE [" + table + "] SET [" + column + "] = (SELECT IFNULL(MAX([" + column + "]), 0) + 1 FROM ["
                + table + "]) WHERE rowid = NEW.rowid; END";
        }

        /// <summary>Splits at the commas outside parentheses.</summary>
        private static List<string> Split(string list)
        {
            List<string> parts = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i] == '(')
                    depth++;
                else if (list[i] == ')')
                    depth--;
                else if (list[i] == ',' && depth == 0)
                {
                    parts.Add(list.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            parts.Add(list.Substring(start).Trim());
            return parts;
        }

        private static string Unquote(string name)
        {
            return name.Trim().TrimStart('[').TrimEnd(']');
        }

        private static void Execute(SQLiteConnection connection, SQLiteTransaction transaction, string sql)
        {
            using (SQLiteCommand command = new SQLiteCommand(sql, connection, transaction))
                command.ExecuteNonQuery();
        }

        /// <summary>Runs several statements all or nothing, inside a transaction or not.</summary>
        private static void ExecuteAtomic(SQLiteConnection connection, SQLiteTransaction transaction, string sql)
        {
            Execute(connection, transaction, "SAVEPOINT jet_statement");
            try
            {
                Execute(connection, transaction, sql);
                Execute(connection, transaction, "RELEASE jet_statement");
            }
            catch
            {
                Execute(connection, transaction, "ROLLBACK TO jet_statement; RELEASE jet_statement");
                throw;
            }
        }

        internal static List<object[]> Rows(SQLiteConnection connection, SQLiteTransaction transaction, string sql)
        {
            List<object[]> rows = new List<object[]>();
            using (SQLiteCommand command = new SQLiteCommand(sql, connection, transaction))
            using (SQLiteDataReader reader = command.ExecuteReader())
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
            return rows;
        }
    }

    /// <summary>A table's columns, primary key and foreign keys (as their SQL): what Rebuild writes.</summary>
    internal sealed class TableShape
    {
        internal readonly List<ColumnShape> Columns = new List<ColumnShape>();
        internal readonly List<string> Key = new List<string>();
        internal readonly List<string> ForeignKeys = new List<string>();

        internal ColumnShape Column(string name)
        {
            return Columns.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Column '" + name + "' does not exist.");
        }
    }

    internal sealed class ColumnShape
    {
        internal string Name;
        internal string Type;
        internal bool NotNull;
        internal object Default;
        internal bool AutoNumber;
    }
}
