// Stand-in for nopCommerce: the application log; written from the plugin's calls.
using Microsoft.Extensions.Logging;

namespace Nop.Services.Logging;

public interface ILogger
{
    Task ErrorAsync(string message, Exception exception = null);
}

/// <summary>Writes to the ASP.NET Core logging pipeline (category "Nop").</summary>
public class DefaultLogger(ILoggerFactory loggerFactory) : ILogger
{
    protected readonly Microsoft.Extensions.Logging.ILogger _logger = loggerFactory.CreateLogger("Nop");

    public Task ErrorAsync(string message, Exception exception = null)
    {
        _logger.LogError(exception, "{Message}", message);
        return Task.CompletedTask;
    }
}
