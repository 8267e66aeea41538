// Stand-in for nopCommerce: the picture of a product; written for the plugin's call to the pictures of a product.
namespace Nop.Core.Domain.Catalog;

public class ProductPicture : BaseEntity
{
    public int ProductId { get; set; }
    public int PictureId { get; set; }
    public int DisplayOrder { get; set; }
}
