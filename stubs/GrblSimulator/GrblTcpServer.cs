// Stand-in for a GRBL board's network bridge: the board's serial line on a raw TCP port, as the Wi-Fi/Ethernet bridges of laser controllers offer it.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GrblSimulator;

/// <summary>
/// Serves one <see cref="GrblDevice"/> on a TCP port. Each host that connects gets the welcome
/// banner; what the board prints goes to every connected host, as a telnet bridge does.
/// </summary>
public sealed class GrblTcpServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly List<TcpClient> _clients = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _acceptLoop;

    public GrblTcpServer(GrblDevice device, IPAddress address, int port)
    {
        Device = device;
        _listener = new TcpListener(address, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        Device.Output += Broadcast;
        _acceptLoop = Task.Run(AcceptLoopAsync);
    }

    public GrblDevice Device { get; }

    public int Port { get; }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        Device.Output -= Broadcast;
        lock (_clients)
        {
            foreach (var client in _clients)
                client.Close();
            _clients.Clear();
        }

        try { _acceptLoop.Wait(1000); } catch { }
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch
            {
                return;
            }

            client.NoDelay = true;
            var welcome = Encoding.ASCII.GetBytes(Device.WelcomeText);
            lock (_clients)
            {
                _clients.Add(client);
                try { client.GetStream().Write(welcome); } catch { }
            }

            _ = Task.Run(() => ReadLoopAsync(client));
        }
    }

    private async Task ReadLoopAsync(TcpClient client)
    {
        var buffer = new byte[1024];
        try
        {
            var stream = client.GetStream();
            while (!_stop.IsCancellationRequested)
            {
                var count = await stream.ReadAsync(buffer, _stop.Token);
                if (count == 0)
                    break;
                Device.Receive(buffer.AsSpan(0, count));
            }
        }
        catch
        {
            // A host that drops the link is simply forgotten.
        }

        lock (_clients)
            _clients.Remove(client);
        client.Close();
    }

    private void Broadcast(string text)
    {
        var data = Encoding.ASCII.GetBytes(text);
        lock (_clients)
        {
            foreach (var client in _clients)
            {
                try { client.GetStream().Write(data); } catch { }
            }
        }
    }
}
