using System;

namespace Core.DataAccess.ApiJson
{
    /// <summary>
    /// A request the APIJSON side refuses; its message goes back with code 400.
    /// </summary>
    public class ApiJsonException : Exception
    {
        public ApiJsonException(string message) : base(message)
        {
        }
    }
}
