/*
 * Opens a webcam or network video stream through OpenCV and keeps the newest decoded frame
 * available to other threads. StartAsync runs the blocking probe on the thread pool: OpenCapture
 * tries backends, open modes, capture profiles and then other device indices until one attempt
 * delivers a real frame. The winning capture is then handed to CaptureLoop on a background task,
 * which publishes each frame under _frameSync for TryGetLatestFrame to copy. A shared generation
 * counter, bumped by every StartAsync and Stop, lets a pending open or a running loop notice that
 * it has been superseded and discard its results. StartAsync always calls Stop first, so at most
 * one capture is stored in the fields.
 */
using OpenCvSharp;
using System.Collections.Generic;
using System.Diagnostics;

namespace Mitania;

internal sealed class CameraFrameSource : IDisposable
{
    /// <summary>
    /// Process-wide OpenCV variable that TryOpenCapture overrides only for the duration of an MSMF
    /// Open call.
    /// </summary>
    private const string MsmfHardwareTransformsVariable =
        "OPENCV_VIDEOIO_MSMF_ENABLE_HW_TRANSFORMS";
    /// <summary>
    /// Static because environment variables belong to the whole process, so MSMF opens from
    /// different instances must not interleave their set-and-restore steps.
    /// </summary>
    private static readonly object MsmfOpenSync = new();
    /// <summary>
    /// Guards _latestFrame and _latestFrameSequence, which the capture loop writes and
    /// TryGetLatestFrame and Stop read.
    /// </summary>
    private readonly object _frameSync = new();
    /// <summary>
    /// Guards the hand-off of _capture, _cancellation and _captureTask between StartAsync and Stop.
    /// </summary>
    private readonly object _stateSync = new();
    private VideoCapture? _capture;
    private CancellationTokenSource? _cancellation;
    private Task? _captureTask;
    /// <summary>
    /// Owned by this instance: it is replaced and disposed by the loop, cloned for callers and
    /// disposed by Stop.
    /// </summary>
    private Mat? _latestFrame;
    /// <summary>
    /// Counts frames published since the last Stop, which resets it to 0, so a caller can compare
    /// it with the value it saw before to detect a new frame.
    /// </summary>
    private long _latestFrameSequence;
    /// <summary>
    /// Incremented by StartAsync and Stop. Work tagged with an older value treats itself as
    /// cancelled, does not publish frames and does not set LastError or IsRunning.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Only set by Dispose. StartAsync rejects new starts and discards a capture that finishes
    /// opening after disposal.
    /// </summary>
    private bool _disposed;

    public bool IsRunning { get; private set; }
    public int ActualWidth { get; private set; }
    public int ActualHeight { get; private set; }
    public double ActualFps { get; private set; }
    public string LastError { get; private set; } = string.Empty;
    public string ActualBackend { get; private set; } = string.Empty;
    public string ActualBackendKind { get; private set; } = "auto";
    /// <summary>
    /// Stays -1 for network streams, because the network branch of OpenCapture reports index -1.
    /// </summary>
    public int ActualDeviceIndex { get; private set; } = -1;
    /// <summary>
    /// True only for a local source that ended up on a different index than the configured one.
    /// </summary>
    public bool UsedAutomaticDeviceFallback { get; private set; }

