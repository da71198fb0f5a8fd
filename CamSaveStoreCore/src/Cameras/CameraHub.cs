using System.Collections.Concurrent;
using System.Net;

namespace CamSaveStore.Core.Cameras;

/// <summary>
/// Owns every camera: finds them, keeps a session live for each, and holds recording state.
/// </summary>
public sealed class CameraHub : IDisposable
{
    private readonly StoreOptions _options;
    private readonly IPAddress _localIp;
    private readonly Func<bool> _isPro;
    /// <summary>The free tier covers this many cameras; the rest show as "locked".</summary>
    public const int FreeCameras = 1;
    private readonly ConcurrentDictionary<string, Managed> _cameras = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, ZgpCamera> _locked = new(StringComparer.Ordinal);

    public event Action<string>? Log;
    public event Action<MotionAlert>? MotionAlerted;

    /// <summary>Recent alerts (newest first), for the UI to show pop-ups for.</summary>
    public IReadOnlyList<MotionAlert> RecentAlerts() => _alerts.Reverse().ToList();

    private readonly ConcurrentQueue<MotionAlert> _alerts = new();
    private long _alertId;

    private void RaiseAlert(string uid, byte[]? snapshot)
    {
        // Interlocked gives each alert a unique, increasing id, even when alerts come from
        // concurrent analysis tasks.
        var a = new MotionAlert(Interlocked.Increment(ref _alertId), uid, DateTimeOffset.Now, snapshot);
        _alerts.Enqueue(a);
        while (_alerts.Count > 30) _alerts.TryDequeue(out _);
        // A failing subscriber must not break the analysis task that raised the alert.
        try { MotionAlerted?.Invoke(a); } catch { }
    }

    public CameraHub(StoreOptions options, Func<bool>? isPro = null)
    {
        _options = options;
        _localIp = PickLocalIp();
        // With no isPro supplied, every tier gate in this hub behaves as Pro.
        _isPro = isPro ?? (() => true);
    }

    public bool IsPro => _isPro();

    /// <summary>Removes cameras locked by the free tier, so they're re-attached on the next refresh.</summary>
    public void Unlock() => _locked.Clear();

    /// <summary>Discovers cameras and (re)attaches to any we aren't already connected to. Idempotent.</summary>
    public async Task RefreshAsync(CancellationToken ct = default) => await RefreshAsync(deepScan: false, ct);

    /// <summary>
    /// Discovers cameras and attaches to any we aren't already connected to. A <paramref name="deepScan"/>
    /// also searches harder for cameras that don't answer discovery broadcasts.
    /// </summary>
    public async Task RefreshAsync(bool deepScan, CancellationToken ct = default)
    {
        // Hosts we already know about, so discovery can probe them directly when broadcasts are silent.
        // They are read under the lock that RememberDiscovered holds while another refresh adds one.
        List<string> hostHints;
        lock (_options)
            hostHints = _options.KnownCameras.Select(k => k.Host)
                .Concat(_cameras.Values.Where(m => !m.Session.Uid.StartsWith("IPCAM-")).Select(m => m.Session.Host))
                .Distinct(StringComparer.Ordinal).ToList();

        // A deep scan listens longer, 2800 ms instead of 2000.
        var found = await CameraDiscovery.FindAsync(timeoutMs: deepScan ? 2800 : 2000, extraHosts: hostHints, deepScan: deepScan, ct);
        RememberDiscovered(found);
        // Unparseable configured URLs come back null and are dropped by OfType.
        var all = found.Concat(_options.IpCameras.Select(ZgpCamera.FromUrl).OfType<ZgpCamera>()).ToList();

        // IP camera sessions that are no longer configured go; UID sessions stay.
        foreach (var stale in _cameras.Keys.Where(k => k.StartsWith("IPCAM-") && all.All(c => c.Uid != k)).ToList())
            if (_cameras.TryRemove(stale, out var old)) old.Dispose();

        // Already-attached cameras are only rebuilt when their host changed; see AttachCamera.
        foreach (var cam in all)
            AttachCamera(cam);
    }

