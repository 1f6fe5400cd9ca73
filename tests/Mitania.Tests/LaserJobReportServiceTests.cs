using Mitania.Licensing;

namespace Mitania.Tests;

// Laser-job failure reports wait under the user's local application data, which on Linux follows
// XDG_DATA_HOME: process-wide, so these tests run alone with the other report tests.
[Collection("Windows reports")]
public class LaserJobReportServiceTests : IDisposable
{
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _root = Directory.CreateTempSubdirectory("mitania-laserjob-report-test-").FullName;

    public LaserJobReportServiceTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task TruncatedPendingReportIsPutAsideInBad()
    {
        // A report cut short, as a crash while it was written leaves it.
        var folder = Path.Combine(_root, "Vectorforge", "LaserJobReports");
        Directory.CreateDirectory(folder);
        var truncated = Path.Combine(folder, "laserjob_20260101_120000_1a2b3c4d_20260101_120001.json");
        File.WriteAllText(truncated, "{\n  \"CreatedAtUtc\": \"2026-01-01T12:00:01+00:00\",\n  \"Payload\": {\n    \"Area\": \"Lavorazione");

        await LaserJobReportService.ProcessPendingReportsAsync(new LicenseManager());

        Assert.False(File.Exists(truncated));
        Assert.True(File.Exists(Path.Combine(folder, "bad", Path.GetFileName(truncated))));
    }
}
