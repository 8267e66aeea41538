/*
 * Maps four routes: an admin configuration page, plus feed, FeedGz and webhook endpoints handled
 * by SkroutzPublic actions. Route names and patterns come from SkroutzDefaults.
 */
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

        // The public routes set no area, unlike the configuration route, so they resolve to a
        // controller outside the admin area.
        endpointRouteBuilder.MapControllerRoute(
            name: SkroutzDefaults.FeedGzRouteName,
            pattern: SkroutzDefaults.FeedGzRoutePattern,
            defaults: new { controller = "SkroutzPublic", action = "FeedGz" },
            constraints: null,
            dataTokens: null);

        endpointRouteBuilder.MapControllerRoute(
            name: SkroutzDefaults.FeedRouteName,
            pattern: SkroutzDefaults.FeedRoutePattern,
            defaults: new { controller = "SkroutzPublic", action = "Feed" });

        endpointRouteBuilder.MapControllerRoute(
            name: SkroutzDefaults.WebhookRouteName,
            pattern: SkroutzDefaults.WebhookRoutePattern,
            defaults: new { controller = "SkroutzPublic", action = "Webhook" });
    }

    /// <summary>
    /// Priority orders this provider's route registration relative to other route providers.
    /// </summary>
    public int Priority => 0;
}
