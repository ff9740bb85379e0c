using System.IO;
using System.Text.Json;

namespace PelmeVio;

/// <summary>
/// AppData as one JSON file under %AppData%/PelmeVio/. Every write goes to a temp file first and
/// then replaces the data file, so a crash never leaves half a file.
/// </summary>
public static class Storage
{
    public static string Dir { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelmeVio");

    public static string DataFile => Path.Combine(Dir, "data.json");
    public static string BackupDir => Path.Combine(Dir, "backups");

    /// <summary>How many backup copies are kept.</summary>
    public const int BackupsKept = 5;

    /// <summary>Text of the last failed write; null after a good one.</summary>
    public static string? LastError { get; private set; }

    /// <summary>The backup that Load fell back to when the data file was unreadable.</summary>
    public static string? RestoredFrom { get; private set; }

    static readonly object Gate = new();
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static AppData Load()
    {
        RestoredFrom = null;
        lock (Gate)
        {
            if (!File.Exists(DataFile)) return new AppData();
            if (TryRead(DataFile) is { } d) return d;
            var copies = Directory.Exists(BackupDir)
                ? Directory.GetFiles(BackupDir, "data-*.json").OrderByDescending(f => f, StringComparer.Ordinal)
                : Enumerable.Empty<string>();
            foreach (var f in copies)
                if (TryRead(f) is { } b) { RestoredFrom = f; return b; }
            return new AppData();
        }
    }

    static AppData? TryRead(string path)
    {
        try { return JsonSerializer.Deserialize<AppData>(File.ReadAllText(path), Json); }
        catch { return null; }
    }

    public static void Save(AppData d)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var tmp = DataFile + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(d, Json));
                File.Move(tmp, DataFile, true);
                LastError = null;
            }
            catch (Exception ex)
            {
                LastError = "Не удалось сохранить данные: " + ex.Message;
            }
        }
    }

    /// <summary>Writes at once; called when the program closes.</summary>
    public static void Flush(AppData d) => Save(d);

    /// <summary>Copies the data file into backups/ and keeps the newest few copies.</summary>
    public static void Backup()
    {
        lock (Gate)
        {
            try
            {
                if (!File.Exists(DataFile) || TryRead(DataFile) == null) return;
                Directory.CreateDirectory(BackupDir);
                File.Copy(DataFile, Path.Combine(BackupDir, "data-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".json"), true);
                foreach (var old in Directory.GetFiles(BackupDir, "data-*.json").OrderByDescending(f => f, StringComparer.Ordinal).Skip(BackupsKept))
                    File.Delete(old);
            }
            catch (Exception ex) { App.Log(ex); }
        }
    }
}
