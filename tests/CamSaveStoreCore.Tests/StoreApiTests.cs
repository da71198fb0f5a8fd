/*
 * Tests clip storage and settings over HTTP through Harness, plus ClipStore and LanNetwork called
 * directly. Uploads are built by Clip, which puts the camera name and capture time in headers
 * beside the raw body. Each test then checks what the listing, content, status, delete and
 * settings routes report. The settings test also reads the autostart entry from disk, and the
 * retention test saves clips with back-dated capture times.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using CamSaveStore.Core.Cameras;

namespace CamSaveStore.Core.Tests;

public class StoreApiTests
{
    /// <summary>
    /// The capture time goes in X-Captured-At as Unix milliseconds and the camera name in X-Camera.
    /// The body bytes are what the content route later returns.
    /// </summary>
    static HttpContent Clip(byte[] bytes, string camera, DateTimeOffset at, string type = "video/mp4")
    {
        var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue(type);
        content.Headers.Add("X-Camera", camera);
        content.Headers.Add("X-Captured-At", at.ToUnixTimeMilliseconds().ToString());
        return content;
    }

    [Fact]
    public async Task UploadedClipIsListedFetchedCountedAndDeleted()
    {
        using var h = new Harness();
        var at = new DateTimeOffset(2026, 3, 4, 5, 6, 7, TimeSpan.Zero);
        byte[] bytes = [1, 2, 3, 4, 5];
        var req = new HttpRequestMessage(HttpMethod.Post, "api/clips") { Content = Clip(bytes, "Front Door", at) };
        using var saved = await h.Http.SendAsync(req);
        Assert.Equal(HttpStatusCode.Created, saved.StatusCode);
        // The returned path is the key used later for both content and delete.
        var path = JsonDocument.Parse(await saved.Content.ReadAsStringAsync()).RootElement.GetProperty("path").GetString()!;

        var all = await h.Json("api/clips");
        var clip = Assert.Single(all.EnumerateArray());
        Assert.Equal("Front Door", clip.GetProperty("camera").GetString());
        Assert.Equal(at.ToUnixTimeMilliseconds(), clip.GetProperty("capturedAt").GetInt64());
        // Filtering by the escaped camera name finds the clip, and another name finds none.
        Assert.Single((await h.Json("api/clips?camera=Front%20Door")).EnumerateArray());
        Assert.Empty((await h.Json("api/clips?camera=Garage")).EnumerateArray());

        Assert.Equal(bytes, await h.Content(path));
        var status = await h.Json("api/status");
        Assert.Equal(1, status.GetProperty("clips").GetInt32());
        // Status counts one clip and 5 bytes, the size of the uploaded body.
        Assert.Equal(5, status.GetProperty("usedByCamSaveBytes").GetInt64());

        using var deleted = await h.Http.DeleteAsync("api/clips?path=" + Uri.EscapeDataString(path));
        Assert.Equal(HttpStatusCode.NoContent, deleted.StatusCode);
        Assert.Empty((await h.Json("api/clips")).EnumerateArray());
        // Deleting the same path twice gives 204, then 404.
        using var again = await h.Http.DeleteAsync("api/clips?path=" + Uri.EscapeDataString(path));
        Assert.Equal(HttpStatusCode.NotFound, again.StatusCode);
    }

    [Fact]
    public async Task UploadIsRefusedWhenFreeSpaceIsBelowTheMinimum()
    {
        // 1 << 40 megabytes is about 1.1 million terabytes, far above the free space of a test
        // disk. The upload gets 507, and status reports that uploads are not accepted.
        using var h = new Harness(o => o.MinFreeMegabytes = 1L << 40);
        using var resp = await h.Http.PostAsync("api/clips", Clip([1, 2, 3], "Cam", DateTimeOffset.Now));
        Assert.Equal(HttpStatusCode.InsufficientStorage, resp.StatusCode);
        Assert.False((await h.Json("api/status")).GetProperty("acceptingUploads").GetBoolean());
    }

    [Fact]
    public async Task PingNamesTheStore()
    {
        using var h = new Harness(o => o.Name = "Shed store");
        var ping = await h.Json("api/ping");
        Assert.Equal("camsave-store", ping.GetProperty("service").GetString());
        Assert.Equal("Shed store", ping.GetProperty("name").GetString());
        Assert.Equal(h.Options.EnsureHubId(), ping.GetProperty("id").GetString());
    }

    [Fact]
    public async Task SettingsRoundTripMovesTheRootAndWritesAutostart()
    {
        var config = Harness.TempDir("xdg");
        // XDG_CONFIG_HOME is set for the whole process before the harness starts, so the autostart
        // entry lands under autostart in this temporary folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        var entry = Path.Combine(config, "autostart", "CamSaveStore.desktop");
        using var h = new Harness();
        var newRoot = Path.Combine(Harness.TempDir("moved"), "Recordings");

        // Asking to start with Windows writes a desktop entry naming this process, and the new
        // root is created at once.
        var (status, body) = await h.Post("api/settings", new { name = "Barn", root = newRoot, startWithWindows = true });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(newRoot, body.GetProperty("root").GetString());
        Assert.True(Directory.Exists(newRoot));
        Assert.Contains(Environment.ProcessPath!, File.ReadAllText(entry));
        var settings = await h.Json("api/settings");
        Assert.Equal("Barn", settings.GetProperty("name").GetString());
        Assert.True(settings.GetProperty("startWithWindows").GetBoolean());

        using var upload = await h.Http.PostAsync("api/clips", Clip([9], "Cam", DateTimeOffset.Now));
        // The next upload is the only file under the new root.
        Assert.StartsWith(newRoot, Directory.GetFiles(newRoot, "*", SearchOption.AllDirectories).Single());

        await h.Post("api/settings", new { startWithWindows = false });
        Assert.False(File.Exists(entry));

        (status, body) = await h.Post("api/settings", new { retentionDays = 7 });
        Assert.Equal(HttpStatusCode.PaymentRequired, status);
        Assert.Equal("pro", body.GetProperty("error").GetString());
        Assert.Equal(0, (await h.Json("api/settings")).GetProperty("retentionDays").GetInt32());
    }

    [Fact]
    public async Task ContentRefusesAPathThatLeavesTheRoot()
    {
        using var h = new Harness();
        // A file is placed next to the root, then requested once by a relative ../ path and once
        // by its absolute path. Both requests get 404.
        var outside = Path.Combine(Path.GetDirectoryName(h.Options.Root)!, "secret.mp4");
        File.WriteAllText(outside, "x");
        using var resp = await h.Http.GetAsync("api/clips/content?path=" + Uri.EscapeDataString("../secret.mp4"));
        Assert.Equal(HttpStatusCode.NotFound, resp.StatusCode);
        using var rooted = await h.Http.GetAsync("api/clips/content?path=" + Uri.EscapeDataString(outside));
        Assert.Equal(HttpStatusCode.NotFound, rooted.StatusCode);
    }

    [Fact]
    public void OnlyPrivateLinkLocalAndLoopbackAddressesAreLocal()
    {
        // The accepted samples come from 10/8, both ends of 172.16/12, 192.168/16, 169.254/16,
        // 127/8 and an IPv4 address mapped into IPv6. The refused ones are a public address,
        // addresses just outside 172.16/12 and 192.168/16, IPv6 loopback and IPv6 link-local.
        foreach (var ok in new[] { "10.1.2.3", "172.16.0.1", "172.31.255.254", "192.168.86.29", "169.254.1.1", "127.0.0.5", "::ffff:192.168.1.2" })
            Assert.True(LanNetwork.IsLocalAllowed(IPAddress.Parse(ok)), ok);
        foreach (var no in new[] { "8.8.8.8", "172.15.0.1", "172.32.0.1", "192.169.0.1", "::1", "fe80::1" })
            Assert.False(LanNetwork.IsLocalAllowed(IPAddress.Parse(no)), no);
    }

    [Fact]
    public async Task RetentionDeletesOnlyRecordingsOlderThanTheLimit()
    {
        var options = new StoreOptions { Root = Harness.TempDir("retention") };
        var store = new ClipStore(options);
        // One clip is 10 days old and one is 2 days old. The 7-day limit deletes only the older
        // one, and the jpeg that remains is listed as a photo.
        await store.SaveAsync("Cam", DateTimeOffset.Now.AddDays(-10), "video/mp4", new MemoryStream([1]));
        var recent = await store.SaveAsync("Cam", DateTimeOffset.Now.AddDays(-2), "image/jpeg", new MemoryStream([2]));

        Assert.Equal(1, store.DeleteOlderThan(7));
        var left = Assert.Single(store.List(null));
        Assert.Equal(recent.RelativePath, left.RelativePath);
        Assert.True(left.IsPhoto);
    }
}
