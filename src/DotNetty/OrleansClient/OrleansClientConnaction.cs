/*
 * Owns the process's Orleans cluster client. The constructor builds and connects it in the
 * background, and other code calls IsServiceActive to get the client and a liveness check before
 * each use. The client is configured from AppSetting keys: cluster and service ids, optional SQL
 * Server ADO.NET clustering, a RabbitMQ stream provider and NLog logging. Connecting retries on
 * silo-unavailable errors and ends with a test grain ping. The outcome is only written to the
 * console.
 */
using Grain.Interfaces;
using Grain.State;
using Orleans;
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Core.Framework;
using Orleans.Configuration;
using Newtonsoft.Json;
using System.IO;
using Microsoft.Extensions.Logging;
using Orleans.Runtime;
using System.Data;
using System.Data.SqlClient;
using Orleans.Hosting;
using Core.DataAccess.Model;


namespace DotNetty.OrleansClient
{
    public class OrleansClientConnaction
    {
        /// <summary>
        /// StartConnectAsync sets this before its first await, so it is assigned by the time the
        /// constructor returns, though the connection may still be in progress.
        /// </summary>
        IClusterClient iClusterClient;
        /// <summary>
        /// ADO.NET provider invariant name passed to the clustering option, so Orleans uses the
        /// SqlClient provider for the membership table.
        /// </summary>
        const string Invariant = "System.Data.SqlClient";
        public OrleansClientConnaction( )
        {
            Console.WriteLine("\npelreVia> 开始预热 Orleans 服务...");
            try
            {
                // The connect task is not awaited, so the constructor returns at once and the
                // continuation only reports success or failure on the console.
                StartConnectAsync()
                    .ContinueWith(t =>
                    {
                        if (!t.IsCompletedSuccessfully)
                        {
                            Console.WriteLine("pelreVia> Orleans 连接失败, 请检查是否服务是否启动。");
                        }
                        else
                        {
                            Console.WriteLine("pelreVia> Orleans 连接成功.");
                        }
                    });
            }
            catch(Exception e)
            {
                Console.WriteLine("pelreVia> Start Orleans Error :" + e.Message);
                Console.WriteLine("pelreVia> 请检查 Orleans 服务是否启动.");
                Console.WriteLine("pelreVia> Orleans 连接失败.");
            }
            
        }

        IClusterClient ClusterClientBuild()
        {
            var clientBuilder = new ClientBuilder()
                .Configure<ClusterOptions>(options =>
                {
                    options.ClusterId = AppSetting.GetValue("Orleans:ClusterId");
                    options.ServiceId = AppSetting.GetValue("Orleans:ServiceId");
                });

            // SQL membership clustering is added only when an MSSQL connection string exists, for
            // example one set by the -sql: argument in Program.
            if (AppSetting.IsExist("ConnectionStrings:MSSQL"))
            {
                clientBuilder
                    .UseAdoNetClustering(option =>
                    {
                        option.Invariant = Invariant;
                        option.ConnectionString = AppSetting.GetConnectionString("MSSQL");
                    });
            }

            clientBuilder
                .AddRabbitMqStream(name: AppSetting.GetValue("RabbitMQ:NameOfStream"),
                    configurator => configurator.ConfigureRabbitMq(ob => ob.Configure(options =>
                    {
                        options.Connection.HostName = AppSetting.GetValue("RabbitMQ:HostName");
                        options.Connection.Port = AppSetting.GetValue<int>("RabbitMQ:Port");
                        options.Connection.UserName = AppSetting.GetValue("RabbitMQ:UserName");
                        options.Connection.Password = AppSetting.GetValue("RabbitMQ:Password");
                        options.ConnectionName = "Orleans Silo";
                        options.QueueNamePrefix = AppSetting.GetValue("RabbitMQ:QueueNamePrefix");
                        // Partitioning is on only for more than one partition: a NumberOfPartition
                        // of 4 gives four partitioned queues, and 1 gives a single queue without
                        // partitioning.
                        options.UseQueuePartitioning = AppSetting.GetValue<int>("RabbitMQ:NumberOfPartition") > 1;
                        options.NumberOfQueues = AppSetting.GetValue<int>("RabbitMQ:NumberOfPartition");
                    })))
                .ConfigureLogging(logger =>
                {
                    logger.AddNLogging(LogLevel.Information);
                });

            return clientBuilder.Build();
        }

        /// <summary>
        /// The client is handed out through the out parameter even when false is returned. A test
        /// grain is pinged with a wait of up to two seconds, and true means the ping task finished
        /// within that window. Exceptions, for example from a ping that faults inside the wait, are
        /// appended as JSON to Error_OrleansClientHelper.txt and return false.
        /// </summary>
        public bool IsServiceActive(out IClusterClient cluster)
        {
            cluster = iClusterClient;
            try
            {
                var ping = iClusterClient.GetGrain<IOrleansConnectionTest>(0).Ping();
                ping.Wait(2000);
                return ping.IsCompleted;
            }
            catch (Exception e)
            {
                File.AppendAllText("Error_OrleansClientHelper.txt",$"\n{DateTime.Now} " + JsonConvert.SerializeObject(e));
            }
            return false;
        }
        async Task StartConnectAsync()
        {
            iClusterClient = ClusterClientBuild();

            int attempt = 0;
            // Each SiloUnavailableException counts as one attempt and is followed by a six-second
            // delay, so the filter gives up on the 41st failure after 40 delays, about four
            // minutes.
            const int InitializeAttemptsBeforeFailing = 40;

            await iClusterClient.Connect(async (exception) =>
            {
                // Any other exception type stops connecting immediately, because a false return
                // from the retry filter makes Connect fail with that error.
                if (exception.GetType() != typeof(SiloUnavailableException))
                {
                    Console.WriteLine("Cluster client failed to connect to cluster with unexpected error.  Exception: " + (exception.InnerException ?? exception).Message);
                    return false;
                }
                attempt++;
                Console.WriteLine($"Cluster client attempt {attempt} of {InitializeAttemptsBeforeFailing} failed to connect to cluster.  Exception: {exception}");
                if (attempt > InitializeAttemptsBeforeFailing)
                {
                    return false;
                }
                await Task.Delay(TimeSpan.FromSeconds(6));
                return true;
            });

            // A real grain call confirms the connection before the success message is printed. If
            // it fails, the task faults just as a failed Connect does.
            await iClusterClient.GetGrain<IOrleansConnectionTest>(0).Ping();
            Console.WriteLine("pelreVia> IOrleansConnectionTest Ping Grain Successfully.");
        }
    }
}
