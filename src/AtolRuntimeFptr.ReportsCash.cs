/*
 * Exposes the device driver's report, cash income, cash outcome and drawer commands as methods
 * that return true on success and put any failure text in an out error string. Each method first
 * calls EnsureLoaded. CloseShift, CashIn and CashOut then log in the cashier, set parameters on _f
 * and invoke the driver command. A zero status means success; otherwise the error comes from
 * errorDescription. Exceptions from the late-bound calls are caught, and their message becomes the
 * error.
 */
using System;

namespace PelmeVio;

/// <summary>
/// ATOL ККТ через libfptr10, доступ через COM late-binding: отчёты, внесение/выплата
/// и открытие денежного ящика выполняются командами драйвера fptr.
/// </summary>
public partial class AtolRuntimeFptr : IFiscalDevice, IFiscalCorrection
{
    public bool CloseShift(string cashier, out string? error)
    {
        // If loading fails, EnsureLoaded supplies the error and nothing is sent to the device.
        if (!EnsureLoaded(out error)) return false;
        try
        {
            // A failed login returns the driver's error description without running the report.
            if (!Login(cashier)) { error = (string?)_f.errorDescription(); return false; }
            _f.setParam(C(""), C(""));
            int r = (int)_f.report();
            // Any non-zero status is treated as failure.
            error = r == 0 ? null : (string?)_f.errorDescription();
            return r == 0;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    public bool XReport(out string? error)
    {
        if (!EnsureLoaded(out error)) return false;
        try
        {
            // Unlike CloseShift, this runs the report without a cashier login.
            _f.setParam(C(""), C(""));
            int r = (int)_f.report();
            error = r == 0 ? null : (string?)_f.errorDescription();
            return r == 0;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    public bool CashIn(double sum, string cashier, out string? error)
    {
        if (!EnsureLoaded(out error)) return false;
        try
        {
            if (!Login(cashier)) { error = (string?)_f.errorDescription(); return false; }
            // The double sum goes to the driver unchanged, with no rounding here.
            _f.setParam(C(""), sum);
            int r = (int)_f.cashIncome();
            error = r == 0 ? null : (string?)_f.errorDescription();
            return r == 0;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    public bool CashOut(double sum, string cashier, out string? error)
    {
        if (!EnsureLoaded(out error)) return false;
        try
        {
            if (!Login(cashier)) { error = (string?)_f.errorDescription(); return false; }
            _f.setParam(C(""), sum);
            int r = (int)_f.cashOutcome();
            error = r == 0 ? null : (string?)_f.errorDescription();
            return r == 0;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    public bool OpenDrawer(out string? error)
    {
        if (!EnsureLoaded(out error)) return false;
        try
        {
            // Opening the drawer sets no parameters and needs no login.
            int r = (int)_f.openDrawer();
            error = r == 0 ? null : (string?)_f.errorDescription();
            return r == 0;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }
}
