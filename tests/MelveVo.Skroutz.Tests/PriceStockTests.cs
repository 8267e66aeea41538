/*
 * Exercises the plugin's price and stock sync against the running host from SkroutzFixture and the
 * SkroutzApi.dll process it starts. PriceStockManager subclasses SkroutzManager so the tests can
 * call the protected send step and the private batch check directly, skipping SyncPriceStockAsync,
 * which returns a licence error. Each test creates its own account and inserts SkroutzProduct rows
 * through AddRowsAsync. It then runs a send or a check, or posts to an admin action. Finally it
 * re-reads the rows with ReloadAsync to assert batch ids, attempts, errors and last sent values.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Marketplace.Skroutz;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using MelveVo.Plugin.Marketplace.Skroutz.Logger;
using MelveVo.Plugin.Marketplace.Skroutz.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Skroutz.Tests;

/// <summary>
/// Exposes the protected SendChangedAsync; overrides nothing
/// </summary>
public class PriceStockManager(AddressSettings a1, CurrencySettings a2, CustomerSettings a3, ZENDATRALogger a4, IAddressService a5,
    ICountryService a6, ICurrencyService a7, ICustomerService a8, ICustomNumberFormatter a9, IDateTimeHelper a10, IEncryptionService a11,
    IEventPublisher a12, IGenericAttributeService a13, ILanguageService a14, ILogger a15, INopFileProvider a16, IOrderProcessingService a17,
    IOrderService a18, IPdfService a19, IProductAttributeFormatter a20, IProductAttributeService a21, IProductService a22,
    IRepository<Product> a23, IRepository<ProductAttributeCombination> a24, ISettingService a25, IShipmentService a26,
    IStateProvinceService a27, IStoreService a28, ITaxService a29, TaxSettings a30, SkroutzAccountService a31, SkroutzFeedBuilder a32,
    SkroutzHttpClient a33, SkroutzLogService a34, SkroutzOrderService a35, SkroutzProductService a36, SkroutzWebhookService a37, TestDataPlugin a38)
    : SkroutzManager(a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, a11, a12, a13, a14, a15, a16, a17, a18, a19, a20, a21, a22, a23, a24, a25, a26,
        a27, a28, a29, a30, a31, a32, a33, a34, a35, a36, a37, a38)
{
    /// <summary>
    /// Calls SendChangedAsync with the fixed arguments 50 and false; with null rows, as most tests
    /// pass, the method picks the rows itself, and the batching test shows that these are the
    /// included rows whose sent values differ.
    /// </summary>
    public Task SendChanged(SkroutzAccount account, IList<SkroutzProduct> rows, SkroutzRunResult result) =>
        SendChangedAsync(account, rows, 50, false, result);

    //CheckSentBatchesAsync is private and only SyncPriceStockAsync (behind the licence check) calls it
    public Task CheckSentBatches(SkroutzAccount account) => (Task)typeof(SkroutzManager)
        .GetMethod("CheckSentBatchesAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(this, [account]);
}

/// <summary>
/// Joining the "host" collection gives this class the one SkroutzFixture it shares with StartTests,
/// and xUnit runs the classes of a collection one after another, so they never use the shared host
/// at the same time.
/// </summary>
[Collection(SkroutzCollection.Name)]
public class PriceStockTests(SkroutzFixture fixture)
{
    /// <summary>
    /// Binding to port 0 makes the OS choose an unused loopback port; the listener is disposed on
    /// return, so the caller can bind that port.
    /// </summary>
    static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    async Task<List<SkroutzProduct>> AddRowsAsync(SkroutzAccount account, params int[] productIds)
    {
        await using var scope = fixture.Scope();
        // Product 3 gets SKU-2001 and any other id gets 1000 plus the id, so ids 1, 2 and 4 give
        // SKU-1001, SKU-1002 and SKU-1004; the batch and variation assertions depend on these
        // keys.
        var rows = productIds.Select(id => new SkroutzProduct
        {
            AccountId = account.Id,
            ProductId = id,
            UniqueId = $"SKU-{(id == 3 ? 2001 : 1000 + id)}",
            Status = SkroutzProductStatus.Included,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow
        }).ToList();
        // Rows are inserted one by one so each gets its Id, and the list keeps the order of
        // productIds, which the tests index into.
        foreach (var row in rows)
            await fixture.Get<SkroutzProductService>(scope).InsertAsync(row);
        return rows;
    }

    async Task<List<SkroutzProduct>> ReloadAsync(List<SkroutzProduct> rows)
    {
        await using var scope = fixture.Scope();
        var loaded = await fixture.Get<SkroutzProductService>(scope).GetByIdsAsync(rows.Select(row => row.Id).ToList());
        // The order GetByIdsAsync returns is not relied on: each original row is matched by Id, so
        // the result lines up with the input list, and Single throws if a row is missing.
        return rows.Select(row => loaded.Single(item => item.Id == row.Id)).ToList();
    }

    async Task<JsonNode> PostAsync(string action, string form)
    {
        var response = await fixture.Client.PostAsync("/Admin/SkroutzProduct/" + action, new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded"));
        // EnsureSuccessStatusCode throws on any non-2xx status, so the refusals checked below must
        // arrive as success false inside a successful JSON response.
        return JsonNode.Parse(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task PriceStockRunsReturnTheLicenceMessage()
    {
        // Even with the products API enabled, SyncPriceStockAsync returns exactly one error, and
        // it mentions the licence.
        var account = await fixture.CreateAccountAsync(account => account.UseProductsApi = true);
        var rows = await AddRowsAsync(account, 1);
        await using (var scope = fixture.Scope())
            Assert.Contains("licence", (await fixture.Get<SkroutzManager>(scope).SyncPriceStockAsync(account.Id, true)).Errors.Single());

        // Both admin actions, one taking selected row ids and one taking an account and product
        // id, must answer with success false and the licence message.
        foreach (var (action, form) in new[] { ("SendPriceStockSelected", $"selectedIds={rows[0].Id}"), ("SendPriceStockProduct", $"accountId={account.Id}&productId=1") })
        {
            var json = await PostAsync(action, form);
            Assert.False((bool)json["success"]);
            Assert.Contains("licence", (string)json["message"]);
        }
        // LastPrice is still null, so none of the three calls sent the row.
        Assert.Null((await ReloadAsync(rows))[0].LastPrice);
    }

    [Fact]
    public async Task SendChangedBatchesChangedIncludedRowsOnceAndAFinishedBatchClearsThem()
    {
        var account = await fixture.CreateAccountAsync(account => account.UseProductsApi = true);
        // Products 1, 3 and 2 become rows 0, 1 and 2; row 2 is then excluded, so only SKU-1001 and
        // SKU-2001 should go out.
        var rows = await AddRowsAsync(account, 1, 3, 2);
        await using var scope = fixture.Scope();
        rows[2].Status = SkroutzProductStatus.Excluded;
        await fixture.Get<SkroutzProductService>(scope).UpdateAsync(rows[2]);
        // ActivatorUtilities fills all 38 constructor parameters from the scope's services.
        var manager = ActivatorUtilities.CreateInstance<PriceStockManager>(scope.ServiceProvider);

        var result = new SkroutzRunResult();
        await manager.SendChanged(account, null, result);
        // Two processed, two succeeded, none failed: the excluded row is neither counted nor sent.
        Assert.Equal((2, 2, 0), (result.Processed, result.Succeeded, result.Failed));
        var sent = await ReloadAsync(rows);
        Assert.NotNull(sent[0].BatchId);
        // Both sent rows carry the same batch id, so the two rows went in one batch, while the
        // excluded row has none.
        Assert.Equal(sent[0].BatchId, sent[1].BatchId);
        Assert.Null(sent[2].BatchId);
        var combinations = await fixture.Get<IProductAttributeService>(scope).GetAllProductAttributeCombinationsAsync(3);
        // For product 3 the recorded quantity is the sum of the stock of its attribute
        // combinations.
        Assert.Equal(combinations.Sum(combination => combination.StockQuantity), sent[1].LastQuantity);

        //what the stand-in received: the two included products, SKU-2001 with a variation per size
        var batch = (await fixture.Get<SkroutzHttpClient>(scope).GetProductBatchStatusAsync(account, sent[0].BatchId)).Data;
        // Results come back as SKU-1001 then SKU-2001, so Results[1] below is product 3.
        Assert.Equal(["SKU-1001", "SKU-2001"], batch.Results.Select(item => item.ProductId));
        // Each combination of product 3 becomes a variation id of SKU-2001_ followed by the
        // combination Id; both sides are sorted so the order of variations does not matter.
        Assert.Equal(combinations.Select(combination => $"SKU-2001_{combination.Id}").Order(), batch.Results[1].Variations.Select(item => item.VariationId).Order());

        // After reading the batch, the check clears BatchId on both sent rows.
        await manager.CheckSentBatches(account);
        var done = await ReloadAsync(rows);
        Assert.All(done.Take(2), row => Assert.Null(row.BatchId));

        //only the row whose last sent quantity differs goes again
        done[1].LastQuantity++;
        // The bumped LastQuantity no longer matches the product's combination stock, so this row
        // counts as changed.
        await fixture.Get<SkroutzProductService>(scope).UpdateAsync(done[1]);
        var again = new SkroutzRunResult();
        await manager.SendChanged(account, null, again);
        // Only that row is processed; row 0 still matches what it last sent and gets no new batch.
        Assert.Equal(1, again.Processed);
        var resent = await ReloadAsync(rows);
        Assert.Null(resent[0].BatchId);
        // The resent row gets a new batch id, and its LastQuantity goes back to the computed sum,
        // undoing the bump.
        Assert.NotEqual(sent[1].BatchId, resent[1].BatchId);
        Assert.Equal(sent[1].LastQuantity, resent[1].LastQuantity);
    }

    /// <summary>
    /// The stand-in answers every batch the code can build with 200, so a one-request listener gives the 422 answers
    /// </summary>
    [Theory]
    [InlineData(422, "invalid_payload", 2, 0, 1)]
    [InlineData(422, "product_batch_empty", 0, 2, 0)]
    [InlineData(401, null, 2, 0, 0)]
    public async Task RefusedBatchFailsOrSkipsTheRows(int status, string code, int failed, int skipped, int attempts)
    {
        using var listener = new HttpListener();
        var url = $"http://127.0.0.1:{FreePort()}";
        listener.Prefixes.Add(url + "/");
        listener.Start();
        // The background task answers exactly one request with the given status and a body of the
        // form {"error":[{"code":...,"messages":["refused"]}]}; in the 401 row the null code
        // interpolates as an empty string.
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes($"{{\"error\":[{{\"code\":\"{code}\",\"messages\":[\"refused\"]}}]}}"));
            context.Response.Close();
        });
        var account = await fixture.CreateAccountAsync(account =>
        {
            account.UseProductsApi = true;
            // A null code selects the 401 case: the account keeps the fixture's API URL but sends
            // a wrong products token, so the listener never receives a request.
            if (code == null)
                account.ProductsApiToken = "wrong-token";
            else
                account.ApiBaseUrl = url;
        });
        var rows = await AddRowsAsync(account, 1, 2);
        await using var scope = fixture.Scope();

        var result = new SkroutzRunResult();
        await ActivatorUtilities.CreateInstance<PriceStockManager>(scope.ServiceProvider).SendChanged(account, null, result);
        // Invalid_payload fails both rows with one attempt each, product_batch_empty skips both
        // with no attempt, and 401 fails both without counting an attempt.
        Assert.Equal((failed, skipped, 0), (result.Failed, result.Skipped, result.Succeeded));
        foreach (var row in await ReloadAsync(rows))
        {
            Assert.Null(row.BatchId);
            Assert.Equal(attempts, row.Attempts);
            // NextAttemptOnUtc is nullable and a null compared with > gives false, so rows with no
            // retry scheduled pass in the zero-attempt cases.
            Assert.Equal(attempts > 0, row.NextAttemptOnUtc > DateTime.UtcNow);
            // Only invalid_payload rows keep an error, built as the code, a colon and the message.
            Assert.Equal(attempts > 0, row.LastError?.Contains("invalid_payload: refused") == true);
        }
        // The 401 case also adds a single run error naming the status.
        if (code == null)
            Assert.Contains("401", result.Errors.Single());
    }

    [Fact]
    public async Task CheckFailsTheRowsTheBatchReportsAndAbandonsOldUnfinishedBatches()
    {
        //an own stand-in that knows only SKU-1001 and finishes batches after 3 seconds
        var url = $"http://127.0.0.1:{FreePort()}";
        // The process gets --products SKU-1001 and --batch-delay 3, and its own URL keeps it apart
        // from the fixture's API process.
        using var api = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "SkroutzApi.dll"), "--urls", url,
            "--products", "SKU-1001", "--batch-delay", "3"]) { RedirectStandardOutput = true });
        // Reading stdout asynchronously keeps the redirected output drained.
        api.BeginOutputReadLine();
        try
        {
            using var probe = new HttpClient();
            // Polls up to 100 times, 100 ms apart; any completed GET counts as ready whatever its
            // status, while a connection error faults the task and the loop waits again.
            for (var attempt = 0; attempt < 100 && !await probe.GetAsync(url + "/products/batches/1").ContinueWith(task => task.IsCompletedSuccessfully); attempt++)
                await Task.Delay(100);

            var account = await fixture.CreateAccountAsync(account => { account.UseProductsApi = true; account.ApiBaseUrl = url; });
            // Products 3, 1 and 2 give SKU-2001, SKU-1001 and SKU-1002, and only SKU-1001 is known
            // to this process.
            var rows = await AddRowsAsync(account, 3, 1, 2);
            await using var scope = fixture.Scope();
            var manager = ActivatorUtilities.CreateInstance<PriceStockManager>(scope.ServiceProvider);
            // Only row 0 is sent first, so it alone sits in the batch that is backdated next.
            await manager.SendChanged(account, [rows[0]], new SkroutzRunResult());
            var old = (await ReloadAsync(rows))[0];
            // Setting BatchSentOnUtc one minute past SkroutzDefaults.BatchAbandonAfter makes that
            // batch old enough to abandon.
            old.BatchSentOnUtc = DateTime.UtcNow - SkroutzDefaults.BatchAbandonAfter - TimeSpan.FromMinutes(1);
            await fixture.Get<SkroutzProductService>(scope).UpdateAsync(old);
            // This second send puts rows 1 and 2 into a new batch.
            await manager.SendChanged(account, null, new SkroutzRunResult());

            // This check runs well within the 3 second delay: the old batch is abandoned with one
            // attempt and "did not complete", while the new batch is unfinished, so its rows keep
            // their batch id.
            await manager.CheckSentBatches(account);
            var checkedRows = await ReloadAsync(rows);
            Assert.Null(checkedRows[0].BatchId);
            Assert.Equal(1, checkedRows[0].Attempts);
            Assert.Contains("did not complete", checkedRows[0].LastError);
            Assert.All(checkedRows.Skip(1), row => Assert.NotNull(row.BatchId));
            //a row of the batch that its results leave out
            var omitted = (await AddRowsAsync(account, 4))[0];
            (omitted.BatchId, omitted.BatchSentOnUtc) = (checkedRows[1].BatchId, checkedRows[1].BatchSentOnUtc);
            await fixture.Get<SkroutzProductService>(scope).UpdateAsync(omitted);
            rows.Add(omitted);

            // 3.2 seconds is just past the 3 second batch delay, so the next check finds the batch
            // finished.
            await Task.Delay(TimeSpan.FromSeconds(3.2));
            await manager.CheckSentBatches(account);
            checkedRows = await ReloadAsync(rows);
            // SKU-1001 succeeds with no attempt, SKU-1002 fails with one, and the unreported row
            // fails with one.
            Assert.Equal((0, 1, 1), (checkedRows[1].Attempts, checkedRows[2].Attempts, checkedRows[3].Attempts));
            Assert.Contains("did not report", checkedRows[3].LastError);
            Assert.All(checkedRows.Skip(1), row => Assert.Null(row.BatchId));
            Assert.Null(checkedRows[1].LastError);
            // The error joins "Batch failed." with the message the process gave for that product.
            Assert.Equal("Batch failed. product not found", checkedRows[2].LastError);
            Assert.True(checkedRows[2].NextAttemptOnUtc > DateTime.UtcNow);
        }
        finally
        {
            // Kill(true) ends the process tree even when an assertion above has thrown.
            api.Kill(true);
        }
    }

    [Fact]
    public async Task RetryFailedBatchesRequeuesTheFailedIncludedRows()
    {
        var account = await fixture.CreateAccountAsync();
        var rows = await AddRowsAsync(account, 1, 2, 3);
        await using (var scope = fixture.Scope())
        {
            (rows[0].Attempts, rows[0].NextAttemptOnUtc, rows[0].LastPrice) = (3, DateTime.UtcNow.AddHours(1), 1m);
            (rows[1].Attempts, rows[1].Status) = (2, SkroutzProductStatus.Excluded);
            // UpdateAsync takes the whole list, storing the two changed rows and the untouched
            // third.
            await fixture.Get<SkroutzProductService>(scope).UpdateAsync(rows);
        }

        var json = await PostAsync("RetryFailedBatches", $"accountId={account.Id}");
        // Of the three rows, only row 0 is both included and carrying attempts, so the count is 1.
        Assert.Equal("1 product(s) queued again.", (string)json["message"]);
        var retried = await ReloadAsync(rows);
        // Requeuing resets Attempts to 0 and clears both NextAttemptOnUtc and LastPrice.
        Assert.Equal((0, false, false), (retried[0].Attempts, retried[0].NextAttemptOnUtc.HasValue, retried[0].LastPrice.HasValue));
        // The excluded row keeps its 2 attempts.
        Assert.Equal(2, retried[1].Attempts);
    }
}
