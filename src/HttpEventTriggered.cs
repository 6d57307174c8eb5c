/*
 * Routes an HTTP context to the worker that the base trigger resolves for it, and awaits that
 * worker. When no worker matches, it writes a JSON body with code 400 and message "router is null"
 * and returns without a worker call. Before and After do nothing, and Error rethrows the exception
 * it receives.
 */
using DotNetty.Framework;
using DotNetty.Framework.BaseModel;
using DotNetty.Framework.BaseTriggers;
using System;
using System.Threading.Tasks;

using Newtonsoft.Json;



namespace DotNetty.Main
{
    public class HttpEventTriggered<THttpContext> : AbstractHttpTrigger, IHttpEventTriggered<THttpContext>
        where THttpContext : AbstractHttpContext, new()
    {
        public async Task ActionAsync(THttpContext httpContext)
        {
            var action = base.GetHttpWorker(httpContext);
            if (action is null)
            {
                httpContext.ResponseBody = JsonConvert.SerializeObject(new { Code = 400, Message = "router is null" });
                return;
            }

            await action.DoWorking(httpContext);
        }

        public void After(THttpContext httpContext)
        {
        }

        public void Before(THttpContext httpContext)
        {
        }

        public void Error(THttpContext httpContext, Exception exception)
        {
            throw exception;
        }
    }
}
