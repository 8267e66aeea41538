/*
 * Coordinates the Skroutz marketplace plugin's account-level work. It reads the plugin settings,
 * builds the public feed and status-webhook URLs, and locates or deletes the cached feed files of
 * an account. It runs connection and webhook tests against the Demo order and removes old log and
 * webhook records. It also creates the product registry rows that link a store product to an
 * account under a unique ID. Every service it uses is injected once through the constructor. No
 * state is kept between calls: settings and accounts are reloaded on each call, and results are
 * returned as values, warning strings or written logs.
 */
using System.Globalization;
using System.Xml;
using MelveVo.Plugin.Marketplace.Skroutz.Api;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using MelveVo.Plugin.Marketplace.Skroutz.Logger;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services;

/// <summary>
/// Provides standard methods
/// </summary>
public partial class SkroutzManager
{
    #region Fields

    protected readonly AddressSettings _addressSettings;
    protected readonly CurrencySettings _currencySettings;
    protected readonly CustomerSettings _customerSettings;
    /// <summary>
    /// Dedicated debug logger, written to only through LogMessageAsync and only while the
    /// showDebugInfo setting is on.
    /// </summary>
    protected readonly ZENDATRALogger _zendatraLogger;
    protected readonly IAddressService _addressService;
    protected readonly ICountryService _countryService;
    protected readonly ICurrencyService _currencyService;
    protected readonly ICustomerService _customerService;
    protected readonly ICustomNumberFormatter _customNumberFormatter;
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly IEncryptionService _encryptionService;
    protected readonly IEventPublisher _eventPublisher;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILanguageService _languageService;
    protected readonly ILogger _logger;
    protected readonly INopFileProvider _fileProvider;
    protected readonly IOrderProcessingService _orderProcessingService;
    protected readonly IOrderService _orderService;
    protected readonly IPdfService _pdfService;
    protected readonly IProductAttributeFormatter _productAttributeFormatter;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;
    protected readonly IRepository<Product> _productRepository;
    protected readonly IRepository<ProductAttributeCombination> _productAttributeCombinationRepository;
    protected readonly ISettingService _settingService;
    protected readonly IShipmentService _shipmentService;
    protected readonly IStateProvinceService _stateProvinceService;
    protected readonly IStoreService _storeService;
    protected readonly ITaxService _taxService;
    protected readonly TaxSettings _taxSettings;
    protected readonly SkroutzAccountService _accountService;
    protected readonly SkroutzFeedBuilder _feedBuilder;
    protected readonly SkroutzHttpClient _skroutzHttpClient;
    protected readonly SkroutzLogService _logService;
    protected readonly SkroutzOrderService _skroutzOrderService;
    /// <summary>
    /// Stores the per-account product registry rows; CreateRowAsync uses it to check that a unique
    /// ID is free and to insert new rows.
    /// </summary>
    protected readonly SkroutzProductService _productRowService;
    protected readonly SkroutzWebhookService _webhookService;
    /// <summary>
    /// License source queried by CheckLicenseAsync for the status and the message shown when the
    /// plugin is blocked.
    /// </summary>
    protected readonly TestDataPlugin _vsn;
    #endregion

    #region Ctor

