/*
 * Runs the per-row controls of the layer panel, the legal and licence dialogs, the edition badge,
 * the fixed-bug badge and the laser-output licence check, plus keyboard entry of length and angle
 * for the line tool. Layer-row handlers read the layer id from the sender's Tag, ignore events
 * while _isUpdatingLayerPanel is set, save an undo snapshot before each real change, and then
 * refresh the operation panel. Numeric line entry keeps its state in the _advancedLine* fields.
 * ActivateAdvancedLineNumericInput starts an entry and TryHandleAdvancedLineNumericKey edits or
 * commits it. ApplyAdvancedLineNumericPoint turns the last pointer position into the constrained
 * endpoint, and ResetAdvancedLineNumericInputState clears everything after a commit.
 */
using Microsoft.Win32;
using OpenCvSharp;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Xml.Linq;
using Mitania.Licensing;
using PrintTransform = System.Windows.Media.Transform;
using WpfColor = System.Windows.Media.Color;
using WpfFont = System.Windows.Media.FontFamily;
using WpfImageSource = System.Windows.Media.ImageSource;
using WpfMatrix = System.Windows.Media.Matrix;
using WpfPen = System.Windows.Media.Pen;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;
using WpfTransform = System.Windows.Media.Transform;
using WpfVector = System.Windows.Vector;
using Mitania.Localization;
namespace Mitania
{
    public partial class MainWindow : System.Windows.Window
    {
        private void LayerLaserModeCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // Events raised while _isUpdatingLayerPanel is set are ignored, so checkbox states set
            // by code are not treated as user edits; the target layer's id travels in the checkbox
            // Tag.
            if (_isUpdatingLayerPanel || sender is not System.Windows.Controls.CheckBox checkBox || checkBox.Tag is not string layerId)
                return;

            WorkspaceLayer? layer = GetLayerById(layerId);
            // The construction layer has no laser command, so a toggle on its row changes nothing.
            if (layer == null || IsConstructionWorkspaceLayer(layer.Id))
                return;

            // Checked means M4 and unchecked means M3. The stored mode is normalized before the
            // comparison, so a value that already means the same mode adds no undo entry.
            string nextMode = checkBox.IsChecked == true ? LayerLaserModeM4 : LayerLaserModeM3;
            if (NormalizeLayerLaserMode(layer.LaserMode) == nextMode)
                return;

            // The snapshot is taken before the field is written, so undo restores the previous
            // mode.
            SaveStateForUndo("LayerLaserModeCheckBox_Changed");
            layer.LaserMode = nextMode;
            _selectedLayerId = layer.Id;

            // The row's label and tooltip are updated in place here; the panel is not rebuilt.
            if (checkBox.Content is System.Windows.Controls.TextBlock label)
                label.Text = nextMode;

            checkBox.ToolTip = BuildLayerLaserModeToolTip(nextMode);
            UpdateStatus(nextMode == LayerLaserModeM4 ? Loc.F("FinalDynamic.031", $"Layer {layer.Name}: comando laser reale impostato su M4 dinamico.") : $"Layer {layer.Name}: comando laser reale impostato su M3 costante.");
        }

