// Stand-in for nopCommerce: the service locator for static helpers; written for the stand-in's ToSelectListAsync.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

public static class EngineContext
{
    public static NopEngine Current { get; } = new();
}

public class NopEngine
{
    /// <summary>The application's root service provider; the host sets it at startup.</summary>
    public IServiceProvider ServiceProvider { get; set; }

    /// <summary>The service from the current request's scope, else from the root provider.</summary>
    public T Resolve<T>() where T : class
    {
        var provider = ServiceProvider?.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? ServiceProvider
            ?? throw new InvalidOperationException("EngineContext.Current.ServiceProvider is not set.");
        return provider.GetRequiredService<T>();
    }
}
