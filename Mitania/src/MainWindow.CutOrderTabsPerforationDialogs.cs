/*
 * Backs the window's laser-job dialogs, in four groups: saving custom G-code blocks, a cut-order
 * preview with reordering, per-selection tab or perforation patterns, and global tab and
 * perforation settings. It also estimates how long a job takes. Each dialog state object holds the
 * owning MainWindow and its controls. Its handlers write results into the owner's items, runtime
 * state or preferences, save the configuration to disk and refresh the laser job panel. The time
 * estimator adds planned paths one at a time into a shared LaserJobTimeEstimate. It carries the
 * head position from one path to the next, so paths must be fed in the order they run.
 */
using Microsoft.Win32;
using SkiaSharp;
using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.WebSockets;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Point = System.Windows.Point;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using Button = System.Windows.Controls.Button;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;
using Panel = System.Windows.Controls.Panel;
using StatusBar = System.Windows.Controls.Primitives.StatusBar;
using StatusBarItem = System.Windows.Controls.Primitives.StatusBarItem;
using Mitania.Localization;
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Collections.Generic;
namespace Mitania;
public partial class MainWindow
{
    private sealed partial class CustomGCodeDialogContext
	{
		/// <summary>
		/// Each of the four text boxes is normalized and stored in the UI preferences first. Those
		/// stored values are then copied into the app configuration, so both hold the same
		/// normalized text.
		/// </summary>
		internal void SaveButton_Click(object sender, RoutedEventArgs e)
		{
			owner._uiPreferences.CustomStartGCode = NormalizeCustomGCodeBlockForPreferences(startBox.Text);
			owner._uiPreferences.CustomEndGCode = NormalizeCustomGCodeBlockForPreferences(endBox.Text);
			owner._uiPreferences.CustomLayerStartGCode = NormalizeCustomGCodeBlockForPreferences(layerStartBox.Text);
			owner._uiPreferences.CustomLayerEndGCode = NormalizeCustomGCodeBlockForPreferences(layerEndBox.Text);
			owner._appConfig.Preferences.CustomStartGCode = owner._uiPreferences.CustomStartGCode;
			owner._appConfig.Preferences.CustomEndGCode = owner._uiPreferences.CustomEndGCode;
			owner._appConfig.Preferences.CustomLayerStartGCode = owner._uiPreferences.CustomLayerStartGCode;
			owner._appConfig.Preferences.CustomLayerEndGCode = owner._uiPreferences.CustomLayerEndGCode;
			// Saving comes only after all four app-config fields are updated, so the file never
			// holds a mix of old and new blocks.
			owner.SaveAppConfigurationToDisk();
			owner.AppendMainLaserLog(Loc.K("CAM.CustomGCode.UpdatedLog"));
			dialog.Close();
		}

	}

	/// <summary>
	/// The planned paths in the order the job runs them (BuildOrderedLaserPlan, so a manual cut
	/// order shows as it will be cut), followed by the preflight errors and warnings.
	/// </summary>
	private string BuildCutOrderPreviewText(LaserJobSummary summary, LaserSafetyPreflightReport preflight)
	{
		var text = new System.Text.StringBuilder();
		List<LaserPlannedPath> plan = BuildOrderedLaserPlan(summary.PlannedPaths);
		// The count is taken from the ordered plan, which is the same list the loop below prints.
		text.AppendLine(Loc.F("Ordine di lavorazione: {0} percorsi.", plan.Count));
		for (int i = 0; i < plan.Count; i++)
		{
			LaserPlannedPath path = plan[i];
			// Numbers are written with the invariant culture and right-aligned to four characters.
			// The first path gives "   1. label · item · layer", and open paths get one extra
			// localized suffix.
			text.AppendLine((i + 1).ToString(CultureInfo.InvariantCulture).PadLeft(4) + ". " + GetOperationLabel(path.Operation) + " · " + path.SourceItem.Name + " · " + path.LayerName + (path.IsClosed ? string.Empty : " · " + Loc.T("aperto")));
		}
		// Errors and warnings each get a blank line and a heading, and only when their list is
		// non-empty.
		if (preflight.Errors.Count > 0)
		{
			text.AppendLine().AppendLine(Loc.T("Errori:"));
			foreach (string error in preflight.Errors)
				text.AppendLine("  - " + error);
		}
		if (preflight.Warnings.Count > 0)
		{
			text.AppendLine().AppendLine(Loc.T("Avvisi:"));
			foreach (string warning in preflight.Warnings)
				text.AppendLine("  - " + warning);
		}
		return text.ToString();
	}

