using System.Globalization;

namespace MelveVo.Plugin.Marketplace.Skroutz;

/// <summary>
/// Constants used by the Skroutz DX API integration.
/// </summary>
public class SkroutzDefaults
{
    /// <summary>
    /// Plugin system name.
    /// </summary>
    public static string SystemName => "MelveVo.Skroutz";

    /// <summary>
    /// Resource prefix.
    /// </summary>
    public static string ResourcePrefix => "MelveVo.Skroutz";

    /// <summary>
    /// Route name for configuration.
    /// </summary>
    public static string ConfigurationRouteName => "MelveVo.Skroutz.Configuration";

    /// <summary>
    /// Route name for the plain feed endpoint.
    /// </summary>
    public static string FeedRouteName => "MelveVo.Skroutz.Feed";

    /// <summary>
    /// Route name for the gzip feed endpoint.
    /// </summary>
    public static string FeedGzRouteName => "MelveVo.Skroutz.FeedGz";

    /// <summary>
    /// Route name for the validation batch webhook.
    /// </summary>
    public static string WebhookRouteName => "MelveVo.Skroutz.Webhook";

    /// <summary>
    /// Route pattern for the plain feed endpoint.
    /// </summary>
    public static string FeedRoutePattern => "MelveVo_Skroutz_feed_{token}.xml";

    /// <summary>
    /// Route pattern for the gzip feed endpoint.
    /// </summary>
    public static string FeedGzRoutePattern => "MelveVo_Skroutz_feed_{token}.xml.gz";

    /// <summary>
    /// Route pattern for the validation batch webhook.
    /// </summary>
    public static string WebhookRoutePattern => "MelveVo_Skroutz_webhook_{token}";

    /// <summary>
    /// Import recent orders task.
    /// </summary>
    public static (string Type, string Name, int Seconds) ImportOrdersTask =>
        ("MelveVo.Plugin.Marketplace.Skroutz.Services.TaskScheduler.ImportOrdersTask, " + SystemName, "Skroutz import orders", 120);

    /// <summary>
    /// Send pending shipments task.
    /// </summary>
    public static (string Type, string Name, int Seconds) SendShipmentsTask =>
        ("MelveVo.Plugin.Marketplace.Skroutz.Services.TaskScheduler.SendShipmentsTask, " + SystemName, "Skroutz send shipments", 300);

    /// <summary>
    /// Generate feed task.
    /// </summary>
    public static (string Type, string Name, int Seconds) GenerateFeedTask =>
        ("MelveVo.Plugin.Marketplace.Skroutz.Services.TaskScheduler.GenerateFeedTask, " + SystemName, "Skroutz generate feed", 3600);

    /// <summary>
    /// Synchronize price and stock task.
    /// </summary>
    public static (string Type, string Name, int Seconds) SyncPriceStockTask =>
        ("MelveVo.Plugin.Marketplace.Skroutz.Services.TaskScheduler.SyncPriceStockTask, " + SystemName, "Skroutz synchronize price stock", 900);

    /// <summary>
    /// Name of the prepaid payment option registered for orders imported from this plugin.
    /// </summary>
    public static string PaymentMethodSystemName => SystemName;

    /// <summary>
    /// System name of the order shipping option used for store pickup rates.
    /// </summary>
    public static string ShippingRateComputationMethodSystemName => SystemName;

    /// <summary>
    /// Default API base URL.
    /// </summary>
    public static string DefaultApiBaseUrl => "https://skroutz.gr/dx/api/v3";

    /// <summary>
    /// Value sent in the Accept header for API payloads.
    /// </summary>
    public static string AcceptHeader => "application/vnd.skroutz+json; version=3.0";

    /// <summary>
    /// Value sent in the User-Agent header for API payloads.
    /// </summary>
    public static string UserAgent => string.Format(CultureInfo.InvariantCulture, "nopCommerce/{0}/{1} {2}", SystemName, 1, "https://plugins.example");

