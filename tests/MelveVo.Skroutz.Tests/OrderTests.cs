/*
 * Tests the order side of the plugin against a simulated Skroutz API, reached at fixture.ApiUrl
 * with a bearer token. The areas covered are webhook intake, order import and acceptance, shipment
 * reporting, the admin grids, event handlers and retention cleanup. ImportAsync creates an
 * account, runs ProcessOrderAsync for a code the simulated API knows and returns the stored
 * SkroutzOrder, which most tests then drive further. ApiOrderAsync reads the order back from the
 * same API, so a test can check what the plugin sent there. The static helpers for IP ranges,
 * courier mapping and API error parsing are checked on their own, without the server.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Marketplace.Skroutz;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using MelveVo.Plugin.Marketplace.Skroutz.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Events;
using Nop.Services.Orders;
using Nop.Services.Shipping;

namespace MelveVo.Skroutz.Tests;

[Collection(SkroutzCollection.Name)]
public class OrderTests(SkroutzFixture fixture)
{
    /// <summary>
    /// Reads the order straight from the simulated API with a separate client, so the check does
    /// not depend on what the plugin stored.
    /// </summary>
    async Task<JsonNode> ApiOrderAsync(string code)
    {
        using var client = new HttpClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", SkroutzFixture.ApiToken);
        return JsonNode.Parse(await client.GetStringAsync($"{fixture.ApiUrl}/orders/{code}"))!["order"]!;
    }

    T Get<T>(AsyncServiceScope scope) => fixture.Get<T>(scope);

    /// <summary>
    /// Reads note texts directly from the repository, so notes written from any scope are visible.
    /// </summary>
    List<string> Notes(AsyncServiceScope scope, int orderId) => Get<IRepository<OrderNote>>(scope).Table.Where(n => n.OrderId == orderId).Select(n => n.Note).ToList();

    /// <summary>
    /// Returns the body without checking the status code, so error replies can be asserted on as
    /// well.
    /// </summary>
    async Task<string> PostFormAsync(string path, params (string, string)[] fields) => await (await fixture.Client.PostAsync("/Admin/SkroutzOrder/" + path,
        new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))))).Content.ReadAsStringAsync();

    /// <summary>
    /// Each call creates a fresh account. Processing must succeed before the record is read back by
    /// its code.
    /// </summary>
    async Task<(SkroutzAccount Account, SkroutzOrder Record)> ImportAsync(string code, Action<SkroutzAccount> configure = null)
    {
        var account = await fixture.CreateAccountAsync(configure);
        await using var scope = fixture.Scope();
        Assert.True((await Get<SkroutzManager>(scope).ProcessOrderAsync(account, code, "test")).Success);
        return (account, await Get<SkroutzOrderService>(scope).GetByCodeAsync(code));
    }

    [Fact]
    public async Task WebhookStoresEventsOnceAndRefusesBadCalls()
    {
        // Each account gets a random webhook token. The restricted account also limits callers by
        // IP, and the test expects the test client's address to fall outside the allowed list.
        var token = Guid.NewGuid().ToString("N");
        var account = await fixture.CreateAccountAsync(a => a.WebhookToken = token);
        var restricted = await fixture.CreateAccountAsync(a => { a.WebhookToken = Guid.NewGuid().ToString("N"); a.RestrictWebhookIps = true; });
        var code = "WH-" + Guid.NewGuid().ToString("N")[..8];
        var body = $"{{\"event_type\":\"new_order\",\"event_time\":\"2025-03-01T10:00:00+02:00\",\"order\":{{\"code\":\"{code}\"}}}}";
        async Task<HttpResponseMessage> Post(string t, string content) =>
            await fixture.Client.PostAsync($"/MelveVo_Skroutz_webhook_{t}", new StringContent(content, System.Text.Encoding.UTF8, "application/json"));

        // The same body is posted twice and both posts answer 200, yet only one stored event must
        // result.
        Assert.Equal("{\"success\":true}", await (await Post(token, body)).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, (await Post(token, body)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Post(Guid.NewGuid().ToString("N"), body)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Post(restricted.WebhookToken, body)).StatusCode);
        // Appends 257 KiB of spaces so that the body exceeds the size limit.
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, (await Post(token, body + new string(' ', 257 * 1024))).StatusCode);
        // A body without an order object is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(token, "{\"event_type\":\"new_order\"}")).StatusCode);

        await using var scope = fixture.Scope();
        var stored = Assert.Single(await Get<SkroutzWebhookService>(scope).SearchAsync(account.Id));
        // The +02:00 event time is stored in UTC, so 10:00 becomes 08:00. The raw body and the
        // caller address are kept alongside it.
        Assert.Equal((SkroutzWebhookEventStatus.Pending, code, "new_order", new DateTime(2025, 3, 1, 8, 0, 0), body, "127.0.0.1"),
            (stored.Status, stored.Code, stored.EventType, stored.EventTimeUtc, stored.Payload, stored.RemoteIp));
        // Refused calls store nothing for the restricted account.
        Assert.Empty(await Get<SkroutzWebhookService>(scope).SearchAsync(restricted.Id));
    }

    [Fact]
    public async Task OrderJobsAnswerTheLicenceAndTheirInputChecks()
    {
        var account = await fixture.CreateAccountAsync();
        await using var scope = fixture.Scope();
        var manager = Get<SkroutzManager>(scope);
        // Without a licence the import returns a message naming it. Every other job must return
        // exactly that message as its only error.
        var licence = await manager.ImportByCodeAsync(account.Id, "250301-9999999");
        Assert.Contains("licence", licence, StringComparison.OrdinalIgnoreCase);
        foreach (var result in new[] { await manager.ImportOrdersAsync(account.Id, true), await manager.RereadOrdersAsync([1]),
                     await manager.AcceptOrdersAsync([1]), await manager.RejectOrdersAsync([1], "No stock"),
                     //the licence is checked before the reason
                     await manager.RejectOrdersAsync([1], " ") })
            Assert.Equal([licence], result.Errors);
        //the code is checked before the licence
        Assert.Equal("Enter an order code.", await manager.ImportByCodeAsync(account.Id, " "));
        // The demo open code gets its own refusal rather than the licence message.
        Assert.Equal("A simulated code cannot be imported.", await manager.ImportByCodeAsync(account.Id, SkroutzDefaults.DemoOpenCode));
    }

    [Fact]
    public async Task OpenOrderIsAcceptedAndImportedOnce()
    {
        const string code = "250301-1000001";
        // The account turns the voucher into a shipment, which the second half of the test relies
        // on.
        var (account, record) = await ImportAsync(code, a => a.CreateShipmentFromVoucher = true);
        await using var scope = fixture.Scope();
        // Processing the same code again must succeed without creating a second order. The single
        // note carrying the code below confirms this.
        Assert.True((await Get<SkroutzManager>(scope).ProcessOrderAsync(account, code, "test")).Success);
        // The API's order state must now be accepted, so processing an open order also accepts it
        // on the API.
        Assert.Equal("accepted", (string)(await ApiOrderAsync(code))["state"]);
        Assert.Equal(("accepted", SkroutzOrderImportStatus.Imported), (record.State, record.ImportStatus));
        Assert.NotNull(record.AcceptedOnUtc);

        var order = await Get<IOrderService>(scope).GetOrderByIdAsync(record.OrderId);
        Assert.True(order.CustomerId > 0);
        // The total, the address and the items come from the simulated order. Product 3's item
        // must carry the attributes of combination SKU-2001-M.
        Assert.Equal(34.00m, order.OrderTotal);
        var address = await Get<IAddressService>(scope).GetAddressByIdAsync(order.ShippingAddressId!.Value);
        Assert.Equal(("Maria", "Thessaloniki", "54630"), (address.FirstName, address.City, address.ZipPostalCode));
        var items = await Get<IOrderService>(scope).GetOrderItemsAsync(order.Id);
        Assert.Equal([(1, 2), (3, 1)], items.OrderBy(i => i.ProductId).Select(i => (i.ProductId, i.Quantity)));
        Assert.Equal(Get<IRepository<ProductAttributeCombination>>(scope).Table.Single(c => c.Sku == "SKU-2001-M").AttributesXml, items.Single(i => i.ProductId == 3).AttributesXml);
        // The buyer's comment appears as an order note.
        Assert.Contains(Notes(scope, order.Id), n => n.Contains("Please ring twice"));
        Assert.Single(Get<IRepository<OrderNote>>(scope).Table.AsEnumerable(), n => n.Note.Contains($"Skroutz #{code}."));

        //one mug shipped by hand before the voucher: the voucher's shipment holds the rest
        var shipment = new Shipment { OrderId = order.Id, CreatedOnUtc = DateTime.UtcNow };
        await Get<IShipmentService>(scope).InsertShipmentAsync(shipment);
        await Get<IShipmentService>(scope).InsertShipmentItemAsync(new ShipmentItem { ShipmentId = shipment.Id, OrderItemId = items.Single(i => i.ProductId == 1).Id, Quantity = 1 });
        using var api = new HttpClient();
        api.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", SkroutzFixture.ApiToken);
        (await api.PostAsync($"{fixture.ApiUrl}/orders/{code}/tracking_details", new StringContent("{\"tracking_details\":[{\"courier\":\"acs\",\"tracking_code\":\"ACS7000000001\"}]}",
            System.Text.Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
        // Once tracking details exist on the API, processing again adds the voucher shipment.
        // Together with the manual shipment that makes two, and each item's shipped quantities
        // must add up to its ordered quantity.
        Assert.True((await Get<SkroutzManager>(scope).ProcessOrderAsync(account, code, "test")).Success);
        var shipmentItems = Get<IRepository<ShipmentItem>>(scope).Table.ToList();
        Assert.Equal(2, (await Get<IShipmentService>(scope).GetShipmentsByOrderIdAsync(order.Id)).Count);
        Assert.All(items, i => Assert.Equal(i.Quantity, shipmentItems.Where(si => si.OrderItemId == i.Id).Sum(si => si.Quantity)));
    }

    /// <summary>
    /// The state the API reports decides the outcome. Cancelled orders are skipped and get no store
    /// order. Dispatched and delivered orders get a shipment with the voucher's tracking number and
    /// a shipped date. Only delivered orders also get a delivery date.
    /// </summary>
    [Theory]
    [InlineData("250301-1000002", "accepted", null)]
    [InlineData("250228-1000003", "dispatched", "ACS7001234567")]
    [InlineData("250302-1000006", "delivered", "ACS7000000006")]
    [InlineData("250302-1000008", "cancelled", null)]
    public async Task OrderIsImportedAsItsStateAsks(string code, string state, string tracking)
    {
        var (_, record) = await ImportAsync(code, a => a.CreateShipmentFromVoucher = true);
        await using var scope = fixture.Scope();
        Assert.Equal(state, record.State);
        Assert.Equal(state == "cancelled" ? SkroutzOrderImportStatus.Skipped : SkroutzOrderImportStatus.Imported, record.ImportStatus);
        Assert.Equal(state != "cancelled", record.OrderId > 0);
        // SingleOrDefault also checks that no more than one shipment was created.
        var shipment = (await Get<IShipmentService>(scope).GetShipmentsByOrderIdAsync(record.OrderId)).SingleOrDefault();
        Assert.Equal(tracking, shipment?.TrackingNumber);
        Assert.Equal(tracking != null, shipment?.ShippedDateUtc != null);
        Assert.Equal(state == "delivered", shipment?.DeliveryDateUtc != null);
    }

    [Fact]
    public async Task AdminListsOrdersAndEventsAndRequeues()
    {
        var account = await fixture.CreateAccountAsync();
        await using var scope = fixture.Scope();
        var code = "ADM-" + Guid.NewGuid().ToString("N")[..8];
        // Seeds an order record with a failed shipment and an abandoned invoice, plus a failed
        // event with 3 attempts, for the admin actions to requeue.
        var record = new SkroutzOrder
        {
            AccountId = account.Id, StoreId = 1, Code = code, State = "accepted", ShipmentStatus = SkroutzShipmentStatus.Failed,
            InvoiceStatus = SkroutzInvoiceStatus.Abandoned, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow
        };
        await Get<SkroutzOrderService>(scope).InsertAsync(record);
        var webhookEvent = new SkroutzWebhookEvent { AccountId = account.Id, Code = code, EventType = "new_order", Status = SkroutzWebhookEventStatus.Failed, Attempts = 3, ReceivedOnUtc = DateTime.UtcNow };
        await Get<SkroutzWebhookService>(scope).InsertAsync(webhookEvent);
        (string, string)[] grid = [("Draw", "1"), ("Start", "0"), ("Length", "50"), ("AccountId", account.Id.ToString())];

        // The grids filter by account, by code and by status id 30, and must still list the seeded
        // record and event.
        Assert.Contains(code, await PostFormAsync("OrderList", [.. grid, ("Code", code), ("ShipmentStatusId", "30")]));
        Assert.Contains(code, await PostFormAsync("EventList", [.. grid, ("StatusId", "30")]));

        // Retry must reset the order's shipment and invoice to Pending, and reprocess must set the
        // event back to Pending with zero attempts.
        Assert.Contains("true", await PostFormAsync("RetrySelected", ("selectedIds", record.Id.ToString())));
        Assert.Contains("true", await PostFormAsync("ReprocessSelected", ("selectedIds", webhookEvent.Id.ToString())));
        // An unknown event id gives a JSON reply with success false and a message.
        Assert.StartsWith("{\"success\":false,\"message\":\"", await PostFormAsync("EventPayload", ("id", "0")));

        // A new scope rereads the rows as stored rather than reusing the first scope's instances.
        await using var check = fixture.Scope();
        var stored = await Get<SkroutzOrderService>(check).GetByIdAsync(record.Id);
        Assert.Equal((SkroutzShipmentStatus.Pending, SkroutzInvoiceStatus.Pending), (stored.ShipmentStatus, stored.InvoiceStatus));
        var storedEvent = await Get<SkroutzWebhookService>(check).GetByIdAsync(webhookEvent.Id);
        Assert.Equal((SkroutzWebhookEventStatus.Pending, 0), (storedEvent.Status, storedEvent.Attempts));
    }

    /// <summary>
    /// Inserts a shipment for the imported order, marked as shipped now, with the given tracking
    /// number or none.
    /// </summary>
    async Task<Shipment> ShipAsync(AsyncServiceScope scope, SkroutzOrder record, string tracking)
    {
        var shipment = new Shipment { OrderId = record.OrderId, TrackingNumber = tracking, ShippedDateUtc = DateTime.UtcNow, CreatedOnUtc = DateTime.UtcNow };
        await Get<IShipmentService>(scope).InsertShipmentAsync(shipment);
        return shipment;
    }

    [Theory]
    [InlineData("250302-1000004")]
    [InlineData("250302-1000005")]
    public async Task ShippedOrderIsReportedAsItsShipmentModeAsks(string code)
    {
        var (account, record) = await ImportAsync(code, a => { a.SendSetAsReady = true; a.SendTrackingDetails = true; });
        await using var scope = fixture.Scope();
        await ShipAsync(scope, record, "TRK" + code);

        // Success comes with a null error and marks the record Sent.
        Assert.Equal((true, null), await Get<SkroutzManager>(scope).TryShipOrderAsync(record, account));
        Assert.Equal(SkroutzShipmentStatus.Sent, record.ShipmentStatus);
        var apiOrder = await ApiOrderAsync(code);
        if (record.ShipmentMode == SkroutzShipmentMode.SkroutzLastMile)
            Assert.True((bool)apiOrder["is_ready_for_dispatch"]);
        else
            Assert.Contains("TRK" + code, apiOrder["courier_tracking_codes"]!.AsArray().Select(c => (string)c));
    }

    [Fact]
    public async Task FailedShipmentCountsAttemptsAndIsAbandonedAtTheLimit()
    {
        //tracking details of a delivered order are refused by the API
        var (account, record) = await ImportAsync("250302-1000007", a => a.SendTrackingDetails = true);
        await using var scope = fixture.Scope();
        var manager = Get<SkroutzManager>(scope);

        // A refused call fails the attempt, counts it and schedules a next attempt.
        var (shipped, error) = await manager.TryShipOrderAsync(record, account);
        Assert.False(shipped);
        Assert.Contains("invalid_order_state", error);
        Assert.Equal((SkroutzShipmentStatus.Failed, 1), (record.ShipmentStatus, record.ShipmentAttempts));
        Assert.NotNull(record.NextShipmentAttemptOnUtc);

        // Sets the attempt count one below MaxAttempts, so this failure reaches the limit. For
        // example, with MaxAttempts 5 the record holds 4, the call makes it 5, and the shipment is
        // abandoned with no next attempt and a note on the order.
        record.ShipmentAttempts = (await manager.LoadSettingsAsync()).MaxAttempts - 1;
        await manager.TryShipOrderAsync(record, account);
        var stored = await Get<SkroutzOrderService>(scope).GetByIdAsync(record.Id);
        Assert.Equal((SkroutzShipmentStatus.Abandoned, null), (stored.ShipmentStatus, stored.NextShipmentAttemptOnUtc));
        Assert.Contains(Notes(scope, record.OrderId), n => n.Contains("abandoned"));
    }

    [Fact]
    public async Task EventsQueueTheShipmentAndDropCancelledOrders()
    {
        var (account, record) = await ImportAsync("250302-1000009", a => a.SendSetAsReady = true);
        await using var scope = fixture.Scope();
        //nothing shipped yet: the record waits for a shipment
        await Get<SkroutzManager>(scope).TryShipOrderAsync(record, account);
        Assert.Equal(SkroutzShipmentStatus.WaitingForShipment, record.ShipmentStatus);

        var publisher = Get<IEventPublisher>(scope);
        var records = Get<SkroutzOrderService>(scope);
        // Publishing ShipmentSentEvent for a new shipment moves the waiting record to Pending.
        await publisher.PublishAsync(new ShipmentSentEvent(await ShipAsync(scope, record, null)));
        Assert.Equal(SkroutzShipmentStatus.Pending, (await records.GetByIdAsync(record.Id)).ShipmentStatus);

        var order = await Get<IOrderService>(scope).GetOrderByIdAsync(record.OrderId);
        // Cancelling the store order and publishing the status change marks both shipment and
        // invoice as not required and adds a cancellation note.
        order.OrderStatus = OrderStatus.Cancelled;
        await publisher.PublishAsync(new OrderStatusChangedEvent(order, OrderStatus.Processing));
        var stored = await records.GetByIdAsync(record.Id);
        Assert.Equal((SkroutzShipmentStatus.NotRequired, SkroutzInvoiceStatus.NotRequired), (stored.ShipmentStatus, stored.InvoiceStatus));
        Assert.Contains(Notes(scope, order.Id), n => n.Contains("was cancelled"));
    }

    [Fact]
    public async Task OrderPageShowsTheSkroutzOrder()
    {
        var (_, record) = await ImportAsync("250302-1000010");
        // The order edit page must name the linked Skroutz order code.
        var page = await fixture.Client.GetStringAsync($"/Admin/Order/Edit/{record.OrderId}");
        Assert.Contains("Skroutz order 250302-1000010", page);
    }

    [Fact]
    public async Task OldLogsEventsAndPersonalDataAreRemoved()
    {
        var (account, record) = await ImportAsync("250302-1000011");
        await using var scope = fixture.Scope();
        var manager = Get<SkroutzManager>(scope);
        var settings = await manager.LoadSettingsAsync();
        // Backdates one day past the longer retention period, so both cleanups treat the rows as
        // expired. With 11 and 30 days the date is 31 days ago.
        var old = DateTime.UtcNow.AddDays(-Math.Max(settings.LogRetentionDays, settings.PiiRetentionDays) - 1);
        record.LastCheckedUtc = record.CreatedOnUtc = old;
        await Get<IRepository<SkroutzOrder>>(scope).UpdateAsync(record);
        var log = new SkroutzLog { AccountId = account.Id, Message = "old", CreatedOnUtc = old };
        await Get<IRepository<SkroutzLog>>(scope).InsertAsync(log);
        var webhookEvent = new SkroutzWebhookEvent { AccountId = account.Id, Code = record.Code, EventType = "new_order", Status = SkroutzWebhookEventStatus.Processed, ReceivedOnUtc = old };
        await Get<SkroutzWebhookService>(scope).InsertAsync(webhookEvent);

        // Together the two cleanups must delete the old log and event, clear the stored payload,
        // stamp PiiDeletedOnUtc, and overwrite the shipping name and street with the removal text
        // while nulling the phone.
        await manager.DeleteOldLogRecordsAsync();
        await manager.DeletePersonalDataAsync();

        await using var check = fixture.Scope();
        Assert.Null(await Get<IRepository<SkroutzLog>>(check).GetByIdAsync(log.Id));
        Assert.Null(await Get<SkroutzWebhookService>(check).GetByIdAsync(webhookEvent.Id));
        var stored = await Get<SkroutzOrderService>(check).GetByIdAsync(record.Id);
        Assert.NotNull(stored.PiiDeletedOnUtc);
        Assert.Null(stored.LastPayload);
        var order = await Get<IOrderService>(check).GetOrderByIdAsync(record.OrderId);
        var address = await Get<IAddressService>(check).GetAddressByIdAsync(order.ShippingAddressId!.Value);
        Assert.Equal((SkroutzDefaults.PiiRemovedText, SkroutzDefaults.PiiRemovedText, null), (address.FirstName, address.Address1, address.PhoneNumber));
    }

    /// <summary>
    /// An IPv4-mapped IPv6 address matches as its IPv4 form. A line that does not parse is ignored
    /// while the valid ranges still apply. A caller address that does not parse is refused.
    /// </summary>
    [Theory]
    [InlineData("5.150.135.7", null, true)]
    [InlineData("::ffff:5.150.135.7", null, true)]
    [InlineData("127.0.0.1", null, false)]
    [InlineData("10.1.2.3", "nonsense\n10.0.0.0/8", true)]
    [InlineData("not-an-ip", "10.0.0.0/8", false)]
    public void IpIsAllowedWithinTheListedRanges(string ip, string ranges, bool allowed)
        => Assert.Equal(allowed, SkroutzManager.IsIpAllowed(ip, ranges ?? SkroutzDefaults.DefaultAllowedWebhookIps));

    [Fact]
    public void IpRangesParseAddressesAndNetworksAndReportBadLines()
    {
        // A bare address becomes a /32 network, and the unparsable line is returned through
        // invalid instead of in the result.
        Assert.Equal(["1.2.3.4/32", "10.0.0.0/8"], SkroutzManager.ParseIpRanges("1.2.3.4\r\nbad line\n10.0.0.0/8", out var invalid).Select(n => n.ToString()));
        Assert.Equal(["bad line"], invalid);
    }

    /// <summary>
    /// Mapping lines pair a name with a courier code, and the key Elta matches the shipping method
    /// Elta Courier. With no match the account's default code is used, and without a default the
    /// literal courier.
    /// </summary>
    [Theory]
    [InlineData("ACS=ACS\nElta=elta", null, "Elta Courier", "elta")]
    [InlineData("ACS=acs", "geniki", "Speedex", "geniki")]
    [InlineData(null, null, "Speedex", "courier")]
    public void CourierIsMappedFromTheShippingMethod(string mapping, string defaultCode, string shippingMethod, string expected)
        => Assert.Equal(expected, SkroutzManager.ResolveCourier(new SkroutzAccount { CourierMapping = mapping, DefaultCourierCode = defaultCode }, new Order { ShippingMethod = shippingMethod }));

    /// <summary>
    /// The message joins the status, the error code and the first message, so 422 with
    /// order_not_open gives the full line shown. An empty body gives only the status. Status 0
    /// leaves out the number and shows the raw body after the dash. The code is null whenever the
    /// body is not that JSON shape.
    /// </summary>
    [Theory]
    [InlineData(422, "{\"error\":[{\"code\":\"order_not_open\",\"messages\":[\"Order x is accepted\"]}]}", "Skroutz API error 422 – order_not_open: Order x is accepted", "order_not_open")]
    [InlineData(500, "", "Skroutz API error 500", null)]
    [InlineData(0, "gateway down", "Skroutz API error – gateway down", null)]
    public void ApiErrorIsReadFromTheBody(int status, string body, string message, string code)
        => Assert.Equal((message, code), SkroutzHttpClient.ParseError(status, body));
}
