/*
 * Builds the modal dialog for a distance constraint between two workspace items, and the geometry
 * that moves one item to satisfy it. ShowDistanceConstraintPropertiesDialog resolves the
 * measurement's source and target items and shows ShowDistanceConstraintDialog with the stored
 * values. It then rejects cycles and conflicting CAD position relations, saves undo state, writes
 * the values back and calls ApplyDistanceConstraintPosition. That method measures along the
 * target's rotated local axis. It projects the target edge point and the source reference point
 * onto that axis and shifts the source's whole movement unit by the gap left to the requested
 * distance. The coordinate and direction helpers below it work on axis-aligned bounds, not rotated
 * geometry.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Mitania.Localization;

namespace Mitania;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns null when the user cancels or closes the window. It also returns null if the dialog
    /// ends any way other than through the apply handler, because only that handler fills result
    /// and sets DialogResult to true. Passing existingMeasurement switches the title and the apply
    /// button text to edit mode, and seeds the permanent checkbox.
    /// </summary>
    private MainWindow.DistanceConstraintDialogResult ShowDistanceConstraintDialog(
    MainWindow.WorkspaceItem source,
    MainWindow.WorkspaceItem target,
    MainWindow.DistanceConstraintTargetEdge edge,
    double initialDistance,
    int initialDirection,
    MainWindow.DistanceConstraintSourceReference initialReference,
    MainWindow.PinnedMeasurementAnnotation? existingMeasurement)
{
    // Left and Right edges measure along the horizontal axis, so the direction choices read
    // left/right; Top and Bottom give up/down wording.
    var isHorizontal = edge is MainWindow.DistanceConstraintTargetEdge.Left or MainWindow.DistanceConstraintTargetEdge.Right;
    var leftDirectionLabel = isHorizontal ? "Verso sinistra" : "Verso l'alto";
    var rightDirectionLabel = isHorizontal ? "Verso destra" : "Verso il basso";
    var dialog = new Window
    {
        Title = existingMeasurement == null
            ? Loc.T("Quota tra oggetti")
            : Loc.F("DistanceConstraint.EditTitle", $"Modifica quota #{existingMeasurement.Index}"),
        Owner = this,
        Width = 500,
        MinWidth = 420,
        SizeToContent = SizeToContent.Height,
        ResizeMode = ResizeMode.CanResizeWithGrip,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        Background = new SolidColorBrush(MainWindow.ColorFromHex("#FF1E2026")),
        Foreground = System.Windows.Media.Brushes.White,
        ShowInTaskbar = false
    };
    ResponsiveWindowSizing.AttachDialogBounds(dialog, 420, 390, 680, 640, 24);

    // Seven auto-height rows, filled in order: title, subtitle, distance, reference, direction,
    // permanent option, buttons.
    var root = new Grid { Margin = new Thickness(18) };
    root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

    var title = new TextBlock
    {
        Text = Loc.T("Posizionamento preciso tra due oggetti"),
        FontSize = 17,
        FontWeight = FontWeights.SemiBold,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 12)
    };
    Grid.SetRow(title, 0);
    root.Children.Add(title);

    var subtitle = new TextBlock
    {
        Text = Loc.F(
            "Dynamic.103",
            $"Oggetto da spostare: {GetWorkspaceItemDisplayName(source)}\nRiferimento: {GetWorkspaceItemDisplayName(target)} · {GetDistanceConstraintEdgeLabel(edge)}"),
        Foreground = new SolidColorBrush(MainWindow.ColorFromHex("#FFBEC7D2")),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 14)
    };
    Grid.SetRow(subtitle, 1);
    root.Children.Add(subtitle);

    var distanceRow = CreateDistanceConstraintDialogRow(
        "Distanza",
        out System.Windows.Controls.TextBox distanceBox);
    // Uses the invariant culture and up to three decimals, so 12.34567 shows as "12.346" and 5
    // shows as "5". The apply handler parses with the invariant-culture helper, so the value
    // round-trips.
    distanceBox.Text = initialDistance.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    Grid.SetRow(distanceRow, 2);
    root.Children.Add(distanceRow);

    var referenceRow = CreateDistanceConstraintDialogRow("Riferimento oggetto", out System.Windows.Controls.ComboBox referenceBox);
    referenceBox.Items.Add(new ComboBoxItem { Content = Loc.T("Centro"), Tag = DistanceConstraintSourceReference.Center });
    referenceBox.Items.Add(new ComboBoxItem { Content = Loc.T("Bordo più vicino"), Tag = DistanceConstraintSourceReference.NearestEdge });
    // Any reference other than NearestEdge selects index 0, which is Center.
    referenceBox.SelectedIndex = initialReference == DistanceConstraintSourceReference.NearestEdge ? 1 : 0;
    Grid.SetRow(referenceRow, 3);
    root.Children.Add(referenceRow);

    var directionRow = CreateDistanceConstraintDialogRow(
        "Direzione",
        out System.Windows.Controls.ComboBox directionBox);
    // The Tag holds the sign (-1 or 1) that the apply handler reads back. Item order must stay in
    // step with the index chosen below.
    directionBox.Items.Add(new ComboBoxItem { Content = leftDirectionLabel, Tag = -1 });
    directionBox.Items.Add(new ComboBoxItem { Content = rightDirectionLabel, Tag = 1 });
    // Zero and positive initial directions both select the +1 item, so a direction of 0 opens as
    // right/down.
    directionBox.SelectedIndex = initialDirection >= 0 ? 1 : 0;
    Grid.SetRow(directionRow, 4);
    root.Children.Add(directionRow);

    var permanentPanel = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
    var permanentCheck = new CheckBox
    {
        Content = Loc.T("Mantieni questa distanza come vincolo permanente"),
        IsChecked = existingMeasurement?.IsPermanentDistanceConstraint == true,
        Foreground = System.Windows.Media.Brushes.White,
        Margin = new Thickness(0, 0, 0, 8)
    };
    permanentPanel.Children.Add(permanentCheck);
    permanentPanel.Children.Add(new TextBlock
    {
        Text = Loc.T("Disattivato: l'oggetto viene posizionato una volta.\nAttivato: la distanza viene mantenuta anche dopo spostamenti o ridimensionamenti."),
        Foreground = new SolidColorBrush(MainWindow.ColorFromHex("#FFA0ABB8")),
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap
    });
    Grid.SetRow(permanentPanel, 5);
    root.Children.Add(permanentPanel);

    var buttonRow = new StackPanel
    {
        Orientation = System.Windows.Controls.Orientation.Horizontal,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        Margin = new Thickness(0, 18, 0, 0)
    };
    // IsCancel lets Escape or this button close the dialog with no result. IsDefault on apply
    // makes Enter run validation.
    var cancelButton = new System.Windows.Controls.Button { Content = Loc.T("Annulla"), MinWidth = 92, Height = 32, Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
    var applyButton = new System.Windows.Controls.Button { Content = existingMeasurement == null ? Loc.T("Applica") : Loc.T("Aggiorna"), MinWidth = 104, Height = 32, IsDefault = true };
    buttonRow.Children.Add(cancelButton);
    buttonRow.Children.Add(applyButton);
    Grid.SetRow(buttonRow, 6);
    root.Children.Add(buttonRow);

    // Captured by the click handler and read only after ShowDialog returns true.
    MainWindow.DistanceConstraintDialogResult? result = null;
    applyButton.Click += (_, _) =>
    {
        // Rejects unparsable text, NaN, infinities and negatives. Zero is allowed and places the
        // reference exactly on the target edge.
        if (!TryParseDoubleInvariant(distanceBox.Text, out var distance) ||
            !double.IsFinite(distance) ||
            distance < 0)
        {
            LocalizedMessageBox.Show(dialog,
                "Inserisci una distanza valida, maggiore o uguale a zero.",
                "Quota tra oggetti",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            // Keeps the dialog open and selects the bad text so the user can retype it at once.
            distanceBox.Focus();
            distanceBox.SelectAll();
            return;
        }

        // With no selection or an unexpected Tag, the direction falls back to +1; only a negative
        // Tag gives -1.
        var direction = directionBox.SelectedItem is ComboBoxItem selectedDirectionItem &&
            selectedDirectionItem.Tag is int selectedDirection && selectedDirection < 0
            ? -1
            : 1;
        // Falls back to Center when nothing usable is selected.
        var selectedReference = referenceBox.SelectedItem is ComboBoxItem selectedReferenceItem &&
            selectedReferenceItem.Tag is DistanceConstraintSourceReference resolvedReference
            ? resolvedReference
            : DistanceConstraintSourceReference.Center;

        result = new MainWindow.DistanceConstraintDialogResult
        {
            DistanceMm = distance,
            DirectionSign = direction,
            SourceReference = selectedReference,
            IsPermanent = permanentCheck.IsChecked == true
        };
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        dialog.DialogResult = true;
    };

    // Horizontal scrolling is disabled so wrapped text fits the window width; vertical scrolling
    // appears only if the content is taller than the window.
    dialog.Content = new ScrollViewer
    {
        Content = root,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
    };

    return dialog.ShowDialog() == true ? result : null;
}

/// <summary>
/// Parses a "#AARRGGBB" style string through WPF's ColorConverter and casts the boxed result to
/// Color.
/// </summary>
private static Color ColorFromHex(string hex) => (Color)ColorConverter.ConvertFromString(hex);

/// <summary>
/// Label-plus-editor row: the label is localized through Loc.T and sits in a fixed 155-pixel
/// column, and the editor takes the remaining width. This overload creates a TextBox; the one below
/// is identical except that it creates a ComboBox. The compiler picks between them by the out
/// parameter's type.
/// </summary>
private static Grid CreateDistanceConstraintDialogRow(
    string label,
    out System.Windows.Controls.TextBox textBox)
{
    var grid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(155) });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

    var text = new TextBlock
    {
        Text = Loc.T(label),
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        Foreground = new SolidColorBrush(MainWindow.ColorFromHex("#FFCDD4DE"))
    };

    textBox = new System.Windows.Controls.TextBox
    {
        Height = 30,
        VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
        Padding = new Thickness(7, 2, 7, 2)
    };

    Grid.SetColumn(text, 0);
    Grid.SetColumn(textBox, 1);
    grid.Children.Add(text);
    grid.Children.Add(textBox);
    return grid;
}

/// <summary>
/// ComboBox twin of the row builder above; callers add the items and set the selection.
/// </summary>
private static Grid CreateDistanceConstraintDialogRow(
    string label,
    out System.Windows.Controls.ComboBox comboBox)
{
    var grid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(155) });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

    var text = new TextBlock
    {
        Text = Loc.T(label),
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        Foreground = new SolidColorBrush(MainWindow.ColorFromHex("#FFCDD4DE"))
    };

    comboBox = new System.Windows.Controls.ComboBox
    {
        Height = 30,
        VerticalContentAlignment = System.Windows.VerticalAlignment.Center
    };

    Grid.SetColumn(text, 0);
    Grid.SetColumn(comboBox, 1);
    grid.Children.Add(text);
    grid.Children.Add(comboBox);
    return grid;
}


/// <summary>
/// Edits an existing distance-constraint measurement in place. It returns without changes if the
/// items can't be resolved, the user cancels or a validation check fails.
/// </summary>
private void ShowDistanceConstraintPropertiesDialog(MainWindow.PinnedMeasurementAnnotation measurement)
{
    // The Kind test repeats inside TryGetDistanceConstraintItems; any failure shows one warning
    // and stops.
    if (measurement.Kind != MainWindow.PinnedMeasurementKind.DistanceConstraint ||
        !TryGetDistanceConstraintItems(measurement, out var source, out var target))
    {
        LocalizedMessageBox.Show(this,
            "La quota non è più collegata a due oggetti validi.",
            "Quota tra oggetti",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return;
    }

    // The stored distance is clamped to zero or more before seeding the dialog, so a negative
    // stored value shows as 0.
    var result = ShowDistanceConstraintDialog(
        source,
        target,
        measurement.ConstraintTargetEdge,
        Math.Max(0, measurement.ConstraintDistanceMm),
        measurement.ConstraintDirectionSign,
        measurement.ConstraintSourceReference,
        measurement);
    if (result == null)
        return;

    // The cycle check runs only when a non-permanent measurement becomes permanent. An
    // already-permanent one skips it.
    if (result.IsPermanent &&
        !measurement.IsPermanentDistanceConstraint &&
        WouldCreateDistanceConstraintCycle(source.Id, target.Id, measurement))
    {
        LocalizedMessageBox.Show(this,
            "Questo vincolo creerebbe un collegamento circolare tra gli oggetti.",
            "Vincolo non valido",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return;
    }

    // This check runs for every permanent result, including measurements that were already
    // permanent. A source with a CAD position relation can therefore only keep a non-permanent
    // quota.
    if (result.IsPermanent && HasConstructionPositionRelation(source.Id))
    {
        LocalizedMessageBox.Show(this,
            "L'oggetto ha già una relazione CAD che governa la sua posizione.\n\nRimuovila prima oppure mantieni questa come quota semplice non permanente.",
            "Vincolo di posizione già presente",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return;
    }

    // Undo state is captured after every rejection path and before any mutation, so an undo
    // restores the pre-edit measurement and positions.
    SaveStateForUndo("ShowDistanceConstraintPropertiesDialog");

    if (result.IsPermanent)
    {
        // Passes the measurement being edited together with the source id and the axis of its
        // target edge.
        RemoveExistingPermanentConstraintOnAxis(
            source.Id,
            GetDistanceConstraintAxis(measurement.ConstraintTargetEdge),
            measurement);
    }

    // Values are normalized as they are stored: the distance is clamped to zero or more and the
    // direction becomes exactly -1 or 1.
    measurement.ConstraintDistanceMm = Math.Max(0, result.DistanceMm);
    measurement.ConstraintDirectionSign = result.DirectionSign < 0 ? -1 : 1;
    measurement.ConstraintSourceReference = result.SourceReference;
    measurement.IsPermanentDistanceConstraint = result.IsPermanent;

    // Moves the source first and then rebuilds the measurement's geometry; the redraw, inspector
    // and render refresh follow so they show the new positions.
    ApplyDistanceConstraintPosition(measurement);
    UpdateDistanceConstraintMeasurementGeometry(measurement);
    RedrawPinnedMeasurements();
    RefreshSelectionVisuals();
    UpdateInspector();
    QueueSkiaWorkspaceRenderRefresh();
    UpdateStatus(Loc.F("FinalDynamic.080", $"Quota #{measurement.Index} aggiornata."));
}

/// <summary>
/// Left and Right map to Horizontal; Top, Bottom and any other value map to Vertical.
/// </summary>
private static MainWindow.DistanceConstraintAxis GetDistanceConstraintAxis(MainWindow.DistanceConstraintTargetEdge edge)
{
    return edge is MainWindow.DistanceConstraintTargetEdge.Left or MainWindow.DistanceConstraintTargetEdge.Right
        ? MainWindow.DistanceConstraintAxis.Horizontal
        : MainWindow.DistanceConstraintAxis.Vertical;
}

/// <summary>
/// Unknown edge values get the generic "lato" label instead of throwing.
/// </summary>
private static string GetDistanceConstraintEdgeLabel(MainWindow.DistanceConstraintTargetEdge edge)
{
    return edge switch
    {
        MainWindow.DistanceConstraintTargetEdge.Left => "lato sinistro",
        MainWindow.DistanceConstraintTargetEdge.Right => "lato destro",
        MainWindow.DistanceConstraintTargetEdge.Top => "lato superiore",
        MainWindow.DistanceConstraintTargetEdge.Bottom => "lato inferiore",
        _ => "lato"
    };
}

/// <summary>
/// Only NearestEdge gets its own label; every other value is labeled as center.
/// </summary>
private static string GetDistanceConstraintReferenceLabel(MainWindow.DistanceConstraintSourceReference reference)
{
    return reference == MainWindow.DistanceConstraintSourceReference.NearestEdge
        ? "bordo vicino"
        : "centro";
}

/// <summary>
/// Reads the edge from axis-aligned bounds and ignores rotation. Unknown edges fall back to Left.
/// </summary>
private static double GetDistanceConstraintTargetCoordinate(System.Windows.Rect targetBounds, MainWindow.DistanceConstraintTargetEdge edge)
{
    return edge switch
    {
        MainWindow.DistanceConstraintTargetEdge.Left => targetBounds.Left,
        MainWindow.DistanceConstraintTargetEdge.Right => targetBounds.Right,
        MainWindow.DistanceConstraintTargetEdge.Top => targetBounds.Top,
        MainWindow.DistanceConstraintTargetEdge.Bottom => targetBounds.Bottom,
        _ => targetBounds.Left
    };
}

/// <summary>
/// Compares the source's center with the target coordinate on the edge's axis. For example, a
/// source with Left 10 and Width 20 has center 20; against a target coordinate of 50 this returns
/// -1. Equal coordinates return 1.
/// </summary>
private static int GetDefaultDistanceConstraintDirection(
    System.Windows.Rect sourceBounds,
    double targetCoordinate,
    MainWindow.DistanceConstraintTargetEdge edge)
{
    var isHorizontal = edge is MainWindow.DistanceConstraintTargetEdge.Left or MainWindow.DistanceConstraintTargetEdge.Right;
    var sourceCoordinate = isHorizontal
        ? sourceBounds.Left + sourceBounds.Width / 2d
        : sourceBounds.Top + sourceBounds.Height / 2d;
    return sourceCoordinate < targetCoordinate ? -1 : 1;
}

/// <summary>
/// Axis-aligned version of the source reference. Center returns the midpoint on the edge's axis.
/// NearestEdge returns the side facing back toward the target: with direction +1 the source lies
/// after the target, so its Left or Top is used, and with -1 its Right or Bottom.
/// </summary>
private static double GetDistanceConstraintSourceCoordinate(
    System.Windows.Rect sourceBounds,
    MainWindow.DistanceConstraintTargetEdge edge,
    MainWindow.DistanceConstraintSourceReference reference,
    int directionSign)
{
    var isHorizontal = edge is MainWindow.DistanceConstraintTargetEdge.Left or MainWindow.DistanceConstraintTargetEdge.Right;
    if (reference == MainWindow.DistanceConstraintSourceReference.Center)
    {
        return isHorizontal
            ? sourceBounds.Left + sourceBounds.Width / 2d
            : sourceBounds.Top + sourceBounds.Height / 2d;
    }

    if (isHorizontal)
        return directionSign >= 0 ? sourceBounds.Left : sourceBounds.Right;

    return directionSign >= 0 ? sourceBounds.Top : sourceBounds.Bottom;
}

/// <summary>
/// Resolves both items by ordinal id match, taking the first match. It fails for other measurement
/// kinds, blank ids, a missing item, or a source and target that are the same object.
/// </summary>
private bool TryGetDistanceConstraintItems(
    MainWindow.PinnedMeasurementAnnotation measurement,
    out MainWindow.WorkspaceItem source,
    out MainWindow.WorkspaceItem target)
{
    // The outs are assigned up front because every path, including the early false return, must
    // set them; on false they may be null.
    source = null!;
    target = null!;
    if (measurement.Kind != MainWindow.PinnedMeasurementKind.DistanceConstraint ||
        string.IsNullOrWhiteSpace(measurement.ConstraintSourceItemId) ||
        string.IsNullOrWhiteSpace(measurement.ConstraintTargetItemId))
    {
        return false;
    }

    source = _workspaceItems.FirstOrDefault(item =>
        string.Equals(item.Id, measurement.ConstraintSourceItemId, StringComparison.Ordinal));
    target = _workspaceItems.FirstOrDefault(item =>
        string.Equals(item.Id, measurement.ConstraintTargetItemId, StringComparison.Ordinal));
    // On false, one of the outs may still hold a found item, so callers must use them only when
    // this returns true.
    return source != null && target != null && !ReferenceEquals(source, target);
}

/// <summary>
/// Dot product of the point with the axis. It measures distance along the axis only when the axis
/// has unit length, which holds for the cos/sin vectors built below.
/// </summary>
private static double ProjectPointOnAxis(System.Windows.Point point, System.Windows.Vector axis)
{
    return point.X * axis.X + point.Y * axis.Y;
}

/// <summary>
/// Same dot product as ProjectPointOnAxis, but for a displacement, so the result does not depend on
/// the origin.
/// </summary>
private static double ProjectVectorOnAxis(System.Windows.Vector vector, System.Windows.Vector axis)
{
    return vector.X * axis.X + vector.Y * axis.Y;
}

private static System.Windows.Vector ScaleVector(System.Windows.Vector vector, double scale)
{
    return new System.Windows.Vector(vector.X * scale, vector.Y * scale);
}

/// <summary>
/// Turns the target's rotation into unit local axes. At 90°, localX is (0, 1) and localY is (-1,
/// 0). Horizontal edges measure along localX, vertical edges along localY.
/// </summary>
private static System.Windows.Vector GetDistanceConstraintAxisVector(
    MainWindow.WorkspaceItem target,
    MainWindow.DistanceConstraintTargetEdge edge)
{
    var radians = target.RotationDegrees * Math.PI / 180d;
    var localX = new System.Windows.Vector(Math.Cos(radians), Math.Sin(radians));
    var localY = new System.Windows.Vector(-Math.Sin(radians), Math.Cos(radians));
    return GetDistanceConstraintAxis(edge) == DistanceConstraintAxis.Horizontal ? localX : localY;
}

/// <summary>
/// Rotates the axis a quarter turn with (-y, x), so an axis of (1, 0) gives a tangent of (0, 1)
/// running along the target edge.
/// </summary>
private static System.Windows.Vector GetDistanceConstraintTangentVector(
    MainWindow.WorkspaceItem target,
    MainWindow.DistanceConstraintTargetEdge edge)
{
    var axis = GetDistanceConstraintAxisVector(target, edge);
    return new System.Windows.Vector(-axis.Y, axis.X);
}

/// <summary>
/// Steps from the target's rotation center along the axis by half the unrotated width or height.
/// For example, with a width of 100, the Right edge point is center + axis * 50 and the Left edge
/// point is center - axis * 50.
/// </summary>
private System.Windows.Point GetDistanceConstraintTargetEdgePoint(
    MainWindow.WorkspaceItem target,
    MainWindow.DistanceConstraintTargetEdge edge)
{
    var bounds = GetRawItemBounds(target);
    var center = GetItemRotationCenter(target);
    var axis = GetDistanceConstraintAxisVector(target, edge);
    var halfDistance = GetDistanceConstraintAxis(edge) == DistanceConstraintAxis.Horizontal
        ? bounds.Width / 2d
        : bounds.Height / 2d;
    var signedSide = edge is MainWindow.DistanceConstraintTargetEdge.Left or MainWindow.DistanceConstraintTargetEdge.Top
        ? -1d
        : 1d;
    return center + ScaleVector(axis, signedSide * halfDistance);
}

/// <summary>
/// Returns a point on the axis line through the source's rotation center, not a corner. For
/// NearestEdge it offsets the center to the rotated source's extreme projection on the axis.
/// </summary>
private System.Windows.Point GetDistanceConstraintSourceReferencePoint(
    MainWindow.WorkspaceItem source,
    System.Windows.Vector axis,
    MainWindow.DistanceConstraintSourceReference reference,
    int directionSign)
{
    var center = GetItemRotationCenter(source);
    if (reference == MainWindow.DistanceConstraintSourceReference.Center)
        return center;

    var bounds = GetRawItemBounds(source);
    // The four raw-bounds corners, rotated about the same center used for the Center reference, so
    // the extent matches the item as drawn.
    var corners = new[]
    {
        new System.Windows.Point(bounds.Left, bounds.Top),
        new System.Windows.Point(bounds.Right, bounds.Top),
        new System.Windows.Point(bounds.Right, bounds.Bottom),
        new System.Windows.Point(bounds.Left, bounds.Bottom)
    }.Select(point => RotatePoint(point, center, source.RotationDegrees)).ToArray();

    var projections = corners.Select(point => ProjectPointOnAxis(point, axis)).ToArray();
    // Direction -1 places the source before the target, so its facing side is the maximum
    // projection; direction 0 or 1 uses the minimum. For example, an unrotated box spanning x 0 to
    // 40 on axis (1, 0) gives 40 for -1 and 0 for +1.
    var selectedProjection = directionSign < 0 ? projections.Max() : projections.Min();
    var centerProjection = ProjectPointOnAxis(center, axis);
    // Only the offset along the axis is kept, so the returned point stays on the axis line through
    // the center whatever the box's width across the axis.
    return center + ScaleVector(axis, selectedProjection - centerProjection);
}

/// <summary>
/// Returns true only when the items actually moved. A zero or non-finite correction still rebuilds
/// the measurement geometry but returns false.
/// </summary>
private bool ApplyDistanceConstraintPosition(MainWindow.PinnedMeasurementAnnotation measurement)
{
    if (!TryGetDistanceConstraintItems(measurement, out var source, out var target))
        return false;

    var movementUnit = GetDistanceConstraintMovementUnit(source);
    // Refuses to move when the unit is empty or any member is locked. It also refuses when the
    // unit contains the target, because shifting the target along with the source would move the
    // reference edge too.
    if (movementUnit.Count == 0 ||
        movementUnit.Any(IsItemLocked) ||
        movementUnit.Contains(target))
    {
        return false;
    }

    var directionSign = measurement.ConstraintDirectionSign < 0 ? -1 : 1;
    var axis = GetDistanceConstraintAxisVector(target, measurement.ConstraintTargetEdge);
    var targetPoint = GetDistanceConstraintTargetEdgePoint(target, measurement.ConstraintTargetEdge);
    var sourcePoint = GetDistanceConstraintSourceReferencePoint(
        source,
        axis,
        measurement.ConstraintSourceReference,
        directionSign);

    var targetProjection = ProjectPointOnAxis(targetPoint, axis);
    var sourceProjection = ProjectPointOnAxis(sourcePoint, axis);
    // Target position plus the signed distance gives where the source reference should land. For
    // example, a target projection of 100, distance 30, sign +1 and source projection 120 give a
    // delta of +10.
    var requestedDelta = targetProjection + directionSign * Math.Max(0, measurement.ConstraintDistanceMm) - sourceProjection;
    // Corrections of 1e-6 or less count as already satisfied; NaN or infinity from bad geometry is
    // also skipped.
    if (!double.IsFinite(requestedDelta) || Math.Abs(requestedDelta) <= 1e-6)
    {
        UpdateDistanceConstraintMeasurementGeometry(measurement);
        return false;
    }

    // Turns the scalar correction back into a 2D offset along the rotated axis. Every item in the
    // unit gets the same shift, so their relative layout is kept.
    var delta = ScaleVector(axis, requestedDelta);
    foreach (var item in movementUnit)
    {
        item.X += delta.X;
        item.Y += delta.Y;
    }

    // Raises the flag only while the visuals update and restores the saved value in finally, so a
    // nested call leaves an outer true intact and an exception doesn't leave the flag stuck.
    var previousApplying = _applyingDistanceConstraints;
    _applyingDistanceConstraints = true;
    try
    {
        foreach (var item in movementUnit)
            ApplyItemToVisual(item);
    }
    finally
    {
        _applyingDistanceConstraints = previousApplying;
    }

    UpdateDistanceConstraintMeasurementGeometry(measurement);
    return true;
}
}
