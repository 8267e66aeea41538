/*
 * Holds one marketplace account's settings for the admin area, serving both as the edit form and,
 * through the list-only values at the end, as a row of the account list. Each editable setting is
 * a plain property labelled by a NopResourceDisplayName resource key. Each dropdown pairs a
 * selected value with a list of SelectListItem choices, which the constructor only creates empty.
 * The two token inputs are shown as password fields and bound without trimming. Status values such
 * as the last feed and webhook times travel with the form beside the settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models;

/// <summary>
/// Admin form for a Skroutz store account
/// </summary>
public record AccountModel : BaseNopEntityModel
{
    #region Ctor

    /// <summary>
    /// Every option list and the pickup location list start as empty collections, so a view or
    /// binder that enumerates one before anything fills it finds zero items rather than null.
    /// </summary>
    public AccountModel()
    {
        AvailableStores = [];
        AvailableLanguages = [];
        AvailableFeedModes = [];
        AvailableProductKeys = [];
        AvailableUnknownProductBehaviours = [];
        AvailableCourierCodes = [];
        KnownPickupLocationList = [];
    }

    #endregion

    #region Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.Name")]
    public string Name { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.Active")]
    public bool Active { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.StoreId")]
    public int StoreId { get; set; }
    /// <summary>
    /// Choices for StoreId. It has no display resource because the label belongs to StoreId, and it
    /// stays empty unless something outside this record adds items.
    /// </summary>
    public IList<SelectListItem> AvailableStores { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.DisplayOrder")]
    public int DisplayOrder { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.ApiBaseUrl")]
    public string ApiBaseUrl { get; set; }

    /// <summary>
    /// NoTrim keeps leading and trailing whitespace exactly as typed instead of letting
    /// nopCommerce's binder trim it. DataType.Password makes the editor render a password input, so
    /// the field does not echo text back.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.ApiToken")]
    [NoTrim]
    [DataType(DataType.Password)]
    public string ApiToken { get; set; }

    /// <summary>
    /// Same binding rules as ApiToken. Here they apply to the separate token used for the products
    /// interface.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.ProductsApiToken")]
    [NoTrim]
    [DataType(DataType.Password)]
    public string ProductsApiToken { get; set; }

    /// <summary>
    /// Plain flags with no display resource. Nothing in this record derives them from ApiToken or
    /// ProductsApiToken, so they hold whatever value the code building the model sets.
    /// </summary>
    public bool HasApiToken { get; set; }
    public bool HasProductsApiToken { get; set; }

    /// <summary>
    /// A separate boolean from ProductsApiToken with its own label. Within this record it does not
    /// change the token value.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.ClearProductsApiToken")]
    public bool ClearProductsApiToken { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.ShopName")]
    public string ShopName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.RestrictWebhookIps")]
    public bool RestrictWebhookIps { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.FeedUrl")]
    public string FeedUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.FeedGzUrl")]
    public string FeedGzUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.WebhookUrl")]
    public string WebhookUrl { get; set; }

    /// <summary>
    /// Nullable, so an account with no recorded webhook carries null and the form can show an empty
    /// value instead of DateTime.MinValue.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.LastWebhookReceived")]
    public DateTime? LastWebhookReceived { get; set; }

    /// <summary>
    /// Nullable for the same reason as LastWebhookReceived: null stands for no recorded feed
    /// generation.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.LastFeedGenerated")]
    public DateTime? LastFeedGenerated { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.LastFeedProductCount")]
    public int LastFeedProductCount { get; set; }

    /// <summary>
    /// A long rather than an int, because sizes past int.MaxValue must still fit. For example,
    /// 3,000,000,000 bytes exceeds 2,147,483,647 but fits in a long.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.LastFeedSizeBytes")]
    public long LastFeedSizeBytes { get; set; }

    /// <summary>
    /// The selected option binds as an integer id, and the matching Available list supplies the
    /// labels and values. ProductKeyId, FeedLanguageId and UnknownProductBehaviourId follow the
    /// same pattern.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.FeedMode")]
    public int FeedModeId { get; set; }
    public IList<SelectListItem> AvailableFeedModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.ProductKey")]
    public int ProductKeyId { get; set; }
    public IList<SelectListItem> AvailableProductKeys { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.FeedLanguageId")]
    public int FeedLanguageId { get; set; }
    public IList<SelectListItem> AvailableLanguages { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.SizeAttributeNames")]
    public string SizeAttributeNames { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.DefaultManufacturer")]
    public string DefaultManufacturer { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.DefaultCategoryPath")]
    public string DefaultCategoryPath { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.UseSkuAsMpn")]
    public bool UseSkuAsMpn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.RequireEan")]
    public bool RequireEan { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.IncludeDescription")]
    public bool IncludeDescription { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.IncludeOutOfStock")]
    public bool IncludeOutOfStock { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.AvailabilityInStockText")]
    public string AvailabilityInStockText { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.AvailabilityOutOfStockText")]
    public string AvailabilityOutOfStockText { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.MaxImages")]
    public int MaxImages { get; set; }

    /// <summary>
    /// A decimal keeps an entered value such as 12.5 exact, with no binary floating-point rounding.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.PriceMarkupPercent")]
    public decimal PriceMarkupPercent { get; set; }

    /// <summary>
    /// StockReserve, MaxQuantity and DefaultQuantity carry no range attributes here. Any int the
    /// binder accepts, including zero or a negative number, reaches this record.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.StockReserve")]
    public int StockReserve { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.MaxQuantity")]
    public int MaxQuantity { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.DefaultQuantity")]
    public int DefaultQuantity { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.UseProductsApi")]
    public bool UseProductsApi { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.ImportOrders")]
    public bool ImportOrders { get; set; }

    /// <summary>
    /// UIHint selects the DateTimeNullable editor template, so the field can be left blank and then
    /// binds as null.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.ImportOrdersFrom")]
    [UIHint("DateTimeNullable")]
    public DateTime? ImportOrdersFrom { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.AutoAcceptOrders")]
    public bool AutoAcceptOrders { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.RejectWhenOutOfStock")]
    public bool RejectWhenOutOfStock { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.DefaultPickupLocationId")]
    public string DefaultPickupLocationId { get; set; }

    /// <summary>
    /// Unlike the SelectListItem lists, this is a list of plain strings with its own display
    /// resource. It starts empty from the constructor.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.KnownPickupLocations")]
    public IList<string> KnownPickupLocationList { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.DefaultNumberOfParcels")]
    public int DefaultNumberOfParcels { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.ImportFbsOrders")]
    public bool ImportFbsOrders { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.UseOneCustomerForAllOrders")]
    public bool UseOneCustomerForAllOrders { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.VirtualCustomerEmail")]
    public string VirtualCustomerEmail { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.UnknownProductBehaviour")]
    public int UnknownProductBehaviourId { get; set; }
    public IList<SelectListItem> AvailableUnknownProductBehaviours { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.UploadInvoicePdf")]
    public bool UploadInvoicePdf { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.CreateShipmentFromVoucher")]
    public bool CreateShipmentFromVoucher { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.SendSetAsReady")]
    public bool SendSetAsReady { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.SendTrackingDetails")]
    public bool SendTrackingDetails { get; set; }

    /// <summary>
    /// Unlike the integer-id dropdowns, the selected courier binds as a string. It is chosen from
    /// AvailableCourierCodes.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.DefaultCourierCode")]
    public string DefaultCourierCode { get; set; }
    public IList<SelectListItem> AvailableCourierCodes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Account.Fields.CourierMapping")]
    public string CourierMapping { get; set; }

    #endregion

    #region List-only

    /// <summary>
    /// These values have no display resources and sit outside the form settings. StoreName and
    /// FeedMode are text kept apart from StoreId and FeedModeId, so setting one does not change the
    /// other.
    /// </summary>
    public string StoreName { get; set; }
    public string FeedMode { get; set; }
    /// <summary>
    /// ProductCounts is a string rather than a number, so it holds whatever text the list shows.
    /// WaitingOrders is a plain int count.
    /// </summary>
    public string ProductCounts { get; set; }
    public int WaitingOrders { get; set; }

    #endregion
}
