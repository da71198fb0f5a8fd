using System.Buffers.Binary;

namespace CamSaveStore.Core;

/// <summary>
/// Builds a playable MP4 directly from live H.264 fMP4 fragments.
/// </summary>
sealed class PhoneMp4Recording : IDisposable
{
    readonly FileStream _file;
    readonly List<PendingFragment> _pending = new(4);
    ulong? _origin;
    Dictionary<uint, uint> _timescales = new();
    ulong _lastTimestamp;
    ulong _pendingVideoTimestamp;
    bool _hasPendingVideo;
    uint _sequence;
    uint _lastSourceSequence;
    bool _disposed;

    public string Path { get; }
    public bool HasStarted => _origin.HasValue;
    public ulong Origin => _origin ?? 0;
    public ulong LastTimestamp => _lastTimestamp;
    public uint LastSourceSequence => _lastSourceSequence;

    public PhoneMp4Recording(string path)
    {
        Path = path;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // CreateNew throws if the file already exists. FileShare.Read lets readers open it while
        // recording.
        _file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
    }

    /// <summary>
    /// Returns the offset of the type field, searching only the first 512 bytes. The field at +8
    /// follows the type and version/flags.
    /// </summary>
    internal static int Box(byte[] data, string type)
    {
        var name = System.Text.Encoding.ASCII.GetBytes(type);
        int last = Math.Min(data.Length - 4, 512);
        for (int i = 4; i <= last; i++)
            if (data.AsSpan(i, 4).SequenceEqual(name)) return i;
        return -1;
    }

    /// <summary>
    /// Each track's timescale from the init: a tkhd names the track and the mdhd after it holds
    /// the scale. A version 1 box has 8-byte times, which moves either field 8 bytes on.
    /// </summary>
    internal static Dictionary<uint, uint> Timescales(byte[] init)
    {
        var scales = new Dictionary<uint, uint>();
        uint track = 0;
        for (int i = 4; i + 28 <= init.Length; i++)
        {
            bool tkhd = init.AsSpan(i, 4).SequenceEqual("tkhd"u8);
            if (!tkhd && !init.AsSpan(i, 4).SequenceEqual("mdhd"u8)) continue;
            uint value = BinaryPrimitives.ReadUInt32BigEndian(init.AsSpan(i + (init[i + 4] == 1 ? 24 : 16), 4));
            if (tkhd) track = value;
            else if (track > 0 && value > 0) scales[track] = value;
        }
        return scales;
    }

    /// <summary>
    /// The track id in tfhd: null without a tfhd, and 0 when the box is cut short.
    /// </summary>
    static uint? TrackId(byte[] fragment)
    {
        int offset = Box(fragment, "tfhd");
        if (offset < 0) return null;
        return offset + 12 <= fragment.Length ? BinaryPrimitives.ReadUInt32BigEndian(fragment.AsSpan(offset + 8, 4)) : 0;
    }

    // A fragment without tfhd counts as video. Otherwise only track 1 does.
    internal static bool IsVideo(byte[] fragment) => TrackId(fragment) is null or 1;

    internal static bool IsKey(byte[] fragment)
    {
        if (!IsVideo(fragment)) return false;
        int offset = Box(fragment, "trun");
        return offset >= 0 && offset + 28 <= fragment.Length &&
            (BinaryPrimitives.ReadUInt32BigEndian(fragment.AsSpan(offset + 24, 4)) & 0x00010000) == 0;
    }

    internal static uint SourceSequence(byte[] fragment)
    {
        int offset = Box(fragment, "mfhd");
        return offset < 0 || offset + 12 > fragment.Length ? 0 :
            BinaryPrimitives.ReadUInt32BigEndian(fragment.AsSpan(offset + 8, 4));
    }

    internal static bool TryReadTimestamp(byte[] fragment, out ulong timestamp)
    {
        int offset = Box(fragment, "tfdt");
        if (offset < 0 || offset + 16 > fragment.Length)
        {
            timestamp = 0;
            return false;
        }
        timestamp = BinaryPrimitives.ReadUInt64BigEndian(fragment.AsSpan(offset + 8, 8));
        return true;
    }

