// Stand-in for nopCommerce: orders, their items and notes; written from the plugin's calls.
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Catalog;

namespace Nop.Services.Orders;

public interface IOrderService
{
    Task<Order> GetOrderByIdAsync(int orderId);

    Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds);

    Task InsertOrderAsync(Order order);

    Task UpdateOrderAsync(Order order);

    Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);

    Task InsertOrderItemAsync(OrderItem orderItem);

    Task InsertOrderNoteAsync(OrderNote orderNote);

    /// <summary>Whether a shippable item of the order is not yet fully in shipments.</summary>
    Task<bool> HasItemsToAddToShipmentAsync(Order order);

    /// <summary>The quantity of the order item that no shipment holds yet.</summary>
    Task<int> GetTotalNumberOfItemsCanBeAddedToShipmentAsync(OrderItem orderItem);
}

public class OrderService(IRepository<Order> orderRepository,
    IRepository<OrderItem> orderItemRepository,
    IRepository<OrderNote> orderNoteRepository,
    IRepository<Shipment> shipmentRepository,
    IRepository<ShipmentItem> shipmentItemRepository,
    IProductService productService) : IOrderService
{
    public async Task<Order> GetOrderByIdAsync(int orderId) =>
        orderId > 0 ? await orderRepository.GetByIdAsync(orderId) : null;

    /// <summary>
    /// Unlike nopCommerce, which skips deleted orders and returns them in the order of orderIds,
    /// this keeps deleted orders and the query's own order.
    /// </summary>
    public async Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds)
    {
        if (orderIds is null || orderIds.Length == 0)
            return [];

        return await orderRepository.Table.Where(order => orderIds.Contains(order.Id)).ToListAsync();
    }

    public Task InsertOrderAsync(Order order) => orderRepository.InsertAsync(order);

    public Task UpdateOrderAsync(Order order) => orderRepository.UpdateAsync(order);

    public async Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) =>
        await orderItemRepository.Table.Where(item => item.OrderId == orderId).OrderBy(item => item.Id).ToListAsync();

    public Task InsertOrderItemAsync(OrderItem orderItem) => orderItemRepository.InsertAsync(orderItem);

    public Task InsertOrderNoteAsync(OrderNote orderNote) => orderNoteRepository.InsertAsync(orderNote);

    public async Task<bool> HasItemsToAddToShipmentAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        foreach (var item in await GetOrderItemsAsync(order.Id))
        {
            var product = await productService.GetProductByIdAsync(item.ProductId);
            if (product is null || !product.IsShipEnabled)
                continue;

            if (await GetTotalNumberOfItemsCanBeAddedToShipmentAsync(item) > 0)
                return true;
        }

        return false;
    }

    public async Task<int> GetTotalNumberOfItemsCanBeAddedToShipmentAsync(OrderItem orderItem)
    {
        var shipped = await (from si in shipmentItemRepository.Table
                             join s in shipmentRepository.Table on si.ShipmentId equals s.Id
                             where s.OrderId == orderItem.OrderId && si.OrderItemId == orderItem.Id
                             select si.Quantity).ToListAsync();
        return Math.Max(0, orderItem.Quantity - shipped.Sum());
    }
}
