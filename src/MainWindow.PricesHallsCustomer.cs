/*
 * Holds the nested window-state classes and one customer dialog flow behind the main window's
 * pricing, category-markup, hall/table and checkout-customer screens. Each state class keeps
 * references to the controls of its own window. Its click handlers change App.Data, call
 * Storage.Save and then redraw their lists. PriceListState and HallsState also call back into the
 * owning MainWindow so that the product view and the active table stay in step. AttachCustomer
 * asks a chain of dialogs, then refreshes promo data and bonus information before it shows a
 * summary.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelmeVio;

public partial class MainWindow : Window
{
    /// <summary>Окно цен: поиск товара, переоценка и сброс фиксированной цены.</summary>
    private sealed class PriceListState
    {
        public TextBox search;
        /// <summary>
        /// The filtered, sorted products in the same order as the list box items, so a selected
        /// index maps straight to a product.
        /// </summary>
        public List<Product> ord;
        public MainWindow owner;
        public ListBox list;
        public Window win;

        /// <summary>
        /// Rebuilds ord and the list from owner._all on every call. An empty filter shows all
        /// products. Matching lower-cases both sides and treats a null Name as empty, so "пель"
        /// finds "Пельмени". Each row shows the base price, the effective price and a marker when a
        /// fixed price exists for the product id.
        /// </summary>
        internal void Refresh()
        {
            string f = search.Text.Trim().ToLower();
            ord = owner._all
                .Where(p => string.IsNullOrEmpty(f) || (p.Name ?? "").ToLower().Contains(f))
                .OrderBy(p => p.Name)
                .ToList();
            list.Items.Clear();
            foreach (var c in ord)
            {
                bool fixedPrice = App.Data.PriceOverride.ContainsKey(c.Id);
                list.Items.Add(c.Name + "   " + Fmt.Money(Pricing.Base(c)) + " → " + Fmt.Money(Pricing.Eff(c)) + (fixedPrice ? "  (фикс.)" : ""));
            }
        }

        internal void Search_TextChanged(object s, TextChangedEventArgs ev)
        {
            Refresh();
        }

        /// <summary>
        /// Returns null when nothing is selected or when the index falls outside ord, so callers
        /// must check before use.
        /// </summary>
        internal Product Selected()
        {
            if (list.SelectedIndex < 0 || list.SelectedIndex >= ord.Count) return null;
            return ord[list.SelectedIndex];
        }

        internal void SetPrice_Click(object s, RoutedEventArgs ev)
        {
            var p = Selected();
            if (p == null) { MessageBox.Show("Выберите товар"); return; }
            // The dialog is seeded with the current effective price. A null result is treated as a
            // cancel further down.
            double? v = Dialogs.AskNumber(win, "Цена продажи", "Новая цена «" + p.Name + "» (сейчас " + Fmt.Money(Pricing.Eff(p)) + "):", Pricing.Eff(p));
            // Negative prices and a cancelled dialog both leave everything unchanged.
            if (!v.HasValue || v.Value < 0) return;
            // The old price must be read before the override is written, or the log would record
            // the new price twice.
            double old = Pricing.Eff(p);
            // The override is stored rounded to two decimals, and the same rounded value is
            // logged, so 99.999 is stored and logged as 100.
            App.Data.PriceOverride[p.Id] = Math.Round(v.Value, 2);
            owner.LogPrice(p, old, Math.Round(v.Value, 2), "Переоценка");
            Storage.Save(App.Data);
            // Both this window and the main product view show prices, so both are redrawn after
            // the change is saved.
            Refresh();
            owner.RenderProducts();
        }

        internal void ResetPrice_Click(object s, RoutedEventArgs ev)
        {
            var p = Selected();
            if (p == null) return;
            // Only products that have an entry in PriceOverride can be reset. Others get a message
            // and nothing is saved.
            if (!App.Data.PriceOverride.ContainsKey(p.Id))
            {
                MessageBox.Show("У товара нет фиксированной цены");
                return;
            }
            // The old price is taken while the override still exists. The new price is computed
            // after Remove, so the log shows the price the product falls back to.
            double old = Pricing.Eff(p);
            App.Data.PriceOverride.Remove(p.Id);
            owner.LogPrice(p, old, Pricing.Eff(p), "Сброс фикс. цены");
            Storage.Save(App.Data);
            Refresh();
            owner.RenderProducts();
        }

        internal void CategoryMarkup_Click(object s, RoutedEventArgs ev)
        {
            // The markup dialog can change effective prices, so both price views are redrawn after
            // it returns.
            owner.CategoryMarkup(win);
            Refresh();
            owner.RenderProducts();
        }

        internal void PriceHistory_Click(object s, RoutedEventArgs ev)
        {
            owner.PriceHistory(win);
        }

        internal void Close_Click(object s, RoutedEventArgs ev)
        {
            win.Close();
        }
    }

    /// <summary>Окно наценок по категориям.</summary>
    private sealed class CategoryMarkupState
    {
        public ListBox list;
        /// <summary>
        /// The categories shown, in list order. The list's SelectedIndex indexes into this
        /// collection.
        /// </summary>
        public List<Category> cats;
        public Window win;

        internal void Refresh()
        {
            list.Items.Clear();
            foreach (var c in cats)
                list.Items.Add(c.Name + "   —   наценка " + Pricing.MarkupOf(c.Id).ToString("0.#") + "%");
        }

        internal void Edit_Click(object s, RoutedEventArgs ev)
        {
            if (list.SelectedIndex < 0) return;
            var c = cats[list.SelectedIndex];
            double? v = Dialogs.AskNumber(win, "Наценка", "Наценка для «" + c.Name + "» (%):", Pricing.MarkupOf(c.Id));
            if (!v.HasValue) return;
            // Negative input is clamped to zero, so entering -5 stores a markup of 0.
            App.Data.CategoryMarkup[c.Id] = Math.Max(0, v.Value);
            Storage.Save(App.Data);
            Refresh();
        }

        internal void SetAll_Click(object s, RoutedEventArgs ev)
        {
            // The prompt defaults to 0 rather than to any current markup, because the categories
            // may hold different values.
            double? v = Dialogs.AskNumber(win, "Наценка на все категории", "Наценка для всех (%):", 0);
            if (!v.HasValue) return;
            // The same clamped value is written for every category in cats.
            foreach (var c in cats)
                App.Data.CategoryMarkup[c.Id] = Math.Max(0, v.Value);
            Storage.Save(App.Data);
            Refresh();
        }

        internal void Close_Click(object s, RoutedEventArgs ev)
        {
            win.Close();
        }
    }

    /// <summary>Окно залов и столов: выбор стола, редактирование схемы зала.</summary>
    private sealed class HallsState
    {
        public WrapPanel hallBar;
        /// <summary>
        /// The index of the hall being shown in App.Data.Halls. Hall buttons, add-hall and
        /// delete-hall set it, and RenderTables guards against it being out of range.
        /// </summary>
        public int sel;
        public MainWindow owner;
        /// <summary>
        /// Edit mode. When true, clicking a table deletes it, and the add-table and delete-hall
        /// tiles are shown.
        /// </summary>
        public bool edit;
        public WrapPanel grid;
        public Window win;
        public StackPanel bottomBtns;
        public TextBlock activeInfo;

        internal void RenderHallBar()
        {
            hallBar.Children.Clear();
            for (int i = 0; i < App.Data.Halls.Count; i++)
            {
                // The copy is needed because a for-loop variable is shared by every lambda.
                // Without it, every hall button would pick the index left after the loop ended.
                int idx = i;
                var b = new Button
                {
                    Content = App.Data.Halls[i].Name,
                    Margin = new Thickness(0, 0, 6, 0),
                    Padding = new Thickness(14, 7, 14, 7),
                    Cursor = Cursors.Hand,
                    Background = idx == sel ? Hex("#f06a1f") : Hex("#1e222b"),
                    Foreground = Theme.Ink,
                    BorderThickness = new Thickness(0)
                };
                b.Click += (_, _) =>
                {
                    sel = idx;
                    RenderAll();
                };
                hallBar.Children.Add(b);
            }
            var add = MakeButton("", false);
            add.Click += AddHall_Click;
            hallBar.Children.Add(add);
            var toggle = MakeButton(edit ? "✓ Готово" : "✎ Изменить", edit);
            toggle.Click += ToggleEdit_Click;
            hallBar.Children.Add(toggle);
        }

        internal void AddHall_Click(object s, RoutedEventArgs e)
        {
            // The suggested name numbers the new hall after the current count, for example "Зал 3"
            // when two halls exist. A blank or cancelled answer adds nothing.
            string name = Dialogs.AskText(owner, "Новый зал", "Название зала:", "Зал " + (App.Data.Halls.Count + 1));
            if (string.IsNullOrWhiteSpace(name)) return;
            App.Data.Halls.Add(new Hall { Name = name.Trim(), Tables = new List<TableDef>() });
            // The new hall is appended last, so selecting Count - 1 shows it straight away.
            sel = App.Data.Halls.Count - 1;
            Storage.Save(App.Data);
            RenderAll();
        }

        internal void ToggleEdit_Click(object s, RoutedEventArgs e)
        {
            edit = !edit;
            RenderAll();
        }

        internal void RenderTables()
        {
            grid.Children.Clear();
            if (sel < 0 || sel >= App.Data.Halls.Count) return;
            var hall = App.Data.Halls[sel];

            // The loop runs over a snapshot of the tables, so later changes to hall.Tables do not
            // affect this enumeration.
            foreach (var td in hall.Tables.ToList())
            {
                // The label is the key used with the owner's occupancy, sum and active-table
                // checks, and it is what OpenTable receives.
                string label = TableLabel(hall, td);
                bool busy = owner.TableOccupied(label);
                bool active = owner._activeTable == label;
                var b = new Button
                {
                    Width = 150,
                    Height = 96,
                    Margin = new Thickness(7),
                    Cursor = Cursors.Hand,
                    BorderThickness = new Thickness(active ? 2 : 1),
                    Background = busy ? Hex("#20242e") : Hex("#1e222b"),
                    BorderBrush = active ? Hex("#3FB46B") : busy ? Hex("#f06a1f") : Hex("#2a2f3a"),
                    Foreground = Theme.Ink
                };
                var sp = new StackPanel();
                sp.Children.Add(new TextBlock
                {
                    Text = "Стол " + td.Name,
                    FontSize = 20,
                    FontWeight = FontWeights.Bold,
                    Foreground = Theme.Ink,
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                sp.Children.Add(new TextBlock
                {
                    Text = active ? "● активен" : busy ? Fmt.Money(owner.TableSum(label)) : "свободен",
                    FontSize = 13,
                    Margin = new Thickness(0, 6, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = active ? Hex("#3FB46B") : busy ? Hex("#f06a1f") : Hex("#6B7382")
                });
                b.Content = sp;
                b.Click += (_, _) =>
                {
                    if (edit)
                    {
                        // Occupancy is checked again at click time because the table's state may
                        // have changed since the button was drawn.
                        if (owner.TableOccupied(label))
                        {
                            MessageBox.Show("Стол занят — нельзя удалить, пока есть открытый счёт.");
                            return;
                        }
                        if (MessageBox.Show("Удалить «Стол " + td.Name + "»?", "Удаление", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            hall.Tables.Remove(td);
                            Storage.Save(App.Data);
                            RenderAll();
                        }
                        return;
                    }
                    // Outside edit mode, a click makes this table the owner's open table and
                    // closes the halls window.
                    owner.OpenTable(label);
                    win.Close();
                };
                grid.Children.Add(b);
            }

            if (edit)
            {
                var addTable = new Button
                {
                    Width = 150,
                    Height = 96,
                    Margin = new Thickness(7),
                    Cursor = Cursors.Hand,
                    BorderThickness = new Thickness(1),
                    Background = Hex("#1a1d24"),
                    BorderBrush = Hex("#2a2f3a"),
                    Foreground = Hex("#9aa3b2"),
                    Content = new TextBlock { Text = "＋ Стол", FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center }
                };
                addTable.Click += (_, _) =>
                {
                    // The new table's number is one more than the largest numeric name.
                    // Non-numeric names count as 0, so the names "1", "3" and "VIP" give 4. An
                    // empty hall gives 1.
                    int next = 1;
                    var nums = hall.Tables.Select(x => int.TryParse(x.Name, out int n) ? n : 0).ToList();
                    if (nums.Count > 0) next = nums.Max() + 1;
                    hall.Tables.Add(new TableDef { Name = next.ToString() });
                    Storage.Save(App.Data);
                    RenderAll();
                };
                grid.Children.Add(addTable);

                // The delete-hall tile appears only when more than one hall exists, so at least
                // one hall always remains.
                if (App.Data.Halls.Count > 1)
                {
                    var delHall = new Button
                    {
                        Width = 150,
                        Height = 96,
                        Margin = new Thickness(7),
                        Cursor = Cursors.Hand,
                        BorderThickness = new Thickness(1),
                        Background = Hex("#241a1d"),
                        BorderBrush = Hex("#5a2a2f"),
                        Foreground = Hex("#E5847F"),
                        Content = new TextBlock
                        {
                            Text = "🗑 Удалить зал",
                            FontSize = 14,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            TextWrapping = TextWrapping.Wrap,
                            TextAlignment = TextAlignment.Center
                        }
                    };
                    delHall.Click += (_, _) =>
                    {
                        // A hall can be deleted only if none of its tables is occupied. Each table
                        // is checked through the same label the tiles use.
                        if (hall.Tables.Any(x => owner.TableOccupied(TableLabel(hall, x))))
                        {
                            MessageBox.Show("В зале есть занятые столы — сначала закройте счета.");
                            return;
                        }
                        if (MessageBox.Show("Удалить зал «" + hall.Name + "» со столами?", "Удаление зала", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            App.Data.Halls.RemoveAt(sel);
                            // After the removal, the selection falls back to the first hall so
                            // that sel stays a valid index.
                            sel = 0;
                            Storage.Save(App.Data);
                            RenderAll();
                        }
                    };
                    grid.Children.Add(delHall);
                }
            }
        }

        internal void RenderBottom()
        {
            bottomBtns.Children.Clear();
            // The text shows the active table and the sum of the owner's cart lines, or a hint
            // when no table is open.
            activeInfo.Text = owner._activeTable != null
                ? "Открыт: " + owner._activeTable + "  ·  " + Fmt.Money(owner._cart.Sum(l => l.LineSum))
                : "Активный стол не выбран";
            // The save button is added only while a table is open, since SaveActiveTable acts on
            // the active table.
            if (owner._activeTable != null)
            {
                var save = MakeButton("", false);
                save.Click += SaveTable_Click;
                bottomBtns.Children.Add(save);
            }
            var close = MakeButton("", false);
            close.Click += (_, _) => win.Close();
            bottomBtns.Children.Add(close);
        }

        internal void SaveTable_Click(object s, RoutedEventArgs e)
        {
            owner.SaveActiveTable();
            RenderAll();
        }

        /// <summary>
        /// Each render method clears its own panel before it fills it, so RenderAll can be called
        /// after any change without leaving duplicate buttons.
        /// </summary>
        internal void RenderAll()
        {
            RenderHallBar();
            RenderTables();
            RenderBottom();
        }
    }

    /// <summary>Привязка клиента к чеку: телефон, email, промокод и списание баллов.</summary>
    private async void AttachCustomer()
    {
        string phone = Dialogs.AskText(this, "Клиент", "Телефон клиента (для бонусов и чека):", _customerPhone ?? "");
        // A null answer (the dialog was cancelled) ends the whole flow. A blank answer instead
        // clears the stored phone.
        if (phone == null) return;
        _customerPhone = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim();

        string email = Dialogs.AskText(this, "Клиент", "Email для электронного чека (необязательно):", _customerEmail ?? "");
        // For email and promo code, a cancel keeps the earlier value and a blank answer clears it.
        if (email != null)
            _customerEmail = string.IsNullOrWhiteSpace(email) ? null : email.Trim();

        string promo = Dialogs.AskText(this, "Акции", "Промокод (если есть):", _promoCode ?? "");
        if (promo != null)
            _promoCode = string.IsNullOrWhiteSpace(promo) ? null : promo.Trim().ToUpperInvariant();

        UpdateTotal();
        // The promo preview is refreshed after the total is updated. The discount and points
        // limits below are read from it.
        await RefreshPromoAsync();

        string info = "";
        if (_promoPreview != null && _promoPreview.Discount > 0)
            info += "\nСкидка по акции: −" + Fmt.Money(_promoPreview.Discount);

        // The bonus lookup is optional. Any exception is swallowed, so a failed request only
        // leaves out the bonus line.
        try
        {
            if (!string.IsNullOrEmpty(_customerPhone))
            {
                var r = await Api.GetCustomerBonusAsync(_customerPhone);
                if (r != null && r.Ok && r.Data?.Bonus != null)
                    info += "\nБонусов: " + Fmt.Money(r.Data.Bonus.Value);
            }
        }
        catch { }

        // In shop mode no points can be spent. Otherwise the limit comes from the promo preview,
        // and it is 0 when there is no preview.
        double maxPoints = Pricing.ShopMode ? 0 : (_promoPreview?.PointsSpendMax ?? 0);
        if (maxPoints > 0)
        {
            string s = Dialogs.AskText(this, "Баллы", $"Списать баллы (доступно {(int)maxPoints}):", "");
            // A comma is accepted as the decimal separator, so "12,5" parses as 12.5. Zero,
            // negative or unparsable input leaves _spendPoints unchanged.
            if (s != null && double.TryParse(s.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double points) && points > 0)
            {
                _spendPoints = points;
                // The preview is refreshed a second time so that PointsSpent reflects the
                // requested points.
                await RefreshPromoAsync();
                if ((_promoPreview?.PointsSpent ?? 0) > 0)
                    info += "\nСписано баллов: −" + Fmt.Money(_promoPreview.PointsSpent);
            }
        }

        // When no phone, email, promo code or points are set, the flow ends without the
        // confirmation message.
        if (string.IsNullOrEmpty(_customerPhone) && string.IsNullOrEmpty(_customerEmail) && string.IsNullOrEmpty(_promoCode) && _spendPoints <= 0)
            return;

        MessageBox.Show("Клиент привязан." + info + "\n\nЭлектронный чек уйдёт на указанный контакт; телефон — в заказ маркетплейса (акции и баллы применяются на стороне маркетплейса).", "Клиент");
    }
}
