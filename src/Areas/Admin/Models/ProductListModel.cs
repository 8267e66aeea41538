/*
 * A paged list result whose rows are SkroutzProductModel records; it adds no members of its own.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models
{
    public record ProductListModel : BasePagedListModel<SkroutzProductModel>
    {
    }
}
