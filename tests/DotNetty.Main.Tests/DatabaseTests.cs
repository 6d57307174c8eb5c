/*
 * Tests the database commands against a registered SQL Server connection string: registering,
 * changing, reading and removing a connection, checking whether one opens, running SQL batches,
 * listing tables with their columns, and APIJSON create, read, update and delete. Connections are
 * registered under a title, and later commands name only the title. Each test uses its own title
 * and its own tables.
 */
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace DotNetty.Main.Tests
{
    /// <summary>
    /// The database commands and APIJSON on a connection registered to a stand-in database.
    /// </summary>
    [Collection("gateway")]
    public class DatabaseTests
    {
        /// <summary>
        /// Used both as stored text and as a real connection. IsOpen answers "1" for this database
        /// and "0" for the Missing one below.
        /// </summary>
        private const string Connection = "Data Source=localhost;database=Project.Orleans;uid=sa;pwd=sa;";
        private readonly Gateway gateway;

        public DatabaseTests(Gateway gateway) => this.gateway = gateway;

        [Fact]
        public async Task RegisterModifyGetRemoveAndIsOpen()
        {
            using var client = await Client.Open(gateway.Port);
            // Register answers "1" even for the unusable text "x". Modify then replaces it, and
            // Get returns the new text.
            Assert.Equal("1", (string)(await client.Call("iTool Database Register", new { Title = "conf", Connaction = "x" }))["Body"]);
            await client.Call("iTool Database Modify", new { Title = "conf", Connaction = Connection });
            Assert.Equal(Connection, (string)(await client.Call("iTool Database Get", new { Title = "conf" }))["Body"]);
            await client.Call("iTool Database Remove", new { Title = "conf" });
            // After Remove, Get answers a null Body.
            Assert.Null((string)(await client.Call("iTool Database Get", new { Title = "conf" }))["Body"]);

            Assert.Equal("1", (string)(await client.Call("iTool Database IsOpen", new { Connaction = Connection }))["Body"]);
            Assert.Equal("0", (string)(await client.Call("iTool Database IsOpen", new { Connaction = "Data Source=localhost;database=Missing;" }))["Body"]);
        }

        [Fact]
        public async Task ExcutedSqlAndGetList()
        {
            using var client = await Client.Open(gateway.Port);
            await client.Call("iTool Database Register", new { Title = "sql", Connaction = Connection });
            // One batch creates, inserts and selects. Body.Table holds the rows of the final
            // select.
            var sql = "create table [Notes] ([id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY, [text] NVARCHAR(50)); insert into [Notes]([text]) values('a'); select * from [Notes]";
            var data = (await client.Call("iTool Excuted Sql", new { Title = "sql", Sql = sql }))["Body"];
            Assert.Equal("a", (string)data["Table"][0]["text"]);

            // GetList groups each registered title's tables with their columns, in column order,
            // each with its name and whether it is the key.
            var list = (await client.Call("iTool Database GetList"))["Body"];
            var notes = list.Single(d => (string)d["db"] == "sql")["tables"]["Notes"];
            Assert.Equal(new[] { "id", "text" }, notes.Select(c => (string)c["columnName"]));
            Assert.Equal(new[] { true, false }, notes.Select(c => (bool)c["isKey"]));
        }

        [Fact]
        public async Task ApiJsonQueriesAndChangesRows()
        {
            using var client = await Client.Open(gateway.Port);
            await client.Call("iTool Database Register", new { Title = "api", Connaction = Connection });
            await client.Call("iTool Excuted Sql", new { Title = "api", Sql = "create table [Users] ([id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY, [name] NVARCHAR(50), [age] INT)" });

            // Sends the script as JSON text with the connection's title. A reply with Code 200
            // gives its parsed Body, whose own lowercase code is APIJSON's status. Any other reply
            // is returned whole, with the capital Code.
            async Task<JObject> Api(string method, object script)
            {
                var reply = await client.Call("iTool APIJSON", new { MothodType = method, Script = JObject.FromObject(script).ToString(), Connaction = new { Title = "api" } });
                return reply["Code"].Value<int>() == 200 ? JObject.Parse((string)reply["Body"]) : (JObject)reply;
            }

            // Register adds the row and returns it with its new id, which the modify and remove
            // steps use.
            var added = await Api("register", new { Users = new { name = "ann", age = 30 } });
            Assert.Equal(200, (int)added["code"]);
            await Api("register", new { Users = new { name = "bob", age = 20 } });

            Assert.Equal(30, (int)(await Api("get", new { Users = new { name = "ann" } }))["Users"]["age"]);
            // A list query: count 1 from page 0, only the name column, ordered by age descending
            // ("age-"). So ann, at 30, comes first, and age is absent.
            var page = await Api("get", new JObject { ["[]"] = new JObject { ["count"] = 1, ["page"] = 0, ["Users"] = new JObject { ["@column"] = "name", ["@order"] = "age-" } } });
            Assert.Equal("ann", (string)page["[]"].Single()["Users"]["name"]);
            Assert.Null(page["[]"].Single()["Users"]["age"]);

            var id = (int)added["Users"]["id"];
            await Api("modify", new { Users = new { id, age = 31 } });
            Assert.Equal(31, (int)(await Api("get", new { Users = new { id } }))["Users"]["age"]);
            await Api("remove", new { Users = new { id } });
            // After remove, reading by id gives Users as a JSON null.
            Assert.Equal(JTokenType.Null, (await Api("get", new { Users = new { id } }))["Users"].Type);

            // An unknown table, an unknown column, and a modify without an id each give 400 inside
            // the Body.
            Assert.Equal(400, (int)(await Api("get", new { Nobody = new { id } }))["code"]);
            Assert.Equal(400, (int)(await Api("get", new { Users = new { nothing = 1 } }))["code"]);
            Assert.Equal(400, (int)(await Api("modify", new { Users = new { age = 1 } }))["code"]);
            // An unknown method type is refused by the command itself, so the error is in the
            // reply's outer Code.
            Assert.Equal(10004, (int)(await Api("put", new { Users = new { id } }))["Code"]);
        }
    }
}
