using Core.Framework;

namespace DotNetty.Framework
{
    /// <summary>
    /// The reply to a command, sent as JSON in a binary frame.
    /// </summary>
    public class DoWorkResponse
    {
        public string Token { get; set; }
        public string Command { get; set; }
        public CodeResult Code { get; set; }
        public object Body { get; set; }
        public string Info { get; set; }
        public string WSToken { get; set; }
        public bool IsOutLogin { get; set; }
        public int RetryDelayedOfSecond { get; set; }
        public int RetryCount { get; set; }
        public double TaskRunTimeOfMilliseconds { get; set; }
    }
}
