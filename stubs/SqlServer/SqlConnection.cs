// Stand-in for SQL Server's SqlConnection (System.Data.SqlClient): SQL Server cannot run here. A connection string of
// SQL Server's form (Data Source or Server, database or Initial Catalog; other keys are ignored) names the SQLite file
// <data folder>/<Data Source>/<database>.db, opened through Microsoft.Data.Sqlite; the data folder is SQLSERVER_DATA,
// or SqlServerData under the working directory. Database "master" opens in memory.
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;

namespace System.Data.SqlClient
{
    public class SqlConnection : SqliteConnection
    {
        // SQL Server's catalog as temp tables (and sys.objects, sys.schemas in an attached in-memory database "sys"),
        // made anew from SQLite's table info; a column is an identity where it is the table's INTEGER PRIMARY KEY.
        private const string CatalogSql = @"
            DROP TABLE IF EXISTS temp.sysobjects;
            DROP TABLE IF EXISTS temp.syscolumns;
            DROP TABLE IF EXISTS temp.systypes;
            DROP TABLE IF EXISTS temp.syscomments;
            DROP TABLE IF EXISTS sys.objects;
            DROP TABLE IF EXISTS sys.schemas;
            CREATE TEMP TABLE sysobjects AS
                SELECT rowid AS id, name, 'U' AS xtype FROM main.sqlite_master
                WHERE type = 'table' AND name NOT LIKE 'sqlite_%';
            CREATE TEMP TABLE syscolumns AS
                SELECT o.id, c.name, c.cid + 1 AS colorder, 0 AS xtype,
                    CASE WHEN c.dflt_value IS NULL THEN 0 ELSE o.id * 1000 + c.cid + 1 END AS cdefault, c.dflt_value,
                    lower(trim(substr(c.type, 1, instr(c.type || '(', '(') - 1))) AS typename,
                    c.pk = 1 AND lower(c.type) = 'integer'
                        AND (SELECT count(*) FROM pragma_table_info(o.name, 'main') WHERE pk > 0) = 1 AS isIdentity
                FROM temp.sysobjects o, pragma_table_info(o.name, 'main') c;
            CREATE TEMP TABLE systypes AS
                SELECT row_number() OVER (ORDER BY typename) AS xusertype, typename AS name
                FROM (SELECT DISTINCT typename FROM temp.syscolumns);
            UPDATE temp.syscolumns SET xtype = (SELECT xusertype FROM temp.systypes WHERE systypes.name = syscolumns.typename);
            CREATE TEMP TABLE syscomments AS
                SELECT cdefault AS id, '(' || dflt_value || ')' AS text FROM temp.syscolumns WHERE cdefault > 0;
            CREATE TABLE sys.objects AS SELECT id AS object_id, 1 AS schema_id, name FROM temp.sysobjects;
            CREATE TABLE sys.schemas AS SELECT 1 AS schema_id, 'dbo' AS name;";

        // "id:column" of each identity column, for COLUMNPROPERTY(id, column, 'IsIdentity').
        private readonly HashSet<string> identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string connectionString = string.Empty;
        private string dataSource = string.Empty;
        private string database = "master";
        private string file;
        private bool sysAttached;

        public SqlConnection()
        {
            CreateFunction<long?, string, string, int?>("COLUMNPROPERTY", ColumnProperty);
        }

        public SqlConnection(string connectionString) : this()
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get => connectionString;
            set
            {
                var builder = new DbConnectionStringBuilder { ConnectionString = value ?? string.Empty };
                dataSource = Read(builder, "Data Source", "Server") ?? string.Empty;
                database = Read(builder, "Database", "Initial Catalog") ?? "master";
                bool master = string.Equals(database, "master", StringComparison.OrdinalIgnoreCase);
                file = master ? null : DatabaseFile(database);
                base.ConnectionString = new SqliteConnectionStringBuilder { DataSource = file ?? ":memory:", Pooling = false }.ToString();
                connectionString = value ?? string.Empty;
            }
        }

        public override string Database => database;

        public override string DataSource => dataSource;

        public override void Open()
        {
            if (file != null && !File.Exists(file))
            {
                throw new SqlException($"Cannot open database \"{database}\": there is no file {file}.");
            }
            base.Open();
        }

        public override void Close()
        {
            sysAttached = false;
            base.Close();
        }

        // Dapper and Orleans create commands through DbConnection; SQLite's own inner commands stay SqliteCommands.
        public new SqlCommand CreateCommand() => new SqlCommand(null, this);

        protected override DbCommand CreateDbCommand() => CreateCommand();

        // CREATE DATABASE [name]: the empty file, in WAL mode so that several processes can share it.
        internal void CreateDatabase(string name)
        {
            string created = DatabaseFile(name);
            Directory.CreateDirectory(Path.GetDirectoryName(created));
            using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = created, Pooling = false }.ToString()))
            {
                connection.Open();
                Execute(connection, "PRAGMA journal_mode = WAL;");
            }
        }

        internal void RefreshCatalog()
        {
            if (!sysAttached)
            {
                Execute(this, "ATTACH DATABASE ':memory:' AS sys;");
                sysAttached = true;
            }
            Execute(this, CatalogSql);
            identities.Clear();
            using (var reader = new SqliteCommand("SELECT id || ':' || name FROM temp.syscolumns WHERE isIdentity;", this).ExecuteReader())
            {
                while (reader.Read())
                {
                    identities.Add(reader.GetString(0));
                }
            }
        }

        private int? ColumnProperty(long? id, string column, string property)
        {
            if (!string.Equals(property, "IsIdentity", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return identities.Contains(id + ":" + column) ? 1 : 0;
        }

        private string DatabaseFile(string name)
        {
            string folder = Environment.GetEnvironmentVariable("SQLSERVER_DATA");
            return Path.GetFullPath(Path.Combine(string.IsNullOrEmpty(folder) ? "SqlServerData" : folder, dataSource, name + ".db"));
        }

        private static string Read(DbConnectionStringBuilder builder, string key, string otherKey)
        {
            return builder.TryGetValue(key, out object value) || builder.TryGetValue(otherKey, out value) ? value.ToString() : null;
        }

        private static void Execute(SqliteConnection connection, string sql)
        {
            using (var command = new SqliteCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }
    }

    // SQL Server's error, here for a database whose file is missing; SQLite's own errors come as SqliteException.
    public class SqlException : DbException
    {
        internal SqlException(string message) : base(message)
        {
        }
    }
}
