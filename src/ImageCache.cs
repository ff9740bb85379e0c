using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PelmeVio
{
    /// <summary>
    /// Uzak ürün görsellerini yerel diske indirip önbellekler. Önbellekteki öğe için
    /// ağ çıkışı sıfırdır.
    /// </summary>
    public static class ImageCache
    {
        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelmeVio", "imgcache");

        /// <summary>
        /// One client is shared by every download; a request over 20 seconds throws and EnsureAsync
        /// returns false.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        private static readonly ConcurrentDictionary<string, byte> _inflight = new ConcurrentDictionary<string, byte>();
        // Önbellek dosya indeksi: yok/var sınaması için IO yerine RAM'den bak.
        private static Dictionary<string, long> _files; // dosya yolu -> boyut

        static ImageCache()
        {
            // A failure here is ignored; Files() tries to create the folder again.
            try { Directory.CreateDirectory(Dir); } catch { }
        }

        private static string KeyFile(string url)
        {
            // The same URL always maps to the same file name: 40 hex characters plus ".img".
            byte[] h = SHA1.HashData(Encoding.UTF8.GetBytes(url));
            return Path.Combine(Dir, Convert.ToHexString(h) + ".img");
        }

        // WebP/AVIF dosyası WPF'e verilince "codec/çözücü eksik" düşer → UI'da X çıkar.
        // Yerelde PNG'ye dönüştür. IsWebp basit RIFF "WEBP" sınaması.
        private static bool IsWebp(byte[] b) =>
            b.Length >= 12 && b[0] == 0x52 && b[1] == 0x49 &&
            b[2] == 0x46 && b[3] == 0x46 && b[8] == 0x57 && b[9] == 0x45 &&
            b[10] == 0x42 && b[11] == 0x50;

        private static byte[] ToWpfFriendly(byte[] bytes)
        {
            // Only WebP bytes are converted; every other format is stored as downloaded.
            if (!IsWebp(bytes)) return bytes;
            try
            {
                using var ms = new MemoryStream(bytes);
                using var img = SixLabors.ImageSharp.Image.Load(ms);
                using var outMs = new MemoryStream();
                img.Save(outMs, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
                return outMs.ToArray();
            }
            catch { return bytes; } // dönüştürülemezse orijinal; UI yine de X gösterir
        }

        private static bool IsRemote(string url) =>
            !string.IsNullOrEmpty(url) && url.StartsWith("http", StringComparison.OrdinalIgnoreCase);

        // Önbellek klasöründeki dosya listesini bir kez indeksle — her kartta
        // File.Exists ile ayrı IO açmamak için.
        // İndirme/ekleme olunca InvalidateIndex ile yenilenir.
        private static Dictionary<string, long> Files()
        {
            // The folder is scanned once, and the result is reused until InvalidateIndex clears
            // it.
            if (_files != null) return _files;
            var d = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Directory.CreateDirectory(Dir);
                foreach (var f in Directory.EnumerateFiles(Dir))
                    try { d[f] = new FileInfo(f).Length; } catch { }
            }
            catch { }
            _files = d;
            return d;
        }

        public static void InvalidateIndex() { _files = null; }

        /// <summary>Önbellekte varsa yerel dosya yolunu döner, yoksa null.</summary>
        public static string Cached(string url)
        {
            // Empty or local paths come back unchanged, so Resolve passes them straight through.
            if (string.IsNullOrEmpty(url) || !IsRemote(url)) return url; // mevcut — dokunma
            try
            {
                var f = KeyFile(url);
                // A zero-length file counts as absent, so a truncated entry is never returned.
                if (Files().TryGetValue(f, out var size) && size > 0) return f;
            }
            catch { }
            return null;
        }

        /// <summary>Önbellekli yol varsa onu, yoksa orijinal adresi kullan; WPF binding için.</summary>
        public static string Resolve(string url) => Cached(url) ?? url;

        /// <summary>URL'yi önbelleğe indirir (zaten varsa no-op).</summary>
        public static async Task<bool> EnsureAsync(string url)
        {
            if (!IsRemote(url)) return false;
            var f = KeyFile(url);
            // Checks the disk, not the index, so files written since the index was built still
            // count as cached and are not downloaded again.
            try { if (File.Exists(f) && new FileInfo(f).Length > 0) return true; } catch { }
            // Aynı URL'yi paralel döngüde ikinci kez indirmeyi engelle.
            if (!_inflight.TryAdd(url, 0)) return false;
            try
            {
                var bytes = await Http.GetByteArrayAsync(url);
                if (bytes == null || bytes.Length == 0) return false;
                bytes = ToWpfFriendly(bytes); // WebP→PNG
                if (bytes.Length == 0) return false;
                // Benzersiz tmp adı: aynı anda iki indirme sabit ".tmp" sonekinde
                // çakışmasın.
                var tmp = f + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // Writing to a temp name first means the final .img path only appears with
                // complete content.
                await File.WriteAllBytesAsync(tmp, bytes);
                try { if (File.Exists(f)) File.Delete(f); } catch { }
                // File.Move without overwrite throws if the target exists, hence the delete first;
                // a throw here returns false and the temp file remains.
                File.Move(tmp, f);
                return true;
            }
            catch { return false; } // ağ yok / 404
            finally { _inflight.TryRemove(url, out _); }
        }

        /// <summary>Verilen torbadaki uzak URL'leri paralel (sınırlı) indirir.
        /// onEach: her URL'si başarıyla önbelleğe alındığında IO iş parçacığından
        /// çağrılır (çağıranlar UI güncellerken Dispatcher kullanmalı).</summary>
        public static async Task<int> PrefetchAsync(IEnumerable<string> urls, Action<string> onEach = null)
        {
            // Cached returns null only for remote URLs with no indexed file, so this keeps
            // uncached remote URLs once each; a stale index only causes an EnsureAsync disk check.
            var list = urls.Where(u => IsRemote(u) && Cached(u) == null).Distinct().ToList();
            if (list.Count == 0) return 0;
            int ok = 0;
            using var sem = new SemaphoreSlim(4); // eşzamanlı 4 indirme
            await Task.WhenAll(list.Select(async u =>
            {
                // Waiting here keeps at most four EnsureAsync calls, and so four downloads,
                // running at once.
                await sem.WaitAsync();
                try
                {
                    // EnsureAsync aynı URL zaten indiriliyorsa false döner → ok sayma.
                    if (await EnsureAsync(u))
                    {
                        // The lambdas run concurrently, so the counter needs an atomic increment.
                        Interlocked.Increment(ref ok);
                        onEach?.Invoke(u);
                    }
                }
                finally { sem.Release(); }
            }));
            // Clearing the index makes the next Files() call rescan the folder and see the new
            // downloads.
            if (ok > 0) InvalidateIndex(); // yeni inen dosyalar indeksle — lazım
            return ok;
        }
    }
}
