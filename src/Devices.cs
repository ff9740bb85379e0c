using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PelmeVio;

/// <summary>Весы: вес в килограммах или null, если взвесить не удалось.</summary>
public interface IScale
{
    Task<double?> ReadWeightAsync(Window owner, string productName);
}

public static class Scales
{
    /// <summary>"serial" с портом — весы на COM-порту; иначе вес вводит кассир.</summary>
    public static IScale Create(string? type, string? port) =>
        type == "serial" && !string.IsNullOrWhiteSpace(port) ? new SerialScale(port.Trim()) : new ManualScale();
}

/// <summary>Без весов: кассир вводит вес сам.</summary>
public sealed class ManualScale : IScale
{
    public Task<double?> ReadWeightAsync(Window owner, string productName)
    {
        var kg = Dialogs.AskNumber(owner, "Вес", "Вес «" + productName + "», кг:", 0);
        // Null or non-positive input gives null, meaning no weight.
        return Task.FromResult(kg is > 0 ? kg : null);
    }
}

/// <summary>
/// Весы на COM-порту: по запросу (ENQ) присылают строку с весом, например "ST,GS,  0.456kg".
/// Скорость, чётность и биты данных берутся из настроек; если весы не ответили, вес спрашивается у кассира.
/// </summary>
public sealed class SerialScale : IScale
{
    private readonly string _port;
    public SerialScale(string port) => _port = port;

    public async Task<double?> ReadWeightAsync(Window owner, string productName)
    {
        var d = App.Data;
        var kg = await Task.Run(() =>
        {
            try
            {
                // The 1.5 s read timeout keeps a silent scale from stalling the till. A timeout
                // lands in the catch and leads to manual entry.
                using var sp = new SerialPort(_port, d.ScaleBaud ?? 9600,
                    d.ScaleParity switch { "even" => Parity.Even, "odd" => Parity.Odd, _ => Parity.None },
                    d.ScaleDataBits ?? 8, StopBits.One) { ReadTimeout = 1500, WriteTimeout = 1000, NewLine = "\n" };
                sp.Open();
                // Stale bytes are discarded so the line that is read answers this request.
                sp.DiscardInBuffer();
                sp.Write(new byte[] { 0x05 }, 0, 1);
                return ParseWeight(sp.ReadLine());
            }
            catch (Exception ex) { App.Log(ex); return null; }
        });
        // Anything not above zero from the port, including a parse failure, falls back to asking
        // the cashier.
        return kg is > 0 ? kg : await new ManualScale().ReadWeightAsync(owner, productName);
    }

    /// <summary>Первое число в ответе весов; "g" после числа — граммы.</summary>
    internal static double? ParseWeight(string line)
    {
        // Takes the first number, with a comma or dot decimal. "ST,GS,  0.456kg" gives 0.456; "456
        // g" gives 0.456.
        var m = System.Text.RegularExpressions.Regex.Match(line ?? "", @"(\d+(?:[.,]\d+)?)\s*(kg|g)?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!m.Success || !double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var v)) return null;
        return m.Groups[2].Value.Equals("g", StringComparison.OrdinalIgnoreCase) ? v / 1000 : v;
    }
}

/// <summary>Сканер штрихкодов на COM-порту: каждая строка из порта — один код.</summary>
public sealed class SerialScanner : IDisposable
{
    private SerialPort? _sp;

