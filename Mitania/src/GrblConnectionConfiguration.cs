using System;
using System.Globalization;

namespace Mitania;

/// <summary>
/// Where the GRBL controller is reached: a serial port, a TCP socket or a WebSocket. The session
/// manager keeps one open link per SessionKey.
/// </summary>
public sealed class GrblConnectionConfiguration
{
    public GrblConnectionKind Kind { get; set; }
    public string SerialPortName { get; set; } = string.Empty;
    public int BaudRate { get; set; } = 115200;
    public string NetworkHost { get; set; } = string.Empty;
    public int NetworkPort { get; set; } = 23;
    public string WebSocketPath { get; set; } = "/";
    public bool WebSocketUseTls { get; set; }
    public DateTime LastSuccessfulConnection { get; set; }
    public string LastUsedProfile { get; set; } = string.Empty;
    public string SelectedProfile { get; set; } = string.Empty;

    public bool IsNetwork => Kind is GrblConnectionKind.Tcp or GrblConnectionKind.WebSocket;

    public bool IsConfigured => string.IsNullOrEmpty(ValidationError);

    /// <summary>
    /// Empty when the connection can be opened; otherwise the reason, ready to show the user.
    /// </summary>
    public string ValidationError
    {
        get
        {
            if (!IsNetwork)
            {
                if (string.IsNullOrWhiteSpace(SerialPortName))
                    return Loc.T("Seleziona una porta seriale per la macchina.");
                return BaudRate > 0 ? string.Empty : Loc.T("Il baud rate deve essere maggiore di zero.");
            }

            if (string.IsNullOrWhiteSpace(NetworkHost))
                return Loc.T("Inserisci l'indirizzo IP o il nome host del controller.");
            return NetworkPort is >= 1 and <= 65535
                ? string.Empty
                : Loc.T("La porta di rete deve essere compresa tra 1 e 65535.");
        }
    }

    public string WebSocketUri =>
        (WebSocketUseTls ? "wss://" : "ws://") + NetworkHost + ":" + NetworkPort.ToString(CultureInfo.InvariantCulture) + WebSocketPath;

    public string DisplayName => Kind switch
    {
        GrblConnectionKind.Tcp => "TCP " + NetworkHost + ":" + NetworkPort.ToString(CultureInfo.InvariantCulture),
        GrblConnectionKind.WebSocket => "WebSocket " + WebSocketUri,
        _ => SerialPortName + " @ " + BaudRate.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// One physical link, one key: a serial port whatever its baud rate, a host and port for TCP,
    /// the full address for a WebSocket. The key is taken from the normalized settings, so a
    /// configuration gives the same key before and after Normalize.
    /// </summary>
    public string SessionKey
    {
        get
        {
            var normalized = Clone();
            normalized.Normalize();
            return normalized.Kind switch
            {
                GrblConnectionKind.Tcp => "tcp:" + normalized.NetworkHost.ToLowerInvariant() + ":" + normalized.NetworkPort.ToString(CultureInfo.InvariantCulture),
                GrblConnectionKind.WebSocket => "ws:" + normalized.WebSocketUri.ToLowerInvariant(),
                _ => "serial:" + normalized.SerialPortName.ToUpperInvariant()
            };
        }
    }

    public static GrblConnectionConfiguration CreateSerial(string portName, int baudRate)
    {
        var configuration = new GrblConnectionConfiguration
        {
            Kind = GrblConnectionKind.Serial,
            SerialPortName = portName,
            BaudRate = baudRate
        };
        configuration.Normalize();
        return configuration;
    }

    /// <summary>
    /// Trims the text fields, gives an unknown kind, a missing baud rate and a missing network port
    /// their defaults (23 for TCP, 81 for WebSocket) and makes the WebSocket path start with '/'.
    /// </summary>
    public void Normalize()
    {
        if (!Enum.IsDefined(Kind))
            Kind = GrblConnectionKind.Serial;
        SerialPortName = (SerialPortName ?? string.Empty).Trim();
        BaudRate = BaudRate > 0 ? BaudRate : 115200;
        NetworkHost = (NetworkHost ?? string.Empty).Trim();
        if (NetworkPort < 1 || NetworkPort > 65535)
            NetworkPort = Kind == GrblConnectionKind.WebSocket ? 81 : 23;
        var path = (WebSocketPath ?? string.Empty).Trim();
        WebSocketPath = path.StartsWith('/') ? path : "/" + path;
    }

    public GrblConnectionConfiguration Clone() => (GrblConnectionConfiguration)MemberwiseClone();
}
