// Stand-in for nopCommerce: HTML formatting helpers; written from the plugin's calls.
using System.Text.RegularExpressions;

namespace Nop.Services.Html;

public interface IHtmlFormatter
{
    string StripTags(string text);
}

public partial class HtmlFormatter : IHtmlFormatter
{
    [GeneratedRegex(@"<(.|\n)*?>")]
    private static partial Regex TagRegex();

    public string StripTags(string text) => string.IsNullOrEmpty(text) ? text : TagRegex().Replace(text, string.Empty);
}
