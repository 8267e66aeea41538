/*
 * Runs the admin actions on stored Skroutz orders and product rows: re-reading or accepting
 * selected order codes, rejecting pending codes, importing across accounts or by one code,
 * requeueing webhook events, putting failed product batches back for retry and clearing personal
 * data after retention. The order actions check the license and share OrderImportLock, taken with
 * a timeout and released in a finally block, before they touch orders. Outcomes are counted on a
 * SkroutzRunResult. A failure on one record or account is recorded there or logged, and the loop
 * goes on with the rest.
 */
using MelveVo.Plugin.Marketplace.Skroutz.Api;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services;

public partial class SkroutzManager
{
    #region Ad-hoc reread

    /// <summary>
    /// Reads one or more stored order payloads immediately, again.
    /// </summary>
    protected virtual async Task<SkroutzRunResult> ProcessRecordsNowAsync(IList<int> recordIds, bool forceAccept)
    {
        // Shared by RereadOrdersAsync and AcceptOrdersAsync, with forceAccept choosing between a
        // plain re-read and an acceptance attempt. Each processed record ends in exactly one of
        // Succeeded or Failed. Skipped covers every requested id that was not processed, except
        // when the lock times out and the loop never runs.
        var result = new SkroutzRunResult();

        // The license is checked before any record is loaded, so a license error comes back with
        // all counters at zero.
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }

        // With forceAccept, only open codes that have no shop order yet (OrderId 0) qualify, while
        // a re-read keeps every loaded record. At most MaxRowsPerAdminRequest records are kept, in
        // the order GetByIdsAsync returns them.
        var records = (await _skroutzOrderService.GetByIdsAsync(recordIds))
            .Where(record => !forceAccept || record.State == SkroutzDefaults.OrderStates.Open && record.OrderId == 0)
            .Take(SkroutzDefaults.MaxRowsPerAdminRequest)
            .ToList();
        // Example: 5 ids requested under forceAccept, with 1 not found and 1 already linked to an
        // order, leave 3 records and Skipped 2. Records on inactive accounts add to this inside
        // the loop.
        result.Skipped = recordIds.Count - records.Count;

        //give a running import a short window to finish, then fall back to busy
        if (!await OrderImportLock.WaitAsync(SkroutzDefaults.ManualRunWait))
        {
            // When the lock is not free within ManualRunWait, nothing is processed and the result
            // reports busy. Skipped already holds the filtered count.
            result.IsBusy = true;
            return result;
        }

