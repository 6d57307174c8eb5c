using Core.DataAccess.Model;
using System;

namespace Local.Interface
{
    /// <summary>
    /// Writes cloud function modules under ./CloudFunctions.
    /// </summary>
    public interface ICloudFunction
    {
        InstallMessage Add(Action<object> callback, Function function);
    }

    public class InstallMessage
    {
        /// <summary>
        /// Whether the module was written.
        /// </summary>
        public bool IsFinished { get; set; }
        public string Message { get; set; }
    }
}
