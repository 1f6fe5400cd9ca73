namespace Mitania.Tests;

// The connection members the laser sender of MainWindow chunk 1 relies on, against the simulated
// board. The session manager is static, so these run apart from other tests.
[CollectionDefinition("Chunk 1 sessions", DisableParallelization = true)]
public class MainWindowChunk1SessionsCollection;

[Collection("Chunk 1 sessions")]
public class MainWindowChunk1ConnectionTests
{
    [Fact]
    public async Task TouchingALeaseMakesItsSessionTheCurrentOneAgain()
    {
        using var first = new SimulatedGrbl();
        using var second = new SimulatedGrbl();
        using var firstLease = await GrblConnectionSessionManager.AcquireAsync(first.Connection, CancellationToken.None);
        using (await GrblConnectionSessionManager.AcquireAsync(second.Connection, CancellationToken.None))
        {
            Assert.Equal(second.Connection.SessionKey, GrblConnectionSessionManager.CurrentSessionKey);
        }

        firstLease.Touch();

        Assert.Equal(first.Connection.SessionKey, GrblConnectionSessionManager.CurrentSessionKey);
    }
}
