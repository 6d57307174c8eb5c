/*
 * Holds paging input, defaulting to index 1 and size 20.
 */
namespace Core.DataAccess.Model
{
    public class Pagination
    {
        public int PageIndex { get; set; } = 1;
        public int PageSize { get; set; } = 20;
    }
}
