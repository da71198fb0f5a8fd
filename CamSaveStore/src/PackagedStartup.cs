/*
 * Every two seconds this reconciles the package's StartupTask with a Run value, treating whichever
 * side changed since the last tick as the user's choice. On the first tick the registry is written
 * from the task's state. After that, a task change with the registry unchanged is copied into the
 * registry. A registry change is pushed into the task, and the registry is corrected if the task
 * refuses.
 */
namespace CamSaveStore;

// Only the Store package uses this: it keeps the package's StartupTask in step with the
// HKCU Run value.
internal static class PackagedStartup
{
    public const string TaskId = "CamSaveStartup";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunName = "CamSaveStore";
    static System.Threading.Timer? _timer;
    static Windows.ApplicationModel.StartupTask? _task;
    static bool? _last;
    static int _busy;

    public static void Start()
    {
        if (!StoreBuild.IsPackaged) return;
        _timer = new System.Threading.Timer(static _ => Tick(), null, TimeSpan.Zero, TimeSpan.FromSeconds(2));
    }

    static async void Tick()
    {
        // Exchange returns the previous value, so 1 means an earlier tick is still awaiting and
        // this one skips.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            // The task is looked up once and then cached for later ticks.
            _task ??= await Windows.ApplicationModel.StartupTask.GetAsync(TaskId);
            var on = IsOn(_task.State);
            var shouldRun = ReadRun();
            // Example: _last is true and the Run value is still present, but the task was disabled
            // in Settings. Then on is false, so the Run value is deleted and _last becomes false.
            if (!_last.HasValue || (shouldRun == _last && on != _last))
            {
                WriteRun(on);
                _last = on;
            }
            else if (shouldRun != _last)
            {
                if (shouldRun)
                {
                    var state = await _task.RequestEnableAsync();
                    on = IsOn(state);
                }
                else
                {
                    _task.Disable();
                    on = false;
                }

                // If RequestEnableAsync leaves the task disabled, on is false while shouldRun is
                // true, so the Run value is removed to match.
                if (on != shouldRun) WriteRun(on);
                _last = on;
            }
        }
        catch { /* never fatal */ }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    static bool IsOn(Windows.ApplicationModel.StartupTaskState s) =>
        s == Windows.ApplicationModel.StartupTaskState.Enabled ||
        s == Windows.ApplicationModel.StartupTaskState.EnabledByPolicy;

    static bool ReadRun()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(RunName) is not null;
    }

    static void WriteRun(bool on)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
        if (on)
            key.SetValue(RunName, '"' + (Environment.ProcessPath ?? "") + '"');
        else
            key.DeleteValue(RunName, false);
    }
}
