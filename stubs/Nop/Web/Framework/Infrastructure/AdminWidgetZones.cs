// Stand-in for nopCommerce: names of admin widget zones; written from the plugin's calls.
namespace Nop.Web.Framework.Infrastructure;

public static class AdminWidgetZones
{
    public const string ProductDetailsBlock = "admin_product_details_block";

    public const string OrderDetailsBlock = "admin_order_details_block";
}
