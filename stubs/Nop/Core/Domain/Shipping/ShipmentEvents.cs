// Stand-in for nopCommerce: shipment events; written from the plugin's calls.
namespace Nop.Core.Domain.Shipping;

public class ShipmentSentEvent(Shipment shipment)
{
    public Shipment Shipment { get; } = shipment;
}

public class ShipmentTrackingNumberSetEvent(Shipment shipment)
{
    public Shipment Shipment { get; } = shipment;
}
