namespace Mitania;

/// <summary>
/// Opens the transport that a connection configuration names.
/// </summary>
internal static class GrblConnectionFactory
{
    public static IGrblConnection Create(GrblConnectionConfiguration configuration) => configuration.Kind switch
    {
        GrblConnectionKind.Tcp => new GrblTcpConnection(configuration),
        GrblConnectionKind.WebSocket => new GrblWebSocketConnection(configuration),
        _ => new GrblSerialConnection(configuration)
    };
}