    /// <summary>
    /// Connects mini-camera sessions to an explicit host when UDP broadcast discovery is blocked or
    /// the device is on another subnet reachable only via an extender IP.
    /// </summary>
    public async Task<(ZgpCamera? Cam, string? Error)> AddMiniCameraByIpAsync(
        string host,
        string? uid = null,
        CancellationToken ct = default)
    {
        var trimmedHost = host.Trim();
        // Input is trimmed and must parse as an address that LanNetwork.IsLocalAllowed accepts.
        if (!IPAddress.TryParse(trimmedHost, out var parsed) || !LanNetwork.IsLocalAllowed(parsed))
            return (null, "Enter a local IPv4 address on your network, for example 192.168.86.29.");

        // Probe first. Only if nothing answers and a UID was supplied is the camera added
        // unconfirmed, on port 62510.
        var cam = await CameraDiscovery.ProbeHostAsync(trimmedHost, timeoutMs: 1800, ct)
                  ?? (string.IsNullOrWhiteSpace(uid)
                      ? null
                      : new ZgpCamera(uid.Trim(), trimmedHost, 62510));
        if (cam is null)
        {
            return (null,
                $"No mini camera answered at {trimmedHost}. Make sure the camera is powered on and reachable "
                + "from this computer (same network, or enter the camera's UID if UDP search is blocked).");
        }

        // Remembering it first seeds the next refresh's host hints with this address.
        RememberDiscovered(new[] { cam });
        AttachCamera(cam);
        return (cam, null);
    }

    /// <summary>
    /// The camera joins the given Wi-Fi network itself.
    /// </summary>
    public Task<bool> JoinWifiAsync(string uid, string ssid, string password) =>
        _cameras.TryGetValue(uid, out var m) ? m.Session.JoinWifiAsync(ssid, password) : Task.FromResult(false);

    private void RememberDiscovered(IEnumerable<ZgpCamera> cameras)
    {
        var changed = false;
        // Hold the lock across the whole add-or-replace and the save, so two concurrent discoveries
        // (the periodic scan plus a "LAN scan") can't collide or write the inventory at the same time.
        lock (_options)
        {
            foreach (var cam in cameras)
            {
                // Only UID cameras go into KnownCameras. URL-based IP cameras and entries with a
                // blank UID are skipped.
                if (cam.Url is not null || string.IsNullOrWhiteSpace(cam.Uid)) continue;

                // UIDs match ignoring case, so an entry differing only in case is replaced rather
                // than duplicated.
                var index = _options.KnownCameras.FindIndex(k =>
                    k.Uid.Equals(cam.Uid, StringComparison.OrdinalIgnoreCase));
                var known = new StoreOptions.KnownCamera(cam.Uid, cam.Host, cam.MediaPort);
                if (index < 0)
                {
                    _options.KnownCameras.Add(known);
                    changed = true;
                }
                else if (_options.KnownCameras[index] != known)
                {
                    _options.KnownCameras[index] = known;
                    changed = true;
                }
            }
            // One save per batch, still inside the lock.
            if (changed) _options.Save();
        }
    }

    private void AttachCamera(ZgpCamera cam)
    {
        // Only a change of host replaces the session. A different media port alone keeps the
        // existing session.
        if (_cameras.TryGetValue(cam.Uid, out var existing))
        {
            // Cameras hand out leases, so they move IPs - follow them rather than hang off a stale address.
            if (!string.Equals(existing.Session.Host, cam.Host, StringComparison.Ordinal))
            {
                Log?.Invoke($"camera {cam.Uid} moved to {cam.Host}:{cam.MediaPort}");
                // Capture the recording state before Dispose, because Dispose stops the recording
                // and clears RecordingSince.
                var wasRecording = existing.IsRecording;
                var recordedSince = existing.RecordingSince;
                var mode = existing.Mode;
                existing.Dispose();
                var moved = NewManaged(cam);
                _cameras[cam.Uid] = moved;
                moved.Start();
                moved.SetRecordMode(mode);
                // Only a manual recording is restarted here, in a new file that keeps the old
                // start time. SetRecordMode above already restarts Continuous, and Motion restarts
                // when motion is seen again.
                if (wasRecording && mode == RecordMode.Manual) moved.StartRecording(recordedSince);
            }
            return;
        }

        // Cameras already attached returned above, so a camera that moves to a new address is
        // never locked. Only new cameras beyond FreeCameras are locked.
        if (!_isPro() && _cameras.Count >= FreeCameras)
        {
            _locked[cam.Uid] = cam;
            return;
        }

        _locked.TryRemove(cam.Uid, out _);
        Log?.Invoke($"camera {cam.Uid} at {cam.Host}:{cam.MediaPort}");
        var m = NewManaged(cam);
        // Another refresh may have attached the same UID since the lookup above. The session that
        // loses the race is disposed without ever starting.
        if (_cameras.TryAdd(cam.Uid, m)) m.Start(); else m.Dispose();
    }

