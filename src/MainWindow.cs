using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace PelmeVio;

public partial class MainWindow : Window
{
    // ── Меню и поиск ─────────────────────────────────────────────────────────

    private async Task LoadMenu()
    {
        // Нет ответа от сервера — продаём по кэшированному меню; без кэша — назад ко входу.
        var res = await Api.GetMenuAsync();
        KioskMenu? menu = null;
        if (res is { Ok: true, Data: { } })
        {
            menu = res.Data;
            App.Data.Menu = menu;                      // кэш меню — вход возможен оффлайн
            // Modifier details cached for the old menu may not match the new product ids, so they
            // are cleared along with _noMods.
            App.Data.ProductCache.Clear();            // кэш модификаторов относится к прежнему меню
            _noMods.Clear();                          // и список "без модификаторов" тоже
            Storage.Save(App.Data);
            _lastNetError = null;
            // Reaching the server proves the connection, but the status text can still show
            // offline while sales remain queued.
            SetOnline(true);                              // дошли по сети, значит связь есть
            // Остатки — с сервера, пока у кассы нет неотправленных продаж и документов.
            if (App.Data.Outbox.Count == 0 && App.Data.CafeOutbox.Count == 0 && App.Data.StockOutbox.Count == 0)
                await PullServerStockAsync(Inv.FirstWhId);
        }
        else if (App.Data.Menu is { } cached)
        {
            menu = cached;                            // нет сети — продаём по кэшированному меню
            // Only the cached path records the error. An offline start shows the reason in the
            // tooltip.
            _lastNetError = res?.Error;
            SetOnline(false);
        }
        else
        {
            MessageBox.Show(
                "Не удалось загрузить меню киоска.\n" +
                $"Ответ сервера: {res?.Error ?? "нет ответа (нет связи или эндпоинт недоступен)"}",
                "Mimeto Касса");
            BackToLogin();
            return;
        }

        if (!string.IsNullOrEmpty(menu.ShopName))
        {
            ShopNameText.Text = "🥚 " + menu.ShopName;
            App.Data.ShopName = menu.ShopName;   // для мульти-аккаунтной перезагрузки
        }
        ApplyRequisites(menu.Requisites);        // ← из меню, не из статического конфига
        // The stock index is built from the old menu, so it is invalidated before _all is rebuilt.
        Inv.InvalidateIndex();                   // новое меню — новый поиск остатков
        _all.Clear();
        foreach (var p in menu.Products)
        {
            var raw = string.IsNullOrEmpty(p.Photo) ? null : Api.ImageUrl(p.Photo);
            p.PhotoUrl = ImageCache.Resolve(raw);   // кэш-файл, если уже в офлайн-кэше
            _all.Add(p);
        }
        // Услуги сервера — тоже карточки (см. Product.FromService)
        foreach (var s in menu.Services ?? new List<ServiceOffer>())
        {
            // Services without an id or a name are skipped, so the card grid and _byId get no
            // empty or zero-id entries.
            if (s.Id > 0 && !string.IsNullOrWhiteSpace(s.Name))
                _all.Add(Product.FromService(s));
        }

        _byId.Clear();
        // Later entries overwrite earlier ones, so a service whose id matches a product replaces
        // that product in _byId.
        foreach (var p in _all) _byId[p.Id] = p;

        _cats = menu.Categories;
        ImageThumbConverter.Invalidate();            // новые фото — пересобрать миниатюры
        RenderCategories();
        RenderProducts();
        UpdateOnlineText();

        // Прогрев: модификаторы и фото — в кэш, чтобы работать и офлайн
        if (_online)
        {
            // Both prefetches run unawaited and swallow their own errors, so the menu appears
            // without waiting for them.
            _ = PrefetchModsAsync();
            _ = PrefetchImagesAsync();
        }
    }

