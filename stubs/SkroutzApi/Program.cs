// Stand-in for the Skroutz marketplace API (Skroutz DX API), written from the plugin's calls in src/Services/SkroutzHttpClient.cs and the DTOs in src/Api; not the real service.
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

// Serves an in-memory imitation of the Skroutz orders and products API over HTTP. It is configured
// from configuration keys: the tokens, the webhook URL, the known product ids, the batch delay and
// an orders file. Orders are JSON objects kept in one Store instance, and every handler that
// touches orders or batches reads and changes them under lock (store). Accepting or rejecting an
// order, and the demo calls, post a webhook only after that lock is released. Product batches are
// checked when they are posted, and their results are shown only once BatchDelay has passed. The
// error responses built here all use the {"error":[{"code","messages"}]} shape from Api.Errors.
var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;
var app = builder.Build();
var log = app.Logger;

string Opt(params string[] keys) => keys.Select(key => cfg[key]).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();

var store = new Store
{
    Token = Opt("Token") ?? "test-token",
    ProductsToken = Opt("ProductsToken", "products-token") ?? "test-products-token",
    Webhook = Opt("Webhook"),
    KnownProducts = Opt("Products")?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.Ordinal),
    BatchDelay = TimeSpan.FromSeconds(double.TryParse(Opt("BatchDelaySeconds", "batch-delay"), NumberStyles.Float, CultureInfo.InvariantCulture, out var delay) ? delay : 0)
};

// The built-in demo order, then the orders file (later entries with the same code replace earlier ones).
store.Add(Store.DemoOrder());
if (Opt("Orders") is { } ordersFile)
{
    // `dotnet run` starts the app in the project folder, so a relative path is tried against the caller's folder ($PWD) first.
    var folders = new[] { Environment.GetEnvironmentVariable("PWD"), Environment.CurrentDirectory, app.Environment.ContentRootPath }.Where(folder => !string.IsNullOrEmpty(folder)).Distinct().ToList();
    var path = folders.Select(folder => Path.GetFullPath(ordersFile, folder)).FirstOrDefault(File.Exists)
        ?? throw new FileNotFoundException($"Orders file not found (looked in {string.Join(", ", folders)})", ordersFile);
    var parsed = JsonNode.Parse(File.ReadAllText(path), null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
    if (parsed is not JsonArray list)
        throw new InvalidDataException($"{path}: expected a JSON array of orders");
    foreach (var item in list.OfType<JsonObject>())
        store.Add((JsonObject)item.DeepClone());
    log.LogInformation("Loaded {Count} orders from {Path}", list.Count, path);
}
log.LogInformation("Orders: {Codes}; token {Token}, products token {ProductsToken}, webhook {Webhook}",
    string.Join(", ", store.Orders.Keys), store.Token, store.ProductsToken, store.Webhook ?? "(none)");

// Served both at the root and below the public base path, so the account's ApiBaseUrl may be
// http://127.0.0.1:5081 or http://127.0.0.1:5081/dx/api/v3 (the client appends "/orders/..." to it).
app.UsePathBase(Opt("BasePath") ?? "/dx/api/v3");
app.UseRouting();
var requestId = 0;
app.Use(async (context, next) =>
{
    // The request id is a per-process counter with a "stub-" prefix, so it starts again at 1 on
    // every restart.
    context.Response.Headers["x-ecshop-request-id"] = "stub-" + Interlocked.Increment(ref requestId).ToString(CultureInfo.InvariantCulture);
    await next();
});

var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

// Posts a WebhookPayload (event_type, event_time, order, changes) in the background; failures are only logged.
void PostWebhook(string eventType, JsonObject order, JsonObject changes, string target = null)
{
    target ??= store.Webhook ?? store.DemoWebhook;
    var code = order["code"]?.ToString();
    if (string.IsNullOrEmpty(target))
    {
        log.LogInformation("Webhook {Event} for {Code} not sent: no webhook URL (--webhook)", eventType, code);
        return;
    }
    var payload = new JsonObject
    {
        ["event_type"] = eventType,
        ["event_time"] = Store.Now(),
        ["order"] = order.DeepClone()
    };
    if (changes != null)
        payload["changes"] = changes;
    var json = payload.ToJsonString(Api.Json);
    _ = Task.Run(async () =>
    {
        try
        {
            using var response = await http.PostAsync(target, new StringContent(json, Encoding.UTF8, "application/json"));
            log.LogInformation("Webhook {Event} for {Code} posted to {Target}: {Status}", eventType, code, target, (int)response.StatusCode);
        }
        catch (Exception ex)
        {
            log.LogWarning("Webhook {Event} for {Code} to {Target} failed: {Error}", eventType, code, target, ex.Message);
        }
    });
}

// Bearer check: the orders paths take the REST token, the products paths the Products API token.
static RouteGroupBuilder Secured(RouteGroupBuilder group, Func<string> token) => group.AddEndpointFilter(async (context, next) =>
{
    var header = context.HttpContext.Request.Headers.Authorization.ToString();
    if (string.IsNullOrWhiteSpace(header))
        return Api.Error(401, "unauthorized", "Missing access token");
    if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || header[7..].Trim() != token())
        return Api.Error(401, "unauthorized", "Invalid access token");
    return await next(context);
});

