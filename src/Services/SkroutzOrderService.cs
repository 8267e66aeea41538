/*
 * Stores and queries marketplace order records and their line items, where a record is linked to a
 * nopCommerce order through OrderId and an OrderId of 0 means it has no link. The per-account
 * sweep queries for shipment, invoice and reconciliation each return at most maxCount records in a
 * fixed order. The PII cleanup query also reads the nop order table, to pick records whose
 * customer data is still retained. UpdateAsync stamps UpdatedOnUtc, while inserts and item writes
 * go straight to the repositories.
 */
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services;

/// <summary>
/// Marketplace order records linked to nopCommerce orders — CRUD and sweep queries
/// </summary>
public class SkroutzOrderService
{
    #region Fields

    /// <summary>
    /// Used only by GetOrdersForPiiCleanupAsync, which joins to nop orders and checks whether they
    /// still exist.
    /// </summary>
    protected readonly IRepository<Order> _orderRepository;
    protected readonly IRepository<SkroutzOrder> _skroutzOrderRepository;
    protected readonly IRepository<SkroutzOrderItem> _skroutzOrderItemRepository;

    #endregion

    #region Ctor

    public SkroutzOrderService(IRepository<Order> orderRepository,
        IRepository<SkroutzOrder> skroutzOrderRepository,
        IRepository<SkroutzOrderItem> skroutzOrderItemRepository)
    {
        _orderRepository = orderRepository;
        _skroutzOrderRepository = skroutzOrderRepository;
        _skroutzOrderItemRepository = skroutzOrderItemRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Zero or negative ids return null without querying the database.
    /// </summary>
    public virtual async Task<SkroutzOrder> GetByIdAsync(int id) =>
        id > 0 ? await _skroutzOrderRepository.GetByIdAsync(id) : null;

    /// <summary>
    /// Null or empty input returns a new empty list. Ids with no matching row are simply absent,
    /// and results come back in database order, not input order.
    /// </summary>
    public virtual async Task<IList<SkroutzOrder>> GetByIdsAsync(IList<int> ids)
    {
        if (ids == null || !ids.Any())
            return new List<SkroutzOrder>();

        // Duplicates are removed before the Contains filter, so { 5, 5, 7 } filters on { 5, 7 }.
        var distinctIds = ids.Distinct().ToArray();
        return await _skroutzOrderRepository.Table.Where(x => distinctIds.Contains(x.Id)).ToListAsync();
    }

    /// <summary>
    /// Gets the record by its marketplace order code (trimmed)
    /// </summary>
    public virtual async Task<SkroutzOrder> GetByCodeAsync(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;

        // Trimming lets an input of " ABC " match a stored code "ABC". This is an exact match,
        // unlike the substring match in SearchAsync.
        var normalizedCode = code.Trim();
        return await _skroutzOrderRepository.Table.FirstOrDefaultAsync(x => x.Code == normalizedCode);
    }

    /// <summary>
    /// Gets the record linked to the given nop order.
    /// </summary>
    public virtual async Task<SkroutzOrder> GetByOrderIdAsync(int orderId) =>
        orderId > 0
            ? await _skroutzOrderRepository.Table.FirstOrDefaultAsync(x => x.OrderId == orderId)
            : null;

    /// <summary>
    /// No timestamps are set here, so CreatedOnUtc must come from the caller. The PII cleanup
    /// cutoff falls back to it when LastCheckedUtc is null.
    /// </summary>
    public virtual async Task InsertAsync(SkroutzOrder record) =>
        await _skroutzOrderRepository.InsertAsync(record);

    public virtual async Task UpdateAsync(SkroutzOrder record)
    {
        // Always overwritten, so callers need not set UpdatedOnUtc themselves.
        record.UpdatedOnUtc = DateTime.UtcNow;
        await _skroutzOrderRepository.UpdateAsync(record);
    }

    /// <summary>
    /// Each supplied filter is ANDed, and null or blank arguments are skipped. With the default
    /// pageSize of int.MaxValue, every match comes back in one page.
    /// </summary>
    public virtual async Task<IPagedList<SkroutzOrder>> SearchAsync(int? accountId = null, string state = null,
        int? importStatusId = null, int? shipmentStatusId = null, int? invoiceStatusId = null,
        string code = null, int? orderId = null, DateTime? placedFromUtc = null, DateTime? placedToUtc = null,
        int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _skroutzOrderRepository.Table;

        if (accountId.HasValue)
            query = query.Where(x => x.AccountId == accountId.Value);

        if (!string.IsNullOrWhiteSpace(state))
            query = query.Where(x => x.State == state);

        if (importStatusId.HasValue)
            query = query.Where(x => x.ImportStatusId == importStatusId.Value);

        if (shipmentStatusId.HasValue)
            query = query.Where(x => x.ShipmentStatusId == shipmentStatusId.Value);

        if (invoiceStatusId.HasValue)
            query = query.Where(x => x.InvoiceStatusId == invoiceStatusId.Value);

        if (!string.IsNullOrWhiteSpace(code))
        {
            var text = code.Trim();
            // Substring match, so searching "12" finds codes "A123" and "120".
            query = query.Where(x => x.Code.Contains(text));
        }

        if (orderId.HasValue)
            query = query.Where(x => x.OrderId == orderId.Value);

        if (placedFromUtc.HasValue)
            query = query.Where(x => x.OrderPlacedUtc >= placedFromUtc.Value);

        // Both date bounds are inclusive.
        if (placedToUtc.HasValue)
            query = query.Where(x => x.OrderPlacedUtc <= placedToUtc.Value);

        // The Id tiebreak gives records with the same OrderPlacedUtc a fixed order, so paging
        // doesn't shift between requests.
        return await query
            .OrderByDescending(x => x.OrderPlacedUtc)
            .ThenByDescending(x => x.Id)
            .ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Gets orders of the selected account waiting for shipment registration: shipment status Pending, or
    /// Failed with NextShipmentAttemptOnUtc null or <= utcNow.
    /// </summary>
    public virtual async Task<IList<SkroutzOrder>> GetOrdersForShipmentAsync(int accountId, DateTime utcNow, int maxCount)
    {
        // OrderId > 0 keeps out records with no nop order. A Failed record with
        // NextShipmentAttemptOnUtc 10:05 is skipped when utcNow is 10:00 and picked at 10:05 or
        // later. A Failed record with no next attempt set is picked at once. Lowest ids come
        // first.
        return await _skroutzOrderRepository.Table
            .Where(x => x.AccountId == accountId
                        && x.OrderId > 0
                        && (x.ShipmentStatusId == (int)SkroutzShipmentStatus.Pending
                            || (x.ShipmentStatusId == (int)SkroutzShipmentStatus.Failed
                                && (x.NextShipmentAttemptOnUtc == null || x.NextShipmentAttemptOnUtc <= utcNow))))
            .OrderBy(x => x.Id)
            .Take(maxCount)
            .ToListAsync();
    }

    /// <summary>
    /// Gets orders of the selected account waiting for invoice/receipt: invoice status Pending, or
    /// Failed with NextInvoiceAttemptOnUtc null or <= utcNow.
    /// </summary>
    public virtual async Task<IList<SkroutzOrder>> GetOrdersForInvoiceAsync(int accountId, DateTime utcNow, int maxCount)
    {
        // Same selection as the shipment query, applied to the invoice status and
        // NextInvoiceAttemptOnUtc columns.
        return await _skroutzOrderRepository.Table
            .Where(x => x.AccountId == accountId
                        && x.OrderId > 0
                        && (x.InvoiceStatusId == (int)SkroutzInvoiceStatus.Pending
                            || (x.InvoiceStatusId == (int)SkroutzInvoiceStatus.Failed
                                && (x.NextInvoiceAttemptOnUtc == null || x.NextInvoiceAttemptOnUtc <= utcNow))))
            .OrderBy(x => x.Id)
            .Take(maxCount)
            .ToListAsync();
    }

    /// <summary>
    /// Gets non-final records of the selected account (linked to a nop order or waiting for import) not checked
    /// since the given time, ordered by LastCheckedUtc and then by id.
    /// </summary>
    public virtual async Task<IList<SkroutzOrder>> GetOrdersToReconcileAsync(int accountId, DateTime checkedBeforeUtc, int maxCount)
    {
        // Records whose State is in this collection are never reconciled. Records without a nop
        // order qualify only while WaitingForAcceptance. Checking happens on the LastCheckedUtc <
        // checkedBeforeUtc boundary, so a record checked exactly at the cutoff is skipped.
        var finalStates = SkroutzDefaults.FinalOrderStates;
        return await _skroutzOrderRepository.Table
            .Where(x => x.AccountId == accountId
                        && !finalStates.Contains(x.State)
                        && (x.OrderId > 0 || x.ImportStatusId == (int)SkroutzOrderImportStatus.WaitingForAcceptance)
                        && (x.LastCheckedUtc == null || x.LastCheckedUtc < checkedBeforeUtc))
            .OrderBy(x => x.LastCheckedUtc)
            .ThenBy(x => x.Id)
            .Take(maxCount)
            .ToListAsync();
    }

    /// <summary>
    /// Gets records whose customer data is still retained and that were last checked (or created) before the cutoff:
    /// first those whose nop order is deleted, cancelled/complete or shipped/delivered, then those without a nop order
    /// that are final or imported, and those whose nop order no longer exists.
    /// </summary>
    public virtual async Task<IList<SkroutzOrder>> GetOrdersForPiiCleanupAsync(DateTime updatedBeforeUtc, int maxCount)
    {
        var finalStates = SkroutzDefaults.FinalOrderStates;
        var orders = _orderRepository.Table;
        // First pass, using an inner join, so only records whose nop order row still exists. The
        // age test uses LastCheckedUtc when set and CreatedOnUtc otherwise. For example, with a
        // cutoff of day 30, a record created on day 10 and last checked on day 35 is excluded.
        var candidates = await _skroutzOrderRepository.Table
            .Join(orders, record => record.OrderId, order => order.Id,
                (record, order) => new { record, order })
            .Where(x => x.record.OrderId > 0
                        && x.record.PiiDeletedOnUtc == null
                        && ((x.record.LastCheckedUtc ?? x.record.CreatedOnUtc) < updatedBeforeUtc)
                        && (x.order.Deleted
                            || x.order.OrderStatusId == (int)OrderStatus.Complete
                            || x.order.OrderStatusId == (int)OrderStatus.Cancelled
                            || x.order.ShippingStatusId == (int)ShippingStatus.Shipped
                            || x.order.ShippingStatusId == (int)ShippingStatus.Delivered))
            .OrderBy(x => x.record.Id)
            .Select(x => x.record)
            .Take(maxCount)
            .ToListAsync();

        // If the first pass already filled the batch, the second query is not run.
        if (candidates.Count >= maxCount)
            return candidates;

        // For example, maxCount 100 with 30 first-pass hits leaves 70 for the second pass.
        var remaining = maxCount - candidates.Count;
        // Second pass covers unlinked records that are final or Skipped, plus linked records whose
        // nop order row is gone, found through the Any subquery. The first pass needs the order
        // row to exist and this pass needs OrderId 0 or a missing row, so no record appears twice.
        var remainingOrders = await _skroutzOrderRepository.Table
            .Where(x => x.PiiDeletedOnUtc == null
                        && ((x.LastCheckedUtc ?? x.CreatedOnUtc) < updatedBeforeUtc)
                        && ((x.OrderId == 0 && (finalStates.Contains(x.State) || x.ImportStatusId == (int)SkroutzOrderImportStatus.Skipped))
                            || (x.OrderId > 0 && !orders.Any(order => order.Id == x.OrderId))))
            .OrderBy(x => x.Id)
            .Take(remaining)
            .ToListAsync();

        // First-pass records stay ahead of second-pass ones in the result.
        return candidates.Concat(remainingOrders).ToList();
    }

    /// <summary>
    /// Counts records grouped by account id that are waiting for their initial import
    /// (WaitingForAcceptance and State == "open").
    /// </summary>
    public virtual async Task<IDictionary<int, int>> GetWaitingCountsAsync()
    {
        // Grouping and counting run in the database. Accounts with no waiting open records have no
        // key in the dictionary, so readers must treat a missing key as zero.
        return (await _skroutzOrderRepository.Table
            .Where(x => x.ImportStatusId == (int)SkroutzOrderImportStatus.WaitingForAcceptance && x.State == SkroutzDefaults.OrderStates.Open)
            .GroupBy(x => x.AccountId)
            .Select(g => new { AccountId = g.Key, Count = g.Count() })
            .ToListAsync())
            .ToDictionary(x => x.AccountId, x => x.Count);
    }

    /// <summary>
    /// Returns items of one record in ascending id order. An unknown record id yields an empty
    /// list.
    /// </summary>
    public virtual async Task<IList<SkroutzOrderItem>> GetItemsAsync(int skroutzOrderRecordId) =>
        await _skroutzOrderItemRepository.Table
            .Where(x => x.SkroutzOrderId == skroutzOrderRecordId)
            .OrderBy(x => x.Id)
            .ToListAsync();

    /// <summary>
    /// Item writes pass straight to the repository. Unlike UpdateAsync, no timestamp is stamped on
    /// items here or in UpdateItemAsync.
    /// </summary>
    public virtual async Task InsertItemAsync(SkroutzOrderItem item) =>
        await _skroutzOrderItemRepository.InsertAsync(item);

    /// <summary>
    /// Persists the item's updated columns.
    /// </summary>
    public virtual async Task UpdateItemAsync(SkroutzOrderItem item) =>
        await _skroutzOrderItemRepository.UpdateAsync(item);

    #endregion
}
