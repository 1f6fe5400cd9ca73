/*
 * Pushes stored user-interface preferences onto the live main window and loads and saves the
 * application configuration file. ApplyUiPreferencesToScene is the central step: it sets the theme
 * brushes first, then copies clamped preference values onto the workspace grid overlay, sets
 * sidebar visibility, and finishes with a series of refresh and apply calls, font scaling among
 * them. Font scaling walks both the visual and logical trees. The first font size seen for each
 * element is stored in OriginalUiFontSizeProperty, so every later scale is taken from that size
 * and does not compound. The configuration lives as indented JSON under the local application data
 * folder. Loading falls back to defaults on any failure, and saving normalizes the values before
 * writing.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Numerics;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Win32;
using OcvPoint = OpenCvSharp.Point;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using WpfPoint = System.Windows.Point;
using WpfColor = System.Windows.Media.Color;
using WpfMatrix = System.Windows.Media.Matrix;
using WpfPath = System.Windows.Shapes.Path;

namespace Mitania;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reapplies the current preference values to the window. Theme brushes are set before anything
    /// else, so any later step that resolves those resources sees the chosen theme.
    /// </summary>
    private void ApplyUiPreferencesToScene()
    {
        ApplyThemeResources();
        // Each named element is null-checked, so the steps for elements that are not present are
        // skipped.
        if (ZoomDockModule != null)
        {
            ZoomDockModule.Visibility = _uiPreferences.ShowBottomZoomBar ? Visibility.Visible : Visibility.Collapsed;
        }

        if (WorkspaceGridOverlay != null)
        {
            WorkspaceGridOverlay.IsLightTheme = _uiPreferences.Theme == ThemeMode.Light;
            WorkspaceGridOverlay.LineThicknessScale = GetWorkspaceLineThicknessScale();
            WorkspaceGridOverlay.OverlayLabelScale = GetWorkspaceOverlayLabelScale();
            WorkspaceGridOverlay.ShowCreationProjectionLabels = ShouldShowSnapAndCoordinateLabels();
            WorkspaceGridOverlay.ShowPointMoveLabels = ShouldShowSnapAndCoordinateLabels();
            WorkspaceGridOverlay.ShowWorkspaceGrid = _uiPreferences.ShowWorkspaceGrid;
            WorkspaceGridOverlay.ShowMinorGrid = _uiPreferences.ShowWorkspaceMinorGrid;
            WorkspaceGridOverlay.ShowMajorGrid = _uiPreferences.ShowWorkspaceMajorGrid;
            // Out-of-range stored values are pulled into range instead of being rejected. For
            // example, a step of 0 becomes 0.1 mm and a step of 5000 becomes 1000 mm.
            WorkspaceGridOverlay.GridStepMm = Math.Clamp(_uiPreferences.WorkspaceGridStepMm, 0.1, 1000.0);
            // A stored value of 0 or 1 becomes 2, and anything above 100 becomes 100.
            WorkspaceGridOverlay.MajorGridEvery = Math.Clamp(_uiPreferences.WorkspaceMajorGridEvery, 2, 100);
            WorkspaceGridOverlay.GridVisualStyle = _uiPreferences.WorkspaceGridStyle;
            WorkspaceGridOverlay.AdaptiveGridDensity = _uiPreferences.WorkspaceAdaptiveGridDensity;
            // Opacities are forced into 0–1. A stored 1.5 draws fully opaque and a stored -0.2
            // draws invisible.
            WorkspaceGridOverlay.MinorGridOpacity = Math.Clamp(_uiPreferences.WorkspaceMinorGridOpacity, 0.0, 1.0);
            WorkspaceGridOverlay.MajorGridOpacity = Math.Clamp(_uiPreferences.WorkspaceMajorGridOpacity, 0.0, 1.0);
            WorkspaceGridOverlay.ShowMachineBorder = _uiPreferences.ShowWorkspaceMachineBorder;
            // Border thickness is kept between 0.5 and 4.0. A stored 0 still draws a 0.5 border
            // while ShowMachineBorder is on.
            WorkspaceGridOverlay.MachineBorderThickness = Math.Clamp(_uiPreferences.WorkspaceMachineBorderThickness, 0.5, 4.0);
            WorkspaceGridOverlay.ShadeOutsideMachineArea = _uiPreferences.ShadeWorkspaceOutsideArea;
            WorkspaceGridOverlay.OutsideAreaShadeIntensity = Math.Clamp(_uiPreferences.WorkspaceOutsideAreaShadeIntensity, 0.0, 1.0);
            WorkspaceGridOverlay.MachineAreaColorHex = _uiPreferences.WorkspaceMachineAreaColorHex;
            WorkspaceGridOverlay.OutsideAreaColorHex = _uiPreferences.WorkspaceOutsideAreaColorHex;
            WorkspaceGridOverlay.MinorGridColorHex = _uiPreferences.WorkspaceMinorGridColorHex;
            WorkspaceGridOverlay.MajorGridColorHex = _uiPreferences.WorkspaceMajorGridColorHex;
            WorkspaceGridOverlay.MachineBorderColorHex = _uiPreferences.WorkspaceBorderColorHex;
            WorkspaceGridOverlay.ShowRulerNumbers = _uiPreferences.ShowWorkspaceRulerNumbers;
            WorkspaceGridOverlay.ShowRulerTicks = _uiPreferences.ShowWorkspaceRulerTicks;
            WorkspaceGridOverlay.RulerSides = _uiPreferences.WorkspaceRulerSides;
            // Ruler text scale is limited to 0.7–1.8, so a stored 3.0 renders at 1.8.
            WorkspaceGridOverlay.RulerTextScale = Math.Clamp(_uiPreferences.WorkspaceRulerTextScale, 0.7, 1.8);
            WorkspaceGridOverlay.ShowMachineOrigin = _uiPreferences.ShowWorkspaceMachineOrigin;
            WorkspaceGridOverlay.ShowMachineAxes = _uiPreferences.ShowWorkspaceMachineAxes;
            WorkspaceGridOverlay.MachineOriginIndex = GetConfiguredMachineOriginIndex();
            WorkspaceGridOverlay.ShowSafetyMargin = _uiPreferences.ShowWorkspaceSafetyMargin;
            // Margin is limited to 0–1000 mm. Negative values become 0.
            WorkspaceGridOverlay.SafetyMarginMm = Math.Clamp(_uiPreferences.WorkspaceSafetyMarginMm, 0.0, 1000.0);
            // Forces one redraw after the whole batch of assignments, so the overlay repaints with
            // the complete new settings.
            WorkspaceGridOverlay.InvalidateVisual();
        }
        RefreshLayerRowsPanel();
        UpdateToolButtonsVisualState();
        // Computed once so the machine section and its bottom separator always share the same
        // visibility.
        Visibility machinePanelVisibility = _uiPreferences.ShowMachinePanelInSidebar ? Visibility.Visible : Visibility.Collapsed;
        if (SidebarMachineSection != null)
        {
            SidebarMachineSection.Visibility = machinePanelVisibility;
        }
        if (SidebarMachineSectionBottomSeparator != null)
        {
            SidebarMachineSectionBottomSeparator.Visibility = machinePanelVisibility;
        }

        RefreshSelectionVisuals();
        UpdateMeasurementVisuals();
        UpdateSnapCadUi();
        UpdateZoomText();
        UpdateTransformAnchorButtons();
        ApplyLaserJobOriginPreferencesToUi();
        ApplyUiFontScaleToWindow();
        ApplyPerformanceRuntimePreferences();
        ApplyAdaptiveMainWindowSizingPreference();
        ApplyShortcutPresentationToUi();
        ApplyTopToolbarPreferencesToUi();

    }

    /// <summary>
    /// A zero or negative stored scale counts as 1.0, and the result is clamped to 1.0–1.2. So 0 or
    /// -1 gives 1.0, 1.1 stays 1.1, and 1.5 gives 1.2. Fonts can only grow, never shrink.
    /// </summary>
    private double GetUiFontScale() =>
        Math.Clamp(_uiPreferences.UiFontScale <= 0 ? 1.0 : _uiPreferences.UiFontScale, 1.0, 1.2);

    /// <summary>
    /// Returns NaN when no original size has been recorded for the element yet, or when the stored
    /// value is not a double.
    /// </summary>
    private static double GetOriginalUiFontSize(DependencyObject target)
    {
        return (target.GetValue(OriginalUiFontSizeProperty) as double?) ?? double.NaN;
    }

    /// <summary>
    /// Records the element's unscaled font size so later passes can scale from it.
    /// </summary>
    private static void SetOriginalUiFontSize(DependencyObject target, double value)
    {
        target.SetValue(OriginalUiFontSizeProperty, value);
    }

    /// <summary>
    /// Entry point for font scaling. The tree walk is skipped only while the scale is 1.0 and no
    /// scaling has ever been applied. After a first application, returning to 1.0 must still walk
    /// the tree so every element is set back to its recorded size.
    /// </summary>
    private void ApplyUiFontScaleToWindow()
    {
        var scale = GetUiFontScale();
        if (!_hasAppliedUiFontScale && Math.Abs(scale - 1.0) < 0.0001)
        {
            return;
        }

        ApplyUiFontScaleToElement(this, scale);
        _hasAppliedUiFontScale = true;
    }

    private void ApplyUiFontScaleToElement(DependencyObject root, double scale)
    {
        if (root == null)
        {
            return;
        }

        // Reference equality is used because the visual and logical trees overlap and reach the
        // same elements by two routes. Without the set, elements would be processed repeatedly and
        // a loop between the trees could recurse without end.
        var visited = new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance);
        // The scale is clamped again here, so a caller passing any value still gets the 1.0–1.2
        // range.
        ApplyUiFontScaleToElementCore(root, Math.Clamp(scale, 1.0, 1.2), visited);
    }

    /// <summary>
    /// Returns true for menus, menu items, context menus, elements docked to the top of a
    /// DockPanel, and buttons named as tool buttons. A true result skips the element and its whole
    /// subtree, because the core walk returns before visiting children.
    /// </summary>
    private static bool ShouldKeepUiFontFixed(DependencyObject root)
    {
        if (root is Menu || root is MenuItem || root is ContextMenu)
        {
            return true;
        }

        if (root is FrameworkElement fe)
        {
            // The DockPanel test only checks the parent type and the dock side. Any element docked
            // Top keeps its font size along with everything inside it.
            if (fe.Parent is DockPanel dockParent && DockPanel.GetDock(fe) == Dock.Top)
            {
                return true;
            }

            if (IsFixedToolButton(fe))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matches a button only by the end of its Name, ignoring case. "RectToolButton" and
    /// "mainTOOLBARBUTTON" match, while "ToolButtonRect" and unnamed buttons (empty name) do not.
    /// </summary>
    private static bool IsFixedToolButton(FrameworkElement element)
    {
        if (element is not Button button)
        {
            return false;
        }

        var name = button.Name ?? string.Empty;
        return name.EndsWith("ToolButton", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith("ToolbarButton", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Depth-first walk that scales each Control and TextBlock from its recorded original size. The
    /// checks at the top stop at already visited elements, at the workspace canvas and at
    /// fixed-font elements, and each of these stops covers the whole subtree.
    /// </summary>
    private void ApplyUiFontScaleToElementCore(DependencyObject root, double scale, HashSet<DependencyObject> visited)
    {
        if (!visited.Add(root))
        {
            return;
        }
        // The workspace canvas and everything under it keep their own font sizes.
        if (WorkspaceCanvas != null && ReferenceEquals(root, WorkspaceCanvas))
        {
            return;
        }
        if (ShouldKeepUiFontFixed(root))
        {
            return;
        }

        // A popup's content is not among its visual children, so it is followed explicitly.
        // Otherwise popup content would keep its old size.
        if (root is Popup popup && popup.Child is DependencyObject popupChild)
        {
            ApplyUiFontScaleToElementCore(popupChild, scale, visited);
        }

        // VisualTreeHelper.GetChildrenCount throws InvalidOperationException for objects that are
        // not a Visual or Visual3D. Such nodes are treated as having no visual children, and their
        // logical children are still walked below.
        int visualChildrenCount;
        try
        {
            visualChildrenCount = VisualTreeHelper.GetChildrenCount(root);
        }
        catch (InvalidOperationException)
        {
            visualChildrenCount = 0;
        }

        for (var i = 0; i < visualChildrenCount; i++)
        {
            ApplyUiFontScaleToElementCore(VisualTreeHelper.GetChild(root, i), scale, visited);
        }

        // Logical children can include non-DependencyObject content such as plain strings. These
        // are skipped because they carry no font size.
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is DependencyObject dependencyChild)
            {
                ApplyUiFontScaleToElementCore(dependencyChild, scale, visited);
            }
        }

        // Children are handled before their parent. Each child therefore records its size while
        // the ancestors are still unscaled, so an inherited size is not scaled twice. Setting
        // FontSize locally also ends that element's inheritance from its parent.
        if (root is Control control)
        {
            var originalSize = GetOriginalUiFontSize(control);
            // The current size is captured only when nothing valid is stored. A stored 0 or
            // negative value counts as missing and is re-read from the control.
            if (double.IsNaN(originalSize) || originalSize <= 0)
            {
                originalSize = control.FontSize;
                SetOriginalUiFontSize(control, originalSize);
            }

            // Scaling always starts from the recorded size. With an original of 12, a scale of 1.2
            // gives 14.4, and a later scale of 1.0 gives 12 again. Rounding to two decimals turns
            // 13 × 1.15 = 14.95 into 14.95 and 11 × 1.13 = 12.43 into 12.43.
            control.FontSize = Math.Round(originalSize * scale, 2);
        }
        else if (root is TextBlock textBlock)
        {
            // Same capture-then-scale rule as for controls, because TextBlock is not a Control yet
            // has its own FontSize.
            var originalSize = GetOriginalUiFontSize(textBlock);
            if (double.IsNaN(originalSize) || originalSize <= 0)
            {
                originalSize = textBlock.FontSize;
                SetOriginalUiFontSize(textBlock, originalSize);
            }

            textBlock.FontSize = Math.Round(originalSize * scale, 2);
        }
    }

    /// <summary>
    /// Overwrites the window's named brush resources with theme colors given as RGB values, plus
    /// alpha where a value is translucent. Light is chosen only for ThemeMode.Light. Any other
    /// theme value falls through to the dark set, and the light branch returns early so the dark
    /// set does not overwrite it.
    /// </summary>
    private void ApplyThemeResources()
    {
        if (Resources == null)
        {
            return;
        }

        if (_uiPreferences.Theme == ThemeMode.Light)
        {
            SetBrushResource("WindowBackgroundBrush", 236, 240, 245);
            SetBrushResource("WindowForegroundBrush", 26, 31, 39);
            SetBrushResource("ChromeBackgroundBrush", 229, 234, 241);
            SetBrushResource("ToolbarBackgroundBrush", 224, 230, 238);
            SetBrushResource("StatusBackgroundBrush", 229, 234, 241);
            SetBrushResource("PanelBackgroundBrush", 241, 244, 248);
            SetBrushResource("SecondaryPanelBackgroundBrush", 255, 255, 255);
            SetBrushResource("PanelInnerBackgroundBrush", 231, 236, 243);
            SetBrushResource("CanvasBackgroundBrush", 232, 236, 242);
            SetBrushResource("WorkspaceHeaderBackgroundBrush", 226, 232, 240);
            // The fourth value is alpha. 230 out of 255 leaves this overlay about 90% opaque.
            SetBrushResource("OverlayBackgroundBrush", 255, 250, 206, 230);
            SetBrushResource("OverlayBorderBrush", 169, 134, 41);
            SetBrushResource("AppBorderBrush", 191, 201, 214);
            SetBrushResource("StrongBorderBrush", 151, 164, 181);
            SetBrushResource("InputBackgroundBrush", 255, 255, 255);
            SetBrushResource("InputForegroundBrush", 28, 34, 43);
            SetBrushResource("InputBorderBrush", 171, 184, 200);
            SetBrushResource("PrimaryTextBrush", 28, 34, 43);
            SetBrushResource("SecondaryTextBrush", 62, 73, 88);
            SetBrushResource("MutedTextBrush", 91, 104, 121);
            SetBrushResource("ActionButtonForegroundBrush", 29, 36, 46);
            SetBrushResource("ActionButtonBackgroundBrush", 220, 226, 234);
            SetBrushResource("ActionButtonBorderBrush", 181, 193, 208);
            SetBrushResource("MenuBackgroundBrush", 229, 234, 241);
            SetBrushResource("MenuForegroundBrush", 24, 30, 38);
            SetBrushResource("MenuPopupBackgroundBrush", 248, 250, 253);
            SetBrushResource("MenuPopupBorderBrush", 185, 197, 212);
            SetBrushResource("MenuHoverBackgroundBrush", 218, 226, 236);
            SetBrushResource("MenuPressedBackgroundBrush", 205, 216, 229);
            SetBrushResource("MenuSeparatorBrush", 196, 207, 220);
            SetBrushResource("DockBarBackgroundBrush", 223, 229, 237, 235);
            SetBrushResource("DockToolButtonBackgroundBrush", 239, 242, 247);
            SetBrushResource("DockToolButtonHoverBrush", 225, 232, 241);
            SetBrushResource("DockToolButtonPressedBrush", 210, 222, 237);
            SetBrushResource("DockToolButtonBorderBrush", 170, 183, 199);
            SetBrushResource("DockToolButtonHoverBorderBrush", 130, 150, 174);
            SetBrushResource("DockToolButtonPressedBorderBrush", 0, 120, 212);
            SetBrushResource("DockToolIconBrush", 29, 36, 46);
            SetBrushResource("BadgeBackgroundBrush", 226, 232, 240);
            SetBrushResource("WarningPanelBackgroundBrush", 255, 246, 232);
            SetBrushResource("WarningPanelBorderBrush", 224, 172, 93);
            SetBrushResource("WarningPanelTextBrush", 103, 66, 24);
            SetBrushResource("ThinScrollBarThumbBrush", 132, 145, 161);
            SetBrushResource("ThinScrollBarThumbHoverBrush", 91, 108, 129);
            // A track alpha of 150 gives roughly 59% opacity.
            SetBrushResource("ThinScrollBarTrackBrush", 218, 225, 234, 150);
            // Alpha 210 leaves disabled text about 82% opaque, so it reads dimmer than primary
            // text.
            SetBrushResource("DisabledTextBrush", 105, 116, 132, 210);
            SetBrushResource("SelectedToolBackgroundBrush", 215, 233, 251);
            SetBrushResource("SelectedToolBorderBrush", 42, 120, 184);
            SetBrushResource("ContextHelpToggleForegroundBrush", 17, 73, 111);
            SetBrushResource("ContextHelpToggleBackgroundBrush", 230, 242, 251);
            SetBrushResource("ContextHelpToggleBorderBrush", 130, 180, 214);
            SetBrushResource("ContextHelpToggleHoverBackgroundBrush", 214, 234, 248);
            SetBrushResource("ContextHelpToggleHoverBorderBrush", 59, 136, 184);
            SetBrushResource("ContextHelpToggleCheckedBackgroundBrush", 14, 93, 156);
            SetBrushResource("ContextHelpToggleCheckedBorderBrush", 76, 155, 211);
            SetBrushResource("ContextHelpTogglePressedBackgroundBrush", 11, 77, 130);
            SetBrushResource("ContextHelpPanelBackgroundBrush", 255, 255, 255);
            SetBrushResource("ContextHelpPanelBorderBrush", 151, 184, 207);
            SetBrushResource("ContextHelpHeaderBackgroundBrush", 231, 243, 251);
            SetBrushResource("ContextHelpHeaderBorderBrush", 171, 205, 229);
            SetBrushResource("ContextHelpAccentBrush", 11, 95, 152);
            SetBrushResource("ContextHelpTitleBrush", 24, 33, 43);
            SetBrushResource("ContextHelpMutedBrush", 85, 101, 117);
            SetBrushResource("ContextHelpFooterBackgroundBrush", 238, 243, 248);
            SetBrushResource("ContextHelpFooterBorderBrush", 201, 211, 222);
            SetBrushResource("ContextHelpCalloutBackgroundBrush", 231, 243, 251);
            SetBrushResource("ContextHelpCalloutBorderBrush", 75, 134, 179);
            SetBrushResource("ContextHelpCodeBrush", 122, 75, 0);
            SetBrushResource("TopBugButtonBackgroundBrush", 226, 239, 250);
            SetBrushResource("TopBugButtonForegroundBrush", 20, 58, 89);
            SetBrushResource("TopBugButtonBorderBrush", 110, 166, 208);
            SetBrushResource("DonationButtonBackgroundBrush", 255, 246, 213);
            SetBrushResource("DonationButtonForegroundBrush", 99, 62, 0);
            SetBrushResource("DonationButtonBorderBrush", 218, 158, 32);
            SetBrushResource("LicenseBadgeBackgroundBrush", 226, 239, 250);
            SetBrushResource("LicenseBadgeForegroundBrush", 25, 71, 106);
            SetBrushResource("LicenseBadgeBorderBrush", 96, 165, 218);
            SetBrushResource("VersionBadgeBackgroundBrush", 226, 232, 240);
            return;
        }

        // Dark palette, used for every theme value other than Light.
        SetBrushResource("WindowBackgroundBrush", 23, 25, 29);
        SetBrushResource("WindowForegroundBrush", 234, 234, 234);
        SetBrushResource("ChromeBackgroundBrush", 23, 26, 31);
        SetBrushResource("ToolbarBackgroundBrush", 25, 29, 34);
        SetBrushResource("StatusBackgroundBrush", 23, 26, 31);
        SetBrushResource("PanelBackgroundBrush", 28, 32, 38);
        SetBrushResource("SecondaryPanelBackgroundBrush", 41, 47, 55);
        SetBrushResource("PanelInnerBackgroundBrush", 16, 19, 24);
        SetBrushResource("CanvasBackgroundBrush", 17, 19, 23);
        SetBrushResource("WorkspaceHeaderBackgroundBrush", 29, 34, 40);
        SetBrushResource("OverlayBackgroundBrush", 38, 43, 51, 221);
        SetBrushResource("OverlayBorderBrush", 68, 80, 98);
        SetBrushResource("AppBorderBrush", 42, 48, 56);
        SetBrushResource("StrongBorderBrush", 52, 60, 71);
        SetBrushResource("InputBackgroundBrush", 17, 19, 23);
        SetBrushResource("InputForegroundBrush", 242, 244, 247);
        SetBrushResource("InputBorderBrush", 64, 72, 84);
        SetBrushResource("PrimaryTextBrush", 212, 220, 231);
        SetBrushResource("SecondaryTextBrush", 208, 215, 226);
        SetBrushResource("MutedTextBrush", 169, 179, 193);
        SetBrushResource("ActionButtonForegroundBrush", 243, 244, 246);
        SetBrushResource("ActionButtonBackgroundBrush", 34, 38, 44);
        SetBrushResource("ActionButtonBorderBrush", 58, 64, 72);
        SetBrushResource("MenuBackgroundBrush", 27, 30, 35);
        SetBrushResource("MenuForegroundBrush", 237, 239, 242);
        SetBrushResource("MenuPopupBackgroundBrush", 24, 28, 34);
        SetBrushResource("MenuPopupBorderBrush", 58, 70, 88);
        SetBrushResource("MenuHoverBackgroundBrush", 39, 49, 66);
        SetBrushResource("MenuPressedBackgroundBrush", 50, 66, 91);
        SetBrushResource("MenuSeparatorBrush", 57, 66, 80);
        // Pure black at alpha 200, about 78% opaque, so the canvas shows faintly through the dock
        // bar.
        SetBrushResource("DockBarBackgroundBrush", 0, 0, 0, 200);
        SetBrushResource("DockToolButtonBackgroundBrush", 32, 36, 43);
        SetBrushResource("DockToolButtonHoverBrush", 44, 51, 62);
        SetBrushResource("DockToolButtonPressedBrush", 55, 80, 109);
        SetBrushResource("DockToolButtonBorderBrush", 58, 70, 84);
        SetBrushResource("DockToolButtonHoverBorderBrush", 91, 106, 127);
        SetBrushResource("DockToolButtonPressedBorderBrush", 127, 167, 214);
        SetBrushResource("DockToolIconBrush", 244, 247, 251);
        SetBrushResource("BadgeBackgroundBrush", 29, 38, 50);
        SetBrushResource("WarningPanelBackgroundBrush", 26, 20, 22);
        SetBrushResource("WarningPanelBorderBrush", 81, 49, 58);
        SetBrushResource("WarningPanelTextBrush", 255, 184, 184);
        SetBrushResource("ThinScrollBarThumbBrush", 102, 115, 133);
        SetBrushResource("ThinScrollBarThumbHoverBrush", 129, 144, 165);
        SetBrushResource("ThinScrollBarTrackBrush", 28, 34, 43, 51);
        // Alpha 127 makes disabled text about half transparent.
        SetBrushResource("DisabledTextBrush", 167, 177, 190, 127);
        SetBrushResource("SelectedToolBackgroundBrush", 34, 50, 70);
        SetBrushResource("SelectedToolBorderBrush", 127, 167, 214);
        SetBrushResource("ContextHelpToggleForegroundBrush", 217, 235, 255);
        SetBrushResource("ContextHelpToggleBackgroundBrush", 27, 42, 58);
        SetBrushResource("ContextHelpToggleBorderBrush", 71, 119, 159);
        SetBrushResource("ContextHelpToggleHoverBackgroundBrush", 36, 67, 96);
        SetBrushResource("ContextHelpToggleHoverBorderBrush", 112, 183, 242);
        SetBrushResource("ContextHelpToggleCheckedBackgroundBrush", 14, 93, 156);
        SetBrushResource("ContextHelpToggleCheckedBorderBrush", 168, 216, 255);
        SetBrushResource("ContextHelpTogglePressedBackgroundBrush", 11, 77, 130);
        SetBrushResource("ContextHelpPanelBackgroundBrush", 24, 29, 35);
        SetBrushResource("ContextHelpPanelBorderBrush", 74, 136, 184);
        SetBrushResource("ContextHelpHeaderBackgroundBrush", 16, 42, 62);
        SetBrushResource("ContextHelpHeaderBorderBrush", 49, 93, 126);
        SetBrushResource("ContextHelpAccentBrush", 143, 204, 247);
        SetBrushResource("ContextHelpTitleBrush", 241, 246, 250);
        SetBrushResource("ContextHelpMutedBrush", 142, 156, 170);
        SetBrushResource("ContextHelpFooterBackgroundBrush", 21, 26, 32);
        SetBrushResource("ContextHelpFooterBorderBrush", 48, 57, 68);
        SetBrushResource("ContextHelpCalloutBackgroundBrush", 16, 45, 66);
        SetBrushResource("ContextHelpCalloutBorderBrush", 53, 109, 148);
        SetBrushResource("ContextHelpCodeBrush", 255, 211, 122);
        SetBrushResource("TopBugButtonBackgroundBrush", 23, 50, 74);
        SetBrushResource("TopBugButtonForegroundBrush", 239, 246, 255);
        SetBrushResource("TopBugButtonBorderBrush", 96, 165, 250);
        SetBrushResource("DonationButtonBackgroundBrush", 59, 42, 13);
        SetBrushResource("DonationButtonForegroundBrush", 255, 244, 207);
        SetBrushResource("DonationButtonBorderBrush", 255, 209, 102);
        // Alpha 51, about 20% opacity, tints the badge background and leaves the panel beneath
        // visible.
        SetBrushResource("LicenseBadgeBackgroundBrush", 47, 128, 237, 51);
        SetBrushResource("LicenseBadgeForegroundBrush", 239, 246, 255);
        SetBrushResource("LicenseBadgeBorderBrush", 96, 165, 250);
        // Alpha 34, about 13% opacity, makes the version badge only a faint tint.
        SetBrushResource("VersionBadgeBackgroundBrush", 18, 26, 34, 34);
    }

    /// <summary>
    /// Replaces the window brush resource under the key, so DynamicResource users repaint. Alpha
    /// defaults to opaque.
    /// </summary>
    private void SetBrushResource(string key, byte red, byte green, byte blue, byte alpha = 255)
    {
        // Alpha is the first argument to FromArgb, although SetBrushResource takes it last.
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, red, green, blue));
        // A frozen brush is immutable, can be shared across threads and needs no change tracking,
        // so it costs less to reuse.
        brush.Freeze();
        // The indexer adds the key if it is missing and replaces it if it exists. Elements bound
        // through StaticResource keep the brush they already resolved.
        Resources[key] = brush;
    }

    /// <summary>
    /// Creates the folder on every call; Directory.CreateDirectory does nothing if it already
    /// exists. The returned file may still be absent.
    /// </summary>
    private static string GetAppConfigurationPath()
    {
        var configDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Vectorforge");
        Directory.CreateDirectory(configDir);
        return Path.Combine(configDir, "appconfig.json");
    }

    /// <summary>
    /// Fills _appConfig from the JSON file. A missing file, unreadable contents, malformed JSON or
    /// any other exception all end in defaults, so callers always get a non-null _appConfig.
    /// </summary>
    private void LoadAppConfigurationFromDisk()
    {
        try
        {
            var path = GetAppConfigurationPath();
            if (!File.Exists(path))
            {
                _appConfig = VectorforgeAppConfig.CreateDefault();
                return;
            }

            var json = File.ReadAllText(path);
            // Deserialize returns null for a file containing the JSON literal null, which the next
            // line replaces with defaults.
            var parsed = JsonSerializer.Deserialize<VectorforgeAppConfig>(json);
            _appConfig = parsed ?? VectorforgeAppConfig.CreateDefault();
            // Normalize runs only on configuration read from disk. Default instances returned
            // above and in the catch block are used as created.
            _appConfig.Normalize();
        }
        catch
        {
            _appConfig = VectorforgeAppConfig.CreateDefault();
        }
    }

    /// <summary>
    /// Writes _appConfig as indented JSON and replaces any existing file. Nothing is caught here,
    /// so I/O or serialization errors propagate to the caller.
    /// </summary>
    private void SaveAppConfigurationToDisk()
    {
        // Normalizing before serializing keeps the file and the in-memory values identical, so a
        // later load reads back what is currently in use.
        _appConfig.Normalize();
        var path = GetAppConfigurationPath();
        var options = new JsonSerializerOptions { WriteIndented = true };
        File.WriteAllText(path, JsonSerializer.Serialize(_appConfig, options));
    }
}
