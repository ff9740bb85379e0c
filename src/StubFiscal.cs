/*
 * Stands in for a fiscal register by formatting plain-text documents and sending them to the
 * receipt printer. Each printing operation builds its text, usually starting with the shop header,
 * and passes it through Out, which turns the printer result into the success flag and error
 * message the interfaces expect. Operations with nothing to print, such as the drawer, mark check,
 * connect, shift close and X report, report success at once.
 */
using System;
using System.Collections.Generic;

namespace PelmeVio
{
    /// <summary>Заглушка ККТ: печатает документы на чековый принтер.</summary>
    public class StubFiscal : IFiscalDevice, IFiscalCorrection
    {
        public string BuyerContact { get; set; }

        /// <summary>
        /// A basis of "order" prints as issued by order and any other value prints as
        /// self-initiated; any pay kind other than Cash prints as non-cash.
        /// </summary>
        public bool PrintCorrection(bool isIncome, string basis, string docDate, string docNumber, double total, PayKind pay, string cashier, out string error)
        {
            error = null;
            var sb = new System.Text.StringBuilder();
            sb.Append(ReceiptPrinter.Header());
            sb.AppendLine("ЧЕК КОРРЕКЦИИ — " + (isIncome ? "ПРИХОД" : "РАСХОД"));
            sb.AppendLine("Тип основания: " + (basis == "order" ? "по предписанию" : "самостоятельно"));
            sb.AppendLine("Документ: №" + docNumber + " от " + docDate);
            sb.AppendLine("ИТОГО: " + Fmt.Money(total) + "  (" + (pay == PayKind.Cash ? "нал" : "безнал") + ")");
            sb.AppendLine("Кассир: " + cashier);
            return Out(sb.ToString(), out error);
        }
        public bool OpenDrawer(out string error) { error = null; return true; }
        public bool ValidateMark(string code, out bool valid, out string error) { valid = true; error = null; return true; }
        public bool Connect(out string error) { error = null; return true; }
        public void Disconnect() { }
        /// <summary>
        /// Sets error on both paths, as an out parameter requires, and falls back to a generic
        /// message when the printer gives no LastError.
        /// </summary>
        static bool Out(string text, out string error)
        {
            if (ReceiptPrinter.Print(text)) { error = null; return true; }
            error = ReceiptPrinter.LastError ?? "Не удалось напечатать документ";
            return false;
        }
        /// <summary>
        /// Shift opening and cash in/out print short texts without the header, and cash in/out
        /// leave the cashier off the slip.
        /// </summary>
        public bool OpenShift(string cashier, out string error) { return Out("ОТКРЫТИЕ СМЕНЫ\nКассир: " + cashier, out error); }
        public bool CloseShift(string cashier, out string error) { error = null; return true; }
        public bool XReport(out string error) { error = null; return true; }
        public bool CashIn(double sum, string cashier, out string error) { return Out("ВНЕСЕНИЕ: " + Fmt.Money(sum), out error); }
        public bool CashOut(double sum, string cashier, out string error) { return Out("ИЗЪЯТИЕ: " + Fmt.Money(sum), out error); }
        public bool PrintSale(IList<FiscalPosition> items, double total, PayKind pay, string cashier, out string error)
        {
            error = null;
            var sb = new System.Text.StringBuilder();
            sb.Append(ReceiptPrinter.Header());
            // The line amount is price times quantity, so price 150 with Qty 3 prints 450; the
            // printed total below is the total argument, not a sum of these lines.
            foreach (var it in items) sb.AppendLine(it.Name + " x" + it.Qty + "  " + Fmt.Money(it.Price * it.Qty));
            sb.AppendLine("ИТОГО: " + Fmt.Money(total) + "  (" + (pay == PayKind.Cash ? "нал" : "карта") + ")");
            if (!string.IsNullOrWhiteSpace(App.Data.PointInfo)) sb.AppendLine(App.Data.PointInfo.Trim());
            return Out(sb.ToString(), out error);
        }
        /// <summary>
        /// A return prints only the header, the return label and the total, with no item lines.
        /// </summary>
        public bool PrintReturn(IList<FiscalPosition> items, double total, PayKind pay, string cashier, out string error) { return Out(ReceiptPrinter.Header() + "ВОЗВРАТ\nИТОГО: " + Fmt.Money(total) + "  (" + (pay == PayKind.Cash ? "нал" : "карта") + ")", out error); }
        public bool PrintSaleMixed(IList<FiscalPosition> items, double cashSum, double cardSum, string cashier, out string error)
        {
            error = null;
            var sb = new System.Text.StringBuilder();
            sb.Append(ReceiptPrinter.Header());
            foreach (var it in items) sb.AppendLine(it.Name + " x" + it.Qty + "  " + Fmt.Money(it.Price * it.Qty));
            // The promo note is cleared before Out runs, so it appears on one receipt whether or
            // not printing succeeds.
            if (!string.IsNullOrWhiteSpace(PosPromo.ReceiptNote)) { sb.AppendLine(PosPromo.ReceiptNote.Trim()); PosPromo.ReceiptNote = null; }
            // The total is the sum of both parts, so 300 cash plus 200 card prints 500, and a zero
            // part gets no line of its own.
            sb.AppendLine("ИТОГО: " + Fmt.Money(cashSum + cardSum));
            if (cashSum > 0) sb.AppendLine("Наличными: " + Fmt.Money(cashSum));
            if (cardSum > 0) sb.AppendLine("Картой: " + Fmt.Money(cardSum));
            if (!string.IsNullOrWhiteSpace(App.Data.PointInfo)) sb.AppendLine(App.Data.PointInfo.Trim());
            return Out(sb.ToString(), out error);
        }
    }
}
