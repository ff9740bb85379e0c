using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace PelmeVio;

/// <summary>
/// create-in-one от Строки: строка формата «G8312\t1\tШт\t6\t0» (код склад тип кол цена).
/// Склад берём из позиции (Строки 1.6 понимают код_склада); если вдруг пусто — warehouse_code.
/// </summary>
public class StationDocLine
{
    public int ProductId { get; set; }
    public double Qty { get; set; }
    /// <summary>null — не задяем цену (сохранится так, как есть в Строках); иначе кладётся как есть (0 — бесплатно, сознательно)</summary>
    public double? Price { get; set; }
    /// <summary>план для кнопки PLAN в строке комплекта; у приходного НЕ ЗАДЯЕМ (иначе все метят «не собрано»)</summary>
    public double? QtyPlan { get; set; }
}

public class StationDocReq
{
    /// <summary>in | out | transfer | revision — Строки создают документ под токеном; иначе «документ не создан»</summary>
    public string Type { get; set; } = "in";   // приходный ⇒ D_<id>; без токена Строки таблицу вообще не видят
    /// <summary>
    /// Optional; null sends no key with the request.
    /// </summary>
    public string? IdempotencyKey { get; set; }
    /// <summary>ln_id склада; нужен для сальдо под новый приход (без него Строки всё равно проводят документ)</summary>
    public int? WarehouseId { get; set; }
    public int? WarehouseToId { get; set; }   // для перемещения — склад назначения
    public string? Comment { get; set; }
    /// <summary>
    /// Starts as an empty list so callers can add lines without a null check, and a request with no
    /// lines serialises with an empty array, not null.
    /// </summary>
    public List<StationDocLine> Lines { get; set; } = new();
}

/// <summary>
/// Result of creating a document. Id is the server record, and Number may be null if the server
/// returns no number.
/// </summary>
public class StationDocResult
{
    public int Id { get; set; }
    /// <summary>номер документа «ПС-0000NNN» — тот же, что Строки 1.6 присваивают у себя при двойном выборе строки</summary>
    public string? Number { get; set; }
}

/// <summary>заявка от клиента (сервер пишет всю цепочку summ→oper = sm→sl, как Строки-комплект)</summary>
public class IncomingOrder
{
    /// <summary>запись yrt_incoming_orders (дубль заявки; дальше источники: visit, kiosk, market…)</summary>
    public long Id { get; set; }
    /// <summary>
    /// Nullable because the server may send an order without a number; display code has to handle
    /// null.
    /// </summary>
    public int? Number { get; set; }
    public string? Source { get; set; }
    public string? Type { get; set; }
    /// <summary>
    /// Total is taken as sent. Nothing in this class recomputes it from Subtotal, Discount,
    /// DeliveryPrice and ServiceFee, so those fields explain the total rather than define it.
    /// </summary>
    public double Total { get; set; }
    /// <summary>стоимость товаров до скидки/промокода/доставки (для «вы сэкономили …»; 0 — от старого сервера)</summary>
    public double Subtotal { get; set; }
    public double Discount { get; set; }
    public double DeliveryPrice { get; set; }
    public double ServiceFee { get; set; }
    public string? PromoCode { get; set; }
    public string? CreatedAt { get; set; }
    public string? Phone { get; set; }
    public string? Status { get; set; }
    public string? Comment { get; set; }
    /// <summary>pending | paid | refunded</summary>
    public string? PaymentStatus { get; set; }
    /// <summary>способ предоплаты визита: kaspi | card | cash | «» (n/a)</summary>
    public string? PaymentType { get; set; }
    /// <summary>курьерский заказ: pending | confirmed | handed (+ yrt_deliveries.courier_status/_amount)</summary>
    public string? CourierCashStatus { get; set; }
    /// <summary>сервер: переменная сборки есть (line_status в СМ=2|3, строки or, послано)</summary>
    public bool Assembled { get; set; }
    /// <summary>сервер: ТТН/накладная уже создана (нет двойной отправки)</summary>
    public bool Issued { get; set; }
    /// <summary>PR-чат заявки: непрочитанных от гостя, последняя реплика гостя</summary>
    public int ChatUnread { get; set; }
    public string? ChatLast { get; set; }
    /// <summary>0 — новая НАТИВНАЯ заявка (клиентский flow: pending до подтверждения) и не кассовый визит
    /// (срочные=ждёт кассу, остальное=будущее). Старый счёт (web/Telegram уже разобран/POS резерв) = 1.</summary>
    public bool CanEdit { get; set; }
    /// <summary>версия состава заявки (правки ресторана)</summary>
    public int Rev { get; set; }
    /// <summary>
    /// Starts empty, so an order whose JSON has no items still gives a usable list.
    /// </summary>
    public List<IncomingItem> Items { get; set; } = new();
}