	/// <summary>
	/// Holds the state and handlers of the cut-order preview dialog. The list shows orderable items
	/// in their current cut order, and each move writes fresh ManualCutOrderIndex values through
	/// ApplyOrder. All edits made while the dialog is open share one undo snapshot.
	/// </summary>
	private sealed class CutOrderPreviewDialogState
	{
		public MainWindow owner;

		public TextBox reportBox;

		public System.Windows.Controls.ListBox orderList;

		/// <summary>
		/// Becomes true after the first change that saves undo state, so later moves in the same
		/// dialog add no further snapshots.
		/// </summary>
		public bool undoCaptured;

		public Window dialog;

		internal Brush FindBrush(string key, Brush fallback)
		{
			return owner.TryFindResource(key) as Brush ?? fallback;
		}

		internal Style FindStyle(string key)
		{
			return owner.TryFindResource(key) as Style;
		}

		internal List<WorkspaceItem> GetOrderedItems()
		{
			// Items with a manual index of zero or more come first, in ascending index order.
			// Items at -1 sort as int.MaxValue, and ties keep workspace order. Example: A=-1, B=1,
			// C=0 gives C, B, A.
			return owner._workspaceItems.Where(IsOrderableItem).OrderBy((WorkspaceItem item) => item.ManualCutOrderIndex >= 0 ? item.ManualCutOrderIndex : int.MaxValue).ThenBy((WorkspaceItem item) => owner._workspaceItems.IndexOf(item))
				.ToList();
		}

		internal bool IsOrderableItem(WorkspaceItem item)
		{
			// Hidden items and items whose output is disabled are left out of the list, so they
			// cannot be reordered here.
			return owner.IsItemVisible(item) && owner.IsItemOutputEnabled(item);
		}

		internal void RefreshReport()
		{
			LaserJobOptions laserJobOptions = owner.GatherMainLaserJobOptions();
			// Deferred raster paths are included, so the report lists every path the job would
			// contain. The preflight report is then built from this same summary.
			LaserJobSummary summary = owner.BuildLaserJobSummary(includeDeferredRasterPaths: true);
			LaserSafetyPreflightReport preflight = owner.BuildMainLaserSafetyPreflightReport(summary, laserJobOptions);
			reportBox.Text = owner.BuildCutOrderPreviewText(summary, preflight);
			reportBox.ScrollToHome();
		}

		internal void RefreshOrderList(int selectedIndex = -1)
		{
			List<WorkspaceItem> list = GetOrderedItems();
			// Clearing ItemsSource before assigning the new list forces the ListBox to rebuild its
			// rows.
			orderList.ItemsSource = null;
			orderList.ItemsSource = list;
			if (list.Count > 0)
			{
				// A default of -1 clamps to 0, so the first item is selected. An empty list leaves
				// the selection alone.
				orderList.SelectedIndex = Math.Clamp(selectedIndex, 0, list.Count - 1);
			}
		}

		internal void EnsureUndoCaptured()
		{
			// The snapshot is taken before any index is written, so undo goes back to the order as
			// it was when the dialog opened.
			if (!undoCaptured)
			{
				owner.SaveStateForUndo("OpenCutOrderPreview_Click");
				undoCaptured = true;
			}
		}

		internal void ApplyOrder(IReadOnlyList<WorkspaceItem> orderedItems)
		{
			EnsureUndoCaptured();
			// Indexes 0 to n-1 are given in list order, only to the items passed in. Items that
			// cannot be ordered keep whatever index they had.
			for (int i = 0; i < orderedItems.Count; i++)
			{
				orderedItems[i].ManualCutOrderIndex = i;
			}
			owner.RefreshMainLaserJobPanel();
			RefreshReport();
		}

