// Part of the stand-in for the Orleans cluster this gateway fronts (a separate server program).
using Core.DataAccess.Model;
using Grain.Interfaces;
using Orleans;
using System;
using System.Threading.Tasks;

namespace Silo.Grains
{
    /// <summary>
    /// Runs the exports of a module with a state (this.state) kept here between calls; the key is stateKey_modulePath.
    /// </summary>
    public class CloudRunningFunctionContainStateGrain : Orleans.Grain, ICloudRunningFunctionContainState
    {
        private const string Separator = "_" + CloudFunctionFolder.Root + "/";
        private string stateJson = "{}";

        public async Task<FunctionResult<object>> InvokeExport(string name, string channel, object[] parameters)
        {
            var key = this.GetPrimaryKeyString();
            var index = key.LastIndexOf(Separator, StringComparison.Ordinal);
            if (index < 0)
                throw new ArgumentException($"key {key} is not stateKey_{CloudFunctionFolder.Root}/module");

            var moduleName = key.Substring(index + Separator.Length);
            var (result, state) = await NodeRunner.RunAsync(moduleName, name, channel, parameters, true, stateJson);
            stateJson = state;
            return CloudRunningFunctionGrain.ToFunctionResult(result);
        }
    }
}