    /// <summary>
    /// Header containing the Skroutz request identifier.
    /// </summary>
    public static string RequestIdHeader => "x-ecshop-request-id";

    /// <summary>
    /// API request timeout in seconds.
    /// </summary>
    public static int RequestTimeoutSeconds => 60;

    /// <summary>
    /// Invoice upload timeout in seconds.
    /// </summary>
    public static int UploadTimeoutSeconds => 120;

    /// <summary>
    /// Maximum attempts for idempotent API requests.
    /// </summary>
    public static int MaxAttemptsPerRequest => 3;

    /// <summary>
    /// Maximum retry-after delay accepted before stopping.
    /// </summary>
    public static TimeSpan MaxRetryDelay => TimeSpan.FromSeconds(20);

    /// <summary>
    /// Maximum response length stored in logs.
    /// </summary>
    public static int MaxLoggedBodyLength => 100000;

    /// <summary>
    /// Orders path.
    /// </summary>
    public static string OrdersPath => "/orders";

    /// <summary>
    /// Products batch path.
    /// </summary>
    public static string ProductsBatchPath => "/products/batches";

    /// <summary>
    /// Products batch validation path.
    /// </summary>
    public static string ProductsBatchValidationsPath => "/products/batch_validations";

    /// <summary>
    /// Maximum product operations in a feed batch.
    /// </summary>
    public static int MaxProductsPerBatch => 500;

    /// <summary>
    /// Maximum invoice file size.
    /// </summary>
    public static int MaxInvoiceBytes => 7 * 1024 * 1024;

    /// <summary>
    /// Form field name for the invoice image.
    /// </summary>
    public static string InvoiceFileField => "file";

    /// <summary>
    /// Skroutz open development test code.
    /// </summary>
    public static string DemoOpenCode => "DSTEST_OP";

    /// <summary>
    /// Skroutz vendor test code prefix.
    /// </summary>
    public static string DemoCodePrefix => "DSTEST_";

    /// <summary>
    /// Skroutz line rejection: item out of stock.
    /// </summary>
    public static int RejectionReasonOutOfStock => 1;

    /// <summary>
    /// Skroutz order rejection: "limited pieces" (Skroutz policy or own trade policy).
    /// </summary>
    public static int RejectionReasonLimitedPieces => 4;

    /// <summary>
    /// Courier used when the payment method or shipping option indicates courier.
    /// </summary>
    public static string DefaultCourierCode => "courier";

    /// <summary>
    /// Skroutz Last Mile Courier code.
    /// </summary>
    public static string SkroutzLastMileCourier => "skroutz_lmc";

    /// <summary>
    /// Skroutz payment method that delegates delivery to the Last Mile Courier.
    /// </summary>
    public static string CashOnDeliveryPaymentMethod => "CASH_ON_DELIVERY";

    /// <summary>
    /// Order shipping option expressing Skroutz Last Mile Courier delivery.
    /// </summary>
    public static string LastMileShippingMethod => "LastMile";

    /// <summary>
    /// Order shipping option for courier delivery.
    /// </summary>
    public static string CourierShippingMethod => "Courier";

    /// <summary>
    /// Order shipping option for store pickup.
    /// </summary>
    public static string StorePickupShippingMethod => "StorePickup";

    /// <summary>
    /// Order shipping option for fulfillment by Skroutz.
    /// </summary>
    public static string FbsShippingMethod => "Fbs";

    /// <summary>
    /// Default virtual customer email.
    /// </summary>
    public static string DefaultVirtualCustomerEmail => "marketplace@skroutz.gr";

    /// <summary>
    /// Domain used by eligible anonymized PII values.
    /// </summary>
    public static string CustomerEmailDomain => "skroutz.invalid";

    /// <summary>
    /// Customer role system name.
    /// </summary>
    public static string CustomerRoleSystemName => "Marketplaces";

    /// <summary>
    /// Customer role display name.
    /// </summary>
    public static string CustomerRoleName => "Marketplaces";

