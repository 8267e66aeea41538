/*
 * Plugin-wide limits and retention periods stored as nopCommerce settings, with defaults written
 * at install. The webhook code raises MaxAttempts, WebhookEventsPerRun and ReconcileOrdersPerRun
 * to at least 1 and ReconcileIntervalMinutes to at least 5.
 */
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Marketplace.Skroutz;

/// <summary>
/// Plugin settings shared by all Skroutz accounts.
/// </summary>
public class SkroutzMarketplaceSettings : ISettings
{
    public bool showDebugInfo { get; set; }

    public int LogRetentionDays { get; set; } = 30;

    public int PiiRetentionDays { get; set; } = 90;

    /// <summary>
    /// Number of attempts after which FailEventAsync stops scheduling retries for a webhook event.
    /// </summary>
    public int MaxAttempts { get; set; } = 10;

    public int WebhookEventsPerRun { get; set; } = 100;

    public int ReconcileOrdersPerRun { get; set; } = 50;

    public int ReconcileIntervalMinutes { get; set; } = 60;

    public int PriceStockPerRun { get; set; } = 200;

    public int WebhookMaxBodyKb { get; set; } = 256;

    public string AllowedWebhookIps { get; set; } = SkroutzDefaults.DefaultAllowedWebhookIps;
}
