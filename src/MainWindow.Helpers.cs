/*
 * Small static helpers shared by the window's partial files: integer parsing with a fallback, net
 * quantities and order totals after returns, and factories for styled buttons and code-backed
 * combo boxes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PelmeVio;

/// <summary>
/// Общие хелперы MainWindow: разбор чисел, нетто-количество строки и сумма
/// чека за вычетом возвратов, фабрики кнопок и списков выбора.
/// </summary>
public partial class MainWindow
{
    internal static int ParseIntOrDefault(string s, int def)
    { return int.TryParse((s ?? "").Trim(), out var v) ? v : def; }
    internal static double NetQty(ShiftLine l) => Math.Max(0, l.Qty - l.ReturnedQty);
    /// <summary>
    /// Returns above the sold amount clamp to zero, e.g. total 100 with 120 returned gives 0 rather
    /// than -20.
    /// </summary>
    internal static double NetTotal(ShiftOrder o) => Math.Max(0, Math.Round(o.Total - o.ReturnedAmount, 2));

    internal static Button MakeButton(string t, string bg) => new Button
    {
        Content = t, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(12, 8, 12, 8),
        Background = Hex(bg), Foreground = Theme.Ink, BorderThickness = new Thickness(0),
        Cursor = System.Windows.Input.Cursors.Hand, MinWidth = 120
    };

    internal static ComboBox MakeChoiceBox(string[] labels, string[] codes, string cur, string def)
    {
        var box = new ComboBox { Margin = new Thickness(0, 0, 0, 4) };
        foreach (var l in labels) box.Items.Add(l);
        // Labels and codes must line up by position. An empty or unknown cur falls back to def,
        // and an unknown def gives index -1, which is clamped to the first item.
        box.SelectedIndex = Math.Max(0, Array.IndexOf(codes, string.IsNullOrEmpty(cur) || Array.IndexOf(codes, cur) < 0 ? def : cur));
        return box;
    }
}
