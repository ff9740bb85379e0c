using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Ports;
using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Printing;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows.Interop;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace PelmeVio;

public partial class MainWindow : Window
{
    private sealed partial class iy
    {
        public TextBox search;

        /// <summary>
        /// Holds the products in the same order as the list rows.
        /// </summary>
        public List<Product> ord;

        public MainWindow bkl;

        public ListBox list;

        public Window win;

        public iy()
        {
        }
    }
}