/// <summary>правка состава новой заявки в кафе: строка заменяется ВСЕГДА (устойчиво к дубль-отправкам и сбоям связи); Qty=0 — убрать, Qty&gt;0 — задать новое количество</summary>
public class OrderEditLine
{
    /// <summary>
    /// Id of the order line being replaced, the same id carried by IncomingItem.Id.
    /// </summary>
    public long Id { get; set; }
    public double Qty { get; set; }
}

/// <summary>
/// Items lists only the lines being changed, and each one's Qty replaces the current quantity as
/// described on OrderEditLine.
/// </summary>
public class OrderEditReq
{
    /// <summary>ревизия, которую кафе правило — устаревшие отбиваются ошибкой (два кассира не топчутся)</summary>
    public int? Rev { get; set; }
    public string? Reason { get; set; }
    /// <summary>
    /// Starts empty; sending it empty changes no lines.
    /// </summary>
    public List<OrderEditLine> Items { get; set; } = new();
}

public class OrderEditItem
{
    public long Id { get; set; }
    public int ProductId { get; set; }
    public string? Name { get; set; }
    public string? Unit { get; set; }
    public double Price { get; set; }
    public double Qty { get; set; }
    /// <summary>
    /// Qty is the current amount and QtyOrdered the amount first ordered, so the two can differ
    /// after edits.
    /// </summary>
    public double QtyOrdered { get; set; }
    public double Sum { get; set; }
}

public class OrderEditChangeLine
{
    /// <summary>add | edit | remove</summary>
    public string? Op { get; set; }
    /// <summary>
    /// Id of the affected order line, matching OrderEditItem.Id and OrderEditLine.Id.
    /// </summary>
    public long ItemId { get; set; }
    public string? Name { get; set; }
    public string? Unit { get; set; }
    public double QtyBefore { get; set; }
    public double QtyAfter { get; set; }
    public double Price { get; set; }
    public double SumBefore { get; set; }
    public double SumAfter { get; set; }
}

/// <summary>история правок состава (чат/витрина: «вы изменили …», «потрошка убрана»)</summary>
public class OrderEditChange
{
    /// <summary>
    /// Revision this change produced; it pairs with the Rev sent in OrderEditReq.
    /// </summary>
    public int Rev { get; set; }
    public string? At { get; set; }
    /// <summary>staff | guest | system</summary>
    public string? ActorType { get; set; }
    public string? Actor { get; set; }
    public string? Reason { get; set; }
    public double TotalBefore { get; set; }
    public double TotalAfter { get; set; }
    /// <summary>готовая строка для лога чата</summary>
    public string? Text { get; set; }
    public List<OrderEditChangeLine> Lines { get; set; } = new();
}

/// <summary>
/// Returns the recalculated totals and the full item list after the edit, so the caller can replace
/// its local copy of the order rather than patch it.
/// </summary>
public class OrderEditResult
{
    public long Id { get; set; }
    public int Rev { get; set; }
    public string? Status { get; set; }
    public string? PaymentStatus { get; set; }
    public double Subtotal { get; set; }
    public double Discount { get; set; }
    public double DeliveryPrice { get; set; }
    public double ServiceFee { get; set; }
    public double Total { get; set; }
    /// <summary>
    /// Nullable: a result can arrive without a change record.
    /// </summary>
    public OrderEditChange? Change { get; set; }
    /// <summary>true — предоплата уже прошла, касса видит старую сумму: связка «Вернуть / Дополнить».</summary>
    public bool PaidWarning { get; set; }
    public List<OrderEditItem> Items { get; set; } = new();
}