var orders = Secured(app.MapGroup("/orders"), () => store.Token);
var products = Secured(app.MapGroup("/products"), () => store.ProductsToken);

orders.MapGet("/{code}", (string code) =>
{
    lock (store)
        return store.Find(code) is { } order ? Api.Ok(new JsonObject { ["order"] = order.DeepClone() }) : Api.NotFound(code);
});

orders.MapPost("/{code}/accept", async (string code, HttpRequest request) =>
{
    var (body, bodyError) = await Api.ReadObjectAsync(request);
    if (bodyError != null)
        return bodyError;
    JsonObject snapshot, changes;
    string summary;
    lock (store)
    {
        if (store.Find(code) is not { } order)
            return Api.NotFound(code);
        if (Api.Str(order["state"]) != "open")
            return Api.Error(422, "order_not_open", $"Order {code} is {Api.Str(order["state"])}; only open orders can be accepted");

        var options = order["accept_options"] as JsonObject;
        var errors = new List<(string, string)>();
        var locationId = body["pickup_location"] is JsonValue lv && lv.GetValueKind() is JsonValueKind.String or JsonValueKind.Number ? lv.ToString() : null;
        var location = Api.Items(options?["pickup_location"]).FirstOrDefault(item => Api.Str(item["id"]) == locationId);
        if (location == null)
            errors.Add(("invalid_pickup_location", $"pickup_location '{locationId}' is not one of: {string.Join(", ", Api.Items(options?["pickup_location"]).Select(item => Api.Str(item["id"])))}"));
        var windowId = Api.Int(body["pickup_window"]);
        var window = Api.Items(options?["pickup_window"]).FirstOrDefault(item => windowId != null && Api.Int(item["id"]) == windowId);
        if (window == null)
            errors.Add(("invalid_pickup_window", $"pickup_window '{body["pickup_window"]?.ToJsonString() ?? "null"}' is not one of: {string.Join(", ", Api.Items(options?["pickup_window"]).Select(item => Api.Str(item["id"])))}"));
        var allowedParcels = (options?["number_of_parcels"] as JsonArray)?.Select(Api.Int).Where(n => n != null).ToList() ?? [];
        var parcels = Api.Int(body["number_of_parcels"]);
        if (allowedParcels.Any() ? parcels == null || !allowedParcels.Contains(parcels) : parcels is < 1)
            errors.Add(("invalid_number_of_parcels", $"number_of_parcels '{body["number_of_parcels"]?.ToJsonString() ?? "null"}' is not one of: {string.Join(", ", allowedParcels)}"));
        if (errors.Any())
            return Api.Errors(422, errors);

        order["state"] = "accepted";
        order["pickup_address"] = Api.Str(location["label"]);
        order["pickup_window"] = new JsonObject { ["from"] = window["from"]?.DeepClone(), ["to"] = window["to"]?.DeepClone() };
        if (parcels != null)
            order["number_of_parcels"] = parcels;
        order.Remove("accept_options");
        order.Remove("reject_options");
        summary = $"Order {code} accepted ({Api.Str(location["label"])}, {Api.Str(window["label"])}{(parcels != null ? $", {parcels} parcels" : "")})";
        snapshot = (JsonObject)order.DeepClone();
        changes = Api.StateChange("open", "accepted");
    }
    PostWebhook("order_updated", snapshot, changes);
    return Api.Success(summary);
});