    /// <summary>
    /// Virtual product SKU used for deleted or unmatched lines with positive prices.
    /// </summary>
    public static string VirtualProductSku => "skroutz_virtual";

    /// <summary>
    /// Virtual product name.
    /// </summary>
    public static string VirtualProductName => "[Skroutz] Virtual";

    /// <summary>
    /// SKU prefix used for unmatched order lines.
    /// </summary>
    public static string UnknownProductSkuPrefix => "Skroutz.";

    /// <summary>
    /// Text used to replace removed personal data.
    /// </summary>
    public static string PiiRemovedText => "Removed";

    /// <summary>
    /// Number of markers or customers cleaned per database batch.
    /// </summary>
    public static int PiiCleanupBatchSize => 500;

    /// <summary>
    /// Maximum shipments sent per task run.
    /// </summary>
    public static int ShipmentBatchSize => 100;

    /// <summary>
    /// Maximum invoices uploaded per task run.
    /// </summary>
    public static int InvoiceBatchSize => 50;

    /// <summary>
    /// Default number of parcels.
    /// </summary>
    public static int DefaultNumberOfParcels => 1;

    /// <summary>
    /// New order validation webhook event.
    /// </summary>
    public static string NewOrderEvent => "skroutz.new_orders";

    /// <summary>
    /// Order updated validation webhook event.
    /// </summary>
    public static string OrderUpdatedEvent => "skroutz.orders.updated";

    /// <summary>
    /// Starting official Skroutz source ranges.
    /// </summary>
    public static string DefaultAllowedWebhookIps => string.Join(Environment.NewLine,
    [
        "5.150.135.0/24",
        "5.150.136.0/21",
        "141.8.140.128/26",
        "213.247.45.90/32",
        "62.38.142.227/32",
        "176.62.188.130/32",
        "213.47.206.18/32",
        "92.63.206.16/32"
    ]);

    /// <summary>
    /// Token length.
    /// </summary>
    public static int TokenLength => 32;

    /// <summary>
    /// Feed folder.
    /// </summary>
    public static string FeedFolder => "marketplace@skroutz.gr";

    /// <summary>
    /// Gets the feed file name.
    /// </summary>
    public static string GetFeedFileName(int accountId)
    {
        return string.Format(CultureInfo.InvariantCulture, "feed-{0}.xml", accountId);
    }

    /// <summary>
    /// Default size attribute names.
    /// </summary>
    public static string DefaultSizeAttributeNames => "Size,Sizes,Маат";

    /// <summary>
    /// Default in-stock value.
    /// </summary>
    public static string DefaultAvailabilityInStock => "Διαθέσιμο";

    /// <summary>
    /// Default out-of-stock value.
    /// </summary>
    public static string DefaultAvailabilityOutOfStock => "Εξαντλημένο";

    /// <summary>
    /// Default maximum product images.
    /// </summary>
    public static int DefaultMaxImages => 5;

    /// <summary>
    /// Default saleable quantity.
    /// </summary>
    public static int DefaultQuantity => 10;

    /// <summary>
    /// Atomic-promotion poll attempts.
    /// </summary>
    public static int FeedReplaceAttempts => 24;

    /// <summary>
    /// Atomic-promotion poll delay.
    /// </summary>
    public static TimeSpan FeedReplaceDelay => TimeSpan.FromSeconds(5);

    /// <summary>
    /// Product page size.
    /// </summary>
    public static int FeedPageSize => 500;

    /// <summary>
    /// Maximum ITEM_UNIQUE_ID length.
    /// </summary>
    public static int MaxUniqueIdLength => 200;

    /// <summary>
    /// Maximum NAME/INCOMPLETE_NAME length.
    /// </summary>
    public static int MaxNameLength => 300;

    /// <summary>
    /// Maximum PERMALINK length.
    /// </summary>
    public static int MaxLinkLength => 1000;

    /// <summary>
    /// Maximum IMAGE_URL length.
    /// </summary>
    public static int MaxImageLength => 400;

