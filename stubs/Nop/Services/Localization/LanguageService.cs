// Stand-in for nopCommerce: languages; written from the plugin's calls.
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Stores;

namespace Nop.Services.Localization;

public interface ILanguageService
{
    /// <summary>Languages by display order: published ones unless showHidden, those mapped to the store when storeId &gt; 0.</summary>
    Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);

    Task<Language> GetLanguageByIdAsync(int languageId);
}

public class LanguageService(IRepository<Language> languageRepository, IStoreMappingService storeMappingService) : ILanguageService
{
    public async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0)
    {
        var query = languageRepository.Table.Where(language => showHidden || language.Published);
        if (storeId > 0)
            query = await storeMappingService.ApplyStoreMapping(query, storeId);

        return await query.OrderBy(language => language.DisplayOrder).ThenBy(language => language.Id).ToListAsync();
    }

    public async Task<Language> GetLanguageByIdAsync(int languageId) =>
        languageId > 0 ? await languageRepository.GetByIdAsync(languageId) : null;
}
