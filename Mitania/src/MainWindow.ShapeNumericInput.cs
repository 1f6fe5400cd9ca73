/*
 * Lets the user type exact sizes while a circle, ellipse, triangle, regular polygon or star is
 * being created, instead of taking the size from the pointer. TryHandleShapeNumericCreationKey
 * turns keystrokes into edits of two text fields (_shapePrimaryInput and _shapeSecondaryInput).
 * Each edit recomputes a matching "locked" flag and calls UpdateShapeNumericPreview, which replays
 * UpdateCreationItem with the last pointer point. ApplyShapeNumericDimensions replaces the pointer
 * corner with one built from the locked values, and ApplyShapeNumericGeometryAfterBounds adds the
 * polygon rotation or the star outline. Enter validates and then finalizes, Escape cancels, and
 * both paths clear the shared fields through ResetShapeNumericCreationState.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using SkiaSharp;
using SkiaSharp.Views.Desktop;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Returns the far corner of the shape being created: the pointer point itself, or a point
    /// rebuilt from typed values. Width and height are measured from the pointer, then replaced by
    /// locked typed values and re-applied along the stored direction signs, so the shape stays on
    /// the pointer's side of the start point. Example: start (10,10), directions (1,1), pointer
    /// (40,25) in circle mode gives width 30 and height 15, so the diameter is 30. A locked "50"
    /// changes the result to (60,60).
    /// </summary>
    private Point ApplyShapeNumericDimensions(Point current)
    {
        if (!IsLiveNumericShapeCreation()) return current;

        // The direction and the pointer point are recorded before the numeric check, so a
        // keystroke that starts numeric input later still knows which quadrant and which point to
        // reuse.
        UpdateShapeCreationDirection(current);
        // UpdateShapeNumericPreview reads this point to rebuild the item after a key press, when
        // there is no new mouse event.
        _shapeLastPointerCanvasPoint = current;

        // Until the first numeric key is pressed, creation behaves as a plain drag.
        if (!_shapeNumericInputActive) return current;

        var mode = GetNumericShapeCreationMode();
        var width = Math.Abs(current.X - _creationStartCanvasPoint.X);
        var height = Math.Abs(current.Y - _creationStartCanvasPoint.Y);

        switch (mode)
        {
            case NumericShapeCreationMode.CircleDiameter:
            {
                // The larger of the two extents is used for both axes, so the dragged circle stays
                // round.
                var diameter = Math.Max(width, height);
                // The pointer size is replaced only by a locked value that parses. An empty field
                // or a lone separator leaves the pointer size in place.
                if (_shapePrimaryLocked && TryParsePositiveShapeValue(_shapePrimaryInput, out var value))
                {
                    diameter = value;
                }

                return new Point(
                    _creationStartCanvasPoint.X + (_shapeCreationDirectionX * diameter),
                    _creationStartCanvasPoint.Y + (_shapeCreationDirectionY * diameter));
            }

            // Ellipses and triangles take the two fields as independent width and height.
            case NumericShapeCreationMode.EllipseDimensions:
            case NumericShapeCreationMode.TriangleDimensions:
            {
                if (_shapePrimaryLocked && TryParsePositiveShapeValue(_shapePrimaryInput, out var value))
                {
                    width = value;
                }

                if (_shapeSecondaryLocked && TryParsePositiveShapeValue(_shapeSecondaryInput, out var secondaryValue))
                {
                    height = secondaryValue;
                }

                return new Point(
                    _creationStartCanvasPoint.X + (_shapeCreationDirectionX * width),
                    _creationStartCanvasPoint.Y + (_shapeCreationDirectionY * height));
            }

            // Only the diameter sets the size here. The secondary field (rotation or inner
            // diameter) is applied afterwards by ApplyShapeNumericGeometryAfterBounds.
            case NumericShapeCreationMode.PolygonDiameterRotation:
            case NumericShapeCreationMode.StarDiameters:
            {
                var diameter = Math.Max(width, height);
                if (_shapePrimaryLocked && TryParsePositiveShapeValue(_shapePrimaryInput, out var externalDiameter))
                {
                    diameter = externalDiameter;
                }

                return new Point(
                    _creationStartCanvasPoint.X + (_shapeCreationDirectionX * diameter),
                    _creationStartCanvasPoint.Y + (_shapeCreationDirectionY * diameter));
            }

            default:
                return current;
        }
    }

    /// <summary>
    /// Applies the geometry that depends on the item's final bounds. For polygons, rotation is set
    /// on every call, even before numeric input starts, and it falls back to 0 when no angle is
    /// locked. Star points are rebuilt only while numeric input is active.
    /// </summary>
    private void ApplyShapeNumericGeometryAfterBounds()
    {
        if (!IsLiveNumericShapeCreation() || _creationItem == null) return;

        var mode = GetNumericShapeCreationMode();
        if (mode == NumericShapeCreationMode.PolygonDiameterRotation)
        {
            _creationItem.RotationDegrees = _shapeSecondaryLocked && TryParseShapeAngle(_shapeSecondaryInput, out var angle)
                ? NormalizeDegrees(angle)
                : 0.0;
            return;
        }

        if (mode != NumericShapeCreationMode.StarDiameters || !_shapeNumericInputActive) return;

        var diameter = Math.Max(_creationItem.Width, _creationItem.Height);
        // These default inner-to-outer ratios match the default shown by GetShapeDisplayValue for
        // the inner diameter.
        var innerDiameterRatio = _creationRegularShapeKind == RegularShapeKind.DoubleStar ? 0.58 : 0.45;

        var innerDiameter = diameter * innerDiameterRatio;
        if (_shapeSecondaryLocked && TryParsePositiveShapeValue(_shapeSecondaryInput, out var enteredInnerDiameter))
        {
            innerDiameter = enteredInnerDiameter;
        }

        // Converts the inner diameter into a ratio, clamped to 0.02–0.98 so the inner points never
        // collapse onto the centre or pass the outer ones. Example: an outer diameter of 40 with a
        // typed inner of 10 gives 0.25, while an inner of 50 clamps to 0.98. A near-zero outer
        // diameter keeps the default ratio and avoids dividing by it.
        var innerRatio = diameter <= 0.0001
            ? innerDiameterRatio
            : Math.Clamp(innerDiameter / diameter, 0.02, 0.98);

        SetNumericStarGeometry(_creationItem, innerRatio, _creationRegularShapeKind == RegularShapeKind.DoubleStar);
    }

    /// <summary>
    /// Rebuilds the item as a closed polyline in item-local coordinates: 2 × rayCount vertices that
    /// alternate between the outer and inner radius around the centre of the bounds. Radii are kept
    /// per axis, so non-square bounds stretch the star. Example: a 40×40 single star with ratio
    /// 0.45 has 10 vertices 36° apart. The first is (20,0), and the second lies at −54° with radius
    /// 9, about (25.29,12.72).
    /// </summary>
    private static void SetNumericStarGeometry(WorkspaceItem item, double innerRatio, bool doubleStar)
    {
        // A 0.1 floor keeps the radii above zero for degenerate bounds.
        var width = Math.Max(0.1, item.Width);
        var height = Math.Max(0.1, item.Height);
        var rayCount = doubleStar ? 10 : 5;
        var centerX = width / 2.0;
        var centerY = height / 2.0;
        var outerRadiusX = width / 2.0;
        var outerRadiusY = height / 2.0;
        var innerRadiusX = outerRadiusX * innerRatio;
        var innerRadiusY = outerRadiusY * innerRatio;
        // Starting at −90° puts the first outer point straight above the centre, because the
        // canvas y axis points down.
        var startAngle = -Math.PI / 2.0;
        var points = new List<Point>();
        var vertexTotalCount = rayCount * 2;

        for (var vertexIndex = 0; vertexIndex < vertexTotalCount; vertexIndex++)
        {
            var isOuterVertex = vertexIndex % 2 == 0;
            var angle = startAngle + (Math.PI * 2.0 * vertexIndex / vertexTotalCount);
            var radiusX = isOuterVertex ? outerRadiusX : innerRadiusX;
            var radiusY = isOuterVertex ? outerRadiusY : innerRadiusY;
            points.Add(new Point(
                centerX + (Math.Cos(angle) * radiusX),
                centerY + (Math.Sin(angle) * radiusY)));
        }

        item.IsClosedPolyline = true;
        item.PolylinePoints = points;
        // Overwrites the item's name with the star label on every rebuild.
        item.Name = doubleStar ? "Doppia stella" : "Stella";
    }

    /// <summary>
    /// Returns true when the key was consumed. Escape, Tab, Enter and Backspace are always taken
    /// during live numeric creation. Digit, separator and minus keys are taken only with no
    /// modifier or with Shift, and every other key returns false so other handlers can process it.
    /// </summary>
    private bool TryHandleShapeNumericCreationKey(KeyEventArgs e)
    {
        if (!IsLiveNumericShapeCreation()) return false;

        if (e.Key == Key.Escape)
        {
            CancelNumericShapeCreation(GetNumericShapeDisplayName() + " annullata.");
            e.Handled = true;
            return true;
        }

        if (e.Key == Key.Tab)
        {
            // Tab can be the first numeric key. Activation clears both fields only on that first
            // use and leaves text typed earlier untouched.
            ActivateShapeNumericInput();
            // Shift+Tab moves back toward the first field.
            MoveShapeNumericInputField(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1);
            e.Handled = true;
            return true;
        }

        if (e.Key == Key.Enter)
        {
            ActivateShapeNumericInput();
            // On failure, validation has already moved the active field to the offending entry.
            // The preview is refreshed so the caret brackets appear on that field.
            if (!ValidateShapeNumericInputForFinalize(out var validationMessage))
            {
                UpdateStatus(validationMessage);
                UpdateShapeNumericPreview();
                e.Handled = true;
                return true;
            }

            FinalizeNumericShapeCreation(GetNumericShapeDisplayName() + " creata con misure precise.");
            e.Handled = true;
            return true;
        }

        if (e.Key == Key.Back)
        {
            ActivateShapeNumericInput();
            // Backspace removes the last character of the active field and re-derives its lock.
            // Example: "12" becomes "1" and stays locked, then "" unlocks, and the shape follows
            // the pointer again.
            if (_shapeNumericActiveField == 0)
            {
                if (_shapePrimaryInput.Length > 0)
                {
                    _shapePrimaryInput = _shapePrimaryInput[..^1];
                }

                _shapePrimaryLocked = TryParsePositiveShapeValue(_shapePrimaryInput, out _);
            }
            else
            {
                if (_shapeSecondaryInput.Length > 0)
                {
                    _shapeSecondaryInput = _shapeSecondaryInput[..^1];
                }

                // The rotation field accepts zero and negative angles, while the length fields
                // need a positive value.
                _shapeSecondaryLocked = IsShapeSecondaryFieldAngle()
                    ? TryParseShapeAngle(_shapeSecondaryInput, out _)
                    : TryParsePositiveShapeValue(_shapeSecondaryInput, out _);
            }

            UpdateShapeNumericPreview();
            e.Handled = true;
            return true;
        }

        // Ctrl and Alt combinations pass through unhandled.
        if (!(Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Shift))
        {
            return false;
        }

        // A minus sign is accepted only while the polygon rotation field is active.
        if (!TryGetShapeNumericCharacter(e.Key, _shapeNumericActiveField == 1 && IsShapeSecondaryFieldAngle(), out var character))
        {
            return false;
        }

        ActivateShapeNumericInput();
        AppendShapeNumericCharacter(character);
        UpdateShapeNumericPreview();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Adds the typed character to the active field and recomputes its lock the same way
    /// Backspace does: the angle field accepts zero and negative values, the lengths only
    /// positive ones.
    /// </summary>
    private void AppendShapeNumericCharacter(char character)
    {
        if (_shapeNumericActiveField == 0)
        {
            _shapePrimaryInput += character;
            // A lone decimal separator does not parse, so the field stays unlocked until a digit
            // follows it.
            _shapePrimaryLocked = TryParsePositiveShapeValue(_shapePrimaryInput, out _);
        }
        else
        {
            _shapeSecondaryInput += character;
            _shapeSecondaryLocked = IsShapeSecondaryFieldAngle()
                ? TryParseShapeAngle(_shapeSecondaryInput, out _)
                : TryParsePositiveShapeValue(_shapeSecondaryInput, out _);
        }
    }

    /// <summary>
    /// Does nothing if numeric input is already active. On the first call it switches creation into
    /// click mode, starts on the first field with both texts and locks cleared, releases mouse
    /// capture and shows a cross cursor.
    /// </summary>
    private void ActivateShapeNumericInput()
    {
        if (_shapeNumericInputActive) return;

        _shapeNumericInputActive = true;
        _shapeCreationClickMode = true;
        _shapeNumericActiveField = 0;
        _shapePrimaryInput = string.Empty;
        _shapeSecondaryInput = string.Empty;
        _shapePrimaryLocked = false;
        _shapeSecondaryLocked = false;
        WorkspaceCanvas.ReleaseMouseCapture();
        Mouse.OverrideCursor = Cursors.Cross;
    }

    /// <summary>
    /// Moves between the two fields. The circle has only one field, so Tab just keeps field 0 and
    /// repeats its prompt. Moving forward from field 0 requires a valid primary value first. Any
    /// other move toggles, so Tab on field 1 wraps back to field 0.
    /// </summary>
    private void MoveShapeNumericInputField(int direction)
    {
        var fieldCount = GetShapeNumericFieldCount();
        if (fieldCount <= 1)
        {
            _shapeNumericActiveField = 0;
            UpdateStatus(Loc.F("Status.024", $"{GetNumericShapeDisplayName()}: inserisci il diametro e premi INVIO."));
            UpdateShapeNumericPreview();
            return;
        }

        if (direction >= 0 && _shapeNumericActiveField == 0)
        {
            if (!_shapePrimaryLocked || !TryParsePositiveShapeValue(_shapePrimaryInput, out _))
            {
                UpdateStatus(Loc.F("Status.025", $"{GetNumericShapeDisplayName()}: inserisci prima un valore valido per {GetShapeFieldLabel(0).ToLowerInvariant()}."));
                UpdateShapeNumericPreview();
                return;
            }

            _shapeNumericActiveField = 1;
        }
        else if (direction < 0 && _shapeNumericActiveField == 1)
        {
            _shapeNumericActiveField = 0;
        }
        else
        {
            _shapeNumericActiveField = _shapeNumericActiveField == 0 ? 1 : 0;
        }

        UpdateShapeNumericStatus(false);
        UpdateShapeNumericPreview();
    }

    /// <summary>
    /// Rebuilds the shape from the last pointer point, so the typed values take effect at once,
    /// then refreshes the prompt.
    /// </summary>
    private void UpdateShapeNumericPreview()
    {
        if (!IsLiveNumericShapeCreation()) return;

        UpdateCreationItem(_shapeLastPointerCanvasPoint);
        UpdateShapeNumericStatus(includeSecondClickHint: false);
    }

    /// <summary>
    /// Writes the per-mode prompt to the status bar and, when present, to the hint text block. Both
    /// calls in this code pass false, which omits the second-click hint.
    /// </summary>
    private void UpdateShapeNumericStatus(bool includeSecondClickHint)
    {
        var mode = GetNumericShapeCreationMode();
        var label = GetNumericShapeDisplayName();
        var details = mode switch
        {
            NumericShapeCreationMode.CircleDiameter => "digita il diametro e premi INVIO",
            NumericShapeCreationMode.EllipseDimensions => "digita larghezza, TAB, altezza e INVIO",
            NumericShapeCreationMode.TriangleDimensions => "digita base, TAB, altezza e INVIO",
            NumericShapeCreationMode.PolygonDiameterRotation => "digita diametro, TAB, rotazione e INVIO (rotazione facoltativa)",
            NumericShapeCreationMode.StarDiameters => "digita diametro esterno, TAB, diametro interno e INVIO (interno facoltativo)",
            _ => "inserisci le misure e premi INVIO"
        };
        var secondClickHint = includeSecondClickHint ? " | Click sul secondo punto usa le quote del mouse" : string.Empty;
        UpdateStatus(Loc.F("FinalDynamic.061", $"{label}: {details}{secondClickHint}"));
        if (HintTextBlock is not null)
        {
            HintTextBlock.Text = Loc.F("Direct.013", $"{label} precisa: {details}{secondClickHint}");
        }
    }

    /// <summary>
    /// Checks the fields in a fixed order and stops at the first problem, pointing
    /// _shapeNumericActiveField at it so the next keystrokes edit that field. The primary value is
    /// always required. Ellipse and triangle also require the secondary value. Polygon rotation and
    /// star inner diameter are optional, but text that is present must parse, and the inner
    /// diameter must be smaller than the outer one.
    /// </summary>
    private bool ValidateShapeNumericInputForFinalize(out string message)
    {
        message = string.Empty;
        var mode = GetNumericShapeCreationMode();
        if (!_shapePrimaryLocked || !TryParsePositiveShapeValue(_shapePrimaryInput, out var primaryValue))
        {
            _shapeNumericActiveField = 0;
            message = GetNumericShapeDisplayName() + ": inserisci un valore valido per " + GetShapeFieldLabel(0).ToLowerInvariant() + ".";
            return false;
        }

        // The parser already rejects zero and negatives. This adds a 0.1 mm floor, so "0.05" is
        // refused.
        if (primaryValue < 0.1)
        {
            _shapeNumericActiveField = 0;
            message = $"{GetNumericShapeDisplayName()}: {GetShapeFieldLabel(0).ToLowerInvariant()} deve essere almeno {0.1:0.###} mm.";
            return false;
        }

        if (mode is NumericShapeCreationMode.EllipseDimensions or NumericShapeCreationMode.TriangleDimensions)
        {
            if (!_shapeSecondaryLocked || !TryParsePositiveShapeValue(_shapeSecondaryInput, out var secondaryValue))
            {
                _shapeNumericActiveField = 1;
                message = GetNumericShapeDisplayName() + ": inserisci un valore valido per " + GetShapeFieldLabel(1).ToLowerInvariant() + ".";
                return false;
            }

            if (secondaryValue < 0.1)
            {
                _shapeNumericActiveField = 1;
                message = $"{GetNumericShapeDisplayName()}: {GetShapeFieldLabel(1).ToLowerInvariant()} deve essere almeno {0.1:0.###} mm.";
                return false;
            }
        }

        // A rotation field holding only "-" fails here, because TryParseShapeAngle rejects a lone
        // minus.
        if (mode == NumericShapeCreationMode.PolygonDiameterRotation
            && !string.IsNullOrWhiteSpace(_shapeSecondaryInput)
            && !TryParseShapeAngle(_shapeSecondaryInput, out _))
        {
            _shapeNumericActiveField = 1;
            message = GetNumericShapeDisplayName() + ": inserisci una rotazione valida oppure lascia il campo vuoto.";
            return false;
        }

        if (mode == NumericShapeCreationMode.StarDiameters
            && !string.IsNullOrWhiteSpace(_shapeSecondaryInput)
            && !TryParsePositiveShapeValue(_shapeSecondaryInput, out _))
        {
            _shapeNumericActiveField = 1;
            message = GetNumericShapeDisplayName() + ": inserisci un diametro interno valido oppure lascia il campo vuoto.";
            return false;
        }

        // Example: an outer diameter of 30 with a typed inner diameter of 30 is rejected, while
        // 29.9 passes.
        if (mode == NumericShapeCreationMode.StarDiameters
            && _shapeSecondaryLocked
            && TryParsePositiveShapeValue(_shapeSecondaryInput, out var enteredInnerDiameter)
            && enteredInnerDiameter >= primaryValue)
        {
            _shapeNumericActiveField = 1;
            message = GetNumericShapeDisplayName() + ": il diametro interno deve essere minore di quello esterno.";
            return false;
        }

        // Rebuilds the item from the validated values, so the finalize step measures the typed
        // size rather than a stale preview.
        UpdateCreationItem(_shapeLastPointerCanvasPoint);
        return true;
    }

    /// <summary>
    /// Only the circle mode has a single field. Every other mode, including None, reports two.
    /// </summary>
    private int GetShapeNumericFieldCount()
    {
        var mode = GetNumericShapeCreationMode();
        return mode switch
        {
            NumericShapeCreationMode.CircleDiameter => 1,
            _ => 2
        };
    }

    /// <summary>
    /// Only the polygon's secondary field holds an angle. Every other secondary field is a length.
    /// </summary>
    private bool IsShapeSecondaryFieldAngle()
    {
        return GetNumericShapeCreationMode() == NumericShapeCreationMode.PolygonDiameterRotation;
    }

    /// <summary>
    /// These labels also appear lowercased inside validation and navigation messages.
    /// </summary>
    private string GetShapeFieldLabel(int field)
    {
        var mode = GetNumericShapeCreationMode();
        return mode switch
        {
            NumericShapeCreationMode.CircleDiameter => "Diametro",
            NumericShapeCreationMode.EllipseDimensions => field == 0 ? "Larghezza" : "Altezza",
            NumericShapeCreationMode.TriangleDimensions => field == 0 ? "Base" : "Altezza",
            NumericShapeCreationMode.PolygonDiameterRotation => field == 0 ? "Diametro" : "Rotazione",
            NumericShapeCreationMode.StarDiameters => field == 0 ? "Diametro esterno" : "Diametro interno",
            _ => field == 0 ? "Larghezza" : "Altezza"
        };
    }

    private string GetNumericShapeDisplayName()
    {
        return GetNumericShapeCreationMode() switch
        {
            NumericShapeCreationMode.CircleDiameter => "Cerchio",
            NumericShapeCreationMode.EllipseDimensions => "Ellisse",
            NumericShapeCreationMode.TriangleDimensions => "Triangolo",
            NumericShapeCreationMode.PolygonDiameterRotation => GetRegularShapeToolName(_creationRegularPolygonSides, _creationRegularShapeKind),
            NumericShapeCreationMode.StarDiameters => GetRegularShapeToolName(_creationRegularPolygonSides, _creationRegularShapeKind),
            _ => "Forma"
        };
    }

    /// <summary>
    /// Produces the measurement label texts for an item. Rectangles are always handled, and their
    /// second text is hidden for perfect shapes. Other kinds get labels only when they are the item
    /// under live numeric creation. Otherwise the method returns false, leaving plain W/H texts in
    /// the outputs. The active field is wrapped as "[text|]" to show the caret.
    /// </summary>
    private bool TryGetNumericCreationMeasurementTexts(WorkspaceItem item, out string primaryText, out string secondaryText, out bool showSecondary)
    {
        primaryText = $"W {Math.Abs(item.Width):0.###} mm";
        secondaryText = $"H {Math.Abs(item.Height):0.###} mm";
        showSecondary = true;

        if (item.Kind == WorkspaceItemKind.Rectangle)
        {
            TryGetRectangleCreationMeasurementTexts(item, out primaryText, out secondaryText);
            showSecondary = !_creationPerfectShape;
            return true;
        }

        if (!IsLiveNumericShapeCreation() || !ReferenceEquals(item, _creationItem))
        {
            return false;
        }

        var mode = GetNumericShapeCreationMode();
        var primaryDisplay = GetShapeDisplayValue(0, mode, item);
        var secondaryDisplay = GetShapeDisplayValue(1, mode, item);
        // The caret brackets appear only after numeric input starts, so a plain drag shows bare
        // numbers.
        var primaryCaret = _shapeNumericInputActive && _shapeNumericActiveField == 0 ? "[" + primaryDisplay + "|]" : primaryDisplay;
        var secondaryCaret = _shapeNumericInputActive && _shapeNumericActiveField == 1 ? "[" + secondaryDisplay + "|]" : secondaryDisplay;

        switch (mode)
        {
            // A circle has no second measurement, so the second label is hidden.
            case NumericShapeCreationMode.CircleDiameter:
                primaryText = "D " + primaryCaret + " mm";
                secondaryText = string.Empty;
                showSecondary = false;
                return true;

            case NumericShapeCreationMode.EllipseDimensions:
                primaryText = "W " + primaryCaret + " mm";
                secondaryText = "H " + secondaryCaret + " mm";
                return true;

            case NumericShapeCreationMode.TriangleDimensions:
                primaryText = "B " + primaryCaret + " mm";
                secondaryText = "H " + secondaryCaret + " mm";
                return true;

            case NumericShapeCreationMode.PolygonDiameterRotation:
                primaryText = "D " + primaryCaret + " mm";
                secondaryText = "ROT " + secondaryCaret + "°";
                return true;

            case NumericShapeCreationMode.StarDiameters:
                primaryText = "D.ext " + primaryCaret + " mm";
                secondaryText = "D.int " + secondaryCaret + " mm";
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Typed text is shown verbatim, even when it does not yet parse, so the label matches what the
    /// user entered. Otherwise the value comes from the live item. The default star inner diameter
    /// uses the same ratio as ApplyShapeNumericGeometryAfterBounds, so an outer diameter of 40 on a
    /// single star shows 18.
    /// </summary>
    private string GetShapeDisplayValue(int field, NumericShapeCreationMode mode, WorkspaceItem item)
    {
        if (field == 0 && !string.IsNullOrWhiteSpace(_shapePrimaryInput))
        {
            return _shapePrimaryInput;
        }

        if (field == 1 && !string.IsNullOrWhiteSpace(_shapeSecondaryInput))
        {
            return _shapeSecondaryInput;
        }

        if (field == 0)
        {
            return mode switch
            {
                NumericShapeCreationMode.CircleDiameter => Math.Max(item.Width, item.Height).ToString("0.###", CultureInfo.CurrentCulture),
                NumericShapeCreationMode.PolygonDiameterRotation => Math.Max(item.Width, item.Height).ToString("0.###", CultureInfo.CurrentCulture),
                NumericShapeCreationMode.StarDiameters => Math.Max(item.Width, item.Height).ToString("0.###", CultureInfo.CurrentCulture),
                _ => Math.Abs(item.Width).ToString("0.###", CultureInfo.CurrentCulture)
            };
        }

        return mode switch
        {
            NumericShapeCreationMode.PolygonDiameterRotation => item.RotationDegrees.ToString("0.###", CultureInfo.CurrentCulture),
            NumericShapeCreationMode.StarDiameters => (Math.Max(item.Width, item.Height) * (_creationRegularShapeKind == RegularShapeKind.DoubleStar ? 0.58 : 0.45)).ToString("0.###", CultureInfo.CurrentCulture),
            _ => Math.Abs(item.Height).ToString("0.###", CultureInfo.CurrentCulture)
        };
    }

    /// <summary>
    /// Builds the idle hint from the selected tool rather than from the creation fields. A polygon
    /// with 3 sides is offered as a triangle, and any non-polygon kind gets the star-style
    /// two-diameter prompt.
    /// </summary>
    private string GetCurrentNumericShapeToolHint()
    {
        return _currentTool switch
        {
            WorkspaceTool.Circle => "Cerchio: trascina normalmente, oppure click sul primo punto, digita il diametro e premi INVIO",
            WorkspaceTool.Ellipse => "Ellisse: trascina normalmente, oppure click sul primo punto, digita larghezza, TAB, altezza e INVIO",
            WorkspaceTool.RegularPolygon => _regularShapeKind == RegularShapeKind.Polygon && _regularPolygonSides == 3
                ? "Triangolo: trascina normalmente, oppure click, digita base, TAB, altezza e INVIO"
                : _regularShapeKind == RegularShapeKind.Polygon
                    ? GetRegularShapeToolName(_regularPolygonSides, _regularShapeKind) + ": trascina normalmente, oppure click, diametro, TAB, rotazione e INVIO"
                    : GetRegularShapeToolName(_regularPolygonSides, _regularShapeKind) + ": trascina normalmente, oppure click, diametro esterno, TAB, diametro interno e INVIO",
            _ => "Trascina per creare la forma"
        };
    }

    /// <summary>
    /// Commits the shape being created and returns false without committing when creation is not
    /// live or a side is under 0.1 mm. In that case creation stays open so the user can correct it.
    /// On success the item stays in the workspace and is selected. The creation state is cleared,
    /// and the keyboard focus moves to the workspace for nudging.
    /// </summary>
    private bool FinalizeNumericShapeCreation(string status)
    {
        if (!IsLiveNumericShapeCreation() || _creationItem == null)
        {
            return false;
        }

        // The rebuilt item can still be under 0.1 mm on one axis, for example a polygon whose
        // bounds differ from the typed diameter, so the real size is checked here.
        if (_creationItem.Width < 0.1 || _creationItem.Height < 0.1)
        {
            UpdateStatus(Loc.F("Status.026", $"{GetNumericShapeDisplayName()}: le dimensioni devono essere almeno {0.1:0.###} mm."));
            return false;
        }

        // The item and its name are captured before the fields are cleared, because the display
        // name reads _creationRegularPolygonSides and _creationRegularShapeKind, which are reset
        // just below.
        var createdItem = _creationItem;
        var shapeName = GetNumericShapeDisplayName();
        SelectItem(createdItem);

        _creationItem = null;
        _creationRegularPolygonSides = 0;
        _creationRegularShapeKind = RegularShapeKind.Polygon;
        _creationPerfectShape = false;
        _interactionMode = WorkspaceInteractionMode.None;
        WorkspaceCanvas.ReleaseMouseCapture();
        Mouse.OverrideCursor = null;
        HideSnapCadGuide();
        ClearWorkspaceCreationProjectionGuide();
        ResetShapeNumericCreationState();
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
        UpdateStatus(Loc.F("FinalDynamic.062", $"{status} {shapeName}: {createdItem.Width:0.###} × {createdItem.Height:0.###} mm."));
        FocusWorkspaceForImmediateKeyboardNudge();
        return true;
    }

    /// <summary>
    /// Removes the item from both the canvas and the item list only while a numeric mode is active.
    /// The pointer, guide and numeric state are reset in every case, and the status is updated only
    /// when a message is given.
    /// </summary>
    private void CancelNumericShapeCreation(string? status = null)
    {
        if (_creationItem != null && GetNumericShapeCreationMode() != NumericShapeCreationMode.None)
        {
            if (_creationItem.Visual != null)
            {
                WorkspaceCanvas.Children.Remove(_creationItem.Visual);
            }

            _workspaceItems.Remove(_creationItem);
            _creationItem = null;
            _creationPerfectShape = false;
            SelectItem(null);
        }

        _creationRegularPolygonSides = 0;
        _creationRegularShapeKind = RegularShapeKind.Polygon;
        _creationPerfectShape = false;
        _interactionMode = WorkspaceInteractionMode.None;
        WorkspaceCanvas.ReleaseMouseCapture();
        Mouse.OverrideCursor = null;
        HideSnapCadGuide();
        ClearWorkspaceCreationProjectionGuide();
        ResetShapeNumericCreationState();
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();

        if (!string.IsNullOrWhiteSpace(status))
        {
            UpdateStatus(status);
        }
    }

    /// <summary>
    /// Returns every numeric-entry field to its idle value, with the direction signs back at (1,1).
    /// For shape tools the tool hint text is restored.
    /// </summary>
    private void ResetShapeNumericCreationState()
    {
        _shapeCreationGestureTracked = false;
        _shapeCreationDragged = false;
        _shapeCreationClickMode = false;
        _shapeNumericInputActive = false;
        _shapeNumericActiveField = 0;
        _shapePrimaryInput = string.Empty;
        _shapeSecondaryInput = string.Empty;
        _shapePrimaryLocked = false;
        _shapeSecondaryLocked = false;
        _shapeCreationDirectionX = 1;
        _shapeCreationDirectionY = 1;

        if (_currentTool is WorkspaceTool.Circle or WorkspaceTool.Ellipse or WorkspaceTool.RegularPolygon
            && HintTextBlock is not null)
        {
            HintTextBlock.Text = GetCurrentNumericShapeToolHint();
        }
    }

    /// <summary>
    /// Replaces the culture's decimal separator and any comma with '.', then parses with the
    /// invariant culture, so "12,5" and "12.5" both give 12.5. NaN, infinity, zero and negative
    /// results are rejected, and on failure value is not guaranteed to be 0.
    /// </summary>
    private static bool TryParsePositiveShapeValue(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var normalized = text.Trim()
            .Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".", StringComparison.Ordinal)
            .Replace(',', '.');
        return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               && !double.IsNaN(value)
               && !double.IsInfinity(value)
               && value > 0;
    }

    /// <summary>
    /// A field holding only "-" is rejected up front, so typing a minus first does not lock the
    /// field. Unlike the length parser, zero and negative angles are accepted.
    /// </summary>
    private static bool TryParseShapeAngle(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text) || text.Trim() == "-")
        {
            return false;
        }

        var normalized = text.Trim()
            .Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".", StringComparison.Ordinal)
            .Replace(',', '.');
        return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               && !double.IsNaN(value)
               && !double.IsInfinity(value);
    }

    /// <summary>
    /// Maps a key to the character it adds to a field. Digits on the top row and the numpad are
    /// found by their offset from D0 and NumPad0, which relies on each run of keys being contiguous
    /// in the Key enum. Example: NumPad7 gives '7'. Period, comma and the numpad decimal key all
    /// insert the culture's separator, so a field never mixes separators.
    /// </summary>
    private static bool TryGetShapeNumericCharacter(Key key, bool allowMinus, out char character)
    {
        var keyValue = (int)key;
        if (keyValue >= (int)Key.D0 && keyValue <= (int)Key.D9)
        {
            character = (char)('0' + (keyValue - (int)Key.D0));
            return true;
        }

        if (keyValue >= (int)Key.NumPad0 && keyValue <= (int)Key.NumPad9)
        {
            character = (char)('0' + (keyValue - (int)Key.NumPad0));
            return true;
        }

        if (key is Key.OemPeriod or Key.Decimal or Key.OemComma)
        {
            character = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];
            return true;
        }

        if (allowMinus && (key is Key.OemMinus or Key.Subtract))
        {
            character = '-';
            return true;
        }

        // Any other key yields '\0' and false, and the caller lets it pass through.
        character = '\0';
        return false;
    }
}
