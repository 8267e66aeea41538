// Stand-in for nopCommerce: the application-wide cache; written from the plugin's calls.
using System.Globalization;
using Microsoft.Extensions.Caching.Memory;

namespace Nop.Core.Caching;

public interface IStaticCacheManager
{
    /// <summary>The key with its {0}-style places filled with the given values.</summary>
    CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);

    /// <summary>The cached value of the key; acquire makes and caches it when there is none.</summary>
    Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);

    /// <summary>Drops the cached value of the key (its places filled with the given values).</summary>
    Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
}

/// <summary>IStaticCacheManager on the ASP.NET Core memory cache; entries live for CacheTime.</summary>
public class MemoryCacheManager(IMemoryCache memoryCache) : IStaticCacheManager
{
    public static readonly TimeSpan CacheTime = TimeSpan.FromMinutes(60);

    public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
        => cacheKeyParameters?.Length > 0
            ? new CacheKey(string.Format(CultureInfo.InvariantCulture, cacheKey.Key, cacheKeyParameters))
            : cacheKey;

    public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
    {
        if (memoryCache.TryGetValue(key.Key, out T value))
            return value;

        value = await acquire();
        memoryCache.Set(key.Key, value, CacheTime);
        return value;
    }

    public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        memoryCache.Remove(PrepareKeyForDefaultCache(cacheKey, cacheKeyParameters).Key);
        return Task.CompletedTask;
    }
}
