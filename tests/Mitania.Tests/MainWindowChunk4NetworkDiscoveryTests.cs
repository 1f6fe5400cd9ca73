using System.Net;
using System.Net.Sockets;

namespace Mitania.Tests;

// The network search behind the Wi-Fi controller dialog, against the simulated board on loopback
// (given as an additional host, so the answer does not depend on the local network).
public class MainWindowChunk4NetworkDiscoveryTests
{
    [Fact]
    public async Task DiscoveryConfirmsTheSimulatedControllerOnThePreferredPort()
    {
        using var grbl = new SimulatedGrbl();
        var reports = new List<GrblNetworkDiscoveryProgress>();

        var results = await GrblNetworkDiscoveryService.DiscoverAsync(
            new GrblNetworkDiscoveryOptions { PreferredKind = GrblConnectionKind.Tcp, PreferredPort = grbl.Server.Port, AdditionalIpv4Hosts = new[] { "127.0.0.1" } },
            new SynchronousProgress(reports),
            CancellationToken.None);

        var found = Assert.Single(results, result => result.Host == "127.0.0.1" && result.Port == grbl.Server.Port);
        Assert.True(found.ControllerConfirmed, found.Evidence);
        Assert.Equal(GrblConnectionKind.Tcp, found.Kind);
        Assert.Equal("TCP/Telnet", found.ProtocolLabel);
        Assert.Contains("Grbl", found.Evidence);
        // Confirmed controllers come first.
        Assert.True(results[0].ControllerConfirmed);
        Assert.NotEmpty(reports);
    }

    [Fact]
    public async Task AnOpenPortThatDoesNotAnswerAsGrblIsOnlyACandidate()
    {
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            int port = ((IPEndPoint)silent.LocalEndpoint).Port;
            var accepted = new List<TcpClient>();
            _ = Task.Run(async () =>
            {
                try
                {
                    while (true)
                        accepted.Add(await silent.AcceptTcpClientAsync());
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            });

            var results = await GrblNetworkDiscoveryService.DiscoverAsync(
                new GrblNetworkDiscoveryOptions { PreferredKind = GrblConnectionKind.Tcp, PreferredPort = port, AdditionalIpv4Hosts = new[] { "127.0.0.1" } },
                null,
                CancellationToken.None);

            var found = Assert.Single(results, result => result.Host == "127.0.0.1" && result.Port == port);
            Assert.False(found.ControllerConfirmed);
            Assert.DoesNotContain(" · GRBL", found.ToString());
        }
        finally
        {
            silent.Stop();
        }
    }

    [Fact]
    public async Task ACancelledSearchStopsWithCancellation()
    {
        using var cancellation = new CancellationTokenSource();
        cancellation.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => GrblNetworkDiscoveryService.DiscoverAsync(
            new GrblNetworkDiscoveryOptions { AdditionalIpv4Hosts = new[] { "127.0.0.1" } },
            null,
            cancellation.Token));
    }

    // Progress<T> posts to the thread pool; the test collects the reports where they are raised.
    private sealed class SynchronousProgress : IProgress<GrblNetworkDiscoveryProgress>
    {
        private readonly List<GrblNetworkDiscoveryProgress> _reports;

        public SynchronousProgress(List<GrblNetworkDiscoveryProgress> reports) => _reports = reports;

        public void Report(GrblNetworkDiscoveryProgress value)
        {
            lock (_reports)
                _reports.Add(value);
        }
    }
}
