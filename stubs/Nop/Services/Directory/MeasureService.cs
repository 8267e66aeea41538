// Stand-in for nopCommerce: weight measures; written from the plugin's calls.
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

public interface IMeasureService
{
    Task<MeasureWeight> GetMeasureWeightBySystemKeywordAsync(string systemKeyword);

    Task<decimal> ConvertFromPrimaryMeasureWeightAsync(decimal value, MeasureWeight targetMeasureWeight);
}

/// <summary>Each MeasureWeight's Ratio is its amount per one unit of the primary weight (ratio 1).</summary>
public class MeasureService(IRepository<MeasureWeight> measureWeightRepository) : IMeasureService
{
    public async Task<MeasureWeight> GetMeasureWeightBySystemKeywordAsync(string systemKeyword)
    {
        if (string.IsNullOrEmpty(systemKeyword))
            return null;

        var keyword = systemKeyword.ToLowerInvariant();
        return await measureWeightRepository.Table.FirstOrDefaultAsync(weight => weight.SystemKeyword.ToLower() == keyword);
    }

    public Task<decimal> ConvertFromPrimaryMeasureWeightAsync(decimal value, MeasureWeight targetMeasureWeight)
    {
        ArgumentNullException.ThrowIfNull(targetMeasureWeight);
        // Unlike nopCommerce, a zero value or the base weight is not returned early, so the ratio
        // is always checked and applied.
        if (targetMeasureWeight.Ratio == decimal.Zero)
            throw new InvalidOperationException($"Exchange ratio not set for weight [{targetMeasureWeight.SystemKeyword}]");

        return Task.FromResult(value * targetMeasureWeight.Ratio);
    }
}
