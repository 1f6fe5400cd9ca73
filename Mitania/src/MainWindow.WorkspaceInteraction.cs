/*
 * Handles two kinds of workspace editing: corner treatments on rectangles and closed polylines,
 * and the click-or-drag creation of shapes whose size can be typed. For corners, the code works
 * out where the corner handle sits and how far it travels. It maps corner markers to canvas space
 * through the item's offset, then mirroring, then rotation. It also runs a keyboard flow. The
 * first Tab snapshots the item's corner state and starts typing one value for every corner. A
 * second Tab switches to picking individual corners with the mouse. Each keystroke restores the
 * snapshot and previews the buffer. Enter validates the value against a maximum derived from edge
 * lengths and then commits it. For creation, pointer tracking tells a drag from a click, and a
 * click keeps the shape open until a second click finalizes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Returns two scale factors for the corner handle of a closed polyline. A rounded or chamfered
    /// corner with value 1 puts its visible edge visibleBoundaryFactor units in from the vertex
    /// along the bisector. The handle moves handleTravelFactor units per unit of value. The method
    /// returns false for non-editable items, an out-of-range handle index, a zero-length edge, or
    /// an edge pair that is almost folded back or almost straight.
    /// </summary>
    private static bool TryGetPolylineCornerHandleTravelFactors(
        WorkspaceItem item,
        out double visibleBoundaryFactor,
        out double handleTravelFactor)
    {
        visibleBoundaryFactor = 0;
        handleTravelFactor = 0;
        if (!IsCornerEditableClosedPolyline(item))
        {
            return false;
        }

        var sourcePoints = GetNormalizedCornerSourcePoints(item);
        var handleVertexIndex = GetCornerHandleVertexIndex(item);
        if (handleVertexIndex < 0 || handleVertexIndex >= sourcePoints.Count)
        {
            return false;
        }

        // Neighbours wrap around the closed outline, so the incoming point of vertex 0 is the last
        // point.
        var incoming = sourcePoints[(handleVertexIndex - 1 + sourcePoints.Count) % sourcePoints.Count];
        var vertex = sourcePoints[handleVertexIndex];
        var outgoing = sourcePoints[(handleVertexIndex + 1) % sourcePoints.Count];
        var incomingAxis = incoming - vertex;
        var outgoingAxis = outgoing - vertex;
        var incomingLength = incomingAxis.Length;
        var outgoingLength = outgoingAxis.Length;
        if (incomingLength <= 1e-06 ||
            outgoingLength <= 1e-06)
        {
            return false;
        }

        incomingAxis /= incomingLength;
        outgoingAxis /= outgoingLength;

        // This is the dot product of the two unit edge vectors. It is clamped because rounding can
        // push it just outside [-1, 1], where Acos returns NaN. The result is the interior angle
        // at the vertex in radians; a square corner gives π/2.
        var interiorAngle = Math.Acos(Math.Clamp(Vector.Multiply(incomingAxis, outgoingAxis), -1.0, 1.0));
        // Near 0 the edges fold back on each other, and near π they are collinear, so there is no
        // corner to move into.
        if (interiorAngle <= 0.001 || interiorAngle >= Math.PI - 0.001)
        {
            return false;
        }

        var cornerValue = GetPrimaryShapeCornerValue(item);
        // A negative value on a rounded corner means a concave treatment, so the handle moves one
        // to one with the value.
        if (!GetPrimaryShapeCornerChamfered(item) && cornerValue < -0.001)
        {
            // La concavità interna punta già verso l'interno dello shape.
            visibleBoundaryFactor = 1.0;
            handleTravelFactor = 1.0;
            return true;
        }

        if (GetPrimaryShapeCornerChamfered(item))
        {
            // For a chamfer the factor is cos(θ/2); a 90° corner gives cos 45° ≈ 0.707. The 0.0001
            // floor keeps the factor positive for corners close to straight.
            visibleBoundaryFactor = Math.Max(
                0.0001,
                Math.Cos(interiorAngle * 0.5));
        }
        else
        {
            // For a round, 1/sin(θ/2) − 1 is the distance from the vertex to the midpoint of a
            // tangent arc of radius 1. A 90° corner gives 1/0.707 − 1 ≈ 0.414.
            var arcTangentFactor = Math.Sin(interiorAngle * 0.5);
            if (Math.Abs(arcTangentFactor) <= 0.000001)
            {
                return false;
            }

            visibleBoundaryFactor = Math.Max(
                0.0001,
                1.0 / arcTangentFactor - 1.0);
        }

        // The 0.2 floor keeps the handle moving visibly when the boundary barely moves. A 120°
        // round gives about 0.155, so the travel becomes 0.2.
        handleTravelFactor = Math.Max(0.2, visibleBoundaryFactor);
        return
            double.IsFinite(visibleBoundaryFactor) &&
            double.IsFinite(handleTravelFactor);
    }

    /// <summary>
    /// Computes the canvas-space anchor of the corner handle and the unit direction it slides
    /// along, which is the angle bisector pointing into the corner. The anchor is moved from
    /// item-local coordinates by the item's offset, then mirrored about the rotation center, then
    /// rotated. This is the same order GetShapeCornerMarkerCanvasPoints uses, so the handle lines
    /// up with the markers. Returns false on degenerate geometry or any non-finite result.
    /// </summary>
    private bool TryGetPolylineCornerHandleGeometry(
        WorkspaceItem item,
        out Point anchor,
        out Vector inwardAxis)
    {
        anchor = default;
        inwardAxis = default;
        if (!IsCornerEditableClosedPolyline(item))
        {
            return false;
        }

        var sourcePoints = GetNormalizedCornerSourcePoints(item);
        var handleVertexIndex = GetCornerHandleVertexIndex(item);
        if (handleVertexIndex < 0 || handleVertexIndex >= sourcePoints.Count)
        {
            return false;
        }

        var incoming = sourcePoints[(handleVertexIndex - 1 + sourcePoints.Count) % sourcePoints.Count];
        var vertex = sourcePoints[handleVertexIndex];
        var outgoing = sourcePoints[(handleVertexIndex + 1) % sourcePoints.Count];
        var incomingAxis = incoming - vertex;
        var outgoingAxis = outgoing - vertex;
        if (incomingAxis.LengthSquared <= 1e-06 ||
            outgoingAxis.LengthSquared <= 1e-06)
        {
            return false;
        }

        incomingAxis.Normalize();
        outgoingAxis.Normalize();
        // The sum of two unit vectors lies along their bisector. It shrinks to zero when the edges
        // point in opposite directions, which is why it is checked before normalizing.
        var bisector = incomingAxis + outgoingAxis;
        if (bisector.LengthSquared <= 1e-06)
        {
            return false;
        }

        bisector.Normalize();

        // Usa l'ancoraggio effettivo dello smusso già costruito dalla pipeline del lato.
        // L'asse è la bisettrice dell'angolo originale; il manipolatore scorre
        // dentro il raccordo fino ad arrivare al vertice reale.
        var localAnchor = vertex;
        if (TryBuildPolylineCornerTreatments(item, out var cornerTreatments) &&
            handleVertexIndex < cornerTreatments.Count)
        {
            var treatment = cornerTreatments[handleVertexIndex];
            if (treatment.IsChamfer)
            {
                // Il raccordo effettivo dello smusso sta tra il punto di raccordo del lato
                // entrante e quello del lato uscente; il suo punto medio è l'ancoraggio.
                localAnchor = new Point(
                    (treatment.Incoming.X + treatment.Outgoing.X) * 0.5,
                    (treatment.Incoming.Y + treatment.Outgoing.Y) * 0.5);
            }
            else if (treatment.Radius > 0.001)
            {
                // From the arc center, the convex case steps back toward the vertex by one radius
                // along the bisector, and the concave case steps forward, landing on the point of
                // the arc that lies on the bisector.
                localAnchor = treatment.IsConcave
                    ? treatment.Center + bisector * treatment.Radius
                    : treatment.Center - bisector * treatment.Radius;
            }
        }

        anchor = new Point(
            item.X + localAnchor.X,
            item.Y + localAnchor.Y);
        inwardAxis = bisector;

        // Mirroring reflects about the rotation center: with a center X of 50, an anchor X of 30
        // becomes 70. The axis is a direction, so only its sign flips.
        var center = GetItemRotationCenter(item);
        if (item.IsMirroredHorizontal)
        {
            anchor.X = 2.0 * center.X - anchor.X;
            inwardAxis.X = -inwardAxis.X;
        }

        if (item.IsMirroredVertical)
        {
            anchor.Y = 2.0 * center.Y - anchor.Y;
            inwardAxis.Y = -inwardAxis.Y;
        }

        if (Math.Abs(item.RotationDegrees) > 0.01)
        {
            anchor = RotatePoint(anchor, center, item.RotationDegrees);
            var radians = item.RotationDegrees * Math.PI / 180.0;
            var cos = Math.Cos(radians);
            var sin = Math.Sin(radians);
            // The direction is rotated by the same angle as the anchor and then renormalized, so
            // rounding does not change its length.
            inwardAxis = new Vector(
                inwardAxis.X * cos - inwardAxis.Y * sin,
                inwardAxis.X * sin + inwardAxis.Y * cos);
            inwardAxis.Normalize();
        }

        return
            double.IsFinite(anchor.X) &&
            double.IsFinite(anchor.Y) &&
            double.IsFinite(inwardAxis.X) &&
            double.IsFinite(inwardAxis.Y);
    }

    /// <summary>
    /// Returns the corner markers in canvas coordinates. Their list order defines the corner
    /// indices stored in _shapeCornerSelectedIndices. A rectangle yields its four corners starting
    /// at (X, Y) and going to +X, then +X+Y, then +Y, each passed through
    /// MapRectangleControlPointThroughCurve. An editable closed polyline yields its normalized
    /// source points shifted by the item position. Any other item yields an empty list.
    /// </summary>
    private IReadOnlyList<Point> GetShapeCornerMarkerCanvasPoints(WorkspaceItem item)
    {
        List<Point> points;
        if (item.Kind == WorkspaceItemKind.Rectangle)
        {
            points = new List<Point>
            {
                new(item.X, item.Y),
                new(item.X + item.Width, item.Y),
                new(item.X + item.Width, item.Y + item.Height),
                new(item.X, item.Y + item.Height)
            };

            for (var i = 0; i < points.Count; i++)
            {
                points[i] = MapRectangleControlPointThroughCurve(item, points[i]);
            }
        }
        else if (item.Kind == WorkspaceItemKind.Polyline && IsCornerEditableClosedPolyline(item))
        {
            points = GetNormalizedCornerSourcePoints(item)
                .Select(point => new Point(item.X + point.X, item.Y + point.Y))
                .ToList();
        }
        else
        {
            return Array.Empty<Point>();
        }

        // Mirroring is applied before rotation, about the same center, matching the handle
        // geometry above.
        var center = GetItemRotationCenter(item);
        for (var i = 0; i < points.Count; i++)
        {
            var point = points[i];
            if (item.IsMirroredHorizontal)
            {
                point.X = 2.0 * center.X - point.X;
            }

            if (item.IsMirroredVertical)
            {
                point.Y = 2.0 * center.Y - point.Y;
            }

            if (Math.Abs(item.RotationDegrees) > 0.01)
            {
                point = RotatePoint(point, center, item.RotationDegrees);
            }

            points[i] = point;
        }

        return points;
    }

    /// <summary>
    /// Toggles the corner marker nearest to a viewport click. The hit test is done in screen
    /// pixels, so the 13-pixel radius, scaled by the handle-size preference, does not change with
    /// zoom. When several markers are within range, the closest one wins. Returns false, leaving
    /// the click to other handlers, outside selection mode or when nothing is hit.
    /// </summary>
    private bool TryToggleShapeCornerSelectionAtViewportPoint(Point viewportPoint)
    {
        if (!_shapeCornerSelectionModeActive || _selectedItem is null)
        {
            return false;
        }

        var markers = GetShapeCornerMarkerCanvasPoints(_selectedItem);
        if (markers.Count == 0)
        {
            return false;
        }

        const double baseHitRadius = 13.0;
        var hitRadius = baseHitRadius * GetSelectionHandlePreferenceScale();
        var bestIndex = -1;
        var bestDistance = double.PositiveInfinity;
        for (var i = 0; i < markers.Count; i++)
        {
            var distance = (viewportPoint - CanvasToScreen(markers[i])).Length;
            if (distance <= hitRadius && distance < bestDistance)
            {
                bestDistance = distance;
                bestIndex = i;
            }
        }

        if (bestIndex < 0)
        {
            return false;
        }

        // HashSet.Add returns false when the index is already present, so clicking a selected
        // corner deselects it.
        if (!_shapeCornerSelectedIndices.Add(bestIndex))
        {
            _shapeCornerSelectedIndices.Remove(bestIndex);
        }

        // The preview is recomputed because the allowed maximum, and so the validity of the typed
        // value, depends on which corners are selected.
        UpdateShapeCornerNumericPreview();
        QueueSkiaWorkspaceRenderRefresh();
        UpdateStatus(_shapeCornerSelectedIndices.Count == 0
            ? "Selezione angoli: clicca uno o più vertici, poi digita la misura e premi INVIO."
            : $"Selezione angoli: {_shapeCornerSelectedIndices.Count} selezionati. Digita la misura e premi INVIO.");
        return true;
    }
    /// <summary>
    /// Numeric corner entry only applies during the corner-radius interaction, on an item that
    /// supports the corner handle.
    /// </summary>
    private bool IsShapeCornerNumericInputContext()
    {
        return
            _interactionMode == WorkspaceInteractionMode.RectangleCornerRadius &&
            _selectedItem is not null &&
            CanUseRectangleCornerRadiusHandle(_selectedItem);
    }

    /// <summary>
    /// Clears all numeric-entry state, including the snapshot, without touching the item. Callers
    /// that must undo a preview restore the snapshot first.
    /// </summary>
    private void ResetShapeCornerNumericInputState()
    {
        _shapeCornerNumericInputActive = false;
        _shapeCornerSelectionModeActive = false;
        _shapeCornerNumericEditChamfered = false;
        _shapeCornerNumericInputBuffer = string.Empty;
        _shapeCornerNumericFallbackGlobalValue = 0.0;
        _shapeCornerNumericFallbackGlobalChamfered = false;
        _shapeCornerNumericFallbackValues.Clear();
        _shapeCornerNumericFallbackChamfered.Clear();
        _shapeCornerSelectedIndices.Clear();
    }

    /// <summary>
    /// Writes the snapshot taken on activation back to the item. The lists are copied with ToList,
    /// so later preview edits to the item's lists leave the snapshot intact and the restore can
    /// repeat on every keystroke.
    /// </summary>
    private void RestoreShapeCornerNumericFallbackState()
    {
        if (_selectedItem is null)
        {
            return;
        }

        _selectedItem.RectangleCornerRadius = _shapeCornerNumericFallbackGlobalValue;
        _selectedItem.IsRectangleCornerChamfered = _shapeCornerNumericFallbackGlobalChamfered;
        _selectedItem.ShapeCornerValues = _shapeCornerNumericFallbackValues.ToList();
        _selectedItem.ShapeCornerChamfered = _shapeCornerNumericFallbackChamfered.ToList();
    }

    /// <summary>
    /// Restores the item only when entry is active, but resets the state in every case.
    /// </summary>
    private void CancelShapeCornerNumericInputPreview()
    {
        if (_shapeCornerNumericInputActive && _selectedItem is not null)
        {
            _shapeCornerNumericInputActive = false;
            RestoreShapeCornerNumericFallbackState();
            ApplyItemToVisual(_selectedItem);
            RefreshSelectionVisuals();
            UpdateInspector();
        }

        ResetShapeCornerNumericInputState();
    }

    /// <summary>
    /// Keyboard entry for corner values. Tab moves from inactive to typing one value for all
    /// corners, then to choosing corners; a further Tab only repeats a hint. Once entry is active,
    /// every key is marked handled, so typing cannot trigger other workspace shortcuts. Enter
    /// parses and validates the buffer before committing it; any failure leaves entry open and
    /// shows a status message.
    /// </summary>
    private bool TryHandleShapeCornerNumericInputKey(KeyEventArgs e)
    {
        if (!IsShapeCornerNumericInputContext())
        {
            return false;
        }

        if (e.Key == Key.Tab)
        {
            if (!_shapeCornerNumericInputActive)
            {
                ActivateShapeCornerNumericInput();
            }
            else if (!_shapeCornerSelectionModeActive)
            {
                ActivateShapeCornerSelectionMode();
            }
            else
            {
                UpdateStatus("Selezione angoli attiva: clicca i vertici interessati, digita la misura e premi INVIO.");
            }

            e.Handled = true;
            return true;
        }

        // Before the first Tab, other keys fall through to normal handling.
        if (!_shapeCornerNumericInputActive)
        {
            return false;
        }

        if (e.Key == Key.Enter || e.Key == Key.Return)
        {
            if (_shapeCornerSelectionModeActive && _shapeCornerSelectedIndices.Count == 0)
            {
                UpdateStatus("Seleziona almeno un angolo prima di premere INVIO.");
                QueueSkiaWorkspaceRenderRefresh();
                e.Handled = true;
                return true;
            }

            if (!TryParseShapeCornerNumericValue(_shapeCornerNumericInputBuffer, out var value))
            {
                UpdateStatus("Angoli: inserisci una misura valida in millimetri, per esempio 8 oppure 2,5.");
                QueueSkiaWorkspaceRenderRefresh();
                e.Handled = true;
                return true;
            }

            if (!TryValidateShapeCornerNumericValue(value, out var validationError))
            {
                UpdateStatus(validationError);
                QueueSkiaWorkspaceRenderRefresh();
                e.Handled = true;
                return true;
            }

            // Apply writes the final value. Complete then resets the state without restoring the
            // snapshot, so the new corners stay.
            ApplyShapeCornerNumericValue(value);
            CompleteShapeCornerNumericInput(value);
            e.Handled = true;
            return true;
        }

        if (e.Key == Key.Back)
        {
            if (_shapeCornerNumericInputBuffer.Length > 0)
            {
                // Removes the last character: "2,5" becomes "2,".
                _shapeCornerNumericInputBuffer = _shapeCornerNumericInputBuffer[..^1];
            }

            UpdateShapeCornerNumericPreview();
            QueueSkiaWorkspaceRenderRefresh();
            e.Handled = true;
            return true;
        }

        // Combinations with Ctrl, Alt or other modifiers are swallowed so they run no commands
        // while typing. Shift alone is let through.
        if (Keyboard.Modifiers != ModifierKeys.None && Keyboard.Modifiers != ModifierKeys.Shift)
        {
            e.Handled = true;
            return true;
        }

        // A minus sign is only offered for rounding, where a negative value means a concave
        // corner.
        var allowMinusSign = _selectedItem is not null && !_shapeCornerNumericEditChamfered;
        if (TryGetShapeCornerNumericCharacter(e.Key, allowMinusSign, out var character))
        {
            AppendShapeCornerNumericCharacter(character);
            UpdateShapeCornerNumericPreview();
            QueueSkiaWorkspaceRenderRefresh();
            e.Handled = true;
            return true;
        }

        // Unrecognized keys are consumed as well, so entry stays modal.
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Starts numeric entry by snapshotting the item's global and per-corner treatment values.
    /// Every preview and cancel restores from this snapshot. It ends any handle drag, releases
    /// mouse capture and switches to a text cursor.
    /// </summary>
    private void ActivateShapeCornerNumericInput()
    {
        if (_selectedItem is null)
        {
            return;
        }

        _shapeCornerNumericInputActive = true;
        _shapeCornerSelectionModeActive = false;
        // During a handle drag, chamfer or round mode is taken from the state when the drag began,
        // not from the item's current corner.
        _shapeCornerNumericEditChamfered =
            _rectangleCornerRadiusDragTracking
                ? _rectangleCornerRadiusDragStartChamfered
                : GetPrimaryShapeCornerChamfered(_selectedItem);
        _shapeCornerNumericInputBuffer = string.Empty;
        _shapeCornerNumericFallbackGlobalValue = _selectedItem.RectangleCornerRadius;
        _shapeCornerNumericFallbackGlobalChamfered = _selectedItem.IsRectangleCornerChamfered;
        // Missing per-corner lists become empty lists. Their count then differs from the point
        // count, so GetMaximumShapeCornerInputValue falls back to the global value for every fixed
        // corner.
        _shapeCornerNumericFallbackValues = _selectedItem.ShapeCornerValues?.ToList() ?? new List<double>();
        _shapeCornerNumericFallbackChamfered = _selectedItem.ShapeCornerChamfered?.ToList() ?? new List<bool>();
        _shapeCornerSelectedIndices.Clear();
        _rectangleCornerRadiusDragTracking = false;
        WorkspaceCanvas.ReleaseMouseCapture();
        Mouse.OverrideCursor = Cursors.IBeam;
        QueueSkiaWorkspaceRenderRefresh();
        UpdateStatus(
            _shapeCornerNumericEditChamfered
                ? "Tutti gli angoli: digita lo smusso in mm e premi INVIO. Premi ancora TAB per scegliere singoli angoli."
                : "Tutti gli angoli: digita il raggio in mm e premi INVIO. Premi ancora TAB per scegliere singoli angoli.");
    }

    /// <summary>
    /// Switches to choosing individual corners. Restoring first drops any all-corner preview.
    /// EnsureIndividualShapeCornerTreatments then gives the item per-corner lists to write into.
    /// The typed buffer is kept.
    /// </summary>
    private void ActivateShapeCornerSelectionMode()
    {
        if (_selectedItem is null || !_shapeCornerNumericInputActive)
        {
            return;
        }

        _shapeCornerSelectionModeActive = true;
        _shapeCornerSelectedIndices.Clear();
        RestoreShapeCornerNumericFallbackState();
        EnsureIndividualShapeCornerTreatments(_selectedItem);
        ApplyItemToVisual(_selectedItem);
        RefreshSelectionVisuals();
        UpdateInspector();
        Mouse.OverrideCursor = Cursors.Arrow;
        QueueSkiaWorkspaceRenderRefresh();
        UpdateStatus("Selezione angoli: clicca i vertici da modificare, digita la misura e premi INVIO.");
    }

    /// <summary>
    /// Maps a key to an input character. Top-row and numpad digits use their offset from D0 or
    /// NumPad0, so Key.D7 gives '7'. A comma stays ',', while period and the numpad decimal key
    /// give '.'; the parser accepts both separators.
    /// </summary>
    private static bool TryGetShapeCornerNumericCharacter(Key key, bool allowMinus, out char character)
    {
        character = '\0';
        if (key is >= Key.D0 and <= Key.D9)
        {
            character = (char)('0' + (key - Key.D0));
            return true;
        }

        if (key is >= Key.NumPad0 and <= Key.NumPad9)
        {
            character = (char)('0' + (key - Key.NumPad0));
            return true;
        }

        if (key == Key.OemComma)
        {
            character = ','; return true;
        }

        if (key == Key.OemPeriod || key == Key.Decimal)
        {
            character = '.'; return true;
        }

        if (allowMinus && (key == Key.OemMinus || key == Key.Subtract))
        {
            character = '-'; return true;
        }

        return false;
    }

    /// <summary>
    /// Appends a character under three rules. The buffer holds at most 16 characters. A minus is
    /// accepted only as the first character. Only one decimal separator is allowed, of either kind.
    /// A separator typed first gets a leading zero: "" becomes "0," and "-" becomes "-0.".
    /// </summary>
    private void AppendShapeCornerNumericCharacter(char character)
    {
        if (_shapeCornerNumericInputBuffer.Length >= 16)
        {
            return;
        }

        if (character == '-')
        {
            if (_shapeCornerNumericInputBuffer.Length == 0)
            {
                _shapeCornerNumericInputBuffer = "-";
            }
            return;
        }

        if (character == ',' || character == '.')
        {
            if (_shapeCornerNumericInputBuffer.Contains('.') ||
                _shapeCornerNumericInputBuffer.Contains(','))
            {
                return;
            }

            if (_shapeCornerNumericInputBuffer.Length == 0 ||
                _shapeCornerNumericInputBuffer == "-")
            {
                _shapeCornerNumericInputBuffer += "0";
            }
        }

        _shapeCornerNumericInputBuffer += character;
    }

    /// <summary>
    /// Commas are turned into dots and parsed with the invariant culture, so both "2,5" and "2.5"
    /// give 2.5 on any system locale. Infinite and NaN results are rejected; a lone "-" does not
    /// parse.
    /// </summary>
    private static bool TryParseShapeCornerNumericValue(string input, out double value)
    {
        return double.TryParse(
            input.Trim().Replace(',', '.'),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out value) && double.IsFinite(value);
    }

    /// <summary>
    /// Gives how far a treatment of size 1 reaches along each edge next to the corner. For chamfers
    /// and concave corners the factor is 1. A convex round of radius r touches each edge r/tan(θ/2)
    /// from the vertex: 90° gives 1, 60° gives about 1.732, and 120° gives about 0.577. A
    /// zero-length edge or a vanishing tangent gives positive infinity.
    /// </summary>
    private static double GetShapeCornerSetbackFactor(
        IReadOnlyList<Point> points,
        int index,
        bool chamfered,
        bool concave)
    {
        if (chamfered || concave)
        {
            return 1.0;
        }

        var count = points.Count;
        var previous = points[(index - 1 + count) % count];
        var current = points[index];
        var next = points[(index + 1) % count];
        var incoming = previous - current;
        var outgoing = next - current;
        if (incoming.LengthSquared <= 1e-06 ||
            outgoing.LengthSquared <= 1e-06)
        {
            return double.PositiveInfinity;
        }

        incoming.Normalize();
        outgoing.Normalize();
        var interiorAngle = Math.Acos(Math.Clamp(Vector.Multiply(incoming, outgoing), -1.0, 1.0));
        var tangent = Math.Tan(interiorAngle * 0.5);
        return Math.Abs(tangent) <= 1e-06
            ? double.PositiveInfinity
            : 1.0 / tangent;
    }

    /// <summary>
    /// Returns the largest absolute value that the active corners can take without their treatments
    /// overlapping on any edge. The sign of proposedValue matters only because a negative round is
    /// concave, which uses a factor of 1. A rectangle allows half of its shorter side. A
    /// non-editable item uses GetMaxRectangleCornerRadius.
    /// </summary>
    private double GetMaximumShapeCornerInputValue(double proposedValue)
    {
        if (_selectedItem is null)
        {
            return 0;
        }

        if (_selectedItem.Kind == WorkspaceItemKind.Rectangle)
        {
            return Math.Max(0, Math.Min(_selectedItem.Width, _selectedItem.Height) * 0.5);
        }

        if (!IsCornerEditableClosedPolyline(_selectedItem))
        {
            return GetMaxRectangleCornerRadius(_selectedItem);
        }

        var points = GetNormalizedCornerSourcePoints(_selectedItem);
        var count = points.Count;
        if (count < 3)
        {
            return 0;
        }

        // The active corners are the selected ones in selection mode, and otherwise every corner.
        var activeIndices = _shapeCornerSelectionModeActive
            ? new HashSet<int>(_shapeCornerSelectedIndices)
            : Enumerable.Range(0, count).ToHashSet();
        // In selection mode with nothing selected, the maximum is 0, so any non-zero value fails
        // validation.
        if (activeIndices.Count == 0)
        {
            return 0;
        }

        // Corners not being edited keep their snapshot values, not the item's current values,
        // because a preview may already have changed the item. A per-corner snapshot is used only
        // when its length matches the point count.
        double BaselineValue(int index) =>
            _shapeCornerNumericFallbackValues.Count == count
                ? _shapeCornerNumericFallbackValues[index]
                : _shapeCornerNumericFallbackGlobalValue;
        bool BaselineChamfered(int index) =>
            _shapeCornerNumericFallbackChamfered.Count == count
                ? _shapeCornerNumericFallbackChamfered[index]
                : _shapeCornerNumericFallbackGlobalChamfered;

        var fixedLoss = new double[count];
        var variableFactor = new double[count];
        var editChamfer = _shapeCornerNumericEditChamfered;
        var inputConcavity = !editChamfer && proposedValue < 0;

        for (var i = 0; i < count; i++)
        {
            if (activeIndices.Contains(i))
            {
                variableFactor[i] = GetShapeCornerSetbackFactor(points, i, editChamfer, inputConcavity);
                continue;
            }

            var value = BaselineValue(i);
            var chamfer = BaselineChamfered(i);
            var concavity = !chamfer && value < 0;
            var factor = GetShapeCornerSetbackFactor(points, i, chamfer, concavity);
            // A fixed corner whose factor is infinite is treated as taking no room on its edges.
            fixedLoss[i] = double.IsFinite(factor) ? Math.Abs(value) * factor : 0.0;
        }

        var maximum = double.PositiveInfinity;
        for (var i = 0; i < count; i++)
        {
            var next = (i + 1) % count;
            var segmentLength = (points[next] - points[i]).Length;
            // For each edge, the room left for active corners is 98% of its length minus what the
            // fixed end corners take, floored at 0. Example: on a 10 mm square with only corner 0
            // active and the rest rounded at 2 mm, edge 0–1 has 9.8 − 2 = 7.8 left over a
            // denominator of 1, so the maximum is 7.8. With all four active, each edge gives 9.8 /
            // 2 = 4.9.
            var available = Math.Max(
                0.0,
                segmentLength * 0.98 - fixedLoss[i] - fixedLoss[next]);
            var denominator = variableFactor[i] + variableFactor[next];
            // An edge whose ends are both fixed, or whose active factors are near zero, sets no
            // limit.
            if (denominator <= 1e-06)
            {
                continue;
            }

            // An active corner with an infinite factor cannot take any non-zero value.
            if (!double.IsFinite(denominator))
            {
                return 0.0;
            }

            maximum = Math.Min(maximum, available / denominator);
        }

        // If no edge set a limit, the rectangle-style maximum applies.
        return double.IsFinite(maximum)
            ? Math.Max(0.0, maximum)
            : GetMaxRectangleCornerRadius(_selectedItem);
    }

    /// <summary>
    /// Rejects negative chamfers and values whose magnitude exceeds the computed maximum. The
    /// 0.0001 tolerance accepts values that only exceed the maximum by rounding. The error message
    /// shows the maximum to at most two decimals.
    /// </summary>
    private bool TryValidateShapeCornerNumericValue(double value, out string error)
    {
        error = string.Empty;
        if (_selectedItem is null)
        {
            error = "Nessuna forma selezionata.";
            return false;
        }

        if (_shapeCornerNumericEditChamfered && value < 0.0)
        {
            error = "Lo smusso non può essere negativo. Passa ad arrotondamento per creare un angolo concavo.";
            return false;
        }

        var maximum = GetMaximumShapeCornerInputValue(value);
        if (Math.Abs(value) > maximum + 0.0001)
        {
            error = $"Misura troppo grande per gli angoli scelti. Valore massimo: {maximum:0.##} mm.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Rebuilds the preview from the snapshot on each change, so edits never pile up across
    /// keystrokes. An empty or invalid buffer shows the original corners. A valid buffer is applied
    /// as if Enter had been pressed.
    /// </summary>
    private void UpdateShapeCornerNumericPreview()
    {
        if (!_shapeCornerNumericInputActive || _selectedItem is null)
        {
            return;
        }

        RestoreShapeCornerNumericFallbackState();
        if (_shapeCornerSelectionModeActive)
        {
            // After the restore, the per-corner lists may be missing again, so they are recreated
            // before selected corners are previewed.
            EnsureIndividualShapeCornerTreatments(_selectedItem);
        }

        if (string.IsNullOrWhiteSpace(_shapeCornerNumericInputBuffer))
        {
            ApplyItemToVisual(_selectedItem);
            RefreshSelectionVisuals();
            UpdateInspector();
            return;
        }

        if (TryParseShapeCornerNumericValue(_shapeCornerNumericInputBuffer, out var value) &&
            TryValidateShapeCornerNumericValue(value, out _))
        {
            ApplyShapeCornerNumericValue(value);
            return;
        }

        ApplyItemToVisual(_selectedItem);
        RefreshSelectionVisuals();
        UpdateInspector();
    }

    /// <summary>
    /// Writes a value to the item. It is clamped to [0, max] for chamfers and [−max, max] for
    /// rounds, and magnitudes under 0.0001 snap to 0. In selection mode only the selected indices
    /// inside the per-corner lists change. Otherwise per-corner treatments are cleared, so the
    /// single global value applies to all corners.
    /// </summary>
    private void ApplyShapeCornerNumericValue(double value)
    {
        if (_selectedItem is null)
        {
            return;
        }

        var maximum = GetMaximumShapeCornerInputValue(value);
        value = _shapeCornerNumericEditChamfered
            ? Math.Clamp(value, 0.0, maximum)
            : Math.Clamp(value, -maximum, maximum);
        value = Math.Abs(value) < 0.0001 ? 0.0 : value;

        if (_shapeCornerSelectionModeActive)
        {
            // Restoring first makes corners deselected since the last preview go back to their
            // snapshot values.
            RestoreShapeCornerNumericFallbackState();
            EnsureIndividualShapeCornerTreatments(_selectedItem);
            foreach (var index in _shapeCornerSelectedIndices)
            {
                if (index >= 0 && index < _selectedItem.ShapeCornerValues.Count)
                {
                    _selectedItem.ShapeCornerValues[index] = value;
                    _selectedItem.ShapeCornerChamfered[index] = _shapeCornerNumericEditChamfered;
                }
            }

            _selectedItem.IsRectangleCornerChamfered = _shapeCornerNumericEditChamfered;
            _selectedItem.RectangleCornerRadius = value;
        }
        else
        {
            ClearIndividualShapeCornerTreatments(_selectedItem);
            _selectedItem.IsRectangleCornerChamfered = _shapeCornerNumericEditChamfered;
            _selectedItem.RectangleCornerRadius = value;
        }

        ApplyItemToVisual(_selectedItem);
        RefreshSelectionVisuals();
        UpdateInspector();
    }

    /// <summary>
    /// Commits the entry and leaves the corner interaction mode. The mode flags and selection count
    /// are read before the reset, which clears them but is still needed to build the status
    /// message. The laser and CAM preview overlays are refreshed because the outline has changed.
    /// </summary>
    private void CompleteShapeCornerNumericInput(double value)
    {
        if (_selectedItem is null)
        {
            ResetShapeCornerNumericInputState();
            return;
        }

        var editingChamfer = _shapeCornerNumericEditChamfered;
        var selectionModeWasActive = _shapeCornerSelectionModeActive;
        var selectedCornerCount = _shapeCornerSelectedIndices.Count;

        ResetShapeCornerNumericInputState();
        _rectangleCornerRadiusDragTracking = false;
        _interactionMode = WorkspaceInteractionMode.None;
        WorkspaceCanvas.ReleaseMouseCapture();
        Mouse.OverrideCursor = null;
        RefreshSelectionVisuals();
        UpdateInspector();
        RefreshLaserPreviewDiagnostics(null);
        RefreshCamPreviewOverlayFromCurrentWorkspace();
        QueueSkiaWorkspaceRenderRefresh();
        FocusWorkspaceForImmediateKeyboardNudge();
        var appliedScope = selectionModeWasActive
            ? selectedCornerCount == 1 ? "1 angolo" : $"{selectedCornerCount} angoli"
            : "tutti gli angoli";
        UpdateStatus(
            editingChamfer
                ? Loc.F("FinalDynamic.041", $"Smusso di {Math.Abs(value):0.##} mm applicato a {appliedScope}.")
                : value < 0
                    ? $"Concavità di {Math.Abs(value):0.##} mm applicata a {appliedScope}."
                    : $"Raggio di {value:0.##} mm applicato a {appliedScope}.");
    }

    /// <summary>
    /// Numeric creation is live only while a shape is being created with a tool and item kind that
    /// GetNumericShapeCreationMode recognizes.
    /// </summary>
    private bool IsLiveNumericShapeCreation()
    {
        return
            _interactionMode == WorkspaceInteractionMode.Create &&
            _creationItem is not null &&
            GetNumericShapeCreationMode() != NumericShapeCreationMode.None;
    }

    /// <summary>
    /// Pending means creation was kept open by a click, or a size is being typed.
    /// </summary>
    private bool IsPendingShapeDimensionCreation()
    {
        return IsLiveNumericShapeCreation() && (_shapeCreationClickMode || _shapeNumericInputActive);
    }

    /// <summary>
    /// Picks the typed-dimension scheme from the tool and the item being created. The circle test
    /// comes first, so an ellipse drawn as a perfect shape with a circle item uses the diameter
    /// scheme. Regular polygons need at least 3 sides; stars get their own scheme, 3 sides give a
    /// triangle, and more sides give diameter plus rotation.
    /// </summary>
    private NumericShapeCreationMode GetNumericShapeCreationMode()
    {
        if ((_currentTool == WorkspaceTool.Circle ||
             (_currentTool == WorkspaceTool.Ellipse && _creationPerfectShape)) &&
            _creationItem?.Kind == WorkspaceItemKind.Circle)
        {
            return NumericShapeCreationMode.CircleDiameter;
        }

        if (_currentTool == WorkspaceTool.Ellipse &&
            _creationItem?.Kind == WorkspaceItemKind.Ellipse)
        {
            return NumericShapeCreationMode.EllipseDimensions;
        }

        if (_currentTool != WorkspaceTool.RegularPolygon ||
            _creationItem?.Kind != WorkspaceItemKind.Polyline ||
            _creationRegularPolygonSides < 3)
        {
            return NumericShapeCreationMode.None;
        }

        if (_creationRegularShapeKind == RegularShapeKind.Star)
        {
            return NumericShapeCreationMode.StarDiameters;
        }

        return _creationRegularPolygonSides == 3
            ? NumericShapeCreationMode.TriangleDimensions
            : NumericShapeCreationMode.PolygonDiameterRotation;
    }

    /// <summary>
    /// Starts a creation gesture. Earlier numeric-creation state is cleared, and the mouse-down
    /// point is kept in viewport pixels for the drag threshold.
    /// </summary>
    private void BeginShapeCreationGesture(Point viewportPoint, Point canvasPoint)
    {
        ResetShapeNumericCreationState();
        _shapeCreationGestureTracked = true;
        _shapeCreationMouseDownViewportPoint = viewportPoint;
        _shapeLastPointerCanvasPoint = canvasPoint;
    }

    /// <summary>
    /// Moving 4 viewport pixels from mouse-down marks the gesture as a drag, independent of zoom.
    /// The flag stays set for the rest of the gesture.
    /// </summary>
    private void TrackShapeCreationPointer(Point viewportPoint, Point canvasPoint)
    {
        if (!IsLiveNumericShapeCreation())
        {
            return;
        }

        UpdateShapeCreationDirection(canvasPoint);
        _shapeLastPointerCanvasPoint = canvasPoint;

        if (_shapeCreationGestureTracked &&
            (viewportPoint - _shapeCreationMouseDownViewportPoint).Length >= 4.0)
        {
            _shapeCreationDragged = true;
        }
    }

    /// <summary>
    /// Records which way the pointer lies from the creation start on each axis. An axis within
    /// 0.0001 of the start keeps its previous sign. With the start at (10, 10) and the pointer at
    /// (4, 20), X becomes −1 and Y becomes +1.
    /// </summary>
    private void UpdateShapeCreationDirection(Point canvasPoint)
    {
        var deltaX = canvasPoint.X - _creationStartCanvasPoint.X;
        var deltaY = canvasPoint.Y - _creationStartCanvasPoint.Y;
        if (Math.Abs(deltaX) > 0.0001)
        {
            _shapeCreationDirectionX = deltaX < 0 ? -1 : 1;
        }

        if (Math.Abs(deltaY) > 0.0001)
        {
            _shapeCreationDirectionY = deltaY < 0 ? -1 : 1;
        }
    }

    /// <summary>
    /// Called on mouse-up. A drag without typed input returns false so the shape completes
    /// normally. A click instead keeps creation open in click mode: capture is released, and the
    /// shape follows the pointer until a second click or typed dimensions finish it.
    /// </summary>
    private bool TryKeepShapeCreationOpenAfterClick(Point viewportPoint, Point canvasPoint)
    {
        if (!IsLiveNumericShapeCreation())
        {
            return false;
        }

        TrackShapeCreationPointer(viewportPoint, canvasPoint);
        if (_shapeCreationDragged && !_shapeNumericInputActive)
        {
            return false;
        }

        _shapeCreationClickMode = true;
        _shapeCreationGestureTracked = false;
        WorkspaceCanvas.ReleaseMouseCapture();
        Mouse.OverrideCursor = Cursors.Cross;
        UpdateCreationItem(canvasPoint);
        UpdateShapeNumericStatus(true);
        return true;
    }

    /// <summary>
    /// A second click in click mode sizes the shape to that point and finalizes it.
    /// </summary>
    private bool TryFinalizePendingShapeCreationAtPoint(Point canvasPoint)
    {
        if (!IsLiveNumericShapeCreation() || !_shapeCreationClickMode)
        {
            return false;
        }

        UpdateShapeCreationDirection(canvasPoint);
        _shapeLastPointerCanvasPoint = canvasPoint;
        UpdateCreationItem(canvasPoint);
        FinalizeNumericShapeCreation(GetNumericShapeDisplayName() + " creata.");
        return true;
    }
}