    /// <summary>
    /// Stores each injected dependency as given and does no checks of its own, so a null argument
    /// only fails later, when that member is used.
    /// </summary>
    public SkroutzManager(AddressSettings addressSettings,
        CurrencySettings currencySettings,
        CustomerSettings customerSettings,
        ZENDATRALogger zendatraLogger,
        IAddressService addressService,
        ICountryService countryService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        ICustomNumberFormatter customNumberFormatter,
        IDateTimeHelper dateTimeHelper,
        IEncryptionService encryptionService,
        IEventPublisher eventPublisher,
        IGenericAttributeService genericAttributeService,
        ILanguageService languageService,
        ILogger logger,
        INopFileProvider fileProvider,
        IOrderProcessingService orderProcessingService,
        IOrderService orderService,
        IPdfService pdfService,
        IProductAttributeFormatter productAttributeFormatter,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IRepository<Product> productRepository,
        IRepository<ProductAttributeCombination> productAttributeCombinationRepository,
        ISettingService settingService,
        IShipmentService shipmentService,
        IStateProvinceService stateProvinceService,
        IStoreService storeService,
        ITaxService taxService,
        TaxSettings taxSettings,
        SkroutzAccountService accountService,
        SkroutzFeedBuilder feedBuilder,
        SkroutzHttpClient skroutzHttpClient,
        SkroutzLogService logService,
        SkroutzOrderService skroutzOrderService,
        SkroutzProductService productRowService,
        SkroutzWebhookService webhookService,
        TestDataPlugin vsn)
    {
        _addressSettings = addressSettings;
        _currencySettings = currencySettings;
        _customerSettings = customerSettings;
        _zendatraLogger = zendatraLogger;
        _addressService = addressService;
        _countryService = countryService;
        _currencyService = currencyService;
        _customerService = customerService;
        _customNumberFormatter = customNumberFormatter;
        _dateTimeHelper = dateTimeHelper;
        _encryptionService = encryptionService;
        _eventPublisher = eventPublisher;
        _genericAttributeService = genericAttributeService;
        _languageService = languageService;
        _logger = logger;
        _fileProvider = fileProvider;
        _orderProcessingService = orderProcessingService;
        _orderService = orderService;
        _pdfService = pdfService;
        _productAttributeFormatter = productAttributeFormatter;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _productRepository = productRepository;
        _productAttributeCombinationRepository = productAttributeCombinationRepository;
        _settingService = settingService;
        _shipmentService = shipmentService;
        _stateProvinceService = stateProvinceService;
        _storeService = storeService;
        _taxService = taxService;
        _taxSettings = taxSettings;
        _accountService = accountService;
        _feedBuilder = feedBuilder;
        _skroutzHttpClient = skroutzHttpClient;
        _logService = logService;
        _skroutzOrderService = skroutzOrderService;
        _productRowService = productRowService;
        _webhookService = webhookService;
        _vsn = vsn;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Log message if the debug mode is enabled
    /// </summary>
    /// <param name="message">Message to log</param>
    protected async Task LogMessageAsync(string message)
    {
        // Settings are loaded on every call, so toggling debug output takes effect on the next
        // message without keeping any local state.
        var settings = await LoadSettingsAsync();
        if (settings.showDebugInfo)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Add an order note using the plugin attribution prefix
    /// </summary>
    /// <param name="orderId">Order identifier</param>
    /// <param name="note">Note text</param>
    protected async Task AddOrderNoteAsync(int orderId, string note)
    {
        // Orders not yet saved (id zero or negative) cannot own notes, so the call is silently
        // ignored instead of inserting an orphan note.
        if (orderId <= 0)
            return;

        // The prefix is added only when the note lacks it, so passing an already prefixed note
        // does not double it. The note is kept internal with DisplayToCustomer set to false.
        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = orderId,
            Note = note.StartsWith(SkroutzDefaults.OrderNotePrefix, StringComparison.InvariantCulture) ?
                note : SkroutzDefaults.OrderNotePrefix + note,
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Check the license status and return a user-facing message when the plugin can not run
    /// </summary>
    protected async Task<string> CheckLicenseAsync()
    {
        // Null means no blocking license state was found. Any non-null string is a message for the
        // user.
        try
        {
            var licenseState = await _vsn.GetLicenseStatusAsync();
            // Only the two expired states block the plugin; every other status falls through to
            // null.
            if (licenseState == LicenseStatus.Expired ||
                  licenseState == LicenseStatus.TrialExpired)
                return await _vsn.GetMessageAboutLicenceAsync();

            return null;
        }
        catch (Exception ex)
        {
            // A failure while reading the license is turned into its exception text, so the caller
            // receives a message just as it would for an expired license.
            return ex.Message;
        }
    }

    /// <summary>
    /// Get configured and active Skroutz accounts
    /// </summary>
    /// <param name="accountId">Optional account identifier</param>
    /// <param name="predicate">Optional account predicate</param>
    protected async Task<IList<SkroutzAccount>> GetActiveAccountsAsync(int? accountId = null,
        Func<SkroutzAccount, bool> predicate = null)
    {
        // A null accountId makes the lifted comparison accountId > 0 false, so the first filter
        // lets every account through; the same happens for 0 or negative ids. For example,
        // accountId 5 keeps only the account whose Id is 5, and a null predicate adds no further
        // filtering.
        return (await _accountService.GetAllAccountsAsync(true))
            .Where(account => !(accountId > 0) || account.Id == accountId.Value)
            .Where(account => predicate == null || predicate(account))
            .ToList();
    }

    /// <summary>
    /// Get the delay for a retry attempt
    /// </summary>
    /// <param name="attempts">Current attempt count</param>
    protected static TimeSpan GetRetryDelay(int attempts)
    {
        // Clamps the attempt count into the table's range before indexing, so a count of 0 or less
        // uses the first delay and any count past the end reuses the last delay. With a
        // three-entry table, attempt 1 gives index 0 and attempt 7 gives index 2.
        var index = Math.Clamp(attempts, 1, SkroutzDefaults.RetryDelays.Length) - 1;
        return SkroutzDefaults.RetryDelays[index];
    }

    /// <summary>
    /// Parse a Skroutz API date value into UTC
    /// </summary>
    /// <param name="value">Raw date value</param>
    protected static DateTime? ParseDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // AssumeUniversal treats a value that has no offset as UTC, while a value with an offset
        // is converted. So 10:00+03:00 becomes 07:00 UTC, and text that cannot be parsed gives
        // null instead of throwing.
        if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var parsed))
            return null;

        return parsed.UtcDateTime;
    }

