/*
 * Builds the staff editor and the approval dialog, and fills the profit grid from either the
 * current shift or the product catalog. Staff edits change App.Data.Cashiers in place and save
 * through Storage after each add, edit or delete. Approval asks the server first and then polls it
 * every two seconds. A senior employee's PIN can override it when the server fails, the request
 * expires or 120 counted seconds pass. Both profit views share the summary texts, the grid and the
 * two toggle buttons, so each refresh repaints all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PelmeVio;

/// <summary>
/// Настройки: сотрудники, согласование операций и отчёт о прибыли.
/// </summary>
public partial class MainWindow
{
    /// <summary>Управление сотрудниками: из-под Настроек, только для администратора.</summary>
    public void ShowEmployees()
    {
        var win = new Window
        {
            Title = "Сотрудники — учёт кассира",
            Width = 560, Height = 560, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this, Background = Theme.Bg, Foreground = Theme.Ink
        };
        var root = new StackPanel { Margin = new Thickness(20) };
        var list = new ListBox { MinHeight = 280, Margin = new Thickness(0, 4, 0, 12) };

        // The list mirrors App.Data.Cashiers in order, so list.SelectedIndex doubles as an index
        // into that collection for edit and delete.
        void Reload()
        {
            list.Items.Clear();
            foreach (var c in App.Data.Cashiers)
            {
                // Any role other than admin or manager, including null, is shown as cashier.
                var roleName = c.Role == "admin" ? "Администратор" : c.Role == "manager" ? "Менеджер" : "Кассир";
                list.Items.Add(c.Name + "   —   " + roleName + (string.IsNullOrEmpty(c.Pin) ? "   (без PIN)" : ""));
            }
        }
        Reload();

        var addBtn = MainWindow.MakeButton("Добавить сотрудника", "#1e222b");
        addBtn.Click += (_, _) =>
        {
            var user = new Cashier { Name = "Сотрудник" };
            // The new employee is added and saved only when EditEmployee returns true. A cancelled
            // dialog leaves the data untouched.
            if (EditEmployee(win, user, isNew: true))
            {
                App.Data.Cashiers.Add(user);
                Storage.Save(App.Data);
                Reload();
            }
        };
        var editBtn = MainWindow.MakeButton("Изменить", "#1e222b");
        editBtn.Click += (_, _) =>
        {
            if (list.SelectedIndex < 0) return;
            // The selected record is edited in place. Of the three handlers, only this one calls
            // ResolveCurrentCashier after saving.
            if (EditEmployee(win, App.Data.Cashiers[list.SelectedIndex], isNew: false))
            { Storage.Save(App.Data); ResolveCurrentCashier(); Reload(); }
        };
        var delBtn = MainWindow.MakeButton("Удалить", "#1e222b");
        delBtn.Click += (_, _) =>
        {
            if (list.SelectedIndex < 0) return;
            var c = App.Data.Cashiers[list.SelectedIndex];
            if (MessageBox.Show("Удалить сотрудника «" + c.Name + "»?", "Сотрудники",
                MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // The selection is read again after the modal confirmation, and it still matches the
            // collection because Reload mirrors it.
            App.Data.Cashiers.RemoveAt(list.SelectedIndex);
            Storage.Save(App.Data);
            Reload();
        };

        var closeBtn = MainWindow.MakeButton("Готово", "#f06a1f");
        closeBtn.Click += (_, _) => win.Close();

        root.Children.Add(new TextBlock { Text = "СОТРУДНИКИ (конфигурация)", FontSize = 16, FontWeight = FontWeights.SemiBold });
        root.Children.Add(new TextBlock
        {
            Text = "Роль и PIN задают, кто в какую смену может входить и какие действия в кассе ему доступны. Администратор всегда может всё.\nPIN хранится в данных программы; при развёртывании по сети его можно будет приводить к серверному формату без переделки этого раздела.",
            Foreground = Theme.Ink3, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 10)
        });
        root.Children.Add(list);
        var row = new WrapPanel();
        row.Children.Add(addBtn); row.Children.Add(editBtn); row.Children.Add(delBtn);
        root.Children.Add(row);
        root.Children.Add(new Border { Height = 1, Background = Theme.Border, Margin = new Thickness(0, 14, 0, 10) });
        root.Children.Add(closeBtn);

        win.Content = root;
        // Blocks until the window closes. Every change has already been saved by its button
        // handler, so nothing is saved here.
        win.ShowDialog();
    }

    // ---------------- общее: согласования, сотрудники, вход ----------------

    // Диалог согласования: по умолчанию — на сервер; если сервер недоступен
    // или срок ожидания истёк — обход по PIN старшего (причина уходит в журнал).
    // perm — право сотрудника, которое позволяет обойти согласование по PIN.
    public bool ConfirmByApproval(Window owner, string perm, string operationType,
        string reason, double? amountBefore, double? amountAfter, string? itemName = null,
        double? qtyBefore = null, double? qtyAfter = null, string? lineItemId = null)
    {
        // Close, the Closed event and late poll results can all arrive, and done makes only the
        // first one count. Result is what the method returns once ShowDialog ends.
        bool done = false, result = false;
        var win = new Window
        {
            Title = "Требуется согласование", Width = 460, Height = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = owner, ResizeMode = ResizeMode.NoResize,
            Background = Theme.Bg, Foreground = Theme.Ink
        };
        var status = new TextBlock { Text = "Отправляем запрос на сервер", Foreground = Theme.Ink2, Margin = new Thickness(0, 6, 0, 12), TextWrapping = TextWrapping.Wrap };
        var sendBtn = new Button { Content = "Отправить запрос", Padding = new Thickness(16, 8, 16, 8), Background = Theme.Accent, Foreground = Theme.OnAccent, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand, MinWidth = 120 };
        var cancelBtn = new Button { Content = "Отменить", Padding = new Thickness(16, 8, 16, 8), Background = Theme.BgElev, Foreground = Theme.Ink, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand, MinWidth = 120, Margin = new Thickness(0, 0, 6, 0) };
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = operationType + " требует подтверждения управляющего", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Theme.Ink, TextWrapping = TextWrapping.Wrap });
        var reasonBox = new TextBox { Text = reason, Height = 70, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Background = Theme.BgElev, Foreground = Theme.Ink, BorderBrush = Theme.Border, BorderThickness = new Thickness(1), Padding = new Thickness(6), Margin = new Thickness(0, 8, 0, 6) };
        panel.Children.Add(new TextBlock { Text = "Причина", FontSize = 12, Foreground = Theme.Ink3 });
        panel.Children.Add(reasonBox);
        panel.Children.Add(status);
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var overrideBtn = new Button { Content = "Обход по PIN управляющего", Padding = new Thickness(16, 8, 16, 8), Background = Theme.BgElev, Foreground = Theme.Ink3, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(0, 0, 6, 0), Visibility = Visibility.Collapsed };
        row.Children.Add(overrideBtn);
        row.Children.Add(cancelBtn);
        row.Children.Add(sendBtn);
        panel.Children.Add(row);
        win.Content = panel;

        // approvalId stays 0 until the server creates the request. While it is 0, polling does
        // nothing and the override reports nothing to the server.
        var crid = System.Guid.NewGuid().ToString();
        long approvalId = 0;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };

        // Only the first call records an outcome, so a later cancel cannot undo an approval.
        void Close(bool ok) { if (done) return; done = true; result = ok; timer.Stop(); win.Close(); }

        void OverridePin()
        {
            var pin = Dialogs.AskPin(win, "Обход согласования", "Операцию одобряет старший.\nВведите PIN старшего сотрудника:");
            if (string.IsNullOrWhiteSpace(pin)) return;
            // Only the first employee whose PIN verifies is considered. That employee passes if
            // admin or holding perm, and any PIN matching App.Data.ManagerPin also passes.
            var approver = App.Data.Cashiers?.FirstOrDefault(c => PinSecurity.Verify(c.Pin, pin));
            bool allowed = approver != null && (approver.Role == "admin"
                || MainWindow.PermOf(approver, perm))
                || PinSecurity.Verify(App.Data.ManagerPin, pin);
            if (!allowed) { MessageBox.Show(win, "Неверный PIN или у сотрудника нет права.", "Обход"); return; }
            if (approvalId > 0)
            {
                // The task is discarded without awaiting, so a server failure here does not block
                // the override. The catch only covers exceptions thrown before the call returns.
                try { _ = Api.ApprovalOfflineOverrideAsync(approvalId, pin, "approved", "Обход по PIN старшего"); } catch { }
            }
            Audit("approval_offline_override", amountBefore, null, "Обход согласования: " + operationType);
            Close(true);
        }
        overrideBtn.Click += (_, _) => OverridePin();

        async void Send()
        {
            var r = reasonBox.Text.Trim();
            // An empty reason stops before any request is sent.
            if (r.Length == 0) { status.Text = "Укажите причину."; return; }
            // The button and the reason box stay disabled even after a server error, so from then
            // on the only ways out are the override or cancel.
            sendBtn.IsEnabled = false; reasonBox.IsEnabled = false;
            status.Text = "Отправляем запрос…";

            var env = await Api.CreateApprovalAsync(new { Crid = crid, OperationType = operationType, Reason = r, Cashier = _cashier, AmountBefore = amountBefore, AmountAfter = amountAfter, ItemName = itemName, QtyBefore = qtyBefore, QtyAfter = qtyAfter, LineItemId = lineItemId });
            if (!env.Ok || env.Data == null) { status.Text = "Сервер недоступен. Доступен обход по PIN старшего."; overrideBtn.Visibility = Visibility.Visible; return; }
            approvalId = env.Data.Id;
            // The server may decide at once; approved or rejected closes the dialog without
            // polling.
            if (env.Data.Status == "approved") { Close(true); return; }
            if (env.Data.Status == "rejected") { status.Text = "Отклонено менеджером."; Close(false); return; }
            status.Text = "Ждём ответа менеджера…";

            timer.Start();
        }
        int elapsed = 0;
        async void Tick(object? s, EventArgs e)
        {
            // elapsed grows by 2 per tick, counting intervals rather than wall-clock time.
            if (done || approvalId == 0) return;
            elapsed += 2;
            var gv = await Api.GetApprovalAsync(approvalId);
            // This check is repeated after the await because the dialog may have closed while the
            // request was in flight.
            if (done) return;
            if (gv.Ok && gv.Data != null)
            {
                if (gv.Data.Status == "approved") { status.Text = "Одобрено: " + (gv.Data.DecidedByName ?? "менеджер"); Close(true); return; }
                if (gv.Data.Status == "rejected") { status.Text = "Отклонено: " + gv.Data.DecidedReason; Close(false); return; }
                // Expiry stops polling for good, leaving the override or cancel as the only ways
                // out.
                if (gv.Data.Status == "expired") { status.Text = "Истёк срок. Доступен обход по PIN старшего."; overrideBtn.Visibility = Visibility.Visible; timer.Stop(); return; }
            }
            // Failed polls and pending statuses land here. After 60 ticks (elapsed 120) the
            // override button appears while polling goes on.
            status.Text = "Ждём ответа менеджера… (" + elapsed + " c)";
            if (elapsed >= 120 && overrideBtn.Visibility != Visibility.Visible) overrideBtn.Visibility = Visibility.Visible;
        }
        sendBtn.Click += (_, _) => Send();
        cancelBtn.Click += (_, _) => Close(false);
        timer.Tick += Tick;
        // Closing from the title bar also sets done and stops the timer, and result stays false
        // unless Close(true) ran first.
        win.Closed += (_, _) => { done = true; timer.Stop(); };
        win.ShowDialog();
        return result;
    }

    // Отчёт о прибыли: по смене — выручка и себестоимость проданного,
    // по каталогу — потенциальная маржа по текущим ценам.
    void RefreshProfitStatus()
    {
        var sold = new Dictionary<int, double[]>(); // productId → [qty, revenue, cost, fullyPriced(0/1)]
        var names = new Dictionary<int, string>();
        double rev = 0, cost = 0; bool anyUnpriced = false;
        // Fully returned orders are skipped. Partially returned lines count only their net
        // quantity through NetQty.
        if (_shift?.Orders != null)
            foreach (var o in _shift.Orders.Where(x => !x.Returned))
                foreach (var l in o.Lines)
                {
                    var c = Pricing.Cost(l.ProductId);
                    // A cost of zero or less counts as missing: the line adds revenue but no cost,
                    // and its product stops being fully priced.
                    bool has = c > 0;
                    // E.g. qty 3 with 1 returned, price 150 and cost 90 gives revenue 300 and cost
                    // 180.
                    double r = NetQty(l) * l.Price, cs = has ? NetQty(l) * c : 0;
                    rev += r; cost += cs;
                    if (!has) anyUnpriced = true;
                    // A new product starts as fully priced (1), and one unpriced line anywhere
                    // sets it to 0 for good.
                    if (!sold.TryGetValue(l.ProductId, out var a)) a = new double[] { 0, 0, 0, 1 };
                    a[0] += NetQty(l); a[1] += r; a[2] += cs; if (!has) a[3] = 0;
                    // Each line overwrites the name, so the last line's name for a product is
                    // kept.
                    sold[l.ProductId] = a; names[l.ProductId] = l.Name;
                }
        double profit = rev - cost;
        summary.Text = "Смена — выручка: " + Fmt.Money(rev) + "    себестоимость: " + Fmt.Money(cost) + (anyUnpriced ? "\nЧасть позиций без себестоимости — задайте тех.карту или проведите приход с ценой." : "");
        // Margin is profit over revenue in percent, rounded to one decimal and printed with the
        // invariant culture. Profit 120 on revenue 300 shows 40%, and the margin is left out when
        // revenue is 0.
        summary2.Text = "Прибыль за смену: " + Fmt.Money(profit) + (rev > 0 ? "   (маржа " + Math.Round(profit / rev * 100, 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%)" : "");
        summary2.Foreground = profit >= 0 ? Hex("#3FB46B") : Hex("#E5484D");
        // The 0/1 flag is stored as a double, so it is read with a 0.5 threshold. Products with
        // any unpriced line show dashes for cost, profit and margin and are never marked Good.
        var rows = sold.Select(kv => { bool has = kv.Value[3] > 0.5; double pr = kv.Value[1] - kv.Value[2];
            return new ProfitRow { Name = names.TryGetValue(kv.Key, out var n) ? n : "#" + kv.Key, Col1 = kv.Value[0].ToString("0.###"), Col2 = Fmt.Money(kv.Value[1]), CostText = has ? Fmt.Money(kv.Value[2]) : "—", ProfitText = has ? Fmt.Money(pr) : "—", MarginText = has && kv.Value[1] > 0 ? Math.Round(pr / kv.Value[1] * 100, 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%" : "—", Good = has && pr >= 0 }; }).OrderBy(x => x.Name).ToList();
        // The true flag selects the shift column set, and the active view's toggle button gets the
        // orange fill.
        BuildProfitColumns(profitGrid, true);
        profitGrid.ItemsSource = rows;
        bShift.Background = Hex("#f06a1f"); bCatalog.Background = Hex("#1e222b");
    }
    void RefreshCatalogProfit()
    {
        int withCost = 0;
        // Col1 holds the effective price and Col2 stays empty. E.g. price 200 and cost 150 give
        // profit 50 and a margin of 25%.
        var rows = Goods.OrderBy(p => p.Name).Select(p => { double pr = Pricing.Eff(p), c = Pricing.Cost(p); bool has = c > 0; if (has) withCost++; double gp = pr - c; return new ProfitRow { Name = p.Name ?? "", Col1 = Fmt.Money(pr), Col2 = "", CostText = has ? Fmt.Money(c) : "—", ProfitText = has ? Fmt.Money(gp) : "—", MarginText = has && pr > 0 ? Math.Round(gp / pr * 100, 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%" : "—", Good = has && gp >= 0 }; }).ToList();
        summary.Text = "Каталог — потенциальная маржа по текущим ценам.";
        // Counts products whose cost is above zero against all products listed.
        summary2.Text = "С себестоимостью: " + withCost + " из " + rows.Count + " товаров";
        summary2.Foreground = Hex("#9AA3B2");
        BuildProfitColumns(profitGrid, false);
        profitGrid.ItemsSource = rows;
        bShift.Background = Hex("#1e222b"); bCatalog.Background = Hex("#f06a1f");
    }
    async void ReloadProfitFromServer()
    {
        // The outbox is flushed before stock is pulled for the first warehouse. The shift view is
        // then rebuilt, replacing the catalog view if that was shown.
        await FlushStockOutboxAsync();
        await PullServerStockAsync(Inv.FirstWhId);
        RefreshProfitStatus();
    }
}
