/*
 * Builds laser-job geometry for a grid of clock faces and hosts the dialog logic behind two tools:
 * the clock generator and the construction-constraint manager. For the generator, every edit,
 * check or resize in the dialog calls RefreshPreview, which validates all inputs through
 * TryReadSettings and redraws the preview. OnGenerate validates again, builds the items with
 * CreateClockGeneratorItems, checks them against the machine area, shifts them into place and adds
 * them under one undo snapshot. The constraint manager keeps its owner window, list, summary and
 * dialog in one context object, and each button handler works on the selected list entry and then
 * calls Refresh.
 */
#pragma warning disable SYSLIB1045

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Mitania.Localization;

namespace Mitania;

public partial class MainWindow
{
    // "HH:MM" on the 24-hour clock, for example "10:08".
    private static bool TryParseClockPreviewTime(string text, out int hour, out int minute)
    {
        // Both outputs are zeroed first, but a failed parse can still leave a parsed yet
        // out-of-range hour or minute in them, so callers should read the values only when the
        // method returns true.
        hour = 0;
        minute = 0;
        // Null becomes empty, and empty yields one part, which fails the two-part check.
        // NumberStyles.Integer allows a sign and padding in each part, so "7:5" parses as 07:05,
        // while "24:00" and "12:60" fail the range checks.
        string[] parts = (text ?? string.Empty).Trim().Split(':');
        return parts.Length == 2
            && int.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out hour) && hour is >= 0 and <= 23
            && int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out minute) && minute is >= 0 and <= 59;
    }

    /// <summary>
    /// One clock per grid cell, with the same parts the preview draws: the outline and holes are
    /// cut, rings and dial are engraved, the mechanism outline is a guide.
    /// </summary>
    private List<WorkspaceItem> CreateClockGeneratorItems(ClockGeneratorSettings settings)
    {
        var items = new List<WorkspaceItem>();
        for (int row = 0; row < settings.Rows; row++)
        {
            for (int col = 0; col < settings.Columns; col++)
            {
                // Cells are laid out row-major with their top-left corners at multiples of size
                // plus gap; with Width 200 and GapX 10, column 2 starts at x 420 and is centred at
                // 520.
                double x = col * (settings.Width + settings.GapX);
                double y = row * (settings.Height + settings.GapY);
                double centerX = x + settings.Width / 2;
                double centerY = y + settings.Height / 2;
                // The copy number is 1-based in row-major order and is added only when there is
                // more than one copy; with 3 columns, row 1 column 2 gets " 6".
                string suffix = settings.Columns * settings.Rows > 1 ? $" {row * settings.Columns + col + 1}" : string.Empty;

                AddClockRing(items, settings, x, y, 0, Loc.T("Orologio - contorno") + suffix);
                // items[^1] is the last item in the list after AddClockRing, and it is switched to
                // a cut with stroke thickness 1.
                items[^1].Operation = OperationKind.Cut;
                items[^1].StrokeThickness = 1;
                AddClockCircle(items, centerX, centerY, settings.CenterHoleDiameter, OperationKind.Cut, Loc.T("Orologio - foro centrale") + suffix);
                if (settings.HangerHole)
                    AddClockCircle(items, centerX, y + settings.HangerInset, settings.HangerHoleDiameter, OperationKind.Cut, Loc.T("Orologio - foro di fissaggio") + suffix);
                if (settings.OuterRing)
                    AddClockRing(items, settings, x, y, settings.OuterRingInset, Loc.T("Orologio - anello esterno") + suffix);
                if (settings.InnerRing)
                    AddClockRing(items, settings, x, y, settings.InnerRingInset, Loc.T("Orologio - anello interno") + suffix);
                // The centre ring is drawn only when it is wider than the axle hole; otherwise it
                // would lie inside or on the hole's cut.
                if (settings.CenterRing && settings.CenterRingDiameter > settings.CenterHoleDiameter)
                    AddClockCircle(items, centerX, centerY, settings.CenterRingDiameter, OperationKind.Engrave, Loc.T("Orologio - anello centrale") + suffix);
                if (settings.MechanismGuide)
                {
                    // The mechanism guide is a rectangle centred on the dial centre;
                    // TryReadSettings has already ensured it is smaller than the face when the
                    // guide is enabled.
                    var mechanism = WorkspaceItem.CreateRectangle(centerX - settings.MechanismWidth / 2, centerY - settings.MechanismHeight / 2, settings.MechanismWidth, settings.MechanismHeight);
                    mechanism.Name = Loc.T("Orologio - ingombro meccanismo") + suffix;
                    mechanism.Operation = OperationKind.Guide;
                    items.Add(mechanism);
                }

                AddClockDialItems(items, settings, x, y, suffix);
                AddClockCustomText(items, settings, x, y, suffix);
            }
        }
        return items;
    }

    private static void AddClockCircle(List<WorkspaceItem> items, double centerX, double centerY, double diameter, OperationKind operation, string name)
    {
        // The ellipse is given by its bounding box, so the corner is offset by the radius; a
        // centre of 100 with diameter 8 gives a box starting at 96.
        var circle = WorkspaceItem.CreateEllipse(centerX - diameter / 2, centerY - diameter / 2, diameter, diameter, true);
        circle.Name = name;
        circle.Operation = operation;
        items.Add(circle);
    }

    /// <summary>
    /// Lists the construction constraints with their state; each button acts on the selected entry.
    /// </summary>
    private void ShowConstructionConstraintManager()
    {
        // The context object holds the owner, list, summary and window, so the button handlers
        // below can reach them after this method has set up the dialog.
        var context = new ConstraintManagerContext { owner = this, list = new System.Windows.Controls.ListBox { MinHeight = 260 }, summary = new TextBlock { Margin = new Thickness(0, 8, 0, 8), TextWrapping = TextWrapping.Wrap } };
        context.window = new Window { Title = Loc.T("Gestione vincoli"), Owner = this, Width = 560, Height = 480, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var buttons = new WrapPanel();
        // Each button label is localized here, so callers pass the untranslated key text.
        void AddButton(string text, RoutedEventHandler handler)
        {
            var button = new Button { Content = Loc.T(text), Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(10, 4, 10, 4) };
            button.Click += handler;
            buttons.Children.Add(button);
        }

        AddButton("Seleziona", context.OnSelectEntry);
        AddButton("Attiva / disattiva", context.OnToggleEntry);
        AddButton("Rimuovi", context.OnRemoveEntry);
        AddButton("Disattiva i vincoli in conflitto", context.OnDisableBroken);
        AddButton("Aggiorna", context.OnRefresh);
        AddButton("Chiudi", context.OnClose);
        // The buttons and summary are docked and added before the list, so the list, as the last
        // child, fills the remaining space under DockPanel's default last-child fill.
        var root = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(context.summary, Dock.Top);
        root.Children.Add(buttons);
        root.Children.Add(context.summary);
        root.Children.Add(context.list);
        context.window.Content = root;
        // A double-click on the list does the same as the Select button.
        context.list.MouseDoubleClick += (_, e) => context.OnSelectEntry(context.list, e);
        // The list is filled before ShowDialog, so the dialog opens with current entries and
        // counts.
        context.Refresh();
        context.window.ShowDialog();
    }

    /// <summary>
    /// Any shape not listed, including values outside the enum, falls back to the circle label.
    /// </summary>
    private static string ClockShapeLabel(ClockFaceShape shape) => shape switch
    {
        ClockFaceShape.Square => Loc.T("Quadrato"),
        ClockFaceShape.RoundedSquare => Loc.T("Quadrato arrotondato"),
        ClockFaceShape.Hexagon => Loc.T("Esagono"),
        ClockFaceShape.Oval => Loc.T("Ovale"),
        _ => Loc.T("Cerchio")
    };

    private sealed partial class ClockGeneratorDialogState
    {
            /// <summary>
            /// Fields are checked in a fixed order and the first failure returns its message with
            /// default settings. Cross-field checks come last because they need every value already
            /// parsed.
            /// </summary>
            internal bool TryReadSettings(out ClockGeneratorSettings settings,out string error){settings=default;error=null;
                                                                                       if(!TryParsePositive(widthBox.Text,out var width)){error="La dimensione principale deve essere maggiore di zero.";return false;}
                        // An unselected combo index of -1 is clamped to 0. For square, rounded
                        // square and hexagon the height text is still parsed and must be positive,
                        // but height is then forced to equal width; only Oval keeps a separate
                        // height.
                        var inputShape=(ClockFaceShape)Math.Clamp(shapeCombo.SelectedIndex,0,4);var height=width;if(inputShape is ClockFaceShape.Oval or ClockFaceShape.Square or ClockFaceShape.RoundedSquare or ClockFaceShape.Hexagon){if(!TryParsePositive(heightBox.Text,out height)){error="L'altezza deve essere maggiore di zero.";return false;}if(inputShape is ClockFaceShape.Square or ClockFaceShape.RoundedSquare or ClockFaceShape.Hexagon)height=width;}
                        // The corner radius is capped at half the shorter side; a 100 × 100 face
                        // with radius 80 keeps 50.
                        var outerRadiusInput=0d;if(inputShape==ClockFaceShape.RoundedSquare){if(!TryParseNonNegative(radiusBox.Text,out outerRadiusInput)){error="Il raggio degli angoli non è valido.";return false;}outerRadiusInput=Math.Min(outerRadiusInput,Math.Min(width,height)/2d);}
                        // The hole must stay below the shorter side times 0.4.
                        if(!TryParsePositive(centerHoleBox.Text,out var centerHole)||centerHole>=Math.Min(width,height)*0.4){error="Il foro centrale non è valido o è troppo grande.";return false;}
                        // The marker inset must stay inside the face radius; on a 100 mm face, an
                        // inset of 50 or more is rejected.
                        if(!TryParsePositive(markerInsetBox.Text,out var markerInset)||markerInset>=Math.Min(width,height)/2d){error="La distanza dei riferimenti dal bordo è troppo grande.";return false;}
                        if(!TryParsePositive(hourLengthBox.Text,out var hourLength)||!TryParsePositive(minuteLengthBox.Text,out var minuteLength)){error="Le lunghezze delle tacche devono essere positive.";return false;}
                        if(!TryParsePositive(markerThicknessBox.Text,out var markerThickness)){error="Lo spessore dei riferimenti deve essere positivo.";return false;}
                        if(!TryParsePositive(numberHeightBox.Text,out var numberHeight)){error="L'altezza dei numeri deve essere positiva.";return false;}
                        if(!TryParseNonNegative(outerRingInsetBox.Text,out var outerInset)||!TryParseNonNegative(innerRingInsetBox.Text,out var innerInset)){error="Gli offset degli anelli non sono validi.";return false;}
                        if(!TryParsePositive(centerRingDiameterBox.Text,out var centerRingDiameter)){error="Il diametro dell'anello centrale deve essere positivo.";return false;}
                        if(!TryParsePositive(hangerDiameterBox.Text,out var hangerDiameter)||!TryParsePositive(hangerInsetBox.Text,out var hangerInset)){error="I parametri del foro di fissaggio non sono validi.";return false;}
                        if(!TryParsePositive(mechanismWidthBox.Text,out var mechanismWidth)||!TryParsePositive(mechanismHeightBox.Text,out var mechanismHeight)){error="Le dimensioni del meccanismo devono essere positive.";return false;}
                        if(!TryParsePositive(labelHeightBox.Text,out var labelHeight)){error="L'altezza dei testi personalizzati deve essere positiva.";return false;}
                        // The third argument looks like a lower bound, so a column or row count
                        // below 1 fails here.
                        if(!TryEvaluateIntegerInput(columnsBox.Text,out var columns,1)||!TryEvaluateIntegerInput(rowsBox.Text,out var rows,1)){error="Righe e colonne devono essere numeri interi positivi.";return false;}
                        if(!TryParseNonNegative(gapXBox.Text,out var gapX)||!TryParseNonNegative(gapYBox.Text,out var gapY)){error="Le distanze tra copie non possono essere negative.";return false;}
                        if(!TryParseClockPreviewTime(previewTimeBox.Text,out var previewHour,out var previewMinute)){error="L'ora anteprima deve essere nel formato HH:MM.";return false;}
                        // The markers must end at least 2 mm outside the axle hole. On a 200 mm
                        // face with an 8 mm hole the limit is 100 - 4 - 2 = 94, so an inset of 6
                        // with 12 mm ticks (18) passes.
                        var outerRadius=Math.Min(width,height)/2d;if(markerInset+Math.Max(hourLength,minuteLength)>=outerRadius-centerHole/2d-2d){error="Tacche troppo lunghe o troppo interne per le dimensioni del quadrante.";return false;}
                        // The hanger hole's far edge, measured from the top, must stay above the
                        // vertical centre; with height 200, inset 90 plus radius 10 reaches 100
                        // and is rejected.
                        if(hangerHoleCheck.IsChecked==true&&hangerInset+hangerDiameter/2d>=height/2d){error="Il foro per appendere è troppo distante dal bordo.";return false;}
                        if(mechanismGuideCheck.IsChecked==true&&(mechanismWidth>=width||mechanismHeight>=height)){error="La guida del meccanismo deve essere più piccola del quadrante.";return false;}
                        // The font falls back to "Segoe UI" when nothing is selected, and the dial
                        // style index is clamped to 0–5 in the same way as the shape index.
                        settings=new(inputShape,width,height,outerRadiusInput,centerHole,(ClockDialStyle)Math.Clamp(dialCombo.SelectedIndex,0,5),minuteTicksCheck.IsChecked==true,markerInset,hourLength,minuteLength,markerThickness,numberHeight,fontCombo.SelectedItem?.ToString()??"Segoe UI",boldNumbersCheck.IsChecked==true,radialNumbersCheck.IsChecked==true,outerRingCheck.IsChecked==true,outerInset,innerRingCheck.IsChecked==true,innerInset,centerRingCheck.IsChecked==true,centerRingDiameter,hangerHoleCheck.IsChecked==true,hangerDiameter,hangerInset,mechanismGuideCheck.IsChecked==true,mechanismWidth,mechanismHeight,upperTextBox.Text??string.Empty,lowerTextBox.Text??string.Empty,labelHeight,showHandsCheck.IsChecked==true,previewHour,previewMinute,columns,rows,gapX,gapY);
                        return true;}
            /// <summary>
            /// The height row is shown only for Oval, matching TryReadSettings, which keeps a
            /// separate height only for that shape. Number options are enabled for dial indices
            /// 2–5, and minute ticks are disabled for index 1.
            /// </summary>
            internal void UpdateControlStates(){var shape=(ClockFaceShape)Math.Clamp(shapeCombo.SelectedIndex,0,4);heightRow.Visibility=shape==ClockFaceShape.Oval?Visibility.Visible:Visibility.Collapsed;radiusRow.Visibility=shape==ClockFaceShape.RoundedSquare?Visibility.Visible:Visibility.Collapsed;var numbersEnabled=dialCombo.SelectedIndex is 2 or 3 or 4 or 5;numberHeightBox.IsEnabled=numbersEnabled;fontCombo.IsEnabled=numbersEnabled;boldNumbersCheck.IsEnabled=numbersEnabled;radialNumbersCheck.IsEnabled=numbersEnabled;minuteTicksCheck.IsEnabled=dialCombo.SelectedIndex!=1;}
            internal void RefreshPreview(){
                                      UpdateControlStates();
                        // When validation fails, the preview shows the error, the info line is
                        // cleared and Generate is disabled, so an invalid set of settings cannot
                        // be generated.
                        if(!TryReadSettings(out var settings,out var error)){validationText.Text=error??Loc.K("Validation.InvalidParameters");DrawClockPreviewError(previewCanvas,validationText.Text);previewInfo.Text=string.Empty;generateButton.IsEnabled=false;return;}
                        // The total footprint counts gaps only between copies: 3 columns of 200
                        // with a gap of 10 span 620. The area counts as a fit with a 10 mm
                        // allowance, the same margin OnGenerate uses.
                        validationText.Text=string.Empty;generateButton.IsEnabled=true;owner.DrawClockGeneratorPreview(previewCanvas,settings);var totalWidth=settings.Columns*settings.Width+Math.Max(0,settings.Columns-1)*settings.GapX;var totalHeight=settings.Rows*settings.Height+Math.Max(0,settings.Rows-1)*settings.GapY;var(machineWidth,machineHeight)=owner.GetConfiguredMachineArea();var fits=totalWidth<=machineWidth-10d&&totalHeight<=machineHeight-10d;previewInfo.Text=Loc.F("Dynamic.145",$"{settings.Columns} × {settings.Rows} · {ClockShapeLabel(settings.Shape)} {Fmt(settings.Width)} × {Fmt(settings.Height)} mm · foro asse {Fmt(settings.CenterHoleDiameter)} mm · area macchina: {(fits?"OK":"NON ENTRA")} ({Fmt(machineWidth)} × {Fmt(machineHeight)} mm).");
}
            /// <summary>
            /// Before the first layout ActualWidth is 0, so the requested Width is used instead.
            /// Below 820 the controls and preview stack in one column with a 360 px preview row;
            /// otherwise the controls get a fixed 400 px column and the preview takes the rest.
            /// </summary>
            internal void ApplyResponsiveLayout(){if((dialog.ActualWidth>0?dialog.ActualWidth:dialog.Width)<820){body.ColumnDefinitions[0].Width=new GridLength(1,GridUnitType.Star);body.ColumnDefinitions[1].Width=new GridLength(0);body.RowDefinitions[0].Height=new GridLength(1,GridUnitType.Auto);body.RowDefinitions[1].Height=new GridLength(360);Grid.SetColumn(controlsScroll,0);Grid.SetRow(controlsScroll,0);Grid.SetColumn(previewBorder,0);Grid.SetRow(previewBorder,1);controlsScroll.Margin=new Thickness(0,0,0,12);}else{body.ColumnDefinitions[0].Width=new GridLength(400);body.ColumnDefinitions[1].Width=new GridLength(1,GridUnitType.Star);body.RowDefinitions[0].Height=new GridLength(1,GridUnitType.Star);body.RowDefinitions[1].Height=new GridLength(0);Grid.SetColumn(controlsScroll,0);Grid.SetRow(controlsScroll,0);Grid.SetColumn(previewBorder,1);Grid.SetRow(previewBorder,0);controlsScroll.Margin=new Thickness(0,0,8,0);}}
            /// <summary>
            /// These input and size events all lead to a full revalidation and redraw of the
            /// preview.
            /// </summary>
            internal void OnTextChanged(object sender,System.Windows.Controls.TextChangedEventArgs e) =>RefreshPreview();

            internal void OnSelectionChanged(object sender,System.Windows.Controls.SelectionChangedEventArgs e) =>RefreshPreview();

            internal void OnChecked(object sender,RoutedEventArgs e) =>RefreshPreview();

            internal void OnUnchecked(object sender,RoutedEventArgs e) =>RefreshPreview();

            internal void OnPreviewSizeChanged(object sender,System.Windows.SizeChangedEventArgs e) =>RefreshPreview();

            internal void OnDialogSizeChanged(object sender,System.Windows.SizeChangedEventArgs e) {
                // The layout is switched first, so the preview is redrawn for the new arrangement.
                ApplyResponsiveLayout();RefreshPreview();
            }

            internal void OnCancel(object sender,RoutedEventArgs e) =>dialog.DialogResult=false;
            internal void OnGenerate(object sender,RoutedEventArgs e) {
                                                                                                    // Settings are read again on Generate rather than
                                                                                                    // reused from the last preview, so the current
                                                                                                    // contents of the boxes are what get built.
                                                                                                    if(!TryReadSettings(out var settings,out var error)){LocalizedMessageBox.Show(error??"Controlla i parametri dell'orologio.","Generatore di orologi",MessageBoxButton.OK,MessageBoxImage.Warning);return;}
                    var items=owner.CreateClockGeneratorItems(settings);if(items.Count==0){LocalizedMessageBox.Show("Il generatore non ha prodotto elementi validi.","Generatore di orologi",MessageBoxButton.OK,MessageBoxImage.Warning);return;}
                    // The fit is checked on the actual item bounds, not on the grid arithmetic
                    // used by the preview, again with a 10 mm allowance.
                    var bounds=owner.GetGeneratedItemsBounds(items);var(machineWidth,machineHeight)=owner.GetConfiguredMachineArea();if(bounds.Width>machineWidth-10d||bounds.Height>machineHeight-10d){LocalizedMessageBox.Show(Loc.F("Dynamic.146",$"L'orologio non entra nell'area macchina configurata.\n\nIngombro: {Fmt(bounds.Width)} × {Fmt(bounds.Height)} mm\nArea macchina: {Fmt(machineWidth)} × {Fmt(machineHeight)} mm"),"Generatore di orologi",MessageBoxButton.OK,MessageBoxImage.Warning);return;}
                    // With centring, the bounds' top-left corner moves to half the free space, but
                    // never closer than 5 mm to the origin; on a 400 mm machine, 200 mm bounds go
                    // to x 100. Without centring, that corner goes to (5, 5).
                    if(centerCheck.IsChecked==true){var dx=Math.Max(5d,(machineWidth-bounds.Width)/2d);var dy=Math.Max(5d,(machineHeight-bounds.Height)/2d);ShiftGeneratedItems(items,dx-bounds.Left,dy-bounds.Top);}else ShiftGeneratedItems(items,5d-bounds.Left,5d-bounds.Top);
                    // One undo snapshot is taken before the items are added, so the whole
                    // generated set can be undone in one step. Setting DialogResult closes the
                    // dialog.
                    owner.SaveStateForUndo("ClockGenerator_Click");foreach(var item in items)owner.AddWorkspaceItem(item,true,true);owner.SelectItem(items[0]);dialog.DialogResult=true;owner.UpdateStatus(Loc.F("FinalDynamic.086",$"Orologio generato: {ClockShapeLabel(settings.Shape)} {Fmt(settings.Width)} × {Fmt(settings.Height)} mm."));}
            internal void OnLoaded(object sender,RoutedEventArgs e) {
                ApplyResponsiveLayout();RefreshPreview();
            }
        }
        private sealed class ConstraintManagerContext                                                     {public MainWindow owner;public System.Windows.Controls.ListBox list;public TextBlock summary;public Window window;
            /// <summary>
            /// ItemsSource is cleared before it is reassigned, which makes the list rebuild even if
            /// the same collection is returned. Conflicts count only enabled entries that have an
            /// issue, and the summary turns green at zero conflicts and red otherwise.
            /// </summary>
            internal void Refresh(){var entries=owner.AnalyzeConstructionConstraintSystem(true);list.ItemsSource=null;list.ItemsSource=entries;var active=entries.Count(entry=>entry.Constraint.IsEnabled);var broken=entries.Count(entry=>entry.HasIssue&&entry.Constraint.IsEnabled);summary.Text=Loc.F("Dynamic.080",$"Vincoli: {entries.Count} · attivi: {active} · conflitti: {broken} · stato: {(broken==0?"coerente":"sovradeterminato / non soddisfatto")}");summary.Foreground=broken==0?new SolidColorBrush(System.Windows.Media.Color.FromRgb(134,239,172)):new SolidColorBrush(System.Windows.Media.Color.FromRgb(248,113,113));owner.RefreshSelectionVisuals();}
            internal void OnSelectEntry(object sender,RoutedEventArgs e) {
                          // Nothing happens when no entry is selected.
                          if(list.SelectedItem is ConstructionConstraintManagerEntry entry){owner.SelectItem(entry.Item);owner.RefreshSelectionVisuals();owner.UpdateInspector();}}
            /// <summary>
            /// The undo snapshot comes before the flip. Geometric and then parametric constraints
            /// are reapplied before Refresh, so the list reflects the new state.
            /// </summary>
            internal void OnToggleEntry(object sender,RoutedEventArgs e){if(list.SelectedItem is not ConstructionConstraintManagerEntry entry)return;owner.SaveStateForUndo(nameof(ShowConstructionConstraintManager));entry.Constraint.IsEnabled=!entry.Constraint.IsEnabled;owner.ApplyAllPermanentConstructionGeometricConstraints(false);owner.ApplyAllPermanentConstructionParametricConstraints(true);Refresh();}
            internal void OnRemoveEntry(object sender,RoutedEventArgs e) {
                                                                                var entry=list.SelectedItem as ConstructionConstraintManagerEntry;if(entry==null)return;owner.SaveStateForUndo(nameof(ShowConstructionConstraintManager));
            // Besides removing the constraint from its item, the method drops its id from all four
            // issue collections so that no stale conflict remains for it; the workspace redraw is
            // queued afterwards.
            entry.Item.ConstructionGeometricConstraints.Remove(entry.Constraint);owner._brokenConstructionGeometricConstraintIds.Remove(entry.Constraint.Id);owner._brokenConstructionParametricConstraintIds.Remove(entry.Constraint.Id);owner._constructionRelationalConstraintIssueById.Remove(entry.Constraint.Id);owner._constructionConstraintIssueById.Remove(entry.Constraint.Id);Refresh();owner.QueueSkiaWorkspaceRenderRefresh();}
            /// <summary>
            /// The analysis is run again here rather than read from the list, and when there are no
            /// enabled conflicts it returns without taking an undo snapshot.
            /// </summary>
            internal void OnDisableBroken(object sender,RoutedEventArgs e){var broken=owner.AnalyzeConstructionConstraintSystem(true).Where(entry=>entry.HasIssue&&entry.Constraint.IsEnabled).ToList();if(broken.Count==0)return;owner.SaveStateForUndo(nameof(ShowConstructionConstraintManager));foreach(var entry in broken)entry.Constraint.IsEnabled=false;owner.ApplyAllPermanentConstructionGeometricConstraints(false);owner.ApplyAllPermanentConstructionParametricConstraints(true);Refresh();}
            internal void OnClose(object sender,RoutedEventArgs e) =>window.Close();

            internal void OnRefresh(object sender,RoutedEventArgs e) =>Refresh();
        }
}
#pragma warning restore SYSLIB1045