orders.MapPost("/{code}/reject", async (string code, HttpRequest request) =>
{
    var (body, bodyError) = await Api.ReadObjectAsync(request);
    if (bodyError != null)
        return bodyError;
    JsonObject snapshot;
    string summary;
    lock (store)
    {
        if (store.Find(code) is not { } order)
            return Api.NotFound(code);
        if (Api.Str(order["state"]) != "open")
            return Api.Error(422, "order_not_open", $"Order {code} is {Api.Str(order["state"])}; only open orders can be rejected");

        var other = Api.Str(body["rejection_reason_other"])?.Trim();
        var rejections = Api.Items(body["line_items"]).ToList();
        if (string.IsNullOrEmpty(other) && !rejections.Any())
            return Api.Error(422, "rejection_reason_missing", "Send line_items with a reason_id each, or rejection_reason_other");

        var reasons = Api.Items((order["reject_options"] as JsonObject)?["line_item_rejection_reasons"]).ToList();
        if (!reasons.Any())
            reasons = Api.Items(Store.RejectOptions()["line_item_rejection_reasons"]).ToList();
        var lines = Api.Items(order["line_items"]).ToList();
        var errors = new List<(string, string)>();
        var accepted = new List<(JsonObject Line, JsonObject Reason, int? Available)>();
        foreach (var rejection in rejections)
        {
            var lineId = Api.Str(rejection["id"]);
            var line = lines.FirstOrDefault(item => Api.Str(item["id"]) == lineId);
            var reasonId = Api.Int(rejection["reason_id"]);
            var reason = reasons.FirstOrDefault(item => reasonId != null && Api.Int(item["id"]) == reasonId);
            var available = Api.Int(rejection["available_quantity"]);
            if (line == null)
                errors.Add(("line_item_not_found", $"Line item '{lineId}' is not part of order {code}"));
            else if (accepted.Any(item => item.Line == line))
                errors.Add(("duplicate_line_item", $"Line item '{lineId}' is rejected twice"));
            else if (reason == null)
                errors.Add(("invalid_rejection_reason", $"reason_id '{rejection["reason_id"]?.ToJsonString() ?? "null"}' for line item '{lineId}' is not one of: {string.Join(", ", reasons.Select(item => Api.Str(item["id"])))}"));
            else if (reason["requires_available_quantity"]?.GetValueKind() == JsonValueKind.True
                     && (available == null || available < 0 || available >= (Api.Int(line["quantity"]) ?? 0)))
                errors.Add(("invalid_available_quantity", $"Line item '{lineId}': reason {reasonId} needs available_quantity between 0 and {(Api.Int(line["quantity"]) ?? 0) - 1}"));
            else
                accepted.Add((line, reason, available));
        }
        if (errors.Any())
            return Api.Errors(422, errors);

        foreach (var (line, reason, available) in accepted)
            line["rejection_reason"] = Api.Str(reason["label"]) + (available != null ? $" (available: {available})" : "");
        order["state"] = "rejected";
        order["rejection_info"] = new JsonObject
        {
            ["reason"] = !string.IsNullOrEmpty(other) ? other : string.Join("; ", accepted.Select(item => $"{Api.Str(item.Line["shop_uid"])}: {Api.Str(item.Reason["label"])}")),
            ["actor"] = "shop"
        };
        order.Remove("accept_options");
        order.Remove("reject_options");
        summary = $"Order {code} rejected ({Api.Str(order["rejection_info"]["reason"])})";
        snapshot = (JsonObject)order.DeepClone();
    }
    PostWebhook("order_updated", snapshot, Api.StateChange("open", "rejected"));
    return Api.Success(summary);
});