    /// <summary>Фото меню: недостающие скачиваются в кэш, после прогрева
    /// миниатюры перерисовываются.</summary>
    private async Task PrefetchImagesAsync()
    {
        try
        {
            var urls = _all.Where(p => !string.IsNullOrEmpty(p.Photo))
                           .Select(p => Api.ImageUrl(p.Photo))
                           .Where(u => !string.IsNullOrEmpty(u))
                           .Distinct().ToList();
            if (urls.Count == 0) return;
            // Ничего не скачалось (нет сети) — не тратить RenderProducts
            if (await ImageCache.PrefetchAsync(urls) == 0) return;
            // Закэшенные фото снова видны офлайн — пересобрать миниатюры
            await Dispatcher.InvokeAsync(() =>
            {
                foreach (var p in _all)
                    p.PhotoUrl = ImageCache.Resolve(
                        string.IsNullOrEmpty(p.Photo) ? null : Api.ImageUrl(p.Photo));
                ImageThumbConverter.Invalidate();
                RenderProducts();
            });
        }
        catch { }
    }

    /// <summary>Догружает модификаторы блюд в кэш, не больше четырёх запросов одновременно.
    /// Кэшируется только удачный ответ с группами модификаторов.</summary>
    private async Task PrefetchModsAsync()
    {
        var todo = _all.Where(x => x.HasMods && !App.Data.ProductCache.ContainsKey(x.Id)).ToList();
        if (todo.Count == 0) return;

        // At most four product requests run at once, so the server is not flooded on a large menu.
        using var sem = new SemaphoreSlim(4);
        await Task.WhenAll(todo.Select(async p =>
        {
            await sem.WaitAsync();
            try
            {
                var d = await Api.GetProductAsync(p.Id);
                // Empty or failed replies are not cached, so those products are tried again next
                // time.
                if (d is { Ok: true, Data: { } } && d.Data.ModifierGroups.Count > 0)
                    lock (App.Data.ProductCache) App.Data.ProductCache[p.Id] = d.Data;
            }
            catch { }                                    // нет сети — попробуем в следующий раз
            finally { sem.Release(); }
        }));
        Storage.Save(App.Data);                          // в цикле не сохраняем: один раз на всё
    }

    // ── Синхронизация офлайн-продаж ──────────────────────────────────────────

    private void SetOnline(bool v)
    {
        // _wasOffline is only ever set here. It is cleared by FlushOutbox once a reload has
        // happened.
        if (!v) _wasOffline = true;
        _online = v;
    }

    /// <summary>Сколько записей реально ждут отправки: продажи, заказы кафе и оплаты кафе.</summary>
    private static int PendingToSendCount() =>
        (App.Data.Outbox?.Count ?? 0) + (App.Data.CafeOutbox?.Count ?? 0) + (App.Data.CafePayOutbox?.Count ?? 0);

    private void UpdateOnlineText()
    {
        // A storage error is shown and logged once per distinct message. Clearing the flag lets
        // the same error warn again if it comes back later.
        if (Storage.LastError is { } err && err != _shownStorageError)
        {
            _shownStorageError = err;
            PosToast.Warn(this, "Данные не сохраняются!", err + " · срочно вызовите поддержку", 12);
            Audit("storage_error", message: err);
        }
        else if (Storage.LastError is null)
        {
            _shownStorageError = null;
        }
        var pending = PendingToSendCount();
        // Причина последнего обрыва — в подсказку, а не в строку
        OnlineText.ToolTip = string.IsNullOrEmpty(_lastNetError) ? null : _lastNetError;

        // В очереди есть чеки — не "онлайн", даже если связь уже восстановлена
        if (_online && pending == 0)
        {
            OnlineText.Text = "● онлайн";
            OnlineText.Foreground = Hex("#3fd07e");
            OnlineText.FontWeight = FontWeights.Normal;
        }
        else
        {
            // Честно: касса работает, чеки в очереди
            OnlineText.Text = pending > 0
                ? "● офлайн · продажи идут · к отправке " + pending
                : "● офлайн · продажи идут";
            OnlineText.Foreground = Hex("#f0a81b");   // жёлтый: владелец должен заметить
            OnlineText.FontWeight = FontWeights.Bold; // «продажи идут» — это предупреждение, не успокоение
        }
    }

