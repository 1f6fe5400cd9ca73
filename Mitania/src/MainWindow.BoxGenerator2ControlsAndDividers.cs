/*
 * Factory helpers build the dark-styled WPF controls for the Box2 generator UI: combo boxes with a
 * template built in code, check boxes, text, labelled rows and buttons. User-facing strings pass
 * through Loc.T. GetBox2PreviewLayout maps the state's Width, Depth and Thickness onto a preview
 * canvas. The divider helpers keep BoxGenerator2State's divider lists as ascending fractions of
 * the box span, clamped into 0.05–0.95 with at most 12 per axis. They also record removed divider
 * segments as "axis:divider:segment" strings in RemovedDividerSegments and prune keys that no
 * longer match the current dividers.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mitania
{
    public partial class MainWindow
    {
        private static ComboBox Box2Combo(params string[] items)
        {
            // The same four brushes feed the combo's own properties, the SystemColors overrides
            // and the item style below, so changing one colour here recolours all three uses. The
            // popup border in CreateBox2DarkComboTemplate builds its own copies of the background
            // and border colours.
            var comboBackground = new SolidColorBrush(Color.FromRgb(34, 40, 51));
            var comboBorder = new SolidColorBrush(Color.FromRgb(70, 82, 104));
            var selectedBrush = new SolidColorBrush(Color.FromRgb(49, 124, 220));
            var hoverBrush = new SolidColorBrush(Color.FromRgb(55, 67, 84));

            var combo = new ComboBox
            {
                Margin = new Thickness(0, 3, 0, 3),
                Padding = new Thickness(7, 4, 7, 4),
                Background = comboBackground,
                Foreground = Brushes.White,
                BorderBrush = comboBorder,
                MinWidth = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                IsEditable = false,
                IsTextSearchEnabled = false,
                Template = CreateBox2DarkComboTemplate()
            };

            Mitania.Localization.LegacyUiLocalizationBridge.ApplyLocalizedItemTemplate(combo);

            // These overrides live in the combo's own resource dictionary, so only lookups inside
            // this combo and its drop-down resolve the system window, control and highlight keys
            // to the dark palette instead of the operating-system colours.
            combo.Resources[SystemColors.WindowBrushKey] = comboBackground;
            combo.Resources[SystemColors.WindowTextBrushKey] = Brushes.White;
            combo.Resources[SystemColors.ControlBrushKey] = comboBackground;
            combo.Resources[SystemColors.ControlTextBrushKey] = Brushes.White;
            combo.Resources[SystemColors.HighlightBrushKey] = selectedBrush;
            combo.Resources[SystemColors.HighlightTextBrushKey] = Brushes.White;
            // The InactiveSelectionHighlight keys cover a selected item while the list lacks
            // keyboard focus; mapping them to the hover brush keeps that state dark as well.
            combo.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = hoverBrush;
            combo.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = Brushes.White;

            var itemStyle = new Style(typeof(ComboBoxItem));
            itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, comboBackground));
            itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 5, 8, 5)));
            itemStyle.Setters.Add(new Setter(Control.BorderBrushProperty, comboBorder));

            // ComboBoxItem derives from ListBoxItem, so the IsSelected property it inherits is the
            // one this trigger watches.
            var selectedTrigger = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            selectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, selectedBrush));
            selectedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            itemStyle.Triggers.Add(selectedTrigger);

            // This trigger is added after the selected trigger, and later WPF triggers win for the
            // same property. An item that is both selected and under the mouse therefore shows the
            // hover background.
            var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, hoverBrush));
            hoverTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            itemStyle.Triggers.Add(hoverTrigger);

            combo.ItemContainerStyle = itemStyle;
            // Items are added as the given strings, in order; a call with no arguments yields an
            // empty combo.
            foreach (var item in items)
            {
                combo.Items.Add(item);
            }

            return combo;
        }

        /// <summary>
        /// Builds the combo's visual tree in code: a Grid holding a ToggleButton and a Popup. The
        /// toggle's two-way binding to IsDropDownOpen opens and closes the list, and the popup,
        /// bound to the same property, shows the items. The toggle's content is a Border holding
        /// the selected-item presenter and a drawn arrow. Most colours come from the combo through
        /// TemplatedParent bindings.
        /// </summary>
        private static ControlTemplate CreateBox2DarkComboTemplate()
        {
            var template = new ControlTemplate(typeof(ComboBox));
            var root = new FrameworkElementFactory(typeof(Grid));

            var toggle = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.ToggleButton));
            toggle.Name = "ToggleButton";
            toggle.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            toggle.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch);
            toggle.SetValue(UIElement.FocusableProperty, false);
            // ClickMode.Press opens the drop-down on mouse down. Focusable false leaves keyboard
            // focus on the combo rather than the inner button.
            toggle.SetValue(System.Windows.Controls.Primitives.ButtonBase.ClickModeProperty, ClickMode.Press);
            // The binding is two-way, so clicking the toggle sets IsDropDownOpen on the combo, and
            // closing the drop-down any other way unchecks the toggle.
            toggle.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("IsDropDownOpen")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
                Mode = System.Windows.Data.BindingMode.TwoWay
            });
            toggle.SetBinding(Control.BackgroundProperty, new System.Windows.Data.Binding("Background")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
            toggle.SetBinding(Control.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
            toggle.SetValue(Control.BorderThicknessProperty, new Thickness(1));
            toggle.SetValue(Control.ForegroundProperty, Brushes.White);

            var field = new FrameworkElementFactory(typeof(Border));
            field.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            field.SetValue(Border.CornerRadiusProperty, new CornerRadius(0));
            field.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
            field.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
            field.SetValue(Border.BorderThicknessProperty, new Thickness(1));

            var fieldGrid = new FrameworkElementFactory(typeof(Grid));
            fieldGrid.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.Name = "ContentSite";
            // The presenter ignores hit testing, so clicks on the selected text fall through to
            // the toggle. Its right margin of 30 leaves room for the arrow, which is 8 wide plus a
            // 10 margin, 18 in all from the right edge.
            content.SetValue(UIElement.IsHitTestVisibleProperty, false);
            content.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 30, 0));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            // SelectionBoxItem and its template and string format are the ComboBox properties that
            // describe the selected item, so the closed field shows the chosen entry.
            content.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding("SelectionBoxItem")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
            content.SetBinding(ContentPresenter.ContentTemplateProperty, new System.Windows.Data.Binding("SelectionBoxItemTemplate")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
            content.SetBinding(ContentPresenter.ContentStringFormatProperty, new System.Windows.Data.Binding("SelectionBoxItemStringFormat")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });

            var arrow = new FrameworkElementFactory(typeof(Path));
            arrow.SetValue(FrameworkElement.WidthProperty, 8.0);
            arrow.SetValue(FrameworkElement.HeightProperty, 4.0);
            arrow.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
            arrow.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            arrow.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0));
            arrow.SetValue(Shape.FillProperty, Brushes.White);
            // The path runs from (0,0) to (4,4) to (8,0) and closes, giving a downward-pointing
            // triangle that fills the 8 by 4 box.
            arrow.SetValue(Path.DataProperty, System.Windows.Media.Geometry.Parse("M 0 0 L 4 4 L 8 0 Z"));

            fieldGrid.AppendChild(content);
            fieldGrid.AppendChild(arrow);
            field.AppendChild(fieldGrid);
            toggle.AppendChild(field);
            root.AppendChild(toggle);

            var popup = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.Popup));
            popup.Name = "Popup";
            popup.SetValue(System.Windows.Controls.Primitives.Popup.PlacementProperty, System.Windows.Controls.Primitives.PlacementMode.Bottom);
            // A Popup's slide animation only plays when AllowsTransparency is true, so both
            // settings go together.
            popup.SetValue(System.Windows.Controls.Primitives.Popup.AllowsTransparencyProperty, true);
            popup.SetValue(UIElement.FocusableProperty, false);
            popup.SetValue(System.Windows.Controls.Primitives.Popup.PopupAnimationProperty, System.Windows.Controls.Primitives.PopupAnimation.Slide);
            popup.SetBinding(System.Windows.Controls.Primitives.Popup.IsOpenProperty, new System.Windows.Data.Binding("IsDropDownOpen")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });

            var popupGrid = new FrameworkElementFactory(typeof(Grid));
            popupGrid.SetValue(FrameworkElement.MinWidthProperty, 170.0);
            // The drop-down's minimum width follows the combo's rendered width, so the list is
            // never narrower than the field.
            popupGrid.SetBinding(FrameworkElement.MinWidthProperty, new System.Windows.Data.Binding("ActualWidth")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
            // Height is capped at the combo's MaxDropDownHeight; longer lists scroll in the
            // ScrollViewer below.
            popupGrid.SetBinding(FrameworkElement.MaxHeightProperty, new System.Windows.Data.Binding("MaxDropDownHeight")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });

            var popupBorder = new FrameworkElementFactory(typeof(Border));
            popupBorder.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(34, 40, 51)));
            popupBorder.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(70, 82, 104)));
            popupBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));

            var scroller = new FrameworkElementFactory(typeof(ScrollViewer));
            // CanContentScroll makes the viewer scroll by item rather than by pixel when the items
            // panel supports it.
            scroller.SetValue(ScrollViewer.CanContentScrollProperty, true);
            scroller.SetValue(Control.ForegroundProperty, Brushes.White);

            var itemsPresenter = new FrameworkElementFactory(typeof(ItemsPresenter));
            scroller.AppendChild(itemsPresenter);
            // The border and the scroller share the grid's single cell. The border is added first,
            // so it draws behind the scrolling items.
            popupGrid.AppendChild(popupBorder);
            popupGrid.AppendChild(scroller);
            popup.AppendChild(popupGrid);
            root.AppendChild(popup);

            template.VisualTree = root;
            return template;
        }

        /// <summary>
        /// The label passes through Loc.T. The top margin of 8 spaces consecutive check boxes
        /// apart.
        /// </summary>
        private static CheckBox Box2Check(string text, bool isChecked)
        {
            return new CheckBox
            {
                Content = Loc.T(text),
                IsChecked = isChecked,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 8, 0, 0)
            };
        }

        /// <summary>
        /// Heading text in light blue and semi-bold, with more space above (14) than below (6).
        /// </summary>
        private static TextBlock Box2Section(string text)
        {
            return new TextBlock
            {
                Text = Loc.T(text),
                Foreground = new SolidColorBrush(Color.FromRgb(130, 205, 255)),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 14, 0, 6)
            };
        }

        /// <summary>
        /// Wrapping lets long hint text break to fit the panel width instead of widening it.
        /// </summary>
        private static TextBlock Box2SmallText(string text)
        {
            return new TextBlock
            {
                Text = Loc.T(text),
                Foreground = new SolidColorBrush(Color.FromRgb(170, 181, 198)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            };
        }

        // The combo may use the row's width minus the label column, never less than its minimum.
        private static void AdjustBox2ComboRowWidth(Grid row, Control editor)
        {
            // Before the first layout pass ActualWidth is 0, and returning leaves MaxWidth as it
            // was. Example: a 300-wide row with the 138-wide label column gives MaxWidth 162. A
            // 200-wide row gives 62, which is raised to the editor's MinWidth of at least 118.
            if (row.ActualWidth <= 0)
                return;
            editor.MaxWidth = Math.Max(editor.MinWidth, row.ActualWidth - row.ColumnDefinitions[0].ActualWidth);
        }

        /// <summary>
        /// Builds a two-column row: a 138-wide label column, and a star column filled by whatever
        /// CreateGeneratorMeasurementEditor returns for the editor. Combo editors also get their
        /// MaxWidth recomputed each time the row loads or resizes.
        /// </summary>
        private static Grid Box2Row(string label, Control editor)
        {
            var row = new Grid
            {
                Margin = new Thickness(0, 2, 0, 2),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinWidth = 0
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(138) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var labelText = new TextBlock
            {
                Text = Loc.T(label),
                Foreground = new SolidColorBrush(Color.FromRgb(205, 213, 226)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(labelText, 0);

            editor.HorizontalAlignment = HorizontalAlignment.Stretch;
            // A larger MinWidth set by the caller is kept. A combo from Box2Combo starts at 0 and
            // ends at 118.
            editor.MinWidth = Math.Max(editor.MinWidth, 118);
            if (editor is ComboBox)
            {
                // Only combos are capped this way. The handlers capture row and editor, so they
                // run whenever the row raises these events.
                row.Loaded += (_, _) => AdjustBox2ComboRowWidth(row, editor);
                row.SizeChanged += (_, _) => AdjustBox2ComboRowWidth(row, editor);
            }

            // The raw label key, not its localized text, goes to CreateGeneratorMeasurementEditor.
            // The returned element, not the editor itself, is what sits in column 1.
            var measurementEditor = CreateGeneratorMeasurementEditor(label, editor);
            measurementEditor.HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetColumn(measurementEditor, 1);

            row.Children.Add(labelText);
            row.Children.Add(measurementEditor);
            return row;
        }

        /// <summary>
        /// primary switches both background and border to blue shades; otherwise the button uses
        /// the dark grey pair it shares with Box2SmallButton. MinWidth 128 keeps buttons with short
        /// labels from shrinking.
        /// </summary>
        private static Button Box2Button(string content, bool primary = false)
        {
            return new Button
            {
                Content = Loc.T(content),
                Margin = new Thickness(4, 4, 0, 4),
                Padding = new Thickness(12, 7, 12, 7),
                MinWidth = 128,
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = primary ? new SolidColorBrush(Color.FromRgb(49, 124, 220)) : new SolidColorBrush(Color.FromRgb(42, 49, 62)),
                Foreground = Brushes.White,
                BorderBrush = primary ? new SolidColorBrush(Color.FromRgb(85, 155, 245)) : new SolidColorBrush(Color.FromRgb(74, 85, 105))
            };
        }

        /// <summary>
        /// A compact variant with the non-primary colours, a minimum width of 34 and only a left
        /// margin.
        /// </summary>
        private static Button Box2SmallButton(string content)
        {
            return new Button
            {
                Content = Loc.T(content),
                Margin = new Thickness(3, 0, 0, 0),
                Padding = new Thickness(8, 3, 8, 3),
                MinWidth = 34,
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = new SolidColorBrush(Color.FromRgb(42, 49, 62)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(74, 85, 105))
            };
        }

        /// <summary>
        /// Fits the box's Width by Depth into the canvas with a margin, then applies zoom and
        /// centres the result. Example: a 400 by 300 canvas gives 300 × 0.14 = 42 as the margin,
        /// kept between 28 and 70. Usable space is 316 by 216. A 200 by 100
        /// box then gets scale min(1.58, 2.16) = 1.58. At zoom 1 the preview is 316 by 158, at
        /// offset (42, 71).
        /// </summary>
        private static Box2PreviewLayout GetBox2PreviewLayout(Canvas canvas, BoxGenerator2State state)
        {
            // An explicit Width above 1 wins; otherwise the rendered ActualWidth above 1 is used,
            // else MinWidth, and the result is never below 180. A NaN Width, the unset default,
            // falls through to ActualWidth.
            var width = !double.IsNaN(canvas.Width) && canvas.Width > 1.0 ? canvas.Width : 0.0;
            var height = !double.IsNaN(canvas.Height) && canvas.Height > 1.0 ? canvas.Height : 0.0;
            var canvasWidth = Math.Max(180, width > 1.0 ? width : canvas.ActualWidth > 1.0 ? canvas.ActualWidth : canvas.MinWidth);
            var canvasHeight = Math.Max(180, height > 1.0 ? height : canvas.ActualHeight > 1.0 ? canvas.ActualHeight : canvas.MinHeight);
            var margin = Math.Max(28.0, Math.Min(70.0, Math.Min(canvasWidth, canvasHeight) * 0.14));
            var usableWidth = Math.Max(100.0, canvasWidth - margin * 2.0);
            var usableHeight = Math.Max(100.0, canvasHeight - margin * 2.0);
            // Max(1, ...) keeps a zero or negative Width or Depth from dividing by zero. Taking
            // the smaller of the two axis fits keeps the whole footprint inside the usable area at
            // zoom 1.
            var fitScale = Math.Min(usableWidth / Math.Max(1.0, state.Width), usableHeight / Math.Max(1.0, state.Depth));
            // Zoom is clamped to 0.5–3 and applied after fitting, so above 1 the preview can
            // outgrow the canvas. Example: zoom 3 on the 400 by 300 case gives scale 4.74, a 948
            // by 474 preview and offsetX (400 − 948) / 2 = −274.
            var zoom = Math.Max(0.5, Math.Min(3.0, state.PreviewZoom));
            var scale = Math.Max(0.01, fitScale * zoom);
            // The preview size uses the raw Width and Depth, not the Max(1, ...) values used for
            // fitting.
            var previewWidth = state.Width * scale;
            var previewHeight = state.Depth * scale;
            var offsetX = (canvasWidth - previewWidth) / 2.0;
            var offsetY = (canvasHeight - previewHeight) / 2.0;
            // Wall thickness scales with the footprint but is at least 2. Example: Thickness 3 at
            // scale 1.58 gives 4.74, while Thickness 1 gives 1.58 and becomes 2.
            var thickness = Math.Max(2, state.Thickness * scale);
            return new Box2PreviewLayout(offsetX, offsetY, previewWidth, previewHeight, thickness);
        }

        /// <summary>
        /// Brings both divider lists to the requested counts, then writes the resulting list sizes
        /// back, so DividersX and DividersY end up clamped to 0–12. Example: DividersX 15 leaves 12
        /// fractions and sets DividersX to 12.
        /// </summary>
        private static void NormalizeBox2DividerFractions(BoxGenerator2State state)
        {
            NormalizeBox2DividerList(state.DividerXFractions, state.DividersX);
            NormalizeBox2DividerList(state.DividerYFractions, state.DividersY);
            state.DividersX = state.DividerXFractions.Count;
            state.DividersY = state.DividerYFractions.Count;
        }

        private static void NormalizeBox2DividerList(List<double> fractions, int targetCount)
        {
            // Missing dividers are added one at a time, each at the middle of the widest free gap.
            // Surplus ones are dropped from the end of the list as stored, before any sorting.
            targetCount = Math.Max(0, Math.Min(12, targetCount));
            while (fractions.Count < targetCount)
            {
                AddBox2DividerFraction(fractions);
            }
            while (fractions.Count > targetCount)
            {
                fractions.RemoveAt(fractions.Count - 1);
            }
            for (var i = 0; i < fractions.Count; i++)
            {
                // Values are clamped to 0.05–0.95 and sorted before the spacing pass, which needs
                // ascending order.
                fractions[i] = Math.Max(0.05, Math.Min(0.95, fractions[i]));
            }
            fractions.Sort();
            EnforceBox2MinimumDividerSpacing(fractions);
        }

        /// <summary>
        /// Inserts one divider at the midpoint of the widest gap among 0, the existing fractions
        /// and 1, and does nothing once 12 exist. Example: an empty list gets 0.5. [0.5] has two
        /// gaps of 0.5 and takes the first, adding 0.25. [0.25, 0.5] has gaps 0.25, 0.25 and 0.5,
        /// so it adds 0.75.
        /// </summary>
        private static void AddBox2DividerFraction(List<double> fractions)
        {
            if (fractions.Count >= 12)
            {
                return;
            }
            // The gap scan needs ascending order, because each gap is measured from the previous
            // fraction.
            fractions.Sort();
            var start = 0.0;
            var end = 1.0;
            var widest = -1.0;
            var previous = 0.0;
            foreach (var fraction in fractions)
            {
                var length = fraction - previous;
                // The strict comparison keeps the first of several equally wide gaps.
                if (length > widest)
                {
                    widest = length;
                    start = previous;
                    end = fraction;
                }
                previous = fraction;
            }
            // The gap after the last divider is checked separately, because the loop only measures
            // gaps that end at a divider. That gap wins only if it is strictly wider.
            if (1.0 - previous > widest)
            {
                start = previous;
                end = 1.0;
            }
            fractions.Add((start + end) / 2.0);
            fractions.Sort();
            EnforceBox2MinimumDividerSpacing(fractions);
        }

        /// <summary>
        /// Drops the last entry, which is the highest after the sorting done by the other helpers.
        /// An empty list is left alone.
        /// </summary>
        private static void RemoveBox2DividerFraction(List<double> fractions)
        {
            if (fractions.Count > 0)
            {
                fractions.RemoveAt(fractions.Count - 1);
            }
        }

        /// <summary>
        /// Moves one divider to value while keeping it 0.04 clear of its neighbours and inside
        /// 0.05–0.95; an out-of-range index is ignored. Example: neighbours 0.3 and 0.5 give a
        /// range of 0.34–0.46, so a drag to 0.6 lands on 0.46.
        /// </summary>
        private static void MoveBox2DividerFraction(List<double> fractions, int index, double value)
        {
            if (index < 0 || index >= fractions.Count)
            {
                return;
            }
            var min = index == 0 ? 0.05 : fractions[index - 1] + 0.04;
            var max = index == fractions.Count - 1 ? 0.95 : fractions[index + 1] - 0.04;
            // When the neighbours are closer than 0.08, min exceeds max, and both collapse to
            // their midpoint. Example: neighbours 0.3 and 0.35 give min 0.34 and max 0.31, so the
            // divider is placed at 0.325.
            if (min > max)
            {
                max = min = (min + max) / 2.0;
            }
            fractions[index] = Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// Expects an ascending list. A forward pass pushes each fraction at least 0.04 past the
        /// one before it. If that carries the last fraction past 0.95, every fraction shifts down
        /// by the overflow. Example: [0.9, 0.93, 0.95] becomes [0.9, 0.94, 0.98], with overflow
        /// 0.03, then [0.87, 0.91, 0.95].
        /// </summary>
        private static void EnforceBox2MinimumDividerSpacing(List<double> fractions)
        {
            if (fractions.Count == 0)
            {
                return;
            }
            fractions[0] = Math.Max(0.05, fractions[0]);
            for (var i = 1; i < fractions.Count; i++)
            {
                fractions[i] = Math.Max(fractions[i], fractions[i - 1] + 0.04);
            }

            var overflow = fractions[fractions.Count - 1] - 0.95;
            if (overflow > 0.0)
            {
                for (var i = 0; i < fractions.Count; i++)
                {
                    fractions[i] -= overflow;
                }
            }
            // The downward shift can move the first fraction below 0.05, so it is clamped again.
            fractions[0] = Math.Max(0.05, fractions[0]);
        }

        /// <summary>
        /// Keys take the form axis:divider:segment; for example, X:1:2 is segment 2 of X divider 1,
        /// counting from 0. PruneBox2RemovedDividerSegments parses this same format.
        /// </summary>
        private static string Box2DividerSegmentKey(string axis, int dividerIndex, int segmentIndex)
        {
            return $"{axis}:{dividerIndex}:{segmentIndex}";
        }

        private static bool IsBox2DividerSegmentRemoved(BoxGenerator2State state, string axis, int dividerIndex, int segmentIndex)
        {
            return state.RemovedDividerSegments.Contains(Box2DividerSegmentKey(axis, dividerIndex, segmentIndex));
        }

        /// <summary>
        /// Flips a segment between removed and present: when Add reports the key is already there,
        /// it is removed instead.
        /// </summary>
        private static void ToggleBox2DividerSegment(BoxGenerator2State state, string axis, int dividerIndex, int segmentIndex)
        {
            var key = Box2DividerSegmentKey(axis, dividerIndex, segmentIndex);
            if (!state.RemovedDividerSegments.Add(key))
            {
                state.RemovedDividerSegments.Remove(key);
            }
        }

        /// <summary>
        /// Prunes first, so the count leaves out keys for dividers or crossings that no longer
        /// exist.
        /// </summary>
        private static int CountBox2RemovedDividerSegments(BoxGenerator2State state)
        {
            PruneBox2RemovedDividerSegments(state);
            return state.RemovedDividerSegments.Count;
        }

        /// <summary>
        /// Drops keys that are malformed, name an axis other than X or Y, or point outside the
        /// current dividers. An X divider is crossed by the Y dividers, so it has yBands + 1
        /// segments, indexed 0 to yBands; Y dividers likewise use xBands. Example: with two Y
        /// dividers, X:0:2 is kept and X:0:3 is dropped.
        /// </summary>
        private static void PruneBox2RemovedDividerSegments(BoxGenerator2State state)
        {
            var yBands = state.DividerYFractions.Count;
            var xBands = state.DividerXFractions.Count;
            var obsolete = new List<string>();
            foreach (var key in state.RemovedDividerSegments)
            {
                var parts = key.Split(':');
                if (parts.Length != 3 ||
                    !int.TryParse(parts[1], out var dividerIndex) ||
                    !int.TryParse(parts[2], out var segmentIndex))
                {
                    obsolete.Add(key);
                    continue;
                }

                if (parts[0] == "X")
                {
                    if (dividerIndex < 0 || dividerIndex >= state.DividerXFractions.Count || segmentIndex < 0 || segmentIndex > yBands)
                    {
                        obsolete.Add(key);
                    }
                }
                else if (parts[0] == "Y")
                {
                    if (dividerIndex < 0 || dividerIndex >= state.DividerYFractions.Count || segmentIndex < 0 || segmentIndex > xBands)
                    {
                        obsolete.Add(key);
                    }
                }
                else
                {
                    obsolete.Add(key);
                }
            }
            // Removal happens after the loop, because changing the set while enumerating it would
            // throw.
            foreach (var key in obsolete)
            {
                state.RemovedDividerSegments.Remove(key);
            }
        }

        /// <summary>
        /// Returns the cut points along one divider: 0, the crossing dividers of the other axis,
        /// and 1. They are sorted in a new list, so the state's lists are untouched. Segment i runs
        /// from boundaries[i] to boundaries[i + 1]. Example: Y fractions [0.3, 0.6] give [0, 0.3,
        /// 0.6, 1] for an X divider, which makes three segments and matches indices 0–2 in the
        /// pruning.
        /// </summary>
        private static List<double> GetBox2SegmentBoundaries(BoxGenerator2State state, string axis)
        {
            var boundaries = new List<double> { 0.0 };
            if (axis == "X")
            {
                boundaries.AddRange(state.DividerYFractions);
            }
            else
            {
                // Any axis other than X is treated as crossed by the X dividers.
                boundaries.AddRange(state.DividerXFractions);
            }
            boundaries.Add(1.0);
            boundaries.Sort();
            return boundaries;
        }
    }
}