orders.MapPost("/{code}/ready", (string code) =>
{
    lock (store)
    {
        if (store.Find(code) is not { } order)
            return Api.NotFound(code);
        if (Api.Str(order["state"]) != "accepted")
            return Api.Error(422, "order_not_accepted", $"Order {code} is {Api.Str(order["state"])}; only accepted orders can be set as ready");
        if (order["is_ready_for_dispatch"]?.GetValueKind() == JsonValueKind.True)
            return Api.Error(422, "order_already_ready", $"Order {code} is already ready for dispatch");
        order["is_ready_for_dispatch"] = true;
        return Api.Success($"Order {code} set as ready for dispatch");
    }
});

orders.MapPost("/{code}/tracking_details", async (string code, HttpRequest request) =>
{
    var (body, bodyError) = await Api.ReadObjectAsync(request);
    if (bodyError != null)
        return bodyError;
    lock (store)
    {
        if (store.Find(code) is not { } order)
            return Api.NotFound(code);
        var state = Api.Str(order["state"]);
        if (state is not ("accepted" or "dispatched"))
            return Api.Error(422, "invalid_order_state", $"Order {code} is {state}; tracking details need an accepted or dispatched order");
        var details = Api.Items(body["tracking_details"]).ToList();
        if (!details.Any())
            return Api.Error(422, "tracking_details_missing", "tracking_details must hold at least one {courier, tracking_code}");
        var errors = details.Select((detail, index) => (detail, index))
            .Where(item => string.IsNullOrWhiteSpace(Api.Str(item.detail["courier"])) || string.IsNullOrWhiteSpace(Api.Str(item.detail["tracking_code"])))
            .Select(item => ("invalid_tracking_detail", $"tracking_details[{item.index}] needs a courier and a tracking_code")).ToList();
        if (errors.Any())
            return Api.Errors(422, errors);
        var codes = order["courier_tracking_codes"] as JsonArray ?? (JsonArray)(order["courier_tracking_codes"] = new JsonArray());
        var added = new List<string>();
        foreach (var detail in details)
        {
            var trackingCode = Api.Str(detail["tracking_code"]).Trim();
            if (codes.All(item => Api.Str(item) != trackingCode))
            {
                codes.Add(trackingCode);
                added.Add($"{Api.Str(detail["courier"]).Trim()} {trackingCode}");
            }
        }
        return Api.Success(added.Any() ? $"Order {code}: tracking details stored ({string.Join(", ", added)})" : $"Order {code}: tracking details already known");
    }
});

