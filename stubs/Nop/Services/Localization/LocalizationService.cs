// Stand-in for nopCommerce: locale string resources and localized values; written from the plugin's calls.
using System.Linq.Expressions;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace Nop.Services.Localization;

public interface ILocalizationService
{
    Task<string> GetResourceAsync(string resourceKey);

    Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct, Enum;

    Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector, int? languageId = null)
        where TEntity : BaseEntity;

    /// <summary>Adds or updates the resources (name → value) in every language (or the given one).</summary>
    Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);

    /// <summary>Deletes the resources whose name starts with the prefix.</summary>
    Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
}

/// <summary>
/// Resource names are stored lower-case and looked up case-insensitively; the working language is the first published
/// language, and a resource missing in it is taken from any language. GetLocalizedAsync returns the property value
/// (no localized property values are stored).
/// </summary>
public class LocalizationService(IRepository<LocaleStringResource> resourceRepository, ILanguageService languageService)
    : ILocalizationService
{
    public async Task<string> GetResourceAsync(string resourceKey)
    {
        if (string.IsNullOrWhiteSpace(resourceKey))
            return string.Empty;

        var name = resourceKey.Trim().ToLowerInvariant();
        var languageId = (await languageService.GetAllLanguagesAsync()).FirstOrDefault()?.Id ?? 0;
        var resources = await resourceRepository.Table.Where(r => r.ResourceName.ToLower() == name).ToListAsync();

        return (resources.FirstOrDefault(r => r.LanguageId == languageId) ?? resources.FirstOrDefault())?.ResourceValue ?? resourceKey;
    }

    public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct, Enum
    {
        var key = $"Enums.{typeof(TEnum)}.{enumValue}";
        var result = await GetResourceAsync(key);
        return result == key ? enumValue.ToString() : result;
    }

    public Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector, int? languageId = null)
        where TEntity : BaseEntity
    {
        ArgumentNullException.ThrowIfNull(entity);
        return Task.FromResult(keySelector.Compile()(entity));
    }

    public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
    {
        List<int> languageIds = languageId.HasValue
            ? [languageId.Value]
            : (await languageService.GetAllLanguagesAsync(showHidden: true)).Select(language => language.Id).DefaultIfEmpty(0).ToList();

        foreach (var id in languageIds)
        {
            foreach (var (key, value) in resources)
            {
                var name = key.Trim().ToLowerInvariant();
                var resource = await resourceRepository.Table.FirstOrDefaultAsync(r => r.LanguageId == id && r.ResourceName.ToLower() == name);
                if (resource is null)
                    await resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = id, ResourceName = name, ResourceValue = value });
                else
                {
                    resource.ResourceValue = value;
                    await resourceRepository.UpdateAsync(resource);
                }
            }
        }
    }

    public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
    {
        var prefix = resourceNamePrefix.Trim().ToLowerInvariant();
        await resourceRepository.DeleteAsync(r => (languageId == null || r.LanguageId == languageId) && r.ResourceName.ToLower().StartsWith(prefix));
    }
}
