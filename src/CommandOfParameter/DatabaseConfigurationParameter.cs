/*
 * Holds a connection title, a connection string and SQL text for DatabaseConfigurationWorker.
 */
namespace DotNetty.Main.CommandOfParameter
{
    public class DatabaseConfigurationParameter
    {
        public string Title { get; set; }
        public string Connaction { get; set; }
        public string Sql { get; set; }
    }
}
