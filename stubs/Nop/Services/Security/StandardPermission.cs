// Stand-in for nopCommerce: the standard permission names; written from the plugin's calls.
namespace Nop.Services.Security;

public static class StandardPermission
{
    public static class Configuration
    {
        public const string MANAGE_PLUGINS = "Configuration.ManagePlugins";
    }
}
