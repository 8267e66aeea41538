/*
 * Pushes price, quantity and enabled changes of product rows to the marketplace product API in
 * batches and resolves courier codes for shop orders. SendChangedAsync builds at most one batch
 * per call from the feed builder's stock data and sends only rows whose values changed, unless
 * forced. On success it stamps each row with the batch id and the values sent. The scheduled
 * SyncPriceStockAsync and the manual SendPriceStockNowAsync both hold the shared PriceStockLock
 * while sending, so the two cannot send batches at the same time. The scheduled path also polls
 * the batches sent earlier before it sends new ones.
 */
using System.Globalization;
using MelveVo.Plugin.Marketplace.Skroutz.Api;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Messages;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services;

/// <summary>
/// Coordinates product API synchronization and batch polling.
/// </summary>
public partial class SkroutzManager
{
    /// <summary>
    /// When rows is null, pages through the rows due for sync using an id cursor until maxCount
    /// updates are collected; when rows is given, it looks only at those rows, in one pass. Either
    /// way it sends no more than one batch.
    /// </summary>
    protected virtual async Task SendChangedAsync(SkroutzAccount account, IList<SkroutzProduct> rows, int maxCount, bool force, SkroutzRunResult result)
    {
        var settings = await LoadSettingsAsync();
        var context = await _feedBuilder.PrepareContextAsync(account);
        var updates = new List<(SkroutzProduct Row, ProductUpdate Update, decimal Price, int Quantity, bool Enabled)>();
        // The requested count is kept between 1 and the batch limit; for example, 0 becomes 1.
        maxCount = Math.Clamp(maxCount, 1, SkroutzDefaults.MaxProductsPerBatch);
        var afterId = 0;
        while (updates.Count < maxCount)
        {
            // The cursor limits the page only when rows is null; a given list is used as it is and
            // the loop stops after it at the end of the pass.
            var pageRows = rows ?? await _productRowService.GetRowsToSyncAsync(account.Id, DateTime.UtcNow, Math.Max(1, settings.MaxAttempts), afterId, SkroutzDefaults.FeedPageSize);
            if (!pageRows.Any())
                break;

            // The next page starts after the highest id seen, which assumes the service returns
            // rows with ids above afterId.
            afterId = pageRows.Max(row => row.Id);
            // Products are loaded in one call per page; a row whose product is missing passes null
            // to GetStockAsync.
            var products = (await _productService.GetProductsByIdsAsync(pageRows.Select(row => row.ProductId).Distinct().ToArray()))
                .ToDictionary(product => product.Id);
            foreach (var row in pageRows)
            {
                if (updates.Count >= maxCount)
                    break;

                try
                {
                    List<VariationUpdate> variations = null;
                    var stock = (await _feedBuilder.GetStockAsync(context, products.GetValueOrDefault(row.ProductId), row)).Product;
                    decimal price;
                    int quantity;
                    bool enabled;
                    if (stock == null)
                    {
                        // Without stock data, a row that was never sent is skipped; a row that was
                        // sent before is sent again with its last price, quantity 0 and disabled,
                        // so the marketplace stops offering it.
                        if (row.LastPrice == null)
                            continue;

                        price = row.LastPrice.Value;
                        quantity = 0;
                        enabled = false;
                    }
                    else
                    {
                        price = stock.PriceWithVat;
                        quantity = stock.Quantity;
                        // Out-of-stock items stay enabled only when the account includes them;
                        // variations follow the same rule, and their own prices are sent in cents.
                        enabled = quantity > 0 || account.IncludeOutOfStock;
                        if (stock.Variations.Any())
                        {
                            variations = stock.Variations.Select(variation => new VariationUpdate
                            {
                                VariationId = variation.VariationId,
                                Quantity = variation.Quantity,
                                Enabled = variation.Quantity > 0 || account.IncludeOutOfStock,
                                Price = ToCents(variation.PriceWithVat)
                            }).ToList();
                        }
                    }

                    // Only the top-level price, quantity and enabled flag are compared; for
                    // example, a last sent 10.00/3/true matched by new values 10.00/3/true is
                    // skipped unless force is set.
                    if (!force && row.LastPrice == price && row.LastQuantity == quantity && row.LastEnabled == enabled)
                        continue;

                    updates.Add((row, new ProductUpdate
                    {
                        ProductId = row.UniqueId,
                        Quantity = quantity,
                        Enabled = enabled,
                        Price = ToCents(price),
                        Variations = variations
                    }, price, quantity, enabled));
                }
                catch (Exception exception)
                {
                    // A failure on one row is counted and logged, and the remaining rows are still
                    // processed.
                    result.Failed++;
                    await _logService.LogAsync(account, SkroutzLogType.PriceStock, SkroutzLogLevel.Error, $"Product {row.UniqueId} failed: {exception.Message}", exception.ToString(), relatedProductId: row.ProductId, relatedUniqueId: row.UniqueId);
                }
            }

            if (rows != null)
                break;
        }

        // With nothing changed, no request is sent and the result counters are not changed.
        if (!updates.Any())
            return;

        // Processed is counted before sending; the outcome below moves the same count into
        // Succeeded, Skipped or Failed.
        result.Processed += updates.Count;
        var response = await _skroutzHttpClient.SendProductBatchAsync(account, new ProductBatchRequest
        {
            Data = updates.Select(item => item.Update).ToList()
        });
        var batchId = response.Data?.Id;
        // Success needs a non-empty batch id. The last sent values are stored only here, so after
        // a failed send the rows still differ from their stored values and can be sent again.
        if (response.IsSuccess && !string.IsNullOrEmpty(batchId))
        {
            var sentOnUtc = DateTime.UtcNow;
            foreach (var (row, _, price, quantity, enabled) in updates)
            {
                // The batch id is cut to 50 characters before it is stored on the row.
                row.BatchId = CommonHelper.EnsureMaximumLength(batchId, 50);
                row.BatchSentOnUtc = sentOnUtc;
                row.LastPrice = price;
                row.LastQuantity = quantity;
                row.LastEnabled = enabled;
            }

            await _productRowService.UpdateAsync(updates.Select(item => item.Row).ToList());
            result.Succeeded += updates.Count;
            await _logService.LogAsync(account, SkroutzLogType.PriceStock, SkroutzLogLevel.Success, string.Format(CultureInfo.InvariantCulture, "Batched {0} product updates in batch {1}.", updates.Count, batchId), response.FormatDetails(), relatedBatchId: batchId);
            return;
        }

        // An empty-batch error moves the updates from Processed to Skipped and leaves the rows
        // unchanged.
        if (string.Equals(response.ErrorCode, "product_batch_empty", StringComparison.InvariantCultureIgnoreCase))
        {
            result.Processed -= updates.Count;
            result.Skipped += updates.Count;
            await _logService.LogAsync(account, SkroutzLogType.PriceStock, SkroutzLogLevel.Warning, $"A product batch returned an empty file. {response.Error}", response.FormatDetails(), relatedBatchId: null);
            return;
        }

        result.Failed += updates.Count;
        result.Errors.Add($"{account.Name}: {response.Error}");
        // Only 400 and 422 responses mark the rows as failed; other errors leave the rows as they
        // are.
        if (response.StatusCode is 400 or 422)
            await FailRowsAsync(updates.Select(item => item.Row).ToList(), response.Error);

        await _logService.LogAsync(account, SkroutzLogType.PriceStock, SkroutzLogLevel.Error, $"Product batch failed: {response.Error}", response.FormatDetails(), relatedBatchId: null);
    }