		internal void MoveSelected(int direction)
		{
			if (orderList.ItemsSource is not List<WorkspaceItem> list || orderList.SelectedIndex < 0)
			{
				return;
			}
			int currentIndex = orderList.SelectedIndex;
			// The target is clamped to the list bounds. Moving up from index 0 gives 0, so nothing
			// changes.
			int targetIndex = Math.Clamp(currentIndex + direction, 0, list.Count - 1);
			if (currentIndex != targetIndex)
			{
				WorkspaceItem item = list[currentIndex];
				list.RemoveAt(currentIndex);
				list.Insert(targetIndex, item);
				ApplyOrder(list);
				// The same List instance was changed in place and gives no change notice, so it is
				// detached and reattached to refresh the rows.
				orderList.ItemsSource = null;
				orderList.ItemsSource = list;
				orderList.SelectedIndex = targetIndex;
			}
		}

		internal void MoveSelectedTo(int newIndex)
		{
			if (orderList.ItemsSource is not List<WorkspaceItem> list || orderList.SelectedIndex < 0 || list.Count == 0)
			{
				return;
			}
			int currentIndex = orderList.SelectedIndex;
			// Any requested index is clamped. MoveToBottom passes Count-1, which lands on the last
			// row.
			newIndex = Math.Clamp(newIndex, 0, list.Count - 1);
			if (currentIndex != newIndex)
			{
				WorkspaceItem item = list[currentIndex];
				list.RemoveAt(currentIndex);
				list.Insert(newIndex, item);
				ApplyOrder(list);
				orderList.ItemsSource = null;
				orderList.ItemsSource = list;
				orderList.SelectedIndex = newIndex;
			}
		}

		internal void MoveUp_Click(object sender, RoutedEventArgs e)
		{
			MoveSelected(-1);
		}

		internal void MoveDown_Click(object sender, RoutedEventArgs e)
		{
			MoveSelected(1);
		}

		internal void MoveToTop_Click(object sender, RoutedEventArgs e)
		{
			MoveSelectedTo(0);
		}

		internal void MoveToBottom_Click(object sender, RoutedEventArgs e)
		{
			// MoveToBottom works only while the list is bound. An empty list is stopped by the
			// Count check in MoveSelectedTo.
			if (orderList.ItemsSource is List<WorkspaceItem> list)
			{
				MoveSelectedTo(list.Count - 1);
			}
		}

		internal void ResetOrder_Click(object sender, RoutedEventArgs e)
		{
			EnsureUndoCaptured();
			// Every workspace item is reset, including hidden ones, so with no manual index the
			// order falls back to workspace order.
			foreach (WorkspaceItem item in owner._workspaceItems)
			{
				item.ManualCutOrderIndex = -1;
			}
			owner.RefreshMainLaserJobPanel();
			RefreshOrderList();
			RefreshReport();
		}

		internal void SelectOnCanvas_Click(object sender, RoutedEventArgs e)
		{
			if (orderList.SelectedItem is WorkspaceItem workspaceItem)
			{
				// Selection is changed on the main window's canvas. The dialog list keeps its own
				// selection.
				owner.SelectItem(workspaceItem);
				owner.RefreshSelectionVisuals();
			}
		}

		internal void Refresh_Click(object sender, RoutedEventArgs e)
		{
			// The current selected index is passed on and clamped by RefreshOrderList, so the
			// selection stays near the same position after items change.
			RefreshOrderList(orderList.SelectedIndex);
			RefreshReport();
		}

		internal void Close_Click(object sender, RoutedEventArgs e)
		{
			dialog.Close();
		}

	}

	/// <summary>
	/// Holds the assisted-cut dialog, where either tabs or perforation is written onto each
	/// selected item. Two check boxes act as one exclusive choice that is kept in step by
	/// SetPatternMode. Applying also turns off both global runtime modes.
	/// </summary>
	private sealed class AssistedCutDialogState
	{
		public MainWindow owner;

		public Grid form;

		public CheckBox tabsSwitch;

		public TextBlock tabWidthLabel;

		public TextBox tabWidthBox;

		public TextBlock tabCountLabel;

		public TextBox tabCountBox;

		public TextBlock perfCutLabel;

		public TextBox perfCutBox;

		public TextBlock perfGapLabel;

		public TextBox perfGapBox;

		public Button applyButton;

		/// <summary>
		/// Guard that is true while SetPatternMode sets both check boxes. Those assignments raise
		/// Checked and Unchecked again, and the guard stops the handlers from re-entering.
		/// </summary>
		public bool updatingCutPatternSwitches;

		public CheckBox perforationSwitch;

		public Window dialog;

		public KeyEventHandler dialogKeyDownHandler;

		internal Brush FindBrush(string key, Brush fallback)
		{
			return owner.TryFindResource(key) as Brush ?? fallback;
		}

