// Stand-in for nopCommerce: customer settings; written from the plugin's calls.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Customers;

public class CustomerSettings : ISettings
{
    public PasswordFormat DefaultPasswordFormat { get; set; }

    /// <summary>Hash algorithm name for hashed passwords (e.g. "SHA512").</summary>
    public string HashedPasswordFormat { get; set; }
}