        try
        {
            // Accounts are keyed by Id so each record finds its own account. A record whose
            // account is not active counts as skipped, not failed.
            var accounts = (await GetActiveAccountsAsync()).ToDictionary(account => account.Id);

            foreach (var record in records)
            {
                if (!accounts.TryGetValue(record.AccountId, out var account))
                {
                    result.Skipped++;
                    continue;
                }

                result.Processed++;

                try
                {
                    //a code stuck in the Waiting for acceptance state is retried on acceptance only, a plain re-read would skip it forever
                    if (forceAccept)
                    {
                        record.ImportStatus = SkroutzOrderImportStatus.WaitingForAcceptance;
                        await _skroutzOrderService.UpdateAsync(record);
                    }

                    // forceAccept is passed through, so ProcessOrderAsync performs the acceptance.
                    // This method only reads the outcome afterwards.
                    var processResult = await ProcessOrderAsync(account, record.Code, forceAccept: forceAccept);

                    //acceptance records its outcome on the stored order, reflect a rejection
                    if (processResult.Success && forceAccept)
                    {
                        // The record is read again because ProcessOrderAsync stores its outcome on
                        // the saved row. An open code without AcceptedOnUtc is turned into a
                        // failure carrying the stored LastError, or a default message, even though
                        // the call itself reported success.
                        var updated = await _skroutzOrderService.GetByIdAsync(record.Id);
                        if (updated != null && !updated.AcceptedOnUtc.HasValue && updated.State == SkroutzDefaults.OrderStates.Open)
                            processResult = new OrderProcessResult { Error = updated.LastError ?? "The code was not accepted." };
                    }

                    if (processResult.Success)
                        result.Succeeded++;
                    else
                    {
                        result.Failed++;
                        result.Errors.Add($"{record.Code}: {processResult.Error}");
                    }
                }
                catch (Exception exception)
                {
                    result.Failed++;
                    result.Errors.Add($"{record.Code}: {exception.Message}");

                    // A fresh copy is loaded, so fields that ProcessOrderAsync saved before
                    // throwing are kept and only LastError is overwritten, cut to 4000 characters.
                    var updated = await _skroutzOrderService.GetByIdAsync(record.Id);
                    if (updated != null)
                    {
                        updated.LastError = CommonHelper.EnsureMaximumLength(exception.Message, 4000);
                        await _skroutzOrderService.UpdateAsync(updated);
                    }
                }
            }
        }
        finally
        {
            // Released in finally, so an exception that escapes the loop, for example from
            // GetActiveAccountsAsync, does not leave the lock held.
            OrderImportLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Reads selected orders again.
    /// </summary>
    public virtual async Task<SkroutzRunResult> RereadOrdersAsync(IList<int> recordIds)
    {
        // A plain re-read: every loaded record qualifies, and its import status is not reset
        // before processing.
        return await ProcessRecordsNowAsync(recordIds, false);
    }

    /// <summary>
    /// Accepts selected pending orders on Skroutz.
    /// </summary>
    public virtual async Task<SkroutzRunResult> AcceptOrdersAsync(IList<int> recordIds)
    {
        // Acceptance only touches open codes with no shop order, and resets their status to
        // waiting for acceptance before processing.
        return await ProcessRecordsNowAsync(recordIds, true);
    }

    /// <summary>
    /// Rejects selected pending orders on Skroutz with the given buyer-facing reason.
    /// </summary>
    public virtual async Task<SkroutzRunResult> RejectOrdersAsync(IList<int> recordIds, string reason)
    {
        // Unlike acceptance, the rejection call to Skroutz is made here and the record is updated
        // here. ProcessOrderAsync runs afterwards only to bring the shop in line.
        var result = new SkroutzRunResult();

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }

        // The reason is trimmed first, so a null or whitespace-only reason counts as missing and
        // no record is loaded.
        reason = reason?.Trim();
        if (string.IsNullOrEmpty(reason))
        {
            result.Errors.Add(SkroutzDefaults.RejectReasonRequired);
            return result;
        }

        // Only open codes with no shop order can be rejected. Other ids, and those beyond
        // MaxRowsPerAdminRequest, add to Skipped.
        var records = (await _skroutzOrderService.GetByIdsAsync(recordIds))
            .Where(record => record.State == SkroutzDefaults.OrderStates.Open && record.OrderId == 0)
            .Take(SkroutzDefaults.MaxRowsPerAdminRequest)
            .ToList();
        result.Skipped = recordIds.Count - records.Count;

        if (!await OrderImportLock.WaitAsync(SkroutzDefaults.ManualRunWait))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            var accounts = (await GetActiveAccountsAsync()).ToDictionary(account => account.Id);

            foreach (var record in records)
            {
                if (!accounts.TryGetValue(record.AccountId, out var account))
                {
                    result.Skipped++;
                    continue;
                }

                result.Processed++;

                // The buyer-facing text is sent as RejectionReasonOther. An exception from this
                // call is not caught inside the loop; it propagates after the finally block
                // releases the lock.
                var response = await _skroutzHttpClient.RejectOrderAsync(account, record.Code, new RejectOrderRequest
                {
                    RejectionReasonOther = reason
                });

                // A refused rejection is counted and logged with the response details, and the
                // record is not changed.
                if (!response.IsSuccess)
                {
                    result.Failed++;
                    result.Errors.Add($"{record.Code}: {response.Error}");
                    await _logService.LogAsync(account, SkroutzLogType.Acceptance, SkroutzLogLevel.Error,
                        $"The code {record.Code} could not be rejected on Skroutz. {response.Error}", response.FormatDetails(), code: record.Code);
                    continue;
                }

                // The record is marked Skipped, with the reason kept in LastError, before the
                // follow-up processing runs.
                record.ImportStatus = SkroutzOrderImportStatus.Skipped;
                record.LastError = CommonHelper.EnsureMaximumLength($"Rejected on Skroutz. Reason: {reason}", 4000);
                await _skroutzOrderService.UpdateAsync(record);

                result.Succeeded++;
                await _logService.LogAsync(account, SkroutzLogType.Acceptance, SkroutzLogLevel.Success,
                    $"The code {record.Code} has been rejected on Skroutz. Reason: {reason}", response.FormatDetails(), code: record.Code);

                //process the rejected code once more, a failure here does not undo the rejection
                try
                {
                    // ProcessOrderAsync is called without forceAccept, and its result is ignored.
                    // Either way the code already counts as succeeded.
                    await ProcessOrderAsync(account, record.Code);
                }
                catch (Exception exception)
                {
                    await _logService.LogAsync(account, SkroutzLogType.OrderImport, SkroutzLogLevel.Warning,
                        $"The code {record.Code} was rejected on Skroutz but the shop was not updated. {exception.Message}", exception.ToString(), code: record.Code);
                }
            }
        }
        finally
        {
            OrderImportLock.Release();
        }

