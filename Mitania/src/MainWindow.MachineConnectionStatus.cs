/*
 * Shows the state of the link to a GRBL laser controller and the machine's live position, and runs
 * automatic connect and reconnect attempts based on machine-profile preferences. A 400 ms
 * dispatcher timer, started when the status host loads, drives both the indicator refresh and a
 * throttled position poll. Each refresh caches what it last showed so unchanged ticks cost only
 * the checks. Background connection attempts pick a serial port from the saved preference, then
 * the combo box selection, then the only available port. Those attempts use one status sample and
 * wait 5 s after success or 15 s after failure. Position reports of the form
 * "<State|MPos:…|WCO:…>" are parsed into a work position for the workspace overlay, and a few
 * file-naming and folder helpers for received projects sit alongside.
 */
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using Mitania.Localization;
using WpfClipboard = System.Windows.Clipboard;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfPoint = System.Windows.Point;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfTextBox = System.Windows.Controls.TextBox;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingImage = System.Drawing.Image;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingPoint = System.Drawing.Point;

namespace Mitania
{
    public partial class MainWindow : Window, IComponentConnector, IStyleConnector
    {
        // The tree is built in code (InitializeComponent): there are no XAML connection ids to hook up.
        void IComponentConnector.Connect(int connectionId, object target)
        {
        }

        void IStyleConnector.Connect(int connectionId, object target)
        {
        }

        /// <summary>
        /// Builds a name that can be used as a file name by replacing each character the platform
        /// rejects in file names with '_' and trimming the result. For example, "a/b?" becomes
        /// "a_b_" on Windows, where '/' and '?' are invalid. If the result is empty or whitespace,
        /// the fixed default project name is returned instead. The name must not be null, because
        /// the foreach would throw.
        /// </summary>
        private static string SanitizeLocalProjectShareFileName(string name)
        {
            StringBuilder builder = new();
            foreach (char character in name)
                builder.Append(Path.GetInvalidFileNameChars().Contains(character) ? '_' : character);
            string sanitized = builder.ToString().Trim();
            // Input made only of spaces falls back here, because Trim leaves an empty string.
            return string.IsNullOrWhiteSpace(sanitized) ? "Progetto_Mitania" : sanitized;
        }

        /// <summary>
        /// Returns the path unchanged when no file exists there. Otherwise it tries stem_1.ext,
        /// stem_2.ext and so on up to stem_999.ext, returning the first free one. For example, if
        /// "job.svg" and "job_1.svg" both exist, the result is "job_2.svg". The existence check and
        /// the later write are separate steps, so the returned path is only free at the moment it
        /// is checked.
        /// </summary>
        private static string GetNonConflictingPath(string path)
        {
            if (!File.Exists(path))
                return path;

            // GetDirectoryName returns null for a root or bare path, and an empty directory makes
            // Combine yield a name relative to the current directory.
            string directory = Path.GetDirectoryName(path) ?? string.Empty;
            string stem = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            for (int suffix = 1; suffix < 1000; suffix++)
            {
                string candidate = Path.Combine(directory, $"{stem}_{suffix}{extension}");
                if (!File.Exists(candidate))
                    return candidate;
            }

            // When all 999 numbered names are taken, a GUID in "N" format (32 hex digits, no
            // hyphens) makes the name unique without further checks.
            return Path.Combine(directory, $"{stem}_{Guid.NewGuid():N}{extension}");
        }

        /// <summary>
        /// Best-effort delete: a missing file is skipped, and any exception, such as a file that is
        /// locked or a denied access, is swallowed, so callers get no signal of failure.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The folder for received projects sits under the per-user local application data folder,
        /// so each Windows user gets a separate folder.
        /// </summary>
        private static string GetLocalProjectShareReceivedFolder() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Vectorforge",
            "ProgettiRicevuti");