    #endregion

    #region Settings and account operations

    /// <summary>
    /// Load the plugin settings stored in nopCommerce
    /// </summary>
    public virtual async Task<SkroutzMarketplaceSettings> LoadSettingsAsync()
    {
        //settings do not tie to the store scope in this plugin
        return await _settingService.LoadSettingAsync<SkroutzMarketplaceSettings>(0);
    }

    /// <summary>
    /// Build the public feed URL for an account
    /// </summary>
    /// <param name="storeUrl">Store URL</param>
    /// <param name="feedToken">Feed token</param>
    /// <param name="gzip">Whether to produce the gzipped variant</param>
    public static string GetFeedUrl(string storeUrl, string feedToken, bool gzip)
    {
        // Both parts are required; if either one is missing, an empty string is returned so the UI
        // can show no link instead of a broken one.
        if (string.IsNullOrWhiteSpace(storeUrl) || string.IsNullOrWhiteSpace(feedToken))
            return string.Empty;

        var pattern = gzip ? SkroutzDefaults.FeedGzRoutePattern : SkroutzDefaults.FeedRoutePattern;

        // All trailing slashes are trimmed from the store URL so joining it with the feed path
        // yields no double slash. The {token} placeholder in the route pattern is then replaced by
        // the trimmed token.
        return storeUrl.Trim().TrimEnd('/') + SkroutzDefaults.PublicFeedPath +
            pattern.Replace("{token}", feedToken.Trim());
    }

    /// <summary>
    /// Build the public status webhook URL for an account
    /// </summary>
    /// <param name="storeUrl">Store URL</param>
    /// <param name="webhookToken">Webhook token</param>
    public static string GetWebhookUrl(string storeUrl, string webhookToken)
    {
        // Same rule as the feed URL: a blank store URL or token gives an empty string.
        if (string.IsNullOrWhiteSpace(storeUrl) || string.IsNullOrWhiteSpace(webhookToken))
            return string.Empty;

        return storeUrl.Trim().TrimEnd('/') + SkroutzDefaults.PublicWebhookPath +
            SkroutzDefaults.WebhookRoutePattern.Replace("{token}", webhookToken.Trim());
    }

    /// <summary>
    /// Get the path of a cached feed file for account
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="gzip">Whether to select the gzipped file</param>
    public virtual string GetFeedFilePath(int accountId, bool gzip)
    {
        // The plain and gzipped files share one base name per account and differ only by the
        // extension added below, inside the mapped feed folder.
        var fileName = SkroutzDefaults.GetFeedFileName(accountId);

        return _fileProvider.Combine(_fileProvider.MapPath(SkroutzDefaults.FeedFolder),
            gzip ? fileName + SkroutzDefaults.GzipExtension : fileName);
    }

