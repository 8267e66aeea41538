// Stand-in for nopCommerce: an MVC filter that lets an action run only with the given permission; written from the plugin's calls.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Security;

namespace Nop.Web.Framework.Mvc.Filters;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public sealed class CheckPermissionAttribute(string permissionSystemName) : Attribute, IAsyncAuthorizationFilter
{
    public string PermissionSystemName { get; } = permissionSystemName;

    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        var permissionService = context.HttpContext.RequestServices.GetRequiredService<IPermissionService>();
        if (!await permissionService.AuthorizeAsync(PermissionSystemName))
            context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
    }
}
