/*
 * Turns input into cart lines and the cart into a paid sale. Products come from cards, the search
 * box, bursts of keyboard-scanner text gathered in _wedge, or upsell buttons, and all of them go
 * through AddProduct. AddProduct asks for modifiers, quantity or weight and a marking code, then
 * merges into or appends a CartLine. Pay may add a delivery line, spreads discounts over the
 * positions, checks stock and splits payment across gift card, cash and card. It prints the fiscal
 * receipt and, only once that succeeds, records the shift order, lowers stock and sends or queues
 * the order. ResetCheck then clears the cart and all check-level state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelmeVio;

/// <summary>Продажа: товар в чек (карточка, поиск, сканер, весы, модификаторы, маркировка) и оплата.</summary>
public partial class MainWindow
{
    // ── ввод: клавиатурный сканер (wedge), поиск, F-клавиши ──
    private void Window_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        ResetIdle();
        // В поле ввода символы идут в само поле; Enter в поиске разбирает код.
        if (Keyboard.FocusedElement is TextBox or PasswordBox) return;
        // When keystrokes arrive more than 120 ms apart, the buffer starts over. A scanner's burst
        // builds up into one code, while slow typing is dropped at the next pause.
        if ((DateTime.Now - _wedgeLast).TotalMilliseconds > 120) _wedge.Clear();
        _wedge.Append(e.Text);
        _wedgeLast = DateTime.Now;
        // Handled text does not reach other controls.
        e.Handled = true;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        ResetIdle();
        // Enter ends a scanned code only under the same focus rule as the text input above.
        // Otherwise it falls through to the F-key checks.
        if (e.Key == Key.Enter && _wedge.Length > 0 && Keyboard.FocusedElement is not (TextBox or PasswordBox))
        {
            var code = _wedge.ToString().Trim();
            _wedge.Clear();
            e.Handled = true;
            if (code.Length > 0) OnScannedCode(code);
            return;
        }
        // F1 pays in cash and F2 by card. Both run only with a non-empty cart.
        if (e.Key == Key.F1 && _cart.Count > 0) { e.Handled = true; _ = Pay("cash"); }
        else if (e.Key == Key.F2 && _cart.Count > 0) { e.Handled = true; _ = Pay("card"); }
    }

    private void Search_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox box) return;
        var text = box.Text.Trim();
        if (text.Length == 0) return;
        e.Handled = true;
        // && binds tighter than ||, so the length rule applies only to all-digit text. For
        // example, 12345678 goes to OnScannedCode even when unknown, where binding is offered,
        // while 1234 falls through to the name search.
        if (Inv.ResolveBarcode(text) != null || Inv.TryParseWeightBarcode(text, out _, out _) || text.All(char.IsDigit) && text.Length >= 8)
        {
            box.Clear();
            OnScannedCode(text);
            return;
        }
        var flt = new NameFilter { text = text.ToLower() };
        var found = _all.Where(flt.Matches).ToList();
        // With no match or several matches, nothing is added and the box keeps its text.
        if (found.Count == 1) { box.Clear(); _ = AddProduct(found[0]); }
    }

    /// <summary>Код со сканера (клавиатурного или COM): весовой штрихкод, штрихкод товара или привязка нового.</summary>
    private void OnScannedCode(string code)
    {
        // While _locked is set, every scan is ignored.
        if (_locked) return;
        if (Inv.TryParseWeightBarcode(code, out var item, out var value) && Inv.ResolveWeightItem(item) is int wid && _byId.TryGetValue(wid, out var wp))
        {
            // With WeightBarcodeIsPrice, the encoded value is an amount of money, and quantity is
            // that amount divided by the effective price, rounded to 3 decimals. For example, 150
            // at a price of 300 gives 0.5. A zero price gives 0, and the code then falls through
            // to the plain barcode lookup.
            double qty = App.Data.WeightBarcodeIsPrice ? (Pricing.Eff(wp) > 0 ? Math.Round(value / Pricing.Eff(wp), 3) : 0) : value;
            if (qty > 0) { _ = AddProduct(wp, qty); return; }
        }
        if (Inv.ResolveBarcode(code) is int id && _byId.TryGetValue(id, out var p)) { _ = AddProduct(p); return; }
        // For an unknown code, the cashier confirms, must pass the warehouse permission, and picks
        // a product. The code is bound to that product and the product is added.
        if (MessageBox.Show("Штрихкод " + code + " не найден.\nПривязать его к товару?", "Сканер", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        if (!Require("warehouse")) return;
        var pick = PickProduct(this, "Товар для штрихкода " + code);
        if (pick == null) return;
        Inv.BindBarcode(code, pick.Id);
        _ = AddProduct(pick);
    }

    private void ProductCard_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is Product p) _ = AddProduct(p);
    }

    /// <summary>
    /// Trimming, dropping trailing dots and lowercasing make "Кг." and "kg" both count as weighed.
    /// </summary>
    private static bool IsWeighed(Product p) => (p.Unit ?? "").Trim().TrimEnd('.').ToLowerInvariant() is "кг" or "kg" or "г" or "гр";

    /// <summary>Товар в чек: модификаторы, количество или вес, код маркировки; одинаковые строки склеиваются по Key.</summary>
    private async Task AddProduct(Product p, double? qty = null)
    {
        var mods = new List<ModifierOption>();
        // Modifiers are asked only for non-service products flagged HasMods, outside fast mode,
        // and not already known to have none.
        if (p.HasMods && !p.IsService && !App.Data.FastModeNoModifiers && !_noMods.Contains(p.Id))
        {
            // Only details that have modifier groups are cached, and products with none go to
            // _noMods, so neither is fetched again. A failed fetch leaves detail null and is
            // remembered nowhere, so the next add retries.
            if (!App.Data.ProductCache.TryGetValue(p.Id, out var detail))
            {
                var r = await Api.GetProductAsync(p.Id);
                detail = r is { Ok: true, Data: { } } ? r.Data : null;
                if (detail != null && detail.ModifierGroups.Count > 0) lock (App.Data.ProductCache) App.Data.ProductCache[p.Id] = detail;
            }
            if (detail != null && detail.ModifierGroups.Count == 0) _noMods.Add(p.Id);
            if (detail is { ModifierGroups.Count: > 0 })
            {
                var chosen = AskModifiers(p, detail.ModifierGroups);
                // Cancelling the modifier window cancels the whole add.
                if (chosen == null) return;
                mods = chosen;
            }
        }
        if (qty == null)
        {
            // Weighed goods read the scale. Fractional goods, or any goods when AskQtyOnAdd is
            // set, get a number prompt. Everything else gets 1.
            if (IsWeighed(p)) qty = await _scale.ReadWeightAsync(this, p.Name ?? "");
            else if (App.Data.AskQtyOnAdd || p.QtyFractional == true)
                qty = Dialogs.AskNumber(this, "Количество", "Количество «" + p.Name + "»" + (string.IsNullOrEmpty(p.Unit) ? "" : ", " + p.Unit) + ":", 1);
            else qty = 1;
            // Cancel, zero or a negative value stop here. A quantity passed in by the caller skips
            // this check.
            if (qty is not > 0) return;
        }
        string? mark = null;
        if (p.Marked)
        {
            mark = await AskMarkAsync(p);
            if (mark == null) return;
            // Each marked item takes its own line with quantity 1.
            qty = 1;
        }
        double basePrice = Pricing.Eff(p);
        // The key joins product id, modifier ids in chosen order, and the marking code if any. For
        // example, product 7 with modifiers 3 and 5 gives 7|3,5, and the same product without
        // modifiers gives 7|. Lines merge only when the keys are equal.
        var key = p.Id + "|" + string.Join(",", mods.Select(m => m.Id)) + (mark == null ? "" : "|" + mark);
        var line = _cart.FirstOrDefault(l => l.Key == key);
        // A merged quantity is rounded to 3 decimals to avoid drift from floating-point sums.
        if (line != null && mark == null) line.Qty = Math.Round(line.Qty + qty.Value, 3);
        else
            _cart.Add(new CartLine
            {
                Key = key, ProductId = p.Id, Name = p.Name ?? "", IsService = p.IsService, BasePrice = basePrice,
                UnitPrice = Pricing.ForOrderType(Math.Round(basePrice + mods.Sum(m => m.Price ?? 0), 2), null, p.IsService ? null : _orderType), ModifierIds = mods.Select(m => m.Id).ToList(),
                ModsLabel = string.Join(" · ", mods.Select(m => m.Name)), MarkingCode = mark, Unit = p.Unit,
                QtyFractional = p.QtyFractional == true || IsWeighed(p), QtyStep = p.QtyStep ?? 0, QtyPresets = p.QtyPresets, Qty = qty.Value,
            });
        // Modifier prices are added to the base and rounded to 2 decimals before the order-type
        // adjustment. Services pass no order type. BasePrice keeps the price without modifiers.
        UpdateTotal();
        FocusSearch();
        // Upsell is shown for goods only.
        if (!p.IsService) await ShowUpsellAsync(p);
    }

    /// <summary>Окно модификаторов; null — отмена.</summary>
    private List<ModifierOption>? AskModifiers(Product p, List<ModifierGroup> groups)
    {
        // result stays null unless OK passes validation, so closing the window returns null, which
        // means cancel.
        List<ModifierOption>? result = null;
        var win = new Window { Title = p.Name, Owner = this, Width = 420, SizeToContent = SizeToContent.Height, MaxHeight = 700,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Hex("#171a21"), Foreground = Theme.Ink };
        var root = new StackPanel { Margin = new Thickness(18) };
        var boxes = new List<(ModifierGroup g, CheckBox cb, ModifierOption o)>();
        foreach (var g in groups)
        {
            root.Children.Add(new TextBlock { Text = g.Name + (g.Required ? " *" : ""), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4) });
            foreach (var o in g.Options)
            {
                var cb = new CheckBox { Content = o.Name + ((o.Price ?? 0) > 0 ? "  +" + Fmt.Money(o.Price!.Value) : ""), Foreground = Theme.Ink, Margin = new Thickness(0, 3, 0, 3) };
                boxes.Add((g, cb, o));
                root.Children.Add(cb);
            }
        }
        var msg = new TextBlock { Foreground = Hex("#e5484d"), Margin = new Thickness(0, 8, 0, 0) };
        var ok = InvBtn("В чек", true);
        ok.IsDefault = true; ok.Margin = new Thickness(0, 12, 0, 0);
        ok.Click += (_, _) =>
        {
            // A required group needs at least one checked option. The first unmet group is named
            // in msg and the dialog stays open.
            var missing = groups.FirstOrDefault(g => g.Required && !boxes.Any(b => b.g == g && b.cb.IsChecked == true));
            if (missing != null) { msg.Text = "Выберите: " + missing.Name; return; }
            // Chosen options keep the order of groups and options.
            result = boxes.Where(b => b.cb.IsChecked == true).Select(b => b.o).ToList();
            win.DialogResult = true;
        };
        root.Children.Add(msg);
        root.Children.Add(ok);
        win.Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        win.ShowDialog();
        return result;
    }

    /// <summary>
    /// Код маркировки: проверка в «Честном ЗНАКе» или локальном модуле и в ФН. Отказ блокирует продажу при
    /// MarkBlockOnFail; без связи кассир может разрешить продажи без проверки на 10 минут.
    /// </summary>
    private async Task<string?> AskMarkAsync(Product p)
    {
        var code = Dialogs.AskText(this, "Маркировка", "Отсканируйте код маркировки «" + p.Name + "»:", "");
        if (string.IsNullOrWhiteSpace(code)) return null;
        code = code.Trim();
        // A code already in the cart is refused before any network check.
        if (_cart.Any(l => l.MarkingCode == code)) { MessageBox.Show("Этот код уже в чеке.", "Маркировка"); return null; }
        var r = await TrueMark.CheckAsync(code);
        // Only an Allowed verdict is cross-checked with the fiscal storage. When ValidateMark
        // returns true but reports the code invalid, the result becomes a denial sourced to the
        // register.
        if (r.Verdict == MarkVerdict.Allowed && Fiscal.ValidateMark(code, out var valid, out var ferr) && !valid)
            r = MarkCheckResult.No(ferr ?? "ФН не подтвердил код", "ККТ");
        if (r.Verdict == MarkVerdict.Denied)
        {
            // With MarkBlockOnFail, a denial always stops the sale. Otherwise the cashier may
            // override it, and the override is audited.
            if (App.Data.MarkBlockOnFail) { MessageBox.Show("Продажа запрещена: код не прошёл проверку (" + r.Source + "). " + r.Reason, "Маркировка"); return null; }
            if (MessageBox.Show("Код не прошёл проверку (" + r.Source + "). " + r.Reason + "\nПродать всё равно?", "Маркировка", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return null;
            Audit("mark_denied_sold", message: p.Name + ": " + code);
        }
        else if (r.Verdict == MarkVerdict.Unknown && App.Data.MarkBlockOnFail && DateTime.Now >= _markFailOkUntil)
        {
            if (MessageBox.Show("Проверка кода недоступна: " + r.Reason + "\nПродавать без проверки следующие 10 минут?", "Маркировка", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return null;
            _markFailOkUntil = DateTime.Now.AddMinutes(10);
            Audit("mark_check_skipped", message: r.Reason);
        }
        return code;
    }

    private async void CheckMark_Click(object sender, RoutedEventArgs e)
    {
        // A standalone check that does not touch the cart and skips the fiscal-storage
        // cross-check.
        var code = Dialogs.AskText(this, "Проверка маркировки", "Отсканируйте код маркировки:", "");
        if (string.IsNullOrWhiteSpace(code)) return;
        var r = await TrueMark.CheckAsync(code.Trim());
        var text = r.Verdict switch
        {
            MarkVerdict.Allowed => "Продажа разрешена (" + r.Source + ").",
            MarkVerdict.Denied => "Продажа запрещена (" + r.Source + "). " + r.Reason,
            MarkVerdict.Off => "Проверка маркировки выключена в настройках.",
            _ => "Проверить не удалось: " + r.Reason,
        };
        MessageBox.Show(text, "Проверка маркировки");
    }

    // ── строки чека ──
    private static double Step(CartLine l) => l.QtyFractional ? (l.QtyStep > 0 ? l.QtyStep : 0.1) : 1;

    private void CartPlus_Click(object sender, RoutedEventArgs e)
    {
        // Lines carrying a marking or gift-card code cannot be increased, because each code stands
        // for a single unit.
        if ((sender as FrameworkElement)?.Tag is not CartLine l || l.MarkingCode != null || l.GiftCardCode != null) return;
        l.Qty = Math.Round(l.Qty + Step(l), 3);
        UpdateTotal();
    }

    private void CartMinus_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not CartLine l) return;
        // The line is removed when one more step would leave nothing, with 1e-9 absorbing floating
        // error. For example, qty 1 with step 1 is removed, while 0.3 with step 0.1 becomes 0.2.
        if (l.Qty - Step(l) <= 1e-9) _cart.Remove(l);
        else l.Qty = Math.Round(l.Qty - Step(l), 3);
        UpdateTotal();
    }

    private void CartRemove_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is CartLine l) { _cart.Remove(l); UpdateTotal(); }
    }

    private void ClearCart_Click(object sender, RoutedEventArgs e)
    {
        if (_cart.Count == 0 || MessageBox.Show("Очистить чек?", "Чек", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        ResetCheck();
    }

    private void Customer_Click(object sender, RoutedEventArgs e) => AttachCustomer();

    /// <summary>Адрес доставки: ввод, подсказки сервера, выбор номером; null — отмена или адрес не найден.</summary>
    private async Task<AddrSuggest?> AskDeliveryAddressAsync()
    {
        var text = Dialogs.AskText(this, "Доставка", "Адрес доставки:", "");
        if (string.IsNullOrWhiteSpace(text)) return null;
        var r = await Api.AddressSuggestAsync(text.Trim());
        // Suggestions without coordinates are dropped because the delivery quote needs latitude
        // and longitude.
        var found = r is { Ok: true, Data: { } } ? r.Data.Where(a => a.Lat != null && a.Lng != null).ToList() : new List<AddrSuggest>();
        // A successful empty answer reports the address as not found. A failed request shows the
        // server's error.
        if (found.Count == 0) { MessageBox.Show(r.Ok ? "Адрес не найден: " + text.Trim() : r.Error ?? "Сервер недоступен", "Доставка"); return null; }
        var pick = Dialogs.AskText(this, "Доставка", "Номер адреса:\n" + string.Join("\n", found.Select((a, i) => (i + 1) + ". " + a.Value)), "1");
        // A non-numeric or out-of-range answer returns null, the same as cancel.
        return int.TryParse(pick, out var n) && n >= 1 && n <= found.Count ? found[n - 1] : null;
    }

    /// <summary>Рекомендации к добавленному товару — кнопками под чеком; список с сервера берётся один раз на товар.</summary>
    private async Task ShowUpsellAsync(Product p)
    {
        // _upsellForPid records the latest product. If another add starts while this one awaits
        // the server, the older call returns below without drawing.
        _upsellForPid = p.Id;
        if (!_upsellCache.TryGetValue(p.Id, out var recs))
        {
            var r = await Api.GetRecommendedAsync(p.Id);
            recs = r is { Ok: true, Data: { } } ? r.Data : new List<Product>();
            // Only successful responses are cached, so a failed request is retried on the next
            // add.
            if (r.Ok) _upsellCache[p.Id] = recs;
        }
        if (_upsellForPid != p.Id) return;
        foreach (var bar in new[] { UpsellBar, ShopUpsellBar })
        {
            bar.Children.Clear();
            // Only recommendations known locally are shown, at most 4, using the local Product
            // objects.
            foreach (var rp in recs.Where(x => _byId.ContainsKey(x.Id)).Take(4).Select(x => _byId[x.Id]))
            {
                var b = InvBtn("+ " + rp.Name, false);
                b.Margin = new Thickness(0, 0, 6, 6);
                b.Click += (_, _) => _ = AddProduct(rp);
                bar.Children.Add(b);
            }
        }
    }

    /// <summary>Пустой чек без клиента, акций и привязки к заказу.</summary>
    private void ResetCheck()
    {
        _cart.Clear();
        UpsellBar.Children.Clear(); ShopUpsellBar.Children.Clear();
        // Detaching from an incoming order also drops its discount.
        _editingIncomingId = null;
        _incomingDiscount = null;
        _customerPhone = _customerEmail = _promoCode = null;
        _spendPoints = 0;
        _promoPreview = null;
        UpdateTotal();
    }

    // ── оплата ──
    private void PayCash_Click(object sender, RoutedEventArgs e) => _ = Pay("cash");
    private void PayCard_Click(object sender, RoutedEventArgs e) => _ = Pay("card");
    private void PayMixed_Click(object sender, RoutedEventArgs e) => _ = Pay("mixed");
    private void PayGift_Click(object sender, RoutedEventArgs e) => _ = Pay("gift");

    /// <summary>Продажа подарочной карты: карта выпускается неактивной и включается после оплаты чека.</summary>
    private async void SellGiftCard_Click(object sender, RoutedEventArgs e)
    {
        var amount = Dialogs.AskNumber(this, "Подарочная карта", "Номинал карты, ₽:", 0);
        if (amount is not > 0) return;
        // pending: true asks the server for a card that is not yet active. It is queued for
        // activation only after the receipt prints.
        var r = await Api.GiftcardIssueAsync(amount.Value, pending: true);
        if (!r.Ok || r.Data?.Code == null) { MessageBox.Show(r.Error ?? "Сервер не выпустил карту", "Подарочная карта"); return; }
        // The line is a service, so stock checks and stock deductions skip it, and its key is
        // unique per card code.
        _cart.Add(new CartLine { Key = "gift|" + r.Data.Code, Name = "Подарочная карта " + r.Data.Code, IsService = true, UnitPrice = amount.Value, BasePrice = amount.Value, GiftCardCode = r.Data.Code });
        UpdateTotal();
    }

    /// <summary>Услуга в чеке по цене сервера: доставка, сервисный сбор.</summary>
    private static CartLine ServiceLine(string key, string name, double price) =>
        new() { Key = key, Name = name, IsService = true, UnitPrice = price, BasePrice = price };

    /// <summary>
    /// Re-entry guard for Pay. It is set from the redemption and printing stage onward and cleared
    /// in finally on every exit from that stage.
    /// </summary>
    private bool _paying;

    private async Task Pay(string method)
    {
        if (_cart.Count == 0 || _paying) return;
        if (!_shift.Open) { MessageBox.Show("Смена не открыта. Откройте смену: меню «Смена».", "Оплата"); return; }
        if (!EnsureCashier()) return;
        // Доставка кафе: адрес из подсказок сервера, цена по зоне — отдельной позицией чека.
        AddrSuggest? addr = null;
        double deliveryPrice = 0;
        // Delivery is priced only for new cafe orders, not in shop mode or when paying an incoming
        // order.
        if (_orderType == "delivery" && _editingIncomingId == null && !Pricing.ShopMode)
        {
            // An earlier delivery line is removed first, so repeated attempts do not stack and the
            // quote is based on the goods alone.
            if (_cart.FirstOrDefault(l => l.Key == "delivery") is { } old) { _cart.Remove(old); UpdateTotal(); }
            addr = await AskDeliveryAddressAsync();
            if (addr == null) return;
            var q = await Api.DeliveryQuoteAsync(App.Data.ShopId, addr.Lat!.Value, addr.Lng!.Value, Math.Round(_cart.Sum(l => l.LineSum), 2));
            if (!q.Ok || q.Data == null) { MessageBox.Show(q.Error ?? "Сервер недоступен", "Доставка"); return; }
            if (!q.Data.Available) { MessageBox.Show("Доставка недоступна: " + (q.Data.Reason ?? "адрес вне зоны доставки"), "Доставка"); return; }
            if (q.Data.BelowMin) { MessageBox.Show("Минимальный заказ на доставку в зону «" + q.Data.Zone + "» — " + Fmt.Money(q.Data.MinOrder) + ".", "Доставка"); return; }
            // With free delivery the price is 0 and no line is added.
            deliveryPrice = q.Data.FreeApplies ? 0 : q.Data.DeliveryPrice;
            if (deliveryPrice > 0) _cart.Add(ServiceLine("delivery", "Доставка", deliveryPrice));
            UpdateTotal();
        }
        double sub = Math.Round(_cart.Sum(l => l.LineSum), 2);
        // The promo preview counts only while its signature matches the one computed now, meaning
        // the check has not changed since the preview.
        bool promo = _promoPreview != null && _promoSig == PromoSignature();
        double total = Math.Max(0, Math.Round(sub - (promo ? _promoPreview!.Discount + _promoPreview.PointsSpent : 0) - IncomingDiscount, 2));
        // Скидка акций и онлайн-заказа раскладывается по позициям пропорционально; итог чека — сумма позиций, как её считает ККТ.
        double k = sub > 0 ? total / sub : 1;
        var prices = _cart.Select(l => Math.Round(l.UnitPrice * k, 2)).ToList();
        var items = _cart.Select((l, i) => new FiscalPosition(l.Name + (l.HasMods ? " (" + l.ModsLabel + ")" : ""), prices[i], l.Qty, l.Unit, l.IsService, l.MarkingCode)).ToList();
        if (k != 1) total = Math.Round(items.Sum(i => i.Price * i.Qty), 2);
        if (!App.Data.SellInNegative)
        {
            // Quantities are summed per product across lines, since modifiers create separate
            // lines, and compared with stock in the first warehouse.
            var shortOf = _cart.Where(l => !l.IsService).GroupBy(l => l.ProductId)
                .Where(g => g.Sum(l => l.Qty) > Inv.Get(Inv.FirstWhId, g.Key) + 1e-9).Select(g => g.First().Name + " (остаток " + Inv.Get(Inv.FirstWhId, g.Key).ToString("0.###") + ")").ToList();
            if (shortOf.Count > 0) { MessageBox.Show("Недостаточно остатка:\n" + string.Join("\n", shortOf), "Оплата"); return; }
        }
        double cash = 0, card = 0, roundDiff = 0, gift = 0;
        string? giftCode = null;
        if (method == "gift")
        {
            // Подарочная карта платит сколько может; остаток — наличными или картой.
            giftCode = Dialogs.AskText(this, "Подарочная карта", "Код подарочной карты:", "")?.Trim();
            if (string.IsNullOrEmpty(giftCode)) return;
            var info = await Api.GiftcardCheckAsync(giftCode);
            if (!info.Ok || info.Data == null) { MessageBox.Show(info.Error ?? "Карта не найдена", "Подарочная карта"); return; }
            if (info.Data.Status != "active") { MessageBox.Show("Карта " + giftCode + " не активна (" + info.Data.Status + ").", "Подарочная карта"); return; }
            // The card covers at most the total, for example 400 of a 1000 check.
            gift = Math.Round(Math.Min(info.Data.Balance, total), 2);
            if (gift <= 0) { MessageBox.Show("На карте нет средств.", "Подарочная карта"); return; }
            double rest = Math.Round(total - gift, 2);
            var choice = MessageBox.Show("Баланс карты " + Fmt.Money(info.Data.Balance) + ", списать " + Fmt.Money(gift) + "."
                + (rest > 0 ? "\nОстаток " + Fmt.Money(rest) + ": Да — наличными, Нет — картой." : ""), "Подарочная карта", rest > 0 ? MessageBoxButton.YesNoCancel : MessageBoxButton.OKCancel);
            if (choice == MessageBoxResult.Cancel) return;
            // The method becomes the one for the rest: Yes means cash, No means card. It stays
            // gift only when the card covers everything.
            method = rest <= 0 ? "gift" : choice == MessageBoxResult.Yes ? "cash" : "card";
        }
        double due = Math.Round(total - gift, 2);
        if (method == "cash")
        {
            // The cash asked for comes from Pricing.CashDue. Its gap from due is kept in roundDiff
            // and added to the shift, while cash records due itself.
            double toPay = Pricing.CashDue(due);
            var given = Dialogs.AskNumber(this, "Наличные", "К оплате " + Fmt.Money(toPay) + ".\nПолучено от покупателя:", toPay);
            if (given == null) return;
            // The 0.005 tolerance absorbs cent rounding in the entered amount.
            if (given.Value + 0.005 < toPay) { MessageBox.Show("Получено меньше суммы чека.", "Оплата"); return; }
            cash = due;
            roundDiff = Math.Round(toPay - due, 2);
            if (given.Value > toPay) PosToast.Show(this, "Сдача", null, Fmt.Money(given.Value - toPay), 8);
        }
        else if (method == "card") card = due;
        else if (method == "mixed")
        {
            // Gift is always 0 here, because a gift payment has already become gift, cash or card.
            // So the split is taken from the full total.
            var c = Dialogs.AskNumber(this, "Смешанная оплата", "К оплате " + Fmt.Money(total) + ".\nНаличными (остальное — картой):", 0);
            if (c == null || c.Value < 0 || c.Value > total) return;
            cash = Math.Round(c.Value, 2);
            card = Math.Round(total - cash, 2);
        }
        // Деньги карты пробиты чеком при её продаже: этот чек — на остаток, позиции уменьшены в той же доле.
        if (gift > 0) items = items.Select(i => i with { Price = Math.Round(i.Price * due / total, 2) }).ToList();

        _paying = true;
        try
        {
            var fiscal = Fiscal;
            fiscal.BuyerContact = _customerEmail ?? _customerPhone;
            PosPromo.ReceiptNote = promo && _promoPreview!.Applied.Count > 0 ? "Акции: " + string.Join(", ", _promoPreview.Applied.Select(a => a.Name)) : null;
            // One GUID ties the card redemption, its undo and the order's idempotency key to this
            // sale.
            var key = Guid.NewGuid().ToString("N");
            if (giftCode != null)
            {
                // The card is charged before printing. If printing then fails, a refund is
                // requested without waiting.
                var rd = await Api.GiftcardRedeemAsync(giftCode, gift, null, "redeem-" + key);
                if (!rd.Ok) { MessageBox.Show("Карта не списана: " + rd.Error, "Подарочная карта"); return; }
            }
            string? err = null;
            // A sale paid fully by gift card prints nothing and counts as success. Mixed and
            // part-gift payments print with a cash/card split, and the rest print the whole total
            // under a single payment type.
            bool ok = giftCode != null && due <= 0 || (method == "mixed" || gift > 0
                ? fiscal.PrintSaleMixed(items, cash, card, _cashier, out err)
                : fiscal.PrintSale(items, total, method == "cash" ? PayKind.Cash : PayKind.Card, _cashier, out err));
            if (!ok)
            {
                if (giftCode != null) _ = Api.GiftcardRefundAsync(giftCode, gift, "undo-" + key, "чек не пробит");
                MessageBox.Show("Чек не пробит: " + err + "\nПродажа не проведена.", "ККТ", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Lines store the discounted prices without the gift scaling. Order numbers come from
            // the shift's local counter.
            var order = new ShiftOrder
            {
                Number = ++_shift.LocalCounter, Total = total, CashPart = cash, CardPart = card, PaidGiftCode = giftCode, GiftPart = gift, At = DateTime.Now, Payment = method,
                CashierName = _cashier, Type = _orderType, ServerOrderKey = key, ServerOrderId = _editingIncomingId,
                Lines = _cart.Select((l, i) => new ShiftLine
                {
                    ProductId = l.ProductId, Name = l.Name, Qty = l.Qty, Price = prices[i], Mods = l.ModsLabel, MarkingCode = l.MarkingCode,
                    IsService = l.IsService, Unit = l.Unit, Category = CatName(_byId.TryGetValue(l.ProductId, out var bp) ? bp.CategoryId : null),
                }).ToList(),
            };
            _shift.Orders.Add(order);
            _shift.CashRoundingDiff = Math.Round(_shift.CashRoundingDiff + roundDiff, 2);
            // The shift is persisted before stock and outbound orders are touched.
            PersistShift();
            foreach (var l in _cart.Where(l => !l.IsService)) Inv.Add(Inv.FirstWhId, l.ProductId, -l.Qty);
            foreach (var l in _cart.Where(l => l.GiftCardCode != null))
            {
                // Sold cards are queued for server activation, and their codes are shown to the
                // cashier.
                App.Data.GiftActivateOutbox.Add(l.GiftCardCode!);
                PosToast.Show(this, "Подарочная карта продана", null, l.GiftCardCode, 15);
            }
            // Сама подарочная карта живёт на сервере по своему коду, в заказ уходят остальные позиции.
            var sold = _cart.Where(l => l.GiftCardCode == null && l.Key != "delivery").ToList();

            // An incoming order is settled by payment alone. A check with nothing left to send is
            // only saved. Shop mode queues to the outbox and flushes, and cafe mode sends the
            // order or queues it.
            if (_editingIncomingId is long incoming)
                _ = SendOrQueueCafePay(incoming, method, cash, card);
            else if (sold.Count == 0) Storage.Save(App.Data);
            else if (Pricing.ShopMode)
            {
                App.Data.Outbox.Add(new PendingOrder
                {
                    LocalNumber = order.Number, At = DateTime.Now,
                    Payload = new OrderReq
                    {
                        Items = sold.Select(l => new OrderItemReq
                        {
                            Id = l.IsService ? -l.ProductId : l.ProductId, Qty = l.Qty, Modifiers = l.ModifierIds.Count > 0 ? l.ModifierIds.ToList() : null,
                            Price = l.IsService ? null : Fmt.Wire(l.UnitPrice), Kind = l.IsService ? "service" : null,
                        }).ToList(),
                        DeliveryType = _orderType, PaymentType = card > cash ? "card" : "cash", PaidMethod = method, PaidCash = cash, PaidCard = card,
                        Phone = _customerPhone, IdempotencyKey = key, Source = "pos", PromoCode = _promoCode,
                    },
                });
                Storage.Save(App.Data);
                _ = FlushOutbox();
            }
            else
                _ = SendOrQueueCafeOrder(new CafeOrderReq
                {
                    Items = sold.Select(l => new CafeOrderItemReq
                    {
                        ProductId = l.IsService ? null : l.ProductId, Name = l.Name, Qty = l.Qty, Price = l.UnitPrice,
                        Modifiers = string.IsNullOrEmpty(l.ModsLabel) ? null : l.ModsLabel, ModifierIds = l.ModifierIds.Count > 0 ? l.ModifierIds.ToList() : null,
                    }).ToList(),
                    Phone = _customerPhone, DeliveryType = _orderType, IdempotencyKey = key, PaidMethod = method, PaidCash = cash, PaidCard = card,
                    Total = total, PromoCode = _promoCode, SpendPoints = promo ? _promoPreview!.PointsSpent : 0,
                    DeliveryPrice = deliveryPrice, Address = addr?.Value, Lat = addr?.Lat, Lng = addr?.Lng,
                }, order.Number);

            // Paying closes the held check for the active table.
            if (_activeTable != null)
            {
                _held.RemoveAll(h => h.Label == _activeTable);
                App.Data.Held = _held;
                _activeTable = null;
                Storage.Save(App.Data);
            }
            // The drawer opens only when part of the payment is in cash.
            if (cash > 0) OpenDrawer();
            ResetCheck();
            RenderShift();
            RenderProducts();
        }
        finally { _paying = false; }
    }
}
