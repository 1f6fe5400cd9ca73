/*
 * Handlers for the assembly-check dialog's buttons, combo box and lifecycle events, working on the
 * owner window's shared assembly-guide state. Each handler that changes the guide state calls
 * owner.SaveStateForUndo first, so one undo step restores what it changed. Pair handlers then
 * update the stored pair settings and keep the dialog's confirmedPairs and excludedPairs sets in
 * step with them. Most handlers finish by calling RunDialogAssemblyCheck, which rebuilds the
 * result rows that the preview and highlight handlers read. Closing the dialog detaches its canvas
 * click handler and clears the highlights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Mitania.Localization;

namespace Mitania
{
    public partial class MainWindow
    {
        // A comma or a dot is accepted as the decimal separator; NaN and infinity are refused.
        private bool TryParseAssemblyCheckNumber(string text, out double value)
        {
            // A null input is treated as empty, which fails to parse. For example, " 3,5 " is
            // trimmed and becomes "3.5", which gives 3.5. Text that uses both separators, such as
            // "1.234,5", becomes "1.234.5" and fails to parse.
            return double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
        }

        private sealed partial class AssemblyCheckDialogState
        {
            /// <summary>
            /// Thickness must be strictly positive, while a tolerance of zero is accepted. Either
            /// failure shows a warning and returns before RunDialogAssemblyCheck runs.
            /// </summary>
            internal void VerifyAssemblyButton_Click(object sender, System.Windows.RoutedEventArgs e) { if (!owner.TryParseAssemblyCheckNumber(thicknessBox.Text, out double thicknessMm) || thicknessMm <= 0) { Mitania.Localization.LocalizedMessageBox.Show(dialog, "Inserisci uno spessore materiale valido.", "Verifica montaggio", MessageBoxButton.OK, MessageBoxImage.Warning); return; } if (!owner.TryParseAssemblyCheckNumber(toleranceBox.Text, out double toleranceMm) || toleranceMm < 0) { Mitania.Localization.LocalizedMessageBox.Show(dialog, "Inserisci una tolleranza valida.", "Verifica montaggio", MessageBoxButton.OK, MessageBoxImage.Warning); return; } RunDialogAssemblyCheck(); }
            /// <summary>
            /// Selection changes are ignored while updatingBasePanelChoices is set, and also when
            /// the chosen Tag equals the current BaseItemId, so reselecting the same panel records
            /// no undo step. A null or blank Tag means automatic choice of the base panel, and the
            /// status message says so. This handler updates only the stored base id and does not
            /// rerun the check.
            /// </summary>
            internal void BasePanelComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { if (updatingBasePanelChoices || basePanelComboBox.SelectedItem is not ComboBoxItem selected) return; string newBaseId = selected.Tag as string; if (string.Equals(newBaseId, owner._assemblyGuideState.BaseItemId, StringComparison.Ordinal)) return; owner.SaveStateForUndo("OpenAssemblyCheckDialog"); owner._assemblyGuideState.BaseItemId = newBaseId; owner.UpdateStatus(string.IsNullOrWhiteSpace(newBaseId) ? "Montaggio 3D: scelta automatica del pannello base." : $"Montaggio 3D: pannello base impostato su {selected.Content}."); }
            /// <summary>
            /// The angle range is inclusive, so -180 and 180 are both accepted and 180.5 is
            /// refused. Each panel is taken from the first entry of its group and falls back to the
            /// single Feature or Match item. Confirming always clears Excluded, and the local sets
            /// are changed in the same way so they agree with the stored setting. For example,
            /// angle "90" with the flip box checked stores MountAngleDegrees 90 and FlipSecondPanel
            /// true, and the check runs again before the status line is shown.
            /// </summary>
            internal void ConfirmSelectedPairButton_Click(object sender, System.Windows.RoutedEventArgs e) { if (selectedPairRow?.PairKey == null) return; if (!owner.TryParseAssemblyCheckNumber(pairAngleBox.Text, out double angle) || angle < -180 || angle > 180) { Mitania.Localization.LocalizedMessageBox.Show(dialog, "Inserisci un angolo compreso tra -180° e 180°.", "Montaggio guidato", MessageBoxButton.OK, MessageBoxImage.Warning); return; } WorkspaceItem firstItem = (selectedPairRow.FeatureGroup?.FirstOrDefault())?.Item ?? selectedPairRow.Feature?.Item; WorkspaceItem secondItem = (selectedPairRow.MatchGroup?.FirstOrDefault())?.Item ?? selectedPairRow.Match?.Item; owner.SaveStateForUndo("OpenAssemblyCheckDialog"); AssemblyGuidePairSetting pair = owner.GetOrCreateAssemblyGuidePairSetting(selectedPairRow.PairKey, firstItem, secondItem); pair.Confirmed = true; pair.Excluded = false; pair.MountAngleDegrees = angle; pair.FlipSecondPanel = flipSecondPanelCheckBox.IsChecked == true; confirmedPairs.Add(pair.PairKey); excludedPairs.Remove(pair.PairKey); RunDialogAssemblyCheck(); owner.UpdateStatus(Loc.F("Status.036", $"Coppia di montaggio confermata: angolo {Fmt(angle)}°{(pair.FlipSecondPanel ? ", secondo pannello capovolto" : string.Empty)}.")); }
            /// <summary>
            /// Only the Confirmed and Excluded flags change here, so any angle and flip already
            /// stored for the pair are kept. This handler is the mirror image of confirming: the
            /// key moves from confirmedPairs to excludedPairs.
            /// </summary>
            internal void ExcludeSelectedPairButton_Click(object sender, System.Windows.RoutedEventArgs e) { if (selectedPairRow?.PairKey == null) return; WorkspaceItem firstItem = (selectedPairRow.FeatureGroup?.FirstOrDefault())?.Item ?? selectedPairRow.Feature?.Item; WorkspaceItem secondItem = (selectedPairRow.MatchGroup?.FirstOrDefault())?.Item ?? selectedPairRow.Match?.Item; owner.SaveStateForUndo("OpenAssemblyCheckDialog"); AssemblyGuidePairSetting pair = owner.GetOrCreateAssemblyGuidePairSetting(selectedPairRow.PairKey, firstItem, secondItem); pair.Confirmed = false; pair.Excluded = true; confirmedPairs.Remove(pair.PairKey); excludedPairs.Add(pair.PairKey); RunDialogAssemblyCheck(); owner.UpdateStatus("Coppia esclusa dal montaggio automatico."); }
            /// <summary>
            /// Unlike exclude, this removes the stored setting for the key entirely, comparing keys
            /// with ordinal equality. The angle and flip are dropped along with the flags, and the
            /// pair goes back to automatic recognition on the next check.
            /// </summary>
            internal void ResetSelectedPairButton_Click(object sender, System.Windows.RoutedEventArgs e) { if (selectedPairRow?.PairKey == null) return; owner.SaveStateForUndo("OpenAssemblyCheckDialog"); owner._assemblyGuideState.Pairs.RemoveAll(pair => string.Equals(pair.PairKey, selectedPairRow.PairKey, StringComparison.Ordinal)); confirmedPairs.Remove(selectedPairRow.PairKey); excludedPairs.Remove(selectedPairRow.PairKey); RunDialogAssemblyCheck(); owner.UpdateStatus("Coppia restituita al riconoscimento automatico."); }
            /// <summary>
            /// selectedPairRow is dereferenced without a null check, so callers must make sure a
            /// row is selected before calling this.
            /// </summary>
            internal bool IsSelectedPair(AssemblyGuidePairSetting pair) { return string.Equals(pair.PairKey, selectedPairRow.PairKey, StringComparison.Ordinal); }
            /// <summary>
            /// An unparsable thickness falls back to 4.0 and is clamped to at least 0.1. RunDialogAssemblyCheck runs
            /// only when no rows are cached yet, and the preview gets a copy of the list.
            /// </summary>
            internal void OpenPreview3DButton_Click(object sender, System.Windows.RoutedEventArgs e) { double thicknessMm = owner.ParseAssemblyCheckTextBoxOrDefault(thicknessBox, 4.0); if (owner._assemblyCheckLastHighlightRows.Count == 0) RunDialogAssemblyCheck(); owner.OpenAssemblyPreview3D(onlySelectedCheckBox.IsChecked == true, Math.Max(0.1, thicknessMm), owner._assemblyCheckLastHighlightRows.ToList()); }
            /// <summary>
            /// This toggles the mode. Turning it off restores the last highlights. Turning it on
            /// first calls RunDialogAssemblyCheck if no edge sequences exist yet.
            /// </summary>
            internal void CanvasPairButton_Click(object sender, System.Windows.RoutedEventArgs e) { if (canvasPairMode) { SetCanvasPairMode(enabled: false); owner.HighlightAssemblyCheckRows(owner._assemblyCheckLastHighlightRows); return; } if (owner._assemblyCheckLastEdgeSequences.Count == 0) RunDialogAssemblyCheck(); SetCanvasPairMode(enabled: true); }
            internal void ClearHighlightsButton_Click(object sender, System.Windows.RoutedEventArgs e) { owner.ClearAssemblyCheckHighlights(); }
            /// <summary>
            /// The thickness and tolerance are read before ClearAssemblyGuideState and written back
            /// afterwards, so only the pairing choices and the base panel are reset. The base-panel
            /// list is rebuilt before the check runs again, so the check starts from the cleared
            /// choice.
            /// </summary>
            internal void ResetAssemblyButton_Click(object sender, System.Windows.RoutedEventArgs e) { if (Mitania.Localization.LocalizedMessageBox.Show(dialog, "Vuoi cancellare pannello base, coppie confermate, esclusioni, angoli e capovolgimenti salvati? La geometria non verrà modificata.", "Azzera montaggio guidato", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return; owner.SaveStateForUndo("OpenAssemblyCheckDialog"); double thickness = owner._assemblyGuideState.MaterialThicknessMm; double tolerance = owner._assemblyGuideState.DetectionToleranceMm; owner.ClearAssemblyGuideState(); owner._assemblyGuideState.MaterialThicknessMm = thickness; owner._assemblyGuideState.DetectionToleranceMm = tolerance; confirmedPairs.Clear(); excludedPairs.Clear(); UpdateBasePanelChoices(); RunDialogAssemblyCheck(); owner.UpdateStatus("Montaggio guidato azzerato. Geometria lasciata intatta."); }
            /// <summary>
            /// Both checking and unchecking the box rebuild the base-panel choices and then rerun
            /// the check, in that order.
            /// </summary>
            internal void OnlySelectedCheckBox_Checked(object sender, System.Windows.RoutedEventArgs e) { UpdateBasePanelChoices(); RunDialogAssemblyCheck(); }
            internal void OnlySelectedCheckBox_Unchecked(object sender, System.Windows.RoutedEventArgs e) { UpdateBasePanelChoices(); RunDialogAssemblyCheck(); }
            /// <summary>
            /// Closing raises the dialog's Closed event, which AssemblyDialog_Closed handles.
            /// </summary>
            internal void CloseAssemblyDialogButton_Click(object sender, System.Windows.RoutedEventArgs e) { dialog.Close(); }
            /// <summary>
            /// The handler is removed from the owner's canvas, which outlives the dialog, so later
            /// canvas clicks no longer reach this state object.
            /// </summary>
            internal void AssemblyDialog_Closed(object sender, System.EventArgs e) { owner.WorkspaceCanvas.PreviewMouseLeftButtonDown -= canvasPairClickHandler; owner.ClearAssemblyCheckHighlights(); }
            /// <summary>
            /// On first display the base-panel list is filled before the first check runs.
            /// </summary>
            internal void AssemblyDialog_Loaded(object sender, System.Windows.RoutedEventArgs e) { UpdateBasePanelChoices(); RunDialogAssemblyCheck(); }
        }
    }
}
