/*
 * Integration tests for the Skroutz marketplace account admin pages and the services behind them.
 * They run on a shared fixture that supplies an HTTP client, an API base URL and token, and
 * dependency-injection scopes. Most tests create an account through the fixture, post form-encoded
 * data to the admin controller actions, parse the JSON or HTML reply, and then open a fresh scope
 * to read the results back through services and repositories. The validator rules are checked
 * directly, without HTTP, by changing one field of a valid baseline model for each named case.
 */
using System.Net;
using System.Text.Json;
using MelveVo.Plugin.Marketplace.Skroutz;
using MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Validators;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using MelveVo.Plugin.Marketplace.Skroutz.Services;
using Nop.Data;
using Nop.Services.Localization;
using Nop.Services.Stores;

namespace MelveVo.Skroutz.Tests;

/// <summary>
/// Every test class in this xUnit collection shares one fixture instance, and the tests in the
/// collection do not run in parallel with each other.
/// </summary>
[Collection(SkroutzCollection.Name)]
public class AccountTests(SkroutzFixture fixture)
{
    /// <summary>
    /// Action names are appended straight after this prefix, so the trailing slash is required.
    /// </summary>
    const string Admin = "/Admin/SkroutzAccount/";

    //the fields _AccountFields.cshtml posts for a valid account
    Dictionary<string, string> Form(string name, int id = 0) => new()
    {
        ["Id"] = id.ToString(), ["Name"] = name, ["Active"] = "true", ["StoreId"] = "1", ["ApiBaseUrl"] = fixture.ApiUrl, ["ApiToken"] = SkroutzFixture.ApiToken,
        ["FeedModeId"] = ((int)FeedMode.Manual).ToString(), ["ProductKeyId"] = ((int)ProductKey.Sku).ToString(), ["SizeAttributeNames"] = "Size",
        ["AvailabilityInStockText"] = "In stock", ["MaxImages"] = "5", ["DefaultQuantity"] = "10", ["ImportOrders"] = "true", ["DefaultNumberOfParcels"] = "1",
        ["UnknownProductBehaviourId"] = ((int)UnknownProductBehaviour.SkipOrder).ToString(), ["SendTrackingDetails"] = "true",
        ["DefaultCourierCode"] = SkroutzDefaults.CourierCodes[0], ["save"] = "save"
    };

