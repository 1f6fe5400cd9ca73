/*
 * Partial MainWindow code that backs a production fill dialog built in code, along with shared
 * helpers for styling and translating such dialogs. ProductionFillDialogState holds the dialog's
 * controls and machine data. Every input event it handles calls UpdateEstimate, which reads the
 * text fields into a request, validates it against the machine size and builds a plan. It stops at
 * the first failing stage and shows that stage's message in the estimate block. Ok_Click repeats
 * the same three stages and reports failures in a message box. It stores the request in result
 * only when the plan has at least one cell.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Mitania.Localization;

namespace Mitania;

public partial class MainWindow : Window
{
private const double MillimetersPerInch = 25.4;

// The photo preparation recipe in force; the dialog edits a clone and stores it on OK.
private PhotoStudioSettings photoStudioSettings = PhotoStudioSettings.CreateDefault();

// Dialogs built in code take the main window's background and font.
private void StyleDialogWindow(Window dialog)
{
    // If the resource is missing or is not a Brush, the dialog keeps its own background.
    dialog.Background = TryFindResource("WindowBackgroundBrush") as Brush ?? dialog.Background;
    dialog.FontFamily = FontFamily;
    dialog.ShowInTaskbar = false;
}

// The resource text for the key wins; the Italian text is the fallback.
private static void RegisterLocalizedUi(TextBlock element, string text, string key) => element.Text = Loc.T(key, text);

// Translates the string texts, contents and tooltips of an element and its logical children.
private static void LocalizeVisualTree(DependencyObject root)
{
    // Only the first matching case runs. A ContentControl whose content is a panel or other object
    // is left alone here, but its children are still reached by the recursion below.
    switch (root)
    {
        case TextBlock { Text: { Length: > 0 } text } block:
            block.Text = LegacyUiLocalizationBridge.Localize(text);
            break;
        case ContentControl { Content: string content } control:
            control.Content = LegacyUiLocalizationBridge.Localize(content);
            break;
    }

    // Tooltips are translated only when they are plain strings, so richer tooltip content is not
    // touched.
    if (root is FrameworkElement { ToolTip: string toolTip } element)
        element.ToolTip = LegacyUiLocalizationBridge.Localize(toolTip);
    // Walks the logical tree, not the visual tree, so parts created by control templates are not
    // visited.
    foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        LocalizeVisualTree(child);
}

/// <summary>
/// Mirrors a slider's value into a text block. All fields must be set before Slider_ValueChanged is
/// attached, since UpdateDisplay dereferences them. For example, format "0.0" with suffix " mm"
/// turns 12.34 into "12,3 mm" under an Italian culture.
/// </summary>
private sealed class SliderValueDisplay
{
    public TextBlock display;
    public Slider slider;
    public string format;
    public string suffix;

    internal void UpdateDisplay()
    {
        display.Text = slider.Value.ToString(format, CultureInfo.CurrentCulture) + suffix;
    }

    internal void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateDisplay();
    }
}

/// <summary>
/// Keeps the dialog's controls and context together so the event handlers can be instance methods
/// and share the same inputs.
/// </summary>
private sealed class ProductionFillDialogState
{
    public MainWindow owner;
    public TextBox areaXBox;
    public TextBox areaYBox;
    public TextBox areaWidthBox;
    public TextBox areaHeightBox;
    public TextBox marginBox;
    public TextBox gapXBox;
    public TextBox gapYBox;
    public ComboBox rotationModeCombo;
    public ComboBox packingModeCombo;
    public CheckBox useSelectionAsFirstSlotBox;
    public CheckBox createGuideFrameBox;
    public TextBlock estimateBlock;
    /// <summary>
    /// Machine size in millimetres. It is used both as the validation limit and as the area filled
    /// by UseMachineArea_Click.
    /// </summary>
    public double machineWidth;
    public double machineHeight;
    public Rect sourceBounds;
    public bool compactNestingSupported;
    /// <summary>
    /// Null when nothing defines a selected area. UseSourceArea_Click then falls back to the padded
    /// source bounds.
    /// </summary>
    public Rect? selectedAreaBounds;
    public Window dialog;
    /// <summary>
    /// Stays null unless Ok_Click gets through every check.
    /// </summary>
    public ProductionFillRequest result;

    internal void UpdateEstimate()
    {
        // A read failure replaces the whole estimate text with the error, so the user sees the
        // problem while typing rather than in a message box.
        if (!owner.TryReadProductionFillRequest(
                areaXBox.Text,
                areaYBox.Text,
                areaWidthBox.Text,
                areaHeightBox.Text,
                marginBox.Text,
                gapXBox.Text,
                gapYBox.Text,
                GetSelectedProductionFillRotationMode(rotationModeCombo),
                GetSelectedProductionFillPackingMode(packingModeCombo),
                useSelectionAsFirstSlotBox.IsChecked == true,
                createGuideFrameBox.IsChecked == true,
                out ProductionFillRequest request,
                out string readError))
        {
            estimateBlock.Text = readError;
            return;
        }

        if (!TryValidateProductionFillRequest(request, machineWidth, machineHeight, out string validationError))
        {
            estimateBlock.Text = validationError;
            return;
        }

        if (!owner.TryBuildProductionFillPlan(request, sourceBounds, compactNestingSupported, out ProductionFillPlan plan, out string planError))
        {
            estimateBlock.Text = planError;
            return;
        }

        // A plan can build successfully and still fit nothing, for example when the margins and
        // gaps exceed the area.
        if (plan.EstimatedSlots <= 0)
        {
            estimateBlock.Text = Loc.T("Nessun pezzo entra in quest'area con margini e spaziatura attuali.");
            return;
        }

        // IsCapped means fewer cells will be created than were estimated, and both counts are
        // shown.
        string capNote = plan.IsCapped
            ? $"\nLimite sicurezza: verranno creati {plan.Cells.Count} pezzi su {plan.EstimatedSlots} stimati. Il limite evita di appesantire eccessivamente il progetto."
            : string.Empty;
        // The layout line is left out when the plan reports no positive row or column count.
        string layoutNote = plan.EstimatedRows <= 0 || plan.EstimatedColumns <= 0
            ? string.Empty
            : $"\nDisposizione: {plan.EstimatedColumns} colonne max × {plan.EstimatedRows} righe.";
        string optimizationNote = string.IsNullOrWhiteSpace(plan.OptimizationNote) ? string.Empty : "\n" + plan.OptimizationNote;
        string alternativesNote = string.IsNullOrWhiteSpace(plan.AlternativesSummary) ? string.Empty : "\nAlternative: " + plan.AlternativesSummary;
        // FillPercent is shown with at most one decimal, so 73.27 appears as 73.3%.
        estimateBlock.Text =
            Loc.F("Dynamic.047", $"Pezzi che entrano nell'area: {plan.EstimatedSlots}\n")
            + "Layout migliore: " + plan.LayoutName + "\n"
            + $"Area occupata: {Fmt(plan.OccupiedBounds.Width)} × {Fmt(plan.OccupiedBounds.Height)} mm\n"
            + $"Uso area utile: {plan.FillPercent:0.#}%"
            + layoutNote
            + optimizationNote
            + alternativesNote
            + capNote;
    }

    /// <summary>
    /// Every keystroke recomputes the full plan, because there is no delay or batching between
    /// input and estimate.
    /// </summary>
    internal void Input_TextChanged(object sender, TextChangedEventArgs e) => UpdateEstimate();
    internal void RotationMode_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateEstimate();
    internal void PackingMode_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateEstimate();
    internal void UseSelection_Checked(object sender, RoutedEventArgs e) => UpdateEstimate();
    internal void UseSelection_Unchecked(object sender, RoutedEventArgs e) => UpdateEstimate();
    internal void GuideFrame_Checked(object sender, RoutedEventArgs e) => UpdateEstimate();
    internal void GuideFrame_Unchecked(object sender, RoutedEventArgs e) => UpdateEstimate();

    internal void UseMachineArea_Click(object sender, RoutedEventArgs e)
    {
        areaXBox.Text = Loc.T("0");
        areaYBox.Text = Loc.T("0");
        areaWidthBox.Text = Fmt(machineWidth);
        areaHeightBox.Text = Fmt(machineHeight);
        UpdateEstimate();
    }

    internal void UseSourceArea_Click(object sender, RoutedEventArgs e)
    {
        if (selectedAreaBounds.HasValue)
        {
            areaXBox.Text = Fmt(selectedAreaBounds.Value.Left);
            areaYBox.Text = Fmt(selectedAreaBounds.Value.Top);
            areaWidthBox.Text = Fmt(selectedAreaBounds.Value.Width);
            areaHeightBox.Text = Fmt(selectedAreaBounds.Value.Height);
        }
        else
        {
            // Example: source bounds from (5,20) to (55,60) on a 300×200 machine give
            // X=max(0,-5)=0, Y=10, width=min(300,65)-0=65 and height=min(200,70)-10=60. The
            // padding is clipped at the machine edges.
            double padding = 10;
            areaXBox.Text = Fmt(Math.Max(0, sourceBounds.Left - padding));
            areaYBox.Text = Fmt(Math.Max(0, sourceBounds.Top - padding));
            // The width is measured from the clipped left edge, so the box stays inside the
            // machine even when the padding would spill past 0.
            areaWidthBox.Text = Fmt(Math.Min(machineWidth, sourceBounds.Right + padding) - Math.Max(0, sourceBounds.Left - padding));
            areaHeightBox.Text = Fmt(Math.Min(machineHeight, sourceBounds.Bottom + padding) - Math.Max(0, sourceBounds.Top - padding));
        }

        UpdateEstimate();
    }

    internal void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (!owner.TryReadProductionFillRequest(
                areaXBox.Text,
                areaYBox.Text,
                areaWidthBox.Text,
                areaHeightBox.Text,
                marginBox.Text,
                gapXBox.Text,
                gapYBox.Text,
                GetSelectedProductionFillRotationMode(rotationModeCombo),
                GetSelectedProductionFillPackingMode(packingModeCombo),
                useSelectionAsFirstSlotBox.IsChecked == true,
                createGuideFrameBox.IsChecked == true,
                out ProductionFillRequest request,
                out string readError))
        {
            LocalizedMessageBox.Show(dialog, readError, "Produzione in serie", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!TryValidateProductionFillRequest(request, machineWidth, machineHeight, out string validationError))
        {
            LocalizedMessageBox.Show(dialog, validationError, "Produzione in serie", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Unlike the estimate, OK also rejects a plan that builds but has no cells. An empty
        // planError is replaced by a generic message.
        if (!owner.TryBuildProductionFillPlan(request, sourceBounds, compactNestingSupported, out ProductionFillPlan plan, out string planError) || plan.Cells.Count == 0)
        {
            LocalizedMessageBox.Show(dialog, string.IsNullOrWhiteSpace(planError) ? "Nessun pezzo entra nell'area scelta." : planError, "Produzione in serie", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The result is assigned before DialogResult, because setting DialogResult on a modal WPF
        // window closes it and the caller reads result after ShowDialog returns.
        result = request;
        dialog.DialogResult = true;
    }
}

/// <summary>
/// Holds the arguments for WriteRecoverySnapshotCore so the write can be run later by calling Write
/// with no parameters. Write returns whatever string that method returns.
/// </summary>
private sealed class RecoverySnapshotWriter
{
    public MainWindow owner;
    public string sessionDirectory;
    public RecoveryEnvelope envelope;
    /// <summary>
    /// Passed through unchanged. The writer does not check it against any current value.
    /// </summary>
    public long capturedEpoch;

    internal string Write()
    {
        return owner.WriteRecoverySnapshotCore(sessionDirectory, envelope, capturedEpoch);
    }
}

}
