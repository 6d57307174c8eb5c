using Dapper;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Core.DataAccess.ApiJson
{
    /// <summary>
    /// One SQL Server database for APIJSON: opens connections and knows its tables and columns.
    /// </summary>
    public class ApiJsonDbContext
    {
        private const string SqlOfColumns =
            "select o.name tableName, c.name columnName from syscolumns c inner join sysobjects o on c.id = o.id " +
            "where o.xtype = 'U' order by o.name, c.colorder";

        private readonly string connectionString;
        private Dictionary<string, string> tables;
        private Dictionary<string, Dictionary<string, string>> columns;

        public ApiJsonDbContext(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// An open connection to the database; the caller disposes it.
        /// </summary>
        public SqlConnection Open()
        {
            if (string.IsNullOrWhiteSpace(this.connectionString))
            {
                throw new ApiJsonException("no connection string for this database");
            }
            var connection = new SqlConnection(this.connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// The table's name as the database writes it, bracketed for SQL.
        /// </summary>
        public string GetTable(string name)
        {
            this.Load();
            if (!this.tables.TryGetValue(name, out var table))
            {
                throw new ApiJsonException($"unknown table: {name}");
            }
            return Bracket(table);
        }

        /// <summary>
        /// The column's name as the database writes it, bracketed for SQL.
        /// </summary>
        public string GetColumn(string table, string name)
        {
            this.GetTable(table);
            if (!this.columns[table].TryGetValue(name, out var column))
            {
                throw new ApiJsonException($"unknown column: {table}.{name}");
            }
            return Bracket(column);
        }

        /// <summary>
        /// The value of a JSON token for a SQL parameter; only plain values are taken.
        /// </summary>
        public static object GetValue(string table, string column, JToken token)
        {
            if (token is JValue value)
            {
                return value.Value;
            }
            throw new ApiJsonException($"value of {table}.{column} must be a string, number, boolean or null");
        }

        private void Load()
        {
            if (this.tables != null)
            {
                return;
            }
            var tables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var columns = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            using (var connection = this.Open())
            {
                foreach (var row in connection.Query(SqlOfColumns))
                {
                    string tableName = row.tableName;
                    string columnName = row.columnName;
                    if (!tables.ContainsKey(tableName))
                    {
                        tables.Add(tableName, tableName);
                        columns.Add(tableName, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                    }
                    columns[tableName][columnName] = columnName;
                }
            }
            this.tables = tables;
            this.columns = columns;
        }

        private static string Bracket(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }
    }
}
