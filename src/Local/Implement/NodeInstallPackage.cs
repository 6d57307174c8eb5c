/*
 * Runs npm install with the prefix ./CloudFunctions on a thread-pool task, so InstallPackages
 * returns at once. Lines from npm's output and error streams reach the callback as they arrive,
 * followed by one line reporting success or the exit code. An exception, such as npm not starting,
 * is also reported instead of thrown.
 */
using Local.Interface;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Local.Implement
{
    /// <summary>
    /// Installs packages into ./CloudFunctions with npm in the background; each output line and the outcome go to the callback.
    /// </summary>
    public class NodeInstallPackage : INodeInstallPackage
    {
        public void InstallPackages(Action<object> callback, string[] packages)
        {
            // With a null or empty list nothing runs and the callback is never called.
            if (packages == null || packages.Length == 0)
                return;

            Task.Run(async () =>
            {
                try
                {
                    Directory.CreateDirectory("./CloudFunctions");
                    var info = new ProcessStartInfo("npm") { RedirectStandardOutput = true, RedirectStandardError = true };
                    // ArgumentList passes each item as its own argument. For example, {"lodash"}
                    // runs npm install --prefix ./CloudFunctions lodash.
                    foreach (var argument in new[] { "install", "--prefix", "./CloudFunctions" })
                        info.ArgumentList.Add(argument);
                    foreach (var package in packages)
                        info.ArgumentList.Add(package);

                    using var process = Process.Start(info);
                    // A null e.Data marks the end of a stream. The two streams raise events
                    // separately, so the callback may be called from more than one thread.
                    process.OutputDataReceived += (s, e) => { if (e.Data != null) callback(e.Data); };
                    process.ErrorDataReceived += (s, e) => { if (e.Data != null) callback(e.Data); };
                    // The handlers are attached before reading starts, so no line is missed.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    await process.WaitForExitAsync();
                    // The exit code is read only after exit. For example, 0 with {"a","b"} reports
                    // "installed a b".
                    callback(process.ExitCode == 0 ? $"installed {string.Join(" ", packages)}" : $"npm install failed: {process.ExitCode}");
                }
                catch (Exception e)
                {
                    callback($"npm install failed: {e.Message}");
                }
            });
        }
    }
}
