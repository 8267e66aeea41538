// Stand-in for nopCommerce: pictures and their URLs; written from the plugin's calls.
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Data;

namespace Nop.Services.Media;

public interface IPictureService
{
    /// <summary>The product's pictures by display order (all when recordsToReturn is 0).</summary>
    Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn = 0);

    /// <summary>
    /// "{storeLocation}images/thumbs/{id:0000000}_{seo name}.{extension}"; for a missing picture the default image URL,
    /// or an empty string when showDefaultPicture is false.
    /// </summary>
    Task<string> GetPictureUrlAsync(int pictureId, bool showDefaultPicture = true, string storeLocation = null);
}

public class PictureService(IRepository<Picture> pictureRepository, IRepository<ProductPicture> productPictureRepository) : IPictureService
{
    public async Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn = 0)
    {
        if (productId <= 0)
            return [];

        var query = from pp in productPictureRepository.Table
                    join p in pictureRepository.Table on pp.PictureId equals p.Id
                    where pp.ProductId == productId
                    orderby pp.DisplayOrder, pp.Id
                    select p;

        return await (recordsToReturn > 0 ? query.Take(recordsToReturn) : query).ToListAsync();
    }

    public async Task<string> GetPictureUrlAsync(int pictureId, bool showDefaultPicture = true, string storeLocation = null)
    {
        var location = string.IsNullOrEmpty(storeLocation) ? "/" : storeLocation.TrimEnd('/') + "/";
        var picture = pictureId > 0 ? await pictureRepository.GetByIdAsync(pictureId) : null;
        if (picture is null)
            return showDefaultPicture ? $"{location}images/thumbs/default-image.png" : string.Empty;

        var extension = picture.MimeType?.Split('/').LastOrDefault()?.Replace("jpeg", "jpg") ?? "jpg";
        var seoName = string.IsNullOrEmpty(picture.SeoFilename) ? string.Empty : "_" + picture.SeoFilename;
        return $"{location}images/thumbs/{picture.Id:0000000}{seoName}.{extension}";
    }
}
