using DotNetty.Framework.BaseTriggers;
using DotNetty.Main.CommandOfParameter;
using DotNetty.Main.CommandWorkers;
using DotNetty.Main.HttpWorkers;
using DotNetty.Main.ModelOfRequest;
using Xunit;

namespace DotNetty.Main.Tests
{
    /// <summary>
    /// The rules the jobs rest on that need no server: reading an HTTP parameter and choosing a worker.
    /// </summary>
    public class RulesTests
    {
        private class CommandTrigger : AbstractCommandTrigger
        {
        }

        [Fact]
        public void HttpParameterIsReadFromJsonBodyOrQueryString()
        {
            var json = new FunctionHttpContext { Body = "{\"ModuleName\":\"m\",\"Parameters\":[1,\"a\"]}", QueryString = "ModuleName=q" };
            var fromJson = json.GetParameter<CloudFunctionParameterOfHttpRuning>();
            Assert.Equal("m", fromJson.ModuleName);
            Assert.Equal(2, fromJson.Parameters.Length);

            var query = new FunctionHttpContext { QueryString = "ModuleName=m&IsUseState=true&StateKey=k&Flag" };
            var fromQuery = query.GetParameter<CloudFunctionParameterOfHttpRuning>();
            Assert.Equal("m", fromQuery.ModuleName);
            Assert.True(fromQuery.IsUseState);
            Assert.Equal("k", fromQuery.StateKey);
            Assert.Null(query.GetParameter()["Flag"]);
            Assert.Equal("m", query.GetParameter()["modulename"]);

            Assert.Null(new FunctionHttpContext().GetParameter<CloudFunctionParameterOfHttpRuning>());
            Assert.Null(new FunctionHttpContext { Body = "{not json}" }.GetParameter<CloudFunctionParameterOfHttpRuning>());
        }

        [Fact]
        public void FirstWorkerThatClaimsTheCommandIsChosen()
        {
            var trigger = new CommandTrigger();
            Assert.IsType<CloudFunctionWorker>(trigger.GetCommandWorker(new QueryMessageRequest { CommandText = "iTool Cloud Run m" }));
            Assert.IsType<DeveloperMemberWorker>(trigger.GetCommandWorker(new QueryMessageRequest { CommandText = "itool  developer LOGIN" }));
            Assert.IsType<DatabaseConfigurationWorker>(trigger.GetCommandWorker(new QueryMessageRequest { CommandText = "iTool Excuted Sql" }));
            Assert.IsType<NotifyMessageWorker>(trigger.GetCommandWorker(new QueryMessageRequest { CommandText = "iTool Sesstion IntoChannel" }));
            Assert.Null(trigger.GetCommandWorker(new QueryMessageRequest { CommandText = "iTool Nothing" }));

            var http = new HttpEventTriggered<FunctionHttpContext>();
            Assert.IsType<HeartbeatWorker>(http.GetHttpWorker(new FunctionHttpContext { Path = "/heartbeat" }));
            Assert.IsType<InvokeFunctionWorker>(http.GetHttpWorker(new FunctionHttpContext { Path = "/x", QueryString = "ModuleName=m" }));
            Assert.Null(http.GetHttpWorker(new FunctionHttpContext { Path = "/x" }));
        }
    }
}
