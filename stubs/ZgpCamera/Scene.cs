// Stand-in for a camera's sensor and microphone: it draws the frames (a moving block over a
// plain scene), makes a steady tone in IMA ADPCM, and writes the recording a card leaves.
using System.Buffers.Binary;
using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace CamSaveStore.Stubs;

public sealed class Scene
{
    public const int AudioRate = 8000;
    private static readonly JpegEncoder Encoder = new() { Quality = 70 };
    private int _tick;

    public int Width { get; set; } = 320;
    public int Height { get; set; } = 240;
    public int Brightness { get; set; } = 50;
    public int Contrast { get; set; } = 50;
    public bool Flip { get; set; }
    public bool Mirror { get; set; }

    /// <summary>The next frame: a grey-blue scene with a bright block that moves each frame.</summary>
    public byte[] NextFrame()
    {
        var step = _tick++;
        using var image = new Image<Rgb24>(Width, Height, new Rgb24(60, 80, 100));
        var block = Math.Max(8, Width / 6);
        var x = step * Width / 12 % Math.Max(1, Width - block);
        var y = Height / 3;
        image.ProcessPixelRows(rows =>
        {
            for (var r = y; r < Math.Min(Height, y + block); r++)
            {
                var row = rows.GetRowSpan(r);
                for (var c = x; c < Math.Min(Width, x + block); c++) row[c] = new Rgb24(240, 200, 40);
            }
        });
        image.Mutate(m =>
        {
            m.Brightness(0.5f + Brightness / 100f).Contrast(0.5f + Contrast / 100f);
            if (Flip) m.Flip(FlipMode.Vertical);
            if (Mirror) m.Flip(FlipMode.Horizontal);
        });
        using var output = new MemoryStream();
        image.Save(output, Encoder);
        return output.ToArray();
    }

    // ---- a steady 440 Hz tone, IMA ADPCM ----
    private static readonly int[] Steps =
    [
        7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60, 66, 73, 80, 88, 97,
        107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408, 449, 494, 544, 598, 658, 724,
        796, 876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066, 2272, 2499, 2749, 3024, 3327, 3660, 4026,
        4428, 4871, 5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899, 15289, 16818, 18500,
        20350, 22385, 24623, 27086, 29794, 32767,
    ];
    private static readonly int[] IndexMove = [-1, -1, -1, -1, 2, 4, 6, 8];
    private long _sample;
    private int _predictor, _index;

    /// <summary>One block: predictor, index, a pad byte, then two samples a byte, low nibble first.</summary>
    public byte[] NextAudioBlock(int samples = 504)
    {
        var block = new byte[4 + samples / 2];
        BinaryPrimitives.WriteInt16LittleEndian(block, (short)_predictor);
        block[2] = (byte)_index;
        for (var i = 0; i < samples; i++)
        {
            var pcm = (int)(8000 * Math.Sin(2 * Math.PI * 440 * _sample++ / AudioRate));
            var nibble = Encode(pcm);
            block[4 + i / 2] |= (byte)(i % 2 == 0 ? nibble : nibble << 4);
        }
        return block;
    }

    private int Encode(int pcm)
    {
        var step = Steps[_index];
        var diff = pcm - _predictor;
        var nibble = 0;
        if (diff < 0) { nibble = 8; diff = -diff; }
        var delta = step >> 3;
        if (diff >= step) { nibble |= 4; diff -= step; delta += step; }
        if (diff >= step >> 1) { nibble |= 2; diff -= step >> 1; delta += step >> 1; }
        if (diff >= step >> 2) { nibble |= 1; delta += step >> 2; }
        _predictor = Math.Clamp((nibble & 8) != 0 ? _predictor - delta : _predictor + delta, -32768, 32767);
        _index = Math.Clamp(_index + IndexMove[nibble & 7], 0, 88);
        return nibble;
    }

    /// <summary>
    /// The recording a card leaves: RIFF/AVI with an avih frame time and an IMA ADPCM audio
    /// stream, a movi of 00dc JPEG frames and 01wb ADPCM blocks, header sizes 0 and no idx1.
    /// </summary>
    public byte[] CardRecording(int seconds, int fps = 5)
    {
        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        void Tag(string t) => w.Write(Encoding.ASCII.GetBytes(t));
        void Chunk(string t, byte[] body) { Tag(t); w.Write(body.Length); w.Write(body); if (body.Length % 2 == 1) w.Write((byte)0); }

        Tag("RIFF"); w.Write(0); Tag("AVI ");
        Tag("LIST"); w.Write(0); Tag("hdrl");
        var avih = new byte[56];
        BinaryPrimitives.WriteInt32LittleEndian(avih, 1_000_000 / fps);
        Chunk("avih", avih);
        Tag("LIST"); w.Write(0); Tag("strl");
        var vids = new byte[56]; Encoding.ASCII.GetBytes("vidsMJPG").CopyTo(vids, 0);
        Chunk("strh", vids);
        Chunk("strf", new byte[40]);
        Tag("LIST"); w.Write(0); Tag("strl");
        var auds = new byte[56]; Encoding.ASCII.GetBytes("auds").CopyTo(auds, 0);
        Chunk("strh", auds);
        var wave = new byte[20];
        BinaryPrimitives.WriteInt16LittleEndian(wave, 0x11);          // IMA ADPCM
        BinaryPrimitives.WriteInt16LittleEndian(wave.AsSpan(2), 1);
        BinaryPrimitives.WriteInt32LittleEndian(wave.AsSpan(4), AudioRate);
        Chunk("strf", wave);
        Tag("LIST"); w.Write(0); Tag("movi");
        var blocksPerFrame = AudioRate / fps / 504.0;
        var blocks = 0.0;
        for (var f = 0; f < seconds * fps; f++)
        {
            Chunk("00dc", NextFrame());
            for (blocks += blocksPerFrame; blocks >= 1; blocks--) Chunk("01wb", NextAudioBlock());
        }
        w.Flush();
        return ms.ToArray();
    }
}
