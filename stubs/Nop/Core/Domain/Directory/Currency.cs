// Stand-in for nopCommerce: a currency and the currency settings; written from the plugin's calls.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Directory;

public class Currency : BaseEntity
{
    public string Name { get; set; }
    public string CurrencyCode { get; set; }

    /// <summary>Units of this currency per unit of the primary store currency.</summary>
    public decimal Rate { get; set; }
}

public class CurrencySettings : ISettings
{
    public int PrimaryStoreCurrencyId { get; set; }
}
