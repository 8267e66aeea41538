// Example host: does nopCommerce's part of loading the Skroutz plugin (see HostSetup).
var builder = WebApplication.CreateBuilder(args);
Host.HostSetup.ConfigureServices(builder);

var app = builder.Build();
await Host.HostSetup.ConfigureAsync(app);

app.Run();
