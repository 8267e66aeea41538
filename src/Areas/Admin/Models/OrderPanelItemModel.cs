using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models;

/// <summary>
/// Represents an admin model view to manage a Skroutz order item
/// </summary>
public record OrderPanelItemModel : BaseNopModel
{
    #region Properties

    /// <summary>
    /// Gets or sets the line item Id
    /// </summary>
    public string LineItemId { get; set; }

    /// <summary>
    /// Gets or sets the product Id
    /// </summary>
    public int ProductId { get; set; }

    /// <summary>
    /// Gets or sets the product name
    /// </summary>
    public string ProductName { get; set; }

    /// <summary>
    /// Gets or sets the shop UID
    /// </summary>
    public string ShopUid { get; set; }

    /// <summary>
    /// Gets or sets the size
    /// </summary>
    public string Size { get; set; }

    /// <summary>
    /// Gets or sets the quantity
    /// </summary>
    public int Quantity { get; set; }

    /// <summary>
    /// Gets or sets the unit price
    /// </summary>
    public string UnitPrice { get; set; }

    /// <summary>
    /// Gets or sets the total price
    /// </summary>
    public string TotalPrice { get; set; }

    /// <summary>
    /// Gets or sets the decision
    /// </summary>
    public string Decision { get; set; }

    #endregion
}
