// PLACEHOLDER
namespace System.Data.SqlClient
{
    public class SqlConnection : System.Data.Common.DbConnection
    {
        public SqlConnection(string s) { }
        public override string ConnectionString { get; set; }
        public override string Database => null;
        public override string DataSource => null;
        public override string ServerVersion => null;
        public override ConnectionState State => ConnectionState.Closed;
        public override void ChangeDatabase(string databaseName) { }
        public override void Close() { }
        public override void Open() { }
        protected override System.Data.Common.DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => null;
        protected override System.Data.Common.DbCommand CreateDbCommand() => null;
    }
    public class SqlCommand { public SqlCommand(string s, SqlConnection c) { } public SqlDataReader ExecuteReader() => null; }
    public abstract class SqlDataReader : System.Data.Common.DbDataReader { }
    public class SqlDataAdapter { public SqlDataAdapter(string s, SqlConnection c) { } public int Fill(DataSet d) => 0; }
}
