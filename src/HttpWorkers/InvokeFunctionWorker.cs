/*
 * Runs a cloud function over HTTP and writes a JSON object with a code and a message as the
 * response body. This worker claims a request whenever its context parses into a function-run
 * parameter. DoWorking then checks the injected Orleans connection and calls the function's grain.
 * It mirrors the WebSocket run path, except that the channel comes from the parameter and no token
 * is bound. Validation failures are reported inside the body with code 400 rather than thrown.
 */
using DotNetty.Framework;
using DotNetty.Framework.BaseModel;
using DotNetty.Main.CommandOfParameter;
using DotNetty.Main.ModelOfRequest;
using DotNetty.OrleansClient;
using Grain.Interfaces;
using Newtonsoft.Json;
using Orleans;
using System.Threading.Tasks;

namespace DotNetty.Main.HttpWorkers
{
    public class InvokeFunctionWorker : IHttpWorker
    {
        public int SecondOfTimeOut { get; set; } = 10;

        private OrleansClientConnaction orleans;

        public InvokeFunctionWorker(OrleansClientConnaction orleans)
        {
            this.orleans = orleans;
        }

        public async Task DoWorking<THttpContext>(THttpContext context)
            where THttpContext : AbstractHttpContext, new()
        {
            // The parameter is parsed again here, after IsUseWorking already parsed it to decide
            // selection.
            var parameter = (context as FunctionHttpContext).GetParameter<CloudFunctionParameterOfHttpRuning>();
            object result;

            if (orleans.IsServiceActive(out IClusterClient cluster))
                result = await InvokeFunctionAsync(cluster, parameter);
            else
                result = new { code = 409, message = 2 };

            context.ResponseBody = JsonConvert.SerializeObject(result);
        }

        public bool IsUseWorking<THttpContext>(THttpContext context)
            where THttpContext : AbstractHttpContext, new()
        {
            // Any request whose parameter parses to a non-null object is claimed, with no path
            // check.
            var parameter = (context as FunctionHttpContext).GetParameter<CloudFunctionParameterOfHttpRuning>();

            return parameter != null;
        }

        private async Task<object> InvokeFunctionAsync(IClusterClient cluster, CloudFunctionParameterOfHttpRuning parameter)
        {
            // Checks run in order: ModuleName, then for stateful calls ExportedFunctionName,
            // StateKey and the module path. The first failure's message is returned.
            if (string.IsNullOrWhiteSpace(parameter.ModuleName))
                return new
                {
                    code = 400,
                    message = "ModuleName is null"
                };

            var function = cluster.GetGrain<ICloudRunningFunction>(parameter.ModuleName);

            if (parameter.IsUseState)
            {
                if (string.IsNullOrWhiteSpace(parameter.ExportedFunctionName))
                    return new
                    {
                        code = 400,
                        message = "ExportedFunctionName is null"
                    };

                if (string.IsNullOrWhiteSpace(parameter.StateKey))
                    return new
                    {
                        code = 400,
                        message = "StateKey is null"
                    };

                var modulePath = await function.GetFunctionModulePath();

                if (string.IsNullOrWhiteSpace(modulePath))
                    return new
                    {
                        code = 400,
                        message = "module is null"
                    };

                // Uses the same key scheme as the WebSocket path (StateKey plus "_" plus module
                // path), so HTTP and WebSocket calls with the same key address the same state
                // grain.
                var stateGrainKey = parameter.StateKey + "_" + modulePath;

                var stateGrain = cluster.GetGrain<ICloudRunningFunctionContainState>(stateGrainKey);

                return new
                {
                    code = 200,
                    message = await stateGrain.InvokeExport(parameter.ExportedFunctionName.ToLower(), parameter.Channel, parameter.Parameters)
                };
            }
            else
            {
                // Without an export name, Invoke is called instead of InvokeExport; export names
                // are lowercased.
                if (string.IsNullOrWhiteSpace(parameter.ExportedFunctionName))
                    return new
                    {
                        code = 200,
                        message = await function.Invoke(parameter.Channel, parameter.Parameters)
                    };
                else
                    return new
                    {
                        code = 200,
                        message = await function.InvokeExport(parameter.Channel, parameter.ExportedFunctionName.ToLower(), parameter.Parameters)
                    };
            }
        }
    }
}