orders.MapPost("/{code}/documents", async (string code, HttpRequest request) =>
{
    if (!request.HasFormContentType)
        return Api.Error(422, "file_missing", "Send the invoice as multipart/form-data in the field 'file'");
    var form = await request.ReadFormAsync();
    var file = form.Files.GetFile("file");
    if (file == null || file.Length == 0)
        return Api.Error(422, "file_missing", "The multipart field 'file' is missing or empty");
    if (file.Length > 7 * 1024 * 1024)
        return Api.Error(422, "file_too_large", $"{file.FileName} is {file.Length} bytes; the limit is 7 MB");
    var head = new byte[5];
    await using (var stream = file.OpenReadStream())
        await stream.ReadAtLeastAsync(head, head.Length, throwOnEndOfStream: false);
    if (Encoding.ASCII.GetString(head) != "%PDF-" || !file.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        return Api.Error(422, "invalid_file_type", $"{file.FileName} ({file.ContentType}) is not a PDF document");
    lock (store)
    {
        if (store.Find(code) is not { } order)
            return Api.NotFound(code);
        var state = Api.Str(order["state"]);
        if (state is "open" or "rejected" or "cancelled" or "expired")
            return Api.Error(422, "invalid_order_state", $"Order {code} is {state}; an invoice can only be uploaded for an accepted order");
        order["uploaded_invoice_file"] = file.FileName;
        store.Invoices[code] = (file.FileName, file.Length);
        return Api.Success($"Invoice {file.FileName} stored for order {code} ({file.Length} bytes)");
    }
});

orders.MapPost("/{code}/demos/{kind}", async (string code, string kind, HttpRequest request) =>
{
    // The target may come from --webhook, or be named by the call (?webhook_url= or {"webhook_url": ...}); a named one is remembered.
    var named = request.Query["webhook_url"].ToString();
    if (string.IsNullOrEmpty(named) && request.ContentLength > 0)
    {
        var (body, _) = await Api.ReadObjectAsync(request);
        named = Api.Str(body?["webhook_url"]);
    }
    JsonObject snapshot, changes = null;
    string eventType;
    lock (store)
    {
        // Only orders whose code starts with DSTEST_ can be driven here; any other code gets
        // order_not_found even when the order exists.
        if (!code.StartsWith("DSTEST_", StringComparison.Ordinal) || store.Find(code) is not { } order)
            return Api.NotFound(code);
        if (!string.IsNullOrWhiteSpace(named))
            store.DemoWebhook = named.Trim();
        if (string.IsNullOrEmpty(store.Webhook ?? store.DemoWebhook))
            return Api.Error(422, "webhook_url_missing", "No webhook URL: start the stand-in with --webhook URL or name one with ?webhook_url=");
        if (kind == "new_order")
        {
            // A new demo order: the order goes back to its initial open form.
            order = store.Reset(code);
            eventType = "new_order";
        }
        else if (kind == "order_updated")
            eventType = "order_updated";
        else if (Store.States.Contains(kind))
        {
            var previous = Api.Str(order["state"]);
            order["state"] = kind;
            if (kind != "open")
            {
                order.Remove("accept_options");
                order.Remove("reject_options");
            }
            changes = Api.StateChange(previous, kind);
            eventType = "order_updated";
        }
        else
            return Api.Error(422, "invalid_demo", $"Unknown demo '{kind}'; use new_order, order_updated or a state: {string.Join(", ", Store.States)}");
        snapshot = (JsonObject)order.DeepClone();
    }
    PostWebhook(eventType, snapshot, changes);
    return Api.Success($"Demo {kind} for {code}: {eventType} webhook sent to {store.Webhook ?? store.DemoWebhook}");
});

products.MapPost("/batches", async (HttpRequest request) =>
{
    var (entries, error) = await Api.ReadBatchAsync(request);
    if (error != null)
        return error;
    // Each entry is checked against the whole batch, so a product_id that appeared earlier in the
    // same batch is reported as a duplicate.
    var results = entries.Select(entry => store.Validate(entry, entries)).ToList();
    Batch batch;
    lock (store)
    {
        // No processing happens after this point: the results are fixed here by Validate, and the
        // batch only waits out BatchDelay before showing them.
        batch = new Batch(++store.LastBatchId, DateTimeOffset.Now, results);
        store.Batches[batch.Id] = batch;
    }
    var failed = results.Count(result => result.Error != null || result.Variations?.Any(variation => variation.Error != null) == true);
    return Api.Ok(new JsonObject
    {
        ["success"] = true,
        ["id"] = batch.Id.ToString(CultureInfo.InvariantCulture),
        ["message"] = $"Batch {batch.Id} queued with {results.Count} products ({failed} with errors)"
    });
});

products.MapGet("/batches/{id}", (string id, HttpRequest request) =>
{
    Batch batch;
    lock (store)
        if (!int.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var number) || !store.Batches.TryGetValue(number, out batch))
            return Api.Error(404, "batch_not_found", $"Batch {id} not found");
    // With the default delay of 0, a batch reads as completed at once. executed_at is the creation
    // time plus BatchDelay, a computed time rather than the moment of any processing.
    var completed = DateTimeOffset.Now >= batch.CreatedAt + store.BatchDelay;
    var withErrors = request.Query["include"].ToString().Split(',').Contains("errors");
    var executedAt = Store.Format(batch.CreatedAt + store.BatchDelay);
    JsonObject Result(string key, string uid, string error, List<ItemResult> variations = null)
    {
        var result = new JsonObject
        {
            [key] = uid,
            ["status"] = error == null ? "success" : "error",
            ["message"] = withErrors ? error : null,
            ["executed_at"] = executedAt
        };
        if (variations != null)
            result["variations"] = new JsonArray(variations.Select(variation => (JsonNode)Result("variation_id", variation.Uid, variation.Error)).ToArray());
        return result;
    }
    var response = new JsonObject
    {
        ["id"] = batch.Id.ToString(CultureInfo.InvariantCulture),
        ["status"] = completed ? "completed" : "processing",
        ["created_at"] = Store.Format(batch.CreatedAt)
    };
    if (completed)
        response["results"] = new JsonArray(batch.Results.Select(result => (JsonNode)Result("product_id", result.Uid, result.Error, result.Variations)).ToArray());
    return Api.Ok(response);
});

