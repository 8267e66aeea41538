// Stand-in for nopCommerce: the admin product edit model, passed to the product details widget zone; written from the plugin's calls.
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Models.Catalog;

public record ProductModel : BaseNopEntityModel;