    public bool Write(byte[] init, byte[] fragment)
    {
        if (_disposed) return false;
        int tfdt = Box(fragment, "tfdt");
        if (tfdt < 0 || tfdt + 16 > fragment.Length) return false;
        ulong timestamp = BinaryPrimitives.ReadUInt64BigEndian(fragment.AsSpan(tfdt + 8, 8));
        uint sourceSequence = SourceSequence(fragment);
        // A sequence of 0 skips the duplicate check.
        if (sourceSequence > 0 && sourceSequence <= _lastSourceSequence) return false;
        bool video = IsVideo(fragment);
        bool key = video && IsKey(fragment);

        if (_origin is null)
        {
            // Nothing is written until a keyframe arrives with a non-empty init. The init is
            // written once, and that keyframe's timestamp becomes the origin.
            if (!key || init.Length == 0) return false;
            _origin = timestamp;
            _timescales = Timescales(init);
            _file.Write(init);
        }

        // The origin is a video time. Another track counts in its own timescale, so the origin is
        // converted to it; for example, 900000 at 90 kHz is 480000 at 48 kHz.
        ulong origin = _origin.Value;
        if (!video && _timescales.TryGetValue(1, out var videoScale) &&
            _timescales.TryGetValue(TrackId(fragment) ?? 0, out var scale))
            origin = (ulong)((UInt128)origin * scale / videoScale);
        if (timestamp < origin) return false;
        byte[] rebased = (byte[])fragment.Clone();
        // For example, with origin 1000000 and timestamp 1003000, the rebased value is 3000.
        ulong relative = timestamp - origin;
        BinaryPrimitives.WriteUInt64BigEndian(rebased.AsSpan(tfdt + 8, 8), relative);
        // Finalize the previous video fragment from the gap between base media
        // decode times. The sample duration equals the time to this next video
        // fragment.
        if (video && _hasPendingVideo)
        {
            if (timestamp > _pendingVideoTimestamp)
            {
                // For example, if the held fragment is at 90000 and the next is at 93000, the
                // duration is 3000. The value is clamped to 1..450000.
                uint duration = (uint)Math.Clamp(timestamp - _pendingVideoTimestamp, 1, 450000UL);
                // While _hasPendingVideo is set, _pending[0] is always the held video fragment.
                var span = _pending[0].Data;
                int trun = Box(span, "trun");
                if (trun >= 0 && trun + 20 <= span.Length)
                    BinaryPrimitives.WriteUInt32BigEndian(span.AsSpan(trun + 16, 4), duration);
            }
            // The disk is flushed only when the new fragment is a keyframe.
            FlushPending(key);
        }

        // A video fragment is held until the next video fragment arrives so its duration can be
        // patched from the gap. Non-video fragments that arrive meanwhile queue behind it, which
        // keeps the file order.
        if (video)
        {
            _pending.Add(new PendingFragment(rebased, true, key, timestamp));
            _pendingVideoTimestamp = timestamp;
            _hasPendingVideo = true;
        }
        else if (_hasPendingVideo)
        {
            _pending.Add(new PendingFragment(rebased, false, false, timestamp));
            // At 64 queued fragments, the held video fragment is written with its duration
            // unpatched.
            if (_pending.Count >= 64) FlushPending(false);
        }
        else WriteFragment(rebased);
        if (sourceSequence > _lastSourceSequence) _lastSourceSequence = sourceSequence;
        // Stores the absolute timestamp, not the rebased one.
        if (timestamp > _lastTimestamp) _lastTimestamp = timestamp;
        return true;
    }

    void FlushPending(bool flushDisk)
    {
        foreach (var pending in _pending) WriteFragment(pending.Data);
        _pending.Clear();
        _hasPendingVideo = false;
        if (flushDisk) _file.Flush();
    }

    void WriteFragment(byte[] rebased)
    {
        // Keep mfhd sequence strictly increasing in the playable file.
        int mfhd = Box(rebased, "mfhd");
        if (mfhd >= 0 && mfhd + 12 <= rebased.Length)
            BinaryPrimitives.WriteUInt32BigEndian(rebased.AsSpan(mfhd + 8, 4), ++_sequence);
        _file.Write(rebased);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        bool streamEmpty;
        // The file is closed even if the last write throws.
        try { if (_pending.Count > 0) FlushPending(true); }
        finally { streamEmpty = _file.Length == 0; _file.Dispose(); }
        if (streamEmpty)
            // No segment was ever accepted for this stream — don't leave a
            // frame-less MP4 stub in the archive for the UI to enumerate.
            File.Delete(Path);
    }

    sealed record PendingFragment(byte[] Data, bool IsVideo, bool IsKey, ulong Timestamp);
}
