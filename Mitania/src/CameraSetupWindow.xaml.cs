/*
 * Runs the setup window for a camera profile: it holds the live preview, lens-calibration samples,
 * workspace alignment frames, guided sheet selection, a laser alignment run and preview zoom and
 * pan state. The constructor normalizes the incoming configuration, builds alignment targets from
 * the work area size, fills the choice lists, loads the configuration into them, starts a preview
 * timer and shows the first step. Closing is refused while the alignment laser job runs; a stop is
 * requested instead. Once closed, the timer stops and the frame source and cached frames are
 * disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using OpenCvSharp;
using FontFamily = System.Windows.Media.FontFamily;

namespace Mitania;

public partial class CameraSetupWindow : System.Windows.Window
{
    /// <summary>
    /// Supplies the work area size, theme, machine profile name, speed unit mode and laser
    /// execution settings read during construction.
    /// </summary>
    private readonly CameraSetupContext _context;
    /// <summary>
    /// Created with the window and disposed in OnClosed after the preview timer has stopped.
    /// </summary>
    private readonly CameraFrameSource _frameSource = new();
    private readonly DispatcherTimer _previewTimer;
    /// <summary>
    /// Built once in the constructor from the work area width and height, so it stays fixed for the
    /// window's life.
    /// </summary>
    private readonly IReadOnlyList<Point2d> _alignmentWorkspacePoints;
    /// <summary>
    /// A second target list from a separate engine method, also built only from the work area size.
    /// </summary>
    private readonly IReadOnlyList<Point2d> _automaticAlignmentWorkspacePoints;
    private readonly List<CharucoLensSample> _lensSamples = new();
    private readonly List<ChessboardPoseDescriptor> _lensSampleDescriptors = new();
    private readonly List<Point2d> _alignmentImagePoints = new();

    /// <summary>
    /// Cloned and normalized in the constructor; LoadConfigurationIntoControls reads every control
    /// value from it.
    /// </summary>
    private CameraProfileConfiguration _workingConfiguration;
    /// <summary>
    /// OnClosed disposes this and the next three frames, then sets them to null.
    /// </summary>
    private Mat? _lastOrientedFrame;
    private Mat? _alignmentFrame;
    private Mat? _alignmentTopViewFrame;
    private Mat? _alignmentBottomViewFrame;
    private AlignmentCapturedView? _activeAlignmentView;
    /// <summary>
    /// MinValue lies in the past, so no chessboard annotation time window is active at start.
    /// </summary>
    private DateTime _showChessboardAnnotationUntilUtc = DateTime.MinValue;
    private long _lastPreviewSequence;
    private long _alignmentMinimumCaptureSequence;
    private int _currentStep;
    private bool _isLoadingControls;
    private bool _isPreviewProcessing;
    private bool _connectionTested;
    private bool _calibrationResolutionChanged;
    private bool _alignmentFrozen;
    private bool _isClosing;
    /// <summary>
    /// Volatile, so the stop request written by OnClosing on the UI thread is seen by reads on
    /// other threads.
    /// </summary>
    private volatile bool _alignmentLaserStopRequested;
    private bool _alignmentLaserRunning;
    private bool _isUpdatingChessboardControls;
    /// <summary>
    /// Starts as an empty array, not null, so it can be read before any detection.
    /// </summary>
    private OpenCvSharp.Point2f[] _lastDetectedChessboardCorners = Array.Empty<OpenCvSharp.Point2f>();
    private CameraSetupWindow.CalibrationWorkflowMode _calibrationWorkflowMode =
        CameraSetupWindow.CalibrationWorkflowMode.AutomaticGrid;
    private ComboBox? _chessboardSizePresetComboBox;
    private TextBox? _chessboardAreaWidthTextBox;
    private TextBox? _chessboardAreaHeightTextBox;
    private TextBlock? _chessboardLayoutText;
    private Button? _printChessboardButton;
    private bool _guidedSheetSelectionActive;
    private bool _guidedSheetSelectionDragging;
    private System.Windows.Point _guidedSheetSelectionStart;
    private OpenCvSharp.Point2d _guidedSheetSelectionStartImage;
    private System.Windows.Shapes.Rectangle? _guidedSheetSelectionVisual;
    private System.Windows.Rect _guidedSheetImageRect = System.Windows.Rect.Empty;
    private GrblConnectionConfiguration _guidedConnection;
    private double _guidedPowerPercent;
    private double _guidedSpeedMmMin;
    private bool _guidedWorkflowBusy;
    /// <summary>
    /// Preview zoom is bounded between 1 and 8, and _previewZoom starts at the minimum.
    /// </summary>
    private const double PreviewZoomMinimum = 1.0;
    private const double PreviewZoomMaximum = 8.0;
    private const double PreviewZoomStep = 1.25;
    private double _previewZoom = 1.0;
    /// <summary>
    /// Bound for the workspace fine offset values, named in millimetres.
    /// </summary>
    private const double WorkspaceFineOffsetLimitMm = 100.0;
    private bool _isPreviewPanning;
    private System.Windows.Point _previewPanStart;
    private double _previewPanStartX;
    private double _previewPanStartY;

    /// <summary>
    /// Only this class can assign it; until it does, it holds null despite the non-nullable type.
    /// </summary>
    internal CameraProfileConfiguration ResultConfiguration { get; private set; } = null!;

    internal CameraSetupWindow(
        CameraProfileConfiguration configuration,
        CameraSetupContext context)
    {
        _context = context;
        InitializeComponent();
        ResponsiveWindowSizing.Attach(this, 900.0, 500.0, 10.0);
        // Does nothing for a dark theme; only the light theme overrides brushes.
        ApplyCameraTheme(context.IsLightTheme);
        // Later steps and control loading work on this normalized clone.
        _workingConfiguration = configuration.Clone();
        _workingConfiguration.Normalize();
        _alignmentWorkspacePoints = CameraCalibrationEngine.BuildWorkspaceAlignmentTargets(
            context.WorkAreaWidthMm,
            context.WorkAreaHeightMm);
        _automaticAlignmentWorkspacePoints =
            CameraCalibrationEngine.BuildAutomaticWorkspaceAlignmentTargets(
                context.WorkAreaWidthMm,
                context.WorkAreaHeightMm);
        // Chessboard print controls are prepared before any configuration is loaded into controls.
        InitializeChessboardPrintControls();

        // With no profile name and a 600 × 412.5 area, the "0.#" format gives "Area 600 × 412.5
        // mm"; with a name, the name precedes the size.
        HeaderProfileText.Text = string.IsNullOrWhiteSpace(context.MachineProfileName)
            ? $"Area {context.WorkAreaWidthMm:0.#} × {context.WorkAreaHeightMm:0.#} mm"
            : $"{context.MachineProfileName} · {context.WorkAreaWidthMm:0.#} × {context.WorkAreaHeightMm:0.#} mm";

        // Must run before LoadConfigurationIntoControls, which selects items from these lists and
        // uses First() for the resolution fallback and rotation.
        InitializeSourceControls();
        InitializeAlignmentLaserControls();
        LoadConfigurationIntoControls();
        UpdateCalibrationModeUi();
        RefreshCameraList();
        UpdateSourceGuidance();
        UpdateLensProgress();
        UpdateAlignmentProgress();
        UpdateAlignmentCaptureControls();

        // Background priority with a 110 ms interval gives about nine ticks per second; it starts
        // only after all controls are loaded.
        _previewTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(110)
        };
        _previewTimer.Tick += PreviewTimer_Tick;
        _previewTimer.Start();

        OverlayOpacitySlider.Value = _workingConfiguration.OverlayOpacity;
        LiveOverlayCheckBox.IsChecked = _workingConfiguration.LiveOverlay;
        // A configuration that is already fully calibrated counts as having a tested connection.
        _connectionTested = _workingConfiguration.IsFullyCalibrated;
        ShowStep(0);
    }

    private void CameraSetupWindow_SizeChanged(
        object sender,
        SizeChangedEventArgs e)
    {
        // SizeChanged can arrive before the named layout elements exist, so nothing is resized
        // until all seven are present.
        if (MainContentGrid == null ||
            SidebarColumn == null ||
            ControlsColumn == null ||
            PreviewColumn == null ||
            ProcedureSidebar == null ||
            ControlsHostBorder == null ||
            PreviewHostBorder == null)
        {
            return;
        }

        // At 1200 px the sidebar shows at 205 px with 1.05 to 1.00 stars; at 1050 px it collapses
        // but keeps those ratios; at 950 px the columns become 0.90 to 1.10 and padding and
        // margins shrink.
        double width = Math.Max(0.0, e.NewSize.Width);
        bool tightWindow = width < 1120.0;
        bool narrowWindow = width < 1000.0;

        ProcedureSidebar.Visibility = tightWindow ? Visibility.Collapsed : Visibility.Visible;
        SidebarColumn.Width = tightWindow ? new GridLength(0.0) : new GridLength(205.0);
        ControlsColumn.Width = narrowWindow
            ? new GridLength(0.90, GridUnitType.Star)
            : new GridLength(1.05, GridUnitType.Star);
        PreviewColumn.Width = narrowWindow
            ? new GridLength(1.10, GridUnitType.Star)
            : new GridLength(1.00, GridUnitType.Star);

        ControlsHostBorder.Padding = narrowWindow
            ? new Thickness(10.0, 12.0, 8.0, 10.0)
            : new Thickness(18.0, 16.0, 14.0, 12.0);
        PreviewHostBorder.Margin = narrowWindow
            ? new Thickness(0.0, 10.0, 10.0, 10.0)
            : new Thickness(0.0, 16.0, 16.0, 16.0);
    }

    private void ApplyCameraTheme(bool isLight)
    {
        if (!isLight) return;

        // Each call pairs a resource key with red, green and blue components; keys missing from
        // this list keep their existing brushes.
        SetBrush("CameraWindowBackgroundBrush", 244, 247, 250);
        SetBrush("CameraPrimaryTextBrush", 27, 34, 44);
        SetBrush("Panel", 255, 255, 255);
        SetBrush("Panel2", 238, 242, 246);
        SetBrush("Border", 199, 209, 220);
        SetBrush("Muted", 83, 98, 116);
        SetBrush("Accent", 0, 120, 212);
        SetBrush("Good", 19, 123, 63);
        SetBrush("Warning", 138, 91, 0);

        SetBrush("CameraChromeBackgroundBrush", 231, 237, 243);
        SetBrush("CameraSidebarBackgroundBrush", 237, 242, 247);
        SetBrush("CameraButtonForegroundBrush", 25, 32, 41);
        SetBrush("CameraButtonBackgroundBrush", 225, 231, 238);
        SetBrush("CameraButtonBorderBrush", 174, 187, 202);
        SetBrush("CameraButtonHoverBrush", 211, 222, 234);
        SetBrush("CameraButtonPressedBrush", 197, 219, 238);
        SetBrush("CameraPrimaryButtonForegroundBrush", 255, 255, 255);
        SetBrush("CameraInputForegroundBrush", 24, 31, 40);
        SetBrush("CameraInputBackgroundBrush", 255, 255, 255);
        SetBrush("CameraInputBorderBrush", 168, 181, 197);
        SetBrush("CameraComboHoverBrush", 226, 236, 245);
        SetBrush("CameraComboSelectedBrush", 204, 227, 245);
        SetBrush("CameraGuidanceBackgroundBrush", 238, 245, 250);
        SetBrush("CameraWarningBackgroundBrush", 255, 247, 224);
        SetBrush("CameraWarningBorderBrush", 210, 179, 98);
        SetBrush("CameraWarningTextBrush", 105, 73, 0);
        SetBrush("CameraSuccessBackgroundBrush", 235, 248, 239);
        SetBrush("CameraSuccessBorderBrush", 129, 185, 146);
        SetBrush("CameraPreviewChromeBrush", 231, 237, 243);
        SetBrush("CameraPreviewBorderBrush", 171, 184, 199);
        SetBrush("CameraPreviewTextBrush", 242, 245, 249);
        SetBrush("CameraPreviewMutedBrush", 158, 172, 189);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // While the alignment laser job runs, closing is cancelled and only a stop is requested,
        // so the window closes only on a later attempt once the run has ended.
        if (_alignmentLaserRunning)
        {
            e.Cancel = true;
            _alignmentLaserStopRequested = true;
            AlignmentLaserStatusText.Text =
                Loc.T("Arresto richiesto. Attendi la conferma del controller prima di chiudere la procedura.");
            AlignmentLaserStatusText.Foreground = FindBrush(
                "Warning",
                Color.FromRgb(0xFF, 0xC6, 0x5C));
            // Disabled so the stop request, already recorded, is not sent again while waiting.
            StopAlignmentLaserButton.IsEnabled = false;
            return;
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Raised first, then the timer is stopped before the frame source and frames are disposed,
        // so no further tick is raised after they are gone.
        _isClosing = true;
        _previewTimer.Stop();
        _frameSource.Dispose();
        _lastOrientedFrame?.Dispose();
        _alignmentFrame?.Dispose();
        _alignmentTopViewFrame?.Dispose();
        _alignmentBottomViewFrame?.Dispose();
        // Cleared after disposal so any later null check sees no frame.
        _lastOrientedFrame = null;
        _alignmentFrame = null;
        _alignmentTopViewFrame = null;
        _alignmentBottomViewFrame = null;
        base.OnClosed(e);
    }

    private void InitializeSourceControls()
    {
        // Four fixed capture sizes; 1920 × 1080 is the fallback when the configured size is not
        // among them.
        ResolutionComboBox.ItemsSource = new[]
        {
            new ResolutionChoice(1280, 720),
            new ResolutionChoice(1920, 1080),
            new ResolutionChoice(2560, 1440),
            new ResolutionChoice(3840, 2160)
        };
        // 15 fps is the fallback when the configured rate is not one of these four.
        FpsComboBox.ItemsSource = new[] { 10, 15, 20, 30 };
        // LoadConfigurationIntoControls matches RotationDegrees against exactly these four values.
        RotationComboBox.ItemsSource = new[]
        {
            new RotationChoice(0, "0°"),
            new RotationChoice(90, "90° orario"),
            new RotationChoice(180, "180°"),
            new RotationChoice(270, "90° antiorario")
        };
    }

    private void InitializeAlignmentLaserControls()
    {
        string speedUnitMode = LaserSpeedUnits.NormalizeSpeedUnitMode(_context.SpeedUnitMode);
        // The same label, default value and tooltip go to the alignment, guided and classic speed
        // boxes, so all three start in step.
        string speedLabel = "Velocità (" + LaserSpeedUnits.GetDisplayLabel(speedUnitMode) + ")";
        string speedValue = LaserSpeedUnits
            .ToDisplayUnit(1500.0, speedUnitMode)
            .ToString("0.###", CultureInfo.CurrentCulture);
        string speedTooltip = LaserSpeedUnits.IsMmSec(speedUnitMode)
            ? "Qualsiasi valore positivo in mm/s; Vectorforge genera il feed GRBL F in mm/min. La velocità reale resta limitata dal firmware della macchina."
            : "Qualsiasi valore positivo in mm/min; la velocità reale resta limitata dal firmware della macchina.";
        AlignmentSpeedLabelText.Text = speedLabel;
        GuidedAlignmentSpeedLabelText.Text = speedLabel;
        ClassicAlignmentSpeedLabelText.Text = speedLabel;
        AlignmentSpeedTextBox.Text = speedValue;
        GuidedAlignmentSpeedTextBox.Text = speedValue;
        ClassicAlignmentSpeedTextBox.Text = speedValue;
        AlignmentSpeedTextBox.ToolTip = speedTooltip;
        GuidedAlignmentSpeedTextBox.ToolTip = speedTooltip;
        ClassicAlignmentSpeedTextBox.ToolTip = speedTooltip;
        AlignmentPowerTextBox.ToolTip =
            "Potenza libera da 0,1% a 100%, calcolata sul Max S del profilo macchina.";
        GuidedAlignmentPowerTextBox.ToolTip =
            "Potenza libera da 0,1% a 100%, calcolata sul Max S del profilo macchina.";
        ClassicAlignmentPowerTextBox.ToolTip =
            "Potenza libera da 0,1% a 100%, calcolata sul Max S del profilo macchina.";
        // The initial baud rate is kept only if it appears here; for example 74880 falls back to
        // 115200.
        int[] baudRates = { 115200, 230400, 250000, 57600, 38400, 9600 };
        AlignmentLaserBaudComboBox.ItemsSource = baudRates;
        AlignmentLaserBaudComboBox.SelectedItem = baudRates.Contains(_context.LaserExecution.InitialBaudRate)
            ? _context.LaserExecution.InitialBaudRate
            : 115200;

        // Serial ports are listed first; a network connection then replaces the list with its
        // single display name and disables port, baud and refresh controls.
        RefreshAlignmentLaserPorts(_context.LaserExecution.InitialPortName);
        if (_context.LaserExecution.InitialConnection.IsNetwork)
        {
            AlignmentLaserPortComboBox.ItemsSource = new[]
            {
                _context.LaserExecution.InitialConnection.DisplayName
            };
            AlignmentLaserPortComboBox.SelectedIndex = 0;
            AlignmentLaserPortComboBox.IsEnabled = false;
            AlignmentLaserBaudComboBox.IsEnabled = false;
            RefreshAlignmentLaserPortsButton.IsEnabled = false;
        }

        // Running the job needs an ExecuteJobAsync delegate; without one only the fallback message
        // is shown.
        bool executionAvailable = _context.LaserExecution.ExecuteJobAsync != null;
        RunAlignmentLaserButton.IsEnabled = executionAvailable;
        if (!executionAvailable)
        {
            AlignmentLaserStatusText.Text =
                Loc.T("Esecuzione diretta non disponibile in questa versione; resta utilizzabile il salvataggio di una copia G-code.");
        }
        else if (AlignmentLaserPortComboBox.Items.Count > 0)
        {
            AlignmentLaserStatusText.Text =
                Loc.T("Pronto: il lavoro verrà eseguito senza uscire dalla calibrazione.");
        }
    }

    private void LoadConfigurationIntoControls()
    {
        // The flag is cleared in finally, so an exception while loading cannot leave it set.
        _isLoadingControls = true;
        try
        {
            // The static Equals compares case-insensitively and returns false for null, so any
            // value other than "network" selects the USB source; the phone source always starts
            // unchecked.
            bool network = string.Equals(
                _workingConfiguration.SourceKind,
                "network",
                StringComparison.OrdinalIgnoreCase);
            NetworkCameraRadio.IsChecked = network;
            UsbCameraRadio.IsChecked = !network;
            PhoneCameraRadio.IsChecked = false;
            NetworkUrlTextBox.Text = _workingConfiguration.NetworkStreamUrl;

            // A configured 1600 × 1200 matches no choice, so the 1920-wide entry is selected.
            var resolution = ResolutionComboBox.Items.Cast<ResolutionChoice>().FirstOrDefault(
                item => item.Width == _workingConfiguration.CaptureWidth &&
                        item.Height == _workingConfiguration.CaptureHeight) ??
                ResolutionComboBox.Items.Cast<ResolutionChoice>().First(item => item.Width == 1920);
            ResolutionComboBox.SelectedItem = resolution;

            // A configured 25 fps is not in the list, so 15 is selected.
            FpsComboBox.SelectedItem = FpsComboBox.Items.Cast<int>().Contains(_workingConfiguration.CaptureFps)
                ? _workingConfiguration.CaptureFps
                : 15;
            RotationComboBox.SelectedItem = RotationComboBox.Items.Cast<RotationChoice>().First(
                item => item.Degrees == _workingConfiguration.RotationDegrees);

            FlipHorizontalCheckBox.IsChecked = _workingConfiguration.FlipHorizontal;
            FlipVerticalCheckBox.IsChecked = _workingConfiguration.FlipVertical;
            LockControlsCheckBox.IsChecked = _workingConfiguration.LockFocusAndExposure;
            AutoBrightnessCheckBox.IsChecked = _workingConfiguration.AutoBrightnessCorrection;
            // Runs inside the loading block, so the offset boxes are filled while the loading flag
            // is still raised.
            SetWorkspaceOffsetTextBoxes();
        }
        finally
        {
            _isLoadingControls = false;
        }
    }
}
