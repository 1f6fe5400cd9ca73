/*
 * Keeps the recently imported files and favourite folders, remembers the last folder each kind of
 * file dialog used, and lets the user create a rectangle by clicking or by typing its size. The
 * two lists live in _appConfig and are written with SaveAppConfigurationToDisk after every change.
 * Their submenus are rebuilt each time they open, and each menu item carries its path in Tag for
 * its click handler. Remembered folders are written to both _uiPreferences and
 * _appConfig.Preferences. Rectangle creation runs from a mouse-down gesture, through an optional
 * click mode in which a second click or a typed width, height or side finishes the shape, to
 * ApplyRectangleNumericDimensions, which moves the dragged corner to match the typed sizes.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mitania.Localization;
using Point = System.Windows.Point;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Limit used both when trimming the stored recent list and when building its menu. A
        /// preference of 0 or a negative value still allows one entry, and a value above
        /// AbsoluteMaximumRecentEntries is cut down to that ceiling.
        /// </summary>
        private int GetMaximumRecentImportedFiles()
        {
            // Example: a stored preference of 0 gives 1, and a value larger than
            // AbsoluteMaximumRecentEntries gives AbsoluteMaximumRecentEntries.
            return Math.Clamp(_uiPreferences.MaximumRecentImportedFiles, 1, AbsoluteMaximumRecentEntries);
        }

        /// <summary>
        /// Returns an empty string when remembering is turned off or the stored folder no longer
        /// exists, so callers can treat empty as "no suggestion".
        /// </summary>
        private string GetRememberedDialogFolder(FileDialogFolderKind kind)
        {
            if (!_uiPreferences.RememberLastFileDialogFolders)
            {
                return string.Empty;
            }

            // Any kind other than Project or GCode falls back to the import folder;
            // AddFavoriteFolder_Click relies on this by asking for Import.
            string folder = kind switch
            {
                FileDialogFolderKind.Project => _uiPreferences.LastProjectFolder,
                FileDialogFolderKind.GCode => _uiPreferences.LastGCodeFolder,
                _ => _uiPreferences.LastImportFolder
            };

            // The directory is checked again on every call because a remembered folder may have
            // been deleted or unmounted since it was saved.
            return Directory.Exists(folder) ? folder : string.Empty;
        }

        /// <summary>
        /// Leaves the dialog's own default directory in place when nothing usable is remembered,
        /// instead of setting it to an empty string.
        /// </summary>
        private void ApplyRememberedDialogFolder(FileDialog dialog, FileDialogFolderKind kind)
        {
            string initialDirectory = GetRememberedDialogFolder(kind);
            if (!string.IsNullOrWhiteSpace(initialDirectory))
            {
                dialog.InitialDirectory = initialDirectory;
            }
        }

        /// <summary>
        /// Accepts either a chosen file or a chosen folder. For a file, its parent directory is
        /// stored; for a folder, the folder itself is stored.
        /// </summary>
        private void RememberDialogFolder(string filePath, FileDialogFolderKind kind)
        {
            if (!_uiPreferences.RememberLastFileDialogFolders || string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            try
            {
                // Example: "C:\Jobs\plate.svg" stores "C:\Jobs", while an existing "C:\Jobs" is
                // stored as it is. Relative paths are made absolute first, so the stored value
                // does not depend on the current working directory.
                string folder = Directory.Exists(filePath)
                    ? Path.GetFullPath(filePath)
                    : Path.GetDirectoryName(Path.GetFullPath(filePath));

                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                {
                    return;
                }

                // The same value goes to the live preferences and to the persisted configuration,
                // so the next dialog and the next application start agree.
                switch (kind)
                {
                    case FileDialogFolderKind.Project:
                        _uiPreferences.LastProjectFolder = folder;
                        _appConfig.Preferences.LastProjectFolder = folder;
                        break;
                    case FileDialogFolderKind.GCode:
                        _uiPreferences.LastGCodeFolder = folder;
                        _appConfig.Preferences.LastGCodeFolder = folder;
                        break;
                    default:
                        _uiPreferences.LastImportFolder = folder;
                        _appConfig.Preferences.LastImportFolder = folder;
                        break;
                }

                SaveAppConfigurationToDisk();
            }
            catch
            {
                // Il ricordo della cartella non deve bloccare salvataggi, export o importazioni.
            }
        }

        /// <summary>
        /// Puts successfully imported files at the top of the recent list. The first path passed in
        /// ends up first, and a file already in the list moves to the top instead of appearing
        /// twice.
        /// </summary>
        private void AddRecentImportedFiles(IEnumerable<string> paths)
        {
            if (!_uiPreferences.RememberRecentImportedFiles)
            {
                return;
            }

            bool changed = false;
            // Normalize runs before the list is edited, so the RemoveAll and Insert calls below
            // work on the configuration's normalized state.
            _appConfig.Normalize();

            // The paths are walked backwards because each one is inserted at index 0. Example: [a,
            // b, c] is handled as c, b, a, which leaves a, b, c at the top in the caller's order.
            foreach (string path in paths.Reverse())
            {
                // Paths that are blank, missing or not an importable type are skipped, so a failed
                // or unsupported file never enters the list.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || !IsSupportedImportFile(path))
                {
                    continue;
                }

                try
                {
                    string fullPath = Path.GetFullPath(path);
                    // Duplicates are found without regard to letter case, so "C:\A.svg" and
                    // "c:\a.svg" count as one entry.
                    _appConfig.RecentImportedFiles.RemoveAll(existing =>
                        string.Equals(existing, fullPath, StringComparison.OrdinalIgnoreCase));
                    _appConfig.RecentImportedFiles.Insert(0, fullPath);
                    changed = true;
                }
                catch
                {
                    // Un path non normalizzabile non deve interrompere l'importazione riuscita.
                }
            }

            // Nothing is trimmed or written to disk when no path was accepted.
            if (!changed)
            {
                return;
            }

            // Trimming happens after all inserts, so the oldest entries drop off the end. Example:
            // with a maximum of 10 and 10 stored entries, importing 2 new files drops the last 2.
            _appConfig.RecentImportedFiles = _appConfig.RecentImportedFiles
                .Take(GetMaximumRecentImportedFiles())
                .ToList();
            SaveAppConfigurationToDisk();
        }

        /// <summary>
        /// The menu is rebuilt on every open, so files deleted outside the program disappear
        /// without a restart.
        /// </summary>
        private void RecentImportedFilesMenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            RefreshRecentImportedFilesMenu();
        }

        /// <summary>
        /// Rebuilds the recent-files submenu. It shows a disabled notice when history is off or the
        /// list is empty; otherwise it lists one item per file, then a separator and a clear
        /// command.
        /// </summary>
        private void RefreshRecentImportedFilesMenu()
        {
            if (RecentImportedFilesMenuItem == null)
            {
                return;
            }

            RecentImportedFilesMenuItem.Items.Clear();

            if (!_uiPreferences.RememberRecentImportedFiles)
            {
                RecentImportedFilesMenuItem.Items.Add(CreateDisabledFileMenuItem("Cronologia disattivata nelle Impostazioni"));
                return;
            }

            // Filters out entries whose files have gone, entries that are no longer importable and
            // case-insensitive duplicates, then applies the current limit, which may be lower than
            // it was when the entries were stored.
            var existingPaths = _appConfig.RecentImportedFiles
                .Where(path =>
                    !string.IsNullOrWhiteSpace(path) &&
                    File.Exists(path) &&
                    IsSupportedImportFile(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(GetMaximumRecentImportedFiles())
                .ToList();

            // The pruned list is written back only when its length changed, which avoids a disk
            // write on every menu open.
            if (existingPaths.Count != _appConfig.RecentImportedFiles.Count)
            {
                _appConfig.RecentImportedFiles = existingPaths;
                SaveAppConfigurationToDisk();
            }

            if (existingPaths.Count == 0)
            {
                RecentImportedFilesMenuItem.Items.Add(CreateDisabledFileMenuItem("Nessun file importato recente"));
                return;
            }

            foreach (string path in existingPaths)
            {
                // The header shows only the file name, and the tooltip and Tag keep the full path
                // that OpenRecentImportedFile_Click reads.
                MenuItem fileMenuItem = new()
                {
                    Header = Path.GetFileName(path),
                    ToolTip = path,
                    Tag = path,
                    Style = TryFindResource("ModernMenuItemStyle") as System.Windows.Style
                };
                fileMenuItem.Click += OpenRecentImportedFile_Click;
                RecentImportedFilesMenuItem.Items.Add(fileMenuItem);
            }

            RecentImportedFilesMenuItem.Items.Add(new Separator { Style = TryFindResource("ModernMenuSeparatorStyle") as System.Windows.Style });

            MenuItem clearMenuItem = new()
            {
                Header = Loc.T("Pulisci file importati recenti"),
                Style = TryFindResource("ModernMenuItemStyle") as System.Windows.Style
            };
            // Clears the list, saves it and rebuilds this submenu at once, so the submenu that is
            // still open shows the empty state.
            clearMenuItem.Click += (_, _) =>
            {
                _appConfig.RecentImportedFiles.Clear();
                SaveAppConfigurationToDisk();
                RefreshRecentImportedFilesMenu();
                UpdateStatus("Lista file importati recenti svuotata.");
            };
            RecentImportedFilesMenuItem.Items.Add(clearMenuItem);
        }

        /// <summary>
        /// Imports the file picked from the recent list into the current workspace.
        /// </summary>
        private void OpenRecentImportedFile_Click(object sender, RoutedEventArgs e)
        {
            // Only menu items built by RefreshRecentImportedFilesMenu carry a string Tag. Any
            // other sender is ignored.
            if (sender is not MenuItem { Tag: string path })
            {
                return;
            }

            // The file can be deleted between building the menu and clicking it. In that case the
            // entry is removed and saved, and the next menu open shows the shorter list.
            if (!File.Exists(path))
            {
                _appConfig.RecentImportedFiles.RemoveAll(existing =>
                    string.Equals(existing, path, StringComparison.OrdinalIgnoreCase));
                SaveAppConfigurationToDisk();

                LocalizedMessageBox.Show(
                    "Il file non esiste più ed è stato rimosso dalla lista.",
                    "File importati recenti",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // The existing items stay. true centres the first imported item on the current import
            // centre, unless the configured import placement picks another point.
            Point currentCenter = GetImportCenterCanvasPoint();
            ImportFilesIntoWorkspace(new[] { path }, currentCenter, true);
        }

        /// <summary>
        /// Like the recent-files menu, the favourites menu is rebuilt on every open.
        /// </summary>
        private void FavoriteFoldersMenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            RefreshFavoriteFoldersMenu();
        }

        /// <summary>
        /// Builds one submenu per favourite folder. Existing folders offer open-project, import and
        /// show-in-Explorer commands; missing folders show a disabled notice. Every folder keeps a
        /// remove command, and the add command always comes last.
        /// </summary>
        private void RefreshFavoriteFoldersMenu()
        {
            if (FavoriteFoldersMenuItem == null)
            {
                return;
            }

            FavoriteFoldersMenuItem.Items.Clear();

            // Unlike the recent list, this filtered view is only used for display. Duplicates or
            // extra entries in the stored list are not written back here.
            var folders = _appConfig.FavoriteFolders
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaximumFavoriteFolders)
                .ToList();

            if (folders.Count == 0)
            {
                FavoriteFoldersMenuItem.Items.Add(CreateDisabledFileMenuItem("Nessuna cartella preferita"));
            }
            else
            {
                foreach (string folder in folders)
                {
                    MenuItem folderMenuItem = new()
                    {
                        Header = GetFolderDisplayName(folder),
                        ToolTip = folder,
                        Style = TryFindResource("ModernMenuItemStyle") as System.Windows.Style
                    };

                    // The folder's existence is checked while the menu is built. Each click
                    // handler checks again before using the folder.
                    if (Directory.Exists(folder))
                    {
                        MenuItem openProjectMenuItem = new()
                        {
                            Header = Loc.T("Apri progetto da questa cartella..."),
                            Tag = folder,
                            Style = TryFindResource("ModernMenuItemStyle") as System.Windows.Style
                        };
                        openProjectMenuItem.Click += OpenProjectFromFavoriteFolder_Click;
                        folderMenuItem.Items.Add(openProjectMenuItem);

                        MenuItem importMenuItem = new()
                        {
                            Header = Loc.T("Importa da questa cartella..."),
                            Tag = folder,
                            Style = TryFindResource("ModernMenuItemStyle") as System.Windows.Style
                        };
                        importMenuItem.Click += ImportFromFavoriteFolder_Click;
                        folderMenuItem.Items.Add(importMenuItem);

                        MenuItem openInExplorerMenuItem = new()
                        {
                            Header = Loc.T("Apri in Esplora file"),
                            Tag = folder,
                            Style = TryFindResource("ModernMenuItemStyle") as System.Windows.Style
                        };
                        openInExplorerMenuItem.Click += OpenFavoriteFolderInExplorer_Click;
                        folderMenuItem.Items.Add(openInExplorerMenuItem);
                    }
                    else
                    {
                        // A missing folder stays listed so that it can still be removed from the
                        // favourites.
                        folderMenuItem.Items.Add(CreateDisabledFileMenuItem("Cartella non disponibile"));
                    }

                    folderMenuItem.Items.Add(new Separator { Style = TryFindResource("ModernMenuSeparatorStyle") as System.Windows.Style });

                    MenuItem removeMenuItem = new()
                    {
                        Header = Loc.T("Rimuovi dai preferiti"),
                        Tag = folder,
                        Style = TryFindResource("ModernMenuItemStyle") as System.Windows.Style
                    };
                    removeMenuItem.Click += RemoveFavoriteFolder_Click;
                    folderMenuItem.Items.Add(removeMenuItem);

                    FavoriteFoldersMenuItem.Items.Add(folderMenuItem);
                }

                FavoriteFoldersMenuItem.Items.Add(new Separator { Style = TryFindResource("ModernMenuSeparatorStyle") as System.Windows.Style });
            }

            MenuItem addFolderMenuItem = new()
            {
                Header = Loc.T("Aggiungi cartella..."),
                Style = TryFindResource("ModernMenuItemStyle") as System.Windows.Style
            };
            addFolderMenuItem.Click += AddFavoriteFolder_Click;
            FavoriteFoldersMenuItem.Items.Add(addFolderMenuItem);
        }

        /// <summary>
        /// Creates the grey, non-clickable notice rows used in both submenus.
        /// </summary>
        private MenuItem CreateDisabledFileMenuItem(string header)
        {
            return new MenuItem
            {
                Header = header,
                IsEnabled = false,
                Style = TryFindResource("ModernMenuItemStyle") as System.Windows.Style
            };
        }

        /// <summary>
        /// Trailing separators are trimmed first, because Path.GetFileName returns an empty name
        /// for a path ending in a separator. Example: "C:\Work\" gives "Work".
        /// </summary>
        private static string GetFolderDisplayName(string folder)
        {
            try
            {
                string name = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                // When the name comes out empty, as it can for a drive root, the full path is
                // shown instead.
                return string.IsNullOrWhiteSpace(name) ? folder : name;
            }
            catch
            {
                return folder;
            }
        }

        /// <summary>
        /// Suggests the remembered import folder as the starting point, because a Favorite kind
        /// does not exist and any other kind falls back to Import.
        /// </summary>
        private void AddFavoriteFolder_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog dialog = new()
            {
                Title = Loc.T("Aggiungi cartella preferita"),
                Multiselect = false
            };

            string rememberedFolder = GetRememberedDialogFolder(FileDialogFolderKind.Import);
            if (!string.IsNullOrWhiteSpace(rememberedFolder))
            {
                dialog.InitialDirectory = rememberedFolder;
            }

            // A cancelled dialog or an empty selection leaves the favourites untouched.
            if (dialog.ShowDialog(this) != true || string.IsNullOrWhiteSpace(dialog.FolderName))
            {
                return;
            }

            // The submenu is rebuilt right away so the new folder shows even though the menu is
            // already open.
            AddFavoriteFolder(dialog.FolderName);
            RefreshFavoriteFoldersMenu();
        }

        /// <summary>
        /// Adds the folder to the top of the favourites, moving it there if it is already listed,
        /// and drops the oldest entries beyond MaximumFavoriteFolders. A folder that does not exist
        /// is ignored without any message.
        /// </summary>
        private void AddFavoriteFolder(string folder)
        {
            try
            {
                // Full-path normalization makes the case-insensitive duplicate check match the
                // same folder whether it was reached through a relative or an absolute path.
                string fullPath = Path.GetFullPath(folder);
                if (!Directory.Exists(fullPath))
                {
                    return;
                }

                _appConfig.FavoriteFolders.RemoveAll(existing =>
                    string.Equals(existing, fullPath, StringComparison.OrdinalIgnoreCase));
                _appConfig.FavoriteFolders.Insert(0, fullPath);
                _appConfig.FavoriteFolders = _appConfig.FavoriteFolders
                    .Take(MaximumFavoriteFolders)
                    .ToList();
                SaveAppConfigurationToDisk();
                UpdateStatus(Loc.F("Dynamic.217", $"Cartella preferita aggiunta: {GetFolderDisplayName(fullPath)}"));
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.Show(
                    Loc.F("Dynamic.218", $"Impossibile aggiungere la cartella.\n{ex.Message}"),
                    "Cartelle preferite",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Removes every stored entry matching the folder in Tag, ignoring case, so duplicates that
        /// differ only in case go in one step.
        /// </summary>
        private void RemoveFavoriteFolder_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: string folder })
            {
                return;
            }

            _appConfig.FavoriteFolders.RemoveAll(existing =>
                string.Equals(existing, folder, StringComparison.OrdinalIgnoreCase));
            SaveAppConfigurationToDisk();
            RefreshFavoriteFoldersMenu();
            UpdateStatus("Cartella rimossa dai preferiti.");
        }

        /// <summary>
        /// Opens a project file dialog that starts in the favourite folder. Only a confirmed choice
        /// reaches OpenProjectFromPath.
        /// </summary>
        private void OpenProjectFromFavoriteFolder_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: string folder } || !Directory.Exists(folder))
            {
                return;
            }

            OpenFileDialog dialog = new()
            {
                Title = Loc.T("Apri progetto Vectorforge o esterno"),
                Filter = "Progetti supportati|*.lfproj;*.json;*.lbrn;*.lbrn2|Progetto Vectorforge|*.lfproj;*.json|Progetto esterno|*.lbrn;*.lbrn2|Tutti i file|*.*",
                Multiselect = false,
                InitialDirectory = folder
            };

            if (dialog.ShowDialog(this) == true)
            {
                OpenProjectFromPath(dialog.FileName, false);
            }
        }

        /// <summary>
        /// Opens the normal import dialog, but starting in the favourite folder instead of the
        /// remembered import folder.
        /// </summary>
        private void ImportFromFavoriteFolder_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: string folder } || !Directory.Exists(folder))
            {
                return;
            }

            OpenSupportedImportDialog(folder);
        }

        /// <summary>
        /// Shows the folder in the system file manager.
        /// </summary>
        private void OpenFavoriteFolderInExplorer_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: string folder } || !Directory.Exists(folder))
            {
                return;
            }

            try
            {
                // UseShellExecute is set, so the folder path is opened by the shell with its
                // default handler instead of being run as a program.
                Process.Start(new ProcessStartInfo
                {
                    FileName = folder,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.Show(
                    Loc.F("Dynamic.110", $"Impossibile aprire la cartella.\n{ex.Message}"),
                    "Cartelle preferite",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Shows the multi-select import dialog and imports every chosen file at the current import
        /// centre. A valid initialDirectory takes precedence over the remembered import folder.
        /// </summary>
        private void OpenSupportedImportDialog(string? initialDirectory = null)
        {
            OpenFileDialog dialog = new()
            {
                Title = Loc.T("Importa file"),
                Filter = "File supportati|*.svg;*.dxf;*.lbrn;*.lbrn2;*.png;*.jpg;*.jpeg;*.bmp;*.gif|Vettoriali|*.svg;*.dxf|Progetti esterni|*.lbrn;*.lbrn2|Immagini raster|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Tutti i file|*.*",
                Multiselect = true
            };

            if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
            {
                dialog.InitialDirectory = initialDirectory;
            }
            else
            {
                ApplyRememberedDialogFolder(dialog, FileDialogFolderKind.Import);
            }

            // Cancelling the dialog or picking nothing returns without importing.
            if (dialog.ShowDialog(this) != true || dialog.FileNames.Length == 0)
            {
                return;
            }

            // Import failures are shown as an error message, so one bad file does not escape into
            // the WPF event handler.
            try
            {
                Point currentCenter = GetImportCenterCanvasPoint();
                ImportFilesIntoWorkspace(dialog.FileNames, currentCenter, true);
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.Show(
                    Loc.F("Dynamic.219", $"Importazione non riuscita.\n{ex.Message}"),
                    "Importa",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        // =================================================================
        // RETTANGOLO — creazione con display input numerici
        // =================================================================

        private bool IsLiveRectangleCreation()
            => _interactionMode == WorkspaceInteractionMode.Create
            && _creationItem?.Kind == WorkspaceItemKind.Rectangle;

        /// <summary>
        /// True while a live rectangle is waiting for its size: either the first click has already
        /// turned it into click mode, or the user has started typing its size.
        /// </summary>
        private bool IsPendingRectangleDimensionCreation()
            => IsLiveRectangleCreation() && (_rectangleCreationClickMode || _rectangleNumericInputActive);

        /// <summary>
        /// Starts a new mouse-down gesture. It clears all typed-size state and stores the viewport
        /// point where the press happened, which TrackRectangleCreationPointer uses as the starting
        /// point for its drag threshold.
        /// </summary>
        private void BeginRectangleCreationGesture(Point viewportPoint, Point canvasPoint)
        {
            ResetRectangleNumericCreationState();
            _rectangleCreationGestureTracked = true;
            _rectangleCreationMouseDownViewportPoint = viewportPoint;
            _rectangleLastPointerCanvasPoint = canvasPoint;
        }

        /// <summary>
        /// Called as the pointer moves. It refreshes the drag direction and last pointer point and
        /// marks the gesture as a drag once the pointer has moved far enough.
        /// </summary>
        private void TrackRectangleCreationPointer(Point viewportPoint, Point canvasPoint)
        {
            if (!IsLiveRectangleCreation()) return;
            UpdateRectangleCreationDirection(canvasPoint);
            _rectangleLastPointerCanvasPoint = canvasPoint;

            // The threshold is measured in viewport coordinates, so zooming does not change it.
            // Example: moving from (100,100) to (103,102) is about 3.6 units and still counts as a
            // click, while (104,100) counts as a drag.
            if (_rectangleCreationGestureTracked &&
                (viewportPoint - _rectangleCreationMouseDownViewportPoint).Length >= 4)
            {
                _rectangleCreationDragged = true;
            }
        }

        /// <summary>
        /// Stores the quadrant the rectangle grows into, relative to the start point. Each axis
        /// keeps its previous sign while its offset is within 0.0001 of zero, so passing the
        /// pointer across the start point never leaves a direction of 0.
        /// </summary>
        private void UpdateRectangleCreationDirection(Point canvasPoint)
        {
            double dx = canvasPoint.X - _creationStartCanvasPoint.X;
            double dy = canvasPoint.Y - _creationStartCanvasPoint.Y;

            if (Math.Abs(dx) > 0.0001) _rectangleCreationDirectionX = dx < 0 ? -1 : 1;
            if (Math.Abs(dy) > 0.0001) _rectangleCreationDirectionY = dy < 0 ? -1 : 1;
        }

        /// <summary>
        /// Called when the first button release arrives. A short click with no drag turns creation
        /// into click mode and returns true, so the caller keeps the creation item open. A real
        /// drag with no typed size returns false, so the caller finishes the shape in the usual
        /// way.
        /// </summary>
        private bool TryKeepRectangleCreationOpenAfterClick(Point viewportPoint, Point canvasPoint)
        {
            if (!IsLiveRectangleCreation()) return false;

            TrackRectangleCreationPointer(viewportPoint, canvasPoint);
            if (_rectangleCreationDragged && !_rectangleNumericInputActive) return false;

            _rectangleCreationClickMode = true;
            // Gesture tracking stops and the mouse capture is released so that later mouse moves
            // only update the preview until the second click or the keyboard ends creation.
            _rectangleCreationGestureTracked = false;
            WorkspaceCanvas.ReleaseMouseCapture();
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Cross;
            UpdateCreationItem(canvasPoint);
            UpdateStatus(_creationPerfectShape
                ? "Quadrato: digita il lato e premi INVIO. In alternativa fai click sul secondo angolo."
                : "Rettangolo: digita la larghezza, premi TAB, digita l'altezza e premi INVIO. In alternativa fai click sul secondo angolo.");
            if (HintTextBlock != null)
                HintTextBlock.Text = _creationPerfectShape
                    ? "Quadrato preciso: lato → INVIO | Click sul secondo punto per confermare con il mouse"
                    : "Rettangolo preciso: larghezza → TAB → altezza → INVIO | Click sul secondo punto per confermare con il mouse";
            return true;
        }

        /// <summary>
        /// Handles the second click in click mode. It makes the clicked point the opposite corner
        /// and finishes the shape. Outside click mode it returns false so the caller can handle the
        /// click in its usual way.
        /// </summary>
        private bool TryFinalizePendingRectangleCreationAtPoint(Point canvasPoint)
        {
            if (!IsLiveRectangleCreation() || !_rectangleCreationClickMode) return false;
            UpdateRectangleCreationDirection(canvasPoint);
            _rectangleLastPointerCanvasPoint = canvasPoint;
            UpdateCreationItem(canvasPoint);
            FinalizeRectangleCreation(_creationPerfectShape ? "Quadrato creato." : "Rettangolo creato.");
            return true;
        }

        /// <summary>
        /// Turns the pointer position into the corner actually used for the preview. Without typed
        /// input the pointer position is returned as it is, and direction and last pointer point
        /// are still updated.
        /// </summary>
        private Point ApplyRectangleNumericDimensions(Point current)
        {
            if (!IsLiveRectangleCreation()) return current;
            UpdateRectangleCreationDirection(current);
            _rectangleLastPointerCanvasPoint = current;
            if (!_rectangleNumericInputActive) return current;

            // Each side starts as the pointer's distance from the start point; a field that parses
            // as a valid size replaces that distance, while the direction signs keep the quadrant
            // the pointer is in.
            double width = Math.Abs(current.X - _creationStartCanvasPoint.X);
            double height = Math.Abs(current.Y - _creationStartCanvasPoint.Y);

            // For a square, the side follows the larger pointer distance unless a width was typed.
            // The height field is not used in this case.
            if (_creationPerfectShape)
            {
                double side = Math.Max(width, height);
                if (_rectangleWidthLocked && TryParseRectangleDimension(_rectangleWidthInput, out double lockedSide)) side = lockedSide;
                return new Point(_creationStartCanvasPoint.X + _rectangleCreationDirectionX * side,
                                 _creationStartCanvasPoint.Y + _rectangleCreationDirectionY * side);
            }

            // Example: start (10,10), pointer (4,30), width "20" locked and no height: dx is -6,
            // so the direction is (-1, 1), the width is 20 and the height comes from the pointer
            // as 20, which gives the corner (-10,30).
            if (_rectangleWidthLocked && TryParseRectangleDimension(_rectangleWidthInput, out double lockedWidth)) width = lockedWidth;
            if (_rectangleHeightLocked && TryParseRectangleDimension(_rectangleHeightInput, out double lockedHeight)) height = lockedHeight;

            return new Point(_creationStartCanvasPoint.X + _rectangleCreationDirectionX * width,
                             _creationStartCanvasPoint.Y + _rectangleCreationDirectionY * height);
        }

        /// <summary>
        /// Returns true when the key was used for rectangle creation, and also marks it handled;
        /// false lets the key through to normal handling.
        /// </summary>
        private bool TryHandleRectangleNumericCreationKey(KeyEventArgs e)
        {
            if (!IsLiveRectangleCreation()) return false;

            if (e.Key == Key.Escape)
            {
                CancelRectangleCreation("Rettangolo annullato.");
                e.Handled = true;
                return true;
            }

            // Tab moves from the width field to the height field. A square has only one field, so
            // Tab just activates typing and refreshes the preview.
            if (e.Key == Key.Tab)
            {
                ActivateRectangleNumericInput();
                if (_creationPerfectShape) UpdateRectangleNumericPreview();
                else MoveRectangleNumericInputToNextField();
                e.Handled = true;
                return true;
            }

            if (e.Key == Key.Enter)
            {
                ActivateRectangleNumericInput();

                // Enter does nothing until the width field parses as a valid size; it only shows a
                // hint, and the key is still consumed.
                if (!_rectangleWidthLocked || !TryParseRectangleDimension(_rectangleWidthInput, out _))
                {
                    UpdateStatus(_creationPerfectShape
                        ? "Quadrato: inserisci un lato valido e premi INVIO."
                        : "Rettangolo: inserisci prima una larghezza valida, poi premi TAB.");
                    e.Handled = true;
                    return true;
                }

                if (_creationPerfectShape)
                {
                    FinalizeRectangleCreation("Quadrato creato con misura precisa.");
                    e.Handled = true;
                    return true;
                }

                // For a rectangle with width set but no valid height yet, Enter moves to the
                // height field instead of finishing, so the user can type width, press Enter and
                // then type the height.
                if (!_rectangleHeightLocked || !TryParseRectangleDimension(_rectangleHeightInput, out _))
                {
                    _rectangleNumericActiveField = 1;
                    UpdateRectangleNumericPreview();
                    UpdateStatus("Rettangolo: ora inserisci l'altezza e premi INVIO.");
                    e.Handled = true;
                    return true;
                }

                FinalizeRectangleCreation("Rettangolo creato con misure precise.");
                e.Handled = true;
                return true;
            }

            // Backspace edits the active field and recomputes its lock. A field that has been
            // emptied unlocks, and the pointer controls that side again.
            if (e.Key == Key.Back)
            {
                ActivateRectangleNumericInput();
                if (_rectangleNumericActiveField == 0)
                {
                    if (_rectangleWidthInput.Length > 0) _rectangleWidthInput = _rectangleWidthInput[..^1];
                    _rectangleWidthLocked = TryParseRectangleDimension(_rectangleWidthInput, out _);
                }
                else
                {
                    if (_rectangleHeightInput.Length > 0) _rectangleHeightInput = _rectangleHeightInput[..^1];
                    _rectangleHeightLocked = TryParseRectangleDimension(_rectangleHeightInput, out _);
                }
                UpdateRectangleNumericPreview();
                e.Handled = true;
                return true;
            }

            // Keys with any modifier held are left to other handlers, so shortcuts still work
            // during creation. Only keys that TryGetRectangleNumericCharacter maps to a character
            // are typed.
            if (Keyboard.Modifiers != ModifierKeys.None) return false;
            if (!TryGetRectangleNumericCharacter(e.Key, out char digit)) return false;

            ActivateRectangleNumericInput();
            AppendRectangleNumericCharacter(digit);
            UpdateRectangleNumericPreview();
            e.Handled = true;
            return true;
        }

        /// <summary>
        /// Adds the typed character to the active field (0 width, 1 height) and recomputes its lock
        /// the same way Backspace does.
        /// </summary>
        private void AppendRectangleNumericCharacter(char character)
        {
            // The lock follows the whole text after each keystroke, so text that no longer parses
            // unlocks the field and the pointer controls that side again.
            if (_rectangleNumericActiveField == 0)
            {
                _rectangleWidthInput += character;
                _rectangleWidthLocked = TryParseRectangleDimension(_rectangleWidthInput, out _);
            }
            else
            {
                _rectangleHeightInput += character;
                _rectangleHeightLocked = TryParseRectangleDimension(_rectangleHeightInput, out _);
            }
        }

        /// <summary>
        /// Set-up for the first keystroke only: later calls return at once, so text already typed
        /// is kept.
        /// </summary>
        private void ActivateRectangleNumericInput()
        {
            if (_rectangleNumericInputActive) return;
            _rectangleNumericInputActive = true;
            // Click mode is switched on here as well, so that after typing the user can still
            // finish the shape with a click through TryFinalizePendingRectangleCreationAtPoint.
            _rectangleCreationClickMode = true;
            _rectangleNumericActiveField = 0;
            _rectangleWidthInput = string.Empty;
            _rectangleHeightInput = string.Empty;
            _rectangleWidthLocked = false;
            _rectangleHeightLocked = false;
            WorkspaceCanvas.ReleaseMouseCapture();
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Cross;
        }
    }
}
