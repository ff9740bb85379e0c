/*
 * Holds the fields and event handlers of a PIN lock window. Once the owner, cashier, password box,
 * window and message block are assigned, the handlers attach to that window. A correct PIN clears
 * the owner's lock flag and closes the window, because the closing handler cancels every close
 * while the flag is set.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelmeVio;

public partial class MainWindow : Window
{
    private sealed class LockScreenState
    {
        public MainWindow owner;

        public bool anyPin;

        public bool cashierHasPin;

        public Cashier cashier;

        public PasswordBox pb;

        public Window win;

        public TextBlock msg;

        internal bool IsCurrentCashier(Cashier c)
        {
            return c.Name == owner._cashier;
        }

        internal bool PinAccepted(string entered)
        {
            // When anyPin is false, any entry is accepted, even an empty one.
            if (!anyPin)
            {
                return true;
            }
            // The cashier's own PIN is checked only when cashierHasPin is set. In every case the
            // manager PIN is still accepted.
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

        internal void TryUnlock()
        {
            if (PinAccepted(pb.Password))
            {
                // This must come before Close, or Window_Closing still sees the lock and cancels
                // the close.
                owner._locked = false;
                win.Close();
            }
            else
            {
                msg.Text = "Неверный PIN";
                pb.Clear();
                pb.Focus();
            }
        }

        internal void Unlock_Click(object s, RoutedEventArgs e)
        {
            TryUnlock();
        }

        internal void Pin_KeyDown(object s, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                TryUnlock();
            }
        }

        internal void Window_Closing(object s, CancelEventArgs e)
        {
            if (owner._locked)
            {
                e.Cancel = true;
            }
        }

        internal void Window_Loaded(object s, RoutedEventArgs e)
        {
            pb.Focus();
        }
    }
}
