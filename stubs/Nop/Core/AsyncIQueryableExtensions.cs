// Stand-in for nopCommerce: async queries over IQueryable; written from the plugin's calls.
// In namespace System.Linq because the plugin calls them with no other using in scope (SkroutzManager.LocalProducts.cs).
using LinqToDB.Async;
using Nop.Core;

namespace System.Linq;

public static class AsyncIQueryableExtensions
{
    public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source)
        => AsyncExtensions.ToListAsync(source);

    public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source)
        => AsyncExtensions.FirstOrDefaultAsync(source);

    public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source, Expressions.Expression<Func<T, bool>> predicate)
        => AsyncExtensions.FirstOrDefaultAsync(source, predicate);

    public static Task<bool> AnyAsync<T>(this IQueryable<T> source, Expressions.Expression<Func<T, bool>> predicate)
        => AsyncExtensions.AnyAsync(source, predicate);

    public static Task<int> CountAsync<T>(this IQueryable<T> source, Expressions.Expression<Func<T, bool>> predicate)
        => AsyncExtensions.CountAsync(source, predicate);

    /// <summary>Reads page pageIndex (from 0) of the query, with the count of the whole query.</summary>
    public static async Task<IPagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize)
    {
        pageIndex = Math.Max(0, pageIndex);
        pageSize = Math.Max(1, pageSize);

        var count = await AsyncExtensions.CountAsync(source);
        var page = await AsyncExtensions.ToListAsync(source.Skip((int)Math.Min((long)pageIndex * pageSize, int.MaxValue)).Take(pageSize));

        return new PagedList<T>(page, pageIndex, pageSize, count);
    }
}
