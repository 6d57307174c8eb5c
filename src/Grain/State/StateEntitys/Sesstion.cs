using System;

namespace Grain.State.StateEntitys
{
    /// <summary>
    /// A conversation of a channel with another channel or a group.
    /// </summary>
    public class Sesstion
    {
        public string Channel { get; set; }
        public bool IsGroup { get; set; }
        public string LastMessage { get; set; }
        public DateTime LastDateTime { get; set; }
        public int UnreadCount { get; set; }
    }
}
