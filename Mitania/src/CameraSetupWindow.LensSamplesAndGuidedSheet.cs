using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Mitania.Localization;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace Mitania
{
    public partial class CameraSetupWindow
    {
        // ------------------------------------------------------------------
        // LENS CORRECTION TAB
        // ------------------------------------------------------------------

        private void CaptureLensSampleButton_Click(object sender, RoutedEventArgs e)
        {
            // Calibration needs a live frame to detect on, so the handler exits with a warning
            // until the preview has produced one.
            if (_lastOrientedFrame == null || _lastOrientedFrame.Empty())
            {
                SetLensMessage("Nessun fotogramma disponibile.", true);
                return;
            }

            using Mat frame = _lastOrientedFrame.Clone();
            // Detection and calibration both run on this clone, and its Size() later gives the
            // image size that the calibration uses.
            if (!CameraCalibrationEngine.TryDetectLensAruco(frame, out var corners, out var ids, out var descriptor))
            {
                SetLensMessage("Tavola ArUco non rilevata: mostra almeno 6 marker, mantienila piatta, nitida e senza riflessi.", true);
                return;
            }

            // The new descriptor is compared against every accepted sample's descriptor. A
            // rejected view returns before anything is added, so both lists stay unchanged.
            if (!CameraCalibrationEngine.IsLensSampleDistinct(descriptor, _lensSampleDescriptors))
            {
                SetLensMessage("Questo campione è troppo simile a uno già acquisito. Sposta la tavola ArUco verso un altro bordo e inclinala diversamente.", true);
                return;
            }

            // Samples and descriptors are appended together, so the two lists stay index-aligned.
            // The reset handler clears both of them.
            _lensSamples.Add(new CharucoLensSample
            {
                Corners = corners.ToArray(),
                Ids = ids.ToArray()
            });

            _lensSampleDescriptors.Add(descriptor);
            // The detected corners feed the preview annotation, which is shown until the timestamp
            // set 1.2 seconds ahead.
            _lastDetectedChessboardCorners = corners.ToArray();
            _showChessboardAnnotationUntilUtc = DateTime.UtcNow.AddSeconds(1.2);

            // Capturing a sample turns lens correction back on: the skip flag and the fallback
            // checkbox are both reset.
            _workingConfiguration.LensCorrectionSkipped = false;
            AllowLensFallbackCheckBox.IsChecked = false;

            // Once the minimum is reached, every further capture recalibrates from all samples
            // collected so far, so the stored result always reflects the full set.
            if (_lensSamples.Count >= CameraCalibrationEngine.MinimumLensSamples)
            {
                try
                {
                    LensCalibrationResult result = CameraCalibrationEngine.CalibrateLensAruco(_lensSamples, frame.Size());
                    ApplyLensCalibrationResult(result);

                    // Quality bands by RMS: 0.5 px gives "eccellente", 0.9 px gives "buona" and
                    // 1.3 px gives "da migliorare". The warning flag is set only above 1.50 px, so
                    // 1.3 px is labelled poor but is not shown as a warning.
                    string quality = result.RmsErrorPixels <= 0.65
                        ? "eccellente"
                        : result.RmsErrorPixels <= 1.20
                            ? "buona"
                            : "da migliorare";

                    SetLensMessage(
                        $"Correzione calcolata: errore RMS {result.RmsErrorPixels:0.000} px ({quality}). " +
                        (_lensSamples.Count >= CameraCalibrationEngine.RecommendedLensSamples
                            ? "Numero consigliato di viste raggiunto."
                            : "Puoi proseguire, ma arrivare a 10 viste ben distribuite migliora la stabilità."),
                        result.RmsErrorPixels > 1.50);
                }
                catch (Exception ex)
                {
                    // If calibration throws, the sample added above stays in the lists and the
                    // exception text is shown as a warning.
                    SetLensMessage(ex.Message, true);
                }
            }
            else
            {
                SetLensMessage(
                    $"Campione {_lensSamples.Count} acquisito. Cambia posizione e inclinazione prima del prossimo.",
                    false);
            }

            // Progress and navigation are refreshed after an accepted sample, whether calibration
            // succeeded, failed or was not yet attempted. The early returns above skip this
            // refresh.
            UpdateLensProgress();
            UpdateNavigationState();
        }

        /// <summary>
        /// The camera matrix is flattened into a list and the distortion coefficients are copied
        /// into a list. The result is stamped with projection version 2 and the current UTC time.
        /// </summary>
        private void ApplyLensCalibrationResult(LensCalibrationResult result)
        {
            _workingConfiguration.CalibrationImageWidth = result.ImageWidth;
            _workingConfiguration.CalibrationImageHeight = result.ImageHeight;
            _workingConfiguration.CameraMatrix = CameraCalibrationEngine.Flatten(result.CameraMatrix).ToList();
            _workingConfiguration.DistortionCoefficients = result.DistortionCoefficients.ToList();
            _workingConfiguration.LensRmsErrorPixels = result.RmsErrorPixels;
            _workingConfiguration.LensCorrectionSkipped = false;
            _workingConfiguration.LensProjectionVersion = 2;
            _workingConfiguration.LensCalibratedUtc = DateTime.UtcNow;

            // Alignment frames are undistorted with the working configuration's lens parameters,
            // so an alignment measured with the previous lens data no longer matches and is
            // cleared.
            _workingConfiguration.ClearAlignment();
        }

        private void ResetLensSamplesButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears both sample lists and the stored overlay corners, then calls ClearCalibration
            // on the working configuration.
            _lensSamples.Clear();
            _lensSampleDescriptors.Clear();
            _lastDetectedChessboardCorners = Array.Empty<Point2f>();
            _workingConfiguration.ClearCalibration();
            AllowLensFallbackCheckBox.IsChecked = false;

            SetLensMessage("Campioni azzerati. Inizia mostrando la tavola ArUco al centro, poi copri bordi e angoli con inclinazioni diverse.", false);
            UpdateLensProgress();
            UpdateNavigationState();
        }

        // ------------------------------------------------------------------
        // AUTOMATIC ALIGNMENT
        // ------------------------------------------------------------------

        private void RefreshAlignmentLaserPortsButton_Click(object sender, RoutedEventArgs e)
        {
            // Passes the current selection as the preferred port, so it survives the refresh if
            // that port still exists.
            RefreshAlignmentLaserPorts(AlignmentLaserPortComboBox.SelectedItem?.ToString());
        }

        /// <summary>
        /// Selection order is the preferred port, then the laser's initial port name, then the
        /// first listed port, and -1 when the list is empty. All comparisons ignore case. For a
        /// network connection, the list holds only the connection's display name and no serial
        /// ports are enumerated.
        /// </summary>
        private void RefreshAlignmentLaserPorts(string preferredPort)
        {
            if (_context.LaserExecution.InitialConnection.IsNetwork)
            {
                AlignmentLaserPortComboBox.ItemsSource = new[] { _context.LaserExecution.InitialConnection.DisplayName };
                AlignmentLaserPortComboBox.SelectedIndex = 0;
                return;
            }

            // Blank names are dropped and the rest are sorted case-insensitively. Duplicates are
            // not removed.
            string[] ports = SerialPort.GetPortNames()
                .Where(port => !string.IsNullOrWhiteSpace(port))
                .OrderBy(port => port, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            AlignmentLaserPortComboBox.ItemsSource = ports;

            string selected = ports.FirstOrDefault(port =>
                string.Equals(port, preferredPort, StringComparison.OrdinalIgnoreCase));

            selected ??= ports.FirstOrDefault(port =>
                string.Equals(port, _context.LaserExecution.InitialPortName, StringComparison.OrdinalIgnoreCase));

            if (selected != null)
            {
                AlignmentLaserPortComboBox.SelectedItem = selected;
            }
            else
            {
                AlignmentLaserPortComboBox.SelectedIndex = ports.Length > 0 ? 0 : -1;
            }

            // The warning is written only when no port exists. Otherwise the status text and
            // colour are left as they were.
            if (ports.Length == 0)
            {
                AlignmentLaserStatusText.Text = Loc.T("Nessuna porta COM rilevata. Collega e accendi il laser, quindi premi “Aggiorna porte”.");
                AlignmentLaserStatusText.Foreground = FindBrush("Warning", Color.FromRgb(0xFF, 0xC6, 0x5C));
            }
        }

        /// <summary>
        /// Validates power, then speed, then port. On the first failure it shows a warning box and
        /// returns false, so some out values may already be set. A baud selection that is not an
        /// int falls back to 115200. With requirePort false, an empty port is accepted.
        /// </summary>
        private bool TryReadAlignmentLaserParameters(
            out double powerPercent,
            out double speedMmMin,
            out string portName,
            out int baudRate,
            bool requirePort = true)
        {
            powerPercent = 0.0;
            speedMmMin = 0.0;
            portName = AlignmentLaserPortComboBox.SelectedItem?.ToString()?.Trim() ?? string.Empty;
            baudRate = AlignmentLaserBaudComboBox.SelectedItem is int selectedBaudRate ? selectedBaudRate : 115200;

            // Each calibration workflow mode has its own power and speed text boxes. Any other
            // mode uses the generic alignment boxes.
            TextBox powerTextBox = _calibrationWorkflowMode switch
            {
                CalibrationWorkflowMode.ClassicCharuco => ClassicAlignmentPowerTextBox,
                CalibrationWorkflowMode.GuidedSheet => GuidedAlignmentPowerTextBox,
                _ => AlignmentPowerTextBox
            };
            TextBox speedTextBox = _calibrationWorkflowMode switch
            {
                CalibrationWorkflowMode.ClassicCharuco => ClassicAlignmentSpeedTextBox,
                CalibrationWorkflowMode.GuidedSheet => GuidedAlignmentSpeedTextBox,
                _ => AlignmentSpeedTextBox
            };

            // Power must parse, be finite and lie between 0.1 and 100 inclusive. For example, 0.05
            // or 150 is rejected before speed is read.
            if (!TryReadDouble(powerTextBox.Text, out powerPercent) ||
                !double.IsFinite(powerPercent) ||
                powerPercent < 0.1 || powerPercent > 100.0)
            {
                LocalizedMessageBox.Show(
                    this,
                    "Inserisci una potenza tra 0,1% e 100%. Usa il valore minimo che lascia un segno visibile sul materiale di scarto.",
                    "Bersagli camera",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            // The speed is parsed in the user's display unit and comes back in speedMmMin. Only
            // parse failure is checked here; no upper limit is applied.
            string speedUnitMode = LaserSpeedUnits.NormalizeSpeedUnitMode(_context.SpeedUnitMode);
            if (!LaserSpeedUnits.TryParseDisplaySpeed(speedTextBox.Text, speedUnitMode, out speedMmMin))
            {
                LocalizedMessageBox.Show(
                    this,
                    Loc.F("Dynamic.246", $"Inserisci una velocità numerica maggiore di zero in {LaserSpeedUnits.GetDisplayLabel(speedUnitMode)}. Il limite reale verrà applicato dal firmware della macchina."),
                    "Bersagli camera",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return false;
            }

            if (requirePort && string.IsNullOrWhiteSpace(portName))
            {
                LocalizedMessageBox.Show(
                    this,
                    "Nessuna porta COM selezionata. Collega il laser, premi “Aggiorna porte” e scegli la sua porta.",
                    "Bersagli camera",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        private async void RunGuidedSheetCalibrationButton_Click(object sender, RoutedEventArgs e)
        {
            // Repeated clicks are ignored while a guided run is active, while an alignment laser
            // job is running, or when no job executor is available.
            if (_guidedWorkflowBusy || _alignmentLaserRunning || _context.LaserExecution.ExecuteJobAsync == null)
            {
                return;
            }

            if (_lastOrientedFrame == null || _lastOrientedFrame.Empty())
            {
                GuidedSheetStatusText.Text = Loc.T("La webcam non sta fornendo un fotogramma live.");
                GuidedSheetStatusText.Foreground = FindBrush("Warning", Color.FromRgb(0xFF, 0xC6, 0x5C));
                return;
            }

            if (!TryReadAlignmentLaserParameters(
                out double powerPercent,
                out double speedMmMin,
                out string portName,
                out int baudRate,
                requirePort: true))
            {
                return;
            }

            // A network connection reuses a clone of the initial connection. A serial connection
            // is rebuilt from the port and baud chosen in this window.
            GrblConnectionConfiguration guidedConnection = _context.LaserExecution.InitialConnection.IsNetwork
                ? _context.LaserExecution.InitialConnection.Clone()
                : GrblConnectionConfiguration.CreateSerial(portName, baudRate);
            if (!guidedConnection.IsConfigured)
            {
                LocalizedMessageBox.Show(this, guidedConnection.ValidationError, "Calibrazione webcam", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (LocalizedMessageBox.Show(
                this,
                Loc.F("Dynamic.247", $"Metti sul piano un foglio o pannello che coincida con l'intera area di lavoro {_context.WorkAreaWidthMm:0.##} × {_context.WorkAreaHeightMm:0.##} mm.\n\n") +
                "Vectorforge farà prima una scansione completa senza ponte. Dovrai soltanto trascinare un rettangolo sul materiale nell'anteprima; al rilascio la procedura continuerà da sola incidendo marker ArUco e 9 riferimenti di precisione.\n\nLa sorgente webcam già aperta non verrà riavviata né modificata. Avviare?",
                "Calibrazione webcam guidata",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // These values are kept in fields because the second phase runs later, after the
            // user's rectangle selection, and reuses them.
            _guidedConnection = guidedConnection;
            _guidedPowerPercent = powerPercent;
            _guidedSpeedMmMin = speedMmMin;
            _guidedWorkflowBusy = true;
            _guidedSheetSelectionActive = false;
            _guidedSheetSelectionDragging = false;
            _guidedSheetImageRect = System.Windows.Rect.Empty;
            _alignmentLaserStopRequested = false;
            ResetAlignmentCaptureSession(false);
            SetAlignmentLaserRunningState(true);
            GuidedSheetStatusText.Foreground = FindBrush("Accent", Color.FromRgb(0x3D, 0x9B, 0xE9));

            // Decides whether the finally block releases _guidedWorkflowBusy. After a successful
            // scan it stays set, so the workflow remains locked while waiting for the selection.
            bool readyForSelection = false;
            try
            {
                GuidedSheetStatusText.Text = Loc.T("1/4 · Creo l'immagine completa del piano senza ponte...");
                using Mat composite = await CaptureBridgeFreeWorkspaceAsync(
                    guidedConnection,
                    message => GuidedSheetStatusText.Text = message);

                // The composite is disposed when this block ends, so ShowGuidedSheetSelection
                // keeps its own clone of it.
                ShowGuidedSheetSelection(composite);
                _guidedSheetSelectionActive = true;
                readyForSelection = true;
                GuidedSheetStatusText.Text = Loc.T("Trascina ora un rettangolo dal primo all'ultimo angolo del foglio. Al rilascio Vectorforge continuerà automaticamente.");
                GuidedSheetStatusText.Foreground = FindBrush("Good", Color.FromRgb(0x43, 0xD1, 0x7B));
            }
            catch (Exception ex)
            {
                GuidedSheetStatusText.Text = Loc.T("Scansione iniziale non completata: ") + ex.Message;
                GuidedSheetStatusText.Foreground = FindBrush("Warning", Color.FromRgb(0xFF, 0xC6, 0x5C));
            }
            finally
            {
                // The laser-running state is cleared in both outcomes, because the rectangle drag
                // happens with the machine idle.
                SetAlignmentLaserRunningState(false);
                _alignmentLaserStopRequested = false;
                if (!readyForSelection)
                {
                    _guidedWorkflowBusy = false;
                }
            }
        }

        /// <summary>
        /// Moves the bridge low and captures the free upper area, then moves it high and captures
        /// the free lower area, checking for a stop after each move. Clones of both views are kept
        /// in fields for precision detection. The composite is built off the UI thread, and the
        /// returned Mat belongs to the caller.
        /// </summary>
        private async Task<Mat> CaptureBridgeFreeWorkspaceAsync(GrblConnectionConfiguration connection, Action<string> status)
        {
            status?.Invoke("Ponte in basso · acquisisco la parte alta libera...");
            await ExecuteAutomaticAlignmentBridgeMoveAsync(connection, false);
            ThrowIfAutomaticAlignmentStopped("Spostamento ponte arrestato dall'utente.");
            using Mat topView = await CaptureFreshAlignmentFrameAsync(4, 6500);

            status?.Invoke("Ponte in alto · acquisisco la parte bassa libera...");
            await ExecuteAutomaticAlignmentBridgeMoveAsync(connection, true);
            ThrowIfAutomaticAlignmentStopped("Spostamento ponte arrestato dall'utente.");
            using Mat bottomView = await CaptureFreshAlignmentFrameAsync(4, 6500);

            // Views from any earlier scan are disposed before being replaced, so only the latest
            // pair is held.
            _alignmentTopViewFrame?.Dispose();
            _alignmentBottomViewFrame?.Dispose();
            _alignmentTopViewFrame = topView.Clone();
            _alignmentBottomViewFrame = bottomView.Clone();

            return await Task.Run(() => CameraCalibrationEngine.BuildBridgeFreeComposite(topView, bottomView));
        }

        /// <summary>
        /// Freezes the preview on a clone of the composite in single-view mode. It also clears the
        /// picked image points, resets the zoom and removes the marker overlay, so the selection
        /// starts clean.
        /// </summary>
        private void ShowGuidedSheetSelection(Mat composite)
        {
            _alignmentFrame?.Dispose();
            _alignmentFrame = composite.Clone();
            _alignmentFrozen = true;
            _activeAlignmentView = AlignmentCapturedView.Single;
            _alignmentImagePoints.Clear();
            PreviewImage.Source = CameraCalibrationEngine.ToBitmapSource(_alignmentFrame);
            PreviewResolutionText.Text = Loc.F("Direct.016", $"{_alignmentFrame.Width} × {_alignmentFrame.Height} · PIANO SENZA PONTE");
            PreviewStatusText.Text = Loc.T("Seleziona il foglio che coincide con l'area di lavoro.");
            PreviewPlaceholder.Visibility = Visibility.Collapsed;
            ResetPreviewZoom();
            PreviewMarkerCanvas.Children.Clear();
        }

        private async Task ContinueGuidedSheetCalibrationAsync()
        {
            // Missing connection, selection or frame ends the workflow quietly by releasing the
            // busy flag. The finally block below is not reached in this case.
            if (_guidedConnection == null || !_guidedConnection.IsConfigured
                || _guidedSheetImageRect.IsEmpty || _alignmentFrame == null)
            {
                _guidedWorkflowBusy = false;
                return;
            }

            _guidedSheetSelectionActive = false;
            _alignmentLaserStopRequested = false;
            SetAlignmentLaserRunningState(true);
            GuidedSheetStatusText.Foreground = FindBrush("Accent", Color.FromRgb(0x3D, 0x9B, 0xE9));

            try
            {
                DrawGuidedSheetOverlay(showMarkerPositions: true);
                GuidedSheetStatusText.Text = Loc.T("2/4 · Area acquisita. Incido i marker ArUco nelle posizioni calcolate...");
                // A short pause after drawing the overlay and status, before the engraving job
                // starts.
                await Task.Delay(350);

                string arucoGCode = BuildGuidedArucoGCode(_guidedPowerPercent, _guidedSpeedMmMin);
                await ExecuteAutomaticAlignmentJobAsync(_guidedConnection, arucoGCode, "Calibrazione fotocamera - marker ArUco guidati");
                ThrowIfAutomaticAlignmentStopped("Incisione marker ArUco arrestata dall'utente.");

                GuidedSheetStatusText.Text = Loc.T("2/4 · Rileggo il piano e riconosco i marker ArUco...");
                using Mat arucoComposite = await CaptureBridgeFreeWorkspaceAsync(
                    _guidedConnection,
                    message => GuidedSheetStatusText.Text = Loc.T("2/4 · ") + message);

                // Converts the selected rectangle into an OpenCV Rect2d so the calibration engine
                // can use it on the composite.
                var selected = new Rect2d(
                    _guidedSheetImageRect.X,
                    _guidedSheetImageRect.Y,
                    _guidedSheetImageRect.Width,
                    _guidedSheetImageRect.Height);
                // The coarse homography comes from the engraved ArUco markers inside the selected
                // rectangle, mapped to the work area in millimetres.
                AlignmentCalibrationResult coarse = await Task.Run(() =>
                    CameraCalibrationEngine.CalibrateGuidedAruco(
                        arucoComposite,
                        selected,
                        _context.WorkAreaWidthMm,
                        _context.WorkAreaHeightMm));

                GuidedSheetStatusText.Text = Loc.T("3/4 · Marker riconosciuti. Incido i 9 riferimenti di precisione...");
                string precisionGCode = BuildGuidedPrecisionGCode(_guidedPowerPercent, _guidedSpeedMmMin);
                await ExecuteAutomaticAlignmentJobAsync(_guidedConnection, precisionGCode, "Calibrazione fotocamera - 9 riferimenti di precisione");
                ThrowIfAutomaticAlignmentStopped("Incisione riferimenti di precisione arrestata dall'utente.");

                using Mat precisionComposite = await CaptureBridgeFreeWorkspaceAsync(
                    _guidedConnection,
                    message => GuidedSheetStatusText.Text = Loc.T("3/4 · ") + message);

                // Precision detection works on the two separate views stored by the last scan, not
                // on the composite.
                if (_alignmentTopViewFrame == null || _alignmentBottomViewFrame == null)
                {
                    throw new InvalidOperationException("Le due viste di precisione non sono disponibili.");
                }

                // Requests a 3×3 grid of references, and IsComplete below checks for the same 3×3
                // layout. An incomplete result throws its diagnostic text.
                AutomaticAlignmentDetectionResult detection = await Task.Run(() =>
                    CameraCalibrationEngine.DetectAutomaticAlignmentTargets(
                        _alignmentTopViewFrame,
                        _alignmentBottomViewFrame,
                        _context.WorkAreaWidthMm,
                        _context.WorkAreaHeightMm,
                        3,
                        3));

                if (!detection.IsComplete(3, 3))
                {
                    throw new InvalidOperationException(detection.DiagnosticMessage);
                }

                // Measures how far the coarse homography places each detected reference from its
                // expected workspace position. These residuals become the local correction.
                AlignmentCalibrationResult result = CameraCalibrationEngine.EvaluateAlignment(
                    coarse.HomographyToWorkspaceMm,
                    detection.ImagePoints,
                    _alignmentWorkspacePoints);

                // The correction limit is 3% of the shorter work-area side, clamped to 4–12 mm.
                // For example, 400×300 gives 9 mm, 1000×600 gives 18 mm clamped to 12, and 100×100
                // gives 3 mm raised to 4.
                double maximumCorrectionMm = Math.Clamp(
                    Math.Min(_context.WorkAreaWidthMm, _context.WorkAreaHeightMm) * 0.03,
                    4.0,
                    12.0);
                if (result.MaxErrorMm > maximumCorrectionMm)
                {
                    throw new InvalidOperationException(
                        $"I 9 riferimenti sono stati trovati, ma la correzione richiesta è troppo grande: {result.MaxErrorMm:0.00} mm (limite {maximumCorrectionMm:0.00} mm). Controlla di aver selezionato esattamente il foglio che coincide con l'area di lavoro.");
                }

                // The configuration keeps the coarse homography plus per-point residuals. Target
                // points and errors are flattened as consecutive X, Y pairs in point order.
                _workingConfiguration.ClearAlignment();
                _workingConfiguration.HomographyToWorkspaceMm = coarse.HomographyToWorkspaceMm.ToList();
                _workingConfiguration.CalibratedWorkAreaWidthMm = _context.WorkAreaWidthMm;
                _workingConfiguration.CalibratedWorkAreaHeightMm = _context.WorkAreaHeightMm;
                _workingConfiguration.AlignmentRmsErrorMm = result.RmsErrorMm;
                _workingConfiguration.AlignmentMaxErrorMm = result.MaxErrorMm;
                _workingConfiguration.AlignmentInlierCount = detection.ImagePoints.Count;
                _workingConfiguration.AlignmentCalibratedUtc = DateTime.UtcNow;
                _workingConfiguration.AlignmentCorrectionColumns = 3;
                _workingConfiguration.AlignmentCorrectionRows = 3;
                _workingConfiguration.AlignmentCorrectionTargetPointsMm = _alignmentWorkspacePoints
                    .SelectMany(point => new[] { point.X, point.Y })
                    .ToList();
                _workingConfiguration.AlignmentCorrectionErrorsMm = result.ResidualErrorsMm
                    .SelectMany(point => new[] { point.X, point.Y })
                    .ToList();
                _workingConfiguration.Normalize();
                SetWorkspaceOffsetTextBoxes();
                UpdateWorkspaceOffsetControls(rewriteTextBoxes: true);

                // The preview is frozen on the precision composite with the detected references
                // drawn, so the user can check the result.
                _alignmentFrame?.Dispose();
                _alignmentFrame = precisionComposite.Clone();
                _alignmentFrozen = true;
                PreviewImage.Source = CameraCalibrationEngine.ToBitmapSource(_alignmentFrame);
                PreviewResolutionText.Text = Loc.F("Direct.017", $"{_alignmentFrame.Width} × {_alignmentFrame.Height} · CALIBRATA");
                PreviewStatusText.Text = Loc.T("Calibrazione guidata completata.");
                _alignmentImagePoints.Clear();
                _alignmentImagePoints.AddRange(detection.ImagePoints);
                RedrawPreviewMarkers();

                GuidedSheetStatusText.Foreground = FindBrush("Good", Color.FromRgb(0x43, 0xD1, 0x7B));
                GuidedSheetStatusText.Text = Loc.F("Dynamic.248", $"4/4 · Calibrazione completata. 4 marker ArUco + 9 riferimenti rilevati automaticamente. ") +
                                             $"Correzione locale: RMS {result.RmsErrorMm:0.00} mm, massimo {result.MaxErrorMm:0.00} mm.";
                UpdateNavigationState();
            }
            catch (OperationCanceledException ex)
            {
                GuidedSheetStatusText.Foreground = FindBrush("Warning", Color.FromRgb(0xFF, 0xC6, 0x5C));
                GuidedSheetStatusText.Text = string.IsNullOrWhiteSpace(ex.Message)
                    ? Loc.K("Camera.Calibration.GuidedStopped")
                    : ex.Message;
            }
            catch (Exception ex)
            {
                GuidedSheetStatusText.Foreground = FindBrush("Warning", Color.FromRgb(0xFF, 0xC6, 0x5C));
                GuidedSheetStatusText.Text = Loc.T("Calibrazione guidata non completata: ") + ex.Message;
            }
            finally
            {
                // Every ending of the second phase releases the workflow lock and selection flags
                // and clears any stop request.
                _guidedWorkflowBusy = false;
                _guidedSheetSelectionActive = false;
                _guidedSheetSelectionDragging = false;
                SetAlignmentLaserRunningState(false);
                _alignmentLaserStopRequested = false;
            }
        }

        /// <summary>
        /// For network connections, PortName carries the host and BaudRate is 0. ShouldStop polls
        /// the stop flag, so a stop request can reach a job that is already running. The job allows
        /// one retry with a 30-second response timeout. A missing executor throws.
        /// </summary>
        private async Task ExecuteAutomaticAlignmentJobAsync(
            GrblConnectionConfiguration connection,
            string gcode,
            string jobKind)
        {
            if (_context.LaserExecution.ExecuteJobAsync == null)
            {
                throw new InvalidOperationException("Esecuzione laser non disponibile.");
            }

            var request = new LaserJobRequest
            {
                Connection = connection,
                PortName = connection.Kind == GrblConnectionKind.Serial ? connection.SerialPortName : connection.NetworkHost,
                BaudRate = connection.Kind == GrblConnectionKind.Serial ? connection.BaudRate : 0,
                GCode = gcode,
                JobId = LaserJobReportService.CreateJobId(),
                JobKind = jobKind,
                MachineProfile = _context.MachineProfileName,
                AllowSingleRetry = true,
                ResponseTimeoutMs = 30000,
                ShouldStop = () => _alignmentLaserStopRequested,
                UserLog = UpdateAlignmentLaserStatusFromLog
            };

            await _context.LaserExecution.ExecuteJobAsync(request);
        }

        /// <summary>
        /// Wraps the bridge move G-code in a normal alignment job, labelled with the target
        /// position.
        /// </summary>
        private Task ExecuteAutomaticAlignmentBridgeMoveAsync(
            GrblConnectionConfiguration connection,
            bool moveToTop)
        {
            string bridgeName = moveToTop ? "alto" : "basso";
            return ExecuteAutomaticAlignmentJobAsync(
                connection,
                BuildAlignmentBridgeMoveGCode(moveToTop),
                "Calibrazione fotocamera automatica - ponte in " + bridgeName);
        }

        /// <summary>
        /// Waits for preview frames newer than those present at call time, with at least 2 new
        /// sequence numbers and at least 1.5 s to wait. For example, (4, 6500) needs the sequence
        /// to advance by 4 within 6.5 s. It polls every 90 ms, skipping while the preview is
        /// processing, and returns an undistorted copy using the working lens parameters.
        /// </summary>
        private async Task<Mat> CaptureFreshAlignmentFrameAsync(int requiredNewFrames, int timeoutMilliseconds)
        {
            long startSequence = _lastPreviewSequence;
            long requiredSequence = startSequence + Math.Max(2, requiredNewFrames);
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(1500, timeoutMilliseconds));

            while (DateTime.UtcNow < deadline)
            {
                // Checked on every poll, so a stop during the wait ends it within about 90 ms.
                ThrowIfAutomaticAlignmentStopped("Calibrazione automatica arrestata durante l'acquisizione.");

                if (!_isPreviewProcessing &&
                    _lastPreviewSequence >= requiredSequence &&
                    _lastOrientedFrame != null &&
                    !_lastOrientedFrame.Empty())
                {
                    using Mat orientedFrame = _lastOrientedFrame.Clone();
                    return await Task.Run(() => CameraCalibrationEngine.Undistort(orientedFrame, _workingConfiguration));
                }

                await Task.Delay(90);
            }

            throw new TimeoutException("La webcam non ha fornito abbastanza fotogrammi nuovi dopo lo spostamento del ponte.");
        }

        /// <summary>
        /// Throws OperationCanceledException, which the guided continuation catches separately from
        /// other errors.
        /// </summary>
        private void ThrowIfAutomaticAlignmentStopped(string message)
        {
            if (_alignmentLaserStopRequested)
            {
                throw new OperationCanceledException(message);
            }
        }

        /// <summary>
        /// The result works out to 0.081 times the shorter work-area side, clamped to 3–10 mm. For
        /// example, 400×300 gives 270/2 × 0.18 = 24.3, clamped to 10, and 50×40 gives 36/2 × 0.18 =
        /// 3.24.
        /// </summary>
        private double GetAutomaticAlignmentMaximumBaseErrorMm()
        {
            double allowedWidthMm = Math.Max(1.0, _context.WorkAreaWidthMm * 0.90);
            double allowedHeightMm = Math.Max(1.0, _context.WorkAreaHeightMm * 0.90);
            double maximumCenterOffsetMm = allowedWidthMm / 2;
            double maximumVerticalCenterOffsetMm = allowedHeightMm / 2;

            return Math.Clamp(
                Math.Min(maximumCenterOffsetMm, maximumVerticalCenterOffsetMm) * 0.18,
                3.0,
                10.0);
        }
    }
}
