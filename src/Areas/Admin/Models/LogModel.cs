using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.ComponentModel.DataAnnotations;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models
{
    /// <summary>
    /// Single log (list item) model.
    /// </summary>
    public record LogModel : BaseNopEntityModel
    {
        #region Properties

        /// <summary>
        /// Name of the Skroutz account this log belongs to.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Log.Account")]
        public string AccountName { get; set; }

        /// <summary>
        /// Name of the Nop store this log belongs to.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Log.Store")]
        public string StoreName { get; set; }

        /// <summary>
        /// Id of the log type.
        /// </summary>
        public int LogTypeId { get; set; }

        /// <summary>
        /// Human-readable name of the log type.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Log.LogType")]
        public string LogType { get; set; }

        /// <summary>
        /// Id of the log level.
        /// </summary>
        public int LogLevelId { get; set; }

        /// <summary>
        /// Human-readable name of the log level.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Log.LogLevel")]
        public string LogLevel { get; set; }

        /// <summary>
        /// Id of the order linked to this log entry.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Log.OrderId")]
        public int OrderId { get; set; }

        /// <summary>
        /// Custom order number of the linked order.
        /// </summary>
        public string CustomOrderNumber { get; set; }

        /// <summary>
        /// Id of the product linked to this log entry.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Log.ProductId")]
        public int ProductId { get; set; }

        /// <summary>
        /// Name of the linked product.
        /// </summary>
        public string ProductName { get; set; }

        /// <summary>
        /// SKU of the linked product.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Log.Sku")]
        public string Sku { get; set; }

        /// <summary>
        /// Main log message.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Log.Message")]
        public string Message { get; set; }

        /// <summary>
        /// Additional details of the log entry.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Log.Details")]
        public string Details { get; set; }

        /// <summary>
        /// Date and time the log entry was created.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Log.CreatedOn")]
        public DateTime CreatedOn { get; set; }

        #endregion
    }
}
