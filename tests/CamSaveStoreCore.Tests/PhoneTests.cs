using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using CamSaveStore.Stubs;

namespace CamSaveStore.Core.Tests;

/// <summary>Phones streaming to the store: JPEG frames by POST, H.264 fMP4 over the upload WebSocket.</summary>
public class PhoneTests
{
    static readonly Scene Picture = new();

    /// <summary>
    /// Returns only the status so callers can assert refusals such as Gone as well as success.
    /// </summary>
    static async Task<HttpStatusCode> PostFrame(Harness h, string id, byte[] jpeg)
    {
        var content = new ByteArrayContent(jpeg);
        content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        using var resp = await h.Http.PostAsync($"api/phones/{id}/frame", content);
        return resp.StatusCode;
    }

    [Fact]
    public async Task FramesAreShownAndRecordedIntoAnAvi()
    {
        using var h = new Harness();
        var id = Guid.NewGuid().ToString();
        Assert.Equal(HttpStatusCode.OK, await PostFrame(h, id, Picture.NextFrame()));
        // A frame from an id the store has never seen is enough to list that phone as connected.
        var phone = Assert.Single((await h.Json("api/phones")).EnumerateArray());
        Assert.True(phone.GetProperty("connected").GetBoolean());
        var newest = Picture.NextFrame();
        await PostFrame(h, id, newest);
        // The frame endpoint serves the newest frame posted, not the first one.
        Assert.Equal(newest, await h.Http.GetByteArrayAsync($"api/phones/{id}/frame"));

        Assert.Equal(HttpStatusCode.OK, (await h.Post($"api/phones/{id}/record?on=true")).Status);
        // Only these five frames fall between record on and off; the frames posted earlier must
        // not be counted in the AVI.
        for (var i = 0; i < 5; i++) await PostFrame(h, id, Picture.NextFrame());
        await h.Post($"api/phones/{id}/record?on=false");

        var clip = Assert.Single((await h.Json("api/clips")).EnumerateArray());
        // The clip's camera name is "Phone-" plus the first 8 characters of the id.
        Assert.Equal("Phone-" + id[..8], clip.GetProperty("camera").GetString());
        var avi = await h.Content(clip.GetProperty("path").GetString()!);
        Assert.Equal(5, BinaryPrimitives.ReadInt32LittleEndian(avi.AsSpan(48)));   // avih total frames
        // idx1 counts its offsets from the movi tag, so the first entry lands on the first frame.
        var first = avi.AsSpan().IndexOf("movi"u8) + BinaryPrimitives.ReadInt32LittleEndian(avi.AsSpan(avi.AsSpan().LastIndexOf("idx1"u8) + 16));
        Assert.Equal("00dc", Encoding.ASCII.GetString(avi, first, 4));
    }

    [Fact]
    public async Task SettingsRefuseAnUnknownWidthAndKeepTheOldValues()
    {
        using var h = new Harness();
        var id = Guid.NewGuid().ToString();
        await PostFrame(h, id, Picture.NextFrame());

        // 1000 is not an accepted width, so the whole request is refused and fps 15 is not applied
        // either.
        var (status, body) = await h.Post($"api/phones/{id}/settings", new { width = 1000, fps = 15 });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("width", body.GetProperty("error").GetString());
        var phone = Assert.Single((await h.Json("api/phones")).EnumerateArray());
        // The defaults of 1920 wide and 30 fps are still in place.
        Assert.Equal(1920, phone.GetProperty("width").GetInt32());
        Assert.Equal(30, phone.GetProperty("fps").GetInt32());

        (status, body) = await h.Post($"api/phones/{id}/settings", new { width = 1280 });
        Assert.Equal(HttpStatusCode.OK, status);
        // The height is derived from the width: 1280 gives 720, which is 16:9.
        Assert.Equal(720, body.GetProperty("height").GetInt32());
    }

