using System.Buffers.Binary;

namespace CamSaveStore.Core.Cameras;

// Reassembly of messages the camera sends as several fragments.
public sealed class ZgpMessages
{
    private readonly Dictionary<int, byte[]> _parts = new();
    private int _id = -1;
    private int _count;

    // Returns the payload once the last fragment has arrived. Whole messages pass straight
    // through; a fragment of another message drops the one in progress and starts over.
    public byte[]? Push(byte[] b)
    {
        if (b.Length < 36 || b[0] != 50 || b[4] != 3 || b[14] != 3)
            return null;
        ushort id = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(16));
        ushort n = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(18));
        int len = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(20));
        int count = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(24));
        // Rejects payloads reaching past the buffer and fragment indices outside the count.
        if (len < 0 || len > b.Length - 36 || count is < 1 or > 256 || n >= count)
            return null;
        if (id != _id) { _id = id; _parts.Clear(); _count = count; }
        // A repeated index overwrites its fragment rather than counting twice.
        _parts[n] = b.AsSpan(36, len).ToArray();
        if (_parts.Count < _count)
            return null;
        using var ms = new MemoryStream();
        for (int i = 0; i < _count; i++)
            if (!_parts.TryGetValue(i, out var p)) return null;
            else ms.Write(p);
        // Reset so a later fragment with the same id starts a new message.
        _id = -1;
        _parts.Clear();
        return ms.ToArray();
    }
}
