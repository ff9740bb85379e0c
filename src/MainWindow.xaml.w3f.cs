using System.Collections.Concurrent;
using System.ComponentModel;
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
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Interop;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace PelmeVio;

public partial class MainWindow : Window
{
    private sealed class ik
    {
        public MainWindow bjd;

        public bool anyPin;

        public bool cashierHasPin;

        public Cashier cashier;

        public PasswordBox pb;

        public Window win;

        public TextBlock msg;

        public ik()
        {
        }

        /// <summary>
        /// Matches the current cashier by name.
        /// </summary>
        internal bool bje(Cashier c)
        {
            return c.Name == bjd._cashier;
        }

        /// <summary>
        /// With no PIN configured anywhere the lock opens on any input. Otherwise the cashier PIN
        /// or the manager PIN unlocks it.
        /// </summary>
        internal bool bjf(string entered)
        {
            if (!anyPin)
            {
                return true;
            }
            // cashierHasPin guards against verifying against a cashier with no PIN.
            if (cashierHasPin && PinSecurity.Verify(cashier.Pin, entered))
            {
                return true;
            }
            if (PinSecurity.Verify(App.Data.ManagerPin, entered))
            {
                return true;
            }
            return false;
        }

        internal void bjg()
        {
            if (bjf(pb.Password))
            {
                // _locked is cleared before Close, because the Closing handler cancels the close
                // while it is still set.
                bjd._locked = false;
                win.Close();
            }
            else
            {
                msg.Text = "Неверный PIN";
                pb.Clear();
                pb.Focus();
            }
        }

        internal void bjh(object s, RoutedEventArgs e)
        {
            bjg();
        }

        internal void bji(object s, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                bjg();
            }
        }

        /// <summary>
        /// Blocks closing the lock window (for example with Alt+F4) until a correct PIN clears
        /// _locked.
        /// </summary>
        internal void bjj(object s, CancelEventArgs e)
        {
            if (bjd._locked)
            {
                e.Cancel = true;
            }
        }

        internal void bjk(object s, RoutedEventArgs e)
        {
            pb.Focus();
        }
    }
}
