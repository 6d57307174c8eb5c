/*
 * Writes a cloud function module to disk by creating its folder and writing the script as
 * index.js, and reports each step to the callback. Exceptions are caught and reported, then
 * returned with IsFinished false instead of thrown.
 */
using Core.DataAccess.Model;
using Local.Interface;
using System;
using System.IO;

namespace Local.Implement
{
    /// <summary>
    /// Writes a module as the folder modulePath with its script as index.js.
    /// </summary>
    public class CloudFunction : ICloudFunction
    {
        public InstallMessage Add(Action<object> callback, Function function)
        {
            try
            {
                // CreateDirectory does nothing if the folder already exists, and WriteAllText
                // overwrites, so a repeated Add replaces index.js.
                Directory.CreateDirectory(function.modulePath);
                callback($"{function.moduleName}: folder {function.modulePath} created");
                // A null script produces an empty index.js.
                File.WriteAllText(Path.Combine(function.modulePath, "index.js"), function.scriptContent ?? string.Empty);
                callback($"{function.moduleName}: index.js written");
                return new InstallMessage { IsFinished = true, Message = function.modulePath };
            }
            catch (Exception e)
            {
                callback($"{function.moduleName}: {e.Message}");
                return new InstallMessage { IsFinished = false, Message = e.Message };
            }
        }
    }
}