    private Managed NewManaged(ZgpCamera cam) =>
        new(cam, _options, _localIp, _isPro, RaiseAlert);

    /// <summary>
    /// Locked entries use -2 for card size and -1 for the night fields, the same fallbacks a live
    /// camera reports when it has no reading.
    /// </summary>
    public IReadOnlyList<CameraStatus> Status() => _cameras.Values.Select(m => m.Status())
        .Concat(_locked.Values.Select(c => new CameraStatus(
            c.Uid, c.Host, "Locked", false, false, -1, false, 0, 0, 0, false, RecordMode.Manual.ToString(), false,
            false, false, false, -2, 0, false, false, false, -1, -1, -1, false)))
        .ToList();

    /// <summary>The newest frame from a camera, or null until the first one arrives.</summary>
    public byte[]? Snapshot(string uid) =>
        _cameras.TryGetValue(uid, out var m) ? m.Display : null;

    /// <summary>Subscribes to a camera's frames, for the live view. Dispose to unsubscribe.</summary>
    public IDisposable? Subscribe(string uid, Action<byte[]> onFrame) =>
        _cameras.TryGetValue(uid, out var m) ? m.AddViewer(onFrame) : null;

    /// <summary>Subscribes to a camera's audio, for live listening. Dispose to unsubscribe.</summary>
    public IDisposable? Listen(string uid, Action<short[]> onPcm) =>
        _cameras.TryGetValue(uid, out var m) ? m.AddListener(onPcm) : null;

    /// <summary>Waits a moment for the camera to settle, then runs the follow-up; always reports success.</summary>
    private static async Task<bool> DelayThen(Func<Task<bool>> next)
    {
        await Task.Delay(800);
        // The follow-up's own result is discarded, so the caller's outcome rests only on the first
        // call.
        await next();
        return true;
    }

    /// <summary>Force every camera onto a new access password.</summary>
    public async Task<int> SetPasswordAsync(string newPassword)
    {
        var done = 0;
        foreach (var m in _cameras.Values)
            if (await m.Session.SetPasswordAsync(newPassword)) done++;
        return done;
    }

    /// <summary>
    /// Sends a camera setting to one camera (or to all of them when <paramref name="uid"/> is null or empty).
    /// </summary>
    public async Task<bool> ControlAsync(string? uid, string setting, int value, int value2 = 0)
    {
        // A null or empty uid targets every attached camera. An unknown uid gets false without
        // touching anything.
        var targets = string.IsNullOrEmpty(uid) ? _cameras.Values.ToList()
            : (_cameras.TryGetValue(uid, out var m) ? new List<Managed> { m } : new List<Managed>());
        if (targets.Count == 0) return false;

        var any = false;
        foreach (var t in targets)
        {
            // These three settings live in the hub, not on the camera. They always count as
            // success, and continue skips the camera switch.
            if (setting == "autobrightness") { t.SetAutoBrightness(value != 0); any = true; continue; }
            if (setting == "enhance") { t.SetEnhance(value != 0); any = true; continue; }
            if (setting == "recordmode") { t.SetRecordMode((RecordMode)value); any = true; continue; }
            var s = t.Session;
            // With |=, one success among several targets makes the result true, and every target
            // is still tried.
            any |= setting switch
            {
                "brightness" => await s.SetBrightnessAsync(value),
                "contrast" => await s.SetContrastAsync(value),
                "resolution" => await s.SetResolutionAsync(value, value2),
                "flip" => await s.SetFlipMirrorAsync(value != 0, value2 != 0),
                "night" => await s.SetNightVisionAsync(value != 0),
                "reboot" => await s.RebootAsync(),
                "sdrefresh" => await s.RequestSdCardAsync(),
                "sdformat" => await s.FormatSdCardAsync() && await DelayThen(s.RequestSdCardAsync),
                "sdsettings" => await s.SaveSdCardAsync(value != 0, value2 != 0)
                                && await DelayThen(s.RequestSdCardAsync),
                _ => false,
            };
        }
        return any;
    }

