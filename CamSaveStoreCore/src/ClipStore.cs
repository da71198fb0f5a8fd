using System.Globalization;
using System.Text.RegularExpressions;

namespace CamSaveStore.Core;

/// <summary>
/// The recordings library: Root/&lt;camera&gt;/&lt;yyyy-MM-dd&gt;/&lt;file&gt;. Root is read on every
/// call, since the settings can move it while the store runs.
/// </summary>
public sealed class ClipStore
{
    private static readonly Regex Stamp = new(@"_(\d{8}_\d{6})", RegexOptions.Compiled);
    private static readonly Regex Day = new(@"^\d{4}-\d{2}-\d{2}$", RegexOptions.Compiled);

    private readonly StoreOptions _options;

    public ClipStore(StoreOptions options) => _options = options;

    public sealed record StorageUsage(int ClipCount, long UsedByCamSaveBytes, long FreeBytes, long TotalBytes);

    public StorageUsage Usage()
    {
        var clips = List(null);
        var drive = DriveOf(_options.Root);
        return new StorageUsage(clips.Count, clips.Sum(c => c.SizeBytes),
            drive?.AvailableFreeSpace ?? 0, drive?.TotalSize ?? 0);
    }

    /// <summary>Uploads are taken only while the drive keeps MinFreeMegabytes free.</summary>
    public bool HasRoomForUpload() =>
        (DriveOf(_options.Root)?.AvailableFreeSpace ?? 0) >= _options.MinFreeMegabytes * 1024 * 1024;

    /// <summary>Every recording, newest first; <paramref name="camera"/> keeps one camera folder.</summary>
    public IReadOnlyList<SavedClip> List(string? camera)
    {
        var root = _options.Root;
        if (!Directory.Exists(root)) return [];
        var label = string.IsNullOrWhiteSpace(camera) ? null : StoragePaths.SanitizeLabel(camera);
        var clips = new List<SavedClip>();
        foreach (var cameraDir in Directory.EnumerateDirectories(root))
        {
            var name = Path.GetFileName(cameraDir);
            if (label is not null && !name.Equals(label, StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var dayDir in Directory.EnumerateDirectories(cameraDir))
            {
                if (!Day.IsMatch(Path.GetFileName(dayDir))) continue;
                foreach (var file in Directory.EnumerateFiles(dayDir))
                    if (ToClip(root, name, file) is { } clip) clips.Add(clip);
            }
        }
        return clips.OrderByDescending(c => c.CapturedAt).ToList();
    }

    /// <summary>Streams an upload into the library, under a new name when the usual one is taken.</summary>
    public async Task<SavedClip> SaveAsync(string camera, DateTimeOffset capturedAt, string contentType, Stream body)
    {
        var path = StoragePaths.DistinctPath(StoragePaths.BuildPath(_options.Root, camera, capturedAt, contentType));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
            await body.CopyToAsync(file);
        return new SavedClip(StoragePaths.SanitizeLabel(camera), Path.GetFileName(path),
            Path.GetRelativePath(_options.Root, path), new FileInfo(path).Length, capturedAt,
            StoragePaths.IsPhotoMime(contentType));
    }

    /// <summary>The full path of an existing recording inside Root, or null.</summary>
    public string? Resolve(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath)) return null;
        if (relativePath.Split('/', '\\').Contains("..")) return null;
        var root = Path.GetFullPath(_options.Root);
        var full = Path.GetFullPath(Path.Combine(root, relativePath));
        if (!full.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            return null;
        return File.Exists(full) ? full : null;
    }

    public bool Delete(string relativePath)
    {
        var file = Resolve(relativePath);
        if (file is null) return false;
        try { File.Delete(file); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>The retention pass: deletes recordings captured more than <paramref name="days"/> days ago.</summary>
    public int DeleteOlderThan(int days)
    {
        var cutoff = DateTimeOffset.Now.AddDays(-days);
        return List(null).Count(c => c.CapturedAt < cutoff && Delete(c.RelativePath));
    }

    private static SavedClip? ToClip(string root, string camera, string file)
    {
        var ext = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
        if (ext is not (StoragePaths.PhotoExtension or StoragePaths.VideoExtension or StoragePaths.AviExtension))
            return null;
        var info = new FileInfo(file);
        var match = Stamp.Match(info.Name);
        DateTimeOffset at = match.Success && DateTime.TryParseExact(match.Groups[1].Value, "yyyyMMdd_HHmmss",
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var stamped)
            ? new DateTimeOffset(stamped)
            : new DateTimeOffset(info.LastWriteTime);
        return new SavedClip(camera, info.Name, Path.GetRelativePath(root, file), info.Length, at,
            ext == StoragePaths.PhotoExtension);
    }

    /// <summary>The drive that holds <paramref name="path"/> (its nearest existing folder).</summary>
    private static DriveInfo? DriveOf(string path)
    {
        try
        {
            var dir = new DirectoryInfo(Path.GetFullPath(path));
            while (!dir.Exists && dir.Parent is not null) dir = dir.Parent;
            var drive = new DriveInfo(dir.FullName);
            return drive.IsReady ? drive : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }
}