    public async Task StartAsync(
        CameraProfileConfiguration configuration,
        CancellationToken cancellationToken = default)
    {
        // Checked before any work. A Dispose that happens during the open is caught later by the
        // _disposed re-checks.
        ObjectDisposedException.ThrowIf(_disposed, this);
        Stop();

        // The value taken here identifies this start. Any later Start or Stop changes the counter
        // and makes this attempt stale.
        int generation = Interlocked.Increment(ref _generation);
        // A clone, so that the caller editing its configuration while the probe runs cannot change
        // this run.
        CameraProfileConfiguration settings = configuration.Clone();
        // OpenCapture blocks with sleeps and frame timeouts, so it runs on the thread pool. The
        // token only prevents the task from starting; once running, the probe continues to
        // completion.
        CameraOpenResult openResult = await Task.Run(
            () => OpenCapture(settings),
            cancellationToken).ConfigureAwait(false);
        VideoCapture capture = openResult.Capture;

        // The probe may finish after a Stop, a newer Start, a Dispose or cancellation. In that
        // case the capture is released here rather than stored. ThrowIfCancellationRequested ties
        // the exception to the caller's token when that token caused it.
        if (_disposed || generation != Volatile.Read(ref _generation) || cancellationToken.IsCancellationRequested)
        {
            SafeReleaseAndDispose(capture);
            cancellationToken.ThrowIfCancellationRequested();
            throw new OperationCanceledException("Apertura della fotocamera annullata perché la sorgente è cambiata.");
        }

        if (!capture.IsOpened())
        {
            SafeReleaseAndDispose(capture);
            throw new InvalidOperationException(BuildOpenFailureMessage(settings));
        }

        // Prefers the size of the frame actually read during the probe. The reported property is a
        // fallback, clamped so a negative reading becomes 0.
        ActualWidth = openResult.FrameWidth > 0
            ? openResult.FrameWidth
            : Math.Max(0, (int)Math.Round(capture.Get(VideoCaptureProperties.FrameWidth)));
        ActualHeight = openResult.FrameHeight > 0
            ? openResult.FrameHeight
            : Math.Max(0, (int)Math.Round(capture.Get(VideoCaptureProperties.FrameHeight)));
        ActualFps = capture.Get(VideoCaptureProperties.Fps);
        // Drivers may report 0, a negative value or NaN. The configured fps then seeds the moving
        // average that CaptureLoop later refines.
        if (!double.IsFinite(ActualFps) || ActualFps <= 0.0)
        {
            ActualFps = settings.CaptureFps;
        }
        ActualBackend = openResult.BackendName;
        ActualBackendKind = GetBackendKind(openResult.Backend);
        ActualDeviceIndex = openResult.DeviceIndex;
        // A network result has index -1, so the second test also excludes it. For example,
        // configured index 0 opened as index 1 yields true.
        UsedAutomaticDeviceFallback =
            !string.Equals(settings.SourceKind, "network", StringComparison.OrdinalIgnoreCase)
            && openResult.DeviceIndex >= 0
            && openResult.DeviceIndex != settings.DeviceIndex;

        // Linked so that either the caller's token or Stop, which cancels this source, ends the
        // loop.
        CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (_stateSync)
        {
            // Repeated under the lock because a Stop may have run while the properties above were
            // being set. After this check, Stop will see and clean up whatever is stored here.
            if (_disposed || generation != Volatile.Read(ref _generation))
            {
                linked.Dispose();
                SafeReleaseAndDispose(capture);
                throw new OperationCanceledException("Apertura della fotocamera annullata perché la sorgente è cambiata.");
            }

            _capture = capture;
            _cancellation = linked;
            IsRunning = true;
            LastError = string.Empty;
            // CancellationToken.None makes sure the loop task always starts, so its finally block
            // runs and Stop can wait on a real task.
            _captureTask = Task.Run(
                () => CaptureLoop(
                    capture,
                    linked.Token,
                    generation,
                    settings.LockFocusAndExposure && openResult.CanUseOpticalControls),
                CancellationToken.None);
        }
    }

    /// <summary>
    /// The returned Mat is a clone owned by the caller, even on failure, when it is a new empty
    /// Mat. The caller should dispose it in both cases.
    /// </summary>
    public bool TryGetLatestFrame(out Mat frame, out long sequence)
    {
        lock (_frameSync)
        {
            if (_latestFrame is null || _latestFrame.Empty())
            {
                frame = new Mat();
                sequence = 0;
                return false;
            }

            frame = _latestFrame.Clone();
            sequence = _latestFrameSequence;
            return true;
        }
    }

    public void Stop()
    {
        // Bumped before anything else so that the loop, and any probe still in flight in
        // StartAsync, see themselves as stale at their next check.
        Interlocked.Increment(ref _generation);
        CancellationTokenSource? cancellation;
        Task? captureTask;
        VideoCapture? capture;

        // The fields are detached under the lock and cleaned up outside it, so the slow release
        // and wait do not hold _stateSync.
        lock (_stateSync)
        {
            cancellation = _cancellation;
            captureTask = _captureTask;
            capture = _capture;
            _cancellation = null;
            _captureTask = null;
            _capture = null;
            IsRunning = false;
        }

        try { cancellation?.Cancel(); } catch { }

        // Release happens before the wait, while Dispose is deferred until the loop has ended, so
        // the loop is not left reading from a disposed capture.
        try { capture?.Release(); } catch { }

        bool loopFinished = true;
        try
        {
            if (captureTask is not null && !captureTask.IsCompleted)
            {
                // The wait is bounded so that Stop cannot hang the UI on a stuck driver. If it
                // times out, the capture is disposed only after the loop has ended.
                loopFinished = captureTask.Wait(1200);
            }
        }
        catch { }

        // Disposes both the capture and the linked token source together, either right away or
        // from the continuation after the loop ends.
        void DisposeCapture()
        {
            try { capture?.Dispose(); } catch { }
            cancellation?.Dispose();
        }

        if (loopFinished)
        {
            DisposeCapture();
        }
        else
        {
            captureTask!.ContinueWith(_ => DisposeCapture(), TaskScheduler.Default);
        }

        // Cleared last, after the loop has been told to stop. The loop re-checks the generation
        // inside this same lock, so it cannot publish a frame after this point.
        lock (_frameSync)
        {
            _latestFrame?.Dispose();
            _latestFrame = null;
            _latestFrameSequence = 0;
        }
    }

