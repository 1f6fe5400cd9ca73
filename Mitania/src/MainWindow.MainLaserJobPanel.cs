/*
 * Drives manual machine control and the job summary on the main laser panel. It covers a
 * stationary low-power frame guide beam, jog, homing and return-to-origin moves, serial port
 * discovery and selection, and the gathering of job options and planned paths. Guide toggles,
 * jogs, homing and origin moves all go through SendManualLaserCommandAsync, which serializes sends
 * behind a gate, counts pending commands so that one run spans a burst of overlapping commands,
 * and stops later queued commands after a failure or stop. The guide state in
 * _mainFrameGuideLaserActive is shared: jog and origin moves travel with M5 and relight the guide
 * afterwards, while homing must first switch it off. Gathering options builds the active
 * connection, which may refresh the port list, and BuildLaserJobSummary turns visible items into
 * ordered planned paths that RefreshMainLaserJobPanel formats for display.
 */
using System;
using Mitania.Licensing;
using Mitania.Localization;
using System.Buffers;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using Mitania;

namespace Mitania;

public partial class MainWindow
{
    // Note: MainJob* UI controls are declared in main window partial.

    private void SetMainFrameGuideLaserToggleUi(bool enabled)
    {
        // Before the checkbox exists there is nothing to sync, and the update flag is left
        // untouched.
        if (MainJobFrameGuideLaserCheckBox is null)
            return;

        // Setting IsChecked raises Checked or Unchecked, and this flag makes those handlers return
        // early, so syncing the UI never starts a second toggle.
        _mainFrameGuideLaserToggleUpdating = true;
        try
        {
            MainJobFrameGuideLaserCheckBox.IsChecked = enabled;
        }
        finally
        {
            // Cleared in finally so a throwing setter cannot leave every later user click ignored
            // by the handlers.
            _mainFrameGuideLaserToggleUpdating = false;
        }
    }

    /// <summary>
    /// Puts memory and UI back to "guide off" without sending anything; callers use it after the
    /// beam was stopped, after a send failed, or when it never started. It also lets the session
    /// manager close an idle serial link again.
    /// </summary>
    private void ResetMainFrameGuideLaserState()
    {
        _mainFrameGuideLaserActive = false;
        GrblConnectionSessionManager.SetSerialIdleCloseSuppressed(false);
        SetMainFrameGuideLaserToggleUi(false);
    }

    /// <summary>
    /// Returns true at once when no guide is lit; otherwise sends the shutdown command and returns
    /// false only if that send did not succeed, in which case the caller must abort its operation.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> EnsureMainFrameGuideLaserOffBeforeOperationAsync(string operationLabel)
    {
        if (!_mainFrameGuideLaserActive)
            return true;

        // Positional flags mean: do not preserve laser state, no progress UI, no home-on-connect,
        // one retry allowed. The log label is a localized format that names the requesting
        // operation.
        bool stopped = await SendManualLaserCommandAsync(
            GatherMainLaserJobOptions(),
            LaserOutputCommandBuilder.ResolveShutdownCommand(_appConfig.Machine),
            Mitania.Localization.LocalizationService.Format("Log.Frame.GuideLaserOwnerLabel", operationLabel),
            false,
            false,
            false,
            true);

        // Released whatever the outcome, since the M5 exchange is over either way.
        GrblConnectionSessionManager.SetSerialIdleCloseSuppressed(false);
        if (!stopped)
        {
            // When the shutdown was not confirmed, the current session is closed and the guide is
            // treated as off.
            GrblConnectionSessionManager.CloseCurrent();
            ResetMainFrameGuideLaserState();
            return false;
        }

        ResetMainFrameGuideLaserState();
        return true;
    }

    private async void MainJobFrameGuideLaserCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        // Ignores the change made by SetMainFrameGuideLaserToggleUi; only a user click reaches the
        // toggle logic.
        if (_mainFrameGuideLaserToggleUpdating)
            return;

