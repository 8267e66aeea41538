using System.Collections.Generic;
using FluentValidation;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models;

/// <summary>
/// Represents a model for adding products to the Skroutz feed
/// </summary>
public record AddProductToFeedModel : BaseNopModel
{
    #region Properties

    /// <summary>
    /// Gets or sets the account identifier
    /// </summary>
    public int AccountId { get; set; }

    /// <summary>
    /// Gets or sets the selected product IDs
    /// </summary>
    public IList<int> SelectedProductIds { get; set; }
    #endregion

    #region Ctor

    public AddProductToFeedModel()
    {
        SelectedProductIds = new List<int>();
    }

    #endregion
}
