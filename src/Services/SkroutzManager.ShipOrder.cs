/*
 * Pushes a marketplace order's shipment state to Skroutz and records the outcome on the
 * SkroutzOrder row. TryShipOrderAsync loads the nopCommerce order and collects its shipped
 * shipments, then branches on the record's shipment mode. Skroutz last-mile sends a single
 * ready-for-collection notice, merchant courier uploads one tracking code per shipped shipment,
 * and any other mode is marked as not required. Failed API calls go through FailShipmentAsync,
 * which counts attempts and schedules retries; most other paths reset the retry counters before
 * saving. The returned flag reports whether something counts as shipped, and the error carries the
 * API message on failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Newtonsoft.Json;
using MelveVo.Plugin.Marketplace.Skroutz.Api;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services
{
    /// <summary>
    /// Coordinates the synchronization workflows for the Skroutz integration.
    /// </summary>
    public partial class SkroutzManager
    {
        public async Task<(bool IsShipped, string Error)> TryShipOrderAsync(
            SkroutzOrder record,
            SkroutzAccount account)
        {
            var order = await _orderService.GetOrderByIdAsync(record.OrderId);
            // A missing, soft-deleted or cancelled order needs no notification. The record is
            // saved as NotRequired and nothing else changes, including the retry counters.
            if (order == null || order.Deleted || order.OrderStatus == OrderStatus.Cancelled)
            {
                record.ShipmentStatus = SkroutzShipmentStatus.NotRequired;
                await _skroutzOrderService.UpdateAsync(record);
                return (false, null);
            }

            var shipments = await _shipmentService.GetShipmentsByOrderIdAsync(order.Id);
            // Only shipments with a shipped date count. Ordering by Id sends uploads in creation
            // order, so a failure halfway leaves the earlier boxes marked as sent and the later
            // ones untouched.
            var logisticBoxes = shipments
                .Where(shipment => shipment.ShippedDateUtc.HasValue)
                .OrderBy(shipment => shipment.Id)
                .ToList();

            switch (record.ShipmentMode)
            {
                case SkroutzShipmentMode.SkroutzLastMile:
                    // A last-mile order needs a ready notice only when the account sends it and
                    // the record asks for it; either flag off ends as NotRequired.
                    if (!account.SendSetAsReady || !record.SetAsReadyRequired)
                    {
                        record.ShipmentStatus = SkroutzShipmentStatus.NotRequired;
                        break;
                    }

                    // A record already flagged ready, or carrying a send time, is treated as Sent
                    // without calling the API again, so repeated runs do not notify twice.
                    if (record.IsReadyForDispatch || record.ReadySentOnUtc.HasValue)
                    {
                        record.ShipmentStatus = SkroutzShipmentStatus.Sent;
                        break;
                    }

                    // Nothing has shipped locally yet, so the notice waits until a later run finds
                    // a shipment with a shipped date.
                    if (!logisticBoxes.Any())
                    {
                        record.ShipmentStatus = SkroutzShipmentStatus.WaitingForShipment;
                        break;
                    }

                    var readyResponse = await _skroutzHttpClient.SetAsReadyAsync(account, record.Code);
                    if (!readyResponse.IsSuccess)
                    {
                        // A 422 reply is checked against the remote order. If its
                        // IsReadyForDispatch is true, the call counts as done without logging an
                        // error, and ReadySentOnUtc stays unset on this path.
                        if (readyResponse.StatusCode == 422)
                        {
                            var statusResponse = await _skroutzHttpClient.GetOrderAsync(account, record.Code);
                            if (statusResponse.IsSuccess && statusResponse.Data?.Order?.IsReadyForDispatch == true)
                            {
                                record.IsReadyForDispatch = true;
                                record.ShipmentStatus = SkroutzShipmentStatus.Sent;
                                break;
                            }
                        }

                        // Any other failure, or a 422 that the follow-up check does not confirm,
                        // is logged and passed to FailShipmentAsync. That method saves the record
                        // itself, so the method returns straight away.
                        await _logService.LogAsync(
                            account,
                            SkroutzLogType.Shipment,
                            SkroutzLogLevel.Error,
                            $"Skroutz order {record.Code} could not be marked as ready for collection: {readyResponse.Error}",
                            readyResponse.FormatDetails(),
                            order.Id,
                            relatedEntityId: record.Code);

                        await FailShipmentAsync(record, $"Failed to notify Skroutz that order is ready for collection: {readyResponse.Error}");
                        return (false, readyResponse.Error);
                    }

                    // Setting both ReadySentOnUtc and IsReadyForDispatch makes the earlier guard
                    // short-circuit on later runs.
                    record.ReadySentOnUtc = DateTime.UtcNow;
                    record.IsReadyForDispatch = true;
                    record.ShipmentStatus = SkroutzShipmentStatus.Sent;
                    await AddOrderNoteAsync(order.Id, "Skroutz order was successfully marked as ready for collection.");
                    await _logService.LogAsync(
                        account,
                        SkroutzLogType.Shipment,
                        SkroutzLogLevel.Success,
                        $"Skroutz order {record.Code} marked as ready for collection.",
                        readyResponse.FormatDetails(),
                        order.Id,
                        relatedEntityId: record.Code);
                    break;

                case SkroutzShipmentMode.MerchantCourier:
                    // Without tracking uploads enabled on the account, merchant-courier orders are
                    // NotRequired.
                    if (!account.SendTrackingDetails)
                    {
                        record.ShipmentStatus = SkroutzShipmentStatus.NotRequired;
                        break;
                    }

                    var failedBoxes = 0;
                    var sentBoxes = 0;

                    foreach (var logisticBox in logisticBoxes)
                    {
                        // A shipment carrying the tracking-sent attribute was uploaded by an
                        // earlier run and is skipped, so reruns do not resend codes. It counts
                        // neither as sent nor as failed.
                        var alreadySent = await _genericAttributeService.GetAttributeAsync<string>(
                            logisticBox,
                            SkroutzDefaults.ShipmentTrackingSentAttribute);

                        if (!string.IsNullOrEmpty(alreadySent))
                            continue;

                        // A shipped shipment without a tracking number cannot be uploaded. It
                        // counts as failed and is logged as a warning, but it does not go through
                        // FailShipmentAsync, stop the loop or add an attempt.
                        if (string.IsNullOrWhiteSpace(logisticBox.TrackingNumber))
                        {
                            failedBoxes++;
                            await _logService.LogAsync(
                                account,
                                SkroutzLogType.Shipment,
                                SkroutzLogLevel.Warning,
                                $"Logistic box {logisticBox.Id} for order {order.CustomOrderNumber} has no tracking number.",
                                null,
                                order.Id,
                                relatedEntityId: record.Code);
                            continue;
                        }

                        var courier = ResolveCourier(account, order);
                        // Each request carries a single tracking detail holding the trimmed
                        // tracking number.
                        var trackingResponse = await _skroutzHttpClient.SendTrackingDetailsAsync(account, record.Code, new TrackingDetailsRequest
                        {
                            TrackingDetails = new List<TrackingDetail>
                            {
                                new TrackingDetail
                                {
                                    Courier = courier,
                                    TrackingCode = logisticBox.TrackingNumber.Trim()
                                }
                            }
                        });

                        // The first failed upload stops the loop. Boxes sent earlier in this run
                        // keep their sent marker, and the returned flag is true if at least one of
                        // them went out.
                        if (!trackingResponse.IsSuccess)
                        {
                            failedBoxes++;
                            await _logService.LogAsync(
                                account,
                                SkroutzLogType.Shipment,
                                SkroutzLogLevel.Error,
                                $"Tracking number {logisticBox.TrackingNumber} for order {order.CustomOrderNumber} could not be uploaded: {trackingResponse.Error}",
                                trackingResponse.FormatDetails(),
                                order.Id,
                                relatedEntityId: record.Code);
                            await FailShipmentAsync(record, $"Logistic box {logisticBox.Id} tracking upload failed: {trackingResponse.Error}");
                            return (sentBoxes > 0, trackingResponse.Error);
                        }

                        // The round-trip UTC timestamp is the sent marker; any non-empty value
                        // makes the check at the top of the loop skip this shipment from then on.
                        await _genericAttributeService.SaveAttributeAsync(
                            logisticBox,
                            SkroutzDefaults.ShipmentTrackingSentAttribute,
                            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));

                        sentBoxes++;

                        await AddOrderNoteAsync(
                            order.Id,
                            $"Tracking number {logisticBox.TrackingNumber} sent to Skroutz via courier {courier} for logistic box {logisticBox.Id}.");

                        await _logService.LogAsync(
                            account,
                            SkroutzLogType.Shipment,
                            SkroutzLogLevel.Success,
                            $"Tracking number {logisticBox.TrackingNumber} sent to Skroutz via courier {courier} for order {order.CustomOrderNumber}.",
                            trackingResponse.FormatDetails(),
                            order.Id,
                            relatedEntityId: record.Code);
                    }

                    // Sent needs no failures and at least one shipped shipment. Two shipped boxes
                    // already marked by earlier runs give sentBoxes 0, failedBoxes 0 and Sent. No
                    // shipped boxes, or one box lacking a tracking number, gives
                    // WaitingForShipment.
                    record.ShipmentStatus = failedBoxes == 0 && (sentBoxes > 0 || logisticBoxes.Any())
                        ? SkroutzShipmentStatus.Sent
                        : SkroutzShipmentStatus.WaitingForShipment;
                    // Reaching here means no upload call failed, so the retry state and LastError
                    // are cleared, even when a box lacked a tracking number.
                    record.ShipmentAttempts = 0;
                    record.NextShipmentAttemptOnUtc = null;
                    record.LastError = null;

                    await _skroutzOrderService.UpdateAsync(record);

                    // True only when this run uploaded at least one code, not when every box had
                    // been sent earlier.
                    return (sentBoxes > 0, null);

                default:
                    record.ShipmentStatus = SkroutzShipmentStatus.NotRequired;
                    break;
            }

            // This is the shared exit for the last-mile and default branches. Retry scheduling is
            // cleared but LastError is left as it was, and the result is true only for Sent.
            record.ShipmentAttempts = 0;
            record.NextShipmentAttemptOnUtc = null;

            await _skroutzOrderService.UpdateAsync(record);

            return (record.ShipmentStatus == SkroutzShipmentStatus.Sent, null);
        }
    }
}
