using System.Text.Json;

namespace CamSaveStore.Core;

/// <summary>
/// Everything a storage node needs to start: port, password, save path, name and related settings.
/// </summary>
public sealed class StoreOptions
{
    /// <summary>Root directory of storage — Movies/CamSave on macOS (platform convention), otherwise Videos/CamSave.</summary>
    public static string DefaultRoot()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsMacOS()) return Path.Combine(home, "Movies", "CamSave");

        // MyVideos can come back empty, for example on Linux without a videos folder configured,
        // so home/Videos is used instead.
        string videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        return Path.Combine(string.IsNullOrEmpty(videos) ? Path.Combine(home, "Videos") : videos, "CamSave");
    }

    /// <summary>
    /// Store identifier — unique already at creation (random GUID), so two storages started at the same time
    /// won't end up with identical IDs (a configurable Name may repeat — it's only a display label).
    /// Saved once in settings, so it stays the same after Hub restarts.
    /// </summary>
    public string EnsureHubId()
    {
        if (!string.IsNullOrWhiteSpace(HubId)) return HubId;
        // The "N" format gives 32 hex digits with no dashes. The first 16 keep 64 random bits, for
        // example "3f2a9c0e5b7d4a18".
        HubId = Guid.NewGuid().ToString("N")[..16];
        // Save writes every persisted field from this instance. If this runs before LoadSaved, the
        // saved settings are replaced with defaults.
        Save();
        return HubId;
    }

    public string Root { get; set; } = DefaultRoot();
    /// <summary>Port of the phone↔store link.</summary>
    public int HttpPort { get; set; } = 8780;
    /// <summary>UDP port for discovery.</summary>
    public int DiscoveryPort { get; set; } = 8781;
    /// <summary>Display label for the store.</summary>
    public string Name { get; set; } = BuildDefaultName();
    public string AccessToken { get; set; } = "";
    /// <summary>
    /// Default control password for cameras, 8888 unless changed in Settings.
    /// </summary>
    public string CameraPassword { get; set; } = "8888";
    /// <summary>Saved Hub identifier — stable across restarts.</summary>
    public string HubId { get; set; } = "";
    /// <summary>Cameras already connected to this Hub — kept in settings so they survive Hub restarts.</summary>
    public List<KnownCamera> KnownCameras { get; set; } = new();
    public sealed record KnownCamera(string Uid, string Host, int MediaPort);
    /// <summary>Cameras added manually by address/domain (IP:media port:password).</summary>
    public List<string> IpCameras { get; set; } = new();
    /// <summary>Minimum free space on the media drive, in megabytes.</summary>
    public long MinFreeMegabytes { get; set; } = 1024;
    /// <summary>Recording at maximum quality. Default on.</summary>
    public bool MaxQuality { get; set; } = true;
    /// <summary>Automatically brighten dark scenes; off → raw.</summary>
    public bool AutoBrightness { get; set; }
    /// <summary>Open the web interface after Hub start.</summary>
    public bool OpenBrowserOnStart { get; set; } = true;

    public int RetentionDays { get; set; }

    /// <summary>Automatic scene enhancement — default off.</summary>
    public bool Enhance { get; set; }

    /// <summary>Record mode.</summary>
    public int RecordMode { get; set; }

    /// <summary>Motion alerts toggle.</summary>
    public bool MotionAlerts { get; set; }

    /// <summary>Data directory holding the settings file; overridable by the CAMSAVE_DATA_DIR variable.</summary>
    public static string DataDir
    {
        get
        {
            // This is read on every access, so changing the variable at runtime moves both the
            // load and save paths.
            string? custom = Environment.GetEnvironmentVariable("CAMSAVE_DATA_DIR");
            if (!string.IsNullOrEmpty(custom)) return custom;          // important for CLI instances, so they don't overwrite the production settings
            // macOS — the conventional App Support location; Linux/Windows — AppData\CamSaveStore.
            return OperatingSystem.IsMacOS()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                               "Library", "Application Support", "CamSave")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CamSaveStore");
        }
    }
    public static string SettingsPath => Path.Combine(DataDir, "settings.json");

    /// <summary>Update the instance from a file (only fields present in the file).</summary>
    public void LoadSaved()
    {
        try
        {
            // A missing file leaves every field at its default.
            if (!File.Exists(SettingsPath)) return;
            Persisted? p = JsonSerializer.Deserialize<Persisted>(File.ReadAllText(SettingsPath));
            if (p is null) return;
            // Blank or whitespace strings are ignored, so Root, Name and CameraPassword can never
            // be cleared to empty through the file.
            if (!string.IsNullOrWhiteSpace(p.Root)) Root = p.Root;
            if (!string.IsNullOrWhiteSpace(p.Name)) Name = p.Name;
            if (!string.IsNullOrWhiteSpace(p.CameraPassword)) CameraPassword = p.CameraPassword;
            if (p.MaxQuality is { } mq) MaxQuality = mq;   // nullable — for old settings files without this field default stays (true)
            if (p.AutoBrightness is { } ab) AutoBrightness = ab;
            if (p.RetentionDays is { } rd) RetentionDays = rd;
            if (p.MinFreeMegabytes is { } mf) MinFreeMegabytes = mf;
            if (p.OpenBrowserOnStart is { } ob) OpenBrowserOnStart = ob;
            if (p.Enhance is { } en) Enhance = en;
            if (p.RecordMode is { } rm) RecordMode = rm;
            if (p.MotionAlerts is { } ma) MotionAlerts = ma;
            // A list in the file replaces the whole in-memory list rather than merging with it.
            if (p.IpCameras is { } ic) IpCameras = ic;
            if (!string.IsNullOrWhiteSpace(p.HubId)) HubId = p.HubId;
            if (p.KnownCameras is { } kc) KnownCameras = kc;
        }
        catch { } // a broken settings file — start with defaults
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            Persisted p = new(Root, Name, CameraPassword, MaxQuality, AutoBrightness, RetentionDays, MinFreeMegabytes, OpenBrowserOnStart, Enhance, RecordMode, MotionAlerts, IpCameras, HubId, KnownCameras);
            // Any failure, including a missing directory permission, is swallowed. Callers get no
            // sign that nothing was written.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(p, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { } // disk is read-only / denied — just won't persist
    }

    /// <summary>
    /// Only the fields in this record reach the settings file. AccessToken, HttpPort and
    /// DiscoveryPort are not here, so they are never saved or loaded. The JSON keys are the
    /// property names, so renaming a property here or in KnownCamera makes existing files lose that
    /// value on load.
    /// </summary>
    private sealed record Persisted
    {
        /// <summary>
        /// Every parameter is nullable, so a key missing from the JSON binds as null and LoadSaved
        /// keeps the instance's current value instead of overwriting it.
        /// </summary>
        public Persisted(string? Root, string? Name, string? CameraPassword, bool? MaxQuality, bool? AutoBrightness, int? RetentionDays, long? MinFreeMegabytes, bool? OpenBrowserOnStart, bool? Enhance, int? RecordMode, bool? MotionAlerts = null, List<string>? IpCameras = null, string? HubId = null, List<KnownCamera>? KnownCameras = null)
        {
            this.Root = Root;
            this.Name = Name;
            this.CameraPassword = CameraPassword;
            this.MaxQuality = MaxQuality;
            this.AutoBrightness = AutoBrightness;
            this.RetentionDays = RetentionDays;
            this.MinFreeMegabytes = MinFreeMegabytes;
            this.OpenBrowserOnStart = OpenBrowserOnStart;
            this.Enhance = Enhance;
            this.RecordMode = RecordMode;
            this.MotionAlerts = MotionAlerts;
            this.IpCameras = IpCameras;
            this.HubId = HubId;
            this.KnownCameras = KnownCameras;
        }
        public string? Root { get; init; }
        public string? Name { get; init; }
        public string? CameraPassword { get; init; }
        public bool? MaxQuality { get; init; }
        public bool? AutoBrightness { get; init; }
        public int? RetentionDays { get; init; }
        public long? MinFreeMegabytes { get; init; }
        public bool? OpenBrowserOnStart { get; init; }
        public bool? Enhance { get; init; }
        public int? RecordMode { get; init; }
        public bool? MotionAlerts { get; init; }
        public List<string>? IpCameras { get; init; }
        public string? HubId { get; init; }
        public List<KnownCamera>? KnownCameras { get; init; }
    }

    private static string BuildDefaultName()
    {
        // MachineName throws if the name cannot be read, so a fixed label is used in that case.
        try { return Environment.MachineName + " storage"; }
        catch { return "CamSave storage"; }
    }
}
