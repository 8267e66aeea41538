// Stand-in for nopCommerce: registers the web-layer stand-in services; written for the host.
using Microsoft.Extensions.DependencyInjection;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web.Framework.Infrastructure.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddNopWeb(this IServiceCollection services) => services
        .AddScoped<INopUrlHelper, NopUrlHelper>()
        .AddScoped<IBaseAdminModelFactory, BaseAdminModelFactory>();
}
