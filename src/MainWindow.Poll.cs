/*
 * Polls the station's incoming-orders endpoint and turns each reply into UI state: online status,
 * the orders and messages button captions, the order alarm and per-order chat toasts. A
 * NotModified reply only confirms the connection. A failed reply marks the station offline only
 * for network or unauthorized errors. A full reply replaces _incoming and refreshes everything.
 * _polling keeps runs from overlapping, and _alarmedIds and _chatSeen carry state between polls,
 * so sound and toasts fire only for newly pending orders or grown unread counts.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace PelmeVio
{
    public partial class MainWindow : Window
    {
        async Task PollOrders()
        {
            // A poll started while an earlier one is still awaiting returns at once; the finally
            // block clears the flag even if something throws.
            if (_polling) return;
            _polling = true;
            try
            {
                // An empty OrdersPath setting falls back to the built-in default path.
                var env = await Api.GetIncomingOrdersAsync(string.IsNullOrEmpty(App.Data.OrdersPath) ? "api/v1/station/orders" : App.Data.OrdersPath);
                if (env != null && env.NotModified)
                {
                    // Coming back online clears the stored network error; if the station had been
                    // offline, the menu is reloaded once.
                    if (!_online)
                    {
                        _lastNetError = null;
                        _online = true;
                        UpdateOnlineText();
                        if (_wasOffline) { _wasOffline = false; LoadMenu(); }
                    }
                    TunePoll(false);
                    return;
                }
                // Failures that are neither network nor unauthorized errors change nothing, so the
                // previous orders and online flag stay as they were.
                if (env == null || !env.Ok || env.Data == null)
                {
                    if (env != null && env.NetworkError)
                    {
                        _lastNetError = env.Error;
                        SetOnline(false);
                        UpdateOnlineText();
                    }
                    else if (env is { Unauthorized: true }) { SetOnline(false); NotifyStationUnauthorized(env.Error); }
                    return;
                }
                if (!_online)
                {
                    _lastNetError = null;
                    _online = true;
                    UpdateOnlineText();
                    if (_wasOffline) { _wasOffline = false; LoadMenu(); }
                }
                TunePoll(true);
                _incoming = env.Data;
                if (_ordersOpen) RenderOrdersView();

                // The pending subset drives the bell prefix, the highlight colour and the alarm,
                // while the caption count covers all incoming orders.
                var pending = _incoming.Where(IsPending).ToList();
                SetBtnCaption(BtnOrders,
                    (pending.Count > 0 ? "🔔 " : "") + (_incoming.Count > 0 ? "Заказы (" + _incoming.Count + ")" : "Заказы"),
                    _incoming.Count > 0 ? "Заказы " + _incoming.Count : "Заказы");
                BtnOrders.Foreground = pending.Count > 0 ? Hex("#f0a81b") : Theme.Ink;

                // An order counts as fresh while its Id is absent from _alarmedIds. A null
                // SoundEnabled counts as enabled, and the alarm stops only once nothing is
                // pending.
                bool fresh = pending.Any(o => !_alarmedIds.Contains(o.Id));
                if (fresh && App.Data.SoundEnabled != false) StartAlarm();
                else if (pending.Count == 0) StopAlarm();
                SetBlink(fresh, null);

                int unread = 0;
                bool newMessage = false;
                foreach (var o in _incoming)
                {
                    unread += o.ChatUnread;
                    // Compares each order's unread count with the previous poll; an order not seen
                    // before starts from 0. For example, seen 2 and now 3 shows a toast, while 3
                    // to 3 or a drop does not.
                    int seen = _chatSeen.TryGetValue(o.Id, out var s) ? s : 0;
                    // _chatInit stays false during the first pass, so unread messages already
                    // present at startup do not each pop a toast.
                    if (_chatInit && o.ChatUnread > seen)
                    {
                        newMessage = true;
                        ChatToast.Show(this, o.Id, o.Number, o.ChatLast ?? "");
                    }
                    _chatSeen[o.Id] = o.ChatUnread;
                }
                _chatInit = true;
                if (newMessage && App.Data.SoundEnabled != false) PlayChatBeep();
                _chatUnreadTotal = unread;
                SetBtnCaption(BtnMessages,
                    unread > 0 ? "💬 Сообщения (" + unread + ")" : "Сообщения",
                    unread > 0 ? "Чат " + unread : "Чат");
                BtnMessages.Foreground = unread > 0 ? Hex("#f0a81b") : Theme.Ink;
                SetBlink(null, unread > 0);
            }
            finally
            {
                _polling = false;
            }
        }
    }
}
