/*
 * Stores one received webhook call with its raw payload, sender IP and processing state, including
 * the attempt count, the next attempt time and the last error.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Skroutz.Domain;

public class SkroutzWebhookEvent : BaseEntity
{
  public int AccountId { get; set; }

  public string EventType { get; set; }

  public DateTime? EventTimeUtc { get; set; }

  public string Code { get; set; }

  public string Payload { get; set; }

  public string RemoteIp { get; set; }

  public int StatusId { get; set; }

  public int Attempts { get; set; }

  public DateTime? NextAttemptOnUtc { get; set; }

  public string LastError { get; set; }

  public DateTime ReceivedOnUtc { get; set; }

  public DateTime? ProcessedOnUtc { get; set; }

  /// <summary>
  /// Casts to and from StatusId with no range check, so an undefined stored number comes back as an
  /// unnamed enum value.
  /// </summary>
  public SkroutzWebhookEventStatus Status
  {
    get => (SkroutzWebhookEventStatus) StatusId;
    set => StatusId = (int) value;
  }
}