    /// <summary>
    /// Maximum product images.
    /// </summary>
    public static int MaxImages => 15;

    /// <summary>
    /// Maximum CATEGORY length.
    /// </summary>
    public static int MaxCategoryLength => 250;

    /// <summary>
    /// Maximum MANUFACTURER length.
    /// </summary>
    public static int MaxManufacturerLength => 100;

    /// <summary>
    /// Maximum MPN length.
    /// </summary>
    public static int MaxMpnLength => 80;

    /// <summary>
    /// Maximum availability length.
    /// </summary>
    public static int MaxAvailabilityLength => 60;

    /// <summary>
    /// Maximum description length.
    /// </summary>
    public static int MaxDescriptionLength => 10000;

    /// <summary>
    /// Maximum base SIZE length.
    /// </summary>
    public static int MaxSizeLength => 500;

    /// <summary>
    /// Maximum variation size length.
    /// </summary>
    public static int MaxVariationSizeLength => 64;

    /// <summary>
    /// Safe feed quantity ceiling.
    /// </summary>
    public static int MaxFeedQuantity => 10000000;

    /// <summary>
    /// Maximum batch statuses per task run.
    /// </summary>
    public static int MaxBatchStatusPerRun => 20;

    /// <summary>
    /// Age after which a running batch is abandoned.
    /// </summary>
    public static TimeSpan BatchAbandonAfter => TimeSpan.FromHours(24);

    /// <summary>
    /// Maximum wait inside an admin action.
    /// </summary>
    public static TimeSpan ManualRunWait => TimeSpan.FromSeconds(60);

    /// <summary>
    /// Maximum rows used in expanded admin details.
    /// </summary>
    public static int MaxRowsPerAdminRequest => 50;

    /// <summary>
    /// Generic attribute prefix.
    /// </summary>
    public static string GenericAttributePrefix => "MelveVo.Skroutz";

    /// <summary>
    /// Shipment attribute storing shipment identifiers already sent.
    /// </summary>
    public static string ShipmentTrackingSentAttribute => $"{GenericAttributePrefix}.ShipmentTrackingSent";

    /// <summary>
    /// Hide the general configuration block.
    /// </summary>
    public static string HideGeneralBlock => "MelveVo.Hide.Skroutz.General";

    /// <summary>
    /// Hide the tasks block.
    /// </summary>
    public static string HideTasksBlock => "MelveVo.Hide.Skroutz.Tasks";

    /// <summary>
    /// Hide the license status block.
    /// </summary>
    public static string HideLicenseBlock => "MelveVo.Hide.Skroutz.License";

    /// <summary>
    /// Hide the product search block.
    /// </summary>
    public static string HideProductSearchBlock => "MelveVo.Hide.Skroutz.ProductSearch";

    /// <summary>
    /// Hide the order search block.
    /// </summary>
    public static string HideOrderSearchBlock => "MelveVo.Hide.Skroutz.OrderSearch";

    /// <summary>
    /// Hide the event search block.
    /// </summary>
    public static string HideEventSearchBlock => "MelveVo.Hide.Skroutz.EventSearch";

    /// <summary>
    /// Hide the request-log search block.
    /// </summary>
    public static string HideLogSearchBlock => "MelveVo.Hide.Skroutz.LogSearch";

    /// <summary>
    /// Hide the product block.
    /// </summary>
    public static string HideProductBlock => "MelveVo.Hide.Skroutz.Product";

    /// <summary>
    /// Hide the order block.
    /// </summary>
    public static string HideOrderBlock => "MelveVo.Hide.Skroutz.Order";

    /// <summary>
    /// Skroutz order states.
    /// </summary>
    public static class OrderStates
    {
        /// <summary>
        /// Open.
        /// </summary>
        public const string Open = "open";

        /// <summary>
        /// Accepted.
        /// </summary>
        public const string Accepted = "accepted";

