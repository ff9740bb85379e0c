using System.IO;
using System.Text.Json.Serialization;

namespace PelmeVio;

/// <summary>WPF-free part of App: the data every window reads, and the error log.</summary>
public partial class App
{
    /// <summary>
    /// Shared by every window and replaced at startup with whatever Storage.Load returns.
    /// </summary>
    public static AppData Data { get; set; } = new();

    /// <summary>Appends the exception to log.txt beside the data file; logging never throws.</summary>
    public static void Log(Exception ex)
    {
        try
        {
            // The folder is created first because the log may be written before anything has saved
            // the data file.
            Directory.CreateDirectory(Storage.Dir);
            // The timestamp uses local time and a fixed day.month.year pattern.
            File.AppendAllText(Path.Combine(Storage.Dir, "log.txt"), DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + ex + Environment.NewLine);
        }
        catch { }
    }
}

/// <summary>Everything the desk keeps between runs: session, settings, catalogue cache, queues, shift, stock.</summary>
public class AppData
{
    // ── сессия и сервер ──
    public string? ServerUrl { get; set; }
    /// <summary>
    /// Null means no session, so startup opens the login window.
    /// </summary>
    public string? Token { get; set; }
    public string? LastLogin { get; set; }
    /// <summary>
    /// Overwritten at startup by the server's shop name whenever the check succeeds and returns a
    /// non-empty name.
    /// </summary>
    public string? ShopName { get; set; }
    public int ShopId { get; set; }
    public KioskMenu? Menu { get; set; }
    public bool? Configured { get; set; }
    public string? LastCashier { get; set; }
    public List<Cashier> Cashiers { get; set; } = new();
    public string? ManagerPin { get; set; }

    // ── режим и вид ──
    public string? PosMode { get; set; }
    /// <summary>
    /// A new AppData starts with the "rail" layout.
    /// </summary>
    public string? PosLayout { get; set; } = "rail";
    public string? UiTheme { get; set; }
    public string? UiDensity { get; set; }
    public bool TouchMode { get; set; }
    /// <summary>
    /// Percent. App scales windows only when the value is above 0 and not 100.
    /// </summary>
    public int UiScale { get; set; } = 100;
    public string? ProductView { get; set; }
    public bool ShowProductPhotos { get; set; } = true;
    public bool LiteMode { get; set; }
    public bool KbAutoLayout { get; set; }
    public int IdleLockMinutes { get; set; }
    public bool FastModeNoModifiers { get; set; }
    public bool AskQtyOnAdd { get; set; }
    public bool HallsEnabled { get; set; }
    public List<Hall> Halls { get; set; } = new();
    public List<HeldCheck> Held { get; set; } = new();
    public bool? SoundEnabled { get; set; }
    public string? SoundFile { get; set; }
    public string? ChatSoundFile { get; set; }
    public string? OrdersPath { get; set; }
    /// <summary>
    /// Both this and CourierCashToTill are overwritten at startup from the server's cafe settings
    /// when the check returns them.
    /// </summary>
    public bool PickerEnabled { get; set; } = true;
    public bool CourierCashToTill { get; set; }
    public bool ApprovalsEnabled { get; set; }

    // ── реквизиты для шапки чека ──
    public string? OrgName { get; set; }
    public string? OrgInn { get; set; }
    public string? OrgKpp { get; set; }
    public string? PointName { get; set; }
    public string? PointAddress { get; set; }
    public string? PointPhone { get; set; }
    public string? PointInfo { get; set; }

    // ── цены ──
    public Dictionary<int, double> PriceOverride { get; set; } = new();
    public Dictionary<int, double> CategoryMarkup { get; set; } = new();
    public Dictionary<int, double> ProductCost { get; set; } = new();
    public List<PriceChange> PriceLog { get; set; } = new();
    public double PricePickupPct { get; set; }
    public double PriceDeliveryPct { get; set; }
    public bool RoundToRuble { get; set; }
    public bool CashRounding { get; set; }
    public Dictionary<int, ProductDetail> ProductCache { get; set; } = new();

    // ── склад ──
    public List<Warehouse> Warehouses { get; set; } = new();
    public List<StockRecord> StockRows { get; set; } = new();
    public List<StockDoc> StockDocs { get; set; } = new();
    /// <summary>Остатки старого формата (один склад); Inv.Init переносит их в StockRows.</summary>
    public Dictionary<int, double>? Stock { get; set; }
    public bool StockMigrated { get; set; }
    public Dictionary<string, int> Barcodes { get; set; } = new();
    public bool WeightBarcodeIsPrice { get; set; }
    public bool SellInNegative { get; set; }
    /// <summary>Проведённые складские документы, ещё не принятые сервером.</summary>
    public List<StockDoc> StockOutbox { get; set; } = new();

    // ── очереди отправки ──
    public List<PendingOrder> Outbox { get; set; } = new();
    public List<PendingCafeOrder> CafeOutbox { get; set; } = new();
    public List<PendingCafePay> CafePayOutbox { get; set; } = new();
    public List<PendingReturn> ReturnOutbox { get; set; } = new();
    public List<PendingAudit> AuditOutbox { get; set; } = new();
    public List<string> GiftActivateOutbox { get; set; } = new();

