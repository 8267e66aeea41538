// Stand-in for nopCommerce: the order status; written from the plugin's calls (the plugin queries OrderStatusId 30 and 40 for complete and cancelled).
namespace Nop.Core.Domain.Orders;

public enum OrderStatus
{
    Processing = 20,
    Complete = 30,
    Cancelled = 40
}
