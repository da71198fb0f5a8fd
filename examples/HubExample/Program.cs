// Runs the store with its cameras, as the desktop app does, until Ctrl+C or SIGTERM.
using System.Runtime.InteropServices;
using CamSaveStore.Core;

var options = new StoreOptions();
options.LoadSaved();

using var runner = new HubRunner(options, "linux");
runner.MotionAlerted += alert => Console.WriteLine($"motion: {alert.Uid} at {alert.At:T}");
runner.Start();
Console.WriteLine($"CamSave Store {StoreInfo.Version} at http://127.0.0.1:{options.HttpPort}/ (recordings in {options.Root})");

using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
stop.Wait();
Console.WriteLine("stopping");
