/*
 * Property bag holding a replacement package list and script text.
 */
namespace DotNetty.Main.CommandOfParameter
{
    public class CloudFunctionParameterOfModify
    {
        public string[] Packages { get; set; }
        public string ScriptContext { get; set; }
    }
}
