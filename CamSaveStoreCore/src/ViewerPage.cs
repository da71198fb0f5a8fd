namespace CamSaveStore.Core;

internal static partial class ViewerPage
{
    // `name` is HTML-encoded here before it goes into the page.
    public static string Html(string name)
        => Page.Replace("__NAME__", System.Net.WebUtility.HtmlEncode(name));

    /// <summary>
    /// Rewrites the onboarding page's Windows-specific copy into the macOS
    /// equivalent. Pure string substitution of fixed phrases.
    /// </summary>
    internal static string ForMac(string html) => html
        .Replace("Start with Windows", "Open at login")
        .Replace("Open CamSave automatically when the PC starts.", "Open CamSave automatically when you log in to this Mac.")
        .Replace("C:\\Users\\you\\Videos\\CamSave", "/Users/you/Movies/CamSave")
        .Replace("Where recordings are saved on this PC. Tip: the tray icon", "Where recordings are saved on this Mac. Tip: the menu-bar icon")
        .Replace("sync between your phone and Windows", "sync between your phone and this Mac")
        .Replace("'Record on Windows'", "'Record on Mac'")
        .Replace("Connect your phone to this Windows PC", "Connect your phone to this Mac")
        .Replace("This PC's local address", "This Mac's local address");
}
