/*
 * Builds the whole camera wizard window in code and holds the small helpers its pages share.
 * InitializeComponent creates every control, wires its events and places the controls in the
 * fields declared above. The layout is a header, a footer with navigation buttons, and a
 * three-column body: step sidebar, the five step pages and a zoomable preview. The fields stay
 * null until InitializeComponent runs, so handlers that can fire during construction check the
 * controls they touch. UpdateWorkspaceOffsetControls checks the fine X/Y overlay offset against
 * the current alignment calibration and reports the result in colour.
 */
using System.Drawing;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Globalization;
using System.Windows.Interop;
using System.Security.Cryptography;
using Microsoft.Win32;

using System.Net.NetworkInformation;

using System.Net.Sockets;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using SkiaSharp.Views.Desktop;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;

namespace Mitania;

/// <summary>
/// Camera wizard progressivo: sorgente video, distorsione dell'obiettivo,
/// allineamento a 9 punti del piano di lavoro e offset fine dell'overlay.
/// </summary>
public partial class CameraSetupWindow : Window
{
    /// <summary>
    /// Nine target labels in row-major order, from top-left to bottom-right of a 3×3 grid.
    /// </summary>
    private static readonly string[] AlignmentTargetNames =
    {
        "alto sinistra",
        "alto centro",
        "alto destra",
        "centro sinistra",
        "centro",
        "centro destra",
        "basso sinistra",
        "basso centro",
        "basso destra"
    };

