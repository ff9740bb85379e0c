/*
 * Prints sale and return receipts on the register through the driver object _f. Each public method
 * first checks that the driver is loaded and logs the cashier in, stopping with an error text if
 * either step fails. It then hands the positions, a sale or return receipt type and a
 * payment-registering callback to Receipt. Single-payment methods pay the whole total one way,
 * while the mixed ones split it into cash and electronic payments.
 */
using System.Collections.Generic;

namespace PelmeVio;

public partial class AtolRuntimeFptr : IFiscalDevice, IFiscalCorrection
{
    public bool PrintSale(IList<FiscalPosition> items, double total, PayKind pay, string cashier, out string error)
    {
        if (!EnsureLoaded(out error)) return false;
        // A failed login reports the driver's own error description rather than a message built
        // here.
        if (!Login(cashier)) { error = (string)_f.errorDescription(); return false; }
        return Receipt(items, C("LIBFPTR_RT_SELL"), () =>
        {
            // Any kind other than Cash, which here means Card, is sent as an electronic payment.
            _f!.setParam(C("LIBFPTR_PARAM_PAYMENT_TYPE"), pay == PayKind.Cash ? C("LIBFPTR_PT_CASH") : C("LIBFPTR_PT_ELECTRONICALLY"));
            _f.setParam(C("LIBFPTR_PARAM_PAYMENT_SUM"), total);
            _f.payment();
        }, out error);
    }
    public bool PrintReturn(IList<FiscalPosition> items, double total, PayKind pay, string cashier, out string error)
    {
        if (!EnsureLoaded(out error)) return false;
        if (!Login(cashier)) { error = (string)_f.errorDescription(); return false; }
        return Receipt(items, C("LIBFPTR_RT_SELL_RETURN"), () =>
        {
            _f!.setParam(C("LIBFPTR_PARAM_PAYMENT_TYPE"), pay == PayKind.Cash ? C("LIBFPTR_PT_CASH") : C("LIBFPTR_PT_ELECTRONICALLY"));
            _f.setParam(C("LIBFPTR_PARAM_PAYMENT_SUM"), total);
            _f.payment();
        }, out error);
    }
    public bool PrintSaleMixed(IList<FiscalPosition> items, double cashSum, double cardSum, string cashier, out string error)
    {
        if (!EnsureLoaded(out error)) return false;
        if (!Login(cashier)) { error = (string)_f.errorDescription(); return false; }
        return Receipt(items, C("LIBFPTR_RT_SELL"), () =>
        {
            // Only positive sums are registered, each as its own payment. With cashSum 300 and
            // cardSum 0, only a cash payment of 300 is made, and if both are zero or below, no
            // payment is added.
            if (cashSum > 0) { _f!.setParam(C("LIBFPTR_PARAM_PAYMENT_TYPE"), C("LIBFPTR_PT_CASH")); _f.setParam(C("LIBFPTR_PARAM_PAYMENT_SUM"), cashSum); _f.payment(); }
            if (cardSum > 0) { _f!.setParam(C("LIBFPTR_PARAM_PAYMENT_TYPE"), C("LIBFPTR_PT_ELECTRONICALLY")); _f.setParam(C("LIBFPTR_PARAM_PAYMENT_SUM"), cardSum); _f.payment(); }
        }, out error);
    }
    /// <summary>
    /// Return counterpart of PrintSaleMixed, declared on the class only and not in IFiscalDevice.
    /// </summary>
    public bool PrintReturnMixed(IList<FiscalPosition> items, double cashSum, double cardSum, string cashier, out string error)
    {
        if (!EnsureLoaded(out error)) return false;
        if (!Login(cashier)) { error = (string)_f.errorDescription(); return false; }
        return Receipt(items, C("LIBFPTR_RT_SELL_RETURN"), () =>
        {
            if (cashSum > 0) { _f!.setParam(C("LIBFPTR_PARAM_PAYMENT_TYPE"), C("LIBFPTR_PT_CASH")); _f.setParam(C("LIBFPTR_PARAM_PAYMENT_SUM"), cashSum); _f.payment(); }
            if (cardSum > 0) { _f!.setParam(C("LIBFPTR_PARAM_PAYMENT_TYPE"), C("LIBFPTR_PT_ELECTRONICALLY")); _f.setParam(C("LIBFPTR_PARAM_PAYMENT_SUM"), cardSum); _f.payment(); }
        }, out error);
    }

    public bool SupportsMarking => true;
}
