// Stand-in for nopCommerce: paging a list and filling a grid list model; written from the plugin's calls.
using Nop.Core;

namespace Nop.Web.Framework.Models.Extensions;

public static class PagedListExtensions
{
    /// <summary>
    /// The page of the list the search model asks for.
    /// </summary>
    public static IPagedList<T> ToPagedList<T>(this IList<T> list, BaseSearchModel searchModel)
        => new PagedList<T>(list, searchModel.Page - 1, searchModel.PageSize);

    /// <summary>
    /// Fills the list model with the rows of one page and the totals of the whole result.
    /// </summary>
    public static TListModel PrepareToGrid<TListModel, TModel, TObject>(this TListModel listModel,
        BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IEnumerable<TModel>> dataFillFunction)
        where TListModel : BasePagedListModel<TModel>
        where TModel : BaseNopModel
    {
        ArgumentNullException.ThrowIfNull(listModel);

        listModel.Data = dataFillFunction()?.ToList() ?? [];
        listModel.Draw = searchModel?.Draw;
        listModel.RecordsTotal = objectList?.TotalCount ?? 0;
        listModel.RecordsFiltered = objectList?.TotalCount ?? 0;
        return listModel;
    }

    /// <inheritdoc cref="PrepareToGrid{TListModel, TModel, TObject}"/>
    public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel,
        BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
        where TListModel : BasePagedListModel<TModel>
        where TModel : BaseNopModel
    {
        ArgumentNullException.ThrowIfNull(listModel);

        listModel.Data = dataFillFunction() is { } data ? await data.ToListAsync() : [];
        listModel.Draw = searchModel?.Draw;
        listModel.RecordsTotal = objectList?.TotalCount ?? 0;
        listModel.RecordsFiltered = objectList?.TotalCount ?? 0;
        return listModel;
    }
}
