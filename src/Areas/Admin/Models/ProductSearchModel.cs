/*
 * Holds the filters for listing products: an account, a status and a category, each an id paired
 * with its own list of dropdown options, plus free search text.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models
{
    public record ProductSearchModel : BaseSearchModel
    {
        /// <summary>
        /// All three option lists start empty rather than null, so a view can iterate them before
        /// the caller fills them.
        /// </summary>
        public ProductSearchModel()
        {
            AvailableAccounts = new List<SelectListItem>();
            AvailableStatuses = new List<SelectListItem>();
            AvailableCategories = new List<SelectListItem>();
        }

        /// <summary>
        /// The label comes from the named locale resource key, not from the property name.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Product.Search.Account")]
        public int AccountId { get; set; }
        public IList<SelectListItem> AvailableAccounts { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Product.Search.Status")]
        public int StatusId { get; set; }
        public IList<SelectListItem> AvailableStatuses { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Product.Search.SearchText")]
        public string SearchText { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Skroutz.Product.Search.Category")]
        public int CategoryId { get; set; }
        public IList<SelectListItem> AvailableCategories { get; set; }

    }
}
