/*
 * Admin MVC controller for marketplace orders and incoming webhook events, every action gated by
 * the MANAGE_PLUGINS permission. List and Events render search pages and fill their dropdowns, and
 * OrderList and EventList answer the grids' paged POSTs. The grid actions run a service search,
 * load accounts, stores and shop orders once into dictionaries, then build each row from those
 * lookups. The bulk actions check the posted id selection, hand the work to SkroutzManager and
 * return a JSON object with success and message fields. That reply comes from RunResultAsync,
 * NothingSelectedAsync or an inline equivalent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using MelveVo.Plugin.Marketplace.Skroutz.Services;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Controllers
{
    /// <summary>
    /// Each POST action answers with JSON rather than a view, and all of them use the same
    /// two-field shape, so a failure is reported as success false with a localized message, not as
    /// an HTTP error.
    /// </summary>
    public class SkroutzOrderController : BaseAdminController
    {
        protected readonly IDateTimeHelper _dateTimeHelper;
        protected readonly ILocalizationService _localizationService;
        protected readonly IOrderService _orderService;
        protected readonly IStoreService _storeService;

        protected readonly SkroutzAccountService _accountService;
        protected readonly SkroutzManager _skroutzManager;
        protected readonly SkroutzModelFactory _modelFactory;
        protected readonly SkroutzOrderService _skroutzOrderService;
        protected readonly SkroutzWebhookService _webhookService;

        /// <summary>
        /// Only stores the injected services; no work happens here, so every lookup is done per
        /// action call.
        /// </summary>
        public SkroutzOrderController(IDateTimeHelper dateTimeHelper,
            ILocalizationService localizationService,
            IOrderService orderService,
            IStoreService storeService,
            SkroutzAccountService accountService,
            SkroutzManager skroutzManager,
            SkroutzModelFactory modelFactory,
            SkroutzOrderService skroutzOrderService,
            SkroutzWebhookService webhookService)
        {
            _dateTimeHelper = dateTimeHelper;
            _localizationService = localizationService;
            _orderService = orderService;
            _storeService = storeService;

            _accountService = accountService;
            _skroutzManager = skroutzManager;
            _modelFactory = modelFactory;
            _skroutzOrderService = skroutzOrderService;
            _webhookService = webhookService;
        }

        /// <summary>
        /// Send the outcome of a bulk operation back to the grid as a JSON success / error
        /// envelope.
        /// </summary>
        protected async Task<IActionResult> RunResultAsync(SkroutzRunResult result, string resourceName)
        {
            (var message, var success) = await _modelFactory.FormatRunResultAsync(result, resourceName);

            // Both the message and the success flag come from the model factory, so whether a
            // partly failed run counts as success is decided there, not in this controller.
            return Json(new
            {
                success = success,
                message = message
            });
        }

        /// <summary>
        /// Shared early exit for the bulk actions when the grid posts no ids; it returns success
        /// false without calling SkroutzManager at all.
        /// </summary>
        protected async Task<IActionResult> NothingSelectedAsync()
        {
            var message = await _localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Skroutz.NothingSelected");

            return Json(new
            {
                success = false,
                message = message
            });
        }

        #region Orders

        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> List()
        {
            var allText = await _localizationService.GetResourceAsync("Admin.Common.All");
            var model = new OrderSearchModel();
            model.SetGridPageSize();

            // The same account list feeds two dropdowns: the filter shows every returned account,
            // while the import dropdown only gets active ones, so an inactive account can be
            // searched but not picked for import by code.
            var accounts = await _accountService.GetAllAccountsAsync(false);

            // The "0" value stands for no account filter, because OrderList only passes AccountId
            // on when it is above zero.
            model.AvailableAccounts.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(allText, "0"));
            foreach (var account in accounts)
            {
                model.AvailableAccounts.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(
                    SkroutzModelFactory.GetAccountDisplayName(account), account.Id.ToString()));

                if (account.Active)
                    model.AvailableImportAccounts.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(
                        SkroutzModelFactory.GetAccountDisplayName(account), account.Id.ToString()));
            }

            //Skroutz order states
            model.AvailableStates.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(allText, string.Empty));
            // Fixed list of remote state strings; text and value are the same, so the chosen
            // string is posted back unchanged. The All entry above it posts an empty string, and
            // that empty string reaches SearchAsync as is.
            foreach (var state in new[]
            {
                "pending", "accepted", "rejected", "shipped", "completed", "returned", "cancelled", "refused", "not_delivered", "failed", "alternative"
            })
            {
                model.AvailableStates.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(state, state));
            }

            // The enum member passed to ToSelectListAsync only selects the enum type, and false
            // means no item is marked selected. The items are then copied into new SelectListItem
            // objects with just text and value.
            model.AvailableImportStatuses = (await SkroutzOrderImportStatus.Imported.ToSelectListAsync(false,
                    useLocalization: true))
                .Select(item => new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(item.Text, item.Value)).ToList();
            // All goes to the top with value "0", which OrderList maps to no status filter; a
            // status whose value is 0 therefore could not be chosen as a filter.
            model.AvailableImportStatuses.Insert(0, new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(allText, "0"));

            // NotRequired is dropped by comparing each item's string value with the enum's integer
            // value turned into text; the remaining shipment statuses stay in enum order.
            model.AvailableShipmentStatuses = (await SkroutzShipmentStatus.Pending.ToSelectListAsync(false,
                    useLocalization: true))
                .Where(item => item.Value != ((int)SkroutzShipmentStatus.NotRequired).ToString())
                .Select(item => new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(item.Text, item.Value)).ToList();
            model.AvailableShipmentStatuses.Insert(0, new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(allText, "0"));

            // Same filtering as the shipment list: the NotRequired invoice status is left out of
            // the options.
            model.AvailableInvoiceStatuses = (await SkroutzInvoiceStatus.Pending.ToSelectListAsync(false,
                    useLocalization: true))
                .Where(item => item.Value != ((int)SkroutzInvoiceStatus.NotRequired).ToString())
                .Select(item => new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(item.Text, item.Value)).ToList();
            model.AvailableInvoiceStatuses.Insert(0, new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(allText, "0"));

            return View(SkroutzDefaults.ViewPathBase + "/SkroutzOrder/List.cshtml", model);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> OrderList(OrderSearchModel searchModel)
        {
            // The admin user's time zone is needed because the date pickers post local dates while
            // the search works on UTC.
            var timeZoneInfo = await _dateTimeHelper.GetCurrentTimeZoneAsync();

            // Zero or negative ids become null so the search does not filter on them, and the
            // 1-based grid page becomes a 0-based page index. PlacedTo is moved forward by one day
            // after conversion, so a To date of day D becomes local midnight of D+1. Orders placed
            // later on day D then still fall before the bound.
            var orders = await _skroutzOrderService.SearchAsync(
                accountId: searchModel.AccountId > 0 ? searchModel.AccountId : null,
                state: searchModel.State,
                importStatusId: searchModel.ImportStatusId > 0 ? searchModel.ImportStatusId : null,
                shipmentStatusId: searchModel.ShipmentStatusId > 0 ? searchModel.ShipmentStatusId : null,
                invoiceStatusId: searchModel.InvoiceStatusId > 0 ? searchModel.InvoiceStatusId : null,
                code: searchModel.Code,
                orderId: searchModel.OrderId > 0 ? searchModel.OrderId : null,
                placedFromUtc: searchModel.PlacedFrom.HasValue
                    ? _dateTimeHelper.ConvertToUtcTime(searchModel.PlacedFrom.Value, timeZoneInfo)
                    : null,
                placedToUtc: searchModel.PlacedTo.HasValue
                    ? _dateTimeHelper.ConvertToUtcTime(searchModel.PlacedTo.Value, timeZoneInfo).AddDays(1)
                    : null,
                pageIndex: searchModel.Page - 1, pageSize: searchModel.PageSize);

            // Accounts and stores are loaded once per request into dictionaries keyed by id, so
            // building each row is a memory lookup rather than a query per row.
            var accounts = (await _accountService.GetAllAccountsAsync(false))
                .ToDictionary(account => account.Id);

            var stores = (await _storeService.GetAllStoresAsync())
                .ToDictionary(store => store.Id, store => store.Name);

            //the nopCommerce order number (CustomOrderNumber) is shown next to the order
            var orderIds = orders.Where(record => record.OrderId > 0)
                .Select(record => record.OrderId).Distinct().ToArray();
            var orderById = (await _orderService.GetOrdersByIdsAsync(orderIds))
                .ToDictionary(order => order.Id);

            // PrepareToGridAsync takes the paged result for the totals and the delegate to build
            // the rows. GetValueOrDefault yields null for a missing account, order or store, and
            // the ?. keeps CustomOrderNumber null for rows with no linked order.
            var model = await new OrderListModel().PrepareToGridAsync(searchModel, orders, () =>
            {
                return orders.SelectAwait(async record => await _modelFactory.PrepareOrderModelAsync(record,
                    accounts.GetValueOrDefault(record.AccountId),
                    orderById.GetValueOrDefault(record.OrderId)?.CustomOrderNumber,
                    stores.GetValueOrDefault(record.StoreId)));
            });

            return Json(model);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> AcceptSelected(ICollection<int> selectedIds)
        {
            // A null or empty selection returns before any remote call; the ids are copied into a
            // List because the manager methods take a list.
            if (selectedIds == null || !selectedIds.Any())
                return await NothingSelectedAsync();

            var result = await _skroutzManager.AcceptOrdersAsync(selectedIds.ToList());
            return await RunResultAsync(result, "MelveVo.Plugin.Marketplace.Skroutz.Order.AcceptSelected");
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> RejectSelected(ICollection<int> selectedIds, string reason)
        {
            if (selectedIds == null || !selectedIds.Any())
                return await NothingSelectedAsync();

            // A rejection needs a reason, and whitespace-only text counts as missing, so nothing
            // is sent to the marketplace until one is given.
            if (string.IsNullOrWhiteSpace(reason))
            {
                var message = await _localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Skroutz.RejectReasonRequired");
                return Json(new { success = false, message = message });
            }

            var result = await _skroutzManager.RejectOrdersAsync(selectedIds.ToList(), reason);
            return await RunResultAsync(result, "MelveVo.Plugin.Marketplace.Skroutz.Order.RejectSelected");
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> RereadSelected(ICollection<int> selectedIds)
        {
            if (selectedIds == null || !selectedIds.Any())
                return await NothingSelectedAsync();

            var result = await _skroutzManager.RereadOrdersAsync(selectedIds.ToList());
            return await RunResultAsync(result, "MelveVo.Plugin.Marketplace.Skroutz.Order.RereadSelected");
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> SendSelected(ICollection<int> selectedIds)
        {
            if (selectedIds == null || !selectedIds.Any())
                return await NothingSelectedAsync();

            // SendSelected and UploadInvoiceSelected call the same SendShipmentsNowAsync; only the
            // boolean argument differs, false here and true there. Each one reports under its own
            // resource name.
            var result = await _skroutzManager.SendShipmentsNowAsync(selectedIds.ToList(), false);
            return await RunResultAsync(result, "MelveVo.Plugin.Marketplace.Skroutz.Order.SendSelected");
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> UploadInvoiceSelected(ICollection<int> selectedIds)
        {
            if (selectedIds == null || !selectedIds.Any())
                return await NothingSelectedAsync();

            var result = await _skroutzManager.SendShipmentsNowAsync(selectedIds.ToList(), true);
            return await RunResultAsync(result, "MelveVo.Plugin.Marketplace.Skroutz.Order.UploadInvoiceSelected");
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> RetrySelected(ICollection<int> selectedIds)
        {
            if (selectedIds == null || !selectedIds.Any())
                return await NothingSelectedAsync();

            // RetryShipmentsAsync returns a count that fills the {0} placeholder of the resource
            // text. The reply is always success true, including when the count is 0.
            var count = await _skroutzManager.RetryShipmentsAsync(selectedIds.ToList());
            var resource = await _localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Skroutz.RetryQueued");

            return Json(new { success = true, message = string.Format(resource, count) });
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> ImportByCode(int accountId, string code)
        {
            // ImportByCodeAsync reports failure by returning error text and success by returning
            // null or empty. Neither accountId nor code is checked here, so any check happens in
            // the manager.
            var error = await _skroutzManager.ImportByCodeAsync(accountId, code);

            if (!string.IsNullOrEmpty(error))
            {
                var resource = await _localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Skroutz.Order.ImportByCode.Error");
                // The manager's error text goes into the {0} slot of the localized error message.
                return Json(new { success = false, message = string.Format(resource, error) });
            }

            var message = await _localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Skroutz.Order.ImportByCode.Success");
            return Json(new { success = true, message = message });
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> ProcessEvents()
        {
            // Runs ImportOrdersAsync with null and true and reports its result through the same
            // envelope as the bulk order actions.
            var result = await _skroutzManager.ImportOrdersAsync(null, true);
            return await RunResultAsync(result, "MelveVo.Plugin.Marketplace.Skroutz.ProcessEvents");
        }

        #endregion

        #region Webhook events

        /// <summary>
        /// Builds the webhook event search page; unlike the order list, the account dropdown has no
        /// active-only variant here.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> Events()
        {
            var allText = await _localizationService.GetResourceAsync("Admin.Common.All");
            var model = new WebhookEventSearchModel();
            model.SetGridPageSize();

            model.AvailableAccounts.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(allText, "0"));
            foreach (var account in await _accountService.GetAllAccountsAsync(false))
            {
                model.AvailableAccounts.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(
                    SkroutzModelFactory.GetAccountDisplayName(account), account.Id.ToString()));
            }

            model.AvailableStatuses = (await SkroutzWebhookEventStatus.Pending.ToSelectListAsync(false,
                    useLocalization: true))
                .Select(item => new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(item.Text, item.Value)).ToList();
            // All uses "-1" rather than "0" because EventList filters on any StatusId of 0 or
            // more, so 0 is a real status choice and only a negative value means no filter.
            model.AvailableStatuses.Insert(0, new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(allText, "-1"));

            return View(SkroutzDefaults.ViewPathBase + "/SkroutzWebhook/List.cshtml", model);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> EventList(WebhookEventSearchModel searchModel)
        {
            // Account id 0 means no account filter, while status 0 is a valid filter value; this
            // asymmetry matches the "0" and "-1" values set up in Events.
            var events = await _webhookService.SearchAsync(
                accountId: searchModel.AccountId > 0 ? searchModel.AccountId : null,
                statusId: searchModel.StatusId >= 0 ? searchModel.StatusId : null,
                code: searchModel.Code,
                pageIndex: searchModel.Page - 1, pageSize: searchModel.PageSize);

            // Only id-to-name pairs are kept here, since the event rows show just the account
            // name.
            var accounts = (await _accountService.GetAllAccountsAsync(false))
                .ToDictionary(account => account.Id, account => account.Name);

            var model = await new WebhookEventListModel().PrepareToGridAsync(searchModel, events, () =>
            {
                // The payload itself is left out of the grid rows; only a HasPayload flag is sent,
                // and the text is fetched on demand through EventPayload. Times stored in UTC are
                // converted to the admin user's time, and NextAttemptOn stays null when no next
                // attempt is set.
                return events.SelectAwait(async item => new WebhookEventModel
                {
                    Id = item.Id,
                    AccountName = accounts.GetValueOrDefault(item.AccountId),
                    ReceivedOn = await _dateTimeHelper.ConvertToUserTimeAsync(item.ReceivedOnUtc, DateTimeKind.Utc),
                    EventType = item.EventType,
                    Code = item.Code,
                    StatusId = item.StatusId,
                    Status = await _localizationService.GetLocalizedEnumAsync(item.Status),
                    Attempts = item.Attempts,
                    NextAttemptOn = item.NextAttemptOnUtc.HasValue
                        ? await _dateTimeHelper.ConvertToUserTimeAsync(item.NextAttemptOnUtc.Value, DateTimeKind.Utc)
                        : null,
                    LastError = item.LastError,
                    RemoteIp = item.RemoteIp,
                    HasPayload = !string.IsNullOrEmpty(item.Payload)
                });
            });

            return Json(model);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> ReprocessSelected(ICollection<int> selectedIds)
        {
            // Same empty-selection guard as the order bulk actions; the count returned by
            // ReprocessEventsAsync fills the resource's placeholder.
            if (selectedIds == null || !selectedIds.Any())
                return await NothingSelectedAsync();

            var count = await _skroutzManager.ReprocessEventsAsync(selectedIds.ToList());
            var resource = await _localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Skroutz.Webhook.ReprocessQueued");

            return Json(new { success = true, message = string.Format(resource, count) });
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> EventPayload(int id)
        {
            var item = await _webhookService.GetByIdAsync(id);
            // A missing event and an event with an empty payload get the same not-found reply.
            if (item == null || string.IsNullOrEmpty(item.Payload))
            {
                var message = await _localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Skroutz.Webhook.Payload.NotFound");
                return Json(new { success = false, message = message });
            }

            string formatted;
            try
            {
                // The payload is parsed with the HTTP client's serializer settings and written
                // back indented for display. If parsing yields null, the ?? falls back to the raw
                // text.
                formatted = JsonConvert.DeserializeObject<JToken>(item.Payload, SkroutzHttpClient.SerializerSettings)?
                    .ToString(Formatting.Indented) ?? item.Payload;
            }
            catch
            {
                // Any parse failure is swallowed and the raw payload is returned instead, so
                // malformed JSON is still shown rather than turned into an error.
                formatted = item.Payload;
            }

            return Json(new { success = true, message = formatted });
        }

        #endregion
    }
}