    // Controls that InitializeComponent creates in code.
    private TextBlock HeaderProfileText = null!;
    /// <summary>
    /// Step buttons for the sidebar, numbered 1 to 5 in wizard order; they are created without
    /// click handlers.
    /// </summary>
    private Button Step1Indicator = null!;
    private Button Step2Indicator = null!;
    private Button Step3Indicator = null!;
    private Button Step4Indicator = null!;
    private Button Step5Indicator = null!;
    private Border ProcedureSidebar = null!;
    private RadioButton CalibrationAutomaticGridRadio = null!;
    private RadioButton CalibrationClassicCharucoRadio = null!;
    private RadioButton CalibrationGuidedSheetRadio = null!;
    private TextBlock CalibrationModeDescriptionText = null!;
    private RadioButton UsbCameraRadio = null!;
    private RadioButton PhoneCameraRadio = null!;
    private RadioButton NetworkCameraRadio = null!;
    private TextBlock SourceGuidanceText = null!;
    private Button OpenMobileSettingsButton = null!;
    private ComboBox CameraComboBox = null!;
    private Button RefreshCamerasButton = null!;
    private TextBlock NetworkUrlLabel = null!;
    private TextBox NetworkUrlTextBox = null!;
    private ComboBox ResolutionComboBox = null!;
    private ComboBox FpsComboBox = null!;
    private ComboBox RotationComboBox = null!;
    private CheckBox FlipHorizontalCheckBox = null!;
    private CheckBox FlipVerticalCheckBox = null!;
    private CheckBox LockControlsCheckBox = null!;
    private CheckBox AutoBrightnessCheckBox = null!;
    private Button TestCameraButton = null!;
    private TextBlock ConnectionStatusText = null!;
    private Button AnalyzeImageButton = null!;
    private TextBlock ImageQualityText = null!;
    private Slider OverlayOpacitySlider = null!;
    private TextBlock OverlayOpacityText = null!;
    private CheckBox LiveOverlayCheckBox = null!;
    private ScrollViewer SourcePage = null!;
    private CheckBox MountConfirmedCheckBox = null!;
    private ScrollViewer MountPage = null!;
    private ComboBox ChessboardSizePresetComboBox = null!;
    private TextBox ChessboardAreaWidthTextBox = null!;
    private TextBox ChessboardAreaHeightTextBox = null!;
    private TextBlock ChessboardLayoutText = null!;
    private Button PrintChessboardButton = null!;
    private Button SaveChessboardButton = null!;
    private Border ClassicCharucoPreparePanel = null!;
    private ProgressBar LensSampleProgressBar = null!;
    private TextBlock LensSampleText = null!;
    private Button CaptureLensSampleButton = null!;
    private Button ResetLensSamplesButton = null!;
    private Border ClassicCharucoCapturePanel = null!;
    private TextBlock LensResultText = null!;
    private CheckBox AllowLensFallbackCheckBox = null!;
    private Border AutomaticLensInfoPanel = null!;
    private ScrollViewer LensPage = null!;
    private TextBox AlignmentPowerTextBox = null!;
    private TextBlock AlignmentSpeedLabelText = null!;
    private TextBox AlignmentSpeedTextBox = null!;
    private CheckBox ReuseAutomaticAlignmentTargetsCheckBox = null!;
    private Button RunAutomaticAlignmentButton = null!;
    private TextBlock AutomaticAlignmentStatusText = null!;
    private Border AutomaticGridPanel = null!;
    private TextBox GuidedAlignmentPowerTextBox = null!;
    private TextBlock GuidedAlignmentSpeedLabelText = null!;
    private TextBox GuidedAlignmentSpeedTextBox = null!;
    private Button RunGuidedSheetCalibrationButton = null!;
    private TextBlock GuidedSheetStatusText = null!;
    private Border GuidedSheetPanel = null!;
    private TextBlock ClassicAlignmentHeader = null!;
    private TextBox ClassicAlignmentPowerTextBox = null!;
    private TextBlock ClassicAlignmentSpeedLabelText = null!;
    private TextBox ClassicAlignmentSpeedTextBox = null!;
    private ComboBox AlignmentLaserPortComboBox = null!;
    private ComboBox AlignmentLaserBaudComboBox = null!;
    private Button RefreshAlignmentLaserPortsButton = null!;
    private Button RunAlignmentLaserButton = null!;
    private Button StopAlignmentLaserButton = null!;
    private Button SaveAlignmentGCodeButton = null!;
    private ProgressBar AlignmentLaserProgressBar = null!;
    private TextBlock AlignmentLaserStatusText = null!;
    private Border ClassicManualTargetsPanel = null!;
    private Button MoveAlignmentBridgeBottomButton = null!;
    private Button MoveAlignmentBridgeTopButton = null!;
    private Button CaptureAlignmentTopViewButton = null!;
    private Button CaptureAlignmentBottomViewButton = null!;
    private Button ResetAlignmentViewsButton = null!;
    private TextBlock AlignmentCaptureStatusText = null!;
    private Border ClassicManualCapturePanel = null!;
    private TextBlock AlignmentPointText = null!;
    private ProgressBar AlignmentPointProgressBar = null!;
    private Button ShowAlignmentTopViewButton = null!;
    private Button ShowAlignmentBottomViewButton = null!;
    private Button FreezeAlignmentButton = null!;
    private Button ResetAlignmentPointsButton = null!;
    private Button CalculateAlignmentButton = null!;
    private TextBlock AlignmentResultText = null!;
    private Border ClassicManualPointsPanel = null!;
    private TextBox WorkspaceOffsetXTextBox = null!;
    private TextBox WorkspaceOffsetYTextBox = null!;
    private Button ResetWorkspaceOffsetButton = null!;
    private TextBlock WorkspaceOffsetStatusText = null!;
    private Border WorkspaceFineOffsetPanel = null!;
    private ScrollViewer AlignmentPage = null!;
    private TextBlock FinishSummaryText = null!;
    private ScrollViewer FinishPage = null!;
    private Border ControlsHostBorder = null!;
    private TextBlock PreviewResolutionText = null!;
    private ScaleTransform PreviewScaleTransform = null!;
    private TranslateTransform PreviewTranslateTransform = null!;
    private Image PreviewImage = null!;
    private Canvas PreviewMarkerCanvas = null!;
    private Grid PreviewTransformRoot = null!;
    private Grid PreviewViewport = null!;
    private TextBlock PreviewStatusText = null!;
    private StackPanel PreviewPlaceholder = null!;
    private Button PreviewZoomOutButton = null!;
    private TextBlock PreviewZoomText = null!;
    private Button PreviewZoomInButton = null!;
    private Button PreviewZoomResetButton = null!;
    private Grid PreviewZoomPanel = null!;
    private Border PreviewHostBorder = null!;
    private ColumnDefinition SidebarColumn = null!;
    private ColumnDefinition ControlsColumn = null!;
    private ColumnDefinition PreviewColumn = null!;
    private Grid MainContentGrid = null!;
    private TextBlock StepCounterText = null!;
    private Button BackButton = null!;
    private Button CancelButton = null!;
    private Button NextButton = null!;

