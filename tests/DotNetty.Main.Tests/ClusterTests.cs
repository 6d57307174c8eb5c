/*
 * Tests commands that depend on a socket being bound to a channel: binding by token, developer
 * accounts, topic subscriptions, stored messages with sessions, and reminders that run a cloud
 * function. Clients log in through Client.Login, which binds each socket to a channel named after
 * its user. Pushes and acknowledgements are read off with Receive before the next Call, because
 * Call expects the next message on its socket to be its own reply.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace DotNetty.Main.Tests
{
    /// <summary>
    /// The commands that work on the cluster's grains: binding, developers, subscriptions, messages and reminders.
    /// </summary>
    [Collection("gateway")]
    public class ClusterTests
    {
        private readonly Gateway gateway;

        public ClusterTests(Gateway gateway) => this.gateway = gateway;

        [Fact]
        public async Task BindChannelByItsTokenAndItsInfo()
        {
            using var owner = await Client.Open(gateway.Port);
            // The owner's login token is what the second socket later binds with. The channel name
            // alone is refused.
            var token = await owner.Login("bind-a");
            using var client = await Client.Open(gateway.Port);
            Assert.Equal("Token is invalid", (string)(await client.Call("iTool Bind Channel", "bind-a"))["Info"]);
            // Subscribing needs a bound socket, so it fails here, before the bind below.
            Assert.Equal("channel is null", (string)(await client.Call("iTool Subscribe Channel", "news"))["Info"]);
            // Binding with another socket's login token succeeds and answers an array.
            Assert.Equal(JTokenType.Array, (await client.Call("iTool Bind Channel", token))["Body"].Type);
            // The channel info is passed as plain text and echoed back unchanged in Body.
            var info = await client.Call("iTool Bind ChannelInfo", "{\"name\":\"A\"}");
            Assert.Equal("{\"name\":\"A\"}", (string)info["Body"]);
        }

        [Fact]
        public async Task DeveloperAddLoginListRemove()
        {
            using var client = await Client.Open(gateway.Port);
            Assert.True((bool)(await client.Call("iTool Developer Add", new { User = "dev", Password = "secret", Name = "Dev" }))["Body"]);
            // A wrong password gives no user, and the ?? lets both a null and an empty User pass.
            Assert.Equal("", (string)(await client.Call("iTool Developer Login", new { User = "dev", Password = "wrong" }))["Body"]["User"] ?? "");
            var login = await client.Call("iTool Developer Login", new { User = "dev", Password = "secret" });
            Assert.Equal("Dev", (string)login["Body"]["Name"]);
            // The login's WSToken is checked to be a GUID.
            Assert.True(Guid.TryParse((string)login["WSToken"], out _));
            Assert.Contains((await client.Call("iTool Developer GetList"))["Body"], d => (string)d["User"] == "dev");
            Assert.True((bool)(await client.Call("iTool Developer Remove", new { User = "dev" }))["Body"]);
            Assert.DoesNotContain((await client.Call("iTool Developer GetList"))["Body"], d => (string)d["User"] == "dev");
        }

        [Fact]
        public async Task TopicReachesItsSubscribersUntilTheyUnsubscribe()
        {
            using var subscriber = await Client.Open(gateway.Port);
            using var sender = await Client.Open(gateway.Port);
            // Subscribing before login fails. After login, the reply body is the topic's name.
            Assert.Equal("channel is null", (string)(await subscriber.Call("iTool Subscribe Channel", "news"))["Info"]);
            await subscriber.Login("reader");
            await sender.Login("writer");
            Assert.Equal("news", (string)(await subscriber.Call("iTool Subscribe Channel", "news"))["Body"]);

            // IsGroup sends to the topic. The sender's own acknowledgement is read off first, so
            // the subscriber's next message is the push.
            await sender.Send(new { Token = "t1", ToChannel = "news", Parameter = "first", Handel = 1, IsGroup = true });
            await sender.Receive();
            Assert.Equal("first", (string)(await subscriber.Receive())["parameter"]);

            await subscriber.Call("iTool UnSubscribe Channel", "news");
            await sender.Send(new { Token = "t2", ToChannel = "news", Parameter = "second", Handel = 1, IsGroup = true });
            await sender.Receive();
            // After unsubscribing, nothing reaches the subscriber within 2 seconds, so Receive
            // gives null.
            Assert.Null(await subscriber.Receive(2));
        }

        [Fact]
        public async Task SessionsAndMessages()
        {
            using var alice = await Client.Open(gateway.Port);
            using var bob = await Client.Open(gateway.Port);
            await alice.Login("alice");
            await bob.Login("bob");
            // A minute in the past, so MinDateTime covers every message sent below.
            var start = DateTime.Now.AddMinutes(-1);
            foreach (var text in new[] { "one", "two", "three" })
            {
                // Both the sender's acknowledgement and the receiver's push are read off each
                // time. Otherwise a later Call on either socket would read a leftover message and
                // fail its token check.
                await alice.Send(new { Token = text, ToChannel = "bob", Parameter = text, Handel = 1 });
                await alice.Receive();
                await bob.Receive();
            }
            await alice.Send(new { Token = "g", ToChannel = "room", Parameter = "to the room", Handel = 1 });
            await alice.Receive();

            // Page 1 of size 2 over three messages returns the two newest, newest first: "three",
            // then "two".
            var page = new { PageIndex = 1, PageSize = 2 };
            var messages = (await bob.Call("iTool Get Message", new { IsGroup = false, Pagination = page, ReciveChannel = "alice", MinDateTime = start }))["Body"];
            Assert.Equal(new[] { "three", "two" }, messages.Select(m => (string)JObject.Parse((string)m)["parameter"]));
            // Setting MinHistoryDateTime to the same start leaves the page empty.
            var before = (await bob.Call("iTool Get Message", new { IsGroup = false, Pagination = page, ReciveChannel = "alice", MinDateTime = start, MinHistoryDateTime = start }))["Body"];
            Assert.Empty(before);
            // The group query for "room" returns the one message sent there. Each stored message
            // is JSON text, parsed again here.
            var group = (await bob.Call("iTool Get Message", new { IsGroup = true, Pagination = page, ReciveChannel = "room", MinDateTime = start }))["Body"];
            Assert.Equal("to the room", (string)JObject.Parse((string)Assert.Single(group))["parameter"]);

            // Three direct messages from alice leave an unread count of 3. IntoChannel resets it
            // to 0, OutChannel answers "1", and removing the session drops alice from the list.
            var sessions = (await bob.Call("iTool Get Sesstion"))["Body"];
            Assert.Equal(3, (int)sessions.Single(s => (string)s["Channel"] == "alice")["UnreadCount"]);
            Assert.Equal("1", (string)(await bob.Call("iTool Sesstion IntoChannel", "alice"))["Body"]);
            Assert.Equal(0, (int)(await bob.Call("iTool Get Sesstion"))["Body"].Single(s => (string)s["Channel"] == "alice")["UnreadCount"]);
            Assert.Equal("1", (string)(await bob.Call("iTool Sesstion OutChannel", "alice"))["Body"]);
            Assert.Equal("1", (string)(await bob.Call("iTool Sesstion RemoveSesstionByChannel", "alice"))["Body"]);
            Assert.DoesNotContain((await bob.Call("iTool Get Sesstion"))["Body"], s => (string)s["Channel"] == "alice");
        }

        [Fact]
        public async Task ReminderRegisterGetUn()
        {
            using var client = await Client.Open(gateway.Port);
            await client.Call("iTool Cloud Add Function", new { ModuleName = "tick", ScriptContext = "module.exports = () => 'ticked';" });
            // A period of 0.01 minutes is 0.6 seconds, so the first run comes soon after
            // registering.
            var reminder = new { ReminderName = "every", ModuleName = "tick", PeriodOfMinutes = 0.01 };
            // Register answers "1" for a new reminder, "0" for the same one again, and "2" for the
            // same name with another module.
            Assert.Equal("1", (string)(await client.Call("iTool Reminder Register", reminder))["Body"]);
            Assert.Equal("0", (string)(await client.Call("iTool Reminder Register", reminder))["Body"]);
            Assert.Equal("2", (string)(await client.Call("iTool Reminder Register", new { ReminderName = "every", ModuleName = "other", PeriodOfMinutes = 1 }))["Body"]);

            // The first run is a period after the registration; it starts node, which may be slow.
            JToken listed = null;
            // Polls every 500 ms for up to 30 seconds until the reminder shows a tryDateTime.
            // Assert.Single fails at once if the name is listed other than exactly once.
            for (var until = DateTime.Now.AddSeconds(30); DateTime.Now < until && string.IsNullOrEmpty((string)listed?["tryDateTime"]); await Task.Delay(500))
                listed = Assert.Single((await client.Call("iTool Reminder Get"))["Body"], r => (string)r["name"] == "every");
            // The listing names the module as script and reports the run as successful.
            Assert.Equal("tick", (string)listed["script"]);
            Assert.True((bool)listed["success"]);
            Assert.NotEqual("", (string)listed["tryDateTime"]);

            Assert.Equal("1", (string)(await client.Call("iTool Reminder Un", "every"))["Body"]);
            Assert.DoesNotContain((await client.Call("iTool Reminder Get"))["Body"], r => (string)r["name"] == "every");
        }
    }
}
