using DotNetty.Transport.Channels;

namespace DotNetty.Framework
{
    public class HandleDoWorkingContext<TMessage>
        where TMessage : AbstractMessage
    {
        public TMessage Message { get; set; }
        public IChannelHandlerContext ChannelHandlerContext { get; set; }
        /// <summary>
        /// The channel the socket is bound to.
        /// </summary>
        public string Channel { get; set; }
    }
}
