/*
 * Data shapes for the point-of-sale client: grid rows for the journal, import and stock-count
 * screens, the JSON envelope and payloads exchanged with the server, and locally kept records such
 * as pending returns, price changes and stock documents. Most types are plain property bags with
 * initializer defaults that survive when a JSON payload omits the field. The logic sits in
 * CountRow, which derives difference and text columns from Fact and notifies bindings, and Fmt,
 * which formats money for display and for requests. Envelope adds flags set in code to tell
 * network, authorization and not-modified outcomes apart. Several display properties read App.Data
 * at call time, so setting changes apply on the next read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelmeVio
{
    /// <summary>
    /// Shift journal row whose columns are already formatted strings, with Order keeping the
    /// underlying order object.
    /// </summary>
    public sealed class JournalRow
    {
        public ShiftOrder? Order { get; set; }
        public bool Returned { get; set; }
        public string Num { get; set; } = "";
        public string Time { get; set; } = "";
        public string Sum { get; set; } = "";
        public string Pay { get; set; } = "";
        public string Cashier { get; set; } = "";
        public string Status { get; set; } = "";
    }

    /// <summary>
    /// One imported line under review: Include selects it, and numeric Qty and Price sit alongside
    /// their text forms.
    /// </summary>
    public sealed class ImportRow
    {
        public bool Include { get; set; }
        public Product? Product { get; set; }
        public double Qty { get; set; }
        public double Price { get; set; }
        public string StatusText { get; set; } = "";
        public string FileName { get; set; } = "";
        public string MatchName { get; set; } = "";
        public string QtyText { get; set; } = "";
        public string PriceText { get; set; } = "";
    }

    /// <summary>
    /// Stock-count row bound to a grid. Only Fact raises change notifications; setting Book, Price
    /// or the text fields afterwards raises nothing, so a bound view will not refresh them.
    /// </summary>
    public sealed class CountRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Null until the row is counted; every derived property checks it first.
        /// </summary>
        double? _fact;

        public Product? Product { get; set; }
        public string Name { get; set; } = "";
        public string Article { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string Unit { get; set; } = "";
        public double Book { get; set; }
        public double Price { get; set; }

        public double? Fact
        {
            get => _fact;
            // Every assignment, even of an unchanged value, raises notifications for Fact and all
            // its dependents.
            set { _fact = value; RaiseAll(); }
        }

        public bool Counted => _fact.HasValue;
        /// <summary>
        /// An uncounted row uses Book as fact, giving 0. Example: Book 10 and Fact 7.5 give Diff
        /// -2.5, and with Price 100 DiffSum is -250.
        /// </summary>
        public double Diff => (_fact ?? Book) - Book;
        public double DiffSum => Diff * Price;

        /// <summary>
        /// Returns 0 both for uncounted rows and for exact matches; otherwise it returns the sign
        /// of Diff.
        /// </summary>
        public int Sign
        {
            get
            {
                if (!_fact.HasValue) return 0;
                if (Diff > 0) return 1;
                if (Diff < 0) return -1;
                return 0;
            }
        }

        /// <summary>
        /// The 0.### format shows up to three decimals and drops trailing zeros, so 2.500 displays
        /// as 2.5 with the current culture's separator.
        /// </summary>
        public string BookText => Book.ToString("0.###");
        public string FactText => _fact.HasValue ? _fact.Value.ToString("0.###") : "";
        public string DiffText => _fact.HasValue ? (Diff > 0 ? "+" : "") + Diff.ToString("0.###") : "";
        /// <summary>
        /// Blank when uncounted or when Diff is within 1e-9 of zero; otherwise a plus or a
        /// typographic minus precedes Money of the absolute sum. Diff -2.5 at Price 100 gives the
        /// minus followed by the formatted 250.
        /// </summary>
        public string DiffSumText => _fact.HasValue && !(Math.Abs(Diff) < 1e-9) ? (Diff > 0 ? "+" : "−") + Fmt.Money(Math.Abs(DiffSum)) : "";
        public string StatusText => _fact.HasValue ? "посчитан" : "—";

        public event PropertyChangedEventHandler? PropertyChanged;

        void RaiseAll()
        {
            // Must name every property that depends on _fact; BookText is left out because it
            // reads only Book. A new Fact-derived property needs adding here or its bound cell
            // goes stale.
            foreach (var n in new[] { "Fact", "Counted", "Diff", "DiffSum", "Sign", "FactText", "DiffText", "DiffSumText", "StatusText" })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }
    }

    public static class Fmt
    {
        public static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
        /// <summary>
        /// Rounds to cents half away from zero and, when RoundToRuble is set, to whole rubles. A
        /// null App.Data counts as not set. Amounts that come out whole print without kopecks,
        /// using the ru-RU group separator. For example, 1234.5 prints with two decimals, or as
        /// 1235 when rounding to rubles.
        /// </summary>
        public static string Money(double v)
        {
            double r = Math.Round(v, 2, MidpointRounding.AwayFromZero);
            if (App.Data?.RoundToRuble ?? false) r = Math.Round(r, MidpointRounding.AwayFromZero);
            // The 0.005 tolerance keeps floating-point residue from printing as a pointless ,00.
            return (Math.Abs(r - Math.Round(r)) < 0.005 ? Math.Round(r).ToString("#,0", Ru) : r.ToString("#,0.00", Ru)) + " ₽";
        }

        /// <summary>
        /// Invariant-culture, two-decimal text for request payloads, independent of display
        /// settings: 7 becomes "7.00" and 1.5 becomes "1.50".
        /// </summary>
        public static string Wire(double v) => Math.Round(v, 2, MidpointRounding.AwayFromZero)
            .ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Generic server reply. Ok/Success, Data, Error and Code come from JSON, while the JsonIgnore
    /// flags are only ever set in code.
    /// </summary>
    public class Envelope<T>
    {
        public bool Ok { get; set; }

        /// <summary>
        /// An alias that can only raise Ok; assigning false never clears it, so a payload setting
        /// either property true ends up Ok.
        /// </summary>
        public bool Success
        {
            get => Ok;
            set { if (value) Ok = true; }
        }

        public T? Data { get; set; }

        [JsonConverter(typeof(FlexibleErrorConverter))]
        public string? Error { get; set; }

        public string? Code { get; set; }

        [JsonIgnore] public bool NetworkError { get; set; }
        [JsonIgnore] public bool ParsedJson { get; set; }
        [JsonIgnore] public int HttpStatus { get; set; }

        /// <summary>
        /// A 401 status always counts as unauthorized. A 403 counts only when Error contains the
        /// fixed substring, compared case-insensitively, and a null Error reads as empty. Any other
        /// status never counts.
        /// </summary>
        [JsonIgnore]
        public bool Unauthorized
        {
            get
            {
                if (HttpStatus == 401) return true;
                if (HttpStatus == 403) return (Error ?? "").Contains("заблокирован", StringComparison.OrdinalIgnoreCase);
                return false;
            }
        }

        /// <summary>
        /// PollOrders treats a reply with this flag as a confirmed connection carrying no new data.
        /// </summary>
        [JsonIgnore] public bool NotModified { get; set; }
    }

    /// <summary>
    /// Station login payload: shop and station identity, requisites, staff, cafe settings, a shop
    /// list, and Token, which stays empty unless supplied.
    /// </summary>
    public class StationLoginData
    {
        public int ShopId { get; set; }
        public string? ShopName { get; set; }
        public string? ShopType { get; set; }
        public string? StationType { get; set; }
        public string? StationName { get; set; }
        public StationRequisites? Requisites { get; set; }
        public List<StaffMember>? Staff { get; set; }
        public CafeSettings? CafeSettings { get; set; }
        public bool NeedsShop { get; set; }
        public List<ShopChoice>? Shops { get; set; }
        public string Token { get; set; } = "";
    }

    public class ShopChoice
    {
        public int Id { get; set; }
        public string? City { get; set; }
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// PickerEnabled defaults to true, so a payload that omits it leaves the picker on;
    /// CourierCashToTill defaults to false.
    /// </summary>
    public class CafeSettings
    {
        public bool CourierCashToTill { get; set; }
        public bool PickerEnabled { get; set; } = true;
    }

    /// <summary>
    /// Role defaults to "cashier" and every Can* flag defaults to false, unlike the locally kept
    /// Cashier.
    /// </summary>
    public class StaffMember
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Pin { get; set; } = "";
        public string Role { get; set; } = "cashier";
        public string? Position { get; set; }
        public string? Color { get; set; }
        public string? RoleName { get; set; }
        public bool CanDiscount { get; set; }
        public bool CanReturn { get; set; }
        public bool CanVoid { get; set; }
        public bool CanWarehouse { get; set; }
        public bool CanRevalue { get; set; }
        public bool CanSettings { get; set; }
        public bool CanEmployees { get; set; }
        public bool CanShift { get; set; }
        public bool CanReports { get; set; }
    }

    public class StationCheckData
    {
        public bool Valid { get; set; }
        public string? ShopName { get; set; }
        public string? ShopType { get; set; }
        public string? StationType { get; set; }
        public List<StaffMember>? Staff { get; set; }
        public CafeSettings? CafeSettings { get; set; }
    }

    public class KioskMenu
    {
        public string? ShopName { get; set; }
        public StationRequisites? Requisites { get; set; }
        public List<Category> Categories { get; set; } = new List<Category>();
        public List<Product> Products { get; set; } = new List<Product>();
        public List<ServiceOffer> Services { get; set; } = new List<ServiceOffer>();
    }

    public class Product
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public double? Price { get; set; }
        public string? Description { get; set; }
        public int? CategoryId { get; set; }
        public string? Photo { get; set; }
        public bool HasMods { get; set; }
        public bool Marked { get; set; }
        public string? Article { get; set; }
        public string? Barcode { get; set; }
        public string? Unit { get; set; }
        public bool? QtyFractional { get; set; }
        public double? QtyStep { get; set; }
        public string? QtyPresets { get; set; }
        public string? CreatedAt { get; set; }

        [JsonIgnore] public string? PhotoUrl { get; set; }
        /// <summary>
        /// Photos show unless ShowProductPhotos is false or LiteMode is true; with App.Data null,
        /// both checks pass and photos show.
        /// </summary>
        [JsonIgnore] public bool ShowPhoto => (App.Data?.ShowProductPhotos ?? true) && App.Data?.LiteMode != true;
        /// <summary>
        /// A null Price formats as 0, while SellText formats whatever Pricing.Eff returns for this
        /// product.
        /// </summary>
        [JsonIgnore] public string PriceText => Fmt.Money(Price.GetValueOrDefault());
        [JsonIgnore] public string SellText => Fmt.Money(Pricing.Eff(this));
        [JsonIgnore] public bool IsService { get; set; }
        [JsonIgnore] public int ServiceId { get; set; }

        /// <summary>
        /// Id is the negated service Id (service 5 becomes product -5), and ServiceId keeps the
        /// original. A missing price becomes 0, and an empty unit gets a default abbreviation.
        /// </summary>
        public static Product FromService(ServiceOffer s) => new Product
        {
            Id = -s.Id,
            ServiceId = s.Id,
            IsService = true,
            Name = s.Name,
            Price = s.Price.GetValueOrDefault(),
            Description = s.Description,
            CategoryId = s.CategoryId,
            Unit = string.IsNullOrEmpty(s.Unit) ? "усл." : s.Unit
        };
    }

    public class ProductDetail
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public double? Price { get; set; }
        public string? Description { get; set; }
        public string? Photo { get; set; }
        public List<ModifierGroup> ModifierGroups { get; set; } = new List<ModifierGroup>();
    }

    public class ModifierOption
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public double? Price { get; set; }
    }

    public class OrderResult
    {
        public int? OrderId { get; set; }
        public int? DailyNumber { get; set; }
        public double Subtotal { get; set; }
        public double Discount { get; set; }
        public double Total { get; set; }
        public List<AppliedPromo>? Promotions { get; set; }
        public List<PromoGift>? Gifts { get; set; }
        public double PointsSpent { get; set; }
        public double PointsEarned { get; set; }
    }

    /// <summary>
    /// Qty defaults to 1 when omitted.
    /// </summary>
    public class CafeOrderItemReq
    {
        public int? ProductId { get; set; }
        public string Name { get; set; } = "";
        public double Qty { get; set; } = 1;
        public double Price { get; set; }
        public string? Modifiers { get; set; }
        public List<int>? ModifierIds { get; set; }
    }

    /// <summary>
    /// DeliveryType defaults to "dine_in" and Source to "pos", and amounts are numbers here.
    /// </summary>
    public class CafeOrderReq
    {
        public List<CafeOrderItemReq> Items { get; set; } = new List<CafeOrderItemReq>();
        public string? Phone { get; set; }
        public string? ClientCode { get; set; }
        public string DeliveryType { get; set; } = "dine_in";
        public string? Comment { get; set; }
        public string Source { get; set; } = "pos";
        public string? IdempotencyKey { get; set; }
        public string? PaidMethod { get; set; }
        public double PaidCash { get; set; }
        public double PaidCard { get; set; }
        public double Total { get; set; }
        public string? PromoCode { get; set; }
        public double SpendPoints { get; set; }
        public double DeliveryPrice { get; set; }
        public string? Address { get; set; }
        public double? Lat { get; set; }
        public double? Lng { get; set; }
    }

    public class DeliveryQuote
    {
        public bool Available { get; set; }
        public string? Zone { get; set; }
        public double DeliveryPrice { get; set; }
        public double MinOrder { get; set; }
        public bool BelowMin { get; set; }
        public double FreeFrom { get; set; }
        public bool FreeApplies { get; set; }
        public int? TimeMin { get; set; }
        public int? TimeMax { get; set; }
        public string? Reason { get; set; }
    }

    /// <summary>
    /// Unlike CafeOrderReq, Discount and DeliveryPrice are strings, the form Fmt.Wire produces.
    /// </summary>
    public class OrderReq
    {
        public List<OrderItemReq> Items { get; set; } = new List<OrderItemReq>();
        public string DeliveryType { get; set; } = "dine_in";
        public string PaymentType { get; set; } = "cash";
        public string? PaidMethod { get; set; }
        public double PaidCash { get; set; }
        public double PaidCard { get; set; }
        public string? Phone { get; set; }
        public string? ClientCode { get; set; }
        public string? IdempotencyKey { get; set; }
        public string? Source { get; set; }
        public string? Discount { get; set; }
        public string? DeliveryPrice { get; set; }
        public string? PromoCode { get; set; }
    }

    public class StationReturnReq
    {
        public string? IdempotencyKey { get; set; }
        public long? OrderId { get; set; }
        public string? OrderIdempotencyKey { get; set; }
        public bool Full { get; set; }
        /// <summary>
        /// A string amount defaulting to "0.00", in the same two-decimal invariant form as
        /// Fmt.Wire.
        /// </summary>
        public string Amount { get; set; } = "0.00";
        public List<StationReturnItem> Items { get; set; } = new List<StationReturnItem>();
    }

    public class StationReturnItem
    {
        public int ProductId { get; set; }
        public string Name { get; set; } = "";
        public double Qty { get; set; }
    }

    public class StationReturnResult
    {
        public long? ReturnId { get; set; }
        public bool OrderFound { get; set; }
        public bool Duplicate { get; set; }
        public bool NothingLeft { get; set; }
    }

    /// <summary>
    /// A return request kept locally, with a Tries counter, a LocalNumber and a timestamp.
    /// </summary>
    public class PendingReturn
    {
        public StationReturnReq Payload { get; set; } = new StationReturnReq();
        public int Tries { get; set; }
        public int LocalNumber { get; set; }
        public DateTime At { get; set; }
    }

    /// <summary>
    /// Local cashier record. Unlike StaffMember, discount, return, void, warehouse, shift and
    /// reports default to allowed, while revalue, settings and employees default to denied.
    /// </summary>
    public class Cashier
    {
        public string Name { get; set; } = "";
        public string Pin { get; set; } = "";
        public string Role { get; set; } = "cashier";
        public bool CanDiscount { get; set; } = true;
        public bool CanReturn { get; set; } = true;
        public bool CanVoid { get; set; } = true;
        public bool CanWarehouse { get; set; } = true;
        public bool CanRevalue { get; set; }
        public bool CanSettings { get; set; }
        public bool CanEmployees { get; set; }
        public bool CanShift { get; set; } = true;
        public bool CanReports { get; set; } = true;
    }

    public class PriceChange
    {
        public int ProductId { get; set; }
        public string Name { get; set; } = "";
        public double Old { get; set; }
        public double New { get; set; }
        public DateTime At { get; set; }
        public string Cashier { get; set; } = "";
        public string Reason { get; set; } = "";
    }

    /// <summary>
    /// Multi-word properties carry explicit snake_case JSON names, while Id and Status rely on
    /// default name matching; ExpiresAt stays a raw string.
    /// </summary>
    public class Approval
    {
        public long Id { get; set; }

        [JsonPropertyName("client_request_id")]
        public string? ClientRequestId { get; set; }

        [JsonPropertyName("operation_type")]
        public string? OperationType { get; set; }

        public string? Status { get; set; }

        [JsonPropertyName("decided_by_name")]
        public string? DecidedByName { get; set; }

        [JsonPropertyName("decided_via")]
        public string? DecidedVia { get; set; }

        [JsonPropertyName("decided_reason")]
        public string? DecidedReason { get; set; }

        [JsonPropertyName("expires_at")]
        public string? ExpiresAt { get; set; }
    }

    public class Warehouse
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// Quantity of one product in one warehouse, keyed by the WhId and ProductId pair.
    /// </summary>
    public class StockRecord
    {
        public int WhId { get; set; }
        public int ProductId { get; set; }
        public double Qty { get; set; }
    }

    public class StockDocLine
    {
        public int ProductId { get; set; }
        public string Name { get; set; } = "";
        public double Qty { get; set; }
        public double Price { get; set; }
        public double Old { get; set; }
    }

    public class StockDoc
    {
        /// <summary>
        /// Defaults to the first eight hex digits of a new GUID, uppercased, giving each new
        /// document a short random code.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
        public string? IdemKey { get; set; }
        /// <summary>
        /// Type defaults to "in"; WhFrom and WhTo are plain ints, left at 0 when unset.
        /// </summary>
        public string Type { get; set; } = "in";
        public DateTime At { get; set; }
        public int WhFrom { get; set; }
        public int WhTo { get; set; }
        public string Note { get; set; } = "";
        public string Cashier { get; set; } = "";
        public List<StockDocLine> Lines { get; set; } = new List<StockDocLine>();
    }

    public class CustomerInfo
    {
        public double? Bonus { get; set; }
        public string? Name { get; set; }
        public bool Found { get; set; }
        public string? ClientCode { get; set; }
        public string? Phone { get; set; }
    }
}