    [Fact]
    public async Task StoppedPhoneIsRefusedEvenAfterARestart()
    {
        var id = Guid.NewGuid().ToString();
        // The stop must still hold after the first harness is disposed and a second one starts on
        // the same port.
        var port = Harness.FreePort();
        using (var h = new Harness(port: port))
        {
            await PostFrame(h, id, Picture.NextFrame());
            Assert.Equal(HttpStatusCode.OK, (await h.Post($"api/phones/{id}/stop")).Status);
            Assert.Equal(HttpStatusCode.Gone, await PostFrame(h, id, Picture.NextFrame()));
        }
        using var again = new Harness(port: port);
        Assert.Equal(HttpStatusCode.Gone, await PostFrame(again, id, Picture.NextFrame()));
    }

    // ---- fMP4 built here: ftyp/moov, then moof (mfhd, traf: tfhd, tfdt, trun) + mdat ----

    static byte[] Box(string type, params byte[][] parts)
    {
        // ISO BMFF box: a big-endian 32-bit size that covers the 8-byte header plus the body, then
        // the 4-character type. An empty body gives a size of 8.
        var body = parts.SelectMany(p => p).ToArray();
        var box = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32BigEndian(box, box.Length);
        Encoding.ASCII.GetBytes(type).CopyTo(box, 4);
        body.CopyTo(box, 8);
        return box;
    }

