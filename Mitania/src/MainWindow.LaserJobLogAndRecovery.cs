/*
 * Implements the laser job console, progress tracking, pause handling and interrupted-job recovery
 * for the main window. The console logs append timestamped lines to text boxes, and these are
 * trimmed to a character budget; the operator console can also be saved to a per-user log folder.
 * Stream progress and pause callbacks arrive off the UI thread. They are marshalled through the
 * Dispatcher and update shared fields: start time, pause start, accumulated pause, confirmed
 * percent and adaptive estimate. These fields drive the progress bar and elapsed time. The
 * recovery code creates a journal session when a job starts and looks for the newest candidate at
 * startup. It then walks the operator through a confirm, verify and resume sequence. The candidate
 * is deleted only after a resumed job completes.
 */
using System;
using System.IO;
using System.Windows;

namespace Mitania;

/// <summary>
/// Controllo laser dalla finestra principale.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Ricalcola il pannello diagnostico della simulazione lavoro. Non invia nulla alla
    /// macchina: legge esclusivamente il preview materializzato e il risultato del planner
    /// appena prodotto.
    /// </summary>
    private void RefreshLaserPreviewDiagnostics(LaserJobSummary? preparedSummary = null)
    {
        // Returns early when the diagnostics text block does not exist, so the method can be
        // called before the visual tree is built.
        if (MainJobPreviewDiagnosticsTextBlock == null) return;

        // The first argument is false and the prepared summary is passed through. When no summary
        // is supplied, the snapshot builder works from whatever preview is already materialized.
        var snapshot = BuildWorkspaceLaserPreviewSnapshot(false, preparedSummary);
        if (!snapshot.IsVisible)
        {
            MainJobPreviewDiagnosticsTextBlock.Text = Loc.T("Diagnostica anteprima: disattivata.");
            // A hidden preview gets the same neutral colour as the no-warning case, so the colour
            // changes only for a visible preview with problems.
            MainJobPreviewDiagnosticsTextBlock.Foreground =
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(158, 171, 190));
            return;
        }

        // Any one of the four conditions turns the panel into the warning colour: a preview/job
        // path mismatch, paths outside the machine area, suspicious long rapids, or open cut
        // paths.
        bool hasWarning = !snapshot.IsSynchronized ||
                          snapshot.OutsideMachinePathCount > 0 ||
                          snapshot.SuspiciousRapidMoveCount > 0 ||
                          snapshot.OpenCutPathCount > 0;

        // Deferred raster items take precedence over the sync check. If rasters are shown as
        // images, the vector-only counts would not match the planner, so a lightweight line is
        // shown instead of a possibly false sync warning.
        string syncLine = snapshot.DeferredRasterItemCount > 0
            ? $"Anteprima leggera: vettori {snapshot.PreviewWorkPathCount}, raster {snapshot.DeferredRasterItemCount} mostrati come immagine"
            : snapshot.IsSynchronized
                ? $"Sync: OK ({snapshot.PreviewWorkPathCount}/{snapshot.SourcePlannedPathCount})"
                : $"SYNC WARNING: job {snapshot.SourcePlannedPathCount}, preview {snapshot.PreviewWorkPathCount}, saltati {snapshot.SkippedPathCount}";

        // When the only problem is a sync mismatch, all three counters can read 0 and the trailing
        // ", sync" marker is what explains the warning.
        string warningLine = hasWarning
            ? $" | WARNING: fuori area {snapshot.OutsideMachinePathCount}, G0 lunghi {snapshot.SuspiciousRapidMoveCount}, tagli aperti {snapshot.OpenCutPathCount}" +
              (snapshot.IsSynchronized ? string.Empty : ", sync")
            : " | Nessun warning evidente";

        string warningsOnlyLine = snapshot.ShowOnlyWarningPaths ? " | Vista canvas: solo warning" : string.Empty;

        // Assembles two visual lines: the sync/lightweight line, then path counts and lengths.
        // Lengths use the 0.# format, so 12.34 mm shows as 12.3 and 12.0 as 12.
        MainJobPreviewDiagnosticsTextBlock.Text =
            $"{syncLine}\n" +
            Loc.F("Dynamic.044", $"Percorsi: taglio {snapshot.CutPathCount} (INT {snapshot.InnerCutPathCount}, EXT {snapshot.OuterCutPathCount}, aperti {snapshot.OpenCutPathCount}), incisione {snapshot.EngravePathCount}, G0 {snapshot.RapidMoveCount}") +
            $" | Lunghezze: taglio {snapshot.CutLengthMm:0.#} mm, incisione {snapshot.EngraveLengthMm:0.#} mm, G0 tot {snapshot.RapidMoveLengthMm:0.#} mm, G0 tra {snapshot.BetweenPathRapidMoveLengthMm:0.#} mm" +
            warningLine +
            warningsOnlyLine;

        MainJobPreviewDiagnosticsTextBlock.Foreground = hasWarning
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 177, 92))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(158, 171, 190));
    }

    /// <summary>
    /// Verbose G-code logging is on only when the checkbox exists and is explicitly checked; an
    /// indeterminate or missing checkbox counts as off.
    /// </summary>
    private bool IsMainJobVerboseGCodeLogEnabled()
        => MainJobShowVerboseGCodeCheckBox?.IsChecked == true;

    private void AppendMainLaserLog(string message)
    {
        // The operator console is localized and capped at 14000 characters. The G-code console
        // below it is not localized and gets a larger 26000 cap.
        AppendBoundedTextLog(MainJobLogTextBox, Loc.T(message), 14000);
    }

    private void AppendMainGCodeLog(string message)
    {
        AppendBoundedTextLog(MainJobGCodeLogTextBox, message, 26000);
    }

    /// <summary>
    /// Le console UI restano volutamente leggere: il log completo è responsabilità dei
    /// file diagnostici e il TextBox non conserva infinite righe operative.
    /// </summary>
    private static void AppendBoundedTextLog(System.Windows.Controls.TextBox? textBox, string message, int maxCharacters)
    {
        if (textBox is null) return;
        // Each entry starts on a new line with a local HH:mm:ss stamp, so the first entry in an
        // empty box begins with a blank line.
        textBox.AppendText($"{Environment.NewLine}[{DateTime.Now:HH:mm:ss}] {message}");
        // Under the cap, the method only moves the caret and scrolls to the end, so the newest
        // line stays visible.
        if (textBox.Text.Length <= maxCharacters) { textBox.CaretIndex = textBox.Text.Length; textBox.ScrollToEnd(); return; }
        // Keeps the last maxCharacters characters but moves the cut forward to the next line
        // break, so no partial line survives. Example: with 14500 characters and a 14000 cap,
        // keepFrom is 500 and the cut snaps to the first newline at or after index 500.
        var keepFrom = textBox.Text.Length - maxCharacters; var lineBoundary = textBox.Text.IndexOf(Environment.NewLine, keepFrom, StringComparison.Ordinal);
        // If no usable line break follows the cut, the tail is kept from keepFrom with a newline
        // in front. The localized marker is prefixed in both cases, so the result can slightly
        // exceed the cap by the marker's length.
        textBox.Text = Loc.T("[log alleggerito: righe vecchie nascoste, log completo su file]") + (lineBoundary > 0 && lineBoundary < textBox.Text.Length - 1 ? textBox.Text[lineBoundary..] : Environment.NewLine + textBox.Text[keepFrom..]);
        textBox.CaretIndex = textBox.Text.Length; textBox.ScrollToEnd();
    }

    private string GetMainGCodeLogDirectory()
    {
        // The folder sits under the per-user local application data directory. CreateDirectory
        // does nothing when the folder already exists, so every caller can rely on the path being
        // present.
        string directory = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Vectorforge",
            "Logs",
            "Console");
        Directory.CreateDirectory(directory);
        return directory;
    }

    private void MainJobSaveGCodeLogButton_Click(object sender, RoutedEventArgs e)
    {
        // Saves the operator console text box, which holds only the retained tail after trimming,
        // not the G-code console.
        string content = MainJobLogTextBox?.Text ?? string.Empty;
        if (string.IsNullOrWhiteSpace(content))
        {
            AppendMainLaserLog("Consolle vuota: niente da salvare.");
            return;
        }

        // The timestamp uses the invariant culture, so file names sort chronologically whatever
        // the UI culture is. Two saves in the same second would target the same file name.
        string baseName = "vectorforge_console_log_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        string path = System.IO.Path.Combine(GetMainGCodeLogDirectory(), baseName + ".txt");
        File.WriteAllText(path, content, System.Text.Encoding.UTF8);
        // Remembers the last saved path in the shared field before logging it, so the log message
        // itself is not in the saved file.
        _lastMainGCodeLogPath = path;
        AppendMainLaserLog("Log consolle salvato: " + path);
    }

    private void MainJobOpenGCodeLogFolderButton_Click(object sender, RoutedEventArgs e)
    {
        string directory = GetMainGCodeLogDirectory();
        // UseShellExecute hands the folder path to the shell, which opens it with the default
        // folder viewer instead of trying to run it.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = directory,
            UseShellExecute = true
        });
    }

    private static string SanitizeFileName(string value)
    {
        // A blank or whitespace name falls back to a fixed default. Otherwise the value is
        // trimmed, and each character invalid in a file name becomes '_'; for example "a/b" gives
        // "a_b" on Windows.
        string name = string.IsNullOrWhiteSpace(value) ? "lavoro_laserforge" : value.Trim();
        foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name;
    }

    private TimeSpan GetMainLaserEffectiveElapsed()
    {
        // Returns zero when no job start time is recorded.
        if (_mainLaserJobStartedAt is null) return TimeSpan.Zero;
        // While paused, the clock stops at the pause start, so elapsed time does not grow during a
        // pause. Otherwise it runs to now.
        DateTime end = _mainLaserPaused && _mainLaserPauseStartedAt is not null
            ? _mainLaserPauseStartedAt.Value
            : DateTime.Now;
        // Subtracts all completed pauses. Example: started 10:00:00, now 10:05:00, 60 s of earlier
        // pauses gives 240 s. Negative results, possible if the clock moves backwards, clamp to
        // zero.
        TimeSpan elapsed = end - _mainLaserJobStartedAt.Value - _mainLaserAccumulatedPause;
        return elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
    }

    private void HandleMainLaserStreamProgress(LaserJobProgressInfo progress)
    {
        // Without a positive line total no percentage can be computed, so the update is ignored.
        if (progress.TotalLines <= 0) return;
        // Line-based percent is capped at 99.5 so the bar never shows completion from streaming
        // alone. Example: 500 of 1000 lines confirmed gives 50.
        double confirmedPercent = Math.Clamp(progress.ConfirmedLines * 100.0 / progress.TotalLines, 0, 99.5);
        var runtimeProfile = _mainLaserRuntimeEstimateProfile;
        // The time-weighted profile is used only when it describes this exact program, meaning its
        // executable line count equals the streamed total, and it has a positive duration.
        if (runtimeProfile?.ExecutableLineCount == progress.TotalLines &&
            runtimeProfile.TotalLineSeconds > 0 &&
            progress.ConfirmedLines > 0)
        {
            // ConfirmedLines is a count, so the last confirmed line sits at index count-1. The
            // index is clamped into the cumulative array's bounds.
            int cumulativeIndex = Math.Clamp(progress.ConfirmedLines - 1, 0, runtimeProfile.CumulativeLineSeconds.Length - 1);
            // Progress becomes the share of estimated time already spent. Example: cumulative 120
            // s of a 400 s total gives 30 % even if fewer lines were confirmed.
            confirmedPercent = Math.Clamp(runtimeProfile.CumulativeLineSeconds[cumulativeIndex] * 100.0 / runtimeProfile.TotalLineSeconds, 0, 99.5);
        }

        Dispatcher.BeginInvoke(() =>
        {
            // Runs on the UI thread at Background priority. Updates that arrive after the job
            // stopped are dropped, so they cannot move the bar of a finished job.
            if (!_mainLaserJobRunning) return;
            // Confirmed progress only ever grows, so out-of-order dispatcher callbacks cannot move
            // it backwards.
            _mainLaserConfirmedProgressPercent = Math.Max(_mainLaserConfirmedProgressPercent, confirmedPercent);
            TimeSpan elapsedForAdaptation = GetMainLaserEffectiveElapsed();
            // The estimate adapts only while running, between 3 % and 92 %, and after at least 8 s
            // of effective time. Very early and very late samples would distort the projection.
            if (!_mainLaserPaused &&
                confirmedPercent >= 3 &&
                confirmedPercent <= 92 &&
                elapsedForAdaptation.TotalSeconds >= 8)
            {
                // Projects total time from the current rate. Example: 60 s at 20 % projects 300 s.
                // The 0.03 floor keeps the divisor away from zero.
                double projectedTotal = elapsedForAdaptation.TotalSeconds / Math.Max(0.03, confirmedPercent / 100.0);
                // The adaptive estimate is used once it exists; before that the original job
                // estimate is used. The 1 s floor avoids comparing against zero.
                double currentEstimateSeconds = Math.Max(
                    1.0,
                    (_mainLaserAdaptiveEstimate > TimeSpan.Zero ? _mainLaserAdaptiveEstimate : _mainLaserJobEstimate).TotalSeconds);
                // Adjusts only when the projection exceeds the current estimate by more than 4 %.
                // Example: 300 s against 200 s qualifies, 207 s would not.
                if (projectedTotal > currentEstimateSeconds * 1.04)
                {
                    // Moves 18 % of the gap toward the projection: 200 + (300 − 200) × 0.18 = 218
                    // s. The estimate can only grow, never shrink.
                    double increaseOnly = currentEstimateSeconds +
                                          (projectedTotal - currentEstimateSeconds) * 0.18;
                    _mainLaserAdaptiveEstimate = TimeSpan.FromSeconds(Math.Max(currentEstimateSeconds, increaseOnly));
                }
            }

            // The bar also uses a maximum, so it never moves backwards even if the percent field
            // is reset elsewhere.
            MainJobProgressBar.Value = Math.Max(MainJobProgressBar.Value, _mainLaserConfirmedProgressPercent);
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void HandleMainLaserPauseStateChanged(bool paused, string message, LaserJobRecoverySession? recoverySession)
    {
        // The recovery journal is updated immediately on the calling thread, before the UI update
        // is queued, so it records the pause even if the UI is busy.
        recoverySession?.MarkPauseState(paused, message);
        Dispatcher.BeginInvoke(() =>
        {
            if (!_mainLaserJobRunning) return;
            if (paused)
            {
                // A repeated pause notification does not restart the pause clock; the first pause
                // start is kept.
                if (!_mainLaserPaused)
                {
                    _mainLaserPaused = true;
                    _mainLaserPauseStartedAt = DateTime.Now;
                }
                MainJobPhaseTextBlock.Text = Loc.T("Lavorazione in pausa");
                if (MainJobPauseButton != null)
                {
                    MainJobPauseButton.Content = Loc.T("▶ Riprendi");
                    MainJobPauseButton.IsEnabled = true;
                }
            }
            else
            {
                if (_mainLaserPaused && _mainLaserPauseStartedAt is not null)
                    _mainLaserAccumulatedPause += DateTime.Now - _mainLaserPauseStartedAt.Value;
                _mainLaserPaused = false;
                _mainLaserPauseStartedAt = null;
                MainJobPhaseTextBlock.Text = Loc.T("Lavorazione in corso");
                if (MainJobPauseButton != null)
                {
                    MainJobPauseButton.Content = Loc.T("Ⅱ Pausa");
                    MainJobPauseButton.IsEnabled = true;
                }
            }

            // The controller's message is logged only when it has content.
            if (!string.IsNullOrWhiteSpace(message)) AppendMainLaserLog(message);
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void MainJobPauseButton_Click(object sender, RoutedEventArgs e)
    {
        // A multi-laser workspace takes the request first; only when it does not handle it does
        // the single main job toggle.
        if (HandleMultiLaserPauseRequestFromActiveWorkspace()) return;
        if (!_mainLaserJobRunning) return;

        // Only flips the request flag and updates the UI. The button stays disabled with a waiting
        // label until the pause-state handler above re-enables it with the pause or resume label.
        _mainLaserPauseRequested = !_mainLaserPauseRequested;
        if (_mainLaserPauseRequested)
        {
            MainJobPauseButton.Content = Loc.T("Attendi...");
            MainJobPauseButton.IsEnabled = false;
            MainJobPhaseTextBlock.Text = Loc.T("Pausa richiesta");
            AppendMainLaserLog("Pausa richiesta: invio feed hold realtime GRBL senza chiudere il lavoro.");
        }
        else
        {
            MainJobPauseButton.Content = Loc.T("Attendi...");
            MainJobPauseButton.IsEnabled = false;
            MainJobPhaseTextBlock.Text = Loc.T("Ripresa richiesta");
            AppendMainLaserLog("Ripresa richiesta: il controller continuerà il lavoro già caricato.");
        }
    }

    private LaserJobRecoverySession? CreateLaserJobRecoverySession(
        string gcode,
        LaserJobOptions options,
        TimeSpan estimate,
        string? jobNameOverride = null,
        bool forceInterruptedRecovery = false,
        bool recoveryGCodeAlreadyValidated = false)
    {
        // If the caller says the recovery G-code was already validated, custom blocks are not
        // counted. Otherwise any one non-empty custom start, layer or end block marks the job as
        // custom.
        bool customGCode =
            !recoveryGCodeAlreadyValidated &&
            (HasCustomGCodeBlock(options.CustomStartGCode) ||
             HasCustomGCodeBlock(options.CustomLayerStartGCode) ||
             HasCustomGCodeBlock(options.CustomLayerEndGCode) ||
             HasCustomGCodeBlock(options.CustomEndGCode));
        // Resume needs all four: absolute coordinates, a start mode other than current position,
        // no rotary, and no custom G-code.
        bool recoverableProfile =
            options.UseAbsoluteCoordinates &&
            options.StartMode != LaserJobStartMode.CurrentPosition &&
            !options.RotaryEnabled &&
            !customGCode;
        // Forcing recovery overrides the user preference but never an unrecoverable profile.
        bool resumeAllowed = (forceInterruptedRecovery || _uiPreferences.LaserInterruptedRecoveryEnabled) && recoverableProfile;
        // The reason is logged only when the preference is on. A forced session with an
        // unrecoverable profile is silently journal-only. The reasons are checked in order, so the
        // first matching cause is reported.
        if (_uiPreferences.LaserInterruptedRecoveryEnabled && !recoverableProfile)
        {
            string reason = options.StartMode == LaserJobStartMode.CurrentPosition
                ? "Posizione attuale non è recuperabile dopo un riavvio."
                : options.RotaryEnabled
                    ? "La prima versione del recupero non riprende lavori Rotary."
                    : customGCode
                        ? "Il G-code personalizzato rende impossibile ricostruire con certezza lo stato macchina."
                        : "Il lavoro non usa coordinate assolute ripristinabili.";
            AppendMainLaserLog("Diario lavoro attivo, ma ripresa guidata non disponibile: " + reason);
        }

        // The name is taken in order from a non-blank override (trimmed), then the project file
        // name without extension, then a fixed default.
        string jobName = string.IsNullOrWhiteSpace(jobNameOverride)
            ? (string.IsNullOrWhiteSpace(_currentProjectFilePath) ? "Lavoro Vectorforge" : System.IO.Path.GetFileNameWithoutExtension(_currentProjectFilePath))
            : jobNameOverride.Trim();

        var context = new LaserJobRecoveryContext
        {
            JobName = jobName,
            ProjectPath = _currentProjectFilePath ?? _recoveredOriginalProjectPath ?? string.Empty,
            MachineProfile = _appConfig.Machine.ProfileName ?? string.Empty,
            ConnectionDisplayName = GetLaserConnectionDisplayName(options),
            StartMode = GetLaserJobStartModePreferenceValue(options.StartMode),
            StartAnchor = GetLaserJobStartAnchorPreferenceValue(options.StartAnchor),
            WorkCoordinate = GetLaserJobWorkCoordinateCommand(options),
            UseAbsoluteCoordinates = options.UseAbsoluteCoordinates,
            RotaryEnabled = options.RotaryEnabled,
            HasCustomGCode = customGCode,
            JournalEnabled = forceInterruptedRecovery || _uiPreferences.LaserJobJournalEnabled || _uiPreferences.LaserInterruptedRecoveryEnabled,
            InterruptedRecoveryEnabled = resumeAllowed,
            JournalUpdateEveryLines = Math.Clamp(_uiPreferences.LaserRecoveryJournalUpdateEveryLines, 1, 1000),
            VectorforgeVersion = GetCurrentProductVersion(),
            EstimatedTotalSeconds = Math.Max(0, estimate.TotalSeconds)
        };

        try
        {
            // Any failure while starting the session is logged and turned into null. Callers must
            // treat a missing journal as a normal outcome.
            return LaserJobRecoverySession.Start(context, gcode);
        }
        catch (Exception ex)
        {
            AppendMainLaserLog("Diario lavoro non creato: " + ex.Message);
            return null;
        }
    }

    private void HandleInterruptedLaserJobRecoveryStartup()
    {
        // Without the feature, any pending candidate is cleared and the button is refreshed, which
        // hides it.
        if (!IsProFeatureAvailable(Mitania.Licensing.ProductFeature.JobRecovery))
        {
            _pendingLaserRecoveryCandidate = null;
            UpdateLaserRecoveryButtonState();
            return;
        }
        try
        {
            _pendingLaserRecoveryCandidate = LaserJobRecoveryService.FindNewestCandidate();
            UpdateLaserRecoveryButtonState();
            // A local copy is captured so the deferred dialog gets this candidate even if the
            // field changes before it runs.
            var startupCandidate = _pendingLaserRecoveryCandidate;
            if (startupCandidate is not null)
            {
                // ApplicationIdle defers the prompt until startup work has finished, so it does
                // not block window loading.
                Dispatcher.BeginInvoke(() => ShowLaserRecoveryCandidateDialog(startupCandidate, true), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }
        catch (Exception ex)
        {
            AppendMainLaserLog("Controllo lavori interrotti non riuscito: " + ex.Message);
        }
    }

    private void UpdateLaserRecoveryButtonState()
    {
        if (MainJobRecoveryButton == null) return;
        bool proAvailable = IsProFeatureAvailable(Mitania.Licensing.ProductFeature.JobRecovery);
        // Visible only with the feature and a candidate. Enabled additionally requires that no job
        // is running, so a resume cannot start over an active job.
        MainJobRecoveryButton.Visibility = proAvailable && _pendingLaserRecoveryCandidate != null ? Visibility.Visible : Visibility.Collapsed;
        MainJobRecoveryButton.IsEnabled = proAvailable && _pendingLaserRecoveryCandidate != null && !_mainLaserJobRunning;
    }

    private void MainJobRecoveryButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureFeatureAvailable(Mitania.Licensing.ProductFeature.JobRecovery, "Recupero lavoro interrotto"))
            return;

        // Searches again only when nothing is cached. An existing candidate is reused without
        // rescanning.
        if (_pendingLaserRecoveryCandidate == null)
            _pendingLaserRecoveryCandidate = LaserJobRecoveryService.FindNewestCandidate();
        UpdateLaserRecoveryButtonState();

        if (_pendingLaserRecoveryCandidate == null)
        {
            Mitania.Localization.LocalizedMessageBox.Show(
                this,
                "Non ci sono lavori interrotti recuperabili.",
                "Ripresa lavoro",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        ShowLaserRecoveryCandidateDialog(_pendingLaserRecoveryCandidate, false);
    }

    private void ShowLaserRecoveryCandidateDialog(LaserJobRecoveryCandidate candidate, bool startupPrompt)
    {
        // Does nothing while a job runs, which also covers a startup prompt that arrives after a
        // job has begun.
        if (candidate == null || _mainLaserJobRunning) return;

        LaserJobRecoveryJournal journal = candidate.Journal;
        // Remaining lines are clamped at zero. Example: 1200 total with a safe index of 800 shows
        // 400 remaining.
        int remainingLines = Math.Max(0, journal.TotalExecutableLines - journal.SafeResumeLineIndex);
        string projectName = string.IsNullOrWhiteSpace(journal.ProjectPath)
            ? "Progetto non salvato"
            : System.IO.Path.GetFileName(journal.ProjectPath);
        string updateTime = journal.UpdatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);
        string detail = candidate.CanOfferResume
            ? "È disponibile un checkpoint fisicamente completato."
            : "Il diario è leggibile, ma questo lavoro non può essere ripreso in sicurezza.";

        // No is the default, so dismissing with Enter keeps the recovery. Only Yes and Cancel lead
        // to any action.
        MessageBoxResult choice = Mitania.Localization.LocalizedMessageBox.Show(
            this,
            (startupPrompt ? "Vectorforge ha trovato un lavoro interrotto.\n\n" : string.Empty) +
            $"Lavoro: {journal.JobName}\n" +
            $"Progetto: {projectName}\n" +
            $"Macchina: {journal.MachineProfile}\n" +
            $"Ultimo aggiornamento: {updateTime}\n" +
            $"Checkpoint: {journal.SafeCheckpointLabel}\n" +
            $"Righe rimanenti: {remainingLines} di {journal.TotalExecutableLines}\n\n" +
            $"{detail}\n\n" +
            "Sì = apri la verifica guidata\n" +
            "No = conserva il recupero per dopo\n" +
            "Annulla = elimina definitivamente il recupero",
            "Lavoro laser interrotto",
            MessageBoxButton.YesNoCancel,
            candidate.CanOfferResume ? MessageBoxImage.Warning : MessageBoxImage.Information,
            MessageBoxResult.No);

        if (choice == MessageBoxResult.Cancel)
        {
            // Deletion needs a second Yes/No confirmation. Declining leaves the candidate and
            // button untouched.
            if (Mitania.Localization.LocalizedMessageBox.Show(
                this,
                "Eliminare definitivamente il diario e il G-code del lavoro interrotto?",
                "Elimina recupero",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                LaserJobRecoveryService.DeleteCandidate(candidate);
                _pendingLaserRecoveryCandidate = null;
                UpdateLaserRecoveryButtonState();
            }
            return;
        }

        if (choice != MessageBoxResult.Yes) return;
        // A candidate that cannot be resumed gets an explanation instead of the verification
        // dialog.
        if (!candidate.CanOfferResume)
        {
            Mitania.Localization.LocalizedMessageBox.Show(
                this,
                BuildLaserRecoveryIncompatibilityMessage(candidate),
                "Ripresa non disponibile",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        bool? verified = ShowLaserRecoveryVerificationDialog(candidate);
        if (verified == true)
        {
            // Only an explicit true from the dialog resumes. The resume is queued on the
            // dispatcher rather than awaited here, so this method returns first.
            Dispatcher.BeginInvoke(async () => await ResumeInterruptedLaserJobAsync(candidate), System.Windows.Threading.DispatcherPriority.Normal);
        }
    }

    /// <summary>
    /// The resume program is rebuilt from the journal's safe checkpoint and runs on the connection
    /// configured now, through the same checked path as any other G-code job. Only a completed
    /// resume retires the recovery; a stop or a failure keeps it for another attempt.
    /// </summary>
    private async System.Threading.Tasks.Task ResumeInterruptedLaserJobAsync(LaserJobRecoveryCandidate candidate)
    {
        // Options are gathered now, so the resume uses the currently configured connection, while
        // the machine profile comes from the journal.
        var options = GatherMainLaserJobOptions();
        if (!IsLaserConnectionConfigured(options))
        {
            Mitania.Localization.LocalizedMessageBox.Show(this, GetLaserConnectionValidationError(options), "Ripresa lavoro", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Deletion follows the await, so it happens only if the job finishes without throwing.
            // Cancellation and failure both keep the candidate.
            await ExecuteAuxiliaryLaserJobAsync(new LaserJobRequest
            {
                Connection = options.Connection,
                GCode = LaserJobRecoveryService.BuildResumeGCode(candidate),
                JobKind = "Ripresa lavoro interrotto",
                MachineProfile = candidate.Journal.MachineProfile
            });
            LaserJobRecoveryService.DeleteCandidate(candidate);
            // The cached field is cleared only when it still holds this exact instance, so a
            // different candidate found meanwhile is left alone.
            if (ReferenceEquals(_pendingLaserRecoveryCandidate, candidate))
                _pendingLaserRecoveryCandidate = null;
        }
        catch (OperationCanceledException ex)
        {
            // Cancellation is logged without a dialog; other failures are logged and also shown.
            AppendMainLaserLog(ex.Message);
        }
        catch (Exception ex)
        {
            AppendMainLaserLog("Ripresa lavoro non riuscita: " + ex.Message);
            Mitania.Localization.LocalizedMessageBox.Show(this, "Ripresa lavoro non riuscita: " + ex.Message, "Ripresa lavoro", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Refreshes the button whatever the outcome, so it reappears for a kept candidate or
            // hides after deletion.
            UpdateLaserRecoveryButtonState();
        }
    }

    private static string BuildLaserRecoveryIncompatibilityMessage(LaserJobRecoveryCandidate candidate)
    {
        LaserJobRecoveryJournal journal = candidate.Journal;
        // Checks run in a fixed order and the first match wins. A journal started without recovery
        // enabled is reported first, whatever else applies.
        if (!journal.InterruptedRecoveryEnabled)
            return "La ripresa non era abilitata quando il lavoro è iniziato.";
        // A journal with relative coordinates also gets the current-position message, as does a
        // job started from the current position; the start mode is compared case-insensitively.
        if (!journal.UseAbsoluteCoordinates ||
            string.Equals(journal.StartMode, "current-position", StringComparison.OrdinalIgnoreCase))
            return "I lavori avviati da Posizione attuale non possono essere riallineati con certezza dopo un'interruzione.";
        if (journal.RotaryEnabled)
            return "La prima versione del recupero non supporta i lavori Rotary.";
        if (journal.HasCustomGCode)
            return "Il lavoro contiene G-code personalizzato e lo stato macchina non è ricostruibile con sufficiente certezza.";
        // A safe index at or beyond the total means nothing remains to resume.
        if (journal.SafeResumeLineIndex >= journal.TotalExecutableLines)
            return "Il checkpoint registrato è già alla fine del lavoro.";
        return "Non è presente un checkpoint sicuro utilizzabile.";
    }

    private bool? ShowLaserRecoveryVerificationDialog(LaserJobRecoveryCandidate candidate)
    {
        var journal = candidate.Journal;
        // Theme brushes are looked up from resources, with hard-coded brushes used when a resource
        // is missing.
        Window dialog = new()
        {
            Title = Loc.T("Verifica ripresa lavoro"),
            Owner = this,
            Width = 620,
            Height = 560,
            MinWidth = 540,
            MinHeight = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.CanResize,
            Background = TryFindResource("WindowBackgroundBrush") as System.Windows.Media.Brush ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 26, 32)),
            Foreground = TryFindResource("PrimaryTextBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.WhiteSmoke
        };
        // The dialog's checks and handlers live in RecoveryResumeDialogState.
        var state = new RecoveryResumeDialogState { owner = this, dialog = dialog, journal = journal, gcodePath = candidate.GCodePath };

        var root = new System.Windows.Controls.StackPanel { Margin = new Thickness(18) };
        root.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = Loc.T("Ripresa da checkpoint sicuro"),
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 8)
        });
        // A safe index of zero or less means no intermediate checkpoint, so the note warns that
        // the whole job may be repeated.
        string note = journal.SafeResumeLineIndex <= 0
            ? "Non è stato completato un checkpoint intermedio: la ripresa ricomincerà dall'inizio e potrà ripetere tutta la parte già lavorata."
            : "Vectorforge potrà ripetere una piccola parte già lavorata, ma non ripartirà nel mezzo di un movimento.";
        root.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = Loc.F("Dynamic.067", $"Checkpoint: {journal.SafeCheckpointLabel}\nRipartenza dalla riga {journal.SafeResumeLineIndex + 1} di {journal.TotalExecutableLines}.\n\n{note} La macchina non verrà mai avviata senza la tua conferma."),
            TextWrapping = TextWrapping.Wrap,
            Foreground = TryFindResource("SecondaryTextBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.LightGray,
            Margin = new Thickness(0, 0, 0, 14)
        });

        // Four confirmations, one each for machine, material, frame and supervision; the last one
        // has a larger bottom margin to separate it from the validation text.
        state.machineCheck = state.CreateCheck("La macchina usa lo stesso profilo e ha completato homing/origine richiesti", new Thickness(0, 6, 0, 6));
        state.materialCheck = state.CreateCheck("Il materiale non è stato spostato, ruotato o rimosso", new Thickness(0, 6, 0, 6));
        state.frameCheck = state.CreateCheck("Ho verificato la cornice e il punto di ripartenza della parte rimanente", new Thickness(0, 6, 0, 6));
        state.supervisionCheck = state.CreateCheck("Resterò davanti alla macchina con STOP raggiungibile durante la ripresa", new Thickness(0, 6, 0, 14));
        root.Children.Add(state.machineCheck);
        root.Children.Add(state.materialCheck);
        root.Children.Add(state.frameCheck);
        root.Children.Add(state.supervisionCheck);

        var validationText = new System.Windows.Controls.TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 193, 7)),
            Margin = new Thickness(0, 6, 0, 12)
        };
        root.Children.Add(validationText);

        System.Windows.Controls.Button resumeButton = new()
        {
            Content = Loc.T("Riprendi lavoro"),
            MinWidth = 140,
            Height = 36,
            IsEnabled = false,
            Margin = new Thickness(6, 0, 0, 0)
        };
        System.Windows.Controls.Button cancelButton = new()
        {
            Content = Loc.T("Annulla"),
            MinWidth = 100,
            Height = 36
        };
        if (base.TryFindResource("SidebarButtonStyle") is System.Windows.Style buttonStyle)
        {
            resumeButton.Style = buttonStyle;
            cancelButton.Style = buttonStyle;
        }

        System.Windows.Controls.StackPanel buttons = new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        buttons.Children.Add(cancelButton);
        buttons.Children.Add(resumeButton);
        root.Children.Add(buttons);

        // The validation text and resume button are handed to the state before any handler is
        // attached, so the first callback finds them set.
        state.validationText = validationText;
        state.resumeButton = resumeButton;
        state.machineCheck.Checked += state.OnMachineCheckChecked;
        state.machineCheck.Unchecked += state.OnMachineCheckUnchecked;
        state.materialCheck.Checked += state.OnMaterialCheckChecked;
        state.materialCheck.Unchecked += state.OnMaterialCheckUnchecked;
        state.frameCheck.Checked += state.OnFrameCheckChecked;
        state.frameCheck.Unchecked += state.OnFrameCheckUnchecked;
        state.supervisionCheck.Checked += state.OnSupervisionCheckChecked;
        state.supervisionCheck.Unchecked += state.OnSupervisionCheckUnchecked;
        cancelButton.Click += state.OnCancelClick;
        resumeButton.Click += state.OnResumeClick;
        // Runs once after all handlers are attached, so the initial texts and button state are set
        // before the first check event.
        state.UpdateValidation();

        var scroll = new System.Windows.Controls.ScrollViewer
        {
            Content = root,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
        };
        dialog.Content = scroll;
        // Blocks modally and returns the dialog result. The caller treats only true as
        // confirmation; false or null means no resume.
        return dialog.ShowDialog();
    }
}
