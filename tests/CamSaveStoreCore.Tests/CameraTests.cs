using System.Net;
using System.Text;
using System.Text.Json;
using CamSaveStore.Core.Cameras;
using CamSaveStore.Stubs;

namespace CamSaveStore.Core.Tests;

/// <summary>Camera jobs through the API, against the stand-in cameras on loopback addresses.</summary>
public class CameraTests
{
    static ZgpCameraStandIn Camera(string address, string uid, int port)
    {
        var cam = new ZgpCameraStandIn(address, uid, "8888", port);
        cam.Start();
        return cam;
    }

    static async Task<JsonElement> CameraStatus(Harness h, string uid) =>
        (await h.Json("api/cameras")).EnumerateArray().FirstOrDefault(c => c.GetProperty("uid").GetString() == uid);

    static Task WaitFor(Harness h, string uid, string state) => Harness.Until(async () =>
        (await CameraStatus(h, uid)) is { ValueKind: JsonValueKind.Object } c && c.GetProperty("state").GetString() == state
        && (state != "Live" || c.GetProperty("live").GetBoolean()), 20, $"{uid} {state}");

    static async Task<string> AddByIp(Harness h, string host)
    {
        var (status, body) = await h.Post("api/cameras/pair-ip", new { host });
        Assert.Equal(HttpStatusCode.OK, status);
        return body.GetProperty("uid").GetString()!;
    }

    static int Count(byte[] file, string tag) =>
        Enumerable.Range(0, file.Length - 3).Count(i => file.AsSpan(i, 4).SequenceEqual(Encoding.ASCII.GetBytes(tag)));

    [Fact]
    public async Task DiscoveryFindsTheCameraAtTheHotspotAddressByItself()
    {
        using var cam = Camera(CameraDiscovery.HotspotHost, "CAM-HOT", 62500);
        using var h = new Harness();
        await WaitFor(h, "CAM-HOT", "Live");
    }

    [Fact]
    public async Task AddedByIpTheCameraIsLiveAndRecordsAClipWithFramesAndSound()
    {
        using var cam = Camera("127.0.0.11", "CAM-0011", 62511);
        using var h = new Harness();
        Assert.Equal("CAM-0011", await AddByIp(h, "127.0.0.11"));
        await WaitFor(h, "CAM-0011", "Live");

        var snapshot = await h.Http.GetByteArrayAsync("api/cameras/CAM-0011/snapshot");
        Assert.Equal([0xFF, 0xD8], snapshot[..2]);
        await Harness.Until(async () => (await CameraStatus(h, "CAM-0011")).GetProperty("sound").GetBoolean(), what: "sound");

        Assert.Equal(HttpStatusCode.OK, (await h.Post("api/cameras/CAM-0011/record?on=true")).Status);
        // The live view gets each frame as it is recorded, so seven parts (the first may be the
        // snapshot) mean six recorded frames, however slowly this machine runs.
        using (var live = await h.Http.GetStreamAsync("api/cameras/CAM-0011/stream"))
        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
        {
            var seen = new StringBuilder();
            var buffer = new byte[1 << 16];
            while (seen.ToString().Split("--camsaveframe").Length <= 7)
            {
                var read = await live.ReadAsync(buffer, timeout.Token);
                Assert.True(read > 0, "the live view ended");
                seen.Append(Encoding.Latin1.GetString(buffer, 0, read));
            }
        }
        var (_, stopped) = await h.Post("api/cameras/CAM-0011/record?on=false");
        var saved = stopped.GetProperty("saved").GetString();

        var clip = Assert.Single((await h.Json("api/clips?camera=CAM-0011")).EnumerateArray());
        Assert.Equal(saved, clip.GetProperty("name").GetString());
        var avi = await h.Content(clip.GetProperty("path").GetString()!);
        Assert.True(Count(avi, "00dc") >= 2 * 5, "frames");
        Assert.True(Count(avi, "01wb") > 0, "sound");
    }

