// Stand-in for the CRUD extensions package on IDbConnection (GetList, Insert, Update, Delete), which is not served.
// They hand on to Dapper's Query and Execute: the table is [class name], the key is the property id.
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Dapper
{
    public static class CrudExtensions
    {
        // select * from [T] followed by the conditions as they are, such as "where [host] = @host".
        public static IEnumerable<T> GetList<T>(this IDbConnection connection, string conditions, object param)
        {
            return connection.Query<T>($"select * from [{typeof(T).Name}] {conditions}", param);
        }

        // Inserts every property but id; returns the id the database gave the new row.
        public static int? Insert<T>(this IDbConnection connection, T entity)
        {
            List<string> columns = Columns<T>();
            string names = string.Join(", ", columns.Select(c => $"[{c}]"));
            string values = string.Join(", ", columns.Select(c => "@" + c));
            return connection.ExecuteScalar<int?>($"insert into [{typeof(T).Name}] ({names}) values ({values}); select cast(SCOPE_IDENTITY() as int)", entity);
        }

        public static int Update<T>(this IDbConnection connection, T entity)
        {
            string sets = string.Join(", ", Columns<T>().Select(c => $"[{c}] = @{c}"));
            return connection.Execute($"update [{typeof(T).Name}] set {sets} where [id] = @id", entity);
        }

        public static int Delete<T>(this IDbConnection connection, T entity)
        {
            return connection.Execute($"delete from [{typeof(T).Name}] where [id] = @id", entity);
        }

        // T's properties but id.
        private static List<string> Columns<T>()
        {
            return typeof(T).GetProperties().Select(p => p.Name).Where(name => name != "id").ToList();
        }
    }
}
