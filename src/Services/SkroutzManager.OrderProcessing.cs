/*
 * Fetches one marketplace order by its code, syncs it into the local order record and moves the
 * linked shop order to match the marketplace state. Each pass of the loop fetches the order,
 * checks that any stored record belongs to the calling account, and stops early on a 404 or a
 * failed fetch. Otherwise it upserts the snapshot and skips orders placed before the account's
 * import cutoff. It then runs the branch for the current state and saves the record. The pass
 * repeats only after a successful acceptance, so the accepted state is fetched and handled in the
 * next pass.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Skroutz.Api;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services;

public partial class SkroutzManager
{
    #region Sync

    /// <summary>
    /// Processes a single order: fetch details, persist snapshot, create order when needed.
    /// </summary>
    public async Task<OrderProcessResult> ProcessOrderAsync(SkroutzAccount account, string code, string trigger = "admin", bool forceAccept = false)
    {
        // A null code stays null here and is caught by the empty check below, as is a code of only
        // whitespace.
        code = code?.Trim();

        if (string.IsNullOrEmpty(code))
            return new OrderProcessResult { NotFound = true, Error = "Empty order code." };

        // Only the Placed branch increments the counter and continues; every other path returns
        // inside the loop, so at most three passes run, and only while acceptance keeps
        // succeeding.
        var attempt = 0;
        while (attempt < 3)
        {
            var response = await _skroutzHttpClient.GetOrderAsync(account, code);
            // The stored record is read again after every fetch, so each pass checks ownership
            // before anything is written.
            var existing = await _skroutzOrderService.GetByCodeAsync(code);
            // A code already stored under another account is reported as NotFound, and that record
            // is not touched.
            if (existing != null && existing.AccountId != account.Id)
                return new OrderProcessResult { NotFound = true, Error = $"Order {code} belongs to another account." };

            if (!response.IsSuccess || response.Data?.Order == null)
            {
                // A 404 is treated as a missing order rather than a failure: a known record gets
                // the error and check time saved, and the log entry is Info level with no linked
                // order id.
                if (response.StatusCode == (int)HttpStatusCode.NotFound)
                {
                    if (existing != null)
                    {
                        existing.LastError = "Order not found on marketplace.";
                        existing.LastCheckedUtc = DateTime.UtcNow;
                        await _skroutzOrderService.UpdateAsync(existing);
                    }

                    await _logService.LogAsync(account, SkroutzLogType.ProcessOrders, SkroutzLogLevel.Info,
                        $"Order {code} not found (trigger: {trigger}).", response.FormatDetails(), 0, 0, code);
                    return new OrderProcessResult { NotFound = true, Error = "Order not found on marketplace." };
                }

                // A successful response with no order body counts as an error; this result leaves
                // NotFound false, so callers can tell a failed fetch from a missing order.
                var error = response.IsSuccess ? "Empty response." : response.Error;
                await _logService.LogAsync(account, SkroutzLogType.ProcessOrders, SkroutzLogLevel.Error,
                    $"Order {code} fetch failed (trigger: {trigger}): {error}", response.FormatDetails(), existing?.OrderId ?? 0, 0, code);
                return new OrderProcessResult { Error = error };
            }

            var orderDto = response.Data.Order;
            // A blank code in the payload is filled with the requested code, so the snapshot is
            // always stored under the code that was asked for.
            if (string.IsNullOrWhiteSpace(orderDto.Code))
                orderDto.Code = code;

            // The upsert returns the saved record and the values it held before, which drive
            // stateChanged and the pickup window comparison below.
            var (order, changes) = await UpsertOrderFromSnapshotAsync(account, existing, orderDto, response.Body);

            // Orders placed before the configured import cutoff are skipped.
            if (order.OrderId == 0
                && account.ImportOrdersFromUtc.HasValue
                && order.OrderPlacedUtc.HasValue
                && order.OrderPlacedUtc.Value < account.ImportOrdersFromUtc.Value)
            {
                // The cutoff applies only while no shop order is linked and both dates are known;
                // the result reports success, so callers do not treat the skip as an error.
                order.ImportStatus = SkroutzOrderImportStatus.Skipped;
                order.LastError = "Skipped: order placed before the import cutoff date.";
                await _skroutzOrderService.UpdateAsync(order);
                return new OrderProcessResult { Success = true };
            }

            // The comparison ignores case, and a null previous state differs from any non-null
            // state, so a record's first snapshot normally counts as a change.
            var stateChanged = !string.Equals(changes.PreviousState, order.State, StringComparison.InvariantCultureIgnoreCase);

            switch (order.State)
            {
                case MarketplaceOrderStates.Placed:
                    // AcceptOrderAsync is called only for an unlinked order that is waiting or
                    // failed, because the && stops evaluating early; when it returns true, the
                    // order is fetched again instead of being saved here.
                    if (order.OrderId == 0 &&
                        (order.ImportStatus == SkroutzOrderImportStatus.WaitingForAcceptance ||
                         order.ImportStatus == SkroutzOrderImportStatus.Failed)
                        && await AcceptOrderAsync(order, account, forceAccept, orderDto))
                    {
                        attempt++;
                        continue;
                    }

                    break;

                case MarketplaceOrderStates.Accepted:
                    // EnsureNopOrderAsync returns the linked shop order and whether it was created
                    // by this call; a null order skips all shop-side steps.
                    var (acceptedOrder, acceptedOrderCreated) = await EnsureNopOrderAsync(account, order, orderDto);
                    if (acceptedOrder != null)
                    {
                        await ApplyVoucherAsync(account, order, acceptedOrder, orderDto, changes, acceptedOrderCreated);
                        // The pickup note is written only for a known record whose shop order
                        // already existed and whose pickup or dispatch times changed, so new
                        // orders do not get a duplicate note.
                        if (!changes.IsNew && !acceptedOrderCreated
                            && (order.PickupWindowFromUtc != changes.PreviousPickupFromUtc || order.PickupWindowToUtc != changes.PreviousPickupToUtc || order.DispatchUntilUtc != changes.PreviousDispatchUntilUtc))
                            await AddOrderNoteAsync(acceptedOrder.Id, $"Skroutz pickup window: {orderDto.PickupWindow?.From} - {orderDto.PickupWindow?.To}; dispatch until: {orderDto.DispatchUntil}");
                    }

                    break;

                case MarketplaceOrderStates.Dispatched:
                    var (dispatchedOrder, dispatchedOrderCreated) = await EnsureNopOrderAsync(account, order, orderDto);
                    if (dispatchedOrder != null)
                    {
                        await ApplyVoucherAsync(account, order, dispatchedOrder, orderDto, changes, dispatchedOrderCreated);
                        // A dispatched order is first given its voucher and then shipped in the
                        // shop; the note is added only on a state change or when the shop order
                        // was created just now.
                        await ShipNopOrderAsync(account, order, dispatchedOrder);
                        if (stateChanged || dispatchedOrderCreated)
                            await AddOrderNoteAsync(dispatchedOrder.Id, "Order dispatched via marketplace.");
                    }

                    break;

                case MarketplaceOrderStates.Delivered:
                case MarketplaceOrderStates.PartiallyDelivered:
                    var (deliveredOrder, deliveredOrderCreated) = await EnsureNopOrderAsync(account, order, orderDto);
                    if (deliveredOrder != null)
                    {
                        // A partial delivery only makes sure the shop order exists and adds a
                        // note; voucher, shipping and delivery steps run only for a full delivery.
                        if (order.State == MarketplaceOrderStates.Delivered)
                        {
                            await ApplyVoucherAsync(account, order, deliveredOrder, orderDto, changes, deliveredOrderCreated);
                            await ShipNopOrderAsync(account, order, deliveredOrder);
                            await DeliverNopOrderAsync(order, deliveredOrder);
                        }

                        if (stateChanged || deliveredOrderCreated)
                            await AddOrderNoteAsync(deliveredOrder.Id, $"Order delivered via marketplace: {order.State.Replace('_', ' ')}");
                    }

                    break;

                case MarketplaceOrderStates.Cancelled:
                case MarketplaceOrderStates.Refused:
                case MarketplaceOrderStates.Expired:
                    // Cancellation runs on a state change, or on every pass while a shop order is
                    // linked, and it is told whether the state changed.
                    if (stateChanged || order.OrderId > 0)
                        await ApplyCancellationAsync(account, order, orderDto, stateChanged);

                    break;

                case MarketplaceOrderStates.AttemptedDelivery:
                case MarketplaceOrderStates.ReadyToPickup:
                case MarketplaceOrderStates.Returned:
                    // These states only add a note and a log entry, and only on a change for a
                    // linked order; the shop order status is not changed.
                    if (stateChanged && order.OrderId > 0)
                    {
                        await AddOrderNoteAsync(order.OrderId, $"Marketplace delivery status: {order.State.Replace('_', ' ')}.");

                        await _logService.LogAsync(account, SkroutzLogType.ProcessOrders, SkroutzLogLevel.Info,
                            $"Order {code} is now {order.State.Replace('_', ' ')} on marketplace (tracking only, no shop action).",
                            null, order.OrderId, 0, code);
                    }

                    break;

                default:
                    // An unknown state is logged once, when it first appears, and the record is
                    // still saved below.
                    if (stateChanged)
                        await _logService.LogAsync(account, SkroutzLogType.ProcessOrders, SkroutzLogLevel.Info,
                            $"Order {code} arrived with unhandled state '{order.State}'.", null, 0, 0, code);
                    break;
            }

            // The record is saved after every state branch, including the branches that made no
            // shop change.
            await _skroutzOrderService.UpdateAsync(order);
            return new OrderProcessResult { Success = true };
        }

        // Reached only after three passes in a row in which acceptance succeeded.
        return new OrderProcessResult { Success = true };
    }

    #endregion
}
