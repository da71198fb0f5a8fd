/*
 * Finds cameras on the local network by sending the SEARCH packet over UDP and parsing the replies
 * into ZgpCamera entries keyed by Uid. FindAsync probes from one socket per non-virtual LAN
 * interface and listens on all of them at once. When nothing answered, or a deep scan was asked
 * for, it repeats the probes with a subnet sweep. ProbeHostAsync asks a single address instead.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace CamSaveStore.Core.Cameras;

/// <summary>
/// Broadcast-discovers ZGP cameras on all local LAN subnets (Wi-Fi / Ethernet)
/// via the native protocol's SEARCH call on UDP port 10104.
/// </summary>
public static class CameraDiscovery
{
    /// <summary>The camera's own hotspot address, always probed; CAMSAVE_HOTSPOT_HOST moves it.</summary>
    public static string HotspotHost =>
        Environment.GetEnvironmentVariable("CAMSAVE_HOTSPOT_HOST") is { Length: > 0 } host ? host : "192.168.10.1";
    public static async Task<IReadOnlyList<ZgpCamera>> FindAsync(
        int timeoutMs = 2000,
        IEnumerable<string>? extraHosts = null,
        bool deepScan = false,
        CancellationToken ct = default)
    {
        // Case-insensitive Uid keys collapse repeated replies from one camera into one entry. The
        // dictionary is concurrent because every socket's listener writes to it at the same time.
        var found = new ConcurrentDictionary<string, ZgpCamera>(StringComparer.OrdinalIgnoreCase);
        var ifaces = LanNetwork.GetLanInterfaces();
        byte[] probe = ZgpWire.SearchPacket();

        // Extra hosts are trimmed and kept only if they parse as IP addresses that IsLocalAllowed
        // accepts. They are then de-duplicated before the hotspot host is appended.
        var extras = new List<string>(
            (extraHosts ?? Array.Empty<string>())
            .Select(h => h?.Trim() ?? "")
            .Where(h => IPAddress.TryParse(h, out var ip) && LanNetwork.IsLocalAllowed(ip))
            .Distinct(StringComparer.Ordinal));
        if (!extras.Contains(HotspotHost)) extras.Add(HotspotHost);

        // All probe sockets must remain open while we wait for replies.
        var sockets = new List<(UdpClient Udp, LanNetwork.LanInterface? Iface)>();
        try
        {
            // Binds one socket to each non-virtual interface's address. An interface whose socket
            // fails to set up is skipped.
            foreach (var a in ifaces.Where(x => !x.IsVirtual))
            {
                try
                {
                    var udp = new UdpClient(AddressFamily.InterNetwork);
                    LanNetwork.DisableUdpConnReset(udp.Client);
                    udp.EnableBroadcast = true;
                    udp.Client.Bind(new IPEndPoint(a.Address, 0));
                    sockets.Add((udp, a));
                }
                catch { /* skip problematic interface */ }
            }
            // The fallback socket binds to all addresses. Its null interface keeps it out of the
            // directed broadcast and the subnet sweep.
            if (sockets.Count == 0)
            {
                var fallback = new UdpClient(AddressFamily.InterNetwork);
                LanNetwork.DisableUdpConnReset(fallback.Client);
                fallback.EnableBroadcast = true;
                fallback.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
                sockets.Add((fallback, null));
            }

            await SendBroadcastAndExtrasAsync(sockets, probe, extras, ct);

            int quickMs = deepScan ? Math.Min(700, timeoutMs) : Math.Min(900, timeoutMs);
            await CollectAllAsync(sockets, found, quickMs, ct);

            int remainingMs = timeoutMs - quickMs;
            // With timeoutMs 2000, the first listen takes 900 ms (700 ms on a deep scan), leaving
            // 1100 ms (1300 ms) for this round. With 1000, only 100 ms remain, so no second round
            // runs.
            if ((found.IsEmpty || deepScan) && remainingMs > 200 && !ct.IsCancellationRequested)
            {
                await SendBroadcastAndExtrasAsync(sockets, probe, extras, ct);
                foreach (var (udp, iface) in sockets)
                {
                    if (iface is null) continue;
                    // A unicast probe goes to each address SubnetHosts yields. A failed send to
                    // one host is swallowed so the sweep continues.
                    foreach (var target in LanNetwork.SubnetHosts(iface))
                    {
                        if (ct.IsCancellationRequested) break;
                        try { await udp.SendAsync(probe, probe.Length, new IPEndPoint(target, ZgpWire.SearchPort)); }
                        catch (SocketException) { }
                    }
                }
                await CollectAllAsync(sockets, found, remainingMs, ct);
            }
            // A camera that replied more than once appears once, holding its last parsed reply.
            return found.Values.OrderBy(c => c.Uid, StringComparer.OrdinalIgnoreCase).ToList();
        }
        finally
        {
            foreach (var (udp, _) in sockets) udp.Dispose();
        }
    }
    public static async Task<ZgpCamera?> ProbeHostAsync(string host, int timeoutMs = 1500, CancellationToken ct = default)
    {
        // Returns null without sending if the host is not an IP address or IsLocalAllowed rejects
        // it.
        if (!IPAddress.TryParse(host.Trim(), out var ip) || !LanNetwork.IsLocalAllowed(ip)) return null;

        using var udp = new UdpClient(AddressFamily.InterNetwork);
        LanNetwork.DisableUdpConnReset(udp.Client);
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
        byte[] probe = ZgpWire.SearchPacket();
        var ep = new IPEndPoint(ip, ZgpWire.SearchPort);
        var found = new ConcurrentDictionary<string, ZgpCamera>(StringComparer.OrdinalIgnoreCase);

        // Makes up to three send-and-listen attempts, stopping at the first reply. Each listens
        // for a third of timeoutMs but at least 250 ms, so 1500 gives 500 ms windows.
        for (int attempt = 0; attempt < 3 && found.IsEmpty && !ct.IsCancellationRequested; attempt++)
        {
            try { await udp.SendAsync(probe, probe.Length, ep); }
            catch (SocketException) { }
            await CollectOneAsync(udp, found, Math.Max(250, timeoutMs / 3), ct);
        }
        return found.Values.FirstOrDefault();
    }

    private static async Task SendBroadcastAndExtrasAsync(
        List<(UdpClient Udp, LanNetwork.LanInterface? Iface)> sockets,
        byte[] probe,
        List<string> extras,
        CancellationToken ct)
    {
        foreach (var (udp, iface) in sockets)
        {
            if (ct.IsCancellationRequested) break;
            // Each socket sends to the limited broadcast address, its interface's directed
            // broadcast and each extra host. Extras therefore get one probe per socket.
            try { await udp.SendAsync(probe, probe.Length, new IPEndPoint(IPAddress.Broadcast, ZgpWire.SearchPort)); }
            catch (SocketException) { }
            if (iface is not null)
            {
                try { await udp.SendAsync(probe, probe.Length, new IPEndPoint(iface.Broadcast, ZgpWire.SearchPort)); }
                catch (SocketException) { }
            }
            foreach (var extra in extras)
            {
                if (IPAddress.TryParse(extra, out var ip))
                {
                    try { await udp.SendAsync(probe, probe.Length, new IPEndPoint(ip, ZgpWire.SearchPort)); }
                    catch (SocketException) { }
                }
            }
        }
    }

    private static Task CollectAllAsync(
        List<(UdpClient Udp, LanNetwork.LanInterface? Iface)> sockets,
        ConcurrentDictionary<string, ZgpCamera> found,
        int durationMs,
        CancellationToken ct)
    {
        // All sockets listen concurrently into the shared dictionary for the same duration.
        return Task.WhenAll(sockets.Select(s => CollectOneAsync(s.Udp, found, durationMs, ct)));
    }

    private static async Task CollectOneAsync(
        UdpClient udp,
        ConcurrentDictionary<string, ZgpCamera> found,
        int durationMs,
        CancellationToken ct)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(durationMs);
        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            int waitMs = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
            if (waitMs <= 0) break;

            UdpReceiveResult recv;
            // A linked source per receive caps the wait at the time left before the deadline while
            // still honouring the caller's token.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(waitMs);
            // A timeout, a cancellation or a disposed socket ends listening, while a socket error
            // only retries the receive.
            try
            {
                recv = await udp.ReceiveAsync(timeoutCts.Token);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }

            // Replies from disallowed addresses, and replies ZgpWire cannot parse into a camera,
            // are dropped.
            if (!LanNetwork.IsLocalAllowed(recv.RemoteEndPoint.Address)) continue;
            string ip = recv.RemoteEndPoint.Address.ToString();
            var cam = ZgpWire.ParseSearchReply(recv.Buffer, ip);
            if (cam is not null) found[cam.Uid] = cam;
        }
    }

}
