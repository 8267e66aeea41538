// Stand-in for nopCommerce: the custom order number; written from the plugin's calls.
using System.Globalization;
using Nop.Core.Domain.Orders;

namespace Nop.Services.Orders;

public interface ICustomNumberFormatter
{
    string GenerateOrderCustomNumber(Order order);
}

/// <summary>No custom number mask is configured here, so the number is the order id (nopCommerce's default mask "{ID}").</summary>
public class CustomNumberFormatter : ICustomNumberFormatter
{
    public string GenerateOrderCustomNumber(Order order) => order.Id.ToString(CultureInfo.InvariantCulture);
}
