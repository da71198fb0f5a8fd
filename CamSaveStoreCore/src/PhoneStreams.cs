/*
 * Collects live video from phone cameras, keyed by id, and serves it to viewers. Phones send JPEG
 * frames over HTTP POST, or send JPEG or fragmented MP4 over an upload WebSocket. Accepted media
 * can be recorded to AVI or MP4 files. It is served as the latest frame, an MJPEG multipart
 * stream, or MP4 fragments over a watch WebSocket. Each stream's state lives in a dictionary
 * guarded by one lock. Waiters take a signal task under that lock, then await it outside. Stop
 * requests are persisted so stopped ids stay stopped after a restart.
 */
using System.Text;
using System.Text.Json;
using System.Net.WebSockets;
using CamSaveStore.Core.Cameras;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace CamSaveStore.Core;

internal sealed class PhoneStreams : IDisposable
{
    /// <summary>
    /// The timer treats a stream as idle when it has not been seen for longer than this. It then
    /// finishes the stream's recording and drops its buffered fragments, but does not stop the
    /// stream.
    /// </summary>
    private static readonly TimeSpan RecordingIdleTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Per-phone state. The code reads and writes its fields under _gate.
    /// </summary>
    private sealed class StreamState
    {
        /// <summary>
        /// These defaults hold until Configure changes them. Camera is cut to at most 32 characters
        /// there.
        /// </summary>
        public string Name = "Phone camera", Camera = "0";
        /// <summary>
        /// These are the requested settings. Height is never set directly: Configure derives it
        /// from Width.
        /// </summary>
        public int Width = 1920, Height = 1080, Fps = 30, Quality = 90;
        public bool Stopped;
        /// <summary>
        /// Refreshed by each accepted frame or fragment. State counts a stream as connected for 10
        /// seconds after it, and the timer counts it as idle after 60 seconds.
        /// </summary>
        public DateTimeOffset Seen = DateTimeOffset.UtcNow;
        /// <summary>
        /// Writer and Mp4 are never both open, because Record creates one only when both are null.
        /// Codec picks which one.
        /// </summary>
        public MjpegAviWriter? Writer;
        public PhoneMp4Recording? Mp4;
        /// <summary>
        /// Starts as "mjpeg" and becomes "h264" when an upload text message asks for it. No shown
        /// code sets it back.
        /// </summary>
        public string Codec = "mjpeg";
        public string Mime = "";
        /// <summary>
        /// The latest MP4 init segment. InitVersion is bumped whenever the init is replaced, so
        /// watchers know to send it again.
        /// </summary>
        public byte[] Init = [];
        public int InitVersion;
        /// <summary>
        /// A running number given to each buffered fragment. It is never reset, so watchers can
        /// track their position by comparing against it.
        /// </summary>
        public long Sequence;
        /// <summary>
        /// The live fragment buffer. AcceptMp4 trims it to 240 entries or Limit bytes, but always
        /// keeps at least one entry.
        /// </summary>
        public readonly List<(long Seq, byte[] Data)> Fragments = [];
        public long BufferedBytes;
        /// <summary>
        /// The highest fragment sequence taken from the phone's data. It goes back to zero on a new
        /// init or a timeline restart.
        /// </summary>
        public uint LastSourceSequence;
        /// <summary>
        /// Set when an identical init arrives while recording. The next moof then decides whether
        /// the current file can go on.
        /// </summary>
        public bool PendingInitContinuationCheck;
        public string? Path;
        public string? Error;
        /// <summary>
        /// Bumped by every Configure call. While it is still zero, the upload's own messages may
        /// apply settings.
        /// </summary>
        public int Revision;
        public int ActualWidth, ActualHeight;
        public bool Audio;
        public bool AudioAvailable;
        /// <summary>
        /// What the user asked for. It is separate from whether a file is actually open, and it
        /// stays set across idle and write failures.
        /// </summary>
        public bool RecordWanted;
        public double ActualFps, Mbps;
        public byte[] Frame = [];
        /// <summary>
        /// Start of the current metering window. Frames and Bytes count up until at least one
        /// second has passed since this moment.
        /// </summary>
        public DateTimeOffset MeterAt = DateTimeOffset.UtcNow;
        public long Frames, Bytes;
        /// <summary>
        /// The cancellation source of the upload that currently owns this camera. Each newer upload
        /// cancels it.
        /// </summary>
        public CancellationTokenSource? ActiveUploadCts;
        /// <summary>
        /// Changed wakes media viewers. ControlChanged wakes the upload's state forwarder.
        /// </summary>
        public TaskCompletionSource Changed = NewSignal();
        public TaskCompletionSource ControlChanged = NewSignal();
    }

