/*
 * Handles every "iTool Cloud ..." WebSocket command for cloud functions: listing, adding,
 * updating, removing, reading, editing and running script modules held by Orleans grains.
 * DoWorking first confirms the cluster client is active, then tests the command against a chain of
 * matchers in a fixed order and runs the first branch that matches. Adding and updating hand
 * package installs to the injected installer, whose progress messages are serialized and pushed
 * onto cluster streams. Running a function may return a new channel name. In that case BindChannel
 * issues a fresh token, subscribes the connection and marks the channel online under this node's
 * configured title.
 */
using Core.DataAccess.Model;
using Core.Framework;
using DotNetty.Framework;
using DotNetty.Main.CommandOfParameter;
using DotNetty.OrleansClient;
using Grain.Interfaces;
using Local.Interface;
using Newtonsoft.Json;
using Orleans;
using Orleans.Streams;
using System;
using System.IO;
using System.Threading.Tasks;

namespace DotNetty.Main.CommandWorkers
{
    public class CloudFunctionWorker : BaseChannelWorker, IChannelWorker
    {
        public int SecondOfTimeOut { get; set; } = 10;
        private ICloudFunction iCloudFunction;
        private INodeInstallPackage iNodeInstallPackage;
        /// <summary>
        /// Its Title names this node when a channel is marked online or offline.
        /// </summary>
        private ConfigInfo config;

        public CloudFunctionWorker(
            ICloudFunction cloudFunction,
            INodeInstallPackage nodeInstallPackage,
            ConfigInfo config)
        {
            this.iCloudFunction = cloudFunction;
            this.iNodeInstallPackage = nodeInstallPackage;
            this.config = config;
        }

