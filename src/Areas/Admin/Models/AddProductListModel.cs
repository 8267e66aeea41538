using FluentValidation;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models;

/// <summary>
/// Represents a list model for adding products to the Skroutz feed
/// </summary>
public record AddProductListModel : BasePagedListModel<AddProductModel>
{
}