    /// <summary>
    /// Enables the fine-offset panel only when an alignment calibration exists, then validates both
    /// text boxes. When rewriteTextBoxes is true the boxes are first refilled by
    /// SetWorkspaceOffsetTextBoxes, so the check reads whatever that method writes rather than what
    /// the user typed.
    /// </summary>
    private void UpdateWorkspaceOffsetControls(bool rewriteTextBoxes = true)
    {
        // Returns early if only part of the tree exists yet: just these two controls are checked,
        // and the other offset controls are assumed to be built with them.
        if (WorkspaceFineOffsetPanel == null || WorkspaceOffsetStatusText == null)
        {
            return;
        }

        bool hasCalibration = _workingConfiguration.HasAlignmentCalibration;
        WorkspaceFineOffsetPanel.IsEnabled = hasCalibration;
        if (rewriteTextBoxes)
        {
            SetWorkspaceOffsetTextBoxes();
        }

        if (!hasCalibration)
        {
            WorkspaceOffsetStatusText.Text = Loc.T("Disponibile appena l'allineamento del piano è valido.");
            WorkspaceOffsetStatusText.Foreground = FindBrush("Muted", Color.FromRgb(158, 172, 189));
            ResetWorkspaceOffsetButton.IsEnabled = false;
            return;
        }

        // Both values must parse, be finite and stay within ±WorkspaceFineOffsetLimitMm. Text such
        // as "NaN" parses but fails IsFinite. Reset stays enabled on invalid input so the user can
        // get back to zero.
        if (!TryReadDouble(WorkspaceOffsetXTextBox.Text, out double offsetX)
            || !TryReadDouble(WorkspaceOffsetYTextBox.Text, out double offsetY)
            || !double.IsFinite(offsetX)
            || !double.IsFinite(offsetY)
            || Math.Abs(offsetX) > WorkspaceFineOffsetLimitMm
            || Math.Abs(offsetY) > WorkspaceFineOffsetLimitMm)
        {
            WorkspaceOffsetStatusText.Text = Loc.F("Dynamic.261", $"Valori non validi: usa millimetri tra -{WorkspaceFineOffsetLimitMm:0.#} e +{WorkspaceFineOffsetLimitMm:0.#}.");
            WorkspaceOffsetStatusText.Foreground = FindBrush("Warning", Color.FromRgb(255, 198, 92));
            ResetWorkspaceOffsetButton.IsEnabled = true;
            return;
        }

        // Offsets under 0.0005 mm count as zero, below the three decimals shown. For example, X
        // 0.0004 and Y 0 is inactive and Reset is disabled, while X 0.001 is active.
        bool offsetActive = Math.Abs(offsetX) > 0.0005 || Math.Abs(offsetY) > 0.0005;
        WorkspaceOffsetStatusText.Text = offsetActive
            ? Loc.F("Dynamic.262", $"Offset attivo: l'overlay webcam viene spostato di X {offsetX:+0.###;-0.###;0} mm e Y {offsetY:+0.###;-0.###;0} mm.")
            : "Offset a zero: viene usata solo la calibrazione geometrica.";
        WorkspaceOffsetStatusText.Foreground = offsetActive
            ? FindBrush("Good", Color.FromRgb(67, 209, 123))
            : FindBrush("Muted", Color.FromRgb(158, 172, 189));
        ResetWorkspaceOffsetButton.IsEnabled = offsetActive;
    }

