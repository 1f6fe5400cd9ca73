using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Mitania;

/// <summary>
/// A GRBL controller on a raw TCP socket (telnet-style, port 23 by default).
/// </summary>
internal sealed class GrblTcpConnection : GrblNetworkConnection
{
    private readonly TcpClient _client = new() { NoDelay = true };
    private NetworkStream? _stream;

    public GrblTcpConnection(GrblConnectionConfiguration configuration)
        : base(configuration)
    {
    }

    protected override async Task ConnectAsync(CancellationToken cancellationToken)
    {
        await _client.ConnectAsync(Configuration.NetworkHost, Configuration.NetworkPort, cancellationToken).ConfigureAwait(false);
        _stream = _client.GetStream();
    }

    protected override void SendBytes(byte[] data) => _stream!.Write(data, 0, data.Length);

    protected override async Task<int> ReceiveAsync(byte[] buffer, CancellationToken cancellationToken) =>
        await _stream!.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);

    protected override void Close() => _client.Close();
}
