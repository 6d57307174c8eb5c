/*
 * Runs an APIJSON-style data request against a named database connection for one WebSocket
 * command. DoWorking asks the cluster's configuration grain (key 0) for the connection registered
 * under the parameter's title. It builds a fresh db context and controller around that connection
 * and dispatches on the parameter's method type, turning the controller's result into a string for
 * the response body. If the cluster client is not active, or the method type is unknown, one of
 * the base class's error responses is returned instead.
 */
using DotNetty.Framework;
using DotNetty.Main.CommandOfParameter;
using DotNetty.OrleansClient;
using Core.DataAccess.ApiJson;
using Grain.Interfaces;
using Orleans;
using System;
using System.Threading.Tasks;
using Core.Framework;

namespace DotNetty.Main.CommandWorkers
{
    public class APIJSONChannelWorker : BaseChannelWorker, IChannelWorker
    {
        public int SecondOfTimeOut { get; set; } = 20;

        public async Task<DoWorkResponse> DoWorking<TMessage>(HandleDoWorkingContext<TMessage> context)
            where TMessage : AbstractMessage
        {
            object result = null;
            if (GetClusterClient(out IClusterClient cluster))
            {
                var parameter = context.Message.GetParameterModel<APIJSONParameter>();
                var title = parameter.Connaction.Title;
                var getConfiguration = cluster.GetGrain<IDatabaseConfiguration>(0);

                var connaction = await getConfiguration.GetConnactionByTitle(title);

                var dbContext = new ApiJsonDbContext(connaction);
                var apiJson = new ApiJsonController(new SelectTable(dbContext), dbContext);

                // The method type is lowercased, so "GET" and "Get" both select the query branch.
                // An unrecognized value such as "delete" returns the null-worker error without
                // running the script.
                switch (parameter.MothodType.ToLower())
                {
                    case "get":
                        result = apiJson.Query(parameter.Script).ToString();
                        break;

                    case "register":
                        result = apiJson.Add(parameter.Script).ToString();
                        break;

                    case "modify":
                        result = apiJson.Edit(parameter.Script).ToString();
                        break;

                    case "remove":
                        result = apiJson.Remove(parameter.Script).ToString();
                        break;

                    default:
                        return this.GetErrorResponseOfNullWorking(context);
                }
            }
            else
            {
                return this.GetErrorResponseOfOrleansNotActive(context);
            }

            return this.GetWorkResponse(context, result);
        }

        public bool IsUseWorking<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            // Spaces and case are ignored on both sides, so "itool apijson" and "iToolAPIJSON"
            // both select this worker.
            var token = "iTool APIJSON";
            return this.TrimAndToLower(message.CommandText) == this.TrimAndToLower(token);
        }
    }
}
