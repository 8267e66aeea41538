/*
 * Binds an incoming event notification with its type and time, while keeping the order and its
 * changes as raw JObjects, so their shape is not fixed here.
 */
namespace MelveVo.Plugin.Marketplace.Skroutz.Api;

/// <summary>
/// Webhook event payload from Skroutz
/// </summary>
public class WebhookPayload
{
    [Newtonsoft.Json.JsonProperty("event_type")]
    public string EventType { get; set; }

    [Newtonsoft.Json.JsonProperty("event_time")]
    public string EventTime { get; set; }

    /// <summary>
    /// Raw JSON; JObject.ToObject can turn it into a SkroutzOrderDto when needed.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("order")]
    public Newtonsoft.Json.Linq.JObject Order { get; set; }

    [Newtonsoft.Json.JsonProperty("changes")]
    public Newtonsoft.Json.Linq.JObject Changes { get; set; }
}
