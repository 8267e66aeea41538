/*
 * Reconciles a Skroutz cancellation or rejection with local state. The Skroutz order record always
 * gets its shipment marked not required, and its invoice marked not required unless the invoice
 * was already sent. When no live Nop order is linked, the record is marked Skipped with a
 * "Canceled in Skroutz" message, which EnsureNopOrderAsync later reads to avoid importing it. When
 * a Nop order exists, it is cancelled without notifying the customer, but only if nothing has
 * shipped yet. If shipping has started, a note and a warning are written, and only when the
 * Skroutz state actually changed.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Cms;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Services;
using Nop.Web.Framework;
using Nop.Web.Framework.Menu;
using MelveVo.Plugin.Marketplace.Skroutz.Api;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services
{
    public partial class SkroutzManager
    {
        private async Task ApplyCancellationAsync(SkroutzAccount account, SkroutzOrder record, SkroutzOrderDto order, bool stateChanged)
        {
            record.ShipmentStatus = SkroutzShipmentStatus.NotRequired;
            // An invoice already marked Sent keeps that status. Every other invoice status becomes
            // NotRequired.
            if (record.InvoiceStatus != SkroutzInvoiceStatus.Sent)
            {
                record.InvoiceStatus = SkroutzInvoiceStatus.NotRequired;
            }

            // The note is empty when there is no reason. Otherwise it becomes, for example, "
            // (shop: stock issue)" for Actor "shop" and Reason "stock issue".
            var rejectionNote = order.RejectionInfo == null || string.IsNullOrWhiteSpace(order.RejectionInfo.Reason)
                ? string.Empty
                : $" ({order.RejectionInfo.Actor}: {order.RejectionInfo.Reason})";

            // An OrderId of 0 means no Nop order has been linked, so the lookup is skipped.
            var nopOrder = record.OrderId > 0
                ? await _orderService.GetOrderByIdAsync(record.OrderId)
                : null;

            if (nopOrder == null || nopOrder.Deleted)
            {
                // The message is rewritten only if the record is not already Skipped with a
                // "Canceled in Skroutz" message. This keeps a repeated sync from churning
                // LastError. The "Canceled" prefix is what EnsureNopOrderAsync checks before
                // importing.
                if (record.ImportStatus != SkroutzOrderImportStatus.Skipped ||
                    record.LastError?.StartsWith("Canceled in Skroutz", StringComparison.InvariantCulture) != true)
                {
                    record.ImportStatus = SkroutzOrderImportStatus.Skipped;
                    // The message is truncated to 4000 characters.
                    record.LastError = CommonHelper.EnsureMaximumLength($"Canceled in Skroutz: {record.State}{rejectionNote}", 4000);
                }

                await _skroutzOrderService.UpdateAsync(record);
                return;
            }

            // The shipment and invoice status changes are stored before any Nop-side work begins.
            await _skroutzOrderService.UpdateAsync(record);

            // A Nop order that is already cancelled needs nothing more. No note is added, so
            // repeated syncs stay quiet.
            if (nopOrder.OrderStatus == OrderStatus.Cancelled)
            {
                return;
            }

            if (nopOrder.ShippingStatus == ShippingStatus.ShippingNotRequired || nopOrder.ShippingStatus == ShippingStatus.NotYetShipped)
            {
                try
                {
                    // The false argument cancels the order without notifying the customer.
                    await _orderProcessingService.CancelOrderAsync(nopOrder, false);
                    await AddOrderNoteAsync(nopOrder.Id, $"Skroutz order {record.State}{rejectionNote}");
                    await _logService.LogAsync(account, SkroutzLogType.OrderSync, SkroutzLogLevel.Information,
                        $"Skroutz order {record.Code} was {record.State}; Nop order {nopOrder.CustomOrderNumber} was cancelled.", null, nopOrder.Id, 0, record.Code);
                }
                catch (Exception ex)
                {
                    // A cancellation failure is recorded as an order note and a warning rather
                    // than rethrown, so the caller carries on.
                    await AddOrderNoteAsync(nopOrder.Id, $"Skroutz order {record.State}{rejectionNote}, but automatic Nop cancellation failed: {ex.Message}");
                    await _logService.LogAsync(account, SkroutzLogType.OrderSync, SkroutzLogLevel.Warning,
                        $"Skroutz order {record.Code} was {record.State}; Nop order {nopOrder.CustomOrderNumber} cancellation failed: {ex.Message}", ex.ToString(), nopOrder.Id, 0, record.Code);
                }
                return;
            }

            // Shipping has progressed, so the order is left alone. The note and warning are
            // written only on a state change, which prevents a duplicate note on every sync of the
            // same cancelled order.
            if (stateChanged)
            {
                await AddOrderNoteAsync(nopOrder.Id, $"Skroutz order {record.State}{rejectionNote}. Nop dispatch is already in progress and was not changed automatically.");
                await _logService.LogAsync(account, SkroutzLogType.OrderSync, SkroutzLogLevel.Warning,
                    $"Skroutz order {record.Code} was {record.State}; Nop order {nopOrder.CustomOrderNumber} was not cancelled because shipping has already progressed.", null, nopOrder.Id, 0, record.Code);
            }
        }
    }
}
