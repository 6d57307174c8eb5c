/*
 * Settings are loaded once, when the class is first used. A missing appsettings.json only leaves
 * keys unset. SetValue stores into every provider, and the in-memory provider comes last, so
 * values it holds win on later reads.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.IO;

namespace Core.Framework
{
    /// <summary>
    /// The settings of appsettings.json beside the program, with what the start arguments set written on top.
    /// </summary>
    public static class AppSetting
    {
        private static readonly IConfigurationRoot configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
            .AddInMemoryCollection()
            .Build();

        public static string GetValue(string key) => configuration[key];

        public static T GetValue<T>(string key) => configuration.GetValue<T>(key);

        public static void SetValue(string key, string value) => configuration[key] = value;

        /// <summary>
        /// A key set to blank or whitespace counts as absent.
        /// </summary>
        public static bool IsExist(string key) => !string.IsNullOrWhiteSpace(configuration[key]);

        public static string GetConnectionString(string name) => configuration.GetConnectionString(name);

        public static void Bind<T>(string section, T instance) => configuration.GetSection(section).Bind(instance);
    }
}
