/*
 * Fills the inspector panel from the current workspace selection and provides small helpers that
 * read or convert the user's UI preferences. UpdateInspector takes one of three paths: nothing
 * selected, several items selected, or one item selected. Each path writes every inspector
 * control, so no value from an earlier selection is left behind. The text controls can show and
 * edit the _defaultText* fields when no text item is selected. Selecting a single text item copies
 * its settings back into those fields. The preference helpers gate overlay label categories, clamp
 * numeric settings, and convert grid style, ruler sides and colour strings to and from stored
 * text.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Serialization.Metadata;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xaml;
using OpenCvSharp;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using SkiaColor = SkiaSharp.SKColor;
using SkiaRect = SkiaSharp.SKRect;
using SkiaCanvas = SkiaSharp.SKCanvas;
using SkiaPoint = SkiaSharp.SKPoint;
using SkiaMatrix = SkiaSharp.SKMatrix;
using SkiaBlendMode = SkiaSharp.SKBlendMode;
using SkiaSharp.Views.Desktop;
using MediaColor = System.Windows.Media.Color;
using MediaMatrix = System.Windows.Media.Matrix;
using MediaPoint = System.Windows.Point;
using CvPoint = OpenCvSharp.Point;
using DrawingSize = System.Windows.Size;

namespace Mitania;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Rewrites the whole inspector for the current selection. The branch depends on
    /// GetSelectedItems and _selectedItem together: an empty list or a null _selectedItem takes the
    /// no-selection path, two or more items take the group path, and anything else is treated as a
    /// single item read through _selectedItem. Each of the first two branches returns early after
    /// refreshing the lock toggle visuals.
    /// </summary>
    private void UpdateInspector()
    {
        // The flag is raised before any control is written and lowered in the finally block, so it
        // is cleared even if a step below throws.
        _isUpdatingInspector = true;
        try
        {
            // Runs before any field is rewritten, so the validation reset applies to the whole new
            // set of values.
            ResetNumericInspectorValidation();
            var selectedItems = GetSelectedItems();
            // This also catches a non-empty selection list paired with a null _selectedItem, which
            // the single-item path below could not handle.
            if (selectedItems.Count == 0 || _selectedItem == null)
            {
                // With nothing selected, every transform field is made read-only and blanked. The
                // operation combo is parked on index 0 and disabled.
                SetTransformInspectorReadOnly(true);
                InspectorTypeTextBlock.Text = Loc.T("Nessuno");
                OperationTypeComboBox.SelectedIndex = 0;
                OperationTypeComboBox.IsEnabled = false;
                ObjectNameTextBox.Text = string.Empty;
                PosXTextBox.Text = string.Empty;
                PosYTextBox.Text = string.Empty;
                WidthTextBox.Text = string.Empty;
                HeightTextBox.Text = string.Empty;
                if (ScaleXPercentTextBox != null)
                {
                    ScaleXPercentTextBox.Text = string.Empty;
                }

                if (ScaleYPercentTextBox != null)
                {
                    ScaleYPercentTextBox.Text = string.Empty;
                }

                if (RotationTextBox != null)
                {
                    RotationTextBox.Text = string.Empty;
                }
                StrokeThicknessTextBox.Text = string.Empty;
                FontSizeTextBox.Text = string.Empty;
                if (TextHorizontalSpacingTextBox != null)
                {
                    TextHorizontalSpacingTextBox.Text = string.Empty;
                }

                if (TextVerticalSpacingTextBox != null)
                {
                    TextVerticalSpacingTextBox.Text = string.Empty;
                }
                if (FontFamilyComboBox != null)
                {
                    FontFamilyComboBox.SelectedIndex = -1;
                }
                TextContentTextBox.Text = string.Empty;
                ImagePathTextBox.Text = string.Empty;
                // With no selection, the text controls depend only on the active tool. If the Text
                // tool is active, they stay enabled and show the _defaultText* values. Otherwise
                // they are blanked or unchecked and disabled.
                var noSelectionTextToolActive = _currentTool == WorkspaceTool.Text;
                // The content box stays disabled here even with the Text tool active, because
                // there is no text item whose content could be edited.
                TextContentTextBox.IsEnabled = false;
                FontSizeTextBox.IsEnabled = noSelectionTextToolActive;
                // Numbers use "0.##" with the invariant culture, giving at most two decimals and a
                // dot separator. For example, 10 becomes "10" and 3.14159 becomes "3.14".
                FontSizeTextBox.Text = noSelectionTextToolActive ? _defaultTextFontSize.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty;
                if (TextHeightModeComboBox != null)
                {
                    TextHeightModeComboBox.IsEnabled = noSelectionTextToolActive;
                    // The height mode combo maps FontMetrics to index 1 and every other mode to
                    // index 0. It is set even when the combo is disabled.
                    TextHeightModeComboBox.SelectedIndex = _defaultTextHeightMode == TextHeightSizingMode.FontMetrics ? 1 : 0;
                }
                if (TextHorizontalSpacingTextBox != null)
                {
                    TextHorizontalSpacingTextBox.IsEnabled = noSelectionTextToolActive;
                    TextHorizontalSpacingTextBox.Text = noSelectionTextToolActive ? _defaultTextHorizontalSpacing.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty;
                }
                if (TextVerticalSpacingTextBox != null)
                {
                    TextVerticalSpacingTextBox.IsEnabled = noSelectionTextToolActive;
                    TextVerticalSpacingTextBox.Text = noSelectionTextToolActive ? _defaultTextVerticalSpacing.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty;
                }
                if (FontFamilyComboBox != null)
                {
                    FontFamilyComboBox.IsEnabled = noSelectionTextToolActive;
                    if (noSelectionTextToolActive)
                    {
                        SelectFontFamilyInInspector(_defaultTextFontFamily);
                    }
                }
                if (FontBoldCheckBox != null)
                {
                    FontBoldCheckBox.IsEnabled = noSelectionTextToolActive;
                    // A check box is ticked only when both conditions hold: the Text tool is
                    // active and the default flag is true. Without the tool, every style box is
                    // cleared.
                    FontBoldCheckBox.IsChecked = noSelectionTextToolActive && _defaultTextBold;
                }
                if (FontItalicCheckBox != null)
                {
                    FontItalicCheckBox.IsEnabled = noSelectionTextToolActive;
                    FontItalicCheckBox.IsChecked = noSelectionTextToolActive && _defaultTextItalic;
                }
                if (TextUppercaseCheckBox != null)
                {
                    TextUppercaseCheckBox.IsEnabled = noSelectionTextToolActive;
                    TextUppercaseCheckBox.IsChecked = noSelectionTextToolActive && _defaultTextUppercase;
                }
                if (TextWaveCheckBox != null)
                {
                    TextWaveCheckBox.IsEnabled = noSelectionTextToolActive;
                    TextWaveCheckBox.IsChecked = noSelectionTextToolActive && _defaultTextWaveEnabled;
                }
                if (TextWaveNodeCountTextBox != null)
                {
                    TextWaveNodeCountTextBox.Text = noSelectionTextToolActive
                        ? _defaultTextWaveNodeCount.ToString(CultureInfo.InvariantCulture)
                        : string.Empty;
                    // The wave node count box is editable only when the Text tool is active and
                    // waves are enabled by default. The unticked wave box therefore keeps it
                    // disabled.
                    TextWaveNodeCountTextBox.IsEnabled = noSelectionTextToolActive && _defaultTextWaveEnabled;
                }
                StrokeThicknessTextBox.IsEnabled = false;
                // The font and text panels stay visible with disabled contents. The image path and
                // trace panels are collapsed because they only apply to specific item kinds.
                FontSizePanel.Visibility = Visibility.Visible;
                FontFamilyPanel.Visibility = Visibility.Visible;
                TextContentPanel.Visibility = Visibility.Visible;
                ImagePathPanel.Visibility = Visibility.Collapsed;
                TraceBezierPanel.Visibility = Visibility.Collapsed;
                if (TraceBezierValueTextBlock != null)
                {
                    // The slider and its label are reset to zero so a later trace selection does
                    // not begin from a stale value.
                    TraceBezierValueTextBlock.Text = Loc.T("0%");
                }
                if (TraceBezierSlider != null)
                {
                    TraceBezierSlider.Value = 0;
                }
                if (_traceImageButton != null)
                {
                    _traceImageButton.Visibility = Visibility.Collapsed;
                }
                if (_rasterEngraveButton != null)
                {
                    _rasterEngraveButton.Visibility = Visibility.Collapsed;
                }
                // All three lock toggles are unchecked and disabled before the shared visual
                // refresh, which runs after their states are final.
                if (LockWidthButton != null)
                {
                    LockWidthButton.IsChecked = false;
                    LockWidthButton.IsEnabled = false;
                }
                if (LockHeightButton != null)
                {
                    LockHeightButton.IsChecked = false;
                    LockHeightButton.IsEnabled = false;
                }
                if (LockAspectRatioButton != null)
                {
                    LockAspectRatioButton.IsChecked = false;
                    LockAspectRatioButton.IsEnabled = false;
                }
                UpdateDimensionLockToggleVisuals();
                return;
            }

            // Group path: position and rotation apply to the combined selection, and all per-item
            // text and style fields are blanked and disabled.
            if (selectedItems.Count > 1)
            {
                // The key-based localization call gets a fallback text that already contains the
                // item count.
                InspectorTypeTextBlock.Text = Loc.F("Direct.010", $"{selectedItems.Count} elementi");
                OperationTypeComboBox.IsEnabled = true;
                var firstOperation = selectedItems[0].Operation;
                // The operation combo shows the shared operation only when every selected item has
                // the same one. Otherwise index -1 leaves it with no selection. Casting the enum
                // to an index assumes the combo items follow the enum's numeric order.
                var sameOperation = selectedItems.All(item => item.Operation == firstOperation);
                OperationTypeComboBox.SelectedIndex = sameOperation ? (int)firstOperation : -1;
                var selectionBounds = GetSelectionBounds();
                // When the bounds are empty, the placeholder point is never displayed, because
                // every field below is blanked in that case.
                var position = selectionBounds.IsEmpty ? new MediaPoint(0, 0) : GetNumericTransformAnchorMachinePoint(selectionBounds);
                ObjectNameTextBox.Text = Loc.F("Direct.010", $"{selectedItems.Count} elementi");
                PosXTextBox.Text = selectionBounds.IsEmpty ? string.Empty : position.X.ToString("0.##", CultureInfo.InvariantCulture);
                PosYTextBox.Text = selectionBounds.IsEmpty ? string.Empty : position.Y.ToString("0.##", CultureInfo.InvariantCulture);
                WidthTextBox.Text = selectionBounds.IsEmpty ? string.Empty : selectionBounds.Width.ToString("0.##", CultureInfo.InvariantCulture);
                HeightTextBox.Text = selectionBounds.IsEmpty ? string.Empty : selectionBounds.Height.ToString("0.##", CultureInfo.InvariantCulture);
                if (ScaleXPercentTextBox != null)
                {
                    // For a group, scale starts at 100 as a relative baseline, not as a stored
                    // per-item value.
                    ScaleXPercentTextBox.Text = selectionBounds.IsEmpty ? string.Empty : "100";
                }
                if (ScaleYPercentTextBox != null)
                {
                    ScaleYPercentTextBox.Text = selectionBounds.IsEmpty ? string.Empty : "100";
                }
                if (RotationTextBox != null)
                {
                    // Group rotation is shown as 0 because it is entered as a relative amount, as
                    // the tooltip set below explains.
                    RotationTextBox.Text = Loc.T("0");
                }
                // The order matters here. Everything is made read-only first, and then only
                // position and rotation are reopened, so width, height and scale stay read-only
                // for groups.
                SetTransformInspectorReadOnly(true);
                if (PosXTextBox != null)
                {
                    PosXTextBox.IsReadOnly = false;
                }
                if (PosYTextBox != null)
                {
                    PosYTextBox.IsReadOnly = false;
                }
                if (RotationTextBox != null)
                {
                    RotationTextBox.IsReadOnly = false;
                    RotationTextBox.ToolTip = Loc.T("Rotazione gruppo relativa in gradi attorno al punto origine selezionato.");
                }
                // Per-item values such as stroke, font and text content have no single value
                // across a group, so they are cleared and disabled.
                StrokeThicknessTextBox.Text = string.Empty;
                FontSizeTextBox.Text = string.Empty;
                if (TextHorizontalSpacingTextBox != null)
                {
                    TextHorizontalSpacingTextBox.Text = string.Empty;
                }

                if (TextVerticalSpacingTextBox != null)
                {
                    TextVerticalSpacingTextBox.Text = string.Empty;
                }
                if (FontFamilyComboBox != null)
                {
                    FontFamilyComboBox.SelectedIndex = -1;
                }
                TextContentTextBox.Text = string.Empty;
                ImagePathTextBox.Text = string.Empty;
                TextContentTextBox.IsEnabled = false;
                FontSizeTextBox.IsEnabled = false;
                if (TextHeightModeComboBox != null)
                {
                    TextHeightModeComboBox.IsEnabled = false;
                    TextHeightModeComboBox.SelectedIndex = 0;
                }
                if (TextHorizontalSpacingTextBox != null)
                {
                    TextHorizontalSpacingTextBox.IsEnabled = false;
                }
                if (TextVerticalSpacingTextBox != null)
                {
                    TextVerticalSpacingTextBox.IsEnabled = false;
                }
                if (FontFamilyComboBox != null)
                {
                    FontFamilyComboBox.IsEnabled = false;
                }
                if (FontBoldCheckBox != null)
                {
                    FontBoldCheckBox.IsEnabled = false;
                    FontBoldCheckBox.IsChecked = false;
                }
                if (FontItalicCheckBox != null)
                {
                    FontItalicCheckBox.IsEnabled = false;
                    FontItalicCheckBox.IsChecked = false;
                }
                if (TextUppercaseCheckBox != null)
                {
                    TextUppercaseCheckBox.IsEnabled = false;
                    TextUppercaseCheckBox.IsChecked = false;
                }
                if (TextWaveCheckBox != null)
                {
                    TextWaveCheckBox.IsEnabled = false;
                    TextWaveCheckBox.IsChecked = false;
                }
                if (TextWaveNodeCountTextBox != null)
                {
                    TextWaveNodeCountTextBox.Text = string.Empty;
                    TextWaveNodeCountTextBox.IsEnabled = false;
                }
                StrokeThicknessTextBox.IsEnabled = false;
                FontSizePanel.Visibility = Visibility.Visible;
                FontFamilyPanel.Visibility = Visibility.Visible;
                TextContentPanel.Visibility = Visibility.Visible;
                ImagePathPanel.Visibility = Visibility.Collapsed;
                TraceBezierPanel.Visibility = Visibility.Collapsed;
                if (TraceBezierValueTextBlock != null)
                {
                    TraceBezierValueTextBlock.Text = Loc.T("0%");
                }
                if (TraceBezierSlider != null)
                {
                    TraceBezierSlider.Value = 0;
                }
                if (_traceImageButton != null)
                {
                    _traceImageButton.Visibility = Visibility.Collapsed;
                }
                if (_rasterEngraveButton != null)
                {
                    _rasterEngraveButton.Visibility = Visibility.Collapsed;
                }

                // The lock toggles reflect the group's combined lock state only when the
                // try-method reports success. Otherwise they are disabled and unchecked, and its
                // first out value is ignored.
                var groupLockSupported = TryGetCompleteGroupDimensionLockState(out _, out var groupState);
                if (LockWidthButton != null)
                {
                    LockWidthButton.IsEnabled = groupLockSupported;
                    LockWidthButton.IsChecked = groupLockSupported && groupState.WidthLocked;
                }
                if (LockHeightButton != null)
                {
                    LockHeightButton.IsEnabled = groupLockSupported;
                    LockHeightButton.IsChecked = groupLockSupported && groupState.HeightLocked;
                }
                if (LockAspectRatioButton != null)
                {
                    LockAspectRatioButton.IsEnabled = groupLockSupported;
                    LockAspectRatioButton.IsChecked = groupLockSupported && groupState.AspectRatioLocked;
                }
                UpdateDimensionLockToggleVisuals();
                return;
            }

            // Single-item path: the transform fields become editable and show this item's own
            // values.
            SetTransformInspectorReadOnly(false);
            var isTextItem = _selectedItem.Kind == WorkspaceItemKind.Text;
            // The text controls are enabled for a text item, or for any item while the Text tool
            // is active. In the second case they show and edit the _defaultText* values, not the
            // item's values.
            var textToolActive = isTextItem || _currentTool == WorkspaceTool.Text;
            var isImageItem = _selectedItem.Kind == WorkspaceItemKind.Image;
            // Trace and raster-engrave buttons appear only for a real image item. It must not be
            // an SVG placeholder, and its path must be non-blank and exist on disk when the
            // inspector updates, so the file system is checked on every refresh.
            var canTraceOrRasterEngraveImage = isImageItem
                && !_selectedItem.IsSvgPlaceholder
                && !string.IsNullOrWhiteSpace(_selectedItem.ImagePath)
                && File.Exists(_selectedItem.ImagePath);
            // KindLabel is passed through the localization lookup before display.
            InspectorTypeTextBlock.Text = Loc.T(_selectedItem.KindLabel);
            OperationTypeComboBox.IsEnabled = true;
            OperationTypeComboBox.SelectedIndex = (int)_selectedItem.Operation;
            ObjectNameTextBox.Text = _selectedItem.Name ?? string.Empty;
            // The position fields show the numeric transform anchor point, which may differ from
            // the item's raw coordinates.
            var numericAnchor = GetNumericTransformAnchorMachinePoint(_selectedItem);
            PosXTextBox.Text = numericAnchor.X.ToString("0.##", CultureInfo.InvariantCulture);
            PosYTextBox.Text = numericAnchor.Y.ToString("0.##", CultureInfo.InvariantCulture);
            WidthTextBox.Text = _selectedItem.Width.ToString("0.##", CultureInfo.InvariantCulture);
            HeightTextBox.Text = _selectedItem.Height.ToString("0.##", CultureInfo.InvariantCulture);
            if (ScaleXPercentTextBox != null)
            {
                ScaleXPercentTextBox.Text = Loc.T("100");
            }
            if (ScaleYPercentTextBox != null)
            {
                ScaleYPercentTextBox.Text = Loc.T("100");
            }
            if (RotationTextBox != null)
            {
                RotationTextBox.Text = _selectedItem.RotationDegrees.ToString("0.##", CultureInfo.InvariantCulture);
            }
            StrokeThicknessTextBox.Text = _selectedItem.StrokeThickness.ToString("0.##", CultureInfo.InvariantCulture);
            // For a text item, the font size box shows GetTextHeightEditorValue instead of a raw
            // stored field. For other items it shows the default font size.
            FontSizeTextBox.Text = (isTextItem ? GetTextHeightEditorValue(_selectedItem) : _defaultTextFontSize).ToString("0.##", CultureInfo.InvariantCulture);
            if (TextHeightModeComboBox != null)
            {
                var textHeightMode = isTextItem ? _selectedItem.TextHeightMode : _defaultTextHeightMode;
                TextHeightModeComboBox.SelectedIndex = textHeightMode == TextHeightSizingMode.FontMetrics ? 1 : 0;
            }
            if (TextHorizontalSpacingTextBox != null)
            {
                TextHorizontalSpacingTextBox.Text = (isTextItem ? _selectedItem.TextHorizontalSpacing : _defaultTextHorizontalSpacing)
                    .ToString("0.##", CultureInfo.InvariantCulture);
            }
            if (TextVerticalSpacingTextBox != null)
            {
                TextVerticalSpacingTextBox.Text = (isTextItem ? _selectedItem.TextVerticalSpacing : _defaultTextVerticalSpacing)
                    .ToString("0.##", CultureInfo.InvariantCulture);
            }
            if (FontFamilyComboBox != null)
            {
                SelectFontFamilyInInspector(isTextItem ? _selectedItem.FontFamilyName : _defaultTextFontFamily);
            }
            // Content is filled only for text items. The image path is shown for every kind, but
            // its panel is visible only for images.
            TextContentTextBox.Text = isTextItem ? (_selectedItem.Text ?? string.Empty) : string.Empty;
            ImagePathTextBox.Text = _selectedItem.ImagePath ?? string.Empty;
            TextContentTextBox.IsEnabled = isTextItem;
            FontSizeTextBox.IsEnabled = textToolActive;
            if (TextHeightModeComboBox != null)
            {
                TextHeightModeComboBox.IsEnabled = textToolActive;
            }
            if (TextHorizontalSpacingTextBox != null)
            {
                TextHorizontalSpacingTextBox.IsEnabled = textToolActive;
            }
            if (TextVerticalSpacingTextBox != null)
            {
                TextVerticalSpacingTextBox.IsEnabled = textToolActive;
            }
            if (FontFamilyComboBox != null)
            {
                FontFamilyComboBox.IsEnabled = textToolActive;
            }
            if (FontBoldCheckBox != null)
            {
                FontBoldCheckBox.IsEnabled = textToolActive;
                FontBoldCheckBox.IsChecked = isTextItem ? _selectedItem.IsFontBold : _defaultTextBold;
            }
            if (FontItalicCheckBox != null)
            {
                FontItalicCheckBox.IsEnabled = textToolActive;
                FontItalicCheckBox.IsChecked = isTextItem ? _selectedItem.IsFontItalic : _defaultTextItalic;
            }
            if (TextUppercaseCheckBox != null)
            {
                TextUppercaseCheckBox.IsEnabled = textToolActive;
                TextUppercaseCheckBox.IsChecked = isTextItem ? _selectedItem.IsTextUppercase : _defaultTextUppercase;
            }
            var textWaveEnabled = isTextItem ? _selectedItem.IsTextWaveEnabled : _defaultTextWaveEnabled;
            // The stored node count is normalized in two steps. Zero or negative becomes 3, and
            // the result is then clamped to at least 2 and at most MaxTextWaveNodeCount. For
            // example, 0 gives 3 and 1 gives 2. For non-text items the default is used as is.
            var textWaveNodeCount = isTextItem
                ? Math.Clamp(_selectedItem.TextWaveNodeCount <= 0 ? 3 : _selectedItem.TextWaveNodeCount, 2, MaxTextWaveNodeCount)
                : _defaultTextWaveNodeCount;
            if (TextWaveCheckBox != null)
            {
                TextWaveCheckBox.IsEnabled = textToolActive;
                TextWaveCheckBox.IsChecked = textWaveEnabled;
            }
            if (TextWaveNodeCountTextBox != null)
            {
                TextWaveNodeCountTextBox.Text = textWaveNodeCount.ToString(CultureInfo.InvariantCulture);
                // The count box is editable only while waves are on, matching the no-selection
                // branch.
                TextWaveNodeCountTextBox.IsEnabled = textToolActive && textWaveEnabled;
            }
            // Inspecting a text item copies its settings into the _defaultText* fields, so the
            // defaults track the last text item shown. A blank font family becomes "Segoe UI", and
            // the node count gets the same normalization as above.
            if (isTextItem)
            {
                _defaultTextFontFamily = string.IsNullOrWhiteSpace(_selectedItem.FontFamilyName) ? "Segoe UI" : _selectedItem.FontFamilyName;
                _defaultTextFontSize = GetTextHeightEditorValue(_selectedItem);
                _defaultTextHeightMode = _selectedItem.TextHeightMode;
                _defaultTextHorizontalSpacing = _selectedItem.TextHorizontalSpacing;
                _defaultTextVerticalSpacing = _selectedItem.TextVerticalSpacing;
                _defaultTextBold = _selectedItem.IsFontBold;
                _defaultTextItalic = _selectedItem.IsFontItalic;
                _defaultTextUppercase = _selectedItem.IsTextUppercase;
                _defaultTextWaveEnabled = _selectedItem.IsTextWaveEnabled;
                _defaultTextWaveNodeCount = Math.Clamp(_selectedItem.TextWaveNodeCount <= 0 ? 3 : _selectedItem.TextWaveNodeCount, 2, MaxTextWaveNodeCount);
            }
            // Stroke thickness is editable for every kind except images.
            StrokeThicknessTextBox.IsEnabled = !isImageItem;
            FontSizePanel.Visibility = Visibility.Visible;
            FontFamilyPanel.Visibility = Visibility.Visible;
            TextContentPanel.Visibility = Visibility.Visible;
            ImagePathPanel.Visibility = isImageItem ? Visibility.Visible : Visibility.Collapsed;
            // The Bezier strength panel is shown only for polylines marked as image trace results.
            var showTraceBezierPanel = _selectedItem.Kind == WorkspaceItemKind.Polyline && _selectedItem.IsImageTraceResult;
            TraceBezierPanel.Visibility = showTraceBezierPanel ? Visibility.Visible : Visibility.Collapsed;
            if (TraceBezierSlider != null)
            {
                // The strength is clamped to the range 0 to 100 for both the slider and the label.
                // For example, 130 shows as 100. The label format has no decimals, so 42.6
                // displays as "43%".
                TraceBezierSlider.Value = showTraceBezierPanel
                    ? Math.Clamp(_selectedItem.TraceBezierStrength, 0d, 100d)
                    : 0;
            }
            if (TraceBezierValueTextBlock != null)
            {
                TraceBezierValueTextBlock.Text = showTraceBezierPanel
                    ? $"{Math.Clamp(_selectedItem.TraceBezierStrength, 0d, 100d):0}%"
                    : "0%";
            }
            if (_traceImageButton != null)
            {
                _traceImageButton.Visibility = canTraceOrRasterEngraveImage ? Visibility.Visible : Visibility.Collapsed;
            }
            if (_rasterEngraveButton != null)
            {
                _rasterEngraveButton.Visibility = canTraceOrRasterEngraveImage ? Visibility.Visible : Visibility.Collapsed;
            }

            // Width and height locks are offered only when SupportsDimensionLocks accepts the
            // item. An unsupported item shows them unchecked regardless of its stored flags.
            var lockSupported = SupportsDimensionLocks(_selectedItem);
            if (LockWidthButton != null)
            {
                LockWidthButton.IsEnabled = lockSupported;
                LockWidthButton.IsChecked = lockSupported && _selectedItem.LockWidth;
            }
            if (LockHeightButton != null)
            {
                LockHeightButton.IsEnabled = lockSupported;
                LockHeightButton.IsChecked = lockSupported && _selectedItem.LockHeight;
            }

            var aspectSupported = SupportsAspectRatioLock(_selectedItem);
            // Circles, and text items for which ShouldPreserveTextFontShape holds, are treated as
            // always aspect-locked. Their toggle is shown checked but disabled so it cannot be
            // turned off.
            var aspectLockedByShape = _selectedItem.Kind == WorkspaceItemKind.Circle || ShouldPreserveTextFontShape(_selectedItem);
            if (LockAspectRatioButton != null)
            {
                LockAspectRatioButton.IsEnabled = aspectSupported && !aspectLockedByShape;
                LockAspectRatioButton.IsChecked = aspectSupported && (aspectLockedByShape || _selectedItem.LockAspectRatio);
            }
            UpdateDimensionLockToggleVisuals();
        }
        finally
        {
            // Always cleared, including after the early returns in the first two branches.
            _isUpdatingInspector = false;
        }
    }

    /// <summary>
    /// A stored scale of zero or less falls back to 1.0, and any other value is clamped to the
    /// range 0.75 to 1.75. For example, 0 gives 1.0, 0.5 gives 0.75 and 2.5 gives 1.75.
    /// </summary>
    private double GetWorkspaceOverlayLabelScale()
    {
        return Math.Clamp(_uiPreferences.WorkspaceOverlayLabelScale <= 0 ? 1.0 : _uiPreferences.WorkspaceOverlayLabelScale, 0.75, 1.75);
    }

    /// <summary>
    /// This is the master switch. Every category check below returns false whenever it is off.
    /// </summary>
    private bool AreWorkspaceLabelsEnabled()
    {
        return _uiPreferences.ShowWorkspaceLabels;
    }

    /// <summary>
    /// Each category method ANDs the master switch with its own preference flag, so turning off the
    /// master switch hides every category at once while keeping each category's setting.
    /// </summary>
    private bool ShouldShowCreationLabels()
    {
        return AreWorkspaceLabelsEnabled() && _uiPreferences.ShowCreationLabels;
    }

    private bool ShouldShowResizeLabels()
    {
        return AreWorkspaceLabelsEnabled() && _uiPreferences.ShowResizeLabels;
    }

    private bool ShouldShowRotationAndRadiusLabels()
    {
        return AreWorkspaceLabelsEnabled() && _uiPreferences.ShowRotationAndRadiusLabels;
    }

    private bool ShouldShowSnapAndCoordinateLabels()
    {
        return AreWorkspaceLabelsEnabled() && _uiPreferences.ShowSnapAndCoordinateLabels;
    }

    private bool ShouldShowCadMeasurementLabels()
    {
        return AreWorkspaceLabelsEnabled() && _uiPreferences.ShowCadMeasurementLabels;
    }

    private bool ShouldShowConstructionConstraintLabels()
    {
        return AreWorkspaceLabelsEnabled() && _uiPreferences.ShowConstructionConstraintLabels;
    }

    /// <summary>
    /// The same rule applies to laser preview labels. They appear only when both the master switch
    /// and their own flag are on.
    /// </summary>
    private bool ShouldShowLaserPreviewLabels()
    {
        return AreWorkspaceLabelsEnabled() && _uiPreferences.ShowLaserPreviewLabels;
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " Dots " parses as Dots. Null, empty or
    /// unrecognized text falls back to Lines.
    /// </summary>
    private static WorkspaceGridVisualStyle ParseWorkspaceGridStylePreference(string? value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "dots" => WorkspaceGridVisualStyle.Dots,
            "crosses" => WorkspaceGridVisualStyle.Crosses,
            _ => WorkspaceGridVisualStyle.Lines
        };
    }

    /// <summary>
    /// This is the inverse of the parser. Lines and any other enum value are written as "lines", so
    /// parsing a serialized Dots, Crosses or Lines returns the same value.
    /// </summary>
    private static string SerializeWorkspaceGridStylePreference(WorkspaceGridVisualStyle value)
    {
        return value switch
        {
            WorkspaceGridVisualStyle.Dots => "dots",
            WorkspaceGridVisualStyle.Crosses => "crosses",
            _ => "lines"
        };
    }

    /// <summary>
    /// The same rules as the grid parser apply. Only "top-left" and "bottom-right" are matched, and
    /// "all", empty or unknown text falls back to All.
    /// </summary>
    private static WorkspaceRulerSides ParseWorkspaceRulerSidesPreference(string? value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "top-left" => WorkspaceRulerSides.TopAndLeft,
            "bottom-right" => WorkspaceRulerSides.BottomAndRight,
            _ => WorkspaceRulerSides.All
        };
    }

    /// <summary>
    /// Any value other than the two named sides is written as "all", which the parser reads back as
    /// All.
    /// </summary>
    private static string SerializeWorkspaceRulerSidesPreference(WorkspaceRulerSides value)
    {
        return value switch
        {
            WorkspaceRulerSides.TopAndLeft => "top-left",
            WorkspaceRulerSides.BottomAndRight => "bottom-right",
            _ => "all"
        };
    }

    /// <summary>
    /// The input is trimmed, uppercased and given a leading '#' if missing, then accepted only if
    /// exactly 6 or 8 hex digits follow. For example, "ff8800" becomes "#FF8800" and returns true,
    /// while "#abc" returns false. The normalized text is set even when the result is false.
    /// </summary>
    private static bool TryNormalizeWorkspaceColorPreference(string? value, out string normalized)
    {
        normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
        // An empty or whitespace-only value is accepted, and the normalized result stays empty.
        if (normalized.Length == 0)
        {
            return true;
        }

        if (!normalized.StartsWith('#'))
        {
            normalized = "#" + normalized;
        }

        // Only the first character is dropped, so "##FF8800" leaves "#FF8800". That is 7
        // characters, so it is rejected.
        var hex = normalized[1..];
        if (hex.Length is not (6 or 8))
        {
            return false;
        }

        // Every character of the hex part must be a hex digit in either case, checked one by one.
        return hex.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// The stored undo limit is clamped to the range 0 to 2000. For example, 5000 gives 2000 and -3
    /// gives 0.
    /// </summary>
    private int GetMaximumUndoStates()
    {
        return Math.Clamp(_uiPreferences.MaximumUndoStates, 0, 2000);
    }
}