        /// <summary>
        /// The folder is created first so that the shell always has an existing folder to open,
        /// even before any project has been received.
        /// </summary>
        private void OpenLocalProjectShareReceivedFolder()
        {
            try
            {
                string folder = GetLocalProjectShareReceivedFolder();
                Directory.CreateDirectory(folder);
                // UseShellExecute = true makes the shell open the folder path in its file browser,
                // rather than trying to run it as a program.
                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Any failure, whether in creating the folder or in starting the shell, is
                // reported in a localized error box owned by this window and does not propagate.
                LocalizedMessageBox.Show(this,
                    Loc.F("Dynamic.026", $"Impossibile aprire la cartella dei progetti ricevuti.\n{ex.Message}"),
                    "Condivisione locale", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Freezing makes the brush immutable, so WPF can share it between elements and threads and
        /// skip change notification. This suits fixed indicator colours.
        /// </summary>
        private static Brush CreateFrozenMachineIndicatorBrush(byte red, byte green, byte blue)
        {
            SolidColorBrush brush = new(Color.FromRgb(red, green, blue));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// The timer is created once through ??= and reused across repeated Loaded events. The Tick
        /// handler is removed before it is added, so Loaded/Unloaded cycles never attach it twice.
        /// Both refreshes are forced at once so the indicator is correct without waiting for the
        /// first 400 ms tick.
        /// </summary>
        private void MachineConnectionStatusHost_Loaded(object sender, RoutedEventArgs e)
        {
            _machineConnectionIndicatorTimer ??= new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(400)
            };
            _machineConnectionIndicatorTimer.Tick -= MachineConnectionIndicatorTimer_Tick;
            _machineConnectionIndicatorTimer.Tick += MachineConnectionIndicatorTimer_Tick;
            _machineConnectionIndicatorTimer.Start();
            RefreshMachineConnectionIndicator(force: true);
            RefreshMachinePositionOverlay(force: true);
        }

        /// <summary>
        /// Only stops the timer: the instance and its handler stay in place and are restarted on
        /// the next Loaded.
        /// </summary>
        private void MachineConnectionStatusHost_Unloaded(object sender, RoutedEventArgs e)
        {
            _machineConnectionIndicatorTimer?.Stop();
        }

        /// <summary>
        /// Runs every 400 ms without forcing. The indicator returns early when nothing changed, and
        /// the position overlay applies its own poll interval, so most ticks do no UI work.
        /// </summary>
        private void MachineConnectionIndicatorTimer_Tick(object sender, EventArgs e)
        {
            RefreshMachineConnectionIndicator(force: false);
            RefreshMachinePositionOverlay(force: false);
        }

        /// <summary>
        /// "Connected" means the active configuration is valid and the controller has been verified
        /// for that session. A link that is open but not yet verified is shown as disconnected,
        /// with its own tooltip. The method returns early while the status controls are not yet
        /// built.
        /// </summary>
        private void RefreshMachineConnectionIndicator(bool force)
        {
            if (MachineConnectionStatusDot == null || MachineConnectionStatusText == null || MachineConnectionStatusHost == null)
                return;

            var connection = BuildActiveGrblConnectionConfiguration();
            bool connected = connection.IsConfigured
                && GrblConnectionSessionManager.IsControllerVerifiedForSession(connection.SessionKey);

            string machineName = GetMachineConnectionIndicatorName();
            string connectionDetails = connected
                ? GrblConnectionSessionManager.GetConnectionDisplayName(connection.SessionKey)
                : string.Empty;

            // Unless forced, UI writes are skipped when the connected flag, the machine name and
            // the connection details all match the last values shown. This keeps the 400 ms ticks
            // cheap.
            if (!force
                && _lastMachineConnectionIndicatorState == connected
                && string.Equals(_lastMachineConnectionIndicatorName, machineName, StringComparison.Ordinal)
                && string.Equals(_lastMachineConnectionIndicatorDetails, connectionDetails, StringComparison.Ordinal))
                return;

            // The cache is updated before the controls are written, so the next tick compares
            // against what is about to be displayed.
            _lastMachineConnectionIndicatorState = connected;
            _lastMachineConnectionIndicatorName = machineName;
            _lastMachineConnectionIndicatorDetails = connectionDetails;

            MachineConnectionStatusDot.Fill = connected ? MachineConnectedIndicatorBrush : MachineDisconnectedIndicatorBrush;
            MachineConnectionStatusText.Text = connected
                ? Loc.F("MachineIndicator.Connected", $"{machineName} collegata")
                : Loc.F("MachineIndicator.Disconnected", $"{machineName} scollegata");

            // The open-but-unverified state is used only to choose between the two tooltips for
            // the disconnected state.
            bool connectionOpen = connection.IsConfigured && GrblConnectionSessionManager.IsConnectionOpenForSession(connection.SessionKey);
            MachineConnectionStatusHost.ToolTip = connected
                ? (string.IsNullOrWhiteSpace(connectionDetails)
                    ? Loc.F("MachineIndicator.TooltipConnected", $"{machineName} è collegata e il controller GRBL ha risposto.")
                    : Loc.F("MachineIndicator.TooltipConnectedVia", $"{machineName} è collegata tramite {connectionDetails}; il controller GRBL ha risposto."))
                : (connectionOpen
                    ? Loc.F("MachineIndicator.TooltipOpenNotVerified", $"{machineName}: collegamento aperto, ma il controller GRBL non è ancora stato verificato.")
                    : Loc.F("MachineIndicator.TooltipDisconnected", $"{machineName} non è collegata. Il nome viene letto automaticamente dal profilo macchina attivo."));
        }

        /// <summary>
        /// The name is chosen in this order: the explicit machine name unless it is generic, then
        /// the profile name unless it is generic, then the localized generic name. For example,
        /// MachineName "Mitania 2" normalizes to "MITANIA2", which contains MITANIA and so counts
        /// as generic. A ProfileName of "Officina" normalizes to "OFFICINA", which is not generic,
        /// so the trimmed "Officina" is shown with its original casing.
        /// </summary>
        private string GetMachineConnectionIndicatorName()
        {
            string explicitMachineName = (_appConfig.Machine.MachineName ?? string.Empty).Trim();
            string profileName = (_appConfig.Machine.ProfileName ?? string.Empty).Trim();
            if (!IsGenericMachineIndicatorName(explicitMachineName))
                return explicitMachineName;
            if (!IsGenericMachineIndicatorProfileName(profileName))
                return profileName;
            return Loc.K("MachineIndicator.GenericName");
        }

        /// <summary>
        /// A machine name counts as generic when it is empty after normalization, contains MITANIA
        /// anywhere, or exactly equals one of the listed words. For example, "Laser machine"
        /// becomes "LASERMACHINE" and is generic, while "Macchina-Laser 01" becomes
        /// "MACCHINALASER01", which matches no entry and is kept.
        /// </summary>
        private static bool IsGenericMachineIndicatorName(string value)
        {
            string normalized = NormalizeMachineIndicatorIdentityName(value);
            return string.IsNullOrWhiteSpace(normalized)
                   || normalized.Contains("MITANIA", StringComparison.Ordinal)
                   || normalized is "MACHINE" or "MACCHINA" or "LASER" or "MACCHINALASER" or "LASERMACHINE";
        }

        /// <summary>
        /// Profile names are generic only on an exact match after normalization, with no substring
        /// rule. For example, "Nuovo profilo" becomes "NUOVOPROFILO" and is generic.
        /// </summary>
        private static bool IsGenericMachineIndicatorProfileName(string value)
        {
            string normalized = NormalizeMachineIndicatorIdentityName(value);
            return string.IsNullOrWhiteSpace(normalized)
                   || normalized is "PROFILOPRINCIPALE" or "PROFILOMACCHINA" or "NUOVOPROFILO" or "DEFAULT" or "DEFAULTPROFILE";
        }

        /// <summary>
        /// Trims the value, upper-cases it with the invariant culture and keeps only letters and
        /// digits. This makes spacing, punctuation and case irrelevant to the generic-name checks.
        /// Null or whitespace input gives an empty string.
        /// </summary>
        private static string NormalizeMachineIndicatorIdentityName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            StringBuilder builder = new(value.Length);
            string uppercase = value.Trim().ToUpperInvariant();
            foreach (char character in uppercase)
            {
                if (char.IsLetterOrDigit(character))
                    builder.Append(character);
            }

            return builder.ToString();
        }

        /// <summary>
        /// A zero or negative configured value falls back to 12000 ms, and the result is clamped to
        /// 2000–120000 ms. For example, 500 gives 2000, 0 gives 12000 and 200000 gives 120000.
        /// </summary>
        private int GetConfiguredGrblResponseTimeoutMs()
        {
            int configured = _appConfig.Machine.GrblResponseTimeoutMs > 0
                ? _appConfig.Machine.GrblResponseTimeoutMs
                : 12000;
            return Math.Clamp(configured, 2000, 120000);
        }

        /// <summary>
        /// This works like the response timeout but with a higher floor of 3000 ms. For example,
        /// 2500 gives 3000 and -1 gives 12000.
        /// </summary>
        private int GetConfiguredGrblHandshakeTimeoutMs()
        {
            int configured = _appConfig.Machine.GrblHandshakeTimeoutMs > 0
                ? _appConfig.Machine.GrblHandshakeTimeoutMs
                : 12000;
            return Math.Clamp(configured, 3000, 120000);
        }

        /// <summary>
        /// Meant to run once: each call adds another Tick and another Closing handler and replaces
        /// the cancellation source. On closing, the handler stops the reconnect timer, cancels any
        /// automatic attempt still awaiting, and releases the persistent keep-open of the serial
        /// link.
        /// </summary>
        private void InitializeMachineConnectionPreferencesRuntime()
        {
            _machineConnectionPreferenceCancellation = new CancellationTokenSource();
            _machineReconnectPreferenceTimer.Tick += MachineReconnectPreferenceTimer_Tick;
            Closing += (_, _) =>
            {
                _machineReconnectPreferenceTimer.Stop();
                _machineConnectionPreferenceCancellation?.Cancel();
                GrblConnectionSessionManager.SetPersistentSerialKeepOpen(false);
            };
        }

        /// <summary>
        /// The handlers are attached and the preferences applied before the optional startup
        /// attempt, so the port choice and the keep-open setting are already in effect. The attempt
        /// is started fire-and-forget and is not awaited.
        /// </summary>
        private void StartMachineConnectionPreferencesRuntime()
        {
            AttachMachineConnectionPreferenceUiHandlers();
            ApplyMachineConnectionRuntimePreferences();
            if (_appConfig.Machine.AutoConnectOnStartup)
                _ = TryAutomaticMachineConnectionAsync("Connessione automatica all'avvio");
        }

        /// <summary>
        /// Normalize runs first so the later reads see values already brought into range.
        /// </summary>
        private void ApplyMachineConnectionRuntimePreferences()
        {
            _appConfig.Machine.Normalize();
            GrblConnectionConfiguration? backgroundConnection = BuildBackgroundMachineConnectionConfiguration();
            string currentSessionKey = GrblConnectionSessionManager.CurrentSessionKey;
            // Before multi-laser setup, a session left open on a different endpoint than the one
            // the background logic would now choose is closed. This stops a stale port from
            // staying held after the preferences change.
            if (!_multiLaserInitialized
                && !string.IsNullOrWhiteSpace(currentSessionKey)
                && backgroundConnection != null
                && !string.Equals(currentSessionKey, backgroundConnection.SessionKey, StringComparison.Ordinal))
            {
                GrblConnectionSessionManager.CloseCurrent();
            }

            // The link is kept open when either auto-connect at startup or idle reconnect is
            // enabled.
            GrblConnectionSessionManager.SetPersistentSerialKeepOpen(
                _appConfig.Machine.AutoConnectOnStartup || _appConfig.Machine.MaintainAndReconnectWhenIdle);

            if (_appConfig.Machine.MaintainAndReconnectWhenIdle)
            {
                _machineReconnectPreferenceTimer.Start();
                // Resetting the back-off to MinValue lets the very next reconnect tick try at
                // once.
                _machineConnectionNextAutoAttemptUtc = DateTime.MinValue;
            }
            else
            {
                _machineReconnectPreferenceTimer.Stop();
            }

            ApplyVerboseGCodePreferenceToUi();
            RefreshMachineConnectionIndicator(force: true);
        }

        /// <summary>
        /// The flags make this safe to call repeatedly without doubling handlers. If a control is
        /// still null, its handler is attached on a later call once the control exists.
        /// </summary>
        private void AttachMachineConnectionPreferenceUiHandlers()
        {
            if (!_machinePortSelectionHandlerAttached && MainJobPortComboBox != null)
            {
                MainJobPortComboBox.SelectionChanged += MainJobPortComboBox_RememberSelectionChanged;
                _machinePortSelectionHandlerAttached = true;
            }

            if (!_machineVerboseLogHandlerAttached && MainJobShowVerboseGCodeCheckBox != null)
            {
                MainJobShowVerboseGCodeCheckBox.Checked += MainJobVerboseGCodePreferenceChanged;
                MainJobShowVerboseGCodeCheckBox.Unchecked += MainJobVerboseGCodePreferenceChanged;
                _machineVerboseLogHandlerAttached = true;
            }

            ApplyVerboseGCodePreferenceToUi();
        }

        /// <summary>
        /// The updating flag is raised while IsChecked is set from code, so the Checked/Unchecked
        /// handler ignores the change instead of saving it back. The finally block clears the flag
        /// even if the assignment throws.
        /// </summary>
        private void ApplyVerboseGCodePreferenceToUi()
        {
            if (MainJobShowVerboseGCodeCheckBox == null)
                return;
            _machineVerboseLogUiUpdating = true;
            try
            {
                MainJobShowVerboseGCodeCheckBox.IsChecked = _uiPreferences.MirrorFullGCodeStreamToUi;
            }
            finally
            {
                _machineVerboseLogUiUpdating = false;
            }
        }

        /// <summary>
        /// Only a toggle by the user reaches this point. The preference is captured into the app
        /// configuration and written to disk straight away.
        /// </summary>
        private void MainJobVerboseGCodePreferenceChanged(object sender, RoutedEventArgs e)
        {
            if (_machineVerboseLogUiUpdating || MainJobShowVerboseGCodeCheckBox == null)
                return;

            _uiPreferences.MirrorFullGCodeStreamToUi = MainJobShowVerboseGCodeCheckBox.IsChecked == true;
            CaptureCurrentConfigurationIntoAppConfig();
            SaveAppConfigurationToDisk();
        }

        /// <summary>
        /// The chosen port is remembered only when that option is on and the link is serial. The
        /// focus/drop-down test tells a real user choice apart from SelectedItem changes made by
        /// code, such as a refresh of the port list.
        /// </summary>
        private void MainJobPortComboBox_RememberSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_appConfig.Machine.RememberLastSelectedPort || _appConfig.Machine.ConnectionKind != GrblConnectionKind.Serial)
                return;
            if (MainJobPortComboBox == null || (!MainJobPortComboBox.IsKeyboardFocusWithin && !MainJobPortComboBox.IsDropDownOpen))
                return;

            string selectedPort = (MainJobPortComboBox.SelectedItem?.ToString() ?? string.Empty).Trim();
            // The port must appear in the current system port list (case-insensitive) and differ
            // from the saved one, so no redundant or dead port names are saved.
            if (string.IsNullOrWhiteSpace(selectedPort)
                || !GetSortedSerialPortNames().Contains(selectedPort, StringComparer.OrdinalIgnoreCase)
                || string.Equals(_appConfig.Machine.PreferredPortName, selectedPort, StringComparison.OrdinalIgnoreCase))
                return;

            _appConfig.Machine.PreferredPortName = selectedPort;
            EnsureActiveMachineProfileStored();
            SaveAppConfigurationToDisk();
            AppendMainLaserLog("Porta " + selectedPort + " memorizzata nel profilo macchina attivo.");
        }

