using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.ComponentModel.DataAnnotations;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models
{
    /// <summary>
    /// Search / filter model for the log list.
    /// </summary>
    public record LogSearchModel : BaseSearchModel
    {
        #region Ctor

        public LogSearchModel()
        {
            AvailableAccounts = [];
            AvailableLogTypes = [];
            AvailableLogLevels = [];
        }

        #endregion

        #region Properties

        /// <summary>
        /// Filter logs created on or after this date (optional).
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Log.Search.CreatedFrom")]
        [UIHint("DateNullable")]
        public DateTime? CreatedFrom { get; set; }

        /// <summary>
        /// Filter logs created on or before this date (optional).
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Log.Search.CreatedTo")]
        [UIHint("DateNullable")]
        public DateTime? CreatedTo { get; set; }

        /// <summary>
        /// Filter logs of a specific account by id.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Log.Search.Account")]
        public int AccountId { get; set; }

        /// <summary>
        /// Available accounts for the filter dropdown.
        /// </summary>
        public IList<SelectListItem> AvailableAccounts { get; set; }

        /// <summary>
        /// Filter logs by log type id.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Log.Search.LogType")]
        public int LogTypeId { get; set; }

        /// <summary>
        /// Available log types for the filter dropdown.
        /// </summary>
        public IList<SelectListItem> AvailableLogTypes { get; set; }

        /// <summary>
        /// Filter logs by log level id.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Log.Search.LogLevel")]
        public int LogLevelId { get; set; }

        /// <summary>
        /// Available log levels for the filter dropdown.
        /// </summary>
        public IList<SelectListItem> AvailableLogLevels { get; set; }

        /// <summary>
        /// Filter logs linked to a specific order (optional).
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Log.Search.OrderId")]
        [UIHint("Int32Nullable")]
        public int? OrderId { get; set; }

        /// <summary>
        /// Filter logs linked to a specific product (optional).
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Log.Search.ProductId")]
        [UIHint("Int32Nullable")]
        public int? ProductId { get; set; }

        /// <summary>
        /// Free text search.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Log.Search.SearchText")]
        public string SearchText { get; set; }

        #endregion
    }
}
