namespace CamSaveStore.Core;

/// <summary>One recording in the library, as the API lists it.</summary>
/// <param name="Camera">The camera's folder label.</param>
/// <param name="Name">The file name.</param>
/// <param name="RelativePath">The path below the recordings root.</param>
/// <param name="SizeBytes">The file's size.</param>
/// <param name="CapturedAt">When it was recorded.</param>
/// <param name="IsPhoto">A still picture rather than a video.</param>
public sealed record SavedClip(
    string Camera,
    string Name,
    string RelativePath,
    long SizeBytes,
    DateTimeOffset CapturedAt,
    bool IsPhoto);
