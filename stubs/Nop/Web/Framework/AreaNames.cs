// Stand-in for nopCommerce: the MVC area names; written from the plugin's calls.
namespace Nop.Web.Framework;

public static class AreaNames
{
    public const string ADMIN = "Admin";
}