    // ── смена ──
    public Shift? Shift { get; set; }
    public Shift? LastShift { get; set; }
    public List<Shift> ShiftHistory { get; set; } = new();
    public bool PrintXOnClose { get; set; }
    public bool CashInOutEnabled { get; set; }

    // ── ККТ ──
    public string? FiscalDriver { get; set; }
    public string? AtolConn { get; set; }
    public string? AtolComPort { get; set; }
    public string? SnoType { get; set; }
    public string? VatType { get; set; }
    public int? ShtrihPort { get; set; }
    public string? DreamkasHost { get; set; }
    public int? DreamkasPort { get; set; }
    public string? DreamkasSerial { get; set; }
    public int? MercuryPort { get; set; }
    public string? MercuryModel { get; set; }
    public string? CloudUrl { get; set; }
    public string? CloudLogin { get; set; }
    public string? CloudPassword { get; set; }
    public string? CloudGroup { get; set; }
    public string? CloudInn { get; set; }
    public string? CloudPaymentAddress { get; set; }

    // ── эквайринг ──
    public string? SberMode { get; set; }
    public string? SberExe { get; set; }
    public string? SberWorkDir { get; set; }
    public string? AcqType { get; set; }
    public string? AcqBank { get; set; }
    public string? AcqExe { get; set; }
    public string? AcqWorkDir { get; set; }
    public string? AcqSaleArgs { get; set; }
    public string? AcqRefundArgs { get; set; }
    public string? AcqSettleArgs { get; set; }
    public string? AcqCancelArgs { get; set; }
    public int? AcqOkCode { get; set; }
    public string? AcqResultFile { get; set; }
    public string? AcqSlipFile { get; set; }
    public bool AcqPrintSlip { get; set; }
    public int? AcqTimeoutSec { get; set; }
    public string? AcqCurrency { get; set; }

    // ── ЕГАИС, отчёты ──
    public bool EgaisEnabled { get; set; }
    public string? EgaisUtmUrl { get; set; }
    public string? EgaisFsrarId { get; set; }
    public string? EgaisKpp { get; set; }
    public string? EgaisInn { get; set; }
    public bool AutoSendReport { get; set; }
    public string? TgToken { get; set; }
    public string? TgChatId { get; set; }
    public string? SmtpHost { get; set; }
    public int? SmtpPort { get; set; }
    public string? SmtpUser { get; set; }
    public string? SmtpPass { get; set; }
    public string? SmtpFrom { get; set; }
    public string? OwnerEmail { get; set; }

    // ── маркировка ──
    public string? MarkCheckMode { get; set; }
    public int? MarkCheckTimeoutMs { get; set; }
    public string? MarkOnlineUrl { get; set; }
    public string? MarkApiKey { get; set; }
    public string? MarkLocalUrl { get; set; }
    public string? MarkLocalLogin { get; set; }
    public string? MarkLocalPassword { get; set; }
    public string? MarkFnNumber { get; set; }
    public bool MarkBlockOnFail { get; set; }

    // ── оборудование ──
    public string? PrinterName { get; set; }
    public string? ScaleType { get; set; }
    public string? ScalePort { get; set; }
    /// <summary>
    /// Null means 9600 baud for the serial scale.
    /// </summary>
    public int? ScaleBaud { get; set; }
    /// <summary>
    /// "even" and "odd" select that parity. Any other value, including null, means no parity.
    /// </summary>
    public string? ScaleParity { get; set; }
    /// <summary>
    /// Null means 8 data bits.
    /// </summary>
    public int? ScaleDataBits { get; set; }
    public string? ScalePluField { get; set; }
    /// <summary>
    /// "com" is the only value for which SerialScanner opens a port.
    /// </summary>
    public string? ScannerType { get; set; }
    public string? ScannerPort { get; set; }
    /// <summary>
    /// Null, empty or "none" leaves the customer display closed.
    /// </summary>
    public string? CustomerDisplay { get; set; }
    public string? CustomerDisplayPort { get; set; }
    /// <summary>
    /// Null means 9600 baud.
    /// </summary>
    public int? CustomerDisplayBaud { get; set; }
    public int SecondMonitor { get; set; }
    /// <summary>
    /// "slides" shows the slideshow even while the check has lines.
    /// </summary>
    public string? SecondMonitorView { get; set; }
    /// <summary>
    /// Shows the slideshow only while the check is empty, and only if the folder has pictures.
    /// </summary>
    public bool SecondMonitorSlideshow { get; set; }
    public string? SlideshowFolder { get; set; }
    /// <summary>
    /// Seconds. LoadSlides raises anything below 1 to 1.
    /// </summary>
    public int SlideshowInterval { get; set; } = 10;
    public string? CashDrawer { get; set; }
    public string? CashDrawerCmd { get; set; }
    public string? CashDrawerPort { get; set; }
    public string? LabelPrinter { get; set; }
    public string? LabelPrinterName { get; set; }
}
