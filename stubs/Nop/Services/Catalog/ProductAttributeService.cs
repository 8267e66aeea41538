// Stand-in for nopCommerce: product attributes, their mappings and combinations; written from the plugin's calls.
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

public interface IProductAttributeService
{
    Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId);

    /// <summary>
    /// Mappings come ordered by Id alone in this stub, while nopCommerce orders them by
    /// DisplayOrder and then Id.
    /// </summary>
    Task<IList<ProductAttributeMapping>> GetProductAttributeMappingsByProductIdAsync(int productId);

    Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId);

    Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId);

    Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku);
}

public class ProductAttributeService(IRepository<ProductAttribute> productAttributeRepository,
    IRepository<ProductAttributeMapping> productAttributeMappingRepository,
    IRepository<ProductAttributeCombination> productAttributeCombinationRepository,
    IRepository<Product> productRepository) : IProductAttributeService
{
    public async Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId) =>
        productAttributeId > 0 ? await productAttributeRepository.GetByIdAsync(productAttributeId) : null;

    public async Task<IList<ProductAttributeMapping>> GetProductAttributeMappingsByProductIdAsync(int productId) =>
        await productAttributeMappingRepository.Table
            .Where(mapping => mapping.ProductId == productId)
            .OrderBy(mapping => mapping.Id)
            .ToListAsync();

    public async Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId) =>
        productId > 0
            ? await productAttributeCombinationRepository.Table
                .Where(combination => combination.ProductId == productId)
                .OrderBy(combination => combination.Id)
                .ToListAsync()
            : [];

    public async Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId) =>
        productAttributeCombinationId > 0 ? await productAttributeCombinationRepository.GetByIdAsync(productAttributeCombinationId) : null;

    /// <summary>The combination with this SKU whose product is not deleted.</summary>
    public async Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku)
    {
        if (string.IsNullOrWhiteSpace(sku))
            return null;

        sku = sku.Trim();
        return await (from combination in productAttributeCombinationRepository.Table
                      join product in productRepository.Table on combination.ProductId equals product.Id
                      where combination.Sku == sku && !product.Deleted
                      orderby combination.Id
                      select combination).FirstOrDefaultAsync();
    }
}
