using System;
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models;

/// <summary>
/// Represents an admin model view to manage a Skroutz order
/// </summary>
public record OrderPanelModel : BaseNopEntityModel
{
    #region Properties

    /// <summary>
    /// Gets or sets the order Id
    /// </summary>
    public int OrderId { get; set; }

    /// <summary>
    /// Gets or sets the account name
    /// </summary>
    public string AccountName { get; set; }

    /// <summary>
    /// Gets or sets the code
    /// </summary>
    public string Code { get; set; }

    /// <summary>
    /// Gets or sets the state
    /// </summary>
    public string State { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether express
    /// </summary>
    public bool Express { get; set; }

    /// <summary>
    /// Gets or sets the placed on
    /// </summary>
    public DateTime? PlacedOn { get; set; }

    /// <summary>
    /// Gets or sets the expires on
    /// </summary>
    public DateTime? ExpiresOn { get; set; }

    /// <summary>
    /// Gets or sets the dispatch until
    /// </summary>
    public DateTime? DispatchUntil { get; set; }

    /// <summary>
    /// Gets or sets the payment method
    /// </summary>
    public string PaymentMethod { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether paid by user
    /// </summary>
    public bool PaidByUser { get; set; }

    /// <summary>
    /// Gets or sets the courier
    /// </summary>
    public string Courier { get; set; }

    /// <summary>
    /// Gets or sets the courier voucher URL
    /// </summary>
    public string CourierVoucherUrl { get; set; }

    /// <summary>
    /// Gets or sets the tracking codes
    /// </summary>
    public string TrackingCodes { get; set; }

    /// <summary>
    /// Gets or sets the pickup window from
    /// </summary>
    public DateTime? PickupWindowFrom { get; set; }

    /// <summary>
    /// Gets or sets the pickup window to
    /// </summary>
    public DateTime? PickupWindowTo { get; set; }

    /// <summary>
    /// Gets or sets the pickup address
    /// </summary>
    public string PickupAddress { get; set; }

    /// <summary>
    /// Gets or sets the number of parcels
    /// </summary>
    public int NumberOfParcels { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether set as ready is required
    /// </summary>
    public bool SetAsReadyRequired { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the order is ready for dispatch
    /// </summary>
    public bool IsReadyForDispatch { get; set; }

    /// <summary>
    /// Gets or sets the shipment mode
    /// </summary>
    public string ShipmentMode { get; set; }

    /// <summary>
    /// Gets or sets the shipment status id
    /// </summary>
    public int ShipmentStatusId { get; set; }

    /// <summary>
    /// Gets or sets the shipment status
    /// </summary>
    public string ShipmentStatus { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether invoice is requested
    /// </summary>
    public bool InvoiceRequested { get; set; }

    /// <summary>
    /// Gets or sets the invoice document
    /// </summary>
    public string InvoiceDocument { get; set; }

    /// <summary>
    /// Gets or sets the invoice status id
    /// </summary>
    public int InvoiceStatusId { get; set; }

    /// <summary>
    /// Gets or sets the invoice status
    /// </summary>
    public string InvoiceStatus { get; set; }

    /// <summary>
    /// Gets or sets the commission
    /// </summary>
    public string Commission { get; set; }

    /// <summary>
    /// Gets or sets the fees
    /// </summary>
    public string Fees { get; set; }

    /// <summary>
    /// Gets or sets the last error
    /// </summary>
    public string LastError { get; set; }

    /// <summary>
    /// Gets or sets the PII deleted on
    /// </summary>
    public DateTime? PiiDeletedOn { get; set; }

    /// <summary>
    /// Gets or sets the log count
    /// </summary>
    public int LogCount { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether can manage
    /// </summary>
    public bool CanManage { get; set; }

    /// <summary>
    /// Gets or sets the items list
    /// </summary>
    public IList<OrderPanelItemModel> Items { get; set; } = [];

    #endregion
}
