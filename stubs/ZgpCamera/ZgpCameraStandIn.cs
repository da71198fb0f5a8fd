// Stand-in for a ZGP camera on a loopback address: UDP search on 10104, connect, live JPEG and
// ADPCM audio, battery, and the control commands, with its memory card, clock and night
// settings. Packets are worked out from the hub's builders and parsers; little-endian unless said.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CamSaveStore.Stubs;

/// <summary>
/// Start runs three loops over two UDP sockets. Search probes (word 0x0b) get a reply with the
/// media port and uid; on the media socket a connect (word 0x0d) with a matching password records
/// the peer named in the packet, and "2TEG" word 1 commands, switched on command and value, change
/// Scene, card, clock, night, password or Wi-Fi state or send replies. Every 125 ms, while live
/// video is on, the stream loop sends that peer fragmented JPEG frames, an optional audio block and
/// sometimes a battery packet. _gate guards peer, live flags and card list; reboot drops the peer
/// and ignores media packets for two seconds.
/// </summary>
public sealed class ZgpCameraStandIn : IDisposable
{
    private const int SearchPort = 10104;
    private const int ReadBlock = 896;
    private const int MediaSession = 0x2A51;
    private const int ControlSession = 0x2A52;

    private readonly IPAddress _address;
    private readonly int _mediaPort;
    private readonly UdpClient _search;
    private readonly UdpClient _media;
    private readonly CancellationTokenSource _cts = new();
    private readonly Scene _scene = new();
    private readonly object _gate = new();
    private readonly List<(string Name, int Start, int End, byte[] Data)> _card = [];
    private readonly byte[] _cardBlock = new byte[120];
    private readonly byte[] _clock = new byte[160];
    private byte[] _night = new byte[40];
    private IPEndPoint? _peer;
    private bool _video, _audio;
    private DateTime _silentUntil;
    private ushort _messageId;

    public string Uid { get; }
    public string Password { get; private set; }
    public string? WifiSsid { get; private set; }
    public int Battery { get; set; } = 87;
    public event Action<string>? Log;

    public ZgpCameraStandIn(string address, string uid, string password, int mediaPort)
    {
        _address = IPAddress.Parse(address);
        Uid = uid;
        Password = password;
        _mediaPort = mediaPort;
        _search = new UdpClient(new IPEndPoint(_address, SearchPort));
        _media = new UdpClient(new IPEndPoint(_address, mediaPort));
        BinaryPrimitives.WriteInt32LittleEndian(_cardBlock.AsSpan(8), 1);       // recording mode
        _cardBlock[20] = 1;                                                      // sound
        BinaryPrimitives.WriteInt32LittleEndian(_cardBlock.AsSpan(112), 15_000); // size MB
        Encoding.ASCII.GetBytes("CST_008").CopyTo(_clock, 4);
        BinaryPrimitives.WriteInt32LittleEndian(_night.AsSpan(20), 1);          // automatic, has a sensor
        var start = (int)DateTimeOffset.UtcNow.AddHours(-3).ToUnixTimeSeconds();
        _card.Add(($"{DateTime.UtcNow.AddHours(-3):yyyyMMdd_HHmmss}.avi", start, start + 4, _scene.CardRecording(4)));
        UpdateFree();
    }

    public void Start()
    {
        _ = Task.Run(SearchLoop);
        _ = Task.Run(MediaLoop);
        _ = Task.Run(StreamLoop);
        Print($"ZGP camera {Uid} on {_address} (search {SearchPort}, media {_mediaPort})");
    }

    private void Print(string line) { Console.WriteLine($"[{Uid}] {line}"); Log?.Invoke(line); }

