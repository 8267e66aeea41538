/*
 * Carries one marketplace order's display and status data as a mutable record for admin views,
 * with no logic of its own. Each status is held twice, as a numeric id and as text, and field
 * labels are localization resource keys rather than literal text.
 */
using System;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models
{
    /// <summary>
    /// As a record, two instances compare equal when every property matches, including the Id
    /// inherited from BaseNopEntityModel.
    /// </summary>
    public record SkroutzOrderModel : BaseNopEntityModel
    {
        [NopResourceDisplayName("MelveVo.Skroutz.Orders.Fields.Account")]
        public int AccountId { get; set; }
        /// <summary>
        /// Has no display attribute and is not checked against AccountId, so the name and id can
        /// disagree if they are set separately.
        /// </summary>
        public string AccountName { get; set; }

        [NopResourceDisplayName("MelveVo.Skroutz.Orders.Fields.Code")]
        public string Code { get; set; }

        [NopResourceDisplayName("MelveVo.Skroutz.Orders.Fields.OrderId")]
        public int OrderId { get; set; }

        [NopResourceDisplayName("MelveVo.Skroutz.Orders.Fields.CustomOrderNumber")]
        public string CustomOrderNumber { get; set; }

        [NopResourceDisplayName("MelveVo.Skroutz.Orders.Fields.StoreName")]
        public string StoreName { get; set; }

        [NopResourceDisplayName("MelveVo.Skroutz.Orders.Fields.State")]
        public string State { get; set; }

        [NopResourceDisplayName("MelveVo.Skroutz.Orders.Fields.Express")]
        public bool Express { get; set; }

        /// <summary>
        /// Nullable, so an absent date stays null instead of DateTime.MinValue; this type fixes no
        /// time zone or DateTime kind.
        /// </summary>
        [NopResourceDisplayName("MelveVo.Skroutz.Orders.Fields.PlacedOn")]
        public DateTime? PlacedOn { get; set; }

        [NopResourceDisplayName("MelveVo.Skroutz.Orders.Fields.ExpiresOn")]
        public DateTime? ExpiresOn { get; set; }

        [NopResourceDisplayName("MelveVo.Skroutz.Orders.Fields.DispatchUntil")]
        public DateTime? DispatchUntil { get; set; }

        [NopResourceDisplayName("MelveVo.Skroutz.Orders.Fields.Courier")]
        public string Courier { get; set; }

        [NopResourceDisplayName("MelveVo.Skroutz.Orders.Fields.Voucher")]
        public string CourierVoucherUrl { get; set; }

        [NopResourceDisplayName("MelveVo.Skroutz.Orders.Fields.PaymentMethod")]
        public string PaymentMethod { get; set; }

        [NopResourceDisplayName("MelveVo.Skroutz.Orders.Fields.PaidByUser")]
        public bool PaidByUser { get; set; }

        [NopResourceDisplayName("MelveVo.Skroutz.Orders.Fields.ShipmentMode")]
        public string ShipmentMode { get; set; }

        [NopResourceDisplayName("MelveVo.Skroutz.Orders.Fields.ImportStatus")]
        public int ImportStatusId { get; set; }
        /// <summary>
        /// Nothing here converts between this text and ImportStatusId, and the shipment and invoice
        /// pairs below work the same way.
        /// </summary>
        public string ImportStatus { get; set; }

        [NopResourceDisplayName("MelveVo.Skroutz.Orders.Fields.ShipmentStatus")]
        public int ShipmentStatusId { get; set; }
        public string ShipmentStatus { get; set; }

        [NopResourceDisplayName("MelveVo.Skroutz.Orders.Fields.InvoiceStatus")]
        public int InvoiceStatusId { get; set; }
        public string InvoiceStatus { get; set; }

        [NopResourceDisplayName("MelveVo.Skroutz.Orders.Fields.LastError")]
        public string LastError { get; set; }

        /// <summary>
        /// A plain flag with no display attribute and no link to State inside this type, so the
        /// code that fills the model decides its value.
        /// </summary>
        public bool CanAccept { get; set; }
    }
}
