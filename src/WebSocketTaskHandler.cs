/*
 * Takes one decoded WebSocket command, picks the worker that claims it, runs it and writes the
 * worker's response back to the connection as binary. The start time is stamped on the message
 * just before the worker runs, and the base worker measures its elapsed-time field from that
 * stamp. An exception from the worker is turned into a TaskErrorOfAwait reply carrying the inner
 * exception's message, or the exception's own message when there is none.
 */
using Core.Framework;
using DotNetty.Framework;
using DotNetty.Framework.BaseTriggers;
using DotNetty.Transport.Channels;
using System;
using System.Threading.Tasks;

namespace DotNetty.Main
{
    /// <summary>
    /// 处理任务
    /// </summary>
    /// <typeparam name="TMessage"></typeparam>
    public class WebSocketTaskHandler<TMessage> : AbstractCommandTrigger
        where TMessage : AbstractMessage
    {
        public async Task CommandAsync(IChannelHandlerContext context, TMessage message)
        {
            if (message is null)
                return;

            var worker = GetCommandWorker(message);

            // A command that no worker claims is dropped with no reply.
            if (worker is null)
                return;

            try
            {
                var containerContext = new HandleDoWorkingContext<TMessage>
                {
                    Message = message,
                    ChannelHandlerContext = context,
                    Channel = context.GetChannel()
                };
                containerContext.Message.TaskStartDateTime = DateTime.Now;

                try
                {
                    var response = await worker.DoWorking(containerContext).ConfigureAwait(false);

                    // A null response writes nothing. A response for a connection that is no
                    // longer active or writable is only logged to the console.
                    if (response != null)
                    {
                        if (context.Channel.Active && context.Channel.IsWritable)
                            await context.WriteAndFlushAsyncOfBinaryAsync(response).ConfigureAwait(false);
                        else
                            Console.WriteLine("TODU 走离线 2");
                    }
                }
                catch (Exception ex)
                {
                    await context.WriteAndFlushAsyncOfBinaryAsync(new DoWorkResponse
                    {
                        Token = message.Token,
                        Code = CodeResult.TaskErrorOfAwait,
                        Command = message.CommandText,
                        Info = (ex.InnerException ?? ex).Message
                    }).ConfigureAwait(false);

                    return;
                }
            }
            catch (Exception ex)
            {
                if (ex is ArgumentNullException)
                {
                    Console.WriteLine("task time out");
                    return;
                }

                Console.WriteLine("StartNew:" + ex.Message);
            }
        }
    }
}
