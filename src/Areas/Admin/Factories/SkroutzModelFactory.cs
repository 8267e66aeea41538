/*
 * Builds the view models and select lists that the Skroutz admin pages display. Account dropdown
 * items come from SkroutzAccountService, with a fallback selection when the requested account id
 * is not found. Sync run results become a localized message plus a success flag. Order and product
 * records are mapped into models whose UTC timestamps are converted to the current user's time
 * through IDateTimeHelper and whose enum statuses are localized through ILocalizationService. The
 * methods keep no state beyond the three injected services, so they can be called in any order.
 */
using MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using MelveVo.Plugin.Marketplace.Skroutz.Services;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Services.Helpers;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Factories;

/// <summary>
/// Prepares Skroutz admin models and select lists.
/// </summary>
public class SkroutzModelFactory
{
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly SkroutzAccountService _accountService;

    public SkroutzModelFactory(
        IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        SkroutzAccountService accountService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _accountService = accountService;
    }

    /// <summary>
    /// Display label for an account in admin dropdowns: prefers Skroutz shop title, falls back to internal Name.
    /// </summary>
    public static string GetAccountDisplayName(SkroutzAccount account)
    {
        // A null account yields an empty string rather than null, so callers can use the label
        // directly.
        if (account is null)
            return string.Empty;

        // The shop title is appended only when, after trimming, it differs from Name ignoring
        // case. For example, Name "Main" with ShopName " main " gives "Main", while ShopName
        // "Athens Store" gives "Main (Athens Store)". The returned Name itself is untrimmed and
        // may be null.
        if (!string.IsNullOrWhiteSpace(account.ShopName))
        {
            string shop = account.ShopName.Trim();
            string internalName = account.Name?.Trim();
            if (!string.Equals(shop, internalName, StringComparison.InvariantCultureIgnoreCase))
                return $"{account.Name} ({shop})";
        }

        return account.Name;
    }

    /// <summary>
    /// Adds one item per account, inactive ones included, to the caller's list and returns the id
    /// that was marked selected. The caller should use that id, because it can differ from the one
    /// passed in.
    /// </summary>
    public virtual async Task<int> PrepareAccountsAsync(IList<SelectListItem> items, int accountId)
    {
        IList<SkroutzAccount> accounts = await _accountService.GetAllAccountsAsync(activeOnly: false);
        // When accountId matches no account, the first active account is chosen, then the first
        // account, then 0 for an empty list. For example, accountId 0 with accounts [3 inactive, 5
        // active] selects 5.
        if (!accounts.Any(account => account.Id == accountId))
        {
            //try use active account first, fallback to the first account if no active account
            SkroutzAccount activeAccount = accounts.FirstOrDefault(account => account.Active) ?? accounts.FirstOrDefault();
            accountId = activeAccount?.Id ?? 0;
        }

        string inactiveLabel = await _localizationService.GetResourceAsync(
            "MelveVo.Plugin.Marketplace.Skroutz.Account.Inactive");
        foreach (SkroutzAccount account in accounts)
        {
            string label = GetAccountDisplayName(account);
            // Inactive accounts stay selectable but carry the localized inactive suffix after
            // their display name.
            if (!account.Active)
                label = $"{label} {inactiveLabel}";

            items.Add(new SelectListItem(label, account.Id.ToString(), account.Id == accountId));
        }

        return accountId;
    }

    /// <summary>
    /// Formats a sync run result for display.
    /// </summary>
    public virtual async Task<(string Text, bool Success)> FormatRunResultAsync(SkroutzRunResult result, string resourceName)
    {
        // A busy run reports only the skipped message and failure, without formatting any counts.
        if (result.IsBusy)
        {
            return (await _localizationService.GetResourceAsync(
                "MelveVo.Plugin.Marketplace.Skroutz.Task.SkippedBusy"), false);
        }

        string localized = await _localizationService.GetResourceAsync(resourceName);
        // The resource text takes placeholders {0} to {3} as processed, succeeded, failed and
        // skipped. string.Format throws a FormatException if the text uses a higher index.
        string text = string.Format(localized, result.Processed, result.Succeeded, result.Failed, result.Skipped);
        if (result.Errors.Any())
            text += Environment.NewLine + string.Join(Environment.NewLine, result.Errors);

        // Success requires both zero failures and no error messages. For example, Failed 0 with
        // one error line still returns false.
        return (
            text,
            result.Failed == 0 && !result.Errors.Any());
    }

