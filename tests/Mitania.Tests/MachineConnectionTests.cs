/*
 * Runs the connection diagnostic, auto-homing, the session manager and network host discovery
 * against a simulated GRBL device served over loopback. SimulatedGrbl creates the device, a TCP
 * server on a port the OS chooses, and a TCP configuration aimed at that port. The session manager
 * keeps an opened connection under the configuration's SessionKey after its lease is disposed, so
 * each fixture and test closes the session matching its configuration when done.
 */
using System.Net;
using System.Net.Sockets;
using GrblSimulator;

namespace Mitania.Tests;

/// <summary>
/// A simulated GRBL board on a free loopback port, and the connection configuration the program
/// uses to reach it over TCP.
/// </summary>
internal sealed class SimulatedGrbl : IDisposable
{
    public SimulatedGrbl(IReadOnlyDictionary<int, double>? settings = null)
    {
        Device = new GrblDevice(settings) { TimeScale = 10 };
        // Port 0 lets the OS pick a free port, which is read back through Server.Port for the
        // configuration.
        Server = new GrblTcpServer(Device, IPAddress.Loopback, 0);
        Connection = new GrblConnectionConfiguration
        {
            Kind = GrblConnectionKind.Tcp,
            NetworkHost = "127.0.0.1",
            NetworkPort = Server.Port
        };
    }

    public GrblDevice Device { get; }
    public GrblTcpServer Server { get; }
    public GrblConnectionConfiguration Connection { get; }

    public void Dispose()
    {
        // The pooled session is closed before the server and device go, so no shared connection
        // outlives them.
        GrblConnectionSessionManager.CloseIfMatches(Connection.SessionKey);
        Server.Dispose();
        Device.Dispose();
    }
}

// The connection layer, the diagnostic and auto-homing, through the program's own classes against
// the simulated board.
public class MachineConnectionTests
{
    [Fact]
    public async Task DiagnosticIdentifiesTheControllerAndTimesItsStatusReplies()
    {
        using var grbl = new SimulatedGrbl();

        // The last argument is the status sample count, and 3 here is the count asserted below
        // when every sample answers.
        var result = await MachineConnectionDiagnosticService.RunAsync(grbl.Connection, 3000, 2000, 3, CancellationToken.None);

        Assert.True(result.Success, result.Message);
        Assert.Equal("TCP 127.0.0.1:" + grbl.Server.Port, result.ConnectionDisplayName);
        Assert.Contains("1.1h", result.ControllerIdentity);
        Assert.Equal(3, result.SuccessfulStatusSamples);
        Assert.Equal("buona", result.StabilityLabel);
        Assert.StartsWith("<Idle|MPos:0.000,0.000,0.000", result.LastStatus);
        // A successful diagnostic marks the controller as verified for this session key.
        Assert.True(GrblConnectionSessionManager.IsControllerVerifiedForSession(grbl.Connection.SessionKey));
    }

    /// <summary>
    /// Binds port 0 to learn a free port, then stops listening, so nothing is behind the returned
    /// port.
    /// </summary>
    private static int FreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task DiagnosticReachesTheControllerOverWebSocket()
    {
        using var grbl = new SimulatedGrbl();
        // The WebSocket server needs an explicit port and serves the same simulated device.
        using var webSocket = new GrblWebSocketServer(grbl.Device, FreeLoopbackPort());
        // An empty WebSocketPath is shown as a single slash in the display name.
        var connection = new GrblConnectionConfiguration { Kind = GrblConnectionKind.WebSocket, NetworkHost = "127.0.0.1", NetworkPort = webSocket.Port, WebSocketPath = "" };

        try
        {
            var result = await MachineConnectionDiagnosticService.RunAsync(connection, 3000, 2000, 2, CancellationToken.None);

            Assert.True(result.Success, result.Message);
            Assert.Equal("WebSocket ws://127.0.0.1:" + webSocket.Port + "/", result.ConnectionDisplayName);
            Assert.Equal(2, result.SuccessfulStatusSamples);
            Assert.Contains("$I", grbl.Device.ReceivedLines);
        }
        finally
        {
            // This configuration is not the one SimulatedGrbl.Dispose closes, so its session is
            // closed here.
            GrblConnectionSessionManager.CloseIfMatches(connection.SessionKey);
        }
    }

    [Fact]
    public async Task DiagnosticReportsARefusedPortAsUnreachable()
    {
        // Nothing listens on this port, so the connection is refused.
        int port = FreeLoopbackPort();
        var connection = new GrblConnectionConfiguration { Kind = GrblConnectionKind.Tcp, NetworkHost = "127.0.0.1", NetworkPort = port };

        var result = await MachineConnectionDiagnosticService.RunAsync(connection, 3000, 2000, 3, CancellationToken.None);

        Assert.False(result.Success);
        Assert.Contains("apertura su TCP 127.0.0.1:" + port, result.Message);
        Assert.Equal(0, result.SuccessfulStatusSamples);
        Assert.False(GrblConnectionSessionManager.IsConnectionOpenForSession(connection.SessionKey));
    }