    public bool StartRecording(string uid) =>
        _cameras.TryGetValue(uid, out var m) && m.StartRecording();

    /// <summary>The camera's own storage card listing, if it has been read.</summary>
    public IReadOnlyList<SdFile>? CardFiles(string uid) =>
        _cameras.TryGetValue(uid, out var m) ? m.Session.SdFiles : null;

    public Task<bool> RefreshCardFilesAsync(string uid) =>
        _cameras.TryGetValue(uid, out var m) ? m.Session.RequestSdFilesAsync() : Task.FromResult(false);

    public async Task<bool> DeleteCardFileAsync(string uid, string name)
    {
        if (!_cameras.TryGetValue(uid, out var m) || !await m.Session.DeleteSdFileAsync(name)) return false;
        // The listing refresh is not awaited. The method returns true before the new listing
        // arrives.
        _ = DelayThen(m.Session.RequestSdFilesAsync);
        return true;
    }

    public async Task<bool> SaveNightAsync(string uid, int mode, int startMinute, int endMinute)
    {
        // Returns false until the camera's night settings have been read.
        if (!_cameras.TryGetValue(uid, out var m) || m.Session.Night is not { } current) return false;
        var wanted = mode switch
        {
            1 when current.HasSensor => current.WithMode(mode: 1),
            2 when startMinute != endMinute => current.WithSchedule(
                Math.Clamp(startMinute, 0, 1439) / 15 * 15, Math.Clamp(endMinute, 0, 1439) / 15 * 15),
            _ => current.WithMode(mode: 0),
        };
        return await m.Session.SaveNightAsync(wanted);
    }

    /// <summary>Returns the last copy progress for a camera, even once it has finished.</summary>
    public CardCopyStatus? CardCopy(string uid) =>
        _cameras.TryGetValue(uid, out var m) ? m.CardCopy : null;

    /// <summary>Copies a file off the card, rewrites it for a computer, and keeps it in the store.</summary>
    public bool StartCardCopy(string uid, string name)
    {
        if (!_cameras.TryGetValue(uid, out var m)) return false;
        // Exact, case-sensitive name match. With no listing read yet, there is nothing to copy.
        var file = m.Session.SdFiles?.FirstOrDefault(f => f.Name == name);
        return file is not null && m.StartCardCopy(file);
    }

    /// <summary>Stops the transfer, leaving files already off the card safe.</summary>
    public bool CancelCardCopy(string uid) =>
        _cameras.TryGetValue(uid, out var m) && m.CancelCardCopy();

    public Task<bool> FactoryResetAsync(string uid) =>
        _cameras.TryGetValue(uid, out var m) ? m.Session.FactoryResetAsync() : Task.FromResult(false);

    /// <summary>
    /// StartRecording always returns true, so this counts every attached camera, including those
    /// already recording.
    /// </summary>
    public int StartRecordingAll() => _cameras.Values.Count(m => m.StartRecording());

    /// <summary>Finishes one camera's clip.</summary>
    public SavedClip? StopRecording(string uid) =>
        _cameras.TryGetValue(uid, out var m) ? m.StopRecording() : null;

    /// <summary>Finishes every running recording and says where each went.</summary>
    public IReadOnlyList<SavedClip> StopRecordingAll() =>
        _cameras.Values.Select(m => m.StopRecording()).Where(c => c is not null).Select(c => c!).ToList();

