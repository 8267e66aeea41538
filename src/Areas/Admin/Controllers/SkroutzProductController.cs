/*
 * Serves the admin pages for an account's marketplace feed rows: a grid filtered by account,
 * status, text and category; bulk and single-product actions on those rows; and a popup for adding
 * catalog products to the feed. The List and ProductAddPopup GET actions render empty pages whose
 * grids then load data through the ProductList and ProductAddPopupList POST actions, which return
 * grid JSON. Bulk actions pass the selected ids straight to SkroutzManager. Single-product actions
 * first turn a product id into the ids of its rows in the account and hand those to the same
 * manager calls. Most actions answer with JSON carrying success and message, and every action
 * requires the manage-plugins permission.
 */
using MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using MelveVo.Plugin.Marketplace.Skroutz.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Catalog;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Controllers;

/// <summary>
/// Represents the Skroutz product controller
/// </summary>
public class SkroutzProductController : BaseAdminController
{
    #region Fields

    protected readonly IBaseAdminModelFactory _baseAdminModelFactory;
    protected readonly ILocalizationService _localizationService;
    protected readonly IProductService _productService;
    protected readonly SkroutzAccountService _accountService;
    protected readonly SkroutzManager _skroutzManager;
    protected readonly SkroutzModelFactory _modelFactory;
    /// <summary>
    /// Store for the plugin's feed rows, separate from the catalog IProductService above; rows are
    /// looked up through it by account and by product.
    /// </summary>
    protected readonly SkroutzProductService _productRowService;

    #endregion

    #region Ctor

    public SkroutzProductController(IBaseAdminModelFactory baseAdminModelFactory,
        ILocalizationService localizationService,
        IProductService productService,
        SkroutzAccountService accountService,
        SkroutzManager skroutzManager,
        SkroutzModelFactory modelFactory,
        SkroutzProductService productRowService)
    {
        _baseAdminModelFactory = baseAdminModelFactory;
        _localizationService = localizationService;
        _productService = productService;
        _accountService = accountService;
        _skroutzManager = skroutzManager;
        _modelFactory = modelFactory;
        _productRowService = productRowService;
    }

    #endregion

    #region Methods

    //list products
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List(int accountId = 0)
    {
        var model = new ProductSearchModel();
        model.SetGridPageSize();

        // The id the factory returns, not the raw argument, becomes the grid's initial account, so
        // the preselected account can differ from the one requested, for example when accountId is
        // 0.
        model.AccountId = await _modelFactory.PrepareAccountsAsync(model.AvailableAccounts, accountId);

        var allText = await _localizationService.GetResourceAsync("Admin.Catalog.Products.List.SearchCategory.All");
        // Status options come from the enum's localized select list and are copied into new
        // SelectListItem objects with the same text and value, so they fit the model's list.
        model.AvailableStatuses = (await SkroutzProductStatus.Included.ToSelectListAsync(false))
            .Select(item => new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(item.Text, item.Value)).ToList();
        // The "All" entry uses value 0, which ProductList treats as no status filter because it
        // only filters when StatusId is greater than 0.
        model.AvailableStatuses.Insert(0, new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(allText, "0"));

        // The true argument adds a default "All" entry at the top of the category list.
        await _baseAdminModelFactory.PrepareCategoriesAsync(model.AvailableCategories, true);

        return View(SkroutzDefaults.ViewPathBase + "/SkroutzProduct/List.cshtml", model);
    }

