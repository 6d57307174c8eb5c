// PLACEHOLDER
namespace Core.DataAccess.ApiJson
{
    public class ApiJsonDbContext { public ApiJsonDbContext(string c) { } }
    public class SelectTable { public SelectTable(ApiJsonDbContext c) { } }
    public class ApiJsonController
    {
        public ApiJsonController(SelectTable s, ApiJsonDbContext c) { }
        public object Query(string s) => null; public object Add(string s) => null; public object Edit(string s) => null; public object Remove(string s) => null;
    }
}
