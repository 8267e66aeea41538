/*
 * Reacts to nopCommerce events on behalf of a Skroutz marketplace integration. Shipment-sent and
 * tracking-number events both hand the shipment to SkroutzManager's queue. An order's transition
 * into Cancelled marks its linked Skroutz order record as needing no shipment and, unless one was
 * already sent, no invoice, then adds a hidden order note and a plugin log entry. Product deletion
 * only writes a log entry for each of the product's included rows. Each handler catches its own
 * exceptions and routes them through LogErrorAsync, which swallows logging failures too, so no
 * handler rethrows to the event publisher.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Services.Events;
using Nop.Services.Logging;
using Nop.Services.Orders;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services;

/// <summary>
/// Event consumer:
///   - Shipment sent             → queue the shipment.
///   - Shipment tracking updated → queue the shipment.
///   - Order cancelled           → remove the Skroutz order from the marketplace queue.
///   - Product deleted           → log the removal of its included Skroutz product rows.
/// </summary>
public class EventConsumers :
    IConsumer<ShipmentSentEvent>,
    IConsumer<ShipmentTrackingNumberSetEvent>,
    IConsumer<OrderStatusChangedEvent>,
    IConsumer<EntityDeletedEvent<Product>>
{
    protected readonly ILogger _logger;
    protected readonly IOrderService _orderService;
    protected readonly SkroutzAccountService _accountService;
    protected readonly SkroutzLogService _logService;
    protected readonly SkroutzManager _skroutzManager;
    protected readonly SkroutzOrderService _skroutzOrderService;
    protected readonly SkroutzProductService _productRowService;

    public EventConsumers(
        ILogger logger,
        IOrderService orderService,
        SkroutzAccountService accountService,
        SkroutzLogService logService,
        SkroutzManager skroutzManager,
        SkroutzOrderService skroutzOrderService,
        SkroutzProductService productRowService)
    {
        _logger = logger;
        _orderService = orderService;
        _accountService = accountService;
        _logService = logService;
        _skroutzManager = skroutzManager;
        _skroutzOrderService = skroutzOrderService;
        _productRowService = productRowService;
    }

    /// <summary>
    /// Prefixes the message with the plugin system name and appends the exception text. The empty
    /// catch keeps a failing logger from throwing out of a handler's catch block.
    /// </summary>
    protected async Task LogErrorAsync(string message, Exception exception)
    {
        try
        {
            await _logger.ErrorAsync($"{SkroutzDefaults.SystemName}: {message}: {exception.Message}", exception);
        }
        catch
        {
            // Logging must never throw.
        }
    }

    public async Task HandleEventAsync(ShipmentSentEvent eventMessage)
    {
        try
        {
            // The tracking handler below makes the same call, so one shipment can reach
            // QueueShipmentAsync from both events.
            await _skroutzManager.QueueShipmentAsync(eventMessage.Shipment);
        }
        catch (Exception ex)
        {
            // Shipment?.Id lets a null shipment still produce a log line instead of a second
            // exception inside the catch.
            await LogErrorAsync($"Shipment {eventMessage.Shipment?.Id} handler", ex);
        }
    }

    public async Task HandleEventAsync(ShipmentTrackingNumberSetEvent eventMessage)
    {
        try
        {
            await _skroutzManager.QueueShipmentAsync(eventMessage.Shipment);
        }
        catch (Exception ex)
        {
            await LogErrorAsync($"Shipment {eventMessage.Shipment?.Id} tracking handler", ex);
        }
    }

    public async Task HandleEventAsync(OrderStatusChangedEvent eventMessage)
    {
        var order = eventMessage.Order;

        // Only a transition into Cancelled passes. For example, Processing to Cancelled proceeds,
        // while Cancelled to Cancelled or any non-cancelled status returns. A null order returns
        // before the try, so order is non-null in the catch below.
        if (order == null
            || order.OrderStatus != OrderStatus.Cancelled
            || eventMessage.PreviousOrderStatus == OrderStatus.Cancelled)
            return;

        try
        {
            var record = await _skroutzOrderService.GetByOrderIdAsync(order.Id);

            // No Skroutz order, or already terminally resolved: nothing to do.
            if (record == null || SkroutzManager.IsFinalState(record.State))
                return;

            // Set unconditionally, unlike the invoice status, which is kept when already Sent.
            record.ShipmentStatus = SkroutzShipmentStatus.NotRequired;

            // A cancelled order needs no invoice either, unless one was already sent.
            if (record.InvoiceStatus != SkroutzInvoiceStatus.Sent)
                record.InvoiceStatus = SkroutzInvoiceStatus.NotRequired;

            // Persisted before the note and log, so the status change stands even if either later
            // step throws, since the catch only logs.
            await _skroutzOrderService.UpdateAsync(record);

            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = $"Skroutz order {record.Code} was removed from the marketplace queue because the nopCommerce order was cancelled.",
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });

            // The account comes from the record's AccountId and is passed to LogAsync without a
            // null check.
            var account = await _accountService.GetAccountByIdAsync(record.AccountId);
            await _logService.LogAsync(account, SkroutzLogType.Event, SkroutzLogLevel.Information,
                $"Order {order.CustomOrderNumber} was cancelled; Skroutz order {record.Code} was removed from the marketplace queue.", null,
                order.Id, 0, record.Code);
        }
        catch (Exception ex)
        {
            await LogErrorAsync($"Order {order.Id} cancellation handler", ex);
        }
    }

    public async Task HandleEventAsync(EntityDeletedEvent<Product> eventMessage)
    {
        var product = eventMessage.Entity;

        if (product == null)
            return;

        try
        {
            // The second argument is passed as 0 as it stands.
            var rows = await _productRowService.GetRowsByProductAsync(product.Id, 0);

            // Rows in any other status are skipped, and no row is modified or deleted here; each
            // included row yields one log entry.
            foreach (var row in rows.Where(row => row.Status == SkroutzProductStatus.Included))
            {
                var account = await _accountService.GetAccountByIdAsync(row.AccountId);
                await _logService.LogAsync(account, SkroutzLogType.Product, SkroutzLogLevel.Information,
                    $"Product {product.Name} was removed; row {row.UniqueId} will be removed from the marketplace queue.",
                    null, 0, product.Id, row.UniqueId);
            }
        }
        catch (Exception ex)
        {
            // product is non-null here because of the early return above.
            await LogErrorAsync($"Product {product.Id} deletion handler", ex);
        }
    }
}
