// Stand-in for SQL Server's SqlConnection (System.Data.SqlClient): SQL Server cannot run here. A connection string of
// SQL Server's form names a database that is the SQLite file <data folder>/<Data Source>/<database>.db, opened through
// Microsoft.Data.Sqlite; the data folder is SQLSERVER_DATA, or SqlServerData under the working directory.
// Database "master" opens in memory; CREATE DATABASE [name] on it creates the empty file.
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.IO;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : DbConnection
    {
        public const string DataFolderVariable = "SQLSERVER_DATA";

        private string connectionString = string.Empty;
        private string dataSource = string.Empty;
        private string database = "master";
        private SqliteConnection inner;
        private SqlTransaction transaction;

        public SqlConnection()
        {
        }

        public SqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// The folder that holds one folder per server (Data Source), each with one file per database.
        /// </summary>
        public static string DataFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable(DataFolderVariable);
                return Path.GetFullPath(string.IsNullOrWhiteSpace(folder) ? "SqlServerData" : folder);
            }
        }

        /// <summary>
        /// Data Source, database (or Initial Catalog) are read; uid, pwd, MultipleActiveResultSets and the rest are kept
        /// in the string but mean nothing to SQLite.
        /// </summary>
        public override string ConnectionString
        {
            get => connectionString;
            set
            {
                if (inner != null)
                {
                    throw new InvalidOperationException("The ConnectionString property cannot be changed while the connection is open.");
                }
                connectionString = value ?? string.Empty;
                var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
                dataSource = Read(builder, "Data Source", "Server", "Address", "Addr", "Network Address") ?? string.Empty;
                database = Read(builder, "Database", "Initial Catalog") ?? "master";
            }
        }

        public override string Database => database;

        public override string DataSource => dataSource;

        public override string ServerVersion => inner?.ServerVersion ?? string.Empty;

        public override ConnectionState State => inner == null ? ConnectionState.Closed : ConnectionState.Open;

        protected override DbProviderFactory DbProviderFactory => SqlClientFactory.Instance;

        internal bool IsMaster => string.Equals(database, "master", StringComparison.OrdinalIgnoreCase);

        internal SqliteConnection Inner => inner;

        internal SqliteTransaction InnerTransaction => transaction?.Inner;

        internal SqlCatalog Catalog { get; private set; }

        internal string ServerFolder => Path.Combine(DataFolder, SafeName(dataSource));

        public override void Open()
        {
            if (inner != null)
            {
                throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            }
            string sqliteConnectionString = "Data Source=:memory:";
            if (!IsMaster)
            {
                string file = DatabaseFile(database);
                if (!File.Exists(file))
                {
                    throw new SqlException($"Cannot open database \"{database}\" requested by the login. The login failed. (no file {file})", 4060);
                }
                sqliteConnectionString = new SqliteConnectionStringBuilder
                {
                    DataSource = file,
                    Mode = SqliteOpenMode.ReadWrite,
                    Pooling = false
                }.ToString();
            }
            var connection = new SqliteConnection(sqliteConnectionString);
            try
            {
                connection.Open();
                Catalog = new SqlCatalog(connection, IsMaster, ServerFolder);
            }
            catch (SqliteException e)
            {
                connection.Dispose();
                throw new SqlException(e);
            }
            inner = connection;
            OnStateChange(new StateChangeEventArgs(ConnectionState.Closed, ConnectionState.Open));
        }

        public override void Close()
        {
            if (inner == null)
            {
                return;
            }
            transaction = null;
            inner.Dispose();
            inner = null;
            Catalog = null;
            OnStateChange(new StateChangeEventArgs(ConnectionState.Open, ConnectionState.Closed));
        }

        public override void ChangeDatabase(string databaseName)
        {
            bool wasOpen = inner != null;
            Close();
            database = databaseName;
            if (wasOpen)
            {
                Open();
            }
        }

        public new SqlCommand CreateCommand() => new SqlCommand(null, this);

        protected override DbCommand CreateDbCommand() => CreateCommand();

        public new SqlTransaction BeginTransaction() => BeginTransaction(IsolationLevel.Unspecified);

        public new SqlTransaction BeginTransaction(IsolationLevel isolationLevel)
        {
            if (inner == null)
            {
                throw new InvalidOperationException("BeginTransaction requires an open and available Connection.");
            }
            if (transaction != null)
            {
                throw new InvalidOperationException("SqlConnection does not support parallel transactions.");
            }
            var level = isolationLevel == IsolationLevel.ReadUncommitted ? IsolationLevel.ReadUncommitted : IsolationLevel.Serializable;
            transaction = new SqlTransaction(this, inner.BeginTransaction(level), isolationLevel);
            return transaction;
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => BeginTransaction(isolationLevel);

        internal void EndTransaction(SqlTransaction ended)
        {
            if (transaction == ended)
            {
                transaction = null;
            }
        }

        /// <summary>
        /// CREATE DATABASE [name]: the empty file of the database, on the server this connection points at.
        /// </summary>
        internal void CreateDatabase(string name)
        {
            string file = DatabaseFile(name);
            if (File.Exists(file) || string.Equals(name, "master", StringComparison.OrdinalIgnoreCase))
            {
                throw new SqlException($"Database '{name}' already exists. Choose a different database name.", 1801);
            }
            Directory.CreateDirectory(ServerFolder);
            var builder = new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false };
            using (var connection = new SqliteConnection(builder.ToString()))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // WAL lets the program, the silo and the client read while one of them writes.
                    command.CommandText = "PRAGMA journal_mode=WAL;";
                    command.ExecuteNonQuery();
                }
            }
        }

        private string DatabaseFile(string name) => Path.Combine(ServerFolder, SafeName(name) + ".db");

        private static string SafeName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name;
        }

        private static string Read(DbConnectionStringBuilder builder, params string[] keys)
        {
            foreach (string key in keys)
            {
                if (builder.TryGetValue(key, out object value) && !string.IsNullOrWhiteSpace(value?.ToString()))
                {
                    return value.ToString().Trim();
                }
            }
            return null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }
    }

    public sealed class SqlTransaction : DbTransaction
    {
        private readonly SqlConnection connection;
        private readonly IsolationLevel isolationLevel;

        internal SqlTransaction(SqlConnection connection, SqliteTransaction inner, IsolationLevel isolationLevel)
        {
            this.connection = connection;
            this.isolationLevel = isolationLevel;
            Inner = inner;
        }

        internal SqliteTransaction Inner { get; private set; }

        public new SqlConnection Connection => Inner == null ? null : connection;

        protected override DbConnection DbConnection => Connection;

        public override IsolationLevel IsolationLevel => isolationLevel;

        public override void Commit()
        {
            Inner.Commit();
            End();
        }

        public override void Rollback()
        {
            Inner.Rollback();
            End();
        }

        private void End()
        {
            Inner.Dispose();
            Inner = null;
            connection.EndTransaction(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Inner != null)
            {
                End();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The error of SQL Server; here it carries SQLite's error, or the stand-in's own for a missing database.
    /// </summary>
    public sealed class SqlException : DbException
    {
        internal SqlException(string message, int number) : base(message)
        {
            Number = number;
        }

        internal SqlException(SqliteException inner) : base(inner.Message, inner)
        {
            Number = inner.SqliteErrorCode;
        }

        public int Number { get; }

        public override int ErrorCode => Number;
    }
}
