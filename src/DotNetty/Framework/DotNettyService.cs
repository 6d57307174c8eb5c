// PLACEHOLDER
using DotNetty.Framework.BaseModel;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;
namespace DotNetty.Framework
{
    public class DotNettyService<TMessage, THttpContext> where TMessage : AbstractMessage where THttpContext : AbstractHttpContext, new()
    {
        public DotNettyService(IServiceCollection services) { }
        public Task StartAsync() => Task.CompletedTask;
        public Task ShutdownAsync() => Task.CompletedTask;
    }
}
