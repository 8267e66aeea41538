/*
 * Holds the plugin's admin settings form: license details, the log mode choice with its options,
 * retention and per-run batch limits, webhook limits, account counts and a status row per schedule
 * task. Flags on the model let whoever fills it hide the general, tasks or license block, and
 * ScheduleTaskInfoModel carries one row of task status.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models;

/// <summary>
/// Represents the plugin configuration model.
/// </summary>
public record ConfigurationModel : BaseNopModel
{
    #region Ctor

    /// <summary>
    /// Both lists start empty rather than null, so a view can iterate them before anything is
    /// added; the other properties keep their defaults of false, zero or null.
    /// </summary>
    public ConfigurationModel()
    {
        AvailableLogModes = [];
        ScheduleTasks = [];
    }

    #endregion

    #region Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Settings.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Settings.SerialNumber")]
    public string SerialNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Settings.StoreUrl")]
    public string StoreUrl { get; set; }

    public LicenseStatus LicenseStatus { get; set; }

    public string TrialPeriodEnd { get; set; }

    /// <summary>
    /// LogModeId stores only the chosen option's id, and its options come from AvailableLogModes,
    /// which stays empty until filled.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Fields.LogMode")]
    public int LogModeId { get; set; }
    public IList<SelectListItem> AvailableLogModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Fields.LogRetentionDays")]
    public int LogRetentionDays { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Fields.PiiRetentionDays")]
    public int PiiRetentionDays { get; set; }

    /// <summary>
    /// None of these integer settings carry range or validation attributes here, so zero or
    /// negative values pass through the model unchanged.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Fields.MaxAttempts")]
    public int MaxAttempts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Fields.WebhookEventsPerRun")]
    public int WebhookEventsPerRun { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Fields.ReconcileOrdersPerRun")]
    public int ReconcileOrdersPerRun { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Fields.ReconcileIntervalMinutes")]
    public int ReconcileIntervalMinutes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Fields.PriceStockPerRun")]
    public int PriceStockPerRun { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Fields.WebhookMaxBodyKb")]
    public int WebhookMaxBodyKb { get; set; }

    /// <summary>
    /// Kept as one raw string; this model does no splitting or parsing of addresses.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Fields.AllowedWebhookIps")]
    public string AllowedWebhookIps { get; set; }

    public int AccountCount { get; set; }
    public int ActiveAccountCount { get; set; }

    public IList<ScheduleTaskInfoModel> ScheduleTasks { get; set; }

    /// <summary>
    /// All three flags default to false, so every block shows unless one is set.
    /// </summary>
    public bool HideGeneralBlock { get; set; }
    public bool HideTasksBlock { get; set; }
    public bool HideLicenseBlock { get; set; }

    #endregion
}

/// <summary>
/// Represents a single schedule task information
/// </summary>
public record ScheduleTaskInfoModel : BaseNopModel
{
    public string Name { get; set; }
    public bool Exists { get; set; }
    public bool Enabled { get; set; }
    public int IntervalMinutes { get; set; }
    /// <summary>
    /// These times are nullable, so null stands for no recorded start or success.
    /// </summary>
    public DateTime? LastStart { get; set; }
    public DateTime? LastSuccess { get; set; }
    public string RunButtonName { get; set; }
}
