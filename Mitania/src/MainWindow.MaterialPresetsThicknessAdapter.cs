/*
 * Edits the selected material in the material library and copies its presets into layers or the
 * main job fields, and also builds the dialog that resizes slots and joints for a new material
 * thickness. Each panel text box writes into the selected material or preset only when its text
 * parses and passes a range check; otherwise it turns the border red and leaves the stored value
 * as it was. The apply buttons first validate every panel field, which also normalizes the
 * material on success, then copy the preset and save the library to disk. The thickness dialog
 * reads its own fields, counts matching candidates to enable Apply, and on Apply passes the
 * clearance-adjusted sizes to ApplyThicknessAdapter, which records one undo step and resizes each
 * candidate.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using Mitania.Licensing;
using Mitania.Localization;

namespace Mitania;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared by the five library text boxes and dispatched on the sender; each branch ends the
    /// handler, so only one field is written per event.
    /// </summary>
    private void MaterialLibraryTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // While _isUpdatingMaterialPanel is set, no text change reaches the material.
        if (_isUpdatingMaterialPanel) return;
        MaterialLibraryItem? material = GetSelectedMaterial();
        if (material is null) return;

        if (sender == MaterialLibraryNameTextBox)
        {
            // Blank text falls back to "Materiale". The stored name may then differ from the box,
            // because it is trimmed and made unique while the box text is left untouched.
            string newName = string.IsNullOrWhiteSpace(MaterialLibraryNameTextBox.Text) ? "Materiale" : MaterialLibraryNameTextBox.Text.Trim();
            // Passes the material's own Id to the availability check along with the candidate
            // name.
            material.Name = BuildUniqueMaterialName(newName, material.Id);
            MaterialLibraryNameTextBox.BorderBrush = (Brush)FindResource("InputBorderBrush");
            return;
        }

        if (sender == MaterialLibraryCategoryTextBox)
        {
            // Category has no range rule, so an empty text is stored as an empty category and the
            // border is always reset.
            material.Category = MaterialLibraryCategoryTextBox.Text.Trim();
            MaterialLibraryCategoryTextBox.BorderBrush = (Brush)FindResource("InputBorderBrush");
            return;
        }

        if (sender == MaterialLibraryThicknessTextBox)
        {
            // The check rejects anything not above zero, so Math.Max only lifts small positive
            // input: 0.005 is accepted and stored as 0.01.
            ApplyMaterialDoubleTextBox(MaterialLibraryThicknessTextBox, value => material.ThicknessMm = Math.Max(0.01, value), value => value > 0);
            return;
        }

        if (sender == MaterialLibraryKerfTextBox)
        {
            // Zero kerf is allowed; negative text fails the check and leaves KerfMm unchanged.
            ApplyMaterialDoubleTextBox(MaterialLibraryKerfTextBox, value => material.KerfMm = Math.Max(0.0, value), value => value >= 0);
            return;
        }

        if (sender == MaterialLibraryNotesTextBox)
        {
            // Notes are stored exactly as typed, without trimming.
            material.Notes = MaterialLibraryNotesTextBox.Text;
            MaterialLibraryNotesTextBox.BorderBrush = (Brush)FindResource("InputBorderBrush");
        }
    }

    private void MaterialPresetTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdatingMaterialPanel) return;
        MaterialLibraryItem? material = GetSelectedMaterial();
        if (material is null) return;
        // The preset is looked up on every keystroke from the operation combo, so edits go to
        // whichever of the cut, engrave or guide presets is selected at that moment.
        MaterialLibraryPreset preset = GetPresetForSelectedOperation(material);

        if (sender == MaterialPresetPowerTextBox)
        {
            // Accepted values already lie in 0–100, so the clamp never changes them.
            ApplyMaterialDoubleTextBox(MaterialPresetPowerTextBox, value => preset.PowerPercent = Math.Clamp(value, 0, 100), value => value >= 0 && value <= 100);
            return;
        }

        if (sender == MaterialPresetSpeedTextBox)
        {
            // The typed number is in the current display unit; the range check and the stored
            // WorkSpeed both use the value converted by LaserSpeedUnits.FromDisplayUnit, which
            // must lie above 0 and at most 100000.
            ApplyMaterialDoubleTextBox(MaterialPresetSpeedTextBox, value => preset.WorkSpeed = LaserSpeedUnits.FromDisplayUnit(value, CurrentSpeedUnitMode), value => LaserSpeedUnits.FromDisplayUnit(value, CurrentSpeedUnitMode) > 0 && LaserSpeedUnits.FromDisplayUnit(value, CurrentSpeedUnitMode) <= 100000.0);
            return;
        }

        if (sender == MaterialPresetPassesTextBox)
        {
            // The passes text goes to TryEvaluateIntegerInput with 1 and 99 as the bounds; on
            // failure Passes keeps its previous value.
            if (TryEvaluateIntegerInput(MaterialPresetPassesTextBox.Text, out int passes, 1, 99))
            {
                preset.Passes = passes;
                MaterialPresetPassesTextBox.BorderBrush = (Brush)FindResource("InputBorderBrush");
            }
            else
            {
                MaterialPresetPassesTextBox.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 92, 92));
            }
        }
    }

    private void MaterialPresetAirAssistCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingMaterialPanel) return;
        MaterialLibraryItem? material = GetSelectedMaterial();
        if (material is null) return;
        // An indeterminate check box (IsChecked null) counts as off.
        GetPresetForSelectedOperation(material).EnableAirAssist = MaterialPresetAirAssistCheckBox.IsChecked == true;
    }

    private void ApplyMaterialPresetToLayerButton_Click(object sender, RoutedEventArgs e)
    {
        MaterialLibraryItem? material = GetSelectedMaterial();
        WorkspaceLayer? layer = GetSelectedWorkspaceLayer();
        if (material is null || layer is null) return;
        // Validation reads the panel text boxes, not the stored material, and normalizes the
        // material when every field passes, so the preset copied below is already in stored form.
        if (!ValidateSelectedMaterialForSave())
        {
            UpdateStatus("Correggi i campi materiali evidenziati prima di applicare il preset.");
            return;
        }
        ApplyMaterialPresetToLayer(material, layer);
        // The library is saved after the copy, so the normalization done by validation is written
        // to disk as well.
        SaveMaterialLibraryToDisk();
        UpdateOperationPanelUI();
        UpdateStatus(Loc.F("Status.049", $"Preset {material.Name} applicato al layer {layer.Name}."));
    }

    private void ApplyMaterialPresetToCurrentButton_Click(object sender, RoutedEventArgs e)
    {
        MaterialLibraryItem? material = GetSelectedMaterial();
        if (material is null) return;
        if (!ValidateSelectedMaterialForSave())
        {
            UpdateStatus("Correggi i campi materiali evidenziati prima di applicare i parametri globali.");
            return;
        }
        ApplyMaterialPresetToGlobalInputs(material);
        SaveMaterialLibraryToDisk();
        UpdateStatus(Loc.F("Status.050", $"Preset {material.Name} applicato ai parametri globali."));
    }

    /// <summary>
    /// Copies the preset of the operation selected in the combo onto the layer and then also fills
    /// the main job fields from the same material.
    /// </summary>
    private void ApplyMaterialPresetToLayer(MaterialLibraryItem material, WorkspaceLayer layer)
    {
        MaterialLibraryPreset preset = GetPresetForSelectedOperation(material);
        layer.Operation = GetSelectedMaterialPresetOperation();
        layer.PowerPercent = Math.Clamp(preset.PowerPercent, 0, 100);
        // A non-positive preset speed keeps the layer's existing speed instead of writing zero.
        layer.WorkSpeed = preset.WorkSpeed > 0 ? preset.WorkSpeed : layer.WorkSpeed;
        // Passes are raised to at least 1; for example, a stored 0 becomes 1 on the layer.
        layer.Passes = Math.Max(1, preset.Passes);
        layer.EnableAirAssist = preset.EnableAirAssist;
        layer.KerfOffset = Math.Max(0, material.KerfMm);
        ApplyMaterialPresetToGlobalInputs(material);
        // Runs after every layer field is set, so the items receive the finished layer values.
        ApplyLayerOperationToItems(layer, true);
    }

    private void ApplyMaterialPresetToGlobalInputs(MaterialLibraryItem material)
    {
        MaterialLibraryPreset preset = GetPresetForSelectedOperation(material);
        OperationKind operation = GetSelectedMaterialPresetOperation();
        // Each control is checked for null on its own, so a missing box skips only that field.
        if (MaterialThicknessTextBox is not null) MaterialThicknessTextBox.Text = Fmt(material.ThicknessMm);
        if (MaterialKerfTextBox is not null) MaterialKerfTextBox.Text = Fmt(material.KerfMm);

        // Fill and Engrave both fill the engrave fields. Every other operation fills the cut
        // fields.
        if (operation == OperationKind.EngraveFill || operation == OperationKind.Engrave)
        {
            if (MainJobEngravePowerTextBox is not null) MainJobEngravePowerTextBox.Text = Fmt(preset.PowerPercent);
            if (MainJobEngraveSpeedTextBox is not null) MainJobEngraveSpeedTextBox.Text = FmtSpeedForCurrentUnit(preset.WorkSpeed);
            // Passes are written with invariant culture and at least 1, matching the range the
            // presets are clamped to.
            if (MainJobEngravePassesTextBox is not null) MainJobEngravePassesTextBox.Text = Math.Max(1, preset.Passes).ToString(CultureInfo.InvariantCulture);
        }
        else
        {
            if (MainJobPowerTextBox is not null) MainJobPowerTextBox.Text = Fmt(preset.PowerPercent);
            if (MainJobSpeedTextBox is not null) MainJobSpeedTextBox.Text = FmtSpeedForCurrentUnit(preset.WorkSpeed);
            if (MainJobPassesTextBox is not null) MainJobPassesTextBox.Text = Math.Max(1, preset.Passes).ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The operation combo lists the presets a material carries, in order: cut, engrave, guide.
    /// No selection counts as cut.
    /// </summary>
    private OperationKind GetSelectedMaterialPresetOperation()
    {
        // A null combo yields null from the ?. access, which also lands in the discard arm and
        // gives Cut.
        return MaterialPresetOperationComboBox?.SelectedIndex switch
        {
            1 => OperationKind.Engrave,
            2 => OperationKind.Guide,
            _ => OperationKind.Cut
        };
    }

    /// <summary>
    /// Brings a validated material into the stored form: trimmed texts, the same ranges the
    /// panel fields accept, and a preset for every operation.
    /// </summary>
    private static void NormalizeMaterial(MaterialLibraryItem material)
    {
        material.Name = string.IsNullOrWhiteSpace(material.Name) ? "Materiale" : material.Name.Trim();
        material.Category = material.Category?.Trim() ?? string.Empty;
        material.Notes ??= string.Empty;
        material.ThicknessMm = Math.Max(0.01, material.ThicknessMm);
        material.KerfMm = Math.Max(0.0, material.KerfMm);
        // A material without a cut preset gets a default-constructed one, while the engrave and
        // guide defaults set their own power and speed (40 % at 900 and 10 % at 1800).
        material.Cut ??= new MaterialLibraryPreset();
        material.Engrave ??= new MaterialLibraryPreset { PowerPercent = 40, WorkSpeed = 900 };
        material.Guide ??= new MaterialLibraryPreset { PowerPercent = 10, WorkSpeed = 1800 };
        // Speed is not clamped here; only power (0–100) and passes (1–99) are. For example, 0
        // passes become 1 and 150 become 99.
        foreach (MaterialLibraryPreset preset in new[] { material.Cut, material.Engrave, material.Guide })
        {
            preset.PowerPercent = Math.Clamp(preset.PowerPercent, 0, 100);
            preset.Passes = Math.Clamp(preset.Passes, 1, 99);
            preset.Notes ??= string.Empty;
        }
    }

    /// <summary>
    /// Returns false at once when no material is selected, and on success also normalizes that
    /// material in place.
    /// </summary>
    private bool ValidateSelectedMaterialForSave()
    {
        bool ok = true;
        MaterialLibraryItem? material = GetSelectedMaterial();
        if (material is null) return false;
        // The non-short-circuiting &= runs every check even after one fails, so each field's
        // border shows its own state in one pass.
        ok &= ValidateRequiredTextBox(MaterialLibraryNameTextBox);
        ok &= ValidateMaterialDoubleTextBox(MaterialLibraryThicknessTextBox, value => value > 0);
        ok &= ValidateMaterialDoubleTextBox(MaterialLibraryKerfTextBox, value => value >= 0);
        ok &= ValidateMaterialDoubleTextBox(MaterialPresetPowerTextBox, value => value >= 0 && value <= 100);
        ok &= ValidateMaterialDoubleTextBox(MaterialPresetSpeedTextBox, value => LaserSpeedUnits.FromDisplayUnit(value, CurrentSpeedUnitMode) > 0 && LaserSpeedUnits.FromDisplayUnit(value, CurrentSpeedUnitMode) <= 100000.0);
        // Uses the same 1–99 range as the passes handler, applied through the validator rather
        // than the parse bounds.
        ok &= ValidateMaterialIntTextBox(MaterialPresetPassesTextBox, value => value >= 1 && value <= 99);
        if (ok) NormalizeMaterial(material);
        return ok;
    }

    private bool ValidateRequiredTextBox(TextBox box)
    {
        if (!string.IsNullOrWhiteSpace(box.Text))
        {
            box.BorderBrush = (Brush)FindResource("InputBorderBrush");
            return true;
        }
        box.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 92, 92));
        return false;
    }

    private bool ValidateMaterialDoubleTextBox(TextBox box, Func<double, bool> validate)
    {
        if (TryReadDouble(box.Text, out double value) && validate(value))
        {
            box.BorderBrush = (Brush)FindResource("InputBorderBrush");
            return true;
        }
        box.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 92, 92));
        return false;
    }

    private bool ValidateMaterialIntTextBox(TextBox box, Func<int, bool> validate)
    {
        // The widest int bounds are passed so that only the validate delegate decides the range.
        if (TryEvaluateIntegerInput(box.Text, out int value, int.MinValue, int.MaxValue) && validate(value))
        {
            box.BorderBrush = (Brush)FindResource("InputBorderBrush");
            return true;
        }
        box.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 92, 92));
        return false;
    }

    /// <summary>
    /// Puts all eight material and preset fields back to the normal border, whatever state their
    /// validators left them in.
    /// </summary>
    private void ResetMaterialFieldBorders()
    {
        Brush normal = (Brush)FindResource("InputBorderBrush");
        MaterialLibraryNameTextBox.BorderBrush = normal;
        MaterialLibraryCategoryTextBox.BorderBrush = normal;
        MaterialLibraryThicknessTextBox.BorderBrush = normal;
        MaterialLibraryKerfTextBox.BorderBrush = normal;
        MaterialLibraryNotesTextBox.BorderBrush = normal;
        MaterialPresetPowerTextBox.BorderBrush = normal;
        MaterialPresetSpeedTextBox.BorderBrush = normal;
        MaterialPresetPassesTextBox.BorderBrush = normal;
    }

    /// <summary>
    /// Tries the trimmed name itself, then the name followed by 2 through 999. For example, with
    /// "Base" and "Base 2" taken, "Base 3" is returned. If all are taken, a GUID in N format, 32
    /// hex digits without hyphens, is appended.
    /// </summary>
    private string BuildUniqueMaterialName(string baseName, string? currentMaterialId = null)
    {
        string normalized = string.IsNullOrWhiteSpace(baseName) ? "Materiale" : baseName.Trim();
        var validator = new MaterialNameValidator { owner = this, currentMaterialId = currentMaterialId };
        if (validator.IsNameAvailable(normalized)) return normalized;
        for (int i = 2; i < 1000; i++)
        {
            string candidate = $"{normalized} {i}";
            if (validator.IsNameAvailable(candidate)) return candidate;
        }
        return $"{normalized} {Guid.NewGuid():N}";
    }

    /// <summary>
    /// The model is written only when both the parse and the check pass; failing text leaves the
    /// stored value as it was and marks the box red.
    /// </summary>
    private void ApplyMaterialDoubleTextBox(TextBox box, Action<double> applyValue, Func<double, bool> validate)
    {
        if (TryReadDouble(box.Text, out double value) && validate(value))
        {
            applyValue(value);
            box.BorderBrush = (Brush)FindResource("InputBorderBrush");
        }
        else
        {
            box.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 92, 92));
        }
    }

    private static bool TryReadDouble(string? text, out double value)
    {
        value = 0;
        // Blank text is rejected before evaluation and leaves value at 0; otherwise
        // TryEvaluateNumericInput decides and sets the value.
        return !string.IsNullOrWhiteSpace(text) && TryEvaluateNumericInput(text, out value);
    }

    private void OpenMaterialThicknessAdapter_Click(object sender, RoutedEventArgs e)
    {
        // When EnsureFeatureAvailable returns false for this feature, the dialog is not opened.
        if (!EnsureFeatureAvailable(ProductFeature.MaterialThicknessAdapter, "Adatta spessore materiale")) return;
        OpenMaterialThicknessAdapterDialog();
    }

    private void OpenMaterialThicknessAdapterDialog()
    {
        // Brushes come from application resources with dark-theme fallbacks, while the two styles
        // below come from this window's resources and stay null, meaning the default look, when
        // missing.
        static Brush ResourceBrush(string key, Brush fallback)
            => Application.Current.TryFindResource(key) as Brush ?? fallback;

        Brush background = ResourceBrush("PanelBackgroundBrush", new SolidColorBrush(Color.FromRgb(31, 35, 41)));
        Brush section = ResourceBrush("SecondaryPanelBackgroundBrush", new SolidColorBrush(Color.FromRgb(41, 47, 55)));
        Brush border = ResourceBrush("AppBorderBrush", new SolidColorBrush(Color.FromRgb(78, 88, 102)));
        Brush primary = ResourceBrush("PrimaryTextBrush", Brushes.WhiteSmoke);
        Brush secondary = ResourceBrush("SecondaryTextBrush", new SolidColorBrush(Color.FromRgb(190, 198, 210)));
        Brush warning = ResourceBrush("WarningPanelTextBrush", new SolidColorBrush(Color.FromRgb(255, 210, 120)));
        Style textBoxStyle = TryFindResource("SmallDarkTextBoxStyle") as Style;
        Style buttonStyle = TryFindResource("SidebarButtonStyle") as Style;

        // Modal and owned by the main window; the height follows the content but never drops below
        // 430.
        Window dialog = new()
        {
            Title = Loc.T("Adatta spessore materiale"),
            Owner = this,
            Width = 560,
            MinHeight = 430,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = background
        };

        StackPanel root = new() { Margin = new Thickness(16) };
        dialog.Content = root;

        root.Children.Add(new TextBlock
        {
            Text = Loc.T("Adatta incastri e asole"),
            Foreground = primary,
            FontWeight = FontWeights.Bold,
            FontSize = 16,
            Margin = new Thickness(0, 0, 0, 6)
        });

        root.Children.Add(new TextBlock
        {
            Text = Loc.T("Ridimensiona solo il lato compatibile con lo spessore materiale, senza scalare l'intero progetto."),
            Foreground = secondary,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });

        Border frame = new()
        {
            Background = section,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 12)
        };
        root.Children.Add(frame);

        Grid grid = new();
        frame.Child = grid;
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        // Six auto-height rows: four numeric fields, the method combo, and the selection check box
        // spanning both columns.
        for (int i = 0; i < 6; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Fields start with example values so that the first silent analysis already has valid
        // input to report on.
        TextBox originalBox = CreateThicknessAdapterTextBox("3.00", textBoxStyle, primary, section, border);
        TextBox targetBox = CreateThicknessAdapterTextBox("4.00", textBoxStyle, primary, section, border);
        TextBox toleranceBox = CreateThicknessAdapterTextBox("0.60", textBoxStyle, primary, section, border);
        TextBox clearanceBox = CreateThicknessAdapterTextBox("0.10", textBoxStyle, primary, section, border);
        // Index 0 keeps each feature's original difference and index 1 gives every feature the
        // same final size; the combo starts at index 0.
        ComboBox modeCombo = CreateThicknessAdapterComboBox(new[]
        {
            "Mantieni differenze originali",
            "Uniforma misura finale"
        });
        CheckBox selectionOnlyCheck = new()
        {
            Content = Loc.T("Lavora solo sulla selezione"),
            Foreground = primary,
            IsChecked = GetSelectedItems().Count > 0,
            Margin = new Thickness(0, 8, 0, 0)
        };

        AddThicknessAdapterField(grid, 0, "Spessore progetto", originalBox, primary);
        AddThicknessAdapterField(grid, 1, "Nuovo spessore", targetBox, primary);
        AddThicknessAdapterField(grid, 2, "Tolleranza rilevamento", toleranceBox, primary);
        AddThicknessAdapterField(grid, 3, "Gioco aggiuntivo", clearanceBox, primary);
        AddThicknessAdapterField(grid, 4, "Metodo", modeCombo, primary);
        Grid.SetRow(selectionOnlyCheck, 5);
        Grid.SetColumnSpan(selectionOnlyCheck, 2);
        grid.Children.Add(selectionOnlyCheck);

        TextBlock resultText = new()
        {
            Foreground = secondary,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        root.Children.Add(resultText);

        TextBlock note = new()
        {
            Text = Loc.T("Nota tecnica: il kerf resta quello definito nel layer/CAM. Questo strumento modifica la geometria di asole e incastri compatibili senza applicare una seconda compensazione al G-code."),
            Foreground = warning,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        root.Children.Add(note);

        StackPanel actions = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        root.Children.Add(actions);
        Button analyze = new() { Content = Loc.T("Analizza"), MinWidth = 96, Margin = new Thickness(0, 0, 8, 0), Style = buttonStyle };
        Button apply = new() { Content = Loc.T("Applica"), MinWidth = 96, Margin = new Thickness(0, 0, 8, 0), Style = buttonStyle };
        Button cancel = new() { Content = Loc.T("Annulla"), MinWidth = 96, Style = buttonStyle };
        actions.Children.Add(analyze);
        actions.Children.Add(apply);
        actions.Children.Add(cancel);

        // Recounts the candidates for the current field values and enables Apply only when at
        // least one can be adapted. Clearance is added to both thicknesses. For example, original
        // 3, target 4 and clearance 0.1 give 3.1 and 4.1, a delta of +1.0.
        void RunAnalysis(bool showErrors = false)
        {
            if (!TryReadThicknessAdapterValues(originalBox, targetBox, toleranceBox, clearanceBox, showErrors, out double original, out double target, out double tolerance, out double clearance))
            {
                // Invalid input only updates the text here; a message box appears only when
                // showErrors is true.
                resultText.Text = Loc.T("Inserisci valori validi. Il nuovo spessore e la tolleranza devono essere positivi; il gioco non può essere negativo.");
                return;
            }

            double effectiveOriginal = original + clearance;
            double effectiveTarget = target + clearance;
            double delta = effectiveTarget - effectiveOriginal;
            bool threeD = modeCombo.SelectedIndex == 1;
            IEnumerable<WorkspaceItem> candidatesSource = selectionOnlyCheck.IsChecked == true ? GetSelectedItems() : _workspaceItems;
            ThicknessAdapterCandidate[] candidates = FindThicknessAdapterCandidates(candidatesSource, effectiveOriginal, tolerance).ToArray();
            // With no change, every candidate counts. Growth needs the target at most CurrentSize
            // + GrowthCapacity + 0.05, which is 5000.05, and shrinking needs at least
            // CrushLimitSize − 0.05, which is 0.05.
            ThicknessAdapterCandidate[] movable = candidates.Where(candidate =>
                Math.Abs(delta) < 0.0001 ||
                (delta > 0 && effectiveTarget <= candidate.CurrentSize + candidate.GrowthCapacity + 0.05) ||
                (delta < 0 && effectiveTarget >= candidate.CrushLimitSize - 0.05)).ToArray();
            // Every kind other than SlotGeometry is counted as a joint.
            int joints = movable.Count(candidate => candidate.CandidateKind != ThicknessAdapterCandidateKind.SlotGeometry);
            int slots = movable.Count(candidate => candidate.CandidateKind == ThicknessAdapterCandidateKind.SlotGeometry);
            resultText.Text = Loc.F("Status.052", $"Candidati rilevati: {candidates.Length}. Adattabili con questo metodo: {movable.Length} ({joints} incastri, {slots} asole). Le vere spine non vengono modificate.");
            // Apply is enabled or disabled only here, so its state reflects the last analysis, not
            // later edits to the fields.
            apply.IsEnabled = movable.Length > 0;
        }

        analyze.Click += (_, _) => RunAnalysis(true);
        // Setting DialogResult on a modal window closes it, so both Cancel and a finished Apply
        // end ShowDialog.
        cancel.Click += (_, _) => dialog.DialogResult = false;
        apply.Click += (_, _) =>
        {
            // Re-reads and re-checks the fields rather than reusing the analysis, with errors
            // shown, and stays open when they are invalid.
            if (!TryReadThicknessAdapterValues(originalBox, targetBox, toleranceBox, clearanceBox, true, out double original, out double target, out double tolerance, out double clearance)) return;
            bool threeD = modeCombo.SelectedIndex == 1;
            IEnumerable<WorkspaceItem> source = selectionOnlyCheck.IsChecked == true ? GetSelectedItems() : _workspaceItems;
            // Passes the clearance-adjusted sizes, the same values the analysis used.
            ApplyThicknessAdapter(original + clearance, target + clearance, tolerance, threeD, source);
            dialog.DialogResult = true;
        };
        // Runs on every close, including the title-bar close button, not only on Apply or Cancel.
        dialog.Closed += (_, _) => _isUpdatingScenarioPanels = false;

        // The first analysis is silent, so the result text is filled from the default values
        // without a message box; ShowDialog then blocks until the dialog closes.
        RunAnalysis(false);
        dialog.ShowDialog();
    }

    /// <summary>
    /// The caret uses the text brush so that it stays visible on the section background.
    /// </summary>
    private TextBox CreateThicknessAdapterTextBox(
        string text,
        Style? style,
        Brush foreground,
        Brush background,
        Brush borderBrush)
    {
        return new TextBox
        {
            Text = text,
            MinWidth = 120,
            Style = style,
            Foreground = foreground,
            Background = background,
            CaretBrush = foreground,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 3, 6, 3),
            HorizontalContentAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 3, 0, 3)
        };
    }

    private ComboBox CreateThicknessAdapterComboBox(IEnumerable<string> items)
    {
        ComboBox combo = new()
        {
            MinWidth = 120,
            Margin = new Thickness(0, 3, 0, 3)
        };
        foreach (string item in items) combo.Items.Add(item);
        // Starts on the first item, which in the thickness dialog is the preserve-differences
        // method.
        combo.SelectedIndex = 0;
        return combo;
    }

    /// <summary>
    /// The localized label goes in column 0 and the editor in column 1 of the same row.
    /// </summary>
    private void AddThicknessAdapterField(Grid grid, int row, string label, Control editor, Brush labelBrush)
    {
        TextBlock labelBlock = new()
        {
            Text = Loc.T(label),
            Foreground = labelBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 3, 10, 3)
        };
        Grid.SetRow(labelBlock, row);
        Grid.SetColumn(labelBlock, 0);
        grid.Children.Add(labelBlock);

        Grid.SetRow(editor, row);
        Grid.SetColumn(editor, 1);
        grid.Children.Add(editor);
    }

    private bool TryReadThicknessAdapterValues(
        TextBox originalBox,
        TextBox targetBox,
        TextBox toleranceBox,
        TextBox clearanceBox,
        bool showErrors,
        out double original,
        out double target,
        out double tolerance,
        out double clearance)
    {
        // Needed because the && chain can stop before the later parses assign their out values.
        original = target = tolerance = clearance = 0;
        // Stops at the first bad field. Both thicknesses must be above zero, while tolerance and
        // clearance may be zero.
        bool ok = TryParsePositiveMm(originalBox.Text, out original) &&
                  TryParsePositiveMm(targetBox.Text, out target) &&
                  TryParseNonNegativeMm(toleranceBox.Text, out tolerance) &&
                  TryParseNonNegativeMm(clearanceBox.Text, out clearance);
        // Adds limits beyond the parse rules. For example, "0,005" parses to a positive 0.005 but
        // fails the > 0.01 test, and a tolerance of 25 fails the ≤ 20 test.
        if (ok && original > 0.01 && target > 0.01 && tolerance <= 20 && clearance <= 10) return true;
        if (showErrors)
        {
            LocalizedMessageBox.Show(
                "Controlla i valori inseriti: spessori positivi, tolleranza valida e gioco coerente con il materiale.",
                "Adatta spessore materiale",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        return false;
    }

    private static bool TryParsePositiveMm(string? text, out double value)
    {
        // A comma becomes a dot, so "3,5" reads as 3.5 under invariant culture. Thousands
        // separators are not accepted: "1,234.5" becomes "1.234.5" and fails.
        bool ok = double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out value);
        return ok && value > 0;
    }

    private static bool TryParseNonNegativeMm(string? text, out double value)
    {
        // Same parse as TryParsePositiveMm, but zero is accepted.
        bool ok = double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out value);
        return ok && value >= 0;
    }

    // Set back to false when the thickness adapter dialog closes.
    private bool _isUpdatingScenarioPanels;

    /// <summary>
    /// Resizes every compatible slot and joint found around the original thickness to the target
    /// (both already include the clearance), in one undo step. Method index 1 of the dialog gives
    /// every feature the same final size; otherwise each keeps its offset from the old thickness.
    /// </summary>
    private void ApplyThicknessAdapter(double originalThickness, double targetThickness, double tolerance, bool uniformFinalSize, IEnumerable<WorkspaceItem> items)
    {
        // Both the item source and the candidates are materialized before any geometry changes, so
        // detection sees only the pre-change shapes.
        List<ThicknessAdapterCandidate> candidates = FindThicknessAdapterCandidates(items.ToList(), originalThickness, tolerance).ToList();
        if (candidates.Count == 0)
        {
            // Returns before SaveStateForUndo, so an empty search leaves no undo entry.
            UpdateStatus("Nessuna asola o incastro compatibile trovato.");
            return;
        }

        ThicknessAdapterMode mode = uniformFinalSize ? ThicknessAdapterMode.UniformFinalSize : ThicknessAdapterMode.PreserveOriginalDifference;
        // One undo snapshot is taken before the loop, so all resized candidates are undone
        // together.
        SaveStateForUndo("OpenMaterialThicknessAdapterDialog");
        int updated = 0;
        foreach (ThicknessAdapterCandidate candidate in candidates)
        {
            // Only candidates whose resize reports success are counted in the status message.
            if (ApplyThicknessAdapterSize(candidate, CalculateAdaptedThicknessSize(candidate.CurrentSize, originalThickness, targetThickness, 0, mode)))
                updated++;
        }

        RefreshSelectionVisuals();
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
        UpdateStatus(Loc.F("Status.077", $"Adatta spessore materiale: {updated.ToString(CultureInfo.InvariantCulture)} elementi aggiornati."));
    }

    /// <summary>
    /// Lazy iterator: nothing is searched until the result is enumerated, and each enumeration
    /// searches again.
    /// </summary>
    private IEnumerable<ThicknessAdapterCandidate> FindThicknessAdapterCandidates(
        IEnumerable<WorkspaceItem> items,
        double originalThickness,
        double tolerance)
    {
        // Tolerance is taken as absolute and floored at 0.05. For example, an original of 3.1 with
        // tolerance 0.6 gives the window 2.5–3.7, and tolerance 0 gives 3.05–3.15.
        double effectiveTolerance = Math.Max(Math.Abs(tolerance), 0.05);
        double min = Math.Max(0.01, originalThickness - effectiveTolerance);
        double max = originalThickness + effectiveTolerance;

        foreach (WorkspaceItem item in items)
        {
            // Null and locked items are skipped before any candidate is built from them.
            if (item is null || IsItemLocked(item)) continue;

            foreach (ThicknessAdapterCandidate candidate in CreateJointDepthAdapterCandidates(item, min, max))
                yield return candidate;

            foreach (ThicknessAdapterCandidate candidate in CreatePolylineJointDepthAdapterCandidates(item, min, max))
                yield return candidate;

            // Besides any number of joint-depth candidates from the two searches above, each item
            // yields at most one slot candidate.
            if (TryCreateSlotGeometryAdapterCandidate(item, min, max, out ThicknessAdapterCandidate slotCandidate))
                yield return slotCandidate;
        }
    }

    private readonly partial record struct ThicknessAdapterCandidate
    {
        // The limits that applying enforces: CalculateAdaptedThicknessSize clamps a new size to
        // 0.1–5000 and ApplyThicknessAdapterSize never goes below 0.1.
        public double GrowthCapacity => 5000.0 - CurrentSize;
        /// <summary>
        /// Fixed for every candidate, so the shrink test in the analysis accepts any target of at
        /// least 0.05.
        /// </summary>
        public double CrushLimitSize => 0.1;
    }
}
