// Stand-in for nopCommerce: countries and their states; written from the plugin's calls.
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

public interface ICountryService
{
    Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);
}

public interface IStateProvinceService
{
    Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId);
}

public class CountryService(IRepository<Country> countryRepository) : ICountryService
{
    public async Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode)
    {
        if (string.IsNullOrEmpty(twoLetterIsoCode))
            return null;

        var code = twoLetterIsoCode.ToUpperInvariant();
        return await countryRepository.Table.FirstOrDefaultAsync(country => country.TwoLetterIsoCode.ToUpper() == code);
    }
}

public class StateProvinceService(IRepository<StateProvince> stateProvinceRepository) : IStateProvinceService
{
    /// <summary>
    /// Unlike nopCommerce, unpublished states stay in and the order ignores DisplayOrder.
    /// </summary>
    public async Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId) =>
        await stateProvinceRepository.Table
            .Where(state => state.CountryId == countryId)
            .OrderBy(state => state.Name)
            .ToListAsync();
}
