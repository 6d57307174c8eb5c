/*
 * Adds a channel string and a module name to the inherited run parameters: state flag, state key,
 * function name and arguments.
 */
namespace DotNetty.Main.CommandOfParameter
{
    /// <summary>
    /// 执行云函数参数
    /// </summary>
    public class CloudFunctionParameterOfHttpRuning : CloudFunctionParameterOfRuning
    {
        public string Channel { get; set; }
        /// <summary>
        /// 模块名称
        /// </summary>
        public string ModuleName { get; set; }
    }
}
