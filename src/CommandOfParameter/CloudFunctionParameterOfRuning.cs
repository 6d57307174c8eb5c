namespace DotNetty.Main.CommandOfParameter
{
    /// <summary>
    /// 执行云函数参数
    /// </summary>
    public class CloudFunctionParameterOfRuning
    {

        /// <summary>
        /// 是否使用状态机
        /// </summary>
        public bool IsUseState { get; set; }
        /// <summary>
        /// 状态机对应的Key 默认为ModuleName
        /// </summary>
        public string StateKey { get; set; }
        /// <summary>
        /// 可执行函数名称
        /// </summary>
        public string ExportedFunctionName { get; set; }
        /// <summary>
        /// 参数
        /// </summary>
        public object[] Parameters { get; set; }
    }
}