    /// <summary>
    /// A status other than 200 fails the test here instead of later in a JSON parse or a Contains
    /// check. Validation failures still come back as 200 with the re-rendered page, which the
    /// Create test depends on.
    /// </summary>
    async Task<string> PostAsync(string action, IDictionary<string, string> form)
    {
        using var response = await fixture.Client.PostAsync(Admin + action, new FormUrlEncodedContent(form));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Sends only the lower-case "id" field, for actions that take just an account id.
    /// </summary>
    Task<string> PostIdAsync(string action, int id) => PostAsync(action, new Dictionary<string, string> { ["id"] = id.ToString() });

    static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    /// <summary>
    /// Uses a new scope so the value comes from what the controller request saved. After Delete
    /// this returns null, as the delete test asserts.
    /// </summary>
    async Task<SkroutzAccount> ReloadAsync(int id)
    {
        await using var scope = fixture.Scope();
        return await fixture.Get<SkroutzAccountService>(scope).GetAccountByIdAsync(id);
    }

    [Fact]
    public async Task ListShowsStoreFeedModeProductCountsAndWaitingOrders()
    {
        var account = await fixture.CreateAccountAsync();
        await using (var scope = fixture.Scope())
        {
            // The counter gives ProductIds 1, 2 and 3 and UniqueIds x1 to x3. Two Included rows
            // and one Skipped row produce the expected "Included: 2 / Skipped: 1".
            var n = 0;
            foreach (var status in new[] { SkroutzProductStatus.Included, SkroutzProductStatus.Included, SkroutzProductStatus.Skipped })
                await fixture.Get<IRepository<SkroutzProduct>>(scope).InsertAsync(new SkroutzProduct { AccountId = account.Id, ProductId = ++n, Status = status, UniqueId = "x" + n });
            await fixture.Get<IRepository<SkroutzOrder>>(scope).InsertAsync(new SkroutzOrder
            { AccountId = account.Id, Code = "LIST-" + account.Id, State = SkroutzDefaults.OrderStates.Open, ImportStatus = SkroutzOrderImportStatus.WaitingForAcceptance });
        }

        // A page length of 1000 keeps this account on the first page even when other tests have
        // left accounts behind. Single then picks the row by id.
        var json = Json(await PostAsync("AccountList", new Dictionary<string, string> { ["Draw"] = "1", ["Start"] = "0", ["Length"] = "1000" }));
        var row = json.GetProperty("data").EnumerateArray().Single(item => item.GetProperty("id").GetInt32() == account.Id);

        await using var storeScope = fixture.Scope();
        string Text(string property) => row.GetProperty(property).ToString();
        // Comparing tuples checks all four columns in one assertion. The one order in
        // WaitingForAcceptance should show as "1".
        Assert.Equal(((await fixture.Get<IStoreService>(storeScope).GetStoreByIdAsync(1)).Name, "Manual", "Included: 2 / Skipped: 1", "1"),
            (Text("storeName"), Text("feedMode"), Text("productCounts"), Text("waitingOrders")));
    }

    [Fact]
    public async Task CreateStoresTheAccountWithTokensOrShowsTheValidationMessages()
    {
        // A random 8-character suffix makes Single-by-name match only the account created in this
        // run.
        var name = "Created " + Guid.NewGuid().ToString("N")[..8];
        await PostAsync("Create", Form(name));
        await using (var scope = fixture.Scope())
        {
            var account = (await fixture.Get<SkroutzAccountService>(scope).GetAllAccountsAsync()).Single(item => item.Name == name);
            Assert.Equal((fixture.ApiUrl, SkroutzFixture.ApiToken), (account.ApiBaseUrl, account.ApiToken));
            // Create must fill both tokens with 32 lower-case hex characters, even though the form
            // posts neither.
            Assert.All([account.FeedToken, account.WebhookToken], token => Assert.Matches("^[0-9a-f]{32}$", token));
        }

        // An empty name, store 0 and a malformed email should each produce a message. The page
        // lists each one as an li element holding the HTML-encoded localized text, so the test
        // reads the text from the localization service instead of hard-coding it.
        var form = Form("");
        form["StoreId"] = "0";
        form["VirtualCustomerEmail"] = "not-an-email";
        var html = await PostAsync("Create", form);
        await using var messageScope = fixture.Scope();
        var localization = fixture.Get<ILocalizationService>(messageScope);
        foreach (var key in new[] { "Admin.Common.Name", "Admin.Promotions.Campaigns.Fields.Store.Required",
                     "Admin.Marketplace.Skroutz.Fields.VirtualCustomerEmail.Validation", "Plugins.MelveVo.Skroutz.Accounts.StoreMissing" })
            Assert.Contains("<li>" + WebUtility.HtmlEncode(await localization.GetResourceAsync(key)) + "</li>", html);
    }

    [Theory]
    [InlineData("wrong-token", "", "notification-Error\">The connection test failed: Skroutz API error 401 &#x2013; unauthorized: Invalid access token")]
    [InlineData("", "wrong-products-token", "notification-Warning\">Products API check failed: ")]
    public async Task EditWithTestReportsTheConnectionResult(string apiToken, string productsToken, string expected)
    {
        // With no products token stored, the second case's token is the only one the products
        // check can use. In the first case the wrong main token gives a 401 error. In the second
        // case the main token is left empty, so the stored token is kept and the connection
        // succeeds.
        var account = await fixture.CreateAccountAsync(a => a.ProductsApiToken = null);
        var form = Form(account.Name, account.Id);
        //an empty token keeps the stored one, as the edit page says
        (form["ApiToken"], form["ProductsApiToken"], form["HasApiToken"]) = (apiToken, productsToken, "true");
        // Swapping "save" for "save-test" makes the Edit action save and then run the connection
        // test.
        form.Remove("save");
        form["save-test"] = "save-test";

        var html = await PostAsync("Edit", form);

        Assert.Contains(expected, html);
        // The re-rendered form must still mark a stored token as present, so the next save does
        // not demand the token again.
        Assert.Contains("name=\"HasApiToken\" value=\"True\"", html);
        // The success notice about the demo order appears only when the valid stored main token
        // was kept.
        if (apiToken == "")
            Assert.Contains($"notification-Success\">The connection works. Demo order {SkroutzDefaults.DemoOpenCode} returned.", html);
    }

    [Fact]
    public async Task TestConnectionWithoutTokenAsksForIt()
    {
        await using var scope = fixture.Scope();
        // The account has a URL but no token. Only the error element of the result is checked.
        var (_, error, _) = await fixture.Get<SkroutzManager>(scope).TestConnectionAsync(new SkroutzAccount { ApiBaseUrl = fixture.ApiUrl });
        Assert.Contains("token are required", error);
    }

    [Fact]
    public async Task RegenerateFeedTokenRetiresTheOldFeedUrl()
    {
        var account = await fixture.CreateAccountAsync();
        await PostIdAsync("RegenerateFeedToken", account.Id);

        var token = (await ReloadAsync(account.Id)).FeedToken;
        Assert.Matches("^[0-9a-f]{32}$", token);
        Assert.NotEqual(account.FeedToken, token);
        // The old URL is built from the token read before regeneration, so a 404 shows the feed is
        // no longer served under it.
        using var response = await fixture.Client.GetAsync($"/MelveVo_Skroutz_feed_{account.FeedToken}.xml");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task SendTestWebhookStoresTheDemoEventWithoutImportingIt()
    {
        // This account carries the fixture's shared webhook token. The finally block deletes the
        // account even if an assertion fails, so it is not left in the database.
        var account = await fixture.CreateAccountAsync(a => a.WebhookToken = SkroutzFixture.WebhookToken);
        try
        {
            var json = Json(await PostIdAsync("SendTestWebhook", account.Id));
            Assert.True(json.GetProperty("success").GetBoolean(), json.GetProperty("message").GetString());

            await using var scope = fixture.Scope();
            IList<SkroutzWebhookEvent> events = [];
            // The event may be stored only after the action returns. The loop polls up to 50
            // times, 100 ms apart (about 5 seconds), and stops at the first non-empty result.
            for (var attempt = 0; attempt < 50 && events.Count == 0; attempt++, await Task.Delay(100))
                events = await fixture.Get<SkroutzWebhookService>(scope).SearchAsync(account.Id, code: SkroutzDefaults.DemoOpenCode);

            // The demo event must be recorded and marked Processed, yet no order may exist for the
            // account.
            Assert.Equal(SkroutzWebhookEventStatus.Processed, Assert.Single(events).Status);
            Assert.False(fixture.Get<IRepository<SkroutzOrder>>(scope).Table.Any(order => order.AccountId == account.Id));
        }
        finally
        {
            await using var scope = fixture.Scope();
            await fixture.Get<SkroutzAccountService>(scope).DeleteAccountAsync(await fixture.Get<SkroutzAccountService>(scope).GetAccountByIdAsync(account.Id));
        }
    }

    [Fact]
    public async Task GenerateFeedAnswersTheLicenceMessage()
    {
        // With no licence in the test environment, GenerateFeed answers success false and the
        // licence message.
        var account = await fixture.CreateAccountAsync();
        var json = Json(await PostIdAsync("GenerateFeed", account.Id));

        Assert.False(json.GetProperty("success").GetBoolean());
        Assert.Contains("No valid licence", json.GetProperty("message").GetString());
    }

    [Fact]
    public async Task DeleteRemovesTheAccountAndEverythingOfIt()
    {
        var account = await fixture.CreateAccountAsync();
        string[] files;
        int orderId;
        await using (var scope = fixture.Scope())
        {
            // Seeds one row of each dependent entity, plus both feed file variants on disk. Delete
            // must then remove all of them.
            await fixture.Get<IRepository<SkroutzProduct>>(scope).InsertAsync(new SkroutzProduct { AccountId = account.Id, ProductId = 1, UniqueId = "x" });
            var order = new SkroutzOrder { AccountId = account.Id, Code = "DEL-" + account.Id, State = "open" };
            await fixture.Get<IRepository<SkroutzOrder>>(scope).InsertAsync(order);
            orderId = order.Id;
            await fixture.Get<IRepository<SkroutzOrderItem>>(scope).InsertAsync(new SkroutzOrderItem { SkroutzOrderId = order.Id, LineItemId = "l1" });
            await fixture.Get<SkroutzWebhookService>(scope).InsertAsync(new SkroutzWebhookEvent { AccountId = account.Id, Code = order.Code, EventType = "new_order" });
            var manager = fixture.Get<SkroutzManager>(scope);
            files = [manager.GetFeedFilePath(account.Id, false), manager.GetFeedFilePath(account.Id, true)];
            foreach (var file in files)
            {
                // Creates the feed directory first, because the write fails if it does not exist.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                await File.WriteAllTextAsync(file, "feed");
            }
        }

        await PostIdAsync("Delete", account.Id);

        await using var check = fixture.Scope();
        // Local generic helper that queries any entity table through the check scope.
        bool Any<T>(System.Linq.Expressions.Expression<Func<T, bool>> match) where T : Nop.Core.BaseEntity => fixture.Get<IRepository<T>>(check).Table.Any(match);
        Assert.Null(await ReloadAsync(account.Id));
        Assert.False(Any<SkroutzProduct>(row => row.AccountId == account.Id) || Any<SkroutzOrder>(row => row.AccountId == account.Id)
            || Any<SkroutzOrderItem>(row => row.SkroutzOrderId == orderId) || Any<SkroutzWebhookEvent>(row => row.AccountId == account.Id));
        Assert.All(files, file => Assert.False(File.Exists(file)));
    }

    /// <summary>
    /// Each case changes the valid baseline model to break exactly one rule. Its key is the suffix
    /// of the localization resource the validator should return. Keys starting with "valid" expect
    /// no errors, and the second valid case shows that an unknown courier is accepted when tracking
    /// is off.
    /// </summary>
    static readonly Dictionary<string, Action<AccountModel>> Cases = new()
    {
        ["valid"] = _ => { },
        ["valid: unknown courier, no tracking"] = model => (model.DefaultCourierCode, model.SendTrackingDetails) = ("nope", false),
        ["ApiBaseUrl.Validation"] = model => model.ApiBaseUrl = "http://api.example",
        ["ApiToken.Required"] = model => model.HasApiToken = false,
        ["DefaultCourierCode.Validation"] = model => model.DefaultCourierCode = "nope",
        ["CourierMapping.Validation"] = model => model.CourierMapping = "Post=nope",
        ["ProductsApiToken.Required"] = model => (model.UseProductsApi, model.HasProductsApiToken, model.ClearProductsApiToken) = (true, true, true),
        ["AvailabilityOutOfStockText.Required"] = model => (model.IncludeOutOfStock, model.AvailabilityOutOfStockText) = (true, ""),
    };

    [Theory]
    [InlineData("valid"), InlineData("valid: unknown courier, no tracking"), InlineData("ApiBaseUrl.Validation"), InlineData("ApiToken.Required")]
    [InlineData("DefaultCourierCode.Validation"), InlineData("CourierMapping.Validation"), InlineData("ProductsApiToken.Required"), InlineData("AvailabilityOutOfStockText.Required")]
    public async Task AccountValidatorRules(string rule)
    {
        await using var scope = fixture.Scope();
        var localization = fixture.Get<ILocalizationService>(scope);
        // Baseline that passes every rule. The courier mapping maps Post to a known courier code.
        var model = new AccountModel
        {
            Name = "A", StoreId = 1, ApiBaseUrl = "https://api.example", HasApiToken = true, AvailabilityInStockText = "In stock",
            MaxImages = 1, DefaultNumberOfParcels = 1, SendTrackingDetails = true, DefaultCourierCode = SkroutzDefaults.CourierCodes[0],
            CourierMapping = "Post = " + SkroutzDefaults.CourierCodes[0]
        };
        Cases[rule](model);

        var errors = (await new AccountValidator(localization).ValidateAsync(model)).Errors.Select(error => error.ErrorMessage);

        // Expects either no errors or exactly one message, the localized text for the broken rule.
        Assert.Equal(rule.StartsWith("valid") ? [] : [await localization.GetResourceAsync("Plugins.Marketplace.Skroutz.Admin.Fields." + rule)], errors);
    }
}
