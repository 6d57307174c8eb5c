/*
 * Property bag for adding a cloud function: module name, script text, package list, and a state
 * flag that defaults to false.
 */
namespace DotNetty.Main.CommandOfParameter
{
    public class CloudFunctionParameterOfAdd
    {
        public bool IsUseState { get; set; } = false;
        public string[] Packages { get; set; }
        public string ModuleName { get; set; }
        public string ScriptContext { get; set; }
    }
}
