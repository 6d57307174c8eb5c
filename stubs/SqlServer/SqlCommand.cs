// Stand-in for SQL Server's SqlCommand and SqlParameter (System.Data.SqlClient): SQL Server cannot run here, so the text
// runs on the connection's SQLite database through Microsoft.Data.Sqlite (which reads [name] as SQL Server does), with
// the few T-SQL forms SQLite lacks rewritten. CREATE DATABASE [name] creates the database's file instead.
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace System.Data.SqlClient
{
    public class SqlCommand : SqliteCommand
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        private static readonly Regex CreateDatabase = new Regex(@"^\s*CREATE\s+DATABASE\s+\[?([^\[\]\s;]+)\]?\s*;?\s*$", Options);
        private static readonly Regex Identity = new Regex(@"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)([^,]*?)\s*PRIMARY\s+KEY\b", Options);
        private static readonly Regex ScopeIdentity = new Regex(@"\bSCOPE_IDENTITY\s*\(\s*\)", Options);
        private static readonly Regex OffsetFetch = new Regex(@"\bOFFSET\s+(\S+)\s+ROWS\s+FETCH\s+NEXT\s+(\S+)\s+ROWS\s+ONLY\b", Options);
        private static readonly Regex Catalog = new Regex(@"\b(sysobjects|syscolumns|systypes|syscomments|sys\s*\.\s*(objects|schemas)|COLUMNPROPERTY)\b", Options);

        private string text = string.Empty;

        public SqlCommand(string cmdText, SqlConnection connection) : base(cmdText, connection)
        {
        }

        // The T-SQL as given; SQLite runs it rewritten.
        public override string CommandText
        {
            get => text;
            set
            {
                text = value ?? string.Empty;
                string sql = CreateDatabase.IsMatch(text) ? string.Empty : text;
                sql = Identity.Replace(sql, "INTEGER PRIMARY KEY AUTOINCREMENT$1");
                sql = ScopeIdentity.Replace(sql, "last_insert_rowid()");
                base.CommandText = OffsetFetch.Replace(sql, "LIMIT $2 OFFSET $1");
            }
        }

        // Every Execute* comes here.
        public override SqliteDataReader ExecuteReader(CommandBehavior behavior)
        {
            if (Connection is SqlConnection connection && connection.State == ConnectionState.Open)
            {
                Match create = CreateDatabase.Match(text);
                if (create.Success)
                {
                    connection.CreateDatabase(create.Groups[1].Value);
                }
                else if (Catalog.IsMatch(text))
                {
                    connection.RefreshCatalog();
                }
            }
            return base.ExecuteReader(behavior);
        }

        public new SqlDataReader ExecuteReader() => new SqlDataReader(ExecuteReader(CommandBehavior.Default));

        // Orleans takes this provider for a truly asynchronous one and awaits it on its own threads, so SQLite's
        // blocking work (waiting on a file another process has locked included) goes to the thread pool.
        protected override Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
        {
            return Task.Run<DbDataReader>(() => ExecuteReader(behavior), cancellationToken);
        }

        public override Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
        {
            return Task.Run(ExecuteNonQuery, cancellationToken);
        }

        public override Task<object> ExecuteScalarAsync(CancellationToken cancellationToken)
        {
            return Task.Run(ExecuteScalar, cancellationToken);
        }
    }

    // SQL Server's parameter; a name given without '@' is found as well.
    public class SqlParameter : SqliteParameter
    {
        public SqlParameter(string parameterName, object value) : base(parameterName, value)
        {
        }
    }
}