products.MapPost("/batch_validations", async (HttpRequest request) =>
{
    var (entries, error) = await Api.ReadBatchAsync(request);
    if (error != null)
        return error;
    var problems = new List<(string, string)>();
    foreach (var result in entries.Select(entry => store.Validate(entry, entries)))
    {
        if (result.Error != null)
            problems.Add(("invalid_product", $"{result.Uid}: {result.Error}"));
        foreach (var variation in result.Variations?.Where(variation => variation.Error != null) ?? [])
            problems.Add(("invalid_variation", $"{result.Uid} / {variation.Uid}: {variation.Error}"));
    }
    return problems.Any() ? Api.Errors(422, problems) : Api.Success($"{entries.Count} products are valid");
});

app.MapFallback((HttpContext context) => Api.Error(404, "not_found", $"No such path: {context.Request.Method} {context.Request.Path}"));

app.Run();

record ItemResult(string Uid, string Error, List<ItemResult> Variations = null);

record Batch(int Id, DateTimeOffset CreatedAt, List<ItemResult> Results);

/// <summary>In-memory state: orders by code (with their initial form for demo resets), product batches, uploaded invoices.</summary>
class Store
{
    public string Token, ProductsToken, Webhook, DemoWebhook;
    public HashSet<string> KnownProducts;
    public TimeSpan BatchDelay;
    public int LastBatchId;
    public readonly Dictionary<string, JsonObject> Orders = new(StringComparer.Ordinal);
    public readonly Dictionary<string, JsonObject> Initial = new(StringComparer.Ordinal);
    public readonly Dictionary<int, Batch> Batches = new();
    public readonly Dictionary<string, (string FileName, long Length)> Invoices = new(StringComparer.Ordinal);

    public static readonly string[] States = ["open", "accepted", "rejected", "cancelled", "expired", "dispatched", "delivered", "partially_delivered", "returned", "partially_returned", "for_return"];

