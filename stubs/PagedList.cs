// Replacement for the X.PagedList package, which no registry serves here: the paged list the
// controllers and views use, paging the given sequence for real. Own code written from the callers.
using System.Collections;

namespace X.PagedList
{
    public interface IPagedList<out T> : IEnumerable<T>
    {
        int PageNumber { get; }
        int PageSize { get; }
        int PageCount { get; }
        int TotalItemCount { get; }
        bool HasPreviousPage { get; }
        bool HasNextPage { get; }
        bool IsFirstPage { get; }
        bool IsLastPage { get; }
        int FirstItemOnPage { get; }
        int LastItemOnPage { get; }
    }

    public class PagedList<T> : IPagedList<T>
    {
        readonly List<T> items;

        public PagedList(IEnumerable<T> source, int pageNumber, int pageSize)
        {
            if (pageNumber < 1 || pageSize < 1)
                throw new ArgumentOutOfRangeException(pageNumber < 1 ? nameof(pageNumber) : nameof(pageSize));
            // The whole source is read into a list, and a null source throws; X.PagedList counts
            // and pages the source as a queryable and treats null as empty.
            var all = source.ToList();
            items = all.Skip((pageNumber - 1) * pageSize).Take(pageSize).ToList();
            PageNumber = pageNumber;
            PageSize = pageSize;
            TotalItemCount = all.Count;
            PageCount = (all.Count + pageSize - 1) / pageSize;
        }

        public int PageNumber { get; }
        public int PageSize { get; }
        public int PageCount { get; }
        public int TotalItemCount { get; }
        public bool HasPreviousPage => PageNumber > 1;
        public bool HasNextPage => PageNumber < PageCount;
        public bool IsFirstPage => PageNumber == 1;
        public bool IsLastPage => PageNumber >= PageCount;
        public int FirstItemOnPage => items.Count == 0 ? 0 : (PageNumber - 1) * PageSize + 1;
        public int LastItemOnPage => items.Count == 0 ? 0 : FirstItemOnPage + items.Count - 1;

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class PagedListExtensions
    {
        public static IPagedList<T> ToPagedList<T>(this IEnumerable<T> source, int pageNumber, int pageSize) => new PagedList<T>(source, pageNumber, pageSize);
    }
}
