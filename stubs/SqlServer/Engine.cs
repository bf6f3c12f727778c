// Stand-in for Microsoft SQL Server (which can't be had here): runs the translated statements on
// SQLite through Microsoft.Data.Sqlite and gives their results SQL Server's types: the declared
// column type where there is one, else the type the expression has in T-SQL, else nvarchar.
// Every answer comes from the database file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>A SQL Server error: number and message, sent to the client as an ERROR token.</summary>
    sealed class SqlError : Exception
    {
        public readonly int Number;

        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }
    }

    enum SqlType { Int, BigInt, Bit, NVarChar, DateTime }

    sealed class ResultColumn
    {
        public string Name;
        public SqlType Type;
        public bool Max;
    }

    /// <summary>
    /// What one statement gave: a result set (Columns and Rows) or a row count. Row values are
    /// already of the column's CLR type (int, long, bool, string, DateTime) or null.
    /// </summary>
    sealed class StatementResult
    {
        public ResultColumn[] Columns;
        public List<object[]> Rows;
        public byte Cmd;
        public bool HasCount;
        public long Count;
    }

    static class Engine
    {
        /// <summary>Marks a parameter that sp_executesql declares but the caller did not supply.</summary>
        public static readonly object NotSupplied = new object();

        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        public static SqliteConnection Open(string file)
        {
            var conn = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = file,
                Pooling = false,
                DefaultTimeout = 60
            }.ToString());
            conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA journal_mode=WAL;";
                cmd.ExecuteNonQuery();
            }
            // SERVERPROPERTY('EngineEdition') is asked by Entity Framework 6 when it picks its SQL generation.
            conn.CreateFunction("serverproperty", (string name) => string.Equals(name, "EngineEdition", StringComparison.OrdinalIgnoreCase) ? (object)3 : null);
            return conn;
        }

        /// <summary>
        /// Runs a T-SQL batch statement by statement, handing each result to emit. The first
        /// failing statement throws SqlError; the results before it have been emitted.
        /// </summary>
        public static void Run(SqliteConnection conn, SqliteTransaction tx, string batch, IDictionary<string, object> args, Action<StatementResult> emit)
        {
            foreach (var statement in Translator.Split(batch))
            {
                var tr = Translator.Translate(statement);
                if (tr.Sql == null)
                {
                    emit(new StatementResult());
                    continue;
                }
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = tr.Sql;
                    foreach (var name in tr.Params)
                    {
                        if (!args.TryGetValue(name, out var value))
                            throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".");
                        if (value == NotSupplied)
                            throw new SqlError(8178, "The parameterized query expects the parameter '" + name + "', which was not supplied.");
                        cmd.Parameters.AddWithValue(name, ToSqlite(value));
                    }
                    try
                    {
                        emit(Execute(cmd, tr));
                    }
                    catch (SqliteException e)
                    {
                        throw Map(e);
                    }
                }
            }
        }

        static object ToSqlite(object v)
        {
            switch (v)
            {
                case null: return DBNull.Value;
                case bool b: return b ? 1L : 0L;
                case DateTime d: return d.ToString(DateFormat, CultureInfo.InvariantCulture);
                case int i: return (long)i;
                default: return v;
            }
        }

        static StatementResult Execute(SqliteCommand cmd, Translated tr)
        {
            using (var r = cmd.ExecuteReader())
            {
                if (r.FieldCount == 0)
                    return new StatementResult { Cmd = tr.Cmd, HasCount = tr.Cmd > 0xC1, Count = Math.Max(r.RecordsAffected, 0) };

                int n = r.FieldCount;
                var declared = new string[n];
                for (int i = 0; i < n; i++)
                {
                    try { declared[i] = r.GetDataTypeName(i); } catch (InvalidOperationException) { }
                }
                var raw = new List<object[]>();
                while (r.Read())
                {
                    var row = new object[n];
                    for (int i = 0; i < n; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                    raw.Add(row);
                }
                var columns = new ResultColumn[n];
                for (int i = 0; i < n; i++)
                {
                    var name = r.GetName(i);
                    tr.AliasTypes.TryGetValue(name, out var aliasType);
                    var type = TypeOf(aliasType) ?? TypeOf(declared[i]) ?? SqlType.NVarChar;
                    if (type == SqlType.Int && raw.Any(x => x[i] is long l && (l > int.MaxValue || l < int.MinValue)))
                        type = SqlType.BigInt;
                    columns[i] = new ResultColumn { Name = name, Type = type };
                }
                var rows = raw.Select(row => row.Select((v, i) => ToClr(v, columns[i].Type)).ToArray()).ToList();
                foreach (var c in columns.Where(c => c.Type == SqlType.NVarChar))
                {
                    int i = Array.IndexOf(columns, c);
                    c.Max = rows.Any(x => x[i] is string s && s.Length > 4000);
                }
                return new StatementResult { Columns = columns, Rows = rows, Cmd = 0xC1, HasCount = true, Count = rows.Count };
            }
        }

        /// <summary>
        /// SQL Server type for a declared or cast type name: those of the schema and of the casts sent
        /// (bit, int, bigint, datetime, nvarchar), and SQLite's INTEGER and TEXT. BLOB, which SQLite
        /// gives for NULL expressions, and other names give null.
        /// </summary>
        static SqlType? TypeOf(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var s = name.ToLowerInvariant();
            int paren = s.IndexOf('(');
            if (paren >= 0) s = s.Substring(0, paren);
            switch (s.Trim())
            {
                case "bit": return SqlType.Bit;
                case "int": case "integer": return SqlType.Int;
                case "bigint": return SqlType.BigInt;
                case "datetime": return SqlType.DateTime;
            }
            return s.Contains("char") || s.EndsWith("text") ? SqlType.NVarChar : null;
        }

        static object ToClr(object v, SqlType type)
        {
            if (v == null) return null;
            var inv = CultureInfo.InvariantCulture;
            switch (type)
            {
                case SqlType.Int:
                    return (int)(long)v;
                case SqlType.BigInt:
                    return (long)v;
                case SqlType.Bit:
                    return (long)v != 0;
                case SqlType.DateTime:
                    if (v is string ds && DateTime.TryParse(ds, inv, DateTimeStyles.None, out var dt)) return dt;
                    throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
                default:
                    return System.Convert.ToString(v, inv);
            }
        }

        /// <summary>SQLite's errors as the SQL Server errors that mean the same.</summary>
        static SqlError Map(SqliteException e)
        {
            var m = Regex.Match(e.Message, @"^SQLite Error \d+: '(.*)'\.?$", RegexOptions.Singleline);
            var text = m.Success ? m.Groups[1].Value : e.Message;
            Match x;
            if ((x = Regex.Match(text, @"^no such table: (.+)$")).Success)
                return new SqlError(208, "Invalid object name '" + x.Groups[1].Value + "'.");
            if ((x = Regex.Match(text, @"^no such column: (.+)$")).Success)
                return new SqlError(207, "Invalid column name '" + x.Groups[1].Value + "'.");
            if ((x = Regex.Match(text, @"^near ""(.*)"": syntax error$")).Success)
                return new SqlError(102, "Incorrect syntax near '" + x.Groups[1].Value + "'.");
            if ((x = Regex.Match(text, @"^NOT NULL constraint failed: (\w+)\.(\w+)$")).Success)
                return new SqlError(515, "Cannot insert the value NULL into column '" + x.Groups[2].Value + "', table 'dbo." + x.Groups[1].Value + "'; column does not allow nulls.");
            if ((x = Regex.Match(text, @"^UNIQUE constraint failed: (\w+)\.(.+)$")).Success)
                return new SqlError(2627, "Violation of UNIQUE KEY constraint. Cannot insert duplicate key in object 'dbo." + x.Groups[1].Value + "' (" + x.Groups[2].Value + ").");
            if ((x = Regex.Match(text, @"^table (\S+) already exists$")).Success)
                return new SqlError(2714, "There is already an object named '" + x.Groups[1].Value.Trim('"') + "' in the database.");
            return new SqlError(50000, text);
        }
    }
}
