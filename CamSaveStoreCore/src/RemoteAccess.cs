using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace CamSaveStore.Core;

/// <summary>
/// Lets your phone/laptop use the store from anywhere. This PC keeps one
/// plain outbound web connection open to the relay; that's it. It only runs
/// with CamSave Pro, and the relay itself checks the licence.
///
/// Everything is encrypted end to end. The relay only ever moves sealed
/// messages; it can't read them. Only this PC reaches out — nobody can
/// reach in.
/// </summary>
public sealed class RemoteAccess : IDisposable
{
    /// <summary>
    /// Ends in a slash because the poll URL appends hub.php directly to whichever base is chosen.
    /// </summary>
    public const string RelayUrl = "https://relay.example/camsave/relay/";
    /// <summary>
    /// Added with value 1 to every request forwarded to the local server.
    /// </summary>
    public const string RelayHeader = "X-CamSave-Relay";

    private readonly StoreOptions _options;
    private readonly ProLicense _pro;
    private readonly string _relay;

    /// <summary>
    /// A timeout on either client surfaces as a cancellation that the loop's filter does not match,
    /// so it lands in the general catch and retries after 5 s.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(40) };
    private readonly HttpClient _local = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Only writers of _config take this lock; the loop reads _config without it, relying on each
    /// update swapping in a whole new record.
    /// </summary>
    private readonly object _gate = new();
    private Config _config;
    private Task? _loop;

    public string Status { get; private set; } = "Off";
    public DateTimeOffset? LastContact { get; private set; }

    public RemoteAccess(StoreOptions options, ProLicense pro, string? relayUrl = null)
    {
        _options = options;
        _pro = pro;
        // Precedence is the explicit argument, then a non-empty CAMSAVE_RELAY_URL, then the
        // constant; an empty variable falls through to the constant.
        _relay = relayUrl
                 ?? (Environment.GetEnvironmentVariable("CAMSAVE_RELAY_URL")
                 is { Length: > 0 } over ? over : RelayUrl);
        // Load writes a new config to disk if the file is missing or invalid.
        _config = Load();
    }

    public bool Enabled => _config.Enabled;
    public string HubId => _config.HubId;

    /// <summary>What the phone needs to pair.</summary>
    public object Pairing() => new { hub = _config.HubId, key = _config.Key, name = _options.Name, relay = _relay };

    public void SetEnabled(bool on)
    {
        lock (_gate)
        {
            _config = _config with { Enabled = on };
            Save(_config);
        }
        // Enabling leaves Status alone; the loop changes it on its next pass.
        if (!on) Status = "Off";
    }

    public void Start()
    {
        // Only the first call starts a loop; later calls keep the existing task.
        _loop ??= Task.Run(() => RunAsync(_cts.Token));
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // Holds sealed answers between polls so they ride in the next request body.
        var replies = new List<object>();
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (!_config.Enabled) { Status = "Off"; await Task.Delay(3000, ct); continue; }
                if (!_pro.IsPro || _pro.Code is null)
                { Status = "Needs CamSave Pro"; await Task.Delay(5000, ct); continue; }

                // One request, both ways: our answers up, the next message down.
                var url = $"{_relay}hub.php?h={_config.HubId}&d={Uri.EscapeDataString(_pro.DeviceId)}";
                var body = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(new { licence = _pro.Code, reply = replies }))
                {
                    Headers = { ContentType = new MediaTypeHeaderValue("application/json") }
                };

                if (LastContact is null) Status = "Connecting…";
                using var resp = await _http.PostAsync(url, body, ct);
                // Cleared as soon as the post returns, before any status check, so each batch of
                // answers is sent at most once even when the relay then rejects the request.
                replies = [];

                // A 402 backs off for a full minute instead of the usual 5 s.
                if (resp.StatusCode == HttpStatusCode.PaymentRequired)
                { Status = "The relay did not accept this Pro license"; await Task.Delay(60000, ct); continue; }
                resp.EnsureSuccessStatusCode();

                LastContact = DateTimeOffset.Now;
                Status = "On";

