using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models
{
    /// <summary>
    /// Paged list of logs.
    /// </summary>
    public record LogListModel : BasePagedListModel<LogModel>
    {
    }
}
