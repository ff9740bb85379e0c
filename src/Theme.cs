/*
 * Holds one colour theme and UI density for the whole process. Apply normalises the saved
 * settings, picks a palette, builds a lookup from fixed source hex colours to that palette's
 * colours, fills the static brushes and writes application-wide brush resources. Apply takes
 * effect only once, and NeedsRestart reports when the saved settings no longer match what was
 * applied. Hex and Col then pass hard-coded hex strings through the lookup, so colours written
 * against the dark values follow the chosen skin.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace PelmeVio;

public static class Theme
{
    /// <summary>
    /// Skins and SkinNames are parallel by index, as are Densities and DensityNames; Norm returns
    /// an entry from the first array of a pair.
    /// </summary>
    public static readonly string[] Skins = { "dark", "light", "contrast", "night" };
    public static readonly string[] SkinNames = { "Тёмная — как сейчас", "Светлая — для яркого зала", "Контраст — крупно и чётко", "Ночная смена — приглушённая" };
    public static readonly string[] Densities = { "compact", "normal", "touch" };
    public static readonly string[] DensityNames = { "Компактно — больше товаров на экране", "Обычно", "Крупно — для сенсорного экрана" };

    /// <summary>
    /// These stay at their initial values until Apply runs.
    /// </summary>
    public static string Skin { get; private set; } = "dark";
    public static string Density { get; private set; } = "normal";

    public static bool Touch => Density == "touch";

    /// <summary>
    /// Compact shrinks the catalogue to 88 percent; normal and touch keep full size.
    /// </summary>
    public static double CatalogScale => Density == "compact" ? 0.88 : 1.0;

    /// <summary>
    /// Placeholder brushes used before Apply; Apply replaces them with frozen palette brushes.
    /// </summary>
    public static Brush Ink { get; private set; } = Brushes.White;
    public static Brush Dim { get; private set; } = Brushes.Gray;
    public static Brush OnAccent { get; private set; } = Brushes.White;
    public static Brush Bg { get; private set; } = Brushes.Black;
    public static Brush BgElev { get; private set; } = Brushes.DimGray;
    public static Brush Ink2 { get; private set; } = Brushes.Gray;
    public static Brush Ink3 { get; private set; } = Brushes.Gray;
    public static Brush Accent { get; private set; } = Brushes.Orange;
    public static Brush Border { get; private set; } = Brushes.Gray;

    /// <summary>
    /// Set by the first Apply and never cleared, so the theme stays fixed for the life of the
    /// process.
    /// </summary>
    public static bool Locked { get; private set; }

    /// <summary>
    /// Returns false before Apply. After it, returns true when the normalised saved skin or density
    /// differs from the one in force, for example UiTheme "Light" while Skin is "dark".
    /// </summary>
    public static bool NeedsRestart(AppData d)
    {
        if (!Locked) return false;
        // When UiDensity is missing or unknown, density falls back to touch if TouchMode is true
        // and to normal otherwise; this matches Apply, so the two compute the same value.
        return Norm(d?.UiTheme, Skins, "dark") != Skin
            || Norm(d?.UiDensity, Densities, d?.TouchMode == true ? "touch" : "normal") != Density;
    }

    public static void Apply(AppData d)
    {
        if (Locked) return;
        // Locked is set before anything else, so a later call returns at once even if this one
        // stops early for lack of an Application.
        Locked = true;

        Skin = Norm(d?.UiTheme, Skins, "dark");
        Density = Norm(d?.UiDensity, Densities, d?.TouchMode == true ? "touch" : "normal");

        // Pals has an entry for every value in Skins, so the dark fallback acts only as a guard.
        var p = Pals.TryGetValue(Skin, out var q) ? q : Pals["dark"];
        _map = BuildMap(p);
        // Brushes cached before this point were built with the previous lookup, which is empty
        // before the first Apply, so they are dropped.
        _cache.Clear();

        Ink = Frozen(p.Text);
        Dim = Frozen(p.Text2);
        OnAccent = Frozen(p.OnAcc);
        // Ink2 shares the Dim brush instance rather than getting its own.
        Bg = Frozen(p.Dialog); BgElev = Frozen(p.Raised); Ink2 = Dim; Ink3 = Frozen(p.Text3);
        Accent = Frozen(p.Acc); Border = Frozen(p.Line);

        // Without a running Application the static brushes are still set, but no resources are
        // written.
        var r = Application.Current?.Resources;
        if (r is null) return;
        Set(r, "B.Base", p.Base);       Set(r, "B.Surface", p.Surface);   Set(r, "B.Raised", p.Raised);
        Set(r, "B.Hover", p.Hover);     Set(r, "B.Active", p.Active);
        Set(r, "B.Border", p.Line);     Set(r, "B.BorderStrong", p.LineStrong);
        Set(r, "B.TextPrimary", p.Text); Set(r, "B.TextSecondary", p.Text2); Set(r, "B.TextMuted", p.Text3);
        Set(r, "B.Accent", p.Acc);      Set(r, "B.AccentHover", p.AccHover); Set(r, "B.AccentPressed", p.AccPress);
        Set(r, "B.Success", p.Ok);      Set(r, "B.Danger", p.Bad);        Set(r, "B.Info", p.Info); Set(r, "B.Warning", p.Warn);
        Set(r, "B.OverlayHover", p.OverlayHover); Set(r, "B.OverlayPress", p.OverlayPress);
    }

    /// <summary>
    /// Empty or whitespace input yields Ink. Other strings are cached by their text,
    /// case-insensitively, so "#F2811C" and "F2811C" get separate entries.
    /// </summary>
    public static Brush Hex(string h)
    {
        if (string.IsNullOrWhiteSpace(h)) return Ink;
        if (_cache.TryGetValue(h, out var hit)) return hit;
        var b = Frozen(Translate(h));
        _cache[h] = b;
        return b;
    }

    // -- skin translation -----------------------------------------------------------------------
    private static Dictionary<string, string> _map = new(StringComparer.OrdinalIgnoreCase);

    private static readonly Dictionary<string, Brush> _cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Unlike Hex, builds no brush and uses no cache.
    /// </summary>
    public static Color Col(string h) => Parse(Translate(h));

    private static string Translate(string h)
    {
        var x = h.TrimStart('#');
        if (x.Length == 8) x = x[2..]; // alpha would read as part of the colour
        // Only a six-digit form found in the lookup is replaced. Anything else, including named
        // colours and three-digit forms, is returned unchanged with its '#'. Example: "#FFF2811C"
        // becomes "F2811C", which maps to Acc and gives "#B54D09" under the light skin, so any
        // alpha in the input is lost.
        return x.Length == 6 && _map.TryGetValue(x, out var n) ? n : h;
    }

    /// <summary>
    /// Keys are six-digit hex without '#', and several keys can map to the same palette role; for
    /// example 0e1116, 0f1115 and 10131a all become Base.
    /// </summary>
    private static Dictionary<string, string> BuildMap(Pal p) => new(StringComparer.OrdinalIgnoreCase)
    {
        ["0e1116"] = p.Base,    ["161a22"] = p.Surface, ["1c212b"] = p.Raised,  ["232a36"] = p.Hover,
        ["2b3340"] = p.Active,  ["2a3038"] = p.Line,    ["3a4250"] = p.LineStrong,
        ["f2f4f8"] = p.Text,    ["9aa3b2"] = p.Text2,   ["6b7382"] = p.Text3,
        ["f2811c"] = p.Acc,     ["ff9233"] = p.AccHover,["d86e12"] = p.AccPress,
        ["3fb46b"] = p.Ok,      ["e5484d"] = p.Bad,     ["3b82f6"] = p.Info,    ["e0a23b"] = p.Warn,

        ["1e222b"] = p.Field,   ["2a2f3a"] = p.FieldLine, ["171a21"] = p.Dialog, ["14171d"] = p.Nav,
        ["f06a1f"] = p.Acc,     ["f0a81b"] = p.Warn,    ["3fd07e"] = p.Ok,      ["e6e9ef"] = p.Text,
        ["1f7a44"] = p.Ok,      ["2563eb"] = p.Info,
        ["c9d1dc"] = p.Text2,
        ["7a828f"] = p.Text3,

        ["0f1115"] = p.Base, ["10131a"] = p.Base, ["14181f"] = p.Dialog,

        ["1a1d24"] = p.Field,  ["20242e"] = p.Active, ["222834"] = p.Hover,
        ["1c2230"] = p.Raised, ["23272f"] = p.Line,

        ["0f2e1c"] = p.OkBg, ["3a2410"] = p.WarnBg, ["241a1d"] = p.BadBg,
        ["5a2a2f"] = p.BadLine, ["e5847f"] = p.BadInk,
    };

    // -- guards ---------------------------------------------------------------------------------

    private static void Set(ResourceDictionary r, string key, string hex) => r[key] = Frozen(hex);

    private static SolidColorBrush Frozen(string hex)
    {
        var b = new SolidColorBrush(Parse(hex));
        // A frozen brush is immutable, so the shared static and cached instances cannot be changed
        // by callers and can be used from other threads.
        b.Freeze();
        return b;
    }

    private static Color Parse(string hex)
    {
        try { return (Color)ColorConverter.ConvertFromString(hex); }
        catch { return Colors.Magenta; } // loudly wrong, not silently black
    }

    /// <summary>
    /// Matches case-insensitively but returns the spelling from allowed, so "DARK" becomes "dark"
    /// and later comparisons with == succeed.
    /// </summary>
    private static string Norm(string v, string[] allowed, string fallback)
    {
        if (string.IsNullOrWhiteSpace(v)) return fallback;
        foreach (var a in allowed)
            if (string.Equals(a, v, StringComparison.OrdinalIgnoreCase)) return a;
        return fallback;
    }

    /// <summary>
    /// Only night sets OnAcc, and dark sets neither overlay, so those values come from the Pal
    /// defaults.
    /// </summary>
    private static readonly Dictionary<string, Pal> Pals = new(StringComparer.OrdinalIgnoreCase)
    {
        ["dark"] = new Pal {
            Base="#0E1116", Surface="#161A22", Raised="#1C212B", Hover="#232A36",
            Active="#2B3340", Line="#2A3038", LineStrong="#3A4250",
            Text="#F2F4F8", Text2="#9AA3B2", Text3="#6B7382",
            Acc="#F2811C", AccHover="#FF9233", AccPress="#D86E12",
            Ok="#3FB46B", Bad="#E5484D", Info="#3B82F6", Warn="#E0A23B",
            Field="#1E222B", FieldLine="#2A2F3A", Dialog="#171A21", Nav="#14171D",
            OkBg="#0F2E1C", WarnBg="#3A2410", BadBg="#241A1D", BadLine="#5A2A2F", BadInk="#E5847F" },
        ["light"] = new Pal {
            Base="#EEF0F3", Surface="#FFFFFF", Raised="#FFFFFF", Hover="#E7EBF0",
            Active="#DBE1E9", Line="#DCE0E6", LineStrong="#BFC7D2",
            Text="#14181F", Text2="#5B6472", Text3="#7F8998",
            Acc="#B54D09", AccHover="#CB570B", AccPress="#8F3D07",
            Ok="#177A42", Bad="#C0242A", Info="#1B5CC4", Warn="#94640A",
            Field="#FFFFFF", FieldLine="#D5DAE1", Dialog="#F4F6F8", Nav="#EDEFF3",
            OverlayHover="#14000000", OverlayPress="#22000000",
            OkBg="#E3F4E9", WarnBg="#FDF3E9", BadBg="#FBE8E8", BadLine="#EEC0C0", BadInk="#A81E22" },
        ["contrast"] = new Pal { Base="#FFFFFF", Surface="#FFFFFF", Raised="#FFFFFF", Hover="#E9E9E9", Active="#DADADA",
            Line="#111111", LineStrong="#000000",
            Text="#000000", Text2="#2E2E2E", Text3="#4A4A4A",
            Acc="#B8320B", AccHover="#D33B0D", AccPress="#8E2608",
            Ok="#0B6B30", Bad="#B10E13", Info="#0B3FA8", Warn="#8A5A00",
            Field="#FFFFFF", FieldLine="#111111", Dialog="#FFFFFF", Nav="#F2F2F2",
            OverlayHover="#18000000", OverlayPress="#2C000000",
            OkBg="#FFFFFF", WarnBg="#FFFFFF", BadBg="#FFFFFF", BadLine="#B10E13", BadInk="#B10E13" },
        ["night"] = new Pal {
            Base="#07080A", Surface="#0D0F13", Raised="#12151A", Hover="#181C22", Active="#20242B",
            Line="#1B1F26", LineStrong="#2A2F38",
            Text="#D3CFC6", Text2="#8A8579", Text3="#6E6A60",
            Acc="#C8862A", AccHover="#DE9A38", AccPress="#A66C1E",
            Ok="#5FA271", Bad="#C86165", Info="#5C82B4", Warn="#C1953E",
            Field="#12151A", FieldLine="#1B1F26", Dialog="#0A0C0F", Nav="#07080A",
            OverlayHover="#18FFFFFF", OverlayPress="#33000000",
            OkBg="#0C1912", WarnBg="#1D1409", BadBg="#190F10", BadLine="#3E2123", BadInk="#BE8A88",
            OnAcc="#17140E" }
    };

    private sealed class Pal
    {
        public string Base = "", Surface = "", Raised = "", Hover = "", Active = "";
        public string Line = "", LineStrong = "";
        public string Text = "", Text2 = "", Text3 = "";
        public string Acc = "", AccHover = "", AccPress = "";
        public string Ok = "", Bad = "", Info = "", Warn = "";
        public string Field = "", FieldLine = "", Dialog = "", Nav = "";
        public string OkBg = "", WarnBg = "", BadBg = "", BadLine = "", BadInk = "";
        /// <summary>
        /// Defaults used by any palette that does not set these fields.
        /// </summary>
        public string OverlayHover = "#22FFFFFF", OverlayPress = "#33000000";
        public string OnAcc = "#FFFFFF";
    }
}
