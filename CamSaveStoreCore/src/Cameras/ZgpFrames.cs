namespace CamSaveStore.Core.Cameras;

/// <summary>
/// Reassembles still-frame packets back into JPEGs. Each packet carries a frame id and a
/// fragment number; fragments must arrive in order starting at 0, and the frame is done
/// once the JPEG end marker lands. Returns null until a complete frame lands; gaps reset
/// tracking, since a torn frame is better lost than glued to the next.
/// </summary>
public sealed class ZgpFrames
{
    private int _frame = -1;
    private readonly MemoryStream _buf = new();

    /// <summary>Hard cap: a runaway frame (missed EOI) mustn't grow without bound.</summary>
    private const int MaxBuffer = 512 * 1024;

    private int _nextFrag;

    public byte[]? Push(byte[] packet)
    {
        // Still-frame packets only.
        if (packet.Length < 24 || packet[4] != 3 || packet[14] != 0) return null;
        if (packet[..4] is not [50, 84, 69, 71]) return null;   // the "2TEG" magic

        // Frame id and fragment number are single bytes, so both range 0-255.
        int frame = packet[16];
        int number = packet[18];
        int skip = number == 0 ? 40 : 24;               // packet zero's head is longer
        // This guards packet zero, whose 40-byte head can be longer than the 24-byte minimum
        // above.
        if (packet.Length < skip) return null;

        // A new frame id, or a packet zero arriving mid-frame, starts over and drops
        // the half-built buffer.
        if (frame != _frame || (number == 0 && _nextFrag != 0))
        {
            _frame = frame;
            _nextFrag = 0;
            _buf.SetLength(0);
        }
        // Reset clears _frame, so the rest of that frame is refused until a new packet zero
        // arrives.
        if (number != _nextFrag) { Reset(); return null; }
        _buf.Write(packet, skip, packet.Length - skip);
        _nextFrag++;
        // The check runs after the write, so the buffer can pass 512 kB by one packet before it is
        // dropped.
        if (_buf.Length > MaxBuffer) { Reset(); return null; }   // no EOI within 512 kB: lost

        if (_buf.Length < 4) return null;
        // GetBuffer returns the backing array, which can be longer than len; only the first len
        // bytes are valid.
        var data = _buf.GetBuffer();
        int len = (int)_buf.Length;
        if (data[0] != 0xFF || data[1] != 0xD8) return null;    // sanity-check the SOI
        // The first FF D9 ends the frame; any bytes after it in the same packet are discarded.
        int end = IndexOfEoi(data, len);
        if (end < 0) return null;

        var jpeg = new byte[end + 2];
        Array.Copy(data, jpeg, end + 2);
        Reset();
        return jpeg;
    }

    void Reset() { _frame = -1; _nextFrag = 0; _buf.SetLength(0); }

    static int IndexOfEoi(byte[] data, int len)
    {
        for (int i = 2; i < len - 1; i++)
            if (data[i] == 0xFF && data[i + 1] == 0xD9) return i;
        return -1;
    }
}
