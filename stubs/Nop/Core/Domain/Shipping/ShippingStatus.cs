// Stand-in for nopCommerce: the shipping status; written from the plugin's calls (the plugin queries ShippingStatusId 30 and 40 for shipped and delivered).
namespace Nop.Core.Domain.Shipping;

public enum ShippingStatus
{
    ShippingNotRequired = 10,
    NotYetShipped = 20,
    PartiallyShipped = 25,
    Shipped = 30,
    Delivered = 40
}
