/*
 * Builds the styled WPF controls for the laser test dialog, and parses, defaults, normalizes and
 * validates the values entered in them. The factory methods all take their look from the shared
 * `_laserTestDialog*Brush` fields, and the combo box templates are parsed from XAML strings. The
 * read helpers turn box text into numbers, and the combo getters read back the enum stored in each
 * selected item's `Tag`. `ApplyLaserTestDefaults` fills a `LaserTestSettings` for its kind and
 * mirrors the values into the text boxes. `NormalizeLaserTestSettings` clamps and orders those
 * values, and `ValidateLaserTestSettings` returns a message describing the first problem, or null.
 */
#pragma warning disable CS0219, CS0414, CS0618, CS1998, CS4014, CS8600, CS8601, CS8602, CS8603, CS8604, CS8619, CS8622, CS8625

using System.Buffers;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Mitania.Localization;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;

namespace Mitania;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Returns a new `Border` on every call because a WPF element can have only one parent, so each
    /// panel needs its own instance; only the brushes are shared.
    /// </summary>
    private System.Windows.Controls.Border CreateLaserTestPanelBorder()
    {
        return new System.Windows.Controls.Border
        {
            Background = _laserTestDialogPanelBrush,
            BorderBrush = _laserTestDialogBorderBrush,
            BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(12),
            Padding = new System.Windows.Thickness(14)
        };
    }

    /// <summary>
    /// `Content` gets the localized text for display, while `Tag` keeps the language-independent
    /// `LaserTestKind` that `GetLaserTestKind` reads back from the selection.
    /// </summary>
    private System.Windows.Controls.ComboBoxItem CreateLaserTestComboItem(string text, LaserTestKind kind)
    {
        return new System.Windows.Controls.ComboBoxItem
        {
            Content = Loc.T(text),
            Tag = kind
        };
    }

    /// <summary>
    /// Combines a custom control template, overrides of the system colour resources and an item
    /// container style, so the closed box, the dropdown and each item all use the dialog palette.
    /// </summary>
    private System.Windows.Controls.ComboBox CreateLaserTestComboBox()
    {
        System.Windows.Controls.ComboBox combo = new()
        {
            Background = _laserTestDialogFieldBrush,
            Foreground = _laserTestDialogTextBrush,
            BorderBrush = _laserTestDialogBorderBrush,
            BorderThickness = new System.Windows.Thickness(1),
            Padding = new System.Windows.Thickness(8, 6, 8, 6),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            MinHeight = 32,
            Template = CreateLaserTestComboBoxTemplate()
        };
        LegacyUiLocalizationBridge.ApplyLocalizedItemTemplate(combo);

        // Overriding the `SystemColors` keys in the combo's own resources covers any element
        // inside it that still looks up system brushes. The highlight value below has the same RGB
        // as the `#3A78DA` used by the item template triggers.
        combo.Resources[System.Windows.SystemColors.WindowBrushKey] = _laserTestDialogFieldBrush;
        combo.Resources[System.Windows.SystemColors.ControlBrushKey] = _laserTestDialogFieldBrush;
        combo.Resources[System.Windows.SystemColors.ControlTextBrushKey] = _laserTestDialogTextBrush;
        combo.Resources[System.Windows.SystemColors.HighlightBrushKey] = new SolidColorBrush(Color.FromRgb(58, 120, 218));
        combo.Resources[System.Windows.SystemColors.HighlightTextBrushKey] = System.Windows.Media.Brushes.White;
        combo.Resources[System.Windows.SystemColors.InactiveSelectionHighlightBrushKey] = new SolidColorBrush(Color.FromRgb(58, 66, 79));
        combo.Resources[System.Windows.SystemColors.InactiveSelectionHighlightTextBrushKey] = System.Windows.Media.Brushes.White;

        // `ItemContainerStyle` applies to every item the combo generates. It also swaps in the
        // item template, so highlight and selection colours come from that template's triggers.
        System.Windows.Style itemStyle = new(typeof(System.Windows.Controls.ComboBoxItem));
        itemStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ComboBoxItem.BackgroundProperty, _laserTestDialogFieldBrush));
        itemStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ComboBoxItem.ForegroundProperty, _laserTestDialogTextBrush));
        itemStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ComboBoxItem.PaddingProperty, new System.Windows.Thickness(8, 6, 8, 6)));
        itemStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ComboBoxItem.TemplateProperty, CreateLaserTestComboBoxItemTemplate()));
        combo.ItemContainerStyle = itemStyle;

        return combo;
    }

    /// <summary>
    /// Parses the XAML on every call, so each combo gets its own template object;
    /// `XamlReader.Parse` throws if the markup is malformed.
    /// </summary>
    private static System.Windows.Controls.ControlTemplate CreateLaserTestComboBoxTemplate()
    {
        // The toggle's `IsChecked` is bound two-way to `IsDropDownOpen`, so pressing the box opens
        // and closes the popup. The popup is named `PART_Popup`, the part name `ComboBox` looks
        // for. The right margin of 30 on the content keeps text clear of the 9-wide arrow and its
        // 10 margin. The popup's `MinWidth` is bound to the combo's `ActualWidth`, so the list is
        // never narrower than the box.
        const string xaml = """
<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                 xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
                 TargetType='{x:Type ComboBox}'>
    <Grid SnapsToDevicePixels='True'>
        <ToggleButton x:Name='ToggleButton'
                      Focusable='False'
                      ClickMode='Press'
                      Background='{TemplateBinding Background}'
                      BorderBrush='{TemplateBinding BorderBrush}'
                      BorderThickness='{TemplateBinding BorderThickness}'
                      IsChecked='{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}'>
            <ToggleButton.Template>
                <ControlTemplate TargetType='{x:Type ToggleButton}'>
                    <Border x:Name='MainBorder'
                            Background='{TemplateBinding Background}'
                            BorderBrush='{TemplateBinding BorderBrush}'
                            BorderThickness='{TemplateBinding BorderThickness}'
                            CornerRadius='2'>
                        <Grid>
                            <ContentPresenter x:Name='ContentSite'
                                              Margin='8,0,30,0'
                                              HorizontalAlignment='Left'
                                              VerticalAlignment='Center'
                                              Content='{Binding SelectionBoxItem, RelativeSource={RelativeSource AncestorType={x:Type ComboBox}}}'
                                              ContentTemplate='{Binding SelectionBoxItemTemplate, RelativeSource={RelativeSource AncestorType={x:Type ComboBox}}}'
                                              ContentTemplateSelector='{Binding ItemTemplateSelector, RelativeSource={RelativeSource AncestorType={x:Type ComboBox}}}'
                                              RecognizesAccessKey='True'
                                              TextElement.Foreground='{Binding Foreground, RelativeSource={RelativeSource AncestorType={x:Type ComboBox}}}'/>
                            <Path x:Name='Arrow'
                                  Width='9'
                                  Height='5'
                                  Margin='0,0,10,0'
                                  HorizontalAlignment='Right'
                                  VerticalAlignment='Center'
                                  Data='M 0 0 L 4.5 5 L 9 0 Z'
                                  Fill='{Binding Foreground, RelativeSource={RelativeSource AncestorType={x:Type ComboBox}}}'/>
                        </Grid>
                    </Border>
                    <ControlTemplate.Triggers>
                        <Trigger Property='IsMouseOver' Value='True'>
                            <Setter TargetName='MainBorder' Property='Background' Value='#2F3A4A'/>
                        </Trigger>
                        <Trigger Property='IsChecked' Value='True'>
                            <Setter TargetName='MainBorder' Property='Background' Value='#334157'/>
                        </Trigger>
                    </ControlTemplate.Triggers>
                </ControlTemplate>
            </ToggleButton.Template>
        </ToggleButton>
        <Popup x:Name='PART_Popup'
               Placement='Bottom'
               IsOpen='{TemplateBinding IsDropDownOpen}'
               AllowsTransparency='True'
               Focusable='False'
               PopupAnimation='Fade'>
            <Grid MinWidth='{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}'
                  MaxHeight='{TemplateBinding MaxDropDownHeight}'>
                <Border Background='#27303D'
                        BorderBrush='#4D5D74'
                        BorderThickness='1'
                        CornerRadius='6'>
                    <ScrollViewer Margin='2' SnapsToDevicePixels='True' CanContentScroll='True'>
                        <ItemsPresenter/>
                    </ScrollViewer>
                </Border>
            </Grid>
        </Popup>
    </Grid>
</ControlTemplate>
""";
        // The cast relies on the markup's root being a `ControlTemplate`; any other root would
        // throw `InvalidCastException` here.
        return (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
    }

    private static System.Windows.Controls.ControlTemplate CreateLaserTestComboBoxItemTemplate()
    {
        // In WPF, a trigger listed later wins when several set the same property. When a disabled
        // item is also highlighted or selected, the `IsEnabled` trigger's foreground therefore
        // overrides the white from the earlier triggers, while the background stays as they set
        // it.
        const string xaml = """
<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                 xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
                 TargetType='{x:Type ComboBoxItem}'>
    <Border x:Name='ItemBorder'
            Background='{TemplateBinding Background}'
            Padding='{TemplateBinding Padding}'
            SnapsToDevicePixels='True'>
        <ContentPresenter VerticalAlignment='Center'
                          HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}'
                          TextElement.Foreground='{TemplateBinding Foreground}'/>
    </Border>
    <ControlTemplate.Triggers>
        <Trigger Property='IsHighlighted' Value='True'>
            <Setter TargetName='ItemBorder' Property='Background' Value='#3A78DA'/>
            <Setter Property='Foreground' Value='White'/>
        </Trigger>
        <Trigger Property='IsSelected' Value='True'>
            <Setter TargetName='ItemBorder' Property='Background' Value='#3A78DA'/>
            <Setter Property='Foreground' Value='White'/>
        </Trigger>
        <Trigger Property='IsEnabled' Value='False'>
            <Setter Property='Foreground' Value='#8D99AA'/>
        </Trigger>
    </ControlTemplate.Triggers>
</ControlTemplate>
""";
        return (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
    }

    /// <summary>
    /// Formats through `Fmt` and reuses the string overload; an `int` argument binds to the `int`
    /// overload below instead of this one.
    /// </summary>
    private System.Windows.Controls.TextBox CreateLaserTestTextBox(double value) => CreateLaserTestTextBox(Fmt(value));

    private System.Windows.Controls.TextBox CreateLaserTestTextBox(string value)
    {
        return new System.Windows.Controls.TextBox
        {
            Text = value,
            Background = _laserTestDialogFieldBrush,
            Foreground = _laserTestDialogTextBrush,
            BorderBrush = _laserTestDialogBorderBrush,
            BorderThickness = new System.Windows.Thickness(1),
            Padding = new System.Windows.Thickness(8, 6, 8, 6)
        };
    }

    /// <summary>
    /// Uses the invariant culture, so 1500 appears as "1500" in every locale, which
    /// `ReadLaserTestInt` parses back on its first attempt.
    /// </summary>
    private System.Windows.Controls.TextBox CreateLaserTestTextBox(int value)
    {
        return new System.Windows.Controls.TextBox
        {
            Text = value.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Background = _laserTestDialogFieldBrush,
            Foreground = _laserTestDialogTextBrush,
            BorderBrush = _laserTestDialogBorderBrush,
            BorderThickness = new System.Windows.Thickness(1),
            Padding = new System.Windows.Thickness(8, 6, 8, 6)
        };
    }

    /// <summary>
    /// The top margin of 10 spaces a check box from the field above it without any wrapper panel.
    /// </summary>
    private System.Windows.Controls.CheckBox CreateLaserTestCheckBox(string text, bool isChecked)
    {
        return new System.Windows.Controls.CheckBox
        {
            Content = Loc.T(text),
            IsChecked = isChecked,
            Foreground = _laserTestDialogTextBrush,
            Margin = new System.Windows.Thickness(0, 10, 0, 0)
        };
    }

    /// <summary>
    /// `accent` selects between two palettes for the normal, border, hover and pressed brushes,
    /// while both variants share the disabled brushes. All of these are passed on so every
    /// interaction state is styled, not just the resting look.
    /// </summary>
    private System.Windows.Controls.Button CreateLaserTestButton(string text, bool accent)
    {
        System.Windows.Media.Brush background = accent
            ? new SolidColorBrush(Color.FromRgb(58, 120, 218))
            : new SolidColorBrush(Color.FromRgb(58, 66, 79));
        System.Windows.Media.Brush border = accent
            ? new SolidColorBrush(Color.FromRgb(86, 146, 240))
            : _laserTestDialogBorderBrush;
        System.Windows.Media.Brush hoverBackground = accent
            ? new SolidColorBrush(Color.FromRgb(70, 132, 229))
            : new SolidColorBrush(Color.FromRgb(70, 80, 96));
        System.Windows.Media.Brush pressedBackground = accent
            ? new SolidColorBrush(Color.FromRgb(43, 99, 184))
            : new SolidColorBrush(Color.FromRgb(47, 55, 68));
        System.Windows.Media.Brush disabledBackground = new SolidColorBrush(Color.FromRgb(39, 45, 55));
        System.Windows.Media.Brush disabledText = new SolidColorBrush(Color.FromRgb(142, 153, 169));
        // The left margin of 10 separates buttons placed side by side in a row.
        System.Windows.Controls.Button button = new()
        {
            Content = Loc.T(text),
            MinWidth = 132,
            Height = 38,
            Margin = new System.Windows.Thickness(10, 0, 0, 0),
            Background = background,
            Foreground = System.Windows.Media.Brushes.White,
            BorderBrush = border,
            BorderThickness = new System.Windows.Thickness(1),
            FontWeight = System.Windows.FontWeights.SemiBold,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center
        };
        ApplyVectorforgeReadableButtonStyle(button, background, System.Windows.Media.Brushes.White, border, hoverBackground, pressedBackground, disabledBackground, disabledText);
        return button;
    }

    /// <summary>
    /// Wraps a localized label and the control in one `StackPanel` and adds it to `panel`. The
    /// wrapper is returned, so the label and control can be shown or hidden as a single element.
    /// </summary>
    private System.Windows.FrameworkElement AddLaserTestField(
        System.Windows.Controls.Panel panel,
        string label,
        System.Windows.Controls.Control control)
    {
        System.Windows.Controls.StackPanel stack = new();
        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = Loc.T(label),
            Foreground = _laserTestDialogMutedTextBrush,
            Margin = new System.Windows.Thickness(0, 9, 0, 3)
        });
        stack.Children.Add(control);
        panel.Children.Add(stack);
        return stack;
    }

    /// <summary>
    /// Tries the invariant culture first, so "1.5" works in any locale, then the current culture.
    /// For example, "1,5" fails under the invariant culture because `NumberStyles.Float` does not
    /// allow a thousands separator, then parses as 1.5 in a comma-decimal culture. Null or
    /// unparsable text yields `fallback`.
    /// </summary>
    private static double ReadLaserTestDouble(string raw, double fallback)
    {
        if (double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double result))
        {
            return result;
        }

        return double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out result)
            ? result
            : fallback;
    }

    /// <summary>
    /// Parsing follows `CurrentSpeedUnitMode`, the same mode `FmtSpeedForCurrentUnit` uses when
    /// filling the boxes. When parsing fails, `fallbackMmMin` is returned as is, with no unit
    /// conversion.
    /// </summary>
    private double ReadLaserTestSpeed(string raw, double fallbackMmMin)
    {
        return LaserSpeedUnits.TryParseDisplaySpeed(raw, CurrentSpeedUnitMode, out double result)
            ? result
            : fallbackMmMin;
    }

    /// <summary>
    /// Same two-culture order as `ReadLaserTestDouble`, but with `NumberStyles.Integer`, which
    /// accepts a sign and surrounding whitespace but no separators or decimals. For example, "12"
    /// gives 12, while "12.5" or "" returns `fallback`.
    /// </summary>
    private static int ReadLaserTestInt(string raw, int fallback)
    {
        if (int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int result))
        {
            return result;
        }

        return int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out result)
            ? result
            : fallback;
    }

    /// <summary>
    /// Returns `PowerSpeed` when nothing is selected or the selected item's `Tag` is not a
    /// `LaserTestKind`.
    /// </summary>
    private LaserTestKind GetLaserTestKind(System.Windows.Controls.ComboBox combo)
    {
        return combo.SelectedItem is System.Windows.Controls.ComboBoxItem item && item.Tag is LaserTestKind kind
            ? kind
            : LaserTestKind.PowerSpeed;
    }

    /// <summary>
    /// Like the other getters, reads the enum from the selected item's `Tag` and falls back to a
    /// fixed default (`CutLines` here) when there is no match.
    /// </summary>
    private PowerSpeedTestMode GetPowerSpeedTestMode(System.Windows.Controls.ComboBox combo)
    {
        return combo.SelectedItem is System.Windows.Controls.ComboBoxItem item && item.Tag is PowerSpeedTestMode mode
            ? mode
            : PowerSpeedTestMode.CutLines;
    }

    private FillIntervalTestMode GetFillIntervalTestMode(System.Windows.Controls.ComboBox combo)
    {
        return combo.SelectedItem is System.Windows.Controls.ComboBoxItem item && item.Tag is FillIntervalTestMode mode
            ? mode
            : FillIntervalTestMode.UniformFill;
    }

    private PowerSpeedSizingMode GetPowerSpeedSizingMode(System.Windows.Controls.ComboBox combo)
    {
        return combo.SelectedItem is System.Windows.Controls.ComboBoxItem item && item.Tag is PowerSpeedSizingMode mode
            ? mode
            : PowerSpeedSizingMode.OverallTest;
    }

    /// <summary>
    /// Overwrites the range, grid, size and kerf fields of `settings` for its current `Kind`, then
    /// writes the results into the given boxes, replacing anything the user typed.
    /// </summary>
    private void ApplyLaserTestDefaults(
        LaserTestSettings settings,
        System.Windows.Controls.TextBox minSpeedBox,
        System.Windows.Controls.TextBox maxSpeedBox,
        System.Windows.Controls.TextBox minPowerBox,
        System.Windows.Controls.TextBox maxPowerBox,
        System.Windows.Controls.TextBox columnsBox,
        System.Windows.Controls.TextBox rowsBox,
        System.Windows.Controls.TextBox widthBox,
        System.Windows.Controls.TextBox heightBox,
        System.Windows.Controls.TextBox kerfNominalBox,
        System.Windows.Controls.TextBox kerfStepBox)
    {
        switch (settings.Kind)
        {
            // The equal min and max values mean a kerf test runs at one speed and power. With 11
            // columns the side margin computed in normalization is -0.5 + 0.10 × 10 = 0.5, inside
            // the ±0.75 window it accepts.
            case LaserTestKind.Kerf:
                settings.MinSpeed = 300;
                settings.MaxSpeed = 300;
                settings.MinPower = 80;
                settings.MaxPower = 80;
                settings.Columns = 11;
                settings.Rows = 4;
                settings.Width = 160;
                settings.Height = 72;
                settings.KerfNominalSlotMm = -0.5;
                settings.KerfStepMm = 0.10;
                break;
            case LaserTestKind.Focus:
                settings.MinSpeed = 900;
                settings.MaxSpeed = 900;
                settings.MinPower = 18;
                settings.MaxPower = 18;
                settings.Columns = 1;
                settings.Rows = 9;
                settings.Width = 130;
                settings.Height = 85;
                settings.KerfNominalSlotMm = 3.0;
                settings.KerfStepMm = 0.05;
                break;
            case LaserTestKind.Scale:
                settings.MinSpeed = 700;
                settings.MaxSpeed = 700;
                settings.MinPower = 75;
                settings.MaxPower = 75;
                settings.Columns = 1;
                settings.Rows = 1;
                settings.Width = 120;
                settings.Height = 120;
                settings.KerfNominalSlotMm = 3.0;
                settings.KerfStepMm = 0.05;
                break;
            case LaserTestKind.Material:
                settings.MinSpeed = 500;
                settings.MaxSpeed = 2500;
                settings.MinPower = 8;
                settings.MaxPower = 80;
                settings.Columns = 6;
                settings.Rows = 4;
                settings.Width = 165;
                settings.Height = 120;
                settings.KerfNominalSlotMm = 3.0;
                settings.KerfStepMm = 0.05;
                break;
            // These three kinds set their defaults through their own helpers; the box update after
            // the switch still shows whatever those helpers leave in `settings`.
            case LaserTestKind.PhotoEngraving:
                ApplyPhotoEngravingTestDefaults(settings);
                break;
            case LaserTestKind.FillInterval:
                ApplyFillIntervalTestDefaults(settings);
                break;
            case LaserTestKind.ScanningOffset:
                ApplyScanningOffsetTestDefaults(settings);
                break;
            // Covers `PowerSpeed` and any kind not listed above.
            default:
                settings.MinSpeed = 100;
                settings.MaxSpeed = 900;
                settings.MinPower = 40;
                settings.MaxPower = 90;
                settings.Columns = 6;
                settings.Rows = 9;
                settings.Width = 100;
                settings.Height = 100;
                settings.KerfNominalSlotMm = 3.0;
                settings.KerfStepMm = 0.05;
                break;
        }

        // Speeds go through the current display unit, while the other values use `Fmt` or
        // invariant integers; these are the formats the matching read helpers parse back.
        minSpeedBox.Text = FmtSpeedForCurrentUnit(settings.MinSpeed);
        maxSpeedBox.Text = FmtSpeedForCurrentUnit(settings.MaxSpeed);
        minPowerBox.Text = Fmt(settings.MinPower);
        maxPowerBox.Text = Fmt(settings.MaxPower);
        columnsBox.Text = settings.Columns.ToString(System.Globalization.CultureInfo.InvariantCulture);
        rowsBox.Text = settings.Rows.ToString(System.Globalization.CultureInfo.InvariantCulture);
        widthBox.Text = Fmt(settings.Width);
        heightBox.Text = Fmt(settings.Height);
        kerfNominalBox.Text = Fmt(settings.KerfNominalSlotMm);
        kerfStepBox.Text = Fmt(settings.KerfStepMm);
    }

    /// <summary>
    /// Clamps every numeric field to a fixed range, applies the kerf or grid rules, puts min/max
    /// pairs in ascending order, limits the text fields, and then hands off to the normalizer for
    /// the kind where one exists.
    /// </summary>
    private void NormalizeLaserTestSettings(LaserTestSettings settings)
    {
        settings.Width = Math.Clamp(settings.Width, 40, 360);
        settings.Height = Math.Clamp(settings.Height, 35, 360);
        settings.MinSpeed = Math.Clamp(settings.MinSpeed, 1, 20000);
        settings.MaxSpeed = Math.Clamp(settings.MaxSpeed, 1, 20000);
        settings.MinPower = Math.Clamp(settings.MinPower, 1, 100);
        settings.MaxPower = Math.Clamp(settings.MaxPower, 1, 100);
        settings.SampleCellSizeMm = Math.Clamp(settings.SampleCellSizeMm, 4, 60);
        settings.CustomCellGapMm = Math.Clamp(settings.CustomCellGapMm, 0.2, 10);
        settings.SamplePasses = Math.Clamp(settings.SamplePasses, 1, 20);
        settings.FillSpacingMm = Math.Clamp(settings.FillSpacingMm, 0.05, 2);
        settings.LabelSpeed = Math.Clamp(settings.LabelSpeed, 1, 20000);
        settings.LabelPower = Math.Clamp(settings.LabelPower, 1, 100);
        settings.OuterCutSpeed = Math.Clamp(settings.OuterCutSpeed, 1, 20000);
        settings.OuterCutPower = Math.Clamp(settings.OuterCutPower, 1, 100);
        settings.OuterCutPasses = Math.Clamp(settings.OuterCutPasses, 1, 20);

        // A kerf test always has 4 rows and 3 to 21 columns. `requestedSideMargin` is the slot
        // offset of the last column: nominal plus step times (columns − 1).
        if (settings.Kind == LaserTestKind.Kerf)
        {
            settings.Columns = Math.Clamp(settings.Columns, 3, 21);
            settings.Rows = 4;
            settings.KerfStepMm = Math.Clamp(settings.KerfStepMm, 0.01, 0.2);
            double requestedSideMargin = settings.KerfNominalSlotMm + settings.KerfStepMm * Math.Max(0, settings.Columns - 1);
            // The nominal and step fall back to -0.5 and 0.10 when the nominal is outside -1..0.5
            // or the last column's offset is outside ±0.75. For example, a nominal of -0.5 with a
            // step of 0.1 over 21 columns gives -0.5 + 2.0 = 1.5, so both are reset.
            if (settings.KerfNominalSlotMm < -1 || settings.KerfNominalSlotMm > 0.5 || requestedSideMargin > 0.75 || requestedSideMargin < -0.75)
            {
                settings.KerfNominalSlotMm = -0.5;
                settings.KerfStepMm = 0.10;
            }
            else
            {
                // The check above has already excluded values below -1 and above 0.5, so this only
                // raises nominals between -1 and -0.75. For example, -0.9 with a step of 0.1 and 3
                // columns passes with an offset of -0.7 and becomes -0.75.
                settings.KerfNominalSlotMm = Math.Clamp(settings.KerfNominalSlotMm, -0.75, 0.5);
            }
            // Kerf uses a single speed and power, so each maximum copies its minimum and the swaps
            // below have no effect.
            settings.MaxSpeed = settings.MinSpeed;
            settings.MaxPower = settings.MinPower;
        }
        else
        {
            // Both grid dimensions share a cap of 10.
            settings.Columns = Math.Clamp(settings.Columns, 1, 10);
            settings.Rows = Math.Clamp(settings.Rows, 1, 10);
            // Outside kerf, the nominal slot is kept between 0.4 and 20 mm and the step between
            // 0.01 and 1 mm.
            settings.KerfNominalSlotMm = Math.Clamp(settings.KerfNominalSlotMm, 0.4, 20);
            settings.KerfStepMm = Math.Clamp(settings.KerfStepMm, 0.01, 1);
        }

        // Swapping instead of rejecting accepts reversed ranges; a min of 900 and a max of 100
        // become 100 and 900. This runs after clamping, so both values are already in range.
        if (settings.MaxSpeed < settings.MinSpeed)
        {
            (settings.MinSpeed, settings.MaxSpeed) = (settings.MaxSpeed, settings.MinSpeed);
        }

        if (settings.MaxPower < settings.MinPower)
        {
            (settings.MinPower, settings.MaxPower) = (settings.MaxPower, settings.MinPower);
        }
        // Length caps for the free-text fields: 48 for the machine name and the material, 20 for
        // the thickness and 80 for the comment.
        settings.AutomaticMachineName = LimitLaserTestInformation(settings.AutomaticMachineName, 48);
        settings.MaterialDescription = LimitLaserTestInformation(settings.MaterialDescription, 48);
        settings.MaterialThickness = LimitLaserTestInformation(settings.MaterialThickness, 20);
        settings.TestComment = LimitLaserTestInformation(settings.TestComment, 80);

        // The kind-specific normalizers run last, after the shared clamps and swaps, so they see
        // ranged values and their changes are not clamped again here.
        if (settings.Kind == LaserTestKind.PhotoEngraving)
        {
            NormalizePhotoEngravingTestSettings(settings);
            return;
        }

        if (settings.Kind == LaserTestKind.FillInterval)
        {
            NormalizeFillIntervalTestSettings(settings);
            return;
        }
        if (settings.Kind == LaserTestKind.ScanningOffset)
        {
            NormalizeScanningOffsetTestSettings(settings);
        }
    }

    /// <summary>
    /// Returns null when the settings pass, otherwise the message for the first failed check. The
    /// kind-specific layout and validation come first, then the machine-area fit, then the minimum
    /// grid counts.
    /// </summary>
    private string? ValidateLaserTestSettings(LaserTestSettings settings)
    {
        // A missing config or machine gives 400 mm, and `Math.Max(1, …)` keeps a zero or negative
        // size from entering the comparison below.
        double machineWidth = Math.Max(1, _appConfig?.Machine?.WorkAreaWidthMm ?? 400);
        double machineHeight = Math.Max(1, _appConfig?.Machine?.WorkAreaHeightMm ?? 400);

        double totalWidth = settings.Width;
        double totalHeight = settings.Height;
        // For power/speed tests the layout's real size replaces the requested width and height. In
        // `OverallTest` sizing the layout must fit inside the request; the 0.01 mm tolerance
        // absorbs rounding in the layout arithmetic.
        if (settings.Kind == LaserTestKind.PowerSpeed)
        {
            PowerSpeedTestLayout powerSpeedLayout = CalculatePowerSpeedTestLayout(settings);
            totalWidth = powerSpeedLayout.TotalWidth;
            totalHeight = powerSpeedLayout.TotalHeight;
            if (settings.PowerSpeedSizing == PowerSpeedSizingMode.OverallTest &&
                (powerSpeedLayout.TotalWidth > settings.Width + 0.01 || powerSpeedLayout.TotalHeight > settings.Height + 0.01))
            {
                return $"Con una griglia {settings.Columns} x {settings.Rows}, la dimensione totale minima è {Fmt(powerSpeedLayout.TotalWidth)} x {Fmt(powerSpeedLayout.TotalHeight)} mm. Aumenta larghezza/altezza oppure riduci righe e colonne.";
            }
        }

        // These kinds also take their totals from their own layout, and run their own validator
        // before the machine fit, so its message takes priority.
        if (settings.Kind == LaserTestKind.FillInterval)
        {
            FillIntervalTestLayout fillLayout = CalculateFillIntervalTestLayout(settings);
            totalWidth = fillLayout.TotalWidth;
            totalHeight = fillLayout.TotalHeight;
            string? fillIntervalError = ValidateFillIntervalTestSettings(settings);
            if (!string.IsNullOrWhiteSpace(fillIntervalError))
            {
                return fillIntervalError;
            }
        }
        else if (settings.Kind == LaserTestKind.PhotoEngraving)
        {
            PhotoEngravingTestLayout photoLayout = CalculatePhotoEngravingTestLayout(settings);
            totalWidth = photoLayout.TotalWidth;
            totalHeight = photoLayout.TotalHeight;
            string? photoError = ValidatePhotoEngravingTestSettings(settings);
            if (!string.IsNullOrWhiteSpace(photoError))
            {
                return photoError;
            }
        }
        else if (settings.Kind == LaserTestKind.ScanningOffset)
        {
            ScanningOffsetTestLayout scanningLayout = CalculateScanningOffsetTestLayout(settings);
            totalWidth = scanningLayout.TotalWidth;
            totalHeight = scanningLayout.TotalHeight;
            string? scanningError = ValidateScanningOffsetTestSettings(settings);
            if (!string.IsNullOrWhiteSpace(scanningError))
            {
                return scanningError;
            }
        }

        // Requires 16 mm of spare room on each axis. With a 400 mm area, a test up to 384 mm
        // passes and 384.5 mm fails.
        if (totalWidth + 16 > machineWidth || totalHeight + 16 > machineHeight)
        {
            return $"Il test misura {Fmt(totalWidth)} x {Fmt(totalHeight)} mm e non entra nell'area macchina {Fmt(machineWidth)} x {Fmt(machineHeight)} mm con margine di sicurezza.";
        }

        // Kerf needs at least three slots.
        if (settings.Kind == LaserTestKind.Kerf && settings.Columns < 3)
        {
            return "Per il test kerf servono almeno 3 prove.";
        }

        // Power/speed and material tests form a matrix across both axes, so each needs at least 2
        // columns and 2 rows.
        if ((settings.Kind == LaserTestKind.PowerSpeed || settings.Kind == LaserTestKind.Material) &&
            (settings.Columns < 2 || settings.Rows < 2))
        {
            return "Per una matrice potenza/velocità servono almeno 2 colonne e 2 righe.";
        }

        return null;
    }
}
