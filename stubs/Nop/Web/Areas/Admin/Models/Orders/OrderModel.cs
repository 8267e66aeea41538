// Stand-in for nopCommerce: the admin order edit model, passed to the order details widget zone; written from the plugin's calls.
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Models.Orders;

public record OrderModel : BaseNopEntityModel;
