using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace CamSaveStore.Core;

/// <summary>
/// CamSave Pro license.
///
/// A Base32 activation code (version, features, serial, device hash and an
/// Ed25519 signature) is bound to this device's ID and verified offline.
/// An accepted code is stored locally (data/pro.txt), so Pro keeps working
/// without a connection once activated.
/// </summary>
public sealed class ProLicense
{
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public const string BuyUrl = "https://licensing.example/camsave/pro.html";
    public const string DevicesUrl = "https://licensing.example/camsave/devices.php";
    private const string ActivateUrl = "https://licensing.example/camsave/api/activate.php";

    private const string Context = "CamSave activation v1";
    private const int FeaturePro = 1;

    private static readonly byte[] PublicKey = Convert.FromHexString(
        "840eb483ffc8abea8c29118aae77ad59ee7e1b00cb11b85555206abb7f247ec0");

    public string DeviceId { get; }                      //   XXXX-XXXX (random, stored in device.txt)
    public uint Serial { get; private set; }             //   uint32 (from the activation code)
    public bool IsPro { get; private set; }              //   unlocked this session
    public event Action? Changed;

    private readonly string _dir;
    private readonly byte[] _publicKey;
    private string? _code;                               // the normalized activation code

    public ProLicense(string? dataDir = null, byte[]? publicKey = null)
    {
        _dir = dataDir ?? StoreOptions.DataDir;
        _publicKey = publicKey ?? PublicKey;
        // DeviceId must be set before the saved code is applied, because Verify checks the code
        // against it.
        DeviceId = LoadOrCreateDevice();

        // A previously saved activation code (works offline).
        if (ReadFile("pro.txt") is { } cached)
            Apply(cached, persist: false);
    }

    /// <summary>The activation code in use (null when not Pro).</summary>
    public string? Code => IsPro ? _code : null;

    /// <summary>Verifies the code for this device and saves it when valid.</summary>
    public bool TryApplyCode(string text) => Apply(text, persist: true);

    /// <summary>
    /// Sends the purchase key for THIS device to the activation service and
    /// applies the returned code. Returns the error message, or null on
    /// success (Pro unlocked + code saved for offline use).
    /// </summary>
    public async Task<string?> ActivateAsync(string key, string platform, HttpClient? http = null)
    {
        // Only a client created here is disposed; a client passed in by the caller stays usable.
        var own = http == null;
        http ??= new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        try
        {
            using var resp = await http.PostAsJsonAsync(ActivateUrl, new { key, device = DeviceId, platform });
            var reply = await resp.Content.ReadFromJsonAsync<ActivateReply>();
            // A reply marked ok whose code then fails local verification falls through to the
            // error path.
            if (reply is { Ok: true, Code: { } code } && TryApplyCode(code))
                return null;
            return reply?.Error ?? $"Activation failed ({(int)resp.StatusCode}).";
        }
        catch (Exception)
        {
            // Any exception lands here, including a timeout or a reply body that is not JSON.
            return "Could not reach licensing.example. Check the internet connection, or activate on another device at https://licensing.example/camsave/activate.php?d=" + DeviceId;
        }
        finally { if (own) http.Dispose(); }
    }

    public void Deactivate()                              // drop the saved code → back to Free
    {
        _code = null; Serial = 0;
        // Removing the file stops the constructor from reapplying the code on the next run.
        TryDelete("pro.txt");
        SetPro(false);
    }

    private bool Apply(string text, bool persist)
    {
        var v = Verify(text, DeviceId, _publicKey);
        // A rejected code leaves the current state unchanged, including an earlier accepted code.
        if (v is null) return false;
        _code = Normalize(text);
        Serial = (uint)v.Value.serial;
        // The constructor passes persist false, since the code it applies was just read from that
        // file.
        if (persist) WriteFile("pro.txt", _code);
        SetPro(true);
        return true;
    }

    private void SetPro(bool on)
    {
        // Changed fires only on a real transition, so reapplying a valid code while already Pro
        // raises no event.
        if (IsPro != on) { IsPro = on; Changed?.Invoke(); }
    }

    // ---- offline Ed25519 verification ----

