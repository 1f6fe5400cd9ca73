/*
 * Draws the workspace view on a SkiaSharp surface hosted in WPF: machine area, grid, rulers,
 * project items, a live camera frame with detected objects, a laser path preview, machine-position
 * and point-move markers, creation guides and the selection adorner. A world coordinate maps to
 * DIP = offset + world × ViewScale, then to surface pixels by multiplying by pixels per DIP,
 * either point by point or through a canvas transform. Setters and overlay methods store state and
 * call InvalidateVisual. OnPaintSurface reapplies theme colours to shared, reused paints and draws
 * every layer back to front. A lock guards the camera frame, and decoded image files are cached by
 * path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using SkiaSharp;
using SkiaSharp.Views.WPF;

namespace Mitania;

public sealed class WorkspaceGridCanvas : SKElement
{
    /// <summary>
    /// ViewScale turns world units into DIPs. The grid and rulers treat world units as millimetres.
    /// The validation callback makes SetValue throw for zero, negative or non-finite values, so the
    /// CLR setter coerces them first. A binding that writes the property directly still goes
    /// through validation.
    /// </summary>
    public static readonly DependencyProperty ViewScaleProperty =
        DependencyProperty.Register(
            nameof(ViewScale),
            typeof(double),
            typeof(WorkspaceGridCanvas),
            new FrameworkPropertyMetadata(1.0, OnRenderPropertyChanged),
            IsValidPositiveFiniteNumber);

    /// <summary>
    /// Pan offset in DIPs: world X 0 lands at ViewOffsetX on screen. Validation only requires a
    /// finite value. A negative offset moves the workspace left of the control's edge.
    /// </summary>
    public static readonly DependencyProperty ViewOffsetXProperty =
        DependencyProperty.Register(
            nameof(ViewOffsetX),
            typeof(double),
            typeof(WorkspaceGridCanvas),
            new FrameworkPropertyMetadata(0.0, OnRenderPropertyChanged),
            IsValidFiniteNumber);

    public static readonly DependencyProperty ViewOffsetYProperty =
        DependencyProperty.Register(
            nameof(ViewOffsetY),
            typeof(double),
            typeof(WorkspaceGridCanvas),
            new FrameworkPropertyMetadata(0.0, OnRenderPropertyChanged),
            IsValidFiniteNumber);

    /// <summary>
    /// Workspace size in world units. The machine rectangle, the grid counts, the safety margin
    /// clamp and the flipped Y of the vertical ruler all derive from it. The default here matches
    /// the fallback that the setter and OnPaintSurface use.
    /// </summary>
    public static readonly DependencyProperty WorkspaceWidthProperty =
        DependencyProperty.Register(
            nameof(WorkspaceWidth),
            typeof(double),
            typeof(WorkspaceGridCanvas),
            new FrameworkPropertyMetadata(400.0, OnRenderPropertyChanged),
            IsValidPositiveFiniteNumber);

    public static readonly DependencyProperty WorkspaceHeightProperty =
        DependencyProperty.Register(
            nameof(WorkspaceHeight),
            typeof(double),
            typeof(WorkspaceGridCanvas),
            new FrameworkPropertyMetadata(300.0, OnRenderPropertyChanged),
            IsValidPositiveFiniteNumber);

    /// <summary>
    /// Holds the committed items. The laser preview and selection adorner data are also read from
    /// this snapshot during paint. The CLR setter turns null into Empty, and OnPaintSurface guards
    /// against null again.
    /// </summary>
    public static readonly DependencyProperty ItemsSnapshotProperty =
        DependencyProperty.Register(
            nameof(ItemsSnapshot),
            typeof(WorkspaceRenderSnapshot),
            typeof(WorkspaceGridCanvas),
            new FrameworkPropertyMetadata(WorkspaceRenderSnapshot.Empty, OnRenderPropertyChanged));

    /// <summary>
    /// Items in this snapshot are drawn after ItemsSnapshot, so they sit on top. They are also
    /// exempt from the EngraveFill skip that SimplifiedRendering applies to committed items.
    /// </summary>
    public static readonly DependencyProperty InteractiveItemsSnapshotProperty =
        DependencyProperty.Register(
            nameof(InteractiveItemsSnapshot),
            typeof(WorkspaceRenderSnapshot),
            typeof(WorkspaceGridCanvas),
            new FrameworkPropertyMetadata(WorkspaceRenderSnapshot.Empty, OnRenderPropertyChanged));

    /// <summary>
    /// Switches ApplyThemePaints between the dark colour set and the Light* set. Configured hex
    /// colours still override the theme.
    /// </summary>
    public static readonly DependencyProperty IsLightThemeProperty =
        DependencyProperty.Register(
            nameof(IsLightTheme),
            typeof(bool),
            typeof(WorkspaceGridCanvas),
            new FrameworkPropertyMetadata(false, OnRenderPropertyChanged));

    /// <summary>
    /// Multiplies item stroke widths in GetWorkspaceItemStrokeWidth. Validation accepts 0.5 to 2.5.
    /// The setter clamps into that range first, so out-of-range input is clamped rather than
    /// rejected with an exception.
    /// </summary>
    public static readonly DependencyProperty LineThicknessScaleProperty =
        DependencyProperty.Register(
            nameof(LineThicknessScale),
            typeof(double),
            typeof(WorkspaceGridCanvas),
            new FrameworkPropertyMetadata(1.0, OnRenderPropertyChanged),
            IsValidLineThicknessScale);

    /// <summary>
    /// Scales the text size, padding, height and corner radius of the rounded overlay labels. The
    /// accepted range is 0.75 to 1.75, and the setter clamps into it.
    /// </summary>
    public static readonly DependencyProperty OverlayLabelScaleProperty =
        DependencyProperty.Register(
            nameof(OverlayLabelScale),
            typeof(double),
            typeof(WorkspaceGridCanvas),
            new FrameworkPropertyMetadata(1.0, OnRenderPropertyChanged),
            IsValidOverlayLabelScale);

    /// <summary>
    /// Turns off only the text labels of the creation guide. The guide lines and the marker still
    /// draw.
    /// </summary>
    public static readonly DependencyProperty ShowCreationProjectionLabelsProperty =
        DependencyProperty.Register(
            nameof(ShowCreationProjectionLabels),
            typeof(bool),
            typeof(WorkspaceGridCanvas),
            new FrameworkPropertyMetadata(true, OnRenderPropertyChanged));

    /// <summary>
    /// Controls the labels of both the point-move target and the machine-position marker. The
    /// markers themselves always draw.
    /// </summary>
    public static readonly DependencyProperty ShowPointMoveLabelsProperty =
        DependencyProperty.Register(
            nameof(ShowPointMoveLabels),
            typeof(bool),
            typeof(WorkspaceGridCanvas),
            new FrameworkPropertyMetadata(true, OnRenderPropertyChanged));

    /// <summary>
    /// Chooses bitmap filtering for project images. Through GetCameraPreviewFilterQuality it also
    /// sets the filtering of the camera frame.
    /// </summary>
    public static readonly DependencyProperty RasterPreviewQualityProperty =
        DependencyProperty.Register(
            nameof(RasterPreviewQuality),
            typeof(WorkspaceRasterPreviewQuality),
            typeof(WorkspaceGridCanvas),
            new FrameworkPropertyMetadata(WorkspaceRasterPreviewQuality.Balanced, OnRenderPropertyChanged));

    /// <summary>
    /// When true, OnPaintSurface skips the camera frame, the camera objects and the laser preview.
    /// Committed EngraveFill items are not drawn, and images show as placeholders.
    /// </summary>
    public static readonly DependencyProperty SimplifiedRenderingProperty =
        DependencyProperty.Register(
            nameof(SimplifiedRendering),
            typeof(bool),
            typeof(WorkspaceGridCanvas),
            new FrameworkPropertyMetadata(false, OnRenderPropertyChanged));

    /// <summary>
    /// A snapshot whose IsVisible is false draws nothing. Otherwise DrawCreationProjectionGuide
    /// draws the start point and, when present, the current point.
    /// </summary>
    public static readonly DependencyProperty CreationGuideProperty =
        DependencyProperty.Register(
            nameof(CreationGuide),
            typeof(WorkspaceCreationGuideSnapshot),
            typeof(WorkspaceGridCanvas),
            new FrameworkPropertyMetadata(WorkspaceCreationGuideSnapshot.Empty, OnRenderPropertyChanged));

    /// <summary>
    /// Fallback grid step, used only when GridStepMm is not finite. Finite values are clamped to
    /// 0.1 to 1000 instead.
    /// </summary>
    private const double DefaultGridStepMm = 10.0;
    private const int DefaultMajorGridEvery = 5;
    /// <summary>
    /// Smallest on-screen spacing between ruler labels. ChooseRulerStepMm divides it by pixels per
    /// world unit to get the minimum step.
    /// </summary>
    private const double RulerMinimumLabelGapPx = 54.0;
    private const float RulerLabelTextSizePx = 11.0f;
    private const float RulerEdgePaddingPx = 6f;
    private const float RulerTickLengthPx = 5f;
    /// <summary>
    /// Half-pixel inset that keeps border lines inside the surface when the workspace extends past
    /// the view.
    /// </summary>
    private const double MachineBorderScreenInsetPx = 0.5;
    /// <summary>
    /// Screen-pixel distance by which InflateSelectionQuad pushes the selection outline and side
    /// handles outward from the selected quad.
    /// </summary>
    private const float SelectionBoundsOuterOffsetPx = 3.0f;
    /// <summary>
    /// These two multipliers apply only while a camera frame is shown. Item strokes grow by 1.40
    /// and selection strokes by 1.35.
    /// </summary>
    private const double CameraOverlayVectorStrokeBoost = 1.40;
    private const float CameraOverlaySelectionStrokeBoost = 1.35f;
    /// <summary>
    /// Dark-theme colours. ApplyThemePaints swaps in the Light* set when IsLightTheme is true, and
    /// configured hex strings then override the area, grid and border colours.
    /// </summary>
    private static readonly SKColor BackgroundColor = new(13, 17, 22);
    private static readonly SKColor MachineAreaColor = new(31, 36, 44);
    private static readonly SKColor MinorGridColor = new(151, 165, 184, 74);
    private static readonly SKColor MajorGridColor = new(173, 187, 206, 132);
    private static readonly SKColor BorderColor = new(190, 207, 232, 235);
    private static readonly SKColor CutColor = new(225, 87, 87, 235);
    private static readonly SKColor EngraveColor = new(82, 174, 255, 235);
    private static readonly SKColor EngraveFillColor = new(192, 132, 252, 235);
    private static readonly SKColor GuideColor = new(81, 220, 134, 210);
    private static readonly SKColor SelectionBoundsColor = new(142, 150, 164, 245);
    private static readonly SKColor SelectionHandleFillColor = new(215, 220, 228, 245);
    private static readonly SKColor SelectionHandleStrokeColor = new(92, 102, 116, 245);
    private static readonly SKColor SelectionConnectorColor = new(174, 181, 195, 210);
    private static readonly SKColor NodeHandleFillColor = new(0, 245, 255, 245);
    private static readonly SKColor ActiveNodeHandleFillColor = new(255, 229, 64, 255);
    private static readonly SKColor SelectedNodeHandleFillColor = new(255, 156, 64, 255);
    private static readonly SKColor NodeHandleStrokeColor = new(255, 255, 255, 245);
    private static readonly SKColor ActiveNodeHandleStrokeColor = new(18, 18, 18, 255);
    private static readonly SKColor BezierHandleLineColor = new(160, 118, 255, 185);
    private static readonly SKColor BezierHandleFillColor = new(180, 142, 255, 235);
    private static readonly SKColor BezierHandleStrokeColor = new(255, 255, 255, 235);
    private static readonly SKColor SelectedBezierSegmentColor = new(255, 205, 72, 245);
    private static readonly SKColor BezierNodeModeMarkerFillColor = new(20, 24, 32, 232);
    private static readonly SKColor BezierNodeModeMarkerStrokeColor = new(255, 255, 255, 215);
    private static readonly SKColor BezierNodeModeMarkerTextColor = new(255, 242, 138, 255);
    /// <summary>
    /// Translucent fill drawn behind items flagged IsFilledTraceArea.
    /// </summary>
    private static readonly SKColor TraceFillColor = new(82, 174, 255, 42);
    private static readonly SKColor ImagePlaceholderFillColor = new(35, 42, 52, 255);
    private static readonly SKColor ImagePlaceholderStrokeColor = new(104, 124, 150, 235);
    private static readonly SKColor ImagePlaceholderTextColor = new(218, 226, 238, 235);
    /// <summary>
    /// Preview colours. Warning red outranks rapid yellow, which outranks the operation colour.
    /// </summary>
    private static readonly SKColor PreviewRapidColor = new(255, 210, 94, 210);
    private static readonly SKColor PreviewWarningColor = new(255, 91, 91, 255);
    private static readonly SKColor PreviewFadeColor = new(10, 14, 20, 132);
    private static readonly SKColor RulerTextColor = new(154, 164, 178, 220);
    private static readonly SKColor RulerTickColor = new(154, 164, 178, 92);
    private static readonly SKColor CreationGuideLineColor = new(126, 191, 255, 108);
    private static readonly SKColor CreationGuideCurrentLineColor = new(255, 215, 116, 132);
    private static readonly SKColor CreationGuideMarkerColor = new(245, 248, 255, 190);
    private static readonly SKColor CreationGuideLabelFillColor = new(17, 22, 28, 185);
    private static readonly SKColor CreationGuideLabelStrokeColor = new(90, 180, 255, 155);
    private static readonly SKColor CreationGuideLabelTextColor = new(255, 255, 255, 255);
    /// <summary>
    /// Light-theme counterparts. Colours without a light variant keep their dark value in both
    /// themes.
    /// </summary>
    private static readonly SKColor LightBackgroundColor = new(226, 231, 237);
    private static readonly SKColor LightMachineAreaColor = new(244, 247, 250);
    private static readonly SKColor LightMinorGridColor = new(118, 131, 148, 68);
    private static readonly SKColor LightMajorGridColor = new(91, 106, 125, 118);
    private static readonly SKColor LightBorderColor = new(78, 94, 113, 210);
    private static readonly SKColor LightSelectionHandleFillColor = new(245, 248, 252, 245);
    private static readonly SKColor LightSelectionHandleStrokeColor = new(84, 98, 118, 245);
    private static readonly SKColor LightSelectionConnectorColor = new(88, 101, 120, 210);
    private static readonly SKColor LightImagePlaceholderFillColor = new(235, 240, 246, 255);
    private static readonly SKColor LightImagePlaceholderStrokeColor = new(120, 137, 158, 235);
    private static readonly SKColor LightImagePlaceholderTextColor = new(45, 55, 68, 235);
    private static readonly SKColor LightPreviewFadeColor = new(240, 244, 248, 132);
    private static readonly SKColor LightRulerTextColor = new(72, 84, 102, 220);
    private static readonly SKColor LightRulerTickColor = new(72, 84, 102, 92);
    private static readonly SKColor LightCreationGuideLineColor = new(28, 112, 205, 105);
    private static readonly SKColor LightCreationGuideCurrentLineColor = new(210, 133, 24, 132);
    private static readonly SKColor LightCreationGuideMarkerColor = new(18, 26, 36, 185);
    /// <summary>
    /// These three light colours alias the dark ones, so overlay labels keep a dark fill and white
    /// text in either theme.
    /// </summary>
    private static readonly SKColor LightCreationGuideLabelFillColor = CreationGuideLabelFillColor;
    private static readonly SKColor LightCreationGuideLabelStrokeColor = CreationGuideLabelStrokeColor;
    private static readonly SKColor LightCreationGuideLabelTextColor = CreationGuideLabelTextColor;
    /// <summary>
    /// Decoded bitmaps keyed by full file path, with case ignored. Each entry owns its bitmap,
    /// which is disposed when the entry is evicted.
    /// </summary>
    private readonly Dictionary<string, CachedRasterImage> _imageCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// DrawWorkspaceItem assigns these dashes to _vectorStrokePaint per item and clears the dash
    /// after each item.
    /// </summary>
    private readonly SKPathEffect _guideDashEffect = SKPathEffect.CreateDash(new[] { 5f, 4f }, 0f);
    private readonly SKPathEffect _constructionDashEffect = SKPathEffect.CreateDash(new[] { 6f, 4f }, 0f);
    /// <summary>
    /// Paints are created once and mutated by the draw methods. A colour, width or text size set by
    /// one call stays until another call sets it, so each draw method sets what it relies on before
    /// drawing.
    /// </summary>
    private readonly SKPaint _backgroundPaint = new()
    {
        Color = BackgroundColor,
        Style = SKPaintStyle.Fill,
        IsAntialias = false
    };
    private readonly SKPaint _machineAreaPaint = new()
    {
        Color = MachineAreaColor,
        Style = SKPaintStyle.Fill,
        IsAntialias = false
    };
    /// <summary>
    /// Grid, border and ruler tick paints draw without antialiasing. Together with PixelCenter this
    /// puts 1-pixel lines exactly on pixel rows and columns.
    /// </summary>
    private readonly SKPaint _minorGridPaint = new()
    {
        Color = MinorGridColor,
        StrokeWidth = 1f,
        Style = SKPaintStyle.Stroke,
        IsAntialias = false
    };
    private readonly SKPaint _majorGridPaint = new()
    {
        Color = MajorGridColor,
        StrokeWidth = 1f,
        Style = SKPaintStyle.Stroke,
        IsAntialias = false
    };
    private readonly SKPaint _borderPaint = new()
    {
        Color = BorderColor,
        StrokeWidth = 1f,
        Style = SKPaintStyle.Stroke,
        IsAntialias = false
    };
    private readonly SKPaint _rulerTextPaint = new()
    {
        Color = RulerTextColor,
        TextSize = RulerLabelTextSizePx,
        Style = SKPaintStyle.Fill,
        IsAntialias = true,
        TextAlign = SKTextAlign.Center,
        Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Normal)
    };
    private readonly SKPaint _rulerTickPaint = new()
    {
        Color = RulerTickColor,
        StrokeWidth = 1f,
        Style = SKPaintStyle.Stroke,
        IsAntialias = false
    };
    /// <summary>
    /// Stroke and text paints for the origin marker and the axis arrows drawn by
    /// DrawWorkspaceOriginAndAxes and DrawAxisArrow.
    /// </summary>
    private readonly SKPaint _workspaceOriginPaint = new()
    {
        Color = new SKColor(255, 184, 77, 245),
        StrokeWidth = 1.6f,
        Style = SKPaintStyle.Stroke,
        StrokeCap = SKStrokeCap.Round,
        IsAntialias = true
    };
    private readonly SKPaint _workspaceOriginTextPaint = new()
    {
        Color = new SKColor(255, 205, 112, 255),
        TextSize = 11f,
        Style = SKPaintStyle.Fill,
        IsAntialias = true,
        Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold)
    };
    /// <summary>
    /// Dashed outline of the inset safety rectangle.
    /// </summary>
    private readonly SKPaint _workspaceSafetyMarginPaint = new()
    {
        Color = new SKColor(255, 196, 70, 190),
        StrokeWidth = 1f,
        Style = SKPaintStyle.Stroke,
        IsAntialias = true,
        PathEffect = SKPathEffect.CreateDash(new[] { 7f, 5f }, 0f)
    };
    /// <summary>
    /// Creation-guide paints. ApplyThemePaints rewrites their colours on every paint, and the
    /// overlay-label methods also rewrite the label fill, stroke and text size.
    /// </summary>
    private readonly SKPaint _creationGuideStartPaint = new()
    {
        Color = CreationGuideLineColor,
        StrokeWidth = 1f,
        Style = SKPaintStyle.Stroke,
        StrokeCap = SKStrokeCap.Round,
        IsAntialias = true,
        PathEffect = SKPathEffect.CreateDash(new[] { 4f, 5f }, 0f)
    };
    private readonly SKPaint _creationGuideCurrentPaint = new()
    {
        Color = CreationGuideCurrentLineColor,
        StrokeWidth = 1f,
        Style = SKPaintStyle.Stroke,
        StrokeCap = SKStrokeCap.Round,
        IsAntialias = true,
        PathEffect = SKPathEffect.CreateDash(new[] { 3f, 4f }, 0f)
    };
    private readonly SKPaint _creationGuideMarkerPaint = new()
    {
        Color = CreationGuideMarkerColor,
        StrokeWidth = 1.2f,
        Style = SKPaintStyle.Stroke,
        IsAntialias = true
    };
    private readonly SKPaint _creationGuideLabelFillPaint = new()
    {
        Color = CreationGuideLabelFillColor,
        Style = SKPaintStyle.Fill,
        IsAntialias = true
    };
    private readonly SKPaint _creationGuideLabelStrokePaint = new()
    {
        Color = CreationGuideLabelStrokeColor,
        StrokeWidth = 0.75f,
        Style = SKPaintStyle.Stroke,
        IsAntialias = true
    };
    private readonly SKPaint _creationGuideLabelTextPaint = new()
    {
        Color = CreationGuideLabelTextColor,
        TextSize = 11.5f,
        Style = SKPaintStyle.Fill,
        IsAntialias = true,
        TextAlign = SKTextAlign.Center,
        Typeface = SKTypeface.FromFamilyName(
            "Segoe UI",
            new SKFontStyle(SKFontStyleWeight.Medium, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright))
    };
    /// <summary>
    /// Shared by every project item. DrawWorkspaceItem sets its colour, width and dash before each
    /// item and clears the dash afterward.
    /// </summary>
    private readonly SKPaint _vectorStrokePaint = new()
    {
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1f,
        StrokeCap = SKStrokeCap.Round,
        StrokeJoin = SKStrokeJoin.Round,
        IsAntialias = true
    };
    private readonly SKPaint _vectorFillPaint = new()
    {
        Style = SKPaintStyle.Fill,
        IsAntialias = true
    };
    /// <summary>
    /// Used only when a text item has no outline paths and is drawn with this font instead.
    /// </summary>
    private readonly SKPaint _textPaint = new()
    {
        Style = SKPaintStyle.Fill,
        IsAntialias = true,
        Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold)
    };
    private readonly SKPaint _bezierNodeModeMarkerFillPaint = new()
    {
        Color = BezierNodeModeMarkerFillColor,
        Style = SKPaintStyle.Fill,
        IsAntialias = true
    };
    private readonly SKPaint _bezierNodeModeMarkerStrokePaint = new()
    {
        Color = BezierNodeModeMarkerStrokeColor,
        StrokeWidth = 1f,
        Style = SKPaintStyle.Stroke,
        IsAntialias = true
    };
    private readonly SKPaint _bezierNodeModeMarkerTextPaint = new()
    {
        Color = BezierNodeModeMarkerTextColor,
        Style = SKPaintStyle.Fill,
        IsAntialias = true,
        TextAlign = SKTextAlign.Center,
        Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold)
    };
    /// <summary>
    /// FilterQuality is overwritten before each bitmap draw from RasterPreviewQuality.
    /// </summary>
    private readonly SKPaint _imagePaint = new()
    {
        IsAntialias = true,
        FilterQuality = SKFilterQuality.Medium
    };
    /// <summary>
    /// Guards _cameraOverlayBitmap and _cameraOverlayOpacity between the overlay setters and
    /// DrawCameraOverlay, so a bitmap cannot be disposed while it is being drawn.
    /// </summary>
    private readonly object _cameraOverlaySync = new();
    /// <summary>
    /// Its colour is set to white with the overlay opacity as alpha on each draw, so the paint acts
    /// as a uniform transparency for the camera frame.
    /// </summary>
    private readonly SKPaint _cameraOverlayPaint = new()
    {
        IsAntialias = true,
        FilterQuality = SKFilterQuality.High,
        BlendMode = SKBlendMode.SrcOver
    };
    /// <summary>
    /// Camera-object paints. DrawCameraVisionObjects recolours them per object by selection and
    /// hover state.
    /// </summary>
    private readonly SKPaint _cameraVisionFillPaint = new()
    {
        Color = new SKColor(20, 184, 166, 32),
        Style = SKPaintStyle.Fill,
        IsAntialias = true
    };
    private readonly SKPaint _cameraVisionStrokePaint = new()
    {
        Color = new SKColor(45, 212, 191, 238),
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1.8f,
        StrokeJoin = SKStrokeJoin.Round,
        IsAntialias = true
    };
    private readonly SKPaint _cameraVisionCenterPaint = new()
    {
        Color = new SKColor(240, 253, 250, 250),
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1.4f,
        IsAntialias = true
    };
    private readonly SKPaint _cameraVisionBadgeFillPaint = new()
    {
        Color = new SKColor(10, 45, 48, 235),
        Style = SKPaintStyle.Fill,
        IsAntialias = true
    };
    private readonly SKPaint _cameraVisionBadgeTextPaint = new()
    {
        Color = new SKColor(240, 253, 250, 255),
        Style = SKPaintStyle.Fill,
        TextSize = 11f,
        TextAlign = SKTextAlign.Center,
        Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold),
        IsAntialias = true
    };
    /// <summary>
    /// Colours are overwritten on each draw from the pending flag in DrawPointMoveOverlay.
    /// </summary>
    private readonly SKPaint _pointMoveLinePaint = new()
    {
        Color = new SKColor(255, 196, 70, 225),
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1.5f,
        StrokeCap = SKStrokeCap.Round,
        PathEffect = SKPathEffect.CreateDash(new[] { 7f, 5f }, 0f),
        IsAntialias = true
    };
    private readonly SKPaint _pointMoveTargetPaint = new()
    {
        Color = new SKColor(255, 215, 92, 255),
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 2f,
        IsAntialias = true
    };
    /// <summary>
    /// Colours are overwritten on each draw from the machine state string.
    /// </summary>
    private readonly SKPaint _machinePositionStrokePaint = new()
    {
        Color = new SKColor(34, 211, 238, 255),
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 2.2f,
        StrokeCap = SKStrokeCap.Round,
        IsAntialias = true
    };
    private readonly SKPaint _machinePositionFillPaint = new()
    {
        Color = new SKColor(34, 211, 238, 255),
        Style = SKPaintStyle.Fill,
        IsAntialias = true
    };
    /// <summary>
    /// ApplyThemePaints sets these colours per theme, but DrawImagePlaceholder and DrawImageItem
    /// reset the stroke colour before drawing.
    /// </summary>
    private readonly SKPaint _imagePlaceholderFillPaint = new()
    {
        Color = ImagePlaceholderFillColor,
        Style = SKPaintStyle.Fill,
        IsAntialias = false
    };
    private readonly SKPaint _imagePlaceholderStrokePaint = new()
    {
        Color = ImagePlaceholderStrokeColor,
        StrokeWidth = 1f,
        Style = SKPaintStyle.Stroke,
        IsAntialias = true
    };
    private readonly SKPaint _imagePlaceholderTextPaint = new()
    {
        Color = ImagePlaceholderTextColor,
        Style = SKPaintStyle.Fill,
        IsAntialias = true,
        TextAlign = SKTextAlign.Left,
        Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold)
    };
    /// <summary>
    /// Stroke width is reset on each adorner draw and boosted while a camera frame is visible.
    /// </summary>
    private readonly SKPaint _selectionLinePaint = new()
    {
        Color = SelectionBoundsColor,
        StrokeWidth = 1.15f,
        Style = SKPaintStyle.Stroke,
        StrokeCap = SKStrokeCap.Butt,
        StrokeJoin = SKStrokeJoin.Round,
        IsAntialias = true,
        PathEffect = SKPathEffect.CreateDash(new[] { 6f, 4f }, 0f)
    };
    private readonly SKPaint _selectionConnectorPaint = new()
    {
        Color = SelectionConnectorColor,
        StrokeWidth = 1f,
        Style = SKPaintStyle.Stroke,
        StrokeCap = SKStrokeCap.Round,
        IsAntialias = true,
        PathEffect = SKPathEffect.CreateDash(new[] { 4f, 4f }, 0f)
    };
    private readonly SKPaint _selectionHandleFillPaint = new()
    {
        Color = SelectionHandleFillColor,
        Style = SKPaintStyle.Fill,
        IsAntialias = true
    };
    private readonly SKPaint _selectionHandleStrokePaint = new()
    {
        Color = SelectionHandleStrokeColor,
        StrokeWidth = 1f,
        Style = SKPaintStyle.Stroke,
        IsAntialias = true
    };
    private readonly SKPaint _selectionHandleIconPaint = new()
    {
        Color = SelectionHandleStrokeColor,
        StrokeWidth = 1.35f,
        Style = SKPaintStyle.Stroke,
        StrokeCap = SKStrokeCap.Round,
        StrokeJoin = SKStrokeJoin.Round,
        IsAntialias = true
    };
    /// <summary>
    /// Fill and stroke colours are set per node before each circle is drawn.
    /// </summary>
    private readonly SKPaint _nodeFillPaint = new()
    {
        Style = SKPaintStyle.Fill,
        IsAntialias = true
    };
    private readonly SKPaint _nodeStrokePaint = new()
    {
        StrokeWidth = 1f,
        Style = SKPaintStyle.Stroke,
        IsAntialias = true
    };
    private readonly SKPaint _bezierHandleLinePaint = new()
    {
        Color = BezierHandleLineColor,
        StrokeWidth = 1f,
        Style = SKPaintStyle.Stroke,
        StrokeCap = SKStrokeCap.Round,
        IsAntialias = true,
        PathEffect = SKPathEffect.CreateDash(new[] { 4f, 3f }, 0f)
    };
    private readonly SKPaint _bezierHandleFillPaint = new()
    {
        Color = BezierHandleFillColor,
        Style = SKPaintStyle.Fill,
        IsAntialias = true
    };
    private readonly SKPaint _bezierHandleStrokePaint = new()
    {
        Color = BezierHandleStrokeColor,
        StrokeWidth = 1f,
        Style = SKPaintStyle.Stroke,
        IsAntialias = true
    };
    private readonly SKPaint _selectedBezierSegmentPaint = new()
    {
        Color = SelectedBezierSegmentColor,
        StrokeWidth = 3f,
        Style = SKPaintStyle.Stroke,
        StrokeCap = SKStrokeCap.Round,
        StrokeJoin = SKStrokeJoin.Round,
        IsAntialias = true
    };
    /// <summary>
    /// Widths are set per frame in world units, because laser preview geometry is drawn under the
    /// world-to-pixel canvas transform.
    /// </summary>
    private readonly SKPaint _laserPreviewStrokePaint = new()
    {
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1.4f,
        StrokeCap = SKStrokeCap.Round,
        StrokeJoin = SKStrokeJoin.Round,
        IsAntialias = true
    };
    private readonly SKPaint _laserPreviewRapidPaint = new()
    {
        Color = PreviewRapidColor,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1f,
        StrokeCap = SKStrokeCap.Round,
        StrokeJoin = SKStrokeJoin.Round,
        IsAntialias = true,
        PathEffect = SKPathEffect.CreateDash(new[] { 6f, 5f }, 0f)
    };
    private readonly SKPaint _laserPreviewFadePaint = new()
    {
        Color = PreviewFadeColor,
        Style = SKPaintStyle.Fill,
        IsAntialias = false
    };
    /// <summary>
    /// Also fills the warning triangle, so its colour is set on every use.
    /// </summary>
    private readonly SKPaint _laserPreviewArrowPaint = new()
    {
        Style = SKPaintStyle.Fill,
        IsAntialias = true
    };
    /// <summary>
    /// Fills the order badge and the coloured frame of cut-role tags. The colour is set per path.
    /// </summary>
    private readonly SKPaint _laserPreviewOrderFillPaint = new()
    {
        Style = SKPaintStyle.Fill,
        IsAntialias = true
    };
    private readonly SKPaint _laserPreviewOrderStrokePaint = new()
    {
        Color = new SKColor(12, 16, 22, 235),
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 0.9f,
        IsAntialias = true
    };
    private readonly SKPaint _laserPreviewOrderTextPaint = new()
    {
        Color = new SKColor(255, 255, 255, 245),
        Style = SKPaintStyle.Fill,
        IsAntialias = true,
        TextAlign = SKTextAlign.Center,
        Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold)
    };
    private readonly SKPaint _laserPreviewRoleLabelFillPaint = new()
    {
        Color = new SKColor(12, 16, 22, 210),
        Style = SKPaintStyle.Fill,
        IsAntialias = true
    };
    private readonly SKPaint _laserPreviewRoleLabelTextPaint = new()
    {
        Color = new SKColor(245, 248, 255, 245),
        Style = SKPaintStyle.Fill,
        IsAntialias = true,
        TextAlign = SKTextAlign.Center,
        Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold)
    };
    /// <summary>
    /// Mirrors whether a camera bitmap is set. It is volatile so HasVisibleCameraOverlay can read
    /// it during paint without taking the lock.
    /// </summary>
    private volatile bool _cameraOverlayVisible;

    public WorkspaceGridCanvas()
    {
        // Hit testing is off, so mouse input reaches the elements beneath this canvas.
        IsHitTestVisible = false;
        ClipToBounds = false;
        // Layout rounding and pixel snapping keep the surface aligned to whole device pixels,
        // which PixelCenter relies on for crisp lines.
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
    }

    public double ViewScale
    {
        get => (double)GetValue(ViewScaleProperty);
        // CoercePositive replaces invalid values with 1.0 before SetValue, whose validation
        // callback would otherwise throw.
        set => SetValue(ViewScaleProperty, CoercePositive(value, 1.0));
    }

    public double ViewOffsetX
    {
        get => (double)GetValue(ViewOffsetXProperty);
        // A non-finite offset becomes 0.0 here instead of failing validation.
        set => SetValue(ViewOffsetXProperty, CoerceFinite(value, 0.0));
    }

    public double ViewOffsetY
    {
        get => (double)GetValue(ViewOffsetYProperty);
        set => SetValue(ViewOffsetYProperty, CoerceFinite(value, 0.0));
    }

    public double WorkspaceWidth
    {
        get => (double)GetValue(WorkspaceWidthProperty);
        // The fallbacks 400 and 300 below match the property defaults and the OnPaintSurface
        // fallbacks.
        set => SetValue(WorkspaceWidthProperty, CoercePositive(value, 400.0));
    }

    public double WorkspaceHeight
    {
        get => (double)GetValue(WorkspaceHeightProperty);
        set => SetValue(WorkspaceHeightProperty, CoercePositive(value, 300.0));
    }

    public WorkspaceRenderSnapshot ItemsSnapshot
    {
        get => (WorkspaceRenderSnapshot)GetValue(ItemsSnapshotProperty);
        // Null becomes Empty, so paint code can read Items without a null check.
        set => SetValue(ItemsSnapshotProperty, value ?? WorkspaceRenderSnapshot.Empty);
    }

    public WorkspaceRenderSnapshot InteractiveItemsSnapshot
    {
        get => (WorkspaceRenderSnapshot)GetValue(InteractiveItemsSnapshotProperty);
        set => SetValue(InteractiveItemsSnapshotProperty, value ?? WorkspaceRenderSnapshot.Empty);
    }

    public bool IsLightTheme
    {
        get => (bool)GetValue(IsLightThemeProperty);
        set => SetValue(IsLightThemeProperty, value);
    }

    public double LineThicknessScale
    {
        get => (double)GetValue(LineThicknessScaleProperty);
        // Clamped to 0.5 to 2.5 before validation, and NaN becomes 1.0.
        set => SetValue(LineThicknessScaleProperty, CoerceLineThicknessScale(value));
    }

    public double OverlayLabelScale
    {
        get => (double)GetValue(OverlayLabelScaleProperty);
        // Clamped to 0.75 to 1.75 before validation, and NaN becomes 1.0.
        set => SetValue(OverlayLabelScaleProperty, CoerceOverlayLabelScale(value));
    }

    public bool ShowCreationProjectionLabels
    {
        get => (bool)GetValue(ShowCreationProjectionLabelsProperty);
        set => SetValue(ShowCreationProjectionLabelsProperty, value);
    }

    public bool ShowPointMoveLabels
    {
        get => (bool)GetValue(ShowPointMoveLabelsProperty);
        set => SetValue(ShowPointMoveLabelsProperty, value);
    }

    public WorkspaceRasterPreviewQuality RasterPreviewQuality
    {
        get => (WorkspaceRasterPreviewQuality)GetValue(RasterPreviewQualityProperty);
        set => SetValue(RasterPreviewQualityProperty, value);
    }

    public bool SimplifiedRendering
    {
        get => (bool)GetValue(SimplifiedRenderingProperty);
        set => SetValue(SimplifiedRenderingProperty, value);
    }

    public WorkspaceCreationGuideSnapshot CreationGuide
    {
        get => (WorkspaceCreationGuideSnapshot)GetValue(CreationGuideProperty);
        set => SetValue(CreationGuideProperty, value ?? WorkspaceCreationGuideSnapshot.Empty);
    }

    /// <summary>
    /// The plain properties from here down do not invalidate the view when set. A new value shows
    /// on the next paint, when ApplyThemePaints and the draw methods read it.
    /// </summary>
    public bool ShowWorkspaceGrid { get; set; } = true;

    public bool ShowMinorGrid { get; set; } = true;

    public bool ShowMajorGrid { get; set; } = true;

    /// <summary>
    /// Clamped to 0.1 to 1000 when drawing. A non-finite value uses DefaultGridStepMm.
    /// </summary>
    public double GridStepMm { get; set; } = DefaultGridStepMm;

    /// <summary>
    /// Lines draws full grid lines. Dots draws circles at intersections, and any other style draws
    /// small crosses.
    /// </summary>
    public WorkspaceGridVisualStyle GridVisualStyle { get; set; } = WorkspaceGridVisualStyle.Lines;

    /// <summary>
    /// When true, GetAdaptiveGridStride skips grid indices until marks are at least 7 screen pixels
    /// apart.
    /// </summary>
    public bool AdaptiveGridDensity { get; set; }

    public WorkspaceRulerSides RulerSides { get; set; }

    public bool ShowMachineOrigin { get; set; }

    public bool ShowMachineAxes { get; set; }

    /// <summary>
    /// Clamped to 0 through 3 where it is used in DrawWorkspaceOriginAndAxes.
    /// </summary>
    public int MachineOriginIndex { get; set; }

    /// <summary>
    /// Clamped to 2 through 100 when drawing. A grid index divisible by it is drawn with the major
    /// paint.
    /// </summary>
    public int MajorGridEvery { get; set; } = DefaultMajorGridEvery;

    /// <summary>
    /// Multiplies the alpha of the grid colour, clamped to 0 to 1. For example, the dark minor
    /// alpha 74 at opacity 0.5 becomes 37.
    /// </summary>
    public double MinorGridOpacity { get; set; } = 1.0;

    public double MajorGridOpacity { get; set; } = 1.0;

    public bool ShowMachineBorder { get; set; } = true;

    /// <summary>
    /// Border stroke width in pixels, clamped to 0.5 through 4.
    /// </summary>
    public double MachineBorderThickness { get; set; } = 1.0;

    public bool ShadeOutsideMachineArea { get; set; } = true;

    /// <summary>
    /// Blend factor from the machine-area colour toward the outside colour, clamped to 0 to 1. At 0
    /// the outside matches the machine area.
    /// </summary>
    public double OutsideAreaShadeIntensity { get; set; } = 1.0;

    /// <summary>
    /// Hex colours take 6 or 8 digits with an optional leading '#'. Anything else falls back to the
    /// theme colour, as ParseConfiguredColor shows.
    /// </summary>
    public string MachineAreaColorHex { get; set; } = string.Empty;

    public string OutsideAreaColorHex { get; set; } = string.Empty;

    public string MinorGridColorHex { get; set; } = string.Empty;

    public string MajorGridColorHex { get; set; } = string.Empty;

    public string MachineBorderColorHex { get; set; } = string.Empty;

    public bool ShowRulerNumbers { get; set; } = true;

    public bool ShowRulerTicks { get; set; } = true;

    /// <summary>
    /// Multiplies the 11 px ruler text size, clamped to 0.7 through 1.8.
    /// </summary>
    public double RulerTextScale { get; set; } = 1.0;

    /// <summary>
    /// Inset of the dashed safety rectangle in world units. It is clamped to half the smaller
    /// workspace side.
    /// </summary>
    public double SafetyMarginMm { get; set; } = 5.0;

    public bool ShowSafetyMargin { get; set; }

    public void SetCameraOverlay(SKBitmap bitmap, double opacity)
    {
        // The canvas takes ownership of the bitmap. An empty bitmap is disposed before the
        // exception, and a replaced bitmap is disposed under the lock. The caller must not use or
        // dispose a bitmap after passing it.
        ArgumentNullException.ThrowIfNull(bitmap);
        if (bitmap.Width <= 0 || bitmap.Height <= 0)
        {
            bitmap.Dispose();
            throw new ArgumentException("Overlay fotocamera vuoto.", nameof(bitmap));
        }

        lock (_cameraOverlaySync)
        {
            var previous = _cameraOverlayBitmap;
            _cameraOverlayBitmap = bitmap;
            // Non-finite opacity uses the 0.82 default. Otherwise it is clamped, so 0.05 becomes
            // 0.10 and 2 becomes 1.0.
            _cameraOverlayOpacity = double.IsFinite(opacity) ? Math.Clamp(opacity, 0.10, 1.0) : 0.82;
            _cameraOverlayVisible = true;
            // The old bitmap is disposed inside the lock. DrawCameraOverlay holds the same lock,
            // so it never draws a bitmap that is being disposed.
            previous?.Dispose();
        }

        // The redraw is requested after the lock is released.
        InvalidateVisual();
    }

    public void SetCameraOverlayOpacity(double opacity)
    {
        lock (_cameraOverlaySync)
        {
            // Same clamp as SetCameraOverlay. Only the opacity changes, and the current frame
            // stays.
            _cameraOverlayOpacity = double.IsFinite(opacity) ? Math.Clamp(opacity, 0.10, 1.0) : 0.82;
        }

        InvalidateVisual();
    }

    public void ClearCameraOverlay()
    {
        lock (_cameraOverlaySync)
        {
            // Disposes the owned frame and clears the visibility flag that the stroke boosts
            // depend on.
            _cameraOverlayBitmap?.Dispose();
            _cameraOverlayBitmap = null;
            _cameraOverlayVisible = false;
        }

        InvalidateVisual();
    }

    /// <summary>
    /// The frame currently shown, owned by this canvas. It is read and replaced only under
    /// _cameraOverlaySync.
    /// </summary>
    private SKBitmap? _cameraOverlayBitmap;
    private double _cameraOverlayOpacity = 0.82;
    /// <summary>
    /// Detected camera objects. Contours, holes, centres and anchors are in world units and are
    /// mapped per point during paint.
    /// </summary>
    private IReadOnlyList<CameraVisionObject> _cameraVisionObjects = Array.Empty<CameraVisionObject>();
    /// <summary>
    /// Compared with CameraVisionObject.Number to choose the highlight colours.
    /// </summary>
    private int? _cameraVisionHoveredNumber;
    private int? _cameraVisionSelectedNumber;
    /// <summary>
    /// The canvas points are in world units and are mapped to pixels when drawn.
    /// _pointMoveTargetMachine is only printed in the label.
    /// </summary>
    private Point? _pointMoveFromCanvas;
    private Point? _pointMoveTargetCanvas;
    private Point? _pointMoveTargetMachine;
    private bool _pointMovePending;
    /// <summary>
    /// Same split for the laser marker: the canvas point positions the marker, and the machine
    /// point is printed.
    /// </summary>
    private Point? _machinePositionCanvas;
    private Point? _machinePositionMachine;
    private string _machinePositionState = string.Empty;
    internal void SetCameraVisionObjects(
        IReadOnlyList<CameraVisionObject>? objects,
        int? hoveredNumber = null,
        int? selectedNumber = null)
    {
        // ToArray copies the list, so later changes to the caller's list do not change what is
        // drawn. Null becomes an empty array.
        _cameraVisionObjects = objects?.ToArray() ?? Array.Empty<CameraVisionObject>();
        _cameraVisionHoveredNumber = hoveredNumber;
        _cameraVisionSelectedNumber = selectedNumber;
        InvalidateVisual();
    }

    internal void UpdateCameraVisionHighlight(int? hoveredNumber, int? selectedNumber)
    {
        // Skips the redraw when neither number changed, so repeated hover events with the same
        // object cost nothing.
        if (_cameraVisionHoveredNumber == hoveredNumber && _cameraVisionSelectedNumber == selectedNumber)
        {
            return;
        }

        _cameraVisionHoveredNumber = hoveredNumber;
        _cameraVisionSelectedNumber = selectedNumber;
        InvalidateVisual();
    }

    internal void SetPointMoveOverlay(Point? fromCanvas, Point? targetCanvas, Point? targetMachine, bool pending)
    {
        // Nothing is drawn unless both target points are set. fromCanvas only adds the dashed
        // line, and pending switches to the orange colour and prefix.
        _pointMoveFromCanvas = fromCanvas;
        _pointMoveTargetCanvas = targetCanvas;
        _pointMoveTargetMachine = targetMachine;
        _pointMovePending = pending;
        InvalidateVisual();
    }

    internal void ClearPointMoveOverlay()
    {
        _pointMoveFromCanvas = null;
        _pointMoveTargetCanvas = null;
        _pointMoveTargetMachine = null;
        _pointMovePending = false;
        InvalidateVisual();
    }
    internal void SetMachinePositionOverlay(Point canvasPoint, Point machinePoint, string machineState)
    {
        _machinePositionCanvas = canvasPoint;
        _machinePositionMachine = machinePoint;
        // The state is trimmed so the prefix tests in DrawMachinePositionOverlay match even with
        // leading spaces.
        _machinePositionState = (machineState ?? string.Empty).Trim();
        InvalidateVisual();
    }

    internal void ClearMachinePositionOverlay()
    {
        // Skips the redraw when no marker is set.
        if (_machinePositionCanvas is null && _machinePositionMachine is null)
        {
            return;
        }

        _machinePositionCanvas = null;
        _machinePositionMachine = null;
        _machinePositionState = string.Empty;
        InvalidateVisual();
    }
    private void ApplyThemePaints()
    {
        // Runs at the start of every paint, which is how theme changes and plain configuration
        // properties take effect. It picks the theme base colours, writes them into the shared
        // paints, and then lets configured hex strings override several of them.
        SKColor background;
        SKColor machineArea;
        SKColor minorGrid;
        SKColor majorGrid;
        SKColor border;
        SKColor rulerText;
        SKColor rulerTick;

        if (IsLightTheme)
        {
            background = LightBackgroundColor;
            machineArea = LightMachineAreaColor;
            minorGrid = LightMinorGridColor;
            majorGrid = LightMajorGridColor;
            border = LightBorderColor;
            rulerText = LightRulerTextColor;
            rulerTick = LightRulerTickColor;
            _creationGuideStartPaint.Color = LightCreationGuideLineColor;
            _creationGuideCurrentPaint.Color = LightCreationGuideCurrentLineColor;
            _creationGuideMarkerPaint.Color = LightCreationGuideMarkerColor;
            _creationGuideLabelFillPaint.Color = LightCreationGuideLabelFillColor;
            _creationGuideLabelStrokePaint.Color = LightCreationGuideLabelStrokeColor;
            _creationGuideLabelTextPaint.Color = LightCreationGuideLabelTextColor;
            _selectionHandleFillPaint.Color = LightSelectionHandleFillColor;
            _selectionHandleStrokePaint.Color = LightSelectionHandleStrokeColor;
            _selectionHandleIconPaint.Color = LightSelectionHandleStrokeColor;
            _selectionConnectorPaint.Color = LightSelectionConnectorColor;
            _imagePlaceholderFillPaint.Color = LightImagePlaceholderFillColor;
            _imagePlaceholderStrokePaint.Color = LightImagePlaceholderStrokeColor;
            _imagePlaceholderTextPaint.Color = LightImagePlaceholderTextColor;
            _laserPreviewFadePaint.Color = LightPreviewFadeColor;
        }
        else
        {
            background = BackgroundColor;
            machineArea = MachineAreaColor;
            minorGrid = MinorGridColor;
            majorGrid = MajorGridColor;
            border = BorderColor;
            rulerText = RulerTextColor;
            rulerTick = RulerTickColor;
            _creationGuideStartPaint.Color = CreationGuideLineColor;
            _creationGuideCurrentPaint.Color = CreationGuideCurrentLineColor;
            _creationGuideMarkerPaint.Color = CreationGuideMarkerColor;
            _creationGuideLabelFillPaint.Color = CreationGuideLabelFillColor;
            _creationGuideLabelStrokePaint.Color = CreationGuideLabelStrokeColor;
            _creationGuideLabelTextPaint.Color = CreationGuideLabelTextColor;
            _selectionHandleFillPaint.Color = SelectionHandleFillColor;
            _selectionHandleStrokePaint.Color = SelectionHandleStrokeColor;
            _selectionHandleIconPaint.Color = SelectionHandleStrokeColor;
            _selectionConnectorPaint.Color = SelectionConnectorColor;
            _imagePlaceholderFillPaint.Color = ImagePlaceholderFillColor;
            _imagePlaceholderStrokePaint.Color = ImagePlaceholderStrokeColor;
            _imagePlaceholderTextPaint.Color = ImagePlaceholderTextColor;
            _laserPreviewFadePaint.Color = PreviewFadeColor;
        }

        // The configured area colours fall back to the theme colours when they are empty or cannot
        // be parsed.
        var configuredMachineArea = ParseConfiguredColor(MachineAreaColorHex, machineArea);
        var outsideColor = ParseConfiguredColor(OutsideAreaColorHex, background);
        var shadeAmount = Math.Clamp(OutsideAreaShadeIntensity, 0, 1);
        _machineAreaPaint.Color = configuredMachineArea;
        // The outside colour blends from the machine area toward the outside colour. With the dark
        // defaults and intensity 0.5, the red channel goes from 31 toward 13, giving 22. When
        // shading is off, the outside matches the machine area exactly.
        _backgroundPaint.Color = ShadeOutsideMachineArea
            ? BlendColors(configuredMachineArea, outsideColor, shadeAmount)
            : configuredMachineArea;

        // The hex override replaces the colour. The opacity property then scales its alpha.
        _minorGridPaint.Color = WithOpacity(
            ParseConfiguredColor(MinorGridColorHex, minorGrid),
            MinorGridOpacity);
        _majorGridPaint.Color = WithOpacity(
            ParseConfiguredColor(MajorGridColorHex, majorGrid),
            MajorGridOpacity);
        _borderPaint.Color = ParseConfiguredColor(MachineBorderColorHex, border);
        // Width is clamped so that a 0 or a huge value still gives a visible line of 0.5 to 4 px.
        _borderPaint.StrokeWidth = (float)Math.Clamp(MachineBorderThickness, 0.5, 4);
        _rulerTextPaint.Color = rulerText;
        _rulerTickPaint.Color = rulerTick;
    }

    protected override void OnPaintSurface(SkiaSharp.Views.Desktop.SKPaintSurfaceEventArgs e)
    {
        base.OnPaintSurface(e);

        var canvas = e.Surface.Canvas;
        var imageInfo = e.Info;
        // Paints are applied before clearing, because the clear colour comes from
        // _backgroundPaint.
        ApplyThemePaints();

        // The surface is cleared before the size checks, so even an unmeasured control shows the
        // background.
        canvas.Clear(_backgroundPaint.Color);

        if (imageInfo.Width <= 0 ||
            imageInfo.Height <= 0 ||
            !IsPositiveFinite(ActualWidth) ||
            !IsPositiveFinite(ActualHeight))
        {
            return;
        }

        // Pixels per DIP is the surface size over the layout size. For example, 1500 px over 1000
        // DIP gives 1.5 at 150% display scaling. A non-finite result falls back to 1.0.
        var pixelsPerDipX = imageInfo.Width / ActualWidth;
        var pixelsPerDipY = imageInfo.Height / ActualHeight;

        if (!IsPositiveFinite(pixelsPerDipX) || !IsPositiveFinite(pixelsPerDipY))
        {
            pixelsPerDipX = 1.0;
            pixelsPerDipY = 1.0;
        }

        // Same fallbacks as the setters, so every value below is finite and the scale is positive.
        var scale = CoercePositive(ViewScale, 1.0);
        var offsetX = CoerceFinite(ViewOffsetX, 0.0);
        var offsetY = CoerceFinite(ViewOffsetY, 0.0);
        var workspaceWidth = CoercePositive(WorkspaceWidth, 400.0);
        var workspaceHeight = CoercePositive(WorkspaceHeight, 300.0);

        // Workspace corners in surface pixels. With offsetX 20, scale 2, width 400 and 1.5 pixels
        // per DIP: left = 20 × 1.5 = 30, right = (20 + 800) × 1.5 = 1230.
        var left = DipToPixel(offsetX, pixelsPerDipX);
        var top = DipToPixel(offsetY, pixelsPerDipY);
        var right = DipToPixel(offsetX + workspaceWidth * scale, pixelsPerDipX);
        var bottom = DipToPixel(offsetY + workspaceHeight * scale, pixelsPerDipY);
        // Min and Max keep left ≤ right and top ≤ bottom for the rectangles below.
        var workspaceLeftPx = Math.Min(left, right);
        var workspaceRightPx = Math.Max(left, right);
        var workspaceTopPx = Math.Min(top, bottom);
        var workspaceBottomPx = Math.Max(top, bottom);
        var workspaceRect = new SKRect(
            (float)workspaceLeftPx,
            (float)workspaceTopPx,
            (float)workspaceRightPx,
            (float)workspaceBottomPx);

        // machineRect is the workspace cut to the surface and is filled as the machine area.
        // workspaceRect keeps the full extent for clipping and the camera frame.
        var machineRect = new SKRect(
            (float)Math.Max(0, workspaceLeftPx),
            (float)Math.Max(0, workspaceTopPx),
            (float)Math.Min(imageInfo.Width, workspaceRightPx),
            (float)Math.Min(imageInfo.Height, workspaceBottomPx));

        // When no part of the workspace is on the surface, painting stops here. Items, overlays,
        // guides, rulers and the selection are not drawn, and only the background shows.
        if (machineRect.Width <= 0 || machineRect.Height <= 0)
        {
            return;
        }

        // Layers from here run back to front: machine area, camera frame, clipped grid, origin and
        // margin, items, camera objects, preview, markers, border, guides, rulers, and the
        // selection last.
        canvas.DrawRect(machineRect, _machineAreaPaint);
        if (!SimplifiedRendering)
        {
            // The frame is stretched over the whole workspaceRect, not just its visible part, so
            // its pixels keep their place in the workspace while panning.
            DrawCameraOverlay(canvas, workspaceRect);
        }
        // The clip keeps the grid, origin arrows and safety margin inside the workspace. Restore
        // removes it before items, which may extend past the workspace.
        canvas.Save();
        canvas.ClipRect(workspaceRect, SKClipOperation.Intersect, antialias: false);
        if (ShowWorkspaceGrid)
        {
            DrawGridLines(
                canvas,
                offsetX,
                offsetY,
                workspaceWidth,
                workspaceHeight,
                scale,
                pixelsPerDipX,
                pixelsPerDipY);
        }

        DrawWorkspaceOriginAndAxes(
            canvas,
            workspaceWidth,
            workspaceHeight,
            offsetX,
            offsetY,
            scale,
            pixelsPerDipX,
            pixelsPerDipY);

        DrawWorkspaceSafetyMargin(
            canvas,
            workspaceWidth,
            workspaceHeight,
            offsetX,
            offsetY,
            scale,
            pixelsPerDipX,
            pixelsPerDipY);

        canvas.Restore();

        // Committed items are drawn first, and the interactive snapshot is drawn over them.
        DrawWorkspaceItems(
            canvas,
            ItemsSnapshot ?? WorkspaceRenderSnapshot.Empty,
            offsetX,
            offsetY,
            scale,
            pixelsPerDipX,
            pixelsPerDipY);
        DrawWorkspaceItems(
            canvas,
            InteractiveItemsSnapshot ?? WorkspaceRenderSnapshot.Empty,
            offsetX,
            offsetY,
            scale,
            pixelsPerDipX,
            pixelsPerDipY,
            interactivePreview: true);

        // Camera objects and the laser preview exist only in full rendering mode.
        if (!SimplifiedRendering)
        {
            DrawCameraVisionObjects(canvas, offsetX, offsetY, scale, pixelsPerDipX, pixelsPerDipY);
            DrawLaserPreview(
                canvas,
                ItemsSnapshot?.LaserPreview ?? WorkspaceLaserPreviewSnapshot.Empty,
                offsetX,
                offsetY,
                scale,
                pixelsPerDipX,
                pixelsPerDipY);
        }

        // The machine-position and point-move markers are drawn over items and the preview but
        // under the border and guides.
        DrawMachinePositionOverlay(
            canvas,
            imageInfo.Width,
            imageInfo.Height,
            offsetX,
            offsetY,
            scale,
            pixelsPerDipX,
            pixelsPerDipY);

        DrawPointMoveOverlay(
            canvas,
            imageInfo.Width,
            imageInfo.Height,
            offsetX,
            offsetY,
            scale,
            pixelsPerDipX,
            pixelsPerDipY);

        // The border is drawn after the items, so content crossing the edge does not hide it.
        if (ShowMachineBorder)
        {
            DrawMachineBorder(canvas, workspaceLeftPx, workspaceTopPx, workspaceRightPx, workspaceBottomPx, imageInfo.Width, imageInfo.Height);
        }

        // Creation guides span the whole surface and are not clipped to the workspace.
        DrawCreationProjectionGuide(
            canvas,
            CreationGuide ?? WorkspaceCreationGuideSnapshot.Empty,
            imageInfo.Width,
            imageInfo.Height,
            offsetX,
            offsetY,
            workspaceHeight,
            scale,
            pixelsPerDipX,
            pixelsPerDipY);

        if (ShowRulerNumbers || ShowRulerTicks)
        {
            DrawWorkspaceRulers(
                canvas,
                imageInfo.Width,
                imageInfo.Height,
                offsetX,
                offsetY,
                workspaceHeight,
                scale,
                pixelsPerDipX,
                pixelsPerDipY);
        }

        // The selection adorner is drawn last, so handles stay on top of every other layer.
        DrawSelectionAdorner(
            canvas,
            ItemsSnapshot?.Selection ?? WorkspaceSelectionAdornerSnapshot.Empty,
            offsetX,
            offsetY,
            scale,
            pixelsPerDipX,
            pixelsPerDipY);
    }

    private void DrawCameraOverlay(SKCanvas canvas, SKRect machineRect)
    {
        // The lock is held while drawing, so a replacement or ClearCameraOverlay cannot dispose
        // the bitmap mid-draw.
        lock (_cameraOverlaySync)
        {
            if (_cameraOverlayBitmap is null || _cameraOverlayBitmap.Width <= 0 || _cameraOverlayBitmap.Height <= 0)
            {
                return;
            }

            // Opacity becomes alpha. The default 0.82 gives round(209.1) = 209.
            var alpha = (byte)Math.Clamp((int)Math.Round(_cameraOverlayOpacity * 255), 0, 255);
            _cameraOverlayPaint.Color = new SKColor(255, 255, 255, alpha);
            // The filter quality is chosen per draw, so a RasterPreviewQuality change applies on
            // the next frame.
            _cameraOverlayPaint.FilterQuality = GetCameraPreviewFilterQuality();
            canvas.DrawBitmap(_cameraOverlayBitmap, machineRect, _cameraOverlayPaint);
        }
    }

    private void DrawCameraVisionObjects(
        SKCanvas canvas,
        double offsetX,
        double offsetY,
        double scale,
        double pixelsPerDipX,
        double pixelsPerDipY)
    {
        // Objects come from SetCameraVisionObjects, and each is mapped point by point into surface
        // pixels.
        if (_cameraVisionObjects.Count == 0)
        {
            return;
        }

        foreach (var item in _cameraVisionObjects)
        {
            // A contour with fewer than three points cannot enclose an area, so it is skipped.
            if (item.ContourMm.Count < 3)
            {
                continue;
            }

            var isHovered = _cameraVisionHoveredNumber == item.Number;
            var isSelected = _cameraVisionSelectedNumber == item.Number;
            // Selected green outranks hovered yellow, which outranks default teal. The same state
            // also chooses the stroke width and fill alpha, 54, 46 or 28.
            var accent = isSelected
                ? new SKColor(74, 222, 128, 255)
                : isHovered
                    ? new SKColor(250, 204, 21, 255)
                    : new SKColor(45, 212, 191, 238);
            _cameraVisionStrokePaint.Color = accent;
            _cameraVisionStrokePaint.StrokeWidth = isSelected || isHovered ? 2.6f : 1.8f;
            _cameraVisionFillPaint.Color = accent.WithAlpha(isSelected ? (byte)54 : isHovered ? (byte)46 : (byte)28);

            // The outer contour and its holes share one path with even-odd fill, so hole areas are
            // left unfilled.
            using var path = new SKPath { FillType = SKPathFillType.EvenOdd };
            for (var index = 0; index < item.ContourMm.Count; index++)
            {
                var point = item.ContourMm[index];
                var x = (float)DipToPixel(offsetX + point.X * scale, pixelsPerDipX);
                var y = (float)DipToPixel(offsetY + point.Y * scale, pixelsPerDipY);
                if (index == 0)
                {
                    path.MoveTo(x, y);
                }
                else
                {
                    path.LineTo(x, y);
                }
            }

            path.Close();
            // Each hole with at least three points becomes a closed subpath. Shorter holes are
            // skipped.
            foreach (var hole in item.Holes)
            {
                if (hole.ContourMm.Count < 3)
                {
                    continue;
                }

                for (var index = 0; index < hole.ContourMm.Count; index++)
                {
                    var point = hole.ContourMm[index];
                    var x = (float)DipToPixel(offsetX + point.X * scale, pixelsPerDipX);
                    var y = (float)DipToPixel(offsetY + point.Y * scale, pixelsPerDipY);
                    if (index == 0)
                    {
                        path.MoveTo(x, y);
                    }
                    else
                    {
                        path.LineTo(x, y);
                    }
                }

                path.Close();
            }

            // The fill is drawn first so the outline stays on top.
            canvas.DrawPath(path, _cameraVisionFillPaint);
            canvas.DrawPath(path, _cameraVisionStrokePaint);

            var cx = (float)DipToPixel(offsetX + item.CenterMm.X * scale, pixelsPerDipX);
            var cy = (float)DipToPixel(offsetY + item.CenterMm.Y * scale, pixelsPerDipY);
            _cameraVisionCenterPaint.Color = accent;
            // With an anchor, a line runs from the anchor to the centre and a ring marks the
            // anchor. Colour and width are reset afterward for the centre cross.
            if (item.OrientationAnchorMm is Point anchor)
            {
                var ax = (float)DipToPixel(offsetX + anchor.X * scale, pixelsPerDipX);
                var ay = (float)DipToPixel(offsetY + anchor.Y * scale, pixelsPerDipY);
                _cameraVisionCenterPaint.Color = accent.WithAlpha(215);
                _cameraVisionCenterPaint.StrokeWidth = isSelected || isHovered ? 2.2f : 1.6f;
                canvas.DrawLine(ax, ay, cx, cy, _cameraVisionCenterPaint);
                canvas.DrawCircle(ax, ay, isSelected || isHovered ? 5.2f : 4.2f, _cameraVisionCenterPaint);
                _cameraVisionCenterPaint.Color = accent;
                _cameraVisionCenterPaint.StrokeWidth = 1.4f;
            }
            // Centre cross 12 px wide, then a badge of radius 10 with the object number. The +4
            // lowers the baseline so the digits sit near the centre.
            canvas.DrawLine(cx - 6, cy, cx + 6, cy, _cameraVisionCenterPaint);
            canvas.DrawLine(cx, cy - 6, cx, cy + 6, _cameraVisionCenterPaint);
            canvas.DrawCircle(cx, cy, 10, _cameraVisionBadgeFillPaint);
            canvas.DrawText(item.Number.ToString(CultureInfo.InvariantCulture), cx, cy + 4, _cameraVisionBadgeTextPaint);
        }
    }

    private void DrawPointMoveOverlay(
        SKCanvas canvas,
        int viewportWidth,
        int viewportHeight,
        double offsetX,
        double offsetY,
        double scale,
        double pixelsPerDipX,
        double pixelsPerDipY)
    {
        // Both targets must be set. The machine point supplies the label numbers.
        if (_pointMoveTargetCanvas is null || _pointMoveTargetMachine is null)
        {
            return;
        }

        var target = _pointMoveTargetCanvas.Value;
        var machineTarget = _pointMoveTargetMachine.Value;
        var x = (float)DipToPixel(offsetX + target.X * scale, pixelsPerDipX);
        var y = (float)DipToPixel(offsetY + target.Y * scale, pixelsPerDipY);
        // Pending uses orange and otherwise yellow. The dashed line takes the same colour at alpha
        // 220.
        _pointMoveTargetPaint.Color = _pointMovePending
            ? new SKColor(255, 159, 67, 255)
            : new SKColor(255, 215, 92, 255);
        _pointMoveLinePaint.Color = _pointMoveTargetPaint.Color.WithAlpha(220);

        // The dashed line from the start point is optional and appears only when fromCanvas was
        // given.
        if (_pointMoveFromCanvas is not null)
        {
            var from = _pointMoveFromCanvas.Value;
            var fromX = (float)DipToPixel(offsetX + from.X * scale, pixelsPerDipX);
            var fromY = (float)DipToPixel(offsetY + from.Y * scale, pixelsPerDipY);
            canvas.DrawLine(fromX, fromY, x, y, _pointMoveLinePaint);
        }

        // Crosshair 22 px across with a ring of radius 6.
        canvas.DrawLine(x - 11f, y, x + 11f, y, _pointMoveTargetPaint);
        canvas.DrawLine(x, y - 11f, x, y + 11f, _pointMoveTargetPaint);
        canvas.DrawCircle(x, y, 6, _pointMoveTargetPaint);

        if (ShowPointMoveLabels)
        {
            var prefix = _pointMovePending ? "MOVIMENTO" : "PUNTO";
            var label = $"{prefix}  X {FormatGuideNumber(machineTarget.X)}  Y {FormatGuideNumber(machineTarget.Y)}";
            var size = MeasureWorkspaceOverlayLabel(label);
            // The label is centred under the target 15 px below and kept 4 px inside the viewport.
            // For example, with x 790, a 120 px label and an 800 px viewport, it wants 730, is
            // capped at 676, and ends at 676.
            var left = (float)Clamp(x - size.Width * 0.5f, 4, Math.Max(4, viewportWidth - size.Width - 4));
            var top = (float)Clamp(y + 15, 4, Math.Max(4, viewportHeight - size.Height - 4));
            var rect = new SKRect(left, top, left + size.Width, top + size.Height);
            DrawWorkspaceOverlayLabel(canvas, label, rect);
        }
    }

    private void DrawMachinePositionOverlay(
        SKCanvas canvas,
        int viewportWidth,
        int viewportHeight,
        double offsetX,
        double offsetY,
        double scale,
        double pixelsPerDipX,
        double pixelsPerDipY)
    {
        if (_machinePositionCanvas is null || _machinePositionMachine is null)
        {
            return;
        }

        var position = _machinePositionCanvas.Value;
        var machinePosition = _machinePositionMachine.Value;
        var x = (float)DipToPixel(offsetX + position.X * scale, pixelsPerDipX);
        var y = (float)DipToPixel(offsetY + position.Y * scale, pixelsPerDipY);
        // The state prefix picks the colour, with case ignored: "Alarm" gives red; "Run", "Jog" or
        // "Home" give amber; anything else, including empty, gives cyan.
        var color = _machinePositionState.StartsWith("Alarm", StringComparison.OrdinalIgnoreCase)
            ? new SKColor(248, 113, 113, 255)
            : _machinePositionState.StartsWith("Run", StringComparison.OrdinalIgnoreCase) ||
              _machinePositionState.StartsWith("Jog", StringComparison.OrdinalIgnoreCase) ||
              _machinePositionState.StartsWith("Home", StringComparison.OrdinalIgnoreCase)
                ? new SKColor(251, 191, 36, 255)
                : new SKColor(34, 211, 238, 255);
        _machinePositionStrokePaint.Color = color;
        _machinePositionFillPaint.Color = color;

        // Reticle: ring of radius 8, four ticks running from 10 to 14 px out, and a centre dot of
        // radius 2.6.
        canvas.DrawCircle(x, y, 8, _machinePositionStrokePaint);
        canvas.DrawLine(x - 14, y, x - 10, y, _machinePositionStrokePaint);
        canvas.DrawLine(x + 10, y, x + 14, y, _machinePositionStrokePaint);
        canvas.DrawLine(x, y - 14, x, y - 10, _machinePositionStrokePaint);
        canvas.DrawLine(x, y + 10, x, y + 14, _machinePositionStrokePaint);
        canvas.DrawCircle(x, y, 2.6f, _machinePositionFillPaint);

        // The label uses the same ShowPointMoveLabels switch as the point-move overlay.
        if (!ShowPointMoveLabels)
        {
            return;
        }

        // The state is appended after a middle dot only when it is not blank.
        var stateSuffix = string.IsNullOrWhiteSpace(_machinePositionState)
            ? string.Empty
            : " · " + _machinePositionState;
        var label = $"LASER  X {FormatGuideNumber(machinePosition.X)}  Y {FormatGuideNumber(machinePosition.Y)}{stateSuffix}";
        var size = MeasureWorkspaceOverlayLabel(label);
        // The label goes up and to the right: 16 px right, bottom edge 14 px above the marker,
        // clamped 4 px inside the viewport.
        var left = (float)Clamp(x + 16, 4, Math.Max(4, viewportWidth - size.Width - 4));
        var top = (float)Clamp(y - size.Height - 14, 4, Math.Max(4, viewportHeight - size.Height - 4));
        var rect = new SKRect(left, top, left + size.Width, top + size.Height);
        DrawWorkspaceOverlayLabel(canvas, label, rect);
    }

    private void DrawGridLines(
        SKCanvas canvas,
        double offsetX,
        double offsetY,
        double workspaceWidth,
        double workspaceHeight,
        double scale,
        double pixelsPerDipX,
        double pixelsPerDipY)
    {
        // Finite steps are clamped, so 0.01 becomes 0.1. NaN or infinity uses DefaultGridStepMm.
        var gridStepMm = double.IsFinite(GridStepMm)
            ? Math.Clamp(GridStepMm, 0.1, 1000.0)
            : DefaultGridStepMm;
        var majorEvery = Math.Clamp(MajorGridEvery, 2, 100);
        // The stride uses the larger of the two pixel densities, so the denser axis decides
        // spacing.
        var stride = GetAdaptiveGridStride(gridStepMm, scale, Math.Max(pixelsPerDipX, pixelsPerDipY));
        var top = DipToPixel(offsetY, pixelsPerDipY);
        var bottom = DipToPixel(offsetY + workspaceHeight * scale, pixelsPerDipY);
        var left = DipToPixel(offsetX, pixelsPerDipX);
        var right = DipToPixel(offsetX + workspaceWidth * scale, pixelsPerDipX);
        // Line counts cover whole steps only. Width 400 with step 10 gives 40, and indices 1
        // through 39 draw lines at 10 to 390. The edges are left to the border.
        var verticalCount = Math.Max(0, (int)Math.Floor(workspaceWidth / gridStepMm));
        var horizontalCount = Math.Max(0, (int)Math.Floor(workspaceHeight / gridStepMm));

        // Dots and crosses cost one draw per intersection, so the stride grows until about 180,000
        // marks remain. A 1000 × 1000 workspace at step 0.5 has about 3,996,001 points. That is
        // 22.2 times the cap, sqrt gives 4.71, and the stride rises to 5.
        if (GridVisualStyle != WorkspaceGridVisualStyle.Lines)
        {
            var estimatedPoints = (double)Math.Max(0, verticalCount - 1) *
                                  Math.Max(0, horizontalCount - 1) /
                                  Math.Max(1.0, stride * stride);
            const double maximumPreviewDots = 180_000;
            if (estimatedPoints > maximumPreviewDots)
            {
                var safeStride = (int)Math.Ceiling(Math.Sqrt(estimatedPoints / maximumPreviewDots) * stride);
                stride = Math.Max(stride, safeStride);
            }
        }

        if (GridVisualStyle == WorkspaceGridVisualStyle.Lines)
        {
            // Only every stride-th index is drawn. An index divisible by majorEvery is major, so
            // step 10 with majorEvery 5 gives a major line every 50.
            for (var column = 1; column < verticalCount; column++)
            {
                if (column % stride != 0)
                {
                    continue;
                }

                var isMajor = column % majorEvery == 0;
                if (isMajor && ShowMajorGrid == false)
                {
                    continue;
                }

                if (isMajor == false && ShowMinorGrid == false)
                {
                    continue;
                }

                var x = column * gridStepMm;
                // PixelCenter puts the 1-pixel line on a pixel centre, so it covers exactly one
                // column.
                var pixelX = PixelCenter(DipToPixel(offsetX + x * scale, pixelsPerDipX));
                // Lines run the full workspace height. The clip set by OnPaintSurface trims any
                // part outside the workspace.
                canvas.DrawLine(
                    pixelX,
                    (float)top,
                    pixelX,
                    (float)bottom,
                    isMajor ? _majorGridPaint : _minorGridPaint);
            }

            // Rows use the same stride and major rules as the columns, giving horizontal lines
            // across the workspace width.
            for (var row = 1; row < horizontalCount; row++)
            {
                if (row % stride != 0)
                {
                    continue;
                }

                var isMajor = row % majorEvery == 0;
                if (isMajor && ShowMajorGrid == false)
                {
                    continue;
                }

                if (isMajor == false && ShowMinorGrid == false)
                {
                    continue;
                }

                var y = row * gridStepMm;
                var pixelY = PixelCenter(DipToPixel(offsetY + y * scale, pixelsPerDipY));
                canvas.DrawLine(
                    (float)left,
                    pixelY,
                    (float)right,
                    pixelY,
                    isMajor ? _majorGridPaint : _minorGridPaint);
            }

            return;
        }

        // In point styles a mark is major only when both its column and its row are major. All
        // other marks use the minor paint.
        for (var column = 1; column < verticalCount; column++)
        {
            if (column % stride != 0)
            {
                continue;
            }

            var isMajorColumn = column % majorEvery == 0;
            var worldX = column * gridStepMm;
            var pixelX = PixelCenter(DipToPixel(offsetX + worldX * scale, pixelsPerDipX));

            for (var row = 1; row < horizontalCount; row++)
            {
                if (row % stride != 0)
                {
                    continue;
                }

                var isMajor = isMajorColumn && row % majorEvery == 0;
                if (isMajor && ShowMajorGrid == false)
                {
                    continue;
                }

                if (isMajor == false && ShowMinorGrid == false)
                {
                    continue;
                }

                var worldY = row * gridStepMm;
                var pixelY = PixelCenter(DipToPixel(offsetY + worldY * scale, pixelsPerDipY));
                var paint = isMajor ? _majorGridPaint : _minorGridPaint;
                // Cross marks reach 2.2 px from centre for major marks and 1.35 px for minor ones.
                // Dots use radii 1.35 and 0.8.
                var markerHalf = isMajor ? 2.2f : 1.35f;
                // Dots draws circles. Every other non-Lines style draws a small plus sign.
                if (GridVisualStyle == WorkspaceGridVisualStyle.Dots)
                {
                    canvas.DrawCircle(pixelX, pixelY, isMajor ? 1.35f : 0.8f, paint);
                }
                else
                {
                    canvas.DrawLine(pixelX - markerHalf, pixelY, pixelX + markerHalf, pixelY, paint);
                    canvas.DrawLine(pixelX, pixelY - markerHalf, pixelX, pixelY + markerHalf, paint);
                }
            }
        }
    }

    private int GetAdaptiveGridStride(double stepMm, double scale, double pixelsPerDip)
    {
        if (AdaptiveGridDensity == false)
        {
            return 1;
        }

        // 7 screen pixels is the smallest spacing at which grid marks stay readable;
        // wider strides are chosen until that spacing is reached.
        var screenStep = Math.Max(0.001, stepMm * scale * Math.Max(0.001, pixelsPerDip));
        // Example: a 1 mm step at scale 0.5 and 1 pixel per DIP is 0.5 px per step. Stride 10
        // gives 5 px, which is under 7, and stride 20 gives 10 px and is chosen.
        int[] strides = { 1, 2, 5, 10, 20, 50, 100 };
        foreach (var candidate in strides)
        {
            if (screenStep * candidate >= 7)
            {
                return candidate;
            }
        }

        // If even 100 steps stay under 7 px, the largest stride is used anyway.
        return strides[^1];
    }

    private void DrawWorkspaceSafetyMargin(
        SKCanvas canvas,
        double workspaceWidth,
        double workspaceHeight,
        double offsetX,
        double offsetY,
        double scale,
        double pixelsPerDipX,
        double pixelsPerDipY)
    {
        if (ShowSafetyMargin == false)
        {
            return;
        }

        // The margin is clamped to half the smaller side. A 300 × 200 workspace with margin 150
        // clamps to 100, and the check below then draws nothing. A non-finite margin uses 5.
        var margin = double.IsFinite(SafetyMarginMm)
            ? Math.Clamp(SafetyMarginMm, 0, Math.Min(workspaceWidth, workspaceHeight) * 0.5)
            : 5.0;
        // A zero margin, or one that leaves no interior, draws nothing.
        if (margin <= 0 || workspaceWidth <= margin * 2 || workspaceHeight <= margin * 2)
        {
            return;
        }

        // The dashed rectangle is inset by the margin on every side, mapped the same way as every
        // other world point.
        var left = (float)DipToPixel(offsetX + margin * scale, pixelsPerDipX);
        var top = (float)DipToPixel(offsetY + margin * scale, pixelsPerDipY);
        var right = (float)DipToPixel(offsetX + (workspaceWidth - margin) * scale, pixelsPerDipX);
        var bottom = (float)DipToPixel(offsetY + (workspaceHeight - margin) * scale, pixelsPerDipY);
        canvas.DrawRect(new SKRect(left, top, right, bottom), _workspaceSafetyMarginPaint);
    }

    private void DrawWorkspaceOriginAndAxes(
        SKCanvas canvas,
        double workspaceWidth,
        double workspaceHeight,
        double offsetX,
        double offsetY,
        double scale,
        double pixelsPerDipX,
        double pixelsPerDipY)
    {
        if (ShowMachineOrigin == false && ShowMachineAxes == false)
        {
            return;
        }

        // MachineOriginIndex selects the corner as the origin combo does: 0 is bottom-left, 1 is
        // top-left, 2 is bottom-right and 3 is top-right. Values outside 0..3 are
        // clamped to the nearest of these.
        var corner = Math.Clamp(MachineOriginIndex, 0, 3);
        // Corners 2 and 3 lie on the right edge, and corners 1 and 3 on the top.
        var isRight = corner is 2 or 3;
        var isTop = corner is 1 or 3;
        var worldX = isRight ? workspaceWidth : 0;
        // In world coordinates Y grows downward, so a top corner maps to worldY 0 and a bottom
        // corner maps to workspaceHeight, the same corners GetMachineHomePointInCanvasCoordinates
        // gives.
        var worldY = isTop ? 0 : workspaceHeight;
        // Origin corner in surface pixels. The marker is then drawn at a fixed screen size.
        var pixelX = (float)DipToPixel(offsetX + worldX * scale, pixelsPerDipX);
        var pixelY = (float)DipToPixel(offsetY + worldY * scale, pixelsPerDipY);

        if (ShowMachineOrigin)
        {
            // Origin marker: ring of radius 5 crossed by 14 px lines.
            canvas.DrawCircle(pixelX, pixelY, 5f, _workspaceOriginPaint);
            canvas.DrawLine(pixelX - 7, pixelY, pixelX + 7, pixelY, _workspaceOriginPaint);
            canvas.DrawLine(pixelX, pixelY - 7, pixelX, pixelY + 7, _workspaceOriginPaint);
        }

        if (ShowMachineAxes == false)
        {
            return;
        }

        // The arrows point from the origin corner into the workspace. X points right unless the
        // origin is on the right. Y points down from a top corner and up from a bottom
        // corner.
        var xDirection = isRight ? -1f : 1f;
        var yDirection = isTop ? 1f : -1f;
        // Arrows are 42 screen px long at every zoom level.
        const float axisLength = 42f;
        DrawAxisArrow(canvas, pixelX, pixelY, pixelX + axisLength * xDirection, pixelY, "X", xDirection, 0);
        DrawAxisArrow(canvas, pixelX, pixelY, pixelX, pixelY + axisLength * yDirection, "Y", 0, yDirection);
    }

    private void DrawAxisArrow(
        SKCanvas canvas,
        float fromX,
        float fromY,
        float toX,
        float toY,
        string label,
        float directionX,
        float directionY)
    {
        // The shaft is drawn first. The two head strokes then start at the tip and run back 5 px
        // along the axis, 5 px to each side.
        canvas.DrawLine(fromX, fromY, toX, toY, _workspaceOriginPaint);
        // A horizontal arrow spreads its wings up and down. A vertical arrow spreads them left and
        // right.
        if (Math.Abs(directionX) > 0.1f)
        {
            canvas.DrawLine(toX, toY, toX - 5f * directionX, toY - 5, _workspaceOriginPaint);
            canvas.DrawLine(toX, toY, toX - 5f * directionX, toY + 5, _workspaceOriginPaint);
        }
        else
        {
            canvas.DrawLine(toX, toY, toX - 5, toY - 5f * directionY, _workspaceOriginPaint);
            canvas.DrawLine(toX, toY, toX + 5, toY - 5f * directionY, _workspaceOriginPaint);
        }

        // The label sits past the tip. A right-pointing X arrow puts it 7 px beyond and 4 px down.
        // An upward Y arrow puts it 4 px left and 10 px above.
        var labelX = toX + directionX * 7f - (directionY == 0f ? 0f : 4f);
        var labelY = toY + directionY * 10f + (directionX == 0f ? 0f : 4f);
        canvas.DrawText(label, labelX, labelY, _workspaceOriginTextPaint);
    }

    private void DrawCreationProjectionGuide(
        SKCanvas canvas,
        WorkspaceCreationGuideSnapshot guide,
        int viewportWidthPx,
        int viewportHeightPx,
        double offsetX,
        double offsetY,
        double workspaceHeight,
        double scale,
        double pixelsPerDipX,
        double pixelsPerDipY)
    {
        // A hidden guide, an empty viewport or an invalid scale draws nothing.
        if (!guide.IsVisible || viewportWidthPx <= 0 || viewportHeightPx <= 0 || !IsPositiveFinite(scale))
        {
            return;
        }

        DrawCreationProjectionPoint(
            canvas,
            guide.StartX,
            guide.StartY,
            workspaceHeight,
            offsetX,
            offsetY,
            scale,
            pixelsPerDipX,
            pixelsPerDipY,
            viewportWidthPx,
            viewportHeightPx,
            _creationGuideStartPaint,
            ShowCreationProjectionLabels,
            "INIZIO");

        // The current point is drawn only when it differs from the start by more than 0.001 on
        // either axis, so the same lines are not drawn twice in two colours.
        if (guide.HasCurrentPoint &&
            (Math.Abs(guide.CurrentX - guide.StartX) > 0.001 ||
             Math.Abs(guide.CurrentY - guide.StartY) > 0.001))
        {
            DrawCreationProjectionPoint(
                canvas,
                guide.CurrentX,
                guide.CurrentY,
                workspaceHeight,
                offsetX,
                offsetY,
                scale,
                pixelsPerDipX,
                pixelsPerDipY,
                viewportWidthPx,
                viewportHeightPx,
                _creationGuideCurrentPaint,
                ShowCreationProjectionLabels,
                "PUNTA");
        }
    }

    private void DrawCreationProjectionPoint(
        SKCanvas canvas,
        double worldX,
        double worldY,
        double workspaceHeight,
        double offsetX,
        double offsetY,
        double scale,
        double pixelsPerDipX,
        double pixelsPerDipY,
        int viewportWidthPx,
        int viewportHeightPx,
        SKPaint linePaint,
        bool showLabels,
        string labelPrefix)
    {
        // Non-finite world points are skipped instead of collapsing to the surface edge through
        // DipToPixel.
        if (!IsFinite(worldX) || !IsFinite(worldY))
        {
            return;
        }

        var pixelX = (float)DipToPixel(offsetX + worldX * scale, pixelsPerDipX);
        var pixelY = (float)DipToPixel(offsetY + worldY * scale, pixelsPerDipY);
        // Each line is drawn only when its position is within 40 px of the viewport. The ring
        // marker needs both lines.
        var isVerticalLineVisible = pixelX >= -40 && pixelX <= viewportWidthPx + 40;
        var isHorizontalLineVisible = pixelY >= -40 && pixelY <= viewportHeightPx + 40;

        if (isVerticalLineVisible)
        {
            var x = PixelCenter(pixelX);
            // Lines span the whole surface, not just the workspace, and nothing clips them at this
            // point.
            canvas.DrawLine(x, 0, x, viewportHeightPx, linePaint);
        }

        if (isHorizontalLineVisible)
        {
            var y = PixelCenter(pixelY);
            canvas.DrawLine(0, y, viewportWidthPx, y, linePaint);
        }

        if (isVerticalLineVisible && isHorizontalLineVisible)
        {
            canvas.DrawCircle(pixelX, pixelY, 4.5f, _creationGuideMarkerPaint);
        }

        if (!showLabels)
        {
            return;
        }

        // Y is measured up from the workspace bottom, matching the vertical ruler numbers. With
        // height 300, worldY 50 is labelled 250.
        var geometricY = workspaceHeight - worldY;

        if (isVerticalLineVisible)
        {
            // The X label is drawn twice: at the top, with its top edge at y 25, and near the
            // bottom, with its top at height minus 26 (padding 6 + text 11 + 9).
            var label = $"{labelPrefix} X {FormatGuideNumber(worldX)}";
            DrawCreationGuideLabel(
                canvas,
                label,
                pixelX,
                25,
                viewportWidthPx,
                viewportHeightPx);
            DrawCreationGuideLabel(
                canvas,
                label,
                pixelX,
                viewportHeightPx - RulerEdgePaddingPx - RulerLabelTextSizePx - 9,
                viewportWidthPx,
                viewportHeightPx);
        }

        if (!isHorizontalLineVisible)
        {
            return;
        }

        // The Y labels sit 9 px above the line, centred at x 49 on the left and at width minus 49
        // on the right. Math.Max keeps the right copy from moving left of the left one in a narrow
        // view.
        var geometricYLabel = $"{labelPrefix} Y {FormatGuideNumber(geometricY)}";
        var leftLabelX = RulerEdgePaddingPx + 43;
        var rightLabelX = Math.Max(leftLabelX, viewportWidthPx - RulerEdgePaddingPx - 43);
        DrawCreationGuideLabel(
            canvas,
            geometricYLabel,
            leftLabelX,
            pixelY - 9,
            viewportWidthPx,
            viewportHeightPx);
        DrawCreationGuideLabel(
            canvas,
            geometricYLabel,
            rightLabelX,
            pixelY - 9,
            viewportWidthPx,
            viewportHeightPx);
    }

    private SKSize MeasureWorkspaceOverlayLabel(string text, bool prominent = false)
    {
        // Sets TextSize on the shared label paint as a side effect. DrawWorkspaceOverlayLabel sets
        // it again, so measuring and drawing agree. At scale 1, 80 px of text gives an 88 × 23
        // label. Prominent labels use size 13.5, padding 6 and height 30.
        var scale = CoerceOverlayLabelScale(OverlayLabelScale);
        var textSize = (float)((prominent ? 13.5 : 11.5) * scale);
        var horizontalPadding = (float)((prominent ? 6.0 : 4.0) * scale);
        var height = (float)((prominent ? 30.0 : 23.0) * scale);
        _creationGuideLabelTextPaint.TextSize = textSize;
        // Max(1, ...) keeps empty text at least 1 px wide before padding.
        var width = Math.Max(1f, _creationGuideLabelTextPaint.MeasureText(text)) + horizontalPadding * 2f;
        return new SKSize(width, height);
    }

    private void DrawWorkspaceOverlayLabel(SKCanvas canvas, string text, SKRect rect, bool prominent = false)
    {
        var scale = CoerceOverlayLabelScale(OverlayLabelScale);
        var radius = (float)((prominent ? 4.5 : 3.5) * scale);
        var strokeWidth = (float)((prominent ? 0.9 : 0.75) * scale);
        var textSize = (float)((prominent ? 13.5 : 11.5) * scale);
        // Label colours are reset on every call to the fixed label colours, which are the same in
        // both themes, so these labels look alike in light and dark.
        _creationGuideLabelFillPaint.Color = CreationGuideLabelFillColor;
        _creationGuideLabelStrokePaint.Color = CreationGuideLabelStrokeColor;
        _creationGuideLabelStrokePaint.StrokeWidth = strokeWidth;
        _creationGuideLabelTextPaint.Color = CreationGuideLabelTextColor;
        _creationGuideLabelTextPaint.TextSize = textSize;
        canvas.DrawRoundRect(rect, radius, radius, _creationGuideLabelFillPaint);
        canvas.DrawRoundRect(rect, radius, radius, _creationGuideLabelStrokePaint);
        var metrics = _creationGuideLabelTextPaint.FontMetrics;
        // Ascent is negative and descent positive, so this centres the glyphs vertically. For
        // example, ascent -11 and descent 3 put the baseline at MidY + 4.
        var textY = rect.MidY - (metrics.Ascent + metrics.Descent) * 0.5f;
        canvas.DrawText(text, rect.MidX, textY, _creationGuideLabelTextPaint);
    }

    private void DrawCreationGuideLabel(
        SKCanvas canvas,
        string text,
        float centerX,
        float topY,
        int viewportWidthPx,
        int viewportHeightPx)
    {
        // Blank text draws no empty box.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var size = MeasureWorkspaceOverlayLabel(text);
        // The label is centred on centerX and kept 2 px inside the viewport. topY is clamped the
        // same way vertically.
        var left = (float)Clamp(centerX - size.Width * 0.5f, 2, Math.Max(2, viewportWidthPx - size.Width - 2));
        var top = (float)Clamp(topY, 2, Math.Max(2, viewportHeightPx - size.Height - 2));
        var rect = new SKRect(left, top, left + size.Width, top + size.Height);
        DrawWorkspaceOverlayLabel(canvas, text, rect);
    }

    private static string FormatGuideNumber(double value)
    {
        // Tiny magnitudes become 0, so -0.00003 prints "0" instead of "-0".
        if (Math.Abs(value) < 0.0001)
        {
            value = 0;
        }

        // Values within 0.01 of an integer print as that integer, so 12.004 gives "12". Others
        // print one decimal, so 12.26 gives "12.3". The invariant culture always uses a dot.
        return Math.Abs(value - Math.Round(value)) < 0.01
            ? value.ToString("0", CultureInfo.InvariantCulture)
            : value.ToString("0.#", CultureInfo.InvariantCulture);
    }

    private void DrawWorkspaceRulers(
        SKCanvas canvas,
        int viewportWidthPx,
        int viewportHeightPx,
        double offsetX,
        double offsetY,
        double workspaceHeight,
        double scale,
        double pixelsPerDipX,
        double pixelsPerDipY)
    {
        if (viewportWidthPx <= 0 || viewportHeightPx <= 0 || !IsPositiveFinite(scale))
        {
            return;
        }

        // Text size is reset each paint from RulerTextScale. Scale 1.5 gives 16.5 px.
        _rulerTextPaint.TextSize = RulerLabelTextSizePx * (float)Math.Clamp(RulerTextScale, 0.7, 1.8);

        // The step uses the larger pixel density, so labels never crowd on the denser axis.
        var rulerStepMm = ChooseRulerStepMm(scale, Math.Max(pixelsPerDipX, pixelsPerDipY));
        if (!IsPositiveFinite(rulerStepMm))
        {
            return;
        }

        // Viewport size in DIPs, so the inverse mapping below works in the same units as the
        // offsets.
        var viewportWidthDip = viewportWidthPx / Math.Max(0.001, pixelsPerDipX);
        var viewportHeightDip = viewportHeightPx / Math.Max(0.001, pixelsPerDipY);

        // Inverts DIP = offset + world × scale. With offsetX -100, scale 2 and an 800 DIP
        // viewport, world X 50 through 450 is visible.
        var visibleWorldLeft = (0 - offsetX) / scale;
        var visibleWorldRight = (viewportWidthDip - offsetX) / scale;
        var visibleWorldTop = (0 - offsetY) / scale;
        var visibleWorldBottom = (viewportHeightDip - offsetY) / scale;

        DrawHorizontalRulerLabels(
            canvas,
            visibleWorldLeft,
            visibleWorldRight,
            rulerStepMm,
            offsetX,
            scale,
            pixelsPerDipX,
            viewportWidthPx,
            viewportHeightPx);

        DrawVerticalRulerLabels(
            canvas,
            visibleWorldTop,
            visibleWorldBottom,
            workspaceHeight,
            rulerStepMm,
            offsetY,
            scale,
            pixelsPerDipY,
            viewportWidthPx,
            viewportHeightPx);
    }

    private void DrawHorizontalRulerLabels(
        SKCanvas canvas,
        double visibleWorldLeft,
        double visibleWorldRight,
        double stepMm,
        double offsetX,
        double scale,
        double pixelsPerDipX,
        int viewportWidthPx,
        int viewportHeightPx)
    {
        // Swaps a reversed range into order before stepping.
        if (visibleWorldRight < visibleWorldLeft)
        {
            (visibleWorldLeft, visibleWorldRight) = (visibleWorldRight, visibleWorldLeft);
        }

        // The bounds are rounded outward to step multiples, so the first and last labels may lie
        // just off screen. Step 25 over 43 to 451 gives 25 to 475.
        var start = Math.Floor(visibleWorldLeft / stepMm) * stepMm;
        var end = Math.Ceiling(visibleWorldRight / stepMm) * stepMm;

        // The top baseline is at padding plus text size, so glyphs sit just below the top edge.
        // The bottom baseline is 6 px above the bottom edge.
        var topLabelY = RulerEdgePaddingPx + _rulerTextPaint.TextSize;
        var bottomLabelY = viewportHeightPx - RulerEdgePaddingPx;
        // All or TopAndLeft shows the top ruler, and All or BottomAndRight shows the bottom one.
        // Any other value shows neither, though the loop still runs.
        var showTop = RulerSides is WorkspaceRulerSides.All or WorkspaceRulerSides.TopAndLeft;
        var showBottom = RulerSides is WorkspaceRulerSides.All or WorkspaceRulerSides.BottomAndRight;

        // The extra half step lets accumulated floating-point error still include the end value.
        for (var valueMm = start; valueMm <= end + stepMm * 0.5; valueMm += stepMm)
        {
            var pixelX = (float)DipToPixel(offsetX + valueMm * scale, pixelsPerDipX);
            // Values mapping more than 80 px outside the viewport draw nothing.
            if (pixelX < -80 || pixelX > viewportWidthPx + 80)
            {
                continue;
            }

            var label = FormatRulerNumber(valueMm);
            if (ShowRulerNumbers && showTop)
            {
                canvas.DrawText(label, pixelX, topLabelY, _rulerTextPaint);
            }
            if (ShowRulerNumbers && showBottom)
            {
                canvas.DrawText(label, pixelX, bottomLabelY, _rulerTextPaint);
            }

            // Ticks sit on pixel centres and reach 5 px in from the edge.
            var tickX = PixelCenter(pixelX);
            if (ShowRulerTicks && showTop)
            {
                canvas.DrawLine(tickX, 0, tickX, RulerTickLengthPx, _rulerTickPaint);
            }
            if (ShowRulerTicks && showBottom)
            {
                canvas.DrawLine(tickX, viewportHeightPx - RulerTickLengthPx, tickX, viewportHeightPx, _rulerTickPaint);
            }
        }
    }

    private void DrawVerticalRulerLabels(
        SKCanvas canvas,
        double visibleWorldTop,
        double visibleWorldBottom,
        double workspaceHeight,
        double stepMm,
        double offsetY,
        double scale,
        double pixelsPerDipY,
        int viewportWidthPx,
        int viewportHeightPx)
    {
        // The visible world range becomes geometric values measured up from the bottom. With
        // height 300 and world rows 0 to 300 visible, the bounds are 300 and 0.
        var geometricTop = workspaceHeight - visibleWorldTop;
        var geometricBottom = workspaceHeight - visibleWorldBottom;

        var geometricMin = Math.Min(geometricBottom, geometricTop);
        var geometricMax = Math.Max(geometricBottom, geometricTop);

        var start = Math.Floor(geometricMin / stepMm) * stepMm;
        var end = Math.Ceiling(geometricMax / stepMm) * stepMm;

        var showLeft = RulerSides is WorkspaceRulerSides.All or WorkspaceRulerSides.TopAndLeft;
        var showRight = RulerSides is WorkspaceRulerSides.All or WorkspaceRulerSides.BottomAndRight;
        // The shared ruler paint is switched to left alignment. The finally block restores centre
        // alignment, which the horizontal labels rely on, even if drawing throws.
        _rulerTextPaint.TextAlign = SKTextAlign.Left;
        try
        {
            for (var valueMm = start; valueMm <= end + stepMm * 0.5; valueMm += stepMm)
            {
                // Converts back to world Y for placement. On a 300-high workspace, label 100 sits
                // at world Y 200.
                var geometricWorldY = workspaceHeight - valueMm;
                var pixelY = (float)DipToPixel(offsetY + geometricWorldY * scale, pixelsPerDipY);
                if (pixelY < -40 || pixelY > viewportHeightPx + 40)
                {
                    continue;
                }

                var label = FormatRulerNumber(valueMm);
                // The baseline goes 0.36 × text size below the tick, so the digits centre on it.
                var baselineY = pixelY + _rulerTextPaint.TextSize * 0.36f;

                if (ShowRulerNumbers && showLeft)
                {
                    canvas.DrawText(label, RulerEdgePaddingPx, baselineY, _rulerTextPaint);
                }

                // Right-side labels end at padding from the right edge by measuring their width.
                // They are never placed left of the padding.
                var rightX = Math.Max(RulerEdgePaddingPx, viewportWidthPx - RulerEdgePaddingPx - _rulerTextPaint.MeasureText(label));
                if (ShowRulerNumbers && showRight)
                {
                    canvas.DrawText(label, rightX, baselineY, _rulerTextPaint);
                }

                var tickY = PixelCenter(pixelY);
                if (ShowRulerTicks && showLeft)
                {
                    canvas.DrawLine(0, tickY, RulerTickLengthPx, tickY, _rulerTickPaint);
                }
                if (ShowRulerTicks && showRight)
                {
                    canvas.DrawLine(viewportWidthPx - RulerTickLengthPx, tickY, viewportWidthPx, tickY, _rulerTickPaint);
                }
            }
        }
        finally
        {
            _rulerTextPaint.TextAlign = SKTextAlign.Center;
        }
    }

    private static double ChooseRulerStepMm(double scale, double pixelsPerDip)
    {
        // Pixels per world unit. Scale 2 at 1.25 pixels per DIP gives 2.5, so the minimum step is
        // 54 / 2.5 = 21.6 and the first preferred step of at least that, 25, is chosen.
        var screenPixelsPerWorldMm = Math.Max(0.001, scale * Math.Max(0.001, pixelsPerDip));
        var minimumStepMm = RulerMinimumLabelGapPx / screenPixelsPerWorldMm;

        double[] preferredSteps =
        {
            1,
            2,
            5,
            10,
            20,
            25,
            40,
            50,
            100,
            200,
            250,
            400,
            500,
            1000,
            2000
        };

        foreach (var step in preferredSteps)
        {
            if (step >= minimumStepMm)
            {
                return step;
            }
        }

        // Past 2000 the step is rounded up to 2, 5 or 10 times a power of ten. A minimum of 3456
        // has magnitude 1000, normalised 3.456, and gives 5000.
        var magnitude = Math.Pow(10.0, Math.Floor(Math.Log10(minimumStepMm)));
        var normalized = minimumStepMm / magnitude;
        return (normalized <= 2 ? 2 : normalized <= 5 ? 5 : 10) * magnitude;
    }

    private static string FormatRulerNumber(double value)
    {
        if (Math.Abs(value) < 0.0001)
        {
            value = 0;
        }

        var rounded = Math.Round(value);
        // Values within 0.001 of an integer print as integers. Others keep up to two decimals, so
        // 2.5 prints "2.5".
        if (Math.Abs(value - rounded) < 0.001)
        {
            return rounded.ToString("0", CultureInfo.InvariantCulture);
        }

        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private void DrawWorkspaceItems(
        SKCanvas canvas,
        WorkspaceRenderSnapshot snapshot,
        double offsetX,
        double offsetY,
        double scale,
        double pixelsPerDipX,
        double pixelsPerDipY,
        bool interactivePreview = false)
    {
        // Empty snapshots skip the canvas save and transform entirely.
        if (snapshot.Items.Count == 0)
        {
            return;
        }

        // After the translate and scale, item coordinates are world units. World x lands at
        // (offsetX + x × scale) × pixels per DIP, the same as WorldToScreenPixel. Restore confines
        // the transform to this snapshot.
        canvas.Save();
        canvas.Translate(
            (float)DipToPixel(offsetX, pixelsPerDipX),
            (float)DipToPixel(offsetY, pixelsPerDipY));
        canvas.Scale(
            (float)(scale * pixelsPerDipX),
            (float)(scale * pixelsPerDipY));

        foreach (var item in snapshot.Items)
        {
            DrawWorkspaceItem(canvas, item, scale, interactivePreview);
        }

        canvas.Restore();
    }

    private void DrawWorkspaceItem(SKCanvas canvas, WorkspaceRenderItem item, double viewScale, bool interactivePreview = false)
    {
        // In simplified mode committed EngraveFill items are skipped, but interactive previews of
        // them still draw.
        if (!interactivePreview && SimplifiedRendering && item.Operation == WorkspaceRenderOperationKind.EngraveFill)
        {
            return;
        }

        // A broken construction point is drawn in red whatever its own colour.
        var renderColor = item.IsConstructionPointBroken
            ? new SKColor(248, 113, 113)
            : GetItemColor(item);
        _vectorStrokePaint.Color = renderColor;
        _vectorStrokePaint.StrokeWidth = GetWorkspaceItemStrokeWidth(item, viewScale);
        // Dash precedence: construction points and detached items are solid, other construction
        // geometry uses the 6/4 dash, guides use the 5/4 dash, and everything else is solid.
        _vectorStrokePaint.PathEffect = item.IsConstructionPoint
            ? null
            : item.IsLayerDetached
                ? null
                : item.IsConstructionGeometry
                    ? _constructionDashEffect
                    : item.Operation == WorkspaceRenderOperationKind.Guide
                        ? _guideDashEffect
                        : null;
        // Fill is transparent unless the item is a filled trace area that is neither detached nor
        // construction geometry.
        _vectorFillPaint.Color = item.IsLayerDetached || item.IsConstructionGeometry
            ? SKColors.Transparent
            : item.IsFilledTraceArea
                ? TraceFillColor
                : SKColors.Transparent;
        // Every exit path restores the canvas and clears PathEffect, because the stroke paint is
        // shared with the next item.
        canvas.Save();
        ApplyItemTransform(canvas, item);
        // A construction point is drawn as a marker whatever its Kind.
        if (item.IsConstructionPoint)
        {
            DrawConstructionPointItem(canvas, item);
            canvas.Restore();
            _vectorStrokePaint.PathEffect = null;
            return;
        }

        switch (item.Kind)
        {
            case WorkspaceRenderItemKind.Rectangle:
                DrawRectItem(canvas, item);
                break;
            case WorkspaceRenderItemKind.Ellipse:
            case WorkspaceRenderItemKind.Circle:
                DrawEllipseItem(canvas, item);
                break;
            case WorkspaceRenderItemKind.Line:
                // The line runs from the local origin to (Width, Height) without the 0.01 floor
                // the other kinds use, so negative extents give lines pointing left or up.
                canvas.DrawLine(0, 0, (float)item.Width, (float)item.Height, _vectorStrokePaint);
                break;
            case WorkspaceRenderItemKind.Polyline:
                DrawPolylineItem(canvas, item);
                break;
            case WorkspaceRenderItemKind.Text:
                DrawTextItem(canvas, item);
                break;
            case WorkspaceRenderItemKind.Image:
                // Simplified mode shows a crossed placeholder instead of loading the file.
                if (SimplifiedRendering)
                {
                    DrawImagePlaceholder(
                        canvas,
                        new SKRect(0, 0, (float)Math.Max(0.01, item.Width), (float)Math.Max(0.01, item.Height)),
                        item);
                }
                else
                {
                    DrawImageItem(canvas, item);
                }

                // Construction images also get an outline in the construction stroke.
                if (item.IsConstructionGeometry)
                {
                    canvas.DrawRect(new SKRect(0, 0, (float)Math.Max(0.01, item.Width), (float)Math.Max(0.01, item.Height)), _vectorStrokePaint);
                }
                break;
        }

        canvas.Restore();
        _vectorStrokePaint.PathEffect = null;
    }

    /// <summary>
    /// Reads the volatile flag without the lock, so paint code can ask it cheaply.
    /// </summary>
    private bool HasVisibleCameraOverlay() => _cameraOverlayVisible;

    private float GetWorkspaceItemStrokeWidth(WorkspaceRenderItem item, double viewScale)
    {
        var safeViewScale = IsPositiveFinite(viewScale) ? viewScale : 1;
        // The item's own thickness is clamped to 0.5 through 3 before the zoom rules below.
        var configuredHairline = Math.Clamp(item.StrokeThickness, 0.5, 3.0);
        // The user multiplier grows by 1.40 while a camera frame is visible.
        var userScale = CoerceLineThicknessScale(LineThicknessScale) *
                        (HasVisibleCameraOverlay() ? CameraOverlayVectorStrokeBoost : 1);

        // Borders remain useful as visual guides after the user zooms. Their
        // configured width is therefore a minimum screen thickness, not a content
        // stroke that disappears like real vector geometry.
        if (safeViewScale <= 1.0)
        {
            // The width is in world units and is multiplied by the zoom on screen. At scale 0.5
            // with thickness 1, 1.15/0.5 = 2.3 clamps to 1.5, so the stroke is 1.5 world units,
            // 0.75 DIP on screen.
            return (float)(Math.Max(Math.Clamp(1.15 / safeViewScale, 0.35, 1.5), configuredHairline) *
                           userScale);
        }

        // At scale 4 with thickness 1: max(1.15, 1) / 2 = 0.575, raised to 0.65, then divided by 4
        // gives 0.1625 world units, which shows as 0.65 DIP.
        var visibleProjectStroke = Math.Max(1.15, configuredHairline);
        return (float)(Math.Max(0.65, visibleProjectStroke / Math.Sqrt(safeViewScale)) *
                       userScale /
                       safeViewScale);
    }

    private void DrawConstructionPointItem(SKCanvas canvas, WorkspaceRenderItem item)
    {
        // The box is at least 0.2 units per side. The ring uses 34% of each side as radius, and
        // the cross spans 8% to 92%.
        var width = (float)Math.Max(0.2, item.Width);
        var height = (float)Math.Max(0.2, item.Height);
        var centerX = width * 0.5f;
        var centerY = height * 0.5f;
        var markerRadiusX = width * 0.34f;
        var markerRadiusY = height * 0.34f;
        var ellipseRect = new SKRect(
            centerX - markerRadiusX,
            centerY - markerRadiusY,
            centerX + markerRadiusX,
            centerY + markerRadiusY);
        canvas.DrawOval(ellipseRect, _vectorStrokePaint);
        canvas.DrawLine(width * 0.08f, centerY, width * 0.92f, centerY, _vectorStrokePaint);
        canvas.DrawLine(centerX, height * 0.08f, centerX, height * 0.92f, _vectorStrokePaint);
    }

    private void DrawRectItem(SKCanvas canvas, WorkspaceRenderItem item)
    {
        // Sizes are floored at 0.01, and the fill is drawn before the stroke so the outline stays
        // visible.
        var rect = new SKRect(0, 0, (float)Math.Max(0.01, item.Width), (float)Math.Max(0.01, item.Height));
        if (item.IsFilledTraceArea)
        {
            canvas.DrawRect(rect, _vectorFillPaint);
        }

        canvas.DrawRect(rect, _vectorStrokePaint);
    }

    private void DrawEllipseItem(SKCanvas canvas, WorkspaceRenderItem item)
    {
        // Same flooring and fill-then-stroke order as rectangles. Circles are drawn as ovals in
        // their box.
        var rect = new SKRect(0, 0, (float)Math.Max(0.01, item.Width), (float)Math.Max(0.01, item.Height));
        if (item.IsFilledTraceArea)
        {
            canvas.DrawOval(rect, _vectorFillPaint);
        }

        canvas.DrawOval(rect, _vectorStrokePaint);
    }

    private void DrawPolylineItem(SKCanvas canvas, WorkspaceRenderItem item)
    {
        using var path = new SKPath();
        var hasGeometry = false;

        if (item.BezierSegments.Count > 0)
        {
            // Bezier segments take precedence over Points. Only the first segment's Start is read,
            // and each later segment continues from the previous End.
            var firstSegment = item.BezierSegments[0];
            path.MoveTo((float)firstSegment.Start.X, (float)firstSegment.Start.Y);
            foreach (var segment in item.BezierSegments)
            {
                path.CubicTo(
                    (float)segment.Control1.X,
                    (float)segment.Control1.Y,
                    (float)segment.Control2.X,
                    (float)segment.Control2.Y,
                    (float)segment.End.X,
                    (float)segment.End.Y);
            }

            hasGeometry = true;
        }
        else if (item.Points.Count > 0)
        {
            // Plain points become straight segments. A single point yields a path with no drawn
            // segment.
            path.MoveTo((float)item.Points[0].X, (float)item.Points[0].Y);
            for (var index = 1; index < item.Points.Count; index++)
            {
                path.LineTo((float)item.Points[index].X, (float)item.Points[index].Y);
            }

            hasGeometry = true;
        }

        // Items with neither kind of geometry draw nothing.
        if (!hasGeometry)
        {
            return;
        }

        if (item.IsClosed)
        {
            path.Close();
        }

        // Construction geometry is never filled, even when it is flagged as a trace area.
        if (item.IsFilledTraceArea && !item.IsConstructionGeometry)
        {
            canvas.DrawPath(path, _vectorFillPaint);
        }
        canvas.DrawPath(path, _vectorStrokePaint);
    }

    private SKFilterQuality GetRasterPreviewFilterQuality()
    {
        // Fast maps to Low and High to High. Balanced, and any other value, maps to Medium.
        return RasterPreviewQuality switch
        {
            WorkspaceRasterPreviewQuality.Fast => SKFilterQuality.Low,
            WorkspaceRasterPreviewQuality.High => SKFilterQuality.High,
            _ => SKFilterQuality.Medium
        };
    }

    private SKFilterQuality GetCameraPreviewFilterQuality()
    {
        // Camera frames use High filtering unless Fast quality is chosen, one level above the
        // Medium that Balanced uses for project images.
        return RasterPreviewQuality == WorkspaceRasterPreviewQuality.Fast
            ? SKFilterQuality.Low
            : SKFilterQuality.High;
    }

    private void DrawImageItem(SKCanvas canvas, WorkspaceRenderItem item)
    {
        var rect = new SKRect(0, 0, (float)Math.Max(0.01, item.Width), (float)Math.Max(0.01, item.Height));
        // SVG sources always show as a placeholder here.
        if (item.IsSvgPlaceholder)
        {
            DrawImagePlaceholder(canvas, rect, item);
            return;
        }

        // Cache lookup. A null result, meaning a missing, unreadable or undecodable file, falls
        // through to the placeholder.
        var bitmap = GetCachedRasterBitmap(item.ImagePath);
        if (bitmap is not null)
        {
            _imagePaint.FilterQuality = GetRasterPreviewFilterQuality();
            // With mask paths the bitmap is clipped to them and drawn without an outline. An empty
            // mask path falls through to the plain draw with outline.
            if (item.ImageMaskPaths.Count > 0)
            {
                using var maskPath = BuildImageMaskClipPath(item.ImageMaskPaths, item.ImageMaskUsesEvenOddFill);
                if (!maskPath.IsEmpty)
                {
                    canvas.Save();
                    canvas.ClipPath(maskPath, SKClipOperation.Intersect, antialias: true);
                    canvas.DrawBitmap(bitmap, rect, _imagePaint);
                    canvas.Restore();
                    return;
                }
            }

            canvas.DrawBitmap(bitmap, rect, _imagePaint);
            // The outline colour is reset to the dark constant before stroking the image frame.
            _imagePlaceholderStrokePaint.Color = ImagePlaceholderStrokeColor;
            canvas.DrawRect(rect, _imagePlaceholderStrokePaint);
            return;
        }

        DrawImagePlaceholder(canvas, rect, item);
    }

    private static SKPath BuildImageMaskClipPath(IReadOnlyList<WorkspaceRenderPath> paths, bool useEvenOddFill)
    {
        // The caller owns the returned path and disposes it. Even-odd fill cuts overlaps as holes.
        // Winding fill uses nonzero winding, so contour direction decides overlaps.
        var path = new SKPath
        {
            FillType = useEvenOddFill ? SKPathFillType.EvenOdd : SKPathFillType.Winding
        };

        foreach (var maskPath in paths)
        {
            // Mask contours with fewer than three points are skipped. The rest become closed
            // subpaths.
            if (maskPath.Points.Count >= 3)
            {
                path.MoveTo((float)maskPath.Points[0].X, (float)maskPath.Points[0].Y);
                for (var index = 1; index < maskPath.Points.Count; index++)
                {
                    path.LineTo((float)maskPath.Points[index].X, (float)maskPath.Points[index].Y);
                }

                path.Close();
            }
        }

        return path;
    }

    private void DrawImagePlaceholder(SKCanvas canvas, SKRect rect, WorkspaceRenderItem item)
    {
        // The placeholder is drawn in item units under the item transform: a filled box, an
        // outline, and two diagonals inset by 8.
        canvas.DrawRect(rect, _imagePlaceholderFillPaint);
        _imagePlaceholderStrokePaint.Color = ImagePlaceholderStrokeColor;
        canvas.DrawRect(rect, _imagePlaceholderStrokePaint);
        canvas.DrawLine(rect.Left + 8, rect.Top + 8, rect.Right - 8, rect.Bottom - 8, _imagePlaceholderStrokePaint);
        canvas.DrawLine(rect.Right - 8, rect.Top + 8, rect.Left + 8, rect.Bottom - 8, _imagePlaceholderStrokePaint);

        // SVG items show "SVG". Other items show the text from Loc.K for the image key.
        var placeholderText = item.IsSvgPlaceholder
            ? "SVG"
            : Loc.K("Item.Image");
        // Text size is 16% of the height, kept between 9 and 16. Height 50 gives 8, raised to 9.
        // Height 200 gives 32, capped at 16.
        _imagePlaceholderTextPaint.TextSize = Math.Max(9f, Math.Min(16f, rect.Height * 0.16f));
        var textBounds = new SKRect();
        _imagePlaceholderTextPaint.MeasureText(placeholderText, ref textBounds);
        // Measured glyph bounds centre the text exactly, with the bounds offsets removed.
        var textX = rect.MidX - textBounds.Width * 0.5f - textBounds.Left;
        var textY = rect.MidY - textBounds.Height * 0.5f - textBounds.Top;
        canvas.DrawText(placeholderText, textX, textY, _imagePlaceholderTextPaint);
    }

    private SKBitmap? GetCachedRasterBitmap(string? imagePath)
    {
        // A blank path returns null, so the caller shows the placeholder.
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return null;
        }

        try
        {
            // The full path is the cache key. Each call checks the file's existence and metadata
            // on disk.
            var fullPath = Path.GetFullPath(imagePath);
            var fileInfo = new FileInfo(fullPath);
            if (!fileInfo.Exists)
            {
                // A file that has disappeared is evicted and its bitmap disposed.
                RemoveCachedRasterBitmap(fullPath);
                return null;
            }

            // A cached bitmap is reused only while the file's last write time and length still
            // match.
            if (_imageCache.TryGetValue(fullPath, out var cached) &&
                cached.Matches(fileInfo))
            {
                return cached.Bitmap;
            }

            // The stale entry is evicted before decoding, so its bitmap is disposed even if the
            // new decode fails.
            RemoveCachedRasterBitmap(fullPath);
            using var stream = File.OpenRead(fullPath);
            var bitmap = SKBitmap.Decode(stream);
            // A decode with no pixels is treated as a failure, and a partial bitmap is disposed.
            if (bitmap is null || bitmap.Width <= 0 || bitmap.Height <= 0)
            {
                bitmap?.Dispose();
                return null;
            }

            // The cache owns the new bitmap. Callers draw it but never dispose it.
            _imageCache[fullPath] = new CachedRasterImage(
                fullPath,
                fileInfo.LastWriteTimeUtc,
                fileInfo.Length,
                bitmap);
            return bitmap;
        }
        catch
        {
            // Any exception here, from a bad path, denied access or an I/O error, yields null and
            // a placeholder instead of a failed paint.
            return null;
        }
    }

    private void RemoveCachedRasterBitmap(string fullPath)
    {
        // Eviction disposes the bitmap before removing the key.
        if (_imageCache.TryGetValue(fullPath, out var cached))
        {
            cached.Dispose();
            _imageCache.Remove(fullPath);
        }
    }

    /// <summary>
    /// Cache entry holding a decoded bitmap with the file time and length it came from. Disposing
    /// the entry frees the bitmap.
    /// </summary>
    private sealed class CachedRasterImage : IDisposable
    {
        public CachedRasterImage(string path, DateTime lastWriteUtc, long length, SKBitmap bitmap)
        {
            Path = path;
            LastWriteUtc = lastWriteUtc;
            Length = length;
            Bitmap = bitmap;
        }

        public string Path { get; }
        public DateTime LastWriteUtc { get; }
        public long Length { get; }
        public SKBitmap Bitmap { get; }

        /// <summary>
        /// An entry matches only the same path, with case ignored, the same time and length, and a
        /// bitmap with pixels.
        /// </summary>
        public bool Matches(FileInfo info) =>
            string.Equals(Path, info.FullName, StringComparison.OrdinalIgnoreCase) &&
            LastWriteUtc == info.LastWriteTimeUtc &&
            Length == info.Length &&
            Bitmap.Width > 0 &&
            Bitmap.Height > 0;

        public void Dispose() => Bitmap.Dispose();
    }

    private void DrawTextItem(SKCanvas canvas, WorkspaceRenderItem item)
    {
        // Text with outline paths is drawn as stroked outlines only and never filled.
        if (item.OutlinePaths.Count > 0)
        {
            foreach (var outlinePath in item.OutlinePaths)
            {
                using var path = new SKPath();
                // Outlines that yield no segment are skipped.
                if (!BuildSkiaPathFromRenderPath(path, outlinePath))
                {
                    continue;
                }

                if (outlinePath.IsClosed)
                {
                    path.Close();
                }

                canvas.DrawPath(path, _vectorStrokePaint);
            }

            return;
        }

        // Without outlines the text is drawn with a font. Blank text uses the string from Loc.K
        // for the text key. The size has a floor of 6.
        var textValue = string.IsNullOrWhiteSpace(item.Text) ? Loc.K("Item.Text") : item.Text;
        _textPaint.Color = GetItemColor(item);
        _textPaint.TextSize = (float)Math.Max(6, item.FontSize);
        var bounds = new SKRect();
        _textPaint.MeasureText(textValue, ref bounds);
        var width = (float)Math.Max(1, item.Width);
        var height = (float)Math.Max(1, item.Height);
        // The glyph bounds are fitted into the item box keeping their aspect. Bounds 40 × 10 in an
        // 80 × 30 box give scales 2 and 3, so 2 is used. The scale has a floor of 0.1.
        var scaleX = bounds.Width > 0 ? width / bounds.Width : 1f;
        var scaleY = bounds.Height > 0 ? height / bounds.Height : 1f;
        var fitScale = Math.Max(0.1f, Math.Min(scaleX, scaleY));
        canvas.Save();
        canvas.Scale(fitScale, fitScale);
        // Offsetting by the bounds puts the top-left of the glyph box at the item origin.
        canvas.DrawText(textValue, -bounds.Left, -bounds.Top, _textPaint);
        canvas.Restore();
    }

    private static bool BuildSkiaPathFromRenderPath(SKPath path, WorkspaceRenderPath renderPath)
    {
        // Bezier segments take precedence, and later segments continue from the previous End.
        if (renderPath.BezierSegments.Count > 0)
        {
            var first = renderPath.BezierSegments[0];
            path.MoveTo((float)first.Start.X, (float)first.Start.Y);
            foreach (var segment in renderPath.BezierSegments)
            {
                path.CubicTo(
                    (float)segment.Control1.X,
                    (float)segment.Control1.Y,
                    (float)segment.Control2.X,
                    (float)segment.Control2.Y,
                    (float)segment.End.X,
                    (float)segment.End.Y);
            }

            return true;
        }

        if (renderPath.Points.Count == 0)
        {
            return false;
        }

        var firstPoint = renderPath.Points[0];
        path.MoveTo((float)firstPoint.X, (float)firstPoint.Y);
        for (var index = 1; index < renderPath.Points.Count; index++)
        {
            var point = renderPath.Points[index];
            path.LineTo((float)point.X, (float)point.Y);
        }

        // A single point gives false even though the path already has its move. The caller then
        // discards the path.
        return renderPath.Points.Count >= 2;
    }

    private static void ApplyItemTransform(SKCanvas canvas, WorkspaceRenderItem item)
    {
        var width = (float)Math.Max(0.01, item.Width);
        var height = (float)Math.Max(0.01, item.Height);

        // First moves the local origin to the item position.
        canvas.Translate((float)item.X, (float)item.Y);
        // Rotation and mirroring are applied only when needed. Rotations under 0.001 degrees count
        // as none.
        if (Math.Abs(item.RotationDegrees) > 0.001 || item.MirrorHorizontal || item.MirrorVertical)
        {
            // The pivot defaults to the box centre when the transform centre is not finite.
            var centerX = !double.IsNaN(item.TransformCenterX) && !double.IsInfinity(item.TransformCenterX)
                ? (float)item.TransformCenterX
                : width * 0.5f;
            var centerY = !double.IsNaN(item.TransformCenterY) && !double.IsInfinity(item.TransformCenterY)
                ? (float)item.TransformCenterY
                : height * 0.5f;

            // Each Skia call multiplies before the existing matrix, so points are mirrored first,
            // then rotated, all about the pivot.
            canvas.Translate(centerX, centerY);
            if (Math.Abs(item.RotationDegrees) > 0.001)
            {
                canvas.RotateDegrees((float)item.RotationDegrees);
            }

            if (item.MirrorHorizontal || item.MirrorVertical)
            {
                canvas.Scale(item.MirrorHorizontal ? -1f : 1f, item.MirrorVertical ? -1f : 1f);
            }

            canvas.Translate(-centerX, -centerY);
        }
    }

    /// <summary>
    /// Any other operation uses BorderColor.
    /// </summary>
    private static SKColor GetOperationColor(WorkspaceRenderOperationKind operation) => operation switch
    {
        WorkspaceRenderOperationKind.Cut => CutColor,
        WorkspaceRenderOperationKind.Engrave => EngraveColor,
        WorkspaceRenderOperationKind.EngraveFill => EngraveFillColor,
        WorkspaceRenderOperationKind.Guide => GuideColor,
        _ => BorderColor
    };

    private static SKColor GetItemColor(WorkspaceRenderItem item)
    {
        // A colour that SKColor.TryParse accepts overrides the operation colour, with its alpha
        // capped at 235. An opaque red gets alpha 235.
        return !string.IsNullOrWhiteSpace(item.ColorHex) &&
               SKColor.TryParse(item.ColorHex, out var customColor)
            ? customColor.WithAlpha(customColor.Alpha > 235 ? (byte)235 : customColor.Alpha)
            : GetOperationColor(item.Operation);
    }

    private void DrawLaserPreview(
        SKCanvas canvas,
        WorkspaceLaserPreviewSnapshot preview,
        double offsetX,
        double offsetY,
        double scale,
        double pixelsPerDipX,
        double pixelsPerDipY)
    {
        // A null, hidden or empty preview draws nothing.
        if (preview is null || !preview.IsVisible || preview.Paths.Count == 0)
        {
            return;
        }

        // Same world-to-pixel transform as DrawWorkspaceItems, so preview points are world units.
        canvas.Save();
        canvas.Translate(
            (float)DipToPixel(offsetX, pixelsPerDipX),
            (float)DipToPixel(offsetY, pixelsPerDipY));
        canvas.Scale(
            (float)(scale * pixelsPerDipX),
            (float)(scale * pixelsPerDipY));

        // Dims the machine area before the paths are drawn so that only the paths stand out.
        if (preview.AttenuateWorkspace)
        {
            var machineRect = new SKRect(
                0,
                0,
                (float)Math.Max(1, preview.MachineWidth),
                (float)Math.Max(1, preview.MachineHeight));
            canvas.DrawRect(machineRect, _laserPreviewFadePaint);
        }

        // Widths are in world units and shrink with zoom. At scale 2 the stroke is 0.825 units,
        // 1.65 DIP. At scale 0.2, 8.25 clamps to 2.4 units, 0.48 DIP.
        var strokeWidth = (float)Math.Clamp(1.65 / scale, 0.45, 2.4);
        var rapidWidth = (float)Math.Clamp(1.0 / scale, 0.35, 1.8);
        _laserPreviewStrokePaint.StrokeWidth = strokeWidth;
        _laserPreviewRapidPaint.StrokeWidth = rapidWidth;

        // Burn paths are drawn first, then rapid moves over them when they are enabled.
        foreach (var previewPath in preview.Paths)
        {
            // With ShowOnlyWarningPaths, every non-warning path is skipped.
            if (preview.ShowOnlyWarningPaths && !IsLaserPreviewWarningPath(previewPath))
            {
                continue;
            }

            DrawLaserPreviewPath(canvas, previewPath, _laserPreviewStrokePaint, preview, scale);
        }

        if (preview.ShowRapidMoves)
        {
            foreach (var previewPath in preview.RapidMoves)
            {
                if (preview.ShowOnlyWarningPaths && !IsLaserPreviewWarningPath(previewPath))
                {
                    continue;
                }

                DrawLaserPreviewPath(canvas, previewPath, _laserPreviewRapidPaint, preview, scale);
            }
        }

        canvas.Restore();
    }

    /// <summary>
    /// Warning paths lie outside the machine, are flagged suspicious, or are open cut paths that
    /// are not rapid moves and are not marked as intentional.
    /// </summary>
    private static bool IsLaserPreviewWarningPath(WorkspaceLaserPreviewPath previewPath) =>
        previewPath.IsOutsideMachineArea ||
        previewPath.IsSuspicious ||
        (!previewPath.IsRapidMove &&
         previewPath.Operation == WorkspaceRenderOperationKind.Cut &&
         !previewPath.IsClosed &&
         !previewPath.IsIntentionalOpenCut);

    private void DrawLaserPreviewPath(
        SKCanvas canvas,
        WorkspaceLaserPreviewPath previewPath,
        SKPaint paint,
        WorkspaceLaserPreviewSnapshot preview,
        double scale)
    {
        // A path needs at least two points to form a segment.
        if (previewPath.Points.Count < 2)
        {
            return;
        }

        // Warning red outranks the rapid colour, which outranks the operation colour. The shared
        // paint takes the chosen colour.
        var color = previewPath.IsOutsideMachineArea || previewPath.IsSuspicious
            ? PreviewWarningColor
            : previewPath.IsRapidMove
                ? PreviewRapidColor
                : GetOperationColor(previewPath.Operation);
        paint.Color = color;

        using var path = new SKPath();
        var firstPoint = previewPath.Points[0];
        path.MoveTo((float)firstPoint.X, (float)firstPoint.Y);
        for (var index = 1; index < previewPath.Points.Count; index++)
        {
            var point = previewPath.Points[index];
            path.LineTo((float)point.X, (float)point.Y);
        }

        canvas.DrawPath(path, paint);

        // Decorations are layered in order: direction arrow, order badge, role tag, then the
        // warning marker on top.
        if (preview.ShowDirectionArrows)
        {
            DrawLaserPreviewDirectionMarker(canvas, previewPath, color, scale);
        }

        // Order badges appear only on non-rapid paths numbered 1 through 250.
        if (preview.ShowOrderNumbers &&
            !previewPath.IsRapidMove &&
            previewPath.OrderIndex > 0 &&
            previewPath.OrderIndex <= 250)
        {
            DrawLaserPreviewOrderLabel(canvas, previewPath, color, scale);
        }

        // Role tags appear only on non-rapid cut paths.
        if (preview.ShowCutRoleLabels &&
            !previewPath.IsRapidMove &&
            previewPath.Operation == WorkspaceRenderOperationKind.Cut)
        {
            DrawLaserPreviewCutRoleLabel(canvas, previewPath, color, scale);
        }

        if (preview.ShowWarningMarkers)
        {
            DrawLaserPreviewWarningMarker(canvas, previewPath, scale);
        }
    }

    private static WorkspaceRenderPoint GetPathCenter(IReadOnlyList<WorkspaceRenderPoint> points)
    {
        // An empty list gives the origin. Otherwise the centre is the centre of the bounding box,
        // not the average of the points.
        if (points.Count == 0)
        {
            return new WorkspaceRenderPoint(0, 0);
        }

        var minX = points.Min(point => point.X);
        var minY = points.Min(point => point.Y);
        var maxX = points.Max(point => point.X);
        var maxY = points.Max(point => point.Y);
        return new WorkspaceRenderPoint((minX + maxX) * 0.5, (minY + maxY) * 0.5);
    }

    private void DrawLaserPreviewDirectionMarker(
        SKCanvas canvas,
        WorkspaceLaserPreviewPath previewPath,
        SKColor color,
        double scale)
    {
        // The arrow sits on the longest segment, where it is easiest to see.
        if (!TryGetRepresentativeSegment(previewPath.Points, out var from, out var to))
        {
            return;
        }

        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        if (length <= 0.001)
        {
            return;
        }

        var ux = dx / length;
        var uy = dy / length;
        // (px, py) is the unit direction turned 90 degrees and gives the arrow's width axis.
        var px = -uy;
        var py = ux;
        // Size in world units, kept readable across zoom. At scale 2 it is 3.5 long and 1.68 wide
        // each side.
        var arrowLengthMm = Math.Clamp(7.0 / Math.Max(0.001, scale), 1.6, 5.5);
        var arrowWidthMm = arrowLengthMm * 0.48;
        var midX = (from.X + to.X) * 0.5;
        var midY = (from.Y + to.Y) * 0.5;
        // The tip lies 55% of the length ahead of the segment midpoint and the base 45% behind, so
        // the arrow straddles the midpoint.
        var tipX = midX + ux * arrowLengthMm * 0.55;
        var tipY = midY + uy * arrowLengthMm * 0.55;
        var baseX = midX - ux * arrowLengthMm * 0.45;
        var baseY = midY - uy * arrowLengthMm * 0.45;

        _laserPreviewArrowPaint.Color = color;
        using var arrow = new SKPath();
        arrow.MoveTo((float)tipX, (float)tipY);
        arrow.LineTo((float)(baseX + px * arrowWidthMm), (float)(baseY + py * arrowWidthMm));
        arrow.LineTo((float)(baseX - px * arrowWidthMm), (float)(baseY - py * arrowWidthMm));
        arrow.Close();
        canvas.DrawPath(arrow, _laserPreviewArrowPaint);
    }

    private void DrawLaserPreviewOrderLabel(
        SKCanvas canvas,
        WorkspaceLaserPreviewPath previewPath,
        SKColor color,
        double scale)
    {
        // The badge is placed at the path's first point.
        var anchor = previewPath.Points[0];
        // At scale 2 the radius is 4 and the text 4.25. The dark ring is 16% of the radius, at
        // least 0.4.
        var radius = (float)Math.Clamp(8.0 / Math.Max(0.001, scale), 2.4, 6.2);
        var textSize = (float)Math.Clamp(8.5 / Math.Max(0.001, scale), 2.4, 5.8);
        var x = (float)anchor.X;
        var y = (float)anchor.Y;

        _laserPreviewOrderFillPaint.Color = color;
        _laserPreviewOrderStrokePaint.StrokeWidth = Math.Max(0.4f, radius * 0.16f);
        _laserPreviewOrderTextPaint.TextSize = textSize;
        canvas.DrawCircle(x, y, radius, _laserPreviewOrderFillPaint);
        canvas.DrawCircle(x, y, radius, _laserPreviewOrderStrokePaint);
        // The 0.36 × size drop centres the digits vertically in the circle.
        canvas.DrawText(
            previewPath.OrderIndex.ToString(),
            x,
            y + textSize * 0.36f,
            _laserPreviewOrderTextPaint);
    }

    /// <summary>
    /// Names the cut's role the way the diagnostics panel counts it: EXT for the primary outer
    /// contour, INT for a closed inner cut, APERTO for an open one. The tag sits on the centre of
    /// the path's bounds, framed in the path colour, with a size of about 8 screen px.
    /// </summary>
    private void DrawLaserPreviewCutRoleLabel(
        SKCanvas canvas,
        WorkspaceLaserPreviewPath previewPath,
        SKColor color,
        double scale)
    {
        // EXT outranks INT: a primary outer path is tagged EXT even when it is closed.
        var label = previewPath.IsPrimaryOuter ? "EXT" : previewPath.IsClosed ? "INT" : Loc.T("APERTO");
        var center = GetPathCenter(previewPath.Points);
        var textSize = (float)Math.Clamp(8.0 / Math.Max(0.001, scale), 2.2, 5.4);
        _laserPreviewRoleLabelTextPaint.TextSize = textSize;
        var halfWidth = _laserPreviewRoleLabelTextPaint.MeasureText(label) * 0.5f + textSize * 0.4f;
        var halfHeight = textSize * 0.7f;
        var rect = new SKRect(
            (float)center.X - halfWidth,
            (float)center.Y - halfHeight,
            (float)center.X + halfWidth,
            (float)center.Y + halfHeight);
        // The coloured frame is the tag rectangle grown by 12% of the text size. At scale 2, text
        // 4 gives a frame of 0.48 and corner radius 1.2.
        var frame = textSize * 0.12f;
        var radius = textSize * 0.3f;

        _laserPreviewOrderFillPaint.Color = color;
        canvas.DrawRoundRect(new SKRect(rect.Left - frame, rect.Top - frame, rect.Right + frame, rect.Bottom + frame), radius, radius, _laserPreviewOrderFillPaint);
        canvas.DrawRoundRect(rect, radius, radius, _laserPreviewRoleLabelFillPaint);
        canvas.DrawText(label, rect.MidX, rect.MidY + textSize * 0.36f, _laserPreviewRoleLabelTextPaint);
    }

    /// <summary>
    /// Marks a warning path (see IsLaserPreviewWarningPath) with a red triangle and "!" standing
    /// above its first point, clear of the order badge there. Other paths get no marker.
    /// </summary>
    private void DrawLaserPreviewWarningMarker(
        SKCanvas canvas,
        WorkspaceLaserPreviewPath previewPath,
        double scale)
    {
        if (!IsLaserPreviewWarningPath(previewPath))
        {
            return;
        }

        // At scale 2 the badge radius is 4 and the size 5, so the triangle spans from 9 to 4 units
        // above the first point.
        var anchor = previewPath.Points[0];
        var badgeRadius = (float)Math.Clamp(8.0 / Math.Max(0.001, scale), 2.4, 6.2);
        var size = (float)Math.Clamp(10.0 / Math.Max(0.001, scale), 2.8, 7.0);
        var x = (float)anchor.X;
        var bottom = (float)anchor.Y - badgeRadius;
        var top = bottom - size;

        using var triangle = new SKPath();
        triangle.MoveTo(x, top);
        triangle.LineTo(x + size * 0.58f, bottom);
        triangle.LineTo(x - size * 0.58f, bottom);
        triangle.Close();
        _laserPreviewArrowPaint.Color = PreviewWarningColor;
        // Changes the shared ring width and text size. DrawLaserPreviewOrderLabel sets both again
        // on its next call.
        _laserPreviewOrderStrokePaint.StrokeWidth = Math.Max(0.3f, size * 0.08f);
        canvas.DrawPath(triangle, _laserPreviewArrowPaint);
        canvas.DrawPath(triangle, _laserPreviewOrderStrokePaint);
        _laserPreviewOrderTextPaint.TextSize = size * 0.62f;
        canvas.DrawText("!", x, bottom - size * 0.14f, _laserPreviewOrderTextPaint);
    }

    private static bool TryGetRepresentativeSegment(
        IReadOnlyList<WorkspaceRenderPoint> points,
        out WorkspaceRenderPoint from,
        out WorkspaceRenderPoint to)
    {
        from = default;
        to = default;

        // The strict comparison keeps the earliest of equally long segments.
        var longestLength = 0d;
        var longestIndex = -1;
        for (var index = 1; index < points.Count; index++)
        {
            var start = points[index - 1];
            var end = points[index];
            var dx = end.X - start.X;
            var dy = end.Y - start.Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            if (length > longestLength)
            {
                longestLength = length;
                longestIndex = index;
            }
        }

        // Fails for fewer than two points or when every segment is at most 0.001 long.
        if (longestIndex < 1 || longestLength <= 0.001)
        {
            return false;
        }

        from = points[longestIndex - 1];
        to = points[longestIndex];
        return true;
    }

    private void DrawSelectionAdorner(
        SKCanvas canvas,
        WorkspaceSelectionAdornerSnapshot selection,
        double offsetX,
        double offsetY,
        double scale,
        double pixelsPerDipX,
        double pixelsPerDipY)
    {
        // With no selection, nothing is drawn.
        if (selection is null || !selection.HasSelection)
        {
            return;
        }

        // Selection strokes get 35% wider while a camera frame is visible.
        var hasCameraOverlay = HasVisibleCameraOverlay();
        _selectionLinePaint.StrokeWidth = 1.15f * (hasCameraOverlay ? CameraOverlaySelectionStrokeBoost : 1f);
        _selectionConnectorPaint.StrokeWidth = 1f * (hasCameraOverlay ? CameraOverlaySelectionStrokeBoost : 1f);

        // Corners come from the custom quad when one is set, or otherwise from the axis-aligned
        // bounds. Everything below is in screen pixels, so handle sizes stay constant at every
        // zoom.
        var topLeft = selection.HasCustomQuad
            ? WorldToScreenPixel(selection.TopLeft.X, selection.TopLeft.Y, offsetX, offsetY, scale, pixelsPerDipX, pixelsPerDipY)
            : WorldToScreenPixel(selection.Left, selection.Top, offsetX, offsetY, scale, pixelsPerDipX, pixelsPerDipY);
        var topRight = selection.HasCustomQuad
            ? WorldToScreenPixel(selection.TopRight.X, selection.TopRight.Y, offsetX, offsetY, scale, pixelsPerDipX, pixelsPerDipY)
            : WorldToScreenPixel(selection.Right, selection.Top, offsetX, offsetY, scale, pixelsPerDipX, pixelsPerDipY);
        var bottomRight = selection.HasCustomQuad
            ? WorldToScreenPixel(selection.BottomRight.X, selection.BottomRight.Y, offsetX, offsetY, scale, pixelsPerDipX, pixelsPerDipY)
            : WorldToScreenPixel(selection.Right, selection.Bottom, offsetX, offsetY, scale, pixelsPerDipX, pixelsPerDipY);
        var bottomLeft = selection.HasCustomQuad
            ? WorldToScreenPixel(selection.BottomLeft.X, selection.BottomLeft.Y, offsetX, offsetY, scale, pixelsPerDipX, pixelsPerDipY)
            : WorldToScreenPixel(selection.Left, selection.Bottom, offsetX, offsetY, scale, pixelsPerDipX, pixelsPerDipY);

        // Any non-finite corner aborts the whole adorner.
        if (!IsFinite(topLeft) || !IsFinite(topRight) || !IsFinite(bottomRight) || !IsFinite(bottomLeft))
        {
            return;
        }

        // When the quad's bounding box is under 1 px wide or tall, nothing at all is drawn,
        // including nodes and Bezier handles.
        var aabbLeft = new SKPoint(
            Math.Min(Math.Min(topLeft.X, topRight.X), Math.Min(bottomRight.X, bottomLeft.X)),
            Math.Min(Math.Min(topLeft.Y, topRight.Y), Math.Min(bottomRight.Y, bottomLeft.Y)));
        var aabbRight = new SKPoint(
            Math.Max(Math.Max(topLeft.X, topRight.X), Math.Max(bottomRight.X, bottomLeft.X)),
            Math.Max(Math.Max(topLeft.Y, topRight.Y), Math.Max(bottomRight.Y, bottomLeft.Y)));
        if (!IsUsableScreenRect(aabbLeft, aabbRight))
        {
            return;
        }

        // The quad is pushed 3 px outward along its own sides, so the outline clears the shape.
        InflateSelectionQuad(
            topLeft,
            topRight,
            bottomRight,
            bottomLeft,
            SelectionBoundsOuterOffsetPx,
            out var selectionTopLeft,
            out var selectionTopRight,
            out var selectionBottomRight,
            out var selectionBottomLeft);

        // Shape outline paths, when present, replace the rectangular box outline.
        if (selection.ShapeOutlinePaths.Count > 0)
        {
            DrawSelectionShapeOutlines(canvas, selection.ShapeOutlinePaths, offsetX, offsetY, scale, pixelsPerDipX, pixelsPerDipY);
        }
        else
        {
            DrawSelectionBounds(canvas, selectionTopLeft, selectionTopRight, selectionBottomRight, selectionBottomLeft);
        }
        // Side handles sit on the inflated quad, not on the shape outline.
        if (selection.ShowSideHandles)
        {
            DrawSelectionSideHandles(canvas, selectionTopLeft, selectionTopRight, selectionBottomRight, selectionBottomLeft);
        }

        // The rotation handle uses its own world point. A dashed connector runs from the top edge
        // midpoint of the inflated quad to a 16 px round handle with an arrow icon.
        if (selection.ShowRotationHandle)
        {
            var rotationHandle = WorldToScreenPixel(
                selection.RotationHandle.X,
                selection.RotationHandle.Y,
                offsetX,
                offsetY,
                scale,
                pixelsPerDipX,
                pixelsPerDipY);

            var topCenter = new SKPoint(
                (selectionTopLeft.X + selectionTopRight.X) * 0.5f,
                (selectionTopLeft.Y + selectionTopRight.Y) * 0.5f);

            canvas.DrawLine(topCenter, rotationHandle, _selectionConnectorPaint);
            DrawRoundHandle(canvas, rotationHandle, 16);
            DrawRotationHandleIcon(canvas, rotationHandle);
        }

        if (selection.ShowCenterAnchor)
        {
            var centerAnchor = WorldToScreenPixel(
                selection.CenterAnchor.X,
                selection.CenterAnchor.Y,
                offsetX,
                offsetY,
                scale,
                pixelsPerDipX,
                pixelsPerDipY);

            DrawCenterAnchorHandle(canvas, centerAnchor);
        }

        // The wave guide polyline needs at least two points. Its nodes are drawn active in yellow,
        // larger, or otherwise in orange.
        if (selection.ShowTextWaveControls)
        {
            if (selection.TextWaveGuidePoints.Count > 1)
            {
                using var guidePath = new SKPath();
                var firstGuidePoint = selection.TextWaveGuidePoints[0];
                var firstGuide = WorldToScreenPixel(
                    firstGuidePoint.X,
                    firstGuidePoint.Y,
                    offsetX,
                    offsetY,
                    scale,
                    pixelsPerDipX,
                    pixelsPerDipY);
                guidePath.MoveTo(firstGuide);
                for (var index = 1; index < selection.TextWaveGuidePoints.Count; index++)
                {
                    var guidePoint = selection.TextWaveGuidePoints[index];
                    var screenPoint = WorldToScreenPixel(
                        guidePoint.X,
                        guidePoint.Y,
                        offsetX,
                        offsetY,
                        scale,
                        pixelsPerDipX,
                        pixelsPerDipY);
                    guidePath.LineTo(screenPoint);
                }

                canvas.DrawPath(guidePath, _selectionConnectorPaint);
            }

            for (var index = 0; index < selection.TextWaveNodePoints.Count; index++)
            {
                var nodePoint = selection.TextWaveNodePoints[index];
                var screen = WorldToScreenPixel(
                    nodePoint.X,
                    nodePoint.Y,
                    offsetX,
                    offsetY,
                    scale,
                    pixelsPerDipX,
                    pixelsPerDipY);
                var isActive = index == selection.ActiveTextWaveNodeIndex;
                _nodeFillPaint.Color = isActive ? ActiveNodeHandleFillColor : SelectedNodeHandleFillColor;
                _nodeStrokePaint.Color = isActive ? ActiveNodeHandleStrokeColor : NodeHandleStrokeColor;
                var radius = isActive ? 6f : 5.2f;
                canvas.DrawCircle(screen, radius, _nodeFillPaint);
                canvas.DrawCircle(screen, radius, _nodeStrokePaint);
            }
        }

        // A dashed connector runs from the curve anchor to the handle, with a curve icon on a 16
        // px handle.
        if (selection.ShowTextCurveHandle)
        {
            var curveAnchor = WorldToScreenPixel(
                selection.TextCurveAnchor.X,
                selection.TextCurveAnchor.Y,
                offsetX,
                offsetY,
                scale,
                pixelsPerDipX,
                pixelsPerDipY);
            var curveHandle = WorldToScreenPixel(
                selection.TextCurveHandle.X,
                selection.TextCurveHandle.Y,
                offsetX,
                offsetY,
                scale,
                pixelsPerDipX,
                pixelsPerDipY);
            canvas.DrawLine(curveAnchor, curveHandle, _selectionConnectorPaint);
            DrawRoundHandle(canvas, curveHandle, 16);
            DrawCurveHandleIcon(canvas, curveHandle);
        }

        // A corner marker counts as selected when its index appears in SelectedShapeCornerIndices.
        // Selected markers are yellow, 7 px in radius; others are cyan, 5.6 px.
        if (selection.ShowShapeCornerSelectionMarkers)
        {
            for (var index = 0; index < selection.ShapeCornerSelectionMarkers.Count; index++)
            {
                var markerPoint = selection.ShapeCornerSelectionMarkers[index];
                var screen = WorldToScreenPixel(
                    markerPoint.X,
                    markerPoint.Y,
                    offsetX,
                    offsetY,
                    scale,
                    pixelsPerDipX,
                    pixelsPerDipY);
                var isSelected = selection.SelectedShapeCornerIndices.Contains(index);
                _nodeFillPaint.Color = isSelected ? ActiveNodeHandleFillColor : NodeHandleFillColor;
                _nodeStrokePaint.Color = isSelected ? ActiveNodeHandleStrokeColor : NodeHandleStrokeColor;
                var radius = isSelected ? 7f : 5.6f;
                canvas.DrawCircle(screen, radius, _nodeFillPaint);
                canvas.DrawCircle(screen, radius, _nodeStrokePaint);
            }
        }

        // The icon shows a chamfer or a round corner depending on the corner style. The
        // measurement label is optional.
        if (selection.ShowRectangleCornerRadiusHandle)
        {
            var radiusHandle = WorldToScreenPixel(
                selection.RectangleCornerRadiusHandle.X,
                selection.RectangleCornerRadiusHandle.Y,
                offsetX,
                offsetY,
                scale,
                pixelsPerDipX,
                pixelsPerDipY);
            var radiusAnchor = WorldToScreenPixel(
                selection.RectangleCornerRadiusAnchor.X,
                selection.RectangleCornerRadiusAnchor.Y,
                offsetX,
                offsetY,
                scale,
                pixelsPerDipX,
                pixelsPerDipY);
            canvas.DrawLine(radiusAnchor, radiusHandle, _selectionConnectorPaint);
            DrawRoundHandle(canvas, radiusHandle, 16);
            if (selection.IsRectangleCornerChamfered)
            {
                DrawCornerChamferHandleIcon(canvas, radiusHandle);
            }
            else
            {
                DrawCornerRadiusHandleIcon(canvas, radiusHandle);
            }

            if (selection.ShowRectangleCornerRadiusMeasurement)
            {
                DrawRectangleCornerRadiusMeasurement(canvas, selection, radiusAnchor, radiusHandle);
            }
        }

        // Selected Bezier segments, then their handles, then nodes, then mode markers are drawn in
        // that order, so nodes cover handle lines and markers sit on top.
        if (selection.SelectedBezierSegments.Count > 0)
        {
            DrawSelectedBezierSegments(canvas, selection, offsetX, offsetY, scale, pixelsPerDipX, pixelsPerDipY);
        }

        if (selection.BezierHandles.Count > 0)
        {
            DrawBezierHandleAdorners(canvas, selection, offsetX, offsetY, scale, pixelsPerDipX, pixelsPerDipY);
        }

        if (selection.NodePoints.Count > 0)
        {
            for (var index = 0; index < selection.NodePoints.Count; index++)
            {
                var node = selection.NodePoints[index];
                var screen = WorldToScreenPixel(node.X, node.Y, offsetX, offsetY, scale, pixelsPerDipX, pixelsPerDipY);
                // The active node also counts as selected. It is yellow with radius 5.2; selected
                // nodes are orange with 4.8, and the rest cyan with 4.25.
                var isActive = index == selection.ActiveNodeIndex;
                var isSelected = isActive || selection.SelectedNodeIndices.Contains(index);
                _nodeFillPaint.Color = isActive
                    ? ActiveNodeHandleFillColor
                    : isSelected
                        ? SelectedNodeHandleFillColor
                        : NodeHandleFillColor;
                _nodeStrokePaint.Color = isSelected ? ActiveNodeHandleStrokeColor : NodeHandleStrokeColor;
                var radius = isActive ? 5.2f : isSelected ? 4.8f : 4.25f;
                canvas.DrawCircle(screen, radius, _nodeFillPaint);
                canvas.DrawCircle(screen, radius, _nodeStrokePaint);
            }

        }

        if (selection.BezierNodeModeMarkers.Count > 0)
        {
            DrawBezierNodeModeMarkers(canvas, selection, offsetX, offsetY, scale, pixelsPerDipX, pixelsPerDipY);
        }
    }

    private void DrawRectangleCornerRadiusMeasurement(
        SKCanvas canvas,
        WorkspaceSelectionAdornerSnapshot selection,
        SKPoint radiusAnchor,
        SKPoint radiusPoint)
    {
        var label = selection.RectangleCornerRadiusMeasurementText;
        if (string.IsNullOrWhiteSpace(label))
        {
            return;
        }

        // Direction from the anchor to the handle. A zero-length direction falls back to the
        // up-right diagonal.
        var direction = new SKPoint(radiusPoint.X - radiusAnchor.X, radiusPoint.Y - radiusAnchor.Y);
        var length = (float)Math.Sqrt((direction.X * direction.X) + (direction.Y * direction.Y));
        if (length <= 0.001f)
        {
            direction = new SKPoint(1f, -1f);
            length = (float)Math.Sqrt(2.0);
        }

        direction = new SKPoint(direction.X / length, direction.Y / length);
        // The label centre sits 24 px beyond the handle along that direction.
        var labelCenter = new SKPoint(
            radiusPoint.X + direction.X * 24f,
            radiusPoint.Y + direction.Y * 24f);
        var angle = NormalizeReadableLabelAngle((float)selection.RectangleCornerRadiusRotationDegrees);
        var labelSize = MeasureWorkspaceOverlayLabel(label, prominent: true);
        // The label rectangle is built around the origin, then translated and rotated, so the text
        // turns with the rectangle.
        var labelRect = new SKRect(
            -labelSize.Width * 0.5f,
            -labelSize.Height * 0.5f,
            labelSize.Width * 0.5f,
            labelSize.Height * 0.5f);

        canvas.Save();
        canvas.Translate(labelCenter.X, labelCenter.Y);
        canvas.RotateDegrees(angle);
        DrawWorkspaceOverlayLabel(canvas, label, labelRect, prominent: true);
        canvas.Restore();
    }

    private static float NormalizeReadableLabelAngle(float angleDegrees)
    {
        // Folds any angle into (-90, 90] so the text never reads upside down. 135 becomes -45, and
        // 200 becomes -160 and then 20.
        var normalized = angleDegrees % 360f;
        if (normalized > 180f)
        {
            normalized -= 360f;
        }
        else if (normalized < -180f)
        {
            normalized += 360f;
        }

        if (normalized > 90f)
        {
            normalized -= 180f;
        }
        else if (normalized < -90f)
        {
            normalized += 180f;
        }

        return normalized;
    }

    private void DrawSelectedBezierSegments(
        SKCanvas canvas,
        WorkspaceSelectionAdornerSnapshot selection,
        double offsetX,
        double offsetY,
        double scale,
        double pixelsPerDipX,
        double pixelsPerDipY)
    {
        // Each segment is drawn as its own cubic in screen space. Segments with a non-finite point
        // are skipped.
        foreach (var segment in selection.SelectedBezierSegments)
        {
            var start = WorldToScreenPixel(segment.Start.X, segment.Start.Y, offsetX, offsetY, scale, pixelsPerDipX, pixelsPerDipY);
            var control1 = WorldToScreenPixel(segment.Control1.X, segment.Control1.Y, offsetX, offsetY, scale, pixelsPerDipX, pixelsPerDipY);
            var control2 = WorldToScreenPixel(segment.Control2.X, segment.Control2.Y, offsetX, offsetY, scale, pixelsPerDipX, pixelsPerDipY);
            var end = WorldToScreenPixel(segment.End.X, segment.End.Y, offsetX, offsetY, scale, pixelsPerDipX, pixelsPerDipY);
            if (!IsFinite(start) || !IsFinite(control1) || !IsFinite(control2) || !IsFinite(end))
            {
                continue;
            }

            using var path = new SKPath();
            path.MoveTo(start);
            path.CubicTo(control1, control2, end);
            canvas.DrawPath(path, _selectedBezierSegmentPaint);
        }
    }

    private void DrawBezierHandleAdorners(
        SKCanvas canvas,
        WorkspaceSelectionAdornerSnapshot selection,
        double offsetX,
        double offsetY,
        double scale,
        double pixelsPerDipX,
        double pixelsPerDipY)
    {
        // A dashed line runs from the anchor to the control point, which gets an 8 px rounded
        // square. Non-finite pairs are skipped.
        foreach (var handle in selection.BezierHandles)
        {
            var anchor = WorldToScreenPixel(handle.Anchor.X, handle.Anchor.Y, offsetX, offsetY, scale, pixelsPerDipX, pixelsPerDipY);
            var control = WorldToScreenPixel(handle.Control.X, handle.Control.Y, offsetX, offsetY, scale, pixelsPerDipX, pixelsPerDipY);
            if (!IsFinite(anchor) || !IsFinite(control))
            {
                continue;
            }

            canvas.DrawLine(anchor, control, _bezierHandleLinePaint);
            DrawBezierControlHandle(canvas, control);
        }
    }

    private void DrawBezierNodeModeMarkers(
        SKCanvas canvas,
        WorkspaceSelectionAdornerSnapshot selection,
        double offsetX,
        double offsetY,
        double scale,
        double pixelsPerDipX,
        double pixelsPerDipY)
    {
        // The text size is fixed at 9.5 px, independent of OverlayLabelScale.
        _bezierNodeModeMarkerTextPaint.TextSize = 9.5f;
        foreach (var marker in selection.BezierNodeModeMarkers)
        {
            // Blank labels are skipped, which also keeps the one-character slice below valid.
            if (string.IsNullOrWhiteSpace(marker.Label))
            {
                continue;
            }

            var screen = WorldToScreenPixel(
                marker.Position.X,
                marker.Position.Y,
                offsetX,
                offsetY,
                scale,
                pixelsPerDipX,
                pixelsPerDipY);
            if (!IsFinite(screen))
            {
                continue;
            }

            const float markerOffset = 12f;
            const float markerWidth = 15f;
            const float markerHeight = 13f;
            // A 15 × 13 box centred 12 px right of and 12 px above the node.
            var markerRect = new SKRect(
                screen.X + markerOffset - markerWidth * 0.5f,
                screen.Y - markerOffset - markerHeight * 0.5f,
                screen.X + markerOffset + markerWidth * 0.5f,
                screen.Y - markerOffset + markerHeight * 0.5f);

            canvas.DrawRoundRect(markerRect, 4f, 4f, _bezierNodeModeMarkerFillPaint);
            canvas.DrawRoundRect(markerRect, 4f, 4f, _bezierNodeModeMarkerStrokePaint);
            // Only the first character of the trimmed label fits in the box.
            canvas.DrawText(
                marker.Label.Trim()[..1],
                markerRect.MidX,
                markerRect.MidY + 3.4f,
                _bezierNodeModeMarkerTextPaint);
        }
    }

    private static bool IsFinite(SKPoint point) =>
        !float.IsNaN(point.X) && !float.IsInfinity(point.X) &&
        !float.IsNaN(point.Y) && !float.IsInfinity(point.Y);

    private void DrawBezierControlHandle(SKCanvas canvas, SKPoint point)
    {
        const float size = 8f;
        var rect = new SKRect(point.X - size * 0.5f, point.Y - size * 0.5f, point.X + size * 0.5f, point.Y + size * 0.5f);
        canvas.DrawRoundRect(rect, 2f, 2f, _bezierHandleFillPaint);
        canvas.DrawRoundRect(rect, 2f, 2f, _bezierHandleStrokePaint);
    }

    private static void InflateSelectionQuad(
        SKPoint topLeft,
        SKPoint topRight,
        SKPoint bottomRight,
        SKPoint bottomLeft,
        float offset,
        out SKPoint inflatedTopLeft,
        out SKPoint inflatedTopRight,
        out SKPoint inflatedBottomRight,
        out SKPoint inflatedBottomLeft)
    {
        // The axes come from the quad's own top and left edges, so a rotated quad grows along its
        // sides. A degenerate edge falls back to the screen axes.
        var xAxis = NormalizeOrDefault(
            new SKPoint(topRight.X - topLeft.X, topRight.Y - topLeft.Y),
            new SKPoint(1f, 0f));
        var yAxis = NormalizeOrDefault(
            new SKPoint(bottomLeft.X - topLeft.X, bottomLeft.Y - topLeft.Y),
            new SKPoint(0f, 1f));

        // Each corner moves the offset outward along both axes. An axis-aligned top-left at (100,
        // 50) moves to (97, 47).
        inflatedTopLeft = new SKPoint(
            topLeft.X - xAxis.X * offset - yAxis.X * offset,
            topLeft.Y - xAxis.Y * offset - yAxis.Y * offset);
        inflatedTopRight = new SKPoint(
            topRight.X + xAxis.X * offset - yAxis.X * offset,
            topRight.Y + xAxis.Y * offset - yAxis.Y * offset);
        inflatedBottomRight = new SKPoint(
            bottomRight.X + xAxis.X * offset + yAxis.X * offset,
            bottomRight.Y + xAxis.Y * offset + yAxis.Y * offset);
        inflatedBottomLeft = new SKPoint(
            bottomLeft.X - xAxis.X * offset + yAxis.X * offset,
            bottomLeft.Y - xAxis.Y * offset + yAxis.Y * offset);
    }

    private static SKPoint NormalizeOrDefault(SKPoint vector, SKPoint fallback)
    {
        var length = MathF.Sqrt((vector.X * vector.X) + (vector.Y * vector.Y));
        // Near-zero or non-finite lengths return the fallback instead of dividing by them.
        if (length <= 0.001f || float.IsNaN(length) || float.IsInfinity(length))
        {
            return fallback;
        }

        return new SKPoint(vector.X / length, vector.Y / length);
    }

    private void DrawSelectionShapeOutlines(
        SKCanvas canvas,
        IReadOnlyList<WorkspaceRenderPath> outlinePaths,
        double offsetX,
        double offsetY,
        double scale,
        double pixelsPerDipX,
        double pixelsPerDipY)
    {
        if (outlinePaths == null || outlinePaths.Count == 0)
        {
            return;
        }

        foreach (var outlinePath in outlinePaths)
        {
            using var path = new SKPath();
            var hasStart = false;
            // Same geometry rules as item outlines, but each point is mapped to screen pixels,
            // because the adorner draws without a canvas transform.
            if (outlinePath.BezierSegments.Count > 0)
            {
                var firstSegment = outlinePath.BezierSegments[0];
                var firstStart = WorldToScreenPixel(
                    firstSegment.Start.X,
                    firstSegment.Start.Y,
                    offsetX,
                    offsetY,
                    scale,
                    pixelsPerDipX,
                    pixelsPerDipY);
                path.MoveTo(firstStart);
                hasStart = true;

                foreach (var segment in outlinePath.BezierSegments)
                {
                    var c1 = WorldToScreenPixel(
                        segment.Control1.X,
                        segment.Control1.Y,
                        offsetX,
                        offsetY,
                        scale,
                        pixelsPerDipX,
                        pixelsPerDipY);
                    var c2 = WorldToScreenPixel(
                        segment.Control2.X,
                        segment.Control2.Y,
                        offsetX,
                        offsetY,
                        scale,
                        pixelsPerDipX,
                        pixelsPerDipY);
                    var end = WorldToScreenPixel(
                        segment.End.X,
                        segment.End.Y,
                        offsetX,
                        offsetY,
                        scale,
                        pixelsPerDipX,
                        pixelsPerDipY);
                    path.CubicTo(c1, c2, end);
                }
            }
            else
            {
                foreach (var point in outlinePath.Points)
                {
                    var screen = WorldToScreenPixel(
                        point.X,
                        point.Y,
                        offsetX,
                        offsetY,
                        scale,
                        pixelsPerDipX,
                        pixelsPerDipY);
                    if (!hasStart)
                    {
                        path.MoveTo(screen);
                        hasStart = true;
                    }
                    else
                    {
                        path.LineTo(screen);
                    }
                }
            }

            // Paths with no start point are skipped.
            if (!hasStart)
            {
                continue;
            }

            if (outlinePath.IsClosed)
            {
                path.Close();
            }

            canvas.DrawPath(path, _selectionLinePaint);
        }
    }

    private void DrawSelectionBounds(
        SKCanvas canvas,
        SKPoint topLeft,
        SKPoint topRight,
        SKPoint bottomRight,
        SKPoint bottomLeft)
    {
        // Closed dashed quad through the four inflated corners.
        using var path = new SKPath();
        path.MoveTo(topLeft);
        path.LineTo(topRight);
        path.LineTo(bottomRight);
        path.LineTo(bottomLeft);
        path.Close();
        canvas.DrawPath(path, _selectionLinePaint);
    }

    private void DrawSelectionSideHandles(
        SKCanvas canvas,
        SKPoint topLeft,
        SKPoint topRight,
        SKPoint bottomRight,
        SKPoint bottomLeft)
    {
        // Eight 7 px handles, one at each corner and one at each edge midpoint.
        DrawSquareHandle(canvas, topLeft, 7f);
        DrawSquareHandle(canvas, topRight, 7f);
        DrawSquareHandle(canvas, bottomRight, 7f);
        DrawSquareHandle(canvas, bottomLeft, 7f);
        DrawSquareHandle(canvas, new SKPoint((topLeft.X + topRight.X) * 0.5f, (topLeft.Y + topRight.Y) * 0.5f), 7f);
        DrawSquareHandle(canvas, new SKPoint((topRight.X + bottomRight.X) * 0.5f, (topRight.Y + bottomRight.Y) * 0.5f), 7f);
        DrawSquareHandle(canvas, new SKPoint((bottomLeft.X + bottomRight.X) * 0.5f, (bottomLeft.Y + bottomRight.Y) * 0.5f), 7f);
        DrawSquareHandle(canvas, new SKPoint((topLeft.X + bottomLeft.X) * 0.5f, (topLeft.Y + bottomLeft.Y) * 0.5f), 7f);
    }

    private void DrawSquareHandle(SKCanvas canvas, SKPoint center, float size, float radius = 2f)
    {
        // A rounded square centred on the point, filled first and then outlined.
        var half = size * 0.5f;
        var rect = new SKRect(center.X - half, center.Y - half, center.X + half, center.Y + half);
        canvas.DrawRoundRect(rect, radius, radius, _selectionHandleFillPaint);
        canvas.DrawRoundRect(rect, radius, radius, _selectionHandleStrokePaint);
    }

    private void DrawRoundHandle(SKCanvas canvas, SKPoint center, float diameter)
    {
        // The diameter is halved to give the radius. The handle is filled first and then outlined.
        var half = diameter * 0.5f;
        canvas.DrawCircle(center, half, _selectionHandleFillPaint);
        canvas.DrawCircle(center, half, _selectionHandleStrokePaint);
    }

    private void DrawRotationHandleIcon(SKCanvas canvas, SKPoint center)
    {
        var arcRect = new SKRect(center.X - 4.25f, center.Y - 4.25f, center.X + 4.25f, center.Y + 4.25f);
        // Skia angles run clockwise in y-down space. The arc starts at 38 degrees, sweeps 255, and
        // ends at 293 degrees.
        canvas.DrawArc(arcRect, startAngle: 38f, sweepAngle: 255f, useCenter: false, _selectionHandleIconPaint);

        var endRadians = 293.0 * Math.PI / 180.0;
        var endPoint = new SKPoint(
            center.X + (float)(4.25 * Math.Cos(endRadians)),
            center.Y + (float)(4.25 * Math.Sin(endRadians)));
        // The tangent at the arc end is the end angle plus 90 degrees, so the arrowhead points
        // along the sweep. Its wings sit 2.8 back and 1.65 to each side.
        var tangentRadians = endRadians + (Math.PI * 0.5);
        var tangent = new SKPoint(
            (float)Math.Cos(tangentRadians),
            (float)Math.Sin(tangentRadians));
        var normal = new SKPoint(-tangent.Y, tangent.X);
        var back = new SKPoint(endPoint.X - tangent.X * 2.8f, endPoint.Y - tangent.Y * 2.8f);
        var wing1 = new SKPoint(back.X + normal.X * 1.65f, back.Y + normal.Y * 1.65f);
        var wing2 = new SKPoint(back.X - normal.X * 1.65f, back.Y - normal.Y * 1.65f);
        canvas.DrawLine(endPoint, wing1, _selectionHandleIconPaint);
        canvas.DrawLine(endPoint, wing2, _selectionHandleIconPaint);
    }

    private void DrawCurveHandleIcon(SKCanvas canvas, SKPoint center)
    {
        using var path = new SKPath();
        // A small arch with three short strokes above it, suggesting bent text.
        path.MoveTo(center.X - 5f, center.Y + 2.4f);
        path.CubicTo(
            center.X - 2.8f,
            center.Y - 3.2f,
            center.X + 2.8f,
            center.Y - 3.2f,
            center.X + 5f,
            center.Y + 2.4f);

        canvas.DrawPath(path, _selectionHandleIconPaint);
        canvas.DrawLine(new SKPoint(center.X - 3.6f, center.Y + 0.1f), new SKPoint(center.X - 3.2f, center.Y - 2f), _selectionHandleIconPaint);
        canvas.DrawLine(new SKPoint(center.X, center.Y - 1.55f), new SKPoint(center.X, center.Y - 4f), _selectionHandleIconPaint);
        canvas.DrawLine(new SKPoint(center.X + 3.6f, center.Y + 0.1f), new SKPoint(center.X + 3.2f, center.Y - 2f), _selectionHandleIconPaint);
    }

    private void DrawCornerChamferHandleIcon(SKCanvas canvas, SKPoint center)
    {
        using var path = new SKPath();
        // A corner with a straight cut, plus a double-headed diagonal arrow.
        path.MoveTo(center.X - 5f, center.Y + 4f);
        path.LineTo(center.X - 5f, center.Y - 1.2f);
        path.LineTo(center.X - 1.2f, center.Y - 5f);
        path.LineTo(center.X + 4f, center.Y - 5f);
        canvas.DrawPath(path, _selectionHandleIconPaint);

        var start = new SKPoint(center.X - 0.7f, center.Y + 2.8f);
        var end = new SKPoint(center.X + 3.9f, center.Y - 1.8f);
        canvas.DrawLine(start, end, _selectionHandleIconPaint);
        DrawTinyArrowHead(canvas, start, end, atStart: true);
        DrawTinyArrowHead(canvas, start, end, atStart: false);
    }

    private void DrawCornerRadiusHandleIcon(SKCanvas canvas, SKPoint center)
    {
        using var path = new SKPath();
        // The same corner with a cubic round instead of the cut, plus the same arrow.
        path.MoveTo(center.X - 5f, center.Y + 4f);
        path.LineTo(center.X - 5f, center.Y - 0.5f);
        path.CubicTo(
            center.X - 5f,
            center.Y - 3.2f,
            center.X - 3.2f,
            center.Y - 5f,
            center.X - 0.5f,
            center.Y - 5f);
        path.LineTo(center.X + 4f, center.Y - 5f);
        canvas.DrawPath(path, _selectionHandleIconPaint);

        var start = new SKPoint(center.X - 0.7f, center.Y + 2.8f);
        var end = new SKPoint(center.X + 3.9f, center.Y - 1.8f);
        canvas.DrawLine(start, end, _selectionHandleIconPaint);
        DrawTinyArrowHead(canvas, start, end, atStart: true);
        DrawTinyArrowHead(canvas, start, end, atStart: false);
    }

    private void DrawTinyArrowHead(SKCanvas canvas, SKPoint start, SKPoint end, bool atStart)
    {
        // The head points at the chosen end. Its wings run 1.9 back toward the other end and 1.15
        // to each side. A zero-length segment draws nothing.
        var origin = atStart ? start : end;
        var target = atStart ? end : start;
        var dx = target.X - origin.X;
        var dy = target.Y - origin.Y;
        var length = (float)Math.Sqrt(dx * dx + dy * dy);
        if (length <= 0.001f)
        {
            return;
        }

        dx /= length;
        dy /= length;
        var px = -dy;
        var py = dx;
        const float headLength = 1.9f;
        const float headWidth = 1.15f;
        var baseX = origin.X + dx * headLength;
        var baseY = origin.Y + dy * headLength;
        canvas.DrawLine(origin, new SKPoint(baseX + px * headWidth, baseY + py * headWidth), _selectionHandleIconPaint);
        canvas.DrawLine(origin, new SKPoint(baseX - px * headWidth, baseY - py * headWidth), _selectionHandleIconPaint);
    }

    private void DrawCenterAnchorHandle(SKCanvas canvas, SKPoint center)
    {
        // A ring of radius 4 crossed by 12 px lines.
        const float radius = 4f;
        canvas.DrawCircle(center, radius, _selectionHandleFillPaint);
        canvas.DrawCircle(center, radius, _selectionHandleStrokePaint);
        canvas.DrawLine(new SKPoint(center.X - 6f, center.Y), new SKPoint(center.X + 6f, center.Y), _selectionHandleStrokePaint);
        canvas.DrawLine(new SKPoint(center.X, center.Y - 6f), new SKPoint(center.X, center.Y + 6f), _selectionHandleStrokePaint);
    }

    private static SKPoint WorldToScreenPixel(
        double worldX,
        double worldY,
        double offsetX,
        double offsetY,
        double scale,
        double pixelsPerDipX,
        double pixelsPerDipY)
    {
        // Same mapping as the item transform: (offset + world × scale) × pixels per DIP, per axis.
        return new SKPoint(
            (float)DipToPixel(offsetX + worldX * scale, pixelsPerDipX),
            (float)DipToPixel(offsetY + worldY * scale, pixelsPerDipY));
    }

    private static bool IsUsableScreenRect(SKPoint topLeft, SKPoint bottomRight) =>
        Math.Abs(bottomRight.X - topLeft.X) >= 1 && Math.Abs(bottomRight.Y - topLeft.Y) >= 1;

    private void DrawMachineBorder(
        SKCanvas canvas,
        double leftPx,
        double topPx,
        double rightPx,
        double bottomPx,
        int viewportWidthPx,
        int viewportHeightPx)
    {
        // Every workspace edge is seated on a physical pixel centre.
        var left = PixelCenter(Clamp(leftPx, MachineBorderScreenInsetPx, viewportWidthPx - MachineBorderScreenInsetPx));
        // Each edge is clamped half a pixel inside the surface, so the border stays visible when
        // the workspace extends past the view. For example, -30 clamps to 0.5, and PixelCenter
        // keeps 0.5.
        var right = PixelCenter(Clamp(rightPx, MachineBorderScreenInsetPx, viewportWidthPx - MachineBorderScreenInsetPx));
        var top = PixelCenter(Clamp(topPx, MachineBorderScreenInsetPx, viewportHeightPx - MachineBorderScreenInsetPx));
        var bottom = PixelCenter(Clamp(bottomPx, MachineBorderScreenInsetPx, viewportHeightPx - MachineBorderScreenInsetPx));

        // A border collapsed to under 1 px is not drawn.
        if (Math.Abs(right - left) < 1 || Math.Abs(bottom - top) < 1)
        {
            return;
        }

        canvas.DrawLine(left, top, right, top, _borderPaint);
        canvas.DrawLine(right, top, right, bottom, _borderPaint);
        canvas.DrawLine(right, bottom, left, bottom, _borderPaint);
        canvas.DrawLine(left, bottom, left, top, _borderPaint);
    }

    private static SKColor ParseConfiguredColor(string value, SKColor fallback)
    {
        // The input is trimmed and an optional '#' removed. Null counts as empty and returns the
        // fallback.
        var normalized = (value ?? string.Empty).Trim();
        if (normalized.StartsWith('#'))
        {
            normalized = normalized[1..];
        }

        // Six digits are RRGGBB and keep the fallback's alpha, so "#FF0000" gives red at the theme
        // alpha.
        if (normalized.Length == 6 &&
            uint.TryParse(normalized, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
        {
            return new SKColor(
                (byte)((rgb >> 16) & 0xFF),
                (byte)((rgb >> 8) & 0xFF),
                (byte)(rgb & 0xFF),
                fallback.Alpha);
        }

        // Eight digits are AARRGGBB, so "#80FF0000" gives red at alpha 128.
        if (normalized.Length == 8 &&
            uint.TryParse(normalized, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb))
        {
            return new SKColor(
                (byte)((argb >> 16) & 0xFF),
                (byte)((argb >> 8) & 0xFF),
                (byte)(argb & 0xFF),
                (byte)((argb >> 24) & 0xFF));
        }

        return fallback;
    }

    private static SKColor WithOpacity(SKColor color, double opacity)
    {
        // Non-finite opacity keeps the colour. Otherwise alpha is scaled, so 132 at 0.5 becomes
        // 66.
        var safe = double.IsFinite(opacity) ? Math.Clamp(opacity, 0, 1) : 1.0;
        return color.WithAlpha((byte)Math.Clamp((int)Math.Round(color.Alpha * safe), 0, 255));
    }

    private static SKColor BlendColors(SKColor from, SKColor to, double amount)
    {
        // A non-finite amount counts as 1, giving the target colour. Each channel mixes linearly,
        // so 31 toward 13 at 0.5 gives 22.
        var safe = double.IsFinite(amount) ? Math.Clamp(amount, 0, 1) : 1.0;
        static byte Mix(byte start, byte end, double factor) =>
            (byte)Math.Clamp((int)Math.Round(start + (end - start) * factor), 0, 255);

        return new SKColor(
            Mix(from.Red, to.Red, safe),
            Mix(from.Green, to.Green, safe),
            Mix(from.Blue, to.Blue, safe),
            Mix(from.Alpha, to.Alpha, safe));
    }

    private static void OnRenderPropertyChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs eventArgs)
    {
        // Every dependency property here shares this callback, so any change to one of them
        // schedules a redraw.
        if (dependencyObject is WorkspaceGridCanvas canvas)
        {
            canvas.InvalidateVisual();
        }
    }

    private static double DipToPixel(double value, double pixelsPerDip)
    {
        // A non-finite value or density maps to 0, so a bad coordinate collapses to the edge
        // instead of spreading NaN.
        if (!IsFinite(value) || !IsPositiveFinite(pixelsPerDip))
        {
            return 0;
        }

        return value * pixelsPerDip;
    }

    private static float PixelCenter(double value)
    {
        // Rounds to the nearest pixel and adds 0.5: 12.3 becomes 12.5 and 12.7 becomes 13.5. A
        // non-finite value gives 0.5.
        if (!IsFinite(value))
        {
            return 0.5f;
        }

        return (float)(Math.Round(value) + 0.5);
    }

    private static double Clamp(double value, double min, double max)
    {
        // A non-finite value returns min.
        if (!IsFinite(value))
        {
            return min;
        }

        // An inverted range returns min instead of throwing as Math.Clamp would.
        if (max < min)
        {
            return min;
        }

        return Math.Max(min, Math.Min(max, value));
    }

    private static bool IsValidPositiveFiniteNumber(object value) =>
        value is double number && IsPositiveFinite(number);

    /// <summary>
    /// The validator and CoerceLineThicknessScale share the 0.5 to 2.5 range, so they must change
    /// together.
    /// </summary>
    private static bool IsValidLineThicknessScale(object value) =>
        value is double number && IsFinite(number) && number >= 0.5 && number <= 2.5;

    private static double CoerceLineThicknessScale(double value) =>
        IsFinite(value) ? Math.Clamp(value, 0.5, 2.5) : 1.0;

    /// <summary>
    /// The validator and CoerceOverlayLabelScale share the 0.75 to 1.75 range, so they must change
    /// together.
    /// </summary>
    private static bool IsValidOverlayLabelScale(object value) =>
        value is double number && IsFinite(number) && number >= 0.75 && number <= 1.75;

    private static double CoerceOverlayLabelScale(double value) =>
        IsFinite(value) ? Math.Clamp(value, 0.75, 1.75) : 1.0;

    private static bool IsValidFiniteNumber(object value) =>
        value is double number && IsFinite(number);

    /// <summary>
    /// Zero counts as invalid, which the scale and workspace size rely on.
    /// </summary>
    private static bool IsPositiveFinite(double value) =>
        IsFinite(value) && value > 0;

    private static bool IsFinite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);

    private static double CoercePositive(double value, double fallback)
    {
        return IsPositiveFinite(value) ? value : fallback;
    }

    private static double CoerceFinite(double value, double fallback)
    {
        return IsFinite(value) ? value : fallback;
    }
}
