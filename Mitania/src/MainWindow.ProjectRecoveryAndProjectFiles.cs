/*
 * Keeps crash-recovery copies of the open project on disk and handles saving, opening and loading
 * projects, zoom and the window title. Each run gets its own session folder holding a lock file.
 * Edits mark the project changed and arm an idle timer and a maximum timer; when one fires, item
 * data is captured on the UI thread and a JSON envelope is written on the thread pool to a
 * temporary file, then moved into place and older copies pruned. A one-slot gate serializes
 * snapshot writes and cleanup, and an epoch counter lets a manual save, an open or a shutdown
 * discard a write already under way. A "state.safe" marker flags a session whose work needs no
 * recovery; at startup, leftover sessions without it are searched newest first and the user may
 * restore one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using OpenCvSharp;
using Mitania.Localization;
using Mitania.Licensing;
using Bitmap = System.Drawing.Bitmap;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = Mitania.Localization.LocalizedMessageBox;
using Panel = System.Windows.Controls.Panel;
using Path = System.IO.Path;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using UserControl = System.Windows.Controls.UserControl;
using Window = System.Windows.Window;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        private void CreateCurrentRecoverySession()
        {
            // With no recovery root, no session folder exists, and every later snapshot step that
            // checks the session directory stops early.
            if (string.IsNullOrWhiteSpace(_recoveryRootDirectory))
            {
                return;
            }

            // UTC time, process id and a fresh GUID together keep two instances started in the
            // same second from sharing a folder.
            string sessionName = $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Environment.ProcessId}_{Guid.NewGuid():N}";
            _currentRecoverySessionDirectory = Path.Combine(_recoveryRootDirectory, sessionName);
            Directory.CreateDirectory(_currentRecoverySessionDirectory);

            string lockPath = Path.Combine(_currentRecoverySessionDirectory, "session.lock");
            // The lock stays open with FileShare.None until CompleteNormalProjectRecoveryShutdown
            // disposes it, so no other process can open this file while this run is alive.
            _recoverySessionLockStream = new FileStream(
                lockPath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);

            // A failure here is only logged; the session folder and lock are already in place and
            // snapshots can still be written.
            try
            {
                string infoPath = Path.Combine(_currentRecoverySessionDirectory, "session.info.json");
                string info = JsonSerializer.Serialize(new
                {
                    CreatedUtc = DateTime.UtcNow,
                    ProcessId = Environment.ProcessId,
                    ProductVersion = GetCurrentProductVersion()
                });
                WriteUtf8FileDurably(infoPath, info);
            }
            catch (Exception ex)
            {
                LogRecoveryFailure("Scrittura informazioni sessione", ex);
            }
        }

        /// <summary>
        /// ApplicationIdle priority runs the recovery prompt only after the dispatcher has done its
        /// higher-priority pending work for the newly loaded window.
        /// </summary>
        private void MainWindow_ProjectRecoveryLoaded(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(
                new Action(HandleProjectRecoveryStartup),
                DispatcherPriority.ApplicationIdle);
        }

        private void HandleProjectRecoveryStartup()
        {
            // Runs at most once; ApplyProjectRecoveryPreferences also reads this flag and keeps
            // tracking off until startup handling has happened.
            if (_recoveryStartupHandled)
            {
                return;
            }

            _recoveryStartupHandled = true;

            // With recovery off, leftover sessions are neither offered nor deleted; only the
            // laser-job recovery check still runs.
            if (!IsProjectRecoveryEnabled)
            {
                _recoveryTrackingEnabled = false;
                HandleInterruptedLaserJobRecoveryStartup();
                return;
            }

            bool recoveryWasAccepted = false;
            try
            {
                RecoveryCandidate candidate = FindNewestValidRecoveryCandidate(out bool foundDamagedSnapshots);
                if (candidate != null)
                {
                    // The original path only names the project in the prompt; an unsaved project
                    // has no path.
                    string projectName = string.IsNullOrWhiteSpace(candidate.Envelope.OriginalProjectPath)
                        ? "Progetto non ancora salvato"
                        : Path.GetFileName(candidate.Envelope.OriginalProjectPath);

                    string timestamp = candidate.Envelope.SavedAtUtc
                        .ToLocalTime()
                        .ToString("dd/MM/yyyy HH:mm:ss");

                    MessageBoxResult result = MessageBox.Show(
                        this,
                        "Mitania non è stato chiuso correttamente.\n\n" +
                        $"È disponibile una copia automatica del {timestamp}.\n" +
                        $"Progetto: {projectName}\n\n" +
                        "Sì = recupera il lavoro\n" +
                        "No = scarta la copia e apri normalmente",
                        "Recupero progetto",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning,
                        MessageBoxResult.Yes);

                    // Suppression makes MarkProjectChangedForRecovery ignore the change
                    // notifications raised while the recovered project is loaded, so loading
                    // neither counts as an edit nor starts a snapshot.
                    if (result == MessageBoxResult.Yes)
                    {
                        _suppressRecoveryTracking = true;
                        NormalizeRecoveredProjectData(candidate.Envelope.Project);
                        LoadWorkspaceProject(candidate.Envelope.Project);
                        // Clearing the file path makes the next Save open the Save As dialog, so
                        // the recovered copy never silently overwrites the original; the original
                        // path is kept only for the title and the suggested file name.
                        _currentProjectFilePath = null;
                        _recoveredOriginalProjectPath = candidate.Envelope.OriginalProjectPath;
                        _projectWasRecovered = true;
                        UpdateWindowTitle();
                        UpdateStatus("Progetto recuperato. Salvalo con nome per conservarlo definitivamente.");
                        recoveryWasAccepted = true;

                        // Old sessions are deleted only once the recovered data has a copy in this
                        // session; if seeding fails, the flag keeps them on disk for now so the
                        // only copy is not lost.
                        if (SeedCurrentSessionFromRecoveredSnapshot(candidate.Envelope))
                        {
                            DeleteStaleRecoverySessions();
                        }
                        else
                        {
                            _deleteStaleRecoverySessionsAfterNextSnapshot = true;
                        }
                    }
                    else
                    {
                        // Declining discards every leftover session, including the copy that was
                        // just offered.
                        DeleteStaleRecoverySessions();
                    }
                }
                else if (foundDamagedSnapshots)
                {
                    MessageBox.Show(
                        this,
                        "Sono state trovate copie automatiche incomplete o danneggiate, ma nessuna era utilizzabile.",
                        "Recupero progetto",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    // Unusable copies are removed after the warning so they are not reported again
                    // at the next start.
                    DeleteStaleRecoverySessions();
                }
                else
                {
                    DeleteStaleRecoverySessions();
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and startup continues with an empty or partly loaded
                // workspace rather than stopping the application.
                LogRecoveryFailure("Recupero all'avvio", ex);
            }
            finally
            {
                // Tracking is enabled again whether recovery succeeded, was declined or failed.
                _suppressRecoveryTracking = false;
                _recoveryTrackingEnabled = IsProjectRecoveryEnabled;
            }

            // Runs after the finally block, so suppression is off: the recovered project counts as
            // unsaved, the safe marker is removed and a snapshot is scheduled in this session.
            if (recoveryWasAccepted)
            {
                MarkProjectChangedForRecovery();
            }

            HandleInterruptedLaserJobRecoveryStartup();
        }

        /// <summary>
        /// Copies the recovered envelope into the current session as a normal .vfrecovery file and
        /// returns true only after it has been moved into place and the session pruned; any failure
        /// is logged and gives false.
        /// </summary>
        private bool SeedCurrentSessionFromRecoveredSnapshot(RecoveryEnvelope envelope)
        {
            string? sessionDirectory = _currentRecoverySessionDirectory;
            if (string.IsNullOrWhiteSpace(sessionDirectory))
            {
                return false;
            }

            string? temporaryPath = null;

            try
            {
                Directory.CreateDirectory(sessionDirectory);

                // The name ends in .vfrecovery, so the seed is found by the startup scan and
                // counted by pruning exactly like an autosave.
                string finalPath = Path.Combine(
                    sessionDirectory,
                    $"recovered_seed_{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}.vfrecovery");

                temporaryPath = finalPath + ".tmp";

                var options = new JsonSerializerOptions
                {
                    WriteIndented = false
                };

                string json = JsonSerializer.Serialize(envelope, options);
                WriteUtf8FileDurably(temporaryPath, json);
                // The move does not overwrite; an existing file with the same name throws and the
                // method returns false.
                File.Move(temporaryPath, finalPath);
                // After a successful move the temporary file no longer exists, so the finally
                // block is given nothing to delete.
                temporaryPath = null;

                PruneRecoverySnapshots(sessionDirectory);
                return true;
            }
            catch (Exception ex)
            {
                LogRecoveryFailure("Protezione iniziale del progetto recuperato", ex);
                return false;
            }
            finally
            {
                TryDeleteRecoveryFile(temporaryPath);
            }
        }

        /// <summary>
        /// Gathers snapshots from every leftover session, tries them from newest to oldest and
        /// returns the first one that parses with a project and a positive format version;
        /// foundDamagedSnapshots reports whether any newer file was unreadable or incomplete.
        /// </summary>
        private RecoveryCandidate FindNewestValidRecoveryCandidate(out bool foundDamagedSnapshots)
        {
            foundDamagedSnapshots = false;

            var files = new List<(string SessionDirectory, string SnapshotPath, DateTime LastWriteUtc)>();

            foreach (string sessionDirectory in _staleRecoverySessionDirectories)
            {
                // A session holding state.safe was saved or closed normally, so its copies are
                // never offered.
                if (!Directory.Exists(sessionDirectory) ||
                    File.Exists(Path.Combine(sessionDirectory, "state.safe")))
                {
                    continue;
                }

                foreach (string snapshotPath in Directory.EnumerateFiles(
                    sessionDirectory,
                    "*.vfrecovery",
                    SearchOption.TopDirectoryOnly))
                {
                    DateTime lastWriteUtc;
                    try
                    {
                        lastWriteUtc = File.GetLastWriteTimeUtc(snapshotPath);
                    }
                    catch
                    {
                        // A file whose time cannot be read sorts as oldest and is tried last.
                        lastWriteUtc = DateTime.MinValue;
                    }

                    files.Add((sessionDirectory, snapshotPath, lastWriteUtc));
                }
            }

            // Case-insensitive names let files written with different property casing still parse.
            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            foreach (var file in files.OrderByDescending(item => item.LastWriteUtc))
            {
                try
                {
                    string json = File.ReadAllText(file.SnapshotPath, Encoding.UTF8);
                    RecoveryEnvelope? envelope = JsonSerializer.Deserialize<RecoveryEnvelope>(json, jsonOptions);

                    // A file that parses but lacks the project or has a format version of zero or
                    // less counts as damaged, and the search moves on to the next older copy.
                    if (envelope?.Project == null || envelope.FormatVersion <= 0)
                    {
                        foundDamagedSnapshots = true;
                        continue;
                    }

                    // The search stops at the first usable copy, so damaged files older than it
                    // are never read or reported.
                    return new RecoveryCandidate
                    {
                        SnapshotPath = file.SnapshotPath,
                        SessionDirectory = file.SessionDirectory,
                        Envelope = envelope
                    };
                }
                catch (Exception ex)
                {
                    // Read and parse errors are logged and the search continues with the next
                    // older file.
                    foundDamagedSnapshots = true;
                    LogRecoveryFailure($"Lettura copia {Path.GetFileName(file.SnapshotPath)}", ex);
                }
            }

            return null;
        }

        /// <summary>
        /// Replaces missing lists and the assembly guide with empty ones, so LoadWorkspaceProject
        /// can loop over Items and Measurements and restore the guide without null checks even when
        /// a snapshot omitted them.
        /// </summary>
        private static void NormalizeRecoveredProjectData(WorkspaceProjectData project)
        {
            project.Layers ??= new List<WorkspaceLayerData>();
            project.Items ??= new List<WorkspaceItemData>();
            project.VirtualSheets ??= new List<WorkspaceVirtualSheetData>();
            project.VirtualSheetFloatingItems ??= new List<WorkspaceItemData>();
            project.Measurements ??= new List<PinnedMeasurementData>();
            project.AssemblyGuide ??= new AssemblyGuideProjectData();
            project.AssemblyGuide.Pairs ??= new List<AssemblyGuidePairData>();
        }

        private void MarkProjectChangedForRecovery()
        {
            // While suppressed, the change is fully ignored, including the unsaved-changes flag.
            if (_suppressRecoveryTracking)
            {
                return;
            }

            // The unsaved flag is set even when recovery is off, because saving and closing rely
            // on it independently of snapshots.
            _projectHasUnsavedChanges = true;

            if (!IsProjectRecoveryEnabled ||
                !_recoveryTrackingEnabled ||
                string.IsNullOrWhiteSpace(_currentRecoverySessionDirectory))
            {
                return;
            }

            // The first real user edit after a normal startup/import invalidates the safe marker.
            // Removing it makes a subsequent crash recoverable.
            if (_currentSessionSafeMarkerPresent)
            {
                RemoveCurrentSessionSafeMarker();
            }

            // Read before it is overwritten, so the maximum timer starts only on the first change
            // of a new batch.
            bool alreadyPending = _recoveryWritePending;
            _recoveryLastChangeUtc = DateTime.UtcNow;
            // The counter is incremented atomically because TryWriteRecoverySnapshotAsync compares
            // it with Volatile reads to detect edits made during a write.
            Interlocked.Increment(ref _recoveryChangeVersion);
            _recoveryWritePending = true;

            // The idle timer is not restarted on every edit; when it fires, the tick measures the
            // time since the last change and re-arms itself for the remainder.
            if (_recoveryIdleTimer != null && !_recoveryIdleTimer.IsEnabled)
            {
                RestartRecoveryIdleTimer(GetRecoveryIdleDelay());
            }

            // Later edits do not push the maximum timer back, so continuous editing still gets a
            // snapshot once the maximum interval after the first change has passed.
            if (!alreadyPending)
            {
                RestartRecoveryMaximumTimer(GetRecoveryMaximumInterval());
            }
        }

        /// <summary>
        /// Stop, set, start resets the countdown to the full new interval; before the timer exists
        /// this does nothing.
        /// </summary>
        private void RestartRecoveryIdleTimer(TimeSpan interval)
        {
            if (_recoveryIdleTimer == null)
            {
                return;
            }

            _recoveryIdleTimer.Stop();
            _recoveryIdleTimer.Interval = interval;
            _recoveryIdleTimer.Start();
        }

        private void RestartRecoveryMaximumTimer(TimeSpan interval)
        {
            if (_recoveryMaximumTimer == null)
            {
                return;
            }

            _recoveryMaximumTimer.Stop();
            _recoveryMaximumTimer.Interval = interval;
            _recoveryMaximumTimer.Start();
        }

        /// <summary>
        /// The timer is one-shot: it stops itself and is re-armed explicitly by each branch that
        /// needs another try.
        /// </summary>
        private async void RecoveryIdleTimer_Tick(object? sender, EventArgs e)
        {
            _recoveryIdleTimer?.Stop();

            if (!_recoveryWritePending)
            {
                return;
            }

            // Snapshots wait while a drag, a creation, a trace or an engrave is in progress,
            // checking again after the retry delay.
            if (IsProjectInteractionActiveForRecovery())
            {
                RestartRecoveryIdleTimer(RecoveryInteractionRetryDelay);
                return;
            }

            // MinValue means no change time is recorded, which is treated as fully idle.
            TimeSpan idleElapsed = _recoveryLastChangeUtc == DateTime.MinValue
                ? GetRecoveryIdleDelay()
                : DateTime.UtcNow - _recoveryLastChangeUtc;

            TimeSpan requiredDelay = GetRecoveryIdleDelay();
            // For example, with a 3 s idle delay and a last change 1.2 s ago the timer is re-armed
            // for 1.8 s; a remainder below 100 ms is raised to 100 ms.
            if (idleElapsed < requiredDelay)
            {
                TimeSpan remaining = requiredDelay - idleElapsed;
                RestartRecoveryIdleTimer(remaining < TimeSpan.FromMilliseconds(100)
                    ? TimeSpan.FromMilliseconds(100)
                    : remaining);
                return;
            }

            // A write from the idle path closes the batch only if no edit arrived during it or the
            // maximum interval has run out.
            await TryWriteRecoverySnapshotAsync(false);
        }

        private async void RecoveryMaximumTimer_Tick(object? sender, EventArgs e)
        {
            _recoveryMaximumTimer?.Stop();

            // A tick after tracking was turned off or after the batch was already written does
            // nothing.
            if (!_recoveryWritePending || !_recoveryTrackingEnabled)
            {
                return;
            }

            // Forced, so this write closes the batch even if edits arrive while it runs, and the
            // next edit starts a new maximum countdown.
            await TryWriteRecoverySnapshotAsync(true);
        }

        /// <summary>
        /// True while any unfinished interaction or long operation on the workspace is under way;
        /// every snapshot path checks it and postpones instead of writing.
        /// </summary>
        private bool IsProjectInteractionActiveForRecovery()
        {
            return _interactionMode != WorkspaceInteractionMode.None ||
                   _creationItem != null ||
                   _activeLinePathItem != null ||
                   _draggedPinnedMeasurement != null ||
                   _imageTraceInProgress ||
                   _rasterEngraveInProgress;
        }

        private async Task TryWriteRecoverySnapshotAsync(bool force)
        {
            // If the gate is held by another write or by cleanup, this attempt retries later
            // instead of queuing behind it.
            if (_recoveryWriteGate.CurrentCount == 0)
            {
                if (_recoveryWritePending)
                {
                    RestartRecoveryIdleTimer(RecoveryInteractionRetryDelay);
                }
                return;
            }

            await _recoveryWriteGate.WaitAsync();
            try
            {
                // Checked again after the gate is taken, because a save, open, shutdown or
                // preference change may have cleared the pending write meanwhile.
                if (!_recoveryWritePending || string.IsNullOrWhiteSpace(_currentRecoverySessionDirectory) || !_recoveryTrackingEnabled)
                {
                    return;
                }

                if (IsProjectInteractionActiveForRecovery())
                {
                    RestartRecoveryIdleTimer(RecoveryInteractionRetryDelay);
                    return;
                }

                // The change counter is read before capture, so edits made from here on leave it
                // higher than the value stored in the envelope.
                long changeVersionAtSave = Volatile.Read(ref _recoveryChangeVersion);

                long captureStartedTicks = Stopwatch.GetTimestamp();
                var onCanvas = new List<WorkspaceItemData>();
                var floating = new List<WorkspaceItemData>();

                // The item data is taken through the dispatcher at Background priority; the out
                // parameters replace the two empty lists created above.
                await Dispatcher.InvokeAsync(
                    () => CaptureRecoverySnapshotData(out onCanvas, out floating),
                    DispatcherPriority.Background);

                // For example, a 2 s capture gives 40 s, so the preference wins if it is longer; a
                // 45 s capture gives 900 s, which is cut to 600 s.
                TimeSpan captureElapsed = Stopwatch.GetElapsedTime(captureStartedTicks);
                TimeSpan maximumSnapshotCaptureDuration =
                    GetRecoveryMaximumIntervalForCaptureDuration(captureElapsed);

                // Version 4 is written; reading only requires a version above zero. An unsaved
                // recovered project keeps pointing to the path it was recovered from.
                RecoveryEnvelope envelope = new RecoveryEnvelope
                {
                    FormatVersion = 4,
                    SavedAtUtc = DateTime.UtcNow,
                    ChangeVersion = changeVersionAtSave,
                    ApplicationVersion = GetCurrentProductVersion(),
                    OriginalProjectPath = string.IsNullOrWhiteSpace(_currentProjectFilePath)
                        ? _recoveredOriginalProjectPath
                        : _currentProjectFilePath,
                    Project = CaptureRecoveryProjectData(onCanvas, floating)
                };

                // The writer returns null when the epoch changed during the write; then the
                // pending state is left as the save, open or shutdown that changed it set it.
                string result = await WriteRecoverySnapshotAsync(envelope);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    // The batch is closed when the write was forced, the maximum interval has
                    // passed, or no edit happened since the change counter was read.
                    if (force || IsRecoveryMaximumDue(maximumSnapshotCaptureDuration) ||
                        Volatile.Read(ref _recoveryChangeVersion) == changeVersionAtSave)
                    {
                        _recoveryWritePending = false;
                        _recoveryLastChangeUtc = DateTime.MinValue;
                        _recoveryIdleTimer?.Stop();
                        _recoveryMaximumTimer?.Stop();
                    }
                    else
                    {
                        // Edits arrived during the write, so both timers run again, with the
                        // maximum interval stretched for a slow capture.
                        _recoveryWritePending = true;
                        RestartRecoveryIdleTimer(GetRecoveryIdleDelay());
                        RestartRecoveryMaximumTimer(maximumSnapshotCaptureDuration);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed snapshot must preserve the unsaved protection and try again soon.
                _recoveryWritePending = true;
                RestartRecoveryIdleTimer(RecoveryInteractionRetryDelay);
                LogRecoveryFailure("Scrittura copia automatica", ex);
            }
            finally
            {
                // Released on every path, including early returns inside the try, so later writes
                // and cleanup are not blocked.
                _recoveryWriteGate.Release();
            }
        }

        /// <summary>
        /// Takes the item data on the UI thread; the project around it is built afterwards.
        /// </summary>
        private void CaptureRecoverySnapshotData(out List<WorkspaceItemData> onCanvas, out List<WorkspaceItemData> floating)
        {
            // Converts every canvas item to its serializable form.
            onCanvas = _workspaceItems.Select(WorkspaceItemData.FromWorkspaceItem).ToList();
            floating = CreateSerializableVirtualWorkspaceFloatingItemData();
        }

        /// <summary>
        /// Builds the rest of the project with CreateWorkspaceProjectData, then substitutes the
        /// item lists taken during capture so both come from the same moment.
        /// </summary>
        private WorkspaceProjectData CaptureRecoveryProjectData(List<WorkspaceItemData> onCanvas, List<WorkspaceItemData> floating)
        {
            WorkspaceProjectData project = CreateWorkspaceProjectData();
            project.Items = onCanvas;
            project.VirtualSheetFloatingItems = floating;
            return project;
        }

        /// <summary>
        /// A slow capture stretches the maximum interval, so capturing takes at most about 5 % of
        /// the time. The result stays within the 600 s cap of the preference.
        /// </summary>
        private TimeSpan GetRecoveryMaximumIntervalForCaptureDuration(TimeSpan captureElapsed)
        {
            // For example, a 120 s preference and a 10 s capture give max(120, 200) = 200 s; a 40
            // s capture gives 800 s, capped to 600 s.
            return TimeSpan.FromSeconds(Math.Min(600, Math.Max(GetRecoveryMaximumInterval().TotalSeconds, captureElapsed.TotalSeconds * 20)));
        }

        /// <summary>
        /// The maximum timer runs from the first change of a pending batch, so once it has stopped
        /// its interval has passed. Without the timer, a last change older than the interval is due.
        /// </summary>
        private bool IsRecoveryMaximumDue(TimeSpan maximumInterval)
        {
            if (_recoveryMaximumTimer != null)
            {
                return !_recoveryMaximumTimer.IsEnabled;
            }

            // For example, with a 300 s interval and the last change 310 s ago the batch is due.
            return _recoveryLastChangeUtc != DateTime.MinValue && DateTime.UtcNow - _recoveryLastChangeUtc >= maximumInterval;
        }

        /// <summary>
        /// Writes the envelope on the thread pool. Session directory and epoch are taken now, so a
        /// session reset during the write discards the file and gives null.
        /// </summary>
        private Task<string> WriteRecoverySnapshotAsync(RecoveryEnvelope envelope)
        {
            RecoverySnapshotWriter writer = new()
            {
                owner = this,
                sessionDirectory = _currentRecoverySessionDirectory,
                envelope = envelope,
                capturedEpoch = Volatile.Read(ref _recoveryEpoch)
            };
            // The snapshot path comes back to the awaiting caller, or null when the write was
            // discarded.
            return Task.Run(writer.Write);
        }

        /// <summary>
        /// Serializes the envelope to a temporary file, checks the epoch and only then moves it to
        /// its final name and prunes older copies.
        /// </summary>
        private string WriteRecoverySnapshotCore(
            string sessionDirectory,
            RecoveryEnvelope envelope,
            long capturedEpoch)
        {
            Directory.CreateDirectory(sessionDirectory);

            // Millisecond time plus change version, e.g.
            // autosave_20240101_120000_123_42.vfrecovery, keeps names unique between writes in the
            // same session.
            string stamp = envelope.SavedAtUtc.ToString("yyyyMMdd_HHmmss_fff");
            string finalPath = Path.Combine(
                sessionDirectory,
                $"autosave_{stamp}_{envelope.ChangeVersion}.vfrecovery");

            // The .tmp suffix keeps an unfinished file out of every *.vfrecovery scan and prune.
            string temporaryPath = finalPath + ".tmp";

            try
            {
                var options = new JsonSerializerOptions
                {
                    WriteIndented = false
                };

                string json = JsonSerializer.Serialize(envelope, options);
                WriteUtf8FileDurably(temporaryPath, json);

                // A manual save can invalidate this worker while it is serializing or writing.
                // Discard the untrusted temporary file instead of publishing a snapshot whose
                // versions can collide with the next committed recovery point.
                if (capturedEpoch != Volatile.Read(ref _recoveryEpoch))
                {
                    TryDeleteRecoveryFile(temporaryPath);
                    return null;
                }

                // The move does not overwrite, so an existing file with the same name throws and
                // the exception goes to the caller.
                File.Move(temporaryPath, finalPath, false);

                // Pruning runs only after the new file is in place, so the newest copy is never
                // the one removed.
                PruneRecoverySnapshots(sessionDirectory);

                return finalPath;
            }
            finally
            {
                // After a successful move this finds nothing; on a failure or a discard it removes
                // the partial file.
                TryDeleteRecoveryFile(temporaryPath);
            }
        }

        /// <summary>
        /// Keeps the newest files by last write time up to the count from GetRecoveryCopiesToKeep,
        /// seed files included, and deletes the rest; a count of zero deletes them all.
        /// </summary>
        private void PruneRecoverySnapshots(string sessionDirectory)
        {
            var all = Directory
                .EnumerateFiles(sessionDirectory, "*.vfrecovery", SearchOption.TopDirectoryOnly)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .ToList();

            foreach (string stale in all.Skip(GetRecoveryCopiesToKeep()))
            {
                TryDeleteRecoveryFile(stale);
            }
        }

        /// <summary>
        /// Writes UTF-8 without a byte order mark to a new or truncated file and returns only after
        /// the data has been flushed to disk.
        /// </summary>
        private static void WriteUtf8FileDurably(string path, string content)
        {
            string? directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            using var stream = new FileStream(
                path,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024,
                options: FileOptions.WriteThrough);

            // leaveOpen lets the stream outlive the writer, so the flush to disk below runs on a
            // stream that is still open.
            using var writer = new StreamWriter(stream, new UTF8Encoding(false), 64 * 1024, leaveOpen: true);
            writer.Write(content);
            // The writer's buffer must be emptied into the stream first, or the disk flush would
            // miss its last part.
            writer.Flush();

            // Data must reach disk before the caller publishes this snapshot.
            stream.Flush(flushToDisk: true);
        }

        /// <summary>
        /// Replaces a file so that either the old or the new content stays at the target: the
        /// content is written durably beside it under a hidden, GUID-named temporary file and then
        /// swapped in.
        /// </summary>
        private static void WriteTextFileAtomically(string targetPath, string content)
        {
            string fullTargetPath = Path.GetFullPath(targetPath);
            string? directory = Path.GetDirectoryName(fullTargetPath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new InvalidOperationException("La cartella di destinazione non è valida.");
            }

            Directory.CreateDirectory(directory);

            string targetName = Path.GetFileName(fullTargetPath);
            // Temporary and backup files sit in the target folder, so replace and move stay on the
            // same volume, and the GUID keeps concurrent saves apart.
            string temporaryPath = Path.Combine(
                directory,
                "." + targetName + "." + Guid.NewGuid().ToString("N") + ".tmp");
            string backupPath = Path.Combine(
                directory,
                "." + targetName + "." + Guid.NewGuid().ToString("N") + ".bak");

            try
            {
                WriteUtf8FileDurably(temporaryPath, content);

                if (File.Exists(fullTargetPath))
                {
                    try
                    {
                        // File.Replace swaps in the new file and keeps the old one as a backup,
                        // which is deleted once the swap worked.
                        File.Replace(temporaryPath, fullTargetPath, backupPath, true);
                        TryDeleteRecoveryFile(backupPath);
                    }
                    catch (PlatformNotSupportedException) when (File.Exists(temporaryPath))
                    {
                        File.Move(temporaryPath, fullTargetPath, true);
                    }
                    catch (IOException) when (File.Exists(temporaryPath))
                    {
                        File.Move(temporaryPath, fullTargetPath, true);
                    }
                }
                else
                {
                    // With no existing target, a plain move suffices; it throws if a file appeared
                    // there in the meantime.
                    File.Move(temporaryPath, fullTargetPath);
                }
            }
            finally
            {
                // Both leftovers are removed whatever happened; after success they no longer
                // exist.
                TryDeleteRecoveryFile(temporaryPath);
                TryDeleteRecoveryFile(backupPath);
            }
        }

        /// <summary>
        /// After a manual save the saved file supersedes all recovery copies, so leftover sessions
        /// are deleted and this session is marked safe with its copies removed in the background.
        /// </summary>
        private void NotifyManualProjectSaveCompleted()
        {
            _projectHasUnsavedChanges = false;
            _projectWasRecovered = false;
            _recoveredOriginalProjectPath = null;
            DeleteStaleRecoverySessions();
            _deleteStaleRecoverySessionsAfterNextSnapshot = false;
            InvalidateCurrentRecoverySnapshots(false);
        }

        /// <summary>
        /// Unlike a save, opening or resetting keeps leftover sessions, so copies not yet offered
        /// are not lost.
        /// </summary>
        private void NotifyProjectOpenedOrResetForRecovery()
        {
            _projectHasUnsavedChanges = false;
            _projectWasRecovered = false;
            _recoveredOriginalProjectPath = null;
            InvalidateCurrentRecoverySnapshots(false);
        }

        /// <summary>
        /// Discards the current session's copies: bumps the epoch, writes the safe marker, ends the
        /// pending batch and deletes the snapshot files either here with a 3 s gate wait or on the
        /// thread pool after the gate is free.
        /// </summary>
        private void InvalidateCurrentRecoverySnapshots(bool deleteSynchronously)
        {
            // Cancel any background snapshot that was captured before this manual save/open.
            // The worker checks this monotonic token before moving its temporary file into place.
            Interlocked.Increment(ref _recoveryEpoch);
            // The marker is written before deletion, so if the deletion is cut short the next
            // startup still skips this session.
            WriteCurrentSessionSafeMarker();

            _recoveryWritePending = false;
            _recoveryLastChangeUtc = DateTime.MinValue;
            _recoveryIdleTimer?.Stop();
            _recoveryMaximumTimer?.Stop();

            if (deleteSynchronously)
            {
                bool gateAcquired = false;

                try
                {
                    // If the gate is not free within 3 s, nothing is deleted here; the epoch bump
                    // still stops the running write from publishing.
                    gateAcquired = _recoveryWriteGate.Wait(TimeSpan.FromSeconds(3));

                    if (gateAcquired)
                    {
                        DeleteCurrentSessionSnapshots();
                    }
                }
                catch (Exception ex)
                {
                    LogRecoveryFailure("Pulizia copie automatiche", ex);
                }
                finally
                {
                    if (gateAcquired)
                    {
                        _recoveryWriteGate.Release();
                    }
                }

                return;
            }

            // The background task waits for the gate with no time limit, so it runs after any
            // write already in progress has finished.
            _ = Task.Run(async () =>
            {
                await _recoveryWriteGate.WaitAsync();
                try
                {
                    DeleteCurrentSessionSnapshots();
                }
                catch (Exception ex)
                {
                    LogRecoveryFailure("Pulizia copie automatiche", ex);
                }
                finally
                {
                    _recoveryWriteGate.Release();
                }
            });
        }

        /// <summary>
        /// Null when there is no session folder, which makes writing and removing the marker
        /// no-ops.
        /// </summary>
        private string? GetCurrentSessionSafeMarkerPath()
        {
            return string.IsNullOrWhiteSpace(_currentRecoverySessionDirectory)
                ? null
                : Path.Combine(_currentRecoverySessionDirectory, "state.safe");
        }

        /// <summary>
        /// Only the marker's presence matters to the startup scan; its content is a round-trip UTC
        /// timestamp. The flag is set only after a successful write.
        /// </summary>
        private void WriteCurrentSessionSafeMarker()
        {
            string? markerPath = GetCurrentSessionSafeMarkerPath();
            if (string.IsNullOrWhiteSpace(markerPath))
            {
                return;
            }

            try
            {
                WriteUtf8FileDurably(markerPath, DateTime.UtcNow.ToString("O"));
                _currentSessionSafeMarkerPresent = true;
            }
            catch (Exception ex)
            {
                LogRecoveryFailure("Scrittura stato progetto al sicuro", ex);
            }
        }

        /// <summary>
        /// The flag is recomputed from the disk, so a failed delete leaves it true and the next
        /// edit tries again.
        /// </summary>
        private void RemoveCurrentSessionSafeMarker()
        {
            string? markerPath = GetCurrentSessionSafeMarkerPath();
            TryDeleteRecoveryFile(markerPath);
            _currentSessionSafeMarkerPresent = !string.IsNullOrWhiteSpace(markerPath) && File.Exists(markerPath);
        }

        /// <summary>
        /// Deletes the snapshot files and leftover temporary files of this session; the lock, info
        /// and marker files stay.
        /// </summary>
        private void DeleteCurrentSessionSnapshots()
        {
            string? path = _currentRecoverySessionDirectory;
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                return;
            }

            foreach (string file in Directory.EnumerateFiles(path, "*.vfrecovery", SearchOption.TopDirectoryOnly))
            {
                TryDeleteRecoveryFile(file);
            }

            foreach (string file in Directory.EnumerateFiles(path, "*.tmp", SearchOption.TopDirectoryOnly))
            {
                TryDeleteRecoveryFile(file);
            }
        }

        private void DeleteStaleRecoverySessions()
        {
            // A copy of the list is walked; the list is cleared even when a folder could not be
            // deleted, which leaves that folder on disk but no longer tracked.
            foreach (string directory in _staleRecoverySessionDirectories.ToList())
            {
                TryDeleteDirectory(directory);
            }

            _staleRecoverySessionDirectories.Clear();
        }

        /// <summary>
        /// Applies changed recovery settings to the timers and recomputes tracking; turning
        /// recovery off also drops the pending batch.
        /// </summary>
        private void ApplyProjectRecoveryPreferences()
        {
            if (_recoveryIdleTimer != null)
            {
                _recoveryIdleTimer.Interval = GetRecoveryIdleDelay();
            }

            if (_recoveryMaximumTimer != null)
            {
                _recoveryMaximumTimer.Interval = GetRecoveryMaximumInterval();
            }

            // Tracking stays off until startup handling has run, even if recovery is turned on
            // before then.
            _recoveryTrackingEnabled = IsProjectRecoveryEnabled && _recoveryStartupHandled;

            if (!_recoveryTrackingEnabled)
            {
                _recoveryIdleTimer?.Stop();
                _recoveryMaximumTimer?.Stop();
                _recoveryWritePending = false;
            }
        }

        /// <summary>
        /// Ends the session on a normal exit: stops tracking and timers, cancels any running write,
        /// marks the session safe, then deletes its copies and folder if the gate is obtained
        /// within 5 s.
        /// </summary>
        private void CompleteNormalProjectRecoveryShutdown()
        {
            _recoveryTrackingEnabled = false;
            _recoveryIdleTimer?.Stop();
            _recoveryMaximumTimer?.Stop();
            Interlocked.Increment(ref _recoveryEpoch);
            // The marker is written before any deletion, so a folder left behind is skipped by the
            // next startup scan.
            WriteCurrentSessionSafeMarker();
            _recoveryWritePending = false;

            bool gateAcquired = false;

            try
            {
                gateAcquired = _recoveryWriteGate.Wait(TimeSpan.FromSeconds(5));

                if (gateAcquired)
                {
                    DeleteCurrentSessionSnapshots();
                }

                // The lock file inside the folder is held open with FileShare.None, so it is
                // closed before the folder is deleted.
                _recoverySessionLockStream?.Dispose();
                _recoverySessionLockStream = null;

                // Without the gate a write may still be using the folder, so it is left in place,
                // marked safe.
                if (gateAcquired && !string.IsNullOrWhiteSpace(_currentRecoverySessionDirectory))
                {
                    TryDeleteDirectory(_currentRecoverySessionDirectory);
                }
            }
            catch (Exception ex)
            {
                LogRecoveryFailure("Chiusura sessione di recupero", ex);
            }
            finally
            {
                if (gateAcquired)
                {
                    _recoveryWriteGate.Release();
                }
            }
        }

        /// <summary>
        /// Suggests a name in order: the current file, the opened external file with .lfproj, the
        /// recovered original with a suffix, then a fixed name; e.g. an opened Box.lbrn2 gives
        /// Box.lfproj and a recovered Box.lfproj gives Box_recuperato.lfproj.
        /// </summary>
        private string GetDefaultProjectSaveFileName()
        {
            if (!string.IsNullOrWhiteSpace(_currentProjectFilePath))
            {
                return Path.GetFileName(_currentProjectFilePath);
            }

            if (!string.IsNullOrWhiteSpace(_openedExternalProjectSourcePath))
            {
                return Path.GetFileNameWithoutExtension(_openedExternalProjectSourcePath) + ".lfproj";
            }

            if (!string.IsNullOrWhiteSpace(_recoveredOriginalProjectPath))
            {
                return Path.GetFileNameWithoutExtension(_recoveredOriginalProjectPath) + "_recuperato.lfproj";
            }

            return _projectWasRecovered ? "Progetto_recuperato.lfproj" : "Progetto1.lfproj";
        }

        /// <summary>
        /// Deletes a file if it exists and swallows every error; null or blank paths are ignored.
        /// </summary>
        private static void TryDeleteRecoveryFile(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // Recovery cleanup must never interrupt design work or a normal shutdown.
            }
        }

        /// <summary>
        /// Deletes a folder with its contents if it exists and swallows every error.
        /// </summary>
        private static void TryDeleteDirectory(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch
            {
                // Locked old session folders are left in place.
            }
        }

        /// <summary>
        /// Appends the operation name and the full exception text to recovery.log under the local
        /// application data folder, or under the temp folder when that folder is unavailable; it
        /// never throws.
        /// </summary>
        private void LogRecoveryFailure(string operation, Exception ex)
        {
            try
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(root))
                {
                    root = Path.GetTempPath();
                }

                string directory = Path.Combine(root, "Mitania", "Recovery");
                Directory.CreateDirectory(directory);

                string logPath = Path.Combine(directory, "recovery.log");
                File.AppendAllText(
                    logPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {operation}: {ex}" + "\r\n\r\n",
                    Encoding.UTF8);
            }
            catch
            {
                // Logging must not be able to compromise normal operation.
            }
        }

        /// <summary>
        /// Saves to the current file or, when there is none, to a path chosen in the dialog; the
        /// path, recovery state, recent list and title change only after the save succeeds.
        /// </summary>
        private void SaveProject_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureFeatureAvailable(ProductFeature.SaveProject, "Salvataggio progetto"))
            {
                return;
            }

            string? targetPath = _currentProjectFilePath;

            if (string.IsNullOrWhiteSpace(targetPath))
            {
                SaveFileDialog dialog = new SaveFileDialog
                {
                    Title = Loc.T("Salva progetto Mitania"),
                    Filter = "Progetto Mitania|*.lfproj|JSON|*.json|Tutti i file|*.*",
                    DefaultExt = ".lfproj",
                    AddExtension = true,
                    FileName = GetDefaultProjectSaveFileName()
                };
                ApplyRememberedDialogFolder(dialog, FileDialogFolderKind.Project);

                if (dialog.ShowDialog(this) != true)
                {
                    return;
                }

                targetPath = dialog.FileName;
            }

            try
            {
                // A failure here skips every line below, so the previous path and the unsaved
                // state stay as they were and the error is shown.
                SaveWorkspaceProjectToFile(targetPath);
                _currentProjectFilePath = targetPath;
                _openedExternalProjectSourcePath = null;
                NotifyManualProjectSaveCompleted();
                AddRecentProject(targetPath);
                RememberDialogFolder(targetPath, FileDialogFolderKind.Project);
                UpdateWindowTitle();
                UpdateStatus(Loc.F("FinalDynamic.072", $"Progetto salvato: {Path.GetFileName(targetPath)}"));
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Loc.F("Dynamic.077", $"Salvataggio non riuscito.\n{ex.Message}"),
                    "Mitania",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void OpenProject_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = Loc.T("Apri progetto Mitania o esterno"),
                Filter = "Progetti supportati|*.lfproj;*.json;*.lbrn;*.lbrn2|Progetto Mitania|*.lfproj;*.json|Progetto esterno|*.lbrn;*.lbrn2|Tutti i file|*.*",
                Multiselect = false
            };
            ApplyRememberedDialogFolder(dialog, FileDialogFolderKind.Project);

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            // The chosen file, Mitania or external, is passed on with false as the second
            // argument.
            OpenProjectFromPath(dialog.FileName, false);
        }

        /// <summary>
        /// Replaces the whole workspace with the project data: clears items, measurements, undo and
        /// redo history, then restores sheets, items, view, measurements, constraints and assembly
        /// guide in that order.
        /// </summary>
        private void LoadWorkspaceProject(WorkspaceProjectData projectData)
        {
            // Visuals are removed from the canvas before the item list is cleared, since
            // afterwards they could no longer be found.
            foreach (WorkspaceItem workspaceItem in _workspaceItems.ToList())
            {
                if (workspaceItem.Visual != null)
                {
                    WorkspaceCanvas.Children.Remove(workspaceItem.Visual);
                }
            }

            _workspaceItems.Clear();
            ClearPinnedMeasurements(false);
            LoadSerializableLayerData(projectData.Layers);
            _undoStack.Clear();
            _redoStack.Clear();
            SelectItem(null);

            RestoreVirtualWorkspaceSheetsFromProject(
                projectData.VirtualSheets,
                projectData.ActiveVirtualSheetIndex,
                projectData.VirtualSheetFloatingItems);

            // With virtual sheets enabled and present, the items come from the active sheet and
            // projectData.Items is not read.
            if (_virtualWorkspaceSheetsEnabled && _virtualWorkspaceSheets.Count > 0)
            {
                LoadVirtualWorkspaceSheetIntoMainWorkspace(_activeVirtualWorkspaceSheetIndex, false);
            }
            else
            {
                foreach (WorkspaceItemData itemData in projectData.Items)
                {
                    WorkspaceItem item = itemData.ToWorkspaceItem();
                    AddWorkspaceItem(item, true, true);
                }
            }

            // Layer references are normalized only after all items exist, and before the view and
            // measurements are restored.
            NormalizeLayersAndItemReferences();
            LoadQuoteDefaultStyleFromProject(projectData);
            EnsureWorkspaceSurfaceSize();
            WorkspaceTranslateTransform.X = projectData.OffsetX;
            WorkspaceTranslateTransform.Y = projectData.OffsetY;
            // The zoom is clamped and the slider updated without its handler, which would move the
            // pan set just above.
            double loadedZoom = ClampWorkspaceZoomScale(projectData.Zoom);
            WorkspaceScaleTransform.ScaleX = loadedZoom;
            WorkspaceScaleTransform.ScaleY = loadedZoom;
            SetZoomSliderValueSilently(loadedZoom);
            UpdateWorkspaceGridVisualScale();

            foreach (PinnedMeasurementData measurementData in projectData.Measurements)
            {
                AddPinnedMeasurement(measurementData.ToPinnedMeasurement(), false);
            }

            // Constraints are applied after items and measurements exist, each with false for its
            // argument; the measurements are redrawn once afterwards.
            ApplyAllPermanentDistanceConstraints(false);
            ApplyAllPermanentConstructionLineAttachments(false);
            ApplyAllPermanentConstructionGeometricConstraints(false);
            ApplyAllPermanentConstructionParametricConstraints(false);
            ApplyAllPermanentConstructionPoints(false);
            RedrawPinnedMeasurements();
            RestoreAssemblyGuideProjectData(projectData.AssemblyGuide);
            // The pan is clamped last, after the size, zoom and offsets are set.
            ClampWorkspacePan();
            RefreshSelectionVisuals();
        }

        /// <summary>
        /// Re-applies the length and angle constraints of every item that carries one, as after a
        /// load or a restore; the visuals are refreshed only when asked.
        /// </summary>
        private void ApplyAllPermanentConstructionParametricConstraints(bool queueVisualRefresh)
        {
            // Only items holding at least one parametric kind among their geometric constraints
            // are processed.
            foreach (WorkspaceItem item in _workspaceItems.ToList())
            {
                if (item.ConstructionGeometricConstraints.Any(constraint => IsConstructionParametricConstraintKind(constraint.Kind)))
                {
                    ApplyConstructionParametricConstraintsForChangedItem(item);
                }
            }

            UpdateConstructionGeometryUi();
            if (queueVisualRefresh)
            {
                RefreshSelectionVisuals();
                QueueSkiaWorkspaceRenderRefresh();
            }
        }

        /// <summary>
        /// Every zoom value set from a file, the slider or code passes through this clamp.
        /// </summary>
        private static double ClampWorkspaceZoomScale(double scale)
        {
            return Math.Clamp(scale, WorkspaceZoomMinScale, WorkspaceZoomMaxScale);
        }

        /// <summary>
        /// The slider runs on the decimal logarithm of the scale, so each step of 1 is a factor
        /// of ten across the whole zoom range.
        /// </summary>
        private static double ZoomSliderValueFromScale(double scale)
        {
            // For example, a scale of 0.1 gives -1, 1 gives 0 and 10 gives 1.
            return Math.Log10(ClampWorkspaceZoomScale(scale));
        }

        private static double ZoomScaleFromSliderValue(double value)
        {
            // Inverse of ZoomSliderValueFromScale, clamped again so a slider value outside the
            // range still gives a valid scale.
            return ClampWorkspaceZoomScale(Math.Pow(10, value));
        }

        /// <summary>
        /// Moves the zoom slider to a scale set in code without running its handler, which would
        /// apply the zoom a second time.
        /// </summary>
        private void SetZoomSliderValueSilently(double scale)
        {
            if (ZoomSlider == null)
            {
                return;
            }

            ZoomSlider.ValueChanged -= ZoomSlider_ValueChanged;
            try
            {
                ZoomSlider.Value = ZoomSliderValueFromScale(scale);
            }
            finally
            {
                // Reattached in finally, so the slider keeps working even if setting the value
                // throws.
                ZoomSlider.ValueChanged += ZoomSlider_ValueChanged;
            }
        }

        /// <summary>
        /// The canvas point under the viewport centre keeps its place while the slider changes the
        /// scale.
        /// </summary>
        private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The event can fire before the transforms exist, for example while the slider is
            // first initialized.
            if (WorkspaceScaleTransform == null || WorkspaceTranslateTransform == null)
            {
                return;
            }

            Point center = GetWorkspaceViewportCenter();
            Point canvasCenter = ScreenToCanvas(center);
            double scale = ClampWorkspaceZoomScale(ZoomScaleFromSliderValue(e.NewValue));
            WorkspaceScaleTransform.ScaleX = scale;
            WorkspaceScaleTransform.ScaleY = scale;
            // Translate = centre − canvas point × scale; e.g. centre (400, 300), canvas point
            // (100, 50) and scale 2 give (200, 200), and 100 × 2 + 200 = 400 puts the point back
            // under the centre.
            WorkspaceTranslateTransform.X = center.X - canvasCenter.X * scale;
            WorkspaceTranslateTransform.Y = center.Y - canvasCenter.Y * scale;
            UpdateWorkspaceGridVisualScale();
            ClampWorkspacePan();
            UpdateZoomText();
        }

        /// <summary>
        /// Centre of the visible workspace area, in the coordinates of the workspace host.
        /// </summary>
        private Point GetWorkspaceViewportCenter()
        {
            return WorkspaceHostBorder == null
                ? new Point(0, 0)
                : new Point(WorkspaceHostBorder.ActualWidth / 2, WorkspaceHostBorder.ActualHeight / 2);
        }

        /// <summary>
        /// Uses the same order of precedence as GetDefaultProjectSaveFileName and marks external
        /// and recovered projects in the title.
        /// </summary>
        private void UpdateWindowTitle()
        {
            string projectName;

            if (!string.IsNullOrWhiteSpace(_currentProjectFilePath))
            {
                projectName = Path.GetFileNameWithoutExtension(_currentProjectFilePath);
            }
            else if (!string.IsNullOrWhiteSpace(_openedExternalProjectSourcePath))
            {
                projectName = Path.GetFileNameWithoutExtension(_openedExternalProjectSourcePath) + " (progetto esterno)";
            }
            else if (_projectWasRecovered)
            {
                projectName = string.IsNullOrWhiteSpace(_recoveredOriginalProjectPath)
                    ? "Progetto recuperato"
                    : Path.GetFileNameWithoutExtension(_recoveredOriginalProjectPath) + " (recuperato)";
            }
            else
            {
                projectName = "Senza titolo";
            }

            Title = "Mitania - " + projectName;
        }

        /// <summary>
        /// One recovery snapshot file: the project and what is needed to offer and order it.
        /// </summary>
        private sealed class RecoveryEnvelope
        {
            /// <summary>
            /// 4 is written; a file at 0 or below is treated as damaged when read.
            /// </summary>
            public int FormatVersion { get; set; }
            public DateTime SavedAtUtc { get; set; }
            /// <summary>
            /// Value of the change counter when the capture started; it is also part of the file
            /// name.
            /// </summary>
            public long ChangeVersion { get; set; }
            public string? ApplicationVersion { get; set; }
            public string? OriginalProjectPath { get; set; }
            public WorkspaceProjectData? Project { get; set; }
        }

        /// <summary>
        /// A usable snapshot found at startup, with the session folder it came from; the
        /// initializers keep its properties non-null.
        /// </summary>
        private sealed class RecoveryCandidate
        {
            public string SnapshotPath { get; init; } = string.Empty;
            public string SessionDirectory { get; init; } = string.Empty;
            public RecoveryEnvelope Envelope { get; init; } = new();
        }
    }
}
