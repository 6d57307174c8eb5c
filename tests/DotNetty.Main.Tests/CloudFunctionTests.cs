/*
 * Tests the cloud function commands against the shared gateway process. Each test opens its own
 * WebSocket client and adds a module under its own name, so tests in the collection don't touch
 * each other's modules. Modules are then read back, updated on disk, removed, run through their
 * default, named and stateful exports, edited in draft and saved, and invoked over HTTP by query
 * and by JSON body. Replies are checked in Body for results and in Info for rejections.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace DotNetty.Main.Tests
{
    /// <summary>
    /// Writing, reading, editing, removing and running cloud function modules, over WebSocket and HTTP.
    /// </summary>
    [Collection("gateway")]
    public class CloudFunctionTests
    {
        /// <summary>
        /// Three exports the tests depend on: the default adds its two arguments (2 and 3 give 5),
        /// login returns an object built from the user, and count keeps n in this.state, so two
        /// calls under one StateKey give 1 and then 2.
        /// </summary>
        private const string Script = "module.exports = (a, b) => a + b;\nmodule.exports.login = function (user) { return { channel: user, name: user }; };\nmodule.exports.count = function () { this.state.n = (this.state.n || 0) + 1; return this.state.n; };";
        private readonly Gateway gateway;

        public CloudFunctionTests(Gateway gateway) => this.gateway = gateway;

        /// <summary>
        /// Adds the shared script under the given name, fails the test unless Body.IsFinished is
        /// true, and hands the still-open client to the caller, who must dispose it.
        /// </summary>
        private async Task<Client> WithModule(string name)
        {
            var client = await Client.Open(gateway.Port);
            var added = await client.Call("iTool Cloud Add Function", new { ModuleName = name, ScriptContext = Script });
            Assert.True((bool)added["Body"]["IsFinished"]);
            return client;
        }

        [Fact]
        public async Task AddGetUpdateRemove()
        {
            using var client = await WithModule("calc");
            // A module name with a path segment such as "../x" is refused with an Info message,
            // even though the script is empty.
            Assert.Equal("ModuleName is invalid", (string)(await client.Call("iTool Cloud Add Function", new { ModuleName = "../x", ScriptContext = "" }))["Info"]);
            Assert.Contains((await client.Call("iTool Cloud Get Functions"))["Body"], f => (string)f["moduleName"] == "calc");
            Assert.Equal(Script, (string)(await client.Call("iTool Cloud Get calc"))["Body"]["scriptContent"]);

            // Update answers "1" and writes the script to CloudFunctions/<name>/index.js under the
            // gateway's working folder, which the next line reads straight from disk.
            Assert.Equal("1", (string)(await client.Call("iTool Cloud Update calc", new { ScriptContext = "module.exports = () => 2;" }))["Body"]);
            Assert.Equal("module.exports = () => 2;", File.ReadAllText(Path.Combine(gateway.WorkDir, "CloudFunctions", "calc", "index.js")));

            // While a reminder points at the module, Remove answers "0" and keeps it. Only after
            // the reminder is unregistered does Remove answer "1" and delete the module's folder.
            await client.Call("iTool Reminder Register", new { ReminderName = "calc-reminder", ModuleName = "calc", PeriodOfMinutes = 60 });
            Assert.Equal("0", (string)(await client.Call("iTool Cloud Remove calc"))["Body"]);
            await client.Call("iTool Reminder Un", "calc-reminder");
            Assert.Equal("1", (string)(await client.Call("iTool Cloud Remove calc"))["Body"]);
            Assert.False(Directory.Exists(Path.Combine(gateway.WorkDir, "CloudFunctions", "calc")));
        }

        [Fact]
        public async Task RunDefaultNamedAndStatefulExports()
        {
            using var client = await WithModule("run");
            // Without ExportedFunctionName the default export runs, so the parameters 2 and 3 give
            // Result 5.
            Assert.Equal(5, (int)(await client.Call("iTool Cloud Run run", new { Parameters = new object[] { 2, 3 } }))["Body"]["Result"]);

            // The script's login export returns channel and name. The reply is asserted to carry
            // Channel and a Token equal to the reply's WSToken, not the script's raw object.
            var login = await client.Call("iTool Cloud Run run", new { ExportedFunctionName = "Login", Parameters = new object[] { "runner" } });
            Assert.Equal("runner", (string)login["Body"]["Channel"]);
            Assert.Equal((string)login["WSToken"], (string)login["Body"]["Token"]);

            // Stateful runs need IsUseState, StateKey and ExportedFunctionName. The first call
            // sets n to 1 under key "k", and the second is asserted to give 2.
            var count = new { IsUseState = true, StateKey = "k", ExportedFunctionName = "count" };
            await client.Call("iTool Cloud Run run", count);
            Assert.Equal(2, (int)(await client.Call("iTool Cloud Run run", count))["Body"]["Result"]);
            // Each missing field is reported by its own Info text, and a module name that was
            // never added gives "module is null".
            Assert.Equal("StateKey is null", (string)(await client.Call("iTool Cloud Run run", new { IsUseState = true, ExportedFunctionName = "count" }))["Info"]);
            Assert.Equal("ExportedFunctionName is null", (string)(await client.Call("iTool Cloud Run run", new { IsUseState = true, StateKey = "k" }))["Info"]);
            Assert.Equal("module is null", (string)(await client.Call("iTool Cloud Run missing", count))["Info"]);
        }

        [Fact]
        public async Task EditStateAndTemporaryFunction()
        {
            using var client = await WithModule("edit");
            // Logs in so the socket is bound to a channel before the module is put into edit mode.
            await client.Login("editor");
            // While editing, Get returns the draft script. ExitEdit stores its own script, which
            // is then what the default export runs.
            await client.Call("iTool Cloud EnterEdit edit", new { ScriptContext = "module.exports = () => 'draft';" });
            Assert.Equal("module.exports = () => 'draft';", (string)(await client.Call("iTool Cloud Get edit"))["Body"]["scriptContent"]);
            await client.Call("iTool Cloud ExitEdit edit", new { ScriptContext = "module.exports = () => 'saved';" });
            Assert.Equal("saved", (string)(await client.Call("iTool Cloud Run edit", new { }))["Body"]["Result"]);

            // A temporary function shows up in the same list as modules added normally.
            await client.Call("iTool Cloud AddTemporaryFunction", new { ModuleName = "temp" });
            Assert.Contains((await client.Call("iTool Cloud Get Functions"))["Body"], f => (string)f["moduleName"] == "temp");
        }

        [Fact]
        public async Task HttpInvokeAsGetQueryAndPostOfJson()
        {
            (await WithModule("web")).Dispose();
            using var http = new HttpClient();
            // An HTTP GET passes the fields as a query and answers JSON with lowercase code and
            // message.
            var get = JObject.Parse(await http.GetStringAsync($"http://localhost:{gateway.Port}/invoke?ModuleName=web&ExportedFunctionName=login"));
            Assert.Equal(200, (int)get["code"]);
            // The POST carries the same fields as a JSON body. Parameters 1 and 2 reach the
            // default export, and its Result comes back as 3 in message.
            var body = new StringContent(JsonConvert.SerializeObject(new { ModuleName = "web", Parameters = new object[] { 1, 2 } }), Encoding.UTF8, "application/json");
            var post = JObject.Parse(await (await http.PostAsync($"http://localhost:{gateway.Port}/invoke", body)).Content.ReadAsStringAsync());
            Assert.Equal(200, (int)post["code"]);
            Assert.Equal(3, (int)post["message"]["Result"]);
        }
    }
}
