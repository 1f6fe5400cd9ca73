/*
 * Declares the per-window state of the main editor window: tuning constants, interaction flags,
 * cached references to UI elements, timers, cancellation sources and several static lookup tables,
 * grouped roughly by feature (CAD input, camera, construction geometry, laser job, recovery,
 * docking, nesting and so on). Apart from field initializers, it contains one method body, which
 * builds the connection-indicator brushes, and two user32 imports that query the monitor a window
 * lies on. Instance fields without an initializer start at their type's default (false, zero,
 * null, or an enum's zero member). Static members are shared by every instance of the window,
 * while instance fields belong to one window.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Resources;
using PaperSize = System.Drawing.Printing.PaperSize;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;
using SkEffects = SkiaSharp.SKImageFilter;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using WpfClipboard = System.Windows.Clipboard;

namespace Mitania;

public partial class MainWindow : Window
{
    /// <summary>
    /// The compact minimums (900 × 600) are well below the standard ones (1280 × 760). The two
    /// pairs are separate constants, so changing one pair does not move the other.
    /// </summary>
    private const double StandardMainWindowMinimumWidth = 1280.0;
    private const double StandardMainWindowMinimumHeight = 760.0;
    private const double CompactMainWindowMinimumWidth = 900.0;
    private const double CompactMainWindowMinimumHeight = 600.0;
    private const double MainWindowWorkAreaMargin = 8.0;
    /// <summary>
    /// The width bound of 1366 is above the standard minimum width of 1280. The height bound of 740
    /// is below the standard minimum height of 760, so a work area exactly at this height cannot
    /// fit a window at the standard minimum height.
    /// </summary>
    private const double SmallScreenSuggestionMaximumWidth = 1366.0;
    private const double SmallScreenSuggestionMaximumHeight = 740.0;
    private const string InterfaceResolutionProfileAuto = "auto";
    private const string InterfaceResolutionProfileManual = "manual";

    /// <summary>
    /// Set, like the other static tables here, by the static constructor in MainWindow.StaticInitialization.cs.
    /// </summary>
    private static readonly InterfaceResolutionPreset[] InterfaceResolutionPresets;

    /// <summary>
    /// All four flags start false. The pending flag and the applying flag are kept apart, so
    /// "waiting to run" and "currently running" are two separate states.
    /// </summary>
    private bool _adaptiveMainWindowSizingInitialized;
    private bool _adaptiveMainWindowSizingPending;
    private bool _isApplyingAdaptiveMainWindowSizing;
    private bool _smallScreenModeSuggestionScheduled;
    /// <summary>
    /// A DispatcherTimer raises Tick on the dispatcher thread it was created on, so its handlers
    /// can touch WPF controls directly. The field stays null until a timer is assigned, so readers
    /// must check for null first.
    /// </summary>
    private DispatcherTimer? _smallScreenModeSuggestionTimer;
    /// <summary>
    /// A const string is inlined into every use at compile time, so changing the label here changes
    /// each place that refers to it.
    /// </summary>
    private const string AutomaticPortChoiceLabel = "Automatico (solo con una porta COM)";
    /// <summary>
    /// CancellationTokenSource is disposable. If this field is overwritten, code that needs to stop
    /// the earlier work must cancel that source before losing the reference, because nothing else
    /// here keeps it.
    /// </summary>
    private CancellationTokenSource? _automaticHomingCancellation;
    private bool _automaticHomingMonitorReady;
    private bool _automaticHomingAttemptInProgress;

    /// <summary>
    /// Up to 2500 items can be generated, but at most 520 are previewed, so a large result may be
    /// previewed only in part (520 of 2500 is about 21 percent).
    /// </summary>
    private const int Box2PatternMaximumGeneratedItems = 2500;
    private const int Box2PatternMaximumPreviewItems = 520;
    private bool _cadCommandBufferSeededByShortcut;
    private Point _cadLastPointerViewportPoint;
    private Point _cadLastPointerCanvasPoint;
    private bool _cadOrthoEnabled;
    private bool _cadPolarTrackingEnabled;
    /// <summary>
    /// The command kind starts at its enum's zero member and the stage at 0. No bound on the stage
    /// is enforced here, so any code that advances it decides when it wraps or resets.
    /// </summary>
    private CadPointCommandKind _cadPointCommand;
    private int _cadPointCommandStage;
    /// <summary>
    /// A Point field cannot be null, so "no base point yet" is not visible from this field alone.
    /// It holds (0, 0) until assigned.
    /// </summary>
    private Point _cadPointCommandBasePoint;

    private CameraFrameSource? _cameraOverlayFrameSource;
    private DispatcherTimer? _cameraOverlayTimer;
    private bool _cameraOverlayProcessing;
    private bool _cameraOverlayShown;
    private bool _cameraIntegrationInitialized;
    private long _lastCameraOverlaySequence;
    /// <summary>
    /// The generation is an int, while both sequence fields are longs, so a frame sequence can
    /// count well past int.MaxValue (2,147,483,647) without wrapping.
    /// </summary>
    private int _cameraOverlayGeneration;
    /// <summary>
    /// OpenCvSharp.Mat wraps native image memory and implements IDisposable. Assigning a new Mat
    /// here without disposing the previous one leaves the old native buffer alive until the garbage
    /// collector finalizes it.
    /// </summary>
    private OpenCvSharp.Mat? _latestCameraOverlayRawFrame;
    private long _latestCameraOverlayRawSequence;
    private CameraOverlayTuningWindow? _cameraOverlayTuningWindow;
    private DispatcherTimer? _cameraOverlayTuningRefreshTimer;
    private bool _cameraOverlayTuningRefreshRunning;
    /// <summary>
    /// The running and pending flags allow a refresh requested while one is already in progress to
    /// be recorded rather than started on top of it. Both start false.
    /// </summary>
    private bool _cameraOverlayTuningRefreshPending;
    /// <summary>
    /// The same disposal rule as for the raw overlay frame applies to this Mat.
    /// </summary>
    private OpenCvSharp.Mat? _latestCameraWorkspaceFrame;

    private CameraVisionInteractionMode _cameraVisionInteractionMode;
    private bool _cameraVisionInitialized;
    private bool _cameraVisionProcessing;
    private Button? _cameraVisionBackgroundButton;
    private TextBlock? _cameraVisionBackgroundStatusTextBlock;
    /// <summary>
    /// These are nullable ints, so "nothing hovered" or "nothing selected" is null rather than a
    /// sentinel. That leaves every int, including 0 and -1, available as a real number.
    /// </summary>
    private int? _cameraVisionHoveredNumber;
    private int? _cameraVisionSelectedNumber;
    private bool _pointMoveModeEnabled;
    private bool _pointMoveInFlight;
    /// <summary>
    /// A nullable Point, so the lack of a previous point is different from a point at the canvas
    /// origin (0, 0).
    /// </summary>
    private Point? _lastPointMoveCanvasPoint;
    private Border? _christmasHouseAccessoryDockModule;
    private StackPanel? _christmasHouseAccessoryDockStackPanel;
    private FrameworkElement? _christmasHouseAccessoryDockDragHandle;
    private WorkspaceItem? _lastChristmasHouseAccessoryFront;
    private ChristmasHouseSettings? _lastChristmasHouseAccessorySettings;
    /// <summary>
    /// The two tags are distinct strings. An element tagged with one of them is never matched by a
    /// comparison against the other.
    /// </summary>
    private const string ChristmasAccessorySeparatorTag = "ChristmasAccessorySeparator";
    private const string ChristmasAccessoryCloseButtonTag = "ChristmasAccessoryCloseButton";

    /// <summary>
    /// Starts false. Any check that reads it before it is set will treat closing as not yet
    /// confirmed.
    /// </summary>
    private bool _closeConfirmationGranted;
    private const string ConstructionAnchorCenter = "Center";
    private const string ConstructionAnchorNode = "Node";
    private const string ConstructionAnchorSegment = "Segment";
    private const string ConstructionAnchorEllipse = "Ellipse";
    private const string ConstructionAnchorNormalized = "Normalized";
    /// <summary>
    /// The value 0.025 is larger than the relational linear tolerance (0.015) and the parametric
    /// length tolerance (0.01) below. Each check has its own constant, so tightening one does not
    /// affect the others.
    /// </summary>
    private const double ConstructionAttachmentPointToleranceMm = 0.025;
    private bool _isApplyingConstructionLineAttachments;
    /// <summary>
    /// The nullable candidate and draft attachments start null. A null start or end draft means no
    /// attachment has been captured for that end.
    /// </summary>
    private ConstructionAttachmentCandidate? _lastConstructionAttachmentCandidate;
    private ConstructionLineAttachment? _constructionLineStartAttachmentDraft;
    private ConstructionLineAttachment? _constructionLineEndAttachmentDraft;

    /// <summary>
    /// Two of these values, "Parallel" and "Perpendicular", equal values of the constraint
    /// constants below. Equal const strings compare equal, so the text alone cannot say whether a
    /// stored value was a reference kind or a constraint kind.
    /// </summary>
    private const string ConstructionReferenceInfinite = "InfiniteLine";
    private const string ConstructionReferenceRay = "Ray";
    private const string ConstructionReferenceHorizontalAxis = "HorizontalAxis";
    private const string ConstructionReferenceVerticalAxis = "VerticalAxis";
    private const string ConstructionReferenceAngleAxis = "AngleAxis";
    private const string ConstructionReferenceParallel = "Parallel";
    private const string ConstructionReferenceParallelOffset = "ParallelOffset";
    private const string ConstructionReferencePerpendicular = "Perpendicular";
    private ConstructionReferenceToolKind _constructionReferenceTool;
    /// <summary>
    /// The stage and the first point work together for multi-click tools. The stage starts at 0 and
    /// the point at (0, 0), so the point means nothing until a stage has recorded it.
    /// </summary>
    private int _constructionReferenceToolStage;
    private Point _constructionReferenceFirstPoint;
    private ConstructionReferenceSegmentCandidate? _constructionReferenceSource;
    private ConstructionReferenceSegmentCandidate? _constructionReferenceHoverSource;
    /// <summary>
    /// Angle and offset both start at 0.0. An angle of zero and an offset of zero are valid values,
    /// so neither field can signal "not entered".
    /// </summary>
    private double _constructionReferenceAngleDegrees;
    private double _constructionReferenceOffsetDistanceMm;
    private bool _isApplyingConstructionReferenceGeometry;

    private const string ConstructionConstraintHorizontal = "Horizontal";
    private const string ConstructionConstraintVertical = "Vertical";
    private const string ConstructionConstraintParallel = "Parallel";
    private const string ConstructionConstraintPerpendicular = "Perpendicular";
    private const string ConstructionConstraintLength = "Length";
    private const string ConstructionConstraintAngle = "Angle";
    /// <summary>
    /// At 0.02 this matches ConstructionParametricAngleToleranceDegrees and is tighter than the
    /// relational angle tolerance of 0.03.
    /// </summary>
    private const double ConstructionDirectionToleranceDegrees = 0.02;
    private bool _isApplyingConstructionGeometricConstraints;

    private const string ConstructionPointFree = "Free";
    private const string ConstructionPointObjectCenter = "ObjectCenter";
    private const string ConstructionPointSegmentMidpoint = "SegmentMidpoint";
    private const string ConstructionPointIntersection = "Intersection";
    private const string ConstructionPointProjection = "Projection";
    private const string ConstructionPointDivision = "Division";
    /// <summary>
    /// A diameter of 2.4 means the marker reaches 1.2 from its centre point in every direction.
    /// </summary>
    private const double ConstructionPointMarkerDiameterMm = 2.4;
    private ConstructionPointToolKind _constructionPointTool;
    private bool _isApplyingConstructionPoints;

    private const string ConstructionConstraintConcentric = "Concentric";
    private const string ConstructionConstraintTangentLine = "TangentLine";
    private const string ConstructionConstraintTangentCirclesExternal = "TangentCirclesExternal";
    private const string ConstructionConstraintTangentCirclesInternal = "TangentCirclesInternal";
    private const string ConstructionConstraintRelativeAngle = "RelativeAngle";
    private const string ConstructionConstraintDirectDistance = "DirectDistance";
    /// <summary>
    /// The relational tolerances (0.015 linear, 0.03 angular) are looser than the parametric ones
    /// below (0.01 and 0.02).
    /// </summary>
    private const double ConstructionRelationalLinearToleranceMm = 0.015;
    private const double ConstructionRelationalAngleToleranceDegrees = 0.03;
    private bool _isApplyingConstructionRelationalConstraints;

    private const double ConstructionParametricLengthToleranceMm = 0.01;
    private const double ConstructionParametricAngleToleranceDegrees = 0.02;
    private bool _isApplyingConstructionParametricConstraints;

    /// <summary>
    /// Both suffixes begin with a space and a separator, so they read correctly when appended after
    /// existing text. Like the other display strings in this class, they are Italian.
    /// </summary>
    private const string ConstructionToolSuffix = " · COSTRUZIONE";
    private const string ConstructionHintSuffix = " | Modalità costruzione: le nuove geometrie sono riferimenti CAD e non entrano nel job laser.";
    /// <summary>
    /// The id, name and colour describe one layer. The colour is an #AARRGGBB string whose leading
    /// FF makes it fully opaque.
    /// </summary>
    private const string ConstructionLayerId = "vf-layer-construction";
    private const string ConstructionLayerName = "Costruzione";
    private const string ConstructionLayerColor = "#FF4ADE80";
    private bool _constructionModeEnabled;
    private bool _constructionGeometryLocked;
    private bool _isUpdatingConstructionGeometryUi;
    /// <summary>
    /// Nullable so that "no previous layer recorded" is null, which is distinct from any real layer
    /// id.
    /// </summary>
    private string? _constructionPreviousLayerId;
    /// <summary>
    /// The pointer distance covers 0 to 200 in steps of 5, which gives 41 distinct values. The
    /// field below already holds the 0 default while the loaded flag is still false, so a read
    /// before loading returns 0.
    /// </summary>
    private const double DefaultWorkspaceContextMenuPointerDistancePixels = 0.0;
    private const double MaximumWorkspaceContextMenuPointerDistancePixels = 200.0;
    private const double WorkspaceContextMenuPointerDistanceStepPixels = 5.0;
    private bool _workspaceContextMenuPointerDistanceLoaded;
    private double _workspaceContextMenuPointerDistancePixels = DefaultWorkspaceContextMenuPointerDistancePixels;
    /// <summary>
    /// This threshold of 5 is larger than the 4 used for rectangle and shape creation and the 3
    /// used to start a drag. A right-button movement can therefore travel further before it stops
    /// counting as a click.
    /// </summary>
    private const double ContextMenuClickThresholdPixels = 5.0;

    /// <summary>
    /// Maps a control's name to a help-topic key. The keys come from nameof, so renaming a control
    /// without updating this table fails to compile. The OrdinalIgnoreCase comparer makes lookups
    /// ignore letter case. Entries use indexer assignment, not Add, so a name listed twice keeps
    /// its last value instead of throwing. DistanceConstraintMenuItem appears twice, both times
    /// with "workspace.constraints". Many controls share a topic; for example, every quote-panel
    /// control maps to "workspace.quotes".
    /// </summary>
    private static readonly Dictionary<string, string> ContextualHelpTopicsByName = new(StringComparer.OrdinalIgnoreCase)
    {
        [nameof(BugReportTopButton)] = "guide.reset",
        [nameof(DonationSupportButton)] = "guide.reset",
        [nameof(MenuNewProjectItem)] = "file.new",
        [nameof(MenuOpenMultiLaserItem)] = "file.open",
        [nameof(RecentProjectsMenuItem)] = "file.recent",
        [nameof(FavoriteFoldersMenuItem)] = "file.favorites",
        [nameof(MenuOpenProjectItem)] = "file.open",
        [nameof(MenuOpenExternalGCodeItem)] = "file.gcode",
        [nameof(MenuImportRootItem)] = "file.import",
        [nameof(MenuImportSupportedItem)] = "file.import",
        [nameof(RecentImportedFilesMenuItem)] = "file.import",
        [nameof(MenuSaveProjectItem)] = "file.save",
        [nameof(MenuSaveProjectAsItem)] = "file.save",
        [nameof(MenuSaveGCodeItem)] = "file.gcode",
        [nameof(MenuExportWorkspaceItem)] = "file.export",
        [nameof(MenuPrintBlackItem)] = "file.print",
        [nameof(MenuPrintColorItem)] = "file.print",
        [nameof(MenuExitItem)] = "file.exit",

        [nameof(MenuUndoItem)] = "edit.undo",
        [nameof(MenuRedoItem)] = "edit.redo",
        [nameof(MenuSelectAllItem)] = "edit.select_all",
        [nameof(MenuDeselectAllItem)] = "edit.deselect_all",
        [nameof(MenuCutItem)] = "edit.clipboard",
        [nameof(MenuCopyItem)] = "edit.clipboard",
        [nameof(MenuPasteItem)] = "edit.clipboard",
        [nameof(MenuDuplicateItem)] = "edit.duplicate",
        [nameof(MenuDeleteSelectionItem)] = "edit.delete",
        [nameof(MenuSettingsItem)] = "workspace.settings",

        [nameof(MenuSelectToolItem)] = "tool.select",
        [nameof(MenuPanToolItem)] = "tool.pan",
        [nameof(ConstructionModeMenuItem)] = "vectors.construction_mode",
        [nameof(MenuLineToolItem)] = "tool.line",
        [nameof(MenuRectangleToolItem)] = "tool.shape",
        [nameof(MenuCircleToolItem)] = "tool.circle",
        [nameof(MenuEllipseToolItem)] = "tool.ellipse",
        [nameof(MenuScissorToolItem)] = "tool.path_tools",
        [nameof(MenuNodesToolItem)] = "tool.path_tools",
        [nameof(MenuTextToolItem)] = "tool.text",
        [nameof(MenuMeasureToolItem)] = "tool.measure",
        [nameof(DistanceConstraintMenuItem)] = "workspace.constraints",
        [nameof(MenuAngleMeasureToolItem)] = "tool.measure",
        [nameof(MenuOffsetToolItem)] = "tool.offset",
        [nameof(AssemblyCheckMenuItem)] = "tool.assembly_check",
        [nameof(MenuWeldToolItem)] = "tool.weld",
        [nameof(MenuBooleanToolItem)] = "tool.boolean",
        [nameof(MenuTraceImageItem)] = "image.trace",
        [nameof(MenuMaterialLibraryItem)] = "materials.library",

        [nameof(MenuWifiConnectionItem)] = "machine.connection",
        [nameof(MenuGrblConsoleItem)] = "machine.grbl_console",
        [nameof(MenuMachineProfilesItem)] = "machine.profiles",
        [nameof(MachineCameraMenuItem)] = "machine.camera",
        [nameof(LiveCanvasMenuItem)] = "machine.live_canvas",
        [nameof(AdvancedCamMenuItem)] = "cam.advanced",
        [nameof(MenuLaserTestsItem)] = "laser.tests",
        [nameof(MenuTimeCalibrationItem)] = "laser.time_calibration",
        [nameof(MenuGroupObjectsItem)] = "vectors.boolean_ops",
        [nameof(MenuUngroupObjectsItem)] = "vectors.boolean_ops",
        [nameof(ProductionFillMenuItem)] = "laser.fill",
        [nameof(NestingMenuItem)] = "laser.nesting",
        [nameof(QuoteCadMenuItem)] = "workspace.quotes",
        [nameof(GenerateMenuItem)] = "laser.generators_hub",
        [nameof(MenuGeneratorsHubItem)] = "laser.generators_hub",
        [nameof(MenuGeneratorBoxesItem)] = "laser.generator_boxes",
        [nameof(MenuGeneratorMazeItem)] = "laser.generator_maze",
        [nameof(MenuGeneratorChristmasHouseItem)] = "laser.generator_christmas_house",
        [nameof(MenuGeneratorPyramidItem)] = "laser.generator_pyramid",
        [nameof(MenuGeneratorPuzzleItem)] = "laser.generator_puzzle",
        [nameof(MenuGeneratorTemplatesItem)] = "laser.generator_templates",
        [nameof(MenuGeneratorTagsItem)] = "laser.generator_tags",
        [nameof(MenuGeneratorFramesItem)] = "laser.generator_frames",
        [nameof(MenuGeneratorClocksItem)] = "laser.generator_clocks",
        [nameof(MenuGeneratorGearsItem)] = "laser.generator_gears",
        [nameof(MenuGeneratorComicCloudsItem)] = "image.comic_clouds",
        [nameof(MenuGeneratorJointsItem)] = "laser.generator_joints",
        [nameof(MenuGeneratorSlotsItem)] = "laser.generator_slots",

        [nameof(TopToolbarItemsHost)] = "workspace.toolbar",
        [nameof(UndoToolbarButton)] = "edit.undo",
        [nameof(HistoryToolbarButton)] = "history.snapshots",
        [nameof(RedoToolbarButton)] = "edit.redo",
        [nameof(LaserJobSimulationToolbarButton)] = "laser.simulation",
        [nameof(CameraOverlayToolbarButton)] = "machine.camera",
        [nameof(CameraVisionToolbarButton)] = "camera.reference_vision",
        [nameof(LiveCanvasToolbarButton)] = "machine.live_canvas",
        [nameof(VirtualSheetsToolbarButton)] = "laser.virtual_sheets",
        [nameof(AlignToolbarMenu)] = "align.menu",
        [nameof(DistributeToolbarMenu)] = "distribute.menu",
        [nameof(DuplicateToolbarButton)] = "array.advanced",
        [nameof(NestingToolbarMenu)] = "laser.nesting",
        [nameof(MirrorToolbarMenu)] = "mirror.menu",
        [nameof(FourWaySymmetryToolbarButton)] = "vectors.four_way_symmetry",
        [nameof(ArrayToolbarMenu)] = "array.menu",
        [nameof(CutPatternToolbarButton)] = "laser.cut_pattern",
        [nameof(MaterialThicknessAdapterToolbarButton)] = "materials.thickness_adapter",
        [nameof(AssemblyCheckToolbarButton)] = "tool.assembly_check",

        [nameof(TransformPropertiesTopBar)] = "properties.transform",
        [nameof(TopDockModulesScrollViewer)] = "workspace.panels",
        [nameof(TopPropertiesDockModulesHost)] = "workspace.panels",
        [nameof(MetricsDockModule)] = "properties.transform",
        [nameof(PosXTextBox)] = "properties.transform",
        [nameof(WidthTextBox)] = "properties.transform",
        [nameof(ScaleXPercentTextBox)] = "properties.transform",
        [nameof(RotationTextBox)] = "properties.transform",
        [nameof(PosYTextBox)] = "properties.transform",
        [nameof(HeightTextBox)] = "properties.transform",
        [nameof(ScaleYPercentTextBox)] = "properties.transform",
        [nameof(LockWidthButton)] = "properties.transform",
        [nameof(LockHeightButton)] = "properties.transform",
        [nameof(LockAspectRatioButton)] = "properties.transform",
        [nameof(TransformAnchorTopLeftButton)] = "properties.transform",
        [nameof(TransformAnchorTopCenterButton)] = "properties.transform",
        [nameof(TransformAnchorTopRightButton)] = "properties.transform",
        [nameof(TransformAnchorMiddleLeftButton)] = "properties.transform",
        [nameof(TransformAnchorCenterButton)] = "properties.transform",
        [nameof(TransformAnchorMiddleRightButton)] = "properties.transform",
        [nameof(TransformAnchorBottomLeftButton)] = "properties.transform",
        [nameof(TransformAnchorBottomCenterButton)] = "properties.transform",
        [nameof(TransformAnchorBottomRightButton)] = "properties.transform",
        [nameof(TextDockModule)] = "text.fonts",
        [nameof(TextContentPanel)] = "text.fonts",
        [nameof(TextContentTextBox)] = "text.fonts",
        [nameof(FontFamilyPanel)] = "text.fonts",
        [nameof(FontFamilyComboBox)] = "text.fonts",
        [nameof(DownloadFontsButton)] = "text.font_browser",
        [nameof(FontSizePanel)] = "text.fonts",
        [nameof(FontSizeTextBox)] = "text.fonts",
        [nameof(TextHeightModeComboBox)] = "text.fonts",
        [nameof(FontBoldCheckBox)] = "text.fonts",
        [nameof(FontItalicCheckBox)] = "text.fonts",
        [nameof(TextUppercaseCheckBox)] = "text.fonts",
        [nameof(TextWaveCheckBox)] = "text.wave",
        [nameof(TextWaveNodeCountTextBox)] = "text.wave",
        [nameof(TextHorizontalSpacingTextBox)] = "text.spacing",
        [nameof(TextVerticalSpacingTextBox)] = "text.spacing",
        [nameof(QuotePropertiesDockModule)] = "workspace.quotes",
        [nameof(QuotePropertiesPanel)] = "workspace.quotes",
        [nameof(QuotePropertiesHeaderTextBlock)] = "workspace.quotes",
        [nameof(QuotePropertiesTitleTextBlock)] = "workspace.quotes",
        [nameof(QuotePropertiesKindTextBlock)] = "workspace.quotes",
        [nameof(QuotePropertiesMetricTextBlock)] = "workspace.quotes",
        [nameof(QuoteColorComboBox)] = "workspace.quotes",
        [nameof(QuoteStrokeScaleTextBox)] = "workspace.quotes",
        [nameof(QuoteArrowHeadsCheckBox)] = "workspace.quotes",
        [nameof(QuoteLabelsVisibilityToggleButton)] = "workspace.quotes",
        [nameof(QuotePropertiesApplyButton)] = "workspace.quotes",
        [nameof(QuotePropertiesCenterLabelButton)] = "workspace.quotes",
        [nameof(QuotePropertiesDeleteButton)] = "workspace.quotes",
        [nameof(QuoteStartXTextBox)] = "workspace.quotes",
        [nameof(QuoteStartYTextBox)] = "workspace.quotes",
        [nameof(QuoteEndXCaptionTextBlock)] = "workspace.quotes",
        [nameof(QuoteEndXTextBox)] = "workspace.quotes",
        [nameof(QuoteEndYCaptionTextBlock)] = "workspace.quotes",
        [nameof(QuoteEndYTextBox)] = "workspace.quotes",
        [nameof(QuoteSecondArmPanel)] = "workspace.quotes",
        [nameof(QuoteSecondXTextBox)] = "workspace.quotes",
        [nameof(QuoteSecondYTextBox)] = "workspace.quotes",
        [nameof(QuoteLabelOffsetXTextBox)] = "workspace.quotes",
        [nameof(QuoteLabelOffsetYTextBox)] = "workspace.quotes",
        [nameof(QuoteStylePresetComboBox)] = "workspace.quotes",
        [nameof(QuotePropertiesApplyStyleToAllButton)] = "workspace.quotes",
        [nameof(QuotePropertiesSetDefaultStyleButton)] = "workspace.quotes",
        [nameof(QuotePropertiesApplyPresetButton)] = "workspace.quotes",
        [nameof(QuotePropertiesResetGlobalStyleButton)] = "workspace.quotes",
        [nameof(StatusTextBlock)] = "workspace.status",
        [nameof(SelectionInfoTextBlock)] = "properties.transform",
        [nameof(MaterialsPopup)] = "materials.library",
        [nameof(MaterialLibrarySearchTextBox)] = "materials.library",
        [nameof(MaterialLibraryComboBox)] = "materials.library",
        [nameof(AddMaterialButton)] = "materials.library",
        [nameof(DuplicateMaterialButton)] = "materials.library",
        [nameof(DeleteMaterialButton)] = "materials.library",
        [nameof(ImportMaterialLibraryButton)] = "materials.library",
        [nameof(ExportMaterialLibraryButton)] = "materials.library",
        [nameof(MaterialLibraryNameTextBox)] = "materials.library",
        [nameof(MaterialLibraryCategoryTextBox)] = "materials.library",
        [nameof(MaterialLibraryThicknessTextBox)] = "materials.library",
        [nameof(MaterialLibraryKerfTextBox)] = "materials.library",
        [nameof(MaterialPresetOperationComboBox)] = "materials.library",
        [nameof(MaterialPresetAirAssistCheckBox)] = "materials.library",
        [nameof(MaterialPresetPowerTextBox)] = "materials.library",
        [nameof(MaterialPresetSpeedTextBox)] = "materials.library",
        [nameof(MaterialPresetPassesTextBox)] = "materials.library",
        [nameof(MaterialLibraryNotesTextBox)] = "materials.library",
        [nameof(ApplyMaterialPresetToLayerButton)] = "materials.library",
        [nameof(ApplyMaterialPresetToCurrentButton)] = "materials.library",
        [nameof(SaveMaterialLibraryButton)] = "materials.library",
        [nameof(LeftDockColumnDefinition)] = "workspace.left_panel",
        [nameof(RightSidebarColumnDefinition)] = "workspace.right_panel",
        [nameof(ContextualHelpModeButton)] = "workspace.contextual_help",
        [nameof(ContextualHelpModeBanner)] = "workspace.contextual_help",
        [nameof(LeftDockModulesScrollViewer)] = "workspace.shape_creation",
        [nameof(LeftDockModulesHost)] = "workspace.shape_creation",
        [nameof(ShapeInspectorHiddenControls)] = "workspace.shape_creation",
        [nameof(InspectorTypeTextBlock)] = "workspace.shape_creation",
        [nameof(StrokeThicknessTextBox)] = "workspace.shape_creation",
        [nameof(ObjectNameTextBox)] = "workspace.shape_creation",
        [nameof(OperationTypeComboBox)] = "layers.cut_engrave",
        [nameof(TraceBezierSlider)] = "image.trace",
        [nameof(SelectToolButton)] = "tool.select",
        [nameof(PanToolButton)] = "tool.pan",
        [nameof(RectToolButton)] = "tool.shape",
        [nameof(ShapeToolPopup)] = "tool.shape",
        [nameof(LineToolButton)] = "tool.line",
        [nameof(TextToolButton)] = "tool.text",
        [nameof(DistanceConstraintMenuItem)] = "workspace.constraints",
        [nameof(ScissorToolButton)] = "tool.path_tools",
        [nameof(NodesToolButton)] = "tool.path_tools",
        [nameof(MeasureToolButton)] = "tool.measure",
        [nameof(BooleanToolButton)] = "tool.boolean",
        [nameof(OffsetToolButton)] = "tool.offset",
        [nameof(SidebarMachineSection)] = "workspace.machine",
        [nameof(MachineWidthTextBox)] = "workspace.machine",
        [nameof(MachineHeightTextBox)] = "workspace.machine",
        [nameof(MachineOriginComboBox)] = "workspace.machine",
        [nameof(HintTextBlock)] = "tool.status",
        [nameof(CurrentToolTextBlock)] = "tool.status",
        [nameof(SnapCadLiveInfoTextBlock)] = "workspace.snap",
        [nameof(TopDockModulesHost)] = "workspace.panels",
        [nameof(WorkspaceHostBorder)] = "workspace.canvas",
        [nameof(CadDynamicInputOverlay)] = "laser.cad_dynamic_input",
        [nameof(CadDynamicInputTextBlock)] = "laser.cad_dynamic_input",
        [nameof(CadDynamicInputHintTextBlock)] = "laser.cad_dynamic_input",
        [nameof(CameraVisionPanel)] = "camera.reference_vision",
        [nameof(CameraVisionCountTextBlock)] = "camera.reference_vision",
        [nameof(CameraVisionMinSizeTextBox)] = "camera.reference_vision",
        [nameof(CameraVisionSensitivityComboBox)] = "camera.reference_vision",
        [nameof(CameraVisionAlignRotationCheckBox)] = "camera.reference_vision",
        [nameof(CameraVisionCenterButton)] = "camera.reference_vision",
        [nameof(CameraVisionBatchButton)] = "camera.reference_vision",
        [nameof(CameraVisionHintTextBlock)] = "camera.reference_vision",
        [nameof(ZoomOverlayTextBlock)] = "view.zoom",
        [nameof(VirtualSheetsHostBorder)] = "laser.virtual_sheets",
        [nameof(VirtualSheetsTitleTextBlock)] = "laser.virtual_sheets",
        [nameof(VirtualSheetsPreviousButton)] = "laser.virtual_sheets",
        [nameof(VirtualSheetsNextButton)] = "laser.virtual_sheets",
        [nameof(VirtualSheetsAddButton)] = "laser.virtual_sheets",
        [nameof(VirtualSheetsCloseButton)] = "laser.virtual_sheets",
        [nameof(VirtualSheetsPreviewScrollViewer)] = "laser.virtual_sheets",
        [nameof(VirtualSheetsPreviewPanel)] = "laser.virtual_sheets",
        [nameof(FloatingDockDropPreview)] = "laser.drag_drop",
        [nameof(FloatingDockModulesHost)] = "laser.panel_layout",
        [nameof(BottomDockModulesScrollViewer)] = "laser.panel_layout",
        [nameof(BottomDockModulesHost)] = "laser.panel_layout",
        [nameof(ConstructionDockModule)] = "vectors.construction_mode",
        [nameof(ConstructionModeToggleButton)] = "vectors.construction_mode",
        [nameof(ConstructionGeometryInfoTextBlock)] = "vectors.construction_mode",
        [nameof(SnapDockModule)] = "workspace.snap",
        [nameof(SnapDockStackPanel)] = "workspace.snap",
        [nameof(SnapDockDragHandle)] = "workspace.snap",
        [nameof(SnapEnabledToggleButton)] = "workspace.snap",
        [nameof(SnapHelpButton)] = "workspace.snap",
        [nameof(SnapHelpPopup)] = "workspace.snap",
        [nameof(SnapOptionsButton)] = "workspace.snap",
        [nameof(SnapOptionsPopup)] = "workspace.snap",
        [nameof(SnapGridCheckBox)] = "workspace.snap",
        [nameof(SnapNodesCheckBox)] = "workspace.snap",
        [nameof(SnapEndpointsCheckBox)] = "workspace.snap",
        [nameof(SnapCentersCheckBox)] = "workspace.snap",
        [nameof(SnapCenterAnchorCheckBox)] = "workspace.snap",
        [nameof(SnapMidpointsCheckBox)] = "workspace.snap",
        [nameof(SnapEdgesCheckBox)] = "workspace.snap",
        [nameof(SnapIntersectionsCheckBox)] = "workspace.snap",
        [nameof(SnapCadInfoTextBlock)] = "laser.cad_dynamic_input",
        [nameof(ZoomDockModule)] = "view.zoom",
        [nameof(ZoomDockStackPanel)] = "view.zoom",
        [nameof(ZoomDockDragHandle)] = "view.zoom",
        [nameof(ZoomInfoTextBlock)] = "view.zoom",
        [nameof(ZoomSlider)] = "view.zoom",
        [nameof(RightDockModulesScrollViewer)] = "workspace.machine",
        [nameof(RightSidebarContentBorder)] = "workspace.machine",
        [nameof(RightSidebarRootStackPanel)] = "workspace.machine",
        [nameof(RightDockModulesHost)] = "workspace.machine",
        [nameof(MainJobSummaryTextBlock)] = "laser.preflight",
        [nameof(MainJobPortComboBox)] = "machine.connection",
        [nameof(MainJobBaudComboBox)] = "machine.connection",
        [nameof(MaterialThicknessTextBox)] = "layers.material_presets",
        [nameof(MaterialKerfTextBox)] = "layers.material_presets",
        [nameof(MainJobEngraveCountTextBlock)] = "layers.cut_engrave",
        [nameof(MainJobEngravePowerTextBox)] = "layers.material_presets",
        [nameof(MainJobEngraveSpeedTextBox)] = "layers.material_presets",
        [nameof(MainJobEngravePassesTextBox)] = "layers.material_presets",
        [nameof(MainJobCutCountTextBlock)] = "layers.cut_engrave",
        [nameof(MainJobPowerTextBox)] = "layers.material_presets",
        [nameof(MainJobSpeedTextBox)] = "layers.material_presets",
        [nameof(MainJobPassesTextBox)] = "layers.material_presets",
        [nameof(AddLayerButton)] = "layers.panel",
        [nameof(DuplicateLayerButton)] = "layers.panel",
        [nameof(DeleteLayerButton)] = "layers.panel",
        [nameof(ShowAllLayersButton)] = "layers.panel",
        [nameof(SelectedLayerNameTextBlock)] = "layers.color_visibility",
        [nameof(MaterialLibraryQuickButton)] = "materials.library",
        [nameof(LayerRowsPanel)] = "layers.panel",
        [nameof(MachineConnectionStatusHost)] = "machine.connection",
        [nameof(MachineConnectionStatusDot)] = "machine.connection",
        [nameof(MachineConnectionStatusText)] = "machine.connection",
        [nameof(MainJobPhaseTextBlock)] = "machine.macros",
        [nameof(MainJobProgressBar)] = "machine.macros",
        [nameof(MainJobTimeTextBlock)] = "machine.macros",
        [nameof(MainJobTabs)] = "machine.macros",
        [nameof(MainJobFrameGuideLaserCheckBox)] = "laser.frame_guide",
        [nameof(MainJobFrameGuideLaserPowerTextBox)] = "laser.frame_guide",
        [nameof(MainJobJogStepTextBox)] = "machine.jog",
        [nameof(MainJobJogSpeedLabelTextBlock)] = "machine.jog",
        [nameof(MainJobJogSpeedTextBox)] = "machine.jog",
        [nameof(MainJobFrameButton)] = "laser.frame_guide",
        [nameof(MainJobPointMoveToggleButton)] = "machine.point_move",
        [nameof(MainJobSetUserOriginButton)] = "machine.axis_macros",
        [nameof(MainJobOriginModeInfoTextBlock)] = "workspace.machine",
        [nameof(MainJobStartModeComboBox)] = "workspace.machine",
        [nameof(MainJobStartAnchorPanel)] = "workspace.machine",
        [nameof(MainJobStartAnchorGrid)] = "workspace.machine",
        [nameof(MainJobStartAnchorTopLeftButton)] = "workspace.machine",
        [nameof(MainJobStartAnchorTopCenterButton)] = "workspace.machine",
        [nameof(MainJobStartAnchorTopRightButton)] = "workspace.machine",
        [nameof(MainJobStartAnchorMiddleLeftButton)] = "workspace.machine",
        [nameof(MainJobStartAnchorCenterButton)] = "workspace.machine",
        [nameof(MainJobStartAnchorMiddleRightButton)] = "workspace.machine",
        [nameof(MainJobStartAnchorBottomLeftButton)] = "workspace.machine",
        [nameof(MainJobStartAnchorBottomCenterButton)] = "workspace.machine",
        [nameof(MainJobStartAnchorBottomRightButton)] = "workspace.machine",
        [nameof(MainJobMachinesButton)] = "machine.connection",
        [nameof(MainJobRefreshPortsButton)] = "machine.connection",
        [nameof(MainJobImportGCodeButton)] = "machine.gcode_logs",
        [nameof(MainJobExportButton)] = "laser.export",
        [nameof(MainJobRecoveryButton)] = "laser.recovery_time",
        [nameof(MainJobStartButton)] = "laser.start_stop",
        [nameof(MainJobPauseButton)] = "laser.start_stop",
        [nameof(MainJobStopButton)] = "laser.start_stop",
        [nameof(MainJobPreviewTab)] = "laser.full_preview",
        [nameof(MainJobShowLaserPreviewCheckBox)] = "laser.full_preview",
        [nameof(MainJobShowLaserRapidMovesCheckBox)] = "laser.full_preview",
        [nameof(MainJobFadeWorkspaceUnderPreviewCheckBox)] = "laser.full_preview",
        [nameof(MainJobShowLaserDirectionCheckBox)] = "laser.full_preview",
        [nameof(MainJobShowLaserOrderNumbersCheckBox)] = "laser.full_preview",
        [nameof(MainJobShowLaserCutRoleLabelsCheckBox)] = "laser.full_preview",
        [nameof(MainJobShowLaserWarningMarkersCheckBox)] = "laser.full_preview",
        [nameof(MainJobShowOnlyLaserWarningPathsCheckBox)] = "laser.full_preview",
        [nameof(MainJobPreviewDiagnosticsTextBlock)] = "laser.full_preview",
        [nameof(MainJobConsoleTab)] = "machine.grbl_console",
        [nameof(MainJobLogTextBox)] = "machine.grbl_console",
        [nameof(MainJobConsoleCommandBar)] = "machine.grbl_console",
        [nameof(MainJobConsoleCommandTextBox)] = "machine.grbl_console",
        [nameof(MainJobConsolePresetComboBox)] = "machine.grbl_console",
        [nameof(MainJobConsoleSendButton)] = "machine.grbl_console",
        [nameof(MainJobSaveGCodeLogButton)] = "machine.gcode_logs",
        [nameof(MainJobOpenGCodeLogFolderButton)] = "machine.gcode_logs",
        [nameof(MainJobShowVerboseGCodeCheckBox)] = "machine.gcode_logs",
        [nameof(MainJobGCodeLogTextBox)] = "machine.gcode_logs"
    };


    private bool _contextualHelpArticlesLoaded;
    private bool _contextualHelpModeActive;
    private Cursor? _contextualHelpPreviousCursor;
    private FrameworkElement? _contextualHelpHighlightedElement;
    /// <summary>
    /// WPF draws an adorner only after it has been added to an AdornerLayer, and removing it needs
    /// that same layer. That is why the layer and the adorner are kept together.
    /// </summary>
    private AdornerLayer? _contextualHelpAdornerLayer;
    private ContextualHelpHighlightAdorner? _contextualHelpAdorner;
    /// <summary>
    /// The nullable fields in this group start null. A null article or highlighted element means
    /// nothing is currently shown or highlighted.
    /// </summary>
    private ContextualHelpArticle? _contextualCurrentArticle;

    private bool _controllerSettingsDialogOpen;
    /// <summary>
    /// Keeping separate "opening" and "open" flags lets a window whose creation is still in
    /// progress be told apart from one already shown. Both start false.
    /// </summary>
    private bool _controllerSettingsDialogOpening;
    private Mitania.MachineSettings.GrblMachineSettingsWindow? _controllerSettingsWindow;

    /// <summary>
    /// A ListCollectionView can filter and sort the font list through its Filter and
    /// SortDescriptions without changing the source collection.
    /// </summary>
    private System.Windows.Data.ListCollectionView? _fontFamilyCollectionView;
    private TextBox? _fontFamilySearchTextBox;
    private DispatcherTimer? _fontFamilyWheelSessionTimer;
    /// <summary>
    /// Starts false. Together with the session timer, it lets a sequence of wheel steps be handled
    /// as one session rather than one per step.
    /// </summary>
    private bool _fontFamilyWheelUndoCaptured;

    /// <summary>
    /// Curve tolerances: 0.015 for stored curves and CAM, and a looser 0.02 for offsets. When a
    /// curve is flattened, a smaller tolerance yields more, shorter segments.
    /// </summary>
    private const double StoredCurveFallbackToleranceMm = 0.015;
    private const double CamCurveFlattenToleranceMm = 0.015;
    private const double OffsetCurveFlattenToleranceMm = 0.02;

    /// <summary>
    /// Set explicitly to Select, unlike _currentTool, which has no initializer.
    /// </summary>
    private WorkspaceTool _lastDiagnosticMouseTool = WorkspaceTool.Select;
    private int _diagnosticZoomSteps;
    private bool _distanceConstraintPickActive;
    private WorkspaceItem? _distanceConstraintSourceItem;
    private bool _applyingDistanceConstraints;
    private bool _distanceConstraintVisualRefreshQueued;
    /// <summary>
    /// Two separate queue flags, one general and one interactive, so one kind of refresh can be
    /// queued while the other is not.
    /// </summary>
    private bool _distanceConstraintInteractiveVisualRefreshQueued;

    private bool _embeddedConsoleCommandBarInitialized;

    private const int ExternalBezierApproximationSteps = 16;
    private const double ExternalGeometryTolerance = 0.01;
    private bool _externalNumberCultureActive;
    /// <summary>
    /// Matches one decimal number: an optional sign, then either digits with an optional fraction
    /// ("12", "12.", "12.5") or a fraction with a leading dot (".5"), then an optional exponent
    /// ("e-3"). "-1.5E+2" matches in full, while "e5" or "." alone do not. The pattern has no
    /// anchors, so a search finds numbers inside longer text. For example, "1.2.3" yields "1.2" and
    /// then ".3".
    /// </summary>
    private const string ExternalNumberPattern = @"[-+]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][-+]?\d+)?";

    private bool _saveProjectAsOperationPending;

    /// <summary>
    /// At 300 lines per inch, the line spacing is 25.4 / 300 ≈ 0.0847.
    /// </summary>
    private const double FillIntervalRasterMaxLpi = 300.0;
    /// <summary>
    /// Written as 8.0 × 8.0 = 64.0. Comparing it with a squared distance corresponds to a radius of
    /// 8 without taking a square root.
    /// </summary>
    private const double FourWayNodeLooseMatchTolerance = 8.0 * 8.0;
    private GrblConsoleWindow? _grblConsoleWindow;
    private bool _grblConsoleOpening;
    private const double ImageMaskFlattenToleranceMm = 0.06;
    /// <summary>
    /// The value 0.000001 is the same as ShapeCornerGeometryEpsilon below, but the two are separate
    /// constants and can be changed independently.
    /// </summary>
    private const double ImageMaskIntersectionEpsilon = 0.000001;
    /// <summary>
    /// A static readonly field can be assigned only by a static initializer or the static
    /// constructor, so no instance code can replace this array.
    /// </summary>
    private static readonly ImagePanelPreset[] BuiltInImagePanelPresets;
    private const string CenterlineFillLayerId = "vf-layer-centerline-fill";
    private const double ImageTraceResultStrokeThickness = 1.0;
    /// <summary>
    /// The zoom scale range runs from 10⁻⁵ to 10⁵, a span of 10¹⁰ that is symmetric around 1.
    /// </summary>
    private const double WorkspaceZoomMinScale = 0.00001;
    private const double WorkspaceZoomMaxScale = 100000.0;
    /// <summary>
    /// 96 pixels per inch is the SVG/CSS reference density, so one pixel is 25.4 / 96 ≈ 0.2646 mm.
    /// For example, 100 px is about 26.46 mm.
    /// </summary>
    private const double SvgMillimetresPerInch = 25.4;
    private const double SvgDefaultPixelsPerInch = 96.0;


    private bool _createShapeFromCenter;
    private bool _dragPositionReadoutRefreshQueued;
    private WorkspaceItem? _scissorArmedItem;
    /// <summary>
    /// Both scissor fields start null. A null value means no item is armed or targeted.
    /// </summary>
    private WorkspaceItem? _scissorDirectItem;

    private string _fontFamilyPreviewOriginal = string.Empty;
    private string _fontFamilyPreviewCurrent = string.Empty;
    private ScrollViewer? _fontFamilyListScrollViewer;
    private UIElement? _fontFamilyPopupRoot;
    private bool _isRefreshingFontFamilyFilter;

    private TextBox? _inlineTextEditor;
    /// <summary>
    /// The editor text box and the item it edits are separate fields, so both must be cleared
    /// together to avoid a stale item reference.
    /// </summary>
    private WorkspaceItem? _inlineTextEditingItem;
    private Line? _inlineTextCaret;
    private DispatcherTimer? _inlineTextCaretTimer;
    /// <summary>
    /// The caret is a Line shape with its own DispatcherTimer. The visible flag records the caret's
    /// current blink state between ticks.
    /// </summary>
    private bool _inlineTextCaretVisible;
    private bool _inlineTextEditorClosing;
    private bool _inlineTextCenterEstablished;
    /// <summary>
    /// Starts at 0.0, so it holds no meaningful height until something records one.
    /// </summary>
    private double _inlineTextInitialHeight;

    /// <summary>
    /// A single converter instance is shared by every binding in every window, so it must not keep
    /// state tied to any one binding.
    /// </summary>
    private static readonly IValueConverter WorkspaceInverseZoomConverter;
    /// <summary>
    /// The capacity is 32 entries.
    /// </summary>
    private const int TextGeometryCacheCapacity = 32;

    private bool _historyCamPreviewRefreshQueued;
    /// <summary>
    /// Absolute coordinates with the top-left anchor are the defaults. The mode and the anchor are
    /// initialised independently, so the anchor has a defined value whatever mode is in use.
    /// </summary>
    private LaserJobStartMode _laserJobStartMode = LaserJobStartMode.AbsoluteCoordinates;
    private LaserJobStartAnchor _laserJobStartAnchor = LaserJobStartAnchor.TopLeft;
    private bool _isUpdatingLaserJobOriginUi;
    private bool _laserJobOriginPreferencesInitialized;

    /// <summary>
    /// The four nudge steps (10, 1, 0.1 and 0.01) are each ten times the next.
    /// </summary>
    private const double KeyboardNudgeStandardMillimeters = 1.0;
    private const double KeyboardNudgeLargeMillimeters = 10.0;
    private const double KeyboardNudgeFineMillimeters = 0.1;
    private const double KeyboardNudgeUltraFineMillimeters = 0.01;

    /// <summary>
    /// C# allows const only for primitive types, enums and strings, so this TimeSpan has to be
    /// static readonly. The delay is 120 ms.
    /// </summary>
    private static readonly TimeSpan KeyboardNudgePreviewDelay = TimeSpan.FromMilliseconds(120);
    private DispatcherTimer? _keyboardNudgePreviewTimer;
    /// <summary>
    /// Pro-only status is kept separately in ProOnlyShortcutCommandIds, so adding a command here
    /// does not add it there.
    /// </summary>
    private static readonly IReadOnlyList<ShortcutCommandDefinition> ShortcutCommandDefinitions;


    private static readonly HashSet<string> ProOnlyShortcutCommandIds;


    /// <summary>
    /// Uses OrdinalIgnoreCase, so "Edit.Undo" and "edit.undo" refer to one binding. The dictionary
    /// starts empty and is not readonly, so it can be replaced as a whole as well as updated.
    /// </summary>
    private Dictionary<string, ShortcutBindingConfiguration> _effectiveShortcutBindings = new(StringComparer.OrdinalIgnoreCase);

    private bool _cutTabsRuntimeInitialized;
    /// <summary>
    /// Each feature has an initialized flag and an enabled flag, so "enabled is false" can be told
    /// apart from "never initialized".
    /// </summary>
    private bool _cutTabsRuntimeEnabled;
    private bool _perforationRuntimeInitialized;
    private bool _perforationRuntimeEnabled;
    private const string CamPreviewOverlayTag = "Vectorforge.CamPreviewOverlay";
    private bool _manualPerforationDraftActive;

    private const string CutPatternModeNormal = "Normal";
    private const string CutPatternModeTabs = "Tabs";
    /// <summary>
    /// The three cut-pattern mode strings are distinct. Equality checks against them are
    /// case-sensitive unless a comparer says otherwise.
    /// </summary>
    private const string CutPatternModePerforation = "Perforation";

    private bool _mainLaserJobPanelInitialized;
    private bool _mainLaserJobRunning;
    /// <summary>
    /// An int counter of pending manual commands, separate from the mode flag and the failure flag.
    /// The three must be kept consistent with one another by whatever updates them.
    /// </summary>
    private int _manualLaserCommandPendingCount;
    private bool _manualLaserCommandModeActive;
    private bool _manualLaserQueueFailed;

    /// <summary>
    /// The 0.5 default lies inside the 0.1 to 2.0 range given by the min and max constants next to
    /// it.
    /// </summary>
    private const double MainFrameGuideLaserDefaultPowerPercent = 0.5;
    private const double MainFrameGuideLaserMinPowerPercent = 0.1;
    private const double MainFrameGuideLaserMaxPowerPercent = 2.0;
    private bool _mainFrameGuideLaserActive;
    private bool _mainFrameGuideLaserToggleUpdating;
    private bool _mainFrameGuideLaserToggleBusy;
    private bool _mainFrameGuideLaserPowerUpdating;
    /// <summary>
    /// volatile makes every read see the latest write without a lock, so a flag set on one thread
    /// is seen by a loop running on another. It does not make a read followed by a write atomic.
    /// </summary>
    private volatile bool _mainLaserStopRequested;
    private volatile bool _mainLaserPauseRequested;
    private bool _mainLaserPaused;
    /// <summary>
    /// These DateTime? fields start null. The null value keeps "not started" or "not paused"
    /// distinct from any real time.
    /// </summary>
    private DateTime? _mainLaserPauseStartedAt;
    /// <summary>
    /// A double that starts at 0.0.
    /// </summary>
    private double _mainLaserConfirmedProgressPercent;
    private MainLaserRuntimeEstimateProfile? _mainLaserRuntimeEstimateProfile;
    private LaserJobRecoverySession? _activeLaserRecoverySession;
    private bool _mainLaserFrameExecuted;
    private DateTime? _mainLaserJobStartedAt;
    private LaserJobRecoveryCandidate? _pendingLaserRecoveryCandidate;
    /// <summary>
    /// The minimum area 0.000001 is the square of 0.001, twice the geometry tolerance of 0.0005.
    /// </summary>
    private const double LayerFillGeometryTolerance = 0.0005;
    private const double LayerFillMinimumArea = 0.000001;

    /// <summary>
    /// The cut layer id is also the initial value of _selectedLayerId, so a new window starts with
    /// that layer selected.
    /// </summary>
    private const string DefaultCutLayerId = "vf-layer-cut";
    private const string DefaultEngraveLayerId = "vf-layer-engrave";
    private const string DefaultImageLayerId = "vf-layer-image";
    private const string DefaultGuideLayerId = "vf-layer-guide";
    /// <summary>
    /// In GRBL laser mode, M3 keeps the laser power constant, while M4 scales the power with the
    /// current feed speed.
    /// </summary>
    private const string LayerLaserModeM3 = "M3";
    private const string LayerLaserModeM4 = "M4";

    /// <summary>
    /// All channels are FF, so this is fully opaque white.
    /// </summary>
    private const string LayerDetachedColorHex = "#FFFFFFFF";

    private bool _layerRowsPanelRefreshQueued;

    /// <summary>
    /// Five opaque colours, the last one black. Any index into it must stay between 0 and 4, for
    /// example by taking an index modulo LayerColorPalette.Length.
    /// </summary>
    private static readonly string[] LayerColorPalette = new[]
    {
        "#FFEF4444",
        "#FF22C55E",
        "#FF3B82F6",
        "#FFF59E0B",
        "#FF000000"
    };

    /// <summary>
    /// readonly and created with the window, so every part of this window uses the same manager
    /// instance for its whole life.
    /// </summary>
    private readonly Mitania.Licensing.LicenseManager _licenseManager = new();
    private BugReportWindow? _bugReportWindow;

    private bool _advancedLineNumericInputActive;
    private int _advancedLineNumericActiveField;
    /// <summary>
    /// Length and angle locks are independent flags, so both can be on at the same time.
    /// </summary>
    private bool _advancedLineLengthLocked;
    private bool _advancedLineAngleLocked;
    private Point _advancedLineNumericLastPointerPoint;
    /// <summary>
    /// The close distance of 2.0 is eight times the minimum segment of 0.25. The handle minimum of
    /// 0.35 lies between the two.
    /// </summary>
    private const double AdvancedLineCloseDistanceMm = 2.0;
    private const double AdvancedLineMinimumSegmentMm = 0.25;
    private const double AdvancedLineHandleMinimumMm = 0.35;
    /// <summary>
    /// A constant prefix ending in a colon. Ids that start with it can be recognised with an
    /// ordinal StartsWith check.
    /// </summary>
    private const string LiveCanvasWorkspaceIdPrefix = "livecanvas:";

    private Mitania.LiveCanvas.LiveCanvasSession? _liveCanvasSession;
    private Mitania.LiveCanvas.LiveCanvasServer? _liveCanvasServer;
    private Mitania.LiveCanvas.LiveCanvasWindow? _liveCanvasWindow;
    /// <summary>
    /// Holds the encoded JPEG bytes. A null value means nothing has been cached.
    /// </summary>
    private byte[]? _liveCanvasCachedJpeg;
    private bool _liveCanvasIntegrationInitialized;

    private const int LocalProjectShareDefaultPort = 48735;
    /// <summary>
    /// The L suffixes make the product a long: 75 × 1024 × 1024 = 78,643,200 bytes.
    /// </summary>
    private const long LocalProjectShareMaxBytes = 75L * 1024L * 1024L;
    private const string LocalProjectShareMagic = "VECTORFORGE_LOCAL_PROJECT_SHARE_V1";

    /// <summary>
    /// The receiver's cancellation source, listener and listener task form one set. Stopping the
    /// receiver means cancelling the token, stopping the TcpListener and then awaiting or
    /// abandoning the task.
    /// </summary>
    private CancellationTokenSource? _localProjectShareReceiverCts;
    private TcpListener? _localProjectShareListener;
    private Task? _localProjectShareListenerTask;
    private bool _localProjectShareMenuInjected;
    private MenuItem? _localProjectShareMenuItem;
    private Separator? _localProjectShareMenuSeparator;

    /// <summary>
    /// Static field initializers run in textual order, before the static constructor. The helper
    /// they call reads no other static field, so its position among the initializers does not
    /// matter.
    /// </summary>
    private static readonly Brush MachineConnectedIndicatorBrush = CreateMachineConnectionIndicatorBrush("#FF00D252");
    private static readonly Brush MachineDisconnectedIndicatorBrush = CreateMachineConnectionIndicatorBrush("#FFE53935");

    // Shared by every window, so the brush is frozen.
    private static Brush CreateMachineConnectionIndicatorBrush(string hex)
    {
        // ColorConverter.ConvertFromString returns object, hence the cast. If the text could not
        // be parsed, it would throw during MainWindow's type initialization, and the type would
        // then fail to load.
        var brush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        // After Freeze, the brush can be read from any thread, and any attempt to change its
        // properties throws InvalidOperationException.
        brush.Freeze();
        return brush;
    }
    private DispatcherTimer? _machineConnectionIndicatorTimer;
    /// <summary>
    /// A nullable bool has three states. Null differs from both true and false, so the first real
    /// state compared against it always counts as a change.
    /// </summary>
    private bool? _lastMachineConnectionIndicatorState;
    private CancellationTokenSource? _machineConnectionPreferenceCancellation;
    private bool _machineConnectionAutoAttemptInProgress;
    private bool _machinePortSelectionHandlerAttached;
    /// <summary>
    /// Both "handler attached" flags start false. They exist so the same handler is not subscribed
    /// twice, which would make it run twice per event.
    /// </summary>
    private bool _machineVerboseLogHandlerAttached;
    private bool _machineVerboseLogUiUpdating;

    /// <summary>
    /// The status timeout of 2 seconds equals four 500 ms poll intervals.
    /// </summary>
    private static readonly TimeSpan MachinePositionPollInterval = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan MachinePositionStatusTimeout = TimeSpan.FromSeconds(2);
    private bool _machinePositionRefreshInFlight;
    /// <summary>
    /// Nullable so that "offset not known yet" is different from an offset of (0, 0).
    /// </summary>
    private Point? _lastKnownMachineWco;

    /// <summary>
    /// Starts as "custom" rather than null, so code reading it always gets a string.
    /// </summary>
    private string _selectedMaterialId = "custom";
    private bool _isUpdatingMaterialPanel;

    /// <summary>
    /// The value 2 is Win32's MONITOR_DEFAULTTONEAREST flag for MonitorFromWindow. With this flag,
    /// a window that lies on no monitor is matched to the closest one.
    /// </summary>
    private const uint MonitorDefaultToNearest = 2;

    /// <summary>
    /// The rotary mode strings and the hardware strings are separate sets. Each value is unique
    /// within its own set.
    /// </summary>
    private const string RotaryModeYAxisSurface = "Y_AXIS_SURFACE_MM";
    private const string RotaryModeAAxisDegrees = "A_AXIS_DEGREES";
    private const string RotaryHardwareRoller = "ROLLER";
    private const string RotaryHardwareChuck = "CHUCK";

    private bool _multiLaserInitialized;
    private bool _multiLaserModeVisible;
    private bool _multiLaserWorkspaceSwitchInProgress;
    /// <summary>
    /// Nullable, so null means no workspace switch is waiting.
    /// </summary>
    private MultiLaserWorkspaceState? _pendingMultiLaserWorkspaceSwitch;

    private Border? _multiLaserStripBorder;
    private StackPanel? _multiLaserTabsPanel;
    private Button? _multiLaserCenterButton;
    private Popup? _multiLaserCenterPopup;
    private StackPanel? _multiLaserCenterContent;
    private Button? _multiLaserPauseAllButton;
    private Button? _multiLaserStopAllButton;

    /// <summary>
    /// Both messages are Italian display text. The formulas they quote as examples need to stay in
    /// line with what the expression parser accepts.
    /// </summary>
    private const string NumericExpressionHelpText = "Puoi scrivere numeri o formule: 100/2, 30+5, (80-2)/2, W*120%, W+10, H/2, CX, CY, MW, MH.";
    private const string NumericExpressionInvalidText = "Formula non valida. Esempi: 100/2, W+10, H*2, (MW-W)/2, 120%.";

    /// <summary>
    /// Being static, this flag is shared by every MainWindow instance. Once one window sets it, the
    /// others see it as already true.
    /// </summary>
    private static bool _ownedWindowThemeHandlerRegistered;
    /// <summary>
    /// A ConditionalWeakTable does not keep its keys alive, so a closed Window can still be
    /// collected even though it is in the table. The single shared marker object is the value for
    /// every entry: the presence of an entry is the information, not the value.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, object> PreparedLightWindows = new();
    private static readonly object PreparedMarker = new();
    private OwnedLightThemePalette? _ownedLightThemePalette;

    /// <summary>
    /// The attached "hooked" properties default to false and have no public accessors. They are
    /// read and written through GetValue and SetValue on each element, which lets one element
    /// record that it has already been processed.
    /// </summary>
    private static readonly DependencyProperty LightComboHookedProperty = DependencyProperty.RegisterAttached(
        "LightComboHooked",
        typeof(bool),
        typeof(MainWindow),
        new PropertyMetadata(false));

    private static readonly DependencyProperty LightComboItemHookedProperty = DependencyProperty.RegisterAttached(
        "LightComboItemHooked",
        typeof(bool),
        typeof(MainWindow),
        new PropertyMetadata(false));

    private static readonly DependencyProperty LightTabItemHookedProperty = DependencyProperty.RegisterAttached(
        "LightTabItemHooked",
        typeof(bool),
        typeof(MainWindow),
        new PropertyMetadata(false));

    private static readonly PhotoStudioProfile[] BuiltInPhotoStudioProfiles;

    /// <summary>
    /// Three distinct lowercase mode strings. A case-sensitive comparison against them will not
    /// match differently cased text.
    /// </summary>
    private const string LaserPreflightModeOff = "off";
    private const string LaserPreflightModeWarning = "warning";
    private const string LaserPreflightModeBlock = "block";
    /// <summary>
    /// Null until an edition has been applied, so the first edition applied always differs from the
    /// stored value.
    /// </summary>
    private Mitania.Licensing.ProductEdition? _lastAppliedProductEdition;
    private DispatcherTimer? _productEditionRefreshTimer;

    /// <summary>
    /// Fourteen feature values. The static array is shared, and because arrays are mutable, writing
    /// to an element would change it for every window.
    /// </summary>
    private static readonly Mitania.Licensing.ProductFeature[] GeneratorFeatures =
    {
        Mitania.Licensing.ProductFeature.AdvancedGenerators,
        Mitania.Licensing.ProductFeature.GeneratorComicClouds,
        Mitania.Licensing.ProductFeature.GeneratorBoxes,
        Mitania.Licensing.ProductFeature.GeneratorMaze,
        Mitania.Licensing.ProductFeature.GeneratorChristmasHouse,
        Mitania.Licensing.ProductFeature.GeneratorPyramid,
        Mitania.Licensing.ProductFeature.GeneratorPuzzle,
        Mitania.Licensing.ProductFeature.GeneratorTemplates,
        Mitania.Licensing.ProductFeature.GeneratorTags,
        Mitania.Licensing.ProductFeature.GeneratorFrames,
        Mitania.Licensing.ProductFeature.GeneratorClocks,
        Mitania.Licensing.ProductFeature.GeneratorGears,
        Mitania.Licensing.ProductFeature.GeneratorJoints,
        Mitania.Licensing.ProductFeature.GeneratorSlots
    };

    /// <summary>
    /// At most 400 slots.
    /// </summary>
    private const int ProductionFillMaxSlots = 400;

    private const int RecoveryFormatVersion = 1;
    /// <summary>
    /// A one-second delay, static readonly for the same const restriction as the other TimeSpans.
    /// </summary>
    private static readonly TimeSpan RecoveryInteractionRetryDelay = TimeSpan.FromSeconds(1);

    private DispatcherTimer? _recoveryIdleTimer;
    private DispatcherTimer? _recoveryMaximumTimer;
    /// <summary>
    /// An open FileStream keeps its file handle until it is disposed. The window that holds this
    /// stream owns the handle and is responsible for closing it.
    /// </summary>
    private System.IO.FileStream? _recoverySessionLockStream;
    private string _recoveryRootDirectory = string.Empty;
    private string _currentRecoverySessionDirectory = string.Empty;
    private bool _recoveryTrackingEnabled;
    private bool _suppressRecoveryTracking;
    private bool _recoveryWritePending;
    private bool _recoveryStartupHandled;
    /// <summary>
    /// The change version and the epoch are longs that start at 0. Comparing a saved value with the
    /// current one shows whether anything changed in between.
    /// </summary>
    private long _recoveryChangeVersion;
    private long _recoveryEpoch;
    private bool _currentSessionSafeMarkerPresent;
    private string _recoveredOriginalProjectPath = string.Empty;
    private bool _projectWasRecovered;
    private bool _deleteStaleRecoverySessionsAfterNextSnapshot;
    private bool _projectHasUnsavedChanges;
    private const double BooleanResultFlattenToleranceMm = 0.01;
    /// <summary>
    /// The closure tolerance of 0.03 is three times the flatten tolerance of 0.01.
    /// </summary>
    private const double BooleanResultClosureToleranceMm = 0.03;

    private const int DeferredRasterCamCacheLimit = 2;

    /// <summary>
    /// A side limit of 12000 by itself still allows 12000 × 12000 = 144,000,000 pixels, more than
    /// the 64,000,000 pixel limit. Both limits therefore matter: 12000 × 5333 = 63,996,000 fits,
    /// but 12000 × 5334 does not.
    /// </summary>
    private const int RasterEngraveMaxProcessingPixels = 64000000;
    private const int RasterEngraveMaxProcessingSide = 12000;
    private const int RasterEngraveInternalPathLimit = 100000;


    /// <summary>
    /// The recent-entries cap is 50 and the favourite-folders cap is 20.
    /// </summary>
    private const int AbsoluteMaximumRecentEntries = 50;
    private const int MaximumFavoriteFolders = 20;


    /// <summary>
    /// A click threshold of 4 pixels, the same value as ShapeCreationClickThresholdPixels.
    /// </summary>
    private const double RectangleCreationClickThresholdPixels = 4.0;
    private bool _rectangleCreationGestureTracked;
    private bool _rectangleCreationDragged;
    private bool _rectangleCreationClickMode;
    private Point _rectangleCreationMouseDownViewportPoint;
    private Point _rectangleLastPointerCanvasPoint;
    private bool _rectangleNumericInputActive;
    /// <summary>
    /// Starts at 0, the same starting value as the other numeric "active field" indexes in this
    /// class.
    /// </summary>
    private int _rectangleNumericActiveField;
    private bool _rectangleWidthLocked;
    private bool _rectangleHeightLocked;

    private const string DefaultReleaseHistoryFileName = "release-history.json";
    /// <summary>
    /// Path.Combine with AppDomain.CurrentDomain.BaseDirectory places the file in the application's
    /// base directory. The value is computed once, during type initialization.
    /// </summary>
    private static readonly string ReleaseHistoryCachePath = System.IO.Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory,
        DefaultReleaseHistoryFileName);


    private bool _remoteVoiceKeyboardHandlersInitialized;

    /// <summary>
    /// Three distinct tab-order ids.
    /// </summary>
    private const string MainJobMoveTabOrderId = "move";
    private const string MainJobPreviewTabOrderId = "preview";
    private const string MainJobConsoleTabOrderId = "console";

    private Point _mainJobTabDragStartPoint;
    private TabItem? _mainJobTabDragCandidate;

    /// <summary>
    /// Both option sets include the value "profile". The string alone cannot say which setting it
    /// came from.
    /// </summary>
    private const string ScanDirectionProfile = "profile";
    private const string ScanDirectionBidirectional = "bidirectional";
    private const string ScanDirectionUnidirectional = "unidirectional";
    private const string ScanningOffsetProfile = "profile";
    private const string ScanningOffsetEnabled = "enabled";
    private const string ScanningOffsetDisabled = "disabled";
    /// <summary>
    /// The hit distance of 14 is in viewport pixels. The merge tolerance of 0.025 is half the
    /// minimum result length of 0.05.
    /// </summary>
    private const double ScissorTrimHitViewportPixels = 14.0;
    private const double ScissorTrimIntersectionMergeToleranceMm = 0.025;
    private const double ScissorTrimMinResultLengthMm = 0.05;

    /// <summary>
    /// Each throttled drag has a queued operation, a timer and the last queued point. A new pointer
    /// position can replace the point while only one operation or tick is waiting.
    /// </summary>
    private DispatcherOperation? _queuedResizeOperation;
    private DispatcherTimer? _resizeThrottleTimer;
    private Point _queuedResizeCanvasPoint;
    private DispatcherOperation? _queuedTextCurveOperation;
    private DispatcherTimer? _textCurveThrottleTimer;
    private Point _queuedTextCurveCanvasPoint;
    private HashSet<WorkspaceItem>? _activeResizeSnapIgnoredItems;
    /// <summary>
    /// The preview flags and the batch-commit flag start false. The two preview visuals are a
    /// Rectangle and an Image, and either may be null.
    /// </summary>
    private bool _complexGroupResizePreviewActive;
    private bool _complexGroupResizePreviewChanged;
    private bool _isComplexGroupResizeBatchCommit;
    private System.Windows.Shapes.Rectangle? _complexGroupResizePreviewVisual;
    private Image? _complexGroupResizeImagePreviewVisual;

    private bool _useOrientedSingleItemResize;
    private Point _orientedResizeStartCenter;
    private double _orientedResizeStartRotationDegrees;
    private SelectionResizeSnapshot? _orientedResizeStartSnapshot;
    private SelectionResizeSnapshot? _singleItemResizeStartSnapshot;
    /// <summary>
    /// A Vector, not a Point: it stores the offset between the pointer and the edge or corner it
    /// grabbed, not a position.
    /// </summary>
    private Vector _axisAlignedResizePointerOffset;

    private bool _rectangleCornerRadiusDragTracking;
    private bool _rectangleCornerRadiusDragUsesCurvedLinearAxis;
    private Point _rectangleCornerRadiusDragStartCanvasPoint;
    /// <summary>
    /// Starts at 0.0, and the value is signed, so negative radii are representable.
    /// </summary>
    private double _rectangleCornerRadiusDragStartSignedRadius;
    private bool _rectangleCornerRadiusDragStartChamfered;
    private double _rectangleCornerRadiusDragStartHandleDistance;
    private Vector _rectangleCornerRadiusDragAxis;
    private bool _rectangleCornerStyleRightClickConsumed;

    private bool _rotationNumericInputActive;
    private double _rotationCurrentAngleDegrees;
    /// <summary>
    /// The current angle and the fallback angle both start at 0.0.
    /// </summary>
    private double _rotationNumericFallbackAngleDegrees;


    /// <summary>
    /// Static and neither const nor readonly, so this value is shared by every window and can be
    /// changed at run time by any of them.
    /// </summary>
    private static double CadSelectionSafeSpacingMm = 1.0;

    private static double CadSelectionWorkspaceEdgeMarginMm = 1.0;

    /// <summary>
    /// The angular step of 15 gives 360 / 15 = 24 orientations per full turn, more than the cap of
    /// 16 per item. The time budgets (7000, 2400, 1800 and 1400 ms) add up to 12,600 ms.
    /// </summary>
    private const int ShapeAwareNestingMaxUnits = 96;
    private const int ShapeAwareNestingTimeBudgetMs = 7000;
    private const int ShapeAwareNestingMaxCandidatesPerItem = 520;
    private const int ShapeAwareNestingMaxOrientationsPerItem = 16;
    private const double ShapeAwareNestingAngularStepDegrees = 15.0;
    private const int ShapeAwareNestingRepairBudgetMs = 2400;
    private const int ShapeAwareNestingRepairPasses = 3;
    private const int ShapeAwareNestingRepairMaxItemsPerPass = 28;
    private const int ShapeAwareNestingRepairMaxCandidates = 420;
    private const int ShapeAwareNestingHoleFillBudgetMs = 1800;
    private const int ShapeAwareNestingHoleFillPasses = 2;
    private const int ShapeAwareNestingHoleFillMaxItemsPerPass = 36;
    private const int ShapeAwareNestingGravityPasses = 7;
    private const int ShapeAwareNestingGravityBudgetMs = 1400;
    private NestingAnchorMode _lastCadNestingAnchorMode = NestingAnchorMode.TopLeft;
    private bool _lastCadNestingAllowQuarterTurnRotation;

    /// <summary>
    /// Three limits: 300 created items (soft), 1200 created items (hard) and 3000 items in the
    /// whole workspace.
    /// </summary>
    private const int ArrayOperationSoftCreatedItemLimit = 300;
    private const int ArrayOperationHardCreatedItemLimit = 1200;
    private const int ArrayOperationHardWorkspaceItemLimit = 3000;
    /// <summary>
    /// Null until a duplicate or array command has been recorded.
    /// </summary>
    private LastDuplicateArrayCommand? _lastDuplicateArrayCommand;

    private bool _isRectangleCornerRadiusMeasurementHovered;

    private const double ShapeCornerMinimumEdgeMm = 0.05;
    /// <summary>
    /// The maximum of 256 points is a fixed cap. The minimum edge of 0.05 and the epsilon of
    /// 0.000001 are separate tolerances.
    /// </summary>
    private const int ShapeCornerMaximumPointCount = 256;
    private const double ShapeCornerGeometryEpsilon = 0.000001;
    private bool _shapeCornerNumericInputActive;
    private bool _shapeCornerSelectionModeActive;
    private bool _shapeCornerNumericEditChamfered;
    private double _shapeCornerNumericFallbackGlobalValue;
    private bool _shapeCornerNumericFallbackGlobalChamfered;
    /// <summary>
    /// The same 4-pixel threshold as the rectangle creation gesture.
    /// </summary>
    private const double ShapeCreationClickThresholdPixels = 4.0;
    private bool _shapeCreationGestureTracked;
    private bool _shapeCreationDragged;
    private bool _shapeCreationClickMode;
    private Point _shapeCreationMouseDownViewportPoint;
    private Point _shapeLastPointerCanvasPoint;
    private bool _shapeNumericInputActive;
    private int _shapeNumericActiveField;
    private bool _shapePrimaryLocked;
    private bool _shapeSecondaryLocked;

    private bool _rightSidebarCollapsed;

    /// <summary>
    /// Collapsed width 28, compact 360, standard 390. The compact width is 30 less than the
    /// standard width.
    /// </summary>
    private const double CollapsedRightSidebarWidth = 28.0;
    private const double CompactRightSidebarWidth = 360.0;
    private const double StandardRightSidebarWidth = 390.0;

    private bool _skiaRenderSnapshotRefreshQueued;
    private bool _skiaInteractivePreviewRefreshQueued;
    /// <summary>
    /// The throttle timer and the two queue flags let several refresh requests collapse into one.
    /// Both flags start false.
    /// </summary>
    private DispatcherTimer? _skiaRenderThrottleTimer;


    private const double SmartFillShortGapThresholdMm = 3.0;
    /// <summary>
    /// The row tolerance of 0.025 is far smaller than the short-gap threshold of 3.0.
    /// </summary>
    private const double SmartFillRowToleranceMm = 0.025;


    private static readonly TopToolbarPreferenceDefinition[] TopToolbarPreferenceDefinitions;
    private static readonly HashSet<string> CompactTopToolbarItemIds;
    /// <summary>
    /// Static readonly sets with no initializer here, so they can be assigned only during type
    /// initialization.
    /// </summary>
    private static readonly HashSet<string> ProOnlyTopToolbarItemIds;

    /// <summary>
    /// The three distances increase from 2.25 (node pickup) to 3.0 (Bézier handle pickup) to 5.0
    /// (node creation on a segment).
    /// </summary>
    private const double NodePickupHitDistance = 2.25;
    private const double NodeCreateOnSegmentDistance = 5.0;
    private const double BezierHandlePickupHitDistance = 3.0;


    private Popup? _nodesToolFlyout;
    private Popup? _measureToolFlyout;
    /// <summary>
    /// Dock ids are dotted lowercase strings. Some of them equal help-topic keys in
    /// ContextualHelpTopicsByName ("view.zoom", "text.fonts"), but they are separate sets of keys.
    /// </summary>
    private const string UiDockToolsId = "tools.dockbar";
    private const string UiDockSnapId = "cad.snap";
    private const string UiDockZoomId = "view.zoom";
    private const string UiDockMetricsId = "selection.metrics";
    private const string UiDockTextId = "text.fonts";
    private const string UiDockQuoteId = "cad.quotes";
    private const string UiDockChristmasHouseId = "generator.christmas.house.elements";

    private bool _uiDockLayoutInitialized;

    private UiDockDragContext? _uiDockDragContext;

    private UiDockZone? _uiDockPreviewZone;

    private UiDockZone? _uiDockTransientRevealZone;

    private UiDockDragPreviewAdorner? _uiDockDragPreviewAdorner;
    private AdornerLayer? _uiDockDragPreviewAdornerLayer;
    private IInputElement? _uiDockDragMouseCaptureOwner;

    /// <summary>
    /// An int counter that starts at 0.
    /// </summary>
    private int _uiDockFloatingZCounter;

    /// <summary>
    /// The horizontal free offset of 620 is a little under two and a half times the vertical offset
    /// of 260. The edge padding is 6 and the reveal distance is 46.
    /// </summary>
    private const double UiDockMaxHorizontalFreeOffset = 620.0;
    private const double UiDockMaxVerticalFreeOffset = 260.0;
    private const double UiDockFloatingEdgePadding = 6.0;

    private const double UiDockRevealDistance = 46.0;
    private const string DefaultUpdateManifestSource = "https://updates.example/manifest.json";
    private const string LegacyUpdateManifestSource = "https://legacy-updates.example/manifest.json";
    private bool _postSplashUpdateCheckAlreadyStarted;
    /// <summary>
    /// The sheet index starts at 0, so the first sheet is active by default.
    /// </summary>
    private int _activeVirtualWorkspaceSheetIndex;
    private bool _virtualWorkspaceSheetsEnabled;
    private bool _virtualWorkspaceSheetOperationActive;
    private bool _virtualWorkspaceSheetPreviewQueued;
    private bool _virtualWorkspaceSheetsPanelHiddenByUser;

    private WorkspaceItem? _selectedItem;
    private WorkspaceItem? _clipboardItem;
    /// <summary>
    /// The paste count starts at 0.
    /// </summary>
    private int _clipboardPasteCount;
    private bool _isPastingClipboard;
    private WorkspaceItem? _creationItem;
    private TextHeightSizingMode _defaultTextHeightMode = TextHeightSizingMode.ExactMillimeters;
    private double _defaultTextHorizontalSpacing;
    private double _defaultTextVerticalSpacing;
    private bool _defaultTextBold;
    private bool _defaultTextItalic;
    private bool _defaultTextUppercase;
    private bool _defaultTextWaveEnabled;
    /// <summary>
    /// This field has no initializer, so the current tool starts at WorkspaceTool's zero member,
    /// which need not be Select. Other WorkspaceTool fields here set Select explicitly.
    /// </summary>
    private WorkspaceTool _currentTool;
    private bool _creationPerfectShape;
    private RegularShapeKind _regularShapeKind = RegularShapeKind.Polygon;
    /// <summary>
    /// Six sides by default. Both shape-kind fields are set explicitly to Polygon.
    /// </summary>
    private int _creationRegularPolygonSides = 6;
    private RegularShapeKind _creationRegularShapeKind = RegularShapeKind.Polygon;
    private bool _pendingManualPerforationLine;

    private WorkspaceItem? _activeLinePathItem;
    private bool _activeLinePathDraggingSmoothNode;
    private Point _activeLinePathSmoothNodeAnchor;
    private Point _activeLinePathLastPreviewPoint;
    private Point _activeLinePathMouseDownViewportPoint;
    private bool _activeLinePathSmoothDragStarted;
    private bool _isTemporarySelectToolActive;
    private WorkspaceTool _temporarySelectReturnTool = WorkspaceTool.Select;
    /// <summary>
    /// The interaction mode starts at None, the resize handle at None and the anchor mode at
    /// OppositeHandle.
    /// </summary>
    private WorkspaceInteractionMode _interactionMode = WorkspaceInteractionMode.None;
    private ResizeHandleKind _activeResizeHandle = ResizeHandleKind.None;
    private ResizeAnchorMode _activeResizeAnchorMode = ResizeAnchorMode.OppositeHandle;
    private Point _dragStartCanvasPoint;
    private Point _dragStartViewportPoint;
    private Point _nodeDragStartCanvasPoint;
    private Point _nodeDragStartViewportPoint;
    private Point _dragItemStartPoint;
    private Point _creationStartCanvasPoint;
    private Point _panStartMouseScreenPoint;
    private Point _panStartOffset;
    private Point _contextMenuRightDownViewportPoint;
    /// <summary>
    /// new(0.0, 0.0) is the same as default(Point), so this initializer only makes the starting
    /// value explicit.
    /// </summary>
    private Point _lastContextMenuCanvasPoint = new(0.0, 0.0);
    private bool _rightButtonPanExceededClickThreshold;
    private Point _rotationCenterCanvasPoint;
    private Point _selectionBoxStartCanvasPoint;
    private Rect _resizeStartBounds;
    private double _rotationStartAngleDegrees;
    private double _rotationStartMouseAngleDegrees;

    private const double TextCurveHandleBaseOffsetMm = 12.0;
    private const double TextWaveControlBaseOffsetMm = 9.0;
    private const int MinTextWaveNodeCount = 2;
    /// <summary>
    /// Wave node count range: at least 2 and at most 12.
    /// </summary>
    private const int MaxTextWaveNodeCount = 12;
    private const double MaxTextWaveOffsetHeightMultiplier = 3.0;
    /// <summary>
    /// A hit radius of 12 pixels.
    /// </summary>
    private const double TextWaveNodeHitRadiusPixels = 12.0;
    private const double RectangleCornerRadiusHandleMinOffsetMm = 7.0;
    private const double MinimumRotationHandleDistancePixels = 8.0;
    /// <summary>
    /// The rotation handle and curve handle distances both range from 8 to 200 pixels. The
    /// corner-radius handle range is narrower, 2 to 80.
    /// </summary>
    private const double MaximumRotationHandleDistancePixels = 200.0;
    private const double MinimumRectangleCornerRadiusHandleDistancePixels = 2.0;
    private const double MaximumRectangleCornerRadiusHandleDistancePixels = 80.0;
    private const double MinimumCurveHandleDistancePixels = 8.0;
    private const double MaximumCurveHandleDistancePixels = 200.0;
    private BezierHandleKind _activeBezierHandleKind = BezierHandleKind.None;
    private Point _bezierHandleDragStartViewportPoint;
    private bool _bezierHandleDragMovementStarted;
    /// <summary>
    /// The movement and undo flags start false, so a drag can tell whether its undo state has
    /// already been captured.
    /// </summary>
    private bool _bezierHandleDragUndoCaptured;

    private bool _isUpdatingInspector;

    private bool _isUpdatingLayerPanel;
    /// <summary>
    /// Starts as DefaultCutLayerId, matching the cut layer declared above.
    /// </summary>
    private string _selectedLayerId = DefaultCutLayerId;
    private string? _currentProjectFilePath;
    private string? _openedExternalProjectSourcePath;

    private bool _isPanning;
    private bool _dragMovementStarted;
    private bool _nodeDragMovementStarted;
    private bool _nodeDragUndoCaptured;
    private bool _isUpdatingAnchoredSlots;
    private bool _isMeasuring;
    private bool _hasMeasureResult;
    /// <summary>
    /// The counter starts at 0.
    /// </summary>
    private int _pinnedMeasureCounter;
    private PinnedMeasurementAnnotation? _selectedPinnedMeasurement;
    private PinnedMeasurementAnnotation? _hoveredPinnedMeasurement;
    /// <summary>
    /// Selected, hovered and dragged measurements are separate fields, so one annotation can be in
    /// several of these roles at once.
    /// </summary>
    private PinnedMeasurementAnnotation? _draggedPinnedMeasurement;
    private Border? _draggedPinnedMeasurementLabel;
    private Point _pinnedMeasurementLabelDragStartCanvasPoint;
    private Point _pinnedMeasurementLabelStartOffset;
    private bool _pinnedMeasurementLabelDragMoved;
    private bool _directAngleMeasurementActive;
    /// <summary>
    /// The step starts at 0. The vertex point and the first-arm point are (0, 0) until recorded.
    /// </summary>
    private int _directAngleMeasurementStep;
    private Point _directAngleVertexCanvasPoint;
    private Point _directAngleFirstArmCanvasPoint;
    private bool _automaticLineMeasurementActive;
    private bool _hasAutomaticLineMeasurementHover;
    private Point _automaticLineMeasurementStartCanvasPoint;
    private Point _automaticLineMeasurementEndCanvasPoint;
    private bool _initialStartupTasksCompleted;
    private bool _startupGateHandledExternally;
    private Point _measureStartCanvasPoint;
    private Point _measureEndCanvasPoint;
    /// <summary>
    /// Both snap kinds start at CadSnapKind's zero member.
    /// </summary>
    private CadSnapKind _measureStartSnapKind;
    private CadSnapKind _measureEndSnapKind;
    private Button? _traceImageButton;
    private Button? _rasterEngraveButton;
    private bool _imageTraceInProgress;
    private bool _rasterEngraveInProgress;
    private Line? _measureLine;
    private Line? _measureHorizontalGuideLine;
    private Line? _measureVerticalGuideLine;
    private Ellipse? _measureStartMarker;
    private Ellipse? _measureEndMarker;
    private Line? _measureCursorHorizontalLine;
    private Line? _measureCursorVerticalLine;
    private Border? _measureInfoBadge;
    private TextBlock? _measureInfoTextBlock;
    private Rectangle? _selectionBoxVisual;
    private bool _selectionBoxKeepExistingSelection;
    private bool _jointSidePickPending;
    private WorkspaceItem? _jointSidePickItem;
    private Line? _jointSideHighlight;
    private Popup? _jointSidePickHintPopup;
    private TextBlock? _jointSidePickHintTextBlock;

    /// <summary>
    /// MinItemSize, MinResizableItemSize and MinGeometryBoundsSize are all 0.1. DefaultNewItemSize
    /// is 10.0, a hundred times that minimum.
    /// </summary>
    private const double MinItemSize = 0.1;
    private const double DefaultNewItemSize = 10.0;
    private const double MinResizableItemSize = 0.1;
    private const double MinGeometryBoundsSize = 0.1;
    private const double DimensionSnap = 1.0;
    private const double RotationHandleOffset = 18.0;
    private const double SmallSelectionScale = 0.5;
    private const double TinySelectionScale = 0.4;
    private const double DefaultWorkspaceSurfaceWidth = 400.0;
    private const double DefaultWorkspaceSurfaceHeight = 400.0;
    private const double WorkspaceViewPadding = 24.0;
    /// <summary>
    /// Drag and node-drag thresholds are both 3 pixels, smaller than the creation click thresholds
    /// of 4.
    /// </summary>
    private const double DragStartThresholdPixels = 3.0;
    private const double NodeDragStartThresholdPixels = 3.0;
    private const double NodeSnapDistance = 12.0;
    private const double PreciseClosedBridgeSnapDistance = 4.0;
    /// <summary>
    /// 96 segments give 360 / 96 = 3.75 degrees per segment.
    /// </summary>
    private const int EditableEllipseSegmentCount = 96;
    private const double DefaultWorkspaceStrokeThickness = 0.6;

    private bool _hasAppliedUiFontScale;
    /// <summary>
    /// The default of 0.0 is what an element returns before any value is stored. WPF requires
    /// FontSize to be positive, so a stored original size cannot be confused with the default.
    /// </summary>
    private static readonly DependencyProperty OriginalUiFontSizeProperty = DependencyProperty.RegisterAttached(
        "OriginalUiFontSize",
        typeof(double),
        typeof(MainWindow),
        new PropertyMetadata(0.0));

    private bool _persistedConfigurationApplied;
    private bool _isUpdatingSnapCadUi;

    /// <summary>
    /// A long tick value that starts at 0.
    /// </summary>
    private long _lastPanSelectionRefreshTick;

    /// <summary>
    /// Starts at TopLeft.
    /// </summary>
    private NumericTransformAnchor _numericTransformAnchor = NumericTransformAnchor.TopLeft;
    private bool _isUpdatingTransformAnchorUi;

    private bool _contentLoaded;


    /// <summary>
    /// Returns a monitor handle, HMONITOR, as an IntPtr. With the nearest-monitor flag, a valid
    /// window always gets a handle.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

    /// <summary>
    /// CharSet.Auto resolves to the Unicode export on current Windows. The caller must set the
    /// structure's size field before the call, as the Win32 function requires, and must check the
    /// bool result before trusting the returned rectangles.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfo lpmi);
}
