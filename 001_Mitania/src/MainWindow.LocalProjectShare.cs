using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Mitania.Licensing;
using Mitania.Localization;
using System.Collections;

namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// Handlers are attached here, and the menu is changed only once Loaded fires.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            Loaded += MainWindow_LocalProjectShareLoaded;
            Closed += MainWindow_LocalProjectShareClosed;
        }

        private void MainWindow_LocalProjectShareLoaded(object? sender, RoutedEventArgs e)
        {
            if (IsProFeatureAvailable(ProductFeature.LocalProjectShare))
            {
                InjectLocalProjectShareMenuItem();
            }
        }

        private void MainWindow_LocalProjectShareClosed(object? sender, EventArgs e)
        {
            // The share receiver is always stopped when the window closes.
            StopLocalProjectShareReceiver();
        }

        /// <summary>
        /// Cancels the receive loop and closes the listener; safe when nothing is listening.
        /// </summary>
        private void StopLocalProjectShareReceiver()
        {
            try { _localProjectShareReceiverCts?.Cancel(); } catch (ObjectDisposedException) { }
            _localProjectShareListener?.Stop();
            _localProjectShareReceiverCts?.Dispose();
            _localProjectShareReceiverCts = null;
            _localProjectShareListener = null;
            _localProjectShareListenerTask = null;
        }

        private void InjectLocalProjectShareMenuItem()
        {
            // Safe to call repeatedly. The flag and the Tag check both stop a second copy from
            // being inserted.
            if (_localProjectShareMenuInjected) return;

            var fileMenu = FindMenuItemByHeader(this, "File");
            if (fileMenu is null) return;

            foreach (var item in fileMenu.Items)
            {
                // Items are matched by Tag, not Header, because the Header text is localized.
                if (item is MenuItem existing &&
                    string.Equals(existing.Tag as string, "MitaniaLocalProjectShare", StringComparison.Ordinal))
                {
                    _localProjectShareMenuInjected = true;
                    return;
                }
            }

            var menuItem = new MenuItem
            {
                Header = Loc.T("Condividi progetto in rete locale..."),
                Tag = "MitaniaLocalProjectShare",
                ToolTip = Loc.T("Invia o riceve il progetto aperto tra due PC Mitania sulla stessa rete locale."),
                Style = TryFindResource("ModernMenuItemStyle") as Style
            };
            menuItem.Click += OpenLocalProjectShareDialog_Click;

            // The new item goes after "Salva con nome" with a separator right below it.
            int insertIndex = FindFileMenuInsertIndex(fileMenu);
            var separator = new Separator { Style = TryFindResource("ModernMenuSeparatorStyle") as Style };

            fileMenu.Items.Insert(insertIndex, menuItem);
            fileMenu.Items.Insert(insertIndex + 1, separator);

            _localProjectShareMenuItem = menuItem;
            _localProjectShareMenuSeparator = separator;
            _localProjectShareMenuInjected = true;
        }

        private void RemoveLocalProjectShareMenuItem()
        {
            var fileMenu = FindMenuItemByHeader(this, "File");
            if (fileMenu is not null)
            {
                if (_localProjectShareMenuItem is not null)
                {
                    fileMenu.Items.Remove(_localProjectShareMenuItem);
                }

                if (_localProjectShareMenuSeparator is not null)
                {
                    fileMenu.Items.Remove(_localProjectShareMenuSeparator);
                }
            }

            _localProjectShareMenuItem = null;
            _localProjectShareMenuSeparator = null;
            _localProjectShareMenuInjected = false;
            // Removing the menu entry also stops the receiver, so nothing keeps listening once the
            // feature is hidden.
            StopLocalProjectShareReceiver();
        }

        private void ApplyLocalProjectShareEditionVisibility(bool showPro)
        {
            if (showPro)
            {
                InjectLocalProjectShareMenuItem();
            }
            else
            {
                RemoveLocalProjectShareMenuItem();
            }
        }

        private static int FindFileMenuInsertIndex(MenuItem fileMenu)
        {
            for (int i = 0; i < fileMenu.Items.Count; i++)
            {
                if (fileMenu.Items[i] is MenuItem existing)
                {
                    string header = GetCanonicalMenuHeader(existing);
                    if (header.IndexOf("Salva con nome", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return i + 1;
                    }
                }
            }

            // When no "Salva con nome" entry is found, the item goes at position 8, or at the end
            // if the menu is shorter.
            return Math.Min(fileMenu.Items.Count, 8);
        }

        private static string GetCanonicalMenuHeader(MenuItem menuItem)
        {
            string sourceKey = Mitania.Localization.LocalizationMetadata.GetSourceKey(menuItem);
            // With a localization key, the Italian source text is returned whatever the UI
            // language. Without one, it falls back to Tag, then Header, then an empty string.
            return string.IsNullOrWhiteSpace(sourceKey)
                ? (menuItem.Tag as string ?? menuItem.Header?.ToString() ?? string.Empty)
                : Mitania.Localization.LocalizationService.GetItalian(sourceKey);
        }

        /// <summary>
        /// Depth-first search that returns the first match. Headers are compared case-insensitively
        /// on their canonical Italian text.
        /// </summary>
        private static MenuItem? FindMenuItemByHeader(DependencyObject root, string header)
        {
            foreach (object child in EnumerateLogicalChildren(root))
            {
                if (child is not MenuItem menuItem)
                {
                    if (child is DependencyObject dependencyChild)
                    {
                        var found = FindMenuItemByHeader(dependencyChild, header);
                        if (found is not null)
                        {
                            return found;
                        }
                    }
                    continue;
                }
                if (string.Equals(GetCanonicalMenuHeader(menuItem), header, StringComparison.OrdinalIgnoreCase))
                {
                    return menuItem;
                }

                var nested = FindMenuItemByHeader(menuItem, header);
                if (nested is not null)
                {
                    return nested;
                }
            }

            return null;
        }

        private static IEnumerable<object> EnumerateLogicalChildren(DependencyObject root)
        {
            // For items controls, the item collection is walked before the logical children.
            if (root is ItemsControl items)
            {
                foreach (object item in items.Items)
                {
                    if (item is not null) yield return item;
                }
            }

            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                if (child is not null) yield return child;
            }
        }

        private void OpenLocalProjectShareDialog_Click(object sender, RoutedEventArgs e)
        {
            // The feature is checked again on click, since availability can change after the item
            // was added.
            if (!EnsureFeatureAvailable(ProductFeature.LocalProjectShare, "Condivisione locale progetto")) return;
            ShowLocalProjectShareDialog();
        }
    }
}
