/*
 * Serves the admin pages that list, create, edit and delete Skroutz marketplace accounts, and the
 * buttons that regenerate tokens, send a test webhook and generate a feed. GET actions build an
 * AccountModel through PrepareModelAsync, which copies the stored fields, adds display-only values
 * and fills the dropdown lists. POST actions check that the chosen store exists, copy the posted
 * model onto the entity through MapModelToAccountAsync, save it through the account service and
 * then redirect. When validation fails, the posted model is shown again after its lists are
 * refilled, plus its display-only values on edit, because the form does not post those back. Dates
 * are stored in UTC and converted to the admin's time zone for display, and every public action
 * requires the manage-plugins permission.
 */
using MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using MelveVo.Plugin.Marketplace.Skroutz.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Controllers;

/// <summary>Admin UI: CRUD for Skroutz marketplace accounts.</summary>
public class SkroutzAccountController : BaseAdminController
{
    /// <summary>
    /// Converts between stored UTC timestamps and the current admin's time zone, both for display
    /// and for the posted import start date.
    /// </summary>
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILanguageService _languageService;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IStoreService _storeService;
    protected readonly SkroutzAccountService _accountService;
    protected readonly SkroutzManager _skroutzManager;
    protected readonly SkroutzModelFactory _modelFactory;
    /// <summary>
    /// Used only for the per-account count of waiting orders shown in the list grid.
    /// </summary>
    protected readonly SkroutzOrderService _skroutzOrderService;
    /// <summary>
    /// Used only to read per-account product status counts, for the list grid and for the message
    /// after feed generation.
    /// </summary>
    protected readonly SkroutzProductService _productRowService;

    public SkroutzAccountController(IDateTimeHelper dateTimeHelper,
        ILanguageService languageService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IStoreService storeService,
        SkroutzAccountService accountService,
        SkroutzManager skroutzManager,
        SkroutzModelFactory modelFactory,
        SkroutzOrderService skroutzOrderService,
        SkroutzProductService productRowService)
    {
        _dateTimeHelper = dateTimeHelper;
        _languageService = languageService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _storeService = storeService;
        _accountService = accountService;
        _skroutzManager = skroutzManager;
        _modelFactory = modelFactory;
        _skroutzOrderService = skroutzOrderService;
        _productRowService = productRowService;
    }

    /// <summary>
    /// Fills every dropdown on the create and edit forms, and is called again whenever a posted
    /// model is shown again, since select options are not part of the posted form.
    /// </summary>
    protected async Task PrepareListsAsync(AccountModel model)
    {
        // Stores are appended as name/id pairs, while the enum and courier lists further down are
        // assigned as whole new lists.
        foreach (var store in await _storeService.GetAllStoresAsync())
            model.AvailableStores.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(store.Name, store.Id.ToString()));

