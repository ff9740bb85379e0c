/*
 * Converts between bytes and strings through a 256-entry char table built once at type load, so
 * Windows-1251 text can be read and written without the CodePages encoding provider. GetString
 * maps each byte straight through the table. GetBytes goes the other way: it passes ASCII through
 * unchanged and, on first use, builds a reverse dictionary from the same table.
 */
using System.Collections.Generic;
using System.Text;

namespace PelmeVio
{
    /// <summary>Дешёвая таблица Windows-1251 без CodePages (для старых касс/накладных)</summary>
    public static class Cp1251
    {
        public static string GetString(byte[] b)
        {
            var sb = new StringBuilder(b.Length);
            // Each byte becomes one char, so the result length always equals the input length, and
            // every byte value 0..255 has an entry.
            foreach (var x in b) sb.Append(Map[x]);
            return sb.ToString();
        }

        private static System.Collections.Generic.Dictionary<char, byte>? _rev;
        /// <summary>Обратное отображение для записи 1251-байтов</summary>
        public static byte[] GetBytes(string s)
        {
            var b = new byte[s.Length];
            // The output has one byte per UTF-16 char. A char not found in the table, including
            // each half of a surrogate pair, becomes '?'.
            for (int i = 0; i < s.Length; i++) b[i] = ToByte(s[i]);
            return b;
        }
        private static byte ToByte(char c)
        {
            if (c < 128) return (byte)c;
            if (_rev == null) _rev = BuildRev();
            return _rev.TryGetValue(c, out var v) ? v : (byte)0x3F;   // прочее --> '?'
        }
        private static System.Collections.Generic.Dictionary<char, byte> BuildRev()
        {
            var r = new System.Collections.Generic.Dictionary<char, byte>();
            // Where the table holds the same char at more than one index, the lowest index is
            // kept. Example: 'А' (U+0410) maps back to 0xC0, set by the 0xC0..0xFF loop.
            for (int i = 0; i < 256; i++) if (!r.ContainsKey(Map[i])) r[Map[i]] = (byte)i;   // первое совпадение
            return r;
        }

        private static readonly char[] Map = Build();
        private static char[] Build()
        {
            var t = new char[256];
            for (int i = 0; i < 128; i++) t[i] = (char)i;
            // 0xC0..0xFF -> А..я по порядку
            for (int i = 0xC0; i <= 0xFF; i++) t[i] = (char)(0x0410 + (i - 0xC0));
            // Cp1251 расширенный диапазон 0x80..0xBF
            int[] ext = {
                0x0402, 0x0403, 0x201A, 0x0453, 0x201E, 0x2026, 0x2020, 0x2021,
                0x20AC, 0x2030, 0x0409, 0x2039, 0x040A, 0x040C, 0x040B, 0x040F,
                0x0452, 0x2018, 0x2019, 0x201C, 0x201D, 0x2022, 0x2013, 0x2014,
                0x003F, 0x2122, 0x0459, 0x203A, 0x045A, 0x045C, 0x045B, 0x045F,
                0x00A0, 0x040E, 0x045E, 0x0408, 0x00A4, 0x0490, 0x00A6, 0x00A7,
                0x0401, 0x00A9, 0x0404, 0x00AB, 0x00AC, 0x00AD, 0x00AE, 0x0407,
                0x00B0, 0x00B1, 0x0406, 0x0456, 0x0491, 0x00B5, 0x00B6, 0x00B7,
                0x0451, 0x2116, 0x0454, 0x00BB, 0x0458, 0x0405, 0x0455, 0x0457
            };
            for (int i = 0; i < 64; i++) t[0x80 + i] = (char)ext[i];
            return t;
        }
    }
}