    private async Task FlushOutbox()
    {
        // This is a re-entrancy guard, not a lock. Overlapping calls on the UI thread return at
        // once instead of sending box[0] twice while an await is pending.
        if (_flushing) return;
        _flushing = true;
        bool sentAny = false;
        try
        {
            var box = App.Data.Outbox;
            while (box.Count > 0)
            {
                var res = await Api.CreateOrderAsync(box[0].Payload);
                if (res is { Ok: true })
                {
                    // The server id is written before RemoveAt, while box[0] still refers to this
                    // sale. The lookup needs the idempotency key, because a local shift order
                    // knows only its ServerOrderKey.
                    NoteServerOrderId(box[0].Payload.IdempotencyKey, res.Data?.OrderId);
                    box.RemoveAt(0);
                    SetOnline(true);
                    sentAny = true;
                }
                else
                {
                    // Обрыв связи: чек остаётся в очереди. Сбой сервера, повторяющийся
                    // MaxServerTries раз подряд, выводит чек из очереди с записью в журнал.
                    if (res is { NetworkError: true })
                    {
                        // A parsed 5xx other than 502, 503 or 504 counts as a server fault, not a
                        // lost connection. Such a response still carries NetworkError, so it must
                        // be checked here, before the branch that stops the pass.
                        if (IsPoisonFailure(res))
                        {
                            var failed = box[0];
                            // Tries lives on the queued item and is written to disk by the save at
                            // the end, so the count of consecutive server failures survives a
                            // restart. Only poison failures raise it; a plain connection drop
                            // leaves it unchanged. With MaxServerTries of 3, a sale that fails on
                            // three passes is dropped on the third.
                            if (++failed.Tries >= MaxServerTries)
                            {
                                Audit("sale_sync_failed",
                                    amount: box[0].Payload.PaidCash + box[0].Payload.PaidCard,
                                    orderId: box[0].LocalNumber,
                                    message: $"Маркетплейс не принял чек №{box[0].LocalNumber} после {MaxServerTries} попыток: {res.Error ?? "сбой сервера"}");
                                box.RemoveAt(0);   // очередь не встаёт
                                sentAny = true;
                                continue;
                            }
                        }
                        SetOnline(false);
                        // Nothing was sent, but the raised Tries must reach the disk, so sentAny
                        // is set only to force the save after the loop.
                        sentAny = true;            // счётчик попыток — на диск
                        break;
                    }
                    if (res is { Unauthorized: true })
                    {
                        SetOnline(false);
                        NotifyStationUnauthorized(res.Error);
                        break;                     // чек уйдёт после входа; очередь не трогаем
                    }
                    if (res is not null)
                        Audit("sale_sync_failed", amount: box[0].Payload.PaidCash + box[0].Payload.PaidCard,
                              orderId: box[0].LocalNumber,
                              message: $"Маркетплейс отклонил чек №{box[0].LocalNumber}: {res.Error ?? "отказ сервера"}");
                    // Every response that is not Ok, not a network error and not Unauthorized ends
                    // here. A null result is logged nowhere but is still removed from the queue.
                    box.RemoveAt(0);               // отказ сервера (напр. недостаток остатка)
                    SetOnline(true);
                    sentAny = true;
                }
            }
            // A failure partway through the loop still reaches this single save. Only an exception
            // skips it, and then the in-memory removals wait for the next save.
            if (sentAny) Storage.Save(App.Data);   // одной записью, а не на каждый чек
            // Sales go first. SaleStillQueued in FlushReturnOutbox checks Outbox and CafeOutbox,
            // so returns must run after both of those flushes, or a return could wait a whole
            // extra pass.
            await FlushAuditOutbox();
            await FlushCafeOutbox();
            await FlushReturnOutbox();
            await FlushGiftActivations();
            // The menu is reloaded only once per return from offline, and only when the pass ends
            // online after something was sent. _wasOffline is set by SetOnline(false) and cleared here.
            if (sentAny && _wasOffline && _online)
            {
                _wasOffline = false;
                await LoadMenu();          // вернулись в сеть — обновить остатки
            }
        }
        catch
        {
            SetOnline(false);
        }
        finally
        {
            _flushing = false;
            UpdateOnlineText();
        }
    }