        /// <summary>
        /// An async void handler, as used for timer events. It skips the attempt when idle
        /// reconnect is off, the back-off time has not passed, a multi-laser job is running, or the
        /// background endpoint is already verified.
        /// </summary>
        private async void MachineReconnectPreferenceTimer_Tick(object sender, EventArgs e)
        {
            GrblConnectionConfiguration? connection = BuildBackgroundMachineConnectionConfiguration();
            if (!_appConfig.Machine.MaintainAndReconnectWhenIdle
                || DateTime.UtcNow < _machineConnectionNextAutoAttemptUtc
                || IsActiveMultiLaserJobRunning()
                || (connection?.IsConfigured == true && GrblConnectionSessionManager.IsControllerVerifiedForSession(connection.SessionKey)))
                return;

            await TryAutomaticMachineConnectionAsync("Riconnessione automatica");
        }

        /// <summary>
        /// Returns without trying while anything else may be using the controller: the settings
        /// dialog, another automatic attempt, a running job, manual command mode, the frame guide
        /// laser, automatic homing, or the console holding the serial port.
        /// </summary>
        private async Task TryAutomaticMachineConnectionAsync(string reason)
        {
            if (_controllerSettingsDialogOpen || _machineConnectionAutoAttemptInProgress
                || _mainLaserJobRunning || IsActiveMultiLaserJobRunning()
                || _manualLaserCommandModeActive || _mainFrameGuideLaserActive
                || _automaticHomingAttemptInProgress
                || (_grblConsoleWindow?.IsSerialConnected ?? false))
                return;

            GrblConnectionConfiguration? connection = BuildBackgroundMachineConnectionConfiguration();
            if (connection == null || !connection.IsConfigured)
            {
                // When no endpoint can be built, for example with no serial port or several ports
                // and none chosen, the next attempt waits 15 s.
                _machineConnectionNextAutoAttemptUtc = DateTime.UtcNow.AddSeconds(15.0);
                return;
            }

            if (GrblConnectionSessionManager.IsControllerVerifiedForSession(connection.SessionKey))
                return;

            // Set before the await so that timer ticks arriving during the diagnostic see an
            // attempt in progress and return.
            _machineConnectionAutoAttemptInProgress = true;
            // The token comes from the source cancelled on window closing. Before initialization
            // it falls back to a token that never cancels.
            CancellationToken token = _machineConnectionPreferenceCancellation?.Token ?? CancellationToken.None;
            try
            {
                // Background attempts request a single status sample, whereas the settings test
                // requests 5, so the automatic check stays short.
                MachineConnectionDiagnosticResult result = await MachineConnectionDiagnosticService.RunAsync(
                    connection,
                    GetConfiguredGrblHandshakeTimeoutMs(),
                    GetConfiguredGrblResponseTimeoutMs(),
                    1,
                    token).ConfigureAwait(true);

                // ConfigureAwait(true) resumes on the UI thread, which the log and indicator
                // updates below need. After a success the next check waits 5 s.
                if (result.Success)
                {
                    _machineConnectionNextAutoAttemptUtc = DateTime.UtcNow.AddSeconds(5);
                    string notice = reason + ": macchina disponibile tramite " + connection.DisplayName + ".";
                    // A notice is logged only when its text differs from the last one, so repeated
                    // identical outcomes do not flood the log.
                    if (!string.Equals(_machineConnectionLastAutoNotice, notice, StringComparison.Ordinal))
                    {
                        _machineConnectionLastAutoNotice = notice;
                        AppendMainLaserLog(notice);
                    }

                    RefreshMachineConnectionIndicator(force: true);
                    return;
                }

                // After a failure the next attempt waits 15 s, and the waiting notice carries the
                // diagnostic message.
                _machineConnectionNextAutoAttemptUtc = DateTime.UtcNow.AddSeconds(15.0);
                string waitingNotice = $"{reason} in attesa su {connection.DisplayName}: {result.Message}";
                if (!string.Equals(_machineConnectionLastAutoNotice, waitingNotice, StringComparison.Ordinal))
                {
                    _machineConnectionLastAutoNotice = waitingNotice;
                    AppendMainLaserLog(waitingNotice);
                }

                RefreshMachineConnectionIndicator(force: true);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Cleared in finally so that a cancellation or an exception never blocks later
                // attempts.
                _machineConnectionAutoAttemptInProgress = false;
            }
        }

