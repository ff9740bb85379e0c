using System.Collections.Generic;

namespace PelmeVio;

public partial class AtolRuntimeFptr : IFiscalDevice, IFiscalCorrection
{
    public bool PrintSale(IList<FiscalPosition> items, double total, PayKind pay, string cashier, out string error)
    {
        if (!EnsureLoaded(out error)) return false;
        Login(cashier);
        return Receipt(items, C("Sell"), () =>
        {
            _f!.setParam(C("OPENSHIFT"), pay == PayKind.Cash ? C("cash") : C("card"));
            _f.setParam(C("SUM"), total);
            _f.payment();
        }, out error);
    }
    public bool PrintReturn(IList<FiscalPosition> items, double total, PayKind pay, string cashier, out string error)
    {
        if (!EnsureLoaded(out error)) return false;
        Login(cashier);
        return Receipt(items, C("Sell_Return"), () =>
        {
            _f!.setParam(C("OPENSHIFT"), pay == PayKind.Cash ? C("cash") : C("card"));
            _f.setParam(C("SUM"), total);
            _f.payment();
        }, out error);
    }
    public bool PrintSaleMixed(IList<FiscalPosition> items, double cashSum, double cardSum, string cashier, out string error)
    {
        if (!EnsureLoaded(out error)) return false;
        Login(cashier);
        return Receipt(items, C("Sell"), () =>
        {
            if (cashSum > 0) { _f!.setParam(C("OPENSHIFT"), C("cash")); _f.setParam(C("SUM"), cashSum); _f.payment(); }
            if (cardSum > 0) { _f!.setParam(C("OPENSHIFT"), C("card")); _f.setParam(C("SUM"), cardSum); _f.payment(); }
        }, out error);
    }
    public bool PrintReturnMixed(IList<FiscalPosition> items, double cashSum, double cardSum, string cashier, out string error)
    {
        if (!EnsureLoaded(out error)) return false;
        Login(cashier);
        return Receipt(items, C("Sell_Return"), () =>
        {
            if (cashSum > 0) { _f!.setParam(C("OPENSHIFT"), C("cash")); _f.setParam(C("SUM"), cashSum); _f.payment(); }
            if (cardSum > 0) { _f!.setParam(C("OPENSHIFT"), C("card")); _f.setParam(C("SUM"), cardSum); _f.payment(); }
        }, out error);
    }

    public bool SupportsMarking => true;
}