    /// <summary>
    /// A null input passes through as null without calling the date helper.
    /// </summary>
    protected async Task<DateTime?> ToUserTimeAsync(DateTime? utc)
        => utc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(utc.Value, DateTimeKind.Utc) : null;

    public virtual async Task<Models.SkroutzOrderModel> PrepareOrderModelAsync(
        Domain.SkroutzOrder record,
        Domain.SkroutzAccount account,
        string customOrderNumber,
        string storeName)
    {
        // CustomOrderNumber falls back to the invariant OrderId only when a local order is linked
        // (OrderId > 0). CanAccept is true only when no local order exists and State exactly
        // equals "pending acceptance", compared case-sensitively.
        return new Models.SkroutzOrderModel
        {
            Id = record.Id,
            AccountId = record.AccountId,
            AccountName = account?.Name,
            Code = record.Code,
            OrderId = record.OrderId,
            CustomOrderNumber = customOrderNumber ?? (record.OrderId > 0 ? record.OrderId.ToString(System.Globalization.CultureInfo.InvariantCulture) : null),
            StoreName = storeName,
            State = record.State,
            Express = record.Express,
            PlacedOn = await ToUserTimeAsync(record.OrderPlacedUtc),
            ExpiresOn = await ToUserTimeAsync(record.ExpiresAtUtc),
            DispatchUntil = await ToUserTimeAsync(record.DispatchUntilUtc),
            Courier = record.Courier,
            CourierVoucherUrl = record.CourierVoucherUrl,
            PaymentMethod = record.PaymentMethod,
            PaidByUser = record.PaidByUser,
            ShipmentMode = await _localizationService.GetLocalizedEnumAsync(record.ShipmentMode),
            ImportStatusId = record.ImportStatusId,
            ImportStatus = await _localizationService.GetLocalizedEnumAsync(record.ImportStatus),
            ShipmentStatusId = record.ShipmentStatusId,
            ShipmentStatus = await _localizationService.GetLocalizedEnumAsync(record.ShipmentStatus),
            InvoiceStatusId = record.InvoiceStatusId,
            InvoiceStatus = await _localizationService.GetLocalizedEnumAsync(record.InvoiceStatus),
            LastError = record.LastError,
            CanAccept = record.OrderId == 0 && record.State == "pending acceptance"
        };
    }

    public virtual async Task<Models.SkroutzProductModel> PrepareProductModelAsync(
        Domain.SkroutzProduct row,
        Product product)
    {
        // ProductName falls back to "Product {id}" when no product is supplied. LastPrice is shown
        // with two invariant decimals and a euro sign, so 12.5 becomes "12.50 €". NextAttemptOn is
        // shown only after at least one attempt, and UpdatedOn is always converted because it is
        // not nullable.
        return new Models.SkroutzProductModel
        {
            Id = row.Id,
            AccountId = row.AccountId,
            ProductId = row.ProductId,
            ProductName = product?.Name ?? $"Product {row.ProductId}",
            Sku = product?.Sku,
            UniqueId = row.UniqueId,
            StatusId = row.StatusId,
            Status = await _localizationService.GetLocalizedEnumAsync(row.Status),
            HasVariations = row.HasVariations,
            VariationCount = row.VariationCount,
            LastPrice = row.LastPrice.HasValue ? $"{row.LastPrice.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} €" : null,
            LastQuantity = row.LastQuantity,
            LastEnabled = row.LastEnabled,
            LastFeed = row.LastFeedUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(row.LastFeedUtc.Value, DateTimeKind.Utc) : null,
            BatchId = row.BatchId,
            LastError = row.LastError,
            Attempts = row.Attempts,
            NextAttemptOn = row.NextAttemptOnUtc.HasValue && row.Attempts > 0
                ? await _dateTimeHelper.ConvertToUserTimeAsync(row.NextAttemptOnUtc.Value, DateTimeKind.Utc)
                : null,
            UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(row.UpdatedOnUtc, DateTimeKind.Utc)
        };
    }
}