		internal Style FindStyle(string key)
		{
			return owner.TryFindResource(key) as Style;
		}

		internal void AddFormRow(UIElement label, UIElement editor, int row)
		{
			Grid.SetRow(label, row);
			Grid.SetColumn(label, 0);
			Grid.SetRow(editor, row);
			Grid.SetColumn(editor, 1);
			form.Children.Add(label);
			form.Children.Add(editor);
		}

		internal void UpdatePatternVisibility()
		{
			// Only the tabs switch decides visibility. Tab fields show when it is checked, and
			// perforation fields show otherwise.
			bool tabsEnabled = tabsSwitch.IsChecked == true;
			Visibility tabsVisibility = (tabsEnabled ? Visibility.Visible : Visibility.Collapsed);
			Visibility perforationVisibility = (tabsEnabled ? Visibility.Collapsed : Visibility.Visible);
			tabWidthLabel.Visibility = tabsVisibility;
			tabWidthBox.Visibility = tabsVisibility;
			tabCountLabel.Visibility = tabsVisibility;
			tabCountBox.Visibility = tabsVisibility;
			perfCutLabel.Visibility = perforationVisibility;
			perfCutBox.Visibility = perforationVisibility;
			perfGapLabel.Visibility = perforationVisibility;
			perfGapBox.Visibility = perforationVisibility;
		}

		internal void UpdateApplyButtonText()
		{
			applyButton.Content = Loc.T("Applica alla selezione");
		}

		internal void SetPatternMode(bool useTabs)
		{
			if (!updatingCutPatternSwitches)
			{
				updatingCutPatternSwitches = true;
				// Setting both boxes inside the guard keeps exactly one checked. The visible
				// fields and button text are updated only after the guard is cleared.
				tabsSwitch.IsChecked = useTabs;
				perforationSwitch.IsChecked = !useTabs;
				updatingCutPatternSwitches = false;
				UpdatePatternVisibility();
				UpdateApplyButtonText();
			}
		}

		internal void TabsSwitch_Checked(object sender, RoutedEventArgs e)
		{
			SetPatternMode(useTabs: true);
		}

		internal void PerforationSwitch_Checked(object sender, RoutedEventArgs e)
		{
			SetPatternMode(useTabs: false);
		}

		internal void TabsSwitch_Unchecked(object sender, RoutedEventArgs e)
		{
			// Unchecking one mode while the other is also unchecked switches to the other mode, so
			// the user can never end up with neither.
			if (!updatingCutPatternSwitches && perforationSwitch.IsChecked != true)
			{
				SetPatternMode(useTabs: false);
			}
		}

		internal void PerforationSwitch_Unchecked(object sender, RoutedEventArgs e)
		{
			if (!updatingCutPatternSwitches && tabsSwitch.IsChecked != true)
			{
				SetPatternMode(useTabs: true);
			}
		}

