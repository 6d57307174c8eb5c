// Stand-in for the CRUD extensions on IDbConnection that the program calls in namespace Dapper (GetList, Insert, Update,
// Delete); their package is not served. They hand on to Dapper's Query and Execute, in SQL Server's form: the table is
// [class name], the key is the property id.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Dapper
{
    public static class CrudExtensions
    {
        private const string Key = "id";

        /// <summary>
        /// select * from [T] followed by the conditions as they are (for example "where [host] = @host"), with param's
        /// properties as the parameters.
        /// </summary>
        public static IEnumerable<T> GetList<T>(this IDbConnection connection, string conditions = null, object param = null, IDbTransaction transaction = null, int? commandTimeout = null)
        {
            return connection.Query<T>($"select * from {Table<T>()} {conditions}", param, transaction, commandTimeout: commandTimeout);
        }

        /// <summary>
        /// Inserts every property but id and returns the id the database gave the new row.
        /// </summary>
        public static int? Insert<T>(this IDbConnection connection, T entity, IDbTransaction transaction = null, int? commandTimeout = null)
        {
            var names = Columns<T>().Select(p => p.Name).ToList();
            string sql = $"insert into {Table<T>()} ({string.Join(", ", names.Select(n => $"[{n}]"))}) values ({string.Join(", ", names.Select(n => "@" + n))}); select cast(SCOPE_IDENTITY() as int)";
            return connection.ExecuteScalar<int?>(sql, entity, transaction, commandTimeout);
        }

        /// <summary>
        /// Sets every property but id on the row whose id is the entity's; returns the rows changed.
        /// </summary>
        public static int Update<T>(this IDbConnection connection, T entity, IDbTransaction transaction = null, int? commandTimeout = null)
        {
            string sets = string.Join(", ", Columns<T>().Select(p => $"[{p.Name}] = @{p.Name}"));
            return connection.Execute($"update {Table<T>()} set {sets} where [{Key}] = @{KeyProperty<T>().Name}", entity, transaction, commandTimeout);
        }

        /// <summary>
        /// Deletes the row whose id is the entity's; returns the rows deleted.
        /// </summary>
        public static int Delete<T>(this IDbConnection connection, T entity, IDbTransaction transaction = null, int? commandTimeout = null)
        {
            return connection.Execute($"delete from {Table<T>()} where [{Key}] = @{KeyProperty<T>().Name}", entity, transaction, commandTimeout);
        }

        private static string Table<T>() => $"[{typeof(T).Name}]";

        private static IEnumerable<PropertyInfo> Properties<T>()
        {
            return typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0);
        }

        private static IEnumerable<PropertyInfo> Columns<T>()
        {
            return Properties<T>().Where(p => !string.Equals(p.Name, Key, StringComparison.OrdinalIgnoreCase));
        }

        private static PropertyInfo KeyProperty<T>()
        {
            return Properties<T>().FirstOrDefault(p => string.Equals(p.Name, Key, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"{typeof(T).Name} has no property {Key}.");
        }
    }
}
