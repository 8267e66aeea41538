/*
 * Validates the admin account form model with FluentValidation rules that are all registered once
 * in the constructor, each error text fetched through the localization service. The rules enforce
 * required values, inclusive numeric ranges and length limits. Several checks run only when a
 * related flag or field is set, such as sending tracking details, including out-of-stock items, an
 * already stored token, or a non-blank value. Courier codes are checked against
 * SkroutzDefaults.CourierCodes, and the optional multi-line courier mapping is parsed by
 * IsValidCourierMapping.
 */
using System;
using System.Linq;
using FluentValidation;
using MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Validators;

/// <summary>
/// Server-side validation for the admin account model.
/// </summary>
public class AccountValidator : BaseNopValidator<AccountModel>
{
    public AccountValidator(ILocalizationService localizationService)
    {
        // NotEmpty and MaximumLength are separate rules on Name, so a missing name and an
        // over-long name each report their own message; the 400 is passed as the argument to the
        // max-length text.
        RuleFor(model => model.Name).NotEmpty().WithMessageAwait(localizationService.GetResourceAsync("Admin.Common.Name"));
        RuleFor(model => model.Name).MaximumLength(400).WithMessageAwait(localizationService.GetResourceAsync("Admin.Common.MaxLength"), 400);

        // A store must be chosen: StoreId 0 fails, and only values of 1 or more pass.
        RuleFor(model => model.StoreId).GreaterThan(0).WithMessageAwait(localizationService.GetResourceAsync("Admin.Promotions.Campaigns.Fields.Store.Required"));

        // Both bounds are inclusive, so -90.00 and 1000.00 pass while -90.01 or 1000.01 fail.
        RuleFor(model => model.PriceMarkupPercent)
            .InclusiveBetween(-90.00M, 1000.00M)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Marketplace.Skroutz.Admin.Fields.PriceMarkupPercent.Range"));

        // Zero is allowed here and for MaxQuantity and DefaultQuantity; only negative values are
        // rejected.
        RuleFor(model => model.StockReserve).GreaterThanOrEqualTo(0).WithMessageAwait(localizationService.GetResourceAsync("Plugins.Marketplace.Skroutz.Admin.Fields.StockReserve.Validation"));

        RuleFor(model => model.MaxQuantity).GreaterThanOrEqualTo(0).WithMessageAwait(localizationService.GetResourceAsync("Plugins.Marketplace.Skroutz.Admin.Fields.MaxQuantity.Validation"));
        RuleFor(model => model.DefaultQuantity).GreaterThanOrEqualTo(0).WithMessageAwait(localizationService.GetResourceAsync("Plugins.Marketplace.Skroutz.Admin.Fields.DefaultQuantity.Validation"));

        RuleFor(model => model.DefaultPickupLocationId).MaximumLength(50).WithMessageAwait(localizationService.GetResourceAsync("Admin.Common.MaxLength"), 50);
        // The parcel count is checked inclusively, so 1 and 100 pass and 0 fails.
        RuleFor(model => model.DefaultNumberOfParcels).InclusiveBetween(1, 100).WithMessageAwait(localizationService.GetResourceAsync("Plugins.Marketplace.Skroutz.Admin.Fields.DefaultNumberOfParcels.Range"));
        // The format check is skipped for a blank email, so an empty field passes; the
        // 255-character limit below applies either way.
        RuleFor(model => model.VirtualCustomerEmail)
            .IsEmailAddress()
            .When(model => !string.IsNullOrWhiteSpace(model.VirtualCustomerEmail))
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Marketplace.Skroutz.Fields.VirtualCustomerEmail.Validation"));
        RuleFor(model => model.VirtualCustomerEmail).MaximumLength(255).WithMessageAwait(localizationService.GetResourceAsync("Admin.Common.MaxLength"), 255);

        // Tracking details: only validate the courier code when sending them is enabled.
        RuleFor(model => model.DefaultCourierCode)
            .Must(code => SkroutzDefaults.CourierCodes.Contains(code?.Trim()))
            .When(model => model.SendTrackingDetails)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Marketplace.Skroutz.Admin.Fields.DefaultCourierCode.Validation"));
        // A blank mapping is accepted even when tracking details are sent; only non-blank text is
        // parsed.
        RuleFor(model => model.CourierMapping)
            .Must(IsValidCourierMapping)
            .When(model => model.SendTrackingDetails && !string.IsNullOrWhiteSpace(model.CourierMapping))
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Marketplace.Skroutz.Admin.Fields.CourierMapping.Validation"));

        RuleFor(model => model.AvailabilityInStockText).NotEmpty().WithMessageAwait(localizationService.GetResourceAsync("Plugins.Marketplace.Skroutz.Admin.Fields.AvailabilityInStockText.Required"));
        RuleFor(model => model.AvailabilityInStockText).MaximumLength(SkroutzDefaults.MaxAvailabilityLength)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Marketplace.Skroutz.Admin.Fields.AvailabilityInStockText.Required"));

        // The out-of-stock text is required only when out-of-stock items are included, while its
        // length limit below applies in every case.
        RuleFor(model => model.AvailabilityOutOfStockText).NotEmpty().When(model => model.IncludeOutOfStock)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Marketplace.Skroutz.Admin.Fields.AvailabilityOutOfStockText.Required"));
        RuleFor(model => model.AvailabilityOutOfStockText).MaximumLength(SkroutzDefaults.MaxAvailabilityLength)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Marketplace.Skroutz.Admin.Fields.AvailabilityOutOfStockText.Required"));

        RuleFor(model => model.ApiBaseUrl).Must(url => System.Uri.TryCreate(url?.Trim(), System.UriKind.Absolute, out var uri) && uri.Scheme == System.Uri.UriSchemeHttps)
                                          .When(model => !string.IsNullOrWhiteSpace(model.ApiBaseUrl))
                                          .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Marketplace.Skroutz.Admin.Fields.ApiBaseUrl.Validation"));
        RuleFor(model => model.ApiBaseUrl).MaximumLength(200).WithMessageAwait(localizationService.GetResourceAsync("Admin.Common.MaxLength"), 200);
        // With a token already stored, the field may be left blank; a new token is required only
        // when HasApiToken is false.
        RuleFor(model => model.ApiToken).NotEmpty().When(model => !model.HasApiToken)
                                        .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Marketplace.Skroutz.Admin.Fields.ApiToken.Required"));
        RuleFor(model => model.ApiToken).MaximumLength(400).WithMessageAwait(localizationService.GetResourceAsync("Admin.Common.MaxLength"), 400);
        // Products API token: only required when the Products API is on and no token is stored or it is being cleared.
        RuleFor(model => model.ProductsApiToken).NotEmpty()
            .When(model => model.UseProductsApi && (!model.HasProductsApiToken || model.ClearProductsApiToken))
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Marketplace.Skroutz.Admin.Fields.ProductsApiToken.Required"));
        RuleFor(model => model.ProductsApiToken).MaximumLength(400).WithMessageAwait(localizationService.GetResourceAsync("Admin.Common.MaxLength"), 400);

        RuleFor(model => model.ShopName).MaximumLength(200).WithMessageAwait(localizationService.GetResourceAsync("Admin.Common.MaxLength"), 200);
        RuleFor(model => model.SizeAttributeNames).MaximumLength(400).WithMessageAwait(localizationService.GetResourceAsync("Admin.Common.MaxLength"), 400);
        RuleFor(model => model.DefaultManufacturer).MaximumLength(SkroutzDefaults.MaxManufacturerLength).WithMessageAwait(localizationService.GetResourceAsync("Admin.Common.MaxLength"), SkroutzDefaults.MaxManufacturerLength);
        RuleFor(model => model.DefaultCategoryPath).MaximumLength(SkroutzDefaults.MaxCategoryLength).WithMessageAwait(localizationService.GetResourceAsync("Admin.Common.MaxLength"), SkroutzDefaults.MaxCategoryLength);
        // The upper bound comes from SkroutzDefaults.MaxImages, and 0 images fails.
        RuleFor(model => model.MaxImages).InclusiveBetween(1, SkroutzDefaults.MaxImages).WithMessageAwait(localizationService.GetResourceAsync("Plugins.Marketplace.Skroutz.Admin.Fields.MaxImages.Validation"));
    }

    /// <summary>
    /// Each non-blank, trimmed line must read name=code, with non-blank text before the first '='
    /// and a known courier code after it, compared ignoring case. Empty or null input gives no
    /// lines and returns true. The first bad line returns false immediately.
    /// </summary>
    protected static bool IsValidCourierMapping(string mapping)
    {
        var lines = (mapping ?? string.Empty).Split(SkroutzDefaults.LineSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var line in lines)
        {
            // A result of -1 (no '=') or 0 (nothing before '=', as in "=code") both fail the check
            // below.
            var separator = line.IndexOf('=');
            if (separator <= 0 || string.IsNullOrWhiteSpace(line[..separator]))
                return false;

            // Only the first '=' splits the line, so any later '=' characters stay part of the
            // code and make it fail the lookup.
            var courierCode = line[(separator + 1)..].Trim();
            if (!SkroutzDefaults.CourierCodes.Contains(courierCode, StringComparer.InvariantCultureIgnoreCase))
                return false;
        }

        // Reached only when every line passed, or when there were no lines at all.
        return true;
    }
}
