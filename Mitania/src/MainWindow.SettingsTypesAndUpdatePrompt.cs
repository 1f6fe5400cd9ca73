/*
 * Holds the data types behind MainWindow's generators, laser tests, dock layout and update check,
 * plus the code-built update prompt dialog. Most types are plain value holders. The immutable
 * structs copy constructor arguments unchanged, the settings classes carry default values, and
 * UiDockLayoutState.CreateDefault builds a starting dock arrangement. UiDockDragPreviewAdorner
 * hosts a single preview element, and repeated MoveTo calls reposition it on the next arrange
 * pass. UpdatePromptWindow takes an UpdateCheckResult, shows both versions and the rendered
 * release notes, and exposes the user's choice through UpdateNowRequested and DialogResult once it
 * closes.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO.Ports;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using SkiaSharp;
using System.Windows.Controls;
using WpfPath = System.Windows.Shapes.Path;
using WpfImage = System.Windows.Controls.Image;
using WpfSelectionBox = System.Windows.Controls.ListBox;
using WpfFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfSaveDialog = Microsoft.Win32.SaveFileDialog;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DrawingColor = System.Drawing.Color;
using DrawingPointF = System.Drawing.PointF;
using IOPath = System.IO.Path;
using Point = System.Windows.Point;
using System.Net.Http;
using System.Net.WebSockets;
using WpfMessageBox = System.Windows.MessageBox;
using WsClientWebSocket = System.Net.WebSockets.ClientWebSocket;
using WsWebSocketMessageType = System.Net.WebSockets.WebSocketMessageType;
using WsWebSocketState = System.Net.WebSockets.WebSocketState;
using CvPoint2f = OpenCvSharp.Point2f;
using CvPoint2d = OpenCvSharp.Point2d;
using CvRangeF = OpenCvSharp.Rangef;
using CvRect2i = OpenCvSharp.Rect;
using CvSize2i = OpenCvSharp.Size;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        private readonly partial struct TagGeneratorSettings
        {
            /// <summary>
            /// A vertical slot's height is its slot length, while any other hole kind uses its
            /// diameter. For example, a VerticalSlot with HoleSlotLength 6 and HoleDiameter 3
            /// reports 6, and a round hole with diameter 3 reports 3.
            /// </summary>
            public double HoleHeight => HoleKind == TagHoleKind.VerticalSlot ? HoleSlotLength : HoleDiameter;

            /// <summary>
            /// Maps ShapeIndex 0 to 4 to fixed Italian labels without passing them through Loc. Any
            /// other index, including negative ones, falls through to the generic "Targhetta"
            /// label.
            /// </summary>
            public string ShapeLabel => ShapeIndex switch
            {
                0 => "Rettangolare",
                1 => "Angoli arrotondati",
                2 => "Capsula",
                3 => "Ovale",
                4 => "Scritta offset portachiavi",
                _ => "Targhetta"
            };
        }

        /// <summary>
        /// One laid-out line of tag text with its measured bounds and height. Height is stored
        /// separately from Bounds, and the constructor does not check that the two agree.
        /// </summary>
        private readonly struct TagTextLayoutLine
        {
            public TagTextLayoutLine(string text, Rect bounds, double height)
            {
                Text = text;
                Bounds = bounds;
                Height = height;
            }

            public string Text { get; }
            public Rect Bounds { get; }
            public double Height { get; }
        }

        /// <summary>
        /// Immutable snapshot of the template grid parameters. The constructor copies every
        /// argument as given with no range checks, so zero or negative sizes, counts and pitches
        /// reach the consumer unchanged. PitchX and PitchY are carried whatever the UseManualPitch
        /// flag says.
        /// </summary>
        private readonly struct TemplateGeneratorSettings
        {
            public TemplateGeneratorSettings(
                double width,
                double height,
                double cornerRadius,
                double elementSize,
                double slotLength,
                int columns,
                int rows,
                double marginX,
                double marginY,
                double pitchX,
                double pitchY,
                bool useManualPitch,
                TemplateElementKind elementKind)
            {
                Width = width;
                Height = height;
                CornerRadius = cornerRadius;
                ElementSize = elementSize;
                SlotLength = slotLength;
                Columns = columns;
                Rows = rows;
                MarginX = marginX;
                MarginY = marginY;
                PitchX = pitchX;
                PitchY = pitchY;
                UseManualPitch = useManualPitch;
                ElementKind = elementKind;
            }

            public double Width { get; }
            public double Height { get; }
            public double CornerRadius { get; }
            public double ElementSize { get; }
            public double SlotLength { get; }
            public int Columns { get; }
            public int Rows { get; }
            public double MarginX { get; }
            public double MarginY { get; }
            public double PitchX { get; }
            public double PitchY { get; }
            public bool UseManualPitch { get; }
            public TemplateElementKind ElementKind { get; }
        }


        /// <summary>
        /// Immutable snapshot of the ruler options drawn on a template. Like the other settings
        /// structs, it stores values exactly as passed and does not validate them.
        /// </summary>
        private readonly struct TemplateRulerSettings
        {
            public TemplateRulerSettings(
                bool enabled,
                double edgeOffset,
                double fontSize,
                bool showMinorTicks,
                bool showNumbers,
                TemplateRulerCorner corner,
                TemplateRulerOrientation orientation,
                TemplateRulerUnit unit,
                TemplateRulerMarkMode markMode)
            {
                Enabled = enabled;
                EdgeOffset = edgeOffset;
                FontSize = fontSize;
                ShowMinorTicks = showMinorTicks;
                ShowNumbers = showNumbers;
                Corner = corner;
                Orientation = orientation;
                Unit = unit;
                MarkMode = markMode;
            }

            public bool Enabled { get; }
            public double EdgeOffset { get; }
            public double FontSize { get; }
            public bool ShowMinorTicks { get; }
            public bool ShowNumbers { get; }
            public TemplateRulerCorner Corner { get; }
            public TemplateRulerOrientation Orientation { get; }
            public TemplateRulerUnit Unit { get; }
            public TemplateRulerMarkMode MarkMode { get; }
        }

        /// <summary>
        /// A single ruler tick: its distance along the ruler, the length of the stroke, and the
        /// label text. The constructor does not check whether the label is null.
        /// </summary>
        private readonly struct TemplateRulerTick
        {
            public TemplateRulerTick(double distance, double length, string label)
            {
                Distance = distance;
                Length = length;
                Label = label;
            }

            public double Distance { get; }
            public double Length { get; }
            public string Label { get; }
        }

        /// <summary>
        /// Mutable settings for the laser test generators, with defaults applied on construction.
        /// For example, a new instance describes a 6 x 9 grid over 100 x 100 with speed from 100 to
        /// 900 and power from 40 to 90. The fill-interval sweep defaults to 9 steps from 0.08 to
        /// 0.16.
        /// </summary>
        private sealed class LaserTestSettings
        {
            public LaserTestKind Kind { get; set; }
            public PowerSpeedTestMode PowerSpeedMode { get; set; }
            public PowerSpeedSizingMode PowerSpeedSizing { get; set; }
            public bool UseCustomCellGap { get; set; }
            public bool IncludeTestInformation { get; set; }
            public bool IncludeDate { get; set; }
            public bool IncludeAirAssistState { get; set; }
            public bool ClearCanvasBeforeGenerate { get; set; }
            public FillIntervalTestMode FillIntervalMode { get; set; }
            /// <summary>
            /// Get-only and created with the instance, so this reference never changes. Callers can
            /// only modify the object's contents.
            /// </summary>
            public PhotoEngravingTestSettings PhotoEngraving { get; } = new PhotoEngravingTestSettings();
            public double MinSpeed { get; set; } = 100;
            public double MaxSpeed { get; set; } = 900;
            public double MinPower { get; set; } = 40;
            public double MaxPower { get; set; } = 90;
            public int Columns { get; set; } = 6;
            public int Rows { get; set; } = 9;
            public double Width { get; set; } = 100;
            public double Height { get; set; } = 100;
            public double KerfNominalSlotMm { get; set; } = 3;
            public double KerfStepMm { get; set; } = 0.05;
            public double SampleCellSizeMm { get; set; } = 10;
            public double CustomCellGapMm { get; set; } = 1.2;
            public int SamplePasses { get; set; } = 1;
            public bool SampleAirAssist { get; set; } = true;
            public double FillSpacingMm { get; set; } = 0.2;
            public double LabelSpeed { get; set; } = 1800;
            public double LabelPower { get; set; } = 10;
            public bool IncludeOuterCut { get; set; } = true;
            public double OuterCutSpeed { get; set; } = 300;
            public double OuterCutPower { get; set; } = 80;
            public int OuterCutPasses { get; set; } = 1;
            public bool OuterCutAirAssist { get; set; } = true;
            public bool IncludeMachineName { get; set; } = true;
            /// <summary>
            /// The string fields start empty rather than null, so text checks on a fresh instance
            /// do not need a null guard.
            /// </summary>
            public string AutomaticMachineName { get; set; } = string.Empty;
            public string MaterialDescription { get; set; } = string.Empty;
            public string MaterialThickness { get; set; } = string.Empty;
            public string TestComment { get; set; } = string.Empty;
            public double FillIntervalSpeed { get; set; } = 4000;
            public double FillIntervalPowerPercent { get; set; } = 15;
            public int FillIntervalSteps { get; set; } = 9;
            public double FillIntervalMinMm { get; set; } = 0.08;
            public double FillIntervalMaxMm { get; set; } = 0.16;
            public double FillIntervalSampleSizeMm { get; set; } = 15;
            public double FillIntervalOverscanPercent { get; set; } = 5;
            public int ScanningOffsetSpeedSteps { get; set; } = 4;
            public double ScanningOffsetPowerPercent { get; set; } = 15;
            public double ScanningOffsetLineLengthMm { get; set; } = 50;
            public double ScanningOffsetBlockHeightMm { get; set; } = 10;
            public double ScanningOffsetLineIntervalMm { get; set; } = 0.5;
            public double ScanningOffsetOverscanPercent { get; set; } = 5;
            public bool ScanningOffsetIncludeCorrected { get; set; } = true;
        }

        /// <summary>
        /// Init-only record of one time-calibration run. CompletedUtc takes the UTC time at which
        /// the object is built unless an initializer sets it. The class does not compute
        /// CorrectionFactor from the two durations; it only stores the value it is given.
        /// </summary>
        private sealed class LaserTimeCalibrationResult
        {
            public double TheoreticalSeconds { get; init; }
            public double MeasuredSeconds { get; init; }
            public double CorrectionFactor { get; init; }
            public string PortName { get; init; } = string.Empty;
            public int BaudRate { get; init; }
            public DateTime CompletedUtc { get; init; } = DateTime.UtcNow;
        }

        /// <summary>
        /// Immutable description of one top-toolbar entry: its identifier, its display label and
        /// its descriptive text, all stored exactly as passed.
        /// </summary>
        private sealed class TopToolbarPreferenceDefinition
        {
            public TopToolbarPreferenceDefinition(string id, string label, string description)
            {
                Id = id;
                Label = label;
                Description = description;
            }

            public string Id { get; }
            public string Label { get; }
            public string Description { get; }
        }

        /// <summary>
        /// Init-only content of one guide topic. Every text field defaults to an empty string, and
        /// AccentHex falls back to the fixed colour string shown when no other value is provided.
        /// </summary>
        private sealed class VectorforgeGuideTopic
        {
            public string Category { get; init; } = string.Empty;
            public string Title { get; init; } = string.Empty;
            public string Summary { get; init; } = string.Empty;
            public string Usage { get; init; } = string.Empty;
            public string Examples { get; init; } = string.Empty;
            public string Notes { get; init; } = string.Empty;
            public string AccentHex { get; init; } = "#FF4EA1FF";
        }

        /// <summary>
        /// Persisted arrangement of dock modules and main job tabs. Both lists start as new empty
        /// lists, so a new instance has non-null collections unless a caller assigns null.
        /// </summary>
        private sealed class UiDockLayoutState
        {
            /// <summary>
            /// Order in each UiDockModuleState counts within its own Zone, so the same Order value
            /// can appear in different zones.
            /// </summary>
            public List<UiDockModuleState> Modules { get; set; } = new();
            public List<string> MainJobTabOrder { get; set; } = new();
            public bool IsRightSidebarCollapsed { get; set; }

            /// <summary>
            /// Builds seven modules: three in Top with Order 0 to 2, one in Left with Order 0, and
            /// three in Bottom with Order 0 to 2. Ordering restarts in each zone, the floating
            /// fields stay at zero, and IsRightSidebarCollapsed stays false. The tab order comes
            /// from CreateDefaultMainJobTabOrder.
            /// </summary>
            public static UiDockLayoutState CreateDefault()
            {
                return new UiDockLayoutState
                {
                    Modules = new List<UiDockModuleState>
                    {
                        new() { Id = UiDockMetricsId, Zone = UiDockZone.Top, Order = 0 },
                        new() { Id = UiDockTextId, Zone = UiDockZone.Top, Order = 1 },
                        new() { Id = UiDockQuoteId, Zone = UiDockZone.Top, Order = 2 },
                        new() { Id = UiDockToolsId, Zone = UiDockZone.Left, Order = 0 },
                        new() { Id = UiDockSnapId, Zone = UiDockZone.Bottom, Order = 0 },
                        new() { Id = UiDockZoomId, Zone = UiDockZone.Bottom, Order = 1 },
                        new() { Id = UiDockChristmasHouseId, Zone = UiDockZone.Bottom, Order = 2 }
                    },
                    MainJobTabOrder = CreateDefaultMainJobTabOrder()
                };
            }
        }

        /// <summary>
        /// Stored placement of one dock module, found by Id. Zone and Order place it inside a zone,
        /// and the Floating members hold its free position, stacking value and orientation.
        /// </summary>
        private sealed class UiDockModuleState
        {
            public string Id { get; set; } = string.Empty;
            public UiDockZone Zone { get; set; }
            public int Order { get; set; }
            public double FreeOffset { get; set; }
            public double FloatingX { get; set; }
            public double FloatingY { get; set; }
            public int FloatingZ { get; set; }
            public bool IsFloatingVertical { get; set; }
            public bool IsLocked { get; set; }
        }

        /// <summary>
        /// State of one dock-module drag. The init-only Original* members capture the module's
        /// parent, index, visibility, opacity, margin, size, alignment, canvas position and z-index
        /// at drag start. The settable members (anchor, placeholder, HasMoved, PreviewStarted,
        /// FloatingOrientationChanged) are the only ones that change while the drag runs.
        /// </summary>
        private sealed class UiDockDragContext
        {
            public string Id { get; init; } = string.Empty;
            public FrameworkElement Module { get; init; }
            public StackPanel ContentPanel { get; init; }
            public FrameworkElement Handle { get; init; }
            public Panel OriginalParent { get; init; }
            public int OriginalIndex { get; init; }
            public Point StartPoint { get; init; }
            public Point DragHandlePoint { get; init; }
            public Point DragAnchorInModule { get; set; }
            public Visibility OriginalVisibility { get; init; }
            public double OriginalOpacity { get; init; }
            public Thickness OriginalMargin { get; init; }
            public double OriginalWidth { get; init; }
            public double OriginalHeight { get; init; }
            public HorizontalAlignment OriginalHorizontalAlignment { get; init; }
            public VerticalAlignment OriginalVerticalAlignment { get; init; }
            public double OriginalCanvasLeft { get; init; }
            public double OriginalCanvasTop { get; init; }
            public int OriginalZIndex { get; init; }
            public FrameworkElement Placeholder { get; set; }
            public bool HasMoved { get; set; }
            public bool PreviewStarted { get; set; }
            public bool OriginalFloatingVertical { get; init; }
            public bool FloatingOrientationChanged { get; set; }
        }

        /// <summary>
        /// Adorner that draws a drag preview element on top of the adorned element. The preview is
        /// its only visual child.
        /// </summary>
        private sealed class UiDockDragPreviewAdorner : Adorner
        {
            private readonly VisualCollection _visuals;
            private readonly FrameworkElement _preview;
            private Point _position;

            public UiDockDragPreviewAdorner(UIElement adornedElement, FrameworkElement preview)
                : base(adornedElement)
            {
                _preview = preview;
                // Adding the preview to a VisualCollection owned by this adorner makes it a visual
                // child, so WPF measures, arranges and renders it through the overrides below.
                _visuals = new VisualCollection(this) { preview };
                // Turning off hit testing lets mouse hit tests pass through the preview to the
                // elements underneath it during a drag.
                IsHitTestVisible = false;
            }

            /// <summary>
            /// Stores the new top-left position and invalidates only the arrange pass, because the
            /// preview's size does not change. ArrangeOverride then places the preview at this
            /// point.
            /// </summary>
            public void MoveTo(Point position)
            {
                _position = position;
                InvalidateArrange();
            }

            /// <summary>
            /// Removes the preview from the visual children so the element can be given another
            /// visual parent, since a WPF element can have only one. After this,
            /// VisualChildrenCount is 0, and a second call does nothing because of the Count check.
            /// </summary>
            public void DetachPreview()
            {
                if (_visuals.Count > 0)
                    _visuals.RemoveAt(0);
            }

            protected override int VisualChildrenCount => _visuals.Count;

            protected override Visual GetVisualChild(int index) => _visuals[index];

            /// <summary>
            /// Measures the preview with unlimited space so DesiredSize holds its natural size. The
            /// adorner itself reports the adorned element's rendered size, so it covers that
            /// element.
            /// </summary>
            protected override Size MeasureOverride(Size constraint)
            {
                _preview.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                return new Size(AdornedElement.RenderSize.Width, AdornedElement.RenderSize.Height);
            }

            /// <summary>
            /// Each dimension uses the preview's explicit Width or Height when it is set and
            /// positive, and otherwise its desired size clamped to at least 1. For example, Width
            /// NaN with DesiredSize.Width 0 gives 1, and Width 200 gives 200.
            /// </summary>
            protected override Size ArrangeOverride(Size finalSize)
            {
                double width = !double.IsNaN(_preview.Width) && _preview.Width > 0
                    ? _preview.Width
                    : Math.Max(1, _preview.DesiredSize.Width);
                double height = !double.IsNaN(_preview.Height) && _preview.Height > 0
                    ? _preview.Height
                    : Math.Max(1, _preview.DesiredSize.Height);

                _preview.Arrange(new Rect(_position, new Size(width, height)));
                return finalSize;
            }
        }

        /// <summary>
        /// Mutable model of an update manifest, presumably filled from downloaded data. The strings
        /// default to empty and PublishedUtc is nullable, so a missing publish time stays null
        /// rather than becoming a default date.
        /// </summary>
        private sealed class UpdateManifest
        {
            public string Product { get; set; } = string.Empty;
            public string Version { get; set; } = string.Empty;
            public DateTime? PublishedUtc { get; set; }
            public List<ReleaseNoteBlock> Content { get; set; } = new();
            public string DownloadUrl { get; set; } = string.Empty;
            public string Sha256 { get; set; } = string.Empty;
            public string Notes { get; set; } = string.Empty;
        }

        /// <summary>
        /// Init-only outcome of one update check, passed to UpdatePromptWindow. Content defaults to
        /// an empty array and the strings to empty, so the prompt receives non-null values unless a
        /// caller sets null. CheckedUtc records the UTC time at construction.
        /// </summary>
        private sealed class UpdateCheckResult
        {
            public bool IsUpdateAvailable { get; init; }
            public string CurrentVersion { get; init; } = string.Empty;
            public string AvailableVersion { get; init; } = string.Empty;
            public string DownloadUrl { get; init; } = string.Empty;
            public string ExpectedSha256 { get; init; } = string.Empty;
            public string Notes { get; init; } = string.Empty;
            public IReadOnlyList<ReleaseNoteBlock> Content { get; init; } = Array.Empty<ReleaseNoteBlock>();
            public string StatusMessage { get; init; } = string.Empty;
            public DateTime CheckedUtc { get; init; } = DateTime.UtcNow;
        }

        /// <summary>
        /// One progress report. Percent is stored without clamping, and isIndeterminate defaults to
        /// false when omitted.
        /// </summary>
        private readonly struct UpdateProgressInfo
        {
            public UpdateProgressInfo(string message, double percent, bool isIndeterminate = false)
            {
                Message = message;
                Percent = percent;
                IsIndeterminate = isIndeterminate;
            }

            public string Message { get; }
            public double Percent { get; }
            public bool IsIndeterminate { get; }
        }

        /// <summary>
        /// Modal prompt offering to update now or later, with the release notes shown on request.
        /// Closing it sets DialogResult, so it has to be opened with ShowDialog, because WPF throws
        /// when DialogResult is set on a window not shown as a dialog. The caller reads
        /// UpdateNowRequested after it returns.
        /// </summary>
        private sealed class UpdatePromptWindow : Window
        {
            private readonly Border _notesContainer;
            private readonly StackPanel _notesPanel;

            public UpdatePromptWindow(UpdateCheckResult result)
            {
                // Starts as false, so closing the window by any route other than the update button
                // leaves the result as "not now".
                UpdateNowRequested = false;
                Title = Loc.T("Aggiornamento Vectorforge");
                Width = 610;
                MinHeight = 280;
                // Resizing is disabled and SizeToContent is Manual, so the height changes only
                // through the notes toggle, between 310 and 610. MinHeight and MaxHeight bound
                // those values.
                MaxHeight = 760;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                ResizeMode = ResizeMode.NoResize;
                SizeToContent = SizeToContent.Manual;
                Height = 310;
                ShowInTaskbar = false;
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(14, 18, 24));
                Foreground = Brushes.White;
                // These brushes go in the window's resource dictionary, so elements inside this
                // window can resolve them by these keys.
                Resources["PatchNotesPrimaryTextBrush"] = new SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 236, 242));
                Resources["PatchNotesMutedTextBrush"] = new SolidColorBrush(System.Windows.Media.Color.FromRgb(166, 178, 190));

                Border root = new Border
                {
                    Padding = new Thickness(18),
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(14, 18, 24)),
                    BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 122, 180)),
                    BorderThickness = new Thickness(1)
                };

                StackPanel panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
                root.Child = panel;
                panel.Children.Add(new TextBlock
                {
                    Text = Loc.T("Aggiornamento disponibile"),
                    FontSize = 20,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(120, 210, 255)),
                    Margin = new Thickness(0, 0, 0, 8)
                });
                // Loc.F receives a key and the interpolated Italian text, and \n splits the
                // installed and new versions onto two lines.
                panel.Children.Add(new TextBlock
                {
                    Text = Loc.F("Dynamic.189", $"Versione installata: {result.CurrentVersion}\nNuova versione: {result.AvailableVersion}"),
                    FontSize = 14,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 230, 238)),
                    Margin = new Thickness(0, 0, 0, 10)
                });
                panel.Children.Add(new TextBlock
                {
                    Text = Loc.T("Puoi aggiornare subito oppure rimandare. Se rimandi, il software parte normalmente."),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(166, 178, 190)),
                    Margin = new Thickness(0, 0, 0, 12)
                });

                // The notes are rendered once at construction, even though they start hidden, so
                // the toggle only changes visibility and does not render them again.
                _notesPanel = new StackPanel { Margin = new Thickness(2, 0, 8, 0) };
                ReleaseNotesRichRenderer.RenderIntoPanel(_notesPanel, result.Content, result.Notes, false);

                ScrollViewer notesScroll = new ScrollViewer
                {
                    Content = _notesPanel,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Padding = new Thickness(14)
                };

                // Starts collapsed at a fixed height of 270, and the inner ScrollViewer scrolls
                // vertically when the notes are taller than that. Horizontal scrolling is
                // disabled, so content wraps to the width instead.
                _notesContainer = new Border
                {
                    Child = notesScroll,
                    Visibility = Visibility.Collapsed,
                    Height = 270,
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(8, 11, 16)),
                    BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(57, 72, 88)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Margin = new Thickness(0, 0, 0, 12)
                };

                Button notesButton = MakeDialogButton("Mostra note patch", false);
                // The toggle reads the current visibility to decide which way to switch, then
                // swaps the button text and moves the window between 310 and 610. The 300 extra
                // covers the 270 container plus its 12 margin. UpdateLayout forces a synchronous
                // layout pass so the new size takes effect immediately.
                notesButton.Click += (_, _) =>
                {
                    bool show = _notesContainer.Visibility != Visibility.Visible;
                    _notesContainer.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                    notesButton.Content = show ? Loc.K("Updates.HideNotes") : Loc.K("Updates.ShowNotes");
                    Height = show ? 610 : 310;
                    UpdateLayout();
                };

                panel.Children.Add(notesButton);
                panel.Children.Add(_notesContainer);

                StackPanel buttons = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Margin = new Thickness(0, 10, 0, 0)
                };

                // Rejecting sets both results to false. The flag assignment repeats its initial
                // value so the result is explicit at this point.
                Button later = MakeDialogButton("Aggiorna dopo", false);
                later.Click += (_, _) =>
                {
                    UpdateNowRequested = false;
                    DialogResult = false;
                    Close();
                };

                // The only path that sets UpdateNowRequested to true, paired with a true
                // DialogResult for ShowDialog.
                Button updateNow = MakeDialogButton("Aggiorna ora", true);
                updateNow.Click += (_, _) =>
                {
                    UpdateNowRequested = true;
                    DialogResult = true;
                    Close();
                };

                buttons.Children.Add(later);
                buttons.Children.Add(updateNow);
                panel.Children.Add(buttons);
                Content = root;
            }

            /// <summary>
            /// Written only inside this window; the caller reads it after the dialog closes.
            /// </summary>
            public bool UpdateNowRequested { get; private set; }

            /// <summary>
            /// Builds a styled button whose text goes through Loc.T. The primary flag chooses the
            /// blue fill and border instead of the dark ones. The 8 left margin spaces buttons
            /// apart in the horizontal row.
            /// </summary>
            private static Button MakeDialogButton(string text, bool primary)
            {
                return new Button
                {
                    Content = Loc.T(text),
                    MinWidth = 120,
                    Height = 34,
                    Margin = new Thickness(8, 0, 0, 0),
                    Padding = new Thickness(14, 4, 14, 4),
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    Background = new SolidColorBrush(primary ? System.Windows.Media.Color.FromRgb(0, 104, 180) : System.Windows.Media.Color.FromRgb(31, 38, 48)),
                    BorderBrush = new SolidColorBrush(primary ? System.Windows.Media.Color.FromRgb(42, 164, 255) : System.Windows.Media.Color.FromRgb(62, 74, 88)),
                    BorderThickness = new Thickness(1)
                };
            }
        }
    }
}