                var r = await resp.Content.ReadFromJsonAsync<PollReply>(ct);
                // A null or empty batch loops straight into the next poll with no delay.
                if (r?.Requests is not { Count: > 0 } items) continue;

                // Items are answered concurrently, all sharing the one local client.
                var answers = await Task.WhenAll(items.Select(x => AnswerAsync(x, ct)));
                // Nulls come from unreadable messages or rejected paths; those ids simply get no
                // reply.
                replies = answers.Where(a => a is not null).Cast<object>().ToList();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                Status = "Can't reach relay.example: " + ex.Message;
                replies = [];
                // If Dispose cancels this wait, the break ends the loop.
                try { await Task.Delay(5000, ct); } catch { break; }
            }
        }
    }

    private async Task<object?> AnswerAsync(RelayItem item, CancellationToken ct)
    {
        try
        {
            var key = Convert.FromBase64String(_config.Key);
            var json = Decrypt(key, Convert.FromBase64String(item.Blob));
            var req = JsonSerializer.Deserialize<LocalRequest>(json, Json);
            // Requiring a leading slash means the path is always appended to the loopback origin;
            // "/api/x" is forwarded, "api/x" gets no answer.
            if (req?.P is null || !req.P.StartsWith('/')) return null;

            // A missing method defaults to GET.
            var plain = await ForwardAsync(req.M ?? "GET", req.P, ct);
            var sealedReply = Encrypt(key, JsonSerializer.SerializeToUtf8Bytes(plain, Json));
            return new { id = item.Id, blob = Convert.ToBase64String(sealedReply) };
        }
        catch
        {
            return null; // a bad or foreign message gets no answer
        }
    }

    private async Task<LocalReply> ForwardAsync(string method, string path, CancellationToken ct)
    {
        // Pairing, licence handling and shutting the store down are never
        // available away from home.
        if (IsHomeOnly(new Uri($"http://127.0.0.1:{_options.HttpPort}{path}")))
            return new LocalReply(403, "text/plain", Convert.ToBase64String("Not available away from home"u8.ToArray()));

        // Upload bodies ride along base64'd in the URL (?__b=...) — the std
        // Base64 alphabet has '+ / =', none of which survive bare in a query.
        byte[]? upload = null;
        // The path starts with '/', so a match at index 0 is impossible and bodyAt > 0 also means
        // a character precedes it.
        var bodyAt = path.IndexOf("__b=", StringComparison.Ordinal);
        if (bodyAt > 0)
        {
            var end = path.IndexOf('&', bodyAt);
            var val = Uri.UnescapeDataString(end < 0 ? path[(bodyAt + 4)..] : path[(bodyAt + 4)..end]);
            // Bad base64 throws here and AnswerAsync drops the item.
            upload = Convert.FromBase64String(val);
            // Removes the __b pair and its separator: /a?__b=V&x=1 becomes /a?&x=1 then /a?x=1;
            // /a?x=1&__b=V becomes /a?x=1; /a?__b=V becomes /a.
            path = (path[..(path[bodyAt - 1] == '?' && end >= 0 ? bodyAt : bodyAt - 1)] + (end < 0 ? "" : path[end..])).Replace("?&", "?");
        }

        using var msg = new HttpRequestMessage(new HttpMethod(method), $"http://127.0.0.1:{_options.HttpPort}{path}");
        msg.Headers.Add(RelayHeader, "1");
        if (_options.AccessToken.Length > 0) msg.Headers.Add("X-Access-Token", _options.AccessToken);
        if (upload is not null)
            msg.Content = new ByteArrayContent(upload) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } };

        // Error statuses are not thrown; they are passed back as they are.
        using var resp = await _local.SendAsync(msg, ct);
        var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
        // A longer body is cut to its first 1,500,000 bytes but keeps the original status, so the
        // caller sees a partial body; base64 then grows it to 2,000,000 characters.
        if (bytes.Length > 1_500_000) bytes = bytes[..1_500_000];  // stay under the relay's sealed cap
        return new LocalReply((int)resp.StatusCode,
            resp.Content.Headers.ContentType?.ToString() ?? "application/octet-stream",
            Convert.ToBase64String(bytes));
    }

    // Compares the route the local server will see: decoded, dot segments
    // resolved, empty segments dropped, letter case ignored.
    private static bool IsHomeOnly(Uri target)
    {
        // Example: /x/../api/./remote//pairing normalizes to /api/remote/pairing and is blocked.
        var decoded = Uri.UnescapeDataString(target.AbsolutePath);
        var segs = new List<string>();
        foreach (var s in decoded.Split('/', '\\'))
        {
            if (s is "" or ".") continue;
            // A ".." at the root is ignored, so the route can never climb above "/".
            if (s == "..") { if (segs.Count > 0) segs.RemoveAt(segs.Count - 1); continue; }
            segs.Add(s);
        }
        var norm = "/" + string.Join('/', segs) + (decoded.EndsWith('/') || decoded.EndsWith('\\') ? "/" : "");
        // These are prefix matches, so anything that merely begins with /api/quit is blocked as
        // well.
        return norm.StartsWith("/api/remote/pairing", StringComparison.OrdinalIgnoreCase)
               || norm.StartsWith("/api/quit", StringComparison.OrdinalIgnoreCase)
               || norm.StartsWith("/api/pro/", StringComparison.OrdinalIgnoreCase);
    }

    // --- Sealed messages: [random 12-byte nonce][ciphertext][16-byte tag] ---

    public static byte[] Encrypt(byte[] key, byte[] plain)
    {
        // A fresh random nonce per message; for 100 plain bytes the result is 128 bytes, holding
        // the nonce at 0–11, the ciphertext at 12–111 and the tag at 112–127.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var combined = new byte[12 + plain.Length + 16];
        nonce.CopyTo(combined, 0);
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(nonce, plain, combined.AsSpan(12, plain.Length), combined.AsSpan(12 + plain.Length, 16));
        return combined;
    }

    public static byte[] Decrypt(byte[] key, byte[] blob)
    {
        // 28 is nonce plus tag, so a 28-byte blob is a valid empty message; a wrong key or altered
        // bytes make Decrypt throw.
        if (blob.Length < 28) throw new CryptographicException("short");
        var plain = new byte[blob.Length - 28];
        using var aes = new AesGcm(key, 16);
        aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(12, plain.Length), blob.AsSpan(blob.Length - 16), plain);
        return plain;
    }

    // --- Shared secret, kept on this PC ---

    private static string ConfigPath => Path.Combine(StoreOptions.DataDir, "remote.json");

    private static Config Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                var c = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath));
                // A hub id that is not 32 characters, a key that is not 32 bytes, or bad base64
                // falls through to a new config, which overwrites the file and so changes the key.
                if (c is not null && c.HubId.Length == 32 && Convert.FromBase64String(c.Key).Length == 32) return c;
            }
        }
        catch { }
        // New configs start disabled, with a hub id of 16 random bytes as 32 lowercase hex
        // characters and a 256-bit key.
        var fresh = new Config(false, Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        Save(fresh);
        return fresh;
    }

    private static void Save(Config c)
    {
        // Write failures are ignored, so memory and disk can differ until the next successful
        // save.
        try { Directory.CreateDirectory(StoreOptions.DataDir); File.WriteAllText(ConfigPath, JsonSerializer.Serialize(c)); }
        catch { }
    }

    private sealed record Config(bool Enabled, string HubId, string Key);
    private sealed record PollReply(List<RelayItem>? Requests);
    private sealed record RelayItem(string Id, string Blob);
    private sealed record LocalRequest(string? M, string? P);
    /// <summary>
    /// Serialized with the camelCase options as s (status), t (content type) and b (base64 body).
    /// </summary>
    private sealed record LocalReply(int S, string T, string B);
    /// <summary>
    /// Used for the inner request and reply; the config file is written and read without these
    /// options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public void Dispose()
    {
        _cts.Cancel();
        // Waits at most 2 s and ignores loop errors; the clients are disposed even if the loop has
        // not finished.
        try { _loop?.Wait(2000); } catch { }
        _http.Dispose();
        _local.Dispose();
    }
}
