/*
 * Prints a correction receipt through the fiscal driver. It checks the driver is loaded, logs in
 * the cashier and parses the basis document's date. It then packs that date and number into one
 * value, opens a sell or buy correction receipt, writes tags, registers one position for the
 * rounded total, pays that total and closes. Every failure returns false with a message in error.
 */
using System;
using System.Globalization;

namespace PelmeVio;

public partial class AtolRuntimeFptr : IFiscalDevice, IFiscalCorrection
{
    public bool PrintCorrection(bool isIncome, string basis, string docDate, string docNumber,
        double total, PayKind pay, string cashier, out string error)
    {
        if (!EnsureLoaded(out error)) return false;
        try
        {
            if (!Login(cashier)) { error = (string)_f.errorDescription(); return false; }

            DateTime dt;
            // Only day.month.year or year-month-day forms parse; a null date becomes empty and
            // fails.
            if (!DateTime.TryParseExact(docDate ?? "", new[] { "dd.MM.yyyy", "yyyy-MM-dd" },
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            { error = "Дата документа-основания — в формате ДД.ММ.ГГГГ."; return false; }

            object nr = null;
            try
            {
                _f.setParam(1178, dt);
                _f.setParam(1179, docNumber ?? "");
                // When utilFormTlv returns nonzero, nr stays null and the 1174 tag is skipped
                // below.
                if ((int)_f.utilFormTlv() == 0) nr = _f.getParamByteArray(C(""));
            }
            catch (Exception e) { error = "Не удалось сформировать реквизиты документа-основания: " + e.Message; return false; }

            int receiptType = isIncome ? C(PREFIX + "LIBFPTR_RT_SELL_CORRECTION")
                                       : C(PREFIX + "LIBFPTR_RT_BUY_CORRECTION");
            // A zero from the lookup is read as the driver lacking this receipt type.
            if (receiptType == 0) { error = "Драйвер ККТ не поддерживает чек коррекции (обновите «Драйвер ККТ v10»)."; return false; }
            _f.setParam(C(""), receiptType);

            if ((int)_f.openReceipt() != 0)
            { error = (string)_f.errorDescription(); return false; }

            _f.setParam(C(""), SnoConst());

            if (nr != null)
            { _f.setParam(1174, nr); _f.writeTag(); }

            // Any basis other than "order" writes 0.
            _f.setParam(1173, basis == "order" ? 1 : 0);
            _f.writeTag();

            // The position uses the same two-decimal total that is paid below, so registration and
            // payment agree.
            AddItem(new FiscalPosition("Коррекция расчётов", Math.Round(total, 2), 1.0, null, false, null));
            if ((int)_f.registration() != 0)
            {
                error = (string)_f.errorDescription();
                try { _f.cancelReceipt(); } catch { }
                return false;
            }

            _f.setParam(C(PREFIX + "LIBFPTR_PARAM_PAYMENT_TYPE"),
                        pay == PayKind.Cash ? C(PREFIX + "LIBFPTR_PT_CASH")
                                            : C(PREFIX + "LIBFPTR_PT_ELECTRONICALLY"));
            _f.setParam(C(PREFIX + "LIBFPTR_PARAM_PAYMENT_SUM"), Math.Round(total, 2));
            // The result of payment is not checked, so a failure here surfaces at closeReceipt.
            _f.payment();

            if ((int)_f.closeReceipt() != 0)
            {
                error = (string)_f.errorDescription();
                // A nonzero close still counts as success when ClosedDespiteError returns true.
                if (ClosedDespiteError()) { error = null; return true; }
                try { _f.cancelReceipt(); } catch { }
                return false;
            }
            error = null;
            return true;
        }
        catch (Exception e)
        {
            // Errors from cancelling are swallowed so the original exception message is reported.
            try { _f.cancelReceipt(); } catch { }
            error = e.Message;
            return false;
        }
    }
}
