/*
 * Creates, lays out and restyles the WPF elements that draw each workspace item on
 * WorkspaceCanvas. AddWorkspaceItem and AddWorkspaceItemsBatch both go through
 * AddWorkspaceItemCore, which gives the item a unique runtime id, a layer and a name, creates its
 * element, registers it in _workspaceItems and on the canvas, and then calls ApplyItemToVisual.
 * ApplyItemToVisual clamps the item's size, lays out its element by kind (rectangles may switch
 * between a plain Rectangle and a Path), and applies layer colours, Skia state and dependent
 * constraints. Visibility and locking combine the item's detached flag, its effective layer and
 * the construction-geometry toggles. Curved rectangles under live manipulation reuse a cached
 * layout from _curvedRectangleLiveDragLayouts, keyed by item.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using Path = System.Windows.Shapes.Path;
using SkiaSharp;
using SkiaSharp.Views.Desktop;

using System.Text.Json.Serialization;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Below zoom 1 the thickness only scales with the UI and camera factors. Above it, the
        /// base is divided by sqrt(zoom) and then by zoom. Example: base 1, uiScale 1, no camera,
        /// zoom 4 gives max(0.5, 1/2) = 0.5, then 0.5 / 4 = 0.125. With the camera overlay shown,
        /// every result is 1.4 times larger.
        /// </summary>
        private double GetZoomAdjustedWorkspaceStrokeThickness(double baseThickness)
        {
            // Zero or negative base thicknesses are raised to 0.5, so every stroke keeps a
            // drawable width.
            var logicalBase = Math.Max(0.5, baseThickness);
            var uiScale = GetWorkspaceLineThicknessScale();
            var cameraScanScale = _cameraOverlayShown ? 1.4 : 1.0;
            var zoom = GetWorkspaceZoomScale();
            if (zoom <= 1.0)
            {
                return logicalBase * uiScale * cameraScanScale;
            }

            // Compensating by sqrt(zoom) avoids unusable thin/thick extremes.
            var compensated = Math.Max(0.5, logicalBase / Math.Sqrt(zoom));
            return compensated * uiScale * cameraScanScale / zoom;
        }
        /// <summary>
        /// Each known operation has a fixed stroke colour. Any other value falls back to the light
        /// stroke colour.
        /// </summary>
        private static Color GetOperationColor(OperationKind operation)
        {
            return operation switch
            {
                OperationKind.Cut => Color.FromRgb(255, 92, 92),
                OperationKind.Engrave => Color.FromRgb(103, 211, 255),
                OperationKind.EngraveFill => Color.FromRgb(192, 132, 252),
                OperationKind.Guide => Color.FromRgb(166, 176, 190),
                _ => GetLightStrokeColor()
            };
        }

        /// <summary>
        /// A detached item is visible whatever its layer says. Otherwise its effective layer must
        /// be visible and, for construction geometry, the construction toggle must be on.
        /// </summary>
        private bool IsItemVisible(WorkspaceItem item)
        {
            return item.IsLayerDetached || (GetEffectiveLayerForItem(item).IsVisible && IsConstructionGeometryVisible(item));
        }

        /// <summary>
        /// A detached item is never locked. Otherwise a locked layer or the construction-geometry
        /// lock is enough to lock it.
        /// </summary>
        private bool IsItemLocked(WorkspaceItem item)
        {
            return !item.IsLayerDetached && (GetEffectiveLayerForItem(item).IsLocked || IsConstructionGeometryLocked(item));
        }

        private bool IsConstructionGeometryVisible(WorkspaceItem item)
        {
            return !item.IsConstructionGeometry || _constructionGeometryVisible;
        }

        private bool IsConstructionGeometryLocked(WorkspaceItem item)
        {
            return item.IsConstructionGeometry && _constructionGeometryLocked;
        }

        /// <summary>
        /// Unknown operations get the same label as Cut.
        /// </summary>
        private static string GetOperationLabel(OperationKind operation)
        {
            return operation switch
            {
                OperationKind.Cut => "Taglio",
                OperationKind.Engrave => "Incisione",
                OperationKind.EngraveFill => "Incisione riempita",
                OperationKind.Guide => "Segno / guida",
                _ => "Taglio"
            };
        }

        /// <summary>
        /// Nothing runs before the window is loaded. Layers and item references are normalized
        /// first, because the row refresh and ApplyOperationVisualState both resolve each item's
        /// effective layer.
        /// </summary>
        private void UpdateOperationPanelUI()
        {
            if (!IsLoaded)
            {
                return;
            }

            NormalizeLayersAndItemReferences();
            RefreshLayerRowsPanel();

            foreach (var item in _workspaceItems)
            {
                ApplyOperationVisualState(item);
            }

            // A selected item that has just become hidden is deselected before the selection
            // visuals and the inspector are refreshed, so neither shows a hidden item.
            if (_selectedItem != null && !IsItemVisible(_selectedItem))
            {
                SelectItem(null);
            }

            RefreshSelectionVisuals();
            UpdateInspector();
            UpdateConstructionGeometryUi();
        }

        /// <summary>
        /// Items without a visual are skipped. A broken construction point is drawn in a fixed red;
        /// any other item takes its layer colour. Opacity is 0.88 for attached construction
        /// geometry, 0.92 for attached items on guide layers, and 1.0 otherwise.
        /// </summary>
        private void ApplyOperationVisualState(WorkspaceItem item)
        {
            if (item.Visual == null)
            {
                return;
            }

            var isDetached = item.IsLayerDetached;
            var effectiveLayer = GetEffectiveLayerForItem(item);
            var isConstructionGeometry = item.IsConstructionGeometry;
            var color = IsConstructionPointBroken(item)
                ? Color.FromRgb(248, 113, 113)
                : GetLayerColorForItem(item);
            var brush = new SolidColorBrush(color);
            var isConstructionPoint = IsConstructionPoint(item);

            item.Visual.Visibility = IsItemVisible(item) ? Visibility.Visible : Visibility.Collapsed;
            item.Visual.Opacity = isDetached ? 1.0 :
                isConstructionGeometry ? 0.88 :
                effectiveLayer.Operation == OperationKind.Guide ? 0.92 : 1.0;

            if (item.Visual is Shape shape)
            {
                shape.Stroke = brush;
                // Construction points are drawn solid. Other construction geometry is dashed 6-4,
                // attached items on guide layers are dashed 5-3, and everything else is drawn
                // solid.
                shape.StrokeDashArray = isConstructionPoint
                    ? null
                    : isConstructionGeometry
                        ? new DoubleCollection { 6, 4 }
                        : !isDetached && effectiveLayer.Operation == OperationKind.Guide
                            ? new DoubleCollection { 5, 3 }
                            : null;

                // For detached items an existing visible fill is only cleared; a null fill stays
                // null.
                if (isDetached)
                {
                    if (shape.Fill != null && shape.Fill != Brushes.Transparent)
                    {
                        shape.Fill = Brushes.Transparent;
                    }
                }
                else if (isConstructionGeometry)
                {
                    // A construction point gets a faint fill in its own stroke colour at alpha 34.
                    // Other construction geometry gets no visible fill.
                    shape.Fill = isConstructionPoint
                        ? new SolidColorBrush(Color.FromArgb(34, color.R, color.G, color.B))
                        : Brushes.Transparent;
                }
                else if (item.IsTraceFilledArea && item.IsClosedPolyline)
                {
                    // A trace-filled closed polyline gets a black fill, alpha 150 on normal layers
                    // and 70 on guide layers.
                    shape.Fill = new SolidColorBrush(Color.FromArgb(effectiveLayer.Operation == OperationKind.Guide ? (byte)70 : (byte)150, 0, 0, 0));
                }
                else if (shape.Fill != null && shape.Fill != Brushes.Transparent)
                {
                    // A shape that already has a visible fill gets a faint tint of its colour at
                    // alpha 8 on cut layers, and transparent on any other layer. Shapes whose fill
                    // is null keep it.
                    shape.Fill = effectiveLayer.Operation switch
                    {
                        OperationKind.Cut => new SolidColorBrush(Color.FromArgb(8, color.R, color.G, color.B)),
                        _ => Brushes.Transparent
                    };
                }
            }
            else if (item.Visual is Border border)
            {
                // A Border element takes the layer brush for its frame and for any TextBlock
                // child. The frame is 1.25 wide while the item is selected, and otherwise the
                // item's stroke thickness, never less than 0.5.
                border.BorderBrush = brush;
                border.BorderThickness = new Thickness(IsItemSelected(item) ? 1.25 : Math.Max(0.5, item.StrokeThickness));
                if (border.Child is TextBlock text)
                {
                    text.Foreground = brush;
                }
            }
        }

        /// <summary>
        /// True only for rectangles that have a joint on at least one of the four sides.
        /// </summary>
        private static bool RectangleHasJointGeometry(WorkspaceItem item)
        {
            return item.Kind == WorkspaceItemKind.Rectangle &&
                (item.GetJoint(RectangleSide.Top) != null ||
                 item.GetJoint(RectangleSide.Right) != null ||
                 item.GetJoint(RectangleSide.Bottom) != null ||
                 item.GetJoint(RectangleSide.Left) != null);
        }

        /// <summary>
        /// Custom geometry means the rectangle must be drawn as a Path: it has joints, a corner
        /// treatment, or a text curve amount or curve offset larger than 0.001 in magnitude.
        /// </summary>
        private bool RectangleHasCustomGeometry(WorkspaceItem item)
        {
            return item.Kind == WorkspaceItemKind.Rectangle &&
                (RectangleHasJointGeometry(item) ||
                 HasAnyShapeCornerTreatment(item) ||
                 Math.Abs(item.TextCurveAmount) > 0.001 ||
                 Math.Abs(item.TextCurveCenterOffset) > 0.001);
        }
        /// <summary>
        /// For a rectangle the limit is half its shorter side; for example, 40 by 10 gives 5.
        /// Polylines use their own corner limit, and every other kind gets 0.
        /// </summary>
        private static double GetMaxRectangleCornerRadius(WorkspaceItem item)
        {
            if (item.Kind == WorkspaceItemKind.Rectangle)
            {
                return Math.Max(0.0, Math.Min(item.Width, item.Height) * 0.5);
            }

            if (item.Kind == WorkspaceItemKind.Polyline)
            {
                return GetMaxPolylineCornerValue(item);
            }

            return 0.0;
        }

        /// <summary>
        /// Chamfered corners are clamped to the range 0 to max. Other corners may go down to -max.
        /// Example: max 5 and radius -8 give -5 for rounded corners and 0 for chamfered ones. A
        /// limit of 0 or less forces 0.
        /// </summary>
        private static double GetClampedRectangleCornerRadius(WorkspaceItem item)
        {
            var max = GetMaxRectangleCornerRadius(item);
            if (max <= 0.0)
            {
                return 0.0;
            }

            return item.IsRectangleCornerChamfered
                ? Math.Clamp(item.RectangleCornerRadius, 0.0, max)
                : Math.Clamp(item.RectangleCornerRadius, -max, max);
        }
        /// <summary>
        /// Both variants start with a transparent fill, a cut-red stroke of width 1 and the
        /// technical stroke style. The Path variant is used when the rectangle has custom geometry.
        /// </summary>
        private FrameworkElement CreateRectangleVisual(bool usePath)
        {
            if (usePath)
            {
                var path = new Path
                {
                    Fill = Brushes.Transparent,
                    Stroke = new SolidColorBrush(GetCutRedColor()),
                    StrokeThickness = 1.0,
                    SnapsToDevicePixels = true
                };
                ApplyTechnicalStrokeStyle(path);
                return path;
            }

            var rectangle = new System.Windows.Shapes.Rectangle
            {
                Fill = Brushes.Transparent,
                Stroke = new SolidColorBrush(GetCutRedColor()),
                StrokeThickness = 1.0,
                RadiusX = 0,
                RadiusY = 0,
                SnapsToDevicePixels = true
            };
            ApplyTechnicalStrokeStyle(rectangle);
            return rectangle;
        }

        /// <summary>
        /// The new element is inserted at the old one's index, so its z-order on the canvas is
        /// kept. It is appended instead when there was no old element or the old one was not on the
        /// canvas. Setting Tag matches CreateVisualForItem.
        /// </summary>
        private void ReplaceItemVisual(WorkspaceItem item, FrameworkElement newVisual)
        {
            newVisual.Tag = item;
            if (item.Visual != null)
            {
                var index = WorkspaceCanvas.Children.IndexOf(item.Visual);
                if (index >= 0)
                {
                    WorkspaceCanvas.Children.RemoveAt(index);
                    WorkspaceCanvas.Children.Insert(index, newVisual);
                }
                else
                {
                    WorkspaceCanvas.Children.Add(newVisual);
                }
            }
            else
            {
                WorkspaceCanvas.Children.Add(newVisual);
            }

            item.Visual = newVisual;
        }

        /// <summary>
        /// The element is replaced only when the need for a Path no longer matches the current
        /// element type. Non-rectangles are never touched.
        /// </summary>
        private void EnsureRectangleVisualType(WorkspaceItem item)
        {
            if (item.Kind != WorkspaceItemKind.Rectangle)
            {
                return;
            }

            var needsPath = RectangleHasCustomGeometry(item);
            var isCorrectType = needsPath ? item.Visual is Path : item.Visual is System.Windows.Shapes.Rectangle;
            if (isCorrectType)
            {
                return;
            }

            ReplaceItemVisual(item, CreateRectangleVisual(needsPath));
        }

        /// <summary>
        /// Passing no id set makes the duplicate check scan _workspaceItems directly.
        /// </summary>
        private void AddWorkspaceItem(WorkspaceItem item, bool updateOperationPanel = true, bool queueSkiaRefresh = true)
        {
            EnsureDefaultWorkspaceLayers();
            AddWorkspaceItemCore(item, usedRuntimeIds: null, queueSkiaRefresh: queueSkiaRefresh);

            if (updateOperationPanel)
            {
                UpdateOperationPanelUI();
            }

            QueueVirtualWorkspaceSheetAutoBuild();
            MarkProjectChangedForRecovery();
        }

        private void AddWorkspaceItemsBatch(IEnumerable<WorkspaceItem> items, bool updateOperationPanel = true, bool queueSkiaRefresh = true)
        {
            // Null entries are dropped. An empty or null input returns before any layer, id or UI
            // work is done.
            var addedItems = items?.Where(item => item != null).ToList() ?? new List<WorkspaceItem>();
            if (addedItems.Count == 0)
            {
                return;
            }

            EnsureDefaultWorkspaceLayers();

            // The id set is built once from the existing items. AddWorkspaceItemCore then adds
            // each new id to it, so duplicates inside the same batch are also caught.
            var usedRuntimeIds = _workspaceItems
                .Where(existing => !string.IsNullOrWhiteSpace(existing.Id))
                .Select(existing => existing.Id)
                .ToHashSet(StringComparer.Ordinal);

            foreach (var item in addedItems)
            {
                // The Skia refresh is suppressed for each item and queued once after the whole
                // batch.
                AddWorkspaceItemCore(item, usedRuntimeIds, queueSkiaRefresh: false);
            }

            if (updateOperationPanel)
            {
                UpdateOperationPanelUI();
            }

            if (queueSkiaRefresh)
            {
                QueueSkiaWorkspaceRenderRefresh();
            }

            QueueVirtualWorkspaceSheetAutoBuild();
            MarkProjectChangedForRecovery();
        }

        /// <summary>
        /// Order matters: the id, layer and name are settled before the element is built, and the
        /// item is registered and put on the canvas before ApplyItemToVisual runs its constraint
        /// passes. Detached items keep an empty LayerId.
        /// </summary>
        private void AddWorkspaceItemCore(WorkspaceItem item, ISet<string>? usedRuntimeIds, bool queueSkiaRefresh)
        {
            EnsureWorkspaceItemHasUniqueRuntimeId(item, usedRuntimeIds);
            if (!item.IsLayerDetached && string.IsNullOrWhiteSpace(item.LayerId))
            {
                item.LayerId = GetDefaultLayerIdForOperation(item.Operation);
            }

            if (string.IsNullOrWhiteSpace(item.Name))
            {
                // The default name uses the item count before this item is added. With three items
                // already present, the new one is named with its kind label and 4.
                item.Name = $"{item.KindLabel} {_workspaceItems.Count + 1}";
            }

            var visual = CreateVisualForItem(item);
            item.Visual = visual;
            _workspaceItems.Add(item);
            WorkspaceCanvas.Children.Add(visual);
            ApplyItemToVisual(item, queueSkiaRefresh, rebuildGeometry: true);
        }

        /// <summary>
        /// An item is given a fresh GUID when it has no id, or when its id is already in the set.
        /// Without a set, the id counts as taken when any other item in _workspaceItems holds it.
        /// </summary>
        private void EnsureWorkspaceItemHasUniqueRuntimeId(WorkspaceItem item, ISet<string>? usedRuntimeIds = null)
        {
            if (item == null)
            {
                return;
            }

            var hadId = !string.IsNullOrWhiteSpace(item.Id);
            var duplicate = hadId && (usedRuntimeIds != null
                ? usedRuntimeIds.Contains(item.Id)
                : _workspaceItems.Any(existing => !ReferenceEquals(existing, item) && string.Equals(existing.Id, item.Id, StringComparison.Ordinal)));

            if (!hadId || duplicate)
            {
                var oldId = item.Id;
                // With a set, new GUIDs are drawn until one is not already in it.
                do
                {
                    item.Id = Guid.NewGuid().ToString("N");
                }
                while (usedRuntimeIds != null && usedRuntimeIds.Contains(item.Id));

                // Siblings anchored to the replaced id are moved to the new one only when no other
                // item still holds that id. An item that had no id changes no anchors.
                var oldIdStillHeld = !string.IsNullOrWhiteSpace(oldId) &&
                    _workspaceItems.Any(existing => !ReferenceEquals(existing, item) && string.Equals(existing.Id, oldId, StringComparison.Ordinal));
                foreach (var sibling in _workspaceItems)
                {
                    if (!oldIdStillHeld && !string.IsNullOrWhiteSpace(oldId) && string.Equals(sibling.SlotAnchorItemId, oldId, StringComparison.Ordinal))
                    {
                        sibling.SlotAnchorItemId = item.Id;
                    }
                }
            }

            // The final id is recorded so that later items in the same batch treat it as taken.
            if (!string.IsNullOrWhiteSpace(item.Id))
            {
                usedRuntimeIds?.Add(item.Id);
            }
        }
        private FrameworkElement CreateVisualForItem(WorkspaceItem item)
        {
            // Rectangles start as a Path with a faint red fill; EnsureRectangleVisualType may
            // later swap that Path for a plain Rectangle. Circles and ellipses both use Ellipse,
            // images are built by CreateImageVisual, and unlisted kinds fall back to a plain
            // Rectangle.
            FrameworkElement visual = item.Kind switch
            {
                WorkspaceItemKind.Rectangle => new Path
                {
                    Fill = new SolidColorBrush(Color.FromArgb(8, 255, 0, 0)),
                    Stroke = new SolidColorBrush(Color.FromRgb(225, 87, 87)),
                    StrokeThickness = 1,
                    SnapsToDevicePixels = true
                },
                WorkspaceItemKind.Ellipse => new Ellipse
                {
                    Fill = Brushes.Transparent,
                    Stroke = Brushes.White,
                    StrokeThickness = 1,
                    SnapsToDevicePixels = true
                },
                WorkspaceItemKind.Circle => new Ellipse
                {
                    Fill = Brushes.Transparent,
                    Stroke = Brushes.White,
                    StrokeThickness = 1,
                    SnapsToDevicePixels = true
                },
                WorkspaceItemKind.Line => new System.Windows.Shapes.Line
                {
                    Stroke = Brushes.White,
                    StrokeThickness = 1,
                    SnapsToDevicePixels = true
                },
                WorkspaceItemKind.Polyline => new Path
                {
                    Fill = Brushes.Transparent,
                    Stroke = Brushes.White,
                    StrokeThickness = 1,
                    SnapsToDevicePixels = true
                },
                WorkspaceItemKind.Text => new Path
                {
                    Fill = Brushes.Transparent,
                    Stroke = Brushes.White,
                    StrokeThickness = 1,
                    SnapsToDevicePixels = true
                },
                WorkspaceItemKind.Image => CreateImageVisual(item),
                _ => new System.Windows.Shapes.Rectangle
                {
                    Stroke = Brushes.White,
                    StrokeThickness = 1,
                    Fill = Brushes.Transparent
                }
            };

            // Only Shape elements get the technical stroke style, so an image element without a
            // Shape base is left as built.
            if (visual is Shape visualShape)
            {
                ApplyTechnicalStrokeStyle(visualShape);
            }

            visual.Tag = item;

            return visual;
        }

        /// <summary>
        /// Text and images may not shrink below 1.0; every other kind may go down to 0.1.
        /// </summary>
        private static double GetItemMinimumSize(WorkspaceItem item)
        {
            return item.Kind switch
            {
                WorkspaceItemKind.Text => 1.0,
                WorkspaceItemKind.Image => 1.0,
                _ => 0.1
            };
        }


        /// <summary>
        /// The value is rounded to the nearest whole unit. Math.Round rounds halves to even, so 2.5
        /// becomes 2 and 3.5 becomes 4.
        /// </summary>
        private static double SnapDimensionValue(double value)
        {
            return Math.Round(value / 1.0) * 1.0;
        }

        /// <summary>
        /// A single pass that normalizes the item's size, lays out its element by kind, restyles it
        /// and then propagates the change to anchored slots, constraints, construction points and
        /// mask users. The rebuildGeometry flag controls whether geometry, the text width and the
        /// image contents are regenerated, or only the size and position are updated.
        /// </summary>
        private void ApplyItemToVisual(WorkspaceItem item, bool queueSkiaRefresh = true, bool rebuildGeometry = true)
        {
            if (item.Visual == null)
            {
                return;
            }

            SynchronizeConstructionReferenceDefinitionFromDisplayedLine(item);

            var minimumSize = GetItemMinimumSize(item);
            // Circles take the larger absolute dimension as their diameter. For example, 30 by -40
            // becomes 40 by 40.
            if (item.Kind == WorkspaceItemKind.Circle)
            {
                // Circle is always circular in this app.
                var diameter = Math.Max(minimumSize, Math.Max(Math.Abs(item.Width), Math.Abs(item.Height)));
                item.Width = diameter;
                item.Height = diameter;
            }

            // Lines keep signed sizes, because Width and Height are the end point relative to X
            // and Y; a negative value points the line left or up.
            item.Width = item.Kind == WorkspaceItemKind.Line
                ? item.Width
                : Math.Max(minimumSize, item.Width);
            item.Height = item.Kind == WorkspaceItemKind.Line
                ? item.Height
                : Math.Max(minimumSize, item.Height);

            // Text is refitted to its natural width only when geometry is being rebuilt.
            if (rebuildGeometry && ShouldPreserveTextFontShape(item))
            {
                ResizeTextItemToNaturalWidthForCurrentHeight(item);
            }

            // While Skia draws the interactive preview, the WPF layout below is skipped entirely.
            // Only the visual state, the constraint passes and the refresh queues run.
            bool skiaNeedsLiveUpdate = ShouldRenderWithSkiaInteractivePreview(item);
            if (!skiaNeedsLiveUpdate)
            {
                if(item.Kind == WorkspaceItemKind.Rectangle)
                {
                    EnsureRectangleVisualType(item);

                    if(item.Visual is System.Windows.Shapes.Rectangle rectangle)
                    {
                        rectangle.Width = item.Width;
                        rectangle.Height = item.Height;
                        Canvas.SetLeft(rectangle, item.X);
                        Canvas.SetTop(rectangle, item.Y);
                    }
                    else if(item.Visual is Path rectanglePath)
                    {
                        // The path is enlarged by the joint margins and shifted by them. Example:
                        // X 100, width 50 and left and right margins of 5 give a path at left 95
                        // and 60 wide.
                        var strokePadding = Math.Max(0.5, item.StrokeThickness) * 0.5;
                        var jointMargins = GetJointVisualMargins(item);
                        if (!TryApplyCurvedRectangleLiveDragLayout(item, rectanglePath, strokePadding, rebuildGeometry))
                        {
                            if (rebuildGeometry)
                            {
                                rectanglePath.Data = BuildRectangleGeometry(item, strokePadding);
                            }

                            rectanglePath.Width = Math.Max(minimumSize, item.Width + jointMargins.Left + jointMargins.Right);
                            rectanglePath.Height = Math.Max(minimumSize, item.Height + jointMargins.Top + jointMargins.Bottom);
                            Canvas.SetLeft(rectanglePath, item.X - jointMargins.Left);
                            Canvas.SetTop(rectanglePath, item.Y - jointMargins.Top);
                        }
                    }
                }
                else if(item.Kind == WorkspaceItemKind.Polyline && item.Visual is Path polylinePath)
                {
                    // The padding is added on both sides. Example: width 50 and padding 1 give a
                    // path 52 wide placed at X - 1.
                    var strokePadding = GetVisualStrokePadding(item);
                    if (rebuildGeometry)
                    {
                        polylinePath.Data = BuildPolylineGeometry(item, strokePadding);
                    }
                    polylinePath.Width = Math.Max(minimumSize, item.Width + strokePadding * 2);
                    polylinePath.Height = Math.Max(minimumSize, item.Height + strokePadding * 2);
                    Canvas.SetLeft(polylinePath, item.X - strokePadding);
                    Canvas.SetTop(polylinePath, item.Y - strokePadding);
                }
                else if(item.Kind == WorkspaceItemKind.Text && item.Visual is Path textPath)
                {
                    var textPadding = GetVisualStrokePadding(item);
                    if (!TryApplyCurvedTextLiveDragLayout(item, textPath, textPadding, rebuildGeometry))
                    {
                        if (rebuildGeometry)
                        {
                            textPath.Data = BuildTextGeometry(item, textPadding, true);
                        }
                        textPath.Width = Math.Max(minimumSize, item.Width + textPadding * 2);
                        textPath.Height = Math.Max(minimumSize, item.Height + textPadding * 2);
                        Canvas.SetLeft(textPath, item.X - textPadding);
                        Canvas.SetTop(textPath, item.Y - textPadding);
                    }
                }
                else if(item.Visual is System.Windows.Shapes.Line line)
                {
                    // The line is drawn from the element origin to the point (Width, Height), and
                    // the element is placed at the item's position.
                    line.X1 = 0;
                    line.Y1 = 0;
                    line.X2 = item.Width;
                    line.Y2 = item.Height;
                    Canvas.SetLeft(line, item.X);
                    Canvas.SetTop(line, item.Y);
                }
                else
                {
                    item.Visual.Width = item.Width;
                    item.Visual.Height = item.Height;
                    Canvas.SetLeft(item.Visual, item.X);
                    Canvas.SetTop(item.Visual, item.Y);
                }

                ApplyRotationToVisual(item);


                // The stroke thickness is recomputed on every pass, so a zoom change takes effect
                // the next time the item is applied.
                if (item.Visual is Shape styledShape)
                {
                    ApplyTechnicalStrokeStyle(styledShape);
                    styledShape.StrokeThickness = GetZoomAdjustedWorkspaceStrokeThickness(item.StrokeThickness);
                }

                // The image contents are refreshed only when geometry is rebuilt.
                if (rebuildGeometry && item.Visual is Border imageBorder &&
                    imageBorder.Child is Grid imageGrid)
                {
                    UpdateImageVisual(item, imageBorder, imageGrid);
                }
            }

            // The operation state and Skia state are applied even when the WPF layout was skipped
            // for the Skia preview.
            ApplyOperationVisualState(item);
            ApplySkiaBackedVisualState(item, ShouldRenderWithSkia(item) || ShouldRenderWithSkiaInteractivePreview(item));
            // During a complex group resize batch commit, no constraint or anchor propagation
            // runs. Anchored slots are not updated while slot anchors are already being updated,
            // and slot items themselves never trigger it.
            if (!_isComplexGroupResizeBatchCommit)
            {
                if (!_isUpdatingAnchoredSlots && !item.IsSlotItem)
                {
                    UpdateAnchoredSlotGroupsForAnchor(item.Id);
                }
                ApplyPermanentDistanceConstraintsForChangedItem(item);
                ApplyPermanentConstructionLineAttachmentsForChangedItem(item);
                ApplyConstructionGeometricConstraintsForChangedItem(item);
                ApplyConstructionParametricConstraintsForChangedItem(item);
                ApplyConstructionPointsForChangedItem(item);
            }
            // Images that use this item as a mask are refreshed without their own Skia queue; the
            // single queue call below covers them.
            RefreshImagesUsingMaskItem(item, queueSkiaRefresh: false);
            if (ShouldRenderWithSkiaInteractivePreview(item))
            {
                QueueSkiaWorkspaceInteractivePreviewRefresh();
            }
            if (queueSkiaRefresh)
            {
                QueueSkiaWorkspaceRenderRefresh();
            }

            // Refresh the virtual sheet preview only when no live transform
            // or complex group batch commit is in progress.
            if (!IsLiveWorkspaceObjectTransformActive() && !_isComplexGroupResizeBatchCommit)
            {
                QueueVirtualWorkspaceSheetPreviewRefresh();
            }
        }

        /// <summary>
        /// Returns false, so the caller uses the normal path layout, unless this rectangle is
        /// curved (curve amount above 0.001) and is being dragged, or is selected during a resize,
        /// rotate or text-curve drag. The cached layout is rebuilt on a resize or curve drag that
        /// rebuilds geometry, or when no cache entry exists. A plain move or rotate reuses the
        /// cached geometry and size and only follows X and Y.
        /// </summary>
        private bool TryApplyCurvedRectangleLiveDragLayout(WorkspaceItem item, Path rectanglePath, double inset, bool rebuildGeometry)
        {
            var isLiveDrag = IsLiveWorkspaceObjectDragActive();
            var isLiveResize = _interactionMode == WorkspaceInteractionMode.Resize && IsItemSelected(item);
            var isLiveRotate = _interactionMode == WorkspaceInteractionMode.Rotate && IsItemSelected(item);
            var isLiveTextCurveDrag = _interactionMode == WorkspaceInteractionMode.TextCurve && IsItemSelected(item);

            if ((!isLiveDrag && !isLiveResize && !isLiveRotate && !isLiveTextCurveDrag) ||
                item.Kind != WorkspaceItemKind.Rectangle ||
                Math.Abs(item.TextCurveAmount) <= 0.001)
            {
                return false;
            }

            CurvedRectangleLiveDragLayout? layout;
            if (((isLiveResize || isLiveTextCurveDrag) && rebuildGeometry) ||
                !_curvedRectangleLiveDragLayouts.TryGetValue(item, out layout) || layout == null)
            {
                var geometry = BuildRectangleGeometry(item, inset);
                var bounds = geometry.Bounds;
                // Empty or zero-sized bounds return false, so the normal layout handles the
                // rectangle.
                if (bounds.IsEmpty || bounds.Width <= double.Epsilon || bounds.Height <= double.Epsilon)
                {
                    return false;
                }

                var margins = GetJointVisualMargins(item);
                var compensatedStrokePadding = Math.Max(0.05, GetZoomAdjustedWorkspaceStrokeThickness(item.StrokeThickness));
                var liveGeometry = geometry.CloneCurrentValue();
                // The geometry is shifted so its bounds start at the stroke padding inside the
                // path, and the canvas offset adds the same shift back. Example: bounds left 3,
                // padding 1 and left margin 2 shift the geometry by -2 and give CanvasOffsetX = -2
                // + 3 - 1 = 0.
                liveGeometry.Transform = new TranslateTransform(compensatedStrokePadding - bounds.Left, compensatedStrokePadding - bounds.Top);
                // The cloned geometry is frozen when it can be, because it is reused unchanged
                // across the drag frames that read it from the cache.
                if (liveGeometry.CanFreeze)
                {
                    liveGeometry.Freeze();
                }

                rectanglePath.Data = liveGeometry;
                layout = new CurvedRectangleLiveDragLayout
                {
                    CanvasOffsetX = -margins.Left + bounds.Left - compensatedStrokePadding,
                    CanvasOffsetY = -margins.Top + bounds.Top - compensatedStrokePadding,
                    Width = Math.Max(0.1, bounds.Width + compensatedStrokePadding * 2.0),
                    Height = Math.Max(0.1, bounds.Height + compensatedStrokePadding * 2.0)
                };
                _curvedRectangleLiveDragLayouts[item] = layout;
            }

            // The cached width, height and offsets are applied, and the position follows the
            // item's current X and Y.
            rectanglePath.Width = layout.Width;
            rectanglePath.Height = layout.Height;
            Canvas.SetLeft(rectanglePath, item.X + layout.CanvasOffsetX);
            Canvas.SetTop(rectanglePath, item.Y + layout.CanvasOffsetY);
            return true;
        }
    }
}
