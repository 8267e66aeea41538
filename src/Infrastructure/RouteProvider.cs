using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Marketplace.Skroutz.Infrastructure;

public class RouteProvider : IRouteProvider
{
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        endpointRouteBuilder.MapControllerRoute(
            name: SkroutzDefaults.ConfigurationRouteName,
            pattern: "Admin/Skroutz/Configure",
            defaults: new
            {
                controller = "Skroutz",
                action = "Configure",
                area = AreaNames.ADMIN
            });

        endpointRouteBuilder.MapControllerRoute(
            name: SkroutzDefaults.FeedGzRouteName,
            pattern: SkroutzDefaults.FeedGzRoutePattern,
            defaults: new { controller = "SkroutzFeed", action = "GetGz" },
            constraints: null,
            dataTokens: null);

        endpointRouteBuilder.MapControllerRoute(
            name: SkroutzDefaults.FeedRouteName,
            pattern: SkroutzDefaults.FeedRoutePattern,
            defaults: new { controller = "SkroutzFeed", action = "Get" });

        endpointRouteBuilder.MapControllerRoute(
            name: SkroutzDefaults.WebhookRouteName,
            pattern: SkroutzDefaults.WebhookRoutePattern,
            defaults: new { controller = "SkroutzFeed", action = "Receive" });
    }

    public int Priority => 0;
}