    private static TaskCompletionSource NewSignal() =>
        // RunContinuationsAsynchronously required so signalling never re-enters the caller lock.
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private readonly StoreOptions _options;
    private readonly Dictionary<string, StreamState> _streams = [];
    private readonly object _gate = new();
    /// <summary>
    /// Ids the user has stopped, read from the file at startup. FindOrCreate uses this set to
    /// create their state already stopped.
    /// </summary>
    private readonly HashSet<string> _stoppedIds = new(StringComparer.OrdinalIgnoreCase);
    private bool _disposed;
    private readonly string _stoppedPath;
    private readonly Timer _timer;
    public PhoneStreams(StoreOptions options)
    {
        _options = options;
        // The port is part of the file name, so stores listening on different ports keep separate
        // stop lists.
        _stoppedPath = Path.Combine(StoreOptions.DataDir, $"phone-stopped-{options.HttpPort}.json");
        // A missing, unreadable or malformed file leaves the stop list empty, so startup does not
        // fail.
        try { if (File.Exists(_stoppedPath)) foreach (var stoppedId in JsonSerializer.Deserialize<string[]>(File.ReadAllText(_stoppedPath)) ?? []) _stoppedIds.Add(stoppedId); }
        catch (IOException) { } catch (UnauthorizedAccessException) { } catch (JsonException) { }
        // The timer first runs after 10 seconds and then every 10 seconds. RecordWanted is left as
        // it is, so an h264 stream's next fragment reopens a file through TryRecord. An MJPEG
        // stream's file is not reopened by Accept.
        _timer = new Timer(_ => { lock (_gate) foreach (var overIdle in _streams.Values) if (!overIdle.Stopped && DateTimeOffset.UtcNow - overIdle.Seen > RecordingIdleTimeout) { FinishRecording(overIdle); overIdle.Fragments.Clear(); overIdle.BufferedBytes = 0; } }, null, 10_000, 10_000);
    }
    /// <summary>
    /// 16 MiB. This caps each JPEG, each WebSocket message, and the bytes held in a fragment
    /// buffer.
    /// </summary>
    private const int Limit = 16 * 1024 * 1024;

    /// <summary>
    /// The finally block clears both writers even when disposing throws an IOException. A failed
    /// close is recorded in Error and is never retried.
    /// </summary>
    private static void FinishRecording(StreamState s)
    {
        try { s.Writer?.Dispose(); s.Mp4?.Dispose(); }
        catch (IOException error) { s.Error = error.Message; }
        finally { s.Writer = null; s.Mp4 = null; s.PendingInitContinuationCheck = false; }
    }

    /// <summary>
    /// Installs a fresh signal before completing the old one. Waiters that took the old task wake
    /// once, then take the new one under the lock. Callers must hold _gate.
    /// </summary>
    private static void Signal(StreamState s)
    {
        var previous = s.Changed;
        s.Changed = NewSignal();
        previous.TrySetResult(); // lets subscribers wake without polling
    }

    private static void SignalControl(StreamState s)
    {
        var previous = s.ControlChanged;
        s.ControlChanged = NewSignal();
        previous.TrySetResult();
    }

    /// <summary>
    /// Drops all buffered media and fires both signals. Live, Watch and the upload forwarder then
    /// see Stopped and end their loops.
    /// </summary>
    private void Stop(StreamState s)
    {
        s.Stopped = true;
        s.RecordWanted = false;
        FinishRecording(s);
        s.Fragments.Clear();
        s.BufferedBytes = 0;
        s.Init = [];
        s.Frame = [];
        Signal(s);
        SignalControl(s);
    }

