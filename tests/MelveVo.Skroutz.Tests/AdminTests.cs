/*
 * Drives the plugin's admin pages through the fixture's HTTP client and checks the results against
 * settings, logs and localized resources, which it reads back through fresh service scopes. The
 * configure test posts a full settings form and rereads the stored settings. It then restores the
 * original settings in a finally block, so later tests in the shared collection see them
 * unchanged. The log test seeds rows with a unique search text, so the filtered grid counts only
 * its own entries.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Marketplace.Skroutz;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using MelveVo.Plugin.Marketplace.Skroutz.Services;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace MelveVo.Skroutz.Tests;

[Collection(SkroutzCollection.Name)]
public class AdminTests(SkroutzFixture fixture)
{
    /// <summary>
    /// Fails the test on any status other than 200. A refused form still comes back as 200, with
    /// the validation message in the HTML.
    /// </summary>
    async Task<string> PostAsync(string url, IDictionary<string, string> form)
    {
        using var response = await fixture.Client.PostAsync(url, new FormUrlEncodedContent(form));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Each call opens and disposes its own scope, so a read after a post sees what the server
    /// stored.
    /// </summary>
    async Task<SkroutzMarketplaceSettings> LoadSettingsAsync()
    {
        await using var scope = fixture.Scope();
        return await fixture.Get<SkroutzManager>(scope).LoadSettingsAsync();
    }

    [Fact]
    public async Task ConfigureSavesValidSettingsAndRefusesMaxAttemptsZero()
    {
        var original = await LoadSettingsAsync();
        // Only MaxAttempts varies. AllowedWebhookIps is copied from the current settings, so
        // saving does not change it.
        Dictionary<string, string> Form(int maxAttempts) => new()
        {
            ["showDebugInfo"] = "true", ["LogRetentionDays"] = "11", ["PiiRetentionDays"] = "30",
            ["MaxAttempts"] = maxAttempts.ToString(), ["WebhookEventsPerRun"] = "50", ["ReconcileOrdersPerRun"] = "60",
            ["ReconcileIntervalMinutes"] = "15", ["PriceStockPerRun"] = "70", ["WebhookMaxBodyKb"] = "128",
            ["AllowedWebhookIps"] = original.AllowedWebhookIps, ["save"] = "save"
        };
        try
        {
            Assert.Contains("notification-Success", await PostAsync("/Admin/Skroutz/Configure", Form(7)));
            var saved = await LoadSettingsAsync();
            Assert.Equal((true, 11, 30, 7, 50, 60, 15, 70, 128), (saved.showDebugInfo, saved.LogRetentionDays, saved.PiiRetentionDays, saved.MaxAttempts,
                saved.WebhookEventsPerRun, saved.ReconcileOrdersPerRun, saved.ReconcileIntervalMinutes, saved.PriceStockPerRun, saved.WebhookMaxBodyKb));

            // With MaxAttempts 0 the page must show the localized range message. The stored value
            // must stay at 7 from the first save, so a refused form writes nothing.
            var html = await PostAsync("/Admin/Skroutz/Configure", Form(0));
            await using (var scope = fixture.Scope())
                Assert.Contains(await fixture.Get<ILocalizationService>(scope).GetResourceAsync("MelveVo.Skroutz.Fields.MaxAttempts.Range"), html);
            Assert.Equal(7, (await LoadSettingsAsync()).MaxAttempts);
        }
        finally
        {
            // Restores the settings loaded before the test even when an assertion fails, because
            // the fixture is shared across the collection.
            await using var scope = fixture.Scope();
            await fixture.Get<ISettingService>(scope).SaveSettingAsync(original);
        }
    }

    [Fact]
    public async Task LogListFiltersByLevel()
    {
        var page = await fixture.Client.GetStringAsync(SkroutzDefaults.Admin.LogsRoute);
        // Singleline lets the lazy .*? cross line breaks, so the match spans the whole select up
        // to its first closing tag.
        var levelFilter = Regex.Match(page, "<select[^>]*LogLevelId.*?</select>", RegexOptions.Singleline).Value;
        // Expects one option per distinct level plus one extra option; for example, three distinct
        // levels give four options. Distinct keeps enum members that share a value from being
        // counted twice.
        Assert.Equal(Enum.GetValues<SkroutzLogLevel>().Distinct().Count() + 1, Regex.Matches(levelFilter, "<option").Count);

        // A fresh GUID makes the search text unique, so rows written by other tests cannot match.
        var text = "log-filter " + Guid.NewGuid().ToString("N");
        await using (var scope = fixture.Scope())
            foreach (var level in new[] { SkroutzLogLevel.Info, SkroutzLogLevel.Warning, SkroutzLogLevel.Error, SkroutzLogLevel.Warning })
                await fixture.Get<SkroutzLogService>(scope).LogAsync(null, SkroutzLogType.Connection, level, text);

        // Of the four seeded rows (Info, Warning, Error, Warning), exactly the two warnings must
        // come back.
        var json = JsonDocument.Parse(await PostAsync("/Admin/Skroutz/LogList", new Dictionary<string, string>
        {
            ["Draw"] = "1", ["Start"] = "0", ["Length"] = "50", ["LogLevelId"] = ((int)SkroutzLogLevel.Warning).ToString(), ["SearchText"] = text
        })).RootElement;

        var rows = json.GetProperty("data").EnumerateArray().ToList();
        Assert.Equal(2, rows.Count);
        Assert.All(rows, row => Assert.Equal((int)SkroutzLogLevel.Warning, row.GetProperty("logLevelId").GetInt32()));
    }

    [Fact]
    public async Task AdminMenuShowsThePluginEntries()
    {
        var html = await fixture.Client.GetStringAsync("/Admin");

        // OrdersRoute appears twice, once titled Orders and once Skroutz orders, so the menu must
        // hold two links to that route.
        foreach (var (url, title) in new[] { (SkroutzDefaults.Admin.DashboardRoute, "Dashboard"), (SkroutzDefaults.Admin.AccountsRoute, "Accounts"),
                     (SkroutzDefaults.Admin.OrdersRoute, "Orders"), (SkroutzDefaults.Admin.LogsRoute, "Logs"), (SkroutzDefaults.Admin.OrdersRoute, "Skroutz orders") })
            Assert.Contains($"<a href=\"{url}\">{title}</a>", html);
    }
}
