/*
 * Plain holder with no defaults: unset strings stay null, numbers stay 0, and IsWss stays false.
 */
namespace DotNetty.Framework
{
    /// <summary>
    /// The settings section DotNetty.
    /// </summary>
    public class ConfigInfo
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string Title { get; set; }
        public bool IsWss { get; set; }
        public int HeartbeatTimeOutSeconds { get; set; }
    }
}
