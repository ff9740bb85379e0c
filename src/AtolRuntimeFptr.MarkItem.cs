/*
 * Checks a marking code on the fiscal register and fills one receipt position into the driver
 * object held in _f, which is accessed dynamically. ValidateMark loads the driver, sets the code
 * parameters and starts validation. It then polls the status until the device reports ready and
 * reads the online result. AddItem only sets parameters on that shared object, so it relies on the
 * driver already being loaded.
 */
using System;
using System.Text.Json;

namespace PelmeVio;

public partial class AtolRuntimeFptr : IFiscalDevice, IFiscalCorrection
{
    /// <summary>
    /// Returning true only means the check finished, with valid holding the verdict; returning
    /// false means error explains the failure.
    /// </summary>
    public bool ValidateMark(string code, out bool valid, out string? error)
    {
        valid = false;
        if (!EnsureLoaded(out error))
            return false;
        dynamic f = _f!;
        try
        {
            f.setParam(C("LIBFPTR_PARAM_MARKING_CODE_TYPE"), C(""));
            f.setParam(C(""), code);
            f.setParam(C("LIBFPTR_PARAM_MARKING_CODE_STATUS"), 0);
            if ((int)f.beginMarkingCodeValidation() != 0)
            {
                error = (string?)f.errorDescription();
                return false;
            }
            bool ready = false;
            // Polling 50 times with 100 ms pauses gives roughly the 5 seconds named in the timeout
            // message.
            for (int i = 0; i < 50; i++)
            {
                f.getMarkingCodeValidationStatus();
                if ((bool)f.getParamBool(C("LIBFPTR_PARAM_MARKING_CODE_VALIDATION_READY")))
                { ready = true; break; }
                System.Threading.Thread.Sleep(100);
            }
            if (!ready) { error = "ККТ не завершила проверку кода за 5 с"; return false; }
            bool r = (bool)f.getParamBool(C("LIBFPTR_PARAM_MARKING_CODE_ONLINE_VALIDATION_RESULT"));
            valid = r;
            error = r ? null : "Код не прошёл проверку ОИСМ/ФН";
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions from the dynamic calls are reported through error, and valid stays false.
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// The setParam calls are not checked for errors here.
    /// </summary>
    private void AddItem(FiscalPosition i)
    {
        dynamic f = _f!;
        f.setParam(C("LIBFPTR_PARAM_COMMODITY_NAME"), i.Name);
        f.setParam(C("LIBFPTR_PARAM_PRICE"), i.Price);
        f.setParam(C("LIBFPTR_PARAM_QUANTITY"), i.Qty);
        f.setParam(C("LIBFPTR_PARAM_MEASUREMENT_UNIT"), UnitConst(i.Unit));
        f.setParam(C("LIBFPTR_PARAM_TAX_TYPE"), VatConst());
        f.setParam(1212, FfdTag.Subject(i.IsService));
        f.setParam(1214, 4);
        // A null or empty code skips the marking parameters entirely.
        if (!string.IsNullOrEmpty(i.MarkingCode))
        {
            f.setParam(C("LIBFPTR_PARAM_MARKING_CODE_TYPE"), C(""));
            f.setParam(C("LIBFPTR_PARAM_MARKING_CODE"), i.MarkingCode);
            f.setParam(C("LIBFPTR_PARAM_MARKING_PROCESSING_MODE"), 0);
        }
    }
}
