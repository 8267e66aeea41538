// Stand-in for nopCommerce: a value attached to any entity by key; stores what the generic attribute service is asked to keep.
namespace Nop.Core.Domain.Common;

public class GenericAttribute : BaseEntity
{
    public int EntityId { get; set; }

    /// <summary>The entity type name.</summary>
    public string KeyGroup { get; set; }

    public string Key { get; set; }
    public string Value { get; set; }
    public int StoreId { get; set; }
    public DateTime? CreatedOrUpdatedDateUTC { get; set; }
}
