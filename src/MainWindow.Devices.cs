/*
 * Connects the register's hardware from saved settings (fiscal device, scanner, line display and
 * the customer-facing monitor window) and keeps a queue of stock documents. Each document is
 * applied to local stock at once and then sent to the server in order. PostStockDoc adds a
 * document to StockOutbox, posts it locally and starts FlushStockOutboxAsync. That method sends
 * from the head of the queue and stops on network or authorization failures, so unsent documents
 * wait for the next flush. PullServerStockAsync writes server quantities into one local warehouse.
 */
using System.Windows;

namespace PelmeVio;

/// <summary>Оборудование кассы и складская синхронизация.</summary>
public partial class MainWindow
{
    private IFiscalDevice? _fiscal;
    private Window? _customerWin;

    /// <summary>ККТ по настройке FiscalDriver, сканер на COM-порту, дисплей покупателя.</summary>
    private void RebuildHardware(bool first)
    {
        // The previous device is disconnected first. Errors there are ignored so the rebuild
        // always continues.
        try { _fiscal?.Disconnect(); } catch { }
        var d = App.Data;
        var problems = new List<string>();
        // The COM port is passed only for the "com" connection; otherwise the port string is
        // empty. Tax system and VAT default to usn_income and none.
        if (d.FiscalDriver == "atol")
            _fiscal = new AtolRuntimeFptr(d.AtolConn == "com" ? (d.AtolComPort ?? "") : "", d.SnoType ?? "usn_income", d.VatType ?? "none");
        else
        {
            // Драйверы, для которых в программе нет работы с ККТ, печатают через заглушку.
            if (!string.IsNullOrEmpty(d.FiscalDriver) && d.FiscalDriver != "stub")
                problems.Add("Драйвер ККТ «" + d.FiscalDriver + "» не поддерживается — чеки печатаются без ККТ.");
            _fiscal = new StubFiscal();
        }
        // Problems are collected instead of thrown, so one failing device does not stop the others
        // from starting.
        if (!_fiscal.Connect(out var err)) problems.Add("ККТ: " + err);
        if (_scanner.Start(d.ScannerType, d.ScannerPort, OnScannedCode) is { } se) problems.Add(se);
        if (_lineDisplay.Open(d.CustomerDisplay, d.CustomerDisplayPort, d.CustomerDisplayBaud) is { } de) problems.Add(de);
        if (problems.Count > 0)
        {
            // On the first build the window is not loaded yet, so the warning waits for Loaded.
            if (first) Loaded += (_, _) => PosToast.Warn(this, "Оборудование", string.Join("\n", problems), 10);
            else PosToast.Warn(this, "Оборудование", string.Join("\n", problems), 10);
        }
    }

    /// <summary>Окно покупателя на мониторе SecondMonitor (0 — выключено).</summary>
    private void ApplyCustomerDisplay()
    {
        // Any old window is closed first. A SecondMonitor of zero or less then leaves the customer
        // screen off.
        try { _customerWin?.Close(); } catch { }
        _customerWin = null;
        var d = App.Data;
        if (d.SecondMonitor <= 0) return;
        var bounds = CustomerWindow.MonitorBounds(d.SecondMonitor);
        if (bounds == null) { PosToast.Warn(this, "Экран покупателя", "Монитор №" + d.SecondMonitor + " не найден."); return; }
        // The window is sized to the monitor bounds before Show so it opens on that screen, and it
        // is then maximized there.
        var w = new CustomerWindow(_cart) { Left = bounds.Value.Left, Top = bounds.Value.Top, Width = bounds.Value.Width, Height = bounds.Value.Height };
        w.LoadSlides(d.SlideshowFolder, d.SlideshowInterval);
        w.Show();
        w.WindowState = WindowState.Maximized;
        _customerWin = w;
        // Refreshes the total so the new window immediately shows the current line count and sum.
        UpdateTotal();
    }

    /// <summary>Проводит документ по остаткам кассы и ставит его в очередь на сервер.</summary>
    private void PostStockDoc(StockDoc doc)
    {
        // An existing key is kept, so a resend after a failure carries the same idempotency key.
        doc.IdemKey ??= Guid.NewGuid().ToString("N");
        doc.Cashier = _cashier;
        doc.At = DateTime.Now;
        App.Data.StockOutbox.Add(doc);
        // Stock is posted locally before sending, so quantities change even while offline.
        Inv.Post(doc);
        _ = FlushStockOutboxAsync();
    }

    /// <summary>
    /// Local types are renamed for the server: move becomes transfer, and inv becomes revision. A
    /// receipt ("in") uses the destination warehouse and other types use the source; only a
    /// transfer sends a second warehouse. Price is sent only on receipt lines with a positive
    /// price.
    /// </summary>
    private static StationDocReq ToStationDoc(StockDoc doc) => new()
    {
        Type = doc.Type switch { "move" => "transfer", "inv" => "revision", _ => doc.Type },
        IdempotencyKey = doc.IdemKey,
        WarehouseId = doc.Type == "in" ? doc.WhTo : doc.WhFrom,
        WarehouseToId = doc.Type == "move" ? doc.WhTo : null,
        Comment = string.IsNullOrWhiteSpace(doc.Note) ? null : doc.Note,
        Lines = doc.Lines.Select(l => new StationDocLine { ProductId = l.ProductId, Qty = l.Qty, Price = doc.Type == "in" && l.Price > 0 ? l.Price : null }).ToList(),
    };

    private bool _flushingStock;

    /// <summary>Отправляет проведённые складские документы; обрыв связи оставляет очередь до следующего раза.</summary>
    private async Task FlushStockOutboxAsync()
    {
        // Guard against overlapping runs, for example from the timer and PostStockDoc at the same
        // time.
        if (_flushingStock) return;
        _flushingStock = true;
        int done = 0;
        try
        {
            var box = App.Data.StockOutbox;
            while (box.Count > 0)
            {
                // The head is always sent first, so documents reach the server in queue order.
                var doc = box[0];
                doc.IdemKey ??= Guid.NewGuid().ToString("N");
                var r = await Api.PostStationDocAsync(ToStationDoc(doc));
                if (r.Ok) { box.RemoveAt(0); done++; continue; }
                // Authorization and network failures leave the document at the head and stop the
                // loop until the next flush.
                if (r.Unauthorized) { SetOnline(false); NotifyStationUnauthorized(r.Error); break; }
                if (r.NetworkError) { SetOnline(false); break; }
                // Any other refusal is journaled and the document is dropped, so one rejected
                // document does not block the queue.
                Audit("stock_sync_failed", message: $"Сервер не принял документ {Inv.TypeName(doc.Type)} {doc.Id}: {r.Error ?? "отказ сервера"}");
                box.RemoveAt(0);
                done++;
            }
        }
        finally { _flushingStock = false; }
        // Saved only when the queue actually shrank.
        if (done > 0) Storage.Save(App.Data);
    }

    /// <summary>Остатки склада whId — по данным сервера.</summary>
    private async Task<bool> PullServerStockAsync(int whId)
    {
        var r = await Api.GetStationStockAsync();
        // On failure nothing is written and false is returned. Only a network error also switches
        // to offline.
        if (!r.Ok || r.Data == null)
        {
            if (r.NetworkError) SetOnline(false);
            return false;
        }
        // Each returned row is passed to Inv.Set for warehouse whId. Products missing from the
        // reply are not touched here.
        foreach (var row in r.Data) Inv.Set(whId, row.ProductId, row.Qty);
        Storage.Save(App.Data);
        return true;
    }
}
