using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services;

public partial class SkroutzManager
{
    #region Product eligibility

    /// <summary>
    /// Adds the automatically eligible products to the account product list
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="notes">Operational skip notes to display</param>
    /// <returns>New rows count</returns>
    protected virtual async Task<int> EnqueueAutomaticAsync(SkroutzAccount account, IList<string> notes)
    {
        //go through the account product list in small pages, so a large catalog doesn't all have to fit in memory at once. The cursor is the highest product ID reached, so every product is seen exactly once
        var created = 0;
        var afterId = 0;

        while (true)
        {
            //the next page of eligible products that don't have a feed row yet
            var products = await _productRowService.GetProductsWithoutRowAsync(account, afterId, SkroutzDefaults.FeedPageSize);
            if (!products.Any())
                break;

            //advance the cursor even when a page only contains products that can't enter the feed, so the same page is never read again
            afterId = products.Max(product => product.Id);

            foreach (var product in products)
            {
                try
                {
                    var (row, note) = await CreateRowAsync(account, product);

                    //a note here is the account skip rule - that's a product, not a row, so it is shown as an operational note and is not a run failure
                    if (row is null)
                    {
                        notes.Add(note);
                        continue;
                    }

                    created++;
                }
                catch (Exception exception)
                {
                    notes.Add($"{product.Name} #{product.Id}: {exception.Message}");
                }
            }
        }

        return created;
    }

    #endregion

    #region Feed

    /// <summary>
    /// Applies a product skip reason to a product row, limiting the reason length
    /// </summary>
    /// <param name="row">Feed product row</param>
    /// <param name="reason">Skip reason</param>
    /// <returns>True if the skip reason changed</returns>
    protected static bool ApplySkip(SkroutzProduct row, string reason)
    {
        reason = CommonHelper.EnsureMaximumLength(reason, 4000);

        if (row.Status == SkroutzProductStatus.Skipped && string.Equals(row.LastError, reason, StringComparison.InvariantCulture))
            return false;

        row.Status = SkroutzProductStatus.Skipped;
        row.LastError = reason;

        return true;
    }

    /// <summary>
    /// Replaces an existing file with a newly written one. Skroutz may still be reading the previous file while a run writes the new one, so a failed attempt is retried
    /// </summary>
    /// <param name="sourcePath">Prepared file</param>
    /// <param name="destinationPath">File to replace</param>
    /// <returns>A task that represents the operation</returns>
    protected static async Task ReplaceFileAsync(string sourcePath, string destinationPath)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(sourcePath, destinationPath, true);
                return;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                if (attempt >= SkroutzDefaults.FeedReplaceAttempts)
                    throw;

