namespace Core.DataAccess.Model
{
    /// <summary>
    /// A cloud function module under ./CloudFunctions.
    /// </summary>
    public class Function
    {
        public string modulePath { get; set; }
        public string moduleName { get; set; }
        public string scriptContent { get; set; }
        public bool isUseState { get; set; }
    }

    /// <summary>
    /// What a cloud function gave back; a Channel binds the caller's socket to it.
    /// </summary>
    public class FunctionResult<T>
    {
        public T Result { get; set; }
        public string Channel { get; set; }
        public string Token { get; set; }
        public bool IsChangeChannel { get; set; }
    }
}
