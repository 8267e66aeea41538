namespace MelveVo.Plugin.Marketplace.Skroutz;

/// <summary>
/// Names fixed by the plugin's database schema.
/// </summary>
public static class SkroutzConstants
{
    public const string PluginTableNamePrefix = "ZENDATRA_SkroutzMarketplace_";
}
