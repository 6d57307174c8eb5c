// Stand-in for SQL Server's SqlClientFactory and SqlDataAdapter (System.Data.SqlClient): SQL Server cannot run here.
// Orleans' ADO.NET clustering, for the invariant "System.Data.SqlClient", loads System.Data.SqlClient.SqlClientFactory
// from the assembly of that name, takes its static field Instance and asks it only for connections.
using System.Data.Common;

namespace System.Data.SqlClient
{
    public sealed class SqlClientFactory : DbProviderFactory
    {
        public static readonly SqlClientFactory Instance = new SqlClientFactory();

        public override DbConnection CreateConnection() => new SqlConnection();
    }

    public class SqlDataAdapter : DbDataAdapter
    {
        public SqlDataAdapter(string selectCommandText, SqlConnection selectConnection)
        {
            SelectCommand = new SqlCommand(selectCommandText, selectConnection);
        }
    }
}
