using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace Mitania;

/// <summary>
/// A GRBL controller on a USB/serial port. Port faults come out as GrblConnectionIOException with
/// the driver's exception inside, so the streamer can tell a lost port from a controller reply.
/// </summary>
internal sealed class GrblSerialConnection : IGrblConnection
{
    private readonly SerialPort _port;

    public GrblSerialConnection(GrblConnectionConfiguration configuration)
    {
        DisplayName = configuration.DisplayName;
        _port = new SerialPort(configuration.SerialPortName, configuration.BaudRate, Parity.None, 8, StopBits.One)
        {
            NewLine = "\n",
            ReadTimeout = 5000,
            WriteTimeout = 5000
        };
    }

    public bool IsOpen => _port.IsOpen;
    public bool IsNetwork => false;
    public int BytesToRead => Run("lettura", () => _port.BytesToRead);
    public string DisplayName { get; }
    public bool IsRelativeJog { get; set; }
    public TimeSpan AckTimeout { get; set; } = TimeSpan.FromSeconds(5);
    public Action<string>? Log { get; set; }
    public Action<string>? GCodeLog { get; set; }

    public async Task OpenAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await Task.Run(() => Run("apertura", () => { _port.Open(); return 0; }), cancellationToken).ConfigureAwait(false);
    }

    public void Write(string text) => Run("scrittura", () => { _port.Write(text); return 0; });

    public void WriteRealtime(byte command) => Run("scrittura realtime", () => { _port.Write(new[] { command }, 0, 1); return 0; });

    public string ReadExisting() => Run("lettura", () => _port.ReadExisting());

    public void DiscardInBuffer() => Run("svuotamento ingresso", () => { _port.DiscardInBuffer(); return 0; });

    public void DiscardOutBuffer() => Run("svuotamento uscita", () => { _port.DiscardOutBuffer(); return 0; });

    public void Abort()
    {
        try { _port.Close(); } catch { }
    }

    public void Dispose()
    {
        Abort();
        _port.Dispose();
    }

    private T Run<T>(string operation, Func<T> action)
    {
        try
        {
            return action();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new GrblConnectionIOException(operation, DisplayName, ex);
        }
    }
}
