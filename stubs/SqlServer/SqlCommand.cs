// Stand-in for SQL Server's SqlCommand, SqlParameter and SqlParameterCollection (System.Data.SqlClient): the text is
// rewritten from the few T-SQL forms SQLite lacks (TSqlRewriter) and run by Microsoft.Data.Sqlite on the connection's
// SQLite database. CREATE DATABASE [name] creates the database's file instead.
using Microsoft.Data.Sqlite;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace System.Data.SqlClient
{
    public sealed class SqlCommand : DbCommand
    {
        private readonly SqlParameterCollection parameters = new SqlParameterCollection();
        private string commandText = string.Empty;
        private SqliteCommand running;

        public SqlCommand()
        {
        }

        public SqlCommand(string cmdText) : this(cmdText, null)
        {
        }

        public SqlCommand(string cmdText, SqlConnection connection) : this(cmdText, connection, null)
        {
        }

        public SqlCommand(string cmdText, SqlConnection connection, SqlTransaction transaction)
        {
            CommandText = cmdText;
            Connection = connection;
            Transaction = transaction;
        }

        public override string CommandText
        {
            get => commandText;
            set => commandText = value ?? string.Empty;
        }

        public override int CommandTimeout { get; set; } = 30;

        public override CommandType CommandType { get; set; } = CommandType.Text;

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        public new SqlConnection Connection { get; set; }

        public new SqlParameterCollection Parameters => parameters;

        public new SqlTransaction Transaction { get; set; }

        protected override DbConnection DbConnection
        {
            get => Connection;
            set => Connection = (SqlConnection)value;
        }

        protected override DbParameterCollection DbParameterCollection => parameters;

        protected override DbTransaction DbTransaction
        {
            get => Transaction;
            set => Transaction = (SqlTransaction)value;
        }

        public override void Cancel()
        {
            running?.Cancel();
        }

        public override void Prepare()
        {
        }

        public new SqlParameter CreateParameter() => new SqlParameter();

        protected override DbParameter CreateDbParameter() => CreateParameter();

        public new SqlDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);

        public new SqlDataReader ExecuteReader(CommandBehavior behavior)
        {
            SqliteCommand command = null;
            try
            {
                command = CreateInnerCommand();
                running = command;
                var reader = command.ExecuteReader(behavior & ~CommandBehavior.CloseConnection);
                return new SqlDataReader(reader, command, (behavior & CommandBehavior.CloseConnection) != 0 ? Connection : null);
            }
            catch (SqliteException e)
            {
                command?.Dispose();
                throw new SqlException(e);
            }
            finally
            {
                running = null;
            }
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => ExecuteReader(behavior);

        /// <summary>
        /// Orleans takes System.Data.SqlClient for a truly asynchronous provider and awaits it on its own threads,
        /// so SQLite's blocking work (a busy wait on a locked file included) goes to the thread pool.
        /// </summary>
        protected override Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
        {
            return Task.Run<DbDataReader>(() => ExecuteReader(behavior), cancellationToken);
        }

        public override int ExecuteNonQuery()
        {
            using (var reader = ExecuteReader())
            {
                while (reader.NextResult())
                {
                }
                return reader.RecordsAffected;
            }
        }

        public override Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
        {
            return Task.Run(ExecuteNonQuery, cancellationToken);
        }

        public override object ExecuteScalar()
        {
            using (var reader = ExecuteReader())
            {
                return reader.Read() ? reader.GetValue(0) : null;
            }
        }

        public override Task<object> ExecuteScalarAsync(CancellationToken cancellationToken)
        {
            return Task.Run(ExecuteScalar, cancellationToken);
        }

        private SqliteCommand CreateInnerCommand()
        {
            if (Connection == null || Connection.State != ConnectionState.Open)
            {
                throw new InvalidOperationException("ExecuteReader requires an open and available Connection.");
            }
            if (CommandType != CommandType.Text)
            {
                throw new NotSupportedException("The SQL Server stand-in runs only CommandType.Text.");
            }
            string sql;
            if (TSqlRewriter.IsCreateDatabase(commandText, out string databaseName))
            {
                Connection.CreateDatabase(databaseName);
                sql = "/* CREATE DATABASE: file created */";
            }
            else
            {
                sql = TSqlRewriter.Rewrite(commandText);
                Connection.Catalog.RefreshIfUsed(sql, Connection.InnerTransaction);
            }
            var command = Connection.Inner.CreateCommand();
            command.CommandText = sql;
            command.CommandTimeout = CommandTimeout;
            command.Transaction = Connection.InnerTransaction;
            foreach (SqlParameter parameter in parameters)
            {
                command.Parameters.Add(parameter.ToSqlite());
            }
            return command;
        }
    }

    public sealed class SqlParameter : DbParameter
    {
        private string parameterName = string.Empty;
        private string sourceColumn = string.Empty;

        public SqlParameter()
        {
        }

        public SqlParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public override DbType DbType { get; set; } = DbType.String;

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        public override bool IsNullable { get; set; }

        public override string ParameterName
        {
            get => parameterName;
            set => parameterName = value ?? string.Empty;
        }

        public override int Size { get; set; }

        public override string SourceColumn
        {
            get => sourceColumn;
            set => sourceColumn = value ?? string.Empty;
        }

        public override bool SourceColumnNullMapping { get; set; }

        public override object Value { get; set; }

        public override void ResetDbType()
        {
            DbType = DbType.String;
        }

        internal static string Key(string name) => (name ?? string.Empty).TrimStart('@');

        /// <summary>
        /// The same value under the name @name; a Guid goes as text, as SQL Server shows a uniqueidentifier.
        /// </summary>
        internal SqliteParameter ToSqlite()
        {
            object value = Value ?? DBNull.Value;
            var parameter = new SqliteParameter("@" + Key(parameterName), value);
            if (value is Guid)
            {
                parameter.SqliteType = SqliteType.Text;
            }
            return parameter;
        }
    }

    public sealed class SqlParameterCollection : DbParameterCollection
    {
        private readonly List<SqlParameter> items = new List<SqlParameter>();

        public override int Count => items.Count;

        public override object SyncRoot => ((ICollection)items).SyncRoot;

        public new SqlParameter this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public new SqlParameter this[string parameterName]
        {
            get => (SqlParameter)GetParameter(parameterName);
            set => SetParameter(parameterName, value);
        }

        public SqlParameter Add(SqlParameter value)
        {
            items.Add(value);
            return value;
        }

        public SqlParameter AddWithValue(string parameterName, object value) => Add(new SqlParameter(parameterName, value));

        public override int Add(object value)
        {
            items.Add((SqlParameter)value);
            return items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object value in values)
            {
                Add(value);
            }
        }

        public override void Clear() => items.Clear();

        public override bool Contains(object value) => items.Contains(value as SqlParameter);

        public override bool Contains(string value) => IndexOf(value) >= 0;

        public override void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);

        public override IEnumerator GetEnumerator() => items.GetEnumerator();

        public override int IndexOf(object value) => items.IndexOf(value as SqlParameter);

        public override int IndexOf(string parameterName)
        {
            string key = SqlParameter.Key(parameterName);
            return items.FindIndex(p => string.Equals(SqlParameter.Key(p.ParameterName), key, StringComparison.OrdinalIgnoreCase));
        }

        public override void Insert(int index, object value) => items.Insert(index, (SqlParameter)value);

        public override void Remove(object value) => items.Remove(value as SqlParameter);

        public override void RemoveAt(int index) => items.RemoveAt(index);

        public override void RemoveAt(string parameterName) => RemoveAt(IndexOfOrThrow(parameterName));

        protected override DbParameter GetParameter(int index) => items[index];

        protected override DbParameter GetParameter(string parameterName) => items[IndexOfOrThrow(parameterName)];

        protected override void SetParameter(int index, DbParameter value) => items[index] = (SqlParameter)value;

        protected override void SetParameter(string parameterName, DbParameter value) => items[IndexOfOrThrow(parameterName)] = (SqlParameter)value;

        private int IndexOfOrThrow(string parameterName)
        {
            int index = IndexOf(parameterName);
            if (index < 0)
            {
                throw new IndexOutOfRangeException($"An SqlParameter with ParameterName '{parameterName}' is not contained by this SqlParameterCollection.");
            }
            return index;
        }
    }
}
