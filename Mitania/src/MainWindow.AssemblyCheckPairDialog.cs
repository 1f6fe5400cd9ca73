/*
 * Drives the assembly-check dialog: AssemblyCheckDialogState holds the dialog's controls and its
 * working state, and its methods read the thickness and tolerance boxes, run the check, fill the
 * report list and keep the pair editor in step with the selected row. A "correct a connection"
 * mode turns two clicks on the workspace canvas into a confirmed pair of edges. The first click
 * stores an edge, and the second validates it and writes a pair setting. It then adds the key to
 * confirmedPairs, reruns the check and leaves the mode. Each change to the owner's assembly state
 * is preceded by SaveStateForUndo, so it can be undone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WpfPoint = System.Windows.Point;

namespace Mitania;

public partial class MainWindow
{
    // Either decimal separator is accepted; empty or unreadable text gives the fallback.
    private double ParseAssemblyCheckTextBoxOrDefault(TextBox box, double fallback) =>
        double.TryParse(box.Text?.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value) && double.IsFinite(value)
            ? value
            : fallback;

    private sealed partial class AssemblyCheckDialogState
    {
        /// <summary>
        /// Control references and the shared pair sets, assigned after construction; the null!
        /// initialisers mean every method assumes they were set before it is called.
        /// </summary>
        public MainWindow owner = null!;
        /// <summary>
        /// True only while UpdateBasePanelChoices rebuilds the combo box; the finally block resets
        /// it even when rebuilding throws.
        /// </summary>
        public bool updatingBasePanelChoices;
        public ComboBox basePanelComboBox = null!;
        public Brush primaryTextBrush = null!;
        public Brush secondaryPanelBrush = null!;
        public CheckBox onlySelectedCheckBox = null!;
        /// <summary>
        /// Either null or a row whose PairKey is non-null, as enforced by
        /// UpdatePairEditorSelection.
        /// </summary>
        public AssemblyCheckRow? selectedPairRow;
        public TextBox pairAngleBox = null!;
        public CheckBox flipSecondPanelCheckBox = null!;
        public Button confirmSelectedPairButton = null!;
        public Button excludeSelectedPairButton = null!;
        public Button resetSelectedPairButton = null!;
        public TextBlock pairEditorTitle = null!;
        public ListBox reportListBox = null!;
        public TextBox thicknessBox = null!;
        public TextBox toleranceBox = null!;
        /// <summary>
        /// Pair keys handed to RunAssemblyCheck on every run; a canvas-created pair is added to
        /// confirmedPairs and removed from excludedPairs, so the two sets never both hold that key.
        /// </summary>
        public HashSet<string> confirmedPairs = null!;
        public HashSet<string> excludedPairs = null!;
        public TextBlock summaryText = null!;
        public TextBlock simpleHintText = null!;
        public Button canvasPairButton = null!;
        /// <summary>
        /// Canvas pair mode state: the first clicked edge and whether it was a manual edge are kept
        /// until the second click or until SetCanvasPairMode clears them.
        /// </summary>
        public bool canvasPairMode;
        public AssemblyCheckEdgeSequence? canvasFirstSequence;
        public bool canvasFirstSequenceIsManual;
        public Window dialog = null!;
        public MouseButtonEventHandler? canvasPairClickHandler;
        public Predicate<AssemblyGuidePairSetting>? samePair;

        /// <summary>
        /// Looks the key up through the owner window's resources; a missing key or a resource that
        /// is not a Brush both yield the fallback.
        /// </summary>
        internal Brush GetDialogBrush(string key, Brush fallback)
        {
            return owner.TryFindResource(key) as Brush ?? fallback;
        }

        internal Style? GetDialogStyle(string key)
        {
            return owner.TryFindResource(key) as Style;
        }

        /// <summary>
        /// Rebuilds the base panel list as one automatic entry followed by one entry per candidate
        /// panel, then reselects the entry whose Id matches the stored base item.
        /// </summary>
        internal void UpdateBasePanelChoices()
        {
            updatingBasePanelChoices = true;
            try
            {
                basePanelComboBox.Items.Clear();

                // The automatic entry is told apart from the others by its null Tag; candidate
                // entries carry the item Id.
                var automaticItem = new ComboBoxItem
                {
                    Content = Loc.T("Automatico (suggerito)"),
                    Tag = null,
                    Foreground = primaryTextBrush,
                    Background = secondaryPanelBrush,
                    Padding = new Thickness(7, 4, 7, 4)
                };
                basePanelComboBox.Items.Add(automaticItem);

                // The candidate list follows the "only selected" checkbox, keeps only items
                // accepted as panels and drops duplicate references.
                var candidates = owner.GetAssemblyCheckSourceItems(onlySelectedCheckBox.IsChecked == true)
                    .Where(owner.IsAssemblyCheckPanelCandidate)
                    .Distinct()
                    .ToList();

                ComboBoxItem? selectedCustomItem = null;
                foreach (WorkspaceItem candidate in candidates)
                {
                    string name = string.IsNullOrWhiteSpace(candidate.Name)
                        ? Loc.T(candidate.KindLabel)
                        : candidate.Name;

                    var item = new ComboBoxItem
                    {
                        Content = $"{name} · {Fmt(candidate.Width)} × {Fmt(candidate.Height)} mm",
                        Tag = candidate.Id,
                        Foreground = primaryTextBrush,
                        Background = secondaryPanelBrush,
                        Padding = new Thickness(7, 4, 7, 4)
                    };

                    basePanelComboBox.Items.Add(item);

                    // Ordinal Id comparison; if several entries matched, the last one would be
                    // selected.
                    if (string.Equals(candidate.Id, owner._assemblyGuideState.BaseItemId, StringComparison.Ordinal))
                    {
                        selectedCustomItem = item;
                    }
                }

                // With no stored base item, or one no longer among the candidates, the automatic
                // entry is selected.
                basePanelComboBox.SelectedItem = selectedCustomItem ?? automaticItem;
            }
            finally
            {
                updatingBasePanelChoices = false;
            }
        }

        /// <summary>
        /// Clamps thickness to at least 0.1 and tolerance to at least 0, e.g. thickness 0 becomes
        /// 0.1 and tolerance -2 becomes 0. It then writes them only if either differs from the
        /// stored value by more than 0.0001, so an unchanged rerun creates no undo step.
        /// </summary>
        internal void ApplyAssemblyCheckInputs(double thickness, double tolerance)
        {
            thickness = Math.Max(0.1, thickness);
            tolerance = Math.Max(0, tolerance);

            bool changed =
                Math.Abs(owner._assemblyGuideState.MaterialThicknessMm - thickness) > 0.0001 ||
                Math.Abs(owner._assemblyGuideState.DetectionToleranceMm - tolerance) > 0.0001;

            if (!changed)
            {
                return;
            }

            owner.SaveStateForUndo("OpenAssemblyCheckDialog");
            owner._assemblyGuideState.MaterialThicknessMm = thickness;
            owner._assemblyGuideState.DetectionToleranceMm = tolerance;
        }

        /// <summary>
        /// Enables the five editor controls only for a row that has a pair key. Without one it
        /// shows the placeholder title, 90 and unflipped.
        /// </summary>
        internal void UpdatePairEditorSelection(AssemblyCheckRow? row)
        {
            selectedPairRow = row?.PairKey != null ? row : null;
            bool hasSelection = selectedPairRow != null;

            pairAngleBox.IsEnabled = hasSelection;
            flipSecondPanelCheckBox.IsEnabled = hasSelection;
            confirmSelectedPairButton.IsEnabled = hasSelection;
            excludeSelectedPairButton.IsEnabled = hasSelection;
            resetSelectedPairButton.IsEnabled = hasSelection;

            if (!hasSelection)
            {
                pairEditorTitle.Text = Loc.T("Seleziona una coppia dall'elenco");
                pairAngleBox.Text = Loc.T("90");
                flipSecondPanelCheckBox.IsChecked = false;
                return;
            }

            // A pair with no stored setting shows the defaults of 90 degrees and not flipped.
            AssemblyGuidePairSetting? setting = owner.FindAssemblyGuidePairSetting(selectedPairRow!.PairKey);
            pairEditorTitle.Text = selectedPairRow.Title;
            pairAngleBox.Text = Fmt(setting?.MountAngleDegrees ?? 90.0);
            flipSecondPanelCheckBox.IsChecked = setting?.FlipSecondPanel ?? false;
        }

        /// <summary>
        /// A null selection only disables the editor; existing highlights are left as they were.
        /// </summary>
        internal void ReportListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            AssemblyCheckRow? row = reportListBox.SelectedItem as AssemblyCheckRow;
            UpdatePairEditorSelection(row);

            if (row != null)
            {
                owner.ClearAssemblyCheckHighlights();
                owner.HighlightAssemblyCheckRow(row);
            }
        }

        /// <summary>
        /// Parses the boxes, with 4.0 for thickness and 0.0 for tolerance when unreadable, stores
        /// the clamped values, runs the check and rewrites the summary and hint texts from the
        /// report.
        /// </summary>
        internal void RunDialogAssemblyCheck()
        {
            double currentThickness = owner.ParseAssemblyCheckTextBoxOrDefault(thicknessBox, 4.0);
            double currentTolerance = owner.ParseAssemblyCheckTextBoxOrDefault(toleranceBox, 0.0);
            ApplyAssemblyCheckInputs(currentThickness, currentTolerance);

            List<AssemblyCheckRow> report = owner.RunAssemblyCheck(
                currentThickness,
                currentTolerance,
                onlySelectedCheckBox.IsChecked == true,
                confirmedPairs,
                excludedPairs,
                out string summary);

            reportListBox.ItemsSource = report;

            // A row with PairNumber above 0 counts as a found connection; a non-Ok row with
            // PairNumber 0 needs attention. Example: rows with PairNumber 1, 2 and a warning row
            // with 0 give 2 found and 1 to check.
            int foundConnectionCount = report.Count(row => row.PairNumber > 0);
            int attentionCount = report.Count(row => row.State != AssemblyCheckState.Ok && row.PairNumber == 0);
            summaryText.Text = foundConnectionCount == 0
                ? "Non ho ancora trovato collegamenti sicuri. Puoi indicarmene uno con due clic."
                : attentionCount == 0
                    ? $"Montaggio pronto: {foundConnectionCount} collegamenti trovati."
                    : Loc.F("Dynamic.076", $"Montaggio creato: {foundConnectionCount} collegamenti trovati, {attentionCount} elementi da controllare.");
            simpleHintText.Text = attentionCount == 0 && foundConnectionCount > 0
                ? "Apri il risultato 3D. Se qualcosa è girato o collegato male, usa Correggi un collegamento."
                : "Premi Correggi un collegamento, poi clicca un bordo sul primo pezzo e uno sul secondo.";

            // Canvas correction needs two panels, so the button is enabled only with at least two
            // candidates.
            canvasPairButton.IsEnabled = owner.GetAssemblyCheckSourceItems(onlySelectedCheckBox.IsChecked == true)
                .Count(owner.IsAssemblyCheckPanelCandidate) >= 2;

            // The list's ItemsSource was just replaced, so the editor is cleared; the highlights
            // from the last run are then reapplied.
            UpdatePairEditorSelection(null);
            owner.HighlightAssemblyCheckRows(owner._assemblyCheckLastHighlightRows);
        }

        /// <summary>
        /// Entering or leaving the mode always discards a half-made pair, so a cancelled correction
        /// never carries its first edge into the next one.
        /// </summary>
        internal void SetCanvasPairMode(bool enabled)
        {
            canvasPairMode = enabled;
            canvasFirstSequence = null;
            canvasFirstSequenceIsManual = false;
            canvasPairButton.Content = enabled ? Loc.K("Assembly.CancelCorrection") : Loc.K("Assembly.FixConnection");
            owner.UpdateStatus(enabled
                ? "Clicca il bordo del primo pezzo, poi il bordo del secondo pezzo."
                : "Correzione terminata.");
        }

        /// <summary>
        /// Active only in pair mode; otherwise the click reaches the canvas untouched. In pair mode
        /// every path marks the click handled.
        /// </summary>
        internal void WorkspaceCanvas_PreviewMouseLeftButtonDown(object? clickSender, MouseButtonEventArgs clickArgs)
        {
            if (!canvasPairMode)
            {
                return;
            }

            WpfPoint worldPoint = clickArgs.GetPosition(owner.WorkspaceCanvas);
            List<WorkspaceItem> sourceItems = owner.GetAssemblyCheckSourceItems(
                onlySelectedCheckBox.IsChecked == true);

            // Looks for an edge within 18.0 of the click among the last run's edge sequences and
            // the source items, using the thickness currently typed in the box.
            AssemblyCheckEdgeSequence? sequence = owner.FindAssemblyGuideSequenceAtPoint(
                owner._assemblyCheckLastEdgeSequences,
                sourceItems,
                worldPoint,
                18.0,
                owner.ParseAssemblyCheckTextBoxOrDefault(thicknessBox, 4.0),
                out bool clickedSequenceIsManual);

            if (sequence == null)
            {
                owner.UpdateStatus("Nessun bordo di pannello sotto il puntatore. Clicca vicino al contorno di un pezzo chiuso.");
                clickArgs.Handled = true;
                return;
            }

            // First click: remember the edge and highlight it alone as a warning row so the user
            // sees what was picked.
            if (canvasFirstSequence == null)
            {
                canvasFirstSequence = sequence;
                canvasFirstSequenceIsManual = clickedSequenceIsManual;
                owner.ClearAssemblyCheckHighlights();
                owner.HighlightAssemblyCheckRow(CreateAssemblyCheckSequenceHighlightRow(sequence, AssemblyCheckState.Warning, 0));
                owner.UpdateStatus(Loc.F("Status.034", $"Primo lato scelto: {sequence.Label}. Ora clicca il lato da accoppiare."));
                clickArgs.Handled = true;
                return;
            }

            // The same edge can come back as a different object, so a match on the stable key is
            // also rejected.
            if (ReferenceEquals(canvasFirstSequence, sequence) ||
                string.Equals(GetAssemblyCheckSequenceStableKey(canvasFirstSequence), GetAssemblyCheckSequenceStableKey(sequence), StringComparison.Ordinal))
            {
                owner.UpdateStatus("Hai cliccato lo stesso lato. Sorpresa: un lato non si accoppia con se stesso.");
                clickArgs.Handled = true;
                return;
            }

            if (ReferenceEquals(canvasFirstSequence.OwnerItem, sequence.OwnerItem))
            {
                owner.UpdateStatus("I due bordi appartengono allo stesso pannello. Scegli un bordo su un altro pezzo.");
                clickArgs.Handled = true;
                return;
            }

            // The key is derived from both edges; the undo snapshot is taken before the setting is
            // created or changed.
            string pairKey = GetAssemblyCheckPairKey(canvasFirstSequence, sequence);
            owner.SaveStateForUndo("OpenAssemblyCheckDialog");

            AssemblyGuidePairSetting setting = owner.GetOrCreateAssemblyGuidePairSetting(
                pairKey,
                canvasFirstSequence.OwnerItem,
                sequence.OwnerItem);

            setting.Confirmed = true;
            setting.Excluded = false;
            // Any earlier angle for this pair is reset to 90 degrees when it is re-picked on the
            // canvas.
            setting.MountAngleDegrees = 90.0;
            setting.FirstEdgeIsManual = canvasFirstSequenceIsManual;
            setting.SecondEdgeIsManual = clickedSequenceIsManual;

            // Manual edges are stored relative to their panel's position: a feature starting at
            // (120, 50) on an item at (100, 40) gives a local start of (20, 10).
            if (canvasFirstSequenceIsManual)
            {
                AssemblyCheckFeature? firstManualFeature = canvasFirstSequence.Features.FirstOrDefault();
                if (firstManualFeature != null)
                {
                    setting.FirstStartLocal = firstManualFeature.Start - new Vector(
                        canvasFirstSequence.OwnerItem.X,
                        canvasFirstSequence.OwnerItem.Y);

                    setting.FirstEndLocal = firstManualFeature.End - new Vector(
                        canvasFirstSequence.OwnerItem.X,
                        canvasFirstSequence.OwnerItem.Y);
                }
            }

            if (clickedSequenceIsManual)
            {
                AssemblyCheckFeature? secondManualFeature = sequence.Features.FirstOrDefault();
                if (secondManualFeature != null)
                {
                    setting.SecondStartLocal = secondManualFeature.Start - new Vector(
                        sequence.OwnerItem.X,
                        sequence.OwnerItem.Y);

                    setting.SecondEndLocal = secondManualFeature.End - new Vector(
                        sequence.OwnerItem.X,
                        sequence.OwnerItem.Y);
                }
            }

            confirmedPairs.Add(pairKey);
            excludedPairs.Remove(pairKey);

            // The label is read before the first edge is cleared, for the final status message.
            string firstLabel = canvasFirstSequence.Label;
            canvasFirstSequence = null;
            canvasFirstSequenceIsManual = false;

            // The check is rerun before leaving the mode. SetCanvasPairMode sets its own status,
            // so the success status is set after it and is the one left shown.
            RunDialogAssemblyCheck();
            SetCanvasPairMode(false);
            owner.HighlightAssemblyCheckRows(owner._assemblyCheckLastHighlightRows);
            owner.UpdateStatus(Loc.F("Status.035", $"Collegamento creato: {firstLabel} ↔ {sequence.Label}. Apri il montaggio 3D per controllarlo."));
            clickArgs.Handled = true;
        }
    }
}