    /// <summary>The local address cameras will dial.</summary>
    private static IPAddress PickLocalIp() => LanNetwork.PrimaryLanIp();

    public void Dispose()
    {
        foreach (var m in _cameras.Values) m.Dispose();
        _cameras.Clear();
    }

    /// <summary>One camera: its session plus its current recording, if any. One lock guards the
    /// recorder so frames from the read loop and stop/start from the UI never collide.</summary>
    private sealed class Managed : IDisposable
    {
        private static readonly TimeSpan MotionCooldown = TimeSpan.FromSeconds(8);
        private static readonly TimeSpan SegmentLength = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan AlertCooldown = TimeSpan.FromSeconds(60);

        private readonly StoreOptions _options;
        private readonly object _gate = new();
        private readonly HashSet<Action<byte[]>> _viewers = [];
        private readonly HashSet<Action<short[]>> _listeners = [];
        private readonly Func<bool> _isPro;
        private readonly Action<string, byte[]?> _alert;
        private MjpegAviWriter? _recorder;
        private int _brightness = 50;
        private DateTime _lastAutoBright = DateTime.MinValue;
        private bool _autoBrightness;
        private bool _enhance;
        private byte[]? _display;               // the last frame out, after enhancement
        private bool _aeConverged;
        private readonly MotionDetector _motion = new();
        private RecordMode _recordMode;
        private DateTime _lastAnalyze = DateTime.MinValue;
        private DateTime _lastMotionAt = DateTime.MinValue;
        private DateTime _segmentStarted = DateTime.MinValue;
        private DateTime _lastAlert = DateTime.MinValue;
        private int _analyzing;                 // 1 while a background analysis is in flight
        private CancellationTokenSource? _copyCancel;

        public Managed(ZgpCamera cam, StoreOptions options, IPAddress localIp, Func<bool> isPro, Action<string, byte[]?> alert)
        {
            _alert = alert;
            _options = options;
            _isPro = isPro;
            _autoBrightness = options.AutoBrightness;
            _enhance = options.Enhance;
            // The stored number is clamped into the defined modes, 0 up to Continuous.
            _recordMode = (RecordMode)Math.Clamp(options.RecordMode, 0, (int)RecordMode.Continuous);
            // Falls back to a fixed default when no camera password is configured.
            var password = string.IsNullOrEmpty(options.CameraPassword) ? CameraSession.DefaultPassword : options.CameraPassword;
            Session = new CameraSession(cam, password, localIp) { MaxQuality = options.MaxQuality };
            Session.FrameReceived += OnFrame;
            Session.AudioReceived += OnAudio;
        }

        private void OnAudio(short[] pcm)
        {
            // Audio uses the same lock as the recorder, so it can't race StopRecording swapping
            // the recorder out.
            lock (_gate)
            {
                _recorder?.WriteAudio(pcm, DateTimeOffset.Now);
                foreach (var l in _listeners)
                {
                    try { l(pcm); } catch { }
                }
            }
        }

        public IDisposable AddListener(Action<short[]> onPcm)
        {
            lock (_gate) _listeners.Add(onPcm);
            // The sets hold delegates, so adding the same delegate twice keeps one entry, and one
            // dispose removes it.
            return new Unsubscriber(() => { lock (_gate) _listeners.Remove(onPcm); });
        }

        public void Start() => Session.Start();

        public CameraSession Session { get; }
        public DateTimeOffset? RecordingSince { get; private set; }
        public bool MotionActive { get; private set; }

        public bool IsRecording { get { return _recorder is not null; } }

        public RecordMode Mode => _recordMode;

