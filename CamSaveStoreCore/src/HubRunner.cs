using CamSaveStore.Core.Cameras;

namespace CamSaveStore.Core;

/// <summary>
/// The store as one whole: the licence, the camera hub, the recordings library, the remote
/// relay and the HTTP server, joined and started, with the periodic camera scan.
/// </summary>
public sealed class HubRunner : IDisposable
{
    private static readonly TimeSpan ScanInterval = TimeSpan.FromSeconds(30);

    private readonly StoreOptions _options;
    private readonly ProLicense _pro;
    private readonly CameraHub _hub;
    private readonly ClipStore _store;
    private readonly RemoteAccess _remote;
    private readonly StoreServer _server;
    private Timer? _timer;
    private int _scanning;

    public event Action<MotionAlert>? MotionAlerted;

    public HubRunner(StoreOptions options, string platform)
    {
        _options = options;
        // The licence is always handed on: without it the server and the hub would act as Pro.
        _pro = new ProLicense();
        _hub = new CameraHub(options, () => _pro.IsPro);
        _hub.MotionAlerted += alert => MotionAlerted?.Invoke(alert);
        _store = new ClipStore(options);
        _remote = new RemoteAccess(options, _pro);
        _server = new StoreServer(options, _store, _hub, _pro, platform) { Remote = _remote };
        // Cameras the free tier locked attach once Pro is on.
        _pro.Changed += () => { _hub.Unlock(); _ = _hub.RefreshAsync(); };
    }

    /// <summary>Returns once the server listens; throws when it cannot.</summary>
    public void Start()
    {
        _remote.Start();
        _server.Start();
        _timer = new Timer(_ => _ = Scan(), null, TimeSpan.Zero, ScanInterval);
    }

    /// <summary>One pass of the periodic scan: find cameras, then apply the retention limit.</summary>
    private async Task Scan()
    {
        if (Interlocked.Exchange(ref _scanning, 1) == 1) return;
        try
        {
            await _hub.RefreshAsync();
            if (_pro.IsPro && _options.RetentionDays > 0) _store.DeleteOlderThan(_options.RetentionDays);
        }
        catch { /* the next pass tries again */ }
        finally { Interlocked.Exchange(ref _scanning, 0); }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _server.Dispose();
        _hub.Dispose();
        _remote.Dispose();
    }
}
