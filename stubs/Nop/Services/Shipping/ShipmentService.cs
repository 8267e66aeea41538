// Stand-in for nopCommerce: shipments and their items; written from the plugin's calls.
using Nop.Core.Domain.Shipping;
using Nop.Data;

namespace Nop.Services.Shipping;

public interface IShipmentService
{
    Task<Shipment> GetShipmentByIdAsync(int shipmentId);

    Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId);

    Task InsertShipmentAsync(Shipment shipment);

    Task UpdateShipmentAsync(Shipment shipment);

    Task InsertShipmentItemAsync(ShipmentItem shipmentItem);
}

public class ShipmentService(IRepository<Shipment> shipmentRepository, IRepository<ShipmentItem> shipmentItemRepository) : IShipmentService
{
    public async Task<Shipment> GetShipmentByIdAsync(int shipmentId) =>
        shipmentId > 0 ? await shipmentRepository.GetByIdAsync(shipmentId) : null;

    public async Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId) =>
        await shipmentRepository.Table.Where(shipment => shipment.OrderId == orderId).OrderBy(shipment => shipment.Id).ToListAsync();

    public Task InsertShipmentAsync(Shipment shipment) => shipmentRepository.InsertAsync(shipment);

    public Task UpdateShipmentAsync(Shipment shipment) => shipmentRepository.UpdateAsync(shipment);

    public Task InsertShipmentItemAsync(ShipmentItem shipmentItem) => shipmentItemRepository.InsertAsync(shipmentItem);
}
