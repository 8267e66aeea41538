// Stand-in for nopCommerce: a weight unit; written from the plugin's calls.
namespace Nop.Core.Domain.Directory;

public class MeasureWeight : BaseEntity
{
    public string Name { get; set; }
    public string SystemKeyword { get; set; }

    /// <summary>Units of this weight per unit of the primary weight.</summary>
    public decimal Ratio { get; set; }
}
