/*
 * One product row per account for the admin grid, holding catalog identity, status, last recorded
 * values and retry details.
 */
using System;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models
{
    public record SkroutzProductModel : BaseNopEntityModel
    {
        public int AccountId { get; set; }
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public string Sku { get; set; }

        public string UniqueId { get; set; }
        /// <summary>
        /// StatusId and Status are set separately, so nothing here keeps the display text in step
        /// with the id.
        /// </summary>
        public int StatusId { get; set; }
        public string Status { get; set; }
        public bool HasVariations { get; set; }

        public int VariationCount { get; set; }
        /// <summary>
        /// LastPrice is a string, while the other Last values are nullable, so each can be absent
        /// on its own.
        /// </summary>
        public string LastPrice { get; set; }
        public int? LastQuantity { get; set; }
        public bool? LastEnabled { get; set; }
        public DateTime? LastFeed { get; set; }

        public string BatchId { get; set; }
        public string LastError { get; set; }
        public int Attempts { get; set; }
        public DateTime? NextAttemptOn { get; set; }
        public DateTime UpdatedOn { get; set; }
    }
}
