using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the workspace layer for one import source, trying options in a fixed order so
        /// that repeated calls with the same dictionary and key give the same layer. Speed, power,
        /// passes and output are applied to a reused layer only while it holds no attached items; a
        /// created layer always takes the valid ones.
        /// </summary>
        private WorkspaceLayer EnsureImportedWorkspaceLayer(IDictionary<string, string> layerIdsBySourceKey, string sourceKind, string sourceKey, string sourceName, string? sourceColor, OperationKind operation, double? workSpeed = null, double? powerPercent = null, int? passes = null, bool? outputEnabled = null)
        {
            EnsureDefaultWorkspaceLayers();

            // Whitespace is collapsed before building the key, so a null kind with key "  red
            // fill " gives the map key "Import|red fill", and a blank key becomes "default".
            var normalizedSourceKind = NormalizeImportedLayerText(sourceKind, "Import");
            var normalizedSourceKey = NormalizeImportedLayerText(sourceKey, "default");
            var mapKey = normalizedSourceKind + "|" + normalizedSourceKey;

            // A stored id whose layer no longer exists fails GetLayerById and falls through, so
            // the key is remapped to whatever the later steps find.
            if (layerIdsBySourceKey.TryGetValue(mapKey, out var mappedLayerId) && GetLayerById(mappedLayerId) is WorkspaceLayer mappedLayer)
            {
                return mappedLayer;
            }

            // Any operation other than Guide, EngraveFill or Engrave is treated as Cut from here
            // on.
            var normalizedOperation = operation == OperationKind.Guide
                ? OperationKind.Guide
                : (operation == OperationKind.EngraveFill ? OperationKind.EngraveFill : (operation == OperationKind.Engrave ? OperationKind.Engrave : OperationKind.Cut));
            // This is the unsuffixed base name, so only a layer that still carries exactly this
            // name (case aside) can be picked up below; a layer created earlier with a " (2)"
            // suffix will not match.
            var desiredName = BuildImportedLayerBaseName(normalizedSourceKind, sourceName, normalizedSourceKey);

            // The construction layer is excluded, and so is any layer already claimed by another
            // key in this import, which keeps two source keys from landing on one layer through a
            // shared name.
            var existingType = _workspaceLayers.FirstOrDefault(layer =>
                !IsConstructionWorkspaceLayer(layer.Id) &&
                layer.Operation == normalizedOperation &&
                string.Equals(layer.Name, desiredName, StringComparison.OrdinalIgnoreCase) &&
                !IsImportedLayerAlreadyMapped(layerIdsBySourceKey, layer.Id));

            if (existingType != null)
            {
                // Settings are written only if no attached item sits on the layer yet, so a layer
                // that already carries work keeps its speed and power.
                ApplyImportedSettingsWhenLayerIsEmpty(existingType, workSpeed, powerPercent, passes, outputEnabled);
                layerIdsBySourceKey[mapKey] = existingType.Id;
                return existingType;
            }

            // Only Cut and Engrave have a default layer to reuse; Guide and EngraveFill sources go
            // straight to creating a layer.
            var reusableDefaultLayer = TryGetReusableDefaultLayerForImport(layerIdsBySourceKey, normalizedOperation);
            if (reusableDefaultLayer != null)
            {
                ApplyImportedSettingsWhenLayerIsEmpty(reusableDefaultLayer, workSpeed, powerPercent, passes, outputEnabled);
                layerIdsBySourceKey[mapKey] = reusableDefaultLayer.Id;
                return reusableDefaultLayer;
            }

            var newLayer = CreateDefaultLayer(normalizedOperation, _workspaceLayers.Count);
            // The default layer's id is replaced with a new Guid in the 32-hex-digit "N" format.
            newLayer.Id = Guid.NewGuid().ToString("N");
            newLayer.Operation = normalizedOperation;
            // If the base name is taken, a suffix is added: a second source named like an existing
            // layer becomes "... (2)".
            newLayer.Name = BuildUniqueImportedLayerName(normalizedSourceKind, sourceName, normalizedSourceKey);
            // A colour that can't be parsed or is fully transparent yields null, and the next free
            // palette colour is used instead.
            newLayer.Color = NormalizeImportedLayerColor(sourceColor) ?? GetNextAvailableLayerColor();
            // Same validation as ApplyImportedSettingsWhenLayerIsEmpty: speed must be finite and
            // above zero, power is clamped to 0–100 (140 becomes 100, -5 becomes 0) and passes
            // below 1 become 1; anything rejected keeps the value from CreateDefaultLayer.
            newLayer.WorkSpeed = workSpeed.HasValue && double.IsFinite(workSpeed.Value) && workSpeed.Value > 0 ? workSpeed.Value : newLayer.WorkSpeed;
            newLayer.PowerPercent = powerPercent.HasValue && double.IsFinite(powerPercent.Value) ? Math.Clamp(powerPercent.Value, 0, 100) : newLayer.PowerPercent;
            newLayer.Passes = passes.HasValue ? Math.Max(1, passes.Value) : newLayer.Passes;
            newLayer.IsOutputEnabled = outputEnabled ?? newLayer.IsOutputEnabled;
            // Appended last by giving it the current count as its order; NormalizeLayerOrders then
            // renumbers the whole list.
            newLayer.Order = _workspaceLayers.Count;
            _workspaceLayers.Add(newLayer);
            NormalizeLayerOrders();
            layerIdsBySourceKey[mapKey] = newLayer.Id;
            return newLayer;
        }

        /// <summary>
        /// Offers the default Cut or Engrave layer to an import, but only if no key in this import
        /// has claimed it yet and it still carries the requested operation; a default layer whose
        /// operation has been changed is not reused.
        /// </summary>
        private WorkspaceLayer? TryGetReusableDefaultLayerForImport(IDictionary<string, string> layerIdsBySourceKey, OperationKind operation)
        {
            var defaultLayerId = operation switch
            {
                OperationKind.Cut => DefaultCutLayerId,
                OperationKind.Engrave => DefaultEngraveLayerId,
                _ => null
            };

            if (string.IsNullOrWhiteSpace(defaultLayerId) || IsImportedLayerAlreadyMapped(layerIdsBySourceKey, defaultLayerId))
            {
                return null;
            }

            var layer = GetLayerById(defaultLayerId);
            return layer != null && layer.Operation == operation ? layer : null;
        }

        private static bool IsImportedLayerAlreadyMapped(IDictionary<string, string> layerIdsBySourceKey, string layerId)
        {
            // Linear scan over all mapped ids with an ordinal, case-sensitive comparison.
            return layerIdsBySourceKey.Values.Contains(layerId, StringComparer.Ordinal);
        }

        private void ApplyImportedSettingsWhenLayerIsEmpty(WorkspaceLayer layer, double? workSpeed, double? powerPercent, int? passes, bool? outputEnabled)
        {
            // Detached items are not counted, so a layer whose only items are detached still takes
            // the imported settings.
            var hasImportedItemsOnLayer = _workspaceItems.Any(item =>
                !item.IsLayerDetached &&
                string.Equals(item.LayerId, layer.Id, StringComparison.Ordinal));
            if (hasImportedItemsOnLayer)
            {
                return;
            }

            if (workSpeed.HasValue && double.IsFinite(workSpeed.Value) && workSpeed.Value > 0)
            {
                layer.WorkSpeed = workSpeed.Value;
            }

            if (powerPercent.HasValue && double.IsFinite(powerPercent.Value))
            {
                layer.PowerPercent = Math.Clamp(powerPercent.Value, 0, 100);
            }

            if (passes.HasValue)
            {
                layer.Passes = Math.Max(1, passes.Value);
            }

            if (outputEnabled.HasValue)
            {
                layer.IsOutputEnabled = outputEnabled.Value;
            }
        }

        /// <summary>
        /// Appends " (2)", " (3)" and so on until no layer has the name, compared without case. The
        /// base is already at most 72 characters, so it is only cut further once the suffix passes
        /// 8 characters: " (100000)" is 9, leaving 71 for the base and 80 in total.
        /// </summary>
        private string BuildUniqueImportedLayerName(string sourceKind, string sourceName, string sourceKey)
        {
            var baseName = BuildImportedLayerBaseName(sourceKind, sourceName, sourceKey);
            var candidate = baseName;
            var suffix = 2;

            while (_workspaceLayers.Any(layer => string.Equals(layer.Name, candidate, StringComparison.OrdinalIgnoreCase)))
            {
                // The post-increment means the first collision produces " (2)" and each further
                // pass tries the next number.
                var suffixText = $" ({suffix++})";
                const int MaxLayerNameLength = 80;
                // At least one base character is always kept, however long the suffix grows.
                var availableBaseLength = Math.Max(1, MaxLayerNameLength - suffixText.Length);
                var boundedBaseName = baseName.Length > availableBaseLength
                    ? baseName.Substring(0, availableBaseLength).TrimEnd()
                    : baseName;
                candidate = boundedBaseName + suffixText;
            }

            return candidate;
        }

        /// <summary>
        /// Prefixes the source kind unless the name already starts with the kind followed by a
        /// space, or equals it. With kind "Import", the name "Import layer 3" is kept as is, while
        /// "Red" becomes "Import - Red". The result is capped at 72 characters and trailing spaces
        /// are trimmed.
        /// </summary>
        private static string BuildImportedLayerBaseName(string sourceKind, string sourceName, string sourceKey)
        {
            const int MaxLayerNameLength = 72;
            // A null or whitespace-only name falls back to the source key, which the caller has
            // already normalised.
            var normalizedName = NormalizeImportedLayerText(sourceName, sourceKey);
            var candidate = normalizedName.StartsWith(sourceKind + " ", StringComparison.OrdinalIgnoreCase) || string.Equals(normalizedName, sourceKind, StringComparison.OrdinalIgnoreCase)
                ? normalizedName
                : sourceKind + " - " + normalizedName;

            return candidate.Length <= MaxLayerNameLength
                ? candidate
                : candidate.Substring(0, MaxLayerNameLength).TrimEnd();
        }

        private static string NormalizeImportedLayerText(string? value, string fallback)
        {
            // Any whitespace run, tabs and line breaks included, becomes one space before
            // trimming; the fallback is returned exactly as passed in.
            var normalized = Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
            return normalized.Length > 0 ? normalized : fallback;
        }

        /// <summary>
        /// Returns a hex string for a parseable, visible colour. Full transparency is rejected so
        /// the caller falls back to a palette colour, and partial alpha is raised to opaque, which
        /// changes only the copy in the local struct.
        /// </summary>
        private static string? NormalizeImportedLayerColor(string? colorText)
        {
            if (!TryParseColor(colorText, out var color))
            {
                return null;
            }

            if (color.A == 0)
            {
                return null;
            }

            if (color.A < 255)
            {
                color.A = 255;
            }

            return ColorToHex(color);
        }

        /// <summary>
        /// Attaches an item to an imported layer: the item takes the layer's operation and is
        /// re-attached, and with clearItemOverrides its own speed and power overrides are dropped
        /// so the layer's values govern it.
        /// </summary>
        private static void AssignItemToImportedLayer(WorkspaceItem item, WorkspaceLayer layer, bool clearItemOverrides)
        {
            item.LayerId = layer.Id;
            item.Operation = layer.Operation;
            item.IsLayerDetached = false;
            if (clearItemOverrides)
            {
                item.WorkSpeedOverride = null;
                item.PowerPercentOverride = null;
            }
        }

        private void RefreshImportedLayerUi()
        {
            // Layer orders are renumbered before the layer rows are rebuilt, so the panel shows
            // the normalised order.
            NormalizeLayerOrders();
            RefreshLayerRowsPanel();
            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();
        }

        /// <summary>
        /// A session counts as active only when both the editor and the item being edited are set.
        /// </summary>
        private bool IsInlineTextEditingActive => _inlineTextEditor != null && _inlineTextEditingItem != null;

        private void StartInlineTextCreation(Point canvasPoint)
        {
            // An open session is committed first, without a tool change, so only one inline editor
            // exists at a time.
            if (IsInlineTextEditingActive)
            {
                FinishInlineTextEditing(commit: true, returnToSelectTool: false);
            }

            // The undo snapshot is taken before the item is added, so undoing removes the new text
            // item entirely.
            SaveStateForUndo("AddTextInline");

            var item = WorkspaceItem.CreateText(canvasPoint.X, canvasPoint.Y, string.Empty);
            ApplyDefaultTextSettings(item);
            // Starts at minimum width because the text is empty; the height keeps the default if
            // that is larger than the minimum.
            item.Width = GetItemMinimumSize(item);
            item.Height = Math.Max(GetItemMinimumSize(item), item.Height);
            ApplySelectedLayerToNewItem(item);
            ApplyConstructionModeToNewItem(item);

            AddWorkspaceItem(item);
            SelectItem(item);

            _inlineTextEditingItem = item;
            // A false flag tells the first TextChanged to size the item from its click-point
            // top-left rather than around its centre; the starting height is stored so clearing
            // all the text can restore it.
            _inlineTextCenterEstablished = false;
            _inlineTextInitialHeight = item.Height;
            var editor = CreateInlineTextInputSink(item);
            _inlineTextEditor = editor;

            WorkspaceCanvas.Children.Add(editor);
            // The editor sits on top, with the caret line just beneath it at int.MaxValue - 1.
            Panel.SetZIndex(editor, int.MaxValue);
            CreateInlineTextCaret();
            UpdateInlineTextEditorBounds();
            UpdateInlineTextCaretPosition(true);
            RefreshSelectionVisuals();
            UpdateInspector();
            QueueSkiaWorkspaceRenderRefresh();
            UpdateStatus("Testo: scrivi direttamente sulla griglia. Invio conferma, Esc annulla.");

            // Focus is deferred to Input priority so it is applied after the current input has
            // been processed. The reference check drops the callback if this session was already
            // finished or replaced by the time it runs.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                if (!ReferenceEquals(_inlineTextEditor, editor))
                {
                    return;
                }

                editor.Focus();
                Keyboard.Focus(editor);
                editor.CaretIndex = editor.Text.Length;
                UpdateInlineTextCaretPosition(resetBlink: true);
            }));
        }

        /// <summary>
        /// Builds a TextBox used only as a keyboard sink: it is 1×1, fully transparent, at opacity
        /// 0 and not hit-testable, so the item's own rendering shows the text and a separate Line
        /// shows the caret. AcceptsReturn and AcceptsTab are false and wrapping is off, keeping the
        /// text on one line, and MaxLength caps it at 2000 characters.
        /// </summary>
        private TextBox CreateInlineTextInputSink(WorkspaceItem item)
        {
            var editor = new TextBox
            {
                Text = item.Text ?? string.Empty,
                AcceptsReturn = false,
                AcceptsTab = false,
                TextWrapping = TextWrapping.NoWrap,
                Width = 1,
                Height = 1,
                MinWidth = 1,
                MinHeight = 1,
                MaxLength = 2000,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = Brushes.Transparent,
                CaretBrush = Brushes.Transparent,
                SelectionBrush = Brushes.Transparent,
                Opacity = 0,
                Focusable = true,
                IsTabStop = false,
                IsHitTestVisible = false,
                ToolTip = null
            };

            // Spell checking is off, so no spelling marks or suggestions attach to the hidden box.
            SpellCheck.SetIsEnabled(editor, false);
            editor.TextChanged += InlineTextEditor_TextChanged;
            editor.SelectionChanged += InlineTextEditor_SelectionChanged;
            editor.LostKeyboardFocus += InlineTextEditor_LostKeyboardFocus;

            return editor;
        }

        /// <summary>
        /// Any previous caret and timer are removed first, so at most one caret line and one blink
        /// timer exist; the timer then toggles visibility every 520 ms.
        /// </summary>
        private void CreateInlineTextCaret()
        {
            RemoveInlineTextCaret();

            // Endpoints and thickness are left unset here; UpdateInlineTextCaretPosition fills
            // them in from the item and the zoom.
            _inlineTextCaret = new Line
            {
                Stroke = new SolidColorBrush(Color.FromRgb(0xEE, 0xF5, 0xFF)),
                StrokeStartLineCap = PenLineCap.Square,
                StrokeEndLineCap = PenLineCap.Square,
                IsHitTestVisible = false,
                SnapsToDevicePixels = true
            };

            WorkspaceCanvas.Children.Add(_inlineTextCaret);
            Panel.SetZIndex(_inlineTextCaret, int.MaxValue - 1);
            _inlineTextCaretVisible = true;

            _inlineTextCaretTimer = new DispatcherTimer(DispatcherPriority.Input)
            {
                Interval = TimeSpan.FromMilliseconds(520)
            };
            _inlineTextCaretTimer.Tick += InlineTextCaretTimer_Tick;
            _inlineTextCaretTimer.Start();
        }

        private void InlineTextCaretTimer_Tick(object? sender, EventArgs e)
        {
            // A tick that arrives after the session ended changes nothing.
            if (_inlineTextCaret == null || !IsInlineTextEditingActive)
            {
                return;
            }

            _inlineTextCaretVisible = !_inlineTextCaretVisible;
            _inlineTextCaret.Visibility = _inlineTextCaretVisible ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Shows the caret and restarts the timer, so after each keystroke or caret move it stays
        /// visible for a full interval before blinking.
        /// </summary>
        private void ResetInlineTextCaretBlink()
        {
            _inlineTextCaretVisible = true;
            if (_inlineTextCaret != null)
            {
                _inlineTextCaret.Visibility = Visibility.Visible;
            }

            if (_inlineTextCaretTimer != null)
            {
                _inlineTextCaretTimer.Stop();
                _inlineTextCaretTimer.Start();
            }
        }

        /// <summary>
        /// Copies the editor's text into the item and resizes it. hadText is true once the item
        /// held text or its centre was fixed earlier, which decides whether the resize keeps the
        /// centre. Typing "A" into a fresh item sizes it from its top-left and fixes the centre;
        /// deleting everything shrinks it to minimum width and its starting height, re-centred on
        /// the old centre; typing again keeps that centre.
        /// </summary>
        private void InlineTextEditor_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!ReferenceEquals(sender, _inlineTextEditor) || _inlineTextEditingItem == null || _inlineTextEditor == null)
            {
                return;
            }

            var item = _inlineTextEditingItem;
            var hadText = !string.IsNullOrEmpty(item.Text) || _inlineTextCenterEstablished;
            // The centre is read before the text changes, so it describes the item as it was shown
            // before this edit.
            var centerX = item.X + item.Width * 0.5;
            var centerY = item.Y + item.Height * 0.5;

            item.Text = _inlineTextEditor.Text;
            if (string.IsNullOrEmpty(item.Text))
            {
                item.Width = GetItemMinimumSize(item);
                item.Height = _inlineTextInitialHeight;
                if (hadText)
                {
                    item.X = centerX - item.Width * 0.5;
                    item.Y = centerY - item.Height * 0.5;
                }
            }
            else
            {
                ResizeTextItemAfterTypographyChange(item, preserveCenter: hadText);
                _inlineTextCenterEstablished = true;
            }

            ApplyItemToVisual(item);
            UpdateInlineTextEditorBounds();
            UpdateInlineTextInspectorFields(item);
            RefreshSelectionVisuals();
            QueueSkiaWorkspaceRenderRefresh();
            UpdateInlineTextCaretPosition(resetBlink: true);
        }

        /// <summary>
        /// Arrow keys, Home, End and clicks inside the text change the selection, and the caret
        /// line follows.
        /// </summary>
        private void InlineTextEditor_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (!ReferenceEquals(sender, _inlineTextEditor))
            {
                return;
            }

            UpdateInlineTextCaretPosition(resetBlink: true);
        }

        /// <summary>
        /// Only the editor's position tracks the item, pinned to its top-left corner; its size is
        /// held at 1×1.
        /// </summary>
        private void UpdateInlineTextEditorBounds()
        {
            if (_inlineTextEditor == null || _inlineTextEditingItem == null)
            {
                return;
            }

            _inlineTextEditor.Width = 1;
            _inlineTextEditor.Height = 1;
            Canvas.SetLeft(_inlineTextEditor, _inlineTextEditingItem.X);
            Canvas.SetTop(_inlineTextEditor, _inlineTextEditingItem.Y);
        }

        /// <summary>
        /// Draws the caret at the text offset, spanning the item's height plus half a screen pixel
        /// above and below, since the padding is 0.5 divided by the zoom (0.25 canvas units at 2×).
        /// The stroke is 1.35 screen pixels clamped to 0.45–1.8 canvas units: 1.35 at 1×, 0.45 at
        /// 4× (0.3375 raised) and 1.8 at 0.5× (2.7 lowered). The zoom is floored at 0.05 to keep
        /// the divisions finite.
        /// </summary>
        private void UpdateInlineTextCaretPosition(bool resetBlink)
        {
            if (_inlineTextCaret == null || _inlineTextEditor == null || _inlineTextEditingItem == null)
            {
                return;
            }

            var item = _inlineTextEditingItem;
            // The index is clamped to the text length, so a stale caret index can't run past the
            // end.
            var caretIndex = Math.Clamp(_inlineTextEditor.CaretIndex, 0, (_inlineTextEditor.Text ?? string.Empty).Length);
            var offsetX = GetInlineTextCaretOffsetX(item, caretIndex);
            var zoomScale = Math.Max(0.05, GetWorkspaceZoomScale());
            var verticalBoundsPadding = 0.5 / zoomScale;
            _inlineTextCaret.X1 = item.X + offsetX;
            _inlineTextCaret.X2 = item.X + offsetX;
            _inlineTextCaret.Y1 = item.Y - verticalBoundsPadding;
            _inlineTextCaret.Y2 = item.Y + Math.Max(GetItemMinimumSize(item), item.Height) + verticalBoundsPadding;
            _inlineTextCaret.StrokeThickness = Math.Clamp(1.35 / zoomScale, 0.45, 1.8);

            if (resetBlink)
            {
                ResetInlineTextCaretBlink();
            }
        }

        /// <summary>
        /// Measures where the caret falls: 0 at the start or with no text, the full item width at
        /// the end. In between it measures a clone holding only the text before the caret at the
        /// item's height; if that fails it splits the width evenly per character, so a width of 100
        /// with 10 characters and the caret at 3 gives 30.
        /// </summary>
        private double GetInlineTextCaretOffsetX(WorkspaceItem item, int caretIndex)
        {
            var text = item.Text ?? string.Empty;
            if (caretIndex <= 0 || text.Length == 0)
            {
                return 0;
            }

            if (caretIndex >= text.Length)
            {
                return Math.Max(0, item.Width);
            }

            var prefixItem = item.Clone();
            prefixItem.Text = text.Substring(0, caretIndex);
            prefixItem.Width = Math.Max(GetItemMinimumSize(prefixItem), item.Width);
            prefixItem.Height = item.Height;

            if (TryGetTextNaturalSizeForHeight(prefixItem, item.Height, out var prefixSize))
            {
                // The measured prefix is clamped to the item's width, so the caret never lands to
                // the right of the item.
                return Math.Clamp(prefixSize.Width, 0, Math.Max(0, item.Width));
            }

            return Math.Clamp(item.Width * caretIndex / Math.Max(1.0, text.Length), 0, item.Width);
        }

        /// <summary>
        /// Mirrors the text and the size into the inspector while typing, but only when the edited
        /// item is the primary selection.
        /// </summary>
        private void UpdateInlineTextInspectorFields(WorkspaceItem item)
        {
            if (!ReferenceEquals(item, _selectedItem))
            {
                return;
            }

            // The flag is raised around these writes and cleared in finally, even if one of them
            // throws.
            _isUpdatingInspector = true;
            try
            {
                if (TextContentTextBox != null)
                {
                    TextContentTextBox.Text = item.Text ?? string.Empty;
                }
                if (WidthTextBox != null)
                {
                    WidthTextBox.Text = FormatInspectorNumericResult(item.Width);
                }
                if (HeightTextBox != null)
                {
                    HeightTextBox.Text = FormatInspectorNumericResult(item.Height);
                }
            }
            finally
            {
                _isUpdatingInspector = false;
            }
        }

        /// <summary>
        /// Losing focus commits the text and returns to the select tool, but the check is deferred:
        /// if focus is back inside the editor when the callback runs, nothing happens. The closing
        /// flag is checked both now and in the callback so nothing runs while
        /// FinishInlineTextEditing is tearing the session down.
        /// </summary>
        private void InlineTextEditor_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (_inlineTextEditorClosing || !ReferenceEquals(sender, _inlineTextEditor))
            {
                return;
            }

            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                if (_inlineTextEditorClosing || _inlineTextEditor == null || _inlineTextEditor.IsKeyboardFocusWithin)
                {
                    return;
                }

                FinishInlineTextEditing(commit: true, returnToSelectTool: true);
            }));
        }

        /// <summary>
        /// Handles Enter and Escape while the hidden editor holds keyboard focus: Enter commits,
        /// Escape cancels and removes the item, and both mark the event handled. Every other key
        /// returns false, so the caller carries on and the TextBox still gets ordinary typing.
        /// </summary>
        private bool TryHandleInlineTextEditorKeyDown(KeyEventArgs e)
        {
            if (!IsInlineTextEditingActive || _inlineTextEditor == null)
            {
                return false;
            }

            var editorHasKeyboardFocus = _inlineTextEditor.IsKeyboardFocusWithin || ReferenceEquals(Keyboard.FocusedElement, _inlineTextEditor);
            if (!editorHasKeyboardFocus)
            {
                return false;
            }

            if (e.Key == Key.Enter)
            {
                FinishInlineTextEditing(commit: true, returnToSelectTool: true);
                e.Handled = true;
                return true;
            }

            if (e.Key == Key.Escape)
            {
                FinishInlineTextEditing(commit: false, returnToSelectTool: true);
                e.Handled = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stops and unsubscribes the blink timer and removes the caret line; parts that are
        /// already gone are skipped.
        /// </summary>
        private void RemoveInlineTextCaret()
        {
            if (_inlineTextCaretTimer != null)
            {
                _inlineTextCaretTimer.Stop();
                _inlineTextCaretTimer.Tick -= InlineTextCaretTimer_Tick;
                _inlineTextCaretTimer = null;
            }

            if (_inlineTextCaret != null)
            {
                WorkspaceCanvas.Children.Remove(_inlineTextCaret);
                _inlineTextCaret = null;
            }

            _inlineTextCaretVisible = false;
        }

        /// <summary>
        /// Drops the editor and caret when the workspace is restored, without touching the item,
        /// the selection or the status text, unlike FinishInlineTextEditing; the closing flag is
        /// also reset.
        /// </summary>
        private void RemoveInlineTextEditorOverlayForWorkspaceRestore()
        {
            RemoveInlineTextCaret();

            if (_inlineTextEditor != null)
            {
                _inlineTextEditor.TextChanged -= InlineTextEditor_TextChanged;
                _inlineTextEditor.SelectionChanged -= InlineTextEditor_SelectionChanged;
                _inlineTextEditor.LostKeyboardFocus -= InlineTextEditor_LostKeyboardFocus;
                WorkspaceCanvas.Children.Remove(_inlineTextEditor);
            }

            _inlineTextEditor = null;
            _inlineTextEditingItem = null;
            _inlineTextCenterEstablished = false;
            _inlineTextEditorClosing = false;
        }

        /// <summary>
        /// Ends the session. The closing flag blocks re-entry, and the text is read before
        /// teardown. The session fields are cleared before the item is removed or selected, so
        /// those calls already see no active session.
        /// </summary>
        private void FinishInlineTextEditing(bool commit, bool returnToSelectTool)
        {
            if (_inlineTextEditorClosing || _inlineTextEditor == null || _inlineTextEditingItem == null)
            {
                return;
            }

            _inlineTextEditorClosing = true;

            var editor = _inlineTextEditor;
            var item = _inlineTextEditingItem;
            var textValue = editor.Text ?? string.Empty;

            try
            {
                RemoveInlineTextCaret();
                editor.TextChanged -= InlineTextEditor_TextChanged;
                editor.SelectionChanged -= InlineTextEditor_SelectionChanged;
                editor.LostKeyboardFocus -= InlineTextEditor_LostKeyboardFocus;
                WorkspaceCanvas.Children.Remove(editor);

                _inlineTextEditor = null;
                _inlineTextEditingItem = null;
                _inlineTextCenterEstablished = false;

                // Blank or whitespace-only text removes the item even on commit. No undo entry is
                // pushed because the snapshot taken in StartInlineTextCreation already predates
                // the item.
                if (!commit || string.IsNullOrWhiteSpace(textValue))
                {
                    RemoveWorkspaceItem(item, pushUndo: false);
                    SelectItem(null);
                    UpdateStatus(commit ? "Testo vuoto: inserimento annullato." : "Inserimento testo annullato.");
                }
                else
                {
                    item.Text = textValue;
                    // The final resize uses the method's default centre handling rather than the
                    // preserveCenter choice made while typing.
                    ResizeTextItemAfterTypographyChange(item);
                    ApplyItemToVisual(item);
                    SelectItem(item);
                    UpdateStatus("Testo inserito. Puoi modificarlo dal pannello Testo/Font.");
                }

                UpdateOperationPanelUI();
                RefreshSelectionVisuals();
                UpdateInspector();
                RefreshLaserPreviewDiagnostics(null);
                RefreshCamPreviewOverlayFromCurrentWorkspace();
                QueueSkiaWorkspaceRenderRefresh();
            }
            finally
            {
                // Cleared in finally so a refresh that throws can't leave later sessions blocked
                // by the guard at the top.
                _inlineTextEditorClosing = false;
            }

            // The tool switch and the canvas focus come after the flag is cleared, so a focus
            // change they cause goes through the normal handling.
            if (returnToSelectTool && _currentTool != WorkspaceTool.Select)
            {
                SetCurrentTool(WorkspaceTool.Select);
            }

            WorkspaceCanvas.Focus();
        }

        /// <summary>
        /// Builds an independent copy for undo: items, layers and measurements are cloned, and the
        /// selection is stored as item ids, skipping blank ones. Node indices are saved sorted.
        /// </summary>
        private WorkspaceSnapshot CreateWorkspaceSnapshot()
        {
            return new WorkspaceSnapshot
            {
                Items = _workspaceItems.Select(item => item.Clone()).ToList(),
                Layers = _workspaceLayers.Select(layer => layer.Clone()).ToList(),
                Measurements = _pinnedMeasurements.Select(ClonePinnedMeasurement).ToList(),
                AssemblyGuide = _assemblyGuideState.Clone(),
                SelectedLayerId = _selectedLayerId,
                PrimarySelectedItemId = _selectedItem?.Id,
                SelectedItemIds = GetSelectedItems().Select(item => item.Id).Where(id => !string.IsNullOrWhiteSpace(id)).ToList(),
                ActiveNodeIndex = _activeNodeIndex,
                SelectedNodeIndices = _selectedNodeIndices.OrderBy(index => index).ToList(),
                PinnedMeasureCounter = _pinnedMeasureCounter,
                SelectedPinnedMeasurementIndex = _selectedPinnedMeasurement?.Index
            };
        }

        /// <summary>
        /// Same shape as CreateWorkspaceSnapshot, but the lists are new while the item, layer and
        /// measurement objects inside them are the live ones; only the assembly guide state is
        /// cloned.
        /// </summary>
        private WorkspaceSnapshot CaptureCurrentWorkspaceForHistoryTransfer()
        {
            return new WorkspaceSnapshot
            {
                Items = _workspaceItems.ToList(),
                Layers = _workspaceLayers.ToList(),
                Measurements = _pinnedMeasurements.ToList(),
                AssemblyGuide = _assemblyGuideState.Clone(),
                SelectedLayerId = _selectedLayerId,
                PrimarySelectedItemId = _selectedItem?.Id,
                SelectedItemIds = GetSelectedItems().Select(item => item.Id).Where(id => !string.IsNullOrWhiteSpace(id)).ToList(),
                ActiveNodeIndex = _activeNodeIndex,
                SelectedNodeIndices = _selectedNodeIndices.OrderBy(index => index).ToList(),
                PinnedMeasureCounter = _pinnedMeasureCounter,
                SelectedPinnedMeasurementIndex = _selectedPinnedMeasurement?.Index
            };
        }

        /// <summary>
        /// Copies each field one for one, except that a blank colour is given a fixed default and a
        /// stroke scale of zero or less becomes 1.0.
        /// </summary>
        private static PinnedMeasurementAnnotation ClonePinnedMeasurement(PinnedMeasurementAnnotation source)
        {
            return new PinnedMeasurementAnnotation
            {
                Index = source.Index,
                Kind = source.Kind,
                Start = source.Start,
                End = source.End,
                AngleSecondEnd = source.AngleSecondEnd,
                LabelOffsetX = source.LabelOffsetX,
                LabelOffsetY = source.LabelOffsetY,
                ColorHex = string.IsNullOrWhiteSpace(source.ColorHex) ? "#FFFFD668" : source.ColorHex,
                StrokeScale = source.StrokeScale <= 0 ? 1.0 : source.StrokeScale,
                ShowArrowheads = source.ShowArrowheads,
                ConstraintSourceItemId = source.ConstraintSourceItemId,
                ConstraintTargetItemId = source.ConstraintTargetItemId,
                ConstraintTargetEdge = source.ConstraintTargetEdge,
                ConstraintSourceReference = source.ConstraintSourceReference,
                ConstraintDistanceMm = source.ConstraintDistanceMm,
                ConstraintDirectionSign = source.ConstraintDirectionSign,
                IsPermanentDistanceConstraint = source.IsPermanentDistanceConstraint
            };
        }

        /// <summary>
        /// Exact ordinal comparison with the construction layer id.
        /// </summary>
        private bool IsConstructionWorkspaceLayer(string? layerId) =>
            string.Equals(layerId, ConstructionLayerId, StringComparison.Ordinal);

        /// <summary>
        /// The construction layer is a guide layer with its output permanently off. A new layer is
        /// appended last; forceRestyle also resets the name, colour and operation of an existing one.
        /// </summary>
        private WorkspaceLayer EnsureConstructionWorkspaceLayer(bool forceRestyle)
        {
            var layer = GetLayerById(ConstructionLayerId);
            if (layer is null)
            {
                // A new layer is appended after all others and its styling is forced, since it
                // starts with no name, colour or operation.
                layer = new WorkspaceLayer { Id = ConstructionLayerId, Order = _workspaceLayers.Count };
                _workspaceLayers.Add(layer);
                forceRestyle = true;
                NormalizeLayerOrders();
            }

            if (forceRestyle)
            {
                layer.Name = ConstructionLayerName;
                layer.Color = ConstructionLayerColor;
                layer.Operation = OperationKind.Guide;
            }

            // Output is switched off on every call, not only on restyle, so a change made
            // elsewhere is undone whenever the layer is ensured.
            layer.IsOutputEnabled = false;
            return layer;
        }

        /// <summary>
        /// Moving an item onto the construction layer remembers its layer, so turning it back into
        /// normal geometry restores it (or returnLayerId, or the cut layer).
        /// </summary>
        private void SetItemConstructionGeometryState(WorkspaceItem item, bool inConstruction, string? returnLayerId = null)
        {
            if (inConstruction)
            {
                // The return layer is recorded only when the item isn't already on the
                // construction layer, so repeated calls keep the first one; an item with no layer
                // records returnLayerId instead.
                if (!IsConstructionWorkspaceLayer(item.LayerId))
                {
                    item.ConstructionSourceLayerId = item.LayerId ?? returnLayerId;
                }

                var constructionLayer = EnsureConstructionWorkspaceLayer(forceRestyle: false);
                item.IsConstructionGeometry = true;
                item.IsLayerDetached = false;
                item.LayerId = constructionLayer.Id;
                item.Operation = constructionLayer.Operation;
                return;
            }

            // An item that is neither flagged nor on the construction layer has nothing to
            // restore.
            if (!item.IsConstructionGeometry && !IsConstructionWorkspaceLayer(item.LayerId))
            {
                return;
            }

            // Looks up the recorded layer, then returnLayerId, then the default cut id. A result
            // that is the construction layer is discarded, and if nothing usable is found the item
            // is given the default cut id and the Cut operation whether or not that layer exists.
            var restored = GetLayerById(item.ConstructionSourceLayerId ?? returnLayerId ?? DefaultCutLayerId);
            if (restored is not null && IsConstructionWorkspaceLayer(restored.Id))
            {
                restored = null;
            }

            item.IsConstructionGeometry = false;
            item.LayerId = restored?.Id ?? DefaultCutLayerId;
            item.Operation = restored?.Operation ?? OperationKind.Cut;
            item.ConstructionSourceLayerId = null;
        }

        /// <summary>
        /// When construction mode is on, new items go straight onto the construction layer, with
        /// _constructionPreviousLayerId as the return layer for items that have no layer of their
        /// own.
        /// </summary>
        private void ApplyConstructionModeToNewItem(WorkspaceItem item)
        {
            if (_constructionModeEnabled)
            {
                SetItemConstructionGeometryState(item, true, _constructionPreviousLayerId);
            }
        }

        /// <summary>
        /// Hides every other layer and selects the target. An unknown id does nothing and records
        /// no undo step; the match is by reference, so only the exact layer object stays visible.
        /// </summary>
        private void ShowOnlyWorkspaceLayer(string layerId)
        {
            var target = GetLayerById(layerId);
            if (target is null)
            {
                return;
            }

            SaveStateForUndo(nameof(ShowOnlyWorkspaceLayer));
            foreach (var layer in _workspaceLayers)
            {
                layer.IsVisible = ReferenceEquals(layer, target);
            }

            _selectedLayerId = target.Id;
            UpdateOperationPanelUI();
            RefreshSelectionVisuals();
            QueueSkiaWorkspaceRenderRefresh();
            UpdateStatus(Loc.F("Solo layer visibile: {0}.", target.Name));
        }

        private void ShowAllLayersButton_Click(object sender, RoutedEventArgs e)
        {
            // Returns without an undo entry or status message when every layer is already visible.
            if (_workspaceLayers.All(layer => layer.IsVisible))
            {
                return;
            }

            SaveStateForUndo(nameof(ShowAllLayersButton_Click));
            foreach (var layer in _workspaceLayers)
            {
                layer.IsVisible = true;
            }

            UpdateOperationPanelUI();
            RefreshSelectionVisuals();
            QueueSkiaWorkspaceRenderRefresh();
            UpdateStatus(Loc.T("Tutti i layer sono visibili."));
        }

        private void SelectAllConstructionGeometry_Click(object sender, RoutedEventArgs e)
        {
            // Only construction items that are currently visible are gathered, and they replace
            // the whole selection.
            var constructionItems = _workspaceItems.Where(item => item.IsConstructionGeometry && IsItemVisible(item)).ToList();
            if (constructionItems.Count == 0)
            {
                UpdateStatus(Loc.T("Nessuna geometria di costruzione visibile da selezionare."));
                return;
            }

            SetSelection(constructionItems);
            UpdateStatus(Loc.F("Selezionate {0} geometrie di costruzione.", constructionItems.Count));
        }

        /// <summary>
        /// Joins the bounds of all the given items; with no items the result stays Rect.Empty,
        /// which callers must check before using its size.
        /// </summary>
        private Rect GetGeneratedItemsBounds(IEnumerable<WorkspaceItem> items)
        {
            var bounds = Rect.Empty;
            foreach (var item in items)
            {
                // Rect is a struct, so Union updates the local copy that is returned at the end.
                bounds.Union(GetItemBounds(item));
            }

            return bounds;
        }

        /// <summary>
        /// The preference is in screen pixels, so it stays the same at every zoom; divided by the
        /// zoom it gives canvas millimetres: 12 px at 2× is 6 mm.
        /// </summary>
        private double GetSnapToleranceMm() =>
            _uiPreferences.SnapToleranceMm / Math.Max(0.05, WorkspaceScaleTransform?.ScaleX ?? 1.0);

        /// <summary>
        /// A non-finite, zero or negative preference falls back to a scale of 1.0.
        /// </summary>
        private double GetWorkspaceLineThicknessScale() =>
            double.IsFinite(_uiPreferences.WorkspaceLineThicknessScale) && _uiPreferences.WorkspaceLineThicknessScale > 0
                ? _uiPreferences.WorkspaceLineThicknessScale
                : 1.0;

        /// <summary>
        /// Arrow-key nudges go to the workspace canvas, so focus moves there right after a click in
        /// a panel or dialog that selected something.
        /// </summary>
        private void FocusWorkspaceForImmediateKeyboardNudge()
        {
            if (WorkspaceCanvas is null)
            {
                return;
            }

            // Made focusable before the focus calls, since a WPF Canvas is not focusable by
            // default and the calls would not take effect otherwise.
            WorkspaceCanvas.Focusable = true;
            WorkspaceCanvas.Focus();
            Keyboard.Focus(WorkspaceCanvas);
        }

        /// <summary>
        /// Rounds a coordinate to the nearest grid line while grid snapping is on; otherwise the
        /// value is returned as it is.
        /// </summary>
        private double Snap(double value)
        {
            if (!IsInteractionSnapToGridEnabled())
                return value;

            // Rounds to the nearest multiple of the grid step with Math.Round's default to-even
            // rule: with a step of 5, 12.4 and 12.5 both snap to 10 (2.48 and 2.5 round to 2),
            // while 17.5 snaps to 20 (3.5 rounds to 4).
            var step = GetGridSnapStep();
            return Math.Round(value / step) * step;
        }
    }
}
