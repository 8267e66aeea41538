// Stand-in for nopCommerce: products and their stock; written from the plugin's calls.
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Stores;

namespace Nop.Services.Catalog;

public interface IProductService
{
    Task<Product> GetProductByIdAsync(int productId);

    Task<IList<Product>> GetProductsByIdsAsync(int[] productIds);

    /// <summary>The first not deleted product with this SKU.</summary>
    Task<Product> GetProductBySkuAsync(string sku);

    Task InsertProductAsync(Product product);

    /// <summary>Not deleted products by name; unless showHidden only published and currently available ones.</summary>
    Task<IPagedList<Product>> SearchProductsAsync(int pageIndex = 0, int pageSize = int.MaxValue, IList<int> categoryIds = null,
        int storeId = 0, ProductType? productType = null, string keywords = null, bool showHidden = false);

    /// <summary>The stock of a product whose inventory is managed per product (0 otherwise).</summary>
    Task<int> GetTotalStockQuantityAsync(Product product);

    /// <summary>Changes the stock of the product, or of its combination with these attributes when stock is managed by attributes.</summary>
    Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "");
}

/// <summary>No stock history is stored: the message of an inventory change is not kept.</summary>
public class ProductService(IRepository<Product> productRepository,
    IRepository<ProductCategory> productCategoryRepository,
    IRepository<ProductAttributeCombination> productAttributeCombinationRepository,
    IStoreMappingService storeMappingService) : IProductService
{
    public async Task<Product> GetProductByIdAsync(int productId) =>
        productId > 0 ? await productRepository.GetByIdAsync(productId) : null;

    public async Task<IList<Product>> GetProductsByIdsAsync(int[] productIds)
    {
        if (productIds is null || productIds.Length == 0)
            return [];

        var products = await productRepository.Table.Where(product => productIds.Contains(product.Id)).ToListAsync();
        return productIds.Select(id => products.FirstOrDefault(product => product.Id == id)).Where(product => product is not null).ToList();
    }

    public async Task<Product> GetProductBySkuAsync(string sku)
    {
        if (string.IsNullOrWhiteSpace(sku))
            return null;

        sku = sku.Trim();
        return await productRepository.Table.Where(product => !product.Deleted && product.Sku == sku)
            .OrderBy(product => product.Id).FirstOrDefaultAsync();
    }

    public Task InsertProductAsync(Product product) => productRepository.InsertAsync(product);

    public async Task<IPagedList<Product>> SearchProductsAsync(int pageIndex = 0, int pageSize = int.MaxValue, IList<int> categoryIds = null,
        int storeId = 0, ProductType? productType = null, string keywords = null, bool showHidden = false)
    {
        var now = DateTime.UtcNow;
        var query = productRepository.Table.Where(product => !product.Deleted);

        if (!showHidden)
            query = query.Where(product => product.Published
                && (!product.AvailableStartDateTimeUtc.HasValue || product.AvailableStartDateTimeUtc <= now)
                && (!product.AvailableEndDateTimeUtc.HasValue || product.AvailableEndDateTimeUtc >= now));

        if (productType.HasValue)
        {
            var productTypeId = (int)productType.Value;
            query = query.Where(product => product.ProductTypeId == productTypeId);
        }

        if (!string.IsNullOrWhiteSpace(keywords))
        {
            var text = keywords.Trim();
            query = query.Where(product => product.Name.Contains(text) || product.Sku == text);
        }

        if (categoryIds?.Any(id => id > 0) == true)
        {
            var ids = categoryIds.Where(id => id > 0).ToList();
            query = query.Where(product => productCategoryRepository.Table.Any(pc => pc.ProductId == product.Id && ids.Contains(pc.CategoryId)));
        }

        if (storeId > 0)
            query = await storeMappingService.ApplyStoreMapping(query, storeId);

        return await query.OrderBy(product => product.Name).ThenBy(product => product.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// The stub returns StockQuantity for a product whose stock is managed per product, unlike
    /// nopCommerce, which sums the product's warehouse inventories when the product uses multiple
    /// warehouses.
    /// </summary>
    public Task<int> GetTotalStockQuantityAsync(Product product)
    {
        ArgumentNullException.ThrowIfNull(product);
        return Task.FromResult(product.ManageInventoryMethod == ManageInventoryMethod.ManageStock ? product.StockQuantity : 0);
    }

    /// <summary>
    /// Only the stored stock quantity changes here. nopCommerce also adjusts warehouse inventory
    /// for products in multiple warehouses and applies the product's low-stock activity and
    /// notification, which this stub skips.
    /// </summary>
    public async Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "")
    {
        ArgumentNullException.ThrowIfNull(product);
        if (quantityToChange == 0)
            return;

        switch (product.ManageInventoryMethod)
        {
            case ManageInventoryMethod.ManageStock:
                product.StockQuantity += quantityToChange;
                await productRepository.UpdateAsync(product);
                break;

            case ManageInventoryMethod.ManageStockByAttributes:
                var combination = (await productAttributeCombinationRepository.Table.Where(c => c.ProductId == product.Id).ToListAsync())
                    .FirstOrDefault(c => ProductAttributeParser.AreSameAttributes(c.AttributesXml, attributesXml));
                if (combination is null)
                    return;

                combination.StockQuantity += quantityToChange;
                await productAttributeCombinationRepository.UpdateAsync(combination);
                break;
        }
    }
}
