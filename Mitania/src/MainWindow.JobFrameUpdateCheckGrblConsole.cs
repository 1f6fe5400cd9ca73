/*
 * Runs three operator actions against a GRBL laser controller from the main window: a frame test
 * built from the current job's bounds, opening the non-modal GRBL console, and opening the modal
 * controller-settings dialog, plus an update check that the console can request when it closes.
 * Each action passes a chain of guards (licence or feature, automatic homing, frame guide laser,
 * connection) and returns at the first one that fails. The flags _grblConsoleOpening,
 * _controllerSettingsDialogOpening and _controllerSettingsDialogOpen are shared so that the
 * console and the settings dialog refuse to open while the other is opening or open. The window
 * fields _grblConsoleWindow and _controllerSettingsWindow let a second request reuse a visible
 * window instead of creating another.
 */
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Ports;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Mitania.Licensing;
using Mitania.Localization;
using Mitania.MachineSettings;
using AppShapes = System.Windows.Shapes;
using AppColors = System.Windows.Media.Colors;
using AppBrushes = System.Windows.Media.Brushes;
using AppColor = System.Windows.Media.Color;
using AppBrush = System.Windows.Media.Brush;
using AppPath = System.Windows.Shapes.Path;
using AppImage = System.Windows.Controls.Image;
using AppPoint = System.Windows.Point;
using AppVector = System.Windows.Vector;
using AppRect = System.Windows.Rect;
using AppScreen = System.Windows.Forms.Screen;
using AppPointF = System.Drawing.PointF;
using StreamReader = System.IO.StreamReader;
using StreamWriter = System.IO.StreamWriter;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Frame test handler: every guard logs or prompts and returns before any G-code is sent,
        /// and only the streaming part sits inside the try, so the catch handles send and restore
        /// errors.
        /// </summary>
        private async void MainJobFrameButton_Click(object sender, RoutedEventArgs e)
        {
            // Checked first so an automatic homing attempt blocks the action before the licence
            // prompt is awaited.
            if (BlockLaserActionWhileAutomaticHoming("il test cornice"))
            {
                return;
            }

            if (!await EnsureLicensedForLaserOutputAsync("Test cornice"))
            {
                return;
            }

            var options = GatherMainLaserJobOptions();
            var jobSummary = BuildLaserJobSummary();
            if (jobSummary.SupportedObjectCount == 0 || jobSummary.Bounds.IsEmpty)
            {
                AppendMainLaserLog("Nessun percorso disponibile per la cornice.");
                return;
            }

            if (!IsLaserConnectionConfigured(options))
            {
                AppendMainLaserLog(GetLaserConnectionValidationError(options));
                return;
            }

            if (!ValidateLaserJobOriginForExecution(options, "Test cornice"))
            {
                return;
            }

            // Frees the serial port held by the GRBL console so the frame stream can open it.
            ReleaseGrblConsoleSerialForLaserUse("test cornice");

            // Repeated because the awaits since the first check let other UI work run, and a
            // homing attempt may have started meanwhile.
            if (BlockLaserActionWhileAutomaticHoming("il test cornice"))
            {
                return;
            }

            // The guide laser counts as armed if either the runtime flag or the checkbox is set;
            // the value is kept so the laser can be restored after the frame.
            bool hadArmedFrameGuideLaser =
                _mainFrameGuideLaserActive ||
                MainJobFrameGuideLaserCheckBox?.IsChecked == true;

            // An armed guide laser must be suspended before the frame; if suspension fails the
            // frame is abandoned.
            if (hadArmedFrameGuideLaser &&
                !await SuspendMainFrameGuideLaserForFrameAsync(options))
            {
                return;
            }

            if (!await VerifyAbsoluteCoordinateSystemReadbackAsync(options, "eseguire la cornice"))
            {
                return;
            }

            // Cleared before sending and set only after the stream returns without throwing, so a
            // failed or stopped frame leaves it false.
            _mainLaserFrameExecuted = false;

            try
            {
                BeginMainLaserRun(TimeSpan.FromSeconds(8), "Test cornice in corso");
                string frameGCode = BuildFrameGCode(options, jobSummary.Bounds);
                AppendMainLaserLog(IsCo2Laser(options)
                    ? $"> Cornice CO2 su {GetLaserConnectionDisplayName(options)} - tubo spento M5, puntatore rosso esterno"
                    : $"> Test cornice su {GetLaserConnectionDisplayName(options)} - raggio basso {Fmt(options.FramePowerPercent)}%");
                // La cornice fa parte del lavoro, non deve rientrare nel recovery
                // riservato allo stream principale.
                await SendGCodeToLaserAsync(options.Connection, frameGCode,
                    message =>
                    {
                        // Callbacks are queued on the dispatcher with BeginInvoke, so the sender
                        // only posts log lines and does not wait for the UI to append them.
                        Dispatcher.BeginInvoke(new Action(() => AppendMainLaserLog(message)));
                    },
                    gCode =>
                    {
                        Dispatcher.BeginInvoke(new Action(() => AppendMainGCodeLog(gCode)));
                    },
                    shouldStop: () => _mainLaserStopRequested,
                    mirrorFullStreamToUi: IsMainJobVerboseGCodeLogEnabled(),
                    homeOnConnect: ShouldHomeOnConnectForLaserJob(options),
                    machineProfile: _appConfig.Machine.ProfileName);
                // Reached only when SendGCodeToLaserAsync completes without an exception.
                _mainLaserFrameExecuted = true;
                AppendMainLaserLog("Test cornice completato.");
                FinishMainLaserRun("Cornice completata");

                // The guide laser is switched back on only when it was armed before the frame and
                // the active flag is still set afterwards.
                if (hadArmedFrameGuideLaser && _mainFrameGuideLaserActive)
                {
                    if (await SetMainFrameGuideLaserAsync(true))
                    {
                        MainJobPhaseTextBlock.Text = Loc.T("Cornice completata · Laser frame acceso");
                        AppendMainLaserLog("Laser frame ripristinato automaticamente dopo la cornice.");
                    }
                    else
                    {
                        // A failed restore only shows a warning; the frame itself stays reported
                        // as completed.
                        LocalizedMessageBox.Show(
                            "La cornice è stata completata, ma Vectorforge non è riuscito a riaccendere il laser frame. L'interruttore è stato disattivato per sicurezza.",
                            "Laser frame",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                // On any error the guide laser state is reset rather than restored, and the run is
                // closed with an error phase before the message box.
                ResetMainFrameGuideLaserState();
                AppendMainLaserLog($"Errore cornice: {ex.Message}");
                FinishMainLaserRun("Errore cornice");
                LocalizedMessageBox.Show(
                    Loc.F("Dynamic.030", $"Invio cornice non riuscito.\n{ex.Message}"),
                    "Vectorforge",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The update check the GRBL console asks for: the result is recorded like the startup
        /// check, an available update is offered with the same prompt, otherwise the owner shows
        /// the result. It runs queued on the dispatcher, so its errors are caught here.
        /// </summary>
        private async Task CheckForUpdatesManuallyAsync(Window owner)
        {
            try
            {
                // The manifest source from configuration is first passed through
                // GetEffectiveUpdateManifestSource before the check runs.
                UpdateCheckResult result = await CheckForUpdatesAsync(GetEffectiveUpdateManifestSource(_appConfig.Update.ManifestSource));
                ApplyUpdateCheckResultToConfig(result);
                // Configuration is saved before any prompt, so the recorded result persists
                // whatever the prompt does.
                SaveAppConfigurationToDisk();
                if (result.IsUpdateAvailable)
                    await ShowStartupUpdatePromptAsync(result);
                else
                    LocalizedMessageBox.Show(owner, result.StatusMessage, Loc.T("Aggiornamenti"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Errors are reported in the status bar, not with a message box.
                UpdateStatus(Loc.F("Dynamic.111", $"Errore aggiornamento: {ex.Message}"));
            }
        }

        /// <summary>
        /// Opening the console requires both the console feature and machine movement;
        /// _grblConsoleOpening marks the whole sequence so a second call during its awaits only
        /// reports that opening is in progress.
        /// </summary>
        private async Task OpenGrblConsoleAsync(GrblConsoleInitialView initialView)
        {
            if (!await EnsureFeatureAvailableAsync(ProductFeature.GrblConsole, "Console GRBL"))
            {
                return;
            }
            if (!await EnsureFeatureAvailableAsync(ProductFeature.MachineMovement, "Console GRBL"))
            {
                return;
            }

            string consoleDescription = initialView == GrblConsoleInitialView.Macros
                ? "l'apertura delle macro GRBL"
                : "l'apertura della console GRBL";
            // A console that is already visible is brought to the front with the requested view,
            // and no new window is created.
            if (_grblConsoleWindow is { IsVisible: true } attachedConsole)
            {
                BringGrblConsoleWindowToFront(attachedConsole, initialView);
                return;
            }
            if (_grblConsoleOpening)
            {
                UpdateStatus("Apertura della console GRBL già in corso...");
                return;
            }

            _grblConsoleOpening = true;
            // Saved so the wait cursor can be undone in the finally block.
            var previousCursor = Cursor;
            try
            {
                Cursor = System.Windows.Input.Cursors.Wait;
                // Awaiting an empty ContextIdle dispatch yields below Render priority, so the wait
                // cursor is drawn before the slower checks run.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);

                // Checked again because the yield let other queued work run, which may have
                // created a console.
                if (_grblConsoleWindow is { IsVisible: true } createdDuringPreparation)
                {
                    BringGrblConsoleWindowToFront(createdDuringPreparation, initialView);
                    return;
                }

                // The console and the controller-settings dialog exclude each other; either state
                // of that dialog cancels the open.
                if (_controllerSettingsDialogOpen || _controllerSettingsDialogOpening)
                {
                    AppendMainLaserLog(Loc.F(
                        "FinalDynamic.035",
                        $"Attendi: configurazione del controller aperta prima di {consoleDescription}."));
                    UpdateStatus("Parametri controller aperti: chiudi il pannello prima di usare la console GRBL.");
                    return;
                }

                if (_automaticHomingAttemptInProgress)
                {
                    AppendMainLaserLog("Apertura console GRBL in attesa del completamento dell'homing automatico.");
                    UpdateStatus("Attendo il completamento dell'homing prima di aprire la console GRBL...");
                }

                // Polls every 100 ms until homing ends, for example about 20 polls for a
                // two-second homing; if the main window is hidden meanwhile the open is dropped.
                while (_automaticHomingAttemptInProgress)
                {
                    if (!IsVisible)
                    {
                        return;
                    }
                    await Task.Delay(100);
                }

                // Also checked after the loop, since the window may have been hidden just as
                // homing ended.
                if (!IsVisible)
                {
                    return;
                }

                // The frame guide laser must be confirmed off before the console opens; a false
                // result cancels the open.
                if (!await EnsureMainFrameGuideLaserOffBeforeOperationAsync(
                    initialView == GrblConsoleInitialView.Macros
                        ? "aprire le macro GRBL"
                        : "aprire la console GRBL"))
                {
                    return;
                }

                // The waits above may have let the controller-settings dialog start opening.
                if (_controllerSettingsDialogOpen || _controllerSettingsDialogOpening)
                {
                    AppendMainLaserLog(Loc.F(
                        "FinalDynamic.035",
                        $"Attendi: configurazione del controller aperta prima di {consoleDescription}."));
                    UpdateStatus("Parametri controller aperti: chiudi il pannello prima di usare la console GRBL.");
                    return;
                }

                // The frame result and confirmed user origin are cleared before the console can
                // move the machine.
                InvalidateLaserFrameAfterMachineMove();
                InvalidateConfirmedUserOrigin();

                // The serial port comes from the port combo box; only for a serial connection does
                // an empty choice fall back to the trimmed preferred port from configuration.
                string portName = MainJobPortComboBox?.SelectedItem?.ToString() ?? string.Empty;
                // Uses the baud from the combo box, or the configured default baud when
                // GetSelectedComboBoxInt returns its fallback.
                int baudRate = GetSelectedComboBoxInt(MainJobBaudComboBox, _appConfig.Machine.DefaultBaudRate);
                if (_appConfig.Machine.ConnectionKind == GrblConnectionKind.Serial &&
                    string.IsNullOrWhiteSpace(portName))
                {
                    portName = (_appConfig.Machine.PreferredPortName ?? string.Empty).Trim();
                }

                // Non-serial connections use the full configuration from machine settings; serial
                // ones are built from the port and baud chosen above.
                GrblConnectionConfiguration connection =
                    _appConfig.Machine.ConnectionKind != GrblConnectionKind.Serial
                        ? _appConfig.Machine.BuildConnectionConfiguration()
                        : GrblConnectionConfiguration.CreateSerial(portName, baudRate);
                var consoleWindow = new GrblConsoleWindow(
                    connection,
                    _uiPreferences.Theme == ThemeMode.Light,
                    GetUiFontScale(),
                    showLicenseManagementShortcut: true,
                    homeOnConnect: _appConfig.Machine.HomeOnConnect,
                    profileName: _appConfig.Machine.ProfileName,
                    initialView: initialView)
                {
                    Owner = this,
                    ShowActivated = true
                };
                // Subscribed here and removed in the Closed handler, so a closed console no longer
                // updates the main connection settings.
                consoleWindow.ConnectionConfirmed += SynchronizeMainLaserConnectionFromConsole;
                consoleWindow.Closed += (_, _) =>
                {
                    consoleWindow.ConnectionConfirmed -= SynchronizeMainLaserConnectionFromConsole;
                    // The try covers only Normalize and queuing the check; queuing with
                    // BeginInvoke lets the update check run after the Closed handler has returned.
                    if (consoleWindow.WasUpdateRequested)
                    {
                        try
                        {
                            _appConfig.Normalize();
                            Dispatcher.BeginInvoke(new Action(async () =>
                                await CheckForUpdatesManuallyAsync(consoleWindow)));
                        }
                        catch (Exception updateException)
                        {
                            AppendMainLaserLog($"Impossibile aprire l'aggiornamento da console: {updateException.Message}");
                        }
                    }

                    // Cleared only if the field still points to this window, so a console opened
                    // later keeps its reference.
                    if (ReferenceEquals(_grblConsoleWindow, consoleWindow))
                    {
                        _grblConsoleWindow = null;
                    }
                };
                // Stored before Show so a call arriving meanwhile finds and reuses this window.
                _grblConsoleWindow = consoleWindow;
                consoleWindow.Show();
                BringGrblConsoleWindowToFront(consoleWindow, initialView);
                UpdateStatus("Console GRBL aperta.");
            }
            catch (Exception ex)
            {
                // A failure that left a created but hidden window drops the reference, so the next
                // attempt creates a fresh console.
                if (_grblConsoleWindow is { IsVisible: false })
                {
                    _grblConsoleWindow = null;
                }
                AppendMainLaserLog($"Impossibile aprire la console GRBL: {ex.Message}");
                LocalizedMessageBox.Show(
                    this,
                    $"Vectorforge non è riuscito ad aprire la console GRBL.\n\n{ex.Message}",
                    "Apertura non riuscita",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every exit, including the early returns, so later opens are not blocked;
                // the cursor is restored only while the main window is still loaded.
                _grblConsoleOpening = false;
                if (IsLoaded)
                {
                    Cursor = previousCursor;
                }
            }
        }

        /// <summary>
        /// Opens the modal controller-settings dialog from sourceButton on owner; the method stays
        /// suspended in ShowDialog until the dialog closes, and the finally block resets both
        /// dialog flags and the button.
        /// </summary>
        private async Task OpenControllerSettingsWindowAsync(Button sourceButton, Window owner)
        {
            // An already visible dialog is restored from minimised, activated and focused instead
            // of being reopened.
            if (_controllerSettingsWindow is { IsVisible: true } controllerSettings)
            {
                if (controllerSettings.WindowState == WindowState.Minimized)
                {
                    controllerSettings.WindowState = WindowState.Normal;
                }
                controllerSettings.Activate();
                controllerSettings.Focus();
                return;
            }
            // A second request while opening returns silently, leaving the first request's button
            // text and cursor untouched.
            if (_controllerSettingsDialogOpening)
            {
                return;
            }
            _controllerSettingsDialogOpening = true;
            // Button content, enabled state and owner cursor are saved before they are changed,
            // for the finally block.
            var previousContent = sourceButton.Content;
            var wasButtonEnabled = sourceButton.IsEnabled;
            var previousCursor = owner.Cursor;
            try
            {
                sourceButton.IsEnabled = false;
                sourceButton.Content = Loc.T("Apertura in corso...");
                owner.Cursor = System.Windows.Input.Cursors.Wait;

                // A running job or manual laser command mode blocks the dialog; the user is told
                // why and nothing else changes.
                if (_mainLaserJobRunning || _manualLaserCommandModeActive)
                {
                    LocalizedMessageBox.Show(
                        owner,
                        "Termina prima il lavoro o il comando laser in corso. I parametri del controller non possono essere modificati durante una lavorazione.",
                        "Macchina occupata",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                if (_automaticHomingAttemptInProgress)
                {
                    sourceButton.Content = Loc.T("Attendo homing automatico...");
                    AppendMainLaserLog("Apertura parametri controller in attesa del completamento dell'homing automatico.");
                    UpdateStatus("Attendo il completamento dell'homing prima di aprire i parametri controller.");
                }

                // Same 100 ms polling as the console path, but it watches the owner window, which
                // may be a different window from this one.
                while (_automaticHomingAttemptInProgress)
                {
                    if (!owner.IsVisible)
                    {
                        return;
                    }

                    await Task.Delay(100);
                }

                if (!owner.IsVisible)
                {
                    return;
                }

                sourceButton.Content = Loc.T("Controlli di sicurezza...");
                if (!await EnsureMainFrameGuideLaserOffBeforeOperationAsync("aprire i parametri controller"))
                {
                    return;
                }

                // Checked again because the guide-laser await may have outlasted the owner window.
                if (!owner.IsVisible)
                {
                    return;
                }

                // The console's serial port is released so the dialog can open its own diagnostic
                // connection.
                ReleaseGrblConsoleSerialForLaserUse("la configurazione dei parametri controller");

                string portName = MainJobPortComboBox?.SelectedItem?.ToString() ?? string.Empty;
                int baudRate = GetSelectedComboBoxInt(MainJobBaudComboBox, _appConfig.Machine.DefaultBaudRate);
                GrblConnectionConfiguration connection =
                    BuildMachineDiagnosticConnection(portName, baudRate);
                // An unconfigured connection shows its validation error with a hint about where to
                // configure it, and the dialog is not created.
                if (!connection.IsConfigured)
                {
                    LocalizedMessageBox.Show(
                        owner,
                        connection.ValidationError + "\n\nConfigura prima il collegamento in Impostazioni > Macchina e G-code.",
                        "Collegamento macchina non configurato",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Set just before the dialog is created, so the console path sees the dialog as
                // open for the whole time it is shown.
                _controllerSettingsDialogOpen = true;
                var controllerWindow = new GrblMachineSettingsWindow(
                    connection,
                    _appConfig.Machine.MachineName,
                    _appConfig.Machine.ProfileName,
                    _uiPreferences.Theme == ThemeMode.Light,
                    GetConfiguredGrblResponseTimeoutMs(),
                    _appConfig.Machine.MaxSValue)
                {
                    Owner = owner
                };
                _controllerSettingsWindow = controllerWindow;
                controllerWindow.SettingsApplied += ControllerSettingsWindow_SettingsApplied;
                // The inner finally unsubscribes the handler and clears the field even if
                // ShowDialog throws, before the outer catch runs.
                try
                {
                    controllerWindow.ShowDialog();
                }
                finally
                {
                    controllerWindow.SettingsApplied -= ControllerSettingsWindow_SettingsApplied;
                    if (ReferenceEquals(_controllerSettingsWindow, controllerWindow))
                    {
                        _controllerSettingsWindow = null;
                    }
                }
            }
            catch (Exception ex)
            {
                AppendMainLaserLog($"Impossibile aprire i parametri controller: {ex.Message}");
                // The error box is parented to the owner only if it is still visible, otherwise to
                // the main window.
                LocalizedMessageBox.Show(
                    owner.IsVisible ? owner : this,
                    $"Vectorforge non è riuscito ad aprire il pannello Parametri controller laser.\n\n{ex.Message}",
                    "Apertura non riuscita",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // The field and both flags are cleared here on every exit, including returns that
                // happen before the dialog exists.
                _controllerSettingsWindow = null;
                _controllerSettingsDialogOpen = false;
                _controllerSettingsDialogOpening = false;
                if (sourceButton.IsLoaded)
                {
                    // The button is restored only if still loaded; a null original content is
                    // replaced with the localised default label.
                    sourceButton.Content = previousContent ?? Loc.T("Parametri controller laser");
                    sourceButton.IsEnabled = wasButtonEnabled;
                }
                if (owner.IsLoaded)
                {
                    owner.Cursor = previousCursor;
                }
                // The connection indicator is forced to refresh, since the dialog may have used or
                // changed the controller connection.
                RefreshMachineConnectionIndicator(force: true);
            }
        }
    }
}
