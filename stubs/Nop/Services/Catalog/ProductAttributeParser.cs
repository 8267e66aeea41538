// Stand-in for nopCommerce: reads the attributes XML of a cart item or combination; written from the plugin's calls.
using System.Xml.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

public interface IProductAttributeParser
{
    /// <summary>
    /// The attribute values selected in the XML
    /// (&lt;Attributes&gt;&lt;ProductAttribute ID="mapping id"&gt;&lt;ProductAttributeValue&gt;&lt;Value&gt;value id&lt;/Value&gt;...),
    /// of one mapping when productAttributeMappingId &gt; 0.
    /// </summary>
    Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml, int productAttributeMappingId = 0);
}

public class ProductAttributeParser(IRepository<ProductAttributeValue> productAttributeValueRepository) : IProductAttributeParser
{
    /// <summary>(mapping id, entered value) pairs in document order; malformed XML gives none.</summary>
    internal static IList<(int MappingId, string Value)> ParseValues(string attributesXml)
    {
        if (string.IsNullOrWhiteSpace(attributesXml))
            return [];

        try
        {
            return XDocument.Parse(attributesXml).Root?.Elements("ProductAttribute")
                .Where(attribute => int.TryParse((string)attribute.Attribute("ID"), out _))
                .SelectMany(attribute => attribute.Elements("ProductAttributeValue").Elements("Value")
                    .Select(value => (int.Parse((string)attribute.Attribute("ID")), value.Value.Trim())))
                .ToList() ?? [];
        }
        catch (System.Xml.XmlException)
        {
            return [];
        }
    }

    /// <summary>Whether both XMLs select the same values (order does not matter).</summary>
    internal static bool AreSameAttributes(string attributesXml1, string attributesXml2) =>
        ParseValues(attributesXml1).ToHashSet().SetEquals(ParseValues(attributesXml2));

    public async Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml, int productAttributeMappingId = 0)
    {
        var values = new List<ProductAttributeValue>();
        foreach (var (mappingId, value) in ParseValues(attributesXml))
        {
            if (productAttributeMappingId > 0 && mappingId != productAttributeMappingId || !int.TryParse(value, out var valueId))
                continue;

            var attributeValue = await productAttributeValueRepository.Table
                .FirstOrDefaultAsync(item => item.Id == valueId && item.ProductAttributeMappingId == mappingId);
            if (attributeValue is not null)
                values.Add(attributeValue);
        }

        return values;
    }
}
