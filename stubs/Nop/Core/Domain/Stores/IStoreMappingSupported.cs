// Stand-in for nopCommerce: an entity that can be limited to stores; written for the store mapping service the plugin calls.
namespace Nop.Core.Domain.Stores;

public interface IStoreMappingSupported
{
    /// <summary>Whether the entity is only in the stores its StoreMapping rows name.</summary>
    bool LimitedToStores { get; set; }
}
