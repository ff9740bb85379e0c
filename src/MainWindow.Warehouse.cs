/*
 * Builds the warehouse windows: a main window listing warehouses and stock documents, and dialogs
 * for receipts, write-offs, moves, stocktaking, supplier invoice import and barcode binding. The
 * dialogs read and change App.Data through Inv, and the document dialogs hand their finished
 * StockDoc to PostStockDoc. Every button in the main window runs its action and then rebuilds both
 * lists, so new warehouses and documents appear at once. Documents are listed newest first, and
 * those still queued in App.Data.StockOutbox are marked as not sent. PickProduct supplies the
 * products for document lines, invoice rows and barcode binding.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace PelmeVio;

/// <summary>Склад: склады, документы, инвентаризация, приход по накладной поставщика, привязка штрихкодов.</summary>
public partial class MainWindow
{
    private void Warehouse_Click(object sender, RoutedEventArgs e)
    {
        // Does not open the window when Require rejects the "warehouse" key.
        if (!Require("warehouse")) return;
        var win = new Window { Title = "Склад", Owner = this, Width = 900, Height = 620, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Hex("#171a21"), Foreground = Theme.Ink };
        var whs = new ListBox { Width = 220, Background = Hex("#1e222b"), Foreground = Theme.Ink, BorderBrush = Hex("#2a2f3a"), Margin = new Thickness(0, 0, 12, 0) };
        var docs = new ListBox { Background = Hex("#1e222b"), Foreground = Theme.Ink, BorderBrush = Hex("#2a2f3a") };
        // Rebuilds both lists. The warehouse selection keeps its index: no selection counts as 0,
        // a shrunken list moves it to the last item, and an empty list gives -1.
        void Reload()
        {
            int sel = Math.Max(0, whs.SelectedIndex);
            whs.Items.Clear();
            foreach (var w in App.Data.Warehouses) whs.Items.Add(w.Name + "  (#" + w.Id + ")");
            whs.SelectedIndex = Math.Min(sel, whs.Items.Count - 1);
            docs.Items.Clear();
            // Reversed so the most recently added document comes first.
            foreach (var d in App.Data.StockDocs.AsEnumerable().Reverse())
                docs.Items.Add(d.At.ToString("dd.MM HH:mm") + "  ·  " + Inv.TypeName(d.Type) + "  ·  "
                    + (d.Type == "move" ? Inv.WhName(d.WhFrom) + " → " + Inv.WhName(d.WhTo) : Inv.WhName(d.Type == "in" ? d.WhTo : d.WhFrom))
                    + "  ·  позиций " + d.Lines.Count + (App.Data.StockOutbox.Any(q => q.Id == d.Id) ? "  ·  не отправлен" : "")
                    + (string.IsNullOrEmpty(d.Note) ? "" : "  ·  " + d.Note));
        }
        // Returns the selected warehouse's id, or the first warehouse's id when nothing is
        // selected; this needs at least one warehouse to exist.
        int Wh() => App.Data.Warehouses[Math.Max(0, whs.SelectedIndex)].Id;
        var left = new StackPanel();
        var addWh = InvBtn("Добавить склад", false);
        addWh.Margin = new Thickness(0, 8, 0, 0);
        addWh.Click += (_, _) =>
        {
            // Both the suggested name and the new id come from Inv.NextWhId, and both calls happen
            // before the warehouse is added.
            var name = Dialogs.AskText(win, "Новый склад", "Название склада:", "Склад " + Inv.NextWhId());
            if (string.IsNullOrWhiteSpace(name)) return;
            App.Data.Warehouses.Add(new Warehouse { Id = Inv.NextWhId(), Name = name.Trim() });
            // Saved before the list is rebuilt, so the new warehouse is stored as soon as it is
            // shown.
            Storage.Save(App.Data);
            Reload();
        };
        left.Children.Add(new TextBlock { Text = "Склады", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        left.Children.Add(whs);
        left.Children.Add(addWh);
        var bar = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // Wh() is called when a button is clicked, so each action gets the warehouse selected at
        // that moment. The server stock button uses Inv.FirstWhId whatever the selection is.
        foreach (var (text, act) in new (string, Action)[]
        {
            ("Поступление", () => EditStockDoc(win, "in", Wh())), ("Списание", () => EditStockDoc(win, "out", Wh())),
            ("Перемещение", () => EditStockDoc(win, "move", Wh())), ("Инвентаризация", () => StockCount(win, Wh())),
            ("Приход по накладной", () => ImportInvoice(win, Wh())), ("Привязать штрихкод", () => BindBarcodeDialog(win)),
            ("Остатки с сервера", async () => { if (await PullServerStockAsync(Inv.FirstWhId)) MessageBox.Show(win, "Остатки «" + Inv.WhName(Inv.FirstWhId) + "» загружены с сервера.", "Склад"); else MessageBox.Show(win, "Сервер недоступен.", "Склад"); }),
            ("Закрыть", () => win.Close()),
        })
        {
            var b = InvBtn(text, false);
            b.Margin = new Thickness(0, 0, 8, 6);
            // Reload runs after every action, including Close. For the async stock action it runs
            // as soon as the lambda reaches its first await, before the pull finishes.
            b.Click += (_, _) => { act(); Reload(); };
            bar.Children.Add(b);
        }
        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(bar, Dock.Bottom); DockPanel.SetDock(left, Dock.Left);
        root.Children.Add(bar); root.Children.Add(left);
        var right = new DockPanel();
        var title = new TextBlock { Text = "Документы", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(title, Dock.Top);
        right.Children.Add(title); right.Children.Add(docs);
        root.Children.Add(right);
        win.Content = root;
        Reload();
        win.ShowDialog();
    }

    /// <summary>Документ поступления, списания или перемещения: строки выбираются из каталога.</summary>
    private void EditStockDoc(Window owner, string type, int whId)
    {
        // Both ends start as the chosen warehouse; for a move the destination is read from the
        // choice box only when posting.
        var doc = new StockDoc { Type = type, WhFrom = whId, WhTo = whId };
        var win = new Window { Title = Inv.TypeName(type), Owner = owner, Width = 640, Height = 540, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Hex("#171a21"), Foreground = Theme.Ink };
        var names = App.Data.Warehouses.Select(w => w.Name).ToArray();
        var ids = App.Data.Warehouses.Select(w => w.Id.ToString()).ToArray();
        // The choice box holds warehouse names and ids, and it is given the id of the first other
        // warehouse, or whId when there is only one, together with whId.
        var to = MakeChoiceBox(names, ids, App.Data.Warehouses.FirstOrDefault(w => w.Id != whId)?.Id.ToString() ?? whId.ToString(), whId.ToString());
        var lines = new ListBox { Background = Hex("#1e222b"), Foreground = Theme.Ink, BorderBrush = Hex("#2a2f3a") };
        var note = new TextBox { Margin = new Thickness(0, 6, 0, 0) };
        // The quantity is shown with up to three decimals, and the price only when it is positive.
        void Reload() { lines.Items.Clear(); foreach (var l in doc.Lines) lines.Items.Add(l.Name + "  × " + l.Qty.ToString("0.###") + (l.Price > 0 ? "  по " + Fmt.Money(l.Price) : "")); }
        var add = InvBtn("Добавить товар", false);
        add.Click += (_, _) =>
        {
            var p = PickProduct(win);
            if (p == null) return;
            var q = Dialogs.AskNumber(win, "Количество", p.Name + " — количество:", 1);
            // Rejects a cancelled prompt (null) as well as zero and negative quantities.
            if (q is not > 0) return;
            double price = 0;
            // Only receipts ask for a purchase price, with the current cost as the default; an
            // empty answer becomes 0, meaning no price.
            if (type == "in") price = Dialogs.AskNumber(win, "Цена закупки", p.Name + " — цена закупки (пусто — без цены):", Pricing.Cost(p)) ?? 0;
            // Old stores the stock before posting, from the warehouse that changes: the
            // destination for a receipt and the source otherwise. A negative price is clamped to
            // 0.
            doc.Lines.Add(new StockDocLine { ProductId = p.Id, Name = p.Name ?? "", Qty = q.Value, Price = Math.Max(0, price), Old = Inv.Get(type == "in" ? doc.WhTo : doc.WhFrom, p.Id) });
            Reload();
        };
        var del = InvBtn("Удалить строку", false);
        // List positions match doc.Lines because Reload adds the items in the same order.
        del.Click += (_, _) => { if (lines.SelectedIndex >= 0) { doc.Lines.RemoveAt(lines.SelectedIndex); Reload(); } };
        var post = InvBtn("Провести", true);
        post.Click += (_, _) =>
        {
            if (doc.Lines.Count == 0) { MessageBox.Show(win, "Добавьте товары.", Inv.TypeName(type)); return; }
            if (type == "move")
            {
                // A move to its own source warehouse is refused before anything is stored.
                doc.WhTo = int.Parse(ids[Math.Max(0, to.SelectedIndex)]);
                if (doc.WhTo == doc.WhFrom) { MessageBox.Show(win, "Склад назначения совпадает со складом отправки.", Inv.TypeName(type)); return; }
            }
            doc.Note = note.Text.Trim();
            // Receipt lines with a price overwrite the product cost; lines without a price leave
            // the cost unchanged.
            if (type == "in") foreach (var l in doc.Lines.Where(l => l.Price > 0)) App.Data.ProductCost[l.ProductId] = l.Price;
            PostStockDoc(doc);
            win.DialogResult = true;
        };
        var bar = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        bar.Children.Add(add); bar.Children.Add(del); bar.Children.Add(post);
        var top = new StackPanel();
        top.Children.Add(new TextBlock { Text = (type == "in" ? "На склад: " : "Со склада: ") + Inv.WhName(whId), FontWeight = FontWeights.SemiBold });
        // The destination chooser is shown only for a move.
        if (type == "move") { top.Children.Add(new TextBlock { Text = "На склад", Margin = new Thickness(0, 6, 0, 2) }); top.Children.Add(to); }
        top.Children.Add(new TextBlock { Text = "Комментарий", Margin = new Thickness(0, 6, 0, 0) });
        top.Children.Add(note);
        top.Margin = new Thickness(0, 0, 0, 10);
        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(top, Dock.Top); DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(top); root.Children.Add(bar); root.Children.Add(lines);
        win.Content = root;
        win.ShowDialog();
    }

    /// <summary>Инвентаризация: учётный остаток, факт (ввод или сканер — каждый скан +1), проведение документом «inv».</summary>
    private void StockCount(Window owner, int whId)
    {
        // One row per product in Goods, sorted by name, with the book quantity of this warehouse
        // and the effective price, which the posted lines later carry.
        var rows = Goods.OrderBy(p => p.Name).Select(p => new CountRow
        {
            Product = p, Name = p.Name ?? "", Article = p.Article ?? "", Barcode = BarcodeOf(p.Id), Unit = p.Unit ?? "", Book = Inv.Get(whId, p.Id), Price = Pricing.Eff(p),
        }).ToList();
        var win = new Window { Title = "Инвентаризация — " + Inv.WhName(whId), Owner = owner, Width = 900, Height = 640, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Hex("#171a21"), Foreground = Theme.Ink };
        var grid = new DataGrid { AutoGenerateColumns = false, ItemsSource = rows, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column };
        // Only the Fact column can be edited; its text goes through NumberTextConverter and is
        // written back when the cell loses focus, and null values show as blank.
        foreach (var (h, p, ro) in new[] { ("Товар", "Name", true), ("Артикул", "Article", true), ("Учёт", "BookText", true), ("Факт", "Fact", false), ("Разница", "DiffText", true), ("Сумма", "DiffSumText", true), ("", "StatusText", true) })
            grid.Columns.Add(new DataGridTextColumn { Header = h, IsReadOnly = ro, Width = p == "Name" ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto,
                Binding = new Binding(p) { TargetNullValue = "", UpdateSourceTrigger = UpdateSourceTrigger.LostFocus, Converter = p == "Fact" ? new NumberTextConverter() : null } });
        var scan = new TextBox { FontSize = 15, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 10), ToolTip = "Штрихкод — каждый скан добавляет 1" };
        var info = new TextBlock { Margin = new Thickness(0, 8, 0, 0) };
        // Counts the rows marked Counted and sums the DiffSum of those rows only.
        void Info() => info.Text = "Посчитано: " + rows.Count(r => r.Counted) + " из " + rows.Count + "   ·   расхождение: " + Fmt.Money(rows.Where(r => r.Counted).Sum(r => r.DiffSum));
        // Any property change on a row refreshes the summary line.
        foreach (var r in rows) r.PropertyChanged += (_, _) => Info();
        scan.KeyDown += (_, ev) =>
        {
            if (ev.Key != Key.Enter) return;
            var code = scan.Text.Trim();
            // The box is cleared before the lookup, so the next scan starts empty whether or not
            // this code is found.
            scan.Clear();
            var id = Inv.ResolveBarcode(code);
            // An unknown code resolves to no product, so no row matches and a warning is shown.
            var row = rows.FirstOrDefault(r => r.Product?.Id == id);
            if (row == null) { PosToast.Warn(win, "Штрихкод не найден", code); return; }
            // Each scan adds 1, starting from 0 when the fact is blank: a blank row scanned three
            // times shows 3.
            row.Fact = (row.Fact ?? 0) + 1;
            grid.ScrollIntoView(row);
            grid.SelectedItem = row;
        };
        var post = InvBtn("Провести инвентаризацию", true);
        post.Click += (_, _) =>
        {
            // Commits a cell still being edited, so a fact that was just typed counts before the
            // rows are read.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            var counted = rows.Where(r => r.Counted).ToList();
            if (counted.Count == 0) { MessageBox.Show(win, "Ничего не посчитано.", "Инвентаризация"); return; }
            if (MessageBox.Show(win, "Провести? Остатки " + counted.Count + " товаров станут равны факту.", "Инвентаризация", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // Only counted rows become lines: the fact is the quantity, the book value is Old, and
            // the effective price is Price.
            PostStockDoc(new StockDoc
            {
                Type = "inv", WhFrom = whId, WhTo = whId, Note = "Инвентаризация",
                Lines = counted.Select(r => new StockDocLine { ProductId = r.Product!.Id, Name = r.Name, Qty = r.Fact!.Value, Old = r.Book, Price = r.Price }).ToList(),
            });
            win.DialogResult = true;
        };
        var bottom = new StackPanel();
        bottom.Children.Add(info); bottom.Children.Add(post);
        post.HorizontalAlignment = HorizontalAlignment.Left; post.Margin = new Thickness(0, 8, 0, 0);
        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(scan, Dock.Top); DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(scan); root.Children.Add(bottom); root.Children.Add(grid);
        win.Content = root;
        Info();
        win.Loaded += (_, _) => scan.Focus();
        win.ShowDialog();
    }

    /// <summary>Приход по файлу поставщика (CSV, XLSX, ЭДО-XML): строки сопоставляются с каталогом, лишние снимаются.</summary>
    private void ImportInvoice(Window owner, int whId)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Накладные (*.csv;*.txt;*.xlsx;*.xml)|*.csv;*.txt;*.xlsx;*.xml|Все файлы|*.*" };
        if (dlg.ShowDialog(owner) != true) return;
        List<ImportLine> lines;
        // A parse failure is shown as its message and nothing is imported.
        try { lines = ImportParser.Parse(dlg.FileName); }
        catch (Exception ex) { MessageBox.Show(owner, ex.Message, "Импорт накладной"); return; }
        if (lines.Count == 0) { MessageBox.Show(owner, "В файле не найдено строк с товарами.", "Импорт накладной"); return; }
        var goods = Goods.ToList();
        // rows[i] is built from lines[i]; the remap handler relies on this matching order.
        var rows = lines.Select(l => ImportMatch.Match(l, goods)).ToList();
        var win = new Window { Title = "Накладная — " + System.IO.Path.GetFileName(dlg.FileName), Owner = owner, Width = 940, Height = 620, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Hex("#171a21"), Foreground = Theme.Ink };
        var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, ItemsSource = rows };
        // PropertyChanged pushes each click on the check box into Include at once, without waiting
        // for the row edit to end.
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = "✓", Binding = new Binding("Include") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
        foreach (var (h, p) in new[] { ("В файле", "FileName"), ("Товар", "MatchName"), ("Кол-во", "QtyText"), ("Цена", "PriceText"), ("Сопоставлен", "StatusText") })
            grid.Columns.Add(new DataGridTextColumn { Header = h, Binding = new Binding(p), IsReadOnly = true, Width = p is "FileName" or "MatchName" ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto });
        var remap = InvBtn("Выбрать товар для строки", false);
        remap.Click += (_, _) =>
        {
            // The selected row's position in rows is also the position of its source line in
            // lines.
            int i = grid.SelectedItem is ImportRow sel ? rows.IndexOf(sel) : -1;
            if (i < 0) return;
            var p = PickProduct(win, "Товар для «" + lines[i].Name + "»");
            if (p == null) return;
            rows[i] = ImportMatch.Row(lines[i], p, "вручную");
            // The code from the file is bound to the chosen product only when it does not yet
            // resolve to a product, so an existing binding stays.
            if (!string.IsNullOrWhiteSpace(lines[i].Barcode) && Inv.ResolveBarcode(lines[i].Barcode) == null) Inv.BindBarcode(lines[i].Barcode, p.Id);
            // Resetting ItemsSource makes the grid show the replaced row, since a List does not
            // report changes.
            grid.ItemsSource = null; grid.ItemsSource = rows;
        };
        var post = InvBtn("Провести приход", true);
        post.Click += (_, _) =>
        {
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            // ToReceipt builds the receipt from the rows for this warehouse; an empty result means
            // no checked row has a product.
            var doc = ImportMatch.ToReceipt(rows, whId, "Накладная " + System.IO.Path.GetFileName(dlg.FileName));
            if (doc.Lines.Count == 0) { MessageBox.Show(win, "Нет отмеченных строк с товаром.", "Импорт накладной"); return; }
            PostStockDoc(doc);
            MessageBox.Show(win, "Приход проведён: позиций " + doc.Lines.Count + ", склад «" + Inv.WhName(whId) + "».", "Импорт накладной");
            win.DialogResult = true;
        };
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        bar.Children.Add(remap); bar.Children.Add(post);
        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar); root.Children.Add(grid);
        win.Content = root;
        win.ShowDialog();
    }

    private void BindBarcodeDialog(Window owner)
    {
        var code = Dialogs.AskText(owner, "Привязка штрихкода", "Отсканируйте или введите штрихкод:", "");
        // A cancelled or blank answer stops before the picker opens.
        if (string.IsNullOrWhiteSpace(code)) return;
        var p = PickProduct(owner, "Товар для штрихкода " + code.Trim());
        if (p == null) return;
        Inv.BindBarcode(code, p.Id);
        MessageBox.Show(owner, "Штрихкод " + code.Trim() + " привязан к «" + p.Name + "».", "Привязка штрихкода");
    }
}
