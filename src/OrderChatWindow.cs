/*
 * Builds a WPF chat window for one order entirely in code: a header, a scrolling message list and
 * an input row with a send button. Load asks Api.GetOrderChatAsync for messages after the highest
 * id seen so far, merges them into _all, and redraws the whole list with day separators and
 * bubbles styled by the Mine flag. Load runs once after the window loads, then on a 4-second
 * DispatcherTimer, and again after each successful Send. The _loading flag makes overlapping calls
 * return at once, and closing the window stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PelmeVio
{
    /// <summary>
    /// Чат по заказу.
    /// Сообщения подгружаются каждые 4 с без перезагрузки окна.
    /// </summary>
    public class OrderChatWindow : Window
    {
        private readonly long _orderId;
        private readonly StackPanel _list;
        private readonly ScrollViewer _scroll;
        private readonly TextBox _input;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// The value -1 never equals a real count, not even 0, so the first Load always redraws and
        /// replaces the loading placeholder. Send sets it back to -1 to force a redraw.
        /// </summary>
        private int _lastCount = -1;
        // все загруженные сообщения (по id), чтобы дозагружать только новые
        private readonly List<OrderChatMsg> _all = new List<OrderChatMsg>();
        /// <summary>
        /// Highest message id merged so far; 0 means nothing has been fetched yet, and Load treats
        /// that as the first fetch.
        /// </summary>
        private long _lastMsgId = 0;
        /// <summary>
        /// Set for the whole run of Load, including its network await, and cleared in finally, so a
        /// timer tick or Send arriving meanwhile returns immediately.
        /// </summary>
        private bool _loading = false;
        private bool _closed = false;

        private static Brush B(string h) => Theme.Hex(h);

        public OrderChatWindow(long orderId, int? number)
        {
            _orderId = orderId;
            // The display number is shown when given, otherwise the raw order id.
            Title = "Чат по заказу №" + (number?.ToString() ?? orderId.ToString());
            Width = 460; Height = 620;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = B("#14181F");
            FontFamily = new FontFamily("Segoe UI");

            var dock = new DockPanel { LastChildFill = true, Margin = new Thickness(0) };

            // Шапка
            var head = new Border { Background = B("#0E1116"),
                Padding = new Thickness(16, 12, 16, 12) };
            var hs = new StackPanel();
            hs.Children.Add(new TextBlock { Text = "💬 Чат с клиентом",
                Foreground = B("#F2F4F8"), FontSize = 17, FontWeight = FontWeights.Bold });
            hs.Children.Add(new TextBlock { Text = "Заказ №" + (number?.ToString() ?? orderId.ToString()),
                Foreground = B("#9AA3B2"), FontSize = 12, Margin = new Thickness(0, 2, 0, 0) });
            head.Child = hs;
            DockPanel.SetDock(head, Dock.Top);
            dock.Children.Add(head);

            // Поле ввода + отправка (прижато снизу)
            var footer = new Border { Background = B("#0E1116"),
                Padding = new Thickness(10) };
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _input = new TextBox
            {
                FontSize = 15, MinHeight = 42, Padding = new Thickness(12, 9, 12, 9),
                Background = B("#1C212B"), Foreground = B("#F2F4F8"),
                CaretBrush = B("#F2811C"), BorderBrush = B("#2A3038"),
                BorderThickness = new Thickness(1), VerticalContentAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap, AcceptsReturn = false
            };
            // AcceptsReturn is false, so Enter sends instead of adding a line; Handled keeps the
            // key from being processed further.
            _input.KeyDown += (s, e) => { if (e.Key == Key.Return) { e.Handled = true; Send(); } };
            Grid.SetColumn(_input, 0);
            var send = new Button
            {
                Content = "➤", FontSize = 18, Width = 46, Height = 42, Margin = new Thickness(8, 0, 0, 0),
                Background = B("#F2811C"), Foreground = Theme.Ink, BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
            send.Click += (s, e) => Send();
            Grid.SetColumn(send, 1);
            row.Children.Add(_input);
            row.Children.Add(send);
            footer.Child = row;
            DockPanel.SetDock(footer, Dock.Bottom);
            dock.Children.Add(footer);

            // Лента сообщений (занимает всё свободное место)
            _list = new StackPanel { Margin = new Thickness(12, 12, 12, 12) };
            _scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list };
            // Added last so that, with LastChildFill, the scroll viewer takes the space left
            // between the docked header and footer.
            dock.Children.Add(_scroll);

            Content = dock;

            // Заглушка до первой загрузки
            _list.Children.Add(new TextBlock { Text = "Загрузка…", Foreground = B("#6B7382"),
                FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 20, 0, 0) });

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _timer.Tick += async (s, e) => await Load();
            // The timer starts only after the first load finishes, so the first poll cannot race
            // it, and not at all when the window was closed while that load was pending.
            Loaded += async (s, e) => { _input.Focus(); await Load(); if (!_closed) _timer.Start(); };
            Closed += (s, e) => { _closed = true; _timer.Stop(); };
        }

        /// <summary>
        /// Async void because it is called straight from event handlers. The box is cleared before
        /// the await so typing can continue, and the text is restored only on an explicit failure.
        /// </summary>
        private async void Send()
        {
            var text = _input.Text.Trim();
            if (text.Length == 0) return;
            _input.Text = "";
            _input.Focus();
            var r = await Api.SendOrderChatAsync(_orderId, text);
            // Only a non-null result with Ok false shows the warning; a null result falls through
            // to the reload.
            if (r != null && !r.Ok)
            {
                MessageBox.Show(this, r.Error ?? "Не удалось отправить сообщение", "Чат", MessageBoxButton.OK, MessageBoxImage.Warning);
                _input.Text = text; // вернём, чтобы не потерять
                return;
            }
            // If a Load is already running, the next call returns at once and the new message
            // shows on a later tick.
            _lastCount = -1;
            await Load();
        }

        private async Task Load()
        {
            if (_loading) return; _loading = true;
            try
            {
                // Дозагружаем только новые (после последнего id) — повторы не мелькают,
                // скролл держим вниз, лента копится.
                var r = await Api.GetOrderChatAsync(_orderId, _lastMsgId);
                if (r == null || !r.Ok || r.Data == null) return;
                // On the first fetch (_lastMsgId 0) an empty list still goes on, so the empty-chat
                // hint replaces the loading text.
                if (_lastMsgId > 0 && r.Data.Count == 0) return; // новых нет — лента без изменений
                foreach (var m in r.Data)
                    if (!_all.Any(x => x.Id == m.Id)) { _all.Add(m); if (m.Id > _lastMsgId) _lastMsgId = m.Id; }
                // When every fetched message was already known, the count is unchanged and the
                // list is not rebuilt.
                if (_all.Count == _lastCount) return; // ничего не изменилось — без перерисовки
                // Measured before the list is cleared. Being within 60 px counts as at the bottom:
                // with ScrollableHeight 500, offset 450 passes (450 >= 440) but offset 400 does
                // not, so that view is not auto-scrolled.
                bool atBottom = _scroll.VerticalOffset >= _scroll.ScrollableHeight - 60;
                _lastCount = _all.Count;
                // The list is rebuilt in full each time, in the order messages were added to _all.
                _list.Children.Clear();
                if (_all.Count == 0)
                {
                    _list.Children.Add(new TextBlock
                    {
                        Text = "Сообщений пока нет.\nНапишите клиенту — он получит уведомление.",
                        Foreground = B("#6B7382"), FontSize = 13, TextAlignment = TextAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 30, 0, 0)
                    });
                    return;
                }
                // Starting from an empty label makes the first dated message always get a
                // separator. Messages whose date does not parse get none and leave lastDay
                // unchanged.
                string lastDay = "";
                foreach (var m in _all)
                {
                    var day = DayLabel(m.CreatedAt);
                    if (!string.IsNullOrEmpty(day) && day != lastDay)
                    {
                        lastDay = day;
                        _list.Children.Add(new Border
                        {
                            Background = B("#1C212B"), CornerRadius = new CornerRadius(10),
                            Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(0, 8, 0, 8),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Child = new TextBlock { Text = day, Foreground = B("#9AA3B2"), FontSize = 11 }
                        });
                    }
                    _list.Children.Add(Bubble(m));
                }
                if (atBottom)
                {
                    // Layout is forced first so that ScrollToEnd sees the height of the new
                    // bubbles.
                    _scroll.UpdateLayout();
                    _scroll.ScrollToEnd();
                }
            }
            finally { _loading = false; }
        }

        /// <summary>
        /// Own messages sit on the right in orange, with the sharp 5-px corner at the bottom right;
        /// others sit on the left with the sender's name and the sharp corner at the bottom left.
        /// The 60-px margin on the opposite side and MaxWidth 320 keep bubbles from spanning the
        /// window. The time line is left out when the date does not parse.
        /// </summary>
        private Border Bubble(OrderChatMsg m)
        {
            var mine = m.Mine;
            var inner = new StackPanel();
            if (!mine && !string.IsNullOrEmpty(m.SenderName))
                inner.Children.Add(new TextBlock
                {
                    Text = m.SenderName, Foreground = B("#F2811C"), FontSize = 11,
                    FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 2)
                });
            inner.Children.Add(new TextBlock
            {
                Text = m.Message ?? "", Foreground = mine ? Theme.OnAccent : B("#E6E9EF"),
                FontSize = 14, TextWrapping = TextWrapping.Wrap
            });
            var t = TimeLabel(m.CreatedAt);
            if (t.Length > 0)
                inner.Children.Add(new TextBlock
                {
                    Text = t, Foreground = mine ? Theme.OnAccent : B("#7A828F"),
                    Opacity = mine ? 0.78 : 1, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 3, 0, 0)
                });
            var b = new Border
            {
                Background = mine ? B("#F2811C") : B("#222834"),
                CornerRadius = mine ? new CornerRadius(16, 16, 5, 16) : new CornerRadius(16, 16, 16, 5),
                Padding = new Thickness(12, 8, 12, 8)
            };
            b.Margin = new Thickness(mine ? 60 : 0, 3, mine ? 0 : 60, 3);
            b.HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            b.MaxWidth = 320;
            b.Child = inner;
            return b;
        }

        // Разбор даты вида "yyyy-MM-dd HH:mm:ss"
        private static DateTime? Parse(string s)
        {
            // Null or empty input gives null. The form with the space replaced by "T" is tried
            // first, then the raw string, both with the current culture.
            if (string.IsNullOrEmpty(s)) return null;
            if (DateTime.TryParse(s.Replace(" ", "T"), out var d)) return d;
            if (DateTime.TryParse(s, out d)) return d;
            return null;
        }

        /// <summary>
        /// Compares the local date part with DateTime.Today to give today, yesterday or a
        /// day-and-month label. The month name follows the current culture, and an unparseable
        /// value gives an empty label.
        /// </summary>
        private static string DayLabel(string s)
        {
            var d = Parse(s);
            if (!d.HasValue) return "";
            var today = DateTime.Today;
            if (d.Value.Date == today) return "Сегодня";
            if (d.Value.Date == today.AddDays(-1)) return "Вчера";
            return d.Value.ToString("dd MMMM");
        }

        private static string TimeLabel(string s)
        {
            var d = Parse(s);
            // Returns an empty string when parsing fails, which Bubble checks before adding the
            // time line.
            return d?.ToString("HH:mm") ?? "";
        }
    }
}
