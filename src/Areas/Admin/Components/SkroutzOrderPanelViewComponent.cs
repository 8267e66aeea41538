/*
 * Renders a Skroutz panel on the admin order details page for orders that have a stored Skroutz
 * record. InvokeAsync checks the widget zone and permission, then loads the record and its
 * account. It converts each stored UTC timestamp to the viewer's time zone through
 * ToUserTimeAsync, localizes the enum statuses and formats money with invariant culture. It then
 * appends one row per stored line item. Any failed check returns empty content instead of an
 * error, so the page renders without the panel.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using MelveVo.Plugin.Marketplace.Skroutz.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Services.Common;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Components;

public class SkroutzOrderPanelViewComponent : NopViewComponent
{
    /// <summary>
    /// Services are injected once through the constructor; the Skroutz services supply the order
    /// record, its items, its account and the log count.
    /// </summary>
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILocalizationService _localizationService;
    protected readonly IPermissionService _permissionService;
    protected readonly IProductService _productService;
    protected readonly IWorkContext _workContext;
    protected readonly SkroutzAccountService _accountService;
    protected readonly SkroutzLogService _logService;
    protected readonly SkroutzOrderService _skroutzOrderService;

    public SkroutzOrderPanelViewComponent(
        IDateTimeHelper dateTimeHelper,
        IGenericAttributeService genericAttributeService,
        ILocalizationService localizationService,
        IPermissionService permissionService,
        IProductService productService,
        IWorkContext workContext,
        SkroutzAccountService accountService,
        SkroutzLogService logService,
        SkroutzOrderService skroutzOrderService)
    {
        _dateTimeHelper = dateTimeHelper;
        _genericAttributeService = genericAttributeService;
        _localizationService = localizationService;
        _permissionService = permissionService;
        _productService = productService;
        _workContext = workContext;
        _accountService = accountService;
        _logService = logService;
        _skroutzOrderService = skroutzOrderService;
    }

    /// <summary>
    /// Null passes through unchanged so optional timestamps such as pickup window or PII deletion
    /// stay empty in the view; otherwise the value is treated as UTC and converted to the current
    /// user's time zone.
    /// </summary>
    protected async Task<DateTime?> ToUserTimeAsync(DateTime? utc)
    {
        return utc == null ? null : await _dateTimeHelper.ConvertToUserTimeAsync(utc.Value, DateTimeKind.Utc);
    }

    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        // Answers only the order details block, and only when additionalData is an OrderModel
        // whose Id is not 0; the pattern both tests the type and binds orderModel.
        if (!widgetZone.Equals(AdminWidgetZones.OrderDetailsBlock) || additionalData is not OrderModel { Id: not 0 } orderModel)
            return Content(string.Empty);

        if (!await _permissionService.AuthorizeAsync(SkroutzPermissionProvider.ManageOrders))
            return Content(string.Empty);

        // Orders without a Skroutz record get no panel.
        var record = await _skroutzOrderService.GetByOrderIdAsync(orderModel.Id);
        if (record == null)
            return Content(string.Empty);

        // The account may no longer exist; AccountName is then left null instead of failing.
        var account = await _accountService.GetAccountByIdAsync(record.AccountId);

        var model = new OrderPanelModel
        {
            Id = record.Id,
            OrderId = record.OrderId,
            AccountName = account == null ? null : MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Factories.SkroutzModelFactory.GetAccountDisplayName(account),
            Code = record.Code,
            State = record.State,
            Express = record.Express,
            PlacedOn = await ToUserTimeAsync(record.OrderPlacedUtc),
            ExpiresOn = await ToUserTimeAsync(record.ExpiresAtUtc),
            DispatchUntil = await ToUserTimeAsync(record.DispatchUntilUtc),
            PaymentMethod = record.PaymentMethod,
            PaidByUser = record.PaidByUser,
            Courier = record.Courier,
            CourierVoucherUrl = record.CourierVoucherUrl,
            TrackingCodes = record.TrackingCodes,
            PickupWindowFrom = await ToUserTimeAsync(record.PickupWindowFromUtc),
            PickupWindowTo = await ToUserTimeAsync(record.PickupWindowToUtc),
            PickupAddress = record.PickupAddress,
            NumberOfParcels = record.NumberOfParcels,
            SetAsReadyRequired = record.SetAsReadyRequired,
            IsReadyForDispatch = record.IsReadyForDispatch,
            ShipmentMode = await _localizationService.GetLocalizedEnumAsync(record.ShipmentMode),
            ShipmentStatusId = record.ShipmentStatusId,
            ShipmentStatus = await _localizationService.GetLocalizedEnumAsync(record.ShipmentStatus),
            InvoiceRequested = record.InvoiceRequested,
            InvoiceDocument = record.InvoiceDocument,
            InvoiceStatusId = record.InvoiceStatusId,
            InvoiceStatus = await _localizationService.GetLocalizedEnumAsync(record.InvoiceStatus),
            Commission = record.Commission.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "€",
            Fees = record.Fees,
            LastError = record.LastError,
            PiiDeletedOn = await ToUserTimeAsync(record.PiiDeletedOnUtc),
            LogCount = await _logService.CountByOrderAsync(record.OrderId),
            CanManage = await _permissionService.AuthorizeAsync(SkroutzPermissionProvider.ManageOrders)
        };

        // Items are looked up by the Skroutz record Id, not by the store order Id.
        foreach (var item in await _skroutzOrderService.GetItemsAsync(record.Id))
        {
            // Items not matched to a store product carry ProductId 0 and skip the lookup; a
            // matched id whose product is gone also ends up as 0 in the model through product?.Id
            // ?? 0.
            var product = item.ProductId > 0 ? await _productService.GetProductByIdAsync(item.ProductId) : null;
            model.Items.Add(new OrderPanelItemModel
            {
                LineItemId = item.LineItemId,
                ProductId = product?.Id ?? 0,
                ProductName = item.ProductName,
                ShopUid = item.ShopUid,
                Size = string.IsNullOrEmpty(item.SizeValue) ? null : (item.SizeLabel + ": " + item.SizeValue).Trim(' ', ':'),
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                TotalPrice = item.TotalPrice.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                Decision = item.Decision
            });
        }

        // The hide flag is stored per admin customer as a generic attribute, so collapsing the
        // block is remembered for that user only.
        ViewBag.HideBlock = await _genericAttributeService.GetAttributeAsync<bool>(await _workContext.GetCurrentCustomerAsync(), SkroutzDefaults.HideOrderBlock);

        return View(SkroutzDefaults.ViewPathBase + "/SkroutzOrderPanel.cshtml", model);
    }
}
