// Stand-in for nopCommerce: customer constants; written from the plugin's calls.
namespace Nop.Core.Domain.Customers;

public static class NopCustomerDefaults
{
    public static string RegisteredRoleName => "Registered";
    public static string GuestsRoleName => "Guests";
}
