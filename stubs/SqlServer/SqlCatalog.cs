// Part of the SQL Server stand-in (System.Data.SqlClient): SQL Server's catalog, made from SQLite's own table info for
// the connection that reads it. sysobjects, syscolumns, systypes and syscomments are temp tables, sys.objects and
// sys.schemas (one schema, dbo) live in an in-memory database attached as sys, and COLUMNPROPERTY(id, column,
// 'IsIdentity' | 'AllowsNull') is a function. On master, sys.databases lists the server's database files.
// They are filled again before each command that names them, so they show the tables as they are at that moment.
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Data.SqlClient
{
    internal sealed class SqlCatalog
    {
        private static readonly Regex Used = new Regex(@"\b(?:sysobjects|syscolumns|systypes|syscomments|sys\s*\.\s*(?:objects|schemas|databases)|columnproperty)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex WithoutRowid = new Regex(@"\bWITHOUT\s+ROWID\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private readonly SqliteConnection connection;
        private readonly bool isMaster;
        private readonly string serverFolder;
        private readonly Dictionary<string, (bool Identity, bool Nullable)> columns = new Dictionary<string, (bool, bool)>(StringComparer.OrdinalIgnoreCase);
        private bool attached;

        public SqlCatalog(SqliteConnection connection, bool isMaster, string serverFolder)
        {
            this.connection = connection;
            this.isMaster = isMaster;
            this.serverFolder = serverFolder;
            connection.CreateFunction<long?, string, string, int?>("COLUMNPROPERTY", ColumnProperty);
        }

        public void RefreshIfUsed(string sql, SqliteTransaction transaction)
        {
            if (!Used.IsMatch(sql))
            {
                return;
            }
            // ATTACH outlives a rolled back transaction, the tables in it and the temp tables do not.
            if (!attached)
            {
                Execute(transaction, "ATTACH DATABASE ':memory:' AS sys;");
                attached = true;
            }
            Execute(transaction, isMaster
                ? "CREATE TABLE IF NOT EXISTS sys.databases (name TEXT, database_id INTEGER);"
                : @"CREATE TEMP TABLE IF NOT EXISTS sysobjects (id INTEGER, name TEXT, xtype TEXT, type TEXT, uid INTEGER, parent_obj INTEGER);
                    CREATE TEMP TABLE IF NOT EXISTS syscolumns (id INTEGER, name TEXT, colid INTEGER, colorder INTEGER, xtype INTEGER, xusertype INTEGER, isnullable INTEGER, cdefault INTEGER);
                    CREATE TEMP TABLE IF NOT EXISTS systypes (name TEXT, xtype INTEGER, xusertype INTEGER);
                    CREATE TEMP TABLE IF NOT EXISTS syscomments (id INTEGER, colid INTEGER, text TEXT);
                    CREATE TABLE IF NOT EXISTS sys.objects (object_id INTEGER, schema_id INTEGER, name TEXT, type TEXT, parent_object_id INTEGER);
                    CREATE TABLE IF NOT EXISTS sys.schemas (schema_id INTEGER, name TEXT);");
            if (isMaster)
            {
                FillDatabases(transaction);
            }
            else
            {
                FillObjects(transaction);
            }
        }

        private void FillDatabases(SqliteTransaction transaction)
        {
            Execute(transaction, "DELETE FROM sys.databases;");
            Execute(transaction, "INSERT INTO sys.databases VALUES ('master', 1);");
            if (!Directory.Exists(serverFolder))
            {
                return;
            }
            var files = new List<string>(Directory.GetFiles(serverFolder, "*.db"));
            files.Sort(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < files.Count; i++)
            {
                Execute(transaction, "INSERT INTO sys.databases VALUES (@p0, @p1);", Path.GetFileNameWithoutExtension(files[i]), i + 5);
            }
        }

        private void FillObjects(SqliteTransaction transaction)
        {
            Execute(transaction, "DELETE FROM temp.sysobjects; DELETE FROM temp.syscolumns; DELETE FROM temp.systypes; DELETE FROM temp.syscomments; DELETE FROM sys.objects; DELETE FROM sys.schemas;");
            Execute(transaction, "INSERT INTO sys.schemas VALUES (1, 'dbo');");
            columns.Clear();

            // Tables and views of the database itself, SQLite's own (sqlite_sequence, ...) left out; the id of each is
            // its row in sqlite_master, so it stays the same while the table does.
            var objects = new List<(long Id, string Name, string Type, string Sql)>();
            long nextId = 1;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT rowid, name, type, sql FROM main.sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite%' ORDER BY rowid;";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        objects.Add((reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.IsDBNull(3) ? string.Empty : reader.GetString(3)));
                        nextId = Math.Max(nextId, reader.GetInt64(0) + 1);
                    }
                }
            }

            var types = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var known in SqlTypes.Known)
            {
                types[known.Key] = known.Value.Id;
            }
            int nextTypeId = 300;
            foreach (var table in objects)
            {
                string xtype = table.Type == "view" ? "V" : "U";
                Execute(transaction, "INSERT INTO temp.sysobjects VALUES (@p0, @p1, @p2, @p2, 1, 0); INSERT INTO sys.objects VALUES (@p0, 1, @p1, @p2, 0);", table.Id, table.Name, xtype);

                var tableColumns = new List<(long Cid, string Name, string Type, bool NotNull, string Default, long Pk)>();
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "SELECT cid, name, type, \"notnull\", dflt_value, pk FROM pragma_table_info(@p0);";
                    command.Parameters.AddWithValue("@p0", table.Name);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            tableColumns.Add((reader.GetInt64(0), reader.GetString(1), reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                                reader.GetInt64(3) != 0, reader.IsDBNull(4) ? null : reader.GetString(4), reader.GetInt64(5)));
                        }
                    }
                }

                // SQLite's rowid alias, what an IDENTITY column became: the only key column, of type INTEGER.
                int keyCount = tableColumns.FindAll(c => c.Pk > 0).Count;
                bool hasRowid = table.Type == "table" && !WithoutRowid.IsMatch(table.Sql);
                foreach (var column in tableColumns)
                {
                    bool identity = hasRowid && keyCount == 1 && column.Pk == 1 && string.Equals(column.Type.Trim(), "INTEGER", StringComparison.OrdinalIgnoreCase);
                    columns[table.Id + ":" + column.Name] = (identity, !column.NotNull);

                    string typeName = SqlTypes.Name(column.Type);
                    if (!types.TryGetValue(typeName, out int typeId))
                    {
                        typeId = nextTypeId++;
                        types[typeName] = typeId;
                    }
                    long defaultId = 0;
                    if (column.Default != null)
                    {
                        defaultId = nextId++;
                        Execute(transaction, "INSERT INTO temp.sysobjects VALUES (@p0, @p1, 'D', 'D', 1, @p2); INSERT INTO sys.objects VALUES (@p0, 1, @p1, 'D', @p2); INSERT INTO temp.syscomments VALUES (@p0, 1, @p3);",
                            defaultId, $"DF_{table.Name}_{column.Name}", table.Id, "(" + column.Default + ")");
                    }
                    Execute(transaction, "INSERT INTO temp.syscolumns VALUES (@p0, @p1, @p2, @p2, @p3, @p3, @p4, @p5);",
                        table.Id, column.Name, column.Cid + 1, typeId, column.NotNull ? 0 : 1, defaultId);
                }
            }
            foreach (var type in types)
            {
                Execute(transaction, "INSERT INTO temp.systypes VALUES (@p0, @p1, @p1);", type.Key, type.Value);
            }
        }

        private int? ColumnProperty(long? id, string column, string property)
        {
            if (id == null || column == null || !columns.TryGetValue(id + ":" + column, out var found))
            {
                return null;
            }
            switch (property?.ToLowerInvariant())
            {
                case "isidentity":
                    return found.Identity ? 1 : 0;
                case "allowsnull":
                    return found.Nullable ? 1 : 0;
                default:
                    return null;
            }
        }

        private void Execute(SqliteTransaction transaction, string sql, params object[] values)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                command.ExecuteNonQuery();
            }
        }
    }
}
