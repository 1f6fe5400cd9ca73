/*
 * Handles the inspector controls for text typography, the tracing Bezier slider and the dimension
 * lock toggles of the main window. Each handler returns early while _isUpdatingInspector is set.
 * Otherwise it usually updates the matching _default* field first and, if a text item is selected,
 * saves an undo state, changes the item, resizes it, and calls ApplyItemToVisual and
 * RefreshSelectionVisuals. The font family combo has a searchable popup: opening it sets
 * _fontFamilyPreviewOriginal and _fontFamilyPreviewCurrent, hovering applies a font to the item
 * without undo, and closing puts _fontFamilyPreviewCurrent back on the item and clears both
 * fields. Wheel and arrow-key font changes share one undo snapshot per burst, ended by a 650 ms
 * timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TextBox = System.Windows.Controls.TextBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs on every edit of the font size box and evaluates its text as an expression. When
        /// the text does not evaluate, the method returns before any state changes. The default
        /// font size is updated even when no text item is selected.
        /// </summary>
        private void FontSizeTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Skips changes made while the inspector itself is writing values into its controls,
            // so refreshing the fields never re-applies them.
            if (_isUpdatingInspector)
                return;

            // For a selected text item the reference passed to the evaluator is the text height
            // editor value for the current mode, not FontSize; otherwise it is the stored default.
            double referenceValue = _selectedItem?.Kind == WorkspaceItemKind.Text
                ? GetTextHeightEditorValue(_selectedItem)
                : _defaultTextFontSize;

            if (!TryEvaluateNumericTextBox(FontSizeTextBox, out double value, GetSelectedItemExpressionVariables(), referenceValue, 1))
                return;

            // Floors the value at 1, so an input of 0.4 is stored as 1.
            _defaultTextFontSize = Math.Max(1, value);

            if (_selectedItem == null || _selectedItem.Kind != WorkspaceItemKind.Text)
                return;

            // The snapshot is taken before any property changes, so undo brings back the previous
            // size and dimensions together.
            SaveStateForUndo(nameof(FontSizeTextBox_TextChanged));

            // In font-metric mode the typed value becomes FontSize directly, and the box is then
            // resized from the font's metrics.
            if (UsesFontMetricTextHeight(_selectedItem))
            {
                _selectedItem.FontSize = Math.Max(1, _defaultTextFontSize);
                ResizeTextItemToFontMetricSize(_selectedItem, false);
            }
            else
            {
                // In exact-millimetre mode the value drives Height, while FontSize is floored at
                // 6. Typing 3 gives FontSize 6 and Height = max(minimum size, 3); the width is
                // then recomputed for that height.
                _selectedItem.FontSize = Math.Max(6, _defaultTextFontSize);
                _selectedItem.Height = Math.Max(GetItemMinimumSize(_selectedItem), _defaultTextFontSize);
                ResizeTextItemToNaturalWidthForCurrentHeight(_selectedItem, false);
            }

            ApplyItemToVisual(_selectedItem, true, true);
            RefreshSelectionVisuals();
            // Refreshes only the natural dimension fields instead of calling UpdateInspector, as
            // the other handlers here do.
            UpdateTextNaturalDimensionFields(_selectedItem);
        }

        /// <summary>
        /// Index 1 selects FontMetrics; every other index, including -1 when nothing is selected,
        /// selects ExactMillimeters.
        /// </summary>
        private void TextHeightModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingInspector || TextHeightModeComboBox == null)
                return;

            TextHeightSizingMode selectedMode = TextHeightModeComboBox.SelectedIndex == 1
                ? TextHeightSizingMode.FontMetrics
                : TextHeightSizingMode.ExactMillimeters;

            // The default mode is stored before the selection checks, so it changes even with no
            // text item selected.
            _defaultTextHeightMode = selectedMode;

            if (_selectedItem == null || _selectedItem.Kind != WorkspaceItemKind.Text)
                return;

            // Picking the mode the item already has returns here, so no undo entry is recorded.
            if (_selectedItem.TextHeightMode == selectedMode)
                return;

            // Read while the old mode is still set, so the size shown in the old mode carries over
            // as the starting value in the new one.
            double currentValue = GetTextHeightEditorValue(_selectedItem);
            SaveStateForUndo(nameof(TextHeightModeComboBox_SelectionChanged));

            _selectedItem.TextHeightMode = selectedMode;
            // Keeps the default font size in step with the value carried into the new mode.
            _defaultTextFontSize = Math.Max(1, currentValue);

            // These two branches match the sizing rules of the font size handler above.
            if (selectedMode == TextHeightSizingMode.FontMetrics)
            {
                _selectedItem.FontSize = Math.Max(1, currentValue);
                ResizeTextItemToFontMetricSize(_selectedItem, false);
            }
            else
            {
                _selectedItem.FontSize = Math.Max(6, currentValue);
                _selectedItem.Height = Math.Max(GetItemMinimumSize(_selectedItem), currentValue);
                ResizeTextItemToNaturalWidthForCurrentHeight(_selectedItem, false);
            }

            ApplyItemToVisual(_selectedItem, true, true);
            RefreshSelectionVisuals();
            // Runs a full inspector refresh because the meaning of the height fields depends on
            // the mode.
            UpdateInspector();
        }

        /// <summary>
        /// Both spacing boxes are evaluated whenever either one changes. If either box fails to
        /// evaluate, neither value is applied.
        /// </summary>
        private void TextSpacingTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingInspector)
                return;

            double currentHorizontalSpacing = _selectedItem?.Kind == WorkspaceItemKind.Text
                ? _selectedItem.TextHorizontalSpacing
                : _defaultTextHorizontalSpacing;

            double currentVerticalSpacing = _selectedItem?.Kind == WorkspaceItemKind.Text
                ? _selectedItem.TextVerticalSpacing
                : _defaultTextVerticalSpacing;

            bool horizontalOk = TryEvaluateNumericTextBox(TextHorizontalSpacingTextBox, out double horizontalValue, GetSelectedItemExpressionVariables(), currentHorizontalSpacing);
            bool verticalOk = TryEvaluateNumericTextBox(TextVerticalSpacingTextBox, out double verticalValue, GetSelectedItemExpressionVariables(), currentVerticalSpacing);
            if (!horizontalOk || !verticalOk)
                return;

            // Both spacings are clamped to -100..100, so 150 becomes 100 and -250 becomes -100.
            _defaultTextHorizontalSpacing = Math.Clamp(horizontalValue, -100, 100);
            _defaultTextVerticalSpacing = Math.Clamp(verticalValue, -100, 100);

            if (_selectedItem == null || _selectedItem.Kind != WorkspaceItemKind.Text)
                return;

            SaveStateForUndo(nameof(TextSpacingTextBox_TextChanged));

            // Read before the new spacings are assigned, so the scales describe the item as it
            // was.
            bool hasBaseline = TryGetTextNaturalScale(_selectedItem, out double baseHorizontalScale, out double baseVerticalScale);
            _selectedItem.TextHorizontalSpacing = _defaultTextHorizontalSpacing;
            _selectedItem.TextVerticalSpacing = _defaultTextVerticalSpacing;

            // Without a baseline the new spacing is stored on the item, but its box is not
            // resized.
            if (hasBaseline)
            {
                ResizeTextBoxToNaturalSpacing(_selectedItem, baseHorizontalScale, baseVerticalScale);
            }

            ApplyItemToVisual(_selectedItem, true, true);
            RefreshSelectionVisuals();
            UpdateInspector();
        }

        /// <summary>
        /// Removes the handler before adding it, so repeated Loaded events never stack duplicates.
        /// A new delegate built from the same target and method compares equal, so the removal
        /// matches. handledEventsToo lets the handler see wheel events that inner elements have
        /// already marked handled.
        /// </summary>
        private void FontFamilyComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.ComboBox comboBox)
                return;

            comboBox.RemoveHandler(System.Windows.Controls.Control.PreviewMouseWheelEvent, new MouseWheelEventHandler(FontFamilyComboBox_PreviewMouseWheel));
            comboBox.AddHandler(System.Windows.Controls.Control.PreviewMouseWheelEvent, new MouseWheelEventHandler(FontFamilyComboBox_PreviewMouseWheel), handledEventsToo: true);
        }

        /// <summary>
        /// Records which font to fall back to when a hover preview is not kept, then prepares the
        /// search box.
        /// </summary>
        private void FontFamilyComboBox_DropDownOpened(object? sender, EventArgs e)
        {
            if (FontFamilyComboBox == null)
                return;

            if (_selectedItem == null || _selectedItem.Kind != WorkspaceItemKind.Text)
            {
                // A null original turns off the hover revert in DropDownClosed when no text item
                // is selected.
                _fontFamilyPreviewOriginal = null;
                _fontFamilyPreviewCurrent = FontFamilyComboBox.SelectedItem as string ?? _defaultTextFontFamily;
            }
            else
            {
                // A blank font name on the item is treated as "Segoe UI" for preview purposes.
                _fontFamilyPreviewOriginal = string.IsNullOrWhiteSpace(_selectedItem.FontFamilyName) ? "Segoe UI" : _selectedItem.FontFamilyName;
                _fontFamilyPreviewCurrent = _fontFamilyPreviewOriginal;
            }

            ResetFontFamilySearch();
            EnsureFontFamilyPopupParts();

            // The popup content may not exist yet when the event fires. This deferred call at
            // Loaded priority looks the template parts up again and focuses the search box, with
            // its text cleared and selected.
            base.Dispatcher.BeginInvoke(new Action(() =>
            {
                EnsureFontFamilyPopupParts();
                if (_fontFamilySearchTextBox == null)
                    return;

                _fontFamilySearchTextBox.Clear();
                _fontFamilySearchTextBox.Focus();
                System.Windows.Input.Keyboard.Focus(_fontFamilySearchTextBox);
                _fontFamilySearchTextBox.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Filtering can leave SelectedItem null. In that case the last applied font is shown
        /// again, with the guard set so no further change or undo is triggered.
        /// </summary>
        private void FontFamilyComboBox_DropDownClosed(object? sender, EventArgs e)
        {
            // The search is cleared before any restoring, so the combo shows the full list again
            // when the closing logic runs.
            ResetFontFamilySearch();
            // A hover preview that was not applied is taken back from the item.
            if (_fontFamilyPreviewOriginal != null &&
                _selectedItem?.Kind == WorkspaceItemKind.Text &&
                !string.IsNullOrWhiteSpace(_selectedItem.FontFamilyName) &&
                !string.IsNullOrWhiteSpace(_fontFamilyPreviewCurrent) &&
                !string.Equals(_selectedItem.FontFamilyName, _fontFamilyPreviewCurrent, StringComparison.CurrentCultureIgnoreCase))
            {
                // Written without an undo entry, because the hover preview that changed the font
                // never saved one either.
                _selectedItem.FontFamilyName = _fontFamilyPreviewCurrent;
                ResizeTextItemAfterTypographyChange(_selectedItem, false);
                ApplyItemToVisual(_selectedItem, true, true);
                RefreshSelectionVisuals();
            }

            if (FontFamilyComboBox != null &&
                FontFamilyComboBox.SelectedItem == null &&
                !string.IsNullOrWhiteSpace(_fontFamilyPreviewCurrent))
            {
                _isUpdatingInspector = true;
                FontFamilyComboBox.SelectedItem = _fontFamilyPreviewCurrent;
                _isUpdatingInspector = false;
            }

            // Both fields are cleared so no preview state carries into the next time the drop-down
            // opens.
            _fontFamilyPreviewOriginal = null;
            _fontFamilyPreviewCurrent = null;
        }

        /// <summary>
        /// ApplyTemplate makes sure FindName can find the named parts of the combo's template.
        /// Event handlers are moved only when the found instance changes, so calling this
        /// repeatedly never subscribes twice. The scroll viewer is simply reassigned on each call
        /// because no handler is attached to it.
        /// </summary>
        private void EnsureFontFamilyPopupParts()
        {
            if (FontFamilyComboBox == null)
                return;

            FontFamilyComboBox.ApplyTemplate();

            TextBox? searchTextBox = FontFamilyComboBox.Template.FindName("FontSearchTextBox", FontFamilyComboBox) as TextBox;
            if (!ReferenceEquals(_fontFamilySearchTextBox, searchTextBox))
            {
                if (_fontFamilySearchTextBox != null)
                {
                    _fontFamilySearchTextBox.TextChanged -= FontFamilySearchTextBox_TextChanged;
                    _fontFamilySearchTextBox.PreviewKeyDown -= FontFamilySearchTextBox_PreviewKeyDown;
                }

                _fontFamilySearchTextBox = searchTextBox;

                if (_fontFamilySearchTextBox != null)
                {
                    _fontFamilySearchTextBox.TextChanged += FontFamilySearchTextBox_TextChanged;
                    _fontFamilySearchTextBox.PreviewKeyDown += FontFamilySearchTextBox_PreviewKeyDown;
                }
            }

            _fontFamilyListScrollViewer = FontFamilyComboBox.Template.FindName("FontListScrollViewer", FontFamilyComboBox) as ScrollViewer;
            UIElement? popupRoot = FontFamilyComboBox.Template.FindName("FontPopupRoot", FontFamilyComboBox) as UIElement;
            // Same identity check as the search box, here for the popup root's wheel handler,
            // which also receives events other elements have already handled.
            if (!ReferenceEquals(_fontFamilyPopupRoot, popupRoot))
            {
                if (_fontFamilyPopupRoot != null)
                {
                    _fontFamilyPopupRoot.RemoveHandler(System.Windows.Controls.Control.PreviewMouseWheelEvent, new MouseWheelEventHandler(FontFamilyComboBox_PreviewMouseWheel));
                }

                _fontFamilyPopupRoot = popupRoot;

                if (_fontFamilyPopupRoot != null)
                {
                    _fontFamilyPopupRoot.AddHandler(System.Windows.Controls.Control.PreviewMouseWheelEvent, new MouseWheelEventHandler(FontFamilyComboBox_PreviewMouseWheel), handledEventsToo: true);
                }
            }
        }

        /// <summary>
        /// Stores the trimmed search text and refreshes the font view.
        /// </summary>
        private void FontFamilySearchTextBox_TextChanged(object? sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox textBox)
                return;

            _fontFamilySearchText = textBox.Text?.Trim() ?? string.Empty;
            // SelectionChanged checks this flag, so selection changes caused by re-filtering are
            // not taken as user picks. The finally block clears the flag even if Refresh throws.
            _isRefreshingFontFamilyFilter = true;
            try
            {
                _fontFamilyCollectionView?.Refresh();
                // Position -1 leaves the view with no current item after filtering.
                _fontFamilyCollectionView?.MoveCurrentToPosition(-1);
            }
            finally
            {
                _isRefreshingFontFamilyFilter = false;
            }

            // Filtering can move keyboard focus, so the caret and selection are put back
            // afterwards.
            RestoreFontFamilySearchFocusAfterFilter(textBox);
        }

        /// <summary>
        /// Saves the caret and selection, clamped to the current text length, and restores them
        /// after pending input work.
        /// </summary>
        private void RestoreFontFamilySearchFocusAfterFilter(TextBox searchTextBox)
        {
            int caretIndex = Math.Clamp(searchTextBox.CaretIndex, 0, searchTextBox.Text.Length);
            int selectionStart = Math.Clamp(searchTextBox.SelectionStart, 0, searchTextBox.Text.Length);
            // The length is clamped to the text left after the start. Text "ari" with start 1 and
            // length 5 keeps length 2.
            int selectionLength = Math.Clamp(searchTextBox.SelectionLength, 0, searchTextBox.Text.Length - selectionStart);

            // The deferred restore does nothing if the drop-down has closed or the template's
            // search box has been replaced in the meantime. It clamps again, because the text may
            // have changed before it runs.
            base.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (FontFamilyComboBox?.IsDropDownOpen != true)
                    return;

                if (!ReferenceEquals(_fontFamilySearchTextBox, searchTextBox))
                    return;

                searchTextBox.Focus();
                System.Windows.Input.Keyboard.Focus(searchTextBox);
                searchTextBox.CaretIndex = Math.Clamp(caretIndex, 0, searchTextBox.Text.Length);
                searchTextBox.Select(
                    Math.Clamp(selectionStart, 0, searchTextBox.Text.Length),
                    Math.Clamp(selectionLength, 0, searchTextBox.Text.Length - Math.Clamp(selectionStart, 0, searchTextBox.Text.Length)));
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Escape closes the drop-down, Up and Down step through the list, and Enter confirms a
        /// font. Other keys reach the search box unhandled, so typing still filters.
        /// </summary>
        private void FontFamilySearchTextBox_PreviewKeyDown(object? sender, KeyEventArgs e)
        {
            if (FontFamilyComboBox == null)
                return;

            if (e.Key == Key.Escape)
            {
                FontFamilyComboBox.IsDropDownOpen = false;
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Down || e.Key == Key.Up)
            {
                // Down moves to the next font and Up to the previous one. Each step goes through
                // the shared wheel undo session.
                MoveFontFamilySelection(e.Key == Key.Down ? 1 : -1, captureUndo: true);
                RestoreFontFamilySearchFocus(true);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter)
            {
                string? selectedFont = FontFamilyComboBox.SelectedItem as string;
                // Compared without regard to case against the combo's current Items.
                bool selectedVisible = selectedFont is not null &&
                                       FontFamilyComboBox.Items.OfType<string>().Any(name => string.Equals(name, selectedFont, StringComparison.CurrentCultureIgnoreCase));

                // When the selected font is not among them, Enter picks the first font listed
                // before closing.
                if (!selectedVisible)
                {
                    MoveFontFamilySelection(1, captureUndo: true, selectFirstWhenMissing: true);
                }

                FontFamilyComboBox.IsDropDownOpen = false;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Clears the stored search text and the box, then refreshes the view.
        /// </summary>
        private void ResetFontFamilySearch()
        {
            _fontFamilySearchText = string.Empty;
            // Text is written only when it is not empty, so clearing an empty box raises no extra
            // TextChanged.
            if (_fontFamilySearchTextBox != null && _fontFamilySearchTextBox.Text.Length > 0)
            {
                _fontFamilySearchTextBox.Text = string.Empty;
            }
            _fontFamilyCollectionView?.Refresh();
        }

        /// <summary>
        /// With the drop-down open the wheel scrolls the list. With it closed, the wheel changes
        /// the font directly: wheel up goes to the previous font, wheel down to the next.
        /// </summary>
        private void FontFamilyComboBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (FontFamilyComboBox == null || !FontFamilyComboBox.IsEnabled || e.Delta == 0)
                return;

            if (FontFamilyComboBox.IsDropDownOpen)
            {
                // Noted before the scroll, so focus goes back to the search box only if it had it.
                bool wasSearchTextBoxFocused = _fontFamilySearchTextBox?.IsKeyboardFocusWithin == true;

                EnsureFontFamilyPopupParts();

                if (_fontFamilyListScrollViewer != null)
                {
                    // Three lines per 120-unit notch, at least one notch. A delta of 240 gives 6
                    // lines; a delta of 60 still gives 3.
                    int steps = Math.Max(1, Math.Abs(e.Delta) / 120) * 3;
                    for (int i = 0; i < steps; i++)
                    {
                        if (e.Delta > 0)
                            _fontFamilyListScrollViewer.LineUp();
                        else
                            _fontFamilyListScrollViewer.LineDown();
                    }

                    RestoreFontFamilySearchFocus(wasSearchTextBoxFocused);
                    e.Handled = true;
                }
                // If no scroll viewer is found the event is left unhandled.
                return;
            }

            // The wheel event is marked handled only when a move was possible.
            if (MoveFontFamilySelection(e.Delta > 0 ? -1 : 1, captureUndo: true))
                e.Handled = true;
        }

        /// <summary>
        /// Puts focus back in the search box after the current input is processed, with the caret
        /// at the end, if the drop-down is still open.
        /// </summary>
        private void RestoreFontFamilySearchFocus(bool shouldRestore)
        {
            if (!shouldRestore || _fontFamilySearchTextBox == null || FontFamilyComboBox?.IsDropDownOpen != true)
                return;

            base.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_fontFamilySearchTextBox != null && FontFamilyComboBox?.IsDropDownOpen == true)
                {
                    _fontFamilySearchTextBox.Focus();
                    System.Windows.Input.Keyboard.Focus(_fontFamilySearchTextBox);
                    _fontFamilySearchTextBox.CaretIndex = _fontFamilySearchTextBox.Text.Length;
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Returns false only for a missing or disabled combo, a zero step or an empty list.
        /// Otherwise it returns true, even when the font does not change.
        /// </summary>
        private bool MoveFontFamilySelection(int step, bool captureUndo, bool selectFirstWhenMissing = false)
        {
            if (FontFamilyComboBox == null || !FontFamilyComboBox.IsEnabled || step == 0)
                return false;

            List<string> fonts = FontFamilyComboBox.Items.OfType<string>().ToList();
            if (fonts.Count == 0)
                return false;

            string? currentFont = FontFamilyComboBox.SelectedItem as string;
            // Found without regard to case. A selection not in the list counts as missing.
            int currentIndex = currentFont is null ? -1 : fonts.FindIndex(name => string.Equals(name, currentFont, StringComparison.CurrentCultureIgnoreCase));
            int newIndex;

            if (currentIndex < 0)
            {
                // With no current font, a forward step or Enter starts at the first font, and a
                // backward step starts at the last.
                newIndex = selectFirstWhenMissing || step > 0 ? 0 : fonts.Count - 1;
            }
            else
            {
                // Clamped rather than wrapped. With 5 fonts and the last selected, a step of +1
                // stays on index 4 and returns true without applying anything.
                newIndex = Math.Clamp(currentIndex + step, 0, fonts.Count - 1);
            }

            string newFont = fonts[newIndex];
            if (string.Equals(currentFont, newFont, StringComparison.CurrentCultureIgnoreCase))
                return true;

            ApplyFontFamilyFromWheelOrSearch(newFont, captureUndo);
            return true;
        }

        /// <summary>
        /// Applies a font chosen with the wheel, the arrow keys or Enter to the default, the
        /// preview state and any selected text item.
        /// </summary>
        private void ApplyFontFamilyFromWheelOrSearch(string fontFamilyName, bool captureUndo)
        {
            if (FontFamilyComboBox == null || string.IsNullOrWhiteSpace(fontFamilyName))
                return;

            if (captureUndo && _selectedItem?.Kind == WorkspaceItemKind.Text)
            {
                // Undo is captured only when a text item can change, and at most once per burst of
                // steps.
                CaptureFontFamilyWheelUndoOnce();
            }

            _defaultTextFontFamily = fontFamilyName;
            // Setting the preview value makes DropDownClosed keep this font instead of undoing it.
            _fontFamilyPreviewCurrent = fontFamilyName;

            if (_selectedItem?.Kind == WorkspaceItemKind.Text)
            {
                _selectedItem.FontFamilyName = fontFamilyName;
                ResizeTextItemAfterTypographyChange(_selectedItem, false);
                ApplyItemToVisual(_selectedItem, true, true);
                RefreshSelectionVisuals();
                UpdateInspector();
            }

            // The guard keeps SelectionChanged from saving a second undo entry and applying the
            // font again.
            _isUpdatingInspector = true;
            FontFamilyComboBox.SelectedItem = fontFamilyName;
            _isUpdatingInspector = false;

            // Deferred at Background priority because the item container may not have been created
            // yet. If the container is still missing, nothing is scrolled.
            base.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (FontFamilyComboBox.ItemContainerGenerator.ContainerFromItem(fontFamilyName) is System.Windows.Controls.ComboBoxItem comboBoxItem)
                {
                    comboBoxItem.BringIntoView();
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// The first call in a burst saves one undo snapshot. Each call restarts the timer, so the
        /// flag clears 650 ms after the last step and the next step starts a new entry.
        /// </summary>
        private void CaptureFontFamilyWheelUndoOnce()
        {
            if (!_fontFamilyWheelUndoCaptured)
            {
                SaveStateForUndo(nameof(CaptureFontFamilyWheelUndoOnce));
                _fontFamilyWheelUndoCaptured = true;
            }

            if (_fontFamilyWheelSessionTimer == null)
            {
                // Created lazily, once, and reused for every later burst.
                _fontFamilyWheelSessionTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(650)
                };
                _fontFamilyWheelSessionTimer.Tick += (_, _) =>
                {
                    _fontFamilyWheelSessionTimer.Stop();
                    _fontFamilyWheelUndoCaptured = false;
                };
            }

            _fontFamilyWheelSessionTimer.Stop();
            _fontFamilyWheelSessionTimer.Start();
        }

        /// <summary>
        /// Shows the hovered font on the selected text item as a live preview. It saves no undo and
        /// leaves SelectedItem and the default font unchanged; DropDownClosed replaces it with
        /// _fontFamilyPreviewCurrent.
        /// </summary>
        private void FontFamilyComboBoxItem_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_isUpdatingInspector || FontFamilyComboBox == null || !FontFamilyComboBox.IsDropDownOpen)
                return;

            if (_selectedItem == null || _selectedItem.Kind != WorkspaceItemKind.Text)
                return;

            if (sender is not System.Windows.Controls.ComboBoxItem comboBoxItem)
                return;

            string? fontFamilyName = comboBoxItem.Content as string;
            // Uses the item's DataContext when its Content is not a usable string.
            if (string.IsNullOrWhiteSpace(fontFamilyName) && comboBoxItem.DataContext is string dataContextFont)
            {
                fontFamilyName = dataContextFont;
            }

            if (string.IsNullOrWhiteSpace(fontFamilyName))
                return;

            // Hovering over the font the item already has does nothing, so moving within one entry
            // does not resize the item again.
            if (string.Equals(_selectedItem.FontFamilyName, fontFamilyName, StringComparison.CurrentCultureIgnoreCase))
                return;

            bool wasSearchTextBoxFocused = _fontFamilySearchTextBox?.IsKeyboardFocusWithin == true;

            _selectedItem.FontFamilyName = fontFamilyName;
            ResizeTextItemAfterTypographyChange(_selectedItem, false);
            ApplyItemToVisual(_selectedItem, true, true);
            RefreshSelectionVisuals();
            RestoreFontFamilySearchFocus(wasSearchTextBoxFocused);
        }
        /// <summary>
        /// Applies a font picked in the list. Unlike the wheel path, it saves an undo entry on
        /// every change.
        /// </summary>
        private void FontFamilyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes set by code and those caused by re-filtering the list.
            if (_isUpdatingInspector || _isRefreshingFontFamilyFilter)
                return;

            if (FontFamilyComboBox == null)
                return;

            if (FontFamilyComboBox.SelectedItem is not string fontFamilyName || string.IsNullOrWhiteSpace(fontFamilyName))
                return;

            // The default is updated before the text-item check, so it changes even with nothing
            // selected.
            _defaultTextFontFamily = fontFamilyName;

            if (_selectedItem == null || _selectedItem.Kind != WorkspaceItemKind.Text)
                return;

            SaveStateForUndo(nameof(FontFamilyComboBox_SelectionChanged));

            _selectedItem.FontFamilyName = fontFamilyName;
            // Keeps DropDownClosed from reverting the item to an earlier hover preview.
            _fontFamilyPreviewCurrent = fontFamilyName;
            ResizeTextItemAfterTypographyChange(_selectedItem, false);
            ApplyItemToVisual(_selectedItem, true, true);
            RefreshSelectionVisuals();
            UpdateInspector();
        }

        /// <summary>
        /// Only affects polylines produced by image tracing. The strength is clamped to 0..100 and
        /// applied at once, with no undo entry.
        /// </summary>
        private void TraceBezierSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingInspector || _selectedItem == null || _selectedItem.Kind != WorkspaceItemKind.Polyline || !_selectedItem.IsImageTraceResult)
                return;

            double percentauto = Math.Clamp(e.NewValue, 0.0, 100.0);
            _selectedItem.TraceBezierStrength = percentauto;
            if (TraceBezierValueTextBlock != null)
            {
                // Shown rounded to a whole number, so 42.6 is displayed as "43%".
                TraceBezierValueTextBlock.Text = $"{percentauto:0}%";
            }

            // Live preview: applica all'istante lo smoothing Bezier con la percentuale impostata.
            ApplyBezierSmoothingToImageTraceItem(_selectedItem, percentauto);
            ApplyItemToVisual(_selectedItem);
            RefreshSelectionVisuals();
        }

        /// <summary>
        /// Without a selection, or during an inspector update, only the toggle visuals are
        /// refreshed, so the button goes back to the real state. The group-wide lock is tried
        /// first, and when it applies the single item is not changed. No undo entry is saved for
        /// the width lock.
        /// </summary>
        private void LockWidthButton_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingInspector || _selectedItem == null)
            {
                UpdateDimensionLockToggleVisuals();
                return;
            }

            bool checkedValue = LockWidthButton?.IsChecked == true;
            if (TrySetCompleteGroupDimensionLock(GroupDimensionLockKind.Width, checkedValue))
            {
                UpdateDimensionLockToggleVisuals();
                UpdateStatus(checkedValue ? "Larghezza del gruppo bloccata." : "Larghezza del gruppo sbloccata.");
                return;
            }

            _selectedItem.LockWidth = checkedValue;
            UpdateDimensionLockToggleVisuals();
            UpdateStatus(_selectedItem.LockWidth ? "Larghezza bloccata." : "Larghezza sbloccata.");
        }

        /// <summary>
        /// Same flow as the width lock, for height. No undo entry is saved here either.
        /// </summary>
        private void LockHeightButton_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingInspector || _selectedItem == null)
            {
                UpdateDimensionLockToggleVisuals();
                return;
            }

            bool checkedValue = LockHeightButton?.IsChecked == true;
            if (TrySetCompleteGroupDimensionLock(GroupDimensionLockKind.Height, checkedValue))
            {
                UpdateDimensionLockToggleVisuals();
                UpdateStatus(checkedValue ? "Altezza del gruppo bloccata." : "Altezza del gruppo sbloccata.");
                return;
            }

            _selectedItem.LockHeight = checkedValue;
            UpdateDimensionLockToggleVisuals();
            UpdateStatus(_selectedItem.LockHeight ? "Altezza bloccata." : "Altezza sbloccata.");
        }

        /// <summary>
        /// Tries the group-wide lock first. For a single item it saves an undo entry, but only when
        /// the value really changes.
        /// </summary>
        private void LockAspectRatioButton_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingInspector || _selectedItem == null)
            {
                UpdateDimensionLockToggleVisuals();
                return;
            }

            bool checkedValue = LockAspectRatioButton?.IsChecked == true;
            if (TrySetCompleteGroupDimensionLock(GroupDimensionLockKind.AspectRatio, checkedValue))
            {
                UpdateDimensionLockToggleVisuals();
                UpdateStatus(checkedValue ? "Mantieni proporzioni attivo per l'intero gruppo." : "Mantieni proporzioni disattivo per il gruppo.");
                return;
            }

            // Items without aspect support, circles, and text whose font shape is preserved keep
            // their setting. Only the toggle visuals are refreshed to match it.
            if (!SupportsAspectRatioLock(_selectedItem) || _selectedItem.Kind == WorkspaceItemKind.Circle || ShouldPreserveTextFontShape(_selectedItem))
            {
                UpdateDimensionLockToggleVisuals();
                return;
            }

            // An unchanged value returns here, so no empty undo entry is recorded.
            if (_selectedItem.LockAspectRatio == checkedValue)
            {
                UpdateDimensionLockToggleVisuals();
                return;
            }

            SaveStateForUndo(nameof(LockAspectRatioButton_Changed));
            _selectedItem.LockAspectRatio = checkedValue;
            UpdateDimensionLockToggleVisuals();
            UpdateStatus(checkedValue
                ? "Mantieni proporzioni attivo: larghezza/altezza e ScalaX/ScalaY cambiano insieme."
                : "Mantieni proporzioni disattivo: larghezza/altezza e ScalaX/ScalaY sono indipendenti.");
        }
    }
}
