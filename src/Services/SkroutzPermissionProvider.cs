namespace MelveVo.Plugin.Marketplace.Skroutz.Services;

/// <summary>
/// Permission names of the plugin's admin panels.
/// </summary>
public static class SkroutzPermissionProvider
{
    public const string ManageOrders = "MelveVo.Skroutz.ManageOrders";

    public const string ManageProducts = "MelveVo.Skroutz.ManageProducts";
}
