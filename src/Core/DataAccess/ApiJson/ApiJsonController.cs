/*
 * Turns an APIJSON script into SQL against the database and wraps the outcome with code and msg.
 * Every public entry goes through Answer, which parses the script, rejects an empty one, and turns
 * JSON, request and database errors into 400 or 500 replies. Query hands each table object to
 * SelectTable. Add, Edit and Remove each pass a statement builder to Change, which builds one
 * parameterized statement per table key, then opens a single connection and runs them in script
 * order. Table and column names pass through ApiJsonDbContext, so the SQL uses the names as the
 * database writes them.
 */
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace Core.DataAccess.ApiJson
{
    /// <summary>
    /// Takes an APIJSON request, reads or writes the tables it names and gives the answer with code and msg.
    /// </summary>
    public class ApiJsonController
    {
        /// <summary>
        /// Rows per page when a "[]" object gives no count.
        /// </summary>
        private const int DefaultCount = 10;

        private readonly SelectTable selectTable;
        private readonly ApiJsonDbContext dbContext;

        public ApiJsonController(SelectTable selectTable, ApiJsonDbContext dbContext)
        {
            this.selectTable = selectTable;
            this.dbContext = dbContext;
        }

        /// <summary>
        /// {"T":{…}} gives T's first matching row; {"[]":{"count":n,"page":p,"T":{…}}} gives a page of them.
        /// </summary>
        public JObject Query(string script)
        {
            return this.Answer(script, request =>
            {
                var result = new JObject();
                foreach (var property in request.Properties())
                {
                    if (property.Name == "[]")
                    {
                        var page = GetObject(property);
                        // Every key of "[]" other than count and page is taken as a table, and
                        // exactly one is allowed, so {"[]":{"count":5,"A":{},"B":{}}} is refused
                        // with a 400.
                        var tables = page.Properties().Where(a => a.Name != "count" && a.Name != "page").ToList();
                        if (tables.Count != 1)
                        {
                            throw new ApiJsonException("[] takes one table");
                        }
                        var table = tables[0];
                        // Page defaults to 0 and count to 10, so {"[]":{"page":1,"User":{}}} skips
                        // 10 rows and returns the next 10.
                        var rows = this.selectTable.GetPage(table.Name, GetObject(table), page.Value<int?>("page") ?? 0, page.Value<int?>("count") ?? DefaultCount);
                        // Each row is wrapped under the table's name, giving
                        // [{"User":{…}},{"User":{…}}].
                        result[property.Name] = new JArray(rows.Select(row => new JObject { [table.Name] = row }));
                    }
                    else
                    {
                        // No matching row gives an explicit JSON null, so the table's key still
                        // appears in the answer.
                        result[property.Name] = (JToken)this.selectTable.GetOne(property.Name, GetObject(property)) ?? JValue.CreateNull();
                    }
                }
                return result;
            });
        }

        /// <summary>
        /// {"T":{"col":v,…}} inserts a row into T.
        /// </summary>
        public JObject Add(string script)
        {
            return this.Change(script, (table, values, parameters) =>
            {
                // An empty object would leave the column list of the INSERT empty.
                if (values.Count == 0)
                {
                    throw new ApiJsonException($"{table}: no column to insert");
                }
                // Both sequences are lazy and are enumerated once, by the string.Join calls below,
                // so the parameters p0, p1, … are added in the same order as their columns.
                var columns = values.Properties().Select(value => this.dbContext.GetColumn(table, value.Name));
                var names = values.Properties().Select(value => "@" + AddParameter(parameters, table, value));
                // For {"User":{"name":"a","age":3}} this gives INSERT INTO [User] ([name], [age])
                // VALUES (@p0, @p1); select cast(SCOPE_IDENTITY() as int), whose scalar is the new
                // row's identity.
                return $"INSERT INTO {this.dbContext.GetTable(table)} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", names)}); "
                    + "select cast(SCOPE_IDENTITY() as int)";
            });
        }

        /// <summary>
        /// {"T":{"id":1,"col":v,…}} updates the row of T with that id.
        /// </summary>
        public JObject Edit(string script)
        {
            return this.Change(script, (table, values, parameters) =>
            {
                // The id is added first, so it becomes p0 and the SET columns follow as p1, p2,
                // and so on.
                var where = this.WhereOfId(table, values, parameters);
                // For {"User":{"id":3,"name":"a"}} this yields UPDATE [User] SET [name] = @p1
                // WHERE [id] = @p0.
                var sets = values.Properties().Where(value => !IsId(value))
                    .Select(value => $"{this.dbContext.GetColumn(table, value.Name)} = @{AddParameter(parameters, table, value)}").ToList();
                if (sets.Count == 0)
                {
                    throw new ApiJsonException($"{table}: no column to modify");
                }
                return $"UPDATE {this.dbContext.GetTable(table)} SET {string.Join(", ", sets)} WHERE {where}";
            });
        }

        /// <summary>
        /// {"T":{"id":1}} deletes the row of T with that id.
        /// </summary>
        public JObject Remove(string script)
        {
            return this.Change(script, (table, values, parameters) =>
                $"DELETE FROM {this.dbContext.GetTable(table)} WHERE {this.WhereOfId(table, values, parameters)}");
        }

        /// <summary>
        /// Builds the statement of every table first, so that a wrong name changes nothing, then runs them.
        /// </summary>
        private JObject Change(string script, Func<string, JObject, DynamicParameters, string> build)
        {
            return this.Answer(script, request =>
            {
                // ToList runs every build, so any unknown name throws before Open is reached.
                var changes = request.Properties().Select(property =>
                {
                    // Each table gets its own parameter set, so its names restart at p0.
                    var parameters = new DynamicParameters();
                    var values = GetObject(property);
                    return (table: property.Name, values, parameters, sql: build(property.Name, values, parameters));
                }).ToList();

                var result = new JObject();
                using (var connection = this.dbContext.Open())
                {
                    foreach (var change in changes)
                    {
                        // Only Add's builder produces SQL starting with INSERT, while Edit and
                        // Remove produce UPDATE and DELETE.
                        var isInsert = change.sql.StartsWith("INSERT");
                        // For an insert, id is the new identity and count is reported as 1. For an
                        // update or delete, id echoes the request's id and count is the number of
                        // rows affected.
                        result[change.table] = new JObject
                        {
                            ["code"] = 200,
                            ["msg"] = "success",
                            ["id"] = isInsert ? connection.ExecuteScalar<int?>(change.sql, change.parameters) : change.values.Properties().First(IsId).Value,
                            ["count"] = isInsert ? 1 : connection.Execute(change.sql, change.parameters)
                        };
                    }
                }
                return result;
            });
        }

        private string WhereOfId(string table, JObject values, DynamicParameters parameters)
        {
            var id = values.Properties().FirstOrDefault(IsId);
            // {"id":null} is refused like a missing id, so no row is ever matched by id = NULL.
            if (id == null || id.Value.Type == JTokenType.Null)
            {
                throw new ApiJsonException($"{table}: id is missing");
            }
            return $"{this.dbContext.GetColumn(table, id.Name)} = @{AddParameter(parameters, table, id)}";
        }

        private static string AddParameter(DynamicParameters parameters, string table, JProperty value)
        {
            // Names follow the count already added, so the third value becomes p2.
            var name = "p" + parameters.ParameterNames.Count();
            parameters.Add(name, ApiJsonDbContext.GetValue(table, value.Name, value.Value));
            return name;
        }

        private JObject Answer(string script, Func<JObject, JObject> work)
        {
            try
            {
                // DateParseHandling.None keeps date-like strings as strings, so they reach SQL as
                // the text the client sent. An empty script deserializes to null.
                var request = JsonConvert.DeserializeObject<JObject>(script ?? "", new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                if (request == null || request.Count == 0)
                {
                    throw new ApiJsonException("malformed script: it must be an object naming at least one table");
                }
                // code and msg are written after the work, so they sit beside the table keys in
                // the same object.
                var result = work(request);
                result["code"] = 200;
                result["msg"] = "success";
                return result;
            }
            catch (JsonException ex)
            {
                return new JObject { ["code"] = 400, ["msg"] = "malformed script: " + ex.Message };
            }
            catch (ApiJsonException ex)
            {
                return new JObject { ["code"] = 400, ["msg"] = ex.Message };
            }
            catch (DbException ex)
            {
                return new JObject { ["code"] = 500, ["msg"] = ex.Message };
            }
        }

        private static JObject GetObject(JProperty property)
        {
            // A table given as a non-object, such as {"User":5}, is refused with a 400.
            if (property.Value is JObject result)
            {
                return result;
            }
            throw new ApiJsonException($"malformed script: {property.Name} must be an object");
        }

        private static bool IsId(JProperty property)
        {
            // "id", "ID" and "Id" all count as the key column.
            return string.Equals(property.Name, "id", StringComparison.OrdinalIgnoreCase);
        }
    }
}