    /// <summary>Сервер не принял сессию кассы. Одно окно за запуск: 401 приходит пачкой.
    /// Если сервер сообщил о блокировке магазина, вход не предлагаем.</summary>
    private void NotifyStationUnauthorized(string? serverError = null)
    {
        // One window per run: a batch of queued items all get 401. The flag is never reset in this
        // code.
        if (_unauthorizedNotified) return;
        _unauthorizedNotified = true;

        // Магазин заблокирован: вход не поможет, продажи на диске уйдут после разблокировки
        if (!string.IsNullOrEmpty(serverError) &&
            serverError.Contains("заблокирован", StringComparison.OrdinalIgnoreCase))
        {
            // BeginInvoke keeps MessageBox from blocking the flush loop that is running.
            Dispatcher.BeginInvoke(() => MessageBox.Show(
                $"{serverError}.\n\nСвязь кассы с сервером остановлена. Продажи, сделанные на кассе, СОХРАНЕНЫ и уйдут, когда магазин разблокируют.\n" +
                "Обратитесь в поддержку Mimeto.",
                "Магазин заблокирован", MessageBoxButton.OK, MessageBoxImage.Warning));
            return;
        }

        Dispatcher.BeginInvoke(() =>
            MessageBox.Show(
                "Сервер не принимает сессию этой кассы: она истекла или была завершена в кабинете.\n\n" +
                "Накопленные продажи СОХРАНЕНЫ и уйдут сами после повторного входа.\n" +
                "Войдите заново: Меню → Вход.",
                "Нужен повторный вход", MessageBoxButton.OK, MessageBoxImage.Warning));
    }

    /// <summary>Дописывает чеку смены ServerOrderId из ответа сервера. Ищет и в
    /// прошлых сменах: смена могла закрыться до синхронизации.</summary>
    private void NoteServerOrderId(string saleKey, int? orderId)
    {
        // orderId is null or 0 when the server reply had no id. Nothing is written, and later
        // returns match by the key instead.
        if (string.IsNullOrEmpty(saleKey) || orderId is not > 0) return;
        foreach (var sh in ShiftsForLookup())
            foreach (var o in sh.Orders)
                if (o.ServerOrderKey == saleKey) { o.ServerOrderId = orderId; return; }
    }

    private IEnumerable<Shift> ShiftsForLookup()
    {
        // The current shift comes first, then saved copies that are different objects, then
        // history from newest to oldest. The first match wins.
        if (_shift is not null) yield return _shift;
        if (App.Data.Shift is not null && !ReferenceEquals(App.Data.Shift, _shift)) yield return App.Data.Shift;
        if (App.Data.LastShift is not null && !ReferenceEquals(App.Data.LastShift, _shift)) yield return App.Data.LastShift;
        if (App.Data.ShiftHistory is { } h)
            for (int i = h.Count - 1; i >= 0; i--) yield return h[i];   // свежие первыми
    }

    // ── Возвраты маркетплейса и список активаций подарочных карт ────────────

