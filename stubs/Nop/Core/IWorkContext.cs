// Stand-in for nopCommerce: the context of the current request; written from the plugin's calls.
using Nop.Core.Domain.Customers;

namespace Nop.Core;

public interface IWorkContext
{
    Task<Customer> GetCurrentCustomerAsync();
}
