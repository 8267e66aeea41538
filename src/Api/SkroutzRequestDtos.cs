/*
 * Bodies the store sends to accept an order, reject line items by reason id, and report courier
 * tracking codes, each written by Newtonsoft.Json under the snake_case names given.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Marketplace.Skroutz.Api;

/// <summary>
/// Request body for accepting an order
/// </summary>
public class AcceptOrderRequest
{
    [Newtonsoft.Json.JsonProperty("pickup_location")]
    public string PickupLocation { get; set; }

    /// <summary>
    /// Non-nullable int, so an unset value is written as 0 rather than left out.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("pickup_window")]
    public int PickupWindow { get; set; }

    /// <summary>
    /// Nullable; under Newtonsoft's default null handling an unset value is written as null, not
    /// omitted.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("number_of_parcels")]
    public int? NumberOfParcels { get; set; }
}

/// <summary>
/// Request body for rejecting an order
/// </summary>
public class RejectOrderRequest
{
    [Newtonsoft.Json.JsonProperty("line_items")]
    public List<RejectLineItem> LineItems { get; set; }

    [Newtonsoft.Json.JsonProperty("rejection_reason_other")]
    public string RejectionReasonOther { get; set; }
}

public class RejectLineItem
{
    [Newtonsoft.Json.JsonProperty("id")]
    public string Id { get; set; }

    [Newtonsoft.Json.JsonProperty("reason_id")]
    public int ReasonId { get; set; }

    /// <summary>
    /// Nullable, so it is written as null for reasons that need no quantity.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("available_quantity")]
    public int? AvailableQuantity { get; set; }
}

/// <summary>
/// Request body for tracking details
/// </summary>
public class TrackingDetailsRequest
{
    /// <summary>
    /// Starts as an empty list, so a request built without adding any detail is written as []
    /// rather than null.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("tracking_details")]
    public List<TrackingDetail> TrackingDetails { get; set; } = [];
}

public class TrackingDetail
{
    [Newtonsoft.Json.JsonProperty("courier")]
    public string Courier { get; set; }

    [Newtonsoft.Json.JsonProperty("tracking_code")]
    public string TrackingCode { get; set; }
}
