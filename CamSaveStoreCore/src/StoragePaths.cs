/*
 * Builds file names and folder paths for saved captures from a camera label, a capture time and a
 * MIME type. The label is sanitized once for the folder and again, with spaces turned to
 * underscores, for the file name, so the result is root/label/day/file.
 */
using System.Globalization;
using System.Text;

namespace CamSaveStore.Core;

public static class StoragePaths
{
    public const string PhotoExtension = "jpg";
    public const string VideoExtension = "mp4";
    public const string AviExtension = "avi";

    /// <summary>
    /// Example: "  Front Door/#2 " becomes "Front Door__2"; null, blank or "!!!" all yield the
    /// fallback.
    /// </summary>
    public static string SanitizeLabel(string? raw, string fallback = "Camera")
    {
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        var sb = new StringBuilder(raw.Length);
        foreach (var c in raw.Trim())
        {
            if (char.IsLetterOrDigit(c) || c is ' ' or '-' or '_') sb.Append(c);
            else sb.Append('_');
        }

        var clean = sb.ToString().Trim().Trim('_', ' ');
        // Caps at 48 characters and trims again so a cut never leaves a trailing separator.
        if (clean.Length > 48) clean = clean[..48].TrimEnd('_', ' ');
        return clean.Length > 0 ? clean : fallback;
    }

    public static string ExtensionForMime(string? mime)
    {
        // Matching is case-insensitive and any unknown or null type becomes mp4, so only the two
        // JPEG types count as photos.
        return mime?.ToLowerInvariant() switch
        {
            "image/jpeg" or "image/jpg" => PhotoExtension,
            "video/mp4" or "video/mpeg" => VideoExtension,
            "video/x-msvideo" or "video/avi" => AviExtension,
            _ => VideoExtension
        };
    }

    public static bool IsPhotoMime(string? mime) => ExtensionForMime(mime) == PhotoExtension;

    public static string BuildFileName(string camera, DateTimeOffset capturedAt, string mime)
    {
        // Spaces become underscores in the file name, while the folder label keeps them.
        var slug = SanitizeLabel(camera, "Camera").Replace(' ', '_');
        // Uses the offset's own clock time without converting to UTC, formatted with invariant
        // culture.
        var stamp = capturedAt.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        return $"CamSave_{slug}_{stamp}.{ExtensionForMime(mime)}";
    }

    public static string BuildPath(string root, string camera, DateTimeOffset capturedAt, string mime)
    {
        var label = SanitizeLabel(camera, "Camera");
        var day = capturedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var name = BuildFileName(camera, capturedAt, mime);
        return Path.Combine(root, label, day, name);
    }

    /// <summary>
    /// The path itself when it is free; on a name collision, 8 hex characters from a new Guid are
    /// inserted before the extension.
    /// </summary>
    public static string DistinctPath(string path) => File.Exists(path)
        ? Path.Combine(Path.GetDirectoryName(path)!,
            Path.GetFileNameWithoutExtension(path) + "_" + Guid.NewGuid().ToString("N")[..8] + Path.GetExtension(path))
        : path;
}
