using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Mitania;

/// <summary>
/// Plays a G-code file over a GRBL or grblHAL connection: USB/serial or local network when the
/// connection is configured as a network connection.
/// </summary>
/// <remarks>
/// It opens the configured connection, waits for normal GRBL initialisation, then sends the
/// G-code one line at a time and waits for an 'ok' or 'error:' response before sending the next.
///
/// The classic bufferless serial mode waits for an 'ok' after every line. The optional buffered mode
/// tracks GRBL RX usage from the controller information, keeps several committed lines in flight and
/// processes responses in FIFO order. Timeouts and hard alarms immediately stop the stream without
/// automatic resend or reordering.
/// </remarks>
public sealed class SerialGCodeStreamer
{
    private const byte GrblSafetyDoorRealtimeCommand = 0x84;
    private const int SafePauseConfirmationTimeoutMs = 4000;

    public async Task<LaserJobResult> StreamAsync(LaserJobRequest request, string logFilePath, CancellationToken cancellationToken)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));

        GrblConnectionConfiguration connectionConfiguration = request.ResolveConnection();
        if (!connectionConfiguration.IsConfigured) throw new InvalidOperationException(connectionConfiguration.ValidationError);

        var lines = ParseGCodeLines(request.GCode);
        // JobId and JobKind are filled in on the request itself, so failure reports built later
        // use the same values.
        if (string.IsNullOrWhiteSpace(request.JobId)) request.JobId = LaserJobReportService.CreateJobId();
        if (string.IsNullOrWhiteSpace(request.JobKind)) request.JobKind = "Lavorazione laser";
        var jobStartedAtUtc = DateTimeOffset.UtcNow;

        // Riassociamo anche i file diagnostici lasciati da blocchi precedenti.
        _ = Task.Run(async () => await LaserJobReportService.ProcessPendingReportsAsync(new Mitania.Licensing.LicenseManager()).ConfigureAwait(false));
        var stopwatch = Stopwatch.StartNew();
        bool laserOffAlreadySent = false;
        int sent = 0;
        double currentX = 0;
        double currentY = 0;
        double currentFeed = 0;
        bool previousLineWasMotion = false;
        var recentSentLines = new Queue<string>();
        var recentResponses = new Queue<string>();
        string lastAttemptedLine = string.Empty;
        int lastAttemptedLineNumber = 0;
        string controllerInformationText = string.Empty;
        // The millisecond timestamp plus 8 hex characters of a GUID keep report names unique for
        // jobs started in the same millisecond.
        string failureReportPath = Path.Combine(Path.GetDirectoryName(logFilePath) ?? AppContext.BaseDirectory, "mitania_grbl_fail_report_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt");
        Directory.CreateDirectory(Path.GetDirectoryName(logFilePath) ?? AppContext.BaseDirectory);
        await using var writer = new StreamWriter(logFilePath, append: false, Encoding.UTF8);
        GrblConnectionLease? connectionLease = null;
        IGrblConnection? activePort = null;

        await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; Mitania GRBL stream log");
        await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; Collegamento: {connectionConfiguration.DisplayName}");
        await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; Righe G-code: {lines.Count}");
        await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; Modalità streaming richiesta: {request.StreamingMode}");
        await writer.FlushAsync();

        try
        {
            connectionLease = await GrblConnectionSessionManager.AcquireAsync(connectionConfiguration, cancellationToken, request.KeepConnectionOpen).ConfigureAwait(false);
            IGrblConnection port = connectionLease.Connection;
            activePort = port;
            string openedMessage = connectionLease.Reused
                ? "Sessione macchina esistente riutilizzata: " + connectionConfiguration.DisplayName + "."
                : "Collegamento aperto: " + connectionConfiguration.DisplayName + ".";
            request.UserLog?.Invoke(openedMessage);
            request.TechnicalLog?.Invoke("; Log completo stream GRBL: " + logFilePath);
            await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; {openedMessage}");
            await writer.FlushAsync();

            // A reused session that was already verified skips the probe, but only for fast manual
            // commands or when the caller asks to reuse a verified connection.
            bool reusedVerifiedInteractiveSession = connectionLease.Reused && (request.FastManualCommand || request.ReuseVerifiedConnection) && GrblConnectionSessionManager.IsControllerVerifiedConnection(port);
            if (request.RequireMachineHandshake && !reusedVerifiedInteractiveSession)
            {
                MachineProbeResult probe = ProbeMachine(port, request.HandshakeTimeoutMs, cancellationToken);
                string probeRawText = probe.RawText ?? string.Empty;
                controllerInformationText = probeRawText;
                await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; Probe macchina: {(probe.Detected ? "OK" : "NON RILEVATA")}");
                if (!string.IsNullOrWhiteSpace(probeRawText)) await WriteSerialResponseAsync(writer, probeRawText, request, true).ConfigureAwait(false);

                if (!probe.Detected)
                {
                    // An unverified controller must not keep its lease, so the next acquire opens
                    // a fresh connection and probes again.
                    GrblConnectionSessionManager.MarkControllerUnverified(port);
                    connectionLease.Invalidate();
                    // ACTIVE_CLIENT in the probe reply means another network client already holds
                    // the controller, which gets its own user message.
                    bool controllerBusy = probeRawText.Contains("ACTIVE_CLIENT", StringComparison.OrdinalIgnoreCase);
                    string message = controllerBusy
                        ? "Controller già occupato su " + connectionConfiguration.DisplayName + ". Chiudi eventuali altri programmi collegati alla macchina, attendi qualche secondo e riprova."
                        : "Macchina non rilevata tramite " + connectionConfiguration.DisplayName + ". Il collegamento si apre, ma GRBL non risponde. Controlla indirizzo/porta o COM, alimentazione e configurazione del controller.";
                    await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; {message}");
                    await writer.FlushAsync();
                    request.UserLog?.Invoke(message);
                    stopwatch.Stop();
                    var failureInfo = BuildFailureInfo(request, lines, 0, 0, string.Empty, probeRawText, request.HandshakeTimeoutMs, currentX, currentY, currentFeed, logFilePath, failureReportPath, controllerBusy ? "Controller occupato" : "Macchina non rilevata", controllerBusy ? "Il controller ha risposto ACTIVE_CLIENT: esiste già una sessione di rete attiva." : "Il collegamento si apre, ma GRBL non ha risposto al probe iniziale.", message, stopwatch, jobStartedAtUtc, recentSentLines, recentResponses);
                    await ReportMachineFailureBestEffortAsync(request, failureInfo, cancellationToken).ConfigureAwait(false);
                    return new LaserJobResult { Success = false, Message = message, LogFilePath = logFilePath, SentLines = 0, TotalLines = lines.Count, Duration = stopwatch.Elapsed };
                }

                GrblConnectionSessionManager.MarkControllerVerified(port);
                await StabilizeControllerAfterProbeAsync(port, writer, request, probeRawText, cancellationToken).ConfigureAwait(false);

                if (request.StreamingMode == GrblStreamingMode.Buffered
                    && request.RxBufferSizeMode == GrblRxBufferSizeMode.Automatic
                    && !TryParseGrblRxBufferBytes(controllerInformationText, out _))
                {
                    // $I è un comando informativo GRBL/grblHAL.
                    string buildInformation = QueryControllerBuildInformation(port, writer, request, cancellationToken);
                    if (!string.IsNullOrWhiteSpace(buildInformation))
                        controllerInformationText = string.IsNullOrWhiteSpace(controllerInformationText)
                            ? buildInformation
                            : controllerInformationText + Environment.NewLine + buildInformation;
                }

                // Clears probe and stabilisation output so the first job reply cannot be confused
                // with a leftover banner or status.
                TryDiscardSerialBuffers(port);
            }
            else if (reusedVerifiedInteractiveSession)
            {
                TryDiscardSerialBuffers(port);
            }
            else
            {
                // Con un probe disattivato mantengo comunque un wake-up conservativo della
                // linea seriale / TCP, senza inviare comandi specifici del firmware.
                await Task.Delay(750, cancellationToken).ConfigureAwait(false);
                TryDiscardSerialBuffers(port);
            }

            // La verifica firmware precede l'eventuale homing.
            // Prima viene confermato M5, poi vengono lette le impostazioni con $$.
            if (request.RequireFirmwareSettingsValidation
                && LaserSpeedUnits.IsCo2(request.LaserType)
                && GCodeMayActivateLaser(lines))
            {
                var firmwareValidation = ValidateCo2FirmwareSettings(
                    port,
                    request,
                    writer,
                    cancellationToken,
                    ref laserOffAlreadySent);

                if (!firmwareValidation.Success)
                {
                    stopwatch.Stop();
                    request.UserLog?.Invoke(firmwareValidation.Message);
                    await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; PRECHECK CO2 BLOCCATO: {firmwareValidation.Message}");
                    await writer.FlushAsync();
                    return new LaserJobResult
                    {
                        Success = false,
                        Message = firmwareValidation.Message,
                        LogFilePath = logFilePath,
                        SentLines = 0,
                        TotalLines = lines.Count,
                        Duration = stopwatch.Elapsed
                    };
                }

                request.UserLog?.Invoke(firmwareValidation.Message);
                await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; {firmwareValidation.Message}");
                await writer.FlushAsync();
                TryDiscardSerialBuffers(port);
                // The preflight's M5 came before the job, so the job's end-of-run safety M5 is
                // still owed.
                laserOffAlreadySent = false;
            }

            // Anche i raster continui non CO2 verificano $30/$32 prima di attivare il laser.
            if (!LaserSpeedUnits.IsCo2(request.LaserType)
                && GCodeContainsContinuousRaster(lines)
                && GCodeMayActivateLaser(lines))
            {
                var firmwareValidation = ValidateRasterFirmwareSettings(
                    port,
                    request,
                    writer,
                    cancellationToken,
                    ref laserOffAlreadySent,
                    lines.Any(line => ContainsExactMCode(line, 3)));

                if (!firmwareValidation.Success)
                {
                    stopwatch.Stop();
                    request.UserLog?.Invoke(firmwareValidation.Message);
                    await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; PRECHECK RASTER BLOCCATO: {firmwareValidation.Message}");
                    await writer.FlushAsync();
                    return new LaserJobResult
                    {
                        Success = false,
                        Message = firmwareValidation.Message,
                        LogFilePath = logFilePath,
                        SentLines = 0,
                        TotalLines = lines.Count,
                        Duration = stopwatch.Elapsed
                    };
                }

                request.UserLog?.Invoke(firmwareValidation.Message);
                await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; {firmwareValidation.Message}");
                await writer.FlushAsync();
                TryDiscardSerialBuffers(port);
                laserOffAlreadySent = false;
            }

            // Homing is skipped only when a reused verified session already homed this same
            // profile.
            bool reusedHomeSessionForSameProfile = reusedVerifiedInteractiveSession
                && GrblAutoHomingService.IsHomed(connectionConfiguration, request.MachineProfile);

            if (request.HomeOnConnect && !reusedHomeSessionForSameProfile)
            {
                GrblAutoHomingResult homingResult = await GrblAutoHomingService
                    .EnsureHomedAsync(port, connectionConfiguration, request.MachineProfile, true, request.UserLog, cancellationToken)
                    .ConfigureAwait(false);

                await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; {homingResult.Message}");
                if (!string.IsNullOrWhiteSpace(homingResult.ControllerResponse))
                {
                    await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; Risposta homing/controller:");
                    await WriteSerialResponseAsync(writer, homingResult.ControllerResponse, request, false).ConfigureAwait(false);
                }
                await writer.FlushAsync();

                if (!homingResult.Success)
                {
                    stopwatch.Stop();
                    return new LaserJobResult
                    {
                        Success = false,
                        Message = homingResult.Message,
                        LogFilePath = logFilePath,
                        SentLines = 0,
                        TotalLines = lines.Count,
                        Duration = stopwatch.Elapsed
                    };
                }

                GrblConnectionSessionManager.MarkControllerVerified(port);

                // Performed is false when homing was not needed, so coordinates are unchanged and
                // the job goes on.
                if (homingResult.Performed)
                {
                    // Le coordinate macchina cambiano dopo l'homing: il chiamante viene avvisato
                    // e, se richiesto, il lavoro viene annullato.
                    request.HomingPerformed?.Invoke();
                    if (request.AbortAfterPerformedHoming)
                    {
                        request.UserLog?.Invoke("Homing completato prima della lavorazione. Le coordinate macchina sono cambiate: ripeti il test cornice e avvia nuovamente il lavoro.");
                        await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; LAVORO BLOCCATO DOPO HOMING: Homing completato prima della lavorazione. Le coordinate macchina sono cambiate: ripeti il test cornice e avvia nuovamente il lavoro.");
                        await writer.FlushAsync();
                        stopwatch.Stop();
                        return new LaserJobResult
                        {
                            Success = false,
                            Message = "Homing completato prima della lavorazione. Le coordinate macchina sono cambiate: ripeti il test cornice e avvia nuovamente il lavoro.",
                            LogFilePath = logFilePath,
                            SentLines = 0,
                            TotalLines = lines.Count,
                            Duration = stopwatch.Elapsed
                        };
                    }
                }

                TryDiscardSerialBuffers(port);
            }

            bool usedBufferedStream = false;

            // Buffered mode is skipped for fast manual commands and when the laser state must be
            // kept at the end. Both fall back to the line-by-line loop below.
            if (request.StreamingMode == GrblStreamingMode.Buffered
                && !request.FastManualCommand
                && !request.PreserveLaserStateAtEnd)
            {
                var bufferedResolution = ResolveBufferedStreaming(request, controllerInformationText);
                if (bufferedResolution.CanUseBufferedStreaming)
                {
                    usedBufferedStream = true;
                    string resolutionMessage = $"Streaming buffer GRBL attivo: RX {bufferedResolution.RxBufferBytes} byte, " +
                                               $"margine {bufferedResolution.SafetyMarginBytes}, utilizzabili {bufferedResolution.UsableBufferBytes}, " +
                                               $"massimo {bufferedResolution.MaximumInFlightLines} righe in volo ({bufferedResolution.SourceDescription}).";
                    request.UserLog?.Invoke(resolutionMessage);
                    request.TechnicalLog?.Invoke("; " + resolutionMessage);
                    await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; {resolutionMessage}");
                    await writer.FlushAsync();

                    var bufferedResult = await StreamLinesBufferedAsync(
                            port,
                            lines,
                            request,
                            writer,
                            bufferedResolution,
                            stopwatch,
                            recentSentLines,
                            recentResponses,
                            cancellationToken)
                        .ConfigureAwait(false);

                    // sent holds confirmed lines, not physically written ones. Progress,
                    // checkpoints and reports all count from confirmed lines.
                    sent = bufferedResult.ConfirmedLines;
                    currentX = bufferedResult.CurrentX;
                    currentY = bufferedResult.CurrentY;
                    currentFeed = bufferedResult.CurrentFeed;
                    previousLineWasMotion = bufferedResult.PreviousLineWasMotion;
                    lastAttemptedLine = bufferedResult.CurrentLine;
                    lastAttemptedLineNumber = bufferedResult.CurrentLineNumber;
                    laserOffAlreadySent = bufferedResult.LaserOffAlreadySent;

                    if (bufferedResult.StoppedByUser)
                    {
                        stopwatch.Stop();
                        return new LaserJobResult
                        {
                            Success = false,
                            StoppedByUser = true,
                            Message = "Lavoro fermato dall'utente.",
                            LogFilePath = logFilePath,
                            SentLines = sent,
                            TotalLines = lines.Count,
                            Duration = stopwatch.Elapsed
                        };
                    }

                    if (!bufferedResult.Success)
                    {
                        string category = string.IsNullOrWhiteSpace(bufferedResult.FailureCategory)
                            ? "Errore streaming buffer GRBL"
                            : bufferedResult.FailureCategory;
                        string reason = string.IsNullOrWhiteSpace(bufferedResult.FailureReason)
                            ? "Trasmissione buffer interrotta prima della conferma di tutte le righe."
                            : bufferedResult.FailureReason;
                        string userMessage = string.IsNullOrWhiteSpace(bufferedResult.Message) ? reason : bufferedResult.Message;
                        if (bufferedResult.Exception is not null)
                        {
                            var details = ClassifyConnectionFailure(bufferedResult.Exception, connectionConfiguration);
                            if (string.IsNullOrWhiteSpace(bufferedResult.FailureCategory)) category = details.Category;
                            if (string.IsNullOrWhiteSpace(bufferedResult.FailureReason)) reason = details.Reason;
                            if (string.IsNullOrWhiteSpace(bufferedResult.Message)) userMessage = details.Message;
                        }

                        string reportPath = await WriteFailureReportAsync(
                                failureReportPath,
                                lines,
                                bufferedResult.CurrentLineNumber,
                                bufferedResult.CurrentLine,
                                bufferedResult.ResponseText,
                                bufferedResult.TimeoutMs,
                                currentX,
                                currentY,
                                currentFeed,
                                logFilePath,
                                reason,
                                bufferedResult.Exception)
                            .ConfigureAwait(false);

                        request.UserLog?.Invoke(userMessage);
                        request.UserLog?.Invoke($"Report diagnostico GRBL: {reportPath}");

                        await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; {category}: {reason}");
                        await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; Righe confermate: {sent}/{lines.Count}; righe inviate fisicamente: {bufferedResult.PhysicallySentLines}");
                        await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; Report diagnostico GRBL: {reportPath}");
                        await writer.FlushAsync();
                        laserOffAlreadySent = TrySendLaserOff(port, writer);
                        stopwatch.Stop();
                        string finalMessage = userMessage + " Report: " + reportPath;
                        var failureInfo = BuildFailureInfo(request, lines, sent, bufferedResult.CurrentLineNumber, bufferedResult.CurrentLine, bufferedResult.ResponseText, bufferedResult.TimeoutMs, currentX, currentY, currentFeed, logFilePath, reportPath, category, reason, finalMessage, stopwatch, jobStartedAtUtc, recentSentLines, recentResponses, bufferedResult.Exception);
                        await ReportMachineFailureBestEffortAsync(request, failureInfo, CancellationToken.None).ConfigureAwait(false);
                        // The message contains "Report:", so the outer catch knows the report was
                        // already written and does not write a second one.
                        throw new IOException(finalMessage, bufferedResult.Exception);
                    }
                }
                else
                {
                    // CanUseBufferedStreaming is never false from ResolveBufferedStreaming, so
                    // this branch only covers a resolution built through Fallback.
                    string fallbackMessage = "Buffer GRBL non disponibile: " + bufferedResolution.FallbackReason +
                                             " Per sicurezza il lavoro non dovrebbe essere eseguito ad alta velocità con G-code molto segmentato; Mitania usa temporaneamente lo streaming compatibile.";
                    request.UserLog?.Invoke(fallbackMessage);
                    request.TechnicalLog?.Invoke("; " + fallbackMessage);
                    await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; {fallbackMessage}");
                    await writer.FlushAsync();
                }
            }

            // Line-by-line path. It is used when buffered mode is off or unavailable, and also for
            // manual commands and preserved laser state.
            if (!usedBufferedStream)
            {
                foreach (string rawLine in lines)
                {
                    string line = rawLine;
                    cancellationToken.ThrowIfCancellationRequested();

                    if (request.ShouldStop?.Invoke() == true)
                    {
                        await SendEmergencyStopOnOpenPortAsync(port, writer, request).ConfigureAwait(false);
                        laserOffAlreadySent = true;
                        stopwatch.Stop();
                        return new LaserJobResult
                        {
                            Success = false,
                            StoppedByUser = true,
                            Message = "Lavoro fermato dall'utente.",
                            LogFilePath = logFilePath,
                            SentLines = sent,
                            TotalLines = lines.Count,
                            Duration = stopwatch.Elapsed
                        };
                    }

                    if (request.ShouldPause?.Invoke() == true)
                    {
                        stopwatch.Stop();
                        var pauseBuffer = new StringBuilder();
                        bool controllerWasBusy = await WaitWhilePausedAsync(port, writer, request, pauseBuffer, cancellationToken).ConfigureAwait(false);
                        if (pauseBuffer.Length > 0) await WriteSerialResponseAsync(writer, pauseBuffer.ToString(), request, false).ConfigureAwait(false);
                        if (controllerWasBusy)
                        {
                            laserOffAlreadySent = true;
                            return new LaserJobResult
                            {
                                Success = false,
                                StoppedByUser = true,
                                Message = "Lavoro fermato dall'utente.",
                                LogFilePath = logFilePath,
                                SentLines = sent,
                                TotalLines = lines.Count,
                                Duration = stopwatch.Elapsed
                            };
                        }
                        stopwatch.Start();
                    }

                    int lineTimeoutMs = ComputeAdaptiveResponseTimeoutMs(line, request.ResponseTimeoutMs, currentX, currentY, currentFeed, previousLineWasMotion);

                    // The line is retained so the failure report can show exactly where GRBL stopped responding.
                    lastAttemptedLine = line;
                    // Line numbers are 1-based, so the line being sent is sent + 1 until it is
                    // confirmed.
                    lastAttemptedLineNumber = sent + 1;
                    await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] > {line}");
                    EnqueueLimited(recentSentLines, $"> {sent + 1}/{lines.Count}: {CleanOneLine(line)}", 30);
                    if (request.MirrorFullStreamToTechnicalLog) request.TechnicalLog?.Invoke("> " + line);
                    ReportProgress(request, sent + 1, sent, lines.Count, sent + 1, line, currentX, currentY, currentFeed, false);

                    var response = SendLineAndReadResponse(port, line, lineTimeoutMs, cancellationToken, request, writer, ref laserOffAlreadySent);
                    if (response.StoppedByUser)
                    {
                        stopwatch.Stop();
                        return new LaserJobResult
                        {
                            Success = false,
                            StoppedByUser = true,
                            Message = "Lavoro fermato dall'utente.",
                            LogFilePath = logFilePath,
                            SentLines = sent,
                            TotalLines = lines.Count,
                            Duration = stopwatch.Elapsed
                        };
                    }

                    // The counter moves before the timeout and error checks, so the report's line
                    // number is the one that failed, not the one before.
                    sent++;
                    if (!string.IsNullOrWhiteSpace(response.Text))
                    {
                        EnqueueLimited(recentResponses, "< " + CleanOneLine(response.Text), 30);
                        await WriteSerialResponseAsync(writer, response.Text, request, false).ConfigureAwait(false);
                    }

                    if (response.TimedOut)
                    {
                        // M5/M4 0 is sometimes confirmed by the laser controller a little later.
                        // The safety command has already been sent. Before treating this as fatal,
                        // ask for GRBL realtime status: when the FS field reports a spindle/laser
                        // speed of 0 the output is already off. In that specific case the stream
                        // can safely continue instead of forcing a reconnect.
                        if (IsLaserOffCommand(line) && TryRecoverAfterLaserOffTimeout(port, writer, request, cancellationToken))
                        {
                            await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; WARNING: M5 senza ok entro {lineTimeoutMs} ms, ma status conferma laser/spindle a 0. Stream continuato.");
                            await writer.FlushAsync();
                            request.TechnicalLog?.Invoke("WARNING: M5 senza ok, recuperato con status FS=0.");
                        }
                        else
                        {
                            string reportPath = await WriteFailureReportAsync(failureReportPath, lines, sent, line, response.Text, lineTimeoutMs, currentX, currentY, currentFeed, logFilePath, "Timeout: GRBL non ha risposto con ok/error/alarm entro il tempo previsto.", null).ConfigureAwait(false);
                            request.UserLog?.Invoke($"Timeout GRBL alla riga {sent}/{lines.Count}: stream fermato per evitare disallineamento del buffer.");
                            request.UserLog?.Invoke($"Report diagnostico GRBL: {reportPath}");
                            await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; TIMEOUT riga {sent}/{lines.Count} dopo {lineTimeoutMs} ms - stream fermato, non invio righe successive");
                            await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; Report diagnostico GRBL: {reportPath}");
                            await writer.FlushAsync();
                            laserOffAlreadySent = TrySendLaserOff(port, writer);
                            stopwatch.Stop();
                            string userMessage = $"GRBL non ha confermato la riga {sent}/{lines.Count}: streaming interrotto. Riga: {CleanOneLine(line)}. Report: {reportPath}";
                            var failureInfo = BuildFailureInfo(request, lines, sent, sent, line, response.Text, lineTimeoutMs, currentX, currentY, currentFeed, logFilePath, reportPath, "Timeout GRBL", "GRBL non ha risposto con ok/error/alarm entro il tempo previsto.", userMessage, stopwatch, jobStartedAtUtc, recentSentLines, recentResponses);
                            await ReportMachineFailureBestEffortAsync(request, failureInfo, cancellationToken).ConfigureAwait(false);
                            throw new IOException(userMessage);
                        }
                    }

                    // Fatal GRBL errors, alarms and disconnection messages stop the stream
                    // instead of blindly sending the next G-code line.
                    if (ContainsFatalMachineResponse(response.Text))
                    {
                        string reportPath = await WriteFailureReportAsync(failureReportPath, lines, sent, line, response.Text, lineTimeoutMs, currentX, currentY, currentFeed, logFilePath, "Risposta fatale della macchina: error/alarm/disconnected/not connected.", null).ConfigureAwait(false);
                        request.UserLog?.Invoke($"Report diagnostico GRBL: {reportPath}");
                        await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; Report diagnostico GRBL: {reportPath}");
                        await writer.FlushAsync();
                        laserOffAlreadySent = TrySendLaserOff(port, writer);
                        stopwatch.Stop();
                        // Invariant culture keeps the line number free of digit grouping in the
                        // message.
                        string userMessage = $"La macchina ha risposto con errore/allarme alla riga {sent.ToString(System.Globalization.CultureInfo.InvariantCulture)}: {CleanOneLine(response.Text)}. Report: {reportPath}";
                        var failureInfo = BuildFailureInfo(request, lines, sent, sent, line, response.Text, lineTimeoutMs, currentX, currentY, currentFeed, logFilePath, reportPath, "Errore/allarme GRBL", "La macchina ha risposto con error:, alarm: o disconnessione seriale fatale.", userMessage, stopwatch, jobStartedAtUtc, recentSentLines, recentResponses);
                        await ReportMachineFailureBestEffortAsync(request, failureInfo, cancellationToken).ConfigureAwait(false);
                        throw new IOException(userMessage);
                    }

                    // Estimate the next adaptive timeout from the last G-code movement that was
                    // accepted by GRBL. This avoids false timeouts on very long G0/G1 travels
                    // while keeping the previous strict behaviour for short commands and M-codes.
                    UpdateStreamPositionFromLine(line, ref currentX, ref currentY, ref currentFeed, out previousLineWasMotion);
                    ReportProgress(request, sent, sent, lines.Count, sent, line, currentX, currentY, currentFeed, false);

                    // A checkpoint is honored only when its index equals the exact confirmed
                    // count, because this mode confirms lines one at a time.
                    var compatibleCheckpoint = FindCheckpointAtConfirmedLine(request.SafeCheckpoints, sent);
                    if (compatibleCheckpoint is not null)
                    {
                        var checkpointWait = await WaitForMachineIdleAtCheckpointAsync(port, writer, request, compatibleCheckpoint, cancellationToken).ConfigureAwait(false);
                        if (checkpointWait.StoppedByUser)
                        {
                            laserOffAlreadySent = true;
                            stopwatch.Stop();
                            return new LaserJobResult
                            {
                                Success = false,
                                StoppedByUser = true,
                                Message = "Lavoro fermato dall'utente.",
                                LogFilePath = logFilePath,
                                SentLines = sent,
                                TotalLines = lines.Count,
                                Duration = stopwatch.Elapsed
                            };
                        }
                        request.SafeCheckpointReached?.Invoke(compatibleCheckpoint, sent);
                    }

                    // The user log is written at line 1, every 100 lines and the last line, so
                    // large jobs do not flood it.
                    if (sent == 1 || sent == lines.Count || sent % 100 == 0)
                        request.UserLog?.Invoke($"Stream G-code: {sent}/{lines.Count} righe inviate.");
                }
            }

            if (request.PreserveLaserStateAtEnd)
            {
                await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; Stato laser finale preservato su richiesta del puntatore frame");
            }
            else if (!GCodeAlreadyEndsSafely(lines))
            {
                laserOffAlreadySent = TrySendLaserOff(port, writer);
            }
            else
            {
                laserOffAlreadySent = true;
                await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; M5 finale non reinviato: G-code gia' chiuso in sicurezza");
            }

            if (request.WaitForMachineIdleBeforeSuccess)
            {
                // The finish wait uses a checkpoint at the end of the program, so success is
                // reported only once the controller is Idle.
                var finishCheckpoint = new LaserJobSafeCheckpointInfo
                {
                    ResumeLineIndex = lines.Count,
                    Label = "Fine lavoro fisicamente completata"
                };
                var finishWait = await WaitForMachineIdleAtCheckpointAsync(port, writer, request, finishCheckpoint, cancellationToken)
                    .ConfigureAwait(false);
                if (finishWait.StoppedByUser)
                {
                    laserOffAlreadySent = true;
                    stopwatch.Stop();
                    return new LaserJobResult
                    {
                        Success = false,
                        StoppedByUser = true,
                        Message = "Lavoro fermato dall'utente.",
                        LogFilePath = logFilePath,
                        SentLines = sent,
                        TotalLines = lines.Count,
                        Duration = stopwatch.Elapsed
                    };
                }
            }

            stopwatch.Stop();
            request.UserLog?.Invoke("Stream G-code completato.");
            await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; Stream completato in {stopwatch.Elapsed}");
            await writer.FlushAsync();
            return new LaserJobResult
            {
                Success = true,
                Message = "Stream G-code completato.",
                LogFilePath = logFilePath,
                SentLines = sent,
                TotalLines = lines.Count,
                Duration = stopwatch.Elapsed
            };
        }
        catch (OperationCanceledException)
        {
            // A cancelled job still tries to send M5 when no laser-off was confirmed. The
            // exception is rethrown without a report.
            if (!laserOffAlreadySent && activePort is not null)
                TrySendLaserOff(activePort, writer);
            throw;
        }
        catch (Exception ex)
        {
            // After any failure the connection may be out of sync, so the lease is invalidated and
            // not kept for reuse.
            connectionLease?.Invalidate();
            if (!laserOffAlreadySent && activePort is not null)
                TrySendLaserOff(activePort, writer);
            // Exceptions that already carry a report were logged where they were raised.
            if (!IsAlreadyReportedLaserJobException(ex))
            {
                stopwatch.Stop();
                var failureDetails = ClassifyConnectionFailure(ex, connectionConfiguration);
                string finalReportPath = failureReportPath;
                try
                {
                    finalReportPath = await WriteFailureReportAsync(
                        failureReportPath,
                        lines,
                        lastAttemptedLineNumber,
                        lastAttemptedLine,
                        string.Empty,
                        0,
                        currentX,
                        currentY,
                        currentFeed,
                        logFilePath,
                        failureDetails.Reason,
                        ex).ConfigureAwait(false);
                }
                catch
                {
                    // Keep the original connection failure. A diagnostics write problem must not hide it.
                }

                request.UserLog?.Invoke(failureDetails.Message);
                request.UserLog?.Invoke($"Report diagnostico GRBL: {finalReportPath}");
                await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; {failureDetails.Category}: {failureDetails.Reason}");
                await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; Eccezione: {ex.GetType().FullName}: {ex.Message}");
                await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; Report diagnostico GRBL: {finalReportPath}");
                await writer.FlushAsync();

                var failureInfo = BuildFailureInfo(request, lines, sent, lastAttemptedLineNumber, lastAttemptedLine, string.Empty, 0, currentX, currentY, currentFeed, logFilePath, finalReportPath, failureDetails.Category, failureDetails.Reason, failureDetails.Message, stopwatch, jobStartedAtUtc, recentSentLines, recentResponses, ex);
                await ReportMachineFailureBestEffortAsync(request, failureInfo, CancellationToken.None).ConfigureAwait(false);
            }
            throw;
        }
        finally
        {
            // Disposing the lease returns or closes the connection. Invalidate above decides which
            // one happens.
            connectionLease?.Dispose();
        }
    }

    private static void ReportProgress(
        LaserJobRequest request,
        int sentLines,
        int confirmedLines,
        int totalLines,
        int currentLineNumber,
        string currentLine,
        double currentX,
        double currentY,
        double currentFeed,
        bool bufferedStreaming)
    {
        try
        {
            // Progress values are clamped to at least zero, and exceptions from the progress
            // handler are swallowed.
            request.ProgressChanged?.Invoke(new LaserJobProgressInfo
            {
                SentLines = Math.Max(0, sentLines),
                ConfirmedLines = Math.Max(0, confirmedLines),
                TotalLines = Math.Max(0, totalLines),
                CurrentLineNumber = Math.Max(0, currentLineNumber),
                CurrentLine = currentLine ?? string.Empty,
                CurrentX = currentX,
                CurrentY = currentY,
                CurrentFeed = currentFeed,
                BufferedStreaming = bufferedStreaming,
                RecordedAtUtc = DateTimeOffset.UtcNow
            });
        }
        catch
        {
            // La telemetria è informativa e non deve interferire con la lavorazione.
        }
    }

    private static LaserJobSafeCheckpointInfo? FindCheckpointAtConfirmedLine(
        IReadOnlyList<LaserJobSafeCheckpointInfo> checkpoints,
        int confirmedLines)
    {
        // Zero confirmed lines never matches a checkpoint, so a checkpoint at index 0 is never
        // waited for.
        if (checkpoints is null || confirmedLines <= 0) return null;
        return checkpoints.FirstOrDefault(checkpoint => checkpoint.ResumeLineIndex == confirmedLines);
    }

    private static LaserJobSafeCheckpointInfo? FindNextCheckpoint(
        IReadOnlyList<LaserJobSafeCheckpointInfo> checkpoints,
        int lastCommittedLine)
    {
        if (checkpoints is null) return null;
        // Returns the first checkpoint strictly after the last one committed, so each checkpoint
        // is waited for only once.
        return checkpoints
            .Where(checkpoint => checkpoint.ResumeLineIndex > Math.Max(0, lastCommittedLine))
            .OrderBy(checkpoint => checkpoint.ResumeLineIndex)
            .FirstOrDefault();
    }

    private static async Task<bool> WaitWhilePausedAsync(IGrblConnection port, StreamWriter writer, LaserJobRequest request, StringBuilder received, CancellationToken cancellationToken)
    {
        // Returns true when the pause ended as a stop, and false when the job resumed or no pause
        // was requested.
        if (request.ShouldPause?.Invoke() != true) return false;

        // 0x84 is the GRBL safety door realtime byte. Unlike feed hold, it also turns the laser
        // output off.
        port.WriteRealtime(GrblSafetyDoorRealtimeCommand);
        await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] > 0x84 ; pausa sicura laser / Safety Door GRBL");
        request.TechnicalLog?.Invoke("> 0x84 ; pausa sicura laser / Safety Door GRBL");
        await writer.FlushAsync();

        var statusClock = Stopwatch.StartNew();
        long nextProbe = 0;
        bool pauseConfirmed = false;
        var pauseStatus = new StringBuilder();
        while (request.ShouldPause?.Invoke() == true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (request.ShouldStop?.Invoke() == true)
            {
                await SendEmergencyStopOnOpenPortAsync(port, writer, request).ConfigureAwait(false);
                if (pauseConfirmed) request.PauseStateChanged?.Invoke(false, "Pausa terminata da STOP.");
                return true;
            }

            int before = received.Length;
            TryAppendAvailable(port, received);
            if (received.Length > before)
            {
                pauseStatus.Append(received.ToString(before, received.Length - before));
                // Keeps the last 4096 characters once the buffer passes 8192, so the newest status
                // report survives.
                if (pauseStatus.Length > 8192) pauseStatus.Remove(0, pauseStatus.Length - 4096);
            }

            string state = GetLatestMachineState(pauseStatus.ToString());
            if (!pauseConfirmed && state.Equals("Door", StringComparison.OrdinalIgnoreCase))
            {
                pauseConfirmed = true;
                request.PauseStateChanged?.Invoke(true, "Controller in Door: movimento fermo e laser disattivato.");
            }
            else if (!pauseConfirmed && state.Equals("Hold", StringComparison.OrdinalIgnoreCase))
            {
                request.UserLog?.Invoke("Il controller ha eseguito solo Feed Hold senza confermare lo spegnimento laser: eseguo STOP di sicurezza.");
                await SendEmergencyStopOnOpenPortAsync(port, writer, request).ConfigureAwait(false);
                return true;
            }

            if (!pauseConfirmed && statusClock.ElapsedMilliseconds >= SafePauseConfirmationTimeoutMs)
            {
                request.UserLog?.Invoke("Pausa sicura non confermata dal controller: eseguo STOP per evitare che il laser resti acceso.");
                await SendEmergencyStopOnOpenPortAsync(port, writer, request).ConfigureAwait(false);
                return true;
            }

            if (statusClock.ElapsedMilliseconds >= nextProbe)
            {
                port.WriteRealtime((byte)'?');
                // Status is polled every 350 ms, so confirming Door usually takes only a few polls
                // within the 4 s limit.
                nextProbe = statusClock.ElapsedMilliseconds + 350;
            }
            await Task.Delay(20, cancellationToken).ConfigureAwait(false);
        }

        // '~' is cycle start and resumes from Door. It is sent only after ShouldPause turns false.
        port.WriteRealtime((byte)'~');
        await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] > ~ ; ripresa realtime GRBL");
        request.TechnicalLog?.Invoke("> ~ ; ripresa realtime GRBL");
        if (pauseConfirmed) request.PauseStateChanged?.Invoke(false, "Lavorazione ripresa.");
        await writer.FlushAsync();
        return false;
    }

    /// <summary>
    /// Blocking twin of WaitWhilePausedAsync, used inside SendLineAndReadResponse, which itself
    /// runs synchronously. It keeps the same Door, Hold and timeout rules.
    /// </summary>
    private static bool WaitWhilePausedSync(IGrblConnection port, StreamWriter writer, LaserJobRequest request, StringBuilder received, CancellationToken cancellationToken)
    {
        if (request.ShouldPause?.Invoke() != true) return false;
        port.WriteRealtime(GrblSafetyDoorRealtimeCommand);
        writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] > 0x84 ; pausa sicura laser / Safety Door GRBL"); writer.Flush();
        request.TechnicalLog?.Invoke("> 0x84 ; pausa sicura laser / Safety Door GRBL");
        var statusClock = Stopwatch.StartNew();
        long nextProbe = 0;
        bool pauseConfirmed = false;
        var pauseStatus = new StringBuilder();
        while (request.ShouldPause?.Invoke() == true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (request.ShouldStop?.Invoke() == true)
            {
                SendEmergencyStopOnOpenPortSync(port, writer, request);
                if (pauseConfirmed) request.PauseStateChanged?.Invoke(false, "Pausa terminata da STOP.");
                return true;
            }
            int before = received.Length;
            TryAppendAvailable(port, received);
            if (received.Length > before)
            {
                pauseStatus.Append(received.ToString(before, received.Length - before));
                if (pauseStatus.Length > 8192) pauseStatus.Remove(0, pauseStatus.Length - 4096);
            }
            string state = GetLatestMachineState(pauseStatus.ToString());
            if (!pauseConfirmed && state.Equals("Door", StringComparison.OrdinalIgnoreCase))
            {
                pauseConfirmed = true;
                request.PauseStateChanged?.Invoke(true, "Controller in Door: movimento fermo e laser disattivato.");
            }
            else if (!pauseConfirmed && state.Equals("Hold", StringComparison.OrdinalIgnoreCase))
            {
                request.UserLog?.Invoke("Il controller ha eseguito solo Feed Hold senza confermare lo spegnimento laser: eseguo STOP di sicurezza.");
                SendEmergencyStopOnOpenPortSync(port, writer, request);
                return true;
            }
            if (!pauseConfirmed && statusClock.ElapsedMilliseconds >= SafePauseConfirmationTimeoutMs)
            {
                request.UserLog?.Invoke("Pausa sicura non confermata dal controller: eseguo STOP per evitare che il laser resti acceso.");
                SendEmergencyStopOnOpenPortSync(port, writer, request);
                return true;
            }
            if (statusClock.ElapsedMilliseconds >= nextProbe)
            {
                port.WriteRealtime((byte)'?');
                nextProbe = statusClock.ElapsedMilliseconds + 350;
            }
            Thread.Sleep(20);
        }
        port.WriteRealtime((byte)'~');
        writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] > ~ ; ripresa realtime GRBL"); writer.Flush();
        request.TechnicalLog?.Invoke("> ~ ; ripresa realtime GRBL");
        if (pauseConfirmed) request.PauseStateChanged?.Invoke(false, "Lavorazione ripresa.");
        return false;
    }

    private readonly record struct CheckpointWaitResult(bool StoppedByUser, string ResponseText);

    /// <summary>
    /// Drains any late motion acknowledgements and waits for GRBL/grblHAL to report Idle.
    /// Checkpoints are placed only at movement boundaries, so a fresh Idle state means
    /// that every planned motion preceding the adjustment has physically completed.
    /// </summary>
    private static async Task<CheckpointWaitResult> WaitForMachineIdleAtCheckpointAsync(
        IGrblConnection port,
        StreamWriter writer,
        LaserJobRequest request,
        LaserJobSafeCheckpointInfo checkpoint,
        CancellationToken cancellationToken)
    {
        await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; Checkpoint: attesa planner vuoto prima di '{checkpoint.Label}' (riga {checkpoint.ResumeLineIndex})");
        await writer.FlushAsync();

        // Any data still pending on the serial port was produced before this point and
        // must be observed before the immediately following Idle status is accepted.
        var late = new StringBuilder();
        // Bytes already waiting were sent before the checkpoint, so an error among them belongs to
        // earlier lines and must fail before Idle is accepted.
        TryAppendAvailable(port, late);
        if (late.Length > 0)
        {
            string lateText = late.ToString();
            if (ContainsFatalMachineResponse(lateText))
                throw new IOException("Errore/allarme GRBL prima della registrazione del checkpoint sicuro: " + CleanOneLine(lateText));
            await WriteSerialResponseAsync(writer, lateText, request, false).ConfigureAwait(false);
        }

        port.WriteRealtime((byte)'?');
        var watch = Stopwatch.StartNew();
        // A single status request may be lost by the controller or by an intermediate
        // serial/network adapter. Re-query conservatively while the planner drains.
        long nextProbe = 250;
        long lastResponseAtMs = 0;
        var response = new StringBuilder();
        while (watch.ElapsedMilliseconds < 24L * 60L * 60L * 1000L)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (request.ShouldStop?.Invoke() == true)
            {
                await SendEmergencyStopOnOpenPortAsync(port, writer, request).ConfigureAwait(false);
                return new CheckpointWaitResult(true, string.Empty);
            }

            if (request.ShouldPause?.Invoke() == true)
            {
                watch.Stop();
                // The status buffer is shared with the pause wait, so a Door or Idle report seen
                // during pause is still in the text checked below.
                bool stopped = await WaitWhilePausedAsync(port, writer, request, response, cancellationToken).ConfigureAwait(false);
                if (stopped) return new CheckpointWaitResult(true, response.ToString());
                watch.Start();
            }

            int before = response.Length;
            TryAppendAvailable(port, response);
            if (response.Length > before)
                lastResponseAtMs = watch.ElapsedMilliseconds;
            string text = response.ToString();
            if (ContainsFatalMachineResponse(text)) throw new IOException("Errore/allarme GRBL durante la registrazione del checkpoint sicuro: " + CleanOneLine(text));
            if (text.Contains("<Idle", StringComparison.OrdinalIgnoreCase))
            {
                await WriteSerialResponseAsync(writer, text, request, false).ConfigureAwait(false);
                await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; Checkpoint sicuro confermato: {checkpoint.Label}");
                await writer.FlushAsync();
                request.TechnicalLog?.Invoke("; Checkpoint sicuro confermato: " + checkpoint.Label);
                return new CheckpointWaitResult(false, text);
            }

            if (watch.ElapsedMilliseconds >= nextProbe)
            {
                port.WriteRealtime((byte)'?');
                nextProbe = watch.ElapsedMilliseconds + 250;
            }

            // Fails after 15 s with no bytes at all. A controller that keeps answering Run may
            // wait up to the 24-hour limit.
            if (watch.ElapsedMilliseconds >= 15000 && watch.ElapsedMilliseconds - lastResponseAtMs >= 15000)
                throw new IOException("Il controller non risponde alle richieste di stato durante la registrazione del checkpoint sicuro.");

            // Trims to the last 4096 characters after 8192, so a long wait with many status
            // reports stays bounded in memory.
            if (response.Length > 8192) response.Remove(0, response.Length - 4096);
            await Task.Delay(20, cancellationToken).ConfigureAwait(false);
        }

        throw new IOException("Il controller non ha raggiunto lo stato Idle entro 24 ore durante la registrazione del checkpoint sicuro.");
    }

    private static string QueryControllerBuildInformation(
        IGrblConnection port,
        StreamWriter writer,
        LaserJobRequest request,
        CancellationToken cancellationToken)
    {
        var response = new StringBuilder();
        try
        {
            if (!port.IsOpen)
                throw CreateClosedConnectionException(port, "lettura informazioni buffer GRBL");
            port.Write("$I\n");
            writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] > $I ; rilevamento buffer RX per streaming controllato");
            request.TechnicalLog?.Invoke("> $I ; rilevamento buffer RX");
            writer.Flush();

            var watch = Stopwatch.StartNew();
            long lastResponseAt = 0;
            while (watch.ElapsedMilliseconds < 2500)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int before = response.Length;
                TryAppendAvailable(port, response);
                if (response.Length > before) lastResponseAt = watch.ElapsedMilliseconds;

                // Stops once [OPT is parsed and 120 ms pass with no new bytes, so the rest of the
                // reply is drained before streaming starts.
                if (TryParseGrblRxBufferBytes(response.ToString(), out _) && watch.ElapsedMilliseconds - lastResponseAt >= 120)
                    break;

                Thread.Sleep(20);
            }

            string text = response.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(text))
            {
                writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] ; Informazioni controller per buffer: {CleanOneLine(text)}");
                writer.Flush();
            }

            return text;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (GrblConnectionIOException)
        {
            throw;
        }
        catch (Exception ex)
        {
            writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] ; Rilevamento buffer RX non riuscito: {ex.Message}");
            writer.Flush();
            return string.Empty;
        }
    }

    /// <summary>
    /// Scans every [OPT:...] block in order and returns the first valid third field. An empty, null
    /// or unterminated block gives false with rxBufferBytes 0.
    /// </summary>
    private static bool TryParseGrblRxBufferBytes(string controllerInformation, out int rxBufferBytes)
    {
        rxBufferBytes = 0;
        string text = controllerInformation ?? string.Empty;
        int optionIndex = 0;
        while (optionIndex < text.Length)
        {
            int start = text.IndexOf("[OPT:", optionIndex, StringComparison.OrdinalIgnoreCase);
            if (start < 0) return false;

            int end = text.IndexOf(']', start + "[OPT:".Length);
            if (end < 0) return false;

            // Fields are split on commas with empty entries removed. Example: "[OPT:V,15,128]"
            // gives fields V, 15, 128, and the third one is the RX size.
            string[] fields = text.Substring(start + "[OPT:".Length, end - (start + "[OPT:".Length))
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            // Il terzo campo dell'opzione [OPT:...] dichiara la dimensione del buffer RX.
            // Manteniamo un range conservativo per evitare valori accidentali provenienti da firmware non standard.
            if (fields.Length >= 3
                && int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedRxBytes)
                && parsedRxBytes >= 32
                && parsedRxBytes <= 4096)
            {
                rxBufferBytes = parsedRxBytes;
                return true;
            }

            optionIndex = end + 1;
        }

        return false;
    }

    private readonly record struct BufferedStreamingResolution(
        bool CanUseBufferedStreaming,
        int RxBufferBytes,
        int SafetyMarginBytes,
        int UsableBufferBytes,
        int MaximumInFlightLines,
        string SourceDescription,
        string FallbackReason)
    {
        public static BufferedStreamingResolution Fallback(string reason) => new(false, 0, 0, 0, 0, string.Empty, reason);
    }

    /// <summary>
    /// Buffered mode is always allowed here. Fallback exists in the result type, but this method
    /// never returns it.
    /// </summary>
    private static BufferedStreamingResolution ResolveBufferedStreaming(LaserJobRequest request, string controllerInformation)
    {
        int rxBufferBytes;
        string source;
        if (request.RxBufferSizeMode == GrblRxBufferSizeMode.Manual)
        {
            rxBufferBytes = Math.Clamp(request.ManualRxBufferBytes <= 0 ? 128 : request.ManualRxBufferBytes, 32, 4096);
            source = "valore manuale";
        }
        else if (TryParseGrblRxBufferBytes(controllerInformation, out int detectedRxBytes))
        {
            rxBufferBytes = detectedRxBytes;
            source = "rilevato da $I";
        }
        else
        {
            // Per la modalità automatica manteniamo un limite conservativo anche quando $I non
            // dichiara un buffer RX. Se il controller espone un valore via $I, viene rispettato.
            rxBufferBytes = 128;
            source = "fallback conservativo: $I non dichiara [OPT], RX limitato a 128 byte";
        }

        int requestedMargin = Math.Clamp(request.RxBufferSafetyMarginBytes, 0, 256);
        // Never reserve so much RX space that a large single motion segment can no longer
        // fit exactly into the buffer. This keeps generated continuous contours streaming
        // in buffered mode instead of falling back to slow consecutive streaming.
        int maximumLineLength = Math.Max(0, rxBufferBytes - 32);
        int safetyMargin = Math.Min(requestedMargin, maximumLineLength);
        // UsableBufferBytes is the byte budget for lines in flight. A line longer than this can
        // never be queued.
        int usableBufferBytes = rxBufferBytes - safetyMargin;
        if (safetyMargin != requestedMargin)
            source += $", margine ridotto automaticamente da {requestedMargin} a {safetyMargin} byte";

        // Zero or less means 24 lines in flight, and the result is always kept between 1 and 256.
        int maximumLines = Math.Clamp(request.MaximumInFlightLines <= 0 ? 24 : request.MaximumInFlightLines, 1, 256);
        return new BufferedStreamingResolution(true, rxBufferBytes, safetyMargin, usableBufferBytes, maximumLines, source, string.Empty);
    }

    private sealed class BufferedStreamResult
    {
        public bool Success { get; init; }
        public bool StoppedByUser { get; init; }
        public int ConfirmedLines { get; init; }
        public int PhysicallySentLines { get; init; }
        public double CurrentX { get; init; }
        public double CurrentY { get; init; }
        public double CurrentFeed { get; init; }
        public bool PreviousLineWasMotion { get; init; }
        public string CurrentLine { get; init; } = string.Empty;
        public int CurrentLineNumber { get; init; }
        public string ResponseText { get; init; } = string.Empty;
        public int TimeoutMs { get; init; }
        public string FailureCategory { get; init; } = string.Empty;
        public string FailureReason { get; init; } = string.Empty;
        public string Message { get; init; } = string.Empty;
        public Exception? Exception { get; init; }
        public bool LaserOffAlreadySent { get; init; }

        public static BufferedStreamResult Completed(int confirmed, int sent, double x, double y, double feed, bool previousMotion, string line, int lineNumber)
            => new()
            {
                Success = true,
                ConfirmedLines = confirmed,
                PhysicallySentLines = sent,
                CurrentX = x,
                CurrentY = y,
                CurrentFeed = feed,
                PreviousLineWasMotion = previousMotion,
                CurrentLine = line,
                CurrentLineNumber = lineNumber
            };

        public static BufferedStreamResult Stopped(int confirmed, int sent, double x, double y, double feed, bool previousMotion, string line, int lineNumber)
            => new()
            {
                Success = false,
                StoppedByUser = true,
                ConfirmedLines = confirmed,
                PhysicallySentLines = sent,
                CurrentX = x,
                CurrentY = y,
                CurrentFeed = feed,
                PreviousLineWasMotion = previousMotion,
                CurrentLine = line,
                CurrentLineNumber = lineNumber,
                LaserOffAlreadySent = true
            };

        public static BufferedStreamResult Failure(int confirmed, int sent, double x, double y, double feed, bool previousMotion, string line, int lineNumber, string response, int timeoutMs, string category, string reason, string message, Exception? exception = null)
            => new()
            {
                Success = false,
                ConfirmedLines = confirmed,
                PhysicallySentLines = sent,
                CurrentX = x,
                CurrentY = y,
                CurrentFeed = feed,
                PreviousLineWasMotion = previousMotion,
                CurrentLine = line ?? string.Empty,
                CurrentLineNumber = lineNumber,
                ResponseText = response ?? string.Empty,
                TimeoutMs = Math.Max(0, timeoutMs),
                FailureCategory = category ?? string.Empty,
                FailureReason = reason ?? string.Empty,
                Message = message ?? string.Empty,
                Exception = exception
            };
    }

    /// <summary>
    /// Streams with several lines in flight, within the RX byte budget. It never resends and never
    /// reorders. Any failure stops sending and returns the state as of the last confirmed line.
    /// </summary>
    private static async Task<BufferedStreamResult> StreamLinesBufferedAsync(
        IGrblConnection port,
        IReadOnlyList<string> lines,
        LaserJobRequest request,
        StreamWriter writer,
        BufferedStreamingResolution resolution,
        Stopwatch jobStopwatch,
        Queue<string> recentSentLines,
        Queue<string> recentResponses,
        CancellationToken cancellationToken)
    {
        // The controller holds the byte and line budget and matches responses to sent lines in
        // FIFO order.
        var controller = new GrblBufferedStreamController(
            resolution.RxBufferBytes,
            resolution.SafetyMarginBytes,
            resolution.MaximumInFlightLines);

        int nextLineIndex = 0;
        int confirmedLines = 0;
        double currentX = 0;
        double currentY = 0;
        double currentFeed = 0;
        bool previousLineWasMotion = false;
        double predictedX = 0;
        double predictedY = 0;
        double predictedFeed = 0;
        bool predictedPreviousLineWasMotion = false;
        string currentLine = string.Empty;
        int currentLineNumber = 0;
        int lastCommittedCheckpointLine = 0;

        // Applies parsed responses in arrival order. Returns a failure result on the first error
        // or alarm, or null when streaming can go on.
        async Task<BufferedStreamResult?> ApplyResponsesAsync(IReadOnlyList<GrblBufferedResponse> responses)
        {
            foreach (var response in responses)
            {
                EnqueueLimited(recentResponses, "< " + CleanOneLine(response.Text), 30);
                await WriteSerialResponseAsync(writer, response.Text + Environment.NewLine, request, false).ConfigureAwait(false);

                switch (response.Kind)
                {
                    case GrblBufferedResponseKind.Acknowledgement:
                    {
                        // An ok with no pending line is tolerated without counting, so an
                        // unmatched ok cannot push the confirmed count past the sent count.
                        if (response.PendingLine is not null)
                        {
                            confirmedLines++;
                            currentLine = response.PendingLine.Text;
                            currentLineNumber = response.PendingLine.LineNumber;
                            UpdateStreamPositionFromLine(response.PendingLine.Text, ref currentX, ref currentY, ref currentFeed, out previousLineWasMotion);
                            ReportProgress(request, nextLineIndex, confirmedLines, lines.Count, currentLineNumber, currentLine, currentX, currentY, currentFeed, true);
                            if (confirmedLines == 1 || confirmedLines == lines.Count || confirmedLines % 100 == 0)
                                request.UserLog?.Invoke($"Stream G-code: {confirmedLines}/{lines.Count} righe confermate.");
                        }
                        await DebugBufferAsync("ok").ConfigureAwait(false);
                        break;
                    }

                    case GrblBufferedResponseKind.Error:
                    case GrblBufferedResponseKind.Alarm:
                        return CreateErrorResult(response);

                    default:
                        // Status reports are informative in buffered mode and are not mixed with the
                        // ok/error FIFO. An Alarm status or a fatal text still stops the stream.
                        if (response.Text.StartsWith("<Alarm", StringComparison.OrdinalIgnoreCase)
                            || ContainsFatalMachineResponse(response.Text))
                        {
                            return CreateErrorResult(response);
                        }
                        break;
                }
            }

            return null;
        }

        BufferedStreamResult CreateErrorResult(GrblBufferedResponse response)
        {
            // The error is blamed on the line it was matched to, or else on the oldest line in
            // flight. That is the first unconfirmed line in the FIFO.
            GrblBufferedPendingLine? oldest = response.PendingLine ?? controller.OldestPending;
            string errorLine = oldest?.Text ?? currentLine;
            int errorLineNumber = oldest?.LineNumber ?? Math.Max(1, currentLineNumber);
            return BufferedStreamResult.Failure(
                confirmedLines,
                nextLineIndex,
                currentX,
                currentY,
                currentFeed,
                previousLineWasMotion,
                errorLine,
                errorLineNumber,
                response.Text,
                0,
                "Errore/allarme GRBL",
                "GRBL ha restituito error/alarm mentre erano presenti righe nel buffer controllato.",
                $"La macchina ha interrotto il lavoro alla riga {errorLineNumber}/{lines.Count}: {CleanOneLine(response.Text)}");
        }

        async Task DebugBufferAsync(string label)
        {
            if (!request.DetailedBufferLog) return;

            string message = $"BUFFER {label}: {controller.PendingBytes}/{controller.UsableBufferBytes} byte, " +
                             $"{controller.PendingCount}/{controller.MaximumInFlightLines} righe in volo, confermate {confirmedLines}/{lines.Count}.";
            await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; {message}");
            request.TechnicalLog?.Invoke("; " + message);
        }

        try
        {
            // The loop ends on confirmed lines, not sent lines, so the last lines in flight still
            // need their ok before success is returned.
            while (confirmedLines < lines.Count)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (request.ShouldStop?.Invoke() == true)
                {
                    await SendEmergencyStopOnOpenPortAsync(port, writer, request).ConfigureAwait(false);
                    return BufferedStreamResult.Stopped(
                        confirmedLines,
                        nextLineIndex,
                        currentX,
                        currentY,
                        currentFeed,
                        previousLineWasMotion,
                        controller.OldestPending?.Text ?? currentLine,
                        controller.OldestPending?.LineNumber ?? currentLineNumber);
                }

                if (request.ShouldPause?.Invoke() == true)
                {
                    jobStopwatch.Stop();
                    var pauseClock = Stopwatch.StartNew();
                    bool safePauseSent = false;
                    bool pauseConfirmed = false;
                    long nextPauseStatusProbe = 0;
                    var pauseStatusBuffer = new StringBuilder();
                    while (request.ShouldPause?.Invoke() == true)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (request.ShouldStop?.Invoke() == true)
                        {
                            await SendEmergencyStopOnOpenPortAsync(port, writer, request).ConfigureAwait(false);
                            if (pauseConfirmed) request.PauseStateChanged?.Invoke(false, "Pausa terminata da STOP.");
                            return BufferedStreamResult.Stopped(confirmedLines, nextLineIndex, currentX, currentY, currentFeed, previousLineWasMotion,
                                controller.OldestPending?.Text ?? currentLine,
                                controller.OldestPending?.LineNumber ?? currentLineNumber);
                        }
                        // The safety door command is sent only once per pause. Later passes only
                        // poll status and drain replies.
                        if (!safePauseSent)
                        {
                            port.WriteRealtime(GrblSafetyDoorRealtimeCommand);
                            await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] > 0x84 ; pausa sicura laser / Safety Door GRBL");
                            request.TechnicalLog?.Invoke("> 0x84 ; pausa sicura laser / Safety Door GRBL");
                            await writer.FlushAsync();
                            safePauseSent = true;
                        }

                        if (port.BytesToRead > 0)
                        {
                            string incoming = port.ReadExisting();
                            if (!string.IsNullOrEmpty(incoming))
                            {
                                pauseStatusBuffer.Append(incoming);
                                if (pauseStatusBuffer.Length > 8192) pauseStatusBuffer.Remove(0, pauseStatusBuffer.Length - 4096);
                                // Replies that arrive during pause still go through the FIFO, so
                                // oks for lines already in flight are counted and an alarm ends
                                // the pause.
                                var responses = controller.AppendIncoming(incoming);
                                var handled = await ApplyResponsesAsync(responses).ConfigureAwait(false);
                                if (handled is not null)
                                {
                                    if (pauseConfirmed) request.PauseStateChanged?.Invoke(false, "Pausa interrotta da errore macchina.");
                                    return handled;
                                }

                                string pausedState = GetLatestMachineState(pauseStatusBuffer.ToString());
                                if (!pauseConfirmed && pausedState.Equals("Door", StringComparison.OrdinalIgnoreCase))
                                {
                                    pauseConfirmed = true;
                                    request.PauseStateChanged?.Invoke(true, "Controller in Door: movimento fermo e laser disattivato.");
                                }
                                else if (!pauseConfirmed && pausedState.Equals("Hold", StringComparison.OrdinalIgnoreCase))
                                {
                                    request.UserLog?.Invoke("Il controller ha eseguito solo Feed Hold senza confermare lo spegnimento laser: eseguo STOP di sicurezza.");
                                    await SendEmergencyStopOnOpenPortAsync(port, writer, request).ConfigureAwait(false);
                                    return BufferedStreamResult.Stopped(confirmedLines, nextLineIndex, currentX, currentY,
                                        currentFeed, previousLineWasMotion,
                                        controller.OldestPending?.Text ?? currentLine,
                                        controller.OldestPending?.LineNumber ?? currentLineNumber);
                                }
                            }
                        }

                        // If Door is not confirmed within SafePauseConfirmationTimeoutMs, the
                        // laser may still be on. The pause then turns into a full stop.
                        if (!pauseConfirmed && pauseClock.ElapsedMilliseconds >= SafePauseConfirmationTimeoutMs)
                        {
                            request.UserLog?.Invoke("Pausa sicura non confermata dal controller: eseguo STOP per evitare che il laser resti acceso.");
                            await SendEmergencyStopOnOpenPortAsync(port, writer, request).ConfigureAwait(false);
                            return BufferedStreamResult.Stopped(confirmedLines, nextLineIndex, currentX, currentY,
                                currentFeed, previousLineWasMotion,
                                controller.OldestPending?.Text ?? currentLine,
                                controller.OldestPending?.LineNumber ?? currentLineNumber);
                        }

                        // Il programma G-code resta invariato, quindi si usa il realtime status
                        // nativo GRBL/grblHAL. La risposta include Door/Hold/Run/Idle.
                        if (pauseClock.ElapsedMilliseconds >= nextPauseStatusProbe)
                        {
                            port.WriteRealtime((byte)'?');
                            nextPauseStatusProbe = pauseClock.ElapsedMilliseconds + 350;
                        }
                        await Task.Delay(20, cancellationToken).ConfigureAwait(false);
                    }
                    // Resume '~' is sent only if the door command actually went out, since a pause
                    // that ended before the first pass sent nothing.
                    if (safePauseSent)
                    {
                        port.WriteRealtime((byte)'~');
                        await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] > ~ ; ripresa realtime GRBL con ripristino automatico laser");
                        request.TechnicalLog?.Invoke("> ~ ; ripresa realtime GRBL con ripristino automatico laser");
                        await writer.FlushAsync();
                    }
                    if (pauseConfirmed) request.PauseStateChanged?.Invoke(false, "Lavorazione ripresa.");
                    jobStopwatch.Start();
                }

                var nextCheckpoint = FindNextCheckpoint(request.SafeCheckpoints, lastCommittedCheckpointLine);
                // A checkpoint is taken only after every line before it has been sent and
                // confirmed, with nothing in flight. Then the Idle wait really marks a movement
                // boundary.
                if (nextCheckpoint is not null && nextLineIndex >= nextCheckpoint.ResumeLineIndex && controller.PendingCount == 0)
                {
                    var checkpointWait = await WaitForMachineIdleAtCheckpointAsync(port, writer, request, nextCheckpoint, cancellationToken).ConfigureAwait(false);
                    if (checkpointWait.StoppedByUser)
                        return BufferedStreamResult.Stopped(confirmedLines, nextLineIndex, currentX, currentY,
                            currentFeed, previousLineWasMotion, currentLine, currentLineNumber);
                    lastCommittedCheckpointLine = nextCheckpoint.ResumeLineIndex;
                    request.SafeCheckpointReached?.Invoke(nextCheckpoint, confirmedLines);
                    // continue re-runs stop, pause and checkpoint checks before sending anything
                    // past the checkpoint.
                    continue;
                }

                bool wroteData = false;
                // Sending stops at the next checkpoint's line index so that lines after it are not
                // queued before the Idle wait.
                while (nextLineIndex < lines.Count && (nextCheckpoint is null || nextLineIndex < nextCheckpoint.ResumeLineIndex) && controller.CanQueue(lines[nextLineIndex]))
                {
                    string line = lines[nextLineIndex];
                    int lineNumber = nextLineIndex + 1;
                    int lineTimeoutMs = ComputeAdaptiveResponseTimeoutMs(
                        line,
                        request.ResponseTimeoutMs,
                        predictedX,
                        predictedY,
                        predictedFeed,
                        predictedPreviousLineWasMotion);

                    currentLine = line;
                    currentLineNumber = lineNumber;
                    await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] > {line}");
                    EnqueueLimited(recentSentLines, $"> {lineNumber}/{lines.Count}: {CleanOneLine(line)}", 30);
                    if (request.MirrorFullStreamToTechnicalLog) request.TechnicalLog?.Invoke("> " + line);

                    // The line is written before Enqueue. If the write throws, the line was never
                    // counted in flight, and the outer catch reports the previous state.
                    port.Write(line + "\n");
                    controller.Enqueue(lineNumber, line, jobStopwatch.ElapsedMilliseconds, lineTimeoutMs);
                    nextLineIndex++;
                    wroteData = true;

                    ReportProgress(request, nextLineIndex, confirmedLines, lines.Count, lineNumber, line, currentX, currentY, currentFeed, true);
                    // The predicted position runs ahead of the confirmed one, because timeouts for
                    // queued lines must start from where earlier queued moves will end.
                    UpdateStreamPositionFromLine(line, ref predictedX, ref predictedY, ref predictedFeed, out predictedPreviousLineWasMotion);
                    await DebugBufferAsync("invio").ConfigureAwait(false);
                }

                // With an empty buffer, a line that still cannot be queued would never fit, so the
                // loop would stall. It is reported as a failure instead.
                if (nextLineIndex < lines.Count && controller.PendingCount == 0 && controller.IsLineTooLarge(lines[nextLineIndex]))
                {
                    string tooLargeLine = lines[nextLineIndex];
                    int length = GrblBufferedStreamController.GetLineByteCount(tooLargeLine);
                    return BufferedStreamResult.Failure(
                        confirmedLines,
                        nextLineIndex,
                        currentX,
                        currentY,
                        currentFeed,
                        previousLineWasMotion,
                        tooLargeLine,
                        nextLineIndex + 1,
                        string.Empty,
                        0,
                        "Riga G-code troppo lunga",
                        "La riga occupa " + length + " byte ma il buffer configurato ne consente " + controller.UsableBufferBytes + ".",
                        "Streaming buffer fermato: la riga " + (nextLineIndex + 1) + "/" + lines.Count + " supera la capacità RX utilizzabile. Riduci i commenti/comandi o usa la modalità compatibile.");
                }

                bool receivedData = false;
                if (port.BytesToRead > 0)
                {
                    string incoming = port.ReadExisting();
                    if (!string.IsNullOrEmpty(incoming))
                    {
                        receivedData = true;
                        var handled = await ApplyResponsesAsync(controller.AppendIncoming(incoming)).ConfigureAwait(false);
                        if (handled is not null) return handled;
                    }
                }

                if (confirmedLines >= lines.Count) break;

                var oldest = controller.OldestPending;
                long now = jobStopwatch.ElapsedMilliseconds;
                // Only the oldest line's deadline is checked. Lines are acknowledged in FIFO
                // order, so newer lines cannot be late before it is.
                if (oldest is not null && now >= oldest.DeadlineMilliseconds)
                {
                    // Some controllers omit an immediate ok for a command that physically runs for a long time.
                    // Before declaring a FIFO timeout, send GRBL's realtime status query and give a status/response
                    // pass a brief chance to arrive. If the controller is still Run/Hold/Jog/Home, extend only the
                    // oldest line; commit M5 from a status reporting laser speed 0 because GRBL may acknowledge it
                    // with ok much later.
                    string lastStatus = string.Empty;

                    port.WriteRealtime((byte)'?');
                    await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] > ? ; timeout buffer, riga più vecchia {oldest.LineNumber}/{lines.Count}");
                    request.TechnicalLog?.Invoke($"> ? ; timeout buffer riga {oldest.LineNumber}");
                    await writer.FlushAsync();

                    var statusGrace = Stopwatch.StartNew();
                    // The grace window lasts up to 1.5 s and stops early if the oldest line gets
                    // acknowledged or rejected while it waits.
                    while (statusGrace.ElapsedMilliseconds < 1500)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (request.ShouldStop?.Invoke() == true)
                        {
                            await SendEmergencyStopOnOpenPortAsync(port, writer, request).ConfigureAwait(false);
                            return BufferedStreamResult.Stopped(confirmedLines, nextLineIndex, currentX, currentY,
                                currentFeed, previousLineWasMotion,
                                controller.OldestPending?.Text ?? oldest.Text,
                                controller.OldestPending?.LineNumber ?? oldest.LineNumber);
                        }

                        if (port.BytesToRead > 0)
                        {
                            string incoming = port.ReadExisting();
                            var responses = controller.AppendIncoming(incoming);
                            foreach (GrblBufferedResponse status in responses)
                            {
                                if (status.Kind == GrblBufferedResponseKind.Status)
                                    lastStatus = status.Text;
                            }
                            var handled = await ApplyResponsesAsync(responses).ConfigureAwait(false);
                            if (handled is not null) return handled;

                            if (controller.OldestPending is null || controller.OldestPending.LineNumber != oldest.LineNumber)
                                break;
                        }

                        await Task.Delay(20, cancellationToken).ConfigureAwait(false);
                    }

                    var stillOldest = controller.OldestPending;
                    // The oldest line was confirmed or failed during the grace window, so it is no
                    // longer late. The main loop continues.
                    if (stillOldest is null || stillOldest.LineNumber != oldest.LineNumber)
                        continue;

                    // M5 is force-acknowledged only when a status shows FS speed 0. The matching
                    // ok may arrive later, and the controller is expected to handle that stray ok
                    // without counting it again.
                    if (IsLaserOffCommand(stillOldest.Text) && LooksLikeLaserOffStatus(lastStatus))
                    {
                        GrblBufferedPendingLine? acknowledged = controller.ForceAcknowledgeOldest();
                        if (acknowledged is not null)
                        {
                            confirmedLines++;
                            currentLine = acknowledged.Text;
                            currentLineNumber = acknowledged.LineNumber;
                            UpdateStreamPositionFromLine(acknowledged.Text, ref currentX, ref currentY, ref currentFeed, out previousLineWasMotion);
                            ReportProgress(request, nextLineIndex, confirmedLines, lines.Count, currentLineNumber, currentLine, currentX, currentY, currentFeed, true);
                            await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; WARNING: M5 senza ok, recuperato da status FS=0 in modalità buffer");
                            request.TechnicalLog?.Invoke("WARNING: M5 buffer senza ok, recuperato con status FS=0.");
                            await DebugBufferAsync("recupero M5").ConfigureAwait(false);
                            continue;
                        }
                    }

                    int maxWaitForLine = GetMaximumWaitForLineMs(stillOldest.Text);
                    long elapsedForLine = jobStopwatch.ElapsedMilliseconds - stillOldest.SentAtMilliseconds;
                    // Extends the deadline only while the controller reports Run/Hold/Jog/Home and
                    // the line's total wait is under its cap from GetMaximumWaitForLineMs.
                    if (ContainsBusyMachineStatus(lastStatus) && elapsedForLine < maxWaitForLine)
                    {
                        controller.ExtendOldestDeadline(jobStopwatch.ElapsedMilliseconds, 45000, maxWaitForLine);
                        await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; Timeout buffer provvisorio: controller ancora occupato ({CleanOneLine(lastStatus)}), attesa estesa per riga {stillOldest.LineNumber}");
                        request.TechnicalLog?.Invoke($"; Buffer: attesa estesa per riga {stillOldest.LineNumber}, controller occupato.");
                        await writer.FlushAsync();
                        continue;
                    }

                    // The reported timeout is the real time since the line was sent, clamped to
                    // the int range. The original deadline is not used here.
                    int effectiveTimeoutMs = (int)Math.Min(int.MaxValue, Math.Max(0, elapsedForLine));
                    return BufferedStreamResult.Failure(
                        confirmedLines,
                        nextLineIndex,
                        currentX,
                        currentY,
                        currentFeed,
                        previousLineWasMotion,
                        stillOldest.Text,
                        stillOldest.LineNumber,
                        lastStatus,
                        effectiveTimeoutMs,
                        "Timeout GRBL buffer",
                        "La riga più vecchia nel buffer non ha ricevuto ok/error entro il tempo previsto e il controller non ha confermato uno stato occupato recuperabile.",
                        $"Timeout GRBL alla riga {stillOldest.LineNumber}/{lines.Count}: {controller.PendingCount} righe erano ancora in volo. Stream fermato senza reinvii.");
                }

                // A short sleep is taken only when nothing was sent or received. This keeps the
                // loop from spinning while staying responsive.
                if (!wroteData && !receivedData)
                    await Task.Delay(4, cancellationToken).ConfigureAwait(false);
            }

            await writer.FlushAsync();
            return BufferedStreamResult.Completed(confirmedLines, nextLineIndex, currentX, currentY, currentFeed, previousLineWasMotion, currentLine, currentLineNumber);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // On an exception, the returned result carries only the exception. SerialGCodeStreamer
            // fills category, reason and message from ClassifyConnectionFailure.
            var oldest = controller.OldestPending;
            return BufferedStreamResult.Failure(
                confirmedLines,
                nextLineIndex,
                currentX,
                currentY,
                currentFeed,
                previousLineWasMotion,
                oldest?.Text ?? currentLine,
                oldest?.LineNumber ?? currentLineNumber,
                controller.LastStatusText,
                0,
                string.Empty,
                string.Empty,
                string.Empty,
                ex);
        }
    }

    private static async Task ReportMachineFailureBestEffortAsync(LaserJobRequest request, LaserJobFailureInfo failureInfo, CancellationToken cancellationToken)
    {
        try
        {
            var licenseManager = new Mitania.Licensing.LicenseManager();
            await licenseManager.LoadLocalLicenseAsync(cancellationToken).ConfigureAwait(false);
            var (queued, message) = await LaserJobReportService.SaveAndUploadAsync(licenseManager, failureInfo, cancellationToken).ConfigureAwait(false);
            request.UserLog?.Invoke(queued ? "Report errore lavorazione inviato al pannello Admin." : ("Report errore lavorazione salvato in locale: " + message));
        }
        catch (Exception ex)
        {
            request.UserLog?.Invoke("Report errore lavorazione non inviato: " + ex.Message);
        }
    }

    private static LaserJobFailureInfo BuildFailureInfo(
        LaserJobRequest request,
        IReadOnlyList<string> lines,
        int sentLines,
        int currentLineNumber,
        string currentLine,
        string responseText,
        int timeoutMs,
        double currentX,
        double currentY,
        double currentFeed,
        string streamLogPath,
        string localFailureReportPath,
        string category,
        string reason,
        string message,
        Stopwatch stopwatch,
        DateTimeOffset startedAtUtc,
        Queue<string> recentSentLines,
        Queue<string> recentResponses,
        Exception? exception = null)
    {
        int total = lines.Count;
        // With no line number, the report focuses on the count of sent lines, clamped to 0..total.
        // 0 shows the first lines of the program.
        int focusLine = currentLineNumber > 0 ? currentLineNumber : Math.Min(total, Math.Max(0, sentLines));
        string[] gcodeContext = BuildGCodeContext(lines, focusLine);
        var actualConnection = request.ResolveConnection();
        return new LaserJobFailureInfo
        {
            JobId = string.IsNullOrWhiteSpace(request.JobId) ? LaserJobReportService.CreateJobId() : request.JobId,
            JobKind = string.IsNullOrWhiteSpace(request.JobKind) ? "Lavorazione laser" : request.JobKind,
            StartedAtUtc = startedAtUtc,
            FailedAtUtc = DateTimeOffset.UtcNow,
            Duration = stopwatch.Elapsed,
            PortName = actualConnection.DisplayName,
            BaudRate = actualConnection.Kind == GrblConnectionKind.Serial ? actualConnection.BaudRate : 0,
            MachineProfile = request.MachineProfile,
            TotalLines = total,
            SentLines = Math.Max(0, sentLines),
            FailedLineNumber = focusLine,
            TimeoutMs = Math.Max(0, timeoutMs),
            FailureCategory = category,
            FailureReason = reason,
            Message = message,
            CurrentLine = currentLine ?? string.Empty,
            MachineResponse = responseText ?? string.Empty,
            LastKnownPosition = "X" + FmtReport(currentX) + " Y" + FmtReport(currentY) + " F" + FmtReport(currentFeed),
            SerialLogPath = streamLogPath,
            LocalFailureReportPath = localFailureReportPath,
            ExceptionType = exception?.GetType().FullName ?? string.Empty,
            ExceptionMessage = exception?.Message ?? string.Empty,
            ExceptionStackTrace = exception?.ToString() ?? string.Empty,
            GCodeContext = gcodeContext,
            RecentSentLines = recentSentLines.ToArray(),
            RecentMachineResponses = recentResponses.ToArray()
        };
    }

    private static string[] BuildGCodeContext(IReadOnlyList<string> lines, int currentLineNumber)
    {
        if (lines.Count == 0) return Array.Empty<string>();
        if (currentLineNumber <= 0)
        {
            int count = Math.Min(lines.Count, 12);
            var block = new string[count];
            for (int i = 0; i < count; i++) block[i] = "     " + (i + 1).ToString(CultureInfo.InvariantCulture).PadLeft(6) + ": " + lines[i];
            return block;
        }

        // Shows up to 8 lines on each side, clamped to the program. Example: line 3 of 100 shows
        // lines 1 to 11.
        int first = Math.Max(1, currentLineNumber - 8);
        int last = Math.Min(lines.Count, currentLineNumber + 8);
        var result = new List<string>();
        for (int index = first; index <= last; index++)
        {
            string marker = index == currentLineNumber ? " >>> " : "     ";
            result.Add(marker + index.ToString(CultureInfo.InvariantCulture).PadLeft(6) + ": " + lines[index - 1]);
        }
        return result.ToArray();
    }

    private static void EnqueueLimited(Queue<string> queue, string value, int maxItems)
    {
        // Blank entries are dropped. The queue keeps only the newest maxItems entries.
        if (string.IsNullOrWhiteSpace(value)) return;
        queue.Enqueue(value.Trim());
        while (queue.Count > maxItems) queue.Dequeue();
    }

    private static bool IsAlreadyReportedLaserJobException(Exception exception)
    {
        // Recognizes reports by the "Report:" text in an IOException message. Changing that text
        // in the thrown messages would lead to duplicate reports.
        return exception is IOException
            && (exception.Message?.Contains("Report:", StringComparison.OrdinalIgnoreCase) ?? false);
    }

    private static List<string> ParseGCodeLines(string gcode)
    {
        var result = new List<string>();
        using var reader = new StringReader(gcode ?? string.Empty);
        string? raw;
        while ((raw = reader.ReadLine()) is not null)
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith(";", StringComparison.Ordinal)) continue;
            // Mitania does not currently emit parenthesized comments alone, but defensive
            // filtering protects grblHAL/Grbl devices from nonstandard program text.
            if (line.StartsWith("(", StringComparison.Ordinal) && line.EndsWith(")", StringComparison.Ordinal)) continue;
            result.Add(line);
        }
        return result;
    }


    private readonly record struct MachineProbeResult(bool Detected, string RawText);

    private static MachineProbeResult ProbeMachine(IGrblConnection port, int timeoutMs, CancellationToken cancellationToken)
    {
        var received = new StringBuilder();
        var watch = Stopwatch.StartNew();
        // The probe waits at least 12 s even if the handshake timeout is shorter, because boot
        // banners can be slow.
        int effectiveTimeoutMs = Math.Max(timeoutMs, 12000);

        // No forced reset and no filler bytes. A first line helps some controllers
        // complete a recently opened USB/Ethernet connection.
        const long noneStatusProbe = -1000;

        Thread.Sleep(750);
        TryAppendAvailable(port, received);

        try
        {
            // Some grblHAL adapters need an idle line before accepting the first
            // supported GRBL command on a freshly opened serial/TCP connection.
            port.Write("\r\n$I\r\n");
        }
        catch (GrblConnectionIOException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Ordinary write failures become a "not detected" result, while
            // GrblConnectionIOException still propagates as a connection fault.
            return new MachineProbeResult(false, "Invio probe '$I' fallito: " + ex.Message);
        }
        // Starting at -1000 makes the first loop pass send '?' right away, since elapsed minus
        // -1000 is already at least 750.
        long lastStatusProbe = noneStatusProbe;

        while (watch.ElapsedMilliseconds < effectiveTimeoutMs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string partial = received.ToString();
            if (LooksLikeGrblResponse(partial))
                return new MachineProbeResult(true, partial.Trim());

            if (watch.ElapsedMilliseconds - lastStatusProbe >= 750)
            {
                try
                {
                    port.WriteRealtime((byte)'?');
                }
                catch (GrblConnectionIOException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    return new MachineProbeResult(false, "Invio probe '?' fallito: " + ex.Message);
                }
                lastStatusProbe = watch.ElapsedMilliseconds;
            }
            Thread.Sleep(50);
            TryAppendAvailable(port, received);
        }

        string raw = received.ToString().Trim();
        return new MachineProbeResult(LooksLikeGrblResponse(raw), raw);
    }

    private static async Task StabilizeControllerAfterProbeAsync(
        IGrblConnection port,
        StreamWriter writer,
        LaserJobRequest request,
        string probeText,
        CancellationToken cancellationToken)
    {
        // Settles the controller after a successful probe. It drains boot output and waits for a
        // status report so late boot text is not taken as the reply to the first job line.
        string source = probeText ?? string.Empty;
        // These markers suggest the controller has just rebooted, perhaps because opening the port
        // reset it. In that case the wait stretches from 750 ms to 9 s.
        bool likelyResettingController =
            source.Contains("POWERON_RESET", StringComparison.OrdinalIgnoreCase) ||
            source.Contains("SPI_FAST_FLASH_BOOT", StringComparison.OrdinalIgnoreCase) ||
            source.Contains("HTTP Started", StringComparison.OrdinalIgnoreCase) ||
            source.Contains("TELNET Started", StringComparison.OrdinalIgnoreCase);

        int waitMs = likelyResettingController ? 9000 : 750;
        var watch = Stopwatch.StartNew();
        var buffer = new StringBuilder();
        long nextStatusProbeMs = 0;

        while (watch.ElapsedMilliseconds < waitMs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            TryAppendAvailable(port, buffer);
            string text = buffer.ToString();
            // Stops early on the first status report or on an unlock message, so a controller that
            // is already ready costs no extra delay.
            if (LooksLikeReadyStatus(text) || text.Contains("Caution: Unlocked", StringComparison.OrdinalIgnoreCase))
                break;

            if (watch.ElapsedMilliseconds >= nextStatusProbeMs)
            {
                // Status is polled every 500 ms because a rebooting controller ignores '?' until
                // it is up.
                port.WriteRealtime((byte)'?');
                nextStatusProbeMs = watch.ElapsedMilliseconds + 500;
            }
            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        }

        if (buffer.Length > 0)
        {
            await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; Messaggi controller durante stabilizzazione:");
            await WriteSerialResponseAsync(writer, buffer.ToString(), request, mirrorToUserLog: false).ConfigureAwait(false);
        }

        await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; Controller stabilizzato prima dello stream");
        await writer.FlushAsync();
    }

    private readonly record struct SerialLineResponse(string Text, bool TimedOut, bool StoppedByUser);

    private static SerialLineResponse SendLineAndReadResponse(IGrblConnection port, string line, int timeoutMs, CancellationToken cancellationToken, LaserJobRequest request, StreamWriter writer, ref bool laserOffAlreadySent)
    {
        // Sends exactly one line and then blocks until ok, error:, alarm:, a disconnect line,
        // stop, or timeout. This is the bufferless handshake, so at most one line is in the
        // controller at a time.
        port.Write(line + "\n");

        var received = new StringBuilder();
        var watch = Stopwatch.StartNew();

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (request.ShouldStop?.Invoke() == true)
            {
                SendEmergencyStopOnOpenPortSync(port, writer, request);
                laserOffAlreadySent = true;
                return new SerialLineResponse(received.ToString().Trim(), TimedOut: false, StoppedByUser: true);
            }

            if (request.ShouldPause?.Invoke() == true)
            {
                // The watch is stopped during pause so time spent waiting for the operator does
                // not count toward this line's timeout.
                watch.Stop(); // Il tempo di attesa manuale non deve contare come blocco seriale.
                if (WaitWhilePausedSync(port, writer, request, received, cancellationToken))
                {
                    laserOffAlreadySent = true;
                    return new SerialLineResponse(received.ToString().Trim(), TimedOut: false, StoppedByUser: true);
                }
                watch.Start();
            }

            if (!port.IsOpen)
                throw CreateClosedConnectionException(port, "attesa della conferma GRBL");

            TryAppendAvailable(port, received);
            string partial = received.ToString();
            // A status report alone does not end the wait. Only an ok, error:, alarm: or
            // disconnect line does.
            if (IsTerminalGrblResponse(partial))
                return new SerialLineResponse(partial.Trim(), TimedOut: false, StoppedByUser: false);

            if (watch.ElapsedMilliseconds > timeoutMs)
            {
                if (TryPollBusyStatusAfterTimeout(port, received, writer, line, cancellationToken))
                {
                    int maxWaitForLine = GetMaximumWaitForLineMs(line);
                    // Extends only while below the cap. At the cap the busy state is logged and
                    // the timeout becomes fatal.
                    if (timeoutMs < maxWaitForLine)
                    {
                        // Each busy status adds 45 s, capped at the line's maximum wait. Once the
                        // cap is reached, the next timeout is final.
                        timeoutMs = Math.Min(timeoutMs + 45000, maxWaitForLine);
                        writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] ; Timeout provvisorio: macchina ancora occupata, nuova attesa massima riga = {timeoutMs.ToString(CultureInfo.InvariantCulture)} ms");
                        writer.Flush();
                        continue;
                    }

                    writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] ; Timeout confermato: macchina ancora occupata oltre il limite massimo della riga ({maxWaitForLine.ToString(CultureInfo.InvariantCulture)} ms)");
                    writer.Flush();
                }
                // TimedOut is returned with whatever text arrived, so the caller can log a partial
                // response in the report.
                return new SerialLineResponse(received.ToString().Trim(), TimedOut: true, StoppedByUser: false);
            }

            Thread.Sleep(2);
        }
    }

    private readonly record struct FirmwareSettingsValidationResult(bool Success, string Message);

    private static FirmwareSettingsValidationResult ValidateRasterFirmwareSettings(
        IGrblConnection port,
        LaserJobRequest request,
        StreamWriter writer,
        CancellationToken cancellationToken,
        ref bool laserOffAlreadySent,
        bool usesM3)
    {
        TryDiscardSerialBuffers(port);

        // Safety first: the entire preflight occurs while M5 is being asserted. Only after the
        // controller has acknowledged that this is a true zero-power state may $$ be queried.
        writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] > M5 ; preflight raster");
        writer.Flush();
        // M5 must be confirmed before $$ is queried. A timeout or fatal reply blocks the raster
        // job.
        var laserOff = SendLineAndReadResponse(
            port,
            "M5",
            Math.Max(request.ResponseTimeoutMs, 12000),
            cancellationToken,
            request,
            writer,
            ref laserOffAlreadySent);

        if (laserOff.TimedOut || laserOff.StoppedByUser || ContainsFatalMachineResponse(laserOff.Text))
        {
            return new FirmwareSettingsValidationResult(
                false,
                "Raster bloccato: il controller non ha confermato M5 prima della verifica GRBL.");
        }

        laserOffAlreadySent = true;
        TryDiscardSerialBuffers(port);

        writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] > $$ ; verifica $30/$32 raster");
        writer.Flush();
        var settings = SendSettingsQueryAndReadResponse(
            port,
            Math.Max(request.ResponseTimeoutMs, 15000),
            cancellationToken,
            request,
            writer,
            ref laserOffAlreadySent);

        if (!string.IsNullOrWhiteSpace(settings.Text))
        {
            writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] < {settings.Text.Replace("\r", " ").Replace("\n", " | ")}");
            writer.Flush();
        }

        // An unreadable $$ only warns for raster. Success stays true and the job continues.
        if (settings.TimedOut || settings.StoppedByUser || ContainsFatalMachineResponse(settings.Text))
        {
            return new FirmwareSettingsValidationResult(
                true,
                "Raster: impossibile leggere automaticamente $30/$32. Verifica che Max S del profilo coincida con $30 e che Laser Mode sia $32=1 prima di incidere fotografie.");
        }

        bool hasMaxS = TryReadGrblSetting(settings.Text, 30, out double actualMaxS);
        bool hasLaserMode = TryReadGrblSetting(settings.Text, 32, out double laserMode);
        if (!hasMaxS || !hasLaserMode)
        {
            return new FirmwareSettingsValidationResult(
                true,
                "Raster: il controller non espone $30 e/o $32. Verifica manualmente Max S e Laser Mode; senza $32=1 le variazioni S del dithering possono fermare il planner ad ogni pixel.");
        }

        int expectedMaxS = Math.Max(1, request.ExpectedMaxSValue);
        // Max S must equal the profile within 0.5. Otherwise S percentages would map to the wrong
        // power.
        if (Math.Abs(actualMaxS - expectedMaxS) > 0.5)
        {
            return new FirmwareSettingsValidationResult(
                false,
                $"Raster bloccato: il profilo usa Max S {expectedMaxS.ToString(CultureInfo.InvariantCulture)}, " +
                $"ma il controller dichiara $30={actualMaxS.ToString("0.###", CultureInfo.InvariantCulture)}. " +
                "In queste condizioni la percentuale di potenza non corrisponde a quella impostata nel layer.");
        }

        if (Math.Abs(laserMode - 1.0) > 0.0001)
        {
            return new FirmwareSettingsValidationResult(
                false,
                "Raster bloccato: GRBL Laser Mode deve essere attivo ($32=1), mentre il controller dichiara " +
                $"$32={laserMode.ToString("0.###", CultureInfo.InvariantCulture)}. " +
                "Con $32=0 il controller sincronizza/ferma il moto alle variazioni di potenza e il dithering può diventare una campitura bruciata.");
        }

        string motionDetail = usesM3
            ? " M3 costante rilevato: consentito, ma per immagini su GRBL M4 dinamico riduce la sovra-incisione durante accelerazioni e inversioni."
            : " M4 dinamico attivo nel job raster.";
        return new FirmwareSettingsValidationResult(
            true,
            $"Preflight raster superato: $30={actualMaxS.ToString("0.###", CultureInfo.InvariantCulture)}, $32=1." + motionDetail);
    }

    private static FirmwareSettingsValidationResult ValidateCo2FirmwareSettings(
        IGrblConnection port,
        LaserJobRequest request,
        StreamWriter writer,
        CancellationToken cancellationToken,
        ref bool laserOffAlreadySent)
    {
        TryDiscardSerialBuffers(port);

        // Safety first: assert a confirmed true-zero CO2 state before touching $$ or any
        // material-affecting motion.
        writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] > M5 ; preflight CO2");
        writer.Flush();
        var laserOff = SendLineAndReadResponse(
            port,
            "M5",
            Math.Max(request.ResponseTimeoutMs, 12000),
            cancellationToken,
            request,
            writer,
            ref laserOffAlreadySent);

        if (laserOff.TimedOut || laserOff.StoppedByUser || ContainsFatalMachineResponse(laserOff.Text))
        {
            return new FirmwareSettingsValidationResult(
                false,
                "Preflight CO2 interrotto: il controller non ha confermato M5 prima della verifica firmware.");
        }

        laserOffAlreadySent = true;
        TryDiscardSerialBuffers(port);

        // Query settings only after the conservative M5 zero confirmation. This preserves the
        // CO2 safety sequence while satisfying the requested pre-power firmware check.
        writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] > $$ ; verifica $30/$32 CO2");
        writer.Flush();

        var settings = SendSettingsQueryAndReadResponse(
            port,
            Math.Max(request.ResponseTimeoutMs, 15000),
            cancellationToken,
            request,
            writer,
            ref laserOffAlreadySent);

        if (!string.IsNullOrWhiteSpace(settings.Text))
        {
            writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] < {settings.Text.Replace("\r", " ").Replace("\n", " | ")}");
            writer.Flush();
        }

        // For CO2, failing to read $$ blocks the job, unlike the raster check.
        if (settings.TimedOut || settings.StoppedByUser || ContainsFatalMachineResponse(settings.Text))
        {
            return new FirmwareSettingsValidationResult(
                false,
                "Preflight CO2 non riuscito: Mitania non ha potuto leggere le impostazioni GRBL con $$. Disattiva il controllo soltanto se il controller compatibile non espone $30/$32 e hai verificato manualmente Max S e Laser Mode.");
        }

        bool hasMaxS = TryReadGrblSetting(settings.Text, 30, out double actualMaxS);
        bool hasLaserMode = TryReadGrblSetting(settings.Text, 32, out double laserMode);

        if (!hasMaxS || !hasLaserMode)
        {
            return new FirmwareSettingsValidationResult(
                false,
                "Preflight CO2 bloccato: nella risposta $$ mancano $30 e/o $32. Il tubo non verrà attivato finché Max S e Laser Mode non sono verificati.");
        }

        int expectedMaxS = Math.Max(1, request.ExpectedMaxSValue);
        if (Math.Abs(actualMaxS - expectedMaxS) > 0.5)
        {
            return new FirmwareSettingsValidationResult(
                false,
                $"Preflight CO2 bloccato: il profilo usa Max S {expectedMaxS.ToString(CultureInfo.InvariantCulture)}, ma il controller dichiara $30={actualMaxS.ToString("0.###", CultureInfo.InvariantCulture)}. Allinea i due valori prima di lavorare.");
        }

        if (Math.Abs(laserMode - 1.0) > 0.0001)
        {
            return new FirmwareSettingsValidationResult(
                false,
                "Preflight CO2 bloccato: GRBL Laser Mode deve essere attivo ($32=1), mentre il controller dichiara " +
                $"$32={laserMode.ToString("0.###", CultureInfo.InvariantCulture)}.");
        }

        return new FirmwareSettingsValidationResult(
            true,
            $"Preflight CO2 superato: $30={actualMaxS.ToString("0.###", CultureInfo.InvariantCulture)} e $32=1.");
    }

    private static SerialLineResponse SendSettingsQueryAndReadResponse(
        IGrblConnection port,
        int timeoutMs,
        CancellationToken cancellationToken,
        LaserJobRequest request,
        StreamWriter writer,
        ref bool laserOffAlreadySent)
    {
        // $$ replies with many $n= lines and then ok, so the wait ends only on an exact terminal
        // line.
        port.Write("$$\n");

        var received = new StringBuilder();
        var watch = Stopwatch.StartNew();

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (request.ShouldStop?.Invoke() == true)
            {
                SendEmergencyStopOnOpenPortSync(port, writer, request);
                laserOffAlreadySent = true;
                return new SerialLineResponse(received.ToString().Trim(), TimedOut: false, StoppedByUser: true);
            }

            if (!port.IsOpen)
                throw CreateClosedConnectionException(port, "lettura delle impostazioni GRBL");

            TryAppendAvailable(port, received);
            string partial = received.ToString();
            if (HasExactGrblTerminalLine(partial))
                return new SerialLineResponse(partial.Trim(), TimedOut: false, StoppedByUser: false);

            if (watch.ElapsedMilliseconds > timeoutMs)
                return new SerialLineResponse(partial.Trim(), TimedOut: true, StoppedByUser: false);

            Thread.Sleep(2);
        }
    }

    private static bool HasExactGrblTerminalLine(string text)
    {
        // A disconnect line also ends the wait, because no ok will follow it.
        if (ContainsFatalMachineDisconnect(text)) return true;
        foreach (string rawLine in text.Replace("\r", string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string line = rawLine.Trim();
            // Only a line that is exactly "ok" counts, so text such as "lookup" or "[MSG:ok]" is
            // not mistaken for a reply.
            if (string.Equals(line, "ok", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("error:", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("alarm:", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private static bool TryReadGrblSetting(string response, int settingNumber, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(response)) return false;

        string prefix = "$" + settingNumber.ToString(CultureInfo.InvariantCulture) + "=";
        // A CR becomes a line break here instead of being removed, so CR-only replies still split
        // into separate settings lines.
        string[] lines = response.Replace("\r", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        foreach (string rawLine in lines)
        {
            string line = rawLine.Trim();
            int pos = line.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            if (pos < 0) continue;

            string number = line.Substring(pos + prefix.Length).Trim();
            // The value ends at the first space, tab, ';' or '(', so "$30=1000 (rpm max)" reads as
            // 1000.
            int stop = number.IndexOfAny(new[] { ' ', '\t', ';', '(' });
            if (stop >= 0) number = number.Substring(0, stop);
            number = number.Replace(',', '.');

            if (double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return true;
        }

        return false;
    }

    private static bool GCodeContainsContinuousRaster(IReadOnlyList<string> lines)
    {
        // Continuous raster is detected by marker text inside comments of the generated program,
        // not by G-code words.
        return lines.Any(line =>
            line.IndexOf("Raster scanline continua", StringComparison.OrdinalIgnoreCase) >= 0 ||
            line.IndexOf("raster continuo pass", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Identifies programs that can activate the tube or spindle. A pure M5/G0/Travel-Off
    /// program therefore does not trigger the potentially slow/timeout-prone $$ preflight.
    /// </summary>
    private static bool GCodeMayActivateLaser(IReadOnlyList<string> lines)
    {
        foreach (string line in lines)
        {
            // Any S above zero counts as possible power, even without M3/M4, because a modal M3 or
            // M4 could already be active.
            string command = StripInlineComment(line).TrimStart();
            if (ContainsExactMCode(command, 3) ||
                ContainsExactMCode(command, 4) ||
                (TryReadWord(command, 'S', out double powerValue) && powerValue > 0.0001))
            {
                return true;
            }
        }
        return false;
    }

    private static bool ContainsExactMCode(string line, int expectedCode)
    {
        string command = StripInlineComment(line);
        // Stops at Length - 1, because an M word needs at least one digit after it.
        for (int i = 0; i < command.Length - 1; i++)
        {
            // A word must not follow a letter or digit, so the "M3" inside "AM3" or "1M3" does not
            // count.
            if (i > 0 && char.IsLetterOrDigit(command[i - 1])) continue;
            if (TryReadWordCodeAt(command, i, 'M', out int code, out _) && code == expectedCode)
                return true;
        }
        return false;
    }

    private static bool StartsWithExactGCode(string line, int expectedCode)
        => TryReadLeadingWordCode(line, 'G', out int code) && code == expectedCode;

    private static bool StartsWithExactMCode(string line, int expectedCode)
        => TryReadLeadingWordCode(line, 'M', out int code) && code == expectedCode;

    private static bool TryReadLeadingWordCode(string line, char word, out int parsedCode)
    {
        parsedCode = 0;
        string remaining = StripInlineComment(line).TrimStart();

        // Sequence numbers are not primary program codes. Skip N<number> first so both
        // "G1 X..." and "N10 G1 X..." identify G1 without treating X10 as G10.
        if (TryReadWordCodeAt(remaining, 0, 'N', out _, out int sequenceEnd))
            remaining = remaining.Substring(sequenceEnd).TrimStart();

        return TryReadWordCodeAt(remaining, 0, word, out parsedCode, out _);
    }

    /// <summary>
    /// Reads an exact integer GCode word without performing prefix matching.
    /// "M5" cannot match inside "M50", and "G1" is distinct from "G10".
    /// Decimal forms whose fractional part is zero are accepted; nonzero
    /// fractions are rejected because they would denote a different word.
    /// </summary>
    private static bool TryReadWordCodeAt(string code, int index, char word, out int parsedCode, out int endIndex)
    {
        parsedCode = 0;
        endIndex = index;

        if (string.IsNullOrEmpty(code) ||
            index < 0 ||
            index >= code.Length ||
            char.ToUpperInvariant(code[index]) != char.ToUpperInvariant(word))
        {
            return false;
        }

        int valueStart = index + 1;
        int valueEnd = valueStart;
        while (valueEnd < code.Length && char.IsDigit(code[valueEnd]))
            valueEnd++;

        if (valueEnd == valueStart) return false;

        int integerEnd = valueEnd;
        if (valueEnd < code.Length && code[valueEnd] == '.')
        {
            int fractionalStart = valueEnd + 1;
            int fractionalEnd = fractionalStart;
            bool hasNonZeroFraction = false;

            while (fractionalEnd < code.Length && char.IsDigit(code[fractionalEnd]))
            {
                hasNonZeroFraction |= code[fractionalEnd] != '0';
                fractionalEnd++;
            }

            if (fractionalEnd > fractionalStart)
            {
                // A non-zero fraction rejects the word. "G1.0" is G1, but "G1.5" matches no
                // integer code.
                if (hasNonZeroFraction) return false;
                valueEnd = fractionalEnd;
            }
        }

        // Only the integer digits are parsed. A zero fraction only moves endIndex past itself.
        string digits = code.Substring(valueStart, integerEnd - valueStart);
        if (!int.TryParse(
                digits,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out parsedCode))
        {
            return false;
        }

        endIndex = valueEnd;
        return true;
    }

    /// <summary>
    /// Returns the per-line wait for an ok/error in milliseconds. The current position and feed are
    /// the last confirmed ones, so the estimate covers the move from there to this line's target.
    /// </summary>
    private static int ComputeAdaptiveResponseTimeoutMs(string line, int baseTimeoutMs, double currentX, double currentY, double currentFeed, bool previousLineWasMotion)
    {
        // Do not duplicate the complete G-code control-word parser here.
        // It intentionally ignores comments and reads G/M/S/X/Y/F by word
        // boundary, so M50 cannot satisfy an M5 safety branch.
        string command = StripInlineComment(line).Trim();
        // Every timeout has a floor of 12000 ms, whatever ResponseTimeoutMs says, so a small
        // configured value never makes short commands fail early.
        int safeBase = Math.Max(baseTimeoutMs, 12000);
        if (command.Length == 0) return safeBase;

        // $H can run for a long time, so homing waits at least two minutes.
        if (IsHomingCommand(command)) return Math.Max(safeBase, 120000);
        if (IsLaserOffCommand(command))
        {
            // A small M-only/spindle-off command after a movement may be acknowledged only when the
            // controller has actually returned to Idle. Keep a strict safety timeout because an
            // unacknowledged M5 cannot be assumed safe.
            if (!previousLineWasMotion) return Math.Max(safeBase, 30000);

            // M5/M4 directly after a fast raster scanline can still be queued behind the motion.
            // GRBL's ack only proves parsing/buffering, not physical turn-off, so allow enough
            // queue time before falling back to the fatal timeout path.
            return Math.Max(safeBase, 180000);
        }

        if (StartsWithG0OrG1(command))
        {
            // Estimate the destination from the last known position.
            // This is the important part: a long G0 travel after an M5 is not an M5 line.
            double targetX = TryReadWord(command, 'X', out double parsedX) ? parsedX : currentX;
            double targetY = TryReadWord(command, 'Y', out double parsedY) ? parsedY : currentY;
            double feed = TryReadWord(command, 'F', out double parsedFeed) && parsedFeed > 0 ? parsedFeed : currentFeed;
            // A G0/G1 with only F or S still counts as non-motion here, so its distance stays zero
            // and the minimum timeout is used.
            bool containsMotion = TryReadWord(command, 'X', out _) || TryReadWord(command, 'Y', out _);
            int minimumMotionTimeoutMs = IsLikelyLaserMotion(command)
                ? 45000
                : 20000;

            // Without a known feed or an X/Y word no travel time can be estimated, so only the
            // per-kind minimum applies.
            if (feed > 0 && containsMotion)
            {
                double deltaX = targetX - currentX;
                double deltaY = targetY - currentY;
                double distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                // Feed is in units per minute, hence the factor 60000. Example: 300 mm at F6000
                // gives 3000 ms, then 3 × 3000 + 12000 = 21000 ms, which is raised to 45000 for a
                // laser G1 or kept at 21000 for a travel.
                double estimatedMs = (distance / feed) * 60000.0;
                return Math.Max(
                    Math.Max(safeBase, minimumMotionTimeoutMs),
                    (int)Math.Ceiling(estimatedMs * 3.0 + 12000.0));
            }

            return Math.Max(safeBase, minimumMotionTimeoutMs);
        }

        if (command.StartsWith("M", StringComparison.OrdinalIgnoreCase))
        {
            // Any other M word gets at least 20 s.
            return Math.Max(safeBase, 20000);
        }

        return safeBase;
    }

    private static bool IsHomingCommand(string line)
    {
        return string.Equals(StripInlineComment(line).Trim(), "$H", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Recovers safely only from a non-blocking M5 timeout when GRBL realtime status proves that
    /// the planner and laser output are already off. This path is only entered for IsLaserOffCommand,
    /// so the stream still stops for every other dangerous/ambiguous command.
    /// </summary>
    private static bool TryRecoverAfterLaserOffTimeout(IGrblConnection port, StreamWriter writer, LaserJobRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // A closed connection surfaces as a connection exception and is not treated as a
            // recoverable timeout.
            if (!port.IsOpen) throw CreateClosedConnectionException(port, "recupero dopo timeout M5");
            port.WriteRealtime((byte)'?');
            writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] > ? ; recovery dopo timeout M5");
            writer.Flush();

            var received = new StringBuilder();
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 5000)
            {
                cancellationToken.ThrowIfCancellationRequested();
                TryAppendAvailable(port, received);
                string text = received.ToString();
                if (ContainsFatalMachineResponse(text)) return false;
                if (LooksLikeLaserOffStatus(text))
                {
                    // The status text is logged before it returns, so the FS=0 proof appears in
                    // the stream log.
                    WriteSerialResponseAsync(writer, text, request, false).GetAwaiter().GetResult();
                    return true;
                }
                Thread.Sleep(25);
            }

            if (received.Length > 0) WriteSerialResponseAsync(writer, received.ToString(), request, false).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (GrblConnectionIOException)
        {
            throw;
        }
        catch (IOException)
        {
            throw;
        }
        catch
        {
            // Conservative: the original timeout remains fatal.
        }
        return false;
    }

    private static void UpdateStreamPositionFromLine(string line, ref double currentX, ref double currentY, ref double currentFeed, out bool isMotion)
    {
        string cleaned = StripInlineComment(line).Trim();
        isMotion = StartsWithG0OrG1(cleaned);

        if (TryReadWord(cleaned, 'F', out double feed) && feed > 0)
        {
            currentFeed = feed;
        }

        if (isMotion)
        {
            if (TryReadWord(cleaned, 'X', out double x)) currentX = x;
            if (TryReadWord(cleaned, 'Y', out double y)) currentY = y;
        }
    }

    private static bool StartsWithG0OrG1(string line)
    {
        return TryReadLeadingWordCode(line, 'G', out int code) && (code == 0 || code == 1);
    }

    private static bool IsLikelyLaserMotion(string line)
    {
        string command = StripInlineComment(line).TrimStart();
        // Only real G1 linear cuts/engravings qualify. Exact parsing avoids G10/G17 being
        // mistaken as G1 and prevents this from becoming a second fragile parser.
        if (!StartsWithExactGCode(command, 1)) return false;
        // G1 with no endpoint does not move, so it cannot burn a path.
        bool hasEndpoint = TryReadWord(command, 'X', out _) || TryReadWord(command, 'Y', out _);
        if (!hasEndpoint) return false;

        // No S word, or S>0, can represent beam-on motion. S0 is intentionally excluded.
        return !TryReadWord(command, 'S', out double s) || s > 0.0001;
    }

    private static bool IsLaserOffCommand(string line)
    {
        string command = StripInlineComment(line).TrimStart();
        // Laser-off means M5, or a G0/G1 with S0 and no X or Y. An S0 move with coordinates still
        // travels and is not treated as off.
        return StartsWithExactMCode(command, 5) ||
               (StartsWithG0OrG1(command) &&
                TryReadWord(command, 'S', out double s) &&
                Math.Abs(s) < 0.0001 &&
                !TryReadWord(command, 'X', out _) &&
                !TryReadWord(command, 'Y', out _));
    }

    private static bool TryReadWord(string line, char word, out double value)
    {
        value = 0;
        string cleaned = StripInlineComment(line);
        for (int index = 0; index < cleaned.Length; index++)
        {
            if (char.ToUpperInvariant(cleaned[index]) != char.ToUpperInvariant(word)) continue;
            int start = index + 1;
            int end = start;
            while (end < cleaned.Length)
            {
                char ch = cleaned[end];
                // Signs, dots and commas are all taken, and a comma becomes a dot, so "X1,5" reads
                // as 1.5. A malformed run such as "1-2" fails the whole lookup.
                if (!(char.IsDigit(ch) || ch == '-' || ch == '+' || ch == '.' || ch == ',')) break;
                end++;
            }
            // A letter with no number after it, such as the S in "M5 ; SPINDLE", is skipped and
            // the search goes on.
            if (end <= start) continue;
            string raw = cleaned.Substring(start, end - start).Replace(',', '.');
            // Only the first occurrence with digits counts. If it fails to parse, false is
            // returned and later occurrences are not tried.
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
        return false;
    }

    private static string StripInlineComment(string line)
    {
        if (string.IsNullOrEmpty(line)) return string.Empty;
        // Everything after ';' is dropped first, then everything after '(', so "G1 X5 (a;b)" keeps
        // "G1 X5 ".
        int semicolon = line.IndexOf(';');
        var beforeSemicolon = semicolon >= 0 ? line.Substring(0, semicolon) : line;
        int parenthesis = beforeSemicolon.IndexOf('(');
        return parenthesis >= 0 ? beforeSemicolon.Substring(0, parenthesis) : beforeSemicolon;
    }



    private static GrblConnectionIOException CreateClosedConnectionException(IGrblConnection port, string operation)
        => new(operation, port.DisplayName, new IOException("Il collegamento risulta chiuso o guasto."));

    private readonly record struct ConnectionFailureDetails(string Category, string Reason, string Message);

    private static ConnectionFailureDetails ClassifyConnectionFailure(Exception exception, GrblConnectionConfiguration connection)
    {
        var root = GetRootException(exception);
        string rootMessage = string.IsNullOrWhiteSpace(root.Message) ? exception.Message : root.Message;
        string lowerMessage = rootMessage.ToLowerInvariant();
        bool isConnectionException = exception is GrblConnectionIOException;

        // USB-specific causes are named only for a serial connection exception. Other serial
        // failures fall through to the generic text.
        if (connection.Kind == GrblConnectionKind.Serial && isConnectionException)
        {
            if (root is UnauthorizedAccessException)
            {
                return new ConnectionFailureDetails(
                    "Porta COM non disponibile",
                    "Windows ha revocato l'accesso alla porta seriale durante il lavoro. La porta può essere stata rimossa, " +
                    "occupata da un altro programma oppure resettata dal driver USB.",
                    "Collegamento USB perso su " + connection.DisplayName + ". Mitania ha fermato lo stream per sicurezza. " +
                    "Controlla cavo, alimentazione e che nessun altro programma stia usando la stessa COM.");
            }

            if (root is TimeoutException)
            {
                return new ConnectionFailureDetails(
                    "Timeout scrittura USB",
                    "Il driver seriale non ha completato una scrittura entro il tempo previsto.",
                    "La porta " + connection.SerialPortName + " ha smesso di accettare dati durante il lavoro. " +
                    "Mitania ha interrotto l'invio per evitare un taglio incompleto o disallineato.");
            }

            // InvalidOperationException is how SerialPort reports a port that is already closed.
            // It also matches the localized messages.
            if (root is InvalidOperationException ||
                lowerMessage.Contains("port is closed", StringComparison.Ordinal) ||
                lowerMessage.Contains("porta seriale non è aperta", StringComparison.Ordinal) ||
                lowerMessage.Contains("porta seriale non e aperta", StringComparison.Ordinal))
            {
                return new ConnectionFailureDetails(
                    "Porta COM chiusa",
                    "La porta seriale si è chiusa mentre il lavoro era ancora in esecuzione.",
                    "La porta " + connection.SerialPortName + " si è chiusa durante il lavoro. Mitania ha fermato lo stream per sicurezza.");
            }

            if (root is IOException ||
                lowerMessage.Contains("device", StringComparison.Ordinal) ||
                lowerMessage.Contains("dispositivo", StringComparison.Ordinal) ||
                lowerMessage.Contains("i/o", StringComparison.Ordinal) ||
                lowerMessage.Contains("semaphore", StringComparison.Ordinal) ||
                lowerMessage.Contains("semaforo", StringComparison.Ordinal))
            {
                return new ConnectionFailureDetails(
                    "Collegamento USB interrotto",
                    "Errore di ingresso/uscita del driver USB durante la comunicazione con GRBL.",
                    "Il collegamento USB con la macchina si è interrotto durante il lavoro (" + connection.DisplayName + "). " +
                    "Mitania ha fermato lo stream per sicurezza. Controlla cavo USB, alimentazione e risparmio energetico delle porte USB.");
            }
        }

        if (connection.Kind == GrblConnectionKind.Tcp)
        {
            return new ConnectionFailureDetails(
                "Connessione TCP interrotta",
                "La connessione di rete con il controller si è chiusa o ha generato un errore durante il lavoro.",
                "La connessione TCP con la macchina si è interrotta durante il lavoro (" + connection.DisplayName + "). " +
                "Mitania ha fermato lo stream per sicurezza.");
        }

        if (connection.Kind == GrblConnectionKind.WebSocket)
        {
            return new ConnectionFailureDetails(
                "Connessione WebSocket interrotta",
                "La sessione WebSocket con il controller si è chiusa o ha generato un errore durante il lavoro.",
                "La connessione WebSocket con la macchina si è interrotta durante il lavoro (" + connection.DisplayName + "). " +
                "Mitania ha fermato lo stream per sicurezza.");
        }

        return new ConnectionFailureDetails(
            "Errore collegamento / stream G-code",
            "Eccezione durante apertura, scrittura o lettura del collegamento macchina.",
            string.IsNullOrWhiteSpace(exception.Message) ? "Errore di collegamento durante lo stream G-code." : exception.Message);
    }

    private static Exception GetRootException(Exception exception)
    {
        Exception current = exception;
        while (current.InnerException is not null) current = current.InnerException;
        return current;
    }

    private static void TryAppendAvailable(IGrblConnection port, StringBuilder buffer)
    {
        if (!port.IsOpen)
            throw CreateClosedConnectionException(port, "lettura della risposta GRBL");

        // Reads until the port is empty, pausing 5 ms between reads so a reply split across reads
        // is gathered in one call.
        while (port.BytesToRead > 0)
        {
            string incoming = port.ReadExisting();
            if (!string.IsNullOrEmpty(incoming)) buffer.Append(incoming);

            if (!port.IsOpen)
                throw CreateClosedConnectionException(port, "lettura della risposta GRBL");

            Thread.Sleep(5);
        }
    }

    private static bool TryPollBusyStatusAfterTimeout(IGrblConnection port, StringBuilder buffer, StreamWriter writer, string timedOutLine, CancellationToken cancellationToken)
    {
        try
        {
            if (!port.IsOpen) throw CreateClosedConnectionException(port, "controllo stato dopo timeout");
            port.WriteRealtime((byte)'?');
            writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] > ? ; controllo stato dopo timeout riga: {CleanOneLine(timedOutLine)}");
            writer.Flush();

            var watch = Stopwatch.StartNew();
            // Waits 1.5 s for a status. A fatal text or a plain ok/error reply means the
            // controller is not busy.
            while (watch.ElapsedMilliseconds < 1500)
            {
                cancellationToken.ThrowIfCancellationRequested();
                TryAppendAvailable(port, buffer);
                string text = buffer.ToString();
                if (ContainsFatalMachineResponse(text)) return false;
                if (ContainsBusyMachineStatus(text)) return true;
                if (IsTerminalGrblResponse(text)) return false;
                Thread.Sleep(25);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (GrblConnectionIOException) { throw; }
        catch (IOException) { throw; }
        catch
        {
            // Conservative behaviour: if the status cannot be read, keep the original timeout.
        }

        return false;
    }

    private static int GetMaximumWaitForLineMs(string line)
    {
        string cleaned = StripInlineComment(line).TrimStart();
        // Every laser-off line gets a 5-minute cap, travels also 5 minutes, and cutting G1 moves
        // 10 minutes. Everything else gets 2 minutes.
        if (IsLaserOffCommand(cleaned))
            return 300000;

        if (StartsWithG0OrG1(cleaned))
        {
            if (!IsLikelyLaserMotion(cleaned)) return 300000;

            // Very long uninterrupted vector cuts can legitimately remain queued for several
            // minutes. Keep this high, but still bounded and stream-blocking after timeout.
            return 600000;
        }

        // Other M commands and controller G-codes can take longer on slow grblHAL controllers.
        return 120000;
    }

    private static string GetLatestMachineState(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        int status = text.LastIndexOf('>');
        if (status < 0) return string.Empty;
        // The last complete <...> report is used, so an older Door report cannot hide a newer
        // Hold.
        int start = text.LastIndexOf('<', status);
        if (start < 0 || start >= status) return string.Empty;

        string report = text.Substring(start + 1, status - start - 1).Trim();
        // The state is cut at ':' or '|', so "Hold:0|..." reads as Hold and "Door:1" as Door.
        int separator = report.IndexOfAny(new[] { ':', '|' });
        return (separator >= 0 ? report.Substring(0, separator) : report).Trim();
    }

    private static bool ContainsBusyMachineStatus(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Busy means motion may still run. Idle, Door and Alarm are left out so that they do not
        // extend a timeout.
        return text.Contains("<Run", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("<Hold", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("<Jog", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("<Home", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeGrblResponse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        return text.Contains("Grbl", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("grblHAL", StringComparison.OrdinalIgnoreCase) ||
               LooksLikeReadyStatus(text) ||
               text.Contains("[VER:", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("[MSG:", StringComparison.OrdinalIgnoreCase) ||
               HasExactGrblTerminalLine(text);
    }

    private static bool LooksLikeReadyStatus(string text)
    {
        return text.Contains("<Idle", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("<Run", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("<Hold", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("<Alarm", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("<Home", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeLaserOffStatus(string text)
    {
        foreach (string raw in text.Replace("\r", string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string line = raw.Trim();
            int fs = line.IndexOf("FS:", StringComparison.OrdinalIgnoreCase);
            if (fs < 0) continue;
            int start = fs + 3;
            int stop = line.IndexOf('|', start);
            if (stop < 0) stop = line.IndexOf('>', start);
            string[] values = (stop >= 0 ? line.Substring(start, stop - start) : line.Substring(start))
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // The second FS field is the spindle or laser speed. Example: "<Run|FS:1200,0>" gives
            // 0, which counts as off.
            if (values.Length >= 2 && double.TryParse(values[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double laserPower) && Math.Abs(laserPower) < 0.0001)
                return true;
        }
        return false;
    }

    private static bool IsTerminalGrblResponse(string text)
    {
        return HasExactGrblTerminalLine(text);
    }

    private static bool ContainsFatalMachineResponse(string text)
    {
        if (ContainsFatalMachineDisconnect(text)) return true;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Only lines that start with error: or alarm: are fatal. Mid-line mentions and status
        // reports do not count.
        foreach (string raw in text.Replace("\r", string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string line = raw.Trim();
            if (line.StartsWith("error:", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("alarm:", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }



    private static bool ContainsFatalMachineDisconnect(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;

        foreach (string raw in text.Replace("\r", string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;

            // Do not treat ordinary informational [MSG:...] lines as fatal.
            if (line.StartsWith("[MSG:", StringComparison.OrdinalIgnoreCase)) continue;

            // Wi-Fi / telnet / client / HTTP informational messages are not fatal.
            if (line.Contains("wifi", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("client", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("telnet", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("http", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("websocket", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Explicit disconnection lines.
            if (line.Equals("disconnected", StringComparison.OrdinalIgnoreCase) ||
                line.Equals("not connected", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("disconnected:", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("not connected:", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("serial disconnected", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("machine disconnected", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("controller disconnected", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static async Task<string> WriteFailureReportAsync(
        string reportPath,
        List<string> lines,
        int currentLineNumber,
        string currentLine,
        string responseText,
        int timeoutMs,
        double currentX,
        double currentY,
        double currentFeed,
        string streamLogPath,
        string reason,
        Exception? exception = null)
    {
        // Creates the folder first, since the log folder may not exist yet when writing fails
        // early.
        Directory.CreateDirectory(Path.GetDirectoryName(reportPath) ?? AppContext.BaseDirectory);
        await using var report = new StreamWriter(reportPath, append: false, Encoding.UTF8);
        await report.WriteLineAsync("Mitania - report diagnostico GRBL");
        await report.WriteLineAsync("Creato: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        await report.WriteLineAsync("Motivo: " + reason);
        await report.WriteLineAsync("Riga problematica: " + currentLineNumber.ToString(CultureInfo.InvariantCulture) + " / " + lines.Count.ToString(CultureInfo.InvariantCulture));
        await report.WriteLineAsync("Timeout usato: " + timeoutMs.ToString(CultureInfo.InvariantCulture) + " ms");
        await report.WriteLineAsync("Ultima posizione nota prima della riga: X" + FmtReport(currentX) + " Y" + FmtReport(currentY) + " F" + FmtReport(currentFeed));
        await report.WriteLineAsync("Log completo stream: " + streamLogPath);
        await report.WriteLineAsync();
        await report.WriteLineAsync("Riga corrente:");
        await report.WriteLineAsync(currentLine);
        await report.WriteLineAsync();
        await report.WriteLineAsync("Risposta ricevuta prima dello stop:");
        await report.WriteLineAsync(string.IsNullOrWhiteSpace(responseText) ? "<nessuna risposta>" : responseText.Trim());

        if (exception is not null)
        {
            await report.WriteLineAsync();
            await report.WriteLineAsync("Eccezione collegamento:");
            await report.WriteLineAsync("Tipo: " + (exception.GetType().FullName ?? exception.GetType().Name));
            await report.WriteLineAsync("Messaggio: " + exception.Message);
            if (exception.InnerException is not null)
            {
                await report.WriteLineAsync("Eccezione interna: " + (exception.InnerException.GetType().FullName ?? exception.InnerException.GetType().Name));
                await report.WriteLineAsync("Messaggio interno: " + exception.InnerException.Message);
            }
            await report.WriteLineAsync("Stack trace:");
            await report.WriteLineAsync(exception.ToString());
        }
        await report.WriteLineAsync();
        await report.WriteLineAsync("Contesto G-code, 8 righe prima e 8 righe dopo:");

        // Line 0 still prints lines 1 to 8, giving some context when no line was attempted.
        int first = Math.Max(1, currentLineNumber - 8);
        int last = Math.Min(lines.Count, currentLineNumber + 8);
        for (int index = first; index <= last; index++)
        {
            string marker = index == currentLineNumber ? " >>> " : "     ";
            await report.WriteLineAsync(marker + index.ToString(CultureInfo.InvariantCulture).PadLeft(6) + ": " + lines[index - 1]);
        }

        await report.FlushAsync();
        return reportPath;
    }

    private static string FmtReport(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private static async Task WriteSerialResponseAsync(StreamWriter writer, string text, LaserJobRequest request, bool mirrorToUserLog)
    {
        string[] lines = text.Replace("\r", string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        foreach (string line in lines)
        {
            string clean = line.Trim();
            if (clean.Length == 0) continue;
            await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] < {clean}");
            request.TechnicalLog?.Invoke("< " + clean);
            request.ControllerResponseReceived?.Invoke(clean);
            // Fatal replies always reach the user log, even when mirroring is off.
            if (mirrorToUserLog || ContainsFatalMachineResponse(clean))
                request.UserLog?.Invoke(clean);
        }
    }

    private static async Task SendEmergencyStopOnOpenPortAsync(IGrblConnection port, StreamWriter writer, LaserJobRequest request)
    {
        SendEmergencyStopOnOpenPortSync(port, writer, request);
        request.UserLog?.Invoke("STOP richiesto: reset immediato inviato al controller e stream G-code interrotto.");
        await writer.WriteLineAsync($"[{DateTime.Now:HH:mm:ss}] ; STOP richiesto: reset immediato + stream interrotto");
        await writer.FlushAsync();
    }

    private static void SendEmergencyStopOnOpenPortSync(IGrblConnection port, StreamWriter writer, LaserJobRequest request)
    {
        // Ethernet connections need the complete GRBL-style sequence too. Sending only M5
        // leaves motion planned/running on many controllers and makes the STOP dangerous.
        if (port.IsNetwork)
        {
            try
            {
                port.WriteRealtime((byte)'!'); // GRBL feed hold
                writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] > ! ; feed hold immediato rete");
                request.TechnicalLog?.Invoke("> ! ; feed hold immediato rete");
            }
            catch (Exception ex)
            {
                request.UserLog?.Invoke("STOP rete: feed hold non inviato: " + ex.Message);
            }

            try
            {
                port.WriteRealtime((byte)0x19); // grblHAL reset/kill immediate
                writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] > 0x19 ; STOP realtime grblHAL rete");
                request.TechnicalLog?.Invoke("> 0x19 ; STOP realtime grblHAL rete");
                writer.Flush();
                // The 80 ms pause lets the reset arrive before M5. An M5 sent too early could be
                // lost in the reset.
                Thread.Sleep(80);
            }
            catch (Exception ex)
            {
                request.UserLog?.Invoke("STOP rete: comando realtime grblHAL non inviato: " + ex.Message);
            }

            try
            {
                if (port.IsOpen)
                {
                    port.Write("M5\n");
                    writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] > M5 ; sicurezza STOP rete");
                    request.TechnicalLog?.Invoke("> M5 ; sicurezza STOP rete");
                    writer.Flush();
                }
            }
            catch (Exception ex)
            {
                request.UserLog?.Invoke("STOP rete: M5 non inviato: " + ex.Message);
            }

            // Abort runs even when earlier writes failed, so the network session is always torn
            // down after STOP.
            port.Abort();
            return;
        }

        foreach (byte command in new[] { (byte)0x18, (byte)'!' })
        {
            try
            {
                port.WriteRealtime(command);
                string label = command == 0x18 ? "Ctrl+X" : "!";
                writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] > {label} ; STOP immediato GRBL");
                request.TechnicalLog?.Invoke("> " + label + " ; STOP immediato GRBL");
                writer.Flush();
                // Waits 60 ms after the reset and 35 ms after feed hold before the next byte is
                // sent.
                Thread.Sleep(command == 0x18 ? 60 : 35);
            }
            catch (Exception ex)
            {
                request.UserLog?.Invoke("STOP: comando realtime non inviato: " + ex.Message);
            }
        }

        try
        {
            port.Write("M5\n");
            writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] > M5 ; sicurezza STOP seriale");
            request.TechnicalLog?.Invoke("> M5 ; sicurezza STOP seriale");
            writer.Flush();
        }
        catch (Exception ex)
        {
            request.UserLog?.Invoke("STOP: M5 non inviato: " + ex.Message);
        }
    }

    private static bool TrySendLaserOff(IGrblConnection port, StreamWriter writer)
    {
        try
        {
            // Returns false when the port is closed or the write throws, so the caller can try
            // again later in the catch paths.
            if (port.IsOpen)
            {
                port.Write("M5\n");
                writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] > M5 ; sicurezza fine/errore");
                writer.Flush();
                return true;
            }
        }
        catch { }
        return false;
    }

    private static bool GCodeAlreadyEndsSafely(IReadOnlyList<string> lines)
    {
        for (int i = lines.Count - 1; i >= 0; i--)
        {
            string line = StripInlineComment(lines[i]).Trim();
            if (line.Length == 0) continue;
            // M2/M30/G0/G90 are terminal or positioning-only and are skipped;
            // the last other line decides, and M5 must not be confused with M50.
            if (StartsWithExactMCode(line, 2) ||
                StartsWithExactMCode(line, 30) ||
                StartsWithExactGCode(line, 0) ||
                StartsWithExactGCode(line, 90)) continue;
            return IsLaserOffCommand(line);
        }
        // An empty or all-skipped program does not count as ending safely, so the final M5 is
        // still sent.
        return false;
    }

    private static void TryDiscardSerialBuffers(IGrblConnection port)
    {
        // Discards are best-effort. A connection that cannot discard is left as it is.
        try { port.DiscardInBuffer(); } catch { }
        try { port.DiscardOutBuffer(); } catch { }
    }

    private static string CleanOneLine(string text)
    {
        // Collapses newlines and repeated spaces into single spaces, so a multi-line reply fits in
        // one log or message line.
        return string.Join(" ", text.Replace("\r", " ").Replace("\n", " ").Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim();
    }
}
