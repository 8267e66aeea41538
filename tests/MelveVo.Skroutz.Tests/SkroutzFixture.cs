/*
 * Starts the environment that every test in the "host" collection shares. One part is the
 * SkroutzApi.dll process on HTTPS, fed orders.json and told to post webhooks to the host. The
 * other is the host itself in this process, with its scheduled task runner removed.
 * InitializeAsync must finish before tests use App, Client or Scope, and DisposeAsync kills the
 * process tree and disposes the host. CreateAccountAsync stores an account wired to that process
 * with fixed tokens, which tests can change through a callback before it is saved.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using MelveVo.Plugin.Marketplace.Skroutz.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace MelveVo.Skroutz.Tests;

/// <summary>
/// The host example (in this process, on a free port) with the plugin installed, and the Skroutz API stand-in
/// (its own process, HTTPS on a free port) loaded with orders.json and posting webhooks to the host.
/// </summary>
public class SkroutzFixture : IAsyncLifetime
{
    /// <summary>
    /// The webhook path the API process posts to ends with this token.
    /// </summary>
    public const string WebhookToken = "0123456789abcdef0123456789abcdef";
    public const string ApiToken = "test-token";
    public const string ProductsToken = "test-products-token";

    protected Process _api;
    public WebApplication App { get; protected set; }
    public string HostUrl { get; protected set; }
    public string ApiUrl { get; protected set; }
    public HttpClient Client { get; protected set; }

    static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async Task InitializeAsync()
    {
        // Each run gets a new temporary folder as the host's content root.
        var root = Directory.CreateTempSubdirectory("skroutz-tests").FullName;
        HostUrl = $"http://127.0.0.1:{FreePort()}";
        // The two ports are picked separately; the host listens on plain HTTP and the API process
        // on HTTPS.
        ApiUrl = $"https://127.0.0.1:{FreePort()}";

        _api = Process.Start(new ProcessStartInfo("dotnet",
            [Path.Combine(AppContext.BaseDirectory, "SkroutzApi.dll"), "--urls", ApiUrl, "--orders", Path.Combine(AppContext.BaseDirectory, "orders.json"),
                "--webhook", $"{HostUrl}/MelveVo_Skroutz_webhook_{WebhookToken}"])
        { RedirectStandardOutput = true, RedirectStandardError = true });
        // The empty handler together with BeginOutputReadLine keeps reading the process's
        // redirected stdout.
        _api.OutputDataReceived += (_, _) => { };
        _api.BeginOutputReadLine();

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = ["--urls", HostUrl],
            ContentRootPath = root,
            ApplicationName = typeof(Host.HostSetup).Assembly.GetName().Name
        });
        Host.HostSetup.ConfigureServices(builder);
        //the tests start each run themselves
        builder.Services.Remove(builder.Services.Single(service => service.ImplementationType == typeof(Host.ScheduleTaskRunner)));
        App = builder.Build();
        await Host.HostSetup.ConfigureAsync(App);
        await App.StartAsync();

        // The shared client keeps cookies and follows redirects, so admin posts from every test
        // run in one cookie session.
        Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(HostUrl) };
        // Waits up to 100 tries, 100 ms apart, for the API process; any response ends the wait,
        // only HttpRequestException retries, and after the last try setup goes on without an
        // error.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                using var probe = new HttpClient();
                await probe.GetAsync(ApiUrl + "/orders/DSTEST_OP");
                break;
            }
            catch (HttpRequestException)
            {
                await Task.Delay(100);
            }
        }
    }

    public async Task DisposeAsync()
    {
        // The null checks cover a setup that failed part-way; Kill(true) also ends child
        // processes.
        _api?.Kill(true);
        if (App != null)
            await App.DisposeAsync();
    }

    /// <summary>
    /// Each call gives a new scope that the caller must dispose, and services resolved from it live
    /// only as long as the scope.
    /// </summary>
    public AsyncServiceScope Scope() => App.Services.CreateAsyncScope();

    public T Get<T>(AsyncServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Stores an active account of the host's store pointed at the API stand-in
    /// </summary>
    public async Task<SkroutzAccount> CreateAccountAsync(Action<SkroutzAccount> configure = null)
    {
        await using var scope = Scope();
        var account = new SkroutzAccount
        {
            Name = "Account " + Guid.NewGuid().ToString("N")[..6],
            Active = true,
            StoreId = 1,
            ApiBaseUrl = ApiUrl,
            ApiToken = ApiToken,
            ProductsApiToken = ProductsToken,
            FeedMode = FeedMode.Manual,
            ProductKey = ProductKey.Sku,
            SizeAttributeNames = "Size",
            AvailabilityInStockText = "In stock",
            AvailabilityOutOfStockText = "Out of stock",
            MaxImages = 5,
            DefaultQuantity = 10,
            ImportOrders = true,
            AutoAcceptOrders = true,
            DefaultNumberOfParcels = 1,
            UnknownProductBehaviour = UnknownProductBehaviour.SkipOrder,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow
        };
        // The callback runs before the insert, so its changes are what gets stored.
        configure?.Invoke(account);
        await Get<SkroutzAccountService>(scope).InsertAccountAsync(account);
        return account;
    }
}

[CollectionDefinition(Name)]
public class SkroutzCollection : ICollectionFixture<SkroutzFixture>
{
    /// <summary>
    /// xUnit uses this name to group test classes onto the one SkroutzFixture instance.
    /// </summary>
    public const string Name = "host";
}
