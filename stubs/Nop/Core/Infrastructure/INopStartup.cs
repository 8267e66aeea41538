// Stand-in for nopCommerce: a plugin's startup hook; written from the plugin's calls.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

public interface INopStartup
{
    void ConfigureServices(IServiceCollection services, IConfiguration configuration);

    void Configure(IApplicationBuilder application);

    /// <summary>Startups run in ascending Order.</summary>
    int Order { get; }
}
