/*
 * Builds and runs the SELECT for one APIJSON table object. GetOne and GetPage both call Select
 * with a row offset and a row limit. Select collects filter parameters through BuildSql, adds skip
 * and take, and turns each Dapper row into a JObject. Keys beginning with @ pick columns or
 * ordering, and any other key is an equality filter on a column checked against ApiJsonDbContext.
 */
using Dapper;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace Core.DataAccess.ApiJson
{
    /// <summary>
    /// The query side of APIJSON: the first row of a table, or a page of its rows.
    /// </summary>
    public class SelectTable
    {
        private readonly ApiJsonDbContext dbContext;

        public SelectTable(ApiJsonDbContext dbContext)
        {
            this.dbContext = dbContext;
        }

        /// <summary>
        /// The first row matching the table object, or null when there is none.
        /// </summary>
        public JObject GetOne(string table, JObject request)
        {
            // An offset of 0 and a limit of 1 give the first row in the requested order.
            return this.Select(table, request, 0, 1).FirstOrDefault();
        }

        /// <summary>
        /// The rows of page <paramref name="page"/> (0-based) of <paramref name="count"/> rows.
        /// </summary>
        public List<JObject> GetPage(string table, JObject request, int page, int count)
        {
            // The cast makes the product 64-bit, so a large page such as 300000000 with count 10
            // does not overflow int. Page 2 with count 10 skips 20 rows.
            return this.Select(table, request, (long)page * count, count);
        }

        private List<JObject> Select(string table, JObject request, long skip, int take)
        {
            var parameters = new DynamicParameters();
            var sql = this.BuildSql(table, request, parameters);
            // skip and take are added after BuildSql, so they never collide with its p0, p1, …
            // names.
            parameters.Add("skip", skip);
            parameters.Add("take", take);

            using (var connection = this.dbContext.Open())
            {
                // ToList materializes the rows before the using block disposes the connection.
                return connection.Query(sql, parameters)
                    .Select(row => ToJObject((IDictionary<string, object>)row))
                    .ToList();
            }
        }

        private string BuildSql(string table, JObject request, DynamicParameters parameters)
        {
            var columns = "*";
            // SQL Server's OFFSET … FETCH needs an ORDER BY, and ordering by (SELECT NULL)
            // satisfies that without choosing any column.
            var order = "(SELECT NULL)";
            var where = new List<string>();
            foreach (var property in request.Properties())
            {
                if (property.Name == "@column")
                {
                    // "@column":"id, name" selects [id], [name] instead of *.
                    columns = string.Join(", ", this.SplitNames(property).Select(name => this.dbContext.GetColumn(table, name)));
                }
                else if (property.Name == "@order")
                {
                    order = string.Join(", ", this.SplitNames(property).Select(name => this.GetOrder(table, name)));
                }
                else if (property.Name.StartsWith("@"))
                {
                    throw new ApiJsonException($"unknown key: {table}.{property.Name}");
                }
                else
                {
                    var column = this.dbContext.GetColumn(table, property.Name);
                    var value = ApiJsonDbContext.GetValue(table, property.Name, property.Value);
                    // A null value becomes IS NULL, because = NULL matches no row.
                    if (value == null)
                    {
                        where.Add($"{column} IS NULL");
                    }
                    else
                    {
                        // The name uses the count of all conditions, IS NULL ones included, so
                        // {"a":null,"b":3} yields [a] IS NULL AND [b] = @p1.
                        var name = "p" + where.Count;
                        parameters.Add(name, value);
                        where.Add($"{column} = @{name}");
                    }
                }
            }

            var sql = $"SELECT {columns} FROM {this.dbContext.GetTable(table)}";
            if (where.Count > 0)
            {
                sql += " WHERE " + string.Join(" AND ", where);
            }
            return sql + $" ORDER BY {order} OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY";
        }

        /// <summary>
        /// "col-" orders descending, "col+" or "col" ascending.
        /// </summary>
        private string GetOrder(string table, string name)
        {
            // "age-" gives [age] DESC, and "age+" or "age" gives [age] ASC.
            var column = this.dbContext.GetColumn(table, name.TrimEnd('-', '+').Trim());
            return column + (name.EndsWith("-") ? " DESC" : " ASC");
        }

        private IEnumerable<string> SplitNames(JProperty property)
        {
            // Each name is trimmed, so "id , name" splits into "id" and "name".
            return ((string)property.Value).Split(',').Select(name => name.Trim());
        }

        private static JObject ToJObject(IDictionary<string, object> row)
        {
            var result = new JObject();
            foreach (var cell in row)
            {
                // Null cells become JSON null, and other values are converted through
                // JToken.FromObject.
                result[cell.Key] = cell.Value == null ? JValue.CreateNull() : JToken.FromObject(cell.Value);
            }
            return result;
        }
    }
}
