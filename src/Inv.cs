/*
 * Keeps per-warehouse stock as a flat list of warehouse, product and quantity records in App.Data.
 * It reads and writes that list through a lazily rebuilt dictionary keyed by warehouse and
 * product. Init must run first: it creates missing collections and a default warehouse, and once
 * copies the older single stock dictionary into that warehouse. Post applies a document's lines
 * through Add and Set, keeps the newest 500 documents and saves. The barcode methods find products
 * through stored bindings and product card fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelmeVio
{
    /// <summary>
    /// Учёт запасов по складам: остатки (склад, товар) и проведение складских документов
    /// (поступление, списание, перемещение, инвентаризация).
    /// </summary>
    public static class Inv
    {
        public static void Init()
        {
            var d = App.Data;
            d.Warehouses ??= new List<Warehouse>();
            d.StockRows ??= new List<StockRecord>();
            d.StockDocs ??= new List<StockDoc>();
            d.Barcodes ??= new Dictionary<string, int>();
            if (d.Warehouses.Count == 0) d.Warehouses.Add(new Warehouse { Id = DefaultWhId, Name = "Основной склад" });
            // Migration runs once: the flag is set even when there is no older data, and a
            // quantity already recorded for the default warehouse is not overwritten.
            if (!d.StockMigrated)
            {
                if (d.Stock != null)
                    foreach (var kv in d.Stock)
                        if (kv.Value != 0 && Get(DefaultWhId, kv.Key) == 0)
                            d.StockRows.Add(new StockRecord { WhId = DefaultWhId, ProductId = kv.Key, Qty = kv.Value });
                d.StockMigrated = true;
            }
            InvalidateIndex();
        }
        public const int DefaultWhId = 1;

        /// <summary>
        /// Falls back to DefaultWhId when there are no warehouses.
        /// </summary>
        public static int FirstWhId => App.Data.Warehouses.Count > 0 ? App.Data.Warehouses[0].Id : DefaultWhId;
        /// <summary>
        /// Max plus one keeps ids unique even when deletions leave gaps; an empty list starts at 1.
        /// </summary>
        public static int NextWhId() => App.Data.Warehouses.Count == 0 ? 1 : App.Data.Warehouses.Max(w => w.Id) + 1;
        public static string WhName(int id) => App.Data.Warehouses.FirstOrDefault(w => w.Id == id)?.Name ?? "Склад " + id;

        /// <summary>Ленивый индекс (склад, товар) -> запись, чтобы не сканировать список остатков
        /// линейно на каждый доступ.</summary>
        private static Dictionary<(int wh, int pr), StockRecord>? _idx;
        private static List<StockRecord>? _idxFor;

        public static void InvalidateIndex() { _idx = null; _idxFor = null; }

        private static Dictionary<(int wh, int pr), StockRecord> Index()
        {
            var rows = App.Data.StockRows;
            // The cache is rebuilt when the stock list object has been replaced or its count
            // differs from the cache, which catches rows added or removed outside Set.
            if (_idx == null || _idxFor != rows || _idx.Count != rows.Count)
            {
                var d = new Dictionary<(int, int), StockRecord>(rows.Count);
                // For duplicate warehouse and product rows, the last one in the list is the one
                // indexed.
                foreach (var r in rows) d[(r.WhId, r.ProductId)] = r;
                _idx = d; _idxFor = rows;
            }
            return _idx;
        }

        public static double Get(int whId, int productId)
        {
            var idx = Index();
            return idx.TryGetValue((whId, productId), out var r)
                ? r.Qty : 0;
        }

        public static void Set(int whId, int productId, double qty)
        {
            var idx = Index();
            // Adding to both the list and the cache keeps their counts equal, so the next Index
            // call does not rebuild.
            if (!idx.TryGetValue((whId, productId), out var r))
            {
                r = new StockRecord { WhId = whId, ProductId = productId };
                App.Data.StockRows.Add(r);
                idx[(whId, productId)] = r;
            }
            r.Qty = Math.Round(qty, 3);
        }

        public static void Add(int whId, int productId, double delta)
        {
            // A missing record counts as 0, so Add on a new pair creates it with the delta as its
            // quantity, which may be negative.
            Set(whId, productId, Get(whId, productId) + delta);
        }

        #region Сканирование штрихкодов

        /// <summary>Поиск товара по штрихкоду: сначала привязки штрихкодов, потом поле Barcode в карточке</summary>
        public static int? ResolveBarcode(string? code)
        {
            code = (code ?? "").Trim();
            if (code.Length == 0) return null;
            // Explicit bindings take priority over card barcodes; the card field is trimmed and
            // compared with exact case.
            if (App.Data.Barcodes.TryGetValue(code, out int id)) return id;
            var prods = App.Data.Menu?.Products;
            if (prods != null)
                foreach (var p in prods)
                    if (!string.IsNullOrWhiteSpace(p.Barcode) && p.Barcode.Trim() == code) return p.Id;
            return null;
        }

        /// <summary>
        /// Весовой штрихкод: EAN-13 с префиксом 2 — <c>2 + код товара (5) + значение (5) + контрольная цифра</c>.
        /// Значение — цена в копейках или вес в граммах (по настройке); переводится в рубли/килограммы.
        /// </summary>
        public static bool TryParseWeightBarcode(string? code, out string itemCode, out double value)
        {
            itemCode = "";
            value = 0;
            string c = (code ?? "").Trim();
            // Example: "2000420012503" passes. The item code is characters 1 to 5 ("00042") and
            // the value is characters 7 to 11 ("01250" = 1250), giving 12.5 when values are prices
            // and 1.25 when they are weights. Characters 6 and 12 are not read.
            if (c.Length != 13 || c[0] != '2' || !c.All(ch => ch >= '0' && ch <= '9')) return false;
            itemCode = c.Substring(1, 5);
            if (!int.TryParse(c.Substring(7, 5), out int raw)) return false;
            value = App.Data.WeightBarcodeIsPrice ? raw / 100.0 : raw / 1000.0;
            return true;
        }

        /// <summary>
        /// Товар по коду весового штрихкода: привязка штрихкода, поле штрихкода в карточке,
        /// и как запасное — код товара, совпадающий с id товара.
        /// </summary>
        public static int? ResolveWeightItem(string? itemCode)
        {
            if (string.IsNullOrEmpty(itemCode)) return null;
            // Leading zeros are tried both kept and stripped. For "00042", bindings "00042" and
            // "42" are checked, then card barcodes, then a product with Id 42. An all-zero code
            // strips to empty, so only its full form is tried.
            string stripped = itemCode.TrimStart('0');
            foreach (var key in new[] { itemCode, stripped })
                if (key.Length > 0 && App.Data.Barcodes.TryGetValue(key, out int bound)) return bound;
            var prods = App.Data.Menu?.Products;
            if (prods != null)
            {
                foreach (var p in prods)
                {
                    string b = (p.Barcode ?? "").Trim();
                    if (b.Length > 0 && (b == itemCode || b == stripped)) return p.Id;
                }
                if (int.TryParse(stripped, out int codeNum) && codeNum > 0)
                    foreach (var p in prods)
                        if (p.Id == codeNum) return p.Id;
            }
            return null;
        }

        public static void BindBarcode(string? code, int productId)
        {
            code = (code ?? "").Trim();
            if (code.Length == 0) return;
            App.Data.Barcodes[code] = productId;
            // Each binding is saved at once, and a code already bound is reassigned to the new
            // product.
            Storage.Save(App.Data);
        }

        #endregion

        #region Проведение документов

        public static string TypeName(string type) => type switch
        {
            "in" => "Поступление", "out" => "Списание", "move" => "Перемещение", "inv" => "Инвентаризация", _ => type
        };

        /// <summary>Проведение документа</summary>
        public static void Post(StockDoc doc)
        {
            // Lines are applied in order, and a move subtracts from WhFrom before adding to WhTo.
            // An unknown type changes no stock, but the document is still stored.
            foreach (var l in doc.Lines)
            {
                switch (doc.Type)
                {
                    case "in":  Add(doc.WhTo, l.ProductId, l.Qty); break;
                    case "out": Add(doc.WhFrom, l.ProductId, -l.Qty); break;
                    case "move": Add(doc.WhFrom, l.ProductId, -l.Qty); Add(doc.WhTo, l.ProductId, l.Qty); break;
                    case "inv": Set(doc.WhFrom, l.ProductId, l.Qty); break;       // доведение до фактического
                }
            }
            App.Data.StockDocs.Add(doc);
            // Only the newest 500 documents are kept; older ones are removed from the front.
            if (App.Data.StockDocs.Count > 500) App.Data.StockDocs.RemoveRange(0, App.Data.StockDocs.Count - 500);
            Storage.Save(App.Data);
        }

        #endregion
    }
}
