/*
 * Arranges the window's dockable modules across four edge hosts and a floating canvas, and handles
 * the mouse input that moves them. Each module's zone, Order, free offset and floating position
 * sit in `_uiDockLayoutState`. `UpdateUiDockHostSizes` and `RefreshUiDockOrders` turn that state
 * into host visibility, sizes and child order. `MoveUiDockModule` commits a drop by updating the
 * state, re-laying out and saving. A drag starts on a handle's mouse-down, which stores
 * `_uiDockDragContext` and captures the mouse. While that context exists, the window-level preview
 * handlers forward moves and left-button releases, Space flips floating orientation, and losing
 * capture cancels the drag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Recomputes every edge host's visibility and size from the current zones and the reveal
        /// state. Each property it touches is assigned outright rather than adjusted, so calling it
        /// again after any zone or visibility change is enough to bring the hosts up to date.
        /// </summary>
        private void UpdateUiDockHostSizes()
        {
            UiDockZone snapZone = GetUiDockModuleState(UiDockSnapId).Zone;
            UiDockZone zoomZone = GetUiDockModuleState(UiDockZoomId).Zone;
            UiDockZone toolsZone = GetUiDockModuleState(UiDockToolsId).Zone;
            UiDockZone metricsZone = GetUiDockModuleState(UiDockMetricsId).Zone;
            UiDockZone textZone = GetUiDockModuleState(UiDockTextId).Zone;
            UiDockZone quoteZone = GetUiDockModuleState(UiDockQuoteId).Zone;
            // When the optional accessory module does not exist, its zone defaults to Right. The
            // checks below also test for null, so this default never widens the left column or the
            // bottom row.
            UiDockZone christmasHouseZone = _christmasHouseAccessoryDockModule is null
                ? UiDockZone.Right
                : GetUiDockModuleState(UiDockChristmasHouseId).Zone;

            bool topModulesVisible = HasVisibleUiDockModule(UiDockZone.Top);
            bool leftModulesVisible = HasVisibleUiDockModule(UiDockZone.Left);
            bool rightModulesVisible = HasVisibleUiDockModule(UiDockZone.Right);
            bool bottomModulesVisible = HasVisibleUiDockModule(UiDockZone.Bottom);

            // A host is shown when its zone holds a visible module or is temporarily revealed. In
            // the revealed-but-empty case the min sizes set below give it a drop target of fixed
            // size.
            bool showTopHostReveal = topModulesVisible
                || IsUiDockZoneTemporarilyRevealed(UiDockZone.Top);
            bool showLeftHostReveal = leftModulesVisible
                || IsUiDockZoneTemporarilyRevealed(UiDockZone.Left);
            bool showRightHostReveal = rightModulesVisible
                || IsUiDockZoneTemporarilyRevealed(UiDockZone.Right);
            bool showBottomHostReveal = bottomModulesVisible
                || IsUiDockZoneTemporarilyRevealed(UiDockZone.Bottom);

            if (TransformPropertiesTopBar != null)
            {
                TransformPropertiesTopBar.Visibility = showTopHostReveal ? Visibility.Visible : Visibility.Collapsed;
            }

            if (TopDockModulesScrollViewer != null)
            {
                TopDockModulesScrollViewer.Visibility = showTopHostReveal ? Visibility.Visible : Visibility.Collapsed;
            }

            if (TopPropertiesDockModulesHost != null)
            {
                // With modules present the minimum is 0 and content decides the height. An empty
                // but revealed top host keeps a strip of UiDockRevealDistance height.
                TopPropertiesDockModulesHost.MinHeight = showTopHostReveal && !topModulesVisible ? UiDockRevealDistance : 0;
            }

            bool compactInterface = _uiPreferences.CompactInterfaceMode;

            // Snap counts only outside compact mode and while visible, whereas zoom and the
            // accessory count by zone alone. Any of them on the left selects the wider column
            // width below.
            bool leftDockingPinnedToLeft = (!compactInterface
                && SnapDockModule is { Visibility: Visibility.Visible }
                && snapZone == UiDockZone.Left)
                    || zoomZone == UiDockZone.Left
                    || (_christmasHouseAccessoryDockModule is not null && christmasHouseZone == UiDockZone.Left);

            if (LeftDockColumnDefinition != null)
            {
                // Example: in compact mode the column is at least 74, widens to 104 when pinned
                // and is capped at 180. In normal mode the values are 88 and 118.
                double compactLeftHostWidth = compactInterface ? 74d : 88d;
                double expandedLeftHostWidth = compactInterface ? 104d : 118d;
                LeftDockColumnDefinition.MinWidth = showLeftHostReveal
                    ? compactLeftHostWidth
                    : 0;
                LeftDockColumnDefinition.MaxWidth = showLeftHostReveal
                    ? 180
                    : 0;
                LeftDockColumnDefinition.Width = showLeftHostReveal
                    ? new GridLength(leftDockingPinnedToLeft ? expandedLeftHostWidth : compactLeftHostWidth)
                    : new GridLength(0);
            }

            if (LeftDockModulesScrollViewer != null)
            {
                LeftDockModulesScrollViewer.Visibility = showLeftHostReveal ? Visibility.Visible : Visibility.Collapsed;
            }

            if (LeftDockModulesHost != null)
            {
                // An empty revealed left host keeps a 62×140 area the user can drop onto.
                LeftDockModulesHost.MinWidth = showLeftHostReveal && !leftModulesVisible ? 62d : 0;
                LeftDockModulesHost.MinHeight = showLeftHostReveal && !leftModulesVisible ? 140d : 0;
            }

            if (RightDockModulesHost != null)
            {
                RightDockModulesHost.Visibility = showRightHostReveal ? Visibility.Visible : Visibility.Collapsed;
                // The 10px bottom margin exists only while the right host is shown, so a collapsed
                // host leaves no gap.
                RightDockModulesHost.Margin = showRightHostReveal ? new Thickness(0, 0, 0, 10d) : new Thickness(0);
                RightDockModulesHost.MinHeight = showRightHostReveal && !rightModulesVisible ? 52d : 0;
            }

            if (CenterTopDockRowDefinition != null)
            {
                // The centre top row has a fixed height that depends only on compact mode, not on
                // which modules are docked.
                CenterTopDockRowDefinition.Height = new GridLength(compactInterface ? 30d : 34d);
            }

            // Checks zones, not visibility, so a hidden module docked at the bottom still selects
            // the 96px row. Snap and zoom are not part of this test.
            bool anyModuleDockedAtBottom = toolsZone == UiDockZone.Bottom
                || metricsZone == UiDockZone.Bottom
                || textZone == UiDockZone.Bottom
                || quoteZone == UiDockZone.Bottom
                || (_christmasHouseAccessoryDockModule is not null && christmasHouseZone == UiDockZone.Bottom);

            if (CenterBottomDockRowDefinition != null)
            {
                // Example: bottom revealed with only metrics docked there gives a 96px row.
                // Revealed with nothing docked there gives 62px. Not revealed gives 0.
                CenterBottomDockRowDefinition.Height = showBottomHostReveal
                    ? new GridLength(anyModuleDockedAtBottom ? 96d : 62d)
                    : new GridLength(0);
            }

            if (BottomDockModulesScrollViewer != null)
            {
                BottomDockModulesScrollViewer.Visibility = showBottomHostReveal ? Visibility.Visible : Visibility.Collapsed;
            }

            if (BottomDockModulesHost != null)
            {
                // An empty revealed bottom host keeps a 220×42 drop target.
                BottomDockModulesHost.MinHeight = showBottomHostReveal && !bottomModulesVisible ? 42d : 0;
                BottomDockModulesHost.MinWidth = showBottomHostReveal && !bottomModulesVisible ? 220d : 0;
            }
        }

        /// <summary>
        /// Switches the tools strip's children between a vertical and a horizontal layout. Only the
        /// drag handle, Buttons and Border separators are changed, and any other child keeps its
        /// margin.
        /// </summary>
        private void SetToolDockButtonMargins(bool vertical)
        {
            if (ToolsDockStackPanel == null)
            {
                return;
            }

            foreach (UIElement child in ToolsDockStackPanel.Children)
            {
                // The handle test comes first, so a handle that is also a Button or Border gets
                // the handle margin.
                if (child == ToolsDockDragHandle)
                {
                    ((FrameworkElement)child).Margin = vertical ? new Thickness(0, 0, 0, 5) : new Thickness(0, 0, 6, 0);
                }
                else if (child is Button button)
                {
                    button.Margin = vertical ? new Thickness(0, 3, 0, 3) : new Thickness(3, 0, 3, 0);
                }
                else if (child is Border separator)
                {
                    separator.Margin = vertical ? new Thickness(0, 8, 0, 8) : new Thickness(8, 0, 8, 0);
                    // A separator becomes a 30×1 line across a vertical strip, or a 1×24 line in a
                    // horizontal one.
                    separator.Width = vertical ? 30 : 1;
                    separator.Height = vertical ? 1 : 24;
                    separator.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    separator.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                }
            }
        }

        /// <summary>
        /// Sorts the four edge hosts only; floating modules are positioned by canvas coordinates,
        /// not by child order.
        /// </summary>
        private void RefreshUiDockOrders()
        {
            SortUiDockHost(TopPropertiesDockModulesHost, UiDockZone.Top);
            SortUiDockHost(LeftDockModulesHost, UiDockZone.Left);
            SortUiDockHost(RightDockModulesHost, UiDockZone.Right);
            SortUiDockHost(BottomDockModulesHost, UiDockZone.Bottom);
        }

        /// <summary>
        /// Gathers the host's recognised module children, sorts them by their stored Order, then
        /// removes and re-adds them in that order. Non-module children stay in place, so they end
        /// up before all modules. Example: [A(order 2), label, B(order 0)] becomes [label, B, A].
        /// </summary>
        private void SortUiDockHost(Panel host, UiDockZone zone)
        {
            List<UIElement> elements = new();
            foreach (UIElement child in host.Children)
            {
                if (TryGetUiDockIdFromElement(child, out _))
                {
                    elements.Add(child);
                }
            }

            // List.Sort is not stable, so two modules with equal Order may swap places.
            elements.Sort((first, second) =>
                GetUiDockModuleState(GetUiDockIdFromElement(first)).Order.CompareTo(GetUiDockModuleState(GetUiDockIdFromElement(second)).Order));

            foreach (UIElement element in elements)
            {
                host.Children.Remove(element);
            }

            foreach (UIElement element in elements)
            {
                // Margins are reapplied as each module is re-added, because a margin depends on
                // the module's zone and state.
                host.Children.Add(element);
                if (element is FrameworkElement frameworkElement
                    && TryGetUiDockIdFromElement(element, out string id))
                {
                    ApplyUiDockModuleMargin(frameworkElement, id, zone);
                }
            }
        }

        /// <summary>
        /// Yields an empty string for an element that is not a known module.
        /// </summary>
        private string GetUiDockIdFromElement(UIElement element)
        {
            return TryGetUiDockIdFromElement(element, out string id) ? id : string.Empty;
        }

        /// <summary>
        /// Matches by reference against the known module fields, and the left vertical dock bar
        /// maps to the tools id. Returns false with an empty id for anything else.
        /// </summary>
        private bool TryGetUiDockIdFromElement(UIElement? element, out string id)
        {
            id = string.Empty;
            if (element == LeftVerticalDockBar)
            {
                id = UiDockToolsId;
                return true;
            }
            if (element == SnapDockModule)
            {
                id = UiDockSnapId;
                return true;
            }
            if (element == ZoomDockModule)
            {
                id = UiDockZoomId;
                return true;
            }
            if (element == MetricsDockModule)
            {
                id = UiDockMetricsId;
                return true;
            }
            if (element == TextDockModule)
            {
                id = UiDockTextId;
                return true;
            }
            if (element == QuotePropertiesDockModule)
            {
                id = UiDockQuoteId;
                return true;
            }

            // The explicit null test stops a null element from matching an absent accessory
            // module.
            if (_christmasHouseAccessoryDockModule is not null
                && element == _christmasHouseAccessoryDockModule)
            {
                id = UiDockChristmasHouseId;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Commits a drop: normalises the requested zone, updates the module's state, moves the
        /// element, re-lays out the hosts and saves. The floating branch returns early, and the
        /// docked path orders the module and then measures its precise offset.
        /// </summary>
        private void MoveUiDockModule(
            string id,
            FrameworkElement module,
            StackPanel contentPanel,
            UiDockZone zone,
            Point? dropPoint = null,
            FrameworkElement? dragHandle = null,
            Point? dragHandlePoint = null)
        {
            // NormalizeUiDockZoneForModule may replace the requested zone, so every step below
            // uses the normalised value.
            zone = NormalizeUiDockZoneForModule(id, zone, dropPoint);

            UiDockModuleState state = GetUiDockModuleState(id);
            if (zone == UiDockZone.Floating)
            {
                state.Zone = UiDockZone.Floating;
                state.FreeOffset = 0d;
                MoveUiDockElementToZone(module, UiDockZone.Floating, false);
                ApplyUiDockVisualMode(id, module, contentPanel, UiDockZone.Floating);
                // Both layout passes run before positioning so that ActualWidth and ActualHeight
                // are real when the drop position is derived and clamped.
                FloatingDockModulesHost.UpdateLayout();
                module.UpdateLayout();
                // Without a drop point the stored FloatingX/FloatingY are kept, so the module
                // returns to its last floating spot.
                if (dropPoint.HasValue)
                {
                    System.Windows.Point floatingPosition = ResolveUiDockFloatingPosition(
                        module,
                        dropPoint.Value,
                        dragHandle,
                        dragHandlePoint);
                    state.FloatingX = floatingPosition.X;
                    state.FloatingY = floatingPosition.Y;
                }
                BringFloatingUiDockModuleToFront(id, module, save: false);
                ApplyFloatingUiDockPosition(id, module);
                RefreshUiDockOrders();
                UpdateUiDockHostSizes();
                SaveUiDockLayoutState();
                UpdateStatus(Loc.F("Status.006",
                    $"Layout UI aggiornato: {GetUiDockModuleDisplayName(id)} libero nell’area di lavoro a X {state.FloatingX:0}px, Y {state.FloatingY:0}px."));
                return;
            }

            // Without a drop point, Children.Count asks for the end of the zone; ApplyUiDockOrder
            // clamps it to the zone's module count.
            int insertIndex = dropPoint.HasValue
                ? ResolveUiDockInsertIndex(zone, module, dropPoint.Value)
                : GetUiDockHost(zone).Children.Count;

            state.Zone = zone;
            ApplyUiDockOrder(id, zone, insertIndex);
            // The offset is zeroed before the layout pass, so the precise offset below is measured
            // from the module's plain slot and not from an earlier offset.
            state.FreeOffset = 0d;

            MoveUiDockElementToZone(module, zone, false);
            ApplyUiDockVisualMode(id, module, contentPanel, zone);
            RefreshUiDockOrders();
            UpdateUiDockHostSizes();

            // The host is laid out before measuring so TranslatePoint sees the module in its new
            // slot. The margin is then reapplied with the new offset and laid out again.
            if (dropPoint.HasValue)
            {
                UIElement host = GetUiDockHost(zone);
                host.UpdateLayout();
                state.FreeOffset = ResolveUiDockPreciseFreeOffset(
                    zone,
                    module,
                    dropPoint.Value,
                    dragHandle,
                    dragHandlePoint);
                ApplyUiDockModuleMargin(module, id, zone);
                host.UpdateLayout();
            }

            SaveUiDockLayoutState();
            UpdateStatus(Loc.F("Status.007",
                $"Layout UI aggiornato: {GetUiDockModuleDisplayName(id)} agganciato in {GetUiDockZoneDisplayName(zone)} alla posizione {state.FreeOffset:0}px."));
        }

        /// <summary>
        /// Converts a window drop point to floating-canvas coordinates and subtracts the grab
        /// anchor, so the module lands with the grabbed spot under the pointer. Example: a point at
        /// (400,300) on the canvas with anchor (20,10) requests (380,290) before clamping. Any
        /// exception yields (0,0) without clamping.
        /// </summary>
        private System.Windows.Point ResolveUiDockFloatingPosition(
            FrameworkElement movingModule,
            System.Windows.Point windowPoint,
            FrameworkElement? dragHandle,
            System.Windows.Point? dragHandlePoint)
        {
            try
            {
                System.Windows.Point floatingPoint = TranslatePoint(windowPoint, FloatingDockModulesHost);
                // With no handle point, the module's centre is the anchor.
                System.Windows.Point anchor = dragHandle is not null && dragHandlePoint.HasValue
                    ? dragHandle.TranslatePoint(dragHandlePoint.Value, movingModule)
                    : new System.Windows.Point(Math.Max(0d, movingModule.ActualWidth * 0.5d),
                        Math.Max(0d, movingModule.ActualHeight * 0.5d));

                return ClampUiDockFloatingPoint(
                    new System.Windows.Point(floatingPoint.X - anchor.X, floatingPoint.Y - anchor.Y),
                    movingModule);
            }
            catch
            {
                return new System.Windows.Point(0d, 0d);
            }
        }

        /// <summary>
        /// Keeps the module inside the floating host with a 6px inset and rounds to whole pixels.
        /// Example: host width 800 and module width 200 give maxX 594, so 700 becomes 594 and -10
        /// becomes 6.
        /// </summary>
        private System.Windows.Point ClampUiDockFloatingPoint(System.Windows.Point requested, FrameworkElement module)
        {
            double hostWidth = FloatingDockModulesHost.ActualWidth;
            double hostHeight = FloatingDockModulesHost.ActualHeight;
            // Before the host has a size, only negative coordinates are corrected.
            if (hostWidth <= 0d || hostHeight <= 0d)
            {
                return new System.Windows.Point(Math.Max(0d, requested.X), Math.Max(0d, requested.Y));
            }

            // DesiredSize is the fallback for a module that has been measured but not yet
            // arranged.
            double moduleWidth = module.ActualWidth > 0d ? module.ActualWidth : module.DesiredSize.Width;
            double moduleHeight = module.ActualHeight > 0d ? module.ActualHeight : module.DesiredSize.Height;
            // A module larger than the host gives a max below 6, which Math.Max lifts to 6, so it
            // is pinned at the top-left inset.
            double maxX = Math.Max(6d, hostWidth - moduleWidth - 6d);
            double maxY = Math.Max(6d, hostHeight - moduleHeight - 6d);
            double x = Math.Max(6d, Math.Min(maxX, requested.X));
            double y = Math.Max(6d, Math.Min(maxY, requested.Y));
            return new System.Windows.Point(
                Math.Round(x, MidpointRounding.AwayFromZero),
                Math.Round(y, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Places a floating module on the canvas from its stored coordinates. Nothing happens when
        /// it is docked or not parented to the floating host.
        /// </summary>
        private void ApplyFloatingUiDockPosition(string id, FrameworkElement module)
        {
            UiDockModuleState state = GetUiDockModuleState(id);
            if (state.Zone != UiDockZone.Floating || module.Parent != FloatingDockModulesHost)
            {
                return;
            }

            // The clamped point is applied but not written back, so stored coordinates outside a
            // shrunken host come back into use when the host grows again.
            System.Windows.Point point = ClampUiDockFloatingPoint(new System.Windows.Point(state.FloatingX, state.FloatingY), module);
            Canvas.SetLeft(module, point.X);
            Canvas.SetTop(module, point.Y);
            // The Z-index is at least 1.
            Panel.SetZIndex(module, Math.Max(1, state.FloatingZ));
        }

        /// <summary>
        /// Re-clamps and repositions every floating module in the layout state. The host layout
        /// pass comes first so the clamping sees current sizes.
        /// </summary>
        private void ApplyAllFloatingUiDockPositions()
        {
            if (FloatingDockModulesHost is null)
            {
                return;
            }

            FloatingDockModulesHost.UpdateLayout();
            foreach (UiDockModuleState state in _uiDockLayoutState.Modules)
            {
                if (state.Zone != UiDockZone.Floating)
                {
                    continue;
                }

                FrameworkElement? module = GetUiDockModuleElement(state.Id);
                if (module is not null)
                {
                    module.UpdateLayout();
                    ApplyFloatingUiDockPosition(state.Id, module);
                }
            }
        }

        /// <summary>
        /// Resizing the canvas can push modules past its edges, so all floating positions are
        /// re-clamped.
        /// </summary>
        private void FloatingDockModulesHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyAllFloatingUiDockPositions();
        }

        /// <summary>
        /// A module that changes size, for example after an orientation switch, is re-clamped on
        /// its own. ApplyFloatingUiDockPosition ignores docked modules.
        /// </summary>
        private void UiDockFloatingModule_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is FrameworkElement module && TryGetUiDockIdFromElement(module, out string id))
            {
                ApplyFloatingUiDockPosition(id, module);
            }
        }

        /// <summary>
        /// Gives a floating module the next value of the shared counter, so the most recently
        /// raised module has the highest Z. Docked modules are ignored, and ResetUiDockLayout_Click
        /// sets the counter back to 0.
        /// </summary>
        private void BringFloatingUiDockModuleToFront(string id, FrameworkElement module, bool save)
        {
            UiDockModuleState state = GetUiDockModuleState(id);
            if (state.Zone != UiDockZone.Floating)
            {
                return;
            }

            state.FloatingZ = ++_uiDockFloatingZCounter;
            Panel.SetZIndex(module, state.FloatingZ);
            if (save)
            {
                SaveUiDockLayoutState();
            }
        }

        /// <summary>
        /// Uses the tunnelling preview event, so a click anywhere inside a floating module,
        /// including on its children, raises it. The new Z is not saved here.
        /// </summary>
        private void UiDockFloatingModule_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement module && TryGetUiDockIdFromElement(module, out string id))
            {
                BringFloatingUiDockModuleToFront(id, module, save: false);
            }
        }

        /// <summary>
        /// Measures how far past its layout slot the module should sit along the host's main axis.
        /// The value is the pointer position minus the grab anchor, minus where layout placed the
        /// module. Example: pointer X 250, anchor 30 and slot origin 180 give 40.
        /// </summary>
        private double ResolveUiDockPreciseFreeOffset(
            UiDockZone zone,
            FrameworkElement movingModule,
            System.Windows.Point windowPoint,
            FrameworkElement? dragHandle,
            System.Windows.Point? dragHandlePoint)
        {
            if (zone == UiDockZone.Floating)
            {
                return 0d;
            }

            Panel host = GetUiDockHost(zone);
            // When IsUiDockSideZone is false the X axis is used; otherwise Y is used, and the
            // limits differ.
            bool horizontalSlot = !IsUiDockSideZone(zone);
            double maxOffset = horizontalSlot ? UiDockMaxHorizontalFreeOffset : UiDockMaxVerticalFreeOffset;

            try
            {
                System.Windows.Point pointerInHost = TranslatePoint(windowPoint, host);
                System.Windows.Point moduleInHost = movingModule.TranslatePoint(new System.Windows.Point(0, 0), host);
                System.Windows.Point anchor = dragHandle is not null && dragHandlePoint.HasValue
                    ? dragHandle.TranslatePoint(dragHandlePoint.Value, movingModule)
                    : new System.Windows.Point(Math.Max(0d, movingModule.ActualWidth * 0.5d), Math.Max(0d, movingModule.ActualHeight * 0.5d));

                double pointer = horizontalSlot ? pointerInHost.X : pointerInHost.Y;
                double origin = horizontalSlot ? moduleInHost.X : moduleInHost.Y;
                double anchorOffset = horizontalSlot ? anchor.X : anchor.Y;
                double freeOffset = pointer - anchorOffset - origin;
                // Offsets under 6px snap to 0, so a drop close to the slot leaves no stray gap.
                if (Math.Abs(freeOffset) < 6d)
                {
                    freeOffset = 0d;
                }

                // Negative offsets become 0, so a module is never placed before its slot. Values
                // above the zone's maximum are capped.
                return Math.Round(Math.Max(0d, Math.Min(maxOffset, freeOffset)), MidpointRounding.AwayFromZero);
            }
            catch
            {
                return 0d;
            }
        }

        /// <summary>
        /// The reverse of TryGetUiDockIdFromElement. Returns null for an unknown id, and for the
        /// accessory id while that module does not exist.
        /// </summary>
        private FrameworkElement? GetUiDockModuleElement(string id) => id switch
        {
            UiDockToolsId => LeftVerticalDockBar,
            UiDockSnapId => SnapDockModule,
            UiDockZoomId => ZoomDockModule,
            UiDockMetricsId => MetricsDockModule,
            UiDockTextId => TextDockModule,
            UiDockQuoteId => QuotePropertiesDockModule,
            UiDockChristmasHouseId => _christmasHouseAccessoryDockModule,
            _ => null,
        };

        /// <summary>
        /// Counts how many other module children in the host have a midpoint before the pointer
        /// along the main axis. Example: midpoints at 100, 200 and 300 with the pointer at 250 give
        /// index 2.
        /// </summary>
        private int ResolveUiDockInsertIndex(UiDockZone zone, FrameworkElement movingModule, System.Windows.Point windowPoint)
        {
            if (zone == UiDockZone.Floating)
            {
                return 0;
            }

            Panel host = GetUiDockHost(zone);
            bool horizontalSlot = !IsUiDockSideZone(zone);
            double pointer = horizontalSlot ? windowPoint.X : windowPoint.Y;
            int insertIndex = 0;

            foreach (UIElement child in host.Children)
            {
                // The dragged module and non-module children are skipped, as are items with no
                // size, since they have no meaningful midpoint.
                if (child == movingModule || !TryGetUiDockIdFromElement(child, out _))
                {
                    continue;
                }

                if (child is not FrameworkElement item || item.ActualWidth <= 0 || item.ActualHeight <= 0)
                {
                    continue;
                }

                try
                {
                    // The item's bounds are converted to window coordinates to match windowPoint.
                    // An item whose transform throws is simply left uncounted.
                    System.Windows.Rect itemBounds = item.TransformToAncestor(this)
                        .TransformBounds(new System.Windows.Rect(0, 0, item.ActualWidth, item.ActualHeight));
                    double midpoint = horizontalSlot
                        ? itemBounds.Left + (itemBounds.Width / 2.0)
                        : itemBounds.Top + (itemBounds.Height / 2.0);
                    if (pointer > midpoint)
                    {
                        insertIndex++;
                    }
                }
                catch
                {
                }
            }

            // The upper bound comes from the count of all modules, not of this zone.
            // ApplyUiDockOrder clamps the index again to the zone.
            return Math.Max(0, Math.Min(insertIndex, _uiDockLayoutState.Modules.Count - 1));
        }

        /// <summary>
        /// Renumbers the target zone: its other modules, sorted by Order, get the moved module
        /// inserted at the index and are numbered 0..n-1. Modules remaining in the previous zone
        /// keep their Order values, and their relative sequence still sorts correctly.
        /// </summary>
        private void ApplyUiDockOrder(string movedId, UiDockZone zone, int insertIndex)
        {
            UiDockModuleState moved = GetUiDockModuleState(movedId);
            List<UiDockModuleState> zoneModules = _uiDockLayoutState.Modules
                .Where(module => !string.Equals(module.Id, movedId, StringComparison.Ordinal) && module.Zone == zone)
                .OrderBy(module => module.Order)
                .ToList();

            insertIndex = Math.Max(0, Math.Min(insertIndex, zoneModules.Count));
            zoneModules.Insert(insertIndex, moved);

            for (int index = 0; index < zoneModules.Count; index++)
            {
                zoneModules[index].Zone = zone;
                zoneModules[index].Order = index;
            }
        }

        /// <summary>
        /// Turns the mouse wheel into horizontal scrolling for a strip. The step is 12% of the
        /// viewport width, kept between 48 and 120: viewport 600 gives 72, and viewport 2000 gives
        /// 120.
        /// </summary>
        private void UiDockHorizontalWheelScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not ScrollViewer scrollViewer)
            {
                return;
            }

            double step = Math.Max(48d, Math.Min(120d, scrollViewer.ViewportWidth * 0.12d));
            // Only the sign of Delta is used: rolling up scrolls left and rolling down scrolls
            // right.
            double direction = e.Delta > 0 ? -1d : 1d;
            double nextOffset = scrollViewer.HorizontalOffset + (direction * step);
            nextOffset = Math.Max(0d, Math.Min(scrollViewer.ScrollableWidth, nextOffset));
            scrollViewer.ScrollToHorizontalOffset(nextOffset);
            // Marking the event handled keeps the wheel from also scrolling a parent vertically.
            e.Handled = true;
        }

        /// <summary>
        /// Replaces the whole layout with the defaults, restarts floating Z numbering, and then
        /// applies, resizes and saves the new layout.
        /// </summary>
        private void ResetUiDockLayout_Click(object sender, RoutedEventArgs e)
        {
            _uiDockLayoutState = UiDockLayoutState.CreateDefault();
            _uiDockFloatingZCounter = 0;
            ApplyUiDockLayoutState();
            UpdateUiDockHostSizes();
            SaveUiDockLayoutState();
            UpdateStatus("Layout UI ripristinato.");
        }

        /// <summary>
        /// Starts a drag from a module's handle. A double click instead resets that module.
        /// Otherwise it snapshots the module's placement and appearance into the drag context and
        /// captures the mouse, so later moves and the release arrive at the window handlers.
        /// </summary>
        private void UiDockDragHandle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement handle
                || !TryGetUiDockModuleFromHandle(handle, out string id, out FrameworkElement module, out StackPanel contentPanel))
            {
                return;
            }

            if (e.ClickCount >= 2)
            {
                ResetSingleUiDockModule(id, module, contentPanel);
                e.Handled = true;
                return;
            }

            // A module not hosted in a Panel has no child index to record, so no drag starts.
            if (module.Parent is not Panel parent)
            {
                return;
            }

            System.Windows.Point handleMousePoint = e.GetPosition(handle);
            System.Windows.Point dragAnchorInModule;
            try
            {
                // The anchor is the grabbed point in module coordinates, used later to keep that
                // point under the pointer. The module's centre is the fallback.
                dragAnchorInModule = handle.TranslatePoint(handleMousePoint, module);
            }
            catch
            {
                dragAnchorInModule = new System.Windows.Point(Math.Max(0, module.ActualWidth * 0.5), Math.Max(0, module.ActualHeight * 0.5));
            }

            _uiDockDragContext = new UiDockDragContext
            {
                Id = id,
                Module = module,
                ContentPanel = contentPanel,
                Handle = handle,
                OriginalParent = parent,
                OriginalIndex = Math.Max(0, parent.Children.IndexOf(module)),
                StartPoint = e.GetPosition(this),
                DragHandlePoint = handleMousePoint,
                DragAnchorInModule = dragAnchorInModule,
                OriginalVisibility = module.Visibility,
                OriginalOpacity = module.Opacity,
                OriginalMargin = module.Margin,
                OriginalWidth = module.Width,
                OriginalHeight = module.Height,
                OriginalHorizontalAlignment = module.HorizontalAlignment,
                OriginalVerticalAlignment = module.VerticalAlignment,
                OriginalCanvasLeft = Canvas.GetLeft(module),
                OriginalCanvasTop = Canvas.GetTop(module),
                OriginalZIndex = Panel.GetZIndex(module),
                OriginalFloatingVertical = GetUiDockModuleState(id).IsFloatingVertical
            };

            // If neither capture target accepts, the context is cleared so the window handlers
            // stay inactive.
            if (!CaptureUiDockDragMouse())
            {
                _uiDockDragContext = null;
                UpdateStatus("Impossibile iniziare lo spostamento della toolbar.");
                e.Handled = true;
                return;
            }

            // The dimmed handle shows that a drag is in progress.
            handle.Opacity = 0.65;
            e.Handled = true;
        }

        /// <summary>
        /// Releases any earlier capture, then tries the root dock panel's subtree and falls back to
        /// the whole window. The owner is recorded so that release and lost-capture handling know
        /// which element holds it.
        /// </summary>
        private bool CaptureUiDockDragMouse()
        {
            ReleaseUiDockDragMouseCapture();

            if (Mouse.Capture(RootDockPanel, CaptureMode.SubTree))
            {
                _uiDockDragMouseCaptureOwner = RootDockPanel;
                return true;
            }

            if (Mouse.Capture(this, CaptureMode.SubTree))
            {
                _uiDockDragMouseCaptureOwner = this;
                return true;
            }

            return false;
        }

        private void ReleaseUiDockDragMouseCapture()
        {
            IInputElement? owner = _uiDockDragMouseCaptureOwner;
            // The owner is cleared first, and the capture is released only if that owner still
            // holds it, so a capture taken by another element is left alone.
            _uiDockDragMouseCaptureOwner = null;
            if (owner is not null && Mouse.Captured == owner)
            {
                Mouse.Capture(null);
            }
        }

        /// <summary>
        /// While a drag context exists, window-wide mouse moves are forwarded to the handle's move
        /// logic.
        /// </summary>
        private void UiDockWindow_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_uiDockDragContext is not null)
            {
                UiDockDragHandle_PreviewMouseMove(sender, e);
            }
        }

        private void UiDockWindow_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button release ends the drag.
            if (_uiDockDragContext is not null && e.ChangedButton == MouseButton.Left)
            {
                UiDockDragHandle_PreviewMouseLeftButtonUp(sender, e);
            }
        }

        /// <summary>
        /// During a drag, Space toggles floating orientation if the module is already floating or,
        /// once moved, is previewing a floating drop. Key repeats are ignored, so holding Space
        /// toggles once.
        /// </summary>
        private void UiDockWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_uiDockDragContext is null || e.Key != Key.Space || e.IsRepeat)
            {
                return;
            }

            UiDockDragContext drag = _uiDockDragContext;
            UiDockModuleState state = GetUiDockModuleState(drag.Id);

            bool floatingModule = state.Zone == UiDockZone.Floating;
            bool floatingPreview = drag.HasMoved && _uiDockPreviewZone.GetValueOrDefault() == UiDockZone.Floating;
            if (!floatingModule && !floatingPreview)
            {
                return;
            }

            state.IsFloatingVertical = !state.IsFloatingVertical;
            // This records the net change from the drag's start, so pressing Space twice leaves it
            // false.
            drag.FloatingOrientationChanged = state.IsFloatingVertical != drag.OriginalFloatingVertical;
            if (drag.PreviewStarted)
            {
                // Clearing the explicit size lets the preview size itself to the new orientation
                // before it is measured.
                drag.Module.Width = double.NaN;
                drag.Module.Height = double.NaN;
                ApplyUiDockVisualMode(drag.Id, drag.Module, drag.ContentPanel, UiDockZone.Floating);
                drag.Module.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                _uiDockDragPreviewAdorner?.InvalidateMeasure();
                _uiDockDragPreviewAdorner?.InvalidateArrange();
                RootDockPanel.UpdateLayout();

                try
                {
                    // The handle moves within the module when orientation changes, so the grab
                    // anchor is recomputed. The centre of the desired size is the fallback.
                    drag.DragAnchorInModule = drag.Handle.TranslatePoint(drag.DragHandlePoint, drag.Module);
                }
                catch
                {
                    drag.DragAnchorInModule = new System.Windows.Point(Math.Max(0d, drag.Module.DesiredSize.Width * 0.5d),
                        Math.Max(0d, drag.Module.DesiredSize.Height * 0.5d));
                }
                MoveUiDockDragPreview(drag, Mouse.GetPosition(this));
            }
            else
            {
                // Without a preview, the live module is restyled in place and, if floating,
                // re-clamped at its new size.
                ApplyUiDockVisualMode(drag.Id, drag.Module, drag.ContentPanel, state.Zone);
                drag.Module.UpdateLayout();
                if (state.Zone == UiDockZone.Floating)
                {
                    ApplyFloatingUiDockPosition(drag.Id, drag.Module);
                }
            }

            UpdateStatus(state.IsFloatingVertical
                ? GetUiDockModuleDisplayName(drag.Id) + ": orientamento verticale."
                : GetUiDockModuleDisplayName(drag.Id) + ": orientamento orizzontale.");
            e.Handled = true;
        }

        /// <summary>
        /// Cancels the drag when the element recorded as capture owner loses capture. Events from
        /// other elements, or with no active drag, are ignored.
        /// </summary>
        private void UiDockWindow_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_uiDockDragContext is null || _uiDockDragMouseCaptureOwner is null)
            {
                return;
            }

            if (!ReferenceEquals(e.OriginalSource, _uiDockDragMouseCaptureOwner))
            {
                return;
            }

            // The owner is cleared before cancelling, so no release is attempted for a capture
            // that is already gone.
            _uiDockDragMouseCaptureOwner = null;
            CancelUiDockDrag();
        }
    }
}
