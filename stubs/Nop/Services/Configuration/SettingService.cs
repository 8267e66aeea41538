// Stand-in for nopCommerce: settings classes stored as Setting rows; written from the plugin's calls.
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services.Configuration;

public interface ISettingService
{
    /// <summary>Builds T from the rows named "&lt;typename&gt;.&lt;property&gt;"; a store's row overrides the shared one (store 0).</summary>
    Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();

    Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();

    Task DeleteSettingAsync<T>() where T : ISettings, new();
}

/// <summary>
/// Row names are lower-case "typename.propertyname"; values are invariant strings (type converters),
/// JSON for property types without a string converter.
/// </summary>
public class SettingService(IRepository<Setting> settingRepository) : ISettingService
{
    protected static IEnumerable<PropertyInfo> GetProperties<T>() =>
        typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);

    protected static string GetKey<T>(PropertyInfo property) => $"{typeof(T).Name}.{property.Name}".ToLowerInvariant();

    public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
    {
        var prefix = typeof(T).Name.ToLowerInvariant() + ".";
        var rows = await settingRepository.Table
            .Where(s => s.Name.ToLower().StartsWith(prefix) && (s.StoreId == 0 || s.StoreId == storeId))
            .ToListAsync();

        var settings = new T();
        foreach (var property in GetProperties<T>())
        {
            var key = GetKey<T>(property);
            var row = rows.Where(s => s.Name.ToLowerInvariant() == key).OrderByDescending(s => s.StoreId).FirstOrDefault();
            if (row is not null)
                property.SetValue(settings, FromString(row.Value, property.PropertyType));
        }

        return settings;
    }

    public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
    {
        foreach (var property in GetProperties<T>())
        {
            var key = GetKey<T>(property);
            var value = ToString(property.GetValue(settings), property.PropertyType);
            var row = await settingRepository.Table.FirstOrDefaultAsync(s => s.Name.ToLower() == key && s.StoreId == storeId);
            if (row is null)
                await settingRepository.InsertAsync(new Setting { Name = key, Value = value, StoreId = storeId });
            else
            {
                row.Value = value;
                await settingRepository.UpdateAsync(row);
            }
        }
    }

    public async Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        var keys = GetProperties<T>().Select(GetKey<T>).ToList();
        await settingRepository.DeleteAsync(s => keys.Contains(s.Name.ToLower()));
    }

    protected static string ToString(object value, Type type)
    {
        if (value is null)
            return string.Empty;

        var converter = TypeDescriptor.GetConverter(type);
        return converter.CanConvertTo(typeof(string)) && converter.CanConvertFrom(typeof(string))
            ? converter.ConvertToInvariantString(value)
            : JsonConvert.SerializeObject(value);
    }

    protected static object FromString(string value, Type type)
    {
        var converter = TypeDescriptor.GetConverter(type);
        // A value the converter cannot parse throws here, whereas nopCommerce checks IsValid first
        // and leaves such a property at its default; nopCommerce also skips properties with no
        // string converter rather than reading them as JSON.
        if (converter.CanConvertFrom(typeof(string)))
            return string.IsNullOrEmpty(value) && type != typeof(string) ? null : converter.ConvertFromInvariantString(value);

        return string.IsNullOrEmpty(value) ? null : JsonConvert.DeserializeObject(value, type);
    }
}
