/*
 * Tests, without a server, how an HTTP parameter is read from a JSON body or a query string, and
 * how a command text or an HTTP path chooses its worker. The worker test also sends a command
 * through TaskHandlerEvent on an EmbeddedChannel. It then reads back the outbound
 * BinaryWebSocketFrame, so the chosen worker's response is checked end to end.
 */
using DotNetty.Codecs.Http.WebSockets;
using DotNetty.Framework;
using DotNetty.Framework.BaseTriggers;
using DotNetty.Main.CommandOfParameter;
using DotNetty.Main.CommandWorkers;
using DotNetty.Main.HttpWorkers;
using DotNetty.Main.ModelOfRequest;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Embedded;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace DotNetty.Main.Tests
{
    /// <summary>
    /// The rules the jobs rest on that need no server: reading an HTTP parameter and choosing a worker.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// An empty concrete subclass, so that the abstract trigger's GetCommandWorker can be
        /// called.
        /// </summary>
        private class CommandTrigger : AbstractCommandTrigger
        {
        }

        // A worker of an abstract base class and with two constructors, as a loaded assembly may hold.
        public abstract class TestWorkerBase : IChannelWorker
        {
            public int SecondOfTimeOut { get; set; } = 10;

            /// <summary>
            /// Copies the message token into the response and answers "twice", which the outbound
            /// frame check looks for.
            /// </summary>
            public Task<DoWorkResponse> DoWorking<TMessage>(HandleDoWorkingContext<TMessage> context) where TMessage : AbstractMessage
            {
                return Task.FromResult(new DoWorkResponse { Token = context.Message.Token, Body = "twice" });
            }

            public bool IsUseWorking<TMessage>(TMessage message) where TMessage : AbstractMessage
            {
                // Claims only this exact text, since string == is ordinal and case-sensitive.
                return message.CommandText == "iTool Test Twice";
            }
        }

        public class TwoConstructorsWorker : TestWorkerBase
        {
            public TwoConstructorsWorker()
            {
            }

            public TwoConstructorsWorker(ConfigInfo config)
            {
            }
        }

        [Fact]
        public void HttpParameterIsReadFromJsonBodyOrQueryString()
        {
            // Both sources carry a ModuleName, so the expected "m" shows that the JSON body wins
            // over the query string.
            var json = new FunctionHttpContext { Body = "{\"ModuleName\":\"m\",\"Parameters\":[1,\"a\"]}", QueryString = "ModuleName=q" };
            var fromJson = json.GetParameter<CloudFunctionParameterOfHttpRuning>();
            Assert.Equal("m", fromJson.ModuleName);
            Assert.Equal(2, fromJson.Parameters.Length);

            // "Flag" has no '=' and must come back as a key with a null value, and "true" must
            // convert to a bool.
            var query = new FunctionHttpContext { QueryString = "ModuleName=m&IsUseState=true&StateKey=k&Flag" };
            var fromQuery = query.GetParameter<CloudFunctionParameterOfHttpRuning>();
            Assert.Equal("m", fromQuery.ModuleName);
            Assert.True(fromQuery.IsUseState);
            Assert.Equal("k", fromQuery.StateKey);
            Assert.Null(query.GetParameter()["Flag"]);
            // The lower-case key still finds ModuleName, so lookups ignore case.
            Assert.Equal("m", query.GetParameter()["modulename"]);

            // A missing body and an unparsable body both give null instead of throwing.
            Assert.Null(new FunctionHttpContext().GetParameter<CloudFunctionParameterOfHttpRuning>());
            Assert.Null(new FunctionHttpContext { Body = "{not json}" }.GetParameter<CloudFunctionParameterOfHttpRuning>());
        }

        [Fact]
        public void FirstWorkerThatClaimsTheCommandIsChosen()
        {
            var trigger = new CommandTrigger();
            Assert.IsType<CloudFunctionWorker>(trigger.GetCommandWorker(new QueryMessageRequest { CommandText = "iTool Cloud Run m" }));
            // A double space and mixed case still reach DeveloperMemberWorker, so matching
            // tolerates both.
            Assert.IsType<DeveloperMemberWorker>(trigger.GetCommandWorker(new QueryMessageRequest { CommandText = "itool  developer LOGIN" }));
            Assert.IsType<DatabaseConfigurationWorker>(trigger.GetCommandWorker(new QueryMessageRequest { CommandText = "iTool Excuted Sql" }));
            Assert.IsType<NotifyMessageWorker>(trigger.GetCommandWorker(new QueryMessageRequest { CommandText = "iTool Sesstion IntoChannel" }));
            // A command that no worker claims gives null.
            Assert.Null(trigger.GetCommandWorker(new QueryMessageRequest { CommandText = "iTool Nothing" }));
            Assert.IsType<TwoConstructorsWorker>(trigger.GetCommandWorker(new QueryMessageRequest { CommandText = "iTool Test Twice" }));

            var socket = new EmbeddedChannel(new ChannelHandlerAdapter());
            // FirstContext gives the handler a real context, so its reply lands in the channel's
            // outbound queue.
            new TaskHandlerEvent<QueryMessageRequest>().Command(socket.Pipeline.FirstContext(), new QueryMessageRequest { Token = "t", CommandText = "iTool Test Twice" });
            // The worker's response is serialized as JSON inside a binary WebSocket frame.
            Assert.Contains("\"Body\":\"twice\"", socket.ReadOutbound<BinaryWebSocketFrame>().Content.ToString(Encoding.UTF8));

            var http = new HttpEventTriggered<FunctionHttpContext>();
            // The path alone selects the heartbeat worker. Other paths reach InvokeFunctionWorker
            // only when a ModuleName parameter is present, and otherwise give null.
            Assert.IsType<HeartbeatWorker>(http.GetHttpWorker(new FunctionHttpContext { Path = "/heartbeat" }));
            Assert.IsType<InvokeFunctionWorker>(http.GetHttpWorker(new FunctionHttpContext { Path = "/x", QueryString = "ModuleName=m" }));
            Assert.Null(http.GetHttpWorker(new FunctionHttpContext { Path = "/x" }));
        }
    }
}