    public static string Format(DateTimeOffset time) => time.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);
    public static string Now() => Format(DateTimeOffset.Now);

    public void Add(JsonObject order)
    {
        var code = order["code"]?.ToString()?.Trim();
        if (string.IsNullOrEmpty(code))
            throw new InvalidDataException("An order without a code: " + order.ToJsonString());
        // An open order is given the choices the plugin needs to accept or reject it, when the file has none.
        if (order["state"]?.ToString() == "open")
        {
            if (order["accept_options"] is null)
                order["accept_options"] = AcceptOptions();
            if (order["reject_options"] is null)
                order["reject_options"] = RejectOptions();
        }
        Orders[code] = order;
        Initial[code] = (JsonObject)order.DeepClone();
    }

    public JsonObject Find(string code) => Orders.GetValueOrDefault(code?.Trim() ?? "");

    public JsonObject Reset(string code)
    {
        var order = (JsonObject)Initial[code].DeepClone();
        order["created_at"] = Now();
        Orders[code] = order;
        Invoices.Remove(code);
        return order;
    }

    /// <summary>
    /// The offered choices are fixed: two pickup locations, two windows on the next local day
    /// (10:00-14:00 and 14:00-18:00) and 1 to 3 parcels.
    /// </summary>
    public static JsonObject AcceptOptions()
    {
        var day = DateTimeOffset.Now.Date.AddDays(1);
        var offset = DateTimeOffset.Now.Offset;
        JsonObject Window(int id, int fromHour, int toHour) => new()
        {
            ["id"] = id,
            ["label"] = $"{day:dd/MM/yyyy} {fromHour:00}:00 - {toHour:00}:00",
            ["from"] = Format(new DateTimeOffset(day.AddHours(fromHour), offset)),
            ["to"] = Format(new DateTimeOffset(day.AddHours(toHour), offset))
        };
        return new JsonObject
        {
            ["number_of_parcels"] = new JsonArray(1, 2, 3),
            ["pickup_location"] = new JsonArray(
                new JsonObject { ["id"] = "PL-1", ["label"] = "Main warehouse, Athens" },
                new JsonObject { ["id"] = "PL-2", ["label"] = "Shop, Thessaloniki" }),
            ["pickup_window"] = new JsonArray(Window(1, 10, 14), Window(2, 14, 18))
        };
    }

    public static JsonObject RejectOptions() => new()
    {
        ["line_item_rejection_reasons"] = new JsonArray(
            new JsonObject { ["id"] = 1, ["label"] = "Out of stock", ["requires_available_quantity"] = false },
            new JsonObject { ["id"] = 2, ["label"] = "Wrong price", ["requires_available_quantity"] = false },
            new JsonObject { ["id"] = 4, ["label"] = "Limited pieces", ["requires_available_quantity"] = true })
    };

    public static JsonObject DemoOrder()
    {
        var now = DateTimeOffset.Now;
        return new JsonObject
        {
            ["code"] = "DSTEST_OP",
            ["state"] = "open",
            ["customer"] = new JsonObject
            {
                ["id"] = "DSTEST",
                ["first_name"] = "Demo",
                ["last_name"] = "Customer",
                ["mobile"] = "6900000000",
                ["address"] = new JsonObject
                {
                    ["street_name"] = "Ermou", ["street_number"] = "1", ["zip"] = "10563", ["city"] = "Athens",
                    ["region"] = "Attiki", ["country_code"] = "GR", ["pickup_from_collection_point"] = false
                }
            },
            ["invoice"] = false,
            ["comments"] = "Demo order of the Skroutz stand-in",
            ["courier"] = "skroutz_lmc",
            ["line_items"] = new JsonArray(new JsonObject
            {
                ["id"] = "DSTEST_OP-1",
                ["shop_uid"] = "SKU-1001",
                ["product_name"] = "Demo product SKU-1001",
                ["quantity"] = 1,
                ["unit_price"] = 10.0m,
                ["total_price"] = 10.0m,
                ["price_includes_vat"] = true,
                ["vat_ratio"] = 0.24m,
                ["commission"] = 1.2m
            }),
            ["created_at"] = Format(now),
            ["expires_at"] = Format(now.AddDays(1)),
            ["dispatch_until"] = Format(now.Date.AddDays(2).AddHours(18)),
            ["express"] = false,
            ["gift_wrap"] = false,
            ["fulfilled_by_skroutz"] = false,
            ["store_pickup"] = false,
            ["set_as_ready_required"] = true,
            ["is_ready_for_dispatch"] = false,
            ["payment_method"] = "CASH_ON_DELIVERY",
            ["paid_by_user"] = false,
            ["commission"] = 1.2m
        };
    }

    /// <summary>Checks one ProductUpdate entry: product_id, price and quantity, and its variations.</summary>
    public ItemResult Validate(JsonObject entry, List<JsonObject> batch)
    {
        var uid = Api.Str(entry["product_id"])?.Trim() ?? "";
        string error = null;
        if (uid.Length == 0)
            error = "product_id is missing";
        else if (batch.TakeWhile(other => other != entry).Any(other => Api.Str(other["product_id"])?.Trim() == uid))
            error = "product_id appears more than once in the batch";
        else if (KnownProducts != null && !KnownProducts.Contains(uid))
            error = "product not found";
        else
            error = CheckFields(entry, priceRequired: true);

        List<ItemResult> variations = null;
        if (entry["variations"] is JsonArray list)
        {
            variations = [];
            foreach (var variation in list.OfType<JsonObject>())
            {
                var variationId = Api.Str(variation["variation_id"])?.Trim() ?? "";
                var variationError = variationId.Length == 0 ? "variation_id is missing"
                    : variations.Any(other => other.Uid == variationId) ? "variation_id appears more than once"
                    : CheckFields(variation, priceRequired: false);
                variations.Add(new ItemResult(variationId, variationError));
            }
        }
        return new ItemResult(uid, error, variations);
    }

    static string CheckFields(JsonObject item, bool priceRequired)
    {
        if (item["quantity"] is not JsonValue quantity || quantity.GetValueKind() != JsonValueKind.Number || !quantity.TryGetValue<int>(out var q))
            return "quantity must be a whole number";
        if (q < 0)
            return "quantity must not be negative";
        if (item["enabled"] is { } enabled && enabled.GetValueKind() is not (JsonValueKind.True or JsonValueKind.False))
            return "enabled must be true or false";
        if (item["price"] is null)
            return priceRequired ? "price is missing" : null;
        if (item["price"] is not JsonValue price || price.GetValueKind() != JsonValueKind.Number || !price.TryGetValue<int>(out var p))
            return "price must be a whole number of cents";
        return p < 0 ? "price must not be negative" : null;
    }
}

