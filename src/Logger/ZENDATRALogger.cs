namespace MelveVo.Plugin.Marketplace.Skroutz.Logger;

/// <summary>
/// Debug logger: writes the plugin's debug messages to the console when enabled.
/// </summary>
public class ZENDATRALogger
{
    protected readonly bool _enabled;

    public ZENDATRALogger(bool enabled)
    {
        _enabled = enabled;
    }

    public virtual async Task LogMessageAsync(string message)
    {
        if (_enabled)
            await Console.Out.WriteLineAsync($"{DateTime.UtcNow:O} {SkroutzDefaults.SystemName}: {message}");
    }
}
