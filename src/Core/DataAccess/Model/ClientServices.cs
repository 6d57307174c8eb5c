using System;

namespace Core.DataAccess.Model
{
    /// <summary>
    /// A row of the table ClientServices: one gateway and whether it is up.
    /// </summary>
    public class ClientServices
    {
        public int id { get; set; }
        public string host { get; set; }
        public int port { get; set; }
        public int status { get; set; }
        public bool isWss { get; set; }
        public DateTime createTime { get; set; }
        public DateTime endHeartbeatTime { get; set; }
    }

    public enum ClientServiceStatus
    {
        ActiveOfUp = 1,
        CloseOfDown = 0
    }
}
