/*
 * Decides whether an order is accepted or rejected in Skroutz, and records the decision locally.
 * Automatic acceptance is skipped, with an info log, for already-accepted orders (unless forced),
 * express orders, accounts without auto-accept (unless forced), and orders without pickup
 * locations or windows. Each line is resolved to a local product without creating unknowns, and
 * the product mapping is saved on the order item. Unless forced, lines for unknown products (under
 * SkipOrder) or with too little stock are collected as rejections. Any rejection sends a reject
 * request and marks the record Skipped. Otherwise the order is accepted with the chosen pickup
 * location, window and parcel count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Skroutz.Api;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Services.Catalog;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Plugins;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services
{
    public partial class SkroutzManager
    {
        /// <summary>
        /// Accepts an order in Partner Center. Line items that are unknown or
        /// out of stock are rejected instead; otherwise the order is accepted
        /// with the pickup location, the pickup window and the number of parcels.
        /// </summary>
        /// <returns>
        /// <c>true</c> when the order was accepted (or is no longer found in Partner Center)
        /// </returns>
        public async Task<bool> AcceptOrderAsync(SkroutzOrder record, SkroutzAccount account, bool force, SkroutzOrderDto order)
        {
            // AcceptedOnUtc is set further down after a successful accept, so later calls without
            // force stop here.
            if (record.AcceptedOnUtc.HasValue && !force)
                return false;

            // Express orders are never accepted automatically, even with force.
            if (record.Express)
            {
                await LogAcceptanceSkippedAsync(record, account, "express order");
                return false;
            }

            if (!force && !account.AutoAcceptOrders)
            {
                await LogAcceptanceSkippedAsync(record, account, "account is not enabled for automatic order acceptance");
                return false;
            }

            var acceptOptions = order.AcceptOptions;
            // Both the pickup location list and the pickup window list must be non-empty, because
            // the First() calls below depend on it.
            if (acceptOptions is null
                || !(acceptOptions.PickupLocation?.Any() ?? false)
                || !(acceptOptions.PickupWindow?.Any() ?? false))
            {
                await LogAcceptanceSkippedAsync(record, account, record.StorePickup
                    ? "accept options for the store pickup order are missing"
                    : "accept options for the order are missing");
                return false;
            }

            //map the uploaded products and combinations of the order
            var orderItems = await _skroutzOrderService.GetItemsAsync(record.Id);
            // Keyed by Skroutz line item id, with a null id mapped to an empty string. The lookups
            // below use the same mapping.
            var orderItemByLineItemId = orderItems
                .ToDictionary(item => item.LineItemId ?? string.Empty);

            var unrecoverableRejections = new List<(RejectLineItem Rejection, string Description)>();
            foreach (var lineItem in order.LineItems ?? new List<LineItemDto>())
            {
                // createUnknown is false, so no product is inserted here. An unresolved line
                // yields a null product.
                var (product, combination) = await ResolveLocalProductAsync(lineItem, account, false);

                // The mapping is stored even when product is null, as ProductId 0.
                if (orderItemByLineItemId.TryGetValue(lineItem.Id ?? string.Empty, out var orderItem))
                {
                    orderItem.ProductId = product?.Id ?? 0;
                    orderItem.CombinationId = combination?.Id ?? 0;
                    await _skroutzOrderService.UpdateItemAsync(orderItem);
                }

                // A forced call still refreshes the mappings but skips all rejection checks.
                if (force)
                    continue;

                //this product is not present in the shops catalog
                if (product is null)
                {
                    // An unknown product is rejected only under SkipOrder. Such a rejection uses
                    // the out-of-stock reason code. Under other behaviours the line is let
                    // through.
                    if (account.UnknownProductBehaviour == UnknownProductBehaviour.SkipOrder)
                    {
                        unrecoverableRejections.Add((new RejectLineItem
                        {
                            Id = lineItem.Id,
                            ReasonId = SkroutzDefaults.RejectionReasonOutOfStock
                        }, $"{lineItem.ShopUid} - product not found"));
                    }

                    continue;
                }

                //out of stock
                if (account.RejectWhenOutOfStock)
                {
                    var availableQuantity = await _feedBuilder.GetQuantityAsync(account, product, combination, false);
                    // The line is rejected as out of stock when nothing is available.
                    if (availableQuantity <= 0)
                    {
                        unrecoverableRejections.Add((new RejectLineItem
                        {
                            Id = lineItem.Id,
                            ReasonId = SkroutzDefaults.RejectionReasonOutOfStock
                        }, $"{lineItem.ShopUid} - out of stock"));
                    }
                    else if (availableQuantity < lineItem.Quantity)
                    {
                        // For example, with 2 available and 5 ordered, the line is rejected as
                        // limited pieces, with AvailableQuantity 2 and the description "<uid> -
                        // available quantity 2/5".
                        unrecoverableRejections.Add((new RejectLineItem
                        {
                            Id = lineItem.Id,
                            ReasonId = SkroutzDefaults.RejectionReasonLimitedPieces,
                            AvailableQuantity = availableQuantity
                        }, $"{lineItem.ShopUid} - available quantity {availableQuantity.ToString(CultureInfo.InvariantCulture)}/{lineItem.Quantity.ToString(CultureInfo.InvariantCulture)}"));
                    }
                }
            }

            // A single rejected line is enough to prevent acceptance. Only the collected lines are
            // sent in the reject request.
            if (unrecoverableRejections.Any())
            {
                var rejectResponse = await _skroutzHttpClient.RejectOrderAsync(account, record.Code,
                    new RejectOrderRequest
                    {
                        LineItems = unrecoverableRejections
                            .Select(rejection => rejection.Rejection)
                            .ToList()
                    });

                if (!rejectResponse.IsSuccess)
                {
                    // A missing order counts as handled, matching the documented true result.
                    if (string.Equals(rejectResponse.ErrorCode, "order_not_found", StringComparison.InvariantCultureIgnoreCase))
                        return true;

                    await _logService.LogAsync(account, SkroutzLogType.Acceptance, SkroutzLogLevel.Error,
                        $"The order {record.Code} could not be rejected in Skroutz: {rejectResponse.Error}",
                        rejectResponse.FormatDetails(),
                        relatedObjectCode: record.Code);

                    // Thrown after logging, so the caller sees the failure.
                    throw new NopException($"Order rejection failed: {rejectResponse.Error}");
                }

                // Only the rejected items get a decision. The other items keep theirs.
                foreach (var rejection in unrecoverableRejections)
                {
                    if (!orderItemByLineItemId.TryGetValue(rejection.Rejection.Id ?? string.Empty, out var orderItem))
                        continue;

                    orderItem.Decision = "rejected";
                    orderItem.RejectionReasonId = rejection.Rejection.ReasonId;
                    orderItem.AvailableQuantity = rejection.Rejection.AvailableQuantity;
                    await _skroutzOrderService.UpdateItemAsync(orderItem);
                }

                var skippedOrderItemsInfo = String.Join(",", unrecoverableRejections.Select(rejection => rejection.Description));

                // The description lists every rejected line and is truncated to 4000 characters.
                record.ImportStatus = SkroutzOrderImportStatus.Skipped;
                record.LastError = CommonHelper.EnsureMaximumLength($"Order has been rejected ({unrecoverableRejections.Count} items - {skippedOrderItemsInfo}).", 4000);

                await _skroutzOrderService.UpdateAsync(record);

                await _logService.LogAsync(account, SkroutzLogType.Acceptance, SkroutzLogLevel.Information,
                    $"The order {record.Code} could not be accepted in Skroutz: {unrecoverableRejections.Count} items - {skippedOrderItemsInfo}.",
                    rejectResponse.FormatDetails(),
                    relatedObjectCode: record.Code);

                return false;
            }

            //select the pickup location: the preferred one, if Skroutz allows it
            var pickupLocation = acceptOptions.PickupLocation!
                .FirstOrDefault(option => option.Id == account.DefaultPickupLocationId)
                ?? acceptOptions.PickupLocation!.First();

            // The first pickup window offered is always the one used.
            var pickupWindow = acceptOptions.PickupWindow!.First();

            // The account default is used if Skroutz offers it, otherwise the first offered value.
            // When nothing is offered, the value is null. For example, with [1, 2] offered and a
            // default of 3, the result is 1.
            int? numberOfParcels = acceptOptions.NumberOfParcels?.Any() == true
                ? (acceptOptions.NumberOfParcels.Contains(account.DefaultNumberOfParcels)
                    ? account.DefaultNumberOfParcels
                    : acceptOptions.NumberOfParcels!.First())
                : null;

            var response = await _skroutzHttpClient.AcceptOrderAsync(account, record.Code,
                new AcceptOrderRequest
                {
                    PickupLocation = pickupLocation.Id,
                    PickupWindow = pickupWindow.Id,
                    NumberOfParcels = numberOfParcels
                });

            if (!response.IsSuccess)
            {
                // As with rejection, an order that is no longer found is reported as accepted.
                if (string.Equals(response.ErrorCode, "order_not_found", StringComparison.InvariantCultureIgnoreCase))
                    return true;

                await _logService.LogAsync(account, SkroutzLogType.Acceptance, SkroutzLogLevel.Error,
                    $"The order {record.Code} was not accepted in Skroutz: {response.Error}",
                    response.FormatDetails(),
                    relatedObjectCode: record.Code);

                throw new NopException($"Acceptance failed: {response.Error}");
            }

            // The timestamp makes later unforced calls return early at the first check.
            record.AcceptedOnUtc = DateTime.UtcNow;
            record.LastError = null;
            await _skroutzOrderService.UpdateAsync(record);

            // Every item keyed above is marked accepted, not only the lines in this response.
            foreach (var orderItem in orderItemByLineItemId.Values)
            {
                orderItem.Decision = "accepted";
                await _skroutzOrderService.UpdateItemAsync(orderItem);
            }

            await _logService.LogAsync(account, SkroutzLogType.Acceptance, SkroutzLogLevel.Information,
                $"The order {record.Code} was accepted in Skroutz ({pickupLocation.Label}, {pickupWindow.Label}{(numberOfParcels.HasValue ? $", {numberOfParcels} parcels" : string.Empty)}).",
                response.FormatDetails(),
                relatedObjectCode: record.Code);

            return true;
        }

        /// <summary>
        /// Logged at info level, because a skipped automatic acceptance is expected rather than an
        /// error.
        /// </summary>
        protected virtual async Task LogAcceptanceSkippedAsync(SkroutzOrder record, SkroutzAccount account, string reason)
        {
            await _logService.LogAsync(account, SkroutzLogType.Acceptance, SkroutzLogLevel.Info,
                $"The order {record.Code} was not accepted automatically: {reason}.",
                relatedObjectCode: record.Code);
        }
    }
}
