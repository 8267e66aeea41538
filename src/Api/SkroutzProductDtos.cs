/*
 * Carries batch stock and price updates out to the marketplace and the answers that come back. A
 * ProductBatchRequest holds one ProductUpdate per product, each with optional per-variation
 * overrides. The response's Id can be matched to a BatchStatusResponse, whose per-product and
 * per-variation results report how each item was handled.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Marketplace.Skroutz.Api;

/// <summary>
/// Product availability batch update request
/// </summary>
public class ProductBatchRequest
{
    /// <summary>
    /// Starts empty, so a batch with no added products is written as [] instead of null.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("data")]
    public List<ProductUpdate> Data { get; set; } = [];
}

public class ProductUpdate
{
    [Newtonsoft.Json.JsonProperty("product_id")]
    public string ProductId { get; set; }

    [Newtonsoft.Json.JsonProperty("quantity")]
    public int Quantity { get; set; }

    [Newtonsoft.Json.JsonProperty("enabled")]
    public bool Enabled { get; set; }

    /// <summary>
    /// Whole numbers only, unlike the decimal prices on order line items, so the caller must
    /// convert a store price before assigning it.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("price")]
    public int Price { get; set; }

    /// <summary>
    /// Null by default, and under Newtonsoft's default null handling it is written as null when no
    /// variations are set.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("variations")]
    public List<VariationUpdate> Variations { get; set; }
}

public class VariationUpdate
{
    [Newtonsoft.Json.JsonProperty("variation_id")]
    public string VariationId { get; set; }

    [Newtonsoft.Json.JsonProperty("quantity")]
    public int Quantity { get; set; }

    [Newtonsoft.Json.JsonProperty("enabled")]
    public bool Enabled { get; set; }

    /// <summary>
    /// Nullable, unlike ProductUpdate.Price, so an unset variation price is written as null rather
    /// than 0.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("price")]
    public int? Price { get; set; }
}

/// <summary>
/// Batch response
/// </summary>
public class ProductBatchResponse
{
    [Newtonsoft.Json.JsonProperty("success")]
    public bool Success { get; set; }

    /// <summary>
    /// Nullable string identifying the submitted batch, the same type as BatchStatusResponse.Id.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("id")]
    public string Id { get; set; }

    [Newtonsoft.Json.JsonProperty("message")]
    public string Message { get; set; }
}

public class BatchStatusResponse
{
    [Newtonsoft.Json.JsonProperty("id")]
    public string Id { get; set; }

    /// <summary>
    /// Status is free text at both batch and item level, with no enum binding it.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("status")]
    public string Status { get; set; }

    [Newtonsoft.Json.JsonProperty("created_at")]
    public string CreatedAt { get; set; }

    [Newtonsoft.Json.JsonProperty("results")]
    public List<BatchResult> Results { get; set; }
}

public class BatchResult
{
    [Newtonsoft.Json.JsonProperty("product_id")]
    public string ProductId { get; set; }

    [Newtonsoft.Json.JsonProperty("status")]
    public string Status { get; set; }

    [Newtonsoft.Json.JsonProperty("message")]
    public string Message { get; set; }

    [Newtonsoft.Json.JsonProperty("executed_at")]
    public string ExecutedAt { get; set; }

    /// <summary>
    /// Nested per-variation results, null when the key is absent.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("variations")]
    public List<VariationResult> Variations { get; set; }
}

public class VariationResult
{
    [Newtonsoft.Json.JsonProperty("variation_id")]
    public string VariationId { get; set; }

    [Newtonsoft.Json.JsonProperty("status")]
    public string Status { get; set; }

    [Newtonsoft.Json.JsonProperty("message")]
    public string Message { get; set; }

    [Newtonsoft.Json.JsonProperty("executed_at")]
    public string ExecutedAt { get; set; }
}
