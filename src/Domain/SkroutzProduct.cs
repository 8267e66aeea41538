/*
 * Holds one account's record for a store product: the last price, quantity and enabled flag,
 * variation details, batch and error data, and attempt counters.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Skroutz.Domain;

public class SkroutzProduct : BaseEntity
{
  public int AccountId { get; set; }

  public int ProductId { get; set; }

  public string UniqueId { get; set; }

  public int StatusId { get; set; }

  public bool HasVariations { get; set; }

  public int VariationCount { get; set; }

  public decimal? LastPrice { get; set; }

  public int? LastQuantity { get; set; }

  public bool? LastEnabled { get; set; }

  public DateTime? LastFeedUtc { get; set; }

  public string BatchId { get; set; }

  public DateTime? BatchSentOnUtc { get; set; }

  public string LastError { get; set; }

  public int Attempts { get; set; }

  public DateTime? NextAttemptOnUtc { get; set; }

  public DateTime CreatedOnUtc { get; set; }

  public DateTime UpdatedOnUtc { get; set; }
  /// <summary>
  /// Typed view over StatusId in both directions by plain casts, so a stored number with no
  /// matching enum member reads back as an unnamed value instead of failing.
  /// </summary>
  public SkroutzProductStatus Status
  {
    get => (SkroutzProductStatus)StatusId;
    set => StatusId = (int)value;
  }
}
