/*
 * Each test gets a stub server seeded from seed.json, with uploads kept under the test's temp
 * folder. It listens on a loopback port chosen at start, and Api plus both marking URLs are
 * pointed at its address.
 */
using Xunit;
using Microsoft.AspNetCore.Builder;
using MimetoServer;
using PelmeVio;

namespace PelmeVio.Tests;

/// <summary>A fresh stand-in server on a free loopback port for each test, with Api and the marking URLs pointed at it.</summary>
public abstract class ServerEnv : TestEnv
{
    protected readonly Stub Server;
    protected readonly string Url;
    readonly WebApplication _app;

    protected ServerEnv()
    {
        Server = Stub.FromFile(Path.Combine(AppContext.BaseDirectory, "seed.json"));
        Server.UploadsDir = Path.Combine(TempDir, "uploads");
        // Port 0 lets the OS pick a free port, so the real address is read back only after
        // StartAsync.
        _app = Stub.Build(new[] { "--urls", "http://127.0.0.1:0" }, Server);
        _app.StartAsync().GetAwaiter().GetResult();
        Url = Stub.Address(_app);
        Api.BaseUrl = Url;
        // Api is static, so a token left by an earlier test is cleared here.
        Api.Token = null;
        App.Data.MarkOnlineUrl = Url + "/api/v4/true-api/codes/check";
        App.Data.MarkLocalUrl = Url;
    }

    protected async Task LoginAsync(int shopId = 1)
    {
        var r = await Api.LoginAsync("demo@mimeto.test", "demo123", shopId);
        Assert.True(r.Ok, r.Error);
        // Later Api calls authenticate with this token; the assertion reports r.Error on failure.
        Api.Token = r.Data!.Token;
    }

    /// <summary>A loopback URL on which nothing listens.</summary>
    protected static string ClosedUrl()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        // Stopping releases the port, so the returned URL has no listener.
        l.Stop();
        return "http://127.0.0.1:" + port;
    }

    public override void Dispose()
    {
        // The server stops before base.Dispose deletes the temp folder holding its uploads.
        _app.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)_app).Dispose();
        base.Dispose();
    }
}
