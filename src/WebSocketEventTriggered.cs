/*
 * Handles WebSocket events for one message type. A Reply message goes to the task handler. A
 * NoReply message with a target channel is published through a notify grain keyed by that target.
 * Closing a socket reports its bound channel offline. Answers are binary DoWorkResponse frames
 * that carry the request token. The Orleans client is looked up once at construction and checked
 * with IsServiceActive before each cluster call, and failures are appended to error.txt.
 */
using System;
using DotNetty.Framework;
using DotNetty.Transport.Channels;
using Grain.Interfaces;
using DotNetty.Framework.ExtendChannelOfClient;
using Core.Framework;
using Newtonsoft.Json;
using System.IO;
using DotNetty.OrleansClient;
using DotNetty.Transport.Channels.Groups;
using Orleans;

namespace DotNetty.Main
{
    public class WebSocketEventTriggered<TMessage> : IWebSocketEventTriggered<TMessage>
        where TMessage : AbstractMessage
    {
        /// <summary>
        /// Supplies Title, the node name passed to the channel grain's Offline call.
        /// </summary>
        private ConfigInfo config;
        private WebSocketTaskHandler<TMessage> taskHandlerEvent;
        OrleansClientConnaction iClient;
        public WebSocketEventTriggered(ConfigInfo config,
            WebSocketTaskHandler<TMessage> taskHandlerEvent)
        {
            this.config = config;
            this.taskHandlerEvent = taskHandlerEvent;
            iClient = ProviderOfServices.GetService<OrleansClientConnaction>();
        }
        public void OnClose(IChannelHandlerContext context)
        {
            try
            {
                OnClose(context.Channel);
            }
            catch(Exception e)
            {
                File.AppendAllText($"error.txt", $"\n{DateTime.Now} " + JsonConvert.SerializeObject(e));
            }
            
        }

        /// <summary>
        /// Reports the channel offline to the cluster only when it is reachable, but always clears
        /// the local binding so the socket no longer counts as bound; a failed report is logged.
        /// </summary>
        public async void OnClose(IChannel context)
        {
            // A socket with no recorded channel has no binding, so nothing is reported or cleared.
            if(!string.IsNullOrWhiteSpace(ExtendClientInfo.GetChannel(context)))
            {
                try
                {
                    if(iClient.IsServiceActive(out var iClusterClient))
                    {
                        // The grain key is the channel name stored when BindChannelInfo bound the
                        // socket.
                        var iChannel = iClusterClient.GetGrain<IChannelService>(ExtendClientInfo.GetChannel(context));
                        await iChannel.Offline(config.Title);
                    }
                }
                catch(Exception e)
                {
                    File.AppendAllText($"error.txt", $"\n{DateTime.Now} " + JsonConvert.SerializeObject(e));
                }
                ExtendClientInfo.ClearChannel(context);
            }
            
        }

        public void OnConnect(IChannelHandlerContext context)
        {
        }

        /// <summary>
        /// Logs the whole exception context, then sends only the exception message to the client,
        /// and only while the channel is active. A failed write is logged as well.
        /// </summary>
        public async void OnError(IChannelHandlerContext context, OnExceptionContext exceptionContext)
        {
            File.AppendAllText($"error.txt", $"\n{DateTime.Now} " + JsonConvert.SerializeObject(exceptionContext));
            try
            {
                if (context?.Channel?.Active == true)
                    await context.WriteAndFlushAsyncOfBinaryAsync(exceptionContext.Exception.Message);
            }
            catch (Exception e)
            {
                File.AppendAllText($"error.txt", $"\n{DateTime.Now} " + JsonConvert.SerializeObject(e));
            }
        }

        public async void OnMessage(IChannelHandlerContext context, TMessage message)
        {
            // Messages whose Handel is neither NoReply nor Reply get no response.
            if (message.Handel == ChanneHandelEnum.NoReply)
            {
                // A NoReply message without ToChannel also gets no response.
                if (!string.IsNullOrWhiteSpace(message.ToChannel))
                {
                    string channel = ExtendClientInfo.GetChannel(context);
                    // The sender must be bound first, because the publish names its channel as the
                    // source. An unbound socket gets an Error response with body "Channel is
                    // null".
                    if (string.IsNullOrWhiteSpace(channel))
                    {
                        DoWorkResponse doWorkResponse = new DoWorkResponse();
                        doWorkResponse.Token = message.Token;
                        doWorkResponse.Code = CodeResult.Error;
                        doWorkResponse.Body = "Channel is null";
                        // TaskRunTimeOfMilliseconds is a fixed 1.0 in each response here, not a
                        // measured time.
                        doWorkResponse.TaskRunTimeOfMilliseconds = 1.0;
                        await context.WriteAndFlushAsyncOfBinaryAsync(doWorkResponse);
                    }
                    else
                    {
                        if (iClient.IsServiceActive(out var iClusterClient))
                        {
                            // The raw Parameter is published to the target's notify grain, and the
                            // sender's channel is passed along as the source. Success is then
                            // confirmed with body 1.
                            var notifyService = iClusterClient.GetGrain<INotifyService>(message.ToChannel);
                            await notifyService.Publish(message.Parameter, channel);
                            DoWorkResponse doWorkResponse = new DoWorkResponse();
                            doWorkResponse.Token = message.Token;
                            doWorkResponse.Code = CodeResult.Success;
                            doWorkResponse.Body = 1;
                            doWorkResponse.TaskRunTimeOfMilliseconds = 1.0;
                            await context.WriteAndFlushAsyncOfBinaryAsync(doWorkResponse);
                        }
                        else
                        {
                            DoWorkResponse doWorkResponse = new DoWorkResponse();
                            doWorkResponse.Token = message.Token;
                            doWorkResponse.Code = CodeResult.OrleansServiceNotActive;
                            // When the cluster ping fails, the client receives
                            // OrleansServiceNotActive with a two-second RetryDelayedOfSecond to
                            // wait before resending.
                            doWorkResponse.RetryDelayedOfSecond = 2;
                            doWorkResponse.TaskRunTimeOfMilliseconds = 1.0;
                            await context.WriteAndFlushAsyncOfBinaryAsync(doWorkResponse);
                        }
                    }
                }
            }
            else if(message.Handel == ChanneHandelEnum.Reply)
            {
                // Reply messages are passed to the task handler, and no response is written here.
                await taskHandlerEvent.CommandAsync(context, message);
            }
        }

        public async void OnSendMessage(IChannelGroup group, string messageOfString)
        {
            // A null group is ignored. Otherwise the string is written to the group as a binary
            // frame.
            if (group != null)
                await group.WriteAndFlushAsyncOfBinaryAsync(messageOfString);
        }

        public void UserEventTriggered(IChannelHandlerContext context, object evt)
        {
        }
    }
}
