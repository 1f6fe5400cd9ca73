using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Mitania;

/// <summary>
/// What the TCP and WebSocket links share: a receive loop that gathers the controller's bytes,
/// so BytesToRead and ReadExisting behave as a serial port's do, and IsOpen turns false as soon
/// as the controller closes the link.
/// </summary>
internal abstract class GrblNetworkConnection : IGrblConnection
{
    private readonly StringBuilder _received = new();
    private readonly CancellationTokenSource _closing = new();
    private volatile bool _open;

    protected GrblNetworkConnection(GrblConnectionConfiguration configuration)
    {
        Configuration = configuration;
        DisplayName = configuration.DisplayName;
    }

    protected GrblConnectionConfiguration Configuration { get; }

    public bool IsOpen => _open;
    public bool IsNetwork => true;
    public string DisplayName { get; }
    public bool IsRelativeJog { get; set; }
    public TimeSpan AckTimeout { get; set; } = TimeSpan.FromSeconds(5);
    public Action<string>? Log { get; set; }
    public Action<string>? GCodeLog { get; set; }

    public int BytesToRead
    {
        get
        {
            lock (_received)
            {
                return _received.Length;
            }
        }
    }

    public async Task OpenAsync(CancellationToken cancellationToken)
    {
        try
        {
            await ConnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new GrblConnectionIOException("apertura", DisplayName, ex);
        }

        _open = true;
        _ = Task.Run(ReceiveLoopAsync);
    }

    public void Write(string text) => Send(Encoding.Latin1.GetBytes(text), "scrittura");

    public void WriteRealtime(byte command) => Send(new[] { command }, "scrittura realtime");

    public string ReadExisting()
    {
        lock (_received)
        {
            var text = _received.ToString();
            _received.Clear();
            return text;
        }
    }

    public void DiscardInBuffer()
    {
        lock (_received)
        {
            _received.Clear();
        }
    }

    /// <summary>
    /// Writes leave at once, so nothing waits on this side to be thrown away.
    /// </summary>
    public void DiscardOutBuffer()
    {
    }

    public void Abort()
    {
        _open = false;
        try { _closing.Cancel(); } catch { }
        try { Close(); } catch { }
    }

    public void Dispose()
    {
        Abort();
        _closing.Dispose();
    }

    protected abstract Task ConnectAsync(CancellationToken cancellationToken);

    protected abstract void SendBytes(byte[] data);

    /// <summary>
    /// Fills buffer and returns the byte count; zero once the controller has closed the link.
    /// </summary>
    protected abstract Task<int> ReceiveAsync(byte[] buffer, CancellationToken cancellationToken);

    protected abstract void Close();

    private void Send(byte[] data, string operation)
    {
        if (!_open)
            throw new GrblConnectionIOException(operation, DisplayName, new InvalidOperationException("Il collegamento non è aperto."));
        try
        {
            SendBytes(data);
        }
        catch (Exception ex)
        {
            _open = false;
            throw new GrblConnectionIOException(operation, DisplayName, ex);
        }
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[4096];
        try
        {
            while (_open)
            {
                int count = await ReceiveAsync(buffer, _closing.Token).ConfigureAwait(false);
                if (count <= 0)
                    break;
                lock (_received)
                {
                    _received.Append(Encoding.Latin1.GetString(buffer, 0, count));
                }
            }
        }
        catch
        {
            // A read fault ends the link the same way a close from the controller does.
        }

        _open = false;
    }
}
