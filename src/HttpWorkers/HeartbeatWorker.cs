/*
 * Answers any request whose path is exactly "/heartbeat" with the body "Ok"; the method is not
 * checked, and the path match is case-sensitive with no trailing slash allowed.
 */
using DotNetty.Framework;
using DotNetty.Framework.BaseModel;
using System.Threading.Tasks;

namespace DotNetty.Main.HttpWorkers
{
    public class HeartbeatWorker : IHttpWorker
    {
        public Task DoWorking<THttpContext>(THttpContext context)
            where THttpContext : AbstractHttpContext, new()
        {
            context.ResponseBody = "Ok";

            return Task.CompletedTask;
        }

        public int SecondOfTimeOut { get; set; } = 10;

        public bool IsUseWorking<THttpContext>(THttpContext context)
            where THttpContext : AbstractHttpContext, new()
        {
            return context.Path == "/heartbeat";
        }
    }
}
