// Stand-in for nopCommerce: order events; written from the plugin's calls.
namespace Nop.Core.Domain.Orders;

public class OrderPlacedEvent(Order order)
{
    public Order Order { get; } = order;
}

public class OrderPaidEvent(Order order)
{
    public Order Order { get; } = order;
}

public class OrderStatusChangedEvent(Order order, OrderStatus previousOrderStatus)
{
    public Order Order { get; } = order;
    public OrderStatus PreviousOrderStatus { get; } = previousOrderStatus;
}
