// Stand-in for nopCommerce: stores; written from the plugin's calls.
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Stores;

/// <summary>
/// Reads stores from the repository; GetAllStoresAsync sorts by Id only, while nopCommerce sorts by
/// DisplayOrder, then Id.
/// </summary>
public interface IStoreService
{
    Task<IList<Store>> GetAllStoresAsync();

    Task<Store> GetStoreByIdAsync(int storeId);
}

public class StoreService(IRepository<Store> storeRepository) : IStoreService
{
    public async Task<IList<Store>> GetAllStoresAsync() =>
        await storeRepository.Table.OrderBy(store => store.Id).ToListAsync();

    public async Task<Store> GetStoreByIdAsync(int storeId) =>
        storeId > 0 ? await storeRepository.GetByIdAsync(storeId) : null;
}
