using Core.Framework;
using System.Data;
using System.Data.SqlClient;

namespace Local.Interface
{
    public interface IDBFactory
    {
        IDbConnection Create(bool isReadOnly);
    }

    /// <summary>
    /// Connections to the SQL Server of ConnectionStrings:MSSQL.
    /// </summary>
    public class SQLServer : IDBFactory
    {
        public IDbConnection Create(bool isReadOnly)
        {
            return new SqlConnection(AppSetting.GetConnectionString("MSSQL"));
        }
    }
}
