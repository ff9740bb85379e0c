// Seed and state types of the stand-in server (see Program.cs). JSON is snake_case like the real API.
using System.Text.Json.Serialization;

namespace MimetoServer;

public class Seed
{
    public Account Account { get; set; } = new();
    public List<Shop> Shops { get; set; } = new();
    public List<Staff> Staff { get; set; } = new();
    public List<Cat> Categories { get; set; } = new();
    public List<Good> Products { get; set; } = new();
    public List<Svc> Services { get; set; } = new();
    public List<ModGroup> ModifierGroups { get; set; } = new();
    public List<Customer> Customers { get; set; } = new();
    public List<Promo> Promos { get; set; } = new();
    public double PointsPercent { get; set; }
    public List<GiftCard> GiftCards { get; set; } = new();
    public List<Reservation> Reservations { get; set; } = new();
    public List<Order> IncomingOrders { get; set; } = new();
    public List<Handover> CourierHandovers { get; set; } = new();
    public List<Zone> DeliveryZones { get; set; } = new();
    public List<Address> Addresses { get; set; } = new();
    public object? PosVersion { get; set; }
    public int ApprovalTtlSeconds { get; set; } = 300;
    public Marking Marking { get; set; } = new();
}

public class Account { public string Login { get; set; } = ""; public string Password { get; set; } = ""; }

public class Shop
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? City { get; set; }
    public string ShopType { get; set; } = "cafe";
    public string? StationName { get; set; }
    public object? Requisites { get; set; }
}

public class Staff
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Pin { get; set; } = "";
    public string Role { get; set; } = "cashier";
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

public class Cat { public int Id { get; set; } public string Name { get; set; } = ""; }

public class Good
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public double Price { get; set; }
    public int? CategoryId { get; set; }
    public string? Photo { get; set; }
    public bool HasMods { get; set; }
    public bool Marked { get; set; }
    public string? Article { get; set; }
    public string? Barcode { get; set; }
    public string? Unit { get; set; }
    public bool? QtyFractional { get; set; }
    public double? QtyStep { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public double Stock { get; set; }
}

public class Svc
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public double Price { get; set; }
    public string? Unit { get; set; }
}

public class ModGroup
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool Required { get; set; }
    public List<int> ProductIds { get; set; } = new();
    public List<ModOption> Options { get; set; } = new();
}

public class ModOption { public int Id { get; set; } public string Name { get; set; } = ""; public double Price { get; set; } }

public class Customer
{
    public string Phone { get; set; } = "";
    public string? Name { get; set; }
    public string? ClientCode { get; set; }
    public string? CardCode { get; set; }
    public double Bonus { get; set; }
}

public class Promo
{
    public int Id { get; set; }
    public string? Code { get; set; }
    public string Name { get; set; } = "";
    public double Percent { get; set; }
    public double MinSubtotal { get; set; }
    public bool FreeDelivery { get; set; }
}

public class GiftCard
{
    public string Code { get; set; } = "";
    public double Balance { get; set; }
    public string Status { get; set; } = "active";
}

public class Reservation
{
    public long Id { get; set; }
    public string? TableLabel { get; set; }
    public string? GuestName { get; set; }
    public string? GuestPhone { get; set; }
    public int GuestsCount { get; set; }
    public string? ReservedAt { get; set; }
    public int DurationMin { get; set; }
    public string Status { get; set; } = "booked";
    public string? Comment { get; set; }
}

public class OrderLine
{
    public long Id { get; set; }
    public int ProductId { get; set; }
    public string Name { get; set; } = "";
    public double Qty { get; set; }
    public double QtyOrdered { get; set; }
    public string? Unit { get; set; }
    public double Price { get; set; }
    public string? Modifiers { get; set; }
    [JsonIgnore] public double Returned { get; set; }
    [JsonIgnore] public bool Service { get; set; }
}

public class ChatMsg
{
    public long Id { get; set; }
    public bool Mine { get; set; }
    public string? Message { get; set; }
    public string? SenderName { get; set; }
    public string? CreatedAt { get; set; }
    [JsonIgnore] public bool Read { get; set; }
}

/// <summary>An order of any origin: the desk's sales (source pos) and the online orders it receives.</summary>
public class Order
{
    public long Id { get; set; }
    public int? Number { get; set; }
    public string Source { get; set; } = "pos";
    public string Type { get; set; } = "dine_in";
    public string Status { get; set; } = "new";
    public string PaymentStatus { get; set; } = "pending";
    public string? PaymentType { get; set; }
    public string? Phone { get; set; }
    public string? Comment { get; set; }
    public string? PromoCode { get; set; }
    public double Subtotal { get; set; }
    public double Discount { get; set; }
    public double DeliveryPrice { get; set; }
    public double ServiceFee { get; set; }
    public double Total { get; set; }
    public string? CreatedAt { get; set; }
    public bool CanEdit { get; set; }
    public int Rev { get; set; }
    public string? CourierCashStatus { get; set; }
    [JsonIgnore] public double CourierCashTaken { get; set; }
    public bool Issued => Status == "issued";
    public bool Assembled => Status is "cooking" or "issued";
    public int ChatUnread => Chat.Count(m => !m.Mine && !m.Read);
    public string? ChatLast => Chat.LastOrDefault(m => !m.Mine)?.Message;
    public List<OrderLine> Items { get; set; } = new();
    public List<ChatMsg> Chat { get; set; } = new();
    [JsonIgnore] public string? IdempotencyKey { get; set; }
    [JsonIgnore] public object? Result { get; set; }
}

