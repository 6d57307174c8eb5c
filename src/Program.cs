/*
 * Starts the gateway process. Command-line switches are written into AppSetting, services are
 * registered, the DotNetty server starts in the background, and this node is recorded in the
 * ClientServices table. The main thread then blocks until siloStopped is signalled. Ctrl+C,
 * process exit and SIGTERM each run StopSilo, which shuts the server down, closes the cluster
 * client, marks this node's rows down and finally releases the main thread.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Framework;
using DotNetty.Main.ModelOfRequest;
using DotNetty.Framework;
using Local.Interface;
using Core.DataAccess.Model;
using Microsoft.Extensions.DependencyInjection;
using static Core.Framework.ProviderOfServices;
using Dapper;
using DotNetty.OrleansClient;
using DotNetty.Framework.ExtendChannelOfClient;
using System.IO;
using System.Runtime.InteropServices;

namespace DotNetty.Main
{
    public class Program
    {
        /// <summary>
        /// Used directly by Main and StopSilo for the ClientServices table. Create(false) is called
        /// for each use, and the connection is disposed afterwards.
        /// </summary>
        private static IDBFactory iDBFactory = new SQLServer();
        /// <summary>
        /// Starts unset. StopSilo sets it in its finally block, and Main and each shutdown handler
        /// wait on it, so one completed stop releases all of them.
        /// </summary>
        private static readonly ManualResetEvent siloStopped = new ManualResetEvent(false);
        /// <summary>
        /// Filled from the DotNetty section after the arguments are applied. Main and StopSilo read
        /// Host and Port from it to find this node's rows.
        /// </summary>
        private static ConfigInfo dotNettyConfig;
        static void Main(string[] args)
        {
            // With no arguments only a prompt is printed, and startup continues with whatever
            // AppSetting already holds.
            if(args.Length ==0)
            {
                Console.WriteLine($"pls input configinfomation");
            }
            foreach (var item in args)
            {
                if (item == null) continue;
                // Format is -sql:server@user,password. For example, -sql:db1@u,p gives Data
                // Source=db1, uid u and pwd p against the Project.Orleans database. The console
                // echo masks the password.
                if (item.StartsWith("-sql:"))
                {
                    var convertData = item.Replace("-sql:", "").Split('@');
                    // A value without '@' or ',' makes these index lookups throw
                    // IndexOutOfRangeException. The loop sits outside the try, so that exception
                    // ends Main.
                    var uid = convertData[1].Split(',')[0];
                    var pwd = convertData[1].Split(',')[1];

                    AppSetting.SetValue("ConnectionStrings:MSSQL", $"Data Source={convertData[0]};database=Project.Orleans;uid={uid};pwd={pwd};MultipleActiveResultSets=true;");
                    Console.WriteLine($"ConnectionStrings:MSSQL - Data Source={convertData[0]};database=Project.Orleans;uid={uid};pwd=******;MultipleActiveResultSets=true;");
                    continue;
                }

                // Locals shared by the branches below. Each branch assigns only the ones it uses
                // before reading them.
                string hostname, port, userName, password, serviceId, clusterId, heartbeatTimeOutSeconds,title;
                if (item.StartsWith("-rabbit:"))
                {
                    // Format is -rabbit:host,port@user,password. The port is stored as text and
                    // read as an int by the Orleans client builder.
                    var convertData = item.Replace("-rabbit:", "").Split('@');
                    hostname = convertData[0].Split(',')[0];
                    port = convertData[0].Split(',')[1];

                    userName = convertData[1].Split(',')[0];
                    password = convertData[1].Split(',')[1];

                    AppSetting.SetValue("RabbitMQ:HostName", hostname);
                    AppSetting.SetValue("RabbitMQ:Port", port);
                    AppSetting.SetValue("RabbitMQ:UserName", userName);
                    AppSetting.SetValue("RabbitMQ:Password", password);

                    Console.WriteLine($"RabbitMQ:HostName - {AppSetting.GetValue("RabbitMQ:HostName")}");
                    Console.WriteLine($"RabbitMQ:Port - {AppSetting.GetValue("RabbitMQ:Port")}");
                    Console.WriteLine($"RabbitMQ:UserName - {AppSetting.GetValue("RabbitMQ:UserName")}");
                    Console.WriteLine("RabbitMQ:Password - ******");

                }
                else if (item.StartsWith("-redis:"))
                {
                    AppSetting.SetValue("ConnectionStrings:Redis", item.Replace("-redis:", ""));
                    Console.WriteLine($"ConnectionStrings:Redis - {AppSetting.GetValue("ConnectionStrings:Redis")}");
                }

                else if (item.StartsWith("-service:"))
                {
                    // Format is -service:serviceId@clusterId, with the service id first.
                    var convertData = item.Replace("-service:", "").Split('@');
                    serviceId = convertData[0];
                    clusterId = convertData[1];

                    AppSetting.SetValue("Orleans:ServiceId", serviceId);
                    AppSetting.SetValue("Orleans:ClusterId", clusterId);
                    Console.WriteLine($"Orleans:ServiceId - {AppSetting.GetValue("Orleans:ServiceId")}");
                    Console.WriteLine($"Orleans:ClusterId - {AppSetting.GetValue("Orleans:ClusterId")}");
                }
                else if (item.StartsWith("-netty:"))
                {
                    // Format is -netty:port@title. The title is the name this node reports to
                    // channel grains when channels go online or offline.
                    var convertData = item.Replace("-netty:", "").Split('@');
                    port = convertData[0];
                    title = convertData[1];

                    AppSetting.SetValue("DotNetty:Port", port);
                    AppSetting.SetValue("DotNetty:Title", title);

                    Console.WriteLine($"DotNetty:Port - {AppSetting.GetValue("DotNetty:Port")}");
                    Console.WriteLine($"DotNetty:Title - {AppSetting.GetValue("DotNetty:Title")}");
                }
                else if (item.StartsWith("-heartbeat:"))
                {
                    // Stored as text under DotNetty:HeartbeatTimeOutSeconds so the DotNetty
                    // section bind below picks it up.
                    heartbeatTimeOutSeconds = item.Replace("-heartbeat:", "");
                    AppSetting.SetValue("DotNetty:HeartbeatTimeOutSeconds", heartbeatTimeOutSeconds);
                    Console.WriteLine($"DotNetty:HeartbeatTimeOutSeconds - {AppSetting.GetValue("DotNetty:HeartbeatTimeOutSeconds")}");
                }
            }

            Console.WriteLine("pelreVia> Hello World!");
            try
            {
                var sc = ProviderOfServices.GetServiceCollection();
                sc.AddSingleton<ICloudFunction, Local.Implement.CloudFunction>();
                sc.AddSingleton<INodeInstallPackage, Local.Implement.NodeInstallPackage>();
                sc.AddSingleton<IDBFactory, SQLServer>();
                sc.AddSingleton<IGetReminders, Local.Implement.GetReminders>();

                // WebSocket
                sc.AddTransient<WebSocketTaskHandler<QueryMessageRequest>>();
                // A singleton that takes the transient task handler in its constructor, so one
                // handler instance is held for the lifetime of the process.
                sc.AddSingleton<IWebSocketEventTriggered<QueryMessageRequest>, WebSocketEventTriggered<QueryMessageRequest>>();

                sc.AddSingleton<IBindChannelInfo, BindChannelInfo>();

                //Http
                sc.AddSingleton<IHttpEventTriggered<FunctionHttpContext>, HttpEventTriggered<FunctionHttpContext>>();


                // Bound after argument parsing so that -netty: and -heartbeat: values are
                // included. The same instance is registered in the container and read by Main and
                // StopSilo.
                dotNettyConfig = new ConfigInfo();
                AppSetting.Bind<ConfigInfo>("DotNetty", dotNettyConfig);
                sc.AddSingleton<ConfigInfo>(dotNettyConfig);

                // Constructing the instance here starts the Orleans connection immediately,
                // alongside the server startup below.
                sc.AddSingleton<OrleansClientConnaction>(new OrleansClientConnaction());

                var dotNetty = new DotNettyService<QueryMessageRequest, FunctionHttpContext>(sc);
                // The server starts on a pool thread, and Main continues at once without awaiting
                // it.
                Task.Run(dotNetty.StartAsync);

                // Rows with this node's host and port are deleted before one new row is inserted.
                // A restart therefore replaces rows left from earlier runs with a single
                // ActiveOfUp entry.
                using (IDbConnection dbConnection = iDBFactory.Create(false))
                {
                    var clientServices = dbConnection.GetList<ClientServices>("where [host] = @host and [port] = @port", new { host = dotNettyConfig.Host, port = dotNettyConfig.Port });
                    if (clientServices != null && clientServices.Count() > 0)
                    {
                        foreach (var item in clientServices)
                        {
                            dbConnection.Delete(item);
                        }
                        Console.WriteLine($"pelreVia> {dotNettyConfig.Host}:{dotNettyConfig.Port} 以删除Ip冲突的的其它服务，");
                    }



                    var clientService = new ClientServices();
                    clientService.host = dotNettyConfig.Host;
                    clientService.port = dotNettyConfig.Port;
                    clientService.status = Convert.ToInt32(ClientServiceStatus.ActiveOfUp);
                    clientService.isWss = dotNettyConfig.IsWss;
                    clientService.createTime = DateTime.UtcNow;
                    // Both timestamps are UTC, and the heartbeat time starts equal to the creation
                    // time.
                    clientService.endHeartbeatTime = DateTime.UtcNow;

                    dbConnection.Insert(clientService);
                }

                // 捕获停止命令，用于在控制台捕获 强制退出的快捷键
                // Capture the stop command, which is used to capture the shortcut key forcing the exit in the console.
                Console.CancelKeyPress += (sender, e) =>
                {
                    // Cleanup runs on a pool thread while this handler blocks until StopSilo sets
                    // siloStopped.
                    Task.Run(() => StopSilo(dotNetty));
                    siloStopped.WaitOne();
                };

                // 接收任何中断信号，用于退出时捕获，一般用于捕获Kill命令
                // Receive any interrupt signals and use them to capture at exit. Generally used to capture Kill commands.
                AppDomain.CurrentDomain.ProcessExit += (s, e) => {
                    // The event stays set once signalled, so a handler that fires after an earlier
                    // stop starts StopSilo again but returns without waiting.
                    Task.Run(() => StopSilo(dotNetty));
                    siloStopped.WaitOne();
                };
                // On Linux a kill (SIGTERM) ends the process without ProcessExit unless it is registered.
                using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, e => {
                    Task.Run(() => StopSilo(dotNetty));
                    siloStopped.WaitOne();
                });
                // 一直休眠堵塞窗口主线程
                // Sleep Block Window Main Thread
                siloStopped.WaitOne();
            }
            catch (Exception e)
            {
                // Startup failures inside the try are appended to error.txt with a timestamp, and
                // Main then returns.
                File.AppendAllText($"error.txt", $"\n{DateTime.Now} " + e.TryToJson());
                Console.WriteLine(e.Message);
            }
        }

        private static async Task StopSilo(DotNettyService<QueryMessageRequest, FunctionHttpContext> dotNetty)
        {
            try
            {
                Console.WriteLine($"{DateTime.Now} ，准备进行资源清理！");

                // The server is shut down before the cluster client is closed, and the database
                // rows are updated last.
                await dotNetty.ShutdownAsync();

                // Close is attempted only when the two-second ping succeeds. Otherwise the client
                // is left as it is.
                if (ProviderOfServices.GetService<OrleansClientConnaction>().IsServiceActive(out var iClusterClient))
                {
                    await iClusterClient.Close();
                    Console.WriteLine($"Orleans IClusterClient Closed.");
                }

                using (IDbConnection dbConnection = iDBFactory.Create(false))
                {
                    var clientServices = dbConnection.GetList<ClientServices>("where [host] = @host and [port] = @port", 
                        new { host = dotNettyConfig.Host, port = dotNettyConfig.Port });
                    if (clientServices != null)
                    {
                        // The update runs only if at least one row is still ActiveOfUp. When it
                        // runs, every matching row, including rows already down, is set to
                        // CloseOfDown with a new UTC end time.
                        var upServices = clientServices.Where(a=>a.status == Convert.ToInt32(ClientServiceStatus.ActiveOfUp));
                        if (upServices?.Count() > 0)
                        {
                            foreach (var item in clientServices)
                            {
                                item.status = Convert.ToInt32(ClientServiceStatus.CloseOfDown);
                                item.endHeartbeatTime = DateTime.UtcNow;
                                dbConnection.Update(item);
                            }
                            Console.WriteLine($"{dotNettyConfig.Host}:{dotNettyConfig.Port} 服务服务状态已更新");
                        }
                    }
                }


                Console.WriteLine($"{DateTime.Now} ，服务程序已正常退出！");
            }
            catch (Exception e)
            {
                // Failures are logged to error.txt, and the finally block still sets siloStopped
                // so the waiting threads are released.
                File.AppendAllText($"error.txt", $"\n{DateTime.Now} " + e.TryToJson());
                Console.WriteLine(e.Message);
            }
            finally
            {
                siloStopped.Set();
            }
        }
    }
}