        public CameraStatus Status()
        {
            // Elapsed recording time in whole seconds, or 0 when not recording.
            var secs = RecordingSince is { } t ? (long)(DateTimeOffset.Now - t).TotalSeconds : 0;
            return new CameraStatus(
                Session.Uid, Session.Host, Session.State.ToString(), IsRecording, Session.LastFrame is not null,
                Session.BatteryPercent, Session.BatteryCharging, Session.Width, Session.Height, secs,
                AutoBrightnessOn, ModeInEffect.ToString(), MotionActive,
                Session.IsLive, Session.HasAudio, Session.NightVision,
                Session.SdCard?.SizeMb ?? -2, Session.SdCard?.FreeMb ?? 0,
                Session.SdCard?.Loop ?? false, Session.SdCard?.Sound ?? false,
                Session.SdCard?.Recording ?? false,
                Session.Night?.Mode ?? -1,
                Session.Night?.Schedule?.Start ?? -1,
                Session.Night?.Schedule?.End ?? -1,
                Session.Night?.HasSensor ?? false);
        }

        /// <summary>How a running copy is doing; one copy runs at a time.</summary>
        public CardCopyStatus? CardCopy { get; private set; }

        /// <summary>Pulls a file off the card into a temp file, then turns it into a real .avi.</summary>
        public bool StartCardCopy(SdFile file)
        {
            lock (_gate)
            {
                // Only one copy runs at a time. A saved or failed copy may be replaced by a new
                // one.
                if (CardCopy is { State: "copying" or "saving" }) return false;
                CardCopy = new CardCopyStatus(file.Name, 0, "copying", null);
                _copyCancel = new();
            }
            var ct = _copyCancel.Token;
            _ = Task.Run(async () =>
            {
                var temp = Path.Combine(Path.GetTempPath(), $"camsave-card-{Guid.NewGuid():N}.avi");
                try
                {
                    await using (var sink = new FileStream(temp, FileMode.Create, FileAccess.Write))
                    {
                        // A report runs later on the thread pool, so it only moves the percent of a
                        // copy that is still copying, under the lock that every step away from it takes.
                        if (!await Session.DownloadSdFileAsync(
                                file, sink, new Progress<(long Received, long Total)>(p =>
                                {
                                    lock (_gate)
                                        if (CardCopy is { State: "copying" } copying)
                                            CardCopy = copying with { Percent = p.Total > 0 ? (int)(p.Received * 100 / p.Total) : 0 };
                                }), ct))
                        {
                            lock (_gate) CardCopy = CardCopy with { State = "failed" };
                            return;
                        }
                    }
                    lock (_gate) CardCopy = CardCopy with { Percent = 100, State = "saving" };
                    // file.Start is Unix seconds. The stored clip is named and timed by when it
                    // was recorded, not when it was copied.
                    var when = DateTimeOffset.FromUnixTimeSeconds(file.Start).ToLocalTime();
                    var output = StoragePaths.BuildPath(_options.Root, Session.Uid, when, "video/x-msvideo");
                    // A count of 0 or less means nothing usable was rebuilt.
                    var count = CardAvi.Rebuild(temp, output, file.Seconds, when);
                    CardCopy = count <= 0
                        ? CardCopy with { State = "failed" }
                        : CardCopy with
                        {
                            State = "saved",
                            Saved = Path.GetRelativePath(_options.Root, output),
                        };
                }
                catch
                {
                    // Any exception, including the one from cancelling, ends as "failed".
                    lock (_gate) CardCopy = CardCopy with { State = "failed" };
                }
                finally
                {
                    // The temp file is always removed. Only the rebuilt output stays in the store.
                    try { File.Delete(temp); } catch { }
                }
            });
            return true;
        }

        /// <summary>Stops the transfer; what has already been read stays on disk.</summary>
        public bool CancelCardCopy()
        {
            // Only the download phase can be cancelled. Once "saving", this returns false.
            if (CardCopy?.State != "copying") return false;
            _copyCancel?.Cancel();
            return true;
        }

        /// <summary>Auto-exposure runs only when switched on and on Pro.</summary>
        private bool AutoBrightnessOn => _autoBrightness && _isPro();

        /// <summary>Frame enhancement runs only when switched on and on Pro; every consumer of the
        /// frame (recording, viewers, snapshots) gets the enhanced one.</summary>
        private bool EnhanceOn => _enhance && _isPro();

