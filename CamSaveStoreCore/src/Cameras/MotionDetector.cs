namespace CamSaveStore.Core.Cameras;

/// <summary>
/// Detects motion between consecutive still frames. Each grid is the 16x16 mean-luma
/// image from <see cref="FrameBrightness.LumaGrid"/>; every cell is compared to the same
/// cell in the previous frame.
///
/// <para>The first frame returns false, you can't compare against nothing.</para>
/// </summary>
public sealed class MotionDetector
{
    private byte[]? _prev;

    /// <summary>Luma step (0-255) a cell has to change by before it counts. Sized to beat
    /// sensor noise.</summary>
    public int CellThreshold { get; set; } = 20;

    /// <summary>Share of cells that must change to call it motion rather than noise.</summary>
    public double AreaFraction { get; set; } = 0.06;

    /// <param name="grid">A 16×16 mean-luma grid (0-255 a cell).</param>
    /// <returns>True when at least <see cref="AreaFraction"/> of the cells moved past the threshold.</returns>
    public bool Update(byte[] grid)
    {
        var prev = _prev;
        // The grid is stored before comparing, so the first frame, or one of a new size, becomes
        // the baseline.
        _prev = grid;

        if (prev is null || prev.Length != grid.Length) return false;

        int changed = 0;
        for (int i = 0; i < grid.Length; i++)
            if (Math.Abs(grid[i] - prev[i]) > CellThreshold) changed++;
        // With 256 cells and 0.06, 15 cells are needed. The floor of 2 keeps a single cell from
        // triggering when the fraction is tiny.
        return changed >= Math.Max(2, (int)(grid.Length * AreaFraction));
    }

    public void Reset() { _prev = null; }
}
