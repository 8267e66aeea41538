using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models;

/// <summary>
/// Represents account search model
/// </summary>
public record AccountSearchModel : BaseSearchModel
{
    #region Ctor

    public AccountSearchModel()
    {
    }

    #endregion
}

/// <summary>
/// Represents account list model
/// </summary>
public record AccountListModel : BasePagedListModel<AccountModel>
{
    #region Ctor

    public AccountListModel()
    {
    }

    #endregion
}