        return result;
    }

    #endregion

    #region Product export

    /// <summary>
    /// Converts a price to whole cents, rounding halves away from zero. Example: 12.345 becomes
    /// 1234.5 and then 1235, and -0.005 becomes -1 rather than 0.
    /// </summary>
    protected static int ToCents(decimal price)
    {
        return (int)Math.Round(price * 100, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Puts every row of a failed batch back for a later attempt. The attempt counter grows, the
    /// next try is scheduled after GetRetryDelay for the new count, and BatchId and BatchSentOnUtc
    /// are cleared so the rows no longer belong to the failed batch. All rows share one error text
    /// and are saved with a single update call.
    /// </summary>
    protected virtual async Task FailRowsAsync(IList<SkroutzProduct> rows, string error)
    {
        foreach (var row in rows)
        {
            row.Attempts++;
            row.NextAttemptOnUtc = DateTime.UtcNow.Add(GetRetryDelay(row.Attempts));
            row.LastError = CommonHelper.EnsureMaximumLength($"Batch failed. {error}", 4000);
            row.BatchId = null;
            row.BatchSentOnUtc = null;
            //re-run the condition detection on the next attempt, stale optimistic values must not be trusted
            row.LastPrice = null;
            row.LastQuantity = null;
            row.LastEnabled = null;
        }

        await _productRowService.UpdateAsync(rows);
    }

    #endregion

    #region Direct code import

    /// <summary>
    /// Imports the orders of the active accounts that import orders.
    /// </summary>
    public virtual async Task<SkroutzRunResult> ImportOrdersAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new SkroutzRunResult();

        // With waitForRun false the lock is tried with TimeSpan.Zero, so an overlapping call
        // returns busy at once. With waitForRun true it waits up to ManualRunWait.
        if (!await OrderImportLock.WaitAsync(waitForRun ? SkroutzDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            // The license is checked after the lock is taken. The early return still passes
            // through finally, which releases the lock.
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            var settings = await LoadSettingsAsync();
            // Only active accounts with ImportOrders set are read, narrowed to accountId when one
            // is given.
            var accounts = await GetActiveAccountsAsync(accountId, account => account.ImportOrders);

            foreach (var account in accounts)
            {
                try
                {
                    // For each account, webhook events are handled before reconciliation. An
                    // exception in either step is recorded against the account name and logged,
                    // and the loop moves on to the next account.
                    await ProcessAccountEventsAsync(account, settings, result);
                    await ReconcileAccountOrdersAsync(account, settings, result);
                }
                catch (Exception exception)
                {
                    result.Errors.Add($"{account.Name}: {exception.Message}");
                    await _logService.LogAsync(account, SkroutzLogType.OrderImport, SkroutzLogLevel.Error,
                        $"Orders of the account {account.Name} could not be imported. {exception.Message}", exception.ToString());
                }
            }
        }
        finally
        {
            OrderImportLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Imports one order code of the given account. Returns null on success, otherwise the error.
    /// </summary>
    public virtual async Task<string> ImportByCodeAsync(int accountId, string code)
    {
        // Input is checked before the lock is taken: empty code, the simulated prefix (matched
        // ignoring case), an active account, then the license. This way an invalid request never
        // waits on a running import.
        code = code?.Trim();
        if (string.IsNullOrEmpty(code))
            return "Enter an order code.";

        if (code.StartsWith(SkroutzDefaults.DemoCodePrefix, StringComparison.InvariantCultureIgnoreCase))
            return "A simulated code cannot be imported.";

        var account = (await GetActiveAccountsAsync(accountId)).FirstOrDefault();
        if (account == null)
            return "The account was not found or is not active.";

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
            return licenseError;

        if (!await OrderImportLock.WaitAsync(SkroutzDefaults.ManualRunWait))
            return "An import is already running. Try again later.";

        try
        {
            var processResult = await ProcessOrderAsync(account, code);
            // Null means success. Otherwise the error from ProcessOrderAsync is returned, or the
            // exception message, which is also logged with the code.
            return processResult.Success ? null : processResult.Error;
        }
        catch (Exception exception)
        {
            await _logService.LogAsync(account, SkroutzLogType.OrderImport, SkroutzLogLevel.Error,
                $"The code {code} could not be imported. {exception.Message}", exception.ToString(), code: code);
            return exception.Message;
        }
        finally
        {
            OrderImportLock.Release();
        }
    }

    /// <summary>
    /// Queues each selected webhook event for processing again.
    /// Simulated codes are skipped because they describe no real Skroutz order.
    /// </summary>
    public virtual async Task<int> ReprocessEventsAsync(IList<int> eventIds)
    {
        // Returns how many events were reset. A null Code is not treated as simulated and is
        // requeued. Attempts and NextAttemptOnUtc are cleared along with the status, so the event
        // starts its retries afresh.
        var count = 0;

        foreach (var @event in await _webhookService.GetByIdsAsync(eventIds))
        {
            if (@event.Code?.StartsWith(SkroutzDefaults.DemoCodePrefix, StringComparison.InvariantCultureIgnoreCase) == true)
                continue;

            @event.Status = SkroutzWebhookEventStatus.Pending;
            @event.Attempts = 0;
            @event.NextAttemptOnUtc = null;
            @event.LastError = null;

            await _webhookService.UpdateAsync(@event);
            count++;
        }

        return count;
    }
    #endregion

    #region Data hygiene

    /// <summary>
    /// Removes personal data from orders that are past the retention period.
    /// Order statistics, processing states and outcomes stay, stored payloads are cleared.
    /// </summary>
    public virtual async Task DeletePersonalDataAsync()
    {
        // A retention of zero or fewer days turns the cleanup off. Example: 30 days gives a cutoff
        // of now minus 30 days, and PiiCleanupBatchSize is passed to the query as the batch size.
        var settings = await LoadSettingsAsync();
        if (settings.PiiRetentionDays <= 0)
            return;

        var records = await _skroutzOrderService.GetOrdersForPiiCleanupAsync(DateTime.UtcNow.AddDays(-settings.PiiRetentionDays), SkroutzDefaults.PiiCleanupBatchSize);
        if (!records.Any())
            return;

        foreach (var record in records)
        {
            // Only the addresses of a linked order are anonymized. A record whose order is not
            // found still has its payloads cleared.
            var order = await _orderService.GetOrderByIdAsync(record.OrderId);
            if (order != null)
            {
                await AnonymizeAddressAsync(order.BillingAddressId);
                await AnonymizeAddressAsync(order.ShippingAddressId);
            }

            // Statistics and states on the record stay. The payload is dropped, the cleanup time
            // is stamped, and the webhook payloads stored for the same account and code are
            // cleared as well.
            record.LastPayload = null;
            record.PiiDeletedOnUtc = DateTime.UtcNow;
            await _skroutzOrderService.UpdateAsync(record);

            await _webhookService.ClearPayloadsAsync(record.AccountId, record.Code);
        }

        // The message reports the number of records handled in this batch.
        await _logService.LogAsync(message: $"Personal data removed from {records.Count} Skroutz orders which are past the {settings.PiiRetentionDays} day retention.");
    }
    #endregion
}
