// Stand-in for nopCommerce: one page of a longer result; written from the plugin's calls.
namespace Nop.Core;

public interface IPagedList<T> : IList<T>
{
    int PageIndex { get; }
    int PageSize { get; }
    int TotalCount { get; }
}

public class PagedList<T> : List<T>, IPagedList<T>
{
    /// <summary>A page already read from a larger result of totalCount items.</summary>
    public PagedList(IEnumerable<T> page, int pageIndex, int pageSize, int totalCount) : base(page)
    {
        PageIndex = pageIndex;
        PageSize = pageSize;
        TotalCount = totalCount;
    }

    /// <summary>The page pageIndex (from 0) of the whole source list.</summary>
    public PagedList(IList<T> source, int pageIndex, int pageSize)
        : this(source.Skip((int)Math.Min((long)Math.Max(0, pageIndex) * Math.Max(1, pageSize), int.MaxValue)).Take(Math.Max(1, pageSize)), pageIndex, pageSize, source.Count)
    {
    }

    public int PageIndex { get; }
    public int PageSize { get; }
    public int TotalCount { get; }
}