    /// <summary>
    /// Safe to call twice: the flag makes the second call return. The flag is set before Stop so
    /// that a StartAsync already in progress discards its capture.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Stop();
    }

    /// <summary>
    /// For a network source it tries FFmpeg and then the automatic backend on the URL. For a local
    /// device it runs three stages, each with a shorter frame timeout: the configured profiles on
    /// the saved index (3200 ms), driver defaults on the saved index (2600 ms), and then driver
    /// defaults on other indices (2200 ms each). All failure notes from every stage end up in the
    /// exception message.
    /// </summary>
    private static CameraOpenResult OpenCapture(CameraProfileConfiguration settings)
    {
        List<string> failures = [];

        if (string.Equals(settings.SourceKind, "network", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(settings.NetworkStreamUrl))
            {
                throw new InvalidOperationException("L'indirizzo del flusso di rete è vuoto.");
            }

            // A stream counts as open only when it yields a usable frame within 4500 ms, not
            // merely when Open returns true.
            foreach (VideoCaptureAPIs backend in new[] { VideoCaptureAPIs.FFMPEG, VideoCaptureAPIs.ANY })
            {
                VideoCapture? capture = null;
                try
                {
                    capture = new VideoCapture();
                    if (!capture.Open(settings.NetworkStreamUrl, backend))
                    {
                        failures.Add($"{GetBackendName(backend)}: apertura rifiutata");
                        SafeReleaseAndDispose(capture);
                        capture = null;
                        continue;
                    }

                    TrySetBufferSize(capture);
                    if (TryReadUsableFrame(capture, 4500, 1, out int width, out int height))
                    {
                        // Setting capture to null transfers ownership to the result, so the
                        // finally block does not release the capture being returned.
                        VideoCapture opened = capture;
                        capture = null;
                        return new CameraOpenResult(opened, backend, GetBackendName(backend), -1, width, height);
                    }

                    failures.Add($"{GetBackendName(backend)}: aperto ma senza fotogrammi validi");
                }
                catch (Exception ex)
                {
                    failures.Add($"{GetBackendName(backend)}: {ShortenError(ex.Message)}");
                }
                finally
                {
                    if (capture is not null)
                    {
                        SafeReleaseAndDispose(capture);
                    }
                }
            }

            throw new InvalidOperationException(BuildOpenFailureMessage(settings, failures));
        }

        // The default order here starts with DirectShow, while the discovery order used by the
        // later stages starts with Media Foundation unless DirectShow was explicitly chosen.
        IReadOnlyList<VideoCaptureAPIs> backends = BuildBackendOrder(settings.PreferredBackend);
        IReadOnlyList<CaptureProfile> wantedProfiles = BuildCaptureProfiles(settings);

        // Prima apertura alla medesima risoluzione del modello: evita risoluzioni punto-presa e backend
        // diversi per la stessa webcam, così il modello continua a corrispondere al sensore.
        if (TryOpenLocalDevice(
            settings.DeviceIndex,
            backends,
            wantedProfiles,
            3200,
            1,
            failures,
            out CameraOpenResult wantedResult))
        {
            return wantedResult;
        }

        IReadOnlyList<VideoCaptureAPIs> discoveryBackends = BuildDiscoveryBackendOrder(settings.PreferredBackend);
        IReadOnlyList<CaptureProfile> discoveryProfiles = new[]
        {
            new CaptureProfile(0, 0, 0, false, "impostazioni predefinite del driver")
        };

        // Il passaggio MSMF → DirectShow può lasciare Windows per un attimo senza la fotocamera aperta.
        // Diamo una pausa breve e facciamo una sola prova di recupero sul backend più compatibile.
        Thread.Sleep(220);
        if (TryOpenLocalDevice(
            settings.DeviceIndex,
            discoveryBackends,
            discoveryProfiles,
            2600,
            1,
            failures,
            out CameraOpenResult preferredRecoveryResult))
        {
            return preferredRecoveryResult;
        }

        // Ultimo tentativo: altri indici. Non pre-selezioniamo un indice diverso perché i label di Windows
        // possono essere ambigui; l'app deve preferire l'indice salvato quando possibile.
        foreach (int fallbackIndex in BuildFallbackDeviceIndices(settings.DeviceIndex))
        {
            if (TryOpenLocalDevice(
                fallbackIndex,
                discoveryBackends,
                discoveryProfiles,
                2200,
                1,
                failures,
                out CameraOpenResult fallbackResult))
            {
                return fallbackResult;
            }
        }

        throw new InvalidOperationException(BuildOpenFailureMessage(settings, failures));
    }

    /// <summary>
    /// Tries every profile against every backend and every open mode of that backend. It returns
    /// the first combination that produces a usable frame. On false, result is a null placeholder
    /// and must not be read.
    /// </summary>
    private static bool TryOpenLocalDevice(
        int deviceIndex,
        IReadOnlyList<VideoCaptureAPIs> backends,
        IReadOnlyList<CaptureProfile> profiles,
        int frameTimeoutMilliseconds,
        int requiredFrameCount,
        List<string> failures,
        out CameraOpenResult result)
    {
        result = null!;
        // A backend that could not open the device in any mode for one profile is skipped for the
        // remaining profiles, because changing the resolution cannot help if the device never
        // opened.
        HashSet<VideoCaptureAPIs> backendsWithoutStreams = [];

        foreach (CaptureProfile profile in profiles)
        {
            foreach (VideoCaptureAPIs backend in backends)
            {
                // Se il backend non riesce neppure ad aprire il dispositivo, non conviene ripetere
                // la stessa operazione per ogni risoluzione. Proviamo gli altri backend.
                if (backendsWithoutStreams.Contains(backend))
                {
                    continue;
                }

                bool deviceOpened = false;
                foreach (BackendOpenMode openMode in BuildBackendOpenModes(backend))
                {
                    VideoCapture? capture = null;
                    try
                    {
                        capture = new VideoCapture();
                        // A refused open continues to the next mode without the 90 ms pause below.
                        // The pause only follows an attempt that opened the device and then failed
                        // or threw.
                        if (!TryOpenCapture(capture, deviceIndex, backend, openMode))
                        {
                            // Indices are shown 1-based in the messages, so device 0 appears as
                            // "indice 1".
                            failures.Add($"indice {deviceIndex + 1} / {GetBackendName(backend)}{openMode.FailureSuffix}: apertura rifiutata");
                            SafeReleaseAndDispose(capture);
                            capture = null;
                            continue;
                        }

                        deviceOpened = true;
                        ApplyCaptureProfile(capture, profile, backend);

                        if (TryReadUsableFrame(capture, frameTimeoutMilliseconds, requiredFrameCount, out int width, out int height))
                        {
                            // Optical controls are only considered on DirectShow, and only when
                            // CanUseOpticalControls finds readable values.
                            bool canUseOpticalControls = backend == VideoCaptureAPIs.DSHOW && CanUseOpticalControls(capture);
                            VideoCapture openedCapture = capture;
                            capture = null;
                            result = new CameraOpenResult(
                                openedCapture,
                                backend,
                                GetBackendName(backend) + openMode.SuccessSuffix,
                                deviceIndex,
                                width,
                                height,
                                canUseOpticalControls);
                            return true;
                        }

                        failures.Add($"indice {deviceIndex + 1} / {GetBackendName(backend)}{openMode.FailureSuffix} / {profile.Label}: aperto ma senza fotogrammi validi");
                    }
                    catch (Exception ex)
                    {
                        failures.Add($"indice {deviceIndex + 1} / {GetBackendName(backend)}{openMode.FailureSuffix} / {profile.Label}: {ShortenError(ex.Message)}");
                    }
                    finally
                    {
                        if (capture is not null)
                        {
                            SafeReleaseAndDispose(capture);
                        }
                    }

                    // Breve tregua dopo una prova fallita: alcuni driver USB richiedono che il controllo precedente
                    // sia davvero terminato prima di accettare il backend o la risoluzione successiva.
                    Thread.Sleep(90);
                }

                if (!deviceOpened)
                {
                    backendsWithoutStreams.Add(backend);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Covers indices 0 to 15, excluding the preferred one, ordered by distance from it with the
    /// lower index first on ties. For example, preferred 2 gives 1, 3, 0, 4, 5, 6 and so on up to
    /// 15.
    /// </summary>
    private static IReadOnlyList<int> BuildFallbackDeviceIndices(int preferredIndex)
    {
        return Enumerable.Range(0, 16)
            .Where(index => index != preferredIndex)
            .OrderBy(index => Math.Abs(index - preferredIndex))
            .ThenBy(index => index)
            .ToArray();
    }

    private static IReadOnlyList<VideoCaptureAPIs> BuildDiscoveryBackendOrder(string preferredBackend)
    {
        if (string.Equals(preferredBackend, "dshow", StringComparison.OrdinalIgnoreCase))
        {
            return [VideoCaptureAPIs.DSHOW, VideoCaptureAPIs.MSMF, VideoCaptureAPIs.ANY];
        }

        return [VideoCaptureAPIs.MSMF, VideoCaptureAPIs.DSHOW, VideoCaptureAPIs.ANY];
    }

    /// <summary>
    /// MSMF gets two attempts that set the hardware-transform variable to "0" and then "1", but
    /// only when the variable is not already set. A value set by the user is left alone, and the
    /// single default mode is used.
    /// </summary>
    private static IReadOnlyList<BackendOpenMode> BuildBackendOpenModes(VideoCaptureAPIs backend)
    {
        if (backend != VideoCaptureAPIs.MSMF)
        {
            return [BackendOpenMode.Default];
        }

        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(MsmfHardwareTransformsVariable)))
        {
            return [BackendOpenMode.Default];
        }

        return
        [
            new BackendOpenMode("0", " · compatibilità", " (compatibilità)"),
            new BackendOpenMode("1", " · fallback Windows", " (fallback Windows)")
        ];
    }

    /// <summary>
    /// Only the MSMF modes that carry a value touch the environment. The previous value is restored
    /// in finally, even if Open throws. A previous null removes the variable again.
    /// </summary>
    private static bool TryOpenCapture(
        VideoCapture capture,
        int deviceIndex,
        VideoCaptureAPIs backend,
        BackendOpenMode openMode)
    {
        if (backend != VideoCaptureAPIs.MSMF || openMode.MsmfHardwareTransformsValue is null)
        {
            return capture.Open(deviceIndex, backend);
        }

        lock (MsmfOpenSync)
        {
            string? previous = Environment.GetEnvironmentVariable(MsmfHardwareTransformsVariable);
            try
            {
                Environment.SetEnvironmentVariable(
                    MsmfHardwareTransformsVariable,
                    openMode.MsmfHardwareTransformsValue);
                return capture.Open(deviceIndex, backend);
            }
            finally
            {
                Environment.SetEnvironmentVariable(MsmfHardwareTransformsVariable, previous);
            }
        }
    }

    /// <summary>
    /// The "msmf" setting is the only one that puts Media Foundation first. Both "dshow" and any
    /// other value start with DirectShow.
    /// </summary>
    private static IReadOnlyList<VideoCaptureAPIs> BuildBackendOrder(string preferredBackend)
    {
        if (string.Equals(preferredBackend, "msmf", StringComparison.OrdinalIgnoreCase))
        {
            return [VideoCaptureAPIs.MSMF, VideoCaptureAPIs.DSHOW, VideoCaptureAPIs.ANY];
        }

        if (string.Equals(preferredBackend, "dshow", StringComparison.OrdinalIgnoreCase))
        {
            return [VideoCaptureAPIs.DSHOW, VideoCaptureAPIs.MSMF, VideoCaptureAPIs.ANY];
        }

        return [VideoCaptureAPIs.DSHOW, VideoCaptureAPIs.MSMF, VideoCaptureAPIs.ANY];
    }

    /// <summary>
    /// Profiles are tried in the order they are added. A width, height or fps of 0 means
    /// ApplyCaptureProfile leaves that setting to the driver.
    /// </summary>
    private static IReadOnlyList<CaptureProfile> BuildCaptureProfiles(CameraProfileConfiguration settings)
    {
        List<CaptureProfile> profiles = [];
        // The keys remove duplicates. For example, with settings of 1280×720 at 30 fps, the fourth
        // and fifth profiles repeat the first and are skipped, so the same mode is not probed twice.
        HashSet<string> keys = new(StringComparer.Ordinal);

        void AddProfile(int width, int height, int fps, bool useMjpg, string label)
        {
            string key = $"{width}:{height}:{fps}:{useMjpg}";
            if (keys.Add(key))
            {
                profiles.Add(new CaptureProfile(width, height, fps, useMjpg, label));
            }
        }

        AddProfile(settings.CaptureWidth, settings.CaptureHeight, settings.CaptureFps, true, $"{settings.CaptureWidth}×{settings.CaptureHeight} {settings.CaptureFps} fps MJPG");
        AddProfile(settings.CaptureWidth, settings.CaptureHeight, settings.CaptureFps, false, $"{settings.CaptureWidth}×{settings.CaptureHeight} {settings.CaptureFps} fps");
        // Dopo aver provato il formato preferito, lasciamo al driver la scelta predefinita.
        AddProfile(0, 0, 0, false, "impostazioni predefinite del driver");
        AddProfile(settings.CaptureWidth, settings.CaptureHeight, 30, true, $"{settings.CaptureWidth}×{settings.CaptureHeight} 30 fps MJPG");
        AddProfile(1280, 720, 30, true, "1280×720 30 fps MJPG");
        AddProfile(1280, 720, 15, false, "1280×720 15 fps");
        AddProfile(640, 480, 30, false, "640×480 30 fps");
        return profiles;
    }

    /// <summary>
    /// The MJPG flag is acted on only for DirectShow. For other backends, an MJPG profile behaves
    /// like the same mode without it. Every property write swallows errors, so an unsupported
    /// property does not abort the attempt.
    /// </summary>
    private static void ApplyCaptureProfile(VideoCapture capture, CaptureProfile profile, VideoCaptureAPIs backend)
    {
        if (profile.UseMjpg && backend == VideoCaptureAPIs.DSHOW)
        {
            try
            {
                int fourcc = VideoWriter.FourCC("MJPG");
                capture.Set(VideoCaptureProperties.FourCC, fourcc);
            }
            catch { }
        }

        if (profile.Width > 0)
        {
            TrySet(capture, VideoCaptureProperties.FrameWidth, profile.Width);
        }

        if (profile.Height > 0)
        {
            TrySet(capture, VideoCaptureProperties.FrameHeight, profile.Height);
        }

        if (profile.Fps > 0)
        {
            TrySet(capture, VideoCaptureProperties.Fps, profile.Fps);
        }

        TrySetBufferSize(capture);
    }

    /// <summary>
    /// Reads until enough non-empty frames arrive or the timeout runs out, pausing 35 ms after
    /// every read. The required count is clamped to 1–3, so 0 still needs one frame. The width and
    /// height returned are those of the last usable frame.
    /// </summary>
    private static bool TryReadUsableFrame(
        VideoCapture capture,
        int timeoutMilliseconds,
        int requiredFrameCount,
        out int width,
        out int height)
    {
        width = 0;
        height = 0;
        Stopwatch timer = Stopwatch.StartNew();
        int totalUsable = 0;
        int requiredUsable = Math.Clamp(requiredFrameCount, 1, 3);

        while (timer.ElapsedMilliseconds < timeoutMilliseconds)
        {
            using Mat frame = new();
            if (TryReadFrame(capture, frame) && frame.Width > 0 && frame.Height > 0)
            {
                width = frame.Width;
                height = frame.Height;
                totalUsable++;

                if (totalUsable >= requiredUsable)
                {
                    return true;
                }
            }

            Thread.Sleep(35);
        }

        return false;
    }

    /// <summary>
    /// Tries Read first. If Read throws or yields an empty frame, it tries Grab plus Retrieve on
    /// channel 0, and any exception there counts as no frame.
    /// </summary>
    private static bool TryReadFrame(VideoCapture capture, Mat frame)
    {
        try
        {
            if (capture.Read(frame) && !frame.Empty())
            {
                return true;
            }
        }
        catch { }

        try
        {
            return capture.Grab() && capture.Retrieve(frame, 0) && !frame.Empty();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs until cancelled, superseded, or 40 reads in a row have failed. Every good frame
    /// refreshes the fps estimate and the size, and replaces the published frame.
    /// </summary>
    private void CaptureLoop(
        VideoCapture capture,
        CancellationToken cancellationToken,
        int generation,
        bool lockOpticalControls)
    {
        int failures = 0;
        int usableFrames = 0;
        // Starts as already locked when no locking was requested, so the locking block below is
        // skipped entirely.
        bool opticalControlsLocked = !lockOpticalControls;
        bool opticalControlsChanged = false;
        Stopwatch fpsTimer = Stopwatch.StartNew();
        long previousTimestamp = 0;

        try
        {
            while (!cancellationToken.IsCancellationRequested && generation == Volatile.Read(ref _generation))
            {
                Mat? candidate = null;

                try
                {
                    using Mat frame = new();
                    bool got = TryReadFrame(capture, frame);

                    if (!got || frame.Empty())
                    {
                        failures++;
                        // After six failures in a row, controls that this loop switched to manual
                        // are returned to automatic, in case the manual settings are why reads
                        // fail. This happens once, because the flag is then cleared.
                        if (opticalControlsChanged && failures == 6)
                        {
                            TryRestoreAutomaticOpticalControls(capture);
                            opticalControlsChanged = false;
                        }
                        // 40 failures, with a 35 ms wait after each, means at least about 1.4 s
                        // without a frame before the loop gives up. The message is only set if
                        // this loop is still current.
                        if (failures >= 40)
                        {
                            if (generation == Volatile.Read(ref _generation))
                            {
                                LastError = "Il flusso video non restituisce immagini. Controlla collegamento, permessi, risoluzione selezionata e che la camera non sia occupata da un'altra applicazione.";
                            }
                            break;
                        }

                        // Waits on the token instead of sleeping, so Stop ends the pause
                        // immediately.
                        if (cancellationToken.WaitHandle.WaitOne(35))
                        {
                            break;
                        }
                        continue;
                    }

                    if (generation != Volatile.Read(ref _generation))
                    {
                        break;
                    }

                    failures = 0;
                    usableFrames++;

                    // Locking waits for both 30 good frames and 2200 ms of runtime, so the values
                    // fixed are the ones the automatic controls have reached by then. It is tried
                    // only once, whether or not anything changed.
                    if (!opticalControlsLocked && usableFrames >= 30 && fpsTimer.ElapsedMilliseconds >= 2200)
                    {
                        opticalControlsChanged = TryLockOpticalControls(capture);
                        opticalControlsLocked = true;
                    }

                    long currentTimestamp = fpsTimer.ElapsedTicks;
                    if (previousTimestamp > 0)
                    {
                        // This is an exponential moving average with weight 0.15 on the newest
                        // interval. For example, with an estimate of 30 and a 0.05 s gap, the
                        // measured rate is 20 and the new estimate is 30·0.85 + 20·0.15 = 28.5.
                        // Gaps under 0.1 ms are ignored to avoid huge spikes.
                        double seconds = (currentTimestamp - previousTimestamp) / (double)Stopwatch.Frequency;
                        if (seconds > 0.0001)
                        {
                            double measured = 1.0 / seconds;
                            ActualFps = (ActualFps * 0.85) + (measured * 0.15);
                        }
                    }
                    previousTimestamp = currentTimestamp;

                    ActualWidth = frame.Width;
                    ActualHeight = frame.Height;
                    // A clone is published because frame is disposed by its using at the end of
                    // this iteration.
                    candidate = frame.Clone();

                    lock (_frameSync)
                    {
                        // Checked under the same lock that Stop uses to clear the frame, so a
                        // stale loop cannot publish after Stop.
                        if (generation != Volatile.Read(ref _generation))
                        {
                            candidate.Dispose();
                            break;
                        }

                        Mat? old = _latestFrame;
                        _latestFrame = candidate;
                        // Clearing candidate after the hand-off keeps the finally block from
                        // disposing the frame that is now published. The old frame is disposed
                        // inside the lock, so no reader is cloning it at that moment.
                        candidate = null;
                        _latestFrameSequence++;
                        old?.Dispose();
                    }
                }
                finally
                {
                    candidate?.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            if (generation == Volatile.Read(ref _generation))
            {
                LastError = "Acquisizione video interrotta: " + ex.Message;
            }
        }
        finally
        {
            // A stale loop leaves IsRunning alone, because it may already belong to a newer start.
            if (generation == Volatile.Read(ref _generation))
            {
                IsRunning = false;
            }
        }
    }

    /// <summary>
    /// Reports true if either the exposure pair or the focus pair reads back finite values within
    /// the thresholds checked here. Any exception from the driver counts as unsupported.
    /// </summary>
    private static bool CanUseOpticalControls(VideoCapture capture)
    {
        try
        {
            double exposure = capture.Get(VideoCaptureProperties.Exposure);
            double autoExposure = capture.Get(VideoCaptureProperties.AutoExposure);
            double focus = capture.Get(VideoCaptureProperties.Focus);
            double focusAuto = capture.Get(VideoCaptureProperties.AutoFocus);
            bool hasExposure = double.IsFinite(exposure) && double.IsFinite(autoExposure)
                && autoExposure >= 0.0 && exposure > -100000.0;
            bool hasFocus = double.IsFinite(focus) && double.IsFinite(focusAuto) && focus >= 0.0 && focusAuto >= 0.0;
            return hasExposure || hasFocus;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// For each control, the current automatic value is read first, then automatic mode is turned
    /// off, and then that value is written back, so the image should not jump. Manual mode is only
    /// written when the automatic flag reads above 0.5 and the value is finite. The result tells
    /// the loop whether anything needs restoring later.
    /// </summary>
    private static bool TryLockOpticalControls(VideoCapture capture)
    {
        bool changed = false;

        try
        {
            double focusAuto = capture.Get(VideoCaptureProperties.AutoFocus);
            double focus = capture.Get(VideoCaptureProperties.Focus);
            if (double.IsFinite(focusAuto) && focusAuto > 0.5 &&
                double.IsFinite(focus) && focus >= 0.0 &&
                capture.Set(VideoCaptureProperties.AutoFocus, 0.0))
            {
                capture.Set(VideoCaptureProperties.Focus, focus);
                changed = true;
            }
        }
        catch { }

        try
        {
            double autoExposure = capture.Get(VideoCaptureProperties.AutoExposure);
            double exposure = capture.Get(VideoCaptureProperties.Exposure);
            if (double.IsFinite(autoExposure) && autoExposure > 0.5 &&
                double.IsFinite(exposure) &&
                capture.Set(VideoCaptureProperties.AutoExposure, 0.25))
            {
                capture.Set(VideoCaptureProperties.Exposure, exposure);
                changed = true;
            }
        }
        catch { }

        return changed;
    }

    /// <summary>
    /// Each property is set in its own try, so a failure on focus does not skip exposure. The
    /// values written are the ones this code uses for automatic mode.
    /// </summary>
    private static void TryRestoreAutomaticOpticalControls(VideoCapture capture)
    {
        try
        {
            capture.Set(VideoCaptureProperties.AutoFocus, 1.0);
        }
        catch { }

        try
        {
            capture.Set(VideoCaptureProperties.AutoExposure, 0.75);
        }
        catch { }
    }

    /// <summary>
    /// Asks the backend to queue at most one frame. Backends that do not support the property are
    /// ignored through TrySet.
    /// </summary>
    private static void TrySetBufferSize(VideoCapture capture)
    {
        TrySet(capture, VideoCaptureProperties.BufferSize, 1);
    }

    private static void TrySet(VideoCapture capture, VideoCaptureProperties property, double value)
    {
        try { capture.Set(property, value); } catch { }
    }

    /// <summary>
    /// Release and Dispose are guarded separately, so a failing Release still lets Dispose run.
    /// </summary>
    private static void SafeReleaseAndDispose(VideoCapture capture)
    {
        try { capture.Release(); } catch { }
        try { capture.Dispose(); } catch { }
    }

    /// <summary>
    /// These are display names for messages and ActualBackend. Unlisted backends fall back to the
    /// enum name.
    /// </summary>
    private static string GetBackendName(VideoCaptureAPIs backend)
    {
        return backend switch
        {
            VideoCaptureAPIs.DSHOW => "DirectShow",
            VideoCaptureAPIs.MSMF => "Media Foundation",
            VideoCaptureAPIs.FFMPEG => "FFmpeg",
            VideoCaptureAPIs.ANY => "automatico",
            _ => backend.ToString()
        };
    }

    /// <summary>
    /// Only DirectShow and Media Foundation are distinguished. FFmpeg and the automatic backend
    /// both map to "auto".
    /// </summary>
    private static string GetBackendKind(VideoCaptureAPIs backend)
    {
        return backend switch
        {
            VideoCaptureAPIs.DSHOW => "dshow",
            VideoCaptureAPIs.MSMF => "msmf",
            _ => "auto"
        };
    }

    /// <summary>
    /// When there are more than 12 notes, it keeps the first 4 and the last 8. For example, 20
    /// notes become entries 1–4 and 13–20, joined with "; ".
    /// </summary>
    private static string BuildOpenFailureMessage(
        CameraProfileConfiguration settings,
        IReadOnlyCollection<string>? failures = null)
    {
        string header;
        if (string.Equals(settings.SourceKind, "network", StringComparison.OrdinalIgnoreCase))
        {
            header = "Impossibile aprire il flusso di rete. Controlla l'indirizzo MJPEG/RTSP, la rete locale e che il telefono stia trasmettendo.";
        }
        else
        {
            // When no device name is set, a 1-based label is used, so index 0 becomes "fotocamera
            // 1".
            string name = string.IsNullOrWhiteSpace(settings.DeviceName)
                ? $"fotocamera {settings.DeviceIndex + 1}"
                : settings.DeviceName;
            header = $"Impossibile aprire " + name + ". Controlla i permessi fotocamera di Windows e chiudi Fotocamera, Teams, browser e applicazioni che potrebbero usarla.";
        }

        if (failures is null || failures.Count == 0)
        {
            return header;
        }

        IEnumerable<string> selected = failures.Count > 12
            ? failures.Take(4).Concat(failures.TakeLast(8))
            : failures;
        string details = string.Join("; ", selected);
        return header + " Tentativi eseguiti: " + details + ".";
    }

    /// <summary>
    /// Line breaks become spaces, so a driver message fits on one line of the joined report. Text
    /// over 120 characters is cut to 120 and an ellipsis is added.
    /// </summary>
    private static string ShortenError(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return "errore del driver";
        }

        string cleaned = message.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return cleaned.Length <= 120 ? cleaned : cleaned[..120] + "…";
    }

    /// <summary>
    /// Describes one way of opening a backend. Default has a null value, which means TryOpenCapture
    /// does not touch the environment. The suffixes are appended to the backend name in the success
    /// text and in the failure notes.
    /// </summary>
    private readonly struct BackendOpenMode
    {
        public static BackendOpenMode Default { get; } = new(
            null,
            string.Empty,
            string.Empty);

        public BackendOpenMode(
            string? msmfHardwareTransformsValue,
            string successSuffix,
            string failureSuffix)
        {
            MsmfHardwareTransformsValue = msmfHardwareTransformsValue;
            SuccessSuffix = successSuffix;
            FailureSuffix = failureSuffix;
        }

        public string? MsmfHardwareTransformsValue { get; }
        public string SuccessSuffix { get; }
        public string FailureSuffix { get; }
    }

    /// <summary>
    /// Carries the capture, which the receiver now owns and must release, together with what the
    /// probe learned. The frame size comes from a real frame, and DeviceIndex is -1 for network
    /// streams.
    /// </summary>
    private sealed class CameraOpenResult
    {
        public CameraOpenResult(
            VideoCapture capture,
            VideoCaptureAPIs backend,
            string backendName,
            int deviceIndex,
            int frameWidth,
            int frameHeight,
            bool canUseOpticalControls = false)
        {
            Capture = capture;
            Backend = backend;
            BackendName = backendName;
            DeviceIndex = deviceIndex;
            FrameWidth = frameWidth;
            FrameHeight = frameHeight;
            CanUseOpticalControls = canUseOpticalControls;
        }

        public VideoCapture Capture { get; }
        public VideoCaptureAPIs Backend { get; }
        public string BackendName { get; }
        public int DeviceIndex { get; }
        public int FrameWidth { get; }
        public int FrameHeight { get; }
        public bool CanUseOpticalControls { get; }
    }

    /// <summary>
    /// One capture mode to request. Zero width, height or fps means that value is not set, and
    /// UseMjpg only matters on DirectShow.
    /// </summary>
    private readonly struct CaptureProfile
    {
        public CaptureProfile(int width, int height, int fps, bool useMjpg, string label)
        {
            Width = width;
            Height = height;
            Fps = fps;
            UseMjpg = useMjpg;
            Label = label;
        }

        public int Width { get; }
        public int Height { get; }
        public int Fps { get; }
        public bool UseMjpg { get; }
        public string Label { get; }
    }
}
