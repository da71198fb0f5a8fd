/*
 * Keeps one connection to a camera open and exposes its video, audio, battery, night light, SD
 * card and settings to callers. Start runs a background loop that either pulls JPEG images over
 * HTTP when the camera has a URL, or speaks a UDP protocol. Over UDP it sends connect packets
 * until the camera answers with a peer packet, then sends keepalives and sorts each incoming
 * datagram into SD card info, file parts, time zone, night config, file lists, battery, audio or
 * video. The request and setter methods send on the same socket and need the socket, endpoint and
 * control session that the loop sets, so they return false until the camera has answered; the
 * camera's replies come back through the loop and update the public properties. A file copy is
 * handed to the loop through a shared CardDownload, which the loop pumps and feeds until its task
 * completes.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;

namespace CamSaveStore.Core.Cameras;

public sealed class CameraSession : IDisposable
{
    /// <summary>
    /// Supplies Uid, Host, MediaPort and an optional Url; a non-null Url sends RunAsync down the
    /// HTTP path instead of UDP.
    /// </summary>
    private readonly ZgpCamera _camera;
    /// <summary>
    /// Not readonly because SetPasswordAsync and FactoryResetAsync replace it once the send
    /// succeeds; the loop reads it for every connect packet, so later reconnects use the new value.
    /// </summary>
    private string _password;
    /// <summary>
    /// Used in connect packets only when the route lookup in RunAsync returns null.
    /// </summary>
    private readonly IPAddress _localIp;
    /// <summary>
    /// Set by RunAsync once the socket is bound, together with _camEndpoint; while either is null
    /// every send method returns false.
    /// </summary>
    private UdpClient? _udp;
    private IPEndPoint? _camEndpoint;
    /// <summary>
    /// Control session id from the first peer reply with status 0; null until then, and SendAsync,
    /// downloads, factory reset and Wi-Fi changes all refuse to run without it.
    /// </summary>
    private int? _controlSession;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// Written by DownloadSdFileAsync on the caller's thread and read by the loop on every pass,
    /// hence volatile; CompareExchange keeps it to one download at a time.
    /// </summary>
    private volatile CardDownload? _download;
    public const string DefaultPassword = "8888";
    public string Uid => _camera.Uid;
    public string Host => _camera.Host;

    /// <summary>
    /// Last complete JPEG from either transport; RunAsync also treats a null here as "no frame ever
    /// arrived" when counting rejections.
    /// </summary>
    public byte[]? LastFrame { get; private set; }
    public DateTimeOffset LastFrameAt { get; private set; }
    public bool BatteryCharging { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public event Action<byte[]>? FrameReceived;
    public SdCard? SdCard { get; private set; }
    public bool NightVision { get; private set; }
    public NightConfig? Night { get; private set; }
    public IReadOnlyList<SdFile>? SdFiles { get; private set; }
    public event Action<short[]>? AudioReceived;
    public DateTimeOffset LastAudioAt { get; private set; }
    /// <summary>
    /// True for three seconds after the last decoded audio block; before any audio, LastAudioAt is
    /// the default and this is false.
    /// </summary>
    public bool HasAudio => (DateTimeOffset.UtcNow - LastAudioAt).TotalSeconds < 3;

    public CameraSession(ZgpCamera camera, string password, IPAddress localIp)
    {
        _camera = camera;
        _password = password;
        _localIp = localIp;
    }

    /// <summary>
    /// A second call returns at once because _loop stays set, which also means a session cannot be
    /// started again after Dispose.
    /// </summary>
    public void Start()
    {
        if (_loop is not null) return;
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    /// <summary>
    /// Session id stamped on SendControlAsync packets; the loop sets it to the control session when
    /// known and to the latest peer session otherwise, so commands sent before any reply carry 1.
    /// </summary>
    private volatile int _session = 1;
    /// <summary>
    /// Latest peer session, kept here so Dispose can address the stop packet without the loop's
    /// local copy.
    /// </summary>
    private volatile int _liveSession = 1;

    public event Action<CameraState>? StateChanged;
    public CameraState State { get; private set; } = CameraState.Stopped;
    /// <summary>
    /// Stays -1 until a battery packet has been parsed.
    /// </summary>
    public int BatteryPercent { get; private set; } = -1;

    /// <summary>
    /// Needs both the Live state and a frame within five seconds, so a stalled stream reads as not
    /// live before the loop's six-second check drops the state.
    /// </summary>
    public bool IsLive =>
        State == CameraState.Live && (DateTimeOffset.UtcNow - LastFrameAt).TotalSeconds < 5;

    /// <summary>
    /// Unlike SendAsync this needs no control session and uses _session; the fields are read into
    /// locals once so a concurrent change cannot mix socket and endpoint.
    /// </summary>
    public Task<bool> SendControlAsync(int command, int value)
    {
        var udp = _udp;
        var cam = _camEndpoint;
        if (udp is null || cam is null) return Task.FromResult(false);
        var packet = ZgpWire.ControlCmd(_session, command, value);
        return SendOnceAsync(udp, cam, packet);

        // Sends once; a send error is turned into false rather than thrown.
        static async Task<bool> SendOnceAsync(UdpClient udp, IPEndPoint cam, byte[] packet)
        {
            try { await udp.SendAsync(packet, packet.Length, cam); return true; }
            catch { return false; }
        }
    }

    /// <summary>
    /// Builds the packet once with the current control session and sends it the given number of
    /// times, 150 ms apart, so three sends add about 300 ms of delay. True means only that the
    /// datagrams left; no reply is awaited. Returns false when not connected or when any send
    /// throws.
    /// </summary>
    private async Task<bool> SendAsync(Func<int, byte[]> build, int times = 1)
    {
        var udp = _udp;
        var cam = _camEndpoint;
        if (udp is null || cam is null || _controlSession is not { } session) return false;
        var packet = build(session);
        try
        {
            for (var i = 0; i < times; i++)
            {
                await udp.SendAsync(packet, packet.Length, cam);
                if (i + 1 < times) await Task.Delay(150);
            }
            return true;
        }
        catch { return false; }
    }

    public async Task<bool> SetNightVisionAsync(bool on)
    {
        // The property is updated on a successful send because no reply is awaited; a later night
        // reply parsed by the loop overwrites it.
        var ok = await SendAsync(session => ZgpWire.NightVision(session, on));
        if (ok) NightVision = on;
        return ok;
    }

    public Task<bool> RebootAsync() => SendAsync(session => ZgpWire.ControlCmd(session, ZgpWire.CmdReboot, 0), times: 3);
    public Task<bool> RequestSdCardAsync() => SendAsync(ZgpWire.SdCardRequest);
    public Task<bool> FormatSdCardAsync() => SendAsync(ZgpWire.SdCardFormat, times: 2);
    public Task<bool> RequestNightAsync() => SendAsync(ZgpWire.NightRequest);

    /// <summary>
    /// Lamp or schedule. The camera sends no answer, so the settings are asked for again
    /// afterwards.
    /// </summary>
    public async Task<bool> SaveNightAsync(NightConfig config)
    {
        // Night is set locally at once; the request 1.5 seconds later refreshes it from the
        // camera, and its result is not observed.
        var ok = await SendAsync(session => ZgpWire.NightSave(session, config), times: 2);
        if (!ok) return false;
        Night = config;
        _ = Task.Delay(1500).ContinueWith(_ => RequestNightAsync());
        return true;
    }

    public Task<bool> RequestSdFilesAsync() => SendAsync(ZgpWire.SdListRequest);

    public async Task<bool> DeleteSdFileAsync(string name)
    {
        var ok = await SendAsync(session => ZgpWire.SdDelete(session, name), times: 2);
        if (!ok) return false;
        // The cached list is filtered so callers see the removal without asking again; a null list
        // stays null.
        SdFiles = SdFiles?.Where(f => f.Name != name).ToList();
        return true;
    }

    public async Task<bool> DownloadSdFileAsync(SdFile file, Stream output,
                                                IProgress<(long, long)>? progress, CancellationToken ct)
    {
        if (_controlSession is null) return false;
        var download = new CardDownload(file, output, progress);
        // Installs this download only if none is running, otherwise returns false. The loop pauses
        // the stream as soon as the field is set but sends no reads until Started is true.
        if (Interlocked.CompareExchange(ref _download, download, null) is not null) return false;
        // The raw SD reads need the card in mode 0; its own mode is put back afterwards.
        var resume = SdCard is { } card && card.Mode != 0 ? card : null;
        try
        {
            if (resume is not null)
            {
                await SendAsync(session => ZgpWire.SdCardMode(session, resume, 0), times: 2);
                await Task.Delay(1500, ct);
            }
            // Set only after the mode switch and its 1.5-second wait, so no read request reaches a
            // card still in its own mode.
            download.Started = true;
            // Cancellation completes Done with false instead of throwing. The loop completes it
            // with true when Accept reports the file whole, or false when PumpAsync gives up after
            // a stall.
            using var abort = ct.Register(() => download.Done.TrySetResult(false));
            return await download.Done.Task;
        }
        catch (OperationCanceledException) { return false; }
        finally
        {
            // Clears the field only if it still holds this download; on its next pass the loop
            // sees null and resumes the live stream.
            Interlocked.CompareExchange(ref _download, null, download);
            if (resume is not null)
            {
                // Runs on success, failure and cancellation alike, then asks for the card info
                // again so SdCard reflects the restored mode.
                await SendAsync(session => ZgpWire.SdCardMode(session, resume, resume.Mode), times: 2);
                await RequestSdCardAsync();
            }
        }
    }

    /// <summary>
    /// Puts the camera back to its state out of the box as far as the network allows.
    /// </summary>
    public async Task<bool> FactoryResetAsync()
    {
        // Order: night schedule and mode cleared if known, lamp off, password back to the default,
        // Wi-Fi forgotten, reboot. Failures before the Wi-Fi step are ignored; only a failed
        // forget, or reboot, returns false.
        if (_controlSession is null) return false;

        if (Night is { } night)
            await SendAsync(session => ZgpWire.NightSave(session, night.WithSchedule(0, 0).WithMode(0)), times: 2);
        await SendAsync(session => ZgpWire.NightVision(session, false), times: 2);

        if (_password != DefaultPassword)
        {
            var old = _password;
            // _password changes only when the send succeeded, so a later reconnect uses whichever
            // password the camera should now expect.
            if (await SendAsync(session => ZgpWire.Password(session, old, DefaultPassword), times: 2))
                _password = DefaultPassword;
        }

        if (!await SendAsync(ZgpWire.ForgetWifi, times: 3)) return false;
        // Short pause between the forget packets and the reboot packets, which RebootAsync sends
        // three times.
        await Task.Delay(400);
        return await RebootAsync();
    }

    /// <summary>
    /// Moves the camera onto another network and reboots it.
    /// </summary>
    public async Task<bool> JoinWifiAsync(string ssid, string password)
    {
        // The SSID is trimmed; the password is sent as given. A blank SSID or no control session
        // returns false before anything is sent.
        if (string.IsNullOrWhiteSpace(ssid) || _controlSession is null) return false;
        var ok = await SendAsync(session => ZgpWire.WifiJoin(session, ssid.Trim(), password), times: 5);
        if (!ok) return false;
        await Task.Delay(300);
        // Reboot is sent only after the join packets went out; the result is that of the reboot
        // sends.
        return await SendAsync(session => ZgpWire.ControlCmd(session, ZgpWire.CmdReboot, 0), times: 4);
    }

    public Task<bool> SaveSdCardAsync(bool loop, bool sound)
    {
        // The save packet is built from the card info last reported, so without a prior SD reply
        // nothing is sent.
        var card = SdCard;
        return card is null ? Task.FromResult(false)
            : SendAsync(session => ZgpWire.SdCardSave(session, card, loop, sound));
    }

    public async Task<bool> SetPasswordAsync(string newPassword)
    {
        var old = _password;
        var ok = await SendAsync(session => ZgpWire.Password(session, old, newPassword), times: 2);
        if (!ok) return false;
        // Later connect packets from the loop authenticate with the new password.
        _password = newPassword;
        return true;
    }

    public Task<bool> SetResolutionAsync(int width, int height)
        => SendControlAsync(ZgpWire.CmdResolution, (width << 16) | (height & 0xFFFF));

    public Task<bool> SetBrightnessAsync(int value)
        => SendControlAsync(ZgpWire.CmdBrightness, Math.Clamp(value, 0, 100));

    public Task<bool> SetContrastAsync(int value)
        => SendControlAsync(ZgpWire.CmdContrast, Math.Clamp(value, 0, 100));

    public Task<bool> SetFlipMirrorAsync(bool flip, bool mirror)
        => SendControlAsync(ZgpWire.CmdFlipMirror, (flip ? 1 : 0) | (mirror ? 2 : 0));

    /// <summary>
    /// Read when a stream turns Live, to decide whether to ask for a larger resolution.
    /// </summary>
    public bool MaxQuality { get; set; } = true;

    private async Task RunAsync(CancellationToken ct)
    {
        // A camera with a URL is read over HTTP and never opens the UDP socket, so every UDP send
        // method keeps returning false for it.
        if (_camera.Url is { } url) { await RunHttpAsync(url, ct); return; }
        Set(CameraState.Connecting);
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        // Receive buffer of 1 MiB; the socket binds to any address on a free port, and that port
        // goes into every connect packet.
        LanNetwork.DisableUdpConnReset(udp.Client);
        udp.Client.ReceiveBufferSize = 1 << 20;
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
        _udp = udp;
        var localPort = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        var cam = new IPEndPoint(IPAddress.Parse(_camera.Host), _camera.MediaPort);
        _camEndpoint = cam;
        // The route lookup picks the local address that reaches the camera; _localIp is the
        // fallback.
        var localIp = LocalIpToReach(cam.Address) ?? _localIp;
        var frames = new ZgpFrames();
        var messages = new ZgpMessages();

        // Loop state: zoneChecked makes the zone check run once per run, pausedForCopy tracks a
        // stream stopped for a download, linked means a peer reply has been seen, and session is
        // the latest peer session for live and stop packets.
        bool zoneChecked = false;
        bool pausedForCopy = false;
        bool linked = false;
        int session = 1;
        (uint, uint, uint) echo = default;
        var lastConnect = DateTime.MinValue;
        var lastKeep = DateTime.MinValue;
        // Counts rejections while unlinked; reset when a link is made.
        var rejects = 0;
        // A receive kept across passes so a timed-out wait does not abandon it.
        Task<UdpReceiveResult>? receive = null;

        while (!ct.IsCancellationRequested)
        {
            var now = DateTime.UtcNow;

            // Connect packets repeat more than 800 ms apart until linked; with passes every 250 ms
            // or less they go out roughly once a second.
            if (!linked && (now - lastConnect).TotalMilliseconds > 800)
            {
                lastConnect = now;
                var connect = ZgpWire.ConnectPacket(_password, localPort, localIp, echo);
                try { await udp.SendAsync(connect, connect.Length, cam); } catch { }
            }

            if (linked && (_download is not null || pausedForCopy))
            {
                if (_download is not null && !pausedForCopy)
                {
                    // The clip stream and the raw SD reads share one session and the camera
                    // keeps only one read active, so the stream goes quiet while a copy runs.
                    pausedForCopy = true;
                    // Two stop packets are sent for the pause.
                    var stop = ZgpWire.StopPacket(session);
                    for (var i = 0; i < 2; i++)
                    {
                        try { await udp.SendAsync(stop, stop.Length, cam); } catch { }
                    }
                }
                else if (_download is null)
                {
                    pausedForCopy = false;
                    lastKeep = now;
                    // LastFrameAt is reset so the six-second silence check does not drop the link
                    // right after a long paused copy.
                    LastFrameAt = DateTimeOffset.UtcNow;
                    var resume = ZgpWire.LivePacket(session, true);
                    try { await udp.SendAsync(resume, resume.Length, cam); } catch { }
                }
            }
            else if (linked && (now - lastKeep).TotalSeconds > 4)
            {
                // Keepalive every four seconds while linked and not copying.
                lastKeep = now;
                var keep = ZgpWire.LivePacket(session, true);
                try { await udp.SendAsync(keep, keep.Length, cam); } catch { }
            }

            // A link that stops being heard is re-made.
            if (linked && !pausedForCopy && LastFrameAt != default &&
                (DateTimeOffset.UtcNow - LastFrameAt).TotalSeconds > 6)
            {
                // Linking again restarts the connect packets; the check is skipped while paused
                // and before the first frame, when LastFrameAt is still the default.
                linked = false;
                if (State == CameraState.Live) Set(CameraState.Connecting);
            }

            // One snapshot per pass, so a download cleared mid-pass is handled consistently.
            var copying = _download;
            if (copying is { Started: true } && _controlSession is { } ctl)
            {
                // Raw reads go over the command channel.
                var moving = await copying.PumpAsync(async offset =>
                {
                    var packet = ZgpWire.SdReadRequest(ctl, copying.File.Name, offset);
                    await udp.SendAsync(packet, packet.Length, cam);
                });
                // PumpAsync returns false after 60 seconds without new bytes, which makes
                // DownloadSdFileAsync return false.
                if (!moving) copying.Done.TrySetResult(false);
            }

            // A receive still pending from an earlier pass is kept rather than left behind,
            // where it would swallow the next datagram unread.
            receive ??= udp.ReceiveAsync(ct).AsTask();
            // A 20 ms wait while copying lets the pump run often; 250 ms otherwise, which also
            // paces the connect and keepalive checks.
            var wait = copying is not null ? 20 : 250;
            var done = await Task.WhenAny(receive, Task.Delay(wait, ct));
            // On timeout the pending receive stays in receive for the next pass.
            if (done != receive) continue;
            UdpReceiveResult result;
            try { result = await receive; }
            catch (OperationCanceledException) { break; }
            catch { linked = false; continue; }
            finally { receive = null; }
            // Datagrams from any other address are ignored; the source port is not checked.
            if (!result.RemoteEndPoint.Address.Equals(cam.Address)) continue;
            var bytes = result.Buffer;

            // The camera suspected an old connection and wants proof we are still here.
            // Its echo is carried by the next connect packet.
            var status = ZgpWire.ConnectStatus(bytes);
            // A positive status before linking is a rejection; its echo is kept for the next
            // connect packet.
            if (status is > 0 && !linked)
            {
                echo = ReadEcho(bytes);
                rejects++;
                // Clip playback never receives frames, so on that stream a rejection is the
                // only sign the password is wrong.
                if (rejects >= 3 && LastFrame is null) Set(CameraState.AuthRejected);
            }
            // A peer packet counts only with no status or status 0; its session replaces the one
            // used for live and stop packets.
            if (ZgpWire.IsPeer(bytes, out var newSession) && status is null or 0)
            {
                session = newSession;
                _liveSession = newSession;
                // Only a status-0 reply carries the control session used by SendAsync and
                // downloads.
                if (status == 0 &&
                    ZgpWire.ControlSession(bytes) is { } controlSession)
                {
                    var first = _controlSession is null;
                    _controlSession = controlSession;
                    // Clock, zone, SD card and night requests go out once per run, on the first
                    // control session; their answers arrive later through the parse steps below.
                    if (first)
                    {
                        try
                        {
                            foreach (var packet in new[]
                            {
                                ZgpWire.Clock(controlSession, DateTimeOffset.Now),
                                ZgpWire.ZoneRequest(controlSession),
                                ZgpWire.SdCardRequest(controlSession),
                                ZgpWire.NightRequest(controlSession),
                            })
                            {
                                await udp.SendAsync(packet, packet.Length, cam);
                            }
                        }
                        catch { }
                    }
                }
                // Control commands prefer the control session and fall back to the peer session.
                _session = _controlSession ?? newSession;
                echo = ReadEcho(bytes);
                // On the transition to linked the rejection count is cleared and the live stream
                // is asked for.
                if (!linked)
                {
                    linked = true;
                    rejects = 0;
                    lastKeep = now;
                    var ask = ZgpWire.LivePacket(session, true);
                    try { await udp.SendAsync(ask, ask.Length, cam); } catch { }
                }
            }

            // Checked first: a raw read is 14 bytes and would otherwise be taken for the
            // other packet shapes that wander in.
            if (ZgpWire.ParseSdCard(bytes) is { } sd) { SdCard = sd; continue; }
            // A part is offered to the current download, whose task completes with true when
            // Accept reports the file whole; parts arriving with no download are dropped.
            if (ZgpWire.ParseSdPart(bytes) is { } part)
            {
                var target = _download;
                if (target is not null && target.Accept(part)) target.Done.TrySetResult(true);
                continue;
            }
            // Read before the frame type is consulted: it lives in the reply payload, and
            // its header otherwise leaks out as video.
            if (ZgpWire.ParseZone(bytes) is { } zone)
            {
                // The expected zone code comes from the local UTC offset; a correcting save is
                // sent only when a control session exists and the camera's code differs.
                var correct = ZgpWire.ZoneFor(TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.Now));
                if (!zoneChecked && _controlSession is { } zoneSession && ZgpWire.ZoneCode(zone) != correct)
                {
                    var fix = ZgpWire.ZoneSave(zoneSession, zone, correct, DateTimeOffset.Now);
                    try { await udp.SendAsync(fix, fix.Length, cam); } catch { }
                }
                zoneChecked = true;
                continue;
            }
            // A night reply updates both the full config and the lamp flag.
            if (ZgpWire.ParseNight(bytes) is { } night)
            {
                Night = night;
                NightVision = night.LampOn;
                continue;
            }
            // Multi-datagram messages are assembled here; of the complete ones only file lists are
            // used, sorted newest first by Start.
            if (messages.Push(bytes) is { } message)
            {
                if (ZgpWire.ParseSdFiles(message) is { } list)
                    SdFiles = list.OrderByDescending(f => f.Start).ToList();
                continue;
            }
            // No continue here, so the same datagram still goes through the audio and frame
            // checks.
            if (ZgpWire.ParseBattery(bytes) is { } power)
            {
                BatteryPercent = power.Level;
                BatteryCharging = power.Charging;
            }
            if (ZgpWire.AudioBlock(bytes) is { } audio)
            {
                LastAudioAt = DateTimeOffset.UtcNow;
                // Each block is decoded from IMA ADPCM into 16-bit samples before handlers get it.
                AudioReceived?.Invoke(ImaAdpcm.DecodeBlock(audio));
                continue;
            }
            // Assembles video datagrams; a non-null result is one complete JPEG.
            if (frames.Push(bytes) is { } jpeg)
            {
                LastFrame = jpeg;
                LastFrameAt = DateTimeOffset.UtcNow;
                if (State != CameraState.Live)
                {
                    (Width, Height) = MjpegAviWriter.ReadDimensions(jpeg);
                    Set(CameraState.Live);
                    // Some firmwares come up on the smallest mode and keep it; the full mode
                    // has to be asked for.
                    if (MaxQuality && Width > 0)
                        _ = SetResolutionAsync(Math.Max(Width, 640), Math.Max(Height, 480));
                }
                FrameReceived?.Invoke(jpeg);
            }
        }
        Set(CameraState.Stopped);
    }

    /// <summary>
    /// Polls or streams JPEGs from the URL until cancelled, retrying after errors.
    /// </summary>
    private async Task RunHttpAsync(string url, CancellationToken ct)
    {
        Set(CameraState.Connecting);
        var uri = new Uri(url);
        // No client timeout because a multipart body stays open indefinitely; the 10-second token
        // below only bounds the wait for headers, and stalls inside the body are caught by
        // ReadJpegStreamAsync.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        // Credentials in the URL are unescaped and sent as a Basic header, so user:p%40ss is sent
        // as user:p@ss.
        if (!string.IsNullOrEmpty(uri.UserInfo))
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(Uri.UnescapeDataString(uri.UserInfo))));

        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                using var resp = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                // 401 and 403 mark the camera as rejected and retry every ten seconds.
                if (resp.StatusCode == HttpStatusCode.Unauthorized ||
                    resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    Set(CameraState.AuthRejected);
                    await Task.Delay(10_000, ct);
                    continue;
                }
                // Other failure codes throw into the general catch, which retries after three
                // seconds.
                resp.EnsureSuccessStatusCode();
                var type = resp.Content.Headers.ContentType?.MediaType ?? "";
                await using var body = await resp.Content.ReadAsStreamAsync(ct);
                // A multipart body is scanned as a stream; anything else is taken as one image,
                // fetched again after 250 ms.
                if (type.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
                    await ReadJpegStreamAsync(body, ct);
                else
                {
                    using var mem = new MemoryStream();
                    await body.CopyToAsync(mem, ct);
                    OnHttpFrame(mem.ToArray());
                    await Task.Delay(250, ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch
            {
                if (State == CameraState.Live) Set(CameraState.Connecting);
                // A cancelled delay throws, which ends the loop.
                try { await Task.Delay(3000, ct); } catch { break; }
            }
        }
        Set(CameraState.Stopped);
    }

    /// <summary>
    /// Finds frames by the JPEG start marker FF D8 and end marker FF D9, so multipart boundaries
    /// and part headers are skipped without being parsed. The frame stream is reused for each
    /// image.
    /// </summary>
    private async Task ReadJpegStreamAsync(Stream body, CancellationToken ct)
    {
        var buffer = new byte[65536];
        var frame = new MemoryStream();
        var inFrame = false;
        byte last = 0;
        while (!ct.IsCancellationRequested)
        {
            // A read waiting over ten seconds throws with ct not cancelled, so RunHttpAsync treats
            // it as a failure and reconnects.
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
            stall.CancelAfter(TimeSpan.FromSeconds(10));
            var n = await body.ReadAsync(buffer, stall.Token);
            // End of stream returns to RunHttpAsync, which makes a new request.
            if (n <= 0) break;
            for (var i = 0; i < n; i++)
            {
                var b = buffer[i];
                if (!inFrame)
                {
                    // last survives across reads, so a marker split between two reads is still
                    // found.
                    if (last == 0xFF && b == 0xD8)
                    {
                        inFrame = true;
                        frame.SetLength(0);
                        frame.WriteByte(0xFF);
                        frame.WriteByte(0xD8);
                    }
                }
                else
                {
                    // Bytes are copied until the end marker; a frame growing past 4 MiB is
                    // abandoned and scanning looks for the next start marker.
                    frame.WriteByte(b);
                    if (last == 0xFF && b == 0xD9)
                    {
                        inFrame = false;
                        OnHttpFrame(frame.ToArray());
                    }
                    else if (frame.Length > 4 * 1024 * 1024) inFrame = false;
                }
                // Tracks the previous byte for the two-byte marker checks.
                last = b;
            }
        }
    }

    private void OnHttpFrame(byte[] jpeg)
    {
        // Anything shorter than four bytes or without the start marker is dropped. Unlike the UDP
        // path, no larger resolution is asked for here.
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) return;
        LastFrame = jpeg;
        LastFrameAt = DateTimeOffset.UtcNow;
        if (State != CameraState.Live)
        {
            (Width, Height) = MjpegAviWriter.ReadDimensions(jpeg);
            Set(CameraState.Live);
        }
        FrameReceived?.Invoke(jpeg);
    }

    /// <summary>Which of our addresses reaches the camera.</summary>
    private static IPAddress? LocalIpToReach(IPAddress target)
    {
        try
        {
            // Nothing is sent: the route table picks the interface and reads back
            // which local address it chose, which also covers VPN adapters.
            using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            probe.Connect(target, 9);
            // Any failure returns null so RunAsync falls back to the configured address.
            return (probe.LocalEndPoint as IPEndPoint)?.Address;
        }
        catch { return null; }
    }

    /// <summary>
    /// Reads three 32-bit values at offsets 8, 12 and 16 in the machine's byte order; packets under
    /// 20 bytes give zeros.
    /// </summary>
    private static (uint, uint, uint) ReadEcho(byte[] bytes)
        => bytes.Length < 20
            ? default
            : (BitConverter.ToUInt32(bytes, 8), BitConverter.ToUInt32(bytes, 12), BitConverter.ToUInt32(bytes, 16));

    /// <summary>
    /// Raises StateChanged only on a real change, on whatever thread calls it, usually the loop.
    /// </summary>
    private void Set(CameraState state)
    {
        if (State == state) return;
        State = state;
        StateChanged?.Invoke(state);
    }

    /// <summary>
    /// Cancels the loop, then sends stop and close packets twice each synchronously, so the camera
    /// hears them before the socket is disposed. Disposing the socket ends a pending receive, and
    /// the loop gets up to 1.5 seconds to finish.
    /// </summary>
    public void Dispose()
    {
        _cts?.Cancel();
        if (_udp is { } udp && _camEndpoint is { } cam)
        {
            try
            {
                for (var i = 0; i < 2; i++)
                {
                    var stop = ZgpWire.StopPacket(_liveSession);
                    var close = ZgpWire.ControlCmd(_controlSession ?? 1, ZgpWire.CmdClose, 0);
                    udp.Send(stop, stop.Length, cam);
                    udp.Send(close, close.Length, cam);
                }
            }
            catch { }
        }
        _udp?.Dispose();
        try { _loop?.Wait(1500); } catch { }
        _cts?.Dispose();
    }

    /// <summary>
    /// Reassembly state for one file copy. The loop calls PumpAsync to send read requests and
    /// Accept with each part; Done is completed by Accept, by a stall or by the caller's
    /// cancellation.
    /// </summary>
    private sealed class CardDownload(SdFile file, Stream output, IProgress<(long, long)>? progress)
    {
        private readonly Stream _out = output;
        private readonly IProgress<(long, long)>? _progress = progress;
        /// <summary>
        /// Offset to time of its last request; an offset with no answer after 600 ms is asked
        /// again.
        /// </summary>
        private readonly Dictionary<int, DateTime> _asked = [];
        /// <summary>
        /// Parts received ahead of the write position, keyed by offset, waiting for the gap before
        /// them to fill.
        /// </summary>
        private readonly Dictionary<int, byte[]> _early = [];
        /// <summary>
        /// At most six offsets are awaited at once.
        /// </summary>
        private const int Window = 6;
        /// <summary>
        /// The stall clock starts at construction, so the mode-switch wait counts towards the 60
        /// seconds until bytes arrive.
        /// </summary>
        private static readonly TimeSpan Stall = TimeSpan.FromSeconds(60);
        private int _written;
        private int _total = -1;
        /// <summary>
        /// 896 is only a placeholder; the first part's length replaces it and all later offsets
        /// step by that size.
        /// </summary>
        private int _step = 896;
        private DateTime _lastGain = DateTime.UtcNow;

        public SdFile File { get; } = file;
        public TaskCompletionSource<bool> Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public volatile bool Started;

        /// <summary>
        /// Requests go out only while the count of answers outstanding is below the
        /// window. Out-of-order parts are kept and the file grows only where its own
        /// bytes say it has. Fails when data stalls.
        /// </summary>
        public async Task<bool> PumpAsync(Func<int, Task> ask)
        {
            var now = DateTime.UtcNow;
            if (now - _lastGain > Stall) return false;
            // Before the size is known only offset 0 is requested, repeated every 600 ms.
            if (_total < 0)
            {
                if (!_asked.TryGetValue(0, out var sent) || (now - sent).TotalMilliseconds > 600)
                {
                    _asked[0] = now;
                    try { await ask(0); } catch { }
                }
                return true;
            }
            // Walks forward from the write position in steps, skipping parts already held. With
            // step 1024, nothing written and offset 2048 held, it asks for 0, 1024, 3072, 4096,
            // 5120 and 6144.
            var at = _written;
            var outstanding = 0;
            while (outstanding < Window && at < _total)
            {
                if (!_early.ContainsKey(at))
                {
                    if (!_asked.TryGetValue(at, out var sent) || (now - sent).TotalMilliseconds > 600)
                    {
                        _asked[at] = now;
                        try { await ask(at); } catch { }
                    }
                    // Offsets asked recently still count, so the window limits requests in flight,
                    // not requests sent this pass.
                    outstanding++;
                }
                at += _step;
            }
            return true;
        }

        /// <returns>True once the file is complete.</returns>
        public bool Accept(SdPart part)
        {
            // Parts of another file, offsets already written, duplicates of them and anything
            // after completion are ignored.
            if (part.Name != File.Name || part.Offset < _written || Done.Task.IsCompleted) return false;
            if (_total < 0)
            {
                // The first accepted part must be offset 0 and non-empty; it fixes the step and
                // the total length.
                if (part.Offset != 0 || part.Data.Length == 0) return false;
                _step = part.Data.Length;
                // The RIFF header inside the first block gives the true length; it is only
                // trusted within the range the catalogue size allows.
                var movie = part.Data.Length >= 8 && part.Data.AsSpan(0, 4).SequenceEqual("RIFF"u8)
                    ? BitConverter.ToInt32(part.Data, 4) + 8 : -1;
                _total = movie > 0 && (File.SizeKb <= 0 || movie >= File.SizeKb * 512L && movie <= File.SizeKb * 2048L)
                    ? movie : (File.SizeKb + 1) * 1024;
            }
            // Only the final part is short: anything else means the file is smaller.
            if (part.Data.Length < _step) _total = Math.Min(_total, part.Offset + part.Data.Length);
            // Every part is stored first; the loop below writes only the contiguous run from the
            // write position.
            _early[part.Offset] = part.Data;
            _asked.Remove(part.Offset);
            while (_early.Remove(_written, out var data))
            {
                // The last part is clipped to the total: with total 1000008 and 999424 written, a
                // 1024-byte part writes 584 bytes.
                var take = Math.Min(data.Length, _total - _written);
                _out.Write(data, 0, take);
                _written += take;
                _lastGain = DateTime.UtcNow;
            }
            // Progress is reported as bytes written and expected total after every accepted part.
            _progress?.Report((_written, _total));
            return _written >= _total;
        }
    }
}
