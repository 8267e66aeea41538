/*
 * Groups a product's id, name and log count with one ProductPanelAccountModel entry per account.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models;

public record ProductPanelModel : BaseNopModel
{
    /// <summary>
    /// Starts Accounts as an empty list, so views can loop over it even when no entries are added.
    /// </summary>
    public ProductPanelModel()
    {
        Accounts = new List<ProductPanelAccountModel>();
    }

    public int ProductId { get; set; }
    public string ProductName { get; set; }
    public int LogCount { get; set; }
    public IList<ProductPanelAccountModel> Accounts { get; set; }
}
