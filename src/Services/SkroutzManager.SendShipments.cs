/*
 * Sends shipment details and invoice PDFs of marketplace orders, re-queues failed sends, checks
 * caller IP addresses against allowed ranges and anonymizes order addresses. QueueShipmentAsync
 * marks a record Pending once its shop shipment is shipped. SendShipmentsAsync then sends due
 * shipments and due invoices for each account while it holds SendShipmentsLock.
 * SendShipmentsNowAsync sends chosen records at once, holding the same lock. The record's status,
 * attempt count and next attempt time are shared by these paths and by the Fail helpers that set
 * the retry schedule. The static semaphores are shared by every instance in the process, so only
 * one run of each kind happens at a time.
 */
using MelveVo.Plugin.Marketplace.Skroutz.Api;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;
using System.Net;
using System.Net.Http.Headers;
using Nop.Core.Domain.Customers;
using Nop.Services.Customers;
using Microsoft.AspNetCore.Http;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services;

public partial class SkroutzManager
{
    #region Fields

    /// <summary>
    /// Each lock allows one holder. Callers take it with WaitAsync and release it in a finally
    /// block, and a zero timeout means "skip if busy".
    /// </summary>
    private static readonly SemaphoreSlim OrderImportLock = new SemaphoreSlim(1, 1);
    private static readonly SemaphoreSlim WebhookLock = new SemaphoreSlim(1, 1);
    private static readonly SemaphoreSlim PriceStockLock = new SemaphoreSlim(1, 1);
    private static readonly SemaphoreSlim SendShipmentsLock = new SemaphoreSlim(1, 1);
    private static readonly SemaphoreSlim FeedLock = new SemaphoreSlim(1, 1);

    #endregion

