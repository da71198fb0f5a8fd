/*
 * Tests the store's services through the in-process Harness and by calling classes directly.
 * Routes are hit with synchronous requests carrying chosen headers. The notice client and licence
 * activation get an HttpClient over Answer, which returns one canned status and JSON body and
 * counts its calls. Pairing is checked by drawing the QR matrix as a grey bitmap and decoding it
 * with ZXing, and licence codes are built with a local Base32 encoder over ProLicense.Alphabet.
 * Two notice clients share one directory to show that a dismissal and the fetched feed outlive a
 * client.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace CamSaveStore.Core.Tests;

/// <summary>Pairing, notices, Pro, remote access, the access token and alerts.</summary>
public class ServiceTests
{
    /// <summary>Answers every request with one fixed status and body, as the feed or the licence server would.</summary>
    sealed class Answer(HttpStatusCode status, string json) : HttpMessageHandler
    {
        /// <summary>
        /// Raised atomically on each request, so a test can assert that a client made no request at
        /// all.
        /// </summary>
        public int Calls;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Interlocked.Increment(ref Calls);
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }
    }

    /// <summary>
    /// Sends synchronously. TryAddWithoutValidation lets a test set any header, such as Host or the
    /// relay marker, without the client checking its format.
    /// </summary>
    static HttpResponseMessage Send(Harness h, HttpMethod method, string path, params (string, string)[] headers)
    {
        var req = new HttpRequestMessage(method, path);
        foreach (var (name, value) in headers) req.Headers.TryAddWithoutValidation(name, value);
        return h.Http.Send(req);
    }

    [Fact]
    public async Task PairingQrCarriesThePairingUriAndNeverGoesThroughTheRelay()
    {
        // The token holds a space, so the pairing URI must carry it escaped as %20.
        using var h = new Harness(o => { o.Name = "Shed"; o.AccessToken = "tok en"; });
        var token = ("X-Access-Token", "tok en");
        using var infoResp = Send(h, HttpMethod.Get, "api/pair/info", token);
        var info = JsonDocument.Parse(await infoResp.Content.ReadAsStringAsync()).RootElement;
        var uri = info.GetProperty("uri").GetString()!;
        Assert.Equal(StoreServer.BuildPairingUri(h.Options, Cameras.LanNetwork.PrimaryLanIps()), uri);
        Assert.Contains("&n=Shed", uri);
        Assert.Contains("&t=tok%20en", uri);

        var matrix = QrCode.Encode(uri);
        // Each module becomes a 4x4 pixel block inside a 4-module white border, so a 25-module
        // code is (25 + 8) * 4 = 132 pixels square. Pixel (x, y) maps to module (y/4 - 4, x/4 -
        // 4), and only dark modules inside the code are set to 0.
        int n = matrix.GetLength(0), scale = 4, size = (n + 8) * scale;
        var pixels = Enumerable.Repeat((byte)255, size * size).ToArray();
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                int r = y / scale - 4, c = x / scale - 4;
                if (r >= 0 && r < n && c >= 0 && c < n && matrix[r, c]) pixels[y * size + x] = 0;
            }
        var source = new RGBLuminanceSource(pixels, size, size, RGBLuminanceSource.BitmapFormat.Gray8);
        Assert.Equal(uri, new QRCodeReader().decode(new BinaryBitmap(new HybridBinarizer(source)))?.Text);
        using var svg = Send(h, HttpMethod.Get, "api/pair/qr.svg", token);
        Assert.StartsWith("image/svg+xml", svg.Content.Headers.ContentType!.ToString());

        // Once the relay header is present, both pairing routes answer 404 even with a valid
        // token.
        Assert.Equal(HttpStatusCode.NotFound, Send(h, HttpMethod.Get, "api/pair/info", token, ("X-CamSave-Relay", "1")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, Send(h, HttpMethod.Get, "api/pair/qr.svg", token, ("X-CamSave-Relay", "1")).StatusCode);
    }

    [Fact]
    public async Task AccessTokenGuardsTheApiButNotThePageOrPing()
    {
        using var h = new Harness(o => o.AccessToken = "s3cret");
        Assert.Equal(HttpStatusCode.Unauthorized, Send(h, HttpMethod.Get, "api/status").StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, Send(h, HttpMethod.Get, "api/status", ("X-Access-Token", "wrong")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, Send(h, HttpMethod.Get, "api/status", ("X-Access-Token", "s3cret")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, Send(h, HttpMethod.Get, "api/ping").StatusCode);
        Assert.Equal(HttpStatusCode.OK, Send(h, HttpMethod.Get, "/").StatusCode);
        using var alerts = Send(h, HttpMethod.Get, "api/alerts", ("X-Access-Token", "s3cret"));
        Assert.Equal("[]", await alerts.Content.ReadAsStringAsync());
    }

    // ---- notices ----

    static string Feed(params object[] notices) => JsonSerializer.Serialize(new { ok = true, notices });

    /// <summary>
    /// Builds one feed entry with the snake_case field names the client reads. Any argument left
    /// null is serialised as JSON null.
    /// </summary>
    static object Notice(string id, int priority = 1, string tier = "all", string? min = null, string? max = null,
                         string? expires = null, string action = "info", string? url = null) =>
        new { id, title = "T " + id, body = "B", cta_label = "Go", cta_url = url, action, tier, min_ver = min, max_ver = max, priority, expires_at = expires };

    /// <summary>
    /// Makes a windows client at version 1.1.3 over a fresh directory unless one is given. It
    /// returns the id of the notice the client picks, or null.
    /// </summary>
    static async Task<string?> Shown(string feed, bool pro = false, string? dir = null)
    {
        var client = new OverseerNoticeClient("windows", "1.1.3", dir ?? Harness.TempDir("notice"), new HttpClient(new Answer(HttpStatusCode.OK, feed)));
        return (await client.CurrentAsync(pro)).Notice?.Id;
    }

    [Fact]
    public async Task NoticeIsChosenByTierVersionExpiryAndPriority()
    {
        var past = DateTimeOffset.UtcNow.AddHours(-1).ToString("yyyy-MM-ddTHH:mm:ssZ");
        // Tier beats priority: a Pro client gets the pro notice at priority 1 over the free one at
        // 5, and a free client gets the reverse.
        Assert.Equal("pro", await Shown(Feed(Notice("free", 5, tier: "free"), Notice("pro", 1, tier: "pro")), pro: true));
        Assert.Equal("free", await Shown(Feed(Notice("free", 1, tier: "free"), Notice("pro", 5, tier: "pro"))));
        // At version 1.1.3, a maximum of 1.1.2 or a minimum of 1.2.0 excludes a notice, while min
        // and max both equal to 1.1.3 include it.
        Assert.Equal("in", await Shown(Feed(Notice("old", 9, max: "1.1.2"), Notice("new", 9, min: "1.2.0"), Notice("in", 1, min: "1.1.3", max: "1.1.3"))));
        Assert.Equal("live", await Shown(Feed(Notice("gone", 9, expires: past), Notice("live", 1))));
        // On the tie at priority 2, the entry listed first wins.
        Assert.Equal("high", await Shown(Feed(Notice("low", 1), Notice("high", 2), Notice("same", 2))));
        // An entry with a number as its title is skipped, and the rest of the feed is still used.
        Assert.Equal("kept", await Shown(Feed(new { id = "broken", title = 5 }, Notice("kept"))));
        // A url action linking to another host is passed over for a lower-priority one on the
        // notices host.
        Assert.Equal("safe", await Shown(Feed(Notice("off", 9, action: "url", url: "https://elsewhere.example/x"),
            Notice("safe", 1, action: "url", url: "https://notices.example/x"))));
    }

    [Fact]
    public async Task DismissedNoticeStaysHiddenForANewClient()
    {
        var dir = Harness.TempDir("dismiss");
        var feed = Feed(Notice("first", 2), Notice("second", 1));
        var client = new OverseerNoticeClient("windows", "1.1.3", dir, new HttpClient(new Answer(HttpStatusCode.OK, feed)));
        Assert.Equal("first", (await client.CurrentAsync(false)).Notice?.Id);
        client.Dismiss("first");
        // The second client gets only 500 responses over the same directory. It still shows second
        // and makes zero requests, so both the dismissal and the feed were kept on disk.
        var answer = new Answer(HttpStatusCode.InternalServerError, "");
        var next = new OverseerNoticeClient("windows", "1.1.3", dir, new HttpClient(answer));
        Assert.Equal("second", (await next.CurrentAsync(false)).Notice?.Id);   // from the cached feed
        Assert.Equal(0, answer.Calls);
    }

    [Fact]
    public void NoticeRoutesAnswerOnlyTheLocalDesktop()
    {
        using var h = new Harness(platform: "windows");
        // With another Host header the route answers 404; the harness's default host gets 200.
        Assert.Equal(HttpStatusCode.NotFound, Send(h, HttpMethod.Get, "api/overseer-notice", ("Host", "shed.local")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, Send(h, HttpMethod.Get, "api/overseer-notice").StatusCode);
    }

    // ---- Pro and remote access ----

    [Fact]
    public async Task ProActivationRefusesCodesItCannotVerify()
    {
        using var h = new Harness();
        var pro = await h.Json("api/pro");
        Assert.False(pro.GetProperty("pro").GetBoolean());
        var device = pro.GetProperty("deviceId").GetString()!;
        Assert.Matches("^[0-9A-Z]{4}-[0-9A-Z]{4}$", device);

        var (status, body) = await h.Post("api/pro/activate", new { code = "  " });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("Enter your license key.", body.GetProperty("error").GetString());
        (status, body) = await h.Post("api/pro/activate", new { key = new string('A', 116) });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains(device, body.GetProperty("error").GetString());
        (status, _) = await h.Post("api/pro/activate", new { code = "ABCD-EFGH" });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal(HttpStatusCode.OK, (await h.Post("api/pro/deactivate")).Status);
        Assert.False((await h.Json("api/pro")).GetProperty("pro").GetBoolean());
    }

    [Fact]
    public async Task RefusedActivationLeavesProOff()
    {
        var license = new ProLicense(Harness.TempDir("pro"));
        var changed = false;
        license.Changed += () => changed = true;
        // A 403 with an error body hands that message back unchanged.
        var refuse = new HttpClient(new Answer(HttpStatusCode.Forbidden, """{"ok":false,"error":"This key is not valid."}"""));
        Assert.Equal("This key is not valid.", await license.ActivateAsync("KEY-1234", "linux", refuse));
        // A 200 carrying a code that cannot be verified still returns an error, leaves Pro off and
        // raises no Changed event.
        var fake = new HttpClient(new Answer(HttpStatusCode.OK, JsonSerializer.Serialize(new { ok = true, code = new string('1', 116) })));
        Assert.NotNull(await license.ActivateAsync("KEY-1234", "linux", fake));
        Assert.False(license.IsPro);
        Assert.False(changed);
    }

    [Fact]
    public void VerifyRejectsMalformedAndUnsignedCodes()
    {
        var key = Convert.FromHexString("840eb483ffc8abea8c29118aae77ad59ee7e1b00cb11b85555206abb7f247ec0");
        const string device = "ABCD-EFGH";
        // Two leading bytes of 1 and random bytes from offset 8 give a code of the right shape
        // whose signature cannot match. The 72 bytes are 576 bits, which make 115 full 5-bit
        // characters plus one for the last bit, so 116.
        var code = new byte[72];
        code[0] = 1; code[1] = 1;
        RandomNumberGenerator.Fill(code.AsSpan(8));
        var text = Base32(code);

        Assert.Equal(116, text.Length);
        Assert.Null(ProLicense.Verify(text[..100], device, key));                 // wrong length
        Assert.Null(ProLicense.Verify("U" + text[1..], device, key));             // not in the alphabet
        Assert.Null(ProLicense.Verify(text, "ABCD-EFG", key));                    // not a device id
        Assert.Null(ProLicense.Verify(text, device, key));                        // signature not the vendor's
    }

    /// <summary>
    /// Encodes most significant bits first, five at a time, through ProLicense.Alphabet with no
    /// padding characters. A leftover group is filled with zero bits on the right. The int buffer
    /// keeps shifting left, but the &amp; 31 mask keeps only the five bits being emitted.
    /// </summary>
    static string Base32(byte[] bytes)
    {
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in bytes)
        {
            buffer = (buffer << 8) | b; bits += 8;
            while (bits >= 5) { bits -= 5; sb.Append(ProLicense.Alphabet[(buffer >> bits) & 31]); }
        }
        if (bits > 0) sb.Append(ProLicense.Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    [Fact]
    public async Task RemoteAccessNeedsProToTurnOnAndHidesPairingWhileOff()
    {
        using var h = new Harness();
        var (status, body) = await h.Post("api/remote", new { enabled = true });
        // Turning remote access on without Pro is refused with 402 and error pro, and the setting
        // stays off.
        Assert.Equal(HttpStatusCode.PaymentRequired, status);
        Assert.Equal("pro", body.GetProperty("error").GetString());
        Assert.False((await h.Json("api/remote")).GetProperty("enabled").GetBoolean());
        // Turning it off is accepted without Pro, and the pairing route answers 404 while remote
        // access is off.
        Assert.Equal(HttpStatusCode.OK, (await h.Post("api/remote", new { enabled = false })).Status);
        Assert.Equal(HttpStatusCode.NotFound, Send(h, HttpMethod.Get, "api/remote/pairing").StatusCode);
    }

    [Fact]
    public void SealedMessagesOpenOnlyUnchanged()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var sealed_ = RemoteAccess.Encrypt(key, "hello"u8.ToArray());
        Assert.Equal("hello"u8.ToArray(), RemoteAccess.Decrypt(key, sealed_));
        // Flipping one bit of the sealed bytes makes Decrypt throw instead of returning altered
        // data.
        sealed_[14] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => RemoteAccess.Decrypt(key, sealed_));
    }
}