        private void LayerVisibleCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingLayerPanel || sender is not System.Windows.Controls.CheckBox checkBox || checkBox.Tag is not string layerId)
                return;

            WorkspaceLayer? layer = GetLayerById(layerId);
            if (layer == null)
                return;

            bool nextValue = checkBox.IsChecked == true;
            if (layer.IsVisible == nextValue)
                return;

            SaveStateForUndo("LayerVisibleCheckBox_Changed");
            layer.IsVisible = nextValue;
            // The construction layer's visibility is also mirrored into
            // _constructionGeometryVisible. Hiding it removes construction geometry from the
            // current selection, so hidden items do not stay selected. For any other layer, the
            // toggled layer becomes the selected one.
            if (IsConstructionWorkspaceLayer(layer.Id))
            {
                _constructionGeometryVisible = nextValue;
                if (!nextValue)
                    RemoveConstructionGeometryFromCurrentSelection();
            }
            else
            {
                _selectedLayerId = layer.Id;
            }
            UpdateOperationPanelUI();
            // Visibility changes what is drawn, so a Skia render refresh is queued after the panel
            // update; the lock handler below does not queue one.
            QueueSkiaWorkspaceRenderRefresh();
        }

        private void LayerLockedCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingLayerPanel || sender is not System.Windows.Controls.CheckBox checkBox || checkBox.Tag is not string layerId)
                return;

            WorkspaceLayer? layer = GetLayerById(layerId);
            if (layer == null)
                return;

            bool nextValue = checkBox.IsChecked == true;
            if (layer.IsLocked == nextValue)
                return;

            SaveStateForUndo("LayerLockedCheckBox_Changed");
            layer.IsLocked = nextValue;
            // Locking the construction layer also sets _constructionGeometryLocked and drops
            // construction geometry from the current selection; unlocking leaves the selection as
            // it is.
            if (IsConstructionWorkspaceLayer(layer.Id))
            {
                _constructionGeometryLocked = nextValue;
                if (nextValue)
                    RemoveConstructionGeometryFromCurrentSelection();
            }
            else
            {
                _selectedLayerId = layer.Id;
            }
            UpdateOperationPanelUI();
        }

        private void LayerOutputCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingLayerPanel || sender is not System.Windows.Controls.CheckBox checkBox || checkBox.Tag is not string layerId)
                return;

            WorkspaceLayer? layer = GetLayerById(layerId);
            if (layer == null)
                return;

            // The construction layer can never send output. Its flag is forced off and the method
            // returns before the undo snapshot and the status message, whatever the checkbox
            // shows.
            if (IsConstructionWorkspaceLayer(layer.Id))
            {
                layer.IsOutputEnabled = false;
                return;
            }

            bool nextValue = checkBox.IsChecked == true;
            if (layer.IsOutputEnabled == nextValue)
                return;

            SaveStateForUndo("LayerOutputCheckBox_Changed");
            layer.IsOutputEnabled = nextValue;
            _selectedLayerId = layer.Id;
            UpdateOperationPanelUI();

            UpdateStatus(layer.IsOutputEnabled ? Loc.F("FinalDynamic.032", $"Output laser abilitato per {layer.Name}.") : $"Output laser disabilitato per {layer.Name}.");
        }

        /// <summary>
        /// Direction -1 swaps the layer with the one before it in ascending Order.
        /// </summary>
        private void LayerMoveUpButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag is string layerId)
                MoveLayer(layerId, -1);
        }

        /// <summary>
        /// Direction +1 swaps the layer with the one after it in ascending Order.
        /// </summary>
        private void LayerMoveDownButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag is string layerId)
                MoveLayer(layerId, 1);
        }

        private void LayerSelectTabButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag is string layerId)
                SelectWorkspaceLayer(layerId);
        }

        private void LayerColorButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button button && button.Tag is string layerId && GetLayerById(layerId) is WorkspaceLayer layer)
                OpenLayerColorPalette(button, layer);
        }

        private void LayerSoloButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag is string layerId)
                ShowOnlyWorkspaceLayer(layerId);
        }

        private void AssignSelectionToLayerButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag is string layerId)
                AssignSelectedItemsToLayer(layerId);
        }

        /// <summary>
        /// Every layer becomes visible, the construction layer included, in one undo step.
        /// </summary>
        private void ShowAllWorkspaceLayers()
        {
            SaveStateForUndo("ShowAllWorkspaceLayers");
            foreach (WorkspaceLayer layer in _workspaceLayers)
                layer.IsVisible = true;
            _constructionGeometryVisible = true;
            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();
        }

        /// <summary>
        /// Small square button of the layer rows, in the same size and spacing as the row's toggles.
        /// </summary>
        private System.Windows.Controls.Button CreateLayerSmallButton(string glyph, string tooltip)
        {
            return new System.Windows.Controls.Button
            {
                Content = glyph,
                Width = 24,
                Height = 24,
                Margin = new Thickness(4, 0, 0, 0),
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Style = (Style)FindResource("FlatActionButtonStyle"),
                ToolTip = Loc.T(tooltip)
            };
        }

        /// <summary>
        /// Swatch button filled with the layer colour; a colour that cannot be read shows the
        /// operation colour.
        /// </summary>
        private System.Windows.Controls.Button CreateLayerColorButton(WorkspaceLayer layer)
        {
            return new System.Windows.Controls.Button
            {
                Width = 18,
                Height = 18,
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = BrushFromHex(layer.Color, GetOperationColor(layer.Operation)),
                BorderBrush = (System.Windows.Media.Brush)FindResource("InputBorderBrush"),
                BorderThickness = new Thickness(1)
            };
        }

        /// <summary>
        /// Reorders by swapping Order values with the neighbouring layer in sorted order; the
        /// construction layer is refused with a status message.
        /// </summary>
        private void MoveLayer(string layerId, int direction)
        {
            if (IsConstructionWorkspaceLayer(layerId))
            {
                UpdateStatus("Il layer Costruzione resta separato dai layer laser e non può essere riordinato.");
                return;
            }

            // The position is found in a list sorted by Order, matching the id ordinally, so the
            // index reflects display order and not storage order.
            var orderedLayers = _workspaceLayers.OrderBy(layer => layer.Order).ToList();
            int index = orderedLayers.FindIndex(layer => string.Equals(layer.Id, layerId, StringComparison.Ordinal));
            int nextIndex = index + direction;

            // An unknown id (index -1), or a move past either end, returns before any undo entry.
            // For example, the first layer with direction -1 gives nextIndex -1.
            if (index < 0 || nextIndex < 0 || nextIndex >= orderedLayers.Count)
                return;

            SaveStateForUndo("MoveLayer");

            WorkspaceLayer currentLayer = orderedLayers[index];
            WorkspaceLayer otherLayer = orderedLayers[nextIndex];

            // The two layers exchange Order values. With Orders 3 and 5 at indices 1 and 2, moving
            // index 2 up gives it 3 and the other layer 5; NormalizeLayerOrders then runs on the
            // result.
            int currentOrder = otherLayer.Order;
            int otherOrder = orderedLayers[index].Order;

            currentLayer.Order = currentOrder;
            otherLayer.Order = otherOrder;

            NormalizeLayerOrders();
            _selectedLayerId = layerId;

            UpdateOperationPanelUI();
            UpdateStatus("Ordine layer aggiornato.");
        }

        /// <summary>
        /// Copies the layer's operation onto every workspace item whose LayerId matches ordinally
        /// and reapplies each item's visual.
        /// </summary>
        private void ApplyLayerOperationToItems(WorkspaceLayer layer, bool updateOperationOnly)
        {
            foreach (var item in _workspaceItems.Where(item => string.Equals(item.LayerId, layer.Id, StringComparison.Ordinal)))
            {
                item.Operation = layer.Operation;
                ApplyItemToVisual(item, true, true);
            }
        }

        /// <summary>
        /// Detached items are drawn white whatever their layer. Others take the colour of their
        /// effective layer, with the operation colour passed as the fallback, as in the swatch
        /// button.
        /// </summary>
        private WpfColor GetLayerColorForItem(WorkspaceItem item)
        {
            if (item.IsLayerDetached)
                return System.Windows.Media.Colors.White;

            WorkspaceLayer layer = GetEffectiveLayerForItem(item);
            return ParseLayerColor(layer.Color, GetOperationColor(layer.Operation));
        }

        private void OpenEulaDocument_Click(object sender, RoutedEventArgs e)
        {
            ShowLegalDocument(Loc.K("UI.ContrattoDiLicenzaEULA"), LegalDocumentCatalog.GetEula());
        }

        private void OpenOperationalDisclaimer_Click(object sender, RoutedEventArgs e)
        {
            ShowLegalDocument(Loc.K("UI.DisclaimerOperativo"), LegalDocumentCatalog.GetOperationalDisclaimer());
        }
        /// <summary>
        /// Opens the text as a modal dialog owned by the main window; the light-theme flag comes
        /// from the UI preferences.
        /// </summary>
        private void ShowLegalDocument(string title, string text)
        {
            LegalDocumentWindow window = new LegalDocumentWindow(title, text, _uiPreferences.Theme == ThemeMode.Light)
            {
                Owner = this,
            };

            window.ShowDialog();
        }

        /// <summary>
        /// Uses the preloaded licence when one is given, and loads the local one otherwise.
        /// ConfigureAwait(true) keeps the continuation on the UI thread, which the badge updates
        /// need. The fixed-bug badge is refreshed afterwards.
        /// </summary>
        public async Task RunLicensingStartupCheckAsync(LicenseInfo? preloadedLicense = null)
        {
            LicenseInfo license = preloadedLicense ?? await _licenseManager.LoadLocalLicenseAsync().ConfigureAwait(true);
            UpdateLicenseModeBadge(license);
            await RefreshFixedBugBadgeAsync();
        }
        /// <summary>
        /// Modal dialog. After it closes, the badge is rebuilt from CurrentLicense so any
        /// activation done in the dialog shows at once.
        /// </summary>
        private void OpenLicenseWindow_Click(object sender, RoutedEventArgs e)
        {
            LicenseActivationWindow window = new LicenseActivationWindow(_licenseManager)
            {
                Owner = this,
            };
            window.ApplyTheme(_uiPreferences.Theme == ThemeMode.Light);
            window.ShowDialog();
            UpdateLicenseModeBadge(_licenseManager.CurrentLicense);
        }

        /// <summary>
        /// Keeps one modeless bug-report window. The licence feature check comes first, and a click
        /// on an existing window restores and activates it instead of creating another.
        /// </summary>
        private void OpenBugReportWindow_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureFeatureAvailable(ProductFeature.BugReporting, "Segnala bug"))
                return;

            UpdateLicenseModeBadge(_licenseManager.CurrentLicense);

            if (_bugReportWindow is not null)
            {
                // While the existing window is in screenshot mode, the click is ignored so that
                // mode is not interrupted.
                if (_bugReportWindow.IsScreenshotModeActive)
                    return;

                if (_bugReportWindow.WindowState == WindowState.Minimized)
                    _bugReportWindow.WindowState = WindowState.Normal;
                _bugReportWindow.Show();
                _bugReportWindow.Activate();
                return;
            }

            _bugReportWindow = new BugReportWindow(_licenseManager, BuildBugReportContext(), _uiPreferences.Theme == ThemeMode.Light)
            {
                Owner = this,
            };
            // The Closed handler clears _bugReportWindow, so the next click creates a fresh
            // window.
            _bugReportWindow.Closed += BugReportWindow_Closed;
            _bugReportWindow.Show();
        }

        /// <summary>
        /// async void because it is an event handler. The field is cleared only when the closing
        /// window is the one being tracked, and the fixed-report count is reloaded after the report
        /// session.
        /// </summary>
        private async void BugReportWindow_Closed(object? sender, EventArgs e)
        {
            if (ReferenceEquals(_bugReportWindow, sender))
                _bugReportWindow = null;
            await RefreshFixedBugBadgeAsync();
        }

        /// <summary>
        /// Shows how many of the user's bug reports are marked fixed. The badge is hidden when the
        /// feature is unavailable, when the count is zero or less, or when counting throws; the
        /// catch keeps failures out of the async void caller.
        /// </summary>
        private async Task RefreshFixedBugBadgeAsync()
        {
            if (!IsProFeatureAvailable(ProductFeature.BugReporting))
            {
                if (BugFixedBadgeBorder is not null)
                    BugFixedBadgeBorder.Visibility = Visibility.Collapsed;
                return;
            }

            // The named badge elements may be absent; without them there is nothing to update.
            if (BugFixedBadgeBorder is null || BugFixedBadgeTextBlock is null)
                return;

            try
            {
                int fixedCount = await _licenseManager.CountFixedBugReportsAsync().ConfigureAwait(true);
                if (fixedCount <= 0)
                {
                    BugFixedBadgeBorder.Visibility = Visibility.Collapsed;
                    return;
                }

                // Counts above 99 are capped for display: 150 shows "99+" and 7 shows "7".
                BugFixedBadgeTextBlock.Text = fixedCount > 99 ? "99+" : fixedCount.ToString();
                BugFixedBadgeBorder.Visibility = Visibility.Visible;
                BugReportTopButton.ToolTip = Loc.F("Dynamic.003", $"Hai {fixedCount} segnalazione/i bug segnate come corrette.");
            }
            catch
            {
                BugFixedBadgeBorder.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Snapshot of the editor state attached to a new bug report. A missing zoom label or
        /// machine profile becomes an empty string rather than null.
        /// </summary>
        private BugReportContext BuildBugReportContext()
        {
            return new BugReportContext
            {
                CurrentTool = _currentTool.ToString(),
                SelectedItemsCount = _selectedItems.Count,
                WorkspaceItemsCount = _workspaceItems.Count,
                ZoomLabel = ZoomInfoTextBlock?.Text ?? string.Empty,
                MachineProfile = _appConfig?.Machine?.ProfileName ?? string.Empty,
                RecentActions = CrashReportService.GetRecentActionsSnapshot(),
            };
        }
        /// <summary>
        /// Returns true only when FeatureGate allows LaserOutput. An optional first argument names
        /// the action in the refusal message; a non-string or blank value keeps the default name.
        /// Any exception shows an error box and yields false.
        /// </summary>
        private async Task<bool> EnsureLicensedForLaserOutputAsync(params object[] args)
        {
            string actionName = "usare l'output laser";
            if (args is { Length: > 0 } && args[0] is string customName && !string.IsNullOrWhiteSpace(customName))
                actionName = customName;

            try
            {
                LicenseInfo license = _licenseManager.CurrentLicense;
                // A licence that is not configured or of unknown status is reloaded from local
                // storage before deciding, so a licence not yet loaded is not refused.
                if (license.Status is LicenseStatus.NotConfigured or LicenseStatus.Unknown)
                    license = await _licenseManager.LoadLocalLicenseAsync().ConfigureAwait(true);

                if (FeatureGate.CanUseFeature(license, ProductFeature.LaserOutput))
                {
                    UpdateLicenseModeBadge(license);
                    return true;
                }

                ShowFeatureUnavailableMessage(license, ProductFeature.LaserOutput, actionName);
            }
            catch (Exception ex)
            {
                Localization.LocalizedMessageBox.Show(Loc.T("Non riesco a verificare la licenza prima dell'output laser.\n\n") + ex.Message, "Errore licenza", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return false;
        }
        /// <summary>
        /// Clicking the badge flips the tester between the native and preview editions, only when
        /// the licence permits it; otherwise the click does nothing. The badge and the sheet
        /// preview strip are refreshed, and Handled stops the event from bubbling further.
        /// </summary>
        private void LicenseModeBadgeBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            LicenseInfo license = _licenseManager.CurrentLicense;
            if (!FeatureGate.CanSelectTesterEdition(license))
                return;

            FeatureGate.SetTesterUsesNativeEdition(!FeatureGate.TesterUsesNativeEdition);
            UpdateLicenseModeBadge(license);
            RefreshVirtualWorkspaceSheetPreviewStrip();
            e.Handled = true;
        }

        /// <summary>
        /// Edition visibility and help are applied before the null check, so they run even when the
        /// badge elements are missing.
        /// </summary>
        private void UpdateLicenseModeBadge(LicenseInfo license)
        {
            ApplyProductEditionVisibility(license);
            RefreshFeatureAwareHelpForCurrentEdition();

            if (LicenseModeBadgeBorder == null || LicenseModeBadgeTextBlock == null)
                return;

            // The preview edition feeds only the tooltip, as DEV or BETA; the active edition sets
            // the badge text and colours.
            ProductEdition previewEdition = FeatureGate.ResolveEdition(license);
            ProductEdition activeEdition = FeatureGate.ResolveActiveEdition(license);
            bool canSelectPreviewEdition = FeatureGate.CanSelectTesterEdition(license);

            LicenseModeBadgeBorder.Cursor = canSelectPreviewEdition ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
            LicenseModeBadgeBorder.ToolTip = canSelectPreviewEdition
                ? Loc.K("Edition.TesterBadgeToggleTooltip").Replace("{0}", previewEdition == ProductEdition.Dev ? "DEV" : "BETA")
                : Loc.K("UI.ModalitaLicenzaAttivaSuQuestoPC");

            // Any edition not listed falls back to the BASE label.
            LicenseModeBadgeTextBlock.Text = activeEdition switch
            {
                ProductEdition.Base => "BASE",
                ProductEdition.Trial => "TRIAL",
                ProductEdition.Beta => "BETA",
                ProductEdition.Pro => "PRO",
                ProductEdition.Dev => "DEV",
                _ => "BASE",
            };

            LicenseModeBadgeBorder.Visibility = Visibility.Visible;

            // Each listed edition gets a darker fill with a lighter border; Base and any other
            // value share the grey default pair.
            switch (activeEdition)
            {
                case ProductEdition.Pro:
                    LicenseModeBadgeBorder.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(92, 61, 14));
                    LicenseModeBadgeBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(251, 191, 36));
                    break;

                case ProductEdition.Beta:
                    LicenseModeBadgeBorder.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 78, 19));
                    LicenseModeBadgeBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(134, 239, 172));
                    break;

                case ProductEdition.Trial:
                    LicenseModeBadgeBorder.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 58, 138));
                    LicenseModeBadgeBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(96, 165, 250));
                    break;

                case ProductEdition.Dev:
                    LicenseModeBadgeBorder.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 29, 149));
                    LicenseModeBadgeBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(196, 181, 253));
                    break;

                default:
                    LicenseModeBadgeBorder.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(55, 65, 81));
                    LicenseModeBadgeBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(156, 163, 175));
                    break;
            }
        }
        /// <summary>
        /// Adds the typed character to the active field (0 length, 1 angle) and recomputes its lock
        /// the same way Backspace does.
        /// </summary>
        private void AppendAdvancedLineNumericCharacter(char character)
        {
            if (_advancedLineNumericActiveField == 0)
            {
                _advancedLineLengthInput += character;
                // The lock follows the whole accumulated text, so the field counts as set as soon
                // as the typed text parses.
                _advancedLineLengthLocked = TryParsePositiveShapeValue(_advancedLineLengthInput, out _);
            }
            else
            {
                _advancedLineAngleInput += character;
                _advancedLineAngleLocked = TryParseShapeAngle(_advancedLineAngleInput, out _);
            }
        }

        /// <summary>
        /// CAD dynamic input has something to measure from: the base point of a pending move or
        /// copy, the last node of the line being drawn, or a rectangle or shape being created.
        /// </summary>
        private bool HasCadDynamicInputContext()
        {
            return _cadDynamicInputEnabled
                && ((_cadPointCommand != CadPointCommandKind.None && _cadPointCommandStage == 1)
                    || (_activeLinePathItem != null && _activeLinePathNodes.Count > 0)
                    || IsLiveRectangleCreation()
                    || IsLiveNumericShapeCreation());
        }

        /// <summary>
        /// True only for the Line tool with an active path holding at least one node, and not
        /// during a manual perforation line. Callers depend on this to read the last node safely.
        /// </summary>
        private bool IsAdvancedLineNumericContext()
        {
            return _currentTool == WorkspaceTool.Line
                && !_pendingManualPerforationLine
                && _activeLinePathItem != null
                && _activeLinePathNodes.Count > 0;
        }

        /// <summary>
        /// Returns the pointer position unchanged outside the line context or before numeric entry
        /// starts. The raw point is always recorded in context, so keyboard edits can recompute the
        /// preview without a mouse move.
        /// </summary>
        private System.Windows.Point ApplyAdvancedLineNumericPoint(System.Windows.Point rawPoint)
        {
            if (!IsAdvancedLineNumericContext())
                return rawPoint;

            _advancedLineNumericLastPointerPoint = rawPoint;
            if (!_advancedLineNumericInputActive)
                return rawPoint;

            System.Windows.Point anchor = _activeLinePathNodes[_activeLinePathNodes.Count - 1];
            System.Windows.Vector currentVector = rawPoint - anchor;
            double length = currentVector.Length;
            // A pointer within 0.0001 of the anchor is treated as pointing along +X.
            double angleRadians = length <= 0.0001 ? 0.0 : Math.Atan2(currentVector.Y, currentVector.X);

            if (_advancedLineLengthLocked && TryParsePositiveShapeValue(_advancedLineLengthInput, out double lockedLength))
                length = lockedLength;

            // The typed angle is counterclockwise in degrees and is negated because screen Y grows
            // downward. With anchor (10,10), locked length 20 and angle 90, the result is
            // (10,-10), straight up.
            if (_advancedLineAngleLocked && TryParseShapeAngle(_advancedLineAngleInput, out double lockedAngle))
                angleRadians = -lockedAngle * Math.PI / 180.0;

            return new System.Windows.Point(anchor.X + Math.Cos(angleRadians) * length, anchor.Y + Math.Sin(angleRadians) * length);
        }

        /// <summary>
        /// Returns true when the key was consumed. Tab activates entry and moves between fields
        /// (Shift moves back), Enter commits a segment, Backspace edits the active field, and
        /// numeric characters are appended.
        /// </summary>
        private bool TryHandleAdvancedLineNumericKey(System.Windows.Input.KeyEventArgs e)
        {
            if (!IsAdvancedLineNumericContext())
                return false;

            if (e.Key == System.Windows.Input.Key.Tab)
            {
                ActivateAdvancedLineNumericInput();
                MoveAdvancedLineNumericField(System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift) ? -1 : 1);
                e.Handled = true;
                return true;
            }

            if (e.Key == System.Windows.Input.Key.Enter && _advancedLineNumericInputActive)
            {
                // Enter needs a locked, parseable length; otherwise focus returns to the length
                // field and the preview is redrawn.
                if (!_advancedLineLengthLocked || !TryParsePositiveShapeValue(_advancedLineLengthInput, out double validatedLength))
                {
                    _advancedLineNumericActiveField = 0;
                    UpdateStatus("Linea: inserisci una lunghezza valida.");
                    UpdateAdvancedLineNumericPreview();
                    e.Handled = true;
                    return true;
                }

                // A length below AdvancedLineMinimumSegmentMm is refused with focus left on the
                // length field.
                if (validatedLength < AdvancedLineMinimumSegmentMm)
                {
                    _advancedLineNumericActiveField = 0;
                    UpdateStatus(Loc.F("Status.068", $"Linea: la lunghezza deve essere almeno {AdvancedLineMinimumSegmentMm:0.###} mm."));
                    e.Handled = true;
                    return true;
                }

                // A blank angle is accepted; the direction then comes from the pointer unless the
                // angle lock is set.
                if (!string.IsNullOrWhiteSpace(_advancedLineAngleInput) && !TryParseShapeAngle(_advancedLineAngleInput, out _))
                {
                    _advancedLineNumericActiveField = 1;
                    UpdateStatus("Linea: inserisci un angolo valido oppure lascia il campo vuoto.");
                    UpdateAdvancedLineNumericPreview();
                    e.Handled = true;
                    return true;
                }

                System.Windows.Point finalPoint = ApplyAdvancedLineNumericPoint(_advancedLineNumericLastPointerPoint);
                System.Windows.Point anchor = _activeLinePathNodes[_activeLinePathNodes.Count - 1];
                // The constrained endpoint is checked again against the minimum before it becomes
                // a node.
                if ((finalPoint - anchor).Length < AdvancedLineMinimumSegmentMm)
                {
                    UpdateStatus("Linea: segmento troppo corto.");
                    e.Handled = true;
                    return true;
                }

                _activeLinePathNodes.Add(finalPoint);
                EnsureAdvancedLineTangentLists();
                UpdateAdvancedLinePreview(finalPoint);
                // Numeric state is cleared before the path is finished, so the finish step does
                // not see an active entry.
                ResetAdvancedLineNumericInputState();
                FinishAdvancedLinePath(false, true);
                e.Handled = true;
                return true;
            }

            if (e.Key == System.Windows.Input.Key.Back && _advancedLineNumericInputActive)
            {
                // Backspace drops the last character of the active field, leaves an empty field
                // empty, and recomputes that field's lock from what remains.
                if (_advancedLineNumericActiveField == 0)
                {
                    if (_advancedLineLengthInput.Length > 0)
                        _advancedLineLengthInput = _advancedLineLengthInput.Substring(0, _advancedLineLengthInput.Length - 1);
                    _advancedLineLengthLocked = TryParsePositiveShapeValue(_advancedLineLengthInput, out _);
                }
                else
                {
                    if (_advancedLineAngleInput.Length > 0)
                        _advancedLineAngleInput = _advancedLineAngleInput.Substring(0, _advancedLineAngleInput.Length - 1);
                    _advancedLineAngleLocked = TryParseShapeAngle(_advancedLineAngleInput, out _);
                }

                UpdateAdvancedLineNumericPreview();
                e.Handled = true;
                return true;
            }

            // Characters are taken only with no modifier or Shift alone, so Ctrl and Alt shortcuts
            // pass through unhandled. A key that yields no numeric character returns false without
            // starting entry.
            System.Windows.Input.ModifierKeys modifiers = System.Windows.Input.Keyboard.Modifiers;
            if (modifiers == System.Windows.Input.ModifierKeys.None || modifiers == System.Windows.Input.ModifierKeys.Shift)
            {
                bool isAngleField = _advancedLineNumericActiveField == 1;
                if (!TryGetShapeNumericCharacter(e.Key, isAngleField, out char inputChar))
                    return false;

                // The first accepted character starts entry on the length field, so typing without
                // Tab always fills the length first.
                ActivateAdvancedLineNumericInput();
                AppendAdvancedLineNumericCharacter(inputChar);
                UpdateAdvancedLineNumericPreview();
                e.Handled = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Does nothing if entry is already active, so repeated Tab or typing keeps the values
        /// already typed. Otherwise it clears both fields and locks, releases the canvas mouse
        /// capture and forces the cross cursor.
        /// </summary>
        private void ActivateAdvancedLineNumericInput()
        {
            if (_advancedLineNumericInputActive)
                return;

            _advancedLineNumericInputActive = true;
            _advancedLineNumericActiveField = 0;
            _advancedLineLengthInput = string.Empty;
            _advancedLineAngleInput = string.Empty;
            _advancedLineLengthLocked = false;
            _advancedLineAngleLocked = false;
            WorkspaceCanvas.ReleaseMouseCapture();
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Cross;
        }

        /// <summary>
        /// Moving forward from length requires a valid locked length; otherwise the field stays and
        /// a status message is shown. Other moves wrap: Tab on the angle field goes back to length,
        /// and Shift+Tab on length goes to angle without any check.
        /// </summary>
        private void MoveAdvancedLineNumericField(int direction)
        {
            if (direction >= 0 && _advancedLineNumericActiveField == 0)
            {
                if (!_advancedLineLengthLocked || !TryParsePositiveShapeValue(_advancedLineLengthInput, out _))
                {
                    UpdateStatus("Linea: inserisci prima una lunghezza valida.");
                    UpdateAdvancedLineNumericPreview();
                    return;
                }

                _advancedLineNumericActiveField = 1;
            }
            else if (direction < 0 && _advancedLineNumericActiveField == 1)
            {
                _advancedLineNumericActiveField = 0;
            }
            else
            {
                _advancedLineNumericActiveField = _advancedLineNumericActiveField == 0 ? 1 : 0;
            }

            UpdateAdvancedLineNumericStatus();
            UpdateAdvancedLineNumericPreview();
        }

        /// <summary>
        /// Recomputes the constrained endpoint from the last pointer position and stores it as the
        /// last preview point, then redraws the preview, the guide label and the status.
        /// </summary>
        private void UpdateAdvancedLineNumericPreview()
        {
            if (!IsAdvancedLineNumericContext())
                return;

            System.Windows.Point virtualPoint = ApplyAdvancedLineNumericPoint(_advancedLineNumericLastPointerPoint);
            _activeLinePathLastPreviewPoint = virtualPoint;
            UpdateAdvancedLinePreview(virtualPoint);
            ShowAdvancedLineCreationMeasurementGuide(virtualPoint);
            UpdateAdvancedLineNumericStatus();
        }

        /// <summary>
        /// Shows the active field's text with its unit, or "..." when empty; a length of "25" reads
        /// as "lunghezza 25 mm".
        /// </summary>
        private void UpdateAdvancedLineNumericStatus()
        {
            if (!_advancedLineNumericInputActive)
                return;

            string field = _advancedLineNumericActiveField == 0 ? "lunghezza" : "angolo";
            string value = _advancedLineNumericActiveField == 0 ? _advancedLineLengthInput : _advancedLineAngleInput;
            string suffix = _advancedLineNumericActiveField == 0 ? " mm" : "°";
            UpdateStatus(Loc.F("Status.069", $"Linea: {field} {(string.IsNullOrWhiteSpace(value) ? "..." : value + suffix)} | TAB cambia campo | INVIO crea la linea | ESC annulla"));
        }

        /// <summary>
        /// The guide shows when creation labels are enabled or numeric entry is active. When the
        /// CAD dynamic input context applies, only the old guide is hidden and nothing is added
        /// here.
        /// </summary>
        private void ShowAdvancedLineCreationMeasurementGuide(System.Windows.Point endpoint)
        {
            if ((!ShouldShowCreationLabels() && !_advancedLineNumericInputActive) || !IsAdvancedLineNumericContext() || WorkspaceCanvas == null)
                return;

            HideSnapCadGuide();

            if (HasCadDynamicInputContext())
                return;

            System.Windows.Point anchor = _activeLinePathNodes[_activeLinePathNodes.Count - 1];
            System.Windows.Vector current = endpoint - anchor;
            double length = current.Length;
            // The angle is measured counterclockwise from +X with Y negated. A pointer at anchor
            // plus (3,-4) gives length 5 and about 53.13°.
            double angleDegrees = NormalizeDegrees(-Math.Atan2(current.Y, current.X) * 180.0 / Math.PI);

            // Typed text is shown verbatim instead of the measured value, and the active field is
            // wrapped as "[25|]".
            string lengthText = string.IsNullOrWhiteSpace(_advancedLineLengthInput) ? length.ToString("0.###", CultureInfo.CurrentCulture) : _advancedLineLengthInput;
            string angleText = string.IsNullOrWhiteSpace(_advancedLineAngleInput) ? angleDegrees.ToString("0.###", CultureInfo.CurrentCulture) : _advancedLineAngleInput;
            string displayLength = _advancedLineNumericInputActive && _advancedLineNumericActiveField == 0 ? "[" + lengthText + "|]" : lengthText;
            string displayAngle = _advancedLineNumericInputActive && _advancedLineNumericActiveField == 1 ? "[" + angleText + "|]" : angleText;
            // An explicit positive Width or Height is used when set; otherwise the actual size is
            // used, with a floor of 400.
            double canvasWidth = !double.IsNaN(WorkspaceCanvas.Width) && WorkspaceCanvas.Width > 0 ? WorkspaceCanvas.Width : Math.Max(400, WorkspaceCanvas.ActualWidth);
            double canvasHeight = !double.IsNaN(WorkspaceCanvas.Height) && WorkspaceCanvas.Height > 0 ? WorkspaceCanvas.Height : Math.Max(400, WorkspaceCanvas.ActualHeight);

            AddSnapCadGuideElement(CreateCreationSideMeasurementLabel(
                endpoint,
                $"L {displayLength} mm   ∠ {displayAngle}°",
                canvasWidth,
                canvasHeight,
                CreationMeasurementLabelPlacement.Pointer));
        }

        /// <summary>
        /// Clears all numeric entry state, including the last pointer point, which becomes (0,0).
        /// It does not touch the mouse cursor override.
        /// </summary>
        private void ResetAdvancedLineNumericInputState()
        {
            _advancedLineNumericInputActive = false;
            _advancedLineNumericActiveField = 0;
            _advancedLineLengthInput = string.Empty;
            _advancedLineAngleInput = string.Empty;
            _advancedLineLengthLocked = false;
            _advancedLineAngleLocked = false;
            _advancedLineNumericLastPointerPoint = default;
        }

    }
}