    #region Methods
    /// <summary>
    /// Returns (true, null) when uploaded, (false, error) when it failed, and (false, null) when no
    /// invoice is needed; callers count the last case as skipped.
    /// </summary>
    protected virtual async Task<(bool Success, string Error)> UploadOrderInvoiceAsync(SkroutzAccount account, SkroutzOrder record)
    {
        // If the order was deleted or cancelled since the shipment was sent,
        // an invoice is no longer expected at the marketplace.
        var order = await _orderService.GetOrderByIdAsync(record.OrderId);
        if (order == null || order.Deleted || order.OrderStatus == OrderStatus.Cancelled)
        {
            // NotRequired is saved, so the record no longer waits for an invoice.
            record.InvoiceStatus = SkroutzInvoiceStatus.NotRequired;
            await _skroutzOrderService.UpdateAsync(record);

            return (false, null);
        }

        // The PDF is generated with store and language information taken from the order.
        var language = await _languageService.GetLanguageByIdAsync(order.CustomerLanguageId);
        var store = await _storeService.GetStoreByIdAsync(order.StoreId);

        using var stream = new MemoryStream();
        await _pdfService.PrintOrderToPdfAsync(stream, order, language, store);

        var pdf = stream.ToArray();
        // An oversized PDF is abandoned rather than scheduled for retry. Integer division rounds
        // the size down; for example, 3,500,000 bytes is reported as 3417 KB.
        if (pdf.Length > SkroutzDefaults.MaxInvoiceBytes)
        {
            var errorTooBig = $"Invoice is {pdf.Length / 1024} KB which exceeds the marketplace limit ({SkroutzDefaults.MaxInvoiceBytes / (1024 * 1024)} MB)";

            await FailInvoiceAsync(record, errorTooBig, abandon: true);
            return (false, errorTooBig);
        }

        // The file name uses the custom order number, or the order id in invariant digits when
        // that number is blank.
        var fileName = $"{SkroutzDefaults.InvoiceFileNamePrefix}{(string.IsNullOrWhiteSpace(order.CustomOrderNumber) ? order.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) : order.CustomOrderNumber)}.pdf";
        var response = await _skroutzHttpClient.UploadInvoiceAsync(account, record.Code, pdf, fileName);
        if (!response.IsSuccess)
        {
            // A 422 saying the invoice is not yet accepted is treated as a wait: attempts grow,
            // the next try is pushed back by GetRetryDelay, and nothing is logged.
            if (response.StatusCode == 422
                && (response.Error?.Contains(SkroutzDefaults.InvoiceNotYetAvailableError, StringComparison.InvariantCultureIgnoreCase) ?? false))
            {
                record.InvoiceAttempts++;
                record.InvoiceStatus = SkroutzInvoiceStatus.Failed;
                record.NextInvoiceAttemptOnUtc = DateTime.UtcNow.Add(GetRetryDelay(record.InvoiceAttempts));
                // The stored error is cut to 4000 characters.
                record.LastError = CommonHelper.EnsureMaximumLength($"{SkroutzDefaults.InvoiceNotYetAvailableError} {response.Error}", 4000);

                await _skroutzOrderService.UpdateAsync(record);
                return (false, response.Error);
            }

            // Any other failure is logged and passed to FailInvoiceAsync without abandoning, so it
            // can be retried.
            await _logService.LogAsync(account,
                SkroutzLogType.Invoice,
                SkroutzLogLevel.Error,
                $"Invoice of order {order.CustomOrderNumber} failed to upload: {response.Error}",
                response.FormatDetails(),
                order.Id, 0, record.Code);

            await FailInvoiceAsync(record, $"{SkroutzDefaults.InvoiceNotYetAvailableError} {response.Error}", abandon: false);
            return (false, response.Error);
        }

        // A successful upload clears the attempt count and the retry time.
        record.InvoiceStatus = SkroutzInvoiceStatus.Sent;
        record.InvoiceUploadedOnUtc = DateTime.UtcNow;
        record.InvoiceAttempts = 0;
        record.NextInvoiceAttemptOnUtc = null;

        await _skroutzOrderService.UpdateAsync(record);

        await AddOrderNoteAsync(order.Id, $"Skroutz invoice '{fileName}' uploaded");

        await _logService.LogAsync(account,
            SkroutzLogType.Invoice,
            SkroutzLogLevel.Success,
            $"Invoice of order {order.CustomOrderNumber} uploaded",
            response.FormatDetails(),
            order.Id, 0, record.Code);

        return (true, null);
    }
    /// <summary>
    /// Queues the shipment details of an order for delivery to the marketplace once the order is shipped.
    /// </summary>
    /// <param name="shipment">Shipment</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public virtual async Task QueueShipmentAsync(Shipment shipment)
    {
        // Only a shipment with a shipped date triggers queueing, so saving an unshipped shipment
        // does nothing.
        if (shipment?.ShippedDateUtc == null)
            return;

        var record = await _skroutzOrderService.GetByOrderIdAsync(shipment.OrderId);
        if (record == null)
            return;

        // Only orders waiting for shipment or with a failed delivery are queued.
        if (record.ShipmentStatus is not (SkroutzShipmentStatus.WaitingForShipment or SkroutzShipmentStatus.Failed))
            return;

        var account = await _accountService.GetAccountByIdAsync(record.AccountId);
        // With a missing or inactive account, the record stays in its current status.
        if (account == null || !account.Active)
            return;

        // The attempt counter and next attempt time are cleared along with the status, so the
        // earlier backoff does not carry over.
        record.ShipmentStatus = SkroutzShipmentStatus.Pending;
        record.ShipmentAttempts = 0;
        record.NextShipmentAttemptOnUtc = null;

        await _skroutzOrderService.UpdateAsync(record);
    }

    /// <summary>
    /// Sends due invoices and shipment details of all active Skroutz accounts to the marketplace.
    /// Pass an account id to process a single account only.
    /// Pass <paramref name="waitForRun"/> for a manually requested run,
    /// which then waits for any run that already holds the run lock.
    /// </summary>
    /// <param name="accountId">Account id</param>
    /// <param name="waitForRun">Whether to wait while a scheduled run is in progress</param>
    /// <returns>Run result</returns>
    public virtual async Task<SkroutzRunResult> SendShipmentsAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new SkroutzRunResult();

