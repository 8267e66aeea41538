// Stand-in for nopCommerce: request helpers; written from the plugin's calls.
using Microsoft.AspNetCore.Http;

namespace Nop.Core;

public interface IWebHelper
{
    /// <summary>The IP address of the client of the current request, or an empty string.</summary>
    string GetCurrentIpAddress();
}

public class WebHelper(IHttpContextAccessor httpContextAccessor) : IWebHelper
{
    public string GetCurrentIpAddress()
    {
        var address = httpContextAccessor.HttpContext?.Connection.RemoteIpAddress;
        if (address is null)
            return string.Empty;

        return (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
    }
}
