using System;
using System.Net.NetworkInformation;
using System.IO.Ports;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Mitania;

/// <summary>
/// One abstraction over serial, TCP and WebSocket links, so callers read and write the same way
/// whatever the transport.
/// </summary>
internal interface IGrblConnection : IDisposable
{
    bool IsOpen { get; }
    bool IsNetwork { get; }
    int BytesToRead { get; }
    string DisplayName { get; }
    /// <summary>
    /// Per-send settings the laser sender gives the link: whether jogs are relative, how long a
    /// line waits for its ok, and where protocol and G-code lines are logged.
    /// </summary>
    bool IsRelativeJog { get; set; }
    TimeSpan AckTimeout { get; set; }
    Action<string>? Log { get; set; }
    Action<string>? GCodeLog { get; set; }

    Task OpenAsync(CancellationToken cancellationToken);
    void Write(string text);
    void WriteLine(string line) => Write(line + "\n");
    /// <summary>
    /// Realtime commands are single bytes, written apart from line-based text.
    /// </summary>
    void WriteRealtime(byte command);
    string ReadExisting();
    void DiscardInBuffer();
    void DiscardOutBuffer();
    void Abort();
}
