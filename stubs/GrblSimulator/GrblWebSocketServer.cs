// Stand-in for the WebSocket port of network GRBL boards (grblHAL, ESP32 bridges): the board's serial line carried in WebSocket frames.
using System.Net;
using System.Net.WebSockets;
using System.Text;

namespace GrblSimulator;

/// <summary>
/// Serves one <see cref="GrblDevice"/> as ws://127.0.0.1:port/path. Frames from a host, text or
/// binary, are the bytes the board receives; what the board prints goes out as text frames to
/// every connected host, the welcome banner first.
/// </summary>
public sealed class GrblWebSocketServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<(WebSocket Socket, SemaphoreSlim Gate)> _clients = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _acceptLoop;

    public GrblWebSocketServer(GrblDevice device, int port, string path = "/")
    {
        Device = device;
        Port = port;
        _listener.Prefixes.Add("http://127.0.0.1:" + port + path.TrimEnd('/') + "/");
        _listener.Start();
        Device.Output += Broadcast;
        _acceptLoop = Task.Run(AcceptLoopAsync);
    }

    public GrblDevice Device { get; }

    public int Port { get; }

    public void Dispose()
    {
        _stop.Cancel();
        Device.Output -= Broadcast;
        lock (_clients)
        {
            foreach (var client in _clients)
                client.Socket.Abort();
            _clients.Clear();
        }

        _listener.Close();
        try { _acceptLoop.Wait(1000); } catch { }
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch
            {
                return;
            }

            if (!context.Request.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                continue;
            }

            _ = Task.Run(() => ServeAsync(context));
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        WebSocket socket;
        try
        {
            socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        }
        catch
        {
            return;
        }

        var client = (socket, new SemaphoreSlim(1, 1));
        lock (_clients)
            _clients.Add(client);
        Send(client, Device.WelcomeText);

        var buffer = new byte[1024];
        try
        {
            while (!_stop.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, _stop.Token);
                if (result.MessageType == WebSocketMessageType.Close)
                    break;
                Device.Receive(buffer.AsSpan(0, result.Count));
            }
        }
        catch
        {
            // A host that drops the link is simply forgotten.
        }

        lock (_clients)
            _clients.Remove(client);
        socket.Abort();
    }

    private void Broadcast(string text)
    {
        lock (_clients)
        {
            foreach (var client in _clients)
                Send(client, text);
        }
    }

    private static void Send((WebSocket Socket, SemaphoreSlim Gate) client, string text)
    {
        // One frame at a time per socket, in the order the board printed them.
        client.Gate.Wait();
        try
        {
            client.Socket.SendAsync(Encoding.ASCII.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch
        {
        }
        finally
        {
            client.Gate.Release();
        }
    }
}
