/*
 * Entry point. It loads saved options, allows one instance through a named mutex, starts the hub
 * on a background thread, then runs the main window. A second launch only signals the named event
 * and exits. The first instance's watcher thread waits on that event and brings the window
 * forward.
 */
using CamSaveStore.Core;

namespace CamSaveStore;

static class Program
{
    const string SingleInstanceMutex = "CamSaveStore_SingleInstance_8f2a";
    const string ShowEvent = "CamSaveStore_Show_8f2a";
    static MainForm? _form;

    [STAThread]
    static void Main()
    {
        var options = new StoreOptions();
        options.LoadSaved();

        // first is false when another process already created this mutex name. The using keeps it
        // held until Main returns.
        using var mutex = new Mutex(true, SingleInstanceMutex, out var first);
        if (!first)
        {
            // Tell the running copy to come to the front instead of a second copy fighting
            // for the cameras.
            using var wake = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEvent);
            wake.Set();
            return;
        }

        using var showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEvent);
        var watcher = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    showSignal.WaitOne();
                    // _form is null until the window is constructed, so a signal that arrives
                    // earlier is consumed without effect.
                    _form?.ShowToFront();
                }
                catch { break; }
            }
        }) { IsBackground = true, Name = "camsave-show-watch" };
        watcher.Start();

        var runner = new HubRunner(options, StoreBuild.IsPackaged ? "windows-store" : "windows");
        // alert.Uid is shown as the camera name in the balloon.
        runner.MotionAlerted += (alert) => _form?.ShowMotion(alert.Uid, alert.At);
        var ready = new ManualResetEventSlim();
        new Thread(() =>
        {
            try { runner.Start(); }
            catch (Exception ex) { Log("hub failed: " + ex); }
            finally { ready.Set(); }
        }) { IsBackground = true, Name = "camsave-hub" }.Start();
        // This continues once Start returns or throws, or after 30 s, whichever comes first. The
        // window opens either way.
        ready.Wait(TimeSpan.FromSeconds(30));

        PackagedStartup.Start();
        ApplicationConfiguration.Initialize();
        _form = new MainForm(options);
        Application.Run(_form);
        // This runs only after Application.Run returns, meaning the window has really closed.
        runner.Dispose();
    }

    static void Log(string m)
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "CamSaveStore", "startup.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Each entry is prefixed with a local timestamp. Failures are swallowed, so logging
            // can never stop startup.
            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {m}{Environment.NewLine}");
        }
        catch { }
    }
}
