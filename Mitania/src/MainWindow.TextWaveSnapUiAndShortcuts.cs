/*
 * Responds to inspector edits of text items (content, wave on/off and node count,
 * bold/italic/uppercase) and stores the same choices as defaults that ApplyDefaultTextSettings
 * later stamps onto new text items. It also keeps the snap CAD preferences, their checkboxes and
 * their summary line in step, and saves them to the app configuration. It handles a temporary Ctrl
 * switch to the Select tool and tests which control holds the keyboard so shortcuts can tell text
 * entry apart. It holds the Escape path that cancels every pending mode and returns to selection.
 * Edits follow a fixed order: undo snapshot, change the item, ApplyItemToVisual,
 * RefreshSelectionVisuals, then the inspector refresh. The _isUpdatingInspector and
 * _isUpdatingSnapCadUi flags stop handlers from reacting to values the code writes itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Timers;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;
using OpenCvSharp;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;
using WpfColor = System.Windows.Media.Color;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfCursors = System.Windows.Input.Cursors;
using WpfKeyboard = System.Windows.Input.Keyboard;
using WpfMouse = System.Windows.Input.Mouse;
using SkiaParamList = System.Collections.Generic.List<SkiaSharp.SKColor>;
using SkiaParamLists = System.Collections.Generic.List<System.Collections.Generic.List<SkiaSharp.SKColor>>;
using BitmapCaptureStartInfo = System.Runtime.InteropServices.ComTypes.STATSTG;
using WpfWebSocket = System.Net.WebSockets.WebSocket;
using WpfWebSocketCloseStatus = System.Net.WebSockets.WebSocketCloseStatus;
using WpfWebSocketMessageType = System.Net.WebSockets.WebSocketMessageType;
using WpfWebSocketState = System.Net.WebSockets.WebSocketState;
using WpfClientWebSocket = System.Net.WebSockets.ClientWebSocket;

namespace Mitania;

public partial class MainWindow : System.Windows.Window
{
    private void TextContentTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Ignored while the inspector is being filled by code, or when the selection is missing or
        // is not a text item.
        if (_isUpdatingInspector || _selectedItem == null || _selectedItem.Kind != WorkspaceItemKind.Text)
        {
            return;
        }

        // The snapshot is taken before any field changes, so undo restores both the old text and
        // the old geometry.
        SaveStateForUndo();
        // Read before Text is overwritten: true only when the item had text before this edit.
        bool autoGrowShape = !string.IsNullOrEmpty(_selectedItem.Text);
        // The center comes from the old geometry, so an item whose text is now empty can shrink
        // around the same point.
        double oldCenterX = _selectedItem.X + (_selectedItem.Width * 0.5);
        double oldCenterY = _selectedItem.Y + (_selectedItem.Height * 0.5);
        _selectedItem.Text = TextContentTextBox.Text;
        // Clearing the text collapses Width to the item minimum. If the item had text before, X
        // moves to keep the center. For example, X=10 and Width=100 give a center of 60; with a
        // minimum of 20, X becomes 50. Height is not changed, so Y comes back the same. If the
        // item was already empty, the left edge stays where it was.
        if (string.IsNullOrEmpty(_selectedItem.Text))
        {
            _selectedItem.Width = GetItemMinimumSize(_selectedItem);
            if (autoGrowShape)
            {
                _selectedItem.X = oldCenterX - (_selectedItem.Width * 0.5);
                _selectedItem.Y = oldCenterY - (_selectedItem.Height * 0.5);
            }
        }
        else
        {
            // Non-empty text is measured again, so the box follows what was typed.
            ResizeTextItemAfterTypographyChange(_selectedItem);
        }
        // Visuals, selection adorners and the natural-size fields are refreshed only after the
        // geometry is final.
        ApplyItemToVisual(_selectedItem);
        RefreshSelectionVisuals();
        UpdateTextNaturalDimensionFields(_selectedItem);
    }

    private void TextWaveCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingInspector)
        {
            return;
        }

        bool enabled = TextWaveCheckBox?.IsChecked == true;
        // The checkbox always updates the default for new text items, even when no text item is
        // selected.
        _defaultTextWaveEnabled = enabled;
        if (TextWaveNodeCountTextBox != null)
        {
            // The node count box is usable only while the wave is on and either a text item is
            // selected or the Text tool is active.
            TextWaveNodeCountTextBox.IsEnabled = enabled && (
                _selectedItem?.Kind == WorkspaceItemKind.Text ||
                _currentTool == WorkspaceTool.Text);
        }

        if (_selectedItem == null || _selectedItem.Kind != WorkspaceItemKind.Text)
        {
            return;
        }

        SaveStateForUndo();
        _selectedItem.IsTextWaveEnabled = enabled;
        // A stored count of zero or less is replaced by the default. Running SetTextWaveNodeCount
        // again also brings the item's node data in line with the count.
        SetTextWaveNodeCount(_selectedItem, _selectedItem.TextWaveNodeCount <= 0 ? _defaultTextWaveNodeCount : _selectedItem.TextWaveNodeCount);
        ApplyItemToVisual(_selectedItem);
        RefreshSelectionVisuals();
        UpdateInspector();
        UpdateStatus(enabled
            ? Loc.F("FinalDynamic.008", $"Onda testo attiva: {_selectedItem.TextWaveNodeCount} nodi. Trascina i pallini sotto la scritta.")
            : "Onda testo disattivata. I punti restano memorizzati e ricompariranno riattivandola.");
    }

    private void TextWaveNodeCountTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdatingInspector || TextWaveNodeCountTextBox == null)
        {
            return;
        }

        // A value that does not parse (invariant culture, trimmed) or lies outside
        // 2..MaxTextWaveNodeCount is skipped without feedback while typing. The LostFocus handler
        // later writes back a valid value.
        if (!int.TryParse(TextWaveNodeCountTextBox.Text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int nodeCount) ||
            nodeCount < 2 ||
            nodeCount > MaxTextWaveNodeCount)
        {
            return;
        }

        // A valid count becomes the default for new text even when no text item is selected.
        _defaultTextWaveNodeCount = nodeCount;
        if (_selectedItem == null || _selectedItem.Kind != WorkspaceItemKind.Text)
        {
            return;
        }

        // Nothing is done when both the count and the number of stored offsets already match. This
        // avoids an empty undo step. A null or differently sized offsets list still goes through
        // so it gets rebuilt.
        if (_selectedItem.TextWaveNodeCount == nodeCount &&
            _selectedItem.TextWaveNodeOffsets?.Count == nodeCount)
        {
            return;
        }

        SaveStateForUndo();
        SetTextWaveNodeCount(_selectedItem, nodeCount);
        ApplyItemToVisual(_selectedItem);
        RefreshSelectionVisuals();
        UpdateInspector();
        UpdateStatus(Loc.F("Status.012", $"Onda testo: {nodeCount} nodi di controllo."));
    }

    private void TextWaveNodeCountTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (TextWaveNodeCountTextBox == null)
        {
            return;
        }

        // Fallback: the selected text item's own count, or the default when that count is zero or
        // less, clamped to 2..MaxTextWaveNodeCount. Without a selected text item, the clamped
        // default is used. For example, a count of 0 with a default of 5 gives 5.
        int fallback = _selectedItem?.Kind == WorkspaceItemKind.Text
            ? Math.Clamp(_selectedItem.TextWaveNodeCount <= 0 ? _defaultTextWaveNodeCount : _selectedItem.TextWaveNodeCount, 2, MaxTextWaveNodeCount)
            : Math.Clamp(_defaultTextWaveNodeCount, 2, MaxTextWaveNodeCount);
        // A valid entry is left as typed. Only an invalid entry is replaced with the fallback.
        if (!int.TryParse(TextWaveNodeCountTextBox.Text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int nodeCount) ||
            nodeCount < 2 ||
            nodeCount > MaxTextWaveNodeCount)
        {
            // The flag makes TextWaveNodeCountTextBox_TextChanged return early on this rewrite.
            // The finally block clears it even if the assignment throws.
            _isUpdatingInspector = true;
            try
            {
                TextWaveNodeCountTextBox.Text = fallback.ToString(CultureInfo.InvariantCulture);
            }
            finally
            {
                _isUpdatingInspector = false;
            }
        }
    }

    private void FontStyleCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingInspector)
        {
            return;
        }

        // All three checkboxes are read each time, so the defaults mirror the whole UI. A missing
        // checkbox counts as unchecked.
        _defaultTextBold = FontBoldCheckBox?.IsChecked == true;
        _defaultTextItalic = FontItalicCheckBox?.IsChecked == true;
        _defaultTextUppercase = TextUppercaseCheckBox?.IsChecked == true;

        if (_selectedItem == null || _selectedItem.Kind != WorkspaceItemKind.Text)
        {
            return;
        }

        SaveStateForUndo();
        // The selected item receives all three flags, not only the one that changed.
        _selectedItem.IsFontBold = _defaultTextBold;
        _selectedItem.IsFontItalic = _defaultTextItalic;
        _selectedItem.IsTextUppercase = _defaultTextUppercase;
        // Bold, italic and uppercase change the rendered width, so the item is measured again
        // before it is drawn.
        ResizeTextItemAfterTypographyChange(_selectedItem);
        ApplyItemToVisual(_selectedItem);
        RefreshSelectionVisuals();
        UpdateInspector();
    }

    private void ApplyDefaultTextSettings(WorkspaceItem item)
    {
        if (item.Kind != WorkspaceItemKind.Text)
        {
            return;
        }

        // A blank default family falls back to "Segoe UI".
        item.FontFamilyName = string.IsNullOrWhiteSpace(_defaultTextFontFamily) ? "Segoe UI" : _defaultTextFontFamily;
        item.TextHeightMode = _defaultTextHeightMode;
        // The lower bound depends on the height mode: 1 for FontMetrics, 6 otherwise. A default of
        // 3 stays 3 under FontMetrics and becomes 6 in the other modes.
        item.FontSize = _defaultTextHeightMode == TextHeightSizingMode.FontMetrics
            ? Math.Max(1.0, _defaultTextFontSize)
            : Math.Max(6.0, _defaultTextFontSize);
        // Height is based on the unclamped default font size, bounded below by the item's minimum
        // size.
        item.Height = Math.Max(GetItemMinimumSize(item), _defaultTextFontSize);
        item.TextHorizontalSpacing = _defaultTextHorizontalSpacing;
        item.TextVerticalSpacing = _defaultTextVerticalSpacing;
        item.IsFontBold = _defaultTextBold;
        item.IsFontItalic = _defaultTextItalic;
        item.IsTextUppercase = _defaultTextUppercase;
        item.IsTextWaveEnabled = _defaultTextWaveEnabled;
        SetTextWaveNodeCount(item, _defaultTextWaveNodeCount);
        // The resize runs last, after every typographic field is set, so the measurement sees the
        // final settings.
        ResizeTextItemAfterTypographyChange(item);
    }

    /// <summary>
    /// True when the element, or any ancestor of it, is a text box, password box, rich text box or
    /// editable combo box. This lets key handling leave such input alone.
    /// </summary>
    private static bool IsTextInputTarget(IInputElement? element)
    {
        if (element == null)
        {
            return false;
        }

        if (element is System.Windows.Controls.Primitives.TextBoxBase || element is PasswordBox || element is System.Windows.Controls.RichTextBox)
        {
            return true;
        }

        if (element is ComboBox comboBox && comboBox.IsEditable)
        {
            return true;
        }

        // Only DependencyObjects can be walked upward. Any other IInputElement is judged by the
        // direct checks above alone.
        if (element is DependencyObject dependencyObject)
        {
            DependencyObject? current = dependencyObject;
            while (current != null)
            {
                if (current is System.Windows.Controls.Primitives.TextBoxBase || current is PasswordBox || current is System.Windows.Controls.RichTextBox)
                {
                    return true;
                }

                if (current is ComboBox currentCombo && currentCombo.IsEditable)
                {
                    return true;
                }

                // Visuals and 3D visuals climb the visual tree. Content elements such as text runs
                // climb their logical Parent. Any other type ends the walk.
                current = current switch
                {
                    Visual visual => VisualTreeHelper.GetParent(visual),
                    System.Windows.Media.Media3D.Visual3D visual3D => VisualTreeHelper.GetParent(visual3D),
                    FrameworkContentElement contentElement => contentElement.Parent,
                    _ => null
                };
            }
        }

        return false;
    }

    private void SnapCadUiChanged(object sender, RoutedEventArgs e)
    {
        // Skipped before the window has loaded and while UpdateSnapCadUi is writing the
        // checkboxes, which would otherwise call back into this handler.
        if (!IsLoaded || _isUpdatingSnapCadUi)
        {
            return;
        }

        // Every option is read again on each change. A missing control counts as off.
        _uiPreferences.SnapCadEnabled = SnapEnabledToggleButton?.IsChecked == true;
        _uiPreferences.SnapToGridByDefault = SnapGridCheckBox?.IsChecked == true;
        _uiPreferences.SnapToNodes = SnapNodesCheckBox?.IsChecked == true;
        _uiPreferences.SnapToEndpoints = SnapEndpointsCheckBox?.IsChecked == true;
        _uiPreferences.SnapToCenters = SnapCentersCheckBox?.IsChecked == true;
        _uiPreferences.SnapCenterAnchor = SnapCenterAnchorCheckBox?.IsChecked == true;
        _uiPreferences.SnapToMidpoints = SnapMidpointsCheckBox?.IsChecked == true;
        _uiPreferences.SnapToEdges = SnapEdgesCheckBox?.IsChecked == true;
        _uiPreferences.SnapToIntersections = SnapIntersectionsCheckBox?.IsChecked == true;
        // The UI is refreshed before saving, so the enabled states and the summary reflect the new
        // values even if saving fails.
        UpdateSnapCadUi();
        PersistSnapCadPreferences();
        UpdateStatus(_uiPreferences.SnapCadEnabled ? "Snap CAD attivo." : "Snap CAD disattivato.");
    }

    private void ToggleSnapCadQuick()
    {
        // Only the master switch flips. The individual snap options keep their values for when
        // snap is turned back on.
        _uiPreferences.SnapCadEnabled = !_uiPreferences.SnapCadEnabled;
        UpdateSnapCadUi();
        PersistSnapCadPreferences();
        UpdateStatus(_uiPreferences.SnapCadEnabled ? "Snap CAD attivo." : "Snap CAD disattivato.");
    }

    private void PersistSnapCadPreferences()
    {
        try
        {
            // The current settings must be captured into the configuration before it is written,
            // or the file would hold the previous values.
            CaptureCurrentConfigurationIntoAppConfig();
            SaveAppConfigurationToDisk();
        }
        catch
        {
            // Se la scrittura della configurazione fallisce, la UI resta comunque aggiornata.
        }
    }

    private void UpdateSnapCadUi()
    {
        // While the flag is set, checkbox events raised by these assignments return early in
        // SnapCadUiChanged. The finally block always clears it.
        _isUpdatingSnapCadUi = true;
        try
        {
            if (SnapEnabledToggleButton != null)
            {
                SnapEnabledToggleButton.IsChecked = _uiPreferences.SnapCadEnabled;
                SnapEnabledToggleButton.Content = _uiPreferences.SnapCadEnabled ? Loc.K("UI.Snap.On") : Loc.K("UI.Snap.Off");
                SnapEnabledToggleButton.Foreground = System.Windows.Media.Brushes.Black;
                SnapEnabledToggleButton.ToolTip = Loc.T("Attiva/disattiva Snap CAD [F9] · Ctrl: inverti temporaneamente · Alt: aggancio più sensibile e guide");
            }

            if (SnapOptionsButton != null)
            {
                // With snap off, the options button is hidden and disabled, and an open options
                // popup is closed below.
                SnapOptionsButton.Visibility = _uiPreferences.SnapCadEnabled ? Visibility.Visible : Visibility.Collapsed;
                SnapOptionsButton.IsEnabled = _uiPreferences.SnapCadEnabled;
            }

            if (!_uiPreferences.SnapCadEnabled && SnapOptionsPopup != null)
            {
                SnapOptionsPopup.IsOpen = false;
            }

            // Each option checkbox keeps its checked value but is disabled while snap is off, so
            // the choices survive a toggle.
            if (SnapGridCheckBox != null)
            {
                SnapGridCheckBox.IsChecked = _uiPreferences.SnapToGridByDefault;
                SnapGridCheckBox.IsEnabled = _uiPreferences.SnapCadEnabled;
            }

            if (SnapNodesCheckBox != null)
            {
                SnapNodesCheckBox.IsChecked = _uiPreferences.SnapToNodes;
                SnapNodesCheckBox.IsEnabled = _uiPreferences.SnapCadEnabled;
            }

            if (SnapEndpointsCheckBox != null)
            {
                SnapEndpointsCheckBox.IsChecked = _uiPreferences.SnapToEndpoints;
                SnapEndpointsCheckBox.IsEnabled = _uiPreferences.SnapCadEnabled;
            }

            if (SnapCentersCheckBox != null)
            {
                SnapCentersCheckBox.IsChecked = _uiPreferences.SnapToCenters;
                SnapCentersCheckBox.IsEnabled = _uiPreferences.SnapCadEnabled;
            }

            if (SnapCenterAnchorCheckBox != null)
            {
                SnapCenterAnchorCheckBox.IsChecked = _uiPreferences.SnapCenterAnchor;
                SnapCenterAnchorCheckBox.IsEnabled = _uiPreferences.SnapCadEnabled;
            }

            if (SnapMidpointsCheckBox != null)
            {
                SnapMidpointsCheckBox.IsChecked = _uiPreferences.SnapToMidpoints;
                SnapMidpointsCheckBox.IsEnabled = _uiPreferences.SnapCadEnabled;
            }

            if (SnapEdgesCheckBox != null)
            {
                SnapEdgesCheckBox.IsChecked = _uiPreferences.SnapToEdges;
                SnapEdgesCheckBox.IsEnabled = _uiPreferences.SnapCadEnabled;
            }

            if (SnapIntersectionsCheckBox != null)
            {
                SnapIntersectionsCheckBox.IsChecked = _uiPreferences.SnapToIntersections;
                SnapIntersectionsCheckBox.IsEnabled = _uiPreferences.SnapCadEnabled;
            }

            if (SnapCadInfoTextBlock != null)
            {
                // Each option shows its short label, or the label plus "off". The grid step is
                // shown in mm, and the whole line is replaced by a single message when snap is
                // off.
                string gridText = _uiPreferences.SnapToGridByDefault ? "griglia " + FormatSnapStep(GetGridSnapStep()) : "griglia off";
                string nodesText = _uiPreferences.SnapToNodes ? "nodi" : "nodi off";
                string endpointsText = _uiPreferences.SnapToEndpoints ? "endpoint" : "endpoint off";
                string centersText = _uiPreferences.SnapToCenters ? "centro" : "centro off";
                string anchorText = _uiPreferences.SnapCenterAnchor ? "ancora" : "ancora off";
                string midpointsText = _uiPreferences.SnapToMidpoints ? "mid" : "mid off";
                string edgesText = _uiPreferences.SnapToEdges ? "bordi" : "bordi off";
                string intersectionsText = _uiPreferences.SnapToIntersections ? "incroci" : "incroci off";
                string toleranceText = "tol " + FormatSnapPixels(_uiPreferences.SnapToleranceMm);
                SnapCadInfoTextBlock.Text = _uiPreferences.SnapCadEnabled
                    ? $"{gridText} · {nodesText} · {endpointsText} · {centersText} · {anchorText} · {midpointsText} · {edgesText} · {intersectionsText} · {toleranceText}"
                    : "snap disattivato";
            }
        }
        finally
        {
            _isUpdatingSnapCadUi = false;
        }
    }

    /// <summary>
    /// The grid snap step in mm, never below the 0.1 mm the settings offer as the finest step.
    /// </summary>
    private double GetGridSnapStep() => Math.Max(0.1, _uiPreferences.GridSnapStep);

    /// <summary>
    /// Ends a pending joint side pick: the pick flag and item are cleared and its hint and side
    /// highlight are hidden.
    /// </summary>
    private void ClearJointSidePickState()
    {
        _jointSidePickPending = false;
        _jointSidePickItem = null;
        HideJointSidePickHint();
        HideJointSideHighlight();
    }

    private static string FormatSnapStep(double step) => Fmt(step) + " mm";

    private static string FormatSnapPixels(double pixels) => Fmt(pixels) + " px";

    private static bool IsDrawingTool(WorkspaceTool tool)
    {
        // Exactly these six tools can be left temporarily for Select through the Ctrl shortcut.
        return tool == WorkspaceTool.Rectangle ||
               tool == WorkspaceTool.Circle ||
               tool == WorkspaceTool.Ellipse ||
               tool == WorkspaceTool.Text ||
               tool == WorkspaceTool.Line ||
               tool == WorkspaceTool.RegularPolygon;
    }

    private bool CanUseTemporarySelectShortcut()
    {
        // Allowed only in a drawing tool, with no drag or resize under way, no item being created,
        // and focus outside text input, so Ctrl inside a text box is not taken over.
        return IsDrawingTool(_currentTool) &&
               _interactionMode == WorkspaceInteractionMode.None &&
               _creationItem == null &&
               !IsTextInputTarget(Keyboard.FocusedElement);
    }

    private void BeginTemporarySelectShortcut()
    {
        // Returns early if the shortcut is already active, for example on key repeat, so the saved
        // tool is not overwritten with Select.
        if (_isTemporarySelectToolActive || !CanUseTemporarySelectShortcut())
        {
            return;
        }

        // The tool is remembered before SetCurrentTool switches away from it.
        _temporarySelectReturnTool = _currentTool;
        _isTemporarySelectToolActive = true;
        SetCurrentTool(WorkspaceTool.Select);
        // RegularPolygon and any unlisted tool use the generic "previous tool" label.
        string returnToolName = _temporarySelectReturnTool switch
        {
            WorkspaceTool.Rectangle => Loc.K("Item.Rectangle"),
            WorkspaceTool.Circle => Loc.K("Item.Circle"),
            WorkspaceTool.Ellipse => Loc.K("Item.Ellipse"),
            WorkspaceTool.Line => Loc.K("Item.Line"),
            WorkspaceTool.Text => Loc.K("Item.Text"),
            _ => Loc.K("Tool.Previous")
        };
        UpdateStatus(Loc.F("Dynamic.010", $"Selezione temporanea attiva. Rilascia Ctrl per tornare a {returnToolName}."));
    }

    private void EndTemporarySelectShortcut(bool force = false)
    {
        if (!_isTemporarySelectToolActive)
        {
            return;
        }

        // Unless forced, the temporary Select stays while Ctrl is still held.
        if (!force && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            return;
        }

        WorkspaceTool returnTool = _temporarySelectReturnTool;
        _isTemporarySelectToolActive = false;
        // Resetting the saved tool to Select leaves no stale tool behind for the next activation.
        _temporarySelectReturnTool = WorkspaceTool.Select;
        // The drawing tool comes back only if no interaction is running. Otherwise Select stays
        // active.
        if (IsDrawingTool(returnTool) && _interactionMode == WorkspaceInteractionMode.None)
        {
            SetCurrentTool(returnTool);
        }
    }

    private void Window_PreviewKeyUp(object sender, WpfKeyEventArgs e)
    {
        // A release reported as Key.System, which WPF uses while Alt is involved, also ends the
        // temporary Select.
        if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl || e.Key == Key.System)
        {
            EndTemporarySelectShortcut();
        }

    }

    private bool TryHandleHistoryShortcut(object sender, WpfKeyEventArgs e)
    {
        // Undo is checked before redo. A match marks the key as handled and returns true so the
        // caller stops processing it.
        if (MatchesConfiguredShortcut("edit.undo", e))
        {
            Undo_Click(sender, new RoutedEventArgs());
            e.Handled = true;
            return true;
        }

        if (MatchesConfiguredShortcut("edit.redo", e))
        {
            Redo_Click(sender, new RoutedEventArgs());
            e.Handled = true;
            return true;
        }

        return false;
    }

    private bool IsTextEntryShortcutContext(WpfKeyEventArgs e)
    {
        // An open font family drop-down counts as text entry, so typing to search fonts is not
        // taken as a shortcut.
        if (FontFamilyComboBox?.IsDropDownOpen == true)
        {
            return true;
        }

        // Both the event's original source and the focused element are checked, since either may
        // be inside the text control.
        return IsTextInputTarget(e.OriginalSource as System.Windows.IInputElement) ||
               IsTextInputTarget(Keyboard.FocusedElement);
    }

    private bool IsTransformInspectorHistoryShortcutContext(WpfKeyEventArgs e)
    {
        TextBox? activeTextBox = FindTextBoxInputOwner(e.OriginalSource as DependencyObject) ??
                                 FindTextBoxInputOwner(Keyboard.FocusedElement as DependencyObject);
        // True only when the active text box is one of the seven position, size, scale or rotation
        // fields.
        return ReferenceEquals(activeTextBox, PosXTextBox) ||
               ReferenceEquals(activeTextBox, PosYTextBox) ||
               ReferenceEquals(activeTextBox, WidthTextBox) ||
               ReferenceEquals(activeTextBox, HeightTextBox) ||
               ReferenceEquals(activeTextBox, ScaleXPercentTextBox) ||
               ReferenceEquals(activeTextBox, ScaleYPercentTextBox) ||
               ReferenceEquals(activeTextBox, RotationTextBox);
    }

    /// <summary>
    /// Uses the same upward walk as IsTextInputTarget but stops only at a TextBox. It returns null
    /// when no ancestor is one.
    /// </summary>
    private static TextBox? FindTextBoxInputOwner(DependencyObject? source)
    {
        DependencyObject? current = source;
        while (current != null)
        {
            if (current is TextBox textBox)
            {
                return textBox;
            }

            current = current switch
            {
                Visual visual => VisualTreeHelper.GetParent(visual),
                System.Windows.Media.Media3D.Visual3D visual3D => VisualTreeHelper.GetParent(visual3D),
                FrameworkContentElement contentElement => contentElement.Parent,
                _ => null
            };
        }

        return null;
    }

    private void ReturnToSelectionFromEscape()
    {
        if (FontFamilyComboBox?.IsDropDownOpen == true)
        {
            FontFamilyComboBox.IsDropDownOpen = false;
        }

        // The pending modes are torn down one by one before the shared interaction state is reset
        // further down.
        ResetNumericInspectorValidation();
        CancelConstructionPointTool(false, false);
        CancelConstructionReferenceTool(false, false);
        if (_contextualHelpModeActive)
        {
            DeactivateContextualHelpMode(false);
        }
        if (ContextualHelpPanel?.Visibility == Visibility.Visible)
        {
            CloseContextualHelpPanel();
        }
        if (_pointMoveModeEnabled)
        {
            SetPointMoveMode(false);
        }
        if (_cameraVisionInteractionMode != CameraVisionInteractionMode.None)
        {
            SetCameraVisionInteractionMode(CameraVisionInteractionMode.None, false);
        }
        if (_jointSidePickPending)
        {
            ClearJointSidePickState();
        }
        if (_activeLinePathItem != null)
        {
            // A line path with at least two nodes is finished and kept. With fewer nodes there is
            // no segment yet, so it is discarded.
            if (_activeLinePathNodes.Count >= 2)
            {
                FinishAdvancedLinePath(false, false);
            }
            else
            {
                CancelAdvancedLinePath(true);
            }
        }
        // Only one creation path is undone: a live rectangle first, then a numeric shape, then any
        // other item being created.
        if (IsLiveRectangleCreation())
        {
            CancelRectangleCreation();
        }
        else if (IsLiveNumericShapeCreation())
        {
            CancelNumericShapeCreation();
        }
        else if (_creationItem != null)
        {
            // The item being created is removed from both the canvas and the item list, and all
            // creation parameters are reset for the next shape.
            WorkspaceItem canceledItem = _creationItem!;
            if (canceledItem.Visual != null)
            {
                WorkspaceCanvas.Children.Remove(canceledItem.Visual);
            }
            _workspaceItems.Remove(canceledItem);
            _creationItem = null;
            _creationRegularPolygonSides = 0;
            _creationRegularShapeKind = RegularShapeKind.Polygon;
            _creationPerfectShape = false;
            ResetRectangleNumericCreationState();
            ResetShapeNumericCreationState();
        }

        _pendingManualPerforationLine = false;
        ResetAdvancedLineNumericInputState();
        ResetDirectAngleMeasurementState();
        ResetAutomaticLineMeasurementState();
        ClearMeasurementOverlay();
        if (_selectedPinnedMeasurement != null)
        {
            SelectPinnedMeasurement(null);
        }
        ClearScissorArmedTarget();
        ClearNodeSelection();

        if (_selectionBoxVisual != null)
        {
            _selectionBoxVisual.Visibility = Visibility.Collapsed;
        }

        _selectionBoxKeepExistingSelection = false;
        // Drag, resize, rotation and node editing state is cleared, so no half-finished gesture
        // carries over to the Select tool.
        _interactionMode = WorkspaceInteractionMode.None;
        _activeTextWaveNodeIndex = -1;
        _rectangleCornerRadiusDragTracking = false;
        CancelShapeCornerNumericInputPreview();
        _activeResizeHandle = ResizeHandleKind.None;
        _activeResizeAnchorMode = ResizeAnchorMode.OppositeHandle;
        _activeNodeIndex = -1;
        _isPanning = false;
        _dragMovementStarted = false;
        _nodeDragMovementStarted = false;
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
        // Mouse capture and any forced cursor are released, since no drag owns them any more.
        WorkspaceCanvas.ReleaseMouseCapture();
        WpfMouse.OverrideCursor = null;
        HideSnapCadGuide();
        ClearWorkspaceCreationProjectionGuide();
        // Clearing focus and then focusing the canvas takes typing out of the inspector fields, so
        // the following shortcuts go to the workspace.
        WpfKeyboard.ClearFocus();
        WorkspaceCanvas.Focus();
        // The Select tool is set after every reset above, so switching tools starts from an idle
        // state.
        SetCurrentTool(WorkspaceTool.Select);
        UpdateOperationPanelUI();
        RefreshLaserPreviewDiagnostics();
        RefreshCamPreviewOverlayFromCurrentWorkspace();
        QueueSkiaWorkspaceRenderRefresh();
        UpdateStatus(_selectedItems.Count == 0 ? "Selezione attiva. Nessun elemento selezionato." : Loc.F("Dynamic.011", $"Selezione attiva. Selezionato: {BuildSelectionStatusText()}"));
    }
}
