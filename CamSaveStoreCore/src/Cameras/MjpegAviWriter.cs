using System.Buffers.Binary;
using System.Text;

namespace CamSaveStore.Core.Cameras;

/// <summary>
/// Writes a minimal MJPEG-in-AVI file to disk, frame by frame. Chosen over MP4 because a
/// JPEG is already a complete picture and AVI's index scheme lets the clip be assembled
/// as it grows, with no re-muxing at the end and no native encoder to bundle. The output
/// holds one video stream and, when an audio rate is given, one PCM audio stream.
/// </summary>
public sealed class MjpegAviWriter : IDisposable
{
    private readonly FileStream _fs;
    private readonly BinaryWriter _w;
    /// <summary>
    /// Offsets are relative to the movi tag, 4 bytes before _moviStart; Finish writes them as int.
    /// </summary>
    private readonly List<(string Tag, long Offset, int Length)> _index = new();
    private readonly int _audioRate;
    private long _audioSamples;
    private long _audioLenPos;

    private int _width, _height;
    private int _frameCount;
    private long _moviStart;      // offset of the movi list's data (after its type tag)
    private long _moviSizePos;    // position of the movi list size word, patched at the end
    private long _ratePos;        // several header words are only known once frames exist
    private long _microSecPerFramePos;
    private long _totalFramesPos;
    private long _widthPos;
    private long _heightPos;
    private long _streamLenPos;
    private DateTimeOffset _firstAt;
    private DateTimeOffset _lastAt;
    private bool _headerWritten;

    public int FrameCount => _frameCount;
    public string Path { get; }
    public bool HasAudio => _audioRate > 0;

    public MjpegAviWriter(string path, int audioRate = 0)
    {
        Path = path;
        _audioRate = audioRate;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // FileShare.Read lets other readers open the file while it is still being written.
        _fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        _w = new BinaryWriter(_fs);
    }

    /// <summary>Appends one JPEG frame. The first frame's dimensions fix the file's geometry.</summary>
    public void Write(byte[] jpeg, DateTimeOffset at)
    {
        // A frame that doesn't start with SOI is dropped without being counted or indexed.
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) return;   // not a complete JPEG

        // The header waits for the first frame because width and height come from it. With no
        // frames, nothing is written and the file stays empty.
        if (!_headerWritten)
        {
            (_width, _height) = ReadDimensions(jpeg);
            _firstAt = at;
            WriteHeader();
            _headerWritten = true;
        }
        _lastAt = at;

        // The first frame's offset is 4, counted from the movi tag, as players that seek with
        // idx1 read it.
        long chunkStart = _fs.Position - _moviStart + 4;
        _w.Write(Tag("00dc"));                          // stream 0, compressed video
        _w.Write(jpeg.Length);
        _w.Write(jpeg);
        // The pad byte is counted in neither the chunk length nor the index.
        if ((jpeg.Length & 1) == 1) _w.Write((byte)0);  // chunks are word-aligned

