// Stand-in for nopCommerce: categories; written from the plugin's calls.
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Localization;

namespace Nop.Services.Catalog;

public interface ICategoryService
{
    Task<Category> GetCategoryByIdAsync(int categoryId);

    /// <summary>The product's category mappings (to published categories only, unless showHidden).</summary>
    Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId, bool showHidden = false);

    /// <summary>The localized names from the root category down to this one, joined with " &gt;&gt; ".</summary>
    Task<string> GetFormattedBreadCrumbAsync(Category category, int languageId = 0);
}

public class CategoryService(IRepository<Category> categoryRepository,
    IRepository<ProductCategory> productCategoryRepository,
    ILocalizationService localizationService) : ICategoryService
{
    public async Task<Category> GetCategoryByIdAsync(int categoryId) =>
        categoryId > 0 ? await categoryRepository.GetByIdAsync(categoryId) : null;

    public async Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId, bool showHidden = false) =>
        await (from pc in productCategoryRepository.Table
               join c in categoryRepository.Table on pc.CategoryId equals c.Id
               where pc.ProductId == productId && !c.Deleted && (showHidden || c.Published)
               orderby pc.DisplayOrder, pc.Id
               select pc).ToListAsync();

    public async Task<string> GetFormattedBreadCrumbAsync(Category category, int languageId = 0)
    {
        var names = new List<string>();
        var visited = new HashSet<int>();

        // walk up the parents; a deleted parent or a loop ends the path
        while (category is { Deleted: false } && visited.Add(category.Id))
        {
            names.Insert(0, await localizationService.GetLocalizedAsync(category, c => c.Name, languageId));
            category = await GetCategoryByIdAsync(category.ParentCategoryId);
        }

        return string.Join(" >> ", names);
    }
}
