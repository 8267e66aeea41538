// Stand-in for nopCommerce: addresses; written from the plugin's calls.
using Nop.Core.Domain.Common;
using Nop.Data;

namespace Nop.Services.Common;

public interface IAddressService
{
    Task<Address> GetAddressByIdAsync(int addressId);

    Task InsertAddressAsync(Address address);

    Task UpdateAddressAsync(Address address);
}

public class AddressService(IRepository<Address> addressRepository) : IAddressService
{
    public async Task<Address> GetAddressByIdAsync(int addressId) =>
        addressId > 0 ? await addressRepository.GetByIdAsync(addressId) : null;

    /// <summary>
    /// Unlike nopCommerce, sets no CreatedOnUtc and keeps zero country/state ids.
    /// </summary>
    public Task InsertAddressAsync(Address address) => addressRepository.InsertAsync(address);

    public Task UpdateAddressAsync(Address address) => addressRepository.UpdateAsync(address);
}
