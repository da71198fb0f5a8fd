using System.Net;

namespace CamSaveStore.Core.Tests;

public class PageTests
{
    /// <summary>
    /// Every phrase must be present in the Windows page; otherwise the Mac check would pass just
    /// because the phrase was never there.
    /// </summary>
    static readonly string[] WindowsPhrases =
    [
        "Start with Windows", "Open CamSave automatically when the PC starts.", @"C:\Users\you\Videos\CamSave",
        "Where recordings are saved on this PC. Tip: the tray icon", "sync between your phone and Windows",
        "'Record on Windows'", "Connect your phone to this Windows PC", "This PC's local address",
    ];

    [Fact]
    public async Task RootServesThePageWithTheNameEncodedAndTheRoutesItDrives()
    {
        using var h = new Harness(o => o.Name = "<b>Shed</b>");
        var html = await h.Http.GetStringAsync("/");
        // The store name is HTML-encoded in the title, and the raw markup must appear nowhere, so
        // a name cannot add tags to the page.
        Assert.Contains("<title>&lt;b&gt;Shed&lt;/b&gt; · CamSave</title>", html);
        Assert.DoesNotContain("<b>Shed</b>", html);
        // The page has to mention every route it calls, so renaming a route without updating the
        // page fails here.
        foreach (var route in new[] { "/api/cameras", "/api/clips", "/api/status", "/api/phones", "/api/alerts", "/api/pair/qr.svg",
                     "/api/settings", "/api/pro", "/api/remote", "/api/overseer-notice", "/api/ipcameras", "/legal/notices" })
            Assert.Contains(route, html);
    }

    [Fact]
    public async Task NoticesFileIsServed()
    {
        using var h = new Harness();
        using var resp = await h.Http.GetAsync("/legal/notices");
        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        Assert.Contains("SixLabors.ImageSharp", await resp.Content.ReadAsStringAsync());
    }

    [Fact]
    public void MacCopyHoldsNoWindowsPhrase()
    {
        var page = ViewerPage.Html("Store");
        var mac = ViewerPage.ForMac(page);
        foreach (var phrase in WindowsPhrases)
        {
            Assert.Contains(phrase, page);
            Assert.DoesNotContain(phrase, mac);
        }
    }
}