    static byte[] U32(uint v) { var b = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, v); return b; }

    static byte[] U64(ulong v) { var b = new byte[8]; BinaryPrimitives.WriteUInt64BigEndian(b, v); return b; }

    // Track 1 is video at 90 kHz, track 2 sound at 48 kHz.
    static byte[] Track(uint track, uint timescale) => Box("trak", Box("tkhd", U32(0), U32(0), U32(0), U32(track), new byte[68]),
        Box("mdia", Box("mdhd", U32(0), U32(0), U32(0), U32(timescale), U32(0), U32(0))));

    /// <summary>
    /// ftyp, then moov with a video track and a sound track. Watchers and the recording must get
    /// these bytes unchanged.
    /// </summary>
    static readonly byte[] Init = [.. Box("ftyp", "isom"u8.ToArray(), U32(0)), .. Box("moov", Box("mvhd", new byte[100]), Track(1, 90000), Track(2, 48000))];

    /// <summary>
    /// A fragment with one sample. tfdt version 1 (0x01000000) makes the decode time 64-bit. trun
    /// flags 0x701 mean data offset, duration, size and per-sample flags are present; 0x00010000
    /// marks the sample as non-sync and key samples carry 0. The last mdat byte is the sequence
    /// number, so every fragment is distinct.
    /// </summary>
    static byte[] Fragment(uint sequence, ulong time, bool key, uint track = 1) => [.. Box("moof",
            Box("mfhd", U32(0), U32(sequence)),
            Box("traf", Box("tfhd", U32(0), U32(track)), Box("tfdt", U32(0x01000000), U64(time)),
                Box("trun", U32(0x000701), U32(1), U32(0), U32(0), U32(4), U32(key ? 0u : 0x00010000u)))),
        .. Box("mdat", [1, 2, 3, (byte)sequence])];

    /// <summary>
    /// Decode time of the first tfdt at or after from: skips the 4-byte type and the 4-byte
    /// version/flags word.
    /// </summary>
    static ulong Tfdt(byte[] file, int from) =>
        BinaryPrimitives.ReadUInt64BigEndian(file.AsSpan(file.AsSpan(from).IndexOf("tfdt"u8) + from + 8));

    static async Task<ClientWebSocket> Connect(Harness h, string id, string what)
    {
        var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{h.Options.HttpPort}/api/phones/{id}/{what}"), CancellationToken.None);
        return ws;
    }

    static Task Send(ClientWebSocket ws, byte[] data, WebSocketMessageType type = WebSocketMessageType.Binary) =>
        ws.SendAsync(data, type, true, CancellationToken.None);

    static async Task<(WebSocketMessageType Type, byte[] Data)> Receive(ClientWebSocket ws)
    {
        // A single ReceiveAsync call: a message over 64 KiB would come back partial, but the
        // messages here are far smaller. The timeout turns a missing reply into a failure instead
        // of a hang.
        var buffer = new byte[1 << 16];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var r = await ws.ReceiveAsync(buffer, timeout.Token);
        return (r.MessageType, buffer[..r.Count]);
    }

    [Fact]
    public async Task H264UploadIsRecordedAsAnMp4AndWatchersStartAtTheNewestKeyFragment()
    {
        using var h = new Harness();
        var id = Guid.NewGuid().ToString();
        using var upload = await Connect(h, id, "upload");
        await Send(upload, Encoding.UTF8.GetBytes("""{"name":"Pixel","width":1280,"fps":30,"quality":80,"record":true,"codec":"h264","mime":"video/mp4; codecs=\"avc1.42E01E\""}"""),
            WebSocketMessageType.Text);
        // The settings message is acknowledged with text before any media is sent.
        Assert.Equal(WebSocketMessageType.Text, (await Receive(upload)).Type);
        // The sound fragment starts 1/30 s after the first key frame, counted at its own 48 kHz.
        byte[][] fragments = [Fragment(1, 900_000, true), Fragment(2, 903_000, false), Fragment(3, 906_000, true),
            Fragment(4, 481_600, false, track: 2), Fragment(5, 909_000, false)];
        foreach (var message in new[] { Init }.Concat(fragments))
        {
            await Send(upload, message);
            // Each message gets one reply; reading it here keeps sends and replies in step.
            await Receive(upload);
        }

        using var watch = await Connect(h, id, "watch");
        Assert.Contains("avc1.42E01E", Encoding.UTF8.GetString((await Receive(watch)).Data));
        Assert.Equal(Init, (await Receive(watch)).Data);
        // Fragment 1 is skipped: a watcher joins at fragment 3, the newest key fragment, and then
        // gets everything after it, including sound.
        Assert.Equal(fragments[2], (await Receive(watch)).Data);
        Assert.Equal(fragments[3], (await Receive(watch)).Data);
        Assert.Equal(fragments[4], (await Receive(watch)).Data);

        await h.Post($"api/phones/{id}/record?on=false");
        var clip = Assert.Single((await h.Json("api/clips")).EnumerateArray());
        Assert.EndsWith(".mp4", clip.GetProperty("name").GetString());
        var mp4 = await h.Content(clip.GetProperty("path").GetString()!);
        Assert.Equal(Init, mp4[..Init.Length]);
        var at = Init.Length;
        // The recording keeps every fragment, rebased on the first key frame, each track on its
        // own clock. Video: 900_000→0, 903_000→3000, 906_000→6000, 909_000→9000. Sound: 481_600 −
        // 480_000 (10 s at 48 kHz) = 1600.
        foreach (var expected in new ulong[] { 0, 3000, 6000, 1600, 9000 })
        {
            Assert.Equal(expected, Tfdt(mp4, at));
            // Steps past this tfdt so the next read finds the following fragment's.
            at += mp4.AsSpan(at).IndexOf("tfdt"u8) + 4;
        }
    }

    [Fact]
    public async Task UploadGoesOnAndShowsTheErrorWhenItsRecordingCannotBeMade()
    {
        using var h = new Harness();
        var id = Guid.NewGuid().ToString();
        File.WriteAllText(Path.Combine(h.Options.Root, "Phone-" + id[..8]), "");   // a file where the phone's folder goes
        using var upload = await Connect(h, id, "upload");
        foreach (var message in new[] { Encoding.UTF8.GetBytes("""{"record":true,"codec":"h264"}"""), Init, Fragment(1, 900_000, true) })
        {
            // Only the settings JSON starts with '{' and is sent as text; init and fragments go as
            // binary.
            await Send(upload, message, message[0] == '{' ? WebSocketMessageType.Text : WebSocketMessageType.Binary);
            // Even after the recording could not be made, every message still gets a text reply,
            // so the upload carries on.
            Assert.Equal(WebSocketMessageType.Text, (await Receive(upload)).Type);
        }
        var phone = Assert.Single((await h.Json("api/phones")).EnumerateArray());
        Assert.False(string.IsNullOrEmpty(phone.GetProperty("error").GetString()));
    }
}