    /// <summary>
    /// Polls batch results and re-sends changed rows for all product API accounts.
    /// </summary>
    public virtual async Task<SkroutzRunResult> SyncPriceStockAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new SkroutzRunResult();
        // A zero timeout makes a scheduled run give up at once and report busy when another run
        // holds the lock; a manual wait uses ManualRunWait.
        if (!await PriceStockLock.WaitAsync(waitForRun ? SkroutzDefaults.ManualRunWait : TimeSpan.Zero))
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

            var settings = await LoadSettingsAsync();
            // Only accounts with the product API switched on and a non-blank token are processed.
            foreach (var account in await GetActiveAccountsAsync(accountId, account =>
                account.UseProductsApi && !string.IsNullOrWhiteSpace(account.ProductsApiToken)))
            {
                try
                {
                    // Sent batches are polled before new changes are sent. An exception is caught
                    // per account, so the other accounts still run.
                    await CheckSentBatchesAsync(account);
                    await SendChangedAsync(account, null, Math.Max(1, settings.PriceStockPerRun), false, result);
                }
                catch (Exception exception)
                {
                    result.Errors.Add($"{account.Name}: {exception.Message}");
                    await _logService.LogAsync(account, SkroutzLogType.PriceStock, SkroutzLogLevel.Error, $"Price/stock sync failed for {account.Name}: {exception.Message}", exception.ToString());
                }
            }
        }
        finally
        {
            // Release runs only after the lock was taken, because the busy check returns before
            // the try block.
            PriceStockLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Sends specific rows immediately.
    /// </summary>
    public virtual async Task<SkroutzRunResult> SendPriceStockNowAsync(IList<int> rowIds)
    {
        var result = new SkroutzRunResult();
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }

        var rows = await _productRowService.GetByIdsAsync(rowIds);
        // Only included rows without a pending batch id are eligible, capped at one batch size.
        var eligible = rows.Where(row => row.Status == SkroutzProductStatus.Included && string.IsNullOrEmpty(row.BatchId)).Take(SkroutzDefaults.MaxProductsPerBatch).ToList();
        // Ids that were not found, not eligible or over the cap count as skipped; for example, 10
        // ids with 7 eligible rows gives 3.
        result.Skipped = rowIds.Count - eligible.Count;
        // The lock is taken only after the eligibility query, so a busy result still carries the
        // Skipped count.
        if (!await PriceStockLock.WaitAsync(SkroutzDefaults.ManualRunWait))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            var accounts = (await GetActiveAccountsAsync()).ToDictionary(account => account.Id);
            foreach (var group in eligible.GroupBy(row => row.AccountId))
            {
                // A missing or inactive account leaves account null here, so the message falls
                // back to the account id.
                if (!accounts.TryGetValue(group.Key, out var account) || !account.UseProductsApi || string.IsNullOrWhiteSpace(account.ProductsApiToken))
                {
                    result.Skipped += group.Count();
                    result.Errors.Add($"{account?.Name ?? $"#{group.Key}"}: product API is not configured.");
                    continue;
                }

                // All rows of the group are sent in one forced batch, so unchanged values are sent
                // too; a group larger than the batch limit is cut by the clamp in
                // SendChangedAsync.
                await SendChangedAsync(account, group.ToList(), group.Count(), true, result);
            }
        }
        finally
        {
            PriceStockLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Re-queues failed batched rows and validation failures for one account.
    /// </summary>
    public virtual async Task<int> RetryFailedBatchesAsync(int accountId) =>
        await _productRowService.RetryFailedBatchesAsync(accountId);

    /// <summary>
    /// Resolves the valid snake_case Skroutz courier code for an order.
    /// </summary>
    public static string ResolveCourier(SkroutzAccount account, Order order)
    {
        // CourierMapping holds one Name=Code pair per line. The first pair whose name appears,
        // ignoring case, in the order's shipping computation method system name or its shipping
        // method wins; for example, "Express=courier_x" matches a method named "Express Delivery".
        // With no match, FirstOrDefault returns the default tuple, whose Code is null.
        var mappedCode = (account.CourierMapping ?? string.Empty).Split(SkroutzDefaults.LineSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line =>
            {
                var separator = line.IndexOf('=');
                // The line is split at its first '=', so the code may itself contain '='; a line
                // without '=' or with an empty name yields nulls and is filtered out.
                return separator <= 0 ? (null, null) : (Name: line[..separator].Trim(), Code: line[(separator + 1)..].Trim());
            })
            .Where(line => !string.IsNullOrEmpty(line.Name) && !string.IsNullOrEmpty(line.Code))
            .FirstOrDefault(line => (order.ShippingRateComputationMethodSystemName ?? string.Empty).Contains(line.Name, StringComparison.InvariantCultureIgnoreCase)
                || (order.ShippingMethod ?? string.Empty).Contains(line.Name, StringComparison.InvariantCultureIgnoreCase)).Code;
        if (!string.IsNullOrWhiteSpace(mappedCode))
            return mappedCode.Trim().ToLowerInvariant();

        // The account default is only trimmed, not lower-cased; the built-in default is used when
        // the account has none.
        return !string.IsNullOrWhiteSpace(account.DefaultCourierCode)
            ? account.DefaultCourierCode.Trim()
            : SkroutzDefaults.DefaultCourierCode;
    }
}
