using PelmeVio;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PelmeVio.Tests;

/// <summary>Fresh App.Data and a temp data folder for each test; the tests share static state.</summary>
public abstract class TestEnv : IDisposable
{
    protected readonly string TempDir = Path.Combine(Path.GetTempPath(), "pelmevio-" + Guid.NewGuid().ToString("N"));

    protected TestEnv()
    {
        Directory.CreateDirectory(TempDir);
        Storage.Dir = TempDir;
        App.Data = new AppData();
    }

    public virtual void Dispose()
    {
        try { Directory.Delete(TempDir, true); } catch { }
    }

    protected string WriteFile(string name, byte[] bytes)
    {
        var p = Path.Combine(TempDir, name);
        File.WriteAllBytes(p, bytes);
        return p;
    }
}
