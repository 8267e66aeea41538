// Stand-in for nopCommerce: admin notifications kept in TempData for the next page; written from the plugin's calls.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Newtonsoft.Json;

namespace Nop.Services.Messages;

public interface INotificationService
{
    void SuccessNotification(string message);

    void WarningNotification(string message);

    void ErrorNotification(string message);
}

public enum NotifyType
{
    Success,
    Error,
    Warning
}

/// <summary>One message; the host layout reads the JSON list under <see cref="NotificationService.NotificationListKey"/>.</summary>
public record NotifyData(NotifyType Type, string Message);

/// <summary>
/// Messages carry no encode flag here, unlike nopCommerce, whose notification methods take an
/// encode argument telling the layout whether to HTML-encode the text.
/// </summary>
public class NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
    : INotificationService
{
    public const string NotificationListKey = "NotificationList";

    protected void PrepareTempData(NotifyType type, string message)
    {
        var tempData = tempDataDictionaryFactory.GetTempData(httpContextAccessor.HttpContext);
        var messages = tempData.TryGetValue(NotificationListKey, out var stored) && stored is string json
            ? JsonConvert.DeserializeObject<List<NotifyData>>(json)
            : new List<NotifyData>();

        messages.Add(new NotifyData(type, message));
        tempData[NotificationListKey] = JsonConvert.SerializeObject(messages);
    }

    public void SuccessNotification(string message) => PrepareTempData(NotifyType.Success, message);

    public void WarningNotification(string message) => PrepareTempData(NotifyType.Warning, message);

    public void ErrorNotification(string message) => PrepareTempData(NotifyType.Error, message);
}
