/*
 * Manages machine profiles and the material library for the main window. Profile lists are parsed
 * from JSON in any of three shapes. A chosen profile becomes the active machine, is recorded in
 * the profile list and is pushed to the workspace, the panels, the connection settings and disk.
 * The material panel is filled from a library file and a search filter, with its combo boxes and
 * buttons styled in code. The methods share _appConfig (its Machine and MachineProfiles),
 * _materialLibrary, _selectedMaterialId and the _isUpdatingMaterialPanel flag. ApplyMachineProfile
 * must replace the active machine before storing, applying and saving it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using ColorConverter = System.Windows.Media.ColorConverter;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Panel = System.Windows.Controls.Panel;
using ResourceDictionary = System.Windows.ResourceDictionary;
using CornerRadius = System.Windows.CornerRadius;
using ComboBox = System.Windows.Controls.ComboBox;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using Setter = System.Windows.Setter;
using SystemColors = System.Windows.SystemColors;
using System.Windows.Threading;
using System.Windows.Media.Effects;

namespace Mitania;

public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
    /// <summary>
    /// Tries three shapes in order: a bare array of profiles, an object holding the array under one
    /// of four property names, or a single profile object. Each attempt swallows its own
    /// exceptions, so a failure falls through to the next shape. The result is never null. It is
    /// empty for blank text or when every shape fails, and null entries inside arrays are dropped.
    /// </summary>
    private static List<MachineConfiguration> ReadMachineProfilesFromJson(string json)
    {
        List<MachineConfiguration> profiles = new List<MachineConfiguration>();
        // Null, empty or whitespace text returns the empty list without any parsing.
        if (string.IsNullOrWhiteSpace(json)) return profiles;

        // Case-insensitive binding lets "profileName" and "ProfileName" fill the same property.
        JsonSerializerOptions options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        try
        {
            // An object root throws here, and the empty catch moves on to the wrapper search. A
            // JSON null literal gives a null list, which also falls through.
            List<MachineConfiguration>? list = JsonSerializer.Deserialize<List<MachineConfiguration>>(json, options);
            if (list != null)
            {
                // Returns even for an empty array, so "[]" yields an empty result without trying
                // the other shapes.
                profiles.AddRange(list.Where(profile => profile != null));
                return profiles;
            }
        }
        catch
        {
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            // Only an object root is searched for a wrapper. An array whose items failed to bind
            // above skips this step, and the single-profile attempt then throws too, so the result
            // stays empty.
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                // TryGetProperty is case-sensitive, so both spellings of each name are listed. The
                // first one holding an array wins; for example, {"machineProfiles":[...]} matches
                // on the third name.
                string[] names = new[] { "profiles", "Profiles", "machineProfiles", "MachineProfiles" };
                string name;
                JsonElement arrayElement;
                int i = 0;
                while (i < names.Length)
                {
                    name = names[i];
                    // A matching name whose value is not an array is ignored, and the loop goes on
                    // to the next name.
                    if (document.RootElement.TryGetProperty(name, out arrayElement))
                    {
                        if (arrayElement.ValueKind == JsonValueKind.Array)
                        {
                            // GetRawText gives the element's own JSON, which is deserialized with
                            // the same case-insensitive options as a top-level array.
                            List<MachineConfiguration>? list = JsonSerializer.Deserialize<List<MachineConfiguration>>(arrayElement.GetRawText(), options);
                            if (list != null) profiles.AddRange(list.Where(profile => profile != null));
                            // Returns as soon as a wrapper array is found, even a null or empty
                            // one, so the single-profile fallback is skipped for that object.
                            return profiles;
                        }
                    }
                    i++;
                }
            }
        }
        catch
        {
        }

        try
        {
            // Reached for an object with no wrapper name holding an array, or when the earlier
            // attempts threw. The whole text is then read as one profile.
            MachineConfiguration? selectedProfile = JsonSerializer.Deserialize<MachineConfiguration>(json, options);
            if (selectedProfile != null) profiles.Add(selectedProfile);
        }
        catch
        {
        }

        return profiles;
    }

    /// <summary>
    /// Keeps the active machine recorded in the profile list, matched by ProfileName without regard
    /// to case. A match is overwritten in place and keeps its position; otherwise the profile goes
    /// to the front. FindIndex takes the first match, so later entries with the same name stay as
    /// they are. The entry stored is the value Clone returns, not _appConfig.Machine itself.
    /// </summary>
    private void EnsureActiveMachineProfileStored()
    {
        _appConfig.Normalize();

        MachineConfiguration active = _appConfig.Machine.Clone();
        // For example, an active "Laser A" matches a stored "laser a", and that entry is replaced,
        // including the casing of its name.
        int existingIndex = _appConfig.MachineProfiles.FindIndex(profile =>
            string.Equals(profile.ProfileName, active.ProfileName, StringComparison.OrdinalIgnoreCase));

        if (existingIndex >= 0)
        {
            _appConfig.MachineProfiles[existingIndex] = active;
            return;
        }

        // Index 0 puts a newly recorded active profile first in the list.
        _appConfig.MachineProfiles.Insert(0, active);
    }

    /// <summary>
    /// Returns a name that no stored profile uses, compared without regard to case, by appending "
    /// 2", " 3" and so on to the trimmed base. For example, with "Diodo" and "Diodo 2" stored, the
    /// base " Diodo " gives "Diodo 3". A blank base starts from "Profilo macchina". Only the stored
    /// list is checked.
    /// </summary>
    private string GetUniqueMachineProfileName(string baseName)
    {
        string trimmed = string.IsNullOrWhiteSpace(baseName) ? "Profilo macchina" : baseName.Trim();
        string candidate = trimmed;
        // Starts at 2, so the first clash gives "name 2".
        int counter = 2;

        _appConfig.Normalize();
        while (_appConfig.MachineProfiles.Any(profile => string.Equals(profile.ProfileName, candidate, StringComparison.OrdinalIgnoreCase)))
        {
            candidate = $"{trimmed} {counter}";
            counter++;
        }

        return candidate;
    }

    /// <summary>
    /// Makes the given profile the active machine and carries it through layers, workspace, panels,
    /// disk and connection settings. Normalize is called on the passed profile itself before Clone
    /// is taken.
    /// </summary>
    private void ApplyMachineProfile(MachineConfiguration profile)
    {
        StopCameraOverlay(true);
        profile.Normalize();
        // Read before the assignment below, because afterwards _appConfig.Machine already holds
        // the new profile. The layer sync needs both the old and the new mode.
        string oldAppliedDefaultLaserMode = NormalizeLayerLaserMode(_appConfig.Machine.DefaultLaserMode);
        _appConfig.Machine = profile.Clone();
        SynchronizeDefaultWorkspaceLayersWithMachineLaserMode(oldAppliedDefaultLaserMode, _appConfig.Machine.DefaultLaserMode);
        // Recorded in the profile list before SaveAppConfigurationToDisk, so the saved
        // configuration includes this profile.
        EnsureActiveMachineProfileStored();

        // Sizes go through the same validation as typed text, formatted with the invariant
        // culture. On failure the message is dropped and the text boxes and render refresh are
        // skipped, while _appConfig.Machine keeps the profile's values.
        TryApplyMachineSettings(
            _appConfig.Machine.WorkAreaWidthMm.ToString(CultureInfo.InvariantCulture),
            _appConfig.Machine.WorkAreaHeightMm.ToString(CultureInfo.InvariantCulture),
            _appConfig.Machine.OriginIndex,
            out _);

        ApplyMainSpeedDefaultsForCurrentUnit();

        ApplyConfiguredMainFrameGuideLaserPowerToUi();

        UpdateOperationPanelUI();
        RefreshMaterialLibraryPanel();
        // Named controls are null-checked here as elsewhere in this file, since they may not exist
        // yet.
        if (MainJobBaudComboBox != null)
        {
            // The baud rate is selected by its invariant text, for example 115200 becomes
            // "115200".
            SelectComboBoxText(MainJobBaudComboBox, _appConfig.Machine.DefaultBaudRate.ToString(CultureInfo.InvariantCulture));
        }
        // Saved after the UI reflects the new machine. The connection preferences, homing and job
        // panel are refreshed afterwards from the same configuration.
        SaveAppConfigurationToDisk();
        ApplyMachineConnectionRuntimePreferences();
        AutomaticHomingConfigurationChanged(); RefreshMainLaserJobPanel();
    }

    /// <summary>
    /// Builds a plain text box from the given brushes. Its padding matches the 8,5,8,5 used for the
    /// styled combo items.
    /// </summary>
    private static TextBox MakeMachineProfileTextBox(string value, System.Windows.Media.Brush background, System.Windows.Media.Brush foreground, System.Windows.Media.Brush border)
    {
        return new TextBox
        {
            Text = value,
            MinWidth = 150,
            Margin = new Thickness(0, 6, 0, 0),
            Padding = new Thickness(8, 5, 8, 5),
            Background = background,
            Foreground = foreground,
            BorderBrush = border,
            BorderThickness = new Thickness(1)
        };
    }


    /// <summary>
    /// Replaces the combo's whole template and item container style in code, so the given brushes
    /// cover the closed box, the dropdown and each item, including hover, selected and disabled
    /// states. The template is a grid that stacks a transparent toggle, a border, the selection
    /// text, an arrow and the popup. Each element above the toggle has hit testing turned off, so
    /// clicks reach the toggle.
    /// </summary>
    private static void ApplyVectorforgeReadableComboBoxStyle(ComboBox combo, System.Windows.Media.Brush background, System.Windows.Media.Brush foreground, System.Windows.Media.Brush border, System.Windows.Media.Brush hoverBackground, System.Windows.Media.Brush selectedBackground, System.Windows.Media.Brush disabledBackground, System.Windows.Media.Brush disabledForeground)
    {
        combo.Background = background;
        combo.Foreground = foreground;
        combo.BorderBrush = border;
        combo.BorderThickness = new Thickness(1);
        combo.SnapsToDevicePixels = true;
        // Set as an inherited foreground so text inside the combo picks up the same brush.
        combo.SetValue(TextElement.ForegroundProperty, foreground);

        // Each item is a border with template-bound background and padding around a left-aligned
        // presenter. Its text colour is bound to the item's Foreground, so the triggers below
        // recolour it.
        Style itemStyle = new Style(typeof(ComboBoxItem));
        itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
        itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, background));
        itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 5, 8, 5)));
        itemStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        itemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));

        FrameworkElementFactory itemBorder = new FrameworkElementFactory(typeof(Border));
        itemBorder.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        itemBorder.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        itemBorder.SetValue(SnapsToDevicePixelsProperty, true);
        FrameworkElementFactory itemPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        itemPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        itemPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        itemPresenter.SetValue(TextElement.ForegroundProperty, new TemplateBindingExtension(Control.ForegroundProperty));
        itemBorder.AppendChild(itemPresenter);
        ControlTemplate itemTemplate = new ControlTemplate(typeof(ComboBoxItem));
        itemTemplate.VisualTree = itemBorder;
        itemStyle.Setters.Add(new Setter(Control.TemplateProperty, itemTemplate));

        // Among style triggers, the later one wins when several apply. An item that is both
        // highlighted and selected shows selectedBackground, and a disabled item shows the
        // disabled colours over both.
        Trigger hoverTrigger = new Trigger { Property = ComboBoxItem.IsHighlightedProperty, Value = true };
        hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, hoverBackground));
        hoverTrigger.Setters.Add(new Setter(Control.ForegroundProperty, System.Windows.Media.Brushes.White));
        itemStyle.Triggers.Add(hoverTrigger);

        Trigger selectedTrigger = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        selectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, selectedBackground));
        selectedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, System.Windows.Media.Brushes.White));
        itemStyle.Triggers.Add(selectedTrigger);

        Trigger disabledItemTrigger = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabledItemTrigger.Setters.Add(new Setter(Control.BackgroundProperty, disabledBackground));
        disabledItemTrigger.Setters.Add(new Setter(Control.ForegroundProperty, disabledForeground));
        itemStyle.Triggers.Add(disabledItemTrigger);

        FrameworkElementFactory grid = new FrameworkElementFactory(typeof(Grid));
        grid.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

        // As the first child with no size set, the toggle fills the grid. Its transparent
        // background is still hit-testable, and ClickMode.Press opens the list on mouse down. It
        // is not focusable, so focus stays on the combo itself.
        FrameworkElementFactory toggle = new FrameworkElementFactory(typeof(ToggleButton));
        toggle.SetValue(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        toggle.SetValue(Control.BorderBrushProperty, System.Windows.Media.Brushes.Transparent);
        toggle.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        toggle.SetValue(UIElement.FocusableProperty, false);
        toggle.SetValue(ButtonBase.ClickModeProperty, ClickMode.Press);
        // The two-way binding is what opens and closes the dropdown. The popup below only follows
        // IsDropDownOpen.
        toggle.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsDropDownOpen") { Mode = BindingMode.TwoWay, RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        FrameworkElementFactory toggleFace = new FrameworkElementFactory(typeof(Border));
        toggleFace.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        toggle.SetValue(Control.TemplateProperty, new ControlTemplate(typeof(ToggleButton)) { VisualTree = toggleFace });
        grid.AppendChild(toggle);

        FrameworkElementFactory comboBorder = new FrameworkElementFactory(typeof(Border));
        // Named so the disabled trigger can reach it through TargetName.
        comboBorder.Name = "PART_ComboBorder";
        comboBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(0));
        comboBorder.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        comboBorder.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        comboBorder.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        comboBorder.SetValue(UIElement.IsHitTestVisibleProperty, false);
        grid.AppendChild(comboBorder);

        FrameworkElementFactory selectionText = new FrameworkElementFactory(typeof(TextBlock));
        selectionText.Name = "PART_SelectionText";
        // The 28-unit right margin leaves room for the arrow, which sits 9 units from the edge.
        // CharacterEllipsis cuts long names short.
        selectionText.SetValue(FrameworkElement.MarginProperty, new Thickness(9, 0, 28, 0));
        selectionText.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        selectionText.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        selectionText.SetValue(TextBlock.ForegroundProperty, new TemplateBindingExtension(Control.ForegroundProperty));
        selectionText.SetValue(UIElement.IsHitTestVisibleProperty, false);
        Binding selectionTextBinding = new Binding("SelectionBoxItem") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) };
        // With nothing selected, a null SelectionBoxItem shows as empty text.
        selectionTextBinding.TargetNullValue = string.Empty;
        selectionText.SetBinding(TextBlock.TextProperty, selectionTextBinding);
        grid.AppendChild(selectionText);

        FrameworkElementFactory arrow = new FrameworkElementFactory(typeof(TextBlock));
        arrow.SetValue(TextBlock.TextProperty, "▼");
        arrow.SetValue(TextBlock.FontSizeProperty, 9.0);
        arrow.SetValue(TextBlock.ForegroundProperty, new TemplateBindingExtension(Control.ForegroundProperty));
        arrow.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
        arrow.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        arrow.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 9, 0));
        arrow.SetValue(UIElement.IsHitTestVisibleProperty, false);
        grid.AppendChild(arrow);

        FrameworkElementFactory popup = new FrameworkElementFactory(typeof(Popup));
        // PART_Popup is the template part name that ComboBox looks up for its dropdown.
        popup.Name = "PART_Popup";
        popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
        popup.SetValue(Popup.AllowsTransparencyProperty, true);
        popup.SetValue(UIElement.FocusableProperty, false);
        popup.SetBinding(Popup.IsOpenProperty, new Binding("IsDropDownOpen") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });

        FrameworkElementFactory popupBorder = new FrameworkElementFactory(typeof(Border));
        popupBorder.SetValue(Border.BackgroundProperty, background);
        popupBorder.SetValue(Border.BorderBrushProperty, border);
        popupBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        popupBorder.SetValue(SnapsToDevicePixelsProperty, true);
        // MinWidth follows the combo's ActualWidth, so the list is never narrower than the box.
        // MaxHeight follows MaxDropDownHeight, and taller lists scroll vertically only.
        popupBorder.SetBinding(FrameworkElement.MinWidthProperty, new Binding("ActualWidth") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        FrameworkElementFactory popupScroll = new FrameworkElementFactory(typeof(ScrollViewer));
        popupScroll.SetValue(ScrollViewer.CanContentScrollProperty, true);
        popupScroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        popupScroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        popupScroll.SetBinding(FrameworkElement.MaxHeightProperty, new Binding("MaxDropDownHeight") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        popupScroll.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
        popupBorder.AppendChild(popupScroll);
        popup.AppendChild(popupBorder);
        grid.AppendChild(popup);

        ControlTemplate comboTemplate = new ControlTemplate(typeof(ComboBox));
        comboTemplate.VisualTree = grid;

        Trigger disabledTrigger = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabledTrigger.Setters.Add(new Setter(Control.BackgroundProperty, disabledBackground));
        disabledTrigger.Setters.Add(new Setter(Control.ForegroundProperty, disabledForeground));
        // Besides the control's own properties, these setters write straight to the named border
        // and text block in the disabled state.
        disabledTrigger.Setters.Add(new Setter(Border.BackgroundProperty, disabledBackground, "PART_ComboBorder"));
        disabledTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, disabledForeground, "PART_SelectionText"));
        comboTemplate.Triggers.Add(disabledTrigger);

        combo.ItemContainerStyle = itemStyle;
        combo.Template = comboTemplate;
        // System brush keys are overridden in the combo's own resources, so any part inside it
        // that looks up these system colours gets the palette instead.
        combo.Resources[SystemColors.WindowBrushKey] = background;
        combo.Resources[SystemColors.ControlBrushKey] = background;
        combo.Resources[SystemColors.ControlTextBrushKey] = foreground;
        combo.Resources[SystemColors.WindowTextBrushKey] = foreground;
        combo.Resources[SystemColors.GrayTextBrushKey] = disabledForeground;
        combo.Resources[SystemColors.HighlightBrushKey] = selectedBackground;
        combo.Resources[SystemColors.HighlightTextBrushKey] = System.Windows.Media.Brushes.White;
        combo.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = hoverBackground;
        combo.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = System.Windows.Media.Brushes.White;
    }

    /// <summary>
    /// Uses the same approach as the combo: a template with a border of radius 2 around a
    /// ContentPresenter. The presenter takes content, alignment, padding (as margin) and foreground
    /// from the button. Hover, press and disable triggers change only the named parts.
    /// </summary>
    private static void ApplyVectorforgeReadableButtonStyle(Button button, System.Windows.Media.Brush background, System.Windows.Media.Brush foreground, System.Windows.Media.Brush border, System.Windows.Media.Brush hoverBackground, System.Windows.Media.Brush pressedBackground, System.Windows.Media.Brush disabledBackground, System.Windows.Media.Brush disabledForeground)
    {
        button.Background = background;
        button.Foreground = foreground;
        button.BorderBrush = border;
        button.BorderThickness = new Thickness(1);
        button.SnapsToDevicePixels = true;
        button.SetValue(TextElement.ForegroundProperty, foreground);

        FrameworkElementFactory buttonBorder = new FrameworkElementFactory(typeof(Border));
        buttonBorder.Name = "PART_ButtonBorder";
        buttonBorder.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        buttonBorder.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        buttonBorder.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        buttonBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        buttonBorder.SetValue(SnapsToDevicePixelsProperty, true);

        FrameworkElementFactory contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        contentPresenter.Name = "PART_ButtonContent";
        contentPresenter.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
        contentPresenter.SetValue(ContentPresenter.ContentTemplateProperty, new TemplateBindingExtension(ContentControl.ContentTemplateProperty));
        contentPresenter.SetValue(ContentPresenter.ContentStringFormatProperty, new TemplateBindingExtension(ContentControl.ContentStringFormatProperty));
        contentPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        contentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        contentPresenter.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
        // An underscore in the content marks an access key.
        contentPresenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        contentPresenter.SetValue(TextElement.ForegroundProperty, new TemplateBindingExtension(Control.ForegroundProperty));
        buttonBorder.AppendChild(contentPresenter);

        ControlTemplate template = new ControlTemplate(typeof(Button));
        template.VisualTree = buttonBorder;

        Trigger hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, hoverBackground, "PART_ButtonBorder"));
        template.Triggers.Add(hoverTrigger);

        // Added after hover, so while the button is both hovered and pressed the pressed
        // background wins.
        Trigger pressedTrigger = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        pressedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, pressedBackground, "PART_ButtonBorder"));
        template.Triggers.Add(pressedTrigger);

        Trigger disabledTrigger = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabledTrigger.Setters.Add(new Setter(Border.BackgroundProperty, disabledBackground, "PART_ButtonBorder"));
        // When disabled, the border keeps the normal border brush, and only the fill and the text
        // colour change.
        disabledTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, border, "PART_ButtonBorder"));
        disabledTrigger.Setters.Add(new Setter(TextElement.ForegroundProperty, disabledForeground, "PART_ButtonContent"));
        template.Triggers.Add(disabledTrigger);

        button.Template = template;
        button.Resources[SystemColors.ControlBrushKey] = background;
        button.Resources[SystemColors.ControlTextBrushKey] = foreground;
        button.Resources[SystemColors.GrayTextBrushKey] = disabledForeground;
    }

    /// <summary>
    /// Sizes are read like any numeric field and must be above zero; the origin is pinned to the
    /// four corners. The main window fields follow, and their change handler refits the bed.
    /// </summary>
    private bool TryApplyMachineSettings(string widthText, string heightText, int originIndex, out string message)
    {
        // A null text is treated as empty. Because of short-circuiting, height is only evaluated
        // once width passes. For example, width "0" returns false with the message, and nothing in
        // _appConfig changes.
        if (!TryEvaluateNumericInput(widthText ?? string.Empty, out double width) || width <= 0 ||
            !TryEvaluateNumericInput(heightText ?? string.Empty, out double height) || height <= 0)
        {
            message = Loc.T("Inserisci larghezza e altezza dell'area macchina in mm, maggiori di zero.");
            return false;
        }

        // Out-of-range origins are clamped rather than rejected: -1 becomes 0 and 7 becomes 3. The
        // origin combo is set only if it has that many items.
        originIndex = Math.Clamp(originIndex, 0, 3);
        _appConfig.Machine.WorkAreaWidthMm = width;
        _appConfig.Machine.WorkAreaHeightMm = height;
        _appConfig.Machine.OriginIndex = originIndex;
        if (MachineWidthTextBox is not null)
            MachineWidthTextBox.Text = Fmt(width);
        if (MachineHeightTextBox is not null)
            MachineHeightTextBox.Text = Fmt(height);
        if (MachineOriginComboBox is not null && MachineOriginComboBox.Items.Count > originIndex)
            MachineOriginComboBox.SelectedIndex = originIndex;

        // The redraw is queued after the configuration holds the new size.
        QueueSkiaWorkspaceRenderRefresh();
        message = Loc.F("Area macchina: {0} × {1} mm.", Fmt(width), Fmt(height));
        return true;
    }

    /// <summary>
    /// Fills the operation combo and loads the library file once the window's controls exist.
    /// </summary>
    private void InitializeMaterialLibraryPanel()
    {
        // Items are added only to an empty combo, so a second call does not duplicate the
        // operations.
        if (MaterialPresetOperationComboBox is not null && MaterialPresetOperationComboBox.Items.Count == 0)
        {
            // Same order as the presets a material carries: cut, engrave, guide.
            MaterialPresetOperationComboBox.Items.Add(Loc.T("Taglio"));
            MaterialPresetOperationComboBox.Items.Add(Loc.T("Incisione"));
            MaterialPresetOperationComboBox.Items.Add(Loc.T("Guida"));
            MaterialPresetOperationComboBox.SelectedIndex = 0;
        }

        // The library SaveMaterialLibraryToDisk keeps beside the application configuration; with
        // no readable file it starts empty.
        try
        {
            // AddRange runs only after a full successful read. A missing file, a read error or a
            // parse error leaves _materialLibrary unchanged, and a null Materials adds nothing.
            if (System.IO.File.Exists(MaterialLibraryPath))
                _materialLibrary.AddRange(JsonSerializer.Deserialize<MaterialLibraryFile>(System.IO.File.ReadAllText(MaterialLibraryPath))?.Materials ?? []);
        }
        catch
        {
        }

        // Runs even when nothing loaded, so the panel shows empty fields with the material buttons
        // disabled.
        RefreshMaterialLibraryPanel();
    }

    /// <summary>
    /// Null when the combo is missing, nothing is selected, or the selection is not a
    /// MaterialLibraryItem.
    /// </summary>
    private MaterialLibraryItem? GetSelectedMaterial() => MaterialLibraryComboBox?.SelectedItem as MaterialLibraryItem;

    /// <summary>
    /// The preset of the operation chosen in the panel, in the combo's order: cut, engrave, guide.
    /// </summary>
    private MaterialLibraryPreset GetPresetForSelectedOperation(MaterialLibraryItem material) =>
        MaterialPresetOperationComboBox?.SelectedIndex switch
        {
            1 => material.Engrave,
            2 => material.Guide,
            _ => material.Cut
        };

    /// <summary>
    /// Lists the materials matching the search text (name or category) and shows the selected
    /// one, with the preset of the chosen operation. The guard flag keeps the field handlers from
    /// writing the values back.
    /// </summary>
    private void RefreshMaterialLibraryPanel()
    {
        // Without the combo there is nothing to list or select.
        if (MaterialLibraryComboBox is null)
            return;

        // The material last chosen, added or duplicated stays selected.
        var previous = _materialLibrary.FirstOrDefault(m => m.Id == _selectedMaterialId) ?? MaterialLibraryComboBox.SelectedItem as MaterialLibraryItem;
        // A null or blank search text becomes an empty filter, which keeps every material.
        string filter = MaterialLibrarySearchTextBox?.Text?.Trim() ?? string.Empty;
        // Set before Items.Clear, because clearing, reselecting and filling the fields all raise
        // change events. The finally block resets it even if filling throws.
        _isUpdatingMaterialPanel = true;
        try
        {
            MaterialLibraryComboBox.DisplayMemberPath = nameof(MaterialLibraryItem.Name);
            MaterialLibraryComboBox.Items.Clear();
            // Sorted by category and then by name, both without regard to case. For example, the
            // filter "wood" keeps a material named "Plywood" and every material whose category
            // contains "Wood".
            foreach (var material in _materialLibrary
                         .Where(m => filter.Length == 0
                                     || m.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                                     || m.Category.Contains(filter, StringComparison.CurrentCultureIgnoreCase))
                         .OrderBy(m => m.Category, StringComparer.CurrentCultureIgnoreCase)
                         .ThenBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                MaterialLibraryComboBox.Items.Add(material);
            }

            // The previous material is kept only if it passed the filter; otherwise the first
            // listed item is chosen. When no material matches, the selection is null and every
            // field below is cleared.
            MaterialLibraryComboBox.SelectedItem = previous is not null && MaterialLibraryComboBox.Items.Contains(previous)
                ? previous
                : MaterialLibraryComboBox.Items.Count > 0 ? MaterialLibraryComboBox.Items[0] : null;

            var selected = GetSelectedMaterial();
            var preset = selected is null ? null : GetPresetForSelectedOperation(selected);
            if (MaterialLibraryNameTextBox is not null) MaterialLibraryNameTextBox.Text = selected?.Name ?? string.Empty;
            if (MaterialLibraryCategoryTextBox is not null) MaterialLibraryCategoryTextBox.Text = selected?.Category ?? string.Empty;
            if (MaterialLibraryThicknessTextBox is not null) MaterialLibraryThicknessTextBox.Text = selected is null ? string.Empty : Fmt(selected.ThicknessMm);
            if (MaterialLibraryKerfTextBox is not null) MaterialLibraryKerfTextBox.Text = selected is null ? string.Empty : Fmt(selected.KerfMm);
            if (MaterialLibraryNotesTextBox is not null) MaterialLibraryNotesTextBox.Text = selected?.Notes ?? string.Empty;
            if (MaterialPresetPowerTextBox is not null) MaterialPresetPowerTextBox.Text = preset is null ? string.Empty : Fmt(preset.PowerPercent);
            // Speed is shown through FmtSpeedForCurrentUnit, while passes use plain invariant
            // digits.
            if (MaterialPresetSpeedTextBox is not null) MaterialPresetSpeedTextBox.Text = preset is null ? string.Empty : FmtSpeedForCurrentUnit(preset.WorkSpeed);
            if (MaterialPresetPassesTextBox is not null) MaterialPresetPassesTextBox.Text = preset?.Passes.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            // The box is unchecked when there is no preset, as well as when air assist is off.
            if (MaterialPresetAirAssistCheckBox is not null) MaterialPresetAirAssistCheckBox.IsChecked = preset?.EnableAirAssist == true;

            // These actions all need a material, so they are enabled only while one is selected.
            // Missing buttons are skipped.
            foreach (var button in new[] { DuplicateMaterialButton, DeleteMaterialButton, ApplyMaterialPresetToLayerButton, ApplyMaterialPresetToCurrentButton })
            {
                if (button is not null)
                    button.IsEnabled = selected is not null;
            }
        }
        finally
        {
            _isUpdatingMaterialPanel = false;
        }
    }
}
