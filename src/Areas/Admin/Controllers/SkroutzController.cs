/*
 * Admin pages of the plugin. The configuration page edits the plugin settings and shows the
 * license, account counts and the state of four schedule tasks, with buttons that run one task's
 * job at once. The log page loads its grid rows by posting to LogList. The Tasks table ties each
 * task type to the manager call it runs and to the resource for its result message, and
 * GetRunButtonName derives from the type the form field name that both the page and RunTask use.
 * Both Configure actions share PrepareConfigurationModelAsync for the parts that aren't posted,
 * and every action requires the plugin-management permission.
 */
using MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using MelveVo.Plugin.Marketplace.Skroutz.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Controllers;

/// <summary>
/// Plugin dashboard (configuration and schedule tasks) and the log page
/// </summary>
public class SkroutzController : BaseAdminController
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IScheduleTaskService _scheduleTaskService;
    protected readonly ISettingService _settingService;
    protected readonly SkroutzAccountService _accountService;
    protected readonly SkroutzLogService _logService;
    /// <summary>
    /// Loads the plugin settings and runs the jobs behind the task buttons.
    /// </summary>
    protected readonly SkroutzManager _skroutzManager;
    /// <summary>
    /// Formats run results and account display names.
    /// </summary>
    protected readonly SkroutzModelFactory _modelFactory;
    /// <summary>
    /// Supplies the license status shown on the configuration page.
    /// </summary>
    protected readonly TestDataPlugin _vsn;

    #endregion

    #region Ctor

    public SkroutzController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IScheduleTaskService scheduleTaskService,
        ISettingService settingService,
        SkroutzAccountService accountService,
        SkroutzLogService logService,
        SkroutzManager skroutzManager,
        SkroutzModelFactory modelFactory,
        TestDataPlugin vsn)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
        _accountService = accountService;
        _logService = logService;
        _skroutzManager = skroutzManager;
        _modelFactory = modelFactory;
        _vsn = vsn;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// The schedule tasks with the manager run each starts and the resource of its result message
    /// </summary>
    protected (string Type, string ResourceName, Func<Task<SkroutzRunResult>> Run)[] Tasks =>
    [
        (SkroutzDefaults.ImportOrdersTask.Type, "MelveVo.Plugin.Marketplace.Skroutz.ProcessEvents", () => _skroutzManager.ImportOrdersAsync(null, true)),
        (SkroutzDefaults.SendShipmentsTask.Type, "MelveVo.Plugin.Marketplace.Skroutz.Order.SendSelected", () => _skroutzManager.SendShipmentsAsync(null, true)),
        (SkroutzDefaults.GenerateFeedTask.Type, "Admin.Catalog.Products.Skroutz.GenerateFeed", () => _skroutzManager.GenerateFeedsAsync(null, true)),
        (SkroutzDefaults.SyncPriceStockTask.Type, "Admin.Catalog.Products.Skroutz.SendPriceStock", () => _skroutzManager.SyncPriceStockAsync(null, true))
    ];

    /// <summary>
    /// Keeps only the class name of an assembly-qualified type, so "A.B.ImportOrdersTask, A" gives
    /// "run-ImportOrdersTask". The result must match one of the names in RunTask's
    /// FormValueRequired attribute, or that button's post doesn't select RunTask.
    /// </summary>
    protected static string GetRunButtonName(string taskType) => "run-" + taskType.Split(',')[0].Split('.')[^1];

    /// <summary>
    /// Fills the parts of the model that the form doesn't post back, so it runs both on the first
    /// render and after a failed save.
    /// </summary>
    protected virtual async Task PrepareConfigurationModelAsync(ConfigurationModel model)
    {
        model.LicenseStatus = await _vsn.GetLicenseStatusAsync();

        var accounts = await _accountService.GetAllAccountsAsync(false);
        model.AccountCount = accounts.Count;
        // Inactive accounts count in AccountCount but not in ActiveAccountCount.
        model.ActiveAccountCount = accounts.Count(account => account.Active);

        // Cleared first because a reposted model may already carry entries.
        model.ScheduleTasks.Clear();
        foreach (var (type, _, _) in Tasks)
        {
            // A task whose row is missing still gets a row, named by its type, with Exists false,
            // disabled and interval 0. Seconds become whole minutes by integer division, so 90
            // seconds shows as 1. Last start and last success are shown in the user's time zone.
            var task = await _scheduleTaskService.GetTaskByTypeAsync(type);
            model.ScheduleTasks.Add(new ScheduleTaskInfoModel
            {
                Name = task?.Name ?? type,
                Exists = task != null,
                Enabled = task?.Enabled ?? false,
                IntervalMinutes = (task?.Seconds ?? 0) / 60,
                LastStart = task?.LastStartUtc is { } lastStart ? await _dateTimeHelper.ConvertToUserTimeAsync(lastStart, DateTimeKind.Utc) : null,
                LastSuccess = task?.LastSuccessUtc is { } lastSuccess ? await _dateTimeHelper.ConvertToUserTimeAsync(lastSuccess, DateTimeKind.Utc) : null,
                RunButtonName = GetRunButtonName(type)
            });
        }
    }

    #endregion

    #region Methods

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Configure()
    {
        // Copies each setting onto a new model; the same fields are copied back on save.
        var settings = await _skroutzManager.LoadSettingsAsync();
        var model = new ConfigurationModel
        {
            showDebugInfo = settings.showDebugInfo,
            LogRetentionDays = settings.LogRetentionDays,
            PiiRetentionDays = settings.PiiRetentionDays,
            MaxAttempts = settings.MaxAttempts,
            WebhookEventsPerRun = settings.WebhookEventsPerRun,
            ReconcileOrdersPerRun = settings.ReconcileOrdersPerRun,
            ReconcileIntervalMinutes = settings.ReconcileIntervalMinutes,
            PriceStockPerRun = settings.PriceStockPerRun,
            WebhookMaxBodyKb = settings.WebhookMaxBodyKb,
            AllowedWebhookIps = settings.AllowedWebhookIps
        };
        await PrepareConfigurationModelAsync(model);

        return View(SkroutzDefaults.ViewPathBase + "/Configure.cshtml", model);
    }

    /// <summary>
    /// Selected only when the form posts the save button, which separates it from RunTask under the
    /// same Configure action name.
    /// </summary>
    [HttpPost, ActionName("Configure"), FormValueRequired("save")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        // Invalid input re-renders the page with the posted values. The model is prepared again
        // because its license, account and task parts aren't posted.
        if (!ModelState.IsValid)
        {
            await PrepareConfigurationModelAsync(model);
            return View(SkroutzDefaults.ViewPathBase + "/Configure.cshtml", model);
        }

        // Loaded fresh and updated field by field, so any setting property that isn't on the form
        // keeps its stored value.
        var settings = await _skroutzManager.LoadSettingsAsync();
        settings.showDebugInfo = model.showDebugInfo;
        settings.LogRetentionDays = model.LogRetentionDays;
        settings.PiiRetentionDays = model.PiiRetentionDays;
        settings.MaxAttempts = model.MaxAttempts;
        settings.WebhookEventsPerRun = model.WebhookEventsPerRun;
        settings.ReconcileOrdersPerRun = model.ReconcileOrdersPerRun;
        settings.ReconcileIntervalMinutes = model.ReconcileIntervalMinutes;
        settings.PriceStockPerRun = model.PriceStockPerRun;
        settings.WebhookMaxBodyKb = model.WebhookMaxBodyKb;
        settings.AllowedWebhookIps = model.AllowedWebhookIps;
        await _settingService.SaveSettingAsync(settings);

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));

        // Redirects after a successful save so that reloading the page doesn't resubmit the form.
        return RedirectToAction("Configure");
    }

    /// <summary>
    /// Selected when any of the four run buttons is posted; their names follow GetRunButtonName.
    /// </summary>
    [HttpPost, ActionName("Configure")]
    [FormValueRequired("run-ImportOrdersTask", "run-SendShipmentsTask", "run-GenerateFeedTask", "run-SyncPriceStockTask")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RunTask(IFormCollection form)
    {
        // Picks the first Tasks entry whose button name is in the form, then runs that entry's
        // manager call.
        var (_, resourceName, run) = Tasks.First(task => form.ContainsKey(GetRunButtonName(task.Type)));
        // The factory turns the run result and the resource into a message and a success flag. The
        // flag chooses between a success and an error notification.
        var (message, success) = await _modelFactory.FormatRunResultAsync(await run(), resourceName);

        if (success)
            _notificationService.SuccessNotification(message);
        else
            _notificationService.ErrorNotification(message);

        return RedirectToAction("Configure");
    }

    /// <summary>
    /// Optional orderId and productId preset the search filters.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Logs(int? orderId = null, int? productId = null)
    {
        var searchModel = new LogSearchModel { OrderId = orderId, ProductId = productId };
        var allText = await _localizationService.GetResourceAsync("Admin.Common.All");
        // The value "0" stands for All, because the log search treats an id of 0 as no filter.
        searchModel.AvailableAccounts.Add(new SelectListItem(allText, "0"));
        foreach (var account in await _accountService.GetAllAccountsAsync(false))
            searchModel.AvailableAccounts.Add(new SelectListItem(SkroutzModelFactory.GetAccountDisplayName(account), account.Id.ToString()));
        // Lists every log type, with an All entry put in front.
        searchModel.AvailableLogTypes = await SkroutzLogType.Task.ToSelectListAsync(false);
        searchModel.AvailableLogTypes.Insert(0, new SelectListItem(allText, "0"));
        // Info and Information share the value 10, so entries with a duplicate value are dropped
        // and that level is listed once.
        searchModel.AvailableLogLevels = (await SkroutzLogLevel.Info.ToSelectListAsync(false)).DistinctBy(item => item.Value).ToList();
        searchModel.AvailableLogLevels.Insert(0, new SelectListItem(allText, "0"));
        searchModel.SetGridPageSize();

        return View(SkroutzDefaults.ViewPathBase + "/Logs.cshtml", searchModel);
    }

    /// <summary>
    /// Returns one page of the log grid as JSON.
    /// </summary>
    [HttpPost, CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> LogList(LogSearchModel searchModel)
    {
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();
        var logs = await _logService.SearchAsync(
            createdFromUtc: searchModel.CreatedFrom.HasValue ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedFrom.Value, timeZone) : null,
            createdToUtc: searchModel.CreatedTo.HasValue ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedTo.Value, timeZone).AddDays(1) : null,
            accountId: searchModel.AccountId,
            logTypeId: searchModel.LogTypeId,
            logLevelId: searchModel.LogLevelId,
            orderId: searchModel.OrderId,
            productId: searchModel.ProductId,
            searchText: searchModel.SearchText,
            pageIndex: searchModel.Page - 1, pageSize: searchModel.PageSize);

        // Indexed by Id for lookup per row. A log whose account id isn't found, such as 0 for
        // entries written without an account, shows no account name.
        var accounts = (await _accountService.GetAllAccountsAsync(false)).ToDictionary(account => account.Id);

        // The grid helper maps rows lazily, localizing the type and level texts and converting
        // creation time to the user's time zone.
        var model = await new LogListModel().PrepareToGridAsync(searchModel, logs, () =>
            logs.SelectAwait(async log => new LogModel
            {
                Id = log.Id,
                AccountName = accounts.TryGetValue(log.AccountId, out var account) ? SkroutzModelFactory.GetAccountDisplayName(account) : null,
                LogTypeId = log.LogTypeId,
                LogType = await _localizationService.GetLocalizedEnumAsync(log.LogType),
                LogLevelId = log.LogLevelId,
                LogLevel = await _localizationService.GetLocalizedEnumAsync(log.LogLevel),
                OrderId = log.OrderId,
                ProductId = log.ProductId,
                Sku = log.Sku,
                Message = log.Message,
                Details = log.Details,
                CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(log.CreatedOnUtc, DateTimeKind.Utc)
            }));

        return Json(model);
    }

    #endregion
}
