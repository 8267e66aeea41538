/*
 * Checks the plugin's admin configuration model: each numeric setting must fall inside an
 * inclusive range, and the webhook IP allow-list must parse without rejected entries. Every
 * failing rule reports a message fetched from the localization service by resource key.
 */
using System.Linq;
using FluentValidation;
using MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Skroutz.Services;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Validators;

/// <summary>
/// Validates <see cref="ConfigurationModel"/>
/// </summary>
public class ConfigurationValidator : BaseNopValidator<ConfigurationModel>
{
    #region Ctor
    public ConfigurationValidator(ILocalizationService localizationService)
    {
        // Zero passes and there is no upper bound, so only negative values fail this rule.
        RuleFor(model => model.LogRetentionDays)
            .GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Skroutz.Fields.LogRetentionDays.Required"));

        // Both ends are inclusive, so 1 and 365 pass while 0 and 366 fail.
        RuleFor(model => model.PiiRetentionDays)
            .InclusiveBetween(1, 365)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Skroutz.Fields.PiiRetentionDays.Range"));

        RuleFor(model => model.MaxAttempts)
            .InclusiveBetween(1, 100)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Skroutz.Fields.MaxAttempts.Range"));

        RuleFor(model => model.WebhookEventsPerRun)
            .InclusiveBetween(1, 1000)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Skroutz.Fields.WebhookEventsPerRun.Range"));

        RuleFor(model => model.ReconcileOrdersPerRun)
            .InclusiveBetween(1, 1000)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Skroutz.Fields.ReconcileOrdersPerRun.Range"));

        // Accepts intervals from 5 minutes up to 1440 minutes, which is one full day.
        RuleFor(model => model.ReconcileIntervalMinutes)
            .InclusiveBetween(5, 1440)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Skroutz.Fields.ReconcileIntervalMinutes.Range"));

        // The upper limit is the shared batch-size constant, so changing that constant also
        // changes what this form accepts.
        RuleFor(model => model.PriceStockPerRun)
            .InclusiveBetween(1, SkroutzDefaults.MaxProductsPerBatch)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Skroutz.Fields.PriceStockPerRun.Range"));

        // The upper bound of 10240 KB is 10 × 1024 KB.
        RuleFor(model => model.WebhookMaxBodyKb)
            .InclusiveBetween(16, 10240)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Skroutz.Fields.WebhookMaxBodyKb.Range"));

        // The parsed ranges are thrown away; the value passes only when the parser's invalid-entry
        // output is empty, and that Any call is why System.Linq is imported.
        RuleFor(model => model.AllowedWebhookIps)
            .Must(ranges => { SkroutzManager.ParseIpRanges(ranges, out var invalid); return !invalid.Any(); })
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Skroutz.Fields.AllowedWebhookIps.Invalid"));
    }
    #endregion
}
