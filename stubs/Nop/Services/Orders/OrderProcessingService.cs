// Stand-in for nopCommerce: order state changes (ship, deliver, cancel, mark as paid); written from the plugin's calls.
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Core.Events;
using Nop.Services.Shipping;

namespace Nop.Services.Orders;

public interface IOrderProcessingService
{
    /// <summary>Marks the shipment as shipped; trackingNumberChanged also announces its tracking number.</summary>
    Task ShipAsync(Shipment shipment, bool trackingNumberChanged);

    /// <summary>Marks the shipped shipment as delivered; trackingNumberChanged also announces its tracking number.</summary>
    Task DeliverAsync(Shipment shipment, bool trackingNumberChanged);

    /// <summary>Cancels the order and returns its items to stock (no customer messages are sent here).</summary>
    Task CancelOrderAsync(Order order, bool notifyCustomer);

    bool CanMarkOrderAsPaid(Order order);

    Task MarkOrderAsPaidAsync(Order order);
}

public class OrderProcessingService(IOrderService orderService,
    IShipmentService shipmentService,
    IProductService productService,
    IEventPublisher eventPublisher) : IOrderProcessingService
{
    protected Task AddOrderNoteAsync(Order order, string note) => orderService.InsertOrderNoteAsync(new OrderNote
    {
        OrderId = order.Id,
        Note = note,
        DisplayToCustomer = false,
        CreatedOnUtc = DateTime.UtcNow
    });

    /// <summary>
    /// Unlike nopCommerce, a change to Complete or Cancelled sends no customer message and awards
    /// or reduces no reward points here.
    /// </summary>
    protected async Task SetOrderStatusAsync(Order order, OrderStatus status)
    {
        var previous = order.OrderStatus;
        if (previous == status)
            return;

        order.OrderStatus = status;
        await orderService.UpdateOrderAsync(order);
        await AddOrderNoteAsync(order, $"Order status has been changed to {status}");
        await eventPublisher.PublishAsync(new OrderStatusChangedEvent(order, previous));
    }

    // a paid order that is delivered (or needs no shipping) is complete
    protected async Task CheckOrderStatusAsync(Order order)
    {
        // Unlike nopCommerce, a pending order is never moved to Processing here, and Shipped never
        // completes an order, as the real check can when its complete-when-delivered order setting
        // is off.
        if (order.OrderStatus is not (OrderStatus.Cancelled or OrderStatus.Complete)
            && order.PaymentStatus == PaymentStatus.Paid
            && order.ShippingStatus is ShippingStatus.Delivered or ShippingStatus.ShippingNotRequired)
            await SetOrderStatusAsync(order, OrderStatus.Complete);
    }

    protected async Task<Order> GetShipmentOrderAsync(Shipment shipment) =>
        await orderService.GetOrderByIdAsync(shipment.OrderId) ?? throw new InvalidOperationException("Order cannot be loaded");

    public async Task ShipAsync(Shipment shipment, bool trackingNumberChanged)
    {
        ArgumentNullException.ThrowIfNull(shipment);
        var order = await GetShipmentOrderAsync(shipment);
        if (shipment.ShippedDateUtc.HasValue)
            throw new InvalidOperationException("This shipment is already shipped");

        shipment.ShippedDateUtc = DateTime.UtcNow;
        await shipmentService.UpdateShipmentAsync(shipment);

        // the order is shipped once every item is in a shipment and every shipment is sent
        var allShipped = (await shipmentService.GetShipmentsByOrderIdAsync(order.Id)).All(s => s.ShippedDateUtc.HasValue);
        // A partial shipment leaves ShippingStatus as it was, unlike nopCommerce, which then sets
        // PartiallyShipped.
        if (allShipped && !await orderService.HasItemsToAddToShipmentAsync(order))
        {
            order.ShippingStatus = ShippingStatus.Shipped;
            await orderService.UpdateOrderAsync(order);
        }
        await AddOrderNoteAsync(order, $"Shipment# {shipment.Id} has been sent");

        if (trackingNumberChanged && !string.IsNullOrEmpty(shipment.TrackingNumber))
            await eventPublisher.PublishAsync(new ShipmentTrackingNumberSetEvent(shipment));
        await eventPublisher.PublishAsync(new ShipmentSentEvent(shipment));
        await CheckOrderStatusAsync(order);
    }

    public async Task DeliverAsync(Shipment shipment, bool trackingNumberChanged)
    {
        ArgumentNullException.ThrowIfNull(shipment);
        var order = await GetShipmentOrderAsync(shipment);
        if (!shipment.ShippedDateUtc.HasValue)
            throw new InvalidOperationException("This shipment is not shipped yet");
        if (shipment.DeliveryDateUtc.HasValue)
            throw new InvalidOperationException("This shipment is already delivered");

        shipment.DeliveryDateUtc = DateTime.UtcNow;
        await shipmentService.UpdateShipmentAsync(shipment);

        var allDelivered = (await shipmentService.GetShipmentsByOrderIdAsync(order.Id)).All(s => s.DeliveryDateUtc.HasValue);
        if (allDelivered && !await orderService.HasItemsToAddToShipmentAsync(order))
        {
            order.ShippingStatus = ShippingStatus.Delivered;
            await orderService.UpdateOrderAsync(order);
        }
        await AddOrderNoteAsync(order, $"Shipment# {shipment.Id} has been delivered");

        if (trackingNumberChanged && !string.IsNullOrEmpty(shipment.TrackingNumber))
            await eventPublisher.PublishAsync(new ShipmentTrackingNumberSetEvent(shipment));
        await CheckOrderStatusAsync(order);
    }

    public async Task CancelOrderAsync(Order order, bool notifyCustomer)
    {
        ArgumentNullException.ThrowIfNull(order);
        // nopCommerce throws NopException here and in MarkOrderAsPaidAsync; this stub throws
        // InvalidOperationException.
        if (order.OrderStatus == OrderStatus.Cancelled)
            throw new InvalidOperationException("Cannot do cancel for order.");

        await SetOrderStatusAsync(order, OrderStatus.Cancelled);
        await AddOrderNoteAsync(order, "Order has been cancelled");

        foreach (var item in await orderService.GetOrderItemsAsync(order.Id))
        {
            var product = await productService.GetProductByIdAsync(item.ProductId);
            if (product is not null)
                await productService.AdjustInventoryAsync(product, item.Quantity, item.AttributesXml ?? string.Empty,
                    $"The stock quantity has been increased by cancelling the order #{order.Id}");
        }
    }

    /// <summary>
    /// Unlike nopCommerce, which also refuses orders whose payment is Refunded or Voided, only Paid
    /// blocks marking here.
    /// </summary>
    public bool CanMarkOrderAsPaid(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);
        return order.OrderStatus != OrderStatus.Cancelled
            && order.PaymentStatus != PaymentStatus.Paid;
    }

    public async Task MarkOrderAsPaidAsync(Order order)
    {
        if (!CanMarkOrderAsPaid(order))
            throw new InvalidOperationException("You can't mark this order as paid");

        order.PaymentStatus = PaymentStatus.Paid;
        order.PaidDateUtc = DateTime.UtcNow;
        await orderService.UpdateOrderAsync(order);
        await AddOrderNoteAsync(order, "Order has been marked as paid");

        await CheckOrderStatusAsync(order);
        await eventPublisher.PublishAsync(new OrderPaidEvent(order));
    }
}
