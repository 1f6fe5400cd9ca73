/*
 * Suspends the frame guide laser before a frame run, writes crash-recovery snapshots of the
 * workspace, starts LiveCanvas remote laser jobs and streams G-code to a GRBL controller. The
 * guide-laser step sends M5 and, if the controller does not confirm it, closes the GRBL session
 * and resets guide state so the frame is blocked. Snapshot writes are serialized by a semaphore:
 * the envelope is built on the calling thread, written on a worker thread, and then checked
 * against an epoch and a change counter to decide whether it still counts and whether another
 * write is pending. The remote start runs a chain of checks, each reporting its failure to the
 * requesting session, before handing regenerated G-code to a detached multi-laser job.
 * StreamGCodeToLaserAsync builds a LaserJobRequest from the connection, machine settings and UI
 * preferences, runs it, and turns a failed result into an exception.
 */
using System;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using Mitania.Licensing;
using Mitania.Localization;
using Mitania.LiveCanvas;

using WpfFormsApp = System.Windows.Forms;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns false only when the M5 command is not confirmed; the caller must then not run
        /// the frame.
        /// </summary>
        private async Task<bool> SuspendMainFrameGuideLaserForFrameAsync(LaserJobOptions options)
        {
            // A null checkbox counts as unchecked, so with no active flag there is nothing to
            // suspend and the frame may proceed.
            if (!_mainFrameGuideLaserActive && MainJobFrameGuideLaserCheckBox?.IsChecked != true)
            {
                return true;
            }
            // From here the guide laser counts as active even if only the checkbox was checked, so
            // the failure reset and the UI toggle below work on a consistent state.
            _mainFrameGuideLaserActive = true;
            // M5 is the GRBL laser-off command; whether homing runs on connect follows the job
            // options.
            bool confirmed = await SendManualLaserCommandAsync(options, "M5", "Laser frame sospeso durante la cornice", false, false, ShouldHomeOnConnectForLaserJob(options), true, null);
            if (!confirmed)
            {
                // Closing the session and clearing guide state on an unconfirmed M5 means the
                // frame is never run while the guide laser may still be on.
                GrblConnectionSessionManager.CloseCurrent();
                ResetMainFrameGuideLaserState();
                LocalizedMessageBox.Show("Vectorforge non ha potuto confermare lo spegnimento temporaneo del laser frame. La cornice è stata bloccata per sicurezza.", "Laser frame", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            // Keeps the serial link from being closed for idleness between this suspension and the
            // frame that follows.
            GrblConnectionSessionManager.SetSerialIdleCloseSuppressed(true);
            SetMainFrameGuideLaserToggleUi(true);
            AppendMainLaserLog("Laser frame spento temporaneamente per eseguire la cornice.");
            return true;
        }

        /// <summary>
        /// With force set, the snapshot ignores ongoing user interaction, and a busy gate also
        /// reschedules the maximum timer so the forced write is retried.
        /// </summary>
        private async Task WriteRecoverySnapshotAsync(bool force)
        {
            // Nothing is written while tracking is off, suppressed, or when no change is pending.
            if (!_recoveryTrackingEnabled || !_recoveryWritePending || _suppressRecoveryTracking)
            {
                return;
            }
            // During user interaction the write is deferred by the retry delay instead of
            // capturing a half-edited project.
            if (!force && IsProjectInteractionActiveForRecovery())
            {
                RestartRecoveryIdleTimer(RecoveryInteractionRetryDelay);
                return;
            }
            // WaitAsync(0) only tries the gate; if another write holds it, this call reschedules
            // rather than queueing behind it.
            if (!await _recoveryWriteGate.WaitAsync(0))
            {
                RestartRecoveryIdleTimer(RecoveryInteractionRetryDelay);
                if (force)
                {
                    RestartRecoveryMaximumTimer(RecoveryInteractionRetryDelay);
                }
                return;
            }
            try
            {
                // The inner try handles write failures; the outer finally releases the gate on
                // every path, including the early return for a missing session directory.
                try
                {
                    string sessionDirectory = _currentRecoverySessionDirectory;
                    if (string.IsNullOrWhiteSpace(sessionDirectory))
                    {
                        return;
                    }
                    // Version and epoch are captured before the project is built, so later
                    // comparisons reveal edits or session changes that happened during the write.
                    long snapshotChangeVersion = Volatile.Read(ref _recoveryChangeVersion);
                    var capturedEpoch = Volatile.Read(ref _recoveryEpoch);
                    // The project data is captured on the calling thread; only the file write
                    // below is moved to the thread pool.
                    var project = CreateWorkspaceProjectData();
                    var envelope = new RecoveryEnvelope
                    {
                        FormatVersion = 1,
                        ApplicationVersion = GetCurrentProductVersion(),
                        SavedAtUtc = DateTime.UtcNow,
                        OriginalProjectPath = _currentProjectFilePath ?? _recoveredOriginalProjectPath,
                        ChangeVersion = snapshotChangeVersion,
                        Project = project
                    };
                    // A null path means nothing was written; the epoch is passed so the core write
                    // sees the same session generation.
                    string writtenPath = await Task.Run(() => WriteRecoverySnapshotCore(sessionDirectory, envelope, capturedEpoch));
                    // If the epoch moved during the write, the result belongs to an older session
                    // and is dropped without touching pending state.
                    if (writtenPath == null || capturedEpoch != Volatile.Read(ref _recoveryEpoch))
                    {
                        return;
                    }
                    // A written snapshot means the session now has unsaved recovery data, so the
                    // safe marker is removed.
                    RemoveCurrentSessionSafeMarker();
                    // Stale sessions are cleaned once, after the first successful snapshot
                    // following the flag being set.
                    if (_deleteStaleRecoverySessionsAfterNextSnapshot)
                    {
                        DeleteStaleRecoverySessions();
                        _deleteStaleRecoverySessionsAfterNextSnapshot = false;
                    }
                    bool interactionActive = IsProjectInteractionActiveForRecovery();
                    // Example: version 7 captured, an edit during the write raises it to 8; the
                    // comparison fails, so the write stays pending and both timers restart to
                    // capture version 8.
                    if (snapshotChangeVersion == Volatile.Read(ref _recoveryChangeVersion) && !interactionActive)
                    {
                        _recoveryWritePending = false;
                        _recoveryLastChangeUtc = DateTime.MinValue;
                        _recoveryMaximumTimer?.Stop();
                    }
                    else
                    {
                        _recoveryWritePending = true;
                        RestartRecoveryIdleTimer(RecoveryInteractionRetryDelay);
                        RestartRecoveryMaximumTimer(GetRecoveryMaximumInterval());
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged, not rethrown; the write stays pending and both timers
                    // retry after five seconds.
                    _recoveryWritePending = true;
                    RestartRecoveryIdleTimer(TimeSpan.FromSeconds(5));
                    RestartRecoveryMaximumTimer(TimeSpan.FromSeconds(5));
                    LogRecoveryFailure("Salvataggio automatico", ex);
                }
            }
            finally
            {
                _recoveryWriteGate.Release();
            }
        }

        /// <summary>
        /// The fingerprint comes from the remote confirmation and must match the job as regenerated
        /// now; every outcome is reported to the session that asked.
        /// </summary>
        private async Task StartLiveCanvasRemoteLaserJobAsync(string expectedFingerprint)
        {
            // The session is captured up front so notifications reach the requester even if the
            // current LiveCanvas session changes during the awaits below.
            LiveCanvasSession requestingSession = _liveCanvasSession;
            try
            {
                if (_automaticHomingAttemptInProgress || BlockLaserActionWhileAutomaticHoming("l'avvio remoto LiveCanvas"))
                {
                    requestingSession?.NotifyLaserStartOutcome(success: false, "Avvio remoto bloccato: homing automatico in corso.");
                    return;
                }
                if (_mainLaserJobRunning || ActiveMultiLaserWorkspace?.Job.Running == true)
                {
                    requestingSession?.NotifyLaserStartOutcome(success: false, "Avvio remoto bloccato: il workspace attivo ha già una lavorazione in corso.");
                    return;
                }
                if (!await EnsureLicensedForLaserOutputAsync("Avvio remoto LiveCanvas"))
                {
                    requestingSession?.NotifyLaserStartOutcome(success: false, "Avvio remoto bloccato dalla licenza laser.");
                    return;
                }
                LaserJobOptions options = GatherMainLaserJobOptions();
                // Starting from the current head position needs local confirmation of where the
                // head physically is, so it is refused remotely.
                if (options.StartMode == LaserJobStartMode.CurrentPosition)
                {
                    requestingSession?.NotifyLaserStartOutcome(success: false, "Avvio remoto bloccato con Posizione attuale. Avvia localmente per confermare la posizione fisica della testa.");
                    return;
                }
                if (!TryValidateLaserJobOriginForExecution(options, out var message))
                {
                    requestingSession?.NotifyLaserStartOutcome(success: false, Loc.F("Avvio remoto bloccato: {0}", Loc.T(message)));
                    return;
                }
                LaserJobSummary summary = BuildLaserJobSummary(true);
                // An empty job or a missing port name ends the request before any machine command
                // is sent.
                if (summary.Paths.Count == 0 || string.IsNullOrWhiteSpace(options.PortName))
                {
                    requestingSession?.NotifyLaserStartOutcome(success: false, "Avvio remoto annullato: lavoro vuoto o porta COM non selezionata.");
                    return;
                }
                // An out-of-bounds job blocks only when the preference says to block; otherwise it
                // proceeds.
                if (!ValidateMainLaserJobInsideMachineArea(summary, options, out var machineAreaMessage) && ShouldBlockOutsideMachineArea())
                {
                    requestingSession?.NotifyLaserStartOutcome(success: false, Loc.F("Avvio remoto bloccato: {0}", Loc.T(machineAreaMessage)));
                    return;
                }
                // On a preview mismatch the panel is refreshed so the local UI shows the current
                // state.
                if (!ValidateLaserPreviewAgainstCurrentJob(summary, out var previewMessage))
                {
                    requestingSession?.NotifyLaserStartOutcome(success: false, Loc.F("Avvio remoto bloccato: {0}", Loc.T(previewMessage)));
                    RefreshMainLaserJobPanel();
                    return;
                }
                // When the options require a frame test, it must have been run locally first.
                if (IsFrameMandatoryForLaserJob(options) && !_mainLaserFrameExecuted)
                {
                    requestingSession?.NotifyLaserStartOutcome(success: false, "Avvio remoto bloccato: esegui prima il test cornice locale.");
                    return;
                }
                if (!await EnsureMainFrameGuideLaserOffBeforeOperationAsync("avviare la lavorazione LiveCanvas"))
                {
                    requestingSession?.NotifyLaserStartOutcome(success: false, "Avvio remoto bloccato: spegnimento del laser guida non confermato.");
                    return;
                }
                if (!await VerifyAbsoluteCoordinateSystemReadbackAsync(options, "avviare la lavorazione LiveCanvas"))
                {
                    requestingSession?.NotifyLaserStartOutcome(success: false, "Avvio remoto bloccato: piano coordinate assolute G54 non verificato.");
                    return;
                }
                // G-code is rebuilt from the current state and fingerprinted with the options, so
                // any change to project or settings after confirmation gives a different
                // fingerprint.
                var gcode = BuildLaserGCode(options, summary);
                var currentFingerprint = ComputeLiveCanvasJobFingerprint(gcode, options);
                // An empty expected fingerprint always rejects; the byte comparison is
                // constant-time.
                if (string.IsNullOrWhiteSpace(expectedFingerprint) || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expectedFingerprint), Encoding.UTF8.GetBytes(currentFingerprint)))
                {
                    requestingSession?.NotifyLaserStartOutcome(success: false, "Avvio remoto bloccato: il progetto o le impostazioni laser sono cambiati dopo la conferma.");
                    return;
                }
                var laserSafetyPreflightReport = BuildMainLaserSafetyPreflightReport(summary, options, gcode);
                var generatedGCodeComparisonReport = BuildGeneratedGCodeComparisonReport(summary, options, gcode);
                AppendMainLaserLog("Avvio richiesto da Vectorforge Remote.");
                // Both reports are logged before the error check so the log shows why a start was
                // refused.
                AppendMainLaserLog(FormatLaserPreflightReport(laserSafetyPreflightReport, true));
                AppendMainLaserLog(FormatGeneratedGCodeComparisonReport(generatedGCodeComparisonReport, true));
                if (laserSafetyPreflightReport.HasErrors || generatedGCodeComparisonReport.HasErrors)
                {
                    requestingSession?.NotifyLaserStartOutcome(success: false, "Avvio remoto bloccato dai controlli finali G-code.");
                    return;
                }
                ReleaseGrblConsoleSerialForLaserUse("lavorazione LiveCanvas");
                // Homing is checked again here because it could have started during the awaits
                // above.
                if (BlockLaserActionWhileAutomaticHoming("l'avvio remoto LiveCanvas"))
                {
                    requestingSession?.NotifyLaserStartOutcome(success: false, "Avvio remoto bloccato: homing automatico in corso.");
                    return;
                }
                var laserJobTimeEstimate = EstimateMainLaserDurationDetailed(options, summary);
                var mainLaserRuntimeEstimateProfile = BuildMainLaserRuntimeEstimateProfile(options, gcode, laserJobTimeEstimate);
                var totalTime = mainLaserRuntimeEstimateProfile.DetailedEstimate.TotalTime;
                // The recovery session may be null; that blocks the start only when
                // interrupted-job recovery is enabled.
                var recoverySession = CreateLaserJobRecoverySession(gcode, options, totalTime, "Vectorforge Remote", false, false);
                if (_uiPreferences.LaserInterruptedRecoveryEnabled && recoverySession is null)
                {
                    requestingSession?.NotifyLaserStartOutcome(success: false, "Avvio remoto bloccato: diario di sicurezza non disponibile.");
                    return;
                }
                var activeMultiLaserWorkspace = ActiveMultiLaserWorkspace;
                // The job needs an active multi-laser workspace and runs detached from it, so
                // switching workspace does not stop it.
                if (activeMultiLaserWorkspace == null || !TryStartDetachedMultiLaserJob(options, gcode, totalTime, mainLaserRuntimeEstimateProfile, recoverySession))
                {
                    requestingSession?.NotifyLaserStartOutcome(success: false, "Avvio remoto non riuscito: macchina o workspace occupato.");
                    return;
                }
                // Success is reported before waiting; awaiting the runner task then delays the
                // finished notice until the job ends.
                requestingSession?.NotifyLaserStartOutcome(success: true, "Lavorazione avviata da Vectorforge Remote. Puoi cambiare workspace senza interromperla.");
                var runnerTask = activeMultiLaserWorkspace.Job.RunnerTask;
                if (runnerTask != null)
                {
                    await runnerTask;
                }
                requestingSession?.NotifyLaserFinished("Lavorazione Vectorforge Remote terminata.");
            }
            catch (Exception ex)
            {
                // Any exception, including one from the running job, is logged, ends a main run
                // that is still flagged as running, and is reported as finished with an error.
                AppendMainLaserLog("Errore LiveCanvas: " + ex.Message);
                if (_mainLaserJobRunning)
                {
                    FinishMainLaserRun("Errore LiveCanvas");
                }
                requestingSession?.NotifyLaserFinished(Loc.F("Errore lavorazione LiveCanvas: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Throws OperationCanceledException when the user stopped the job and IOException for
        /// other failures; a runtime context supplies per-session machine settings and callbacks in
        /// place of the main window's.
        /// </summary>
        private async Task StreamGCodeToLaserAsync(
            GrblConnectionConfiguration connection,
            string gcode,
            string machineProfile,
            bool homeOnConnect,
            bool abortAfterPerformedHoming,
            bool allowSingleRetry,
            bool fastManualCommand,
            bool keepConnectionOpen,
            bool reuseVerifiedConnection,
            bool preserveLaserStateAtEnd,
            Func<bool> shouldStop,
            Action<string> log,
            Action<string> controllerResponseReceived,
            Action<string> gcodeLog,
            bool mirrorFullStreamToUi,
            bool useConfiguredStreaming,
            bool enablePause,
            bool waitForPhysicalCompletion,
            LaserJobRecoverySession recoverySession,
            LaserStreamRuntimeContext runtimeContext)
        {
            // Fast manual commands need the machine-movement feature; everything else needs laser
            // output.
            if (!await EnsureFeatureAvailableAsync(fastManualCommand ? ProductFeature.MachineMovement : ProductFeature.LaserOutput, fastManualCommand ? "Movimento macchina" : "Invio al laser"))
            {
                throw new InvalidOperationException("Funzione non disponibile con la licenza corrente.");
            }
            ArgumentNullException.ThrowIfNull(connection, "connection");
            _appConfig.Normalize();
            connection = connection.Clone();
            connection.Normalize();
            // Without a runtime context the caller is not a multi-laser session, so a machine
            // already used by one is refused.
            if (runtimeContext is null && IsMultiLaserSessionRunning(connection.SessionKey))
            {
                throw new InvalidOperationException(Loc.F("La macchina {0} è occupata da una lavorazione Multi-Laser. Arresta o completa quel lavoro prima di inviare altri comandi.", connection.DisplayName));
            }
            // Machine settings come from the runtime context when given, else from the application
            // config.
            var machineConfiguration = runtimeContext?.Machine?.Clone() ?? _appConfig.Machine.Clone();
            machineConfiguration.Normalize();
            var laserJobRunner = new LaserJobRunner();
            // Confirmed progress is shown in the UI only for configured streaming.
            bool updateConfirmedProgressInUi = useConfiguredStreaming;
            var streamCallbacks = new MainLaserStreamCallbacks { owner = this, recoverySession = recoverySession, runtimeContext = runtimeContext, updateConfirmedProgressInUi = updateConfirmedProgressInUi, mirrorFullStreamToUi = mirrorFullStreamToUi, gcodeLog = gcodeLog };
            // Serial connections use port name and baud rate; network ones use the host and baud
            // 0. A non-positive timeout becomes 12000 ms, then is clamped: 500 ms would become
            // 2000 for responses and 3000 for handshake. Configured streaming forces abort after
            // homing and uses the streaming preferences; otherwise Compatible mode with automatic
            // RX sizing. Progress, pause and checkpoint callbacks are set only when something
            // consumes them.
            var request = new LaserJobRequest
            {
                Connection = connection,
                PortName = ((connection.Kind == GrblConnectionKind.Serial) ? connection.SerialPortName : connection.NetworkHost),
                BaudRate = ((connection.Kind == GrblConnectionKind.Serial) ? connection.BaudRate : 0),
                GCode = gcode,
                MachineProfile = machineProfile,
                LaserType = machineConfiguration.LaserType,
                ExpectedMaxSValue = machineConfiguration.MaxSValue,
                RequireFirmwareSettingsValidation = LaserSpeedUnits.IsCo2(machineConfiguration.LaserType) && machineConfiguration.RequireCo2FirmwareValidation,
                HomeOnConnect = homeOnConnect,
                AbortAfterPerformedHoming = (abortAfterPerformedHoming || useConfiguredStreaming),
                HomingPerformed = (runtimeContext?.HomingPerformed ?? new Action(HandleHomingPerformedDuringLaserStream)),
                AllowSingleRetry = allowSingleRetry,
                FastManualCommand = fastManualCommand,
                KeepConnectionOpen = keepConnectionOpen,
                ReuseVerifiedConnection = reuseVerifiedConnection,
                PreserveLaserStateAtEnd = preserveLaserStateAtEnd,
                ShouldStop = shouldStop,
                UserLog = log,
                ControllerResponseReceived = controllerResponseReceived,
                MirrorFullStreamToTechnicalLog = mirrorFullStreamToUi,
                ResponseTimeoutMs = Math.Clamp((machineConfiguration.GrblResponseTimeoutMs > 0) ? machineConfiguration.GrblResponseTimeoutMs : 12000, 2000, 120000),
                HandshakeTimeoutMs = Math.Clamp((machineConfiguration.GrblHandshakeTimeoutMs > 0) ? machineConfiguration.GrblHandshakeTimeoutMs : 12000, 3000, 120000),
                StreamingMode = (useConfiguredStreaming ? _uiPreferences.GCodeStreamingMode : GrblStreamingMode.Compatible),
                RxBufferSizeMode = (useConfiguredStreaming ? _uiPreferences.GCodeRxBufferSizeMode : GrblRxBufferSizeMode.Automatic),
                ManualRxBufferBytes = Math.Clamp(_uiPreferences.GCodeManualRxBufferBytes, 32, 4096),
                RxBufferSafetyMarginBytes = Math.Clamp(_uiPreferences.GCodeRxSafetyMarginBytes, 0, 256),
                MaximumInFlightLines = Math.Clamp(_uiPreferences.GCodeMaximumInFlightLines, 1, 256),
                DetailedBufferLog = (useConfiguredStreaming && _uiPreferences.GCodeDetailedBufferLog),
                ShouldPause = (runtimeContext?.ShouldPause ?? (enablePause ? new Func<bool>(() => streamCallbacks.IsPauseRequested()) : null)),
                PauseStateChanged = (runtimeContext?.PauseStateChanged ?? (enablePause ? new Action<bool, string>((paused, message) => streamCallbacks.OnPauseStateChanged(paused, message)) : null)),
                ProgressChanged = ((recoverySession != null || updateConfirmedProgressInUi || runtimeContext?.ProgressChanged != null) ? new Action<LaserJobProgressInfo>(progress => streamCallbacks.OnProgress(progress)) : null),
                SafeCheckpointReached = ((recoverySession == null) ? null : new Action<LaserJobSafeCheckpointInfo, int>((checkpoint, confirmedLine) => streamCallbacks.OnSafeCheckpoint(checkpoint, confirmedLine))),
                SafeCheckpoints = (recoverySession?.Checkpoints ?? Array.Empty<LaserJobSafeCheckpointInfo>()),
                WaitForMachineIdleBeforeSuccess = (waitForPhysicalCompletion || recoverySession?.RequiresPhysicalCompletionWait == true),
                TechnicalLog = new Action<string>(line => streamCallbacks.OnLogMessage(line))
            };
            // ConfigureAwait(false) lets the code below continue off the UI thread.
            LaserJobResult result = await laserJobRunner.RunAsync(request).ConfigureAwait(continueOnCapturedContext: false);
            if (!result.Success)
            {
                // A user stop becomes cancellation; other failures become IOException with the
                // runner's message or a default text.
                if (result.StoppedByUser)
                {
                    throw new OperationCanceledException(result.Message);
                }
                throw new IOException(string.IsNullOrWhiteSpace(result.Message) ? "Invio G-code non riuscito." : result.Message);
            }
            // The stream log path is reported only when the runner produced one.
            if (!string.IsNullOrWhiteSpace(result.LogFilePath))
            {
                log("Log completo stream GRBL: " + result.LogFilePath);
            }
        }
    }
}
