/*
 * Camera vision and point-and-go interaction for the main window. A burst of calibrated camera
 * frames is warped into workspace coordinates and averaged into one stable frame, which becomes
 * the overlay image and, behind a lock, the latest workspace frame. Sidebar buttons run detection,
 * save an empty-bed reference image with the work-area size it was taken for, or arm center and
 * batch modes that act on the next click on a numbered contour. Preview mouse handlers on the
 * workspace border route clicks and hover either to point-move, which sends the laser to a clicked
 * machine-area point, or to the armed vision mode. Shared flags such as _cameraVisionProcessing,
 * _pointMoveModeEnabled and _pointMoveInFlight block re-entry and keep the job buttons disabled
 * while point-move is on.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Mitania.Localization;
using Mitania.Licensing;
using OpenCvSharp;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Returns a new Mat that the caller owns. It returns null when the camera is not fully
    /// calibrated or when no usable frame arrives within 8 seconds. Any live overlay is stopped
    /// first because this method opens its own CameraFrameSource.
    /// </summary>
    private async Task<Mat?> CaptureStableCameraWorkspaceFrameAsync(int requestedSamples)
    {
        // The config is normalized before it is cloned, so the capture uses a normalized snapshot
        // that later edits made during the awaits cannot change.
        _appConfig.Normalize();
        var configuration = _appConfig.Machine.Camera.Clone();
        var (width, height) = GetConfiguredMachineArea();
        if (!configuration.IsFullyCalibrated)
            return null;

        // Clamped to 1..9, so for example 0 becomes 1 and 12 becomes 9.
        var sampleCount = Math.Clamp(requestedSamples, 1, 9);
        // Passing false stops the live overlay source and timer but keeps the current overlay
        // image on screen while sampling runs.
        StopCameraOverlay(false);
        WorkspaceGridOverlay.SetCameraOverlayOpacity(configuration.OverlayOpacity);
        CameraFrameSource? source = null;
        var workspaceFrames = new List<Mat>(sampleCount);
        try
        {
            source = new CameraFrameSource();
            await source.StartAsync(configuration);
            _cameraOverlayShown = true;
            var startedUtc = DateTime.UtcNow;
            // Warm-up window: frames that arrive in the first 1450 ms (focus and exposure locked)
            // or 700 ms (otherwise) after start are read and thrown away so the camera can settle.
            var notBeforeUtc = startedUtc.AddMilliseconds(configuration.LockFocusAndExposure ? 1450 : 700);
            var deadlineUtc = startedUtc.AddSeconds(8);
            // Starts at -1 so the first frame's sequence never looks like a repeat.
            long lastSequence = -1;

            while (DateTime.UtcNow < deadlineUtc && workspaceFrames.Count < sampleCount)
            {
                // No frame available yet, so poll again after 70 ms.
                if (!source.TryGetLatestFrame(out var rawFrame, out var sequence))
                {
                    await Task.Delay(70);
                    continue;
                }

                // The raw frame is disposed after every pass, whether it was warped or skipped.
                using (rawFrame)
                {
                    // A repeated sequence means the source has no new frame yet. Adding it again
                    // would count one frame twice in the average.
                    if (sequence == lastSequence || DateTime.UtcNow < notBeforeUtc)
                    {
                        await Task.Delay(70);
                        continue;
                    }

                    lastSequence = sequence;
                    // The warp runs off the UI thread. The warped Mat belongs to workspaceFrames
                    // and is disposed in the finally block.
                    var warpedFrame = await Task.Run(() => CameraCalibrationEngine.BuildWorkspaceOverlay(rawFrame, configuration, width, height));
                    workspaceFrames.Add(warpedFrame);
                }

                // The pause spreads the samples over time instead of taking back-to-back frames.
                await Task.Delay(55);
            }

            // No sample was collected before the deadline, so the source's last error is shown if
            // it has one.
            if (workspaceFrames.Count == 0)
            {
                if (!string.IsNullOrWhiteSpace(source.LastError))
                    UpdateStatus(source.LastError);
                return null;
            }

            // The average is a new Mat that does not depend on the samples, so disposing the
            // samples in finally leaves the result intact.
            var stableFrame = await Task.Run(() => AverageCameraWorkspaceFrames(workspaceFrames));
            var overlayBitmap = await Task.Run(() => CameraCalibrationEngine.ToSkBitmap(stableFrame));
            WorkspaceGridOverlay.SetCameraOverlay(overlayBitmap, configuration.OverlayOpacity);
            // A clone is stored so the caller can dispose stableFrame, as the background capture
            // does with using, without disposing the stored latest frame.
            ReplaceLatestCameraWorkspaceFrame(stableFrame.Clone());
            _lastCameraOverlaySequence = lastSequence;
            return stableFrame;
        }
        finally
        {
            // This runs on every exit, including the null returns and exceptions. It releases the
            // samples and the camera source and refreshes the toolbar.
            foreach (var frame in workspaceFrames)
                frame.Dispose();
            source?.Stop();
            source?.Dispose();
            UpdateCameraToolbarState();
        }
    }

    /// <summary>
    /// Computes a per-pixel trimmed mean. Frames are summed as 32-bit float while a per-pixel min
    /// and max are kept. With three or more frames, min and max are subtracted before dividing.
    /// Example: values 100, 102 and 250 sum to 452; subtracting 100 and 250 leaves 102, divided by
    /// 1 gives 102, so a single glare spike is dropped. With one or two frames it is a plain mean.
    /// Throws on an empty list or on frames of different sizes.
    /// </summary>
    private static Mat AverageCameraWorkspaceFrames(IReadOnlyList<Mat> frames)
    {
        if (frames.Count == 0)
            throw new ArgumentException("Nessun fotogramma disponibile.", nameof(frames));

        using var sum = new Mat(frames[0].Rows, frames[0].Cols, MatType.CV_32FC3, Scalar.All(0));
        Mat? minFrame = null;
        Mat? maxFrame = null;
        try
        {
            foreach (var frame in frames)
            {
                // The sum Mat is allocated from the first frame's size, so every frame must match
                // it.
                if (frame.Rows != frames[0].Rows || frame.Cols != frames[0].Cols)
                    throw new InvalidOperationException("I fotogrammi acquisiti non hanno dimensioni coerenti.");

                using var floatFrame = new Mat();
                frame.ConvertTo(floatFrame, MatType.CV_32FC3);
                Cv2.Add(sum, floatFrame, sum);
                // The first frame seeds min and max with clones, because floatFrame is disposed at
                // the end of each iteration.
                if (minFrame is null || maxFrame is null)
                {
                    minFrame = floatFrame.Clone();
                    maxFrame = floatFrame.Clone();
                }
                else
                {
                    Cv2.Min(minFrame, floatFrame, minFrame);
                    Cv2.Max(maxFrame, floatFrame, maxFrame);
                }
            }

            var effectiveCount = frames.Count;
            // Dropping one min and one max per pixel leaves count minus 2 contributions, so 7
            // samples become a mean of 5.
            if (frames.Count >= 3 && minFrame is not null && maxFrame is not null)
            {
                Cv2.Subtract(sum, minFrame, sum);
                Cv2.Subtract(sum, maxFrame, sum);
                effectiveCount -= 2;
            }

            var averaged = new Mat();
            // The scale factor divides the sum, and the conversion to 8-bit saturates to 0..255.
            // Math.Max keeps the divisor at least 1.
            sum.ConvertTo(averaged, MatType.CV_8UC3, 1.0 / Math.Max(1, effectiveCount));
            return averaged;
        }
        finally
        {
            minFrame?.Dispose();
            maxFrame?.Dispose();
        }
    }

    /// <summary>
    /// Incrementing the generation counter and resetting the processing generation to -1 ends the
    /// live overlay session, so anything tagged with the old generation no longer matches. With
    /// hideImage false the source stops, but the image and detections stay on screen.
    /// </summary>
    private void StopCameraOverlay(bool hideImage)
    {
        _cameraOverlayGeneration++;
        _cameraOverlayTimer?.Stop();
        if (_cameraOverlayFrameSource is not null)
        {
            _cameraOverlayFrameSource.Stop();
            _cameraOverlayFrameSource.Dispose();
            _cameraOverlayFrameSource = null;
        }
        _cameraOverlayProcessing = false;
        _cameraOverlayProcessingGeneration = -1;
        _lastCameraOverlaySequence = 0;
        if (hideImage)
        {
            _cameraOverlayShown = false;
            WorkspaceGridOverlay?.ClearCameraOverlay();
            ClearLatestCameraOverlayRawFrame();
            ClearLatestCameraWorkspaceFrame();
            ClearCameraVisionDetections(true);
        }
        UpdateCameraToolbarState();
    }

    /// <summary>
    /// Returns early if the toolbar button does not exist yet. The button is dimmed to 0.76 when
    /// the overlay is off, and the tooltip picks one of three texts based on overlay state and
    /// calibration.
    /// </summary>
    private void UpdateCameraToolbarState()
    {
        if (CameraOverlayToolbarButton is null)
            return;
        CameraOverlayToolbarButton.Opacity = _cameraOverlayShown ? 1.0 : 0.76;
        CameraOverlayToolbarButton.ToolTip = _cameraOverlayShown
            ? "Nascondi overlay fotocamera"
            : (_appConfig.Machine.Camera.IsFullyCalibrated
                ? "Mostra overlay fotocamera calibrata"
                : "Configura e calibra la fotocamera laser");
    }

    /// <summary>
    /// Runs once, guarded by _cameraVisionInitialized, and not until WorkspaceHostBorder exists.
    /// AddHandler with handledEventsToo true means these preview handlers still run for events that
    /// other handlers have already marked handled.
    /// </summary>
    private void InitializeCameraVisionIntegration()
    {
        if (_cameraVisionInitialized || WorkspaceHostBorder is null)
            return;
        _cameraVisionInitialized = true;
        WorkspaceHostBorder.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler(CameraVisionWorkspace_PreviewMouseLeftButtonDown), true);
        WorkspaceHostBorder.AddHandler(UIElement.PreviewMouseMoveEvent,
            new MouseEventHandler(CameraVisionWorkspace_PreviewMouseMove), true);
        WorkspaceHostBorder.MouseLeave += CameraVisionWorkspace_MouseLeave;
        Closed += (_, _) => DisposeCameraVisionResources();
        EnsureCameraVisionBackgroundControls();
        UpdateCameraVisionPanel(null);
    }

    /// <summary>
    /// Builds the empty-bed reference row in code and inserts it just above the align-rotation
    /// checkbox. It runs once, because the button field stays set afterwards, and does nothing if
    /// the checkbox's parent is not a StackPanel.
    /// </summary>
    private void EnsureCameraVisionBackgroundControls()
    {
        if (_cameraVisionBackgroundButton is not null)
            return;
        if (CameraVisionAlignRotationCheckBox?.Parent is not StackPanel stack)
            return;

        var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var button = new Button
        {
            Content = Loc.T("Memorizza piano vuoto"),
            Padding = new Thickness(7, 4, 7, 4),
            FontSize = 10,
            ToolTip = Loc.T("Con il piano completamente vuoto acquisisce più fotogrammi e crea il riferimento stabile usato per riconoscere qualsiasi oggetto")
        };
        // The sidebar style is applied only if the resource is found. Otherwise the button keeps
        // its default look.
        if (TryFindResource("SidebarButtonStyle") is Style buttonStyle)
            button.Style = buttonStyle;
        button.Click += CameraVisionCaptureBackgroundButton_Click;

        var status = new TextBlock
        {
            Text = Loc.T("Riferimento piano non ancora memorizzato"),
            FontSize = 9,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        status.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        Grid.SetColumn(status, 1);

        row.Children.Add(button);
        row.Children.Add(status);
        var alignIndex = stack.Children.IndexOf(CameraVisionAlignRotationCheckBox);
        // Math.Max turns an IndexOf result of -1 into 0, so the row is still inserted, at the top.
        stack.Children.Insert(Math.Max(0, alignIndex), row);
        _cameraVisionBackgroundButton = button;
        _cameraVisionBackgroundStatusTextBlock = status;
    }

    /// <summary>
    /// Takes ownership of the given Mat. The previous frame is disposed inside the lock, so a
    /// reader cloning under the same lock never sees it half-disposed.
    /// </summary>
    private void ReplaceLatestCameraWorkspaceFrame(Mat workspaceFrame)
    {
        ArgumentNullException.ThrowIfNull(workspaceFrame);
        lock (_cameraWorkspaceFrameSync)
        {
            var previous = _latestCameraWorkspaceFrame;
            _latestCameraWorkspaceFrame = workspaceFrame;
            previous?.Dispose();
        }
    }

    /// <summary>
    /// Gives the caller an independent copy it can use outside the lock. Returns null when no frame
    /// is stored or the stored frame is empty.
    /// </summary>
    private Mat? CloneLatestCameraWorkspaceFrame()
    {
        lock (_cameraWorkspaceFrameSync)
            return _latestCameraWorkspaceFrame is null || _latestCameraWorkspaceFrame.Empty()
                ? null
                : _latestCameraWorkspaceFrame.Clone();
    }

    private bool HasLatestCameraWorkspaceFrame()
    {
        lock (_cameraWorkspaceFrameSync)
            return _latestCameraWorkspaceFrame is not null && !_latestCameraWorkspaceFrame.Empty();
    }

    private void ClearLatestCameraWorkspaceFrame()
    {
        lock (_cameraWorkspaceFrameSync)
        {
            _latestCameraWorkspaceFrame?.Dispose();
            _latestCameraWorkspaceFrame = null;
        }
    }

    /// <summary>
    /// Runs when the window closes. It frees the stored frame and clears detections and the
    /// point-move overlay.
    /// </summary>
    private void DisposeCameraVisionResources()
    {
        ClearLatestCameraWorkspaceFrame();
        _cameraVisionObjects.Clear();
        WorkspaceGridOverlay?.SetCameraVisionObjects(Array.Empty<CameraVisionObject>(), null, null);
        WorkspaceGridOverlay?.ClearPointMoveOverlay();
    }

    /// <summary>
    /// Checks run in order: feature licence, homing and job state, then the busy flag. A second
    /// click while a capture is running only shows a message.
    /// </summary>
    private async void CameraVisionDetectButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureFeatureAvailableAsync(ProductFeature.CameraVision, "Visione camera")) return;
        if (!ValidateCameraVisionActionAvailable()) return;
        if (_cameraVisionProcessing)
        {
            ShowCameraVisionFeedback("Aggiornamento già in corso: attendi il nuovo fotogramma.");
            return;
        }
        ShowCameraVisionFeedback("Aggiornamento in corso: acquisizione di un nuovo fotogramma e rilevamento degli oggetti…");
        await DetectCameraVisionObjectsAsync(true);
    }

    /// <summary>
    /// Checks run in this order: licence, homing and job state, busy flag, calibration, then user
    /// confirmation. Only after that is the busy flag set for the capture.
    /// </summary>
    private async void CameraVisionCaptureBackgroundButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureFeatureAvailableAsync(ProductFeature.CameraVision, "Piano vuoto camera")) return;
        if (!ValidateCameraVisionActionAvailable())
            return;
        if (_cameraVisionProcessing)
        {
            ShowCameraVisionFeedback("Acquisizione già in corso.");
            return;
        }

        _appConfig.Normalize();
        if (!_appConfig.Machine.Camera.IsFullyCalibrated)
        {
            LocalizedMessageBox.Show(this, "Calibra prima la fotocamera.",
                "Piano vuoto", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirmation = LocalizedMessageBox.Show(this,
            "Rimuovi dal piano tutti gli oggetti, lascia accesa l'illuminazione che userai normalmente e premi Sì.\n\nVectorforge acquisirà più fotogrammi e memorizzerà il vero aspetto del piano vuoto.",
            "Memorizza piano vuoto", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (confirmation != MessageBoxResult.Yes)
            return;

        _cameraVisionProcessing = true;
        // Point-move is switched off before the capture so a workspace click cannot move the laser
        // while the empty bed is being sampled.
        SetPointMoveMode(false);
        ShowCameraVisionFeedback("Memorizzazione del piano vuoto in corso…");
        try
        {
            // Seven samples give a trimmed mean of five. The using statement disposes this
            // caller-owned frame, while the stored latest frame is a separate clone.
            using var stableFrame = await CaptureStableCameraWorkspaceFrameAsync(7);
            if (stableFrame is null || stableFrame.Empty())
                throw new InvalidOperationException("La fotocamera non ha restituito un fotogramma stabile.");
            var path = CreateCameraVisionBackgroundPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // ImWrite reports failure through its return value, so the result is checked and
            // turned into an IOException.
            if (!Cv2.ImWrite(path, stableFrame))
                throw new IOException("Non è stato possibile salvare il riferimento del piano.");

            // The image size and the current work area in mm are stored with the path, recording
            // the area the reference was captured for.
            var (width, height) = GetConfiguredMachineArea();
            var camera = _appConfig.Machine.Camera;
            camera.VisionBackgroundImagePath = path;
            camera.VisionBackgroundImageWidth = stableFrame.Width;
            camera.VisionBackgroundImageHeight = stableFrame.Height;
            camera.VisionBackgroundWorkAreaWidthMm = width;
            camera.VisionBackgroundWorkAreaHeightMm = height;
            camera.VisionBackgroundCapturedUtc = DateTime.UtcNow;
            EnsureActiveMachineProfileStored();
            SaveAppConfigurationToDisk();
            ClearCameraVisionDetections(false);
            UpdateCameraVisionPanel("Piano vuoto memorizzato. Ora Aggiorna cercherà qualsiasi oggetto diverso dal piano reale.");
            UpdateStatus("Visione camera: riferimento del piano vuoto memorizzato.");
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.Show(this, ex.Message, "Piano vuoto", MessageBoxButton.OK, MessageBoxImage.Warning);
            ShowCameraVisionFeedback("Memorizzazione del piano non riuscita: " + ex.Message);
        }
        finally
        {
            // The busy flag is cleared on both success and failure, and the panel is refreshed
            // with its current hint text.
            _cameraVisionProcessing = false;
            UpdateCameraVisionPanel(CameraVisionHintTextBlock?.Text);
        }
    }

    /// <summary>
    /// Needs detected objects and a valid selection. It only arms CenterSelection mode; the
    /// centering itself happens in the next left click on a contour.
    /// </summary>
    private async void CameraVisionCenterButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureFeatureAvailableAsync(ProductFeature.CameraVision, "Centra da camera")) return;
        if (!ValidateCameraVisionActionAvailable()) return;
        if (!await EnsureCameraVisionObjectsAsync()) return;
        var selected = GetSelectedItems();
        if (!ValidateVisionSourceSelection(selected, "centrare"))
            return;
        SetCurrentTool(WorkspaceTool.Select);
        SetCameraVisionInteractionMode(CameraVisionInteractionMode.CenterSelection, false);
        ShowCameraVisionFeedback("Centra attivo: clicca uno dei contorni numerati sul piano. Esc annulla.");
    }

    /// <summary>
    /// Same flow as centering, but it arms BatchReference mode. The clicked contour then becomes
    /// the sample for the batch.
    /// </summary>
    private async void CameraVisionBatchButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureFeatureAvailableAsync(ProductFeature.CameraVision, "Ripeti da camera")) return;
        if (!ValidateCameraVisionActionAvailable()) return;
        if (!await EnsureCameraVisionObjectsAsync()) return;
        var selected = GetSelectedItems();
        if (!ValidateVisionSourceSelection(selected, "ripetere"))
            return;
        SetCurrentTool(WorkspaceTool.Select);
        SetCameraVisionInteractionMode(CameraVisionInteractionMode.BatchReference, false);
        ShowCameraVisionFeedback("Ripeti attivo: clicca un oggetto campione. Verranno usati soltanto i contorni compatibili. Esc annulla.");
    }

    private void CameraVisionCloseButton_Click(object sender, RoutedEventArgs e)
    {
        ClearCameraVisionDetections(true, "Rilevamento oggetti nascosto. Il piano reale può restare visibile.");
    }

    /// <summary>
    /// Refuses while automatic homing is in progress or while a laser job is running.
    /// </summary>
    private bool ValidateCameraVisionActionAvailable()
    {
        if (BlockLaserActionWhileAutomaticHoming("usare la visione camera"))
            return false;
        if (_mainLaserJobRunning)
        {
            ShowCameraVisionFeedback("Visione camera non disponibile durante un movimento o una lavorazione laser.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// True when the pointer is over a visible floating panel. The workspace mouse handlers use it
    /// to ignore clicks and hover there.
    /// </summary>
    private bool IsPointerOverWorkspaceUiOverlay()
    {
        return (CameraVisionPanel?.IsVisible == true && CameraVisionPanel.IsMouseOver) ||
               (VirtualSheetsHostBorder?.IsVisible == true && VirtualSheetsHostBorder.IsMouseOver) ||
               (FloatingDockModulesHost?.IsVisible == true && FloatingDockModulesHost.IsMouseOver);
    }

    /// <summary>
    /// Clicking the toggle has already flipped IsChecked, so it is set back to false when licence
    /// or activation checks fail.
    /// </summary>
    private void MainJobPointMoveToggleButton_Click(object sender, RoutedEventArgs e)
    {
        var enable = MainJobPointMoveToggleButton?.IsChecked.GetValueOrDefault() ?? false;
        if (enable && !EnsureFeatureAvailable(ProductFeature.MachineMovement, "Punta e vai"))
        {
            if (MainJobPointMoveToggleButton is not null)
                MainJobPointMoveToggleButton.IsChecked = false;
            return;
        }
        if (enable && !ValidatePointMoveActivation())
        {
            if (MainJobPointMoveToggleButton is not null)
                MainJobPointMoveToggleButton.IsChecked = false;
            return;
        }
        SetPointMoveMode(enable);
    }

    /// <summary>
    /// Point-move needs three things: no running job, a valid manual connection, and HomeOnConnect
    /// enabled in the machine settings.
    /// </summary>
    private bool ValidatePointMoveActivation()
    {
        if (_mainLaserJobRunning)
        {
            LocalizedMessageBox.Show(this,
                "È già in corso un'operazione laser. Attendi il completamento oppure arrestala prima di usare Punta e vai.",
                "Punta e vai", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        var options = GatherMainLaserJobOptions();
        if (!ValidateManualLaserConnection(options))
            return false;
        if (!_appConfig.Machine.HomeOnConnect)
        {
            LocalizedMessageBox.Show(this,
                "Punta e vai richiede coordinate macchina certe. Attiva «Esegui homing alla connessione» nelle impostazioni macchina e completa l'homing prima di usare questa funzione.",
                "Homing richiesto", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        return true;
    }

    private void SetPointMoveMode(bool enabled)
    {
        var wasEnabled = _pointMoveModeEnabled;
        // Turning point-move off while a move is in flight or a job is running calls the stop
        // handler first.
        if (wasEnabled && !enabled && (_pointMoveInFlight || _mainLaserJobRunning))
            MainJobStopButton_Click(this, new RoutedEventArgs());

        _pointMoveModeEnabled = enabled;
        if (MainJobPointMoveToggleButton is not null)
        {
            MainJobPointMoveToggleButton.IsChecked = enabled;
            MainJobPointMoveToggleButton.Content = enabled
                ? Loc.K("Camera.PointMove.Active")
                : Loc.K("Camera.PointMove.Action");
        }

        if (enabled)
        {
            // Enabling point-move cancels any armed vision mode, so only one click action is
            // active at a time.
            SetCameraVisionInteractionMode(CameraVisionInteractionMode.None, true);
            SetCurrentTool(WorkspaceTool.Select);
            CurrentToolTextBlock.Text = Loc.T("Modalità: Punta e vai");
            HintTextBlock.Text = Loc.T("Punta e vai: clicca un punto della griglia o del piano reale | Shift = movimento lento | Esc = arresta e chiude");
            Mouse.OverrideCursor = Cursors.Cross;
            UpdateStatus(_mainFrameGuideLaserActive
                ? "Punta e vai attivo: il laser guida si spegne durante lo spostamento e si riaccende a destinazione."
                : "Punta e vai attivo: il laser resta spento. Clicca un punto valido dell'area macchina.");
        }
        else
        {
            WorkspaceGridOverlay?.ClearPointMoveOverlay();
            // The cross cursor is kept while a move is still in flight and cleared only after
            // that.
            if (!_pointMoveInFlight)
                Mouse.OverrideCursor = null;
        }

        UpdatePointMoveSafetyUi();
        // The last target point is forgotten only when point-move goes from on to off.
        if (wasEnabled && !enabled)
            _lastPointMoveCanvasPoint = null;
    }

    /// <summary>
    /// Start and Frame are disabled while point-move is on or a job is running.
    /// </summary>
    private void UpdatePointMoveSafetyUi()
    {
        var jobActionsEnabled = !_pointMoveModeEnabled && !_mainLaserJobRunning;
        if (MainJobStartButton is not null)
            MainJobStartButton.IsEnabled = jobActionsEnabled;
        if (MainJobFrameButton is not null)
            MainJobFrameButton.IsEnabled = jobActionsEnabled;
    }

    /// <summary>
    /// Called when another tool is chosen. It turns off point-move and any armed vision mode.
    /// </summary>
    private void CancelCameraVisionInteractionForToolChange()
    {
        if (_pointMoveModeEnabled)
        {
            SetPointMoveMode(false);
            UpdateStatus("Punta e vai disattivato perché è stato scelto un altro strumento.");
        }
        if (_cameraVisionInteractionMode != CameraVisionInteractionMode.None)
            SetCameraVisionInteractionMode(CameraVisionInteractionMode.None, false);
    }

    /// <summary>
    /// Help mode and floating panels take priority. Point-move is checked before the vision modes,
    /// so one click never triggers both. Setting e.Handled stops the normal workspace tools from
    /// also acting on the click.
    /// </summary>
    private async void CameraVisionWorkspace_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_contextualHelpModeActive || e.ChangedButton != MouseButton.Left)
            return;
        if (IsPointerOverWorkspaceUiOverlay())
            return;

        if (_pointMoveModeEnabled)
        {
            e.Handled = true;
            // Clicks during a move are consumed but ignored. Only one move runs at a time.
            if (_pointMoveInFlight)
            {
                UpdateStatus("Punta e vai: attendi il completamento del movimento corrente oppure premi Esc.");
                return;
            }
            var targetPoint = ScreenToCanvas(GetViewportPoint(e));
            if (!IsPointInsideMachineArea(targetPoint))
            {
                UpdateStatus("Punta e vai: il punto scelto è fuori dall'area macchina.");
                return;
            }
            // Holding Shift asks for the slow movement.
            await MoveLaserToCanvasPointAsync(targetPoint, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
            return;
        }

        if (_cameraVisionInteractionMode == CameraVisionInteractionMode.None)
            return;

        e.Handled = true;
        var canvasPoint = ScreenToCanvas(GetViewportPoint(e));
        var visionObject = FindVisionObjectAt(canvasPoint);
        if (visionObject is null)
        {
            UpdateStatus("Visione camera: clicca dentro uno dei contorni numerati.");
            return;
        }

        // The selection highlight is updated before the action, so the chosen contour stays
        // marked.
        _cameraVisionSelectedNumber = visionObject.Number;
        WorkspaceGridOverlay?.UpdateCameraVisionHighlight(_cameraVisionHoveredNumber, _cameraVisionSelectedNumber);
        if (_cameraVisionInteractionMode == CameraVisionInteractionMode.CenterSelection)
            CenterSelectionOnVisionObject(visionObject);
        else
            CreateVisionBatchFromReference(visionObject);
    }

    /// <summary>
    /// In point-move, this draws a preview from the last target to the cursor with machine
    /// coordinates, and freezes the preview while a move is in flight. In a vision mode, the
    /// highlight is redrawn only when the hovered number changes.
    /// </summary>
    private void CameraVisionWorkspace_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_contextualHelpModeActive)
            return;
        if (IsPointerOverWorkspaceUiOverlay())
        {
            // Over a panel, the override cursor is cleared so the panel shows its normal cursor.
            if (_pointMoveModeEnabled || _cameraVisionInteractionMode != CameraVisionInteractionMode.None)
                Mouse.OverrideCursor = null;
            return;
        }

        var canvasPoint = ScreenToCanvas(GetViewportPoint(e));
        if (_pointMoveModeEnabled)
        {
            Mouse.OverrideCursor = Cursors.Cross;
            if (!_pointMoveInFlight && IsPointInsideMachineArea(canvasPoint))
            {
                var machinePoint = CanvasPointToMachinePoint(canvasPoint);
                WorkspaceGridOverlay?.SetPointMoveOverlay(_lastPointMoveCanvasPoint, canvasPoint, machinePoint, false);
                HintTextBlock.Text = Loc.F("Dynamic.184",
                    $"Punta e vai · X {Fmt(machinePoint.X)}  Y {Fmt(machinePoint.Y)} mm · clicca per muovere · Shift = lento");
                return;
            }
            if (!_pointMoveInFlight)
                WorkspaceGridOverlay?.ClearPointMoveOverlay();
            return;
        }

        if (_cameraVisionInteractionMode == CameraVisionInteractionMode.None)
            return;

        var hovered = FindVisionObjectAt(canvasPoint);
        var hoveredNumber = hovered?.Number;
        if (_cameraVisionHoveredNumber != hoveredNumber)
        {
            _cameraVisionHoveredNumber = hoveredNumber;
            WorkspaceGridOverlay?.UpdateCameraVisionHighlight(_cameraVisionHoveredNumber, _cameraVisionSelectedNumber);
        }
        Mouse.OverrideCursor = hovered is null ? Cursors.Cross : Cursors.Hand;
    }

    /// <summary>
    /// Leaving the workspace clears the hover highlight but keeps the selected contour. The
    /// point-move preview is cleared unless a move is still running.
    /// </summary>
    private void CameraVisionWorkspace_MouseLeave(object sender, MouseEventArgs e)
    {
        _cameraVisionHoveredNumber = null;
        WorkspaceGridOverlay?.UpdateCameraVisionHighlight(null, _cameraVisionSelectedNumber);
        if (_pointMoveModeEnabled && !_pointMoveInFlight)
            WorkspaceGridOverlay?.ClearPointMoveOverlay();
    }
}
