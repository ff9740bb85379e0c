namespace PelmeVio;

public enum PayKind { Cash, Card }

/// <summary>One line of a fiscal receipt.</summary>
public record FiscalPosition(string Name, double Price, double Qty, string? Unit, bool IsService, string? MarkingCode);

/// <summary>A fiscal register (ККТ): shift, receipts, cash in/out, drawer, mark check.</summary>
public interface IFiscalDevice
{
    /// <summary>E-mail or phone of the buyer for the electronic receipt (tag 1008).</summary>
    string BuyerContact { get; set; }
    bool Connect(out string? error);
    void Disconnect();
    bool OpenShift(string cashier, out string? error);
    bool CloseShift(string cashier, out string? error);
    bool XReport(out string? error);
    bool CashIn(double sum, string cashier, out string? error);
    bool CashOut(double sum, string cashier, out string? error);
    bool OpenDrawer(out string? error);
    bool ValidateMark(string code, out bool valid, out string? error);
    bool PrintSale(IList<FiscalPosition> items, double total, PayKind pay, string cashier, out string? error);
    bool PrintSaleMixed(IList<FiscalPosition> items, double cashSum, double cardSum, string cashier, out string? error);
    bool PrintReturn(IList<FiscalPosition> items, double total, PayKind pay, string cashier, out string? error);
}

/// <summary>A register that can print a correction receipt.</summary>
public interface IFiscalCorrection
{
    bool PrintCorrection(bool isIncome, string basis, string docDate, string docNumber,
        double total, PayKind pay, string cashier, out string? error);
}

/// <summary>Values of the fiscal data format tags that the drivers set.</summary>
public static class FfdTag
{
    /// <summary>Driver constant of the measure unit (tag 2108); null leaves the piece default.</summary>
    public static string? AtolUnitConst(string? unit) => (unit ?? "").Trim().TrimEnd('.').ToLowerInvariant() switch
    {
        "шт" or "" => "LIBFPTR_IU_PIECE",
        "г" or "гр" => "LIBFPTR_IU_GRAM",
        "кг" => "LIBFPTR_IU_KILOGRAM",
        "т" => "LIBFPTR_IU_TON",
        "см" => "LIBFPTR_IU_CENTIMETER",
        "дм" => "LIBFPTR_IU_DECIMETER",
        "м" => "LIBFPTR_IU_METER",
        "кв. м" or "м2" or "м²" => "LIBFPTR_IU_SQUARE_METER",
        "мл" => "LIBFPTR_IU_MILLILITER",
        "л" => "LIBFPTR_IU_LITER",
        "м3" or "м³" or "куб. м" => "LIBFPTR_IU_CUBIC_METER",
        _ => null,
    };

    /// <summary>Tag 1212, the subject of the payment: 1 goods, 4 service.</summary>
    public static int Subject(bool isService) => isService ? 4 : 1;
}

public partial class AtolRuntimeFptr
{
    private const string PREFIX = "";
}
