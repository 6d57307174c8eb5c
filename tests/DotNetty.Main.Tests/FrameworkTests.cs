/*
 * Tests the transport that serves WebSocket and HTTP on the gateway's port: HTTP paths routed to
 * their handlers, commands answered only when a worker claims them, errors reported as codes,
 * relaying between bound sockets, rebinding a socket by login token, closing silent sockets, and
 * retry answers while the cluster is unreachable. The last test starts its own program instance
 * with no cluster service and stops it again in finally.
 */
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace DotNetty.Main.Tests
{
    /// <summary>
    /// WebSocket and HTTP on one port: routing to the workers, replies, relaying, binding and the heartbeat.
    /// </summary>
    [Collection("gateway")]
    public class FrameworkTests
    {
        private readonly Gateway gateway;
        /// <summary>
        /// Shared by every test, and also used against the separately started program.
        /// </summary>
        private static readonly HttpClient http = new HttpClient();

        public FrameworkTests(Gateway gateway) => this.gateway = gateway;

        private string Url(string path) => $"http://localhost:{gateway.Port}{path}";

        [Fact]
        public async Task HttpRequestsGoToTheirWorker()
        {
            Assert.Equal("Ok", await http.GetStringAsync(Url("/heartbeat")));
            // An unrouted path answers this exact JSON, with capitalized keys, unlike the invoke
            // handler's lowercase ones.
            Assert.Equal("{\"Code\":400,\"Message\":\"router is null\"}", await http.GetStringAsync(Url("/nothing")));
            var blank = JObject.Parse(await http.GetStringAsync(Url("/invoke?ModuleName=&IsUseState=false")));
            Assert.Equal(400, (int)blank["code"]);
            Assert.Equal("ModuleName is null", (string)blank["message"]);
        }

        [Fact]
        public async Task CommandGetsItsWorkersReplyAndUnclaimedCommandNone()
        {
            using var client = await Client.Open(gateway.Port);
            // Handel 0 with a command no worker handles gets no reply. The next Call proves it,
            // since Call requires the next message to carry its own token.
            await client.Send(new { Token = "unclaimed", CommandText = "iTool Nothing", Handel = 0 });
            var reply = await client.Call("iTool Developer GetList");
            Assert.Equal(200, (int)reply["Code"]);
            Assert.Equal(JTokenType.Array, reply["Body"].Type);

            // APIJSON without a parameter throws in the worker.
            var error = await client.Call("iTool APIJSON");
            Assert.Equal((int)Core.Framework.CodeResult.TaskErrorOfAwait, (int)error["Code"]);
        }

        [Fact]
        public async Task NoReplyMessageIsRelayedOnlyFromABoundSocket()
        {
            using var sender = await Client.Open(gateway.Port);
            // Relaying from a socket not yet bound answers the sender with its token and "Channel
            // is null".
            await sender.Send(new { Token = "t", ToChannel = "relay-b", Parameter = "hi", Handel = 1 });
            var unbound = await sender.Receive();
            Assert.Equal("t", (string)unbound["Token"]);
            Assert.Equal("Channel is null", (string)unbound["Body"]);

            using var receiver = await Client.Open(gateway.Port);
            await receiver.Login("relay-b");
            await sender.Login("relay-a");
            await sender.Send(new { Token = "t2", ToChannel = "relay-b", Parameter = "hello", Handel = 1 });
            // With both sockets bound, the sender's acknowledgement has Body 1, and the receiver
            // gets the parameter, the sender's channel and type "current".
            var ack = await sender.Receive();
            Assert.Equal("t2", (string)ack["Token"]);
            Assert.Equal(1, (int)ack["Body"]);

            var pushed = await receiver.Receive();
            Assert.Equal("hello", (string)pushed["parameter"]);
            Assert.Equal("relay-a", (string)pushed["sendChannel"]);
            Assert.Equal("current", (string)pushed["type"]);
        }

        [Fact]
        public async Task TokenOfALoginBindsANewSocketAgain()
        {
            using var first = await Client.Open(gateway.Port);
            await first.Call("iTool Developer Add", new { User = "again", Password = "p" });
            var login = await first.Call("iTool Developer Login", new { User = "again", Password = "p" });
            var token = (string)login["WSToken"];
            Assert.False(string.IsNullOrEmpty(token));

            // The login token goes in the connection URL's query.
            using var second = await Client.Open(gateway.Port, token);
            using var sender = await Client.Open(gateway.Port);
            await sender.Login("again-sender");
            // The token binds the socket after the handshake; until then a relay finds nobody.
            JObject pushed = null;
            // Up to 20 tries, each waiting 1 second on the second socket, until the bind has
            // happened and a relay arrives.
            for (var i = 0; i < 20 && pushed == null; i++)
            {
                await sender.Send(new { Token = "t", ToChannel = "again", Parameter = "back", Handel = 1 });
                pushed = await second.Receive(1);
            }
            Assert.Equal("back", (string)pushed["parameter"]);
        }

        [Fact]
        public async Task SilentSocketIsClosedAfterTheHeartbeatTimeOut()
        {
            using var client = await Client.Open(gateway.Port);
            var silent = Stopwatch.StartNew();
            // The gateway runs with -heartbeat:4. A socket that sends nothing is closed well
            // inside 15 seconds, and the assertion allows 3 to 10.
            Assert.Null(await client.ReceiveText(15));
            Assert.InRange(silent.Elapsed.TotalSeconds, 3, 10);
        }

        [Fact]
        public async Task WhileTheClusterIsDownWorkersAskForARetry()
        {
            var port = Gateway.FreePort();
            // Runs without a cluster service, so it waits only for the listening line, not for a
            // cluster connection.
            var program = gateway.Start("src", "DotNetty.Main.dll", "DotNetty listening on port", $"-netty:{port}@down", "-service:none@none");
            try
            {
                // HTTP answers 409 while the cluster is down.
                var invoke = JObject.Parse(await http.GetStringAsync($"http://localhost:{port}/x?ModuleName=m"));
                Assert.Equal(409, (int)invoke["code"]);

                using var client = await Client.Open(port);
                // Over WebSocket the worker answers 60006 with a 3 second delay and the sent
                // RetryCount raised by one, from 1 to 2.
                await client.Send(new { Token = "t", CommandText = "iTool Developer GetList", Handel = 0, RetryCount = 1 });
                var reply = await client.Receive();
                Assert.Equal(60006, (int)reply["Code"]);
                Assert.Equal(3, (int)reply["RetryDelayedOfSecond"]);
                Assert.Equal(2, (int)reply["RetryCount"]);
            }
            finally
            {
                program.Stop();
            }
        }
    }
}
