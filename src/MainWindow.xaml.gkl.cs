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
using System.Printing;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows.Interop;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace PelmeVio;

public partial class MainWindow : Window
{
    private sealed class iv
    {
        public List<Reservation> data;

        public ListBox list;

        public MainWindow bkd;

        public Window win;

        public iv()
        {
        }

        /// <summary>
        /// A failed or empty response becomes an empty list, so the index checks in the handlers
        /// stay valid.
        /// </summary>
        internal async Task bke()
        {
            Envelope<List<Reservation>> r = await Api.ReservationsAsync();
            data = ((r != null && r.Ok && r.Data != null) ? r.Data : new List<Reservation>());
            ((ItemsControl)list).Items.Clear();
            foreach (Reservation d in data)
            {
                // For example "2024-05-01T19:30:00" is shown as "2024-05-01 19:30".
                string dt = (d.ReservedAt ?? "").Replace("T", " ");
                if (dt.Length > 16)
                {
                    dt = dt.Substring(0, 16);
                }
                ((ItemsControl)list).Items.Add(dt + "  ·  стол " + d.TableLabel + "  ·  " + d.GuestName + " (" + d.GuestsCount + ")  ·  " + ((d.Status == "seated") ? "посажен" : "бронь"));
            }
            // Only a placeholder row is added; data stays empty, so selecting it fails the index
            // check.
            if (data.Count == 0)
            {
                ((ItemsControl)list).Items.Add("Активных броней нет");
            }
        }

        internal async void bkf(object s, RoutedEventArgs ev)
        {
            // The list is reloaded only when a reservation was actually added.
            if (await bkd.AddReservation())
            {
                await bke();
            }
        }

        internal async void bkg(object s, RoutedEventArgs ev)
        {
            // The index is checked against data, not the row count, so the placeholder row cannot
            // be acted on.
            if (((Selector)list).SelectedIndex >= 0 && ((Selector)list).SelectedIndex < data.Count)
            {
                await Api.ReservationStatusAsync(data[((Selector)list).SelectedIndex].Id, "seated");
                await bke();
            }
        }

        internal async void bkh(object s, RoutedEventArgs ev)
        {
            if (((Selector)list).SelectedIndex >= 0 && ((Selector)list).SelectedIndex < data.Count)
            {
                // The list is reloaded after the status change whether or not the call succeeded.
                await Api.ReservationStatusAsync(data[((Selector)list).SelectedIndex].Id, "cancelled");
                await bke();
            }
        }

        internal void bki(object s, RoutedEventArgs ev)
        {
            win.Close();
        }
    }
}
