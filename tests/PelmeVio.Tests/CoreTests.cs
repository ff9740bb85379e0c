/*
 * Tests for local storage with backups, stock documents and barcodes, price rules, money and JSON
 * formatting, supplier file import and matching, PIN checks, stock count rows and the fiscal
 * driver. Every class derives from TestEnv. Tests change the shared App.Data and then call static
 * services that read it, so the order of calls inside a test matters. For example, Save must run
 * before Backup so the copy holds data, and Inv.Init must run before stock is posted or read.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using PelmeVio;
using Xunit;

namespace PelmeVio.Tests;

public class StorageTests : TestEnv
{
    [Fact]
    public void SaveThenLoad_KeepsData()
    {
        App.Data.ShopName = "Пельменная";
        App.Data.PriceOverride[7] = 123.5;
        App.Data.Outbox.Add(new PendingOrder { LocalNumber = 3, Payload = new OrderReq { IdempotencyKey = "k1" } });
        // Save writes App.Data to DataFile and Load reads it back. A null LastError and a null
        // RestoredFrom mean the main file was read with no fallback to a backup.
        Storage.Save(App.Data);

        var d = Storage.Load();
        Assert.Null(Storage.LastError);
        Assert.Null(Storage.RestoredFrom);
        Assert.Equal("Пельменная", d.ShopName);
        Assert.Equal(123.5, d.PriceOverride[7]);
        Assert.Equal("k1", d.Outbox.Single().Payload.IdempotencyKey);
    }

    [Fact]
    public void CorruptFile_LoadsNewestBackup()
    {
        App.Data.ShopName = "из копии";
        Storage.Save(App.Data);
        // The backup is taken after Save, so the copy holds the shop name. The main file is then
        // overwritten with broken JSON, so Load cannot parse it and must fall back to the copy
        // under BackupDir.
        Storage.Backup();
        File.WriteAllText(Storage.DataFile, "{ обрыв");

        var d = Storage.Load();
        Assert.Equal("из копии", d.ShopName);
        Assert.NotNull(Storage.RestoredFrom);
        Assert.StartsWith(Storage.BackupDir, Storage.RestoredFrom);
    }

    [Fact]
    public void Backup_KeepsOnlyTheNewestCopies()
    {
        Storage.Save(App.Data);
        // Making BackupsKept + 3 copies, with a short pause between them, and then finding exactly
        // BackupsKept files shows that Backup deletes the extra copies.
        for (int i = 0; i < Storage.BackupsKept + 3; i++) { Storage.Backup(); Thread.Sleep(2); }
        Assert.Equal(Storage.BackupsKept, Directory.GetFiles(Storage.BackupDir).Length);
    }

    [Fact]
    public void FailedWrite_SetsLastError_GoodWriteClearsIt()
    {
        // Save writes through DataFile + ".tmp". A directory at that path makes the write fail.
        // Save must report this in LastError rather than throw, since the test goes on after the
        // call.
        Directory.CreateDirectory(Storage.DataFile + ".tmp");   // the temp file can't be written
        Storage.Save(App.Data);
        Assert.NotNull(Storage.LastError);
        Directory.Delete(Storage.DataFile + ".tmp");
        // Once the blocking directory is gone, a successful Save resets LastError to null.
        Storage.Save(App.Data);
        Assert.Null(Storage.LastError);
    }
}

public class InvTests : TestEnv
{
    /// <summary>
    /// xUnit builds a new instance for each test, so Inv.Init runs before every test in this class.
    /// </summary>
    public InvTests() => Inv.Init();

    [Fact]
    public void Documents_MoveStock()
    {
        App.Data.Warehouses.Add(new Warehouse { Id = Inv.NextWhId(), Name = "Бар" });
        Inv.Post(new StockDoc { Type = "in", WhTo = 1, Lines = { new StockDocLine { ProductId = 5, Qty = 10 } } });
        Inv.Post(new StockDoc { Type = "out", WhFrom = 1, Lines = { new StockDocLine { ProductId = 5, Qty = 2.5 } } });
        Inv.Post(new StockDoc { Type = "move", WhFrom = 1, WhTo = 2, Lines = { new StockDocLine { ProductId = 5, Qty = 3 } } });
        // Warehouse 1 gets +10, then −2.5, then −3 moved out, which leaves 4.5. Warehouse 2
        // receives the 3 from the move.
        Assert.Equal(4.5, Inv.Get(1, 5));
        Assert.Equal(3, Inv.Get(2, 5));
        // An "inv" document sets the stock to the counted 7 rather than adding to it. All four
        // posted documents are kept in StockDocs.
        Inv.Post(new StockDoc { Type = "inv", WhFrom = 1, Lines = { new StockDocLine { ProductId = 5, Qty = 7 } } });
        Assert.Equal(7, Inv.Get(1, 5));
        Assert.Equal(4, App.Data.StockDocs.Count);
        Assert.Equal("Бар", Inv.WhName(2));
        Assert.Equal("Перемещение", Inv.TypeName("move"));
    }

    [Fact]
    public void Init_MovesOldStockOnce()
    {
        // This data has only the Stock dictionary. Init moves it into StockRows under DefaultWhId,
        // and a second Init must not move it again: the result is one row with 4, not 8.
        var d = new AppData { Stock = new() { [9] = 4 } };
        App.Data = d;
        Inv.Init();
        Inv.Init();
        Assert.Equal(4, Inv.Get(Inv.DefaultWhId, 9));
        Assert.Single(d.StockRows);
    }

    [Fact]
    public void Barcodes_BindingWinsOverCard()
    {
        App.Data.Menu = new KioskMenu { Products = { new Product { Id = 1, Barcode = "460" }, new Product { Id = 2 } } };
        // ResolveBarcode trims the input, so " 460 " finds product 1 by its card barcode. After
        // BindBarcode, the binding to product 2 takes priority, and an unknown code gives null.
        Assert.Equal(1, Inv.ResolveBarcode(" 460 "));
        Inv.BindBarcode("460", 2);
        Assert.Equal(2, Inv.ResolveBarcode("460"));
        Assert.Null(Inv.ResolveBarcode("999"));
    }

    [Fact]
    public void WeightBarcode_ResolvesToBoundProduct()
    {
        App.Data.Menu = new KioskMenu { Products = { new Product { Id = 123 }, new Product { Id = 8, Barcode = "77" } } };
        // The same 13 digits give 1.234 as kilograms, or 12.34 as a price once
        // WeightBarcodeIsPrice is set. The prefix "46" is not accepted as a weight code.
        Assert.True(Inv.TryParseWeightBarcode("2001230012345", out var item, out var kg));
        Assert.Equal("00123", item);
        Assert.Equal(1.234, kg);
        // The item code "00123" resolves to product Id 123 and "00077" to the product whose
        // barcode is "77", so leading zeros do not block either match.
        Assert.Equal(123, Inv.ResolveWeightItem(item));
        Assert.Equal(8, Inv.ResolveWeightItem("00077"));
        App.Data.WeightBarcodeIsPrice = true;
        Assert.True(Inv.TryParseWeightBarcode("2001230012345", out _, out var price));
        Assert.Equal(12.34, price);
        Assert.False(Inv.TryParseWeightBarcode("4601230012345", out _, out _));
    }
}

public class PricingTests : TestEnv
{
    readonly Product _p = new() { Id = 1, Price = 200, CategoryId = 3 };

    [Fact]
    public void CafeMode_IgnoresMarkupAndOverride()
    {
        App.Data.CategoryMarkup[3] = 15;
        App.Data.PriceOverride[1] = 999;
        // In the default mode, Eff returns the card price of 200 and ignores both the category
        // markup and the override.
        Assert.Equal(200, Pricing.Eff(_p));
    }

    [Fact]
    public void ShopMode_OverrideThenMarkup()
    {
        App.Data.PosMode = "shop";
        App.Data.CategoryMarkup[3] = 15;
        // In shop mode, 200 × 1.15 gives 230, and service products keep the card price. With the
        // override 180.555 the result is 180.56: the override is rounded to kopecks and the 15%
        // markup is not applied to it.
        Assert.Equal(230, Pricing.Eff(_p));
        Assert.Equal(200, Pricing.Eff(new Product { Id = 2, Price = 200, CategoryId = 3, IsService = true }));
        App.Data.PriceOverride[1] = 180.555;
        Assert.Equal(180.56, Pricing.Eff(_p));
    }

    [Fact]
    public void OrderTypeMarkup_AndCashRounding()
    {
        App.Data.PricePickupPct = 10;
        App.Data.PriceDeliveryPct = 5;
        // Dine-in to takeaway is 333.33 × 1.10 = 366.663, which rounds to 366.66. The reverse
        // divides back to 333.33. Takeaway to delivery first gives 333.33, then × 1.05 = 349.9965,
        // which rounds to 350.
        Assert.Equal(366.66, Pricing.ForOrderType(333.33, "dine_in", "takeaway"));
        Assert.Equal(333.33, Pricing.ForOrderType(366.66, "takeaway", "dine_in"));
        Assert.Equal(350, Pricing.ForOrderType(366.66, "takeaway", "delivery"));
        // CashDue returns the amount unchanged unless CashRounding is on, and then 99.99 drops to
        // 99.
        Assert.Equal(99.99, Pricing.CashDue(99.99));
        App.Data.CashRounding = true;
        Assert.Equal(99, Pricing.CashDue(99.99));
    }

    [Fact]
    public void CategoryMarkupSaved_ChangesShopPrice_AndQueuesSync()
    {
        App.Data.PosMode = "shop";
        var c = new Category { Id = 3, Name = "Выпечка" };
        c.MarkupPct = 10;
        // Saving a category markup through Db and Queues changes the shop price to 200 × 1.10 =
        // 220. It adds one "category_markup" entry to AuditOutbox and is already written to disk,
        // as the fresh Load shows.
        Db.Categories.Upsert(c);
        Queues.EnqueueCategory(c);
        Assert.Equal(220, Pricing.Eff(_p));
        Assert.Equal("category_markup", App.Data.AuditOutbox.Single().Action);
        Assert.Equal(10, Storage.Load().CategoryMarkup[3]);
    }
}

public class FormatAndJsonTests : TestEnv
{
    [Fact]
    public void Money_RoundsKopecks_AndRublesWhenSet()
    {
        // Money groups thousands with a non-breaking or narrow space, which the test turns into a
        // plain space. It prints a comma decimal and rounds 2.345 to 2,35. Wire always uses a dot
        // and two decimals. With RoundToRuble on, 2.5 becomes 3.
        Assert.Equal("1 234 ₽", Fmt.Money(1234).Replace('\u00A0', ' ').Replace('\u202F', ' '));
        Assert.Equal("2,35 ₽", Fmt.Money(2.345));
        Assert.Equal("12.50", Fmt.Wire(12.5));
        App.Data.RoundToRuble = true;
        Assert.Equal("3 ₽", Fmt.Money(2.5));
    }

    [Theory]
    [InlineData(401, null, true)]
    [InlineData(403, "Магазин заблокирован", true)]
    [InlineData(403, "нет прав", false)]
    [InlineData(500, null, false)]
    public void Envelope_Unauthorized(int status, string? error, bool expected) =>
        Assert.Equal(expected, new Envelope<object> { HttpStatus = status, Error = error }.Unauthorized);

    [Fact]
    public void Converters_ReadLooseJson()
    {
        // Api.Json converters read "1" and the string "true" as true and 0 as false. An error
        // object with a message yields that message. Any other error object yields its raw JSON,
        // and a number yields its text.
        var e = JsonSerializer.Deserialize<Envelope<CafeSettings>>(
            "{\"success\":\"1\",\"error\":{\"message\":\"нет\"},\"data\":{\"picker_enabled\":0,\"courier_cash_to_till\":\"true\"}}", Api.Json)!;
        Assert.True(e.Ok);
        Assert.Equal("нет", e.Error);
        Assert.False(e.Data!.PickerEnabled);
        Assert.True(e.Data.CourierCashToTill);
        Assert.Equal("{\"code\":3}", JsonSerializer.Deserialize<Envelope<object>>("{\"error\":{\"code\":3}}", Api.Json)!.Error);
        Assert.Equal("42", JsonSerializer.Deserialize<Envelope<object>>("{\"error\":42}", Api.Json)!.Error);
    }
}

public class ImportTests : TestEnv
{
    [Fact]
    public void Csv_Utf8AndCp1251()
    {
        // The CSV uses semicolons, a header row, a quoted name with doubled quotes, a space as
        // thousands separator and a comma decimal. The empty last row is skipped. The same result
        // from UTF-8 and CP1251 bytes shows the encoding is detected.
        var text = "Наименование;Артикул;Штрихкод;Кол-во;Цена\n\"Пельмени \"\"Домашние\"\"\";P-1;4601;2;1 234,50\n;;;;\n";
        foreach (var bytes in new[] { Encoding.UTF8.GetBytes(text), Cp1251.GetBytes(text) })
        {
            var l = ImportParser.Parse(WriteFile("n.csv", bytes)).Single();
            Assert.Equal("Пельмени \"Домашние\"", l.Name);
            Assert.Equal("P-1", l.Article);
            Assert.Equal("4601", l.Barcode);
            Assert.Equal(2, l.Qty);
            Assert.Equal(1234.5, l.Price);
        }
    }

    [Fact]
    public void Csv_WithoutHeader_TakesFirstColumns()
    {
        // With no recognizable header, the columns are taken by position as name, quantity and
        // price, and a dot decimal is accepted.
        var l = ImportParser.Parse(WriteFile("n.txt", Encoding.UTF8.GetBytes("Сметана,3,99.9\n")));
        Assert.Equal(("Сметана", 3.0, 99.9), (l[0].Name, l[0].Qty, l[0].Price));
    }

    [Fact]
    public void Xlsx_SharedAndInlineStrings()
    {
        var ms = new MemoryStream();
        // A minimal xlsx is built in memory. leaveOpen is true so the stream can still be read
        // after the archive is disposed.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            void Add(string name, string xml) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(xml); }
            const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            Add("xl/sharedStrings.xml", $"<sst xmlns=\"{ns}\"><si><t>Товар</t></si><si><t>Количество</t></si><si><t>Цена</t></si><si><t>Вареники</t></si></sst>");
            Add("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{ns}\"><sheetData>" +
                "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"s\"><v>1</v></c><c r=\"C1\" t=\"s\"><v>2</v></c></row>" +
                "<row r=\"2\"><c r=\"A2\" t=\"s\"><v>3</v></c><c r=\"B2\"><v>5</v></c><c r=\"C2\"><v>80.5</v></c></row>" +
                "<row r=\"3\"><c r=\"A3\" t=\"inlineStr\"><is><t>Хинкали</t></is></c><c r=\"C3\"><v>120</v></c></row>" +
                "</sheetData></worksheet>");
        }
        var lines = ImportParser.Parse(WriteFile("n.xlsx", ms.ToArray()));
        // The header row maps the columns, row 2 takes its name from shared string index 3, and
        // row 3 has an inline name and no quantity cell, so its Qty is 0.
        Assert.Equal(2, lines.Count);
        Assert.Equal(("Вареники", 5.0, 80.5), (lines[0].Name, lines[0].Qty, lines[0].Price));
        Assert.Equal(("Хинкали", 0.0, 120.0), (lines[1].Name, lines[1].Qty, lines[1].Price));
    }

    [Fact]
    public void EdoXml_Cp1251WithNestedCodes()
    {
        // The XML declares windows-1251. The two item elements use different attribute names for
        // name, quantity and price. Article and barcode come from nested child elements.
        var xml = "<?xml version=\"1.0\" encoding=\"windows-1251\"?><Файл xmlns=\"urn:x\"><Документ><ТаблСчФакт>" +
                  "<СведТов НаимТов=\"Пельмени\" КолТов=\"4\" ЦенаТов=\"250,00\"><ДопСведТов КодТов=\"A-7\" Артикул=\"A-7\"><НомСредИдентТов ШтрихКод=\"4607\"/></ДопСведТов></СведТов>" +
                  "<СведТов Наименование=\"Соус\" Количество=\"1\" Цена=\"60\"/>" +
                  "</ТаблСчФакт></Документ></Файл>";
        var lines = ImportParser.Parse(WriteFile("upd.xml", Cp1251.GetBytes(xml)));
        Assert.Equal(2, lines.Count);
        Assert.Equal(("Пельмени", 4.0, 250.0, "A-7", "4607"), (lines[0].Name, lines[0].Qty, lines[0].Price, lines[0].Article, lines[0].Barcode));
        Assert.Equal(("Соус", 1.0, 60.0), (lines[1].Name, lines[1].Qty, lines[1].Price));
    }

    [Fact]
    public void OtherFormat_IsRefused() =>
        Assert.Throws<NotSupportedException>(() => ImportParser.Parse(WriteFile("n.pdf", new byte[] { 1 })));

    [Fact]
    public void Cp1251_RoundTrip()
    {
        // Text inside the code page survives a round trip. 'А' and 'я' map to 0xC0 and 0xFF, and
        // an unmappable character becomes 0x3F.
        const string s = "Ёжик №5 — «чай» € ё";
        Assert.Equal(s, Cp1251.GetString(Cp1251.GetBytes(s)));
        Assert.Equal(new byte[] { 0xC0, 0xFF, 0x3F }, Cp1251.GetBytes("Ая\u4E00"));
    }
}

public class RulesTests : TestEnv
{
    [Fact]
    public void Pin_HashedAndLegacyPlain()
    {
        // Hash is salted, since two hashes of the same PIN differ, and Verify checks against the
        // stored hash. A plain stored PIN is still compared as is, while a null or empty stored
        // value never verifies.
        var h = PinSecurity.Hash("1234");
        Assert.True(PinSecurity.IsHashed(h));
        Assert.NotEqual(h, PinSecurity.Hash("1234"));
        Assert.True(PinSecurity.Verify(h, "1234"));
        Assert.False(PinSecurity.Verify(h, "1235"));
        Assert.True(PinSecurity.Verify("0000", "0000"));
        Assert.False(PinSecurity.Verify(null, "0000"));
        Assert.False(PinSecurity.Verify("", ""));
    }

    [Fact]
    public void CountRow_DiffOnlyWhenCounted()
    {
        // Diff stays 0 and the texts stay empty until Fact is set. A Fact of 7.5 against a Book of
        // 10 gives −2.5, and −2.5 × 100 gives "−250 ₽" with a minus sign, raising PropertyChanged
        // for DiffSumText. A Fact equal to Book clears the text and Sign.
        var r = new CountRow { Book = 10, Price = 100 };
        var raised = new List<string?>();
        r.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
        Assert.Equal(0, r.Diff);
        Assert.Equal("", r.DiffText);
        r.Fact = 7.5;
        Assert.Equal(-2.5, r.Diff);
        Assert.Equal(-1, r.Sign);
        Assert.Equal("−250 ₽", r.DiffSumText);
        Assert.Contains("DiffSumText", raised);
        r.Fact = 10;
        Assert.Equal("", r.DiffSumText);
        Assert.Equal(0, r.Sign);
    }

    [Fact]
    public void Atol_WithoutDriver_SaysNotFound()
    {
        // With an empty driver path, Connect returns false with a "not found" message. PrintSale
        // then also returns false instead of throwing.
        var f = new AtolRuntimeFptr("", "usn_income", "none");
        Assert.False(f.Connect(out var error));
        Assert.Contains("не найден", error);
        Assert.False(f.PrintSale(new[] { new FiscalPosition("Чай", 50, 1, "шт", false, null) }, 50, PayKind.Cash, "Кассир", out error));
    }
}

public class ImportMatchTests : TestEnv
{
    [Fact]
    public void Rows_MatchByBarcodeArticleName_AndPostTicked()
    {
        var goods = new List<Product>
        {
            new() { Id = 1, Name = "Пельмени", Barcode = "4601" },
            new() { Id = 2, Name = "Вареники", Article = "V-2" },
            new() { Id = 3, Name = "Сметана" },
        };
        App.Data.Menu = new KioskMenu { Products = goods };
        Inv.BindBarcode("4699", 3);
        // Matching tries barcode, then article, then name. Article and name ignore surrounding
        // spaces and case, and a barcode bound with BindBarcode counts as a barcode match. Rows
        // with no product, or with Qty 0, start unticked.
        var rows = new[]
        {
            new ImportLine { Name = "что угодно", Barcode = "4601", Article = "V-2", Qty = 2, Price = 100 },
            new ImportLine { Name = "Вареники (кор.)", Article = " v-2 ", Qty = 5, Price = 50 },
            new ImportLine { Name = " сметана ", Qty = 1, Price = 30 },
            new ImportLine { Name = "Соус", Barcode = "4699", Qty = 0, Price = 10 },
            new ImportLine { Name = "Неизвестный", Qty = 4, Price = 1 },
        }.Select(l => ImportMatch.Match(l, goods)).ToList();
        Assert.Equal(new int?[] { 1, 2, 3, 3, null }, rows.Select(r => r.Product?.Id));
        Assert.Equal(new[] { "по штрихкоду", "по артикулу", "по названию", "по штрихкоду", "не найден" }, rows.Select(r => r.StatusText));
        Assert.Equal(new[] { true, true, true, false, false }, rows.Select(r => r.Include));

        rows[2].Include = false;
        // ToReceipt builds an "in" document to the given warehouse from ticked rows only. It
        // records each such row's price as ProductCost, so product 2 gets 50, while the unticked
        // product 3 gets no cost.
        var doc = ImportMatch.ToReceipt(rows, 1, "накладная");
        Assert.Equal(new[] { 1, 2 }, doc.Lines.Select(l => l.ProductId));
        Assert.Equal(("in", 1), (doc.Type, doc.WhTo));
        Assert.Equal(50, App.Data.ProductCost[2]);
        Assert.False(App.Data.ProductCost.ContainsKey(3));
    }
}
