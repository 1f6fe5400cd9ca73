/*
 * Handles the main window's measuring tools: snapping a pointer to nearby geometry, a live drag
 * measurement, a hover-driven automatic line measurement, a three-click angle measurement, and the
 * list of pinned measurement annotations. GetMeasurementCanvasSnap is the shared snapping path,
 * and the live tools write their result into shared fields (start and end points, their snap
 * kinds, _hasMeasureResult) that UpdateMeasurementVisuals reads to place the overlay line, guides,
 * markers and badge. Starting the angle or automatic tool resets the other's state and the
 * distance constraint state, so only one of them runs at a time. Pinned measurements take their
 * Index from _pinnedMeasureCounter and are validated before they are stored. The undo snapshot,
 * when one is taken, is saved before the list changes, and only then is the measurement rendered;
 * a redraw removes every pinned visual and renders the list again in Index order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Mitania;

namespace Mitania
{
    public partial class MainWindow
    {
        // ===== Snap automatico CAD: endpoint, nodi, centri, bordi e punti di costruzione =====
        /// <summary>
        /// Only what is shown offers snap points: an item on a hidden layer, or construction
        /// geometry while construction geometry is hidden, is passed over.
        /// </summary>
        private bool IsConstructionGeometrySnapEligible(WorkspaceItem item) => IsItemVisible(item);

        /// <summary>
        /// Returns the snapped point with its kind and its distance from the pointer. Every
        /// candidate within the snap tolerance competes, and the nearest wins. At equal distance,
        /// the kind with the higher GetCadSnapKindPriority wins. The grid is only tried when no
        /// geometry candidate qualified.
        /// </summary>
        private CadSnapResult GetMeasurementCanvasSnap(Point canvasPoint, bool allowFreePoint = false)
        {
            // Holding Alt frees the point even when the caller passes false, so the parameter can
            // only add a bypass, never remove it.
            if (allowFreePoint || Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            {
                return new CadSnapResult(canvasPoint, CadSnapKind.None, 0.0);
            }

            double snapDistance = GetSnapToleranceMm();
            Point bestPoint = canvasPoint;
            CadSnapKind bestKind = CadSnapKind.None;
            // The best distance starts at the tolerance itself, but while bestKind is None,
            // Consider accepts any candidate that passed the tolerance check, whatever the
            // comparison says.
            double bestDistance = snapDistance;

            // The 1e-6 margins absorb floating-point noise. For example, with tolerance 2, an
            // Endpoint at 1.5 followed by a Node at 1.5000005 counts as a tie, so kind priority
            // decides; a later candidate at 1.4 replaces either outright.
            void Consider(Point candidate, CadSnapKind kind)
            {
                double distance = (candidate - canvasPoint).Length;
                if (distance > snapDistance + 0.000001)
                {
                    return;
                }

                bool isBetter = distance < bestDistance - 0.000001;
                bool isSamePreferredKind = Math.Abs(distance - bestDistance) <= 0.000001 &&
                                           GetCadSnapKindPriority(kind) > GetCadSnapKindPriority(bestKind);
                // A candidate that is neither strictly nearer nor an equal-distance,
                // higher-priority kind is dropped. Among equal-priority kinds at the same
                // distance, the one considered first stays.
                if (!isBetter && !isSamePreferredKind && bestKind != CadSnapKind.None)
                {
                    return;
                }

                bestDistance = distance;
                bestPoint = candidate;
                bestKind = kind;
            }

            foreach (WorkspaceItem item in _workspaceItems)
            {
                if (!IsConstructionGeometrySnapEligible(item))
                {
                    continue;
                }

                // A construction point offers only its own position. It contributes no edges and
                // is left out of the intersection pass below.
                bool isPoint = IsConstructionPoint(item);
                if (isPoint)
                {
                    Consider(GetConstructionPointPosition(item), CadSnapKind.Point);
                    continue;
                }

                foreach (Point endpoint in GetItemEndpointPoints(item))
                {
                    Consider(endpoint, CadSnapKind.Endpoint);
                }

                foreach (Point node in GetItemNodePoints(item))
                {
                    Consider(node, CadSnapKind.Node);
                }

                foreach (Point center in GetItemCenterPoints(item))
                {
                    Consider(center, CadSnapKind.Center);
                }

                foreach (Point anchor in GetItemAnchorPoints(item))
                {
                    Consider(anchor, CadSnapKind.Anchor);
                }

                foreach (Point midpoint in GetItemMidpointPoints(item))
                {
                    Consider(midpoint, CadSnapKind.Midpoint);
                }

                // For each edge, the offered candidate is the point on the segment nearest the
                // pointer. Segments that SnapSegmentCouldAffectPoint rejects for this tolerance
                // are skipped before that projection is computed.
                foreach ((Point SegmentStart, Point SegmentEnd) in GetItemSnapSegments(item))
                {
                    if (!SnapSegmentCouldAffectPoint(SegmentStart, SegmentEnd, canvasPoint, snapDistance))
                    {
                        continue;
                    }

                    Consider(
                        GetClosestPointOnSegment(canvasPoint, SegmentStart, SegmentEnd),
                        CadSnapKind.Edge);
                }
            }

            // Intersections come from a second pass that keeps only segments passing the same
            // proximity filter. The pairwise loop below grows quadratically in this filtered
            // count, not in the total number of segments.
            List<(WorkspaceItem Item, Point Start, Point End)> intersectionSegments = new List<(WorkspaceItem Item, Point Start, Point End)>();
            foreach (WorkspaceItem item in _workspaceItems)
            {
                if (!IsConstructionGeometrySnapEligible(item) || IsConstructionPoint(item))
                {
                    continue;
                }

                foreach ((Point SegmentStart, Point SegmentEnd) in GetItemSnapSegments(item))
                {
                    if (!SnapSegmentCouldAffectPoint(SegmentStart, SegmentEnd, canvasPoint, snapDistance))
                    {
                        continue;
                    }

                    intersectionSegments.Add((item, SegmentStart, SegmentEnd));
                }
            }

            for (int firstIndex = 0; firstIndex < intersectionSegments.Count; firstIndex++)
            {
                for (int secondIndex = firstIndex + 1; secondIndex < intersectionSegments.Count; secondIndex++)
                {
                    // Two segments of the same item are never intersected with each other; only
                    // crossings between different items become Intersection candidates.
                    if (ReferenceEquals(intersectionSegments[firstIndex].Item, intersectionSegments[secondIndex].Item))
                    {
                        continue;
                    }

                    if (!TryGetCadSnapSegmentIntersection(
                            intersectionSegments[firstIndex].Start,
                            intersectionSegments[firstIndex].End,
                            intersectionSegments[secondIndex].Start,
                            intersectionSegments[secondIndex].End,
                            out Point intersection))
                    {
                        continue;
                    }

                    Consider(intersection, CadSnapKind.Intersection);
                }
            }

            // Any geometry snap wins over the grid, even when the nearest grid node is closer to
            // the pointer.
            if (bestKind != CadSnapKind.None)
            {
                return new CadSnapResult(bestPoint, bestKind, bestDistance);
            }

            if (_uiPreferences.SnapToGridByDefault)
            {
                // Each coordinate is rounded to the nearest multiple of the step. With step 5, the
                // point (12.4, 7.6) becomes (10, 10) at distance about 3.39, which is accepted
                // only if the tolerance is at least that. Math.Round sends exact halves to the
                // even multiple, so 12.5 gives 10.
                double gridStep = GetGridSnapStep();
                Point gridPoint = new Point(
                    Math.Round(canvasPoint.X / gridStep) * gridStep,
                    Math.Round(canvasPoint.Y / gridStep) * gridStep);
                double gridDistance = (gridPoint - canvasPoint).Length;
                if (gridDistance <= snapDistance)
                {
                    return new CadSnapResult(gridPoint, CadSnapKind.Grid, gridDistance);
                }
            }

            // With no snap, the raw point is returned with kind None and distance 0.
            return new CadSnapResult(canvasPoint, CadSnapKind.None, 0.0);
        }

        private Point GetMeasurementCanvasPoint(Point canvasPoint, bool allowFreePoint = false)
        {
            return GetMeasurementCanvasSnap(canvasPoint, allowFreePoint).Point;
        }

        /// <summary>
        /// While a measurement is in progress and Shift is held, the point is projected onto the
        /// horizontal or vertical line through the start, whichever axis has the larger offset. For
        /// example, start (0,0) and point (10,4) give (10,0); equal offsets choose the horizontal
        /// line.
        /// </summary>
        private Point ApplyMeasurementAxisLock(Point point)
        {
            if (!_isMeasuring || !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                return point;
            }

            Vector delta = point - _measureStartCanvasPoint;
            return Math.Abs(delta.X) >= Math.Abs(delta.Y)
                ? new Point(point.X, _measureStartCanvasPoint.Y)
                : new Point(_measureStartCanvasPoint.X, point.Y);
        }

        private void ResetDirectAngleMeasurementState()
        {
            _directAngleMeasurementActive = false;
            _directAngleMeasurementStep = 0;
            _directAngleVertexCanvasPoint = default;
            _directAngleFirstArmCanvasPoint = default;
        }

        private void ResetAutomaticLineMeasurementState()
        {
            _automaticLineMeasurementActive = false;
            _hasAutomaticLineMeasurementHover = false;
        }

        /// <summary>
        /// Puts the angle tool at step 0, waiting for the vertex. Clearing the automatic line state
        /// and the distance constraint state first keeps those tools from reacting to the same
        /// clicks.
        /// </summary>
        private void StartDirectAngleMeasurementTool()
        {
            HideManualMeasurementPointer();
            ResetAutomaticLineMeasurementState();
            ResetDistanceConstraintToolState(clearStatus: false);
            _directAngleMeasurementActive = true;
            _directAngleMeasurementStep = 0;
            _directAngleVertexCanvasPoint = default;
            _directAngleFirstArmCanvasPoint = default;

            _currentTool = WorkspaceTool.Measure;
            CurrentToolTextBlock.Text = Loc.T("Strumento: Quota angolare");
            HintTextBlock.Text = Loc.T("Quota angolare: clicca il vertice dell'angolo.");
            SelectionInfoTextBlock.Text = Loc.T("Quota angolare: click 1/3 vertice");
            UpdateToolButtonsVisualState();
            WorkspaceCanvas.Focus();
            Mouse.OverrideCursor = Cursors.Cross;
            UpdateStatus("Quote CAD: clicca il vertice dell'angolo, poi i due bracci. Esc annulla.");
        }

        /// <summary>
        /// The overlay is cleared so that a leftover drag measurement is not shown until hovering
        /// finds a line.
        /// </summary>
        private void StartAutomaticLineMeasurementTool()
        {
            HideManualMeasurementPointer();
            ResetDirectAngleMeasurementState();
            ResetDistanceConstraintToolState(clearStatus: false);
            _automaticLineMeasurementActive = true;
            _hasAutomaticLineMeasurementHover = false;

            _currentTool = WorkspaceTool.Measure;
            CurrentToolTextBlock.Text = Loc.T("Strumento: Misura linea automatica");
            HintTextBlock.Text = Loc.T("Misura linea automatica: passa il puntatore sopra una linea o un bordo. Click fissa la quota trovata.");
            SelectionInfoTextBlock.Text = Loc.T("Misura linea automatica: nessuna linea sotto il puntatore");
            UpdateToolButtonsVisualState();
            WorkspaceCanvas.Focus();
            Mouse.OverrideCursor = Cursors.Cross;
            ClearMeasurementOverlay();
            UpdateStatus("Metro automatico: passa su una linea/bordo per leggere la misura precisa. Click fissa la quota. Esc annulla.");
        }

        /// <summary>
        /// Reuses the live measurement fields, so UpdateMeasurementVisuals draws the hovered
        /// segment. Both snap kinds are set to Endpoint so that the markers appear at the segment's
        /// ends. When no segment is under the pointer, the result is cleared and the overlay is
        /// hidden.
        /// </summary>
        private void UpdateAutomaticLineMeasurement(Point canvasPoint)
        {
            if (!_automaticLineMeasurementActive)
            {
                return;
            }

            if (!TryFindMeasureSegmentAtCanvasPoint(canvasPoint, out Point bestStart, out Point bestEnd, out string itemLabel))
            {
                _hasAutomaticLineMeasurementHover = false;
                _hasMeasureResult = false;
                _measureStartSnapKind = CadSnapKind.None;
                _measureEndSnapKind = CadSnapKind.None;
                UpdateMeasurementVisuals();
                SelectionInfoTextBlock.Text = Loc.T("Misura linea automatica: nessuna linea sotto il puntatore");
                HintTextBlock.Text = Loc.T("Misura linea automatica: passa il puntatore sopra una linea o un bordo.");
                return;
            }

            _automaticLineMeasurementStartCanvasPoint = bestStart;
            _automaticLineMeasurementEndCanvasPoint = bestEnd;
            _measureStartCanvasPoint = bestStart;
            _measureEndCanvasPoint = bestEnd;
            _measureStartSnapKind = CadSnapKind.Endpoint;
            _measureEndSnapKind = CadSnapKind.Endpoint;
            _hasAutomaticLineMeasurementHover = true;
            _hasMeasureResult = true;
            UpdateMeasurementVisuals();

            Vector delta = bestEnd - bestStart;
            double distance = delta.Length;
            // Atan2 gives the direction in degrees in the range -180 to 180. On the WPF canvas, Y
            // grows downward, so a segment going down and to the right has a positive angle; for
            // example, a delta of (3,4) gives length 5 and angle about 53.13°.
            double angleDegrees = Math.Atan2(delta.Y, delta.X) * 180.0 / Math.PI;
            SelectionInfoTextBlock.Text = Loc.F("Direct.023", $"Linea rilevata: {itemLabel}  |  {FormatMeasurementText(distance, delta, angleDegrees)}");
            HintTextBlock.Text = Loc.T("Misura linea automatica: click per fissare la quota, Esc annulla.");
        }

        /// <summary>
        /// Pins the segment cached by the last hover, not one picked again at the current pointer
        /// position. It does nothing but report in the status bar when no hover is active.
        /// </summary>
        private void PinAutomaticLineMeasurement()
        {
            if (!_automaticLineMeasurementActive || !_hasAutomaticLineMeasurementHover)
            {
                UpdateStatus("Metro automatico: nessuna linea valida sotto il puntatore.");
                return;
            }

            AddPinnedMeasurement(_automaticLineMeasurementStartCanvasPoint, _automaticLineMeasurementEndCanvasPoint);
            UpdateStatus("Metro automatico: quota linea fissata sul canvas.");
        }

        /// <summary>
        /// Distances are compared in screen pixels, so the 9-pixel pick radius stays the same at
        /// every zoom. Segments of 0.05 canvas units or less are ignored. Because the comparison is
        /// strict, the first segment found wins a tie. Only the winning segment's endpoints and
        /// item are reported.
        /// </summary>
        private bool TryFindMeasureSegmentAtCanvasPoint(Point canvasPoint, out Point bestStart, out Point bestEnd, out string itemLabel)
        {
            bestStart = default;
            bestEnd = default;
            itemLabel = string.Empty;

            Point screenPoint = CanvasToScreen(canvasPoint);
            const double pickTolerancePixels = 9.0;
            double bestDistance = double.MaxValue;
            WorkspaceItem? bestItem = null;

            foreach (WorkspaceItem item in _workspaceItems)
            {
                foreach ((Point SegmentStart, Point SegmentEnd) in GetItemSnapSegments(item))
                {
                    if ((SegmentEnd - SegmentStart).Length <= 0.05)
                    {
                        continue;
                    }

                    double distance = DistanceFromPointToSegment(
                        screenPoint,
                        CanvasToScreen(SegmentStart),
                        CanvasToScreen(SegmentEnd));

                    if (distance <= pickTolerancePixels && distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestStart = SegmentStart;
                        bestEnd = SegmentEnd;
                        bestItem = item;
                    }
                }
            }

            if (bestItem == null)
            {
                return false;
            }

            // A blank item name falls back to the item's KindLabel.
            itemLabel = string.IsNullOrWhiteSpace(bestItem.Name) ? bestItem.KindLabel : bestItem.Name;
            return true;
        }


        /// <summary>
        /// Runs a three-step state machine: step 0 stores the vertex, step 1 stores the first arm,
        /// and the third click completes the annotation. Each click is snapped, and holding Alt
        /// takes the raw point.
        /// </summary>
        private void HandleDirectAngleMeasurementClick(Point canvasPoint)
        {
            Point snappedPoint = GetMeasurementCanvasPoint(
                canvasPoint,
                Keyboard.Modifiers.HasFlag(ModifierKeys.Alt));

            if (_directAngleMeasurementStep == 0)
            {
                _directAngleVertexCanvasPoint = snappedPoint;
                _directAngleMeasurementStep = 1;
                HintTextBlock.Text = Loc.T("Quota angolare: clicca il punto sul primo braccio.");
                SelectionInfoTextBlock.Text = Loc.T("Quota angolare: click 2/3 primo braccio");
                UpdateStatus("Quote CAD: vertice impostato. Ora clicca il primo braccio.");
                return;
            }

            if (_directAngleMeasurementStep == 1)
            {
                // An arm within 0.05 of the vertex is refused without advancing the step, so the
                // user can simply click again.
                if ((snappedPoint - _directAngleVertexCanvasPoint).Length <= 0.05)
                {
                    UpdateStatus("Quote CAD: il primo braccio è troppo vicino al vertice.");
                    return;
                }

                _directAngleFirstArmCanvasPoint = snappedPoint;
                _directAngleMeasurementStep = 2;
                HintTextBlock.Text = Loc.T("Quota angolare: clicca il punto sul secondo braccio.");
                SelectionInfoTextBlock.Text = Loc.T("Quota angolare: click 3/3 secondo braccio");
                UpdateStatus("Quote CAD: primo braccio impostato. Ora clicca il secondo braccio.");
                return;
            }

            if ((snappedPoint - _directAngleVertexCanvasPoint).Length <= 0.05)
            {
                UpdateStatus("Quote CAD: il secondo braccio è troppo vicino al vertice.");
                return;
            }

            // The next index is only reserved here. The counter advances after validation, so a
            // rejected angle does not use up a number.
            int nextIndex = _pinnedMeasureCounter + 1;
            // For angles, Start holds the vertex, End holds the first arm and AngleSecondEnd holds
            // the second arm; IsPinnedMeasurementValid checks both arms against Start.
            PinnedMeasurementAnnotation measurement = new PinnedMeasurementAnnotation
            {
                Index = nextIndex,
                Kind = PinnedMeasurementKind.Angle,
                Start = _directAngleVertexCanvasPoint,
                End = _directAngleFirstArmCanvasPoint,
                AngleSecondEnd = snappedPoint
            };
            ApplyDefaultStyleToPinnedMeasurement(measurement);

            // On failure, the state goes back to step 0 and the Measure tool is selected again, so
            // the user starts the three clicks over.
            if (!IsPinnedMeasurementValid(measurement))
            {
                UpdateStatus("Quote CAD: quota angolare non valida. Ripeti i 3 click con punti più distanti.");
                ResetDirectAngleMeasurementState();
                SetCurrentTool(WorkspaceTool.Measure);
                return;
            }

            // The undo snapshot is taken before the list changes, so undoing returns to a list
            // without this angle. Selection skips the redraw because RenderPinnedMeasurement below
            // draws just this annotation.
            SaveStateForUndo("HandleDirectAngleMeasurementClick");
            _pinnedMeasureCounter = nextIndex;
            _pinnedMeasurements.Add(measurement);
            SelectPinnedMeasurement(measurement, redraw: false);
            RenderPinnedMeasurement(measurement);
            ResetDirectAngleMeasurementState();
            SetCurrentTool(WorkspaceTool.Measure);
            UpdateStatus(Loc.F("Status.070", $"Quote CAD: quota angolare #{measurement.Index} creata con 3 click."));
        }

        /// <summary>
        /// Starts a drag measurement whose end equals its start, giving a zero-length result that
        /// is already shown. Alt still yields a free start point, because GetMeasurementCanvasSnap
        /// reads the key itself. Capturing the mouse keeps move and release events arriving when
        /// the pointer leaves the canvas. The system cursor is hidden and replaced by the
        /// measurement pointer.
        /// </summary>
        private void BeginMeasurement(Point canvasPoint)
        {
            CadSnapResult startSnap = GetMeasurementCanvasSnap(canvasPoint, allowFreePoint: false);
            _measureStartCanvasPoint = startSnap.Point;
            _measureEndCanvasPoint = _measureStartCanvasPoint;
            _measureStartSnapKind = startSnap.Kind;
            _measureEndSnapKind = startSnap.Kind;
            _isMeasuring = true;
            _hasMeasureResult = true;
            _interactionMode = WorkspaceInteractionMode.Measure;
            WorkspaceCanvas.CaptureMouse();

            Mouse.OverrideCursor = Cursors.None;
            UpdateManualMeasurementPointerResolved(_measureStartCanvasPoint, _measureStartSnapKind);
            UpdateMeasurementVisuals();
            UpdateStatus("Metro preciso: aggancio automatico ad angoli, nodi, midpoint, centri, bordi e incroci | Shift X/Y | Alt punto libero | Ctrl al rilascio fissa quota.");
        }

        /// <summary>
        /// If the axis lock moved the end point by more than 0.0005, the point is no longer on the
        /// snapped feature, so its snap kind is dropped and the end marker hides.
        /// </summary>
        private void UpdateMeasurement(Point canvasPoint)
        {
            CadSnapResult endpointSnap = GetMeasurementCanvasSnap(
                canvasPoint,
                allowFreePoint: Keyboard.Modifiers.HasFlag(ModifierKeys.Alt));
            Point axisLockedEndCanvasPoint = ApplyMeasurementAxisLock(endpointSnap.Point);
            _measureEndCanvasPoint = axisLockedEndCanvasPoint;
            _measureEndSnapKind = (axisLockedEndCanvasPoint - endpointSnap.Point).Length <= 0.0005
                ? endpointSnap.Kind
                : CadSnapKind.None;
            UpdateManualMeasurementPointerResolved(_measureEndCanvasPoint, _measureEndSnapKind);
            UpdateMeasurementVisuals();
        }

        /// <summary>
        /// Ctrl is read at release time. The measurement is pinned only when it is longer than
        /// 0.05. Without pinning, _hasMeasureResult stays true, so the last measurement remains on
        /// screen. The cursor stays hidden while the Measure tool is still current.
        /// </summary>
        private void EndMeasurement()
        {
            bool shouldPin = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            _isMeasuring = false;
            _interactionMode = WorkspaceInteractionMode.None;
            WorkspaceCanvas.ReleaseMouseCapture();
            Mouse.OverrideCursor = _currentTool == WorkspaceTool.Measure ? Cursors.None : null;

            if (shouldPin &&
                (_measureEndCanvasPoint - _measureStartCanvasPoint).Length > 0.05)
            {
                AddPinnedMeasurement(_measureStartCanvasPoint, _measureEndCanvasPoint);
                _hasMeasureResult = false;
                _measureStartSnapKind = CadSnapKind.None;
                _measureEndSnapKind = CadSnapKind.None;
                UpdateStatus("Metro: quota fissata sul canvas. Shift+Esc cancella tutte le quote fissate.");
            }

            UpdateMeasurementVisuals();
        }

        /// <summary>
        /// Hides the live overlay without touching the pinned measurements or the measured points.
        /// </summary>
        private void ClearMeasurementOverlay()
        {
            _isMeasuring = false;
            _hasMeasureResult = false;
            _measureStartSnapKind = CadSnapKind.None;
            _measureEndSnapKind = CadSnapKind.None;
            UpdateMeasurementVisuals();
        }

        /// <summary>
        /// An undo entry is saved only when there is something to clear. The counter returns to 0,
        /// so the next pinned measurement is numbered #1 again.
        /// </summary>
        private void ClearPinnedMeasurements(bool pushUndo = true)
        {
            if (pushUndo && _pinnedMeasurements.Count > 0)
            {
                SaveStateForUndo("ClearPinnedMeasurements");
            }

            CancelPinnedMeasurementLabelDrag();
            _selectedPinnedMeasurement = null;
            ClearPinnedMeasurementVisuals();
            _pinnedMeasurements.Clear();
            _pinnedMeasureCounter = 0;
            UpdateQuotePropertiesPanel();
        }

        /// <summary>
        /// A measurement not in the list is ignored and adds no undo entry. The counter is not
        /// lowered, so the remaining indices keep their gaps. All visuals are cleared and the rest
        /// are redrawn from the list.
        /// </summary>
        private void RemovePinnedMeasurement(PinnedMeasurementAnnotation measurement, bool pushUndo = true)
        {
            if (!_pinnedMeasurements.Contains(measurement))
            {
                return;
            }

            if (pushUndo)
            {
                SaveStateForUndo("RemovePinnedMeasurement");
            }

            _pinnedMeasurements.Remove(measurement);
            if (ReferenceEquals(_selectedPinnedMeasurement, measurement))
            {
                _selectedPinnedMeasurement = null;
            }

            ClearPinnedMeasurementVisuals();
            RedrawPinnedMeasurements();
            UpdateStatus(Loc.F("FinalDynamic.081", $"Metro: quota #{measurement.Index} eliminata."));

            // The selection text is reset only when nothing else would be shown there.
            if (_pinnedMeasurements.Count == 0 && !_hasMeasureResult && _selectedItem == null)
            {
                SelectionInfoTextBlock.Text = Loc.T("Nessuna selezione");
            }

            UpdateQuotePropertiesPanel();
        }

        /// <summary>
        /// Selecting the same reference again returns at once and does not redraw. A non-null
        /// measurement clears any item selection, so an item and a quote are never selected
        /// together. Passing null deselects.
        /// </summary>
        private void SelectPinnedMeasurement(PinnedMeasurementAnnotation? measurement, bool redraw = true)
        {
            if (ReferenceEquals(_selectedPinnedMeasurement, measurement))
            {
                return;
            }

            _selectedPinnedMeasurement = measurement;

            if (measurement != null)
            {
                SelectItem(null);
                SelectionInfoTextBlock.Text = measurement.Kind switch
                {
                    PinnedMeasurementKind.Angle => Loc.F("Dynamic.114", $"Quota angolare #{measurement.Index} selezionata"),
                    PinnedMeasurementKind.DistanceConstraint => $"Quota tra oggetti #{measurement.Index} selezionata",
                    _ => $"Quota lineare #{measurement.Index} selezionata"
                };
            }
            else if (_selectedItem == null)
            {
                SelectionInfoTextBlock.Text = Loc.T("Nessuna selezione");
            }

            UpdateQuotePropertiesPanel();
            if (redraw)
            {
                RedrawPinnedMeasurements();
            }
        }

        /// <summary>
        /// Removes from the canvas every element tracked for pinned measurements and empties the
        /// three tracking lists, so they stay in step with the canvas.
        /// </summary>
        private void ClearPinnedMeasurementVisuals()
        {
            foreach (FrameworkElement element in _pinnedMeasureElements)
            {
                WorkspaceCanvas.Children.Remove(element);
            }

            _pinnedMeasureElements.Clear();
            _pinnedMeasurementLabelBadges.Clear();
            _pinnedMeasurementInteractiveElements.Clear();
        }

        /// <summary>
        /// Distance constraints that no longer qualify are pruned before drawing. The geometry of
        /// each surviving constraint is recomputed from its items on every redraw. Ordering by
        /// Index adds the higher indices to the canvas later, so they draw on top.
        /// </summary>
        private void RedrawPinnedMeasurements()
        {
            ClearPinnedMeasurementVisuals();
            PruneInvalidDistanceConstraints(redraw: false);
            if (_pinnedMeasurements.Count == 0)
            {
                return;
            }

            foreach (PinnedMeasurementAnnotation measurement in _pinnedMeasurements.OrderBy(m => m.Index))
            {
                if (measurement.Kind == PinnedMeasurementKind.DistanceConstraint)
                {
                    UpdateDistanceConstraintMeasurementGeometry(measurement);
                }

                RenderPinnedMeasurement(measurement);
            }
        }

        /// <summary>
        /// Returns early until every overlay element exists.
        /// </summary>
        private void UpdateMeasurementVisuals()
        {
            if (_measureLine == null ||
                _measureHorizontalGuideLine == null ||
                _measureVerticalGuideLine == null ||
                _measureStartMarker == null ||
                _measureEndMarker == null ||
                _measureInfoBadge == null ||
                _measureInfoTextBlock == null)
            {
                return;
            }

            bool showActiveMeasure = _hasMeasureResult;
            _measureLine.Visibility = showActiveMeasure ? Visibility.Visible : Visibility.Collapsed;
            _measureHorizontalGuideLine.Visibility = showActiveMeasure ? Visibility.Visible : Visibility.Collapsed;
            _measureVerticalGuideLine.Visibility = showActiveMeasure ? Visibility.Visible : Visibility.Collapsed;
            _measureInfoBadge.Visibility = showActiveMeasure ? Visibility.Visible : Visibility.Collapsed;

            if (!showActiveMeasure)
            {
                _measureStartMarker.Visibility = Visibility.Collapsed;
                _measureEndMarker.Visibility = Visibility.Collapsed;
                return;
            }

            // Stroke widths are divided by the zoom so that they keep a constant on-screen width.
            // For example, at zoom 2 the main line is 0.5 canvas units wide. The floor of 0.05
            // caps the enlargement at 20 times when zoomed far out.
            double zoomScale = Math.Max(0.05, GetWorkspaceZoomScale());
            _measureLine.StrokeThickness = 1.00 / zoomScale;
            _measureLine.Opacity = 0.82;
            _measureHorizontalGuideLine.StrokeThickness = 0.55 / zoomScale;
            _measureVerticalGuideLine.StrokeThickness = 0.55 / zoomScale;
            _measureHorizontalGuideLine.Opacity = 0.52;
            _measureVerticalGuideLine.Opacity = 0.52;
            Point start = _measureStartCanvasPoint;
            Point end = _measureEndCanvasPoint;
            Vector delta = end - start;
            double distance = delta.Length;
            double angleDegrees = Math.Atan2(delta.Y, delta.X) * 180.0 / Math.PI;

            _measureLine.X1 = start.X;
            _measureLine.Y1 = start.Y;
            _measureLine.X2 = end.X;
            _measureLine.Y2 = end.Y;
            // The guides form the right-angle legs of the measurement: a horizontal leg from the
            // start to (end.X, start.Y) for ΔX, then a vertical leg from there to the end for ΔY.
            _measureHorizontalGuideLine.X1 = start.X;
            _measureHorizontalGuideLine.Y1 = start.Y;
            _measureHorizontalGuideLine.X2 = end.X;
            _measureHorizontalGuideLine.Y2 = start.Y;
            _measureVerticalGuideLine.X1 = end.X;
            _measureVerticalGuideLine.Y1 = start.Y;
            _measureVerticalGuideLine.X2 = end.X;
            _measureVerticalGuideLine.Y2 = end.Y;

            UpdateMeasurementSnapMarker(_measureStartMarker, start, _measureStartSnapKind, zoomScale);
            UpdateMeasurementSnapMarker(_measureEndMarker, end, _measureEndSnapKind, zoomScale);

            ApplyWorkspaceOverlayLabelStyle(_measureInfoBadge, _measureInfoTextBlock, zoomScale, true, false);
            // Only the end point's snap kind is named in the badge.
            string snapSuffix = _measureEndSnapKind == CadSnapKind.None
                ? string.Empty
                : "  · " + GetCadSnapKindLabel(_measureEndSnapKind);
            _measureInfoTextBlock.Text = FormatMeasurementText(distance, delta, angleDegrees) + snapSuffix;

            // The badge sits 9 pixels right of and 22 pixels above the midpoint; dividing by the
            // zoom keeps those offsets constant on screen.
            Point badgePosition = new Point(((start.X + end.X) / 2.0) + (9.0 / zoomScale), ((start.Y + end.Y) / 2.0) - (22.0 / zoomScale));
            Canvas.SetLeft(_measureInfoBadge, badgePosition.X);
            Canvas.SetTop(_measureInfoBadge, badgePosition.Y);

            // The selection text is written only while the Measure tool is current or a drag is
            // running, so other tools' selection info is not overwritten.
            if (_currentTool == WorkspaceTool.Measure || _isMeasuring)
            {
                string snapStatus = _measureEndSnapKind == CadSnapKind.None
                    ? string.Empty
                    : Loc.F("Direct.044", $"  |  Aggancio: {GetCadSnapKindLabel(_measureEndSnapKind)}");
                SelectionInfoTextBlock.Text = Loc.F("Direct.024", $"Misura  |  {FormatMeasurementText(distance, delta, angleDegrees)}{snapStatus}");
            }
        }

        /// <summary>
        /// The marker is a hollow circle 4.6 screen pixels wide, centred on the point. For example,
        /// at zoom 0.5 its size is 9.2 canvas units and its left edge is x - 4.6.
        /// </summary>
        private static void UpdateMeasurementSnapMarker(Ellipse marker, Point point, CadSnapKind snapKind, double zoomScale)
        {
            bool isVisible = snapKind != CadSnapKind.None;
            marker.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            if (!isVisible)
            {
                return;
            }

            double scale = Math.Max(0.05, zoomScale);
            double size = 4.6 / scale;
            marker.Width = size;
            marker.Height = size;
            marker.Fill = Brushes.Transparent;
            marker.StrokeThickness = 0.85 / scale;
            Canvas.SetLeft(marker, point.X - (size * 0.5));
            Canvas.SetTop(marker, point.Y - (size * 0.5));
        }

        /// <summary>
        /// ΔX and ΔY are shown as absolute values, while the angle keeps its sign. Length and
        /// deltas show up to three decimals and the angle up to two, with trailing zeros dropped. A
        /// delta of (3,-4) reads "L 5 mm ΔX 3 ΔY 4 ∠ -53.13°".
        /// </summary>
        private static string FormatMeasurementText(double distance, Vector delta, double angleDegrees)
        {
            return $"L {distance:0.###} mm   ΔX {Math.Abs(delta.X):0.###}   ΔY {Math.Abs(delta.Y):0.###}   ∠ {angleDegrees:0.##}°";
        }

        /// <summary>
        /// This is the two-line label for a pinned quote: the index and length on the first line,
        /// the deltas and angle on the second, using the same number formats.
        /// </summary>
        private static string FormatPinnedMeasurementText(int index, double distance, Vector delta, double angleDegrees)
        {
            return $"#{index}  {distance:0.###} mm\nX {Math.Abs(delta.X):0.###}  Y {Math.Abs(delta.Y):0.###}  ∠ {angleDegrees:0.##}°";
        }

        private void ApplyDefaultStyleToPinnedMeasurement(PinnedMeasurementAnnotation measurement)
        {
            // A blank default color falls back to a fixed hex value.
            measurement.ColorHex = string.IsNullOrWhiteSpace(_defaultPinnedMeasurementColorHex)
                ? "#FFFFD668"
                : _defaultPinnedMeasurementColorHex;
            // A non-positive scale falls back to 1.0. Any other value is clamped between
            // 0.4 and 3.0, so 5 becomes 3.
            measurement.StrokeScale = _defaultPinnedMeasurementStrokeScale <= 0.0
                ? 1.0
                : Math.Clamp(_defaultPinnedMeasurementStrokeScale, 0.4, 3.0);
            measurement.ShowArrowheads = _defaultPinnedMeasurementShowArrowheads;
        }

        /// <summary>
        /// Normalizes the project's defaults with the same rules
        /// ApplyDefaultStyleToPinnedMeasurement applies: a fallback color for a blank value, 1.0
        /// for a non-positive scale, and otherwise a clamp between 0.4 and 3.0.
        /// </summary>
        private void LoadQuoteDefaultStyleFromProject(WorkspaceProjectData projectData)
        {
            _defaultPinnedMeasurementColorHex = string.IsNullOrWhiteSpace(projectData.DefaultMeasurementColorHex)
                ? "#FFFFD668"
                : projectData.DefaultMeasurementColorHex;
            _defaultPinnedMeasurementStrokeScale = projectData.DefaultMeasurementStrokeScale <= 0.0
                ? 1.0
                : Math.Clamp(projectData.DefaultMeasurementStrokeScale, 0.4, 3.0);
            _defaultPinnedMeasurementShowArrowheads = projectData.DefaultMeasurementShowArrowheads;
        }

        /// <summary>
        /// Creates a Linear quote. A too-short one is dropped silently, with no undo entry and no
        /// change to the counter. Unlike the angle tool, the new quote is not selected.
        /// </summary>
        private void AddPinnedMeasurement(Point start, Point end, bool pushUndo = true)
        {
            int nextIndex = _pinnedMeasureCounter + 1;
            PinnedMeasurementAnnotation measurement = new PinnedMeasurementAnnotation
            {
                Index = nextIndex,
                Kind = PinnedMeasurementKind.Linear,
                Start = start,
                End = end
            };
            ApplyDefaultStyleToPinnedMeasurement(measurement);

            if (!IsPinnedMeasurementValid(measurement))
            {
                return;
            }

            if (pushUndo)
            {
                SaveStateForUndo("AddPinnedMeasurement");
            }

            _pinnedMeasureCounter = nextIndex;
            _pinnedMeasurements.Add(measurement);

            RenderPinnedMeasurement(measurement);
        }

        /// <summary>
        /// Adds a prepared annotation. A positive Index is kept as it is, and an Index of zero or
        /// less gets counter + 1. The counter is then raised to the largest index seen, so with
        /// counter 3 an incoming Index 7 sets the counter to 7, and the next new quote is #8.
        /// </summary>
        private void AddPinnedMeasurement(PinnedMeasurementAnnotation measurement, bool pushUndo = true)
        {
            if (!IsPinnedMeasurementValid(measurement))
            {
                return;
            }

            if (pushUndo)
            {
                SaveStateForUndo("AddPinnedMeasurement");
            }

            if (measurement.Index <= 0)
            {
                measurement.Index = _pinnedMeasureCounter + 1;
            }

            _pinnedMeasureCounter = Math.Max(_pinnedMeasureCounter, measurement.Index);
            _pinnedMeasurements.Add(measurement);
            RenderPinnedMeasurement(measurement);
        }

        /// <summary>
        /// Angles need both arms longer than 0.05 from the vertex. Every kind other than Angle and
        /// DistanceConstraint is checked as a linear quote, with End more than 0.05 from Start.
        /// </summary>
        private static bool IsPinnedMeasurementValid(PinnedMeasurementAnnotation measurement)
        {
            if (measurement.Kind == PinnedMeasurementKind.Angle)
            {
                return (measurement.End - measurement.Start).Length > 0.05 &&
                       (measurement.AngleSecondEnd - measurement.Start).Length > 0.05;
            }

            if (measurement.Kind == PinnedMeasurementKind.DistanceConstraint)
            {
                // A distance constraint needs two non-blank item ids that differ by ordinal
                // comparison and a finite distance of zero or more; zero is allowed.
                return !string.IsNullOrWhiteSpace(measurement.ConstraintSourceItemId) &&
                       !string.IsNullOrWhiteSpace(measurement.ConstraintTargetItemId) &&
                       !string.Equals(measurement.ConstraintSourceItemId, measurement.ConstraintTargetItemId, StringComparison.Ordinal) &&
                       double.IsFinite(measurement.ConstraintDistanceMm) &&
                       measurement.ConstraintDistanceMm >= 0.0;
            }

            return (measurement.End - measurement.Start).Length > 0.05;
        }

        /// <summary>
        /// Angle quotes use the angle renderer, and every other kind, distance constraints
        /// included, uses the linear renderer.
        /// </summary>
        private void RenderPinnedMeasurement(PinnedMeasurementAnnotation measurement)
        {
            if (measurement.Kind == PinnedMeasurementKind.Angle)
            {
                RenderPinnedAngleMeasurement(measurement);
            }
            else
            {
                RenderPinnedLinearMeasurement(measurement);
            }
        }
    }
}
