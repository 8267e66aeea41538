/*
 * Exercises feed generation for Skroutz accounts, both end to end and piece by piece. The manager
 * writes an XML feed and its gzip copy, public routes serve them by feed token, and admin
 * endpoints add, list and toggle per-account product rows. Test products get a random SKU prefixed
 * FEED-, so list searches find only the rows they created. FeedRules sets defaults on every test
 * account. The theories call SkroutzFeedBuilder directly, with a context prepared from an account
 * that is never saved, and check price, quantity, availability, size variations, XML text
 * cleaning, EAN parsing and product key selection.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using MelveVo.Plugin.Marketplace.Skroutz.Services;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Configuration;
using Nop.Data;
using Nop.Services.Catalog;
using Microsoft.Extensions.DependencyInjection;

namespace MelveVo.Skroutz.Tests;

[Collection(SkroutzCollection.Name)]
public class FeedTests(SkroutzFixture fixture)
{
    /// <summary>
    /// Gives each test account a default manufacturer and category path.
    /// </summary>
    static void FeedRules(SkroutzAccount account)
    {
        account.DefaultManufacturer = "Acme";
        account.DefaultCategoryPath = "Misc";
    }

    /// <summary>
    /// Inserts a published simple product with managed stock of 4 and a price of 12.50. SKU and MPN
    /// share the same random value. The configure callback runs before insertion, so a caller can
    /// change fields such as the MPN.
    /// </summary>
    async Task<Product> NewProductAsync(Action<Product> configure = null)
    {
        await using var scope = fixture.Scope();
        var sku = "FEED-" + Guid.NewGuid().ToString("N")[..8];
        var product = new Product { ProductType = ProductType.SimpleProduct, VisibleIndividually = true, Published = true, Name = "Feed " + sku,
            Sku = sku, ManufacturerPartNumber = sku, Price = 12.50m, StockQuantity = 4, ManageInventoryMethod = ManageInventoryMethod.ManageStock };
        configure?.Invoke(product);
        await fixture.Get<IProductService>(scope).InsertProductAsync(product);
        return product;
    }

    /// <summary>
    /// The form content allows repeated keys, so several selectedIds or SelectedProductIds values
    /// can be sent in one request.
    /// </summary>
    async Task<string> PostAsync(string url, params (string Key, string Value)[] fields)
    {
        var response = await fixture.Client.PostAsync(url, new FormUrlEncodedContent(fields.Select(f => KeyValuePair.Create(f.Key, f.Value))));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Finds a property by name regardless of case, so the assertions do not depend on how the
    /// response serializer cases names. First throws if the property is missing.
    /// </summary>
    static JsonElement Prop(JsonElement element, string name) =>
        element.EnumerateObject().First(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>
    /// Sends the ids as repeated selectedIds fields to a SkroutzProduct bulk action and returns the
    /// message field of the JSON reply.
    /// </summary>
    async Task<string> MessageAsync(string action, params int[] ids) =>
        Prop(JsonDocument.Parse(await PostAsync("/Admin/SkroutzProduct/" + action, ids.Select(id => ("selectedIds", id.ToString())).ToArray())).RootElement, "message").GetString();

    [Fact]
    public async Task GenerateWritesFeedAndGzipAndSkipsRowsThatCannotEnter()
    {
        var noEan = await NewProductAsync();
        // RequireEan makes the fresh product, which has no GTIN, fail to enter the feed, so at
        // least one row must be skipped.
        var account = await fixture.CreateAccountAsync(a => { FeedRules(a); a.FeedMode = FeedMode.Automatic; a.RequireEan = true; });
        await using var scope = fixture.Scope();
        var manager = fixture.Get<SkroutzManager>(scope);

        // The batch entry point refuses with a single error mentioning the licence.
        // GenerateFeedAsync, called directly below, still writes the feed.
        var refused = await manager.GenerateFeedsAsync(account.Id);
        Assert.Contains("licence", Assert.Single(refused.Errors));

        var (written, skipped) = await manager.GenerateFeedAsync(account);
        Assert.True(skipped >= 1);
        var path = manager.GetFeedFilePath(account.Id, false);
        var xml = XDocument.Load(path);
        // The root must hold exactly created_at followed by products, in that order.
        Assert.Equal(["created_at", "products"], xml.Root.Elements().Select(e => e.Name.LocalName));
        Assert.Equal("mywebstore", xml.Root.Name.LocalName);
        var products = xml.Root.Element("products").Elements("product").ToList();
        Assert.Equal(written, products.Count);

        var shirt = products.Single(p => p.Element("id").Value == "SKU-1001");
        string Of(string name) => shirt.Element(name).Value;
        // The element sequence is compared as a whole, so both the order and the set of child
        // elements are fixed.
        Assert.Equal(["id", "name", "link", "image", "category", "price_with_vat", "vat", "manufacturer", "mpn", "ean", "availability", "quantity", "weight", "description"],
            shirt.Elements().Select(e => e.Name.LocalName));
        // Recomputes the gross price from the net 19.90 and the feed's own vat value, rounded to
        // two decimals. For example, with vat 24 the result is 19.90 × 1.24 = 24.676, written as
        // 24.68.
        Assert.Equal(Math.Round(19.90m * (1 + decimal.Parse(Of("vat"), CultureInfo.InvariantCulture) / 100), 2).ToString("0.00", CultureInfo.InvariantCulture), Of("price_with_vat"));
        Assert.Equal("Cotton T-shirt|Clothing|Acme|SKU-1001|5201234567890|In stock|400|Cotton T-shirt from the host store",
            string.Join("|", new[] { "name", "category", "manufacturer", "mpn", "ean", "availability", "weight", "description" }.Select(Of)));
        Assert.StartsWith(fixture.HostUrl, Of("link"));

        var jacket = products.Single(p => p.Element("id").Value == "SKU-2001");
        // The parent's size lists the variation sizes joined by a comma and a space.
        Assert.Equal("M, L", jacket.Element("size").Value);
        var variations = jacket.Element("variations").Elements("variation").ToList();
        Assert.Equal(new[] { "M", "L" }, variations.Select(v => v.Element("size").Value));
        Assert.All(variations, v => Assert.StartsWith("SKU-2001_", v.Element("variation_id").Value));
        // The parent's quantity must equal the sum of its variation quantities.
        Assert.Equal(variations.Sum(v => int.Parse(v.Element("quantity").Value)), int.Parse(jacket.Element("quantity").Value));

        // The decompressed .xml.gz must match the plain feed text exactly.
        await using (var gzip = new GZipStream(File.OpenRead(manager.GetFeedFilePath(account.Id, true)), CompressionMode.Decompress))
        using (var reader = new StreamReader(gzip))
            Assert.Equal(await File.ReadAllTextAsync(path), await reader.ReadToEndAsync());

        var stored = await fixture.Get<SkroutzAccountService>(scope).GetAccountByIdAsync(account.Id);
        // The account must record a generation time within the last five minutes, the written
        // product count and the plain file's size in bytes.
        Assert.Equal((true, written, new FileInfo(path).Length), (stored.LastFeedGeneratedUtc > DateTime.UtcNow.AddMinutes(-5), stored.LastFeedProductCount, stored.LastFeedSizeBytes));

        var row = await fixture.Get<SkroutzProductService>(scope).GetRowAsync(account.Id, noEan.Id);
        // The product without a GTIN gets a Skipped row carrying the builder's EAN reason text.
        Assert.Equal((SkroutzProductStatus.Skipped, "EAN/GTIN is empty or not Skroutz-compatible"), (row.Status, row.LastError));
    }

    [Fact]
    public async Task FeedRoutesServeWrittenFilesOr404Or503()
    {
        var account = await fixture.CreateAccountAsync(FeedRules);
        var pending = await fixture.CreateAccountAsync(FeedRules);
        await using var scope = fixture.Scope();
        var manager = fixture.Get<SkroutzManager>(scope);
        // Only the first account gets a feed. The second one has no files, so its route must
        // answer 503.
        await manager.GenerateFeedAsync(account);

        var plainPath = manager.GetFeedFilePath(account.Id, false);
        var gzipPath = manager.GetFeedFilePath(account.Id, true);
        Assert.EndsWith($"feed-{account.Id}.xml", plainPath);
        Assert.EndsWith($"feed-{account.Id}.xml.gz", gzipPath);

        // Both GET and HEAD must succeed with the matching media type. GET must also return the
        // file bytes unchanged.
        foreach (var (suffix, file, type) in new[] { (".xml", plainPath, "application/xml"), (".xml.gz", gzipPath, "application/gzip") })
        {
            var url = $"/MelveVo_Skroutz_feed_{account.FeedToken}{suffix}";
            var get = await fixture.Client.GetAsync(url);
            Assert.Equal(HttpStatusCode.OK, get.StatusCode);
            Assert.Equal(type, get.Content.Headers.ContentType.MediaType);
            Assert.Equal(await File.ReadAllBytesAsync(file), await get.Content.ReadAsByteArrayAsync());

            var head = await fixture.Client.SendAsync(new HttpRequestMessage(HttpMethod.Head, url));
            Assert.Equal(HttpStatusCode.OK, head.StatusCode);
            Assert.Equal(type, head.Content.Headers.ContentType.MediaType);
        }

        // An unknown token gives 404. A known token whose file is not yet written gives 503 with a
        // Retry-After of 300 seconds.
        Assert.Equal(HttpStatusCode.NotFound, (await fixture.Client.GetAsync("/MelveVo_Skroutz_feed_wrongtoken.xml")).StatusCode);

        var notReady = await fixture.Client.GetAsync($"/MelveVo_Skroutz_feed_{pending.FeedToken}.xml.gz");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, notReady.StatusCode);
        Assert.Equal(TimeSpan.FromSeconds(300), notReady.Headers.RetryAfter.Delta);
    }

    [Fact]
    public async Task AdminAddsListsExcludesIncludesAndReevaluatesProducts()
    {
        var first = await NewProductAsync();
        // The duplicate copies the first product's MPN, and the account keys rows by MPN, so
        // adding it must be refused with a message naming the owner.
        var duplicate = await NewProductAsync(p => p.ManufacturerPartNumber = first.ManufacturerPartNumber);
        var account = await fixture.CreateAccountAsync(a => { FeedRules(a); a.ProductKey = ProductKey.ManufacturerPartNumber; });

        // HTML-decodes the reply so that the quotes in the result messages compare as plain text.
        async Task<string> AddAsync(params int[] ids) => WebUtility.HtmlDecode(await PostAsync("/Admin/SkroutzProduct/ProductAddPopup",
            [("AccountId", account.Id.ToString()), ("save", "save"), .. ids.Select(id => ("SelectedProductIds", id.ToString()))]));
        // The new product and product 1 are added in one post, and both are accepted.
        Assert.Contains("2 product(s) added, 0 skipped.", await AddAsync(first.Id, 1));
        var refused = await AddAsync(duplicate.Id);
        Assert.Contains("0 product(s) added, 1 skipped.", refused);
        Assert.Contains($"unique ID '{first.ManufacturerPartNumber}' is already assigned to product {first.Id}", refused);

        // The FEED- search leaves out product 1, whose SKU is SKU-1001, so the Included list holds
        // only the first test product.
        async Task<JsonElement[]> ListAsync(SkroutzProductStatus status) => Prop(JsonDocument.Parse(await PostAsync("/Admin/SkroutzProduct/ProductList",
            ("AccountId", account.Id.ToString()), ("StatusId", ((int)status).ToString()), ("SearchText", "FEED-"), ("Draw", "1"), ("Start", "0"), ("Length", "50"))).RootElement, "data").EnumerateArray().ToArray();
        var rows = await ListAsync(SkroutzProductStatus.Included);
        Assert.Equal(first.Id, Prop(Assert.Single(rows), "ProductId").GetInt32());
        Assert.Empty(await ListAsync(SkroutzProductStatus.Skipped));
        var rowId = Prop(rows[0], "Id").GetInt32();

        // Each bulk action reports processed, succeeded, failed and skipped counts. Excluding and
        // then including leaves the row included before it is re-evaluated.
        Assert.Equal("Excluded: 1 processed, 1 succeeded, 0 failed, 0 skipped.", await MessageAsync("ExcludeSelected", rowId));
        Assert.Equal("Included: 1 processed, 1 succeeded, 0 failed, 0 skipped.", await MessageAsync("IncludeSelected", rowId));
        //none of the three checks the licence
        Assert.Equal("Re-evaluated: 1 processed, 1 succeeded, 0 failed, 0 skipped.", await MessageAsync("ReevaluateSelected", rowId));
        // With no selectedIds the action answers a fixed message instead of counts.
        Assert.Equal("No items selected.", await MessageAsync("ExcludeSelected"));
    }

    [Fact]
    public async Task ProductPageShowsPanelWithRowPerAccount()
    {
        var account = await fixture.CreateAccountAsync(FeedRules);
        await using (var scope = fixture.Scope())
            Assert.Equal(1, (await fixture.Get<SkroutzManager>(scope).AddProductsAsync(account.Id, [1])).added);

        var html = await fixture.Client.GetStringAsync("/Admin/Product/Edit/1");
        Assert.Contains("skroutz-product-panel", html);
        // Takes the text from the account name up to the next closing tr tag, which is that
        // account's row, and checks the status and key inside it.
        var row = html[html.IndexOf(account.Name, StringComparison.Ordinal)..];
        row = row[..row.IndexOf("</tr>", StringComparison.Ordinal)];
        Assert.Contains("<td>Included</td>", row);
        Assert.Contains("SKU-1001", row);
    }

    [Fact]
    public async Task DeletingProductLogsRemovalOfIncludedRows()
    {
        var product = await NewProductAsync();
        var account = await fixture.CreateAccountAsync(FeedRules);
        await using var scope = fixture.Scope();
        Assert.Equal(1, (await fixture.Get<SkroutzManager>(scope).AddProductsAsync(account.Id, [product.Id])).added);

        // Deletes through the repository rather than through an admin action. A product log entry
        // tied to both the account and the product must still appear.
        await fixture.Get<IRepository<Product>>(scope).DeleteAsync(product);

        var logs = await fixture.Get<SkroutzLogService>(scope).SearchAsync(accountId: account.Id, productId: product.Id, logTypeId: (int)SkroutzLogType.Product);
        Assert.Contains(logs, log => log.Message == $"Product {product.Name} was removed; row {product.Sku} will be removed from the marketplace queue.");
    }

    /// <summary>
    /// Builds an account for store 1 with Size as the size attribute and both availability texts.
    /// It then applies FeedRules and the test's changes, and prepares the builder context from that
    /// account.
    /// </summary>
    async Task<(SkroutzFeedBuilder Builder, SkroutzFeedContext Context)> BuilderAsync(AsyncServiceScope scope, Action<SkroutzAccount> configure = null)
    {
        var account = new SkroutzAccount { StoreId = 1, SizeAttributeNames = "Size", AvailabilityInStockText = "In stock", AvailabilityOutOfStockText = "Out of stock" };
        FeedRules(account);
        configure?.Invoke(account);
        var builder = fixture.Get<SkroutzFeedBuilder>(scope);
        return (builder, await builder.PrepareContextAsync(account));
    }

    /// <summary>
    /// Markup comes before VAT. For example, 19.90 × 1.10 = 21.89, then × 1.24 = 27.1436, shown as
    /// 27.14. A price of 0.004 gives no price and the reason Price is zero.
    /// </summary>
    [Theory]
    [InlineData(19.90, 0, 0, "19.90")]
    [InlineData(19.90, 10, 24, "27.14")]
    [InlineData(0.004, 0, 0, null)]
    public async Task PriceAppliesMarkupThenVat(decimal price, decimal markup, int rate, string expected)
    {
        await using var scope = fixture.Scope();
        var settings = fixture.Get<IRepository<Setting>>(scope);
        // Each rate gets its own tax category id, 9100 plus the rate, so rate 24 reads category
        // 9124. The rate setting is inserted once and only for non-zero rates, so rate 0 finds no
        // setting and VAT 0 is expected.
        var taxCategoryId = 9100 + rate;
        var name = Nop.Services.Tax.TaxService.TaxRateSettingPrefix + taxCategoryId;
        if (rate > 0 && !settings.Table.Any(s => s.Name == name))
            await settings.InsertAsync(new Setting { Name = name, Value = rate.ToString(), StoreId = 0 });

        var (builder, context) = await BuilderAsync(scope, a => a.PriceMarkupPercent = markup);
        var (result, vat, reason) = await builder.GetPriceAsync(context, new Product { Price = price, TaxCategoryId = taxCategoryId }, null);
        Assert.Equal(expected, result?.ToString("0.00", CultureInfo.InvariantCulture));
        Assert.Equal(expected is null ? "Price is zero" : null, reason);
        Assert.Equal(rate, vat);
    }

    /// <summary>
    /// Each row gives stock, reserve, maximum and expected quantity. 25 − 5 = 20. A stock of 25
    /// with maximum 10 gives 10, so a maximum of 0 means no cap. 4 − 10 is clamped to 0. An
    /// unpublished product gives 0. Without stock management the DefaultQuantity of 7 minus the
    /// reserve of 2 gives 5.
    /// </summary>
    [Theory]
    [InlineData(ManageInventoryMethod.ManageStock, true, 25, 5, 0, 20)]
    [InlineData(ManageInventoryMethod.ManageStock, true, 25, 0, 10, 10)]
    [InlineData(ManageInventoryMethod.ManageStock, true, 4, 10, 0, 0)]
    [InlineData(ManageInventoryMethod.ManageStock, false, 25, 0, 0, 0)]
    [InlineData(ManageInventoryMethod.DontManageStock, true, 0, 2, 0, 5)]
    public async Task QuantityUsesReserveMaximumAndDefault(ManageInventoryMethod method, bool published, int stock, int reserve, int maximum, int expected)
    {
        await using var scope = fixture.Scope();
        var builder = fixture.Get<SkroutzFeedBuilder>(scope);
        var account = new SkroutzAccount { StockReserve = reserve, MaxQuantity = maximum, DefaultQuantity = 7 };
        var product = new Product { ManageInventoryMethod = method, Published = published, StockQuantity = stock };
        Assert.Equal(expected, await builder.GetQuantityAsync(account, product, null));
    }

    /// <summary>
    /// Reserve 10 against the product's stock of 4 leaves no quantity. With IncludeOutOfStock the
    /// product is kept as Out of stock; without it, the build returns no data and gives the reason.
    /// </summary>
    [Theory]
    [InlineData(0, false, "In stock", null)]
    [InlineData(10, true, "Out of stock", null)]
    [InlineData(10, false, null, "Product is out of stock")]
    public async Task AvailabilityFollowsQuantityAndOutOfStockRule(int reserve, bool includeOutOfStock, string availability, string reason)
    {
        var product = await NewProductAsync();
        await using var scope = fixture.Scope();
        var (builder, context) = await BuilderAsync(scope, a => { a.StockReserve = reserve; a.IncludeOutOfStock = includeOutOfStock; });
        var (data, why) = await builder.BuildAsync(context, product, new SkroutzProduct { UniqueId = product.Sku });
        Assert.Equal((availability, reason), (data?.Availability, why));
    }

    /// <summary>
    /// A padded, lower-case " size " still matches the Size attribute. A name that matches no
    /// attribute gives an empty size and no variations.
    /// </summary>
    [Theory]
    [InlineData("Size", "M, L")]
    [InlineData(" size ,Colour", "M, L")]
    [InlineData("Colour", "")]
    public async Task SizeVariationsComeFromTheNamedAttribute(string sizeNames, string size)
    {
        await using var scope = fixture.Scope();
        var (builder, context) = await BuilderAsync(scope, a => { a.SizeAttributeNames = sizeNames; a.IncludeOutOfStock = true; });
        // Product 3 is the jacket with SKU SKU-2001. Each variation id is that SKU, an underscore
        // and the combination id.
        var jacket = await fixture.Get<IProductService>(scope).GetProductByIdAsync(3);
        var combinations = await fixture.Get<IProductAttributeService>(scope).GetAllProductAttributeCombinationsAsync(3);
        var (data, _) = await builder.BuildAsync(context, jacket, new SkroutzProduct { UniqueId = "SKU-2001" });

        Assert.Equal(size, data.Size);
        Assert.Equal(size == "" ? Enumerable.Empty<string>() : combinations.Select(c => $"SKU-2001_{c.Id}"), data.Variations.Select(v => v.VariationId));
        // The quantity is the sum of combination stock, with negative stock counted as zero. This
        // holds in every row, even when no variations are produced.
        Assert.Equal(combinations.Sum(c => Math.Max(0, c.StockQuantity)), data.Quantity);
    }

    /// <summary>
    /// #C, #L and #F become a control character, a lone high surrogate and U+FFFE, none of which
    /// XML allows, and the writer drops them. A tab, a valid surrogate pair and ]]&gt; are kept,
    /// and the outer spaces are trimmed.
    /// </summary>
    [Theory]
    [InlineData("  Tab\tand#Cctl  ", "Tab\tandctl")]
    [InlineData("lone#L high", "lone high")]
    [InlineData("pair 😀 ok#F", "pair 😀 ok")]
    [InlineData("a]]>b", "a]]>b")]
    public async Task WrittenTextDropsInvalidXmlCharacters(string input, string expected)
    {
        await using var scope = fixture.Scope();
        var builder = fixture.Get<SkroutzFeedBuilder>(scope);
        var output = new StringBuilder();
        await using (var writer = XmlWriter.Create(output, new XmlWriterSettings { Async = true }))
            await builder.WriteProductAsync(writer, new SkroutzFeedProduct
            {
                UniqueId = "1", Name = input.Replace("#C", "\u0001").Replace("#L", "\uD800").Replace("#F", "\uFFFE")
            });
        Assert.Equal(expected, XElement.Parse(output.ToString()).Element("name").Value);
    }

    /// <summary>
    /// Spaces and dashes are stripped. Here 8, 13 and 14 digits pass, while 10 digits, 15 digits or
    /// any letter give an empty string.
    /// </summary>
    [Theory]
    [InlineData("520-1234 567890", "5201234567890")]
    [InlineData("12345678", "12345678")]
    [InlineData("12345678901234", "12345678901234")]
    [InlineData("1234567890", "")]
    [InlineData("123456789012345", "")]
    [InlineData("52012345678AB", "")]
    public void EanAcceptsOnlyEan8AndGtin12To14(string gtin, string expected) =>
        Assert.Equal(expected, SkroutzFeedBuilder.GetEan(gtin));

    /// <summary>
    /// The id is returned as decimal text, the SKU trimmed, and a null GTIN as an empty string.
    /// </summary>
    [Theory]
    [InlineData(ProductKey.Id, "7")]
    [InlineData(ProductKey.Sku, "S-1")]
    [InlineData(ProductKey.Gtin, "")]
    [InlineData(ProductKey.ManufacturerPartNumber, "M-1")]
    public void ProductKeyValueReadsTheConfiguredField(ProductKey key, string expected) =>
        Assert.Equal(expected, SkroutzFeedBuilder.GetProductKeyValue(key, new Product { Id = 7, Sku = " S-1 ", Gtin = null, ManufacturerPartNumber = "M-1" }));
}