    [Fact]
    public async Task DiagnosticRefusesAnIncompleteConfigurationWithoutConnecting()
    {
        // A blank host fails validation, and the result carries the configuration's own
        // ValidationError text.
        var connection = new GrblConnectionConfiguration { Kind = GrblConnectionKind.Tcp, NetworkHost = "  " };

        var result = await MachineConnectionDiagnosticService.RunAsync(connection, 3000, 2000, 3, CancellationToken.None);

        Assert.False(result.Success);
        Assert.Equal(connection.ValidationError, result.Message);
        Assert.NotEmpty(result.Message);
    }

    [Fact]
    public async Task AutoHomingRunsHomeCycleAndRemembersTheHomedMachine()
    {
        // Setting $22 to 1 enables homing on the simulated board, which then starts in Alarm until
        // homed.
        using var grbl = new SimulatedGrbl(new Dictionary<int, double> { [22] = 1 });
        Assert.Equal("Alarm", grbl.Device.State);

        using (var lease = await GrblConnectionSessionManager.AcquireAsync(grbl.Connection, CancellationToken.None))
        {
            var result = await GrblAutoHomingService.EnsureHomedAsync(lease.Connection, grbl.Connection, "Profilo prova", true, null, CancellationToken.None);

            Assert.True(result.Success, result.Message);
            Assert.True(result.Performed);
            Assert.Contains("<Idle|MPos:-1.000,-1.000,-1.000", result.ControllerResponse);
        }

        // The profile name is matched ignoring case and surrounding spaces.
        Assert.True(GrblAutoHomingService.IsHomed(grbl.Connection, " profilo PROVA "));
        Assert.Equal("Idle", grbl.Device.State);
        Assert.Equal(new[] { -1.0, -1.0, -1.0 }, grbl.Device.MachinePosition);
        Assert.Contains("$H", grbl.Device.ReceivedLines);
    }

    [Fact]
    public async Task AutoHomingRefusesToSendHomeWhenTheFirmwareHasHomingDisabled()
    {
        using var grbl = new SimulatedGrbl();
        // Default settings report $22=0, so the home command must not be sent.
        using var lease = await GrblConnectionSessionManager.AcquireAsync(grbl.Connection, CancellationToken.None);

        var result = await GrblAutoHomingService.EnsureHomedAsync(lease.Connection, grbl.Connection, "Profilo prova", true, null, CancellationToken.None);

        Assert.False(result.Success);
        Assert.False(result.Performed);
        Assert.Contains("$22=0", result.ControllerResponse);
        Assert.DoesNotContain("$H", grbl.Device.ReceivedLines);
        Assert.False(GrblAutoHomingService.IsHomed(grbl.Connection, "Profilo prova"));
    }

    [Fact]
    public async Task NetworkSessionIsSharedWhileOpenAndNotReusedOnceTheControllerDropsIt()
    {
        using var grbl = new SimulatedGrbl();
        IGrblConnection first;
        using (var lease = await GrblConnectionSessionManager.AcquireAsync(grbl.Connection, CancellationToken.None))
        {
            Assert.False(lease.Reused);
            first = lease.Connection;
        }

        // A clone carries an equal configuration rather than the same object, and the open
        // connection is still handed back.
        using (var lease = await GrblConnectionSessionManager.AcquireAsync(grbl.Connection.Clone(), CancellationToken.None))
        {
            Assert.True(lease.Reused);
            Assert.Same(first, lease.Connection);
        }

        grbl.Server.Dispose();
        // Polls up to 100 times at 20 ms, two seconds in all, for the connection to notice the
        // server closing.
        for (int i = 0; i < 100 && first.IsOpen; i++)
            await Task.Delay(20);

        Assert.False(first.IsOpen);
        // A closed connection is not reused, and the fresh attempt fails because the server is
        // gone.
        await Assert.ThrowsAsync<GrblConnectionIOException>(() => GrblConnectionSessionManager.AcquireAsync(grbl.Connection, CancellationToken.None));
    }

    [Fact]
    public async Task FindPortConfirmsTheControllerOnTheTypedHost()
    {
        // "Trova porta" tries the usual TCP ports of the typed host only: the board listens on the
        // first of them that is free here, and nothing beyond 127.0.0.1 is probed.
        using var device = new GrblDevice { TimeScale = 10 };
        // A taken port makes the constructor throw SocketException and yields null, and First
        // throws if none of the three could be bound.
        using var server = new[] { 2323, 8888, 8080 }
            .Select(port => { try { return new GrblTcpServer(device, IPAddress.Loopback, port); } catch (SocketException) { return null; } })
            .First(candidate => candidate != null)!;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        var result = await GrblNetworkDiscoveryService.DetectHostAsync("127.0.0.1", GrblConnectionKind.Tcp, null, timeout.Token);

        Assert.NotNull(result);
        Assert.True(result.ControllerConfirmed, result.Evidence);
        Assert.Equal(server.Port, result.Port);
    }
}
