/*
 * Keeps construction lines, rays and straight polyline segments aligned horizontally or
 * vertically, or parallel or perpendicular to another entity, and also reverses rays and turns
 * special references into plain lines. Each command picks a source item from the selection and a
 * segment near the last context-menu point. It rejects the change when both ends of that segment
 * are attached and not already aligned. Otherwise it saves an undo state, replaces any direction
 * constraint the item has, runs the solver and refreshes the UI through
 * FinishConstructionConstraintCommand. The solver sets _isApplyingConstructionGeometricConstraints
 * while it re-applies constraints, so nested calls return at once. It then hands off to the
 * relational constraints.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using ColorConverter = System.Windows.Media.ColorConverter;
using IoPath = System.IO.Path;
using Ellipse = System.Windows.Shapes.Ellipse;
using Line = System.Windows.Shapes.Line;
using Path = System.Windows.Shapes.Path;
using Size = System.Windows.Size;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using MouseButtons = System.Windows.Forms.MouseButtons;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Cursors = System.Windows.Input.Cursors;
using TextBox = System.Windows.Controls.TextBox;
using OpenCvPoint = OpenCvSharp.Point;
using OpenCvPoint2f = OpenCvSharp.Point2f;
using SktPaint = SkiaSharp.SKPaint;
using SktPath = SkiaSharp.SKPath;
using ContextMenu = System.Windows.Controls.ContextMenu;
using SktSize = SkiaSharp.SKSize;

namespace Mitania;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reverses a ray by negating its direction vector and adding 180° to its stored angle,
    /// normalized by NormalizeConstructionCadAngle; an angle of 30° becomes 210°. It does nothing
    /// unless exactly one selected item is a ray reference.
    /// </summary>
    private void ReverseSelectedConstructionRay()
    {
        IReadOnlyList<WorkspaceItem> selected = GetSelectedItems();
        if (selected.Count != 1 || !IsRayConstructionReference(selected[0]))
            return;

        WorkspaceItem ray = selected[0];
        // The undo snapshot is taken before the direction or the angle changes, so undo brings
        // back the original ray.
        SaveStateForUndo(nameof(ReverseSelectedConstructionRay));
        ray.ConstructionReferenceDirectionX *= -1.0;
        ray.ConstructionReferenceDirectionY *= -1.0;
        // The angle is turned together with the vector so the two descriptions of the ray stay
        // consistent.
        ray.ConstructionReferenceAngleDegrees = NormalizeConstructionCadAngle(ray.ConstructionReferenceAngleDegrees + 180.0);
        UpdateDisplayedConstructionReferenceGeometry(ray, updateVisual: true);
        RefreshSelectionVisuals();
        UpdateInspector();
        UpdateStatus("Direzione della semiretta invertita.");
    }

    /// <summary>
    /// Turns a single selected special reference into an ordinary finite construction line and
    /// records one undo step for the whole change.
    /// </summary>
    private void ConvertSelectedReferenceToNormalConstructionLine()
    {
        IReadOnlyList<WorkspaceItem> selected = GetSelectedItems();
        if (selected.Count != 1 || !IsSpecialConstructionReference(selected[0]))
            return;

        WorkspaceItem reference = selected[0];
        SaveStateForUndo(nameof(ConvertSelectedReferenceToNormalConstructionLine));
        // This must run before ClearConstructionReferenceDefinition, because that call zeroes the
        // origin and direction this step still reads.
        SynchronizeConstructionReferenceDefinitionFromDisplayedLine(reference);
        // Rotation and both mirror flags go back to neutral so the rebuilt line is drawn with no
        // extra transform.
        reference.RotationDegrees = 0.0;
        reference.IsMirroredHorizontal = false;
        reference.IsMirroredVertical = false;
        ClearConstructionReferenceDefinition(reference);
        reference.Name = "Linea di costruzione";
        ApplyItemToVisual(reference, rebuildGeometry: true);
        RefreshSelectionVisuals();
        UpdateInspector();
        UpdateStatus("Il riferimento è stato convertito in una normale linea di costruzione finita.");
    }

    /// <summary>
    /// Resets every reference field to an empty value: null kind, source id and offset, zero
    /// origin, direction and angle, and -1 as the "no segment" index.
    /// </summary>
    private static void ClearConstructionReferenceDefinition(WorkspaceItem item)
    {
        item.ConstructionReferenceKind = null;
        item.ConstructionReferenceOriginX = 0.0;
        item.ConstructionReferenceOriginY = 0.0;
        item.ConstructionReferenceDirectionX = 0.0;
        item.ConstructionReferenceDirectionY = 0.0;
        item.ConstructionReferenceSourceItemId = null;
        item.ConstructionReferenceSourceSegmentIndex = -1;
        item.ConstructionReferenceAngleDegrees = 0.0;
        item.ConstructionReferenceOffsetMm = null;
    }

    /// <summary>
    /// The four direction kinds, matched with ordinal, case-sensitive comparison. Horizontal and
    /// vertical use shared constants, while "Parallel" and "Perpendicular" are literals and must
    /// match those spellings exactly.
    /// </summary>
    private static bool IsConstructionDirectionConstraintKind(string kind)
    {
        return string.Equals(kind, ConstructionConstraintHorizontal, StringComparison.Ordinal) ||
               string.Equals(kind, ConstructionConstraintVertical, StringComparison.Ordinal) ||
               string.Equals(kind, "Parallel", StringComparison.Ordinal) ||
               string.Equals(kind, "Perpendicular", StringComparison.Ordinal);
    }

    /// <summary>
    /// Length and angle constraints count as parametric and are kept apart from the direction
    /// kinds.
    /// </summary>
    private static bool IsConstructionParametricConstraintKind(string kind)
    {
        return string.Equals(kind, ConstructionConstraintLength, StringComparison.Ordinal) ||
               string.Equals(kind, ConstructionConstraintAngle, StringComparison.Ordinal);
    }

    /// <summary>
    /// True for any kind in the direction, parametric or relational groups.
    /// </summary>
    private static bool IsConstructionAnyConstraintKind(string kind)
    {
        return IsConstructionDirectionConstraintKind(kind) ||
               IsConstructionParametricConstraintKind(kind) ||
               IsConstructionRelationalConstraintKind(kind);
    }

    /// <summary>
    /// Returns the first enabled direction constraint, or null; disabled entries are ignored.
    /// Through ReplaceConstructionDirectionConstraint an item holds at most one direction
    /// constraint.
    /// </summary>
    private ConstructionGeometricConstraint? GetConstructionDirectionConstraint(WorkspaceItem item)
    {
        return item.ConstructionGeometricConstraints.FirstOrDefault(constraint =>
            constraint.IsEnabled &&
            IsConstructionDirectionConstraintKind(constraint.Kind));
    }

    /// <summary>
    /// Counts enabled direction constraints on all workspace items; parametric and relational
    /// constraints are not included.
    /// </summary>
    private int GetPermanentConstructionGeometricConstraintCount()
    {
        return _workspaceItems.Sum(item =>
            item.ConstructionGeometricConstraints.Count(constraint =>
                constraint.IsEnabled &&
                IsConstructionDirectionConstraintKind(constraint.Kind)));
    }

    /// <summary>
    /// An entity can be moved by a constraint only if it is non-null and unlocked, and is either a
    /// special reference, a line, or a polyline with no Bézier segments and at least two absolute
    /// points.
    /// </summary>
    private bool IsConstructionConstraintDrivenEntity(WorkspaceItem item)
    {
        if (item == null || IsItemLocked(item))
            return false;

        if (IsSpecialConstructionReference(item) || item.Kind == WorkspaceItemKind.Line)
            return true;

        return item.Kind == WorkspaceItemKind.Polyline &&
               item.BezierSegments.Count == 0 &&
               GetAbsolutePolylinePoints(item).Count >= 2;
    }

    /// <summary>
    /// Reference entities follow looser rules than driven ones: locking does not matter, but the
    /// item must be visible. Rectangles are accepted as references even though they can never be
    /// driven, while text and images are always rejected.
    /// </summary>
    private bool IsConstructionConstraintReferenceEntity(WorkspaceItem item)
    {
        if (item == null || !IsItemVisible(item) ||
            item.Kind is WorkspaceItemKind.Text or WorkspaceItemKind.Image)
        {
            return false;
        }

        if (IsSpecialConstructionReference(item) || item.Kind == WorkspaceItemKind.Line)
            return true;
        if (item.Kind == WorkspaceItemKind.Polyline)
            return item.BezierSegments.Count == 0 && GetAbsolutePolylinePoints(item).Count >= 2;
        return item.Kind == WorkspaceItemKind.Rectangle;
    }

    /// <summary>
    /// Builds the "Vincoli geometrici" submenu. The enabled and checked state of each entry is
    /// worked out from the primary item (the one the menu was opened on) and from the current
    /// selection.
    /// </summary>
    private void AddConstructionGeometricConstraintMenu(
        MenuItem constraintMenu,
        IReadOnlyList<WorkspaceItem> selected,
        WorkspaceItem? primaryItem)
    {
        AddSeparator(constraintMenu);
        MenuItem geometricMenu = CreateSubMenu("Vincoli geometrici");
        // The null-forgiving operator is only there to satisfy the compiler;
        // IsConstructionConstraintDrivenEntity returns false for null.
        bool sourceCanBeLocked = IsConstructionConstraintDrivenEntity(primaryItem!);
        int sourceSegmentIndex = sourceCanBeLocked && primaryItem != null
            ? ResolveConstructionConstraintSourceSegmentIndex(primaryItem, _lastContextMenuCanvasPoint)
            : -1;
        ConstructionGeometricConstraint? activeDirectionConstraint = primaryItem != null
            ? GetConstructionDirectionConstraint(primaryItem)
            : null;

        // Horizontal and vertical are only enabled when a usable segment index was found. This
        // rules out, for example, a polyline with Bézier segments.
        AddCheckableMenuItem(geometricMenu, "Orizzontale",
            (_, _) => ToggleSelectedConstructionUnaryConstraint(ConstructionConstraintHorizontal, primaryItem),
            isEnabled: sourceCanBeLocked && sourceSegmentIndex >= 0,
            isChecked: string.Equals(activeDirectionConstraint?.Kind, ConstructionConstraintHorizontal, StringComparison.Ordinal));
        AddCheckableMenuItem(geometricMenu, "Verticale",
            (_, _) => ToggleSelectedConstructionUnaryConstraint(ConstructionConstraintVertical, primaryItem),
            isEnabled: sourceCanBeLocked && sourceSegmentIndex >= 0,
            isChecked: string.Equals(activeDirectionConstraint?.Kind, ConstructionConstraintVertical, StringComparison.Ordinal));

        AddSeparator(geometricMenu);
        // With exactly two items selected, the item that is not the primary becomes the fixed
        // reference, and the primary adapts to it.
        WorkspaceItem? referenceCandidate = selected.Count == 2 && primaryItem != null
            ? selected.FirstOrDefault(item => !ReferenceEquals(item, primaryItem))
            : null;
        bool twoLinearSelected = sourceCanBeLocked && selected.Count == 2 &&
                                 primaryItem != null && referenceCandidate != null &&
                                 IsConstructionConstraintReferenceEntity(referenceCandidate);
        // The parallel and perpendicular check marks need both the kind and the target id to
        // match. The target segment index is not compared here.
        bool activeTargetMatches = referenceCandidate != null &&
            string.Equals(activeDirectionConstraint?.TargetItemId, referenceCandidate.Id, StringComparison.Ordinal);
        AddCheckableMenuItem(geometricMenu, "Parallelo al riferimento",
            (_, _) => ApplySelectedConstructionBinaryConstraint("Parallel", primaryItem),
            isEnabled: twoLinearSelected,
            isChecked: activeTargetMatches && string.Equals(activeDirectionConstraint?.Kind, "Parallel", StringComparison.Ordinal));
        AddCheckableMenuItem(geometricMenu, "Perpendicolare al riferimento",
            (_, _) => ApplySelectedConstructionBinaryConstraint("Perpendicular", primaryItem),
            isEnabled: twoLinearSelected,
            isChecked: activeTargetMatches && string.Equals(activeDirectionConstraint?.Kind, "Perpendicular", StringComparison.Ordinal));
        if (twoLinearSelected && primaryItem != null && referenceCandidate != null)
        {
            geometricMenu.Items.Add(CreateDisabledHintMenuItem(
                $"Attiva: {primaryItem.Name ?? primaryItem.KindLabel} · riferimento fisso: {referenceCandidate.Name ?? referenceCandidate.KindLabel}"));
            geometricMenu.Items.Add(CreateDisabledHintMenuItem(
                "Il tasto destro decide quale delle due entità viene adattata."));
        }
        else
        {
            geometricMenu.Items.Add(CreateDisabledHintMenuItem(
                "Parallelo/perpendicolare: seleziona due entità lineari e apri il menu sulla linea da adattare."));
        }

        AddSeparator(geometricMenu);
        // Removal is enabled only while the primary item has an enabled direction constraint.
        AddMenuItem(geometricMenu, "Rimuovi vincolo di direzione",
            (_, _) => RemoveSelectedConstructionDirectionConstraint(primaryItem),
            isEnabled: activeDirectionConstraint != null);

        constraintMenu.Items.Add(geometricMenu);
    }

    /// <summary>
    /// Toggles a horizontal or vertical constraint. If the same kind is already active, it is
    /// removed instead. The source is the preferred item if it is still selected, otherwise
    /// _selectedItem, otherwise the last selected item.
    /// </summary>
    private void ToggleSelectedConstructionUnaryConstraint(string kind, WorkspaceItem? preferredSource)
    {
        IReadOnlyList<WorkspaceItem> selected = GetSelectedItems();
        WorkspaceItem? source = preferredSource != null && selected.Contains(preferredSource)
            ? preferredSource
            : _selectedItem ?? selected.LastOrDefault();
        if (!IsConstructionConstraintDrivenEntity(source!))
        {
            UpdateStatus("Vincolo geometrico: seleziona una linea o un segmento modificabile.");
            return;
        }
        // A relative-angle constraint and a direction constraint would both control rotation, so
        // the two are never allowed together.
        if (HasConstructionRelativeAngleConstraint(source!))
        {
            UpdateStatus("Vincolo di direzione rifiutato: il segmento ha già un angolo relativo permanente. Rimuovilo prima per non duplicare il controllo della rotazione.");
            return;
        }

        ConstructionGeometricConstraint? current = GetConstructionDirectionConstraint(source!);
        // Only the kind is compared, so picking "Orizzontale" while horizontal is active on
        // another segment still removes the existing constraint.
        if (current != null && string.Equals(current.Kind, kind, StringComparison.Ordinal))
        {
            RemoveSelectedConstructionDirectionConstraint(source);
            return;
        }

        // Lines and references always resolve to segment 0; a polyline uses the segment closest to
        // where the context menu was opened.
        int sourceSegmentIndex = ResolveConstructionConstraintSourceSegmentIndex(source!, _lastContextMenuCanvasPoint);
        if (sourceSegmentIndex < 0 || !TryGetConstructionConstraintSegment(
                source!,
                sourceSegmentIndex,
                out Point startBeforeConstraint,
                out Point endBeforeConstraint))
        {
            UpdateStatus("Non trovo un segmento lineare valido su cui applicare il vincolo.");
            return;
        }

        // The sign of the target vector does not matter, because the angle check ignores
        // direction.
        Vector desiredDirection = string.Equals(kind, ConstructionConstraintHorizontal, StringComparison.Ordinal)
            ? new Vector(1.0, 0.0)
            : new Vector(0.0, 1.0);
        if (!CanSatisfyConstructionDirectionConstraint(
                source!,
                sourceSegmentIndex,
                desiredDirection,
                startBeforeConstraint,
                endBeforeConstraint,
                out string rejectionReason))
        {
            UpdateStatus(rejectionReason);
            return;
        }

        // The undo state is saved only after every check passes, so a rejected attempt leaves no
        // undo entry.
        SaveStateForUndo(nameof(ToggleSelectedConstructionUnaryConstraint));
        // Any earlier direction constraint on the source is removed first, so switching from
        // horizontal to vertical replaces rather than stacks.
        ReplaceConstructionDirectionConstraint(source!, new ConstructionGeometricConstraint
        {
            Kind = kind,
            SourceSegmentIndex = sourceSegmentIndex,
        });
        // The solver runs at once so the geometry snaps into place before
        // FinishConstructionConstraintCommand rebuilds the visuals.
        ApplyConstructionGeometricConstraintsForChangedItem(source!);
        FinishConstructionConstraintCommand(source!, $"Vincolo {GetConstructionConstraintLabel(kind)} applicato.");
    }

    /// <summary>
    /// Applies parallel or perpendicular to the source against the other item of a two-item
    /// selection. Applying an identical constraint again (same kind, source segment, target item
    /// and target segment) removes it instead.
    /// </summary>
    private void ApplySelectedConstructionBinaryConstraint(string kind, WorkspaceItem? preferredSource)
    {
        IReadOnlyList<WorkspaceItem> selected = GetSelectedItems();
        WorkspaceItem? source = preferredSource != null && selected.Contains(preferredSource)
            ? preferredSource
            : _selectedItem ?? selected.LastOrDefault();
        WorkspaceItem? reference = source != null
            ? selected.FirstOrDefault(item => !ReferenceEquals(item, source))
            : null;
        // A null source or reference fails the entity checks, which return false for null, so it
        // ends here with a status message.
        if (selected.Count != 2 || !IsConstructionConstraintDrivenEntity(source!) || !IsConstructionConstraintReferenceEntity(reference!))
        {
            UpdateStatus("Seleziona due entità lineari, poi apri il menu su quella che deve adattarsi.");
            return;
        }
        if (HasConstructionRelativeAngleConstraint(source!))
        {
            UpdateStatus("Vincolo parallelo/perpendicolare rifiutato: la linea ha già un angolo relativo permanente. Rimuovilo prima.");
            return;
        }
        // The cycle check runs first, so the source can never end up depending, through a chain,
        // on itself.
        if (WouldCreateConstructionConstraintCycle(source!.Id, reference!.Id))
        {
            UpdateStatus("Vincolo rifiutato: creerebbe una dipendenza circolare tra le entità.");
            return;
        }

        int sourceSegmentIndex = ResolveConstructionConstraintSourceSegmentIndex(source!, _lastContextMenuCanvasPoint);
        if (sourceSegmentIndex < 0 || !TryGetConstructionConstraintSegment(
                source!,
                sourceSegmentIndex,
                out Point sourceStart,
                out Point sourceEnd))
        {
            UpdateStatus("La linea attiva non contiene un segmento lineare valido.");
            return;
        }

        // The reference segment is the one closest to the midpoint of the source segment; a source
        // from (0,0) to (10,4) is matched near (5,2).
        Point toleranceCenter = new((sourceStart.X + sourceEnd.X) * 0.5, (sourceStart.Y + sourceEnd.Y) * 0.5);
        int referenceSegmentIndex = ResolveConstructionConstraintReferenceSegmentIndex(reference!, toleranceCenter);
        if (referenceSegmentIndex < 0 || !TryGetConstructionConstraintSegment(
                reference!,
                referenceSegmentIndex,
                out Point referenceStart,
                out Point referenceEnd))
        {
            UpdateStatus("L'entità di riferimento non offre un segmento lineare utilizzabile.");
            return;
        }

        ConstructionGeometricConstraint? activeConstraint = GetConstructionDirectionConstraint(source!);
        if (activeConstraint != null &&
            string.Equals(activeConstraint.Kind, kind, StringComparison.Ordinal) &&
            activeConstraint.SourceSegmentIndex == sourceSegmentIndex &&
            string.Equals(activeConstraint.TargetItemId, reference.Id, StringComparison.Ordinal) &&
            activeConstraint.TargetSegmentIndex == referenceSegmentIndex)
        {
            RemoveSelectedConstructionDirectionConstraint(source);
            return;
        }

        // A reference segment of zero length has no direction to copy, so the constraint is
        // refused.
        if (!TryNormalizeConstructionDirection(referenceEnd - referenceStart, out Vector referenceDirection))
        {
            UpdateStatus("Il segmento di riferimento ha lunghezza nulla.");
            return;
        }

        // Perpendicular turns the reference direction by 90° with (x,y) → (-y,x): a reference
        // along (1,0) asks for (0,1).
        Vector desiredDirection = string.Equals(kind, "Perpendicular", StringComparison.Ordinal)
            ? new Vector(-referenceDirection.Y, referenceDirection.X)
            : referenceDirection;
        if (!CanSatisfyConstructionDirectionConstraint(
                source!,
                sourceSegmentIndex,
                desiredDirection,
                sourceStart,
                sourceEnd,
                out string rejectionReason))
        {
            UpdateStatus(rejectionReason);
            return;
        }

        SaveStateForUndo(nameof(ApplySelectedConstructionBinaryConstraint));
        ReplaceConstructionDirectionConstraint(source!, new ConstructionGeometricConstraint
        {
            Kind = kind,
            SourceSegmentIndex = sourceSegmentIndex,
            TargetItemId = reference.Id,
            TargetSegmentIndex = referenceSegmentIndex,
        });
        ApplyConstructionGeometricConstraintsForChangedItem(source!);
        FinishConstructionConstraintCommand(source!, $"Vincolo {GetConstructionConstraintLabel(kind)} applicato a '{reference.Name ?? reference.KindLabel}'.");
    }

    /// <summary>
    /// Removes the active direction constraint and leaves the geometry where it is. With nothing to
    /// remove it returns before saving an undo state.
    /// </summary>
    private void RemoveSelectedConstructionDirectionConstraint(WorkspaceItem? preferredSource = null)
    {
        IReadOnlyList<WorkspaceItem> selected = GetSelectedItems();
        WorkspaceItem? source = preferredSource != null && selected.Contains(preferredSource)
            ? preferredSource
            : _selectedItem ?? selected.LastOrDefault();
        ConstructionGeometricConstraint? constraint = source != null ? GetConstructionDirectionConstraint(source) : null;
        if (source == null || constraint == null)
            return;

        SaveStateForUndo(nameof(RemoveSelectedConstructionDirectionConstraint));
        source.ConstructionGeometricConstraints.Remove(constraint);
        // The id is also removed from the broken set, so no stale health mark stays behind for a
        // constraint that no longer exists.
        _brokenConstructionGeometricConstraintIds.Remove(constraint.Id);
        FinishConstructionConstraintCommand(source, "Vincolo di direzione rimosso; la geometria resta nella posizione attuale.");
    }

    /// <summary>
    /// Removes every direction-kind entry, enabled or not, together with its broken mark, then adds
    /// the replacement. The removal loop works on a ToList copy because it changes the collection
    /// it walks.
    /// </summary>
    private void ReplaceConstructionDirectionConstraint(WorkspaceItem source, ConstructionGeometricConstraint replacement)
    {
        foreach (ConstructionGeometricConstraint old in source.ConstructionGeometricConstraints
                     .Where(constraint => IsConstructionDirectionConstraintKind(constraint.Kind))
                     .ToList())
        {
            _brokenConstructionGeometricConstraintIds.Remove(old.Id);
            source.ConstructionGeometricConstraints.Remove(old);
        }

        // A blank id gets a new GUID in "N" form (32 hex digits, no dashes); an existing id is
        // kept.
        replacement.Id = string.IsNullOrWhiteSpace(replacement.Id)
            ? Guid.NewGuid().ToString("N")
            : replacement.Id;
        replacement.IsEnabled = true;
        source.ConstructionGeometricConstraints.Add(replacement);
        SynchronizeSpecialConstructionReferenceConstraintMetadata(source, replacement);
    }

    /// <summary>
    /// Copies a direction constraint into the metadata of a special reference. Non-ray references
    /// take the matching axis or relation kind, while rays keep their kind. A target item and
    /// segment are stored only for parallel and perpendicular; otherwise they are cleared to null
    /// and -1.
    /// </summary>
    private void SynchronizeSpecialConstructionReferenceConstraintMetadata(
        WorkspaceItem source,
        ConstructionGeometricConstraint constraint)
    {
        if (!IsSpecialConstructionReference(source))
            return;
        bool isRay = IsRayConstructionReference(source);
        if (!isRay)
        {
            source.ConstructionReferenceKind = constraint.Kind switch
            {
                ConstructionConstraintHorizontal => ConstructionReferenceHorizontalAxis,
                ConstructionConstraintVertical => ConstructionReferenceVerticalAxis,
                "Parallel" => "Parallel",
                "Perpendicular" => "Perpendicular",
                _ => source.ConstructionReferenceKind
            };
        }
        bool relational = string.Equals(constraint.Kind, "Parallel", StringComparison.Ordinal) ||
                          string.Equals(constraint.Kind, "Perpendicular", StringComparison.Ordinal);
        source.ConstructionReferenceSourceItemId = relational ? constraint.TargetItemId : null;
        source.ConstructionReferenceSourceSegmentIndex = relational ? constraint.TargetSegmentIndex : -1;
        // The offset is cleared whatever the kind, and the name is rebuilt from the constraint
        // label.
        source.ConstructionReferenceOffsetMm = null;
        string typeLabel = isRay ? "Semiretta" : "Riferimento";
        source.Name = $"{typeLabel} · {GetConstructionConstraintLabel(constraint.Kind)}";
    }

    /// <summary>
    /// Shared tail of every constraint command: rebuild the visual, refresh the construction UI,
    /// selection and inspector, queue the Skia and sheet-preview redraws, and mark the project for
    /// recovery. It does not save an undo state; callers do that before they make changes.
    /// </summary>
    private void FinishConstructionConstraintCommand(WorkspaceItem source, string status)
    {
        ApplyItemToVisual(source, rebuildGeometry: true);
        UpdateConstructionGeometryUi();
        RefreshSelectionVisuals();
        UpdateInspector();
        QueueSkiaWorkspaceRenderRefresh();
        QueueVirtualWorkspaceSheetPreviewRefresh();
        MarkProjectChangedForRecovery();
        UpdateStatus(status);
    }

    /// <summary>
    /// Lines and special references have a single segment, index 0. A polyline with Bézier segments
    /// gives -1, because it cannot be a source. Any other polyline uses the closest segment.
    /// </summary>
    private int ResolveConstructionConstraintSourceSegmentIndex(WorkspaceItem item, Point contextPoint)
    {
        if (IsSpecialConstructionReference(item) || item.Kind == WorkspaceItemKind.Line)
            return 0;
        if (item.Kind != WorkspaceItemKind.Polyline || item.BezierSegments.Count > 0)
            return -1;
        return FindClosestConstructionConstraintSegmentIndex(item, contextPoint);
    }

    /// <summary>
    /// Unlike the source lookup, this does not exclude Bézier polylines, and rectangles go through
    /// the closest-segment search.
    /// </summary>
    private int ResolveConstructionConstraintReferenceSegmentIndex(WorkspaceItem item, Point nearPoint)
    {
        if (IsSpecialConstructionReference(item) || item.Kind == WorkspaceItemKind.Line)
            return 0;
        return FindClosestConstructionConstraintSegmentIndex(item, nearPoint);
    }

    /// <summary>
    /// Returns the Index of the nearest segment, not its position in the list, and skips segments
    /// shorter than 0.0001. Because the comparison is strict, the first of two equal distances
    /// wins. It returns -1 when there are no segments or all are degenerate.
    /// </summary>
    private int FindClosestConstructionConstraintSegmentIndex(WorkspaceItem item, Point point)
    {
        IReadOnlyList<ConstructionTargetSegment> segments = GetConstructionTargetSegments(item);
        if (segments.Count == 0)
            return -1;

        double bestDistance = double.MaxValue;
        int bestIndex = -1;
        foreach (ConstructionTargetSegment segment in segments)
        {
            if ((segment.B - segment.A).Length < 0.0001)
                continue;
            double distance = DistanceFromPointToSegment(point, segment.A, segment.B);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                bestIndex = segment.Index;
            }
        }

        return bestIndex;
    }

    /// <summary>
    /// For a special reference, the segment runs from the origin to origin plus the unit direction,
    /// so its length is 1 and segmentIndex is ignored. If that direction cannot be normalized, the
    /// target-segment list is searched instead.
    /// </summary>
    private bool TryGetConstructionConstraintSegment(
        WorkspaceItem item,
        int segmentIndex,
        out Point start,
        out Point end)
    {
        start = default;
        end = default;
        if (IsSpecialConstructionReference(item))
        {
            if (TryNormalizeConstructionDirection(
                    new Vector(item.ConstructionReferenceDirectionX, item.ConstructionReferenceDirectionY),
                    out Vector directionOnly))
            {
                start = new Point(item.ConstructionReferenceOriginX, item.ConstructionReferenceOriginY);
                end = start + directionOnly;
                return true;
            }
        }
        foreach (ConstructionTargetSegment candidate in GetConstructionTargetSegments(item))
        {
            if (candidate.Index != segmentIndex)
                continue;
            start = candidate.A;
            end = candidate.B;
            Vector candidateDirection = end - start;
            // A matching segment shorter than 0.0001 gives false even though the out points are
            // already set.
            return candidateDirection.Length >= 0.0001;
        }
        return false;
    }

    /// <summary>
    /// Decides whether the source segment can turn to the desired direction. It accepts at once
    /// when either end is free, because the free end can move. It refuses when both ends are
    /// attached and the segment is more than 0.020° off the desired direction.
    /// </summary>
    private bool CanSatisfyConstructionDirectionConstraint(
        WorkspaceItem source,
        int sourceSegmentIndex,
        Vector desiredDirection,
        Point sourceStart,
        Point sourceEnd,
        out string reason)
    {
        reason = string.Empty;
        if (!TryNormalizeConstructionDirection(desiredDirection, out Vector desired))
        {
            reason = "Direzione del vincolo non valida.";
            return false;
        }
        if (!TryResolveConstructionConstraintEndpointLocks(source, sourceSegmentIndex, out bool lockStart, out bool lockEnd))
        {
            reason = "La geometria selezionata non supporta questo vincolo.";
            return false;
        }
        if (!lockStart || !lockEnd)
            return true;

        // Se è già perfettamente allineato non c'è un fallimento. Qualunque
        // altro angolo richiederebbe di muovere una delle due estremità agganciate.
        if (!TryNormalizeConstructionDirection(sourceEnd - sourceStart, out Vector currentDirection))
        {
            reason = "Il segmento selezionato ha lunghezza nulla.";
            return false;
        }

        double angularDifferenceDegrees = GetUndirectedConstructionAngleDifferenceDegrees(currentDirection, desired);
        if (angularDifferenceDegrees <= 0.020)
            return true;

        reason = "Vincolo non applicato: entrambe le estremità sono già collegate in modo permanente. Scollegane una oppure sposta la forma di riferimento.";
        return false;
    }

    /// <summary>
    /// Lines and references lock an end when it has an attachment. In an open polyline only segment
    /// 0 can lock the start and only segment Count-2 can lock the end; with 5 points the last
    /// segment is 3. Closed polylines never lock either end.
    /// </summary>
    private bool TryResolveConstructionConstraintEndpointLocks(
        WorkspaceItem source,
        int segmentIndex,
        out bool lockStart,
        out bool lockEnd)
    {
        lockStart = false;
        lockEnd = false;
        if (IsSpecialConstructionReference(source) || source.Kind == WorkspaceItemKind.Line)
        {
            lockStart = source.ConstructionStartAttachment != null;
            lockEnd = source.ConstructionEndAttachment != null;
            return true;
        }
        if (source.Kind != WorkspaceItemKind.Polyline || source.BezierSegments.Count > 0)
            return false;

        List<Point> points = GetAbsolutePolylinePoints(source);
        if (points.Count < 2)
            return false;

        lockStart = !source.IsClosedPolyline && segmentIndex == 0 && source.ConstructionStartAttachment != null;
        lockEnd = !source.IsClosedPolyline && segmentIndex == points.Count - 2 && source.ConstructionEndAttachment != null;
        return true;
    }

    /// <summary>
    /// Angle between unit vectors regardless of direction: the absolute dot product is clamped to
    /// [0,1] against rounding, then acos is taken. (1,0) and (-1,0) give 0°; (1,0) and
    /// (0.7071,0.7071) give 45°. Callers pass normalized vectors.
    /// </summary>
    private static double GetUndirectedConstructionAngleDifferenceDegrees(Vector a, Vector b)
    {
        double dot = Math.Abs(Vector.Multiply(a, b));
        dot = Math.Clamp(dot, 0.0, 1.0);
        return Math.Acos(dot) * 180.0 / Math.PI;
    }

    /// <summary>
    /// Spreads a change breadth-first. The changed item's own constraint is applied first, then
    /// every item whose enabled direction constraint targets it. Only dependents that actually
    /// changed are queued, so propagation stops where nothing moves.
    /// </summary>
    private void ApplyConstructionGeometricConstraintsForChangedItem(WorkspaceItem changedItem)
    {
        // The flag makes a call that arrives while constraints are being applied return at once,
        // instead of starting a second propagation.
        if (_isApplyingConstructionGeometricConstraints || changedItem == null)
            return;

        _isApplyingConstructionGeometricConstraints = true;
        try
        {
            NormalizeConstructionGeometricConstraints();
            var queue = new Queue<WorkspaceItem>();
            var queued = new HashSet<string>(StringComparer.Ordinal);
            queue.Enqueue(changedItem);
            queued.Add(changedItem.Id);
            // The guard stops a dependency cycle from looping forever. With 10 items the limit is
            // max(12, 36) dequeues.
            int guard = Math.Max(12, _workspaceItems.Count * 3 + 6);
            while (queue.Count > 0 && guard-- > 0)
            {
                WorkspaceItem current = queue.Dequeue();
                // The id leaves the queued set when it is dequeued, so an item can be queued again
                // later in the same run.
                queued.Remove(current.Id);

                ConstructionGeometricConstraint? ownConstraint = GetConstructionDirectionConstraint(current);
                if (ownConstraint != null)
                {
                    ConstructionConstraintApplyResult result = ApplySingleConstructionDirectionConstraint(current, ownConstraint);
                    UpdateConstructionConstraintHealth(ownConstraint, result);
                }

                foreach (WorkspaceItem dependent in _workspaceItems
                             .Where(item => !ReferenceEquals(item, current) &&
                                            item.ConstructionGeometricConstraints.Any(constraint =>
                                                constraint.IsEnabled &&
                                                IsConstructionDirectionConstraintKind(constraint.Kind) &&
                                                string.Equals(constraint.TargetItemId, current.Id, StringComparison.Ordinal)))
                             .ToList())
                {
                    ConstructionGeometricConstraint? dependentConstraint = GetConstructionDirectionConstraint(dependent);
                    if (dependentConstraint == null)
                        continue;

                    ConstructionConstraintApplyResult result = ApplySingleConstructionDirectionConstraint(dependent, dependentConstraint);
                    UpdateConstructionConstraintHealth(dependentConstraint, result);
                    // HashSet.Add returns false for an id that is already waiting, so each item is
                    // in the queue at most once at a time.
                    if (result == ConstructionConstraintApplyResult.Changed && queued.Add(dependent.Id))
                        queue.Enqueue(dependent);
                }
            }
        }
        finally
        {
            // The flag is cleared in finally, so an exception cannot leave all later constraint
            // applications blocked.
            _isApplyingConstructionGeometricConstraints = false;
        }

        // Relational constraints run after the direction solver has finished and the flag is
        // cleared.
        ApplyConstructionRelationalConstraintsForChangedItem(changedItem);
    }

    /// <summary>
    /// Re-applies every direction constraint in sweeps over a copy of the item list, stopping early
    /// after a sweep with no change. A dependency chain in unfavourable list order can need several
    /// sweeps; with 4 items at most 5 sweeps run.
    /// </summary>
    private void ApplyAllPermanentConstructionGeometricConstraints(bool queueVisualRefresh)
    {
        if (_isApplyingConstructionGeometricConstraints)
            return;

        _isApplyingConstructionGeometricConstraints = true;
        try
        {
            NormalizeConstructionGeometricConstraints();
            int passes = Math.Max(2, _workspaceItems.Count + 1);
            for (int pass = 0; pass < passes; pass++)
            {
                bool changedAnything = false;
                foreach (WorkspaceItem item in _workspaceItems.ToList())
                {
                    ConstructionGeometricConstraint? constraint = GetConstructionDirectionConstraint(item);
                    if (constraint == null)
                        continue;

                    ConstructionConstraintApplyResult result = ApplySingleConstructionDirectionConstraint(item, constraint);
                    UpdateConstructionConstraintHealth(constraint, result);
                    changedAnything |= result == ConstructionConstraintApplyResult.Changed;
                }

                if (!changedAnything)
                    break;
            }
        }
        finally
        {
            _isApplyingConstructionGeometricConstraints = false;
        }

        // Relational constraints follow with recordHistory false. Selection and Skia refreshes
        // happen only when the caller asks for them.
        ApplyAllPermanentConstructionRelationalConstraints(recordHistory: false);
        UpdateConstructionGeometryUi();
        if (queueVisualRefresh)
        {
            RefreshSelectionVisuals();
            QueueSkiaWorkspaceRenderRefresh();
        }
    }
}
