using System.Buffers.Binary;
using System.Text;

namespace CamSaveStore.Core.Cameras;

/// <summary>
/// Rebuilds an MJPEG AVI that a non-seekable SD card left without its idx1/hdrl, so the
/// old headers (size 0, frame count 0, no index) made it unplayable. The JPEG frames and
/// their order are intact in these files, which is all a writer that regenerates the
/// index needs. When the audio track survived, its IMA ADPCM is decoded and muxed back in.
/// </summary>
public static class CardAvi
{
    /// <summary>Audio rate used when the header gives none or an implausible one.</summary>
    private const int DefaultRate = 8000;

    /// <summary>
    /// Writes a repaired copy of <paramref name="source"/> to <paramref name="destination"/>
    /// and returns the frame count, or 0 when no frames survive. <paramref name="seconds"/>
    /// is the recording's length from the filename and anchors the timing.
    /// </summary>
    public static int Rebuild(string source, string destination, int seconds, DateTimeOffset startedAt)
    {
        // The whole file is held in memory, and every offset below indexes this array.
        var data = File.ReadAllBytes(source);
        long frameUs = 0;
        // The end defaults to the file length, so a search that never finds movi scans to the end.
        int sampleRate = 0, start = -1, end = data.Length;

        // Pull the original framerate and audio rate out of headers that may be valid.
        if (data.Length >= 12 && Text(data, 0) == "RIFF" && Text(data, 8) == "AVI ")
        {
            int at = 12;
            string kind = "";
            while (at + 8 <= data.Length)
            {
                string tag = Text(data, at);
                int len = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at + 4));

                if (tag == "LIST")
                {
                    if (at + 12 <= data.Length && Text(data, at + 8) == "movi")
                    {
                        start = at + 12;
                        // The end is clamped to the file length because a cut-off card file can
                        // declare a movi larger than what was saved, and a size the card never
                        // wrote (0) runs to the end. The 8L keeps a huge declared length from
                        // overflowing int.
                        end = len > 0 ? (int)Math.Min(at + 8L + len, data.Length) : data.Length;
                        break;        // movi is the last chunk that carries frames
                    }
                    // Skipping only tag, size and type (12 bytes) enters the list instead of
                    // jumping over it, so the avih, strh and strf inside hdrl get read.
                    at += 12;         // hdrl: descend into it
                    continue;
                }

                if (len < 0 || at + 8L + len > data.Length)
                    break;            // garbage here; fall through to byte scanning

                // At most 64 bytes are read from each chunk; every field used here sits in that
                // range.
                var body = data.AsSpan(at + 8, Math.Min(len, 64));
                if (tag == "avih" && body.Length >= 4)
                {
                    int us = BinaryPrimitives.ReadInt32LittleEndian(body);
                    // Only 10 ms to 1 s per frame (100 down to 1 fps) is accepted; anything else
                    // counts as unset.
                    if (us is >= 10_000 and <= 1_000_000) frameUs = us;
                }
                else if (tag == "strh" && body.Length >= 4)
                    kind = Encoding.ASCII.GetString(body[..4]);
                else if (tag == "strf" && kind == "auds" && body.Length >= 8)
                    sampleRate = BinaryPrimitives.ReadInt32LittleEndian(body[4..]);

                // Chunks are padded to an even length. For example, len 5 advances 8 + 5 + 1 = 14
                // bytes.
                at += 8 + len + (len & 1);
            }
        }

        // Corrupted headers: search the whole file and trust the frame stamps instead.
        if (start < 0)
        {
            start = Resync(data, 0, data.Length);
            end = data.Length;
        }
        if (start < 0) return 0;

        if (sampleRate is < 4_000 or > 48_000) sampleRate = DefaultRate;

        // Measure the audio duration first; it is the best clock for the frame timing.
        long soundSamples = 0;
        // The first pass has no picture callback, so it only counts frames and audio samples.
        int guess = Walk(data, start, end, null, b =>
        {
            // Each byte after the 4-byte header yields two samples, so a 256-byte block gives 504.
            if (b.Length > 4) soundSamples += (b.Length - 4) * 2; // 4 bytes/block are the predictor seed
        });
        if (guess == 0) return 0;

        // 83,333 µs is 12 fps, used when the header gave no usable frame time.
        long targetUs = frameUs > 0 ? frameUs : 83_333;
        // For example, 80,000 samples at 8000 Hz is 10 s, and over 120 frames that is 83,333 µs a
        // frame.
        long fromAudio  = soundSamples > 0 ? (soundSamples * 1_000_000 / sampleRate) / guess : 0;
        long fromRuntime = seconds > 0 ? (seconds * 1_000_000L) / guess : 0;

        // Audio duration is the trusted signal while it lies within half to double the
        // target. Otherwise the runtime is used when it is within 25% of the target,
        // and failing both the target itself.
        if (fromAudio >= targetUs / 2 && fromAudio <= targetUs * 2)       frameUs = fromAudio;
        else if (fromRuntime >= (targetUs * 3) / 4
              && fromRuntime <= (targetUs * 5) / 4)                        frameUs = fromRuntime;
        else                                                               frameUs = targetUs;

        using var writer = new MjpegAviWriter(destination, sampleRate);
        long picture = 0, samples = 0;

        // The second pass writes the file. Frame n is stamped n × frameUs; × 10 turns µs into 100
        // ns ticks.
        Walk(data, start, end,
            jpeg => writer.Write(jpeg, startedAt.AddTicks(picture++ * frameUs * 10)),
            block =>
            {
                var pcm = ImaAdpcm.DecodeBlock(block);
                if (pcm.Length == 0) return;
                samples += pcm.Length;
                // The stamp marks the end of the audio decoded so far, which is how WriteAudio
                // reads it.
                writer.WriteAudio(pcm, startedAt.AddTicks(samples * 10_000_000 / sampleRate));
            });

        // This count can be lower than the first pass's guess, because the writer drops chunks
        // that don't start with a JPEG SOI.
        return writer.FrameCount;
    }

    /// <summary>
    /// Walks the <c>movi</c> list, handing each video frame and audio block to the right
    /// callback. On an unparseable chunk the walk resyncs at the next frame stamp, which
    /// skips the short damaged runs without losing the rest.
    /// </summary>
    static int Walk(byte[] data, int start, int end, Action<byte[]>? picture, Action<byte[]>? sound)
    {
        int frames = 0;
        for (int at = start; at + 8 <= end;)
        {
            string tag = Text(data, at);
            int len = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at + 4));

            // A stamp is two digits followed by dc, db or wb.
            bool stamp = char.IsAsciiDigit(tag[0]) && char.IsAsciiDigit(tag[1])
                         && (tag[2..] is "dc" or "db" or "wb");
            bool known = stamp || tag is "LIST" or "JUNK" or "idx1";

            // Resyncing from at + 1 means the scan always moves forward, so it can't stall on the
            // same bad offset.
            if (!known || len < 0 || at + 8L + len > end)
            {
                at = Resync(data, at + 1, end);
                if (at < 0) break;
                continue;
            }

            if (tag == "LIST") { at += 12; continue; }   // descend into nested lists
            // idx1 follows movi, so nothing after it holds frames.
            if (tag == "idx1") break;
            if (tag.EndsWith("dc") || tag.EndsWith("db"))
            {
                picture?.Invoke(data.AsSpan(at + 8, len).ToArray());
                frames++;
            }
            else if (tag.EndsWith("wb"))
                sound?.Invoke(data.AsSpan(at + 8, len).ToArray());

            at += 8 + len + (len & 1);
        }
        return frames;
    }

    /// <summary>Finds the next frame stamp followed by a JPEG start marker.</summary>
    static int Resync(byte[] data, int from, int end)
    {
        // Ten bytes are needed: tag, length, then FF D8. Only 00dc matches, so audio after damage
        // is skipped until the next video frame.
        for (int i = from; i + 10 <= end; i++)
            if (data[i] == '0' && data[i + 1] == '0' && data[i + 2] == 'd' && data[i + 3] == 'c'
                && data[i + 8] == 0xFF && data[i + 9] == 0xD8)
                return i;
        return -1;
    }

    /// <summary>
    /// Latin1 maps every byte to one char, so any four bytes give a four-char tag without throwing.
    /// Callers ensure the four bytes exist.
    /// </summary>
    static string Text(byte[] data, int at) => Encoding.Latin1.GetString(data, at, 4);
}
