/*
 * Implements back-office and table-service parts of the point-of-sale main window: a dialog for
 * per-category markups, a price-change history view, CSV export and import of the catalog, and a
 * halls-and-tables screen that parks and recalls checkout baskets per table. Tables and baskets
 * are tied together only by a label string built from the hall and table names. That label is
 * matched against HeldCheck.Label in the shared _held list, while the active table's lines stay in
 * _cart until parked. Halls, held checks, barcodes, stock and price overrides are written into
 * App.Data and persisted with Storage.Save. The constructor binds the cart to the UI, starts the
 * clock, outbox-flush and order-polling timers, and chains startup work onto Loaded;
 * ShutdownServices stops them on close.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace PelmeVio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opens a modal dialog listing categories with their markup percent. Either change button
    /// saves through Db.Categories.Upsert, queues the category with Queues.EnqueueCategory and
    /// closes the dialog, so one action is made per opening.
    /// </summary>
    private void CategoryMarkup(Window owner)
    {
        var win = new Window
        {
            Title = "Наценка по категориям",
            Owner = owner,
            Width = 440, Height = 540,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Hex("#171a21"),
        };
        var root = new DockPanel { Margin = new Thickness(16) };

        var list = new ListBox { Background = Hex("#1e222b"), Foreground = Theme.Ink, BorderBrush = Hex("#2a2f3a"), FontSize = 15 };
        // The category with Id 0 is left out. List box rows are added in the same order as cats,
        // so SelectedIndex doubles as an index into cats.
        List<Category> cats = _cats.Where(c => c.Id != 0).ToList();

        // Only a non-zero markup is shown: a category with MarkupPct 15 reads "Name   +15%", and
        // one with 0 shows just its name.
        void reload() { list.Items.Clear(); foreach (var c in cats) list.Items.Add(c.Name + (c.MarkupPct != 0 ? "   +" + c.MarkupPct + "%" : "")); }
        reload();

        var hint = new TextBlock { Text = "Наценка применяется к базовой цене товаров категории (если не задана фикс. цена).", Foreground = Theme.Dim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(hint, Dock.Top);
        var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);

        var set = InvBtn("Задать наценку", false);
        set.Click += (s, e) =>
        {
            // With nothing selected, SelectedIndex is -1, which is caught here before cats is
            // indexed.
            var c = list.SelectedIndex >= 0 ? cats[list.SelectedIndex] : null;
            if (c == null) { MessageBox.Show("Выберите категорию", "Внимание"); return; }
            // The prompt is prefilled with the current markup, or left empty when it is 0. A null
            // answer becomes "x", so TryParse fails and the handler returns without changes.
            // Parsing uses the current culture, so the decimal separator follows system settings.
            if (!double.TryParse((Prompt("Наценка %", (c.MarkupPct == 0 ? "" : c.MarkupPct.ToString()), win)) ?? "x", out var v)) return;
            // The Category objects in cats are the ones held in _cats, so the in-memory catalog
            // sees the new markup along with the database and the queue.
            c.MarkupPct = v; Db.Categories.Upsert(c); Queues.EnqueueCategory(c);
            win.DialogResult = true;
        };
        var all = InvBtn("Одну на все", false);
        all.Click += (s, e) =>
        {
            // Uses the same parsing as above, but the prompt starts empty. The one value
            // overwrites the markup of every listed category, including those that had their own.
            if (!double.TryParse((Prompt("Наценка % для всех категорий", "", win)) ?? "x", out var v)) return;
            foreach (var c in cats) { c.MarkupPct = v; Db.Categories.Upsert(c); Queues.EnqueueCategory(c); }
            win.DialogResult = true;
        };
        var close = InvBtn("Закрыть", true);
        // Closing only sets DialogResult; nothing is saved here.
        close.Click += (s, e) => win.DialogResult = true;
        foreach (var b in new[] { set, all, close }) buttons.Children.Add(b);

        // Order matters: the DockPanel lets its last child fill the remaining space, so the list
        // must be added after the hint and the buttons.
        root.Children.Add(hint); root.Children.Add(buttons); root.Children.Add(list);
        win.Content = root;
        win.ShowDialog();
    }

    // ---------------- сервисное меню: история цен ----------------
    private void PriceHistory(Window owner)
    {
        // A null PriceLog is treated as empty. Entries are sorted newest first, and with none a
        // message is shown and no window opens.
        var log = (App.Data.PriceLog ?? new()).OrderByDescending(x => x.At).ToList();
        if (log.Count == 0) { MessageBox.Show("Изменений цен пока нет"); return; }
        var win = new Window { Title = "История изменения цен", Owner = owner, Width = 560, Height = 600,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Hex("#171a21") };
        var list = new ListBox { Background = Hex("#1e222b"), Foreground = Theme.Ink, BorderBrush = Hex("#2a2f3a"), FontSize = 14, Margin = new Thickness(14) };
        // Each row shows the time as day.month and 24-hour hours:minutes, then the product name,
        // old and new money values, and the reason and cashier in brackets.
        foreach (var ch in log)
            list.Items.Add(ch.At.ToString("dd.MM HH:mm") + "  ·  " + ch.Name + "   " + Fmt.Money(ch.Old) + " → " + Fmt.Money(ch.New) + "   (" + ch.Reason + ", " + ch.Cashier + ")");
        win.Content = list;
        win.ShowDialog();
    }

    /// <summary>
    /// Wraps a field in double quotes and doubles any quote inside, so a"b becomes "a""b" and null
    /// becomes an empty quoted field. SplitCsv reverses this.
    /// </summary>
    private static string Csv(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";

    private void ExportCsv_Click(object sender, RoutedEventArgs e)
    {
        // Only non-service products are exported, sorted by name.
        var list = Goods.OrderBy(x => x.Name).ToList();
        if (list.Count == 0) { MessageBox.Show("Каталог пуст"); return; }
        // The default file name carries today's date as yyyyMMdd.
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "catalog_" + DateTime.Now.ToString("yyyyMMdd") + ".csv" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var sb = new System.Text.StringBuilder();
            // The header uses ';' and lower-case names. ImportCsv_Click finds columns by these
            // names and reads back id, barcode, stock_main and price_sell.
            sb.AppendLine("id;name;category;barcode;price_base;price_sell;stock_main");
            // Text fields go through Csv. Numbers use the invariant culture with '.' and no
            // grouping, so 1234.5 prints as 1234.5 and 10 as 10. Stock comes from the default
            // warehouse with up to three decimals.
            foreach (var p in list)
                sb.AppendLine(string.Join(";", new[]
                {
                    p.Id.ToString(), Csv(p.Name ?? ""), Csv(CatName(p.CategoryId)), Csv(BarcodeOf(p.Id)),
                    Pricing.Base(p).ToString("0.##", CultureInfo.InvariantCulture),
                    Pricing.Eff(p).ToString("0.##", CultureInfo.InvariantCulture),
                    Inv.Get(Inv.DefaultWhId, p.Id).ToString("0.###", CultureInfo.InvariantCulture)
                }));
            // UTF8Encoding(true) writes a byte-order mark at the start of the file.
            File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
            MessageBox.Show("Экспортировано товаров: " + list.Count + "\nФайл: " + dlg.FileName, "Экспорт");
        }
        catch (Exception ex) { MessageBox.Show("Ошибка экспорта: " + ex.Message); }
    }

    /// <summary>
    /// Updates existing products from a CSV file: barcodes, default-warehouse stock and price
    /// overrides. Rows never create products, and changes are saved once after all rows.
    /// </summary>
    private void ImportCsv_Click(object sender, RoutedEventArgs e)
    {
        if (!Require("revalue")) return;   // import changes prices and barcodes
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "CSV (*.csv)|*.csv|Все файлы|*.*" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // The first line must be the header, so a file with fewer than two lines has no data
            // rows.
            var lines = File.ReadAllLines(dlg.FileName, System.Text.Encoding.UTF8);
            if (lines.Length < 2) { MessageBox.Show("Файл пуст или нет данных"); return; }

            // Header names are trimmed and lower-cased, so "ID" or " Barcode" still match.
            char sep = DetectCsvSep(lines[0]);
            var headers = SplitCsv(lines[0], sep).Select(h => h.Trim().ToLower()).ToList();

            int ci(string name) => headers.IndexOf(name);

            // A missing column gives -1, and that field is skipped for every row. stock and price
            // are accepted as fallbacks for stock_main and price_sell. price_base and the other
            // exported columns are not read, and only id is required.
            int iId = ci("id"), iBar = ci("barcode"), iStock = ci("stock_main");
            if (iStock < 0) iStock = ci("stock");
            int iPrice = ci("price_sell");
            if (iPrice < 0) iPrice = ci("price");

            if (iId < 0) { MessageBox.Show("В файле нет колонки id"); return; }

            int added = 0, stocked = 0, priced = 0, skipped = 0;
            for (int r = 1; r < lines.Length; r++)
            {
                // Blank lines are ignored and not counted as skipped.
                if (string.IsNullOrWhiteSpace(lines[r])) continue;
                var row = SplitCsv(lines[r], sep);
                // A row too short to reach the id column, or with a non-integer id, counts as
                // skipped.
                if (iId >= row.Count || !int.TryParse(row[iId].Trim(), out int pid)) { skipped++; continue; }
                var prod = _all.FirstOrDefault(x => x.Id == pid);
                // Unknown ids and service items are also skipped. The product is found by a linear
                // search over _all for each row.
                if (prod == null || prod.IsService) { skipped++; continue; }

                // A cell can hold several codes separated by '|': "4601|4602" maps both codes to
                // this product, and each code counts separately in added. An existing entry for
                // the same code is overwritten, which moves it to this product.
                if (iBar >= 0 && iBar < row.Count)
                    foreach (var code in row[iBar].Split('|').Select(x => x.Trim()).Where(x => x.Length > 0))
                    { App.Data.Barcodes[code] = pid; added++; }

                // A comma is turned into a dot before invariant parsing, so "2,5" and "2.5" both
                // give 2.5. The value replaces the default-warehouse stock rather than adding to
                // it.
                if (iStock >= 0 && iStock < row.Count &&
                    double.TryParse(row[iStock].Trim().Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double stock))
                { Inv.Set(Inv.DefaultWhId, pid, stock); stocked++; }

                // Only a positive price is applied. It is stored as a price override rounded to
                // two decimals, so 99.999 becomes 100. The current effective price is read before
                // the override is written, so LogPrice gets both the old and the new value.
                if (iPrice >= 0 && iPrice < row.Count &&
                    double.TryParse(row[iPrice].Trim().Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double price) && price > 0)
                {
                    double old = Pricing.Eff(prod);
                    App.Data.PriceOverride[pid] = Math.Round(price, 2);
                    LogPrice(prod, old, Math.Round(price, 2), "Импорт CSV");
                    priced++;
                }
            }

            // App.Data is saved once after all rows. An exception mid-file goes to the catch
            // below, which skips this save even though earlier rows have already changed App.Data
            // in memory.
            Storage.Save(App.Data);
            RenderProducts();
            MessageBox.Show("Импорт завершён.\nШтрих-кодов: " + added + "\nОстатков: " + stocked + "\nЦен: " + priced + (skipped > 0 ? "\nПропущено строк: " + skipped : ""), "Импорт");
        }
        catch (Exception ex) { MessageBox.Show("Ошибка импорта: " + ex.Message); }
    }

    // Basic CSV parse: supports quoted fields with embedded ';' and auto-detects ';' / ',' / tab.
    private static char DetectCsvSep(string header)
    {
        // prefer the separator that actually splits the header, ignoring chars inside quotes
        int sc = 0, cc = 0, tc = 0; bool q = false;
        // Counts ';', ',' and tab outside quotes. Each '"' toggles the quoted state, so separators
        // inside a quoted header name are ignored.
        foreach (var ch in header)
        {
            if (ch == '"') { q = !q; continue; }
            if (q) continue;
            if (ch == ';') sc++; else if (ch == ',') cc++; else if (ch == '\t') tc++;
        }
        // Priority is ';', then tab, then ','. For example, id,"a;b" has no unquoted ';' and one
        // ',', giving ','. A header with none of them falls back to ';'.
        if (sc > 0) return ';';
        if (tc > 0) return '\t';
        if (cc > 0) return ',';
        return ';';
    }

    /// <summary>
    /// Splits one line into fields. Inside quotes, the separator is kept as text, and the enclosing
    /// quotes are dropped. Fields are not trimmed.
    /// </summary>
    private static List<string> SplitCsv(string line, char sep = ';')
    {
        var res = new List<string>(); var cur = new System.Text.StringBuilder(); bool q = false;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (q)
            {
                // A quote followed by another quote is an escaped quote: one is appended and the
                // second skipped with i++. Any other quote ends the quoted part.
                if (ch == '"') { if (i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; } else q = false; }
                else cur.Append(ch);
                continue;
            }
            // A quote outside quoted text starts quoting, even in mid-field, and is not kept.
            if (ch == '"') q = true;
            else if (ch == sep) { res.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(ch);
        }
        // The last field is always added, so "a;b;" gives three fields and an empty line gives one
        // empty field.
        res.Add(cur.ToString());
        return res;
    }
    // ---------------- Залы / столы ----------------
    private void Tables_Click(object sender, RoutedEventArgs e)
    {
        // The halls screen opens only when HallsEnabled is set.
        if (!App.Data.HallsEnabled) { MessageBox.Show("Включите «Залы и столы» в настройках (раздел «Касса»)."); return; }
        EnsureDefaultHalls();
        OpenTablesScreen();
    }

    private void EnsureDefaultHalls()
    {
        // On first use this creates one hall named "Зал 1" with tables named 1 to 8 and saves it.
        // Existing halls are left untouched, even when they have no tables.
        if (App.Data.Halls == null) App.Data.Halls = new List<Hall>();
        if (App.Data.Halls.Count == 0)
        {
            var h = new Hall { Name = "Зал 1", Tables = new List<TableDef>() };
            for (int i = 1; i <= 8; i++) h.Tables.Add(new TableDef { Name = i.ToString() });
            App.Data.Halls.Add(h);
            Storage.Save(App.Data);
        }
    }

    /// <summary>
    /// The label is the only link between a table and its HeldCheck, and it is rebuilt from the
    /// current hall and table names each time it is needed.
    /// </summary>
    private static string TableLabel(Hall hall, TableDef t) => hall.Name + " · Стол " + t.Name;

    /// Park the checkout's basket under the active table (keeps the table's name and,
    /// for an open server order, its IncomingId).
    private void SaveActiveTable()
    {
        // With no active table there is nothing to park, and the cart is left as it is.
        if (_activeTable == null) return;
        // The old parked copy is dropped first, so a table never has two entries. An empty cart
        // leaves the table with none, which frees it.
        _held.RemoveAll(h => h.Label == _activeTable);
        if (_cart.Count > 0)
            _held.Add(new HeldCheck { Label = _activeTable, OrderType = _orderType, At = DateTime.Now,
                Lines = _cart.Select(CopyLine).ToList(), IncomingId = _editingIncomingId });
        // After parking, the checkout is empty, no table is active, and the editing IncomingId
        // travels with the HeldCheck.
        _cart.Clear(); _editingIncomingId = null; _activeTable = null;
        // App.Data.Held is pointed at _held before saving so the parked checks are persisted.
        App.Data.Held = _held; Storage.Save(App.Data);
        UpdateTotal();
    }

    /// Switch the checkout to a table, recalling new items on top of what it already had.
    private void OpenTable(string label)
    {
        // Reopening the already active table only refreshes totals.
        if (_activeTable == label) { UpdateTotal(); return; }
        // Any other active table is parked first, which also empties the cart. So the lines kept
        // below from _cart are only those entered while no table was active.
        if (_activeTable != null) SaveActiveTable();

        var stored = _held.FirstOrDefault(h => h.Label == label);
        var merged = _cart.Select(CopyLine).ToList();
        // Parked lines go in front of the current ones: a table with 2 parked lines opened while
        // the cart holds 1 ends with 3, parked lines first. The editing IncomingId is taken from
        // the parked check only when it has one.
        if (stored != null) { merged.InsertRange(0, stored.Lines.Select(CopyLine)); if (stored.IncomingId != null) _editingIncomingId = stored.IncomingId; }
        _cart.Clear(); foreach (var l in merged) _cart.Add(l);
        _activeTable = label;
        // The parked copy is replaced by a snapshot of the merged lines. The table then counts as
        // occupied and is saved even before it is explicitly parked again.
        _held.RemoveAll(h => h.Label == label);
        if (merged.Count > 0)
            _held.Add(new HeldCheck { Label = label, OrderType = _orderType, At = DateTime.Now,
                Lines = merged.Select(CopyLine).ToList(), IncomingId = _editingIncomingId });
        App.Data.Held = _held; Storage.Save(App.Data);
        UpdateTotal();
    }

    /// Sum of lines for a table (active or parked).
    private double TableSum(string label)
    {
        // The active table's sum comes from the live cart, because its parked snapshot can be
        // older.
        if (_activeTable == label) return _cart.Sum(l => l.LineSum);
        var stored = _held.FirstOrDefault(h => h.Label == label);
        // A table with no parked check sums to 0, which its card shows as "свободен".
        return stored == null ? 0 : stored.Lines.Sum(l => l.LineSum);
    }
    /// <summary>
    /// A table is occupied when it is active or parked, whatever its sum.
    /// </summary>
    private bool TableOccupied(string label) => _activeTable == label || _held.Any(h => h.Label == label);

    // ===================== table hall screen =====================
    private void OpenTablesScreen()
    {
        // Opens the modal table screen. Its contents are rebuilt by the local draw function, which
        // closes over sel (the selected hall index) and edit (edit mode). Each button changes one
        // of these or App.Data and then calls draw again.
        var win = new Window { Title = "Залы и столы", Owner = this, Width = 920, Height = 660,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Hex("#171a21") };
        var root = new DockPanel { Margin = new Thickness(14) };

        // FindIndex with an always-true predicate yields 0, or -1 with no halls, and Math.Max
        // turns both into 0, so the first hall starts selected.
        int sel = Math.Max(0, App.Data.Halls.FindIndex(h => true));
        bool edit = false;
        WrapPanel hallBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(hallBar, Dock.Top);
        var grid = new WrapPanel();

        var actions = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(actions, Dock.Bottom);
        var activeInfo = new TextBlock { Foreground = Hex("#9aa3b2"), VerticalAlignment = VerticalAlignment.Center, FontSize = 13 };
        DockPanel.SetDock(activeInfo, Dock.Left);
        var bottomBtns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(activeInfo);
        actions.Children.Add(bottomBtns);

        void draw()
        {
            hallBar.Children.Clear();
            for (int i = 0; i < App.Data.Halls.Count; i++)
            {
                // idx copies i because a for-loop variable is shared by all closures. Without the
                // copy, every hall button would set sel to Halls.Count.
                int idx = i;
                var hb = new Button { Content = App.Data.Halls[i].Name, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(12, 7, 12, 7) };
                hb.Background = idx == sel ? Hex("#34a8ff") : Hex("#262b36");
                hb.Foreground = idx == sel ? Hex("#101319") : Theme.Ink;
                hb.BorderThickness = new Thickness(0); hb.FontSize = 13;
                hb.Click += (s, e) => { sel = idx; draw(); };
                hallBar.Children.Add(hb);
            }
            var add = new Button { Content = "+ Зал", Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(12, 7, 12, 7), IsEnabled = edit };
            add.Background = Hex("#1e222b"); add.Foreground = Theme.Ink; add.BorderBrush = Hex("#2a2f3a"); add.BorderThickness = new Thickness(1); add.FontSize = 13;
            // A new hall is named after the count, so with 2 halls it is "Зал 3". It starts with
            // no tables and becomes the selected hall.
            add.Click += (s, e) => { var h = new Hall { Name = "Зал " + (App.Data.Halls.Count + 1), Tables = new List<TableDef>() }; App.Data.Halls.Add(h); Storage.Save(App.Data); sel = App.Data.Halls.Count - 1; draw(); };
            hallBar.Children.Add(add);
            var tog = new Button { Content = edit ? "✓ Готово" : "✎ Изменить", Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(12, 7, 12, 7), FontSize = 13, BorderThickness = new Thickness(0) };
            tog.Background = edit ? Hex("#34a8ff") : Hex("#1e222b"); tog.Foreground = edit ? Hex("#101319") : Theme.Ink;
            tog.Click += (s, e) => { edit = !edit; draw(); };
            hallBar.Children.Add(tog);
            // Rename and delete appear only in edit mode and only while there is more than one
            // hall, so the last hall cannot be removed here.
            if (edit && App.Data.Halls.Count > 1 && sel >= 0)
            {
                var ren = new Button { Content = "✎", Padding = new Thickness(10, 7, 10, 7) };
                ren.Background = Hex("#1e222b"); ren.Foreground = Theme.Ink; ren.BorderBrush = Hex("#2a2f3a"); ren.BorderThickness = new Thickness(1);
                ren.Click += (s, e) => { var h = App.Data.Halls[sel]; var n = Prompt("Название зала", h.Name, win); if (!string.IsNullOrWhiteSpace(n)) { h.Name = n.Trim(); Storage.Save(App.Data); } draw(); };
                hallBar.Children.Add(ren);
                var del = new Button { Content = "×", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(10, 7, 10, 7) };
                del.Background = Hex("#1e222b"); del.Foreground = Hex("#FF6B81"); del.BorderBrush = Hex("#2a2f3a"); del.BorderThickness = new Thickness(1);
                // After confirmation, the selected hall is removed with its tables and the first
                // hall is selected again.
                del.Click += (s, e) => { if (App.Data.Halls.Count > 1 && MessageBox.Show("Удалить зал?", "Залы", MessageBoxButton.YesNo) == MessageBoxResult.Yes) { App.Data.Halls.RemoveAt(sel); sel = 0; Storage.Save(App.Data); draw(); } };
                hallBar.Children.Add(del);
            }

            grid.Children.Clear();
            // The range check covers the case of no halls, where nothing is drawn.
            if (sel >= 0 && sel < App.Data.Halls.Count)
            {
                var hall = App.Data.Halls[sel];
                foreach (var t in hall.Tables)
                {
                    // Each card's label, sum and colours are computed from _held and _cart at draw
                    // time.
                    var label = TableLabel(hall, t);
                    double sum = TableSum(label);
                    var card = new StackPanel { Width = 110 };
                    var b = new Button { Width = 110, Height = 90, Margin = new Thickness(0, 0, 0, 4), BorderThickness = new Thickness(1) };
                    // Occupied tables are yellow. The card text shows the sum when it is above 0,
                    // otherwise "свободен".
                    b.Background = Hex(TableOccupied(label) ? "#ffd166" : "#262b36");
                    b.Foreground = Hex(TableOccupied(label) ? "#1b1200" : "#cfd6e4");
                    b.BorderBrush = TableOccupied(label) ? Hex("#ffd166") : Hex("#2a2f3a");
                    var cont = new StackPanel();
                    cont.Children.Add(new TextBlock { Text = "Стол " + t.Name, FontSize = 15, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center });
                    cont.Children.Add(new TextBlock { Text = sum > 0 ? Fmt.Money(sum) : "свободен", FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center });
                    b.Content = cont;
                    b.Click += (s, e) =>
                    {
                        // In edit mode a click renames the table instead of opening it, and a
                        // blank answer keeps the old name.
                        if (edit)
                        { var n = Prompt("Номер стола", t.Name, win); if (!string.IsNullOrWhiteSpace(n)) { t.Name = n.Trim(); Storage.Save(App.Data); draw(); } return; }
                        // Outside edit mode, the table becomes active and the dialog closes back
                        // to the checkout.
                        OpenTable(label);
                        win.DialogResult = true;
                    };
                    card.Children.Add(b);
                    if (edit)
                    {
                        var od = new Button { Content = "×", Width = 110, Height = 24, FontSize = 12 };
                        od.Background = Hex("#262b36"); od.Foreground = Hex("#FF6B81"); od.BorderThickness = new Thickness(0);
                        // Removes the table; an open check on it (active or parked) goes with it after a question.
                        od.Click += (s, e) => { if (TableOccupied(label) && MessageBox.Show("На столе открыт счёт. Удалить стол вместе со счётом?", "Залы", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return; if (_activeTable == label) { _cart.Clear(); _editingIncomingId = null; _activeTable = null; } _held.RemoveAll(h => h.Label == label); hall.Tables.Remove(t); App.Data.Held = _held; Storage.Save(App.Data); UpdateTotal(); draw(); };
                        card.Children.Add(od);
                    }
                    grid.Children.Add(card);
                }
                if (edit)
                {
                    var addTable = new Button { Width = 110, Height = 90, FontSize = 20, Content = "+" };
                    addTable.Background = Hex("#1e222b"); addTable.Foreground = Hex("#34a8ff"); addTable.BorderBrush = Hex("#2a2f3a"); addTable.BorderThickness = new Thickness(1);
                    addTable.Click += (s, e) =>
                    {
                        // The new table takes the lowest positive integer name not yet used in
                        // this hall; tables 1, 2 and 4 give 3.
                        int n = 1; string name;
                        do { name = n.ToString(); n++; } while (hall.Tables.Any(x => x.Name == name));
                        hall.Tables.Add(new TableDef { Name = name }); Storage.Save(App.Data); draw();
                    };
                    grid.Children.Add(addTable);
                }
            }

            // The count includes all parked checks plus the active table when it is not parked yet.
            int taken = _held.Count + (_activeTable == null || _held.Any(h => h.Label == _activeTable) ? 0 : 1);
            // Shows the active table's label, when there is one, before the occupied count.
            activeInfo.Text = _activeTable != null ? ("Активный: " + _activeTable + "    Занятых столов: " + taken) : ("Занятых столов: " + taken);

            bottomBtns.Children.Clear();
            var left = new Button { Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 6, 0) };
            left.Background = Hex("#1e222b"); left.Foreground = Hex("#cfd6e4"); left.BorderBrush = Hex("#2a2f3a"); left.BorderThickness = new Thickness(1);
            // With an active table, the bar offers parking it, closing it without a receipt, and
            // closing the screen. Without one, it offers going back to the checkout and closing.
            if (_activeTable != null)
            {
                left.Content = "✕ Закрыть активный без чека"; left.FontSize = 13;
                // Drops the active table's lines and its parked copy, so the table becomes free.
                left.Click += (s, ev) => { _held.RemoveAll(h => h.Label == _activeTable); App.Data.Held = _held; Storage.Save(App.Data); _cart.Clear(); _editingIncomingId = null; _activeTable = null; UpdateTotal(); win.DialogResult = true; };
                var park = new Button { Content = "Сохранить стол", Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 6, 0), FontSize = 13, BorderThickness = new Thickness(1) };
                park.Background = Hex("#1e222b"); park.Foreground = Hex("#cfd6e4"); park.BorderBrush = Hex("#2a2f3a");
                // Parking empties the cart and clears the active table before the dialog closes.
                park.Click += (s, ev) => { SaveActiveTable(); win.DialogResult = true; };
                bottomBtns.Children.Add(park);
            }
            else { left.Content = "← На кассу"; left.FontSize = 14; left.Click += (s, ev) => win.DialogResult = true; }
            bottomBtns.Children.Add(left);
            var close = new Button { Content = "Закрыть", Padding = new Thickness(18, 6, 18, 6) };
            close.Background = Hex("#34a8ff"); close.Foreground = Hex("#101319"); close.BorderThickness = new Thickness(0); close.FontSize = 15;
            close.Click += (s, ev) => win.DialogResult = true;
            bottomBtns.Children.Add(close);
        }

        // draw runs once before the panels are placed. The scroll viewer holding the table grid is
        // added last so it fills the space left by the docked hall bar and actions.
        draw();
        root.Children.Add(hallBar);
        root.Children.Add(actions);
        root.Children.Add(new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        win.Content = root;
        win.ShowDialog();
    }

    // ---------------- каталог товаров ----------------
    private IEnumerable<Product> Goods => _all.Where(p => !p.IsService);

    /// <summary>
    /// Forwards colour strings to Theme.Hex.
    /// </summary>
    private static Brush Hex(string h) => Theme.Hex(h);

    /// <summary>
    /// Field initializers run before the constructor body, so App.Data must already be loaded when
    /// the window is created. The name falls back to "Кассир".
    /// </summary>
    private string _cashier = App.Data.LastCashier ?? "Кассир";
    /// <summary>
    /// Holds every product, services included; Goods filters services out for the catalog export.
    /// </summary>
    private readonly List<Product> _all = new();
    private List<Category> _cats = new();
    private string _orderType = "dine_in";
    private string _promoSig = "";
    private readonly ObservableCollection<CartLine> _cart = new();
    /// <summary>
    /// Starts as App.Data.Held or a new list. The constructor then points it at App.Data.Held once
    /// that is non-null, so adding and removing on _held changes the saved data directly.
    /// </summary>
    private List<HeldCheck> _held = App.Data.Held ?? new();
    private IScale _scale = new ManualScale();
    private bool _online = true;
    /// <summary>
    /// The clock label refreshes every 20 seconds, and the flush timer below runs FlushOutbox at
    /// the same period.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(20) };
    private readonly DispatcherTimer _flushTimer = new() { Interval = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Orders are polled every 3 seconds, or every 8 in lite mode, as set by the constructor.
    /// _alarm calls PlayBeep every 3 seconds while running.
    /// </summary>
    private readonly DispatcherTimer _orderTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly DispatcherTimer _alarm = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// No interval is given here; ApplyIdleSetting is called in the constructor after the Tick
    /// handler that stops the timer and locks the screen.
    /// </summary>
    private readonly DispatcherTimer _idleTimer = new();
    private List<IncomingOrder> _incoming = new();
    private readonly HashSet<long> _alarmedIds = new();
    /// <summary>
    /// Calls BlinkTick every 600 ms while running.
    /// </summary>
    private readonly DispatcherTimer _blink = new() { Interval = TimeSpan.FromMilliseconds(600) };
    private readonly HashSet<int> _noMods = new();
    private readonly LineDisplay _lineDisplay = new();
    private readonly SerialScanner _scanner = new();
    private readonly Dictionary<int, Product> _byId = new();
    private DateTime _markFailOkUntil = DateTime.MinValue;
    private int _upsellForPid = -1;
    private readonly Dictionary<int, List<Product>> _upsellCache = new();
    private readonly Dictionary<long, int> _chatSeen = new();
    private readonly Dictionary<long, double> _courierCashLeft = new();
    private List<IncomingOrder> _ordersViewList = new();
    private string _ordersSig = "";
    private DateTime _idleReset = DateTime.MinValue;
    private readonly System.Text.StringBuilder _wedge = new();
    private DateTime _wedgeLast = DateTime.MinValue;

    public MainWindow()
    {
        // InitializeComponent must run first, because later lines use controls such as CartItems,
        // ClockText and BtnSwitchUser.
        InitializeComponent();
        // Held and Cashiers are made non-null before anything reads them, and _held is then
        // re-pointed at the same list.
        App.Data.Held ??= new List<HeldCheck>();
        App.Data.Cashiers ??= new List<Cashier>();
        Inv.Init();
        ResolveCurrentCashier();
        ApplyMode();
        _held = App.Data.Held;
        _shift = App.Data.Shift ?? new Shift();
        // The cart list and the shop receipt both show the same ObservableCollection, so changes
        // to _cart update both.
        CartItems.ItemsSource = _cart;
        ShopReceipt.ItemsSource = _cart;
        if (!string.IsNullOrEmpty(App.Data.ShopName)) ShopNameText.Text = "🥚 " + App.Data.ShopName;
        BtnSwitchUser.Content = "👤 " + _cashier;
        RebuildHardware(true);
        // The scale is replaced by one built from the configured type and port.
        _scale = Scales.Create(App.Data.ScaleType, App.Data.ScalePort);

        _clock.Tick += (s, e) => ClockText.Text = DateTime.Now.ToString("HH:mm");
        _clock.Start();
        ClockText.Text = DateTime.Now.ToString("HH:mm");
        _flushTimer.Tick += async (s, e) => await FlushOutbox();
        _flushTimer.Start();
        // In lite mode the interval is changed before the timer starts.
        if (App.Data.LiteMode) _orderTimer.Interval = TimeSpan.FromSeconds(8);
        _orderTimer.Tick += async (s, e) => await PollOrders();
        _orderTimer.Start();
        _blink.Tick += (s, e) => BlinkTick();
        _alarm.Tick += (s, e) => PlayBeep();
        _idleTimer.Tick += (s, e) => { _idleTimer.Stop(); LockScreen(); };
        ApplyIdleSetting();
        PreviewMouseDown += (s, e) => ResetIdle();
        PreviewMouseMove += (s, e) => ResetIdle();
        // Сканер-клавиатура печатает код в текущей раскладке: в строке сканера — английская.
        ScanBox.GotKeyboardFocus += (s, e) => { if (App.Data.KbAutoLayout) try { System.Windows.Input.InputLanguageManager.Current.CurrentInputLanguage = CultureInfo.GetCultureInfo("en-US"); } catch { } };
        // Minimizing stops the clock and order polling. Restoring restarts both, refreshes the
        // clock text and polls once right away.
        StateChanged += (s, e) =>
        {
            if (WindowState == WindowState.Minimized) { _orderTimer.Stop(); _clock.Stop(); return; }
            _clock.Start();
            ClockText.Text = DateTime.Now.ToString("HH:mm");
            _orderTimer.Start();
            PollOrders();
        };

        UpdateOrderTypeButtons();
        RenderShift();
        UpdateOnlineText();
        UpdateTotal();

        // Loaded handlers run in the order they are added. This one loads the menu, stops if
        // LoadMenu made another window the main one, and otherwise resolves the cashier again,
        // flushes both outboxes and offers first-run setup when Configured is not true.
        Loaded += async (s, e) =>
        {
            ResolveCurrentCashier();
            await LoadMenu();
            if (Application.Current.MainWindow != this) return;   // LoadMenu вернул ко входу
            ResolveCurrentCashier();
            EnsureCashier();
            await FlushOutbox();
            await FlushStockOutboxAsync();
            if (App.Data.Configured != true) MaybeFirstRun();
        };
        Loaded += (s, e) => FocusSearch();
        Loaded += (s, e) => ApplyCustomerDisplay();
        // The backup runs on a thread-pool thread, off the UI thread.
        Loaded += (s, e) => Task.Run(() => { Storage.Backup(); });
        Loaded += (s, e) =>
        {
            // When storage was loaded from a copy, the event is audited and a warning toast is
            // shown.
            var restoredFrom = Storage.RestoredFrom;
            if (restoredFrom != null)
            {
                Audit("storage_restored", null, null, restoredFrom);
                PosToast.Warn(this, "Данные восстановлены из копии", "Файл данных был повреждён, загружено из " + restoredFrom + ". Проверьте смену и отложенные чеки.", 20);
            }
        };
        Loaded += async (s, e) => await StartPosServices();
        Closing += (s, e) =>
        {
            // Closing is cancelled when CanLeaveCheck refuses. Otherwise the customer window is
            // closed, services are stopped and data is flushed, with each failure swallowed so
            // closing continues.
            if (!CanLeaveCheck()) { e.Cancel = true; return; }
            try { _customerWin?.Close(); } catch { }
            ShutdownServices();
            try { Storage.Flush(App.Data); } catch { }
        };
    }

    private void ShutdownServices()
    {
        // Each timer stop and each device release has its own try, so one failure does not stop
        // the rest from being shut down.
        foreach (var t in new[] { _clock, _flushTimer, _orderTimer, _alarm, _idleTimer, _blink })
        { try { t.Stop(); } catch { } }
        try { _promoTimer?.Stop(); } catch { }
        try { _hbTimer?.Stop(); } catch { }
        try { _scanner.Dispose(); } catch { }
        try { _lineDisplay.Dispose(); } catch { }
        try { _fiscal?.Disconnect(); } catch { }
    }
}
