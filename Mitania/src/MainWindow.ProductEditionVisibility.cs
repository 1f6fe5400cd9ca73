/*
 * Translates the current license into UI state and runs the production-fill command.
 * ApplyProductEditionVisibility resolves the edition and asks FeatureGate about each product
 * feature. It records the edition and the feature-policy version, then shuts down the live canvas
 * session, camera overlay or construction mode if the license no longer allows them. After that it
 * sets menu items, job buttons, dock modules and separators to Visible or Collapsed.
 * OpenProductionFillAreaDialog_Click re-checks the fill feature when clicked, filters the
 * selection to usable pieces, validates their bounds and gets parameters from a dialog. It then
 * builds a plan and only creates the fill when that plan succeeds.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using OpenCvSharp;
using SkiaSharp;
using Mitania.LiveCanvas;
using Mitania.Licensing;
using Mitania.Localization;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Each control is null-checked before it is touched, so the method can run when some elements
    /// do not exist. Most controls follow their flag both ways, but a few are only ever collapsed
    /// here, and their shown state is left to other code.
    /// </summary>
    private void ApplyProductEditionVisibility(LicenseInfo license)
    {
        // The edition and the feature-policy version are stored before any control changes. They
        // reflect the last license applied even if a later step throws.
        var edition = FeatureGate.ResolveEdition(license);
        _lastAppliedProductEdition = edition;
        _lastAppliedFeatureConfigVersion = FeaturePolicyRuntime.CurrentVersion;

        // Every flag below is evaluated once up front, so controls that share a feature read the
        // same answer within one pass. For example, the Save and Save As items both read canSave.
        var canSave = FeatureGate.CanUseFeature(license, ProductFeature.SaveProject);
        var canImport = FeatureGate.CanUseFeature(license, ProductFeature.ProjectImport);
        var canExport = FeatureGate.CanUseFeature(license, ProductFeature.ExportProject);
        var canGCode = FeatureGate.CanUseFeature(license, ProductFeature.ExportGCode);
        var canLaser = FeatureGate.CanUseFeature(license, ProductFeature.LaserOutput);
        var canMovement = FeatureGate.CanUseFeature(license, ProductFeature.MachineMovement);
        var canConstructionCad = FeatureGate.CanUseFeature(license, ProductFeature.ConstructionCad);
        var canFill = FeatureGate.CanUseFeature(license, ProductFeature.ProductionFill);
        var canNesting = FeatureGate.CanUseFeature(license, ProductFeature.Nesting);
        // True when at least one entry of GeneratorFeatures is allowed. This one flag drives the
        // Generate menu, the generators hub item and the hub separator, even though each
        // individual generator item checks its own feature further down.
        var canGenerator = GeneratorFeatures.Any(feature => FeatureGate.CanUseFeature(license, feature));
        var canCameraOverlay = FeatureGate.CanUseFeature(license, ProductFeature.CameraCalibration);
        var canCameraVision = FeatureGate.CanUseFeature(license, ProductFeature.CameraVision);
        // The camera menu entries appear when either calibration overlay or vision is allowed. The
        // overlay and the vision panel are then each shut down against their own feature.
        var canCameraTools = canCameraOverlay || canCameraVision;
        var canAdvancedCam = FeatureGate.CanUseFeature(license, ProductFeature.AdvancedCam);
        var canFourWay = FeatureGate.CanUseFeature(license, ProductFeature.FourWaySymmetry);
        var canMaterialThickness = FeatureGate.CanUseFeature(license, ProductFeature.MaterialThicknessAdapter);
        var canAssembly3d = FeatureGate.CanUseFeature(license, ProductFeature.Assembly3D);
        var canVirtualSheets = FeatureGate.CanUseFeature(license, ProductFeature.VirtualSheets);
        var canLocalShare = FeatureGate.CanUseFeature(license, ProductFeature.LocalProjectShare);
        var canRemote = FeatureGate.CanUseFeature(license, ProductFeature.Remote);
        var canMultiLaser = FeatureGate.CanUseFeature(license, ProductFeature.MultiLaser);
        var canBugReport = FeatureGate.CanUseFeature(license, ProductFeature.BugReporting);
        var canJobSimulation = FeatureGate.CanUseFeature(license, ProductFeature.JobSimulation);
        var canRecoveryJob = FeatureGate.CanUseFeature(license, ProductFeature.JobRecovery);
        var canPrint = FeatureGate.CanUseFeature(license, ProductFeature.PrintWorkspace);
        var canExternalGCode = FeatureGate.CanUseFeature(license, ProductFeature.ExternalGCode);
        var canMaterialLibrary = FeatureGate.CanUseFeature(license, ProductFeature.MaterialLibrary);
        var canGoogleFonts = FeatureGate.CanUseFeature(license, ProductFeature.GoogleFonts);
        var canGrblConsole = FeatureGate.CanUseFeature(license, ProductFeature.GrblConsole);
        var canMachineProfiles = FeatureGate.CanUseFeature(license, ProductFeature.MachineProfiles);
        var canWifiConnection = FeatureGate.CanUseFeature(license, ProductFeature.WifiConnection);
        var canLaserTests = FeatureGate.CanUseFeature(license, ProductFeature.LaserTests);
        var canTimeCalibration = FeatureGate.CanUseFeature(license, ProductFeature.TimeCalibration);

        // Visibility values shared by several controls are computed once. This keeps groups such
        // as the construction menu items and their separators in step.
        Visibility constructionVisibility = canConstructionCad ? Visibility.Visible : Visibility.Collapsed;
        Visibility fillVisibility = canFill ? Visibility.Visible : Visibility.Collapsed;
        Visibility nestingVisibility = canNesting ? Visibility.Visible : Visibility.Collapsed;
        Visibility generatorVisibility = canGenerator ? Visibility.Visible : Visibility.Collapsed;
        Visibility cameraVisionVisibility = canCameraTools ? Visibility.Visible : Visibility.Collapsed;
        Visibility advancedCamVisibility = canAdvancedCam ? Visibility.Visible : Visibility.Collapsed;
        Visibility fourWayVisibility = canFourWay ? Visibility.Visible : Visibility.Collapsed;
        Visibility materialThicknessVisibility = canMaterialThickness ? Visibility.Visible : Visibility.Collapsed;
        Visibility assemblyVisibility = canAssembly3d ? Visibility.Visible : Visibility.Collapsed;
        Visibility multiLaserVisibility = canMultiLaser ? Visibility.Visible : Visibility.Collapsed;
        // Active features are shut down before their controls disappear, so nothing keeps running
        // with no visible way to stop it. The task is discarded and not awaited, so the rest of
        // the method continues while the session stops and its window closes.
        if (!canRemote && _liveCanvasSession is not null)
        {
            _ = StopLiveCanvasSessionAsync(closeWindow: true);
        }

        // Only the overlay feature is checked here. A license with vision but no calibration still
        // stops a shown overlay.
        if (!canCameraOverlay && _cameraOverlayShown)
        {
            StopCameraOverlay(true);
        }

        // Construction mode is switched off whenever the CAD feature is missing, before its menu
        // items, dock and separators are collapsed below.
        if (!canConstructionCad && _constructionModeEnabled)
        {
            SetConstructionMode(false);
        }

        if (MenuSaveProjectItem is not null)
        {
            MenuSaveProjectItem.Visibility = canSave ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MenuImportRootItem is not null)
        {
            MenuImportRootItem.Visibility = canImport ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MenuSaveProjectAsItem is not null)
        {
            MenuSaveProjectAsItem.Visibility = canSave ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MenuExportWorkspaceItem is not null)
        {
            MenuExportWorkspaceItem.Visibility = canExport ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MenuSaveGCodeItem is not null)
        {
            MenuSaveGCodeItem.Visibility = canGCode ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MainJobExportButton is not null)
        {
            MainJobExportButton.Visibility = canGCode ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MainJobStartButton is not null)
        {
            MainJobStartButton.Visibility = canLaser ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MainJobFrameButton is not null)
        {
            MainJobFrameButton.Visibility = canLaser ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MainJobMoveTab is not null)
        {
            MainJobMoveTab.Visibility = canMovement ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MenuPrintBlackItem is not null)
        {
            MenuPrintBlackItem.Visibility = canPrint ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MenuPrintColorItem is not null)
        {
            MenuPrintColorItem.Visibility = canPrint ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MenuOpenExternalGCodeItem is not null)
        {
            MenuOpenExternalGCodeItem.Visibility = canExternalGCode ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MenuMaterialLibraryItem is not null)
        {
            MenuMaterialLibraryItem.Visibility = canMaterialLibrary ? Visibility.Visible : Visibility.Collapsed;
        }

        if (DownloadFontsButton is not null)
        {
            DownloadFontsButton.Visibility = canGoogleFonts ? Visibility.Visible : Visibility.Collapsed;
        }

        if (BugReportTopButton is not null)
        {
            BugReportTopButton.Visibility = canBugReport ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MenuGrblConsoleItem is not null)
        {
            // The console needs both the console feature and machine movement. For example, a
            // license with the console but without movement hides both the menu item and the job
            // console command bar.
            MenuGrblConsoleItem.Visibility = (canGrblConsole && canMovement) ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MainJobConsoleCommandBar is not null)
        {
            MainJobConsoleCommandBar.Visibility = (canGrblConsole && canMovement) ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MenuMachineProfilesItem is not null)
        {
            MenuMachineProfilesItem.Visibility = canMachineProfiles ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MainJobMachinesButton is not null)
        {
            MainJobMachinesButton.Visibility = canMachineProfiles ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MainJobImportGCodeButton is not null)
        {
            MainJobImportGCodeButton.Visibility = canExternalGCode ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MenuWifiConnectionItem is not null)
        {
            MenuWifiConnectionItem.Visibility = canWifiConnection ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MenuLaserTestsItem is not null)
        {
            MenuLaserTestsItem.Visibility = canLaserTests ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MenuTimeCalibrationItem is not null)
        {
            MenuTimeCalibrationItem.Visibility = canTimeCalibration ? Visibility.Visible : Visibility.Collapsed;
        }

        // When simulation is allowed, this code does not touch the button's visibility. Only
        // losing the feature forces it to Collapsed.
        if (LaserJobSimulationToolbarButton is not null && !canJobSimulation)
        {
            LaserJobSimulationToolbarButton.Visibility = Visibility.Collapsed;
        }

        // The recovery button is likewise only forced hidden here. UpdateLaserRecoveryButtonState
        // runs right after, once that collapse has already been applied.
        if (!canRecoveryJob && MainJobRecoveryButton is not null)
        {
            MainJobRecoveryButton.Visibility = Visibility.Collapsed;
        }

        UpdateLaserRecoveryButtonState();

        if (ConstructionModeMenuItem is not null)
        {
            ConstructionModeMenuItem.Visibility = constructionVisibility;
        }

        if (ConstructionModeProSeparator is not null)
        {
            ConstructionModeProSeparator.Visibility = constructionVisibility;
        }

        if (DistanceConstraintMenuItem is not null)
        {
            DistanceConstraintMenuItem.Visibility = constructionVisibility;
        }

        if (MenuAngleMeasureToolItem is not null)
        {
            MenuAngleMeasureToolItem.Visibility = constructionVisibility;
        }

        if (ConstructionGeometryViewMenuItem is not null)
        {
            ConstructionGeometryViewMenuItem.Visibility = constructionVisibility;
        }

        if (ConstructionViewProSeparator is not null)
        {
            ConstructionViewProSeparator.Visibility = constructionVisibility;
        }

        if (QuoteCadMenuItem is not null)
        {
            QuoteCadMenuItem.Visibility = constructionVisibility;
        }

        if (QuoteCadProSeparator is not null)
        {
            QuoteCadProSeparator.Visibility = constructionVisibility;
        }

        // The construction dock also stays collapsed in compact interface mode, even when the CAD
        // feature is allowed.
        if (ConstructionDockModule is not null)
        {
            ConstructionDockModule.Visibility =
                canConstructionCad && !_uiPreferences.CompactInterfaceMode ? Visibility.Visible : Visibility.Collapsed;
        }

        // The quote properties dock is only hidden when the CAD feature is missing. Its visible
        // state is not restored here.
        if (!canConstructionCad && QuotePropertiesDockModule is not null)
        {
            QuotePropertiesDockModule.Visibility = Visibility.Collapsed;
        }

        if (AssemblyCheckMenuItem is not null)
        {
            AssemblyCheckMenuItem.Visibility = assemblyVisibility;
        }

        if (ProductionFillMenuItem is not null)
        {
            ProductionFillMenuItem.Visibility = fillVisibility;
        }

        if (NestingMenuItem is not null)
        {
            NestingMenuItem.Visibility = nestingVisibility;
        }

        if (GenerateMenuItem is not null)
        {
            GenerateMenuItem.Visibility = generatorVisibility;
        }

        if (MenuGeneratorsHubItem is not null)
        {
            MenuGeneratorsHubItem.Visibility = generatorVisibility;
        }

        if (MenuGeneratorBoxesItem is not null)
        {
            // Each generator item is gated by its own feature. So one entry can be hidden while
            // the Generate menu stays visible because another generator is allowed.
            MenuGeneratorBoxesItem.Visibility = FeatureGate.CanUseFeature(license, ProductFeature.GeneratorBoxes)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (MenuGeneratorMazeItem is not null)
        {
            MenuGeneratorMazeItem.Visibility = FeatureGate.CanUseFeature(license, ProductFeature.GeneratorMaze)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (MenuGeneratorChristmasHouseItem is not null)
        {
            MenuGeneratorChristmasHouseItem.Visibility = FeatureGate.CanUseFeature(license, ProductFeature.GeneratorChristmasHouse)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (MenuGeneratorPyramidItem is not null)
        {
            MenuGeneratorPyramidItem.Visibility = FeatureGate.CanUseFeature(license, ProductFeature.GeneratorPyramid)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (MenuGeneratorPuzzleItem is not null)
        {
            MenuGeneratorPuzzleItem.Visibility = FeatureGate.CanUseFeature(license, ProductFeature.GeneratorPuzzle)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (MenuGeneratorTemplatesItem is not null)
        {
            MenuGeneratorTemplatesItem.Visibility = FeatureGate.CanUseFeature(license, ProductFeature.GeneratorTemplates)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (MenuGeneratorTagsItem is not null)
        {
            MenuGeneratorTagsItem.Visibility = FeatureGate.CanUseFeature(license, ProductFeature.GeneratorTags)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (MenuGeneratorFramesItem is not null)
        {
            MenuGeneratorFramesItem.Visibility = FeatureGate.CanUseFeature(license, ProductFeature.GeneratorFrames)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (MenuGeneratorClocksItem is not null)
        {
            MenuGeneratorClocksItem.Visibility = FeatureGate.CanUseFeature(license, ProductFeature.GeneratorClocks)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (MenuGeneratorGearsItem is not null)
        {
            MenuGeneratorGearsItem.Visibility = FeatureGate.CanUseFeature(license, ProductFeature.GeneratorGears)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        if (MenuGeneratorComicCloudsItem is not null)
        {
            MenuGeneratorComicCloudsItem.Visibility = FeatureGate.CanUseFeature(license, ProductFeature.GeneratorComicClouds)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (MenuGeneratorJointsItem is not null)
        {
            MenuGeneratorJointsItem.Visibility = FeatureGate.CanUseFeature(license, ProductFeature.GeneratorJoints)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (MenuGeneratorSlotsItem is not null)
        {
            MenuGeneratorSlotsItem.Visibility = FeatureGate.CanUseFeature(license, ProductFeature.GeneratorSlots)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (MenuGeneratorsHubSeparator is not null)
        {
            MenuGeneratorsHubSeparator.Visibility = canGenerator ? Visibility.Visible : Visibility.Collapsed;
        }

        // The joinery separator divides the joint and slot generators from the rest. It is shown
        // only when both sides have at least one allowed entry.
        var joinerySectionVisible = FeatureGate.CanUseFeature(license, ProductFeature.GeneratorJoints)
            || FeatureGate.CanUseFeature(license, ProductFeature.GeneratorSlots);
        // Only the first 11 entries of GeneratorFeatures count as non-joinery. If none of those is
        // allowed, the separator stays collapsed even when joints or slots are allowed, so it
        // never appears at the top of the list.
        var nonJoineryVisible = GeneratorFeatures
            .Take(11)
            .Any(feature => FeatureGate.CanUseFeature(license, feature));
        if (MenuGeneratorJoinerySeparator is not null)
        {
            MenuGeneratorJoinerySeparator.Visibility =
                joinerySectionVisible && nonJoineryVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MenuOpenMultiLaserItem is not null)
        {
            MenuOpenMultiLaserItem.Visibility = multiLaserVisibility;
        }

        if (MachineCameraMenuItem is not null)
        {
            MachineCameraMenuItem.Visibility = cameraVisionVisibility;
        }

        if (LiveCanvasMenuItem is not null)
        {
            LiveCanvasMenuItem.Visibility = canRemote ? Visibility.Visible : Visibility.Collapsed;
        }

        if (AdvancedCamMenuItem is not null)
        {
            AdvancedCamMenuItem.Visibility = advancedCamVisibility;
        }

        if (CompactCameraMenuItem is not null)
        {
            CompactCameraMenuItem.Visibility = cameraVisionVisibility;
        }

        if (CompactNestingMenuItem is not null)
        {
            CompactNestingMenuItem.Visibility = nestingVisibility;
        }

        if (CompactFourWaySymmetryMenuItem is not null)
        {
            CompactFourWaySymmetryMenuItem.Visibility = fourWayVisibility;
        }

        if (CompactAdvancedCamMenuItem is not null)
        {
            CompactAdvancedCamMenuItem.Visibility = advancedCamVisibility;
        }

        if (CompactMaterialThicknessMenuItem is not null)
        {
            CompactMaterialThicknessMenuItem.Visibility = materialThicknessVisibility;
        }

        if (CompactAssemblyCheckMenuItem is not null)
        {
            CompactAssemblyCheckMenuItem.Visibility = assemblyVisibility;
        }

        // The compact pro-tools separator is shown when at least one of the six compact tool flags
        // is true. It is hidden when every item under it would be collapsed.
        var anyProTool = canCameraTools || canNesting || canFourWay || canAdvancedCam || canMaterialThickness || canAssembly3d;
        if (CompactProToolsSeparator is not null)
        {
            CompactProToolsSeparator.Visibility = anyProTool ? Visibility.Visible : Visibility.Collapsed;
        }

        // The vision panel depends on vision alone, not on canCameraTools, so an overlay-only
        // license still collapses it.
        if (!canCameraVision && CameraVisionPanel is not null)
        {
            CameraVisionPanel.Visibility = Visibility.Collapsed;
        }

        // The virtual sheets host is only collapsed when the feature is missing. Showing it is
        // left to other code.
        if (!canVirtualSheets && VirtualSheetsHostBorder is not null)
        {
            VirtualSheetsHostBorder.Visibility = Visibility.Collapsed;
        }

        // Local project share gets its own routine with the precomputed flag. The top toolbar
        // preferences are applied last, so anything they set takes effect on top of the values
        // assigned above.
        ApplyLocalProjectShareEditionVisibility(canLocalShare);
        ApplyTopToolbarPreferencesToUi();
    }
    /// <summary>
    /// The feature is checked again at click time, because the menu item's visibility is not the
    /// only way to reach this handler. The Italian label is the feature name passed to
    /// EnsureFeatureAvailable.
    /// </summary>
    private void OpenProductionFillAreaDialog_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureFeatureAvailable(ProductFeature.ProductionFill, "Riempimento produzione"))
        {
            return;
        }

        // Locked items are removed before anything else, so they can serve neither as the fill
        // area nor as pieces.
        var selectedItems = GetSelectedItems().Where(item => !IsItemLocked(item)).ToList();
        // The fill area is looked for among all unlocked selected items, including the guide
        // candidates that are excluded from the pieces on the next line.
        var selectedArea = TryGetSelectedProductionFillArea(selectedItems);
        // Pieces exclude construction geometry and anything that could act as a fill-area guide.
        // This way the area shape is not repeated as a piece.
        var candidates = selectedItems.Where(item => !item.IsConstructionGeometry && !IsProductionFillAreaGuideCandidate(item)).ToList();
        // The compact nesting choice is derived from the candidate pieces and passed both to the
        // dialog and to plan building, so the two use the same mode.
        var compactNesting = CanUseCompactProductionNesting(candidates);

        // An empty candidate list ends the command with a status message and no dialog. This
        // happens, for example, when every selected item is locked or is a guide.
        if (candidates.Count == 0)
        {
            UpdateStatus("Seleziona almeno un oggetto sbloccato da usare come pezzo base per la produzione in serie.");
            return;
        }

        // Bounds must be non-empty and wider and taller than 0.001. For example, a perfectly
        // horizontal line with height 0 is rejected here instead of producing a degenerate plan.
        var bounds = GetProductionFillItemsBounds(candidates);
        if (bounds.IsEmpty || bounds.Width <= 0.001 || bounds.Height <= 0.001)
        {
            UpdateStatus("Produzione in serie annullata: la selezione non ha dimensioni valide.");
            return;
        }

        // The dialog receives the piece bounds, the configured machine width and height, and any
        // selected area, so it can offer defaults sized to the machine.
        var machineArea = GetConfiguredMachineArea();
        var request = ShowProductionFillDialog(bounds, machineArea.Width, machineArea.Height, selectedArea, compactNesting);
        // A null request means the user cancelled the dialog; only the status bar is updated.
        if (request is null)
        {
            UpdateStatus("Produzione in serie annullata.");
            return;
        }

        // Plan building can reject the request. Its message is shown in a warning box and nothing
        // is created, so no partial fill results from invalid parameters.
        if (!TryBuildProductionFillPlan(request, bounds, compactNesting, out var plan, out var message))
        {
            LocalizedMessageBox.Show(this, message, "Produzione in serie", MessageBoxButton.OK, MessageBoxImage.Warning);
            UpdateStatus("Produzione in serie annullata: parametri non validi.");
            return;
        }

        // The fill is created only after a plan exists. It uses the same candidates and bounds
        // that were validated above.
        CreateProductionFill(candidates, bounds, request, plan);
    }
}
