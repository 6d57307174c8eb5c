// Part of the SQL Server stand-in (System.Data.SqlClient): rewrites the few T-SQL forms SQLite does not read, and only
// these: an IDENTITY(1,1) column of CREATE TABLE becomes SQLite's INTEGER PRIMARY KEY AUTOINCREMENT (the rowid),
// SCOPE_IDENTITY() becomes last_insert_rowid(), OFFSET x ROWS FETCH NEXT y ROWS ONLY becomes LIMIT y OFFSET x, and a
// command that is only CREATE DATABASE [x] is recognised. SQLite reads [name] as SQL Server does.
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Data.SqlClient
{
    internal static class TSqlRewriter
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;

        private static readonly Regex CreateDatabase = new Regex(@"^\s*CREATE\s+DATABASE\s+(?:\[([^\]]+)\]|([^\s;\[\]]+))\s*;?\s*$", Options);
        private static readonly Regex ScopeIdentity = new Regex(@"\bSCOPE_IDENTITY\s*\(\s*\)", Options);
        private static readonly Regex OffsetFetch = new Regex(@"\bOFFSET\s+(.+?)\s+ROWS?\s+FETCH\s+(?:NEXT|FIRST)\s+(.+?)\s+ROWS?\s+ONLY\b", Options);
        private static readonly Regex CreateTable = new Regex(@"\bCREATE\s+TABLE\b", Options);
        private static readonly Regex IdentityColumn = new Regex(@"^\s*(\[[^\]]+\]|""[^""]+""|\w+)\s+\w+(?:\s*\([^)]*\))?(.*?)\bIDENTITY\b(?:\s*\(\s*-?\d+\s*,\s*-?\d+\s*\))?(.*)$", Options);
        private static readonly Regex PrimaryKey = new Regex(@"\bPRIMARY\s+KEY(?:\s+(?:NON)?CLUSTERED)?", Options);
        private static readonly Regex TablePrimaryKey = new Regex(@"^\s*(?:CONSTRAINT\s+\S+\s+)?PRIMARY\s+KEY(?:\s+(?:NON)?CLUSTERED)?\s*\(\s*(\[[^\]]+\]|""[^""]+""|\w+)(?:\s+(?:ASC|DESC))?\s*\)\s*$", Options);

        public static bool IsCreateDatabase(string sql, out string name)
        {
            Match match = CreateDatabase.Match(sql ?? string.Empty);
            name = match.Success ? (match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value) : null;
            return match.Success;
        }

        public static string Rewrite(string sql)
        {
            sql = ScopeIdentity.Replace(sql, "last_insert_rowid()");
            sql = OffsetFetch.Replace(sql, "LIMIT $2 OFFSET $1");
            if (sql.IndexOf("IDENTITY", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                sql = RewriteIdentityTables(sql);
            }
            return sql;
        }

        private static string RewriteIdentityTables(string sql)
        {
            var result = new StringBuilder();
            int done = 0;
            foreach (Match create in CreateTable.Matches(sql))
            {
                if (create.Index < done)
                {
                    continue;
                }
                int open = sql.IndexOf('(', create.Index);
                int close = open < 0 ? -1 : MatchingParenthesis(sql, open);
                if (close < 0)
                {
                    break;
                }
                result.Append(sql, done, open + 1 - done);
                result.Append(RewriteColumns(sql.Substring(open + 1, close - open - 1)));
                done = close;
            }
            result.Append(sql, done, sql.Length - done);
            return result.ToString();
        }

        /// <summary>
        /// The column list of one CREATE TABLE: the IDENTITY column becomes the rowid, and a table-level primary key on
        /// that column alone is dropped (the rowid is that key already).
        /// </summary>
        private static string RewriteColumns(string body)
        {
            List<string> items = SplitTopLevel(body);
            string identity = null;
            for (int i = 0; i < items.Count; i++)
            {
                Match column = IdentityColumn.Match(items[i]);
                if (column.Success && !TablePrimaryKey.IsMatch(items[i]))
                {
                    identity = Unquote(column.Groups[1].Value);
                    string rest = PrimaryKey.Replace(column.Groups[2].Value + " " + column.Groups[3].Value, " ");
                    items[i] = $"\n    {column.Groups[1].Value} INTEGER PRIMARY KEY AUTOINCREMENT {Regex.Replace(rest, @"\s+", " ").Trim()}";
                }
            }
            if (identity != null)
            {
                items.RemoveAll(item =>
                {
                    Match key = TablePrimaryKey.Match(item);
                    return key.Success && string.Equals(Unquote(key.Groups[1].Value), identity, StringComparison.OrdinalIgnoreCase);
                });
            }
            return string.Join(",", items);
        }

        private static string Unquote(string name) => name.Trim('[', ']', '"');

        private static int MatchingParenthesis(string sql, int open)
        {
            int depth = 0;
            for (int i = open; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'')
                {
                    i = sql.IndexOf('\'', i + 1);
                    if (i < 0)
                    {
                        return -1;
                    }
                }
                else if (c == '(')
                {
                    depth++;
                }
                else if (c == ')' && --depth == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        private static List<string> SplitTopLevel(string body)
        {
            var items = new List<string>();
            int depth = 0;
            int start = 0;
            for (int i = 0; i < body.Length; i++)
            {
                char c = body[i];
                if (c == '\'')
                {
                    int end = body.IndexOf('\'', i + 1);
                    i = end < 0 ? body.Length - 1 : end;
                }
                else if (c == '(')
                {
                    depth++;
                }
                else if (c == ')')
                {
                    depth--;
                }
                else if (c == ',' && depth == 0)
                {
                    items.Add(body.Substring(start, i - start));
                    start = i + 1;
                }
            }
            items.Add(body.Substring(start));
            return items;
        }
    }
}
