/*
 * Runs one LiveCanvas server on loopback for the whole test class and drives it over HTTP and
 * HTTPS as the phone's web app would. The tests cover token checks, the served app, voice
 * commands, hold confirmations, push-to-talk polling, the retired scene upload and the armed job
 * start. The fixture's callbacks replace the desktop host and record start requests, stop requests
 * and executed commands for the tests to inspect. All tests share one session, so counters are
 * compared before and after a call. Tests that arm a start or press push-to-talk set that state
 * back at the end.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Mitania.LiveCanvas;

namespace Mitania.Tests;

/// <summary>
/// One real LiveCanvas server on 127.0.0.1 with a session whose host callbacks record what the
/// phone asked for. An HttpClient stands in for the phone's browser.
/// </summary>
public sealed class LiveCanvasServerFixture : IAsyncLifetime
{
    /// <summary>
    /// The session callbacks write these collections and the tests read them. Concurrent
    /// collections tolerate both sides using them at once.
    /// </summary>
    internal ConcurrentQueue<LiveCanvasCommandRequest> ExecutedCommands { get; } = new();
    internal ConcurrentQueue<string> StartRequests { get; } = new();
    /// <summary>
    /// This is a field rather than a property so the stop callback can pass it by ref to
    /// Interlocked.Increment.
    /// </summary>
    internal int StopRequests;
    /// <summary>
    /// GetJobPreview reads this on every call, so a test changes the job the server sees by
    /// assigning a new preview.
    /// </summary>
    internal LiveCanvasJobPreview Preview { get; set; } = new();
    internal LiveCanvasSession Session { get; private set; } = null!;
    internal LiveCanvasServer Server { get; private set; } = null!;
    /// <summary>
    /// The timeout bounds every request, so a server that never answers fails the test instead of
    /// hanging it.
    /// </summary>
    internal HttpClient Client { get; } = new() { Timeout = TimeSpan.FromSeconds(20) };

    // Two entries of the catalogue the host publishes (MainWindow.BuildMobileRemoteCommandDefinitions),
    // as BuildState hands them to the session; MainWindow itself does not load off Windows.
    internal static readonly LiveCanvasRemoteCommandState[] Commands =
    [
        new() { Id = "view.fit", Category = "Vista", Label = "Adatta alla vista", Icon = "⛶", Enabled = true },
        new() { Id = "laser.homing", Category = "Laser", Label = "Homing macchina", Icon = "⌂", Enabled = true, RequiresHold = true },
    ];

    /// <summary>
    /// Each read returns a new object with the cut layer selected and HasSelection true. The voice
    /// move test depends on that selection to route through the shape workflow.
    /// </summary>
    internal static LiveCanvasWorkspaceControlState Workspace => new()
    {
        Layers =
        [
            new() { Id = "layer-cut", Name = "Taglio", Operation = "cut", PowerPercent = 60, WorkSpeed = 1200, Passes = 1 },
            new() { Id = "layer-engrave", Name = "Incisione fine", Operation = "engrave", PowerPercent = 20, WorkSpeed = 3000, Passes = 1 },
        ],
        SelectedLayerId = "layer-cut",
        HasSelection = true,
    };

    public async Task InitializeAsync()
    {
        Session = new LiveCanvasSession(new LiveCanvasSessionCallbacks
        {
            GetRuntimeState = () => new LiveCanvasRuntimeState { MachineName = "banco-prova", MachineWidth = 400, MachineHeight = 300, ZoomPercent = 100 },
            GetJobPreview = () => Preview,
            GetRemoteCommands = () => Commands,
            GetWorkspaceControlState = () => Workspace,
            RequestLaserStart = fingerprint => StartRequests.Enqueue(fingerprint),
            RequestLaserStop = () => Interlocked.Increment(ref StopRequests),
            ExecuteRemoteCommandAsync = request =>
            {
                ExecutedCommands.Enqueue(request);
                // The message echoes the command id, which the hold-command test compares.
                return Task.FromResult(new LiveCanvasApiResult { Ok = true, Message = "Eseguito: " + request.Id });
            },
        });
        // The server listens on loopback only. Url takes the port from the session afterwards
        // instead of assuming the preferred one.
        Server = new LiveCanvasServer(Session) { ListenAddress = IPAddress.Loopback };
        await Server.StartAsync(preferredPort: 48736);
    }

    public async Task DisposeAsync()
    {
        // The server is disposed before the session it serves, and the client last.
        await Server.DisposeAsync();
        Session.Dispose();
        Client.Dispose();
    }

    /// <summary>
    /// The session token goes in the escaped t parameter, and passing a token replaces it to test
    /// refusals. Callers append further parameters with &amp;.
    /// </summary>
    internal string Url(string path, string? token = null)
        => $"http://127.0.0.1:{Session.HttpPort}{path}?t={Uri.EscapeDataString(token ?? Session.Token)}";
}

public class LiveCanvasServerTests : IClassFixture<LiveCanvasServerFixture>
{
    private readonly LiveCanvasServerFixture _remote;

    public LiveCanvasServerTests(LiveCanvasServerFixture remote) => _remote = remote;

    private async Task<(HttpStatusCode Status, JsonElement Body)> PostAsync(string path, object body)
    {
        // A browser's fetch sends a Content-Length; the server reads no chunked bodies.
        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await _remote.Client.PostAsync(_remote.Url(path), content);
        var json = await response.Content.ReadAsStringAsync();
        // Clone returns an element that does not depend on the parsed document, so it stays usable
        // after this method returns.
        return (response.StatusCode, JsonDocument.Parse(json).RootElement.Clone());
    }

    private Task<(HttpStatusCode Status, JsonElement Body)> SayAsync(string transcript)
        => PostAsync("/api/voice", new { transcript });

    [Fact]
    public async Task StateIsRefusedWithoutTheTokenAndAnswersTheSessionWithIt()
    {
        using var missing = await _remote.Client.GetAsync($"http://127.0.0.1:{_remote.Session.HttpPort}/api/state");
        // The token differs only in its first character: an x becomes y and anything else becomes
        // x. This covers a near miss as well as a missing token.
        using var wrong = await _remote.Client.GetAsync(_remote.Url("/api/state", token: (_remote.Session.Token[0] == 'x' ? "y" : "x") + _remote.Session.Token[1..]));
        Assert.Equal(HttpStatusCode.Unauthorized, missing.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.False(JsonDocument.Parse(await wrong.Content.ReadAsStringAsync()).RootElement.GetProperty("ok").GetBoolean());

        // The client parameter names this caller. Other tests share the session, so
        // connectedClients is only checked to be at least one.
        using var response = await _remote.Client.GetAsync(_remote.Url("/api/state") + "&client=telefono-1");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var state = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(_remote.Session.SessionName, state.GetProperty("sessionName").GetString());
        Assert.Equal("banco-prova", state.GetProperty("runtime").GetProperty("machineName").GetString());
        Assert.Equal(new[] { "view.fit", "laser.homing" },
            state.GetProperty("commands").EnumerateArray().Select(command => command.GetProperty("id").GetString()));
        Assert.Equal("Taglio", state.GetProperty("controlPanel").GetProperty("layers")[0].GetProperty("name").GetString());
        Assert.True(state.GetProperty("connectedClients").GetInt32() >= 1);
        Assert.True(state.GetProperty("controller").GetProperty("revision").GetInt64() >= 1);
    }

    [Fact]
    public async Task RootServesTheWebAppAndItsAssets()
    {
        using var page = await _remote.Client.GetAsync(_remote.Url("/"));
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
        var html = await page.Content.ReadAsStringAsync();
        Assert.Contains("/api/voice", html);
        Assert.Contains("/api/state", html);

        var keycap = await _remote.Client.GetByteArrayAsync(_remote.Url("/remote-keycap.png"));
        // These are the first four bytes of the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, keycap[..4]);
        using var manifest = await _remote.Client.GetAsync(_remote.Url("/manifest.webmanifest"));
        Assert.Equal("Mitania Remote", JsonDocument.Parse(await manifest.Content.ReadAsStringAsync()).RootElement.GetProperty("name").GetString());

        using var missing = await _remote.Client.GetAsync(_remote.Url("/nessuna-pagina"));
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        // An unauthorised page request gets the readable HTML page, not JSON.
        using var refused = await _remote.Client.GetAsync($"http://127.0.0.1:{_remote.Session.HttpPort}/");
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Equal("text/html", refused.Content.Headers.ContentType?.MediaType);
    }

    [Fact]
    public async Task VoiceShapeMoveAndStopAreInterpretedAndExecuted()
    {
        var (status, shape) = await SayAsync("Crea un rettangolo 80 per 40");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(shape.GetProperty("recognized").GetBoolean());
        Assert.Equal("executed", shape.GetProperty("action").GetString());
        Assert.Equal("remote.voice.create-shape", shape.GetProperty("commandId").GetString());
        // The expected command value carries the 80 and 40 spoken in the sentence.
        Assert.Equal("rectangle|80|40|1|0|||||row|", shape.GetProperty("commandValue").GetString());
        Assert.Contains(_remote.ExecutedCommands, request => request.Id == "remote.voice.create-shape" && request.Value == "rectangle|80|40|1|0|||||row|");

        // With a selection on the workspace the move goes through the shape workflow.
        var (_, move) = await SayAsync("sposta la selezione a destra di 12,5 mm");
        Assert.Equal("remote.voice.shape-workflow", move.GetProperty("commandId").GetString());
        var workflow = JsonDocument.Parse(move.GetProperty("commandValue").GetString()!).RootElement;
        Assert.Equal("move", workflow.GetProperty("Action").GetString());
        Assert.Equal("right", workflow.GetProperty("Direction").GetString());
        // The spoken 12,5 with a decimal comma is read as 12.5.
        Assert.Equal(12.5, workflow.GetProperty("Value1").GetDouble());
        Assert.True(workflow.GetProperty("UseSelection").GetBoolean());

        var stopsBefore = _remote.StopRequests;
        var (stopStatus, stop) = await SayAsync("Stop!");
        Assert.Equal(HttpStatusCode.OK, stopStatus);
        Assert.Equal("executed", stop.GetProperty("action").GetString());
        // One spoken stop calls RequestLaserStop exactly once.
        Assert.Equal(stopsBefore + 1, _remote.StopRequests);
    }

    [Fact]
    public async Task VoiceNeverStartsTheLaserAndSaysWhenItDoesNotUnderstand()
    {
        var startsBefore = _remote.StartRequests.Count;
        var (status, start) = await SayAsync("avvia la lavorazione");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("start-job", start.GetProperty("action").GetString());
        Assert.True(start.GetProperty("requiresHold").GetBoolean());
        // A spoken start is answered with start-job and requiresHold but does not reach
        // RequestLaserStart. Only the armed prepare-and-start flow does that.
        Assert.Equal(startsBefore, _remote.StartRequests.Count);

        var (unknownStatus, unknown) = await SayAsync("buongiorno come va");
        // An unrecognised sentence returns 409 with a message, and a blank one returns 400.
        Assert.Equal(HttpStatusCode.Conflict, unknownStatus);
        Assert.False(unknown.GetProperty("recognized").GetBoolean());
        Assert.Equal("unrecognized", unknown.GetProperty("action").GetString());
        Assert.StartsWith("Comando non riconosciuto", unknown.GetProperty("message").GetString());

        var (emptyStatus, empty) = await SayAsync("   ");
        Assert.Equal(HttpStatusCode.BadRequest, emptyStatus);
        Assert.Equal("Comando vocale non valido.", empty.GetProperty("message").GetString());
    }

    [Fact]
    public async Task HoldCommandsOfTheCatalogAskForConfirmationInsteadOfRunning()
    {
        var (status, home) = await SayAsync("home completa");
        Assert.Equal(HttpStatusCode.OK, status);
        // The sentence maps to laser.homing, which the catalogue marks RequiresHold. The voice
        // route therefore asks for confirmation and runs nothing.
        Assert.Equal("confirm-command", home.GetProperty("action").GetString());
        Assert.Equal("laser.homing", home.GetProperty("commandId").GetString());
        Assert.DoesNotContain(_remote.ExecutedCommands, request => request.Id == "laser.homing");

        // A direct command with confirmed set runs the callback and returns the callback's
        // message.
        var (commandStatus, command) = await PostAsync("/api/command", new { id = "laser.homing", value = "hold-confirmed", confirmed = true });
        Assert.Equal(HttpStatusCode.OK, commandStatus);
        Assert.Equal("Eseguito: laser.homing", command.GetProperty("message").GetString());
        Assert.Contains(_remote.ExecutedCommands, request => request.Id == "laser.homing" && request.Confirmed);

        using var bad = await _remote.Client.PostAsync(_remote.Url("/api/command"), new StringContent("{non json", Encoding.UTF8, "application/json"));
        // A malformed JSON body is answered with 400.
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }

    [Fact]
    public async Task PushToTalkFromThePcReachesThePhoneOnce()
    {
        // Long-polls the voice control endpoint from a given revision as the named phone.
        async Task<JsonElement> PollAsync(long since)
            => JsonDocument.Parse(await _remote.Client.GetStringAsync(_remote.Url("/api/voice/control") + $"&client=telefono-voce&since={since}")).RootElement;

        // A stale revision answers at once and makes this phone the voice client.
        var first = await PollAsync(long.MaxValue);
        var revision = first.GetProperty("revision").GetInt64();
        Assert.False(first.GetProperty("pressed").GetBoolean());

        // SetVoicePushToTalk returns true when the press is accepted. The poll from the earlier
        // revision then reports it to this phone.
        Assert.True(_remote.Session.SetVoicePushToTalk(true, out _));
        var pressed = await PollAsync(revision);
        Assert.True(pressed.GetProperty("targeted").GetBoolean());
        Assert.True(pressed.GetProperty("pressed").GetBoolean());

        // Polling again from the same revision still shows this phone as targeted but no longer
        // pressed. The press is delivered once.
        var again = await PollAsync(revision);
        Assert.True(again.GetProperty("targeted").GetBoolean());
        Assert.False(again.GetProperty("pressed").GetBoolean());
        // Releases push-to-talk so the shared session is left unpressed.
        _remote.Session.SetVoicePushToTalk(false, out _);
    }

    [Fact]
    public async Task SceneUploadsAreRetiredAndLeaveTheStateUnchanged()
    {
        var before = JsonDocument.Parse(await _remote.Client.GetStringAsync(_remote.Url("/api/state"))).RootElement;
        var (status, reply) = await PostAsync("/api/scene", new { revision = 0, elements = new[] { new { id = "a", type = "rectangle", x = 10, y = 10, width = 20, height = 20 } } });
        // Scene uploads answer 410 Gone with ok false.
        Assert.Equal(HttpStatusCode.Gone, status);
        Assert.False(reply.GetProperty("ok").GetBoolean());

        var after = JsonDocument.Parse(await _remote.Client.GetStringAsync(_remote.Url("/api/state"))).RootElement;
        // The state revision is unchanged and the scene stays empty after the upload.
        Assert.Equal(before.GetProperty("revision").GetInt64(), after.GetProperty("revision").GetInt64());
        Assert.Empty(after.GetProperty("scene").GetProperty("elements").EnumerateArray());
    }

    [Fact]
    public async Task JobStartNeedsArmingAFreshChallengeAndTheSameJob()
    {
        // The job is ready with fingerprint AA11, but no start is armed, so prepare is refused
        // with 409.
        _remote.Preview = new LiveCanvasJobPreview { Ready = true, Fingerprint = "AA11", Message = "Controlli completati." };
        var (refusedStatus, refused) = await PostAsync("/api/job/prepare", new { });
        Assert.Equal(HttpStatusCode.Conflict, refusedStatus);
        Assert.Contains("Arma prima", refused.GetProperty("message").GetString());

        // Arms remote start for one minute, after which prepare issues a challenge and a revision.
        _remote.Session.ArmRemoteStart(TimeSpan.FromMinutes(1));
        var (preparedStatus, prepared) = await PostAsync("/api/job/prepare", new { });
        Assert.Equal(HttpStatusCode.OK, preparedStatus);
        var challenge = prepared.GetProperty("challenge").GetString();
        var revision = prepared.GetProperty("revision").GetInt64();

        // A challenge other than the one issued is refused.
        var (wrongStatus, _) = await PostAsync("/api/job/start", new { challenge = "altro", revision });
        Assert.Equal(HttpStatusCode.Conflict, wrongStatus);

        // The job changed after the check: the start is refused.
        _remote.Preview = new LiveCanvasJobPreview { Ready = true, Fingerprint = "BB22" };
        var (changedStatus, changed) = await PostAsync("/api/job/start", new { challenge, revision });
        Assert.Equal(HttpStatusCode.Conflict, changedStatus);
        Assert.Contains("cambiati", changed.GetProperty("message").GetString());

        _remote.Preview = new LiveCanvasJobPreview { Ready = true, Fingerprint = "BB22" };
        (_, prepared) = await PostAsync("/api/job/prepare", new { });
        challenge = prepared.GetProperty("challenge").GetString();
        var (startStatus, _) = await PostAsync("/api/job/start", new { challenge, revision });
        Assert.Equal(HttpStatusCode.Accepted, startStatus);
        Assert.Equal("BB22", _remote.StartRequests.Last());

        // The challenge is single use and the arming is spent.
        var (againStatus, _) = await PostAsync("/api/job/start", new { challenge, revision });
        Assert.Equal(HttpStatusCode.Conflict, againStatus);
        // Reports the start as not carried out and disarms, so other tests find the shared session
        // unarmed.
        _remote.Session.NotifyLaserStartOutcome(false, "Avvio annullato.");
        _remote.Session.DisarmRemoteStart();
    }

    [Fact]
    public async Task HttpsAnswersOnTheSamePortWithACertificateFromTheDownloadableAuthority()
    {
        // If HTTPS is off, the session's status message becomes the failure text.
        Assert.True(_remote.Session.HttpsEnabled, _remote.Session.BuildClientState().StatusMessage);
        // HTTPS shares the HTTP port.
        Assert.Equal(_remote.Session.HttpPort, _remote.Session.HttpsPort);

        // The authority certificate the phone would download, used below as the only trusted root.
        var authorityBytes = await _remote.Client.GetByteArrayAsync(_remote.Url("/remote-ca.cer"));
        using var authority = X509CertificateLoader.LoadCertificate(authorityBytes);
        using var setup = await _remote.Client.GetAsync(_remote.Url("/setup"));
        // The setup page must show the session's certificate fingerprint.
        Assert.Contains(_remote.Session.CertificateFingerprint, await setup.Content.ReadAsStringAsync());

        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
            {
                // Builds the chain against the downloaded authority alone, with revocation
                // checking turned off. A missing certificate or an unbuilt chain rejects the
                // connection.
                using var chain = new X509Chain();
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(authority);
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return certificate is not null && chain.Build(certificate);
            }
        };
        using var secure = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
        // Requests the state over HTTPS on the same port, with the token in the query as usual.
        var state = await secure.GetStringAsync($"https://localhost:{_remote.Session.HttpsPort}/api/state?t={Uri.EscapeDataString(_remote.Session.Token)}");
        Assert.Equal(_remote.Session.SessionName, JsonDocument.Parse(state).RootElement.GetProperty("sessionName").GetString());
    }
}
