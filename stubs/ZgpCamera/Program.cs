// Stand-in cameras on loopback addresses, for running the hub here without devices:
//   ZgpCamera zgp <address> <uid> <password> <media port> [zgp ...] [http <address:port> [user:password]]
// It prints one line for each command a camera gets, and runs until Ctrl+C or SIGTERM.
using System.Runtime.InteropServices;
using CamSaveStore.Stubs;

var cameras = new List<IDisposable>();
for (var i = 0; i < args.Length;)
{
    if (args[i] == "zgp" && i + 4 < args.Length)
    {
        var cam = new ZgpCameraStandIn(args[i + 1], args[i + 2], args[i + 3], int.Parse(args[i + 4]));
        cam.Start();
        cameras.Add(cam);
        i += 5;
    }
    else if (args[i] == "http" && i + 1 < args.Length)
    {
        var auth = i + 2 < args.Length && args[i + 2].Contains(':') && args[i + 2] != "zgp" ? args[i + 2] : null;
        var cam = new HttpCameraStandIn(args[i + 1], auth);
        cam.Start();
        cameras.Add(cam);
        i += auth is null ? 2 : 3;
    }
    else
    {
        Console.Error.WriteLine("usage: ZgpCamera zgp <address> <uid> <password> <media port> [zgp ...] [http <address:port> [user:password]]");
        return 2;
    }
}

using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
stop.Wait();
foreach (var cam in cameras) cam.Dispose();
return 0;