    /// <summary>
    /// Remove the cached feed files of an account
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    public virtual void DeleteFeedFiles(int accountId)
    {
        // Both variants are removed. Each deletion sits in its own try block, so a locked or
        // failing plain file still lets the gzipped one be deleted.
        foreach (var path in new[] { GetFeedFilePath(accountId, false), GetFeedFilePath(accountId, true) })
        {
            try
            {
                if (_fileProvider.FileExists(path))
                    _fileProvider.DeleteFile(path);
            }
            catch
            {
                //ignore individual file errors
            }
        }
    }

    /// <summary>
    /// Test the connection using the Demo order and probe the products scope
    /// </summary>
    /// <param name="account">Account to test</param>
    public virtual async Task<(string DemoCode, string Error, string Warning)> TestConnectionAsync(SkroutzAccount account)
    {
        // A null account is a caller error and throws. Missing credentials are a user error and
        // return a message instead.
        ArgumentNullException.ThrowIfNull(account);

        if (!SkroutzAccountService.HasCredentials(account))
            return (null, "Username and REST token are required.", null);

        // Fetching the Demo order checks the username and REST token against the orders API in a
        // single request.
        var response = await _skroutzHttpClient.GetOrderAsync(account, SkroutzDefaults.DemoOpenCode);
        if (!response.IsSuccess)
        {
            await _logService.LogAsync(account, SkroutzLogType.Connection, SkroutzLogLevel.Error,
                "Connection test failed: " + response.Error, response.FormatDetails());
            return (null, response.Error, null);
        }

        // If the response body has no order code, the known Demo code is reported instead, so a
        // successful test always returns a code.
        var demoCode = response.Data?.Order?.Code ?? SkroutzDefaults.DemoOpenCode;

        string warning = null;
        // The products scope is probed only when a separate products token is configured;
        // otherwise no warning is possible.
        if (!string.IsNullOrWhiteSpace(account.ProductsApiToken))
        {
            // An empty batch is sent for validation only to test whether the token is accepted.
            var probe = await _skroutzHttpClient.ValidateProductBatchAsync(account, new ProductBatchRequest());
            // Only 401, 403 and 0 produce a warning. Any other status, including a rejection of
            // the empty batch itself, counts as access granted.
            if (probe.StatusCode is 401 or 403 or 0)
            {
                // Status 0 is worded as access that could not be verified, while 401 and 403 are
                // worded as a failed check.
                warning = probe.StatusCode == 0
                    ? "Products API access could not be verified: " + probe.Error
                    : "Products API check failed: " + probe.Error;

                await _logService.LogAsync(account, SkroutzLogType.Connection, SkroutzLogLevel.Warning,
                    warning, probe.FormatDetails());
            }
        }

        // Success is logged even when a products warning was raised, because the orders connection
        // itself worked. The caller gets the Demo code, no error and the optional warning.
        await _logService.LogAsync(account, SkroutzLogType.Connection, SkroutzLogLevel.Success,
            $"Connection test succeeded. Demo order {demoCode} returned.", response.FormatDetails());

        return (demoCode, null, warning);
    }

    /// <summary>
    /// Trigger the Demo order status change so Skroutz exercises the status URL
    /// </summary>
    /// <param name="account">Account to test</param>
    public virtual async Task<string> SendTestWebhookAsync(SkroutzAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);

        // Returns an error string, or null on success, so the caller can show the text directly.
        if (!SkroutzAccountService.HasCredentials(account))
            return "Username and REST token are required.";

        // Asks Skroutz to change the Demo order's status so that Skroutz calls this store's status
        // webhook. Success here only means the request was accepted; the webhook itself arrives
        // later.
        var response = await _skroutzHttpClient.TriggerDemoWebhookAsync(account,
            SkroutzDefaults.DemoOpenCode, SkroutzDefaults.DemoWebhookStatusValue);

        if (!response.IsSuccess)
        {
            // Log entries from this test are tagged with the Demo order code so they can be
            // matched with the webhook record that follows.
            await _logService.LogAsync(account, SkroutzLogType.Connection, SkroutzLogLevel.Error,
                "Failed to trigger the Demo order webhook: " + response.Error, response.FormatDetails(),
                demoOrderCode: SkroutzDefaults.DemoOpenCode);

            return response.Error;
        }

