/*
 * Each test builds a LicenseManager over the temp-folder stores and checks the status it loads and
 * what FeatureGate then allows. Some tests seed state through the stores or by editing the JSON on
 * disk. Others start LicenseServerStub and point MITANIA_LICENSE_API_URL at it for one call
 * through WithApiUrlAsync. The stores keep the paths they were built with, which the constructor's
 * checks confirm after XDG_DATA_HOME is restored. Later tests therefore work in the temp folder,
 * and Dispose deletes it.
 */
using System.Text.Json.Nodes;
using LicenseServer;
using Mitania.Licensing;

namespace Mitania.Tests;

// The licence and trial checks as the startup gate meets them: LicenseManager loads the licence
// or the trial, FeatureGate decides. The stores live in a temp folder: on Linux .NET reads the
// user's local application data from XDG_DATA_HOME, which is set only while they are made.
public class LicensingTests : IDisposable
{
    /// <summary>
    /// LicenseManager reads the server address from this variable, as the activation test shows
    /// through GetDefaultApiBaseUrl.
    /// </summary>
    private const string ApiUrlVariable = "MITANIA_LICENSE_API_URL";

    private readonly string _root = Directory.CreateTempSubdirectory("mitania-licensing-test-").FullName;
    private readonly LocalLicenseStore _licenseStore;
    private readonly LocalTrialStore _trialStore;

    public LicensingTests()
    {
        // The caller's value is saved so the variable changes only while the two stores are
        // constructed. The finally restores it even if a constructor throws.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
        try
        {
            _licenseStore = new LocalLicenseStore();
            _trialStore = new LocalTrialStore();
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }

        // Never touch the real user's licence or trial.
        Assert.StartsWith(_root, _licenseStore.FilePath);
        // These checks run after the variable is restored, so they prove the stores kept the temp
        // paths.
        Assert.StartsWith(_root, _trialStore.FilePath);
    }

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The manager gets only the two temp-folder stores. Its other two constructor arguments are
    /// null.
    /// </summary>
    private LicenseManager NewManager() => new(_licenseStore, _trialStore, null, null);

    /// <summary>
    /// Writes an Active full licence whose last validation lies daysSinceLastCheck days in the
    /// past. The offline-grace theory varies this age.
    /// </summary>
    private Task SaveFullLicenceAsync(string key, int daysSinceLastCheck) => _licenseStore.SaveAsync(new LicenseInfo
    {
        LicenseKey = key,
        Type = LicenseType.Full,
        Status = LicenseStatus.Active,
        LastValidatedAt = DateTimeOffset.UtcNow.AddDays(-daysSinceLastCheck)
    });

    private static async Task<T> WithApiUrlAsync<T>(string url, Func<Task<T>> action)
    {
        // The environment variable is process-wide, so the finally restores it whatever the action
        // does, including when an assertion inside it throws.
        var previous = Environment.GetEnvironmentVariable(ApiUrlVariable);
        Environment.SetEnvironmentVariable(ApiUrlVariable, url);
        try
        {
            return await action();
        }
        finally
        {
            Environment.SetEnvironmentVariable(ApiUrlVariable, previous);
        }
    }

    [Fact]
    public async Task FirstStartCreatesSevenDayTrialAndTheApplicationMayBeUsed()
    {
        var license = await NewManager().LoadLocalLicenseAsync();

        Assert.Equal(LicenseStatus.Trial, license.Status);
        Assert.True(File.Exists(_trialStore.FilePath));
        // Expiry must be at most seven days ahead and no more than one minute short of that. The
        // minute allows for the time between creating the trial and this check.
        Assert.InRange(license.ExpiresAt!.Value - DateTimeOffset.UtcNow, TimeSpan.FromDays(7) - TimeSpan.FromMinutes(1), TimeSpan.FromDays(7));
        Assert.True(FeatureGate.CanUseApplication(license));
        Assert.Equal(ProductEdition.Trial, FeatureGate.ResolveEdition(license));

        // A second start keeps the same trial instead of starting a new one.
        var again = await NewManager().LoadLocalLicenseAsync();
        // The exact expiry must match, so a newly created trial would fail this check.
        Assert.Equal(license.ExpiresAt, again.ExpiresAt);
    }

