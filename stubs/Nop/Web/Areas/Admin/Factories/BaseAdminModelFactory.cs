// Stand-in for nopCommerce: fills the admin dropdown lists; written from the plugin's calls.
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Localization;

namespace Nop.Web.Areas.Admin.Factories;

public interface IBaseAdminModelFactory
{
    /// <summary>
    /// Adds the categories (value: id, text: breadcrumb), after an "all" item (value 0) when asked.
    /// </summary>
    Task PrepareCategoriesAsync(IList<SelectListItem> items, bool withSpecialDefaultItem = true, string defaultItemText = null);
}

public class BaseAdminModelFactory(
    ICategoryService categoryService,
    ILocalizationService localizationService,
    IRepository<Category> categoryRepository) : IBaseAdminModelFactory
{
    public async Task PrepareCategoriesAsync(IList<SelectListItem> items, bool withSpecialDefaultItem = true, string defaultItemText = null)
    {
        ArgumentNullException.ThrowIfNull(items);

        if (withSpecialDefaultItem)
            items.Add(new SelectListItem(defaultItemText ?? await localizationService.GetResourceAsync("Admin.Common.All"), "0"));

        var options = new List<SelectListItem>();
        foreach (var category in await categoryRepository.Table.Where(category => !category.Deleted).ToListAsync())
            options.Add(new SelectListItem(await categoryService.GetFormattedBreadCrumbAsync(category), category.Id.ToString()));

        foreach (var option in options.OrderBy(option => option.Text, StringComparer.CurrentCultureIgnoreCase))
            items.Add(option);
    }
}
