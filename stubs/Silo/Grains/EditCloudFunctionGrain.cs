// Part of the stand-in for the Orleans cluster this gateway fronts (a separate server program).
using Core.DataAccess.Model;
using Grain.Interfaces;
using Orleans;
using System.IO;
using System.Threading.Tasks;

namespace Silo.Grains
{
    /// <summary>
    /// Module M (the grain's key) as its index.js; while a channel edits it, its detail shows the draft (the
    /// editing channel is not kept: this is a plain edit state).
    /// </summary>
    public class EditCloudFunctionGrain : Orleans.Grain, IEditCloudFunction
    {
        private bool isEditing;
        private string draft;

        private string ModuleName => this.GetPrimaryKeyString();

        public Task<Function> GetDetail()
        {
            var index = CloudFunctionFolder.IndexFile(ModuleName);
            var script = isEditing && draft != null ? draft : File.Exists(index) ? File.ReadAllText(index) : null;
            if (script == null && !isEditing)
                return Task.FromResult<Function>(null);

            return Task.FromResult(new Function
            {
                modulePath = CloudFunctionFolder.ModulePath(ModuleName),
                moduleName = ModuleName,
                scriptContent = script
            });
        }

        public Task Modify(string script)
        {
            Directory.CreateDirectory(CloudFunctionFolder.Folder(ModuleName));
            File.WriteAllText(CloudFunctionFolder.IndexFile(ModuleName), script ?? string.Empty);
            return Task.CompletedTask;
        }

        public Task Remove()
        {
            var folder = CloudFunctionFolder.Folder(ModuleName);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            isEditing = false;
            draft = null;
            return Task.CompletedTask;
        }

        public Task Edit(string script, string channel)
        {
            isEditing = true;
            draft = script;
            return Task.CompletedTask;
        }

        public async Task ExitEditState(string script)
        {
            if (script != null)
                await Modify(script);
            isEditing = false;
            draft = null;
        }
    }
}
