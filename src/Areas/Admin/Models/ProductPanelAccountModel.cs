/*
 * Holds one account's entry in a product panel: its identity, whether it uses the products API, an
 * ineligibility reason and its product row.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models;

public record ProductPanelAccountModel : BaseNopModel
{
    public int AccountId { get; set; }
    public string AccountName { get; set; }
    public bool UseProductsApi { get; set; }
    public string IneligibilityReason { get; set; }
    public SkroutzProductModel Row { get; set; }
}
