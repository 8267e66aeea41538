// Stand-in for nopCommerce: tax settings and the tax display type; written from the plugin's calls.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Tax;

public enum TaxDisplayType
{
    IncludingTax = 0,
    ExcludingTax = 10
}

public class TaxSettings : ISettings
{
    public TaxDisplayType TaxDisplayType { get; set; }
    public bool PricesIncludeTax { get; set; }
}
