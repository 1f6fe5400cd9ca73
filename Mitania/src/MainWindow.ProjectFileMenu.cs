/*
 * Handles the main window's project file menu: importing, save-as, exporting the workspace to SVG
 * or PNG, printing, the recent-projects submenu and opening a project from a path. Save-as is
 * queued on the dispatcher. When it runs, it snapshots the workspace with
 * CreateWorkspaceProjectData, writes it as indented JSON, and only then updates the current
 * project path, recent list and window title. Opening a native project deserializes the JSON and
 * loads it with recovery tracking suppressed; other extensions are handed to the external-project
 * path. The recent list lives in _appConfig.RecentProjects, newest first, and is saved to disk
 * after each change. Helpers also read laser cut settings from an external XML project and compute
 * item bounds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Mitania.Licensing;
using Mitania.Localization;

namespace Mitania;

public partial class MainWindow : Window
{
    /// <summary>
    /// Uses the normalized source name, cut to 80 characters with trailing whitespace trimmed. If
    /// the normalized name is blank, it falls back to "C" plus the index padded to two digits, so
    /// index 3 gives "C03" and index 120 gives "C120".
    /// </summary>
    private static string BuildOpenedExternalLayerName(int index, string sourceName)
    {
        var cleanSource = NormalizeImportedLayerText(sourceName, string.Empty);
        if (!string.IsNullOrWhiteSpace(cleanSource))
        {
            return cleanSource.Length <= 80
                ? cleanSource
                : cleanSource[..80].TrimEnd();
        }

        return $"C{index:D2}";
    }

    /// <summary>
    /// Reads every descendant element accepted by IsExternalCutSettingElement, trying several
    /// spellings for each attribute, and returns the settings keyed by layer index; a later element
    /// with the same index replaces an earlier one.
    /// </summary>
    private static Dictionary<int, ExternalOpenedLayerSettings> ReadOpenedExternalLayerSettings(XDocument document)
    {
        var result = new Dictionary<int, ExternalOpenedLayerSettings>();
        // Index given to elements that lack an index attribute; it is kept past both the previous
        // fallback and the largest explicit index seen so far.
        var fallbackIndex = 0;
        foreach (var element in document.Descendants().Where(IsExternalCutSettingElement))
        {
            var index = ReadExternalIntAttribute(element, "index", "Index", "Idx") ?? fallbackIndex;
            // Example: elements with index 5, then none, then none get 5, 6 and 7, because after
            // the first element the fallback becomes max(1, 6) = 6, then max(7, 7) = 7.
            fallbackIndex = Math.Max(fallbackIndex + 1, index + 1);

            // Speed is read as mm per second and converted to mm per minute below, so the default
            // 100 becomes 6000; the 0.001 floor keeps zero or negative speeds positive.
            var speedMmPerSecond = ReadExternalDoubleAttribute(element, "speed", "Speed") ?? 100.0;
            var maxPowerPercent = ReadExternalDoubleAttribute(element, "maxPower", "MaxPower", "power", "Power") ?? 20.0;
            // Power is clamped to 0–100 and passes are at least 1. Fill spacing is clamped to
            // 0.05–5 (default 0.1) and overscan percent to 0–50 (default 2.5). Missing output, air
            // assist and overscan flags default to enabled.
            result[index] = new ExternalOpenedLayerSettings
            {
                Index = index,
                WorkSpeedMmMin = Math.Max(0.001, speedMmPerSecond * 60.0),
                PowerPercent = Math.Clamp(maxPowerPercent, 0.0, 100.0),
                Passes = Math.Max(1, ReadExternalIntAttribute(element, "numPasses", "NumPasses", "passes", "Passes", "passCount", "PassCount") ?? 1),
                IsOutputEnabled = ReadExternalBoolAttribute(element, "output", "Output", "isOutput", "IsOutput", ScanningOffsetEnabled, "Enabled") ?? true,
                EnableAirAssist = ReadExternalBoolAttribute(element, "runBlower", "RunBlower", "airAssist", "AirAssist") ?? true,
                KerfOffset = ReadExternalDoubleAttribute(element, "kerf", "Kerf") ?? 0,
                FillSpacing = Math.Clamp(ReadExternalDoubleAttribute(element, "interval", "Interval", "lineInterval", "LineInterval") ?? 0.1, 0.05, 5),
                FillAngleDegrees = ReadExternalDoubleAttribute(element, "angle", ConstructionConstraintAngle, "scanAngle", "ScanAngle") ?? 0,
                FillCrossHatch = ReadExternalBoolAttribute(element, "crossHatch", "CrossHatch") ?? false,
                FillOverscanEnabled = ReadExternalBoolAttribute(element, "overscan", "Overscan") ?? true,
                FillOverscanPercent = Math.Clamp(ReadExternalDoubleAttribute(element, "overscanPercent", "OverscanPercent") ?? 2.5, 0, 50),
                ForceConstantPower = ReadExternalBoolAttribute(element, "forceConstantPower", "ForceConstantPower") ?? false,
            };
        }

        return result;
    }

    private void ImportAnySupportedFile_Click(object sender, RoutedEventArgs e)
    {
        // The import dialog is reached only when the feature check passes.
        if (!EnsureFeatureAvailable(ProductFeature.ProjectImport, "Importazione file")) return;
        OpenSupportedImportDialog(null);
    }


    private void SaveProjectAs_Click(object sender, RoutedEventArgs e)
    {
        // Re-entry guard: while a save-as is queued or its dialog is open, further clicks are
        // ignored. The flag is cleared in the finally block of OpenSaveProjectAsDialogSafely, or
        // below if queuing throws.
        if (_saveProjectAsOperationPending) return;
        _saveProjectAsOperationPending = true;

        try
        {
            // Non aprire la finestra modale dentro il Click.
            Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(OpenSaveProjectAsDialogSafely));
        }
        catch (Exception ex)
        {
            // If BeginInvoke throws, the queued callback never runs, so the flag must be cleared
            // here or save-as would stay blocked.
            _saveProjectAsOperationPending = false;
            ShowSaveProjectAsError(ex);
        }
    }

    /// <summary>
    /// Runs later at Background priority; it stops if the window is no longer loaded or the
    /// dispatcher is shutting down, because the queued call can arrive after the window closes.
    /// </summary>
    private void OpenSaveProjectAsDialogSafely()
    {
        try
        {
            if (!IsLoaded || Dispatcher.HasShutdownStarted) return;
            if (!EnsureFeatureAvailable(ProductFeature.SaveProject, "Salva con nome")) return;

            var dialog = new SaveFileDialog
            {
                Title = Loc.T("Salva progetto Vectorforge con nome"),
                Filter = "Progetto Vectorforge|*.lfproj|JSON|*.json|Tutti i file|*.*",
                DefaultExt = ".lfproj",
                AddExtension = true,
                FileName = GetDefaultProjectSaveFileName()
            };
            ApplyRememberedDialogFolder(dialog, FileDialogFolderKind.Project);

            var dialogResult = dialog.ShowDialog(this);
            if (dialogResult != true) return;

            var targetPath = dialog.FileName;
            if (string.IsNullOrWhiteSpace(targetPath)) return;

            // The file is written first, so if the write throws, the current path, recent list and
            // title stay as they were and the catch shows the error. Afterwards the external
            // source path is cleared, because the project is now tied to the saved native file.
            SaveWorkspaceProjectToFile(targetPath);
            _currentProjectFilePath = targetPath;
            _openedExternalProjectSourcePath = null;
            NotifyManualProjectSaveCompleted();
            AddRecentProject(targetPath);
            RememberDialogFolder(targetPath, FileDialogFolderKind.Project);
            UpdateWindowTitle();
            UpdateStatus(Loc.F("Status.141", $"Progetto salvato con nome: {Path.GetFileName(targetPath)}"));
        }
        catch (Exception ex)
        {
            ShowSaveProjectAsError(ex);
        }
        finally
        {
            // Runs on every exit, including a cancelled dialog or a failed feature check, so a
            // later save-as is not blocked.
            _saveProjectAsOperationPending = false;
        }
    }

    private void ShowSaveProjectAsError(Exception ex)
    {
        // Logs the failure for crash reporting. If the message box itself throws, the status bar
        // is tried instead; any error there is swallowed, so this handler never throws to its
        // callers.
        CrashReportService.TrackAction(Loc.F("Dynamic.208", $"Salva con nome non riuscito | {ex.GetType().Name}: {ex.Message}"));
        try
        {
            LocalizedMessageBox.Show(Loc.F("Dynamic.209", $"Salva con nome non riuscito.\n{ex.Message}"),
                "Vectorforge",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        catch
        {
            try { UpdateStatus("Salva con nome non riuscito. Vectorforge resta operativo."); }
            catch { }
        }
    }

    private void SaveGCodeFromMenu_Click(object sender, RoutedEventArgs e)
    {
        // Same action as the job export button.
        MainJobExportButton_Click(sender, e);
    }

    private void ExportWorkspace_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureFeatureAvailable(ProductFeature.ExportProject, "Esportazione SVG/PNG")) return;
        // Which items count depends on the selection, hidden-item and construction-geometry export
        // preferences logged below; an empty result stops here with a message matching the
        // selection setting.
        var itemsToExport = GetWorkspaceItemsForExport();
        if (itemsToExport.Count == 0)
        {
            LocalizedMessageBox.Show(_uiPreferences.ExportOnlySelection
                ? "Non ci sono oggetti esportabili nella selezione."
                : "Non ci sono oggetti esportabili con i filtri attuali.",
                "Esporta",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // PNG is the default only when remembering the last format is on and the last extension
        // was ".png" (any case); otherwise SVG.
        var defaultExtension = _uiPreferences.RememberLastExportFormat && string.Equals(_uiPreferences.LastExportExtension, ".png", StringComparison.OrdinalIgnoreCase) ? ".png" : ".svg";
        // A project saved as "box.lfproj" suggests "box_export.svg" or "box_export.png"; an
        // unsaved project suggests "Vectorforge_export".
        var baseName = string.IsNullOrWhiteSpace(_currentProjectFilePath)
            ? "Vectorforge_export"
            : Path.GetFileNameWithoutExtension(_currentProjectFilePath) + "_export";

        var dialog = new SaveFileDialog
        {
            Title = Loc.T("Esporta workspace"),
            Filter = "SVG vettoriale|*.svg|PNG anteprima|*.png",
            FilterIndex = defaultExtension == ".png" ? 2 : 1,
            DefaultExt = defaultExtension,
            AddExtension = true,
            FileName = baseName + defaultExtension
        };

        var initialExportDirectory = GetConfiguredExportInitialDirectory();
        if (!string.IsNullOrWhiteSpace(initialExportDirectory))
        {
            dialog.InitialDirectory = initialExportDirectory;
        }

        // Cancelling returns before the try block; only write errors reach the error message.
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // The format follows the extension of the chosen file name, not the selected filter;
            // anything other than ".png" is written as UTF-8 SVG.
            var extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
            if (extension == ".png")
            {
                ExportWorkspacePreviewPng(dialog.FileName, true, itemsToExport);
            }
            else
            {
                File.WriteAllText(dialog.FileName, BuildWorkspaceSvg(itemsToExport), Encoding.UTF8);
            }

            // Recorded only after the file was written without an exception.
            RememberSuccessfulExport(dialog.FileName);
            CrashReportService.TrackAction(Loc.F("Status.142", $"Esportazione workspace | formato {extension} | oggetti {itemsToExport.Count} | selezione {_uiPreferences.ExportOnlySelection} | nascosti {_uiPreferences.ExportIncludeHiddenItems} | costruzione {_uiPreferences.ExportIncludeConstructionGeometry}"));
            UpdateStatus(Loc.F("FinalDynamic.089", $"Workspace esportato: {Path.GetFileName(dialog.FileName)}"));
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.Show(Loc.F("Dynamic.210", $"Esportazione non riuscita.\n{ex.Message}"),
                "Esporta",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void PrintBlackOnly_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureFeatureAvailable(ProductFeature.PrintWorkspace, "Stampa progetto")) return;
        // false prints black only; PrintColor_Click passes true for colour.
        PrintWorkspace(false);
    }

    private void PrintColor_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureFeatureAvailable(ProductFeature.PrintWorkspace, "Stampa progetto")) return;
        PrintWorkspace(true);
    }

    private void RecentProjectsMenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        RefreshRecentProjectsMenu();
    }

    /// <summary>
    /// Rebuilds the submenu from scratch on every opening. The list is first normalized and then
    /// filtered to paths that still exist. Duplicates that differ only in case are dropped, and the
    /// list is capped at the configured maximum.
    /// </summary>
    private void RefreshRecentProjectsMenu()
    {
        if (RecentProjectsMenuItem is null) return;
        _appConfig.Normalize();

        RecentProjectsMenuItem.Items.Clear();
        var validRecent = _appConfig.RecentProjects
            .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(GetMaximumRecentProjects())
            .ToList();

        // When filtering removed entries, the cleaned list replaces the stored one and is
        // persisted, so missing files disappear from the configuration as well.
        if (validRecent.Count != _appConfig.RecentProjects.Count)
        {
            _appConfig.RecentProjects = validRecent;
            SaveAppConfigurationToDisk();
        }

        if (validRecent.Count == 0)
        {
            // With no valid entries, a disabled placeholder item is shown instead of the clear
            // command.
            RecentProjectsMenuItem.Items.Add(new MenuItem
            {
                Header = Loc.T("Nessun progetto recente"),
                IsEnabled = false,
                Style = TryFindResource("ModernMenuItemStyle") as Style
            });
            return;
        }

        foreach (var path in validRecent)
        {
            // The header shows the file name without extension. The full path goes into ToolTip
            // and Tag, and OpenRecentProject_Click reads it back from Tag.
            var item = new MenuItem
            {
                Header = Path.GetFileNameWithoutExtension(path),
                ToolTip = path,
                Tag = path,
                Style = TryFindResource("ModernMenuItemStyle") as Style
            };
            item.Click += OpenRecentProject_Click;
            RecentProjectsMenuItem.Items.Add(item);
        }

        RecentProjectsMenuItem.Items.Add(new Separator { Style = TryFindResource("ModernMenuSeparatorStyle") as Style });
        var clearItem = new MenuItem
        {
            Header = Loc.T("Pulisci lista recenti"),
            Style = TryFindResource("ModernMenuItemStyle") as Style
        };
        // Clears and saves the list, then rebuilds the menu so the placeholder appears at once.
        clearItem.Click += (_, _) =>
        {
            _appConfig.RecentProjects.Clear();
            SaveAppConfigurationToDisk();
            RefreshRecentProjectsMenu();
            UpdateStatus("Lista progetti recenti svuotata.");
        };
        RecentProjectsMenuItem.Items.Add(clearItem);
    }

    private void OpenRecentProject_Click(object sender, RoutedEventArgs e)
    {
        // Ignores senders that are not a MenuItem carrying a string Tag.
        if (sender is not MenuItem { Tag: string path }) return;
        OpenProjectFromPath(path, showMissingWarning: true);
    }

    /// <summary>
    /// Moves a project to the front of the recent list. The path is made absolute and entries equal
    /// to it (ignoring case) are removed. It is then inserted at index 0 and the list is truncated,
    /// so adding B to [A, B, C] gives [B, A, C].
    /// </summary>
    private void AddRecentProject(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;

        try
        {
            var fullPath = Path.GetFullPath(path);

            _appConfig.Normalize();
            _appConfig.RecentProjects.RemoveAll(existing => string.Equals(existing, fullPath, StringComparison.OrdinalIgnoreCase));
            _appConfig.RecentProjects.Insert(0, fullPath);
            _appConfig.RecentProjects = _appConfig.RecentProjects
                .Take(GetMaximumRecentProjects())
                .ToList();
            SaveAppConfigurationToDisk();
        }
        catch
        {
            // Non blocca il salvataggio se il path non è valido.
        }
    }

    /// <summary>
    /// Returns true only when a project was actually loaded.
    /// </summary>
    private bool OpenProjectFromPath(string path, bool showMissingWarning)
    {
        if (!File.Exists(path))
        {
            // A missing file is removed from the recent list by a case-insensitive match on the
            // path as given, and the change is saved before the optional warning.
            _appConfig.RecentProjects.RemoveAll(existing => string.Equals(existing, path, StringComparison.OrdinalIgnoreCase));
            SaveAppConfigurationToDisk();
            if (showMissingWarning)
            {
                LocalizedMessageBox.Show("Il progetto recente non esiste più. Lo tolgo dalla lista.",
                    "Progetti recenti",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            return false;
        }

        try
        {
            var extension = Path.GetExtension(path).ToLowerInvariant();
            if (IsExternalProjectExtension(extension))
            {
                // External project formats are loaded by their own routine, and its result is
                // returned unchanged.
                return OpenExternalProjectFromPath(path);
            }

            var json = File.ReadAllText(path);
            // Deserialize yields null for a JSON null literal, handled just below; malformed JSON
            // throws and ends in the catch.
            var project = System.Text.Json.JsonSerializer.Deserialize<WorkspaceProjectData>(json);
            if (project is null)
            {
                LocalizedMessageBox.Show("Il file progetto è vuoto o non valido.",
                    "Vectorforge",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            // Recovery tracking is suppressed only for the load itself; the finally block restores
            // it even if LoadWorkspaceProject throws.
            _suppressRecoveryTracking = true;
            try { LoadWorkspaceProject(project); }
            finally { _suppressRecoveryTracking = false; }
            // Current path, recent list and title change only after the load succeeded.
            _currentProjectFilePath = path;
            _openedExternalProjectSourcePath = null;
            NotifyProjectOpenedOrResetForRecovery();
            AddRecentProject(path);
            RememberDialogFolder(path, FileDialogFolderKind.Project);
            UpdateWindowTitle();
            UpdateStatus(Loc.F("FinalDynamic.090", $"Progetto aperto: {Path.GetFileName(path)}"));
            return true;
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.Show(Loc.F("Dynamic.211", $"Apertura non riuscita.\n{ex.Message}"),
                "Vectorforge",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Snapshots the workspace in format version 4: view zoom and offset, layers, items, virtual
    /// sheets, measurements and the assembly guide. The active sheet index is stored as 0 when
    /// virtual sheets are off. A blank default measurement colour becomes "#FFFFD668", and a stroke
    /// scale of zero or less becomes 1.0.
    /// </summary>
    private WorkspaceProjectData CreateWorkspaceProjectData()
    {
        return new WorkspaceProjectData
        {
            Version = 4,
            Zoom = GetWorkspaceZoomScale(),
            OffsetX = WorkspaceTranslateTransform.X,
            OffsetY = WorkspaceTranslateTransform.Y,
            Layers = CreateSerializableLayerData().ToList(),
            Items = _workspaceItems.Select(WorkspaceItemData.FromWorkspaceItem).ToList(),
            VirtualSheets = CreateSerializableVirtualWorkspaceSheetData(),
            VirtualSheetFloatingItems = CreateSerializableVirtualWorkspaceFloatingItemData(),
            ActiveVirtualSheetIndex = _virtualWorkspaceSheetsEnabled ? _activeVirtualWorkspaceSheetIndex : 0,
            Measurements = _pinnedMeasurements.Select(PinnedMeasurementData.FromPinnedMeasurement).ToList(),
            DefaultMeasurementColorHex = string.IsNullOrWhiteSpace(_defaultPinnedMeasurementColorHex) ? "#FFFFD668" : _defaultPinnedMeasurementColorHex,
            DefaultMeasurementStrokeScale = _defaultPinnedMeasurementStrokeScale <= 0 ? 1.0 : _defaultPinnedMeasurementStrokeScale,
            DefaultMeasurementShowArrowheads = _defaultPinnedMeasurementShowArrowheads,
            AssemblyGuide = CreateAssemblyGuideProjectData(),
        };
    }

    /// <summary>
    /// Serializes a fresh snapshot as indented JSON and writes it through WriteTextFileAtomically;
    /// exceptions reach the caller.
    /// </summary>
    private void SaveWorkspaceProjectToFile(string targetPath)
    {
        var project = CreateWorkspaceProjectData();
        var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
        var json = System.Text.Json.JsonSerializer.Serialize(project, options);
        WriteTextFileAtomically(targetPath, json);
    }

    private Rect GetWorkspaceItemsBounds()
    {
        // Only visible items that are not construction geometry count toward these bounds.
        var visibleRegularItems = _workspaceItems.Where(item => IsItemVisible(item) && !item.IsConstructionGeometry).ToList();
        return GetWorkspaceItemsBounds(visibleRegularItems);
    }

    /// <summary>
    /// With no items, returns the machine work area from the origin, each side at least 10; a
    /// configured width of 0 gives 10.
    /// </summary>
    private Rect GetWorkspaceItemsBounds(IReadOnlyCollection<WorkspaceItem> items)
    {
        if (items.Count == 0)
        {
            return new Rect(0, 0, Math.Max(10, _appConfig.Machine.WorkAreaWidthMm), Math.Max(10, _appConfig.Machine.WorkAreaHeightMm));
        }

        // A line stores one endpoint in X/Y and a signed offset to the other in Width/Height, so
        // both endpoints are compared. X = 50 with Width = -20 spans 30 to 50.
        var minX = items.Min(item => item.Kind == WorkspaceItemKind.Line ? Math.Min(item.X, item.X + item.Width) : item.X);
        var minY = items.Min(item => item.Kind == WorkspaceItemKind.Line ? Math.Min(item.Y, item.Y + item.Height) : item.Y);
        // Other items span from X to X plus their width, with the width taken as at least 0.1.
        var maxX = items.Max(item => item.Kind == WorkspaceItemKind.Line ? Math.Max(item.X, item.X + item.Width) : item.X + Math.Max(0.1, item.Width));
        var maxY = items.Max(item => item.Kind == WorkspaceItemKind.Line ? Math.Max(item.Y, item.Y + item.Height) : item.Y + Math.Max(0.1, item.Height));
        // Width and height are at least 1, so a single point still yields a usable rectangle.
        return new Rect(minX, minY, Math.Max(1, maxX - minX), Math.Max(1, maxY - minY));
    }
}
