/*
 * Runs the automatic camera-to-bed alignment from one button click. It checks for a live frame and
 * valid laser settings and asks the user to confirm. It then either burns a 3 × 3 grid of
 * reference marks or reuses marks already on the material. Next it moves the bridge down and then
 * up, grabbing a fresh frame at each end, and finds the references in both views off the UI
 * thread. Finally it fits a homography plus a 3 × 3 local correction and writes them into
 * _workingConfiguration. The running flag, the stop flag and the two saved view frames are shared
 * state, set or replaced around each run.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using OpenCvSharp;
using OpenCvSharp.Aruco;
using SkiaSharp;
using Mitania.Localization;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using CheckBox = System.Windows.Controls.CheckBox;
using ColorConverter = System.Windows.Media.ColorConverter;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using RegularExpressions = System.Text.RegularExpressions;
using TextBox = System.Windows.Controls.TextBox;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace Mitania;

public partial class CameraSetupWindow : System.Windows.Window
{
    private enum AlignmentCapturedView
    {
        None,
        Single,
        TopArea,
        BottomArea
    }

    private enum CalibrationWorkflowMode
    {
        ClassicCharuco,
        AutomaticGrid,
        GuidedSheet
    }

    /// <summary>
    /// Every exception from the awaited steps is caught inside, so none escapes this async void
    /// handler. The finally restores the running state and stop flag whichever way the run ends.
    /// </summary>
    private async void DetectAutomaticAlignmentButton_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while a laser run is active or when no job executor delegate is
        // available.
        if (_alignmentLaserRunning || _context.LaserExecution.ExecuteJobAsync is null)
            return;

        if (_lastOrientedFrame is null || _lastOrientedFrame.Empty())
        {
            SetAlignmentMessage("La webcam non sta fornendo un fotogramma live. Riprova il collegamento prima della calibrazione automatica.", true);
            return;
        }

        // Power, feed rate, port and baud rate come from the form. A false result aborts here
        // without any further message.
        if (!TryReadAlignmentLaserParameters(out double power, out double feedRate, out string port, out int baudRate, true))
            return;

        // Network setups use a clone of the configured connection. Otherwise a serial connection
        // is built from the port and baud rate just read.
        var laserConnection = _context.LaserExecution.InitialConnection.IsNetwork
            ? _context.LaserExecution.InitialConnection.Clone()
            : GrblConnectionConfiguration.CreateSerial(port, baudRate);

        if (!laserConnection.IsConfigured)
        {
            LocalizedMessageBox.Show(this, laserConnection.ValidationError, "Calibrazione webcam",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Power percent is scaled to the machine's S range and clamped to at least 1. Example:
        // MaxSValue 1000 and power 2.5 give S25, while power 0.01 rounds to 0 and is clamped to
        // S1.
        int sValue = Math.Clamp((int)Math.Round(_context.MaxSValue * power / 100.0), 1, _context.MaxSValue);
        string speedUnitMode = LaserSpeedUnits.NormalizeSpeedUnitMode(_context.SpeedUnitMode);
        double displayedSpeed = LaserSpeedUnits.ToDisplayUnit(feedRate, speedUnitMode);
        // A missing checkbox counts as unchecked, so the marks get burned.
        bool reuseExistingTargets = ReuseAutomaticAlignmentTargetsCheckBox?.IsChecked == true;
        string targetInstruction = reuseExistingTargets
            ? $"• usa i {_automaticAlignmentWorkspacePoints.Count} riferimenti già presenti, senza incidere di nuovo\n"
            : $"• incide {_automaticAlignmentWorkspacePoints.Count} riferimenti (3 × 3)\n";
        // Any answer other than Yes returns before any state has been touched.
        if (LocalizedMessageBox.Show(
            this,
            Loc.F("Dynamic.249", $"Vectorforge eseguirà automaticamente la calibrazione del piano {_context.WorkAreaWidthMm:0.##} × {_context.WorkAreaHeightMm:0.##} mm.\n\n") +
            targetInstruction +
            "• sposta il ponte in basso e acquisisce la parte alta\n" +
            "• sposta il ponte in alto e acquisisce la parte bassa\n" +
            "• riconosce automaticamente i 9 riferimenti distribuiti sul piano\n" +
            "• calcola l'omografia e una correzione locale 3 × 3\n\n" +
            $"Collegamento laser: {laserConnection.DisplayName}\nPotenza: {power:0.##}% (S{sValue})\nVelocità: {displayedSpeed:0.###} {LaserSpeedUnits.GetDisplayLabel(speedUnitMode)}\n\n" +
            "Metti un materiale di scarto che copra l'area, verifica che il percorso sia libero e resta presente durante il movimento. La connessione della webcam non verrà riaperta o modificata. Avviare?",
            "Calibrazione webcam automatica",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // The session is reset with clearPoints false, and the image points are emptied
        // separately, so the detection below starts from none.
        ResetAlignmentCaptureSession(clearPoints: false);
        _alignmentImagePoints.Clear();
        _alignmentLaserStopRequested = false;
        SetAlignmentLaserRunningState(true);
        AutomaticAlignmentStatusText.Foreground = FindBrush("Accent", Color.FromRgb(61, 155, 233));
        AutomaticAlignmentStatusText.Text = Loc.T("Avvio calibrazione automatica...");
        // Records whether marks exist on the material. It is true from the start when reusing, and
        // set only after a burn completes, so the catch below knows whether to keep the reuse box
        // ticked.
        bool automaticTargetBurnStarted = reuseExistingTargets;

        try
        {
            // 1) Incide oppure riusa i 9 riferimenti. Quando vengono riusati,
            // non viene emesso alcun G-code.
            if (!reuseExistingTargets)
            {
                string targetGcode = BuildAutomaticAlignmentTargetGCode(power, feedRate);
                AutomaticAlignmentStatusText.Text = Loc.F("Dynamic.250",
                    $"1/5 · Incisione di {_automaticAlignmentWorkspacePoints.Count} riferimenti...");
                await ExecuteAutomaticAlignmentJobAsync(
                    laserConnection,
                    targetGcode,
                    "Calibrazione fotocamera - riferimenti automatici");
                ThrowIfAutomaticAlignmentStopped("Incisione riferimenti arrestata dall'utente.");
                automaticTargetBurnStarted = true;
                // Ticking reuse right after a successful burn makes a retry skip burning the same
                // marks again.
                if (ReuseAutomaticAlignmentTargetsCheckBox is not null)
                    ReuseAutomaticAlignmentTargetsCheckBox.IsChecked = true;
            }
            else
            {
                AutomaticAlignmentStatusText.Text = Loc.F("Dynamic.251",
                    $"1/5 · Uso i {_automaticAlignmentWorkspacePoints.Count} riferimenti già presenti: nessuna nuova incisione.");
            }

            // 2) Prima vista: il ponte va in basso, l'inquadratura corrisponde
            // alla metà superiore del banco e viene salvata come primo fotogramma.
            AutomaticAlignmentStatusText.Text = Loc.T("2/5 · Ponte in basso. Attendo che la camera si stabilizzi...");
            // moveToTop false sends the bridge down, which leaves the upper half of the bed
            // visible to the camera.
            await ExecuteAutomaticAlignmentBridgeMoveAsync(laserConnection, moveToTop: false);
            ThrowIfAutomaticAlignmentStopped("Spostamento ponte arrestato dall'utente.");
            // topView is disposed when the try block exits. A clone replaces the previously stored
            // top frame, which is disposed first so it does not leak.
            using var topView = await CaptureFreshAlignmentFrameAsync(4, 6500);

            _alignmentTopViewFrame?.Dispose();
            _alignmentTopViewFrame = topView.Clone();

            // 3) Seconda vista: il ponte va in alto e viene acquisita la parte bassa.
            AutomaticAlignmentStatusText.Text = Loc.T("3/5 · Ponte in alto. Acquisisco la parte bassa...");
            await ExecuteAutomaticAlignmentBridgeMoveAsync(laserConnection, moveToTop: true);
            ThrowIfAutomaticAlignmentStopped("Spostamento ponte arrestato dall'utente.");
            var bottomView = await CaptureFreshAlignmentFrameAsync(4, 6500);

            try
            {
                _alignmentBottomViewFrame?.Dispose();
                _alignmentBottomViewFrame = bottomView.Clone();

                // 4) I riferimenti si riconoscono nelle due inquadrature.
                AutomaticAlignmentStatusText.Text = Loc.T("4/5 · Riconoscimento automatico dei riferimenti...");
                // Detection runs on the thread pool to keep the UI responsive. Both frames stay
                // alive until after the await.
                var detection = await Task.Run(() => CameraCalibrationEngine.DetectAutomaticAlignmentTargets(
                    topView,
                    bottomView,
                    _context.WorkAreaWidthMm, _context.WorkAreaHeightMm));

                // Proceeds when all nine references are found or coverage is judged sufficient.
                // Otherwise the detector's diagnostic text becomes the error shown to the user.
                if (!detection.IsComplete(3, 3) && !detection.HasSufficientAutomaticCoverage(3, 3))
                    throw new InvalidOperationException(detection.DiagnosticMessage);

                // Measured workspace positions are used only when there is one per detected image
                // point. Otherwise the nominal target list is passed instead.
                var measuredWorkspacePoints = detection.WorkspacePointsMm.Count == detection.ImagePoints.Count
                    ? detection.WorkspacePointsMm
                    : _automaticAlignmentWorkspacePoints;

                // 5) Costruisce la trasformazione e mantiene una correzione 3 × 3.
                var result = await Task.Run(() => CameraCalibrationEngine.CalibrateAlignment(
                    detection.ImagePoints,
                    measuredWorkspacePoints));

                // A fit whose worst residual exceeds the limit is rejected, so no local correction
                // is built on a doubtful detection.
                double maximumAcceptedError = GetAutomaticAlignmentMaximumBaseErrorMm();
                if (result.MaxErrorMm > maximumAcceptedError)
                {
                    throw new InvalidOperationException(
                        $"I riferimenti sono stati trovati, ma la trasformazione iniziale è troppo incoerente: errore massimo {result.MaxErrorMm:0.00} mm (limite {maximumAcceptedError:0.00} mm). " +
                        "Non salvo una mappa locale costruita su un riconoscimento dubbio. Migliora contrasto/luce e riprova.");
                }

                // The previous alignment is cleared only here, after every check has passed. Any
                // failure above leaves the stored homography and correction as they were.
                _workingConfiguration.ClearAlignment();
                _workingConfiguration.HomographyToWorkspaceMm = result.HomographyToWorkspaceMm.ToList();
                _workingConfiguration.CalibratedWorkAreaWidthMm = _context.WorkAreaWidthMm;
                _workingConfiguration.CalibratedWorkAreaHeightMm = _context.WorkAreaHeightMm;
                _workingConfiguration.AlignmentRmsErrorMm = result.RmsErrorMm;
                _workingConfiguration.AlignmentMaxErrorMm = result.MaxErrorMm;
                _workingConfiguration.AlignmentInlierCount = result.InlierCount;
                _workingConfiguration.AlignmentCalibratedUtc = DateTime.UtcNow;

                _workingConfiguration.AlignmentCorrectionColumns = 3;
                _workingConfiguration.AlignmentCorrectionRows = 3;
                // Targets are flattened into X,Y pairs, so nine points give 18 values. For
                // example, (10,20) and (150,20) become [10, 20, 150, 20].
                _workingConfiguration.AlignmentCorrectionTargetPointsMm = _automaticAlignmentWorkspacePoints
                    .SelectMany(point => new[] { point.X, point.Y })
                    .ToList();
                // With a complete grid, the fit residuals line up with the targets as they are.
                // With missing references, the residuals measured at the found points are
                // interpolated onto the nominal targets.
                var normalizedResiduals = detection.IsComplete(3, 3)
                    ? result.ResidualErrorsMm
                    : CameraCalibrationEngine.InterpolateAlignmentResiduals(
                        _automaticAlignmentWorkspacePoints,
                        measuredWorkspacePoints,
                        result.ResidualErrorsMm);
                _workingConfiguration.AlignmentCorrectionErrorsMm = normalizedResiduals
                    .SelectMany(point => new[] { point.X, point.Y })
                    .ToList();
                // Normalize runs only after every alignment field has been assigned.
                _workingConfiguration.Normalize();

                SetWorkspaceOffsetTextBoxes();
                UpdateWorkspaceOffsetControls(true);

                AutomaticAlignmentStatusText.Foreground = FindBrush("Good", Color.FromRgb(67, 209, 123));
                AutomaticAlignmentStatusText.Text =
                    Loc.F("Dynamic.252", $"5/5 · Calibrazione completata. {detection.DiagnosticMessage} ") +
                    $"Omografia base sui punti realmente letti: RMS {result.RmsErrorMm:0.00} mm, massimo {result.MaxErrorMm:0.00} mm. " +
                    "La correzione locale 3 × 3 usa i residui realmente misurati e interpola solo eventuali riferimenti mancanti.";
                AlignmentCaptureStatusText.Text = Loc.T("Acquisizione automatica completata: entrambe le viste sono state salvate.");
                SetAlignmentMessage(
                    $"Calibrazione automatica pronta: {result.InlierCount}/{detection.ImagePoints.Count} riferimenti misurati coerenti " +
                    $"({detection.ImagePoints.Count}/{_automaticAlignmentWorkspacePoints.Count} letti direttamente). " +
                    "Puoi passare alla verifica e salvare. Non serve incidere di nuovo i marker mancanti.",
                    false);
                UpdateNavigationState();
            }
            finally
            {
                // bottomView is disposed even if detection or calibration throws. Its clone in
                // _alignmentBottomViewFrame stays alive.
                bottomView?.Dispose();
            }
        }
        catch (OperationCanceledException ex)
        {
            AutomaticAlignmentStatusText.Foreground = FindBrush("Warning", Color.FromRgb(255, 198, 92));
            // An empty cancellation message falls back to the localized stopped text.
            AutomaticAlignmentStatusText.Text = string.IsNullOrWhiteSpace(ex.Message)
                ? Loc.K("Camera.Calibration.AutoStopped")
                : ex.Message;
            SetAlignmentMessage("Calibrazione non salvata. I dati precedenti non vengono sostituiti da una procedura incompleta.", true);
        }
        catch (Exception ex)
        {
            // If marks were burned before the failure, reuse stays ticked so the retry does not
            // burn over them.
            if (automaticTargetBurnStarted && ReuseAutomaticAlignmentTargetsCheckBox is not null)
                ReuseAutomaticAlignmentTargetsCheckBox.IsChecked = true;
            AutomaticAlignmentStatusText.Foreground = FindBrush("Warning", Color.FromRgb(255, 198, 92));
            AutomaticAlignmentStatusText.Text = Loc.T("Calibrazione automatica non completata: ") + ex.Message;
            SetAlignmentMessage("I riferimenti già incisi possono essere riutilizzati: lascia selezionato 'non inciderli di nuovo' e riprova. Non aumentare le passate solo per il riconoscimento.", true);
        }
        finally
        {
            // This runs on every exit path after the try starts, so the guard at the top of the
            // method does not block the next click.
            SetAlignmentLaserRunningState(false);
            _alignmentLaserStopRequested = false;
        }
    }
}
