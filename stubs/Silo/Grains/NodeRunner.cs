// Part of the stand-in for the Orleans cluster this gateway fronts (a separate server program).
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Silo.Grains
{
    /// <summary>
    /// Runs an export of a module with node in a child process and reads back its result as plain .NET values.
    /// </summary>
    public static class NodeRunner
    {
        private static readonly TimeSpan timeOut = TimeSpan.FromSeconds(30);

        // Reads the call from stdin and writes one JSON object to stdout: { result, state } or { error }; the
        // module's console output goes to stderr.
        private const string Script = @"
let input = '';
process.stdin.setEncoding('utf8');
process.stdin.on('data', d => input += d);
process.stdin.on('end', async () => {
    const write = process.stdout.write.bind(process.stdout);
    const finish = (output) => write(JSON.stringify(output), () => process.exit(0));
    console.log = console.info = console.debug = console.error;
    try {
        const call = JSON.parse(input);
        const mod = require(call.path);
        let fn;
        if (call.name && call.name !== 'default') {
            fn = mod && mod[call.name];
            if (typeof fn !== 'function' && mod) {
                const key = Object.keys(mod).find(k => k.toLowerCase() === call.name.toLowerCase());
                fn = key && mod[key];
            }
        } else {
            fn = typeof mod === 'function' ? mod : mod && mod.default;
        }
        if (typeof fn !== 'function')
            throw new Error('export ' + (call.name || 'default') + ' of ' + call.path + ' is not a function');
        const self = { channel: call.channel };
        if (call.useState)
            self.state = call.state;
        const result = await fn.apply(self, call.parameters || []);
        finish({ result: result === undefined ? null : result, state: self.state === undefined ? null : self.state });
    } catch (e) {
        const text = String(e && e.stack ? e.stack : e).split('\n').filter(l => !/\[eval\]|\(node:|at node:/.test(l));
        finish({ error: text.join('\n') });
    }
});";

        /// <summary>
        /// Calls the export (the default one when name is null) with the parameters as arguments and
        /// this = { channel } (and state when useState); gives the result and the state after the call (JSON).
        /// </summary>
        public static async Task<(object Result, string State)> RunAsync(
            string moduleName, string name, string channel, object[] parameters, bool useState = false, string stateJson = null)
        {
            if (!File.Exists(CloudFunctionFolder.IndexFile(moduleName)))
                throw Failure($"cloud function {moduleName} does not exist");

            var call = JsonConvert.SerializeObject(new
            {
                path = CloudFunctionFolder.Folder(moduleName),
                name = string.IsNullOrWhiteSpace(name) ? null : name,
                channel,
                parameters = parameters ?? new object[0],
                useState,
                state = JToken.Parse(stateJson ?? "{}")
            });

            var info = new ProcessStartInfo("node")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.ArgumentList.Add("-e");
            info.ArgumentList.Add(Script);

            using var process = Process.Start(info);
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.StandardInput.WriteAsync(call);
            process.StandardInput.Close();

            using (var cancel = new CancellationTokenSource(timeOut))
            {
                try
                {
                    await process.WaitForExitAsync(cancel.Token);
                }
                catch (OperationCanceledException)
                {
                    process.Kill(true);
                    throw Failure($"cloud function {moduleName} did not finish within {timeOut.TotalSeconds} seconds");
                }
            }

            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(await output);
            }
            catch (System.Text.Json.JsonException)
            {
                throw Failure($"cloud function {moduleName} ended without a result (exit code {process.ExitCode}): {(await error).Trim()}");
            }

            using (document)
            {
                var root = document.RootElement;
                if (root.TryGetProperty("error", out var failure))
                    throw Failure(failure.GetString());
                return (ToPlain(root.GetProperty("result")), root.GetProperty("state").GetRawText());
            }
        }

        /// <summary>
        /// The gateway answers a failed call with the inner exception's message, so the text is there too.
        /// </summary>
        public static Exception Failure(string text)
        {
            return new InvalidOperationException(text, new Exception(text));
        }

        /// <summary>
        /// JSON as Dictionary&lt;string, object&gt;, List&lt;object&gt;, string, long, double, bool or null.
        /// </summary>
        public static object ToPlain(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    return element.EnumerateObject().ToDictionary(p => p.Name, p => ToPlain(p.Value));
                case JsonValueKind.Array:
                    return element.EnumerateArray().Select(ToPlain).ToList();
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    return element.TryGetInt64(out var number) ? (object)number : element.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }
    }
}
