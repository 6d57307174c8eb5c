/*
 * Notification payload whose serialised type field is "offline".
 */
using System;

namespace DotNetty.Main.Message
{
    public class NotifyMessageParameterOfOffline : BaseNotifyMessageParameter
    {
        public string Type { get { return "offline"; } }

    }
}
