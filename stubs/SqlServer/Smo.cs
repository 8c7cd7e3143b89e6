// Stand-in for SQL Server Management Objects (SMO) on the stand-in server of SqlServerInstance: a
// database is a SQLite file and its tables are SQLite tables, whose schema changes run through the
// Jet stand-in's table rebuild (JetSql.ReadShape, Rebuild); an identity column is numbered by its
// autonumber trigger.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Common
{
    /// <summary>The login to the server. Logins are not checked: sign-in is not rebuilt.</summary>
    public sealed class ServerConnection
    {
        public bool LoginSecure { get; set; } = true;

        public string Login { get; set; } = "";

        public string Password { get; set; } = "";

        /// <summary>SMO here holds no connection between its calls, so there is none to close.</summary>
        public void Disconnect() { }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    public enum SqlSmoState { Existing, Creating }

    public enum IndexKeyType { None, DriPrimaryKey }

    public abstract class NamedSmoObject
    {
        public string Name { get; protected set; }
    }

    /// <summary>Found by name case-insensitively, as SQL Server names are; as SMO's own, enumerating fails once a member is dropped meanwhile.</summary>
    public class SmoCollection<T> : IEnumerable<T> where T : NamedSmoObject
    {
        private readonly List<T> _items = new List<T>();

        internal SmoCollection(IEnumerable<T> items = null)
        {
            _items.AddRange(items ?? new T[0]);
        }

        public int Count => _items.Count;

        public T this[int index] => _items[index];

        /// <summary>Null when there is none of that name.</summary>
        public T this[string name] => _items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Contains(string name)
        {
            return this[name] != null;
        }

        /// <summary>
        /// Adds even when an item of that name is already held, where SMO refuses a duplicate name.
        /// The string indexer then finds only the first.
        /// </summary>
        public void Add(T item)
        {
            _items.Add(item);
        }

        internal void Remove(T item)
        {
            _items.Remove(item);
        }

        internal void Clear()
        {
            _items.Clear();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class ForeignKeyCollection : SmoCollection<ForeignKey> { }

    public sealed class Server
    {
        public Server(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public ServerConnection ConnectionContext { get; } = new ServerConnection();

        /// <summary>Fails, as SMO does, when the server does not answer.</summary>
        internal SqlServerInstance Instance => SqlServerInstance.Find(Name);

        /// <summary>
        /// Builds a new collection from the instance's catalog on each read, unlike SMO, which
        /// keeps one collection per Server. A Database added to the returned collection is
        /// therefore not kept.
        /// </summary>
        public SmoCollection<Database> Databases => new SmoCollection<Database>(Instance.Databases().Select(e => new Database(this, e)));

        public void KillAllProcesses(string databaseName)
        {
            Instance.CloseSessions(databaseName);
        }
    }

    public sealed class Database : NamedSmoObject
    {
        internal readonly Server Parent;

        public Database(Server server, string name)
        {
            Parent = server;
            Name = name;
            State = SqlSmoState.Creating;
        }

        internal Database(Server server, CatalogEntry entry) : this(server, entry.Name)
        {
            Show(entry);
        }

        public SqlSmoState State { get; private set; }

        /// <summary>The stand-in's catalog holds user databases only.</summary>
        public bool IsSystemObject => false;

        public SmoCollection<FileGroup> FileGroups { get; } = new SmoCollection<FileGroup>();

        public SmoCollection<LogFile> LogFiles { get; } = new SmoCollection<LogFile>();

        public SmoCollection<Table> Tables
        {
            get
            {
                // Also read afresh on each access, with every table's columns, indexes and foreign
                // keys loaded at once, unlike SMO's single cached collection.
                using (SQLiteConnection connection = Open())
                    return new SmoCollection<Table>(JetSql.Rows(connection, null, "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%'")
                        .Select(r => new Table(this, (string)r[0], connection)));
            }
        }

        /// <summary>Without file locations, its files are made in the instance folder.</summary>
        public void Create()
        {
            SqlServerInstance instance = Parent.Instance;
            DataFile data = FileGroups.SelectMany(g => g.Files).FirstOrDefault();
            LogFile log = LogFiles.FirstOrDefault();
            CatalogEntry entry = new CatalogEntry
            {
                Name = Name,
                DataName = data?.Name ?? Name,
                DataFile = data?.FileName ?? instance.Folder + "\\" + Name + ".mdf",
                LogName = log?.Name ?? Name + "_log",
                LogFile = log?.FileName ?? instance.Folder + "\\" + Name + "_log.ldf"
            };
            instance.Create(entry);
            FileGroups.Clear();
            LogFiles.Clear();
            Show(entry);
        }

        public void Drop()
        {
            Parent.Instance.Drop(Name);
        }

        internal SQLiteConnection Open()
        {
            return Parent.Instance.Open(Name);
        }

        private void Show(CatalogEntry entry)
        {
            FileGroup primary = new FileGroup(this, "PRIMARY");
            primary.Files.Add(new DataFile(primary, entry.DataName, entry.DataFile) { IsPrimaryFile = true });
            FileGroups.Add(primary);
            LogFiles.Add(new LogFile(this, entry.LogName, entry.LogFile));
            State = SqlSmoState.Existing;
        }
    }

    public sealed class FileGroup : NamedSmoObject
    {
        public FileGroup(Database parent, string name)
        {
            Name = name;
        }

        public SmoCollection<DataFile> Files { get; } = new SmoCollection<DataFile>();
    }

    public sealed class DataFile : NamedSmoObject
    {
        public DataFile(FileGroup parent, string name, string fileName)
        {
            Name = name;
            FileName = fileName;
        }

        public string FileName { get; }

        public bool IsPrimaryFile { get; set; }
    }

    public sealed class LogFile : NamedSmoObject
    {
        public LogFile(Database parent, string name, string fileName)
        {
            Name = name;
            FileName = fileName;
        }

        public string FileName { get; }
    }

    /// <summary>
    /// A table: made by Create, changed by Alter (its columns, types, nullability, identities and
    /// new indexes, by one rebuild), and dropped; a column's Rename and Drop and an index's Drop
    /// take effect at once.
    /// </summary>
    public sealed class Table : NamedSmoObject
    {
        internal readonly Database Parent;

        public Table(Database parent, string name)
        {
            Parent = parent;
            Name = name;
        }

        internal Table(Database parent, string name, SQLiteConnection connection) : this(parent, name)
        {
            TableShape shape = JetSql.ReadShape(connection, null, name);
            foreach (ColumnShape column in shape.Columns)
                Columns.Add(new Column(this, column));
            if (shape.Key.Count > 0)
                Indexes.Add(new Index(this, "PK_" + name, shape.Key) { IndexKeyType = IndexKeyType.DriPrimaryKey, IsUnique = true });
            // index_list: seq, name, unique, origin, partial; index_info: seqno, cid, name
            foreach (object[] index in JetSql.Rows(connection, null, "PRAGMA index_list([" + name + "])").Where(i => "c".Equals(i[3])))
                Indexes.Add(new Index(this, (string)index[1], JetSql.Rows(connection, null, "PRAGMA index_info([" + index[1] + "])")
                    .Select(c => (string)c[2])) { IsUnique = Convert.ToInt64(index[2]) != 0 });
            foreach (string foreignKey in shape.ForeignKeys)
                ForeignKeys.Add(new ForeignKey(this, foreignKey));
        }

        public SmoCollection<Column> Columns { get; } = new SmoCollection<Column>();

        public SmoCollection<Index> Indexes { get; } = new SmoCollection<Index>();

        public ForeignKeyCollection ForeignKeys { get; } = new ForeignKeyCollection();

        public void Create()
        {
            TableShape shape = Shape();
            Run(connection => SqlServerInstance.Execute(connection, JetSql.CreateSql(Name, shape) + JetSql.Triggers(Name, shape) + NewIndexes()));
            Made();
        }

        /// <summary>All or nothing.</summary>
        public void Alter()
        {
            TableShape shape = Shape();
            string indexes = NewIndexes();
            Run(connection =>
            {
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    JetSql.Rebuild(connection, transaction, Name, shape);
                    if (indexes != "")
                        using (SQLiteCommand command = new SQLiteCommand(indexes, connection, transaction))
                            command.ExecuteNonQuery();
                    transaction.Commit();
                }
            });
            Made();
        }

        public void Drop()
        {
            Run(connection => SqlServerInstance.Execute(connection, "DROP TABLE [" + Name + "]"));
        }

        internal void Run(Action<SQLiteConnection> work)
        {
            using (SQLiteConnection connection = Parent.Open())
                work(connection);
        }

        /// <summary>After Create or Alter, everything this table holds exists.</summary>
        private void Made()
        {
            foreach (Column column in Columns)
                column.Existing = true;
            foreach (Index index in Indexes)
                index.Existing = true;
        }

        /// <summary>
        /// The shape this table describes. An identity column takes no NOT NULL: its trigger numbers
        /// a row after the insert, so SQLite has to take the row's null first.
        /// </summary>
        private TableShape Shape()
        {
            TableShape shape = new TableShape();
            foreach (Column column in Columns)
                shape.Columns.Add(new ColumnShape
                {
                    Name = column.Name, Type = column.DataType.Sql, NotNull = !column.Nullable && !column.Identity,
                    Default = column.Default, AutoNumber = column.Identity
                });
            List<Index> keys = Indexes.Where(i => i.IndexKeyType == IndexKeyType.DriPrimaryKey).ToList();
            if (keys.Count > 1)
                throw new InvalidOperationException("Table '" + Name + "' already has a primary key.");
            shape.Key.AddRange(keys.SelectMany(k => k.IndexedColumns).Select(c => c.Name));
            shape.ForeignKeys.AddRange(ForeignKeys.Select(f => f.Definition));
            return shape;
        }

        private string NewIndexes()
        {
            return string.Concat(Indexes.Where(i => !i.Existing && i.IndexKeyType != IndexKeyType.DriPrimaryKey).Select(i => ";\n"
                + "CREATE " + (i.IsUnique ? "UNIQUE " : "") + "INDEX [" + i.Name + "] ON [" + Name + "] ("
                + string.Join(", ", i.IndexedColumns.Select(c => "[" + c.Name + "]")) + ")"));
        }
    }

    public sealed class Column : NamedSmoObject
    {
        private readonly Table _parent;
        internal bool Existing;
        internal object Default;

        /// <summary>A new column takes nulls until told otherwise.</summary>
        public Column(Table parent, string name, DataType dataType)
        {
            _parent = parent;
            Name = name;
            DataType = dataType;
            Nullable = true;
        }

        internal Column(Table parent, ColumnShape column) : this(parent, column.Name, DataType.Parse(column.Type))
        {
            Existing = true;
            Nullable = !column.NotNull && !column.AutoNumber;
            Identity = column.AutoNumber;
            Default = column.Default;
        }

        public DataType DataType { get; set; }

        public bool Nullable { get; set; }

        /// <summary>Numbered with the column's largest value plus one: seed 1 and increment 1.</summary>
        public bool Identity { get; set; }

        /// <summary>
        /// IdentitySeed and IdentityIncrement are kept but never read. Numbering follows the
        /// largest value plus one whatever they hold, unlike SMO, where they set the identity's
        /// start and step.
        /// </summary>
        public long IdentitySeed { get; set; } = 1;

        public long IdentityIncrement { get; set; } = 1;

        public bool InPrimaryKey => _parent.Indexes.Any(i => i.IndexKeyType == IndexKeyType.DriPrimaryKey && i.IndexedColumns.Contains(Name));

        public void Rename(string newName)
        {
            if (Existing)
                _parent.Run(connection => SqlServerInstance.Execute(connection,
                    "ALTER TABLE [" + _parent.Name + "] RENAME COLUMN [" + Name + "] TO [" + newName + "]"));
            foreach (IndexedColumn column in _parent.Indexes.SelectMany(i => i.IndexedColumns).Where(c => c.Name.Equals(Name, StringComparison.OrdinalIgnoreCase)))
                column.Rename(newName);
            Name = newName;
        }

        public void Drop()
        {
            if (Existing)
                _parent.Run(connection => JetSql.Translate(connection, null, "ALTER TABLE [" + _parent.Name + "] DROP COLUMN [" + Name + "]"));
            _parent.Columns.Remove(this);
        }
    }

    public sealed class Index : NamedSmoObject
    {
        private readonly Table _parent;
        internal bool Existing;

        public Index(Table parent, string name)
        {
            _parent = parent;
            Name = name;
        }

        internal Index(Table parent, string name, IEnumerable<string> columns) : this(parent, name)
        {
            Existing = true;
            foreach (string column in columns)
                IndexedColumns.Add(new IndexedColumn(this, column));
        }

        public SmoCollection<IndexedColumn> IndexedColumns { get; } = new SmoCollection<IndexedColumn>();

        public bool IsUnique { get; set; }

        public IndexKeyType IndexKeyType { get; set; }

        /// <summary>A primary key is dropped by rebuilding the table without it.</summary>
        public void Drop()
        {
            if (Existing)
                _parent.Run(connection =>
                {
                    if (IndexKeyType != IndexKeyType.DriPrimaryKey)
                    {
                        SqlServerInstance.Execute(connection, "DROP INDEX [" + Name + "]");
                        return;
                    }
                    TableShape shape = JetSql.ReadShape(connection, null, _parent.Name);
                    shape.Key.Clear();
                    JetSql.Rebuild(connection, null, _parent.Name, shape);
                });
            _parent.Indexes.Remove(this);
        }
    }

    public sealed class IndexedColumn : NamedSmoObject
    {
        public IndexedColumn(Index parent, string name)
        {
            Name = name;
        }

        internal void Rename(string name)
        {
            Name = name;
        }
    }

    public sealed class ForeignKey : NamedSmoObject
    {
        private readonly Table _parent;
        internal readonly string Definition;

        internal ForeignKey(Table parent, string definition)
        {
            _parent = parent;
            Definition = definition;
            // Named from this table and the referenced table only, unlike SMO, which reports the
            // constraint's declared name. Two keys from one table to the same table get the same
            // name, and the name lookup then finds the first.
            Name = "FK_" + parent.Name + "_" + Regex.Match(definition, @"REFERENCES\s+\[([^\]]+)\]").Groups[1].Value;
        }

        /// <summary>SQLite here does not enforce foreign keys, so an enabled key and a disabled one act alike.</summary>
        public bool IsEnabled { get; set; } = true;

        public void Drop()
        {
            _parent.Run(connection =>
            {
                TableShape shape = JetSql.ReadShape(connection, null, _parent.Name);
                shape.ForeignKeys.Remove(Definition);
                JetSql.Rebuild(connection, null, _parent.Name, shape);
            });
            _parent.ForeignKeys.Remove(this);
        }
    }

    /// <summary>A column type, kept in SQLite as declared: (max) as (-1), the length SQL Server itself reports for it.</summary>
    public sealed class DataType
    {
        private static readonly Regex Declared = new Regex(@"^\s*(?<name>\w*)\s*(\((?<arguments>[^)]*)\))?");
        private readonly string _arguments;

        private DataType(string name, string arguments = "")
        {
            Name = name;
            _arguments = arguments;
        }

        public string Name { get; }

        internal string Sql => _arguments == "" ? Name : Name + "(" + _arguments + ")";

        internal static DataType Parse(string declared)
        {
            Match type = Declared.Match(declared);
            return new DataType(type.Groups["name"].Value.ToLowerInvariant(), type.Groups["arguments"].Value.Replace(" ", ""));
        }

        public static DataType Int => new DataType("int");
        public static DataType Real => new DataType("real");
        public static DataType Float => new DataType("float");
        public static DataType Money => new DataType("money");
        public static DataType DateTime => new DataType("datetime");
        public static DataType Bit => new DataType("bit");
        public static DataType Image => new DataType("image");
        public static DataType VarBinaryMax => new DataType("varbinary", "-1");
        public static DataType NVarCharMax => new DataType("nvarchar", "-1");

        public static DataType VarBinary(int maxLength)
        {
            return new DataType("varbinary", maxLength.ToString());
        }

        public static DataType NVarChar(int maxLength)
        {
            return new DataType("nvarchar", maxLength.ToString());
        }

        public static DataType Decimal(int scale, int precision)
        {
            return new DataType("decimal", precision + "," + scale);
        }
    }
}
