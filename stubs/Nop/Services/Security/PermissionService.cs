// Stand-in for nopCommerce: permission checks for the current customer; written from the plugin's calls.
using Nop.Core;
using Nop.Services.Customers;

namespace Nop.Services.Security;

public interface IPermissionService
{
    Task<bool> AuthorizeAsync(string permissionSystemName);
}

/// <summary>
/// No permission records are stored: every permission (admin area, plugin management, the plugin's own
/// permission names) is granted to active customers in the "Administrators" role and refused to everyone else.
/// </summary>
public class PermissionService(ICustomerService customerService, IWorkContext workContext) : IPermissionService
{
    public const string AdministratorsRoleName = "Administrators";

    public async Task<bool> AuthorizeAsync(string permissionSystemName)
    {
        if (string.IsNullOrEmpty(permissionSystemName))
            return false;

        var customer = await workContext.GetCurrentCustomerAsync();
        return customer is { Active: true, Deleted: false }
            && await customerService.IsInCustomerRoleAsync(customer, AdministratorsRoleName);
    }
}
