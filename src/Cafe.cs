using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace PelmeVio;

/// <summary>версия кассы с сервера — можно ли обновляться</summary>
public class PosVersion
{
    public string? Version { get; set; }
    public string? Url { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// When true, the version is meant to be installed instead of offered as optional.
    /// </summary>
    public bool Mandatory { get; set; }
}

/// <summary>подарочный сертификат (карта с ID_LT, CD_BC «SR*»)</summary>
public class GiftCardInfo
{
    public string? Code { get; set; }
    public double Balance { get; set; }
    public string? Status { get; set; }
}
public class GiftCardIssue
{
    public string? Code { get; set; }
    public double Balance { get; set; }
}
public class GiftCardRedeem
{
    public double Balance { get; set; }
    public double Charged { get; set; }
    /// <summary>
    /// Same meaning as GiftCardRefund.Repeat: the server already handled this operation, so the
    /// charge must not be applied again locally.
    /// </summary>
    public bool Repeat { get; set; }
}
public class GiftCardRefund
{
    public double Balance { get; set; }
    public double Refunded { get; set; }
    public bool Repeat { get; set; }   // сервер уже вернул эту операцию (ошибка связи с первым разом) — НЕ дублировать
}

/// <summary>бронь стола</summary>
public class Reservation
{
    public long Id { get; set; }
    public string? TableLabel { get; set; }
    public string? GuestName { get; set; }
    public string? GuestPhone { get; set; }
    public int GuestsCount { get; set; }
    public string? ReservedAt { get; set; }   // МСК, 'yyyy-MM-dd HH:mm:ss'
    public int DurationMin { get; set; }
    public string? Status { get; set; }       // booked | seated | cancelled | no_show
    public string? Comment { get; set; }
}

/// <summary>реплика PR-чата заявки</summary>
public class OrderChatMsg
{
    public long Id { get; set; }
    public bool Mine { get; set; }
    public string? Message { get; set; }
    public string? SenderName { get; set; }
    public string? CreatedAt { get; set; }
}

/// <summary>сдача курьера кассиру</summary>
public class CourierHandover
{
    public long Id { get; set; }
    public long CourierId { get; set; }
    public string? Courier { get; set; }
    public string? Phone { get; set; }
    public double AmountDeclared { get; set; }
    public string? CreatedAt { get; set; }
    /// <summary>
    /// Ids of the orders this handover covers; starts empty when none are sent.
    /// </summary>
    public List<long> Orders { get; set; } = new();
}

public class CourierHandoverResult
{
    public bool Confirmed { get; set; }
    public double Taken { get; set; }
    public int OrdersSettled { get; set; }
    /// <summary>
    /// Part of the taken amount that was not matched to any of the listed orders.
    /// </summary>
    public double LeftUnallocated { get; set; }
}

/// <summary>касса сдала весь кэш курьера в конце смены (#1463): GPaid=1 по каждому — pending-оплата погашена</summary>
public class CourierCashResult
{
    public bool Settled { get; set; }
    public double Expected { get; set; }
    public double Taken { get; set; }
    public double Diff { get; set; }
}

public class IncomingItem
{
    /// <summary>id строки заявки (для правки состава в кафе; null у заказов без class=1)</summary>
    public long? Id { get; set; }
    public int ProductId { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// With System.Text.Json a missing qty keeps this initializer, so an item without a quantity
    /// reads as 1, not 0.
    /// </summary>
    public double Qty { get; set; } = 1;
    public string? Unit { get; set; }
    public double Price { get; set; }
    public string? Modifiers { get; set; }
    /// <summary>заказано по заявке (для QTY-маркера «N из M»; 0 — старый заказ/позиция без плана)</summary>
    public double QtyOrdered { get; set; }
}

public class OrderItemReq
{
    public int Id { get; set; }
    /// <summary>
    /// Same default: a request line without a quantity means one unit.
    /// </summary>
    public double Qty { get; set; } = 1;
    /// <summary>
    /// Null and an empty list both send no modifiers, but they serialise differently (null vs []).
    /// </summary>
    public List<int>? Modifiers { get; set; }
    /// <summary>только для позиций-товаров (Kind=product): переопределение цены с сервера; в формате как в поле CN2 ("560,0/ 11,2%")</summary>
    public string? Price { get; set; }
    /// <summary>product | service — null/не указано = product (как раньше). service — только услуги (тариф, «без комиссии» у кафе): товаров касса не ищет, остаток не трогает</summary>
    public string? Kind { get; set; }
}

/// <summary>
/// Cart row bound to the UI. Only Qty raises change notifications, so editing other properties
/// after binding does not refresh the view.
/// </summary>
public class CartLine : INotifyPropertyChanged
{
    /// <summary>
    /// Lines with the same Key are merged into one; an empty Key means the line has not been keyed
    /// yet.
    /// </summary>
    public string Key { get; set; } = "";           // ProductId|mods — склеивание дублей
    public int ProductId { get; set; }
    public string Name { get; set; } = "";
    public bool IsService { get; set; }             // услуга (ПР*): нет документов/оплаты/остатков
    /// <summary>
    /// LineSum is built from UnitPrice, not BasePrice, so modifier surcharges must already be
    /// included here.
    /// </summary>
    public double UnitPrice { get; set; }           // цена за единицу С учётом модификаторов
    public double BasePrice { get; set; }           // новая базовая цена (без модификаторов)
    public List<int> ModifierIds { get; set; } = new();
    public string ModsLabel { get; set; } = "";     // "со сгущёнкой · +бекон"
    public string? MarkingCode { get; set; }        // код маркировки (DataMatrix) — для маркированной продукции
    public string? GiftCardCode { get; set; }       // сертификат: дробный disp_st оставляем из-за округления → остаток от оплаты карточкой в КАССУ (после продажи списываем остаток обычным чеком)
    public string? Unit { get; set; }               // единица (кг/упак/шт) — для товаров, проданных не поштучно

