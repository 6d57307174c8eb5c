// Part of the stand-in for the Orleans cluster this gateway fronts (a separate server program).
using Core.DataAccess.Model;
using Grain.Interfaces;
using Orleans;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Silo.Grains
{
    /// <summary>
    /// Runs module M (the grain's key) with node: its default export or a named one.
    /// </summary>
    public class CloudRunningFunctionGrain : Orleans.Grain, ICloudRunningFunction
    {
        private string ModuleName => this.GetPrimaryKeyString();

        public Task<string> GetFunctionModulePath()
        {
            var exists = File.Exists(CloudFunctionFolder.IndexFile(ModuleName));
            return Task.FromResult(exists ? CloudFunctionFolder.ModulePath(ModuleName) : null);
        }

        public async Task<FunctionResult<object>> Invoke(string channel, object[] parameters)
        {
            var (result, _) = await NodeRunner.RunAsync(ModuleName, null, channel, parameters);
            return ToFunctionResult(result);
        }

        public async Task<FunctionResult<object>> InvokeExport(string channel, string name, object[] parameters)
        {
            var (result, _) = await NodeRunner.RunAsync(ModuleName, name, channel, parameters);
            return ToFunctionResult(result);
        }

        /// <summary>
        /// A result object with a string channel asks to bind the caller to it (isChangeChannel: to change it).
        /// </summary>
        public static FunctionResult<object> ToFunctionResult(object result)
        {
            var functionResult = new FunctionResult<object> { Result = result };
            if (result is Dictionary<string, object> map)
            {
                if (map.TryGetValue("channel", out var channel) && channel is string text)
                    functionResult.Channel = text;
                if (map.TryGetValue("isChangeChannel", out var change) && change is bool flag)
                    functionResult.IsChangeChannel = flag;
            }
            return functionResult;
        }
    }
}
