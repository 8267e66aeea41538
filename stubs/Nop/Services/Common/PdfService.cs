// Stand-in for nopCommerce: the order PDF; written from the plugin's calls.
using System.Globalization;
using System.Text;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Orders;

namespace Nop.Services.Common;

public interface IPdfService
{
    Task PrintOrderToPdfAsync(Stream stream, Order order, Language language = null, Store store = null);
}

/// <summary>
/// A one-page PDF (hand-written PDF 1.4, Helvetica) listing the store, the order number, date and total, and one line per item.
/// The standard font has no Greek glyphs: characters outside printable ASCII are written as '?'.
/// </summary>
public class PdfService(IOrderService orderService, IProductService productService) : IPdfService
{
    protected static string PdfText(string text) =>
        new string((text ?? string.Empty).Select(c => c is >= ' ' and <= '~' ? c : '?').ToArray())
            .Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

    /// <summary>
    /// The language argument is ignored here, whereas nopCommerce localizes the invoice text;
    /// addresses, payment and shipping details are not printed either.
    /// </summary>
    public async Task PrintOrderToPdfAsync(Stream stream, Order order, Language language = null, Store store = null)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(order);

        var number = string.IsNullOrEmpty(order.CustomOrderNumber) ? order.Id.ToString(CultureInfo.InvariantCulture) : order.CustomOrderNumber;
        var lines = new List<string>
        {
            store?.Name,
            $"Order #{number}",
            $"Date: {order.CreatedOnUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)} UTC",
            string.Empty
        };
        // Only the first 40 items are printed, where nopCommerce lists every item of the order.
        foreach (var item in (await orderService.GetOrderItemsAsync(order.Id)).Take(40))
        {
            var name = (await productService.GetProductByIdAsync(item.ProductId))?.Name ?? $"Product {item.ProductId}";
            lines.Add($"{item.Quantity} x {name}  {item.PriceInclTax.ToString("0.00", CultureInfo.InvariantCulture)} {order.CustomerCurrencyCode}");
        }
        lines.Add(string.Empty);
        lines.Add($"Order total: {order.OrderTotal.ToString("0.00", CultureInfo.InvariantCulture)} {order.CustomerCurrencyCode}");

        var content = new StringBuilder("BT /F1 11 Tf 14 TL 50 800 Td\n");
        foreach (var line in lines)
            content.Append('(').Append(PdfText(line)).Append(") Tj T*\n");
        content.Append("ET");

        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream"
        };

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");

        var bytes = Encoding.ASCII.GetBytes(pdf.ToString());
        await stream.WriteAsync(bytes);
    }
}
