namespace PelmeVio;

/// <summary>Строки накладной поставщика → товары каталога: по штрихкоду, затем по артикулу, затем по названию.</summary>
public static class ImportMatch
{
    public static ImportRow Match(ImportLine line, IEnumerable<Product> goods)
    {
        var list = goods as IList<Product> ?? goods.ToList();
        Product? p = null;
        string how = "не найден";
        if (!string.IsNullOrWhiteSpace(line.Barcode) && Inv.ResolveBarcode(line.Barcode) is int id && list.FirstOrDefault(x => x.Id == id) is { } byCode)
        { p = byCode; how = "по штрихкоду"; }
        if (p == null && !string.IsNullOrWhiteSpace(line.Article)
            && list.FirstOrDefault(x => string.Equals((x.Article ?? "").Trim(), line.Article.Trim(), StringComparison.OrdinalIgnoreCase)) is { } byArt)
        { p = byArt; how = "по артикулу"; }
        if (p == null && list.FirstOrDefault(x => string.Equals((x.Name ?? "").Trim(), line.Name.Trim(), StringComparison.OrdinalIgnoreCase)) is { } byName)
        { p = byName; how = "по названию"; }
        return Row(line, p, how);
    }

    /// <summary>Строка с выбранным товаром; включена в приход, только когда товар есть и количество больше нуля.</summary>
    public static ImportRow Row(ImportLine line, Product? p, string how) => new()
    {
        Product = p, Include = p != null && line.Qty > 0, Qty = line.Qty, Price = line.Price, StatusText = how, FileName = line.Name,
        MatchName = p?.Name ?? "—", QtyText = line.Qty.ToString("0.###"), PriceText = Fmt.Money(line.Price),
    };

    /// <summary>Приход из включённых строк; цена поставщика становится себестоимостью товара.</summary>
    public static StockDoc ToReceipt(IEnumerable<ImportRow> rows, int whId, string note)
    {
        var doc = new StockDoc { Type = "in", WhTo = whId, Note = note };
        foreach (var r in rows.Where(r => r.Include && r.Product != null && r.Qty > 0))
        {
            doc.Lines.Add(new StockDocLine { ProductId = r.Product!.Id, Name = r.Product.Name ?? "", Qty = r.Qty, Price = r.Price, Old = Inv.Get(whId, r.Product.Id) });
            if (r.Price > 0) App.Data.ProductCost[r.Product.Id] = r.Price;
        }
        return doc;
    }
}
