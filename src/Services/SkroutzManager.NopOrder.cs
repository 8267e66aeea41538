/*
 * Returns the Nop order for a Skroutz order record, and whether it was newly created. A linked
 * order is returned unless it has been deleted, in which case null is returned. A record skipped
 * as cancelled is never imported. Any other record is imported now.
 */
using System;
using System.Threading.Tasks;
using Nop.Core.Domain.Orders;
using MelveVo.Plugin.Marketplace.Skroutz.Api;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services
{
    public partial class SkroutzManager
    {
        private async Task<(Order Order, bool Created)> EnsureNopOrderAsync(
            SkroutzAccount account,
            SkroutzOrder record,
            SkroutzOrderDto order)
        {
            // A linked record never triggers an import, even when its order has been deleted.
            if (record.OrderId > 0)
            {
                var existingOrder = await _orderService.GetOrderByIdAsync(record.OrderId);
                return (existingOrder is { Deleted: false } ? existingOrder : null, false);
            }

            // skip cancelled orders in Skroutz, to save in our system. it is just unnecessary
            if (
                record.ImportStatus == SkroutzOrderImportStatus.Skipped &&
                record.LastError?.StartsWith("Canceled", StringComparison.InvariantCulture) == true
            ) {
                // Matches the "Canceled in Skroutz" message written by ApplyCancellationAsync.
                return (null, false);
            }

            return (await ImportOrderAsync(record, account, order), true);
        }
    }
}