        public async Task<DoWorkResponse> DoWorking<TMessage>(HandleDoWorkingContext<TMessage> context)
            where TMessage : AbstractMessage
        {
            IClusterClient cluster;
            // Starts as an empty object so that branches which only perform an action, such as
            // entering edit mode, still reply with a non-null body. A command that passes
            // IsUseWorking but matches no branch, such as the five-word "iTool Cloud Run a b",
            // also replies with this object.
            object result = new object();

            //先验证当前Service是否正常
            if (GetClusterClient(out cluster))
            {
                //--获取
                if (this.get(context.Message))
                {
                    var getGrain = cluster.GetGrain<IEditCloudFunctionList>(0);
                    result = await getGrain.GetFilesDetail();
                }
                //--修改
                else if (this.update(context.Message, out var moduleName))
                {
                    var parameter = context.Message.GetParameterModel<CloudFunctionParameterOfModify>();

                    var modifyGrain = cluster.GetGrain<IEditCloudFunction>(moduleName);
                    // The script is saved through the module's grain before packages are
                    // installed, and the reply is "1" once InstallPackages returns.
                    await modifyGrain.Modify(parameter.ScriptContext);

                    this.iNodeInstallPackage.InstallPackages(message =>
                    {
                        // Each progress message is serialized to JSON and published to the stream
                        // whose id is derived from "installpackage" in the "SiloServiceStream"
                        // namespace. The stream provider is the one named by the
                        // RabbitMQ:NameOfStream setting.
                        string streamProviderName = AppSetting.GetValue("RabbitMQ:NameOfStream");
                        var stream = cluster.GetStreamProvider(streamProviderName).GetStream<string>("installpackage".ToGuid(), "SiloServiceStream");
                        stream.OnNextAsync(JsonConvert.SerializeObject(message));
                    }, parameter.Packages);

                    result = "1";
                }
                //--添加
                else if (this.add(context.Message))
                {
                    var parameter = context.Message.GetParameterModel<CloudFunctionParameterOfAdd>();

                    // Rejects names that resolve outside ./CloudFunctions/, such as "../other",
                    // before anything is written.
                    if (!IsModuleInsideFunctionFolder(parameter.ModuleName))
                        return GetErrorResponseOfParameterValidationFailed(context, "ModuleName is invalid");

                    // Add publishes its build messages to the stream keyed from "scriptbudiler"
                    // and returns a status object that becomes the reply body.
                    var installMessage = this.iCloudFunction.Add(message =>
                    {
                        string streamProviderName = AppSetting.GetValue("RabbitMQ:NameOfStream");
                        var stream = cluster.GetStreamProvider(streamProviderName).GetStream<string>("scriptbudiler".ToGuid(), "SiloServiceStream");
                        stream.OnNextAsync(JsonConvert.SerializeObject(message));
                    }, new Function()
                    {
                        modulePath = "./CloudFunctions/" + parameter.ModuleName,
                        moduleName = parameter.ModuleName,
                        scriptContent = parameter.ScriptContext,
                        isUseState = parameter.IsUseState
                    });

                    // Packages are installed only when the add reports IsFinished; otherwise the
                    // status object is returned without installing anything.
                    if (installMessage.IsFinished)
                    {
                        this.iNodeInstallPackage.InstallPackages(message =>
                        {
                            string streamProviderName = AppSetting.GetValue("RabbitMQ:NameOfStream");
                            var stream = cluster.GetStreamProvider(streamProviderName).GetStream<string>("installpackage".ToGuid(), "SiloServiceStream");
                            stream.OnNextAsync(JsonConvert.SerializeObject(message));
                        }, parameter.Packages);
                    }

                    result = installMessage;
                }
                //--删除
                else if (this.remove(context.Message, out moduleName))
                {
                    var moduleNamePath = "./CloudFunctions/" + moduleName;

                    // A module still referenced by a reminder through its path is kept, and the
                    // reply is "0". Only an unreferenced module is removed, with reply "1".
                    var isExistModulePath = await cluster.GetGrain<IReminders>(0).IsExistByModulePath(moduleNamePath);
                    if (isExistModulePath)
                    {
                        result = "0";
                    }
                    else
                    {
                        var removeGrain = cluster.GetGrain<IEditCloudFunction>(moduleName);

                        await removeGrain.Remove();

                        result = "1";
                    }
                }
                //--根据Module获取信息
                else if (this.getModuleByName(context.Message, out moduleName))
                {
                    var detailGrain = cluster.GetGrain<IEditCloudFunction>(moduleName);
                    result = await detailGrain.GetDetail();
                }
                //--执行云方法
                else if (this.run(context.Message, out moduleName))
                {
                    var parameter = context.Message.GetParameterModel<CloudFunctionParameterOfRuning>();

                    // This is the channel already bound to this connection, if any. Whether it is
                    // empty decides below whether a returned channel counts as a first binding.
                    var channel = context.ChannelHandlerContext.GetChannel();
                    var func = cluster.GetGrain<ICloudRunningFunction>(moduleName);

                    if (parameter.IsUseState)
                    {
                        if (string.IsNullOrWhiteSpace(parameter.ExportedFunctionName))
                            return GetErrorResponseOfParameterValidationFailed(context, "ExportedFunctionName is null");

                        if (string.IsNullOrWhiteSpace(parameter.StateKey))
                            return GetErrorResponseOfParameterValidationFailed(context, "StateKey is null");

                        var modulePath = await func.GetFunctionModulePath();

                        if (string.IsNullOrWhiteSpace(modulePath))
                            return GetErrorResponseOfParameterValidationFailed(context, "module is null");

                        // State grains are keyed per state key and module path: StateKey "u1" with
                        // module path "p" gives "u1_p", so the same key under two modules keeps
                        // separate state.
                        var stateGrainKey = parameter.StateKey + "_" + modulePath;
                        var stateGrain = cluster.GetGrain<ICloudRunningFunctionContainState>(stateGrainKey);

                        // Export names are lowercased here and in the stateless branch, so callers
                        // may send them in any case.
                        result = await stateGrain.InvokeExport(
                              parameter.ExportedFunctionName.ToLower(),
                              channel,
                              parameter.Parameters);
                    }
                    else
                    {
                        result = string.IsNullOrWhiteSpace(parameter.ExportedFunctionName)
                           ? await func.Invoke(channel, parameter.Parameters)
                           : await func.InvokeExport(
                               channel,
                               parameter.ExportedFunctionName.ToLower(),
                               parameter.Parameters);
                    }

                    // Both run branches' results are treated as FunctionResult<object>. The
                    // function's output channel and its IsChangeChannel flag choose between the
                    // binding, switching and plain-reply outcomes.
                    var outChannel = (result as FunctionResult<object>).Channel;
                    // First case: the function named a channel, and either the connection has none
                    // yet or no change was requested. A new token is bound and returned, as on a
                    // first binding with no current channel.
                    if (!string.IsNullOrWhiteSpace(outChannel) && (string.IsNullOrWhiteSpace(channel) || !(result as FunctionResult<object>).IsChangeChannel))
                    {
                        //新建Token
                        var newToken = await BindChannel(cluster, outChannel, context);

                        (result as FunctionResult<object>).Token = newToken.ToString();

                        return GetWorkResponse(context, newToken, false, result);
                    }
                    else if ((result as FunctionResult<object>).IsChangeChannel)
                    {
                        var channelGrain = cluster.GetGrain<IChannelService>(channel);
                        await channelGrain.Offline(config.Title);

                        var oldToken = context.ChannelHandlerContext.GetChannelToken();
                        //解除绑定
                        context.ChannelHandlerContext.ClearChannel();

                        if (!string.IsNullOrWhiteSpace(outChannel))
                        {
                            //解除Token与当前链接通道的绑定关系
                            await cluster.GetGrain<IBuildChannelToken>(oldToken).ClearToken();

                            //新建Token
                            var newToken = await BindChannel(cluster, outChannel, context);

                            (result as FunctionResult<object>).Token = newToken.ToString();

                            return GetWorkResponse(context, newToken, false, result);
                        }
                        else
                        {
                            return GetWorkResponse(context, null, true, result);
                        }
                    }
                }
                //--退出编辑
                else if (this.exitEdit(context.Message, out moduleName))
                {
                    var parameter = context.Message.GetParameterModel<CloudFunctionParameterOfModify>();

                    var exitEditGrain = cluster.GetGrain<IEditCloudFunction>(moduleName);

                    // Leaving edit mode passes the current script text to the grain; no result is
                    // set.
                    await exitEditGrain.ExitEditState(parameter.ScriptContext);
                }
                //--进入编辑
                else if (this.enterEdit(context.Message, out moduleName))
                {
                    var parameter = context.Message.GetParameterModel<CloudFunctionParameterOfModify>();

                    var enterEditGrain = cluster.GetGrain<IEditCloudFunction>(moduleName);

                    // Entering edit mode passes the script and this connection's channel, tying
                    // the edit session to that channel.
                    await enterEditGrain.Edit(parameter.ScriptContext, context.Channel);
                }
                //--添加临时方法
                else if (this.addTemporaryFunction(context.Message))
                {
                    var parameter = context.Message.GetParameterModel<CloudFunctionParameterOfAdd>();

                    var temporaryGrain = cluster.GetGrain<IEditCloudFunctionList>(0);

                    // context.Channel comes from the connection, so the temporary function is
                    // registered against the caller's channel.
                    await temporaryGrain.AddTemporaryFunction(parameter.IsUseState, parameter.ModuleName, context.Channel);
                }
            }
            else
            {
                return GetErrorResponseOfOrleansNotActive(context);
            }

            // Reached by every branch that did not return early. This includes a run whose
            // function gave no output channel and requested no change.
            return GetWorkResponse(context, result);
        }

