/*
 * Builds the WPF controls that edit one workspace layer's settings in the layers panel.
 * CreateLayerParameterEditor chooses what to show from the layer's kind (system CAD layer, image
 * layer or vector layer) and from its operation. It places labelled text fields from
 * CreateLayerParameterField in a two-column grid, then stacks a scan-direction combo box and check
 * boxes below it. Every editable control stores the layer Id in its Tag; text boxes store
 * "Id|key". The same handler methods are attached to the matching control of every layer.
 * CreateLayerOperationComboItem and CreateLayerSelectTabButton make themed pieces for the
 * operation selector and the per-layer select button.
 */
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using System;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Globalization;
using System.IO.Ports;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows.Threading;
using MediaColor = System.Windows.Media.Color;
using MediaBrushes = System.Windows.Media.Brushes;
using FormsSaveFileDialog = System.Windows.Forms.SaveFileDialog;
using FormsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using DialogResult = System.Windows.Forms.DialogResult;
using WpfColor = System.Windows.Media.Color;
using DrawingPoint = System.Windows.Point;
using SdPoint = System.Drawing.Point;
using SdRectangle = System.Drawing.Rectangle;

namespace Mitania;

public partial class MainWindow : Window
{
    #region Layers UI

    /// <summary>
    /// Returns a bordered panel whose content depends on the layer. Construction layers get only a
    /// notice. Other layers get a field grid, an optional scan-direction selector,
    /// operation-specific check boxes and the air-assist box, added in that order.
    /// </summary>
    private FrameworkElement CreateLayerParameterEditor(WorkspaceLayer layer)
    {
        var parameterHost = new Border
        {
            Background = ThemeResourceBrush("PanelInnerBackgroundBrush", WpfColor.FromRgb(231, 236, 243), WpfColor.FromRgb(16, 19, 24)),
            BorderBrush = ThemeResourceBrush("AppBorderBrush", WpfColor.FromRgb(191, 201, 214), WpfColor.FromRgb(42, 48, 56)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6),
            Margin = new Thickness(0, 7, 0, 0)
        };

        var stack = new StackPanel();

        // System CAD layers return early with two text blocks and no inputs, so no handler is ever
        // attached for them and none of the code below runs.
        if (IsConstructionWorkspaceLayer(layer.Id))
        {
            stack.Children.Add(new TextBlock
            {
                Text = Loc.T("Layer CAD di sistema"),
                Foreground = (Brush)FindResource("PrimaryTextBrush"),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 4)
            });

            stack.Children.Add(new TextBlock
            {
                Text = Loc.T("Nome, operazione e output laser sono protetti. Il colore è personalizzabile; le geometrie restano disponibili per snap e vincoli senza produrre G-code."),
                Foreground = (Brush)FindResource("MutedTextBrush"),
                FontSize = 9,
                TextWrapping = TextWrapping.Wrap
            });

            parameterHost.Child = stack;
            return parameterHost;
        }

