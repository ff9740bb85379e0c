/*
 * Backs a modal product picker. Refresh filters and sorts the owner's goods into ord and mirrors
 * them row for row into list, so a selected index maps straight back to a Product. Double-click,
 * Enter in the search box and OK all go through Pick, which stores the choice in result and closes
 * win. Cancel closes win and leaves result null. Refresh must run before Pick or Search_KeyDown,
 * because both read ord.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelmeVio;

public partial class MainWindow : Window
{
    private sealed class ProductPickerState
    {
        public TextBox search;

        public List<Product> ord;

        public MainWindow owner;

        public ListBox list;

        public Product result;

        public Window win;

        internal void Refresh()
        {
            string f = search.Text.Trim().ToLower();
            // An empty filter keeps every product, and a null name counts as empty. The list is
            // sorted by name and capped at RenderLimit, so the rows added below follow the same
            // order.
            ord = owner.Goods.Where(p => string.IsNullOrEmpty(f) || (p.Name ?? "").ToLower().Contains(f)).OrderBy(p => p.Name).Take(RenderLimit)
                .ToList();
            list.Items.Clear();
            foreach (Product p in ord)
            {
                list.Items.Add(p.Name + "   " + Fmt.Money(p.Price.GetValueOrDefault()));
            }
        }

        internal void Pick()
        {
            // The bounds check covers -1, which means nothing is selected.
            if (list.SelectedIndex >= 0 && list.SelectedIndex < ord.Count)
            {
                result = ord[list.SelectedIndex];
                win.Close();
            }
        }

        internal void List_DoubleClick(object s, MouseButtonEventArgs e)
        {
            Pick();
        }

        internal void Search_KeyDown(object s, KeyEventArgs e)
        {
            if (e.Key == Key.Return && ord.Count > 0)
            {
                // Enter with no selection picks the first row.
                list.SelectedIndex = list.SelectedIndex < 0 ? 0 : list.SelectedIndex;
                Pick();
            }
        }

        internal void Cancel_Click(object s, RoutedEventArgs e)
        {
            win.Close();
        }

        internal void Ok_Click(object s, RoutedEventArgs e)
        {
            Pick();
        }

        internal void Window_Loaded(object s, RoutedEventArgs e)
        {
            search.Focus();
        }
    }
}
