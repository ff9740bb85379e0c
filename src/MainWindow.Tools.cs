/*
 * Builds the modal service windows of the main window in code: the price list with label printing,
 * the profit report, the product picker and table reservations. Each window is assembled from
 * controls whose handlers sit on a small state object (PriceListState, ProductPickerState,
 * ReservationsState) or in local closures. Each window is then shown with ShowDialog, so the
 * calling method waits until the window closes. PickProduct hands back the picker's result after
 * its window closes, and AddReservation reports whether the server accepted a reservation.
 * Profit_Click puts its controls into the shared fields so that the refresh methods can fill them.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace PelmeVio;

/// <summary>Сервисные окна: цены и ценники, прибыль, выбор товара, брони.</summary>
public partial class MainWindow
{
    // поля окна прибыли: их задаёт ShowProfit, их читают RefreshProfitStatus и RefreshCatalogProfit
    private TextBlock summary = new(), summary2 = new();
    private DataGrid profitGrid = new();
    private Button bShift = new(), bCatalog = new();

    /// <summary>
    /// Skips changes smaller than 0.005, so 99.999 to 100.003 (a difference of 0.004) is not
    /// logged; anything else is appended with the cashier, the time and the reason.
    /// </summary>
    private void LogPrice(Product p, double old, double @new, string reason)
    {
        if (Math.Abs(old - @new) < 0.005) return;
        App.Data.PriceLog.Add(new PriceChange { ProductId = p.Id, Name = p.Name ?? "", Old = old, New = @new, At = DateTime.Now, Cashier = _cashier, Reason = reason });
        // Removes the oldest entries from the front so at most 2000 remain; at 2001 entries only
        // the first one is dropped.
        if (App.Data.PriceLog.Count > 2000) App.Data.PriceLog.RemoveRange(0, App.Data.PriceLog.Count - 2000);
    }

    /// <summary>
    /// Yields an empty string both for a null id and for an id that matches no category in _cats.
    /// </summary>
    private string CatName(int? id) => id == null ? "" : _cats.FirstOrDefault(c => c.Id == id)?.Name ?? "";

    /// <summary>Штрихкоды товара через «|», как их читает ImportCsv_Click.</summary>
    private string BarcodeOf(int productId)
    {
        // App.Data.Barcodes maps a code to a product id, so every key whose value is this id is
        // one of its codes.
        var codes = App.Data.Barcodes.Where(kv => kv.Value == productId).Select(kv => kv.Key).ToList();
        var own = _all.FirstOrDefault(p => p.Id == productId)?.Barcode?.Trim();
        // The product's own Barcode goes first unless it is already among the mapped codes; own
        // "A" with mapped "B" and "C" gives "A|B|C", and a product with no codes gives "".
        if (!string.IsNullOrEmpty(own) && !codes.Contains(own)) codes.Insert(0, own);
        return string.Join("|", codes);
    }

    // ── цены ──
    private void PriceList_Click(object sender, RoutedEventArgs e)
    {
        // Does not open the window when Require rejects the "revalue" key.
        if (!Require("revalue")) return;
        // The state object holds the window, search box and list, and its handlers work on them;
        // owner gives those handlers access back to this window.
        var st = new PriceListState { owner = this };
        st.win = new Window { Title = "Цены", Owner = this, Width = 760, Height = 640, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Hex("#171a21") };
        st.search = new TextBox { FontSize = 15, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 10), Background = Hex("#1e222b"), Foreground = Theme.Ink, BorderBrush = Hex("#2a2f3a") };
        st.list = new ListBox { Background = Hex("#1e222b"), Foreground = Theme.Ink, BorderBrush = Hex("#2a2f3a"), FontSize = 14 };
        st.search.TextChanged += st.Search_TextChanged;
        var bar = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // Each tuple is caption, click handler and the primary-style flag. The label button passes
        // st.Selected(), which may be null; PrintLabel then asks for a selection.
        foreach (var (text, handler, primary) in new (string, RoutedEventHandler, bool)[]
        {
            ("Задать цену", st.SetPrice_Click, true), ("Сбросить фикс. цену", st.ResetPrice_Click, false), ("Наценки категорий", st.CategoryMarkup_Click, false),
            ("История цен", st.PriceHistory_Click, false), ("Ценник", (_, _) => PrintLabel(st.Selected()), false), ("Закрыть", st.Close_Click, false),
        })
        {
            var b = InvBtn(text, primary);
            b.Margin = new Thickness(0, 0, 8, 6);
            b.Click += handler;
            bar.Children.Add(b);
        }
        var root = new DockPanel { Margin = new Thickness(14) };
        // The list is added last so the DockPanel gives it the space left between the docked
        // search box and button bar.
        DockPanel.SetDock(st.search, Dock.Top); DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(st.search); root.Children.Add(bar); root.Children.Add(st.list);
        st.win.Content = root;
        st.Refresh();
        // Focus is set on Loaded, once the window's controls are live, so typing goes straight
        // into the search box.
        st.win.Loaded += (_, _) => st.search.Focus();
        st.win.ShowDialog();
    }

    private void PriceHistoryMenu_Click(object sender, RoutedEventArgs e) => PriceHistory(this);

    /// <summary>Ценник на принтере этикеток: название и цена, текст в Windows-1251.</summary>
    private void PrintLabel(Product? p)
    {
        // A null product means nothing is selected in the calling list.
        if (p == null) { MessageBox.Show("Выберите товар"); return; }
        var d = App.Data;
        // The printer counts as not configured when its mode is empty or "none", or when no
        // printer name is set.
        if (string.IsNullOrEmpty(d.LabelPrinter) || d.LabelPrinter == "none" || string.IsNullOrWhiteSpace(d.LabelPrinterName))
        { MessageBox.Show("Принтер этикеток не настроен (Настройки → Оборудование).", "Ценник"); return; }
        // Double quotes in the name become apostrophes because the name is placed inside a quoted
        // TSPL TEXT argument. In the price, both no-break spaces become plain spaces and the ruble
        // sign becomes the word, so the text sent in Windows-1251 carries plain characters.
        string name = (p.Name ?? "").Replace("\"", "'"), price = Fmt.Money(Pricing.Eff(p)).Replace('\u00A0', ' ').Replace('\u202F', ' ').Replace("₽", "руб.");
        // Mode "tspl" sends TSPL commands for a 58×40 mm label: the name at (20,20) in font 3 and
        // the price at (20,120) at double scale, then one copy. Any other mode sends plain lines:
        // the name, a blank line, the price, the barcodes joined by "|", then blank lines.
        string text = d.LabelPrinter == "tspl"
            ? "SIZE 58 mm,40 mm\r\nGAP 2 mm,0\r\nCODEPAGE 1251\r\nCLS\r\nTEXT 20,20,\"3\",0,1,1,\"" + name + "\"\r\nTEXT 20,120,\"4\",0,2,2,\"" + price + "\"\r\nPRINT 1\r\n"
            : name + "\r\n\r\n" + price + "\r\n" + BarcodeOf(p.Id) + "\r\n\r\n\r\n";
        // SendBytes reports failure through its return value and an error text, which is shown to
        // the user.
        if (!RawPrint.SendBytes(d.LabelPrinterName!, Cp1251.GetBytes(text), out var err)) MessageBox.Show("Ценник не напечатан: " + err, "Ценник");
    }

    // ── прибыль ──
    private void BuildProfitColumns(DataGrid g, bool shift)
    {
        // The columns are built by hand, and Clear makes a repeated call on the same grid replace
        // its columns instead of adding to them.
        g.AutoGenerateColumns = false;
        g.Columns.Clear();
        DataGridTextColumn Col(string h, string p, bool star = false) =>
            new() { Header = h, Binding = new Binding(p), Width = star ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto };
        g.Columns.Add(Col("Товар", nameof(ProfitRow.Name), true));
        // Shift mode gives six columns (name, sold, revenue, cost, profit, margin); catalog mode
        // gives five, with Col1 showing the price and no revenue column.
        g.Columns.Add(Col(shift ? "Продано" : "Цена", nameof(ProfitRow.Col1)));
        if (shift) g.Columns.Add(Col("Выручка", nameof(ProfitRow.Col2)));
        g.Columns.Add(Col("Себестоимость", nameof(ProfitRow.CostText)));
        g.Columns.Add(Col("Прибыль", nameof(ProfitRow.ProfitText)));
        g.Columns.Add(Col("Маржа", nameof(ProfitRow.MarginText)));
        var style = new Style(typeof(DataGridRow));
        // Rows whose Good property is false are painted red through a DataTrigger on the row
        // style.
        var bad = new DataTrigger { Binding = new Binding(nameof(ProfitRow.Good)), Value = false };
        bad.Setters.Add(new Setter(DataGridRow.ForegroundProperty, Hex("#E5484D")));
        style.Triggers.Add(bad);
        g.RowStyle = style;
    }

    private void Profit_Click(object sender, RoutedEventArgs e)
    {
        if (!Require("reports")) return;
        var win = new Window { Title = "Прибыль", Owner = this, Width = 860, Height = 620, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Hex("#171a21"), Foreground = Theme.Ink };
        // Fresh controls replace the shared fields each time the window opens, so
        // RefreshProfitStatus and RefreshCatalogProfit write into the window now on screen.
        summary = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 15, Foreground = Theme.Ink };
        summary2 = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 15, Margin = new Thickness(0, 4, 0, 10) };
        profitGrid = new DataGrid { IsReadOnly = true, HeadersVisibility = DataGridHeadersVisibility.Column };
        bShift = InvBtn("За смену", true);
        bCatalog = InvBtn("По каталогу", false);
        var reload = InvBtn("Обновить с сервера", false);
        bShift.Click += (_, _) => RefreshProfitStatus();
        bCatalog.Click += (_, _) => RefreshCatalogProfit();
        reload.Click += (_, _) => ReloadProfitFromServer();
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        bar.Children.Add(bShift); bar.Children.Add(bCatalog); bar.Children.Add(reload);
        var head = new StackPanel();
        head.Children.Add(bar); head.Children.Add(summary); head.Children.Add(summary2);
        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head); root.Children.Add(profitGrid);
        win.Content = root;
        // The window opens in the per-shift view before it is shown.
        RefreshProfitStatus();
        win.ShowDialog();
    }

    // ── выбор товара ──
    /// <summary>Окно выбора товара: поиск, Enter или двойной щелчок; null — отмена.</summary>
    private Product? PickProduct(Window owner, string title = "Выбор товара")
    {
        // owner on the state is this main window, while the window's Owner is the caller's window,
        // so the picker can sit above another dialog.
        var c = new ProductPickerState { owner = this };
        c.win = new Window { Title = title, Owner = owner, Width = 520, Height = 600, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Hex("#171a21") };
        c.search = new TextBox { FontSize = 15, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 10), Background = Hex("#1e222b"), Foreground = Theme.Ink, BorderBrush = Hex("#2a2f3a") };
        c.list = new ListBox { Background = Hex("#1e222b"), Foreground = Theme.Ink, BorderBrush = Hex("#2a2f3a"), FontSize = 14 };
        // Every change of the search text reruns Refresh, which refills the list.
        c.search.TextChanged += (_, _) => c.Refresh();
        c.search.KeyDown += c.Search_KeyDown;
        c.list.MouseDoubleClick += c.List_DoubleClick;
        c.win.Loaded += c.Window_Loaded;
        var ok = InvBtn("Выбрать", true);
        ok.Click += c.Ok_Click;
        var cancel = InvBtn("Отмена", false);
        cancel.Click += c.Cancel_Click;
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        bar.Children.Add(ok); bar.Children.Add(cancel);
        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(c.search, Dock.Top); DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(c.search); root.Children.Add(bar); root.Children.Add(c.list);
        c.win.Content = root;
        c.Refresh();
        c.win.ShowDialog();
        // result is set by the state's handlers; it stays null when the window is cancelled or
        // closed.
        return c.result;
    }

    // ── брони ──
    private void Reservations_Click(object sender, RoutedEventArgs e)
    {
        var c = new ReservationsState { owner = this };
        c.win = new Window { Title = "Брони столов", Owner = this, Width = 720, Height = 560, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Hex("#171a21") };
        c.list = new ListBox { Background = Hex("#1e222b"), Foreground = Theme.Ink, BorderBrush = Hex("#2a2f3a"), FontSize = 14 };
        var bar = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        foreach (var (text, handler, primary) in new (string, RoutedEventHandler, bool)[]
            { ("Новая бронь", c.Add_Click, true), ("Гости пришли", c.Seat_Click, false), ("Отменить бронь", c.Cancel_Click, false), ("Закрыть", c.Close_Click, false) })
        {
            var b = InvBtn(text, primary);
            b.Click += handler;
            bar.Children.Add(b);
        }
        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar); root.Children.Add(c.list);
        c.win.Content = root;
        // The list is filled by the async Reload only after the window has loaded, so the window
        // is already visible while Reload runs.
        c.win.Loaded += async (_, _) => await c.Reload();
        c.win.ShowDialog();
    }

    /// <summary>Новая бронь: стол, гость, телефон, гостей, дата и время, длительность, комментарий.</summary>
    private Task<bool> AddReservation()
    {
        var win = new Window { Title = "Новая бронь", Owner = this, Width = 420, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Hex("#171a21"), Foreground = Theme.Ink };
        // The index of each entry is what F(i) reads below: 0 table, 1 guest name, 2 phone, 3
        // guests, 4 date, 5 time, 6 duration, 7 comment. The defaults are the active table, 2
        // guests, today and the next hour on the hour, and 120 minutes.
        var fields = new (string label, TextBox box)[]
        {
            ("Стол", new TextBox { Text = _activeTable ?? "" }), ("Имя гостя", new TextBox()), ("Телефон", new TextBox()), ("Гостей", new TextBox { Text = "2" }),
            ("Дата (дд.мм.гггг)", new TextBox { Text = DateTime.Today.ToString("dd.MM.yyyy") }), ("Время (чч:мм)", new TextBox { Text = DateTime.Now.AddHours(1).ToString("HH:00") }),
            ("Длительность, мин", new TextBox { Text = "120" }), ("Комментарий", new TextBox()),
        };
        var msg = new TextBlock { Foreground = Hex("#e5484d"), Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        var root = new StackPanel { Margin = new Thickness(18) };
        foreach (var (label, box) in fields)
        {
            root.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 4, 0, 2) });
            box.Padding = new Thickness(6, 4, 6, 4);
            root.Children.Add(box);
        }
        root.Children.Add(msg);
        var ok = InvBtn("Забронировать", true);
        ok.HorizontalAlignment = HorizontalAlignment.Left; ok.Margin = new Thickness(0, 12, 0, 0);
        // Captured by the click handler and read once ShowDialog returns.
        bool created = false;
        ok.Click += async (_, _) =>
        {
            string F(int i) => fields[i].box.Text.Trim();
            // Only the guest name is required; the other fields may stay empty.
            if (F(1).Length == 0) { msg.Text = "Укажите имя гостя."; return; }
            // The date and time are joined with a space and parsed with the invariant culture; the
            // second and third formats accept a single-digit hour, and the second also a
            // single-digit day and month.
            if (!DateTime.TryParseExact(F(4) + " " + F(5), new[] { "dd.MM.yyyy HH:mm", "d.M.yyyy H:mm", "dd.MM.yyyy H:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
            { msg.Text = "Дата или время не распознаны."; return; }
            // The button stays disabled while the request is in flight, so a second click cannot
            // send the reservation twice.
            ok.IsEnabled = false;
            // An empty phone or comment is sent as null. The guest count is clamped to at least 1
            // and the duration to at least 15 minutes, so "10" becomes 15. The time is sent as
            // "yyyy-MM-dd HH:mm:ss".
            var r = await Api.ReservationCreateAsync(new
            {
                table_label = F(0), guest_name = F(1), guest_phone = F(2).Length == 0 ? null : F(2), guests_count = Math.Max(1, ParseIntOrDefault(F(3), 1)),
                reserved_at = at.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), duration_min = Math.Max(15, ParseIntOrDefault(F(6), 120)),
                comment = F(7).Length == 0 ? null : F(7),
            });
            ok.IsEnabled = true;
            // On an error the message is shown and the window stays open for another try.
            if (!r.Ok) { msg.Text = r.Error ?? "Сервер не принял бронь."; return; }
            created = true;
            // Setting DialogResult closes the modal window and ends ShowDialog.
            win.DialogResult = true;
        };
        root.Children.Add(ok);
        win.Content = root;
        win.ShowDialog();
        // Returns an already completed task carrying the value of created at the moment ShowDialog
        // returned.
        return Task.FromResult(created);
    }
}
