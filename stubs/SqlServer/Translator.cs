// Stand-in for Microsoft SQL Server (which can't be had here): turns the T-SQL that the app's
// managers and Entity Framework 6 send into SQLite SQL. Only the forms they use are translated:
// [brackets], N'...' literals, the dbo schema, INSERT/DELETE without INTO/FROM, TOP n and TOP(n),
// UPDATE TOP(n), OFFSET ... FETCH NEXT, nvarchar(max), IDENTITY columns, LEN and SCOPE_IDENTITY().
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    enum TokKind { Word, Ident, Str, Num, Var, Sym }

    sealed class Tok
    {
        public readonly TokKind Kind;
        public readonly string Text;

        public Tok(TokKind kind, string text)
        {
            Kind = kind;
            Text = text;
        }

        public bool IsWord(string w) => Kind == TokKind.Word && string.Equals(Text, w, StringComparison.OrdinalIgnoreCase);
        public bool IsName(string n) => (Kind == TokKind.Word || Kind == TokKind.Ident) && string.Equals(Text, n, StringComparison.OrdinalIgnoreCase);
        public bool IsSym(string s) => Kind == TokKind.Sym && Text == s;
        public bool IsNameToken => Kind == TokKind.Word || Kind == TokKind.Ident;
    }

    /// <summary>
    /// One translated statement. Sql is null for statements that SQLite has no use for (SET ...).
    /// Cmd is the TDS command code of the statement (SELECT 0xC1, INSERT 0xC3, DELETE 0xC4,
    /// UPDATE 0xC5, other 0). AliasTypes gives the SQL Server type of result columns that are
    /// expressions (cast(... as bit), COUNT(*), ...), by column name.
    /// </summary>
    sealed class Translated
    {
        public string Sql;
        public byte Cmd;
        public List<string> Params = new List<string>();
        public Dictionary<string, string> AliasTypes;
    }

    static class Translator
    {
        public static List<Tok> Tokenize(string sql)
        {
            var list = new List<Tok>();
            int i = 0, n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < n && sql[i + 1] == '-')
                {
                    while (i < n && sql[i] != '\n') i++;
                    continue;
                }
                if (c == '/' && i + 1 < n && sql[i + 1] == '*')
                {
                    int e = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = e < 0 ? n : e + 2;
                    continue;
                }
                if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\''))
                {
                    if (c != '\'') i++;
                    list.Add(new Tok(TokKind.Str, ReadQuoted(sql, ref i, '\'')));
                    continue;
                }
                if (c == '[') { list.Add(new Tok(TokKind.Ident, ReadQuoted(sql, ref i, ']'))); continue; }
                if (c == '"') { list.Add(new Tok(TokKind.Ident, ReadQuoted(sql, ref i, '"'))); continue; }
                if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
                {
                    int s = i;
                    while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '.')) i++;
                    list.Add(new Tok(TokKind.Num, sql.Substring(s, i - s)));
                    continue;
                }
                if (c == '@' || c == '_' || c == '#' || char.IsLetter(c))
                {
                    int s = i++;
                    while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$')) i++;
                    list.Add(new Tok(c == '@' ? TokKind.Var : TokKind.Word, sql.Substring(s, i - s)));
                    continue;
                }
                string two = i + 1 < n ? sql.Substring(i, 2) : "";
                if (two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "||")
                {
                    list.Add(new Tok(TokKind.Sym, two));
                    i += 2;
                    continue;
                }
                list.Add(new Tok(TokKind.Sym, c.ToString()));
                i++;
            }
            return list;
        }

        static string ReadQuoted(string s, ref int i, char close)
        {
            var sb = new StringBuilder();
            i++;
            while (i < s.Length)
            {
                if (s[i] == close)
                {
                    if (i + 1 < s.Length && s[i + 1] == close)
                    {
                        sb.Append(close);
                        i += 2;
                        continue;
                    }
                    i++;
                    return sb.ToString();
                }
                sb.Append(s[i++]);
            }
            throw new SqlError(105, "Unclosed quotation mark after the character string '" + sb + "'.");
        }

        /// <summary>Splits a batch into statements at the semicolons outside parentheses.</summary>
        public static List<List<Tok>> Split(string batch)
        {
            var statements = new List<List<Tok>>();
            var cur = new List<Tok>();
            int depth = 0;
            foreach (var t in Tokenize(batch))
            {
                if (depth == 0 && t.IsSym(";"))
                {
                    if (cur.Count > 0) statements.Add(cur);
                    cur = new List<Tok>();
                    continue;
                }
                if (t.IsSym("(")) depth++;
                else if (t.IsSym(")")) depth--;
                cur.Add(t);
            }
            if (cur.Count > 0) statements.Add(cur);
            return statements;
        }

        static Tok W(string w) => new Tok(TokKind.Word, w);
        static Tok S(string s) => new Tok(TokKind.Sym, s);

        static int MatchParen(List<Tok> t, int open)
        {
            int d = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (t[i].IsSym("(")) d++;
                else if (t[i].IsSym(")") && --d == 0) return i;
            }
            throw new SqlError(102, "Incorrect syntax near '('.");
        }

        static bool IsTextType(Tok t) => t.IsNameToken && (t.Text.IndexOf("char", StringComparison.OrdinalIgnoreCase) >= 0 || t.Text.EndsWith("text", StringComparison.OrdinalIgnoreCase));

        public static Translated Translate(List<Tok> src)
        {
            var t = new List<Tok>(src);
            var res = new Translated();
            string verb = t[0].Kind == TokKind.Word ? t[0].Text.ToUpperInvariant() : "";
            res.Cmd = verb switch { "SELECT" => 0xC1, "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
            if (t.Count < 2)
                throw new SqlError(102, "Incorrect syntax near '" + t[0].Text + "'.");

            // The dbo schema: SQLite has one namespace.
            for (int i = 0; i + 1 < t.Count; i++)
            {
                if (t[i].IsName("dbo") && t[i + 1].IsSym(".") && (i == 0 || !t[i - 1].IsSym(".")))
                    t.RemoveRange(i--, 2);
            }

            if (verb == "INSERT")
            {
                if (!t[1].IsWord("INTO")) t.Insert(1, W("INTO"));
                // INSERT INTO T (T.a, T.b): SQLite takes bare column names only.
                if (t.Count > 3 && t[3].IsSym("("))
                {
                    for (int i = 4; i + 1 < t.Count && !t[i].IsSym(")"); i++)
                    {
                        if (t[i + 1].IsSym(".")) t.RemoveRange(i--, 2);
                    }
                }
            }
            if (verb == "DELETE" && !t[1].IsWord("FROM")) t.Insert(1, W("FROM"));

            for (int i = 0; i < t.Count; i++)
            {
                var x = t[i];
                bool call = i + 1 < t.Count && t[i + 1].IsSym("(");
                // SQLite's length counts trailing spaces, while SQL Server's LEN leaves them out.
                // last_insert_rowid gives the last rowid inserted on the connection, or 0 if there
                // was none; SCOPE_IDENTITY only covers the current scope and gives NULL when that
                // scope inserted nothing.
                if (call && x.IsWord("len")) t[i] = W("length");
                else if (call && x.IsWord("scope_identity")) t[i] = W("last_insert_rowid");
                else if (x.IsWord("max") && i >= 2 && t[i - 1].IsSym("(") && i + 1 < t.Count && t[i + 1].IsSym(")") && IsTextType(t[i - 2]))
                    t[i] = new Tok(TokKind.Num, "-1");
            }

            if (verb == "UPDATE" && t[1].IsWord("TOP"))
            {
                // UPDATE TOP(n) T SET ... WHERE w  =>  UPDATE T SET ... WHERE rowid IN (SELECT rowid FROM T WHERE w LIMIT n)
                int close = t[2].IsSym("(") ? MatchParen(t, 2) : 2;
                var limit = t[2].IsSym("(") ? t.GetRange(3, close - 3) : new List<Tok> { t[2] };
                t.RemoveRange(1, close);
                var table = t[1];
                int where = FindAtDepth0(t, 2, "WHERE");
                var sub = new List<Tok> { W("WHERE"), W("rowid"), W("IN"), S("("), W("SELECT"), W("rowid"), W("FROM"), table };
                if (where >= 0)
                {
                    sub.AddRange(t.GetRange(where, t.Count - where));
                    t.RemoveRange(where, t.Count - where);
                }
                sub.Add(W("LIMIT"));
                sub.AddRange(limit);
                sub.Add(S(")"));
                t.AddRange(sub);
            }

            // SELECT TOP n / TOP (n) ...  =>  SELECT ... LIMIT n, at the end of that SELECT.
            while (true)
            {
                int s = -1;
                for (int i = 0; i + 1 < t.Count && s < 0; i++)
                {
                    if (t[i].IsWord("SELECT") && t[i + 1].IsWord("TOP")) s = i + 1;
                }
                if (s < 0) break;
                int end;
                List<Tok> limit;
                if (t[s + 1].IsSym("("))
                {
                    int close = MatchParen(t, s + 1);
                    limit = t.GetRange(s + 2, close - s - 2);
                    end = close + 1;
                }
                else
                {
                    limit = new List<Tok> { t[s + 1] };
                    end = s + 2;
                }
                t.RemoveRange(s, end - s);
                int d = 0, k = s;
                for (; k < t.Count; k++)
                {
                    if (t[k].IsSym("(")) d++;
                    else if (t[k].IsSym(")") && d-- == 0) break;
                }
                t.Insert(k, W("LIMIT"));
                t.InsertRange(k + 1, limit);
            }

            // ORDER BY ... OFFSET a ROWS [FETCH NEXT b ROWS ONLY]  =>  ORDER BY ... LIMIT b OFFSET a
            for (int i = 0; i < t.Count; i++)
            {
                if (!t[i].IsWord("OFFSET")) continue;
                int rows = FindAtDepth0(t, i + 1, "ROWS", "ROW");
                if (rows < 0) continue;
                var offset = t.GetRange(i + 1, rows - i - 1);
                int end = rows + 1;
                var fetch = new List<Tok> { new Tok(TokKind.Num, "-1") };
                if (end < t.Count && t[end].IsWord("FETCH"))
                {
                    int rows2 = FindAtDepth0(t, end + 2, "ROWS", "ROW");
                    fetch = t.GetRange(end + 2, rows2 - end - 2);
                    end = rows2 + 2;
                }
                var repl = new List<Tok> { W("LIMIT") };
                repl.AddRange(fetch);
                repl.Add(W("OFFSET"));
                repl.AddRange(offset);
                t.RemoveRange(i, Math.Min(end, t.Count) - i);
                t.InsertRange(i, repl);
                i += repl.Count - 1;
            }

            if (verb == "CREATE" && t[1].IsWord("TABLE"))
                t = CreateTable(t);

            res.AliasTypes = AliasTypes(t);
            res.Params = t.Where(x => x.Kind == TokKind.Var && !x.Text.StartsWith("@@")).Select(x => x.Text).Distinct().ToList();
            var sql = new StringBuilder();
            foreach (var x in t)
            {
                if (sql.Length > 0) sql.Append(' ');
                sql.Append(x.Kind switch
                {
                    TokKind.Ident => "\"" + x.Text.Replace("\"", "\"\"") + "\"",
                    TokKind.Str => "'" + x.Text.Replace("'", "''") + "'",
                    _ => x.Text
                });
            }
            res.Sql = sql.ToString();
            return res;
        }

        static int FindAtDepth0(List<Tok> t, int from, params string[] words)
        {
            int d = 0;
            for (int i = from; i < t.Count; i++)
            {
                if (t[i].IsSym("(")) d++;
                else if (t[i].IsSym(")")) d--;
                else if (d == 0 && words.Any(w => t[i].IsWord(w))) return i;
            }
            return -1;
        }

        /// <summary>
        /// CREATE TABLE: "x int IDENTITY(1,1) ... PRIMARY KEY" becomes "x INTEGER PRIMARY KEY
        /// AUTOINCREMENT ...", and text columns compare without case as under SQL Server's default
        /// collation.
        /// </summary>
        static List<Tok> CreateTable(List<Tok> t)
        {
            int open = t.FindIndex(x => x.IsSym("("));
            int close = MatchParen(t, open);
            var result = t.GetRange(0, open + 1);
            var def = new List<Tok>();
            int d = 0;
            for (int i = open + 1; i <= close; i++)
            {
                var x = t[i];
                if (x.IsSym("(")) d++;
                else if (x.IsSym(")")) d--;
                if ((d == 0 && x.IsSym(",")) || i == close)
                {
                    result.AddRange(ColumnDefinition(def));
                    result.Add(x);
                    def = new List<Tok>();
                    continue;
                }
                def.Add(x);
            }
            return result;
        }

        static List<Tok> ColumnDefinition(List<Tok> d)
        {
            if (d.Count < 2 || d[0].IsWord("PRIMARY"))
                return d;
            int typeEnd = d.Count > 2 && d[2].IsSym("(") ? MatchParen(d, 2) + 1 : 2;
            var rest = d.Skip(typeEnd).ToList();
            int id = rest.FindIndex(x => x.IsWord("IDENTITY"));
            if (id >= 0)
            {
                // The seed and increment of IDENTITY(seed, increment) are dropped, so numbering
                // starts at 1 and steps by 1, unlike SQL Server, which uses the given seed and
                // increment.
                int idEnd = id + 1 < rest.Count && rest[id + 1].IsSym("(") ? MatchParen(rest, id + 1) + 1 : id + 1;
                rest.RemoveRange(id, idEnd - id);
                int pk = rest.FindIndex(x => x.IsWord("PRIMARY"));
                if (pk >= 0) rest.RemoveRange(pk, 2);
                // An IDENTITY column always becomes the primary key here; SQL Server allows an
                // identity column that is not the key.
                return new[] { d[0], W("INTEGER"), W("PRIMARY"), W("KEY"), W("AUTOINCREMENT") }.Concat(rest).ToList();
            }
            var result = d.Take(typeEnd).ToList();
            // NOCASE folds case only for ASCII letters, while SQL Server's default
            // case-insensitive collation also ignores case for other letters.
            if (IsTextType(d[1])) result.AddRange(new[] { W("COLLATE"), W("NOCASE") });
            result.AddRange(rest);
            return result;
        }

        /// <summary>
        /// SQL Server types of aliased expressions in select lists, as the server would give them:
        /// cast(x as T) gives T, COUNT gives int, ROW_NUMBER() OVER (...) bigint, a CASE the type of
        /// its first THEN. An alias that only renames another alias (EF6's outer
        /// "[Project1].[C1] AS [C1]") takes that alias's type.
        /// </summary>
        static Dictionary<string, string> AliasTypes(List<Tok> t)
        {
            var types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var renames = new List<KeyValuePair<string, string>>();
            var start = new Dictionary<int, int>();
            int depth = 0;
            for (int i = 0; i < t.Count; i++)
            {
                var x = t[i];
                if (x.IsSym("(")) { start.Remove(++depth); continue; }
                if (x.IsSym(")")) { depth--; continue; }
                if (x.IsWord("SELECT") || x.IsWord("DISTINCT") || x.IsSym(",")) { start[depth] = i + 1; continue; }
                if (x.IsWord("FROM") || x.IsWord("WHERE")) { start.Remove(depth); continue; }
                if (x.IsWord("AS") && i + 1 < t.Count && t[i + 1].IsNameToken && start.TryGetValue(depth, out int s) && s < i)
                {
                    var item = t.GetRange(s, i - s);
                    string alias = t[i + 1].Text, type = ItemType(item);
                    if (type != null)
                    {
                        if (!types.ContainsKey(alias)) types[alias] = type;
                    }
                    else if (item.Count == 3 && item[1].IsSym(".") && item[2].IsNameToken)
                        renames.Add(new KeyValuePair<string, string>(alias, item[2].Text));
                }
            }
            for (bool changed = true; changed;)
            {
                changed = false;
                foreach (var r in renames)
                {
                    if (!types.ContainsKey(r.Key) && types.TryGetValue(r.Value, out var ty))
                    {
                        types[r.Key] = ty;
                        changed = true;
                    }
                }
            }
            return types;
        }

        static string ItemType(List<Tok> item)
        {
            if (item.Count < 2) return null;
            var head = item[0];
            if (item[1].IsSym("(") && MatchParen(item, 1) == item.Count - 1)
            {
                if (head.IsWord("COUNT")) return "int";
                if (head.IsWord("CAST"))
                {
                    int as_ = FindAtDepth0(item, 2, "AS");
                    return as_ > 0 && as_ + 1 < item.Count ? item[as_ + 1].Text : null;
                }
            }
            if (head.IsWord("ROW_NUMBER")) return "bigint";
            if (head.IsWord("CASE") && item[item.Count - 1].IsWord("END"))
            {
                int then = FindAtDepth0(item, 1, "THEN");
                if (then < 0) return null;
                int stop = FindAtDepth0(item, then + 1, "WHEN", "ELSE", "END");
                return stop < 0 ? null : ItemType(item.GetRange(then + 1, stop - then - 1));
            }
            return null;
        }
    }
}