        /// <summary>Free users always get manual recording; Pro gets the chosen mode.</summary>
        private RecordMode ModeInEffect => _isPro() ? _recordMode : RecordMode.Manual;
        private bool AlertsOn => _options.MotionAlerts && _isPro();

        private void OnFrame(byte[] jpeg)
        {
            // Recording, viewers and the display all get the enhanced frame. Analysis below still
            // gets the camera's original frame.
            var shown = EnhanceOn ? ImageEnhance.Apply(jpeg) : jpeg;
            _display = shown;
            lock (_gate)
            {
                _recorder?.Write(shown, DateTimeOffset.Now);
                foreach (var v in _viewers)
                {
                    try { v(shown); } catch { /* one viewer's failure must not starve the rest */ }
                }
            }

            // Decoding for the brightness/motion analysis runs off the session's read loop.
            Analyze(jpeg);
        }

        /// <summary>
        /// Analyzes one frame - brightness for auto-exposure, light levels for motion - off the frame
        /// loop, at most four times a second, skipping a frame while a previous analysis is still running.
        /// </summary>
        private void Analyze(byte[] jpeg)
        {
            // Motion alerts need the light levels too, not just the exposure/recording work:
            // a Pro camera whose only consumer is the alert must still get its frames analyzed.
            var need = AutoBrightnessOn || ModeInEffect != RecordMode.Manual || AlertsOn;
            // Skip the decode entirely when neither exposure, auto-recording nor alerts need it.
            if (!need) return;

            // At most one analysis per 250 ms, so four a second. _lastAnalyze is set only after
            // the busy flag is claimed, so a frame skipped while busy does not push the window
            // forward.
            if (DateTime.UtcNow - _lastAnalyze < TimeSpan.FromMilliseconds(250)) return;
            if (Interlocked.Exchange(ref _analyzing, 1) == 1) return;
            _lastAnalyze = DateTime.UtcNow;

            _ = Task.Run(async () =>
            {
                try
                {
                    // A frame that can't be decoded yields null and is skipped.
                    var grid = FrameBrightness.LumaGrid(jpeg, 16);
                    if (grid is null) return;

                    if (AutoBrightnessOn)
                        await RunAutoExposure(grid);

                    if (ModeInEffect != RecordMode.Manual || AlertsOn)
                    {
                        var now = DateTime.UtcNow;
                        var hadMotion = MotionActive;
                        // MotionActive stays true for 2 seconds after the last frame that showed
                        // motion, so short gaps don't toggle it.
                        if (_motion.Update(grid)) { _lastMotionAt = now; MotionActive = true; }
                        else if (now - _lastMotionAt > TimeSpan.FromSeconds(2)) MotionActive = false;

                        // Alert on the transition into motion, rate-limited so a shimmering tree
                        // does not fill the drawer.
                        if (MotionActive && !hadMotion && AlertsOn && now - _lastAlert > AlertCooldown)
                        {
                            _lastAlert = now;
                            // The alert snapshot is Display, so it is enhanced when enhancement is
                            // on.
                            _alert(Session.Uid, Display);
                        }

                        if (ModeInEffect != RecordMode.Manual) HandleRecordMode(now);
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref _analyzing, 0);
                }
            });
        }

        /// <summary>Runs one auto-exposure controller step against a fresh brightness measurement.</summary>
        private async Task RunAutoExposure(byte[] grid)
        {
            // Converge fast, then settle to a gentler cadence once in band.
            var spacing = _aeConverged ? 5.0 : 1.5;
            // 1.5 s between steps while converging, 5 s once converged.
            if ((DateTime.UtcNow - _lastAutoBright).TotalSeconds < spacing) return;
            _lastAutoBright = DateTime.UtcNow;

            long luma = 0;
            foreach (var v in grid) luma += v;
            // The mean of the 16-grid luma values is the measured brightness.
            var current = (int)(luma / grid.Length);

            var (value, converged) = AutoExposure.Step(_brightness, current, _aeConverged);
            _aeConverged = converged;
            // _brightness is the last value sent, starting at 50, not a value read back from the
            // camera.
            if (value != _brightness)
            {
                _brightness = value;
                await Session.SetBrightnessAsync(value);
            }
        }

