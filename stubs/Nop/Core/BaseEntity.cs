// Stand-in for nopCommerce: the base of every stored entity; written from the plugin's calls.
namespace Nop.Core;

public abstract class BaseEntity
{
    public int Id { get; set; }
}
