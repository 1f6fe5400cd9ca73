/*
 * Runs the camera alignment step of the setup window. It sends short G-code jobs through the
 * context's laser-execution delegate, either to engrave the calibration targets or to park the
 * bridge at the top or bottom of the work area. It also captures undistorted camera frames, either
 * as a two-view pair (top area clear, bottom area clear) or as one frozen frame, and keeps every
 * related control's enabled state in step. The handlers share a set of fields: the running and
 * stop-request flags, the minimum preview sequence a capture must exceed, and three owned OpenCV
 * Mats. Each Mat is disposed before it is replaced or cleared.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OpenCvSharp;
using Mitania.Localization;

namespace Mitania;

public partial class CameraSetupWindow : System.Windows.Window
{
    /// <summary>
    /// Engraves the targets: it checks the guards, reads and validates the parameters, resolves the
    /// connection, asks for confirmation, then builds the G-code and awaits the job. Success, a
    /// user stop and a failure each end in their own status text and message, and the finally block
    /// always restores the controls.
    /// </summary>
    private async void RunAlignmentLaserButton_Click(object sender, RoutedEventArgs e)
    {
        // This is an async void handler, so the running flag is what stops a second click from
        // starting a parallel job while the first one is awaited.
        if (_alignmentLaserRunning || _context.LaserExecution.ExecuteJobAsync is null)
            return;
        // requirePort is true here because a real job needs a serial port; the export path reads
        // the same values without one.
        if (!TryReadAlignmentLaserParameters(out double powerPercent, out double feedRateMmMin,
            out string portName, out int baudRate, requirePort: true))
            return;

        // A network connection comes from the window's initial connection, cloned so this job can
        // use it on its own. Otherwise a serial connection is built from the port and baud just
        // read.
        GrblConnectionConfiguration connection = _context.LaserExecution.InitialConnection.IsNetwork
            ? _context.LaserExecution.InitialConnection.Clone()
            : GrblConnectionConfiguration.CreateSerial(portName, baudRate);
        if (!connection.IsConfigured)
        {
            LocalizedMessageBox.Show(this, connection.ValidationError, "Bersagli camera", MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Maps the percentage onto the controller's S range and clamps it so the job never uses S0
        // and never exceeds the maximum. For example, with MaxSValue 1000, 12.5% gives S125, 0.01%
        // rounds to 0 and is raised to S1, and 150% becomes S1000.
        int sValue = Math.Clamp((int)Math.Round(_context.MaxSValue * powerPercent / 100.0),
            1, _context.MaxSValue);
        string speedMode = LaserSpeedUnits.NormalizeSpeedUnitMode(_context.SpeedUnitMode);
        double speedToShow = LaserSpeedUnits.ToDisplayUnit(feedRateMmMin, speedMode);

        // In mm/s mode the raw mm/min feed sent to the machine is shown next to the converted
        // display value, so the user sees both numbers.
        string speedDetails = LaserSpeedUnits.IsMmSec(speedMode)
            ? $" · F{feedRateMmMin:0.##} mm/min"
            : string.Empty;
        MessageBoxResult confirmation = LocalizedMessageBox.Show(
            this,
            Loc.F("Dynamic.253", $"Il laser inciderà 9 croci sull'intera area {_context.WorkAreaWidthMm:0.##} × {_context.WorkAreaHeightMm:0.##} mm.\n\n") +
            $"Collegamento: {connection.DisplayName}\n" +
            $"Potenza: {powerPercent:0.##}% (S{sValue})\n" +
            $"Velocità: {speedToShow:0.###} {LaserSpeedUnits.GetDisplayLabel(speedMode)}{speedDetails}\n\n" +
            "Metti un materiale di scarto, verifica che l'area sia libera, indossa le protezioni previste dalla macchina e resta presente. Avviare ora?",
            "Incisione bersagli calibrazione",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirmation != MessageBoxResult.Yes)
            return;

        string gCode = BuildAlignmentTargetGCode(powerPercent, feedRateMmMin);
        // Disposes any captured views and clears the picked image points and the configuration's
        // alignment, so nothing from an earlier capture is matched against the new engraving.
        ResetAlignmentCaptureSession(clearPoints: true);
        // The stop flag is cleared before the running state is set, so a stop left over from an
        // earlier run cannot cancel this job at once.
        _alignmentLaserStopRequested = false;
        SetAlignmentLaserRunningState(true);
        AlignmentLaserStatusText.Foreground = FindBrush("Accent", Color.FromRgb(61, 155, 233));
        AlignmentLaserStatusText.Text = Loc.F("Dynamic.254", $"Invio dei bersagli a {connection.DisplayName}...");

        try
        {
            // For a network connection PortName carries the host and BaudRate is 0. ShouldStop is
            // a closure that reads the field on every call, so a Stop click during the await is
            // seen by the running job.
            var request = new LaserJobRequest
            {
                Connection = connection,
                PortName = connection.Kind == GrblConnectionKind.Serial ? connection.SerialPortName : connection.NetworkHost,
                BaudRate = connection.Kind == GrblConnectionKind.Serial ? connection.BaudRate : 0,
                GCode = gCode,
                JobId = LaserJobReportService.CreateJobId(),
                JobKind = "Calibrazione fotocamera - incisione bersagli",
                MachineProfile = _context.MachineProfileName,
                AllowSingleRetry = true,
                ResponseTimeoutMs = 30000,
                ShouldStop = () => _alignmentLaserStopRequested,
                UserLog = UpdateAlignmentLaserStatusFromLog
            };
            await _context.LaserExecution.ExecuteJobAsync(request);
            // A job that returned because a stop was requested is reported as a cancellation
            // rather than a success, by throwing into the handler's own catch block.
            if (_alignmentLaserStopRequested)
                throw new OperationCanceledException("Incisione bersagli arrestata dall'utente.");

            AlignmentLaserStatusText.Foreground = FindBrush("Good", Color.FromRgb(67, 209, 123));
            AlignmentLaserStatusText.Text = Loc.T(
                "Bersagli completati. Il video resta live: libera prima la parte alta e poi la parte bassa usando i due passaggi di acquisizione.");
            // Captures are refused until the preview sequence moves past this value, so only a
            // frame produced after the job finished can be used. For example, if the sequence is
            // 340 here, capture becomes possible at 341.
            _alignmentMinimumCaptureSequence = _lastPreviewSequence;
            SetAlignmentMessage(
                "Ora porta il ponte in basso e acquisisci la parte alta libera. Vectorforge non bloccherà più automaticamente un'immagine con la barra davanti ai crocini.",
                success: false);
        }
        catch (OperationCanceledException cancelled)
        {
            AlignmentLaserStatusText.Foreground = FindBrush("Warning", Color.FromRgb(255, 198, 92));
            // A cancellation with an empty message falls back to the localized "engraving stopped"
            // text.
            AlignmentLaserStatusText.Text = string.IsNullOrWhiteSpace(cancelled.Message)
                ? Loc.K("Camera.EngravingStopped")
                : cancelled.Message;
            SetAlignmentMessage(
                "L'incisione non è stata completata. Se i bersagli sono parziali, non usarli: sostituisci il materiale e ripeti il lavoro.",
                success: true);
        }
        catch (Exception ex)
        {
            AlignmentLaserStatusText.Foreground = FindBrush("Warning", Color.FromRgb(255, 198, 92));
            AlignmentLaserStatusText.Text = Loc.T("Invio non riuscito: ") + ex.Message;
            SetAlignmentMessage(
                "Il laser non ha completato i bersagli. Controlla collegamento e stato GRBL prima di riprovare.",
                success: true);
        }
        finally
        {
            // Runs on every outcome, re-enabling the controls and clearing the stop flag so the
            // next job starts clean.
            SetAlignmentLaserRunningState(false);
            _alignmentLaserStopRequested = false;
        }
    }

    /// <summary>
    /// Stop only raises the flag; the running job polls it through ShouldStop. The Stop button is
    /// disabled so the request is not repeated, and the next call to SetAlignmentLaserRunningState
    /// turns it back on.
    /// </summary>
    private void StopAlignmentLaserButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_alignmentLaserRunning)
            return;

        _alignmentLaserStopRequested = true;
        StopAlignmentLaserButton.IsEnabled = false;
        AlignmentLaserStatusText.Foreground = FindBrush("Warning", Color.FromRgb(255, 198, 92));
        AlignmentLaserStatusText.Text = Loc.T("ARRESTO richiesto: attendo la conferma del controller GRBL...");
    }

    /// <summary>
    /// One place that toggles every control during a laser job. Buttons that send work to the laser
    /// also need the ExecuteJobAsync delegate to be present.
    /// </summary>
    private void SetAlignmentLaserRunningState(bool running)
    {
        _alignmentLaserRunning = running;
        RunAutomaticAlignmentButton.IsEnabled = !running && _context.LaserExecution.ExecuteJobAsync != null;
        RunGuidedSheetCalibrationButton.IsEnabled = !running && !_guidedWorkflowBusy && _context.LaserExecution.ExecuteJobAsync != null;
        RunAlignmentLaserButton.IsEnabled = !running && _context.LaserExecution.ExecuteJobAsync != null;
        StopAlignmentLaserButton.IsEnabled = running;
        SaveAlignmentGCodeButton.IsEnabled = !running;
        // The freeze and capture buttons set here are set again by UpdateAlignmentCaptureControls
        // below, which applies the stricter live-frame and preview-sequence rules, so its values
        // win.
        FreezeAlignmentButton.IsEnabled = !running && _lastOrientedFrame != null;
        MoveAlignmentBridgeTopButton.IsEnabled = !running && _context.LaserExecution.ExecuteJobAsync != null;
        MoveAlignmentBridgeBottomButton.IsEnabled = !running && _context.LaserExecution.ExecuteJobAsync != null;
        CaptureAlignmentTopViewButton.IsEnabled = !running && !_alignmentFrozen && _lastOrientedFrame != null;
        CaptureAlignmentBottomViewButton.IsEnabled = !running && !_alignmentFrozen && _lastOrientedFrame != null;
        ResetAlignmentViewsButton.IsEnabled = !running
            && (_alignmentTopViewFrame != null || _alignmentBottomViewFrame != null || _alignmentFrozen);
        BackButton.IsEnabled = !running && !_guidedWorkflowBusy && _currentStep > 0;
        // While idle, Next keeps whatever state it had; it is recomputed only once a job ends,
        // through UpdateNavigationState.
        NextButton.IsEnabled = !running && NextButton.IsEnabled;
        CancelButton.IsEnabled = !running;
        // The port and baud pickers are locked for network connections because a network job does
        // not use them.
        AlignmentLaserPortComboBox.IsEnabled = !running && !_context.LaserExecution.InitialConnection.IsNetwork;
        AlignmentLaserBaudComboBox.IsEnabled = !running && !_context.LaserExecution.InitialConnection.IsNetwork;
        AlignmentPowerTextBox.IsEnabled = !running;
        AlignmentSpeedTextBox.IsEnabled = !running;
        GuidedAlignmentPowerTextBox.IsEnabled = !running;
        GuidedAlignmentSpeedTextBox.IsEnabled = !running;
        ClassicAlignmentPowerTextBox.IsEnabled = !running;
        ClassicAlignmentSpeedTextBox.IsEnabled = !running;
        AlignmentLaserProgressBar.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        UpdateAlignmentCaptureControls();
        if (!running)
            UpdateNavigationState();
    }

    private async void MoveAlignmentBridgeTopButton_Click(object sender, RoutedEventArgs e)
    {
        await MoveAlignmentBridgeAsync(moveToTop: true);
    }

    private async void MoveAlignmentBridgeBottomButton_Click(object sender, RoutedEventArgs e)
    {
        await MoveAlignmentBridgeAsync(moveToTop: false);
    }

    /// <summary>
    /// Shared by both bridge buttons. Unlike engraving, it asks for no confirmation and keeps the
    /// captured views and picked points, so the second view can be taken after the move.
    /// </summary>
    private async System.Threading.Tasks.Task MoveAlignmentBridgeAsync(bool moveToTop)
    {
        if (_alignmentLaserRunning || _context.LaserExecution.ExecuteJobAsync is null)
            return;
        // Shows its own warning when the connection is not configured, so this method just
        // returns.
        if (!TryResolveAlignmentConnection(out GrblConnectionConfiguration connection))
            return;

        string destination = moveToTop ? "alto" : "basso";
        _alignmentLaserStopRequested = false;
        SetAlignmentLaserRunningState(true);
        AlignmentLaserStatusText.Foreground = FindBrush("Accent", Color.FromRgb(61, 155, 233));
        AlignmentLaserStatusText.Text = Loc.F("Dynamic.255", $"Spostamento del ponte in {destination}...");
        try
        {
            var request = new LaserJobRequest
            {
                Connection = connection,
                PortName = connection.Kind == GrblConnectionKind.Serial ? connection.SerialPortName : connection.NetworkHost,
                BaudRate = connection.Kind == GrblConnectionKind.Serial ? connection.BaudRate : 0,
                GCode = BuildAlignmentBridgeMoveGCode(moveToTop),
                JobId = LaserJobReportService.CreateJobId(),
                JobKind = "Calibrazione fotocamera - ponte in " + destination,
                MachineProfile = _context.MachineProfileName,
                AllowSingleRetry = true,
                ResponseTimeoutMs = 30000,
                ShouldStop = () => _alignmentLaserStopRequested,
                UserLog = UpdateAlignmentLaserStatusFromLog
            };
            await _context.LaserExecution.ExecuteJobAsync(request);
            // As with engraving, a stop request seen after the await is turned into a
            // cancellation.
            if (_alignmentLaserStopRequested)
                throw new OperationCanceledException("Spostamento del ponte arrestato dall'utente.");
            AlignmentLaserStatusText.Foreground = FindBrush("Good", Color.FromRgb(67, 209, 123));
            AlignmentLaserStatusText.Text = Loc.F("Dynamic.256", $"Ponte fermo in {destination}. Controlla il video live e acquisisci la parte rimasta libera.");
            // Sets the same sequence gate used after engraving: a capture needs a frame newer than
            // the one current when the move ended.
            _alignmentMinimumCaptureSequence = _lastPreviewSequence;
            // With the bridge at one end, the opposite half of the bed is the part left clear for
            // capture.
            AlignmentCaptureStatusText.Text = moveToTop
                ? "Ponte in alto: ora acquisisci la parte BASSA libera."
                : "Ponte in basso: ora acquisisci la parte ALTA libera.";
        }
        catch (OperationCanceledException cancelled)
        {
            AlignmentLaserStatusText.Foreground = FindBrush("Warning", Color.FromRgb(255, 198, 92));
            AlignmentLaserStatusText.Text = string.IsNullOrWhiteSpace(cancelled.Message)
                ? Loc.K("Camera.MoveStopped")
                : cancelled.Message;
        }
        catch (Exception error)
        {
            AlignmentLaserStatusText.Foreground = FindBrush("Warning", Color.FromRgb(255, 198, 92));
            AlignmentLaserStatusText.Text = Loc.T("Spostamento non riuscito: ") + error.Message;
        }
        finally
        {
            SetAlignmentLaserRunningState(false);
            _alignmentLaserStopRequested = false;
        }
    }

    /// <summary>
    /// Builds the connection for a bridge move. A network connection is cloned; a serial one uses
    /// the selected port, or an empty string if none is selected, and the selected baud or 115200
    /// when the item is missing or not an int. IsConfigured decides whether the move can run.
    /// </summary>
    private bool TryResolveAlignmentConnection(out GrblConnectionConfiguration connection)
    {
        if (_context.LaserExecution.InitialConnection.IsNetwork)
        {
            connection = _context.LaserExecution.InitialConnection.Clone();
        }
        else
        {
            string port = AlignmentLaserPortComboBox.SelectedItem?.ToString()?.Trim() ?? string.Empty;
            int baud = AlignmentLaserBaudComboBox.SelectedItem is int selectedBaud ? selectedBaud : 115200;
            connection = GrblConnectionConfiguration.CreateSerial(port, baud);
        }
        if (connection.IsConfigured)
            return true;
        LocalizedMessageBox.Show(this, connection.ValidationError, "Spostamento ponte camera", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Targets the horizontal centre of the work area at a small margin from the top or bottom
    /// edge, in canvas millimetres, then converts the point with CanvasToMachine.
    /// </summary>
    private string BuildAlignmentBridgeMoveGCode(bool moveToTop)
    {
        // The margin is 0.25% of the height, held between 0.5 and 1.5 mm. For example, a 400 mm
        // height gives 1.0 mm, 100 mm gives 0.25 mm raised to 0.5 mm, and 800 mm gives 2 mm
        // lowered to 1.5 mm.
        double marginMm = Math.Clamp(_context.WorkAreaHeightMm * 0.0025, 0.5, 1.5);
        // Math.Max keeps the bottom target from falling below the top margin when the height is
        // smaller than twice the margin.
        double yMm = moveToTop ? marginMm : Math.Max(marginMm, _context.WorkAreaHeightMm - marginMm);
        Point2d machinePoint = CanvasToMachine(new Point2d(_context.WorkAreaWidthMm * 0.5, yMm));
        // The travel speed is held between 300 and 20000 mm/min whatever the context default is.
        double feedRate = Math.Clamp(_context.DefaultTravelSpeedMmMin, 300.0, 20000.0);
        var gcode = new System.Text.StringBuilder();
        gcode.AppendLine("; Vectorforge - spostamento ponte per acquisizione camera");
        // G21 selects millimetres and G90 absolute coordinates, so the G0 target is an absolute
        // machine position.
        gcode.AppendLine("G21");
        gcode.AppendLine("G90");
        // M5 before and after the move keeps the laser off. The G4 P0.5 dwell pauses half a second
        // after the rapid move.
        gcode.AppendLine("M5");
        gcode.AppendLine($"G0 X{Fmt(machinePoint.X)} Y{Fmt(machinePoint.Y)} F{Fmt(feedRate)}");
        gcode.AppendLine("G4 P0.5");
        gcode.AppendLine("M5");
        return gcode.ToString();
    }

    private void CaptureAlignmentTopViewButton_Click(object sender, RoutedEventArgs e)
    {
        CaptureAlignmentView(AlignmentCapturedView.TopArea);
    }

    private void CaptureAlignmentBottomViewButton_Click(object sender, RoutedEventArgs e)
    {
        CaptureAlignmentView(AlignmentCapturedView.BottomArea);
    }

    /// <summary>
    /// The checks run in order: a frozen view blocks replacing a capture, then a live frame must
    /// exist, then that frame must be newer than the last bridge move or engraving. The frame is
    /// undistorted with the working configuration before it is stored.
    /// </summary>
    private void CaptureAlignmentView(AlignmentCapturedView view)
    {
        if (_alignmentFrozen)
        {
            SetAlignmentMessage("Premi “Rifai acquisizioni” prima di sostituire una delle due viste.", success: true);
            return;
        }
        if (_lastOrientedFrame is null || _lastOrientedFrame.Empty())
        {
            SetAlignmentMessage("Nessun fotogramma live disponibile.", success: true);
            return;
        }
        if (_lastPreviewSequence <= _alignmentMinimumCaptureSequence)
        {
            SetAlignmentMessage("Attendi il prossimo fotogramma: la camera sta ancora aggiornando l'immagine dopo lo spostamento del ponte.", success: true);
            return;
        }

        try
        {
            Mat undistorted = CameraCalibrationEngine.Undistort(_lastOrientedFrame, _workingConfiguration);
            if (view == AlignmentCapturedView.TopArea)
            {
                // The slot owns its Mat, so the previous capture is disposed before the new one
                // replaces it.
                _alignmentTopViewFrame?.Dispose();
                _alignmentTopViewFrame = undistorted;
            }
            else
            {
                _alignmentBottomViewFrame?.Dispose();
                _alignmentBottomViewFrame = undistorted;
            }

            // Any new capture invalidates the picked points and the stored alignment, because the
            // points belong to the pair of views.
            _alignmentImagePoints.Clear();
            _workingConfiguration.ClearAlignment();
            UpdateAlignmentCaptureControls();
            // Once both views exist, the top view is frozen on screen for point picking; otherwise
            // the status explains which half is still missing.
            if (_alignmentTopViewFrame != null && _alignmentBottomViewFrame != null)
            {
                ActivateAlignmentView(AlignmentCapturedView.TopArea,
                    "Due viste acquisite. Seleziona i punti 1–6 sulla parte ALTA; al punto 7 Vectorforge passerà automaticamente alla parte BASSA.");
                AlignmentCaptureStatusText.Text = Loc.T("Doppia acquisizione completa: parte ALTA e parte BASSA disponibili.");
                SetAlignmentMessage("Inizia dal bersaglio alto a sinistra. Puoi cambiare vista in qualsiasi momento senza perdere i punti.", success: false);
            }
            else
            {
                string captured = view == AlignmentCapturedView.TopArea ? "ALTA" : "BASSA";
                string missing = view == AlignmentCapturedView.TopArea ? "BASSA" : "ALTA";
                AlignmentCaptureStatusText.Text = Loc.F("Dynamic.257", $"Parte {captured} salvata. Sposta il ponte all'altro estremo e acquisisci la parte {missing}.");
                PreviewStatusText.Text = Loc.F("Dynamic.258", $"Parte {captured} acquisita; il video resta live per il secondo passaggio.");
                UpdateAlignmentProgress();
                RedrawPreviewMarkers();
            }
        }
        catch (Exception error)
        {
            SetAlignmentMessage("Acquisizione non riuscita: " + error.Message, success: true);
        }
    }

    private void ShowAlignmentTopViewButton_Click(object sender, RoutedEventArgs e)
    {
        ActivateAlignmentView(
            AlignmentCapturedView.TopArea,
            "Vista con la parte ALTA libera.");
    }

    private void ShowAlignmentBottomViewButton_Click(object sender, RoutedEventArgs e)
    {
        ActivateAlignmentView(
            AlignmentCapturedView.BottomArea,
            "Vista con la parte BASSA libera.");
    }

    /// <summary>
    /// Shows a stored capture as the frozen working frame. It clones the stored Mat so
    /// _alignmentFrame can be disposed on the next switch without touching the capture. Points are
    /// not cleared, so switching views keeps them.
    /// </summary>
    private void ActivateAlignmentView(AlignmentCapturedView view, string previewStatus)
    {
        Mat? source = view switch
        {
            AlignmentCapturedView.TopArea => _alignmentTopViewFrame,
            AlignmentCapturedView.BottomArea => _alignmentBottomViewFrame,
            _ => null
        };
        if (source is null || source.Empty())
        {
            SetAlignmentMessage("La vista richiesta non è stata ancora acquisita.", success: true);
            return;
        }

        _alignmentFrame?.Dispose();
        _alignmentFrame = source.Clone();
        // _alignmentFrozen covers both two-view and single-frame mode; while it is set the capture
        // buttons stay disabled until a reset.
        _alignmentFrozen = true;
        _activeAlignmentView = view;
        FreezeAlignmentButton.Content = Loc.T("Torna all'anteprima live");
        PreviewImage.Source = CameraCalibrationEngine.ToBitmapSource(_alignmentFrame);
        PreviewResolutionText.Text =
            Loc.F("Direct.018", $"{_alignmentFrame.Width} × {_alignmentFrame.Height} · DOPPIA VISTA");
        PreviewStatusText.Text = previewStatus;
        ResetPreviewZoom();
        UpdateAlignmentCaptureControls();
        UpdateAlignmentProgress();
        UpdateWorkspaceOffsetControls(true);
        RedrawPreviewMarkers();
    }

    private void ResetAlignmentViewsButton_Click(object sender, RoutedEventArgs e)
    {
        ResetAlignmentCaptureSession(clearPoints: true);
        AlignmentCaptureStatusText.Text = Loc.T("Acquisizioni azzerate. Libera prima una metà del piano e acquisiscila.");
        SetAlignmentMessage("Video live ripristinato. Ripeti i due passaggi senza muovere camera o materiale.", success: false);
    }

    /// <summary>
    /// Disposes all three owned Mats and nulls them, and the mode returns to None. Every caller in
    /// this file passes clearPoints true.
    /// </summary>
    private void ResetAlignmentCaptureSession(bool clearPoints)
    {
        _alignmentFrozen = false;
        _activeAlignmentView = AlignmentCapturedView.None;
        _alignmentFrame?.Dispose();
        _alignmentTopViewFrame?.Dispose();
        _alignmentBottomViewFrame?.Dispose();
        _alignmentFrame = null;
        _alignmentTopViewFrame = null;
        _alignmentBottomViewFrame = null;
        if (clearPoints)
        {
            _alignmentImagePoints.Clear();
            _workingConfiguration.ClearAlignment();
        }
        FreezeAlignmentButton.Content = Loc.T("Usa un solo fotogramma");
        // The live preview is restored only when a live frame exists; otherwise the current image
        // source is left as it is.
        if (_lastOrientedFrame != null && !_lastOrientedFrame.Empty())
        {
            PreviewImage.Source = CameraCalibrationEngine.ToBitmapSource(_lastOrientedFrame);
            PreviewResolutionText.Text = $"{_lastOrientedFrame.Width} × {_lastOrientedFrame.Height}";
            PreviewPlaceholder.Visibility = Visibility.Collapsed;
        }
        PreviewStatusText.Text = Loc.T("Anteprima live.");
        ResetPreviewZoom();
        UpdateAlignmentCaptureControls();
        UpdateAlignmentProgress();
        RedrawPreviewMarkers();
    }

    /// <summary>
    /// Works out capture and view-switch availability from the current frames. A new view needs a
    /// live frame whose sequence is past the minimum set after the last laser job.
    /// </summary>
    private void UpdateAlignmentCaptureControls()
    {
        bool running = _alignmentLaserRunning;
        bool hasTopView = _alignmentTopViewFrame != null && !_alignmentTopViewFrame.Empty();
        bool hasBottomView = _alignmentBottomViewFrame != null && !_alignmentBottomViewFrame.Empty();
        bool hasLiveFrame = _lastOrientedFrame != null && !_lastOrientedFrame.Empty();
        bool canCaptureNewView = hasLiveFrame && _lastPreviewSequence > _alignmentMinimumCaptureSequence;

        MoveAlignmentBridgeTopButton.IsEnabled = !running && _context.LaserExecution.ExecuteJobAsync != null;
        MoveAlignmentBridgeBottomButton.IsEnabled = !running && _context.LaserExecution.ExecuteJobAsync != null;
        CaptureAlignmentTopViewButton.IsEnabled = !running && !_alignmentFrozen && canCaptureNewView;
        CaptureAlignmentBottomViewButton.IsEnabled = !running && !_alignmentFrozen && canCaptureNewView;
        ShowAlignmentTopViewButton.IsEnabled = !running && _alignmentFrozen && hasTopView;
        ShowAlignmentBottomViewButton.IsEnabled = !running && _alignmentFrozen && hasBottomView;
        ResetAlignmentViewsButton.IsEnabled = !running && (hasTopView || hasBottomView || _alignmentFrozen);
        FreezeAlignmentButton.IsEnabled = !running && hasLiveFrame;
        // Bold marks which stored view is on screen; in single-frame mode neither button is bold.
        ShowAlignmentTopViewButton.FontWeight = _activeAlignmentView == AlignmentCapturedView.TopArea ? FontWeights.Bold : FontWeights.Normal;
        ShowAlignmentBottomViewButton.FontWeight = _activeAlignmentView == AlignmentCapturedView.BottomArea ? FontWeights.Bold : FontWeights.Normal;
    }

    /// <summary>
    /// The job's log callback may run off the UI thread, so updates are applied directly when
    /// already on the dispatcher and posted with BeginInvoke otherwise. Blank messages are ignored.
    /// </summary>
    private void UpdateAlignmentLaserStatusFromLog(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;
        if (Dispatcher.CheckAccess())
            ApplyAlignmentLog();
        else
            Dispatcher.BeginInvoke(new Action(ApplyAlignmentLog));

        void ApplyAlignmentLog()
        {
            string trimmed = message.Trim();
            AlignmentLaserStatusText.Foreground = FindBrush("Text", Color.FromRgb(232, 241, 255));
            // Long lines are cut to fit the status text: anything over 105 characters becomes its
            // first 102 characters plus "...", 105 in total.
            AlignmentLaserStatusText.Text = trimmed.Length <= 105 ? trimmed : trimmed[..102] + "...";
        }
    }

    /// <summary>
    /// Exports the same target G-code the engrave button sends, so the job can be run elsewhere. No
    /// port is needed, so requirePort is false and the port and baud outputs are discarded.
    /// </summary>
    private void SaveAlignmentGCodeButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_context.CanExportExternalFiles)
        {
            LocalizedMessageBox.Show(this,
                "L’esportazione del G-code di calibrazione non è disponibile con la configurazione corrente. Puoi comunque eseguire la calibrazione direttamente da Vectorforge.",
                "Vectorforge",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }
        if (!TryReadAlignmentLaserParameters(out double powerPercent, out double feedRateMmMin,
            out _, out _, requirePort: false))
            return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = Loc.T("Salva G-code bersagli calibrazione camera"),
            Filter = "G-code (*.gcode;*.nc)|*.gcode;*.nc|Tutti i file (*.*)|*.*",
            FileName = "Vectorforge_bersagli_calibrazione_camera.gcode",
            AddExtension = true,
            DefaultExt = ".gcode"
        };
        if (dialog.ShowDialog(this) != true)
            return;

        string gCode = BuildAlignmentTargetGCode(powerPercent, feedRateMmMin);
        try
        {
            // UTF8Encoding(false) writes the file without a byte-order mark. A write failure is
            // shown in the result text and the success message is skipped.
            System.IO.File.WriteAllText(dialog.FileName, gCode, new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            AlignmentResultText.Foreground = FindBrush("Warning", Color.FromRgb(255, 198, 92));
            AlignmentResultText.Text = Loc.T("Salvataggio non riuscito: ") + ex.Message;
            return;
        }

        AlignmentResultText.Foreground = FindBrush("Good", Color.FromRgb(67, 209, 123));
        AlignmentResultText.Text = Loc.T(
            "Copia G-code salvata. Dopo l'incisione torna qui, libera alternativamente la parte alta e quella bassa e usa le due acquisizioni.");
    }

    /// <summary>
    /// Works as a toggle: while frozen it returns to live preview and clears views and points;
    /// otherwise it freezes the current live frame.
    /// </summary>
    private void FreezeAlignmentButton_Click(object sender, RoutedEventArgs e)
    {
        if (_alignmentFrozen)
        {
            ResetAlignmentCaptureSession(clearPoints: true);
            AlignmentCaptureStatusText.Text = Loc.T("Anteprima live ripristinata. Le viste precedenti sono state liberate.");
            return;
        }
        if (_lastOrientedFrame is null || _lastOrientedFrame.Empty())
        {
            SetAlignmentMessage("Nessun fotogramma disponibile.", success: true);
            return;
        }
        try
        {
            FreezeCurrentAlignmentFrame("Clicca il centro delle croci nell'ordine indicato. Il punto viene raffinato automaticamente a livello sub-pixel quando possibile.");
        }
        catch (Exception error)
        {
            SetAlignmentMessage(error.Message, success: true);
        }
    }

    /// <summary>
    /// Single-frame mode discards any two-view captures, undistorts the current live frame into the
    /// working frame, and clears picked points and alignment. Unlike CaptureAlignmentView it does
    /// not check the preview sequence. It throws when there is no frame; the click handler turns
    /// that into a message.
    /// </summary>
    private void FreezeCurrentAlignmentFrame(string previewStatus)
    {
        if (_lastOrientedFrame is null || _lastOrientedFrame.Empty())
            throw new InvalidOperationException("Nessun fotogramma disponibile da bloccare.");

        _alignmentTopViewFrame?.Dispose();
        _alignmentBottomViewFrame?.Dispose();
        _alignmentTopViewFrame = null;
        _alignmentBottomViewFrame = null;
        _alignmentFrame?.Dispose();
        _alignmentFrame = CameraCalibrationEngine.Undistort(_lastOrientedFrame, _workingConfiguration);
        _alignmentFrozen = true;
        _activeAlignmentView = AlignmentCapturedView.Single;
        _alignmentImagePoints.Clear();
        _workingConfiguration.ClearAlignment();
        FreezeAlignmentButton.Content = Loc.T("Torna all'anteprima live");
        AlignmentCaptureStatusText.Text = Loc.T("Modalità singolo fotogramma attiva.");
        PreviewImage.Source = CameraCalibrationEngine.ToBitmapSource(_alignmentFrame);
        PreviewResolutionText.Text =
            Loc.F("Direct.019", $"{_alignmentFrame.Width} × {_alignmentFrame.Height} · BLOCCATO");
        PreviewStatusText.Text = previewStatus;
        ResetPreviewZoom();
        UpdateAlignmentCaptureControls();
        UpdateAlignmentProgress();
        RedrawPreviewMarkers();
    }
}