    /// <summary>Возврат по чеку, синхронизированному с маркетплейсом: ставится в очередь
    /// возвратов (<c>FlushReturnOutbox</c>) с собственным ключом идемпотентности.</summary>
    private void QueueMarketplaceReturn(ShiftOrder o, List<ShiftLine> subset, double total, bool full)
    {
        // Чек сверяется по id заказа маркетплейса или по его ключу идемпотентности
        if (o.ServerOrderId is null or <= 0 && string.IsNullOrEmpty(o.ServerOrderKey))
            return;   // синхронизации с сервером не было — сверять не с чем

        App.Data.ReturnOutbox ??= new();
        App.Data.ReturnOutbox.Add(new PendingReturn
        {
            LocalNumber = o.Number,
            At = DateTime.Now,
            Payload = new StationReturnReq
            {
                IdempotencyKey = Guid.NewGuid().ToString("N"),   // ← идемпотентность
                OrderId = o.ServerOrderId,
                OrderIdempotencyKey = o.ServerOrderKey,
                Amount = Fmt.Wire(total),
                Full = full,
                Items = subset.Select(l => new StationReturnItem
                {
                    ProductId = l.ProductId,
                    Name = l.Name,
                    Qty = l.Qty,
                }).ToList(),
            },
        });
        Storage.Save(App.Data);
    }

    /// <summary>Продажа с этим ключом ещё в очереди: возврат по ней пока не отправляем,
    /// иначе сервер может получить возврат раньше продажи.</summary>
    private static bool SaleStillQueued(string key)
    {
        if (string.IsNullOrEmpty(key)) return false;   // с ключом продажи сверять нечем
        return App.Data.Outbox?.Any(x => x.Payload?.IdempotencyKey == key) == true
            || App.Data.CafeOutbox?.Any(x => x.Payload?.IdempotencyKey == key) == true;
    }

    /// <summary>Отложенные возвраты маркетплейса. Возврат уходит только после своей продажи.</summary>
    private async Task FlushReturnOutbox()
    {
        var box = App.Data.ReturnOutbox;
        if (box is not { Count: > 0 }) return;
        if (_flushingReturns) return;
        _flushingReturns = true;
        int sent = 0;
        try
        {
            // Снимок: элементы удаляются из списка по ходу
            foreach (var item in box.ToList())
            {
                // Продажа ещё не дошла до сервера — возврат подождёт
                if (SaleStillQueued(item.Payload.OrderIdempotencyKey)) continue;

                Envelope<StationReturnResult>? res = null;
                try { res = await Api.StationReturnAsync(item.Payload); } catch { }
                // A thrown call leaves res null and stops the pass. The return stays queued
                // without raising its Tries.
                if (res is null) break;                // обрыв — дозвониться позже
                if (res.Ok)
                {
                    if (res.Data?.NothingLeft ?? false)
                        Audit("refund_sync_failed", orderId: item.LocalNumber,
                              message: $"Возврат по чеку №{item.LocalNumber} не записан: по этому чеку в маркетплейсе уже всё возвращено");
                    if (res.Data is { OrderFound: false }
                        && !string.IsNullOrEmpty(item.Payload.OrderIdempotencyKey))
                    {
                        // Заказ известен только по ключу: он мог ещё не появиться на сервере — ждём сутки
                        if (item.Payload.OrderId is null && (DateTime.Now - item.At).TotalHours < 24)
                            continue;
                        Audit("refund_sync_failed", orderId: item.LocalNumber,
                              message: $"Возврат по чеку №{item.LocalNumber} не записан в маркетплейсе: заказ не найден за сутки");
                    }
                    box.Remove(item);
                    sent++;
                }
                else if (res.Unauthorized)
                {
                    SetOnline(false);
                    NotifyStationUnauthorized(res.Error);   // после входа уйдёт сам
                    break;
                }
                else if (res.NetworkError)
                {
                    if (IsPoisonFailure(res))
                    {
                        var failed = item;
                        if (++failed.Tries >= MaxServerTries)
                        {
                            Audit("refund_sync_failed", orderId: item.LocalNumber,
                                  message: $"Маркетплейс не принял возврат по чеку №{item.LocalNumber} после {MaxServerTries} попыток: {res.Error ?? "сбой сервера"}");
                            box.Remove(item);   // очередь не встаёт
                            sent++;
                            continue;
                        }
                    }
                    SetOnline(false);   // обрыв — дозвониться позже
                    // sent is raised only so the changed Tries is saved. No return left the queue.
                    sent++;             // счётчик попыток — на диск
                    break;
                }
                else
                {
                    Audit("refund_sync_failed", orderId: item.LocalNumber,
                          message: $"Маркетплейс не принял возврат по чеку №{item.LocalNumber}: {res.Error ?? "отказ сервера"}");
                    box.Remove(item);   // отказ сервера — слать тот же возврат бесполезно
                    sent++;
                }
            }
        }
        finally { _flushingReturns = false; }
        // The save runs after finally, so an exception thrown from the loop skips it.
        if (sent > 0) Storage.Save(App.Data);   // одной записью, независимо от того, чем закончился проход
    }

