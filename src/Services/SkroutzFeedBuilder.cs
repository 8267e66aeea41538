/*
 * Turns nopCommerce products into Skroutz feed records and writes them as XML. PrepareContextAsync
 * runs first and resolves the per-account values that every later call reads: store URL, language,
 * euro currency, weight units and size attribute names. BuildAsync then checks eligibility and
 * assembles a full SkroutzFeedProduct from the price, quantity, size variation, image and link
 * helpers. GetStockAsync uses the same helpers but fills in only price and quantity. The writer
 * methods must be called in a fixed order: WriteStartAsync once, WriteProductAsync for each
 * product, then WriteEndAsync to close the elements the start call left open.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Html;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services;

public class SkroutzFeedBuilder
{
    /// <summary>
    /// The services and settings below are injected once through the constructor and only read
    /// afterwards, so one builder instance can be reused for many products.
    /// </summary>
    protected readonly CurrencySettings _currencySettings;
    protected readonly ICategoryService _categoryService;
    protected readonly ICurrencyService _currencyService;
    protected readonly Nop.Services.Customers.ICustomerService _customerService;
    protected readonly IHtmlFormatter _htmlFormatter;
    protected readonly ILanguageService _languageService;
    protected readonly ILocalizationService _localizationService;
    protected readonly IManufacturerService _manufacturerService;
    protected readonly IMeasureService _measureService;
    protected readonly INopUrlHelper _nopUrlHelper;
    protected readonly IPictureService _pictureService;
    protected readonly IProductAttributeParser _productAttributeParser;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;
    protected readonly IStoreMappingService _storeMappingService;
    protected readonly IStoreService _storeService;
    protected readonly ITaxService _taxService;
    protected readonly IUrlRecordService _urlRecordService;

    public SkroutzFeedBuilder(
        CurrencySettings currencySettings,
        ICategoryService categoryService,
        ICurrencyService currencyService,
        Nop.Services.Customers.ICustomerService customerService,
        IHtmlFormatter htmlFormatter,
        ILanguageService languageService,
        ILocalizationService localizationService,
        IManufacturerService manufacturerService,
        IMeasureService measureService,
        INopUrlHelper nopUrlHelper,
        IPictureService pictureService,
        IProductAttributeParser productAttributeParser,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IStoreMappingService storeMappingService,
        IStoreService storeService,
        ITaxService taxService,
        IUrlRecordService urlRecordService)
    {
        _currencySettings = currencySettings;
        _categoryService = categoryService;
        _currencyService = currencyService;
        _customerService = customerService;
        _htmlFormatter = htmlFormatter;
        _languageService = languageService;
        _localizationService = localizationService;
        _manufacturerService = manufacturerService;
        _measureService = measureService;
        _nopUrlHelper = nopUrlHelper;
        _pictureService = pictureService;
        _productAttributeParser = productAttributeParser;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _storeMappingService = storeMappingService;
        _storeService = storeService;
        _taxService = taxService;
        _urlRecordService = urlRecordService;
    }

    // The UTF-8 writer rejects invalid XML characters; skipping them automatically
    // prevents an entire feed from failing because of one malformed catalog value.
    protected static string CleanText(string text, int maxLength = 0)
    {
        // Null or empty input yields an empty string, so callers can pass optional catalog values
        // straight through without checking them first.
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        var builder = new StringBuilder(text.Length);

        for (var i = 0; i < text.Length; i++)
        {
            var character = text[i];
            // A high surrogate followed by a low surrogate is copied as one pair and the index
            // skips past it. A surrogate on its own fails IsXmlChar and is dropped.
            if (char.IsHighSurrogate(character) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                builder.Append(character).Append(text[i + 1]);
                i++;
            }
            else if (XmlConvert.IsXmlChar(character) && (character >= ' ' || character is '\t' or '\n' or '\r'))
                builder.Append(character);
        }

        // Trimming happens before the length check, so surrounding whitespace never uses up the
        // length limit.
        var cleaned = builder.ToString().Trim();
        if (maxLength <= 0 || cleaned.Length <= maxLength)
            return cleaned;

        // This step keeps a surrogate pair from being cut in half. For example, with maxLength 5
        // and "abcd" followed by an emoji and "x", cleaned[4] is the high surrogate, so the cut is
        // 4 and the result is "abcd".
        var cut = char.IsHighSurrogate(cleaned[maxLength - 1]) ? maxLength - 1 : maxLength;
        return cleaned[..cut].TrimEnd();
    }

    // Returns the code when it is an EAN8 or a GTIN12/13/14 made of digits only;
    // separators are dropped before the length is counted.
    public static string GetEan(string gtin)
    {
        if (string.IsNullOrWhiteSpace(gtin))
            return string.Empty;

        // Only letters and digits are kept. Spaces and dashes vanish, but any letter survives this
        // step and then fails the digit check below. For example, "400-1234-567890" becomes
        // "4001234567890".
        var value = new string(gtin.Where(char.IsLetterOrDigit).ToArray());
        if (!value.All(char.IsDigit))
            return string.Empty;

        var digits = value.Length;
        // Only lengths 8, 12, 13 and 14 pass, so the 13-digit example above is returned and a
        // 10-digit value becomes empty.
        return digits is 8 or >= 12 and <= 14 ? value : string.Empty;
    }

    // Descriptions are HTML in nopCommerce; convert them into readable text
    // instead of exposing markup or escaped entities in the marketplace feed.
    protected virtual string ToPlainText(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return string.Empty;

        // Line breaks and closing block tags become newlines before the tags are stripped, so
        // paragraph and list boundaries survive as line breaks.
        var text = Regex.Replace(html, @"<(br|/p|/div|/li|/tr|/h[1-6])\s*/?>", "\n", RegexOptions.IgnoreCase);
        // Entities are decoded only after stripping, so an encoded "&lt;" in the text becomes a
        // literal "<" and is not taken for a tag.
        text = WebUtility.HtmlDecode(_htmlFormatter.StripTags(text));

        // Each line has its whitespace runs collapsed to one space, and blank lines are dropped.
        // For example, "<p>A&amp;B</p><p> </p><p>C</p>" ends up as "A&B" and "C" on two lines.
        var lines = text.Split('\n').Select(line => Regex.Replace(line, @"\s+", " ").Trim()).Where(line => line.Length > 0);
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Picks the product field named by the account's key setting. Any key other than the three
    /// listed falls back to the SKU, and a null product or null field gives an empty string.
    /// </summary>
    public static string GetProductKeyValue(ProductKey productKey, Product product)
    {
        if (product is null)
            return string.Empty;

        return (productKey switch
        {
            ProductKey.Id => product.Id.ToString(CultureInfo.InvariantCulture),
            ProductKey.Gtin => product.Gtin,
            ProductKey.ManufacturerPartNumber => product.ManufacturerPartNumber,
            _ => product.Sku
        })?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// BuildAsync, GetStockAsync, GetPriceAsync, GetSizeCombinationsAsync, GetImageUrlsAsync and
    /// GetProductLinkAsync all read the context built here, so it has to exist before any of them
    /// runs.
    /// </summary>
    public virtual async Task<SkroutzFeedContext> PrepareContextAsync(SkroutzAccount account)
    {
        var store = await _storeService.GetStoreByIdAsync(account.StoreId);
        // The store URL is normalised to exactly one trailing slash, which lets
        // GetProductLinkAsync resolve a relative SEO name against it without dropping a path
        // segment. A missing store or blank URL gives null, and BuildAsync then rejects every
        // product.
        var storeUrl = string.IsNullOrWhiteSpace(store?.Url)
            ? null
            : $"{store.Url.Trim().TrimEnd('/')}/";

        var languageId = account.FeedLanguageId;
        // A non-positive configured language means the first language returned for the account's
        // store is used. If there is none, the id stays 0.
        if (languageId <= 0)
        {
            var languages = await _languageService.GetAllLanguagesAsync(storeId: account.StoreId);
            languageId = languages.FirstOrDefault()?.Id ?? 0;
        }

        var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        // The primary currency code is compared without regard to case. The euro currency is
        // looked up only when the primary one is not EUR, and a null result makes GetPriceAsync
        // reject every product.
        var primaryIsEur = string.Equals(primaryCurrency?.CurrencyCode, "EUR", StringComparison.InvariantCultureIgnoreCase);

        return new SkroutzFeedContext
        {
            Account = account,
            Store = store,
            StoreUrl = storeUrl,
            LanguageId = languageId,
            // The background task user keeps tax and pricing independent of the current administrator.
            Customer = await _customerService.GetOrCreateBackgroundTaskUserAsync(),
            EurCurrency = primaryIsEur ? null : await _currencyService.GetCurrencyByCodeAsync("EUR"),
            PrimaryIsEur = primaryIsEur,
            Grams = await _measureService.GetMeasureWeightBySystemKeywordAsync("grams"),
            Kilograms = await _measureService.GetMeasureWeightBySystemKeywordAsync("kg"),
            SizeAttributeNames = (account.SizeAttributeNames ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToHashSet(StringComparer.InvariantCultureIgnoreCase)
        };
    }

    // Null means the product is eligible; otherwise the string is the reason.
    public virtual async Task<string> GetIneligibilityReasonAsync(SkroutzAccount account, Product product)
    {
        // The checks run in a fixed order and the first one that fails decides the reason text. A
        // deleted, unpublished product is therefore reported as not found.
        if (product is null || product.Deleted)
            return "Product not found";

        if (product.ProductType != ProductType.SimpleProduct)
            return "Product type is not simple";

        if (!product.Published)
            return "Product is not published";

        if (!product.VisibleIndividually)
            return "Product is not visible individually";

        if (!await _storeMappingService.AuthorizeAsync(product, account.StoreId))
            return "Product is not mapped to the account store";

        return null;
    }

    /// <summary>
    /// Unlike the eligibility check, this one also takes the disabled buy button and the
    /// availability window into account. A product that fails here stays in the feed but has zero
    /// quantity.
    /// </summary>
    public virtual bool IsAvailable(Product product)
    {
        if (product is null || product.Deleted || !product.Published || product.DisableBuyButton)
            return false;

        var now = DateTime.UtcNow;
        // A start date later than now makes the product unavailable. The end date is inclusive, so
        // a product whose end time equals now still counts as available.
        if (product.AvailableStartDateTimeUtc.HasValue && product.AvailableStartDateTimeUtc.Value > now)
            return false;

        return !product.AvailableEndDateTimeUtc.HasValue || product.AvailableEndDateTimeUtc.Value >= now;
    }

    // Applies the account markup to the price without tax, resolves tax for the
    // feed customer and converts the result to euro when needed.
    public virtual async Task<(decimal? price, decimal vat, string reason)> GetPriceAsync(SkroutzFeedContext context, Product product, ProductAttributeCombination combination)
    {
        // The missing-euro check comes first, so no tax or attribute work is done for a price that
        // could not be converted anyway.
        if (!context.PrimaryIsEur && context.EurCurrency is null)
            return (null, 0M, "Euro currency is not available on the store");

        var priceWithoutTax = product.Price;
        if (combination is not null)
        {
            // An overridden combination price replaces the base price completely, and attribute
            // adjustments are then ignored.
            if (combination.OverriddenPrice.HasValue)
                priceWithoutTax = combination.OverriddenPrice.Value;
            else if (!string.IsNullOrEmpty(combination.AttributesXml))
            {
                var attributeValues = await _productAttributeParser.ParseProductAttributeValuesAsync(combination.AttributesXml);
                // Percentage adjustments are always taken from the base product price, not from
                // the running total. For example, a base of 100 with +10% and +5 fixed gives 100 +
                // 10 + 5 = 115.
                foreach (var attributeValue in attributeValues)
                    priceWithoutTax += attributeValue.PriceAdjustmentUsePercentage
                        ? product.Price * attributeValue.PriceAdjustment / 100
                        : attributeValue.PriceAdjustment;
            }
        }

        // The markup is applied before tax, so tax is charged on the marked-up amount. For
        // example, 115 with a 20 percent markup becomes 138 before tax.
        priceWithoutTax *= 1 + context.Account.PriceMarkupPercent / 100;

        // The price is requested including tax for the feed customer, and the value returned with
        // it becomes the feed's vat figure.
        var (finalPrice, vat) = await _taxService.GetProductPriceAsync(
            product,
            priceWithoutTax,
            includingTax: true,
            customer: context.Customer);

        if (!context.PrimaryIsEur)
            finalPrice = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(finalPrice, context.EurCurrency);

        // Rounding to cents away from zero takes place after euro conversion. A tiny positive
        // price such as 0.004 therefore rounds to 0.00 and is rejected as zero.
        finalPrice = Math.Round(finalPrice, 2, MidpointRounding.AwayFromZero);
        if (finalPrice <= 0)
            return (null, vat, "Price is zero");

        return (finalPrice, Math.Round(vat, 2), null);
    }

    // Managed stock is reduced by the account's stock reserve and limited by its
    // maximum quantity; unmanaged stock uses the account's default quantity.
    public virtual async Task<int> GetQuantityAsync(
        SkroutzAccount account,
        Product product,
        ProductAttributeCombination combination,
        bool useDefaultQuantity = true)
    {
        if (!IsAvailable(product))
            return 0;

        // Only the two managed-inventory methods read real stock. Any other method uses the
        // account's default quantity, or int.MaxValue when the caller turns defaults off.
        int stock;
        switch (product.ManageInventoryMethod)
        {
            case ManageInventoryMethod.ManageStock:
                stock = await _productService.GetTotalStockQuantityAsync(product);
                break;
            case ManageInventoryMethod.ManageStockByAttributes:
                // A given combination uses its own stock, which may be negative until the clamp
                // below. Without a combination, the positive stock of every combination is added
                // up, so negative combinations do not lower the total.
                stock = combination?.StockQuantity
                        ?? (await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id))
                            .Sum(item => Math.Max(0, item.StockQuantity));
                break;
            default:
                stock = useDefaultQuantity ? account.DefaultQuantity : int.MaxValue;
                break;
        }

        // The int.MaxValue sentinel is returned untouched, skipping the reserve, the maximum and
        // the feed clamp.
        if (stock == int.MaxValue)
            return stock;

        // A worked example: stock 10 with reserve 2 gives 8, and a maximum of 5 then gives 5.
        // Stock 1 with reserve 3 gives -2, which the final clamp turns into 0.
        stock -= Math.Max(0, account.StockReserve);

        if (account.MaxQuantity > 0)
            stock = Math.Min(stock, account.MaxQuantity);

        return Math.Clamp(stock, 0, SkroutzDefaults.MaxFeedQuantity);
    }

    // Size attributes are those whose trimmed name is listed in the account's size
    // attribute names (case-insensitive); only a single size attribute is supported.
    public virtual async Task<IList<(ProductAttributeCombination Combination, string Size)>> GetSizeCombinationsAsync(
        SkroutzFeedContext context,
        Product product,
        IList<string> notes = null)
    {
        var combinations = new List<(ProductAttributeCombination Combination, string Size)>();
        // No configured size names means no variations, so products are exported as single items.
        if (!context.SizeAttributeNames.Any())
            return combinations;

        var attributeMappings = new List<ProductAttributeMapping>();
        // Each mapping's attribute is loaded one at a time, which means one lookup per mapped
        // attribute of the product.
        foreach (var mapping in await _productAttributeService.GetProductAttributeMappingsByProductIdAsync(product.Id))
        {
            var attribute = await _productAttributeService.GetProductAttributeByIdAsync(mapping.ProductAttributeId);
            if (attribute is not null && context.SizeAttributeNames.Contains(attribute.Name?.Trim() ?? string.Empty))
                attributeMappings.Add(mapping);
        }

        if (attributeMappings.Count == 0)
            return combinations;

        var productCombinations = await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id);
        if (!productCombinations.Any())
            return combinations;

        // Two or more matching size mappings produce no variations at all, even though the note
        // talks about the first size dimension. The product is then exported without variations.
        if (attributeMappings.Count > 1)
        {
            notes?.Add($"Product {product.Id} uses more than one size attribute; only variations of the first size dimension are exported.");
            return combinations;
        }

        foreach (var combination in productCombinations)
        {
            // Only the value that belongs to the single size mapping is parsed from the
            // combination's attribute XML. The localized name in the feed language becomes the
            // size label.
            var values = await _productAttributeParser.ParseProductAttributeValuesAsync(combination.AttributesXml, attributeMappings[0].Id);
            var value = values.FirstOrDefault();
            var valueName = value is null
                ? null
                : (await _localizationService.GetLocalizedAsync(value, item => item.Name, context.LanguageId))?.Trim();
            // A combination with no size value for this attribute is skipped with a note and left
            // out of the feed.
            if (string.IsNullOrWhiteSpace(valueName))
            {
                notes?.Add($"Product {product.Id}, combination {combination.Id} has no size value.");
                continue;
            }

            // The size label is cleaned and cut to the variation size limit before it is stored.
            combinations.Add((combination, CleanText(valueName, SkroutzDefaults.MaxVariationSizeLength)));
        }

        return combinations;
    }

    public virtual async Task<IList<string>> GetImageUrlsAsync(SkroutzFeedContext context, Product product)
    {
        // The account limit is clamped between 1 and the feed maximum, so a configured value of 0
        // still allows one image.
        var maximum = Math.Clamp(context.Account.MaxImages, 1, SkroutzDefaults.MaxImages);
        var urls = new List<string>();
        // The fetch is capped at the limit, but blank, too-long or duplicate URLs are dropped
        // afterwards, so fewer URLs than the limit may come back.
        var pictures = await _pictureService.GetPicturesByProductIdAsync(product.Id, maximum);

        foreach (var picture in pictures)
        {
            // The store URL is passed as the location so picture URLs point at the account's
            // store. Default placeholder pictures are turned off, so products without pictures
            // give an empty list.
            var url = await _pictureService.GetPictureUrlAsync(picture.Id, showDefaultPicture: false, storeLocation: context.StoreUrl);
            if (!string.IsNullOrWhiteSpace(url) && url.Length <= SkroutzDefaults.MaxImageLength && !urls.Contains(url))
                urls.Add(url);
        }

        return urls;
    }

    // Builds the product URL through nopCommerce's generic route for the account's
    // language, falling back to the store URL combined with the SEO name.
    public virtual async Task<string> GetProductLinkAsync(SkroutzFeedContext context, Product product)
    {
        var seName = await _urlRecordService.GetSeNameAsync(product, context.LanguageId, ensureTwoPublishedLanguages: true);
        // The SEO name is resolved before this check, but without a store URL no link can be
        // built, so an empty string is returned and BuildAsync rejects it.
        if (string.IsNullOrEmpty(context.StoreUrl))
            return string.Empty;

        var storeUri = new Uri(context.StoreUrl);
        string link = null;

        // Any exception from routing is swallowed and leaves the link null, so the fallback below
        // is used instead.
        try
        {
            link = await _nopUrlHelper.RouteGenericUrlAsync<Product>(new { SeName = seName }, storeUri.Scheme, storeUri.Authority);
        }
        catch
        {
        }

        // The fallback resolves the SEO name against the store URL. Because PrepareContextAsync
        // always ends that URL with a slash, any path in the store URL is kept.
        if (string.IsNullOrWhiteSpace(link))
            return new Uri(storeUri, seName).ToString();

        // Percent-encoded links are unescaped, so slugs with non-ASCII characters appear in
        // readable form in the feed.
        return link.Contains('%') ? Uri.UnescapeDataString(link) : link;
    }

    // Maps a nopCommerce product to a feed product with its size variations.
    // Returns a rejection reason when inclusion rules are not met.
    public virtual async Task<(SkroutzFeedProduct Product, string Reason)> BuildAsync(
        SkroutzFeedContext context,
        Product product,
        SkroutzProduct row,
        IList<string> notes = null)
    {
        // Each check below returns at the first failure, so the order sets which reason is
        // reported. Every value that will be used is also cleaned and length-limited here, before
        // any variation work begins.
        var account = context.Account;
        var ineligibility = await GetIneligibilityReasonAsync(account, product);
        if (!string.IsNullOrEmpty(ineligibility))
            return (null, ineligibility);
        if (string.IsNullOrEmpty(context.StoreUrl))
            return (null, "The selected store has no URL");

        var identifier = GetProductKeyValue(account.ProductKey, product);
        // The exported id always stays row.UniqueId. When the account's key field gives a
        // different non-empty value, only a note records the mismatch.
        if (!string.IsNullOrEmpty(identifier) && !string.Equals(identifier, row.UniqueId, StringComparison.InvariantCulture))
            notes?.Add($"Product {product.Id} {row.UniqueId} was exported as {account.ProductKey}: {identifier}");

        var name = CleanText(await _localizationService.GetLocalizedAsync(product, product => product.Name, context.LanguageId), SkroutzDefaults.MaxNameLength);
        if (string.IsNullOrEmpty(name))
            return (null, "Product name is empty");

        string category = null;
        var productCategories = await _categoryService.GetProductCategoriesByProductIdAsync(product.Id, showHidden: true);
        // Categories are tried in display order. The first published, non-deleted one with a
        // non-blank breadcrumb wins, and otherwise the account's default path is used.
        foreach (var productCategory in productCategories.OrderBy(item => item.DisplayOrder))
        {
            var categoryEntity = await _categoryService.GetCategoryByIdAsync(productCategory.CategoryId);
            if (categoryEntity is null || categoryEntity.Deleted || !categoryEntity.Published)
                continue;

            // GetFormattedBreadCrumbAsync resolves parent IDs itself; querying only the
            // immediate category would incorrectly expose subcategories as root categories.
            category = await _categoryService.GetFormattedBreadCrumbAsync(categoryEntity, languageId: context.LanguageId);
            if (!string.IsNullOrWhiteSpace(category))
                break;
        }

        if (string.IsNullOrWhiteSpace(category))
            category = account.DefaultCategoryPath;
        category = CleanText(category, SkroutzDefaults.MaxCategoryLength);
        if (string.IsNullOrEmpty(category))
            return (null, "No category path is available");

        // Only the manufacturer with the lowest display order is looked at. If it is missing or
        // deleted, the account default is used rather than the next manufacturer.
        string manufacturer = null;
        var productManufacturers = await _manufacturerService.GetProductManufacturersByProductIdAsync(product.Id, showHidden: true);
        var productManufacturer = productManufacturers.OrderBy(item => item.DisplayOrder).FirstOrDefault();
        if (productManufacturer is not null)
        {
            var manufacturerEntity = await _manufacturerService.GetManufacturerByIdAsync(productManufacturer.ManufacturerId);
            if (manufacturerEntity is not null && !manufacturerEntity.Deleted)
                manufacturer = await _localizationService.GetLocalizedAsync(manufacturerEntity, item => item.Name, context.LanguageId);
        }

        if (string.IsNullOrWhiteSpace(manufacturer))
            manufacturer = account.DefaultManufacturer;
        manufacturer = CleanText(manufacturer, SkroutzDefaults.MaxManufacturerLength);
        if (string.IsNullOrEmpty(manufacturer))
            return (null, "Manufacturer is empty and no account default is set");

        // An EAN that is missing or malformed only rejects the product when the account requires
        // one. Otherwise the field is left empty and later omitted from the XML.
        var ean = GetEan(product.Gtin);
        if (account.RequireEan && string.IsNullOrEmpty(ean))
            return (null, "EAN/GTIN is empty or not Skroutz-compatible");

        var mpn = product.ManufacturerPartNumber;
        // The SKU stands in for the MPN only when the part number is blank and the account allows
        // it.
        if (string.IsNullOrWhiteSpace(mpn) && account.UseSkuAsMpn)
            mpn = product.Sku;
        mpn = CleanText(mpn, SkroutzDefaults.MaxMpnLength);

        // The product-level price uses no combination, so attribute adjustments do not affect the
        // main price_with_vat.
        var productPrice = await GetPriceAsync(context, product, null);
        if (productPrice.price is null)
            return (null, productPrice.reason);

        var link = await GetProductLinkAsync(context, product);
        // The link is cleaned without a length cap so its full length can be checked against the
        // link limit, which rejects the product instead of truncating the link.
        link = CleanText(link);
        if (string.IsNullOrEmpty(link) || link.Length > SkroutzDefaults.MaxLinkLength)
            return (null, "Product URL is empty or too long");

        var data = new SkroutzFeedProduct
        {
            UniqueId = row.UniqueId,
            Name = name,
            Link = link,
            Category = category,
            PriceWithVat = productPrice.price.Value,
            Vat = productPrice.vat,
            Manufacturer = manufacturer,
            Mpn = mpn,
            Ean = ean
        };

        var combinations = await GetSizeCombinationsAsync(context, product, notes);
        // A variation whose price fails is skipped with a note. The product itself is kept.
        foreach (var (combination, size) in combinations)
        {
            var variationPrice = await GetPriceAsync(context, product, combination);
            if (variationPrice.price is null)
            {
                notes?.Add($"Product {product.Id}, combination {combination.Id} was skipped: {variationPrice.reason}");
                continue;
            }

            // Each variation's quantity comes from its combination stock when stock is managed by
            // attributes. Otherwise it follows the product-level rules for quantity.
            var quantity = await GetQuantityAsync(account, product, combination);

            data.Variations.Add(new SkroutzFeedVariation
            {
                CombinationId = combination.Id,
                VariationId = $"{row.UniqueId}_{combination.Id.ToString(CultureInfo.InvariantCulture)}",
                Size = size,
                Quantity = quantity,
                PriceWithVat = variationPrice.price.Value,
                Availability = CleanText(quantity > 0 ? account.AvailabilityInStockText : account.AvailabilityOutOfStockText, SkroutzDefaults.MaxAvailabilityLength),
                ManufacturerSku = CleanText(
                    string.IsNullOrWhiteSpace(combination.ManufacturerPartNumber) ? mpn : combination.ManufacturerPartNumber,
                    SkroutzDefaults.MaxMpnLength),
                Ean = GetEan(combination.Gtin) is { Length: > 0 } variationEan ? variationEan : ean,
                Link = link
            });
        }

        // With attribute-managed stock and at least one variation, the product quantity is the sum
        // of the variation quantities capped at the feed maximum. In every other case it is
        // computed for the product as a whole.
        data.Quantity = data.Variations.Any() && product.ManageInventoryMethod == ManageInventoryMethod.ManageStockByAttributes
            ? Math.Min(data.Variations.Sum(variation => variation.Quantity), SkroutzDefaults.MaxFeedQuantity)
            : await GetQuantityAsync(account, product, null);

        // This check runs after the variations are built, so out-of-stock products are rejected
        // only when the account excludes them.
        if (data.Quantity <= 0 && !account.IncludeOutOfStock)
            return (null, "Product is out of stock");

        data.Availability = CleanText(data.Quantity > 0 ? account.AvailabilityInStockText : account.AvailabilityOutOfStockText, SkroutzDefaults.MaxAvailabilityLength);
        // Sizes are joined in variation order with duplicates removed. With no variations the
        // result is an empty string, and WriteProductAsync then writes no size element.
        data.Size = CleanText(string.Join(", ", data.Variations.Select(variation => variation.Size).Distinct()), SkroutzDefaults.MaxSizeLength);

        data.Images = await GetImageUrlsAsync(context, product);

        // Non-positive weights are left out; grams are preferred over kilograms.
        if (product.Weight > 0 && context.Grams is not null)
        {
            // A worked example: 1.5 in a kilogram primary weight gives 1500 grams, written as
            // "1500". The kilogram branch is reached only when no grams measure exists, and keeps
            // three decimals with a unit suffix.
            var grams = await _measureService.ConvertFromPrimaryMeasureWeightAsync(product.Weight, context.Grams);
            data.Weight = Math.Round(grams, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
        }
        else if (product.Weight > 0 && context.Kilograms is not null)
        {
            var kilograms = await _measureService.ConvertFromPrimaryMeasureWeightAsync(product.Weight, context.Kilograms);
            data.Weight = $"{Math.Round(kilograms, 3).ToString(CultureInfo.InvariantCulture)} kg";
        }

        // The full description is used only when the account asks for it. The short description
        // fills in whenever the full one is skipped or blank.
        var html = account.IncludeDescription
            ? await _localizationService.GetLocalizedAsync(product, product => product.FullDescription, context.LanguageId)
            : null;

        if (string.IsNullOrWhiteSpace(html))
            html = await _localizationService.GetLocalizedAsync(product, product => product.ShortDescription, context.LanguageId);

        // HTML is first converted to plain lines, then cleaned and cut to the description limit.
        data.Description = CleanText(ToPlainText(html), SkroutzDefaults.MaxDescriptionLength);

        // Fall back to the product name when no description is available.
        if (string.IsNullOrEmpty(data.Description))
            data.Description = name;

        return (data, null);
    }

    // Resolves only price and quantity data for the product and its size variations.
    public virtual async Task<(SkroutzFeedProduct Product, string Reason)> GetStockAsync(
        SkroutzFeedContext context,
        Product product,
        SkroutzProduct row)
    {
        // This lighter path skips the store URL, name, category, manufacturer and EAN checks, and
        // records no notes. Products rejected by BuildAsync for those reasons can still get a
        // result here.
        var account = context.Account;
        var ineligibility = await GetIneligibilityReasonAsync(account, product);
        if (!string.IsNullOrEmpty(ineligibility))
            return (null, ineligibility);

        var productPrice = await GetPriceAsync(context, product, null);
        if (productPrice.price is null)
            return (null, productPrice.reason);

        var data = new SkroutzFeedProduct
        {
            UniqueId = row.UniqueId,
            PriceWithVat = productPrice.price.Value,
            Vat = productPrice.vat
        };

        var combinations = await GetSizeCombinationsAsync(context, product);
        foreach (var (combination, size) in combinations)
        {
            var variationPrice = await GetPriceAsync(context, product, combination);
            // Variations whose price fails are dropped silently here, since this method has no
            // notes list to report them in.
            if (variationPrice.price is null)
                continue;

            data.Variations.Add(new SkroutzFeedVariation
            {
                CombinationId = combination.Id,
                VariationId = $"{row.UniqueId}_{combination.Id.ToString(CultureInfo.InvariantCulture)}",
                Size = size,
                Quantity = await GetQuantityAsync(account, product, combination),
                PriceWithVat = variationPrice.price.Value
            });
        }

        // Quantity is worked out exactly as in BuildAsync, but no out-of-stock rejection follows,
        // so zero quantities are returned.
        data.Quantity = data.Variations.Any() && product.ManageInventoryMethod == ManageInventoryMethod.ManageStockByAttributes
            ? Math.Min(data.Variations.Sum(variation => variation.Quantity), SkroutzDefaults.MaxFeedQuantity)
            : await GetQuantityAsync(account, product, null);

        return (data, null);
    }

    public virtual async Task WriteStartAsync(XmlWriter writer, DateTime createdAt)
    {
        // The created_at stamp uses day/month/year and 24-hour hours:minutes with invariant
        // digits. The mywebstore and products elements are left open for WriteProductAsync.
        await writer.WriteStartDocumentAsync();
        await writer.WriteStartElementAsync(null, "mywebstore", null);
        await writer.WriteElementStringAsync(null, "created_at", null, createdAt.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
        await writer.WriteStartElementAsync(null, "products", null);
    }

    public virtual async Task WriteEndAsync(XmlWriter writer)
    {
        // The two end calls close products and then mywebstore, matching the two elements
        // WriteStartAsync opened.
        await writer.WriteEndElementAsync();
        await writer.WriteEndElementAsync();
        await writer.WriteEndDocumentAsync();
    }

    public virtual async Task WriteProductAsync(XmlWriter writer, SkroutzFeedProduct data)
    {
        // Every text field is cleaned again and wrapped in CDATA, so markup characters in names or
        // descriptions need no escaping.
        async Task WriteString(string name, string value)
        {
            await writer.WriteStartElementAsync(null, name, null);
            await writer.WriteCDataAsync(CleanText(value));
            await writer.WriteEndElementAsync();
        }

        await writer.WriteStartElementAsync(null, "product", null);
        await WriteString("id", data.UniqueId);
        await WriteString("name", data.Name);
        await WriteString("link", data.Link);
        // One image element is always written, and it is empty when the product has no images.
        // Further images follow as repeated image elements.
        await WriteString("image", data.Images.FirstOrDefault() ?? string.Empty);

        foreach (var image in data.Images.Skip(1))
            await WriteString("image", image);

        await WriteString("category", data.Category);
        // Prices go through FormatPrice and are written as plain element text rather than CDATA.
        await writer.WriteElementStringAsync(null, "price_with_vat", null, FormatPrice(data.PriceWithVat));
        await writer.WriteElementStringAsync(null, "vat", null, FormatPrice(data.Vat));
        await WriteString("manufacturer", data.Manufacturer);

        // Optional fields such as mpn, ean and weight are left out completely when empty, rather
        // than written as empty elements.
        if (!string.IsNullOrEmpty(data.Mpn))
            await WriteString("mpn", data.Mpn);

        if (!string.IsNullOrEmpty(data.Ean))
            await WriteString("ean", data.Ean);

        await WriteString("availability", data.Availability);
        await writer.WriteElementStringAsync(null, "quantity", null, data.Quantity.ToString(CultureInfo.InvariantCulture));

        if (!string.IsNullOrEmpty(data.Weight))
            await writer.WriteElementStringAsync(null, "weight", null, data.Weight);

        await WriteString("description", data.Description);

        // The aggregated size and the variations block are written only when at least one
        // variation survived in BuildAsync or GetStockAsync.
        if (data.Variations.Any())
        {
            await WriteString("size", data.Size);

            await writer.WriteStartElementAsync(null, "variations", null);

            foreach (var variation in data.Variations)
            {
                await writer.WriteStartElementAsync(null, "variation", null);
                await WriteString("variation_id", variation.VariationId);
                await WriteString("availability", variation.Availability);
                await WriteString("size", variation.Size);
                await writer.WriteElementStringAsync(null, "quantity", null, variation.Quantity.ToString(CultureInfo.InvariantCulture));
                await writer.WriteElementStringAsync(null, "price_with_vat", null, FormatPrice(variation.PriceWithVat));
                if (!string.IsNullOrEmpty(variation.ManufacturerSku))
                    await WriteString("manufacturer_sku", variation.ManufacturerSku);
                if (!string.IsNullOrEmpty(variation.Ean))
                    await WriteString("ean", variation.Ean);
                await WriteString("link", variation.Link);
                await writer.WriteEndElementAsync();
            }

            await writer.WriteEndElementAsync();
        }

        await writer.WriteEndElementAsync();
    }

    /// <summary>
    /// Always two decimals with a dot separator, whatever the server culture. For example, 12.5 is
    /// written as "12.50".
    /// </summary>
    internal static string FormatPrice(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
}
