// Stand-in for nopCommerce: manufacturers; written from the plugin's calls.
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

public interface IManufacturerService
{
    Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId);

    /// <summary>The product's mappings to manufacturers that are not deleted (no published flag is stored, so showHidden changes nothing).</summary>
    Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false);
}

public class ManufacturerService(IRepository<Manufacturer> manufacturerRepository,
    IRepository<ProductManufacturer> productManufacturerRepository) : IManufacturerService
{
    public async Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId) =>
        manufacturerId > 0 ? await manufacturerRepository.GetByIdAsync(manufacturerId) : null;

    public async Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false) =>
        await (from pm in productManufacturerRepository.Table
               join m in manufacturerRepository.Table on pm.ManufacturerId equals m.Id
               where pm.ProductId == productId && !m.Deleted
               orderby pm.DisplayOrder, pm.Id
               select pm).ToListAsync();
}
