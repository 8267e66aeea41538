// Stand-in for nopCommerce: sets a bool action argument to whether the posted form holds a key; written from the plugin's calls.
using Microsoft.AspNetCore.Mvc.Filters;

namespace Nop.Web.Framework.Controllers;

public sealed class ParameterBasedOnFormNameAttribute(string formKeyName, string actionParameterName) : ActionFilterAttribute
{
    public override void OnActionExecuting(ActionExecutingContext context)
    {
        var request = context.HttpContext.Request;
        context.ActionArguments[actionParameterName] = request.HasFormContentType && request.Form.ContainsKey(formKeyName);
    }
}
