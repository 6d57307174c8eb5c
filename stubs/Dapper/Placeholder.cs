// PLACEHOLDER
using System.Collections.Generic;
using System.Data;
namespace Dapper
{
    public static class CrudPlaceholder
    {
        public static IEnumerable<T> GetList<T>(this IDbConnection c, string conditions, object param) => throw new System.NotImplementedException();
        public static int? Insert<T>(this IDbConnection c, T entity) => throw new System.NotImplementedException();
        public static int Update<T>(this IDbConnection c, T entity) => throw new System.NotImplementedException();
        public static int Delete<T>(this IDbConnection c, T entity) => throw new System.NotImplementedException();
    }
}
