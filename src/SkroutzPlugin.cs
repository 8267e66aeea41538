/*
 * Entry point nopCommerce calls to install, remove and configure the plugin, and to place its
 * admin panels. The plugin is a hidden widget with two admin zones: the order details block shows
 * the order panel, and any other zone shows the product panel. Install saves default settings,
 * adds any missing schedule tasks from the Tasks list, and adds the locale strings. Uninstall
 * removes the settings, those same tasks and every string under the plugin's prefixes, then calls
 * the base implementation.
 */
using MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Components;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Marketplace.Skroutz;

/// <summary>
/// The plugin nopCommerce loads: install, uninstall, configuration page and the admin panels
/// </summary>
public class SkroutzPlugin : BasePlugin, IWidgetPlugin
{
    #region Fields

    protected readonly ILocalizationService _localizationService;
    protected readonly IScheduleTaskService _scheduleTaskService;
    protected readonly ISettingService _settingService;

    #endregion

    #region Ctor

    public SkroutzPlugin(ILocalizationService localizationService,
        IScheduleTaskService scheduleTaskService,
        ISettingService settingService)
    {
        _localizationService = localizationService;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Each entry holds a task type, display name and interval in seconds, taken from
    /// SkroutzDefaults. Install and uninstall both loop over this list, so they always cover the
    /// same set of tasks.
    /// </summary>
    protected static (string Type, string Name, int Seconds)[] Tasks =>
    [
        SkroutzDefaults.ImportOrdersTask,
        SkroutzDefaults.SendShipmentsTask,
        SkroutzDefaults.GenerateFeedTask,
        SkroutzDefaults.SyncPriceStockTask
    ];

    #endregion

    #region Methods

    /// <summary>
    /// The plugin's Configure link opens the Skroutz admin dashboard route.
    /// </summary>
    public override string GetConfigurationPageUrl() => SkroutzDefaults.Admin.DashboardRoute;

    /// <summary>
    /// Keeps the plugin out of the widget list. It still renders in the zones returned below.
    /// </summary>
    public bool HideInWidgetList => true;

    public Task<IList<string>> GetWidgetZonesAsync()
    {
        // Only these two admin zones are registered, which GetWidgetViewComponent relies on.
        return Task.FromResult<IList<string>>([AdminWidgetZones.ProductDetailsBlock, AdminWidgetZones.OrderDetailsBlock]);
    }

    public Type GetWidgetViewComponent(string widgetZone)
    {
        // Any zone other than the order details block gets the product panel. Given the list
        // above, that means only the product details block.
        return widgetZone == AdminWidgetZones.OrderDetailsBlock
            ? typeof(SkroutzOrderPanelViewComponent)
            : typeof(SkroutzProductPanelViewComponent);
    }

    public override async Task InstallAsync()
    {
        // Writes a new settings object, so every value starts at the defaults declared on
        // SkroutzMarketplaceSettings.
        await _settingService.SaveSettingAsync(new SkroutzMarketplaceSettings());

        foreach (var (type, name, seconds) in Tasks)
        {
            // A task whose type already exists is left unchanged, so installing again neither
            // duplicates tasks nor resets their schedule.
            if (await _scheduleTaskService.GetTaskByTypeAsync(type) is null)
                await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
                {
                    Name = name,
                    Type = type,
                    Seconds = seconds,
                    Enabled = true
                });
        }

        // Each key here starts with one of the prefixes removed in UninstallAsync, so uninstalling
        // removes all of them.
        await _localizationService.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
        {
            ["MelveVo.SkroutzNop.Plugin.Marketplace.Skroutz"] = "Skroutz",
            ["MelveVo.SkroutzNop.Plugin.Marketplace.Skroutz.Dashboard"] = "Dashboard",
            ["MelveVo.SkroutzNop.Plugin.Marketplace.Skroutz.Accounts"] = "Accounts",
            ["MelveVo.SkroutzNop.Plugin.Marketplace.Skroutz.Orders"] = "Orders",
            ["MelveVo.SkroutzNop.Plugin.Marketplace.Skroutz.Logs"] = "Logs",
            ["MelveVo.SkroutzNop.Plugin.Marketplace.Skroutz.Help"] = "Help",
            ["MelveVo.SkroutzSkroutz.marketplace.quicksync"] = "Skroutz orders",
            ["Admin.Catalog.Products.Skroutz.AddProducts.Added"] = "The products were added.",
            ["Admin.Catalog.Products.Skroutz.AddProducts.Message"] = "{0} product(s) added, {1} skipped.",
            ["Admin.Catalog.Products.Skroutz.RetryFailedBatches.Done"] = "{0} product(s) queued again.",
            ["Admin.Catalog.Products.Skroutz.Exclude"] = "Excluded: {0} processed, {1} succeeded, {2} failed, {3} skipped.",
            ["Admin.Catalog.Products.Skroutz.Include"] = "Included: {0} processed, {1} succeeded, {2} failed, {3} skipped.",
            ["Admin.Catalog.Products.Skroutz.Reevaluate"] = "Re-evaluated: {0} processed, {1} succeeded, {2} failed, {3} skipped.",
            ["Admin.Catalog.Products.Skroutz.SendPriceStock"] = "Price and stock: {0} processed, {1} succeeded, {2} failed, {3} skipped.",
            ["Admin.Catalog.Products.Skroutz.GenerateFeed"] = "Feed: {0} processed, {1} succeeded, {2} failed, {3} skipped.",
            ["Admin.Marketplace.Skroutz.Fields.VirtualCustomerEmail.Validation"] = "Enter a valid e-mail address.",
            ["Enums.Skroutz.FeedLanguageLm"] = "Store default language",
            ["MelveVo.Plugin.Marketplace.Skroutz.Account.Inactive"] = "(inactive)",
            ["MelveVo.Plugin.Marketplace.Skroutz.NothingSelected"] = "Nothing is selected.",
            ["MelveVo.Plugin.Marketplace.Skroutz.Order.AcceptSelected"] = "Accept: {0} processed, {1} succeeded, {2} failed, {3} skipped.",
            ["MelveVo.Plugin.Marketplace.Skroutz.Order.RejectSelected"] = "Reject: {0} processed, {1} succeeded, {2} failed, {3} skipped.",
            ["MelveVo.Plugin.Marketplace.Skroutz.Order.RereadSelected"] = "Re-read: {0} processed, {1} succeeded, {2} failed, {3} skipped.",
            ["MelveVo.Plugin.Marketplace.Skroutz.Order.SendSelected"] = "Shipments: {0} processed, {1} succeeded, {2} failed, {3} skipped.",
            ["MelveVo.Plugin.Marketplace.Skroutz.Order.UploadInvoiceSelected"] = "Invoices: {0} processed, {1} succeeded, {2} failed, {3} skipped.",
            ["MelveVo.Plugin.Marketplace.Skroutz.ProcessEvents"] = "Events: {0} processed, {1} succeeded, {2} failed, {3} skipped.",
            ["MelveVo.Plugin.Marketplace.Skroutz.Order.ImportByCode.Error"] = "The order could not be imported: {0}",
            ["MelveVo.Plugin.Marketplace.Skroutz.Order.ImportByCode.Success"] = "The order was imported.",
            ["MelveVo.Plugin.Marketplace.Skroutz.RejectReasonRequired"] = "Enter a rejection reason.",
            ["MelveVo.Plugin.Marketplace.Skroutz.RetryQueued"] = "{0} order(s) queued again.",
            ["MelveVo.Plugin.Marketplace.Skroutz.Task.SkippedBusy"] = "Another run is in progress; try again shortly.",
            ["MelveVo.Plugin.Marketplace.Skroutz.Webhook.Payload.NotFound"] = "The event was not found.",
            ["MelveVo.Plugin.Marketplace.Skroutz.Webhook.ReprocessQueued"] = "{0} event(s) queued for processing.",
            ["MelveVo.Skroutz.Fields.AllowedWebhookIps.Invalid"] = "Enter one IP address or range (1.2.3.0/24) per line.",
            ["MelveVo.Skroutz.Fields.LogRetentionDays.Required"] = "The log retention must be 0 days or more.",
            ["MelveVo.Skroutz.Fields.MaxAttempts.Range"] = "Maximum attempts must be between 1 and 100.",
            ["MelveVo.Skroutz.Fields.PiiRetentionDays.Range"] = "Personal data retention must be between 1 and 365 days.",
            ["MelveVo.Skroutz.Fields.PriceStockPerRun.Range"] = "Products per price/stock run must be between 1 and 500.",
            ["MelveVo.Skroutz.Fields.ReconcileIntervalMinutes.Range"] = "The reconcile interval must be between 5 and 1440 minutes.",
            ["MelveVo.Skroutz.Fields.ReconcileOrdersPerRun.Range"] = "Orders per reconcile run must be between 1 and 1000.",
            ["MelveVo.Skroutz.Fields.WebhookEventsPerRun.Range"] = "Webhook events per run must be between 1 and 1000.",
            ["MelveVo.Skroutz.Fields.WebhookMaxBodyKb.Range"] = "The webhook body limit must be between 16 and 10240 KB.",
            ["Plugins.Marketplace.Skroutz.Admin.Fields.ApiBaseUrl.Validation"] = "Enter a valid API base URL.",
            ["Plugins.Marketplace.Skroutz.Admin.Fields.ApiToken.Required"] = "The REST token is required.",
            ["Plugins.Marketplace.Skroutz.Admin.Fields.AvailabilityInStockText.Required"] = "The in-stock availability text is required.",
            ["Plugins.Marketplace.Skroutz.Admin.Fields.AvailabilityOutOfStockText.Required"] = "The out-of-stock availability text is required.",
            ["Plugins.Marketplace.Skroutz.Admin.Fields.CourierMapping.Validation"] = "Each courier mapping line must be 'shipping method=courier code' with a known courier code.",
            ["Plugins.Marketplace.Skroutz.Admin.Fields.DefaultCourierCode.Validation"] = "Select a known courier code.",
            ["Plugins.Marketplace.Skroutz.Admin.Fields.DefaultNumberOfParcels.Range"] = "The number of parcels is out of range.",
            ["Plugins.Marketplace.Skroutz.Admin.Fields.DefaultQuantity.Validation"] = "The default quantity is out of range.",
            ["Plugins.Marketplace.Skroutz.Admin.Fields.MaxImages.Validation"] = "The number of images is out of range.",
            ["Plugins.Marketplace.Skroutz.Admin.Fields.MaxQuantity.Validation"] = "The maximum quantity is out of range.",
            ["Plugins.Marketplace.Skroutz.Admin.Fields.PriceMarkupPercent.Range"] = "The price markup is out of range.",
            ["Plugins.Marketplace.Skroutz.Admin.Fields.ProductsApiToken.Required"] = "The Products API token is required when the Products API is used.",
            ["Plugins.Marketplace.Skroutz.Admin.Fields.StockReserve.Validation"] = "The stock reserve is out of range.",
            ["Plugins.MelveVo.Skroutz.Accounts.Added"] = "The account was added.",
            ["Plugins.MelveVo.Skroutz.Accounts.Deleted"] = "The account was deleted.",
            ["Plugins.MelveVo.Skroutz.Accounts.Generate.AccountMissing"] = "The account was not found.",
            ["Plugins.MelveVo.Skroutz.Accounts.Generate.Message"] = "The feed was generated with {0} product(s); {1} skipped.",
            ["Plugins.MelveVo.Skroutz.Accounts.StoreMissing"] = "The selected store does not exist.",
            ["Plugins.MelveVo.Skroutz.Accounts.TestConnectionFail"] = "The connection test failed: {0}",
            ["Plugins.MelveVo.Skroutz.Accounts.TestConnectionSuccess"] = "The connection works. Demo order {0} returned.",
            ["Plugins.MelveVo.Skroutz.Accounts.TokenRegenerated"] = "A new token was generated; update the URL at Skroutz.",
            ["Plugins.MelveVo.Skroutz.Accounts.Updated"] = "The account was updated.",
            ["Plugins.MelveVo.Skroutz.Accounts.Webhook.SendTestResultFail"] = "The test webhook could not be triggered: {0}",
            ["Plugins.MelveVo.Skroutz.Accounts.Webhook.SendTestResultSuccess"] = "The demo order webhook was triggered; it arrives at the webhook URL shortly."
        });

