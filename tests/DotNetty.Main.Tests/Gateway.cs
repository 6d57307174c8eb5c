/*
 * Starts the built silo and the built program as separate dotnet processes in a new temporary
 * working folder, and gives tests their port and a WebSocket client. The silo is started first and
 * the program second, each awaited until it prints its ready line, and on disposal they are
 * stopped in the reverse order. Started collects a process's output lines, which WaitFor consumes.
 * The xunit collection makes a single Gateway shared by the test classes that name "gateway".
 * Client sends JSON commands and matches each reply by its token.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DotNetty.Main.Tests
{
    /// <summary>
    /// Starts the silo stand-in and the program from their build output in a fresh working folder, as a user would.
    /// </summary>
    public sealed class Gateway : IDisposable
    {
        /// <summary>
        /// Walks up from the test's output folder to the first folder holding README.md. If none
        /// holds one, dir becomes null and the loop throws.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Both processes run here, so files they write, such as CloudFunctions, land in this
        /// folder.
        /// </summary>
        public readonly string WorkDir = Directory.CreateTempSubdirectory("gateway-").FullName;
        /// <summary>
        /// "test" plus 8 hex characters of a new GUID, so that the silo and the program of one run
        /// join the same cluster.
        /// </summary>
        public readonly string ClusterId = "test" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public readonly int Port = FreePort();
        public readonly Started Program;
        private readonly Started silo;

        public Gateway()
        {
            // Set before the processes start, so both inherit it.
            Environment.SetEnvironmentVariable("SQLSERVER_DATA", Path.Combine(WorkDir, "SqlServerData"));
            silo = Start("stubs/Silo", "Silo.dll", "Silo started", $"Orleans:ClusterId={ClusterId}",
                $"Orleans:SiloPort={FreePort()}", $"Orleans:GatewayPort={FreePort()}");
            // The -heartbeat:4 here is what the silent-socket test times against.
            Program = StartProgram(Port, "Orleans 连接成功", "-heartbeat:4");
        }

        public Started StartProgram(int port, string ready, params string[] args)
        {
            // The caller's arguments come first, followed by the port (with the test suffix) and
            // the service with this run's cluster id.
            return Start("src", "DotNetty.Main.dll", ready, args.Concat(new[] { $"-netty:{port}@test", $"-service:DotNettyService@{ClusterId}" }).ToArray());
        }

        public Started Start(string project, string dll, string ready, params string[] args)
        {
            // The test output folder is bin/<configuration>/net10.0, so its parent's name is the
            // configuration. The same configuration's build of the other project is then run.
            var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = WorkDir, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(Root, project, "bin", configuration, "net10.0", dll));
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            var started = new Started(Process.Start(info));
            // Blocks until the ready text is printed, or throws TimeoutException with all output
            // so far.
            started.WaitFor(ready);
            return started;
        }

        public void Dispose()
        {
            // The program is stopped before the silo it is connected to.
            Program.Stop();
            silo.Stop();
        }

        public static int FreePort()
        {
            // Port 0 makes the system choose a free loopback port. The listener is stopped again
            // and only the number is returned.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "README.md")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }

    /// <summary>
    /// A started process and what it printed.
    /// </summary>
    public sealed class Started
    {
        public readonly Process Process;
        /// <summary>
        /// Lines is a queue that WaitFor consumes. Output keeps every line for the timeout message.
        /// </summary>
        public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
        public readonly StringBuilder Output = new StringBuilder();

        public Started(Process process)
        {
            Process = process;
            // Standard output and standard error both feed one queue, in arrival order.
            process.OutputDataReceived += (s, e) => Add(e.Data);
            process.ErrorDataReceived += (s, e) => Add(e.Data);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        private void Add(string line)
        {
            // A null line marks the end of a stream.
            if (line == null)
                return;
            // The lock is needed because the two streams raise their events on different threads.
            // Lines needs none, since BlockingCollection is thread-safe.
            lock (Output)
                Output.AppendLine(line);
            Lines.Add(line);
        }

        /// <summary>
        /// Each line taken is dropped whether or not it matches, so a later WaitFor sees only lines
        /// printed after this one returned. TryTake waits 200 ms at a time, so the deadline is
        /// checked about five times a second.
        /// </summary>
        public void WaitFor(string text, int seconds = 60)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                if (Lines.TryTake(out var line, 200) && line.Contains(text))
                    return;
            }
            throw new TimeoutException($"no '{text}' in:\n{Output}");
        }

        /// <summary>
        /// SIGTERM, as a service manager stops it.
        /// </summary>
        public bool Stop()
        {
            if (!Process.HasExited)
                System.Diagnostics.Process.Start("kill", $"-TERM {Process.Id}").WaitForExit();
            var exited = Process.WaitForExit(30000);
            if (!exited)
                Process.Kill(true);
            // Only the wait without a time-out waits for the last printed lines as well.
            Process.WaitForExit();
            return exited;
        }
    }

    /// <summary>
    /// All classes marked with this collection share one Gateway, created before the first of their
    /// tests and disposed after the last, and xunit does not run the collection's tests in
    /// parallel.
    /// </summary>
    [CollectionDefinition("gateway")]
    public class GatewayCollection : ICollectionFixture<Gateway>
    {
    }

    /// <summary>
    /// A WebSocket client of the program.
    /// </summary>
    public sealed class Client : IDisposable
    {
        public readonly ClientWebSocket Socket = new ClientWebSocket();

        public static async Task<Client> Open(int port, string token = null)
        {
            var client = new Client();
            await client.Socket.ConnectAsync(new Uri($"ws://localhost:{port}/" + (token == null ? "" : "?token=" + token)), CancellationToken.None);
            return client;
        }

        public Task Send(object message)
        {
            // A string is sent as it stands. Any other object is sent as its JSON.
            var bytes = Encoding.UTF8.GetBytes(message as string ?? JsonConvert.SerializeObject(message));
            return Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }

        /// <summary>
        /// The next message as JSON, or null when none comes in time or the socket closes.
        /// </summary>
        public async Task<JObject> Receive(int seconds = 20)
        {
            var text = await ReceiveText(seconds);
            return text == null ? null : JObject.Parse(text);
        }

        public async Task<string> ReceiveText(int seconds = 20)
        {
            // A message that spans several frames is gathered in 64 KiB reads until EndOfMessage.
            // A close frame, a timeout or a socket error gives null.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            var buffer = new byte[1 << 16];
            var stream = new MemoryStream();
            try
            {
                WebSocketReceiveResult result;
                do
                {
                    result = await Socket.ReceiveAsync(buffer, timeout.Token);
                    if (result.MessageType == WebSocketMessageType.Close)
                        return null;
                    stream.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);
            }
            catch (Exception e) when (e is OperationCanceledException || e is WebSocketException)
            {
                return null;
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>
        /// Sends a command for the workers (Handel Reply) and gives its reply.
        /// </summary>
        public async Task<JObject> Call(string command, object parameter = null)
        {
            // A fresh GUID per call, so the reply can be matched to this command. A string
            // parameter is sent as it stands, an object as JSON text, and null as null.
            var token = Guid.NewGuid().ToString("N");
            // Handel 0 asks for a reply. Call fails unless the next message on the socket carries
            // this token.
            await Send(new { Token = token, CommandText = command, Parameter = parameter as string ?? (parameter == null ? null : JsonConvert.SerializeObject(parameter)), Handel = 0 });
            var reply = await Receive();
            Assert.NotNull(reply);
            Assert.Equal(token, (string)reply["Token"]);
            return reply;
        }

        /// <summary>
        /// Adds the developer and logs in, which binds the socket to the channel of that name; gives the channel's token.
        /// </summary>
        public async Task<string> Login(string user)
        {
            // The Add result is not checked, so logging in as a user that already exists also
            // works. Every user gets the password "p".
            await Call("iTool Developer Add", new { User = user, Password = "p" });
            return (string)(await Call("iTool Developer Login", new { User = user, Password = "p" }))["WSToken"];
        }

        public void Dispose() => Socket.Dispose();
    }
}
