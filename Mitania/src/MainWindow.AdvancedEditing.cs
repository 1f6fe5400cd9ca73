/*
 * Builds the multi-copy edits of the workspace: linear, grid, fill-area and guided fill-area
 * arrays, the geometry for circular arrays, and a record of the last array command. Each create
 * method follows the same order: check the request against the machine area or guide area, ask
 * ConfirmArrayCreationBudget, save undo state, clone the items through one of the
 * CloneSelectedItems helpers and add them, then select the new items, refresh the panel and
 * render, and report status. Undo is saved only after every check and prompt has passed, so a
 * cancelled operation leaves no undo entry. Most methods also store a copy of their request in
 * _lastDuplicateArrayCommand.
 */
using System.Linq;
using System.Windows;
using Mitania.Localization;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Picks the item with the largest bounds area as the pivot guide; every other selected item is
    /// a source. Returns null when fewer than two items have non-empty bounds. Sources are taken
    /// from the full selection, so an item with empty bounds still moves with the sources.
    /// </summary>
    private CircularArrayGuideContext? BuildCircularArrayGuideContext(IReadOnlyList<WorkspaceItem> selected)
    {
        if (selected.Count < 2)
        {
            return null;
        }

        var itemBounds = selected
            .Select(item => new { Item = item, Bounds = GetItemBounds(item) })
            .Where(candidate => !candidate.Bounds.IsEmpty)
            .Select(candidate => new { candidate.Item, candidate.Bounds, Area = candidate.Bounds.Width * candidate.Bounds.Height })
            .OrderByDescending(candidate => candidate.Area)
            .ToList();

        if (itemBounds.Count < 2)
        {
            return null;
        }

        var guideItem = itemBounds[0].Item;
        var guideBounds = itemBounds[0].Bounds;
        // Compared by reference, so only the chosen guide instance is left out.
        var sourceItems = selected.Where(item => !ReferenceEquals(item, guideItem)).ToList();
        var sourceBounds = GetArrayItemsBounds(sourceItems);
        if (sourceBounds.IsEmpty)
        {
            return null;
        }

        var guideCenter = new Point(GetRectCenterX(guideBounds), GetRectCenterY(guideBounds));
        var sourceCenter = new Point(GetRectCenterX(sourceBounds), GetRectCenterY(sourceBounds));
        var radius = DistanceBetweenPoints(guideCenter, sourceCenter);
        // The centers coincide, so the distance gives no usable radius. Example: a 100x60 guide
        // (half 50) and a 20x10 source (half 10) give a radius of 50 + 10 + 4 = 64, which keeps
        // the copies clear of the guide.
        if (radius < 0.1)
        {
            var guideHalf = Math.Max(guideBounds.Width, guideBounds.Height) / 2.0;
            var sourceHalf = Math.Max(sourceBounds.Width, sourceBounds.Height) / 2.0;
            radius = Math.Max(0.1, guideHalf + sourceHalf + 4.0);
        }

        // Atan2 in degrees, in the range -180 to 180, so the first copy sits where the sources
        // already are. Example: sources centered to the right of the pivot give 0, and sources at
        // greater Y give 90.
        var startAngle = Math.Atan2(sourceCenter.Y - guideCenter.Y, sourceCenter.X - guideCenter.X) * 180.0 / Math.PI;
        return new CircularArrayGuideContext
        {
            GuideItem = guideItem,
            SourceItems = sourceItems,
            GuideBounds = guideBounds,
            SourceBounds = sourceBounds,
            Pivot = guideCenter,
            SuggestedRadius = radius,
            SuggestedStartAngleDegrees = startAngle
        };
    }

    private static double DistanceBetweenPoints(Point first, Point second)
    {
        var dx = second.X - first.X;
        var dy = second.Y - first.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    /// <summary>
    /// For a full circle the span is split into copies equal parts, so the last copy does not land
    /// on the first. For a partial arc the first and last copies sit on both ends. Examples: 6
    /// copies over 360 give 60; 5 copies over 180 give 45. Zero or one copy gives 0.
    /// </summary>
    private static double GetCircularArrayStepAngle(int copies, double spanAngleDegrees)
    {
        if (copies <= 1)
        {
            return 0.0;
        }

        var isFullCircle = Math.Abs(Math.Abs(spanAngleDegrees) - 360.0) <= 0.0001;
        return isFullCircle
            ? spanAngleDegrees / copies
            : spanAngleDegrees / (copies - 1);
    }

    /// <summary>
    /// Standard polar-to-Cartesian conversion with angles in degrees, measured in the same
    /// coordinate space as the item bounds.
    /// </summary>
    private static Point GetPointOnCircle(Point center, double radius, double angleDegrees)
    {
        var radians = angleDegrees * Math.PI / 180.0;
        return new Point(
            center.X + Math.Cos(radians) * radius,
            center.Y + Math.Sin(radians) * radius);
    }

    /// <summary>
    /// The original counts as the first of request.Copies, so Copies - 1 clones are made and
    /// budgeted. A gap at or below 0.0001 on an axis gives no movement on that axis. Example: a
    /// selection 20 wide with GapX 5 and GapY 0 gives a step of (25, 0), and 4 copies place clones
    /// at X offsets 25, 50 and 75.
    /// </summary>
    private void CreateArrayLinear(IReadOnlyList<WorkspaceItem> selected, Rect selectionBounds, ArrayLinearRequest request)
    {
        if (!ConfirmArrayCreationBudget("Array lineare", "array lineare", selected.Count, Math.Max(0L, request.Copies - 1L)))
        {
            return;
        }

        var stepX = request.GapX > 0.0001 ? selectionBounds.Width + request.GapX : 0.0;
        var stepY = request.GapY > 0.0001 ? selectionBounds.Height + request.GapY : 0.0;

        SaveStateForUndo("CreateArrayLinear");
        var createdItems = new List<WorkspaceItem>();
        for (var copyIndex = 1; copyIndex < request.Copies; copyIndex++)
        {
            var offset = new Vector(copyIndex * stepX, copyIndex * stepY);
            var clones = CloneSelectedItemsWithOffset(selected, offset);
            foreach (var clone in clones)
            {
                AddWorkspaceItem(clone);
            }
            createdItems.AddRange(clones);
        }

        // If no clones were made, for example with Copies of 1 or less, the original selection
        // stays selected.
        SetSelection(createdItems.Count > 0 ? createdItems : selected, createdItems.LastOrDefault() ?? selected.LastOrDefault());
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
        StoreLastArrayLinearCommand(request);
        UpdateStatus(Loc.F("Status.104", $"Array lineare creato: {request.Copies} copie totali, distanza X {Fmt(request.GapX)} mm, distanza Y {Fmt(request.GapY)} mm."));
    }

    /// <summary>
    /// Prefers the largest rectangle as the fill area and otherwise falls back to the largest item
    /// of any kind. The selection must not be empty, because the fallback's First throws on an
    /// empty sequence.
    /// </summary>
    private WorkspaceItem GetFillGuideAreaItem(IReadOnlyList<WorkspaceItem> selected)
    {
        return selected
            .Where(item => item.Kind == WorkspaceItemKind.Rectangle)
            .OrderByDescending(item => GetItemBounds(item).Width * GetItemBounds(item).Height)
            .FirstOrDefault()
            ?? selected
                .OrderByDescending(item => GetItemBounds(item).Width * GetItemBounds(item).Height)
                .First();
    }

    /// <summary>
    /// Returns the union of all item bounds, or Rect.Empty for no items. Rect is a struct, so Union
    /// grows the local copy and leaves the first item's bounds untouched.
    /// </summary>
    private Rect GetArrayItemsBounds(IReadOnlyList<WorkspaceItem> items)
    {
        if (items.Count == 0)
        {
            return Rect.Empty;
        }

        var bounds = GetItemBounds(items[0]);
        for (var i = 1; i < items.Count; i++)
        {
            bounds.Union(GetItemBounds(items[i]));
        }
        return bounds;
    }

    /// <summary>
    /// Tiles the sources inside the guide's bounds as a grid centered in the guide, then removes
    /// the sources, so every grid cell holds a copy and totalFit is budgeted without subtracting
    /// one. The guide item itself is left in place.
    /// </summary>
    private void CreateArrayFillGuideArea(IReadOnlyList<WorkspaceItem> sourceItems, Rect sourceBounds, WorkspaceItem guideItem, Rect guideBounds, ArrayFillAreaRequest request)
    {
        var (machineWidth, machineHeight) = GetConfiguredMachineArea();
        var usableRect = new Rect(0, 0, machineWidth, machineHeight);

        if (!usableRect.Contains(guideBounds))
        {
            LocalizedMessageBox.Show("L'area guida non è completamente dentro la griglia/macchina. Spostala dentro l'area utile prima di riempire.", "Riempi area guida", MessageBoxButton.OK, MessageBoxImage.Warning);
            UpdateStatus("Riempi area guidata annullato: area guida fuori griglia.");
            return;
        }

        var stepX = sourceBounds.Width + request.GapX;
        var stepY = sourceBounds.Height + request.GapY;
        if (stepX <= 0.0001 || stepY <= 0.0001)
        {
            UpdateStatus("Riempi area guidata annullato: dimensioni oggetti non valide.");
            return;
        }

        // n cells need n*step - gap of space, so n = floor((size + gap) / step). Example: a guide
        // 100 wide, sources 20 wide and gap 5 give a step of 25 and floor(105 / 25) = 4 columns.
        var columnsFit = Math.Max(0, (int)Math.Floor((guideBounds.Width + request.GapX) / stepX));
        var rowsFit = Math.Max(0, (int)Math.Floor((guideBounds.Height + request.GapY) / stepY));
        var totalFit = (long)columnsFit * rowsFit;
        if (columnsFit <= 0 || rowsFit <= 0 || totalFit <= 0)
        {
            LocalizedMessageBox.Show("Gli oggetti da copiare non entrano dentro l'area guida con questa distanza. Riduci la distanza o usa un'area più grande.", "Riempi area guida", MessageBoxButton.OK, MessageBoxImage.Information);
            UpdateStatus("Riempi area guidata: nessuna copia creata, area troppo piccola.");
            return;
        }

        // Keeps the column count and trims rows to stay under ProductionFillMaxSlots. If the
        // columns alone exceed the limit, the grid falls back to a single row of
        // ProductionFillMaxSlots cells.
        if (totalFit > ProductionFillMaxSlots)
        {
            rowsFit = Math.Max(1, (int)Math.Floor((double)ProductionFillMaxSlots / Math.Max(1, columnsFit)));
            totalFit = (long)columnsFit * rowsFit;
            if (totalFit > ProductionFillMaxSlots)
            {
                columnsFit = ProductionFillMaxSlots;
                rowsFit = 1;
                totalFit = ProductionFillMaxSlots;
            }
        }

        if (!ConfirmArrayCreationBudget("Riempi area guida", "riempimento area guida", sourceItems.Count, totalFit))
        {
            return;
        }

        // The grid's actual extent. In the example above, 20 + 3*25 = 95 wide, so it starts (100 -
        // 95) / 2 = 2.5 from the guide's left edge. Max(0, ...) stops the start from moving left
        // of or above the guide.
        var neededWidth = sourceBounds.Width + ((columnsFit - 1) * stepX);
        var neededHeight = sourceBounds.Height + ((rowsFit - 1) * stepY);
        var initialLeft = guideBounds.Left + Math.Max(0, (guideBounds.Width - neededWidth) / 2.0);
        var initialTop = guideBounds.Top + Math.Max(0, (guideBounds.Height - neededHeight) / 2.0);
        var neededRect = new Rect(initialLeft, initialTop, neededWidth, neededHeight);

        // Checks the final grid against the guide's bounds before anything changes, so an
        // oversized result is refused without side effects.
        if (!guideBounds.Contains(neededRect))
        {
            LocalizedMessageBox.Show(
                Loc.F("Dynamic.155", $"Il riempimento guidato uscirebbe dall'area guida.\n\nIngombro richiesto: {Fmt(neededRect.Width)} x {Fmt(neededRect.Height)} mm\nArea guida: {Fmt(guideBounds.Width)} x {Fmt(guideBounds.Height)} mm"),
                "Riempi area guida",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            UpdateStatus("Riempi area guidata annullato: risultato fuori area guida.");
            return;
        }

        SaveStateForUndo("CreateArrayFillGuideArea");
        var createdItems = new List<WorkspaceItem>();
        // Moves the sources from where they are now to the top-left cell of the centered grid.
        // Each cell then adds its column and row steps.
        var targetOffset = new Vector(neededRect.Left - sourceBounds.Left, neededRect.Top - sourceBounds.Top);

        for (var row = 0; row < rowsFit; row++)
        {
            for (var column = 0; column < columnsFit; column++)
            {
                var offset = new Vector(targetOffset.X + (column * stepX), targetOffset.Y + (row * stepY));
                var clones = CloneSelectedItemsWithOffset(sourceItems, offset);
                foreach (var clone in clones)
                {
                    AddWorkspaceItem(clone);
                }
                createdItems.AddRange(clones);
            }
        }

        // Goes over a snapshot of the sources while removing them from the workspace. The false
        // argument is passed through as RemoveWorkspaceItem requires.
        foreach (var sourceItem in sourceItems.ToList())
        {
            RemoveWorkspaceItem(sourceItem, false);
        }

        // Falls back to the guide as the primary item because the sources no longer exist.
        SetSelection(createdItems.Count > 0 ? createdItems : sourceItems, createdItems.LastOrDefault() ?? guideItem);
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
        UpdateStatus(Loc.F("Status.105", $"Area guida riempita e centrata: {columnsFit} colonne x {rowsFit} righe, {createdItems.Count} oggetti creati. L'oggetto sorgente è stato rimosso, l'area guida resta al suo posto."));
    }

    /// <summary>
    /// Fills the machine area to the right of and below the selection, starting at its current
    /// position. The original occupies cell (0, 0), so totalFit - 1 copies are budgeted and
    /// created.
    /// </summary>
    private void CreateArrayFillArea(IReadOnlyList<WorkspaceItem> selected, Rect selectionBounds, ArrayFillAreaRequest request)
    {
        var (machineWidth, machineHeight) = GetConfiguredMachineArea();
        var usableRect = new Rect(0, 0, machineWidth, machineHeight);

        if (!usableRect.Contains(selectionBounds))
        {
            LocalizedMessageBox.Show("La selezione di partenza non è completamente dentro la griglia/macchina. Spostala dentro l'area utile prima di riempire.", "Riempi area", MessageBoxButton.OK, MessageBoxImage.Warning);
            UpdateStatus("Riempimento area annullato: selezione fuori area utile.");
            return;
        }

        var stepX = selectionBounds.Width + request.GapX;
        var stepY = selectionBounds.Height + request.GapY;
        if (stepX <= 0.0001 || stepY <= 0.0001)
        {
            UpdateStatus("Riempimento area annullato: dimensioni selezione non valide.");
            return;
        }

        // Space is measured from the selection's own top-left corner to the far edges of the
        // machine, never to the left of or above it.
        var availableWidth = machineWidth - selectionBounds.Left;
        var availableHeight = machineHeight - selectionBounds.Top;
        var columnsFit = Math.Max(1, (int)Math.Floor((availableWidth + request.GapX) / stepX));
        var rowsFit = Math.Max(1, (int)Math.Floor((availableHeight + request.GapY) / stepY));

        var totalFit = (long)columnsFit * rowsFit;
        // A total of one means only the original fits, so no copy can be placed.
        if (totalFit <= 1)
        {
            LocalizedMessageBox.Show("Non c'è spazio per creare altre copie partendo dalla posizione attuale. Sposta la selezione più in alto/sinistra, riduci la distanza o usa un pezzo più piccolo.", "Riempi area", MessageBoxButton.OK, MessageBoxImage.Information);
            UpdateStatus("Riempimento area: nessuna copia creata, spazio insufficiente dalla posizione attuale.");
            return;
        }

        // Same cap as the guided fill: columns are kept and rows trimmed, or a single row is used
        // when the columns alone exceed ProductionFillMaxSlots.
        if (totalFit > ProductionFillMaxSlots)
        {
            var maxColumns = Math.Max(1, columnsFit);
            rowsFit = Math.Max(1, (int)Math.Floor((double)ProductionFillMaxSlots / maxColumns));
            totalFit = (long)columnsFit * rowsFit;
            if (totalFit > ProductionFillMaxSlots)
            {
                columnsFit = ProductionFillMaxSlots;
                rowsFit = 1;
                totalFit = ProductionFillMaxSlots;
            }
        }

        if (!ConfirmArrayCreationBudget("Riempi area", "riempimento area", selected.Count, Math.Max(0L, totalFit - 1L)))
        {
            return;
        }

        var neededRect = new Rect(
            selectionBounds.Left,
            selectionBounds.Top,
            selectionBounds.Width + ((columnsFit - 1) * stepX),
            selectionBounds.Height + ((rowsFit - 1) * stepY));

        // Checks the whole filled block against the machine area before any change. On refusal the
        // user sees the required size beside the available size.
        if (!usableRect.Contains(neededRect))
        {
            LocalizedMessageBox.Show(
                Loc.F("Dynamic.156", $"Il riempimento calcolato uscirebbe dalla griglia/macchina.\n\nIngombro richiesto: {Fmt(neededRect.Width)} x {Fmt(neededRect.Height)} mm\nArea disponibile: {Fmt(machineWidth)} x {Fmt(machineHeight)} mm"),
                "Riempi area",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            UpdateStatus("Riempimento area annullato: risultato fuori area utile.");
            return;
        }

        SaveStateForUndo("CreateArrayFillArea");
        var createdItems = new List<WorkspaceItem>();

        for (var row = 0; row < rowsFit; row++)
        {
            for (var column = 0; column < columnsFit; column++)
            {
                // Skips the original's own cell, so the source items are not duplicated on top of
                // themselves.
                if (row == 0 && column == 0)
                {
                    continue;
                }

                var offset = new Vector(column * stepX, row * stepY);
                var clones = CloneSelectedItemsWithOffset(selected, offset);
                foreach (var clone in clones)
                {
                    AddWorkspaceItem(clone);
                }
                createdItems.AddRange(clones);
            }
        }

        SetSelection(createdItems.Count > 0 ? createdItems : selected, createdItems.LastOrDefault() ?? selected.LastOrDefault());
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
        StoreLastArrayFillAreaCommand(request);
        UpdateStatus(Loc.F("Status.106", $"Area riempita: {columnsFit} colonne x {rowsFit} righe, {createdItems.Count} nuovi oggetti, distanza X {Fmt(request.GapX)} mm, distanza Y {Fmt(request.GapY)} mm."));
    }

    /// <summary>
    /// Builds a Columns x Rows grid whose cell (0, 0) is the original, so Columns*Rows - 1 copies
    /// are budgeted. Neither the machine area nor an item limit is checked here beyond
    /// ConfirmArrayCreationBudget. The product is computed in long so that large requests do not
    /// overflow int.
    /// </summary>
    private void CreateArrayGrid(IReadOnlyList<WorkspaceItem> selected, Rect selectionBounds, ArrayGridRequest request)
    {
        var createdCount = (long)request.Columns * request.Rows;
        if (!ConfirmArrayCreationBudget("Array griglia", "array griglia", selected.Count, Math.Max(0L, createdCount - 1L)))
        {
            return;
        }

        // Steps are always the selection size plus the gap, with no threshold as in the linear
        // array. A negative gap makes copies overlap.
        var stepX = selectionBounds.Width + request.GapX;
        var stepY = selectionBounds.Height + request.GapY;

        SaveStateForUndo("CreateArrayGrid");
        var createdItems = new List<WorkspaceItem>();
        for (var row = 0; row < request.Rows; row++)
        {
            for (var column = 0; column < request.Columns; column++)
            {
                if (row == 0 && column == 0)
                {
                    continue;
                }

                var offset = new Vector(column * stepX, row * stepY);
                var clones = CloneSelectedItemsWithOffset(selected, offset);
                foreach (var clone in clones)
                {
                    AddWorkspaceItem(clone);
                }
                createdItems.AddRange(clones);
            }
        }

        SetSelection(createdItems.Count > 0 ? createdItems : selected, createdItems.LastOrDefault() ?? selected.LastOrDefault());
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
        StoreLastArrayGridCommand(request);
        UpdateStatus(Loc.F("Status.107", $"Array creato: {request.Columns} colonne x {request.Rows} righe, {createdItems.Count} nuovi oggetti."));
    }

    /// <summary>
    /// Each Store method replaces the single stored last command. Only the fields for its Kind are
    /// set.
    /// </summary>
    private void StoreLastDuplicateAutoCommand()
    {
        _lastDuplicateArrayCommand = new LastDuplicateArrayCommand
        {
            Kind = DuplicateArrayCommandKind.DuplicateAuto
        };
    }

    /// <summary>
    /// Stores a copy of the request, so later changes to the caller's object do not alter the
    /// stored command.
    /// </summary>
    private void StoreLastDuplicateOffsetCommand(DuplicateOffsetRequest request)
    {
        _lastDuplicateArrayCommand = new LastDuplicateArrayCommand
        {
            Kind = DuplicateArrayCommandKind.DuplicateOffset,
            DuplicateOffset = CloneDuplicateOffsetRequest(request)
        };
    }

    private void StoreLastArrayLinearCommand(ArrayLinearRequest request)
    {
        _lastDuplicateArrayCommand = new LastDuplicateArrayCommand
        {
            Kind = DuplicateArrayCommandKind.ArrayLinear,
            Linear = CloneArrayLinearRequest(request)
        };
    }

    private void StoreLastArrayCircularCommand(ArrayCircularRequest request)
    {
        _lastDuplicateArrayCommand = new LastDuplicateArrayCommand
        {
            Kind = DuplicateArrayCommandKind.ArrayCircular,
            Circular = CloneArrayCircularRequest(request)
        };
    }

    private void StoreLastArrayFillAreaCommand(ArrayFillAreaRequest request)
    {
        _lastDuplicateArrayCommand = new LastDuplicateArrayCommand
        {
            Kind = DuplicateArrayCommandKind.ArrayFillArea,
            FillArea = CloneArrayFillAreaRequest(request)
        };
    }

    private void StoreLastArrayGridCommand(ArrayGridRequest request)
    {
        _lastDuplicateArrayCommand = new LastDuplicateArrayCommand
        {
            Kind = DuplicateArrayCommandKind.ArrayGrid,
            Grid = CloneArrayGridRequest(request)
        };
    }

    /// <summary>
    /// The Clone*Request helpers copy fields one by one into a new instance, and the Store methods
    /// use them to save a snapshot of each request.
    /// </summary>
    private static DuplicateOffsetRequest CloneDuplicateOffsetRequest(DuplicateOffsetRequest request)
    {
        return new DuplicateOffsetRequest
        {
            OffsetX = request.OffsetX,
            OffsetY = request.OffsetY
        };
    }

    private static ArrayLinearRequest CloneArrayLinearRequest(ArrayLinearRequest request)
    {
        return new ArrayLinearRequest
        {
            Copies = request.Copies,
            GapX = request.GapX,
            GapY = request.GapY
        };
    }

    /// <summary>
    /// Copies all six circular settings, including the rotation and pivot flags.
    /// </summary>
    private static ArrayCircularRequest CloneArrayCircularRequest(ArrayCircularRequest request)
    {
        return new ArrayCircularRequest
        {
            Copies = request.Copies,
            Radius = request.Radius,
            StartAngleDegrees = request.StartAngleDegrees,
            SpanAngleDegrees = request.SpanAngleDegrees,
            RotateCopies = request.RotateCopies,
            UseGuidePivot = request.UseGuidePivot
        };
    }

    private static ArrayFillAreaRequest CloneArrayFillAreaRequest(ArrayFillAreaRequest request)
    {
        return new ArrayFillAreaRequest
        {
            GapX = request.GapX,
            GapY = request.GapY
        };
    }

    private static ArrayGridRequest CloneArrayGridRequest(ArrayGridRequest request)
    {
        return new ArrayGridRequest
        {
            Columns = request.Columns,
            Rows = request.Rows,
            GapX = request.GapX,
            GapY = request.GapY
        };
    }

    /// <summary>
    /// Tries the placements in this order: right, down, left, up by the selection size plus the
    /// gap, then a small diagonal shift by the gap. It returns the first one whose moved bounds
    /// stay fully inside the machine area. If none fits, it returns a zero vector, so the duplicate
    /// lands on the original.
    /// </summary>
    private Vector BuildSafeDuplicateOffset(Rect selectionBounds, double gap)
    {
        var (machineWidth, machineHeight) = GetConfiguredMachineArea();
        var candidates = new[]
        {
            new Vector(selectionBounds.Width + gap, 0),
            new Vector(0, selectionBounds.Height + gap),
            new Vector(-(selectionBounds.Width + gap), 0),
            new Vector(0, -(selectionBounds.Height + gap)),
            new Vector(gap, gap)
        };

        var usableRect = new Rect(0, 0, machineWidth, machineHeight);

        foreach (var candidate in candidates)
        {
            var movedRect = OffsetRect(selectionBounds, candidate);
            if (usableRect.Contains(movedRect))
            {
                return candidate;
            }
        }

        return new Vector(0, 0);
    }

    /// <summary>
    /// The three ordinal-keyed maps are created fresh for each call and passed to
    /// PrepareClonedWorkspaceItem for every item. Items cloned in one call therefore share one
    /// mapping, while each call, such as each grid cell, gets its own.
    /// </summary>
    private List<WorkspaceItem> CloneSelectedItemsWithOffset(IReadOnlyList<WorkspaceItem> selected, Vector offset)
    {
        var imageMaskMap = new Dictionary<string, string>(StringComparer.Ordinal);
        var algorithmMaskMap = new Dictionary<string, string>(StringComparer.Ordinal);
        var graphicToolMaskMap = new Dictionary<string, string>(StringComparer.Ordinal);
        var clones = new List<WorkspaceItem>(selected.Count);
        foreach (var item in selected)
        {
            var clone = item.Clone();
            PrepareClonedWorkspaceItem(clone, imageMaskMap, algorithmMaskMap, graphicToolMaskMap);
            MoveWorkspaceItem(clone, offset);
            clones.Add(clone);
        }

        // Runs after all clones exist. The clones list is in the same order as selected, so
        // references between items in the group can be remapped onto the new copies.
        RemapClonedImageMaskReferences(selected, clones);
        return clones;
    }

    /// <summary>
    /// Same preparation and remapping as the offset variant, with clones left at the originals'
    /// positions.
    /// </summary>
    private List<WorkspaceItem> CloneSelectedItemsWithoutOffset(IReadOnlyList<WorkspaceItem> selected)
    {
        var imageMaskMap = new Dictionary<string, string>(StringComparer.Ordinal);
        var algorithmMaskMap = new Dictionary<string, string>(StringComparer.Ordinal);
        var graphicToolMaskMap = new Dictionary<string, string>(StringComparer.Ordinal);
        var clones = new List<WorkspaceItem>(selected.Count);
        foreach (var item in selected)
        {
            var clone = item.Clone();
            PrepareClonedWorkspaceItem(clone, imageMaskMap, algorithmMaskMap, graphicToolMaskMap);
            clones.Add(clone);
        }

        RemapClonedImageMaskReferences(selected, clones);
        return clones;
    }

    /// <summary>
    /// Each clone is moved by the offset and then, for a rotation above 0.0001 in magnitude, turned
    /// by that amount on top of its own rotation. NormalizeDegrees keeps the sum in its range.
    /// Smaller rotations leave the clone's rotation unchanged.
    /// </summary>
    private List<WorkspaceItem> CloneSelectedItemsWithOffsetAndRotation(IReadOnlyList<WorkspaceItem> selected, Vector offset, double rotationDegrees)
    {
        var imageMaskMap = new Dictionary<string, string>(StringComparer.Ordinal);
        var algorithmMaskMap = new Dictionary<string, string>(StringComparer.Ordinal);
        var graphicToolMaskMap = new Dictionary<string, string>(StringComparer.Ordinal);
        var clones = new List<WorkspaceItem>(selected.Count);
        foreach (var item in selected)
        {
            var clone = item.Clone();
            PrepareClonedWorkspaceItem(clone, imageMaskMap, algorithmMaskMap, graphicToolMaskMap);
            MoveWorkspaceItem(clone, offset);
            if (Math.Abs(rotationDegrees) > 0.0001)
            {
                clone.RotationDegrees = NormalizeDegrees(clone.RotationDegrees + rotationDegrees);
            }
            clones.Add(clone);
        }

        RemapClonedImageMaskReferences(selected, clones);
        return clones;
    }

    /// <summary>
    /// New items beyond the hard limits are refused; beyond the soft limit the user confirms.
    /// </summary>
    private bool ConfirmArrayCreationBudget(string title, string operationLabel, int selectedCount, long copySlots)
    {
        // copySlots is the number of placements and selectedCount is the number of items cloned
        // per placement. Example: 3 items in a 4x5 grid give 3 * 19 = 57 new items. The hard
        // limits refuse an operation that exceeds the per-operation count or would push the
        // workspace total past its cap. Above the soft limit, the operation goes ahead only if the
        // user answers Yes.
        long created = Math.Max(0L, selectedCount) * copySlots;
        if (created > ArrayOperationHardCreatedItemLimit || _workspaceItems.Count + created > ArrayOperationHardWorkspaceItemLimit)
        {
            LocalizedMessageBox.Show(this, Loc.F("Il {0} creerebbe {1} oggetti: il limite è {2} per operazione e {3} nell'area di lavoro.", operationLabel, created, ArrayOperationHardCreatedItemLimit, ArrayOperationHardWorkspaceItemLimit), Loc.T(title), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        return created <= ArrayOperationSoftCreatedItemLimit
            || LocalizedMessageBox.Show(this, Loc.F("Il {0} creerà {1} oggetti. Continuare?", operationLabel, created), Loc.T(title), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }
}
