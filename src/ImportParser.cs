/*
 * Turns a supplier file into a list of ImportLine items, choosing the reader by file extension.
 * The CSV and XLSX readers first gather rows of cells and take the first row as a header. They
 * find the name, quantity, price, article and barcode columns by lowercase substring match, and
 * with no name column they fall back to positions 0, 1 and 2 and treat that row as data. The XML
 * reader walks item elements and reads their attributes instead. All three skip rows without a
 * name and parse numbers through Num, so unparseable values become 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace PelmeVio
{
    /// <summary>Разбор файлов поставщика: CSV / XLSX / ЭДО-XML (без внешних библиотек)</summary>
    public static class ImportParser
    {
        public static List<ImportLine> Parse(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // The match ignores letter case because the extension is lowercased; any other
            // extension throws NotSupportedException naming it.
            return ext switch
            {
                ".csv" or ".txt" => ParseCsv(path),
                ".xlsx" => ParseXlsx(path),
                ".xml" => ParseEdo(path),
                _ => throw new NotSupportedException("Формат не поддерживается: " + ext + ". Поддерживаются CSV, XLSX и ЭДО (XML).")
            };
        }

        private static double Num(string s)
        {
            // Spaces and non-breaking spaces are removed and a comma becomes the decimal point, so
            // "1 234,50" becomes "1234.50" and parses as 1234.5. Null, empty or unparseable input
            // yields 0.
            s = (s ?? "").Trim().Replace(" ", "").Replace("\u00A0", "").Replace(',', '.');
            return double.TryParse(s, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 0;
        }

        private static int FindCol(List<string> hdr, params string[] keys)
        {
            // Columns are scanned left to right and each is tested against every key, so the
            // leftmost column containing any key wins whatever the key order. Matching is by
            // substring, so "кол" also hits "Количество". Returns -1 when nothing matches.
            for (int i = 0; i < hdr.Count; i++)
            {
                var h = hdr[i].ToLowerInvariant();
                foreach (var k in keys) if (h.Contains(k)) return i;
            }
            return -1;
        }

        /// <summary>Локальное имя узла без неймспейса (работает и с xmlns-документами)</summary>
        private static string Loc(XName n) => n.LocalName.ToLowerInvariant();

        // ---------- CSV (UTF-8 или Windows-1251) ----------
        /// <summary>UTF-8 без BOM при читании отдаёт ошибку — тогда пробуем CP1251</summary>
        private static string ReadTextSmart(byte[] b)
        {
            // Byte order marks are checked first (UTF-8, then UTF-16 little-endian, then
            // big-endian) and skipped. Without one, the strict UTF-8 decoder throws on any invalid
            // sequence, which sends the bytes to the Windows-1251 table; plain ASCII decodes the
            // same either way.
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
                return Encoding.UTF8.GetString(b, 3, b.Length - 3);
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
            try
            {
                return new UTF8Encoding(false, true).GetString(b);   // строгое чтение
            }
            catch
            {
                return Cp1251.GetString(b);
            }
        }

        private static List<ImportLine> ParseCsv(string path)
        {
            // Line endings are normalised to \n and blank lines are dropped, so lines[0] is the
            // first non-blank line.
            var lines = ReadTextSmart(File.ReadAllBytes(path)).Replace("\r\n", "\n").Replace("\r", "\n").Split('\n')
                          .Where(l => l.Trim().Length > 0).ToList();
            var list = new List<ImportLine>();
            if (lines.Count == 0) return list;
            // The delimiter is guessed from the header line alone: semicolon if present, else tab,
            // else comma.
            char delim = lines[0].Contains(';') ? ';' : (lines[0].Contains('\t') ? '\t' : ',');
            var hdr = SplitCsv(lines[0], delim).Select(x => x.Trim()).ToList();
            int cName = FindCol(hdr, "наимен", "назв", "товар", "name");
            int cQty = FindCol(hdr, "кол", "qty", "amount");
            int cPrice = FindCol(hdr, "цена", "price", "стоим");
            int cArt = FindCol(hdr, "артик", "article", "арт.");
            int cBar = FindCol(hdr, "штрих", "barcode", "ean", "gtin", "шк");
            int start = 1;
            if (cName < 0)
            {
                cName = 0;
                cQty = hdr.Count > 1 ? 1 : -1;
                cPrice = hdr.Count > 2 ? 2 : -1;
                start = 0;
            }
            for (int i = start; i < lines.Count; i++)
            {
                var cells = SplitCsv(lines[i], delim);
                string G(int idx) => idx >= 0 && idx < cells.Count ? cells[idx].Trim() : "";
                string nm = G(cName);
                if (string.IsNullOrWhiteSpace(nm)) continue;
                list.Add(new ImportLine { Name = nm, Qty = Num(G(cQty)), Price = Num(G(cPrice)), Article = G(cArt), Barcode = G(cBar) });
            }
            return list;
        }

        private static List<string> SplitCsv(string line, char delim)
        {
            // Quoted sections may contain the delimiter, and a doubled quote inside them is a
            // literal quote. Example with ';': a;"b;c";"d""e" gives a, b;c and d"e.
            var res = new List<string>();
            var sb = new StringBuilder();
            bool q = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (q)
                {
                    if (ch == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                        else q = false;
                    }
                    else sb.Append(ch);
                }
                else if (ch == '"') q = true;
                else if (ch == delim) { res.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(ch);
            }
            // The last field is added after the loop, so an empty line yields one empty field and
            // a trailing delimiter yields an extra empty one.
            res.Add(sb.ToString());
            return res;
        }

        // ---------- XLSX (распаковка .xlsx = zip с xml) ----------
        private static List<ImportLine> ParseXlsx(string path)
        {
            var list = new List<ImportLine>();
            using var fs = File.OpenRead(path);
            using var zip = new ZipArchive(fs, ZipArchiveMode.Read);
            var shared = new List<string>();
            var sEntry = zip.GetEntry("xl/sharedStrings.xml");
            if (sEntry != null)
            {
                using var s = sEntry.Open();
                var doc = XDocument.Load(s);
                var ns = doc.Root.GetDefaultNamespace();
                // Each si entry is one shared string, with its text runs joined so formatted
                // strings come back whole. List position matches the index stored in s-type cells
                // below.
                foreach (var si in doc.Root.Elements(ns + "si"))
                    shared.Add(string.Concat(si.Descendants(ns + "t").Select(e => e.Value)));
            }
            // Only the sheet entry whose full name sorts first is read.
            var sheet = zip.Entries.Where(e => e.FullName.StartsWith("xl/worksheets/sheet", StringComparison.OrdinalIgnoreCase)
                                               && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                                       .OrderBy(e => e.FullName).FirstOrDefault();
            if (sheet == null) return list;
            using var stream = sheet.Open();
            var sheetDoc = XDocument.Load(stream);
            var sheetNs = sheetDoc.Root.GetDefaultNamespace();
            var rows = new List<Dictionary<int, string>>();
            foreach (var row in sheetDoc.Descendants(sheetNs + "row"))
            {
                var d = new Dictionary<int, string>();
                foreach (var cel in row.Elements(sheetNs + "c"))
                {
                    string r = (string)cel.Attribute("r") ?? "";
                    int col = ColIndex(r);
                    if (col < 0) continue;
                    string t = (string)cel.Attribute("t") ?? "";
                    string val;
                    if (t == "s")
                    {
                        // An unparseable or out-of-range shared string index gives an empty
                        // string.
                        int idx; val = int.TryParse(cel.Element(sheetNs + "v")?.Value, out idx) && idx >= 0 && idx < shared.Count ? shared[idx] : "";
                    }
                    else if (t == "inlineStr") val = string.Concat(cel.Descendants(sheetNs + "t").Select(e => e.Value));
                    else val = cel.Element(sheetNs + "v")?.Value ?? "";
                    d[col] = val;
                }
                // Rows with no cells are dropped, so rows[0] is the first non-empty row and serves
                // as the header.
                if (d.Count > 0) rows.Add(d);
            }
            if (rows.Count == 0) return list;
            // width is the highest column index seen in any row, so the header list covers every
            // column used anywhere, with blanks where the header row has no cell.
            int width = rows.SelectMany(r => r.Keys).DefaultIfEmpty(-1).Max();
            var hdr = new List<string>();
            for (int c = 0; c <= width; c++) hdr.Add(rows[0].TryGetValue(c, out var v) ? v.Trim() : "");
            int cName = FindCol(hdr, "наимен", "назв", "товар", "name");
            int cQty  = FindCol(hdr, "кол", "qty", "amount");
            int cPrice = FindCol(hdr, "цена", "price", "стоим");
            int cArt  = FindCol(hdr, "артик", "article", "арт.");
            int cBar  = FindCol(hdr, "штрих", "barcode", "ean", "gtin", "шк");
            int start = 1;
            if (cName < 0) { cName = 0; cQty = width >= 1 ? 1 : -1; cPrice = width >= 2 ? 2 : -1; start = 0; }
            for (int i = start; i < rows.Count; i++)
            {
                var d = rows[i];
                string G(int idx) => idx >= 0 && d.TryGetValue(idx, out var v) ? v.Trim() : "";
                string nm = G(cName);
                if (string.IsNullOrWhiteSpace(nm)) continue;
                list.Add(new ImportLine { Name = nm, Qty = Num(G(cQty)), Price = Num(G(cPrice)), Article = G(cArt), Barcode = G(cBar) });
            }
            return list;
        }

        private static int ColIndex(string cellRef)
        {
            // Leading letters are read as a base-26 number with A=1, ignoring case and stopping at
            // the first non-letter. Example: "B3" gives 2 and returns 1; "AA10" gives 27 and
            // returns 26; a reference without letters returns -1, and that cell is skipped.
            int col = 0; string letters = cellRef;
            foreach (char ch in letters)
            {
                if (ch >= 'A' && ch <= 'Z') col = col * 26 + (ch - 'A' + 1);
                else if (ch >= 'a' && ch <= 'z') col = col * 26 + (ch - 'a' + 1);
                else break;
            }
            return col - 1;
        }

        // ---------- ЭДО / УПД / ТОРГ-12 ----------
        /// <summary>
        /// Реквизиты позиции лежат в атрибутах тегов СведТов / Товар / СтрокаТаблицы.
        /// Артикул и штрихкод ищем по всему поддереву тега. Неймспейсы игнорируем (LocalName) —
        /// иначе файлы УПД, где теги с xmlns, не парсились бы.
        /// </summary>
        private static List<ImportLine> ParseEdo(string path)
        {
            var list = new List<ImportLine>();
            byte[] raw = File.ReadAllBytes(path);
            // Кодировку берём из заголовка файла, если она там указана.
            string decl = System.Text.Encoding.ASCII.GetString(raw, 0, Math.Min(raw.Length, 300)).ToLowerInvariant();
            string text = (decl.Contains("windows-1251") || decl.Contains("cp1251"))
                ? Cp1251.GetString(raw)
                : ReadTextSmart(raw);
            XDocument d;
            try { d = XDocument.Parse(text); }
            catch { return list; }

            // Element names are compared as lowercase local names, so namespace and letter case do
            // not matter.
            foreach (var el in d.Descendants().Where(e => { string l = Loc(e.Name); return l == "сведтов" || l == "товар" || l == "строкатаблицы"; }))
            {
                // Значение атрибута тега по локальному имени
                string A(string name) { string key = name.ToLowerInvariant(); return el.Attributes().FirstOrDefault(w => Loc(w.Name) == key)?.Value ?? ""; }
                string nm = A("НаимТов");
                if (string.IsNullOrWhiteSpace(nm)) nm = A("Наименование");
                if (string.IsNullOrWhiteSpace(nm)) continue;
                // A zero from the first attribute, whether missing or really 0, falls back to the
                // alternative attribute name.
                double qty = Num(A("КолТов")); if (qty == 0) qty = Num(A("Количество"));
                double price = Num(A("ЦенаТов")); if (price == 0) price = Num(A("Цена"));
                string art = A("Артикул");
                string bar = "";
                // Артикул и ШК — в атрибутах вложенных элементов. Обходим ВСЁ поддерево тега, а не только его детей.
                foreach (var prop in el.Descendants().SelectMany(e => e.Attributes()))
                {
                    string k = Loc(prop.Name);
                    if (string.IsNullOrEmpty(art) && k == "артикул") art = prop.Value;
                    if (String.IsNullOrEmpty(bar) && (k.Contains("штрих") || k == "ean" || k == "gtin" || k.Contains("barcode")))
                        bar = prop.Value;
                }
                list.Add(new ImportLine { Name = nm.Trim(), Qty = qty, Price = price, Article = art.Trim(), Barcode = bar.Trim() });
            }
            return list;
        }
    }
}