    /// <summary>Открывает порт для ScannerType "com"; код передаётся в UI-поток через onCode.</summary>
    public string? Start(string? type, string? port, Action<string> onCode)
    {
        // Closes any previous port first, so Start can be called again after settings change.
        Dispose();
        if (type != "com" || string.IsNullOrWhiteSpace(port)) return null;
        try
        {
            var sp = new SerialPort(port.Trim(), 9600) { NewLine = "\r", ReadTimeout = SerialPort.InfiniteTimeout };
            var buf = new StringBuilder();
            // Captured on the calling thread. Start must be called from the UI thread for onCode
            // to run there.
            var ui = Dispatcher.CurrentDispatcher;
            // DataReceived runs off the UI thread and data may arrive in pieces, so it is buffered
            // until a CR or LF.
            sp.DataReceived += (_, _) =>
            {
                try
                {
                    buf.Append(sp.ReadExisting());
                    int i;
                    while ((i = buf.ToString().IndexOfAny(new[] { '\r', '\n' })) >= 0)
                    {
                        // Empty lines, such as the gap in a CR LF pair, are dropped.
                        var code = buf.ToString(0, i).Trim();
                        buf.Remove(0, i + 1);
                        if (code.Length > 0) ui.BeginInvoke(() => onCode(code));
                    }
                }
                catch (Exception ex) { App.Log(ex); }
            };
            sp.Open();
            _sp = sp;
            return null;
        }
        catch (Exception ex) { return "Сканер на " + port + " не открылся: " + ex.Message; }
    }

    public void Dispose()
    {
        try { _sp?.Close(); _sp?.Dispose(); } catch { }
        _sp = null;
    }
}

/// <summary>Дисплей покупателя (2×20 символов) на COM-порту: последняя позиция и итог.</summary>
public sealed class LineDisplay : IDisposable
{
    private SerialPort? _sp;

    public string? Open(string? type, string? port, int? baud)
    {
        Dispose();
        // Null, empty or "none" type, or a blank port, leaves the display closed without an error.
        if (string.IsNullOrEmpty(type) || type == "none" || string.IsNullOrWhiteSpace(port)) return null;
        try
        {
            _sp = new SerialPort(port.Trim(), baud ?? 9600) { WriteTimeout = 500 };
            _sp.Open();
            return null;
        }
        catch (Exception ex) { _sp = null; return "Дисплей покупателя на " + port + " не открылся: " + ex.Message; }
    }

    public void Show(string top, string bottom)
    {
        if (_sp is not { IsOpen: true }) return;
        // Each row is cut or padded to exactly 20 characters, so top and bottom always make 40.
        static string Fit(string s) => (s.Length > 20 ? s[..20] : s).PadRight(20);
        try
        {
            var bytes = new List<byte> { 0x0C };
            bytes.AddRange(Cp1251.GetBytes(Fit(top) + Fit(bottom)));
            _sp.Write(bytes.ToArray(), 0, bytes.Count);
        }
        catch (Exception ex) { App.Log(ex); }
    }

    public void Dispose()
    {
        try { _sp?.Close(); _sp?.Dispose(); } catch { }
        _sp = null;
    }
}

/// <summary>Окно покупателя на втором мониторе: чек или слайд-шоу картинок из папки.</summary>
public sealed class CustomerWindow : Window
{
    private readonly TextBlock _total = new() { FontSize = 44, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right };
    private readonly ItemsControl _lines = new();
    private readonly Image _slide = new() { Stretch = Stretch.Uniform };
    private readonly Grid _check = new();
    private readonly DispatcherTimer _slideTimer = new();
    private readonly List<string> _files = new();
    private int _slideIdx;

