// Stand-in for nopCommerce: a manufacturer and its product mapping; written from the plugin's calls.
namespace Nop.Core.Domain.Catalog;

public class Manufacturer : BaseEntity
{
    public string Name { get; set; }
    public bool Published { get; set; }
    public bool Deleted { get; set; }
}

public class ProductManufacturer : BaseEntity
{
    public int ProductId { get; set; }
    public int ManufacturerId { get; set; }
    public int DisplayOrder { get; set; }
}
