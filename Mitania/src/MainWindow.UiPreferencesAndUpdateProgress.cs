/*
 * Nested helper types for MainWindow: plain mutable holders for virtual sheets, packing units,
 * contour bridge points, pinned measurement annotations and UI preferences with their defaults,
 * plus a borderless update progress window. The data classes have no behaviour; each property's
 * initial value is set by an initializer or, where none is given, by the CLR default.
 * UpdateProgressWindow builds its whole layout in code when constructed: a splash image, a status
 * line and a progress bar. Callers then drive it through SetStatus, which takes progress as a
 * fraction from 0 to 1. The splash is read from a file next to the executable first, then from an
 * embedded pack resource, and is left empty if both fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Path = System.IO.Path;

namespace Mitania;
/// <summary>
/// Handles MainWindow interaction logic.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Represents the VirtualWorkspaceSheet.
    /// </summary>
    private sealed class VirtualWorkspaceSheet
    {
        /// <summary>
        /// Starts as an empty string rather than null, so a new sheet never carries a null name.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty, non-null list; the setter lets callers replace the whole list
        /// instead of filling this one.
        /// </summary>
        public List<WorkspaceItem> Items { get; set; } = new List<WorkspaceItem>();
    }
    /// <summary>
    /// Represents the VirtualSheetPackingUnit.
    /// </summary>
    private sealed class VirtualSheetPackingUnit
    {
        /// <summary>
        /// Get-only and created with the object, so callers add items to this list but can never
        /// swap it out or set it to null.
        /// </summary>
        public List<WorkspaceItem> Items { get; } = new List<WorkspaceItem>();

        /// <summary>
        /// Rect.Empty is WPF's empty rectangle, and Rect.Union with it returns the other rectangle
        /// unchanged. Bounds can therefore be grown item by item from this start value without
        /// special-casing the first item.
        /// </summary>
        public Rect Bounds { get; set; } = Rect.Empty;

        /// <summary>
        /// int.MaxValue is larger than any real list index, so this start value reads as "no source
        /// index recorded yet".
        /// </summary>
        public int FirstSourceIndex { get; set; } = int.MaxValue;
    }
    /// <summary>
    /// Represents the PendingClosedContourBridge.
    /// </summary>
    private sealed class PendingClosedContourBridge
    {
        /// <summary>
        /// One point together with the ids of two items; both ids start empty rather than null.
        /// </summary>
        public Point SharedPoint { get; set; }

        public string ItemAId { get; set; } = string.Empty;

        public string ItemBId { get; set; } = string.Empty;
    }
    /// <summary>
    /// Represents the PinnedMeasurementAnnotation.
    /// </summary>
    private sealed class PinnedMeasurementAnnotation
    {
        public int Index { get; set; }

        public PinnedMeasurementKind Kind { get; set; }

        public Point Start { get; set; }

        public Point End { get; set; }

        /// <summary>
        /// A third point, kept apart from Start and End, for annotations that need two rays from
        /// one vertex.
        /// </summary>
        public Point AngleSecondEnd { get; set; }

        /// <summary>
        /// An eight-digit hex string in WPF's ARGB colour-string form; the default has FF as its
        /// alpha byte, so it is fully opaque.
        /// </summary>
        public string ColorHex { get; set; } = "#FFFFD668";

        /// <summary>
        /// Offsets for the annotation's label, X and Y stored separately; both start at 0.
        /// </summary>
        public double LabelOffsetX { get; set; }

        public double LabelOffsetY { get; set; }

        /// <summary>
        /// Starts at 1.0, the neutral value for a multiplier.
        /// </summary>
        public double StrokeScale { get; set; } = 1.0;

        public bool ShowArrowheads { get; set; } = true;

        /// <summary>
        /// The constraint fields below stay null or zero on annotations that carry no distance
        /// constraint.
        /// </summary>
        public string? ConstraintSourceItemId { get; set; }

        public string? ConstraintTargetItemId { get; set; }

        public DistanceConstraintTargetEdge ConstraintTargetEdge { get; set; }

        public DistanceConstraintSourceReference ConstraintSourceReference { get; set; }

        public double ConstraintDistanceMm { get; set; }

        /// <summary>
        /// Starts at +1 rather than 0, so a new annotation never holds a zero sign.
        /// </summary>
        public int ConstraintDirectionSign { get; set; } = 1;

        public bool IsPermanentDistanceConstraint { get; set; }
    }
    /// <summary>
    /// Represents the UiPreferences.
    /// </summary>
    private sealed class UiPreferences
    {
        /// <summary>
        /// Properties without an initializer take the CLR default. Bools start false, numbers start
        /// at 0 and enums start at their zero-valued member. For example, Theme, MaximumUndoStates
        /// and WorkspaceFrameRateLimit all begin at zero.
        /// </summary>
        public ThemeMode Theme { get; set; }
        public bool ShowWorkspaceLabels { get; set; } = true;
        public bool ShowCreationLabels { get; set; } = true;
        public bool ShowResizeLabels { get; set; } = true;
        public bool ShowRotationAndRadiusLabels { get; set; } = true;
        public bool ShowSnapAndCoordinateLabels { get; set; } = true;
        public bool ShowCadMeasurementLabels { get; set; } = true;
        public bool ShowConstructionConstraintLabels { get; set; } = true;
        public bool ShowLaserPreviewLabels { get; set; } = true;
        public bool ShowMachinePanelInSidebar { get; set; }
        public bool ShowPinnedMeasurementLabels { get; set; }
        public bool ShowWorkspaceGrid { get; set; } = true;
        public bool ShowWorkspaceMinorGrid { get; set; } = true;
        public bool ShowWorkspaceMajorGrid { get; set; } = true;
        public double WorkspaceGridStepMm { get; set; } = 10;
        public int WorkspaceMajorGridEvery { get; set; } = 5;
        public WorkspaceGridVisualStyle WorkspaceGridStyle { get; set; }
        public bool WorkspaceAdaptiveGridDensity { get; set; }
        public double WorkspaceMinorGridOpacity { get; set; } = 1;
        public double WorkspaceMajorGridOpacity { get; set; } = 1;
        public bool LinkGridSnapToVisualGrid { get; set; }
        public bool ShowWorkspaceMachineBorder { get; set; } = true;
        public double WorkspaceMachineBorderThickness { get; set; } = 1;
        public bool ShadeWorkspaceOutsideArea { get; set; } = true;
        public double WorkspaceOutsideAreaShadeIntensity { get; set; } = 1;
        /// <summary>
        /// The five colour strings start empty rather than null.
        /// </summary>
        public string WorkspaceMachineAreaColorHex { get; set; } = string.Empty;
        public string WorkspaceOutsideAreaColorHex { get; set; } = string.Empty;
        public string WorkspaceMinorGridColorHex { get; set; } = string.Empty;
        public string WorkspaceMajorGridColorHex { get; set; } = string.Empty;
        public string WorkspaceBorderColorHex { get; set; } = string.Empty;
        public bool ShowWorkspaceRulerNumbers { get; set; } = true;
        public bool ShowWorkspaceRulerTicks { get; set; } = true;
        public WorkspaceRulerSides WorkspaceRulerSides { get; set; }
        public double WorkspaceRulerTextScale { get; set; } = 1;
        public bool ShowWorkspaceMachineOrigin { get; set; }
        public bool ShowWorkspaceMachineAxes { get; set; }
        public bool ShowMachinePositionOnWorkspace { get; set; } = true;
        public bool ShowWorkspaceSafetyMargin { get; set; }
        public double WorkspaceSafetyMarginMm { get; set; } = 5;
        public bool SnapCadEnabled { get; set; }
        public bool SnapToGridByDefault { get; set; } = true;
        public bool SnapToNodes { get; set; } = true;
        public bool SnapToEndpoints { get; set; } = true;
        public bool SnapToCenters { get; set; } = true;
        public bool SnapCenterAnchor { get; set; } = true;
        public bool SnapToMidpoints { get; set; } = true;
        public bool SnapToIntersections { get; set; } = true;
        public double GridSnapStep { get; set; } = 10;
        public double SnapToleranceMm { get; set; } = 12;
        /// <summary>
        /// Unlike the other SnapTo flags, this one is explicitly initialised to false.
        /// </summary>
        public bool SnapToEdges { get; set; } = false;
        public double ZoomInStepPercent { get; set; } = 20;
        public double ZoomOutStepPercent { get; set; } = 20;
        public bool ShowBottomZoomBar { get; set; }
        public double WorkspaceLineThicknessScale { get; set; } = 1;
        public bool BlockStartJobIfOutsideMachineArea { get; set; } = true;
        /// <summary>
        /// Explicitly set to Normal, so the default does not depend on the enum's member order.
        /// </summary>
        public SelectionHandleSizeMode SelectionHandleSize { get; set; } = SelectionHandleSizeMode.Normal;
        public double RotationHandleDistancePixels { get; set; } = 18;
        public double RectangleCornerRadiusHandleDistancePixels { get; set; } = 7;
        public double CurveHandleDistancePixels { get; set; } = 12;
        public NumericTransformAnchor TransformAnchor { get; set; }
        public LaserJobStartMode JobStartMode { get; set; }
        public LaserJobStartAnchor JobStartAnchor { get; set; }
        public bool ShowSafetyChecklistInStartJobWindow { get; set; } = true;
        public ImportPlacementMode ImportPlacement { get; set; }
        public double UiFontScale { get; set; } = 1;
        public double SvgImportDpi { get; set; } = 96;
        public DxfUnitlessMode DxfUnitlessHandling { get; set; }
        public bool AskForDxfUnitlessUnits { get; set; }
        public bool SimplifyImportedPaths { get; set; }
        public bool GroupImportedVectorFiles { get; set; } = true;
        public double ImportSimplificationToleranceMm { get; set; } = 0.1;
        public bool RememberLastExportFormat { get; set; }
        public bool ExportOnlySelection { get; set; }
        public bool ExportIncludeHiddenItems { get; set; }
        public bool ExportIncludeConstructionGeometry { get; set; }
        public bool OpenExportFolderWhenDone { get; set; }
        public string DefaultExportFolder { get; set; } = string.Empty;
        public string LastExportExtension { get; set; } = ".svg";
        public int ExportCoordinateDecimals { get; set; } = 3;
        /// <summary>
        /// Created with the preferences object, so LaserTests is non-null unless a caller assigns
        /// null to it.
        /// </summary>
        public LaserTestPreferencesConfiguration LaserTests { get; set; } = new LaserTestPreferencesConfiguration();
        public int MaximumRecentProjects { get; set; } = 10;
        public int MaximumRecentImportedFiles { get; set; } = 10;
        public bool RememberRecentImportedFiles { get; set; }

        public bool RememberLastFileDialogFolders { get; set; }

        public string LastProjectFolder { get; set; } = string.Empty;

        public string LastImportFolder { get; set; } = string.Empty;

        public string LastGCodeFolder { get; set; } = string.Empty;

        /// <summary>
        /// Starts as an empty, non-null list.
        /// </summary>
        public List<string> HiddenTopToolbarItems { get; set; } = new List<string>();
        public bool EnableCutTabs { get; set; }
        public double CutTabWidthMm { get; set; } = 2;
        public int CutTabCount { get; set; } = 2;
        public bool EnablePerforationMode { get; set; }
        public double PerforationCutMm { get; set; } = 6;
        public double PerforationGapMm { get; set; } = 2;
        public GCodeLaserTravelStrategy GCodeLaserTravelMode { get; set; }

        public GCodeMultiPassStrategy GCodeMultiPassMode { get; set; }

        public double GCodePathStartDwellMilliseconds { get; set; }
        public string CustomStartGCode { get; set; } = string.Empty;
        public string CustomEndGCode { get; set; } = string.Empty;
        public string CustomLayerStartGCode { get; set; } = string.Empty;
        public string CustomLayerEndGCode { get; set; } = string.Empty;
        public int GCodeCoordinateDecimals { get; set; } = 4;
        public double GCodeCutSimplificationToleranceMm { get; set; } = 0.02;
        public double GCodeEngraveSimplificationToleranceMm { get; set; } = 0.015;
        public double GCodeDuplicatePointToleranceMm { get; set; } = 0.005;
        public bool GCodeAdaptiveHighSpeedOptimization { get; set; } = true;
        public bool GCodeOptimizeTravelOrder { get; set; } = true;
        public bool GCodeCutInternalsFirst { get; set; } = true;
        public bool GCodeIncludeProfessionalHeader { get; set; } = true;
        public bool GCodeIncludeDetailedComments { get; set; } = true;
        /// <summary>
        /// An explicit default, as with GCodeStreamingMode below; GCodeRxBufferSizeMode has no
        /// initializer and so takes its enum's zero value.
        /// </summary>
        public GCodeArcFitMode GCodeArcFitMode { get; set; } = GCodeArcFitMode.ExactGeometryOnly;
        public double GCodeArcFitToleranceMm { get; set; } = 0.02;
        public double GCodeArcMinimumRadiusMm { get; set; } = 0.5;
        public double GCodeArcMinimumSweepDegrees { get; set; } = 10;
        public GrblStreamingMode GCodeStreamingMode { get; set; } = GrblStreamingMode.Buffered;
        public int GCodeManualRxBufferBytes { get; set; } = 128;
        public GrblRxBufferSizeMode GCodeRxBufferSizeMode { get; set; }
        public int GCodeRxSafetyMarginBytes { get; set; } = 8;
        public int GCodeMaximumInFlightLines { get; set; } = 24;
        public bool GCodeDetailedBufferLog { get; set; }
        public bool LaserJobJournalEnabled { get; set; } = true;
        public bool LaserInterruptedRecoveryEnabled { get; set; }
        public int LaserRecoveryJournalUpdateEveryLines { get; set; } = 25;
        public bool ProjectRecoveryEnabled { get; set; } = true;
        public int ProjectRecoveryIdleSeconds { get; set; } = 3;
        public int ProjectRecoveryMaximumIntervalSeconds { get; set; } = 30;
        public int ProjectRecoveryCopiesToKeep { get; set; } = 3;
        public bool ConfirmUnsavedChangesOnClose { get; set; } = true;
        public double WorkspaceOverlayLabelScale { get; set; } = 1.0;
        public int DiagnosticLogRetentionDays { get; set; } = 30;
        public int MaximumUndoStates { get; set; }
        public int DiagnosticLogMaximumFolderMb { get; set; } = 250;
        public bool AutomaticDiagnosticLogCleanup { get; set; }
        public bool MirrorFullGCodeStreamToUi { get; set; }
        public WorkspaceRasterPreviewQuality RasterPreviewQuality { get; set; } = WorkspaceRasterPreviewQuality.Balanced;
        public int WorkspaceFrameRateLimit { get; set; }
        public bool SimplifyCanvasDuringInteraction { get; set; }
        public bool GraphicsCompatibilityMode { get; set; }
        public bool CompactInterfaceMode { get; set; }
        /// <summary>
        /// A lowercase string token rather than an enum value.
        /// </summary>
        public string InterfaceResolutionProfile { get; set; } = "auto";
        public LaserPreflightRuleMode PreflightUnsupportedItemsMode { get; set; }
        /// <summary>
        /// Most preflight modes get explicit Block or Warning defaults here.
        /// PreflightUnsupportedItemsMode, PreflightInvalidLayerParametersMode and
        /// PreflightRotaryActiveMode have no initializer, so they take LaserPreflightRuleMode's
        /// zero value.
        /// </summary>
        public LaserPreflightRuleMode PreflightOutsideMachineAreaMode { get; set; } = LaserPreflightRuleMode.Block;
        public LaserPreflightRuleMode PreflightInvalidLayerParametersMode { get; set; }
        public LaserPreflightRuleMode PreflightOpenCutPathsMode { get; set; } = LaserPreflightRuleMode.Warning;
        public LaserPreflightRuleMode PreflightTinySegmentsMode { get; set; } = LaserPreflightRuleMode.Warning;
        public LaserPreflightRuleMode PreflightRotaryActiveMode { get; set; }
        public LaserPreflightRuleMode PreflightDuplicatePointsMode { get; set; } = LaserPreflightRuleMode.Warning;
        public LaserPreflightRuleMode PreflightRemovedRedundantPointsMode { get; set; } = LaserPreflightRuleMode.Warning;
    }
    /// <summary>
    /// Handles UpdateProgressWindow.
    /// </summary>
    private sealed class UpdateProgressWindow : Window
    {
        /// <summary>
        /// Created only in the constructor and read-only afterwards, as is _statusText; SetStatus
        /// updates both.
        /// </summary>
        private readonly ProgressBar _progressBar;
        private readonly TextBlock _statusText;

        /// <summary>
        /// Builds the whole visual tree in code, with no XAML. The window is fixed at 760 by 600,
        /// borderless, topmost and listed in the taskbar.
        /// </summary>
        public UpdateProgressWindow()
        {
            Title = Loc.T("Aggiornamento Vectorforge");
            Width = 760;
            Height = 600;
            // CenterOwner centres the window over its Owner, so the caller sets Owner before
            // showing it.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            // With WindowStyle.None there is no title bar or close button, so the window is closed
            // from code.
            WindowStyle = WindowStyle.None;
            ShowInTaskbar = true;
            Topmost = true;
            Background = Brushes.Black;

            var root = new Grid();
            // Row 0 is star-sized and takes all height left over after the two auto rows for the
            // status text and the bar. The splash image therefore shrinks or grows to fill that
            // space.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Uniform stretch keeps the image's aspect ratio inside row 0. If the loader returns
            // null, the Image shows nothing and the layout is unchanged.
            var splash = new System.Windows.Controls.Image
            {
                Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new Thickness(24, 24, 24, 8),
                Source = TryLoadSplashBitmapForUpdateWindow()
            };

            Grid.SetRow(splash, 0);
            root.Children.Add(splash);

            // Text is centred both as a block and line by line, so wrapped or short messages stay
            // under the splash.
            _statusText = new TextBlock
            {
                Text = Loc.T("Preparazione aggiornamento..."),
                Foreground = new SolidColorBrush(Color.FromRgb(190, 230, 255)),
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(24, 0, 24, 8)
            };

            Grid.SetRow(_statusText, 1);
            root.Children.Add(_statusText);

            // The 0–100 range matches SetStatus, which scales its 0–1 fraction by 100. The bottom
            // margin leaves space below the bar at the window's lower edge.
            _progressBar = new ProgressBar
            {
                Width = 520,
                Height = 16,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Foreground = new SolidColorBrush(Color.FromRgb(0, 210, 120)),
                Background = new SolidColorBrush(Color.FromRgb(18, 24, 32)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(42, 164, 255)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 34)
            };

            Grid.SetRow(_progressBar, 2);
            root.Children.Add(_progressBar);

            Content = root;
        }

        /// <summary>
        /// Updates the message and the bar together. Like any WPF control access, this runs on the
        /// window's dispatcher thread.
        /// </summary>
        public void SetStatus(string message, double percent, bool indeterminate)
        {
            _statusText.Text = message;
            // In indeterminate mode the bar animates on its own and Value is left unchanged.
            _progressBar.IsIndeterminate = indeterminate;
            // percent is a fraction clamped to [0, 1] before scaling. For example, 0.42 gives 42,
            // 1.5 gives 100 and -0.2 gives 0.
            if (!indeterminate)
                _progressBar.Value = Math.Clamp(percent, 0, 1) * 100;
        }

        /// <summary>
        /// Returns a frozen bitmap or null, and never throws; every failure is caught and the next
        /// source is tried.
        /// </summary>
        private static BitmapImage? TryLoadSplashBitmapForUpdateWindow()
        {
            // File candidates are tried in array order. There is one entry here, a PNG under
            // Assets/Branding in the application's base directory.
            var candidates = new[]
            {
            Path.Combine(AppContext.BaseDirectory, "Assets", "Branding", "VectorforgeSplash.png")
        };

            // A missing file is skipped before any decoding. A file that exists but fails to
            // decode is swallowed by the empty catch, and the loop moves on.
            foreach (var candidate in candidates)
            {
                try
                {
                    if (!File.Exists(candidate))
                        continue;

                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad decodes the whole image during EndInit, so the file is not held open
                    // after this method returns.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    // IgnoreImageCache makes WPF read the file fresh instead of reusing an image
                    // it cached earlier from the same URI.
                    bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bitmap.UriSource = new Uri(candidate, UriKind.Absolute);
                    bitmap.EndInit();
                    // Freezing makes the bitmap immutable, so it can be shared across threads and
                    // set as the Image source without extra change tracking.
                    bitmap.Freeze();
                    return bitmap;
                }
                catch
                {
                }
            }

            // Reached only when no file candidate produced a bitmap.
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // A pack URI naming a resource in the Vectorforge assembly. It is decoded with
                // OnLoad but, unlike the file path above, without IgnoreImageCache.
                bitmap.UriSource = new Uri("pack://application:,,,/Vectorforge;component/Assets/Branding/VectorforgeSplash.png", UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch
            {
                // Any failure to resolve or decode the resource ends here, so the window opens
                // without a splash instead of failing.
                return null;
            }
        }
    }
}
