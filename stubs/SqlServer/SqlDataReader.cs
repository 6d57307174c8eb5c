// Stand-in for SQL Server's SqlDataReader (System.Data.SqlClient): reads Microsoft.Data.Sqlite's reader and gives each
// column the .NET type SQL Server would give its declared type (INT as int, BIT as bool, DATETIME as DateTime, ...).
using Microsoft.Data.Sqlite;
using System.Collections;
using System.Data.Common;
using System.IO;

namespace System.Data.SqlClient
{
    public class SqlDataReader : DbDataReader
    {
        private readonly SqliteDataReader inner;
        private readonly SqliteCommand command;
        private readonly SqlConnection connectionToClose;
        private bool finished;
        private bool closed;

        internal SqlDataReader(SqliteDataReader inner, SqliteCommand command, SqlConnection connectionToClose)
        {
            this.inner = inner;
            this.command = command;
            this.connectionToClose = connectionToClose;
        }

        public override int Depth => 0;

        public override int FieldCount => finished ? 0 : inner.FieldCount;

        public override bool HasRows => !finished && inner.HasRows;

        public override bool IsClosed => closed;

        public override int RecordsAffected => inner.RecordsAffected;

        public override object this[int ordinal] => GetValue(ordinal);

        public override object this[string name] => GetValue(GetOrdinal(name));

        public override bool Read()
        {
            if (finished)
            {
                return false;
            }
            try
            {
                return inner.Read();
            }
            catch (SqliteException e)
            {
                throw new SqlException(e);
            }
        }

        public override bool NextResult()
        {
            if (finished)
            {
                return false;
            }
            try
            {
                finished = !inner.NextResult();
            }
            catch (SqliteException e)
            {
                finished = true;
                throw new SqlException(e);
            }
            return !finished;
        }

        /// <summary>
        /// As with SQL Server, the statements after the results read so far still run before the reader closes.
        /// </summary>
        public override void Close()
        {
            if (closed)
            {
                return;
            }
            closed = true;
            try
            {
                while (!finished && inner.NextResult())
                {
                }
            }
            catch (SqliteException e)
            {
                throw new SqlException(e);
            }
            finally
            {
                finished = true;
                inner.Dispose();
                command.Dispose();
                connectionToClose?.Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }

        public override string GetName(int ordinal) => inner.GetName(ordinal);

        public override int GetOrdinal(string name)
        {
            try
            {
                return inner.GetOrdinal(name);
            }
            catch (ArgumentOutOfRangeException)
            {
                // SqlClient's error for an unknown column, the one callers such as Orleans catch.
                throw new IndexOutOfRangeException(name);
            }
        }

        public override string GetDataTypeName(int ordinal)
        {
            string declared = inner.GetDataTypeName(ordinal);
            return SqlTypes.ClrType(declared) == null ? declared : SqlTypes.Name(declared);
        }

        public override Type GetFieldType(int ordinal) => SqlTypes.ClrType(inner.GetDataTypeName(ordinal)) ?? inner.GetFieldType(ordinal);

        public override object GetValue(int ordinal)
        {
            if (inner.IsDBNull(ordinal))
            {
                return DBNull.Value;
            }
            Type type = SqlTypes.ClrType(inner.GetDataTypeName(ordinal));
            try
            {
                if (type == typeof(int)) return inner.GetInt32(ordinal);
                if (type == typeof(long)) return inner.GetInt64(ordinal);
                if (type == typeof(short)) return inner.GetInt16(ordinal);
                if (type == typeof(byte)) return inner.GetByte(ordinal);
                if (type == typeof(bool)) return inner.GetBoolean(ordinal);
                if (type == typeof(decimal)) return inner.GetDecimal(ordinal);
                if (type == typeof(double)) return inner.GetDouble(ordinal);
                if (type == typeof(float)) return inner.GetFloat(ordinal);
                if (type == typeof(DateTime)) return inner.GetDateTime(ordinal);
                if (type == typeof(DateTimeOffset)) return inner.GetDateTimeOffset(ordinal);
                if (type == typeof(TimeSpan)) return inner.GetTimeSpan(ordinal);
                if (type == typeof(Guid)) return inner.GetGuid(ordinal);
                if (type == typeof(string)) return inner.GetString(ordinal);
                if (type == typeof(byte[])) return inner.GetFieldValue<byte[]>(ordinal);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
            {
                // A value SQLite kept that the declared type cannot hold: handed on as SQLite has it.
            }
            return inner.GetValue(ordinal);
        }

        public override int GetValues(object[] values)
        {
            int count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++)
            {
                values[i] = GetValue(i);
            }
            return count;
        }

        public override T GetFieldValue<T>(int ordinal)
        {
            object value = GetValue(ordinal);
            return value is T typed ? typed : inner.GetFieldValue<T>(ordinal);
        }

        public override bool IsDBNull(int ordinal) => inner.IsDBNull(ordinal);

        public override bool GetBoolean(int ordinal) => inner.GetBoolean(ordinal);

        public override byte GetByte(int ordinal) => inner.GetByte(ordinal);

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);

        public override char GetChar(int ordinal) => inner.GetChar(ordinal);

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);

        public override DateTime GetDateTime(int ordinal) => inner.GetDateTime(ordinal);

        public override decimal GetDecimal(int ordinal) => inner.GetDecimal(ordinal);

        public override double GetDouble(int ordinal) => inner.GetDouble(ordinal);

        public override float GetFloat(int ordinal) => inner.GetFloat(ordinal);

        public override Guid GetGuid(int ordinal) => inner.GetGuid(ordinal);

        public override short GetInt16(int ordinal) => inner.GetInt16(ordinal);

        public override int GetInt32(int ordinal) => inner.GetInt32(ordinal);

        public override long GetInt64(int ordinal) => inner.GetInt64(ordinal);

        public override string GetString(int ordinal) => inner.GetString(ordinal);

        public override Stream GetStream(int ordinal) => inner.GetStream(ordinal);

        public override IEnumerator GetEnumerator() => new DbEnumerator(this);

        /// <summary>
        /// SQLite's schema of the result with the types above; as SqlClient without KeyInfo, no column is a key or unique
        /// and any may be null (DataTable.Load builds its constraints from this).
        /// </summary>
        public override DataTable GetSchemaTable()
        {
            if (finished)
            {
                return null;
            }
            DataTable schema = inner.GetSchemaTable();
            foreach (DataRow row in schema.Rows)
            {
                int ordinal = Convert.ToInt32(row[SchemaTableColumn.ColumnOrdinal]);
                row[SchemaTableColumn.DataType] = GetFieldType(ordinal);
                row[SchemaTableColumn.AllowDBNull] = true;
                row[SchemaTableColumn.IsKey] = false;
                row[SchemaTableColumn.IsUnique] = false;
            }
            return schema;
        }
    }
}
