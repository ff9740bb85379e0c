/*
 * Drives an ATOL fiscal register through the fptr10.dll driver, which is looked for at runtime in
 * four install folders. EnsureLoaded loads the assembly once, copies its public static int
 * constants into _c and creates the driver object. Every later call goes to that object through
 * dynamic binding. Connect loads the driver and opens the device. OpenShift only loads the driver,
 * logs the cashier in and opens the shift. Tax and taxation-system codes kept as strings map to
 * driver constants by name, and any constant the driver lacks reads as 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PelmeVio;
#pragma warning disable CA1416

/// <summary>
/// Работа с ККТ АТОЛ через драйвер fptr10.dll.
/// Драйвер грузим через Assembly.LoadFrom, константы читаем рефлексией,
/// вызовы к объекту Fptr — через dynamic.
/// </summary>
public partial class AtolRuntimeFptr : IFiscalDevice, IFiscalCorrection
{
    /// <summary>
    /// Null until EnsureLoaded succeeds; once set, later EnsureLoaded calls return true at once.
    /// </summary>
    private dynamic _f; // dynamic-объект Fptr
    /// <summary>
    /// Filled by EnsureLoaded from the driver's constants type; stays empty if that type is absent.
    /// </summary>
    private readonly Dictionary<string, int> _c = new();
    private readonly string _settings;
    private readonly string _sno;
    private readonly string _vat;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDllDirectory(string lpPathName);

    public string BuyerContact { get; set; }

    public AtolRuntimeFptr(string settings, string sno, string vat)
    {
        _settings = settings;
        _sno = sno;
        _vat = vat;
    }

    /// <summary>
    /// Unknown names give 0, so with an empty _c every mapped setting below sends 0 to the driver
    /// instead of failing.
    /// </summary>
    private int C(string name) => _c.TryGetValue(name, out var v) ? v : 0;

    private int UnitConst(string unit)
    {
        var name = FfdTag.AtolUnitConst(unit);
        // Falls back to the piece unit when FfdTag returns null for unit or the driver has no
        // constant of that name.
        return name != null && _c.TryGetValue(name, out var v) ? v : C("LIBFPTR_IU_PIECE");
    }

    private bool EnsureLoaded(out string error)
    {
        error = null;
        if (_f != null) return true;
        try
        {
            // The first path that exists wins, checked in this order.
            var dll = new[] {
                @"C:\Program Files\ATOL\Drivers10\KKT\bin\fptr10.dll",
                @"C:\Program Files (x86)\ATOL\Drivers10\KKT\bin\fptr10.dll",
                @"C:\Program Files\ATOL\Drivers10\bin\fptr10.dll",
                @"C:\Program Files (x86)\ATOL\Drivers10\bin\fptr10.dll",
            }.FirstOrDefault(File.Exists);
            if (dll == null)
            {
                error = "Драйвер АТОЛ (fptr10.dll) не найден. Установите «Драйвер ККТ v10» с сайта АТОЛ.";
                return false;
            }
            // Adds the driver folder to the native DLL search path before loading; a failure here
            // is ignored and loading goes on.
            try { SetDllDirectory(Path.GetDirectoryName(dll)); } catch { }

            var asm = Assembly.LoadFrom(dll);
            // Константы драйвера — через рефлексию (тип Constants v10);
            // тип Fptr — через dynamic, чтобы вызывать методы v10.
            var consts = asm.GetType("Com.Atol.Drivers10.Fptr.Constants");
            if (consts != null)
                foreach (var fi in consts.GetFields(BindingFlags.Public | BindingFlags.Static))
                    if (fi.FieldType == typeof(int)) _c[fi.Name] = (int)fi.GetValue(null);

            var fptrType = asm.GetType("Com.Atol.Drivers10.Fptr.Fptr");
            if (fptrType == null)
            {
                error = "В fptr10.dll не найден класс Fptr (обновите драйвер АТОЛ).";
                return false;
            }
            _f = Activator.CreateInstance(fptrType);
            return true;
        }
        catch (Exception e)
        {
            // Any load, reflection or creation failure ends here with _f still null, so the next
            // call tries loading again.
            error = "Не удалось загрузить драйвер АТОЛ: " + e.Message + " (проверьте разрядность ПО и драйвера — x86/x64).";
            return false;
        }
    }

    /// <summary>
    /// Any value other than the three listed codes, null included, is sent as no VAT.
    /// </summary>
    private int VatConst() => _vat switch
    {
        "vat20" => C("LIBFPTR_TAX_VAT20"),
        "vat10" => C("LIBFPTR_TAX_VAT10"),
        "vat0" => C("LIBFPTR_TAX_VAT0"),
        _ => C("LIBFPTR_TAX_NO"),
    };

    /// <summary>
    /// Unlisted or null values fall back to the simplified income taxation system.
    /// </summary>
    private int SnoConst() => _sno switch
    {
        "osn" => C("LIBFPTR_TT_OSN"),
        "usn_income_outcome" => C("LIBFPTR_TT_USN_INCOME_OUTCOME"),
        "esn" => C("LIBFPTR_TT_ESN"),
        "psn" => C("LIBFPTR_TT_PATENT"),
        _ => C("LIBFPTR_TT_USN_INCOME"),
    };

    private bool Login(string cashier)
    {
        _f.setParam(1021, cashier);
        // The driver call returns 0 on success; on any other code the reason is read later through
        // errorDescription.
        return (int)_f.operatorLogin() == 0;
    }

    public bool Connect(out string error)
    {
        if (!EnsureLoaded(out error)) return false;
        try
        {
            // A null or empty settings string selects automatic port detection.
            if (string.IsNullOrEmpty(_settings))
            {
                _f.setSingleSetting(C("LIBFPTR_SETTING_PORT").ToString(), C("LIBFPTR_PORT_AUTO").ToString());
                _f.applySingleSettings();
            }
            else if (_settings.ToUpperInvariant().StartsWith("COM"))
            {
                // Settings that start with COM in any letter case are treated as a port name, so
                // "com3" is passed unchanged as the COM file.
                _f.setSingleSetting(C("LIBFPTR_SETTING_PORT").ToString(), C("LIBFPTR_PORT_COM").ToString());
                _f.setSingleSetting(C("LIBFPTR_SETTING_COM_FILE").ToString(), _settings);
                _f.applySingleSettings();
            }
            else
                _f.setSettings(_settings);

            // Reached after all three branches; any other non-empty string was handed whole to
            // setSettings.
            _f.open();
            // Success is judged by isOpened, not by the return value of open.
            if (!(bool)_f.isOpened())
            {
                error = "ККТ АТОЛ не открылась (кабель, питание, драйвер).";
                return false;
            }
            error = null;
            return true;
        }
        catch (Exception e)
        {
            error = e.Message;
            return false;
        }
    }

    public void Disconnect()
    {
        // Does nothing if the driver was never loaded; any error on close is swallowed.
        try { _f?.close(); } catch { }
    }

    public bool OpenShift(string cashier, out string error)
    {
        if (!EnsureLoaded(out error)) return false;
        try
        {
            // A failed login returns before openShift, carrying the driver's error text.
            if (!Login(cashier)) { error = (string)_f.errorDescription(); return false; }
            var rc = (int)_f.openShift();
            // error is null only when openShift returned 0.
            error = rc != 0 ? (string)_f.errorDescription() : null;
            return rc == 0;
        }
        catch (Exception e)
        {
            error = e.Message;
            return false;
        }
    }
}
#pragma warning restore CA1416
