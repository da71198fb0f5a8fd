/*
 * Runs an ASP.NET Core minimal-API HTTP server on the configured port across all network
 * interfaces, and routes viewer and desktop requests to the clip store, camera hub, license,
 * remote relay and notice client held in fields. The constructor only wires these dependencies.
 * StartAsync builds the app and maps every route, and DisposeAsync stops it. A few routes (ping,
 * the viewer page, legal notices) are mapped straight on the app, and everything under /api passes
 * through a group filter that checks an X-Access-Token header whenever a token is configured.
 * Settings and camera changes write into the shared StoreOptions and persist through Save, while
 * live video and audio are pushed as open-ended responses fed from hub callbacks through small
 * bounded queues.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using CamSaveStore.Core.Cameras;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;

namespace CamSaveStore.Core;

/// <summary>
/// A local HTTP server that viewers connect to: they upload recordings and read
/// the library back. Listens on every network interface.
/// </summary>
public sealed class StoreServer : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Shared, mutable options read by handlers at request time, so a change made through POST
    /// /settings shows up in later responses without a restart.
    /// </summary>
    private readonly StoreOptions _options;
    /// <summary>
    /// Built from the same options; its routes are mapped inside the authenticated /api group, and
    /// it is disposed on quit and on DisposeAsync.
    /// </summary>
    private readonly PhoneStreams _phones;
    private readonly ClipStore _store;
    /// <summary>
    /// When null, camera routes answer 503, an empty list or 404, and settings changes skip the
    /// push to cameras.
    /// </summary>
    private readonly CameraHub? _hub;
    /// <summary>
    /// When null, IsPro evaluates to true and /pro/activate answers ok without doing anything.
    /// </summary>
    private readonly ProLicense? _pro;
    private readonly string _platform;
    /// <summary>
    /// Set only for the windows and macos platforms; when null, the notice routes are never mapped,
    /// so those paths 404 at routing.
    /// </summary>
    private readonly OverseerNoticeClient? _notices;
    /// <summary>
    /// Assigned only after the app has started, so DisposeAsync has nothing to stop if startup
    /// threw.
    /// </summary>
    private WebApplication? _app;

    /// <summary>Outbound-only relay consumer, when the user opted into remote access.</summary>
    public RemoteAccess? Remote { get; init; }

    /// <summary>
    /// Raised on the request's thread after a clip is written and before the 201 reply, so a
    /// throwing handler fails the upload request.
    /// </summary>
    public event Action<SavedClip>? ClipSaved;
    public event Action<string>? Log;

    public StoreServer(
        StoreOptions options,
        ClipStore store,
        CameraHub? hub = null,
        ProLicense? pro = null,
        string platform = "windows")
    {
        _options = options;
        _phones = new PhoneStreams(options);
        _store = store;
        _hub = hub;
        _pro = pro;
        _platform = platform;
        // Collapses the platform string for the notice client: "windows-store" becomes "windows",
        // and any other value such as "linux" gives null, leaving _notices unset.
        var serverPlatform = platform switch
        {
            "windows" or "windows-store" => "windows",
            "macos" => "macos",
            _ => null,
        };
        if (serverPlatform is not null)
            _notices = new OverseerNoticeClient(serverPlatform, StoreInfo.Version, StoreOptions.DataDir);
    }

    /// <summary>
    /// With no license object this is true, so every Pro check passes.
    /// </summary>
    private bool IsPro => _pro?.IsPro ?? true;

    /// <summary>
    /// A 402 reply whose error field is "pro" lets a client tell a Pro refusal apart from other
    /// failures.
    /// </summary>
    private static IResult NeedsPro() =>
        Results.Json(new { error = "pro", message = "This is a CamSave Pro feature." }, statusCode: 402);

    /// <summary>
    /// Blocks the calling thread until the server is listening.
    /// </summary>
    public void Start() => StartAsync().GetAwaiter().GetResult();

    public async Task StartAsync()
    {
        // The slim builder plus ClearProviders leaves the host without logging providers, so
        // framework logs are not written anywhere.
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Plain HTTP on every interface, so devices on the LAN can reach it.
        builder.WebHost.ConfigureKestrel(k => k.ListenAnyIP(_options.HttpPort));

        // The WebSocket middleware is added before MapRoutes, so endpoints registered afterwards
        // can accept WebSocket upgrades.
        var app = builder.Build();
        app.UseWebSockets();
        MapRoutes(app);

        // If startup throws, for example because the port is taken, the exception reaches the
        // caller and _app stays null.
        await app.StartAsync();
        _app = app;
    }

    private void MapRoutes(WebApplication app)
    {
        // Viewer pairing: identifies a store on the LAN without auth.
        app.MapGet("/api/ping", () => Results.Json(new
        {
            service = "camsave-store",
            id = _options.EnsureHubId(),
            name = _options.Name,
            version = StoreInfo.Version,
            root = _options.Root,
        }));

        // The viewer page for a browser. Needs no auth, like /api/ping.
        app.MapGet("/", () => Results.Content(ViewerPage.Html(_options.Name), "text/html"));

        // The attributions for everything this store ships and serves back out.
        app.MapGet("/legal/notices", () =>
        {
            // Looks first beside the binary and then in a Resources folder one level up; the first
            // path that exists wins, and if neither exists the reply is 404.
            var file = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "THIRD_PARTY_NOTICES.txt"),
                Path.Combine(AppContext.BaseDirectory, "..", "Resources", "THIRD_PARTY_NOTICES.txt"),
            }.FirstOrDefault(File.Exists);

            return file is not null
                ? Results.Text(File.ReadAllText(file), "text/plain; charset=utf-8")
                : Results.NotFound();
        });

        // An empty AccessToken leaves the API open. Otherwise the header must match exactly, and a
        // missing header compares unequal, giving 401 before any /api handler runs.
        var api = app.MapGroup("/api").AddEndpointFilter(async (ctx, next) =>
        {
            if (_options.AccessToken.Length > 0 &&
                ctx.HttpContext.Request.Headers["X-Access-Token"] != _options.AccessToken)
                return Results.Json(new { error = "unauthorized" }, statusCode: 401);
            return await next(ctx);
        });

        api.MapGet("/status", () =>
        {
            // Usage is computed afresh on every request, so clip counts and free space are
            // current.
            var usage = _store.Usage();
            return Results.Json(new
            {
                name = _options.Name,
                root = _options.Root,
                clips = usage.ClipCount,
                usedByCamSaveBytes = usage.UsedByCamSaveBytes,
                freeBytes = usage.FreeBytes,
                totalBytes = usage.TotalBytes,
                acceptingUploads = _store.HasRoomForUpload(),
            });
        });

        // List recordings. Optional ?camera=name filters to one camera folder.
        api.MapGet("/clips", (string? camera) =>
            Results.Json(_store.List(camera).Select(ToDto)));

        // Save a recording. Body is the raw file; metadata in headers so the
        // request stays resumable/streamable and curl-friendly.
        api.MapPost("/clips", async (HttpRequest req) =>
        {
            // Checked before the body is read, so a full disk rejects the upload with 507 without
            // consuming the stream.
            if (!_store.HasRoomForUpload())
                return Results.Json(new { error = "storage full" }, statusCode: 507);

            // A missing or whitespace-only X-Camera header files the clip under the folder name
            // "Camera".
            var camera = req.Headers["X-Camera"].ToString();
            if (string.IsNullOrWhiteSpace(camera)) camera = "Camera";

            // See ParseCapturedAt: a missing or invalid header timestamps the clip with the
            // current time.
            var capturedAt = ParseCapturedAt(req.Headers["X-Captured-At"]);
            // Without a Content-Type the body is assumed to be MP4.
            var contentType = string.IsNullOrWhiteSpace(req.ContentType) ? "video/mp4" : req.ContentType;

            // The request body stream is handed straight to the store, so the upload is not
            // buffered in this handler.
            var clip = await _store.SaveAsync(camera, capturedAt, contentType, req.Body);
            ClipSaved?.Invoke(clip);
            Log?.Invoke($"saved {clip.RelativePath} ({clip.SizeBytes} bytes)");
            // Replies 201 with the same DTO shape that /clips lists, so a client can add the new
            // clip without re-listing.
            return Results.Json(ToDto(clip), statusCode: 201);
        });

        // Download / fetch a recording or a thumbnail by relative path.
        api.MapGet("/clips/content", (string path) =>
        {
            // Resolve returns null for a path it will not map to a file, which becomes 404.
            var file = _store.Resolve(path);
            if (file is null) return Results.NotFound();
            // Only a .jpg suffix, in any case, is served as image/jpeg; every other file,
            // including .jpeg, goes out as video/mp4.
            var ctype = file.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                ? "image/jpeg" : "video/mp4";
            return Results.File(file, ctype);
        });

        // Delete's boolean picks the status: 204 when it removed something, 404 otherwise.
        api.MapDelete("/clips", (string path) =>
            _store.Delete(path) ? Results.NoContent() : Results.NotFound());

        // Every group below inherits the access-token filter, because each is mapped on the /api
        // group rather than on the app.
        _phones.Map(api);

        MapPairingRoutes(api);
        MapCameraRoutes(api);
        MapSettingsRoutes(api);
        MapProRoutes(api);
        // Adds nothing when no notice client exists for this platform.
        MapNoticeRoutes(api);
    }

    /// <summary>
    /// The pairing URL. Hosts are comma-separated, most direct first, at most four;
    /// the client tries them in order.
    /// </summary>
    internal static string BuildPairingUri(StoreOptions options, IReadOnlyList<string> hosts)
    {
        // The hub id is created on first use if it does not exist yet, so a pairing URL always
        // carries an id.
        var id = options.EnsureHubId();
        // Hosts past the fourth are dropped: for five hosts a to e the list is "a,b,c,d". The
        // joined list is escaped as one value, so its commas travel as %2C.
        var list = hosts.Count > 0 ? string.Join(",", hosts.Take(4)) : "";

        var uri = new System.Text.StringBuilder("camsave://pair?id=");
        uri.Append(Uri.EscapeDataString(id));
        // With no hosts the h parameter is left out entirely rather than sent empty.
        if (list.Length > 0) uri.Append("&h=").Append(Uri.EscapeDataString(list));
        uri.Append("&p=").Append(options.HttpPort);
        uri.Append("&n=").Append(Uri.EscapeDataString(options.Name));

        // The token goes into the URL only when one is set, so a scanning client can authenticate
        // without a separate prompt.
        if (!string.IsNullOrEmpty(options.AccessToken))
            uri.Append("&t=").Append(Uri.EscapeDataString(options.AccessToken));
        return uri.ToString();
    }

    private void MapPairingRoutes(RouteGroupBuilder api)
    {
        // The current pairing URL, for the "Connect" screen on the PC itself.
        api.MapGet("/pair/info", (HttpRequest req) =>
        {
            // Through the relay this machine's LAN addresses are of no use.
            if (req.Headers.ContainsKey(RemoteAccess.RelayHeader)) return Results.NotFound();

            // Addresses are looked up on each request, so a network change shows up in the next
            // pairing URL.
            var hosts = LanNetwork.PrimaryLanIps();
            var uri = BuildPairingUri(_options, hosts);
            // auth tells the UI whether a token is required; uri is the same string the QR route
            // encodes.
            return Results.Json(new
            {
                id = _options.EnsureHubId(),
                name = _options.Name,
                port = _options.HttpPort,
                hosts,
                auth = !string.IsNullOrEmpty(_options.AccessToken),
                uri,
            });
        });

        // The same URL as a QR code, served by the store rather than drawn in the UI.
        api.MapGet("/pair/qr.svg", (HttpContext ctx) =>
        {
            // The same relay check as /pair/info, so a QR code with LAN addresses is never
            // produced for a relayed request.
            if (ctx.Request.Headers.ContainsKey(RemoteAccess.RelayHeader)) return Results.NotFound();

            var uri = BuildPairingUri(_options, LanNetwork.PrimaryLanIps());
            // no-store keeps a browser from reusing a QR code after addresses or the token change.
            ctx.Response.Headers.CacheControl = "no-store";
            return Results.Content(QrCode.ToSvg(uri, 4), "image/svg+xml; charset=utf-8");
        });
    }

    private void MapNoticeRoutes(RouteGroupBuilder api)
    {
        // Captured in a non-null local so the handlers below need no null checks; when there is no
        // client, none of these routes exist.
        var notices = _notices;
        if (notices is null) return;

        // Only the desktop shell on this machine may ask its own local store.
        api.MapGet("/overseer-notice", async (HttpContext context) =>
        {
            // A non-local caller gets 404 rather than 403, so the route looks absent from the
            // network.
            if (!IsLocalDesktop(context)) return Results.NotFound();
            context.Response.Headers.CacheControl = "no-store";
            // The Pro state is passed along, so the notice client can choose a different notice
            // for licensed users.
            var response = await notices.CurrentAsync(IsPro);
            var banner = response.Notice;
            // The reply uses snake_case keys (cta_label, refresh_at), and notice is JSON null when
            // there is no banner to show.
            return Results.Json(new
            {
                notice = banner is null ? null : new
                {
                    id = banner.Id,
                    title = banner.Title,
                    body = banner.Body,
                    cta_label = banner.CtaLabel,
                    url = banner.Url,
                    action = banner.Action,
                },
                refresh_at = response.RefreshAt,
            });
        });

        // The dismissal record is bound from the JSON body by minimal-API model binding.
        api.MapPost("/overseer-notice/dismiss", (
            HttpContext context,
            NoticeDismissal dismissal) =>
        {
            if (!IsLocalDesktop(context)) return Results.NotFound();
            // A blank id or one longer than 256 characters is rejected with 400 before the client
            // records anything.
            if (string.IsNullOrWhiteSpace(dismissal.Id) || dismissal.Id.Length > 256)
                return Results.BadRequest();

            // Dismiss receives only the id; the next CurrentAsync call can then leave that notice
            // out.
            notices.Dismiss(dismissal.Id);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// Both conditions must hold: the Host header names loopback, and the TCP peer is loopback. For
    /// Host "LocalHost:8080", Request.Host.Host is "LocalHost", which lowercases to "localhost" and
    /// passes.
    /// </summary>
    private static bool IsLocalDesktop(HttpContext context)
    {
        var address = context.Connection.RemoteIpAddress;
        var host = context.Request.Host.Host.ToLowerInvariant();
        if (address is null || host is not ("localhost" or "127.0.0.1" or "[::1]"))
            return false;
        var actual = address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
        return System.Net.IPAddress.IsLoopback(actual);
    }

    private void MapProRoutes(RouteGroupBuilder api)
    {
        // With no license object, deviceId is empty and serial is 0, while pro still reports true
        // through IsPro.
        api.MapGet("/pro", () => Results.Json(new
        {
            pro = IsPro,
            deviceId = _pro?.DeviceId ?? "",
            serial = _pro?.Serial ?? 0u,
            tier = 1,
            manage = "https://vendor.example/camsave/pro.html",
            devices = "https://vendor.example/camsave/devices.php",
            platform = _platform,
        }));

        api.MapPost("/pro/activate", async (HttpRequest req) =>
        {
            // Without a license object there is nothing to activate, so the call reports success.
            if (_pro is null) return Results.Json(new { ok = true });
            // When the body has both properties, "code" is used and "key" is ignored.
            using var doc = await JsonDocument.ParseAsync(req.Body);
            // A bare code, OR the whole transaction key.
            var text = doc.RootElement.TryGetProperty("code", out var c) ? c.GetString()
                     : doc.RootElement.TryGetProperty("key", out var k) ? k.GetString() : null;

            // A missing or null value becomes an empty string, which gets the 400 "Enter your
            // license key." reply.
            text = (text ?? "").Trim();
            if (text.Length == 0)
                return Results.Json(new { ok = false, error = "Enter your license key." }, statusCode: 400);

            // A full key is far longer than a bare code.
            if (ProLicense.Normalize(text).Length > 40)
                return _pro.TryApplyCode(text)
                    ? Results.Json(new { ok = true })
                    : Results.Json(new
                    {
                        ok = false,
                        error = $"That code is not for this computer (device {_pro.DeviceId}).",
                    }, statusCode: 400);

            // Text whose normalized form is 40 characters or fewer is treated as a bare code and
            // activated through ActivateAsync; a null error string means success, anything else is
            // returned as the 400 message.
            var err = await _pro.ActivateAsync(text, _platform);
            return err is null ? Results.Json(new { ok = true })
                               : Results.Json(new { ok = false, error = err }, statusCode: 400);
        });

        // Always replies ok, even when there is no license to deactivate.
        api.MapPost("/pro/deactivate", () =>
        {
            _pro?.Deactivate();
            return Results.Json(new { ok = true });
        });
    }

    private void MapSettingsRoutes(RouteGroupBuilder api)
    {
        // startWithWindows is read live from Autostart, not from the options, so it reflects the
        // system setting.
        api.MapGet("/settings", () => Results.Json(new
        {
            root = _options.Root,
            name = _options.Name,
            maxQuality = _options.MaxQuality,
            autoBrightness = _options.AutoBrightness,
            enhance = _options.Enhance,
            recordMode = _options.RecordMode,
            retentionDays = _options.RetentionDays,
            minFreeMegabytes = _options.MinFreeMegabytes,
            openBrowserOnStart = _options.OpenBrowserOnStart,
            startWithWindows = Autostart.IsEnabled(),
            pro = IsPro,
            cameraPassword = _options.CameraPassword,
            motionAlerts = _options.MotionAlerts,
        }));

        // Remote access: the state of the optional outbound relay.
        api.MapGet("/remote", () => Results.Json(new
        {
            enabled = Remote?.Enabled    ?? false,
            status  = Remote?.Status     ?? "Off",
            lastContact = Remote?.LastContact,
        }));

        // Toggles the outbound relay, applying the Pro gate only when turning it on.
        api.MapPost("/remote", async (HttpRequest req) =>
        {
            // 503 when the store was built without a relay object.
            if (Remote is null) return Results.StatusCode(503);
            using var doc = await JsonDocument.ParseAsync(req.Body);
            // Only a JSON true enables the relay; false, a missing property, the string "true" or
            // the number 1 all turn it off.
            var enabled = doc.RootElement.TryGetProperty("enabled", out var e)
                       && e.ValueKind == JsonValueKind.True;

            // Off is always allowed; only turning it on needs Pro.
            if (enabled && !IsPro) return NeedsPro();

            Remote.SetEnabled(enabled);
            return Results.Json(new { ok = true, enabled });
        });

        // The remote pairing details, never handed out through the relay itself.
        api.MapGet("/remote/pairing", (HttpRequest req) =>
        {
            // Pairing details are withheld when the relay is off or when the request itself
            // arrived through the relay.
            if (Remote is null || !Remote.Enabled || req.Headers.ContainsKey(RemoteAccess.RelayHeader))
                return Results.NotFound();
            return Results.Json(Remote.Pairing());
        });

        // The recent detections, for the library's Alerts tab. The still comes back
        // from /alerts/<id>.jpg below.
        api.MapGet("/alerts", () =>
            Results.Json((_hub?.RecentAlerts() ?? []).Select(a => new
            {
                id = a.Id,
                camera = a.Uid,
                at = a.At,
                hasSnapshot = a.Snapshot is not null,
            })));

        // The {id:long} constraint makes a non-numeric id 404 at routing before AlertSnapshot
        // runs.
        api.MapGet("/alerts/{id:long}.jpg", AlertSnapshot);

        api.MapPost("/settings", async (HttpRequest req) =>
        {
            // Applies each recognized, correctly typed property in turn; unknown or wrongly typed
            // properties are ignored, and the options are saved once at the end.
            using var doc = await JsonDocument.ParseAsync(req.Body);
            var root = doc.RootElement;

            // Turning on any of the Pro settings needs Pro, and is checked before
            // anything changes.
            if (!IsPro && RequestsProSetting(root))
                return NeedsPro();

            // The folder is created if needed before Root changes, so a failure leaves Root as it
            // was. A blank string is ignored.
            if (root.TryGetProperty("root", out var newRoot) &&
                newRoot.ValueKind == JsonValueKind.String)
            {
                var path = newRoot.GetString()!.Trim();
                if (path.Length > 0)
                {
                    try
                    {
                        Directory.CreateDirectory(path);
                        _options.Root = path;
                    }
                    catch (Exception ex)
                    {
                        // This early return skips every later property and the final Save, so
                        // nothing else in the request is applied.
                        return Results.Json(new { error = $"Could not use that folder: {ex.Message}" },
                            statusCode: 400);
                    }
                }
            }
            // Any string, including an empty one, is accepted as the name.
            if (root.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String)
                _options.Name = name.GetString()!;
            if (root.TryGetProperty("maxQuality", out var mq) &&
                mq.ValueKind is JsonValueKind.True or JsonValueKind.False)
                _options.MaxQuality = mq.GetBoolean();

            // Each camera-facing setting is stored and then pushed to every connected camera,
            // using a null target with value 1 or 0 and a second value of 0.
            if (root.TryGetProperty("autoBrightness", out var ab) &&
                ab.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                _options.AutoBrightness = ab.GetBoolean();
                // Push it to every connected camera straight away, not on the next restart.
                if (_hub is not null)
                    await _hub.ControlAsync(null, "autobrightness", ab.GetBoolean() ? 1 : 0, 0);
            }
            if (root.TryGetProperty("enhance", out var en) &&
                en.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                _options.Enhance = en.GetBoolean();
                if (_hub is not null)
                    await _hub.ControlAsync(null, "enhance", en.GetBoolean() ? 1 : 0, 0);
            }
            // recordMode is clamped before it is stored and pushed: 5 becomes 2, and -1 becomes 0.
            if (root.TryGetProperty("recordMode", out var rmv) && rmv.TryGetInt32(out var rec))
            {
                _options.RecordMode = Math.Clamp(rec, 0, 2);
                if (_hub is not null)
                    await _hub.ControlAsync(null, "recordmode", _options.RecordMode, 0);
            }
            // retentionDays is stored as given, with no clamp.
            if (root.TryGetProperty("retentionDays", out var rd) && rd.TryGetInt32(out var days))
                _options.RetentionDays = days;
            if (root.TryGetProperty("motionAlerts", out var ma) &&
                ma.ValueKind is JsonValueKind.True or JsonValueKind.False)
                _options.MotionAlerts = ma.GetBoolean();
            // A negative minimum-free value is stored as 0.
            if (root.TryGetProperty("minFreeMegabytes", out var mf) && mf.TryGetInt64(out var minFree))
                _options.MinFreeMegabytes = Math.Max(0, minFree);

            if (root.TryGetProperty("openBrowserOnStart", out var ob) &&
                ob.ValueKind is JsonValueKind.True or JsonValueKind.False)
                _options.OpenBrowserOnStart = ob.GetBoolean();
            // This is applied through Autostart right away and is not kept in the options.
            if (root.TryGetProperty("startWithWindows", out var sw) &&
                sw.ValueKind is JsonValueKind.True or JsonValueKind.False)
                Autostart.SetEnabled(sw.GetBoolean());

            // The camera pushes above have already happened, so they take effect even if saving
            // the options fails.
            _options.Save();
            return Results.Json(new { ok = true, root = _options.Root });
        });

        api.MapPost("/open-folder", () =>
        {
            // Opens the current root folder on the machine running the store, not on the caller's
            // device.
            Autostart.OpenFolder(_options.Root);
            return Results.Ok();
        });

        // Quit always ends with exit(0), off thread, after the reply is sent.
        api.MapPost("/quit", () =>
        {
            // The exit runs on a background task so the 200 reply goes out first; the 300 ms delay
            // gives it time to flush.
            _ = Task.Run(async () =>
            {
                await Task.Delay(300);
                // Disposal errors are swallowed so that Environment.Exit is always reached.
                try { _phones.Dispose(); _hub?.Dispose(); } catch { }
                Environment.Exit(0);
            });
            return Results.Ok();
        });
    }

    // Plugged-in cameras, driven from the UI over the store's own API.
    private void MapCameraRoutes(RouteGroupBuilder api)
    {
        // Without a hub the list is an empty JSON array rather than an error.
        api.MapGet("/cameras", () =>
            _hub is null ? Results.Json(Array.Empty<object>()) : Results.Json(_hub.Status()));

        api.MapPost("/cameras/refresh", async (HttpRequest req) =>
        {
            if (_hub is null) return Results.StatusCode(503);
            // A deep scan runs when the deep query value is "1" or "true" in any case; anything
            // else, including a missing value, gives a normal refresh.
            var deep = req.Query["deep"].ToString() == "1" || req.Query["deep"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase);
            await _hub.RefreshAsync(deepScan: deep);
            return Results.Json(_hub.Status());
        });

        api.MapPost("/cameras/pair-ip", async (HttpRequest req) =>
        {
            if (_hub is null) return Results.StatusCode(503);
            var body = await req.ReadFromJsonAsync<PairCameraBody>();
            // A missing body or host becomes an empty string and gets the 400 hint.
            var host = body?.Host?.Trim() ?? "";
            if (host.Length == 0)
                return Results.BadRequest(new { ok = false, error = "Enter a camera IP address (e.g. 192.168.86.29) or http:// stream URL." });

            // An explicit http:// stream URL registers as an IP camera directly.
            if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // FromUrl returns null for an address it cannot use. The normalized cam.Url is
                // what gets stored, so the same stream entered twice is kept once.
                var ipCam = ZgpCamera.FromUrl(host);
                if (ipCam is null) return Results.BadRequest(new { ok = false, error = "Enter a valid http:// MJPEG stream or JPEG snapshot URL." });
                if (!_options.IpCameras.Contains(ipCam.Url)) _options.IpCameras.Add(ipCam.Url);
                _options.Save();
                await _hub.RefreshAsync();
                return Results.Json(new
                {
                    ok = true,
                    uid = ipCam.Uid,
                    host = ipCam.Host,
                });
            }

            // Anything that is not a URL is handed to the hub as an address; the uid from the body
            // is optional, and on failure the hub's error text becomes the 400 message.
            var (cam, err) = await _hub.AddMiniCameraByIpAsync(host, body?.Uid);
            return cam is not null
                ? Results.Json(new
                {
                    ok = true,
                    uid = cam.Uid,
                    host = cam.Host,
                })
                : Results.BadRequest(new { ok = false, error = err });
        });

        api.MapPost("/cameras/{uid}/wifi", async (string uid, HttpRequest req) =>
        {
            if (_hub is null) return Results.StatusCode(503);
            // Joining Wi-Fi is refused for requests that arrive through the relay.
            if (req.Headers.ContainsKey(RemoteAccess.RelayHeader))
                return Results.BadRequest(new
                {
                    ok = false,
                    error = "Connect the camera to Wi-Fi from home, on the same network.",
                });
            var body = await req.ReadFromJsonAsync<WifiBody>();
            var ssid = body?.Ssid?.Trim() ?? "";
            // The SSID is trimmed but the password is passed as given, and it may be empty.
            var pass = body?.Password ?? "";
            if (ssid.Length == 0)
                return Results.BadRequest(new { ok = false, error = "Enter your 2.4 GHz Wi-Fi name (SSID)." });
            var sent = await _hub.JoinWifiAsync(uid, ssid, pass);
            return sent ? Results.Json(new { ok = true })
                        : Results.BadRequest(new { ok = false, error = "The camera isn't ready yet. Wait until the live picture appears, then try again." });
        });

        api.MapGet("/cameras/{uid}/snapshot", (string uid, HttpRequest req) =>
        {
            // With no hub or no current frame for this uid, the reply is 404.
            var jpeg = _hub?.Snapshot(uid);
            if (jpeg is null) return Results.NotFound();
            // Enhancement runs only when enhance=1 and Pro is active; otherwise the raw frame is
            // returned without a Pro error.
            if (req.Query["enhance"] == "1" && IsPro)
                jpeg = ImageEnhance.Apply(jpeg);
            return Results.File(jpeg, "image/jpeg");
        });

        // Toggle recording on one camera.
        api.MapPost("/cameras/{uid}/record", (string uid, HttpRequest req) =>
        {
            if (_hub is null) return Results.StatusCode(503);
            // Recording starts unless on is exactly "false", so on=0 or on=False still starts it.
            var on = req.Query["on"].ToString() != "false";
            if (on)
            {
                var started = _hub.StartRecording(uid);
                return started ? Results.Json(new { recording = true }) : Results.NotFound();
            }
            // Stopping replies 200 even when nothing was recording; saved is then null.
            var clip = _hub.StopRecording(uid);
            return Results.Json(new { recording = false, saved = clip?.Name });
        });

        api.MapPost("/cameras/record-all", (HttpRequest req) =>
        {
            if (_hub is null) return Results.StatusCode(503);
            var on = req.Query["on"].ToString() != "false";
            // Starting reports whatever StartRecordingAll returns, while stopping reports how many
            // recordings were stopped.
            if (on) return Results.Json(new { started = _hub.StartRecordingAll() });
            var stopped = _hub.StopRecordingAll();
            return Results.Json(new { stopped = stopped.Count });
        });

        // Camera-side controls: quality, day/night colour, image enhance, record policy.
        api.MapPost("/cameras/{uid}/control", async (string uid, HttpRequest req) =>
        {
            if (_hub is null) return Results.StatusCode(503);
            var setting = req.Query["setting"].ToString();
            // A value or value2 that is missing or not a number is left at 0.
            int.TryParse((string?)req.Query["value"], out var value);
            int.TryParse((string?)req.Query["value2"], out var value2);
            // The uid "all", in any case, becomes a null target, which sends the control to every
            // camera.
            string? target = uid.Equals("all", StringComparison.OrdinalIgnoreCase) ? null : uid;

            // Turning on image processing or controlled recording needs Pro.
            var proOn = setting is "autobrightness" or "enhance" ? value != 0
                      : setting == "recordmode" && value != 0;
            // Only nonzero values of autobrightness, enhance or recordmode need Pro. For example,
            // setting=enhance with value=1 is refused without Pro, while value=0 or any other
            // setting passes.
            if (proOn && !IsPro) return NeedsPro();

            // A false result from the hub, meaning nothing received the control, is reported as
            // 404.
            var sent = await _hub.ControlAsync(target, setting, value, value2);
            return sent ? Results.Json(new { ok = true }) : Results.NotFound();
        });

        // Clips the cameras themselves kept on their SD cards (recorded with the PC off),
        // plus how far along a copy is.
        api.MapGet("/cameras/{uid}/card", (string uid) =>
        {
            if (_hub is null) return Results.StatusCode(503);
            // A null file list means the card has not been read yet: loaded is false and files is
            // null, while copy progress is still included.
            var files = _hub.CardFiles(uid);
            return Results.Json(new
            {
                loaded = files is not null,
                files = files?.Select(f => new { name = f.Name, start = f.Start, seconds = f.Seconds, sizeKb = f.SizeKb }),
                copy = _hub.CardCopy(uid),
            });
        });

        // Both a missing hub and a failed refresh give 404.
        api.MapPost("/cameras/{uid}/card/refresh", async (string uid) =>
            _hub is not null && await _hub.RefreshCardFilesAsync(uid)
                ? Results.Json(new { ok = true }) : Results.NotFound());

        api.MapPost("/cameras/{uid}/card/copy", (string uid, HttpRequest req) =>
        {
            if (_hub is null) return Results.StatusCode(503);
            var name = req.Query["name"].ToString();
            // A false result covers both a copy already in progress and a camera that is not
            // connected.
            return _hub.StartCardCopy(uid, name)
                ? Results.Json(new { ok = true })
                : Results.Json(new { ok = false, error = "Another recording is being copied, or the camera isn't connected." });
        });

        // Reports ok false when there is no hub.
        api.MapPost("/cameras/{uid}/card/cancel", (string uid) =>
            Results.Json(new { ok = _hub?.CancelCardCopy(uid) ?? false }));

        api.MapPost("/cameras/{uid}/card/delete", async (string uid, HttpRequest req) =>
            _hub is not null && await _hub.DeleteCardFileAsync(uid, req.Query["name"].ToString())
                ? Results.Json(new { ok = true }) : Results.NotFound());

        api.MapPost("/cameras/{uid}/night", async (string uid, HttpRequest req) =>
        {
            if (_hub is null) return Results.StatusCode(503);
            // A missing or non-numeric mode, start or end is sent as 0.
            int.TryParse((string?)req.Query["mode"], out var mode);
            int.TryParse((string?)req.Query["start"], out var start);
            int.TryParse((string?)req.Query["end"], out var end);
            var ok = await _hub.SaveNightAsync(uid, mode, start, end);
            return ok ? Results.Json(new { ok = true }) : Results.NotFound();
        });

        // Factory-reset one camera back to its defaults (the "reset in the app" path).
        api.MapPost("/cameras/{uid}/reset", async (string uid, HttpRequest req) =>
        {
            if (_hub is null) return Results.StatusCode(503);
            // The confirm value must be exactly "RESET" in upper case; it is checked before the
            // relay check, so a relayed request without it gets the confirmation error.
            if (req.Query["confirm"].ToString() != "RESET")
                return Results.BadRequest(new { error = "Type RESET to confirm." });
            if (req.Headers.ContainsKey(RemoteAccess.RelayHeader))
                return Results.BadRequest(new { error = "Reset the camera from home, on the same Wi-Fi." });
            var sent = await _hub.FactoryResetAsync(uid);
            return sent ? Results.Json(new { ok = true })
                        : Results.Json(new { ok = false, error = "The camera isn't answering. Hold its MODE (reset) button for 6 seconds instead." });
        });

        // ---- Non-ZGP (ESP32-CAM style) cameras, streamed from their own URL ----

        api.MapGet("/ipcameras", () =>
            Results.Json(_options.IpCameras.Select(u =>
                new { url = u, uid = ZgpCamera.FromUrl(u)?.Uid })));

        // Adds a stream URL directly, normalized by FromUrl, and refreshes the hub so the camera
        // appears; without a hub the URL is still saved.
        api.MapPost("/ipcameras", async (HttpRequest req) =>
        {
            using var doc = await JsonDocument.ParseAsync(req.Body);
            var url = doc.RootElement.TryGetProperty("url", out var u) ? u.GetString()?.Trim() ?? "" : "";
            var cam = ZgpCamera.FromUrl(url);
            if (cam is null)
                return Results.BadRequest(new { error = "Enter the camera's http:// address of its MJPEG stream or JPEG snapshot." });
            if (!_options.IpCameras.Contains(cam.Url)) _options.IpCameras.Add(cam.Url);
            _options.Save();
            if (_hub is not null) await _hub.RefreshAsync();
            return Results.Json(new { ok = true, uid = cam.Uid });
        });

        api.MapPost("/ipcameras/remove", async (HttpRequest req) =>
        {
            using var doc = await JsonDocument.ParseAsync(req.Body);
            var url = doc.RootElement.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
            // Removal needs an exact string match with the stored URL. A URL that matches nothing
            // is a no-op, but the options are still saved and the hub refreshed.
            _options.IpCameras.RemoveAll(x => x == url);
            _options.Save();
            if (_hub is not null) await _hub.RefreshAsync();
            return Results.Json(new { ok = true });
        });

        // Set the setup-AP password on every ZGP camera currently reachable here.
        api.MapPost("/cameras/password", async (HttpRequest req) =>
        {
            if (_hub is null) return Results.StatusCode(503);
            var body = await req.ReadFromJsonAsync<PasswordBody>();
            var next = body?.Password?.Trim() ?? "";
            // After trimming, the password must be 4 to 31 ASCII letters or digits.
            if (!System.Text.RegularExpressions.Regex.IsMatch(next, @"^[A-Za-z0-9]{4,31}$"))
                return Results.BadRequest(new { error = "Use 4 to 31 letters or digits." });
            var sent = await _hub.SetPasswordAsync(next);
            // When no camera took the password, the stored password is left unchanged.
            if (sent == 0)
                return Results.Json(new { ok = false, error = "No camera is connected right now." });
            _options.CameraPassword = next;
            _options.Save();
            return Results.Json(new { ok = true, cameras = sent });
        });

        api.MapGet("/cameras/{uid}/stream", async (string uid, HttpContext ctx) =>
        {
            // These handlers write the response themselves, so the 503 is set on the response
            // instead of being returned as an IResult.
            if (_hub is null) { ctx.Response.StatusCode = 503; return; }
            await StreamMjpegAsync(uid, ctx);
        });

        api.MapGet("/cameras/{uid}/audio", async (string uid, HttpContext ctx) =>
        {
            if (_hub is null) { ctx.Response.StatusCode = 503; return; }
            await StreamWavAsync(uid, ctx);
        });
    }

    // Push the microphone as a WAV stream: the viewer's <audio> element plays it the
    // moment it starts. Open-ended length, so the browser treats it as endless
    // rather than stopping at some canned size.
    private async Task StreamWavAsync(string uid, HttpContext ctx)
    {
        // The callback appends PCM chunks and signals, while the loop below drains them; holding
        // at most 8 chunks keeps playback near live when the client reads slowly.
        var queue = new ConcurrentQueue<short[]>();
        using var signal = new SemaphoreSlim(0);
        // Listen returns null for an unknown camera. Otherwise the using disposes the subscription
        // when the method ends, which stops further callbacks.
        using var sub = _hub!.Listen(uid, pcm =>
        {
            if (queue.Count >= 8) return; // drop rather than lag behind
            queue.Enqueue(pcm);
            signal.Release();
        });
        // The reply is 404 only if nothing has been written to the body yet, which holds because
        // the header is written after this check.
        if (sub is null) { ctx.Response.StatusCode = 404; return; }

        ctx.Response.ContentType = "audio/wav";
        ctx.Response.Headers.CacheControl = "no-store";
        var body = ctx.Response.Body;

        try
        {
            // The WAV header goes out once, before any samples, so the browser can start playing
            // at once.
            await body.WriteAsync(WavHeader(ZgpWire.AudioRate), ctx.RequestAborted);
            while (!ctx.RequestAborted.IsCancellationRequested)
            {
                // One wake-up can drain several chunks, so later waits may find the queue empty;
                // the loop then simply waits again.
                await signal.WaitAsync(ctx.RequestAborted);
                while (queue.TryDequeue(out var pcm))
                {
                    // Each 16-bit sample becomes two bytes, so 160 samples make 320 bytes.
                    // BlockCopy keeps the machine's byte order, which is little-endian on the
                    // usual platforms, as WAV PCM expects.
                    var bytes = new byte[pcm.Length * 2];
                    Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
                    await body.WriteAsync(bytes, ctx.RequestAborted);
                }
                // A flush after each drained batch pushes audio to the client without waiting for
                // buffers to fill.
                await body.FlushAsync(ctx.RequestAborted);
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
    }

    /// <summary>
    /// A canonical 44-byte WAV header whose length fields claim nearly the most they
    /// can hold, so a player keeps reading for as long as the stream runs instead of
    /// stopping at a length computed at connect time.
    /// </summary>
    internal static byte[] WavHeader(int rate)
    {
        // Field layout: RIFF size at 4, the fmt chunk from 12, the sample rate at 24, the byte
        // rate at 28, the block align at 32, the bit depth at 34 and the data size at 40. For a
        // 16000 Hz rate, the byte rate is 32000 and the block align is 2 bytes per mono 16-bit
        // frame.
        var h = new byte[44];
        void Put(int at, string s) => System.Text.Encoding.ASCII.GetBytes(s).CopyTo(h, at);
        // BitConverter writes in machine byte order, which matches the little-endian WAV format on
        // little-endian hosts.
        void I32(int at, int v) => BitConverter.GetBytes(v).CopyTo(h, at);
        void I16(int at, short v) => BitConverter.GetBytes(v).CopyTo(h, at);

        // The RIFF size is int.MaxValue, and the data size below is 36 less, the header bytes that
        // follow the RIFF size field.
        Put(0, "RIFF"); I32(4, int.MaxValue);
        Put(8, "WAVE"); Put(12, "fmt "); I32(16, 16);
        I16(20, 1); // PCM
        I16(22, 1); // mono
        I32(24, rate);
        I32(28, rate * 2);
        I16(32, 2);
        I16(34, 16);
        Put(36, "data"); I32(40, int.MaxValue - 36);
        return h;
    }

    // MJPEG: push every frame the decoder produces.
    private async Task StreamMjpegAsync(string uid, HttpContext ctx)
    {
        // The boundary named here must match the one written before each frame below, or the
        // client cannot split the frames.
        ctx.Response.ContentType = "multipart/x-mixed-replace; boundary=camsaveframe";
        var body = ctx.Response.Body;

        // Frames are queued as the decoder produces them and written out by the loop
        // below. The queue is bounded so a slow viewer drops new frames instead of
        // buffering stale video.
        var queue = new ConcurrentQueue<byte[]>();
        // Each frame callback releases the semaphore once, and the writer loop waits on it, so the
        // loop sleeps while no frames arrive.
        using var signal = new SemaphoreSlim(0);
        using var sub = _hub!.Subscribe(uid, frame =>
        {
            // With four frames already waiting, a new one is dropped, so a slow viewer sees a jump
            // rather than growing delay.
            if (queue.Count >= 4) return; // drop rather than lag behind the live picture
            queue.Enqueue(frame);
            signal.Release();
        });

        // An unknown camera gets 404 before any body byte is written, so the status can still
        // change.
        if (sub is null) { ctx.Response.StatusCode = 404; return; }

        // Start with a picture immediately rather than waiting for the next decode.
        var current = _hub.Snapshot(uid);
        // The latest snapshot is queued first, so a viewer sees a picture even before the next
        // frame is decoded.
        if (current is not null) { queue.Enqueue(current); signal.Release(); }

        try
        {
            while (!ctx.RequestAborted.IsCancellationRequested)
            {
                await signal.WaitAsync(ctx.RequestAborted);
                while (queue.TryDequeue(out var jpeg))
                {
                    // Each part starts with CRLF and the boundary, then its own Content-Type and
                    // Content-Length, so the client can read the exact JPEG size.
                    var part = System.Text.Encoding.ASCII.GetBytes(
                        $"\r\n--camsaveframe\r\nContent-Type: image/jpeg\r\nContent-Length: {jpeg.Length}\r\n\r\n");
                    await body.WriteAsync(part, ctx.RequestAborted);
                    await body.WriteAsync(jpeg, ctx.RequestAborted);
                    // A flush after every frame sends it immediately instead of leaving it in a
                    // buffer.
                    await body.FlushAsync(ctx.RequestAborted);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { } // viewer disconnected
    }

    /// <summary>
    /// capturedAt is sent as Unix milliseconds, the same unit the X-Captured-At upload header uses.
    /// </summary>
    private static object ToDto(SavedClip c) => new
    {
        camera = c.Camera,
        name = c.Name,
        path = c.RelativePath,
        sizeBytes = c.SizeBytes,
        capturedAt = c.CapturedAt.ToUnixTimeMilliseconds(),
        isPhoto = c.IsPhoto,
    };

    /// <summary>Reads a Unix-milliseconds header, falling back to now.</summary>
    /// <param name="header">The header.</param>
    internal static DateTimeOffset ParseCapturedAt(string? header)
    {
        // Only a positive integer is accepted: "5000" means 5 seconds after the Unix epoch, while
        // zero, negative, missing or non-numeric values fall back to now.
        if (long.TryParse(header, out var ms) && ms > 0)
            return DateTimeOffset.FromUnixTimeMilliseconds(ms);
        return DateTimeOffset.Now;
    }

    /// <summary>
    /// PhoneStreams are disposed first, then the app gets 2 seconds to stop; a timeout is swallowed
    /// and disposal goes ahead. Clearing _app makes a second call skip the server part.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _phones.Dispose();
        if (_app is not null)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try { await _app.StopAsync(cts.Token); } catch (OperationCanceledException) { }
            await _app.DisposeAsync();
            _app = null;
        }
    }

    /// <summary>
    /// A synchronous wrapper that blocks until the async disposal finishes.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
    /// <summary>
    /// The records below are bound from JSON request bodies by the notice, password, camera pairing
    /// and Wi-Fi routes.
    /// </summary>
    private sealed record NoticeDismissal(string Id);
    private sealed record PasswordBody(string? Password);
    private sealed record PairCameraBody(string? Host, string? Uid);
    private sealed record WifiBody(string? Ssid, string? Password);
    /// <summary>
    /// Finds the alert by id among the hub's recent alerts; no hub, an id no longer in the recent
    /// list, or an alert without a still all give 404.
    /// </summary>
    private IResult AlertSnapshot(long id)
    {
        var still = _hub?.RecentAlerts().FirstOrDefault(a => a.Id == id)?.Snapshot;
        return still is null ? Results.NotFound() : Results.Bytes(still, "image/jpeg");
    }

    /// <summary>Whether the settings turn on anything that needs Pro.</summary>
    internal static bool RequestsProSetting(JsonElement root)
    {
        // Only turning a setting on counts: {"enhance":false,"recordMode":0} returns false, while
        // {"retentionDays":7} returns true. A retentionDays of 0 or less, and any value of a wrong
        // JSON type, are not treated as a Pro request.
        return (root.TryGetProperty("autoBrightness", out var ab) && ab.ValueKind == JsonValueKind.True)
            || (root.TryGetProperty("enhance", out var en) && en.ValueKind == JsonValueKind.True)
            || (root.TryGetProperty("recordMode", out var rm) && rm.TryGetInt32(out var rmv) && rmv != 0)
            || (root.TryGetProperty("retentionDays", out var rd) && rd.TryGetInt32(out var rdv) && rdv > 0)
            || (root.TryGetProperty("motionAlerts", out var ma) && ma.ValueKind == JsonValueKind.True);
    }
}
