// Stand-in for nopCommerce: search engine friendly names; written from the plugin's calls.
using System.Globalization;
using System.Text;
using Nop.Core;

namespace Nop.Services.Seo;

public interface IUrlRecordService
{
    Task<string> GetSeNameAsync<T>(T entity, int? languageId = null, bool ensureTwoPublishedLanguages = true) where T : BaseEntity;
}

/// <summary>
/// No URL records are stored: the SEO name is the slug of the entity's Name (lower-case letters and digits,
/// accents dropped, other characters as single dashes), or its id when the name gives no slug.
/// </summary>
public class UrlRecordService : IUrlRecordService
{
    protected static string GetSeName(string name)
    {
        var slug = new StringBuilder();
        foreach (var c in (name ?? string.Empty).Normalize(NormalizationForm.FormD).ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c))
                slug.Append(c);
            else if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && slug.Length > 0 && slug[^1] != '-')
                slug.Append('-');
        }

        return slug.ToString().Trim('-').Normalize(NormalizationForm.FormC);
    }

    public Task<string> GetSeNameAsync<T>(T entity, int? languageId = null, bool ensureTwoPublishedLanguages = true) where T : BaseEntity
    {
        ArgumentNullException.ThrowIfNull(entity);

        var seName = GetSeName(typeof(T).GetProperty("Name")?.GetValue(entity) as string);
        return Task.FromResult(string.IsNullOrEmpty(seName) ? entity.Id.ToString(CultureInfo.InvariantCulture) : seName);
    }
}
