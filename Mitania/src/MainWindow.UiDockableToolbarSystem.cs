/*
 * Moves dockable UI modules by drag and drop. Once the pointer passes the system drag distance,
 * the module is lifted from its parent into an adorner preview that follows the pointer. On each
 * move a target zone (top, left, right, bottom or floating) is worked out from host bounds,
 * nearness to the workspace edges and the window edges, and that zone is highlighted. Releasing
 * the button moves the module to the zone, or, after a plain click, puts it back and reapplies any
 * change to its floating orientation. The drag context, the adorner and its layer, and the preview
 * and reveal zone fields are shared state, and the stop and cancel paths reset them. Escape or a
 * lost left button cancels the drag and restores the original layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Mitania
{
    /// <summary>
    /// Rende spostabili tutti i moduli UI già presenti come pannelli separati.
    /// - dockbar strumenti a sinistra/destra/alto/basso/libera
    /// - snap CAD, zoom, misure, testo/font e quote
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Does nothing unless a drag context exists. A move that stays within the system minimum
        /// drag distance of the start point changes nothing visible, so a simple click never
        /// detaches the module.
        /// </summary>
        private void UiDockDragHandle_PreviewMouseMove(object sender, MouseEventArgs e) {
            if (_uiDockDragContext == null) return;
            // Escape is polled on each move rather than caught as a key event. Cancelling clears
            // the context, so later moves return early.
            if (Keyboard.IsKeyDown(Key.Escape)) { CancelUiDockDrag(); e.Handled = true; return; }
            // If the button was released without this handler seeing the button-up, the drag is
            // cancelled instead of staying stuck.
            if (e.LeftButton != MouseButtonState.Pressed) { CancelUiDockDrag(); e.Handled = true; return; }
            Point current = e.GetPosition(this);
            if (Math.Abs(current.X - _uiDockDragContext.StartPoint.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(current.Y - _uiDockDragContext.StartPoint.Y) > SystemParameters.MinimumVerticalDragDistance) {
                // The preview starts once, on the first move past the threshold. HasMoved is what
                // the button-up handler later uses to tell a drag from a click.
                if (!_uiDockDragContext.HasMoved) { _uiDockDragContext.HasMoved = true; StartUiDockDragPreview(_uiDockDragContext, current); }
                MoveUiDockDragPreview(_uiDockDragContext, current);
                Cursor = Cursors.SizeAll;
                // The zone under the pointer falls back to the module's current zone.
                // NormalizeUiDockZoneForModule can then override it for this module and point.
                Mitania.MainWindow.UiDockZone zone = ResolveUiDockDropZone(current, GetUiDockModuleState(_uiDockDragContext.Id).Zone);
                zone = NormalizeUiDockZoneForModule(_uiDockDragContext.Id, zone, current);
                // This is compared before the preview update, because UpdateUiDockDropZonePreview
                // overwrites _uiDockPreviewZone. The status text is therefore refreshed only when
                // the target zone changes, not on every mouse move.
                bool zoneChanged = _uiDockPreviewZone != zone;
                UpdateUiDockDropZonePreview(zone);
                if (zoneChanged) UpdateStatus(zone == Mitania.MainWindow.UiDockZone.Floating ? Loc.F("FinalDynamic.003", $"Rilascia per lasciare {GetUiDockModuleDisplayName(_uiDockDragContext.Id)} libero nell’area di lavoro.") : $"Rilascia per agganciare il modulo in: {GetUiDockZoneDisplayName(zone)}.");
            }
            // The event is marked handled even below the threshold, so the move does not reach
            // controls under the handle.
            e.Handled = true;
        }

        /// <summary>
        /// The zone is resolved again at the release point with the same fallback and normalization
        /// as the move handler, so the drop matches the last highlighted target.
        /// </summary>
        private void UiDockDragHandle_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            if (_uiDockDragContext == null) return;
            Mitania.MainWindow.UiDockDragContext context = _uiDockDragContext;
            Point windowPoint = e.GetPosition(this);
            Mitania.MainWindow.UiDockZone zone = ResolveUiDockDropZone(windowPoint, GetUiDockModuleState(context.Id).Zone);
            zone = NormalizeUiDockZoneForModule(context.Id, zone, windowPoint);
            // Shared drag state is cleared before the module moves. A failure during the move
            // therefore cannot leave the context, mouse capture, cursor or zone highlight active.
            _uiDockDragContext = null; ReleaseUiDockDragMouseCapture(); Cursor = null; ClearUiDockDropZonePreview();
            if (context.HasMoved) {
                // The preview is torn down without putting the module back in its old parent,
                // because MoveUiDockModule places it in the new zone.
                StopUiDockDragPreview(context, restoreModule: false);
                // If the move throws, the module returns to its original parent and position, and
                // the status bar says the old position was restored.
                try { MoveUiDockModule(context.Id, context.Module, context.ContentPanel, zone, windowPoint, context.Handle, context.DragHandlePoint); } catch { RestoreUiDockDraggedModule(context); UpdateStatus("Impossibile spostare la toolbar: posizione precedente ripristinata."); }
            } else {
                // The pointer never passed the threshold, so this is treated as a click and the
                // module goes back where it was.
                StopUiDockDragPreview(context, restoreModule: true);
                // A click may still have toggled floating orientation. The visual mode is
                // reapplied and layout is measured so the floating position uses the new size;
                // then the layout is saved.
                if (context.FloatingOrientationChanged) {
                    Mitania.MainWindow.UiDockModuleState state = GetUiDockModuleState(context.Id);
                    ApplyUiDockVisualMode(context.Id, context.Module, context.ContentPanel, state.Zone);
                    context.Module.UpdateLayout();
                    if (state.Zone == Mitania.MainWindow.UiDockZone.Floating) ApplyFloatingUiDockPosition(context.Id, context.Module);
                    SaveUiDockLayoutState();
                }
            }
            context.Handle.Opacity = 1; e.Handled = true;
        }

        /// <summary>
        /// Undoes everything the current drag touched. The floating orientation saved at drag start
        /// is put back, the preview stops with the module reinserted, and the visual mode and
        /// floating position are reapplied. The status message and highlight cleanup run even when
        /// no drag is active.
        /// </summary>
        private void CancelUiDockDrag() {
            if (_uiDockDragContext != null) {
                Mitania.MainWindow.UiDockDragContext context = _uiDockDragContext;
                Mitania.MainWindow.UiDockModuleState state = GetUiDockModuleState(context.Id);
                state.IsFloatingVertical = context.OriginalFloatingVertical;
                ReleaseUiDockDragMouseCapture();
                StopUiDockDragPreview(context, restoreModule: true);
                ApplyUiDockVisualMode(context.Id, context.Module, context.ContentPanel, state.Zone);
                context.Module.UpdateLayout();
                if (state.Zone == Mitania.MainWindow.UiDockZone.Floating) ApplyFloatingUiDockPosition(context.Id, context.Module);
                context.Handle.Opacity = 1;
            }
            _uiDockDragContext = null; Cursor = null; ClearUiDockDropZonePreview(); UpdateStatus("Spostamento modulo UI annullato.");
        }

        /// <summary>
        /// Detaches the module and shows it in an adorner over RootDockPanel. Its size is frozen
        /// first so it keeps its footprint outside its layout slot. A module with an actual width
        /// of 0 and a desired width of 120 gets Width 120, and a size of 0 becomes 1.
        /// </summary>
        private void StartUiDockDragPreview(Mitania.MainWindow.UiDockDragContext context, Point currentPoint) {
            // This guard stops a second call from removing the module twice.
            if (context.PreviewStarted) return;
            context.Module.UpdateLayout();
            double width = Math.Max(1, context.Module.ActualWidth > 0 ? context.Module.ActualWidth : context.Module.DesiredSize.Width);
            double height = Math.Max(1, context.Module.ActualHeight > 0 ? context.Module.ActualHeight : context.Module.DesiredSize.Height);
            try {
                // With no adorner layer, the throw jumps to the catch, which undoes any partial
                // detach.
                _uiDockDragPreviewAdornerLayer = AdornerLayer.GetAdornerLayer(RootDockPanel) ?? throw new InvalidOperationException("AdornerLayer UI non disponibile.");
                // For a non-Canvas parent, a hidden placeholder that ignores hit tests takes the
                // module's size, margin and alignment, so siblings do not shift while the module
                // is away. Canvas children are placed absolutely, so no placeholder is made for
                // them.
                if (context.OriginalParent is not Canvas) context.Placeholder = new Border { Width = width, Height = height, Margin = context.OriginalMargin, HorizontalAlignment = context.OriginalHorizontalAlignment, VerticalAlignment = context.OriginalVerticalAlignment, Visibility = Visibility.Hidden, IsHitTestVisible = false };
                context.OriginalParent.Children.Remove(context.Module);
                // The index is clamped to 0..Count because the removal may have shortened the
                // collection. For example, index 5 in a panel now holding 3 children inserts at 3.
                if (context.Placeholder != null) context.OriginalParent.Children.Insert(Math.Max(0, Math.Min(context.OriginalIndex, context.OriginalParent.Children.Count)), context.Placeholder);
                context.Module.Width = width;
                context.Module.Height = height;
                // Zero margin and top-left alignment make the adorner place the module's top-left
                // corner exactly at the computed point.
                context.Module.Margin = new Thickness(0);
                context.Module.HorizontalAlignment = HorizontalAlignment.Left;
                context.Module.VerticalAlignment = VerticalAlignment.Top;
                context.Module.Visibility = Visibility.Visible;
                context.Module.Opacity = context.OriginalOpacity;
                context.Handle.Opacity = 1;
                _uiDockDragPreviewAdorner = new UiDockDragPreviewAdorner(RootDockPanel, context.Module);
                _uiDockDragPreviewAdornerLayer.Add(_uiDockDragPreviewAdorner);
                context.PreviewStarted = true;
                // Placing the preview now keeps it from sitting at the origin until the next move.
                MoveUiDockDragPreview(context, currentPoint);
            } catch {
                // On any failure the adorner is removed, the shared adorner fields are cleared and
                // the module goes back to its original parent. PreviewStarted stays false, so
                // MoveUiDockDragPreview ignores later moves.
                if (_uiDockDragPreviewAdorner != null) _uiDockDragPreviewAdorner.DetachPreview();
                if (_uiDockDragPreviewAdorner != null && _uiDockDragPreviewAdornerLayer != null) _uiDockDragPreviewAdornerLayer.Remove(_uiDockDragPreviewAdorner);
                _uiDockDragPreviewAdorner = null;
                _uiDockDragPreviewAdornerLayer = null;
                RestoreUiDockDraggedModule(context);
                context.PreviewStarted = false;
            }
        }

        /// <summary>
        /// Keeps the grab point under the pointer. The window point is turned into RootDockPanel
        /// coordinates and the anchor inside the module is subtracted, then the result is rounded
        /// to whole units with midpoints away from zero. A pointer at (300.4, 200.6) with an anchor
        /// of (20, 10) puts the preview at (280, 191).
        /// </summary>
        private void MoveUiDockDragPreview(Mitania.MainWindow.UiDockDragContext context, Point currentPoint) {
            if (!context.PreviewStarted || _uiDockDragPreviewAdorner == null) return;
            Point point;
            // If the translation fails, the window point is used unchanged.
            try { point = TranslatePoint(currentPoint, RootDockPanel); } catch { point = currentPoint; }
            double left = point.X - context.DragAnchorInModule.X;
            double top = point.Y - context.DragAnchorInModule.Y;
            _uiDockDragPreviewAdorner.MoveTo(new Point(Math.Round(left, MidpointRounding.AwayFromZero), Math.Round(top, MidpointRounding.AwayFromZero)));
        }

        /// <summary>
        /// Tears down the preview: detach it, remove the adorner, clear the fields, remove the
        /// placeholder, then restore size, margin, alignment, visibility and opacity. With
        /// restoreModule set, the module is reinserted only if it has neither a logical nor a
        /// visual parent, so a module already re-hosted is not pulled back.
        /// </summary>
        private void StopUiDockDragPreview(Mitania.MainWindow.UiDockDragContext context, bool restoreModule) {
            if (context.PreviewStarted && _uiDockDragPreviewAdorner != null) _uiDockDragPreviewAdorner.DetachPreview();
            if (_uiDockDragPreviewAdorner != null && _uiDockDragPreviewAdornerLayer != null) _uiDockDragPreviewAdornerLayer.Remove(_uiDockDragPreviewAdorner);
            _uiDockDragPreviewAdorner = null; _uiDockDragPreviewAdornerLayer = null; RemoveUiDockDragPlaceholder(context); RestoreUiDockDraggedModuleVisualProperties(context);
            if (restoreModule && context.Module.Parent == null && VisualTreeHelper.GetParent(context.Module) == null) RestoreUiDockDraggedModule(context);
            context.PreviewStarted = false;
        }

        /// <summary>
        /// When there is no placeholder, or its parent is not a Panel, this only clears the field.
        /// </summary>
        private void RemoveUiDockDragPlaceholder(Mitania.MainWindow.UiDockDragContext context) { if (context.Placeholder?.Parent is Panel p) p.Children.Remove(context.Placeholder); context.Placeholder = null; }
        
        private void RestoreUiDockDraggedModuleVisualProperties(Mitania.MainWindow.UiDockDragContext context) { context.Module.Width = context.OriginalWidth; context.Module.Height = context.OriginalHeight; context.Module.Margin = context.OriginalMargin; context.Module.HorizontalAlignment = context.OriginalHorizontalAlignment; context.Module.VerticalAlignment = context.OriginalVerticalAlignment; context.Module.Visibility = context.OriginalVisibility; context.Module.Opacity = context.OriginalOpacity; }
        /// <summary>
        /// First removes the module from any Panel that holds it. If a visual parent still remains,
        /// it stops there rather than insert the module twice. Otherwise the module goes back at
        /// the clamped original index, with its original z-index and, for a Canvas parent, its
        /// original Canvas offsets.
        /// </summary>
        private void RestoreUiDockDraggedModule(Mitania.MainWindow.UiDockDragContext context) { RemoveUiDockDragPlaceholder(context); RestoreUiDockDraggedModuleVisualProperties(context); if (context.Module.Parent is Panel p) p.Children.Remove(context.Module); if (VisualTreeHelper.GetParent(context.Module) != null) return; context.OriginalParent.Children.Insert(Math.Max(0, Math.Min(context.OriginalIndex, context.OriginalParent.Children.Count)), context.Module); if (context.OriginalParent is Canvas) { Canvas.SetLeft(context.Module, context.OriginalCanvasLeft); Canvas.SetTop(context.Module, context.OriginalCanvasTop); } Panel.SetZIndex(context.Module, context.OriginalZIndex); context.OriginalParent.UpdateLayout(); }

        /// <summary>
        /// Does nothing when the zone is unchanged, so host resizing happens only on zone changes.
        /// A docked zone is revealed for the moment through _uiDockTransientRevealZone and the host
        /// sizes are recomputed, which lets a hidden host appear during the drag. The floating zone
        /// reveals no host and shows FloatingDockDropPreview instead.
        /// </summary>
        private void UpdateUiDockDropZonePreview(Mitania.MainWindow.UiDockZone zone) {
            if (_uiDockPreviewZone == zone) return;
            _uiDockPreviewZone = zone;
            Mitania.MainWindow.UiDockZone? revealZone = zone == Mitania.MainWindow.UiDockZone.Floating ? null : zone;
            if (_uiDockTransientRevealZone != revealZone) {
                _uiDockTransientRevealZone = revealZone;
                UpdateUiDockHostSizes();
                UpdateLayout();
            }
            // A translucent blue fill marks the target host. Every other host is set transparent,
            // so only one is highlighted.
            Brush target = new SolidColorBrush(Color.FromArgb(0x34, 0x60, 0xA5, 0xFA));
            Brush clear = Brushes.Transparent;
            TopPropertiesDockModulesHost.Background = zone == Mitania.MainWindow.UiDockZone.Top ? target : clear; 
            LeftDockModulesHost.Background = zone == Mitania.MainWindow.UiDockZone.Left ? target : clear; 
            RightDockModulesHost.Background = zone == Mitania.MainWindow.UiDockZone.Right ? target : clear; 
            BottomDockModulesHost.Background = zone == Mitania.MainWindow.UiDockZone.Bottom ? target : clear; 
            FloatingDockDropPreview.Visibility = zone == Mitania.MainWindow.UiDockZone.Floating ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Each host is null-checked before use. Host sizes are recomputed only if a zone had been
        /// revealed.
        /// </summary>
        private void ClearUiDockDropZonePreview() { 
            _uiDockPreviewZone = null; 
            if (_uiDockTransientRevealZone != null) { _uiDockTransientRevealZone = null; UpdateUiDockHostSizes(); } 
            if (TopPropertiesDockModulesHost != null) TopPropertiesDockModulesHost.Background = Brushes.Transparent; 
            if (LeftDockModulesHost != null) LeftDockModulesHost.Background = Brushes.Transparent; 
            if (RightDockModulesHost != null) RightDockModulesHost.Background = Brushes.Transparent; 
            if (BottomDockModulesHost != null) BottomDockModulesHost.Background = Brushes.Transparent; 
            if (FloatingDockDropPreview != null) FloatingDockDropPreview.Visibility = Visibility.Collapsed; 
        }

        /// <summary>
        /// An unknown id gets the generic label.
        /// </summary>
        private static string GetUiDockModuleDisplayName(string id) => id switch { UiDockToolsId=>"Dockbar strumenti", UiDockSnapId=>"Snap CAD", UiDockZoomId=>"Zoom", UiDockMetricsId=>"Misure", UiDockTextId=>"Testo/Font", UiDockQuoteId=>"Quote CAD", UiDockChristmasHouseId=>"Elementi casetta", _=>"Modulo" };
        
        private static string GetUiDockZoneDisplayName(Mitania.MainWindow.UiDockZone zone) => zone switch { Mitania.MainWindow.UiDockZone.Top=>"alto", Mitania.MainWindow.UiDockZone.Left=>"sinistra", Mitania.MainWindow.UiDockZone.Right=>"destra", Mitania.MainWindow.UiDockZone.Bottom=>"basso", Mitania.MainWindow.UiDockZone.Floating=>"area di lavoro", _=>"layout" };
        
        /// <summary>
        /// Maps a drag handle to its module id, module element and content stack by reference
        /// identity. The extra module matches only when both its handle and module fields are set.
        /// An unknown handle returns false with an empty id and null outputs, which callers must
        /// not use.
        /// </summary>
        private bool TryGetUiDockModuleFromHandle(FrameworkElement handle, out string id, out FrameworkElement module, out StackPanel contentPanel) {
            if (ReferenceEquals(handle, ToolsDockDragHandle)) { id=UiDockToolsId; module=LeftVerticalDockBar; contentPanel=ToolsDockStackPanel; return true; }
            if (ReferenceEquals(handle, SnapDockDragHandle)) { id=UiDockSnapId; module=SnapDockModule; contentPanel=SnapDockStackPanel; return true; }
            if (ReferenceEquals(handle, ZoomDockDragHandle)) { id=UiDockZoomId; module=ZoomDockModule; contentPanel=ZoomDockStackPanel; return true; }
            if (ReferenceEquals(handle, MetricsDockDragHandle)) { id=UiDockMetricsId; module=MetricsDockModule; contentPanel=MetricsDockStackPanel; return true; }
            if (ReferenceEquals(handle, TextDockDragHandle)) { id=UiDockTextId; module=TextDockModule; contentPanel=TextDockStackPanel; return true; }
            if (ReferenceEquals(handle, QuoteDockDragHandle)) { id=UiDockQuoteId; module=QuotePropertiesDockModule; contentPanel=QuoteDockStackPanel; return true; }
            if (_christmasHouseAccessoryDockDragHandle is not null && ReferenceEquals(handle,_christmasHouseAccessoryDockDragHandle) && _christmasHouseAccessoryDockModule is not null) { id=UiDockChristmasHouseId; module=_christmasHouseAccessoryDockModule; contentPanel=_christmasHouseAccessoryDockStackPanel!; return true; }
            id = string.Empty; module = null!; contentPanel = null!; return false;
        }

        /// <summary>
        /// Picks the zone in priority order: the hosts and their scroll viewers (top, left, right,
        /// bottom), then nearness to a workspace edge, then the floating area, then a band along
        /// each window edge, and otherwise the fallback. Each test returns at once, so a point
        /// inside two inflated areas gets the earlier zone. For example, a point in both the top
        /// and left hosts is Top.
        /// </summary>
        private Mitania.MainWindow.UiDockZone ResolveUiDockDropZone(Point releasePoint, Mitania.MainWindow.UiDockZone fallback) {
            if (IsPointInsideElement(TopPropertiesDockModulesHost, releasePoint) || IsPointInsideElement(TransformPropertiesTopBar, releasePoint)) return Mitania.MainWindow.UiDockZone.Top;
            if (IsPointInsideElement(LeftDockModulesHost, releasePoint) || IsPointInsideElement(LeftDockModulesScrollViewer, releasePoint)) return Mitania.MainWindow.UiDockZone.Left;
            if (IsPointInsideElement(RightDockModulesHost, releasePoint) || IsPointInsideElement(RightDockModulesScrollViewer, releasePoint)) return Mitania.MainWindow.UiDockZone.Right;
            if (IsPointInsideElement(BottomDockModulesHost, releasePoint) || IsPointInsideElement(BottomDockModulesScrollViewer, releasePoint)) return Mitania.MainWindow.UiDockZone.Bottom;
            Mitania.MainWindow.UiDockZone? proximityZone = ResolveUiDockProximityZone(releasePoint);
            if (proximityZone != null) return proximityZone.Value;
            if (IsPointInsideElement(FloatingDockModulesHost, releasePoint) || IsPointInsideElement(WorkspaceHostBorder, releasePoint)) return Mitania.MainWindow.UiDockZone.Floating;
            // Clamped to 1 so that a window not yet measured still gives positive sizes.
            double width = Math.Max(1, ActualWidth), height = Math.Max(1, ActualHeight);
            // A band is 4.5% of width (5.5% of height), capped at 64
            // and never below 34. A 1600x900 window gives 72 and 49.5 before the cap.
            double edgeDistanceX = Math.Max(34, Math.Min(64.0, width * 0.045));
            double edgeDistanceY = Math.Max(34, Math.Min(64.0, height * 0.055));
            // Top is tested before Left, so a corner point inside both bands docks at the top. In
            // a 1600x900 window a release at (20, 30) is Top, because 30 ≤ 49.5.
            if (releasePoint.Y <= edgeDistanceY) return Mitania.MainWindow.UiDockZone.Top;
            if (releasePoint.X <= edgeDistanceX) return Mitania.MainWindow.UiDockZone.Left;
            if (releasePoint.X >= width - edgeDistanceX) return Mitania.MainWindow.UiDockZone.Right;
            if (releasePoint.Y >= height - edgeDistanceY) return Mitania.MainWindow.UiDockZone.Bottom;
            return fallback;
        }

        /// <summary>
        /// Returns the nearest workspace edge within UiDockRevealDistance, or null. An edge counts
        /// only if the point lies along that edge's span, widened by the threshold. With the
        /// workspace at x 100..900 and y 80..700 and a threshold of 40, point (110, 90) is 10 from
        /// both top and left. OrderBy is stable, so Top, added first, wins the tie.
        /// </summary>
        private Mitania.MainWindow.UiDockZone? ResolveUiDockProximityZone(Point windowPoint) {
            // If the transform fails, for example when the workspace is not under this window, the
            // result is null and the caller moves on to the next test.
            Rect workspaceBounds; try { workspaceBounds = WorkspaceHostBorder.TransformToAncestor(this).TransformBounds(new Rect(0, 0, WorkspaceHostBorder.ActualWidth, WorkspaceHostBorder.ActualHeight)); } catch { return null; }
            if (workspaceBounds.Width <= 0 || workspaceBounds.Height <= 0) return null;
            List<(Mitania.MainWindow.UiDockZone Zone, double Distance)> candidates = new(); double threshold = UiDockRevealDistance;
            if (windowPoint.X >= workspaceBounds.Left - threshold && windowPoint.X <= workspaceBounds.Right + threshold) { double distanceTop = Math.Abs(windowPoint.Y - workspaceBounds.Top); if (distanceTop <= threshold) candidates.Add((Mitania.MainWindow.UiDockZone.Top, distanceTop)); double distanceBottom = Math.Abs(windowPoint.Y - workspaceBounds.Bottom); if (distanceBottom <= threshold) candidates.Add((Mitania.MainWindow.UiDockZone.Bottom, distanceBottom)); }
            if (windowPoint.Y >= workspaceBounds.Top - threshold && windowPoint.Y <= workspaceBounds.Bottom + threshold) { double distanceLeft = Math.Abs(windowPoint.X - workspaceBounds.Left); if (distanceLeft <= threshold) candidates.Add((Mitania.MainWindow.UiDockZone.Left, distanceLeft)); double distanceRight = Math.Abs(windowPoint.X - workspaceBounds.Right); if (distanceRight <= threshold) candidates.Add((Mitania.MainWindow.UiDockZone.Right, distanceRight)); }
            if (candidates.Count == 0) return null; return candidates.OrderBy(candidate => candidate.Distance).First().Zone;
        }

        /// <summary>
        /// Elements with zero width or height never match.
        /// </summary>
        private bool IsPointInsideElement(FrameworkElement element, Point windowPoint) {
            if (element.ActualWidth <= 0 || element.ActualHeight <= 0) return false;
            // Bounds are enlarged by 18 on every side, giving narrow hosts a
            // larger target.
            try { Rect bounds = element.TransformToAncestor(this).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight)); bounds.Inflate(18.0, 18.0); return bounds.Contains(windowPoint); } catch { return false; }
        }
    }
}