        /// <summary>
        /// For non-serial links, the configured endpoint is returned, or null when it is not
        /// configured. For serial links, the port is chosen in this order: the saved preferred port
        /// if it is currently present, then the combo box selection if present, then the only
        /// available port, otherwise null. For example, with ports ["COM3","COM5"] a preference of
        /// "com5" gives "COM5", taking the system's casing. A preference of "COM9" with no
        /// selection gives null, since two ports exist.
        /// </summary>
        private GrblConnectionConfiguration? BuildBackgroundMachineConnectionConfiguration()
        {
            _appConfig.Machine.Normalize();

            if (_appConfig.Machine.ConnectionKind != GrblConnectionKind.Serial)
            {
                GrblConnectionConfiguration configuration = _appConfig.Machine.BuildConnectionConfiguration();
                return configuration.IsConfigured ? configuration : null;
            }

            string[] availablePorts = GetSortedSerialPortNames();
            string preferredPort = (_appConfig.Machine.PreferredPortName ?? string.Empty).Trim();
            string selectedPort = ((MainJobPortComboBox?.SelectedItem?.ToString() ?? string.Empty)).Trim();
            string portName;

            if (!string.IsNullOrWhiteSpace(preferredPort) && availablePorts.Contains(preferredPort, StringComparer.OrdinalIgnoreCase))
                portName = availablePorts.First(port => string.Equals(port, preferredPort, StringComparison.OrdinalIgnoreCase));
            else if (!string.IsNullOrWhiteSpace(selectedPort) && availablePorts.Contains(selectedPort, StringComparer.OrdinalIgnoreCase))
                portName = availablePorts.First(port => string.Equals(port, selectedPort, StringComparison.OrdinalIgnoreCase));
            else
                portName = availablePorts.Length == 1 ? availablePorts[0] : string.Empty;

            return string.IsNullOrWhiteSpace(portName)
                ? null
                : GrblConnectionConfiguration.CreateSerial(portName, _appConfig.Machine.DefaultBaudRate);
        }

