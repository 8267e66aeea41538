/*
 * Renders a Skroutz panel on the admin product details page, with one section per active Skroutz
 * account. For each account it takes the first stored product row and prepares it through
 * SkroutzModelFactory. When there is no row, it asks SkroutzFeedBuilder why the product is
 * ineligible for the feed. The panel is omitted when the zone, model, permission, product or
 * active accounts are missing.
 */
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using MelveVo.Plugin.Marketplace.Skroutz.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Components;

public class SkroutzProductPanelViewComponent : NopViewComponent
{
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly IPermissionService _permissionService;
    protected readonly IProductService _productService;
    protected readonly IWorkContext _workContext;
    protected readonly SkroutzAccountService _accountService;
    protected readonly SkroutzFeedBuilder _feedBuilder;
    protected readonly SkroutzLogService _logService;
    protected readonly SkroutzModelFactory _modelFactory;
    protected readonly SkroutzProductService _productRowService;

    public SkroutzProductPanelViewComponent(
        IGenericAttributeService genericAttributeService,
        IPermissionService permissionService,
        IProductService productService,
        IWorkContext workContext,
        SkroutzAccountService accountService,
        SkroutzFeedBuilder feedBuilder,
        SkroutzLogService logService,
        SkroutzModelFactory modelFactory,
        SkroutzProductService productRowService)
    {
        _genericAttributeService = genericAttributeService;
        _permissionService = permissionService;
        _productService = productService;
        _workContext = workContext;
        _accountService = accountService;
        _feedBuilder = feedBuilder;
        _logService = logService;
        _modelFactory = modelFactory;
        _productRowService = productRowService;
    }

    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        // Answers only the product details block for a ProductModel whose Id is not 0.
        if (!widgetZone.Equals(AdminWidgetZones.ProductDetailsBlock) || additionalData is not ProductModel { Id: not 0 } productModel)
            return Content(string.Empty);

        if (!await _permissionService.AuthorizeAsync(SkroutzPermissionProvider.ManageProducts))
            return Content(string.Empty);

        var product = await _productService.GetProductByIdAsync(productModel.Id);
        // Only active accounts get a section; with none, the panel is not shown at all.
        var accounts = (await _accountService.GetAllAccountsAsync(false)).Where(account => account.Active).ToList();

        if (product == null || !accounts.Any())
            return Content(string.Empty);

        var model = new ProductPanelModel
        {
            ProductId = product.Id,
            ProductName = product.Name,
            LogCount = await _logService.CountByProductAsync(product.Id)
        };

        foreach (var account in accounts)
        {
            // Only the first row per product and account is shown; any further rows are ignored.
            var row = (await _productRowService.GetRowsByProductAsync(product.Id, account.Id)).FirstOrDefault();

            var accountModel = new ProductPanelAccountModel
            {
                AccountId = account.Id,
                AccountName = MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Factories.SkroutzModelFactory.GetAccountDisplayName(account),
                UseProductsApi = account.UseProductsApi && !string.IsNullOrWhiteSpace(account.ProductsApiToken),
                Row = row == null ? null : await _modelFactory.PrepareProductModelAsync(row, product)
            };

            // An ineligibility reason is sought only when no row exists; a product with a row is
            // shown as it is.
            if (row == null)
            {
                accountModel.IneligibilityReason = await _feedBuilder.GetIneligibilityReasonAsync(account, product);
                // When the feed builder gives no reason but the product has no value for the
                // account's configured product key, a fixed message naming that key is set,
                // telling the admin the product is not sent to the feed.
                if (string.IsNullOrEmpty(accountModel.IneligibilityReason) && string.IsNullOrEmpty(SkroutzFeedBuilder.GetProductKeyValue(account.ProductKey, product)))
                    accountModel.IneligibilityReason = $"Προιόν χωρίς τιμή {account.ProductKey} (δεν αποστέλλεται στο feed).";
            }

            model.Accounts.Add(accountModel);
        }

        // Read per current admin customer, like the order panel's flag, but under its own key.
        ViewBag.HideBlock = await _genericAttributeService.GetAttributeAsync<bool>(await _workContext.GetCurrentCustomerAsync(), SkroutzDefaults.HideProductBlock);

        return View(SkroutzDefaults.ViewPathBase + "/SkroutzProductPanel.cshtml", model);
    }
}
