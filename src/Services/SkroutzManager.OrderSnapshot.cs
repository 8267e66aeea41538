/*
 * Merges one order snapshot from the Skroutz API into the stored order record, its line items and
 * the account's list of known pickup locations. Before anything is overwritten, the method records
 * the earlier state, voucher, tracking codes and time windows in a change set, so callers can
 * compare them with the new values. It creates the record if none exists, copies and length-limits
 * the snapshot fields, derives a shipment mode, and saves the record before its items, because new
 * items refer to the record's Id. Line items are matched by their marketplace line id, and stored
 * items missing from the snapshot are not removed here.
 */
using System.Diagnostics.CodeAnalysis;
using MelveVo.Plugin.Marketplace.Skroutz.Api;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Tax;
using static MelveVo.Plugin.Marketplace.Skroutz.Services.SkroutzManager;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services;

public partial class SkroutzManager
{
    /// <summary>
    /// Returns the saved record together with the values it held before this snapshot was applied.
    /// </summary>
    private async Task<(SkroutzOrder Record, SnapshotChanges Changes)> UpsertOrderFromSnapshotAsync(
        SkroutzAccount account,
        SkroutzOrder? record,
        SkroutzOrderDto order,
        string body)
    {
        // A single timestamp is used, so on a new record CreatedOnUtc and LastCheckedUtc are
        // identical.
        var now = DateTime.UtcNow;
        // For a new order IsNew is true and every Previous value is null.
        var changes = new SnapshotChanges
        {
            IsNew = record == null,
            PreviousState = record?.State,
            PreviousVoucher = record?.CourierVoucherUrl,
            PreviousTrackingCodes = record?.TrackingCodes,
            PreviousPickupFromUtc = record?.PickupWindowFromUtc,
            PreviousPickupToUtc = record?.PickupWindowToUtc,
            PreviousDispatchUntilUtc = record?.DispatchUntilUtc
        };

        // These defaults apply only on creation, and Code is set only here, trimmed and cut to 50
        // characters, never changed on later refreshes.
        record ??= new SkroutzOrder
        {
            AccountId = account.Id,
            Code = CommonHelper.EnsureMaximumLength(order.Code.Trim(), 50),
            ImportStatus = SkroutzOrderImportStatus.WaitingForAcceptance,
            ShipmentStatus = SkroutzShipmentStatus.NotRequired,
            InvoiceStatus = SkroutzInvoiceStatus.NotRequired,
            CreatedOnUtc = now
        };
        var lineItems = order.LineItems ?? new List<LineItemDto>();
        // Blank codes are dropped and the rest trimmed, so [" A1 ", "", "B2"] becomes "A1, B2",
        // while a null list gives an empty string.
        var trackingCodes = string.Join(", ", order.CourierTrackingCodes?.Where(code => !string.IsNullOrWhiteSpace(code)).Select(code => code.Trim()) ?? []);
        record.StoreId = account.StoreId;
        // The state is trimmed and lowercased, so " Accepted " is stored as "accepted".
        record.State = CommonHelper.EnsureMaximumLength(order.State?.Trim().ToLowerInvariant(), 30);
        // The snapshot's nullable flags count as false unless they are explicitly true.
        record.Express = order.Express == true;
        record.StorePickup = order.StorePickup == true;
        record.FulfilledBySkroutz = order.FulfilledBySkroutz == true;
        record.InvoiceRequested = order.Invoice == true;
        record.InvoiceDocument = CommonHelper.EnsureMaximumLength(order.InvoiceDocument, 20);
        record.PaymentMethod = CommonHelper.EnsureMaximumLength(order.PaymentMethod, 30);
        record.PaidByUser = order.PaidByUser == true;
        record.Courier = CommonHelper.EnsureMaximumLength(order.Courier, 100);
        record.CourierVoucherUrl = CommonHelper.EnsureMaximumLength(order.CourierVoucher, 1000);
        record.TrackingCodes = CommonHelper.EnsureMaximumLength(trackingCodes, 400);
        record.PickupWindowFromUtc = ParseDate(order.PickupWindow?.From);
        record.PickupWindowToUtc = ParseDate(order.PickupWindow?.To);
        record.PickupAddress = CommonHelper.EnsureMaximumLength(order.PickupAddress, 400);
        record.NumberOfParcels = order.NumberOfParcels ?? 0;
        record.SetAsReadyRequired = order.SetAsReadyRequired == true;
        record.IsReadyForDispatch = order.IsReadyForDispatch == true;
        record.OrderPlacedUtc = ParseDate(order.CreatedAt);
        record.ExpiresAtUtc = ParseDate(order.ExpiresAt);
        record.DispatchUntilUtc = ParseDate(order.DispatchUntil);
        // An order-level commission wins; otherwise line commissions are summed with missing ones
        // as 0, so lines of 1.20 and null give 1.20.
        record.Commission = order.Commission ?? lineItems.Sum(line => line.Commission ?? 0);
        record.Fees = order.Fees == null
            ? null
            : CommonHelper.EnsureMaximumLength(Newtonsoft.Json.JsonConvert.SerializeObject(order.Fees, SkroutzHttpClient.SerializerSettings), 400);
        record.ShippingCost = order.ShippingCost;
        // The raw body is kept only while personal data has not been deleted; after deletion each
        // refresh clears it.
        record.LastPayload = record.PiiDeletedOnUtc == null ? body : null;
        record.LastCheckedUtc = now;
        // The first matching case wins: a Skroutz-fulfilled or store-pickup order keeps that mode
        // even with a courier set, and any shipping cost means station pickup before the courier
        // name is compared, trimmed and case-insensitively.
        record.ShipmentMode = record.FulfilledBySkroutz
            ? SkroutzShipmentMode.SkroutzFulfillment
            : record.StorePickup
                ? SkroutzShipmentMode.StorePickup
                : order.ShippingCost != null
                    ? SkroutzShipmentMode.StationPickup
                    : string.Equals(order.Courier?.Trim(), SkroutzDefaults.SkroutzLastMileCourier, StringComparison.InvariantCultureIgnoreCase)
                        ? SkroutzShipmentMode.SkroutzLastMile
                    : !string.IsNullOrWhiteSpace(order.CourierVoucher) || !string.IsNullOrWhiteSpace(order.Courier)
                        ? SkroutzShipmentMode.CourierWaybill
                        : SkroutzShipmentMode.Unknown;

        // The record is saved before its items so that new items can reference record.Id.
        if (changes.IsNew)
            await _skroutzOrderService.InsertAsync(record);
        else
            await _skroutzOrderService.UpdateAsync(record);

        var existingItems = await _skroutzOrderService.GetItemsAsync(record.Id);
        // If several stored items share a line id, only the first is matched and updated.
        var existingByUid = existingItems.Where(item => !string.IsNullOrEmpty(item.LineItemId))
            .GroupBy(item => item.LineItemId).ToDictionary(group => group.Key, group => group.First());
        // Lines without an id are skipped, and ids are trimmed before lookup.
        foreach (var line in lineItems.Where(line => !string.IsNullOrWhiteSpace(line.Id)))
        {
            if (!existingByUid.TryGetValue(line.Id!.Trim(), out var item))
                item = new SkroutzOrderItem { SkroutzOrderId = record.Id, LineItemId = CommonHelper.EnsureMaximumLength(line.Id!.Trim(), 50) };
            item.ShopUid = CommonHelper.EnsureMaximumLength(line.ShopUid?.Trim(), 200);
            // The line-level variation uid takes precedence, with the size's value as fallback.
            item.ShopVariationUid = CommonHelper.EnsureMaximumLength((line.ShopVariationUid ?? line.Size?.ShopVariationUid)?.Trim(), 200);
            item.ProductName = CommonHelper.EnsureMaximumLength(line.ProductName, 400);
            // EAN and MPN use the opposite precedence: the size's value comes first, then the
            // line's.
            item.Ean = CommonHelper.EnsureMaximumLength(line.Size?.Ean ?? line.Ean, 20);
            item.Mpn = CommonHelper.EnsureMaximumLength(line.Size?.Mpn ?? line.Mpn, 80);
            item.Quantity = line.Quantity;
            item.UnitPrice = line.UnitPrice;
            item.TotalPrice = line.TotalPrice;
            // A missing flag is read as VAT-inclusive, and only an explicit false clears it.
            item.PriceIncludesVat = line.PriceIncludesVat != false;
            item.Commission = line.Commission ?? 0;
            item.SizeLabel = CommonHelper.EnsureMaximumLength(line.Size?.Label, 50);
            item.SizeValue = CommonHelper.EnsureMaximumLength(line.Size?.Value, 100);
            item.ExtraInfo = CommonHelper.EnsureMaximumLength(line.ExtraInfo, 1000);
            // An Id of 0 marks an item that has not been stored yet.
            if (item.Id == 0)
                await _skroutzOrderService.InsertItemAsync(item);
            else
                await _skroutzOrderService.UpdateItemAsync(item);
        }

        var knownPickupLocations = order.AcceptOptions?.PickupLocation?
            .Where(location => !string.IsNullOrWhiteSpace(location.Id)).ToList();
        // The stored list is left alone when the snapshot offers no pickup locations with ids.
        if (knownPickupLocations?.Any() == true)
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(knownPickupLocations
                .Select(location => new { id = location.Id, label = location.Label }));
            // Comparing the serialized JSON skips the write when nothing changed, and the
            // in-memory account is updated along with the stored state.
            if (!string.Equals(account.KnownPickupLocations, json, StringComparison.InvariantCulture))
            {
                account.KnownPickupLocations = json;
                await _accountService.UpdateStateAsync(account.Id, current => current.KnownPickupLocations = json);
            }
        }

        return (record, changes);
    }
}
