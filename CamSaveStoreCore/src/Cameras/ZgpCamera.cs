using System.Security.Cryptography;
using System.Text;

namespace CamSaveStore.Core.Cameras;

/// <summary>
/// One camera: either a box that sends still frames over UDP, or a plain HTTP MJPEG
/// camera reached by its URL.
/// </summary>
/// <param name="Uid">The camera's identity.</param>
/// <param name="Host">IP to send frame requests to.</param>
/// <param name="MediaPort">Port media lands on.</param>
/// <param name="Url">Capture URL when this is an HTTP MJPEG camera; null for the still (UDP) path.</param>
public sealed record ZgpCamera(string Uid, string Host, int MediaPort, string? Url = null)
{
    /// <summary>
    /// Builds an instance for a plain HTTP MJPEG camera: a stable identity derived from
    /// its URL, so the same address always maps to the same camera across restarts.
    /// Returns null when the string isn't an absolute http(s) URL.
    /// </summary>
    public static ZgpCamera? FromUrl(string url)
    {
        // The input is trimmed, and only absolute http and https URLs are accepted.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != "http" && uri.Scheme != "https")) return null;
        // The id is six hex digits (24 bits) of SHA-256 over the normalized URL. Uri lowercases
        // scheme and host, so case alone doesn't change the id.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uri.ToString()))).Substring(0, 6);
        // When the URL gives no port, uri.Port is the scheme default, 80 or 443.
        return new ZgpCamera("IPCAM-" + uri.Host + "-" + hash, uri.Host, uri.Port, uri.ToString());
    }
}
