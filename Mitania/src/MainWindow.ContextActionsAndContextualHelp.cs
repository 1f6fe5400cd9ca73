/*
 * Implements the canvas context-menu actions and the contextual help system for the main window.
 * The menu actions each save an undo state, change the selected items or a layer, then refresh the
 * inspector, the panels and the render. Contextual help is a mode: while it is active, the preview
 * mouse handlers highlight the control under the pointer and intercept clicks. A click on a
 * control opens the best-matching article from a manual parsed once into a cached list, or a
 * fallback card built from the control's tooltip. Help state lives in shared fields: the active
 * flag, the saved cursor, the cached articles and the current article.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mitania.Licensing;

namespace Mitania
{
    public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        /// <summary>
        /// One section of the manual: a heading at level 2 to 4 and the text beneath it, with the
        /// parent heading's title and the combined text used for matching.
        /// </summary>
        sealed class ContextualHelpArticle
        {
            /// <summary>
            /// Number of '#' characters in the heading, 2 to 4; deeper sections score higher and
            /// win ties.
            /// </summary>
            public int Level;
            public string Title = string.Empty;
            public string ParentTitle = string.Empty;
            /// <summary>
            /// Raw markdown under the heading, up to the next heading of the same or a higher rank,
            /// so it includes nested subsections.
            /// </summary>
            public string Body = string.Empty;
            /// <summary>
            /// Title, parent title and markup-stripped body joined with spaces; it is the fallback
            /// text for substring and word matching.
            /// </summary>
            public string SearchText = string.Empty;
        }

        /// <summary>
        /// Intermediate record of a heading found while parsing, kept only to compute article
        /// bodies and parents.
        /// </summary>
        sealed class ContextualHelpHeading
        {
            public ContextualHelpHeading(int lineIndex, int level, string title)
            {
                LineIndex = lineIndex;
                Level = level;
                Title = title;
            }

            public int LineIndex;
            public int Level;
            public string Title;
        }

        #region Context menu actions

        /// <summary>
        /// Resolves a layer in three steps: the default layer id for the operation, then the
        /// lowest-Order layer with that operation, and only then a newly created layer.
        /// </summary>
        WorkspaceLayer EnsureWorkspaceLayerForOperation(OperationKind operation)
        {
            EnsureDefaultWorkspaceLayers();
            string layerId = GetDefaultLayerIdForOperation(operation);
            WorkspaceLayer layer = GetLayerById(layerId);
            if (layer != null)
                return layer;

            WorkspaceLayer existing = _workspaceLayers
                .OrderBy(candidate => candidate.Order)
                .FirstOrDefault(candidate => candidate.Operation == operation);
            if (existing != null)
                return existing;

            // The new layer's order starts at the current count, so it goes last; the normalize
            // calls then reconcile orders and operation colours across all layers.
            WorkspaceLayer created = CreateDefaultLayer(operation, _workspaceLayers.Count);
            _workspaceLayers.Add(created);
            NormalizeLayerOrders();
            NormalizeLayerOperationColors();
            return created;
        }

        void AssignSelectedItemsToLayer(string layerId)
        {
            IReadOnlyList<WorkspaceItem> items = GetSelectedItems();
            // Layer ids are matched ordinally, so the match is case-sensitive.
            WorkspaceLayer layer = _workspaceLayers.FirstOrDefault(candidate => string.Equals(candidate.Id, layerId, StringComparison.Ordinal));
            // Returning before SaveStateForUndo means no empty undo step is recorded when nothing
            // is selected or the id is unknown.
            if (items.Count == 0 || layer == null)
                return;

            SaveStateForUndo("AssignSelectedItemsToLayer");
            foreach (WorkspaceItem item in items)
            {
                item.LayerId = layer.Id;
                // Assigning reattaches the item and makes its operation follow the layer, so any
                // previous operation on the item is overwritten.
                item.IsLayerDetached = false;
                item.Operation = layer.Operation;
                ApplyItemToVisual(item, true, true);
            }

            SelectWorkspaceLayer(layer.Id);
            RefreshLayerRowsPanel();
            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();
            UpdateStatus(items.Count == 1
                ? Loc.F("FinalDynamic.012", $"Oggetto assegnato al layer {layer.Name}.")
                : Loc.F("FinalDynamic.013", $"{items.Count} oggetti assegnati al layer {layer.Name}."));
        }

        /// <summary>
        /// For a selected text item this only switches the current tool to Nodes; it is ignored for
        /// other kinds or with no selection.
        /// </summary>
        void ConvertSelectedTextToPathFromContext(object sender, RoutedEventArgs e)
        {
            if (_selectedItem == null || _selectedItem.Kind != WorkspaceItemKind.Text)
                return;

            SetCurrentTool(WorkspaceTool.Nodes);
        }

        void TraceSelectedImageFromContext(object sender, RoutedEventArgs e)
        {
            TraceSelectedImage_Click(sender, e);
        }

        void RotateSelectedItemsFromContext(double deltaDegrees)
        {
            IReadOnlyList<WorkspaceItem> items = GetSelectedItems();
            if (items.Count == 0)
                return;

            // The undo snapshot is taken once for the whole batch, so a single undo reverts every
            // rotated item.
            SaveStateForUndo("RotateSelectedItemsFromContext");
            foreach (WorkspaceItem item in items)
            {
                // Locked items are skipped silently but still count toward the early-return check
                // above.
                if (IsItemLocked(item))
                    continue;

                item.RotationDegrees = NormalizeDegrees(item.RotationDegrees + deltaDegrees);
                ApplyItemToVisual(item, true, true);
            }

            RefreshSelectionVisuals();
            UpdateInspector();
            QueueSkiaWorkspaceRenderRefresh();
            // The message is chosen by the sign of the delta only.
            UpdateStatus(deltaDegrees > 0 ? "Rotazione +90° applicata." : "Rotazione -90° applicata.");
        }

        void ToggleSelectedItemAspectLockFromContext()
        {
            if (_selectedItem == null)
                return;

            SetSelectedItemAspectLockFromContext(!_selectedItem.LockAspectRatio);
        }

        void SetSelectedItemAspectLockFromContext(bool locked)
        {
            // Text and image items are excluded, so the toggle does nothing for them and no undo
            // step is saved.
            if (_selectedItem == null
                || _selectedItem.Kind == WorkspaceItemKind.Text
                || _selectedItem.Kind == WorkspaceItemKind.Image)
                return;

            SaveStateForUndo("SetSelectedItemAspectLockFromContext");
            _selectedItem.LockAspectRatio = locked;
            UpdateInspector();
            UpdateStatus(locked ? "Proporzioni bloccate." : "Proporzioni sbloccate.");
        }

        void SelectItemsMatchingFromContext(Func<WorkspaceItem, bool> predicate)
        {
            // Only visible items can be selected; hidden ones are filtered out before the
            // predicate runs.
            List<WorkspaceItem> matches = _workspaceItems
                .Where(item => IsItemVisible(item) && predicate(item))
                .ToList();
            // The last match becomes the primary selected item; with no matches an empty list and
            // null are passed.
            SetSelection(matches, matches.LastOrDefault());
            UpdateStatus(matches.Count == 1
                ? "1 oggetto selezionato."
                : Loc.F("FinalDynamic.014", $"{matches.Count} oggetti selezionati."));
        }

        void SetLayerVisibilityFromContext(string layerId, bool isVisible)
        {
            WorkspaceLayer layer = GetLayerById(layerId);
            // An unchanged value returns early, so repeating the same menu choice adds no undo
            // step.
            if (layer == null || layer.IsVisible == isVisible)
                return;

            SaveStateForUndo("SetLayerVisibilityFromContext");
            layer.IsVisible = isVisible;
            // The touched layer becomes the selected layer so the operation panel shows it.
            _selectedLayerId = layer.Id;
            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();
            UpdateStatus(isVisible
                ? Loc.F("FinalDynamic.015", $"Layer visibile: {layer.Name}.")
                : Loc.F("FinalDynamic.016", $"Layer nascosto: {layer.Name}."));
        }

        void SetLayerLockFromContext(string layerId, bool isLocked)
        {
            WorkspaceLayer layer = GetLayerById(layerId);
            // Locking does not queue a render refresh, unlike the visibility change above.
            if (layer == null || layer.IsLocked == isLocked)
                return;

            SaveStateForUndo("SetLayerLockFromContext");
            layer.IsLocked = isLocked;
            _selectedLayerId = layer.Id;
            UpdateOperationPanelUI();
            UpdateStatus(isLocked ? "Layer bloccato: " + layer.Name + "." : "Layer sbloccato: " + layer.Name + ".");
        }

        void SetLayerOutputFromContext(string layerId, bool isOutputEnabled)
        {
            WorkspaceLayer layer = GetLayerById(layerId);
            // Output inclusion affects which layers go into the job, so only the panel is
            // refreshed, not the canvas render.
            if (layer == null || layer.IsOutputEnabled == isOutputEnabled)
                return;

            SaveStateForUndo("SetLayerOutputFromContext");
            layer.IsOutputEnabled = isOutputEnabled;
            _selectedLayerId = layer.Id;
            UpdateOperationPanelUI();
            UpdateStatus(isOutputEnabled
                ? Loc.F("FinalDynamic.017", $"Layer incluso nel job: {layer.Name}.")
                : Loc.F("FinalDynamic.018", $"Layer escluso dal job: {layer.Name}."));
        }

        #endregion

        #region Contextual help

        void ContextualHelpModeButton_Click(object sender, RoutedEventArgs e)
        {
            // The toggle button's checked state drives the mode, so checking enters picking and
            // unchecking leaves it with a status message.
            if (ContextualHelpModeButton.IsChecked == true)
                ActivateContextualHelpMode(hideOpenPanel: true);
            else
                DeactivateContextualHelpMode(showStatus: true);
        }

        void OpenContextualHelpMode_Click(object sender, RoutedEventArgs e)
        {
            ActivateContextualHelpMode(hideOpenPanel: true);
        }

        void ActivateContextualHelpMode(bool hideOpenPanel)
        {
            if (hideOpenPanel)
                ContextualHelpPanel.Visibility = Visibility.Collapsed;

            // The cursor is saved only on the first activation; saving again would store the Help
            // cursor and leave it in place after leaving the mode.
            if (!_contextualHelpModeActive)
                _contextualHelpPreviousCursor = Mouse.OverrideCursor;

            _contextualHelpModeActive = true;
            ContextualHelpModeButton.IsChecked = true;
            ContextualHelpModeBanner.Visibility = Visibility.Visible;
            Mouse.OverrideCursor = Cursors.Help;
            UpdateStatus(Loc.T("Guida contestuale attiva: clicca un comando per leggerne la funzione. Esc annulla."));
        }

        void DeactivateContextualHelpMode(bool showStatus)
        {
            // When the mode is already off, the button, banner and highlight are still reset so
            // the UI matches the flag, but the cursor is left untouched.
            if (!_contextualHelpModeActive)
            {
                ContextualHelpModeButton.IsChecked = false;
                ContextualHelpModeBanner.Visibility = Visibility.Collapsed;
                RemoveContextualHelpHighlight();
                return;
            }

            _contextualHelpModeActive = false;
            ContextualHelpModeButton.IsChecked = false;
            ContextualHelpModeBanner.Visibility = Visibility.Collapsed;
            // Restores whatever override was present before help mode began, which may be null.
            Mouse.OverrideCursor = _contextualHelpPreviousCursor;
            _contextualHelpPreviousCursor = null;
            RemoveContextualHelpHighlight();
            if (showStatus)
                UpdateStatus(Loc.T("Guida contestuale chiusa."));
        }

        void ContextualHelp_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!_contextualHelpModeActive)
                return;

            DependencyObject source = e.OriginalSource as DependencyObject;
            // Clicks on the mode button and on the help panel pass through, so the user can still
            // turn the mode off or use the panel.
            if (IsContextualHelpDescendantOf(source, ContextualHelpModeButton)
                || IsContextualHelpDescendantOf(source, ContextualHelpPanel))
                return;

            // Marked handled before any branch so the clicked control never runs its normal
            // command while picking.
            e.Handled = true;
            if (e.ChangedButton != MouseButton.Left)
            {
                UpdateStatus(Loc.T("Guida contestuale: usa il clic sinistro sul comando da spiegare oppure Esc per uscire."));
                return;
            }

            FrameworkElement target = FindContextualHelpTarget(source);
            // Buttons that open a tool popup show the popup instead and keep help mode active, so
            // the user can pick an item inside it.
            if (target != null && TryOpenContextualHelpContainer(target))
                return;

            // Leaving the mode first restores the cursor before the panel opens; target may be
            // null, which leads to a fallback card.
            DeactivateContextualHelpMode(showStatus: false);
            OpenContextualHelpForElement(target);
        }

        bool TryOpenContextualHelpContainer(FrameworkElement target)
        {
            // The element name selects the popup; each case closes the other flyouts first so only
            // one popup is open at a time.
            switch (target.Name)
            {
                case "NodesToolButton":
                    ShapeToolPopup.IsOpen = false;
                    CloseMeasureToolFlyout();
                    CloseNodesToolFlyout();
                    // The flyout is rebuilt on every open rather than reused.
                    _nodesToolFlyout = BuildNodesToolFlyout();
                    _nodesToolFlyout.IsOpen = true;
                    RemoveContextualHelpHighlight();
                    UpdateStatus(Loc.T("Guida contestuale: scegli nel popup lo strumento Nodi da spiegare."));
                    return true;

                case "MeasureToolButton":
                    ShapeToolPopup.IsOpen = false;
                    CloseNodesToolFlyout();
                    CloseMeasureToolFlyout();
                    _measureToolFlyout = BuildMeasureToolFlyout();
                    _measureToolFlyout.IsOpen = true;
                    RemoveContextualHelpHighlight();
                    UpdateStatus(Loc.T("Guida contestuale: scegli nel popup lo strumento Misure da spiegare."));
                    return true;

                case "RectToolButton":
                    CloseNodesToolFlyout();
                    CloseMeasureToolFlyout();
                    ShapeToolPopup.IsOpen = true;
                    RemoveContextualHelpHighlight();
                    UpdateStatus(Loc.T("Guida contestuale: scegli nel popup la forma da spiegare."));
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns false when help mode is off, which tells flyout buttons to run their normal tool
        /// action instead.
        /// </summary>
        bool TryHandleContextualHelpFlyoutSelection(string topic, Action closeFlyout)
        {
            if (!_contextualHelpModeActive)
                return false;

            // The flyout is closed before help mode ends, so the popup does not stay on screen
            // behind the help panel.
            closeFlyout();
            DeactivateContextualHelpMode(showStatus: false);

            ContextualHelpArticle article = FindContextualHelpArticle(topic);
            if (article != null)
                OpenContextualHelpArticle(article);
            else
                ShowContextualHelpFallback(topic, "Consulta la guida completa per i dettagli di questo strumento.", "Strumenti");

            return true;
        }

        void ShapeFlyoutTool_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement element))
                return;

            // The shape name comes from Tag, then ToolTip, then the element label, and the same
            // string serves both as help topic and as the switch key below.
            string requestedShape = element.Tag?.ToString() ?? element.ToolTip?.ToString() ?? GetContextualHelpElementLabel(element);
            if (TryHandleContextualHelpFlyoutSelection(requestedShape, () => ShapeToolPopup.IsOpen = false))
            {
                // In help mode the click is consumed here and no tool is activated.
                e.Handled = true;
                return;
            }

            switch (requestedShape)
            {
                case "Rettangolo":
                    RectTool_Click(sender, e);
                    break;

                case "Ellisse":
                    ShapeToolPopup.IsOpen = false;
                    EllipseTool_Click(sender, e);
                    break;

                case "Triangolo":
                    TriangleTool_Click(sender, e);
                    break;

                case "Pentagono":
                    PentagonTool_Click(sender, e);
                    break;

                case "Esagono":
                    HexagonTool_Click(sender, e);
                    break;

                case "Ottagono":
                    OctagonTool_Click(sender, e);
                    break;

                case "Decagono":
                    DecagonTool_Click(sender, e);
                    break;

                case "Stella":
                    StarTool_Click(sender, e);
                    break;

                case "Doppia stella":
                    DoubleStarTool_Click(sender, e);
                    break;
            }
        }

        void ContextualHelp_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_contextualHelpModeActive)
                return;

            // The highlight follows the pointer; over the mode button or the help panel it is
            // cleared rather than moved.
            DependencyObject source = e.OriginalSource as DependencyObject;
            if (IsContextualHelpDescendantOf(source, ContextualHelpModeButton)
                || IsContextualHelpDescendantOf(source, ContextualHelpPanel))
            {
                RemoveContextualHelpHighlight();
                return;
            }

            ShowContextualHelpHighlight(FindContextualHelpTarget(source));
        }

        bool TryHandleContextualHelpKey(System.Windows.Input.KeyEventArgs e)
        {
            // With Alt held WPF reports Key.System and puts the real key in SystemKey, so F1 and
            // Escape are recognised in that case too.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.F1)
            {
                // The control under the mouse is preferred over the focused one; if neither yields
                // a help query, F1 enters picking mode instead.
                FrameworkElement target = FindContextualHelpTarget(Mouse.DirectlyOver as DependencyObject)
                                         ?? FindContextualHelpTarget(Keyboard.FocusedElement as DependencyObject);
                if (target != null && GetContextualHelpQuery(target) != null)
                {
                    DeactivateContextualHelpMode(showStatus: false);
                    OpenContextualHelpForElement(target);
                }
                else
                {
                    ActivateContextualHelpMode(hideOpenPanel: true);
                }
                e.Handled = true;
                return true;
            }

            // Escape first leaves picking mode; only when the mode is off does it close an open
            // help panel, so one press does one thing.
            if (key == Key.Escape && _contextualHelpModeActive)
            {
                DeactivateContextualHelpMode(showStatus: true);
                e.Handled = true;
                return true;
            }

            if (key == Key.Escape && ContextualHelpPanel.Visibility == Visibility.Visible)
            {
                CloseContextualHelpPanel();
                e.Handled = true;
                return true;
            }

            // False lets the caller continue its own key handling.
            return false;
        }

        void CloseContextualHelpPanel_Click(object sender, RoutedEventArgs e)
        {
            CloseContextualHelpPanel();
        }

        void CloseContextualHelpPanel()
        {
            ContextualHelpPanel.Visibility = Visibility.Collapsed;
            UpdateStatus(Loc.T("Guida contestuale chiusa."));
        }

        void SelectAnotherContextualHelpTarget_Click(object sender, RoutedEventArgs e)
        {
            ActivateContextualHelpMode(hideOpenPanel: true);
        }

        void SearchContextualHelp_Click(object sender, RoutedEventArgs e)
        {
            SearchAndOpenContextualHelp(ContextualHelpSearchTextBox.Text);
        }

        void ContextualHelpSearchTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            SearchAndOpenContextualHelp(ContextualHelpSearchTextBox.Text);
            e.Handled = true;
        }

        void SearchAndOpenContextualHelp(string query)
        {
            EnsureContextualHelpArticles();
            // A blank query opens the interface map article; if that article is missing,
            // OpenContextualHelpArticle receives null and shows the generic card.
            if (string.IsNullOrWhiteSpace(query))
            {
                OpenContextualHelpArticle(FindContextualHelpArticle("Mappa completa dell’interfaccia"));
                return;
            }

            ContextualHelpArticle article = FindContextualHelpArticle(query);
            if (article != null)
                OpenContextualHelpArticle(article);
            else
                ShowContextualHelpFallback(
                    Loc.T("Argomento non trovato"),
                    Loc.F("ContextHelp.FeatureAwareNoResult", $"Nella guida non è presente un argomento specifico per “{query}”. Prova una parola più breve oppure apri la guida completa."),
                    Loc.T("Ricerca"));
        }

        void OpenFullGuideFromContext_Click(object sender, RoutedEventArgs e)
        {
            // The current article's title is preferred; after a fallback card the article is null,
            // so the search box text is passed instead.
            string query = _contextualCurrentArticle?.Title;
            if (string.IsNullOrWhiteSpace(query))
                query = ContextualHelpSearchTextBox.Text;

            VectorforgeHelpWindow helpWindow = new VectorforgeHelpWindow(
                query,
                _uiPreferences.Theme == ThemeMode.Light,
                featureId => IsProFeatureAvailable(featureId));
            helpWindow.Owner = this;
            helpWindow.Show();
        }

        void OpenContextualHelpForElement(FrameworkElement element)
        {
            // A direct article is tried only when the element yields a non-blank query; otherwise
            // the label and tooltip become a fallback card.
            string query = element == null ? null : GetContextualHelpQuery(element);
            if (!string.IsNullOrWhiteSpace(query))
            {
                ContextualHelpArticle directArticle = FindContextualHelpArticle(query);
                if (directArticle != null)
                {
                    OpenContextualHelpArticle(directArticle);
                    return;
                }
            }

            string title = GetContextualHelpElementLabel(element);
            // The element's tooltip text becomes the card description when present.
            string description = element?.ToolTip?.ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(description))
                description = "Questo elemento non ha ancora una scheda dedicata. La guida completa contiene la descrizione dei menu, delle toolbar e dei flussi operativi di Vectorforge.";

            ShowContextualHelpFallback(title, description, "Interfaccia");
        }

        void OpenContextualHelpArticle(ContextualHelpArticle article)
        {
            if (article == null)
            {
                ShowContextualHelpFallback("Guida contestuale", "Seleziona un comando con il pulsante ? GUIDA oppure cerca un argomento.", "Guida");
                return;
            }

            _contextualCurrentArticle = article;
            ContextualHelpTitleTextBlock.Text = article.Title;
            ContextualHelpBreadcrumbTextBlock.Text = string.IsNullOrWhiteSpace(article.ParentTitle)
                ? "Guida Vectorforge"
                : "Guida  ›  " + article.ParentTitle;
            // The search box is cleared so the next search starts empty after an article opens.
            ContextualHelpSearchTextBox.Text = string.Empty;
            RenderContextualHelpMarkdown(article.Body);
            ContextualHelpPanel.Visibility = Visibility.Visible;
            UpdateStatus(Loc.F("FinalDynamic.093", $"Guida aperta: {article.Title}."));
        }

        void ShowContextualHelpFallback(string title, string description, string breadcrumb)
        {
            // Clearing the current article makes the full-guide button fall back to the search box
            // text.
            _contextualCurrentArticle = null;
            ContextualHelpTitleTextBlock.Text = title;
            ContextualHelpBreadcrumbTextBlock.Text = Loc.F("Direct.001", $"Guida  ›  {breadcrumb}");
            ContextualHelpContentPanel.Children.Clear();
            ContextualHelpContentPanel.Children.Add(CreateContextualHelpParagraph(description));

            Border callout = new Border
            {
                Background = ContextualHelpResourceBrush("ContextHelpCalloutBackgroundBrush", "#FF102D42"),
                BorderBrush = ContextualHelpResourceBrush("ContextHelpCalloutBorderBrush", "#FF356D94"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 10, 0, 0),
                Child = CreateContextualHelpParagraph("Premi Seleziona altro per indicare un altro controllo, oppure Apri guida per consultare il manuale completo.")
            };
            ContextualHelpContentPanel.Children.Add(callout);
            ContextualHelpPanel.Visibility = Visibility.Visible;
            UpdateStatus(Loc.F("FinalDynamic.093", $"Guida aperta: {title}."));
        }

        void RefreshFeatureAwareHelpForCurrentEdition()
        {
            // Dropping the cache and the loaded flag makes the next lookup reparse the manual with
            // the current feature availability.
            _contextualHelpArticles.Clear();
            _contextualHelpArticlesLoaded = false;
            _contextualCurrentArticle = null;

            // An open panel is hidden because its text came from the previous article set.
            if (ContextualHelpPanel != null && ContextualHelpPanel.Visibility == Visibility.Visible)
                ContextualHelpPanel.Visibility = Visibility.Collapsed;

            // Open help windows owned by this window are refreshed too.
            foreach (VectorforgeHelpWindow helpWindow in OwnedWindows.OfType<VectorforgeHelpWindow>())
                helpWindow.RefreshFeatureAvailability();
        }

        void EnsureContextualHelpArticles()
        {
            if (_contextualHelpArticlesLoaded)
                return;

            // The flag is set before parsing, so the manual is read at most once until the cache
            // is reset.
            _contextualHelpArticlesLoaded = true;
            string text = VectorforgeHelpWindow.LoadManualTextForFeatures(featureId => IsProFeatureAvailable(featureId));
            // CRLF is normalized first so splitting on '\n' gives one entry per line.
            string[] lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
            List<ContextualHelpHeading> headings = new List<ContextualHelpHeading>();
            // Only '##' to '####' headings followed by whitespace count; '#' and '#####' lines
            // stay part of a body, and the level is the hash count.
            Regex headingRegex = new Regex(@"^(#{2,4})\s+(.+?)\s*$", RegexOptions.Compiled);

            for (int i = 0; i < lines.Length; i++)
            {
                Match match = headingRegex.Match(lines[i]);
                if (match.Success)
                    headings.Add(new ContextualHelpHeading(i, match.Groups[1].Value.Length, StripContextualHelpMarkdown(match.Groups[2].Value)));
            }

            for (int i = 0; i < headings.Count; i++)
            {
                ContextualHelpHeading heading = headings[i];
                int end = lines.Length;
                for (int j = i + 1; j < headings.Count; j++)
                {
                    if (headings[j].Level <= heading.Level)
                    {
                        end = headings[j].LineIndex;
                        break;
                    }
                }

                // Skip past the heading line and take the lines up to, but not including, the end
                // heading; for A above that is Skip(1).Take(6).
                string body = string.Join("\n", lines.Skip(heading.LineIndex + 1).Take(end - heading.LineIndex - 1)).Trim();
                string parent = string.Empty;
                // The parent is the nearest earlier heading with a smaller level; top-level
                // headings get an empty parent.
                for (int j = i - 1; j >= 0; j--)
                {
                    if (headings[j].Level < heading.Level)
                    {
                        parent = headings[j].Title;
                        break;
                    }
                }

                _contextualHelpArticles.Add(new ContextualHelpArticle
                {
                    Level = heading.Level,
                    Title = heading.Title,
                    ParentTitle = parent,
                    Body = body,
                    SearchText = heading.Title + " " + parent + " " + StripContextualHelpMarkdown(body)
                });
            }
        }

        ContextualHelpArticle FindContextualHelpArticle(string query)
        {
            EnsureContextualHelpArticles();

            // The query is scored twice, as returned by Loc.T and as given, and each article keeps
            // the higher of the two scores.
            string translatedQuery = Loc.T(query);
            string normalizedQuery = NormalizeContextualHelpText(translatedQuery);
            string normalizedItalianQuery = NormalizeContextualHelpText(query);
            // Only the Loc.T form is checked for blank; a blank result returns null before any
            // scoring.
            if (string.IsNullOrWhiteSpace(normalizedQuery))
                return null;

            string[] words = normalizedQuery.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string[] italianWords = normalizedItalianQuery.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return _contextualHelpArticles
                .Select(article => new { Article = article, Score = Math.Max(ScoreContextualHelpArticle(article, normalizedQuery, words), ScoreContextualHelpArticle(article, normalizedItalianQuery, italianWords)) })
                .Where(result => result.Score > 0)
                .OrderByDescending(result => result.Score)
                .ThenByDescending(result => result.Article.Level)
                .Select(result => result.Article)
                .FirstOrDefault();
        }

        static int ScoreContextualHelpArticle(ContextualHelpArticle article, string query, string[] words)
        {
            string title = NormalizeContextualHelpText(article.Title);
            string search = NormalizeContextualHelpText(article.SearchText);
            // Deeper headings gain 10 per level, e.g. a level 3 exact title match scores 10030 and
            // a level 2 one 10020.
            int levelBonus = article.Level * 10;

            // Tiers in descending strength: exact title, title prefix, title contains query, query
            // contains a title of 4 or more characters, then the full search text contains the
            // query.
            if (title == query)
                return 10000 + levelBonus;
            if (title.StartsWith(query, StringComparison.Ordinal))
                return 8500 + levelBonus;
            if (title.Contains(query, StringComparison.Ordinal))
                return 7500 + levelBonus;
            if (query.Contains(title, StringComparison.Ordinal) && title.Length >= 4)
                return 6500 + levelBonus;
            if (search.Contains(query, StringComparison.Ordinal))
                return 4000 + levelBonus;

            // Words of two characters or fewer are ignored, and every longer word must be found.
            // Each matched word adds 100.
            int significant = words.Count(word => word.Length > 2);
            // Example: query 'taglio laser ok' has two significant words; if both appear in the
            // search text, a level 2 article scores 2000 + 200 + 20 = 2220, and if either is
            // missing it scores 0.
            int matched = words.Count(word => word.Length > 2 && search.Contains(word, StringComparison.Ordinal));
            if (matched == significant && matched > 0)
                return 2000 + matched * 100 + levelBonus;
            return 0;
        }

        FrameworkElement FindContextualHelpTarget(DependencyObject source)
        {
            DependencyObject current = source;
            // The walk is capped at 40 ancestors, and each step goes through
            // GetContextualHelpParent rather than a fixed tree.
            for (int depth = 0; current != null && depth < 40; depth++, current = GetContextualHelpParent(current))
            {
                if (current is FrameworkElement element
                    && element != this
                    && !string.IsNullOrWhiteSpace(GetContextualHelpQuery(element)))
                {
                    return element;
                }
            }
            return null;
        }

        void CloseNodesToolFlyout()
        {
            if (_nodesToolFlyout != null)
                _nodesToolFlyout.IsOpen = false;
        }

        void CloseMeasureToolFlyout()
        {
            if (_measureToolFlyout != null)
                _measureToolFlyout.IsOpen = false;
        }

        /// <summary>
        /// The measure counterpart of the nodes flyout: distance and angle measurement above the
        /// measure button, with the same contextual-help hook on each button.
        /// </summary>
        System.Windows.Controls.Primitives.Popup BuildMeasureToolFlyout()
        {
            // Horizontal row that holds one button per measuring tool.
            var flyout = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(4)
            };

            // Each entry pairs a tooltip with a glyph and a handler; the raw tooltip string is
            // also the help topic looked up when the button is clicked in help mode.
            foreach (var (tooltip, glyph, action) in new (string, string, RoutedEventHandler)[]
                     {
                         ("Misura distanza", "↔", MeasureTool_Click),
                         ("Misura angolo", "∠", AngleMeasureTool_Click)
                     })
            {
                var icon = new TextBlock
                {
                    Text = glyph,
                    FontSize = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var button = new Button
                {
                    Width = 34,
                    Height = 32,
                    Margin = new Thickness(2, 0, 2, 0),
                    Padding = new Thickness(0),
                    ToolTip = Loc.T(tooltip),
                    Content = icon
                };
                // The dock button style is applied only if the resource exists; the theme call
                // follows so its colours are set on the styled button.
                if (TryFindResource("DockToolButtonStyle") is Style dockButtonStyle)
                    button.Style = dockButtonStyle;
                ApplyToolFlyoutButtonTheme(button, icon);
                // In help mode the click opens help and is consumed; otherwise the flyout closes
                // before the tool handler runs.
                button.Click += (s, e) =>
                {
                    if (TryHandleContextualHelpFlyoutSelection(tooltip, CloseMeasureToolFlyout))
                    {
                        e.Handled = true;
                        return;
                    }

                    CloseMeasureToolFlyout();
                    action(s, e);
                };
                flyout.Children.Add(button);
            }

            // StaysOpen false closes the popup on an outside click, and the negative offset lifts
            // it 8 units above the measure button.
            return new System.Windows.Controls.Primitives.Popup
            {
                AllowsTransparency = true,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
                PlacementTarget = MeasureToolButton,
                StaysOpen = false,
                PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade,
                Child = new Border
                {
                    Background = GetToolFlyoutBackgroundBrush(),
                    BorderBrush = GetToolFlyoutBorderBrush(),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(3),
                    Child = flyout
                },
                VerticalOffset = -8
            };
        }

        #endregion
    }
}
