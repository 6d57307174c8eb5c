// Part of the stand-in for the Orleans cluster this gateway fronts (a separate server program):
// makes sure the database of ConnectionStrings:MSSQL exists, with the program's and the clustering's tables.
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace Silo
{
    public static class Database
    {
        private static readonly string[] databaseKeys = { "database", "initial catalog" };

        /// <summary>
        /// Opens the database; where it does not exist, creates it from master and runs each *.sql beside the program on it.
        /// </summary>
        public static void Prepare(string connectionString)
        {
            try
            {
                using var connection = new SqlConnection(connectionString);
                connection.Open();
                return;
            }
            catch (Exception e)
            {
                Console.WriteLine($"Database not opened ({e.Message}); creating it.");
            }

            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            var key = databaseKeys.FirstOrDefault(k => builder.ContainsKey(k))
                ?? throw new InvalidOperationException("ConnectionStrings:MSSQL names no database");
            var database = builder[key].ToString();
            builder[key] = "master";

            using (var master = new SqlConnection(builder.ConnectionString))
            {
                master.Open();
                Execute(master, $"CREATE DATABASE [{database}]");
            }

            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                foreach (var script in Directory.GetFiles(AppContext.BaseDirectory, "*.sql").OrderBy(f => f, StringComparer.Ordinal))
                {
                    Execute(connection, File.ReadAllText(script));
                    Console.WriteLine($"Database {database}: ran {Path.GetFileName(script)}");
                }
            }
        }

        private static void Execute(IDbConnection connection, string sql)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
    }
}