        /// <summary>
        /// Unlike the background builder, a non-blank preferredPort is used as given even if that
        /// port is not present now. Only a blank preference falls back to the current selection or
        /// to the only port. If no port qualifies, an empty port name is passed to CreateSerial.
        /// </summary>
        private GrblConnectionConfiguration BuildMachineDiagnosticConnection(string preferredPort, int baudRate)
        {
            _appConfig.Machine.Normalize();

            if (_appConfig.Machine.ConnectionKind != GrblConnectionKind.Serial)
                return _appConfig.Machine.BuildConnectionConfiguration();

            string normalizedPreferred = (preferredPort ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedPreferred))
            {
                string[] availablePorts = GetSortedSerialPortNames();
                string selectedPort = (MainJobPortComboBox?.SelectedItem?.ToString() ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(selectedPort) && availablePorts.Contains(selectedPort, StringComparer.OrdinalIgnoreCase))
                    normalizedPreferred = selectedPort;
                else if (availablePorts.Length == 1)
                    normalizedPreferred = availablePorts[0];
            }

            return GrblConnectionConfiguration.CreateSerial(normalizedPreferred, baudRate);
        }

        /// <summary>
        /// Runs the connection test for the settings window. It refuses to start while a job,
        /// manual mode, the frame guide laser, homing or the console's serial link is active,
        /// writing the reason into resultText. The button is disabled during the run and re-enabled
        /// in finally. The test requests 5 status samples and runs without a cancellation token, so
        /// it ends only on completion or timeout.
        /// </summary>
        private async Task RunMachineConnectionDiagnosticFromSettingsAsync(
            Window owner,
            Button testButton,
            TextBlock resultText,
            GrblConnectionConfiguration connection,
            int handshakeTimeoutMs,
            int responseTimeoutMs)
        {
            if (_mainLaserJobRunning || _manualLaserCommandModeActive)
            {
                resultText.Text = Loc.T("Test non avviato: è già in corso un'operazione laser.");
                return;
            }

            if (_mainFrameGuideLaserActive)
            {
                resultText.Text = Loc.T("Spegni prima il Laser frame: il test non tocca una sessione con il laser fermo attivo.");
                return;
            }

            if (_automaticHomingAttemptInProgress)
            {
                resultText.Text = Loc.T("Test non avviato: homing automatico in corso.");
                return;
            }

            if (_grblConsoleWindow?.IsSerialConnected == true)
            {
                resultText.Text = Loc.T("Chiudi prima la connessione seriale della console GRBL: la stessa porta non può essere usata da due finestre contemporaneamente.");
                return;
            }

            // An invalid configuration is reported through its own validation message, and no
            // connection is attempted.
            if (!connection.IsConfigured)
            {
                resultText.Text = connection.ValidationError;
                return;
            }

            testButton.IsEnabled = false;
            resultText.Text = Loc.F("Dynamic.149", $"Test in corso su {connection.DisplayName}...");
            try
            {
                MachineConnectionDiagnosticResult result = await MachineConnectionDiagnosticService.RunAsync(
                    connection,
                    handshakeTimeoutMs,
                    responseTimeoutMs,
                    5,
                    CancellationToken.None).ConfigureAwait(true);

                resultText.Text = FormatMachineConnectionDiagnosticResult(result);
                // A successful test may have verified the session, so the indicator is refreshed
                // right away rather than on the next tick.
                RefreshMachineConnectionIndicator(force: true);
            }
            catch (OperationCanceledException)
            {
                resultText.Text = Loc.T("Test connessione annullato.");
            }
            catch (Exception ex)
            {
                resultText.Text = Loc.T("Test connessione non riuscito: ") + ex.Message;
            }
            finally
            {
                testButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Produces one of three states in the same order as the indicator: verified, open but
        /// unverified, or disconnected. A null endpoint means no serial port could be chosen or a
        /// non-serial link is not configured, so that message gives port guidance.
        /// </summary>
        private string BuildMachineConnectionSettingsStatusText()
        {
            string machineName = GetMachineConnectionIndicatorName();
            GrblConnectionConfiguration? connection = BuildBackgroundMachineConnectionConfiguration();
            if (connection?.IsConfigured == true && GrblConnectionSessionManager.IsControllerVerifiedForSession(connection.SessionKey))
            {
                string details = GrblConnectionSessionManager.GetConnectionDisplayName(connection.SessionKey);
                return string.IsNullOrWhiteSpace(details)
                    ? $"{machineName}: collegata e controller GRBL verificato."
                    : $"{machineName}: collegata tramite {details}; controller GRBL verificato.";
            }

            if (connection?.IsConfigured == true && GrblConnectionSessionManager.IsConnectionOpenForSession(connection.SessionKey))
            {
                string details = GrblConnectionSessionManager.GetConnectionDisplayName(connection.SessionKey);
                return string.IsNullOrWhiteSpace(details)
                    ? $"{machineName}: collegamento aperto, ma controller GRBL non verificato."
                    : $"{machineName}: collegamento aperto tramite {details}, ma controller GRBL non verificato.";
            }

            return connection == null
                ? $"{machineName}: scollegata. Se usi USB scegli una porta COM o lascia Automatico con una sola porta disponibile."
                : $"{machineName}: scollegata. Collegamento configurato: {connection.DisplayName}.";
        }

        /// <summary>
        /// The failure text is joined with "\n", while the success text uses Environment.NewLine.
        /// Times use the invariant culture with "0.#", so 12.34 shows as "12.3" and 12.0 as "12". A
        /// blank last status shows as "non dichiarato".
        /// </summary>
        private static string FormatMachineConnectionDiagnosticResult(MachineConnectionDiagnosticResult result)
        {
            if (!result.Success)
            {
                return "TEST NON RIUSCITO\n"
                    + "Collegamento: " + result.ConnectionDisplayName + "\n"
                    + "Motivo: " + result.Message;
            }

            string status = string.IsNullOrWhiteSpace(result.LastStatus) ? "non dichiarato" : result.LastStatus;
            return string.Join(Environment.NewLine,
                "TEST RIUSCITO",
                "Collegamento: " + result.ConnectionDisplayName,
                "Controller: " + result.ControllerIdentity,
                "Stato: " + status,
                $"Risposte: {result.SuccessfulStatusSamples}/{result.RequestedStatusSamples}",
                $"Tempo medio: {result.AverageResponseMilliseconds.ToString("0.#", CultureInfo.InvariantCulture)} ms · massimo {result.MaximumResponseMilliseconds.ToString("0.#", CultureInfo.InvariantCulture)} ms",
                "Stabilità: " + result.StabilityLabel);
        }

        /// <summary>
        /// When the overlay is hidden, the drawing is cleared but the session cache is kept. When
        /// the controller is not verified or the session key is blank, the cache is dropped as
        /// well.
        /// </summary>
        private void RefreshMachinePositionOverlay(bool force)
        {
            if (WorkspaceGridOverlay == null)
                return;

            if (!_uiPreferences.ShowMachinePositionOnWorkspace)
            {
                ClearMachinePositionOverlay(clearSessionCache: false);
                return;
            }

            GrblConnectionConfiguration activeConnection = BuildActiveGrblConnectionConfiguration();
            if (!activeConnection.IsConfigured || !GrblConnectionSessionManager.IsControllerVerifiedForSession(activeConnection.SessionKey))
            {
                ClearMachinePositionOverlay(clearSessionCache: true);
                return;
            }

            string sessionKey = activeConnection.SessionKey;
            if (string.IsNullOrWhiteSpace(sessionKey))
            {
                ClearMachinePositionOverlay(clearSessionCache: true);
                return;
            }

            // A new session key discards the cached work-coordinate offset, because an offset from
            // another controller would shift the position. It also forces an immediate poll.
            if (!string.Equals(_lastKnownMachinePositionSessionKey, sessionKey, StringComparison.Ordinal))
            {
                _lastKnownMachinePositionSessionKey = sessionKey;
                _lastKnownMachineWco = null;
                WorkspaceGridOverlay.ClearMachinePositionOverlay();
                force = true;
            }

            // Only one query may be in flight at a time, and no status queries are issued while a
            // job is running.
            if (_machinePositionRefreshInFlight || _mainLaserJobRunning || IsActiveMultiLaserJobRunning())
                return;

            DateTime nowUtc = DateTime.UtcNow;
            if (!force && nowUtc < _nextMachinePositionPollUtc)
                return;

            // The next poll time is set before the query starts, so a slow or failed query still
            // waits the full interval before the next one.
            _nextMachinePositionPollUtc = nowUtc + MachinePositionPollInterval;
            _ = RefreshMachinePositionOverlayAsync();
        }

        /// <summary>
        /// Checks the in-flight flag itself as well, so direct callers cannot start a second query.
        /// Empty or missing reports are ignored. The preference and the verification are checked
        /// again after the await, since either may have changed while the query ran. Every
        /// exception is swallowed, so a failed poll simply shows nothing new. The flag is cleared
        /// in finally.
        /// </summary>
        private async Task RefreshMachinePositionOverlayAsync()
        {
            if (_machinePositionRefreshInFlight)
                return;

            _machinePositionRefreshInFlight = true;
            try
            {
                GrblConnectionConfiguration activeConnection = BuildActiveGrblConnectionConfiguration();
                if (!activeConnection.IsConfigured)
                    return;

                string? statusReport = await GrblConnectionSessionManager.TryQueryRealtimeStatusAsync(
                    activeConnection.SessionKey,
                    MachinePositionStatusTimeout,
                    CancellationToken.None);

                if (string.IsNullOrWhiteSpace(statusReport))
                    return;

                if (!_uiPreferences.ShowMachinePositionOnWorkspace
                    || !GrblConnectionSessionManager.IsControllerVerifiedForSession(activeConnection.SessionKey))
                    return;

                UpdateMachinePositionOverlayFromStatus(statusReport);
            }
            catch
            {
            }
            finally
            {
                _machinePositionRefreshInFlight = false;
            }
        }

        /// <summary>
        /// The parsed work position is converted to canvas coordinates for drawing. The raw
        /// position and the machine state are passed as well for display.
        /// </summary>
        private void UpdateMachinePositionOverlayFromStatus(string statusReport)
        {
            if (!TryParseGrblMachinePosition(statusReport, out WpfPoint workPosition, out string machineState))
                return;

            WpfPoint canvasPoint = MachinePointToCanvasPoint(workPosition);
            WorkspaceGridOverlay?.SetMachinePositionOverlay(canvasPoint, workPosition, machineState);
        }

        /// <summary>
        /// With clearSessionCache false, only the drawing is removed, so turning the overlay back
        /// on reuses the known session and offset.
        /// </summary>
        private void ClearMachinePositionOverlay(bool clearSessionCache)
        {
            WorkspaceGridOverlay?.ClearMachinePositionOverlay();
            if (!clearSessionCache)
                return;

            _lastKnownMachinePositionSessionKey = string.Empty;
            _lastKnownMachineWco = null;
        }

        // "10.000,5.000,0.000" gives (10, 5); the Z value, if any, is ignored.
        private static bool TryParseGrblCoordinatePair(string value, out WpfPoint point)
        {
            // "10.000,5.000,0.000" gives (10, 5), and the Z value, if any, is ignored. Parsing
            // uses the invariant culture, so '.' is always the decimal separator. Fewer than two
            // parts, or a non-numeric X or Y, gives false with point left at default.
            point = default;
            string[] parts = value.Split(',');
            if (parts.Length < 2
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
                return false;

            point = new WpfPoint(x, y);
            return true;
        }

        /// <summary>
        /// The state is the first '|' segment, and "Key:value" segments follow. Work position is
        /// taken from WPos when present, otherwise from MPos minus WCO (current or cached),
        /// otherwise from raw MPos. A non-finite result returns false. For example,
        /// "&lt;Idle|MPos:15.000,8.000,0.000|FS:0,0|WCO:5.000,3.000,0.000&gt;" gives state "Idle",
        /// caches WCO (5,3) and yields (10,5). machineState is set even when the method returns
        /// false.
        /// </summary>
        private bool TryParseGrblMachinePosition(string statusReport, out WpfPoint workPosition, out string machineState)
        {
            workPosition = default;
            machineState = string.Empty;
            if (string.IsNullOrWhiteSpace(statusReport))
                return false;

            string normalized = statusReport.Trim();
            // The last '<' and the first '>' after it are used, so when the text holds several
            // reports the newest one is parsed. Math.Max keeps the search start at 0 when no '<'
            // exists, and that case then fails the check below.
            int start = normalized.LastIndexOf('<');
            int end = normalized.IndexOf('>', Math.Max(0, start + 1));
            if (start < 0 || end <= start)
                return false;

            string status = normalized.Substring(start + 1, end - start - 1);
            string[] segments = status.Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
                return false;

            machineState = segments[0];
            WpfPoint? workPositionReported = null;
            WpfPoint? machinePositionReported = null;
            WpfPoint? wcoReported = null;
            foreach (string segment in segments.Skip(1))
            {
                int separator = segment.IndexOf(':');
                // Skips segments with no ':' or an empty key (separator <= 0) and segments ending
                // in ':' with an empty value.
                if (separator <= 0 || separator >= segment.Length - 1)
                    continue;

                string key = segment.Substring(0, separator).Trim();
                string value = segment.Substring(separator + 1).Trim();
                // Values that are not coordinate pairs are skipped. Pairs under other keys, such
                // as "FS:0,0", parse but are then ignored.
                if (!TryParseGrblCoordinatePair(value, out WpfPoint point))
                    continue;

                if (key.Equals("WPos", StringComparison.OrdinalIgnoreCase))
                    workPositionReported = point;
                else if (key.Equals("MPos", StringComparison.OrdinalIgnoreCase))
                    machinePositionReported = point;
                else if (key.Equals("WCO", StringComparison.OrdinalIgnoreCase))
                    wcoReported = point;
            }

            // The offset is cached even when this report also carries WPos, so later reports
            // carrying only MPos can still be converted to work coordinates.
            if (wcoReported.HasValue)
                _lastKnownMachineWco = wcoReported.Value;

            if (workPositionReported.HasValue)
            {
                workPosition = workPositionReported.Value;
                return IsFinitePoint(workPosition);
            }

            WpfPoint? wco = wcoReported ?? _lastKnownMachineWco;
            if (machinePositionReported.HasValue && wco.HasValue)
            {
                workPosition = new WpfPoint(machinePositionReported.Value.X - wco.Value.X,
                                            machinePositionReported.Value.Y - wco.Value.Y);
                return IsFinitePoint(workPosition);
            }

            // Without any known offset, the machine position is shown as if it were the work
            // position.
            if (machinePositionReported.HasValue)
            {
                workPosition = machinePositionReported.Value;
                return IsFinitePoint(workPosition);
            }

            return false;
        }

    }
}
