// Stand-in for nopCommerce: enum select lists; written from the plugin's calls.
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Services;

public static class EnumExtensions
{
    /// <summary>One item per enum value (value: the number, text: the localized name), the current value selected if asked.</summary>
    public static async Task<IList<SelectListItem>> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true,
        int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct, Enum
    {
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        var items = new List<SelectListItem>();

        foreach (var value in Enum.GetValues<TEnum>())
        {
            var id = Convert.ToInt32(value);
            if (valuesToExclude?.Contains(id) == true)
                continue;

            var text = useLocalization ? await localizationService.GetLocalizedEnumAsync(value) : value.ToString();
            items.Add(new SelectListItem(text, id.ToString(), markCurrentAsSelected && value.Equals(enumObj)));
        }

        return items;
    }
}
