// Example host: the minimal admin pages nopCommerce would show (product and order pages with their widget zones).
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Menu;

namespace Host.Controllers;

/// <summary>
/// Serves the host's admin pages in the Admin area. The product and order edit URLs reach this
/// controller through the routes set up in HostSetup.ConfigureAsync.
/// </summary>
[Area("Admin")]
public class HomeController(IRepository<Product> productRepository, IRepository<Order> orderRepository) : Controller
{
    /// <summary>
    /// Hands the view a tuple of two lists, all products and all orders, each sorted by Id.
    /// </summary>
    public IActionResult Index() => View("~/Views/Home/Index.cshtml",
        (productRepository.Table.OrderBy(product => product.Id).ToList(), orderRepository.Table.OrderBy(order => order.Id).ToList()));

    /// <summary>
    /// The model carries only the Id, and Widgets.cshtml renders its widget zones for that product.
    /// </summary>
    public IActionResult Product(int id) => View("~/Views/Home/Widgets.cshtml", new ProductModel { Id = id });

    public IActionResult Order(int id) => View("~/Views/Home/Widgets.cshtml", new OrderModel { Id = id });
}

/// <summary>
/// Renders the admin menu tree that the menu event handlers have filled.
/// </summary>
public static class MenuHtml
{
    /// <summary>
    /// Works recursively. A hidden node is skipped together with its whole subtree. A missing title
    /// falls back to SystemName, and titles and URLs are HTML-encoded. A node without a Url becomes
    /// plain text instead of a link. An item with no visible children yields an empty
    /// &lt;ul&gt;&lt;/ul&gt;.
    /// </summary>
    public static IHtmlContent Render(AdminMenuItem item)
    {
        var html = new StringBuilder("<ul>");
        foreach (var node in item.ChildNodes.Where(node => node.Visible))
        {
            var title = WebUtility.HtmlEncode(node.Title ?? node.SystemName);
            html.Append("<li>").Append(string.IsNullOrEmpty(node.Url) ? title : $"<a href=\"{WebUtility.HtmlEncode(node.Url)}\">{title}</a>");
            if (node.ChildNodes.Any())
                html.Append(((HtmlString)Render(node)).Value);
            html.Append("</li>");
        }

        return new HtmlString(html.Append("</ul>").ToString());
    }
}
