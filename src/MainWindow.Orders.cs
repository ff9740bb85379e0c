/*
 * Shows online orders as cards with action buttons, signals new ones by sound and blinking, and
 * moves an order into the receipt for payment. Each card button runs its server call, then polls
 * again and redraws. RenderOrdersView redraws only when a signature built from ids, statuses,
 * payment state, revision and unread chat count changes, so callers clear _ordersSig to force a
 * redraw. Courier cash shortfalls are remembered per order in _courierCashLeft, and confirmed
 * courier handovers are added to the shift total.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelmeVio;

/// <summary>Входящие заказы: панель заказов, сигнал, мигание кнопок, звуки.</summary>
public partial class MainWindow
{
    private bool _polling, _ordersOpen, _chatInit;
    /// <summary>
    /// _idlePolls counts consecutive unchanged polls for TunePoll.
    /// </summary>
    private int _chatUnreadTotal, _idlePolls;
    private bool _blinkOrders, _blinkChat, _blinkOn;
    /// <summary>
    /// One media player is created on first use and then reused.
    /// </summary>
    private MediaPlayer? _player;

    /// <summary>
    /// An empty setting falls back to the default station orders path.
    /// </summary>
    private string OrdersPath => string.IsNullOrEmpty(App.Data.OrdersPath) ? "api/v1/station/orders" : App.Data.OrdersPath;

    /// <summary>Опрос чаще, пока заказы меняются, и реже (до ×4), пока сервер отвечает «без изменений».</summary>
    private void TunePoll(bool changed)
    {
        _idlePolls = changed ? 0 : _idlePolls + 1;
        double baseSec = App.Data.LiteMode ? 8 : 3;
        // Integer division steps the multiplier every 20 unchanged polls: 0–19 gives ×1, 20–39
        // gives ×2, 40–59 gives ×3 and 60 or more gives ×4. With the 3 s base that is 3, 6, 9 and
        // 12 s, and in lite mode 8 up to 32 s.
        _orderTimer.Interval = TimeSpan.FromSeconds(baseSec * Math.Min(4, 1 + _idlePolls / 20));
    }

    /// <summary>Заказ ждёт, пока касса его примет.</summary>
    private static bool IsPending(IncomingOrder o) => o.Status is null or "" or "new" or "pending";

    /// <summary>Полная подпись в верхнем меню, короткая — под значком рельса.</summary>
    private static void SetBtnCaption(Button b, string full, string shortCaption)
    {
        // For a two-child panel (icon plus caption) only the caption text changes. Any other
        // content is replaced with the full text.
        if (b.Content is StackPanel { Children.Count: 2 } sp && sp.Children[1] is TextBlock cap) cap.Text = shortCaption;
        else b.Content = full;
    }

    /// <summary>null оставляет прежнее состояние кнопки.</summary>
    private void SetBlink(bool? orders, bool? chat)
    {
        if (orders.HasValue) _blinkOrders = orders.Value;
        if (chat.HasValue) _blinkChat = chat.Value;
        // The timer runs while either button blinks. When both stop, the timer stops and both
        // opacities reset.
        if (_blinkOrders || _blinkChat) { if (!_blink.IsEnabled) _blink.Start(); }
        else { _blink.Stop(); BtnOrders.Opacity = 1; BtnMessages.Opacity = 1; }
        // A button that stopped blinking is reset even while the other keeps the timer running, so
        // it never stays dimmed.
        if (!_blinkOrders) BtnOrders.Opacity = 1;
        if (!_blinkChat) BtnMessages.Opacity = 1;
    }

    private void BlinkTick()
    {
        // One shared phase flag keeps the two buttons blinking in step.
        _blinkOn = !_blinkOn;
        if (_blinkOrders) BtnOrders.Opacity = _blinkOn ? 0.35 : 1;
        if (_blinkChat) BtnMessages.Opacity = _blinkOn ? 0.35 : 1;
    }

    private void StartAlarm()
    {
        // A running alarm is not restarted, so repeated calls do not beep again right away.
        if (_alarm.IsEnabled) return;
        PlayBeep();
        _alarm.Start();
    }

    private void StopAlarm() => _alarm.Stop();

    private void PlayBeep() => PlaySound(App.Data.SoundFile, System.Media.SystemSounds.Exclamation);

    private void PlayChatBeep() => PlaySound(App.Data.ChatSoundFile, System.Media.SystemSounds.Asterisk);

    /// <summary>Файл из настроек, если он есть; иначе системный звук.</summary>
    private void PlaySound(string? file, System.Media.SystemSound fallback)
    {
        try
        {
            // The configured file is used only if it exists. Opening it by full path keeps a
            // relative setting working with Uri.
            if (!string.IsNullOrWhiteSpace(file) && System.IO.File.Exists(file))
            {
                _player ??= new MediaPlayer();
                _player.Open(new Uri(System.IO.Path.GetFullPath(file)));
                _player.Play();
                return;
            }
        }
        catch (Exception ex) { App.Log(ex); }
        // Reached when no file is set, the file is missing, or playback threw (the error is logged
        // first).
        fallback.Play();
    }

    private void BtnOrders_Click(object sender, RoutedEventArgs e)
    {
        _ordersOpen = !_ordersOpen;
        OrdersView.Visibility = _ordersOpen ? Visibility.Visible : Visibility.Collapsed;
        // Closing the panel returns focus to the search box.
        if (!_ordersOpen) { FocusSearch(); return; }
        // Открытая панель подтверждает увиденные заказы — сигнал смолкает.
        foreach (var o in _incoming.Where(IsPending)) _alarmedIds.Add(o.Id);
        StopAlarm();
        SetBlink(false, null);
        // Clearing the signature forces a redraw even if the orders did not change while the panel
        // was hidden.
        _ordersSig = "";
        RenderOrdersView();
    }

    private void BtnMessages_Click(object sender, RoutedEventArgs e)
    {
        // Opens the chat of the first order with unread messages. Without one it opens the orders
        // panel, and never closes it.
        var o = _incoming.FirstOrDefault(x => x.ChatUnread > 0);
        if (o == null)
        {
            if (!_ordersOpen) BtnOrders_Click(sender, e);
            return;
        }
        new OrderChatWindow(o.Id, o.Number) { Owner = this }.Show();
    }

    private void RenderOrdersView()
    {
        var sig = string.Join(";", _incoming.Select(o => o.Id + ":" + o.Status + ":" + o.PaymentStatus + ":" + o.Rev + ":" + o.ChatUnread));
        if (sig == _ordersSig) return;
        _ordersSig = sig;
        // A copy is rendered, so later changes to _incoming do not alter the list being shown.
        _ordersViewList = _incoming.ToList();
        OrdersList.Children.Clear();
        if (_ordersViewList.Count == 0)
            OrdersList.Children.Add(new TextBlock { Text = "Новых заказов нет", Foreground = Theme.Dim, FontSize = 16 });
        foreach (var o in _ordersViewList) OrdersList.Children.Add(OrderCard(o));
    }

    /// <summary>
    /// Unknown statuses are shown as their raw code.
    /// </summary>
    private static string StatusName(string? s) => s switch
    {
        "new" or "pending" or null or "" => "новый", "accepted" => "принят", "cooking" => "готовится",
        "issued" => "выдан", "cancelled" => "отменён", _ => s,
    };

    private Border OrderCard(IncomingOrder o)
    {
        var sp = new StackPanel();
        // The number is preferred over the id, giving a header such as "№17  ·  новый  ·  total  ·
        // не оплачен".
        var head = (o.Number != null ? "№" + o.Number : "#" + o.Id) + "  ·  " + StatusName(o.Status) + "  ·  " + Fmt.Money(o.Total)
                   + "  ·  " + (o.PaymentStatus == "paid" ? "оплачен" : "не оплачен") + (string.IsNullOrEmpty(o.Source) ? "" : "  ·  " + o.Source);
        sp.Children.Add(new TextBlock { Text = head, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = IsPending(o) ? Hex("#f0a81b") : Theme.Ink });
        // A blank phone, time or comment is left out of the info line.
        var info = string.Join("  ·  ", new[] { o.Type == "delivery" ? "доставка" : o.Type == "takeaway" ? "с собой" : "в зале", o.Phone, o.CreatedAt, o.Comment }.Where(x => !string.IsNullOrWhiteSpace(x)));
        sp.Children.Add(new TextBlock { Text = info, Foreground = Theme.Dim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 6) });
        // A changed quantity shows as "2 из 3"; the sum uses the current quantity, so 2 at 150
        // shows 300.
        foreach (var i in o.Items)
            sp.Children.Add(new TextBlock
            {
                Text = "• " + i.Name + (string.IsNullOrEmpty(i.Modifiers) ? "" : " (" + i.Modifiers + ")") + "  × " + i.Qty.ToString("0.###")
                       + (i.QtyOrdered > 0 && i.QtyOrdered != i.Qty ? " из " + i.QtyOrdered.ToString("0.###") : "") + "   " + Fmt.Money(i.Price * i.Qty),
                Foreground = Theme.Ink,
            });
        if (o.ChatUnread > 0) sp.Children.Add(new TextBlock { Text = "💬 " + o.ChatLast, Foreground = Hex("#f0a81b"), Margin = new Thickness(0, 4, 0, 0) });
        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Act adds a button that disables itself while its action runs, then polls and forces a
        // redraw by clearing the signature.
        void Act(string caption, bool primary, Func<Task> run)
        {
            var b = InvBtn(caption, primary);
            b.Margin = new Thickness(0, 0, 8, 6);
            b.Click += async (_, _) =>
            {
                b.IsEnabled = false;
                // The button is re-enabled in finally even when the action throws.
                try { await run(); } finally { b.IsEnabled = true; }
                _ordersSig = "";
                await PollOrders();
                RenderOrdersView();
            };
            row.Children.Add(b);
        }
        // Accept uses the configurable OrdersPath. The cafe steps below have their own calls and
        // appear only outside shop mode.
        if (IsPending(o)) Act("Принять", true, async () => Report(await Api.AcceptOrderAsync(OrdersPath, o.Id), "Заказ принят"));
        if (!Pricing.ShopMode)
        {
            // Cook appears for accepted, new and pending orders; Issue for accepted and cooking;
            // Cancel for anything not issued or cancelled.
            if (o.Status is "accepted" or "new" or "pending") Act("Готовить", false, async () => Report(await Api.CafeCookAsync(o.Id), "Передан на кухню"));
            if (o.Status is "accepted" or "cooking") Act("Выдать", false, async () => Report(await Api.CafeIssueAsync(o.Id), "Заказ выдан"));
            if (o.Status is not ("issued" or "cancelled"))
                Act("Отменить", false, async () =>
                {
                    var reason = Dialogs.AskText(this, "Отмена заказа", "Причина отмены:", "");
                    // A null reason aborts the cancel. An empty reason is still sent.
                    if (reason == null) return;
                    Report(await Api.CafeCancelAsync(o.Id, reason), "Заказ отменён");
                });
        }
        if (o.PaymentStatus != "paid")
            Act("Оплатить", false, async () =>
            {
                // Yes means cash, No means card, and Cancel aborts.
                var r = MessageBox.Show("Оплата заказа на " + Fmt.Money(o.Total) + ".\nДа — наличными, Нет — картой.", "Оплата", MessageBoxButton.YesNoCancel);
                if (r == MessageBoxResult.Cancel) return;
                TakeIntoCheck(o);
                // Payment runs only if the order actually entered the receipt, since TakeIntoCheck
                // can be refused.
                if (_editingIncomingId == o.Id) await Pay(r == MessageBoxResult.Yes ? "cash" : "card");
            });
        if (o.Type == "delivery" && o.CourierCashStatus == "pending") Act("Наличные курьера", false, () => CourierCashAsync(o));
        Act("В чек", false, () => { TakeIntoCheck(o); return Task.CompletedTask; });
        Act("Чат", false, () => { new OrderChatWindow(o.Id, o.Number) { Owner = this }.Show(); return Task.CompletedTask; });
        if (o.CanEdit) Act("Изменить состав", false, () => EditOrderAsync(o));
        sp.Children.Add(row);
        return new Border
        {
            Child = sp, Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 10), Background = Hex("#161a22"),
            BorderBrush = IsPending(o) ? Hex("#f0a81b") : Hex("#2a3038"), BorderThickness = new Thickness(1),
        };
    }

    private void Report(Envelope<object> r, string ok)
    {
        // A success shows a toast. A failure shows the server error or a default text.
        if (r.Ok) PosToast.Show(this, ok);
        else MessageBox.Show(r.Error ?? "Сервер не принял действие", "Заказ");
    }

    /// <summary>Позиции заказа — в текущий чек; оплата потом уйдёт как оплата этого заказа.</summary>
    private void TakeIntoCheck(IncomingOrder o)
    {
        // Existing lines are replaced only after confirmation. Refusing leaves both the receipt
        // and its order binding unchanged.
        if (_cart.Count > 0 && MessageBox.Show("В чеке уже есть позиции. Заменить их позициями заказа?", "В чек", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        _cart.Clear();
        foreach (var i in o.Items)
        {
            // Products missing from the local catalogue still become lines, named from the order
            // or as "#" plus the id.
            _byId.TryGetValue(i.ProductId, out var p);
            _cart.Add(new CartLine
            {
                Key = i.ProductId + "|" + i.Modifiers, ProductId = i.ProductId, Name = i.Name ?? p?.Name ?? "#" + i.ProductId,
                UnitPrice = i.Price, BasePrice = i.Price, ModsLabel = i.Modifiers ?? "", Unit = i.Unit ?? p?.Unit,
                QtyFractional = p?.QtyFractional == true, Qty = i.Qty, IsService = p?.IsService == true,
            });
        }
        // Delivery and service fee become extra lines so the receipt total includes them.
        if (o.DeliveryPrice > 0) _cart.Add(ServiceLine("delivery", "Доставка", o.DeliveryPrice));
        if (o.ServiceFee > 0) _cart.Add(ServiceLine("service_fee", "Сервисный сбор", o.ServiceFee));
        _editingIncomingId = o.Id;
        // The discount is tied to this order id (see IncomingDiscount). A zero discount clears it.
        _incomingDiscount = o.Discount > 0 ? (o.Id, o.Discount) : null;
        // The order type is copied only for the three known values.
        if (o.Type is "dine_in" or "takeaway" or "delivery") { _orderType = o.Type; UpdateOrderTypeButtons(); }
        _ordersOpen = false;
        OrdersView.Visibility = Visibility.Collapsed;
        UpdateTotal();
    }

    /// <summary>Наличные, которые курьер получил по заказу; недостача остаётся за заказом в _courierCashLeft.</summary>
    private async Task CourierCashAsync(IncomingOrder o)
    {
        // The default is the shortfall left from an earlier entry for this order, or else the
        // order total.
        var taken = Dialogs.AskNumber(this, "Наличные курьера", "Заказ №" + (o.Number ?? o.Id) + ": получено от курьера:", _courierCashLeft.TryGetValue(o.Id, out var left) ? left : o.Total);
        // Null, zero or a negative amount cancels.
        if (taken is not > 0) return;
        var r = await Api.CafeCourierCashAsync(o.Id, taken.Value);
        if (!r.Ok || r.Data == null) { MessageBox.Show(r.Error ?? "Сервер не принял сумму", "Наличные курьера"); return; }
        // A difference below −0.005 is a shortfall stored as a positive amount: expected 1000 and
        // taken 800 give −200, and 200 becomes the next default. Otherwise the entry is removed.
        if (r.Data.Diff < -0.005) _courierCashLeft[o.Id] = Math.Round(-r.Data.Diff, 2);
        else _courierCashLeft.Remove(o.Id);
        MessageBox.Show("Ожидалось: " + Fmt.Money(r.Data.Expected) + "\nПолучено: " + Fmt.Money(r.Data.Taken) + "\nРазница: " + Fmt.Money(r.Data.Diff), "Наличные курьера");
    }

    /// <summary>Сдачи курьеров: подтверждённая сумма идёт в смену (наличные в ящике).</summary>
    private async void CourierHandovers_Click(object sender, RoutedEventArgs e)
    {
        var r = await Api.CourierHandoversAsync();
        if (!r.Ok || r.Data == null) { MessageBox.Show(r.Error ?? "Сервер недоступен", "Сдачи курьеров"); return; }
        var win = new Window { Title = "Сдачи курьеров", Owner = this, Width = 560, SizeToContent = SizeToContent.Height, MaxHeight = 700,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Hex("#171a21"), Foreground = Theme.Ink };
        var root = new StackPanel { Margin = new Thickness(18) };
        if (r.Data.Count == 0) root.Children.Add(new TextBlock { Text = "Неподтверждённых сдач нет", Foreground = Theme.Dim });
        foreach (var h in r.Data)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            var ok = InvBtn("Подтвердить", true);
            DockPanel.SetDock(ok, Dock.Right);
            ok.Click += async (_, _) =>
            {
                // Confirmation needs an open shift because the amount is added to it.
                if (!_shift.Open) { MessageBox.Show(win, "Смена не открыта.", "Сдачи курьеров"); return; }
                var taken = Dialogs.AskNumber(win, "Сдача курьера", (h.Courier ?? "Курьер") + ": принято наличных:", h.AmountDeclared);
                if (taken is not > 0) return;
                // The button is disabled during the request against double confirmation, and
                // re-enabled only on failure.
                ok.IsEnabled = false;
                var c = await Api.ConfirmCourierHandoverAsync(h.Id, taken.Value);
                if (!c.Ok || c.Data == null) { ok.IsEnabled = true; MessageBox.Show(win, c.Error ?? "Сервер не принял сдачу", "Сдачи курьеров"); return; }
                // Rounded to two decimals to keep the running shift total free of float drift.
                _shift.CourierHandoverTotal = Math.Round(_shift.CourierHandoverTotal + c.Data.Taken, 2);
                PersistShift();
                Audit("courier_handover", c.Data.Taken, message: h.Courier);
                // The whole row is disabled after success, so it cannot be confirmed again in this
                // window.
                row.IsEnabled = false;
                MessageBox.Show(win, "Принято " + Fmt.Money(c.Data.Taken) + ", закрыто заказов: " + c.Data.OrdersSettled
                    + (c.Data.LeftUnallocated != 0 ? "\nНе распределено: " + Fmt.Money(c.Data.LeftUnallocated) : ""), "Сдачи курьеров");
            };
            row.Children.Add(ok);
            row.Children.Add(new TextBlock { Text = (h.Courier ?? "Курьер") + "  ·  заявлено " + Fmt.Money(h.AmountDeclared) + "\nЗаказы: " + string.Join(", ", h.Orders),
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            root.Children.Add(row);
        }
        win.Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        win.ShowDialog();
    }

    private async Task EditOrderAsync(IncomingOrder o)
    {
        var lines = new List<OrderEditLine>();
        foreach (var i in o.Items)
        {
            // One prompt per item. Closing a prompt skips that item.
            var q = Dialogs.AskNumber(this, "Состав заказа", i.Name + " — количество (0 — убрать):", i.Qty);
            if (q == null) continue;
            // Only changed quantities are sent, with negatives clamped to 0. An item without an id
            // is sent with id 0.
            if (Math.Abs(q.Value - i.Qty) > 1e-9) lines.Add(new OrderEditLine { Id = i.Id ?? 0, Qty = Math.Max(0, q.Value) });
        }
        // No changes means no request and no reason prompt.
        if (lines.Count == 0) return;
        var reason = Dialogs.AskText(this, "Состав заказа", "Причина изменения (увидит гость):", "");
        // The revision lets the server reject an edit to an order that changed meanwhile. A 409
        // reply is reported separately below.
        var r = await Api.EditOrderItemsAsync(o.Id, o.Rev, lines, reason);
        if (r.Ok)
        {
            PosToast.Show(this, "Состав заказа изменён", "Итого " + Fmt.Money(r.Data?.Total ?? 0));
            // The server may flag that the order was already paid at the old amount, which the
            // cashier must settle.
            if (r.Data?.PaidWarning == true)
                MessageBox.Show("Заказ уже оплачен по прежней сумме — оформите возврат или доплату.", "Состав заказа");
        }
        else if (r.HttpStatus == 409) MessageBox.Show(r.Error ?? "Заказ уже изменён — список обновлён, повторите правку.", "Состав заказа");
        else MessageBox.Show(r.Error ?? "Не удалось изменить заказ", "Состав заказа");
    }
}
