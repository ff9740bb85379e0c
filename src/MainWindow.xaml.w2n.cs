using System;
using System.Collections.Concurrent;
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
using System.Windows.Threading;
using System.Windows.Interop;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace PelmeVio;

public partial class MainWindow : Window
{
    private sealed class im
    {
        public string f;

        internal bool bjt(Product p)
        {
            // An empty filter matches every product; a null name is treated as empty.
            if (!string.IsNullOrEmpty(f))
            {
                return (p.Name ?? "").ToLower().Contains(f);
            }
            return true;
        }
    }
}
