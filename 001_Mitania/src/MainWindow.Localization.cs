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
        private sealed partial class afc
        {
            /// <summary>
            /// Thickness must be strictly positive, while a tolerance of zero is accepted. Either
            /// failure shows a warning and returns before lba runs.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lbd(object sender, System.Windows.RoutedEventArgs e) { if (!las.TryParseAssemblyCheckNumber(thicknessBox.Text, out double thicknessMm) || thicknessMm <= 0) { Mitania.Localization.LocalizedMessageBox.Show(dialog, "Inserisci uno spessore materiale valido.", "Verifica montaggio", MessageBoxButton.OK, MessageBoxImage.Warning); return; } if (!las.TryParseAssemblyCheckNumber(toleranceBox.Text, out double toleranceMm) || toleranceMm < 0) { Mitania.Localization.LocalizedMessageBox.Show(dialog, "Inserisci una tolleranza valida.", "Verifica montaggio", MessageBoxButton.OK, MessageBoxImage.Warning); return; } lba(); }
            /// <summary>
            /// Nothing happens while updatingBasePanelChoices is set. Re-selecting the current base
            /// id (ordinal compare) also does nothing, so no extra undo entry is recorded. A blank
            /// Tag means automatic base selection.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lbe(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { if (updatingBasePanelChoices || basePanelComboBox.SelectedItem is not ComboBoxItem selected) return; string newBaseId = selected.Tag as string; if (string.Equals(newBaseId, las._assemblyGuideState.BaseItemId, StringComparison.Ordinal)) return; las.SaveStateForUndo("OpenAssemblyCheckDialog"); las._assemblyGuideState.BaseItemId = newBaseId; las.UpdateStatus(string.IsNullOrWhiteSpace(newBaseId) ? "Montaggio 3D: scelta automatica del pannello base." : $"Montaggio 3D: pannello base impostato su {selected.Content}."); }
            /// <summary>
            /// Undo is recorded before the stored pair is changed. Confirming clears Excluded, and
            /// the two local key sets are kept in step with the stored flags. The angle range is
            /// inclusive, so both -180 and 180 are accepted. Each panel comes from the first entry
            /// of its group, or from the single Feature or Match when there is no group.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lbf(object sender, System.Windows.RoutedEventArgs e) { if (selectedPairRow?.PairKey == null) return; if (!las.TryParseAssemblyCheckNumber(pairAngleBox.Text, out double angle) || angle < -180 || angle > 180) { Mitania.Localization.LocalizedMessageBox.Show(dialog, "Inserisci un angolo compreso tra -180° e 180°.", "Montaggio guidato", MessageBoxButton.OK, MessageBoxImage.Warning); return; } WorkspaceItem firstItem = (selectedPairRow.FeatureGroup?.FirstOrDefault())?.Item ?? selectedPairRow.Feature?.Item; WorkspaceItem secondItem = (selectedPairRow.MatchGroup?.FirstOrDefault())?.Item ?? selectedPairRow.Match?.Item; las.SaveStateForUndo("OpenAssemblyCheckDialog"); AssemblyGuidePairSetting pair = las.GetOrCreateAssemblyGuidePairSetting(selectedPairRow.PairKey, firstItem, secondItem); pair.Confirmed = true; pair.Excluded = false; pair.MountAngleDegrees = angle; pair.FlipSecondPanel = flipSecondPanelCheckBox.IsChecked == true; confirmedPairs.Add(pair.PairKey); excludedPairs.Remove(pair.PairKey); lba(); las.UpdateStatus(Loc.F("Status.036", $"Coppia di montaggio confermata: angolo {Fmt(angle)}°{(pair.FlipSecondPanel ? ", secondo pannello capovolto" : string.Empty)}.")); }
            /// <summary>
            /// This mirrors confirmation: it records undo, then sets Excluded, clears Confirmed and
            /// moves the key between the local sets.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lbg(object sender, System.Windows.RoutedEventArgs e) { if (selectedPairRow?.PairKey == null) return; WorkspaceItem firstItem = (selectedPairRow.FeatureGroup?.FirstOrDefault())?.Item ?? selectedPairRow.Feature?.Item; WorkspaceItem secondItem = (selectedPairRow.MatchGroup?.FirstOrDefault())?.Item ?? selectedPairRow.Match?.Item; las.SaveStateForUndo("OpenAssemblyCheckDialog"); AssemblyGuidePairSetting pair = las.GetOrCreateAssemblyGuidePairSetting(selectedPairRow.PairKey, firstItem, secondItem); pair.Confirmed = false; pair.Excluded = true; confirmedPairs.Remove(pair.PairKey); excludedPairs.Add(pair.PairKey); lba(); las.UpdateStatus("Coppia esclusa dal montaggio automatico."); }
            /// <summary>
            /// This deletes the stored setting outright rather than marking it excluded, so the
            /// pair is treated like one never touched.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lbh(object sender, System.Windows.RoutedEventArgs e) { if (selectedPairRow?.PairKey == null) return; las.SaveStateForUndo("OpenAssemblyCheckDialog"); las._assemblyGuideState.Pairs.RemoveAll(pair => string.Equals(pair.PairKey, selectedPairRow.PairKey, StringComparison.Ordinal)); confirmedPairs.Remove(selectedPairRow.PairKey); excludedPairs.Remove(selectedPairRow.PairKey); lba(); las.UpdateStatus("Coppia restituita al riconoscimento automatico."); }
            /// <summary>
            /// selectedPairRow is read when the predicate runs, not when it is created.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal bool lbi(AssemblyGuidePairSetting pair) { return string.Equals(pair.PairKey, selectedPairRow.PairKey, StringComparison.Ordinal); }
            /// <summary>
            /// An unparsable thickness falls back to 4.0 and is clamped to at least 0.1. lba runs
            /// only when no rows are cached yet, and the preview gets a copy of the list.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lbj(object sender, System.Windows.RoutedEventArgs e) { double thicknessMm = las.ParseAssemblyCheckTextBoxOrDefault(thicknessBox, 4.0); if (las._assemblyCheckLastHighlightRows.Count == 0) lba(); las.OpenAssemblyPreview3D(onlySelectedCheckBox.IsChecked == true, Math.Max(0.1, thicknessMm), las._assemblyCheckLastHighlightRows.ToList()); }
            /// <summary>
            /// This toggles the mode. Turning it off restores the last highlights. Turning it on
            /// first calls lba if no edge sequences exist yet.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lbk(object sender, System.Windows.RoutedEventArgs e) { if (canvasPairMode) { lbb(enable: false); las.HighlightAssemblyCheckRows(las._assemblyCheckLastHighlightRows); return; } if (las._assemblyCheckLastEdgeSequences.Count == 0) lba(); lbb(enable: true); }
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lbl(object sender, System.Windows.RoutedEventArgs e) { las.ClearAssemblyCheckHighlights(); }
            /// <summary>
            /// Thickness and tolerance are read before ClearAssemblyGuideState and written back
            /// after it, so a reset keeps the material settings. Undo is recorded first, so the
            /// whole reset can be undone.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lbm(object sender, System.Windows.RoutedEventArgs e) { if (Mitania.Localization.LocalizedMessageBox.Show(dialog, "Vuoi cancellare pannello base, coppie confermate, esclusioni, angoli e capovolgimenti salvati? La geometria non verrà modificata.", "Azzera montaggio guidato", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return; las.SaveStateForUndo("OpenAssemblyCheckDialog"); double thickness = las._assemblyGuideState.MaterialThicknessMm; double tolerance = las._assemblyGuideState.DetectionToleranceMm; las.ClearAssemblyGuideState(); las._assemblyGuideState.MaterialThicknessMm = thickness; las._assemblyGuideState.DetectionToleranceMm = tolerance; confirmedPairs.Clear(); excludedPairs.Clear(); law(); lba(); las.UpdateStatus("Montaggio guidato azzerato. Geometria lasciata intatta."); }
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lbn(object sender, System.Windows.RoutedEventArgs e) { law(); lba(); }
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lbo(object sender, System.Windows.RoutedEventArgs e) { law(); lba(); }
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lbp(object sender, System.Windows.RoutedEventArgs e) { dialog.Close(); }
            /// <summary>
            /// The canvas handler is detached here so canvas clicks no longer reach this object
            /// once it has run.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lbq(object sender, System.EventArgs e) { las.WorkspaceCanvas.PreviewMouseLeftButtonDown -= canvasPairClickHandler; las.ClearAssemblyCheckHighlights(); }
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lbr(object sender, System.Windows.RoutedEventArgs e) { law(); lba(); }
        }
    }
}
