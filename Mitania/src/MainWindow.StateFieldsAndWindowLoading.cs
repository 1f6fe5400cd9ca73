/*
 * Holds the main window's shared state and builds the window, loads the scene and fills the font
 * picker. The fields cover many features, among them assembly checks, homing, CAD input, camera
 * frames, laser jobs, recovery, selection, measurements and undo/redo. The constructor needs a
 * license manager, creates the XAML elements first, runs the subsystem initializers in a fixed
 * order and hooks window events. The heavier scene setup waits for Loaded, which also queues a
 * later startup fit on the dispatcher. The font helpers merge system and stored font names into
 * one sorted list, show it through a filtered view and try to keep or restore the combo box
 * selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Mitania.Licensing;
using Mitania.Localization;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfMessageBox = Mitania.Localization.LocalizedMessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfVector = System.Windows.Vector;


namespace Mitania
{
    public partial class MainWindow : Window
    {
        private readonly List<FrameworkElement> _assemblyCheckHighlights = new();
        private readonly List<AssemblyCheckRow> _assemblyCheckLastHighlightRows = new();
        private readonly List<AssemblyCheckEdgeSequence> _assemblyCheckLastEdgeSequences = new();
        private AssemblyGuideState _assemblyGuideState = new();

        /// <summary>
        /// Port names are compared without regard to case, so "COM3" and "com3" count as the same
        /// completed port.
        /// </summary>
        private readonly HashSet<string> _automaticHomingCompletedPorts = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at DateTime.MinValue, which is earlier than any real timestamp.
        /// </summary>
        private DateTime _automaticHomingNextAttemptUtc = DateTime.MinValue;
        private string _automaticHomingLastNotice = string.Empty;
        private string[] _automaticHomingLastObservedPorts = Array.Empty<string>();
        /// <summary>
        /// Command names are looked up without regard to case, so one registration answers to any
        /// casing of its name.
        /// </summary>
        private readonly Dictionary<string, CadCommandRegistration> _cadCommandRegistry = new(StringComparer.OrdinalIgnoreCase);
        private string _cadCommandBuffer = string.Empty;
        private string _cadDynamicInputBuffer = string.Empty;
        private bool _cadDynamicInputEnabled = true;
        private IReadOnlyList<WorkspaceItem> _cadPointCommandItems = Array.Empty<WorkspaceItem>();

        private int _cameraOverlayProcessingGeneration = -1;
        private readonly object _cameraOverlayRawFrameSync = new();
        private readonly object _cameraWorkspaceFrameSync = new();
        private readonly List<CameraVisionObject> _cameraVisionObjects = new();

        private readonly List<FrameworkElement> _constructionCadHoverIndicatorElements = new();
        private readonly List<FrameworkElement> _constructionConstraintIndicatorElements = new();
        private readonly List<FrameworkElement> _constructionReferencePreviewElements = new();
        /// <summary>
        /// These id sets and issue maps use ordinal comparison, so two ids match only when every
        /// character, including case, is the same.
        /// </summary>
        private readonly HashSet<string> _brokenConstructionGeometricConstraintIds = new(StringComparer.Ordinal);
        private readonly HashSet<string> _brokenConstructionPointIds = new(StringComparer.Ordinal);
        private readonly List<FrameworkElement> _constructionPointPreviewElements = new();
        private readonly Dictionary<string, string> _constructionRelationalConstraintIssueById = new(StringComparer.Ordinal);
        private readonly HashSet<string> _brokenConstructionParametricConstraintIds = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _constructionConstraintIssueById = new(StringComparer.Ordinal);
        private bool _constructionGeometryVisible = true;

        private readonly List<ContextualHelpArticle> _contextualHelpArticles = new();
        private List<string> _installedFontFamilyNames = new();

        private string _fontFamilySearchText = string.Empty;


        private DateTime _lastDiagnosticMouseActionUtc = DateTime.MinValue;
        private string _lastDiagnosticMouseArea = string.Empty;
        private string _diagnosticZoomStartLabel = string.Empty;
        private string _diagnosticZoomLastLabel = string.Empty;

        /// <summary>
        /// A SemaphoreSlim with an initial and maximum count of 1 lets only one holder in at a
        /// time, so embedded console commands cannot overlap while they wait on it.
        /// </summary>
        private readonly SemaphoreSlim _embeddedConsoleCommandGate = new(1, 1);
        private FourWaySymmetryOptions _fourWaySymmetryOptions = new();
        private readonly Dictionary<WorkspaceItem, CurvedRectangleLiveDragLayout> _curvedRectangleLiveDragLayouts = new();
        private readonly Dictionary<WorkspaceItem, CurvedRectangleLiveDragLayout> _curvedTextLiveDragLayouts = new();
        /// <summary>
        /// Both geometry caches use ordinal string keys, and each is paired with its own queue of
        /// key strings.
        /// </summary>
        private readonly Dictionary<string, CurvedTextGlyphPreparation> _curvedTextGlyphPreparationCache =
            new(StringComparer.Ordinal);
        private readonly Queue<string> _curvedTextGlyphPreparationCacheOrder = new();
        private readonly Dictionary<string, Geometry> _zeroSpacingTextGeometryCache =
            new(StringComparer.Ordinal);
        private readonly Queue<string> _zeroSpacingTextGeometryCacheOrder = new();
        private string _confirmedUserOriginSessionKey = string.Empty;
        private double _cutTabsRuntimeWidthMm = 2.0;
        private int _cutTabsRuntimeCount = 2;
        private double _perforationRuntimeCutMm = 6.0;
        private double _perforationRuntimeGapMm = 2.0;

        private readonly List<FrameworkElement> _camPreviewOverlayElements = new();

        private readonly List<Point> _manualPerforationDraftPoints = new();
        private readonly List<WorkspaceItem> _manualPerforationDraftItems = new();
        /// <summary>
        /// Same one-at-a-time gate as the console gate, here for manual laser commands.
        /// </summary>
        private readonly SemaphoreSlim _manualLaserCommandGate = new(1, 1);
        private TimeSpan _mainLaserAccumulatedPause = TimeSpan.Zero;
        private TimeSpan _mainLaserAdaptiveEstimate = TimeSpan.Zero;
        private TimeSpan _mainLaserJobEstimate = TimeSpan.Zero;
        /// <summary>
        /// These DispatcherTimers are created in field initializers on the window's thread, so
        /// their ticks run on that dispatcher: every 1 s here, 2 s for the port refresh, 5 s for
        /// the reconnect preference timer and 500 ms for the multi-laser UI timer.
        /// </summary>
        private readonly DispatcherTimer _mainLaserJobTimer = new() { Interval = TimeSpan.FromSeconds(1) };
        private readonly DispatcherTimer _mainLaserPortAutoRefreshTimer = new() { Interval = TimeSpan.FromSeconds(2) };
        private string _lastMainGCodeLogPath = string.Empty;
        private string[] _lastKnownMainLaserPorts = Array.Empty<string>();
        private string _advancedLineLengthInput = string.Empty;
        private string _advancedLineAngleInput = string.Empty;
        private readonly object _liveCanvasJpegSync = new();
        private string _liveCanvasCameraError = string.Empty;
        private DateTime _liveCanvasCachedJpegUtc = DateTime.MinValue;
        private string _lastMachineConnectionIndicatorName = string.Empty;
        private string _lastMachineConnectionIndicatorDetails = string.Empty;
        private readonly DispatcherTimer _machineReconnectPreferenceTimer = new() { Interval = TimeSpan.FromSeconds(5) };
        private DateTime _machineConnectionNextAutoAttemptUtc = DateTime.MinValue;
        private string _machineConnectionLastAutoNotice = string.Empty;
        private DateTime _nextMachinePositionPollUtc = DateTime.MinValue;
        private string _lastKnownMachinePositionSessionKey = string.Empty;

        private readonly List<MaterialLibraryItem> _materialLibrary = new();
        private readonly List<FrameworkElement> _materialThicknessAdapterHighlights = new();

        private readonly List<MultiLaserWorkspaceState> _multiLaserWorkspaces = new();
        private readonly Dictionary<Guid, MultiLaserTabVisual> _multiLaserTabVisuals = new();
        private readonly Dictionary<Guid, MultiLaserCenterCardVisual> _multiLaserCenterCardVisuals = new();
        /// <summary>
        /// -1 is outside any valid list index, so no multi-laser workspace counts as active until a
        /// real index is stored.
        /// </summary>
        private int _activeMultiLaserWorkspaceIndex = -1;
        private readonly DispatcherTimer _multiLaserUiTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
        /// <summary>
        /// -1L is lower than any non-negative version number.
        /// </summary>
        private long _lastAppliedFeatureConfigVersion = -1L;
        /// <summary>
        /// One-at-a-time gate for writes to recovery data.
        /// </summary>
        private readonly SemaphoreSlim _recoveryWriteGate = new(1, 1);
        private readonly List<string> _staleRecoverySessionDirectories = new();
        private DateTime _recoveryLastChangeUtc = DateTime.MinValue;
        private readonly Dictionary<string, DeferredRasterCamCacheEntry> _deferredRasterCamCache = new(StringComparer.Ordinal);
        private int _rectangleCreationDirectionX = 1;
        private int _rectangleCreationDirectionY = 1;
        private string _rectangleWidthInput = string.Empty;
        private string _rectangleHeightInput = string.Empty;

        private readonly List<Polyline> _scissorTrimPreviewVisuals = new();
        /// <summary>
        /// Both coordinates are NaN, and NaN is never equal to any value, itself included, so no
        /// real viewport point ever matches this starting value.
        /// </summary>
        private WpfPoint _lastScissorTrimPreviewViewportPoint = new(double.NaN, double.NaN);
        private DateTime _lastScissorTrimPreviewUtc = DateTime.MinValue;
        private DateTime _lastCoalescedResizeApplyUtc = DateTime.MinValue;
        private DateTime _lastTextCurveApplyUtc = DateTime.MinValue;
        private WpfRect _complexGroupResizePreviewTargetBounds = WpfRect.Empty;
        /// <summary>
        /// For each element, records the Visibility and Opacity it had before the complex group
        /// resize hid it.
        /// </summary>
        private readonly Dictionary<FrameworkElement, (Visibility Visibility, double Opacity)> _complexGroupResizeHiddenVisualStates = new();
        private WpfRect _orientedResizeStartRawBounds = WpfRect.Empty;
        private string _rotationNumericInputBuffer = string.Empty;
        private bool _cadNestingKeepTextAndImagesUpright = true;
        private NestingPackingMode _cadNestingPackingMode = NestingPackingMode.FillGaps;
        private string _shapeCornerNumericInputBuffer = string.Empty;
        private List<double> _shapeCornerNumericFallbackValues = new();
        private List<bool> _shapeCornerNumericFallbackChamfered = new();

        private readonly HashSet<int> _shapeCornerSelectedIndices = new();
        private int _shapeCreationDirectionX = 1;
        private int _shapeCreationDirectionY = 1;
        private string _shapePrimaryInput = string.Empty;
        private string _shapeSecondaryInput = string.Empty;
        private DateTime _lastSkiaSnapshotRefreshUtc = DateTime.MinValue;
        private readonly WpfBrush _laserTestDialogBackgroundBrush = new SolidColorBrush(WpfColor.FromRgb(0x18, 0x1D, 0x24));
        private readonly WpfBrush _laserTestDialogPanelBrush = new SolidColorBrush(WpfColor.FromRgb(0x1F, 0x26, 0x31));
        private readonly WpfBrush _laserTestDialogFieldBrush = new SolidColorBrush(WpfColor.FromRgb(0x27, 0x30, 0x3D));
        private readonly WpfBrush _laserTestDialogBorderBrush = new SolidColorBrush(WpfColor.FromRgb(0x4D, 0x5D, 0x74));
        private readonly WpfBrush _laserTestDialogTextBrush = WpfBrushes.White;
        private readonly WpfBrush _laserTestDialogMutedTextBrush = new SolidColorBrush(WpfColor.FromRgb(0xB9, 0xC6, 0xD8));
        private readonly WpfBrush _laserTestPreviewCutBrush = new SolidColorBrush(WpfColor.FromRgb(0xEB, 0x5C, 0x5C));
        private readonly WpfBrush _laserTestPreviewEngraveBrush = new SolidColorBrush(WpfColor.FromRgb(0x5F, 0xBE, 0xFF));
        private readonly WpfBrush _laserTestPreviewGuideBrush = new SolidColorBrush(WpfColor.FromRgb(0x88, 0x96, 0xAB));
        private UiDockLayoutState _uiDockLayoutState = UiDockLayoutState.CreateDefault();
        private readonly List<VirtualWorkspaceSheet> _virtualWorkspaceSheets = new();
        private readonly List<WorkspaceItem> _virtualWorkspaceFloatingItems = new();
        private readonly List<WorkspaceItem> _workspaceItems = new();
        private readonly List<WorkspaceLayer> _workspaceLayers = new();
        /// <summary>
        /// A HashSet keeps an item in the selection at most once, however often it is added.
        /// </summary>
        private readonly HashSet<WorkspaceItem> _selectedItems = new();
        private readonly List<FrameworkElement> _selectionHandles = new();
        private readonly List<FrameworkElement> _snapCadGuideElements = new();
        private readonly HashSet<string> _layerParameterUndoCaptured = new(StringComparer.Ordinal);
        /// <summary>
        /// Undo and redo are last-in-first-out stacks, so the most recent snapshot is always the
        /// first one popped.
        /// </summary>
        private readonly Stack<WorkspaceSnapshot> _undoStack = new();
        private readonly Stack<WorkspaceSnapshot> _redoStack = new();
        private readonly List<WorkspaceItem> _clipboardItems = new();
        private string _defaultTextFontFamily = "Segoe UI";
        private double _defaultTextFontSize = 18;
        private int _defaultTextWaveNodeCount = 3;
        private int _regularPolygonSides = 3;
        private double _pendingManualPerforationCutMm = 6.0;
        private double _pendingManualPerforationGapMm = 2.0;
        private readonly List<Point> _activeLinePathNodes = new();
        private readonly List<WpfVector?> _activeLinePathOutTangents = new();
        private readonly List<WpfVector?> _activeLinePathInTangents = new();
        /// <summary>
        /// The -1 values in these index fields lie outside any valid index.
        /// </summary>
        private int _activeLinePathSmoothNodeIndex = -1;
        private List<Point> _resizeStartPolylinePoints = new();
        private List<CompoundResizeSnapshot> _resizeStartCompoundPolylineSnapshots = new();
        private List<SelectionResizeSnapshot> _resizeStartSelectionSnapshots = new();
        private List<SelectionRotationSnapshot> _rotationStartSelectionSnapshots = new();
        private int _activeNodeIndex = -1;
        private int _activeTextWaveNodeIndex = -1;
        private readonly HashSet<int> _selectedNodeIndices = new();
        private Dictionary<int, Point> _nodeDragStartPoints = new();
        private Dictionary<WorkspaceItem, Point> _dragSelectionStartPoints = new();
        private int _activeBezierSegmentIndex = -1;
        private int _selectedBezierSegmentIndex = -1;
        /// <summary>
        /// 0.5 is the middle of a Bézier curve's 0 to 1 parameter range.
        /// </summary>
        private double _selectedBezierSegmentT = 0.5;
        private readonly List<PinnedMeasurementAnnotation> _pinnedMeasurements = new();
        private readonly List<FrameworkElement> _pinnedMeasureElements = new();
        private readonly Dictionary<PinnedMeasurementAnnotation, Border> _pinnedMeasurementLabelBadges = new();
        private readonly Dictionary<PinnedMeasurementAnnotation, List<FrameworkElement>> _pinnedMeasurementInteractiveElements = new();
        private string _defaultPinnedMeasurementColorHex = "#FFFFD668";
        private double _defaultPinnedMeasurementStrokeScale = 1.0;
        private bool _defaultPinnedMeasurementShowArrowheads = true;
        private bool _startupWorkspaceFitPending = true;

        private readonly List<PendingClosedContourBridge> _pendingClosedContourBridges = new();
        private readonly UiPreferences _uiPreferences = new();
        private VectorforgeAppConfig _appConfig = VectorforgeAppConfig.CreateDefault();

        /// <summary>
        /// Throws ArgumentNullException when no license manager is given. InitializeComponent runs
        /// first because it creates the named XAML elements, and the later initializers run after
        /// it. The camera toolbar state is updated only after camera integration has been set up.
        /// </summary>
        internal MainWindow(LicenseManager licenseManager)
        {
            _licenseManager = licenseManager ?? throw new ArgumentNullException(nameof(licenseManager));
            InitializeComponent();
            InitializeCadModeSubsystem();
            FitMainWindowMinimumSizeToWorkArea();
            InitializeTopVersionBadge();
            LoadAppConfigurationFromDisk();
            InitializeAdaptiveMainWindowSizing();
            InitializeOwnedWindowThemeAdapter();
            InitializeAutomaticHomingLifecycle();
            InitializeCameraIntegration();
            UpdateCameraToolbarState();
            Loaded += MainWindow_Loaded;
            InitializeProjectRecovery();
            InitializeExtendedSettingsRuntime();
            InitializeMachineConnectionPreferencesRuntime();
            ContentRendered += MainWindow_ContentRendered;
            SizeChanged += MainWindow_SizeChanged;
            PreviewKeyUp += Window_PreviewKeyUp;
            InitializeDiagnosticActionTracking();
            // Deactivation ends the temporary select shortcut with force: true. A key released
            // while another window is active never raises PreviewKeyUp here, so without this the
            // shortcut could stay on.
            Deactivated += (_, _) =>
            {
                EndTemporarySelectShortcut(force: true);
            };
        }

        /// <summary>
        /// SystemParameters.WorkArea is the primary screen's area without the taskbar, in
        /// device-independent units. Each axis is clamped only when the work area is at least 320
        /// wide or 240 tall, and a 16-unit margin is kept. For example, a 1366-wide work area gives
        /// a cap of 1350, so a MinWidth of 1400 drops to 1350, while a MinWidth of 1000 stays as it
        /// is.
        /// </summary>
        private void FitMainWindowMinimumSizeToWorkArea()
        {
            var workArea = SystemParameters.WorkArea;

            if (workArea.Width >= 320)
            {
                var maxSafeWidth = Math.Max(1, workArea.Width - 16);
                MinWidth = Math.Min(MinWidth, maxSafeWidth);
                Width = Math.Min(Width, maxSafeWidth);
            }

            if (workArea.Height >= 240)
            {
                var maxSafeHeight = Math.Max(1, workArea.Height - 16);
                MinHeight = Math.Min(MinHeight, maxSafeHeight);
                Height = Math.Min(Height, maxSafeHeight);
            }
        }

        private void InitializeTopVersionBadge()
        {
            // Any exception here, including one from reading the product version, is swallowed,
            // and the badge keeps whatever text the XAML gave it.
            try
            {
                if (VersionBadgeTextBlock is not null)
                {
                    // Shows "v" followed by the product version string.
                    VersionBadgeTextBlock.Text = "v" + GetCurrentProductVersion();
                }
            }
            catch
            {
                // Ignore badge initialization failures.
            }
        }

        /// <summary>
        /// The canvas is drawn in millimetres under the zoom and then the pan, the order
        /// ScreenToCanvas undoes. The host clips the view and the canvas takes keyboard focus for
        /// nudging.
        /// </summary>
        private void ConfigureWorkspaceCanvas()
        {
            // A TransformGroup applies its children in order, so a canvas point p lands at p ×
            // scale + translate. At zoom 2 with a pan of 100, canvas x = 10 is drawn at screen x =
            // 120, and the pan is never scaled by the zoom.
            var transform = new TransformGroup();
            transform.Children.Add(WorkspaceScaleTransform);
            transform.Children.Add(WorkspaceTranslateTransform);
            WorkspaceCanvas.RenderTransform = transform;
            WorkspaceCanvas.Focusable = true;
            WorkspaceHostBorder.ClipToBounds = true;
            EnsureWorkspaceSurfaceSize();
        }

        /// <summary>
        /// Runs once the visual tree is loaded, so the element sizes that FitWorkspaceToView relies
        /// on are available. Every step sits in one try block: the first failure skips all the
        /// steps after it and shows the full exception text in an error box instead of ending the
        /// app.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                ConfigureWorkspaceCanvas();
                EnsureDefaultWorkspaceLayers();
                InitializeMaterialLibraryPanel();
                PopulateInstalledFontsInspector();
                ApplyUiPreferencesToScene();
                InitializeUiDockLayout();
                FitWorkspaceToView();
                // DispatcherPriority.Loaded is below Render, so layout and render work already
                // queued runs before this deferred startup fit. It also runs only after this
                // handler has finished its remaining steps.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    ApplyStartupWorkspaceFitIfNeeded();
                }));
                SetCurrentTool(WorkspaceTool.Select);
                EnsureImageTracingUi();
                InitializeMainLaserJobPanel();
                InitializeMultiLaserWorkspace();
                RefreshSelectionVisuals();
                QueueSkiaWorkspaceRenderRefresh();
                UpdateOperationPanelUI();
                UpdateZoomText();
                InitializeProductEditionRuntime();
                // Edition visibility is applied from the current license after the edition runtime
                // has been initialized.
                ApplyProductEditionVisibility(_licenseManager.CurrentLicense);
                UpdateStatus(Loc.K("Status.ReadyForDesign"));
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show(Loc.F("Dynamic.104", $"Errore durante il caricamento:\n{ex}"), "Errore di avvio", WpfMessageBoxButton.OK, WpfMessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Does nothing when the font combo box is absent. Otherwise it rebuilds the whole list and
        /// a new view each time it is called.
        /// </summary>
        private void PopulateInstalledFontsInspector()
        {
            if (FontFamilyComboBox is null)
            {
                return;
            }

            var previousSelection = FontFamilyComboBox.SelectedItem as string;
            // Display names that come back blank, including the empty string returned for a null
            // family, are dropped here.
            var systemFonts = Fonts.SystemFontFamilies
                .Select(GetDisplayFontFamilyName)
                .Where(name => !string.IsNullOrWhiteSpace(name));

            var officialFonts = VectorforgeDownloadedFontStore.GetFamilyNames();

            // Distinct keeps the first of any names that differ only in case, so a system font's
            // spelling wins over the same name from the font store. The sort uses the same
            // culture-aware, case-insensitive comparer.
            _installedFontFamilyNames = systemFonts
                .Concat(officialFonts)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // The view's filter reads the current search text. The combo box shows this view, not
            // the raw list.
            _fontFamilyCollectionView = new ListCollectionView(_installedFontFamilyNames);
            _fontFamilyCollectionView.Filter = FontFamilyMatchesCurrentSearch;
            FontFamilyComboBox.ItemsSource = _fontFamilyCollectionView;

            // The earlier selection is matched without regard to case and then replaced by the
            // list's own string. String Equals is case-sensitive, so selecting the exact list
            // entry makes it match an item in the source.
            if (!string.IsNullOrWhiteSpace(previousSelection)
                && _installedFontFamilyNames.Contains(previousSelection, StringComparer.CurrentCultureIgnoreCase))
            {
                FontFamilyComboBox.SelectedItem = _installedFontFamilyNames.First(name =>
                    string.Equals(name, previousSelection, StringComparison.CurrentCultureIgnoreCase));
                return;
            }

            // When the earlier selection is gone and the selected workspace item is text, that
            // item's font is selected instead. Otherwise the selection is cleared.
            if (_selectedItem?.Kind == WorkspaceItemKind.Text)
            {
                SelectFontFamilyInInspector(_selectedItem.FontFamilyName);
                return;
            }

            FontFamilyComboBox.SelectedIndex = -1;
        }

        /// <summary>
        /// Items that are not strings are hidden. A blank search shows every name, and any other
        /// search is a case-insensitive substring test, so "segoe" keeps "Segoe UI".
        /// </summary>
        private bool FontFamilyMatchesCurrentSearch(object item)
        {
            if (item is not string name)
            {
                return false;
            }

            return string.IsNullOrWhiteSpace(_fontFamilySearchText)
                || name.Contains(_fontFamilySearchText, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// A blank name falls back to "Segoe UI", and other names are trimmed.
        /// </summary>
        private void SelectFontFamilyInInspector(string? fontFamilyName)
        {
            if (FontFamilyComboBox is null)
            {
                return;
            }

            var requested = string.IsNullOrWhiteSpace(fontFamilyName)
                ? "Segoe UI"
                : fontFamilyName.Trim();

            // ComboBox.Items follows the filtered view, so a font hidden by the current search is
            // not found by this loop. A match assigns the entry's own string, so a request for
            // "segoe ui" selects "Segoe UI".
            foreach (var item in FontFamilyComboBox.Items)
            {
                if (item is not string candidate)
                {
                    continue;
                }

                if (string.Equals(candidate, requested, StringComparison.CurrentCultureIgnoreCase))
                {
                    FontFamilyComboBox.SelectedItem = candidate;
                    return;
                }
            }

            FontFamilyComboBox.SelectedItem = requested;
        }

        /// <summary>
        /// Returns the family name in the current UI culture's language tag, then the en-us name,
        /// then family.Source. For example, under "it-IT" with no Italian name stored, the English
        /// name is returned. A null family gives an empty string, which the caller then drops.
        /// </summary>
        private static string GetDisplayFontFamilyName(FontFamily? family)
        {
            if (family is null)
            {
                return string.Empty;
            }

            var familyNames = family.FamilyNames;
            var language = XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag);

            if (familyNames.TryGetValue(language, out var displayName) && !string.IsNullOrWhiteSpace(displayName))
            {
                return displayName;
            }

            if (familyNames.TryGetValue(XmlLanguage.GetLanguage("en-us"), out var englishDisplayName)
                && !string.IsNullOrWhiteSpace(englishDisplayName))
            {
                return englishDisplayName;
            }

            return family.Source;
        }
    }
}