    /// <summary>
    /// The slider runs from 0 to 1 and is shown as a whole percentage, so 0.42 shows "42%". The
    /// null check covers value changes raised before the text block is created.
    /// </summary>
    private void OverlayOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (OverlayOpacityText != null)
        {
            OverlayOpacityText.Text = $"{e.NewValue * 100:0}%";
        }
    }

    /// <summary>
    /// Clamps the pan before redrawing, so the markers are drawn against the pan that fits the new
    /// viewport size.
    /// </summary>
    private void PreviewViewport_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ClampPreviewPan();
        RedrawPreviewMarkers();
    }

    /// <summary>
    /// Localises the message with Loc.T. A warning uses the Warning brush and anything else uses
    /// Good.
    /// </summary>
    private void SetLensMessage(string message, bool warning)
    {
        LensResultText.Text = Loc.T(message);
        LensResultText.Foreground = warning
            ? FindBrush("Warning", Color.FromRgb(255, 198, 92))
            : FindBrush("Good", Color.FromRgb(67, 209, 123));
    }

    private void SetAlignmentMessage(string message, bool success)
    {
        AlignmentResultText.Text = Loc.T(message);
        AlignmentResultText.Foreground = success
            ? FindBrush("Warning", Color.FromRgb(255, 198, 92))
            : FindBrush("Good", Color.FromRgb(67, 209, 123));
    }

    /// <summary>
    /// TryFindResource searches this window's resources and then the application's. A missing key,
    /// or a resource that is not a Brush, yields a new solid brush of the fallback colour.
    /// </summary>
    private Brush FindBrush(string key, Color fallback)
    {
        return TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);
    }

    /// <summary>
    /// Tries the current culture first, then swaps commas for dots and parses invariantly.
    /// NumberStyles.Float does not allow thousands separators, so "1.5" under a comma-decimal
    /// culture fails the first attempt and gives 1.5 on the second; "1,5" under a dot culture does
    /// the same.
    /// </summary>
    private static bool TryReadDouble(string text, out double value)
    {
        return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
            || double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Invariant culture with up to three decimals and no trailing zeros: 2.5 gives "2.5" and
    /// 1.23456 gives "1.235".
    /// </summary>
    private static string Fmt(double value)
    {
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes into this window's own resources, so a later FindBrush with the same key finds this
    /// brush before any application-level one.
    /// </summary>
    private void SetBrush(string key, byte r, byte g, byte b)
    {
        Resources[key] = new SolidColorBrush(Color.FromRgb(r, g, b));
    }

    /// <summary>
    /// Builds the tree top-down and wires handlers as each control is created. All five pages share
    /// one grid cell, with later ones drawn on top. In the preview, scale is applied before
    /// translate, so the pan is in viewport pixels whatever the zoom. The image and marker canvas
    /// share one transformed grid, so the markers follow the image. Transparent backgrounds keep
    /// the canvas and viewport hit-testable for mouse input. The main columns are auto, 1* and 2*,
    /// so 900 px left after the sidebar gives 300 to the controls and 600 to the preview.
    /// </summary>
    public void InitializeComponent()
    {
        SizeChanged += CameraSetupWindow_SizeChanged;

        HeaderProfileText = CreateLayoutText();

        Step1Indicator = CreateLayoutButton("1. Sorgente");
        Step2Indicator = CreateLayoutButton("2. Montaggio");
        Step3Indicator = CreateLayoutButton("3. Obiettivo");
        Step4Indicator = CreateLayoutButton("4. Allineamento");
        Step5Indicator = CreateLayoutButton("5. Fine");
        ProcedureSidebar = new Border
        {
            Padding = new Thickness(8),
            Child = new StackPanel
            {
                Children = { Step1Indicator, Step2Indicator, Step3Indicator, Step4Indicator, Step5Indicator }
            }
        };

        // Sorgente
        CalibrationAutomaticGridRadio = new RadioButton { Content = "Griglia automatica", GroupName = "CalibrationMode" };
        CalibrationAutomaticGridRadio.Checked += CalibrationMode_Changed;
        CalibrationClassicCharucoRadio = new RadioButton { Content = "ChArUco classico", GroupName = "CalibrationMode" };
        CalibrationClassicCharucoRadio.Checked += CalibrationMode_Changed;
        CalibrationGuidedSheetRadio = new RadioButton { Content = "Foglio guidato", GroupName = "CalibrationMode" };
        CalibrationGuidedSheetRadio.Checked += CalibrationMode_Changed;
        CalibrationModeDescriptionText = CreateLayoutText();

        UsbCameraRadio = new RadioButton { Content = "Webcam USB", GroupName = "SourceType" };
        UsbCameraRadio.Checked += SourceType_Changed;
        PhoneCameraRadio = new RadioButton { Content = "Telefono", GroupName = "SourceType" };
        PhoneCameraRadio.Checked += SourceType_Changed;
        NetworkCameraRadio = new RadioButton { Content = "Camera di rete", GroupName = "SourceType" };
        NetworkCameraRadio.Checked += SourceType_Changed;
        SourceGuidanceText = CreateLayoutText();
        OpenMobileSettingsButton = CreateLayoutButton("Impostazioni telefono", OpenMobileSettingsButton_Click);
        Button openCameraPrivacyButton = CreateLayoutButton("Privacy fotocamera", OpenCameraPrivacyButton_Click);

        CameraComboBox = new ComboBox { MinWidth = 200 };
        CameraComboBox.SelectionChanged += CameraSetting_Changed;
        RefreshCamerasButton = CreateLayoutButton("Aggiorna", RefreshCamerasButton_Click);
        NetworkUrlLabel = CreateLayoutText("URL");
        NetworkUrlTextBox = CreateLayoutTextBox();
        NetworkUrlTextBox.TextChanged += CameraSetting_Changed;
        ResolutionComboBox = new ComboBox { MinWidth = 120 };
        ResolutionComboBox.SelectionChanged += CameraSetting_Changed;
        FpsComboBox = new ComboBox { MinWidth = 80 };
        FpsComboBox.SelectionChanged += CameraSetting_Changed;
        RotationComboBox = new ComboBox { MinWidth = 80 };
        RotationComboBox.SelectionChanged += CameraSetting_Changed;

        FlipHorizontalCheckBox = new CheckBox { Content = "Specchia orizzontale" };
        FlipHorizontalCheckBox.Checked += CameraSetting_Changed;
        FlipHorizontalCheckBox.Unchecked += CameraSetting_Changed;
        FlipVerticalCheckBox = new CheckBox { Content = "Specchia verticale" };
        FlipVerticalCheckBox.Checked += CameraSetting_Changed;
        FlipVerticalCheckBox.Unchecked += CameraSetting_Changed;
        LockControlsCheckBox = new CheckBox { Content = "Blocca controlli" };
        LockControlsCheckBox.Checked += CameraSetting_Changed;
        LockControlsCheckBox.Unchecked += CameraSetting_Changed;
        AutoBrightnessCheckBox = new CheckBox { Content = "Luminosità automatica" };
        AutoBrightnessCheckBox.Checked += AutoBrightnessCheckBox_Changed;
        AutoBrightnessCheckBox.Unchecked += AutoBrightnessCheckBox_Changed;

        TestCameraButton = CreateLayoutButton("Prova camera", TestCameraButton_Click);
        ConnectionStatusText = CreateLayoutText();
        AnalyzeImageButton = CreateLayoutButton("Analizza immagine", AnalyzeImageButton_Click);
        ImageQualityText = CreateLayoutText();
        OverlayOpacitySlider = new Slider { Minimum = 0, Maximum = 1, MinWidth = 150 };
        OverlayOpacitySlider.ValueChanged += OverlayOpacitySlider_ValueChanged;
        OverlayOpacityText = CreateLayoutText();
        LiveOverlayCheckBox = new CheckBox { Content = "Overlay dal vivo" };

        SourcePage = CreateLayoutPage(
            CalibrationAutomaticGridRadio,
            CalibrationClassicCharucoRadio,
            CalibrationGuidedSheetRadio,
            CalibrationModeDescriptionText,
            UsbCameraRadio,
            PhoneCameraRadio,
            NetworkCameraRadio,
            SourceGuidanceText,
            CreateLayoutRow(OpenMobileSettingsButton, openCameraPrivacyButton),
            CreateLayoutRow(CameraComboBox, RefreshCamerasButton),
            NetworkUrlLabel,
            NetworkUrlTextBox,
            CreateLayoutRow(CreateLayoutText("Risoluzione"), ResolutionComboBox),
            CreateLayoutRow(CreateLayoutText("FPS"), FpsComboBox),
            CreateLayoutRow(CreateLayoutText("Rotazione"), RotationComboBox),
            FlipHorizontalCheckBox,
            FlipVerticalCheckBox,
            LockControlsCheckBox,
            AutoBrightnessCheckBox,
            TestCameraButton,
            ConnectionStatusText,
            AnalyzeImageButton,
            ImageQualityText,
            CreateLayoutRow(OverlayOpacitySlider, OverlayOpacityText),
            LiveOverlayCheckBox);

        // Montaggio
        MountConfirmedCheckBox = new CheckBox { Content = "Camera montata e fissata" };
        MountConfirmedCheckBox.Checked += MountConfirmedCheckBox_Changed;
        MountConfirmedCheckBox.Unchecked += MountConfirmedCheckBox_Changed;
        MountPage = CreateLayoutPage(MountConfirmedCheckBox);

        // Obiettivo
        ChessboardSizePresetComboBox = new ComboBox { MinWidth = 150, DisplayMemberPath = nameof(ChessboardPagePreset.Label) };
        ChessboardAreaWidthTextBox = CreateLayoutTextBox();
        ChessboardAreaWidthTextBox.Text = "210";
        ChessboardAreaHeightTextBox = CreateLayoutTextBox();
        ChessboardAreaHeightTextBox.Text = "297";
        ChessboardLayoutText = CreateLayoutText();
        PrintChessboardButton = CreateLayoutButton("Stampa", PrintChessboardButton_Click);
        SaveChessboardButton = CreateLayoutButton("Salva", SaveChessboardButton_Click);
        ClassicCharucoPreparePanel = CreateLayoutSection(
            ChessboardSizePresetComboBox,
            CreateLayoutRow(CreateLayoutText("Larghezza (mm)"), ChessboardAreaWidthTextBox),
            CreateLayoutRow(CreateLayoutText("Altezza (mm)"), ChessboardAreaHeightTextBox),
            ChessboardLayoutText,
            CreateLayoutRow(PrintChessboardButton, SaveChessboardButton));

        LensSampleProgressBar = new ProgressBar { Height = 8 };
        LensSampleText = CreateLayoutText();
        CaptureLensSampleButton = CreateLayoutButton("Acquisisci campione", CaptureLensSampleButton_Click);
        ResetLensSamplesButton = CreateLayoutButton("Azzera campioni", ResetLensSamplesButton_Click);
        ClassicCharucoCapturePanel = CreateLayoutSection(
            LensSampleProgressBar,
            LensSampleText,
            CreateLayoutRow(CaptureLensSampleButton, ResetLensSamplesButton));

        LensResultText = CreateLayoutText();

        AllowLensFallbackCheckBox = new CheckBox { Content = "Consenti correzione di riserva" };
        AllowLensFallbackCheckBox.Checked += AllowLensFallbackCheckBox_Changed;
        AllowLensFallbackCheckBox.Unchecked += AllowLensFallbackCheckBox_Changed;
        AutomaticLensInfoPanel = CreateLayoutSection(AllowLensFallbackCheckBox);

        LensPage = CreateLayoutPage(ClassicCharucoPreparePanel, ClassicCharucoCapturePanel, LensResultText, AutomaticLensInfoPanel);

        // Allineamento
        AlignmentPowerTextBox = CreateLayoutTextBox();
        AlignmentSpeedLabelText = CreateLayoutText();
        AlignmentSpeedTextBox = CreateLayoutTextBox();
        ReuseAutomaticAlignmentTargetsCheckBox = new CheckBox { Content = "Riusa i bersagli già incisi" };
        RunAutomaticAlignmentButton = CreateLayoutButton("Avvia allineamento automatico", DetectAutomaticAlignmentButton_Click);
        AutomaticAlignmentStatusText = CreateLayoutText();
        AutomaticGridPanel = CreateLayoutSection(
            CreateLayoutRow(CreateLayoutText("Potenza"), AlignmentPowerTextBox),
            CreateLayoutRow(AlignmentSpeedLabelText, AlignmentSpeedTextBox),
            ReuseAutomaticAlignmentTargetsCheckBox,
            RunAutomaticAlignmentButton,
            AutomaticAlignmentStatusText);

        GuidedAlignmentPowerTextBox = CreateLayoutTextBox();
        GuidedAlignmentSpeedLabelText = CreateLayoutText();
        GuidedAlignmentSpeedTextBox = CreateLayoutTextBox();
        RunGuidedSheetCalibrationButton = CreateLayoutButton("Avvia calibrazione guidata", RunGuidedSheetCalibrationButton_Click);
        GuidedSheetStatusText = CreateLayoutText();
        GuidedSheetPanel = CreateLayoutSection(
            CreateLayoutRow(CreateLayoutText("Potenza"), GuidedAlignmentPowerTextBox),
            CreateLayoutRow(GuidedAlignmentSpeedLabelText, GuidedAlignmentSpeedTextBox),
            RunGuidedSheetCalibrationButton,
            GuidedSheetStatusText);

        ClassicAlignmentHeader = CreateLayoutText();

        ClassicAlignmentPowerTextBox = CreateLayoutTextBox();
        ClassicAlignmentSpeedLabelText = CreateLayoutText();
        ClassicAlignmentSpeedTextBox = CreateLayoutTextBox();
        AlignmentLaserPortComboBox = new ComboBox { MinWidth = 120 };
        AlignmentLaserBaudComboBox = new ComboBox { MinWidth = 100 };
        RefreshAlignmentLaserPortsButton = CreateLayoutButton("Aggiorna porte", RefreshAlignmentLaserPortsButton_Click);
        RunAlignmentLaserButton = CreateLayoutButton("Incidi bersagli", RunAlignmentLaserButton_Click);
        StopAlignmentLaserButton = CreateLayoutButton("Ferma", StopAlignmentLaserButton_Click);
        SaveAlignmentGCodeButton = CreateLayoutButton("Salva G-code", SaveAlignmentGCodeButton_Click);
        AlignmentLaserProgressBar = new ProgressBar { Height = 8 };
        AlignmentLaserStatusText = CreateLayoutText();
        ClassicManualTargetsPanel = CreateLayoutSection(
            CreateLayoutRow(CreateLayoutText("Potenza"), ClassicAlignmentPowerTextBox),
            CreateLayoutRow(ClassicAlignmentSpeedLabelText, ClassicAlignmentSpeedTextBox),
            CreateLayoutRow(AlignmentLaserPortComboBox, AlignmentLaserBaudComboBox, RefreshAlignmentLaserPortsButton),
            CreateLayoutRow(RunAlignmentLaserButton, StopAlignmentLaserButton, SaveAlignmentGCodeButton),
            AlignmentLaserProgressBar,
            AlignmentLaserStatusText);

        MoveAlignmentBridgeBottomButton = CreateLayoutButton("Ponte in basso", MoveAlignmentBridgeBottomButton_Click);
        MoveAlignmentBridgeTopButton = CreateLayoutButton("Ponte in alto", MoveAlignmentBridgeTopButton_Click);
        CaptureAlignmentTopViewButton = CreateLayoutButton("Acquisisci vista alta", CaptureAlignmentTopViewButton_Click);
        CaptureAlignmentBottomViewButton = CreateLayoutButton("Acquisisci vista bassa", CaptureAlignmentBottomViewButton_Click);
        ResetAlignmentViewsButton = CreateLayoutButton("Azzera viste", ResetAlignmentViewsButton_Click);
        AlignmentCaptureStatusText = CreateLayoutText();
        ClassicManualCapturePanel = CreateLayoutSection(
            CreateLayoutRow(MoveAlignmentBridgeBottomButton, MoveAlignmentBridgeTopButton),
            CreateLayoutRow(CaptureAlignmentTopViewButton, CaptureAlignmentBottomViewButton),
            ResetAlignmentViewsButton,
            AlignmentCaptureStatusText);

        AlignmentPointText = CreateLayoutText();
        AlignmentPointProgressBar = new ProgressBar { Height = 8 };
        ShowAlignmentTopViewButton = CreateLayoutButton("Vista alta", ShowAlignmentTopViewButton_Click);
        ShowAlignmentBottomViewButton = CreateLayoutButton("Vista bassa", ShowAlignmentBottomViewButton_Click);
        FreezeAlignmentButton = CreateLayoutButton("Blocca immagine", FreezeAlignmentButton_Click);
        Button undoAlignmentPointButton = CreateLayoutButton("Annulla punto", UndoAlignmentPointButton_Click);
        ResetAlignmentPointsButton = CreateLayoutButton("Azzera punti", ResetAlignmentPointsButton_Click);
        CalculateAlignmentButton = CreateLayoutButton("Calcola", CalculateAlignmentButton_Click);
        AlignmentResultText = CreateLayoutText();
        ClassicManualPointsPanel = CreateLayoutSection(
            AlignmentPointText,
            AlignmentPointProgressBar,
            CreateLayoutRow(ShowAlignmentTopViewButton, ShowAlignmentBottomViewButton, FreezeAlignmentButton),
            CreateLayoutRow(undoAlignmentPointButton, ResetAlignmentPointsButton, CalculateAlignmentButton),
            AlignmentResultText);

        WorkspaceOffsetXTextBox = CreateLayoutTextBox();
        WorkspaceOffsetXTextBox.TextChanged += WorkspaceOffsetTextBox_TextChanged;
        WorkspaceOffsetYTextBox = CreateLayoutTextBox();
        WorkspaceOffsetYTextBox.TextChanged += WorkspaceOffsetTextBox_TextChanged;
        ResetWorkspaceOffsetButton = CreateLayoutButton("Azzera offset", ResetWorkspaceOffsetButton_Click);
        WorkspaceOffsetStatusText = CreateLayoutText();
        WorkspaceFineOffsetPanel = CreateLayoutSection(
            CreateLayoutRow(CreateLayoutText("X (mm)"), WorkspaceOffsetXTextBox),
            CreateLayoutRow(CreateLayoutText("Y (mm)"), WorkspaceOffsetYTextBox),
            ResetWorkspaceOffsetButton,
            WorkspaceOffsetStatusText);

        AlignmentPage = CreateLayoutPage(
            AutomaticGridPanel,
            GuidedSheetPanel,
            ClassicAlignmentHeader,
            ClassicManualTargetsPanel,
            ClassicManualCapturePanel,
            ClassicManualPointsPanel,
            WorkspaceFineOffsetPanel);

        // Fine
        FinishSummaryText = CreateLayoutText();
        FinishPage = CreateLayoutPage(FinishSummaryText);

        ControlsHostBorder = new Border
        {
            Padding = new Thickness(8),
            Child = new Grid { Children = { SourcePage, MountPage, LensPage, AlignmentPage, FinishPage } }
        };

        // Anteprima
        PreviewResolutionText = CreateLayoutText();
        PreviewScaleTransform = new ScaleTransform();
        PreviewTranslateTransform = new TranslateTransform();
        PreviewImage = new Image { Stretch = Stretch.Uniform };
        PreviewMarkerCanvas = new Canvas { Background = Brushes.Transparent };
        PreviewMarkerCanvas.MouseLeftButtonDown += PreviewMarkerCanvas_MouseLeftButtonDown;
        PreviewMarkerCanvas.MouseMove += PreviewMarkerCanvas_MouseMove;
        PreviewMarkerCanvas.MouseLeftButtonUp += PreviewMarkerCanvas_MouseLeftButtonUp;
        PreviewTransformRoot = new Grid
        {
            RenderTransform = new TransformGroup { Children = { PreviewScaleTransform, PreviewTranslateTransform } },
            Children = { PreviewImage, PreviewMarkerCanvas }
        };
        PreviewViewport = new Grid
        {
            ClipToBounds = true,
            Background = Brushes.Transparent,
            Children = { PreviewTransformRoot }
        };
        PreviewViewport.SizeChanged += PreviewViewport_SizeChanged;
        PreviewViewport.PreviewMouseWheel += PreviewViewport_PreviewMouseWheel;
        PreviewViewport.PreviewMouseRightButtonDown += PreviewViewport_PreviewMouseRightButtonDown;
        PreviewViewport.PreviewMouseRightButtonUp += PreviewViewport_PreviewMouseRightButtonUp;
        PreviewViewport.PreviewMouseMove += PreviewViewport_PreviewMouseMove;
        PreviewViewport.LostMouseCapture += PreviewViewport_LostMouseCapture;

        PreviewStatusText = CreateLayoutText();
        PreviewPlaceholder = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { PreviewStatusText }
        };

        PreviewZoomOutButton = CreateLayoutButton("-", PreviewZoomOutButton_Click);
        PreviewZoomText = CreateLayoutText();
        PreviewZoomInButton = CreateLayoutButton("+", PreviewZoomInButton_Click);
        PreviewZoomResetButton = CreateLayoutButton("1:1", PreviewZoomResetButton_Click);
        PreviewZoomPanel = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(8)
        };
        UIElement[] zoomItems = { PreviewZoomOutButton, PreviewZoomText, PreviewZoomInButton, PreviewZoomResetButton };
        for (int i = 0; i < zoomItems.Length; i++)
        {
            PreviewZoomPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(zoomItems[i], i);
            PreviewZoomPanel.Children.Add(zoomItems[i]);
        }

        DockPanel.SetDock(PreviewResolutionText, Dock.Top);
        PreviewHostBorder = new Border
        {
            Padding = new Thickness(8),
            Child = new DockPanel
            {
                Children =
                {
                    PreviewResolutionText,
                    new Grid { Children = { PreviewViewport, PreviewPlaceholder, PreviewZoomPanel } }
                }
            }
        };

        SidebarColumn = new ColumnDefinition { Width = GridLength.Auto };
        ControlsColumn = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
        PreviewColumn = new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) };
        MainContentGrid = new Grid();
        MainContentGrid.ColumnDefinitions.Add(SidebarColumn);
        MainContentGrid.ColumnDefinitions.Add(ControlsColumn);
        MainContentGrid.ColumnDefinitions.Add(PreviewColumn);
        Grid.SetColumn(ProcedureSidebar, 0);
        Grid.SetColumn(ControlsHostBorder, 1);
        Grid.SetColumn(PreviewHostBorder, 2);
        MainContentGrid.Children.Add(ProcedureSidebar);
        MainContentGrid.Children.Add(ControlsHostBorder);
        MainContentGrid.Children.Add(PreviewHostBorder);

        // Piede
        StepCounterText = CreateLayoutText();
        BackButton = CreateLayoutButton("Indietro", BackButton_Click);
        CancelButton = CreateLayoutButton("Annulla", CancelButton_Click);
        NextButton = CreateLayoutButton("Avanti", NextButton_Click);
        StackPanel footerButtons = CreateLayoutRow(BackButton, CancelButton, NextButton);
        DockPanel.SetDock(footerButtons, Dock.Right);
        DockPanel footer = new DockPanel
        {
            Margin = new Thickness(8),
            Children = { footerButtons, StepCounterText }
        };

        DockPanel.SetDock(HeaderProfileText, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        Content = new DockPanel
        {
            Children = { HeaderProfileText, footer, MainContentGrid }
        };
    }

    // The tree is built in code: there are no XAML connection ids to hook up.
    void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
    {
    }

    /// <summary>
    /// The shared margin of 8 on the right spaces items placed side by side in a row. Wrapping lets
    /// long status text fit the column width.
    /// </summary>
    private static TextBlock CreateLayoutText(string text = "")
    {
        return new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 4, 8, 4)
        };
    }

    private static Button CreateLayoutButton(string content, RoutedEventHandler? click = null)
    {
        Button button = new Button
        {
            Content = content,
            Margin = new Thickness(0, 4, 8, 4),
            Padding = new Thickness(8, 4, 8, 4)
        };
        // Without a handler the button is left unwired, as with the step indicators.
        if (click != null)
        {
            button.Click += click;
        }
        return button;
    }

    private static TextBox CreateLayoutTextBox()
    {
        return new TextBox { MinWidth = 80, Margin = new Thickness(0, 4, 8, 4) };
    }

    /// <summary>
    /// Adds the children left to right in argument order. A WPF element can have only one parent,
    /// so an element already placed in another panel cannot be passed here.
    /// </summary>
    private static StackPanel CreateLayoutRow(params UIElement[] children)
    {
        StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (UIElement child in children)
        {
            row.Children.Add(child);
        }
        return row;
    }

    /// <summary>
    /// Returns the Border rather than the inner panel so that callers can switch a whole section at
    /// once. Setting IsEnabled on the Border, as done for the fine-offset panel, also disables
    /// every control inside it.
    /// </summary>
    private static Border CreateLayoutSection(params UIElement[] children)
    {
        StackPanel panel = new StackPanel();
        foreach (UIElement child in children)
        {
            panel.Children.Add(child);
        }
        return new Border
        {
            Padding = new Thickness(8),
            Margin = new Thickness(0, 4, 0, 4),
            Child = panel
        };
    }

    /// <summary>
    /// Scrolls vertically only. ScrollViewer's horizontal scrolling defaults to disabled, so the
    /// page width is bounded and wrapped text fits the column.
    /// </summary>
    private static ScrollViewer CreateLayoutPage(params UIElement[] children)
    {
        StackPanel panel = new StackPanel();
        foreach (UIElement child in children)
        {
            panel.Children.Add(child);
        }
        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = panel
        };
    }
}