/// <summary>Response and request helpers; errors use the body SkroutzHttpClient.ParseError reads: {"error":[{"code","messages"}]}.</summary>
static class Api
{
    public static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static IResult Ok(JsonObject body) => Results.Text(body.ToJsonString(Json), "application/json; charset=utf-8", null, 200);

    public static IResult Success(string message) => Ok(new JsonObject { ["success"] = true, ["message"] = message });

    public static IResult Error(int status, string code, string message) => Errors(status, [(code, message)]);

    public static IResult Errors(int status, IEnumerable<(string Code, string Message)> errors)
    {
        var list = new JsonArray(errors.GroupBy(error => error.Code)
            .Select(group => (JsonNode)new JsonObject
            {
                ["code"] = group.Key,
                ["messages"] = new JsonArray(group.Select(error => (JsonNode)JsonValue.Create(error.Message)).ToArray())
            }).ToArray());
        return Results.Text(new JsonObject { ["error"] = list }.ToJsonString(Json), "application/json; charset=utf-8", null, status);
    }

    public static IResult NotFound(string code) => Error(404, "order_not_found", $"Order {code} not found");

    public static string Str(JsonNode node) => node is JsonValue value && value.GetValueKind() is not (JsonValueKind.Null or JsonValueKind.Undefined) ? value.ToString() : null;

    public static int? Int(JsonNode node) => node is JsonValue value && value.TryGetValue<int>(out var number) ? number
        : node is JsonValue text && text.GetValueKind() == JsonValueKind.String && int.TryParse(text.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;

    public static IEnumerable<JsonObject> Items(JsonNode node) => (node as JsonArray)?.OfType<JsonObject>() ?? [];

    public static JsonObject StateChange(string from, string to) => new() { ["state"] = new JsonObject { ["from"] = from, ["to"] = to } };

    public static async Task<(JsonObject Body, IResult Error)> ReadObjectAsync(HttpRequest request)
    {
        var text = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text))
            return (new JsonObject(), null);
        try
        {
            return JsonNode.Parse(text) is JsonObject body ? (body, null) : (null, Error(400, "invalid_json", "The body must be a JSON object"));
        }
        catch (JsonException ex)
        {
            return (null, Error(400, "invalid_json", ex.Message));
        }
    }

    /// <summary>Reads a ProductBatchRequest ({"data":[...]}); an empty list is product_batch_empty.</summary>
    public static async Task<(List<JsonObject> Entries, IResult Error)> ReadBatchAsync(HttpRequest request)
    {
        var (body, error) = await ReadObjectAsync(request);
        if (error != null)
            return (null, error);
        if (body["data"] is not JsonArray data)
            return (null, Error(422, "invalid_payload", "The body must be {\"data\": [ {product_id, quantity, enabled, price, variations}, ... ]}"));
        if (data.Count == 0)
            return (null, Error(422, "product_batch_empty", "The batch holds no products"));
        if (data.Count > 500)
            return (null, Error(422, "product_batch_too_large", $"The batch holds {data.Count} products; at most 500 are allowed"));
        if (data.Any(item => item is not JsonObject))
            return (null, Error(422, "invalid_payload", "Every entry of data must be an object"));
        return (data.Cast<JsonObject>().ToList(), null);
    }
}
