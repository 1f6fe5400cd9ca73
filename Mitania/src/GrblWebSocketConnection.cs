using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Mitania;

/// <summary>
/// A GRBL controller behind a WebSocket (ws:// or wss://, path "/" by default). Commands go out as
/// binary frames, so realtime bytes above 0x7F pass unchanged; text and binary frames from the
/// controller are both read.
/// </summary>
internal sealed class GrblWebSocketConnection : GrblNetworkConnection
{
    private readonly ClientWebSocket _socket = new();
    private readonly object _sendSync = new();

    public GrblWebSocketConnection(GrblConnectionConfiguration configuration)
        : base(configuration)
    {
    }

    protected override Task ConnectAsync(CancellationToken cancellationToken) =>
        _socket.ConnectAsync(new Uri(Configuration.WebSocketUri), cancellationToken);

    protected override void SendBytes(byte[] data)
    {
        // ClientWebSocket allows one send at a time, while the streamer and a status poll may
        // write from different threads.
        lock (_sendSync)
        {
            _socket.SendAsync(data, WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult();
        }
    }

    protected override async Task<int> ReceiveAsync(byte[] buffer, CancellationToken cancellationToken)
    {
        while (true)
        {
            var result = await _socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
                return 0;
            if (result.Count > 0)
                return result.Count;
        }
    }

    protected override void Close()
    {
        _socket.Abort();
        _socket.Dispose();
    }
}
