/*
 * Turns Skroutz voucher and delivery data into nopCommerce shipments, payments and order notes,
 * and keeps the retry bookkeeping for failed Skroutz calls. ApplyVoucherAsync and
 * ShipNopOrderAsync can create a shipment through CreateShipmentAsync and store its Id on the
 * SkroutzOrder record. ShipNopOrderAsync then moves unshipped shipments to Shipped.
 * DeliverNopOrderAsync moves shipped ones to Delivered before trying to mark the order paid.
 * FailShipmentAsync and FailInvoiceAsync count attempts against the MaxAttempts setting, then
 * either schedule the next try or abandon, saving the record each time.
 */
using MelveVo.Plugin.Marketplace.Skroutz.Api;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services;

public partial class SkroutzManager
{
    #region Shipping

    /// <summary>
    /// Creates a shipment holding the order item quantities that no shipment holds yet,
    /// using the first tracking code as its tracking number.
    /// </summary>
    protected virtual async Task<Shipment> CreateShipmentAsync(SkroutzOrder record, Order order)
    {
        // Tracking codes are comma-separated, with empty pieces dropped and spaces trimmed. "AB1,
        // ,CD2" gives AB1 and CD2, and AB1 becomes the tracking number; a null or blank list
        // leaves TrackingNumber null.
        var codes = (record.TrackingCodes ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
        // Maps each order item Id to the quantity not yet in any shipment. It is filled before the
        // shipment is built, so the weight and the items use the same numbers.
        var quantities = new Dictionary<int, int>();
        foreach (var orderItem in orderItems)
            quantities[orderItem.Id] = await _orderService.GetTotalNumberOfItemsCanBeAddedToShipmentAsync(orderItem);

        // Weight counts only the remaining quantities, with a missing item weight taken as 0. An
        // item weighing 0.5 with 3 left adds 1.5. The admin comment is cut to 4000 characters.
        var shipment = new Shipment
        {
            OrderId = order.Id,
            TrackingNumber = codes.FirstOrDefault(),
            AdminComment = CommonHelper.EnsureMaximumLength($"Skroutz • Voucher: {record.CourierVoucherUrl}. Tracking: {record.TrackingCodes}", 4000),
            TotalWeight = orderItems.Sum(item => (item.ItemWeight ?? 0) * quantities[item.Id]),
            CreatedOnUtc = DateTime.UtcNow
        };

        // The shipment is inserted first because each shipment item needs its generated Id.
        await _shipmentService.InsertShipmentAsync(shipment);

        // Items fully covered by earlier shipments (0 remaining) get no shipment item. A product
        // that cannot be loaded gives warehouse 0.
        foreach (var orderItem in orderItems.Where(item => quantities[item.Id] > 0))
        {
            var product = await _productService.GetProductByIdAsync(orderItem.ProductId);

            await _shipmentService.InsertShipmentItemAsync(new ShipmentItem
            {
                ShipmentId = shipment.Id,
                OrderItemId = orderItem.Id,
                Quantity = quantities[orderItem.Id],
                WarehouseId = product?.WarehouseId ?? 0
            });
        }

        return shipment;
    }

    /// <summary>
    /// Records the courier voucher and tracking codes as an order note, creates
    /// a shipment from the voucher where configured, and otherwise refreshes the
    /// tracking number of the existing shipment.
    /// </summary>
    protected virtual async Task ApplyVoucherAsync(SkroutzAccount account, SkroutzOrder record, Order order, SkroutzOrderDto skroutzOrder, SnapshotChanges changes, bool force)
    {
        // There is nothing to apply when neither a voucher URL nor tracking codes are present.
        if (string.IsNullOrEmpty(record.CourierVoucherUrl) && string.IsNullOrEmpty(record.TrackingCodes))
            return;

        // Work proceeds only on forced runs, on new records, or when the voucher or codes differ
        // from the previous snapshot, so an unchanged voucher adds no repeated note.
        var newData = force
            || changes.IsNew
            || !string.Equals(record.CourierVoucherUrl, changes.PreviousVoucher, StringComparison.InvariantCulture)
            || !string.Equals(record.TrackingCodes, changes.PreviousTrackingCodes, StringComparison.InvariantCulture);

        if (!newData)
            return;

        await AddOrderNoteAsync(order.Id, $"Skroutz • Voucher: {record.CourierVoucherUrl} ({record.Courier}). Tracking codes: {record.TrackingCodes}");

        var firstTrackingCode = (record.TrackingCodes ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault();

        // A shipment is created only once (ShipmentId still 0), and only for a not-yet-shipped,
        // non-pickup, merchant-fulfilled, non-cancelled order on an account that allows it. The
        // item check runs last, so its query happens only when the other conditions hold.
        var shipVoucher = account.CreateShipmentFromVoucher
            && record.ShipmentId == 0
            && order.ShippingStatus == ShippingStatus.NotYetShipped
            && !order.PickupInStore
            && !record.FulfilledBySkroutz
            && order.OrderStatus != OrderStatus.Cancelled
            && await _orderService.HasItemsToAddToShipmentAsync(order);

        if (shipVoucher)
        {
            var shipment = await CreateShipmentAsync(record, order);

            // Storing the Id ties the record to this shipment, so later calls take the refresh
            // branch instead of creating another.
            record.ShipmentId = shipment.Id;

            await _skroutzOrderService.UpdateAsync(record);

            await AddOrderNoteAsync(order.Id, $"A shipment was created from the Skroutz courier voucher ({shipment.Id}).");
        }
        else if (record.ShipmentId > 0 && !string.IsNullOrEmpty(firstTrackingCode))
        {
            // Refresh the tracking number as new codes appear.
            var shipment = await _shipmentService.GetShipmentByIdAsync(record.ShipmentId);

            // Only the first tracking code is copied, and the shipment is updated only when it
            // differs. The record itself is not saved on this path.
            if (shipment is not null && !string.Equals(shipment.TrackingNumber, firstTrackingCode, StringComparison.InvariantCulture))
            {
                shipment.TrackingNumber = firstTrackingCode;
                shipment.AdminComment = CommonHelper.EnsureMaximumLength($"Skroutz • Voucher: {record.CourierVoucherUrl}. Tracking: {record.TrackingCodes}", 4000);

                await _shipmentService.UpdateShipmentAsync(shipment);
            }
        }

        // The info log is written whenever new voucher data arrives, whether or not a shipment was
        // created or updated.
        await _logService.LogAsync(account, SkroutzLogType.Shipment, SkroutzLogLevel.Info,
            $"Voucher applied to order {record.Code}: {record.Courier} • {record.TrackingCodes}",
            orderId: order.Id, orderCode: record.Code);
    }

    /// <summary>
    /// Marks the nopCommerce shipment as shipped when the merchant manages the
    /// outbound shipment and the order is ready to be shipped.
    /// </summary>
    protected virtual async Task ShipNopOrderAsync(SkroutzAccount account, SkroutzOrder record, Order order)
    {
        // Skroutz-fulfilled, pickup and cancelled orders have no merchant shipment to mark.
        if (record.FulfilledBySkroutz || order.PickupInStore || order.OrderStatus == OrderStatus.Cancelled)
            return;

        var shipments = await _shipmentService.GetShipmentsByOrderIdAsync(order.Id);

        // An order with no shipments but with shippable items gets one created here, so it can
        // reach Shipped even without a voucher.
        if (!shipments.Any() && await _orderService.HasItemsToAddToShipmentAsync(order))
        {
            var shipment = await CreateShipmentAsync(record, order);

            record.ShipmentId = shipment.Id;

            shipments = [shipment];
        }

        // Shipments already shipped are left alone; if none remain, the record is neither changed
        // nor saved.
        var toShip = shipments.Where(shipment => !shipment.ShippedDateUtc.HasValue).ToList();

        if (!toShip.Any())
            return;

        // Waiting, pending and failed statuses become Sent, while any other status stays as it is.
        // The record, including a newly set ShipmentId, is saved before any shipment is moved.
        if (record.ShipmentStatus is SkroutzShipmentStatus.WaitingForShipment
            or SkroutzShipmentStatus.Pending
            or SkroutzShipmentStatus.Failed)
            record.ShipmentStatus = SkroutzShipmentStatus.Sent;

        await _skroutzOrderService.UpdateAsync(record);

        foreach (var shipment in toShip)
        {
            // Each shipment is shipped in its own try, so a failure is logged as a warning and the
            // rest still go through. The Sent status saved above is kept either way.
            try
            {
                await _orderProcessingService.ShipAsync(shipment, trackingNumberChanged: false);
            }
            catch (Exception exception)
            {
                await _logService.LogAsync(account, SkroutzLogType.Shipment, SkroutzLogLevel.Warning,
                    $"Could not move shipment of order {record.Code} (shipment {shipment.Id}) to the Shipped state: {exception.Message}",
                    exception.ToString(), order.Id, orderCode: record.Code);
            }
        }
    }

    /// <summary>
    /// Marks the nopCommerce shipments as delivered and, where the order can
    /// be marked as paid, marks it as paid.
    /// </summary>
    protected virtual async Task DeliverNopOrderAsync(SkroutzOrder record, Order order)
    {
        // Only merchant-handled, non-pickup orders have shipments delivered here, and only those
        // shipped and not yet delivered. A failure becomes an order note rather than stopping the
        // loop.
        if (!record.FulfilledBySkroutz && !order.PickupInStore)
        {
            var shipments = await _shipmentService.GetShipmentsByOrderIdAsync(order.Id);

            foreach (var shipment in shipments.Where(shipment => shipment.ShippedDateUtc.HasValue && !shipment.DeliveryDateUtc.HasValue))
            {
                try
                {
                    await _orderProcessingService.DeliverAsync(shipment, trackingNumberChanged: false);
                }
                catch (Exception exception)
                {
                    await AddOrderNoteAsync(order.Id, $"Skroutz • Could not mark shipment {shipment.Id} as delivered: {exception.Message}");
                }
            }
        }

        // The order is reloaded so the payment check sees its state after delivery. This part runs
        // for every order, including Skroutz-fulfilled and pickup ones.
        order = await _orderService.GetOrderByIdAsync(order.Id);

        // Already-paid orders are skipped, and CanMarkOrderAsPaid decides for the rest.
        if (order is not null && order.PaymentStatus != PaymentStatus.Paid && _orderProcessingService.CanMarkOrderAsPaid(order))
        {
            await _orderProcessingService.MarkOrderAsPaidAsync(order);
            await AddOrderNoteAsync(order.Id, "Skroutz • The order was marked as paid (payment on delivery).");
        }
    }

    #endregion

    #region Failure handling

    /// <summary>
    /// Counts a failed shipment notification and chooses between retry and give-up, saving the
    /// record in both cases.
    /// </summary>
    protected virtual async Task FailShipmentAsync(SkroutzOrder record, string error)
    {
        var settings = await LoadSettingsAsync();

        record.ShipmentAttempts++;
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);

        // MaxAttempts below 1 is treated as 1. With MaxAttempts 3, attempts 1 and 2 give Failed
        // with a retry at now plus GetRetryDelay of the attempt number. Attempt 3 gives Abandoned
        // with no next try and an order note.
        if (record.ShipmentAttempts >= Math.Max(1, settings.MaxAttempts))
        {
            record.ShipmentStatus = SkroutzShipmentStatus.Abandoned;
            record.NextShipmentAttemptOnUtc = null;

            await AddOrderNoteAsync(record.OrderId, $"Skroutz • The shipment notification was abandoned after {record.ShipmentAttempts} attempts. Reason: {error}");
        }
        else
        {
            record.ShipmentStatus = SkroutzShipmentStatus.Failed;
            record.NextShipmentAttemptOnUtc = DateTime.UtcNow + GetRetryDelay(record.ShipmentAttempts);
        }

        await _skroutzOrderService.UpdateAsync(record);
    }

    /// <summary>
    /// Uses the same counting as shipments, but on the invoice fields. Passing abandon as true
    /// gives up at once, whatever the count.
    /// </summary>
    protected virtual async Task FailInvoiceAsync(SkroutzOrder record, string error, bool abandon = false)
    {
        var settings = await LoadSettingsAsync();

        record.InvoiceAttempts++;
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);

        if (abandon || record.InvoiceAttempts >= Math.Max(1, settings.MaxAttempts))
        {
            record.InvoiceStatus = SkroutzInvoiceStatus.Abandoned;
            record.NextInvoiceAttemptOnUtc = null;

            await AddOrderNoteAsync(record.OrderId, $"Skroutz • The invoice upload was abandoned after {record.InvoiceAttempts} attempts. Reason: {error}");
        }
        else
        {
            record.InvoiceStatus = SkroutzInvoiceStatus.Failed;
            record.NextInvoiceAttemptOnUtc = DateTime.UtcNow + GetRetryDelay(record.InvoiceAttempts);
        }

        await _skroutzOrderService.UpdateAsync(record);
    }

    #endregion
}
