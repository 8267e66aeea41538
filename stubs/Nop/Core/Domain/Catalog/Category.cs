// Stand-in for nopCommerce: a category and its product mapping; written from the plugin's calls (ParentCategoryId backs the breadcrumb the catalog services format).
namespace Nop.Core.Domain.Catalog;

public class Category : BaseEntity
{
    public string Name { get; set; }
    public int ParentCategoryId { get; set; }
    public bool Published { get; set; }
    public bool Deleted { get; set; }
}

public class ProductCategory : BaseEntity
{
    public int ProductId { get; set; }
    public int CategoryId { get; set; }
    public int DisplayOrder { get; set; }
}
