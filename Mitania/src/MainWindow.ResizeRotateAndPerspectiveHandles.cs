/*
 * Handles the start and live updates of three pointer gestures on the selected workspace items:
 * axis-aligned or oriented resize, rotation by drag or typed angle, and a corner perspective warp
 * of a rectangle. BeginResize and BeginRotate capture start snapshots, bounds, centers and angles
 * in shared fields and take the mouse capture. The Apply methods then recompute item geometry from
 * those start values rather than from the previous frame. While rotating, Tab switches to
 * typed-angle entry, which owns the keyboard until Enter commits it. A corner perspective drag
 * first turns a plain rectangle into a four-point closed polyline, which is then warped bilinearly
 * toward the dragged corner.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

using OpenCvSharp.ML;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using Mitania.Localization;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfPath = System.Windows.Shapes.Path;
using WpfPointCollection = System.Windows.Media.PointCollection;
using WpfCanvas = System.Windows.Controls.Canvas;
using WpfImage = System.Windows.Controls.Image;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMenu = System.Windows.Controls.Menu;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfCursors = System.Windows.Input.Cursors;
using WpfKeyboard = System.Windows.Input.Keyboard;
using WpfKey = System.Windows.Input.Key;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfModifierKeys = System.Windows.Input.ModifierKeys;
using WpfMouse = System.Windows.Input.Mouse;
using WpfCursor = System.Windows.Input.Cursor;
using WpfSize = System.Windows.Size;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfMediaGeometry = System.Windows.Media.Geometry;
using WpfPenLineCap = System.Windows.Media.PenLineCap;
using WpfPenLineJoin = System.Windows.Media.PenLineJoin;
using WpfStretch = System.Windows.Media.Stretch;
using WpfColors = System.Windows.Media.Colors;
using WpfPixelFormat = System.Windows.Media.PixelFormat;
using WpfPixelFormats = System.Windows.Media.PixelFormats;
using WpfBitmapSource = System.Windows.Media.Imaging.BitmapSource;
using WpfWriteableBitmap = System.Windows.Media.Imaging.WriteableBitmap;
using WpfBinding = System.Windows.Data.Binding;
using WpfBindingMode = System.Windows.Data.BindingMode;
using WpfPropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;
using WpfFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WpfProgressBar = System.Windows.Controls.ProgressBar;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using WpfTextInputEventArgs = System.Windows.Input.TextCompositionEventArgs;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfRichTextBox = System.Windows.Controls.RichTextBox;
using WpfFlowDocument = System.Windows.Documents.FlowDocument;
using WpfParagraph = System.Windows.Documents.Paragraph;
using WpfTableRow = System.Windows.Documents.TableRow;
using WpfDocumentRun = System.Windows.Documents.Run;
using WpfLineBreak = System.Windows.Documents.LineBreak;
using WpfInlineUIContainer = System.Windows.Documents.InlineUIContainer;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Records every start value that later resize updates measure against. A corner-perspective
    /// drag may replace the selected rectangle with a polyline partway through setup.
    /// </summary>
    private void BeginResize(ResizeHandleKind handle, Point canvasPoint, ResizeAnchorMode anchorMode = ResizeAnchorMode.OppositeHandle)
    {
        // With no primary selection there is nothing to resize and no state is touched.
        if (_selectedItem is null)
        {
            return;
        }

        // Drops any queued resize before the new start state is captured.
        CancelQueuedResize();

        // Locked items are left out here, so the counts, snapshots and snap-ignore set below
        // describe only items that will actually change.
        var selectedUnlockedItems = GetSelectedItems().Where(item => !IsItemLocked(item)).ToList();
        // A corner-perspective drag never uses the complex group preview. Its undo state is
        // therefore always saved at this point, before the rectangle is replaced further down.
        bool useComplexGroupPreview = anchorMode != ResizeAnchorMode.CornerPerspective && ShouldUseComplexGroupResizePreview(selectedUnlockedItems);
        if (!useComplexGroupPreview)
        {
            SaveStateForUndo("BeginResize");
        }
        // From here on, resize updates read these fields in place of the method arguments.
        _interactionMode = WorkspaceInteractionMode.Resize;
        _activeResizeHandle = handle;
        _activeResizeAnchorMode = anchorMode;
        // Stored as a set of the items being resized, keyed by reference, for the snapping step.
        _activeResizeSnapIgnoredItems = selectedUnlockedItems.ToHashSet();
        // This must follow the assignment of _activeResizeHandle, because the preparation checks
        // for a corner handle. It may swap _selectedItem for a new polyline or fall back to
        // OppositeHandle mode.
        if (anchorMode == ResizeAnchorMode.CornerPerspective)
        {
            PrepareSelectedItemForCornerPerspectiveWarp();
        }
        // An item counts as waved if it is text or a rectangle with a curve amount beyond 0.001,
        // or if it has a visible text wave.
        bool selectedTextIsWaved = ((_selectedItem.Kind == WorkspaceItemKind.Text || _selectedItem.Kind == WorkspaceItemKind.Rectangle)
            && Math.Abs(_selectedItem.TextCurveAmount) > 0.001) || HasVisibleTextWave(_selectedItem);
        // Oriented resize is used only for one unlocked item that is also the primary selection.
        // The item must not be a line, must be rotated by more than 0.01° or be waved, and must
        // not be a circle whose bounds stay the same under rotation.
        _useOrientedSingleItemResize = anchorMode != ResizeAnchorMode.CornerPerspective && selectedUnlockedItems.Count == 1
            && ReferenceEquals(selectedUnlockedItems[0], _selectedItem)
            && _selectedItem.Kind != WorkspaceItemKind.Line
            && (Math.Abs(_selectedItem.RotationDegrees) > 0.01 || selectedTextIsWaved)
            && !IsRotationInvariantCircleBounds(_selectedItem, GetRawItemBounds(_selectedItem));
        // Waved text uses its curve reference bounds so that the wave does not inflate the start
        // size.
        _orientedResizeStartRawBounds = _useOrientedSingleItemResize
            ? (selectedTextIsWaved ? GetTextCurveReferenceBounds(_selectedItem) : GetRawItemBounds(_selectedItem))
            : Rect.Empty;
        // Center of the raw start bounds; for example, bounds at (10, 20) sized 40 by 60 give (30,
        // 50).
        _orientedResizeStartCenter = _useOrientedSingleItemResize
            ? new Point(_orientedResizeStartRawBounds.Left + _orientedResizeStartRawBounds.Width / 2.0, _orientedResizeStartRawBounds.Top + _orientedResizeStartRawBounds.Height / 2.0)
            : new Point();
        _orientedResizeStartRotationDegrees = _useOrientedSingleItemResize ? _selectedItem.RotationDegrees : 0.0;
        // Kept for any single-item resize, oriented or not, as long as the only unlocked item is
        // the primary one.
        _singleItemResizeStartSnapshot = selectedUnlockedItems.Count == 1 && ReferenceEquals(selectedUnlockedItems[0], _selectedItem)
            ? new SelectionResizeSnapshot(_selectedItem, true)
            : null;
        _orientedResizeStartSnapshot = _useOrientedSingleItemResize ? _singleItemResizeStartSnapshot : null;
        var orientedResizeStartVisibleBounds = _useOrientedSingleItemResize ? GetItemBounds(_selectedItem) : Rect.Empty;
        // Vector from the grab point to the handle on the visible bounds, so the pointer's
        // distance from the handle at grab time is recorded.
        _axisAlignedResizePointerOffset = _useOrientedSingleItemResize
            ? GetBoundsResizeHandlePoint(orientedResizeStartVisibleBounds, handle) - canvasPoint
            : new Vector();
        // Per-item snapshots exist only for groups. The flag passed in is false when the complex
        // preview is active.
        _resizeStartSelectionSnapshots = selectedUnlockedItems.Count > 1
            ? selectedUnlockedItems.Select(item => new SelectionResizeSnapshot(item, !useComplexGroupPreview)).ToList()
            : new List<SelectionResizeSnapshot>();
        // Boolean compound members are looked up only when this is not a group resize.
        IReadOnlyList<WorkspaceItem> compoundItems = _resizeStartSelectionSnapshots.Count <= 1
            ? GetBooleanCompoundItems(_selectedItem)
            : Array.Empty<WorkspaceItem>();
        // A compound is tracked only if it has more than one member. Only polylines with at least
        // two points are snapshotted.
        _resizeStartCompoundPolylineSnapshots = compoundItems.Count > 1
            ? compoundItems
                .Where(item => item.Kind == WorkspaceItemKind.Polyline && item.PolylinePoints.Count >= 2)
                .Select(item => new CompoundResizeSnapshot(item))
                .ToList()
            : new List<CompoundResizeSnapshot>();
        // Start bounds are chosen in this order: oriented visible bounds, then selection bounds
        // for a group, then the compound's bounds, then adorner bounds for a polyline, and
        // otherwise the item's own bounds.
        _resizeStartBounds = _useOrientedSingleItemResize
            ? orientedResizeStartVisibleBounds
            : _resizeStartSelectionSnapshots.Count > 1
                ? GetSelectionBounds()
                : _resizeStartCompoundPolylineSnapshots.Count > 1
                    ? GetCompoundResizeBounds(_resizeStartCompoundPolylineSnapshots)
                    : _selectedItem.Kind == WorkspaceItemKind.Polyline
                        ? GetSelectionAdornerBounds()
                        : GetItemBounds(_selectedItem);
        // Absolute polyline points at the start. The corner perspective warp needs at least three
        // of them, which a converted rectangle provides.
        _resizeStartPolylinePoints = _selectedItem.Kind == WorkspaceItemKind.Polyline
            ? GetAbsolutePolylinePoints(_selectedItem)
            : new List<Point>();
        // Capturing the mouse keeps move and up events arriving at the canvas even when the
        // pointer leaves it mid-drag.
        WorkspaceCanvas.CaptureMouse();
        UpdateWorkspaceInteractionPerformanceMode();
        // The complex preview replaces the usual Skia snapshot refresh for heavy group resizes.
        if (useComplexGroupPreview)
        {
            BeginComplexGroupResizePreview(selectedUnlockedItems);
        }
        else
        {
            RefreshSkiaWorkspaceRenderSnapshot();
        }
        UpdateCursorForHandle(handle);
    }

    /// <summary>
    /// Typed-angle entry applies only during a rotate gesture with a primary selection.
    /// </summary>
    private bool IsRotationNumericInputContext()
    {
        return _interactionMode == WorkspaceInteractionMode.Rotate && _selectedItem is not null;
    }

    /// <summary>
    /// Clears the typed buffer and both angles so a new rotation never inherits values from an
    /// earlier one.
    /// </summary>
    private void ResetRotationNumericInputState()
    {
        _rotationNumericInputActive = false;
        _rotationNumericInputBuffer = string.Empty;
        _rotationCurrentAngleDegrees = 0.0;
        _rotationNumericFallbackAngleDegrees = 0.0;
    }

    /// <summary>
    /// Returns true when the key was consumed by rotation input. Tab is always consumed during a
    /// rotation. Once entry is active, every key is marked handled, recognized or not, so none of
    /// them route further.
    /// </summary>
    private bool TryHandleRotationNumericInputKey(KeyEventArgs e)
    {
        if (!IsRotationNumericInputContext())
        {
            return false;
        }

        // Tab activates entry and, if it is already active, only refreshes the guide and status
        // without clearing the buffer.
        if (e.Key == WpfKey.Tab)
        {
            ActivateRotationNumericInput();
            e.Handled = true;
            return true;
        }

        if (!_rotationNumericInputActive)
        {
            return false;
        }

        if (e.Key == WpfKey.Enter)
        {
            // An invalid buffer, such as "-" alone, keeps entry active so the user can keep
            // typing.
            if (!TryParseRotationNumericAngle(_rotationNumericInputBuffer, out double angleDegrees))
            {
                UpdateStatus("Rotazione: inserisci un angolo valido, per esempio 45, -30 oppure 22,5.");
                RefreshRotationNumericMeasurementGuide();
                e.Handled = true;
                return true;
            }

            // The group flag must be read before completion, because CompleteRotationNumericInput
            // clears the snapshot list.
            bool groupRotation = _rotationStartSelectionSnapshots.Count > 1;
            ApplyRotationFromNumericInput(angleDegrees);
            CompleteRotationNumericInput(angleDegrees, groupRotation);
            e.Handled = true;
            return true;
        }

        if (e.Key == WpfKey.Back)
        {
            // Backspace on an empty buffer is a no-op. The preview then falls back to the angle
            // saved on activation.
            if (_rotationNumericInputBuffer.Length > 0)
            {
                _rotationNumericInputBuffer = _rotationNumericInputBuffer[..^1];
            }

            UpdateRotationNumericPreview();
            RefreshRotationNumericMeasurementGuide();
            e.Handled = true;
            return true;
        }

        // Any key pressed together with a modifier is swallowed without editing the buffer.
        if (WpfKeyboard.Modifiers != WpfModifierKeys.None)
        {
            e.Handled = true;
            return true;
        }

        if (TryGetRotationNumericCharacter(e.Key, out char numericCharacter))
        {
            AppendRotationNumericCharacter(numericCharacter);
            UpdateRotationNumericPreview();
            RefreshRotationNumericMeasurementGuide();
            e.Handled = true;
            return true;
        }

        e.Handled = true;
        return true;
    }

    /// <summary>
    /// The angle shown when Tab is first pressed becomes the fallback that an empty buffer
    /// previews.
    /// </summary>
    private void ActivateRotationNumericInput()
    {
        if (!_rotationNumericInputActive)
        {
            _rotationNumericInputActive = true;
            _rotationNumericInputBuffer = string.Empty;
            _rotationNumericFallbackAngleDegrees = _rotationCurrentAngleDegrees;
            // Capture is released so the pointer no longer drives the angle while the user types.
            WorkspaceCanvas.ReleaseMouseCapture();
            WpfMouse.OverrideCursor = WpfCursors.IBeam;
        }

        RefreshRotationNumericMeasurementGuide();
        UpdateStatus("Rotazione: digita l'angolo e premi INVIO. Valori negativi ruotano nel verso opposto.");
    }

    /// <summary>
    /// Maps a key to the character it adds to the buffer. This relies on D0–D9 and NumPad0–NumPad9
    /// being contiguous in the Key enum; for example, D7 gives '0' + 7 = '7'.
    /// </summary>
    private static bool TryGetRotationNumericCharacter(WpfKey key, out char character)
    {
        character = '\0';

        if (key >= WpfKey.D0 && key <= WpfKey.D9)
        {
            character = (char)('0' + (key - WpfKey.D0));
            return true;
        }

        if (key >= WpfKey.NumPad0 && key <= WpfKey.NumPad9)
        {
            character = (char)('0' + (key - WpfKey.NumPad0));
            return true;
        }

        if (key == WpfKey.OemComma)
        {
            character = ',';
            return true;
        }

        if (key == WpfKey.OemPeriod || key == WpfKey.Decimal)
        {
            character = '.';
            return true;
        }

        if (key == WpfKey.OemMinus || key == WpfKey.Subtract)
        {
            character = '-';
            return true;
        }

        return false;
    }

    /// <summary>
    /// Keeps the buffer a plausible signed decimal and caps it at 16 characters.
    /// </summary>
    private void AppendRotationNumericCharacter(char character)
    {
        if (_rotationNumericInputBuffer.Length >= 16)
        {
            return;
        }

        // A minus sign is accepted only as the first character; later ones are dropped.
        if (character == '-')
        {
            if (_rotationNumericInputBuffer.Length == 0)
            {
                _rotationNumericInputBuffer = "-";
            }

            return;
        }

        // Only one separator is allowed, whether comma or period. A leading one gets a zero first,
        // so "-" followed by "," becomes "-0,".
        if (character == ',' || character == '.')
        {
            if (_rotationNumericInputBuffer.Contains('.') || _rotationNumericInputBuffer.Contains(','))
            {
                return;
            }

            if (_rotationNumericInputBuffer.Length == 0 || _rotationNumericInputBuffer == "-")
            {
                _rotationNumericInputBuffer += "0";
            }
        }

        _rotationNumericInputBuffer += character;
    }

    /// <summary>
    /// Comma and period are both accepted by turning commas into periods before an
    /// invariant-culture parse, so "22,5" gives 22.5. NaN and infinite results are rejected.
    /// </summary>
    private static bool TryParseRotationNumericAngle(string input, out double angleDegrees)
    {
        string normalized = input.Trim().Replace(',', '.');
        return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out angleDegrees)
            && !double.IsNaN(angleDegrees)
            && !double.IsInfinity(angleDegrees);
    }

    /// <summary>
    /// A parsable buffer previews its value. An empty buffer previews the fallback angle. An
    /// unparsable partial entry leaves the last preview as it is.
    /// </summary>
    private void UpdateRotationNumericPreview()
    {
        if (!_rotationNumericInputActive)
        {
            return;
        }

        if (TryParseRotationNumericAngle(_rotationNumericInputBuffer, out double angleDegrees))
        {
            ApplyRotationFromNumericInput(angleDegrees);
        }
        else if (string.IsNullOrWhiteSpace(_rotationNumericInputBuffer))
        {
            ApplyRotationFromNumericInput(_rotationNumericFallbackAngleDegrees);
        }
    }

    private void RefreshRotationNumericMeasurementGuide()
    {
        if (!IsRotationNumericInputContext() || _selectedItem is null)
        {
            return;
        }

        // Group rotations measure against the whole selection, and single items against their own
        // bounds.
        Rect measurementBounds = _rotationStartSelectionSnapshots.Count > 1
            ? GetSelectionBounds()
            : GetItemBounds(_selectedItem);
        ShowRotationCadMeasurementGuide(measurementBounds, _rotationCenterCanvasPoint, _rotationCurrentAngleDegrees, false);
    }

    /// <summary>
    /// For a group, the angle is a delta added to each item's start rotation. For a single item, it
    /// is the absolute rotation after normalization.
    /// </summary>
    private void ApplyRotationFromNumericInput(double angleDegrees)
    {
        if (_selectedItem is null)
        {
            return;
        }

        if (_rotationStartSelectionSnapshots.Count > 1)
        {
            double groupAngleDegrees = angleDegrees;
            // The flag is forced on while items move and restored in finally, so an exception
            // cannot leave it set.
            bool previousApplyingDistanceConstraints = _applyingDistanceConstraints;
            _applyingDistanceConstraints = true;
            try
            {
                foreach (SelectionRotationSnapshot snapshot in _rotationStartSelectionSnapshots)
                {
                    // Each item's center is rotated about the shared pivot, and X and Y shift by
                    // that center's displacement. For example, a center at (10, 0) rotated 90°
                    // about (0, 0) moves to (0, 10), so the item shifts by (-10, 10).
                    Vector centerOffset = RotatePoint(snapshot.Center, _rotationCenterCanvasPoint, groupAngleDegrees) - snapshot.Center;
                    snapshot.Item.X = snapshot.X + centerOffset.X;
                    snapshot.Item.Y = snapshot.Y + centerOffset.Y;
                    snapshot.Item.RotationDegrees = NormalizeDegrees(snapshot.RotationDegrees + groupAngleDegrees);
                    ApplyItemToVisual(snapshot.Item, false, false);
                }
            }
            finally
            {
                _applyingDistanceConstraints = previousApplyingDistanceConstraints;
            }

            UpdateDistanceConstraintMeasurementsForChangedItems(_rotationStartSelectionSnapshots.Select(snapshot => snapshot.Item), true, true);
            _rotationCurrentAngleDegrees = groupAngleDegrees;
        }
        else
        {
            double normalizedAngle = NormalizeDegrees(angleDegrees);
            _selectedItem.RotationDegrees = normalizedAngle;
            ApplyItemToVisual(_selectedItem, true, true);
            _rotationCurrentAngleDegrees = normalizedAngle;
        }

        RefreshSelectionVisuals();
        UpdateInspector();
    }

    /// <summary>
    /// Ends the rotate gesture: clears typed-entry and snapshot state, releases capture and the
    /// cursor override, and refreshes the dependent views.
    /// </summary>
    private void CompleteRotationNumericInput(double enteredAngleDegrees, bool groupRotation)
    {
        CommitConstructionReferenceEditsAfterInteraction(WorkspaceInteractionMode.Rotate);
        _rotationNumericInputActive = false;
        _rotationNumericInputBuffer = string.Empty;
        _interactionMode = WorkspaceInteractionMode.None;
        _rotationStartSelectionSnapshots.Clear();
        WorkspaceCanvas.ReleaseMouseCapture();
        WpfMouse.OverrideCursor = null;
        HideSnapCadGuide();
        RefreshSelectionVisuals();
        UpdateInspector();
        RefreshLaserPreviewDiagnostics(null);
        RefreshCamPreviewOverlayFromCurrentWorkspace();
        QueueSkiaWorkspaceRenderRefresh();
        FocusWorkspaceForImmediateKeyboardNudge();

        // The status shows the raw entered delta for groups, and the normalized absolute angle for
        // a single item.
        string angleText = groupRotation
            ? enteredAngleDegrees.ToString("0.###", CultureInfo.CurrentCulture)
            : NormalizeDegrees(enteredAngleDegrees).ToString("0.###", CultureInfo.CurrentCulture);
        UpdateStatus(groupRotation ? Loc.F("FinalDynamic.047", $"Rotazione gruppo di {angleText}° applicata.") : $"Rotazione impostata a {angleText}°.");
    }

    /// <summary>
    /// Sets up a drag rotation whose angle is always measured as the pointer's angle relative to
    /// where the drag started.
    /// </summary>
    private void BeginRotate(Point canvasPoint)
    {
        if (_selectedItem is null)
        {
            return;
        }

        ResetRotationNumericInputState();
        var selectedRawItems = GetSelectedItems().Where(item => !IsItemLocked(item)).ToList();
        if (selectedRawItems.Count == 0)
        {
            return;
        }

        // The selection may grow with items linked by distance constraints. If any of them is
        // locked, the rotation is refused before any state changes.
        var selectedUnlockedItems = ExpandDistanceConstraintRotationItems(selectedRawItems);
        if (selectedUnlockedItems.Any(IsItemLocked))
        {
            LocalizedMessageBox.Show(this, "Uno degli oggetti collegati dai vincoli è bloccato. Sbloccalo prima di ruotare la forma di riferimento.", "Rotazione bloccata", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _interactionMode = WorkspaceInteractionMode.Rotate;
        // This counts as a group rotation when several items were picked, or when constraints
        // pulled in extra items.
        bool multiSelectionRotate = selectedRawItems.Count > 1 || selectedUnlockedItems.Count > 1;
        _rotationCurrentAngleDegrees = multiSelectionRotate ? 0.0 : NormalizeDegrees(_selectedItem.RotationDegrees);
        if (multiSelectionRotate)
        {
            // The pivot is the center of the picked items' bounds. When only one item was picked
            // but constraints added others, the primary item's own rotation center is used
            // instead.
            Rect selectionBounds = selectedRawItems.Count > 1 ? GetBoundsForItems(selectedRawItems) : Rect.Empty;
            _rotationCenterCanvasPoint = selectionBounds.IsEmpty
                ? GetItemRotationCenter(_selectedItem)
                : new Point(selectionBounds.Left + selectionBounds.Width / 2, selectionBounds.Top + selectionBounds.Height / 2);
            _rotationStartAngleDegrees = 0.0;
            _rotationStartSelectionSnapshots = selectedUnlockedItems
                .Select(item => new SelectionRotationSnapshot(item, GetItemRotationCenter(item)))
                .ToList();
        }
        else
        {
            _rotationStartAngleDegrees = _selectedItem.RotationDegrees;
            _rotationStartSelectionSnapshots.Clear();
            _rotationCenterCanvasPoint = GetItemRotationCenter(_selectedItem);
        }

        Vector initial = canvasPoint - _rotationCenterCanvasPoint;
        // Start angle of the pointer around the pivot, in degrees from atan2 on canvas
        // coordinates.
        _rotationStartMouseAngleDegrees = Math.Atan2(initial.Y, initial.X) * 180.0 / Math.PI;

        WorkspaceCanvas.CaptureMouse();
        UpdateWorkspaceInteractionPerformanceMode();
        RefreshSkiaWorkspaceRenderSnapshot();
        WpfMouse.OverrideCursor = WpfCursors.Hand;
    }

    /// <summary>
    /// Recomputes rotation from the start values on each move, so errors do not accumulate from
    /// frame to frame.
    /// </summary>
    private void ApplyRotationFromCurrentPoint(Point canvasPoint)
    {
        if (_selectedItem is null)
        {
            return;
        }

        // While typed entry is active, pointer moves only refresh the guide.
        if (_rotationNumericInputActive)
        {
            RefreshRotationNumericMeasurementGuide();
            return;
        }

        Vector current = canvasPoint - _rotationCenterCanvasPoint;
        // A pointer practically on the pivot has no usable angle, so it is ignored.
        if (current.Length <= 0.001)
        {
            return;
        }

        bool shiftDown = WpfKeyboard.Modifiers.HasFlag(WpfModifierKeys.Shift);
        double currentAngle = Math.Atan2(current.Y, current.X) * 180.0 / Math.PI;
        // Pointer sweep since the start; for example, a start at 30° and a current angle of 75°
        // give a delta of 45.
        double delta = currentAngle - _rotationStartMouseAngleDegrees;

        if (_rotationStartSelectionSnapshots.Count > 1)
        {
            // For groups, Shift snaps the delta itself to 15° steps.
            double groupAngle = shiftDown ? SnapAngleToStep(delta, 15.0) : delta;
            bool previousApplyingDistanceConstraints = _applyingDistanceConstraints;
            _applyingDistanceConstraints = true;
            try
            {
                foreach (SelectionRotationSnapshot snapshot in _rotationStartSelectionSnapshots)
                {
                    Vector centerOffset = RotatePoint(snapshot.Center, _rotationCenterCanvasPoint, groupAngle) - snapshot.Center;
                    snapshot.Item.X = snapshot.X + centerOffset.X;
                    snapshot.Item.Y = snapshot.Y + centerOffset.Y;
                    snapshot.Item.RotationDegrees = NormalizeDegrees(snapshot.RotationDegrees + groupAngle);
                    ApplyItemToVisual(snapshot.Item, true, true);
                }
            }
            finally
            {
                _applyingDistanceConstraints = previousApplyingDistanceConstraints;
            }

            UpdateDistanceConstraintMeasurementsForChangedItems(_rotationStartSelectionSnapshots.Select(snapshot => snapshot.Item), true, true);
            RefreshSelectionVisuals();
            _rotationCurrentAngleDegrees = groupAngle;
            ShowRotationCadMeasurementGuide(GetSelectionBounds(), _rotationCenterCanvasPoint, _rotationCurrentAngleDegrees, shiftDown);
            UpdateInspector();
            return;
        }

        // For a single item, Shift snaps the resulting angle. For example, a start of 10 plus a
        // delta of 47 gives 57, and snapping turns that into round(3.8) × 15 = 60.
        double newAngle = NormalizeDegrees(_rotationStartAngleDegrees + delta);
        if (shiftDown)
        {
            newAngle = SnapAngleToStep(newAngle, 15.0);
        }

        _selectedItem.RotationDegrees = newAngle;
        ApplyItemToVisual(_selectedItem, false, false);
        RefreshSelectionVisuals();
        _rotationCurrentAngleDegrees = newAngle;
        ShowRotationCadMeasurementGuide(GetItemBounds(_selectedItem), _rotationCenterCanvasPoint, _rotationCurrentAngleDegrees, shiftDown);
        UpdateInspector();
    }

    /// <summary>
    /// Rounds to the nearest multiple of the step, then normalizes; 22 with a step of 15 gives
    /// round(1.47) × 15 = 15. A step of about zero just normalizes the angle.
    /// </summary>
    private static double SnapAngleToStep(double angleDegrees, double stepDegrees)
    {
        if (stepDegrees <= 0.0001)
        {
            return NormalizeDegrees(angleDegrees);
        }

        return NormalizeDegrees(Math.Round(angleDegrees / stepDegrees) * stepDegrees);
    }

    private static bool IsCornerResizeHandle(ResizeHandleKind handle)
    {
        return handle is ResizeHandleKind.TopLeft or ResizeHandleKind.TopRight or ResizeHandleKind.BottomLeft or ResizeHandleKind.BottomRight;
    }

    /// <summary>
    /// Scales the start bounds uniformly about the corner opposite the active corner handle. Edge
    /// handles return false.
    /// </summary>
    private bool TryBuildOppositeAnchoredAspectResizeBounds(Rect startBounds, Point pointerPoint, double minimumUniformScale, out Rect targetBounds)
    {
        targetBounds = Rect.Empty;
        if (startBounds.IsEmpty || !IsCornerResizeHandle(_activeResizeHandle))
        {
            return false;
        }

        double startWidth = Math.Max(0.0001, startBounds.Width);
        double startHeight = Math.Max(0.0001, startBounds.Height);
        double startDirectionX;
        double startDirectionY;
        Point anchor;

        switch (_activeResizeHandle)
        {
            case ResizeHandleKind.TopLeft:
                startDirectionX = -1.0;
                startDirectionY = -1.0;
                anchor = new Point(startBounds.Right, startBounds.Bottom);
                break;
            case ResizeHandleKind.TopRight:
                startDirectionX = 1.0;
                startDirectionY = -1.0;
                anchor = new Point(startBounds.Left, startBounds.Bottom);
                break;
            case ResizeHandleKind.BottomLeft:
                startDirectionX = -1.0;
                startDirectionY = 1.0;
                anchor = new Point(startBounds.Right, startBounds.Top);
                break;
            case ResizeHandleKind.BottomRight:
                startDirectionX = 1.0;
                startDirectionY = 1.0;
                anchor = new Point(startBounds.Left, startBounds.Top);
                break;
            default:
                return false;
        }

        // Diagonal vector from the anchor to the dragged corner at its start size.
        Vector startDirection = new Vector(startDirectionX * startWidth, startDirectionY * startHeight);
        Vector pointerVector = pointerPoint - anchor;
        double startDirectionLengthSquared = startDirection.X * startDirection.X + startDirection.Y * startDirection.Y;
        if (startDirectionLengthSquared <= 1e-8)
        {
            return false;
        }

        // The pointer is projected onto that diagonal. With bounds (0, 0, 100, 50), BottomRight
        // and the pointer at (150, 60), the result is (15000 + 3000) / 12500 = 1.44, which gives
        // bounds of 144 by 72.
        double uniformScale = (pointerVector.X * startDirection.X + pointerVector.Y * startDirection.Y) / startDirectionLengthSquared;
        // The scale stays at least minimumUniformScale and positive, so the dragged corner never
        // crosses to the other side of the anchor.
        uniformScale = Math.Max(0.0001, Math.Max(minimumUniformScale, uniformScale));

        Point targetHandlePoint = anchor + startDirection * uniformScale;
        // Min and Abs keep the rectangle valid, and every side is at least 0.0001.
        targetBounds = new Rect(
            Math.Min(targetHandlePoint.X, anchor.X),
            Math.Min(targetHandlePoint.Y, anchor.Y),
            Math.Max(0.0001, Math.Abs(targetHandlePoint.X - anchor.X)),
            Math.Max(0.0001, Math.Abs(targetHandlePoint.Y - anchor.Y)));
        return true;
    }
    /// <summary>
    /// Only a single selected plain rectangle dragged by a corner is converted. Custom geometry or
    /// degenerate bounds reset the mode to OppositeHandle. Other kinds return with the mode left
    /// unchanged.
    /// </summary>
    private void PrepareSelectedItemForCornerPerspectiveWarp()
    {
        if (_selectedItem is null || !IsCornerResizeHandle(_activeResizeHandle) || GetSelectedItems().Count != 1)
        {
            return;
        }

        if (_selectedItem.Kind != WorkspaceItemKind.Rectangle)
        {
            return;
        }

        if (RectangleHasCustomGeometry(_selectedItem))
        {
            UpdateStatus("Deformazione angolo non applicata: questo rettangolo contiene incastri o asole. Prima esplodilo oppure usa una forma semplice.");
            _activeResizeAnchorMode = ResizeAnchorMode.OppositeHandle;
            return;
        }

        var original = _selectedItem;
        var bounds = GetItemBounds(original);
        if (bounds.IsEmpty || bounds.Width <= 0.0001 || bounds.Height <= 0.0001)
        {
            _activeResizeAnchorMode = ResizeAnchorMode.OppositeHandle;
            return;
        }

        // Corners are listed clockwise from top-left, taken from the rectangle's bounds.
        var closedPolyline = WorkspaceItem.CreateClosedPolylineFromAbsolutePoints(new[]
        {
            new Point(bounds.Left, bounds.Top),
            new Point(bounds.Right, bounds.Top),
            new Point(bounds.Right, bounds.Bottom),
            new Point(bounds.Left, bounds.Bottom)
        });

        // Reusing the same Id, and copying the layer, operation and power settings, keeps
        // references to the item pointing at the replacement.
        closedPolyline.Id = original.Id;
        closedPolyline.Name = string.IsNullOrWhiteSpace(original.Name) ? "Forma prospettica" : original.Name;
        closedPolyline.Operation = original.Operation;
        closedPolyline.LayerId = original.LayerId;
        closedPolyline.StrokeThickness = original.StrokeThickness;
        closedPolyline.WorkSpeedOverride = original.WorkSpeedOverride;
        closedPolyline.PowerPercentOverride = original.PowerPercentOverride;
        closedPolyline.RotationDegrees = original.RotationDegrees;

        // The original is removed before the polyline is added, so the two never coexist. Setting
        // _selectedItem explicitly guarantees BeginResize continues with the polyline.
        RemoveWorkspaceItem(original, false);
        AddWorkspaceItem(closedPolyline);
        SelectItem(closedPolyline);
        _selectedItem = closedPolyline;

        UpdateStatus("Rettangolo convertito in forma libera: ora puoi deformare l'angolo con tasto sinistro + Shift.");
    }

    /// <summary>
    /// Bilinear blend of four corners given clockwise. (0, 0) maps to topLeft, (1, 0) to topRight,
    /// (1, 1) to bottomRight and (0, 1) to bottomLeft, and (0.5, 0.5) gives the average of all
    /// four.
    /// </summary>
    private static Point BilinearMapPoint(double u, double v, Point topLeft, Point topRight, Point bottomRight, Point bottomLeft)
    {
        double x = ((1.0 - u) * (1.0 - v) * topLeft.X) + (u * (1.0 - v) * topRight.X) + (u * v * bottomRight.X) + ((1.0 - u) * v * bottomLeft.X);
        double y = ((1.0 - u) * (1.0 - v) * topLeft.Y) + (u * (1.0 - v) * topRight.Y) + (u * v * bottomRight.Y) + ((1.0 - u) * v * bottomLeft.Y);
        return new Point(x, y);
    }

    /// <summary>
    /// Returns false without changing anything unless a polyline with at least three start points
    /// is being dragged by a corner from known start bounds.
    /// </summary>
    private bool ApplyCornerPerspectiveFromCurrentPoint(Point canvasPoint)
    {
        if (_selectedItem is null || _selectedItem.Kind != WorkspaceItemKind.Polyline || !IsCornerResizeHandle(_activeResizeHandle) || _resizeStartPolylinePoints.Count < 3 || _resizeStartBounds.IsEmpty)
        {
            return false;
        }

        double startWidth = Math.Max(0.0001, _resizeStartBounds.Width);
        double startHeight = Math.Max(0.0001, _resizeStartBounds.Height);
        Point topLeft = new Point(_resizeStartBounds.Left, _resizeStartBounds.Top);
        Point topRight = new Point(_resizeStartBounds.Right, _resizeStartBounds.Top);
        Point bottomRight = new Point(_resizeStartBounds.Right, _resizeStartBounds.Bottom);
        Point bottomLeft = new Point(_resizeStartBounds.Left, _resizeStartBounds.Bottom);
        Point pointerPoint = SnapToCadPoint(canvasPoint, _selectedItem);

        // Only the dragged corner moves to the snapped pointer; the other three stay at their
        // start positions.
        switch (_activeResizeHandle)
        {
            case ResizeHandleKind.TopLeft: topLeft = pointerPoint; break;
            case ResizeHandleKind.TopRight: topRight = pointerPoint; break;
            case ResizeHandleKind.BottomRight: bottomRight = pointerPoint; break;
            case ResizeHandleKind.BottomLeft: bottomLeft = pointerPoint; break;
        }

        var warped = new List<Point>(_resizeStartPolylinePoints.Count);
        foreach (Point start in _resizeStartPolylinePoints)
        {
            // Each start point becomes fractions of the start bounds. With bounds of 100 by 100
            // and TopRight dragged to (120, -20), point (50, 0) has u = 0.5 and v = 0 and maps to
            // (60, -10).
            double u = Math.Clamp((start.X - _resizeStartBounds.Left) / startWidth, 0.0, 1.0);
            double v = Math.Clamp((start.Y - _resizeStartBounds.Top) / startHeight, 0.0, 1.0);
            Point mapped = BilinearMapPoint(u, v, topLeft, topRight, bottomRight, bottomLeft);
            warped.Add(new Point(Snap(mapped.X), Snap(mapped.Y)));
        }

        // The warped points are normalized and written back, keeping the polyline's closed state.
        SetPolylineFromAbsolutePoints(_selectedItem, NormalizePathPoints(warped, _selectedItem.IsClosedPolyline), _selectedItem.IsClosedPolyline);
        ApplyItemToVisual(_selectedItem, true, true);
        RefreshSelectionVisuals();
        ShowResizeCadMeasurementGuide(GetItemBounds(_selectedItem), false, CadSnapKind.None);
        UpdateInspector();
        return true;
    }
}
