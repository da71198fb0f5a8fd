/*
 * Wraps a 40-byte night-settings block and reads or edits its little-endian fields directly. The
 * constructor copies up to 40 bytes into a new buffer, so short input is zero-padded and extra
 * bytes are dropped. WithMode and WithSchedule leave the instance unchanged and return edited
 * copies; WithSchedule also sets the mode to ModeSchedule.
 */
using System.Buffers.Binary;

namespace CamSaveStore.Core.Cameras;

public sealed class NightConfig
{
    public const int Size = 40;

    public const int ModeManual = 0;
    public const int ModeAuto = 1;
    public const int ModeSchedule = 2;

    public NightConfig(byte[] raw)
    {
        Raw = new byte[Size];
        Array.Copy(raw, Raw, Math.Min(raw.Length, Size));
    }

    public byte[] Raw { get; }

    public bool HasSensor =>
        BinaryPrimitives.ReadUInt16LittleEndian(Raw.AsSpan(6)) is 0 or 2;

    public bool LampOn =>
        BinaryPrimitives.ReadInt16LittleEndian(Raw.AsSpan(8)) != 0;

    public int Mode => BinaryPrimitives.ReadInt32LittleEndian(Raw.AsSpan(20));

    /// <summary>
    /// Bin i is bit i%32 of the word at 24 + (i/32)*4; for example, bin 40 is bit 8 of the word at
    /// offset 28.
    /// </summary>
    private bool Slot(int i) =>
        (BinaryPrimitives.ReadUInt32LittleEndian(Raw.AsSpan(24 + i / 32 * 4)) >> (i % 32) & 1) == 1;

    // The three u32s at 24..36 are a 96-bin day map of 15-minute slots.
    public (int Start, int End)? Schedule
    {
        get
        {
            var on = Enumerable.Range(0, 96).Select(Slot).ToArray();
            // A map that is all on or all off has no edges, so First would throw.
            if (on.All(x => !x) || on.All(x => x))
                return null;
            // Predecessors wrap from 0 to 95, so with bins 88..95 and 0..23 on, start is 88 (1320
            // minutes) and end is 24 (360 minutes).
            var start = Enumerable.Range(0, 96).First(i => on[i] && !on[(i + 95) % 96]);
            var end = Enumerable.Range(0, 96).First(i => !on[i] && on[(i + 95) % 96]);
            return (start * 15, end * 15);
        }
    }

    public NightConfig WithMode(int mode)
    {
        var copy = new NightConfig(Raw);
        BinaryPrimitives.WriteInt32LittleEndian(copy.Raw.AsSpan(20), mode);
        return copy;
    }

    // Bins that start inside [start, end) are on; a wrapping window covers both sides of midnight.
    public NightConfig WithSchedule(int startMinute, int endMinute)
    {
        var copy = WithMode(ModeSchedule);
        var words = new uint[3];
        for (int i = 0; i < 96; i++)
        {
            int t = i * 15;
            // With start 1320 and end 360, bin 90 (1350) and bin 2 (30) are on, and bin 40 (600)
            // is off.
            bool on = startMinute <= endMinute
                ? t >= startMinute && t < endMinute
                : t >= startMinute || t < endMinute;
            if (on) words[i / 32] |= 1u << (i % 32);
        }
        for (int i = 0; i < 3; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(copy.Raw.AsSpan(24 + i * 4), words[i]);
        return copy;
    }
}
