using System;
using System.Linq;
using System.Collections.Generic;
using System.Printing;

namespace PelmeVio
{
    /// <summary>
    /// Печать чека на ЛЮБОЙ установленный принтер — без специальных кодов, обычной печатью Windows (WPF).
    /// Текст чека раскладывается моноширинным шрифтом в узкую колонку и отдаётся выбранному в настройках
    /// принтеру (или принтеру по умолчанию), так что чековый и лазерный принтер печатают одинаково.
    /// </summary>
    public static class ReceiptPrinter
    {
        private static PrintQueue? _queue;
        private static string? _queueName;

        /// <summary>Шапка чека из настроек кассы (организация, адрес, ИНН) — для печати и PNG.</summary>
        public static string Header()
        {
            var d = App.Data;
            var lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(d.OrgName)) lines.Add(d.OrgName.Trim());
            if (!string.IsNullOrWhiteSpace(d.PointName)) lines.Add(d.PointName.Trim());
            if (!string.IsNullOrWhiteSpace(d.PointAddress)) lines.Add(d.PointAddress.Trim());
            if (!string.IsNullOrWhiteSpace(d.PointPhone)) lines.Add("Тел: " + d.PointPhone.Trim());
            if (!string.IsNullOrWhiteSpace(d.OrgInn))
                lines.Add("ИНН " + d.OrgInn.Trim() + (string.IsNullOrWhiteSpace(d.OrgKpp) ? "" : "  КПП " + d.OrgKpp.Trim()));
            // With no store details at all, the header and its separator line are both left out.
            if (lines.Count == 0) return "";
            return string.Join("\n", lines) + "\n--------------------------------\n";
        }

        /// <summary>Последняя ошибка печати — показывается на экране, чтобы кассир знал причину.</summary>
        public static string? LastError { get; private set; }

        private static PrintQueue? Queue(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // The queue is cached by name, so repeated receipts reuse one PrintQueue until the
            // name changes or a lookup fails.
            if (_queue != null && _queueName == name) return _queue;
            try
            {
                _queue = new LocalPrintServer().GetPrintQueue(name);
                _queueName = name;
            }
            catch { _queue = null; _queueName = null; }
            return _queue;
        }

        /// <summary>Печать чека обычным WPF-путём Windows — на ЛЮБОЙ принтер.</summary>
        public static bool Print(string text)
        {
            LastError = null;
            try
            {
                // Текст чека — моноширинный шрифт, по 12pt; поля скромные, чтобы строка поместилась.
                var doc = new System.Windows.Documents.FlowDocument
                {
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    FontSize = 12,
                    PagePadding = new System.Windows.Thickness(15),
                    ColumnWidth = 280,
                    PageWidth = 300
                };
                // Carriage returns are removed first so CRLF text does not leave a stray \r at the
                // end of each line.
                foreach (var line in text.Replace("\r", "").Split('\n'))
                    doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(line)) { Margin = new System.Windows.Thickness(0) });

                var dlg = new System.Windows.Controls.PrintDialog();
                var name = App.Data.PrinterName;
                var q = Queue(name);
                // An empty printer name means no printer was chosen, so q stays null and the
                // dialog keeps its default printer; only a named printer that cannot be opened is
                // an error.
                if (q == null && !string.IsNullOrWhiteSpace(name))
                {
                    // Выбранный принтер не найден (выдернули/переименовали).
                    LastError = "Принтер «" + name + "» не найден. Выберите принтер в настройках кассы.";
                    return false;
                }
                if (q != null) dlg.PrintQueue = q;
                var paginator = ((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator;
                // The page is 300 wide to match the column and 1200 tall, so a longer receipt
                // continues on another page.
                paginator.PageSize = new System.Windows.Size(300, 1200);
                dlg.PrintDocument(paginator, "Чек Mimeto");
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                // A failed print can leave the cached queue stale, so the cache is cleared and the
                // next call looks the printer up again.
                _queue = null; _queueName = null;   // принтер мог перезапуститься — очередь заново
                return false;
            }
        }

        public static List<string> ListPrinters()
        {
            // If the print server cannot be queried, an empty list is returned instead of an
            // exception.
            try { using var server = new LocalPrintServer(); using var queues = server.GetPrintQueues(); return queues.Select(q => { using (q) return q.Name; }).ToList(); }
            catch { return new List<string>(); }
        }
    }
}