        stack.Children.Add(new TextBlock
        {
            Text = Loc.T("Parametri layer"),
            Foreground = (Brush)FindResource("MutedTextBrush"),
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 5)
        });

        // Grid layout has four auto-height rows and two equal star columns. Rows 0 and 1 hold the
        // basic fields. Row 2 holds fill spacing and angle, or image overscan. Row 3 holds the
        // fill overscan percent and its computed distance.
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        if (layer.IsImageLayer)
        {
            // Image layers put minimum and maximum power in row 0 and speed and passes in row 1.
            // They have no single power field and no kerf field.
            grid.Children.Add(CreateLayerParameterField(layer, "Potenza minima %", "imageMinPower", Fmt(layer.ImageMinPowerPercent), 0, 0));
            grid.Children.Add(CreateLayerParameterField(layer, "Potenza massima %", "imageMaxPower", Fmt(layer.ImageMaxPowerPercent), 0, 1));
            grid.Children.Add(CreateLayerParameterField(layer, "Velocità " + CurrentSpeedUnitLabel, "speed", FmtSpeedForCurrentUnit(layer.WorkSpeed), 1, 0));
            // Passes are shown as at least 1, so a stored 0 or negative value displays as "1".
            // Invariant culture keeps the integer free of culture-specific formatting.
            grid.Children.Add(CreateLayerParameterField(layer, "Passaggi", "passes", Math.Max(1, layer.Passes).ToString(CultureInfo.InvariantCulture), 1, 1));
            // Image overscan goes in row 2 only when the operation is not EngraveFill. For an
            // EngraveFill image layer, the fill block below adds the same key in row 3, so the
            // field is never added twice. It is disabled while overscan is off.
            if (layer.Operation != OperationKind.EngraveFill)
                grid.Children.Add(CreateLayerParameterField(layer, "Overscan %", "fillOverscanPercent", Fmt(layer.FillOverscanPercent), 2, 0, layer.FillOverscanEnabled));
        }
        else
        {
            // Vector layers use a single power field, and their kerf sits in row 1 beside passes.
            grid.Children.Add(CreateLayerParameterField(layer, "Potenza %", "power", Fmt(layer.PowerPercent), 0, 0));
            grid.Children.Add(CreateLayerParameterField(layer, "Velocità " + CurrentSpeedUnitLabel, "speed", FmtSpeedForCurrentUnit(layer.WorkSpeed), 0, 1));
            grid.Children.Add(CreateLayerParameterField(layer, "Passaggi", "passes", Math.Max(1, layer.Passes).ToString(CultureInfo.InvariantCulture), 1, 0));
            grid.Children.Add(CreateLayerParameterField(layer, "Kerf mm", "kerf", Fmt(layer.KerfOffset), 1, 1));
        }

        // This block runs for image and vector layers alike. It fills rows 2 and 3, which neither
        // branch above uses when the operation is EngraveFill.
        if (layer.Operation == OperationKind.EngraveFill)
        {
            grid.Children.Add(CreateLayerParameterField(layer, "Fill mm", "fillSpacing", Fmt(layer.FillSpacing), 2, 0));
            // The angle passes through NormalizeLayerFillAngle before formatting, so the box shows
            // the normalized value rather than the raw stored degrees.
            grid.Children.Add(CreateLayerParameterField(layer, "Angolo °", "fillAngle", Fmt(NormalizeLayerFillAngle(layer.FillAngleDegrees)), 2, 1));

            grid.Children.Add(CreateLayerParameterField(layer, "Overscan %", "fillOverscanPercent", Fmt(layer.FillOverscanPercent), 3, 0, layer.FillOverscanEnabled));

            // Computed from the stored work speed and percent even when overscan is off; in that
            // case the value is simply not displayed.
            var computedOverscanMm = CalculateLayerFillOverscanMm(layer.WorkSpeed, layer.FillOverscanPercent);
            var computedPanel = new StackPanel
            {
                Margin = new Thickness(7, 8, 0, 0)
            };

            computedPanel.Children.Add(new TextBlock
            {
                Text = Loc.T("Distanza / lato"),
                Foreground = (Brush)FindResource("MutedTextBrush"),
                FontSize = 10,
                Margin = new Thickness(0, 0, 0, 3)
            });

            // With overscan off, a localized "disabled" text replaces the distance, so the row
            // keeps its height.
            computedPanel.Children.Add(new TextBlock
            {
                Text = layer.FillOverscanEnabled
                    ? "≈ " + Fmt(computedOverscanMm) + " mm"
                    : Loc.K("Layers.Overscan.Disabled"),
                Foreground = (Brush)FindResource("PrimaryTextBrush"),
                FontSize = 11,
                MinHeight = 28,
                Padding = new Thickness(7, 5, 7, 4),
                ToolTip = Loc.T("Distanza reale aggiunta prima e dopo ogni riga: velocità in mm/s × percentuale overscan.")
            });
            // Placed beside the overscan percent field. It is a plain TextBlock with no handler,
            // so nothing here refreshes it when the speed or percent text box changes.
            Grid.SetRow(computedPanel, 3);
            Grid.SetColumn(computedPanel, 1);
            grid.Children.Add(computedPanel);
        }

        stack.Children.Add(grid);

        // The scan-direction selector exists only for raster-style operations; layers with other
        // operations never show it.
        if (layer.Operation == OperationKind.Engrave ||
            layer.Operation == OperationKind.EngraveFill)
        {
            var directionPanel = new StackPanel
            {
                Margin = new Thickness(0, 8, 0, 0)
            };

            // The label names the kind of scanline affected: Fill for EngraveFill, Immagine for
            // Engrave image layers, and Foto for Engrave vector layers.
            directionPanel.Children.Add(new TextBlock
            {
                Text = layer.Operation == OperationKind.EngraveFill
                    ? "Verso scanline Fill"
                    : layer.IsImageLayer ? "Verso scanline Immagine" : "Verso scanline Foto",
                Foreground = (Brush)FindResource("MutedTextBrush"),
                FontSize = 10,
                Margin = new Thickness(0, 0, 0, 3)
            });

            // Unlike the text boxes, this Tag holds only the layer Id, because the combo edits a
            // single setting.
            var scanDirectionComboBox = new ComboBox
            {
                Tag = layer.Id,
                FontSize = 10,
                MinHeight = 28,
                Style = (Style)FindResource("SmallDarkComboStyle"),
                Background = (Brush)FindResource("InputBackgroundBrush"),
                Foreground = (Brush)FindResource("InputForegroundBrush"),
                BorderBrush = (Brush)FindResource("InputBorderBrush"),
                ToolTip = Loc.T("Profilo usa la scelta della macchina. Bidirezionale alterna il verso ed è più rapido; unidirezionale torna a laser spento sempre dallo stesso lato. Sui layer Incisione la scelta riguarda le vere scanline Foto, non i normali contorni vettoriali.")
            };

            // Overriding these system brush keys inside the combo's own resources makes its
            // drop-down and highlighted text use the theme's input colours instead of the system
            // defaults.
            scanDirectionComboBox.Resources[SystemColors.WindowBrushKey] = (Brush)FindResource("InputBackgroundBrush");
            scanDirectionComboBox.Resources[SystemColors.ControlBrushKey] = (Brush)FindResource("InputBackgroundBrush");
            scanDirectionComboBox.Resources[SystemColors.HighlightTextBrushKey] = (Brush)FindResource("InputForegroundBrush");

            // Item order matters: index 0 is profile, 1 is bidirectional and 2 is unidirectional,
            // matching the SelectedIndex switch below. Each Tag holds the mode string for that
            // item.
            scanDirectionComboBox.Items.Add(new ComboBoxItem
            {
                Content = Loc.T("Profilo macchina"),
                Tag = "profile"
            });

            scanDirectionComboBox.Items.Add(new ComboBoxItem
            {
                Content = Loc.T("Bidirezionale"),
                Tag = ScanDirectionBidirectional
            });

            scanDirectionComboBox.Items.Add(new ComboBoxItem
            {
                Content = Loc.T("Unidirezionale"),
                Tag = ScanDirectionUnidirectional
            });

            // Normalized with allowProfile true so "profile" stays a valid choice. Any result
            // other than the two direction constants selects index 0, the machine profile.
            string scanDirectionMode = NormalizeScanDirectionMode(layer.ScanDirectionMode, allowProfile: true);
            scanDirectionComboBox.SelectedIndex = scanDirectionMode switch
            {
                ScanDirectionBidirectional => 1,
                ScanDirectionUnidirectional => 2,
                _ => 0
            };

            // Attached after SelectedIndex is set, because setting it raises SelectionChanged.
            // Subscribing earlier would run the handler while the editor is still being built.
            scanDirectionComboBox.SelectionChanged += LayerScanDirectionComboBox_SelectionChanged;
            directionPanel.Children.Add(scanDirectionComboBox);
            stack.Children.Add(directionPanel);
        }


        // EngraveFill-only options. Each check box wires Checked and Unchecked to one handler, so
        // a single method sees both transitions and can read IsChecked.
        if (layer.Operation == OperationKind.EngraveFill)
        {
            var crossHatchCheckBox = new CheckBox
            {
                Tag = layer.Id,
                IsChecked = layer.FillCrossHatch,
                Content = Loc.T("Fill incrociato 90°"),
                Style = (Style)FindResource("SidebarCheckStyle"),
                Margin = new Thickness(0, 6, 0, 0),
                ToolTip = Loc.T("Aggiunge un secondo riempimento perpendicolare. Piu pieno, ma anche piu lento.")
            };
            crossHatchCheckBox.Checked += LayerFillCrossHatchCheckBox_Changed;
            crossHatchCheckBox.Unchecked += LayerFillCrossHatchCheckBox_Changed;
            stack.Children.Add(crossHatchCheckBox);

            var smartTraversalCheckBox = new CheckBox
            {
                Tag = layer.Id,
                IsChecked = layer.FillSmartTraversal,
                Content = Loc.T("Fill intelligente (completa una forma alla volta)"),
                Style = (Style)FindResource("SidebarCheckStyle"),
                Margin = new Thickness(0, 6, 0, 0),
                ToolTip = Loc.T("Completa ogni regione chiusa prima di passare alla successiva. Nei testi evita di saltare tra lettere diverse e mantiene gli spostamenti a vuoto con laser a S0.")
            };
            smartTraversalCheckBox.Checked += LayerFillSmartTraversalCheckBox_Changed;
            smartTraversalCheckBox.Unchecked += LayerFillSmartTraversalCheckBox_Changed;
            stack.Children.Add(smartTraversalCheckBox);

            // Shares its handler and its FillOverscanEnabled source with the image overscan box
            // further down. An EngraveFill image layer therefore shows two check boxes for the
            // same flag.
            var overscanCheckBox = new CheckBox
            {
                Tag = layer.Id,
                IsChecked = layer.FillOverscanEnabled,
                Content = Loc.T("Overscan"),
                Style = (Style)FindResource("SidebarCheckStyle"),
                Margin = new Thickness(0, 6, 0, 0),
                ToolTip = Loc.T("Aggiunge movimento a laser spento prima e dopo ogni riga del Fill. La distanza viene calcolata automaticamente dalla velocità e dalla percentuale impostata.")
            };
            overscanCheckBox.Checked += LayerFillOverscanCheckBox_Changed;
            overscanCheckBox.Unchecked += LayerFillOverscanCheckBox_Changed;
            stack.Children.Add(overscanCheckBox);

            // Controls whether the fill is followed by a pass along the vector outlines; it is
            // shown only for EngraveFill.
            var fillOutlineCheckBox = new CheckBox
            {
                Tag = layer.Id,
                IsChecked = layer.FillOutlineEnabled,
                Content = Loc.T("Contorno finale (outline)"),
                Style = (Style)FindResource("SidebarCheckStyle"),
                Margin = new Thickness(0, 6, 0, 0),
                ToolTip = Loc.T("Dopo il riempimento percorre i contorni vettoriali reali della forma e dei fori. Disattivalo per ottenere solo il Fill a righe.")
            };
            fillOutlineCheckBox.Checked += LayerFillOutlineCheckBox_Changed;
            fillOutlineCheckBox.Unchecked += LayerFillOutlineCheckBox_Changed;
            stack.Children.Add(fillOutlineCheckBox);
        }

        if (layer.IsImageLayer)
        {
            // The direct-image switch is shown only when that feature is available. Otherwise no
            // control is built and the layer's ImageDirectMode is left untouched here.
            if (IsProFeatureAvailable(Mitania.Licensing.ProductFeature.DirectImage))
            {
                // The On/Off text is chosen from ImageDirectMode at build time. Toggling the box
                // does not change it in this code.
                var imageCutCheckBox = new CheckBox
                {
                    Tag = layer.Id,
                    IsChecked = layer.ImageDirectMode,
                    Content = layer.ImageDirectMode ? Loc.K("Layers.DirectMode.On") : Loc.K("Layers.DirectMode.Off"),
                    Foreground = (Brush)FindResource("PrimaryTextBrush"),
                    Margin = new Thickness(0, 8, 0, 2),
                    ToolTip = Loc.T("ON usa i pixel originali della bitmap senza applicare elaborazione fotografica, dithering o ricampionamento.")
                };
                // TryFindResource returns null for a missing key where FindResource would throw,
                // so the switch style is optional and SidebarCheckStyle is the fallback.
                var imageCutStyle = TryFindResource("SmallSwitchCheckBoxStyle") as Style;
                if (imageCutStyle != null)
                    imageCutCheckBox.Style = imageCutStyle;
                else
                    imageCutCheckBox.Style = (Style)FindResource("SidebarCheckStyle");
                imageCutCheckBox.Checked += LayerImageDirectCheckBox_Changed;
                imageCutCheckBox.Unchecked += LayerImageDirectCheckBox_Changed;
                stack.Children.Add(imageCutCheckBox);
            }

            // Every image layer gets this box whatever its operation, and it edits the same
            // FillOverscanEnabled flag as the Fill overscan box.
            var imageOverscanCheckBox = new CheckBox
            {
                Tag = layer.Id,
                IsChecked = layer.FillOverscanEnabled,
                Content = Loc.T("Overscan immagine"),
                Style = (Style)FindResource("SidebarCheckStyle"),
                Margin = new Thickness(0, 6, 0, 0),
                ToolTip = Loc.T("Aggiunge movimento a laser spento prima e dopo ogni riga raster.")
            };
            imageOverscanCheckBox.Checked += LayerFillOverscanCheckBox_Changed;
            imageOverscanCheckBox.Unchecked += LayerFillOverscanCheckBox_Changed;
            stack.Children.Add(imageOverscanCheckBox);
        }

        // Air assist is offered for every non-system layer, image or vector, regardless of
        // operation.
        var airAssistCheckBox = new CheckBox
        {
            Tag = layer.Id,
            IsChecked = layer.EnableAirAssist,
            Content = Loc.T("Air assist per questo layer"),
            Style = (Style)FindResource("SidebarCheckStyle"),
            Margin = new Thickness(0, 6, 0, 0),
            ToolTip = Loc.T("Se la macchina supporta l'air assist, il G-code lo abilita per i percorsi di questo layer.")
        };
        airAssistCheckBox.Checked += LayerAirAssistCheckBox_Changed;
        airAssistCheckBox.Unchecked += LayerAirAssistCheckBox_Changed;
        stack.Children.Add(airAssistCheckBox);

        parameterHost.Child = stack;
        return parameterHost;
    }

    /// <summary>
    /// Builds one label-plus-text-box cell and assigns its grid row and column. The caller must add
    /// it to the grid. isEnabled only greys out the box; the value is still shown.
    /// </summary>
    private FrameworkElement CreateLayerParameterField(WorkspaceLayer layer, string label, string key, string value, int row, int column, bool isEnabled = true)
    {
        // Spacing between columns comes from both sides: column 0 gets a right margin of 7 and
        // column 1 a left margin of 7, for a 14-unit gap. Every row after the first gets a top
        // margin of 8. Example: row 1, column 1 gives Thickness(7, 8, 0, 0).
        var fieldPanel = new StackPanel
        {
            Margin = new Thickness(column == 0 ? 0 : 7, row == 0 ? 0 : 8, column == 0 ? 7 : 0, 0)
        };

        fieldPanel.Children.Add(new TextBlock
        {
            Text = Loc.T(label),
            Foreground = (Brush)FindResource("MutedTextBrush"),
            FontSize = 10,
            Margin = new Thickness(0, 0, 0, 3)
        });

        // The Tag "Id|key" is what ties this box to its layer and parameter. The key also selects
        // the tooltip below.
        var textBox = new TextBox
        {
            Text = value,
            Tag = layer.Id + "|" + key,
            FontSize = 11,
            MinHeight = 28,
            IsEnabled = isEnabled,
            Padding = new Thickness(7, 4, 7, 4),
            Background = (Brush)FindResource("InputBackgroundBrush"),
            Foreground = (Brush)FindResource("InputForegroundBrush"),
            BorderBrush = (Brush)FindResource("InputBorderBrush"),
            BorderThickness = new Thickness(1),
            ToolTip = key == "power"
                ? "Potenza laser del layer in percentuale, da 0 a 100."
                : key == "imageMinPower"
                    ? "Potenza minima del layer Immagine. In Scala grigi viene usata per i toni più chiari; deve essere minore o uguale alla potenza massima."
                : key == "imageMaxPower"
                    ? "Potenza massima del layer Immagine. Viene usata per i toni più scuri e come potenza ON nelle modalità a punti/bianco-nero."
                : key == "speed"
                    ? LaserSpeedUnits.IsMmSec(CurrentSpeedUnitMode)
                        ? "Velocità di lavoro del layer in mm/s. Vectorforge la salva internamente e genera F in mm/min."
                        : "Velocità di lavoro del layer in mm/min."
                    : key == "passes"
                        ? "Numero di passaggi del layer."
                        : key == "kerf"
                            ? "Compensazione kerf del layer in millimetri. Usata sui tagli chiusi."
                            : key == "fillSpacing"
                                ? "Distanza tra le linee del riempimento/incisione piena. Valori tipici: 0,10 - 0,30 mm."
                        : key == "fillAngle"
                            ? "Angolo delle linee del riempimento. 0° orizzontale, 90° verticale, 45° diagonale."
                            : key == "fillOverscanPercent"
                                ? "Percentuale di overscan del Fill. Vectorforge la converte automaticamente in millimetri per lato in base alla velocità del layer."
                                : "Parametro layer."
        };

        // Three handlers track focus gain, each text edit and focus loss. Every parameter box of
        // every layer shares them, so they can only tell boxes apart by the Tag.
        textBox.GotKeyboardFocus += LayerParameterTextBox_GotKeyboardFocus;
        textBox.TextChanged += LayerParameterTextBox_TextChanged;
        textBox.LostKeyboardFocus += LayerParameterTextBox_LostKeyboardFocus;

        fieldPanel.Children.Add(textBox);

        Grid.SetRow(fieldPanel, row);
        Grid.SetColumn(fieldPanel, column);
        return fieldPanel;
    }

    /// <summary>
    /// Builds an item for the layer operation selector with the input theme brushes and a localized
    /// label. The caller supplies the text and any Tag.
    /// </summary>
    private ComboBoxItem CreateLayerOperationComboItem(string text)
    {
        return new ComboBoxItem
        {
            Content = Loc.T(text),
            Foreground = (Brush)FindResource("InputForegroundBrush"),
            Background = (Brush)FindResource("InputBackgroundBrush"),
            Padding = new Thickness(6, 2, 6, 2),
            FontSize = 10
        };
    }

    /// <summary>
    /// Builds the narrow select button for a layer tab. Its fill is the operation accent colour.
    /// When selected it shows a check mark and gets a thicker border from the brighter colour pair.
    /// No Click handler is attached here.
    /// </summary>
    private Button CreateLayerSelectTabButton(WorkspaceLayer layer, bool isSelected, Color operationAccentColor)
    {
        // The border uses ThemeBrush with two colours for each state, and BorderThickness is 2
        // when selected versus 1, so selection shows through both colour and width.
        var checkButton = new Button
        {
            Content = isSelected ? "✓" : string.Empty,
            Width = 20,
            Height = 34,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(0),
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)MediaBrushes.White,
            Background = (Brush)new System.Windows.Media.SolidColorBrush(operationAccentColor),
            BorderBrush = ThemeBrush(
                isSelected ? MediaColor.FromRgb(255, 255, 255) : MediaColor.FromRgb(168, 178, 191),
                isSelected ? MediaColor.FromRgb(245, 248, 252) : MediaColor.FromRgb(120, 132, 148)),
            BorderThickness = new Thickness(isSelected ? 2 : 1),
            Cursor = Cursors.Hand,
            Style = (Style)FindResource("FlatActionButtonStyle"),
            ToolTip = Loc.F("RuntimeUI.003", $"Seleziona layer: {GetWorkspaceLayerDisplayName(layer)}")
        };

        return checkButton;
    }

    #endregion
}
