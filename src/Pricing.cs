using System;
using System.Collections.Generic;

namespace PelmeVio
{
    /// <summary>
    /// Цены кассы. В режиме кафе — цена из каталога, наценка НЕ применяется.
    ///
    /// В режиме shop: ручной override → для услуги базовая цена → иначе
    /// базовая цена + наценка категории.
    /// </summary>
    public static class Pricing
    {
        /// <summary>
        /// With no data loaded, or no mode set, the mode is treated as cafe, so no markup is
        /// applied.
        /// </summary>
        public static bool ShopMode => (App.Data?.PosMode ?? "cafe") == "shop";

        /// <summary>
        /// A missing price counts as 0.
        /// </summary>
        public static double Base(Product p) => p.Price ?? 0;
        /// <summary>
        /// Действующая цена товара с учётом режима, override и наценки категории.
        /// </summary>
        public static double Eff(Product p)
        {
            double b = Base(p);
            if (!ShopMode) return b;
            // A positive override wins over everything, even for services; a zero or negative
            // override is ignored.
            if (App.Data.PriceOverride != null && App.Data.PriceOverride.TryGetValue(p.Id, out var ov) && ov > 0)
                return Math.Round(ov, 2);
            if (p.IsService) return b;
            double mk = 0;
            if (p.CategoryId != null && App.Data.CategoryMarkup != null &&
                App.Data.CategoryMarkup.TryGetValue(p.CategoryId.Value, out var m)) mk = m;
            // Markup is in percent, for example base 200 with markup 15 gives 200 × 1.15 = 230.00;
            // missing category or markup leaves the base price.
            return Math.Round(b * (1 + mk / 100.0), 2);
        }
        /// <summary>Наценка самовывоза или доставки на товары, в процентах (0 — в зале).</summary>
        public static double OrderTypeMarkupPct(string? orderType) => orderType switch
        {
            "takeaway" => App.Data.PricePickupPct,
            "delivery" => App.Data.PriceDeliveryPct,
            _ => 0,
        };

        /// <summary>Цена товара в чеке при смене типа заказа: с наценки fromType на наценку toType.</summary>
        public static double ForOrderType(double price, string? fromType, string? toType) =>
            Math.Round(Math.Round(price / (1 + OrderTypeMarkupPct(fromType) / 100), 2) * (1 + OrderTypeMarkupPct(toType) / 100), 2);

        /// <summary>Наличные к оплате: с «Округлять наличные» — до целого рубля вниз, в пользу покупателя.</summary>
        public static double CashDue(double total) => App.Data.CashRounding ? Math.Floor(total + 0.005) : total;

        /// <summary>Наценка категории в процентах (0, когда нет).</summary>
        public static double MarkupOf(int categoryId) =>
            App.Data.CategoryMarkup != null && App.Data.CategoryMarkup.TryGetValue(categoryId, out var m) ? m : 0;

        // ─────────────── закупочная цена и прибыль ──────────
        public static double Cost(int productId)
            => App.Data?.ProductCost != null && App.Data.ProductCost.TryGetValue(productId, out var v) && v > 0 ? v : 0;
        public static double Cost(Product p) => Cost(p.Id);

        public static double Profit(int productId, double sell)
        {
            double c = Cost(productId);
            // With unknown cost profit is 0, not the full selling price.
            return c > 0 ? Math.Round(sell - c, 2) : 0;
        }
        public static double MarginPct(int productId, double sell)
        {
            double c = Cost(productId);
            // Margin is measured against the selling price, for example sell 250, cost 200 gives
            // 20.0; 0 when cost is unknown or sell is not positive.
            return c > 0 && sell > 0 ? Math.Round((sell - c) / sell * 100.0, 1) : 0;
        }
    }

    // ══════════════════════════════════════════════════════════
    // АКЦИИ: скидка, баллы, подарки
    // ══════════════════════════════════════════════════════════
    /// <summary>Применённая акция заказа.</summary>
    public class AppliedPromo
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Description { get; set; }
        public double Discount { get; set; }
        public double Points { get; set; }
        public bool FreeDelivery { get; set; }
        public List<PromoGift> Gifts { get; set; } = new();
    }
    /// <summary>Запрос предпросмотра акций для корзины.</summary>
    public class PromoPreviewReq
    {
        public int ShopId { get; set; }
        public string PromoCode { get; set; }
        public string Phone { get; set; }
        public double SpendPoints { get; set; }
        /// <summary>
        /// Defaults to "dine_in" when the sender leaves it unset.
        /// </summary>
        public string DeliveryType { get; set; } = "dine_in";
        public double DeliveryPrice { get; set; }
        public List<PromoCartItem> Items { get; set; } = new();
    }
    public class PromoCartItem
    {
        public int ProductId { get; set; }
        /// <summary>
        /// Quantity defaults to 1 and is fractional, allowing weighed goods.
        /// </summary>
        public double Qty { get; set; } = 1;
        /// <summary>
        /// Null means no price is sent for this item.
        /// </summary>
        public double? Price { get; set; }
    }
    /// <summary>Подарок по акции.</summary>
    public class PromoGift
    {
        public string Name { get; set; }
        public int? ProductId { get; set; }
        public double Qty { get; set; } = 1;
        public double Price { get; set; }
    }
    public class PromoPreview
    {
        public List<AppliedPromo> Applied { get; set; } = new();
        public double Discount { get; set; }
        public bool FreeDelivery { get; set; }
        public double PointsEarned { get; set; }
        public double PointsSpendMax { get; set; }
        /// <summary>Фактически списано гостем баллов за эту корзину.</summary>
        public double PointsSpent { get; set; }
        public double Subtotal { get; set; }
        public double DeliveryPrice { get; set; }
        public double Total { get; set; }
        public List<PromoGift> Gifts { get; set; } = new();
    }
    /// <summary>Ответ на созданный заказ.</summary>
    public class CafeOrderResp
    {
        public long OrderId { get; set; }
        public int DailyNumber { get; set; }
        public double Subtotal { get; set; }
        public double Discount { get; set; }
        public double Total { get; set; }
        public double PointsSpent { get; set; }
        public double PointsEarned { get; set; }
        public List<AppliedPromo> Promotions { get; set; } = new();
        public List<PromoGift> Gifts { get; set; } = new();
    }
}
