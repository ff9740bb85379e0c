using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Interop;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace PelmeVio;

public partial class MainWindow : Window
{
    private sealed class il
    {
        public TextBox search;

        public List<Product> ord;

        public MainWindow bjl;

        public ListBox list;

        public Product result;

        public Window win;

        public il()
        {
        }

        /// <summary>
        /// Case-insensitive substring filter by name, sorted and capped at RenderLimit; an empty
        /// query lists everything up to that cap.
        /// </summary>
        internal void bjm()
        {
            string f = search.Text.Trim().ToLower();
            // ord keeps the same order as the list rows, so a row index maps directly to a
            // product.
            ord = bjl.Goods.Where((Product p) => string.IsNullOrEmpty(f) || (p.Name ?? "").ToLower().Contains(f)).OrderBy((Product p) => p.Name).Take(RenderLimit)
                .ToList();
            ((ItemsControl)list).Items.Clear();
            foreach (Product p2 in ord)
            {
                ((ItemsControl)list).Items.Add(p2.Name + "   " + Fmt.Money(p2.Price.GetValueOrDefault()));
            }
        }

        internal void bjn()
        {
            // The bounds check guards against a stale or missing selection.
            if (((Selector)list).SelectedIndex >= 0 && ((Selector)list).SelectedIndex < ord.Count)
            {
                result = ord[((Selector)list).SelectedIndex];
                win.Close();
            }
        }

        internal void bjo(object s, MouseButtonEventArgs e)
        {
            bjn();
        }

        internal void bjp(object s, KeyEventArgs e)
        {
            // Enter with no selection picks the first match.
            if (e.Key == Key.Return && ord.Count > 0)
            {
                ((Selector)list).SelectedIndex = ((((Selector)list).SelectedIndex < 0) ? 0 : ((Selector)list).SelectedIndex);
                bjn();
            }
        }

        internal void bjq(object s, RoutedEventArgs e)
        {
            win.Close();
        }

        internal void bjr(object s, RoutedEventArgs e)
        {
            bjn();
        }

        internal void bjs(object s, RoutedEventArgs e)
        {
            search.Focus();
        }
    }
}
