/*
 * Holds one Skroutz account's settings for a single store as a persisted entity. It covers
 * connection and token strings, feed-generation options, stock and price adjustments, order-import
 * and shipping switches, and audit timestamps. The three enum-typed properties are views over
 * integer Id columns, so only the Id fields hold data and the typed properties read and write
 * through them.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Skroutz.Domain;

/// <summary>
/// Represents a Skroutz marketplace account/configuration mapped to a nopCommerce store.
/// </summary>
public class SkroutzAccount : BaseEntity
{
    public string Name { get; set; }
    public bool Active { get; set; }
    public int StoreId { get; set; }
    public int DisplayOrder { get; set; }

    public string ApiBaseUrl { get; set; }
    public string ApiToken { get; set; }
    public string ProductsApiToken { get; set; }
    public string ShopName { get; set; }

    public string FeedToken { get; set; }
    public string WebhookToken { get; set; }
    public bool RestrictWebhookIps { get; set; }
    public DateTime? LastWebhookReceivedUtc { get; set; }

    /// <summary>
    /// These are the integer columns behind the FeedMode and ProductKey properties below. Setting
    /// either the Id or the typed property changes the same stored value.
    /// </summary>
    public int FeedModeId { get; set; }
    public int ProductKeyId { get; set; }
    public int FeedLanguageId { get; set; }

    public string SizeAttributeNames { get; set; }
    public string DefaultManufacturer { get; set; }
    public string DefaultCategoryPath { get; set; }

    public bool UseSkuAsMpn { get; set; }
    public bool RequireEan { get; set; }
    public bool IncludeDescription { get; set; }
    public bool IncludeOutOfStock { get; set; }

    public string AvailabilityInStockText { get; set; }
    public string AvailabilityOutOfStockText { get; set; }

    public int MaxImages { get; set; }

    /// <summary>
    /// These are statistics of the last generated feed. The timestamp is nullable, so an absent
    /// time can be told apart from a real one.
    /// </summary>
    public DateTime? LastFeedGeneratedUtc { get; set; }
    public int LastFeedProductCount { get; set; }
    public long LastFeedSizeBytes { get; set; }
    public decimal PriceMarkupPercent { get; set; }

    public int StockReserve { get; set; }
    public int MaxQuantity { get; set; }
    public int DefaultQuantity { get; set; }

    public bool UseProductsApi { get; set; }
    public bool ImportOrders { get; set; }
    public bool AutoAcceptOrders { get; set; }
    public bool RejectWhenOutOfStock { get; set; }
    public string DefaultPickupLocationId { get; set; }
    public string KnownPickupLocations { get; set; }
    public int DefaultNumberOfParcels { get; set; }
    public bool ImportFbsOrders { get; set; }
    public bool UseOneCustomerForAllOrders { get; set; }
    public string VirtualCustomerEmail { get; set; }
    /// <summary>
    /// Backing column for UnknownProductBehaviour; it works the same way as FeedModeId and
    /// ProductKeyId.
    /// </summary>
    public int UnknownProductBehaviourId { get; set; }
    public bool UploadInvoicePdf { get; set; }
    public DateTime? ImportOrdersFromUtc { get; set; }
    public bool CreateShipmentFromVoucher { get; set; }
    public bool SendSetAsReady { get; set; }
    public bool SendTrackingDetails { get; set; }
    public string DefaultCourierCode { get; set; }
    public string CourierMapping { get; set; }

    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }

    /// <summary>
    /// Casts straight to and from FeedModeId with no range check, so an Id that matches no FeedMode
    /// member reads back as an unnamed enum value instead of throwing.
    /// </summary>
    public FeedMode FeedMode
    {
        get => (FeedMode)FeedModeId;
        set => FeedModeId = (int)value;
    }

    public ProductKey ProductKey
    {
        get => (ProductKey)ProductKeyId;
        set => ProductKeyId = (int)value;
    }

    public UnknownProductBehaviour UnknownProductBehaviour
    {
        get => (UnknownProductBehaviour)UnknownProductBehaviourId;
        set => UnknownProductBehaviourId = (int)value;
    }
}