        /// <summary>
        /// Rejected.
        /// </summary>
        public const string Rejected = "rejected";

        /// <summary>
        /// Cancelled.
        /// </summary>
        public const string Cancelled = "cancelled";

        /// <summary>
        /// Expired.
        /// </summary>
        public const string Expired = "expired";

        /// <summary>
        /// Dispatched.
        /// </summary>
        public const string Dispatched = "dispatched";

        /// <summary>
        /// Delivered.
        /// </summary>
        public const string Delivered = "delivered";

        /// <summary>
        /// Partially delivered.
        /// </summary>
        public const string PartiallyDelivered = "partially_delivered";

        /// <summary>
        /// Partially returned.
        /// </summary>
        public const string PartiallyReturned = "partially_returned";

        /// <summary>
        /// Returned.
        /// </summary>
        public const string Returned = "returned";

        /// <summary>
        /// For return.
        /// </summary>
        public const string ForReturn = "for_return";
    }

    /// <summary>
    /// Skroutz order response states that must no longer be polled.
    /// </summary>
    public static string[] FinalOrderStates { get; } =
    [
        OrderStates.Cancelled,
        OrderStates.Delivered,
        OrderStates.Expired,
        OrderStates.Rejected,
        OrderStates.Returned,
        OrderStates.PartiallyReturned
    ];

    /// <summary>
    /// Valid Skroutz courier codes.
    /// </summary>
    public static string[] CourierCodes { get; } =
    [
        "acs",
        "courier_center",
        "geniki",
        "skroutz_courier",
        "speedex"
    ];

    /// <summary>
    /// Documented transient retry delays.
    /// </summary>
    public static TimeSpan[] RetryDelays { get; } =
    [
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromMinutes(30),
        TimeSpan.FromHours(1),
        TimeSpan.FromHours(2),
        TimeSpan.FromHours(4),
        TimeSpan.FromHours(8),
        TimeSpan.FromHours(12),
        TimeSpan.FromHours(24)
    ];

    /// <summary>
    /// CRLF and LF separators.
    /// </summary>
    public static char[] LineSeparators { get; } = ['\r', '\n'];

    /// <summary>
    /// Extension of the gzip copy of a feed file.
    /// </summary>
    public static string GzipExtension => ".gz";

    /// <summary>
    /// Path between the store URL and the public feed route.
    /// </summary>
    public static string PublicFeedPath => "/";

    /// <summary>
    /// Path between the store URL and the public webhook route.
    /// </summary>
    public static string PublicWebhookPath => "/";

    /// <summary>
    /// Demo order change that makes Skroutz send the status webhook.
    /// </summary>
    public static string DemoWebhookStatusValue => "accepted";

    /// <summary>
    /// File name prefix of uploaded invoices.
    /// </summary>
    public static string InvoiceFileNamePrefix => "invoice-";

    /// <summary>
    /// Error text of an invoice that Skroutz does not accept yet.
    /// </summary>
    public static string InvoiceNotYetAvailableError => "invoice_not_yet_available";

    /// <summary>
    /// Prefix of the order notes written by the plugin.
    /// </summary>
    public static string OrderNotePrefix => "[Skroutz] ";

    /// <summary>
    /// Message of a rejection without a reason.
    /// </summary>
    public static string RejectReasonRequired => "A rejection reason is required.";

    /// <summary>
    /// Folder of the plugin's admin views.
    /// </summary>
    public static string ViewPathBase => $"~/Plugins/{PluginLog.Folder}/Areas/Admin/Views";

    /// <summary>
    /// Admin menu addresses.
    /// </summary>
    public static class Admin
    {
        public static string DashboardRoute => "/Admin/Skroutz/Configure";

        public static string AccountsRoute => "/Admin/SkroutzAccount/List";

        public static string OrdersRoute => "/Admin/SkroutzOrder/List";

        public static string LogsRoute => "/Admin/Skroutz/Logs";

        public static string HelpRoute => "https://plugins.example";
    }
}
