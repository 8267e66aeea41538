/*
 * Binds the order JSON the marketplace sends into one SkroutzOrderDto tree, with nested objects
 * for the customer, invoice, line items, fees, pickup and returns. Each property is bound by the
 * string in its JsonProperty, so a C# property can be renamed freely but changing that string
 * breaks binding. Timestamps stay as strings and most scalars are nullable, so a key missing from
 * the payload reads as null rather than as a default. AcceptOptions and RejectOptions carry the
 * choices whose ids the accept and reject request bodies send back.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Marketplace.Skroutz.Api;

public class SkroutzOrderDto
{
    [Newtonsoft.Json.JsonProperty("code")]
    public string Code { get; set; }

    /// <summary>
    /// Free text with no enum behind it, so any comparison against it must match the exact string
    /// received.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("state")]
    public string State { get; set; }

    [Newtonsoft.Json.JsonProperty("customer")]
    public CustomerDto Customer { get; set; }

    /// <summary>
    /// Nullable, so null means the key was absent or null, which is not the same as false; check
    /// HasValue before treating a missing value as no invoice.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("invoice")]
    public bool? Invoice { get; set; }

    [Newtonsoft.Json.JsonProperty("uploaded_invoice_file")]
    public string UploadedInvoiceFile { get; set; }

    [Newtonsoft.Json.JsonProperty("invoice_document")]
    public string InvoiceDocument { get; set; }

    /// <summary>
    /// Newtonsoft leaves a reference property null when its key is missing or null, so this and the
    /// other nested objects need null checks before their fields are read.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("invoice_details")]
    public InvoiceDetailsDto InvoiceDetails { get; set; }

    [Newtonsoft.Json.JsonProperty("comments")]
    public string Comments { get; set; }

    [Newtonsoft.Json.JsonProperty("courier")]
    public string Courier { get; set; }

    [Newtonsoft.Json.JsonProperty("courier_voucher")]
    public string CourierVoucher { get; set; }

    /// <summary>
    /// No initializer, so this list stays null, not empty, when the key is absent; the same holds
    /// for LineItems, Replacements and Returns.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("courier_tracking_codes")]
    public List<string> CourierTrackingCodes { get; set; }

    [Newtonsoft.Json.JsonProperty("line_items")]
    public List<LineItemDto> LineItems { get; set; }

    /// <summary>
    /// Kept as strings along with ExpiresAt and DispatchUntil, so nothing here checks their format
    /// and callers must parse them before comparing or doing date arithmetic.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("created_at")]
    public string CreatedAt { get; set; }

    [Newtonsoft.Json.JsonProperty("expires_at")]
    public string ExpiresAt { get; set; }

    [Newtonsoft.Json.JsonProperty("dispatch_until")]
    public string DispatchUntil { get; set; }

    [Newtonsoft.Json.JsonProperty("express")]
    public bool? Express { get; set; }

    [Newtonsoft.Json.JsonProperty("gift_wrap")]
    public bool? GiftWrap { get; set; }

    [Newtonsoft.Json.JsonProperty("custom")]
    public string Custom { get; set; }

    [Newtonsoft.Json.JsonProperty("rejection_info")]
    public RejectionInfoDto RejectionInfo { get; set; }

    /// <summary>
    /// The option ids share types with the accept request: PickupLocationDto.Id is a string like
    /// AcceptOrderRequest.PickupLocation, and PickupWindowOptionDto.Id is an int like
    /// AcceptOrderRequest.PickupWindow.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("accept_options")]
    public AcceptOptionsDto AcceptOptions { get; set; }

    /// <summary>
    /// RejectionReasonDto.Id is an int, the same type as RejectLineItem.ReasonId in the reject
    /// body.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("reject_options")]
    public RejectOptionsDto RejectOptions { get; set; }

    [Newtonsoft.Json.JsonProperty("fulfilled_by_skroutz")]
    public bool? FulfilledBySkroutz { get; set; }

    [Newtonsoft.Json.JsonProperty("fbs_delivery_note")]
    public string FbsDeliveryNote { get; set; }

    [Newtonsoft.Json.JsonProperty("fbs_delivery_note_url")]
    public string FbsDeliveryNoteUrl { get; set; }

    [Newtonsoft.Json.JsonProperty("store_pickup")]
    public bool? StorePickup { get; set; }

    /// <summary>
    /// Decimal keeps money values exact, and null means no value was sent, so a sum over these must
    /// decide how to treat null instead of assuming zero.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("shipping_cost")]
    public decimal? ShippingCost { get; set; }

    [Newtonsoft.Json.JsonProperty("commission")]
    public decimal? Commission { get; set; }

    /// <summary>
    /// Each fee inside FeesDto is nullable on its own, so a FeesDto that is present can still lack
    /// any single fee.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("fees")]
    public FeesDto Fees { get; set; }

    /// <summary>
    /// A single window with From and To strings, unlike AcceptOptions.PickupWindow, which is a list
    /// of options with int ids.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("pickup_window")]
    public PickupWindowDto PickupWindow { get; set; }

    [Newtonsoft.Json.JsonProperty("pickup_address")]
    public string PickupAddress { get; set; }

    /// <summary>
    /// One nullable count here, while AcceptOptions.NumberOfParcels is a list of allowed counts.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("number_of_parcels")]
    public int? NumberOfParcels { get; set; }

    [Newtonsoft.Json.JsonProperty("set_as_ready_required")]
    public bool? SetAsReadyRequired { get; set; }

    [Newtonsoft.Json.JsonProperty("is_ready_for_dispatch")]
    public bool? IsReadyForDispatch { get; set; }

    [Newtonsoft.Json.JsonProperty("replacements")]
    public List<ReplacementDto> Replacements { get; set; }

    [Newtonsoft.Json.JsonProperty("replaced")]
    public string Replaced { get; set; }

    [Newtonsoft.Json.JsonProperty("returns")]
    public List<ReturnInfoDto> Returns { get; set; }

    [Newtonsoft.Json.JsonProperty("payment_method")]
    public string PaymentMethod { get; set; }

    [Newtonsoft.Json.JsonProperty("paid_by_user")]
    public bool? PaidByUser { get; set; }
}

public class CustomerDto
{
    [Newtonsoft.Json.JsonProperty("id")]
    public string Id { get; set; }

    [Newtonsoft.Json.JsonProperty("first_name")]
    public string FirstName { get; set; }

    [Newtonsoft.Json.JsonProperty("last_name")]
    public string LastName { get; set; }

    [Newtonsoft.Json.JsonProperty("phone")]
    public string Phone { get; set; }

    [Newtonsoft.Json.JsonProperty("mobile")]
    public string Mobile { get; set; }

    [Newtonsoft.Json.JsonProperty("skroutz_plus_user")]
    public bool? SkroutzPlusUser { get; set; }

    /// <summary>
    /// Delivery address type; it is distinct from InvoiceAddressDto, which lacks floor, country
    /// code, collection point and comments, so the two are not interchangeable.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("address")]
    public AddressDto Address { get; set; }
}

public class AddressDto
{
    [Newtonsoft.Json.JsonProperty("street_name")]
    public string StreetName { get; set; }

    [Newtonsoft.Json.JsonProperty("street_number")]
    public string StreetNumber { get; set; }

    [Newtonsoft.Json.JsonProperty("floor")]
    public string Floor { get; set; }

    [Newtonsoft.Json.JsonProperty("zip")]
    public string Zip { get; set; }

    [Newtonsoft.Json.JsonProperty("city")]
    public string City { get; set; }

    [Newtonsoft.Json.JsonProperty("region")]
    public string Region { get; set; }

    [Newtonsoft.Json.JsonProperty("country_code")]
    public string CountryCode { get; set; }

    [Newtonsoft.Json.JsonProperty("pickup_from_collection_point")]
    public bool? PickupFromCollectionPoint { get; set; }

    /// <summary>
    /// A single string, unlike the split street, number and zip fields above, so it cannot be
    /// mapped field by field.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("collection_point_address")]
    public string CollectionPointAddress { get; set; }

    [Newtonsoft.Json.JsonProperty("comments")]
    public string Comments { get; set; }
}

public class InvoiceDetailsDto
{
    [Newtonsoft.Json.JsonProperty("company")]
    public string Company { get; set; }

    [Newtonsoft.Json.JsonProperty("profession")]
    public string Profession { get; set; }

    [Newtonsoft.Json.JsonProperty("vat_number")]
    public string VatNumber { get; set; }

    [Newtonsoft.Json.JsonProperty("doy")]
    public string Doy { get; set; }

    [Newtonsoft.Json.JsonProperty("address")]
    public InvoiceAddressDto Address { get; set; }

    [Newtonsoft.Json.JsonProperty("vat_exclusion_requested")]
    public bool? VatExclusionRequested { get; set; }

    [Newtonsoft.Json.JsonProperty("vat_exclusion_verification_method")]
    public string VatExclusionVerificationMethod { get; set; }

    /// <summary>
    /// Null, not empty, when the key is absent.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("vat_exclusion_documents")]
    public List<string> VatExclusionDocuments { get; set; }

    [Newtonsoft.Json.JsonProperty("vat_exclusion_representative")]
    public VatExclusionRepresentativeDto VatExclusionRepresentative { get; set; }
}

public class InvoiceAddressDto
{
    [Newtonsoft.Json.JsonProperty("street_name")]
    public string StreetName { get; set; }

    [Newtonsoft.Json.JsonProperty("street_number")]
    public string StreetNumber { get; set; }

    [Newtonsoft.Json.JsonProperty("zip")]
    public string Zip { get; set; }

    [Newtonsoft.Json.JsonProperty("city")]
    public string City { get; set; }

    [Newtonsoft.Json.JsonProperty("region")]
    public string Region { get; set; }
}

public class VatExclusionRepresentativeDto
{
    [Newtonsoft.Json.JsonProperty("id_type")]
    public string IdType { get; set; }

    [Newtonsoft.Json.JsonProperty("id_number")]
    public string IdNumber { get; set; }

    [Newtonsoft.Json.JsonProperty("otp")]
    public string Otp { get; set; }

    [Newtonsoft.Json.JsonProperty("mobile")]
    public string Mobile { get; set; }
}

public class LineItemDto
{
    [Newtonsoft.Json.JsonProperty("id")]
    public string Id { get; set; }

    [Newtonsoft.Json.JsonProperty("shop_uid")]
    public string ShopUid { get; set; }

    /// <summary>
    /// ShopVariationUid appears both here and inside Size, and nothing in these classes keeps the
    /// two in step.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("shop_variation_uid")]
    public string ShopVariationUid { get; set; }

    [Newtonsoft.Json.JsonProperty("product_name")]
    public string ProductName { get; set; }

    /// <summary>
    /// Quantity, UnitPrice and TotalPrice are non-nullable, so a missing key reads as 0 and cannot
    /// be told apart from a real zero.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("quantity")]
    public int Quantity { get; set; }

    [Newtonsoft.Json.JsonProperty("size")]
    public LineItemSizeDto Size { get; set; }

    [Newtonsoft.Json.JsonProperty("unit_price")]
    public decimal UnitPrice { get; set; }

    /// <summary>
    /// Sent as its own value and not computed from Quantity and UnitPrice here; for example, 2 at
    /// 9.50 gives 19.00 only if the sender keeps them consistent.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("total_price")]
    public decimal TotalPrice { get; set; }

    [Newtonsoft.Json.JsonProperty("price_includes_vat")]
    public bool? PriceIncludesVat { get; set; }

    [Newtonsoft.Json.JsonProperty("commission")]
    public decimal? Commission { get; set; }

    [Newtonsoft.Json.JsonProperty("commission_rate")]
    public decimal? CommissionRate { get; set; }

    [Newtonsoft.Json.JsonProperty("island_vat_discount_applied")]
    public bool? IslandVatDiscountApplied { get; set; }

    [Newtonsoft.Json.JsonProperty("readjusted_vat")]
    public bool? ReadjustedVat { get; set; }

    /// <summary>
    /// Nullable like PriceIncludesVat, so VAT handling needs a rule for lines where either is
    /// missing.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("vat_ratio")]
    public decimal? VatRatio { get; set; }

    [Newtonsoft.Json.JsonProperty("ean")]
    public string Ean { get; set; }

    [Newtonsoft.Json.JsonProperty("mpn")]
    public string Mpn { get; set; }

    [Newtonsoft.Json.JsonProperty("extra_info")]
    public string ExtraInfo { get; set; }

    [Newtonsoft.Json.JsonProperty("rejection_reason")]
    public string RejectionReason { get; set; }

    [Newtonsoft.Json.JsonProperty("return_reason")]
    public string ReturnReason { get; set; }

    /// <summary>
    /// One string, unlike Tags below, which is a list.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("serial_numbers")]
    public string SerialNumbers { get; set; }

    [Newtonsoft.Json.JsonProperty("tags")]
    public List<string> Tags { get; set; }
}

/// <summary>
/// Label and Value sit beside ShopValue, so both the marketplace's and the store's form of the size
/// can arrive together.
/// </summary>
public class LineItemSizeDto
{
    [Newtonsoft.Json.JsonProperty("label")]
    public string Label { get; set; }

    [Newtonsoft.Json.JsonProperty("value")]
    public string Value { get; set; }

    [Newtonsoft.Json.JsonProperty("shop_value")]
    public string ShopValue { get; set; }

    [Newtonsoft.Json.JsonProperty("shop_variation_uid")]
    public string ShopVariationUid { get; set; }

    [Newtonsoft.Json.JsonProperty("ean")]
    public string Ean { get; set; }

    [Newtonsoft.Json.JsonProperty("mpn")]
    public string Mpn { get; set; }
}

public class AcceptOptionsDto
{
    [Newtonsoft.Json.JsonProperty("number_of_parcels")]
    public List<int> NumberOfParcels { get; set; }

    [Newtonsoft.Json.JsonProperty("pickup_location")]
    public List<PickupLocationDto> PickupLocation { get; set; }

    [Newtonsoft.Json.JsonProperty("pickup_window")]
    public List<PickupWindowOptionDto> PickupWindow { get; set; }
}

public class PickupLocationDto
{
    [Newtonsoft.Json.JsonProperty("id")]
    public string Id { get; set; }

    [Newtonsoft.Json.JsonProperty("label")]
    public string Label { get; set; }
}

public class PickupWindowOptionDto
{
    /// <summary>
    /// Int here while PickupLocationDto.Id is a string; the accept request keeps the same split.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("id")]
    public int Id { get; set; }

    [Newtonsoft.Json.JsonProperty("label")]
    public string Label { get; set; }
}

public class RejectOptionsDto
{
    [Newtonsoft.Json.JsonProperty("line_item_rejection_reasons")]
    public List<RejectionReasonDto> LineItemRejectionReasons { get; set; }
}

public class RejectionReasonDto
{
    [Newtonsoft.Json.JsonProperty("id")]
    public int Id { get; set; }

    [Newtonsoft.Json.JsonProperty("label")]
    public string Label { get; set; }

    /// <summary>
    /// Non-nullable, so a missing key reads as false; the only quantity field in the reject body is
    /// the nullable RejectLineItem.AvailableQuantity.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("requires_available_quantity")]
    public bool RequiresAvailableQuantity { get; set; }
}

public class PickupWindowDto
{
    /// <summary>
    /// Both ends are raw strings and are not checked to be in order.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("from")]
    public string From { get; set; }

    [Newtonsoft.Json.JsonProperty("to")]
    public string To { get; set; }
}

public class RejectionInfoDto
{
    /// <summary>
    /// Reason and Actor are free text with no fixed set of values here.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("reason")]
    public string Reason { get; set; }

    [Newtonsoft.Json.JsonProperty("actor")]
    public string Actor { get; set; }
}

public class FeesDto
{
    [Newtonsoft.Json.JsonProperty("handling_fee")]
    public decimal? HandlingFee { get; set; }

    [Newtonsoft.Json.JsonProperty("skroutz_coins_fee")]
    public decimal? SkroutzCoinsFee { get; set; }

    [Newtonsoft.Json.JsonProperty("installments_fee")]
    public decimal? InstallmentsFee { get; set; }

    /// <summary>
    /// Nullable like every fee in this class, so a zero fee and an absent fee stay distinct.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("fbs_fee")]
    public decimal? FbsFee { get; set; }

    [Newtonsoft.Json.JsonProperty("plus_user_fee")]
    public decimal? PlusUserFee { get; set; }
}

public class ReplacementDto
{
    [Newtonsoft.Json.JsonProperty("code")]
    public string Code { get; set; }

    [Newtonsoft.Json.JsonProperty("type")]
    public string Type { get; set; }
}

public class ReturnInfoDto
{
    [Newtonsoft.Json.JsonProperty("return_uuid")]
    public string ReturnUuid { get; set; }

    /// <summary>
    /// Null when the key is absent, like the other lists without an initializer.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("tracking_ids")]
    public List<string> TrackingIds { get; set; }
}