    /// <summary>целый товар: false — стандартный степпер ±1 без регулировки камерой; шт. свежей курицы — true</summary>
    public bool QtyFractional { get; set; }
    /// <summary>шаг регулировки для QtyFractional (мяч, например 0.25)</summary>
    public double QtyStep { get; set; }
    /// <summary>кнопки сразу: "2,3" (каждая — новое количество в документах, «кнопку можно прицелить известное 11-кг ведро»), "0.200,0.500,1"; 0 — пропускает слот</summary>
    public string? QtyPresets { get; set; }

    /// <summary>
    /// A new line starts at one unit.
    /// </summary>
    double _qty = 1;
    public double Qty
    {
        get => _qty;
        // QtyText and LineSumText are derived from _qty, so they are raised here too, or their
        // bindings would show stale values. There is no equality check, so assigning the same
        // value still notifies. LineSum itself is not raised.
        set { _qty = value; OnChanged(nameof(Qty)); OnChanged(nameof(QtyText)); OnChanged(nameof(LineSumText)); }
    }

    /// <summary>количество как в формате "0,200" — чтобы суммарки ведра были видны сразу</summary>
    public string QtyText => _qty == Math.Truncate(_qty)
        ? ((long)_qty).ToString(Fmt.Ru)
        : _qty.ToString("0.###", Fmt.Ru);

