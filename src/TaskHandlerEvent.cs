/*
 * Routes each incoming message to the first registered worker whose IsUseWorking accepts it and
 * runs its DoWorking on the thread pool. It waits up to the worker's SecondOfTimeOut and writes
 * back the result, a timeout response or an exception response. The worker list is static, so it
 * exists once per TMessage type argument. It is filled in the static constructor by scanning
 * loaded assemblies for IChannelWorker classes and building each through its widest constructor,
 * with arguments taken from ProviderOfServices. A null message or one no worker accepts gets no
 * reply.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DotNetty.Framework;
using DotNetty.Transport.Channels;
using System.Linq;
using Core.Framework;
using System.Reflection;

namespace DotNetty.Main
{
    /// <summary>
    /// 任务分发器
    /// 解决方案：
    /// 再建立一个包含超时处理的线程。当工作线程函数还未执行完并且超时时，控制权就返回了主线程。
    /// 方法：直接建立新线程，执行超时控制。
    /// </summary>
    /// <typeparam name="TMessage"></typeparam>
    public class TaskHandlerEvent<TMessage>
        where TMessage : AbstractMessage
    {
        /// <summary>
        /// 在线程中实现的渠道工作者
        /// </summary>
        private static readonly IList<IChannelWorker> _channelWorks = new List<IChannelWorker>();
        /// <summary>
        /// 类初始化函数
        /// </summary>
        static TaskHandlerEvent()
        {
            // Runs once per closed TaskHandlerEvent<TMessage> type, before its first use, so
            // workers exist before any Command call.
            InitChannelWorkers();
        }
        /// <summary>
        /// 主路由方法
        /// </summary>
        /// <param name="context"></param>
        /// <param name="message"></param>
        public void Command(IChannelHandlerContext context, TMessage message)
        {
            if (message == null)
            {
                return;
            }
            // Several workers may accept a message; only the first, in reflection discovery order,
            // is used.
            var channelWorks = _channelWorks?.Where(a => a.IsUseWorking(message)).ToList();
            if (channelWorks == null || (channelWorks != null && channelWorks.Count == 0))
            {
                return;
            }
            IChannelWorker channelWorker = channelWorks.First();
            try
            {
                var doWorkingContext = new HandleDoWorkingContext<TMessage>
                {
                    Message = message,
                    ChannelHandlerContext = context,
                    Channel = context.GetChannel(),
                };
                // The async lambda's Task<DoWorkResponse> is unwrapped by Task.Run, so
                // outResultTask completes when DoWorking finishes.
                var outResultTask = Task.Run<DoWorkResponse>(() =>
                {
                    doWorkingContext.Message.TaskStartDateTime = DateTime.Now;

                    return channelWorker.DoWorking(doWorkingContext);
                });

                try
                {
                    // Returns false when the limit passes and throws AggregateException if the
                    // task faulted; with SecondOfTimeOut 10 this waits 10000 ms.
                    outResultTask.Wait(channelWorker.SecondOfTimeOut * 1000);
                }
                catch
                {
                    var exception = outResultTask.Exception.InnerException;
                    // The faulted task's inner exception message is sent with the 异常 code, waiting
                    // at most 2 ms for the write.
                    context.WriteAndFlushAsyncOfBinaryAsync(new DoWorkResponse() { Token = message.Token, Code = CodeResult.异常, Command = message.CommandText, Info = exception.Message }).Wait(2);
                    return;
                }

                // A task still running past the limit is answered with the 超时 code; the task
                // itself keeps running and its later result is never sent.
                if (outResultTask.IsCompleted == false)
                {
                    if (context.Channel.Active && context.Channel.IsWritable)
                    {
                        context.WriteAndFlushAsyncOfBinaryAsync(new DoWorkResponse() { Token = message.Token, Code = CodeResult.超时, Command = message.CommandText }).Wait(2);
                        return;
                    }
                    else
                    {
                        Console.WriteLine($"TODU 走离线 1");
                    }
                }
                else if (outResultTask.IsCompletedSuccessfully && outResultTask.Result != null)
                {
                    // A result is written only to an active, writable channel; a null result sends
                    // nothing.
                    if (context.Channel.Active && context.Channel.IsWritable)
                    {
                        context.WriteAndFlushAsyncOfBinaryAsync(outResultTask.Result).Wait(2);
                    }
                    else
                    {
                        Console.WriteLine($"TODU 走离线 2");
                    }

                }
            }
            catch (Exception error)
            {
                if (error is ArgumentNullException)
                {
                    Console.WriteLine($"task time out");
                }
                else
                {
                    Console.WriteLine($"StartNew:" + error.Message);
                }
            }
        }

        /// <summary>
        /// Only logs the offline message text to the console.
        /// </summary>
        public async void OnOfflineMessageAsync(IChannelHandlerContext context, TMessage message, string messageOfString)
        {
            Console.WriteLine($"OfflineMessage: " + messageOfString);
        }

        /// <summary>
        /// 初始化工作者
        /// </summary>
        private static void InitChannelWorkers()
        {
            //获取所有实现IChannelWorker类的实例
            var workerTypes = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes().Where(t => t.IsClass && !t.IsAbstract && t.GetInterfaces().Contains(typeof(IChannelWorker)))).ToArray();
            foreach (var item in workerTypes)
            {
                //获取构造函数需要的参数类型
                var constructor = item.GetConstructors().OrderByDescending(a => a.GetParameters().Length).First();
                Type[] parsTypes = new Type[] { };
                object[] parsValues = new object[] { };
                if (constructor.GetParameters().Count() > 0)
                {
                    parsTypes = constructor.GetParameters().Select(a => a.ParameterType).ToArray();
                    parsValues = new object[parsTypes.Length];
                    // Each constructor parameter is resolved by type from ProviderOfServices.
                    for (int i = 0; i < parsTypes.Count(); i++)
                    {
                        //从DI容器中获取实例
                        parsValues[i] = ProviderOfServices.GetService(parsTypes[i]);
                    }
                }
                // Workers are added in the order their types were found, which sets the match
                // priority used by Command.
                _channelWorks.Add(Activator.CreateInstance(item, parsValues) as IChannelWorker);
            }
        }
    }
}
