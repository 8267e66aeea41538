// Stand-in for nopCommerce: product attributes, their mapping to a product and their values; written from the plugin's calls.
namespace Nop.Core.Domain.Catalog;

public class ProductAttribute : BaseEntity
{
    public string Name { get; set; }
}

public class ProductAttributeMapping : BaseEntity
{
    public int ProductId { get; set; }
    public int ProductAttributeId { get; set; }
    public int DisplayOrder { get; set; }
}

public class ProductAttributeValue : BaseEntity
{
    public int ProductAttributeMappingId { get; set; }
    public string Name { get; set; }
    public decimal PriceAdjustment { get; set; }
    public bool PriceAdjustmentUsePercentage { get; set; }
}
