using Core.Framework;
using DotNetty.Framework.BaseModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DotNetty.Framework.BaseTriggers
{
    /// <summary>
    /// Picks the first WebSocket worker that claims a message.
    /// </summary>
    public abstract class AbstractCommandTrigger
    {
        private static readonly Lazy<List<IChannelWorker>> workers = new Lazy<List<IChannelWorker>>(Workers.CreateAll<IChannelWorker>);

        public IChannelWorker GetCommandWorker<TMessage>(TMessage message)
            where TMessage : AbstractMessage
        {
            return workers.Value.FirstOrDefault(a => a.IsUseWorking(message));
        }
    }

    /// <summary>
    /// Picks the first HTTP worker that claims a request.
    /// </summary>
    public abstract class AbstractHttpTrigger
    {
        private static readonly Lazy<List<IHttpWorker>> workers = new Lazy<List<IHttpWorker>>(Workers.CreateAll<IHttpWorker>);

        public IHttpWorker GetHttpWorker<THttpContext>(THttpContext context)
            where THttpContext : AbstractHttpContext, new()
        {
            return workers.Value.FirstOrDefault(a => a.IsUseWorking(context));
        }
    }

    internal static class Workers
    {
        /// <summary>
        /// One instance of every class that implements T, through its constructor with the most parameters, taken
        /// from ProviderOfServices.
        /// </summary>
        public static List<T> CreateAll<T>()
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsClass && !t.IsAbstract && typeof(T).IsAssignableFrom(t))
                .Select(t => (T)Activator.CreateInstance(t, t.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First().GetParameters()
                    .Select(p => ProviderOfServices.GetService(p.ParameterType)).ToArray()))
                .ToList();
        }
    }
}
