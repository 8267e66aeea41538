// Stand-in for nopCommerce: the readable description of an attributes XML; written from the plugin's calls.
using System.Globalization;
using System.Net;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Catalog;

public interface IProductAttributeFormatter
{
    Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store, string separator = "<br />",
        bool htmlEncode = true, bool renderPrices = true, bool renderProductAttributes = true, bool renderGiftCardAttributes = true,
        bool allowHyperlinks = true);
}

/// <summary>
/// "Attribute: value [+adjustment]" per selected value. Price adjustments are shown as stored (no tax or currency
/// conversion for the customer/store); gift card attributes and download links are not kept here, so those flags change nothing.
/// </summary>
public class ProductAttributeFormatter(IRepository<ProductAttributeMapping> productAttributeMappingRepository,
    IProductAttributeService productAttributeService,
    IProductAttributeParser productAttributeParser) : IProductAttributeFormatter
{
    public async Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store, string separator = "<br />",
        bool htmlEncode = true, bool renderPrices = true, bool renderProductAttributes = true, bool renderGiftCardAttributes = true,
        bool allowHyperlinks = true)
    {
        if (!renderProductAttributes)
            return string.Empty;

        var lines = new List<string>();
        foreach (var (mappingId, value) in ProductAttributeParser.ParseValues(attributesXml))
        {
            var mapping = await productAttributeMappingRepository.GetByIdAsync(mappingId);
            if (mapping is null || mapping.ProductId != product.Id)
                continue;

            var name = (await productAttributeService.GetProductAttributeByIdAsync(mapping.ProductAttributeId))?.Name;
            var attributeValue = int.TryParse(value, out var valueId)
                ? (await productAttributeParser.ParseProductAttributeValuesAsync(attributesXml, mappingId)).FirstOrDefault(item => item.Id == valueId)
                : null;

            var text = $"{name}: {attributeValue?.Name ?? value}";
            if (renderPrices && attributeValue is { PriceAdjustment: not 0 })
                text += attributeValue.PriceAdjustmentUsePercentage
                    ? $" [{attributeValue.PriceAdjustment.ToString("+0.##;-0.##", CultureInfo.InvariantCulture)}%]"
                    : $" [{attributeValue.PriceAdjustment.ToString("+0.00;-0.00", CultureInfo.InvariantCulture)}]";

            lines.Add(htmlEncode ? WebUtility.HtmlEncode(text) : text);
        }

        return string.Join(separator, lines);
    }
}
