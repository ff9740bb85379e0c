/*
 * Runs the register's main window shell: it switches between cafe and shop views, builds category
 * buttons and product lists filtered by category and search text, recomputes the receipt total
 * with a server promotion preview, and manages the current cashier, permission checks, idle
 * locking and the action journal. Totals flow through UpdateTotal. It compares a signature of the
 * cart and customer inputs with the signature stored at the last preview, and restarts a debounce
 * timer when they differ. That timer calls RefreshPromoAsync, which stores the new preview and
 * signature and then calls UpdateTotal again. Most state changes are written to App.Data through
 * Storage.Save as soon as they happen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace PelmeVio;

/// <summary>Оболочка главного окна: режим, категории и карточки, итог, кассир и права, блокировка, журнал.</summary>
public partial class MainWindow
{
    private const int MaxServerTries = 3;
    /// <summary>Сколько строк показывает выбор товара.</summary>
    private const int RenderLimit = 300;

    /// <summary>
    /// Name of the table whose order is in the receipt. While it is set, leaving the window parks
    /// the receipt under it, and the receipt title shows it.
    /// </summary>
    private string? _activeTable;
    /// <summary>
    /// Id of the online order that TakeIntoCheck put into the receipt. It also decides whether
    /// _incomingDiscount still applies.
    /// </summary>
    private long? _editingIncomingId;
    /// <summary>Скидка онлайн-заказа, взятого в чек; действует, пока чек привязан к этому заказу.</summary>
    private (long Id, double Amount)? _incomingDiscount;
    /// <summary>
    /// The stored discount counts only while its order id equals _editingIncomingId. For example, a
    /// discount of (42, 150) gives 150 while order 42 is in the receipt, and 0 once the receipt is
    /// bound to another order or to none.
    /// </summary>
    private double IncomingDiscount => _incomingDiscount is { } d && d.Id == _editingIncomingId ? d.Amount : 0;
    private Shift _shift = new();
    /// <summary>
    /// _locked stops LockScreen from opening a second lock window while one is already showing.
    /// </summary>
    private bool _locked, _flushing, _flushingReturns, _wasOffline, _unauthorizedNotified;
    private string? _lastNetError, _shownStorageError;
    private string? _customerPhone, _customerEmail, _promoCode;
    /// <summary>
    /// The preview is trusted only while _promoSig equals the current PromoSignature().
    /// </summary>
    private PromoPreview? _promoPreview;
    private double _spendPoints;
    /// <summary>
    /// Both timers are created in StartPosServices. Until then UpdateTotal skips scheduling
    /// promotion previews because _promoTimer is null.
    /// </summary>
    private DispatcherTimer? _promoTimer, _hbTimer;
    /// <summary>
    /// Selected category id. Null means the "Все" (all) button is selected.
    /// </summary>
    private int? _catId;
    /// <summary>
    /// Staff record whose name equals _cashier, or null when that name is not in the staff list.
    /// </summary>
    private Cashier? _current;

    // ── режим и раскладка ──
    private void ApplyMode()
    {
        // Exactly one of the two views is visible. The layout is applied after the switch, and
        // categories and total are then redrawn for the new mode.
        bool shop = Pricing.ShopMode;
        CafeView.Visibility = shop ? Visibility.Collapsed : Visibility.Visible;
        ShopView.Visibility = shop ? Visibility.Visible : Visibility.Collapsed;
        PosLayout.Apply(this);
        RenderCategories();
        UpdateTotal();
    }

    /// <summary>Реквизиты точки с сервера — в поля шапки чека (пустые значения сервера не стирают свои).</summary>
    internal static void ApplyRequisites(StationRequisites? r)
    {
        // A null reply leaves the stored requisites untouched and skips the save.
        if (r == null) return;
        var d = App.Data;
        // A non-blank server value wins and is trimmed. For example, server "  Cafe  " becomes
        // "Cafe", while server "   " or null keeps the stored value.
        static string? Pick(string? server, string? own) => string.IsNullOrWhiteSpace(server) ? own : server.Trim();
        d.OrgName = Pick(r.OrgName, d.OrgName);
        d.OrgInn = Pick(r.Inn, d.OrgInn);
        d.OrgKpp = Pick(r.Kpp, d.OrgKpp);
        d.PointName = Pick(r.PointName, d.PointName);
        d.PointAddress = Pick(r.Address, d.PointAddress);
        d.PointPhone = Pick(r.Phone, d.PointPhone);
        Storage.Save(d);
    }

    // ── блокировка по простою ──
    private void ApplyIdleSetting()
    {
        // The timer is stopped first so an old interval never keeps running after the setting
        // changes. Zero or negative minutes leave idle locking off.
        _idleTimer.Stop();
        if (App.Data.IdleLockMinutes <= 0) return;
        _idleTimer.Interval = TimeSpan.FromMinutes(App.Data.IdleLockMinutes);
        _idleTimer.Start();
    }

    private void ResetIdle()
    {
        // Движение мыши приходит очень часто: таймер перезапускается не чаще раза в секунду.
        if ((DateTime.Now - _idleReset).TotalSeconds < 1) return;
        _idleReset = DateTime.Now;
        // Only an enabled timer is restarted, so mouse or keyboard activity never turns on idle
        // locking that the setting disabled.
        if (_idleTimer.IsEnabled) { _idleTimer.Stop(); _idleTimer.Start(); }
    }

    private void LockScreen()
    {
        // Re-entry guard: a second lock request while the lock window is open does nothing.
        if (_locked) return;
        _locked = true;
        // The lock window's state and handlers live in a LockScreenState object that holds a
        // reference back to this window.
        var c = new LockScreenState { owner = this };
        c.cashier = App.Data.Cashiers.FirstOrDefault(c.IsCurrentCashier);
        c.cashierHasPin = !string.IsNullOrEmpty(c.cashier?.Pin);
        // anyPin is true when the current cashier or the manager has a PIN. Here it only adds the
        // "введите PIN" hint to the caption.
        c.anyPin = c.cashierHasPin || !string.IsNullOrEmpty(App.Data.ManagerPin);
        // The lock window covers this window by copying its position and actual size. Before
        // layout has run, it falls back to the requested Width and Height.
        c.win = new Window
        {
            Owner = this, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            Left = Left, Top = Top, Width = ActualWidth > 0 ? ActualWidth : Width, Height = ActualHeight > 0 ? ActualHeight : Height,
            WindowStartupLocation = WindowStartupLocation.Manual, Background = Hex("#0e1116"), Foreground = Theme.Ink,
        };
        if (WindowState == WindowState.Maximized) c.win.WindowState = WindowState.Maximized;
        c.pb = new PasswordBox { Width = 240, FontSize = 22, Padding = new Thickness(10, 6, 10, 6), HorizontalContentAlignment = HorizontalAlignment.Center, Background = Hex("#1e222b"), Foreground = Theme.Ink, BorderBrush = Hex("#2a2f3a") };
        c.msg = new TextBlock { Foreground = Hex("#e5484d"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) };
        var ok = InvBtn("Разблокировать", true);
        ok.Margin = new Thickness(0, 14, 0, 0); ok.HorizontalAlignment = HorizontalAlignment.Center;
        ok.Click += c.Unlock_Click;
        c.pb.KeyDown += c.Pin_KeyDown;
        c.win.Closing += c.Window_Closing;
        c.win.Loaded += c.Window_Loaded;
        var sp = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        sp.Children.Add(new TextBlock { Text = "🔒 Касса заблокирована", FontSize = 28, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });
        sp.Children.Add(new TextBlock { Text = "Кассир: " + _cashier + (c.anyPin ? " · введите PIN" : ""), Foreground = Theme.Dim, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 16) });
        sp.Children.Add(c.pb);
        sp.Children.Add(ok);
        sp.Children.Add(c.msg);
        c.win.Content = sp;
        // ShowDialog blocks until the lock window closes, so the flag reset and idle re-arm below
        // run only after unlocking.
        c.win.ShowDialog();
        _locked = false;
        // Re-arms the idle timer with the current setting after unlocking.
        ApplyIdleSetting();
    }

    private void Lock_Click(object sender, RoutedEventArgs e) => LockScreen();

    // ── журнал действий кассы ──
    private void Audit(string action, double? amount = null, long? orderId = null, string? message = null)
    {
        // Entries are queued in AuditOutbox and saved at once. The cashier name is always appended
        // to the note: message "x" gives "x · кассир: " followed by the name, and no message gives
        // just "кассир: " and the name.
        App.Data.AuditOutbox.Add(new PendingAudit
        {
            Action = action, Amount = amount, OrderId = orderId,
            Note = (string.IsNullOrEmpty(message) ? "" : message + " · ") + "кассир: " + _cashier,
        });
        Storage.Save(App.Data);
    }

    // ── вход, кассир, права ──
    /// <summary>
    /// Уход из окна (закрытие или выход ко входу): активный стол паркуется, это опустошает чек,
    /// так что вопрос о неоформленном чеке касается только чека без стола.
    /// </summary>
    private bool CanLeaveCheck()
    {
        // A failure while parking is swallowed. The receipt then stays non-empty, so the
        // confirmation below still asks.
        if (_activeTable != null && _cart.Count > 0) { try { SaveActiveTable(); } catch { } }
        // An empty receipt returns true without asking. Otherwise only a Yes answer allows
        // leaving.
        return _cart.Count == 0 || MessageBox.Show("Чек не оформлен. Закрыть кассу и потерять текущий чек?", "Выход из кассы", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    private void BackToLogin()
    {
        if (!CanLeaveCheck()) return;
        // Раскладка помнит перенесённые в рельс кнопки этого окна: вернуть их на место до нового окна.
        var layout = PosLayout.Current;
        // Applying the showcase layout puts moved rail buttons back. The saved layout is then
        // selected again, so the choice carries over to the next window.
        PosLayout.Select("showcase");
        PosLayout.Apply(this);
        PosLayout.Select(layout);
        // The token is cleared both in saved data and in the API client, so the login window
        // starts signed out.
        App.Data.Token = null;
        Api.Token = null;
        Storage.Save(App.Data);
        // The login window is made the main window and shown before this one closes, so an
        // application window stays open throughout.
        var login = new LoginWindow();
        Application.Current.MainWindow = login;
        login.Show();
        _cart.Clear();
        Close();
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Выйти из кабинета магазина на этой кассе?", "Выход", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        BackToLogin();
    }

    private void MaybeFirstRun()
    {
        if (MessageBox.Show("Касса ещё не настроена: принтер, ККТ, режим работы.\nОткрыть настройки?", "Первый запуск",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            ShowSettings();
    }

    /// <summary>Текущий кассир по имени; если его нет в списке сотрудников — не выбран.</summary>
    private void ResolveCurrentCashier()
    {
        // Exact, case-sensitive name match. With no match _current becomes null and _cashier keeps
        // the typed name.
        _current = App.Data.Cashiers.FirstOrDefault(c => c.Name == _cashier);
        if (_current != null) _cashier = _current.Name;
        BtnSwitchUser.Content = "👤 " + _cashier;
    }

    /// <summary>
    /// Maps a permission key to the cashier's flag. Any key not listed yields false, so the
    /// operation falls back to the PIN override in Require.
    /// </summary>
    internal static bool PermOf(Cashier c, string perm) => perm switch
    {
        "discount" => c.CanDiscount,
        "return" => c.CanReturn,
        "void" => c.CanVoid,
        "warehouse" => c.CanWarehouse,
        "revalue" => c.CanRevalue,
        "settings" => c.CanSettings,
        "employees" => c.CanEmployees,
        "shift" => c.CanShift,
        "reports" => c.CanReports,
        _ => false,
    };

    /// <summary>Есть сотрудники, а кассир не выбран — спросить, кто за кассой (номер и PIN).</summary>
    private bool EnsureCashier()
    {
        // With an empty staff list anyone may work. Otherwise the switch dialog runs, and success
        // means a staff member was picked and passed their PIN.
        if (App.Data.Cashiers.Count == 0 || _current != null) return true;
        SwitchUser_Click(this, new RoutedEventArgs());
        return _current != null;
    }

    /// <summary>
    /// Право текущего кассира; администратору можно всё. Без права операцию разрешает PIN сотрудника,
    /// у которого оно есть, или PIN управляющего. Пока сотрудников нет, ограничений нет.
    /// </summary>
    private bool Require(string perm)
    {
        if (!EnsureCashier()) return false;
        // Checked again here because with no staff _current stays null and the role check below
        // must be skipped.
        if (App.Data.Cashiers.Count == 0) return true;
        // Reached only when staff exist and a cashier is chosen. The admin role bypasses every
        // key.
        if (_current.Role == "admin" || PermOf(_current, perm)) return true;
        var pin = Dialogs.AskPin(this, "Нет прав", "У кассира «" + _cashier + "» нет права на эту операцию.\nPIN сотрудника с правом или управляющего:");
        if (string.IsNullOrEmpty(pin)) return false;
        // The entered PIN is tried against every employee. The first one whose PIN matches and who
        // is admin or holds the right grants the override.
        var who = App.Data.Cashiers.FirstOrDefault(c => PinSecurity.Verify(c.Pin, pin) && (c.Role == "admin" || PermOf(c, perm)));
        // The manager PIN is checked only when no employee matched.
        if (who != null || PinSecurity.Verify(App.Data.ManagerPin, pin))
        {
            // Every override is journaled with the permission key and who granted it
            // ("управляющий" for the manager PIN).
            Audit("permission_override", message: perm + " — разрешил " + (who?.Name ?? "управляющий"));
            return true;
        }
        MessageBox.Show("Неверный PIN или у сотрудника нет права.", "Нет прав");
        return false;
    }

    private void SwitchUser_Click(object sender, RoutedEventArgs e)
    {
        var staff = App.Data.Cashiers;
        if (staff.Count == 0)
        {
            // With no staff list, any non-blank name is accepted as the cashier and stored
            // trimmed.
            var name = Dialogs.AskText(this, "Кассир", "Имя кассира:", _cashier);
            if (string.IsNullOrWhiteSpace(name)) return;
            _cashier = name.Trim();
        }
        else
        {
            // Employees are listed from 1, so entering 2 picks staff[1].
            var names = string.Join("\n", staff.Select((c, i) => (i + 1) + ". " + c.Name));
            var pick = Dialogs.AskText(this, "Смена кассира", "Номер кассира:\n" + names, "");
            // Non-numeric or out-of-range input cancels silently and keeps the current cashier.
            if (!int.TryParse(pick, out var n) || n < 1 || n > staff.Count) return;
            var who = staff[n - 1];
            // An employee with an empty PIN is switched to without a prompt. A wrong PIN keeps the
            // current cashier.
            if (!string.IsNullOrEmpty(who.Pin) && !PinSecurity.Verify(who.Pin, Dialogs.AskPin(this, "Вход кассира", "PIN «" + who.Name + "»:")))
            { MessageBox.Show("Неверный PIN", "Смена кассира"); return; }
            _cashier = who.Name;
        }
        // The chosen name is persisted as LastCashier, then matched against staff, and the switch
        // is journaled.
        App.Data.LastCashier = _cashier;
        Storage.Save(App.Data);
        ResolveCurrentCashier();
        Audit("cashier_switch", message: "за кассой " + _cashier);
    }

    // ── смена ──
    private void PersistShift()
    {
        App.Data.Shift = _shift;
        Storage.Save(App.Data);
    }

    private void RenderShift()
    {
        // The shift line shows the open time, the order count and the sum of NetTotal over all
        // orders in the shift.
        ShiftText.Text = _shift.Open
            ? "Смена с " + _shift.OpenedAt.ToString("dd.MM HH:mm") + " · чеков " + _shift.Orders.Count + " · " + Fmt.Money(_shift.Orders.Sum(NetTotal))
            : "Смена закрыта";
        // A closed shift is shown in the warning colour.
        ShiftText.Foreground = _shift.Open ? Theme.Dim : Hex("#f0a81b");
    }

    // ── каталог ──
    private Button CatButton(string text, int? id)
    {
        // Highlighted when this button's id equals the selected category. Null matches the "Все"
        // button.
        bool on = _catId == id;
        var b = new Button
        {
            Content = text, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 6, 6), Cursor = Cursors.Hand,
            HorizontalContentAlignment = HorizontalAlignment.Left, BorderThickness = new Thickness(0),
            Background = on ? Hex("#f06a1f") : Hex("#1e222b"), Foreground = on ? Theme.OnAccent : Theme.Ink,
        };
        // Categories are redrawn as well, so the highlight moves to the new selection.
        b.Click += (_, _) => { _catId = id; RenderCategories(); RenderProducts(); };
        return b;
    }

    private void RenderCategories()
    {
        // Наценки хранятся у кассы; категории меню с сервера приходят без них.
        foreach (var c in _cats) c.MarkupPct = Pricing.MarkupOf(c.Id);
        // The same buttons are rebuilt in all three category panels, so the cafe list, the strip
        // and the shop list stay in step.
        foreach (var panel in new Panel[] { CatList, CatStrip, ShopCatList })
        {
            panel.Children.Clear();
            panel.Children.Add(CatButton("Все", null));
            // Categories with no product in _all get no button.
            foreach (var c in _cats.Where(c => _all.Any(p => p.CategoryId == c.Id)))
                panel.Children.Add(CatButton(c.Name, c.Id));
        }
    }

    private TextBox ActiveSearch => Pricing.ShopMode ? ShopSearchBox : SearchBox;

    private void RenderProducts()
    {
        // Search ignores case because both sides are lowercased. " SOUP " becomes "soup" and
        // matches "Soup of the day".
        var flt = new NameFilter { text = ActiveSearch.Text.Trim().ToLower() };
        // Category filter first, then name filter. The result is shared by both product lists.
        var items = _all.Where(p => _catId == null || p.CategoryId == _catId).Where(flt.Matches).ToList();
        var tpl = (DataTemplate)FindResource(App.Data.ProductView == "list" ? "RowTemplate" : "TileTemplate");
        foreach (var ic in new[] { ProductsList, ShopProducts })
        {
            ic.ItemTemplate = tpl;
            // The "list" setting stacks rows vertically. Any other value shows tiles in a wrap
            // panel.
            ic.ItemsPanel = App.Data.ProductView == "list" ? new ItemsPanelTemplate(new FrameworkElementFactory(typeof(StackPanel))) : new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
            ic.ItemsSource = items;
        }
    }

    private void FocusSearch()
    {
        var box = ActiveSearch;
        box.Focus();
        Keyboard.Focus(box);
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e) => RenderProducts();

    private void ReloadMenu_Click(object sender, RoutedEventArgs e) => _ = LoadMenu();

    // ── итог и акции ──
    private string PromoSignature() =>
        string.Join(";", _cart.Select(l => l.ProductId + "x" + l.Qty + "@" + l.UnitPrice)) + "|" + _customerPhone + "|" + _promoCode + "|" + _spendPoints + "|" + _orderType;

    private void UpdateTotal()
    {
        // Subtotal is the sum of line sums before any discount.
        double sub = _cart.Sum(l => l.LineSum);
        // The preview counts only if it was computed for exactly this cart, phone, code, points
        // and order type, and the cart is not empty.
        bool promoFresh = _promoPreview != null && _promoSig == PromoSignature() && _cart.Count > 0;
        // Promo discount and spent points are both subtracted, plus any online-order discount.
        // Subtotal 1000, promo 100, points 50 and order discount 0 give 850.
        double off = (promoFresh ? _promoPreview!.Discount + _promoPreview.PointsSpent : 0) + IncomingDiscount;
        // Clamped at zero: a subtotal of 300 with 500 off shows a total of 0.
        double total = Math.Max(0, sub - off);
        SubtotalText.Text = Fmt.Money(sub);
        DiscountText.Text = off > 0 ? "−" + Fmt.Money(off) : "—";
        TotalText.Text = Fmt.Money(total);
        ShopTotalText.Text = Fmt.Money(total);
        BottomTotalText.Text = _cart.Count > 0 ? "Позиций " + _cart.Count + " · " + Fmt.Money(total) : "Чек пуст";
        CartTitle.Text = _activeTable != null ? "Чек · " + _activeTable : _editingIncomingId != null ? "Чек · заказ #" + _editingIncomingId : "Чек";
        // Payment buttons are enabled only when the receipt has at least one line.
        foreach (var b in new[] { PayCash, PayCard, PayMixed, ShopPayCash, ShopPayCard }) b.IsEnabled = _cart.Count > 0;
        var last = _cart.LastOrDefault();
        // The line display shows the last line's name and the total with two decimals. Both
        // strings are empty when the receipt is empty.
        _lineDisplay.Show(last == null ? "" : last.Name, last == null ? "" : "ИТОГ " + total.ToString("0.00"));
        (_customerWin as CustomerWindow)?.Update(_cart.Count, total);
        // Предпросмотр акций — после паузы в изменениях чека, и только когда чек изменился.
        if (_promoTimer != null && !promoFresh && _cart.Count > 0 && _promoSig != PromoSignature())
        { _promoTimer.Stop(); _promoTimer.Start(); }
    }

    private void UpdateOrderTypeButtons()
    {
        foreach (var b in new[] { BtnDineIn, BtnTakeaway, BtnDelivery })
        {
            bool on = (string)b.Tag == _orderType;
            b.Background = on ? Hex("#f06a1f") : Hex("#1e222b");
            b.Foreground = on ? Theme.OnAccent : Theme.Ink;
        }
    }

    private void OrderType_Click(object sender, RoutedEventArgs e)
    {
        // The old type is kept so prices can be converted from it.
        var was = _orderType;
        _orderType = (string)((Button)sender).Tag;
        // Goods lines are repriced from the old order type to the new one. Service and gift-card
        // lines keep their price.
        foreach (var l in _cart.Where(l => !l.IsService && l.GiftCardCode == null)) l.UnitPrice = Pricing.ForOrderType(l.UnitPrice, was, _orderType);
        // Lines are changed in place, so both lists need an explicit refresh to show the new
        // prices.
        CartItems.Items.Refresh(); ShopReceipt.Items.Refresh();
        UpdateOrderTypeButtons();
        UpdateTotal();
    }

    /// <summary>
    /// ModifierIds is copied into a new list, so changing the copy's modifiers leaves the source
    /// line's list untouched.
    /// </summary>
    private static CartLine CopyLine(CartLine l) => new()
    {
        Key = l.Key, ProductId = l.ProductId, Name = l.Name, IsService = l.IsService, UnitPrice = l.UnitPrice, BasePrice = l.BasePrice,
        ModifierIds = l.ModifierIds.ToList(), ModsLabel = l.ModsLabel, MarkingCode = l.MarkingCode, GiftCardCode = l.GiftCardCode,
        Unit = l.Unit, QtyFractional = l.QtyFractional, QtyStep = l.QtyStep, QtyPresets = l.QtyPresets, Qty = l.Qty,
    };

    private async Task RefreshPromoAsync()
    {
        // The signature is taken before the await. If the cart changes during the request, the
        // stored signature no longer matches, and UpdateTotal schedules another preview.
        var sig = PromoSignature();
        // An empty cart clears the preview without a server call.
        if (_cart.Count == 0) { _promoPreview = null; _promoSig = sig; UpdateTotal(); return; }
        // Service lines are not sent, so delivery and fees do not count toward promotions.
        var req = new PromoPreviewReq
        {
            PromoCode = _promoCode, Phone = _customerPhone, SpendPoints = _spendPoints, DeliveryType = _orderType,
            Items = _cart.Where(l => !l.IsService).Select(l => new PromoCartItem { ProductId = l.ProductId, Qty = l.Qty, Price = l.UnitPrice }).ToList(),
        };
        var r = await Api.PromoPreviewAsync(req);
        // Any failure clears the preview, so the total falls back to having no promo discount.
        _promoPreview = r is { Ok: true, Data: { } } ? r.Data : null;
        _promoSig = sig;
        // A warning appears only when the server refused and a promo code was entered. Network
        // errors stay silent.
        if (r is { Ok: false, NetworkError: false } && !string.IsNullOrEmpty(_promoCode))
            PosToast.Warn(this, "Промокод не применён", r.Error);
        UpdateTotal();
    }

    // ── кнопки ──
    private static Button InvBtn(string text, bool primary) => new()
    {
        Content = text, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(14, 8, 14, 8), MinWidth = 110,
        Background = Hex(primary ? "#f06a1f" : "#1e222b"), Foreground = primary ? Theme.OnAccent : Theme.Ink,
        BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
    };

    /// <summary>
    /// Chooses the accent or plain colour and forwards to the colour-string overload.
    /// </summary>
    internal static Button MakeButton(string t, bool primary) => MakeButton(t, primary ? "#f06a1f" : "#1e222b");

    /// <summary>
    /// The title also serves as the input label, followed by a colon.
    /// </summary>
    private string? Prompt(string title, string def, Window owner) => Dialogs.AskText(owner, title, title + ":", def);

    // ── меню ──
    private void Section_Click(object sender, RoutedEventArgs e)
    {
        // A section button carries its popup in Tag, and a click toggles that popup.
        if (sender is FrameworkElement { Tag: Popup p }) p.IsOpen = !p.IsOpen;
    }

    private void PopItem_Click(object sender, RoutedEventArgs e)
    {
        // Any menu item click closes all four popups.
        foreach (var p in new[] { PopShift, PopCheck, PopMark, PopService }) p.IsOpen = false;
    }

    // ── фоновые службы ──
    private async Task StartPosServices()
    {
        // 700 ms debounce. Each UpdateTotal with a changed receipt restarts this timer, so a
        // preview request goes out only after edits pause.
        _promoTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        // The timer stops before the request, so one pause produces one request.
        _promoTimer.Tick += async (_, _) => { _promoTimer.Stop(); await RefreshPromoAsync(); };
        _hbTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _hbTimer.Tick += async (_, _) => await Heartbeat();
        _hbTimer.Start();
        // _flushTimer only gets its handler here; this method does not start it.
        _flushTimer.Tick += async (_, _) => await FlushStockOutboxAsync();
        // The first heartbeat goes out at once instead of after the first minute.
        await Heartbeat();
        var v = await Api.GetPosVersionAsync();
        // The notice appears only when the server version parses and is strictly newer than this
        // assembly's version. A mandatory update is flagged in the text.
        if (v is { Ok: true, Data.Version: { } ver } && Version.TryParse(ver, out var server)
            && typeof(MainWindow).Assembly.GetName().Version is { } mine && server > mine)
            PosToast.Show(this, "Доступна версия " + ver + (v.Data.Mandatory ? " (обязательное обновление)" : ""), v.Data.Notes, null, 10);
    }

    private async Task Heartbeat()
    {
        var version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "";
        // Reports "none" without a fiscal device. Otherwise it reports the configured driver, or
        // "stub" when none is set.
        var fn = _fiscal == null ? "none" : (App.Data.FiscalDriver ?? "stub");
        await Api.HeartbeatAsync(version, fn, _shift.Open, PendingToSendCount(), _lastNetError);
    }
}
