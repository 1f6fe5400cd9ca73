/*
 * Keeps several laser workspaces in one window, each with its own project, undo history, machine
 * settings, logs and job, and runs a job for one workspace in the background while the user works
 * in another. Only the active workspace lives in the window's fields:
 * CaptureActiveMultiLaserWorkspace copies those fields into its state and
 * RestoreMultiLaserWorkspace copies a state back, so switching, closing and starting a job capture
 * first. A started job streams G-code off the UI thread, and its progress, pause, log and homing
 * callbacks are posted through the Dispatcher to update the job state until
 * FinishDetachedMultiLaserJob resets it. RefreshMultiLaserWorkspaceHeaders rebuilds the tab
 * buttons, while RefreshMultiLaserWorkspaceLiveUi updates their text, colors and tooltips in
 * place.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using Microsoft.Win32;
using Mitania.Localization;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Updates each tab's label, weight, close button, colors and tooltip without rebuilding the
    /// tabs, and shows the running-job count on the center button.
    /// </summary>
    private void RefreshMultiLaserWorkspaceLiveUi()
    {
        // Nothing exists to update before the multi-laser tab strip has been built.
        if (!_multiLaserInitialized || _multiLaserTabsPanel == null)
            return;

        for (var index = 0; index < _multiLaserWorkspaces.Count; index++)
        {
            var state = _multiLaserWorkspaces[index];
            // A workspace with no tab yet, such as one just added, triggers a full rebuild; the
            // rebuild fills the map for every workspace and calls this method again, so this pass
            // stops here.
            if (!_multiLaserTabVisuals.TryGetValue(state.Id, out var visual))
            {
                RefreshMultiLaserWorkspaceHeaders();
                return;
            }

            var isActive = index == _activeMultiLaserWorkspaceIndex;
            // The active workspace reads its name from the window's live fields, since its stored
            // state is only current as of the last capture.
            var projectName = GetMultiLaserWorkspaceProjectName(state, isActive);
            // A blank machine name falls back to the profile name, the same rule the tooltip uses.
            var machineName = string.IsNullOrWhiteSpace(state.Machine.MachineName)
                ? state.Machine.ProfileName
                : state.Machine.MachineName;
            var stateText = GetMultiLaserWorkspaceShortStatus(state);
            visual.Label.Text = $"{projectName}  ·  {machineName}  {stateText}";
            visual.Label.FontWeight = isActive ? FontWeights.SemiBold : FontWeights.Normal;
            // Closing is offered only while another workspace remains and this one has no running
            // job, the same checks CloseMultiLaserWorkspaceAsync makes.
            visual.CloseButton.IsEnabled = _multiLaserWorkspaces.Count > 1 && !state.Job.Running;
            // Theme brushes are used when the resources exist; otherwise fixed RGB colors stand
            // in.
            visual.TabButton.BorderBrush = isActive
                ? TryFindResource("SelectedToolBorderBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(127, 167, 214))
                : TryFindResource("ActionButtonBorderBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(58, 64, 72));
            visual.TabButton.Background = isActive
                ? TryFindResource("WorkspaceHeaderBackgroundBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(29, 34, 40))
                : TryFindResource("ActionButtonBackgroundBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(34, 38, 44));
            visual.TabButton.ToolTip = BuildMultiLaserWorkspaceTooltip(state);
        }

        if (_multiLaserCenterButton != null)
        {
            // With two running jobs the button reads "▦ Centro Multi-Laser  2●"; with none the
            // count is left out.
            var runningCount = _multiLaserWorkspaces.Count(workspace => workspace.Job.Running);
            _multiLaserCenterButton.Content = runningCount > 0
                ? $"▦ {Loc.T("Centro Multi-Laser")}  {runningCount}●"
                : "▦ " + Loc.T("Centro Multi-Laser");
        }
    }

    /// <summary>
    /// The name comes from the project file if set, else the external source file, else "Laser N";
    /// an unsaved workspace gets " *", so workspace 3 with no paths and pending edits shows "Laser
    /// 3 *".
    /// </summary>
    private string GetMultiLaserWorkspaceProjectName(MultiLaserWorkspaceState state, bool active)
    {
        var projectPath = active ? _currentProjectFilePath : state.ProjectFilePath;
        var externalPath = active ? _openedExternalProjectSourcePath : state.ExternalProjectSourcePath;
        var unsaved = active ? _projectHasUnsavedChanges : state.HasUnsavedChanges;
        var baseName = !string.IsNullOrWhiteSpace(projectPath)
            ? Path.GetFileNameWithoutExtension(projectPath)
            : !string.IsNullOrWhiteSpace(externalPath)
                ? Path.GetFileNameWithoutExtension(externalPath)
                : $"Laser {state.Number}";
        return unsaved ? baseName + " *" : baseName;
    }

    /// <summary>
    /// A running job shows its progress rounded to a whole percent, e.g. 42.6 becomes "● 43%", with
    /// Ⅱ while paused; an idle one shows ● for a controller verified in its session, ◐ for a
    /// connection that is only open, and ○ otherwise.
    /// </summary>
    private string GetMultiLaserWorkspaceShortStatus(MultiLaserWorkspaceState state)
    {
        if (state.Job.Running)
            return state.Job.Paused ? $"Ⅱ {state.Job.ProgressPercent:0}%" : $"● {state.Job.ProgressPercent:0}%";

        var connection = BuildMultiLaserWorkspaceConnection(state);
        if (connection.IsConfigured && GrblConnectionSessionManager.IsControllerVerifiedForSession(connection.SessionKey))
            return "●";
        if (connection.IsConfigured && GrblConnectionSessionManager.IsConnectionOpenForSession(connection.SessionKey))
            return "◐";
        return "○";
    }

    /// <summary>
    /// The tooltip holds three lines: the machine name, the connection's display name or a
    /// localized "not configured" note, and the current job phase.
    /// </summary>
    private string BuildMultiLaserWorkspaceTooltip(MultiLaserWorkspaceState state)
    {
        var connection = BuildMultiLaserWorkspaceConnection(state);
        var machineName = string.IsNullOrWhiteSpace(state.Machine.MachineName)
            ? state.Machine.ProfileName
            : state.Machine.MachineName;
        var connectionName = connection.IsConfigured
            ? connection.DisplayName
            : Loc.T("Connessione non configurata");
        return machineName + "\n" + connectionName + "\n" + state.Job.Phase;
    }

    /// <summary>
    /// Works on a clone of the workspace machine so the stored profile is not changed by building
    /// the connection.
    /// </summary>
    private GrblConnectionConfiguration BuildMultiLaserWorkspaceConnection(MultiLaserWorkspaceState state)
    {
        var machine = state.Machine.Clone();
        // Serial connections use the port chosen in that workspace's panel; other kinds use the
        // machine's preferred port.
        var portName = machine.ConnectionKind == GrblConnectionKind.Serial
            ? state.SelectedPortName
            : machine.PreferredPortName;
        var connection = machine.BuildConnectionConfiguration(portName);
        // The baud text overrides the rate only if it parses as a positive integer under the
        // invariant culture: "115200" applies, while "abc" or "0" keep the machine's rate.
        if (connection.Kind == GrblConnectionKind.Serial && int.TryParse(state.SelectedBaudText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var baud) && baud > 0)
            connection.BaudRate = baud;
        connection.Normalize();
        return connection;
    }

    /// <summary>
    /// Closes a workspace after checking that it is idle, that another remains and that the user
    /// accepts losing unsaved edits, then picks the new active workspace and releases its
    /// connection when nothing else uses it.
    /// </summary>
    private async Task CloseMultiLaserWorkspaceAsync(MultiLaserWorkspaceState state)
    {
        // A running job blocks closing; the user has to stop it from the Multi-Laser center first.
        if (state.Job.Running)
        {
            LocalizedMessageBox.Show(
                this,
                Loc.T("Questo workspace sta lavorando. Arresta prima il laser dal Centro Multi-Laser."),
                Loc.T("Multi-Laser"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The last remaining workspace is never closed.
        if (_multiLaserWorkspaces.Count <= 1)
            return;

        // Capturing first makes the active state's HasUnsavedChanges match the live flag that the
        // prompt below checks.
        var wasActive = ReferenceEquals(state, ActiveMultiLaserWorkspace);
        if (wasActive)
            CaptureActiveMultiLaserWorkspace();

        if (state.HasUnsavedChanges)
        {
            var discard = LocalizedMessageBox.Show(
                this,
                Loc.T("Il workspace contiene modifiche non salvate. Chiuderlo e scartarle?"),
                Loc.T("Chiudi workspace"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (discard != MessageBoxResult.Yes)
                return;
        }

        // The index is looked up after the dialog; if the workspace is no longer in the list,
        // nothing is removed.
        var index = _multiLaserWorkspaces.IndexOf(state);
        if (index < 0)
            return;
        // Built before removal so its session key can be compared with the workspaces that remain.
        var oldConnection = BuildMultiLaserWorkspaceConnection(state);

        _multiLaserWorkspaces.RemoveAt(index);
        // When the active tab closes, the one that slides into its index becomes active, or the
        // new last one: closing index 2 of 3 gives Clamp(2, 0, 1) = 1. Closing a tab before the
        // active one shifts the active index down by one.
        if (wasActive)
        {
            _activeMultiLaserWorkspaceIndex = Math.Clamp(index, 0, _multiLaserWorkspaces.Count - 1);
            RestoreMultiLaserWorkspace(_multiLaserWorkspaces[_activeMultiLaserWorkspaceIndex]);
        }
        else if (index < _activeMultiLaserWorkspaceIndex)
        {
            _activeMultiLaserWorkspaceIndex--;
        }

        // The controller session is closed only if no remaining workspace builds the same session
        // key, so a connection shared with another tab stays open.
        if (oldConnection.IsConfigured
            && !_multiLaserWorkspaces.Any(other =>
                string.Equals(BuildMultiLaserWorkspaceConnection(other).SessionKey, oldConnection.SessionKey, StringComparison.Ordinal)))
        {
            GrblConnectionSessionManager.CloseIfMatches(oldConnection.SessionKey);
        }

        RefreshMultiLaserWorkspaceHeaders();
        RefreshActiveMultiLaserJobUi();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Starts a job for the active workspace and returns at once. It returns false and disposes the
    /// recovery session when there is no active workspace, its job is already running or the
    /// machine is busy; on true the background runner takes over the recovery session.
    /// </summary>
    private bool TryStartDetachedMultiLaserJob(
        LaserJobOptions options,
        string gcode,
        TimeSpan estimate,
        MainLaserRuntimeEstimateProfile runtimeEstimateProfile,
        LaserJobRecoverySession recoverySession)
    {
        var workspace = ActiveMultiLaserWorkspace;
        if (workspace == null)
            return false;
        // Capturing stores the current panel and machine settings in the active state before the
        // job reads them; the workspace is read again afterwards.
        CaptureActiveMultiLaserWorkspace();
        workspace = ActiveMultiLaserWorkspace;
        if (workspace.Job.Running)
        {
            LocalizedMessageBox.Show(
                this,
                Loc.T("Questo workspace ha già una lavorazione in corso. Apri un altro workspace per usare un altro laser."),
                Loc.T("Multi-Laser"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            recoverySession?.Dispose();
            return false;
        }

        // Cloned so that normalizing does not change the caller's options.
        var connection = options.Connection.Clone();
        connection.Normalize();
        // The machine counts as busy when the session manager reports its session busy or another
        // running workspace holds the same session key.
        if (GrblConnectionSessionManager.IsSessionBusy(connection.SessionKey)
            || _multiLaserWorkspaces.Any(other =>
                !ReferenceEquals(other, workspace)
                && other.Job.Running
                && string.Equals(other.Job.SessionKey, connection.SessionKey, StringComparison.Ordinal)))
        {
            LocalizedMessageBox.Show(
                this,
                Loc.F("La macchina {0} è già occupata da un altro workspace. Seleziona un laser diverso.", connection.DisplayName),
                Loc.T("Macchina occupata"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            recoverySession?.Dispose();
            return false;
        }

        // Every job field is reset for the new run, so nothing from a previous run leaks into
        // pause timing or progress.
        var job = workspace.Job;
        job.Running = true;
        job.StopRequested = false;
        job.PauseRequested = false;
        job.Paused = false;
        job.StartedAt = DateTime.Now;
        job.PauseStartedAt = null;
        job.AccumulatedPause = TimeSpan.Zero;
        // A zero or negative estimate becomes one second.
        job.Estimate = estimate > TimeSpan.Zero ? estimate : TimeSpan.FromSeconds(1d);
        job.ProgressPercent = 0d;
        job.Phase = Loc.T("Lavorazione in corso");
        job.ConnectionDisplayName = connection.DisplayName;
        job.SessionKey = connection.SessionKey;
        job.JobName = options.JobName;
        job.RecoverySession = recoverySession;
        // Homing on connect happens only if the machine profile asks for it and the job is not
        // started from the current position.
        job.HomeOnConnect = options.StartMode != LaserJobStartMode.CurrentPosition && workspace.Machine.HomeOnConnect;
        job.VerboseGCodeLog = IsMainJobVerboseGCodeLogEnabled();
        job.MachineProfile = workspace.Machine.ProfileName ?? string.Empty;
        // The window's frame flag moves into the workspace, since the job now runs under that
        // workspace.
        workspace.FrameExecuted = _mainLaserFrameExecuted;

        AppendMultiLaserLog(workspace, "> " + Loc.T("Invio lavoro su") + " " + connection.DisplayName);
        RefreshActiveMultiLaserJobUi();
        RefreshMultiLaserWorkspaceHeaders();

        // The runner is not awaited; its task is stored on the job, and the runner itself calls
        // FinishDetachedMultiLaserJob when streaming ends.
        job.RunnerTask = RunDetachedMultiLaserJobAsync(workspace, options, gcode, runtimeEstimateProfile);
        return true;
    }

    /// <summary>
    /// After ConfigureAwait(false) the rest may run off the UI thread, so every change to job state
    /// shown in the UI and every log update goes through the Dispatcher.
    /// </summary>
    private async Task RunDetachedMultiLaserJobAsync(
        MultiLaserWorkspaceState workspace,
        LaserJobOptions options,
        string gcode,
        MainLaserRuntimeEstimateProfile runtimeEstimateProfile)
    {
        var job = workspace.Job;
        // A clone keeps the running stream independent of later edits to the workspace's machine.
        var machine = workspace.Machine.Clone();
        // Pause is polled from PauseRequested, pause and progress reports go to the handlers
        // below, and homing clears the frame flag for this workspace and, if it is active, for the
        // window too.
        var runtimeContext = new LaserStreamRuntimeContext
        {
            Machine = machine,
            ShouldPause = () => job.PauseRequested,
            PauseStateChanged = (paused, message) => HandleDetachedMultiLaserPauseState(workspace, paused, message),
            ProgressChanged = progress => HandleDetachedMultiLaserProgress(workspace, progress, runtimeEstimateProfile),
            HomingPerformed = () => Dispatcher.BeginInvoke(new Action(() =>
            {
                workspace.FrameExecuted = false;
                if (ReferenceEquals(workspace, ActiveMultiLaserWorkspace))
                    _mainLaserFrameExecuted = false;
            }))
        };

        try
        {
            // Stop is polled from StopRequested, and log and trace lines are posted with
            // BeginInvoke so the stream never waits for the UI.
            await StreamGCodeToLaserAsync(
                options.Connection,
                gcode,
                job.MachineProfile,
                job.HomeOnConnect,
                false,
                true,
                false,
                false,
                false,
                false,
                () => job.StopRequested,
                message => Dispatcher.BeginInvoke(new Action(() => AppendMultiLaserLog(workspace, message))),
                null,
                traceLine => Dispatcher.BeginInvoke(new Action(() => AppendMultiLaserGCodeLog(workspace, traceLine))),
                job.VerboseGCodeLog,
                true,
                true,
                true,
                job.RecoverySession,
                runtimeContext).ConfigureAwait(false);

            // The recovery session is marked complete before the UI shows 100% and finishes the
            // job.
            job.RecoverySession?.Complete();
            await Dispatcher.InvokeAsync(() =>
            {
                job.ProgressPercent = 100d;
                job.Phase = Loc.T("Lavoro completato");
                AppendMultiLaserLog(workspace, Loc.T("Lavoro completato dalla macchina."));
                FinishDetachedMultiLaserJob(workspace);
            });
        }
        catch (Exception ex)
        {
            // A run counts as stopped by the user when StopRequested was set or the exception is a
            // cancellation; any other exception marks the recovery session as failed with its
            // message.
            var stopped = job.StopRequested || ex is OperationCanceledException;
            if (stopped)
                job.RecoverySession?.MarkStoppedByUser();
            else
                job.RecoverySession?.MarkFailed(ex.Message);

            await Dispatcher.InvokeAsync(() =>
            {
                job.Phase = stopped ? Loc.T("Lavoro arrestato") : Loc.T("Lavoro interrotto");
                AppendMultiLaserLog(workspace, stopped ? Loc.T("Lavoro arrestato dall'utente.") : Loc.F("Errore invio: {0}", ex.Message));
                FinishDetachedMultiLaserJob(workspace);
                // The error dialog appears only for a failure in the active workspace; failures in
                // other workspaces show up in their own log and tab status.
                if (!stopped && ReferenceEquals(workspace, ActiveMultiLaserWorkspace))
                {
                    LocalizedMessageBox.Show(
                        this,
                        Loc.F("Invio lavoro non riuscito.\n{0}", ex.Message),
                        "Mitania",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            });
        }
        finally
        {
            // On success, stop or failure alike, the recovery session is disposed and cleared so
            // no job keeps a reference to it.
            job.RecoverySession?.Dispose();
            job.RecoverySession = null;
        }
    }

    /// <summary>
    /// Runs on the UI thread. A pause still open is added to AccumulatedPause before the flags
    /// clear, and for the active workspace the window's frame flag, the recovery candidate and the
    /// main job panel are refreshed as well.
    /// </summary>
    private void FinishDetachedMultiLaserJob(MultiLaserWorkspaceState workspace)
    {
        var job = workspace.Job;
        if (job.Paused && job.PauseStartedAt.HasValue)
            job.AccumulatedPause += DateTime.Now - job.PauseStartedAt.Value;
        job.Running = false;
        job.StopRequested = false;
        job.PauseRequested = false;
        job.Paused = false;
        job.PauseStartedAt = null;
        workspace.FrameExecuted = false;

        if (ReferenceEquals(workspace, ActiveMultiLaserWorkspace))
        {
            _mainLaserFrameExecuted = false;
            _pendingLaserRecoveryCandidate = LaserJobRecoveryService.FindNewestCandidate();
            UpdateLaserRecoveryButtonState();
            RefreshActiveMultiLaserJobUi();
            RefreshMainLaserJobPanel();
        }

        RefreshMultiLaserWorkspaceHeaders();
        RefreshMultiLaserCenterIfOpen();
    }

    /// <summary>
    /// Called from the streaming side; the percent is computed there and posted to the UI.
    /// </summary>
    private void HandleDetachedMultiLaserProgress(
        MultiLaserWorkspaceState workspace,
        LaserJobProgressInfo progress,
        MainLaserRuntimeEstimateProfile runtimeProfile)
    {
        // With no total line count no percent can be computed, so the report is ignored.
        if (progress.TotalLines <= 0)
            return;

        // By lines: 50 of 200 confirmed gives 25%. The 99.5 cap leaves 100% to the completion path
        // alone.
        var percent = Math.Clamp((progress.ConfirmedLines * 100d) / progress.TotalLines, 0d, 99.5d);
        // When the runtime profile covers the same number of lines, time weights replace line
        // counts: with cumulative[49] = 30 s of 120 s total, 50 confirmed lines give 25%, and the
        // index is clamped to the array's range.
        if (runtimeProfile.ExecutableLineCount == progress.TotalLines
            && runtimeProfile.TotalLineSeconds > 0d
            && progress.ConfirmedLines > 0
            && runtimeProfile.CumulativeLineSeconds.Length > 0)
        {
            var index = Math.Clamp(progress.ConfirmedLines - 1, 0, runtimeProfile.CumulativeLineSeconds.Length - 1);
            percent = Math.Clamp(
                (runtimeProfile.CumulativeLineSeconds[index] * 100d) / runtimeProfile.TotalLineSeconds,
                0d,
                99.5d);
        }

        // Posted at background priority; reports that arrive after the job has finished are
        // dropped, and Math.Max keeps the percent from moving backwards.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!workspace.Job.Running)
                return;
            workspace.Job.ProgressPercent = Math.Max(workspace.Job.ProgressPercent, percent);
            RefreshActiveMultiLaserJobUi();
            RefreshMultiLaserWorkspaceHeaders();
            RefreshMultiLaserCenterIfOpen();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// The recovery session records the pause state right away on the calling thread; the UI state
    /// is changed on the dispatcher.
    /// </summary>
    private void HandleDetachedMultiLaserPauseState(MultiLaserWorkspaceState workspace, bool paused, string message)
    {
        workspace.Job.RecoverySession?.MarkPauseState(paused, message);
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var job = workspace.Job;
            if (!job.Running)
                return;
            if (paused)
            {
                // Repeated pause reports keep the first PauseStartedAt so the whole pause gets
                // counted.
                if (!job.Paused)
                {
                    job.Paused = true;
                    job.PauseStartedAt = DateTime.Now;
                }
                job.Phase = Loc.T("Lavorazione in pausa");
            }
            else
            {
                // Resuming adds the paused span: paused at 10:00:00 and resumed at 10:00:30 adds
                // 30 s to AccumulatedPause.
                if (job.Paused && job.PauseStartedAt.HasValue)
                    job.AccumulatedPause += DateTime.Now - job.PauseStartedAt.Value;
                job.Paused = false;
                job.PauseStartedAt = null;
                job.Phase = Loc.T("Lavorazione in corso");
            }
            if (!string.IsNullOrWhiteSpace(message))
                AppendMultiLaserLog(workspace, message);
            RefreshActiveMultiLaserJobUi();
            RefreshMultiLaserWorkspaceHeaders();
            RefreshMultiLaserCenterIfOpen();
        }));
    }

    /// <summary>
    /// Elapsed time leaves out pauses, and while paused the clock stops at the pause start. Started
    /// at 10:00 with 2 min of pauses, at 10:10 it gives 8 min; a negative result becomes zero.
    /// </summary>
    private TimeSpan GetDetachedMultiLaserElapsed(MultiLaserJobState job)
    {
        if (!job.StartedAt.HasValue)
            return TimeSpan.Zero;
        var reference = job.Paused && job.PauseStartedAt.HasValue
            ? job.PauseStartedAt.Value
            : DateTime.Now;
        var elapsed = reference - job.StartedAt.Value - job.AccumulatedPause;
        return elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
    }

    /// <summary>
    /// Syncs the shared job panel with the active workspace's job.
    /// </summary>
    private void RefreshActiveMultiLaserJobUi()
    {
        var state = ActiveMultiLaserWorkspace;
        if (state == null || MainJobProgressBar == null)
            return;

        var job = state.Job;
        if (!job.Running)
        {
            // When the workspace is idle, port and baud are editable again, but the start, frame,
            // stop and pause buttons are only reset when no main-panel laser job is running.
            if (MainJobPortComboBox != null) MainJobPortComboBox.IsEnabled = true;
            if (MainJobBaudComboBox != null) MainJobBaudComboBox.IsEnabled = true;
            if (!_mainLaserJobRunning)
            {
                MainJobStartButton.IsEnabled = true;
                MainJobFrameButton.IsEnabled = true;
                MainJobStopButton.IsEnabled = false;
                if (MainJobPauseButton != null)
                {
                    MainJobPauseButton.IsEnabled = false;
                    MainJobPauseButton.Content = Loc.T("Ⅱ Pausa");
                }
            }
            return;
        }

        var elapsed = GetDetachedMultiLaserElapsed(job);
        var remaining = job.Estimate - elapsed;
        if (remaining < TimeSpan.Zero)
            remaining = TimeSpan.Zero;
        // Time-based percent, capped at 99%: a 100 s estimate with 40 s elapsed gives 40%. The
        // larger of this and the line-based value is shown, so a job at 35% by lines shows 40.
        var timePercent = Math.Clamp(elapsed.TotalSeconds / Math.Max(1d, job.Estimate.TotalSeconds), 0d, 0.99d) * 100d;
        job.ProgressPercent = Math.Max(job.ProgressPercent, timePercent);
        MainJobProgressBar.Value = Math.Clamp(job.ProgressPercent, 0d, 100d);
        MainJobPhaseTextBlock.Text = job.Phase + $" {job.ProgressPercent:0}%";
        if (MainJobTimeTextBlock != null)
            MainJobTimeTextBlock.Text = $"{Loc.T("Tempo")}: {FormatMainLaserTime(elapsed)} | {Loc.T("Resta")}: {FormatMainLaserTime(remaining)} | {Loc.T("Stima")}: {FormatMainLaserTime(job.Estimate)}";
        MainJobStartButton.IsEnabled = false;
        MainJobFrameButton.IsEnabled = false;
        // Once a stop is requested, stop and pause are disabled until the job finishes.
        MainJobStopButton.IsEnabled = !job.StopRequested;
        if (MainJobPortComboBox != null)
            MainJobPortComboBox.IsEnabled = false;
        if (MainJobBaudComboBox != null)
            MainJobBaudComboBox.IsEnabled = false;
        if (MainJobPauseButton != null)
        {
            MainJobPauseButton.IsEnabled = !job.StopRequested;
            MainJobPauseButton.Content = job.PauseRequested || job.Paused ? Loc.T("▶ Riprendi") : Loc.T("Ⅱ Pausa");
        }
    }

    /// <summary>
    /// The message passes through Loc.T, then goes into a log limited to 14000 characters; the text
    /// box mirrors it only for the active workspace, and other workspaces show theirs when
    /// restored.
    /// </summary>
    private void AppendMultiLaserLog(MultiLaserWorkspaceState workspace, string message)
    {
        var localized = Loc.T(message);
        workspace.LaserLogText = AppendBoundedMultiLaserText(workspace.LaserLogText, localized, 14000);
        if (ReferenceEquals(workspace, ActiveMultiLaserWorkspace) && MainJobLogTextBox != null)
        {
            MainJobLogTextBox.Text = workspace.LaserLogText;
            MainJobLogTextBox.CaretIndex = MainJobLogTextBox.Text.Length;
            MainJobLogTextBox.ScrollToEnd();
        }
    }

    /// <summary>
    /// G-code trace lines are not localized and are limited to 26000 characters.
    /// </summary>
    private void AppendMultiLaserGCodeLog(MultiLaserWorkspaceState workspace, string message)
    {
        workspace.GCodeLogText = AppendBoundedMultiLaserText(workspace.GCodeLogText, message, 26000);
        if (ReferenceEquals(workspace, ActiveMultiLaserWorkspace) && MainJobGCodeLogTextBox != null)
        {
            MainJobGCodeLogTextBox.Text = workspace.GCodeLogText;
            MainJobGCodeLogTextBox.CaretIndex = MainJobGCodeLogTextBox.Text.Length;
            MainJobGCodeLogTextBox.ScrollToEnd();
        }
    }

    /// <summary>
    /// Adds a newline, a "[HH:mm:ss] " stamp and the message, then keeps only the last
    /// maximumCharacters characters. A 14010-character result with a cap of 14000 loses its first
    /// 10, which can cut the oldest line midway; an empty log still starts with a newline.
    /// </summary>
    private static string AppendBoundedMultiLaserText(string current, string message, int maximumCharacters)
    {
        var builder = new StringBuilder(current ?? string.Empty);
        builder.Append(Environment.NewLine)
            .Append('[')
            .Append(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture))
            .Append("] ")
            .Append(message ?? string.Empty);
        if (builder.Length > maximumCharacters)
            return builder.ToString(builder.Length - maximumCharacters, maximumCharacters);
        return builder.ToString();
    }

    /// <summary>
    /// Flips the pause request that the runner polls; the Paused flag itself changes only when the
    /// stream reports a pause state. Returns false when the active workspace has no running job,
    /// leaving the request unhandled here.
    /// </summary>
    private bool HandleMultiLaserPauseRequestFromActiveWorkspace()
    {
        var state = ActiveMultiLaserWorkspace;
        if (state?.Job.Running != true)
            return false;

        var job = state.Job;
        job.PauseRequested = !job.PauseRequested;
        job.Phase = job.PauseRequested ? Loc.T("Pausa richiesta") : Loc.T("Ripresa richiesta");
        AppendMultiLaserLog(state, job.PauseRequested
            ? Loc.T("Pausa richiesta: invio feed hold realtime GRBL senza chiudere il lavoro.")
            : Loc.T("Ripresa richiesta: il controller continuerà il lavoro già caricato."));
        RefreshActiveMultiLaserJobUi();
        RefreshMultiLaserWorkspaceHeaders();
        return true;
    }

    /// <summary>
    /// Sets the stop flag that the runner polls and drops any pending pause request; both the
    /// workspace's and the window's frame flags are cleared. Returns false when the active
    /// workspace has no running job.
    /// </summary>
    private bool HandleMultiLaserStopRequestFromActiveWorkspace()
    {
        var state = ActiveMultiLaserWorkspace;
        if (state?.Job.Running != true)
            return false;

        state.Job.StopRequested = true;
        state.Job.PauseRequested = false;
        state.Job.Phase = Loc.T("STOP richiesto");
        state.FrameExecuted = false;
        _mainLaserFrameExecuted = false;
        AppendMultiLaserLog(state, Loc.T("STOP richiesto: il comando sarà inviato dalla connessione già posseduta da questo job."));
        AppendMultiLaserGCodeLog(state, "; STOP richiesto dall'utente");
        RefreshActiveMultiLaserJobUi();
        RefreshMultiLaserWorkspaceHeaders();
        RefreshMultiLaserCenterIfOpen();
        return true;
    }

    /// <summary>
    /// A blank key never matches, so an empty session key never reads as running.
    /// </summary>
    private bool IsMultiLaserSessionRunning(string sessionKey)
    {
        return !string.IsNullOrWhiteSpace(sessionKey)
            && _multiLaserWorkspaces.Any(workspace => workspace.Job.Running
                && string.Equals(workspace.Job.SessionKey, sessionKey, StringComparison.Ordinal));
    }

    private bool IsActiveMultiLaserJobRunning()
    {
        return ActiveMultiLaserWorkspace?.Job.Running == true;
    }

    private bool IsAnyMultiLaserJobRunning()
    {
        return _multiLaserWorkspaces.Any(workspace => workspace.Job.Running);
    }

    /// <summary>
    /// Must run before the active index changes, or the edits made on screen are lost. The undo and
    /// redo stacks are enumerated from the top, and the port is read from the selected item while
    /// the baud comes from the typed text.
    /// </summary>
    private void CaptureActiveMultiLaserWorkspace()
    {
        var state = ActiveMultiLaserWorkspace;
        if (state == null)
            return;

        // The on-screen project, its history and the laser panel fields go into the active state.
        state.ProjectData = CreateWorkspaceProjectData();
        state.ProjectFilePath = _currentProjectFilePath;
        state.ExternalProjectSourcePath = _openedExternalProjectSourcePath;
        state.UndoSnapshots = _undoStack.ToList();
        state.RedoSnapshots = _redoStack.ToList();
        state.HasUnsavedChanges = _projectHasUnsavedChanges;
        state.Machine = _appConfig.Machine.Clone();
        state.SelectedPortName = MainJobPortComboBox?.SelectedItem?.ToString() ?? string.Empty;
        state.SelectedBaudText = MainJobBaudComboBox?.Text ?? string.Empty;
        state.StartMode = _laserJobStartMode;
        state.StartAnchor = _laserJobStartAnchor;
        state.WorkSpeedText = MainJobSpeedTextBox?.Text ?? string.Empty;
        state.WorkPowerText = MainJobPowerTextBox?.Text ?? string.Empty;
        state.WorkPassesText = MainJobPassesTextBox?.Text ?? string.Empty;
        state.EngraveSpeedText = MainJobEngraveSpeedTextBox?.Text ?? string.Empty;
        state.EngravePowerText = MainJobEngravePowerTextBox?.Text ?? string.Empty;
        state.EngravePassesText = MainJobEngravePassesTextBox?.Text ?? string.Empty;
        state.ConfirmedUserOriginSessionKey = _confirmedUserOriginSessionKey;
        state.FrameExecuted = _mainLaserFrameExecuted;
        state.CutTabsEnabled = _cutTabsRuntimeEnabled;
        state.CutTabWidthMm = _cutTabsRuntimeWidthMm;
        state.CutTabCount = _cutTabsRuntimeCount;
        state.PerforationEnabled = _perforationRuntimeEnabled;
        state.PerforationCutMm = _perforationRuntimeCutMm;
        state.PerforationGapMm = _perforationRuntimeGapMm;
        state.LaserLogText = MainJobLogTextBox?.Text ?? string.Empty;
        state.GCodeLogText = MainJobGCodeLogTextBox?.Text ?? string.Empty;
    }

    /// <summary>
    /// Loads a workspace state into the window. Recovery tracking is off while the project loads
    /// and is turned back on even if loading throws; a null project becomes an empty one.
    /// </summary>
    private void RestoreMultiLaserWorkspace(MultiLaserWorkspaceState state)
    {
        _suppressRecoveryTracking = true;
        try
        {
            LoadWorkspaceProject(state.ProjectData ?? new WorkspaceProjectData());
        }
        finally
        {
            _suppressRecoveryTracking = false;
        }

        // The stacks were saved top first, so they are pushed back from last to first.
        _undoStack.Clear();
        for (var index = state.UndoSnapshots.Count - 1; index >= 0; index--)
            _undoStack.Push(state.UndoSnapshots[index]);
        _redoStack.Clear();
        for (var index = state.RedoSnapshots.Count - 1; index >= 0; index--)
            _redoStack.Push(state.RedoSnapshots[index]);

        _currentProjectFilePath = state.ProjectFilePath;
        _openedExternalProjectSourcePath = state.ExternalProjectSourcePath;
        _projectHasUnsavedChanges = state.HasUnsavedChanges;
        // The cloned machine means edits in the window change the stored state only at the next
        // capture.
        _appConfig.Machine = state.Machine.Clone();
        // Ports are listed before the saved port is selected; a blank saved port or baud leaves
        // the selection the refresh made.
        RefreshMainLaserPorts(false);
        if (MainJobPortComboBox != null && !string.IsNullOrWhiteSpace(state.SelectedPortName))
            SelectComboBoxText(MainJobPortComboBox, state.SelectedPortName);
        if (MainJobBaudComboBox != null && !string.IsNullOrWhiteSpace(state.SelectedBaudText))
            SelectComboBoxText(MainJobBaudComboBox, state.SelectedBaudText);
        _laserJobStartMode = state.StartMode;
        _laserJobStartAnchor = state.StartAnchor;
        if (MainJobSpeedTextBox != null) MainJobSpeedTextBox.Text = state.WorkSpeedText;
        if (MainJobPowerTextBox != null) MainJobPowerTextBox.Text = state.WorkPowerText;
        if (MainJobPassesTextBox != null) MainJobPassesTextBox.Text = state.WorkPassesText;
        if (MainJobEngraveSpeedTextBox != null) MainJobEngraveSpeedTextBox.Text = state.EngraveSpeedText;
        if (MainJobEngravePowerTextBox != null) MainJobEngravePowerTextBox.Text = state.EngravePowerText;
        if (MainJobEngravePassesTextBox != null) MainJobEngravePassesTextBox.Text = state.EngravePassesText;
        _confirmedUserOriginSessionKey = state.ConfirmedUserOriginSessionKey;
        _mainLaserFrameExecuted = state.FrameExecuted;
        SetCutTabsRuntimeState(state.CutTabsEnabled, state.CutTabWidthMm, state.CutTabCount);
        SetPerforationRuntimeState(state.PerforationEnabled, state.PerforationCutMm, state.PerforationGapMm);
        if (MainJobLogTextBox != null) MainJobLogTextBox.Text = state.LaserLogText;
        if (MainJobGCodeLogTextBox != null) MainJobGCodeLogTextBox.Text = state.GCodeLogText;

        UpdateMainJobOriginUi();
        RefreshMainLaserJobPanel();
        UpdateWindowTitle();
    }

    private async Task SwitchMultiLaserWorkspaceAsync(MultiLaserWorkspaceState workspace)
    {
        // A switch asked for while another runs is kept and carried out when that one ends.
        if (_multiLaserWorkspaceSwitchInProgress)
        {
            _pendingMultiLaserWorkspaceSwitch = workspace;
            return;
        }

        // An unknown workspace, or one that is already active, is ignored.
        var index = _multiLaserWorkspaces.IndexOf(workspace);
        if (index < 0 || index == _activeMultiLaserWorkspaceIndex)
            return;

        // While this flag is set, any further switch request is stored instead of run, such as a
        // click processed during the yield below.
        _multiLaserWorkspaceSwitchInProgress = true;
        try
        {
            CaptureActiveMultiLaserWorkspace();
            _activeMultiLaserWorkspaceIndex = index;
            RestoreMultiLaserWorkspace(workspace);
            // Yielding lets waiting UI messages run while the flag is still set.
            await Task.Yield();
        }
        finally
        {
            _multiLaserWorkspaceSwitchInProgress = false;
        }

        RefreshMultiLaserWorkspaceHeaders();
        RefreshActiveMultiLaserJobUi();
        RefreshMultiLaserCenterIfOpen();

        // Only the latest queued request is kept, since each one overwrites the field, and it runs
        // after this switch has fully finished.
        var pending = _pendingMultiLaserWorkspaceSwitch;
        _pendingMultiLaserWorkspaceSwitch = null;
        if (pending != null)
            await SwitchMultiLaserWorkspaceAsync(pending);
    }

    /// <summary>
    /// Rebuilds every tab from scratch and keys the visuals by workspace Id for the live refresh.
    /// The handlers capture the workspace object rather than its index, so they stay correct when
    /// closing a tab shifts the list.
    /// </summary>
    private void RefreshMultiLaserWorkspaceHeaders()
    {
        if (!_multiLaserInitialized || _multiLaserTabsPanel == null)
            return;

        // One tab per workspace: a button that switches to it and a close button beside the label.
        _multiLaserTabsPanel.Children.Clear();
        _multiLaserTabVisuals.Clear();
        foreach (var workspace in _multiLaserWorkspaces)
        {
            var label = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = TryFindResource("PrimaryTextBrush") as Brush ?? Brushes.White
            };
            var closeButton = CreateMultiLaserChromeButton("×", Loc.T("Chiudi workspace"), 22);
            closeButton.Margin = new Thickness(8, 0, 0, 0);
            // Marking the click handled stops it from bubbling to the tab button, which would
            // otherwise switch to the workspace being closed.
            closeButton.Click += async (_, e) => { e.Handled = true; await CloseMultiLaserWorkspaceAsync(workspace); };
            var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            content.Children.Add(label);
            content.Children.Add(closeButton);
            var tabButton = new System.Windows.Controls.Button
            {
                Content = content,
                Margin = new Thickness(0, 0, 4, 0),
                Padding = new Thickness(10, 3, 6, 3),
                BorderThickness = new Thickness(1)
            };
            tabButton.Click += async (_, _) => await SwitchMultiLaserWorkspaceAsync(workspace);
            _multiLaserTabsPanel.Children.Add(tabButton);
            _multiLaserTabVisuals[workspace.Id] = new MultiLaserTabVisual
            {
                TabButton = tabButton,
                Label = label,
                CloseButton = closeButton
            };
        }

        // New tabs start empty; this fills in their text, colors and tooltips.
        RefreshMultiLaserWorkspaceLiveUi();
    }
}