        // The base install runs last, after settings, tasks and strings are in place.
        await base.InstallAsync();
    }

    public override async Task UninstallAsync()
    {
        // Removes the stored global settings. The next install saves defaults again.
        await _settingService.DeleteSettingAsync<SkroutzMarketplaceSettings>();

        // Only the tasks named in Tasks are looked up by type and deleted. Types that are not
        // found are skipped.
        foreach (var (type, _, _) in Tasks)
        {
            if (await _scheduleTaskService.GetTaskByTypeAsync(type) is { } task)
                await _scheduleTaskService.DeleteTaskAsync(task);
        }

        // These calls delete locale resources by name prefix. Together the seven prefixes cover
        // every key added in InstallAsync.
        await _localizationService.DeleteLocaleResourcesAsync("MelveVo.Skroutz");
        await _localizationService.DeleteLocaleResourcesAsync("MelveVo.Plugin.Marketplace.Skroutz");
        await _localizationService.DeleteLocaleResourcesAsync("Plugins.MelveVo.Skroutz");
        await _localizationService.DeleteLocaleResourcesAsync("Plugins.Marketplace.Skroutz");
        await _localizationService.DeleteLocaleResourcesAsync("Admin.Catalog.Products.Skroutz");
        await _localizationService.DeleteLocaleResourcesAsync("Admin.Marketplace.Skroutz");
        await _localizationService.DeleteLocaleResourcesAsync("Enums.Skroutz");

        // The base uninstall runs after the plugin's own data has been removed.
        await base.UninstallAsync();
    }

    #endregion
}
