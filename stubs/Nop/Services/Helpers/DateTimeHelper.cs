// Stand-in for nopCommerce: time zone conversions; written from the plugin's calls.
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services.Helpers;

public interface IDateTimeHelper
{
    TimeZoneInfo DefaultStoreTimeZone { get; }

    Task<TimeZoneInfo> GetCurrentTimeZoneAsync();

    DateTime ConvertToUserTime(DateTime dt, TimeZoneInfo sourceTimeZone, TimeZoneInfo destinationTimeZone);

    Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);

    DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone);
}

/// <summary>
/// The store time zone is the id in the Setting row <see cref="DefaultStoreTimeZoneSettingName"/> (UTC when not set);
/// customers have no time zone of their own here, so the current time zone is the store's.
/// </summary>
public class DateTimeHelper(IRepository<Setting> settingRepository) : IDateTimeHelper
{
    public const string DefaultStoreTimeZoneSettingName = "datetimesettings.defaultstoretimezoneid";

    public TimeZoneInfo DefaultStoreTimeZone
    {
        get
        {
            var id = settingRepository.Table.FirstOrDefault(s => s.Name == DefaultStoreTimeZoneSettingName && s.StoreId == 0)?.Value;
            return !string.IsNullOrWhiteSpace(id) && TimeZoneInfo.TryFindSystemTimeZoneById(id.Trim(), out var zone) ? zone : TimeZoneInfo.Utc;
        }
    }

    public Task<TimeZoneInfo> GetCurrentTimeZoneAsync() => Task.FromResult(DefaultStoreTimeZone);

    public DateTime ConvertToUserTime(DateTime dt, TimeZoneInfo sourceTimeZone, TimeZoneInfo destinationTimeZone) =>
        TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), sourceTimeZone, destinationTimeZone);

    public async Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind)
    {
        var source = sourceDateTimeKind switch
        {
            DateTimeKind.Utc => TimeZoneInfo.Utc,
            DateTimeKind.Local => TimeZoneInfo.Local,
            _ => null
        };

        return source is null ? dt : ConvertToUserTime(dt, source, await GetCurrentTimeZoneAsync());
    }

    public DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone)
    {
        if (sourceTimeZone.IsInvalidTime(dt))
            return dt;

        return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), sourceTimeZone);
    }
}
