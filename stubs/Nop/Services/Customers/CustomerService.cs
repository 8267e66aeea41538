// Stand-in for nopCommerce: customers, roles and passwords; written from the plugin's calls.
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Customers;

public interface ICustomerService
{
    Task<Customer> GetCustomerByEmailAsync(string email);

    Task InsertCustomerAsync(Customer customer);

    Task UpdateCustomerAsync(Customer customer);

    Task InsertCustomerPasswordAsync(CustomerPassword customerPassword);

    /// <summary>The system customer the background tasks run as; created on first use.</summary>
    Task<Customer> GetOrCreateBackgroundTaskUserAsync();

    Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName);

    Task InsertCustomerRoleAsync(CustomerRole customerRole);

    /// <summary>The customer's roles (active ones unless showHidden).</summary>
    Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer, bool showHidden = false);

    Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true);

    Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping);

    Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role);
}

public class CustomerService(IRepository<Customer> customerRepository,
    IRepository<CustomerPassword> customerPasswordRepository,
    IRepository<CustomerRole> customerRoleRepository,
    IRepository<CustomerCustomerRoleMapping> customerRoleMappingRepository) : ICustomerService
{
    public const string BackgroundTaskCustomerName = "BackgroundTask";

    public async Task<Customer> GetCustomerByEmailAsync(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return null;

        // nopCommerce compares the e-mail as given, without trimming or lower-casing it first.
        var value = email.Trim().ToLowerInvariant();
        return await customerRepository.Table.Where(customer => customer.Email.ToLower() == value)
            .OrderBy(customer => customer.Id).FirstOrDefaultAsync();
    }

    public Task InsertCustomerAsync(Customer customer) => customerRepository.InsertAsync(customer);

    public Task UpdateCustomerAsync(Customer customer) => customerRepository.UpdateAsync(customer);

    public Task InsertCustomerPasswordAsync(CustomerPassword customerPassword) => customerPasswordRepository.InsertAsync(customerPassword);

    public async Task<Customer> GetOrCreateBackgroundTaskUserAsync()
    {
        var customer = await customerRepository.Table.FirstOrDefaultAsync(c => c.SystemName == BackgroundTaskCustomerName);
        if (customer is not null)
            return customer;

        var now = DateTime.UtcNow;
        // Unlike nopCommerce, IsSystemAccount is not set on the new background-task record.
        customer = new Customer
        {
            CustomerGuid = Guid.NewGuid(),
            Email = "builtin@background-task-record.com",
            AdminComment = "Built-in system record used for background tasks",
            Active = true,
            SystemName = BackgroundTaskCustomerName,
            CreatedOnUtc = now,
            LastActivityDateUtc = now
        };
        await InsertCustomerAsync(customer);

        var guestRole = await GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.GuestsRoleName);
        // A missing guest role is skipped here; nopCommerce throws instead.
        if (guestRole is not null)
            await AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping { CustomerId = customer.Id, CustomerRoleId = guestRole.Id });

        return customer;
    }

    public async Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName) =>
        string.IsNullOrWhiteSpace(systemName)
            ? null
            : await customerRoleRepository.Table.Where(role => role.SystemName == systemName).OrderBy(role => role.Id).FirstOrDefaultAsync();

    public Task InsertCustomerRoleAsync(CustomerRole customerRole) => customerRoleRepository.InsertAsync(customerRole);

    public async Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer, bool showHidden = false)
    {
        ArgumentNullException.ThrowIfNull(customer);

        return await (from role in customerRoleRepository.Table
                      join mapping in customerRoleMappingRepository.Table on role.Id equals mapping.CustomerRoleId
                      where mapping.CustomerId == customer.Id && (showHidden || role.Active)
                      select role).ToListAsync();
    }

    public async Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true)
    {
        ArgumentNullException.ThrowIfNull(customer);

        return (await GetCustomerRolesAsync(customer, !onlyActiveCustomerRoles))
            .Any(role => string.Equals(role.SystemName, customerRoleSystemName, StringComparison.InvariantCultureIgnoreCase));
    }

    public Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping) => customerRoleMappingRepository.InsertAsync(roleMapping);

    public async Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role)
    {
        ArgumentNullException.ThrowIfNull(customer);
        ArgumentNullException.ThrowIfNull(role);

        await customerRoleMappingRepository.DeleteAsync(mapping => mapping.CustomerId == customer.Id && mapping.CustomerRoleId == role.Id);
    }
}
