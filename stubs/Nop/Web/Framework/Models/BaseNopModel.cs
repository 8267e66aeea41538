// Stand-in for nopCommerce: the base model records of the admin area; written from the plugin's calls.
namespace Nop.Web.Framework.Models;

public record BaseNopModel;

public record BaseNopEntityModel : BaseNopModel
{
    public int Id { get; set; }
}
