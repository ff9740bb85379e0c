/*
 * Wraps the point-of-sale server's HTTP API. Each call builds a relative path and an optional body
 * and goes through one of three helpers. Send handles JSON calls and classifies failures, SendEtag
 * handles conditional polling of incoming orders, and GetRawAsync returns the plain response text.
 * All helpers share one HttpClient, the BaseUrl and Token properties, and the Json options.
 * FlexibleErrorConverter reads an error field that may arrive either as a string or as an object.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelmeVio;

/// <summary>Обёртка над API сервера кассы.</summary>
public static class Api
{
    /// <summary>
    /// Every helper combines this with the request path by trimming trailing slashes and inserting
    /// one '/'. A value with or without a trailing slash therefore yields the same URL.
    /// </summary>
    public static string BaseUrl { get; set; } = "https://mimeto.ru";
    /// <summary>
    /// When null or empty, requests go out without an Authorization header. Otherwise every request
    /// carries it as a Bearer token.
    /// </summary>
    public static string? Token { get; set; }

    /// <summary>
    /// Request and response bodies use these options. CLR names map to snake_case and are matched
    /// case-insensitively, numbers quoted as strings still parse, and null properties are left out
    /// when writing. For example, CafeCancelAsync with a null reason sends "{}".
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new FlexibleBoolConverter() },
    };

    /// <summary>
    /// One client is shared by all requests. A request still pending after 20 seconds throws, and
    /// Send turns that into a NetworkError envelope.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Null or empty input returns "" rather than null. Anything starting with "http" is returned
    /// unchanged. A bare file name such as "a.jpg" becomes BaseUrl plus "/assets/uploads/a.jpg".
    /// </summary>
    public static string? ImageUrl(string? path) =>
        string.IsNullOrEmpty(path) ? "" : path.StartsWith("http") ? path : BaseUrl.TrimEnd('/') + "/assets/uploads/" + path;

    /// <summary>
    /// Never throws. Both HTTP error statuses and transport exceptions come back as an envelope
    /// with Ok false, so callers branch on Ok, NetworkError, HttpStatus and ParsedJson.
    /// </summary>
    private static async Task<Envelope<T>> Send<T>(HttpMethod method, string path, object? body = null)
    {
        try
        {
            using var req = new HttpRequestMessage(method, BaseUrl.TrimEnd('/') + "/" + path);
            if (!string.IsNullOrEmpty(Token))
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            // Calls without a body, such as CafeCookAsync, send no Content at all.
            if (body != null)
            {
                // Serializing by the runtime type keeps every property of anonymous objects and of
                // bodies passed as object. Serializing by the static type object would write no
                // properties.
                var x = JsonSerializer.Serialize(body, body.GetType(), Json);
                req.Content = new StringContent(x, Encoding.UTF8, "application/json");
            }
            using var res = await Http.SendAsync(req);

            // Тело разбирается как JSON независимо от HTTP-кода; код и признак
            // успешного разбора сохраняются в ответе.
            Envelope<T>? env = null;
            var parsed = false;
            try
            {
                await using var stream = await res.Content.ReadAsStreamAsync();
                env = await JsonSerializer.DeserializeAsync<Envelope<T>>(stream, Json);
                // A literal JSON null body deserializes to null, so it counts as unparsed, the
                // same as a thrown parse error.
                parsed = env != null;
            }
            catch { /* пустое/некорректное тело — ниже ошибка по HTTP-коду */ }

            // Without this fallback the caller would receive null. This envelope always has Ok
            // false and carries the status code in its Error text.
            env ??= new Envelope<T> { Ok = false, Error = "Пустой ответ (" + (int)res.StatusCode + ")" };
            env.HttpStatus = (int)res.StatusCode;
            env.ParsedJson = parsed;
            // For example, a 404 with a JSON error body is parsed and stays a normal API error,
            // while a 404 with an HTML page is flagged as a network error. A 400 with JSON is an
            // API error, and any 503 is a network error.
            var st = env.HttpStatus;
            // Явный HTTP-отказ (5xx, 429, 408) или ошибка 4xx без JSON-тела
            // считается сетевой ошибкой.
            if (st >= 500 || st == 429 || st == 408 || (!parsed && st >= 400))
                env.NetworkError = true;
            return env;
        }
        catch (Exception ex)
        {
            // This catch covers timeouts, DNS and connection failures, and any other exception
            // thrown while building or sending the request.
            return new Envelope<T> { Ok = false, NetworkError = true, Error = "Нет связи с сервером: " + ex.Message };
        }
    }

    // ─── Вход кассира ────────────────────────────────────────────────
    public static Task<Envelope<StationLoginData>> LoginAsync(string login, string password, int? shopId = null)
    {
        // Новый вход — новое окно кассы: его первый опрос заказов получает полный список.
        Etags.Clear();
        // ShopId is nullable, and a null value is omitted from the JSON instead of being sent as
        // null.
        return Send<StationLoginData>(HttpMethod.Post, "api/v1/seller/pos/login",
            new LoginReq { Login = login, Password = password, ShopId = shopId });
    }

    /// <summary>
    /// This GET sends no body and relies only on the Bearer token currently set.
    /// </summary>
    public static Task<Envelope<StationCheckData>> CheckAsync() =>
        Send<StationCheckData>(HttpMethod.Get, "api/v1/station/check");

    /// <summary>
    /// The anonymous property names are already snake_case, so shop_id, lat, lng and subtotal
    /// appear in the JSON exactly as written.
    /// </summary>
    public static Task<Envelope<DeliveryQuote>> DeliveryQuoteAsync(int shopId, double lat, double lng, double subtotal) =>
        Send<DeliveryQuote>(HttpMethod.Post, "api/v1/delivery/quote",
            new { shop_id = shopId, lat, lng, subtotal });

    // ─── Кафе: подсказки адреса и жизненный цикл заказа ──────────────
    public static Task<Envelope<List<AddrSuggest>>> AddressSuggestAsync(string q) =>
        Send<List<AddrSuggest>>(HttpMethod.Get, "api/address/suggest?q=" + Uri.EscapeDataString(q));

    /// <summary>
    /// CafeCookAsync, CafeIssueAsync and CafeCancelAsync share one URL pattern: the order id is
    /// appended to the path, followed by the action name.
    /// </summary>
    public static Task<Envelope<object>> CafeCookAsync(long id) =>
        Send<object>(HttpMethod.Post, "api/v1/station/cafe/orders/" + id + "/cook");

    public static Task<Envelope<object>> CafeIssueAsync(long id) =>
        Send<object>(HttpMethod.Post, "api/v1/station/cafe/orders/" + id + "/issue");

    /// <summary>
    /// When reason is null, it is dropped by the options and the server receives an empty object.
    /// </summary>
    public static Task<Envelope<object>> CafeCancelAsync(long id, string? reason) =>
        Send<object>(HttpMethod.Post, "api/v1/station/cafe/orders/" + id + "/cancel", new { reason });

    /// <summary>Оплата кафе-заказа на кассе.</summary>
    public static Task<Envelope<object>> CafePayAsync(long id, string method, double paidCash = 0, double paidCard = 0) =>
        Send<object>(HttpMethod.Post, "api/v1/station/cafe/orders/" + id + "/pay",
            new { payment_method = method, paid_cash = paidCash, paid_card = paidCard });

    /// <summary>Наличные, полученные от курьера по заказу.</summary>
    public static Task<Envelope<CourierCashResult>> CafeCourierCashAsync(long id, double taken) =>
        Send<CourierCashResult>(HttpMethod.Post, "api/v1/station/cafe/orders/" + id + "/courier-cash",
            new { taken });

    /// <summary>Очередь курьерских сдач.</summary>
    public static Task<Envelope<List<CourierHandover>>> CourierHandoversAsync() =>
        Send<List<CourierHandover>>(HttpMethod.Get, "api/v1/station/courier-handovers");

    /// <summary>Подтвердить сдачу курьера.</summary>
    public static Task<Envelope<CourierHandoverResult>> ConfirmCourierHandoverAsync(
        long id, double taken, string? note = null) =>
        Send<CourierHandoverResult>(HttpMethod.Post,
            "api/v1/station/courier-handovers/" + id + "/confirm",
            new { taken, note });

    /// <summary>Настройки кафе: сборщик и учёт наличных курьера в кассе.</summary>
    public static Task<Envelope<CafeSettings>> SetCafeSettingsAsync(bool pickerEnabled, bool courierCashToTill) =>
        Send<CafeSettings>(HttpMethod.Put, "api/v1/station/cafe-settings",
            new { picker_enabled = pickerEnabled, courier_cash_to_till = courierCashToTill });

    /// <summary>Создать кафе-заказ с кассы.</summary>
    public static Task<Envelope<OrderResult>> CreateCafeOrderAsync(CafeOrderReq req) =>
        Send<OrderResult>(HttpMethod.Post, "api/v1/station/cafe/orders", req);

    /// <summary>Предпросмотр акций для корзины.</summary>
    public static Task<Envelope<PromoPreview>> PromoPreviewAsync(PromoPreviewReq req) =>
        Send<PromoPreview>(HttpMethod.Post, "api/v1/station/promo-preview", req);

    /// <summary>
    /// The menu and product calls below use the kiosk paths under the station prefix.
    /// </summary>
    public static Task<Envelope<KioskMenu>> GetMenuAsync() =>
        Send<KioskMenu>(HttpMethod.Get, "api/v1/station/kiosk/menu");

    public static Task<Envelope<ProductDetail>> GetProductAsync(int id) =>
        Send<ProductDetail>(HttpMethod.Get, "api/v1/station/kiosk/product/" + id);

    /// <summary>Сопутствующие товары.</summary>
    public static Task<Envelope<List<Product>>> GetRecommendedAsync(int productId) =>
        Send<List<Product>>(HttpMethod.Get, "api/v1/products/" + productId + "/recommended");

    /// <summary>Сырой ответ сервера строкой.</summary>
    public static async Task<string> GetRawAsync(string path)
    {
        // Unlike Send, this path has its leading slash trimmed, so both "/x" and "x" work. The
        // body text is returned whatever the status code is.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl.TrimEnd('/') + "/" + path.TrimStart('/'));
            if (!string.IsNullOrEmpty(Token)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            using var res = await Http.SendAsync(req);
            // A failed request also returns a string here, the error prefix plus the exception
            // message, so callers receive text in both cases.
            return await res.Content.ReadAsStringAsync();
        }
        catch (Exception ex) { return "Ошибка запроса: " + ex.Message; }
    }

    /// <summary>
    /// Kiosk orders and the station warehouse calls below go through Send and differ only in path
    /// and body type.
    /// </summary>
    public static Task<Envelope<OrderResult>> CreateOrderAsync(OrderReq req) =>
        Send<OrderResult>(HttpMethod.Post, "api/v1/station/kiosk/orders", req);

    public static Task<Envelope<StationReturnResult>> StationReturnAsync(StationReturnReq req) =>
        Send<StationReturnResult>(HttpMethod.Post, "api/v1/station/returns", req);

    public static Task<Envelope<List<StationStockRow>>> GetStationStockAsync() =>
        Send<List<StationStockRow>>(HttpMethod.Get, "api/v1/station/kiosk/warehouse/stock");

    public static Task<Envelope<StationDocResult>> PostStationDocAsync(StationDocReq req) =>
        Send<StationDocResult>(HttpMethod.Post, "api/v1/station/kiosk/warehouse/document", req);

    /// <summary>
    /// The phone number is escaped because it may contain '+' or spaces that would otherwise
    /// corrupt the path.
    /// </summary>
    public static Task<Envelope<CustomerInfo>> GetCustomerBonusAsync(string phone) =>
        Send<CustomerInfo>(HttpMethod.Get, "api/v1/station/kiosk/customer/" + Uri.EscapeDataString(phone));

    /// <summary>Клиент по коду карты лояльности.</summary>
    public static Task<Envelope<CustomerInfo>> GetCustomerByCardAsync(string code) =>
        Send<CustomerInfo>(HttpMethod.Get, "api/v1/station/kiosk/customer-by-card/" + Uri.EscapeDataString(code));

    // ─── Входящие заказы ─────────────────────────────────────────────
    // Опрос с ETag: клиент запоминает тег по пути запроса и со второго
    // запроса шлёт If-None-Match.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> Etags = new();

    /// <summary>
    /// Not-modified responses are detected before any body is read. Unlike Send, this helper does
    /// not classify HTTP error statuses as NetworkError.
    /// </summary>
    private static async Task<Envelope<T>> SendEtag<T>(string path)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl.TrimEnd('/') + "/" + path);
            if (!string.IsNullOrEmpty(Token))
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            // The cache key is the exact path string, so "a" and "/a" would be stored separately.
            // GetIncomingOrdersAsync trims the leading slash before calling, which makes those two
            // forms share one entry.
            if (Etags.TryGetValue(path, out var e) && !string.IsNullOrEmpty(e))
                req.Headers.TryAddWithoutValidation("If-None-Match", e);
            using var res = await Http.SendAsync(req);
            // A 304 skips deserialization and returns Ok with NotModified and no data. HttpStatus
            // is left unset here, so callers should test NotModified.
            if (res.StatusCode == System.Net.HttpStatusCode.NotModified)
                return new Envelope<T> { Ok = true, NotModified = true };
            var tag = res.Headers.ETag?.Tag;
            // The tag is stored exactly as the header parsed it, quotes included, and echoed back
            // verbatim on the next poll. The entry is replaced only when the server sends a tag.
            if (!string.IsNullOrEmpty(tag)) Etags[path] = tag;
            // Пустой ответ — не NullReference, а понятная ошибка.
            var env = JsonSerializer.Deserialize<Envelope<T>>(await res.Content.ReadAsStringAsync(), Json)
                   ?? new Envelope<T> { Ok = false, Error = "Пустой ответ (" + (int)res.StatusCode + ")" };
            // The status is recorded here, but unlike Send, no error status sets NetworkError.
            env.HttpStatus = (int)res.StatusCode;
            return env;
        }
        catch (Exception ex)
        {
            return new Envelope<T> { Ok = false, NetworkError = true, Error = "Нет связи с сервером: " + ex.Message };
        }
    }

    /// <summary>Входящие заказы (запрос с ETag).</summary>
    public static Task<Envelope<List<IncomingOrder>>> GetIncomingOrdersAsync(string path) =>
        SendEtag<List<IncomingOrder>>(path.TrimStart('/'));

    /// <summary>Принять заказ; basePath — базовый путь заказов.</summary>
    public static Task<Envelope<object>> AcceptOrderAsync(string basePath, long id) =>
        Send<object>(HttpMethod.Post, basePath.TrimStart('/').TrimEnd('/') + "/" + id + "/accept");

    // ─── Чат заказа ──────────────────────────────────────────────────
    public static Task<Envelope<List<OrderChatMsg>>> GetOrderChatAsync(long id, long afterId = 0) =>
        Send<List<OrderChatMsg>>(HttpMethod.Get, "api/v1/station/orders/" + id + "/chat" + (afterId > 0 ? "?after_id=" + afterId : ""));

    /// <summary>
    /// The message is posted as {"message": ...}. GetOrderChatAsync adds after_id only when afterId
    /// is above 0, so 0 fetches the whole chat.
    /// </summary>
    public static Task<Envelope<object>> SendOrderChatAsync(long id, string message) =>
        Send<object>(HttpMethod.Post, "api/v1/station/orders/" + id + "/chat", new { message });

    /// <summary>Правка состава заказа; rev — версия заказа для оптимистичной блокировки.</summary>
    public static Task<Envelope<OrderEditResult>> EditOrderItemsAsync(long id, int? rev, List<OrderEditLine> items, string? reason = null) =>
        Send<OrderEditResult>(HttpMethod.Post, "api/v1/station/orders/" + id + "/items",
            new OrderEditReq { Rev = rev, Reason = reason, Items = items });

    /// <summary>Запись действия кассира в журнал аудита.</summary>
    public static Task<Envelope<object>> LogAuditAsync(string action, double? amount = null, long? orderId = null, string? note = null) =>
        Send<object>(HttpMethod.Post, "api/v1/station/audit", new { action, amount, order_id = orderId, note });

    /// <summary>Актуальная версия кассы для архитектуры процесса.</summary>
    public static Task<Envelope<PosVersion>> GetPosVersionAsync()
    {
        // Only a 32-bit process asks for "x86". Every other architecture, including Arm64, asks
        // for "x64".
        var arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture
                   == System.Runtime.InteropServices.Architecture.X86 ? "x86" : "x64";
        return Send<PosVersion>(HttpMethod.Get, "api/v1/pos/version?arch=" + arch);
    }

    /// <summary>Пинг состояния кассы на сервер.</summary>
    public static Task<Envelope<object>> HeartbeatAsync(string appVersion, string fnStatus, bool shiftOpen, int deferred, string? lastError) =>
        Send<object>(HttpMethod.Post, "api/v1/station/heartbeat",
            new { app_version = appVersion, fn_status = fnStatus, shift_open = shiftOpen, deferred, last_error = lastError });

    // ─── Подарочные карты ────────────────────────────────────────────
    /// <summary>Выпустить подарочную карту на сумму.</summary>
    public static Task<Envelope<GiftCardIssue>> GiftcardIssueAsync(double amount, bool pending = false) =>
        Send<GiftCardIssue>(HttpMethod.Post, "api/v1/station/giftcard/issue",
            new { amount, pending });

    /// <summary>Активировать карту.</summary>
    public static Task<Envelope<object>> GiftcardActivateAsync(string code) =>
        Send<object>(HttpMethod.Post, "api/v1/station/giftcard/" + Uri.EscapeDataString(code) + "/activate", new { });

    /// <summary>
    /// The card code is URL-escaped in this path and in the activate, redeem and refund paths.
    /// </summary>
    public static Task<Envelope<GiftCardInfo>> GiftcardCheckAsync(string code) =>
        Send<GiftCardInfo>(HttpMethod.Get, "api/v1/station/giftcard/" + Uri.EscapeDataString(code));

    /// <summary>Списать сумму с карты; без ключа идемпотентности создаётся новый.</summary>
    public static Task<Envelope<GiftCardRedeem>> GiftcardRedeemAsync(
        string code, double amount, long? orderId = null, string? idempotencyKey = null) =>
        Send<GiftCardRedeem>(HttpMethod.Post, "api/v1/station/giftcard/" + Uri.EscapeDataString(code) + "/redeem",
            new { amount, order_id = orderId, idempotency_key = idempotencyKey ?? Guid.NewGuid().ToString("N") });

    /// <summary>Вернуть сумму на карту.</summary>
    public static Task<Envelope<GiftCardRefund>> GiftcardRefundAsync(string code, double amount, string idempotencyKey, string? reason = null) =>
        Send<GiftCardRefund>(HttpMethod.Post, "api/v1/station/giftcard/" + Uri.EscapeDataString(code) + "/refund",
            new { amount, idempotency_key = idempotencyKey, reason });

    // ─── Брони кафе ──────────────────────────────────────────────────
    public static Task<Envelope<List<Reservation>>> ReservationsAsync() =>
        Send<List<Reservation>>(HttpMethod.Get, "api/v1/station/reservations");

    /// <summary>
    /// The body is any object and is serialized with its runtime type and the shared options.
    /// CreateApprovalAsync does the same.
    /// </summary>
    public static Task<Envelope<object>> ReservationCreateAsync(object body) =>
        Send<object>(HttpMethod.Post, "api/v1/station/reservations", body);

    /// <summary>
    /// The status string is passed through unchecked, and the server decides which values it
    /// accepts.
    /// </summary>
    public static Task<Envelope<object>> ReservationStatusAsync(long id, string status) =>
        Send<object>(HttpMethod.Post, "api/v1/station/reservations/" + id + "/status", new { status });

    // ─── Подтверждения ───────────────────────────────────────────────
    public static Task<Envelope<Approval>> CreateApprovalAsync(object body) =>
        Send<Approval>(HttpMethod.Post, "api/v1/station/approvals", body);

    /// <summary>
    /// GetApprovalAsync, CreateApprovalAsync and ApprovalOfflineOverrideAsync all return the same
    /// Approval shape, so a caller can poll by id after creating one. A redeem called without a key
    /// generates a fresh 32-hex-digit GUID on every call, so a retry only matches the first attempt
    /// if the caller passes the same key both times.
    /// </summary>
    public static Task<Envelope<Approval>> GetApprovalAsync(long id) =>
        Send<Approval>(HttpMethod.Get, "api/v1/station/approvals/" + id);

    /// <summary>Решение по подтверждению PIN-кодом руководителя.</summary>
    public static Task<Envelope<Approval>> ApprovalOfflineOverrideAsync(long id, string managerPin, string decision, string? reason) =>
        Send<Approval>(HttpMethod.Post, "api/v1/station/approvals/" + id + "/offline-override",
            new { manager_pin = managerPin, decision, reason });
}

/// <summary>Ошибка API бывает объектом {message: ...}, не просто строкой.</summary>
public class FlexibleErrorConverter : JsonConverter<string?>
{
    /// <summary>
    /// Whatever the token type, the whole JSON value must be consumed. JsonDocument.ParseValue
    /// advances the reader past objects and arrays, which keeps the rest of the envelope readable.
    /// </summary>
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                return reader.GetString();
            case JsonTokenType.StartObject:
                // For example, {"message":"no stock","code":3} yields "no stock", while {"code":3}
                // yields its raw JSON text. The document is disposed to return its pooled buffers,
                // and the string has already been extracted by then.
                using (var doc = JsonDocument.ParseValue(ref reader))
                    return doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                        ? m.GetString() : doc.RootElement.ToString();
            case JsonTokenType.Null:
                return null;
            // Any other token, such as a number or an array, returns its JSON text, for example 42
            // becomes "42".
            default:
                using (var doc = JsonDocument.ParseValue(ref reader))
                    return doc.RootElement.ToString();
        }
    }

    /// <summary>
    /// Writing never reproduces the object form: the error always goes back out as a plain JSON
    /// string or null.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        if (value == null) writer.WriteNullValue();
        else writer.WriteStringValue(value);
    }
}