        await _logService.LogAsync(account, SkroutzLogType.Connection, SkroutzLogLevel.Success,
            "Demo order status change triggered. Waiting for the status webhook.", response.FormatDetails(),
            demoOrderCode: SkroutzDefaults.DemoOpenCode);

        return null;
    }

    /// <summary>
    /// Delete operational log entries older than the configured retention
    /// </summary>
    public virtual async Task DeleteOldLogRecordsAsync()
    {
        var settings = await LoadSettingsAsync();
        // A retention of zero or less turns cleanup off completely.
        if (settings.LogRetentionDays <= 0)
            return;

        // With a retention of 30, the cutoff is 30 days before now in UTC, and every record older
        // than that is removed.
        var beforeUtc = DateTime.UtcNow.AddDays(-settings.LogRetentionDays);

        // Operational logs and stored webhook records share the same cutoff, so both histories
        // cover the same period.
        await _logService.DeleteOlderThanAsync(beforeUtc);
        await _webhookService.DeleteOlderThanAsync(beforeUtc);
    }

    #endregion

    #region Product registry

    /// <summary>
    /// Get the active feed accounts
    /// </summary>
    /// <param name="accountId">Optional account identifier</param>
    protected async Task<IList<SkroutzAccount>> GetFeedAccountsAsync(int? accountId = null)
    {
        // Inactive accounts are filtered out here on the Active flag. An accountId that is null,
        // zero or negative keeps all active accounts, as in GetActiveAccountsAsync.
        return (await _accountService.GetAllAccountsAsync(false))
            .Where(account => account.Active && (!(accountId > 0) || account.Id == accountId.Value))
            .ToList();
    }

    /// <summary>
    /// Create a registry row for a product and return a non-empty warning when it is skipped
    /// </summary>
    /// <param name="account">Account that owns the row</param>
    /// <param name="product">Product represented by the row</param>
    protected virtual async Task<(SkroutzProduct Row, string Warning)> CreateRowAsync(SkroutzAccount account, Product product)
    {
        // The unique ID comes from the product field chosen by the account's Product Key setting,
        // so the same product can have different IDs under different accounts.
        var uniqueId = SkroutzFeedBuilder.GetProductKeyValue(account.ProductKey, product);
        // On each skip path no row is written and the returned warning explains why. On success
        // the warning is null.
        if (string.IsNullOrEmpty(uniqueId))
        {
            return (null, $"Product '{product.Name}' (ID {product.Id}) was skipped because the Product Key value is empty. Configured field: {account.ProductKey}.");
        }

        // IDs longer than the allowed maximum are refused here instead of being truncated, since
        // truncation could make two products collide.
        if (uniqueId.Length > SkroutzDefaults.MaxUniqueIdLength)
        {
            return (null, $"Product '{product.Name}' (ID {product.Id}) was skipped because unique ID '{uniqueId}' is longer than {SkroutzDefaults.MaxUniqueIdLength} characters.");
        }

        // Uniqueness is checked per account. The check also fires when the existing row belongs to
        // this same product, so calling this twice for one product gives a warning and not a
        // second row.
        var existing = await _productRowService.GetRowByUniqueIdAsync(account.Id, uniqueId);
        if (existing != null)
        {
            return (null, $"Product '{product.Name}' (ID {product.Id}) was skipped because unique ID '{uniqueId}' is already assigned to product {existing.ProductId}");
        }

        var utcNow = DateTime.UtcNow;
        // New rows start as Skipped, with a LastError explaining that no complete payload has been
        // approved yet. A later step must move them to another status before they count as active.
        var row = new SkroutzProduct
        {
            AccountId = account.Id,
            ProductId = product.Id,
            UniqueId = uniqueId,
            Status = SkroutzProductStatus.Skipped,
            LastError = "A complete Skroutz product payload has not yet been approved.",
            CreatedOnUtc = utcNow,
            UpdatedOnUtc = utcNow
        };

        // The row is saved immediately, and the saved instance is returned so the caller can keep
        // working with it.
        await _productRowService.InsertAsync(row);
        return (row, null);
    }
    #endregion
}
