/*
 * Manages layers in the main window. It creates layers with free names and colors, lists a layer's
 * shapes as component rows, and renames or selects the items behind those rows. It also builds the
 * small toggle controls shown in layer rows and normalizes layer colors and laser modes. Component
 * rows come from grouping a layer's workspace items: raster power lines that share a base name
 * become one row, and every other item gets its own row. Rename and select check each row's items
 * against _workspaceItems again, because a row can outlive its items. Adding and renaming take an
 * undo snapshot before they change data, then refresh the affected panels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Mitania.Localization;

namespace Mitania
{
    public partial class MainWindow
    {
        private void AddLayerButton_Click(object sender, RoutedEventArgs e)
        {
            // This runs before the name and color are chosen, so both are computed against the
            // layer list as it stands after it.
            EnsureDefaultWorkspaceLayers();
            int number = GetNextLayerNameIndex();
            var layerColor = GetNextAvailableLayerColor();

            // The snapshot is taken before the add, so the saved state is the list without the new
            // layer.
            SaveStateForUndo("AddLayerButton_Click");
            // Power and speed come from the Cut defaults because every new layer starts as a cut.
            // The third tuple value is discarded.
            var (power, speed, _) = GetDefaultLayerParameters(OperationKind.Cut);
            // Order counts only non-construction layers. With three regular layers and one
            // construction layer, the new layer gets Order 3 before NormalizeLayerOrders runs.
            var layer = new WorkspaceLayer
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = $"Layer {number}",
                Color = layerColor,
                Operation = OperationKind.Cut,
                PowerPercent = power,
                WorkSpeed = speed,
                Passes = 1,
                LaserMode = GetMachineDefaultLayerLaserMode(),
                FillOverscanPercent = GetDefaultFillOverscanPercent(),
                Order = _workspaceLayers.Count(l => !IsConstructionWorkspaceLayer(l.Id))
            };

            _workspaceLayers.Add(layer);
            NormalizeLayerOrders();
            // The selection is set before the panel update so the operation panel shows the new
            // layer.
            _selectedLayerId = layer.Id;
            UpdateOperationPanelUI();
            UpdateStatus(Loc.F("FinalDynamic.077", $"Creato {layer.Name}."));
        }

        private void DuplicateLayerButton_Click(object sender, RoutedEventArgs e)
        {
            DuplicateSelectedWorkspaceLayer();
        }

        /// <summary>
        /// Shows a modal rename dialog. It returns true only when Save is pressed with a trimmed,
        /// non-empty name. Cancel, Escape or closing the window returns false with an empty name.
        /// The editor's 80-character limit matches the range that RenameLayerComponentRow enforces.
        /// </summary>
        private bool TryPromptLayerComponentName(Window owner, string currentName, out string newName)
        {
            // The Save handler writes to this variable through its closure. It is read only after
            // ShowDialog returns.
            var result = string.Empty;
            var renameDialog = new Window
            {
                Title = Loc.T("Rinomina forma"),
                Owner = owner,
                Width = 430,
                MinWidth = 360,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
                Background = (Brush)FindResource("WindowBackgroundBrush")
            };

            var panel = new Grid { Margin = new Thickness(16) };
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var label = new TextBlock
            {
                Text = Loc.T("Nome della forma"),
                Foreground = (Brush)FindResource("PrimaryTextBrush"),
                FontWeight = FontWeights.SemiBold
            };
            panel.Children.Add(label);

            var editor = new TextBox
            {
                Text = currentName ?? string.Empty,
                MaxLength = 80,
                Margin = new Thickness(0, 8, 0, 0),
                Padding = new Thickness(8, 5, 8, 5),
                Background = (Brush)FindResource("InputBackgroundBrush"),
                Foreground = (Brush)FindResource("PrimaryTextBrush"),
                BorderBrush = (Brush)FindResource("InputBorderBrush"),
                BorderThickness = new Thickness(1)
            };
            Grid.SetRow(editor, 1);
            panel.Children.Add(editor);

            var hint = new TextBlock
            {
                Text = Loc.T("Il nome viene salvato nel progetto e può essere usato anche nei comandi vocali."),
                Foreground = (Brush)FindResource("MutedTextBrush"),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            };
            Grid.SetRow(hint, 2);
            panel.Children.Add(hint);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };
            var cancelButton = CreateLayerDialogButton("Annulla", false);
            cancelButton.IsCancel = true;
            var saveButton = CreateLayerDialogButton("Salva", true);
            saveButton.IsDefault = true;
            cancelButton.Click += (_, _) => renameDialog.DialogResult = false;
            // If the name is blank after trimming, a warning appears and the dialog stays open.
            // Otherwise result is set before DialogResult, because setting DialogResult closes the
            // dialog.
            saveButton.Click += (_, _) =>
            {
                var proposed = editor.Text.Trim();
                if (proposed.Length == 0)
                {
                    LocalizedMessageBox.Show(renameDialog, "Inserisci un nome per la forma.", "Rinomina forma", MessageBoxButton.OK, MessageBoxImage.Warning);
                    editor.Focus();
                    return;
                }
                result = proposed;
                renameDialog.DialogResult = true;
            };
            actions.Children.Add(cancelButton);
            actions.Children.Add(saveButton);
            Grid.SetRow(actions, 3);
            panel.Children.Add(actions);

            renameDialog.Content = panel;
            // Focus and select-all run on Loaded, once the editor is in the visual tree, so typing
            // replaces the old name.
            renameDialog.Loaded += (_, _) =>
            {
                editor.Focus();
                editor.SelectAll();
            };
            // ShowDialog returns a bool?, and both null and false count as cancelled.
            var accepted = renameDialog.ShowDialog() == true;
            newName = accepted ? result : string.Empty;
            return accepted;
        }

        /// <summary>
        /// Renames every live item behind a component row and returns false on an invalid name or a
        /// vanished row. An unchanged name returns true without an undo snapshot. A raster group
        /// with several lines gets numbered names: "Logo" over 3 lines becomes "Logo #1" to "Logo
        /// #3". NormalizeRasterComponentName strips that suffix again, so the lines keep grouping
        /// under "raster|Logo".
        /// </summary>
        private bool RenameLayerComponentRow(LayerComponentRow row, string requestedName)
        {
            var newName = (requestedName ?? string.Empty).Trim();
            if (newName.Length is < 1 or > 80)
            {
                UpdateStatus("Il nome della forma deve contenere da 1 a 80 caratteri.");
                return false;
            }

            // Only items still in the workspace are renamed. Distinct stops an item listed twice
            // from taking two numbers.
            var items = row.Items.Where(item => _workspaceItems.Contains(item)).Distinct().ToList();
            if (items.Count == 0)
            {
                UpdateStatus("La forma non è più presente nel workspace.");
                return false;
            }

            // The comparison is culture-aware and case-sensitive, so a change in case alone still
            // counts as a rename.
            if (string.Equals(row.Name, newName, StringComparison.CurrentCulture))
                return true;

            SaveStateForUndo("RenameLayerComponentRow");
            var groupedRaster = items.Any(item => item.IsRasterPowerLine);
            for (var index = 0; index < items.Count; index++)
                items[index].Name = groupedRaster && items.Count > 1 ? $"{newName} #{index + 1}" : newName;
            row.Name = newName;

            // The renamed items become the selection, with the first as primary, so the inspector
            // shows the new name.
            SetSelection(items, items[0]);
            UpdateInspector();
            RefreshSelectionVisuals();
            RefreshLayerRowsPanel();
            RefreshMainLaserJobPanel();
            MarkProjectChangedForRecovery();
            QueueVirtualWorkspaceSheetPreviewRefresh();
            QueueSkiaWorkspaceRenderRefresh();
            UpdateStatus(items.Count == 1 ? Loc.F("FinalDynamic.023", $"Forma rinominata in {newName}.") : $"Componente rinominato in {newName} ({items.Count} elementi collegati).");
            return true;
        }


        /// <summary>
        /// The column binds by property name against LayerComponentRow objects, so propertyName
        /// must match one of that class's properties.
        /// </summary>
        private GridViewColumn CreateLayerComponentColumn(string header, string propertyName, double width)
        {
            return new GridViewColumn
            {
                Header = header,
                Width = width,
                DisplayMemberBinding = new System.Windows.Data.Binding(propertyName)
            };
        }

        /// <summary>
        /// The text is compared before it is localized. Only "Seleziona tutto" gets the wider 108
        /// minimum width, and every other button gets 82.
        /// </summary>
        private Button CreateLayerDialogButton(string text, bool primary)
        {
            return new Button
            {
                Content = Loc.T(text),
                Style = (Style)FindResource("FlatActionButtonStyle"),
                MinWidth = text == "Seleziona tutto" ? 108 : 82,
                Height = 30,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(12, 0, 12, 0),
                FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal
            };
        }

        /// <summary>
        /// Builds the rows for one layer. Items are matched to the layer by an ordinal LayerId
        /// match and grouped by GetLayerComponentGroupKey. Each row's Bounds is the union of its
        /// items' non-empty bounds. Index is first given in group order, serves as the last sort
        /// key, and is then renumbered from 1 in display order.
        /// </summary>
        private List<LayerComponentRow> BuildLayerComponentRows(WorkspaceLayer layer)
        {
            var layerItems = _workspaceItems
                .Where(item => string.Equals(item.LayerId, layer.Id, StringComparison.Ordinal))
                .ToList();
            var rows = new List<LayerComponentRow>();
            var index = 1;
            foreach (var group in layerItems.GroupBy(GetLayerComponentGroupKey))
            {
                var items = group.ToList();
                if (items.Count == 0)
                    continue;

                // Items with empty bounds are skipped. If all of them are empty, the row keeps
                // Rect.Empty and shows "--" for position and size.
                var bounds = Rect.Empty;
                foreach (var entry in items)
                {
                    var itemBounds = GetItemBounds(entry);
                    if (itemBounds.IsEmpty)
                        continue;
                    bounds = bounds.IsEmpty ? itemBounds : Rect.Union(bounds, itemBounds);
                }

                var first = items[0];
                // A group with any raster power line shows its base name, the "Raster foto" type
                // and a line count such as "12 linee". Any other row describes its single item
                // with quantity "1".
                rows.Add(new LayerComponentRow
                {
                    Index = index++,
                    Name = items.Any(item => item.IsRasterPowerLine) ? GetRasterComponentDisplayName(first) : BuildLayerItemDisplayName(first),
                    Type = items.Any(item => item.IsRasterPowerLine) ? "Raster foto" : BuildLayerItemTypeLabel(first),
                    Quantity = items.Any(item => item.IsRasterPowerLine) ? $"{items.Count} linee" : "1",
                    Position = FormatLayerComponentPosition(bounds),
                    Size = FormatLayerComponentSize(bounds),
                    Details = BuildLayerComponentDetails(first, items),
                    Bounds = bounds,
                    Items = items
                });
            }

            // Rows sort top to bottom, then left to right, and rows without bounds go last. For
            // example, rows at (10,5), (2,5) and (0,20) display in the order (2,5), (10,5),
            // (0,20).
            return rows
                .OrderBy(row => row.Bounds.IsEmpty ? double.MaxValue : row.Bounds.Top)
                .ThenBy(row => row.Bounds.IsEmpty ? double.MaxValue : row.Bounds.Left)
                .ThenBy(row => row.Index)
                .Select((row, itemIndex) =>
                {
                    row.Index = itemIndex + 1;
                    return row;
                })
                .ToList();
        }

        /// <summary>
        /// The prefixes keep a raster base name from ever matching an item id. Every raster line
        /// with the same base name lands in one group.
        /// </summary>
        private string GetLayerComponentGroupKey(WorkspaceItem item)
        {
            return item.IsRasterPowerLine
                ? "raster|" + NormalizeRasterComponentName(item.Name)
                : "item|" + item.Id;
        }

        /// <summary>
        /// Falls back in order: the trimmed Name, then a text item's text cut to 40 characters with
        /// "..." added, then the kind label.
        /// </summary>
        private string BuildLayerItemDisplayName(WorkspaceItem item)
        {
            if (!string.IsNullOrWhiteSpace(item.Name))
                return item.Name.Trim();

            if (item.Kind == WorkspaceItemKind.Text && !string.IsNullOrWhiteSpace(item.Text))
            {
                var text = item.Text.Trim();
                return text.Length <= 40
                    ? $"Testo: {text}"
                    : $"Testo: {text[..40]}...";
            }

            return item.KindLabel;
        }

        /// <summary>
        /// The checks run in a fixed order, so an item that is both a raster source and a slot is
        /// labelled "Raster".
        /// </summary>
        private static string BuildLayerItemTypeLabel(WorkspaceItem item)
        {
            if (item.IsRasterEngraveSource)
                return "Raster";
            if (item.IsImageTraceResult)
                return "Traccia immagine";
            if (item.IsSlotItem)
                return "Incastro/asola";

            return item.KindLabel;
        }

        /// <summary>
        /// Only the first item's effective layer is used. An image layer shows its min-max power
        /// range, and any other layer shows a single power. A rotation is added only when the first
        /// item's rotation is nonzero.
        /// </summary>
        private string BuildLayerComponentDetails(WorkspaceItem first, IReadOnlyList<WorkspaceItem> items)
        {
            var layer = GetEffectiveLayerForItem(first);
            var operation = layer.IsImageLayer
                ? $"{Fmt(layer.ImageMinPowerPercent)}-{Fmt(layer.ImageMaxPowerPercent)}% · {FmtSpeedForCurrentUnit(layer.WorkSpeed)} {CurrentSpeedUnitLabel}"
                : $"{Fmt(layer.PowerPercent)}% · {FmtSpeedForCurrentUnit(layer.WorkSpeed)} {CurrentSpeedUnitLabel}";
            if (items.Count > 1 && items.Any(item => item.IsRasterPowerLine))
                operation += " · gruppo raster";
            if (first.RotationDegrees != 0)
                operation += " · rot. " + Fmt(first.RotationDegrees) + "°";
            return operation;
        }

        private string GetRasterComponentDisplayName(WorkspaceItem item)
        {
            var normalized = NormalizeRasterComponentName(item.Name);
            return string.IsNullOrWhiteSpace(normalized) ? "Raster immagine" : normalized;
        }

        /// <summary>
        /// Removes everything from the last " #" onward, so "Logo #12" becomes "Logo" and "Part #B"
        /// becomes "Part". Because the name is trimmed first, a match is never at index 0. A null,
        /// blank or fully stripped name becomes "Raster immagine".
        /// </summary>
        private static string NormalizeRasterComponentName(string? name)
        {
            var normalized = string.IsNullOrWhiteSpace(name) ? "Raster immagine" : name.Trim();
            var separator = normalized.LastIndexOf(" #", StringComparison.Ordinal);
            if (separator > 0)
                normalized = normalized[..separator].Trim();
            return normalized.Length > 0 ? normalized : "Raster immagine";
        }

        /// <summary>
        /// Uses the top-left corner of the combined bounds.
        /// </summary>
        private static string FormatLayerComponentPosition(Rect bounds)
            => bounds.IsEmpty ? "--" : $"X{Fmt(bounds.X)} Y{Fmt(bounds.Y)}";

        private static string FormatLayerComponentSize(Rect bounds)
            => bounds.IsEmpty ? "--" : $"{Fmt(bounds.Width)} × {Fmt(bounds.Height)} mm";

        /// <summary>
        /// Merges the items of all given rows, keeps only live ones without repeats, and makes this
        /// layer the selected layer before selecting them. If no live items remain, it only reports
        /// this in the status bar.
        /// </summary>
        private void SelectLayerComponentRows(WorkspaceLayer layer, IReadOnlyList<LayerComponentRow> rows)
        {
            var items = rows
                .SelectMany(row => row.Items)
                .Where(item => _workspaceItems.Contains(item))
                .Distinct()
                .ToList();
            if (items.Count == 0)
            {
                UpdateStatus(Loc.F("Status.054", $"Nessun componente selezionabile nel layer {layer.Name}."));
                return;
            }

            _selectedLayerId = layer.Id;
            SetSelection(items, items[0]);
            RefreshLayerRowsPanel();
            QueueSkiaWorkspaceRenderRefresh();
            UpdateStatus(items.Count == 1 ? Loc.F("FinalDynamic.024", $"Selezionato 1 componente dal layer {layer.Name}.") : $"Selezionati {items.Count} componenti dal layer {layer.Name}.");
        }

        /// <summary>
        /// A checked box means M4 and an unchecked box means M3. The label shows the normalized
        /// mode text. Tag carries the layer id so event handlers can find the layer.
        /// </summary>
        private CheckBox CreateLayerLaserModeCheckBox(WorkspaceLayer layer)
        {
            var mode = NormalizeLayerLaserMode(layer.LaserMode);
            var checkBox = new CheckBox
            {
                Tag = layer.Id,
                IsChecked = mode == LayerLaserModeM4,
                Width = 24,
                Height = 24,
                Margin = new Thickness(4, 0, 0, 0),
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Style = (Style)FindResource("LayerIconCheckBoxStyle"),
                ToolTip = BuildLayerLaserModeToolTip(mode),
                Content = new TextBlock
                {
                    Text = mode,
                    FontSize = 9,
                    FontWeight = FontWeights.Bold,
                    Foreground = (Brush)FindResource("PrimaryTextBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            return checkBox;
        }

        /// <summary>
        /// The tooltip describes the current mode and the mode a click switches to.
        /// </summary>
        private static string BuildLayerLaserModeToolTip(string? laserMode)
        {
            return NormalizeLayerLaserMode(laserMode) == LayerLaserModeM4
                ? "Comando reale del layer: M4 dinamico. Clicca per passare a M3 costante."
                : "Comando reale del layer: M3 costante. Clicca per passare a M4 dinamico.";
        }

        /// <summary>
        /// Only the "⚡" glyph uses Segoe UI Symbol. Every other glyph is drawn from Segoe MDL2
        /// Assets.
        /// </summary>
        private CheckBox CreateLayerIconCheckBox(string layerId, bool isChecked, string glyph, string tooltip)
        {
            return new CheckBox
            {
                Tag = layerId,
                IsChecked = isChecked,
                Width = 24,
                Height = 24,
                Margin = new Thickness(4, 0, 0, 0),
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Style = (Style)FindResource("LayerIconCheckBoxStyle"),
                ToolTip = Loc.T(tooltip),
                Content = new TextBlock
                {
                    Text = glyph,
                    FontFamily = glyph == "⚡"
                        ? new FontFamily("Segoe UI Symbol")
                        : new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 13,
                    Foreground = (Brush)FindResource("PrimaryTextBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
        }

        /// <summary>
        /// Normalizes every layer's laser mode. A construction layer is always forced to the
        /// construction color, Guide and no output. Any other layer is recolored to its operation's
        /// color only when its color is blank, unparsable or one of the four operation default
        /// colors. This lets a Cut layer changed to Engrave pick up the Engrave color while a
        /// user-chosen color is kept.
        /// </summary>
        private void NormalizeLayerOperationColors()
        {
            foreach (var layer in _workspaceLayers)
            {
                layer.LaserMode = NormalizeLayerLaserMode(layer.LaserMode);

                if (IsConstructionWorkspaceLayer(layer.Id))
                {
                    layer.Color = ConstructionLayerColor;
                    layer.Operation = OperationKind.Guide;
                    layer.IsOutputEnabled = false;
                    continue;
                }

                if (string.IsNullOrWhiteSpace(layer.Color) || IsKnownOperationDefaultColor(layer.Color))
                    layer.Color = ColorToHex(GetOperationColor(layer.Operation));
            }
        }

        private static bool IsKnownOperationDefaultColor(string? colorText)
        {
            // An unparsable color counts as a default, so NormalizeLayerOperationColors replaces
            // it.
            if (!TryParseColor(colorText, out var color))
                return true;

            return AreSameColor(color, GetOperationColor(OperationKind.Cut))
                || AreSameColor(color, GetOperationColor(OperationKind.Engrave))
                || AreSameColor(color, GetOperationColor(OperationKind.EngraveFill))
                || AreSameColor(color, GetOperationColor(OperationKind.Guide));
        }

        /// <summary>
        /// On failure it returns false and leaves color as Transparent. Only format and
        /// not-supported errors are caught.
        /// </summary>
        private static bool TryParseColor(string? colorText, out Color color)
        {
            color = Colors.Transparent;
            if (string.IsNullOrWhiteSpace(colorText))
                return false;

            try
            {
                if (ColorConverter.ConvertFromString(colorText.Trim()) is Color parsed)
                {
                    color = parsed;
                    return true;
                }
            }
            catch (FormatException)
            {
            }
            catch (NotSupportedException)
            {
            }

            return false;
        }

        /// <summary>
        /// Compares all four channels, so the same RGB with a different alpha does not match.
        /// </summary>
        private static bool AreSameColor(Color left, Color right)
        {
            return left.A == right.A && left.R == right.R && left.G == right.G && left.B == right.B;
        }

        /// <summary>
        /// Uses the fallback color when the text has the wrong format.
        /// </summary>
        private Brush BrushFromHex(string colorText, Color fallback)
        {
            try
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorText));
            }
            catch (FormatException)
            {
                return new SolidColorBrush(fallback);
            }
        }

        /// <summary>
        /// Indexes 1 and 4 both map to Engrave. Index 0, negative indexes and any other value map
        /// to Cut.
        /// </summary>
        private static OperationKind OperationFromLayerComboIndex(int selectedIndex)
        {
            return selectedIndex switch
            {
                1 => OperationKind.Engrave,
                2 => OperationKind.EngraveFill,
                3 => OperationKind.Guide,
                4 => OperationKind.Engrave,
                _ => OperationKind.Cut
            };
        }

        /// <summary>
        /// Starts at count + 1 and moves past taken names, ignoring case. With "Layer 1" and "Layer
        /// 3", the count is 2, so 3 is tried, found taken, and 4 is returned.
        /// </summary>
        private int GetNextLayerNameIndex()
        {
            var candidate = _workspaceLayers.Count + 1;
            var existingNames = _workspaceLayers
                .Select(layer => layer.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            while (existingNames.Contains($"Layer {candidate}"))
                candidate++;

            return candidate;
        }

        /// <summary>
        /// Returns the first palette color not in use. After that it tries 64 generated hues, and
        /// as a last choice it returns a fixed light gray that may already be in use. Uses are
        /// compared by trimmed upper-case text, so "#ff0000" and "#FF0000" clash but "Red" and
        /// "#FF0000" do not.
        /// </summary>
        private string GetNextAvailableLayerColor()
        {
            var usedColors = _workspaceLayers
                .Select(layer => NormalizeColorKey(layer.Color))
                .Where(color => !string.IsNullOrWhiteSpace(color))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var color in LayerColorPalette)
            {
                if (!usedColors.Contains(NormalizeColorKey(color)))
                    return color;
            }

            for (var i = 0; i < 64; i++)
            {
                // Each step moves the hue by 137.508 degrees modulo 360. i = 1 gives about 0.382,
                // i = 2 about 0.764, and i = 3 gives 52.524 degrees, about 0.146.
                var hue = (i * 137.508) % 360.0 / 360.0;
                var generated = ColorToHex(ColorFromHsl(hue, 0.72, 0.62));
                if (!usedColors.Contains(NormalizeColorKey(generated)))
                    return generated;
            }

            return ColorToHex(Color.FromRgb(224, 231, 239));
        }

        private static string NormalizeColorKey(string? colorText)
        {
            return string.IsNullOrWhiteSpace(colorText) ? string.Empty : colorText.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Converts HSL in the 0..1 range to RGB, with inputs clamped first. For the generated
        /// colors, s = 0.72 and l = 0.62 give q = 0.62 + 0.72 - 0.4464 = 0.8936 and p = 1.24 -
        /// 0.8936 = 0.3464. Each channel therefore falls between about 88 and 228.
        /// </summary>
        private static Color ColorFromHsl(double hue, double saturation, double lightness)
        {
            // Wraps t into 0..1, then takes the rising, flat-top, falling or flat-bottom part of
            // the hue ramp.
            double HueToRgb(double p, double q, double t)
            {
                if (t < 0) t += 1;
                if (t > 1) t -= 1;
                if (t < 1.0 / 6.0) return p + ((q - p) * 6.0 * t);
                if (t < 1.0 / 2.0) return q;
                if (t < 2.0 / 3.0) return p + ((q - p) * (2.0 / 3.0 - t) * 6.0);
                return p;
            }

            hue = Math.Clamp(hue, 0, 1);
            saturation = Math.Clamp(saturation, 0, 1);
            lightness = Math.Clamp(lightness, 0, 1);

            // With near-zero saturation the hue is ignored and lightness alone gives a gray.
            if (saturation <= 0.0001)
            {
                var gray = (byte)Math.Clamp((int)Math.Round(lightness * 255), 0, 255);
                return Color.FromRgb(gray, gray, gray);
            }

            var q2 = lightness < 0.5
                ? lightness * (1 + saturation)
                : lightness + saturation - (lightness * saturation);
            var p2 = (2 * lightness) - q2;

            var r = (byte)Math.Clamp((int)Math.Round(HueToRgb(p2, q2, hue + (1.0 / 3.0)) * 255), 0, 255);
            var g = (byte)Math.Clamp((int)Math.Round(HueToRgb(p2, q2, hue) * 255), 0, 255);
            var b = (byte)Math.Clamp((int)Math.Round(HueToRgb(p2, q2, hue - (1.0 / 3.0)) * 255), 0, 255);
            return Color.FromRgb(r, g, b);
        }

        /// <summary>
        /// With no selected layer the item is left unchanged. A construction layer hands the item
        /// to SetItemConstructionGeometryState together with the stored previous layer id instead
        /// of setting LayerId. Any other layer sets the item's layer and operation directly.
        /// </summary>
        private void ApplySelectedLayerToNewItem(WorkspaceItem item)
        {
            var layer = GetSelectedWorkspaceLayer();
            if (layer is null)
                return;

            if (IsConstructionWorkspaceLayer(layer.Id))
            {
                item.IsLayerDetached = false;
                SetItemConstructionGeometryState(item, inConstruction: true, _constructionPreviousLayerId);
                return;
            }

            item.LayerId = layer.Id;
            item.IsLayerDetached = false;
            item.Operation = layer.Operation;
        }
    }
}
