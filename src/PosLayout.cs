/*
 * Switches the cash-register main window between three layouts ("rail", "showcase" and "terminal")
 * and shows small self-closing notification windows above it. Select normalises and stores the
 * layout code, and Apply then runs Arrange, which toggles visibility and column widths. Arrange
 * also physically moves existing top-menu controls into the rail (BuildRail) or back
 * (RestoreMenuBar), and moves the search box into the scanner bar. The static _moved list and
 * _scanMoved flag record what was moved, so a later Apply with another layout can put everything
 * back. PosToast keeps a static Active list, and each toast's vertical offset comes from its index
 * there, so showing or dismissing one repositions the rest.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace PelmeVio
{
    /// <summary>
    /// Раскладка главного экрана: кодовый слой переносит существующие контролы
    /// верхнего меню в рельс и обратно, показывает и прячет панели.
    /// </summary>
    public static class PosLayout
    {
        /// <summary>
        /// Codes and Names are parallel by index; Norm only ever returns an entry of Codes, so the
        /// literals compared in IsRail, IsShowcase and IsTerminal must match these strings.
        /// </summary>
        public static readonly string[] Codes = { "rail", "showcase", "terminal" };
        public static readonly string[] Names = { "Рельс — разделы слева, чек карточкой", "Витрина — каталог во весь экран, оплата снизу", "Терминал — таблица чека, нумпад и F-клавиши" };

        /// <summary>
        /// Changes only through Select, so it always holds one of the three codes.
        /// </summary>
        public static string Current { get; private set; } = "rail";

        public static bool IsTerminal => Current == "terminal";
        public static bool IsShowcase => Current == "showcase";
        public static bool IsRail => Current == "rail";

        /// <summary>Любой введённый код → один из трёх; неизвестный — «rail».</summary>
        public static string Norm(string v)
        {
            // Matching ignores case but does not trim: "TERMINAL" gives "terminal", while "
            // terminal" with a leading space, null or blank text all fall through to "rail".
            if (!string.IsNullOrWhiteSpace(v))
                foreach (var c in Codes)
                    if (string.Equals(c, v, StringComparison.OrdinalIgnoreCase)) return c;
            return "rail";
        }

        /// <summary>
        /// Only stores the code; the window does not change until Apply is called.
        /// </summary>
        public static void Select(string v) => Current = Norm(v);

        // ════════════════════════════════════════════════════════
        public static void Apply(MainWindow w)
        {
            // An exception is logged and swallowed, so arrangement stops at the failing step and
            // the changes made before it stay in place.
            try { Arrange(w); } catch (Exception ex) { App.Log(ex); }
        }

        private static void Arrange(MainWindow w)
        {
            // Exactly one flag is true, because Current is always a value from Codes.
            bool rail = IsRail, showcase = IsShowcase, terminal = IsTerminal;

            // ── иконочный рельс слева ──
            w.IconRail.Visibility = rail ? Visibility.Visible : Visibility.Collapsed;
            w.RailCol.Width = rail ? GridLength.Auto : new GridLength(0);
            // Both calls guard on _moved, so applying the same layout twice neither moves controls
            // again nor restores anything.
            if (rail) BuildRail(w); else RestoreMenuBar(w);

            // верхнее меню скрывается, когда его разделы перенесены в рельс
            w.MenuBar.Visibility = rail ? Visibility.Collapsed : Visibility.Visible;
            // Popups that moved with their buttons into the rail open to the right; in the top
            // menu they drop below. Move leaves Placement to this code.
            var pm = rail ? PlacementMode.Right : PlacementMode.Bottom;
            w.PopShift.Placement = pm; w.PopCheck.Placement = pm;
            w.PopMark.Placement = pm; w.PopService.Placement = pm;

            // ── категории: полоса сверху вместо боковой колонки ──
            bool sides = rail || showcase || Theme.Touch;
            // Touch mode also forces the top category bar, so terminal plus Touch gives the bar, a
            // hidden sidebar and a zero-width first column.
            w.CatSidebar.Visibility = sides ? Visibility.Collapsed : Visibility.Visible;
            w.CatBar.Visibility = sides ? Visibility.Visible : Visibility.Collapsed;
            w.CafeCol0.Width = sides ? new GridLength(0) : new GridLength(172);

            // ── корзина: на витрине скрыта ──
            w.CartPanel.Visibility = showcase ? Visibility.Collapsed : Visibility.Visible;
            // The cart column is 396 wide in touch mode and 376 otherwise; on showcase both Width
            // and MinWidth go to 0 so the column really collapses.
            double lift = Theme.Touch ? 396 : 376;
            w.CafeCol2.Width = showcase ? new GridLength(0) : new GridLength(lift);
            w.CafeCol2.MinWidth = showcase ? 0 : 240;
            // In rail the cart is a floating card; the else branch resets all four properties, so
            // leaving rail removes every trace of the card styling. The shadow is fainter for the
            // light and contrast skins.
            if (rail)
            {
                w.CartPanel.Margin = new Thickness(0, 12, 12, 12);
                w.CartPanel.CornerRadius = new CornerRadius(16);
                w.CartPanel.BorderThickness = new Thickness(1);
                w.CartPanel.Effect = new DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.Black, BlurRadius = 26, ShadowDepth = 6,
                    Opacity = Theme.Skin == "light" || Theme.Skin == "contrast" ? 0.14 : 0.45, Direction = 270,
                };
            }
            else
            {
                w.CartPanel.Margin = new Thickness(0);
                w.CartPanel.CornerRadius = new CornerRadius(0);
                w.CartPanel.BorderThickness = new Thickness(1, 0, 0, 0);
                w.CartPanel.Effect = null;
            }

            // ── нижняя панель оплаты — только на витрине ──
            w.BottomDock.Visibility = showcase ? Visibility.Visible : Visibility.Collapsed;

            // ── строка сканера и поиск в ней — только на терминале ──
            w.ScanBar.Visibility = terminal ? Visibility.Visible : Visibility.Collapsed;
            // Runs on every Apply so the search box also goes back when leaving terminal.
            MoveSearchToScanBar(w, terminal);

            // Only the captions change; the F1 and F2 hints appear in terminal alone.
            w.ShopPayCash.Content = terminal ? "Наличные  ·  F1" : "Наличные";
            w.ShopPayCard.Content = terminal ? "Карта  ·  F2" : "Карта";

            // Terminal narrows the shop columns: 250 and 300 instead of 300 and 372, with MinWidth
            // 280 instead of 300.
            w.ShopCol0.Width = new GridLength(terminal ? 250 : 300);
            w.ShopCol2.Width = new GridLength(terminal ? 300 : 372);
            w.ShopCol2.MinWidth = terminal ? 280 : 300;
        }

        // ─────────────── рельс ───────────────
        /// <summary>
        /// Существующие контролы верхнего меню ПЕРЕНОСЯТСЯ (Move), а не дублируются:
        /// обработчики Click остаются те же, куда бы контрол ни положили.
        /// </summary>
        private static void BuildRail(MainWindow w)
        {
            // A non-empty _moved means the rail is already populated; moving again would record
            // the rail itself as the original parent.
            if (_moved.Count > 0) return;
            // The order of these calls sets the order in RailTop and in _moved, which
            // RestoreMenuBar walks backwards.
            Move(w.SecShift, w.PopShift, w.RailTop, "Смена", "◴");
            Move(w.SecCheck, w.PopCheck, w.RailTop, "Чек", "≡");
            Move(w.SecMark, w.PopMark, w.RailTop, "Марки", "▦");
            Move(w.SecService, w.PopService, w.RailTop, "Сервис", "⚙");
            Move(w.BtnOrders, null, w.RailTop, "Заказы", "✉");
            Move(w.BtnMessages, null, w.RailTop, "Чат", "💬");
            Move(w.LogoutBtn, null, w.RailBottom, "Выход", "⏻");
        }

        private static void RestoreMenuBar(MainWindow w)
        {
            if (_moved.Count == 0) return;
            // Reverse order undoes the index shifts. Panel [A,B,C]: moving A records 0 and leaves
            // [B,C]; moving B also records 0. Restoring B at 0 gives [B,C], then A at 0 gives
            // [A,B,C].
            for (int i = _moved.Count - 1; i >= 0; i--)
            {
                var m = _moved[i];
                // A WPF element can have only one parent, so it must leave the rail panel before
                // it is inserted into its original panel.
                if (m.El.Parent is Panel p) p.Children.Remove(m.El);
                // Puts back the original content object, replacing the glyph-and-caption stack.
                if (m.El is ContentControl cc) cc.Content = m.Content;
                m.El.Margin = m.Margin;
                if (m.El is Control c) { c.Padding = m.Padding; c.HorizontalContentAlignment = m.ContentAlign; }
                m.El.MinWidth = m.MinWidth;
                // Math.Min keeps the index in range if the original panel now has fewer children.
                m.Parent.Children.Insert(Math.Min(m.Index, m.Parent.Children.Count), m.El);
            }
            _moved.Clear();
        }

        /// <summary>Кнопка и её Popup переносятся в рельс; Placement у Popup
        /// задаёт вызывающий код.</summary>
        private static void Move(ButtonBase b, Popup pop, Panel target, string caption, string glyph)
        {
            Remember(b, target, caption, glyph);
            // The popup goes into the same target right after its button, recorded without a
            // caption so its content is left alone.
            if (pop != null) Remember(pop, target, null, null);
        }

        private static void Remember(FrameworkElement el, Panel target, string caption, string glyph)
        {
            // An element whose parent is not a Panel is neither recorded nor moved.
            if (!(el.Parent is Panel p)) return;
            // Index is taken before removal, after earlier removals from the same panel, which is
            // what the reverse restore relies on.
            var m = new Moved { El = el, Parent = p, Index = p.Children.IndexOf(el), Margin = el.Margin, MinWidth = el.MinWidth };
            if (el is ContentControl cc) m.Content = cc.Content;
            if (el is Control c) { m.Padding = c.Padding; m.ContentAlign = c.HorizontalContentAlignment; }
            _moved.Add(m);
            p.Children.Remove(el);

            // Only buttons with a caption get the icon-over-caption restyle; the recorded values
            // let RestoreMenuBar undo it.
            if (caption != null && el is ContentControl cc2)
            {
                // подпись под иконкой
                var stack = new StackPanel();
                stack.Children.Add(new TextBlock { Text = glyph, FontSize = 19, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 1) });
                stack.Children.Add(new TextBlock { Text = caption, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                cc2.Content = stack;
                el.Margin = new Thickness(0, 0, 0, 6);
                el.MinWidth = 0;
                if (el is Control c2) { c2.Padding = new Thickness(2, 9, 2, 9); c2.HorizontalContentAlignment = HorizontalAlignment.Center; }
            }
            target.Children.Add(el);
        }

        /// <summary>
        /// Shared static state: non-empty exactly while controls sit in the rail.
        /// </summary>
        private static readonly List<Moved> _moved = new();

        /// <summary>
        /// Snapshot of the original parent, position and every property Remember overwrites.
        /// </summary>
        private sealed class Moved
        {
            public FrameworkElement El;
            public Panel Parent;
            public int Index;
            public object Content;
            public Thickness Margin;
            public Thickness Padding;
            public HorizontalAlignment ContentAlign;
            public double MinWidth;
        }

        // ─────── поиск рядом со сканером ───────
        private static bool _scanMoved;

        /// <summary>
        /// На терминале поле поиска переносится в строку сканера (одна полоса);
        /// в остальных раскладках возвращается на своё место.
        /// </summary>
        private static void MoveSearchToScanBar(MainWindow w, bool term)
        {
            // The flag makes each branch run once per transition, so repeated Apply calls with the
            // same layout do nothing here.
            if (term && !_scanMoved)
            {
                // A Border holds a single Child, so the box is detached from its old Border before
                // it is assigned to ScanBox.
                if (w.ShopSearchBox.Parent is Border pb) pb.Child = null;
                w.ScanBox.Child = w.ShopSearchBox;
                w.ShopSearchBox.BorderThickness = new Thickness(0);
                w.ShopSearchBox.Background = System.Windows.Media.Brushes.Transparent;
                w.ShopSearchBox.FontSize = 17;
                w.ShopSearchBox.Padding = new Thickness(12, 9, 12, 9);
                w.ShopSearchWrap.Visibility = Visibility.Collapsed;
                _scanMoved = true;
            }
            else if (!term && _scanMoved)
            {
                w.ScanBox.Child = null;
                w.ShopSearchWrap.Child = w.ShopSearchBox;
                // ClearValue lets border and background fall back to style or default values,
                // while font size and padding are set back explicitly.
                w.ShopSearchBox.ClearValue(Control.BorderThicknessProperty);
                w.ShopSearchBox.ClearValue(Control.BackgroundProperty);
                w.ShopSearchBox.FontSize = 15;
                w.ShopSearchBox.Padding = new Thickness(12, 10, 12, 10);
                w.ShopSearchWrap.Visibility = Visibility.Visible;
                _scanMoved = false;
            }
        }
    }

    /// <summary>
    /// Ненавязчивый тост: окно без рамки у верхнего края главного окна,
    /// исчезает само через несколько секунд или по щелчку.
    /// </summary>
    public class PosToast : Window
    {
        /// <summary>
        /// Lifetime timer, started only after the window has loaded.
        /// </summary>
        private readonly DispatcherTimer _life;

        private static System.Windows.Media.Brush B(string h) => Theme.Hex(h);

        /// <summary>
        /// Private, so toasts are created only through Show or Warn, which go through Spawn.
        /// </summary>
        private PosToast(Window owner, string title, string subtitle, string big, string accent, int seconds)
        {
            Owner = owner;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = System.Windows.Media.Brushes.Transparent;
            ShowInTaskbar = false;
            Topmost = true;
            // Not activated and not focusable, so the toast does not take keyboard focus from the
            // main window.
            ShowActivated = false;
            Focusable = false;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            Cursor = System.Windows.Input.Cursors.Hand;

            var panel = new System.Windows.Controls.Border
            {
                Background = B("#1C2230"), BorderBrush = B(accent), BorderThickness = new Thickness(0, 0, 0, 4),
                CornerRadius = new CornerRadius(16), Padding = new Thickness(26, 18, 26, 20), MinWidth = 320,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                { BlurRadius = 28, ShadowDepth = 4, Opacity = 0.55, Color = System.Windows.Media.Colors.Black },
            };
            var sp = new System.Windows.Controls.StackPanel();
            sp.Children.Add(new TextBlock { Text = title, Foreground = B("#F2F4F8"), FontSize = 20, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center });
            if (!string.IsNullOrWhiteSpace(big))
                sp.Children.Add(new TextBlock { Text = big, Foreground = B(accent), FontSize = 46, FontWeight = FontWeights.Black, Margin = new Thickness(0, 6, 0, 2), HorizontalAlignment = HorizontalAlignment.Center });
            if (!string.IsNullOrWhiteSpace(subtitle))
                sp.Children.Add(new TextBlock { Text = subtitle, Foreground = B("#9AA3B2"), FontSize = 14, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center });
            panel.Child = sp;
            Content = panel;

            MouseLeftButtonUp += (s, e) => Dismiss();
            // Math.Max clamps the lifetime: 0 or a negative value gives 1 second.
            _life = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(1, seconds)) };
            _life.Tick += (s, e) => Dismiss();
            // Positioning waits for Loaded, when ActualWidth is known; then a 140 ms fade-in runs
            // and the timer starts.
            Loaded += (s, e) =>
            {
                Reposition();
                BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
                _life.Start();
            };
        }

        /// <summary>
        /// Green accent with an optional big line; Warn uses red and never shows the big line.
        /// </summary>
        public static void Show(Window owner, string title, string subtitle = null, string big = null, int seconds = 4) =>
            Spawn(owner, title, subtitle, big, "#2FBF71", seconds);

        /// <summary>Предупреждение: красный акцент вместо зелёного.</summary>
        public static void Warn(Window owner, string title, string subtitle = null, int seconds = 5) =>
            Spawn(owner, title, subtitle, null, "#E5484D", seconds);

        /// <summary>
        /// The toast is added to Active before Show, so its index exists when Loaded positions it;
        /// any failure is swallowed and no toast appears.
        /// </summary>
        private static void Spawn(Window owner, string title, string subtitle, string big, string accent, int seconds)
        {
            try
            {
                var t = new PosToast(owner, title, subtitle, big, accent, seconds);
                Active.Add(t);
                t.Show();
                RepositionAll();
            }
            catch { }
        }

        /// <summary>
        /// Removing from Active at once lets later toasts take lower indices; they move up when the
        /// fade-out completes and the window closes.
        /// </summary>
        private void Dismiss()
        {
            _life.Stop();
            if (Active.Contains(this)) Active.Remove(this);
            // The fade starts from the current Opacity, so dismissing during the fade-in continues
            // smoothly.
            var anim = new System.Windows.Media.Animation.DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(140));
            anim.Completed += (s, e) => { try { Close(); } catch { } RepositionAll(); };
            BeginAnimation(OpacityProperty, anim);
        }

        private void Reposition()
        {
            try
            {
                double cx, cy;
                // An owner with ActualWidth 0 has not been laid out yet, so the screen work area
                // is used instead.
                if (Owner != null && Owner.ActualWidth > 0)
                {
                    cx = Owner.Left + Owner.ActualWidth / 2;
                    cy = Owner.Top + 90;
                }
                else
                {
                    var wa = SystemParameters.WorkArea;
                    cx = wa.Left + wa.Width / 2;
                    cy = wa.Top + 90;
                }
                // Each toast sits 12 px below the previous one: indices 0, 1 and 2 go to cy, cy+12
                // and cy+24, and they overlap.
                int idx = Active.IndexOf(this);
                // 360 is only a fallback width for a toast that has not been measured yet.
                double w = ActualWidth > 0 ? ActualWidth : 360;
                Left = cx - w / 2;
                Top = cy + idx * 12;
            }
            catch { }
        }

        private static readonly System.Collections.Generic.List<PosToast> Active = new();
        private static void RepositionAll()
        {
            for (int i = 0; i < Active.Count; i++) Active[i].Reposition();
        }
    }
}
