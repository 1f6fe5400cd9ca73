/*
 * Manages where the toolbar modules sit in the window and how they look there, and also moves a
 * selection of workspace items so its numeric anchor lands on a requested point. At startup
 * InitializeUiDockLayout loads per-module state from a JSON file, repairs it, hooks window-wide
 * input and visibility handlers, and applies the state. ApplyUiDockModule sends each module
 * through MoveUiDockElementToZone, which re-parents it into the zone's host panel, and through
 * ApplyUiDockVisualMode, which sets orientation and styling. All of these methods read and update
 * the shared _uiDockLayoutState, and SaveUiDockLayoutState writes it back when the window closes.
 */
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Mitania.Licensing;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using Microsoft.Win32;
using Point = System.Windows.Point;
using Line = System.Windows.Shapes.Line;
using Path = System.IO.Path;
using ImageControl = System.Windows.Controls.Image;
using UiOrientation = System.Windows.Controls.Orientation;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Uses the currently effective anchor mode and returns the anchor in machine coordinates
    /// rather than canvas coordinates.
    /// </summary>
    private Point GetNumericTransformAnchorMachinePoint(IReadOnlyList<WorkspaceItem> items) =>
        GetNumericTransformAnchorMachinePoint(items, GetEffectiveNumericTransformAnchor());

    private Point GetNumericTransformAnchorMachinePoint(IReadOnlyList<WorkspaceItem> items, NumericTransformAnchor anchorMode)
    {
        // The anchor is found in canvas space first and only then converted to machine space.
        Point anchor = GetNumericTransformAnchorPoint(items, anchorMode);
        return CanvasPointToNumericMachinePoint(anchor);
    }

    /// <summary>
    /// Uses the currently effective anchor mode; requestedAnchor must be in the same canvas space
    /// that GetNumericTransformAnchorPoint returns.
    /// </summary>
    private void MoveItemsByNumericAnchor(IReadOnlyList<WorkspaceItem> items, Point requestedAnchor) =>
        MoveItemsByNumericAnchor(items, requestedAnchor, GetEffectiveNumericTransformAnchor());

    /// <summary>
    /// Shifts every item by one shared delta, so the group keeps its internal layout and only its
    /// anchor moves to requestedAnchor.
    /// </summary>
    private void MoveItemsByNumericAnchor(IReadOnlyList<WorkspaceItem> items, Point requestedAnchor, NumericTransformAnchor anchorMode)
    {
        // A null or empty selection does nothing.
        if (items == null || items.Count == 0)
        {
            return;
        }

        Point currentAnchor = GetNumericTransformAnchorPoint(items, anchorMode);
        Vector delta = requestedAnchor - currentAnchor;
        // Tolerance check: with the anchor at (10, 20) and a request of (10.00005, 20), both
        // components fall below 0.0001, so nothing moves and no visual is refreshed.
        if (Math.Abs(delta.X) < 0.0001 && Math.Abs(delta.Y) < 0.0001)
        {
            return;
        }

        foreach (WorkspaceItem item in items)
        {
            item.X += delta.X;
            item.Y += delta.Y;
            // Each item's visual is refreshed right after its coordinates change.
            ApplyItemToVisual(item);
        }
    }

    /// <summary>
    /// Moves an item back after an edit has shifted its anchor, so the anchor returns to
    /// anchorBeforeChange. It only updates X and Y and does not call ApplyItemToVisual, so the
    /// caller must refresh the visual.
    /// </summary>
    private void RestoreSingleItemNumericAnchor(WorkspaceItem item, Point anchorBeforeChange)
    {
        Point anchorAfterChange = GetNumericTransformAnchorPoint(item);
        // Example: an anchor at (50, 50) before the edit and (48, 53) after it gives a restore
        // delta of (2, -3).
        Vector restoreDelta = anchorBeforeChange - anchorAfterChange;
        item.X += restoreDelta.X;
        item.Y += restoreDelta.Y;
    }

    private void InitializeUiDockLayout()
    {
        // One-shot guard; a second run would register every handler below a second time.
        if (_uiDockLayoutInitialized)
        {
            return;
        }

        _uiDockLayoutInitialized = true;
        _uiDockLayoutState = LoadUiDockLayoutState();
        // The floating z counter starts at the highest saved FloatingZ, so the next module brought
        // forward stacks above all restored ones. An empty module list gives 0, and the counter is
        // never negative.
        _uiDockFloatingZCounter = Math.Max(0, _uiDockLayoutState.Modules.Count == 0
            ? 0
            : _uiDockLayoutState.Modules.Max(m => m.FloatingZ));

        FloatingDockModulesHost.SizeChanged += FloatingDockModulesHost_SizeChanged;
        // Passing true for handledEventsToo lets these window-level handlers see mouse and key
        // events that child controls have already marked handled.
        AddHandler(Mouse.PreviewMouseMoveEvent, new MouseEventHandler(UiDockWindow_PreviewMouseMove), true);
        AddHandler(Mouse.PreviewMouseUpEvent, new MouseButtonEventHandler(UiDockWindow_PreviewMouseUp), true);
        AddHandler(Mouse.LostMouseCaptureEvent, new MouseEventHandler(UiDockWindow_LostMouseCapture), true);
        AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(UiDockWindow_PreviewKeyDown), true);
        HookUiDockModuleVisibilityChanges();

        // The saved state is applied before the Closing handler is attached, and the layout is
        // written back only when the window closes.
        ApplyUiDockLayoutState();
        Closing += (_, _) => SaveUiDockLayoutState();
    }

    /// <summary>
    /// Falls back to the default layout when the file is missing, deserializes to null, has no
    /// modules, or throws while being read or parsed.
    /// </summary>
    private UiDockLayoutState LoadUiDockLayoutState()
    {
        try
        {
            string path = GetUiDockLayoutFilePath();
            if (!File.Exists(path))
            {
                return UiDockLayoutState.CreateDefault();
            }

            UiDockLayoutState? state = JsonSerializer.Deserialize<UiDockLayoutState>(File.ReadAllText(path));
            if (state?.Modules == null || state.Modules.Count == 0)
            {
                return UiDockLayoutState.CreateDefault();
            }

            // A usable file is merged with the defaults and its values are clamped before use.
            EnsureUiDockDefaultModules(state);
            return state;
        }
        catch
        {
            return UiDockLayoutState.CreateDefault();
        }
    }

    /// <summary>
    /// Adds any default module whose Id is missing, using an ordinal match, and keeps existing
    /// entries unchanged. It then clamps offsets and positions, so NaN, infinite or negative values
    /// become 0 and FreeOffset is capped per zone.
    /// </summary>
    private void EnsureUiDockDefaultModules(UiDockLayoutState state)
    {
        foreach (UiDockModuleState def in UiDockLayoutState.CreateDefault().Modules)
        {
            if (!state.Modules.Exists(m => string.Equals(m.Id, def.Id, StringComparison.Ordinal)))
            {
                state.Modules.Add(def);
            }
        }

        foreach (UiDockModuleState module in state.Modules)
        {
            if (double.IsNaN(module.FreeOffset) || double.IsInfinity(module.FreeOffset) || module.FreeOffset < 0)
            {
                module.FreeOffset = 0;
            }

            // Left and right zones use the vertical cap. Every other zone, floating included, uses
            // the horizontal cap.
            double maxFreeOffset = IsUiDockSideZone(module.Zone) ? UiDockMaxVerticalFreeOffset : UiDockMaxHorizontalFreeOffset;
            module.FreeOffset = Math.Min(module.FreeOffset, maxFreeOffset);
            if (double.IsNaN(module.FloatingX) || double.IsInfinity(module.FloatingX) || module.FloatingX < 0)
            {
                module.FloatingX = 0;
            }

            if (double.IsNaN(module.FloatingY) || double.IsInfinity(module.FloatingY) || module.FloatingY < 0)
            {
                module.FloatingY = 0;
            }

            // A negative FloatingZ becomes 0.
            module.FloatingZ = Math.Max(0, module.FloatingZ);
        }
    }

    /// <summary>
    /// Builds a fresh default layout on each call and returns null for an Id that has no default.
    /// </summary>
    private UiDockModuleState? GetDefaultUiDockModuleState(string id)
    {
        return UiDockLayoutState.CreateDefault().Modules.Find(m => string.Equals(m.Id, id, StringComparison.Ordinal));
    }

    /// <summary>
    /// Does nothing for an Id without a default. Otherwise it restores the default zone, order and
    /// vertical flag, and zeroes the free offset and floating position. Every step before
    /// SaveUiDockLayoutState runs with save disabled, so the file is written only once.
    /// </summary>
    private void ResetSingleUiDockModule(string id, FrameworkElement module, StackPanel? contentPanel)
    {
        UiDockModuleState? def = GetDefaultUiDockModuleState(id);
        if (def == null)
        {
            return;
        }

        UiDockModuleState state = GetUiDockModuleState(id);
        state.Zone = def.Zone;
        state.FreeOffset = 0;
        state.FloatingX = 0;
        state.FloatingY = 0;
        state.FloatingZ = 0;
        state.IsFloatingVertical = def.IsFloatingVertical;

        ApplyUiDockOrder(id, def.Zone, def.Order);
        MoveUiDockElementToZone(module, def.Zone, save: false);
        ApplyUiDockVisualMode(id, module, contentPanel, def.Zone);
        RefreshUiDockOrders();
        UpdateUiDockHostSizes();
        SaveUiDockLayoutState();
        UpdateStatus(Loc.F("FinalDynamic.059", $"Modulo UI ripristinato: {GetUiDockModuleDisplayName(id)}."));
    }

    /// <summary>
    /// Creates the folder under local application data on every call, so a later write never fails
    /// because the directory is missing.
    /// </summary>
    private string GetUiDockLayoutFilePath()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mitania");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "ui-layout.json");
    }

    private static bool IsUiDockSideZone(UiDockZone zone)
    {
        return zone == UiDockZone.Left || zone == UiDockZone.Right;
    }

    private void SaveUiDockLayoutState()
    {
        try
        {
            // The main job tab order is copied into the state before serialization, so it is saved
            // with the module layout.
            CaptureMainJobTabOrderToLayoutState();
            string json = JsonSerializer.Serialize(_uiDockLayoutState, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(GetUiDockLayoutFilePath(), json);
        }
        catch
        {
            // UI layout persistence must never block machine work.
        }
    }

    /// <summary>
    /// The tab order and the sidebar flag are restored first. Each module is then placed, and the
    /// optional accessory module only when its element exists. Visibility, orders, host sizes and
    /// the sidebar are updated after all modules are in their hosts.
    /// </summary>
    private void ApplyUiDockLayoutState()
    {
        ApplyMainJobTabOrderFromLayoutState();
        _rightSidebarCollapsed = _uiDockLayoutState.IsRightSidebarCollapsed;
        ApplyUiDockModule(UiDockMetricsId, MetricsDockModule, MetricsDockStackPanel);
        ApplyUiDockModule(UiDockTextId, TextDockModule, TextDockStackPanel);
        ApplyUiDockModule(UiDockQuoteId, QuotePropertiesDockModule, QuoteDockStackPanel);
        ApplyUiDockModule(UiDockToolsId, LeftVerticalDockBar, ToolsDockStackPanel);
        ApplyUiDockModule(UiDockSnapId, SnapDockModule, SnapDockStackPanel);
        ApplyUiDockModule(UiDockZoomId, ZoomDockModule, ZoomDockStackPanel);
        if (_christmasHouseAccessoryDockModule != null)
        {
            ApplyUiDockModule(UiDockChristmasHouseId, _christmasHouseAccessoryDockModule, _christmasHouseAccessoryDockStackPanel);
        }
        ApplyCompactDockVisibility();
        RefreshUiDockOrders();
        UpdateUiDockHostSizes();
        UpdateRightSidebarLayout();
        // Floating positions are queued on the dispatcher, so they run after this method returns
        // instead of inside the current layout work.
        Dispatcher.BeginInvoke(new Action(ApplyAllFloatingUiDockPositions));
    }

    /// <summary>
    /// Moves the module without saving. For a floating module it forces a layout pass on the
    /// floating host first, so ApplyFloatingUiDockPosition works with current sizes.
    /// </summary>
    private void ApplyUiDockModule(string id, FrameworkElement module, StackPanel? contentPanel)
    {
        HookUiDockModuleVisibilityChange(module);
        UiDockModuleState state = GetUiDockModuleState(id);
        MoveUiDockElementToZone(module, state.Zone, save: false);
        ApplyUiDockVisualMode(id, module, contentPanel, state.Zone);

        if (state.Zone == UiDockZone.Floating)
        {
            FloatingDockModulesHost.UpdateLayout();
            ApplyFloatingUiDockPosition(id, module);
        }
    }

    /// <summary>
    /// An Id with no entry gets one added to the list. The entry is the default state, or a
    /// bottom-zone fallback with order 0, and later lookups return that same object.
    /// </summary>
    private UiDockModuleState GetUiDockModuleState(string id)
    {
        UiDockModuleState? state = _uiDockLayoutState.Modules.Find(m => string.Equals(m.Id, id, StringComparison.Ordinal));
        if (state != null)
        {
            return state;
        }

        UiDockModuleState? defaultState = UiDockLayoutState.CreateDefault().Modules.Find(m => string.Equals(m.Id, id, StringComparison.Ordinal));
        defaultState ??= new UiDockModuleState
        {
            Id = id,
            Zone = UiDockZone.Bottom,
            Order = 0
        };

        state = defaultState;
        _uiDockLayoutState.Modules.Add(state);
        return state;
    }

    private void MoveUiDockElementToZone(FrameworkElement module, UiDockZone zone, bool save)
    {
        // An element can have only one logical parent, so it is removed from its current panel
        // before being added to the new host.
        if (module.Parent is Panel oldParent)
        {
            oldParent.Children.Remove(module);
        }

        Panel host = GetUiDockHost(zone);
        if (!host.Children.Contains(module))
        {
            host.Children.Add(module);
        }

        if (zone == UiDockZone.Floating)
        {
            // Each handler is removed before it is added, so moving a module into the floating
            // zone again never attaches it twice.
            module.PreviewMouseDown -= UiDockFloatingModule_PreviewMouseDown;
            module.PreviewMouseDown += UiDockFloatingModule_PreviewMouseDown;
            module.SizeChanged -= UiDockFloatingModule_SizeChanged;
            module.SizeChanged += UiDockFloatingModule_SizeChanged;
        }
        else
        {
            module.PreviewMouseDown -= UiDockFloatingModule_PreviewMouseDown;
            module.SizeChanged -= UiDockFloatingModule_SizeChanged;
            // Leaving the floating zone clears the canvas position and z-index, so a docked panel
            // does not keep floating placement.
            Canvas.SetLeft(module, double.NaN);
            Canvas.SetTop(module, double.NaN);
            Panel.SetZIndex(module, 0);
        }

        // GetUiDockIdFromElement may return null, in which case the margin is built with a free
        // offset of 0.
        ApplyUiDockModuleMargin(module, GetUiDockIdFromElement(module), zone);
        if (save)
        {
            SaveUiDockLayoutState();
        }

        // Host sizes are recalculated on every move, whether or not the layout is saved.
        UpdateUiDockHostSizes();
    }

    /// <summary>
    /// Builds the margin from the module's saved free offset, capped per zone. Example: a top-zone
    /// module with offset 40 gets Thickness(46, 0, 0, 0), and a bottom-zone module with offset 40
    /// gets Thickness(40, 0, 8, 0).
    /// </summary>
    private void ApplyUiDockModuleMargin(FrameworkElement module, string? id, UiDockZone zone)
    {
        double freeOffset = 0;
        if (!string.IsNullOrWhiteSpace(id))
        {
            // Looking up state here may add a new entry for an Id that is not yet in the list.
            freeOffset = Math.Max(0, GetUiDockModuleState(id).FreeOffset);
        }

        if (zone == UiDockZone.Floating)
        {
            module.Margin = new Thickness(0);
            return;
        }

        if (IsUiDockSideZone(zone))
        {
            freeOffset = Math.Min(freeOffset, UiDockMaxVerticalFreeOffset);
            module.Margin = new Thickness(0, freeOffset, 0, 10);
            return;
        }

        if (zone == UiDockZone.Top)
        {
            freeOffset = Math.Min(freeOffset, UiDockMaxHorizontalFreeOffset);
            module.Margin = new Thickness(6 + freeOffset, 0, 0, 0);
        }
        else
        {
            freeOffset = Math.Min(freeOffset, UiDockMaxHorizontalFreeOffset);
            module.Margin = new Thickness(freeOffset, 0, 8, 0);
        }
    }

    /// <summary>
    /// Any zone outside the four named cases maps to the bottom host.
    /// </summary>
    private Panel GetUiDockHost(UiDockZone zone)
    {
        return zone switch
        {
            UiDockZone.Top => TopPropertiesDockModulesHost,
            UiDockZone.Left => LeftDockModulesHost,
            UiDockZone.Right => RightDockModulesHost,
            UiDockZone.Floating => FloatingDockModulesHost,
            _ => BottomDockModulesHost
        };
    }

    /// <summary>
    /// A floating module takes its orientation from its saved flag. A docked module is vertical
    /// only in the left or right zone.
    /// </summary>
    private bool IsUiDockVerticalVisualMode(string id, UiDockZone zone)
    {
        if (zone == UiDockZone.Floating)
        {
            return GetUiDockModuleState(id).IsFloatingVertical;
        }

        return IsUiDockSideZone(zone);
    }

    /// <summary>
    /// Applies the shared orientation and border styling first, then the module-specific styling.
    /// For the metrics, text and quote modules, ApplyPropertiesDockVisualMode runs afterwards and
    /// overwrites the panel orientation, padding, corner radius and alignment set here.
    /// </summary>
    private void ApplyUiDockVisualMode(string id, FrameworkElement module, StackPanel? contentPanel, UiDockZone zone)
    {
        bool vertical = IsUiDockVerticalVisualMode(id, zone);
        if (contentPanel != null)
        {
            contentPanel.Orientation = vertical ? UiOrientation.Vertical : UiOrientation.Horizontal;
        }

        if (module is Border border)
        {
            border.CornerRadius = vertical ? new CornerRadius(12) : new CornerRadius(5);
            border.Padding = vertical ? new Thickness(6, 7, 6, 7) : new Thickness(4, 2, 4, 2);
            border.HorizontalAlignment = vertical ? System.Windows.HorizontalAlignment.Center : System.Windows.HorizontalAlignment.Left;
            border.VerticalAlignment = vertical ? System.Windows.VerticalAlignment.Top : System.Windows.VerticalAlignment.Center;
            // Only floating modules get a drop shadow; docking a module removes it.
            border.Effect = zone == UiDockZone.Floating
                ? new DropShadowEffect
                {
                    BlurRadius = 14,
                    ShadowDepth = 3,
                    Opacity = 0.42,
                    Color = System.Windows.Media.Colors.Black
                }
                : null;
        }

        if (id == UiDockToolsId)
        {
            SetToolDockButtonMargins(vertical);
        }
        else if (id == UiDockMetricsId || id == UiDockTextId || id == UiDockQuoteId)
        {
            ApplyPropertiesDockVisualMode(id, module, contentPanel, zone);
        }
        else if (id == UiDockZoomId)
        {
            ApplyZoomDockVisualMode(zone);
        }
        else if (id == UiDockSnapId)
        {
            ApplySnapDockVisualMode(zone);
        }
        else if (id == UiDockChristmasHouseId)
        {
            ApplyChristmasHouseAccessoryDockVisualMode(zone);
        }
    }

    /// <summary>
    /// The construction module is hidden in compact mode or when its pro feature is unavailable.
    /// The snap module is hidden only in compact mode.
    /// </summary>
    private void ApplyCompactDockVisibility()
    {
        bool compact = _uiPreferences.CompactInterfaceMode;
        if (ConstructionDockModule != null)
        {
            ConstructionDockModule.Visibility = compact || !IsProFeatureAvailable(ProductFeature.ConstructionCad)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        if (SnapDockModule != null)
        {
            SnapDockModule.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void ApplyZoomDockVisualMode(UiDockZone zone)
    {
        bool vertical = IsUiDockVerticalVisualMode(UiDockZoomId, zone);
        if (ZoomSlider != null)
        {
            // The vertical slider has a fixed size of 24 by 118. The horizontal slider is 260
            // wide, and a NaN height lets its height size automatically.
            if (vertical)
            {
                ZoomSlider.Orientation = System.Windows.Controls.Orientation.Vertical;
                ZoomSlider.Width = 24.0;
                ZoomSlider.Height = 118;
                ZoomSlider.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                ZoomSlider.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            }
            else
            {
                ZoomSlider.Orientation = System.Windows.Controls.Orientation.Horizontal;
                ZoomSlider.Width = 260.0;
                ZoomSlider.Height = double.NaN;
                ZoomSlider.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                ZoomSlider.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            }
        }

        if (ZoomInfoTextBlock != null)
        {
            ZoomInfoTextBlock.Margin = vertical ? new Thickness(0, 4, 0, 6) : new Thickness(12, 0, 8, 0);
            ZoomInfoTextBlock.HorizontalAlignment = vertical ? System.Windows.HorizontalAlignment.Center : System.Windows.HorizontalAlignment.Left;
            ZoomInfoTextBlock.TextAlignment = vertical ? System.Windows.TextAlignment.Center : System.Windows.TextAlignment.Left;
        }
    }

    /// <summary>
    /// Sets the snap controls' sizes, margins and font sizes for the vertical or horizontal layout.
    /// </summary>
    private void ApplySnapDockVisualMode(UiDockZone zone)
    {
        bool vertical = IsUiDockVerticalVisualMode(UiDockSnapId, zone);
        if (SnapDockStackPanel != null)
        {
            SnapDockStackPanel.HorizontalAlignment = vertical
                ? System.Windows.HorizontalAlignment.Center
                : System.Windows.HorizontalAlignment.Stretch;
        }

        if (SnapEnabledToggleButton != null)
        {
            SnapEnabledToggleButton.MinWidth = vertical ? 0 : 118;
            SnapEnabledToggleButton.Width = vertical ? 78 : double.NaN;
            SnapEnabledToggleButton.Height = vertical ? 30 : 34;
            SnapEnabledToggleButton.Padding = vertical ? new Thickness(2, 0, 2, 1) : new Thickness(14, 0, 14, 0);
            SnapEnabledToggleButton.FontSize = vertical ? 9 : 10;
            SnapEnabledToggleButton.Margin = vertical ? new Thickness(0, 2, 0, 3) : new Thickness(0);
        }

        if (SnapHelpButton != null)
        {
            SnapHelpButton.Width = vertical ? 28 : 30;
            SnapHelpButton.Height = vertical ? 26 : 34;
            SnapHelpButton.Margin = vertical ? new Thickness(0, 0, 0, 4) : new Thickness(6, 0, 4, 0);
            SnapHelpButton.FontSize = vertical ? 11 : 12;
        }

        if (SnapOptionsButton != null)
        {
            SnapOptionsButton.Width = vertical ? 28 : 30;
            SnapOptionsButton.Height = vertical ? 26 : 34;
            SnapOptionsButton.Margin = vertical ? new Thickness(0, 0, 0, 6) : new Thickness(0, 0, 10, 0);
            SnapOptionsButton.FontSize = vertical ? 11 : 13;
        }

        if (SnapDockDragHandle != null)
        {
            SnapDockDragHandle.Width = vertical ? 22 : 22;
            SnapDockDragHandle.Height = vertical ? 22 : 26;
            SnapDockDragHandle.Margin = vertical ? new Thickness(0, 0, 0, 4) : new Thickness(0, 0, 5, 0);
        }

        if (SnapCadInfoTextBlock != null)
        {
            // The CAD info text is collapsed in both orientations.
            SnapCadInfoTextBlock.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Properties modules are stacked vertically only when they float with the vertical flag set,
    /// so docked properties modules always stay horizontal.
    /// </summary>
    private void ApplyPropertiesDockVisualMode(string id, FrameworkElement module, StackPanel? contentPanel, UiDockZone zone)
    {
        bool freeFloatingVertical = zone == UiDockZone.Floating && IsUiDockVerticalVisualMode(id, zone);
        if (contentPanel != null)
        {
            contentPanel.Orientation = freeFloatingVertical ? System.Windows.Controls.Orientation.Vertical : System.Windows.Controls.Orientation.Horizontal;
            contentPanel.HorizontalAlignment = freeFloatingVertical
                ? System.Windows.HorizontalAlignment.Center
                : System.Windows.HorizontalAlignment.Left;
        }

        if (module is Border border)
        {
            border.HorizontalAlignment = freeFloatingVertical ? System.Windows.HorizontalAlignment.Center : System.Windows.HorizontalAlignment.Left;
            border.VerticalAlignment = freeFloatingVertical ? System.Windows.VerticalAlignment.Top : System.Windows.VerticalAlignment.Center;
            border.Padding = freeFloatingVertical ? new Thickness(6, 7, 6, 7) : new Thickness(5, 3, 5, 3);
            border.CornerRadius = freeFloatingVertical ? new CornerRadius(12) : new CornerRadius(5);
            // The border is capped at 520 wide when floating vertically and at 1200 wide in the
            // bottom zone; in every other zone it has no width cap.
            border.MaxWidth = freeFloatingVertical ? 520 : (zone == UiDockZone.Bottom ? 1200d : double.PositiveInfinity);
        }
    }

    private static bool IsPropertiesDockModule(string id)
    {
        return string.Equals(id, UiDockMetricsId, StringComparison.Ordinal) ||
               string.Equals(id, UiDockTextId, StringComparison.Ordinal) ||
               string.Equals(id, UiDockQuoteId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Properties modules are not allowed in the left or right zone and are redirected to the top
    /// or bottom. With a drop point, the window's height decides: for a height of 800, Y = 400 is
    /// at or below 440 and goes to the top, while Y = 500 goes to the bottom. Without a point, the
    /// module goes to the top.
    /// </summary>
    private UiDockZone NormalizeUiDockZoneForModule(string id, UiDockZone requestedZone, Point? point = null)
    {
        if (!IsPropertiesDockModule(id))
        {
            return requestedZone;
        }

        if (requestedZone == UiDockZone.Left || requestedZone == UiDockZone.Right)
        {
            if (point.HasValue)
            {
                // The height is floored at 1 so a zero ActualHeight still gives a usable
                // threshold.
                double mid = Math.Max(1, ActualHeight);
                return point.Value.Y <= mid * 0.55 ? UiDockZone.Top : UiDockZone.Bottom;
            }

            return UiDockZone.Top;
        }

        return requestedZone;
    }

    private void HookUiDockModuleVisibilityChanges()
    {
        // The optional accessory module is not in this list; ApplyUiDockModule hooks it instead.
        foreach (string id in new[] { UiDockToolsId, UiDockSnapId, UiDockZoomId, UiDockMetricsId, UiDockTextId, UiDockQuoteId })
        {
            FrameworkElement? module = GetUiDockModuleElement(id);
            if (module != null)
            {
                HookUiDockModuleVisibilityChange(module);
            }
        }

        if (ConstructionDockModule != null)
        {
            HookUiDockModuleVisibilityChange(ConstructionDockModule);
        }
    }

    /// <summary>
    /// A visibility change on a module triggers a recalculation of the dock host sizes.
    /// </summary>
    private void HookUiDockModuleVisibilityChange(FrameworkElement module)
    {
        DependencyPropertyDescriptor? descriptor = DependencyPropertyDescriptor.FromProperty(UIElement.VisibilityProperty, module.GetType());
        if (descriptor == null)
        {
            return;
        }

        // Removing before adding keeps exactly one registration when a module is hooked more than
        // once.
        descriptor.RemoveValueChanged(module, UiDockModule_VisibilityPropertyChanged);
        descriptor.AddValueChanged(module, UiDockModule_VisibilityPropertyChanged);
    }

    private void UiDockModule_VisibilityPropertyChanged(object? sender, EventArgs e)
    {
        // Changes raised before initialization finishes are ignored.
        if (!_uiDockLayoutInitialized)
        {
            return;
        }

        // The size update is queued on the dispatcher rather than run inside the property-change
        // notification.
        Dispatcher.BeginInvoke(new Action(UpdateUiDockHostSizes));
    }

    /// <summary>
    /// A zone counts as occupied if any module assigned to it has a visible element. The
    /// construction module is checked directly for the bottom zone only.
    /// </summary>
    private bool HasVisibleUiDockModule(UiDockZone zone)
    {
        foreach (UiDockModuleState module in _uiDockLayoutState.Modules)
        {
            if (module.Zone != zone)
            {
                continue;
            }

            FrameworkElement? element = GetUiDockModuleElement(module.Id);
            if (element != null && element.Visibility == Visibility.Visible)
            {
                return true;
            }
        }

        if (zone == UiDockZone.Bottom && ConstructionDockModule != null && ConstructionDockModule.Visibility == Visibility.Visible)
        {
            return true;
        }

        return false;
    }

    private bool IsUiDockZoneTemporarilyRevealed(UiDockZone zone)
    {
        // True only while a transient reveal zone is set and equals the given zone.
        return _uiDockTransientRevealZone.HasValue && _uiDockTransientRevealZone.Value == zone;
    }

}
