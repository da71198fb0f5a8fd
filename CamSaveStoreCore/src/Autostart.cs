using System.Diagnostics;

namespace CamSaveStore.Core;

/// <summary>
/// Start with the computer: on Windows the HKCU Run value that the Store package's StartupTask
/// is kept in step with, elsewhere an XDG autostart entry. Also opens folders for the user.
/// </summary>
public static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunName = "CamSaveStore";

    private static string DesktopEntry => Path.Combine(
        Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } config
            ? config
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"),
        "autostart", "CamSaveStore.desktop");

    public static bool IsEnabled()
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return File.Exists(DesktopEntry);
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(RunName) is not null;
        }
        catch { return false; }
    }

    public static void SetEnabled(bool on)
    {
        var exe = Environment.ProcessPath ?? "";
        if (OperatingSystem.IsWindows())
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
            if (on) key.SetValue(RunName, '"' + exe + '"');
            else key.DeleteValue(RunName, false);
            return;
        }
        if (!on) { File.Delete(DesktopEntry); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(DesktopEntry)!);
        File.WriteAllText(DesktopEntry,
            "[Desktop Entry]\nType=Application\nName=CamSave Store\nExec=\"" + exe + "\"\nX-GNOME-Autostart-enabled=true\n");
    }

    /// <summary>Creates the folder and shows it in the file manager; never throws.</summary>
    public static void OpenFolder(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        }
        catch { }
    }
}
