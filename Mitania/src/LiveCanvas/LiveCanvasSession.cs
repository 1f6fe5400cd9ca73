/*
 * Keeps the state of one phone remote-control session and gates remote laser starts. An access
 * token is embedded in every generated URL and checked by IsAuthorized. Scene, controller layout,
 * client lists, push-to-talk state and the start flow share one lock, while host work goes through
 * the callbacks object, mostly outside that lock. A start needs ArmRemoteStart, then
 * PrepareLaserStart, then ConfirmLaserStart with the issued challenge and scene revision before
 * either deadline passes; the host later clears the pending flag through the Notify methods.
 * Push-to-talk long polls wait on a signal that SetVoicePushToTalk or Dispose completes and
 * replaces.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Mitania.LiveCanvas;

internal sealed class LiveCanvasSession : IDisposable
{
    private readonly LiveCanvasSessionCallbacks _callbacks;
    /// <summary>
    /// Single lock guarding the mutable fields below; the methods ending in NoLock assume the
    /// caller already holds it.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Client id mapped to its last-seen UTC time; entries older than 12 seconds are pruned, so
    /// Count reflects recently active phones.
    /// </summary>
    private readonly Dictionary<string, DateTime> _clients = new(StringComparer.Ordinal);
    /// <summary>
    /// Phones that are long-polling for push-to-talk, with last-seen time; pruned after 20 seconds,
    /// and the most recently seen one becomes the target of a press.
    /// </summary>
    private readonly Dictionary<string, DateTime> _voiceClients = new(StringComparer.Ordinal);
    /// <summary>
    /// Completed once per push-to-talk change and then replaced by a fresh one, so each captured
    /// task wakes its waiters exactly once; RunContinuationsAsynchronously keeps waiter code from
    /// running inline inside TrySetResult.
    /// </summary>
    private TaskCompletionSource<bool> _voiceControlSignal = CreateVoiceControlSignal();
    /// <summary>
    /// Bumped on every press or release; a long poll answers immediately when the caller's known
    /// revision differs from this.
    /// </summary>
    private long _voiceControlRevision;
    private bool _voiceControlPressed;
    /// <summary>
    /// Client chosen by the latest press; it keeps receiving Pressed until it consumes the press,
    /// and is cleared by pruning only after that client expires with no press pending.
    /// </summary>
    private string _voiceControlTargetClientId = string.Empty;
    private LiveCanvasScene _scene = new();
    private LiveCanvasRemoteControllerLayout _remoteController;
    private LiveCanvasRemoteBackgroundAsset? _remoteBackground;
    /// <summary>
    /// Remote start counts as armed while UtcNow is before this; DateTime.MinValue is used to
    /// disarm.
    /// </summary>
    private DateTime _armedUntilUtc;
    /// <summary>
    /// One-time value issued by PrepareLaserStart and consumed by ConfirmLaserStart; null means no
    /// confirmation is open. Token rotation, arming, disarming and scene replacement all reset it
    /// to null.
    /// </summary>
    private string? _startChallenge;
    private DateTime _startChallengeExpiresUtc;
    /// <summary>
    /// Scene revision and job fingerprint captured when the challenge was issued; confirm fails if
    /// either no longer matches.
    /// </summary>
    private long _startChallengeRevision;
    private string _startChallengeJobFingerprint = string.Empty;
    /// <summary>
    /// Set by a successful confirm and kept while the job runs; cleared when the host reports a
    /// failed start or a finished job. While set, the session reports itself as not armed and
    /// refuses another confirm.
    /// </summary>
    private bool _startPending;
    private string _statusMessage = "Sessione pronta.";
    private readonly LiveCanvasVoiceCommandService _voiceCommandService = new();
    private bool _disposed;

    public LiveCanvasSession(LiveCanvasSessionCallbacks callbacks)
    {
        _callbacks = callbacks ?? throw new ArgumentNullException(nameof(callbacks));

        // HasBackgroundImage is recomputed from whether a background asset actually loaded, not
        // taken from the saved layout.
        _remoteController = LiveCanvasRemoteControllerStore.Load();
        _remoteBackground = LiveCanvasRemoteControllerStore.LoadBackground();
        _remoteController.HasBackgroundImage = _remoteBackground is not null;

        SessionName = $"{Environment.MachineName} · {DateTime.Now:HH:mm}";
        // Creates the first token so URLs and IsAuthorized work immediately; the Changed it raises
        // has no subscribers yet.
        RotateToken();
    }

    public event EventHandler? Changed;

    public string Token { get; private set; } = string.Empty;
    public string CertificateFingerprint { get; internal set; } = string.Empty;
    /// <summary>
    /// Empty until InitializeNetworkAddresses runs, so every URL list below stays empty before
    /// then.
    /// </summary>
    public IReadOnlyList<string> LocalAddresses { get; private set; } = Array.Empty<string>();
    public string SessionName { get; }
    public int HttpPort { get; internal set; }
    public int HttpsPort { get; internal set; }
    /// <summary>
    /// A zero or negative HttpsPort means no secure listener, which also empties the secure and
    /// setup URL lists.
    /// </summary>
    public bool HttpsEnabled => HttpsPort > 0;
    public bool CertificateSetupRecommended { get; internal set; }

    /// <summary>
    /// The first address is the highest-ranked one from GetLocalIPv4Addresses, so this is the
    /// default link offered to the user.
    /// </summary>
    public string PrimaryUrl
    {
        get
        {
            if (LocalAddresses.Count == 0 || HttpPort <= 0)
                return string.Empty;

            return BuildHttpRemoteUrl(LocalAddresses[0]);
        }
    }

    /// <summary>
    /// The Where tests only the port, not the address, so either every address yields a URL or none
    /// does.
    /// </summary>
    public IReadOnlyList<string> AllHttpUrls =>
        LocalAddresses
            .Where(_ => HttpPort > 0)
            .Select(BuildHttpRemoteUrl)
            .ToList();

    public IReadOnlyList<string> AllSecureUrls =>
        LocalAddresses
            .Where(_ => HttpsPort > 0)
            .Select(BuildSecureRemoteUrl)
            .ToList();

    /// <summary>
    /// Setup links need both ports, because the setup page is served over HTTP for a session that
    /// also has a secure listener.
    /// </summary>
    public IReadOnlyList<string> AllSetupUrls =>
        LocalAddresses
            .Where(_ => HttpPort > 0 && HttpsPort > 0)
            .Select(BuildSetupUrl)
            .ToList();

    public string LocalPcHttpUrl =>
        HttpPort > 0 ? BuildHttpRemoteUrl("127.0.0.1") : string.Empty;

    public string LocalPcSetupUrl =>
        HttpPort > 0 && HttpsPort > 0 ? BuildSetupUrl("127.0.0.1") : string.Empty;

    /// <summary>
    /// Unlike the HTTP links, the secure local link uses the host name localhost instead of
    /// 127.0.0.1.
    /// </summary>
    public string LocalPcSecureUrl =>
        HttpsPort > 0 ? BuildSecureRemoteUrl("localhost") : string.Empty;

    /// <summary>
    /// Base64Url output holds only letters, digits, '-' and '_', so escaping leaves it unchanged;
    /// rotating the token changes every URL built here.
    /// </summary>
    private string BuildHttpRemoteUrl(string address)
    {
        return $"http://{address}:{HttpPort}/?t={Uri.EscapeDataString(Token)}&ui=1219-context-aware-voice";
    }

    private string BuildSecureRemoteUrl(string address)
    {
        return $"https://{address}:{HttpsPort}/?t={Uri.EscapeDataString(Token)}&ui=1219-context-aware-voice";
    }

    private string BuildSetupUrl(string address)
    {
        return $"http://{address}:{HttpPort}/setup?t={Uri.EscapeDataString(Token)}&ui=1219-context-aware-voice";
    }

    /// <summary>
    /// A pending start counts as not armed, so PrepareLaserStart refuses a second start while one
    /// is in flight.
    /// </summary>
    public bool IsRemoteStartArmed
    {
        get
        {
            lock (_sync)
                return DateTime.UtcNow < _armedUntilUtc && !_startPending;
        }
    }

    public bool IsStartPending
    {
        get
        {
            lock (_sync)
                return _startPending;
        }
    }

    /// <summary>
    /// Rounds partial seconds up and clamps at zero: with 4.2 seconds left this reports 5, and past
    /// expiry it reports 0.
    /// </summary>
    public int ArmedSecondsRemaining
    {
        get
        {
            lock (_sync)
                return Math.Max(0, (int)Math.Ceiling((_armedUntilUtc - DateTime.UtcNow).TotalSeconds));
        }
    }

    public void InitializeNetworkAddresses()
    {
        // Replaces the address list wholesale and notifies listeners so displayed links refresh.
        LocalAddresses = GetLocalIPv4Addresses();
        RaiseChanged();
    }

    /// <summary>
    /// 24 random bytes become a 32-character Base64Url token. Any open challenge and pending flag
    /// are dropped, so links and confirmations made with the old token no longer pass IsAuthorized;
    /// the arm window is left as it is.
    /// </summary>
    public void RotateToken()
    {
        lock (_sync)
        {
            Token = Base64Url(RandomNumberGenerator.GetBytes(24));
            _startChallenge = null;
            _startChallengeJobFingerprint = string.Empty;
            _startPending = false;
            _statusMessage = "Nuovo QR generato. I collegamenti precedenti sono stati scollegati.";
        }
        RaiseChanged();
    }

    /// <summary>
    /// A null, empty or whitespace token never matches. Otherwise the UTF-8 bytes are compared in
    /// fixed time after the length check, so timing does not reveal how many leading characters
    /// were right.
    /// </summary>
    public bool IsAuthorized(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return false;

        var expected = Encoding.UTF8.GetBytes(Token);
        var actual = Encoding.UTF8.GetBytes(token);
        return expected.Length == actual.Length && CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    /// <summary>
    /// A zero or negative duration falls back to five minutes, so ArmRemoteStart(TimeSpan.Zero)
    /// arms until now plus 5 minutes. Re-arming also drops a pending flag and any open challenge,
    /// so the phone must prepare again.
    /// </summary>
    public void ArmRemoteStart(TimeSpan duration)
    {
        lock (_sync)
        {
            _armedUntilUtc = DateTime.UtcNow.Add(duration <= TimeSpan.Zero ? TimeSpan.FromMinutes(5) : duration);
            _startPending = false;
            _startChallenge = null;
            _statusMessage = Loc.T("Avvio remoto armato. Sul telefono servirà comunque la pressione prolungata.");
        }
        RaiseChanged();
    }

    public void DisarmRemoteStart(string message = "Avvio remoto disarmato.")
    {
        lock (_sync)
        {
            // MinValue makes every arm check false at once and ArmedSecondsRemaining report 0.
            _armedUntilUtc = DateTime.MinValue;
            _startChallenge = null;
            _startChallengeJobFingerprint = string.Empty;
            _startPending = false;
            _statusMessage = Loc.T(message);
        }
        RaiseChanged();
    }

    /// <summary>
    /// Returns a deep copy so callers cannot change the stored scene outside the lock.
    /// </summary>
    public LiveCanvasScene GetSceneSnapshot()
    {
        lock (_sync)
            return CloneScene(_scene);
    }

    public LiveCanvasRemoteControllerLayout GetRemoteControllerSnapshot()
    {
        lock (_sync)
            return _remoteController.Clone();
    }

    /// <summary>
    /// Works on a normalized clone, leaving the caller's object untouched. The revision is always
    /// the stored one plus one, and HasBackgroundImage follows the session's background, not the
    /// incoming value. A failed save is caught and only changes the status text; the in-memory
    /// layout stays updated.
    /// </summary>
    public void UpdateRemoteController(LiveCanvasRemoteControllerLayout layout, string message = "Controller Remote aggiornato.")
    {
        ArgumentNullException.ThrowIfNull(layout);
        var normalized = layout.Clone();
        normalized.Normalize();

        lock (_sync)
        {
            normalized.Revision = _remoteController.Revision + 1L;
            normalized.HasBackgroundImage = _remoteBackground is not null;
            _remoteController = normalized;
            _statusMessage = Loc.T(message);
        }

        try
        {
            // Passes its own clone, so later in-place changes to the stored layout, such as
            // revision bumps, do not touch the object being saved.
            LiveCanvasRemoteControllerStore.Save(normalized.Clone());
        }
        catch
        {
            lock (_sync)
                _statusMessage = $"{message} Impossibile salvare il profilo sul disco.";
        }

        RaiseChanged();
    }

    /// <summary>
    /// The background is written by the store first, so if that throws, the session state is
    /// unchanged. The revision bump lets clients that compare revisions notice the new image.
    /// Errors from the later Save are not caught here.
    /// </summary>
    public void SetRemoteControllerBackground(string sourcePath)
    {
        var asset = LiveCanvasRemoteControllerStore.SaveBackground(sourcePath);
        LiveCanvasRemoteControllerLayout snapshot;
        lock (_sync)
        {
            _remoteBackground = asset;
            _remoteController.HasBackgroundImage = true;
            _remoteController.Revision++;
            _statusMessage = "Sfondo del controller personalizzato aggiornato.";
            snapshot = _remoteController.Clone();
        }

        LiveCanvasRemoteControllerStore.Save(snapshot);
        RaiseChanged();
    }

    /// <summary>
    /// Mirrors SetRemoteControllerBackground: the store is cleared first, then the flag is reset
    /// and the revision bumped before the layout is saved.
    /// </summary>
    public void ClearRemoteControllerBackground()
    {
        LiveCanvasRemoteControllerStore.ClearBackground();
        LiveCanvasRemoteControllerLayout snapshot;
        lock (_sync)
        {
            _remoteBackground = null;
            _remoteController.HasBackgroundImage = false;
            _remoteController.Revision++;
            _statusMessage = "Sfondo personalizzato rimosso.";
            snapshot = _remoteController.Clone();
        }

        LiveCanvasRemoteControllerStore.Save(snapshot);
        RaiseChanged();
    }

    /// <summary>
    /// Hands out a new wrapper object, so callers never hold the session's own asset instance.
    /// </summary>
    public LiveCanvasRemoteBackgroundAsset? GetRemoteControllerBackground()
    {
        lock (_sync)
            return _remoteBackground is null
                ? null
                : new LiveCanvasRemoteBackgroundAsset
                {
                    Bytes = _remoteBackground.Bytes,
                    ContentType = _remoteBackground.ContentType,
                    Path = _remoteBackground.Path
                };
    }

    /// <summary>
    /// Normalization to width and height happens before taking the lock. The revision is the
    /// previous one plus one: a scene at revision 7 becomes 8, and any challenge prepared at 7 is
    /// discarded. The host and the caller each receive a separate snapshot, not the stored
    /// instance.
    /// </summary>
    public LiveCanvasScene ReplaceScene(LiveCanvasScene incoming, double width, double height)
    {
        var normalized = incoming.Normalize(width, height);
        lock (_sync)
        {
            normalized.Revision = _scene.Revision + 1;
            _scene = normalized;
            _startChallenge = null;
            _startChallengeJobFingerprint = string.Empty;
            _statusMessage = normalized.Elements.Count == 0
                ? "LiveCanvas vuoto."
                : $"Progetto mobile sincronizzato: {normalized.Elements.Count} elementi.";
        }

        var snapshot = GetSceneSnapshot();
        _callbacks.ApplyScene(snapshot);
        RaiseChanged();
        return snapshot;
    }

    /// <summary>
    /// Checks run in order: no job running, armed and not pending, host preview ready. Only then is
    /// a challenge issued. A failed preview is returned with the result, so the phone can show why
    /// the job was rejected.
    /// </summary>
    public LiveCanvasApiResult PrepareLaserStart()
    {
        var runtime = _callbacks.GetRuntimeState();
        if (runtime.LaserRunning)
            return Failure("Una lavorazione è già in corso.");

        if (!IsRemoteStartArmed)
            return Failure("Arma prima l'avvio remoto dalla finestra Vectorforge Remote sul PC.");

        var preview = _callbacks.GetJobPreview();
        if (!preview.Ready)
            return Failure(string.IsNullOrWhiteSpace(preview.Message) ? "Il lavoro non supera i controlli preliminari." : preview.Message, preview);

        lock (_sync)
        {
            // A new challenge replaces any earlier one, so only the latest prepare can be
            // confirmed, and only within 30 seconds.
            _startChallenge = Base64Url(RandomNumberGenerator.GetBytes(24));
            _startChallengeExpiresUtc = DateTime.UtcNow.AddSeconds(30);
            _startChallengeRevision = _scene.Revision;
            _startChallengeJobFingerprint = preview.Fingerprint;
            _statusMessage = "Conferma finale aperta sul telefono.";

            return new LiveCanvasApiResult
            {
                Ok = true,
                Message = "Controlli completati. Tieni premuto AVVIA per 2 secondi.",
                Challenge = _startChallenge,
                ExpiresInSeconds = 30,
                Revision = _scene.Revision,
                Preview = preview
            };
        }
    }

    /// <summary>
    /// The preview is computed before the lock because it calls into the host. Each failed check
    /// returns without changing state. On success the challenge and arming are consumed and pending
    /// is set while still under the lock, so a concurrent second confirm sees pending and fails
    /// before the host is asked to start.
    /// </summary>
    public LiveCanvasApiResult ConfirmLaserStart(LiveCanvasStartRequest request)
    {
        if (request is null)
            return Failure("Richiesta di avvio non valida.");

        var computedPreview = _callbacks.GetJobPreview();
        string jobFingerprint;
        lock (_sync)
        {
            if (_startPending)
                return Failure("La richiesta di avvio è già in elaborazione.");

            // Arming is checked again because the arm window can end during the 30 seconds the
            // challenge is open.
            if (DateTime.UtcNow >= _armedUntilUtc)
                return Failure("L'abilitazione dell'avvio remoto è scaduta.");

            if (_startChallenge is null || DateTime.UtcNow > _startChallengeExpiresUtc)
                return Failure("La conferma è scaduta. Ripeti il controllo del lavoro.");

            // The request must match both the revision captured at prepare and the current scene.
            // For example, a challenge taken at revision 8 fails once ReplaceScene moves the scene
            // to 9.
            if (request.Revision != _startChallengeRevision || request.Revision != _scene.Revision)
                return Failure("Il disegno è cambiato dopo il controllo. Ripeti la conferma.");

            if (!SecureEquals(request.Challenge, _startChallenge))
                return Failure("Conferma di sicurezza non valida.");

            // The fingerprint recomputed now must equal the one captured at prepare, so changes
            // that do not bump the scene revision, such as laser settings, still force a new
            // confirmation.
            if (!computedPreview.Ready ||
                string.IsNullOrWhiteSpace(_startChallengeJobFingerprint) ||
                !SecureEquals(computedPreview.Fingerprint, _startChallengeJobFingerprint))
            {
                return Failure("Il progetto o le impostazioni laser sono cambiati dopo il controllo. Ripeti la conferma.");
            }

            jobFingerprint = _startChallengeJobFingerprint;

            _startChallenge = null;
            _startChallengeJobFingerprint = string.Empty;
            _armedUntilUtc = DateTime.MinValue;
            _startPending = true;
            _statusMessage = "Richiesta ricevuta: Vectorforge sta eseguendo i controlli finali.";
        }

        _callbacks.RequestLaserStart(jobFingerprint);
        RaiseChanged();
        return new LiveCanvasApiResult
        {
            Ok = true,
            Message = "Avvio richiesto. Segui lo stato e la webcam in tempo reale.",
            Revision = request.Revision
        };
    }

    /// <summary>
    /// Stop is sent straight to the host without checking arming, pending state or a challenge.
    /// </summary>
    public LiveCanvasApiResult RequestStop()
    {
        _callbacks.RequestLaserStop();
        SetStatus("STOP richiesto dal telefono.");
        return new LiveCanvasApiResult { Ok = true, Message = "STOP inviato a Vectorforge." };
    }

    /// <summary>
    /// Exceptions from the host command become a failure result carrying the exception message. A
    /// non-blank result message becomes the session status.
    /// </summary>
    public async Task<LiveCanvasApiResult> ExecuteRemoteCommandAsync(LiveCanvasCommandRequest request)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.Id))
            return Failure("Comando remoto non valido.");

        try
        {
            var result = await _callbacks.ExecuteRemoteCommandAsync(request).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(result.Message))
                SetStatus(result.Message);
            return result;
        }
        catch (Exception ex)
        {
            return Failure("Comando non eseguito: " + ex.Message);
        }
    }

    /// <summary>
    /// The transcript is interpreted against the host's current commands and workspace state; a
    /// null request passes a null transcript. StartJob never starts the laser here: it only sets
    /// the status and returns "start-job", so the phone must still go through prepare and confirm.
    /// ConfirmCommand likewise runs nothing. Only StopJob and ExecuteCommand act directly.
    /// </summary>
    public async Task<LiveCanvasVoiceResult> ExecuteVoiceCommandAsync(LiveCanvasVoiceRequest request)
    {
        var interpretation = _voiceCommandService.Interpret(
            request?.Transcript,
            _callbacks.GetRemoteCommands(),
            _callbacks.GetWorkspaceControlState());

        if (!interpretation.Recognized)
            return BuildVoiceResult(interpretation, false, "unrecognized");

        switch (interpretation.Action)
        {
            case LiveCanvasVoiceActionKind.StopJob:
            {
                var result = RequestStop();
                return BuildVoiceResult(interpretation, result.Ok, "executed", result.Message);
            }
            case LiveCanvasVoiceActionKind.StartJob:
                SetStatus("Comando vocale ricevuto: conferma l'avvio dal pannello Lavoro sul telefono.");
                return BuildVoiceResult(interpretation, true, "start-job");
            case LiveCanvasVoiceActionKind.ConfirmCommand:
                SetStatus(Loc.F("Dynamic.237", $"Comando vocale pronto per conferma: {interpretation.CommandLabel}."));
                return BuildVoiceResult(interpretation, true, "confirm-command");
            case LiveCanvasVoiceActionKind.ExecuteCommand:
            {
                var result = await ExecuteRemoteCommandAsync(new LiveCanvasCommandRequest
                {
                    Id = interpretation.CommandId,
                    Value = interpretation.CommandValue
                }).ConfigureAwait(false);
                return BuildVoiceResult(interpretation, result.Ok, result.Ok ? "executed" : "blocked", result.Message);
            }
            default:
                return BuildVoiceResult(interpretation, false, "blocked");
        }
    }

    /// <summary>
    /// A non-blank message from the executed action replaces the interpretation's own message; the
    /// other fields are copied from the interpretation unchanged.
    /// </summary>
    private static LiveCanvasVoiceResult BuildVoiceResult(
        LiveCanvasVoiceInterpretation interpretation,
        bool ok,
        string action,
        string? message = null)
    {
        return new LiveCanvasVoiceResult
        {
            Ok = ok,
            Recognized = interpretation.Recognized,
            Message = string.IsNullOrWhiteSpace(message) ? interpretation.Message : message,
            Transcript = interpretation.Transcript,
            NormalizedText = interpretation.NormalizedText,
            Action = action,
            CommandId = interpretation.CommandId,
            CommandValue = interpretation.CommandValue,
            CommandLabel = interpretation.CommandLabel,
            RequiresHold = interpretation.RequiresHold,
            Alternatives = interpretation.Alternatives
        };
    }

    /// <summary>
    /// Called by the host after RequestLaserStart; when success is true, a later
    /// NotifyLaserFinished is what clears the pending flag.
    /// </summary>
    public void NotifyLaserStartOutcome(bool success, string message)
    {
        lock (_sync)
        {
            // success=true keeps the pending flag set while the job runs, and false releases it.
            // Either way arming was already consumed by the confirm.
            _startPending = success;
            _statusMessage = Loc.T(message);
        }
        RaiseChanged();
    }

    public void NotifyLaserFinished(string message)
    {
        lock (_sync)
        {
            _startPending = false;
            _statusMessage = Loc.T(message);
        }
        RaiseChanged();
    }

    /// <summary>
    /// Heartbeat for the connected-client count; pruning runs on every touch, so stale entries
    /// never outlive the next call.
    /// </summary>
    public void TouchClient(string clientId)
    {
        var normalized = NormalizeClientId(clientId);
        lock (_sync)
        {
            _clients[normalized] = DateTime.UtcNow;
            RemoveExpiredClientsNoLock();
        }
    }

    /// <summary>
    /// The caller is registered both as a client and as a voice client. If the revision already
    /// differs from the caller's known one, the state is returned at once. Otherwise the poll waits
    /// up to 12 seconds and then rebuilds the state. When the targeted client receives a press, the
    /// pressed flag is cleared, so each press is delivered once. The 20-second voice expiry
    /// outlasts the 12-second wait, so a phone that keeps polling stays registered.
    /// </summary>
    public async Task<LiveCanvasVoicePushToTalkState> WaitForVoicePushToTalkAsync(
        string clientId,
        long knownRevision,
        CancellationToken cancellationToken)
    {
        var normalized = NormalizeClientId(clientId);
        Task signalTask;

        lock (_sync)
        {
            var now = DateTime.UtcNow;
            _clients[normalized] = now;
            _voiceClients[normalized] = now;
            RemoveExpiredClientsNoLock();
            RemoveExpiredVoiceClientsNoLock();

            if (_voiceControlRevision != knownRevision)
            {
                var immediateState = BuildVoicePushToTalkStateNoLock(normalized);
                if (immediateState.Targeted && immediateState.Pressed)
                    _voiceControlPressed = false;
                return immediateState;
            }

            // The task is captured under the lock. A later press completes this exact instance
            // before replacing it, so the wake-up cannot be missed.
            signalTask = _voiceControlSignal.Task;
        }

        try
        {
            // WhenAny finishes when the signal completes or the delay ends or is canceled. Its
            // result is ignored, because the state is read afresh below in every case.
            var delayTask = Task.Delay(TimeSpan.FromSeconds(12), cancellationToken);
            await Task.WhenAny(signalTask, delayTask).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The mobile app started a new long-poll or the listener is shutting down.
        }

        lock (_sync)
        {
            var now = DateTime.UtcNow;
            _clients[normalized] = now;
            _voiceClients[normalized] = now;
            RemoveExpiredClientsNoLock();
            RemoveExpiredVoiceClientsNoLock();

            var state = BuildVoicePushToTalkStateNoLock(normalized);
            if (state.Targeted && state.Pressed)
                _voiceControlPressed = false;
            return state;
        }
    }

    /// <summary>
    /// A press targets the voice client seen most recently. With no voice client it returns false
    /// without bumping the revision or waking any poll. A release clears pressed but keeps the
    /// target. Either way the signal is swapped under the lock and the old one is completed outside
    /// it, waking every waiting poll.
    /// </summary>
    public bool SetVoicePushToTalk(bool pressed, out string message)
    {
        TaskCompletionSource<bool> signal;
        lock (_sync)
        {
            RemoveExpiredVoiceClientsNoLock();

            if (pressed)
            {
                // With no voice clients, FirstOrDefault yields null, which becomes an empty string
                // and takes the failure branch below.
                var target = _voiceClients
                    .OrderByDescending(static pair => pair.Value)
                    .Select(static pair => pair.Key)
                    .FirstOrDefault() ?? string.Empty;

                if (string.IsNullOrWhiteSpace(target))
                {
                    message = "Nessun telefono con microfono vocale collegato. Apri il Remote HTTPS sul telefono.";
                    return false;
                }

                _voiceControlTargetClientId = target;
                _voiceControlPressed = true;
                _voiceControlRevision++;
                _statusMessage = "Microfono del telefono attivato dalla tastiera del PC.";
                message = "Microfono del telefono attivato. Parla normalmente.";
            }
            else
            {
                _voiceControlPressed = false;
                _voiceControlRevision++;
                _statusMessage = "Controllo microfono remoto azzerato.";
                message = "Controllo microfono remoto azzerato.";
            }

            signal = _voiceControlSignal;
            _voiceControlSignal = CreateVoiceControlSignal();
        }

        signal.TrySetResult(true);
        RaiseChanged();
        return true;
    }

    /// <summary>
    /// Only the targeted client sees Pressed or a message. Other clients still receive the new
    /// revision with Pressed false, so they can advance their known revision and stop returning
    /// immediately.
    /// </summary>
    private LiveCanvasVoicePushToTalkState BuildVoicePushToTalkStateNoLock(string clientId)
    {
        var targeted = !string.IsNullOrWhiteSpace(_voiceControlTargetClientId)
            && string.Equals(_voiceControlTargetClientId, clientId, StringComparison.Ordinal);

        return new LiveCanvasVoicePushToTalkState
        {
            Revision = _voiceControlRevision,
            Pressed = targeted && _voiceControlPressed,
            Targeted = targeted,
            Message = targeted
                ? (_voiceControlPressed
                    ? "Microfono richiesto dal tasto del PC."
                    : "Nessuna richiesta microfono pendente.")
                : string.Empty
        };
    }

    private static TaskCompletionSource<bool> CreateVoiceControlSignal()
    {
        return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// A blank id becomes "anonymous", so all blank callers share one entry. Ids are trimmed and
    /// then cut to 80 characters, so a 100-character id keeps its first 80, and ids that agree on
    /// those 80 count as one client.
    /// </summary>
    private static string NormalizeClientId(string? clientId)
    {
        var normalized = string.IsNullOrWhiteSpace(clientId) ? "anonymous" : clientId.Trim();
        return normalized[..Math.Min(80, normalized.Length)];
    }

    /// <summary>
    /// The host is queried before the lock is taken. The armed flag and seconds below use the same
    /// formulas as IsRemoteStartArmed and ArmedSecondsRemaining, evaluated under this lock so they
    /// agree with the pending flag as just adjusted.
    /// </summary>
    public LiveCanvasClientState BuildClientState()
    {
        var runtime = _callbacks.GetRuntimeState();
        var overlay = _callbacks.GetProjectOverlay();
        var commands = _callbacks.GetRemoteCommands();
        var controlPanel = _callbacks.GetWorkspaceControlState();

        lock (_sync)
        {
            if (!runtime.LaserRunning && _startPending && _statusMessage.StartsWith("Lavorazione", StringComparison.OrdinalIgnoreCase))
            {
                // The manager event should already reset this. This guard prevents a stuck PENDING UI.
                _startPending = false;
            }

            RemoveExpiredClientsNoLock();

            return new LiveCanvasClientState
            {
                SessionName = SessionName,
                Revision = _scene.Revision,
                RemoteStartArmed = DateTime.UtcNow < _armedUntilUtc && !_startPending,
                ArmedSecondsRemaining = Math.Max(0, (int)Math.Ceiling((_armedUntilUtc - DateTime.UtcNow).TotalSeconds)),
                ConnectedClients = _clients.Count,
                StatusMessage = _statusMessage,
                Runtime = runtime,
                Scene = CloneScene(_scene),
                ProjectOverlay = overlay,
                Commands = commands,
                ControlPanel = controlPanel,
                Controller = _remoteController.Clone()
            };
        }
    }

    /// <summary>
    /// Passes straight through to the host with no locking or caching.
    /// </summary>
    public byte[] GetCameraJpeg() => _callbacks.GetCameraJpeg();

    public void SetStatus(string message)
    {
        lock (_sync)
            _statusMessage = Loc.T(message);
        RaiseChanged();
    }

    /// <summary>
    /// Repeated calls return early. Clients, voice targeting, arming and the challenge are cleared,
    /// and the old signal is completed so waiting long polls return at once instead of after 12
    /// seconds. Changed is not raised.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        TaskCompletionSource<bool> signal;
        lock (_sync)
        {
            _clients.Clear();
            _voiceClients.Clear();
            _voiceControlPressed = false;
            _voiceControlTargetClientId = string.Empty;
            signal = _voiceControlSignal;
            _voiceControlSignal = CreateVoiceControlSignal();
            _armedUntilUtc = DateTime.MinValue;
            _startChallenge = null;
        }

        signal.TrySetResult(true);
    }

    /// <summary>
    /// Copies every element and its point list into new objects, so edits to the copy never reach
    /// the stored scene. Only the properties listed here are carried over.
    /// </summary>
    private static LiveCanvasScene CloneScene(LiveCanvasScene source)
    {
        return new LiveCanvasScene
        {
            Revision = source.Revision,
            Elements = source.Elements.Select(element => new LiveCanvasProjectElement
            {
                Id = element.Id,
                Type = element.Type,
                Operation = element.Operation,
                X = element.X,
                Y = element.Y,
                Width = element.Width,
                Height = element.Height,
                X1 = element.X1,
                Y1 = element.Y1,
                X2 = element.X2,
                Y2 = element.Y2,
                Text = element.Text,
                FontSize = element.FontSize,
                Points = element.Points.Select(point => new LiveCanvasPoint
                {
                    X = point.X,
                    Y = point.Y
                }).ToList()
            }).ToList()
        };
    }

    /// <summary>
    /// Clients not seen in the last 12 seconds are dropped. Keys are collected with ToList first so
    /// the dictionary is not modified while it is being enumerated.
    /// </summary>
    private void RemoveExpiredClientsNoLock()
    {
        var threshold = DateTime.UtcNow.AddSeconds(-12);
        foreach (var key in _clients.Where(pair => pair.Value < threshold).Select(pair => pair.Key).ToList())
            _clients.Remove(key);
    }

    private void RemoveExpiredVoiceClientsNoLock()
    {
        var threshold = DateTime.UtcNow.AddSeconds(-20);
        foreach (var key in _voiceClients
                     .Where(pair => pair.Value < threshold)
                     .Select(pair => pair.Key)
                     .ToList())
            _voiceClients.Remove(key);

        // The target is cleared only when its client has expired and no press is waiting. A
        // pending press keeps its target, so a phone that reconnects under the same id can still
        // receive it.
        if (!string.IsNullOrWhiteSpace(_voiceControlTargetClientId) &&
            !_voiceClients.ContainsKey(_voiceControlTargetClientId) &&
            !_voiceControlPressed)
        {
            _voiceControlTargetClientId = string.Empty;
        }
    }

    /// <summary>
    /// Scores for example: a Wi-Fi adapter with a gateway and a 192.168 address gets
    /// 1000+500+100+25 = 1625. A VPN adapter with a private address and no gateway gets 100-2000 =
    /// -1900. A 169.254 address on Ethernet without a gateway gets 500-3000 = -2500.
    /// </summary>
    private static IReadOnlyList<string> GetLocalIPv4Addresses()
    {
        // Candidate order gives users the right URL by default while still exposing every other
        // usable IPv4 address. Virtual/VPN adapters are kept visible for advanced users but are
        // pushed to the end of the list.
        var candidates = new List<LocalAddressCandidate>();

        try
        {
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Down, loopback and tunnel interfaces never contribute addresses.
                if (networkInterface.OperationalStatus != OperationalStatus.Up ||
                    networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    networkInterface.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                {
                    continue;
                }

                var properties = networkInterface.GetIPProperties();
                // A gateway counts only if it is an IPv4 address other than any, none or loopback.
                var hasUsableGateway = properties.GatewayAddresses.Any(static gateway =>
                    gateway.Address.AddressFamily == AddressFamily.InterNetwork &&
                    !gateway.Address.Equals(IPAddress.Any) &&
                    !gateway.Address.Equals(IPAddress.None) &&
                    !IPAddress.IsLoopback(gateway.Address));

                var isPhysicalLikeAdapter = networkInterface.NetworkInterfaceType is
                    NetworkInterfaceType.Ethernet or
                    NetworkInterfaceType.FastEthernetT or
                    NetworkInterfaceType.FastEthernetFx or
                    NetworkInterfaceType.Wireless80211 or
                    NetworkInterfaceType.GigabitEthernet;

                var isLikelyVirtualOrVpn = LooksLikeVirtualOrVpnAdapter(networkInterface);

                foreach (var unicast in properties.UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(unicast.Address))
                        continue;

                    var bytes = unicast.Address.GetAddressBytes();
                    // 169.254.x.x is the link-local range assigned when no address was obtained,
                    // so it is scored lowest; it is not private under IsPrivateIPv4.
                    var isApipa = bytes[0] == 169 && bytes[1] == 254;
                    var isPrivate = IsPrivateIPv4(bytes);

                    var priority = 0;
                    if (hasUsableGateway) priority += 1000;
                    if (isPhysicalLikeAdapter) priority += 500;
                    if (isPrivate) priority += 100;
                    if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) priority += 25;
                    if (isLikelyVirtualOrVpn) priority -= 2000;
                    if (isApipa) priority -= 3000;

                    candidates.Add(new LocalAddressCandidate(unicast.Address.ToString(), priority));
                }
            }
        }
        catch
        {
            // Network enumeration should never prevent Vectorforge from opening.
        }

        // Deduplicate by address while keeping the highest score for that address, then order by
        // score and, for equal scores, by address.
        return candidates
            .GroupBy(static candidate => candidate.Address, StringComparer.OrdinalIgnoreCase)
            .Select(static group => group.OrderByDescending(static candidate => candidate.Priority).First())
            .OrderByDescending(static candidate => candidate.Priority)
            .ThenBy(static candidate => candidate.Address, StringComparer.Ordinal)
            .Select(static candidate => candidate.Address)
            .ToList();
    }

    private static bool IsPrivateIPv4(byte[] bytes)
    {
        if (bytes.Length != 4) return false;

        return bytes[0] == 10
            || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
            || (bytes[0] == 192 && bytes[1] == 168);
    }

    /// <summary>
    /// Name and description are lowercased and searched for each marker as a substring, so one
    /// match anywhere, such as "vEthernet (WSL)", flags the adapter.
    /// </summary>
    private static bool LooksLikeVirtualOrVpnAdapter(NetworkInterface networkInterface)
    {
        var text = (networkInterface.Name + " " + networkInterface.Description).ToLowerInvariant();
        string[] markers =
        {
            "virtual",
            "hyper-v",
            "vethernet",
            "vmware",
            "virtualbox",
            "docker",
            "wsl",
            "tailscale",
            "zerotier",
            "hamachi",
            "wireguard",
            "openvpn",
            "tap-windows",
            "nordlynx"
        };

        return markers.Any(text.Contains);
    }
    private sealed record LocalAddressCandidate(string Address, int Priority);

    /// <summary>
    /// URL-safe Base64 without padding; for example, 24 bytes give 32 characters with no '=' to
    /// strip.
    /// </summary>
    private static string Base64Url(byte[] bytes)
    {
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// A null on either side is a mismatch. Otherwise the UTF-8 bytes are compared in fixed time,
    /// as in IsAuthorized.
    /// </summary>
    private static bool SecureEquals(string? left, string? right)
    {
        if (left is null || right is null)
            return false;

        var a = Encoding.UTF8.GetBytes(left);
        var b = Encoding.UTF8.GetBytes(right);
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>
    /// Failure results carry an optional preview so the phone can show why a job was rejected.
    /// </summary>
    private static LiveCanvasApiResult Failure(string message, LiveCanvasJobPreview? preview = null)
    {
        return new LiveCanvasApiResult
        {
            Ok = false,
            Message = message,
            Preview = preview
        };
    }

    /// <summary>
    /// Raised synchronously on the thread that made the change; every caller raises it only after
    /// releasing the lock.
    /// </summary>
    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);
}
