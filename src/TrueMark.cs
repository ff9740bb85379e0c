using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace PelmeVio;

/// <summary>
/// Проверка кода маркировки. Два пути:
/// • Онлайн — «Честный ЗНАК», POST /api/v4/true-api/codes/check с заголовком X-API-KEY (прямое HTTPS).
///   Хост — публичная CDN из списка (cdn01…cdn10.crpt.ru); если упёрлись — перебираем остальные;
///   список подтягивается с сервера не чаще раза в 6 часов.
/// • Локально — модуль маркировки, HTTP по Basic.
///
/// Решение дан/не дан — по признакам Found/Valid/Verified/Realizable/Sold/IsBlocked.
/// </summary>
public static class TrueMark
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    // ---- публичные CDN «Честного ЗНАКа» для ОНЛАЙН-проверки --------------------------------------

    /// <summary>Точка метаданных со списком CDN «Честного ЗНАКа». Формат: { "hosts": [ { "host": "https://cdnNN.crpt.ru", … } ] }.</summary>
    const string CdnInfoUrl = "https://cdn.crpt.ru/api/v4/true-api/cdn/info";

    /// <summary>Запасной список, если точка метаданных недоступна.</summary>
    static readonly string[] FallbackHosts =
    {
        "https://cdn01.crpt.ru", "https://cdn02.crpt.ru", "https://cdn03.crpt.ru", "https://cdn04.crpt.ru",
        "https://cdn05.crpt.ru", "https://cdn06.crpt.ru", "https://cdn07.crpt.ru", "https://cdn08.crpt.ru",
        "https://cdn09.crpt.ru", "https://cdn10.crpt.ru"
    };

    static readonly object HostLock = new();
    static string[] _hosts = FallbackHosts;
    static int _hostIdx;
    static DateTime _hostsFetched = DateTime.MinValue;
    static Task? _refreshing;

    sealed class CdnInfo
    {
        public int? Code { get; set; }
        public string? Description { get; set; }
        public List<CdnHost>? Hosts { get; set; }
    }
    sealed class CdnHost
    {
        public string? Host { get; set; }
    }

    /// <summary>Текущий CDN-хост (первый из списка; при отказах переключается на следующий).</summary>
    public static string CurrentHost
    {
        get { lock (HostLock) return _hosts.Length == 0 ? "" : _hosts[_hostIdx % _hosts.Length]; }
    }

    /// <summary>Переключиться на следующий CDN-хост.</summary>
    static void RotateHost()
    {
        lock (HostLock)
        {
            if (_hosts.Length == 0) return;
            _hostIdx = (_hostIdx + 1) % _hosts.Length;
        }
    }

    /// <summary>Освежить список CDN с /cdn/info — не чаще раза в 6 часов, без ожидания.</summary>
    static void RefreshHostsInBackground()
    {
        lock (HostLock)
        {
            if (_refreshing != null && !_refreshing.IsCompleted) return;
            if ((DateTime.UtcNow - _hostsFetched).TotalHours < 6) return;
            _hostsFetched = DateTime.UtcNow;
            _refreshing = Task.Run(FetchHostsAsync);
        }
    }

    static async Task FetchHostsAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(8000);
            using var req = new HttpRequestMessage(HttpMethod.Get, CdnInfoUrl);
            var key = App.Data.MarkApiKey;
            if (!string.IsNullOrWhiteSpace(key)) req.Headers.TryAddWithoutValidation("X-API-KEY", key);
            using var resp = await Http.SendAsync(req, cts.Token);
            if (!resp.IsSuccessStatusCode) return;
            var info = JsonSerializer.Deserialize<CdnInfo>(await resp.Content.ReadAsStringAsync(cts.Token), Json);
            var hosts = new List<string>();
            foreach (var h in info?.Hosts ?? new List<CdnHost>())
            {
                var hs = h.Host?.Trim().TrimEnd('/');
                if (!string.IsNullOrWhiteSpace(hs)) hosts.Add(hs);
            }
            if (hosts.Count == 0) return;
            lock (HostLock)
            {
                var current = _hosts.Length == 0 ? null : _hosts[_hostIdx % _hosts.Length];
                _hosts = hosts.ToArray();
                var pos = current == null ? -1 : Array.IndexOf(_hosts, current);
                _hostIdx = pos >= 0 ? pos : 0;
            }
        }
        catch { /* оставляем текущий/прошлый список */ }
    }

    /// <summary>Включена ли проверка (любой из режимов работы).</summary>
    public static bool Enabled => (App.Data.MarkCheckMode ?? "off") != "off";

    /// <summary>Проверить код, вернуть решение. Не бросает: ошибка связи = Unknown.</summary>
    public static async Task<MarkCheckResult> CheckAsync(string code)
    {
        var mode = App.Data.MarkCheckMode ?? "off";
        if (mode == "off" || string.IsNullOrWhiteSpace(code)) return new MarkCheckResult { Verdict = MarkVerdict.Off };

        int ms = (App.Data.MarkCheckTimeoutMs > 0 && App.Data.MarkCheckTimeoutMs <= 30000) ? App.Data.MarkCheckTimeoutMs.Value : 1500;
        string? onlineWhy = null;
        if (mode is "online" or "auto")
        {
            var on = await OnlineAsync(code, ms);
            if (on.Verdict != MarkVerdict.Unknown) return on;          // да / нет — нашли, дальше не идём
            if (mode == "online") return on;                           // только онлайн и связи не было
            onlineWhy = on.Reason;
        }
        if (mode is "local" or "auto")
        {
            var lc = await LocalAsync(code, Math.Max(ms, 3000));
            if (lc.Verdict == MarkVerdict.Unknown && onlineWhy != null)
                return MarkCheckResult.Dunno($"онлайн — {onlineWhy}; модуль — {lc.Reason}");
            return lc;
        }
        return MarkCheckResult.Dunno("Режим проверки не настроен");
    }

    // ---- онлайн: «Честный ЗНАК» (CDN-балансировка) ------------------------------------------------

    /// <summary>Проверить КМ через «Честный ЗНАК» /codes/check. При отказе сети или ошибке сервера
    /// (кроме 401/403) — смена хоста на следующий раз. Недоступность = Unknown.</summary>
    static async Task<MarkCheckResult> OnlineAsync(string code, int timeoutMs)
    {
        var key = App.Data.MarkApiKey;
        if (string.IsNullOrWhiteSpace(key))
            return MarkCheckResult.Dunno("Не задан ключ X-API-KEY для «Честного ЗНАКа»");

        var manual = !string.IsNullOrWhiteSpace(App.Data.MarkOnlineUrl);
        var host = CurrentHost;
        // Ручной URL — полный путь точки; по умолчанию — текущий хост + /codes/check.
        var url = manual ? App.Data.MarkOnlineUrl.Trim() : host + "/api/v4/true-api/codes/check";
        if (!manual) RefreshHostsInBackground();

        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.TryAddWithoutValidation("X-API-KEY", key);
            req.Content = new StringContent(JsonSerializer.Serialize(new { codes = new[] { code } }, Json), Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, cts.Token);
            var body = await resp.Content.ReadAsStringAsync(cts.Token);
            if (!resp.IsSuccessStatusCode)
            {
                int sc = (int)resp.StatusCode;
                if (!manual && sc != 401 && sc != 403) { RotateHost(); ForceRefreshHosts(); }
                return MarkCheckResult.Dunno($"«Честный ЗНАК» ответил {sc}" + (sc == 401 || sc == 403 ? " (проверьте ключ X-API-KEY)" : "") + (manual ? "" : $" (площадка {host})"));
            }
            return Judge(body, "онлайн");
        }
        catch (OperationCanceledException)
        {
            if (!manual) RotateHost();   // взять другой хост на следующий раз
            return MarkCheckResult.Dunno($"«Честный ЗНАК» не ответил за {timeoutMs} мс");
        }
        catch (Exception ex)
        {
            if (!manual) { RotateHost(); ForceRefreshHosts(); }
            return MarkCheckResult.Dunno("Нет связи с «Честным ЗНАКом»: " + ex.Message);
        }
    }

    /// <summary>Скачать список хостов заново прямо сейчас. Чтобы не долбить точку /cdn/info при
    /// каждой ошибке, не чаще чем раз в 10 минут — между этим используем уже полученный список.</summary>
    static void ForceRefreshHosts()
    {
        lock (HostLock)
        {
            if (_refreshing != null && !_refreshing.IsCompleted) return;            // уже идёт
            if ((DateTime.UtcNow - _hostsFetched).TotalMinutes < 10) return;        // слишком рано
            _hostsFetched = DateTime.UtcNow.AddHours(-6);   // метка «6 ч» обойдёт порог фонового обновления
        }
        RefreshHostsInBackground();
    }

    /// <summary>Разбор ответа /check по первому коду: Found/Valid/Verified/Realizable = false или
    /// IsBlocked/Sold = true → не дан, иначе — дан.</summary>
    static MarkCheckResult Judge(string body, string src)
    {
        CheckAnswer? ans;
        try { ans = JsonSerializer.Deserialize<CheckAnswer>(body, Json); }
        catch { return MarkCheckResult.Dunno("Ответ проверки неразборчив"); }

        var c = ans?.Codes is { Count: > 0 } ? ans.Codes[0] : null;
        if (c == null)
            return MarkCheckResult.Dunno("Проверка не вернула данных по коду");
        if (c.Found == false || c.Valid == false || c.Verified == false ||
            c.IsBlocked == true || c.Sold == true || c.Realizable == false)
            return MarkCheckResult.No("", src);
        return MarkCheckResult.Ok(src);
    }

    // ---- локально: модуль маркировки --------------------------------------------------------------

    /// <summary>Проверить КМ локальным модулем. Недоступность — Unknown,
    /// фискализация чека не останавливается.</summary>
    static async Task<MarkCheckResult> LocalAsync(string code, int timeoutMs)
    {
        var url = string.IsNullOrWhiteSpace(App.Data.MarkLocalUrl)
            ? "http://127.0.0.1:5995"
            : App.Data.MarkLocalUrl.TrimEnd('/');
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            using var req = new HttpRequestMessage(HttpMethod.Post, url + "/api/v1/cis/check");
            var login = string.IsNullOrWhiteSpace(App.Data.MarkLocalLogin) ? "admin" : App.Data.MarkLocalLogin;
            var pass = App.Data.MarkLocalPassword ?? "admin";
            var token = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{login}:{pass}"));
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", token);
            if (!string.IsNullOrWhiteSpace(App.Data.MarkFnNumber))
                req.Headers.TryAddWithoutValidation("X-ClientId", App.Data.MarkFnNumber);
            req.Content = new StringContent(JsonSerializer.Serialize(new { codes = new[] { code } }, Json), Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, cts.Token);
            var body = await resp.Content.ReadAsStringAsync(cts.Token);
            if (!resp.IsSuccessStatusCode)
                return MarkCheckResult.Dunno($"Локальный модуль ответил {(int)resp.StatusCode}" +
                    (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ? " (логин/пароль модуля)" : ""));
            return Judge(body, "локальный модуль");
        }
        catch (OperationCanceledException)
        {
            return MarkCheckResult.Dunno($"Локальный модуль не ответил за {timeoutMs} мс");
        }
        catch (Exception ex)
        {
            return MarkCheckResult.Dunno("Локальный модуль недоступен: " + ex.Message);
        }
    }

    // ---- Тестовая кнопка «Проверить настройки» ----------------------------------------------------

    /// <summary>Проверить включённые ветки пробным кодом.</summary>
    public static async Task<string> SelfTestAsync()
    {
        var mode = App.Data.MarkCheckMode ?? "off";
        if (mode == "off") return "Проверка маркировки выключена.";
        var sb = new StringBuilder();
        if (mode is "online" or "auto")
        {
            var r = await OnlineAsync("0100000000000000215Gf000000000", 4000);
            sb.AppendLine($"Онлайн: {(r.Verdict == MarkVerdict.Unknown ? "нет связи — " + r.Reason : "связь есть" + (string.IsNullOrWhiteSpace(App.Data.MarkOnlineUrl) ? $" (площадка {CurrentHost})" : ""))}");
        }
        if (mode is "local" or "auto")
        {
            var l = await LocalAsync("0100000000000000215Gf000000000", 4000);
            sb.AppendLine($"Локальный модуль: {(l.Verdict == MarkVerdict.Unknown ? "недоступен — " + l.Reason : "отвечает")}");
        }

        return sb.ToString().Trim();
    }

    // ---- JSON-модели (имена — как у «Честного ЗНАКа» и модуля) -----------------------------------

    sealed class CheckAnswer
    {
        public int? Code { get; set; }
        public string? Description { get; set; }
        public List<CisAnswer>? Codes { get; set; }
    }

    sealed class CisAnswer
    {
        public string? Cis { get; set; }
        public bool? Found { get; set; }
        public bool? Valid { get; set; }
        public bool? Verified { get; set; }
        public bool? Realizable { get; set; }
        public bool? Sold { get; set; }
        public bool? IsBlocked { get; set; }
        public bool? GrayZone { get; set; }
        public int? ErrorCode { get; set; }
        public string? ExpireDate { get; set; }
    }
}
