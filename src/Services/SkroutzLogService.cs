/*
 * Keeps the plugin's operational log in the SkroutzLog repository. LogAsync writes entries,
 * cutting long texts to fixed lengths and picking one reference code from the codes the caller
 * passes. SearchAsync and the two count methods read entries, and DeleteOlderThanAsync removes
 * entries by creation time.
 */
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services;

/// <summary>
/// Stores and reads the plugin's operational log.
/// </summary>
public class SkroutzLogService
{
    #region Fields

    protected readonly IRepository<SkroutzLog> _logRepository;

    #endregion

    #region Ctor

    public SkroutzLogService(IRepository<SkroutzLog> logRepository)
    {
        _logRepository = logRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Cuts text to the given length
    /// </summary>
    public static string Truncate(string text, int max)
    {
        // Null, or text within the limit, comes back unchanged; "abcdef" with max 4 becomes
        // "abcd". A negative max throws.
        return text == null || text.Length <= max ? text : text[..max];
    }

    /// <summary>
    /// Writes a log entry; the codes the callers name are kept as the entry's reference
    /// </summary>
    public virtual async Task LogAsync(SkroutzAccount account = null,
        SkroutzLogType type = SkroutzLogType.Task,
        SkroutzLogLevel level = SkroutzLogLevel.Info,
        string message = null,
        string details = null,
        int orderId = 0,
        int productId = 0,
        string code = null,
        string batchId = null,
        string relatedBatchId = null,
        string relatedEntityId = null,
        string relatedObjectCode = null,
        int relatedProductId = 0,
        string relatedUniqueId = null,
        string correlationId = null,
        int objectId = 0,
        string orderCode = null,
        string demoOrderCode = null)
    {
        // The first non-empty code in this fixed order becomes the reference. With code null and
        // orderCode "A1", the reference is "A1". If no code is given, it stays null.
        var reference = new[] { code, orderCode, relatedObjectCode, relatedEntityId, correlationId, demoOrderCode, relatedUniqueId, batchId, relatedBatchId }
            .FirstOrDefault(value => !string.IsNullOrEmpty(value));

        // The reference goes into the Sku column cut to 400 characters, and the message is cut to
        // 4000. OrderId falls back to objectId, and ProductId to relatedProductId, when the main
        // id isn't positive. AccountId and StoreId are 0 without an account.
        await _logRepository.InsertAsync(new SkroutzLog
        {
            AccountId = account?.Id ?? 0,
            StoreId = account?.StoreId ?? 0,
            LogType = type,
            LogLevel = level,
            OrderId = orderId > 0 ? orderId : objectId,
            ProductId = productId > 0 ? productId : relatedProductId,
            Sku = Truncate(reference, 400),
            Message = Truncate(message, 4000),
            Details = Truncate(details, SkroutzDefaults.MaxLoggedBodyLength),
            CreatedOnUtc = DateTime.UtcNow
        }, false);
    }

    /// <summary>
    /// Searches log entries, newest first
    /// </summary>
    public virtual async Task<IPagedList<SkroutzLog>> SearchAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        int accountId = 0, int logTypeId = 0, int logLevelId = 0, int? orderId = null, int? productId = null,
        string searchText = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        // Each filter is added only when it is given. Null dates, zero ids and blank text leave
        // the query unfiltered.
        var query = _logRepository.Table;

        if (createdFromUtc.HasValue)
            query = query.Where(log => log.CreatedOnUtc >= createdFromUtc.Value);
        if (createdToUtc.HasValue)
            query = query.Where(log => log.CreatedOnUtc <= createdToUtc.Value);
        if (accountId > 0)
            query = query.Where(log => log.AccountId == accountId);
        if (logTypeId > 0)
            query = query.Where(log => log.LogTypeId == logTypeId);
        if (logLevelId > 0)
            query = query.Where(log => log.LogLevelId == logLevelId);
        // A null orderId compares false against 0, so it adds no filter, the same as 0.
        if (orderId > 0)
            query = query.Where(log => log.OrderId == orderId.Value);
        if (productId > 0)
            query = query.Where(log => log.ProductId == productId.Value);
        if (!string.IsNullOrWhiteSpace(searchText))
            query = query.Where(log => log.Message.Contains(searchText) || log.Sku.Contains(searchText));

        // Newest first by descending Id. The default page size returns every match in one page.
        return await query.OrderByDescending(log => log.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual async Task<int> CountByOrderAsync(int orderId)
    {
        // A non-positive id returns 0 without running a query.
        return orderId > 0 ? await _logRepository.Table.CountAsync(log => log.OrderId == orderId) : 0;
    }

    public virtual async Task<int> CountByProductAsync(int productId)
    {
        return productId > 0 ? await _logRepository.Table.CountAsync(log => log.ProductId == productId) : 0;
    }

    /// <summary>
    /// Deletes log entries created before the given time
    /// </summary>
    public virtual async Task<int> DeleteOlderThanAsync(DateTime createdBeforeUtc)
    {
        // Returns the number of deleted entries. An entry created exactly at the cut-off is kept.
        return await _logRepository.DeleteAsync(log => log.CreatedOnUtc < createdBeforeUtc);
    }

    #endregion
}
