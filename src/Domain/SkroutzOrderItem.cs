/*
 * Stores one line of a Skroutz order, linked to its parent by SkroutzOrderId. It holds marketplace
 * identifiers, pricing, size data and the matched ProductId and CombinationId.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Skroutz.Domain;

/// <summary>
/// Represents one Skroutz marketplace order line item.
/// </summary>
public class SkroutzOrderItem : BaseEntity
{
    public int SkroutzOrderId { get; set; }
    public string LineItemId { get; set; }
    public int OrderItemId { get; set; }
    public string ShopUid { get; set; }
    public string ShopVariationUid { get; set; }
    public string ProductName { get; set; }
    public string Ean { get; set; }
    public string Mpn { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal TotalPrice { get; set; }
    public bool PriceIncludesVat { get; set; }
    public decimal Commission { get; set; }
    public string SizeLabel { get; set; }
    public string SizeValue { get; set; }
    public string ExtraInfo { get; set; }
    public int ProductId { get; set; }
    public int CombinationId { get; set; }
    public string Decision { get; set; }
    /// <summary>
    /// These are nullable, so an absent rejection reason or available quantity stays distinct from
    /// zero.
    /// </summary>
    public int? RejectionReasonId { get; set; }
    public int? AvailableQuantity { get; set; }
}
