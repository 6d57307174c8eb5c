// Part of the stand-in for the Orleans cluster this gateway fronts (a separate server program).
using Core.DataAccess.Model;
using Grain.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Silo.Grains
{
    /// <summary>
    /// The modules under ./CloudFunctions.
    /// </summary>
    public class EditCloudFunctionListGrain : Orleans.Grain, IEditCloudFunctionList
    {
        public Task<List<Function>> GetFilesDetail()
        {
            var list = new List<Function>();
            if (Directory.Exists(CloudFunctionFolder.Root))
            {
                foreach (var folder in Directory.GetDirectories(CloudFunctionFolder.Root).OrderBy(f => f, StringComparer.Ordinal))
                {
                    var moduleName = Path.GetFileName(folder);
                    if (moduleName != "node_modules" && File.Exists(Path.Combine(folder, "index.js")))
                        list.Add(new Function { modulePath = CloudFunctionFolder.ModulePath(moduleName), moduleName = moduleName });
                }
            }
            return Task.FromResult(list);
        }

        /// <summary>
        /// Creates the module with an empty export unless it exists.
        /// </summary>
        public Task AddTemporaryFunction(bool isUseState, string moduleName, string channel)
        {
            var index = CloudFunctionFolder.IndexFile(moduleName);
            if (!File.Exists(index))
            {
                Directory.CreateDirectory(CloudFunctionFolder.Folder(moduleName));
                File.WriteAllText(index, "module.exports = {};\n");
            }
            return Task.CompletedTask;
        }
    }
}