public class Handover
{
    public long Id { get; set; }
    public long CourierId { get; set; }
    public string? Courier { get; set; }
    public string? Phone { get; set; }
    public double AmountDeclared { get; set; }
    public string? CreatedAt { get; set; }
    public List<long> Orders { get; set; } = new();
    [JsonIgnore] public bool Confirmed { get; set; }
}

public class Zone
{
    public string Name { get; set; } = "";
    public double Lat { get; set; }
    public double Lng { get; set; }
    public double RadiusKm { get; set; }
    public double Price { get; set; }
    public double MinOrder { get; set; }
    public double FreeFrom { get; set; }
    public int? TimeMin { get; set; }
    public int? TimeMax { get; set; }
}

public class Address { public string Value { get; set; } = ""; public double Lat { get; set; } public double Lng { get; set; } }

public class Marking
{
    public string ApiKey { get; set; } = "";
    public string LocalLogin { get; set; } = "";
    public string LocalPassword { get; set; } = "";
    public List<MarkCode> Codes { get; set; } = new();
}

public class MarkCode { public string Cis { get; set; } = ""; public string Status { get; set; } = "ok"; }

public class Approval
{
    public long Id { get; set; }
    public string? ClientRequestId { get; set; }
    public string? OperationType { get; set; }
    public string Status { get; set; } = "pending";
    public string? Reason { get; set; }
    public string? Cashier { get; set; }
    public string? DecidedByName { get; set; }
    public string? DecidedVia { get; set; }
    public string? DecidedReason { get; set; }
    public string? ExpiresAt { get; set; }
    [JsonIgnore] public DateTime Expires { get; set; }
}

public record Entry(string Kind, int ShopId, string Json, DateTime At);

// ── request bodies ──
public class LoginBody { public string? Login { get; set; } public string? Password { get; set; } public int? ShopId { get; set; } }
public class ItemBody { public int Id { get; set; } public double Qty { get; set; } = 1; public List<int>? Modifiers { get; set; } public string? Price { get; set; } public string? Kind { get; set; } }
public class KioskOrderBody
{
    public List<ItemBody> Items { get; set; } = new();
    public string DeliveryType { get; set; } = "dine_in";
    public string PaymentType { get; set; } = "cash";
    public double PaidCash { get; set; }
    public double PaidCard { get; set; }
    public string? Phone { get; set; }
    public string? ClientCode { get; set; }
    public string? IdempotencyKey { get; set; }
    public string? Source { get; set; }
    public string? DeliveryPrice { get; set; }
    public string? PromoCode { get; set; }
}
public class CafeItemBody { public int? ProductId { get; set; } public string Name { get; set; } = ""; public double Qty { get; set; } = 1; public double Price { get; set; } public string? Modifiers { get; set; } public List<int>? ModifierIds { get; set; } }
public class CafeOrderBody
{
    public List<CafeItemBody> Items { get; set; } = new();
    public string? Phone { get; set; }
    public string? ClientCode { get; set; }
    public string DeliveryType { get; set; } = "dine_in";
    public string? Comment { get; set; }
    public string Source { get; set; } = "pos";
    public string? IdempotencyKey { get; set; }
    public string? PaidMethod { get; set; }
    public double PaidCash { get; set; }
    public double PaidCard { get; set; }
    public string? PromoCode { get; set; }
    public double SpendPoints { get; set; }
    public double DeliveryPrice { get; set; }
    public string? Address { get; set; }
    public double? Lat { get; set; }
    public double? Lng { get; set; }
}
public class PreviewItem { public int ProductId { get; set; } public double Qty { get; set; } = 1; public double? Price { get; set; } }
public class PreviewBody
{
    public string? PromoCode { get; set; }
    public string? Phone { get; set; }
    public double SpendPoints { get; set; }
    public string DeliveryType { get; set; } = "dine_in";
    public double DeliveryPrice { get; set; }
    public List<PreviewItem> Items { get; set; } = new();
}
public class ReturnItemBody { public int ProductId { get; set; } public string? Name { get; set; } public double Qty { get; set; } }
public class ReturnBody
{
    public string? IdempotencyKey { get; set; }
    public long? OrderId { get; set; }
    public string? OrderIdempotencyKey { get; set; }
    public bool Full { get; set; }
    public string? Amount { get; set; }
    public List<ReturnItemBody> Items { get; set; } = new();
}
public class DocLineBody { public int ProductId { get; set; } public double Qty { get; set; } public double? Price { get; set; } }
public class DocBody
{
    public string Type { get; set; } = "in";
    public string? IdempotencyKey { get; set; }
    public int? WarehouseId { get; set; }
    public int? WarehouseToId { get; set; }
    public string? Comment { get; set; }
    public List<DocLineBody> Lines { get; set; } = new();
}
public class EditLineBody { public long Id { get; set; } public double Qty { get; set; } }
public class EditBody { public int? Rev { get; set; } public string? Reason { get; set; } public List<EditLineBody> Items { get; set; } = new(); }
public class PayBody { public string? PaymentMethod { get; set; } public double PaidCash { get; set; } public double PaidCard { get; set; } }
public class GiftBody { public double Amount { get; set; } public bool Pending { get; set; } public long? OrderId { get; set; } public string? IdempotencyKey { get; set; } public string? Reason { get; set; } }
public class ApprovalBody { public string? Crid { get; set; } public string? OperationType { get; set; } public string? Reason { get; set; } public string? Cashier { get; set; } }
public class DecideBody { public string? Decision { get; set; } public string? By { get; set; } public string? Reason { get; set; } public string? ManagerPin { get; set; } }
public class QuoteBody { public int ShopId { get; set; } public double Lat { get; set; } public double Lng { get; set; } public double Subtotal { get; set; } }
public class CodesBody { public List<string> Codes { get; set; } = new(); }