        var timeout = waitForRun ? SkroutzDefaults.ManualRunWait : TimeSpan.Zero;
        if (!await SendShipmentsLock.WaitAsync(timeout))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            var accounts = await GetActiveAccountsAsync(accountId);
            foreach (var account in accounts)
            {
                try
                {
                    // The same time is used for both queries, so both lists are due as of one
                    // moment.
                    var utcNow = DateTime.UtcNow;

                    // Shipments first, so the invoice can follow within the same run.
                    var shipmentRecords = await _skroutzOrderService.GetOrdersForShipmentAsync(account.Id,
                        utcNow,
                        SkroutzDefaults.ShipmentBatchSize);
                    foreach (var record in shipmentRecords)
                    {
                        result.Processed++;
                        try
                        {
                            // An error counts as failed even if done is true; the invoice loop
                            // below checks done first instead.
                            var (done, error) = await TryShipOrderAsync(record, account);
                            if (!string.IsNullOrEmpty(error))
                                result.Failed++;
                            else if (done)
                                result.Succeeded++;
                            else
                                result.Skipped++;
                        }
                        catch (Exception ex)
                        {
                            // An unexpected exception is recorded on the record through
                            // FailShipmentAsync, and the loop goes on with the next record.
                            result.Failed++;
                            await FailShipmentAsync(record, ex.Message);

                            await _logService.LogAsync(account,
                                SkroutzLogType.Shipment,
                                SkroutzLogLevel.Error,
                                $"Internal error while sending the shipment details of {record.Code}: {ex.Message}",
                                ex.ToString(),
                                record.OrderId, 0, record.Code);
                        }
                    }

                    var invoiceRecords = await _skroutzOrderService.GetOrdersForInvoiceAsync(account.Id,
                        utcNow,
                        SkroutzDefaults.InvoiceBatchSize);
                    foreach (var record in invoiceRecords)
                    {
                        result.Processed++;
                        try
                        {
                            var (done, error) = await UploadOrderInvoiceAsync(account, record);
                            if (done)
                                result.Succeeded++;
                            else if (!string.IsNullOrEmpty(error))
                                result.Failed++;
                            else
                                result.Skipped++;
                        }
                        catch (Exception ex)
                        {
                            result.Failed++;
                            await FailInvoiceAsync(record, ex.Message, abandon: false);

                            await _logService.LogAsync(account,
                                SkroutzLogType.Invoice,
                                SkroutzLogLevel.Error,
                                $"Internal error while uploading the invoice of {record.Code}: {ex.Message}",
                                ex.ToString(),
                                record.OrderId, 0, record.Code);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An account-level exception is caught, so the remaining accounts are still
                    // processed.
                    result.Errors.Add($"{account.Name}: {ex.Message}");

                    await _logService.LogAsync(account,
                        SkroutzLogType.Shipment,
                        SkroutzLogLevel.Error,
                        $"Shipment sync failed for the account '{account.Name}': {ex.Message}",
                        ex.ToString());
                }
            }
        }
        finally
        {
            SendShipmentsLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Sends the selected orders to the marketplace immediately,
    /// regardless of the schedule and the retry backoff window.
    /// </summary>
    /// <param name="recordIds">Ids of the Skroutz order records in the admin area</param>
    /// <param name="invoiceOnly">Whether to skip the shipment details and send only the invoice</param>
    /// <returns>Run result</returns>
    public virtual async Task<SkroutzRunResult> SendShipmentsNowAsync(IList<int> recordIds, bool invoiceOnly)
    {
        // The license check and the record query run before the lock is taken, so they also run
        // when the result ends up busy.
        var result = new SkroutzRunResult();

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }

        // Only records linked to a shop order are kept, capped at MaxRowsPerAdminRequest; missing,
        // unlinked and capped ids all count as skipped below.
        var records = (await _skroutzOrderService.GetByIdsAsync(recordIds))
            .Where(record => record.OrderId > 0)
            .Take(SkroutzDefaults.MaxRowsPerAdminRequest)
            .ToList();

        result.Skipped = recordIds.Count - records.Count;

        if (!await SendShipmentsLock.WaitAsync(SkroutzDefaults.ManualRunWait))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            var accounts = (await GetActiveAccountsAsync())
                .ToDictionary(account => account.Id);

            foreach (var record in records)
            {
                // Records of inactive or missing accounts are skipped without an error message.
                if (!accounts.TryGetValue(record.AccountId, out var account))
                {
                    result.Skipped++;
                    continue;
                }

                result.Processed++;
                try
                {
                    var errors = new List<string>();
                    var done = false;

                    // Resetting the attempt count before the call lets a manual send start a fresh
                    // count.
                    if (!invoiceOnly && record.ShipmentStatus != SkroutzShipmentStatus.NotRequired)
                    {
                        record.ShipmentAttempts = 0;
                        var (shipmentDone, error) = await TryShipOrderAsync(record, account);
                        done |= shipmentDone;

                        if (!string.IsNullOrEmpty(error))
                            errors.Add(error);
                    }

                    // The invoice is sent when asked for explicitly or when its status is still
                    // open. Both steps can run for one record; for example, a sent shipment plus a
                    // failed invoice counts as failed, with the errors joined by "; ".
                    if (invoiceOnly || record.InvoiceStatus is SkroutzInvoiceStatus.Pending
                        or SkroutzInvoiceStatus.Failed or SkroutzInvoiceStatus.Abandoned)
                    {
                        record.InvoiceAttempts = 0;
                        var (invoiceDone, error) = await UploadOrderInvoiceAsync(account, record);
                        done |= invoiceDone;

                        if (!string.IsNullOrEmpty(error))
                            errors.Add(error);
                    }

                    if (errors.Any())
                    {
                        result.Failed++;
                        result.Errors.Add($"{record.Code}: {string.Join("; ", errors)}");
                    }
                    else if (done)
                    {
                        result.Succeeded++;
                    }
                    else
                    {
                        result.Skipped++;
                    }
                }
                catch (Exception ex)
                {
                    result.Failed++;
                    result.Errors.Add($"{record.Code}: {ex.Message}");
                }
            }
        }
        finally
        {
            SendShipmentsLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Re-queues failed or abandoned deliveries for another attempt round.
    /// </summary>
    /// <param name="recordIds">Ids of the Skroutz order records in the admin area</param>
    /// <returns>Number of re-queued deliveries</returns>
    public virtual async Task<int> RetryShipmentsAsync(IList<int> recordIds)
    {
        // Shipment and invoice statuses are re-queued independently, but each record is saved once
        // and counted once, even when both parts were reset. This method takes no lock.
        var count = 0;

        var records = await _skroutzOrderService.GetByIdsAsync(recordIds);
        foreach (var record in records)
        {
            var requeued = false;

            if (record.ShipmentStatus is SkroutzShipmentStatus.Failed or SkroutzShipmentStatus.Abandoned)
            {
                record.ShipmentStatus = SkroutzShipmentStatus.Pending;
                record.ShipmentAttempts = 0;
                record.NextShipmentAttemptOnUtc = null;
                requeued = true;
            }

            if (record.InvoiceStatus is SkroutzInvoiceStatus.Failed or SkroutzInvoiceStatus.Abandoned)
            {
                record.InvoiceStatus = SkroutzInvoiceStatus.Pending;
                record.InvoiceAttempts = 0;
                record.NextInvoiceAttemptOnUtc = null;
                requeued = true;
            }

            if (requeued)
            {
                await _skroutzOrderService.UpdateAsync(record);
                count++;
            }
        }

        return count;
    }

    #region IP ranges

    /// <summary>
    /// Parses text with one IP address or range (<token>1.2.3.4/24</token>) per line.
    /// </summary>
    /// <param name="ranges">IP addresses and ranges, one per line</param>
    /// <param name="invalidLines">Lines that could not be parsed</param>
    /// <returns>Parsed ranges</returns>
    public static IList<IPNetwork> ParseIpRanges(string ranges, out IList<string> invalidLines)
    {
        var networks = new List<IPNetwork>();
        invalidLines = new List<string>();

        var lines = (ranges ?? string.Empty).Split(
            SkroutzDefaults.LineSeparators,
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var line in lines)
        {
            if (IPNetwork.TryParse(line, out var network))
            {
                networks.Add(network);
                continue;
            }

            if (IPAddress.TryParse(line, out var address))
            {
                networks.Add(new IPNetwork(address, address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? 128 : 32));
                continue;
            }

            invalidLines.Add(line);
        }

        return networks;
    }

    /// <summary>
    /// Checks whether the given IP address is within the allowed ranges.
    /// </summary>
    /// <param name="ipAddress">IP address</param>
    /// <param name="ranges">Allowed IP addresses and ranges, one per line</param>
    /// <returns>Whether the IP address is allowed</returns>
    public static bool IsIpAllowed(string ipAddress, string ranges)
    {
        // A null or unparseable address is rejected, and empty or entirely invalid ranges allow
        // nothing.
        if (!IPAddress.TryParse(ipAddress?.Trim(), out var address))
            return false;

        // The middleware maps IPv4 addresses to IPv6 on IPv6 enabled hosts.
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();

        // The ranges are parsed again on every call, and invalid lines are ignored.
        var networks = ParseIpRanges(ranges, out _);

        return networks.Any(network => network.Contains(address));
    }
    #endregion

    #region Privacy

    /// <summary>
    /// Replaces the delivery name, address and phone of an anonymized nopCommerce order
    /// with the standard anonymization text.
    /// </summary>
    /// <param name="addressId">Null in nopCommerce order database for pickup point orders</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    private async Task AnonymizeAddressAsync(int? addressId)
    {
        // A null or non-positive id skips the lookup, because a lifted comparison with null is
        // false.
        var address = addressId > 0
            ? await _addressService.GetAddressByIdAsync(addressId.Value)
            : null;

        if (address == null)
            return;

        // The names and first address line are overwritten with the removal text, and the optional
        // fields are cleared; fields not set here keep their values.
        address.FirstName = SkroutzDefaults.PiiRemovedText;
        address.LastName = SkroutzDefaults.PiiRemovedText;
        address.Address1 = SkroutzDefaults.PiiRemovedText;
        address.Address2 = null;
        address.Company = null;
        address.PhoneNumber = null;
        address.FaxNumber = null;

        await _addressService.UpdateAddressAsync(address);
    }

    #endregion


    #endregion

    #region Nested classes

    /// <summary>
    /// Holds the values a record had before the latest snapshot was applied, with IsNew set for a
    /// record created by it. ProcessOrderAsync uses these values to detect state changes and pickup
    /// or dispatch window changes.
    /// </summary>
    protected class SnapshotChanges
    {
        public bool IsNew { get; set; }
        public string PreviousState { get; set; }
        public string PreviousVoucher { get; set; }
        public string PreviousTrackingCodes { get; set; }
        public DateTime? PreviousPickupFromUtc { get; set; }
        public DateTime? PreviousPickupToUtc { get; set; }
        public DateTime? PreviousDispatchUntilUtc { get; set; }

    }

    /// <summary>
    /// NotFound with an Error marks an empty code, a missing order or an order of another account;
    /// an Error alone marks a failed fetch; Success covers both processed and skipped orders.
    /// </summary>
    public class OrderProcessResult
    {
        public bool Success { get; set; }
        public bool NotFound { get; set; }
        public string Error { get; set; }
    }
    #endregion
}
