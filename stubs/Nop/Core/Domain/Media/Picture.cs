// Stand-in for nopCommerce: a picture; written from the plugin's calls (MimeType and SeoFilename back the URL the picture service builds).
namespace Nop.Core.Domain.Media;

public class Picture : BaseEntity
{
    public string MimeType { get; set; }
    public string SeoFilename { get; set; }
}
