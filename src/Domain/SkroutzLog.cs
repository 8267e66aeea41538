/*
 * Stores one integration log entry that ties a message and optional details to an account, store,
 * order, product or SKU. Its type and level are kept as integer columns.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Skroutz.Domain;

/// <summary>
/// Represents an activity log entry for the Skroutz integration.
/// </summary>
public class SkroutzLog : BaseEntity
{
    public int AccountId { get; set; }
    public int StoreId { get; set; }
    public int LogTypeId { get; set; }
    public int LogLevelId { get; set; }
    public int OrderId { get; set; }
    public int ProductId { get; set; }
    public string Sku { get; set; }
    public string Message { get; set; }
    public string Details { get; set; }
    public DateTime CreatedOnUtc { get; set; }

    /// <summary>
    /// Typed views over LogTypeId and LogLevelId. Both cast without validation, so an unknown Id
    /// reads back as an unnamed enum value.
    /// </summary>
    public SkroutzLogType LogType
    {
        get => (SkroutzLogType)LogTypeId;
        set => LogTypeId = (int)value;
    }

    public SkroutzLogLevel LogLevel
    {
        get => (SkroutzLogLevel)LogLevelId;
        set => LogLevelId = (int)value;
    }
}