		internal bool ApplyToSelection()
		{
			IReadOnlyList<WorkspaceItem> selectedItems = owner.GetSelectedItems();
			if (selectedItems.Count == 0)
			{
				LocalizedMessageBox.Show(dialog, Loc.K("CAM.Assisted.NoSelectionBody"), Loc.K("CAM.Assisted.NoSelectionTitle"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return false;
			}
			owner.SaveStateForUndo("OpenAssistedCutSettings_Click");
			if (tabsSwitch.IsChecked == true)
			{
				// The width must parse as positive and fall between 0.1 and 50 mm. Any other value
				// shows a message and keeps the dialog open.
				if (!MainWindow.TryParsePositive(tabWidthBox.Text, out var tabWidth) || tabWidth < 0.1 || tabWidth > 50.0)
				{
					LocalizedMessageBox.Show(dialog, Loc.K("CAM.Assisted.InvalidTabWidth"), Loc.K("CAM.Assisted.InvalidTabsTitle"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
					return false;
				}
				if (!MainWindow.TryEvaluateIntegerInput(tabCountBox.Text, out var tabCount, 1, 64))
				{
					LocalizedMessageBox.Show(dialog, Loc.K("CAM.Assisted.InvalidTabCount"), Loc.K("CAM.Assisted.InvalidTabsTitle"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
					return false;
				}
				foreach (WorkspaceItem item in selectedItems)
				{
					item.CutPatternMode = CutPatternModeTabs;
					item.CutPatternTabWidthMm = Math.Clamp(tabWidth, 0.1, 50.0);
					item.CutPatternTabCount = Math.Clamp(tabCount, 1, 64);
				}
				// The per-item pattern is stored, and both global modes are turned off. The tab
				// runtime values take the new width and count, while perforation keeps its current
				// cut and gap.
				owner.SetCutTabsRuntimeState(enabled: false, Math.Clamp(tabWidth, 0.1, 50.0), Math.Clamp(tabCount, 1, 64));
				owner.SetPerforationRuntimeState(enabled: false, owner._perforationRuntimeCutMm, owner._perforationRuntimeGapMm);
				owner.AppendMainLaserLog(Loc.F("CAM.Assisted.TabsAppliedLog", $"Ponticelli applicati alla selezione: {selectedItems.Count.ToString(CultureInfo.InvariantCulture)} forme, {Math.Clamp(tabCount, 1, 64).ToString(CultureInfo.InvariantCulture)} x {MainWindow.Fmt(Math.Clamp(tabWidth, 0.1, 50.0))} mm."));
			}
			else
			{
				if (!MainWindow.TryParsePositive(perfCutBox.Text, out var perfCut) || perfCut < 0.1 || perfCut > 200.0)
				{
					LocalizedMessageBox.Show(dialog, Loc.K("CAM.Assisted.InvalidPerfCut"), Loc.K("CAM.Assisted.InvalidDashTitle"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
					return false;
				}
				if (!MainWindow.TryParsePositive(perfGapBox.Text, out var perfGap) || perfGap < 0.1 || perfGap > 200.0)
				{
					LocalizedMessageBox.Show(dialog, Loc.K("CAM.Assisted.InvalidPerfGap"), Loc.K("CAM.Assisted.InvalidDashTitle"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
					return false;
				}
				foreach (WorkspaceItem item in selectedItems)
				{
					item.CutPatternMode = CutPatternModePerforation;
					item.CutPatternPerforationCutMm = Math.Clamp(perfCut, 0.1, 200.0);
					item.CutPatternPerforationGapMm = Math.Clamp(perfGap, 0.1, 200.0);
				}
				// In the same way, perforation takes the new values, and tabs keep their stored
				// width and count, with both modes turned off.
				owner.SetCutTabsRuntimeState(enabled: false, owner._cutTabsRuntimeWidthMm, owner._cutTabsRuntimeCount);
				owner.SetPerforationRuntimeState(enabled: false, Math.Clamp(perfCut, 0.1, 200.0), Math.Clamp(perfGap, 0.1, 200.0));
				owner.AppendMainLaserLog(Loc.F("CAM.Assisted.PerfAppliedLog", $"Taglio tratteggiato applicato alla selezione: {selectedItems.Count.ToString(CultureInfo.InvariantCulture)} forme, tratto {MainWindow.Fmt(Math.Clamp(perfCut, 0.1, 200.0))} mm / spazio {MainWindow.Fmt(Math.Clamp(perfGap, 0.1, 200.0))} mm."));
			}
			// Only after the selected items are changed is the configuration captured, saved, and
			// the panel, selection and canvas refreshed.
			owner.CaptureCurrentConfigurationIntoAppConfig();
			owner.SaveAppConfigurationToDisk();
			owner.RefreshMainLaserJobPanel();
			owner.RefreshSelectionVisuals();
			owner.QueueSkiaWorkspaceRenderRefresh();
			return true;
		}

		internal void Cancel_Click(object sender, RoutedEventArgs e)
		{
			dialog.DialogResult = false;
		}

		internal void Apply_Click(object sender, RoutedEventArgs e)
		{
			// DialogResult is set only on success. When ApplyToSelection returns false, the dialog
			// stays open for correction.
			if (ApplyToSelection())
			{
				dialog.DialogResult = true;
			}
		}

		internal void Dialog_KeyDown(object sender, KeyEventArgs keyArgs)
		{
			if (keyArgs.Key == Key.Return)
			{
				// Enter raises the Apply button's Click, so it runs the same checks as clicking
				// the button.
				applyButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
				keyArgs.Handled = true;
			}
		}

	}

	/// <summary>
	/// Holds the global perforation dialog. Saving turns perforation on with a cut and gap between
	/// 0.1 and 200 mm, and Disable turns it off while keeping the stored lengths.
	/// </summary>
	private sealed class PerforationDialogState
	{
		public MainWindow owner;

		public Window dialog;

		public TextBox cutBox;

		public TextBox gapBox;

		public Button okButton;

		internal Brush FindBrush(string key, Brush fallback)
		{
			return owner.TryFindResource(key) as Brush ?? fallback;
		}

		internal Style FindStyle(string key)
		{
			return owner.TryFindResource(key) as Style;
		}

		internal void Cancel_Click(object sender, RoutedEventArgs e)
		{
			dialog.DialogResult = false;
		}

		internal void Disable_Click(object sender, RoutedEventArgs e)
		{
			// The state is set before the configuration is captured, so the captured configuration
			// has perforation off. It is set again afterward so the runtime state stays off after
			// the capture step.
			owner.SetPerforationRuntimeState(enabled: false, owner._perforationRuntimeCutMm, owner._perforationRuntimeGapMm);
			owner.CaptureCurrentConfigurationIntoAppConfig();
			owner.SetPerforationRuntimeState(enabled: false, owner._perforationRuntimeCutMm, owner._perforationRuntimeGapMm);
			owner.SaveAppConfigurationToDisk();
			owner.RefreshMainLaserJobPanel();
			dialog.DialogResult = true;
		}

		internal void Save_Click(object sender, RoutedEventArgs e)
		{
			// Cut is checked before gap, and only the first invalid field is reported. The dialog
			// stays open, because DialogResult is left unset.
			if (!MainWindow.TryParsePositive(cutBox.Text, out var cutValue) || cutValue < 0.1 || cutValue > 200.0)
			{
				LocalizedMessageBox.Show(dialog, Loc.K("CAM.Assisted.InvalidPerfCut"), Loc.K("CAM.Perforation.InvalidTitle"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}
			else if (!MainWindow.TryParsePositive(gapBox.Text, out var gapValue) || gapValue < 0.1 || gapValue > 200.0)
			{
				LocalizedMessageBox.Show(dialog, Loc.K("CAM.Assisted.InvalidPerfGap"), Loc.K("CAM.Perforation.InvalidTitle"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}
			else
			{
				double perforationCutMm = Math.Clamp(cutValue, 0.1, 200.0);
				double perforationGapMm = Math.Clamp(gapValue, 0.1, 200.0);
				// The same set-capture-set sequence as Disable_Click is used, here with
				// perforation enabled at the clamped values.
				owner.SetPerforationRuntimeState(enabled: true, perforationCutMm, perforationGapMm);
				owner.CaptureCurrentConfigurationIntoAppConfig();
				owner.SetPerforationRuntimeState(enabled: true, perforationCutMm, perforationGapMm);
				owner.SaveAppConfigurationToDisk();
				owner.RefreshMainLaserJobPanel();
				LocalizedMessageBox.Show(dialog, Loc.F("Dynamic.037", $"Perforation attivo: tratto {MainWindow.Fmt(perforationCutMm)} mm, spazio {MainWindow.Fmt(perforationGapMm)} mm. Il pulsante rapido deve mostrare Perf ON."), Loc.K("CAM.Perforation.SavedTitle"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
				dialog.DialogResult = true;
			}
		}

		internal void CutBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				okButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
				e.Handled = true;
			}
		}

		internal void GapBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				okButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
				e.Handled = true;
			}
		}
	}

	/// <summary>
	/// Holds the global cut-tabs dialog. It mirrors the perforation dialog, with a width between
	/// 0.1 and 50 mm and a count from 1 to 64.
	/// </summary>
	private sealed class CutTabsDialogState
	{
		public MainWindow owner;

		public Window dialog;

		public TextBox widthBox;

		public TextBox countBox;

		public Button okButton;

		internal Brush FindBrush(string key, Brush fallback)
		{
			return owner.TryFindResource(key) as Brush ?? fallback;
		}

		internal Style FindStyle(string key)
		{
			return owner.TryFindResource(key) as Style;
		}

		internal void Cancel_Click(object sender, RoutedEventArgs e)
		{
			dialog.DialogResult = false;
		}

		internal void Disable_Click(object sender, RoutedEventArgs e)
		{
			// The tab width and count are kept as they are, so enabling tabs again later starts
			// from the stored values.
			owner.SetCutTabsRuntimeState(enabled: false, owner._cutTabsRuntimeWidthMm, owner._cutTabsRuntimeCount);
			owner.CaptureCurrentConfigurationIntoAppConfig();
			owner.SetCutTabsRuntimeState(enabled: false, owner._cutTabsRuntimeWidthMm, owner._cutTabsRuntimeCount);
			owner.SaveAppConfigurationToDisk();
			owner.RefreshMainLaserJobPanel();
			dialog.DialogResult = true;
		}

		internal void Save_Click(object sender, RoutedEventArgs e)
		{
			// Width is checked first, and count only when the width is valid. Each failure shows a
			// message and leaves the dialog open.
			if (!MainWindow.TryParsePositive(widthBox.Text, out var widthValue) || widthValue < 0.1 || widthValue > 50.0)
			{
				LocalizedMessageBox.Show(dialog, Loc.K("CAM.Tabs.InvalidWidth"), Loc.K("CAM.Tabs.InvalidTitle"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}
			else if (!MainWindow.TryEvaluateIntegerInput(countBox.Text, out var countValue, 1, 64))
			{
				LocalizedMessageBox.Show(dialog, Loc.K("CAM.Tabs.InvalidCount"), Loc.K("CAM.Tabs.InvalidTitle"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}
			else
			{
				double tabWidthMm = Math.Clamp(widthValue, 0.1, 50.0);
				int tabCount = Math.Clamp(countValue, 1, 64);
				owner.SetCutTabsRuntimeState(enabled: true, tabWidthMm, tabCount);
				owner.CaptureCurrentConfigurationIntoAppConfig();
				owner.SetCutTabsRuntimeState(enabled: true, tabWidthMm, tabCount);
				owner.SaveAppConfigurationToDisk();
				owner.RefreshMainLaserJobPanel();
				LocalizedMessageBox.Show(dialog, Loc.F("Dynamic.039", $"Tabs attivi: {tabCount.ToString(CultureInfo.InvariantCulture)} ponticelli da {MainWindow.Fmt(tabWidthMm)} mm. Il pulsante rapido deve mostrare Tabs ON ({tabCount.ToString(CultureInfo.InvariantCulture)})."), Loc.K("CAM.Tabs.SavedTitle"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
				dialog.DialogResult = true;
			}
		}

		internal void WidthBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				okButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
				e.Handled = true;
			}
		}

		internal void CountBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				okButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
				e.Handled = true;
			}
		}
	}

	private sealed partial class JobTimeEstimateAccumulator
	{
		public LaserJobOptions options;

		public MainWindow owner;

		public LaserJobSummary summary;

		/// <summary>
		/// Machine-space head position after the last path that was added. The next path's rapid
		/// travel is measured from here.
		/// </summary>
		public System.Windows.Point currentPosition;

		/// <summary>
		/// Running totals that are added to by every call to AccumulatePath and AccumulatePasses.
		/// </summary>
		public LaserJobTimeEstimate estimate;

		internal void AccumulatePath(LaserPlannedPath plannedPath, bool includeStopStartOverhead = true, bool includeDwell = true)
		{
			OperationKind operation = plannedPath.Operation;
			// This is arithmetic on the enum: values from 1 up to one past EngraveFill use the
			// engrave speed, while 0 and anything higher use WorkSpeed.
			bool useEngraveSpeed = operation > 0 && operation - 1 <= OperationKind.EngraveFill;
			double defaultSpeed = (useEngraveSpeed ? options.EngraveWorkSpeed : options.WorkSpeed);
			double workSpeed = plannedPath.WorkSpeedOverride ?? defaultSpeed;
			// The canvas path is converted to machine coordinates with the job's options and the
			// summary bounds before any distance is measured.
			List<System.Windows.Point> machinePath = owner.ConvertCanvasPathToJobMachinePath(plannedPath.CanvasPath, options, summary.Bounds);
			// Checked on the path before simplification: overrides count only when there is
			// exactly one per segment. Five points means four segments and needs four overrides,
			// and an empty list never counts.
			bool hasSegmentPowerOverrides = plannedPath.SegmentPowerPercentOverrides.Count == Math.Max(0, machinePath.Count - 1) && plannedPath.SegmentPowerPercentOverrides.Count > 0;
			machinePath = MainWindow.SimplifyMachinePath(machinePath, MainWindow.GetGCodeSimplificationToleranceForPath(options, plannedPath, workSpeed), options.DuplicatePointToleranceMm, plannedPath.Operation == OperationKind.EngraveFill);
			// A path that simplifies to fewer than two points adds nothing to any total and does
			// not move currentPosition.
			if (machinePath.Count < 2)
			{
				return;
			}
			owner.PrepareScanningPathForEmission(plannedPath, options, workSpeed, machinePath, null, hasSegmentPowerOverrides);
			// Rapid moves shorter than 0.001 mm are ignored. Travel time turns mm/min into
			// seconds: 300 mm at 6000 mm/min gives 3 s, and a speed of zero adds distance but no
			// time.
			double travelDistance = (machinePath[0] - currentPosition).Length;
			if (travelDistance > 0.001)
			{
				estimate.TravelDistanceMm += travelDistance;
				estimate.RapidMoveCount++;
				if (options.TravelSpeed > 0.0)
				{
					estimate.TravelSeconds += travelDistance / options.TravelSpeed * 60.0;
				}
			}
			double workDistance = 0.0;
			int segmentCount = 0;
			for (int i = 1; i < machinePath.Count; i++)
			{
				double length = (machinePath[i] - machinePath[i - 1]).Length;
				// Segments of 0.001 mm or less add neither length nor a segment count.
				if (!(length <= 0.001))
				{
					workDistance += length;
					segmentCount++;
				}
			}
			if (workSpeed > 0.0)
			{
				// The work time uses the override speed when one is set. Example: 120 mm at 1200
				// mm/min adds 6 s.
				estimate.WorkSeconds += workDistance / workSpeed * 60.0;
			}
			if (IsEngraveLikeOperation(plannedPath.Operation))
			{
				estimate.EngraveDistanceMm += workDistance;
				estimate.EngravePathCount++;
			}
			else
			{
				estimate.CutDistanceMm += workDistance;
				estimate.CutPathCount++;
			}
			estimate.WorkSegmentCount += segmentCount;
			estimate.ExecutedPathCount++;
			if (includeStopStartOverhead)
			{
				// A fixed 0.22 s is added for each path as stop and start overhead, and the dwell
				// is turned from milliseconds into seconds.
				estimate.StopStartSeconds += 0.22;
			}
			if (includeDwell && options.DwellMilliseconds > 0.0)
			{
				estimate.DwellSeconds += options.DwellMilliseconds / 1000.0;
			}
			// The end point becomes the start for the next path's travel.
			currentPosition = machinePath[machinePath.Count - 1];
		}

		internal void AccumulatePasses(IReadOnlyList<LaserPlannedPath> paths, int passCount)
		{
			if (paths.Count == 0)
			{
				return;
			}
			// A pass count of zero or less still runs one pass.
			int passes = Math.Max(1, passCount);
			bool allSmartFill = paths.All((LaserPlannedPath path) => path.Operation == OperationKind.EngraveFill && path.UseSmartFillTraversal);
			// Under Automatic, travel is continuous when there is more than one pass or when every
			// path is a smart-fill engrave. The list is non-empty here, so All is not true by
			// default.
			bool continuousTravel = options.LaserTravelStrategy == GCodeLaserTravelStrategy.ContinuousS0 || (options.LaserTravelStrategy == GCodeLaserTravelStrategy.Automatic && (passes > 1 || allSmartFill));
			// Overhead is skipped only if travel is continuous, the strategy is not FullLaserOff,
			// no custom layer start or end block is set, and every path is engrave-like.
			bool skipRepeatedOverhead = options.LaserTravelStrategy != GCodeLaserTravelStrategy.FullLaserOff && continuousTravel && !HasCustomGCodeBlock(options.CustomLayerStartGCode) && !HasCustomGCodeBlock(options.CustomLayerEndGCode) && paths.All(path => IsEngraveLikeOperation(path.Operation));
			bool first = true;
			for (int i = 0; i < passes; i++)
			{
				estimate.PassCount++;
				foreach (LaserPlannedPath plannedPath in paths)
				{
					// When overhead is skipped, only the very first path of the first pass gets
					// stop-start time and dwell. Three paths over two passes then add 0.22 s
					// instead of 1.32 s.
					AccumulatePath(plannedPath, !skipRepeatedOverhead || first, !skipRepeatedOverhead || first);
					first = false;
				}
			}
		}
	}
}
