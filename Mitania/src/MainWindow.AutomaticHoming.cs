/*
 * Runs automatic GRBL homing when a laser becomes reachable, over serial or network.
 * InitializeAutomaticHomingLifecycle creates the cancellation source and the close handler, and
 * StartAutomaticHomingMonitor arms the monitor. After that, each port observation or configuration
 * change may start one attempt. The observers choose a target, skip it when UI, job or retry-time
 * gates block or when it is already homed, then fire RunAutomaticHomingAsync. That method shares
 * the completed-key set, the next-attempt time, the in-progress flag and the last notice with the
 * observers; these fields carry state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// Must run before StartAutomaticHomingMonitor, or attempts run with
        /// CancellationToken.None. On close, the monitor is disarmed before cancelling, so no new
        /// attempt starts while running ones unwind.
        /// </summary>
        private void InitializeAutomaticHomingLifecycle()
        {
            // Ogni finestra principale possiede il proprio token: chiudere la
            // workstation interrompe eventuali ritardi o connessioni in corso.
            _automaticHomingCancellation = new CancellationTokenSource();
            Closing += (_, _) =>
            {
                _automaticHomingMonitorReady = false;
                _automaticHomingCancellation?.Cancel();
                ResetMainFrameGuideLaserState();
                GrblConnectionSessionManager.CloseAll();
            };
        }

        /// <summary>
        /// Resetting the retry time to MinValue lets the current port list be evaluated at once.
        /// </summary>
        private void StartAutomaticHomingMonitor()
        {
            _automaticHomingMonitorReady = true;
            _automaticHomingNextAttemptUtc = DateTime.MinValue;
            ObserveAutomaticHomingPorts(GetSortedSerialPortNames());
        }

        /// <summary>
        /// Forgets which targets were homed and clears the retry delay and last notice, so the next
        /// observation can home again. Before the monitor starts, only the port list is refreshed.
        /// </summary>
        private void AutomaticHomingConfigurationChanged()
        {
            _automaticHomingCompletedPorts.Clear();
            InvalidateConfirmedUserOrigin();
            _mainLaserFrameExecuted = false;
            _automaticHomingLastNotice = string.Empty;
            _automaticHomingNextAttemptUtc = DateTime.MinValue;
            RefreshMainLaserPorts(writeLog: false);
            if (_automaticHomingMonitorReady)
                ObserveAutomaticHomingPorts(GetSortedSerialPortNames());
        }

        /// <summary>
        /// A change in the normalised port list prunes completed ports and lifts any backoff. Then
        /// every gate must be clear: the monitor armed, HomeOnConnect on, no controller dialog or
        /// console, no attempt, job or guide laser active, and the retry time reached.
        /// </summary>
        private void ObserveAutomaticHomingPorts(IReadOnlyList<string> ports)
        {
            if (_appConfig.Machine.ConnectionKind != GrblConnectionKind.Serial)
            {
                ObserveAutomaticHomingNetwork();
                return;
            }

            // Sorting makes the comparison with the previous list independent of enumeration
            // order.
            var normalizedPorts = ports
                .Where(port => !string.IsNullOrWhiteSpace(port))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(port => port, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (!_automaticHomingLastObservedPorts.SequenceEqual(normalizedPorts, StringComparer.OrdinalIgnoreCase))
            {
                // Le porte scollegate escono dall'elenco delle completate:
                // la stessa porta potrà così eseguire un nuovo homing in riconnessione.
                _automaticHomingCompletedPorts.RemoveWhere(
                    port => !normalizedPorts.Contains(port, StringComparer.OrdinalIgnoreCase));
                _automaticHomingLastObservedPorts = normalizedPorts;
                // A plugged or unplugged port also ends the MaxValue hold after success and any
                // failure backoff.
                _automaticHomingNextAttemptUtc = DateTime.MinValue;
                _automaticHomingLastNotice = string.Empty;
            }

            if (!_automaticHomingMonitorReady ||
                !_appConfig.Machine.HomeOnConnect ||
                _controllerSettingsDialogOpen ||
                _controllerSettingsDialogOpening ||
                _grblConsoleOpening ||
                (_grblConsoleWindow?.IsVisible ?? false) ||
                _automaticHomingAttemptInProgress ||
                _mainLaserJobRunning ||
                IsAnyMultiLaserJobRunning() ||
                _mainFrameGuideLaserActive ||
                DateTime.UtcNow < _automaticHomingNextAttemptUtc)
            {
                return;
            }

            var preferredPort = (_appConfig.Machine.PreferredPortName ?? string.Empty).Trim();
            string portName;

            if (!string.IsNullOrWhiteSpace(preferredPort))
            {
                if (!normalizedPorts.Contains(preferredPort, StringComparer.OrdinalIgnoreCase))
                {
                    ReportAutomaticHomingNotice(
                        Loc.F("Patch20260831.AutoHoming.PreferredPortUnavailable",
                            $"Homing automatico in attesa: la porta preferita {preferredPort} non è disponibile."));
                    return;
                }

                // Takes the spelling from the port list rather than the configured name, because
                // the match ignores case.
                portName = normalizedPorts.First(port => string.Equals(
                    port, preferredPort, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                if (normalizedPorts.Length == 0)
                    return;

                if (normalizedPorts.Length > 1)
                {
                    // Non tenta sequenzialmente tutte le porte: con più schede
                    // collegate questo comportamento sarebbe pericoloso.
                    ReportAutomaticHomingNotice(Loc.T(
                        "Homing automatico sospeso: sono presenti più porte COM. Scegli la porta del laser in Impostazioni > Macchina e G-code."));
                    return;
                }

                portName = normalizedPorts[0];
            }

            // A homed port is skipped until it leaves the list or the configuration changes.
            if (_automaticHomingCompletedPorts.Contains(portName))
                return;

            // Clearing the last notice lets a repeated message reach the log again after this
            // attempt.
            _automaticHomingLastNotice = string.Empty;
            // Fire-and-forget: RunAutomaticHomingAsync handles its own exceptions, and its
            // in-progress flag blocks overlapping attempts.
            _ = RunAutomaticHomingAsync(GrblConnectionConfiguration.CreateSerial(
                portName,
                _appConfig.Machine.DefaultBaudRate));
        }

        /// <summary>
        /// Same gates as the serial path, but the target is the configured connection and
        /// completion is keyed by its SessionKey. An incomplete configuration logs its validation
        /// error only once while it stays the same.
        /// </summary>
        private void ObserveAutomaticHomingNetwork()
        {
            if (!_automaticHomingMonitorReady ||
                !_appConfig.Machine.HomeOnConnect ||
                _controllerSettingsDialogOpen ||
                _controllerSettingsDialogOpening ||
                _grblConsoleOpening ||
                (_grblConsoleWindow?.IsVisible ?? false) ||
                _automaticHomingAttemptInProgress ||
                _mainLaserJobRunning ||
                IsAnyMultiLaserJobRunning() ||
                _mainFrameGuideLaserActive ||
                DateTime.UtcNow < _automaticHomingNextAttemptUtc)
            {
                return;
            }

            var connection = _appConfig.Machine.BuildConnectionConfiguration();
            if (!connection.IsConfigured)
            {
                ReportAutomaticHomingNotice(Loc.F("Patch20260831.AutoHoming.WifiWaiting",
                    $"Homing automatico Wi-Fi in attesa: {Loc.T(connection.ValidationError)}"));
                return;
            }
            if (_automaticHomingCompletedPorts.Contains(connection.SessionKey))
                return;

            _automaticHomingLastNotice = string.Empty;
            _ = RunAutomaticHomingAsync(connection);
        }

        /// <summary>
        /// Sets the next-attempt time from the outcome: MaxValue after success, 20 s after an
        /// unsuccessful result, 12 s after an exception, and unchanged on cancellation.
        /// </summary>
        private async Task RunAutomaticHomingAsync(GrblConnectionConfiguration connection)
        {
            if (_controllerSettingsDialogOpen ||
                _controllerSettingsDialogOpening ||
                _grblConsoleOpening ||
                (_grblConsoleWindow?.IsVisible ?? false) ||
                _automaticHomingAttemptInProgress ||
                _mainFrameGuideLaserActive)
            {
                return;
            }

            var cancellation = _automaticHomingCancellation?.Token ?? CancellationToken.None;
            // Set before the first await, so observations made during the connection see an
            // attempt in progress; finally clears it on every exit path.
            _automaticHomingAttemptInProgress = true;
            // Serial attempts are keyed by port name, matching the serial observer's
            // completed-port check; network attempts are keyed by SessionKey.
            var connectionKey = connection.Kind == GrblConnectionKind.Serial
                ? connection.SerialPortName
                : connection.SessionKey;
            AppendMainLaserLog(Loc.F("Status.083", $"Homing automatico: connessione a {connection.DisplayName}..."));
            UpdateStatus(Loc.F("Status.084",
                $"Connessione al laser e homing automatico su {connection.DisplayName}..."));

            try
            {
                // The lease is disposed when the try block ends, after the status updates below.
                using var lease = await GrblConnectionSessionManager.AcquireAsync(
                    connection,
                    cancellation);
                var port = lease.Connection;
                // Log lines are posted through Dispatcher.BeginInvoke, so AppendMainLaserLog runs
                // on the window's dispatcher whichever thread raises the callback.
                var result = await GrblAutoHomingService.EnsureHomedAsync(
                    port,
                    connection,
                    _appConfig.Machine.ProfileName,
                    true,
                    log: message => Dispatcher.BeginInvoke(new Action(() =>
                        AppendMainLaserLog(message))),
                    cancellationToken: cancellation);

                if (result.Success)
                {
                    GrblConnectionSessionManager.MarkControllerVerified(port);
                    _automaticHomingCompletedPorts.Add(connectionKey);
                    // Performed means the head moved, so the framed position is invalidated; an
                    // already valid home leaves it as is.
                    if (result.Performed)
                    {
                        InvalidateLaserFrameAfterMachineMove(
                            "L'homing ha spostato la testa laser.");
                    }
                    // Holds off further attempts until the port list changes, the configuration
                    // changes or the monitor restarts.
                    _automaticHomingNextAttemptUtc = DateTime.MaxValue;
                    UpdateStatus(result.Performed
                        ? Loc.F("FinalDynamic.037",
                            $"Homing completato automaticamente su {connection.DisplayName}.")
                        : Loc.F("Patch20260831.AutoHoming.AlreadyValidOn",
                            $"Homing già valido su {connection.DisplayName}."));
                    if (MainJobPhaseTextBlock != null)
                        MainJobPhaseTextBlock.Text = result.Performed
                            ? Loc.K("Homing.Completed")
                            : Loc.K("Machine.Ready");
                }
                else
                {
                    _automaticHomingNextAttemptUtc = DateTime.UtcNow.AddSeconds(20);
                    UpdateStatus("Homing automatico non completato. Controlla il log laser.");
                }
            }
            catch (OperationCanceledException)
            {
                // Espulsione della porta o chiusura workstation. Nessun messaggio utile.
            }
            catch (Exception ex)
            {
                // The 12 s backoff is shorter than the 20 s used for an unsuccessful result.
                _automaticHomingNextAttemptUtc = DateTime.UtcNow.AddSeconds(12);
                var message = Loc.F("FinalDynamic.038",
                    $"Homing automatico in attesa su {connection.DisplayName}: {ex.Message}");
                // Anche alla prima tentata chiamata finita nel log deve apparire il motivo.
                ReportAutomaticHomingNotice(message);
                UpdateStatus("Macchina non ancora disponibile per l'homing automatico.");
            }
            finally
            {
                _automaticHomingAttemptInProgress = false;
            }
        }

        /// <summary>
        /// Drops a notice that is ordinally equal to the previous one, so observing the same
        /// waiting state repeatedly logs it once.
        /// </summary>
        private void ReportAutomaticHomingNotice(string message)
        {
            if (string.Equals(_automaticHomingLastNotice, message, StringComparison.Ordinal))
                return;

            _automaticHomingLastNotice = message;
            AppendMainLaserLog(message);
        }
    }
}
