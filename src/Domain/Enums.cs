namespace MelveVo.Plugin.Marketplace.Skroutz.Domain;

/// <summary>
/// How products enter the feed of an account.
/// </summary>
public enum FeedMode
{
    Manual = 0,
    Automatic = 10
}

/// <summary>
/// Product field that supplies the Skroutz unique id.
/// </summary>
public enum ProductKey
{
    Id = 0,
    Sku = 10,
    Gtin = 20,
    ManufacturerPartNumber = 30
}

/// <summary>
/// What an imported order does with lines that match no shop product.
/// </summary>
public enum UnknownProductBehaviour
{
    SkipOrder = 0,
    UseOneVirtualProduct = 10,
    CreateUnpublishedProduct = 20
}

/// <summary>
/// Status of a product registry row.
/// </summary>
public enum SkroutzProductStatus
{
    Included = 10,
    Skipped = 20,
    Excluded = 30
}

/// <summary>
/// Area of a plugin log entry.
/// </summary>
public enum SkroutzLogType
{
    Connection = 10,
    Feed = 20,
    Product = 30,
    PriceStock = 40,
    Webhook = 50,
    WebhookProcessing = 60,
    Event = 70,
    ProcessOrders = 80,
    OrderImport = 90,
    OrderSync = 100,
    Acceptance = 110,
    Shipment = 120,
    Invoice = 130,
    Task = 140,
    Error = 150
}

/// <summary>
/// Level of a plugin log entry.
/// </summary>
public enum SkroutzLogLevel
{
    Info = 10,
    Information = Info,
    Success = 20,
    Warning = 30,
    Error = 40
}

/// <summary>
/// Import status of a Skroutz order record.
/// </summary>
public enum SkroutzOrderImportStatus
{
    WaitingForAcceptance = 5,
    Imported = 10,
    Skipped = 20,
    Failed = 30
}

/// <summary>
/// Delivery status of the shipment details of a Skroutz order.
/// </summary>
public enum SkroutzShipmentStatus
{
    NotRequired = 0,
    WaitingForShipment = 5,
    Pending = 10,
    Sent = 20,
    Failed = 30,
    Abandoned = 40
}

/// <summary>
/// Upload status of the invoice of a Skroutz order.
/// </summary>
public enum SkroutzInvoiceStatus
{
    NotRequired = 0,
    Pending = 10,
    Sent = 20,
    Failed = 30,
    Abandoned = 40
}

/// <summary>
/// How a Skroutz order is delivered.
/// </summary>
public enum SkroutzShipmentMode
{
    Unknown = 0,
    MerchantCourier = 10,
    CourierWaybill = MerchantCourier,
    SkroutzLastMile = 20,
    StorePickup = 30,
    StationPickup = 40,
    FulfilledBySkroutz = 50,
    SkroutzFulfillment = FulfilledBySkroutz
}

/// <summary>
/// Processing status of a stored webhook event.
/// </summary>
public enum SkroutzWebhookEventStatus
{
    Pending = 10,
    Processed = 20,
    Failed = 30
}

/// <summary>
/// Skroutz order states handled by order processing.
/// </summary>
public static class MarketplaceOrderStates
{
    public const string Placed = SkroutzDefaults.OrderStates.Open;
    public const string Accepted = SkroutzDefaults.OrderStates.Accepted;
    public const string Dispatched = SkroutzDefaults.OrderStates.Dispatched;
    public const string Delivered = SkroutzDefaults.OrderStates.Delivered;
    public const string PartiallyDelivered = SkroutzDefaults.OrderStates.PartiallyDelivered;
    public const string Cancelled = SkroutzDefaults.OrderStates.Cancelled;
    public const string Refused = SkroutzDefaults.OrderStates.Rejected;
    public const string Expired = SkroutzDefaults.OrderStates.Expired;
    public const string AttemptedDelivery = "attempted_delivery";
    public const string ReadyToPickup = "ready_to_pickup";
    public const string Returned = SkroutzDefaults.OrderStates.Returned;
}