    /// <summary>Отложенные активации подарочных карт. Обрыв связи или нужный вход
    /// оставляют очередь целиком; отказ сервера записывается в журнал, и карта
    /// выводится из очереди.</summary>
    private async Task FlushGiftActivations()
    {
        var q = App.Data.GiftActivateOutbox;
        if (q is not { Count: > 0 }) return;
        int done = 0;
        while (q.Count > 0)
        {
            Envelope<object>? r = null;
            try { r = await Api.GiftcardActivateAsync(q[0]); } catch { }
            // Unlike the other queues, a gift activation has no try counter. Any network-flagged
            // response, 5xx included, stops the pass, and the card waits until the next one.
            if (r is null || r.NetworkError) break;          // обрыв — дозвониться позже, очередь целиком
            if (r.Unauthorized) { SetOnline(false); break; }      // нужен вход — не "карта отказала"
            if (!r.Ok)
                // Отказ сервера повтором не решается — в журнал
                Audit("giftcard_activate_failed", message:
                    $"Карта {q[0]} не включилась: {r.Error ?? "отказ сервера"}");
            // Reached for both Ok and a logged refusal. Either way the card leaves the queue.
            q.RemoveAt(0);
            done++;
        }
        if (done > 0) Storage.Save(App.Data);
    }

    /// <summary>Журнал кассы на сервер. Записи копятся и офлайн; касса при этом не встаёт.</summary>
    private async Task FlushAuditOutbox()
    {
        var box = App.Data.AuditOutbox;
        if (box is not { Count: > 0 }) return;
        int sent = 0;
        while (box.Count > 0)
        {
            var a = box[0];
            Envelope<object>? r = null;
            // The station's own time is appended to the note, because an entry sent late would
            // otherwise carry only the server's receive time.
            try { r = await Api.LogAuditAsync(a.Action, a.Amount, a.OrderId, $"{a.Note} · время кассы: {a.At:dd.MM.yyyy HH:mm:ss}"); } catch { }
            if (r is not { Ok: true })
            {
                if (r is { Unauthorized: true })
                {
                    SetOnline(false);
                    NotifyStationUnauthorized(r.Error);
                    break;                             // запись — в очереди, после входа доедет сама
                }
                // An audit entry has no retry limit. A lost connection keeps it at the head of the
                // queue indefinitely, and anything the server rejects is dropped without being
                // logged again.
                if (r is null or { NetworkError: true }) break;   // обрыв — дозвониться позже, очередь цела
                box.RemoveAt(0);                       // сервер её отверг (напр. неизвестный тип) — не держать очередь
                sent++;
                continue;
            }
            box.RemoveAt(0);
            sent++;
        }
        if (sent > 0) Storage.Save(App.Data);
    }

