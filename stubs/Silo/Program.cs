// Part of the stand-in for the Orleans cluster this gateway fronts (a separate server program):
// starts one silo with the grains the gateway's workers call, all state in memory.
using Core.Framework;
using Microsoft.Extensions.Logging;
using Orleans;
using Orleans.Configuration;
using Orleans.Hosting;
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Silo
{
    public class Program
    {
        private const string Invariant = "System.Data.SqlClient";

        /// <summary>
        /// Arguments Key=Value are written over the settings; Ctrl+C or SIGTERM stops the silo.
        /// </summary>
        public static async Task Main(string[] args)
        {
            foreach (var item in args)
            {
                var index = item.IndexOf('=');
                if (index > 0)
                    AppSetting.SetValue(item.Substring(0, index), item.Substring(index + 1));
            }

            var siloPort = AppSetting.IsExist("Orleans:SiloPort") ? AppSetting.GetValue<int>("Orleans:SiloPort") : 11111;
            var gatewayPort = AppSetting.IsExist("Orleans:GatewayPort") ? AppSetting.GetValue<int>("Orleans:GatewayPort") : 30000;
            var connectionString = AppSetting.GetConnectionString("MSSQL");

            Database.Prepare(connectionString);

            var silo = new SiloHostBuilder()
                .Configure<ClusterOptions>(options =>
                {
                    options.ClusterId = AppSetting.GetValue("Orleans:ClusterId");
                    options.ServiceId = AppSetting.GetValue("Orleans:ServiceId");
                })
                .ConfigureEndpoints(IPAddress.Loopback, siloPort, gatewayPort)
                .UseAdoNetClustering(options =>
                {
                    options.Invariant = Invariant;
                    options.ConnectionString = connectionString;
                })
                // State lives only in the activations, so they are kept for the silo's lifetime.
                .Configure<GrainCollectionOptions>(options => options.CollectionAge = TimeSpan.FromDays(365))
                // Fire and forget: a push to a gateway that went away must not hold up the publisher.
                .AddSimpleMessageStreamProvider(AppSetting.GetValue("RabbitMQ:NameOfStream"), options => options.FireAndForgetDelivery = true)
                .AddMemoryGrainStorage("PubSubStore")
                .ConfigureApplicationParts(parts => parts.AddApplicationPart(typeof(Program).Assembly).WithReferences())
                .ConfigureLogging(logging => logging.AddNLogging(LogLevel.Warning))
                .Build();

            var stop = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.TrySetResult(true);
            };
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                stop.TrySetResult(true);
            });

            await silo.StartAsync();
            Console.WriteLine($"Silo started: cluster {AppSetting.GetValue("Orleans:ClusterId")}, silo port {siloPort}, gateway port {gatewayPort}.");

            await stop.Task;
            Console.WriteLine("Silo stopping...");
            await silo.StopAsync();
            silo.Dispose();
            Console.WriteLine("Silo stopped.");
        }
    }
}