    private async Task SearchLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await _search.ReceiveAsync(_cts.Token); } catch { return; }
            var b = r.Buffer;
            if (b.Length < 8 || !Magic(b, '1') || Word(b, 4) != 0x0b) continue;
            Print($"search from {r.RemoteEndPoint}");
            var uid = Encoding.ASCII.GetBytes(Uid);
            var reply = new byte[Math.Max(48, 40 + uid.Length + 1)];
            Head(reply, '1', 0x0c);
            BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(6), (ushort)(reply.Length - 8));
            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(34), (ushort)_mediaPort);
            uid.CopyTo(reply, 40);
            await Send(_search, reply, r.RemoteEndPoint);
        }
    }

    private async Task MediaLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await _media.ReceiveAsync(_cts.Token); } catch { return; }
            if (DateTime.UtcNow < _silentUntil) continue;   // rebooting
            try { await Handle(r.Buffer, r.RemoteEndPoint); }
            catch (Exception e) { Print("bad packet: " + e.Message); }
        }
    }

    private async Task Handle(byte[] b, IPEndPoint from)
    {
        if (b.Length >= 48 && Magic(b, '1') && Word(b, 4) == 0x0d)
        {
            var password = CString(b, 32, 16);
            var port = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(26));
            var peer = new IPEndPoint(new IPAddress(b.AsSpan(28, 4)), port);
            var reply = new byte[32];
            Head(reply, '1', 5);
            if (password != Password)
            {
                Print($"connect from {peer} refused: wrong password");
                BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(8), 0x51);
                BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(12), 0x52);
                BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(16), 0x53);
                BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(20), 1);
            }
            else
            {
                Print($"connect from {peer}");
                lock (_gate) _peer = peer;
                BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(8), MediaSession);
                BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(24), ControlSession);
            }
            await Send(_media, reply, peer);
            return;
        }
        if (b.Length < 28 || !Magic(b, '2') || Word(b, 4) != 1) return;
        var command = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(12));
        var value = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(16));
        var length = Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(20)), 0, b.Length - 28);
        var body = b.AsSpan(28, length).ToArray();
        if (command != 0x0f || value != 6) Print($"command 0x{command:x2} value {value} ({length}-byte body)");
        switch (command, value)
        {
            case (0, 1):
                lock (_gate) { _video = body.Length > 4 && body[4] != 0; _audio = body.Length > 4 && body[4] == 3; }
                Print(_video ? (_audio ? "live: video and audio" : "live: video") : "live: stopped");
                break;
            case (3, _):
                lock (_gate) { _video = _audio = false; _peer = null; }
                Print("closed");
                break;
            case (0x04, _): _scene.Width = value >> 16; _scene.Height = value & 0xFFFF; Print($"resolution {_scene.Width}x{_scene.Height}"); break;
            case (0x06, _): _scene.Brightness = value; Print($"brightness {value}"); break;
            case (0x07, _): _scene.Contrast = value; Print($"contrast {value}"); break;
            case (0x08, _): _scene.Flip = (value & 1) != 0; _scene.Mirror = (value & 2) != 0; Print($"flip {_scene.Flip} mirror {_scene.Mirror}"); break;
            case (0x15, 0): await Reply(command, value, _clock); break;
            case (0x15, 1): Array.Copy(body, _clock, Math.Min(body.Length, _clock.Length)); Print($"zone {CString(_clock, 4, 16)}"); break;
            case (0x15, 2): Print($"clock set to {BinaryPrimitives.ReadInt32LittleEndian(body)}-{body[4]:00}-{body[8]:00} {body[12]:00}:{body[16]:00}:{body[20]:00}"); break;
            case (0x0f, 0): await Reply(command, value, _cardBlock); break;
            case (0x0f, 1): Array.Copy(body, _cardBlock, Math.Min(body.Length, 112)); Print($"card mode {BinaryPrimitives.ReadInt32LittleEndian(_cardBlock.AsSpan(8))} sound {_cardBlock[20]} loop {_cardBlock[21]}"); break;
            case (0x0f, 2): await SendList(); break;
            case (0x0f, 6): await SendPart(CString(body, 0, 96), BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(100))); break;
            case (0x0f, 3):
                var name = CString(body, 12, 36);
                lock (_gate) _card.RemoveAll(f => f.Name == name);
                UpdateFree();
                Print($"deleted {name}");
                break;
            case (0x0f, 4): lock (_gate) _card.Clear(); UpdateFree(); Print("card formatted"); break;
            case (0x13, 1): await Reply(command, value, _night); break;
            case (0x13, 2): _night = body.Length >= 40 ? body[..40] : _night; Print($"night mode {BinaryPrimitives.ReadInt32LittleEndian(_night.AsSpan(20))}"); break;
            case (0x13, 3 or 4): _night[8] = (byte)(value == 3 ? 1 : 0); Print($"night light {(value == 3 ? "on" : "off")}"); break;
            case (0x12, _):
                var old = CString(body, 0, 32);
                if (old == Password) { Password = CString(body, 32, 32); Print($"password changed to {Password}"); }
                else Print("password change refused: wrong old password");
                break;
            case (0x0e, 3): WifiSsid = CString(body, 0, 64); Print($"join Wi-Fi '{WifiSsid}' with password '{CString(body, 64, 64)}'"); break;
            case (0x0e, 4): WifiSsid = null; Print("forget Wi-Fi"); break;
            case (0x50, _):
                lock (_gate) { _video = _audio = false; _peer = null; }
                _silentUntil = DateTime.UtcNow.AddSeconds(2);
                Print("rebooting");
                break;
        }
    }

    /// <summary>A command reply: "2TEG", word 1, the session at 8, command and value at 12 and 16, the payload from 28.</summary>
    private async Task Reply(int command, int value, byte[] payload)
    {
        var reply = new byte[28 + payload.Length];
        Head(reply, '2', 1);
        BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(6), (ushort)(reply.Length - 8));
        BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(8), ControlSession);
        BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(12), command);
        BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(16), value);
        BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(20), payload.Length);
        payload.CopyTo(reply, 28);
        if (Peer() is { } peer) await Send(_media, reply, peer);
    }

    /// <summary>The card's recordings, as one message sent in parts.</summary>
    private async Task SendList()
    {
        List<(string Name, int Start, int End, byte[] Data)> files;
        lock (_gate) files = [.. _card];
        var data = new byte[32 + files.Count * 108];
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(4), 0x0f);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(8), 2);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(20), files.Count);
        for (var i = 0; i < files.Count; i++)
        {
            var at = 32 + i * 108;
            Encoding.ASCII.GetBytes(files[i].Name).CopyTo(data, at);
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(at + 96), files[i].Start);
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(at + 100), files[i].End);
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(at + 104), files[i].Data.Length / 1024);
        }
        const int part = 100;
        var count = (data.Length + part - 1) / part;
        var id = ++_messageId;
        for (var n = 0; n < count; n++)
        {
            var slice = data.AsSpan(n * part, Math.Min(part, data.Length - n * part));
            var packet = new byte[36 + slice.Length];
            Head(packet, '2', 3);
            packet[14] = 3;
            BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(16), id);
            BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(18), (ushort)n);
            BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(20), slice.Length);
            BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(24), count);
            slice.CopyTo(packet.AsSpan(36));
            if (Peer() is { } peer) await Send(_media, packet, peer);
        }
        Print($"listed {files.Count} recording(s) in {count} part(s)");
    }

    /// <summary>A piece of a recording, value 7: name, offset at 100, length at 104, data from 108.</summary>
    private async Task SendPart(string name, int offset)
    {
        byte[]? file;
        lock (_gate) file = _card.FirstOrDefault(f => f.Name == name).Data;
        if (file is null) { Print($"read of unknown {name}"); return; }
        var take = Math.Clamp(file.Length - offset, 0, ReadBlock);
        var payload = new byte[108 + take];
        Encoding.ASCII.GetBytes(name).CopyTo(payload, 0);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(100), offset);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(104), take);
        file.AsSpan(offset, take).CopyTo(payload.AsSpan(108));
        if (offset == 0 || take < ReadBlock) Print($"read {name} at {offset}: {take} bytes");
        await Reply(0x0f, 7, payload);
    }

    /// <summary>Frames several times a second, audio blocks between them, a battery reply now and then.</summary>
    private async Task StreamLoop()
    {
        byte frameId = 0;
        var tick = 0;
        while (!_cts.IsCancellationRequested)
        {
            try { await Task.Delay(125, _cts.Token); } catch { return; }
            bool video, audio;
            IPEndPoint? peer;
            lock (_gate) { video = _video; audio = _audio; peer = _peer; }
            if (peer is null || !video) continue;
            try
            {
                var jpeg = _scene.NextFrame();
                var fragments = new List<byte[]>();
                for (int at = 0, n = 0; at < jpeg.Length; n++)
                {
                    var head = n == 0 ? 40 : 24;
                    var take = Math.Min(1400, jpeg.Length - at);
                    var packet = new byte[head + take];
                    Head(packet, '2', 3);
                    packet[16] = frameId;
                    packet[18] = (byte)n;
                    jpeg.AsSpan(at, take).CopyTo(packet.AsSpan(head));
                    fragments.Add(packet);
                    at += take;
                }
                frameId++;
                foreach (var f in fragments) await Send(_media, f, peer);
                if (audio)
                {
                    var block = _scene.NextAudioBlock(1000);
                    var packet = new byte[28 + block.Length];
                    Head(packet, '2', 3);
                    packet[14] = 1;
                    BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(20), block.Length);
                    block.CopyTo(packet, 28);
                    await Send(_media, packet, peer);
                }
                if (tick++ % 40 == 0)
                {
                    var battery = new byte[44];
                    Head(battery, '2', 1);
                    BinaryPrimitives.WriteInt32LittleEndian(battery.AsSpan(8), MediaSession);
                    BinaryPrimitives.WriteInt32LittleEndian(battery.AsSpan(12), 13);
                    BinaryPrimitives.WriteInt32LittleEndian(battery.AsSpan(40), Battery | 256);
                    await Send(_media, battery, peer);
                }
            }
            catch (Exception e) { Print("stream: " + e.Message); }
        }
    }

    private void UpdateFree()
    {
        long used;
        lock (_gate) used = _card.Sum(f => (long)f.Data.Length);
        BinaryPrimitives.WriteInt32LittleEndian(_cardBlock.AsSpan(116), 15_000 - (int)(used >> 20));
    }

    private IPEndPoint? Peer() { lock (_gate) return _peer; }

    private static async Task Send(UdpClient udp, byte[] packet, IPEndPoint to)
    {
        try { await udp.SendAsync(packet, packet.Length, to); } catch (SocketException) { }
    }

    private static void Head(byte[] b, char kind, int word)
    {
        b[0] = (byte)kind; b[1] = (byte)'T'; b[2] = (byte)'E'; b[3] = (byte)'G';
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(4), (ushort)word);
    }

    private static bool Magic(byte[] b, char kind) => b[0] == kind && b[1] == 'T' && b[2] == 'E' && b[3] == 'G';

    private static int Word(byte[] b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at));

    private static string CString(byte[] b, int at, int max)
    {
        var end = at;
        while (end < b.Length && end < at + max && b[end] != 0) end++;
        return Encoding.ASCII.GetString(b, at, end - at);
    }

    public void Dispose()
    {
        _cts.Cancel();
        _search.Dispose();
        _media.Dispose();
    }
}
