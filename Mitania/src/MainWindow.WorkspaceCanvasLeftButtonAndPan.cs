/*
 * Turns left-button presses and releases on the workspace canvas into the gesture that the current
 * mode, tool or pointer target calls for. On press, a fixed chain of checks runs in order and the
 * first match wins. The chain covers UI overlays, numeric rotation, corner selection, pending CAD,
 * construction and creation steps, and the joint side pick. Then come per-tool handling and the
 * handles of the selected item, and last, item selection, drag or a selection box. Each branch
 * records its start data in shared fields and usually sets _interactionMode and captures the
 * mouse. On release, that mode decides how the gesture is finished, and then the per-gesture
 * fields go back to idle and capture is released. The same part also builds the joint editor
 * dialog, runs the two-click MOVE/COPY command, clamps the pan offset and coalesces drag readout
 * updates on the dispatcher.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The order of the checks below is a priority order: each matching branch returns, so a
        /// later branch runs only when every earlier one declined the click.
        /// </summary>
        private void WorkspaceCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks over overlay UI or inside the inline text editor belong to those controls, so
            // the canvas leaves them alone.
            if (IsPointerOverWorkspaceUiOverlay() || _inlineTextEditor?.IsMouseOver == true)
            {
                return;
            }

            if (IsInlineTextEditingActive)
            {
                // Chiudi/conferma il testo PRIMA di processare il nuovo click.
                // Così il primo click successivo sull'area di lavoro rimane il nuovo
                // click utile e non viene speso soltanto per chiudere la textbox.
                FinishInlineTextEditing(commit: true, returnToSelectTool: true);
            }

            // While a rotation angle is being typed, a click only refreshes the guide and is
            // consumed, so the Rotate mode and the current selection stay as they are.
            if (_rotationNumericInputActive && _interactionMode == WorkspaceInteractionMode.Rotate)
            {
                RefreshRotationNumericMeasurementGuide();
                e.Handled = true;
                return;
            }

            // The canvas takes keyboard focus so that keys typed after this click go to the
            // workspace.
            WorkspaceCanvas.Focus();

            // Non consumare il primo click della nuova comanda AutoCAD/Illustrator.
            // In questo caso il click serve a ricevere il punto da tastiera.
            if (_cadCommandBufferSeededByShortcut)
            {
                ClearCadCommandBuffer();
                HideCadDynamicInputOverlay();
            }

            // Both coordinate spaces come from this one event: the viewport point is used for hit
            // tests on items and handles, the canvas point for geometry and snapping.
            var viewportPoint = GetViewportPoint(e);
            var canvasPoint = ScreenToCanvas(viewportPoint);

            // Corner selection mode consumes every click, whether or not a corner was toggled, so
            // no tool acts while it is on.
            if (_shapeCornerSelectionModeActive)
            {
                if (TryToggleShapeCornerSelectionAtViewportPoint(viewportPoint))
                {
                    WorkspaceCanvas.Focus();
                }

                e.Handled = true;
                return;
            }

            // Each Try handler returns true only when it used the click. A running CAD command
            // therefore takes precedence over construction tools, and those take precedence over
            // finishing a pending rectangle or shape.
            if (TryHandleCadPointCommandMouseDown(canvasPoint, viewportPoint))
            {
                e.Handled = true;
                return;
            }

            if (TryHandleConstructionPointToolMouseDown(canvasPoint, viewportPoint))
            {
                e.Handled = true;
                return;
            }

            if (TryHandleConstructionReferenceToolMouseDown(canvasPoint, viewportPoint))
            {
                e.Handled = true;
                return;
            }

            if (TryFinalizePendingRectangleCreationAtPoint(canvasPoint))
            {
                e.Handled = true;
                return;
            }

            if (TryFinalizePendingShapeCreationAtPoint(canvasPoint))
            {
                e.Handled = true;
                return;
            }

            // The joint side pick stays pending after a miss, because nothing here clears
            // _jointSidePickPending. The user can click again until a side of the chosen item is
            // hit.
            if (_jointSidePickPending)
            {
                var candidateItem = GetItemAtViewportPoint(viewportPoint, false);

                // The hit must be the very item chosen for the pick, compared by reference; a
                // click on any other item or on empty space only shows the hint.
                if (_jointSidePickItem == null || !ReferenceEquals(candidateItem, _jointSidePickItem))
                {
                    HideJointSideHighlight();
                    UpdateStatus("Clicca proprio sul bordo del rettangolo selezionato. Se vai dentro al pezzo ma lontano dal lato, non apro niente.");
                    e.Handled = true;
                    return;
                }

                if (!TryGetRectangleSideAtCanvasPoint(_jointSidePickItem, canvasPoint, out var clickedSide))
                {
                    HideJointSideHighlight();
                    UpdateStatus("Passa e clicca sul lato evidenziato in giallo. Il bordo sì, il centro del pezzo no.");
                    e.Handled = true;
                    return;
                }

                // The highlight is shown before the dialog opens, because ShowDialog blocks until
                // the dialog is closed.
                ShowJointSideHighlight(_jointSidePickItem, clickedSide);
                OpenJointManagerDialog(_jointSidePickItem, clickedSide);
                e.Handled = true;
                return;
            }

            // Pan stores the pointer position and the current translate offset at press time as
            // the base for the pan, and captures the mouse so moves keep arriving outside the
            // canvas.
            if (_currentTool == WorkspaceTool.Pan)
            {
                _isPanning = true;
                _interactionMode = WorkspaceInteractionMode.Pan;
                _panStartMouseScreenPoint = GetViewportPoint(e);
                _panStartOffset = new Point(WorkspaceTranslateTransform.X, WorkspaceTranslateTransform.Y);
                WorkspaceCanvas.CaptureMouse();
                Mouse.OverrideCursor = Cursors.Hand;
                return;
            }

            if (_currentTool == WorkspaceTool.Text)
            {
                // The text anchor is snapped with grid fallback, so the inline editor opens on a
                // snapped point rather than the raw pointer position.
                _creationStartCanvasPoint = SnapToCadPoint(canvasPoint, null, includeGridFallback: true);
                StartInlineTextCreation(_creationStartCanvasPoint);
                EnsureImageTracingUi();
                e.Handled = true;
                return;
            }

            if (_currentTool == WorkspaceTool.Scissor)
            {
                HandleScissorMouseDownFromCurrentEvent(e);
                return;
            }

            if (_currentTool == WorkspaceTool.Nodes)
            {
                // The Shift state at press time is forwarded to BeginNodeEdit.
                var shiftHeld = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
                BeginNodeEdit(canvasPoint, shiftHeld);
                return;
            }

            // With a manual perforation line pending, the Line tool skips the advanced line
            // handling and falls through to the generic creation branch, which takes its start
            // from GetManualPerforationCreationStartPoint.
            if (_currentTool == WorkspaceTool.Line && !_pendingManualPerforationLine)
            {
                HandleAdvancedLineMouseDown(canvasPoint, viewportPoint);
                e.Handled = true;
                return;
            }

            // The three measure sub-modes are tried in this order; when none is active, the click
            // starts a plain measurement.
            if (_currentTool == WorkspaceTool.Measure)
            {
                if (_distanceConstraintPickActive)
                {
                    HandleDistanceConstraintTargetClick(viewportPoint, canvasPoint);
                    e.Handled = true;
                    return;
                }

                if (_directAngleMeasurementActive)
                {
                    HandleDirectAngleMeasurementClick(canvasPoint);
                    e.Handled = true;
                    return;
                }

                if (_automaticLineMeasurementActive)
                {
                    UpdateAutomaticLineMeasurement(canvasPoint);
                    PinAutomaticLineMeasurement();
                    e.Handled = true;
                    return;
                }

                BeginMeasurement(canvasPoint);
                return;
            }

            if (_currentTool is WorkspaceTool.Rectangle or WorkspaceTool.RegularPolygon or WorkspaceTool.Circle or WorkspaceTool.Ellipse or WorkspaceTool.Line)
            {
                // The undo snapshot is taken before the new item exists, so one undo removes the
                // whole creation.
                SaveStateForUndo();

                var altHeld = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
                // Alt makes a perfect shape only for Rectangle and Ellipse; Circle always passes
                // true to CreateEllipse, whatever keys are held.
                _creationPerfectShape = altHeld && (_currentTool == WorkspaceTool.Rectangle || _currentTool == WorkspaceTool.Ellipse);
                _creationStartCanvasPoint = _currentTool == WorkspaceTool.Line
                    ? GetManualPerforationCreationStartPoint(canvasPoint)
                    : SnapToCadPoint(canvasPoint, null, includeGridFallback: true);

                // Every shape starts as a 10 by 10 item at the snapped start point; moves during
                // the gesture then reshape it.
                var creationItem = _currentTool switch
                {
                    WorkspaceTool.Rectangle => WorkspaceItem.CreateRectangle(_creationStartCanvasPoint.X, _creationStartCanvasPoint.Y, 10, 10),
                    WorkspaceTool.RegularPolygon => _regularShapeKind == RegularShapeKind.Polygon
                        ? WorkspaceItem.CreateRegularPolygon(_creationStartCanvasPoint.X, _creationStartCanvasPoint.Y, 10, 10, _regularPolygonSides)
                        : WorkspaceItem.CreateStar(_creationStartCanvasPoint.X, _creationStartCanvasPoint.Y, 10, 10, _regularShapeKind == RegularShapeKind.DoubleStar),
                    WorkspaceTool.Circle => WorkspaceItem.CreateEllipse(_creationStartCanvasPoint.X, _creationStartCanvasPoint.Y, 10, 10, true),
                    WorkspaceTool.Ellipse => WorkspaceItem.CreateEllipse(_creationStartCanvasPoint.X, _creationStartCanvasPoint.Y, 10, 10, _creationPerfectShape),
                    WorkspaceTool.Line => WorkspaceItem.CreateLine(_creationStartCanvasPoint.X, _creationStartCanvasPoint.Y, 10, 10),
                    _ => null
                };

                if (creationItem != null)
                {
                    // Sides and kind are frozen for this gesture. Other tools store 0 and Polygon,
                    // the same idle values the release puts back.
                    _creationRegularPolygonSides = _currentTool == WorkspaceTool.RegularPolygon ? _regularPolygonSides : 0;
                    _creationRegularShapeKind = _currentTool == WorkspaceTool.RegularPolygon ? _regularShapeKind : RegularShapeKind.Polygon;
                    // Only rectangles and the three regular shapes start a creation gesture here;
                    // lines do not.
                    if (_currentTool == WorkspaceTool.Rectangle)
                    {
                        BeginRectangleCreationGesture(viewportPoint, canvasPoint);
                    }
                    else if (_currentTool is WorkspaceTool.RegularPolygon or WorkspaceTool.Circle or WorkspaceTool.Ellipse)
                    {
                        BeginShapeCreationGesture(viewportPoint, canvasPoint);
                    }

                    // Shift means creating from the center for every shape tool but never for
                    // lines.
                    _createShapeFromCenter = _currentTool != WorkspaceTool.Line && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
                    BeginLiveCreationItem(creationItem);
                    if (_createShapeFromCenter)
                    {
                        UpdateStatus("Creazione dal centro: trascina verso l'esterno e rilascia per confermare.");
                    }
                }

                return;
            }

            // The handles of the selected item are tried in this order: text wave node, corner
            // radius, text curve, rotation, resize. The first three check only the item's own
            // lock, while rotation and resize check the lock of the whole object selection.
            var selectedTextWaveNodeIndex = GetTextWaveNodeAtViewportPoint(viewportPoint);
            if (_selectedItem != null && !IsItemLocked(_selectedItem) && selectedTextWaveNodeIndex >= 0)
            {
                SaveStateForUndo();
                BeginTextWaveNodeDrag(selectedTextWaveNodeIndex);
                return;
            }

            if (_selectedItem != null && !IsItemLocked(_selectedItem) && IsRectangleCornerRadiusHandleAtViewportPoint(viewportPoint))
            {
                SaveStateForUndo();
                BeginRectangleCornerRadiusDrag(canvasPoint);
                return;
            }

            if (_selectedItem != null && !IsItemLocked(_selectedItem) && IsTextCurveHandleAtViewportPoint(viewportPoint))
            {
                SaveStateForUndo();
                BeginTextCurveDrag();
                return;
            }

            if (_selectedItem != null && !IsCurrentObjectSelectionLocked() && IsRotationHandleAtViewportPoint(viewportPoint))
            {
                SaveStateForUndo();
                BeginRotate(canvasPoint);
                return;
            }

            // The resize handle is looked up before the selection test, but it is used only when
            // something is selected and unlocked.
            var handleKind = GetResizeHandleAtViewportPoint(viewportPoint);
            if (_selectedItem != null && !IsCurrentObjectSelectionLocked() && handleKind != ResizeHandleKind.None)
            {
                // Edge handles always anchor on the opposite handle. On a corner handle, Shift
                // gives perspective and Ctrl locks the center; with both held, Shift wins.
                var anchorMode = ResizeAnchorMode.OppositeHandle;

                if (IsCornerResizeHandle(handleKind))
                {
                    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                    {
                        anchorMode = ResizeAnchorMode.CornerPerspective;
                    }
                    else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                    {
                        anchorMode = ResizeAnchorMode.CenterLocked;
                    }
                }

                BeginResize(handleKind, canvasPoint, anchorMode);
                return;
            }

            // Ctrl adds to or removes from the selection, except while the temporary select tool
            // is active, where a Ctrl click acts as a plain click.
            var multiSelect = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && !_isTemporarySelectToolActive;
            var clickedItem = GetItemAtViewportPoint(viewportPoint, false);

            // A click on empty space starts a selection box, additive when Ctrl counts as
            // multi-select.
            if (clickedItem == null)
            {
                BeginSelectionBox(canvasPoint, multiSelect);
            }
            else if (IsItemLocked(clickedItem) || ExpandItemsForObjectSelection(new[] { clickedItem }).Any(IsItemLocked))
            {
                SelectItem(clickedItem);
                UpdateStatus(Loc.F("Status.010", $"'{clickedItem.Name ?? clickedItem.KindLabel}' o un elemento del suo gruppo è bloccato."));
                _interactionMode = WorkspaceInteractionMode.None;
                Mouse.OverrideCursor = null;
            }
            else if (multiSelect)
            {
                ToggleItemSelection(clickedItem);
                _interactionMode = WorkspaceInteractionMode.None;
                Mouse.OverrideCursor = null;
            }
            else
            {
                // Clicking an item that is already selected keeps the current multi-selection, so
                // the drag moves all selected items together.
                if (!IsItemSelected(clickedItem))
                {
                    SelectItem(clickedItem);
                }

                // The lock is checked again after selecting, because the selection may now include
                // grouped items that are locked.
                if (IsCurrentObjectSelectionLocked())
                {
                    UpdateStatus("Il gruppo contiene almeno un oggetto bloccato: spostamento annullato.");
                    _interactionMode = WorkspaceInteractionMode.None;
                    Mouse.OverrideCursor = null;
                }
                else
                {
                    // Drag setup takes the undo snapshot first. It then records the press point in
                    // both spaces, the clicked item's position and the position of each selected
                    // item, so moves can be applied against these starting values.
                    SaveStateForUndo();
                    ClearCurvedRectangleLiveDragLayouts();
                    _interactionMode = WorkspaceInteractionMode.Drag;
                    _dragStartCanvasPoint = canvasPoint;
                    _dragStartViewportPoint = viewportPoint;
                    // Cleared here so that a press without movement is not treated as a move on
                    // release, which skips the visual and preview refreshes.
                    _dragMovementStarted = false;
                    _dragItemStartPoint = new Point(clickedItem.X, clickedItem.Y);
                    _dragSelectionStartPoints = GetSelectedItems().ToDictionary(item => item, item => new Point(item.X, item.Y));
                    WorkspaceCanvas.CaptureMouse();
                    Mouse.OverrideCursor = Cursors.SizeAll;
                }
            }

            return;
        }

        /// <summary>
        /// The release first lets the numeric-input modes keep their state. It then finishes the
        /// gesture named by _interactionMode and finally resets the shared gesture fields.
        /// </summary>
        private void WorkspaceCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // While a corner radius is being typed, the release only re-renders and keeps the
            // mode, so typing can continue.
            if (_shapeCornerNumericInputActive && _interactionMode == WorkspaceInteractionMode.RectangleCornerRadius)
            {
                QueueSkiaWorkspaceRenderRefresh();
                e.Handled = true;
                return;
            }

            if (_rotationNumericInputActive && _interactionMode == WorkspaceInteractionMode.Rotate)
            {
                RefreshRotationNumericMeasurementGuide();
                e.Handled = true;
                return;
            }

            var viewportPoint = GetViewportPoint(e);
            var canvasPoint = ScreenToCanvas(viewportPoint);

            HideSnapCadGuide();
            ClearWorkspaceCreationProjectionGuide();

            // A measurement ends here and returns before the shared reset below.
            if (_interactionMode == WorkspaceInteractionMode.Measure)
            {
                EndMeasurement();
                UpdateManualMeasurementPointer(canvasPoint);
                UpdateCanvasCursor(viewportPoint);
                return;
            }

            // The release of a smooth node drag on an advanced line is finished on its own path,
            // so it never reaches the creation branch.
            if (_currentTool == WorkspaceTool.Line && !_pendingManualPerforationLine && _activeLinePathItem != null && _activeLinePathDraggingSmoothNode)
            {
                FinishAdvancedLineSmoothDrag();
                UpdateCanvasCursor(viewportPoint);
                e.Handled = true;
                return;
            }

            if (_interactionMode == WorkspaceInteractionMode.Create && _creationItem != null)
            {
                // Rectangle and shape creation may stay open after a click, for a further click or
                // typed size, before the size checks below run.
                if (TryKeepRectangleCreationOpenAfterClick(viewportPoint, canvasPoint))
                {
                    e.Handled = true;
                    return;
                }

                if (TryKeepShapeCreationOpenAfterClick(viewportPoint, canvasPoint))
                {
                    e.Handled = true;
                    return;
                }

                if (_creationItem.Kind == WorkspaceItemKind.Line)
                {
                    var lineStartPoint = new Point(_creationItem.X, _creationItem.Y);
                    var lineEndPoint = new Point(_creationItem.X + _creationItem.Width, _creationItem.Y + _creationItem.Height);
                    // The line runs from (X, Y) to (X + Width, Y + Height), and any line shorter
                    // than 2 units is discarded. For example, width 1 and height 1 give a length
                    // of about 1.41, so the line is removed and the selection cleared.
                    if ((lineEndPoint - lineStartPoint).Length < 2.0)
                    {
                        if (_creationItem.Visual != null)
                        {
                            WorkspaceCanvas.Children.Remove(_creationItem.Visual);
                        }

                        _workspaceItems.Remove(_creationItem);
                        SelectItem(null);
                    }
                    else if (_pendingManualPerforationLine)
                    {
                        // A pending perforation segment goes to its own handler; otherwise the new
                        // line goes through MergeCreatedLineItem.
                        HandlePendingManualPerforationSegment(_creationItem);
                    }
                    else
                    {
                        MergeCreatedLineItem(_creationItem);
                    }
                }
                else if (_creationItem.Width < 0.1 || _creationItem.Height < 0.1)
                {
                    if (_creationItem.Visual != null)
                    {
                        WorkspaceCanvas.Children.Remove(_creationItem.Visual);
                    }

                    _workspaceItems.Remove(_creationItem);
                    SelectItem(null);
                }
                else
                {
                    SelectItem(_creationItem);
                    // A text item created this way returns the tool to Select.
                    if (_creationItem.Kind == WorkspaceItemKind.Text)
                    {
                        SetCurrentTool(WorkspaceTool.Select);
                    }
                }

                // The creation fields go back to idle; the operation panel is refreshed here
                // because BeginLiveCreationItem skips that update.
                _creationItem = null;
                _creationRegularPolygonSides = 0;
                _creationRegularShapeKind = RegularShapeKind.Polygon;
                _createShapeFromCenter = false;
                _creationPerfectShape = false;
                ResetRectangleNumericCreationState();
                ResetShapeNumericCreationState();
                UpdateOperationPanelUI();
                QueueSkiaWorkspaceRenderRefresh();
                FocusWorkspaceForImmediateKeyboardNudge();
            }

            // The blocks from here on do not return; each finishes its own mode and then falls
            // through to the shared reset.
            if (_interactionMode == WorkspaceInteractionMode.SelectionBox)
            {
                EndSelectionBox(canvasPoint);
            }

            if (_interactionMode == WorkspaceInteractionMode.NodeDrag)
            {
                var movedNode = _nodeDragMovementStarted;
                // With Ctrl held after a real node move, an open path endpoint is first
                // auto-joined; a closed contour bridge is tried only when that join fails.
                if (movedNode && Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && !TryAutoJoinOpenPathEndpointOnNodeDrag(canvasPoint))
                {
                    TryCompleteClosedContourBridge(canvasPoint);
                }
            }

            if (_interactionMode == WorkspaceInteractionMode.BezierHandleDrag)
            {
                if (_bezierHandleDragMovementStarted)
                {
                    UpdateStatus("Nodi e curve: maniglia aggiornata.");
                }

                ClearBezierHandleDragState();
            }

            if (_interactionMode == WorkspaceInteractionMode.Resize)
            {
                // A resize still queued is applied at the release point before the group preview
                // is committed. Text items then bring their stored font height in line with the
                // new size.
                FlushQueuedResizeFromCurrentPoint(canvasPoint);
                CommitComplexGroupResizePreview();
                foreach (var selectedTextItem in GetSelectedItems().Where(item => item.Kind == WorkspaceItemKind.Text))
                {
                    SynchronizeFontMetricTextHeightValue(selectedTextItem);
                }
            }

            if (_interactionMode == WorkspaceInteractionMode.TextCurve)
            {
                FlushQueuedTextCurveFromCurrentPoint(canvasPoint);
            }

            // _interactionMode has not been reset yet, so it still equals previousInteractionMode
            // in the tests below.
            var previousInteractionMode = _interactionMode;
            // A drag counts only when the pointer actually moved, so a plain click on an item
            // refreshes nothing.
            var wasDragMove = previousInteractionMode == WorkspaceInteractionMode.Drag && _dragMovementStarted;
            var shouldRefreshVisuals = wasDragMove ||
                previousInteractionMode == WorkspaceInteractionMode.Resize ||
                previousInteractionMode == WorkspaceInteractionMode.Rotate ||
                previousInteractionMode == WorkspaceInteractionMode.TextCurve;

            CommitConstructionReferenceEditsAfterInteraction(previousInteractionMode);

            var shouldRefreshLaserPreview = wasDragMove ||
                _interactionMode == WorkspaceInteractionMode.Resize ||
                _interactionMode == WorkspaceInteractionMode.Rotate ||
                _interactionMode == WorkspaceInteractionMode.NodeDrag ||
                _interactionMode == WorkspaceInteractionMode.BezierHandleDrag ||
                _interactionMode == WorkspaceInteractionMode.TextWaveNode ||
                _interactionMode == WorkspaceInteractionMode.TextCurve;

            // After dragging a node of a polyline with the Nodes tool, _activeNodeIndex survives
            // the reset; in every other case it returns to -1.
            var shouldSkipBoundsRefreshForClose =
                _currentTool == WorkspaceTool.Nodes &&
                _interactionMode == WorkspaceInteractionMode.NodeDrag &&
                _selectedItem != null &&
                _selectedItem.Kind == WorkspaceItemKind.Polyline &&
                _activeNodeIndex >= 0;

            // Shared reset: all per-gesture flags, indexes, start snapshots and queued updates go
            // back to idle, and mouse capture is released. A new gesture field needs clearing here
            // too.
            _interactionMode = WorkspaceInteractionMode.None;
            _activeTextWaveNodeIndex = -1;
            _rectangleCornerRadiusDragTracking = false;
            ResetShapeCornerNumericInputState();
            _activeResizeHandle = ResizeHandleKind.None;
            _activeResizeAnchorMode = ResizeAnchorMode.OppositeHandle;
            if (!shouldSkipBoundsRefreshForClose)
            {
                _activeNodeIndex = -1;
            }
            _isPanning = false;
            _dragMovementStarted = false;
            _nodeDragMovementStarted = false;
            _nodeDragUndoCaptured = false;
            _bezierHandleDragMovementStarted = false;
            _bezierHandleDragUndoCaptured = false;
            _nodeDragStartPoints.Clear();
            _dragSelectionStartPoints.Clear();
            ClearCurvedRectangleLiveDragLayouts();
            CancelQueuedResize();
            CancelQueuedTextCurve();
            _resizeStartCompoundPolylineSnapshots.Clear();
            _resizeStartSelectionSnapshots.Clear();
            ResetRotationNumericInputState();
            _rotationStartSelectionSnapshots.Clear();
            WorkspaceCanvas.ReleaseMouseCapture();
            UpdateWorkspaceInteractionPerformanceMode();

            // A full visual, inspector and sheet preview refresh runs only after gestures that
            // change geometry: a real drag, a resize, a rotation or a text curve.
            if (shouldRefreshVisuals)
            {
                RefreshSelectionVisuals();
                RefreshSkiaWorkspaceRenderSnapshot();
                UpdateInspector();
                QueueVirtualWorkspaceSheetPreviewRefresh();
            }

            // The laser and CAM previews also refresh after node, Bézier handle and text wave node
            // drags.
            if (shouldRefreshLaserPreview)
            {
                RefreshLaserPreviewDiagnostics(null);
                RefreshCamPreviewOverlayFromCurrentWorkspace();
            }

            // Hover state and cursor are recomputed at the release point for the now idle mode.
            UpdateRectangleCornerRadiusMeasurementHover(viewportPoint);
            if (IsManualMeasurementPointerActive())
            {
                UpdateManualMeasurementPointer(ScreenToCanvas(viewportPoint));
            }
            UpdateCanvasCursor(viewportPoint);
        }

        /// <summary>
        /// Keeps the translation within a range where the content, plus padding, stays reachable in
        /// the viewport.
        /// </summary>
        /// <summary>
        /// Modal joint editor for one side of a rectangle: mode, tooth size, depth, offsets and fit
        /// compensation, loaded from the joint already on that side. Closing it in any way ends the
        /// side pick.
        /// </summary>
        private void OpenJointManagerDialog(WorkspaceItem item, RectangleSide side)
        {
            // The dialog is owned by the main window and centered on it; when a theme brush is
            // missing, the colors fall back to black and white.
            var dialog = new Window
            {
                Title = Loc.T("Gestore Giunti"),
                Owner = this,
                Width = 380,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = TryFindResource("PanelBackgroundBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Black,
                Foreground = TryFindResource("PrimaryTextBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.White
            };

            // The label column takes the spare width, and the input column is fixed at 140.
            var root = new System.Windows.Controls.Grid { Margin = new Thickness(16) };
            root.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(140) });
            // Rows: 0 info, 1 mode, 2–6 numeric fields, 7 buttons.
            for (int row = 0; row < 8; row++)
            {
                root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            }

            // The state object holds the target item, the side and the controls, and its methods
            // serve as the button and close handlers.
            var state = new JointManagerDialogState
            {
                owner = this,
                dialog = dialog,
                targetItem = item,
                side = side,
                infoText = new System.Windows.Controls.TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12), Opacity = 0.88 },
                modeCombo = new System.Windows.Controls.ComboBox { Margin = new Thickness(0, 0, 0, 8), ItemsSource = Enum.GetValues<JointMode>() }
            };
            System.Windows.Controls.Grid.SetColumnSpan(state.infoText, 2);
            root.Children.Add(state.infoText);

            var modeLabel = new System.Windows.Controls.TextBlock { Text = Loc.T("Tipo giunto"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 8) };
            System.Windows.Controls.Grid.SetRow(modeLabel, 1);
            root.Children.Add(modeLabel);
            System.Windows.Controls.Grid.SetRow(state.modeCombo, 1);
            System.Windows.Controls.Grid.SetColumn(state.modeCombo, 1);
            root.Children.Add(state.modeCombo);

            // The numeric rows start empty; LoadJoint fills them once every control exists.
            state.toothBox = AddProductionFillNumericRow(root, 2, "Dente mm", string.Empty);
            state.depthBox = AddProductionFillNumericRow(root, 3, "Profondità mm", string.Empty);
            state.offsetBox = AddProductionFillNumericRow(root, 4, "Offset iniziale mm", string.Empty);
            state.offsetEndBox = AddProductionFillNumericRow(root, 5, "Offset finale mm", string.Empty);
            state.fitBox = AddProductionFillNumericRow(root, 6, "Comp. fit mm", string.Empty);

            // Remove is enabled only when the side already has a joint.
            var removeButton = new System.Windows.Controls.Button { Content = Loc.T("Rimuovi"), MinWidth = 82, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 8, 0), IsEnabled = item.GetJoint(side) != null };
            // By WPF rules, IsCancel ties Escape to Annulla and IsDefault ties Enter to Applica.
            var cancelButton = new System.Windows.Controls.Button { Content = Loc.T("Annulla"), MinWidth = 82, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
            var applyButton = new System.Windows.Controls.Button { Content = Loc.T("Applica"), MinWidth = 82, Padding = new Thickness(8, 4, 8, 4), IsDefault = true };
            var buttons = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            buttons.Children.Add(removeButton);
            buttons.Children.Add(cancelButton);
            buttons.Children.Add(applyButton);
            System.Windows.Controls.Grid.SetRow(buttons, 7);
            System.Windows.Controls.Grid.SetColumnSpan(buttons, 2);
            root.Children.Add(buttons);

            removeButton.Click += state.OnRemove;
            cancelButton.Click += state.OnCancel;
            applyButton.Click += state.OnApply;
            // The Closed handler runs however the window closes, including the title bar button.
            dialog.Closed += state.OnDialogClosed;

            // The current joint is loaded after the handlers are attached and before the window is
            // shown.
            state.LoadJoint();
            dialog.Content = root;
            dialog.ShowDialog();
        }

        /// <summary>
        /// A scissor click trims the path under the pointer; the status line tells what was done or
        /// why nothing was.
        /// </summary>
        private void HandleScissorMouseDownFromCurrentEvent(MouseButtonEventArgs e)
        {
            var viewportPoint = GetViewportPoint(e);
            var canvasPoint = ScreenToCanvas(viewportPoint);
            TryApplyTrimScissorAtCanvasPoint(canvasPoint, viewportPoint, out string message);
            UpdateStatus(message);
            e.Handled = true;
        }

        /// <summary>
        /// Adds the shape being drawn as the live creation item. The undo snapshot is taken by the
        /// caller before this, mouse moves resize the item and the release keeps or discards it.
        /// </summary>
        private void BeginLiveCreationItem(WorkspaceItem item)
        {
            _creationItem = item;
            // The operation panel is not updated here; the release updates it once the item has
            // been kept or discarded.
            AddWorkspaceItem(item, updateOperationPanel: false);
            _interactionMode = WorkspaceInteractionMode.Create;
            WorkspaceCanvas.CaptureMouse();
        }

        /// <summary>
        /// A MOVE or COPY command takes two clicks: the base point, then the destination. The items
        /// captured when the command started are moved, or copied, by the difference, in one undo
        /// step.
        /// </summary>
        private bool TryHandleCadPointCommandMouseDown(Point canvasPoint, Point viewportPoint)
        {
            if (_cadPointCommand == CadPointCommandKind.None)
            {
                return false;
            }

            // Both clicks are snapped the same way, so the offset is measured between snapped
            // points.
            Point snapped = SnapToCadPoint(canvasPoint);
            // Stage 0 stores the base point and waits; any later click completes the command.
            if (_cadPointCommandStage == 0)
            {
                _cadPointCommandBasePoint = snapped;
                _cadPointCommandStage = 1;
                RefreshCadDynamicInputOverlay();
                UpdateStatus("Punto base preso: clicca il punto di destinazione.");
                return true;
            }

            // For example, a base point of (10, 20) and a destination of (40, 25) move or copy
            // every item by (30, 5).
            Vector delta = snapped - _cadPointCommandBasePoint;
            bool copy = _cadPointCommand == CadPointCommandKind.Copy;
            SaveStateForUndo();
            // A move works on the original items and updates their visuals one by one; a copy
            // works on clones that reach the canvas in one batch after the shift.
            var targets = copy ? _cadPointCommandItems.Select(item => item.Clone()).ToList() : _cadPointCommandItems.ToList();
            // Copies get new ids and groups of their own, shared across this one copy.
            Dictionary<string, string> compoundGroupMap = new(), slotGroupMap = new(), objectGroupMap = new();
            foreach (WorkspaceItem item in targets)
            {
                item.X += delta.X;
                item.Y += delta.Y;
                if (!copy)
                {
                    ApplyItemToVisual(item);
                }
                else
                {
                    PrepareClonedWorkspaceItem(item, compoundGroupMap, slotGroupMap, objectGroupMap);
                }
            }

            if (copy)
            {
                AddWorkspaceItemsBatch(targets);
            }

            // The command returns to idle so the next click is handled as a normal click again.
            _cadPointCommand = CadPointCommandKind.None;
            _cadPointCommandStage = 0;
            _cadPointCommandItems = Array.Empty<WorkspaceItem>();
            HideCadDynamicInputOverlay();
            // The selection becomes the moved items, or only the new copies.
            SetSelection(targets);
            UpdateStatus(copy ? Loc.F("Copiati {0} oggetti.", targets.Count) : Loc.F("Spostati {0} oggetti.", targets.Count));
            return true;
        }

        /// <summary>
        /// Does nothing until the window is loaded and the host border exists; the bounds are
        /// computed afresh on each call.
        /// </summary>
        private void ClampWorkspacePan()
        {
            if (!IsLoaded || WorkspaceHostBorder == null)
            {
                return;
            }

            EnsureWorkspaceSurfaceSize();

            // 2 units and the padding on both sides are taken off, with a floor of 1. A 1000-wide
            // host with padding 24 gives 950.
            var viewportWidth = Math.Max(1.0, WorkspaceHostBorder.ActualWidth - 2.0 - WorkspaceViewPadding * 2.0);
            var viewportHeight = Math.Max(1.0, WorkspaceHostBorder.ActualHeight - 2.0 - WorkspaceViewPadding * 2.0);
            // An explicit positive canvas size is used when set; otherwise the actual size is
            // used, never below 400.
            var canvasWidth = !double.IsNaN(WorkspaceCanvas.Width) && WorkspaceCanvas.Width > 0
                ? WorkspaceCanvas.Width
                : Math.Max(400.0, WorkspaceCanvas.ActualWidth);
            var canvasHeight = !double.IsNaN(WorkspaceCanvas.Height) && WorkspaceCanvas.Height > 0
                ? WorkspaceCanvas.Height
                : Math.Max(400.0, WorkspaceCanvas.ActualHeight);

            // The content bounds start as the canvas rectangle and grow to cover all items
            // inflated by the padding, so items beyond the canvas edge stay reachable.
            var contentBounds = new Rect(0, 0, canvasWidth, canvasHeight);
            var itemsBounds = GetVirtualWorkspaceItemsBounds(_workspaceItems);
            if (!itemsBounds.IsEmpty)
            {
                itemsBounds.Inflate(WorkspaceViewPadding, WorkspaceViewPadding);
                contentBounds.Union(itemsBounds);
            }

            var scaleX = WorkspaceScaleTransform.ScaleX;
            var scaleY = WorkspaceScaleTransform.ScaleY;
            var scaledWidth = contentBounds.Width * scaleX;
            var scaledHeight = contentBounds.Height * scaleY;

            double minOffsetX;
            double maxOffsetX;
            // When the scaled content is no wider than the viewport, the offset may range only as
            // far as keeps every edge inside, so the content can slide within the spare room. When
            // it is wider, the bounds swap so the viewport always stays covered. With padding 24,
            // a viewport of 950 and scale 1, content 0..500 gives a range of 24..474. Content
            // 0..2000 gives -1026..24.
            if (scaledWidth <= viewportWidth)
            {
                minOffsetX = WorkspaceViewPadding - contentBounds.Left * scaleX;
                maxOffsetX = WorkspaceViewPadding + viewportWidth - contentBounds.Right * scaleX;
            }
            else
            {
                minOffsetX = WorkspaceViewPadding + viewportWidth - contentBounds.Right * scaleX;
                maxOffsetX = WorkspaceViewPadding - contentBounds.Left * scaleX;
            }

            double minOffsetY;
            double maxOffsetY;
            if (scaledHeight <= viewportHeight)
            {
                minOffsetY = WorkspaceViewPadding - contentBounds.Top * scaleY;
                maxOffsetY = WorkspaceViewPadding + viewportHeight - contentBounds.Bottom * scaleY;
            }
            else
            {
                minOffsetY = WorkspaceViewPadding + viewportHeight - contentBounds.Bottom * scaleY;
                maxOffsetY = WorkspaceViewPadding - contentBounds.Top * scaleY;
            }

            // NaN or infinite offsets are reset to 0 first, since Math.Max and Math.Min return NaN
            // when given NaN.
            if (double.IsNaN(WorkspaceTranslateTransform.X) || double.IsInfinity(WorkspaceTranslateTransform.X))
            {
                WorkspaceTranslateTransform.X = 0;
            }

            if (double.IsNaN(WorkspaceTranslateTransform.Y) || double.IsInfinity(WorkspaceTranslateTransform.Y))
            {
                WorkspaceTranslateTransform.Y = 0;
            }

            // Each axis is clamped into its range; both branches above give a minimum no larger
            // than the maximum.
            WorkspaceTranslateTransform.X = Math.Max(minOffsetX, Math.Min(maxOffsetX, WorkspaceTranslateTransform.X));
            WorkspaceTranslateTransform.Y = Math.Max(minOffsetY, Math.Min(maxOffsetY, WorkspaceTranslateTransform.Y));
            UpdateWorkspaceGridVisualScale();
        }

        /// <summary>
        /// Many drag moves collapse into one dispatcher callback at Render priority. The flag is
        /// cleared at the start of the callback, so a later move can queue again.
        /// </summary>
        private void QueueDragPositionReadoutRefresh()
        {
            if (_dragPositionReadoutRefreshQueued)
            {
                return;
            }

            _dragPositionReadoutRefreshQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _dragPositionReadoutRefreshQueued = false;
                // The callback ends quietly when the drag is over by the time it runs.
                if (!IsLiveWorkspaceObjectDragActive())
                {
                    return;
                }

                var selectedItems = GetSelectedItems();
                if (selectedItems.Count == 0 || _selectedItem == null)
                {
                    return;
                }

                var selectionBounds = GetSelectionBounds();
                // One item uses its own anchor, several use the selection bounds, and empty bounds
                // give (0, 0).
                var anchorPoint = selectedItems.Count == 1
                    ? GetNumericTransformAnchorMachinePoint(_selectedItem)
                    : selectionBounds.IsEmpty
                        ? default(Point)
                        : GetNumericTransformAnchorMachinePoint(selectionBounds);

                // A box that has keyboard focus is left alone, so a value being typed is not
                // overwritten.
                if (PosXTextBox != null && !PosXTextBox.IsKeyboardFocusWithin)
                {
                    // Format "0.##" with the invariant culture turns 12.345 into "12.35" and 12
                    // into "12".
                    PosXTextBox.Text = anchorPoint.X.ToString("0.##", CultureInfo.InvariantCulture);
                }

                if (PosYTextBox != null && !PosYTextBox.IsKeyboardFocusWithin)
                {
                    PosYTextBox.Text = anchorPoint.Y.ToString("0.##", CultureInfo.InvariantCulture);
                }

                if (SelectionInfoTextBlock != null)
                {
                    // The info line rounds every value to whole numbers and uses the selection
                    // bounds size when more than one item is selected.
                    SelectionInfoTextBlock.Text = selectedItems.Count == 1
                        ? $"{Loc.T(_selectedItem.KindLabel)}  |  X:{anchorPoint.X:0}  Y:{anchorPoint.Y:0}  W:{_selectedItem.Width:0}  H:{_selectedItem.Height:0}"
                        : $"{selectedItems.Count} elementi selezionati  |  X:{anchorPoint.X:0}  Y:{anchorPoint.Y:0}  W:{selectionBounds.Width:0}  H:{selectionBounds.Height:0}";
                }
            }), DispatcherPriority.Render);
        }
    }
}