        await SetMainFrameGuideLaserAsync(true);
    }

    private async void MainJobFrameGuideLaserCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_mainFrameGuideLaserToggleUpdating)
            return;

        await SetMainFrameGuideLaserAsync(false);
    }

    /// <summary>
    /// Returns true when the requested state is reached. Checks run in a fixed order: switching off
    /// an inactive guide, the busy guard, the licence (only when enabling), the CO2 refusal, the
    /// configured connection, and manual-connection validation. Only then are the controls locked,
    /// the state set and the command sent.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> SetMainFrameGuideLaserAsync(bool enabled)
    {
        // Turning off a guide that is not lit needs no I/O; only the UI and idle-close suppression
        // are resynced.
        if (!enabled && !_mainFrameGuideLaserActive)
        {
            GrblConnectionSessionManager.SetSerialIdleCloseSuppressed(false);
            SetMainFrameGuideLaserToggleUi(false);
            return true;
        }

        // A second toggle while one is in flight is refused, and the checkbox snaps back to the
        // current state so UI and state agree.
        if (_mainFrameGuideLaserToggleBusy)
        {
            SetMainFrameGuideLaserToggleUi(_mainFrameGuideLaserActive);
            return false;
        }

        // Short-circuit: the licence check only runs for enabling, so it can never block switching
        // the beam off.
        bool requestedAccess = !enabled || await EnsureLicensedForLaserOutputAsync("Laser guida frame");
        if (!requestedAccess)
        {
            ResetMainFrameGuideLaserState();
            return false;
        }

        LaserJobOptions options = GatherMainLaserJobOptions();

        // On CO2 profiles the stationary beam is refused before any connection work, and the
        // message points to the frame test instead.
        if (enabled && IsCo2Laser(options))
        {
            ResetMainFrameGuideLaserState();
            Mitania.Localization.LocalizedMessageBox.Show(
                "Il Laser frame fermo è disabilitato sui profili CO2: accendere il tubo con la testa immobile può danneggiare materiale e macchina.\n\nUsa il pulsante Test cornice. Per impostazione predefinita il tubo resta spento (M5) e viene seguito l'offset del puntatore rosso esterno.",
                "Sicurezza CO2",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            // Reapplies the CO2 rule to the checkbox and power box after the refused toggle.
            RefreshMachineSpecificLaserSafetyUi();
            return false;
        }

        // With no usable connection, switching off counts as done: the current session is closed
        // and the state reset without sending M5.
        if (!IsLaserConnectionConfigured(options))
        {
            if (!enabled)
            {
                GrblConnectionSessionManager.CloseCurrent();
                ResetMainFrameGuideLaserState();
                return true;
            }

            Mitania.Localization.LocalizedMessageBox.Show(
                GetLaserConnectionValidationError(options),
                "Laser frame",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            ResetMainFrameGuideLaserState();
            return false;
        }

        // This can refuse during automatic homing or while another job runs; the checkbox reverts
        // to the unchanged state.
        if (!ValidateManualLaserConnection(options))
        {
            SetMainFrameGuideLaserToggleUi(_mainFrameGuideLaserActive);
            return false;
        }

        // The busy flag and disabled controls block a second toggle or a power change during the
        // serial exchange. The finally clears the flag, and RefreshMachineSpecificLaserSafetyUi
        // re-enables both controls except on CO2.
        _mainFrameGuideLaserToggleBusy = true;
        if (MainJobFrameGuideLaserCheckBox is not null)
            MainJobFrameGuideLaserCheckBox.IsEnabled = false;
        if (MainJobFrameGuideLaserPowerTextBox is not null)
            MainJobFrameGuideLaserPowerTextBox.IsEnabled = false;

        // Update state before I/O so all CAM actions know whether a guide is
        // active. The checkbox remains locked until the serial operation ends.
        _mainFrameGuideLaserActive = enabled;
        // Runs with the update flag set, so it does not re-enter this method through the
        // Checked/Unchecked handlers.
        SetMainFrameGuideLaserToggleUi(enabled);

        try
        {
            if (enabled)
            {
            // Set before the send so the link stays held open for a beam that is meant to stay
            // lit.
            GrblConnectionSessionManager.SetSerialIdleCloseSuppressed(true);
            int guideValue = GetMainFrameGuideLaserPowerValue(options);
            // Converts the raw S value to a percentage for the log, e.g. S10 with MaxSValue 1000
            // gives 1%. Math.Max keeps the divisor at 1 or more when MaxSValue is zero or
            // negative.
            double guidePercent = guideValue * 100.0 / Math.Max(1, options.MaxSValue);
            // preserveLaserStateAtEnd is passed so the stream is asked to leave M3 active. On
            // failure SendManualLaserCommandAsync already resets the guide state for preserved
            // sends.
            bool sent = await SendManualLaserCommandAsync(
                options,
                string.Format(CultureInfo.InvariantCulture, "M3 S{0}", guideValue),
                $"Laser frame acceso · potenza {Fmt(guidePercent)}% (S{guideValue})",
                preserveLaserStateAtEnd: true,
                showProgressUi: false,
                useConfiguredHomeOnConnect: ShouldHomeOnConnectForLaserJob(options),
                allowSingleRetry: true);
            // A failed start clears the state, and with it the idle-close suppression.
            if (!sent)
            {
                ResetMainFrameGuideLaserState();
                return false;
            }

            // Reasserted after the exchange so the lit guide keeps its link held, whatever
            // happened to the flag during the send.
            GrblConnectionSessionManager.SetSerialIdleCloseSuppressed(true);
            AppendMainLaserLog($"Laser frame attivo e fermo a S{guideValue} ({Fmt(guidePercent)}%). Non lasciarlo acceso inutilmente sul materiale.");
            return true;
            }

            // The off path sends a plain M5 and does not preserve laser state at the end.
            bool stopped = await SendManualLaserCommandAsync(
                options,
                "M5",
                "Laser frame spento",
                preserveLaserStateAtEnd: false,
                showProgressUi: false,
                useConfiguredHomeOnConnect: ShouldHomeOnConnectForLaserJob(options),
                allowSingleRetry: true);

            // M5 plus its final GRBL ACK has completed. Only now is it safe to
            // release serial ownership; the checkbox stays locked until this
            // point, so a fast disabled->re-enable cannot interleave a new M3.
            GrblConnectionSessionManager.SetSerialIdleCloseSuppressed(false);
            // As in EnsureMainFrameGuideLaserOffBeforeOperationAsync, an unconfirmed M5 closes the
            // session and the guide is treated as off.
            if (!stopped)
            {
                GrblConnectionSessionManager.CloseCurrent();
                ResetMainFrameGuideLaserState();
                return false;
            }

            ResetMainFrameGuideLaserState();
            return true;
        }
        finally
        {
            // Runs after every return inside the try, including the early returns of the enable
            // branch.
            _mainFrameGuideLaserToggleBusy = false;
            RefreshMachineSpecificLaserSafetyUi();
        }
    }

    /// <summary>
    /// Jog buttons map to relative moves: up +Y, down −Y, left −X, right +X, each by the current
    /// jog step.
    /// </summary>
    private async void MainJobJogUpButton_Click(object sender, RoutedEventArgs e) =>
        await SendMainLaserJogAsync(0, GetMainLaserJogStep());

    private async void MainJobJogDownButton_Click(object sender, RoutedEventArgs e) =>
        await SendMainLaserJogAsync(0, -GetMainLaserJogStep());

    private async void MainJobJogLeftButton_Click(object sender, RoutedEventArgs e) =>
        await SendMainLaserJogAsync(-GetMainLaserJogStep(), 0);

    private async void MainJobJogRightButton_Click(object sender, RoutedEventArgs e) =>
        await SendMainLaserJogAsync(GetMainLaserJogStep(), 0);

    /// <summary>
    /// Homing sequence: feature check, leave point-move mode, validate the connection, make sure
    /// the guide is off, invalidate the frame, then send $H.
    /// </summary>
    private async void MainJobHomingButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureFeatureAvailableAsync(ProductFeature.MachineMovement, "Homing macchina"))
            return;

        if (_pointMoveModeEnabled)
            SetPointMoveMode(false);

        LaserJobOptions options = GatherMainLaserJobOptions();
        if (!ValidateManualLaserConnection(options))
            return;

        // Homing must not run with the guide lit; if the beam could not be confirmed off, homing
        // is abandoned.
        if (!await EnsureMainFrameGuideLaserOffBeforeOperationAsync("eseguire l'homing"))
            return;

        InvalidateLaserFrameAfterMachineMove("L'homing sposta la testa laser e invalida la cornice precedente.");
        // Home-on-connect is disabled because the command is the homing itself, and no retry is
        // allowed for $H.
        bool homed = await SendManualLaserCommandAsync(
            options,
            "$H",
            "Homing macchina ($H)",
            preserveLaserStateAtEnd: false,
            showProgressUi: true,
            useConfiguredHomeOnConnect: false,
            allowSingleRetry: false);

        if (homed)
        {
            // Captured before the invalidation so the log and status can say whether a user origin
            // was lost.
            bool hadUserOrigin = !string.IsNullOrWhiteSpace(_confirmedUserOriginSessionKey);
            InvalidateConfirmedUserOrigin();

            GrblAutoHomingService.MarkHomed(options.Connection, _appConfig.Machine.ProfileName);

            // Completed automatic homing is tracked per serial port name for serial links and per
            // session key for other connection kinds.
            string homingPortForAutoHoming = options.Connection.Kind == GrblConnectionKind.Serial
                ? options.Connection.SerialPortName
                : options.Connection.SessionKey;
            _automaticHomingCompletedPorts.Add(homingPortForAutoHoming);
            // DateTime.MaxValue pushes the next automatic homing attempt out of reach as far as
            // this timestamp goes.
            _automaticHomingNextAttemptUtc = DateTime.MaxValue;
            AppendMainLaserLog(hadUserOrigin
                ? "Homing completato. L'origine utente precedente è stata invalidata: riposiziona la testa e impostala nuovamente."
                : "Homing completato. I finecorsa hanno ristabilito le coordinate macchina.");
            UpdateStatus(hadUserOrigin
                ? "Homing completato. Reimposta l'origine utente."
                : "Homing macchina completato.");

            UpdateMainJobOriginUi();
        }
    }

    /// <summary>
    /// Moves to X0 Y0 of the work coordinate system chosen by the start mode: G55 for the user
    /// origin, G54 otherwise.
    /// </summary>
    private async void MainJobJogZeroButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureFeatureAvailableAsync(ProductFeature.MachineMovement, "Ritorno a X0 Y0"))
            return;

        if (_pointMoveModeEnabled)
            SetPointMoveMode(false);

        LaserJobOptions options = GatherMainLaserJobOptions();
        if (!ValidateManualLaserConnection(options))
            return;

        // In user-origin mode the origin must be valid before the head is sent to it.
        if (options.StartMode == LaserJobStartMode.UserOrigin &&
            !ValidateLaserJobOriginForExecution(options, "Movimento manuale"))
        {
            return;
        }

        // The guide state is read once so the G-code and the preserve flag agree even if the guide
        // is toggled while this awaits.
        bool guideOn = _mainFrameGuideLaserActive;
        int guideValue = guideOn ? GetMainFrameGuideLaserPowerValue(options) : 0;
        string workCoordinateCommand = options.StartMode == LaserJobStartMode.UserOrigin ? "G55" : "G54";

        // Sequence: M5 for travel, G90 absolute, select the work system, rapid to 0,0 at jog
        // speed, restore G54, then relight with M3 at the guide power or end with M5. For example,
        // with user origin and the guide at S10 the text is "M5 G90 G55 G0 X0 Y0 F<speed> G54 M3
        // S10", one command per line.
        string gcode = guideOn
            ? string.Format(CultureInfo.InvariantCulture, "M5\nG90\n{0}\nG0 X0 Y0 F{1}\nG54\nM3 S{2}", workCoordinateCommand, Fmt(GetMainLaserJogSpeed()), guideValue)
            : string.Format(CultureInfo.InvariantCulture, "M5\nG90\n{0}\nG0 X0 Y0 F{1}\nG54\nM5", workCoordinateCommand, Fmt(GetMainLaserJogSpeed()));

        // Any head move makes a previous frame test stale.
        InvalidateLaserFrameAfterMachineMove();
        bool sent = await SendManualLaserCommandAsync(
            options,
            gcode,
            options.StartMode == LaserJobStartMode.UserOrigin ? "Ritorno all'origine utente" : "Ritorno a origine X0 Y0",
            preserveLaserStateAtEnd: guideOn,
            showProgressUi: true,
            useConfiguredHomeOnConnect: ShouldHomeOnConnectForLaserJob(options),
            allowSingleRetry: true);

        if (sent)
            AppendMainLaserLog("Movimento manuale completato. Ripeti il test cornice prima della lavorazione.");
    }

    /// <summary>
    /// A positive parsed step is clamped to 0.1–1000 (5000 becomes 1000, 0.01 becomes 0.1); empty,
    /// unparsable or non-positive text gives 10.
    /// </summary>
    private double GetMainLaserJogStep()
    {
        return TryParsePositive(MainJobJogStepTextBox?.Text ?? string.Empty, out double value)
            ? Math.Clamp(value, 0.1, 1000.0)
            : 10.0;
    }

    /// <summary>
    /// A parsed speed is clamped to 50–30000; otherwise the machine default travel speed is used,
    /// but never below 50.
    /// </summary>
    private double GetMainLaserJogSpeed()
    {
        return TryParseSpeedInCurrentUnit(MainJobJogSpeedTextBox?.Text, out double value)
            ? Math.Clamp(value, 50.0, 30000.0)
            : Math.Max(50.0, _appConfig.Machine.DefaultTravelSpeedMmMin);
    }

    /// <summary>
    /// Relative jog: M5, G91, rapid by dx and dy, back to G90 and G54, then relight the guide or
    /// end with M5. For example, the left button with step 10 sends X-10 Y0 formatted by Fmt.
    /// </summary>
    private async Task SendMainLaserJogAsync(double dx, double dy)
    {
        if (!await EnsureFeatureAvailableAsync(ProductFeature.MachineMovement, "Jog macchina"))
            return;

        if (_pointMoveModeEnabled)
            SetPointMoveMode(false);

        LaserJobOptions options = GatherMainLaserJobOptions();
        if (!ValidateManualLaserConnection(options))
            return;

        // Read once, so the relight command and preserveLaserStateAtEnd agree for this jog.
        bool guideOn = _mainFrameGuideLaserActive;
        int guideValue = guideOn ? GetMainFrameGuideLaserPowerValue(options) : 0;

        string gcode = guideOn
            ? $"M5\nG91\nG0 X{Fmt(dx)} Y{Fmt(dy)} F{Fmt(GetMainLaserJogSpeed())}\nG90\nG54\nM3 S{guideValue}"
            : $"M5\nG91\nG0 X{Fmt(dx)} Y{Fmt(dy)} F{Fmt(GetMainLaserJogSpeed())}\nG90\nG54\nM5";

        // The frame is invalidated before sending, so even a failed jog leaves no stale frame
        // marked valid.
        InvalidateLaserFrameAfterMachineMove();
        bool jogSent = await SendManualLaserCommandAsync(
            options,
            gcode,
            "Jog X" + Fmt(dx) + " Y" + Fmt(dy),
            preserveLaserStateAtEnd: guideOn,
            showProgressUi: true,
            useConfiguredHomeOnConnect: ShouldHomeOnConnectForLaserJob(options),
            allowSingleRetry: true);

        if (jogSent)
            AppendMainLaserLog("Jog completato. Ripeti il test cornice prima della lavorazione.");
    }

    /// <summary>
    /// Common gate for manual actions. It refuses during automatic homing, during a running job
    /// unless the manual queue itself is active, and when the connection is not configured (with a
    /// message box).
    /// </summary>
    private bool ValidateManualLaserConnection(LaserJobOptions options)
    {
        if (BlockLaserActionWhileAutomaticHoming("il movimento manuale"))
            return false;

        // While a job runs, only the manual command queue itself may add more commands. Any other
        // running operation, the active workspace's detached job included, blocks manual movement.
        if ((_mainLaserJobRunning || IsActiveMultiLaserJobRunning()) && !_manualLaserCommandModeActive)
        {
            UpdateStatus("Movimento manuale non disponibile: attendi il completamento dell'operazione in corso oppure premi STOP.");
            return false;
        }

        if (!IsLaserConnectionConfigured(options))
        {
            Mitania.Localization.LocalizedMessageBox.Show(
                GetLaserConnectionValidationError(options),
                "Controllo manuale",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Every manual command passes through here. Overlapping calls share one run: the first caller
    /// opens it, each send waits for the gate in turn, and the last one to finish closes the run
    /// with a result label. The method returns true only when the send completed and no stop was
    /// requested.
    /// </summary>
    private async Task<bool> SendManualLaserCommandAsync(
        LaserJobOptions options,
        string gcode,
        string label,
        bool preserveLaserStateAtEnd = false,
        bool showProgressUi = true,
        bool useConfiguredHomeOnConnect = true,
        bool allowSingleRetry = true,
        Action<string>? controllerResponseReceived = null)
    {
        // Checked before the pending counter is touched, so a refused feature leaves the queue
        // state unchanged.
        if (!await EnsureFeatureAvailableAsync(ProductFeature.MachineMovement, label))
            return false;

        // A local app console must not consume an ACK that belongs to a laser
        // command. Close it before manual/jog/frame operations use the serial
        // port so stray 'ok' or GRBL error lines cannot desynchronise M5,
        // emergency stop, point jog or frame jog.
        ReleaseGrblConsoleSerialForLaserUse(label);

        // The first caller of an overlapping burst opens the run, and its showProgressUi decides
        // the kind of run. For example, two quick jog clicks count 1 then 2, and the second waits
        // at the gate inside the same run.
        bool firstManualCommand = Interlocked.Increment(ref _manualLaserCommandPendingCount) == 1;
        if (firstManualCommand)
        {
            _manualLaserCommandModeActive = true;
            // The failure flag is reset only when a burst starts, so one failure drops every
            // command still queued in the same burst.
            _manualLaserQueueFailed = false;
            if (showProgressUi)
                BeginMainLaserRun(TimeSpan.FromSeconds(2), label);
            else
                BeginManualLaserCommandWithoutProgress(label);
        }

        // Sends are serialized here. The counter was incremented before waiting, so queued
        // commands keep the run open.
        await _manualLaserCommandGate.WaitAsync();
        try
        {
            // Commands queued behind a stop or a failure are dropped without sending. A command
            // that would have left the guide lit resets the guide state instead.
            if (_mainLaserStopRequested || _manualLaserQueueFailed)
            {
                if (preserveLaserStateAtEnd)
                    ResetMainFrameGuideLaserState();
                return false;
            }

            AppendMainLaserLog("> " + label);
            // Log callbacks go through Dispatcher.BeginInvoke so messages reach the UI thread.
            // Home-on-connect needs both the caller's flag and the machine setting.
            await SendGCodeToLaserAsync(
                options.Connection,
                gcode,
                message => Dispatcher.BeginInvoke(new Action(() => AppendMainLaserLog(message))),
                message => Dispatcher.BeginInvoke(new Action(() => AppendMainGCodeLog(message))),
                allowSingleRetry: allowSingleRetry,
                shouldStop: () => _mainLaserStopRequested,
                mirrorFullStreamToUi: IsMainJobVerboseGCodeLogEnabled(),
                homeOnConnect: useConfiguredHomeOnConnect && _appConfig.Machine.HomeOnConnect,
                machineProfile: _appConfig.Machine.ProfileName,
                preserveLaserStateAtEnd: preserveLaserStateAtEnd,
                controllerResponseReceived: controllerResponseReceived);
            // A stop requested during the send makes the result false even if the stream finished.
            return !_mainLaserStopRequested;
        }
        catch (OperationCanceledException)
        {
            // A cancellation caused by the user's stop does not mark the queue failed, because the
            // stop flag already drops later commands. Any other cancellation marks it failed.
            if (!_mainLaserStopRequested)
                _manualLaserQueueFailed = true;
            if (preserveLaserStateAtEnd)
                ResetMainFrameGuideLaserState();
            AppendMainLaserLog(label + " arrestato dall'utente.");
            return false;
        }
        catch (Exception ex)
        {
            // Only the first failure of a burst shows a dialog; later failures only log, so a
            // queue of failing jogs yields one message box.
            bool firstFailure = !_manualLaserQueueFailed;
            _manualLaserQueueFailed = true;
            if (preserveLaserStateAtEnd)
                ResetMainFrameGuideLaserState();

            AppendMainLaserLog("Errore controllo manuale: " + ex.Message);
            if (firstFailure)
            {
                Mitania.Localization.LocalizedMessageBox.Show(
                    Loc.F("Dynamic.034", $"Movimento manuale non riuscito.\n{ex.Message}"),
                    "Controllo manuale",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            return false;
        }
        finally
        {
            // The gate is released before the counter drops, so the next queued command can run
            // before the run is closed.
            _manualLaserCommandGate.Release();

            // Only the call that brings the count back to zero ends the run, e.g. 2→1 keeps it
            // open and 1→0 finishes it. A stop takes precedence over a failure in the final label.
            bool lastManualCommand = Interlocked.Decrement(ref _manualLaserCommandPendingCount) == 0;
            if (lastManualCommand)
            {
                bool stoppedByUser = _mainLaserStopRequested;
                bool queueFailed = _manualLaserQueueFailed;
                _manualLaserCommandModeActive = false;
                FinishMainLaserRun(stoppedByUser
                    ? "Controllo manuale arrestato"
                    : queueFailed
                        ? "Errore controllo manuale"
                        : "Controllo manuale completato");
            }
        }
    }

    private void RefreshMainLaserPorts(bool writeLog)
    {
        // Convenience overload that always rebuilds the combo box items.
        RefreshMainLaserPorts(writeLog, forceUiRefresh: true);
    }

    /// <summary>
    /// For non-serial connections the combo shows only the connection's display name and is
    /// disabled, along with the baud box. The port cache is emptied so a later switch back to
    /// serial sees a changed list.
    /// </summary>
    private void RefreshMainLaserPorts(bool writeLog, bool forceUiRefresh)
    {
        if (MainJobPortComboBox is null)
            return;

        if (_appConfig.Machine.ConnectionKind != GrblConnectionKind.Serial)
        {
            GrblConnectionConfiguration connection = _appConfig.Machine.BuildConnectionConfiguration();
            MainJobPortComboBox.ItemsSource = new[] { connection.DisplayName };
            MainJobPortComboBox.SelectedIndex = 0;
            MainJobPortComboBox.IsEnabled = false;
            if (MainJobBaudComboBox is not null)
                MainJobBaudComboBox.IsEnabled = false;
            _lastKnownMainLaserPorts = Array.Empty<string>();
            if (writeLog)
            {
                AppendMainLaserLog(connection.IsConfigured
                    ? "Collegamento macchina configurato: " + connection.DisplayName
                    : "Collegamento macchina incompleto: " + connection.ValidationError);
            }
            return;
        }

        MainJobPortComboBox.IsEnabled = true;
        if (MainJobBaudComboBox is not null)
            MainJobBaudComboBox.IsEnabled = true;

        string? current = MainJobPortComboBox.SelectedItem?.ToString();
        string[] ports = GetSortedSerialPortNames();
        // Both lists come from GetSortedSerialPortNames, so an order-sensitive comparison detects
        // real changes.
        bool sourceListChanged = !ports.SequenceEqual(_lastKnownMainLaserPorts);
        var preferredPort = (_appConfig.Machine.PreferredPortName ?? string.Empty).Trim();

        if (forceUiRefresh || sourceListChanged)
        {
            MainJobPortComboBox.ItemsSource = ports;
            _lastKnownMainLaserPorts = ports;
        }

        // Selection priority: a configured preferred port present in the list wins
        // (case-insensitive); otherwise the current port is kept only when no preferred port is
        // set; otherwise a single available port is chosen. A preferred port that is absent clears
        // the selection, e.g. preferred COM5 with only COM3 present selects nothing.
        if (!string.IsNullOrWhiteSpace(preferredPort) && ports.Contains(preferredPort, StringComparer.OrdinalIgnoreCase))
            MainJobPortComboBox.SelectedItem = ports.First(port => string.Equals(port, preferredPort, StringComparison.OrdinalIgnoreCase));
        else if (!string.IsNullOrWhiteSpace(current) && ports.Contains(current, StringComparer.OrdinalIgnoreCase) &&
                 (string.IsNullOrWhiteSpace(preferredPort) || string.Equals(current, preferredPort, StringComparison.OrdinalIgnoreCase)))
        {
            // Keep the visible port only while no automatic configured port is available.
            MainJobPortComboBox.SelectedItem = ports.First(port => string.Equals(port, current, StringComparison.OrdinalIgnoreCase));
        }
        else if (string.IsNullOrWhiteSpace(preferredPort) && ports.Length == 1)
        {
            // Auto-selection happens only when there is no preference and exactly one port exists.
            MainJobPortComboBox.SelectedIndex = 0;
        }
        else
        {
            MainJobPortComboBox.SelectedIndex = -1;
        }

        if (writeLog)
            AppendMainLaserLog(ports.Length == 0
                ? Loc.T("Nessuna porta COM trovata. Se Windows non rileva il laser, controlla Impostazioni > Connessione macchina > Driver USB seriale (CH340/CH341).")
                : Loc.F("Porte trovate: {0}", string.Join(", ", ports)));
    }

    /// <summary>
    /// The snapshot drops blank names and sorts with ordinal ignore-case, so COM10 sorts before
    /// COM2.
    /// </summary>
    private static string[] GetSortedSerialPortNames()
    {
        return SerialPort.GetPortNames()
            .Where(port => !string.IsNullOrWhiteSpace(port))
            .OrderBy(port => port, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Lightweight port watcher: it does nothing while any job runs and rebuilds the list only when
    /// it changed or the selection is missing.
    /// </summary>
    private void AutoRefreshMainLaserPorts()
    {
        if (MainJobPortComboBox is null)
            return;

        // Do not reopen/close the COM port while a laser job is calculating or
        // executing. Some GRBL controllers react badly to serial state changes
        // in the middle of a transfer.
        if (_mainLaserJobRunning || IsAnyMultiLaserJobRunning())
            return;

        string[] ports = GetSortedSerialPortNames();
        // Automatic homing observes the port list before the connection-kind check, so it sees
        // ports even when the machine is not on serial.
        ObserveAutomaticHomingPorts(ports);

        if (_appConfig.Machine.ConnectionKind != GrblConnectionKind.Serial)
            return;

        string? current = MainJobPortComboBox.SelectedItem?.ToString();
        bool listChanged = !ports.SequenceEqual(_lastKnownMainLaserPorts);
        bool selectedPortMissing = string.IsNullOrWhiteSpace(current) || !ports.Contains(current);
        if (!listChanged && !selectedPortMissing)
            return;

        // The items are rebuilt only when the list changed; a missing selection alone just reruns
        // the selection rules.
        RefreshMainLaserPorts(false, forceUiRefresh: listChanged);
        if (listChanged && ports.Length > 0)
            AppendMainLaserLog("Porta COM rilevata: " + string.Join(", ", ports));
    }

    /// <summary>
    /// Returns the selected serial port, or an empty string when none is selected or the combo does
    /// not exist yet.
    /// </summary>
    private string EnsureMainLaserPortSelected()
    {
        if (MainJobPortComboBox is null)
            return string.Empty;

        // The visible selection is the source of truth at run time. GetPortNames()
        // may still list a just-removed USB COM after hot-unplug; avoid reopening
        // from that stale snapshot.
        string? current = MainJobPortComboBox.SelectedItem?.ToString();
        string[] ports = GetSortedSerialPortNames();
        // A missing selection or a list that differs from the cache triggers one forced refresh
        // before the selection is read again.
        if (string.IsNullOrWhiteSpace(current) || !ports.Contains(current) || !ports.SequenceEqual(_lastKnownMainLaserPorts))
        {
            // Refresh exactly once when Windows exposes a new device or when the
            // selected port disappeared. This also updates the visible list for
            // hot-unplug/hot-plug cycles instead of only reacting to new ports.
            RefreshMainLaserPorts(false, forceUiRefresh: true);
            current = MainJobPortComboBox.SelectedItem?.ToString();
        }

        return current ?? string.Empty;
    }

    /// <summary>
    /// Normalizes the app configuration first. For serial links the port comes from the combo
    /// selection, which may refresh the list, and the baud rate from the baud combo with the
    /// machine default as fallback. Other kinds use the preferred port name field.
    /// </summary>
    private GrblConnectionConfiguration BuildActiveGrblConnectionConfiguration()
    {
        _appConfig.Normalize();
        var port = _appConfig.Machine.ConnectionKind == GrblConnectionKind.Serial
            ? EnsureMainLaserPortSelected()
            : _appConfig.Machine.PreferredPortName;
        var config = _appConfig.Machine.BuildConnectionConfiguration(port);
        if (config.Kind == GrblConnectionKind.Serial)
            config.BaudRate = GetSelectedComboBoxInt(MainJobBaudComboBox, _appConfig.Machine.DefaultBaudRate);
        config.Normalize();
        return config;
    }

    /// <summary>
    /// Null-safe helpers: a missing connection counts as not configured and gets fixed fallback
    /// texts.
    /// </summary>
    private static bool IsLaserConnectionConfigured(LaserJobOptions options) => options.Connection?.IsConfigured == true;
    private static string GetLaserConnectionValidationError(LaserJobOptions options) => options.Connection?.ValidationError ?? "Collegamento macchina non configurato.";
    private static string GetLaserConnectionDisplayName(LaserJobOptions options) => options.Connection?.DisplayName ?? "collegamento macchina non configurato";

    /// <summary>
    /// Recomputes the whole panel from a summary built without raster scan lines: counts, time
    /// estimate, machine-area check, safety preflight and preview refresh.
    /// </summary>
    private void RefreshMainLaserJobPanel()
    {
        if (MainJobSummaryTextBlock is null)
            return;

        LaserJobSummary summary = BuildLaserJobSummary(false);
        int cutCount = summary.PlannedPaths.Count(path => path.Operation == OperationKind.Cut);
        int engraveCount = summary.PlannedPaths.Count(path => IsEngraveLikeOperation(path.Operation));
        int rasterCount = summary.DeferredRasterObjectCount;
        // Because the summary is built with includeDeferredRasterPaths false, every counted raster
        // sets DeferredRasterPathsIncluded to false, so here this is the same as rasterCount > 0.
        bool hasWhiteRasterProtectionAfterSplit =
            rasterCount > 0 &&
            !summary.DeferredRasterPathsIncluded;

        LaserJobOptions currentOptions = GatherMainLaserJobOptions();
        RefreshMachineSpecificLaserSafetyUi();
        var estimate = EstimateMainLaserDurationDetailed(currentOptions, summary);
        TimeSpan estimated = estimate.TotalTime;
        bool machineAreaOk = ValidateMainLaserJobInsideMachineArea(summary, currentOptions, out string machineAreaMessage);
        // When only rasters are present and no vector path is planned, an empty report replaces
        // the preflight.
        LaserSafetyPreflightReport safety = hasWhiteRasterProtectionAfterSplit && summary.PlannedPaths.Count == 0
            ? new LaserSafetyPreflightReport()
            : BuildMainLaserSafetyPreflightReport(summary, currentOptions);

        if (MainJobEngraveCountTextBlock is not null)
            MainJobEngraveCountTextBlock.Text = hasWhiteRasterProtectionAfterSplit
                ? Loc.F("Direct.026", $"{engraveCount} vettoriali + {rasterCount} raster")
                : Loc.F("Direct.004", $"{engraveCount} percorsi");
        if (MainJobCutCountTextBlock is not null)
            MainJobCutCountTextBlock.Text = Loc.F("Direct.004", $"{cutCount} percorsi");

        // With deferred rasters the time is a fixed localized text, because raster lines were not
        // planned; a zero estimate shows "--".
        string estimatedText = hasWhiteRasterProtectionAfterSplit
            ? Loc.K("Direct.027")
            : estimated > TimeSpan.Zero
                ? FormatMainLaserTime(estimated)
                : "--";

        string pathText = hasWhiteRasterProtectionAfterSplit
            ? Loc.F("Direct.028", $"Percorsi vettoriali: {summary.Paths.Count} | Raster differiti: {rasterCount}")
            : Loc.F("Direct.029", $"Percorsi totali: {summary.Paths.Count} | Segmenti: {summary.TotalSegments}");

        string estimateText = hasWhiteRasterProtectionAfterSplit
            ? Loc.K("Direct.030")
            : FormatLaserTimeEstimateLine(estimate);

        string safetyText = hasWhiteRasterProtectionAfterSplit
            ? summary.PlannedPaths.Count == 0
                ? Loc.K("Direct.031")
                : FormatLaserPreflightReport(safety, false) + Loc.K("Direct.032")
            : FormatLaserPreflightReport(safety, false);

        string boundsText = summary.Bounds.IsEmpty
            ? "--"
            : Fmt(summary.Bounds.Width) + " x " + Fmt(summary.Bounds.Height) + " mm";

        string machineAreaText = machineAreaOk ? string.Empty : Loc.F("Direct.034", $"\nATTENZIONE: {machineAreaMessage}");

        MainJobSummaryTextBlock.Text = Loc.F("Direct.033", $"Oggetti lavorabili: {summary.SupportedObjectCount} | {pathText}\nArea job: {boundsText}\n{estimateText}\n{safetyText}{machineAreaText}");

        // Only written while idle, so a running job's live time is not overwritten.
        if (MainJobTimeTextBlock is not null && !_mainLaserJobRunning)
            MainJobTimeTextBlock.Text = Loc.F("Dynamic.035", $"Tempo: 00:00:00 | Stima: {estimatedText}");

        if (CutPatternToolbarButton is not null)
        {
            // Perforation and cut tabs set the same tooltip at full opacity; only when neither is
            // active does the button dim to 0.82 with the selection hint.
            if (currentOptions.EnablePerforationMode)
            {
                CutPatternToolbarButton.ToolTip = Loc.T("Ponticelli e taglio tratteggiato: proprietà CAM applicate alla selezione.");
                CutPatternToolbarButton.Opacity = 1.0;
            }
            else if (currentOptions.EnableCutTabs)
            {
                CutPatternToolbarButton.ToolTip = Loc.T("Ponticelli e taglio tratteggiato: proprietà CAM applicate alla selezione.");
                CutPatternToolbarButton.Opacity = 1.0;
            }
            else
            {
                CutPatternToolbarButton.ToolTip = Loc.T("Ponticelli e taglio tratteggiato: seleziona una forma o una linea, poi applica la lavorazione CAM.");
                CutPatternToolbarButton.Opacity = 0.82;
            }
        }

        // The phase and progress are reset only while idle; outside the machine area the phase
        // shows the warning instead of "ready".
        if (!_mainLaserJobRunning)
        {
            MainJobPhaseTextBlock.Text = machineAreaOk
                ? Loc.T("Pronto")
                : Loc.K("UI.MachineArea.Outside");
            MainJobProgressBar.Value = 0;
        }

        // Any panel refresh marks the frame as not executed, so the frame test must be repeated
        // after a change.
        _mainLaserFrameExecuted = false;
        RefreshLaserPreviewDiagnostics(summary);
        RefreshCamPreviewOverlay(currentOptions, summary);
        QueueSkiaWorkspaceRenderRefresh();
    }

    /// <summary>
    /// Reads the job options from the main laser panel, the active machine profile and the G-code
    /// preferences. Text that does not parse keeps the option's default.
    /// </summary>
    private LaserJobOptions GatherMainLaserJobOptions()
    {
        // Building the connection may refresh the port combo as a side effect of reading options.
        var machine = _appConfig.Machine;
        var connection = BuildActiveGrblConnectionConfiguration();
        // Profile values fill the defaults, and panel text boxes override them below only when
        // they parse.
        var options = new LaserJobOptions
        {
            LaserType = machine.LaserType,
            Connection = connection,
            PortName = connection.Kind == GrblConnectionKind.Serial ? connection.SerialPortName : string.Empty,
            BaudRate = connection.Kind == GrblConnectionKind.Serial ? connection.BaudRate : 0,
            TravelSpeed = machine.DefaultTravelSpeedMmMin,
            MaxSValue = machine.MaxSValue,
            SpeedUnitMode = CurrentSpeedUnitMode,
            FrameSpeed = machine.DefaultFrameSpeedMmMin,
            FramePowerPercent = machine.DefaultFramePowerPercent,
            TimeEstimateCorrectionFactor = machine.TimeEstimateCorrectionFactor,
            UseDynamicLaserMode = !string.Equals(machine.DefaultLaserMode, LayerLaserModeM3, StringComparison.OrdinalIgnoreCase),
            StartMode = _laserJobStartMode,
            StartAnchor = _laserJobStartAnchor,
            // Only the current-position start runs relative (G91); the other modes are absolute.
            UseAbsoluteCoordinates = _laserJobStartMode != LaserJobStartMode.CurrentPosition,
            ReturnHomeAtEnd = machine.ReturnHomeAtEnd,
            EnableAirAssist = machine.HasAirAssist,
            MachineWidth = machine.WorkAreaWidthMm,
            MachineHeight = machine.WorkAreaHeightMm,
            PointerOffsetXmm = machine.PointerOffsetXmm,
            PointerOffsetYmm = machine.PointerOffsetYmm,
            RequireCo2FirmwareValidation = machine.RequireCo2FirmwareValidation,
            Co2RasterOverscanMm = machine.Co2RasterOverscanMm,
            DefaultScanDirectionMode = machine.DefaultScanDirectionMode,
            ScanningOffsetCalibrationPoints = machine.ScanningOffsetCalibrationPoints.Select(point => point.Clone()).ToList(),
            ScanningOffsetEnabled = machine.ScanningOffsetEnabled,
            AllowCo2LowPowerFrame = machine.AllowCo2LowPowerFrame,
            EnableCutTabs = _cutTabsRuntimeEnabled,
            CutTabWidthMm = _uiPreferences.CutTabWidthMm,
            CutTabCount = _uiPreferences.CutTabCount,
            EnablePerforationMode = _perforationRuntimeEnabled,
            PerforationCutMm = _uiPreferences.PerforationCutMm,
            PerforationGapMm = _uiPreferences.PerforationGapMm,
            LaserTravelStrategy = _uiPreferences.GCodeLaserTravelMode,
            MultiPassStrategy = _uiPreferences.GCodeMultiPassMode,
            DwellMilliseconds = _uiPreferences.GCodePathStartDwellMilliseconds,
            CustomStartGCode = _uiPreferences.CustomStartGCode,
            CustomEndGCode = _uiPreferences.CustomEndGCode,
            CustomLayerStartGCode = _uiPreferences.CustomLayerStartGCode,
            CustomLayerEndGCode = _uiPreferences.CustomLayerEndGCode,
            CoordinateDecimals = _uiPreferences.GCodeCoordinateDecimals,
            CutSimplificationToleranceMm = _uiPreferences.GCodeCutSimplificationToleranceMm,
            EngraveSimplificationToleranceMm = _uiPreferences.GCodeEngraveSimplificationToleranceMm,
            DuplicatePointToleranceMm = _uiPreferences.GCodeDuplicatePointToleranceMm,
            AdaptiveHighSpeedOptimization = _uiPreferences.GCodeAdaptiveHighSpeedOptimization,
            OptimizeTravelOrder = _uiPreferences.GCodeOptimizeTravelOrder,
            CutInternalsFirst = _uiPreferences.GCodeCutInternalsFirst,
            IncludeProfessionalHeader = _uiPreferences.GCodeIncludeProfessionalHeader,
            IncludeDetailedComments = _uiPreferences.GCodeIncludeDetailedComments,
            ArcFitMode = _uiPreferences.GCodeArcFitMode,
            ArcFitToleranceMm = _uiPreferences.GCodeArcFitToleranceMm,
            ArcMinimumRadiusMm = _uiPreferences.GCodeArcMinimumRadiusMm,
            ArcMinimumSweepDegrees = _uiPreferences.GCodeArcMinimumSweepDegrees,
            RotaryEnabled = machine.RotaryEnabled,
            RotaryMode = machine.RotaryMode,
            RotaryHardwareType = machine.RotaryHardwareType,
            RotaryDiameterMm = machine.RotaryDiameterMm,
            RotaryRollerDiameterMm = machine.RotaryRollerDiameterMm,
            RotaryMotorStepsPerRev = machine.RotaryMotorStepsPerRev,
            RotaryMicrosteps = machine.RotaryMicrosteps,
            RotaryGearRatio = machine.RotaryGearRatio,
            RotaryCircumferenceMm = Math.PI * machine.RotaryDiameterMm,
            RotaryDriveCircumferenceMm = Math.PI * machine.RotaryRollerDiameterMm,
            RotarySafeMarginMm = machine.RotarySafeMarginMm,
            RotaryMirrorY = machine.RotaryMirrorY
        };

        // The job name is the project file name without extension, and is left unset for unsaved
        // projects.
        if (!string.IsNullOrWhiteSpace(_currentProjectFilePath))
            options.JobName = System.IO.Path.GetFileNameWithoutExtension(_currentProjectFilePath);
        // Speeds must parse in the current unit and be positive; power must be non-negative and is
        // capped at 100 (e.g. "150" becomes 100); passes must be positive integers in invariant
        // culture.
        if (MainJobSpeedTextBox is not null && TryParseSpeedInCurrentUnit(MainJobSpeedTextBox.Text, out double speed) && speed > 0)
            options.WorkSpeed = speed;
        if (MainJobEngraveSpeedTextBox is not null && TryParseSpeedInCurrentUnit(MainJobEngraveSpeedTextBox.Text, out double engraveSpeed) && engraveSpeed > 0)
            options.EngraveWorkSpeed = engraveSpeed;
        if (MainJobPowerTextBox is not null && TryParseNonNegative(MainJobPowerTextBox.Text, out double power))
            options.PowerPercent = Math.Min(power, 100.0);
        if (MainJobEngravePowerTextBox is not null && TryParseNonNegative(MainJobEngravePowerTextBox.Text, out double engravePower))
            options.EngravePowerPercent = Math.Min(engravePower, 100.0);
        if (MainJobPassesTextBox is not null && int.TryParse(MainJobPassesTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int passes) && passes > 0)
            options.Passes = passes;
        if (MainJobEngravePassesTextBox is not null && int.TryParse(MainJobEngravePassesTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int engravePasses) && engravePasses > 0)
            options.EngravePasses = engravePasses;
        return options;
    }

    private static bool IsEngraveLikeOperation(OperationKind operation) =>
        operation is OperationKind.Engrave or OperationKind.EngraveFill;

    /// <summary>
    /// Plans the job from the visible, output-enabled items: one planned path per tool path, with
    /// the layer's overrides. Raster images are counted as deferred and their scan lines are
    /// planned only when includeDeferredRasterPaths is set.
    /// </summary>
    private LaserJobSummary BuildLaserJobSummary(bool includeDeferredRasterPaths = false)
    {
        // itemOrder follows the workspace list, including skipped items, so ItemOrder keeps the
        // workspace position.
        var summary = new LaserJobSummary();
        var plannedPaths = new List<LaserPlannedPath>();
        for (int itemOrder = 0; itemOrder < _workspaceItems.Count; itemOrder++)
        {
            WorkspaceItem item = _workspaceItems[itemOrder];
            // Hidden or output-disabled items are skipped entirely and counted neither as
            // supported nor as unsupported.
            if (!IsItemVisible(item) || !IsItemOutputEnabled(item))
                continue;

            WorkspaceLayer layer = GetEffectiveLayerForItem(item);
            var paths = new List<(List<Point> Path, double? PowerPercentOverride, List<double> SegmentPowers)>();
            if (IsWorkspaceRasterImage(item))
            {
                // Rasters are always counted; without includeDeferredRasterPaths they contribute
                // no paths.
                summary.DeferredRasterObjectCount++;
                if (!includeDeferredRasterPaths)
                {
                    summary.DeferredRasterPathsIncluded = false;
                    continue;
                }

                // A raster whose scan paths cannot be built counts as unsupported.
                if (!TryBuildDeferredRasterCamPaths(item, out List<DeferredRasterCamPath> rasterPaths, out _))
                {
                    summary.UnsupportedObjectCount++;
                    continue;
                }

                paths.AddRange(rasterPaths.Select(raster => (raster.CanvasPath, raster.PowerPercentOverride, raster.SegmentPowerPercentOverrides)));
            }
            else
            {
                List<List<Point>> toolPaths = BuildToolPaths(item);
                // EngraveFill replaces the item's tool paths with hatching of its closed outlines.
                // The item's fill spacing overrides the layer's, and the outlines are appended as
                // a finishing contour when enabled.
                if (layer.Operation == OperationKind.EngraveFill)
                {
                    List<List<Point>> sourcePaths = BuildLayerFillSourcePathsForItem(item);
                    toolPaths = BuildFilledEngraveToolPaths(sourcePaths, item.FillSpacingOverride ?? layer.FillSpacing, layer.FillAngleDegrees, layer.FillCrossHatch);
                    if (layer.FillOutlineEnabled)
                        toolPaths.AddRange(BuildLayerFillFinishingContours(sourcePaths));
                }

                // Vector paths carry the item's power override and an empty per-segment power
                // list.
                paths.AddRange(toolPaths.Select(path => (path, item.PowerPercentOverride, new List<double>())));
            }

            // Paths with fewer than two points cannot form a segment and are dropped; an item left
            // with none counts as unsupported.
            paths.RemoveAll(path => path.Path.Count < 2);
            if (paths.Count == 0)
            {
                summary.UnsupportedObjectCount++;
                continue;
            }

            summary.SupportedObjectCount++;
            for (int pathOrder = 0; pathOrder < paths.Count; pathOrder++)
            {
                List<Point> path = paths[pathOrder].Path;
                bool isClosed = IsClosedToolPath(path);
                // Only cut layers count open polylines, as separate information for the summary.
                if (layer.Operation == OperationKind.Cut && !isClosed)
                    summary.OpenCutPolylineCount++;

                summary.Paths.Add(path);
                // A path of 5 points adds 4 segments.
                summary.TotalSegments += path.Count - 1;
                Rect bounds = GetPointsBounds(path);
                summary.Bounds = Rect.Union(summary.Bounds, bounds);
                // The item's speed override beats the layer speed, a path or item power override
                // beats the layer power, and passes always come from the layer.
                plannedPaths.Add(new LaserPlannedPath
                {
                    SourceItem = item,
                    CanvasPath = path,
                    Operation = layer.Operation,
                    IsClosed = isClosed,
                    ItemOrder = itemOrder,
                    PathOrder = pathOrder,
                    LayerOrder = layer.Order,
                    LayerId = layer.Id,
                    LayerName = layer.Name,
                    Bounds = bounds,
                    WorkSpeedOverride = item.WorkSpeedOverride ?? layer.WorkSpeed,
                    PowerPercentOverride = paths[pathOrder].PowerPercentOverride ?? layer.PowerPercent,
                    PassesOverride = layer.Passes,
                    SegmentPowerPercentOverrides = paths[pathOrder].SegmentPowers,
                    CompletePassesBeforeNextItem = item.CompletePassesBeforeNextItem,
                    UseSmartFillTraversal = layer.FillSmartTraversal,
                    FillOverscanEnabled = layer.FillOverscanEnabled,
                    FillOverscanPercent = layer.FillOverscanPercent,
                    ScanDirectionMode = layer.ScanDirectionMode,
                    ScanningOffsetMode = layer.ScanningOffsetMode,
                    LaserMode = layer.LaserMode,
                    EnableAirAssistOverride = layer.EnableAirAssist,
                    KerfOffset = layer.KerfOffset,
                    ManualCutOrderIndex = item.ManualCutOrderIndex
                });
            }
        }

        // Kerf offsets are applied first, then manual start points, and only then is the ordered
        // plan built from the adjusted list.
        ApplyLayerKerfOffsetsToPlannedPaths(plannedPaths);
        ApplyManualStartPointsToPlannedPaths(plannedPaths);
        summary.PlannedPaths = BuildOrderedLaserPlan(plannedPaths);
        return summary;
    }

    /// <summary>
    /// The outlines an item gives to a layer fill: its closed tool paths only, since an open path
    /// encloses nothing to hatch.
    /// </summary>
    private List<List<Point>> BuildLayerFillSourcePathsForItem(WorkspaceItem item) =>
        BuildToolPaths(item).Where(path => path.Count >= 4 && IsClosedToolPath(path)).ToList();

    /// <summary>
    /// The contour pass that finishes a fill: each source outline traced once after the hatch.
    /// </summary>
    private static List<List<Point>> BuildLayerFillFinishingContours(List<List<Point>> sourcePaths) =>
        sourcePaths.Where(path => path.Count >= 2).Select(path => path.ToList()).ToList();

    /// <summary>
    /// Hatches the outlines by even-odd nesting (holes stay empty, islands in holes are filled)
    /// at the given spacing and angle, plus a second pass at 90 degrees for cross hatching.
    /// </summary>
    private static List<List<Point>> BuildFilledEngraveToolPaths(List<List<Point>> sourcePaths, double spacingMm, double angleDegrees, bool crossHatch)
    {
        // No scan layout means there is nothing to hatch, and an empty list is returned.
        List<LayerFillPolygon> topology = BuildLayerFillTopology(sourcePaths);
        LayerFillScanGridLayout? layout = BuildLayerFillScanGridLayout(topology, spacingMm, angleDegrees, crossHatch);
        var fillPaths = new List<List<Point>>();
        if (layout == null)
            return fillPaths;

        // Spacing is clamped to 0.05–5.0, e.g. 0.01 becomes 0.05.
        double spacing = Math.Clamp(spacingMm, 0.05, 5.0);
        double angle = NormalizeLayerFillAngle(angleDegrees);
        void AddAngle(double outputAngle, double firstScanlineY)
        {
            // The topology is rotated by the negative angle around the layout pivot so scan lines
            // can be built in a local frame; the output angle is passed on to map segments back.
            // The row direction map is built from the unrotated topology.
            List<LayerFillPolygon> local = RotateLayerFillTopology(topology, layout.Pivot, -outputAngle);
            fillPaths.AddRange(BuildSingleAngleFillSegments(
                BuildLayerFillScanContext(local),
                GetLayerFillTopologyBounds(local),
                layout.Pivot,
                spacing,
                outputAngle,
                firstScanlineY,
                reverseDirectionByRow: BuildLayerFillScanDirectionMap(topology, spacing, outputAngle, firstScanlineY)));
        }

        AddAngle(angle, layout.FirstAngleScanlineY);
        // A second pass, 90 degrees from the first and normalized, runs only when the layout
        // provides a second scan line.
        if (layout.SecondAngleScanlineY is double secondScanlineY)
            AddAngle(NormalizeLayerFillAngle(angle + 90.0), secondScanlineY);
        return fillPaths;
    }

    /// <summary>
    /// Closes each outline and nests it under the smallest larger outline that contains it.
    /// </summary>
    private static List<LayerFillPolygon> BuildLayerFillTopology(List<List<Point>> sourcePaths)
    {
        var polygons = new List<LayerFillPolygon>();
        foreach (List<Point> path in sourcePaths.Where(path => path.Count >= 3))
        {
            List<Point> points = path.ToList();
            // An outline whose ends differ by more than the tolerance is closed by repeating its
            // first point.
            if ((points[0] - points[^1]).Length > LayerFillGeometryTolerance)
                points.Add(points[0]);
            // Shoelace sum, with area = |sum| / 2. For the square (0,0),(10,0),(10,10),(0,10)
            // closed, the terms are 0, 100, 100 and 0, giving an area of 100.
            double area = 0;
            for (int i = 0; i < points.Count - 1; i++)
                area += points[i].X * points[i + 1].Y - points[i + 1].X * points[i].Y;
            // After closing, at least 4 points (a triangle) and an area above the tolerance are
            // required; degenerate outlines are dropped.
            if (points.Count >= 4 && Math.Abs(area) / 2.0 > LayerFillGeometryTolerance)
                polygons.Add(new LayerFillPolygon { Points = points, Bounds = GetPointsBounds(points), AbsoluteArea = Math.Abs(area) / 2.0 });
        }

        // Largest first, so every possible parent comes before its children.
        polygons = polygons.OrderByDescending(polygon => polygon.AbsoluteArea).ToList();
        // Scanning backwards from the next larger polygon finds the smallest larger outline that
        // contains this one. The bounds test is a quick filter before the full containment test.
        for (int index = 0; index < polygons.Count; index++)
        {
            for (int candidate = index - 1; candidate >= 0; candidate--)
            {
                if (polygons[candidate].Bounds.Contains(polygons[index].Bounds)
                    && IsLayerFillPolygonContained(polygons[index].Points, polygons[candidate].Points))
                {
                    polygons[index].ParentIndex = candidate;
                    break;
                }
            }

            // ParentIndex is only set when a container is found; any negative value means no
            // parent. Parents have lower indices, so their Depth and RootIndex are already set.
            // For example, outer, hole and island outlines get depths 0, 1 and 2, and even depths
            // are the filled regions.
            LayerFillPolygon parent = polygons[index].ParentIndex >= 0 ? polygons[polygons[index].ParentIndex] : null!;
            polygons[index].RootIndex = parent == null ? index : parent.RootIndex;
            polygons[index].Depth = parent == null ? 0 : parent.Depth + 1;
        }

        return polygons;
    }

    private void RefreshCamPreviewOverlayFromCurrentWorkspace()
    {
        // Rebuilds options and the summary without raster lines, for callers that have neither at
        // hand.
        RefreshCamPreviewOverlay(GatherMainLaserJobOptions(), BuildLaserJobSummary(false));
    }

    /// <summary>
    /// The planned job is drawn by the Skia workspace layer; this drops the old WPF overlay and,
    /// unless the preview is switched off, queues a redraw from the given plan.
    /// </summary>
    private void RefreshCamPreviewOverlay(LaserJobOptions options, LaserJobSummary summary)
    {
        // The old overlay is always cleared; a redraw is queued only when the preview box is
        // checked, the plan has paths and the machine width is positive.
        ClearCamPreviewOverlay();
        if (MainJobShowLaserPreviewCheckBox?.IsChecked != true || summary.PlannedPaths.Count == 0 || options.MachineWidth <= 0)
            return;

        QueueSkiaWorkspaceRenderRefresh();
    }

    /// <summary>
    /// A stationary beam is refused on CO2 profiles, so the frame guide laser and its power box are
    /// disabled there and while a toggle is in flight.
    /// </summary>
    private void RefreshMachineSpecificLaserSafetyUi()
    {
        bool co2 = IsCurrentMachineCo2;
        if (MainJobFrameGuideLaserCheckBox is not null)
        {
            // The guide checkbox is disabled on CO2 and also while a toggle is busy; the power box
            // only on CO2.
            MainJobFrameGuideLaserCheckBox.IsEnabled = !co2 && !_mainFrameGuideLaserToggleBusy;
            MainJobFrameGuideLaserCheckBox.ToolTip = co2
                ? Loc.T("Laser frame fermo disabilitato sui profili CO2: usa Test cornice.")
                : Loc.T("Accende il laser a bassa potenza con la testa ferma per puntare il lavoro.");
        }

        if (MainJobFrameGuideLaserPowerTextBox is not null)
            MainJobFrameGuideLaserPowerTextBox.IsEnabled = !co2;
    }

    /// <summary>
    /// Holds the command that EnsureMainFrameGuideLaserOffBeforeOperationAsync sends to switch the
    /// guide off before other operations.
    /// </summary>
    private static class LaserOutputCommandBuilder
    {
        /// <summary>
        /// M5 switches the beam off in both M3 and M4 modes, whatever the machine profile.
        /// </summary>
        public static string ResolveShutdownCommand(MachineConfiguration machine) => "M5";
    }
}