    //products list
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ProductList(ProductSearchModel searchModel)
    {
        var account = await _accountService.GetAccountByIdAsync(searchModel.AccountId);
        // With no matching account the grid still gets a valid, empty response instead of an
        // error, so the table is simply cleared.
        if (account == null)
            return Json(new ProductListModel().PrepareToGrid(searchModel, new List<SkroutzProductModel>().ToPagedList(searchModel),
                () => new List<SkroutzProductModel>()));

        // Filters of 0 become null so the service skips them; the grid's Page is 1-based while
        // pageIndex is 0-based, e.g. page 3 with size 15 asks for index 2, rows 31 to 45.
        var rows = await _productRowService.SearchAsync(account.Id,
            statusId: searchModel.StatusId > 0 ? searchModel.StatusId : null,
            searchText: searchModel.SearchText,
            categoryId: searchModel.CategoryId > 0 ? searchModel.CategoryId : null,
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        //preload the products the rows reference
        var products = await _productService.GetProductsByIdsAsync(
            rows.Select(row => row.ProductId).Distinct().ToArray());
        // The referenced products are loaded in one call, with duplicate ids removed, and keyed by
        // id so each row's product is found without another query.
        var productDictionary = products.ToDictionary(product => product.Id);

        // Row models are built per row through the factory; GetValueOrDefault hands it null when a
        // row's product was not among those loaded, so such a row is still passed on.
        return Json(await new ProductListModel().PrepareToGridAsync(searchModel, rows,
            () => rows.SelectAwait(async (row) => await _modelFactory.PrepareProductModelAsync(
                row, productDictionary.GetValueOrDefault(row.ProductId)))));
    }

    //exclude selected products
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ExcludeSelected(ICollection<int> selectedIds)
    {
        // Null and empty selections both stop here with a failure message before the manager is
        // called.
        if (selectedIds == null || !selectedIds.Any())
            return await NothingSelectedAsync();

        // The true argument marks the rows excluded; IncludeSelected passes false to the same
        // call, so both share one path.
        var result = await _skroutzManager.SetExcludedAsync(selectedIds.ToList(), true);
        return await RunResultAsync(result, "Admin.Catalog.Products.Skroutz.Exclude");
    }

    //include selected products
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> IncludeSelected(ICollection<int> selectedIds)
    {
        if (selectedIds == null || !selectedIds.Any())
            return await NothingSelectedAsync();

        var result = await _skroutzManager.SetExcludedAsync(selectedIds.ToList(), false);
        return await RunResultAsync(result, "Admin.Catalog.Products.Skroutz.Include");
    }

    //reevaluate selected products
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ReevaluateSelected(ICollection<int> selectedIds)
    {
        if (selectedIds == null || !selectedIds.Any())
            return await NothingSelectedAsync();

        var result = await _skroutzManager.EvaluateRowsAsync(selectedIds.ToList());
        return await RunResultAsync(result, "Admin.Catalog.Products.Skroutz.Reevaluate");
    }

    //send selected products' price and stock
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> SendPriceStockSelected(ICollection<int> selectedIds)
    {
        if (selectedIds == null || !selectedIds.Any())
            return await NothingSelectedAsync();

        var result = await _skroutzManager.SendPriceStockNowAsync(selectedIds.ToList());
        // Apart from the manager call, the resource name is the only thing that differs between
        // the bulk actions' responses; it selects the localized texts for the result.
        return await RunResultAsync(result, "Admin.Catalog.Products.Skroutz.SendPriceStock");
    }

    //generate feed
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> GenerateFeed(int accountId)
    {
        // Works on a whole account, not a selection, so there is no empty check; the account id is
        // passed on without a lookup here.
        var result = await _skroutzManager.GenerateFeedsAsync(accountId, true);
        return await RunResultAsync(result, "Admin.Catalog.Products.Skroutz.GenerateFeed");
    }

    //retry failed batches
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RetryFailedBatches(int accountId)
    {
        // The returned count is the number reported back; the response always says success, even
        // for 0, and the count fills the resource's first format placeholder.
        var count = await _skroutzManager.RetryFailedBatchesAsync(accountId);

        var message = string.Format(await _localizationService.GetResourceAsync(
            "Admin.Catalog.Products.Skroutz.RetryFailedBatches.Done"), count);
        return Json(new { success = true, message });
    }

    //add product popup
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ProductAddPopup(int accountId)
    {
        // Only the account id is carried into the popup; its product list arrives later from
        // ProductAddPopupList.
        var model = new AddProductSearchModel { AccountId = accountId };
        model.SetPopupGridPageSize();

        await _baseAdminModelFactory.PrepareCategoriesAsync(model.AvailableCategories, true);

        return View(SkroutzDefaults.ViewPathBase + "/SkroutzProduct/_ProductAddPopup.cshtml", model);
    }

    //add product popup list
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ProductAddPopupList(AddProductSearchModel searchModel)
    {
        // The account may be null here; the search then falls back to store id 0 and no product is
        // marked as already in the feed.
        var account = await _accountService.GetAccountByIdAsync(searchModel.AccountId);

        // Only simple products are offered, hidden ones included because showHidden is true; the
        // category filter is applied only for a positive id.
        var products = await _productService.SearchProductsAsync(
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize,
            categoryIds: searchModel.SearchCategoryId > 0 ? new List<int> { searchModel.SearchCategoryId } : null,
            storeId: account?.StoreId ?? 0,
            productType: ProductType.SimpleProduct,
            keywords: searchModel.SearchProductName,
            showHidden: true);

        //mark the products already in the feed
        var inFeedProductIds = new HashSet<int>();
        if (account != null)
            foreach (var product in products)
            {
                // One row lookup per product on the current page; a product counts as in the feed
                // when at least one of its rows in this account is not Excluded, so a product with
                // no rows, or only Excluded ones, shows IsInFeed false.
                var rows = await _productRowService.GetRowsByProductAsync(product.Id, account.Id);
                if (rows.Any(row => row.Status != SkroutzProductStatus.Excluded))
                    inFeedProductIds.Add(product.Id);
            }

        // IsInFeed is read from the set built above; the other fields are copied straight from the
        // catalog product.
        var model = new AddProductListModel().PrepareToGrid(searchModel, products,
            () => products.Select(product => new AddProductModel
            {
                Id = product.Id,
                Name = product.Name,
                Sku = product.Sku,
                Gtin = product.Gtin,
                Published = product.Published,
                IsInFeed = inFeedProductIds.Contains(product.Id)
            }));

        return Json(model);
    }

    //add products
    [HttpPost]
    [FormValueRequired("save")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ProductAddPopup(AddProductToFeedModel model)
    {
        // This overload shares its name with the GET popup action and answers only posts carrying
        // the save form value; a null SelectedProductIds is replaced by an empty list so the
        // manager always gets a list.
        var (added, errors) = await _skroutzManager.AddProductsAsync(model.AccountId, model.SelectedProductIds ?? new List<int>());

        ViewBag.RefreshPage = true;
        // The message gets the added count, then the error count, e.g. 5 added with 2 errors fills
        // the placeholders with 5 and 2; the error texts themselves go to ViewBag.Errors.
        ViewBag.Message = string.Format(await _localizationService.GetResourceAsync("Admin.Catalog.Products.Skroutz.AddProducts.Message"),
            added, errors.Count);
        ViewBag.Errors = errors;

        // The view is rendered with a fresh search model instead of the posted one, so the popup
        // starts over with no filters for the same account.
        var searchModel = new AddProductSearchModel { AccountId = model.AccountId };
        searchModel.SetPopupGridPageSize();
        await _baseAdminModelFactory.PrepareCategoriesAsync(searchModel.AvailableCategories, true);

        return View(SkroutzDefaults.ViewPathBase + "/SkroutzProduct/_ProductAddPopup.cshtml", searchModel);
    }

    //add single product (from product edit page)
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> AddProduct(int accountId, int productId)
    {
        // Reuses the bulk add with a one-item list; success means at least one product was added,
        // otherwise the message is the errors joined by newlines, which is empty if the manager
        // returned none.
        var (added, errors) = await _skroutzManager.AddProductsAsync(accountId, new List<int> { productId });
        var message = added > 0
            ? await _localizationService.GetResourceAsync("Admin.Catalog.Products.Skroutz.AddProducts.Added")
            : string.Join(Environment.NewLine, errors);

        return Json(new { success = added > 0, message });
    }

    //exclude single product
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ExcludeProduct(int accountId, int productId)
    {
        // The product id is turned into the ids of its rows in this account first, because
        // SetExcludedAsync is given row ids, as in the bulk actions.
        var result = await _skroutzManager.SetExcludedAsync(await GetProductRowIdsAsync(accountId, productId), true);
        return await RunResultAsync(result, "Admin.Catalog.Products.Skroutz.Exclude");
    }

    //include single product
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> IncludeProduct(int accountId, int productId)
    {
        // Same row lookup as ExcludeProduct, with false to include the rows again.
        var result = await _skroutzManager.SetExcludedAsync(await GetProductRowIdsAsync(accountId, productId), false);
        return await RunResultAsync(result, "Admin.Catalog.Products.Skroutz.Include");
    }

    //reevaluate single product
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ReevaluateProduct(int accountId, int productId)
    {
        var result = await _skroutzManager.EvaluateRowsAsync(await GetProductRowIdsAsync(accountId, productId));
        return await RunResultAsync(result, "Admin.Catalog.Products.Skroutz.Reevaluate");
    }

    //send single product's price and stock
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> SendPriceStockProduct(int accountId, int productId)
    {
        // Unlike the bulk actions, the single-product actions make no empty check, so a product
        // without rows reaches the manager with an empty list and the run result decides the
        // reply.
        var result = await _skroutzManager.SendPriceStockNowAsync(await GetProductRowIdsAsync(accountId, productId));
        return await RunResultAsync(result, "Admin.Catalog.Products.Skroutz.SendPriceStock");
    }

    #endregion

    #region Utilities

    //action result for a manager run
    protected async Task<IActionResult> RunResultAsync(SkroutzRunResult result, string resourceName)
    {
        // The factory turns the run result into a message and a success flag, using resourceName
        // to pick the texts; the tuple comes back as message first, success second.
        var (message, success) = await _modelFactory.FormatRunResultAsync(result, resourceName);
        return Json(new { success, message });
    }

    //action result when nothing is selected
    protected async Task<IActionResult> NothingSelectedAsync()
    {
        // Uses the shared admin text for an empty selection and always reports failure.
        var message = await _localizationService.GetResourceAsync("Admin.Common.NoItemsSelected");
        return Json(new { success = false, message });
    }

    //get row ids of a product in an account
    protected async Task<IList<int>> GetProductRowIdsAsync(int accountId, int productId)
    {
        // Argument order here is product id first, account id second; only the row ids are
        // returned, and the list is empty when the product has no rows in the account.
        var rows = await _productRowService.GetRowsByProductAsync(productId, accountId);
        return rows.Select(row => row.Id).ToList();
    }

    #endregion
}