    private async Task SendOrQueueCafeOrder(CafeOrderReq req, int localNumber)
    {
        App.Data.CafeOutbox ??= new();
        var pending = new PendingCafeOrder { Payload = req, LocalNumber = localNumber, At = DateTime.Now };
        App.Data.CafeOutbox.Add(pending);
        // The order is saved to disk before sending. If the app crashes mid-request,
        // FlushCafeOutbox resends it under the same IdempotencyKey.
        Storage.Save(App.Data);          // сначала в очередь на диске, потом отправка
        try
        {
            var res = await Api.CreateCafeOrderAsync(req);
            if (res is { Ok: true })
            {
                NoteServerOrderId(req.IdempotencyKey, res.Data?.OrderId);
                // The shift is saved first, so ServerOrderId is already on disk when the order
                // leaves the queue. Later returns can then match by id.
                PersistShift();                 // ServerOrderId — в смену
                App.Data.CafeOutbox.Remove(pending);
                Storage.Save(App.Data);
                SetOnline(true);
            }
            else if (res is { Unauthorized: true })
            {
                NotifyStationUnauthorized(res.Error);   // чек остаётся в очереди
                SetOnline(false);
            }
            else if (res is { NetworkError: false })
            {
                // Отказ сервера — в журнал, из очереди
                Audit("sale_sync_failed", amount: req.Total, orderId: localNumber,
                    message: $"Маркетплейс не принял заказ кафе №{localNumber}: {res.Error ?? "отказ сервера"}");
                App.Data.CafeOutbox.Remove(pending);
                Storage.Save(App.Data);
                SetOnline(true);
            }
            else { SetOnline(false); return; }
        } catch { SetOnline(false); return; }
    }

    /// <summary>Оплата выставленного кафе-счёта: сначала в очередь, потом отправка,
    /// чтобы оплата дошла до сервера и после обрыва связи.</summary>
    private async Task SendOrQueueCafePay(long orderId, string method, double cash, double card)
    {
        App.Data.CafePayOutbox ??= new();
        var pending = new PendingCafePay
            { OrderId = orderId, Method = method, PaidCash = cash, PaidCard = card, At = DateTime.Now };
        App.Data.CafePayOutbox.Add(pending);
        // The payment is queued on disk before sending, as with cafe orders. A payment has no
        // idempotency key, so a reply lost after the server already accepted it can lead to the
        // payment being sent again.
        Storage.Save(App.Data);
        try
        {
            var res = await Api.CafePayAsync(orderId, method, cash, card);
            if (res is { Ok: true })
            {
                App.Data.CafePayOutbox.Remove(pending);
                Storage.Save(App.Data);
                SetOnline(true);
            }
            else if (res is { Unauthorized: true })
            {
                NotifyStationUnauthorized(res.Error);
                SetOnline(false);
            }
            else if (res is { NetworkError: false })
            {
                WarnCafePayRejected(orderId, cash + card, res);
                App.Data.CafePayOutbox.Remove(pending);
                Storage.Save(App.Data);
                SetOnline(true);
            }
            else SetOnline(false);
        }
        catch { SetOnline(false); }
    }

    /// <summary>Сбой сервера, а не связи: разобранный ответ с 5xx, кроме шлюзовых 502/503/504.</summary>
    private static bool IsPoisonFailure<T>(Envelope<T> r) =>
        r.ParsedJson && r.HttpStatus is >= 500 and not (502 or 503 or 504);

    /// <summary>Оплата кафе не принята маркетплейсом: запись в журнал, а на 409 — окно кассиру.</summary>
    private void WarnCafePayRejected(long orderId, double amount, Envelope<object> r)
    {
        // orderId is a long but is narrowed to int for the audit entry.
        Audit("pay_sync_failed", amount: amount, orderId: (int)orderId,
            message: $"Маркетплейс не принял оплату заказа #{orderId}: {r.Error ?? "отказ сервера"}");
        // 409 means the order was cancelled on the server. Money may already be taken, so the
        // cashier is told to refund it.
        if (r.HttpStatus == 409)
            Dispatcher.BeginInvoke(() => MessageBox.Show(
                $"Оплата заказа #{orderId} не записана: {r.Error ?? "заказ отменён"}.\n\nЕсли деньги уже получены — оформите возврат покупателю.",
                "Заказ отменён", MessageBoxButton.OK, MessageBoxImage.Warning));
    }

