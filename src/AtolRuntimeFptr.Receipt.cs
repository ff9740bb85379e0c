/*
 * Prints one fiscal receipt: open it with the given type, set taxation and an optional buyer
 * contact, register each position, run the caller's payment callback, then close. A failed
 * registration cancels the receipt and returns the error text. If closing fails, or throws after
 * payment, ClosedDespiteError checks whether the document closed anyway and counts that as
 * success. Marking codes are accepted only after a close.
 */
using System;
using System.Collections.Generic;

namespace PelmeVio;

public partial class AtolRuntimeFptr : IFiscalDevice, IFiscalCorrection
{
    private bool Receipt(IList<FiscalPosition> items, int receiptTypeConst, Action pay, out string error)
    {
        if (!EnsureLoaded(out error)) return false;
        // Set only once pay() returns, so an exception before payment always cancels.
        bool anyPaid = false;
        try
        {
            _f.setParam(C(""), receiptTypeConst);
            if ((int)_f.openReceipt() != 0)
            {
                error = (string)_f.errorDescription();
                return false;
            }
            _f.setParam(C("LIBFPTR_PARAM_TAXATION_TYPE"), SnoConst());
            if (!string.IsNullOrEmpty(BuyerContact))
                _f.setParam(1008, BuyerContact);
            foreach (var it in items)
            {
                AddItem(it);
                if ((int)_f.registration() != 0)
                {
                    error = (string)_f.errorDescription();
                    try { _f.cancelReceipt(); } catch { }
                    return false;
                }
            }
            pay();
            anyPaid = true;
            if ((int)_f.closeReceipt() != 0)
            {
                error = (string)_f.errorDescription();
                // A failed close may still leave a closed document, so the error is cleared
                // instead of cancelling.
                if (ClosedDespiteError()) error = null;
                else
                {
                    try { _f.cancelReceipt(); } catch { }
                    return false;
                }
            }
            if (items.Any(x => !string.IsNullOrEmpty(x.MarkingCode)))
            {
                try { _f.acceptMarkingCode(); } catch { }
            }
            error = null;
            return true;
        }
        catch (Exception e)
        {
            error = e.Message;
            if (anyPaid && ClosedDespiteError()) { error = null; return true; }
            try { _f.cancelReceipt(); } catch { }
            return false;
        }
    }

    private bool ClosedDespiteError()
    {
        try
        {
            int c = C("LIBFPTR_PARAM_DOCUMENT_CLOSED");
            // A zero parameter value skips checking and reports not closed.
            if (c == 0) return false;
            // Up to three checks, 500 ms apart.
            for (int i = 0; i < 3; i++)
            {
                if ((int)_f.checkDocumentClosed() == 0)
                {
                    bool ok = (bool)_f.getParamBool(c);
                    if (ok)
                    {
                        int cp = C("LIBFPTR_PARAM_DOCUMENT_PRINTED");
                        try
                        {
                            if (cp != 0 && !(bool)_f.getParamBool(cp))
                                _f.continuePrint();
                        }
                        catch { }
                    }
                    // The first successful check decides, even when the flag is false.
                    return ok;
                }
                System.Threading.Thread.Sleep(500);
            }
        }
        catch { }
        // Exceptions while checking also end here, reporting not closed.
        return false;
    }
}