    /// <summary>
    /// The JSON shape returned by /phones, the settings and record routes, and the upload control
    /// messages. lastSequence prefers the open recorder's value over the stream's own.
    /// </summary>
    private object State(string id, StreamState s) => new
    {
        id,
        s.Name,
        s.Camera, s.Stopped,
        recording = s.Writer != null || s.Mp4 != null,
        s.Codec,
        s.Mime,
        s.Seen, connected = !s.Stopped && DateTimeOffset.UtcNow - s.Seen < TimeSpan.FromSeconds(10),
        s.RecordWanted, s.Path, s.Error,
        width = s.Width, height = s.Height, fps = s.Fps, quality = s.Quality,
        s.Revision, actualWidth = s.ActualWidth, actualHeight = s.ActualHeight,
        audio = s.Audio, s.AudioAvailable,
        actualFps = Math.Round(s.ActualFps, 1), mbps = Math.Round(s.Mbps, 1),
        lastSequence = s.Mp4?.LastSourceSequence ?? s.LastSourceSequence };

    /// <summary>
    /// The caller must hold _gate. When the table holds 256 streams, up to 128 stopped ones are
    /// evicted. If it is still full, null is returned and the caller answers 429.
    /// </summary>
    private StreamState? FindOrCreate(string id)
    {
        if (_streams.TryGetValue(id, out var s)) return s;
        if (_streams.Count >= 256)
            foreach (var stale in _streams.Where(p => p.Value.Stopped).Take(128).Select(p => p.Key).ToArray())
                _streams.Remove(stale);
        return _streams.Count >= 256 ? null : _streams[id] = new() { Stopped = _stoppedIds.Contains(id) };
    }

    /// <summary>
    /// Checks the length range and the JPEG start marker (FF D8) and end marker (FF D9) only. The
    /// image data itself is not parsed.
    /// </summary>
    private static bool Valid(byte[] jpeg) =>
        jpeg.Length >= 4 && jpeg.Length <= Limit &&
        jpeg[0] == 0xFF && jpeg[1] == 0xD8 && jpeg[^2] == 0xFF && jpeg[^1] == 0xD9;

