/*
 * Drives two overlays on the workspace. The first is the CAD dynamic-input box beside the pointer,
 * which shows a typed command, typed values or live ΔX/ΔY/length/angle from a reference point,
 * plus a context hint. The second is the camera overlay. The setup dialog and the tuning window
 * edit `_appConfig.Machine.Camera`. `ShowCameraOverlayAsync` then opens a `CameraFrameSource` and
 * either renders one frame and closes it, or starts a `DispatcherTimer` whose ticks render new
 * frames. Each render runs `CameraCalibrationEngine` on a worker thread and passes the bitmap to
 * `WorkspaceGridOverlay`. Renders are serialized by `_cameraOverlayProcessing` and tagged with
 * `_cameraOverlayGeneration`. The last raw frame is kept under a lock so tuning changes can
 * re-render without the camera. The stored vision background file is deleted whenever a
 * calibration-relevant setting changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using OpenCvSharp;
using Mitania.Localization;
using Mitania.Licensing;
using Point = System.Windows.Point;

namespace Mitania;

public partial class MainWindow
{
    // Typed sizes while a rectangle or shape is being created; the advanced line has its own
    // numeric context.
    private bool IsNativeCreationNumericInputActive() => _rectangleNumericInputActive || _shapeNumericInputActive;

    /// <summary>
    /// Chooses in priority order between hiding the box, showing only the typed command, and
    /// showing measurements with a hint. The advanced-line numeric context wins first. Nothing is
    /// shown when creation labels are off and no buffer has content.
    /// </summary>
    private void RefreshCadDynamicInputOverlay()
    {
        // Any of the three overlay elements being null makes the method a no-op, so it can be
        // called at any time without checks.
        if (CadDynamicInputOverlay is null || CadDynamicInputTextBlock is null || CadDynamicInputHintTextBlock is null)
        {
            return;
        }

        // Hidden here so two numeric inputs are never shown at once.
        if (_advancedLineNumericInputActive && IsAdvancedLineNumericContext())
        {
            HideCadDynamicInputOverlay();
            return;
        }

        bool numericEntryActive = _cadDynamicInputEnabled && IsNativeCreationNumericInputActive();
        // Move/Copy in stage 1 (base point already chosen) also counts as having something to
        // show, even with empty buffers.
        bool commandBufferVisible = numericEntryActive ||
                                    !string.IsNullOrWhiteSpace(_cadDynamicInputBuffer) ||
                                    !string.IsNullOrWhiteSpace(_cadCommandBuffer) ||
                                    (_cadPointCommand != CadPointCommandKind.None && _cadPointCommandStage == 1);

        if (!ShouldShowCreationLabels() && !commandBufferVisible)
        {
            HideCadDynamicInputOverlay();
            return;
        }

        // Without a geometric context, the typed command is the only content left. The trailing
        // underscore acts as a caret.
        if (!HasCadDynamicInputContext() && !numericEntryActive)
        {
            if (string.IsNullOrWhiteSpace(_cadCommandBuffer))
            {
                HideCadDynamicInputOverlay();
                return;
            }

            SetCadDynamicInputOverlayText(
                "COMANDO  " + _cadCommandBuffer + "_",
                "INVIO o SPAZIO conferma · BACKSPACE corregge · ESC annulla · Q/D mantengono Quota/Vincolo");
            PositionCadDynamicInputOverlay();
            CadDynamicInputOverlay.Visibility = Visibility.Visible;
            return;
        }

        // Reference point precedence: the Move/Copy base point first, then the last node of the
        // line being drawn, then the start point of the shape being created.
        Point referencePoint;
        string modeText;
        if (_cadPointCommand != CadPointCommandKind.None && _cadPointCommandStage == 1)
        {
            referencePoint = _cadPointCommandBasePoint;
            modeText = _cadPointCommand == CadPointCommandKind.Move ? "SPOSTA" : "COPIA";
        }
        else if (_activeLinePathItem is not null && _activeLinePathNodes.Count > 0)
        {
            referencePoint = _activeLinePathNodes[^1];
            modeText = "LINEA";
        }
        else
        {
            referencePoint = _creationStartCanvasPoint;
            // Any creation item that is not a rectangle takes its label from the current numeric
            // shape mode.
            modeText = _creationItem?.Kind == WorkspaceItemKind.Rectangle ? "RETTANGOLO" : GetNumericShapeDisplayName().ToUpperInvariant();
        }

        // Both points are converted to machine coordinates so the deltas are in machine units, not
        // canvas pixels. Example: reference (10,10), cursor (10,0) gives ΔX 0, ΔY −10, L 10. Atan2
        // gives −90°, which the next lines shift to 270°, keeping the angle in [0,360).
        Point referenceMachine = CanvasPointToMachinePoint(referencePoint);
        Point cursorMachine = CanvasPointToMachinePoint(_cadLastPointerCanvasPoint);
        Vector delta = cursorMachine - referenceMachine;
        double angle = Math.Atan2(delta.Y, delta.X) * 180.0 / Math.PI;
        if (angle < 0) angle += 360.0;
        // Once the user starts typing, the buffer replaces the live measurements on the first
        // line.
        string dynamicText = string.IsNullOrWhiteSpace(_cadDynamicInputBuffer)
            ? $"{modeText}  ΔX {delta.X:0.###}  ΔY {delta.Y:0.###}  L {delta.Length:0.###}  ∠ {angle:0.###}°"
            : modeText + "  " + _cadDynamicInputBuffer + "_";
        string hintText;
        // Active numeric entry takes precedence over the live rectangle hint, and both over the
        // shape-specific hints. The final branch lists the free point-entry formats.
        if (numericEntryActive)
        {
            hintText = "Misure attive nelle etichette · TAB cambia campo · INVIO conferma";
        }
        else if (IsLiveRectangleCreation())
        {
            hintText = "LARGHEZZA,ALTEZZA  es. 50,30 · TAB usa W/H · INVIO conferma";
        }
        else if (IsLiveNumericShapeCreation())
        {
            hintText = GetNumericShapeCreationMode() switch
            {
                NumericShapeCreationMode.CircleDiameter => "DIAMETRO  es. 50 · TAB modifica D · INVIO conferma",
                NumericShapeCreationMode.EllipseDimensions => "LARGHEZZA,ALTEZZA  es. 50,30 · TAB usa W/H · INVIO conferma",
                NumericShapeCreationMode.TriangleDimensions => "BASE,ALTEZZA  es. 50,30 · TAB cambia campo · INVIO conferma",
                NumericShapeCreationMode.PolygonDiameterRotation => "DIAMETRO  es. 50 · TAB modifica diametro/rotazione · INVIO conferma",
                NumericShapeCreationMode.StarDiameters => "D. ESTERNO,D. INTERNO  es. 50,25 · TAB cambia campo · INVIO conferma",
                _ => "VALORE1,VALORE2 · TAB cambia campo · INVIO conferma"
            };
        }
        else
        {
            hintText = "50  |  @50<30  |  @40,20  |  X,Y  ·  INVIO conferma";
        }

        SetCadDynamicInputOverlayText(dynamicText, hintText);
        PositionCadDynamicInputOverlay();
        CadDynamicInputOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Writes the primary text and hint into the main text block, separated by a newline. The
    /// separate hint block is emptied and collapsed, so only one block is ever visible.
    /// </summary>
    private void SetCadDynamicInputOverlayText(string primaryText, string hintText)
    {
        if (CadDynamicInputOverlay is null || CadDynamicInputTextBlock is null || CadDynamicInputHintTextBlock is null)
        {
            return;
        }

        ApplyWorkspaceOverlayLabelStyle(CadDynamicInputOverlay, CadDynamicInputTextBlock, 1.0, false, true);
        CadDynamicInputTextBlock.Text = string.IsNullOrWhiteSpace(hintText)
            ? primaryText
            : primaryText + "\n" + hintText;
        CadDynamicInputHintTextBlock.Text = string.Empty;
        CadDynamicInputHintTextBlock.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Places the box 16 px right and 18 px below the pointer and clamps it inside the workspace
    /// host. Example with a host of 800×600 and the pointer at (790,590): maxLeft = 800−380−8 = 412
    /// and maxTop = 600−58−8 = 534, so the box lands at (412,534). A host narrower than 396 px pins
    /// the box at x = 8.
    /// </summary>
    private void PositionCadDynamicInputOverlay()
    {
        if (CadDynamicInputOverlay is null) return;

        Point viewportPoint = _cadLastPointerViewportPoint;
        // A non-finite viewport point is replaced by converting the last canvas pointer position
        // to screen space.
        if (!IsFinitePoint(viewportPoint))
        {
            viewportPoint = CanvasToScreen(_cadLastPointerCanvasPoint);
        }

        double hostWidth = WorkspaceHostBorder?.ActualWidth ?? 0;
        double hostHeight = WorkspaceHostBorder?.ActualHeight ?? 0;
        // An ActualWidth of 0 or NaN falls back to RenderSize, or to 500/340 when the host is
        // null. Math.Max keeps the size at least 1.
        if (!double.IsFinite(hostWidth) || hostWidth <= 1)
        {
            hostWidth = Math.Max(1, WorkspaceHostBorder?.RenderSize.Width ?? 500);
        }

        if (!double.IsFinite(hostHeight) || hostHeight <= 1)
        {
            hostHeight = Math.Max(1, WorkspaceHostBorder?.RenderSize.Height ?? 340);
        }

        // These sizes are fixed estimates used only for clamping; the real rendered size is not
        // measured.
        double overlayWidth = 380;
        const double overlayHeight = 58;
        const double padding = 8;

        double maxLeft = Math.Max(padding, hostWidth - overlayWidth - padding);
        double maxTop = Math.Max(padding, hostHeight - overlayHeight - padding);
        double x = Math.Round(Math.Clamp(viewportPoint.X + 16, padding, maxLeft));
        double y = Math.Round(Math.Clamp(viewportPoint.Y + 18, padding, maxTop));

        CadDynamicInputOverlay.Margin = new Thickness(x, y, 0, 0);
    }

    private void HideCadDynamicInputOverlay()
    {
        if (CadDynamicInputOverlay is not null)
        {
            CadDynamicInputOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The flag makes repeated calls harmless. The Closed handler stops the camera overlay and
    /// hides its image when the window closes.
    /// </summary>
    private void InitializeCameraIntegration()
    {
        if (_cameraIntegrationInitialized)
        {
            return;
        }

        _cameraIntegrationInitialized = true;
        InitializeCameraVisionIntegration();
        Closed += (_, _) => StopCameraOverlay(hideImage: true);
    }

    /// <summary>
    /// Runs the guided camera setup. The dialog gets a clone of the camera settings, so cancelling
    /// leaves the configuration untouched. Accepting replaces the camera settings, saves them to
    /// disk and immediately shows an overlay.
    /// </summary>
    private async void OpenCameraSetup_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureFeatureAvailableAsync(ProductFeature.CameraCalibration, "Calibrazione webcam"))
        {
            return;
        }

        // Any running overlay is stopped and hidden before the setup dialog opens.
        StopCameraOverlay(hideImage: true);
        _appConfig.Normalize();
        (double workAreaWidthMm, double workAreaHeightMm) = GetConfiguredMachineArea();

        var context = new CameraSetupContext
        {
            WorkAreaWidthMm = workAreaWidthMm,
            WorkAreaHeightMm = workAreaHeightMm,
            OriginIndex = GetConfiguredMachineOriginIndex(),
            MaxSValue = _appConfig.Machine.MaxSValue,
            DefaultTravelSpeedMmMin = _appConfig.Machine.DefaultTravelSpeedMmMin,
            DefaultLaserMode = _appConfig.Machine.DefaultLaserMode,
            LaserType = _appConfig.Machine.LaserType,
            SpeedUnitMode = _appConfig.Machine.SpeedUnitMode,
            MachineProfileName = _appConfig.Machine.ProfileName,
            IsLightTheme = _uiPreferences.Theme == ThemeMode.Light,
            CanExportExternalFiles = FeatureGate.CanUseFeature(_licenseManager.CurrentLicense, ProductFeature.ExportGCode),
            LaserExecution = CreateDirectLaserExecutionContext()
        };

        var setup = new CameraSetupWindow(_appConfig.Machine.Camera.Clone(), context)
        {
            Owner = this
        };

        // Covers both a cancelled dialog and an accepted one without a result. The toolbar is
        // refreshed because the overlay was stopped above.
        if (setup.ShowDialog() != true || setup.ResultConfiguration is null)
        {
            UpdateCameraToolbarState();
            return;
        }

        CameraProfileConfiguration previousCamera = _appConfig.Machine.Camera.Clone();
        CameraProfileConfiguration updatedCamera = setup.ResultConfiguration.Clone();
        // If capture, lens, alignment, offset or work-area settings changed, the saved vision
        // background no longer matches. The file is deleted and the reference is cleared from the
        // new settings.
        if (!IsCameraVisionBackgroundStillCompatible(previousCamera, updatedCamera))
        {
            TryDeleteCameraVisionBackground(previousCamera.VisionBackgroundImagePath);
            updatedCamera.ClearVisionBackground();
        }

        _appConfig.Machine.Camera = updatedCamera;
        EnsureActiveMachineProfileStored();
        SaveAppConfigurationToDisk();

        // The status shows the local correction grid when present, otherwise the RMS alignment
        // error. The offset format prints a sign, e.g. 0.5 → "+0.5", −1.25 → "-1.25", 0 → "0".
        string status = _appConfig.Machine.Camera.HasAlignmentFineCorrection
            ? $"correzione locale {_appConfig.Machine.Camera.AlignmentCorrectionColumns}×{_appConfig.Machine.Camera.AlignmentCorrectionRows} attiva"
            : $"errore allineamento {_appConfig.Machine.Camera.AlignmentRmsErrorMm:0.00} mm";
        string tuningText = _appConfig.Machine.Camera.HasWorkspaceFineOffset
            ? $" · offset X {_appConfig.Machine.Camera.WorkspaceOffsetXmm:+0.###;-0.###;0} mm, Y {_appConfig.Machine.Camera.WorkspaceOffsetYmm:+0.###;-0.###;0} mm"
            : string.Empty;
        UpdateStatus(Loc.F("FinalDynamic.064", $"Fotocamera calibrata: {status}{tuningText}."));
        // Fire-and-forget; the discarded task is not awaited. A single frame is forced when live
        // overlay is off in the new settings.
        _ = ShowCameraOverlayAsync(forceSingleFrame: !_appConfig.Machine.Camera.LiveOverlay);
    }

    /// <summary>
    /// Acts as a toggle: while an overlay is shown the button hides it, otherwise it starts a live
    /// overlay if the settings allow it.
    /// </summary>
    private async void ToggleCameraOverlay_Click(object sender, RoutedEventArgs e)
    {
        if (_cameraOverlayShown)
        {
            StopCameraOverlay(hideImage: true);
            UpdateStatus("Overlay fotocamera nascosto.");
            return;
        }

        await ShowCameraOverlayAsync(forceSingleFrame: false);
    }

    /// <summary>
    /// Forces a one-shot capture, even when live overlay is enabled.
    /// </summary>
    private async void RefreshCameraOverlay_Click(object sender, RoutedEventArgs e)
    {
        await ShowCameraOverlayAsync(forceSingleFrame: true);
    }

    private void HideCameraOverlay_Click(object sender, RoutedEventArgs e)
    {
        StopCameraOverlay(hideImage: true);
        UpdateStatus("Overlay fotocamera nascosto.");
    }

    /// <summary>
    /// Opens the modeless offset/quality tuning window. It requires a full calibration and offers
    /// the guided setup otherwise.
    /// </summary>
    private async void OpenCameraOverlayTuning_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureFeatureAvailableAsync(ProductFeature.CameraCalibration, "Offset webcam"))
        {
            return;
        }

        _appConfig.Normalize();
        if (!_appConfig.Machine.Camera.IsFullyCalibrated)
        {
            var result = LocalizedMessageBox.Show(
                this,
                "La fotocamera non è ancora calibrata. Vuoi aprire la calibrazione guidata?",
                "Offset webcam",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);
            if (result == MessageBoxResult.Yes)
            {
                // The handler is invoked directly; the tuning window is not opened afterwards even
                // if setup succeeds.
                OpenCameraSetup_Click(this, new RoutedEventArgs());
            }

            return;
        }

        // Only one tuning window exists at a time; a second request just brings the existing one
        // forward.
        if (_cameraOverlayTuningWindow is not null)
        {
            _cameraOverlayTuningWindow.Activate();
            return;
        }

        var window = new CameraOverlayTuningWindow(_appConfig.Machine.Camera.Clone(), _uiPreferences.Theme == ThemeMode.Light)
        {
            Owner = this
        };
        window.TuningChanged += CameraOverlayTuningWindow_TuningChanged;
        window.RefreshRequested += CameraOverlayTuningWindow_RefreshRequested;
        // On close the handlers are detached. The field is cleared only if it still refers to this
        // window, so a newer window is never forgotten by mistake.
        window.Closed += (_, _) =>
        {
            window.TuningChanged -= CameraOverlayTuningWindow_TuningChanged;
            window.RefreshRequested -= CameraOverlayTuningWindow_RefreshRequested;
            if (ReferenceEquals(_cameraOverlayTuningWindow, window))
            {
                _cameraOverlayTuningWindow = null;
            }
        };

        _cameraOverlayTuningWindow = window;
        window.Show();
    }

    /// <summary>
    /// Starts the camera overlay after the feature check, the calibration check and the work-area
    /// check. The result is either a single aligned frame or a live timer.
    /// </summary>
    private async Task ShowCameraOverlayAsync(bool forceSingleFrame)
    {
        if (!await EnsureFeatureAvailableAsync(ProductFeature.CameraCalibration, "Overlay webcam"))
        {
            return;
        }

        _appConfig.Normalize();
        CameraProfileConfiguration configuration = _appConfig.Machine.Camera.Clone();
        (double width, double height) = GetConfiguredMachineArea();

        if (!configuration.IsFullyCalibrated)
        {
            var result = LocalizedMessageBox.Show(
                this,
                "La fotocamera non è ancora calibrata per questo profilo macchina. Vuoi avviare ora la configurazione guidata?",
                "Fotocamera laser",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);
            if (result == MessageBoxResult.Yes)
            {
                OpenCameraSetup_Click(this, new RoutedEventArgs());
            }

            return;
        }

        // The calibration must match the current machine area within 0.01 mm on each side.
        // Example: calibrated 400×400 with a profile of 400×300 shows the warning and stops.
        if (Math.Abs(configuration.CalibratedWorkAreaWidthMm - width) > 0.01 ||
            Math.Abs(configuration.CalibratedWorkAreaHeightMm - height) > 0.01)
        {
            LocalizedMessageBox.Show(
                this,
                Loc.F("Dynamic.059", $"La camera è calibrata per un'area di {configuration.CalibratedWorkAreaWidthMm:0.##} × {configuration.CalibratedWorkAreaHeightMm:0.##} mm, ") +
                $"mentre il profilo attuale usa {width:0.##} × {height:0.##} mm. Ricalibra prima di usare l'overlay: stirare la foto sarebbe comodo, ma anche allegramente sbagliato.",
                "Calibrazione camera non valida",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The button is disabled during startup so a second click cannot start another source. The
        // finally block re-enables it on every exit path from the try.
        if (CameraOverlayToolbarButton is not null)
        {
            CameraOverlayToolbarButton.IsEnabled = false;
        }

        try
        {
            // The previous source is stopped but its image is kept, so the workspace does not
            // flash blank while the new source starts.
            StopCameraOverlay(hideImage: false);
            WorkspaceGridOverlay.SetCameraOverlayOpacity(configuration.OverlayOpacity);

            _cameraOverlayFrameSource = new CameraFrameSource();
            await _cameraOverlayFrameSource.StartAsync(configuration, CancellationToken.None);
            _cameraOverlayShown = true;
            // Resetting the sequence makes sure the first frame of the new source is not skipped
            // as a duplicate by the timer tick.
            _lastCameraOverlaySequence = 0;

            // The one-shot path closes the source right after rendering. `_cameraOverlayShown`
            // stays true with a static image, so the toggle button hides it next. The raw frame is
            // remembered so tuning can re-render it.
            if (forceSingleFrame || !configuration.LiveOverlay)
            {
                bool rendered = await WaitAndRenderCameraFrameAsync(configuration, width, height);
                _cameraOverlayFrameSource.Stop();
                _cameraOverlayFrameSource.Dispose();
                _cameraOverlayFrameSource = null;
                UpdateStatus(rendered
                    ? "Fotogramma camera aggiornato e allineato all'area di lavoro."
                    : "Camera aperta, ma nessun fotogramma valido ricevuto.");
                return;
            }

            // In live mode the shared timer is created if needed and its interval is set from this
            // configuration's quality mode.
            EnsureCameraOverlayTimer();
            UpdateCameraOverlayTimerInterval(configuration);
            _cameraOverlayTimer!.Start();
            UpdateStatus("Overlay fotocamera live attivo.");
        }
        catch (Exception ex)
        {
            StopCameraOverlay(hideImage: true);
            LocalizedMessageBox.Show(this, ex.Message, "Fotocamera laser", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            if (CameraOverlayToolbarButton is not null)
            {
                CameraOverlayToolbarButton.IsEnabled = true;
            }
            UpdateCameraToolbarState();
        }
    }

    /// <summary>
    /// Polls the source every 90 ms for up to 6 s. Frames that arrive before a warm-up time are
    /// discarded: 1450 ms with locked focus/exposure, else 700 ms. Example with locking on: frames
    /// at 100…1400 ms are dropped, and the first frame seen at or after 1450 ms is rendered. It
    /// returns false on timeout or when the source field becomes null meanwhile.
    /// </summary>
    private async Task<bool> WaitAndRenderCameraFrameAsync(CameraProfileConfiguration configuration, double width, double height)
    {
        DateTime startedUtc = DateTime.UtcNow;
        DateTime notBeforeUtc = startedUtc.AddMilliseconds(configuration.LockFocusAndExposure ? 1450 : 700);
        DateTime deadline = startedUtc.AddSeconds(6);
        while (DateTime.UtcNow < deadline && _cameraOverlayFrameSource is not null)
        {
            if (_cameraOverlayFrameSource.TryGetLatestFrame(out Mat frame, out long sequence))
            {
                // Every frame taken from the source is disposed here, including the skipped
                // warm-up frames.
                using (frame)
                {
                    if (DateTime.UtcNow < notBeforeUtc)
                    {
                        await Task.Delay(90);
                        continue;
                    }

                    await RenderCameraOverlayFrameAsync(frame, sequence, configuration, width, height, rememberRawFrame: true);
                }

                return true;
            }

            await Task.Delay(90);
        }

        return false;
    }

    /// <summary>
    /// The timer is created lazily and once. Background priority lets input and layout run ahead of
    /// overlay ticks.
    /// </summary>
    private void EnsureCameraOverlayTimer()
    {
        if (_cameraOverlayTimer is not null)
        {
            return;
        }

        _cameraOverlayTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = GetCameraOverlayTimerInterval(_appConfig.Machine.Camera)
        };
        _cameraOverlayTimer.Tick += CameraOverlayTimer_Tick;
    }

    /// <summary>
    /// Exact, case-sensitive match: "fast" 200 ms, "sharp" 340 ms, anything else 240 ms.
    /// </summary>
    private static TimeSpan GetCameraOverlayTimerInterval(CameraProfileConfiguration configuration)
    {
        return configuration.OverlayQualityMode switch
        {
            "fast" => TimeSpan.FromMilliseconds(200),
            "sharp" => TimeSpan.FromMilliseconds(340),
            _ => TimeSpan.FromMilliseconds(240)
        };
    }

    private void UpdateCameraOverlayTimerInterval(CameraProfileConfiguration configuration)
    {
        if (_cameraOverlayTimer is not null)
        {
            _cameraOverlayTimer.Interval = GetCameraOverlayTimerInterval(configuration);
        }
    }

    /// <summary>
    /// Each tick skips when a render is in progress, when the overlay is hidden or when there is no
    /// source. It reports the source's last error when no frame is available, and ignores a frame
    /// whose sequence was already rendered.
    /// </summary>
    private async void CameraOverlayTimer_Tick(object? sender, EventArgs e)
    {
        if (_cameraOverlayProcessing ||
            !_cameraOverlayShown ||
            _cameraOverlayFrameSource is null)
        {
            return;
        }

        if (!_cameraOverlayFrameSource.TryGetLatestFrame(out Mat frame, out long sequence))
        {
            if (!string.IsNullOrWhiteSpace(_cameraOverlayFrameSource.LastError))
            {
                UpdateStatus(_cameraOverlayFrameSource.LastError);
            }
            return;
        }

        using (frame)
        {
            if (sequence == _lastCameraOverlaySequence)
            {
                return;
            }

            // Settings are cloned on every tick, so tuning changes apply from the next frame
            // without restarting the source.
            CameraProfileConfiguration configuration = _appConfig.Machine.Camera.Clone();
            (double width, double height) = GetConfiguredMachineArea();
            try
            {
                await RenderCameraOverlayFrameAsync(frame, sequence, configuration, width, height);
            }
            catch (Exception ex)
            {
                StopCameraOverlay(hideImage: true);
                UpdateStatus("Overlay fotocamera interrotto: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Renders one frame if no render of the current generation is running. The heavy warp and
    /// bitmap conversion run on the thread pool. The result is dropped if the generation changed or
    /// the overlay was hidden while it ran.
    /// </summary>
    private async Task RenderCameraOverlayFrameAsync(
        Mat frame,
        long sequence,
        CameraProfileConfiguration configuration,
        double width,
        double height,
        bool rememberRawFrame = false)
    {
        int generation = _cameraOverlayGeneration;
        if (_cameraOverlayProcessing && _cameraOverlayProcessingGeneration == generation)
        {
            return;
        }

        _cameraOverlayProcessing = true;
        _cameraOverlayProcessingGeneration = generation;
        // The raw frame is cloned before the await, so the caller may dispose its frame afterwards
        // while the copy is kept.
        Mat? rawFrameCopy = rememberRawFrame ? frame.Clone() : null;
        try
        {
            var result = await Task.Run(() =>
            {
                using Mat camera = CameraCalibrationEngine.BuildWorkspaceOverlay(frame, configuration, width, height);
                // The workspace frame is cloned because `camera` is disposed when the lambda
                // returns.
                return (bitmap: CameraCalibrationEngine.ToSkBitmap(camera), workspaceFrame: camera.Clone());
            });

            if (generation != _cameraOverlayGeneration || !_cameraOverlayShown)
            {
                result.bitmap.Dispose();
                result.workspaceFrame.Dispose();
                return;
            }

            // On success the new workspace frame and bitmap are handed on. The raw copy is stored
            // and the local reference nulled, so the finally block does not dispose what is now
            // kept.
            ReplaceLatestCameraWorkspaceFrame(result.workspaceFrame);
            WorkspaceGridOverlay.SetCameraOverlay(result.bitmap, configuration.OverlayOpacity);
            if (rawFrameCopy is not null)
            {
                ReplaceLatestCameraOverlayRawFrame(rawFrameCopy, sequence);
                rawFrameCopy = null;
            }

            _lastCameraOverlaySequence = sequence;
        }
        finally
        {
            // The busy flag is cleared only while it still belongs to this generation. A render of
            // a newer generation that took the flag meanwhile keeps it.
            rawFrameCopy?.Dispose();
            if (_cameraOverlayProcessingGeneration == generation)
            {
                _cameraOverlayProcessing = false;
                _cameraOverlayProcessingGeneration = -1;
            }
        }
    }

    private void CameraOverlayTuningWindow_TuningChanged(object? sender, CameraOverlayTuningChangedEventArgs e)
    {
        ApplyCameraOverlayTuning(e.OffsetXmm, e.OffsetYmm, e.QualityMode);
    }

    private async void CameraOverlayTuningWindow_RefreshRequested(object? sender, EventArgs e)
    {
        await RefreshCameraOverlayFromCurrentSettingsAsync(forceFreshIfNeeded: true);
    }

    /// <summary>
    /// Writes the offsets and quality mode straight into the live configuration. It compares them
    /// with a clone taken before the change. Changes of 0.0005 mm or less and a quality mode
    /// differing only in case count as no change, so nothing is saved.
    /// </summary>
    private void ApplyCameraOverlayTuning(double offsetXmm, double offsetYmm, string qualityMode)
    {
        _appConfig.Normalize();
        CameraProfileConfiguration previous = _appConfig.Machine.Camera.Clone();
        CameraProfileConfiguration updated = _appConfig.Machine.Camera;
        updated.WorkspaceOffsetXmm = offsetXmm;
        updated.WorkspaceOffsetYmm = offsetYmm;
        updated.OverlayQualityMode = qualityMode;
        updated.Normalize();

        bool changed = Math.Abs(previous.WorkspaceOffsetXmm - updated.WorkspaceOffsetXmm) > 0.0005 ||
                       Math.Abs(previous.WorkspaceOffsetYmm - updated.WorkspaceOffsetYmm) > 0.0005 ||
                       !string.Equals(previous.OverlayQualityMode, updated.OverlayQualityMode, StringComparison.OrdinalIgnoreCase);
        if (!changed)
        {
            return;
        }

        // Compatibility uses a 0.001 mm tolerance on offsets. A move from 1.0 to 1.0008 mm is
        // saved but keeps the background; a move to 1.002 mm deletes it.
        if (!IsCameraVisionBackgroundStillCompatible(previous, updated))
        {
            TryDeleteCameraVisionBackground(previous.VisionBackgroundImagePath);
            updated.ClearVisionBackground();
        }

        EnsureActiveMachineProfileStored();
        SaveAppConfigurationToDisk();
        UpdateCameraOverlayTimerInterval(updated);
        UpdateStatus(Loc.F("Status.030", $"Offset webcam: X {updated.WorkspaceOffsetXmm:+0.###;-0.###;0} mm, ") +
            $"Y {updated.WorkspaceOffsetYmm:+0.###;-0.###;0} mm · qualita {DescribeCameraOverlayQuality(updated.OverlayQualityMode)}.");
        // Re-rendering is debounced instead of done here, so a burst of slider changes produces
        // one refresh.
        ScheduleCameraOverlayTuningRefresh();
    }

    private static string DescribeCameraOverlayQuality(string qualityMode)
    {
        return qualityMode switch
        {
            "fast" => "rapida",
            "sharp" => "nitida leggera",
            _ => "bilanciata"
        };
    }

    /// <summary>
    /// An 80 ms one-shot debounce, active only while an overlay is shown. Stop then Start restarts
    /// the countdown. Detaching before attaching keeps the handler subscribed once.
    /// </summary>
    private void ScheduleCameraOverlayTuningRefresh()
    {
        if (!_cameraOverlayShown)
        {
            return;
        }

        if (_cameraOverlayTuningRefreshTimer is null)
        {
            _cameraOverlayTuningRefreshTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(80)
            };
        }

        _cameraOverlayTuningRefreshTimer.Tick -= CameraOverlayTuningRefreshTimer_Tick;
        _cameraOverlayTuningRefreshTimer.Tick += CameraOverlayTuningRefreshTimer_Tick;
        _cameraOverlayTuningRefreshTimer.Stop();
        _cameraOverlayTuningRefreshTimer.Start();
    }

    /// <summary>
    /// Stops itself first so each scheduled refresh runs once. It never captures fresh frames.
    /// </summary>
    private async void CameraOverlayTuningRefreshTimer_Tick(object? sender, EventArgs e)
    {
        _cameraOverlayTuningRefreshTimer?.Stop();
        await RefreshCameraOverlayFromCurrentSettingsAsync(forceFreshIfNeeded: false);
    }

    /// <summary>
    /// Single-flight: a call made while another is running only sets the pending flag, and the
    /// running loop repeats until no request is pending. Frame source order: the live source's
    /// latest frame, then the remembered raw frame, then a new one-shot capture only when
    /// `forceFreshIfNeeded` is set. An uncalibrated camera ends the loop.
    /// </summary>
    private async Task RefreshCameraOverlayFromCurrentSettingsAsync(bool forceFreshIfNeeded)
    {
        if (_cameraOverlayTuningRefreshRunning)
        {
            _cameraOverlayTuningRefreshPending = true;
            return;
        }

        _cameraOverlayTuningRefreshRunning = true;
        try
        {
            do
            {
                _cameraOverlayTuningRefreshPending = false;
                _appConfig.Normalize();
                CameraProfileConfiguration configuration = _appConfig.Machine.Camera.Clone();
                if (!configuration.IsFullyCalibrated)
                {
                    return;
                }

                // While another render is busy, the loop waits 80 ms and retries; the pending flag
                // keeps it going.
                if (_cameraOverlayProcessing)
                {
                    _cameraOverlayTuningRefreshPending = true;
                    await Task.Delay(80);
                    continue;
                }

                WorkspaceGridOverlay.SetCameraOverlayOpacity(configuration.OverlayOpacity);
                (double width, double height) = GetConfiguredMachineArea();

                if (_cameraOverlayFrameSource is not null &&
                    _cameraOverlayFrameSource.TryGetLatestFrame(out Mat frame, out long sequence))
                {
                    using (frame)
                    {
                        await RenderCameraOverlayFrameAsync(frame, sequence, configuration, width, height);
                    }
                    // In a do-while, continue jumps to the condition. The loop ends here unless
                    // another request arrived during the render.
                    continue;
                }

                using Mat? rawFrame = CloneLatestCameraOverlayRawFrame(out long rawSequence);
                // A clone of the stored raw frame is rendered, so a concurrent replacement that
                // disposes the stored Mat cannot affect this render.
                if (rawFrame is not null)
                {
                    await RenderCameraOverlayFrameAsync(rawFrame, rawSequence, configuration, width, height);
                    continue;
                }

                if (forceFreshIfNeeded)
                {
                    await ShowCameraOverlayAsync(forceSingleFrame: true);
                }
            }
            while (_cameraOverlayTuningRefreshPending);
        }
        finally
        {
            _cameraOverlayTuningRefreshRunning = false;
        }
    }

    /// <summary>
    /// Takes ownership of `rawFrame`. The old frame is disposed inside the lock, so no clone is
    /// ever made from a disposed Mat.
    /// </summary>
    private void ReplaceLatestCameraOverlayRawFrame(Mat rawFrame, long sequence)
    {
        lock (_cameraOverlayRawFrameSync)
        {
            Mat? old = _latestCameraOverlayRawFrame;
            _latestCameraOverlayRawFrame = rawFrame;
            _latestCameraOverlayRawSequence = sequence;
            old?.Dispose();
        }
    }

    /// <summary>
    /// The caller owns the returned clone. The result is null when nothing is stored or the stored
    /// Mat is empty; the sequence is still written in that case.
    /// </summary>
    private Mat? CloneLatestCameraOverlayRawFrame(out long sequence)
    {
        lock (_cameraOverlayRawFrameSync)
        {
            sequence = _latestCameraOverlayRawSequence;
            return _latestCameraOverlayRawFrame is null || _latestCameraOverlayRawFrame.Empty()
                ? null
                : _latestCameraOverlayRawFrame.Clone();
        }
    }

    /// <summary>
    /// Drops the remembered frame and resets its sequence to 0 under the same lock used by the
    /// replace and clone methods.
    /// </summary>
    private void ClearLatestCameraOverlayRawFrame()
    {
        lock (_cameraOverlayRawFrameSync)
        {
            _latestCameraOverlayRawFrame?.Dispose();
            _latestCameraOverlayRawFrame = null;
            _latestCameraOverlayRawSequence = 0;
        }
    }

    /// <summary>
    /// With no previous background there is nothing to lose, so the result is true. If the
    /// background disappeared, the result is false so the old file gets deleted. Otherwise these
    /// must match: the capture source and size, orientation, brightness correction, lens and
    /// homography data, the correction grid, and offsets and calibrated area within 0.001. String
    /// fields are compared case-insensitively.
    /// </summary>
    private static bool IsCameraVisionBackgroundStillCompatible(
        CameraProfileConfiguration previous,
        CameraProfileConfiguration current)
    {
        if (!previous.HasVisionBackground)
        {
            return true;
        }

        if (!current.HasVisionBackground)
        {
            return false;
        }

        return string.Equals(previous.SourceKind, current.SourceKind, StringComparison.OrdinalIgnoreCase) &&
               previous.DeviceIndex == current.DeviceIndex &&
               string.Equals(previous.NetworkStreamUrl, current.NetworkStreamUrl, StringComparison.OrdinalIgnoreCase) &&
               previous.CaptureWidth == current.CaptureWidth &&
               previous.CaptureHeight == current.CaptureHeight &&
               previous.RotationDegrees == current.RotationDegrees &&
               previous.FlipHorizontal == current.FlipHorizontal &&
               previous.FlipVertical == current.FlipVertical &&
               previous.AutoBrightnessCorrection == current.AutoBrightnessCorrection &&
               AreCameraCalibrationListsEquivalent(previous.CameraMatrix, current.CameraMatrix) &&
               AreCameraCalibrationListsEquivalent(previous.DistortionCoefficients, current.DistortionCoefficients) &&
               AreCameraCalibrationListsEquivalent(previous.HomographyToWorkspaceMm, current.HomographyToWorkspaceMm) &&
               previous.AlignmentCorrectionColumns == current.AlignmentCorrectionColumns &&
               previous.AlignmentCorrectionRows == current.AlignmentCorrectionRows &&
               AreCameraCalibrationListsEquivalent(previous.AlignmentCorrectionTargetPointsMm, current.AlignmentCorrectionTargetPointsMm) &&
               AreCameraCalibrationListsEquivalent(previous.AlignmentCorrectionErrorsMm, current.AlignmentCorrectionErrorsMm) &&
               Math.Abs(previous.WorkspaceOffsetXmm - current.WorkspaceOffsetXmm) <= 0.001 &&
               Math.Abs(previous.WorkspaceOffsetYmm - current.WorkspaceOffsetYmm) <= 0.001 &&
               Math.Abs(previous.CalibratedWorkAreaWidthMm - current.CalibratedWorkAreaWidthMm) <= 0.001 &&
               Math.Abs(previous.CalibratedWorkAreaHeightMm - current.CalibratedWorkAreaHeightMm) <= 0.001;
    }

    /// <summary>
    /// Lists of different lengths differ. Otherwise each pair of elements must be within 1e-8
    /// absolute; two empty lists are equivalent.
    /// </summary>
    private static bool AreCameraCalibrationListsEquivalent(IReadOnlyList<double> first, IReadOnlyList<double> second)
    {
        if (first.Count != second.Count)
        {
            return false;
        }

        for (int i = 0; i < first.Count; i++)
        {
            if (Math.Abs(first[i] - second[i]) > 0.00000001)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Best-effort removal: blank paths and missing files are skipped, and any exception is ignored
    /// so saving the configuration goes on.
    /// </summary>
    private static void TryDeleteCameraVisionBackground(string path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