    public static (int features, uint serial, int deviceHash)? Verify(string text, string device, byte[] publicKey)
    {
        // A 72-byte code takes 116 Base32 characters (580 bits). The 4 trailing bits are dropped
        // by Base32Decode.
        var key = Base32Decode(Normalize(text));              // 72 bytes
        if (key is null || key.Length != 72 || key[0] != 1) return null;     // version 1
        var deviceBytes = DeviceBytes(device);
        if (deviceBytes is null) return null;

        var meta = key[..8];                                  //   version+features+serial+deviceHash
        // The signed message is the context string, the 8 meta bytes and the 5 decoded device
        // bytes, so a code signed for another device ID fails here.
        var msg = Encoding.ASCII.GetBytes(Context).Concat(meta).Concat(deviceBytes).ToArray();
        if (!Ed25519.Verify(key, 8, publicKey, 0, msg, 0, msg.Length))    // signature is key[8..72]
            return null;

        var features = meta[1];
        if ((features & FeaturePro) == 0) return null;        // Pro bit must be set
        // Features is byte 1. Serial is bytes 2-5 and the device hash is bytes 6-7, both
        // little-endian.
        return (features, BinaryPrimitives.ReadUInt32LittleEndian(meta.AsSpan(2)), BinaryPrimitives.ReadUInt16LittleEndian(meta.AsSpan(6)));
    }

    /// <summary>Uppercase, drop all non-alphanumeric chars, fold I/L→1 and O→0 (so users can't mistype).</summary>
    public static string Normalize(string text)
    {
        var t = text.Trim();
        // The prefix is cut before punctuation is dropped; otherwise its letters would stay in the
        // data once the colon was removed.
        if (t.StartsWith("CSPRO:", StringComparison.OrdinalIgnoreCase)) t = t[6..];  // optional prefix
        var sb = new StringBuilder(t.Length);
        foreach (var chr in t.ToUpperInvariant())
        {
            if (!char.IsLetterOrDigit(chr)) continue;     // drop dashes/spaces/punctuation
            // Folding matches the alphabet, which has no I, L or O. U is neither in the alphabet
            // nor folded, so it makes decoding fail.
            sb.Append(chr switch { 'I' or 'L' => '1', 'O' => '0', _ => chr });
        }
        return sb.ToString();
    }

    public static byte[]? Base32Decode(string text)
    {
        var bytes = new List<byte>(text.Length * 5 / 8);
        int buffer = 0, bits = 0;
        foreach (var chr in text)
        {
            var value = Alphabet.IndexOf(chr);
            if (value < 0) return null;                   // stray char → invalid key
            // At most 12 bits are ever pending, so keeping the low 16 loses nothing still needed.
            buffer = ((buffer << 5) | value) & 0xFFFF;
            bits += 5;
            if (bits >= 8) { bits -= 8; bytes.Add((byte)((buffer >> bits) & 0xFF)); }
        }
        return bytes.ToArray();                           // 40 chars → 25 bytes
    }

    public static byte[]? DeviceBytes(string device)
    {
        var normalized = Normalize(device);
        return normalized.Length == 8 ? Base32Decode(normalized) : null;  // 8 chars → 5 bytes
    }

    // ---- local device ID ----

    private string LoadOrCreateDevice()
    {
        var saved = ReadFile("device.txt");
        // A valid saved ID is reformatted, so DeviceId always has the XXXX-XXXX form whatever the
        // file contains.
        if (saved is not null && DeviceBytes(saved) is not null) return Format(Normalize(saved));

        var random = RandomNumberGenerator.GetBytes(5);       // 5 random bytes = 40 bits = 8 chars
        var sb = new StringBuilder(8);
        long v = 0;
        foreach (var b in random) v = (v << 8) | b;
        // This reads the 40 bits five at a time from the top, so the 8 characters decode back to
        // the same 5 bytes.
        for (int i = 7; i >= 0; i--) sb.Append(Alphabet[(int)((v >> (i * 5)) & 0x1F)]);
        var device = Format(sb.ToString());
        // If this write fails, the next run creates a different ID, and codes bound to this one no
        // longer verify.
        WriteFile("device.txt", device);
        return device;
    }

    private static string Format(string eight) => eight[..4] + "-" + eight[4..];

    private string? ReadFile(string name)
    {
        try { var p = Path.Combine(_dir, name); return File.Exists(p) ? File.ReadAllText(p).Trim() : null; }
        catch { return null; }
    }

    private void WriteFile(string name, string text)
    {
        try { Directory.CreateDirectory(_dir); File.WriteAllText(Path.Combine(_dir, name), text); }
        catch { /* read-only folder — keep running */ }
    }

    private void TryDelete(string name)
    {
        try { File.Delete(Path.Combine(_dir, name)); }
        catch { }
    }

    private sealed record ActivateReply(bool Ok, string? Code, string? Error);
}
