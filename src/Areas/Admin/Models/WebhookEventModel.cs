/*
 * Holds one row of an admin webhook event list: when and from which address an event arrived, its
 * type and code, and its processing state with attempt count, next attempt time and last error.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models
{
    #region List

    public record WebhookEventModel : BaseNopEntityModel
    {
        #region Properties

        public string? AccountName { get; set; }

        public DateTime ReceivedOn { get; set; }

        public string? EventType { get; set; }

        public string? Code { get; set; }

        /// <summary>
        /// Carries a numeric status id alongside a separate display string.
        /// </summary>
        public int StatusId { get; set; }

        public string? Status { get; set; }

        public int Attempts { get; set; }

        public DateTime? NextAttemptOn { get; set; }

        public string? LastError { get; set; }

        public string? RemoteIp { get; set; }

        /// <summary>
        /// Only a flag is carried here, not the payload content itself.
        /// </summary>
        public bool HasPayload { get; set; }

        #endregion
    }

    #endregion
}
