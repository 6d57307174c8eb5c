// Stand-in for SQL Server's SqlClientFactory and SqlDataAdapter (System.Data.SqlClient). Orleans' ADO.NET clustering,
// for the invariant "System.Data.SqlClient", loads System.Data.SqlClient.SqlClientFactory from the assembly of that name
// and takes its public static field Instance.
using System.Data.Common;

namespace System.Data.SqlClient
{
    public sealed class SqlClientFactory : DbProviderFactory
    {
        public static readonly SqlClientFactory Instance = new SqlClientFactory();

        private SqlClientFactory()
        {
        }

        public override bool CanCreateDataAdapter => true;

        public override DbConnection CreateConnection() => new SqlConnection();

        public override DbCommand CreateCommand() => new SqlCommand();

        public override DbParameter CreateParameter() => new SqlParameter();

        public override DbDataAdapter CreateDataAdapter() => new SqlDataAdapter();

        public override DbConnectionStringBuilder CreateConnectionStringBuilder() => new DbConnectionStringBuilder();
    }

    public sealed class SqlDataAdapter : DbDataAdapter
    {
        public SqlDataAdapter()
        {
        }

        public SqlDataAdapter(SqlCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }

        public SqlDataAdapter(string selectCommandText, SqlConnection selectConnection) : this(new SqlCommand(selectCommandText, selectConnection))
        {
        }

        public SqlDataAdapter(string selectCommandText, string selectConnectionString) : this(selectCommandText, new SqlConnection(selectConnectionString))
        {
        }

        public new SqlCommand SelectCommand
        {
            get => (SqlCommand)base.SelectCommand;
            set => base.SelectCommand = value;
        }
    }
}
