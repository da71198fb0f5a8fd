namespace CamSaveStore.Core.Cameras;

/// <summary>
/// IMA ADPCM, the codec the camera's AVI files store their audio in: four bits a
/// sample against 16.
/// </summary>
public static class ImaAdpcm
{
    static readonly int[] Steps =
    {
        7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45,
        50, 55, 60, 66, 73, 80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253,
        279, 307, 337, 371, 408, 449, 494, 544, 598, 658, 724, 796, 876, 963, 1060, 1166,
        1282, 1411, 1552, 1707, 1878, 2066, 2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428,
        4871, 5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899, 15289,
        16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767
    };

    /// <summary>
    /// This is indexed by the whole nibble: bits 0-2 pick the shift (3 lower bits down by one, 4 to
    /// 7 up by 2, 4, 6, 8) and bit 3 is the sign, so the table repeats.
    /// </summary>
    static readonly int[] IndexShift = { -1, -1, -1, -1, 2, 4, 6, 8, -1, -1, -1, -1, 2, 4, 6, 8 };

    /// <summary>
    /// Decodes one block. Each starts with the running predictor and index, seeding the
    /// next, so a block decodes on its own and a damaged one only loses its own audio.
    /// </summary>
    public static short[] DecodeBlock(ReadOnlySpan<byte> block)
    {
        // Fewer than 5 bytes is a header with no sample data.
        if (block.Length < 5) return Array.Empty<short>();

        // The cast to short sign-extends the little-endian 16-bit predictor.
        int predictor = (short)(block[0] | (block[1] << 8));
        // The index is clamped to 0-88, the bounds of Steps, so a damaged header can't index past
        // the table.
        int index = Math.Clamp((int)block[2], 0, 88);

        var data = block[4..];                  // block[3] is the header's padding byte
        // Each data byte yields two samples, low nibble first.
        var pcm = new short[data.Length * 2];
        int n = 0;

        foreach (var b in data)
        {
            pcm[n++] = Next(b & 0x0F, ref predictor, ref index);
            pcm[n++] = Next(b >> 4, ref predictor, ref index);
        }
        return pcm;
    }

    static short Next(int nibble, ref int predictor, ref int index)
    {
        int step = Steps[index];
        // For example, with step 16 and nibble 5: diff = 2 + 16 + 4 = 22, the predictor rises by
        // 22 and the index by 4.
        int diff = step >> 3;
        if ((nibble & 4) != 0) diff += step;
        if ((nibble & 2) != 0) diff += step >> 1;
        if ((nibble & 1) != 0) diff += step >> 2;

        // The predictor is clamped to the 16-bit sample range before it feeds the next nibble.
        predictor = Math.Clamp((nibble & 8) != 0 ? predictor - diff : predictor + diff, -32768, 32767);
        index = Math.Clamp(index + IndexShift[nibble], 0, 88);
        return (short)predictor;
    }
}
