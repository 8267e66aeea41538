// Stand-in for nopCommerce: the grid search model (DataTables request: draw, start, length); written from the plugin's calls.
namespace Nop.Web.Framework.Models;

public record BaseSearchModel : BaseNopModel
{
    private const int GridPageSize = 15;
    private const int PopupGridPageSize = 10;

    /// <summary>Grid request counter, echoed back in the list model.</summary>
    public string Draw { get; set; }

    /// <summary>Index of the first row the grid asks for.</summary>
    public int Start { get; set; }

    /// <summary>Number of rows the grid asks for.</summary>
    public int Length { get; set; }

    /// <summary>Page sizes the grid offers, comma separated.</summary>
    public string AvailablePageSizes { get; set; }

    /// <summary>1-based page number.</summary>
    public int Page => PageSize > 0 ? Start / PageSize + 1 : 1;

    public int PageSize => Length > 0 ? Length : GridPageSize;

    public void SetGridPageSize() => SetPageSize(GridPageSize);

    public void SetPopupGridPageSize() => SetPageSize(PopupGridPageSize);

    private void SetPageSize(int pageSize)
    {
        Start = 0;
        Length = pageSize;
        AvailablePageSizes = $"{pageSize}, 50, 100";
    }
}
