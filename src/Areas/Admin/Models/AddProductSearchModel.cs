/*
 * Holds the filters for a product search tied to AccountId: product-name text and a category id,
 * plus the category options the form offers as choices.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models
{
    public record AddProductSearchModel : BaseSearchModel
    {
        public AddProductSearchModel()
        {
            // Starting the list empty lets a view enumerate it before any options are added.
            AvailableCategories = new List<SelectListItem>();
        }

        public int AccountId { get; set; }

        [NopResourceDisplayName("Admin.Catalog.Products.List.SearchProductName")]
        public string SearchProductName { get; set; }

        [NopResourceDisplayName("Admin.Catalog.Products.List.SearchCategory")]
        public int SearchCategoryId { get; set; }
        public IList<SelectListItem> AvailableCategories { get; set; }
    }
}
