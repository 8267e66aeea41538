// Stand-in for nopCommerce: a cache key; written from the plugin's calls.
namespace Nop.Core.Caching;

public class CacheKey(string key)
{
    /// <summary>The key text; may hold {0}-style places filled by IStaticCacheManager.PrepareKeyForDefaultCache.</summary>
    public string Key { get; } = key;
}