    [Fact]
    public async Task TrialStartedMoreThanSevenDaysAgoIsRefused()
    {
        var machineId = new MachineIdProvider().GetMachineId();
        // The trial is created through the store first, so a file exists for this machine before
        // its dates are moved back.
        var state = await _trialStore.LoadOrCreateAsync(machineId, Environment.MachineName);
        // The store signs and saves the state as a start eight days ago would have left it.
        state.StartedAt = DateTimeOffset.UtcNow.AddDays(-8);
        // Eight days ago plus seven days puts the expiry one day in the past.
        state.ExpiresAt = state.StartedAt.AddDays(7);
        await _trialStore.TouchAsync(state, machineId);

        var license = await NewManager().LoadLocalLicenseAsync();

        Assert.Equal(LicenseStatus.Expired, license.Status);
        Assert.False(FeatureGate.CanUseApplication(license));
    }

    [Fact]
    public async Task TamperedTrialFileIsRefusedAndStaysRefused()
    {
        await NewManager().LoadLocalLicenseAsync();
        // ExpiresAt is moved 60 days ahead by editing the JSON directly, bypassing the store that
        // wrote the file.
        var trial = JsonNode.Parse(File.ReadAllText(_trialStore.FilePath))!;
        trial["ExpiresAt"] = DateTimeOffset.UtcNow.AddDays(60).ToString("O");
        File.WriteAllText(_trialStore.FilePath, trial.ToJsonString());

        var license = await NewManager().LoadLocalLicenseAsync();
        // A tampered file gives Invalid, not Expired or a fresh trial.
        Assert.Equal(LicenseStatus.Invalid, license.Status);
        Assert.False(FeatureGate.CanUseApplication(license));

        // The store re-signs the tamper flag, so the next start is refused too.
        Assert.False(FeatureGate.CanUseApplication(await NewManager().LoadLocalLicenseAsync()));
    }

    [Fact]
    public async Task ActivationAndRequestAgainstTheStandInAreRefusedAndLeaveTheLicenceAsItWas()
    {
        var manager = NewManager();
        var trial = await manager.LoadLocalLicenseAsync();
        // A local licence server that runs until the end of the method.
        using var server = LicenseServerStub.Start();

        var (activated, request) = await WithApiUrlAsync(server.BaseUrl, async () =>
        {
            // As LicenseActivationWindow does: the address comes from the setting.
            var apiBaseUrl = LicenseManager.GetDefaultApiBaseUrl();
            Assert.Equal(server.BaseUrl, apiBaseUrl);
            // Both calls run inside WithApiUrlAsync, while the variable points at the local
            // server.
            return (await manager.ActivateAsync(apiBaseUrl, "ABCD-EFGH-IJKL", "user@example.com"),
                    await manager.RequestLicenseByEmailAsync(string.Empty, "user@example.com"));
        });

        Assert.False(FeatureGate.CanUseApplication(activated));
        Assert.Equal(LicenseStatus.Invalid, activated.Status);
        // The stored error is the localised text for the server's code, so the expected value goes
        // through LocalizeApiError instead of a literal.
        Assert.Equal(LicenseManager.LocalizeApiError("invalid_license"), activated.LastError);
        Assert.False(request.Ok);
        Assert.Equal("request_refused", request.ErrorCode);

        // Assert.Same checks the reference: the refused activation did not replace the loaded
        // trial, and no licence file was written.
        Assert.Same(trial, manager.CurrentLicense);
        Assert.Equal(LicenseStatus.Trial, manager.CurrentLicense.Status);
        Assert.False(File.Exists(_licenseStore.FilePath));
    }

    [Fact]
    public async Task RefusedBugReportKeepsTheServerReasonAndTheListCallsThrow()
    {
        var manager = NewManager();
        await manager.LoadLocalLicenseAsync();
        using var server = LicenseServerStub.Start();

        var (sent, error) = await WithApiUrlAsync(server.BaseUrl, async () =>
        {
            var ok = await manager.ReportBugAsync(new BugReportPayload { Title = "Crash all'avvio", IncludeTechnicalData = true });
            // The list calls are checked inside the lambda so they run while the variable still
            // points at the server.
            await Assert.ThrowsAsync<InvalidOperationException>(() => manager.GetMyBugReportsAsync());
            await Assert.ThrowsAsync<InvalidOperationException>(() => manager.CountFixedBugReportsAsync());
            return (ok, manager.LastBugReportError);
        });

        Assert.False(sent);
        // The server's reason is kept word for word as LastBugReportError.
        Assert.Equal("Endpoint sconosciuto.", error);
    }

