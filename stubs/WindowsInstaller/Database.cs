// Stand-in for the Windows Installer host (msi.dll) as reached through DTF's
// Microsoft.Deployment.WindowsInstaller: the installer database with the two tables the custom
// actions query, Binary (Name, Data) and Property (Property, Value), and the plain
// "SELECT `col`, ... FROM `Table` [WHERE `col` = ?]" queries they run on them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Deployment.WindowsInstaller
{
    public sealed class Database
    {
        private readonly Dictionary<string, Table> _tables = new Dictionary<string, Table>();

        /// <summary>The Property table holds the properties the package was authored with.</summary>
        public Database(IDictionary<string, string> propertyTable)
        {
            _tables["Binary"] = new Table("Name", "Data");
            _tables["Property"] = new Table("Property", "Value");
            foreach (var pair in propertyTable)
            {
                _tables["Property"].Rows.Add(new object[] { pair.Key, pair.Value });
            }
        }

        public void AddBinary(string name, byte[] data)
        {
            _tables["Binary"].Rows.Add(new object[] { name, data });
        }

        public View OpenView(string sql)
        {
            var query = Regex.Match(sql ?? string.Empty,
                @"^\s*SELECT\s+(?<cols>.+?)\s+FROM\s+`(?<table>\w+)`(\s+WHERE\s+`(?<where>\w+)`\s*=\s*\?)?\s*$",
                RegexOptions.IgnoreCase);
            Table table;
            if (!query.Success || !_tables.TryGetValue(query.Groups["table"].Value, out table))
            {
                throw new ArgumentException("Bad query syntax: " + sql, nameof(sql));
            }
            var columns = query.Groups["cols"].Value.Split(',')
                .Select(c => table.IndexOf(c.Trim().Trim('`'), sql)).ToArray();
            var where = query.Groups["where"].Success ? table.IndexOf(query.Groups["where"].Value, sql) : -1;
            return new View(table, columns, where);
        }

        internal sealed class Table
        {
            public Table(params string[] columns)
            {
                Columns = columns;
                Rows = new List<object[]>();
            }

            public string[] Columns { get; private set; }
            public List<object[]> Rows { get; private set; }

            public int IndexOf(string column, string sql)
            {
                var index = Array.IndexOf(Columns, column);
                if (index < 0)
                {
                    throw new ArgumentException("Bad query syntax, unknown column " + column + ": " + sql);
                }
                return index;
            }
        }
    }

    public sealed class View : IEnumerable<Record>, IDisposable
    {
        private readonly Database.Table _table;
        private readonly int[] _columns;
        private readonly int _where;
        private Queue<object[]> _pending;

        internal View(Database.Table table, int[] columns, int where)
        {
            _table = table;
            _columns = columns;
            _where = where;
        }

        public void Execute()
        {
            Execute(null);
        }

        /// <summary>Field 1 of the record is bound to the query's "?".</summary>
        public void Execute(Record parameters)
        {
            var value = _where < 0 ? null : parameters?[1];
            if (_where >= 0 && value == null)
            {
                throw new ArgumentException("The query needs a parameter record.");
            }
            _pending = new Queue<object[]>(_table.Rows.Where(r => _where < 0 || Equals(r[_where], value)));
        }

        /// <summary>The next row, or null at the end.</summary>
        public Record Fetch()
        {
            if (_pending == null)
            {
                throw new InvalidOperationException("The view has not been executed.");
            }
            if (_pending.Count == 0)
            {
                return null;
            }
            var row = _pending.Dequeue();
            return new Record(_columns.Select(c => row[c]).ToArray());
        }

        public IEnumerator<Record> GetEnumerator()
        {
            for (var record = Fetch(); record != null; record = Fetch())
            {
                yield return record;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
            _pending = null;
        }
    }

    /// <summary>Fields are 1-based.</summary>
    public sealed class Record : IDisposable
    {
        private readonly object[] _fields;

        public Record(int fieldCount)
        {
            _fields = new object[fieldCount + 1];
        }

        public Record(params object[] fields)
        {
            _fields = new object[fields.Length + 1];
            Array.Copy(fields, 0, _fields, 1, fields.Length);
        }

        public int FieldCount
        {
            get { return _fields.Length - 1; }
        }

        public object this[int field]
        {
            get { return _fields[checkField(field)]; }
            set { _fields[checkField(field)] = value; }
        }

        public string GetString(int field)
        {
            return Convert.ToString(this[field]) ?? string.Empty;
        }

        /// <summary>A binary field as a stream; null when the field is empty.</summary>
        public Stream GetStream(int field)
        {
            var data = this[field] as byte[];
            return data == null ? null : new MemoryStream(data, false);
        }

        public void Dispose()
        {
        }

        private int checkField(int field)
        {
            if (field < 0 || field > FieldCount)
            {
                throw new ArgumentOutOfRangeException(nameof(field));
            }
            return field;
        }
    }
}