        private static bool IsModuleInsideFunctionFolder(string moduleName)
        {
            if (string.IsNullOrWhiteSpace(moduleName))
                return false;

            // Both paths are made absolute, which resolves ".." segments. The base keeps its
            // trailing separator, so a sibling folder such as "../CloudFunctionsX" fails the
            // case-sensitive prefix test.
            var basePath = Path.GetFullPath("./CloudFunctions/");
            var fullPath = Path.GetFullPath(Path.Combine(basePath, moduleName));

            // The length check rejects a name that resolves to the base folder itself.
            return fullPath.StartsWith(basePath, StringComparison.Ordinal) && fullPath.Length > basePath.Length;
        }

        private async Task<Guid> BindChannel<TMessage>(
            IClusterClient cluster, string channel,
            HandleDoWorkingContext<TMessage> context)
            where TMessage : AbstractMessage
        {
            //新建Token
            var token = Guid.NewGuid();

            // Order matters: the token grain is bound to the channel first, then the connection
            // subscribes to every topic the channel already has. Next the local binding is made,
            // and only then is the channel marked online under config.Title.
            await cluster.GetGrain<IBuildChannelToken>(token).BindChannel(channel);

            var iChannel = cluster.GetGrain<IChannelService>(channel);
            //订阅话题
            var channelSubscriptions = await iChannel.GetSubscribes();
            foreach (var subscription in channelSubscriptions)
                context.ChannelHandlerContext.Subscribe(subscription, cluster);

            context.ChannelHandlerContext.BindChannel(channel, token, cluster);

            await iChannel.GoOnline(config.Title);

            return token;
        }