    [Fact]
    public async Task FeatureGateRefusesAFeatureTheEditionLacks()
    {
        // A Base licence opens the application and allows laser output, but it does not allow
        // nesting or camera vision.
        await _licenseStore.SaveAsync(new LicenseInfo
        {
            LicenseKey = "BASE-0001",
            Type = LicenseType.Base,
            Status = LicenseStatus.Active,
            ActivatedAt = DateTimeOffset.UtcNow.AddDays(-1)
        });

        var license = await NewManager().LoadLocalLicenseAsync();

        Assert.True(FeatureGate.CanUseApplication(license));
        Assert.True(FeatureGate.CanUseFeature(license, ProductFeature.LaserOutput));
        Assert.False(FeatureGate.CanUseFeature(license, ProductFeature.Nesting));
        Assert.False(FeatureGate.CanUseFeature(license, ProductFeature.CameraVision));
    }

    [Fact]
    public async Task StoredLicenceIsRefusedWhenTheServerRefusesItsValidation()
    {
        await SaveFullLicenceAsync("FULL-0001", 1);
        using var server = LicenseServerStub.Start();

        // The load reaches the server at the variable's address, and its refusal turns the stored
        // Active licence into Invalid.
        var license = await WithApiUrlAsync(server.BaseUrl, () => NewManager().LoadLocalLicenseAsync());

        Assert.Equal(LicenseStatus.Invalid, license.Status);
        Assert.False(FeatureGate.CanUseApplication(license));
        // The refusal is kept on disk, so going offline does not bring the licence back.
        Assert.False(FeatureGate.CanUseApplication(await NewManager().LoadLocalLicenseAsync()));
    }

    [Theory]
    [InlineData(2, true)]
    [InlineData(40, false)]
    public async Task UnreachableServerLeavesTheLicenceToTheOfflineGrace(int daysSinceLastCheck, bool usable)
    {
        await SaveFullLicenceAsync("FULL-0002", daysSinceLastCheck);
        string closedUrl;
        // The server is started and disposed at once, which yields an address where nothing
        // listens. The load then meets an unreachable server, not a refusal.
        using (var server = LicenseServerStub.Start())
        {
            closedUrl = server.BaseUrl;
        }

        var license = await WithApiUrlAsync(closedUrl, () => NewManager().LoadLocalLicenseAsync());

        // Both cases report OfflineValid, and only the age of the last check decides use: 2 days
        // passes, 40 does not.
        Assert.Equal(LicenseStatus.OfflineValid, license.Status);
        Assert.Equal(usable, FeatureGate.CanUseApplication(license));
    }

    [Fact]
    public async Task DamagedLicenceFileOrServerBlockIsNeverTakenForNoLicence()
    {
        Directory.CreateDirectory(_licenseStore.DirectoryPath);
        // The file is not valid JSON, which must give Invalid rather than a new trial.
        File.WriteAllText(_licenseStore.FilePath, "{ not json");
        var damaged = await NewManager().LoadLocalLicenseAsync();
        Assert.Equal(LicenseStatus.Invalid, damaged.Status);
        Assert.False(FeatureGate.CanUseApplication(damaged));

        // A block the server left stays in force when the licence file says Active again.
        var active = new LicenseInfo { LicenseKey = "PRO-0003", Type = LicenseType.Base, Status = LicenseStatus.Active };
        // The block's key is lowercase with a trailing space, yet it still overrides PRO-0003. The
        // match therefore ignores case and surrounding whitespace.
        await _licenseStore.SaveServerBlockAsync(new LicenseInfo { LicenseKey = "pro-0003 ", Status = LicenseStatus.Revoked });
        await _licenseStore.SaveAsync(active);
        var blocked = await NewManager().LoadLocalLicenseAsync();
        Assert.Equal(LicenseStatus.Revoked, blocked.Status);
        Assert.False(FeatureGate.CanUseApplication(blocked));
    }
}