        private void HandleRecordMode(DateTime now)
        {
            switch (ModeInEffect)
            {
                case RecordMode.Motion:
                    if (MotionActive && !IsRecording) StartRecording();
                    else if (IsRecording && now - _lastMotionAt > MotionCooldown) StopRecording();
                    break;

                case RecordMode.Continuous:
                    if (!IsRecording) { StartRecording(); _segmentStarted = now; }
                    else if (now - _segmentStarted > SegmentLength)
                    {
                        StopRecording();
                        StartRecording();
                        _segmentStarted = now;
                    }
                    break;
            }
        }

        public void SetAutoBrightness(bool on)
        {
            _autoBrightness = on;
            // Resetting convergence makes the next steps use the faster cadence again.
            _aeConverged = false;
        }

        public void SetEnhance(bool on)
        {
            _enhance = on;
            // Clearing _display makes Display fall back to the raw LastFrame instead of a stale
            // enhanced frame.
            if (!EnhanceOn) _display = null;
        }

        /// <summary>Switches the recording policy right away.</summary>
        public void SetRecordMode(RecordMode mode)
        {
            _recordMode = mode;
            // A mode change starts with a fresh motion baseline and segment clock.
            _motion.Reset();
            _segmentStarted = DateTime.UtcNow;
            // Free tier or Manual never starts a recording here, and switching to Manual leaves a
            // running recording going.
            if (ModeInEffect == RecordMode.Manual) return;
            // Continuous starts at once. Motion waits for HandleRecordMode to see motion.
            if (mode == RecordMode.Continuous && !IsRecording) StartRecording();
        }

        /// <summary>
        /// The most recent frame, light-corrected when that is switched on - so the preview,
        /// thumbnails, and snapshots match what recording and the video stream already produce.
        /// </summary>
        public byte[]? Display => _display ?? Session.LastFrame;

        public IDisposable AddViewer(Action<byte[]> onFrame)
        {
            lock (_gate) _viewers.Add(onFrame);
            return new Unsubscriber(() => { lock (_gate) _viewers.Remove(onFrame); });
        }

        public bool StartRecording(DateTimeOffset? since = null)
        {
            lock (_gate)
            {
                // Already recording counts as success, and the since argument is then ignored.
                if (_recorder is not null) return true;
                var path = StoragePaths.BuildPath(_options.Root, Session.Uid, DateTimeOffset.Now, "video/x-msvideo");
                // Only store audio when the camera has it.
                _recorder = new MjpegAviWriter(path, audioRate: Session.HasAudio ? ZgpWire.AudioRate : 0);
                // When a recording carries over from an earlier session (the camera moved address),
                // keep its original start time instead of stamping it with "now".
                RecordingSince = since ?? DateTimeOffset.Now;
                return true;
            }
        }

        public SavedClip? StopRecording()
        {
            MjpegAviWriter? recorder;
            DateTimeOffset since;
            lock (_gate)
            {
                // The recorder is swapped out under the lock, so frames and audio arriving after
                // this point find null and are not written.
                recorder = _recorder;
                _recorder = null;
                since = RecordingSince ?? DateTimeOffset.Now;
                RecordingSince = null;
            }
            if (recorder is null) return null;

            var path = recorder.Path;
            var frames = recorder.FrameCount;
            // Finalizing the file (patching its header) is the slow part, so it runs after the lock.
            recorder.Dispose();
            // A clip with no frames is deleted and reported as nothing saved.
            if (frames == 0) { try { File.Delete(path); } catch { } return null; }

            var info = new FileInfo(path);
            return new SavedClip(
                StoragePaths.SanitizeLabel(Session.Uid, "Camera"),
                Path.GetFileName(path), Path.GetRelativePath(_options.Root, path),
                info.Length, since, false);
        }

        public void Dispose()
        {
            // Stop first so any running clip is finalized before the session goes away.
            StopRecording();
            Session.Dispose();
        }

        private sealed class Unsubscriber(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }
}
