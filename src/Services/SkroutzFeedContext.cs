/*
 * Plain data holders for feed generation. SkroutzFeedContext carries the values that one feed run
 * of an account resolves once and reuses for every product. SkroutzFeedProduct is one product
 * entry, and SkroutzFeedVariation is one size variation listed under it. These types only hold
 * values and have no behaviour.
 */
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services;

/// <summary>
/// Data shared by all products of one feed run.
/// </summary>
public class SkroutzFeedContext
{
    public SkroutzAccount Account { get; set; }

    public Store Store { get; set; }

    public string StoreUrl { get; set; }

    public int LanguageId { get; set; }

    public Customer Customer { get; set; }

    public Currency EurCurrency { get; set; }

    public bool PrimaryIsEur { get; set; }

    public MeasureWeight Grams { get; set; }

    public MeasureWeight Kilograms { get; set; }

    public ISet<string> SizeAttributeNames { get; set; }
}

/// <summary>
/// One product of the feed.
/// </summary>
public class SkroutzFeedProduct
{
    public string UniqueId { get; set; }

    public string Name { get; set; }

    public string Link { get; set; }

    /// <summary>
    /// Starts as an empty list, so images can be added without a null check.
    /// </summary>
    public IList<string> Images { get; set; } = new List<string>();

    public string Category { get; set; }

    public decimal PriceWithVat { get; set; }

    public decimal Vat { get; set; }

    public string Manufacturer { get; set; }

    public string Mpn { get; set; }

    public string Ean { get; set; }

    public string Availability { get; set; }

    public int Quantity { get; set; }

    public string Weight { get; set; }

    public string Description { get; set; }

    public string Size { get; set; }

    /// <summary>
    /// Get-only and created empty, so callers add variations to this list but can't replace it.
    /// </summary>
    public IList<SkroutzFeedVariation> Variations { get; } = new List<SkroutzFeedVariation>();
}

/// <summary>
/// One size variation of a feed product.
/// </summary>
public class SkroutzFeedVariation
{
    public int CombinationId { get; set; }

    public string VariationId { get; set; }

    public string Size { get; set; }

    public int Quantity { get; set; }

    public decimal PriceWithVat { get; set; }

    public string Availability { get; set; }

    public string ManufacturerSku { get; set; }

    public string Ean { get; set; }

    public string Link { get; set; }
}
