using FluentValidation;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Web.Framework;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models;

/// <summary>
/// Represents a model for adding a product to the Skroutz feed
/// </summary>
public record AddProductModel : BaseNopEntityModel
{
    #region Properties

    /// <summary>
    /// Gets or sets the name of the product
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the SKU of the product
    /// </summary>
    public string Sku { get; set; }

    /// <summary>
    /// Gets or sets the GTIN of the product
    /// </summary>
    public string Gtin { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the product is published
    /// </summary>
    public bool Published { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the product is in the feed
    /// </summary>
    public bool IsInFeed { get; set; }

    #endregion
}
