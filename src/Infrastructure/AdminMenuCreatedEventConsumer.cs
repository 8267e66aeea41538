/*
 * Adds the plugin's entries to the admin menu each time the menu-built event fires.
 * HandleEventAsync returns early when there is no root or the user lacks plugin-management
 * permission. Otherwise it finds or creates a group node and adds a Skroutz node with five child
 * links. It also adds a quick-sync link when a Sales node exists. CreateMenuItemAsync builds each
 * link with a localized title and a system name prefixed by the plugin's system name.
 */
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Marketplace.Skroutz.Infrastructure;

public class AdminMenuCreatedEventConsumer : IConsumer<AdminMenuCreatedEvent>
{
    private readonly ILocalizationService _localizationService;
    private readonly IPermissionService _permissionService;

    public AdminMenuCreatedEventConsumer(
        ILocalizationService localizationService,
        IPermissionService permissionService)
    {
        _localizationService = localizationService;
        _permissionService = permissionService;
    }

    public async Task HandleEventAsync(AdminMenuCreatedEvent eventMessage)
    {
        // There is nothing to attach entries to without a root menu.
        if (eventMessage.RootMenuItem == null)
            return;

        // This is checked before any node is created, so users without permission get neither the
        // group node nor the Skroutz entries.
        if (!await _permissionService.AuthorizeAsync(StandardPermission.Configuration.MANAGE_PLUGINS))
            return;

        var rootMenuItem = eventMessage.RootMenuItem;

        // The lookup comes first so that an existing child with this system name is reused rather
        // than added a second time.
        var companyNode = rootMenuItem.ChildNodes.FirstOrDefault(x => x.SystemName == "zendatra-plugins");

        if (companyNode == null)
        {
            companyNode = new AdminMenuItem
            {
                Visible = true,
                SystemName = "zendatra-plugins",
                Title = "zendatra-plugins",
                IconClass = "far fa-circle"
            };
            rootMenuItem.ChildNodes.Add(companyNode);
        }

        var skroutzMenuItem = new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync(SkroutzDefaults.ResourcePrefix + "Nop.Plugin.Marketplace.Skroutz"),
            Visible = true,
            SystemName = SkroutzDefaults.SystemName,
            IconClass = "nav-icon fas fa-store-alt"
        };

        companyNode.ChildNodes.Add(skroutzMenuItem);

        // Re-sorts the group's children by title after adding, so the Skroutz node's position
        // depends on its localized title. A new list replaces the old collection.
        companyNode.ChildNodes = companyNode.ChildNodes
            .OrderBy(p => p.Title)
            .ToList();

        skroutzMenuItem.ChildNodes.Add(await CreateMenuItemAsync(
            "Nop.Plugin.Marketplace.Skroutz.Dashboard",
            SkroutzDefaults.Admin.DashboardRoute,
            "Dashboard"));

        skroutzMenuItem.ChildNodes.Add(await CreateMenuItemAsync(
            "Nop.Plugin.Marketplace.Skroutz.Accounts",
            SkroutzDefaults.Admin.AccountsRoute,
            "Accounts"));

        skroutzMenuItem.ChildNodes.Add(await CreateMenuItemAsync(
            "Nop.Plugin.Marketplace.Skroutz.Orders",
            SkroutzDefaults.Admin.OrdersRoute,
            "Orders"));

        skroutzMenuItem.ChildNodes.Add(await CreateMenuItemAsync(
            "Nop.Plugin.Marketplace.Skroutz.Logs",
            SkroutzDefaults.Admin.LogsRoute,
            "Logs"));

        skroutzMenuItem.ChildNodes.Add(await CreateMenuItemAsync(
            "Nop.Plugin.Marketplace.Skroutz.Help",
            SkroutzDefaults.Admin.HelpRoute,
            "Help"));

        // Quick sync is added only when a Sales node exists. It points to the same orders route as
        // the Orders link above.
        var salesNode = rootMenuItem.ChildNodes.FirstOrDefault(x => x.SystemName == "Sales");

        if (salesNode != null)
        {
            var quickSyncMenuItem = await CreateMenuItemAsync(
                "Skroutz.marketplace.quicksync",
                SkroutzDefaults.Admin.OrdersRoute,
                "Quick sync");

            quickSyncMenuItem.IconClass = "nav-icon fas fa-store-alt";
            // Limits this item to the same plugin-management permission checked at the start of
            // the method.
            quickSyncMenuItem.PermissionNames = new List<string>
            {
                StandardPermission.Configuration.MANAGE_PLUGINS
            };

            // If the item cannot be inserted after the Orders entry, it is appended to the end of
            // the Sales children instead.
            if (!salesNode.InsertAfter("Orders", quickSyncMenuItem))
                salesNode.ChildNodes.Add(quickSyncMenuItem);
        }
    }

    /// <summary>
    /// The systemName argument becomes a suffix. For example, "Dashboard" yields the plugin's
    /// system name followed by "-Dashboard", which keeps the child system names distinct.
    /// </summary>
    private async Task<AdminMenuItem> CreateMenuItemAsync(
        string resourceName,
        string url,
        string systemName)
    {
        return new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync(SkroutzDefaults.ResourcePrefix + resourceName),
            Url = url,
            Visible = true,
            SystemName = SkroutzDefaults.SystemName + "-" + systemName,
            IconClass = "far fa-dot-circle"
        };
    }
}
