/*
 * Reply codes. Success and Success200 share 200, and the two 60006 names are likewise equal.
 */
namespace Core.Framework
{
    public enum CodeResult
    {
        Success = 200,
        Success200 = 200,
        Error = 400,
        超时 = 408,
        异常 = 500,
        WorkerisNull10004 = 10004,
        TaskErrorOfAwait = 10005,
        OrleansServiceNotActive = 60006,
        OrleansConnactionErrord60006 = 60006
    }
}
