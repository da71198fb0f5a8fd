using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CamSaveStore.Core.Tests;

/// <summary>
/// The store as the program joins it: a HubRunner on a free loopback port, with a temporary
/// recordings root. StoreOptions.DataDir is process-wide, so every test shares the one that
/// test.sh gives (or a temporary one) and tests run one at a time.
/// </summary>
internal sealed class Harness : IDisposable
{
    static Harness()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CAMSAVE_DATA_DIR")))
            Environment.SetEnvironmentVariable("CAMSAVE_DATA_DIR", TempDir("data"));
    }

    public StoreOptions Options { get; }
    public HubRunner Runner { get; }
    public HttpClient Http { get; }

    public Harness(Action<StoreOptions>? configure = null, int? port = null, string platform = "linux")
    {
        Options = new StoreOptions { HttpPort = port ?? FreePort(), Root = TempDir("root") };
        configure?.Invoke(Options);
        Runner = new HubRunner(Options, platform);
        Runner.Start();
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Options.HttpPort}/") };
    }

    public static string TempDir(string what)
    {
        var dir = Path.Combine(Path.GetTempPath(), $"camsave-test-{what}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static int FreePort()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    public async Task<JsonElement> Json(string path)
    {
        using var resp = await Http.GetAsync(path);
        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        return await resp.Content.ReadFromJsonAsync<JsonElement>();
    }

    public async Task<(HttpStatusCode Status, JsonElement Body)> Post(string path, object? body = null)
    {
        using var resp = await Http.PostAsync(path, body is null ? null : JsonContent.Create(body));
        var text = await resp.Content.ReadAsStringAsync();
        return (resp.StatusCode, text.Length > 0 ? JsonDocument.Parse(text).RootElement.Clone() : default);
    }

    /// <summary>A recording's bytes, by its path below the root.</summary>
    public Task<byte[]> Content(string path) => Http.GetByteArrayAsync("api/clips/content?path=" + Uri.EscapeDataString(path));

    /// <summary>Polls until the condition holds, or fails after the timeout.</summary>
    public static async Task Until(Func<Task<bool>> condition, int seconds = 15, string what = "condition")
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > end) Assert.Fail("timed out waiting for " + what);
            await Task.Delay(200);
        }
    }

    public void Dispose()
    {
        Http.Dispose();
        Runner.Dispose();
    }
}
