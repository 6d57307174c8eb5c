/*
 * Concrete message type; BaseNotifyMessageParameter casts incoming messages to it.
 */
using DotNetty.Framework;

namespace DotNetty.Main.ModelOfRequest
{
    public class QueryMessageRequest : AbstractMessage
    {

    }
}