    [Fact]
    public async Task CardRecordingIsCopiedRebuiltAndSaved()
    {
        using var cam = Camera("127.0.0.12", "CAM-0012", 62512);
        using var h = new Harness();
        await AddByIp(h, "127.0.0.12");
        await WaitFor(h, "CAM-0012", "Live");

        Assert.Equal(HttpStatusCode.OK, (await h.Post("api/cameras/CAM-0012/card/refresh")).Status);
        string? name = null;
        await Harness.Until(async () =>
        {
            var card = await h.Json("api/cameras/CAM-0012/card");
            name = card.GetProperty("loaded").GetBoolean() && card.GetProperty("files").GetArrayLength() > 0
                ? card.GetProperty("files")[0].GetProperty("name").GetString() : null;
            return name is not null;
        }, what: "card listing");

        var (_, started) = await h.Post("api/cameras/CAM-0012/card/copy?name=" + name);
        Assert.True(started.GetProperty("ok").GetBoolean());
        JsonElement copy = default;
        await Harness.Until(async () =>
        {
            copy = (await h.Json("api/cameras/CAM-0012/card")).GetProperty("copy");
            return copy.GetProperty("state").GetString() is "saved" or "failed";
        }, 30, "card copy");
        Assert.Equal("saved", copy.GetProperty("state").GetString());

        var path = copy.GetProperty("saved").GetString()!;
        Assert.Contains((await h.Json("api/clips")).EnumerateArray(), c => c.GetProperty("path").GetString() == path);
        var avi = await h.Content(path);
        Assert.Equal(2 * 20, Count(avi, "00dc"));   // 4 s at 5 fps, each frame indexed in idx1
    }

    [Fact]
    public async Task ControlReachesTheCamera()
    {
        using var cam = Camera("127.0.0.13", "CAM-0013", 62513);
        var heard = new List<string>();
        cam.Log += line => { lock (heard) heard.Add(line); };
        using var h = new Harness();
        await AddByIp(h, "127.0.0.13");
        await WaitFor(h, "CAM-0013", "Live");

        Assert.Equal(HttpStatusCode.OK, (await h.Post("api/cameras/CAM-0013/control?setting=brightness&value=70")).Status);
        await Harness.Until(() => { lock (heard) return Task.FromResult(heard.Contains("brightness 70")); }, what: "brightness");
        Assert.Equal(HttpStatusCode.NotFound, (await h.Post("api/cameras/CAM-0013/control?setting=nonsense")).Status);
    }

    [Fact]
    public async Task NightScheduleIsSavedOnTheCamera()
    {
        using var cam = Camera("127.0.0.14", "CAM-0014", 62514);
        using var h = new Harness();
        await AddByIp(h, "127.0.0.14");
        await Harness.Until(async () => (await CameraStatus(h, "CAM-0014")).GetProperty("nightMode").GetInt32() >= 0, what: "night settings");

        Assert.Equal(HttpStatusCode.OK, (await h.Post("api/cameras/CAM-0014/night?mode=2&start=1320&end=360")).Status);
        await Task.Delay(2500);   // the camera is asked again after a save
        var status = await CameraStatus(h, "CAM-0014");
        Assert.Equal(2, status.GetProperty("nightMode").GetInt32());
        Assert.Equal(1320, status.GetProperty("nightStart").GetInt32());
        Assert.Equal(360, status.GetProperty("nightEnd").GetInt32());
    }

    [Fact]
    public async Task IpCameraIsLiveAndAWrongPasswordIsRejected()
    {
        using var cam = new HttpCameraStandIn("127.0.0.15:8091", "admin:secret");
        cam.Start();
        using var h = new Harness();
        var (_, added) = await h.Post("api/ipcameras", new { url = "http://admin:secret@127.0.0.15:8091/stream" });
        var uid = added.GetProperty("uid").GetString()!;
        await WaitFor(h, uid, "Live");
        Assert.Equal([0xFF, 0xD8], (await h.Http.GetByteArrayAsync($"api/cameras/{uid}/snapshot"))[..2]);

        await h.Post("api/ipcameras/remove", new { url = "http://admin:secret@127.0.0.15:8091/stream" });
        Assert.Empty((await h.Json("api/ipcameras")).EnumerateArray());
        (_, added) = await h.Post("api/ipcameras", new { url = "http://admin:wrong@127.0.0.15:8091/snapshot.jpg" });
        await WaitFor(h, added.GetProperty("uid").GetString()!, "AuthRejected");
    }

    [Fact]
    public async Task FreeTierLocksTheSecondCamera()
    {
        using var first = Camera("127.0.0.16", "CAM-0016", 62516);
        using var second = Camera("127.0.0.17", "CAM-0017", 62517);
        using var h = new Harness();
        await AddByIp(h, "127.0.0.16");
        await AddByIp(h, "127.0.0.17");
        await WaitFor(h, "CAM-0016", "Live");
        Assert.Equal("Locked", (await CameraStatus(h, "CAM-0017")).GetProperty("state").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await h.Post("api/cameras/CAM-0017/record?on=true")).Status);
    }
}