                await Task.Delay(SkroutzDefaults.FeedReplaceDelay);
            }
        }
    }

    /// <summary>
    /// Records a product that was written to the feed file
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="row">Feed product row</param>
    /// <param name="data">Written product</param>
    /// <param name="writtenOnUtc">The run that wrote the feed file, null if the product is only being evaluated</param>
    protected static void ApplyIncluded(SkroutzAccount account, SkroutzProduct row, SkroutzFeedProduct data, DateTime? writtenOnUtc)
    {
        row.Status = SkroutzProductStatus.Included;
        row.LastError = null;
        row.HasVariations = data.Variations.Any();
        row.VariationCount = data.Variations.Count;

        if (writtenOnUtc is null)
            return;

        row.LastFeedUtc = writtenOnUtc;
        row.LastPrice = data.PriceWithVat;
        row.LastQuantity = data.Quantity;
        row.LastEnabled = data.Quantity > 0 || account.IncludeOutOfStock;
    }

    /// <summary>
    /// Writes the feed files of the accounts, one run at a time
    /// </summary>
    /// <param name="accountId">Account ID, null for all feed accounts</param>
    /// <param name="waitForRun">Wait for a running generation to finish instead of returning at once</param>
    /// <returns>Run result</returns>
    public virtual async Task<SkroutzRunResult> GenerateFeedsAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new SkroutzRunResult();

        if (!await FeedLock.WaitAsync(waitForRun ? SkroutzDefaults.ManualRunWait : TimeSpan.Zero))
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

            foreach (var account in await GetFeedAccountsAsync(accountId))
            {
                result.Processed++;
                try
                {
                    await GenerateFeedAsync(account);
                    result.Succeeded++;
                }
                catch (Exception exception)
                {
                    result.Failed++;
                    result.Errors.Add($"{account.Name}: {exception.Message}");
                    await _logService.LogAsync(account, SkroutzLogType.Feed, SkroutzLogLevel.Error,
                        $"Error while generating the feed of {account.Name}: {exception.Message}", exception.ToString());
                }
            }
        }
        finally
        {
            FeedLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Makes sure both feed files of the account exist, writing them if the generation is not busy
    /// </summary>
    /// <param name="account">Account</param>
    /// <returns>Whether the files are available and whether another run was busy</returns>
    public virtual async Task<(bool ready, bool busy)> EnsureFeedAsync(SkroutzAccount account)
    {
        if (File.Exists(GetFeedFilePath(account.Id, false)) && File.Exists(GetFeedFilePath(account.Id, true)))
            return (true, false);

        if (!await FeedLock.WaitAsync(TimeSpan.Zero))
            return (false, true);

        try
        {
            if (!string.IsNullOrEmpty(await CheckLicenseAsync()))
                return (false, false);

            await GenerateFeedAsync(account);

            return (true, false);
        }
        catch (Exception exception)
        {
            await _logService.LogAsync(account, SkroutzLogType.Feed, SkroutzLogLevel.Error,
                $"Error while preparing the account feed: {exception.Message}", exception.ToString());

            return (false, false);
        }
        finally
        {
            FeedLock.Release();
        }
    }

    #endregion

    #region Product rows

    /// <summary>
    /// Evaluates product rows against the current account rules without writing the feed files
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="rows">Rows to evaluate</param>
    /// <param name="result">Run result to update</param>
    /// <returns>A task that represents the operation</returns>
    protected virtual async Task EvaluateAccountRowsAsync(SkroutzAccount account, IList<SkroutzProduct> rows, SkroutzRunResult result)
    {
        //loaded once for all rows
        var context = await _feedBuilder.PrepareContextAsync(account);

        //load the catalog products in one round trip, instead of one query per row
        var products = (await _productService.GetProductsByIdsAsync(rows.Select(row => row.ProductId).Distinct().ToArray()))
            .ToDictionary(product => product.Id);

        foreach (var row in rows)
        {
            result.Processed++;
            try
            {
                var (data, reason) = await _feedBuilder.BuildAsync(context, products.GetValueOrDefault(row.ProductId), row);

                //null here is the product skip rule, so the row is skipped instead of failing
                if (data is null)
                {
                    ApplySkip(row, reason);
                    result.Skipped++;
                    continue;
                }

                ApplyIncluded(account, row, data, null);
                result.Succeeded++;
            }
            catch (Exception exception)
            {
                ApplySkip(row, $"Error while preparing the feed product: {exception.Message}");
                result.Failed++;
            }
        }

        await _productRowService.UpdateAsync(rows);
    }

    /// <summary>
    /// Adds products to the selected account feed after eligibility checks
    /// </summary>
    /// <param name="accountId">Account ID</param>
    /// <param name="productIds">Product IDs</param>
    /// <returns>Added rows count and operational notes</returns>
    public virtual async Task<(int added, IList<string> errors)> AddProductsAsync(int accountId, IList<int> productIds)
    {
        var errors = new List<string>();
        var account = await _accountService.GetAccountByIdAsync(accountId);
        if (account is null)
            return (0, new List<string> { "Account not found" });

        var rows = new List<SkroutzProduct>();
        foreach (var product in await _productService.GetProductsByIdsAsync(productIds.Distinct().ToArray()))
        {
            var ineligibilityNote = await _feedBuilder.GetIneligibilityReasonAsync(account, product);
            if (!string.IsNullOrEmpty(ineligibilityNote))
            {
                errors.Add($"{product.Name} #{product.Id}: {ineligibilityNote}");
                continue;
            }

            //eligibility rules are evaluated before the unique pair can be created
            var row = await _productRowService.GetRowAsync(account.Id, product.Id);
            if (row is null)
            {
                var (createdRow, note) = await CreateRowAsync(account, product);
                if (createdRow is null)
                {
                    errors.Add(note);
                    continue;
                }

                row = createdRow;
            }
            else if (row.Status == SkroutzProductStatus.Excluded)
                //an explicit add revokes the product skip, but still obeys current account rules
                row.Status = SkroutzProductStatus.Skipped;

            rows.Add(row);
        }

        if (rows.Any())
            await EvaluateAccountRowsAsync(account, rows, new SkroutzRunResult());

        if (errors.Any())
        {
            await _logService.LogAsync(account, SkroutzLogType.Task, SkroutzLogLevel.Warning,
                $"Added to the list with {errors.Count} operational notes", string.Join(Environment.NewLine, errors));
        }

        return (rows.Count, errors);
    }

    /// <summary>
    /// Sets the product exclusion state and re-evaluates the included rows.
    /// The feed remains unchanged until the next feed generation
    /// </summary>
    /// <param name="rowIds">Row IDs</param>
    /// <param name="exclude">Create an explicit product skip</param>
    /// <returns>Run result</returns>
    public virtual async Task<SkroutzRunResult> SetExcludedAsync(IList<int> rowIds, bool exclude)
    {
        var result = new SkroutzRunResult();
        var rows = await _productRowService.GetByIdsAsync(rowIds);

        if (exclude)
        {
            foreach (var row in rows)
            {
                result.Processed++;
                if (row.Status == SkroutzProductStatus.Excluded)
                {
                    result.Skipped++;
                    continue;
                }

                row.Status = SkroutzProductStatus.Excluded;
                result.Succeeded++;
            }

            await _productRowService.UpdateAsync(rows);

            return result;
        }

        var includable = rows.Where(row => row.Status == SkroutzProductStatus.Excluded).ToList();
        result.Skipped = rows.Count - includable.Count;

        foreach (var row in includable)
            row.Status = SkroutzProductStatus.Skipped;

        //no regeneration happens here; the previous available file remains until the next scheduled run
        foreach (var group in includable.GroupBy(row => row.AccountId))
        {
            var account = await _accountService.GetAccountByIdAsync(group.Key);
            if (account is not null)
                await EvaluateAccountRowsAsync(account, group.ToList(), result);
        }

        return result;
    }

    /// <summary>
    /// Re-evaluates the rows without updating feed files
    /// </summary>
    /// <param name="rowIds">Row IDs</param>
    /// <returns>Run result</returns>
    public virtual async Task<SkroutzRunResult> EvaluateRowsAsync(IList<int> rowIds)
    {
        var result = new SkroutzRunResult();
        var rows = (await _productRowService.GetByIdsAsync(rowIds))
            .Where(row => row.Status != SkroutzProductStatus.Excluded)
            .ToList();
        result.Skipped = rowIds.Count - rows.Count;

        //the rows may span several accounts, so each account is evaluated with its own rows
        foreach (var group in rows.GroupBy(row => row.AccountId))
        {
            var account = await _accountService.GetAccountByIdAsync(group.Key);
            if (account is not null)
                await EvaluateAccountRowsAsync(account, group.ToList(), result);
        }

        return result;
    }

    #endregion

    #region Helpers

    protected static string FormatAmount(decimal amount)
    {
        return amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Determines whether the state matches one of the configured final states
    /// </summary>
    /// <param name="state">State</param>
    /// <returns>True for a final state</returns>
    public static bool IsFinalState(string? state)
    {
        return SkroutzDefaults.FinalOrderStates.Contains(state ?? string.Empty, StringComparer.InvariantCultureIgnoreCase);
    }

    #endregion

    #region Queries

    /// <summary>
    /// Determines whether the customer belongs to the configured Skroutz role
    /// </summary>
    /// <param name="customer">Customer</param>
    /// <returns>True if the customer is in the role</returns>
    protected virtual async Task<bool> IsSkroutzCustomerAsync(Nop.Core.Domain.Customers.Customer? customer)
    {
        return await _customerService.IsInCustomerRoleAsync(customer, SkroutzDefaults.CustomerRoleSystemName, false);
    }

    #endregion
}
