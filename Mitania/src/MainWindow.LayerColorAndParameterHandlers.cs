/*
 * Handlers for the layer panel that edit per-layer settings: color from a popup palette, operation
 * kind, direct image mode, typed numeric parameters, and the fill, scan and air-assist toggles.
 * Each handler finds its layer from the control's Tag, which is a layer id or, for parameter text
 * boxes, "layerId|key". It returns early while _isUpdatingLayerPanel is set, or when the value
 * would not change, so no empty undo step is recorded. Otherwise it calls SaveStateForUndo before
 * changing the layer, then refreshes the panel or the render. The text-box handlers share
 * _layerParameterUndoCaptured, so each focus session on a parameter box produces at most one undo
 * snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Mitania.Licensing;

namespace Mitania
{
public partial class MainWindow
{
    /// <summary>
    /// Builds a context menu under the layer's color button, with a 4-by-6 grid holding one swatch
    /// button per LayerColorPalette entry. The grid is the header of a single non-focusable
    /// MenuItem. Clicking a swatch applies that color and closes the menu.
    /// </summary>
    private void OpenLayerColorPalette(Button ownerButton, WorkspaceLayer layer)
    {
        ContextMenu menu = new ContextMenu
        {
            PlacementTarget = ownerButton,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            Padding = new Thickness(8),
            Background = new SolidColorBrush(Color.FromRgb(20, 24, 31)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(65, 74, 88)),
            BorderThickness = new Thickness(1)
        };

        UniformGrid paletteGrid = new UniformGrid { Rows = 4, Columns = 6, Margin = new Thickness(0) };
        // Colors held by every other layer, normalized and compared without case, with blank
        // colors dropped. The edited layer is left out so its own color is shown as current rather
        // than as taken.
        HashSet<string> usedColors = _workspaceLayers
            .Where(candidateLayer => !string.Equals(candidateLayer.Id, layer.Id, StringComparison.Ordinal))
            .Select(candidateLayer => NormalizeColorKey(candidateLayer.Color))
            .Where(color => !string.IsNullOrWhiteSpace(color))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (string colorText in LayerColorPalette)
        {
            // A palette entry that cannot be parsed is drawn as a white swatch.
            Color swatchColor = ParseLayerColor(colorText, Colors.White);
            // The swatch matching the layer's current color gets a white 2px border instead of the
            // grey 1px one.
            bool isCurrentColor = string.Equals(NormalizeColorKey(layer.Color), NormalizeColorKey(colorText), StringComparison.OrdinalIgnoreCase);
            bool isAlreadyUsed = usedColors.Contains(NormalizeColorKey(colorText));
            Button swatchButton = new Button
            {
                Width = 32,
                Height = 28,
                Margin = new Thickness(3),
                Padding = new Thickness(0),
                Background = new SolidColorBrush(Color.FromRgb(34, 39, 48)),
                BorderBrush = new SolidColorBrush(isCurrentColor ? Color.FromRgb(255, 255, 255) : Color.FromRgb(72, 82, 96)),
                BorderThickness = new Thickness(isCurrentColor ? 2 : 1),
                ToolTip = isAlreadyUsed ? "Colore gia usato da un altro layer" : "Assegna questo colore al layer",
                Tag = colorText
            };

            Grid content = new Grid();
            content.Children.Add(new Ellipse
            {
                Width = 17,
                Height = 17,
                Fill = new SolidColorBrush(swatchColor),
                Stroke = new SolidColorBrush(Color.FromRgb(12, 15, 20)),
                StrokeThickness = 1,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            // A color taken by another layer only gets a small dot overlay and a different
            // tooltip. The button stays enabled, so two layers can still be given the same color.
            if (isAlreadyUsed)
            {
                content.Children.Add(new TextBlock
                {
                    Text = Loc.T("•"),
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 5, 1),
                    ToolTip = Loc.T("Gia in uso")
                });
            }
            swatchButton.Content = content;
            // The handler passes layer.Id rather than the layer object, and ApplyLayerColor looks
            // the layer up again. If the layer was removed while the menu was open, the click
            // changes nothing. Handled stops the click from bubbling further.
            swatchButton.Click += (_, args) =>
            {
                ApplyLayerColor(layer.Id, colorText);
                menu.IsOpen = false;
                args.Handled = true;
            };
            paletteGrid.Children.Add(swatchButton);
        }

        menu.Items.Add(new MenuItem
        {
            Header = paletteGrid,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Focusable = false
        });
        menu.IsOpen = true;
    }

    /// <summary>
    /// Sets a layer's color with one undo step. It does nothing when the id no longer resolves or
    /// when the normalized color is already equal, ignoring case. For example, picking the layer's
    /// own swatch adds no undo entry.
    /// </summary>
    private void ApplyLayerColor(string layerId, string colorText)
    {
        WorkspaceLayer? layer = GetLayerById(layerId);
        if (layer == null)
        {
            return;
        }

        if (string.Equals(NormalizeColorKey(layer.Color), NormalizeColorKey(colorText), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The snapshot is taken before the color is assigned so that undo restores the old color.
        SaveStateForUndo();
        layer.Color = colorText;
        _selectedLayerId = layer.Id;
        // Pushes the layer's updated settings onto its workspace items. The false argument differs
        // from the true passed when the operation changes.
        ApplyLayerOperationToItems(layer, false);
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
        UpdateStatus(Loc.F("Status.062", $"Colore layer aggiornato: {layer.Name}."));
    }

    /// <summary>
    /// Turns color text into a WPF Color using ColorConverter on the trimmed text. The fallback is
    /// returned for blank text, for a converted value that is not a Color, and for FormatException
    /// or NotSupportedException. Any other exception propagates to the caller.
    /// </summary>
    private static Color ParseLayerColor(string colorText, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(colorText))
        {
            return fallback;
        }

        try
        {
            object? converted = ColorConverter.ConvertFromString(colorText.Trim());
            return converted is Color color ? color : fallback;
        }
        catch (FormatException)
        {
            return fallback;
        }
        catch (NotSupportedException)
        {
            return fallback;
        }
    }

    /// <summary>
    /// Toggles whether an image layer's raster uses the original pixels. The feature check runs
    /// first and can stop the change. Non-image layers and unknown ids are ignored.
    /// </summary>
    private void LayerImageDirectCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (!EnsureFeatureAvailable(ProductFeature.DirectImage, "Immagine diretta"))
        {
            return;
        }

        if (_isUpdatingLayerPanel
            || sender is not CheckBox checkBox
            || checkBox.Tag is not string layerId)
        {
            return;
        }

        WorkspaceLayer? layer = GetLayerById(layerId);
        if (layer == null || !layer.IsImageLayer)
        {
            return;
        }

        // IsChecked == true treats an indeterminate (null) state as off.
        bool imageDirectMode = checkBox.IsChecked == true;
        // When the state already matches, only the checkbox label is refreshed, with no undo step.
        if (layer.ImageDirectMode == imageDirectMode)
        {
            checkBox.Content = imageDirectMode ? Loc.K("Layers.DirectMode.On") : Loc.K("Layers.DirectMode.Off");
            return;
        }

        SaveStateForUndo();
        layer.ImageDirectMode = imageDirectMode;
        checkBox.Content = imageDirectMode ? Loc.K("Layers.DirectMode.On") : Loc.K("Layers.DirectMode.Off");

        // Cached raster CAM data for every raster item on this layer is invalidated, because the
        // change alters how those pixels are processed. The preview overlay is then rebuilt and
        // the project is flagged for recovery.
        foreach (WorkspaceItem item in EnumerateWorkspaceItemsForLayerMaintenance()
            .Where(item => IsWorkspaceRasterImage(item)
                        && string.Equals(item.LayerId, layer.Id, StringComparison.Ordinal)))
        {
            InvalidateDeferredRasterCamCache(item.Id);
        }

        RefreshCamPreviewOverlayFromCurrentWorkspace();
        MarkProjectChangedForRecovery();
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
        UpdateStatus(imageDirectMode
            ? "Immagine diretta attiva: il raster usa i pixel originali senza rielaborazione."
            : "Immagine diretta disattivata: torna attiva l'elaborazione impostata sull'immagine.");
    }

    /// <summary>
    /// Changes a layer's operation from the combobox. Index 4 marks the layer as an image layer.
    /// Every index is also mapped to an OperationKind through OperationFromLayerComboIndex.
    /// </summary>
    private void LayerOperationComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingLayerPanel || sender is not ComboBox comboBox || comboBox.Tag is not string layerId)
        {
            return;
        }

        WorkspaceLayer? layer = GetLayerById(layerId);
        if (layer == null)
        {
            return;
        }

        // I layer di costruzione hanno un'operazione fissa:
        // ignora qualsiasi cambiamento fatto dal combobox.
        if (IsConstructionWorkspaceLayer(layer.Id))
        {
            // These values are written back without an undo step or a refresh, and the combobox
            // keeps whatever the user selected.
            layer.Operation = OperationKind.Guide;
            layer.IsOutputEnabled = false;
            return;
        }

        bool requestedImageLayer = comboBox.SelectedIndex == 4;
        OperationKind requestedOperation = OperationFromLayerComboIndex(comboBox.SelectedIndex);
        // A change counts only if the operation or the image flag differs. For example,
        // reselecting the current entry returns here.
        if (layer.Operation == requestedOperation && layer.IsImageLayer == requestedImageLayer)
        {
            return;
        }

        SaveStateForUndo();

        // Worked out before Operation changes so that the old operation's default color is still
        // recognized. A blank or default color then follows the new operation's color, while a
        // color the user picked is kept.
        bool hadDefaultLayerColor = string.IsNullOrWhiteSpace(layer.Color) || IsKnownOperationDefaultColor(layer.Color);
        layer.IsImageLayer = requestedImageLayer;
        layer.Operation = requestedOperation;
        // Parameters are reset to the new operation's defaults after the kind and image flag are
        // set, so the defaults match the new operation.
        ApplyDefaultLayerParametersForOperation(layer, requestedOperation);

        if (hadDefaultLayerColor)
        {
            layer.Color = ColorToHex(GetOperationColor(layer.Operation));
        }

        _selectedLayerId = layer.Id;
        ApplyLayerOperationToItems(layer, true);
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
    }

    /// <summary>
    /// Clearing this box's "layerId|key" entry starts a new editing session, so the first valid
    /// change after focus captures a fresh undo snapshot.
    /// </summary>
    private void LayerParameterTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox textBox && textBox.Tag is string tag)
        {
            _layerParameterUndoCaptured.Remove(tag);
        }
    }

    /// <summary>
    /// Checks and applies the parameter on every keystroke. The tag must split into exactly a layer
    /// id and a key. A comma is turned into a dot, so "12,5" is read as 12.5.
    /// </summary>
    private void LayerParameterTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdatingLayerPanel || sender is not TextBox textBox || textBox.Tag is not string tag)
        {
            return;
        }

        string[] tagParts = tag.Split('|');
        if (tagParts.Length != 2)
        {
            return;
        }

        WorkspaceLayer? layer = GetLayerById(tagParts[0]);
        if (layer == null)
        {
            return;
        }

        string text = textBox.Text.Trim().Replace(',', '.');
        bool valid = ApplyLayerParameterText(layer, tagParts[1], text);
        // Invalid text gets a red border and leaves the layer unchanged. Valid text restores the
        // themed border and selects the layer.
        textBox.BorderBrush = valid
            ? (Brush)FindResource("InputBorderBrush")
            : new SolidColorBrush(Color.FromRgb(255, 92, 92));
        if (valid)
        {
            _selectedLayerId = layer.Id;
        }
    }

    /// <summary>
    /// On leaving the box, the text is rewritten from the value stored on the layer, which drops
    /// any invalid text. For example, "abc" in the power box reverts to the last accepted power.
    /// This handler does not check _isUpdatingLayerPanel.
    /// </summary>
    private void LayerParameterTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox textBox || textBox.Tag is not string tag)
        {
            return;
        }

        string[] tagParts = tag.Split('|');
        if (tagParts.Length != 2)
        {
            return;
        }

        WorkspaceLayer? layer = GetLayerById(tagParts[0]);
        if (layer == null)
        {
            return;
        }

        // Passes are shown as at least 1. The fill angle is shown normalized. Speed is shown in
        // the current display unit. Keys not listed keep their text.
        textBox.Text = tagParts[1] switch
        {
            "power" => Fmt(layer.PowerPercent),
            "imageMinPower" => Fmt(layer.ImageMinPowerPercent),
            "imageMaxPower" => Fmt(layer.ImageMaxPowerPercent),
            "speed" => FmtSpeedForCurrentUnit(layer.WorkSpeed),
            "passes" => Math.Max(1, layer.Passes).ToString(CultureInfo.InvariantCulture),
            "kerf" => Fmt(layer.KerfOffset),
            "fillSpacing" => Fmt(layer.FillSpacing),
            "fillAngle" => Fmt(NormalizeLayerFillAngle(layer.FillAngleDegrees)),
            "fillOverscanPercent" => Fmt(layer.FillOverscanPercent),
            _ => textBox.Text
        };
        // The configuration is written to disk only when this focus session actually changed one
        // of the listed keys. Kerf, passes and fill angle edits never trigger a save here.
        if (_layerParameterUndoCaptured.Contains(tag)
            && tagParts[1] is "power" or "imageMinPower" or "imageMaxPower" or "speed" or "fillSpacing" or "fillOverscanPercent")
        {
            SaveAppConfigurationToDisk();
        }
        // Removed on every exit so that the next focus session captures its own undo step.
        _layerParameterUndoCaptured.Remove(tag);
        UpdateOperationPanelUI();
    }

    /// <summary>
    /// Checks valueText for the given parameter key and returns whether it was accepted. A value is
    /// stored only when it differs from the current one by more than 0.0001, so retyping the same
    /// number adds no undo entry. An unknown key returns false.
    /// </summary>
    private bool ApplyLayerParameterText(WorkspaceLayer layer, string key, string valueText)
    {
        string undoKey = layer.Id + "|" + key;

        // HashSet.Add returns true only the first time, so a focus session that changes the value
        // over many keystrokes saves a single undo snapshot from before the first change.
        void CaptureLayerParameterUndoIfNeeded()
        {
            if (_layerParameterUndoCaptured.Add(undoKey))
            {
                SaveStateForUndo();
            }
        }

        // Passes must be a whole number from 1 to 99. Every other key goes through the
        // floating-point path below.
        if (key == "passes")
        {
            if (!TryEvaluateIntegerInput(valueText, out int passes, 1, 99))
            {
                return false;
            }
            if (layer.Passes != passes)
            {
                CaptureLayerParameterUndoIfNeeded();
                layer.Passes = passes;
            }
            return true;
        }

        if (!TryEvaluateNumericInput(valueText, out double numericValue))
        {
            return false;
        }

        switch (key)
        {
            case "power":
                // Power is accepted from 0 to 100 inclusive.
                if (numericValue < 0 || numericValue > 100)
                {
                    return false;
                }
                if (Math.Abs(layer.PowerPercent - numericValue) > 0.0001)
                {
                    CaptureLayerParameterUndoIfNeeded();
                    layer.PowerPercent = numericValue;
                    RememberDefaultLayerPowerPercent(layer, numericValue);
                }
                return true;
            case "imageMinPower":
                // The minimum is accepted only on image layers and may not exceed the current
                // maximum. For example, with a maximum of 80, typing 85 as the minimum is
                // rejected.
                if (!layer.IsImageLayer || numericValue < 0 || numericValue > 100 || numericValue > layer.ImageMaxPowerPercent)
                {
                    return false;
                }
                if (Math.Abs(layer.ImageMinPowerPercent - numericValue) > 0.0001)
                {
                    CaptureLayerParameterUndoIfNeeded();
                    layer.ImageMinPowerPercent = numericValue;
                    // The new range is copied to the layer's raster items and remembered as the
                    // default, then the preview and render are refreshed.
                    SyncImageLayerPowerRangeToRasterItems(layer);
                    RememberDefaultImageLayerPowerRange(layer);
                    RefreshCamPreviewOverlayFromCurrentWorkspace();
                    QueueSkiaWorkspaceRenderRefresh();
                }
                return true;
            case "imageMaxPower":
                if (!layer.IsImageLayer || numericValue < 0 || numericValue > 100)
                {
                    return false;
                }
                if (Math.Abs(layer.ImageMaxPowerPercent - numericValue) > 0.0001)
                {
                    CaptureLayerParameterUndoIfNeeded();
                    layer.ImageMaxPowerPercent = numericValue;
                    // Lowering the maximum below the minimum pulls the minimum down to match,
                    // keeping min ≤ max. For example, with min 30 and max 60, typing 20 as the
                    // maximum sets both to 20.
                    if (layer.ImageMinPowerPercent > numericValue)
                    {
                        layer.ImageMinPowerPercent = numericValue;
                    }
                    SyncImageLayerPowerRangeToRasterItems(layer);
                    RememberDefaultImageLayerPowerRange(layer);
                    RefreshCamPreviewOverlayFromCurrentWorkspace();
                    QueueSkiaWorkspaceRenderRefresh();
                }
                return true;
            case "speed":
                // The typed speed is in the current display unit and is stored internally in
                // mm/min. It must convert to a finite value above 0 and no higher than 100000
                // mm/min.
                double internalSpeedMmPerMin = LaserSpeedUnits.FromDisplayUnit(numericValue, CurrentSpeedUnitMode);
                if (!double.IsFinite(internalSpeedMmPerMin) || internalSpeedMmPerMin <= 0 || internalSpeedMmPerMin > 100000.0)
                {
                    return false;
                }
                if (Math.Abs(layer.WorkSpeed - internalSpeedMmPerMin) > 0.0001)
                {
                    CaptureLayerParameterUndoIfNeeded();
                    layer.WorkSpeed = internalSpeedMmPerMin;
                    RememberDefaultLayerWorkSpeed(layer, internalSpeedMmPerMin);
                }
                return true;
            case "kerf":
                // Kerf offset is accepted from 0 to 20.
                if (numericValue < 0 || numericValue > 20)
                {
                    return false;
                }
                if (Math.Abs(layer.KerfOffset - numericValue) > 0.0001)
                {
                    CaptureLayerParameterUndoIfNeeded();
                    layer.KerfOffset = numericValue;
                }
                return true;
            case "fillSpacing":
                // Spacing is accepted from 0.05 to 5.0. It is remembered as the default only for
                // EngraveFill layers, but the render refreshes for any operation.
                if (numericValue < 0.05 || numericValue > 5.0)
                {
                    return false;
                }
                if (Math.Abs(layer.FillSpacing - numericValue) > 0.0001)
                {
                    CaptureLayerParameterUndoIfNeeded();
                    layer.FillSpacing = numericValue;
                    if (layer.Operation == OperationKind.EngraveFill)
                    {
                        RememberDefaultFillSpacing(numericValue);
                    }
                    QueueSkiaWorkspaceRenderRefresh();
                }
                return true;
            case "fillAngle":
                // The angle is never rejected. It is normalized first and compared in normalized
                // form, so a value that normalizes to the stored angle changes nothing.
                double normalizedFillAngle = NormalizeLayerFillAngle(numericValue);
                if (Math.Abs(layer.FillAngleDegrees - normalizedFillAngle) > 0.0001)
                {
                    CaptureLayerParameterUndoIfNeeded();
                    layer.FillAngleDegrees = normalizedFillAngle;
                    QueueSkiaWorkspaceRenderRefresh();
                }
                return true;
            case "fillOverscanPercent":
                // Overscan is accepted from 0 to 50 percent.
                if (numericValue < 0 || numericValue > 50)
                {
                    return false;
                }
                if (Math.Abs(layer.FillOverscanPercent - numericValue) > 0.0001)
                {
                    CaptureLayerParameterUndoIfNeeded();
                    layer.FillOverscanPercent = numericValue;
                    RememberDefaultLayerOverscanPercent(layer, numericValue);
                }
                return true;
            default:
                return false;
        }
    }


    /// <summary>
    /// Switches cross-hatch fill for the layer with one undo step, selects the layer, and refreshes
    /// the panel and render.
    /// </summary>
    private void LayerFillCrossHatchCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingLayerPanel
            || sender is not CheckBox checkBox
            || checkBox.Tag is not string layerId)
        {
            return;
        }

        WorkspaceLayer? layer = GetLayerById(layerId);
        if (layer == null)
        {
            return;
        }

        bool enabled = checkBox.IsChecked == true;
        if (layer.FillCrossHatch == enabled)
        {
            return;
        }

        SaveStateForUndo();
        layer.FillCrossHatch = enabled;
        _selectedLayerId = layer.Id;
        UpdateStatus(layer.FillCrossHatch
            ? Loc.F("FinalDynamic.026", $"Fill incrociato attivo: {layer.Name}.")
            : $"Fill incrociato disattivato: {layer.Name}.");
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
    }


    /// <summary>
    /// Sets the layer's scan direction from the Tag of the selected ComboBoxItem. It returns early
    /// if no item or tag is present.
    /// </summary>
    private void LayerScanDirectionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingLayerPanel
            || sender is not ComboBox comboBox
            || comboBox.Tag is not string layerId
            || comboBox.SelectedItem is not ComboBoxItem selectedItem
            || selectedItem.Tag is not string rawScanMode)
        {
            return;
        }

        WorkspaceLayer? layer = GetLayerById(layerId);
        if (layer == null)
        {
            return;
        }

        // Normalizing with allowProfile keeps the use-profile choice as a valid mode. The
        // comparison ignores case, so stored values differing only in case count as unchanged.
        string scanMode = NormalizeScanDirectionMode(rawScanMode, allowProfile: true);
        if (string.Equals(layer.ScanDirectionMode, scanMode, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        SaveStateForUndo();
        layer.ScanDirectionMode = scanMode;
        _selectedLayerId = layer.Id;
        // Any mode other than the bidirectional and unidirectional constants, including the
        // profile choice, is reported as coming from the machine profile.
        string scanLabel = scanMode switch
        {
            ScanDirectionBidirectional => "bidirezionale",
            ScanDirectionUnidirectional => "unidirezionale",
            _ => "dal profilo macchina"
        };
        UpdateStatus(Loc.F("FinalDynamic.079", $"Scansione {scanLabel}: {layer.Name}."));
        // Only the panel is refreshed here; no render refresh is queued.
        UpdateOperationPanelUI();
    }

    /// <summary>
    /// Switches smart fill traversal. The status text describes the on state as finishing each
    /// shape before moving to the next, and the off state as one continuous global scan.
    /// </summary>
    private void LayerFillSmartTraversalCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingLayerPanel
            || sender is not CheckBox checkBox
            || checkBox.Tag is not string layerId)
        {
            return;
        }

        WorkspaceLayer? layer = GetLayerById(layerId);
        if (layer == null)
        {
            return;
        }

        bool enabled = checkBox.IsChecked == true;
        if (layer.FillSmartTraversal == enabled)
        {
            return;
        }

        SaveStateForUndo();
        layer.FillSmartTraversal = enabled;
        _selectedLayerId = layer.Id;
        UpdateStatus(layer.FillSmartTraversal
            ? Loc.F("FinalDynamic.027", $"Fill intelligente attivo: {layer.Name}. Ogni forma/lettera viene completata prima di passare alla successiva.")
            : $"Fill intelligente disattivato: {layer.Name}. Verrà usata la scansione continua globale.");
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
    }

    /// <summary>
    /// Switches fill overscan. The status line reports the percent and an approximate distance per
    /// side, worked out from the layer's speed and percent by CalculateLayerFillOverscanMm. No
    /// render refresh is queued.
    /// </summary>
    private void LayerFillOverscanCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingLayerPanel
            || sender is not CheckBox checkBox
            || checkBox.Tag is not string layerId)
        {
            return;
        }

        WorkspaceLayer? layer = GetLayerById(layerId);
        if (layer == null)
        {
            return;
        }

        bool enabled = checkBox.IsChecked == true;
        if (layer.FillOverscanEnabled == enabled)
        {
            return;
        }

        SaveStateForUndo();
        layer.FillOverscanEnabled = enabled;
        _selectedLayerId = layer.Id;
        UpdateStatus(layer.FillOverscanEnabled
            ? Loc.F("FinalDynamic.028", $"Overscan Fill attivo: {layer.Name}, {Fmt(layer.FillOverscanPercent)}% (≈ {Fmt(CalculateLayerFillOverscanMm(layer.WorkSpeed, layer.FillOverscanPercent))} mm per lato).")
            : $"Overscan Fill disattivato: {layer.Name}.");
        UpdateOperationPanelUI();
    }


    /// <summary>
    /// Switches the final outline pass after a fill. When it is off, the status says only the fill
    /// lines run.
    /// </summary>
    private void LayerFillOutlineCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingLayerPanel
            || sender is not CheckBox checkBox
            || checkBox.Tag is not string layerId)
        {
            return;
        }

        WorkspaceLayer? layer = GetLayerById(layerId);
        if (layer == null)
        {
            return;
        }

        bool enabled = checkBox.IsChecked == true;
        if (layer.FillOutlineEnabled == enabled)
        {
            return;
        }

        SaveStateForUndo();
        layer.FillOutlineEnabled = enabled;
        _selectedLayerId = layer.Id;
        UpdateStatus(layer.FillOutlineEnabled
            ? Loc.F("FinalDynamic.029", $"Contorno finale Fill attivo: {layer.Name}.")
            : $"Contorno finale Fill disattivato: {layer.Name}. Verranno eseguite solo le righe di riempimento.");
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
    }

    /// <summary>
    /// Switches air assist for the layer with one undo step. Only the status line is updated;
    /// neither the panel nor the render is refreshed.
    /// </summary>
    private void LayerAirAssistCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingLayerPanel
            || sender is not CheckBox checkBox
            || checkBox.Tag is not string layerId)
        {
            return;
        }

        WorkspaceLayer? layer = GetLayerById(layerId);
        if (layer == null)
        {
            return;
        }

        bool enabled = checkBox.IsChecked == true;
        if (layer.EnableAirAssist == enabled)
        {
            return;
        }

        SaveStateForUndo();
        layer.EnableAirAssist = enabled;
        _selectedLayerId = layer.Id;
        UpdateStatus(layer.EnableAirAssist
            ? Loc.F("FinalDynamic.030", $"Air assist layer attivo: {layer.Name}.")
            : $"Air assist layer disattivato: {layer.Name}.");
    }
}
}
