// Stand-in for nopCommerce: a country and its state/provinces; written from the plugin's calls.
namespace Nop.Core.Domain.Directory;

public class Country : BaseEntity
{
    public string Name { get; set; }
    public string TwoLetterIsoCode { get; set; }
}

public class StateProvince : BaseEntity
{
    public int CountryId { get; set; }
    public string Name { get; set; }
    public int DisplayOrder { get; set; }
}
