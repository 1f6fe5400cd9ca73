/*
 * Handles mouse input on the workspace canvas: pointer movement, entering and leaving, the wheel,
 * right-button pan and context clicks, plus the helpers these handlers need. Movement is
 * dispatched through an ordered chain of checks on _isPanning, _interactionMode, _currentTool and
 * _selectedItem, and the first branch that applies returns. The right button sets the pan start
 * fields and captures the mouse, MouseMove pans from them, and the release either ends the pan or
 * undoes it and opens the context menu. Viewport and canvas coordinates are converted through
 * WorkspaceScaleTransform and WorkspaceTranslateTransform, which the zoom and pan code also
 * rewrite. Shape creation geometry, scissor targeting, the joint-side pick hint and highlight, and
 * a few inspector edits are handled here too.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
namespace Mitania
{
public partial class MainWindow : Window
{
/// <summary>
/// Every branch returns, so the order of the checks sets the precedence: panning beats everything,
/// then pending CAD commands, construction tools, scissor, joint picking and the active modes.
/// Hover feedback at the end runs only when no mode takes the move.
/// </summary>
private void WorkspaceCanvas_MouseMove(object sender, MouseEventArgs e)
{
UpdateWorkspaceInteractionPerformanceMode();
var viewportPoint = GetViewportPoint(e);
var canvasPoint = ScreenToCanvas(viewportPoint);
if (_isPanning)
{
// The pan delta is measured against the viewport point saved on right-button down. Once it exceeds
// 5 px the gesture is marked as a drag, so the release will not open the context menu. For
// example, a move of (3,4) has length 5 and does not set the flag, while (4,4) at about 5.66 does.
var panDelta = viewportPoint - _panStartMouseScreenPoint;
if (panDelta.Length > 5)
{
_rightButtonPanExceededClickThreshold = true;
}
// The translation is rebuilt from the start offset plus the total delta, not added to step by
// step, so repeated moves do not build up error.
WorkspaceTranslateTransform.X = _panStartOffset.X + panDelta.X;
WorkspaceTranslateTransform.Y = _panStartOffset.Y + panDelta.Y;
ClampWorkspacePan();
// Selection visuals are refreshed at most once every 16 ms of TickCount64 while panning, which is
// about one refresh per frame at 60 Hz.
long nowTick = Environment.TickCount64;
if (nowTick - _lastPanSelectionRefreshTick >= 16)
{
_lastPanSelectionRefreshTick = nowTick;
RefreshSelectionVisuals();
}
Mouse.OverrideCursor = Cursors.Hand;
return;
}
// The dynamic input overlay gets the pointer before any tool handling, so it keeps following the
// mouse even when a later branch takes the move.
UpdateCadDynamicInputOverlayPointer(viewportPoint, canvasPoint);
if (TryHandleCadPointCommandMouseMove(canvasPoint, viewportPoint)) return;
if (TryHandleConstructionPointToolMouseMove(canvasPoint, viewportPoint)) return;
if (TryHandleConstructionReferenceToolMouseMove(canvasPoint, viewportPoint)) return;
if (_currentTool == WorkspaceTool.Scissor)
{
UpdateScissorTrimHover(canvasPoint, viewportPoint);
return;
}
// A side counts as picked only when the item under the pointer is the pending rectangle itself and
// the point lies within tolerance of one of its sides. Otherwise the highlight is removed and the
// cursor override cleared.
if (_jointSidePickPending)
{
ShowJointSidePickHint(viewportPoint);
var jointTarget = _jointSidePickItem;
// Top is only a placeholder for the out value and is read only when sharedJointSide is true.
RectangleSide jointSide = RectangleSide.Top;
bool sharedJointSide = jointTarget != null &&
ReferenceEquals(GetItemAtViewportPoint(viewportPoint), jointTarget) &&
TryGetRectangleSideAtCanvasPoint(jointTarget, canvasPoint, out jointSide);
if (sharedJointSide && jointTarget != null)
{
ShowJointSideHighlight(jointTarget, jointSide);
Mouse.OverrideCursor = Cursors.Hand;
if (HintTextBlock != null)
HintTextBlock.Text = Loc.F("Dynamic.009",$"Gestore giunti: lato {SideLabel(jointSide)} pronto. Clicca per aprire i parametri.");
}
else
{
HideJointSideHighlight();
Mouse.OverrideCursor = null;
if (HintTextBlock != null)
HintTextBlock.Text = Loc.T("Gestore giunti: passa il mouse sopra il bordo del rettangolo finché il lato si illumina in giallo.");
}
return;
}
if (_currentTool == WorkspaceTool.Line && !_pendingManualPerforationLine && _activeLinePathItem != null)
{
HandleAdvancedLineMouseMove(canvasPoint, viewportPoint);
return;
}
// During creation both pointer trackers run before UpdateCreationItem, so the numeric-dimension
// logic it calls sees the current pointer.
if (_interactionMode == WorkspaceInteractionMode.Create && _creationItem != null)
{
TrackRectangleCreationPointer(viewportPoint, canvasPoint);
TrackShapeCreationPointer(viewportPoint, canvasPoint);
UpdateCreationItem(canvasPoint);
return;
}
if (_interactionMode == WorkspaceInteractionMode.Measure)
{
UpdateMeasurement(canvasPoint);
return;
}
if (_currentTool == WorkspaceTool.Measure && _automaticLineMeasurementActive)
{
UpdateAutomaticLineMeasurement(canvasPoint);
return;
}
if (_currentTool == WorkspaceTool.Measure && IsManualMeasurementPointerActive())
{
UpdateManualMeasurementPointer(canvasPoint);
return;
}
if (_interactionMode == WorkspaceInteractionMode.BezierHandleDrag && _selectedItem != null)
{
// The handle stays put until the pointer has moved 3 viewport px from the press, so jitter during
// a plain click changes nothing.
if (!_bezierHandleDragMovementStarted)
{
var dragDelta = viewportPoint - _bezierHandleDragStartViewportPoint;
if (dragDelta.Length < 3)
return;
_bezierHandleDragMovementStarted = true;
// Undo is deliberately captured only after the mouse really moves.
// A simple click on a curve handle must not create an empty undo step.
if (!_bezierHandleDragUndoCaptured)
{
SaveStateForUndo();
_bezierHandleDragUndoCaptured = true;
}
}
MoveActiveBezierHandleToPoint(canvasPoint);
return;
}
if (_interactionMode == WorkspaceInteractionMode.NodeDrag && _selectedItem != null)
{
// This uses the same 3 px threshold and late undo capture as the Bézier handle drag above.
if (!_nodeDragMovementStarted)
{
var dragDelta = viewportPoint - _nodeDragStartViewportPoint;
if (dragDelta.Length < 3)
return;
_nodeDragMovementStarted = true;
// Undo is deliberately captured only after the mouse really moves.
// A simple click on a node must not create an empty undo step.
if (!_nodeDragUndoCaptured)
{
SaveStateForUndo();
_nodeDragUndoCaptured = true;
}
}
MoveActiveNodeToPoint(canvasPoint);
return;
}
if (_interactionMode == WorkspaceInteractionMode.Drag && _selectedItem != null)
{
// If the user only clicked and released without crossing the threshold,
// keep the drag session dormant.
if (!_dragMovementStarted)
{
var dragDelta = viewportPoint - _dragStartViewportPoint;
if (dragDelta.Length < 3)
{
return;
}
// The Skia render snapshot is refreshed once when the drag really starts, not on every later move.
_dragMovementStarted = true;
RefreshSkiaWorkspaceRenderSnapshot();
}
var rawDeltaFromStart = canvasPoint - _dragStartCanvasPoint;
// Apply snap to the moved selection, then move every selected item by the same delta.
var delta = GetSnapDeltaForMovedSelection(rawDeltaFromStart);
foreach (var item in GetSelectedItems())
{
// An item with no recorded start point uses its current position as the base for the delta.
if (!_dragSelectionStartPoints.TryGetValue(item, out var startPoint))
{
startPoint = new Point(item.X, item.Y);
}
if (item.Kind == WorkspaceItemKind.Polyline)
{
var moved = new Point(startPoint.X + delta.X, startPoint.Y + delta.Y);
item.X = moved.X;
item.Y = moved.Y;
}
else
{
item.X = startPoint.X + delta.X;
item.Y = startPoint.Y + delta.Y;
}
// Skia refresh is suppressed for each item, and a single readout refresh is queued after the loop.
ApplyItemToVisual(item, queueSkiaRefresh: false);
}
QueueDragPositionReadoutRefresh();
return;
}
if (_interactionMode == WorkspaceInteractionMode.SelectionBox)
{
UpdateSelectionBox(canvasPoint);
return;
}
// Resize and text curve updates are queued, while rotation, wave node and corner radius updates
// are applied at once.
if (_interactionMode == WorkspaceInteractionMode.Resize && _selectedItem != null)
{
QueueResizeFromCurrentPoint(canvasPoint);
return;
}
if (_interactionMode == WorkspaceInteractionMode.Rotate && _selectedItem != null)
{
ApplyRotationFromCurrentPoint(canvasPoint);
return;
}
if (_interactionMode == WorkspaceInteractionMode.TextWaveNode && _selectedItem != null)
{
ApplyTextWaveNodeFromCurrentPoint(canvasPoint);
return;
}
if (_interactionMode == WorkspaceInteractionMode.TextCurve && _selectedItem != null)
{
QueueTextCurveFromCurrentPoint(canvasPoint);
return;
}
if (_interactionMode == WorkspaceInteractionMode.RectangleCornerRadius && _selectedItem != null)
{
ApplyRectangleCornerRadiusFromCurrentPoint(canvasPoint);
return;
}
// No mode took the move, so only hover feedback and the cursor are updated.
UpdateRectangleCornerRadiusMeasurementHover(viewportPoint);
UpdateCanvasCursor(viewportPoint);
}
/// <summary>
/// Computes the item being created in steps. Lines snap to existing nodes and other shapes to CAD
/// points, Shift locks the line angle, and numeric entry may override the point. Bounds then come
/// from the drag corners or from the start point as centre. For example, a centred drag from
/// (100,100) to (130,120) gives a 60×40 box at left 70 and top 80, while a corner drag gives 30×20
/// at (100,100).
/// </summary>
private void UpdateCreationItem(Point canvasPoint)
{
if (_creationItem == null)
{
return;
}
var currentPoint = _creationItem.Kind == WorkspaceItemKind.Line ? SnapToExistingNode(canvasPoint, _creationItem) : SnapToCadPoint(canvasPoint, _creationItem);
// Shift is read on every move, so pressing or releasing it takes effect on the next pointer event.
bool lineAngleLocked = _creationItem.Kind == WorkspaceItemKind.Line && ((Keyboard.Modifiers) & ModifierKeys.Shift) != 0;
if (lineAngleLocked)
{
currentPoint = GetShiftConstrainedCreationPoint(_creationStartCanvasPoint, currentPoint);
}
if (_creationItem.Kind == WorkspaceItemKind.Rectangle)
{
currentPoint = ApplyRectangleNumericDimensions(currentPoint);
}
else
{
currentPoint = ApplyShapeNumericDimensions(currentPoint);
}
var currentWidth = Math.Abs(currentPoint.X - _creationStartCanvasPoint.X);
var currentHeight = Math.Abs(currentPoint.Y - _creationStartCanvasPoint.Y);
bool centeredCreation = _createShapeFromCenter && _creationItem.Kind != WorkspaceItemKind.Line;
bool lockCenteredWidth = centeredCreation && IsCenteredCreationNumericDimensionLocked(horizontal: true);
bool lockCenteredHeight = centeredCreation && IsCenteredCreationNumericDimensionLocked(horizontal: false);
// A dimension locked by numeric input already holds the full size, so it is not doubled for
// centred creation.
var centeredVisualWidth = centeredCreation && !lockCenteredWidth ? currentWidth * 2 : currentWidth;
var centeredVisualHeight = centeredCreation && !lockCenteredHeight ? currentHeight * 2 : currentHeight;
// A floor of 0.1 keeps a non-line shape from collapsing to zero size when the pointer sits on the
// start point.
centeredVisualWidth = Math.Max(0.1, centeredVisualWidth);
centeredVisualHeight = Math.Max(0.1, centeredVisualHeight);
var left = centeredCreation ? _creationStartCanvasPoint.X - centeredVisualWidth / 2d : Math.Min(_creationStartCanvasPoint.X, currentPoint.X);
var top = centeredCreation ? _creationStartCanvasPoint.Y - centeredVisualHeight / 2d : Math.Min(_creationStartCanvasPoint.Y, currentPoint.Y);
// A line keeps its start point in X and Y and the signed delta in Width and Height, so negative
// sizes encode direction.
if (_creationItem.Kind == WorkspaceItemKind.Line)
{
_creationItem.X = _creationStartCanvasPoint.X;
_creationItem.Y = _creationStartCanvasPoint.Y;
_creationItem.Width = currentPoint.X - _creationStartCanvasPoint.X;
_creationItem.Height = currentPoint.Y - _creationStartCanvasPoint.Y;
}
else
{
_creationItem.X = left;
_creationItem.Y = top;
_creationItem.Width = centeredVisualWidth;
_creationItem.Height = centeredVisualHeight;
// Circles and perfect rectangles are squared to the larger side and placed on the pointer's side
// of the start. For example, start (100,100) and pointer (70,80) give side 30 and origin (70,70).
if (_creationItem.Kind == WorkspaceItemKind.Circle || (_creationPerfectShape && _creationItem.Kind == WorkspaceItemKind.Rectangle))
{
var side = Math.Max(_creationItem.Width, _creationItem.Height);
_creationItem.Width = side;
_creationItem.Height = side;
if (centeredCreation)
{
_creationItem.X = _creationStartCanvasPoint.X - side / 2d;
_creationItem.Y = _creationStartCanvasPoint.Y - side / 2d;
}
else
{
_creationItem.X = currentPoint.X >= _creationStartCanvasPoint.X ? _creationStartCanvasPoint.X : _creationStartCanvasPoint.X - side;
_creationItem.Y = currentPoint.Y >= _creationStartCanvasPoint.Y ? _creationStartCanvasPoint.Y : _creationStartCanvasPoint.Y - side;
}
}
else if (_creationItem.Kind == WorkspaceItemKind.Polyline && _creationRegularPolygonSides >= 3)
{
if (_creationRegularShapeKind == RegularShapeKind.Polygon)
WorkspaceItem.SetRegularPolygonGeometry(_creationItem, _creationItem.X, _creationItem.Y, _creationItem.Width, _creationItem.Height, _creationRegularPolygonSides);
else
WorkspaceItem.SetStarGeometry(_creationItem, _creationItem.X, _creationItem.Y, _creationItem.Width, _creationItem.Height, _creationRegularShapeKind == RegularShapeKind.DoubleStar);
}
}
ApplyShapeNumericGeometryAfterBounds();
ApplyItemToVisual(_creationItem, queueSkiaRefresh: false);
UpdateCreationReadout();
ShowCreationCadMeasurementGuide(_creationItem, _creationStartCanvasPoint, currentPoint, lineAngleLocked);
ShowWorkspaceCreationProjectionGuide(_creationStartCanvasPoint, currentPoint, true);
}
/// <summary>
/// Rectangles use their own width and height locks. The other shapes follow the numeric creation
/// mode: single-diameter modes lock both axes through the primary value, ellipses and triangles map
/// horizontal to primary and vertical to secondary, and any other mode reports no lock.
/// </summary>
private bool IsCenteredCreationNumericDimensionLocked(bool horizontal)
{
if (!_createShapeFromCenter || _creationItem == null)
return false;
if (_creationItem.Kind == WorkspaceItemKind.Rectangle)
{
return _rectangleNumericInputActive && (horizontal ? _rectangleWidthLocked : _rectangleHeightLocked);
}
if (!_shapeNumericInputActive)
return false;
return GetNumericShapeCreationMode() switch
{
NumericShapeCreationMode.CircleDiameter => _shapePrimaryLocked,
NumericShapeCreationMode.EllipseDimensions => horizontal ? _shapePrimaryLocked : _shapeSecondaryLocked,
NumericShapeCreationMode.TriangleDimensions => horizontal ? _shapePrimaryLocked : _shapeSecondaryLocked,
NumericShapeCreationMode.PolygonDiameterRotation => _shapePrimaryLocked,
NumericShapeCreationMode.StarDiameters => _shapePrimaryLocked,
_ => false
};
}
/// <summary>
/// Snaps the direction to the nearest multiple of 45° and keeps the distance. For example, a delta
/// of (10,3) is about 16.7°, which rounds to 0°, so the result is start plus (10.44,0). Deltas
/// under 0.0001 are returned unchanged because they have no usable angle.
/// </summary>
private static Point GetShiftConstrainedCreationPoint(Point start, Point current)
{
var delta = current - start;
var distance = delta.Length;
if (distance <= 0.0001)
{
return current;
}
const double lineSnapStep = 45.0 * (Math.PI / 180.0);
var angle = Math.Atan2(delta.Y, delta.X);
var snappedAngle = Math.Round(angle / lineSnapStep) * lineSnapStep;
return new Point(
start.X + (Math.Cos(snappedAngle) * distance),
start.Y + (Math.Sin(snappedAngle) * distance));
}
/// <summary>
/// X and Y are shown rounded to whole units, and Width and Height as absolute values because lines
/// store signed sizes.
/// </summary>
private void UpdateCreationReadout()
{
if (_creationItem == null)
{
return;
}
if (InspectorTypeTextBlock != null)
{
InspectorTypeTextBlock.Text = Loc.T(_creationItem.KindLabel);
}
if (SelectionInfoTextBlock != null)
{
SelectionInfoTextBlock.Text = $"{Loc.T(_creationItem.KindLabel)}  |  X:{_creationItem.X:0}  Y:{_creationItem.Y:0}  W:{Math.Abs(_creationItem.Width):0}  H:{Math.Abs(_creationItem.Height):0}";
}
}
/// <summary>
/// Takes up to two distinct selected items that are visible, unlocked and supported. Two are enough
/// to tell one target from several. With exactly one it becomes the target; otherwise the primary
/// selection is used when it is still in the workspace and passes the same checks, else the target
/// is null.
/// </summary>
private void ArmScissorFromCurrentSelection()
{
var selectedItems = GetSelectedItems()
.Where(item => IsItemVisible(item) && !IsItemLocked(item) && IsScissorSupportedItem(item))
.Distinct()
.Take(2)
.ToList();
var directTarget = selectedItems.Count == 1 ? selectedItems[0] : null;
if (directTarget == null &&
_selectedItem != null &&
_workspaceItems.Contains(_selectedItem) &&
IsItemVisible(_selectedItem) &&
!IsItemLocked(_selectedItem) &&
IsScissorSupportedItem(_selectedItem))
{
directTarget = _selectedItem;
}
// The selected item is the single target to split.
_scissorArmedItem = directTarget;
_scissorDirectItem = directTarget;
}
/// <summary>
/// Clears both target fields together with the trim preview.
/// </summary>
private void ClearScissorArmedTarget()
{
_scissorArmedItem = null;
_scissorDirectItem = null;
ClearScissorTrimPreview();
}
/// <summary>
/// Refreshes at once and again through the dispatcher at Render priority, so the visuals are
/// redrawn after work already queued at higher priority.
/// </summary>
private void ForceScissorSelectionVisualRefresh()
{
RefreshSelectionVisuals();
RefreshSkiaWorkspaceRenderSnapshot();
Dispatcher.BeginInvoke(new Action(() =>
{
RefreshSelectionVisuals();
RefreshSkiaWorkspaceRenderSnapshot();
}), DispatcherPriority.Render);
}
/// <summary>
/// A point is finite when neither coordinate is NaN or positive or negative infinity.
/// </summary>
private static bool IsFinitePoint(Point point)
{
return !double.IsNaN(point.X) &&
!double.IsNaN(point.Y) &&
!double.IsInfinity(point.X) &&
!double.IsInfinity(point.Y);
}
/// <summary>
/// Special construction references are rejected before the kind check, even when their kind is in
/// the list.
/// </summary>
private static bool IsScissorSupportedItem(WorkspaceItem item)
{
if (IsSpecialConstructionReference(item))
{
return false;
}
return item.Kind == WorkspaceItemKind.Rectangle ||
item.Kind == WorkspaceItemKind.Ellipse ||
item.Kind == WorkspaceItemKind.Circle ||
item.Kind == WorkspaceItemKind.Line ||
item.Kind == WorkspaceItemKind.Polyline;
}
/// <summary>
/// Rectangles, ellipses, circles and closed polylines count as closed by kind. Any other path
/// counts as closed only with more than two points and its ends within 0.01 of each other.
/// </summary>
private static bool IsPathEffectivelyClosed(WorkspaceItem item, IReadOnlyList<Point> path)
{
if (item.Kind == WorkspaceItemKind.Rectangle ||
item.Kind == WorkspaceItemKind.Ellipse ||
item.Kind == WorkspaceItemKind.Circle ||
(item.Kind == WorkspaceItemKind.Polyline && item.IsClosedPolyline))
{
return true;
}
return path.Count > 2 && ArePointsNear(path[0], path[^1], 0.01);
}
/// <summary>
/// Sums the segment lengths and returns 0 for an empty or single-point path.
/// </summary>
private static double GetPathLength(IReadOnlyList<Point> path)
{
var length = 0.0;
for (var i = 1; i < path.Count; i++)
{
length += (path[i] - path[i - 1]).Length;
}
return length;
}
/// <summary>
/// Builds a new polyline that keeps the source's operation, layer, speed and power overrides, cut
/// order and cut-pattern values, and names it after the source plus the suffix. A non-positive
/// stroke thickness falls back to the default, and the manual start point is cleared.
/// </summary>
private WorkspaceItem CreateScissorPolylineFromPath(WorkspaceItem source, IReadOnlyList<Point> absolutePath, bool isClosed, string suffix)
{
var item = new WorkspaceItem
{
Kind = WorkspaceItemKind.Polyline,
Operation = source.Operation,
// Scissor output must remain a normal polyline. Do not inherit source style,
// render-effect metadata, generated source metadata, or construction-reference metadata.
LayerId = source.LayerId,
IsLayerDetached = source.IsLayerDetached
};
item.Name = string.IsNullOrWhiteSpace(source.Name)
? source.KindLabel + " " + suffix
: source.Name + " " + suffix;
item.StrokeThickness = source.StrokeThickness <= 0 ? DefaultWorkspaceStrokeThickness : source.StrokeThickness;
item.LockAspectRatio = source.LockAspectRatio;
item.WorkSpeedOverride = source.WorkSpeedOverride;
item.PowerPercentOverride = source.PowerPercentOverride;
item.ManualCutOrderIndex = source.ManualCutOrderIndex;
// The tab pattern mode, matched without regard to case, is turned into the normal mode, and every
// other mode is copied.
item.CutPatternMode = string.Equals(source.CutPatternMode, CutPatternModeTabs, StringComparison.OrdinalIgnoreCase)
? CutPatternModeNormal
: source.CutPatternMode;
item.CutPatternTabWidthMm = source.CutPatternTabWidthMm;
item.CutPatternTabCount = source.CutPatternTabCount;
item.CutPatternPerforationCutMm = source.CutPatternPerforationCutMm;
item.CutPatternPerforationGapMm = source.CutPatternPerforationGapMm;
item.HasManualStartPoint = false;
SetPolylineFromAbsolutePoints(item, absolutePath, isClosed);
return item;
}
/// <summary>
/// Re-entering the canvas refreshes the joint hint, the corner-radius hover and the cursor, so they
/// match the pointer's new position.
/// </summary>
private void WorkspaceCanvas_MouseEnter(object sender, MouseEventArgs e)
{
if (WorkspaceCanvas == null)
{
return;
}
var viewportPoint = GetViewportPoint(e);
if (_jointSidePickPending)
{
ShowJointSidePickHint(viewportPoint);
}
UpdateRectangleCornerRadiusMeasurementHover(viewportPoint);
UpdateCanvasCursor(viewportPoint);
}
/// <summary>
/// Leaving is ignored while the mouse is captured or any interaction mode is active, so a pan or
/// drag that crosses the edge keeps its visuals. Otherwise hover-only overlays are hidden and the
/// cursor override is cleared.
/// </summary>
private void WorkspaceCanvas_MouseLeave(object sender, MouseEventArgs e)
{
if (WorkspaceCanvas != null && WorkspaceCanvas.IsMouseCaptured)
{
return;
}
if (_interactionMode != WorkspaceInteractionMode.None)
{
return;
}
if (_jointSidePickPending)
{
HideJointSidePickHint();
}
ClearRectangleCornerRadiusMeasurementHover();
HideCadDynamicInputOverlay();
ClearScissorTrimPreview();
HideManualMeasurementPointer();
Mouse.OverrideCursor = null;
}
private void WorkspaceCanvas_MouseWheel(object sender, MouseWheelEventArgs e)
{
if (IsPointerOverWorkspaceUiOverlay())
{
return;
}
if (e.Delta == 0)
{
return;
}
var zoomInBecauseWheelWentUp = e.Delta > 0;
// A wheel notch is 120 units, and steps is at least 1, so a fine delta of 40 still zooms one step
// while 240 zooms two.
var steps = Math.Max(1, Math.Abs(e.Delta) / 120);
ApplyWorkspaceZoomStep(zoomInBecauseWheelWentUp, GetViewportPoint(e), steps);
// Marking the event handled keeps the wheel from also scrolling an enclosing element.
e.Handled = true;
}
/// <summary>
/// Construction tools only record the press point here, and their release cancels the tool. A press
/// on the corner-radius handle is consumed. Any other press starts a pan with mouse capture.
/// </summary>
private void WorkspaceCanvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
{
if (IsPointerOverWorkspaceUiOverlay())
{
return;
}
if (IsConstructionPointToolActive())
{
_contextMenuRightDownViewportPoint = GetViewportPoint(e);
e.Handled = true;
return;
}
if (IsConstructionReferenceToolActive())
{
_contextMenuRightDownViewportPoint = GetViewportPoint(e);
e.Handled = true;
return;
}
var viewportPoint = GetViewportPoint(e);
// Dedicated handle: right button on the rectangle corner-radius control
// toggles the corner style. No contextual menu may be armed when this handle is clicked.
if (_selectedItem != null && !IsItemLocked(_selectedItem) && IsRectangleCornerRadiusHandleAtViewportPoint(viewportPoint))
{
_rectangleCornerStyleRightClickConsumed = true;
ToggleRectangleCornerStyleFromHandle();
e.Handled = true;
return;
}
_rectangleCornerStyleRightClickConsumed = false;
_contextMenuRightDownViewportPoint = viewportPoint;
_rightButtonPanExceededClickThreshold = false;
// Right button drag pans the workspace view.
// Measurement remains a special case so that the final measurement stays visible.
var keepCurrentInteraction = _currentTool == WorkspaceTool.Measure &&
_isMeasuring &&
_interactionMode == WorkspaceInteractionMode.Measure;
_isPanning = true;
if (!keepCurrentInteraction)
{
_interactionMode = WorkspaceInteractionMode.Pan;
}
_panStartMouseScreenPoint = _contextMenuRightDownViewportPoint;
_panStartOffset = new Point(WorkspaceTranslateTransform.X, WorkspaceTranslateTransform.Y);
// The manual measurement pointer is hidden during the pan, and the release updates it again.
if (_currentTool == WorkspaceTool.Measure && IsManualMeasurementPointerActive())
{
HideManualMeasurementPointer();
}
WorkspaceCanvas.CaptureMouse();
Mouse.OverrideCursor = Cursors.Hand;
e.Handled = true;
}
/// <summary>
/// The release is treated as a context click only when no measurement was running, the pointer
/// ended within 5 px of the press, and the pan never passed the threshold. So a drag of 20 px and
/// back counts as a pan.
/// </summary>
private void WorkspaceCanvas_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
{
if (_rectangleCornerStyleRightClickConsumed)
{
_rectangleCornerStyleRightClickConsumed = false;
UpdateCanvasCursor(GetViewportPoint(e));
e.Handled = true;
return;
}
if (IsConstructionPointToolActive())
{
CancelConstructionPointTool(showStatus: true, refreshToolPresentation: true);
e.Handled = true;
return;
}
if (IsConstructionReferenceToolActive())
{
CancelConstructionReferenceTool(showStatus: true, refreshToolPresentation: true);
e.Handled = true;
return;
}
var releasePoint = GetViewportPoint(e);
var releaseDelta = releasePoint - _contextMenuRightDownViewportPoint;
var wasMeasuringInteraction = _currentTool == WorkspaceTool.Measure && _isMeasuring;
var isContextMenuClick = !wasMeasuringInteraction && releaseDelta.Length <= 5 && !_rightButtonPanExceededClickThreshold;
_isPanning = false;
// The mode returns to Measure during a measurement and to None otherwise, and the wave node index
// resets to -1.
_interactionMode = wasMeasuringInteraction ? WorkspaceInteractionMode.Measure : WorkspaceInteractionMode.None;
_activeTextWaveNodeIndex = -1;
WorkspaceCanvas.ReleaseMouseCapture();
RefreshSelectionVisuals();
if (isContextMenuClick)
{
// A right click without dragging opens only the selected normal item menu.
// A right drag is consumed above and only pans the whole 1:1 workspace view.
WorkspaceTranslateTransform.X = _panStartOffset.X;
WorkspaceTranslateTransform.Y = _panStartOffset.Y;
ClampWorkspacePan();
RefreshSelectionVisuals();
OpenWorkspaceContextMenu(releasePoint);
e.Handled = true;
return;
}
if (_currentTool == WorkspaceTool.Measure && IsManualMeasurementPointerActive())
{
UpdateManualMeasurementPointer(ScreenToCanvas(releasePoint));
}
UpdateCanvasCursor(releasePoint);
e.Handled = true;
}
/// <summary>
/// Skipped before the window is loaded. After that, a resize only clamps the pan and refreshes
/// construction geometry and selection visuals.
/// </summary>
private void WorkspaceCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
{
if (!IsLoaded)
{
return;
}
// Keep the 1:1 workspace anchored through the scroll range. Do not recenter on viewport resize.
ClampWorkspacePan();
RefreshAllConstructionReferenceGeometry();
RefreshSelectionVisuals();
}
/// <summary>
/// Runs on every text change after load, resizing the surface and fitting it to the view.
/// </summary>
private void MachineAreaTextBox_TextChanged(object sender, TextChangedEventArgs e)
{
if (!IsLoaded)
{
return;
}
EnsureWorkspaceSurfaceSize();
FitWorkspaceToView();
}
/// <summary>
/// Picks the cursor in priority order: camera vision, then the active mode or tool, then the
/// handles of the selected item, then resize handles, and last SizeAll over an item or the default
/// cursor. While the manual measurement pointer is active the system cursor is hidden with
/// Cursors.None.
/// </summary>
private void UpdateCanvasCursor(Point viewportPoint)
{
if (IsCameraVisionInteractionActive())
{
Mouse.OverrideCursor = Cursors.Cross;
return;
}
if (_interactionMode == WorkspaceInteractionMode.Pan || _currentTool == WorkspaceTool.Pan)
{
Mouse.OverrideCursor = Cursors.Hand;
}
else if (_interactionMode == WorkspaceInteractionMode.Measure || _currentTool == WorkspaceTool.Measure)
{
Mouse.OverrideCursor = IsManualMeasurementPointerActive() ? Cursors.None : Cursors.Cross;
}
else if (_interactionMode == WorkspaceInteractionMode.TextWaveNode)
{
Mouse.OverrideCursor = Cursors.SizeNS;
}
else if (_interactionMode == WorkspaceInteractionMode.TextCurve || _interactionMode == WorkspaceInteractionMode.RectangleCornerRadius)
{
Mouse.OverrideCursor = Cursors.Hand;
}
else if (_interactionMode == WorkspaceInteractionMode.BezierHandleDrag)
{
Mouse.OverrideCursor = Cursors.SizeAll;
}
else if (_interactionMode == WorkspaceInteractionMode.NodeDrag || _currentTool == WorkspaceTool.Nodes)
{
Mouse.OverrideCursor = NodeEditCursor;
}
else if (_currentTool == WorkspaceTool.Scissor)
{
Mouse.OverrideCursor = Cursors.Cross;
}
else if (_currentTool == WorkspaceTool.Rectangle ||
_currentTool == WorkspaceTool.Ellipse ||
_currentTool == WorkspaceTool.Circle ||
_currentTool == WorkspaceTool.RegularPolygon ||
_currentTool == WorkspaceTool.Line)
{
Mouse.OverrideCursor = Cursors.Cross;
}
else if (_selectedItem != null && GetTextWaveNodeAtViewportPoint(viewportPoint) >= 0)
{
Mouse.OverrideCursor = Cursors.SizeNS;
}
else if (_selectedItem != null && IsRectangleCornerRadiusHandleAtViewportPoint(viewportPoint))
{
Mouse.OverrideCursor = Cursors.Hand;
}
else if (_selectedItem != null && IsTextCurveHandleAtViewportPoint(viewportPoint))
{
Mouse.OverrideCursor = Cursors.Hand;
}
else if (_selectedItem != null && IsRotationHandleAtViewportPoint(viewportPoint))
{
Mouse.OverrideCursor = Cursors.Hand;
}
else
{
var handle = GetResizeHandleAtViewportPoint(viewportPoint);
if (handle != ResizeHandleKind.None)
{
UpdateCursorForHandle(handle);
}
else
{
Mouse.OverrideCursor = GetItemAtViewportPoint(viewportPoint) != null ? Cursors.SizeAll : null;
}
}
}
/// <summary>
/// Corner handles get diagonal cursors and edge handles axis cursors, and any other value restores
/// the default cursor.
/// </summary>
private static void UpdateCursorForHandle(ResizeHandleKind handle)
{
Mouse.OverrideCursor = handle switch
{
ResizeHandleKind.TopLeft => Cursors.SizeNWSE,
ResizeHandleKind.BottomRight => Cursors.SizeNWSE,
ResizeHandleKind.TopRight => Cursors.SizeNESW,
ResizeHandleKind.BottomLeft => Cursors.SizeNESW,
ResizeHandleKind.Top => Cursors.SizeNS,
ResizeHandleKind.Bottom => Cursors.SizeNS,
ResizeHandleKind.Right => Cursors.SizeWE,
ResizeHandleKind.Left => Cursors.SizeWE,
_ => null
};
}
/// <summary>
/// The combo index is cast straight to OperationKind, so the list order must match the enum order.
/// Each selected item is also moved to that operation's default layer, and the handler is skipped
/// while the inspector is being filled in code.
/// </summary>
private void OperationTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
{
if (_isUpdatingInspector || OperationTypeComboBox.SelectedIndex < 0)
{
return;
}
var selectedItems = GetSelectedItems();
if (selectedItems.Count == 0)
{
return;
}
var newOperation = (OperationKind)OperationTypeComboBox.SelectedIndex;
var newLayerId = GetDefaultLayerIdForOperation(newOperation);
foreach (var item in selectedItems)
{
item.Operation = newOperation;
item.LayerId = newLayerId;
ApplyItemToVisual(item);
}
UpdateOperationPanelUI();
UpdateInspector();
UpdateStatus(selectedItems.Count == 1
? Loc.F("FinalDynamic.007",$"Lavorazione impostata su {GetOperationLabel(newOperation)}.")
: $"Lavorazione impostata su {GetOperationLabel(newOperation)} per {selectedItems.Count} elementi selezionati.");
}
/// <summary>
/// A blank name is stored as null, and any other name is trimmed.
/// </summary>
private void ObjectNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
{
if (_isUpdatingInspector || _selectedItem == null)
{
return;
}
// Do not rebuild/reposition the whole workspace while typing.
_selectedItem.Name = string.IsNullOrWhiteSpace(ObjectNameTextBox.Text)
? null
: ObjectNameTextBox.Text.Trim();
}
private void StrokeThicknessTextBox_TextChanged(object sender, TextChangedEventArgs e)
{
if (_isUpdatingInspector || _selectedItem == null)
{
return;
}
// Parsing uses the invariant culture, so "1,5" fails and leaves the thickness unchanged. Accepted
// values are raised to at least 0.5, so "0.2" becomes 0.5.
if (double.TryParse(StrokeThicknessTextBox.Text,
NumberStyles.Float,
CultureInfo.InvariantCulture,
out var value))
{
_selectedItem.StrokeThickness = Math.Max(0.5, value);
ApplyItemToVisual(_selectedItem);
RefreshSelectionVisuals();
}
}
/// <summary>
/// Viewport points are relative to the workspace host; the canvas sits under a scale and then a
/// translation, so canvas = (viewport - translation) / scale.
/// </summary>
private Point GetViewportPoint(MouseEventArgs e) => e.GetPosition(WorkspaceHostBorder);
/// <summary>
/// A scale smaller than 1e-9 in magnitude is replaced by 1 to avoid dividing by zero. For example,
/// viewport (300,200) with translation (100,50) and scale 2 gives canvas (100,75).
/// </summary>
private Point ScreenToCanvas(Point viewportPoint)
{
var scaleX = Math.Abs(WorkspaceScaleTransform.ScaleX) > 1e-9 ? WorkspaceScaleTransform.ScaleX : 1.0;
var scaleY = Math.Abs(WorkspaceScaleTransform.ScaleY) > 1e-9 ? WorkspaceScaleTransform.ScaleY : 1.0;
return new Point(
(viewportPoint.X - WorkspaceTranslateTransform.X) / scaleX,
(viewportPoint.Y - WorkspaceTranslateTransform.Y) / scaleY);
}
/// <summary>
/// The inverse of ScreenToCanvas, without the zero-scale guard. For example, canvas (100,75) maps
/// back to viewport (300,200).
/// </summary>
private Point CanvasToScreen(Point canvasPoint)
{
return new Point(
canvasPoint.X * WorkspaceScaleTransform.ScaleX + WorkspaceTranslateTransform.X,
canvasPoint.Y * WorkspaceScaleTransform.ScaleY + WorkspaceTranslateTransform.Y);
}
/// <summary>
/// Each step scales by the configured percentage (20 % gives ×1.2 in, ÷1.2 out). The canvas point
/// under the anchor stays under it.
/// </summary>
private void ApplyWorkspaceZoomStep(bool zoomIn, Point viewportAnchor, int steps)
{
// The step percent is clamped to 5–100, and the factor compounds over the steps. For example, 20 %
// over two notches gives 1.44 when zooming in and about 0.694 when zooming out.
var percent = Math.Clamp(zoomIn ? _uiPreferences.ZoomInStepPercent : _uiPreferences.ZoomOutStepPercent, 5.0, 100.0);
var stepFactor = 1.0 + percent / 100.0;
var factor = Math.Pow(zoomIn ? stepFactor : 1.0 / stepFactor, Math.Max(1, steps));
// The anchor is converted with the old scale, and the translation is then solved with the new
// clamped scale, so the anchor stays fixed unless ClampWorkspacePan moves the view.
var anchorCanvasPoint = ScreenToCanvas(viewportAnchor);
// Only ScaleX is read, and both axes are set to the same value.
var scale = ClampWorkspaceZoomScale(WorkspaceScaleTransform.ScaleX * factor);
WorkspaceScaleTransform.ScaleX = scale;
WorkspaceScaleTransform.ScaleY = scale;
WorkspaceTranslateTransform.X = viewportAnchor.X - anchorCanvasPoint.X * scale;
WorkspaceTranslateTransform.Y = viewportAnchor.Y - anchorCanvasPoint.Y * scale;
ClampWorkspacePan();
UpdateWorkspaceGridVisualScale();
SetZoomSliderValueSilently(scale);
RefreshSelectionVisuals();
UpdateZoomText();
}
private void UpdateZoomText()
{
// A missing transform counts as 100 %. For example, a scale of 1.255 shows as "125.5%" with the
// current culture's decimal separator.
var scale = WorkspaceScaleTransform?.ScaleX ?? 1.0;
var text = $"{(scale * 100.0).ToString("0.#", CultureInfo.CurrentCulture)}%";
if (ZoomInfoTextBlock != null)
ZoomInfoTextBlock.Text = text;
if (ZoomOverlayTextBlock != null)
ZoomOverlayTextBlock.Text = text;
}
private void UpdateCadDynamicInputOverlayPointer(Point viewportPoint, Point canvasPoint)
{
// These last pointer positions are what RefreshCadDynamicInputOverlay reads.
_cadLastPointerViewportPoint = viewportPoint;
_cadLastPointerCanvasPoint = canvasPoint;
RefreshCadDynamicInputOverlay();
}
/// <summary>
/// While a MOVE or COPY command waits for its points, the pointer only feeds the dynamic input
/// readout, so hover and tool handling below are skipped.
/// </summary>
private bool TryHandleCadPointCommandMouseMove(Point canvasPoint, Point viewportPoint)
{
// Any command kind other than None takes the move and forces a cross cursor.
if (_cadPointCommand == CadPointCommandKind.None)
{
return false;
}
Mouse.OverrideCursor = Cursors.Cross;
return true;
}
private void ShowJointSidePickHint(Point viewportPoint)
{
// The popup and its text block are created once and reused. Hit testing is off so the popup never
// takes the mouse, and relative placement on WorkspaceHostBorder uses the same coordinates as the
// viewport point.
if (_jointSidePickHintPopup == null)
{
_jointSidePickHintTextBlock = new TextBlock
{
Text = Loc.T("Gestore giunti: passa il mouse sopra il bordo del rettangolo e clicca il lato."),
Padding = new Thickness(8, 4, 8, 4),
Foreground = System.Windows.Media.Brushes.Black,
Background = System.Windows.Media.Brushes.Gold
};
_jointSidePickHintPopup = new System.Windows.Controls.Primitives.Popup
{
Child = _jointSidePickHintTextBlock,
PlacementTarget = WorkspaceHostBorder,
Placement = System.Windows.Controls.Primitives.PlacementMode.Relative,
AllowsTransparency = true,
IsHitTestVisible = false
};
}
// The hint follows the pointer 16 px to the lower right.
_jointSidePickHintPopup.HorizontalOffset = viewportPoint.X + 16;
_jointSidePickHintPopup.VerticalOffset = viewportPoint.Y + 16;
_jointSidePickHintPopup.IsOpen = true;
}
private void HideJointSidePickHint()
{
// Only closes the popup, which stays allocated for the next hint.
if (_jointSidePickHintPopup != null)
{
_jointSidePickHintPopup.IsOpen = false;
}
}
/// <summary>
/// The point is taken into the rectangle's own unrotated frame; the nearest side counts when it
/// lies within 10 screen pixels of it.
/// </summary>
private bool TryGetRectangleSideAtCanvasPoint(WorkspaceItem? item, Point canvasPoint, out RectangleSide side)
{
// Top is only a placeholder for the false case.
side = RectangleSide.Top;
if (item == null || item.Kind != WorkspaceItemKind.Rectangle || item.Width <= 0 || item.Height <= 0)
{
return false;
}
var center = new Point(item.X + item.Width / 2.0, item.Y + item.Height / 2.0);
var local = RotatePointAround(canvasPoint, center, -item.RotationDegrees);
// Ten screen pixels become canvas units: at scale 2 that is 5 units. The scale floor of 0.05 caps
// the tolerance at 200 units.
var tolerance = 10.0 / Math.Max(0.05, WorkspaceScaleTransform?.ScaleX ?? 1.0);
if (local.X < item.X - tolerance || local.X > item.X + item.Width + tolerance ||
local.Y < item.Y - tolerance || local.Y > item.Y + item.Height + tolerance)
{
return false;
}
var distances = new[]
{
(RectangleSide.Top, Math.Abs(local.Y - item.Y)),
(RectangleSide.Right, Math.Abs(local.X - (item.X + item.Width))),
(RectangleSide.Bottom, Math.Abs(local.Y - (item.Y + item.Height))),
(RectangleSide.Left, Math.Abs(local.X - item.X))
};
// When two sides are equally near, as at a corner, the earlier entry in Top, Right, Bottom, Left
// order wins.
var nearest = distances.MinBy(entry => entry.Item2);
if (nearest.Item2 > tolerance)
{
return false;
}
side = nearest.Item1;
return true;
}
/// <summary>
/// The side's end points are built in the unrotated frame and turned by the item's rotation about
/// its centre, the inverse of the mapping in TryGetRectangleSideAtCanvasPoint. The line is added to
/// the transformed canvas, so it uses canvas coordinates, and its thickness divided by the scale
/// keeps it about 3 screen px wide.
/// </summary>
private void ShowJointSideHighlight(WorkspaceItem item, RectangleSide side)
{
HideJointSideHighlight();
if (WorkspaceCanvas == null)
{
return;
}
var center = new Point(item.X + item.Width / 2.0, item.Y + item.Height / 2.0);
var (start, end) = side switch
{
RectangleSide.Top => (new Point(item.X, item.Y), new Point(item.X + item.Width, item.Y)),
RectangleSide.Right => (new Point(item.X + item.Width, item.Y), new Point(item.X + item.Width, item.Y + item.Height)),
RectangleSide.Bottom => (new Point(item.X + item.Width, item.Y + item.Height), new Point(item.X, item.Y + item.Height)),
_ => (new Point(item.X, item.Y + item.Height), new Point(item.X, item.Y))
};
start = RotatePointAround(start, center, item.RotationDegrees);
end = RotatePointAround(end, center, item.RotationDegrees);
_jointSideHighlight = new System.Windows.Shapes.Line
{
X1 = start.X,
Y1 = start.Y,
X2 = end.X,
Y2 = end.Y,
Stroke = System.Windows.Media.Brushes.Gold,
StrokeThickness = 3.0 / Math.Max(0.05, WorkspaceScaleTransform?.ScaleX ?? 1.0),
IsHitTestVisible = false
};
WorkspaceCanvas.Children.Add(_jointSideHighlight);
}
/// <summary>
/// The field is nulled after removal, so extra calls do nothing.
/// </summary>
private void HideJointSideHighlight()
{
if (_jointSideHighlight != null)
{
WorkspaceCanvas?.Children.Remove(_jointSideHighlight);
_jointSideHighlight = null;
}
}
}
}
