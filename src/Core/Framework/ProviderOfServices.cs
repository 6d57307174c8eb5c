using Microsoft.Extensions.DependencyInjection;
using System;

namespace Core.Framework
{
    /// <summary>
    /// One service collection for the whole program; its provider is built on first use.
    /// </summary>
    public static class ProviderOfServices
    {
        private static readonly IServiceCollection services = new ServiceCollection();
        private static readonly Lazy<IServiceProvider> provider = new Lazy<IServiceProvider>(() => services.BuildServiceProvider());

        public static IServiceCollection GetServiceCollection() => services;

        public static T GetService<T>() => provider.Value.GetService<T>();

        public static object GetService(Type type) => provider.Value.GetService(type);
    }
}
