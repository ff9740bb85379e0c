// The stand-in server's endpoints and state (see Program.cs).
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace MimetoServer;

public class Stub
{
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
    };
    static readonly JsonSerializerOptions Camel = new(JsonSerializerDefaults.Web);

    readonly object _gate = new();
    public Seed Data { get; }
    public string UploadsDir { get; set; }
    /// <summary>How long an approval waits for a decision.</summary>
    public TimeSpan ApprovalTtl { get; set; }
    public List<Entry> Journal { get; } = new();

    readonly Dictionary<string, int> _tokens = new();
    readonly Dictionary<(int wh, int pid), double> _stock = new();
    readonly List<Order> _orders = new();
    readonly Dictionary<string, object> _done = new();   // idempotency key -> first answer
    readonly List<Approval> _approvals = new();
    readonly Dictionary<string, string> _settings = new();
    long _nextOrder = 9000, _nextLine = 1000, _nextMsg = 100, _nextReturn, _nextDoc, _nextApproval, _nextReservation = 100;
    int _ordersVersion = 1;
    readonly string _etagSalt = Guid.NewGuid().ToString("N")[..8];

    public Stub(Seed seed, string uploadsDir)
    {
        Data = seed;
        UploadsDir = uploadsDir;
        ApprovalTtl = TimeSpan.FromSeconds(seed.ApprovalTtlSeconds);
        foreach (var p in seed.Products) _stock[(1, p.Id)] = p.Stock;
        foreach (var o in seed.IncomingOrders)
        {
            o.Subtotal = Math.Round(o.Items.Sum(l => l.Qty * l.Price), 2);
            o.Total = Math.Round(o.Subtotal - o.Discount + o.DeliveryPrice + o.ServiceFee, 2);
            _orders.Add(o);
        }
    }

    public static Stub FromFile(string seedPath) =>
        new(JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), Json)!, Path.Combine(Path.GetDirectoryName(Path.GetFullPath(seedPath))!, "uploads"));

    public static WebApplication Build(string[] args, Stub? stub = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = Json.PropertyNamingPolicy;
            o.SerializerOptions.PropertyNameCaseInsensitive = true;
            o.SerializerOptions.NumberHandling = Json.NumberHandling;
        });
        stub ??= FromFile(builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
        var app = builder.Build();
        stub.Map(app);
        return app;
    }

    /// <summary>The address the started server listens on (with --urls http://127.0.0.1:0 the port is picked then).</summary>
    public static string Address(WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    // ── answers ──
    static IResult Ok(object? data) => Results.Json(new { ok = true, data }, Json);
    static IResult Fail(int status, string error) => Results.Json(new { ok = false, error }, Json, statusCode: status);

    int? ShopOf(HttpContext c)
    {
        var h = c.Request.Headers.Authorization.ToString();
        if (!h.StartsWith("Bearer ")) return null;
        lock (_gate) return _tokens.TryGetValue(h[7..], out var shop) ? shop : null;
    }

    void Log(string kind, int shop, object body) { lock (_gate) Journal.Add(new Entry(kind, shop, JsonSerializer.Serialize(body, Json), DateTime.Now)); }

    static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    void Map(WebApplication app)
    {
        app.MapPost("/api/v1/seller/pos/login", (LoginBody b) => Login(b));
        app.MapGet("/api/v1/pos/version", () => Ok(Data.PosVersion));
        app.MapGet("/assets/uploads/{**path}", (string path) =>
        {
            var full = Path.GetFullPath(Path.Combine(UploadsDir, path));
            if (!full.StartsWith(Path.GetFullPath(UploadsDir)) || !File.Exists(full)) return Results.NotFound();
            return Results.File(full, Path.GetExtension(full).ToLowerInvariant() switch
            {
                ".webp" => "image/webp", ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", _ => "application/octet-stream"
            });
        });
        MapMarking(app);

        var api = app.MapGroup("/api").AddEndpointFilter(async (ctx, next) =>
            ShopOf(ctx.HttpContext) is null ? Fail(401, "Сессия кассы недействительна, войдите заново") : await next(ctx));
        var st = api.MapGroup("/v1/station");
        int Shop(HttpContext c) => ShopOf(c)!.Value;

        st.MapGet("/check", (HttpContext c) =>
        {
            var s = Data.Shops.First(x => x.Id == Shop(c));
            return Ok(new { valid = true, shop_name = s.Name, shop_type = s.ShopType, station_type = "pos", staff = Data.Staff, cafe_settings = CafeSettings() });
        });
        st.MapPut("/cafe-settings", (JsonElement b) =>
        {
            lock (_gate)
            {
                foreach (var p in b.EnumerateObject()) _settings[p.Name] = p.Value.ToString();
                return Ok(CafeSettings());
            }
        });
        st.MapGet("/kiosk/menu", (HttpContext c) => Menu(Shop(c)));
        st.MapGet("/kiosk/product/{id:int}", (int id) =>
        {
            var p = Data.Products.FirstOrDefault(x => x.Id == id);
            if (p == null) return Fail(404, "Товар не найден");
            var groups = Data.ModifierGroups.Where(g => g.ProductIds.Contains(id)).Select(g => new { g.Id, g.Name, g.Required, g.Options });
            return Ok(new { p.Id, p.Name, p.Price, p.Photo, modifier_groups = groups });
        });
        api.MapGet("/v1/products/{id:int}/recommended", (int id) =>
        {
            var p = Data.Products.FirstOrDefault(x => x.Id == id);
            return p == null ? Fail(404, "Товар не найден") : Ok(Data.Products.Where(x => x.Id != id && x.CategoryId != p.CategoryId).Take(4));
        });
        st.MapPost("/promo-preview", (PreviewBody b) =>
        {
            lock (_gate)
            {
                var lines = b.Items.Select(i => (i.ProductId, i.Qty, i.Price ?? Data.Products.FirstOrDefault(p => p.Id == i.ProductId)?.Price ?? 0)).ToList();
                var t = Totals(lines, b.PromoCode, b.Phone, null, b.SpendPoints, b.DeliveryPrice);
                return t.Error != null ? Fail(422, t.Error) : Ok(t.Preview());
            }
        });
        st.MapPost("/kiosk/orders", (HttpContext c, KioskOrderBody b) => KioskOrder(Shop(c), b));
        st.MapPost("/cafe/orders", (HttpContext c, CafeOrderBody b) => CafeOrder(Shop(c), b));
        st.MapPost("/cafe/orders/{id:long}/{action}", (long id, string action, JsonElement? b) => CafeAction(id, action, b));
        st.MapPost("/returns", (ReturnBody b) => Return(b));
        st.MapGet("/kiosk/warehouse/stock", () =>
        {
            lock (_gate) return Ok(_stock.Where(k => k.Key.wh == 1).Select(k => new { product_id = k.Key.pid, qty = Math.Round(k.Value, 3) }).ToList());
        });
        st.MapPost("/kiosk/warehouse/document", (DocBody b) => Document(b));
        st.MapGet("/kiosk/customer/{phone}", (string phone) => Customer(Data.Customers.FirstOrDefault(x => Digits(x.Phone) == Digits(phone))));
        st.MapGet("/kiosk/customer-by-card/{code}", (string code) => Customer(Data.Customers.FirstOrDefault(x => x.CardCode == code.Trim())));

        st.MapGet("/orders", (HttpContext c) =>
        {
            lock (_gate)
            {
                var etag = "\"" + _etagSalt + "-" + _ordersVersion + "\"";
                if (c.Request.Headers.IfNoneMatch.ToString() == etag) return Results.StatusCode(304);
                c.Response.Headers.ETag = etag;
                return Ok(_orders.Where(o => o.Source != "pos" && o.Status is not ("issued" or "cancelled")).ToList());
            }
        });
        st.MapPost("/orders/{id:long}/accept", (long id) => Change(id, o =>
        {
            if (o.Status != "new") return Fail(409, "Заказ уже принят");
            o.Status = "accepted";
            return Ok(new { o.Id, o.Status });
        }));
        st.MapGet("/orders/{id:long}/chat", (long id, long? after_id) => Change(id, o =>
        {
            foreach (var m in o.Chat) m.Read = true;
            return Ok(o.Chat.Where(m => m.Id > (after_id ?? 0)).ToList());
        }));
        st.MapPost("/orders/{id:long}/chat", (long id, JsonElement b) => Change(id, o =>
        {
            var text = b.TryGetProperty("message", out var m) ? m.GetString()?.Trim() : null;
            if (string.IsNullOrEmpty(text)) return Fail(422, "Пустое сообщение");
            var msg = new ChatMsg { Id = ++_nextMsg, Mine = true, Message = text, SenderName = "Касса", CreatedAt = Now(), Read = true };
            o.Chat.Add(msg);
            return Ok(msg);
        }));
        st.MapPost("/orders/{id:long}/items", (long id, EditBody b) => Change(id, o => Edit(o, b)));
        st.MapPost("/audit", (HttpContext c, JsonElement b) => { Log("audit", Shop(c), b); return Ok(new { saved = true }); });
        st.MapPost("/heartbeat", (HttpContext c, JsonElement b) => { Log("heartbeat", Shop(c), b); return Ok(new { at = Now() }); });
        st.MapGet("/courier-handovers", () => { lock (_gate) return Ok(Data.CourierHandovers.Where(h => !h.Confirmed).ToList()); });
        st.MapPost("/courier-handovers/{id:long}/confirm", (long id, JsonElement b) => Handover(id, b));

        MapGiftCards(st);
        MapReservations(st);
        MapApprovals(app, st);

        api.MapPost("/v1/delivery/quote", (QuoteBody b) => Quote(b));
        api.MapGet("/address/suggest", (string? q) =>
        {
            var s = (q ?? "").Trim();
            return Ok(s.Length == 0 ? new List<Address>() : Data.Addresses.Where(a => a.Value.Contains(s, StringComparison.OrdinalIgnoreCase)).Take(10).ToList());
        });
    }

    object CafeSettings()
    {
        lock (_gate)
            return new
            {
                picker_enabled = !_settings.TryGetValue("picker_enabled", out var p) || p == "True" || p == "true",
                courier_cash_to_till = _settings.TryGetValue("courier_cash_to_till", out var c) && (c == "True" || c == "true"),
            };
    }

    IResult Login(LoginBody b)
    {
        if (string.IsNullOrWhiteSpace(b.Login) || string.IsNullOrEmpty(b.Password)) return Fail(422, "Укажите логин и пароль");
        if (!string.Equals(b.Login.Trim(), Data.Account.Login, StringComparison.OrdinalIgnoreCase) || b.Password != Data.Account.Password)
            return Fail(401, "Неверный логин или пароль");
        var shop = b.ShopId is int id ? Data.Shops.FirstOrDefault(s => s.Id == id) : Data.Shops.Count == 1 ? Data.Shops[0] : null;
        if (b.ShopId != null && shop == null) return Fail(404, "Магазин не найден");
        if (shop == null)
            return Ok(new { needs_shop = true, shops = Data.Shops.Select(s => new { s.Id, s.Name, s.City }) });
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
        lock (_gate) _tokens[token] = shop.Id;
        return Ok(new
        {
            shop_id = shop.Id, shop_name = shop.Name, shop_type = shop.ShopType, station_type = "pos", station_name = shop.StationName,
            requisites = shop.Requisites, staff = Data.Staff, cafe_settings = CafeSettings(), token,
        });
    }

    IResult Menu(int shop)
    {
        lock (_gate)
            return Ok(new
            {
                shop_name = Data.Shops.First(s => s.Id == shop).Name,
                requisites = Data.Shops.First(s => s.Id == shop).Requisites,
                categories = Data.Categories,
                products = Data.Products.Select(p => new
                {
                    p.Id, p.Name, p.Price, p.CategoryId, p.Photo, p.Marked, p.Article, p.Barcode, p.Unit, p.QtyFractional, p.QtyStep,
                    has_mods = p.HasMods || Data.ModifierGroups.Any(g => g.ProductIds.Contains(p.Id)),
                }),
                services = Data.Services,
            });
    }

    static string Digits(string s) => new(s.Where(char.IsDigit).ToArray());

    IResult Customer(Customer? c) => Ok(c == null
        ? new { found = false, bonus = (double?)null, name = (string?)null, client_code = (string?)null, phone = (string?)null }
        : new { found = true, bonus = (double?)c.Bonus, name = c.Name, client_code = c.ClientCode, phone = (string?)c.Phone });

    // ── totals, promotions, points ──
    sealed record Sum(double Subtotal, double Discount, double Delivery, double Total, List<Promo> Applied, double Earned, double Spent, double SpendMax, Customer? Who, string? Error)
    {
        public object AppliedList() => Applied.Select(p => new { p.Id, p.Name, description = p.Code, discount = Math.Round(Subtotal * p.Percent / 100, 2), points = 0, free_delivery = p.FreeDelivery }).ToList();

        public object Preview() => new
        {
            applied = AppliedList(),
            discount = Discount, free_delivery = Applied.Any(p => p.FreeDelivery), points_earned = Earned, points_spend_max = SpendMax,
            points_spent = Spent, subtotal = Subtotal, delivery_price = Delivery, total = Total,
        };
    }

    Sum Totals(IEnumerable<(int pid, double qty, double price)> lines, string? promoCode, string? phone, string? clientCode, double spend, double delivery)
    {
        double sub = Math.Round(lines.Sum(l => l.qty * l.price), 2);
        var applied = Data.Promos.Where(p => p.Code == null && sub >= p.MinSubtotal).ToList();
        if (!string.IsNullOrWhiteSpace(promoCode))
        {
            var p = Data.Promos.FirstOrDefault(x => string.Equals(x.Code, promoCode.Trim(), StringComparison.OrdinalIgnoreCase));
            if (p == null) return new Sum(sub, 0, delivery, sub + delivery, applied, 0, 0, 0, null, "Промокод не найден");
            if (sub < p.MinSubtotal) return new Sum(sub, 0, delivery, sub + delivery, applied, 0, 0, 0, null, $"Промокод действует от {p.MinSubtotal} ₽");
            applied.Add(p);
        }
        double discount = Math.Round(sub * applied.Sum(p => p.Percent) / 100, 2);
        if (applied.Any(p => p.FreeDelivery)) delivery = 0;
        var who = Data.Customers.FirstOrDefault(c => (!string.IsNullOrEmpty(phone) && Digits(c.Phone) == Digits(phone)) || (!string.IsNullOrEmpty(clientCode) && c.ClientCode == clientCode));
        double spendMax = who == null ? 0 : Math.Min(who.Bonus, Math.Floor((sub - discount) / 2));
        double spent = Math.Min(Math.Max(0, spend), spendMax);
        double total = Math.Round(sub - discount - spent + delivery, 2);
        double earned = who == null ? 0 : Math.Floor((sub - discount - spent) * Data.PointsPercent / 100);
        return new Sum(sub, discount, delivery, total, applied, earned, spent, spendMax, who, null);
    }

    static double ParsePrice(string? s)
    {
        var head = new string((s ?? "").TakeWhile(ch => char.IsDigit(ch) || ch is ',' or '.').ToArray()).Replace(',', '.');
        return double.TryParse(head, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    IResult KioskOrder(int shop, KioskOrderBody b)
    {
        lock (_gate)
        {
            if (b.IdempotencyKey != null && _done.TryGetValue("order:" + b.IdempotencyKey, out var first)) return Ok(first);
            if (b.Items.Count == 0) return Fail(422, "Пустой заказ");
            var lines = new List<OrderLine>();
            foreach (var i in b.Items)
            {
                if (i.Kind == "service")
                {
                    var s = Data.Services.FirstOrDefault(x => x.Id == i.Id);
                    if (s == null) return Fail(404, "Услуга не найдена: " + i.Id);
                    lines.Add(new OrderLine { ProductId = -s.Id, Name = s.Name, Qty = i.Qty, Price = i.Price != null ? ParsePrice(i.Price) : s.Price, Service = true });
                    continue;
                }
                var p = Data.Products.FirstOrDefault(x => x.Id == i.Id);
                if (p == null) return Fail(404, "Товар не найден: " + i.Id);
                var mods = Data.ModifierGroups.SelectMany(g => g.Options).Where(o => i.Modifiers?.Contains(o.Id) == true).ToList();
                var price = i.Price != null ? ParsePrice(i.Price) : p.Price + mods.Sum(o => o.Price);
                lines.Add(new OrderLine { ProductId = p.Id, Name = p.Name, Qty = i.Qty, Unit = p.Unit, Price = price, Modifiers = string.Join(", ", mods.Select(o => o.Name)) });
            }
            if (Short(lines) is { } shortOf) return Fail(409, "Недостаточно остатка: " + shortOf);
            var t = Totals(lines.Select(l => (l.ProductId, l.Qty, l.Price)), b.PromoCode, b.Phone, b.ClientCode, 0, ParsePrice(b.DeliveryPrice));
            if (t.Error != null) return Fail(422, t.Error);
            return Ok(Place(shop, b.Source ?? "kiosk", b.DeliveryType, b.PaymentType, lines, t, b.Phone, null, b.IdempotencyKey, paid: true));
        }
    }

    IResult CafeOrder(int shop, CafeOrderBody b)
    {
        lock (_gate)
        {
            if (b.IdempotencyKey != null && _done.TryGetValue("order:" + b.IdempotencyKey, out var first)) return Ok(first);
            if (b.Items.Count == 0) return Fail(422, "Пустой заказ");
            Log("cafe_order", shop, b);
            var lines = b.Items.Select(i => new OrderLine
            {
                ProductId = i.ProductId ?? 0, Name = i.Name, Qty = i.Qty, Price = i.Price, Modifiers = i.Modifiers,
                Unit = Data.Products.FirstOrDefault(p => p.Id == i.ProductId)?.Unit, Service = i.ProductId is null or <= 0,
            }).ToList();
            if (Short(lines) is { } shortOf) return Fail(409, "Недостаточно остатка: " + shortOf);
            var t = Totals(lines.Select(l => (l.ProductId, l.Qty, l.Price)), b.PromoCode, b.Phone, b.ClientCode, b.SpendPoints, b.DeliveryPrice);
            if (t.Error != null) return Fail(422, t.Error);
            var paid = b.PaidCash + b.PaidCard >= t.Total - 0.005 && b.PaidMethod != null;
            return Ok(Place(shop, b.Source, b.DeliveryType, b.PaidMethod, lines, t, b.Phone, b.Comment, b.IdempotencyKey, paid));
        }
    }

    /// <summary>Name of the first line that the stock of the main warehouse can't cover.</summary>
    string? Short(List<OrderLine> lines) =>
        lines.Where(l => !l.Service).GroupBy(l => l.ProductId)
             .FirstOrDefault(g => g.Sum(l => l.Qty) > _stock.GetValueOrDefault((1, g.Key)) + 1e-9)?.First().Name;

    object Place(int shop, string source, string type, string? payment, List<OrderLine> lines, Sum t, string? phone, string? comment, string? key, bool paid)
    {
        foreach (var l in lines) { l.Id = ++_nextLine; l.QtyOrdered = l.Qty; if (!l.Service) _stock[(1, l.ProductId)] = _stock.GetValueOrDefault((1, l.ProductId)) - l.Qty; }
        if (t.Who != null) t.Who.Bonus = t.Who.Bonus - t.Spent + t.Earned;
        var o = new Order
        {
            Id = ++_nextOrder, Number = (int)(_nextOrder % 1000), Source = source, Type = type, PaymentType = payment, Phone = phone, Comment = comment,
            Status = source == "pos" ? "accepted" : "new", PaymentStatus = paid ? "paid" : "pending", Items = lines,
            Subtotal = t.Subtotal, Discount = t.Discount, DeliveryPrice = t.Delivery, Total = t.Total, CreatedAt = Now(), IdempotencyKey = key,
        };
        _orders.Add(o);
        if (source != "pos") _ordersVersion++;
        var result = new
        {
            order_id = o.Id, daily_number = o.Number, subtotal = t.Subtotal, discount = t.Discount, total = t.Total,
            promotions = t.AppliedList(), points_spent = t.Spent, points_earned = t.Earned,
        };
        if (key != null) _done["order:" + key] = result;
        return result;
    }

    IResult Change(long id, Func<Order, IResult> f)
    {
        lock (_gate)
        {
            var o = _orders.FirstOrDefault(x => x.Id == id);
            if (o == null) return Fail(404, "Заказ не найден");
            var before = JsonSerializer.Serialize(o, Json);
            var r = f(o);
            if (JsonSerializer.Serialize(o, Json) != before && o.Source != "pos") _ordersVersion++;
            return r;
        }
    }

    IResult CafeAction(long id, string action, JsonElement? b) => Change(id, o =>
    {
        if (o.Status == "cancelled" && action != "cancel") return Fail(409, "Заказ отменён");
        switch (action)
        {
            case "cook":
                if (o.Status is "issued") return Fail(409, "Заказ уже выдан");
                o.Status = "cooking"; break;
            case "issue": o.Status = "issued"; break;
            case "cancel":
                if (o.Status is "issued" or "cancelled") return Fail(409, o.Status == "issued" ? "Заказ уже выдан" : "Заказ уже отменён");
                o.Status = "cancelled";
                foreach (var l in o.Items.Where(l => !l.Service)) _stock[(1, l.ProductId)] = _stock.GetValueOrDefault((1, l.ProductId)) + l.Qty;
                o.Comment = ((o.Comment ?? "") + " Отмена: " + Str(b, "reason")).Trim();
                break;
            case "pay":
                var p = b?.Deserialize<PayBody>(Json) ?? new PayBody();
                if (o.PaymentStatus == "paid")
                    return p.PaymentMethod == o.PaymentType ? Ok(new { o.Id, o.Status, o.PaymentStatus }) : Fail(409, "Заказ уже оплачен");
                if (p.PaidCash + p.PaidCard < o.Total - 0.005) return Fail(422, $"Сумма оплаты меньше суммы заказа ({o.Total:0.00})");
                o.PaymentStatus = "paid"; o.PaymentType = p.PaymentMethod; break;
            case "courier-cash":
                var taken = b?.TryGetProperty("taken", out var v) == true ? v.GetDouble() : 0;
                var expected = Math.Round(o.Total - o.CourierCashTaken, 2);
                o.CourierCashTaken = Math.Round(o.CourierCashTaken + taken, 2);
                if (taken >= expected - 0.005) o.CourierCashStatus = "handed";
                return Ok(new { settled = taken >= expected - 0.005, expected, taken, diff = Math.Round(taken - expected, 2) });
            default: return Fail(404, "Неизвестное действие");
        }
        return Ok(new { o.Id, o.Status, o.PaymentStatus });
    });

    static string? Str(JsonElement? b, string name) =>
        b is { ValueKind: JsonValueKind.Object } e && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    IResult Edit(Order o, EditBody b)
    {
        if (b.Rev != o.Rev) return Fail(409, "Заказ уже изменён, обновите список");
        if (!o.CanEdit) return Fail(409, "Заказ нельзя изменить");
        var changes = new List<object>();
        double totalBefore = o.Total;
        foreach (var e in b.Items)
        {
            var l = o.Items.FirstOrDefault(x => x.Id == e.Id);
            if (l == null) return Fail(422, "Нет строки " + e.Id);
            changes.Add(new { op = e.Qty <= 0 ? "remove" : "edit", item_id = l.Id, l.Name, l.Unit, qty_before = l.Qty, qty_after = Math.Max(0, e.Qty), l.Price, sum_before = l.Qty * l.Price, sum_after = Math.Max(0, e.Qty) * l.Price });
            if (!l.Service) _stock[(1, l.ProductId)] = _stock.GetValueOrDefault((1, l.ProductId)) + l.Qty - Math.Max(0, e.Qty);
            l.Qty = Math.Max(0, e.Qty);
        }
        o.Items.RemoveAll(l => l.Qty <= 0);
        o.Rev++;
        o.Subtotal = Math.Round(o.Items.Sum(l => l.Qty * l.Price), 2);
        o.Total = Math.Round(o.Subtotal - o.Discount + o.DeliveryPrice + o.ServiceFee, 2);
        return Ok(new
        {
            o.Id, o.Rev, o.Status, o.PaymentStatus, o.Subtotal, o.Discount, o.DeliveryPrice, o.ServiceFee, o.Total,
            change = new { rev = o.Rev, at = Now(), actor_type = "staff", b.Reason, total_before = totalBefore, total_after = o.Total, lines = changes },
            paid_warning = o.PaymentStatus == "paid" && o.Total != totalBefore,
            items = o.Items.Select(l => new { l.Id, l.ProductId, l.Name, l.Unit, l.Price, l.Qty, l.QtyOrdered, sum = l.Qty * l.Price }),
        });
    }

    sealed record ReturnRes(long? ReturnId, bool OrderFound, bool Duplicate, bool NothingLeft);
    sealed record CardMove(double Balance, double? Charged, double? Refunded, bool Repeat);

    IResult Return(ReturnBody b)
    {
        lock (_gate)
        {
            if (b.IdempotencyKey != null && _done.TryGetValue("return:" + b.IdempotencyKey, out var first))
                return Ok((ReturnRes)first with { Duplicate = true });
            var o = _orders.FirstOrDefault(x => (b.OrderId != null && x.Id == b.OrderId) || (b.OrderIdempotencyKey != null && x.IdempotencyKey == b.OrderIdempotencyKey));
            if (o == null) return Ok(new ReturnRes(null, false, false, false));
            double moved = 0;
            foreach (var l in o.Items)
            {
                double left = l.Qty - l.Returned;
                double want = b.Full ? left : b.Items.Where(i => i.ProductId == l.ProductId).Sum(i => i.Qty);
                double take = Math.Min(Math.Max(0, want), left);
                if (take <= 0) continue;
                l.Returned += take; moved += take;
                foreach (var i in b.Items.Where(i => i.ProductId == l.ProductId)) i.Qty -= take;
                if (!l.Service) _stock[(1, l.ProductId)] = _stock.GetValueOrDefault((1, l.ProductId)) + take;
            }
            if (moved <= 0) return Ok(new ReturnRes(null, true, false, true));
            if (o.Items.All(l => l.Returned >= l.Qty)) o.PaymentStatus = "refunded";
            var res = new ReturnRes(++_nextReturn, true, false, false);
            if (b.IdempotencyKey != null) _done["return:" + b.IdempotencyKey] = res;
            return Ok(res);
        }
    }

    IResult Document(DocBody b)
    {
        lock (_gate)
        {
            if (b.IdempotencyKey != null && _done.TryGetValue("doc:" + b.IdempotencyKey, out var first)) return Ok(first);
            if (b.Type is not ("in" or "out" or "transfer" or "revision")) return Fail(422, "Неизвестный тип документа: " + b.Type);
            if (b.Type == "transfer" && b.WarehouseToId == null) return Fail(422, "Не указан склад назначения");
            int wh = b.WarehouseId ?? 1;
            foreach (var l in b.Lines)
            {
                if (Data.Products.All(p => p.Id != l.ProductId)) return Fail(422, "Товар не найден: " + l.ProductId);
            }
            foreach (var l in b.Lines)
            {
                var k = (wh, l.ProductId);
                switch (b.Type)
                {
                    case "in": _stock[k] = _stock.GetValueOrDefault(k) + l.Qty; break;
                    case "out": _stock[k] = _stock.GetValueOrDefault(k) - l.Qty; break;
                    case "revision": _stock[k] = l.Qty; break;
                    case "transfer":
                        _stock[k] = _stock.GetValueOrDefault(k) - l.Qty;
                        var to = (b.WarehouseToId!.Value, l.ProductId);
                        _stock[to] = _stock.GetValueOrDefault(to) + l.Qty;
                        break;
                }
            }
            var res = new { id = ++_nextDoc, number = "ПС-" + _nextDoc.ToString("0000000") };
            if (b.IdempotencyKey != null) _done["doc:" + b.IdempotencyKey] = res;
            return Ok(res);
        }
    }

    IResult Handover(long id, JsonElement b)
    {
        lock (_gate)
        {
            var h = Data.CourierHandovers.FirstOrDefault(x => x.Id == id);
            if (h == null) return Fail(404, "Сдача не найдена");
            if (h.Confirmed) return Fail(409, "Сдача уже подтверждена");
            double taken = b.TryGetProperty("taken", out var t) ? t.GetDouble() : 0, left = taken;
            int settled = 0;
            foreach (var o in _orders.Where(o => h.Orders.Contains(o.Id)))
            {
                if (left + 0.005 < o.Total) break;
                left -= o.Total; settled++;
                o.CourierCashStatus = "handed";
            }
            h.Confirmed = true;
            return Ok(new { confirmed = true, taken, orders_settled = settled, left_unallocated = Math.Round(left, 2) });
        }
    }

    IResult Quote(QuoteBody b)
    {
        static double Km(double la1, double lo1, double la2, double lo2)
        {
            double r(double d) => d * Math.PI / 180;
            var a = Math.Pow(Math.Sin(r(la2 - la1) / 2), 2) + Math.Cos(r(la1)) * Math.Cos(r(la2)) * Math.Pow(Math.Sin(r(lo2 - lo1) / 2), 2);
            return 6371 * 2 * Math.Asin(Math.Sqrt(a));
        }
        var z = Data.DeliveryZones.OrderBy(z => z.RadiusKm).FirstOrDefault(z => Km(z.Lat, z.Lng, b.Lat, b.Lng) <= z.RadiusKm);
        if (z == null) return Ok(new { available = false, reason = "Адрес вне зоны доставки" });
        bool free = z.FreeFrom > 0 && b.Subtotal >= z.FreeFrom;
        return Ok(new
        {
            available = true, zone = z.Name, delivery_price = free ? 0 : z.Price, min_order = z.MinOrder, below_min = b.Subtotal < z.MinOrder,
            free_from = z.FreeFrom, free_applies = free, time_min = z.TimeMin, time_max = z.TimeMax,
        });
    }

    void MapGiftCards(RouteGroupBuilder st)
    {
        GiftCard? Card(string code) => Data.GiftCards.FirstOrDefault(c => c.Code == code);
        st.MapPost("/giftcard/issue", (GiftBody b) =>
        {
            if (b.Amount <= 0) return Fail(422, "Сумма должна быть больше нуля");
            lock (_gate)
            {
                var c = new GiftCard { Code = "SR" + (Data.GiftCards.Count + 1).ToString("00000000"), Balance = b.Amount, Status = b.Pending ? "pending" : "active" };
                Data.GiftCards.Add(c);
                return Ok(new { c.Code, c.Balance });
            }
        });
        st.MapGet("/giftcard/{code}", (string code) => { lock (_gate) return Card(code) is { } c ? Ok(c) : Fail(404, "Карта не найдена"); });
        st.MapPost("/giftcard/{code}/activate", (string code) =>
        {
            lock (_gate)
            {
                var c = Card(code);
                if (c == null) return Fail(404, "Карта не найдена");
                if (c.Status == "blocked") return Fail(409, "Карта заблокирована");
                c.Status = "active";
                return Ok(c);
            }
        });
        st.MapPost("/giftcard/{code}/redeem", (string code, GiftBody b) =>
        {
            lock (_gate)
            {
                var key = "redeem:" + b.IdempotencyKey;
                if (_done.TryGetValue(key, out var first)) return Ok((CardMove)first with { Repeat = true });
                var c = Card(code);
                if (c == null) return Fail(404, "Карта не найдена");
                if (c.Status != "active") return Fail(409, "Карта не активна");
                if (b.Amount <= 0) return Fail(422, "Сумма должна быть больше нуля");
                if (b.Amount > c.Balance + 0.005) return Fail(409, $"Недостаточно средств на карте: {c.Balance:0.00}");
                c.Balance = Math.Round(c.Balance - b.Amount, 2);
                var res = new CardMove(c.Balance, b.Amount, null, false);
                _done[key] = res;
                return Ok(res);
            }
        });
        st.MapPost("/giftcard/{code}/refund", (string code, GiftBody b) =>
        {
            lock (_gate)
            {
                var key = "refund:" + b.IdempotencyKey;
                if (_done.TryGetValue(key, out var first)) return Ok((CardMove)first with { Repeat = true });
                var c = Card(code);
                if (c == null) return Fail(404, "Карта не найдена");
                if (b.Amount <= 0) return Fail(422, "Сумма должна быть больше нуля");
                c.Balance = Math.Round(c.Balance + b.Amount, 2);
                var res = new CardMove(c.Balance, null, b.Amount, false);
                _done[key] = res;
                return Ok(res);
            }
        });
    }

    void MapReservations(RouteGroupBuilder st)
    {
        st.MapGet("/reservations", () => { lock (_gate) return Ok(Data.Reservations.Where(r => r.Status is "booked" or "seated").OrderBy(r => r.ReservedAt).ToList()); });
        st.MapPost("/reservations", (Reservation b) =>
        {
            if (string.IsNullOrWhiteSpace(b.GuestName)) return Fail(422, "Укажите имя гостя");
            if (!DateTime.TryParse(b.ReservedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)) return Fail(422, "Неверное время брони");
            if (b.GuestsCount <= 0) b.GuestsCount = 1;
            if (b.DurationMin <= 0) b.DurationMin = 120;
            lock (_gate)
            {
                bool busy = Data.Reservations.Any(r => r.Status is "booked" or "seated" && r.TableLabel == b.TableLabel && !string.IsNullOrEmpty(b.TableLabel)
                    && DateTime.TryParse(r.ReservedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var ra)
                    && at < ra.AddMinutes(r.DurationMin) && ra < at.AddMinutes(b.DurationMin));
                if (busy) return Fail(409, "Стол уже забронирован на это время");
                b.Id = ++_nextReservation; b.Status = "booked";
                b.ReservedAt = at.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                Data.Reservations.Add(b);
                return Ok(new { b.Id });
            }
        });
        st.MapPost("/reservations/{id:long}/status", (long id, JsonElement b) =>
        {
            var s = Str(b, "status");
            if (s is not ("booked" or "seated" or "cancelled" or "no_show")) return Fail(422, "Неизвестный статус: " + s);
            lock (_gate)
            {
                var r = Data.Reservations.FirstOrDefault(x => x.Id == id);
                if (r == null) return Fail(404, "Бронь не найдена");
                if (r.Status == "cancelled") return Fail(409, "Бронь отменена");
                r.Status = s;
                return Ok(r);
            }
        });
    }

    void MapApprovals(WebApplication app, RouteGroupBuilder st)
    {
        Approval? Find(long id)
        {
            var a = _approvals.FirstOrDefault(x => x.Id == id);
            if (a is { Status: "pending" } && DateTime.Now >= a.Expires) a.Status = "expired";
            return a;
        }
        IResult Decide(long id, string? decision, string by, string via, string? reason)
        {
            if (decision is not ("approved" or "rejected")) return Fail(422, "Решение: approved или rejected");
            lock (_gate)
            {
                var a = Find(id);
                if (a == null) return Fail(404, "Запрос не найден");
                if (a.Status != "pending") return Fail(409, "Запрос уже закрыт: " + a.Status);
                a.Status = decision; a.DecidedByName = by; a.DecidedVia = via; a.DecidedReason = reason;
                return Ok(a);
            }
        }
        st.MapPost("/approvals", (ApprovalBody b) =>
        {
            if (string.IsNullOrWhiteSpace(b.OperationType)) return Fail(422, "Не указана операция");
            lock (_gate)
            {
                var same = b.Crid == null ? null : _approvals.FirstOrDefault(a => a.ClientRequestId == b.Crid);
                if (same != null) return Ok(Find(same.Id));
                var exp = DateTime.Now + ApprovalTtl;
                var a = new Approval
                {
                    Id = ++_nextApproval, ClientRequestId = b.Crid, OperationType = b.OperationType, Reason = b.Reason, Cashier = b.Cashier,
                    Expires = exp, ExpiresAt = exp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                };
                _approvals.Add(a);
                return Ok(a);
            }
        });
        st.MapGet("/approvals/{id:long}", (long id) => { lock (_gate) return Find(id) is { } a ? Ok(a) : Fail(404, "Запрос не найден"); });
        st.MapPost("/approvals/{id:long}/offline-override", (long id, DecideBody b) =>
        {
            var m = Data.Staff.FirstOrDefault(s => s.Pin == b.ManagerPin && (s.Role is "admin" or "manager"));
            return m == null ? Fail(403, "Неверный PIN управляющего") : Decide(id, b.Decision, m.Name, "offline_pin", b.Reason);
        });
        // Control path of the stand-in: the manager's decision, as the marketplace's back office would send it.
        app.MapPost("/stub/approvals/{id:long}/decide", (long id, DecideBody b) => Decide(id, b.Decision, b.By ?? "Менеджер", "web", b.Reason));
    }

    // ── «Честный ЗНАК» and the local marking module ──
    void MapMarking(WebApplication app)
    {
        IResult Check(CodesBody b) => Results.Json(new
        {
            code = 0,
            codes = b.Codes.Select(cis =>
            {
                var m = Data.Marking.Codes.FirstOrDefault(x => x.Cis == cis);
                return new
                {
                    cis, found = m != null, valid = m != null, verified = m != null, realizable = m?.Status == "ok",
                    sold = m?.Status == "sold", isBlocked = m?.Status == "blocked",
                };
            }),
        }, Camel);
        app.MapPost("/api/v4/true-api/codes/check", (HttpContext c, CodesBody b) =>
            c.Request.Headers["X-API-KEY"] == Data.Marking.ApiKey ? Check(b) : Results.Json(new { code = 401, description = "Неверный ключ" }, Camel, statusCode: 401));
        app.MapGet("/api/v4/true-api/cdn/info", (HttpContext c) =>
            Results.Json(new { code = 0, hosts = new[] { new { host = c.Request.Scheme + "://" + c.Request.Host } } }, Camel));
        app.MapPost("/api/v1/cis/check", (HttpContext c, CodesBody b) =>
        {
            var want = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Data.Marking.LocalLogin + ":" + Data.Marking.LocalPassword));
            return c.Request.Headers.Authorization.ToString() == want ? Check(b) : Results.StatusCode(401);
        });
    }
}
