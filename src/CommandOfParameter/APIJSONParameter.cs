/*
 * Plain property bags holding a script, an HTTP method name, a connection chosen by title, and
 * cache settings made of a key, a forced-refresh flag and a number of seconds.
 */
namespace DotNetty.Main.CommandOfParameter
{
    public class APIJSONParameter
    {

        public string Script { get; set; }
        //post,get,put,delete,head
        public string MothodType { get; set; }
        public Connaction Connaction { get; set; }
        public Cache Cache { get; set; }
    }
    public class Connaction
    {
        public string Title { get; set; }
    }
    public class Cache
    {
        public string Key { get; set; }
        public bool IsForceRefresh { get; set; }
        public int Seconds { get; set; }
    }
}