        _index.Add(("00dc", chunkStart, jpeg.Length));
        _frameCount++;
    }

    /// <summary>
    /// Appends audio, zero-filled wherever the camera dropped blocks. The padding matters:
    /// the file only holds what arrived, so without it the sound would drift earlier the
    /// further the recording ran and every later frame would show things late.
    /// </summary>
    public void WriteAudio(short[] pcm, DateTimeOffset at)
    {
        // Audio that arrives before the first frame is dropped, since there is no _firstAt to
        // measure from yet.
        if (_audioRate <= 0 || !_headerWritten || pcm.Length == 0) return;

        // This is the sample count that should already be in the file if this block ends at `at`.
        // For example, 2 s at 8000 Hz with a 1010-sample block gives 14,990.
        long expected = (long)((at - _firstAt).TotalSeconds * _audioRate) - pcm.Length;
        // A block landing more than half a second behind what is already written is dropped.
        if (_audioSamples > expected + _audioRate / 2) return;     // duplicate of what's there

        // More than half a second of gap is real loss; anything shorter is timestamp
        // rounding, not silence.
        if (expected - _audioSamples > _audioRate / 2)
            WritePcm(new short[expected - _audioSamples]);

        WritePcm(pcm);
    }

    void WritePcm(short[] pcm)
    {
        var wav = new byte[pcm.Length * 2];
        // Two bytes a sample, in host byte order.
        Buffer.BlockCopy(pcm, 0, wav, 0, wav.Length);

        long chunkStart = _fs.Position - _moviStart + 4;
        _w.Write(Tag("01wb"));       // stream 1, wave audio
        _w.Write(wav.Length);
        _w.Write(wav);
        // Audio chunks are always an even length, so they never need a pad byte.
        _index.Add(("01wb", chunkStart, wav.Length));
        _audioSamples += pcm.Length;
    }

    void WriteHeader()
    {
        // RIFF/AVI header list opens the file; the words only known at the end are
        // placeholders that Finish() patches once the final frame count and bytes are known.
        _w.Write(Tag("RIFF"));
        _w.Write(0);                 // placeholder: total file size
        _w.Write(Tag("AVI "));

        _w.Write(Tag("LIST"));
        // 192 = 4 (hdrl) + 64 (avih) + 124 (video strl); the audio strl adds 8 + 94. Changing any
        // chunk below means changing these sizes.
        _w.Write(192 + (HasAudio ? 102 : 0)); // hdrl size; every hdrl byte is written below
        _w.Write(Tag("hdrl"));

        // avih: the main header, read by players for overall geometry and timing.
        _w.Write(Tag("avih"));
        _w.Write(56);
        _microSecPerFramePos = _fs.Position;
        _w.Write(33333);             // dwMicroSecPerFrame placeholder (~30 fps, patched later)
        _w.Write(0);                 // dwMaxBytesPerSec (advisory, unused by most players)
        _w.Write(0);                 // dwPaddingGranularity
        _w.Write(0x10);              // AVIF_HASINDEX: there is an idx1 to seek with
        _totalFramesPos = _fs.Position;
        _w.Write(0);                 // dwTotalFrames placeholder
        _w.Write(0);                 // dwInitialFrames
        _w.Write(HasAudio ? 2 : 1);  // stream count
        _w.Write(0);                 // dwSuggestedBufferSize
        _widthPos = _fs.Position;
        // Width and height are already known here because the header is written after the first
        // frame.
        _w.Write(_width);
        _heightPos = _fs.Position;
        _w.Write(_height);
        _w.Write(0); _w.Write(0); _w.Write(0); _w.Write(0); // dwReserved

        // strl: one video stream, MJPG, at the measured frame rate.
        _w.Write(Tag("LIST"));
        _w.Write(116);               // size of the video strl written below
        _w.Write(Tag("strl"));

        _w.Write(Tag("strh"));
        _w.Write(56);
        _w.Write(Tag("vids"));
        _w.Write(Tag("MJPG"));       // fccHandler: players pick the codec from this
        _w.Write(0);                 // dwFlags
        _w.Write((short)0);          // wPriority
        _w.Write((short)0);          // wLanguage
        _w.Write(0);                 // dwInitialFrames
        _w.Write(1);                 // dwScale
        _ratePos = _fs.Position;
        // This position holds dwRate; Finish overwrites it with the rounded fps.
        _w.Write(30);                // dwRate placeholder (frames per second)
        _w.Write(0);                 // dwStart
        _streamLenPos = _fs.Position;
        _w.Write(0);                 // dwLength placeholder
        _w.Write(0);                 // dwSuggestedBufferSize
        _w.Write(-1);                // dwQuality: default quality
        _w.Write(0);                 // dwSampleSize: 0 = variable-size frames
        // rcFrame: left, top, right, bottom.
        _w.Write((short)0); _w.Write((short)0); _w.Write((short)_width); _w.Write((short)_height);

        _w.Write(Tag("strf"));
        _w.Write(40);
        _w.Write(40);                // biSize
        _w.Write(_width);
        _w.Write(_height);
        _w.Write((short)1);          // biPlanes
        _w.Write((short)24);         // biBitCount: JPEG decodes to 24-bit
        _w.Write(Tag("MJPG"));       // biCompression
        // biSizeImage, e.g. 640 × 480 × 3 = 921,600.
        _w.Write(_width * _height * 3);
        _w.Write(0); _w.Write(0); _w.Write(0); _w.Write(0); // biXPelsPerMeter … biClrImportant

        if (HasAudio)
        {
            // PCM, because it needs no codec. Mono, 16 bits a sample.
            _w.Write(Tag("LIST"));
            _w.Write(94);
            _w.Write(Tag("strl"));

            _w.Write(Tag("strh"));
            _w.Write(56);
            _w.Write(Tag("auds"));
            _w.Write(0);             // fccHandler: raw PCM needs none
            _w.Write(0); _w.Write((short)0); _w.Write((short)0); _w.Write(0);
            _w.Write(1);             // dwScale
            _w.Write(_audioRate);    // dwRate: with dwScale, samples per second
            _w.Write(0);             // dwStart
            _audioLenPos = _fs.Position;
            _w.Write(0);             // dwLength placeholder (in samples)
            // dwSuggestedBufferSize: one second of 16-bit mono audio.
            _w.Write(_audioRate * 2);
            _w.Write(-1);
            _w.Write(2);             // dwSampleSize: one 16-bit mono sample
            _w.Write((short)0); _w.Write((short)0); _w.Write((short)0); _w.Write((short)0);

            _w.Write(Tag("strf"));
            // 16 bytes of PCM format plus the 2-byte cbSize; 94 = 4 + 64 + 26.
            _w.Write(18);            // WAVEFORMATEX with no extension
            _w.Write((short)1);      // PCM: has to match the handler above
            _w.Write((short)1);      // nChannels: mono
            _w.Write(_audioRate);
            _w.Write(_audioRate * 2); // nAvgBytesPerSec: mono, 2 bytes a sample
            _w.Write((short)2);      // nBlockAlign
            _w.Write((short)16);     // wBitsPerSample
            _w.Write((short)0);      // cbSize: no extension data follows
        }

        _w.Write(Tag("LIST"));
        _moviSizePos = _fs.Position;
        _w.Write(0);                 // size placeholder
        _w.Write(Tag("movi"));
        // The movi size is measured from here, and chunk offsets from the tag 4 bytes before.
        _moviStart = _fs.Position;
    }

    /// <summary>Writes the idx1 index and patches every placeholder with the real values.</summary>
    void Finish()
    {
        if (!_headerWritten) return;

        long endPos = _fs.Position;
        // The + 4 counts the movi tag itself.
        int moviListSize = (int)(endPos - _moviStart) + 4; // from the 'movi' tag through all chunks

        // idx1: offsets here are relative to the movi tag.
        _w.Write(Tag("idx1"));
        // Each index entry is 16 bytes: tag, flags, offset, length.
        _w.Write(_index.Count * 16);
        foreach (var (tag, offset, length) in _index)
        {
            _w.Write(Tag(tag));
            // The key-frame flag is set on audio entries too.
            _w.Write(16);            // AVIIF_KEYFRAME: every frame is self-contained
            _w.Write((int)offset);
            _w.Write(length);
        }

        long fileEnd = _fs.Position;
        // The rate that matches what was actually received, so playback runs at the
        // recorded speed instead of racing or dragging.
        double fps = MeasuredFps();

        // The RIFF size excludes its own tag and size word.
        Patch(4, (int)(fileEnd - 8));              // RIFF size excludes the first 8 bytes
        Patch(_moviSizePos, moviListSize);
        Patch(_totalFramesPos, _frameCount);
        Patch(_streamLenPos, _frameCount);
        if (HasAudio) Patch(_audioLenPos, (int)_audioSamples);
        // Microseconds per frame, e.g. 12.5 fps gives 80,000.
        Patch(_microSecPerFramePos, fps > 0 ? (int)(1_000_000 / fps) : 33333);
        // dwRate is a whole number over dwScale 1. Math.Round rounds halves to even, so 12.5
        // becomes 12.
        Patch(_ratePos, fps > 0 ? (int)Math.Round(fps) : 30);

        _fs.Seek(0, SeekOrigin.End);
    }

    /// <summary>Frames per second implied by the timestamps, clamped to something a player accepts.</summary>
    double MeasuredFps()
    {
        // With fewer than two frames there is no interval to measure, so 15 fps is used.
        if (_frameCount < 2) return 15;
        double seconds = (_lastAt - _firstAt).TotalSeconds;
        if (seconds <= 0) return 15;
        // For example, 121 frames spanning 10 s gives 12 fps.
        return Math.Clamp((_frameCount - 1) / seconds, 1, 60);
    }

    void Patch(long pos, int value)
    {
        // The position is restored so appending can carry on after a patch.
        long here = _fs.Position;
        _fs.Seek(pos, SeekOrigin.Begin);
        Span<byte> buf = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(buf, value);
        _fs.Write(buf);
        _fs.Seek(here, SeekOrigin.Begin);
    }

    /// <summary>Finds width and height in the first JPEG frame's SOF segment.</summary>
    internal static (int Width, int Height) ReadDimensions(byte[] jpeg)
    {
        int i = 2; // past SOI
        // The bound keeps every byte up to i + 8 readable.
        while (i + 9 < jpeg.Length)
        {
            if (jpeg[i] != 0xFF) { i++; continue; }
            byte marker = jpeg[i + 1];
            // SOF0..SOF15 carry the frame size, except 0xC4/0xC8/0xCC which are not frames
            bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
            if (sof)
            {
                // SOF layout after the marker: length (2), precision (1), height (2), width (2).
                int height = (jpeg[i + 5] << 8) | jpeg[i + 6];
                int width  = (jpeg[i + 7] << 8) | jpeg[i + 8];
                return (width, height);
            }
            int segLen = (jpeg[i + 2] << 8) | jpeg[i + 3];
            // A length below 2 can't advance i, so the scan stops rather than loop.
            if (segLen < 2) break;
            i += 2 + segLen;
        }
        return (640, 480); // the camera's VGA norm, used when the scan cannot resolve it
    }

    private static byte[] Tag(string s) => Encoding.ASCII.GetBytes(s);

    public void Dispose()
    {
        // Finish runs inside try so both streams are closed even if patching throws.
        try { Finish(); }
        finally { _w.Dispose(); _fs.Dispose(); }
    }
}
