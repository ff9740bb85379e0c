/*
 * Shift lifecycle for the till: opening with starting cash, X-reports, closing into a history
 * capped at 100 shifts, cash in and out, the cash drawer, correction receipts, and the shift
 * journal with whole or partial returns. Most actions go to the fiscal device first. When opening
 * or closing fails on the device, the user may still carry the action out in the program only.
 * Each state change then updates the current _shift, saves it with PersistShift, redraws it with
 * RenderShift and writes an Audit entry. Returns reverse part of a ShiftOrder in a fixed order:
 * gift-card refund, fiscal return receipt, then the line, inventory and order refund totals.
 */
using System.Globalization;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace PelmeVio;

/// <summary>Смена: открытие, X-отчёт, закрытие, внесение и изъятие, денежный ящик, коррекция, журнал и возвраты.</summary>
public partial class MainWindow
{
    /// <summary>
    /// When no device is set, a StubFiscal is created and kept in _fiscal, so callers can use
    /// Fiscal without a null check.
    /// </summary>
    private IFiscalDevice Fiscal => _fiscal ??= new StubFiscal();

    private void OpenShift_Click(object sender, RoutedEventArgs e)
    {
        if (_shift.Open) { MessageBox.Show("Смена уже открыта с " + _shift.OpenedAt.ToString("dd.MM HH:mm"), "Смена"); return; }
        if (!Require("shift")) return;
        // A cancelled dialog (null) or a negative amount stops the opening; zero is accepted.
        var cash = Dialogs.AskNumber(this, "Открытие смены", "Наличные в кассе на начало смены:", 0);
        if (cash == null || cash < 0) return;
        // Because of the short-circuit, the question appears only when the device fails; answering
        // anything but Yes aborts, while Yes opens the shift in the program without the device.
        if (!Fiscal.OpenShift(_cashier, out var err) &&
            MessageBox.Show("ККТ не открыла смену: " + err + "\nОткрыть смену в программе без ККТ?", "Смена", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        _shift = new Shift { Open = true, OpenedAt = DateTime.Now, OpeningCash = cash.Value };
        PersistShift();
        RenderShift();
        Audit("shift_open", cash.Value);
    }

    /// <summary>
    /// Builds the text summary used by the X-report and the close confirmation, including the cash
    /// expected in the drawer.
    /// </summary>
    private string ShiftSummary(Shift s)
    {
        double cash = s.Orders.Sum(o => o.CashPart), card = s.Orders.Sum(o => o.CardPart);
        double refCash = s.Orders.Sum(o => o.RefundCash) + s.RefundCashOther, refCard = s.Orders.Sum(o => o.RefundCard) + s.RefundCardOther;
        // Only cash flows count toward the drawer; card and gift payments do not. Example: opening
        // 1000 + cash sales 5000 - cash refunds 300 + cash in 200 - cash out 1000 + rounding -2 +
        // courier handovers 500 = 5398.
        double inDrawer = s.OpeningCash + cash - refCash + s.CashInTotal - s.CashOutTotal + s.CashRoundingDiff + s.CourierHandoverTotal;
        return "Чеков: " + s.Orders.Count + "\nНаличные: " + Fmt.Money(cash) + "\nКарта: " + Fmt.Money(card)
               + "\nВозвраты: " + Fmt.Money(refCash + refCard) + "\nВнесено: " + Fmt.Money(s.CashInTotal) + "\nИзъято: " + Fmt.Money(s.CashOutTotal)
               + (s.CashRoundingDiff != 0 ? "\nОкругление наличных: " + Fmt.Money(s.CashRoundingDiff) : "")
               + (s.CourierHandoverTotal != 0 ? "\nСдачи курьеров: " + Fmt.Money(s.CourierHandoverTotal) : "")
               + (s.Orders.Any(o => o.GiftPart > 0) ? "\nПодарочными картами: " + Fmt.Money(s.Orders.Sum(o => o.GiftPart - o.RefundGift)) : "")
               + "\nВ денежном ящике: " + Fmt.Money(inDrawer);
    }

    private void XReport_Click(object sender, RoutedEventArgs e)
    {
        // A device failure is reported, but the program's own summary is still shown, including
        // for a closed shift.
        if (!Fiscal.XReport(out var err)) MessageBox.Show("ККТ: " + err, "X-отчёт");
        MessageBox.Show((_shift.Open ? "Смена с " + _shift.OpenedAt.ToString("dd.MM HH:mm") : "Смена закрыта") + "\n\n" + ShiftSummary(_shift), "X-отчёт");
    }

    private void CloseShift_Click(object sender, RoutedEventArgs e)
    {
        if (!_shift.Open) { MessageBox.Show("Смена не открыта.", "Смена"); return; }
        if (!Require("shift")) return;
        if (MessageBox.Show("Закрыть смену?\n\n" + ShiftSummary(_shift), "Закрытие смены", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // A failed X-report only warns; it does not stop the close.
        if (App.Data.PrintXOnClose && !Fiscal.XReport(out var xerr)) MessageBox.Show("X-отчёт не напечатан: " + xerr, "Смена");
        if (!Fiscal.CloseShift(_cashier, out var err) &&
            MessageBox.Show("ККТ не закрыла смену: " + err + "\nЗакрыть смену в программе?", "Смена", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // The same Shift object is marked closed and archived. _shift then gets a fresh, unopened
        // Shift, so later orders cannot land in the archived one.
        var closed = _shift;
        closed.Open = false;
        closed.ClosedAt = DateTime.Now;
        App.Data.ShiftHistory.Add(closed);
        // The history keeps at most 100 shifts; adding the 101st drops the oldest one at index 0.
        if (App.Data.ShiftHistory.Count > 100) App.Data.ShiftHistory.RemoveAt(0);
        App.Data.LastShift = closed;
        _shift = new Shift();
        PersistShift();
        RenderShift();
        Audit("shift_close", closed.Orders.Sum(NetTotal), message: "чеков " + closed.Orders.Count);
    }

    private void CashIn_Click(object sender, RoutedEventArgs e) => CashMove(true);
    private void CashOut_Click(object sender, RoutedEventArgs e) => CashMove(false);

    /// <summary>
    /// Shared by cash in and cash out. Unlike opening and closing, a device failure aborts the move
    /// with no program-only fallback, so the totals change only after the device succeeds.
    /// </summary>
    private void CashMove(bool income)
    {
        if (!App.Data.CashInOutEnabled) { MessageBox.Show("Внесение и изъятие выключены в настройках (раздел «Касса»).", "Смена"); return; }
        if (!_shift.Open) { MessageBox.Show("Смена не открыта.", "Смена"); return; }
        if (!Require("shift")) return;
        var sum = Dialogs.AskNumber(this, income ? "Внесение" : "Изъятие", "Сумма:", 0);
        // The pattern rejects both a cancelled dialog (null) and amounts that are zero or
        // negative.
        if (sum is not > 0) return;
        string? err;
        bool ok = income ? Fiscal.CashIn(sum.Value, _cashier, out err) : Fiscal.CashOut(sum.Value, _cashier, out err);
        if (!ok) { MessageBox.Show("ККТ: " + err, income ? "Внесение" : "Изъятие"); return; }
        if (income) _shift.CashInTotal += sum.Value; else _shift.CashOutTotal += sum.Value;
        PersistShift();
        // The drawer is opened only after the totals are saved; a drawer failure shows a warning
        // but does not undo the move.
        OpenDrawer();
        Audit(income ? "cash_in" : "cash_out", sum.Value);
    }

    private void Drawer_Click(object sender, RoutedEventArgs e)
    {
        // An audit entry is written only when the drawer actually opened. With no drawer mode
        // configured, OpenDrawer returns false silently.
        if (OpenDrawer()) Audit("drawer_open", message: "без продажи");
    }

    /// <summary>Команда ящика: числа через запятую или пробел, десятичные или 0x…; по умолчанию ESC p 0 25 250.</summary>
    internal static byte[] DrawerBytes(string? cmd)
    {
        // Semicolons are also accepted as separators. Each token is parsed as a byte in decimal,
        // or in hex after a 0x prefix. Example: "27, 112;0x00" gives {27, 112, 0}.
        var parts = (cmd ?? "").Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
        var bytes = new List<byte>();
        foreach (var p in parts)
        {
            var t = p.Trim();
            // Tokens that are not valid bytes, such as "300", "zz" or a bare "0x", are skipped
            // silently instead of failing the whole command.
            if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? byte.TryParse(t[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b) : byte.TryParse(t, out b))
                bytes.Add(b);
        }
        // If no token survives, including null or empty input, the default sequence is used.
        return bytes.Count > 0 ? bytes.ToArray() : new byte[] { 27, 112, 0, 25, 250 };
    }

    /// <summary>Денежный ящик по настройке CashDrawer: через ККТ, через чековый принтер или COM-порт.</summary>
    private bool OpenDrawer()
    {
        var d = App.Data;
        string? err = null;
        bool ok = true;
        // Any mode other than the three known codes returns false without a warning.
        switch (d.CashDrawer)
        {
            case "fiscal":
                ok = Fiscal.OpenDrawer(out err);
                break;
            case "printer":
                // With no printer name set, the system default print queue is used; exceptions
                // such as a missing print queue become an ordinary failure.
                try { ok = RawPrint.SendBytes(string.IsNullOrWhiteSpace(d.PrinterName) ? System.Printing.LocalPrintServer.GetDefaultPrintQueue().FullName : d.PrinterName, DrawerBytes(d.CashDrawerCmd), out err); }
                catch (Exception ex) { ok = false; err = ex.Message; }
                break;
            case "com":
                try
                {
                    // The port defaults to COM1 at 9600 baud; the one-second write timeout keeps a
                    // stuck port from hanging the UI for long, and the using block closes the port
                    // afterwards.
                    using var sp = new SerialPort(d.CashDrawerPort ?? "COM1", 9600) { WriteTimeout = 1000 };
                    sp.Open();
                    var bytes = DrawerBytes(d.CashDrawerCmd);
                    sp.Write(bytes, 0, bytes.Length);
                }
                catch (Exception ex) { ok = false; err = ex.Message; }
                break;
            default:
                return false;
        }
        if (!ok) PosToast.Warn(this, "Денежный ящик не открылся", err);
        return ok;
    }

    private void Correction_Click(object sender, RoutedEventArgs e)
    {
        // Only devices that also implement IFiscalCorrection can print a correction receipt; all
        // others are refused before any dialog appears.
        if (Fiscal is not IFiscalCorrection fc) { MessageBox.Show("ККТ не поддерживает чек коррекции.", "Коррекция"); return; }
        if (!Require("shift")) return;
        var win = new Window { Title = "Чек коррекции", Owner = this, Width = 440, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Hex("#171a21"), Foreground = Theme.Ink };
        // The click handler reads SelectedIndex rather than the code arrays, so the label order in
        // each box must stay as written: index 0 means income, the second basis entry means by
        // order, and index 0 means cash.
        var kind = MakeChoiceBox(new[] { "Приход", "Расход" }, new[] { "in", "out" }, "in", "in");
        var basis = MakeChoiceBox(new[] { "Самостоятельно", "По предписанию" }, new[] { "self", "order" }, "self", "self");
        var pay = MakeChoiceBox(new[] { "Наличные", "Безналичные" }, new[] { "cash", "card" }, "cash", "cash");
        var date = new TextBox { Text = DateTime.Today.ToString("dd.MM.yyyy") };
        var num = new TextBox();
        var sum = new TextBox();
        var root = new StackPanel { Margin = new Thickness(18) };
        foreach (var (label, c) in new (string, Control)[] { ("Тип", kind), ("Основание", basis), ("Дата документа-основания", date), ("Номер документа", num), ("Сумма", sum), ("Оплата", pay) })
        {
            root.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 2) });
            root.Children.Add(c);
        }
        var ok = InvBtn("Пробить", true);
        ok.Margin = new Thickness(0, 14, 0, 0);
        ok.Click += (_, _) =>
        {
            // The sum accepts a comma or a dot and must be positive; the date and document number
            // are passed as typed, without validation.
            if (!double.TryParse(sum.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var total) || total <= 0)
            { MessageBox.Show("Укажите сумму.", "Коррекция"); return; }
            // On a device error the dialog stays open so the user can correct the fields; setting
            // DialogResult on success closes it.
            if (!fc.PrintCorrection(kind.SelectedIndex == 0, basis.SelectedIndex == 1 ? "order" : "self", date.Text.Trim(), num.Text.Trim(), total,
                    pay.SelectedIndex == 0 ? PayKind.Cash : PayKind.Card, _cashier, out var err))
            { MessageBox.Show("ККТ: " + err, "Коррекция"); return; }
            Audit("correction", total, message: (kind.SelectedIndex == 0 ? "приход" : "расход") + ", документ " + num.Text.Trim());
            win.DialogResult = true;
        };
        root.Children.Add(ok);
        win.Content = root;
        win.ShowDialog();
    }

    // ── журнал смены и возвраты ──
    private static JournalRow ToRow(ShiftOrder o) => new()
    {
        Order = o, Returned = o.Returned, Num = o.Number.ToString(), Time = o.At.ToString("HH:mm"), Sum = Fmt.Money(o.Total),
        Pay = o.Payment switch { "card" => "карта", "mixed" => "смешанная", _ => "наличные" }, Cashier = o.CashierName,
        Status = o.Returned ? "возвращён" : o.ReturnedAmount > 0 ? "частичный возврат " + Fmt.Money(o.ReturnedAmount) : "",
    };

    private void Journal_Click(object sender, RoutedEventArgs e)
    {
        var win = new Window { Title = "Журнал смены", Owner = this, Width = 760, Height = 560,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Hex("#171a21"), Foreground = Theme.Ink };
        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, HeadersVisibility = DataGridHeadersVisibility.Column };
        // Each column binds by property name, so these strings must match JournalRow's properties;
        // only the status column stretches to fill the width.
        foreach (var (h, p) in new[] { ("№", "Num"), ("Время", "Time"), ("Сумма", "Sum"), ("Оплата", "Pay"), ("Кассир", "Cashier"), ("Статус", "Status") })
            grid.Columns.Add(new DataGridTextColumn { Header = h, Binding = new Binding(p), Width = p == "Status" ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto });
        // The rows are rebuilt from _shift.Orders newest first; Reload runs after each return so
        // the status column reflects the new refund totals.
        void Reload() => grid.ItemsSource = _shift.Orders.OrderByDescending(o => o.At).Select(ToRow).ToList();
        Reload();
        var whole = InvBtn("Вернуть чек", false);
        var lines = InvBtn("Вернуть позиции", false);
        var close = InvBtn("Закрыть", true);
        // The buttons do nothing while no row is selected.
        whole.Click += async (_, _) => { if (grid.SelectedItem is JournalRow r) { await ReturnCheck(win, r.Order!, true); Reload(); } };
        lines.Click += async (_, _) => { if (grid.SelectedItem is JournalRow r) { await ReturnCheck(win, r.Order!, false); Reload(); } };
        close.Click += (_, _) => win.Close();
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        bar.Children.Add(whole); bar.Children.Add(lines); bar.Children.Add(close);
        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(grid);
        win.Content = root;
        win.ShowDialog();
    }

    /// <summary>Возврат всего чека или выбранных позиций, не больше того, что ещё не возвращено.</summary>
    private async Task ReturnCheck(Window owner, ShiftOrder o, bool whole)
    {
        // Quantities are doubles, so a line counts as still returnable only when its remaining
        // quantity is above 1e-9, which ignores rounding noise.
        var left = o.Lines.Where(l => NetQty(l) > 1e-9).ToList();
        if (left.Count == 0 || NetTotal(o) <= 0) { MessageBox.Show(owner, "По чеку №" + o.Number + " уже всё возвращено.", "Возврат"); return; }
        if (!Require("return")) return;
        var picks = new List<(ShiftLine line, double qty)>();
        if (whole) picks.AddRange(left.Select(l => (l, NetQty(l))));
        else
            foreach (var l in left)
            {
                var q = Dialogs.AskNumber(owner, "Возврат", l.Name + " — вернуть (осталось " + NetQty(l).ToString("0.###") + "):", 0);
                if (q is not > 0) continue;
                // Asking more than remains on any one line aborts the whole return, including
                // lines already picked; a cancel or zero skips only that line.
                if (q.Value > NetQty(l) + 1e-9) { MessageBox.Show(owner, "Нельзя вернуть больше, чем продано: " + l.Name, "Возврат"); return; }
                picks.Add((l, q.Value));
            }
        if (picks.Count == 0) return;
        // The amount is rounded to kopecks and capped at what remains of the order, so repeated
        // partial returns never exceed it.
        double amount = Math.Min(NetTotal(o), Math.Round(picks.Sum(p => p.qty * p.line.Price), 2));
        if (App.Data.ApprovalsEnabled &&
            !ConfirmByApproval(owner, "return", "Возврат по чеку №" + o.Number, "", NetTotal(o), NetTotal(o) - amount,
                whole ? null : string.Join(", ", picks.Select(p => p.line.Name))))
            return;
        // Часть, оплаченная подарочной картой, возвращается на карту; чек возврата — на деньги.
        double gift = o.PaidGiftCode == null ? 0 : Math.Round(Math.Min(amount, Math.Max(0, o.GiftPart - o.RefundGift)), 2);
        double money = Math.Round(amount - gift, 2);
        double cashLeft = Math.Max(0, o.CashPart - o.RefundCash);
        double cash = Math.Min(money, cashLeft), card = Math.Round(money - cash, 2);
        // With a gift part, each price is scaled by money/amount so the fiscal receipt totals only
        // the money part: price 500 × 2 with money 400 of amount 1000 becomes 200 × 2 = 400.
        var items = picks.Select(p => new FiscalPosition(p.line.Name, gift > 0 ? Math.Round(p.line.Price * money / amount, 2) : p.line.Price, p.qty, p.line.Unit, p.line.IsService, p.line.MarkingCode)).ToList();
        // The key contains the amount already returned before this return, so a retry of the same
        // return reuses its key, while each later return on the order gets a new one.
        var giftKey = "return-" + o.ServerOrderKey + "-" + o.ReturnedAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        // The card is refunded before the fiscal receipt, so a card failure stops the return with
        // nothing printed.
        if (gift > 0)
        {
            var rf = await Api.GiftcardRefundAsync(o.PaidGiftCode!, gift, giftKey, "возврат по чеку №" + o.Number);
            if (!rf.Ok) { MessageBox.Show(owner, "На подарочную карту не вернулось: " + rf.Error + "\nВозврат не проведён.", "Возврат"); return; }
        }
        string? err = null;
        // A return paid fully by gift card prints nothing. A split cash-and-card return uses the
        // mixed-return call only on that particular driver type. Every other case goes out as one
        // receipt paid by whichever part is larger.
        bool ok = money <= 0 || (cash > 0 && card > 0 && Fiscal is AtolRuntimeFptr atol
            ? atol.PrintReturnMixed(items, cash, card, _cashier, out err)
            : Fiscal.PrintReturn(items, money, card > cash ? PayKind.Card : PayKind.Cash, _cashier, out err));
        if (!ok)
        {
            // If the receipt fails, the gift refund is taken back by redeeming the same amount
            // under an "undo-" key; the task is not awaited.
            if (gift > 0) _ = Api.GiftcardRedeemAsync(o.PaidGiftCode!, gift, null, "undo-" + giftKey);
            MessageBox.Show(owner, "Чек возврата не пробит: " + err, "Возврат");
            return;
        }
        foreach (var (line, qty) in picks)
        {
            // Non-service lines go back into stock at the first warehouse; services have no stock
            // to restore.
            line.ReturnedQty = Math.Round(line.ReturnedQty + qty, 3);
            if (!line.IsService) Inv.Add(Inv.FirstWhId, line.ProductId, qty);
        }
        o.ReturnedAmount = Math.Round(o.ReturnedAmount + amount, 2);
        o.RefundCash = Math.Round(o.RefundCash + cash, 2);
        o.RefundCard = Math.Round(o.RefundCard + card, 2);
        o.RefundGift = Math.Round(o.RefundGift + gift, 2);
        // The order is marked fully returned only when every line is within the tolerance of zero
        // remaining.
        o.Returned = o.Lines.All(l => NetQty(l) <= 1e-9);
        // The copies carry the returned quantity, not the sold quantity, so the marketplace return
        // covers only what was returned.
        var subset = picks.Select(p => new ShiftLine { ProductId = p.line.ProductId, Name = p.line.Name, Qty = p.qty, Price = p.line.Price, IsService = p.line.IsService, Unit = p.line.Unit }).ToList();
        QueueMarketplaceReturn(o, subset, amount, whole);
        PersistShift();
        RenderShift();
        Audit("return", amount, o.Number, whole ? "весь чек" : string.Join(", ", subset.Select(l => l.Name + " × " + l.Qty)));
        // The drawer opens only when cash was handed back, after the state has been saved.
        if (cash > 0) OpenDrawer();
        _ = FlushOutbox();
        MessageBox.Show(owner, "Возврат " + Fmt.Money(amount) + (cash > 0 ? "\nНаличными: " + Fmt.Money(cash) : "") + (card > 0 ? "\nНа карту: " + Fmt.Money(card) : "")
            + (gift > 0 ? "\nНа подарочную карту " + o.PaidGiftCode + ": " + Fmt.Money(gift) : ""), "Возврат");
    }
}
