/*
 * Carries the admin order grid's filter inputs and the option lists for its dropdowns, plus a
 * separate account-and-code pair for an import-by-code form. OrderListModel carries the result
 * rows as a paged list of SkroutzOrderModel items.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.ComponentModel.DataAnnotations;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models
{
    #region Search

    public record OrderSearchModel : BaseSearchModel
    {
        #region Properties

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Order.Search.Account")]
        public int AccountId { get; set; }

        /// <summary>
        /// Each Available list pairs with the scalar property before it: the scalar holds the
        /// chosen value and the list holds the options to render.
        /// </summary>
        public IList<SelectListItem> AvailableAccounts { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Order.Search.State")]
        public string? State { get; set; }

        public IList<SelectListItem> AvailableStates { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Order.Search.ImportStatus")]
        public int ImportStatusId { get; set; }

        public IList<SelectListItem> AvailableImportStatuses { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Order.Search.ShipmentStatus")]
        public int ShipmentStatusId { get; set; }

        public IList<SelectListItem> AvailableShipmentStatuses { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Order.Search.InvoiceStatus")]
        public int InvoiceStatusId { get; set; }

        public IList<SelectListItem> AvailableInvoiceStatuses { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Order.Search.Code")]
        public string? Code { get; set; }

        /// <summary>
        /// Nullable with the Int32Nullable editor hint, so an empty box binds to null rather than
        /// to a number.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Order.Search.OrderId")]
        [UIHint("Int32Nullable")]
        public int? OrderId { get; set; }

        /// <summary>
        /// Each date bound is optional on its own, so a range can be open at either end.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Order.Search.PlacedFrom")]
        [UIHint("DateNullable")]
        public DateTime? PlacedFrom { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Order.Search.PlacedTo")]
        [UIHint("DateNullable")]
        public DateTime? PlacedTo { get; set; }

        /// <summary>
        /// ImportAccountId and ImportCode are kept apart from the AccountId and Code filters, so
        /// the import form and the search filters each hold their own values.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Order.ImportByCode.Account")]
        public int ImportAccountId { get; set; }

        public IList<SelectListItem> AvailableImportAccounts { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Order.ImportByCode.Code")]
        public string? ImportCode { get; set; }

        #endregion

        /// <summary>
        /// All six option lists start empty, so a view can enumerate them even when nothing has
        /// been added.
        /// </summary>
        public OrderSearchModel()
        {
            AvailableAccounts = new List<SelectListItem>();
            AvailableStates = new List<SelectListItem>();
            AvailableImportStatuses = new List<SelectListItem>();
            AvailableShipmentStatuses = new List<SelectListItem>();
            AvailableInvoiceStatuses = new List<SelectListItem>();
            AvailableImportAccounts = new List<SelectListItem>();
        }
    }

    #endregion

    #region List

    public record OrderListModel : BasePagedListModel<SkroutzOrderModel>
    {
    }

    #endregion
}
