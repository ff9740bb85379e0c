using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelmeVio;

public class Category
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Наценка категории в процентах (режим магазина).</summary>
    public double MarkupPct { get; set; }
}

/// <summary>Услуга сервера; в каталоге становится карточкой через Product.FromService.</summary>
public class ServiceOffer
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public double? Price { get; set; }
    public string? Description { get; set; }
    public int? CategoryId { get; set; }
    public string? Unit { get; set; }
}

public class ModifierGroup
{
    public int Id { get; set; }
    public string? Name { get; set; }
    /// <summary>Нужно выбрать хотя бы один вариант.</summary>
    public bool Required { get; set; }
    public List<ModifierOption> Options { get; set; } = new();
}

/// <summary>Реквизиты точки с сервера — шапка чека.</summary>
public class StationRequisites
{
    public string? OrgName { get; set; }
    public string? Inn { get; set; }
    public string? Kpp { get; set; }
    public string? PointName { get; set; }
    public string? Address { get; set; }
    public string? Phone { get; set; }
}

public class AddrSuggest
{
    public string Value { get; set; } = "";
    public double? Lat { get; set; }
    public double? Lng { get; set; }
}

/// <summary>Остаток товара на складе сервера.</summary>
public class StationStockRow
{
    public int ProductId { get; set; }
    public double Qty { get; set; }
}

public class LoginReq
{
    public string Login { get; set; } = "";
    public string Password { get; set; } = "";
    public int? ShopId { get; set; }
}

/// <summary>Reads a bool sent as true/false, 0/1 or "1"/"true"/"0"/"false".</summary>
public class FlexibleBoolConverter : JsonConverter<bool>
{
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.TokenType switch
    {
        JsonTokenType.True => true,
        JsonTokenType.False or JsonTokenType.Null => false,
        JsonTokenType.Number => reader.TryGetDouble(out var n) && n != 0,
        JsonTokenType.String => (reader.GetString() ?? "").Trim().ToLowerInvariant() is "1" or "true",
        _ => throw new JsonException("Ожидалось логическое значение"),
    };

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options) => writer.WriteBooleanValue(value);
}

/// <summary>Строка отчёта о прибыли.</summary>
public class ProfitRow
{
    public string Name { get; set; } = "";
    public string Col1 { get; set; } = "";
    public string Col2 { get; set; } = "";
    public string CostText { get; set; } = "";
    public string ProfitText { get; set; } = "";
    public string MarginText { get; set; } = "";
    public bool Good { get; set; }
}

public enum MarkVerdict { Off, Allowed, Denied, Unknown }

/// <summary>
/// PINs are stored as a salted PBKDF2 hash "pbkdf2$iterations$salt$hash". Verify still accepts a
/// plain PIN stored before hashing.
/// </summary>
public static class PinSecurity
{
    const string Tag = "pbkdf2";
    const int Iterations = 10000;

    public static string Hash(string pin)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return Tag + "$" + Iterations + "$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(Derive(pin, salt, Iterations));
    }

    static byte[] Derive(string pin, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, iterations, HashAlgorithmName.SHA256, 32);

    public static bool IsHashed(string? stored)
    {
        var p = (stored ?? "").Split('$');
        return p.Length == 4 && p[0] == Tag && int.TryParse(p[1], out _);
    }

    public static bool Verify(string? stored, string? entered)
    {
        if (string.IsNullOrEmpty(stored) || string.IsNullOrEmpty(entered)) return false;
        if (!IsHashed(stored))
            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(stored), Encoding.UTF8.GetBytes(entered));
        var p = stored.Split('$');
        try
        {
            var salt = Convert.FromBase64String(p[2]);
            var want = Convert.FromBase64String(p[3]);
            return CryptographicOperations.FixedTimeEquals(Derive(entered, salt, int.Parse(p[1])), want);
        }
        catch (FormatException) { return false; }
    }
}

/// <summary>Local store of catalogue entities edited at the desk.</summary>
public static class Db
{
    public static class Categories
    {
        /// <summary>Stores the category's markup where Pricing reads it and updates the cached menu.</summary>
        public static void Upsert(Category c)
        {
            var d = App.Data;
            if (c.MarkupPct != 0) d.CategoryMarkup[c.Id] = c.MarkupPct;
            else d.CategoryMarkup.Remove(c.Id);
            if (d.Menu != null)
            {
                var i = d.Menu.Categories.FindIndex(x => x.Id == c.Id);
                if (i >= 0) d.Menu.Categories[i] = c; else d.Menu.Categories.Add(c);
            }
            Storage.Save(d);
        }
    }
}

/// <summary>Changes that go to the server through the queues FlushOutbox sends.</summary>
public static class Queues
{
    public static void EnqueueCategory(Category c)
    {
        App.Data.AuditOutbox.Add(new PendingAudit
        {
            Action = "category_markup",
            Amount = c.MarkupPct,
            Note = "Наценка категории «" + c.Name + "» (#" + c.Id + "): " + c.MarkupPct + "%",
        });
        Storage.Save(App.Data);
    }
}

/// <summary>Promotions of the current sale for the receipt.</summary>
public static class PosPromo
{
    /// <summary>Applied promotions printed on the next receipt; the printer clears it.</summary>
    public static string? ReceiptNote { get; set; }
}
