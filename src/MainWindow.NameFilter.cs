/*
 * Matches products whose lowercased name contains the filter text. Null or empty text matches
 * every product.
 */
using System.Windows;

namespace PelmeVio;

public partial class MainWindow : Window
{
    private sealed class NameFilter
    {
        public string text;

        internal bool Matches(Product p)
        {
            if (!string.IsNullOrEmpty(text))
            {
                return (p.Name ?? "").ToLower().Contains(text);
            }
            return true;
        }
    }
}