    /// <summary>
    /// Not rounded here, e.g. 3 × 150.5 = 451.5, and 0.2 × 999 gives a raw double. Rounding is left
    /// to Fmt.Money for display.
    /// </summary>
    public double LineSum => UnitPrice * _qty;
    public string LineSumText => Fmt.Money(LineSum);
    public string UnitText => Fmt.Money(UnitPrice);
    public bool HasMods => !string.IsNullOrEmpty(ModsLabel);

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// new(n) builds PropertyChangedEventArgs; the null-conditional skips the call when nothing is
    /// subscribed.
    /// </summary>
    void OnChanged(string n) => PropertyChanged?.Invoke(this, new(n));
}

/// <summary>Смена кассира и состояние кассы, синхронят все устройства на кассе (кассир-ДОМА, #261)</summary>
public class Shift
{
    public bool Open { get; set; }
    public DateTime OpenedAt { get; set; }
    public double RefundCashOther { get; set; }  // возвраты ЧУЖИХ чеков, сделанные на этой кассе (не в ShiftOrders — но не должны теряться)
    public double RefundCardOther { get; set; }
    public double RefundGiftOther { get; set; }
    public DateTime ClosedAt { get; set; }
    public double OpeningCash { get; set; }
    public double CashInTotal { get; set; }
    public double CashRoundingDiff { get; set; }
    public double CashOutTotal { get; set; }
    public double CourierHandoverTotal { get; set; }
    public double CountedCash { get; set; }
    public bool CashCounted { get; set; }
    public int CancelCount { get; set; }
    public int LocalCounter { get; set; }
    /// <summary>
    /// Receipts of this shift; starts empty for a new shift.
    /// </summary>
    public List<ShiftOrder> Orders { get; set; } = new();
}

public class ShiftOrder
{
    public int Number { get; set; }                       // локальный номер чека на этой кассе за смену (Z-отчёт; обнуляется при закрытии смены)
    public double Total { get; set; }
    public double CashPart { get; set; }
    public double CardPart { get; set; }
    public double CourierCash { get; set; }   // этой заявки (#256)
    public DateTime At { get; set; }
    public string? CardRrn { get; set; }      // RRN = RecordName из документа
    public string? PaidGiftCode { get; set; } // код сертификата, которым оплачен чек
    public double GiftPart { get; set; }      // сумма подарочным сертификатом
    public bool Returned { get; set; }
    public double ReturnedAmount { get; set; }
    public double RefundCash { get; set; }    // возвращено наличными по ЭТОМУ чеку
    public double RefundCard { get; set; }
    public double RefundGift { get; set; }
    public long? ServerOrderId { get; set; }  // заявка в /api/pos (возврат/выдача → PATCH #261/#1462)
    // ключ, ПО КОТОРОМУ сервер свяжет заявку с этим же чеком (KeyValue #3486)
    public string? ServerOrderKey { get; set; }
    /// <summary>
    /// Defaults to "cash" when the value is not set or not present in stored data.
    /// </summary>
    public string Payment { get; set; } = "cash";         // cash | card
    public string CashierName { get; set; } = "";          // на каком аккаунте пробит — чтобы возврат/инкассация/отчёт по кассиру складывались обратно в его кассу, а не в кассу владельца аккаунта (#256)
    public string Type { get; set; } = "dine_in";
    public List<ShiftLine> Lines { get; set; } = new();     // полная позиция: неизвестная товару же и печатать — не хватает на возврат после перезапуска кассы (#224/#261)
}

public class HeldCheck
{
    public string Label { get; set; } = "";
    public DateTime At { get; set; }
    public string OrderType { get; set; } = "dine_in";   // средний чек / доставка переживают перезапуск
    public List<CartLine> Lines { get; set; } = new();
    /// <summary>
    /// Null for a check not started from an incoming order.
    /// </summary>
    public long? IncomingId { get; set; }   // заявка с витрины — не назад в «свежие», а на её место
}

public class TableDef
{
    public string Name { get; set; } = "";
}
public class Hall
{
    public string Name { get; set; } = "Зал";
    public List<TableDef> Tables { get; set; } = new();
}

public class ShiftLine
{
    public int ProductId { get; set; }
    public string Name { get; set; } = "";
    public double Qty { get; set; }
    public double Price { get; set; }
    public string? Mods { get; set; }
    public string? Category { get; set; }
    public string? MarkingCode { get; set; }   // код маркировки (DataMatrix) — как в CartLine
    public bool IsService { get; set; }        // услуга (ПР*) — на возврат: не товар
    public double ReturnedQty { get; set; }    // сколько уже возвращено по этой позиции — нельзя вернуть больше, чем продано
    public string? Unit { get; set; }          // единица позиции (из каталога) — чтобы КАССИР не потерял «кг» при ручном повторении
}

/// <summary>бескарточная очередь: заявка уже создана НА СЕРВЕРЕ и ждёт оплаты
/// (НЕ путать с PendingOps — те про УЖЕ оплаченный чек: документы/списание).
/// Тап «Кесу» → createIncomingWebOrder (номер, любой инет через переключатели
/// окружения, пуш кафе); cash — подтверждается сразу, card — под терминал →
/// confirm после одобрения; обрыв — переживает перезапуск.</summary>
public class PendingCafeOrder
{
    /// <summary>
    /// Starts as an empty request so a stored entry without a payload does not deserialise to null.
    /// </summary>
    public CafeOrderReq Payload { get; set; } = new();
    public int LocalNumber { get; set; }
    /// <summary>
    /// Number of send attempts so far; a new entry starts at 0.
    /// </summary>
    public int Tries { get; set; }
    public DateTime At { get; set; }
}

/// <summary>оплата, которую упустили (закрыл лоток до одобрения) — бьётся до исхода,
/// никогда не сдавать как просрочку (правило №1310): клиент мог уже провести</summary>
public class PendingCafePay
{
    public long OrderId { get; set; }
    public string Method { get; set; } = "cash";
    public double PaidCash { get; set; }
    public double PaidCard { get; set; }
    /// <summary>
    /// Attempt counter. Going by the type comment, retries continue until there is an outcome, not
    /// until a limit is reached.
    /// </summary>
    public int Tries { get; set; }
    public DateTime At { get; set; }
}

public class PendingOrder
{
    public OrderReq Payload { get; set; } = new();
    /// <summary>
    /// Local receipt number, kept so a queued order can be matched to its ShiftOrder.Number.
    /// </summary>
    public int LocalNumber { get; set; }       // номер чека этого кассового устройства за смену
    public int Tries { get; set; }
    public DateTime At { get; set; }
}

public class DeferredLine
{
    public string Name { get; set; } = "";
    public double Price { get; set; }          // ФИНАЛЬНАЯ цена вместе с модификаторами (#262)
    public double Qty { get; set; }
    public string? Mark { get; set; }
    public bool IsService { get; set; }        // услуга: провожается без производства, без списания остатка
    public string? Unit { get; set; }          // единица, с которой продавали (кг/упак/шт): иначе дробный чек и документ расходятся (#224)
}

/// <summary>выдача печати/сертификата без сети: кассир возвращает фиск в полиции и
/// принимает сертификат без подписи суда; как только фискальщик живёт, обработчик добивает
/// офлайн-дыры (отмена на подтверждение, возврат, заявка или журнал — пока пусто)</summary>
public class PendingAudit
{
    /// <summary>
    /// Set at creation from local time (DateTime.Now); when deserialising, a stored value replaces
    /// it.
    /// </summary>
    public DateTime At { get; set; } = DateTime.Now;
    /// <summary>refund (возврат по чеку, нужен ключ/номер/RRN) | cert (предъявлен сертификат, Amount)</summary>
    public string Action { get; set; } = "";         // refund | cert
    /// <summary>
    /// Null for refund entries.
    /// </summary>
    public double? Amount { get; set; }              // для cert: сумма сертификата
    public long? OrderId { get; set; }
    public string? Note { get; set; }
}

/// <summary>отложенный «домашний» чек: без Стоки-онлайн. Провайд эмуляции сам бьёт деньги —
/// док 1050, оплата, фз-чек. Остаток (кэш/эквайринг) не двигался — без него вечный долг (#227/#221).</summary>
public class DeferredReceipt
{
    public string Cashier { get; set; } = "";
    public string? IdemToken { get; set; }
    /// <summary>
    /// Starts empty. Each line carries its own final Price and Unit, so the receipt can be issued
    /// without looking up the catalogue.
    /// </summary>
    public List<DeferredLine> Lines { get; set; } = new();
    public double CashPart { get; set; }
    public double CardPart { get; set; }
    public string? Contact { get; set; }
    public DateTime At { get; set; }
}