        /// <summary>
        /// Get, Remove, Update, Run, ExitEdit, EnterEdit and AddTemporaryFunction match by prefix
        /// after spaces are removed and case is lowered, while Add Function must match exactly. A
        /// prefix match alone does not guarantee that DoWorking finds a branch.
        /// </summary>
        public bool IsUseWorking<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            var getToken = "iTool Cloud Get";
            var addToken = "iTool Cloud Add Function";
            var removeToken = "iTool Cloud Remove";
            var updateToken = "iTool Cloud Update";
            var runToken = "iTool Cloud Run";
            var exitEditToken = "iTool Cloud ExitEdit";

            var enterEditToken = "iTool Cloud EnterEdit";
            var addTemporaryFunctionToken = "iTool Cloud AddTemporaryFunction";

            var newValue = this.TrimAndToLower(message.CommandText);

            return newValue.StartsWith(this.TrimAndToLower(getToken)) ||
                newValue == this.TrimAndToLower(addToken) ||
                newValue.StartsWith(this.TrimAndToLower(removeToken)) ||
                newValue.StartsWith(this.TrimAndToLower(updateToken)) ||
                newValue.StartsWith(this.TrimAndToLower(runToken)) ||
                newValue.StartsWith(this.TrimAndToLower(exitEditToken)) ||
                newValue.StartsWith(this.TrimAndToLower(enterEditToken)) ||
                newValue.StartsWith(this.TrimAndToLower(addTemporaryFunctionToken));
        }

        private bool get<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            var token = "iTool Cloud Get Functions";

            return this.TrimAndToLower(message.CommandText) == this.TrimAndToLower(token);
        }

        private bool getModuleByName<TMessage>(TMessage message, out string moduleName) where TMessage : AbstractMessage
        {
            var token = "iTool Cloud Get";

            return this.GetModuleName(message, token, out moduleName);
        }

        private bool add<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            var token = "iTool Cloud Add Function";

            return this.TrimAndToLower(message.CommandText) == this.TrimAndToLower(token);
        }

        private bool run<TMessage>(TMessage message, out string moduleName) where TMessage : AbstractMessage
        {
            var token = "iTool Cloud Run";

            return this.GetModuleName(message, token, out moduleName);
        }

        private bool remove<TMessage>(TMessage message, out string moduleName) where TMessage : AbstractMessage
        {
            var token = "iTool Cloud Remove";

            return this.GetModuleName(message, token, out moduleName);
        }

        private bool update<TMessage>(TMessage message, out string moduleName) where TMessage : AbstractMessage
        {
            var token = "iTool Cloud Update";

            return this.GetModuleName(message, token, out moduleName);
        }

        private bool exitEdit<TMessage>(TMessage message, out string moduleName) where TMessage : AbstractMessage
        {
            var token = "iTool Cloud ExitEdit";

            return this.GetModuleName(message, token, out moduleName);
        }

        private bool enterEdit<TMessage>(TMessage message, out string moduleName) where TMessage : AbstractMessage
        {
            var token = "iTool Cloud EnterEdit";

            return this.GetModuleName(message, token, out moduleName);
        }

        private bool addTemporaryFunction<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            var token = "iTool Cloud AddTemporaryFunction";

            return this.TrimAndToLower(message.CommandText) == this.TrimAndToLower(token);
        }

        private bool GetModuleName<TMessage>(TMessage message, string command, out string moduleName) where TMessage : AbstractMessage
        {
            // The prefix test ignores spaces and case, but the module name is taken from the raw
            // text split on single spaces, which must give exactly four words. "iTool Cloud Run
            // calc" yields "calc", while "iTool  Cloud Run calc" with a double space yields five
            // words and no match.
            var isMatch = this.TrimAndToLower(message.CommandText).StartsWith(this.TrimAndToLower(command));

            if (isMatch)
            {
                var words = message.CommandText.Split(" ");

                isMatch = words.Length == 4;

                if (isMatch)
                    moduleName = words[words.Length - 1];
                else
                    moduleName = string.Empty;
            }
            else
            {
                moduleName = string.Empty;
            }

            return isMatch;
        }
    }
}
