/*
 * Notification payload whose serialised type field is "current".
 */
using System;

namespace DotNetty.Main.Message
{
    public class NotifyMessageParameterOfCurrent : BaseNotifyMessageParameter
    {
        public string Type { get { return "current"; } }
    }
}