    /// <summary>
    /// Every per-phone route requires a GUID id.
    /// </summary>
    public void Map(RouteGroupBuilder api)
    {
        api.MapGet("/phones", () => { lock (_gate) return Results.Json(_streams.Select(p => State(p.Key, p.Value)).ToArray()); });
        api.MapGet("/phones/{id:guid}/live", Live);
        api.MapGet("/phones/{id:guid}/upload", Upload);
        api.MapGet("/phones/{id:guid}/watch", Watch);
        api.MapPost("/phones/{id:guid}/settings", async (string id, HttpRequest request) =>
        {
            // The body is parsed before taking the lock because an await cannot happen inside a
            // lock.
            using var body = await JsonDocument.ParseAsync(request.Body);
            lock (_gate)
            {
                // Settings only change an existing, running stream. They never create one.
                if (!_streams.TryGetValue(id, out var found) || found.Stopped) return Results.NotFound();
                try { Configure(found, body.RootElement); }
                catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
                return Results.Json(State(id, found));
            }
        });
        api.MapPost("/phones/{id:guid}/frame", async (string id, HttpRequest request) =>
        {
            // A missing ContentLength fails this pattern too. The read loop below checks again,
            // since the body's real length can differ.
            if (request.ContentLength is not (>= 4 and <= Limit)) return Results.BadRequest();
            using var body = new MemoryStream();
            var buffer = new byte[16 * 1024];
            for (int read; (read = await request.Body.ReadAsync(buffer)) > 0;)
            {
                if (body.Length + read > Limit) return Results.BadRequest();
                body.Write(buffer, 0, read);
            }
            var jpeg = body.ToArray();
            if (!Valid(jpeg)) return Results.BadRequest();
            lock (_gate)
            {
                var s = FindOrCreate(id);
                if (s is null) return Results.StatusCode(429);
                // Accept returns false only for a stopped stream, which gives 410 Gone.
                return Accept(id, s, jpeg) ? Results.Ok() : Results.StatusCode(410);
            }
        });
        api.MapGet("/phones/{id:guid}/frame", (string id) =>
        { lock (_gate) return _streams.TryGetValue(id, out var s) && s.Frame.Length > 0 ? Results.File(s.Frame, "image/jpeg") : Results.NotFound(); });
        // When on is left out, the request toggles the current RecordWanted.
        api.MapPost("/phones/{id:guid}/record", (string id, bool? on) =>
        {
            lock (_gate)
            {
                if (!_streams.TryGetValue(id, out var s) || s.Stopped) return Results.NotFound();
                try { Record(id, s, on ?? !s.RecordWanted); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { s.Error = e.Message; return Results.Json(new { error = e.Message }, statusCode: 507); }
                return Results.Json(State(id, s));
            }
        });
        // The list is written to a temp file and then moved over the old one. A failed write is
        // ignored, so the stop still takes effect in memory. Ids with no stream yet are added as
        // well, so their later connections start stopped.
        api.MapPost("/phones/{id:guid}/stop", (string id) =>
        { lock (_gate) { _stoppedIds.Add(id); try { Directory.CreateDirectory(Path.GetDirectoryName(_stoppedPath)!); File.WriteAllText(_stoppedPath + ".tmp", JsonSerializer.Serialize(_stoppedIds)); File.Move(_stoppedPath + ".tmp", _stoppedPath, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } if (_streams.TryGetValue(id, out var s)) Stop(s); return Results.Ok(); } });
    }

    /// <summary>
    /// Every value is checked before any is assigned, so a rejected request changes nothing. A key
    /// that is missing or not an Int32 keeps its current value. For example, {"width":1280} sets
    /// 1280x720 and leaves fps and quality as they were.
    /// </summary>
    private static void Configure(StreamState s, JsonElement body)
    {
        int Number(string key, int fallback) => body.TryGetProperty(key, out var value) && value.TryGetInt32(out var number) ? number : fallback;
        int width = Number("width", s.Width);
        if (width is not (640 or 1280 or 1920 or 3840))
            throw new ArgumentException("Choose 640, 1280, 1920 or 3840 width.");
        int fps = Number("fps", s.Fps);
        int quality = Number("quality", s.Quality);
        if (fps is not (15 or 24 or 30 or 60) || quality is < 50 or > 100)
            throw new ArgumentException("Invalid frame rate or quality.");
        bool audio = s.Audio;
        if (body.TryGetProperty("audio", out var audioValue))
        {
            if (audioValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new ArgumentException("Audio must be on or off.");
            audio = audioValue.GetBoolean();
            // AudioAvailable is only set by the phone's upload messages.
            if (audio && !s.AudioAvailable) throw new ArgumentException("Enable microphone permission in the phone app first.");
        }
        s.Width = width;
        // Maps each allowed width to a 16:9 height, except 640, which maps to 480.
        s.Height = width == 640 ? 480 : width == 1280 ? 720 : width == 3840 ? 2160 : 1080;
        s.Fps = fps;
        s.Quality = quality;
        s.Audio = audio;
        if (body.TryGetProperty("camera", out var camera) && camera.ValueKind == JsonValueKind.String)
            s.Camera = camera.GetString()![..Math.Min(32, camera.GetString()!.Length)];
        // Bumping Revision stops any later upload hello from overriding these settings. The
        // control signal pushes them to the phone.
        s.Revision++;
        SignalControl(s);
    }

    /// <summary>
    /// Turning recording off closes any open file. Turning it on while a file is open keeps that
    /// file. Otherwise the container is chosen from Codec. Path keeps the last file's location
    /// after recording stops.
    /// </summary>
    private void Record(string id, StreamState s, bool on)
    {
        s.RecordWanted = on;
        if (!on) { FinishRecording(s); SignalControl(s); return; }
        if (s.Writer != null || s.Mp4 != null) { SignalControl(s); return; }
        s.Error = null;
        if (s.Codec == "h264") { s.Mp4 = new(NewPath(id, "video/mp4")); s.Path = s.Mp4.Path; }
        else { s.Writer = NewWriter(id); s.Path = s.Writer.Path; }
        SignalControl(s);
    }

    /// <summary>
    /// Starts the recording that an upload wants. A file that cannot be made is reported on the
    /// stream, as a failed write is, instead of ending the upload.
    /// </summary>
    private void TryRecord(string id, StreamState s)
    {
        try { Record(id, s, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { s.Error = e.Message; SignalControl(s); }
    }

    /// <summary>
    /// Receives one phone's media. Each newly accepted upload cancels the previous one. Binary
    /// messages carry media, and text messages carry JSON status or settings. At first every
    /// message is answered with State. After a text message sets asyncAck, the loop sends nothing
    /// and a forwarder task pushes State instead.
    /// </summary>
    private async Task Upload(string id, HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = StatusCodes.Status400BadRequest; return; }
        StreamState s;
        CancellationTokenSource linked;
        lock (_gate)
        {
            var found = FindOrCreate(id);
            if (found is null) { context.Response.StatusCode = StatusCodes.Status429TooManyRequests; return; }
            s = found;
            // One transmitter per camera. Cancel the predecessor so it cannot continue writing.
            try { s.ActiveUploadCts?.Cancel(); } catch (ObjectDisposedException) { }
            // Linked to RequestAborted, so either a client disconnect or a newer upload cancels
            // this loop.
            linked = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
            s.ActiveUploadCts = linked;
        }

        using var ws = await context.WebSockets.AcceptWebSocketAsync();
        // The using declaration takes ownership of the linked source so it is disposed when the
        // method ends.
        using var uploadCts = linked;
        var ct = uploadCts.Token;
        const int chunkSize = 64 * 1024;
        var chunk = new byte[chunkSize];
        bool asyncAck = false;
        Task? controlTask = null;
        try
        {
            try
            {
                while (!_disposed && ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    using var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(chunk), ct);
                        // A Close frame ends the upload; the finally block still runs.
                        if (result.MessageType == WebSocketMessageType.Close) return;
                        // Check the cap before appending the chunk so an oversized message cannot exhaust memory.
                        if (message.Length + result.Count > Limit)
                        { await ws.CloseAsync(WebSocketCloseStatus.MessageTooBig, "Frame too large", ct); return; }
                        message.Write(chunk, 0, result.Count);
                    } while (!result.EndOfMessage);

                    object? response = null;
                    bool sendControlEvents = false;
                    lock (_gate)
                    {
                        // Binary data is routed by the codec last announced. An invalid JPEG is
                        // skipped with continue, which also skips the reply.
                        if (result.MessageType == WebSocketMessageType.Binary)
                        {
                            var data = message.ToArray();
                            if (s.Codec == "h264") AcceptMp4(id, s, data);
                            else { if (!Valid(data)) continue; Accept(id, s, data); }
                        }
                        else if (!s.Stopped)
                        {
                            using var document = JsonDocument.Parse(message.ToArray());
                            // asyncAck turns on at most once per connection, so only one forwarder
                            // is started.
                            if (document.RootElement.TryGetProperty("asyncAck", out var ack) &&
                                ack.ValueKind == JsonValueKind.True && !asyncAck)
                            { asyncAck = true; sendControlEvents = true; }
                            if (document.RootElement.TryGetProperty("audioAvailable", out var audioAvailable)) s.AudioAvailable = audioAvailable.GetBoolean();
                            if (document.RootElement.TryGetProperty("codec", out var codec) && codec.GetString() == "h264") s.Codec = "h264";
                            if (document.RootElement.TryGetProperty("mime", out var mime)) s.Mime = mime.GetString() ?? "";
                            if (document.RootElement.TryGetProperty("actualWidth", out var aw)) s.ActualWidth = aw.GetInt32();
                            if (document.RootElement.TryGetProperty("actualHeight", out var ah)) s.ActualHeight = ah.GetInt32();
                            // The phone's initial settings and its record request apply only while
                            // no Configure has run yet. A bad setting throws ArgumentException,
                            // which the catch below turns into the end of the upload. Names are
                            // cut to 80 characters.
                            if (s.Revision == 0) { Configure(s, document.RootElement); if (document.RootElement.TryGetProperty("name", out var name)) s.Name = name.GetString()?[..Math.Min(80, name.GetString()!.Length)] ?? "Phone camera"; if (document.RootElement.TryGetProperty("record", out var record) && record.GetBoolean()) TryRecord(id, s); }
                            // Wakes the forwarder so the phone gets a state reflecting this
                            // message.
                            if (asyncAck) SignalControl(s);
                        }
                        if (!asyncAck) response = State(id, s);
                    }
                    if (sendControlEvents)
                        controlTask = ForwardControl();
                    if (response is not null)
                        await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(response))), WebSocketMessageType.Text, true, ct);
                    // Firing the control signal lets the forwarder send a final state and exit as
                    // well.
                    lock (_gate) if (s.Stopped || _disposed) { SignalControl(s); break; }
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException or JsonException or ArgumentException)
            { }
        }
        finally
        {
            // Cancelling first makes the forwarder stop. It is then awaited, so it is done before
            // ws is disposed at method end.
            try { uploadCts.Cancel(); } catch (ObjectDisposedException) { }

            if (controlTask is not null)
            {
                try { await controlTask; } catch { }
            }

            // The field is cleared only if it still holds this upload's source, so a newer
            // upload's source stays in place.
            lock (_gate) if (ReferenceEquals(s.ActiveUploadCts, uploadCts)) s.ActiveUploadCts = null;
        }

        // Once asyncAck is set the main loop sends nothing, so this task is the socket's only
        // sender. It takes the state and task under the lock and sends outside it. The 250 ms wait
        // refreshes connected and the meters even without a signal. When stopped, it sends one
        // last state and returns.
        async Task ForwardControl()
        {
            try
            {
                while (!_disposed && ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    object state;
                    Task changed;
                    bool ended;
                    lock (_gate)
                    {
                        state = State(id, s);
                        changed = s.ControlChanged.Task;
                        ended = s.Stopped || _disposed;
                    }
                    await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(state))), WebSocketMessageType.Text, true, ct);
                    if (ended) return;
                    try { await changed.WaitAsync(TimeSpan.FromMilliseconds(250), ct); }
                    catch (TimeoutException) { }
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException) { }
        }
    }

    /// <summary>
    /// The box type is read from bytes 4 to 7, after the 4-byte size, as in ISO BMFF. An ftyp box
    /// replaces the init. Only moof fragments with a readable timestamp are buffered, and every
    /// other box is ignored.
    /// </summary>
    private void AcceptMp4(string id, StreamState s, byte[] bytes)
    {
        if (_disposed || s.Stopped || bytes.Length < 8) return;
        var type = Encoding.ASCII.GetString(bytes, 4, 4);
        if (type == "ftyp")
        {
            bool same = s.Init.Length > 0 && s.Init.AsSpan().SequenceEqual(bytes);
            if (same && s.Mp4 != null && s.RecordWanted)
            {
                // A foreground stream immediately initialises its codec. The
                // recorder may start slightly later, so defer the continuity check
                // until a complete fragment proves its timeline is contiguous.
                s.PendingInitContinuationCheck = true;
                s.Seen = DateTimeOffset.UtcNow;
                SignalControl(s);
                return;
            }
            // A different init, or any init while not recording, starts a fresh timeline. The
            // buffer, sequence and meters are reset, and a wanted recording restarts in a new
            // file.
            s.Init = bytes;
            s.InitVersion++;
            s.Fragments.Clear();
            s.BufferedBytes = 0;
            s.PendingInitContinuationCheck = false;
            s.LastSourceSequence = 0;
            s.Bytes = s.Frames = 0;
            s.ActualFps = s.Mbps = 0;
            s.MeterAt = DateTimeOffset.UtcNow;
            if (s.RecordWanted) { FinishRecording(s); TryRecord(id, s); }
            Signal(s);
            SignalControl(s);
            return;
        }
        // After this point only moof fragments are handled. Seen is updated only for those that
        // pass.
        if (type != "moof" || !PhoneMp4Recording.TryReadTimestamp(bytes, out var timestamp)) return;
        s.Seen = DateTimeOffset.UtcNow;
        uint sequence = PhoneMp4Recording.SourceSequence(bytes);
        if (s.PendingInitContinuationCheck)
        {
            s.PendingInitContinuationCheck = false;
            // A sequence at or below the recorder's last one counts as a resend, not a restart.
            bool regressedSequence = s.Mp4 != null && sequence > 0 && sequence <= s.Mp4.LastSourceSequence;
            // For example, if the recorder's last timestamp is 500000 and the new one is 0, then
            // 0+90000 < 500000 and a new file is started.
            bool duplicateFirstTimeline = s.Mp4 != null && s.Mp4.HasStarted && !regressedSequence && timestamp + 90000 < s.Mp4.LastTimestamp;
            if (duplicateFirstTimeline)
            {
                // A returning recorder with the same codec contract sends a
                // new timeline starting at zero. Start a new file instead of
                // appending the restarted timeline to the current one.
                s.InitVersion++;
                s.Fragments.Clear();
                s.BufferedBytes = 0;
                s.LastSourceSequence = 0;
                FinishRecording(s);
                if (s.RecordWanted) TryRecord(id, s);
            }
        }
        // Reopens a file after an idle close, a write failure or a timeline restart, whenever
        // recording is still wanted.
        if (s.RecordWanted && s.Mp4 == null) TryRecord(id, s);
        bool recorded = false;
        try
        {
            if (s.Mp4 != null)
            {
                // A resent fragment is still passed to Write, but it is not buffered or metered
                // again, so viewers do not get it twice. Sequence 0 counts as unnumbered and is
                // always buffered.
                bool alreadySeen = sequence > 0 && sequence <= s.Mp4.LastSourceSequence;
                s.Mp4.Write(s.Init, bytes);
                recorded = alreadySeen;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { s.Error = e.Message; FinishRecording(s); SignalControl(s); }
        if (sequence > s.LastSourceSequence) s.LastSourceSequence = sequence;
        if (recorded) return;
        s.Fragments.Add((++s.Sequence, bytes));
        s.BufferedBytes += bytes.Length;
        // Oldest fragments are dropped first. For example, a 241st fragment removes the first one,
        // or more if the bytes still exceed Limit.
        while (s.Fragments.Count > 1 && (s.Fragments.Count > 240 || s.BufferedBytes > Limit)) { s.BufferedBytes -= s.Fragments[0].Data.Length; s.Fragments.RemoveAt(0); }
        if (PhoneMp4Recording.IsVideo(bytes)) s.Frames++;
        s.Bytes += bytes.Length;
        var elapsed = (s.Seen - s.MeterAt).TotalSeconds;
        // For example, 30 video fragments and 2,500,000 bytes over 1.0 second give 30 fps and 20
        // Mbps.
        if (elapsed >= 1) { s.ActualFps = s.Frames / elapsed; s.Mbps = s.Bytes * 8 / elapsed / 1_000_000; s.Frames = s.Bytes = 0; s.MeterAt = s.Seen; }
        Signal(s);
    }

    /// <summary>
    /// Handles one JPEG frame. It records it to the open AVI, if any, publishes it as the latest
    /// frame and updates the meters. A failed write does not stop the live frame.
    /// </summary>
    private bool Accept(string id, StreamState s, byte[] jpeg)
    {
        if (s.Stopped) return false;
        s.Seen = DateTimeOffset.UtcNow;
        var (width, height) = MjpegAviWriter.ReadDimensions(jpeg);
        try
        {
            // A resolution change, or an AVI growing past 512 MiB, starts a new file.
            if (s.Writer != null && ((s.ActualWidth != 0 && (width != s.ActualWidth || height != s.ActualHeight))
                || new FileInfo(s.Writer.Path).Length > 512L * 1024 * 1024))
            { FinishRecording(s); s.Writer = NewWriter(id); s.Path = s.Writer.Path; }
            s.Writer?.Write(jpeg, s.Seen);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { s.Error = e.Message; FinishRecording(s); SignalControl(s); }
        s.ActualWidth = width; s.ActualHeight = height;
        // Each frame is a new array, so Live can find new frames by comparing references.
        s.Frame = jpeg; s.Frames++; s.Bytes += jpeg.Length;
        var elapsed = (s.Seen - s.MeterAt).TotalSeconds;
        if (elapsed >= 1) { s.ActualFps = s.Frames / elapsed; s.Mbps = s.Bytes * 8 / elapsed / 1_000_000; s.Frames = s.Bytes = 0; s.MeterAt = s.Seen; }
        Signal(s); return true;
    }

    /// <summary>
    /// Streams MP4 to a viewer. It sends the mime as text, then the init, then the fragments after
    /// the viewer's last sent sequence. initVersion starts at -1 so the first pass always sends the
    /// init.
    /// </summary>
    private async Task Watch(string id, HttpContext context)
    {
        StreamState? stream;
        lock (_gate) { if (!_streams.TryGetValue(id, out var s)) { context.Response.StatusCode = 404; return; } stream = s; }
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
        using var ws = await context.WebSockets.AcceptWebSocketAsync();
        long sent = 0;
        int initVersion = -1;
        try
        {
            while (!context.RequestAborted.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                byte[]? init = null;
                string mime;
                (long Seq, byte[] Data)[] pending;
                Task changed;
                lock (_gate)
                {
                    if (stream.Stopped || _disposed) return;
                    mime = stream.Mime;
                    // A viewer has fallen behind when trimming removed fragments it had not yet
                    // received. For example, if sent is 10 and the oldest buffered fragment is 15,
                    // then 10 < 14.
                    if (stream.Init.Length > 0 && (initVersion != stream.InitVersion ||
                        stream.Fragments.Count > 0 && sent > 0 && sent < stream.Fragments[0].Seq - 1))
                    {
                        // A new init segment, or a viewer that fell behind the buffer, restarts at the latest key fragment.
                        initVersion = stream.InitVersion;
                        init = stream.Init;
                        int key = stream.Fragments.FindLastIndex(f => PhoneMp4Recording.IsKey(f.Data));
                        // If no key fragment is buffered, index -1 becomes 0 and sending starts
                        // from the oldest fragment. An empty buffer means only future fragments
                        // are sent.
                        sent = stream.Fragments.Count == 0 ? stream.Sequence : stream.Fragments[Math.Max(0, key)].Seq - 1;
                    }
                    // Copied under the lock and sent outside it, so slow viewers never hold _gate.
                    pending = stream.Fragments.Where(f => f.Seq > sent).ToArray();
                    changed = stream.Changed.Task;
                }
                if (init != null)
                {
                    await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { mime }))), WebSocketMessageType.Text, true, context.RequestAborted);
                    await ws.SendAsync(new ArraySegment<byte>(init), WebSocketMessageType.Binary, true, context.RequestAborted);
                }
                foreach (var f in pending)
                {
                    await ws.SendAsync(new ArraySegment<byte>(f.Data), WebSocketMessageType.Binary, true, context.RequestAborted);
                    sent = f.Seq;
                }
                // If 25 seconds pass without a signal, a TimeoutException is thrown and caught
                // below, which ends this viewer.
                await changed.WaitAsync(TimeSpan.FromSeconds(25), context.RequestAborted);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException or TimeoutException) { }
    }

    /// <summary>
    /// Serves the latest JPEG frames as a multipart/x-mixed-replace stream. It only sends a frame
    /// whose array differs from the previous one, and it ends on stop, dispose, disconnect or 25
    /// seconds without a signal.
    /// </summary>
    private async Task Live(string id, HttpContext context)
    {
        StreamState? s;
        lock (_gate) { if (!_streams.TryGetValue(id, out s)) { context.Response.StatusCode = 404; return; } }
        context.Response.ContentType = "multipart/x-mixed-replace; boundary=phone";
        context.Response.Headers.CacheControl = "no-store";
        byte[]? previous = null;
        try {
        while (!context.RequestAborted.IsCancellationRequested)
        {
            byte[] frame;
            Task changed;
            lock (_gate) {
                if (s.Stopped || _disposed) break;   // stopping ends the loop
                frame = s.Frame;
                changed = s.Changed.Task;
            }
            // Stop empties Frame, so the length check keeps an empty part from being sent.
            if (frame.Length > 0 && frame != previous)
            {
                await context.Response.WriteAsync($"--phone\r\nContent-Type: image/jpeg\r\nContent-Length: {frame.Length}\r\n\r\n", context.RequestAborted);
                await context.Response.Body.WriteAsync(frame, context.RequestAborted);
                await context.Response.WriteAsync("\r\n", context.RequestAborted);
                await context.Response.Body.FlushAsync(context.RequestAborted);
                previous = frame;
            }
            await changed.WaitAsync(TimeSpan.FromSeconds(25), context.RequestAborted);
        }
        } catch (Exception e) when (e is OperationCanceledException or IOException or TimeoutException) { }
    }

    private MjpegAviWriter NewWriter(string id) => new(NewPath(id, "video/x-msvideo"), 0);
    private string NewPath(string id, string mime)
    {
        // The path is built from the root, "Phone-" plus the first eight characters of the id,
        // local time and the mime. The result of StoragePaths.DistinctPath is what is used.
        var p = StoragePaths.BuildPath(_options.Root, "Phone-" + id[..8], DateTimeOffset.Now, mime);
        return StoragePaths.DistinctPath(p);
    }
    /// <summary>
    /// The timer is disposed first so its callback cannot race the shutdown. Then, under the lock,
    /// uploads are cancelled, files are closed and all waiters are woken so their loops see
    /// _disposed. Streams stay in the dictionary.
    /// </summary>
    public void Dispose()
    {
        _timer.Dispose();
        lock (_gate)
        {
            _disposed = true;
            foreach (var s in _streams.Values)
            {
                try { s.ActiveUploadCts?.Cancel(); } catch (ObjectDisposedException) { }
                FinishRecording(s);
                Signal(s);
                SignalControl(s);
            }
        }
    }
}