    private async Task FlushCafeOutbox()
    {
        // Заказы кафе, потом их оплаты. Обрыв связи оставляет запись в очереди; сбой сервера,
        // повторяющийся MaxServerTries раз подряд, выводит её из очереди с записью в журнал.
        var box = App.Data.CafeOutbox;
        if (box is { Count: > 0 })
        {
            while (box.Count > 0)
            {
                var it = box[0];
                Envelope<OrderResult>? res = null;
                try { res = await Api.CreateCafeOrderAsync(it.Payload); } catch { }
                if (res is { Ok: true })
                {
                    NoteServerOrderId(it.Payload.IdempotencyKey, res.Data?.OrderId);
                    PersistShift();         // ServerOrderId — в смену
                    box.Remove(it);
                    Storage.Save(App.Data);
                    SetOnline(true);
                }
                else if (res is { Unauthorized: true })
                {
                    SetOnline(false);
                    NotifyStationUnauthorized(res.Error);
                    break;
                }
                else if (res is null or { NetworkError: true })
                {
                    // A null result means the call threw. It is treated as a lost connection and
                    // never counted as a poison failure.
                    if (res is not null && IsPoisonFailure(res)
                        && ++it.Tries >= MaxServerTries)
                    {
                        Audit("sale_sync_failed", amount: it.Payload.Total, orderId: it.LocalNumber,
                              message: $"Маркетплейс не принял заказ кафе №{it.LocalNumber} после {MaxServerTries} попыток: {res.Error ?? "сбой сервера"}");
                        box.Remove(it);
                        Storage.Save(App.Data);
                        continue;
                    }
                    // This save only stores the raised Tries before the pass stops.
                    Storage.Save(App.Data);
                    SetOnline(false);
                    break;
                }
                else
                {
                    Audit("sale_sync_failed", amount: it.Payload.Total, orderId: it.LocalNumber,
                          message: $"Маркетплейс не принял заказ кафе №{it.LocalNumber}: {res.Error ?? "отказ сервера"}");
                    box.Remove(it);
                    Storage.Save(App.Data);
                    SetOnline(true);
                }
            }
        }
        var pay = App.Data.CafePayOutbox;
        if (pay is { Count: > 0 })
        {
            while (pay.Count > 0)
            {
                var it = pay[0];
                Envelope<object>? res = null;
                try { res = await Api.CafePayAsync(it.OrderId, it.Method, it.PaidCash, it.PaidCard); } catch { }
                if (res is { Ok: true })
                {
                    pay.Remove(it);
                    Storage.Save(App.Data);
                    SetOnline(true);
                }
                else if (res is { Unauthorized: true })
                {
                    SetOnline(false);
                    NotifyStationUnauthorized(res.Error);
                    break;
                }
                else if (res is null or { NetworkError: true })
                {
                    // A poison payment that hits the limit goes through the same warning as a
                    // refusal, including the 409 window, though a 5xx never matches 409.
                    if (res is not null && IsPoisonFailure(res) && ++it.Tries >= MaxServerTries)
                    {
                        WarnCafePayRejected(it.OrderId, it.PaidCash + it.PaidCard, res);
                        pay.Remove(it);
                        Storage.Save(App.Data);
                        continue;
                    }
                    Storage.Save(App.Data);
                    SetOnline(false);
                    break;
                }
                else
                {
                    // Отказ маркетплейса — повтор бесполезен; запись выводится из очереди
                    WarnCafePayRejected(it.OrderId, it.PaidCash + it.PaidCard, res);
                    pay.Remove(it);
                    Storage.Save(App.Data);
                    SetOnline(true);
                }
            }
        }
    }
}
