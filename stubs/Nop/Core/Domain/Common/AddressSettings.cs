// Stand-in for nopCommerce: address settings; written from the plugin's calls.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Common;

public class AddressSettings : ISettings
{
    public bool StreetAddress2Enabled { get; set; }
}
