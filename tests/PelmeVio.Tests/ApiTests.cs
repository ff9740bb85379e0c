/*
 * Exercises the station API client end to end against a test server supplied by the shared
 * ServerEnv base: login and shop choice, menu, kiosk and cafe orders, returns, stock documents,
 * incoming-order polling and chat, gift cards, reservations, approvals, delivery quotes, image
 * caching and marking-code checks. Each class derives from ServerEnv and reaches the server only
 * through the static Api, Server, ImageCache and TrueMark members plus App.Data settings. Most
 * classes log in from the constructor, and xUnit builds a fresh instance for every test, so each
 * test starts with a session. Several tests change shared state (Api.BaseUrl, Api.Token,
 * Server.ApprovalTtl, App.Data marking settings) midway, so later calls in the same test depend on
 * that order.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using PelmeVio;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace PelmeVio.Tests;

public class LoginTests : ServerEnv
{
    /// <summary>
    /// A wrong password must come back as a server refusal with the server's message, not as a
    /// transport failure, so the client can tell bad credentials from no connection.
    /// </summary>
    [Fact]
    public async Task WrongPassword_ThenShopChoice_ThenSession()
    {
        var bad = await Api.LoginAsync("demo@mimeto.test", "nope");
        Assert.False(bad.Ok);
        Assert.Equal("Неверный логин или пароль", bad.Error);
        Assert.False(bad.NetworkError);

        // With the right password but no shop id the server asks for a shop choice and lists two
        // shops; only the second login, carrying the second shop's id, returns the full session
        // data.
        var pick = await Api.LoginAsync("demo@mimeto.test", "demo123");
        Assert.True(pick.Data!.NeedsShop);
        Assert.Equal(2, pick.Data.Shops!.Count);

        // Between the two logins no token has been stored, so the session check is refused as
        // unauthorized.
        Assert.True((await Api.CheckAsync()).Unauthorized);
        var ok = await Api.LoginAsync("demo@mimeto.test", "demo123", pick.Data.Shops[1].Id);
        Assert.Equal("Лавка у вокзала", ok.Data!.ShopName);
        Assert.NotEmpty(ok.Data.Staff!);
        Assert.Equal("ИП Иванов И. И.", ok.Data.Requisites!.OrgName);
        // The returned token is copied into Api.Token before the check, so the following call is
        // made with that session.
        Api.Token = ok.Data.Token;
        var check = await Api.CheckAsync();
        Assert.True(check.Data!.Valid);
    }

    [Fact]
    public async Task TransportFailures_AreNetworkErrors()
    {
        // ClosedUrl() gives an address where the request fails before any HTTP answer, which the
        // client reports with a connection message and the NetworkError flag.
        Api.BaseUrl = ClosedUrl();
        var r = await Api.GetMenuAsync();
        Assert.True(r.NetworkError);
        Assert.StartsWith("Нет связи с сервером", r.Error);

        // A throwaway server on port 0 gets an OS-chosen port; Stub.Address reads the real address
        // back after StartAsync, and await using stops it when the test ends.
        await using var down = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" });
        // Every path answers 503 with an HTML body, which imitates a proxy error page rather than
        // an API reply.
        down.MapFallback(() => Results.Text("<html>502</html>", "text/html", statusCode: 503));
        await down.StartAsync();
        Api.BaseUrl = MimetoServer.Stub.Address(down);
        var r5 = await Api.GetMenuAsync();
        // A 5xx reply that is not JSON counts as a network error yet still keeps its status code,
        // and ParsedJson is false because the body never parsed; compare the JSON 409 replies
        // below, where NetworkError stays false.
        Assert.True(r5.NetworkError);
        Assert.Equal(503, r5.HttpStatus);
        Assert.False(r5.ParsedJson);
    }
}

public class CatalogueAndOrderTests : ServerEnv
{
    /// <summary>
    /// Constructors cannot await, so the login is waited for synchronously; it runs once per test
    /// because xUnit creates a new instance for each.
    /// </summary>
    public CatalogueAndOrderTests() => LoginAsync().GetAwaiter().GetResult();

    [Fact]
    public async Task MenuAndProduct()
    {
        var m = (await Api.GetMenuAsync()).Data!;
        Assert.Equal("Пельменная на Ленина", m.ShopName);
        // Product 103 is sold by weight, so its quantity may be fractional and its unit is
        // kilograms.
        Assert.Contains(m.Products, p => p.Id == 103 && p.QtyFractional == true && p.Unit == "кг");
        Assert.True(m.Products.Single(p => p.Id == 101).HasMods);
        Assert.Equal("Доставка по городу", m.Services.Single().Name);
        var d = (await Api.GetProductAsync(101)).Data!;
        Assert.Equal(new[] { "Сметана", "Сливочное масло" }, d.ModifierGroups.Single().Options.Select(o => o.Name));
        Assert.False((await Api.GetProductAsync(999)).Ok);
        // Recommendations for a product never include that product itself.
        Assert.DoesNotContain((await Api.GetRecommendedAsync(101)).Data!, p => p.Id == 101);
    }

    [Fact]
    public async Task KioskOrder_IsIdempotent_AndRefusedShortOfStock()
    {
        // Qty is given for 101 with modifier 11 and left unset for 201; the server prices the
        // whole sale at 500 while 470 is paid in cash.
        var req = new OrderReq { IdempotencyKey = "sale-1", PaidCash = 470, Items = { new OrderItemReq { Id = 101, Qty = 1, Modifiers = new() { 11 } }, new OrderItemReq { Id = 201 } } };
        var a = await Api.CreateOrderAsync(req);
        Assert.True(a.Ok, a.Error);
        Assert.Equal(500, a.Data!.Total);
        // Sending the same request again with the same idempotency key returns the first order id
        // instead of creating a second sale, and the single stock figure checked afterwards
        // confirms the replay did not deduct stock a second time.
        var again = await Api.CreateOrderAsync(req);
        Assert.Equal(a.Data.OrderId, again.Data!.OrderId);
        var stock = (await Api.GetStationStockAsync()).Data!;
        Assert.Equal(39, stock.Single(s => s.ProductId == 101).Qty);

        // Four units of product 202 exceed its stock, so the server refuses with HTTP 409 and
        // names the product in the error; this is a business refusal, not a network error.
        var big = await Api.CreateOrderAsync(new OrderReq { IdempotencyKey = "sale-2", Items = { new OrderItemReq { Id = 202, Qty = 4 } } });
        Assert.False(big.Ok);
        Assert.False(big.NetworkError);
        Assert.Equal(409, big.HttpStatus);
        Assert.Contains("Вода питьевая", big.Error);
    }

    [Fact]
    public async Task PromoPreview_AndPoints()
    {
        // Trace: two units at 350 give a subtotal of 700; the code takes 70 off, 50 points are
        // spent, leaving 700 − 70 − 50 = 580, and exactly one promotion is reported as applied.
        var req = new PromoPreviewReq { PromoCode = "pelmen10", Phone = "+7 999 000-00-01", SpendPoints = 50, Items = { new PromoCartItem { ProductId = 101, Qty = 2 } } };
        var p = (await Api.PromoPreviewAsync(req)).Data!;
        Assert.Equal((700.0, 70.0, 50.0, 580.0), (p.Subtotal, p.Discount, p.PointsSpent, p.Total));
        Assert.Single(p.Applied);
        // With one unit the subtotal drops to 350, below the code's minimum order, so the preview
        // fails with an error quoting the 500 threshold.
        req.Items[0].Qty = 1;
        var low = await Api.PromoPreviewAsync(req);
        Assert.False(low.Ok);
        Assert.Contains("от 500", low.Error);

        // The preview used a formatted phone while this order uses bare digits; two portions at
        // 350 minus 50 points make the 650 total, and 32 points are earned on it.
        var order = await Api.CreateCafeOrderAsync(new CafeOrderReq { Phone = "79990000001", SpendPoints = 50, IdempotencyKey = "c1", PaidMethod = "cash", PaidCash = 650, Items = { new CafeOrderItemReq { ProductId = 101, Name = "Пельмени", Qty = 2, Price = 350 } } });
        Assert.Equal(650, order.Data!.Total);
        Assert.Equal(32, order.Data.PointsEarned);
        // The later balance of 182 reflects both the 50 points spent and the 32 earned by this
        // order.
        Assert.Equal(182, (await Api.GetCustomerBonusAsync("79990000001")).Data!.Bonus);
    }

    [Fact]
    public async Task Customers_ByPhoneAndCard()
    {
        var c = (await Api.GetCustomerByCardAsync("7770001")).Data!;
        Assert.True(c.Found);
        // Bonus is nullable in the reply, so the test reads .Value after confirming the customer
        // was found by card.
        Assert.Equal(("Ольга", 200.0), (c.Name, c.Bonus!.Value));
        // An unknown phone still returns a successful reply, with Found set to false rather than
        // an error.
        Assert.False((await Api.GetCustomerBonusAsync("70000000000")).Data!.Found);
    }

    [Fact]
    public async Task CafeOrder_Lifecycle()
    {
        // Qty is left unset, and one portion at 290 is what the card payments below must cover.
        var o = (await Api.CreateCafeOrderAsync(new CafeOrderReq { IdempotencyKey = "c2", Items = { new CafeOrderItemReq { ProductId = 102, Name = "Вареники", Price = 290 } } })).Data!;
        long id = o.OrderId!.Value;
        Assert.True((await Api.CafeCookAsync(id)).Ok);
        // Cash of 100 is short of the 290 due, so the payment is refused.
        var under = await Api.CafePayAsync(id, "cash", 100);
        Assert.False(under.Ok);
        Assert.True((await Api.CafePayAsync(id, "card", 0, 290)).Ok);
        // Paying the same amount by card a second time is still accepted, so a repeated payment
        // call does not fail.
        Assert.True((await Api.CafePayAsync(id, "card", 0, 290)).Ok);
        Assert.True((await Api.CafeIssueAsync(id)).Ok);
        // Once issued, the order can no longer be cancelled and the server answers 409.
        Assert.Equal(409, (await Api.CafeCancelAsync(id, "поздно")).HttpStatus);

        var o2 = (await Api.CreateCafeOrderAsync(new CafeOrderReq { IdempotencyKey = "c3", Items = { new CafeOrderItemReq { ProductId = 102, Name = "Вареники", Price = 290 } } })).Data!;
        Assert.True((await Api.CafeCancelAsync(o2.OrderId!.Value, "гость ушёл")).Ok);
        // A cancelled order cannot be paid; the 409 is a server decision, so NetworkError stays
        // false.
        var pay = await Api.CafePayAsync(o2.OrderId.Value, "cash", 290);
        Assert.Equal(409, pay.HttpStatus);
        Assert.False(pay.NetworkError);
    }

    [Fact]
    public async Task Returns_PartialDuplicateNothingLeft()
    {
        // The sale of three units is found later only through its idempotency key, which each
        // return quotes as OrderIdempotencyKey.
        await Api.CreateOrderAsync(new OrderReq { IdempotencyKey = "sale-r", Items = { new OrderItemReq { Id = 201, Qty = 3 } } });
        var part = new StationReturnReq { IdempotencyKey = "ret-1", OrderIdempotencyKey = "sale-r", Amount = "120.00", Items = { new StationReturnItem { ProductId = 201, Qty = 1 } } };
        var r1 = (await Api.StationReturnAsync(part)).Data!;
        Assert.True(r1.OrderFound);
        Assert.NotNull(r1.ReturnId);
        // Resending the same return key is flagged as a duplicate and gives back the original
        // return id.
        var dup = (await Api.StationReturnAsync(part)).Data!;
        Assert.True(dup.Duplicate);
        Assert.Equal(r1.ReturnId, dup.ReturnId);
        Assert.NotNull((await Api.StationReturnAsync(new StationReturnReq { IdempotencyKey = "ret-2", OrderIdempotencyKey = "sale-r", Full = true })).Data!.ReturnId);
        // After one unit and then the full remainder have been returned, a further full return
        // finds nothing left to return.
        Assert.True((await Api.StationReturnAsync(new StationReturnReq { IdempotencyKey = "ret-3", OrderIdempotencyKey = "sale-r", Full = true })).Data!.NothingLeft);
        // Looking an order up by OrderId 1 fails here; the reply is still successful but reports
        // OrderFound as false.
        Assert.False((await Api.StationReturnAsync(new StationReturnReq { IdempotencyKey = "ret-4", OrderId = 1 })).Data!.OrderFound);
        Assert.Equal(30, (await Api.GetStationStockAsync()).Data!.Single(s => s.ProductId == 201).Qty);
    }

    [Fact]
    public async Task StockDocuments_NumberedAndIdempotent()
    {
        // Incoming document for five units of product 301 at price 20 into warehouse 1; the first
        // document receives the seven-digit zero-padded number shown below.
        var doc = new StationDocReq { Type = "in", IdempotencyKey = "doc-1", WarehouseId = 1, Lines = { new StationDocLine { ProductId = 301, Qty = 5, Price = 20 } } };
        var a = (await Api.PostStationDocAsync(doc)).Data!;
        Assert.Equal("ПС-0000001", a.Number);
        // Resending the same document key returns the same number instead of posting and numbering
        // a second document.
        Assert.Equal(a.Number, (await Api.PostStationDocAsync(doc)).Data!.Number);
        // A transfer moves ten units from warehouse 1 to warehouse 2, and the out document then
        // writes off one unit; the final station figure for 301 is checked after all three.
        await Api.PostStationDocAsync(new StationDocReq { Type = "transfer", IdempotencyKey = "doc-2", WarehouseId = 1, WarehouseToId = 2, Lines = { new StationDocLine { ProductId = 301, Qty = 10 } } });
        await Api.PostStationDocAsync(new StationDocReq { Type = "out", IdempotencyKey = "doc-3", Lines = { new StationDocLine { ProductId = 301, Qty = 1 } } });
        Assert.Equal(94, (await Api.GetStationStockAsync()).Data!.Single(s => s.ProductId == 301).Qty);
        // The type "move" is not accepted, so the post fails.
        Assert.False((await Api.PostStationDocAsync(new StationDocReq { Type = "move", IdempotencyKey = "doc-4" })).Ok);
    }
}

public class IncomingOrderTests : ServerEnv
{
    public IncomingOrderTests() => LoginAsync().GetAwaiter().GetResult();

    [Fact]
    public async Task Poll_NotModifiedUntilChange()
    {
        // The same polling path is accepted with and without the leading slash; the second call
        // answers NotModified because nothing changed since the first.
        var first = await Api.GetIncomingOrdersAsync("/api/v1/station/orders");
        Assert.Equal(new long[] { 5001, 5002 }, first.Data!.Select(o => o.Id));
        Assert.Equal(1, first.Data[0].ChatUnread);
        var same = await Api.GetIncomingOrdersAsync("api/v1/station/orders");
        Assert.True(same.NotModified);
        // Accepting order 5002 changes the list, so the next poll returns data again, and
        // accepting it a second time is refused with 409.
        Assert.True((await Api.AcceptOrderAsync("/api/v1/station/orders/", 5002)).Ok);
        var next = await Api.GetIncomingOrdersAsync("api/v1/station/orders");
        Assert.False(next.NotModified);
        Assert.Equal("accepted", next.Data!.Single(o => o.Id == 5002).Status);
        Assert.Equal(409, (await Api.AcceptOrderAsync("api/v1/station/orders", 5002)).HttpStatus);
        // Deserializing through Api.Json with snake_case keys shows that a line with a null id
        // keeps Id as null instead of failing or defaulting.
        var noLineIds = System.Text.Json.JsonSerializer.Deserialize<Envelope<List<IncomingOrder>>>(
            "{\"ok\":true,\"data\":[{\"id\":7,\"items\":[{\"id\":null,\"product_id\":101}]}]}", Api.Json)!;
        Assert.Null(noLineIds.Data![0].Items[0].Id);
    }

    [Fact]
    public async Task Poll_AfterReLogin_GetsFullList_AndSeesLostSession()
    {
        // Two polls in a row: the first returns the list, the second reports no change.
        Assert.False((await Api.GetIncomingOrdersAsync("api/v1/station/orders")).NotModified);
        Assert.True((await Api.GetIncomingOrdersAsync("api/v1/station/orders")).NotModified);
        // After logging in again, the first poll returns the full list of two orders rather than
        // NotModified.
        await LoginAsync();
        Assert.Equal(2, (await Api.GetIncomingOrdersAsync("api/v1/station/orders")).Data!.Count);
        // A token the server does not know makes polling come back as Unauthorized, so the caller
        // can notice the session is gone.
        Api.Token = "stale";
        Assert.True((await Api.GetIncomingOrdersAsync("api/v1/station/orders")).Unauthorized);
    }

    [Fact]
    public async Task DeskSale_IsNotAnIncomingOrder()
    {
        // A sale marked with source "pos" is a desk sale and must not show up among incoming
        // orders.
        var sale = await Api.CreateOrderAsync(new OrderReq { IdempotencyKey = "pos-1", Source = "pos", PaidCash = 350, Items = { new OrderItemReq { Id = 101 } } });
        Assert.True(sale.Ok, sale.Error);
        Assert.DoesNotContain((await Api.GetIncomingOrdersAsync("api/v1/station/orders")).Data!, o => o.Id == sale.Data!.OrderId);
    }

    [Fact]
    public async Task Chat_ReadsAndSends()
    {
        var msgs = (await Api.GetOrderChatAsync(5001)).Data!;
        Assert.Equal("Можно без лука?", msgs.Single().Message);
        Assert.True((await Api.SendOrderChatAsync(5001, "Хорошо")).Ok);
        // Passing the last seen message id returns only newer messages, here just the reply the
        // station sent, which is marked Mine.
        var after = (await Api.GetOrderChatAsync(5001, msgs[0].Id)).Data!;
        Assert.True(after.Single().Mine);
        // After the chat was read and answered, the unread counter for order 5001 is back to zero.
        Assert.Equal(0, (await Api.GetIncomingOrdersAsync("api/v1/station/orders")).Data!.Single(o => o.Id == 5001).ChatUnread);
    }

    [Fact]
    public async Task Edit_ChecksRevision()
    {
        // The edit quotes revision 0; on success the order moves to revision 1 with a total of
        // 470, and the change record shows the line as an "edit".
        var r = await Api.EditOrderItemsAsync(5001, 0, new() { new OrderEditLine { Id = 1, Qty = 1 } }, "нет в наличии");
        Assert.True(r.Ok, r.Error);
        Assert.Equal((1, 470.0), (r.Data!.Rev, r.Data.Total));
        Assert.Equal("edit", r.Data.Change!.Lines.Single().Op);
        // Reusing revision 0 after it has moved on is refused with 409, so concurrent edits based
        // on an older revision are rejected rather than merged.
        var stale = await Api.EditOrderItemsAsync(5001, 0, new() { new OrderEditLine { Id = 2, Qty = 0 } });
        Assert.Equal(409, stale.HttpStatus);
        Assert.False(stale.NetworkError);
        // Order 5002 refuses an edit quoting revision 0 with 409 as well.
        Assert.Equal(409, (await Api.EditOrderItemsAsync(5002, 0, new() { new OrderEditLine { Id = 3, Qty = 2 } })).HttpStatus);
    }

    [Fact]
    public async Task CourierCash_AndHandover()
    {
        // Trace: 820 is expected, the courier hands in 800, the difference is −20 and the order is
        // not settled; a further 20 then settles it with 20 expected.
        var cash = (await Api.CafeCourierCashAsync(5001, 800)).Data!;
        Assert.Equal((820.0, -20.0, false), (cash.Expected, cash.Diff, cash.Settled));
        var rest = (await Api.CafeCourierCashAsync(5001, 20)).Data!;
        Assert.Equal((20.0, true), (rest.Expected, rest.Settled));
        var h = (await Api.CourierHandoversAsync()).Data!.Single();
        // Confirming a handover of 900 settles one order and reports 80 that could not be
        // allocated to any order, after which no handovers remain open.
        var done = (await Api.ConfirmCourierHandoverAsync(h.Id, 900)).Data!;
        Assert.Equal((1, 80.0), (done.OrdersSettled, done.LeftUnallocated));
        Assert.Empty((await Api.CourierHandoversAsync()).Data!);
        // The first argument maps to PickerEnabled and the second to CourierCashToTill.
        var s = (await Api.SetCafeSettingsAsync(false, true)).Data!;
        Assert.Equal((false, true), (s.PickerEnabled, s.CourierCashToTill));
    }
}

public class ServiceCallTests : ServerEnv
{
    public ServiceCallTests() => LoginAsync().GetAwaiter().GetResult();

    [Fact]
    public async Task GiftCard_IssueActivateRedeemRefund()
    {
        // A card issued as pending cannot be redeemed until it is activated; until then the server
        // answers 409.
        var card = (await Api.GiftcardIssueAsync(300, pending: true)).Data!;
        Assert.Equal(409, (await Api.GiftcardRedeemAsync(card.Code!, 100)).HttpStatus);
        Assert.True((await Api.GiftcardActivateAsync(card.Code!)).Ok);
        var r = (await Api.GiftcardRedeemAsync(card.Code!, 100, idempotencyKey: "gr-1")).Data!;
        Assert.Equal((200.0, false), (r.Balance, r.Repeat));
        // Repeating a redemption with the same idempotency key does not charge again: the balance
        // stays 200 and Repeat is true.
        var again = (await Api.GiftcardRedeemAsync(card.Code!, 100, idempotencyKey: "gr-1")).Data!;
        Assert.Equal((200.0, true), (again.Balance, again.Repeat));
        // Redeeming 500 against a balance of 200 is refused with 409; the refund of 50 then raises
        // the balance from 200 to 250.
        Assert.Equal(409, (await Api.GiftcardRedeemAsync(card.Code!, 500)).HttpStatus);
        Assert.Equal(250, (await Api.GiftcardRefundAsync(card.Code!, 50, "gf-1")).Data!.Balance);
        Assert.Equal(250, (await Api.GiftcardCheckAsync(card.Code!)).Data!.Balance);
        Assert.False((await Api.GiftcardCheckAsync("SR-none")).Ok);
    }

    [Fact]
    public async Task Reservations_CreateSeatCancel()
    {
        // The list holds one reservation at the start.
        Assert.Single((await Api.ReservationsAsync()).Data!);
        // Without a table and with a date that is not a timestamp the request is rejected.
        var bad = await Api.ReservationCreateAsync(new { guest_name = "Олег", reserved_at = "завтра" });
        Assert.False(bad.Ok);
        // Table 2 is already taken at that time for the requested hour, so the server answers 409;
        // table 3 at the same time is free.
        var busy = await Api.ReservationCreateAsync(new { table_label = "Зал 1 · Стол 2", guest_name = "Олег", reserved_at = "2030-01-10 20:00", duration_min = 60 });
        Assert.Equal(409, busy.HttpStatus);
        Assert.True((await Api.ReservationCreateAsync(new { table_label = "Зал 1 · Стол 3", guest_name = "Олег", guests_count = 2, reserved_at = "2030-01-10 20:00" })).Ok);
        var list = (await Api.ReservationsAsync()).Data!;
        var mine = list.Single(r => r.GuestName == "Олег");
        // The reply gives the reservation time back with seconds added.
        Assert.Equal("2030-01-10 20:00:00", mine.ReservedAt);
        Assert.True((await Api.ReservationStatusAsync(mine.Id, "seated")).Ok);
        Assert.True((await Api.ReservationStatusAsync(mine.Id, "cancelled")).Ok);
        // A cancelled reservation cannot be seated again, and it disappears from the list.
        Assert.Equal(409, (await Api.ReservationStatusAsync(mine.Id, "seated")).HttpStatus);
        Assert.DoesNotContain((await Api.ReservationsAsync()).Data!, r => r.Id == mine.Id);
    }

    [Fact]
    public async Task Approvals_DecideOverrideExpire()
    {
        // Body builds an anonymous request object; the same crid always stands for the same
        // request.
        object Body(string crid) => new { Crid = crid, OperationType = "return", Reason = "брак", Cashier = "Борис" };
        var a = (await Api.CreateApprovalAsync(Body("r-1"))).Data!;
        Assert.Equal("pending", a.Status);
        // Creating with an existing crid returns the existing approval instead of a new one.
        Assert.Equal(a.Id, (await Api.CreateApprovalAsync(Body("r-1"))).Data!.Id);
        // The decision is posted straight to a stub endpoint of the test server, outside the
        // client API, as the approver would make it.
        using (var http = new HttpClient())
            await http.PostAsync(Url + "/stub/approvals/" + a.Id + "/decide", new StringContent("{\"decision\":\"approved\",\"by\":\"Анна\"}", System.Text.Encoding.UTF8, "application/json"));
        var got = (await Api.GetApprovalAsync(a.Id)).Data!;
        Assert.Equal(("approved", "Анна"), (got.Status, got.DecidedByName));

        var b = (await Api.CreateApprovalAsync(Body("r-2"))).Data!;
        // PIN 1111 is refused with 403 while 9999 is accepted, and the decision is then recorded
        // as made through the offline PIN.
        Assert.Equal(403, (await Api.ApprovalOfflineOverrideAsync(b.Id, "1111", "approved", null)).HttpStatus);
        var ov = (await Api.ApprovalOfflineOverrideAsync(b.Id, "9999", "approved", "по телефону")).Data!;
        Assert.Equal(("approved", "offline_pin"), (ov.Status, ov.DecidedVia));

        // The shortened lifetime applies to approvals created after this point; waiting 300 ms
        // lets approval c pass its 200 ms limit.
        Server.ApprovalTtl = TimeSpan.FromMilliseconds(200);
        var c = (await Api.CreateApprovalAsync(Body("r-3"))).Data!;
        await Task.Delay(300);
        Assert.Equal("expired", (await Api.GetApprovalAsync(c.Id)).Data!.Status);
        // An expired approval can no longer be overridden, even with the accepted PIN.
        Assert.Equal(409, (await Api.ApprovalOfflineOverrideAsync(c.Id, "9999", "approved", null)).HttpStatus);
    }

    [Fact]
    public async Task DeliveryQuote_AndAddresses()
    {
        // An order of 2500 in the centre zone qualifies for free delivery, so the price is 0.
        var near = (await Api.DeliveryQuoteAsync(1, 55.7890, 49.1180, 2500)).Data!;
        Assert.Equal(("Центр", 0.0, true), (near.Zone, near.DeliveryPrice, near.FreeApplies));
        var city = (await Api.DeliveryQuoteAsync(1, 55.7470, 49.2120, 800)).Data!;
        // In the city zone delivery costs 300, and 800 is below that zone's minimum order, which
        // the quote flags.
        Assert.Equal(("Город", 300.0, true), (city.Zone, city.DeliveryPrice, city.BelowMin));
        Assert.False((await Api.DeliveryQuoteAsync(1, 55.8430, 48.5180, 800)).Data!.Available);
        // A lowercase fragment is enough to match the street name in the suggestion.
        Assert.Equal(new[] { "Казань, ул. Баумана, 10" }, (await Api.AddressSuggestAsync("баум")).Data!.Select(a => a.Value));
        // Three portions at 350 plus 300 delivery give 3 × 350 + 300 = 1350.
        var order = await Api.CreateCafeOrderAsync(new CafeOrderReq { IdempotencyKey = "d1", DeliveryType = "delivery", DeliveryPrice = 300, Address = "Казань, пр. Победы, 100",
            Lat = 55.747, Lng = 49.212, Items = { new CafeOrderItemReq { ProductId = 101, Name = "Пельмени", Qty = 3, Price = 350 } } });
        Assert.Equal(1350, order.Data!.Total);
        // The journal entry for the cafe order must carry the coordinates and an address key,
        // which shows they were sent to the server.
        Assert.Contains(Server.Journal, e => e.Kind == "cafe_order" && e.Json.Contains("\"lat\":55.747") && e.Json.Contains("\"lng\":49.212") && e.Json.Contains("\"address\":\""));
    }

    [Fact]
    public async Task AuditHeartbeatVersion()
    {
        // Audit and heartbeat calls return nothing to check beyond Ok, so the test looks for what
        // the server wrote to its journal.
        Assert.True((await Api.LogAuditAsync("drawer_open", 0, null, "без продажи")).Ok);
        Assert.True((await Api.HeartbeatAsync("1.0.0", "ok", true, 2, null)).Ok);
        Assert.Contains(Server.Journal, e => e.Kind == "audit" && e.Json.Contains("drawer_open"));
        Assert.Contains(Server.Journal, e => e.Kind == "heartbeat" && e.Json.Contains("\"deferred\":2"));
        Assert.Equal("1.2.0", (await Api.GetPosVersionAsync()).Data!.Version);
        // GetRawAsync returns the reply body as a string without parsing it into an envelope.
        Assert.Contains("\"ok\":true", await Api.GetRawAsync("/api/v1/station/check"));
    }

    [Fact]
    public async Task ImageCache_TurnsWebpIntoPng()
    {
        // A 4×3 red WebP image with a random name is written straight into the server's uploads
        // folder, so no earlier test can have cached it.
        Directory.CreateDirectory(Server.UploadsDir);
        var name = Guid.NewGuid().ToString("N") + ".webp";
        using (var img = new Image<Rgba32>(4, 3, new Rgba32(255, 0, 0)))
            img.Save(Path.Combine(Server.UploadsDir, name), new SixLabors.ImageSharp.Formats.Webp.WebpEncoder());
        var url = Api.ImageUrl(name)!;
        // Before EnsureAsync nothing is cached; after it, the index is reset so the next Cached
        // lookup sees the newly stored file.
        Assert.Null(ImageCache.Cached(url));
        Assert.True(await ImageCache.EnsureAsync(url));
        ImageCache.InvalidateIndex();
        var file = ImageCache.Cached(url)!;
        // The stored file begins with the PNG signature, so the cache saved the WebP source as
        // PNG.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(file)[..4]);
        // A name that does not exist on the server makes EnsureAsync report false.
        Assert.False(await ImageCache.EnsureAsync(Api.ImageUrl("missing.webp")!));
    }
}

public class TrueMarkTests : ServerEnv
{
    /// <summary>
    /// Two marking codes the local and online stubs recognise, one allowed for sale and one denied.
    /// </summary>
    const string Allowed = "0104600000002025215Allowed0001", Sold = "0104600000002025215SoldOut00001";

    /// <summary>
    /// The constructor sets the online API key and the local module login and password in App.Data,
    /// which TrueMark reads; individual tests then change the mode, URLs or credentials.
    /// </summary>
    public TrueMarkTests()
    {
        App.Data.MarkApiKey = "demo-true-api-key";
        App.Data.MarkLocalLogin = "admin";
        App.Data.MarkLocalPassword = "admin";
    }

    [Fact]
    public async Task Online_AllowedDeniedWrongKey()
    {
        App.Data.MarkCheckMode = "online";
        Assert.Equal(MarkVerdict.Allowed, (await TrueMark.CheckAsync(Allowed)).Verdict);
        Assert.Equal(MarkVerdict.Denied, (await TrueMark.CheckAsync(Sold)).Verdict);
        // With a wrong key the online check cannot decide, so the verdict is Unknown and the
        // reason names the X-API-KEY header.
        App.Data.MarkApiKey = "wrong";
        var r = await TrueMark.CheckAsync(Allowed);
        Assert.Equal(MarkVerdict.Unknown, r.Verdict);
        Assert.Contains("X-API-KEY", r.Reason);
        // In "off" mode no check is made and the verdict is Off whatever the code.
        App.Data.MarkCheckMode = "off";
        Assert.Equal(MarkVerdict.Off, (await TrueMark.CheckAsync(Allowed)).Verdict);
    }

    [Fact]
    public async Task Local_BasicAuthAndUnreachable()
    {
        App.Data.MarkCheckMode = "local";
        var ok = await TrueMark.CheckAsync(Allowed);
        // The local module accepts the set login and password, and the result names the local
        // module as its source.
        Assert.Equal((MarkVerdict.Allowed, "локальный модуль"), (ok.Verdict, ok.Source));
        App.Data.MarkLocalPassword = "x";
        // A wrong password produces a reason about the login or password rather than a verdict.
        Assert.Contains("логин/пароль", (await TrueMark.CheckAsync(Allowed)).Reason);
        App.Data.MarkLocalUrl = ClosedUrl();
        Assert.Equal(MarkVerdict.Unknown, (await TrueMark.CheckAsync(Allowed)).Verdict);
    }

    [Fact]
    public async Task Auto_FallsBackToLocal_AndSelfTest()
    {
        App.Data.MarkCheckMode = "auto";
        // The online URL points to an address that fails, so "auto" mode falls back to the local
        // module, which still reports the denial.
        App.Data.MarkOnlineUrl = ClosedUrl() + "/api/v4/true-api/codes/check";
        var r = await TrueMark.CheckAsync(Sold);
        Assert.Equal((MarkVerdict.Denied, "локальный модуль"), (r.Verdict, r.Source));
        App.Data.MarkLocalUrl = ClosedUrl();
        // When both the online and local checks fail, the verdict is Unknown and the reason begins
        // with the online part.
        var none = await TrueMark.CheckAsync(Sold);
        Assert.Equal(MarkVerdict.Unknown, none.Verdict);
        Assert.StartsWith("онлайн — ", none.Reason);
        // The self-test report describes the state of both checks in one text.
        var self = await TrueMark.SelfTestAsync();
        Assert.Contains("Онлайн: нет связи", self);
        Assert.Contains("Локальный модуль: недоступен", self);
    }
}
