/*
 * Records one Skroutz order with an OrderId field for the matching store order, together with
 * marketplace state, shipping, invoice and pickup details, fees and the last raw payload. Four
 * statuses are stored as integer Id columns with typed properties over them. Shipment and invoice
 * work each have their own attempt counter and next-attempt timestamp, and LastError holds the
 * latest failure text.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Skroutz.Domain;

/// <summary>
/// Represents a Skroutz marketplace order.
/// </summary>
public class SkroutzOrder : BaseEntity
{
    public int AccountId { get; set; }
    public int StoreId { get; set; }
    public string Code { get; set; }
    public int OrderId { get; set; }
    /// <summary>
    /// State is a free-form string, kept separate from the typed integer status columns below.
    /// </summary>
    public string State { get; set; }
    public int ImportStatusId { get; set; }
    public int ShipmentModeId { get; set; }
    public int ShipmentStatusId { get; set; }
    public int InvoiceStatusId { get; set; }
    public bool Express { get; set; }
    public bool StorePickup { get; set; }
    public bool FulfilledBySkroutz { get; set; }
    public bool InvoiceRequested { get; set; }
    public string InvoiceDocument { get; set; }
    public string PaymentMethod { get; set; }
    public bool PaidByUser { get; set; }
    public string Courier { get; set; }
    public string CourierVoucherUrl { get; set; }
    public string TrackingCodes { get; set; }
    public DateTime? PickupWindowFromUtc { get; set; }
    public DateTime? PickupWindowToUtc { get; set; }
    public string PickupAddress { get; set; }
    public int NumberOfParcels { get; set; }
    public bool SetAsReadyRequired { get; set; }
    public bool IsReadyForDispatch { get; set; }
    public DateTime? ReadySentOnUtc { get; set; }
    public int ShipmentId { get; set; }
    public DateTime? InvoiceUploadedOnUtc { get; set; }
    public DateTime? OrderPlacedUtc { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public DateTime? DispatchUntilUtc { get; set; }
    public DateTime? AcceptedOnUtc { get; set; }
    public decimal Commission { get; set; }
    public string Fees { get; set; }
    public decimal? ShippingCost { get; set; }
    public string LastPayload { get; set; }
    public DateTime? LastCheckedUtc { get; set; }
    /// <summary>
    /// Each attempt counter has its own nullable next-attempt time, so shipment and invoice retries
    /// are tracked independently of each other.
    /// </summary>
    public int ShipmentAttempts { get; set; }
    public DateTime? NextShipmentAttemptOnUtc { get; set; }
    public int InvoiceAttempts { get; set; }
    public DateTime? NextInvoiceAttemptOnUtc { get; set; }
    public string LastError { get; set; }
    public DateTime? PiiDeletedOnUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }

    /// <summary>
    /// Each typed status property casts to and from its Id column without a range check. Writing
    /// either side changes the same stored integer.
    /// </summary>
    public SkroutzOrderImportStatus ImportStatus
    {
        get => (SkroutzOrderImportStatus)ImportStatusId;
        set => ImportStatusId = (int)value;
    }

    public SkroutzShipmentMode ShipmentMode
    {
        get => (SkroutzShipmentMode)ShipmentModeId;
        set => ShipmentModeId = (int)value;
    }

    public SkroutzShipmentStatus ShipmentStatus
    {
        get => (SkroutzShipmentStatus)ShipmentStatusId;
        set => ShipmentStatusId = (int)value;
    }

    public SkroutzInvoiceStatus InvoiceStatus
    {
        get => (SkroutzInvoiceStatus)InvoiceStatusId;
        set => InvoiceStatusId = (int)value;
    }
}
