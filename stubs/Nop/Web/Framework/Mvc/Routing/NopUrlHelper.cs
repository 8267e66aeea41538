// Stand-in for nopCommerce: builds the public URL of an entity's page from its SEO name; written from the plugin's calls.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Mvc.Routing;

public interface INopUrlHelper
{
    /// <summary>
    /// URL of the generic (slug) route: "/{SeName}", absolute when protocol and host are given.
    /// </summary>
    Task<string> RouteGenericUrlAsync<TEntity>(object values = null, string protocol = null, string host = null);
}

public class NopUrlHelper : INopUrlHelper
{
    public Task<string> RouteGenericUrlAsync<TEntity>(object values = null, string protocol = null, string host = null)
    {
        var path = new PathString("/" + new RouteValueDictionary(values).GetValueOrDefault("SeName"));
        var url = string.IsNullOrEmpty(protocol) || string.IsNullOrEmpty(host)
            ? path.ToUriComponent()
            : UriHelper.BuildAbsolute(protocol, new HostString(host), path: path);
        return Task.FromResult(url);
    }
}
