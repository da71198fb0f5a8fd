// Stand-in for a plain HTTP camera (ESP32-CAM style) on a loopback address: /stream is a
// multipart MJPEG feed and /snapshot.jpg one JPEG, behind optional Basic auth.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CamSaveStore.Stubs;

/// <summary>
/// Accepts TCP clients and serves each on its own task: reads the request line and headers, keeps
/// any Basic credentials, then answers 401 if set credentials differ, one Scene JPEG for
/// /snapshot.jpg, multipart frames every 150 ms for /stream, else 404, closing the connection
/// afterwards. Dispose cancels the token and stops the listener, which ends accepting and
/// streaming.
/// </summary>
public sealed class HttpCameraStandIn : IDisposable
{
    private readonly TcpListener _listener;
    private readonly string? _credentials;
    private readonly Scene _scene = new() { Width = 640, Height = 480 };
    private readonly CancellationTokenSource _cts = new();

    /// <param name="endpoint">address:port to listen on.</param>
    /// <param name="credentials">user:password that Basic auth must carry, or null for none.</param>
    public HttpCameraStandIn(string endpoint, string? credentials = null)
    {
        _listener = new TcpListener(IPEndPoint.Parse(endpoint));
        _credentials = credentials;
    }

    public void Start()
    {
        _listener.Start();
        Console.WriteLine($"[http] HTTP camera on {_listener.LocalEndpoint}{(_credentials is null ? "" : " with Basic auth")}");
        _ = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(_cts.Token); } catch { return; }
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
        var request = await reader.ReadLineAsync() ?? "";
        string? auth = null;
        for (string? line; !string.IsNullOrEmpty(line = await reader.ReadLineAsync());)
            if (line.StartsWith("Authorization: Basic ", StringComparison.OrdinalIgnoreCase))
                auth = Encoding.UTF8.GetString(Convert.FromBase64String(line[21..].Trim()));
        var path = request.Split(' ') is [_, var p, ..] ? p : "/";
        Console.WriteLine($"[http] {request}");
        try
        {
            if (_credentials is not null && auth != _credentials)
            {
                await Write(stream, "HTTP/1.1 401 Unauthorized\r\nWWW-Authenticate: Basic realm=\"camera\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                return;
            }
            if (path.StartsWith("/snapshot.jpg"))
            {
                var jpeg = _scene.NextFrame();
                await Write(stream, $"HTTP/1.1 200 OK\r\nContent-Type: image/jpeg\r\nContent-Length: {jpeg.Length}\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(jpeg);
            }
            else if (path.StartsWith("/stream"))
            {
                await Write(stream, "HTTP/1.1 200 OK\r\nContent-Type: multipart/x-mixed-replace; boundary=frame\r\nConnection: close\r\n\r\n");
                while (!_cts.IsCancellationRequested)
                {
                    var jpeg = _scene.NextFrame();
                    await Write(stream, $"--frame\r\nContent-Type: image/jpeg\r\nContent-Length: {jpeg.Length}\r\n\r\n");
                    await stream.WriteAsync(jpeg);
                    await Write(stream, "\r\n");
                    await Task.Delay(150, _cts.Token);
                }
            }
            else await Write(stream, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or SocketException) { }
    }

    private static Task Write(NetworkStream stream, string text) => stream.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
    }
}
