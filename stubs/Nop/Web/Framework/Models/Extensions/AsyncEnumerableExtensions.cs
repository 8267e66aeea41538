// Stand-in for nopCommerce: an async projection used to fill grid rows; written from the plugin's calls.
namespace Nop.Web.Framework.Models.Extensions;

public static class AsyncEnumerableExtensions
{
    /// <summary>
    /// Projects each element with an async selector, one after the other, in order.
    /// </summary>
    public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source,
        Func<TSource, ValueTask<TResult>> selector)
    {
        foreach (var item in source)
            yield return await selector(item);
    }
}
