/*
 * Steps an exposure value within 0–100 toward a luma target of 108. Once converged, it keeps
 * holding the value over a wider error band.
 */
namespace CamSaveStore.Core.Cameras;

public static class AutoExposure
{
    public const int Target = 108;
    public const int Narrow = 10;
    public const int Wide = 28;

    public static (int Exposure, bool Converged) Step(int current, int measuredLuma, bool converged)
    {
        int error = Target - measuredLuma;
        if (converged && Math.Abs(error) < Wide) return (current, true);
        if (Math.Abs(error) <= Narrow) return (current, true);
        // Error 50 gives delta 6, and error 100 gives 12, which is clamped to 8.
        int delta = Math.Clamp((int)Math.Round(error * 0.12), -8, 8);
        if (delta == 0) delta = Math.Sign(error);
        int next = Math.Clamp(current + delta, 0, 100);
        return (next, false);
    }
}