    public CustomerWindow(ObservableCollection<CartLine> cart)
    {
        Title = "Покупатель";
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        Background = Theme.Hex("#0E1116"); Foreground = Theme.Ink;
        var item = new FrameworkElementFactory(typeof(DockPanel));
        var sum = new FrameworkElementFactory(typeof(TextBlock));
        sum.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(CartLine.LineSumText)));
        sum.SetValue(DockPanel.DockProperty, Dock.Right);
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new System.Windows.Data.MultiBinding
        {
            StringFormat = "{0}  × {1}",
            Bindings = { new System.Windows.Data.Binding(nameof(CartLine.Name)), new System.Windows.Data.Binding(nameof(CartLine.QtyText)) },
        });
        item.AppendChild(sum); item.AppendChild(name);
        item.SetValue(MarginProperty, new Thickness(0, 0, 0, 8));
        _lines.ItemTemplate = new DataTemplate { VisualTree = item };
        _lines.FontSize = 26;
        _lines.ItemsSource = cart;
        var dock = new DockPanel { Margin = new Thickness(40) };
        DockPanel.SetDock(_total, Dock.Bottom);
        dock.Children.Add(_total);
        dock.Children.Add(_lines);
        _check.Children.Add(dock);
        var root = new Grid();
        root.Children.Add(_check);
        root.Children.Add(_slide);
        Content = root;
        _slideTimer.Tick += (_, _) => NextSlide();
    }

    /// <summary>Обновляет итог; при пустом чеке и включённом слайд-шоу показывает картинки.</summary>
    public void Update(int lineCount, double total)
    {
        // An empty check shows no total.
        _total.Text = lineCount > 0 ? "Итого: " + Fmt.Money(total) : "";
        var d = App.Data;
        // With no picture files the check is always shown, whatever the settings.
        bool slides = _files.Count > 0 && (d.SecondMonitorView == "slides" || (d.SecondMonitorSlideshow && lineCount == 0));
        _slide.Visibility = slides ? Visibility.Visible : Visibility.Collapsed;
        _check.Visibility = slides ? Visibility.Collapsed : Visibility.Visible;
        // NextSlide runs at once, so a picture appears without waiting one interval. The timer is
        // started only if not already running.
        if (slides && !_slideTimer.IsEnabled) { NextSlide(); _slideTimer.Start(); }
        if (!slides) _slideTimer.Stop();
    }

    public void LoadSlides(string? folder, int seconds)
    {
        _files.Clear();
        try
        {
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
                _files.AddRange(Directory.GetFiles(folder).Where(f => new[] { ".jpg", ".jpeg", ".png", ".bmp" }.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f));
        }
        catch (Exception ex) { App.Log(ex); }
        // The interval is at least 1 s; 0 or negative becomes 1.
        _slideTimer.Interval = TimeSpan.FromSeconds(Math.Max(1, seconds));
    }

    private void NextSlide()
    {
        if (_files.Count == 0) return;
        // The index wraps modulo the count, so it stays in range after a reload finds fewer files.
        try { _slide.Source = new BitmapImage(new Uri(_files[_slideIdx++ % _files.Count])); }
        catch (Exception ex) { App.Log(ex); }
    }

    protected override void OnClosed(EventArgs e) { _slideTimer.Stop(); base.OnClosed(e); }

    // ── мониторы ──
    [StructLayout(LayoutKind.Sequential)] private struct Rect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct MonitorInfo { public int Size; public Rect Monitor, Work; public uint Flags; }
    private delegate bool MonitorEnum(IntPtr hMon, IntPtr hdc, ref Rect r, IntPtr data);
    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnum cb, IntPtr data);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr hMon, ref MonitorInfo info);

    /// <summary>Границы монитора с номером index (1 — основной), в пикселях; null, если такого нет.</summary>
    public static System.Windows.Rect? MonitorBounds(int index)
    {
        var list = new List<(bool primary, System.Windows.Rect r)>();
        try
        {
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr h, IntPtr _, ref Rect __, IntPtr ___) =>
            {
                // Size must be filled in before GetMonitorInfo will accept the struct.
                var mi = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
                // Flag bit 1 marks the primary monitor.
                if (GetMonitorInfo(h, ref mi))
                    list.Add(((mi.Flags & 1) != 0, new System.Windows.Rect(mi.Monitor.Left, mi.Monitor.Top, mi.Monitor.Right - mi.Monitor.Left, mi.Monitor.Bottom - mi.Monitor.Top)));
                return true;
            }, IntPtr.Zero);
        }
        catch (Exception ex) { App.Log(ex); }
        // The primary is sorted first so index 1 is the primary. The stable sort keeps the other
        // monitors in enumeration order.
        var ordered = list.OrderByDescending(m => m.primary).ToList();
        return index >= 1 && index <= ordered.Count ? ordered[index - 1].r : null;
    }
}