        // An extra entry with value "0" is placed ahead of the real languages, so FeedLanguageId 0
        // has its own localized label.
        model.AvailableLanguages.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(
            await _localizationService.GetResourceAsync("Enums.Skroutz.FeedLanguageLm"), "0"));
        // The true argument also includes hidden languages, so an account can target a language
        // that is not published in the storefront.
        foreach (var language in await _languageService.GetAllLanguagesAsync(true))
            model.AvailableLanguages.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(
                $"{language.Name} ({language.LanguageCulture})", language.Id.ToString()));

        // The first argument is false, so the enum member passed here marks nothing as selected
        // and only decides which enum is listed; the items are copied into MVC SelectListItem
        // objects for the view.
        model.AvailableFeedModes = (await FeedMode.Manual.ToSelectListAsync(false, null, true))
            .Select(item => new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(item.Text, item.Value)).ToList();
        model.AvailableProductKeys = (await ProductKey.Id.ToSelectListAsync(false, null, true))
            .Select(item => new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(item.Text, item.Value)).ToList();
        model.AvailableUnknownProductBehaviours = (await UnknownProductBehaviour.CreateUnpublishedProduct.ToSelectListAsync(false, null, true))
            .Select(item => new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(item.Text, item.Value)).ToList();
        // Each courier code serves as both text and value, which is the set MapModelToAccountAsync
        // later accepts for DefaultCourierCode.
        model.AvailableCourierCodes = SkroutzDefaults.CourierCodes
            .Select(code => new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(code, code)).ToList();
    }

    /// <summary>
    /// Sets the values the form shows but never posts back; it runs both for a fresh edit page and
    /// when an invalid edit post is shown again.
    /// </summary>
    protected async Task PrepareReadOnlyValuesAsync(AccountModel model, SkroutzAccount account)
    {
        // Only the presence of each token reaches the model, never its value, so the page never
        // echoes a secret; MapModelToAccountAsync keeps the stored token when the posted field is
        // blank.
        model.HasApiToken = !string.IsNullOrEmpty(account.ApiToken);
        model.HasProductsApiToken = !string.IsNullOrEmpty(account.ProductsApiToken);

        // A missing store gives a null Url, which is passed on as it stands to the URL builders.
        var store = await _storeService.GetStoreByIdAsync(account.StoreId);
        // The plain and gzip feed URLs both come from FeedToken, so regenerating that token
        // changes both.
        model.FeedUrl = SkroutzManager.GetFeedUrl(store?.Url, account.FeedToken, false);
        model.FeedGzUrl = SkroutzManager.GetFeedUrl(store?.Url, account.FeedToken, true);
        model.WebhookUrl = SkroutzManager.GetWebhookUrl(store?.Url, account.WebhookToken);
        // Null timestamps stay null, so the view can show that nothing has happened yet.
        model.LastWebhookReceived = account.LastWebhookReceivedUtc != null
            ? await _dateTimeHelper.ConvertToUserTimeAsync(account.LastWebhookReceivedUtc.Value, DateTimeKind.Utc) : null;
        model.LastFeedGenerated = account.LastFeedGeneratedUtc != null
            ? await _dateTimeHelper.ConvertToUserTimeAsync(account.LastFeedGeneratedUtc.Value, DateTimeKind.Utc) : null;
        model.LastFeedProductCount = account.LastFeedProductCount;
        model.LastFeedSizeBytes = account.LastFeedSizeBytes;

        // Starts empty so the view always has a list, even when no pickup locations are cached.
        model.KnownPickupLocationList = new List<string>();
        // KnownPickupLocations holds a JSON array of objects that have "id" and "name" fields.
        if (!string.IsNullOrWhiteSpace(account.KnownPickupLocations))
        {
            try
            {
                // Array elements that are not objects are skipped, and each object becomes "id
                // name", so {"id":"12","name":"Main"} is listed as "12 Main"; if Parse throws,
                // nothing has been added yet, the list stays empty and the page still renders.
                foreach (var entry in Newtonsoft.Json.Linq.JArray.Parse(account.KnownPickupLocations).OfType<Newtonsoft.Json.Linq.JObject>())
                    model.KnownPickupLocationList.Add(
                        $"{entry.Value<string>("id")} {entry.Value<string>("name")}");
            }
            catch
            {
                // ignore malformed cache
            }
        }
    }

    /// <summary>
    /// Builds the full form model for an existing or newly initialized account: it copies the
    /// persisted settings, then adds display-only values and dropdown lists.
    /// </summary>
    protected async Task<AccountModel> PrepareModelAsync(SkroutzAccount account)
    {
        // ApiToken and ProductsApiToken are left out on purpose; only HasApiToken and
        // HasProductsApiToken, set later, tell the view whether they exist.
        var model = new AccountModel
        {
            Id = account.Id,
            Name = account.Name,
            Active = account.Active,
            StoreId = account.StoreId,
            DisplayOrder = account.DisplayOrder,

            ApiBaseUrl = account.ApiBaseUrl,

            ShopName = account.ShopName,
            RestrictWebhookIps = account.RestrictWebhookIps,
            FeedModeId = account.FeedModeId,
            ProductKeyId = account.ProductKeyId,
            FeedLanguageId = account.FeedLanguageId,
            SizeAttributeNames = account.SizeAttributeNames,
            DefaultManufacturer = account.DefaultManufacturer,
            DefaultCategoryPath = account.DefaultCategoryPath,
            UseSkuAsMpn = account.UseSkuAsMpn,
            RequireEan = account.RequireEan,
            IncludeDescription = account.IncludeDescription,
            IncludeOutOfStock = account.IncludeOutOfStock,
            AvailabilityInStockText = account.AvailabilityInStockText,
            AvailabilityOutOfStockText = account.AvailabilityOutOfStockText,
            MaxImages = account.MaxImages,
            PriceMarkupPercent = account.PriceMarkupPercent,
            StockReserve = account.StockReserve,
            MaxQuantity = account.MaxQuantity,
            DefaultQuantity = account.DefaultQuantity,
            UseProductsApi = account.UseProductsApi,

            ImportOrders = account.ImportOrders,
            ImportOrdersFrom = account.ImportOrdersFromUtc != null
                ? await _dateTimeHelper.ConvertToUserTimeAsync(account.ImportOrdersFromUtc.Value, DateTimeKind.Utc) : null,
            AutoAcceptOrders = account.AutoAcceptOrders,
            RejectWhenOutOfStock = account.RejectWhenOutOfStock,
            DefaultPickupLocationId = account.DefaultPickupLocationId,
            DefaultNumberOfParcels = account.DefaultNumberOfParcels,
            ImportFbsOrders = account.ImportFbsOrders,
            UseOneCustomerForAllOrders = account.UseOneCustomerForAllOrders,
            VirtualCustomerEmail = account.VirtualCustomerEmail,
            UnknownProductBehaviourId = account.UnknownProductBehaviourId,
            UploadInvoicePdf = account.UploadInvoicePdf,
            CreateShipmentFromVoucher = account.CreateShipmentFromVoucher,
            SendSetAsReady = account.SendSetAsReady,
            SendTrackingDetails = account.SendTrackingDetails,
            DefaultCourierCode = account.DefaultCourierCode,
            CourierMapping = account.CourierMapping,
        };

        await PrepareReadOnlyValuesAsync(model, account);
        await PrepareListsAsync(model);
        return model;
    }

    /// <summary>
    /// Copies posted values onto the entity without saving; the callers persist it afterwards, and
    /// blank text fields fall back to SkroutzDefaults values instead of being stored empty.
    /// </summary>
    protected async Task MapModelToAccountAsync(AccountModel model, SkroutzAccount account)
    {
        // A null name stays null, and any other name is trimmed.
        account.Name = model.Name?.Trim();
        account.Active = model.Active;
        account.StoreId = model.StoreId;
        account.DisplayOrder = model.DisplayOrder;

        // All trailing slashes are removed, so "base/v1//" is stored as "base/v1", and a blank
        // field falls back to the default base URL.
        account.ApiBaseUrl = string.IsNullOrWhiteSpace(model.ApiBaseUrl) ? SkroutzDefaults.DefaultApiBaseUrl : model.ApiBaseUrl.Trim().TrimEnd('/');
        // A blank token field means "keep the stored token", because the edit form never receives
        // the current value.
        if (!string.IsNullOrWhiteSpace(model.ApiToken))
            account.ApiToken = model.ApiToken.Trim();
        // A newly posted products token wins over the clear checkbox; only a blank field with the
        // checkbox ticked sets the token to null.
        if (!string.IsNullOrWhiteSpace(model.ProductsApiToken))
            account.ProductsApiToken = model.ProductsApiToken.Trim();
        else if (model.ClearProductsApiToken)
            account.ProductsApiToken = null;

        account.ShopName = model.ShopName?.Trim();
        account.RestrictWebhookIps = model.RestrictWebhookIps;
        account.FeedModeId = model.FeedModeId;
        account.ProductKeyId = model.ProductKeyId;
        account.FeedLanguageId = model.FeedLanguageId;
        // Null becomes an empty string here instead of staying null.
        account.SizeAttributeNames = model.SizeAttributeNames?.Trim() ?? string.Empty;
        account.DefaultManufacturer = model.DefaultManufacturer?.Trim();
        account.DefaultCategoryPath = model.DefaultCategoryPath?.Trim();
        account.UseSkuAsMpn = model.UseSkuAsMpn;
        account.RequireEan = model.RequireEan;
        account.IncludeDescription = model.IncludeDescription;
        account.IncludeOutOfStock = model.IncludeOutOfStock;
        account.AvailabilityInStockText = string.IsNullOrWhiteSpace(model.AvailabilityInStockText) ? SkroutzDefaults.DefaultAvailabilityInStock : model.AvailabilityInStockText.Trim();
        account.AvailabilityOutOfStockText = string.IsNullOrWhiteSpace(model.AvailabilityOutOfStockText) ? SkroutzDefaults.DefaultAvailabilityOutOfStock : model.AvailabilityOutOfStockText.Trim();
        account.MaxImages = model.MaxImages;
        account.PriceMarkupPercent = model.PriceMarkupPercent;
        account.StockReserve = model.StockReserve;
        account.MaxQuantity = model.MaxQuantity;
        account.DefaultQuantity = model.DefaultQuantity;
        // Runs after the token update above, so clearing the products token in this same post also
        // turns UseProductsApi off, and turning the option on without a stored or posted token is
        // ignored.
        account.UseProductsApi = model.UseProductsApi && !string.IsNullOrWhiteSpace(account.ProductsApiToken);

        account.ImportOrders = model.ImportOrders;
        // A posted date is converted from the admin's current time zone to UTC; a blank date keeps
        // the stored value, and if that is null as well, the current time is used, which is what
        // happens when a new account is created with a blank date.
        account.ImportOrdersFromUtc = (model.ImportOrdersFrom != null
            ? _dateTimeHelper.ConvertToUtcTime(model.ImportOrdersFrom.Value, await _dateTimeHelper.GetCurrentTimeZoneAsync())
            : account.ImportOrdersFromUtc) ?? DateTime.UtcNow;
        account.AutoAcceptOrders = model.AutoAcceptOrders;
        account.RejectWhenOutOfStock = model.RejectWhenOutOfStock;
        account.DefaultPickupLocationId = model.DefaultPickupLocationId?.Trim();
        account.DefaultNumberOfParcels = model.DefaultNumberOfParcels;
        account.ImportFbsOrders = model.ImportFbsOrders;
        account.UseOneCustomerForAllOrders = model.UseOneCustomerForAllOrders;
        // A blank email falls back to the default virtual customer address.
        account.VirtualCustomerEmail = string.IsNullOrWhiteSpace(model.VirtualCustomerEmail) ? SkroutzDefaults.DefaultVirtualCustomerEmail : model.VirtualCustomerEmail.Trim();
        account.UnknownProductBehaviourId = model.UnknownProductBehaviourId;
        account.UploadInvoicePdf = model.UploadInvoicePdf;
        account.CreateShipmentFromVoucher = model.CreateShipmentFromVoucher;
        account.SendSetAsReady = model.SendSetAsReady;
        account.SendTrackingDetails = model.SendTrackingDetails;
        // Only a code from SkroutzDefaults.CourierCodes is kept, compared after trimming; any
        // other value is replaced by the default courier code.
        account.DefaultCourierCode = SkroutzDefaults.CourierCodes.Contains(model.DefaultCourierCode?.Trim()) ? model.DefaultCourierCode.Trim() : SkroutzDefaults.DefaultCourierCode;
        // Null becomes an empty string, as with SizeAttributeNames.
        account.CourierMapping = model.CourierMapping?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Turns the manager's connection test result into admin notifications; it runs only after the
    /// account has been saved, so the test uses the values just stored.
    /// </summary>
    protected async Task TestConnectionAsync(SkroutzAccount account)
    {
        var (demoCode, error, warning) = await _skroutzManager.TestConnectionAsync(account);
        // An error suppresses both the success and the warning notifications.
        if (!string.IsNullOrEmpty(error))
        {
            _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.Skroutz.Accounts.TestConnectionFail"), error));
            return;
        }

        // The success text is formatted with demoCode, and a non-empty warning is shown in
        // addition to the success, not instead of it.
        _notificationService.SuccessNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.Skroutz.Accounts.TestConnectionSuccess"), demoCode));
        if (!string.IsNullOrEmpty(warning))
            _notificationService.WarningNotification(warning);
    }

    /// <summary>
    /// Renders only the grid page; the rows are loaded separately by the AccountList POST.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public IActionResult List()
    {
        // Uses the admin's default grid page size, so the first request for rows asks for a page
        // of that size.
        var searchModel = new AccountSearchModel();
        searchModel.SetGridPageSize();
        return View(SkroutzDefaults.ViewPathBase + "/AccountList.cshtml", searchModel);
    }

    /// <summary>
    /// Returns one page of grid rows as JSON; paging happens in memory on the full account list.
    /// </summary>
    [HttpPost, CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> AccountList(AccountSearchModel searchModel)
    {
        var accounts = (await _accountService.GetAllAccountsAsync(false)).ToPagedList(searchModel);
        // Store names are looked up once into a dictionary, and an account whose store is gone
        // gets a null StoreName.
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);
        // Status and waiting-order counts are loaded once for all accounts and then filtered per
        // row, so each row needs no query of its own.
        var counts = await _productRowService.GetStatusCountsAsync();
        var waiting = await _skroutzOrderService.GetWaitingCountsAsync();

        // Each row is projected asynchronously, because enum names and dates need localization and
        // time zone calls.
        var gridModel = await new AccountListModel().PrepareToGridAsync(searchModel, accounts, () =>
            accounts.SelectAwait(async account =>
            {
                var productCounts = new List<string>();
                // Ordered by status, so the text looks like "A: 5 / B: 2"; an account with no
                // product rows gets an empty string.
                foreach (var item in counts.Where(item => item.AccountId == account.Id).OrderBy(item => item.Status))
                    productCounts.Add($"{await _localizationService.GetLocalizedEnumAsync(item.Status)}: {item.Count}");

                // WaitingOrders is 0 when the account has no entry in the waiting-count
                // dictionary.
                return new AccountModel
                {
                    Id = account.Id,
                    Name = SkroutzModelFactory.GetAccountDisplayName(account),
                    Active = account.Active,
                    StoreName = stores.GetValueOrDefault(account.StoreId),
                    FeedMode = await _localizationService.GetLocalizedEnumAsync(account.FeedMode),
                    ProductCounts = string.Join(" / ", productCounts),
                    LastFeedGenerated = account.LastFeedGeneratedUtc != null
                        ? await _dateTimeHelper.ConvertToUserTimeAsync(account.LastFeedGeneratedUtc.Value, DateTimeKind.Utc) : null,
                    LastWebhookReceived = account.LastWebhookReceivedUtc != null
                        ? await _dateTimeHelper.ConvertToUserTimeAsync(account.LastWebhookReceivedUtc.Value, DateTimeKind.Utc) : null,
                    WaitingOrders = waiting.TryGetValue(account.Id, out var count) ? count : 0,
                    DisplayOrder = account.DisplayOrder,
                };
            }));

        return Json(gridModel);
    }

    /// <summary>
    /// Shows the create form with an in-memory account that holds the default settings; nothing is
    /// saved here.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Create()
    {
        // The first store becomes the default, or 0 when the list is empty.
        var stores = await _storeService.GetAllStoresAsync();
        // Sends the defaults through PrepareModelAsync so the create form is built exactly like
        // the edit form; the new account has no tokens, so both token flags come out false.
        var model = await PrepareModelAsync(new SkroutzAccount
        {
            Active = true,
            StoreId = stores.FirstOrDefault()?.Id ?? 0,
            ApiBaseUrl = SkroutzDefaults.DefaultApiBaseUrl,
            RestrictWebhookIps = true,
            FeedMode = FeedMode.Automatic,
            ProductKey = ProductKey.Id,
            SizeAttributeNames = SkroutzDefaults.DefaultSizeAttributeNames,
            UseSkuAsMpn = true,
            RequireEan = false,
            IncludeDescription = true,
            IncludeOutOfStock = false,
            AvailabilityInStockText = SkroutzDefaults.DefaultAvailabilityInStock,
            AvailabilityOutOfStockText = SkroutzDefaults.DefaultAvailabilityOutOfStock,
            MaxImages = SkroutzDefaults.DefaultMaxImages,
            DefaultQuantity = SkroutzDefaults.DefaultQuantity,
            UseProductsApi = false,
            ImportOrders = true,
            AutoAcceptOrders = true,
            RejectWhenOutOfStock = true,
            DefaultNumberOfParcels = SkroutzDefaults.DefaultNumberOfParcels,
            ImportFbsOrders = true,
            UseOneCustomerForAllOrders = true,
            VirtualCustomerEmail = SkroutzDefaults.DefaultVirtualCustomerEmail,
            UnknownProductBehaviour = UnknownProductBehaviour.CreateUnpublishedProduct,
            UploadInvoicePdf = false,
            ImportOrdersFromUtc = DateTime.UtcNow,
            CreateShipmentFromVoucher = true,
            SendSetAsReady = true,
            SendTrackingDetails = true,
            DefaultCourierCode = SkroutzDefaults.DefaultCourierCode,
        });
        return View(SkroutzDefaults.ViewPathBase + "/AccountCreate.cshtml", model);
    }

    /// <summary>
    /// ParameterBasedOnFormName sets continueEditing when the "save-continue" button was used, and
    /// FormValueRequired accepts the post only from one of the three save buttons.
    /// </summary>
    [HttpPost, ParameterBasedOnFormName("save-continue", "continueEditing")]
    [FormValueRequired("save", "save-continue", "save-test")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Create(AccountModel model, bool continueEditing, IFormCollection form)
    {
        // Adds a model-level error, with no field key, when the posted store id matches no store,
        // so the next check fails.
        if (await _storeService.GetStoreByIdAsync(model.StoreId) == null)
            ModelState.AddModelError("", await _localizationService.GetResourceAsync("Plugins.MelveVo.Skroutz.Accounts.StoreMissing"));

        // Only the lists are refilled, since there is no stored account yet to take display-only
        // values from.
        if (!ModelState.IsValid)
        {
            await PrepareListsAsync(model);
            return View(SkroutzDefaults.ViewPathBase + "/AccountCreate.cshtml", model);
        }

        // One timestamp is used for both fields, so a new account starts with equal created and
        // updated times.
        var now = DateTime.UtcNow;
        var account = new SkroutzAccount
        {
            CreatedOnUtc = now,
            UpdatedOnUtc = now,
        };

        // Mapping comes before the insert, and the redirects below use account.Id after
        // InsertAccountAsync has run.
        await MapModelToAccountAsync(model, account);
        await _accountService.InsertAccountAsync(account);
        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.Skroutz.Accounts.Added"));

        // Save-and-test always lands on the edit page, whatever continueEditing says.
        if (form.ContainsKey("save-test"))
        {
            await TestConnectionAsync(account);
            return RedirectToAction("Edit", new { id = account.Id });
        }

        return continueEditing
            ? RedirectToAction("Edit", new { id = account.Id })
            : RedirectToAction("List");
    }

    /// <summary>
    /// An unknown id sends the user back to the list instead of showing an empty form.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Edit(int id)
    {
        var account = await _accountService.GetAccountByIdAsync(id);
        if (account == null)
            return RedirectToAction("List");

        var model = await PrepareModelAsync(account);
        return View(SkroutzDefaults.ViewPathBase + "/AccountEdit.cshtml", model);
    }

    /// <summary>
    /// Handles the edit form the same way as create, but on an account that is loaded again from
    /// the database.
    /// </summary>
    [HttpPost, ParameterBasedOnFormName("save-continue", "continueEditing")]
    [FormValueRequired("save", "save-continue", "save-test")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Edit(AccountModel model, bool continueEditing, IFormCollection form)
    {
        // The account is loaded by the posted hidden Id; if it has been deleted meanwhile, the
        // user goes back to the list.
        var account = await _accountService.GetAccountByIdAsync(model.Id);
        if (account == null)
            return RedirectToAction("List");

        // Same store check as in create, so an account cannot be moved to a store that does not
        // exist.
        if (await _storeService.GetStoreByIdAsync(model.StoreId) == null)
            ModelState.AddModelError("", await _localizationService.GetResourceAsync("Plugins.MelveVo.Skroutz.Accounts.StoreMissing"));

        // Display-only values come from the stored account and the editable fields from the posted
        // model, so the admin's changes are kept on the page that is shown again.
        if (!ModelState.IsValid)
        {
            await PrepareReadOnlyValuesAsync(model, account);
            await PrepareListsAsync(model);
            return View(SkroutzDefaults.ViewPathBase + "/AccountEdit.cshtml", model);
        }

        // Blank token fields keep the stored tokens, as handled in MapModelToAccountAsync.
        await MapModelToAccountAsync(model, account);
        await _accountService.UpdateAccountAsync(account);
        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.Skroutz.Accounts.Updated"));

        // The test runs after the update, so it uses the settings just saved.
        if (form.ContainsKey("save-test"))
        {
            await TestConnectionAsync(account);
            return RedirectToAction("Edit", new { id = account.Id });
        }

        return continueEditing
            ? RedirectToAction("Edit", new { id = account.Id })
            : RedirectToAction("List");
    }

    /// <summary>
    /// Replaces the feed token with a newly generated one and saves it at once.
    /// </summary>
    [HttpPost, CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RegenerateFeedToken(int id)
    {
        var account = await _accountService.GetAccountByIdAsync(id);
        if (account == null)
            return RedirectToAction("List");

        // FeedUrl and FeedGzUrl are built from this token, so both change; the warning
        // notification tells the admin so.
        account.FeedToken = SkroutzAccountService.GenerateToken();
        await _accountService.UpdateAccountAsync(account);
        _notificationService.WarningNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.Skroutz.Accounts.TokenRegenerated"));
        return RedirectToAction("Edit", new { id = account.Id });
    }

    /// <summary>
    /// Replaces the webhook token with a newly generated one and saves it at once.
    /// </summary>
    [HttpPost, CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RegenerateWebhookToken(int id)
    {
        var account = await _accountService.GetAccountByIdAsync(id);
        if (account == null)
            return RedirectToAction("List");

        // WebhookUrl is built from this token, so the displayed webhook URL changes with it.
        account.WebhookToken = SkroutzAccountService.GenerateToken();
        await _accountService.UpdateAccountAsync(account);
        _notificationService.WarningNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.Skroutz.Accounts.TokenRegenerated"));
        return RedirectToAction("Edit", new { id = account.Id });
    }

    /// <summary>
    /// Answers an AJAX button with JSON holding success and message instead of redirecting.
    /// </summary>
    [HttpPost, CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> SendTestWebhook(int id)
    {
        var account = await _accountService.GetAccountByIdAsync(id);
        if (account == null)
            return Json(new { success = false, message = await _localizationService.GetResourceAsync("Plugins.MelveVo.Skroutz.Accounts.Generate.AccountMissing") });

        // A null or empty result means the test webhook was sent; any other string is the error
        // text put into the failure message.
        var error = await _skroutzManager.SendTestWebhookAsync(account);
        if (!string.IsNullOrEmpty(error))
            return Json(new { success = false, message = string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.Skroutz.Accounts.Webhook.SendTestResultFail"), error) });

        return Json(new { success = true, message = await _localizationService.GetResourceAsync("Plugins.MelveVo.Skroutz.Accounts.Webhook.SendTestResultSuccess") });
    }

    /// <summary>
    /// Generates this account's feed on demand and reports the outcome as JSON for an AJAX button.
    /// </summary>
    [HttpPost, CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> GenerateFeed(int id)
    {
        var account = await _accountService.GetAccountByIdAsync(id);
        if (account == null)
            return Json(new { success = false, message = await _localizationService.GetResourceAsync("Plugins.MelveVo.Skroutz.Accounts.Generate.AccountMissing") });

        // The call runs only for this account id; the result reports whether it was busy, any
        // errors, and how many runs succeeded.
        var result = await _skroutzManager.GenerateFeedsAsync(account.Id, true);
        // Being busy, having any error or having zero successes each counts as failure, and the
        // model factory's formatted text becomes the message, its second tuple value unused.
        if (result.IsBusy || result.Errors.Any() || result.Succeeded == 0)
        {
            var (message, _) = await _modelFactory.FormatRunResultAsync(result, "Admin.Catalog.Products.Skroutz.GenerateFeed");
            return Json(new { success = false, message });
        }

        // Reload for the fresh counters.
        account = await _accountService.GetAccountByIdAsync(id);
        // Skipped is the sum of this account's Skipped status counts, so 120 products in the feed
        // and 8 skipped give a message formatted with 120 and 8.
        var counts = await _productRowService.GetStatusCountsAsync();
        var skipped = counts.Where(item => item.AccountId == account.Id && item.Status == SkroutzProductStatus.Skipped).Sum(item => item.Count);

        return Json(new
        {
            success = true,
            message = string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.Skroutz.Accounts.Generate.Message"), account.LastFeedProductCount, skipped),
        });
    }

    /// <summary>
    /// Removes the account together with its generated feed files, then returns to the list.
    /// </summary>
    [HttpPost, CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Delete(int id)
    {
        var account = await _accountService.GetAccountByIdAsync(id);
        if (account == null)
            return RedirectToAction("List");

        // Feed files are located by account id only, so they are removed before the record is
        // deleted.
        _skroutzManager.DeleteFeedFiles(account.Id);
        await _accountService.DeleteAccountAsync(account);
        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.Skroutz.Accounts.Deleted"));

        return RedirectToAction("List");
    }
}
