// Stand-in for nopCommerce: a stored setting; stores what the setting service is asked for.
namespace Nop.Core.Domain.Configuration;

public class Setting : BaseEntity
{
    public string Name { get; set; }
    public string Value { get; set; }
    public int StoreId { get; set; }
}
