using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Nordedex.Tests;

// Menyajikan stubs/lklas di / dan di /lms/ pada port loopback, seperti server statis sekolah.
public sealed class LklasServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Origin { get; }

    public LklasServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Origin = $"http://localhost:{port}";
        _listener.Prefixes.Add(Origin + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "lklas");
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var path = ctx.Request.Url!.AbsolutePath;
            if (path.StartsWith("/lms/", StringComparison.Ordinal)) path = path[4..];
            var file = Path.Combine(dir, path.TrimStart('/'));
            byte[]? body = null;
            if (File.Exists(file))
                body = File.ReadAllBytes(file);
            else if (path == "/lain/manifest.webmanifest") // manifest aplikasi lain
                body = Encoding.UTF8.GetBytes("{\"name\":\"Kasir\",\"short_name\":\"Kasir\",\"start_url\":\"/\"}");
            ctx.Response.StatusCode = body is null ? 404 : 200;
            if (body is not null) await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

public class LklasProbeTests : IClassFixture<LklasServer>
{
    private readonly LklasServer _server;

    public LklasProbeTests(LklasServer server) => _server = server;

    [Theory]
    [InlineData("")]
    [InlineData("/index.php")]
    [InlineData("/lms/ujian/")] // manifest di folder atasnya
    public async Task FindsLklasManifest(string path)
    {
        var (ok, message) = await Prefs.ProbeLklasAsync(_server.Origin + path);
        Assert.True(ok, message);
        Assert.Equal("LKLAS terdeteksi. Alamat ini bisa dipakai.", message);
    }

    [Theory]
    [InlineData("/kosong")] // tanpa manifest
    [InlineData("/lain")]   // manifest bukan LKLAS
    public async Task RefusesFolderWithoutLklasManifest(string path)
    {
        var (ok, message) = await Prefs.ProbeLklasAsync(_server.Origin + path);
        Assert.False(ok);
        Assert.StartsWith("Bukan aplikasi LKLAS.", message);
    }
}
