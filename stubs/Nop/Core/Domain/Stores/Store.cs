// Stand-in for nopCommerce: a store and the limiting of an entity to stores; written from the plugin's calls.
namespace Nop.Core.Domain.Stores;

public class Store : BaseEntity
{
    public string Name { get; set; }
    public string Url { get; set; }
    public int DisplayOrder { get; set; }
}

/// <summary>Limits the entity (EntityName = its type name, EntityId) to the store; an entity with no mapping is in every store.</summary>
public class StoreMapping : BaseEntity
{
    public int EntityId { get; set; }
    public string EntityName { get; set; }
    public int StoreId { get; set; }
}
