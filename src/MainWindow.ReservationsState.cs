/*
 * Backs the reservations window. Reload fetches active reservations into data and rebuilds list
 * with one row per entry. Add, Seat and Cancel change reservations on the server and then call
 * Reload, so data and list stay index-aligned after every change.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelmeVio;

public partial class MainWindow : Window
{
    private sealed class ReservationsState
    {
        public List<Reservation> data;

        public ListBox list;

        public MainWindow owner;

        public Window win;

        internal async Task Reload()
        {
            Envelope<List<Reservation>> r = await Api.ReservationsAsync();
            // A null or failed response shows as an empty list and no error is raised.
            data = r != null && r.Ok && r.Data != null ? r.Data : new List<Reservation>();
            list.Items.Clear();
            foreach (Reservation d in data)
            {
                // The T separator becomes a space and the text is cut to 16 characters, so a value
                // shaped like yyyy-MM-ddTHH:mm:ss shows date, hours and minutes.
                string dt = (d.ReservedAt ?? "").Replace("T", " ");
                if (dt.Length > 16)
                {
                    dt = dt.Substring(0, 16);
                }
                list.Items.Add(dt + "  ·  стол " + d.TableLabel + "  ·  " + d.GuestName + " (" + d.GuestsCount + ")  ·  " + (d.Status == "seated" ? "посажен" : "бронь"));
            }
            // The placeholder row is added only when data is empty, so the index checks in Seat
            // and Cancel reject it.
            if (data.Count == 0)
            {
                list.Items.Add("Активных броней нет");
            }
        }

        internal async void Add_Click(object s, RoutedEventArgs ev)
        {
            // Reloads only when the owner reports that a reservation was added.
            if (await owner.AddReservation())
            {
                await Reload();
            }
        }

        internal async void Seat_Click(object s, RoutedEventArgs ev)
        {
            // The upper bound keeps a selection from pointing past data.
            if (list.SelectedIndex >= 0 && list.SelectedIndex < data.Count)
            {
                await Api.ReservationStatusAsync(data[list.SelectedIndex].Id, "seated");
                await Reload();
            }
        }

        internal async void Cancel_Click(object s, RoutedEventArgs ev)
        {
            if (list.SelectedIndex >= 0 && list.SelectedIndex < data.Count)
            {
                await Api.ReservationStatusAsync(data[list.SelectedIndex].Id, "cancelled");
                await Reload();
            }
        }

        internal void Close_Click(object s, RoutedEventArgs ev)
        {
            win.Close();
        }
    }
}
