using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace CamSaveStore.Core.Cameras;

/// <summary>
/// Scores a frame's picture by average brightness, so that a dark still can be told
/// apart from a usable one.
/// </summary>
internal static class FrameBrightness
{
    /// <summary>
    /// Average luma of the frame JPEG (0-255), or null when it can't be decoded.
    /// Downscaled to 16x16 first so this stays cheap.
    /// </summary>
    public static int? AverageLuma(byte[] jpeg)
    {
        var grid = LumaGrid(jpeg);
        if (grid is null) return null;

        long sum = 0;
        foreach (var g in grid) sum += g;
        // The integer mean truncates; for the default 16×16 grid it averages 256 cells.
        return (int)(sum / grid.Length);
    }

    /// <summary>
    /// The frame as an n×n grid of mean luma (0-255). Shared with the motion detector,
    /// which works from differences between consecutive frames.
    /// </summary>
    public static byte[]? LumaGrid(byte[] jpeg, int n = 16)
    {
        // Any decode or resize failure yields null instead of throwing.
        try
        {
            // Loading as L8 converts the picture to luma during decode.
            using var image = Image.Load<L8>(jpeg);
            // The resize ignores aspect ratio; each cell covers one n-th of the width and of the
            // height.
            image.Mutate(x => x.Resize(n, n));

            var grid = new byte[n * n];
            int i = 0;
            // Rows are read top to bottom, filling the grid row-major, so a cell index means the
            // same area in every frame.
            image.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < accessor.Height; y++)
                    foreach (var px in accessor.GetRowSpan(y))
                        grid[i++] = px.PackedValue;
            });
            return grid;
        }
        catch { return null; }
    }
}
