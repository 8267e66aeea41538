/*
 * Filters webhook events by account, status and code, carrying the dropdown option lists, with
 * paging inherited from BaseSearchModel.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models;

public record WebhookEventSearchModel : BaseSearchModel
{
    /// <summary>
    /// Both option lists start empty, and StatusId starts at -1 rather than the int default of 0,
    /// so a fresh search has no real status selected.
    /// </summary>
    public WebhookEventSearchModel()
    {
        AvailableAccounts = new List<SelectListItem>();
        AvailableStatuses = new List<SelectListItem>();
        StatusId = -1;
    }

    /// <summary>
    /// Each filter's label is looked up from a locale resource key.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Event.Search.Account")]
    public int AccountId { get; set; }
    public IList<SelectListItem> AvailableAccounts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Event.Search.Status")]
    public int StatusId { get; set; }
    public IList<SelectListItem> AvailableStatuses { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Event.Search.Code")]
    public string Code { get; set; }
}
