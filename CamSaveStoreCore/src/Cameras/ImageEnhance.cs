using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace CamSaveStore.Core.Cameras;

/// <summary>
/// Noise-reduces stored frames at serve time. The camera's sensor is noisy; this raises
/// perceived quality without touching the archive. Non-destructive, and a decode failure
/// falls back to the original bytes.
/// </summary>
public static class ImageEnhance
{
    /// <summary>The preview's own quality: visually lossless, much smaller than 95.</summary>
    static readonly JpegEncoder Encoder = new() { Quality = 88 };

    /// <summary>
    /// Returns newly encoded bytes, or the input array itself when anything fails.
    /// </summary>
    public static byte[] Apply(byte[] jpeg)
    {
        try
        {
            // Rgb24 drops alpha, which a JPEG doesn't carry anyway.
            using var image = Image.Load<Rgb24>(jpeg);
            image.Mutate(ctx => ctx
                // Blind noise reduction. 0.6 kills most sensor grain while keeping
                // plate-edge contrast above ANPR's detection threshold; going higher
                // starts filtering out the characters themselves.
                .GaussianBlur(0.6f)
                // Compensate for the softness blur adds and lift dark evening frames.
                .Brightness(1.05f)
                .Contrast(1.12f)
                .Saturate(1.18f)
                // Light sharpening: the blur removed the noise, this brings back edges.
                .GaussianSharpen(0.7f));

            // The input size is only a capacity hint; ToArray returns just the bytes written.
            using var output = new MemoryStream(jpeg.Length);
            image.Save(output, Encoder);
            return output.ToArray();
        }
        catch { return jpeg; }
    }
}
