// Part of the stand-in for the Orleans cluster this gateway fronts (a separate server program).
using System.IO;

namespace Silo.Grains
{
    /// <summary>
    /// Where module M lives: the folder ./CloudFunctions/M (working directory) with index.js.
    /// </summary>
    public static class CloudFunctionFolder
    {
        public const string Root = "./CloudFunctions";

        public static string ModulePath(string moduleName) => Root + "/" + moduleName;

        /// <summary>
        /// The module's folder; a name that is not one plain folder name is refused.
        /// </summary>
        public static string Folder(string moduleName)
        {
            if (string.IsNullOrWhiteSpace(moduleName) || moduleName == "." || moduleName == ".."
                || moduleName == "node_modules" || moduleName.IndexOfAny(new[] { '/', '\\' }) >= 0
                || moduleName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw NodeRunner.Failure($"invalid module name: {moduleName}");

            return Path.GetFullPath(Path.Combine(Root, moduleName));
        }

        public static string IndexFile(string moduleName) => Path.Combine(Folder(moduleName), "index.js");
    }
}
