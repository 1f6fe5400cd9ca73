/*
 * Builds the three modal generator dialogs for boxes, jigsaw puzzles and tags, plus the small
 * control factories they share. Each dialog keeps its controls in local variables and wires their
 * change events to a local refresh function. That function validates the inputs and updates a
 * summary line, a preview canvas or the enabled state of the create button. The create button
 * reads the inputs again and turns them into workspace items through the generator helpers. It
 * then moves the group to the machine centre or near the origin, saves an undo state, adds and
 * selects the items, and closes the dialog with a true result. The puzzle and tag dialogs switch
 * between a side-by-side and a stacked layout below 820 pixels of width.
 */
using msDrawing = System.Drawing;
using MessageBox = Mitania.Localization.LocalizedMessageBox;
#nullable disable
using Microsoft.Win32;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using FileDialogCustomPlace = Microsoft.Win32.FileDialogCustomPlace;
using ListBox = System.Windows.Controls.ListBox;
using CheckBox = System.Windows.Controls.CheckBox;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Mitania.Localization;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Label and editor pairs side by side, each pair in its own column with the label above.
        /// Children keep the argument order, so a single pair has the label at 0 and the editor at 1.
        /// </summary>
        private static Grid CreateDialogFieldRow(params object[] labelsAndEditors)
        {
            // Two auto-height rows. Every label stays in row 0, because its row is never set, and
            // every editor goes to row 1, so all labels share one line and all editors the next.
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Steps over label and editor pairs. The index + 1 bound drops a trailing unpaired
            // argument, so ("A", boxA, "B") yields a single column. Each pair adds one star
            // column, so three pairs split the width into equal thirds.
            for (int index = 0; index + 1 < labelsAndEditors.Length; index += 2)
            {
                int column = index / 2;
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // The casts mean each even argument must be a string and each odd one a
                // FrameworkElement; any other type throws an InvalidCastException while the row is
                // being built.
                var label = new TextBlock { Text = (string)labelsAndEditors[index], Margin = new Thickness(0, 0, 8, 4) };
                var editor = (FrameworkElement)labelsAndEditors[index + 1];
                // This replaces any margin the editor already had, such as the bottom 8 that
                // CreateDialogComboBox gives its combos, with a right gap of 8 between columns.
                editor.Margin = new Thickness(0, 0, 8, 0);
                Grid.SetColumn(label, column);
                Grid.SetColumn(editor, column);
                Grid.SetRow(editor, 1);
                // Label before editor for every pair. The puzzle dialog reads the first editor
                // back as Children[1], so this order must not change.
                grid.Children.Add(label);
                grid.Children.Add(editor);
            }
            return grid;
        }

        // The generator dialogs' text box. Column is the grid column it starts in; callers that
        // place it in a grid may still set their own.
        private static TextBox CreateDialogTextBox(string text, int column = 0)
        {
            // Fixed 30-pixel height with vertically centred content; multi-line callers such as
            // the tag text box raise Height afterwards.
            var textBox = new TextBox { Text = text, Height = 30, Padding = new Thickness(6, 3, 6, 3), VerticalContentAlignment = VerticalAlignment.Center };
            Grid.SetColumn(textBox, column);
            return textBox;
        }

        // The text comes already localized. The primary button is the dialog's default button.
        private static Button CreateDialogButton(string text, bool primary = false) => new Button
        {
            Content = text,
            MinWidth = 86,
            Height = 30,
            Padding = new Thickness(12, 4, 12, 4),
            IsDefault = primary,
            FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal
        };

        /// <summary>
        /// Fills a combo from plain strings and selects the requested index. The InputComboBox
        /// style is looked up with TryFindResource, so a missing resource leaves the default style
        /// instead of throwing.
        /// </summary>
        private ComboBox CreateDialogComboBox(IEnumerable<string> items, int selectedIndex = 0)
        {
            var combo = new ComboBox { Height = 30, Margin = new Thickness(0, 0, 0, 8), Style = TryFindResource("InputComboBox") as Style };
            foreach (string item in items)
                combo.Items.Add(item);
            // Clamping keeps the index in range: with three items, 5 becomes 2. With no items both
            // bounds are -1, so nothing is selected, which is how the font combo starts.
            combo.SelectedIndex = Math.Clamp(selectedIndex, -1, combo.Items.Count - 1);
            return combo;
        }

        // The installed families by display name, sorted, as plain strings.
        private ComboBox CreateSystemFontComboBox()
        {
            // Created empty, so the names below are the only items and are plain strings, which
            // PickSystemFontFamilyName later reads back with OfType<string>.
            var combo = CreateDialogComboBox(Array.Empty<string>());
            // Blank display names are dropped, names that differ only in case appear once, and the
            // rest are sorted with the same current-culture, case-insensitive comparer.
            foreach (string name in Fonts.SystemFontFamilies.Select(GetDisplayFontFamilyName).Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase))
                combo.Items.Add(name);
            return combo;
        }

        // The first candidate the combo lists, else its first entry, else the first candidate.
        private static string PickSystemFontFamilyName(ComboBox fontCombo, params string[] candidates)
        {
            // Only string items are considered; the system font combo holds nothing else.
            var names = fontCombo.Items.OfType<string>().ToList();
            // Candidates are tried in the order given, and the combo's own spelling is returned,
            // so a request for "arial" yields the listed "Arial". That matters because
            // SelectedItem compares items by string equality, which is case-sensitive. The last
            // fallback returns the first candidate even though the combo does not list it.
            return candidates.Select(candidate => names.FirstOrDefault(name => string.Equals(name, candidate, StringComparison.CurrentCultureIgnoreCase))).FirstOrDefault(name => name != null)
                ?? names.FirstOrDefault()
                ?? candidates[0];
        }

        // Accepts the same expressions as the other numeric inputs; the result must lie in [min, max].
        private static bool TryEvaluateDouble(string? text, out double value, double min, double max) =>
            TryEvaluateNumericInput(text, out value) && double.IsFinite(value) && value >= min && value <= max;

        /// <summary>
        /// Opens the modal box dialog. Its controls are locals shared by two closures.
        /// UpdateCreateState checks the texts on every edit and shows a one-line summary. The
        /// create button's handler parses again, converts inner sizes to outer ones, validates,
        /// builds the panels and places them on the workspace.
        /// </summary>
        private void BoxGenerator_Click(object sender, RoutedEventArgs e)
        {
            // Fixed width with no resizing and SizeToContent.Height, so the window grows to fit
            // however many rows the stack holds.
            Window dialog = new Window
            {
                Title = Loc.T("Genera Scatola"),
                Owner = this,
                Width = 470,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Icon = this.Icon,
                Background = Brushes.White,
                UseLayoutRounding = true
            };

            System.Windows.Controls.StackPanel root = new System.Windows.Controls.StackPanel
            {
                Margin = new Thickness(24)
            };

            // The heading carries the product version. Invariant keeps its number formatting
            // independent of the user's culture.
            System.Windows.Controls.TextBlock title = new System.Windows.Controls.TextBlock
            {
                Text = FormattableString.Invariant($"{Loc.T("GENERATORE SCATOLA")} V{GetCurrentProductVersion()}"),
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(ColorFromHex("#f37021")),
                Margin = new Thickness(0, 0, 0, 18)
            };

            Grid typeRow = new Grid
            {
                Margin = new Thickness(0, 0, 0, 14)
            };

            // The first column is star-sized but capped at 165 pixels, so the box-type combo stays
            // narrow and the size-mode combo takes the remaining width.
            typeRow.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
                MaxWidth = 165
            });

            typeRow.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });

            System.Windows.Controls.ComboBox typeCombo = new System.Windows.Controls.ComboBox
            {
                Height = 36,
                Margin = new Thickness(0, 0, 6, 0)
            };
            typeCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = Loc.T("Chiusa") });
            typeCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = Loc.T("Aperta") });
            // Index 0 is a closed box and index 1 an open one. Both handlers test SelectedIndex ==
            // 1, so the item order is part of the logic.
            typeCombo.SelectedIndex = 0;

            System.Windows.Controls.ComboBox sizeModeCombo = new System.Windows.Controls.ComboBox
            {
                Height = 36,
                Margin = new Thickness(6, 0, 0, 0)
            };
            sizeModeCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = Loc.T("Misure esterne") });
            sizeModeCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = Loc.T("Misure interne") });
            // Index 1 means the entered sizes are inner sizes; the create handler reads this to
            // add the panel thickness before generating.
            sizeModeCombo.SelectedIndex = 0;

            Grid.SetColumn(sizeModeCombo, 1);

            typeRow.Children.Add(typeCombo);
            typeRow.Children.Add(sizeModeCombo);

            System.Windows.Controls.TextBox widthBox = CreateDialogTextBox("160");
            System.Windows.Controls.TextBox depthBox = CreateDialogTextBox("120");
            System.Windows.Controls.TextBox heightBox = CreateDialogTextBox("60");
            System.Windows.Controls.TextBox thicknessBox = CreateDialogTextBox("6");
            System.Windows.Controls.TextBox gapBox = CreateDialogTextBox("1.5");
            // Serves both as a heading and as the live status line; UpdateCreateState overwrites
            // its text with either the summary or the error message.
            System.Windows.Controls.TextBlock validationText = new System.Windows.Controls.TextBlock
            {
                Text = Loc.T("Dimensioni"),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 2, 0, 4),
                TextWrapping = TextWrapping.Wrap
            };
            // A resource reference rather than a fixed brush, so the colour follows later changes
            // to the StressColorBrush resource.
            validationText.SetResourceReference(TextBlock.ForegroundProperty, "StressColorBrush");

            // --- Piece & Tolerance Row (Joint Type, Kerf, Joint Tolerance) ---
            Grid jointRow = new Grid
            {
                Margin = new Thickness(0, 6, 0, 14)
            };
            // Two equal star columns for the fields, with a fixed 14-pixel spacer column between
            // them.
            jointRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            jointRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            jointRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            System.Windows.Controls.TextBlock jointTypeLabel = new System.Windows.Controls.TextBlock
            {
                Text = Loc.T("Tipo di incastro"),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6)
            };
            Grid.SetRow(jointTypeLabel, 0);
            Grid.SetColumn(jointTypeLabel, 0);

            System.Windows.Controls.ComboBox jointCombo = new System.Windows.Controls.ComboBox
            {
                Margin = new Thickness(0, 0, 0, 14),
                Height = 28
            };
            Grid.SetRow(jointCombo, 1);
            Grid.SetColumn(jointCombo, 0);
            // Index 0 is the finger joint. Any other choice makes the joint fit 0 and tells the
            // generator to build the panels without finger joints.
            jointCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = Loc.T("Finger joint (linguette)") });
            jointCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = Loc.T("Fori a farfalla") });
            jointCombo.SelectedIndex = 0;

            System.Windows.Controls.TextBlock kerfLabel = new System.Windows.Controls.TextBlock
            {
                Text = Loc.T("Kerf laser (mm)"),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6)
            };
            Grid.SetRow(kerfLabel, 0);
            Grid.SetColumn(kerfLabel, 2);

            // Starts in the right-hand field column; the calls below also set its row and set the
            // same column again.
            System.Windows.Controls.TextBox kerfBox = CreateDialogTextBox("0.1", 2);
            Grid.SetRow(kerfBox, 1);
            Grid.SetColumn(kerfBox, 2);

            System.Windows.Controls.TextBlock toleranceLabel = new System.Windows.Controls.TextBlock
            {
                Text = Loc.T("Tolleranza Incastro (mm)"),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6)
            };
            Grid.SetRow(toleranceLabel, 2);
            Grid.SetColumn(toleranceLabel, 0);

            // The column passed here is replaced just below, so the tolerance box ends up in the
            // left column under its label.
            System.Windows.Controls.TextBox toleranceBox = CreateDialogTextBox("0.1", 2);
            Grid.SetRow(toleranceBox, 3);
            Grid.SetColumn(toleranceBox, 0);

            jointRow.Children.Add(jointTypeLabel);
            jointRow.Children.Add(jointCombo);
            jointRow.Children.Add(kerfLabel);
            jointRow.Children.Add(kerfBox);
            jointRow.Children.Add(toleranceLabel);
            jointRow.Children.Add(toleranceBox);
            // ----------------------------------------------------

            System.Windows.Controls.CheckBox centerCheck = new System.Windows.Controls.CheckBox
            {
                Content = Loc.T("Centra sul foglio"),
                IsChecked = Properties.Settings.Default.CenterShapeOnLoad,
                Margin = new Thickness(0, 2, 0, 8)
            };

            // Disabled until UpdateCreateState finds every field valid; that function runs once
            // just before the dialog is shown.
            System.Windows.Controls.Button createButton = new System.Windows.Controls.Button
            {
                Content = Loc.T("Genera scatola"),
                Width = 140,
                Height = 34,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0),
                IsEnabled = false
            };

            // Runs on every text edit and on joint or box-type changes. It parses the seven
            // numeric fields with the same rules as the create button. On the first failure it
            // disables the button and shows the error text. Otherwise it enables the button and
            // prints the size with the joint fit.
            void UpdateCreateState()
            {
                // Width, depth, height and thickness must be positive, and gap and kerf
                // non-negative; only the joint tolerance may carry a sign. The || chain stops at
                // the first field that fails.
                if (!TryParsePositive(widthBox.Text, out double width) ||
                    !TryParsePositive(depthBox.Text, out double depth) ||
                    !TryParsePositive(heightBox.Text, out double height) ||
                    !TryParsePositive(thicknessBox.Text, out double thickness) ||
                    !TryParseNonNegative(gapBox.Text, out double gap) ||
                    !TryParseNonNegative(kerfBox.Text, out double boxKerf) ||
                    !TryParseSignedJointTolerance(toleranceBox.Text, out double boxTolerance))
                {
                    createButton.IsEnabled = false;
                    validationText.Text = Loc.T("Controlla le misure della scatola. La tolleranza incastro può essere negativa, ma il resto deve restare sensato.");
                    return;
                }

                bool openBox = typeCombo.SelectedIndex == 1;
                bool fingerJointEnabled = jointCombo.SelectedIndex == 0;
                // The fit shown is the same value the create handler passes to the generator. With
                // the second joint type it is 0 whatever the kerf and tolerance say.
                double effectiveTab = fingerJointEnabled
                    ? GetEffectiveJointFitFromKerfAndTolerance(boxKerf, boxTolerance)
                    : 0;

                createButton.IsEnabled = true;
                validationText.Text = openBox
                    ? FormattableString.Invariant($"Aperta: esterno {Fmt(width)} × {Fmt(depth)} × {Fmt(height)} mm, tolleranza {Fmt(effectiveTab)} mm.")
                    : FormattableString.Invariant($"Chiusa: esterno {Fmt(width)} × {Fmt(depth)} × {Fmt(height)} mm, tolleranza {Fmt(effectiveTab)} mm.");
            }

            // One delegate instance serves all seven text boxes.
            System.Windows.Controls.TextChangedEventHandler updateOnTextChanged = (s, e) => UpdateCreateState();

            widthBox.TextChanged += updateOnTextChanged;
            depthBox.TextChanged += updateOnTextChanged;
            heightBox.TextChanged += updateOnTextChanged;
            thicknessBox.TextChanged += updateOnTextChanged;
            gapBox.TextChanged += updateOnTextChanged;
            kerfBox.TextChanged += updateOnTextChanged;
            toleranceBox.TextChanged += updateOnTextChanged;
            jointCombo.SelectionChanged += (s, e) => UpdateCreateState();
            typeCombo.SelectionChanged += (s, e) => UpdateCreateState();
            // Re-parses every field at click time, so it works on the exact texts present now.
            // Invalid input raises a warning box here instead of a status line.
            createButton.Click += (s, e) =>
            {
                if (!TryParsePositive(widthBox.Text, out double width) ||
                    !TryParsePositive(depthBox.Text, out double depth) ||
                    !TryParsePositive(heightBox.Text, out double height) ||
                    !TryParsePositive(thicknessBox.Text, out double thickness) ||
                    !TryParseNonNegative(gapBox.Text, out double gapMm) ||
                    !TryParseNonNegative(kerfBox.Text, out double kerf) ||
                    !TryParseSignedJointTolerance(toleranceBox.Text, out double jointTolerance))
                {
                    MessageBox.Show(
                        "Controlla le misure della scatola. La tolleranza incastro può essere negativa, ma il resto deve restare sensato.",
                        "Genera Scatola V2",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                bool openBox = typeCombo.SelectedIndex == 1;
                bool innerMode = sizeModeCombo.SelectedIndex == 1;
                bool fingerJointEnabled = jointCombo.SelectedIndex == 0;
                double generatorTab = fingerJointEnabled
                    ? GetEffectiveJointFitFromKerfAndTolerance(kerf, jointTolerance)
                    : 0;

                // In inner mode the thickness is added on both sides. Example: inner 160 × 120 ×
                // 60 with 6 mm stock gives 172 × 132. The height becomes 72 for a closed box (two
                // thicknesses) or 66 for an open one (one thickness).
                double renderWidth = innerMode ? (width + (thickness * 2)) : width;
                double renderDepth = innerMode ? (depth + (thickness * 2)) : depth;
                double renderHeight = innerMode ? (openBox ? (height + thickness) : (height + (thickness * 2))) : height;

                // Geometric checks on the final outer sizes. A non-blank result is the message to
                // show and stops generation.
                string validation = ValidateBoxGeneratorV2(
                    renderWidth,
                    renderDepth,
                    renderHeight,
                    thickness,
                    gapMm,
                    generatorTab,
                    openBox,
                    fingerJointEnabled);

                if (!string.IsNullOrWhiteSpace(validation))
                {
                    MessageBox.Show(
                        validation,
                        "Genera Scatola V2",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                // Builds the flat panels in the generator's own coordinates; they are moved onto
                // the sheet only once their joint bounds are known.
                List<WorkspaceItem> generatedItems = CreateBoxGenerator2BaseItems(
                    renderWidth,
                    renderDepth,
                    renderHeight,
                    thickness,
                    gapMm,
                    openBox,
                    fingerJointEnabled,
                    generatorTab);

                Rect generatedBounds = GetGeneratedItemsBounds(generatedItems);

                (double configuredMachineWidth, double configuredMachineHeight) = GetConfiguredMachineArea();

                // Keeps a 10 mm reserve on each axis. With a 600 × 400 area, a layout wider than
                // 590 or taller than 390 counts as oversized. This is only reported, and
                // generation continues.
                bool oversized =
                    generatedBounds.Width > configuredMachineWidth - 10 ||
                    generatedBounds.Height > configuredMachineHeight - 10;

                if (oversized)
                {
                    UpdateStatus(Loc.F(
                        "Status.140",
                        $"Attenzione: scatola stesa più grande dell'area macchina ({Fmt(generatedBounds.Width)} × {Fmt(generatedBounds.Height)} mm su {Fmt(configuredMachineWidth)} × {Fmt(configuredMachineHeight)} mm). Generata comunque: sistema i pezzi sulla griglia o tagliali a gruppi."));
                }

                if (centerCheck.IsChecked == true)
                {
                    // Centres the group but never closer than 5 mm to the origin. A 300 mm wide
                    // group on a 600 mm area starts at 150, while a 598 mm group gets max(5, 1) =
                    // 5.
                    double targetLeft = Math.Max(5, (configuredMachineWidth - generatedBounds.Width) / 2);
                    double targetTop = Math.Max(5, (configuredMachineHeight - generatedBounds.Height) / 2);
                    ShiftGeneratedItems(generatedItems, targetLeft - generatedBounds.Left, targetTop - generatedBounds.Top);
                }
                else
                {
                    // Without centring, the group's top-left corner goes to (5, 5).
                    ShiftGeneratedItems(generatedItems, 5 - generatedBounds.Left, 5 - generatedBounds.Top);
                }

                // Taken after all validation and before the first item is added. One undo then
                // removes the whole box, and refused input leaves no undo entry.
                SaveStateForUndo("BoxGenerator_Click");

                foreach (WorkspaceItem item in generatedItems)
                {
                    AddWorkspaceItem(item, true, true);
                }

                // Prefers the panel named Front, matched exactly with Ordinal; otherwise the first
                // generated item is selected.
                WorkspaceItem frontItem = generatedItems.FirstOrDefault(item => string.Equals(item.Name, "Front", StringComparison.Ordinal)) ?? generatedItems[0];
                SelectItem(frontItem);
                // Setting DialogResult closes the modal window and makes ShowDialog return.
                dialog.DialogResult = true;

                string generatorMode = innerMode ? "misure interne" : "misure esterne";
                string jointStatus = fingerJointEnabled ? FormattableString.Invariant($", finger joint compensazione {Fmt(generatorTab)} mm") : ", senza incastri";
                string oversizeSuffix = oversized ? " Attenzione: alcuni pezzi possono uscire dalla griglia." : string.Empty;
                // When present, the oversize warning is appended to the success text rather than
                // replacing it.
                UpdateStatus(
                    (openBox
                        ? Loc.F("FinalDynamic.055", $"Scatola V2 aperta generata e centrata ({generatorMode}{jointStatus}).")
                        : Loc.F("Dynamic.203", $"Scatola V2 chiusa generata e centrata ({generatorMode}{jointStatus})."))
                    + oversizeSuffix);
            };

            root.Children.Add(title);
            root.Children.Add(typeRow);
            // Width, depth and height share one row in three equal columns; thickness and gap
            // share the next row in two.
            root.Children.Add(CreateDialogFieldRow(Loc.T("Larghezza esterna (mm)"), widthBox, Loc.T("Depth (Y)"), depthBox, Loc.T("Altezza esterna (mm)"), heightBox));
            root.Children.Add(CreateDialogFieldRow(Loc.T("Spessore (mm)"), thicknessBox, Loc.T("Gap interno (mm)"), gapBox));
            root.Children.Add(jointRow);
            root.Children.Add(validationText);
            root.Children.Add(centerCheck);

            System.Windows.Controls.Button cancelButton = new System.Windows.Controls.Button
            {
                Content = Loc.T("Annulla"),
                Width = 90,
                Height = 34,
                Margin = new Thickness(0, 18, 8, 0)
            };

            // Closing with false leaves the workspace untouched, since nothing is built before the
            // create handler runs.
            cancelButton.Click += (s, ev) => dialog.DialogResult = false;

            // Cancel sits right-aligned in the star column and the create button in the auto
            // column. Both end up at the right edge, with cancel to the left.
            Grid buttonRow = new Grid();
            buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            createButton.VerticalAlignment = VerticalAlignment.Center;

            System.Windows.Controls.StackPanel actionPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 15, 0, 0)
            };

            cancelButton.HorizontalAlignment = HorizontalAlignment.Right;

            createButton.Height = 34;
            createButton.Margin = new Thickness(0);

            buttonRow.Children.Add(cancelButton);
            actionPanel.Children.Add(createButton);
            buttonRow.Children.Add(actionPanel);

            Grid.SetColumn(cancelButton, 0);
            Grid.SetColumn(actionPanel, 1);

            root.Children.Add(buttonRow);

            dialog.Content = root;
            // Runs the validation once, so the button state and summary match the defaults before
            // the window appears. ShowDialog then blocks until DialogResult is set or the window
            // is closed.
            UpdateCreateState();
            dialog.ShowDialog();
        }

        /// <summary>
        /// Read-only bundle of validated puzzle inputs, built only by TryCreateSettings and read by
        /// BuildPuzzleGeneratorItems. Sizes are in millimetres. TabAmplitudeRatio is a fraction, so
        /// 18 % arrives as 0.18, and Curviness is 0.75, 1.0 or 1.25. FrameWidth and FrameClearance
        /// keep their defaults of 8 and 0.35 when no frame is requested.
        /// </summary>
        private sealed class PuzzleGeneratorSettings
        {
            public double Width { get; }
            public double Height { get; }
            public int Columns { get; }
            public int Rows { get; }
            public double TabAmplitudeRatio { get; }
            public double Curviness { get; }
            public bool Organic { get; }
            public int Seed { get; }
            public bool IncludeOuterBorder { get; }
            public PuzzleOuterShape OuterShape { get; }
            public double OuterCornerRadius { get; }
            public bool IncludeBacking { get; }
            public bool IncludeFrame { get; }
            public double FrameWidth { get; }
            public double FrameClearance { get; }
            public double ComponentGap { get; }
            public bool CenterInMachine { get; }
            /// <summary>
            /// Distance added to the 5 mm base offset when the group is placed at the origin
            /// instead of centred.
            /// </summary>
            public double OriginOffset { get; }

            public PuzzleGeneratorSettings(
                double width,
                double height,
                int columns,
                int rows,
                double tabAmplitudeRatio,
                double curviness,
                bool organic,
                int seed,
                bool includeOuterBorder,
                PuzzleOuterShape outerShape,
                double outerCornerRadius,
                bool includeBacking,
                bool includeFrame,
                double frameWidth,
                double frameClearance,
                double componentGap,
                bool centerInMachine,
                double originOffset)
            {
                Width = width;
                Height = height;
                Columns = columns;
                Rows = rows;
                TabAmplitudeRatio = tabAmplitudeRatio;
                Curviness = curviness;
                Organic = organic;
                Seed = seed;
                IncludeOuterBorder = includeOuterBorder;
                OuterShape = outerShape;
                OuterCornerRadius = outerCornerRadius;
                IncludeBacking = includeBacking;
                IncludeFrame = includeFrame;
                FrameWidth = frameWidth;
                FrameClearance = frameClearance;
                ComponentGap = componentGap;
                CenterInMachine = centerInMachine;
                OriginOffset = originOffset;
            }
        }

        /// <summary>
        /// The puzzle, then the frame (an outer and an inner outline around the puzzle with the
        /// clearance) and the backing base, placed left to right with the component gap and moved
        /// to a new row when the next part would pass the available width.
        /// </summary>
        private static List<WorkspaceItem> BuildPuzzleGeneratorItems(PuzzleGeneratorSettings settings, double availableWidth)
        {
            // The puzzle is built at the origin and fills Width × Height, so the extra parts start
            // to its right, one component gap further on.
            var items = BuildPuzzleWorkspaceItems(0, 0, settings.Width, settings.Height, settings.Columns, settings.Rows, settings.TabAmplitudeRatio, settings.Curviness, settings.Organic, settings.IncludeOuterBorder, settings.OuterShape, settings.OuterCornerRadius, settings.Seed);
            double frameInset = settings.FrameClearance + settings.FrameWidth;
            double cursorX = settings.Width + settings.ComponentGap;
            double cursorY = 0;
            // Starts as the puzzle height, so the first wrap moves below the puzzle by that height
            // plus the gap.
            double rowHeight = settings.Height;

            // Adds one closed cut outline in the puzzle's outer shape. The rounded builder takes
            // the corner radius and the heart builder ignores it. Any other shape becomes a
            // five-point rectangle whose last point repeats the first.
            void AddOutline(string name, double x, double y, double width, double height, double cornerRadius)
            {
                List<Point> points = settings.OuterShape switch
                {
                    PuzzleOuterShape.RoundedRectangle => BuildRoundedPuzzleOuterBorder(x, y, width, height, cornerRadius),
                    PuzzleOuterShape.Heart => BuildHeartPuzzleOuterBorder(x, y, width, height),
                    _ => new List<Point> { new(x, y), new(x + width, y), new(x + width, y + height), new(x, y + height), new(x, y) }
                };
                var outline = CreateOpenOrClosedPolylineFromAbsolutePoints(points, closed: true);
                outline.Name = name;
                outline.Operation = OperationKind.Cut;
                items.Add(outline);
            }

            (double X, double Y) Place(double width, double height)
            {
                // Left-to-right row packing: a part that would cross availableWidth starts a new
                // row below the tallest part of the current one. The cursorX > 0 test places a
                // part wider than availableWidth at the row start instead of leaving an empty row.
                if (cursorX > 0 && cursorX + width > availableWidth)
                {
                    cursorX = 0;
                    cursorY += rowHeight + settings.ComponentGap;
                    rowHeight = 0;
                }

                // Returns the part's top-left corner, then advances the cursor past the part and
                // one gap and raises the row height to the tallest part so far.
                var origin = (cursorX, cursorY);
                cursorX += width + settings.ComponentGap;
                rowHeight = Math.Max(rowHeight, height);
                return origin;
            }

            // The frame adds clearance plus frame width on every side. Example: a 320 × 200 puzzle
            // with an 8 mm frame and 0.35 clearance and gap gives an inset of 8.35 and an outer
            // size of 336.7 × 216.7. The cursor starts at 320.35, and with 590 available, 320.35 +
            // 336.7 = 657.05 overflows, so the frame wraps to (0, 200.35).
            double outerWidth = settings.Width + frameInset * 2;
            double outerHeight = settings.Height + frameInset * 2;
            if (settings.IncludeFrame)
            {
                var (x, y) = Place(outerWidth, outerHeight);
                // The outer radius grows by the inset, so the rounded outline stays parallel to
                // the puzzle's own corners.
                AddOutline("Puzzle - cornice esterna", x, y, outerWidth, outerHeight, settings.OuterCornerRadius + frameInset);
                // The inner outline sits FrameWidth inside the outer one and is the puzzle plus
                // the clearance on each side, so the ring is exactly FrameWidth wide. In the
                // example the outer right edge is x + 336.7 and the inner one x + 8 + 320.7 = x +
                // 328.7.
                AddOutline("Puzzle - cornice interna", x + settings.FrameWidth, y + settings.FrameWidth, settings.Width + settings.FrameClearance * 2, settings.Height + settings.FrameClearance * 2, settings.OuterCornerRadius + settings.FrameClearance);
            }

            if (settings.IncludeBacking)
            {
                // The base carries the frame too when there is one, so it takes the frame's size.
                double baseWidth = settings.IncludeFrame ? outerWidth : settings.Width;
                double baseHeight = settings.IncludeFrame ? outerHeight : settings.Height;
                // Continuing the example, the base is also 336.7 wide. The cursor stands at
                // 337.05, so 673.75 overflows and the base wraps to y = 200.35 + 216.7 + 0.35 =
                // 417.4.
                var (x, y) = Place(baseWidth, baseHeight);
                // With a frame, the base radius matches the outer frame's; without one, it matches
                // the puzzle's.
                AddOutline("Puzzle - base posteriore", x, y, baseWidth, baseHeight, settings.OuterCornerRadius + (settings.IncludeFrame ? frameInset : 0));
            }

            return items;
        }

        /// <summary>
        /// Opens the puzzle dialog: a scrolling control column beside a live preview canvas. Every
        /// input change runs UpdatePreview, which rebuilds the settings through TryCreateSettings
        /// and redraws the preview. The create button builds the same items with the same available
        /// width, then places them. The local functions are declared further down and reach the
        /// dialog's locals through closures.
        /// </summary>
        private void PuzzleGenerator_Click(object sender, RoutedEventArgs e)
        {
            // Applies the stored language preference before any Loc.T call, so the dialog's texts
            // use the saved culture.
            LocalizationService.ApplyCulture(LanguagePreferenceStore.TryLoad());

            // Resizable down to 520 × 500; narrow widths switch to the stacked layout.
            Window dialog = new()
            {
                Title = Loc.T("Generatore puzzle"),
                Owner = this,
                Width = 1060,
                Height = 680,
                MinWidth = 520,
                MinHeight = 500,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Icon = this.Icon,
                Background = (Brush)FindResource("WindowBackgroundBrush")
            };

            Grid body = new();
            // Starts in the wide layout: 370-pixel controls beside a star-sized preview, with a
            // zero-height second row that only the stacked layout uses.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(370) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0) });

            ScrollViewer controlsScroll = new()
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(controlsScroll, 0);
            body.Children.Add(controlsScroll);

            Border previewBorder = new()
            {
                Margin = new Thickness(8, 0, 0, 0),
                Background = Brushes.White,
                BorderBrush = (Brush)FindResource("InnerDividerBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true
            };
            Grid.SetColumn(previewBorder, 1);
            body.Children.Add(previewBorder);

            Canvas previewCanvas = new()
            {
                Margin = new Thickness(8),
                ClipToBounds = true,
                Background = Brushes.White
            };
            previewBorder.Child = previewCanvas;

            StackPanel root = new() { Margin = new Thickness(24) };
            controlsScroll.Content = root;

            StackPanel title = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
            Border icon = new()
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(8),
                Background = (Brush)FindResource("BrandPrimaryBrush"),
                Margin = new Thickness(0, 0, 10, 0),
                Child = new TextBlock
                {
                    Text = "⧉",
                    Foreground = Brushes.White,
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            StackPanel titleText = new();
            titleText.Children.Add(new TextBlock
            {
                Text = Loc.T("GENERATORE PUZZLE"),
                FontSize = 19,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("BrandPrimaryBrush")
            });
            titleText.Children.Add(new TextBlock
            {
                Text = Loc.T("Griglia artigianale modulare con scelta di cornice e base."),
                FontSize = 11,
                Foreground = (Brush)FindResource("SecondaryTextBrush"),
                TextWrapping = TextWrapping.Wrap,
                Width = 270
            });
            title.Children.Add(icon);
            title.Children.Add(titleText);
            root.Children.Add(title);

            // All four spacing defaults start at 0.35 mm and are shown with
            // at most two decimals.
            double PuzzleFrameWidthMm = 0.35;
            double PuzzleFrameClearanceMm = 0.35;
            double PuzzleComponentGapMm = 0.35;
            double PuzzleOriginOffsetMm = 0.35;

            TextBox columnsBox = CreateDialogTextBox("4");
            TextBox rowsBox = CreateDialogTextBox("3");
            // Index 0 sizes the whole puzzle and derives the tiles; index 1 sizes one tile and
            // derives the total. TryCreateSettings and the sync handler both test SelectedIndex ==
            // 1.
            ComboBox sizingModeCombo = CreateDialogComboBox(new[] { Loc.T("Numero tessere"), Loc.T("Dimensione tessera") });
            Grid widthRow = CreateDialogFieldRow(Loc.T("Larghezza totale (mm)"), CreateDialogTextBox("320"));
            Grid heightRow = CreateDialogFieldRow(Loc.T("Altezza totale (mm)"), CreateDialogTextBox("200"));
            Grid pieceWidthRow = CreateDialogFieldRow(Loc.T("Larghezza tessera (mm)"), CreateDialogTextBox("80"));
            // The default tile text matches the default total divided over the default three rows,
            // 200 / 3.
            Grid pieceHeightRow = CreateDialogFieldRow(Loc.T("Altezza tessera (mm)"), CreateDialogTextBox("66.6667"));
            root.Children.Add(CreateDialogFieldRow(Loc.T("Colonne"), columnsBox, Loc.T("Righe"), rowsBox));
            root.Children.Add(sizingModeCombo);
            root.Children.Add(widthRow);
            root.Children.Add(heightRow);
            root.Children.Add(pieceWidthRow);
            root.Children.Add(pieceHeightRow);

            // Children[1] is the text box in each single-pair field row, because
            // CreateDialogFieldRow adds the label first.
            TextBox widthBox = (TextBox)widthRow.Children[1];
            TextBox heightBox = (TextBox)heightRow.Children[1];
            TextBox pieceWidthBox = (TextBox)pieceWidthRow.Children[1];
            TextBox pieceHeightBox = (TextBox)pieceHeightRow.Children[1];

            root.Children.Add(CreateDialogFieldRow(Loc.T("Incastro tra tessere (%)"), CreateDialogTextBox("18")));
            // root.Children[^1] is the field row added on the line above.
            TextBox tabPercentBox = (TextBox)((Grid)root.Children[^1]).Children[1];
            ComboBox outerShapeCombo = CreateDialogComboBox(new[]
            {
                Loc.T("Contorno rettangolare"),
                Loc.T("Contorno rettangolare arrotondato"),
                Loc.T("Contorno a cuore")
            });
            Grid cornerRadiusRow = CreateDialogFieldRow(Loc.T("Raggio angoli contorno (mm)"), CreateDialogTextBox("20"));
            root.Children.Add(outerShapeCombo);
            root.Children.Add(cornerRadiusRow);
            TextBox cornerRadiusBox = (TextBox)cornerRadiusRow.Children[1];

            // Starts on the middle entry; TryCreateSettings maps index 0 to 0.75, 1 to 1.0 and 2
            // to 1.25.
            ComboBox curveCombo = CreateDialogComboBox(new[] { Loc.T("Contenuta"), Loc.T("Media"), Loc.T("Ampia") }, 1);
            root.Children.Add(curveCombo);

            ComboBox patternCombo = CreateDialogComboBox(new[] { Loc.T("Alternato regolare"), Loc.T("Organico casuale") });
            root.Children.Add(patternCombo);

            Grid seedRow = CreateDialogFieldRow(Loc.T("Seed organico"), CreateDialogTextBox("1759"));
            TextBox seedBox = (TextBox)seedRow.Children[1];
            Button regenerateButton = CreateDialogButton(Loc.T("Rigenera"), false);
            regenerateButton.Width = 112;
            regenerateButton.Height = 34;
            regenerateButton.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(regenerateButton, 1);
            // Adds the regenerate button to the seed field row. UpdateGeneratorSizingMode shows
            // and hides it together with that row.
            seedRow.Children.Add(regenerateButton);
            root.Children.Add(seedRow);

            CheckBox frameCheck = new() { Content = Loc.T("Aggiungi cornice esterna"), Margin = new Thickness(0, 6, 0, 0) };
            root.Children.Add(frameCheck);

            CheckBox backingCheck = new() { Content = Loc.T("Aggiungi base di fondo sotto il puzzle"), Margin = new Thickness(0, 4, 0, 0) };
            root.Children.Add(backingCheck);

            // The spacing default is written with at most two decimals and an invariant separator,
            // so 0.35 uses a dot whatever the culture.
            Grid frameWidthRow = CreateDialogFieldRow(
                Loc.T("Larghezza cornice (mm)"),
                CreateDialogTextBox(FormattableString.Invariant($"{PuzzleFrameWidthMm:0.##}")));
            root.Children.Add(frameWidthRow);
            TextBox frameWidthBox = (TextBox)frameWidthRow.Children[1];

            Grid frameClearanceRow = CreateDialogFieldRow(
                Loc.T("Gioco puzzle ↔ cornice (mm)"),
                CreateDialogTextBox(FormattableString.Invariant($"{PuzzleFrameClearanceMm:0.##}")));
            root.Children.Add(frameClearanceRow);
            TextBox frameClearanceBox = (TextBox)frameClearanceRow.Children[1];

            Grid componentGapRow = CreateDialogFieldRow(
                Loc.T("Distanza tra cornice e base (mm)"),
                CreateDialogTextBox(FormattableString.Invariant($"{PuzzleComponentGapMm:0.##}")));
            root.Children.Add(componentGapRow);
            TextBox componentGapBox = (TextBox)componentGapRow.Children[1];

            // Passed to the puzzle builder as IncludeOuterBorder; checked by default.
            CheckBox outerBorderCheck = new()
            {
                Content = Loc.T("Taglia il contorno attorno alla cornice"),
                IsChecked = true,
                Margin = new Thickness(0, 4, 0, 0)
            };
            root.Children.Add(outerBorderCheck);

            CheckBox centerCheck = new()
            {
                Content = Loc.T("Centra sul foglio"),
                IsChecked = Properties.Settings.Default.CenterShapeOnLoad,
                Margin = new Thickness(0, 4, 0, 0)
            };
            root.Children.Add(centerCheck);

            Grid originOffsetRow = CreateDialogFieldRow(
                Loc.T("Margine dall'origine (mm)"),
                CreateDialogTextBox(FormattableString.Invariant($"{PuzzleOriginOffsetMm:0.##}")));
            root.Children.Add(originOffsetRow);
            TextBox originOffsetBox = (TextBox)originOffsetRow.Children[1];

            // Stays empty while the inputs are valid; UpdatePreview fills it with the first
            // validation error.
            TextBlock validationText = new()
            {
                Text = string.Empty,
                FontSize = 11,
                Foreground = (Brush)FindResource("StressColorBrush"),
                Margin = new Thickness(0, 10, 0, 4),
                TextWrapping = TextWrapping.Wrap
            };
            root.Children.Add(validationText);

            TextBlock previewInfo = new()
            {
                Text = Loc.T("Anteprima geometrica"),
                FontSize = 11,
                Foreground = (Brush)FindResource("SecondaryTextBrush"),
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            root.Children.Add(previewInfo);

            Grid buttonRow = new() { Margin = new Thickness(0, 16, 0, 0) };
            buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Button cancelButton = CreateDialogButton(Loc.T("Annulla"));
            cancelButton.Width = 92;
            cancelButton.Height = 34;
            cancelButton.Margin = new Thickness(0, 0, 10, 0);
            Grid.SetColumn(cancelButton, 1);
            buttonRow.Children.Add(cancelButton);

            Button createButton = CreateDialogButton(Loc.T("Genera puzzle"), true);
            createButton.Width = 132;
            createButton.Height = 34;
            Grid.SetColumn(createButton, 2);
            buttonRow.Children.Add(createButton);
            root.Children.Add(buttonRow);

            // Guard flag. While the sizing sync writes into the size boxes, their TextChanged
            // events skip the preview, so it is redrawn once after both boxes hold matching
            // values.
            bool syncingSizingFields = false;
            TextChangedEventHandler updateOnChange = (_, _) =>
            {
                if (!syncingSizingFields)
                    UpdatePreview();
            };

            widthBox.TextChanged += updateOnChange;
            heightBox.TextChanged += updateOnChange;
            pieceWidthBox.TextChanged += updateOnChange;
            pieceHeightBox.TextChanged += updateOnChange;
            columnsBox.TextChanged += updateOnChange;
            rowsBox.TextChanged += updateOnChange;
            // On a mode change, converts the visible sizes into the other pair so the puzzle keeps
            // its size. With 4 × 3, switching to tile mode writes 320 / 4 = 80 and 200 / 3;
            // switching back multiplies the tiles by the counts. No sync happens if the counts
            // fall outside 2 to 40 or the source sizes are not positive.
            sizingModeCombo.SelectionChanged += (_, _) =>
            {
                if (!syncingSizingFields && TryEvaluateIntegerInput(columnsBox.Text, out int syncColumns, 2, 40)
                    && TryEvaluateIntegerInput(rowsBox.Text, out int syncRows, 2, 40))
                {
                    syncingSizingFields = true;
                    try
                    {
                        if (sizingModeCombo.SelectedIndex == 1
                            && TryParsePositive(widthBox.Text, out double total)
                            && TryParsePositive(heightBox.Text, out double totalHeight))
                        {
                            pieceWidthBox.Text = Fmt(total / syncColumns);
                            pieceHeightBox.Text = Fmt(totalHeight / syncRows);
                        }
                        else if (sizingModeCombo.SelectedIndex == 0
                            && TryParsePositive(pieceWidthBox.Text, out double piece)
                            && TryParsePositive(pieceHeightBox.Text, out double pieceHeight))
                        {
                            widthBox.Text = Fmt(piece * syncColumns);
                            heightBox.Text = Fmt(pieceHeight * syncRows);
                        }
                    }
                    finally
                    {
                        // Resets the flag even if a write throws, so later edits keep refreshing
                        // the preview.
                        syncingSizingFields = false;
                    }
                }

                // Runs whether or not a sync happened, so the row visibility and the preview
                // always follow the new mode.
                UpdatePreview();
            };
            tabPercentBox.TextChanged += updateOnChange;
            outerShapeCombo.SelectionChanged += (_, _) => UpdatePreview();
            cornerRadiusBox.TextChanged += updateOnChange;
            curveCombo.SelectionChanged += (_, _) => UpdatePreview();
            patternCombo.SelectionChanged += (_, _) => UpdatePreview();
            seedBox.TextChanged += updateOnChange;
            frameCheck.Checked += (_, _) => UpdatePreview();
            frameCheck.Unchecked += (_, _) => UpdatePreview();
            backingCheck.Checked += (_, _) => UpdatePreview();
            backingCheck.Unchecked += (_, _) => UpdatePreview();
            frameWidthBox.TextChanged += updateOnChange;
            frameClearanceBox.TextChanged += updateOnChange;
            componentGapBox.TextChanged += updateOnChange;
            outerBorderCheck.Checked += (_, _) => UpdatePreview();
            outerBorderCheck.Unchecked += (_, _) => UpdatePreview();
            centerCheck.Checked += (_, _) => UpdatePreview();
            centerCheck.Unchecked += (_, _) => UpdatePreview();
            originOffsetBox.TextChanged += updateOnChange;
            // Called before its declaration, which C# allows for local functions; it wires the
            // seed box's focus behaviour.
            seedBox_GotFocus(seedBox);
            // Redraws whenever the canvas is resized, including its first layout, so the preview
            // is scaled to the real space.
            previewCanvas.SizeChanged += (_, _) => UpdatePreview();
            // A resize may cross the 820-pixel threshold, so the layout is chosen again before
            // redrawing.
            dialog.SizeChanged += (_, _) =>
            {
                ConfigureResponsiveGenerator();
                UpdatePreview();
            };
            regenerateButton.Click += (_, _) =>
            {
                // Next's upper bound is exclusive, so the new seed lies from 1 to int.MaxValue -
                // 1.
                seedBox.Text = Random.Shared.Next(1, int.MaxValue).ToString(CultureInfo.InvariantCulture);
                UpdatePreview();
            };
            cancelButton.Click += (_, _) => dialog.DialogResult = false;
            createButton.Click += (_, _) =>
            {
                // Uses the same TryCreateSettings as the preview, so a click builds exactly what
                // the preview showed as valid.
                if (!TryCreateSettings(out PuzzleGeneratorSettings settings, out string? validationError))
                {
                    MessageBox.Show(validationError ?? "Controlla i parametri del puzzle.", "Generatore puzzle", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                (double configuredWidth, double configuredHeight) = GetConfiguredMachineArea();
                // The available width is the machine width less the 10 mm reserve, never below the
                // puzzle width. This matches the preview, so the parts wrap the same way.
                List<WorkspaceItem> items = BuildPuzzleGeneratorItems(settings, Math.Max(settings.Width, configuredWidth - 10));
                if (items.Count == 0)
                {
                    MessageBox.Show("Il puzzle non ha prodotto percorsi validi.", "Generatore puzzle", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                Rect bounds = GetGeneratedItemsBounds(items);
                // An oversized group needs a Yes to continue. No, or closing the message, aborts
                // before anything changes.
                bool oversized = bounds.Width > configuredWidth - 10 || bounds.Height > configuredHeight - 10;
                if (oversized)
                {
                    if (MessageBox.Show(Loc.F("Dynamic.206", $"Il gruppo generato misura circa {Fmt(bounds.Width)} × {Fmt(bounds.Height)} mm e supera l'area utile della macchina ({Fmt(configuredWidth)} × {Fmt(configuredHeight)} mm).\n\nVuoi generarlo comunque e sistemare i componenti sulla griglia?"), "Generatore puzzle", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                        return;
                }

                // Centring is skipped for an oversized group, which is placed at the origin offset
                // instead.
                if (settings.CenterInMachine && !oversized)
                {
                    double targetLeft = Math.Max(5, (configuredWidth - bounds.Width) / 2);
                    double targetTop = Math.Max(5, (configuredHeight - bounds.Height) / 2);
                    ShiftGeneratedItems(items, targetLeft - bounds.Left, targetTop - bounds.Top);
                }
                else
                {
                    // The offset is added to the 5 mm base, so with the default 0.35 the group's
                    // top-left corner lands at (5.35, 5.35).
                    double puzzleOriginOffset = 5 + settings.OriginOffset;
                    ShiftGeneratedItems(items, puzzleOriginOffset - bounds.Left, puzzleOriginOffset - bounds.Top);
                }

                // Saved after every check and the confirmation but before any item is added, so
                // one undo removes the whole puzzle.
                SaveStateForUndo("PuzzleGenerator_Click");
                foreach (WorkspaceItem item in items)
                    AddWorkspaceItem(item, true, true);

                // Frame and base outlines are appended after the puzzle builder's own items, so
                // the first item selected comes from the puzzle list whenever that list is not
                // empty.
                SelectItem(items[0]);
                dialog.DialogResult = true;
                string extras = settings.IncludeFrame && settings.IncludeBacking ? ", cornice e base" : settings.IncludeFrame ? ", cornice" : settings.IncludeBacking ? ", base" : string.Empty;
                UpdateStatus(Loc.F("Dynamic.207", $"Puzzle generato: {settings.Columns} × {settings.Rows}, forma {GetPuzzleOuterShapeLabel(settings.OuterShape)}{extras}, {items.Count} percorsi di taglio condivisi."));
            };
            // Loaded comes once the window has a real size, so the layout is chosen from
            // ActualWidth rather than the requested Width.
            dialog.Loaded += (_, _) =>
            {
                ConfigureResponsiveGenerator();
                UpdateGeneratorSizingMode();
                UpdatePreview();
            };

            // Central refresh. It first fixes row visibility so the shown fields match the
            // choices, then validates. On failure it shows the error in the panel and on the
            // canvas and disables create. Otherwise it builds the items as the create button
            // would, draws them, and summarises tile size, pattern, shape, extras, path count and
            // machine fit.
            void UpdatePreview()
            {
                UpdateGeneratorSizingMode();
                if (!TryCreateSettings(out PuzzleGeneratorSettings settings, out string? validationError))
                {
                    validationText.Text = validationError ?? Loc.T("Controlla i parametri del puzzle.");
                    previewInfo.Text = Loc.T("Anteprima non disponibile.");
                    DrawTagGeneratorPreviewError(previewCanvas, validationText.Text);
                    createButton.IsEnabled = false;
                    return;
                }

                validationText.Text = string.Empty;
                createButton.IsEnabled = true;
                (double machineWidth, double machineHeight) = GetConfiguredMachineArea();
                double fittedPreviewWidth = Math.Max(settings.Width, machineWidth - 10);
                List<WorkspaceItem> items = BuildPuzzleGeneratorItems(settings, fittedPreviewWidth);
                DrawPuzzleGeneratorPreview(previewCanvas, items);

                Rect bounds = GetGeneratedItemsBounds(items);
                // An empty bounds rectangle counts as not fitting; otherwise the same 10 mm
                // reserve as the create button applies.
                bool fits = !bounds.IsEmpty && bounds.Width <= machineWidth - 10 && bounds.Height <= machineHeight - 10;
                // Tile sizes are recomputed from the totals; in tile mode the totals were tile ×
                // count, so these equal the entered tile sizes.
                double cellW = settings.Width / settings.Columns;
                double cellH = settings.Height / settings.Rows;
                string extras = settings.IncludeFrame && settings.IncludeBacking ? " · cornice + base" : settings.IncludeFrame ? " · cornice" : settings.IncludeBacking ? " · base" : string.Empty;
                string patternText = settings.Organic ? FormattableString.Invariant($"organico · seed {settings.Seed}") : "alternato regolare";
                string boundsText = fits
                    ? FormattableString.Invariant($"Area macchina: OK ({Fmt(machineWidth)} × {Fmt(machineHeight)} mm)")
                    : Loc.F("Dynamic.204", $"Attenzione: ingombro {Fmt(bounds.Width)} × {Fmt(bounds.Height)} mm su area {Fmt(machineWidth)} × {Fmt(machineHeight)} mm");
                previewInfo.Text = Loc.F("Dynamic.205", $"{settings.Columns} × {settings.Rows} · tessera {Fmt(cellW)} × {Fmt(cellH)} mm · totale {Fmt(settings.Width)} × {Fmt(settings.Height)} mm · {patternText} · {GetPuzzleOuterShapeLabel(settings.OuterShape)}{extras} · {items.Count} percorsi. {boundsText}.");
            }

            // Reads every control into a PuzzleGeneratorSettings and stops at the first invalid
            // field with its message. Checks run in this order: counts, sizes, tile minimum, tab
            // size, corner radius, seed, frame, component gap, origin offset.
            bool TryCreateSettings(out PuzzleGeneratorSettings settings, out string? validationError)
            {
                settings = default!;
                validationError = null;

                // Counts must lie from 2 to 40; the same bounds gate the sizing sync.
                if (!TryEvaluateIntegerInput(columnsBox.Text, out int columns, 2, 40)
                    || !TryEvaluateIntegerInput(rowsBox.Text, out int rows, 2, 40))
                {
                    validationError = "Righe e colonne devono stare tra 2 e 40.";
                    return false;
                }

                double width;
                double height;
                double tileWidth;
                double tileHeight;
                if (sizingModeCombo.SelectedIndex == 1)
                {
                    // Size mode defines the actual tile. Preserve it exactly; do not
                    // use integer division, because 40 mm × 14 columns is 560 mm.
                    if (!TryParsePositive(pieceWidthBox.Text, out tileWidth)
                        || !TryParsePositive(pieceHeightBox.Text, out tileHeight))
                    {
                        validationError = "Larghezza e altezza della singola tessera devono essere maggiori di zero.";
                        return false;
                    }

                    width = tileWidth * columns;
                    height = tileHeight * rows;
                }
                else
                {
                    if (!TryParsePositive(widthBox.Text, out width) || !TryParsePositive(heightBox.Text, out height))
                    {
                        validationError = "Larghezza e altezza devono essere maggiori di zero.";
                        return false;
                    }

                    // Total mode splits the totals, so 320 / 4 = 80 mm and 200 / 3 ≈ 66.67 mm
                    // tiles.
                    tileWidth = width / columns;
                    tileHeight = height / rows;
                }
                // Applies in both modes. 300 mm over 40 columns gives 7.5 mm tiles and is refused;
                // 320 mm gives exactly 8 and passes.
                if (tileWidth < 8 || tileHeight < 8)
                {
                    validationError = "Le tessere risultano troppo piccole: ogni cella deve essere almeno 8 × 8 mm.";
                    return false;
                }

                if (!TryParseNonNegative(tabPercentBox.Text, out double tabPercent))
                {
                    validationError = "La dimensione dell'incastro deve essere un valore valido.";
                    return false;
                }

                // Out-of-range tab sizes are clamped, not refused: 60 becomes 42 and 0 becomes 5,
                // before the division by 100 below.
                tabPercent = Clamp(tabPercent, 5, 42);
                PuzzleOuterShape outerShape = outerShapeCombo.SelectedIndex switch { 1 => PuzzleOuterShape.RoundedRectangle, 2 => PuzzleOuterShape.Heart, _ => PuzzleOuterShape.Rectangle };
                double outerCornerRadius = 0;
                if (outerShape == PuzzleOuterShape.RoundedRectangle)
                {
                    if (!TryParseNonNegative(cornerRadiusBox.Text, out outerCornerRadius))
                    {
                        validationError = "Il raggio degli angoli non è valido.";
                        return false;
                    }

                    // The radius is read only for the rounded shape and is capped at 48 % of the
                    // shorter side, so for 320 × 200 anything above 96 becomes 96. Other shapes
                    // get 0.
                    outerCornerRadius = Clamp(outerCornerRadius, 0, Math.Min(width, height) * 0.48);
                }

                double curviness = curveCombo.SelectedIndex switch { 0 => 0.75, 2 => 1.25, _ => 1.0 };
                bool organic = patternCombo.SelectedIndex == 1;
                // The seed is checked even with the regular pattern, where its row is hidden. It
                // is parsed as an invariant integer after trimming, so " 42 " passes and 4.2 does
                // not.
                if (!int.TryParse(seedBox.Text.Trim(), System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out int seed))
                {
                    validationError = "Il seed deve essere un numero intero.";
                    return false;
                }

                bool includeFrame = frameCheck.IsChecked == true;
                bool includeBacking = backingCheck.IsChecked == true;
                // Used as they stand when the frame is off; the frame boxes are then not read at
                // all.
                double frameWidth = 8;
                double frameClearance = 0.35;
                if (includeFrame)
                {
                    if (!TryParsePositive(frameWidthBox.Text, out frameWidth) || frameWidth < 2)
                    {
                        validationError = "La larghezza della cornice deve essere almeno 2 mm.";
                        return false;
                    }

                    // The clearance may be 0 but no more than 15 % of the shorter puzzle side,
                    // which is 30 mm for a 200 mm height.
                    if (!TryParseNonNegative(frameClearanceBox.Text, out frameClearance)
                        || frameClearance > Math.Min(width, height) * 0.15)
                    {
                        validationError = "Il gioco della cornice non è valido o è troppo grande.";
                        return false;
                    }
                }

                // Read even when its row is hidden, so an invalid hidden value still blocks the
                // preview and the create button.
                if (!TryParseNonNegative(componentGapBox.Text, out double componentGap))
                {
                    validationError = "La distanza tra i componenti non può essere negativa.";
                    return false;
                }

                if (!TryParseNonNegative(originOffsetBox.Text, out double originOffset))
                {
                    validationError = "Il margine origine non può essere negativo.";
                    return false;
                }

                // The tab percent becomes a ratio here, so 18 becomes 0.18.
                settings = new PuzzleGeneratorSettings(
                    width,
                    height,
                    columns,
                    rows,
                    tabPercent / 100.0,
                    curviness,
                    organic,
                    seed,
                    outerBorderCheck.IsChecked == true,
                    outerShape,
                    outerCornerRadius,
                    includeBacking,
                    includeFrame,
                    frameWidth,
                    frameClearance,
                    componentGap,
                    centerInMachine: centerCheck.IsChecked == true,
                    originOffset);
                return true;
            }

            // Switches between side-by-side and stacked layouts at 820 pixels of dialog width.
            // Before the first layout ActualWidth is 0, so the requested Width of 1060 decides.
            void ConfigureResponsiveGenerator()
            {
                double dialogWidth = dialog.ActualWidth > 0 ? dialog.ActualWidth : dialog.Width;
                bool oneColumn = dialogWidth < 820;

                if (oneColumn)
                {
                    body.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                    body.ColumnDefinitions[1].Width = new GridLength(0);
                    body.RowDefinitions[0].Height = GridLength.Auto;
                    body.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);

                    Grid.SetColumn(controlsScroll, 0);
                    Grid.SetColumnSpan(controlsScroll, 2);
                    Grid.SetRow(controlsScroll, 0);
                    controlsScroll.Margin = new Thickness(0, 0, 0, 12);
                    // In the stacked layout the controls take 44 % of the dialog height, kept
                    // between 230 and 330. A 680-pixel dialog gives 299.2; 500 gives 220, which is
                    // raised to 230.
                    controlsScroll.MaxHeight = Math.Max(230, Math.Min(330, dialog.ActualHeight * 0.44));

                    Grid.SetColumn(previewBorder, 0);
                    Grid.SetColumnSpan(previewBorder, 2);
                    Grid.SetRow(previewBorder, 1);
                    return;
                }

                // The wide layout restores the initial column and row sizes and lifts the height
                // cap on the controls.
                body.ColumnDefinitions[0].Width = new GridLength(370);
                body.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                body.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                body.RowDefinitions[1].Height = new GridLength(0);

                Grid.SetColumn(controlsScroll, 0);
                Grid.SetColumnSpan(controlsScroll, 1);
                Grid.SetRow(controlsScroll, 0);
                controlsScroll.Margin = new Thickness(0, 0, 8, 0);
                controlsScroll.MaxHeight = double.PositiveInfinity;

                Grid.SetColumn(previewBorder, 1);
                Grid.SetColumnSpan(previewBorder, 1);
                Grid.SetRow(previewBorder, 0);
            }

            sizingModeCombo.SelectedIndex = 0;

            ConfigureResponsiveGenerator();

            // Shows only the fields the current choices use: total or tile sizes, the corner
            // radius for the rounded shape, seed and regenerate for the organic pattern, frame
            // width and clearance with a frame, and the component gap when there is a frame or a
            // base.
            void UpdateGeneratorSizingMode()
            {
                bool byPieceSize = sizingModeCombo.SelectedIndex == 1;

                widthRow.Visibility = byPieceSize ? Visibility.Collapsed : Visibility.Visible;
                heightRow.Visibility = byPieceSize ? Visibility.Collapsed : Visibility.Visible;
                pieceWidthRow.Visibility = byPieceSize ? Visibility.Visible : Visibility.Collapsed;
                pieceHeightRow.Visibility = byPieceSize ? Visibility.Visible : Visibility.Collapsed;

                bool roundedShape = outerShapeCombo.SelectedIndex == 1;
                cornerRadiusRow.Visibility = roundedShape ? Visibility.Visible : Visibility.Collapsed;

                bool organic = patternCombo.SelectedIndex == 1;
                seedRow.Visibility = organic ? Visibility.Visible : Visibility.Collapsed;
                regenerateButton.Visibility = organic ? Visibility.Visible : Visibility.Collapsed;

                bool includeFrame = frameCheck.IsChecked == true;
                frameWidthRow.Visibility = includeFrame ? Visibility.Visible : Visibility.Collapsed;
                frameClearanceRow.Visibility = includeFrame ? Visibility.Visible : Visibility.Collapsed;

                bool includeBacking = backingCheck.IsChecked == true;
                componentGapRow.Visibility =
                    includeFrame || includeBacking
                        ? Visibility.Visible
                        : Visibility.Collapsed;

                bool centerInMachine = centerCheck.IsChecked == true;
                // The origin offset applies only when the group is not centred, so centring dims
                // and disables it.
                originOffsetRow.Opacity = centerInMachine ? 0.45 : 1.0;
                originOffsetBox.IsEnabled = !centerInMachine;
            }

            dialog.Content = body;

            // Sets visibility and draws once before the window opens; ShowDialog then blocks until
            // the dialog closes.
            UpdateGeneratorSizingMode();
            UpdatePreview();
            dialog.ShowDialog();

            // Makes the seed easy to replace. Focus selects all the text. A first click into an
            // unfocused box focuses it, selects everything and marks the click handled, so the
            // click does not place the caret and drop the selection.
            void seedBox_GotFocus(TextBox seedTextBox)
            {
                seedTextBox.GotFocus += (_, _) => seedTextBox.SelectAll();
                seedTextBox.PreviewMouseLeftButtonDown += (sender, args) =>
                {
                    if (!seedTextBox.IsKeyboardFocusWithin)
                    {
                        seedTextBox.Focus();
                        seedTextBox.SelectAll();
                        args.Handled = true;
                    }
                };
            }
        }
        /// <summary>
        /// Builds the tags from the tag maker's fields and places them like the tag generator does.
        /// Without width and height texts the tag is the fixed 90 × 30 mm, widened by the part of
        /// the corner radius that exceeds the margin (as the dialog's summary shows); without
        /// column and row texts the parsed counts are used.
        /// </summary>
        private void CreateTagWithSettings(Window dialog, string marginText, string radiusText, string text, string fontFamilyName, string fontSizeText, bool isFontBold, int holeLayoutIndex, int holeKindIndex, string holeDiameterText, string holeSlotLengthText, string holeOffsetText, int columns, int rows, string gapXText, string gapYText, int shapeIndex, int textAlignmentIndex, bool centerInMachine, string lineGapText, string textMarginText, string textOffsetText, bool holeOnLeft, string widthText, string heightText, string columnsText, string rowsText, bool innerFrameEnabled, string innerFrameInsetText, string secondaryText, string secondaryFontSizeText)
        {
            // The radius counts only for the rounded shape, index 1, and only when it evaluates
            // within range; the margin falls back to 5 when its text is invalid.
            double radius = shapeIndex == 1 && TryEvaluateDouble(radiusText, out double r, 0, 1000000) ? r : 0;
            double margin = TryEvaluateDouble(marginText, out double m, 0, 1000000) ? m : 5;
            // A null width becomes 90 plus the part of the radius above the margin. Radius 8 with
            // margin 5 gives 93; the defaults 4 and 5 give 90.
            widthText ??= Fmt(90 + Math.Max(0, radius - margin));
            heightText ??= Fmt(30);
            // Indices in the accepted range are cast straight to enum values; anything else falls
            // back. The tag dialog's alignment combo has Left at 0 and Centre at 1, so index 1
            // reaches the Center fallback.
            var holeLayout = holeLayoutIndex is >= 1 and <= 4 ? (TagHoleLayout)holeLayoutIndex : TagHoleLayout.None;
            var holeKind = holeKindIndex is 1 or 2 ? (TagHoleKind)holeKindIndex : TagHoleKind.Circle;
            var textAlignment = textAlignmentIndex is 0 or 2 ? (TagTextAlignment)textAlignmentIndex : TagTextAlignment.Center;
            // All texts, including the width and height chosen above, are parsed and checked by
            // TryReadTagGeneratorSettings. The hole side goes in as 0 for left and 1 for right.
            if (!TryReadTagGeneratorSettings(widthText, heightText, radiusText, text, secondaryText, fontSizeText, secondaryFontSizeText, lineGapText, textMarginText, textOffsetText, fontFamilyName, isFontBold, holeDiameterText, holeSlotLengthText, holeOffsetText, columnsText ?? columns.ToString(CultureInfo.InvariantCulture), rowsText ?? rows.ToString(CultureInfo.InvariantCulture), gapXText, gapYText, shapeIndex, holeOnLeft ? 0 : 1, holeLayout, holeKind, textAlignment, innerFrameEnabled, innerFrameInsetText, out var settings, out var validationError))
            {
                MessageBox.Show(validationError ?? Loc.T("Controlla i parametri della targhetta."), Loc.T("Crea tag"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // An empty result is reported as a warning instead of silently adding nothing.
            List<WorkspaceItem> items = CreateTagGeneratorItems(settings);
            if (items.Count == 0)
            {
                MessageBox.Show(Loc.T("Il generatore non ha prodotto elementi validi."), Loc.T("Crea tag"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Same placement as the tag generator: centred with at least 5 mm from the origin, else
            // the top-left corner at (5, 5).
            Rect bounds = GetGeneratedItemsBounds(items);
            var (machineWidth, machineHeight) = GetConfiguredMachineArea();
            double left = centerInMachine ? Math.Max(5.0, (machineWidth - bounds.Width) / 2.0) : 5.0;
            double top = centerInMachine ? Math.Max(5.0, (machineHeight - bounds.Height) / 2.0) : 5.0;
            ShiftGeneratedItems(items, left - bounds.Left, top - bounds.Top);
            // Saved only after the settings and items are known to be valid, and before the first
            // item is added, so one undo removes every tag.
            SaveStateForUndo("TagMaker_Click");
            foreach (WorkspaceItem item in items)
                AddWorkspaceItem(item, true, true);
            // Selects the first generated item, then closes the dialog through DialogResult.
            SelectItem(items[0]);
            dialog.DialogResult = true;
            UpdateStatus(Loc.F("Tag generati: {0} × {1}, formato {2} × {3} mm.", settings.Columns, settings.Rows, Fmt(settings.Width), Fmt(settings.Height)));
        }

        /// <summary>
        /// Opens the tag dialog, whose tag size is fixed at 90 × 30 mm apart from the radius
        /// widening. Every change runs UpdateCreateState, which shows the relevant rows and a size
        /// and hole-count summary. The create button checks the numbers and the height rule, then
        /// hands the raw texts to CreateTagWithSettings.
        /// </summary>
        private void TagMaker_Click(object sender, RoutedEventArgs e)
        {
            Window dialog = new()
            {
                Title = Loc.T("Crea tag"),
                Owner = this,
                Width = 1080,
                Height = 680,
                MinWidth = 560,
                MinHeight = 500,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Icon = this.Icon,
                Background = Brushes.White
            };

            Grid body = new();

            // ── Modalità finestra adattiva ────────────────────────────────
            // Larga: controlli a sinistra, anteprima a destra.
            // Stretta: controlli sopra, anteprima sotto, senza compressione.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(370) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0) });

            ScrollViewer controlsScroll = new()
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(controlsScroll, 0);
            body.Children.Add(controlsScroll);

            Border previewBorder = new()
            {
                Margin = new Thickness(8, 0, 0, 0),
                Background = Brushes.White,
                BorderBrush = (Brush)FindResource("InnerDividerBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true
            };
            Grid.SetColumn(previewBorder, 1);
            body.Children.Add(previewBorder);

            Canvas previewCanvas = new()
            {
                Margin = new Thickness(8),
                ClipToBounds = true
            };
            previewBorder.Child = previewCanvas;

            StackPanel root = new()
            {
                Margin = new Thickness(24)
            };
            controlsScroll.Content = root;

            TextBlock title = new()
            {
                Text = Loc.T("GENERATORE TAG"),
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(ColorFromHex("#f37021")),
                Margin = new Thickness(0, 0, 0, 16)
            };

            // Larghezza e Altezza si editano direttamente sul pezzo generato.
            // Il dialog forza sempre 90 × 30 mm e non ripristina valori precedenti.
            const double TagFixedWidth = 90;
            const double TagFixedHeight = 30;

            TextBox widthBox = CreateDialogTextBox("90");
            TextBox heightBox = CreateDialogTextBox("30");

            TextBox marginBox = CreateDialogTextBox("5");
            TextBox radiusBox = CreateDialogTextBox("4");

            TextBox textBox = CreateDialogTextBox("raccolta 01");
            textBox.AcceptsReturn = true;
            textBox.TextWrapping = TextWrapping.Wrap;
            textBox.Height = 58;

            TextBox secondaryTextBox = CreateDialogTextBox(string.Empty);

            TextBox fontSizeBox = CreateDialogTextBox("11");
            TextBox secondaryFontSizeBox = CreateDialogTextBox("8");
            TextBox lineGapBox = CreateDialogTextBox("1.5");
            TextBox textMarginBox = CreateDialogTextBox("3");
            TextBox textOffsetBox = CreateDialogTextBox("0.5");

            // Preselects the first installed family from a list of common sans-serif fonts; the
            // returned name is the combo's own spelling, so assigning it selects the item.
            ComboBox fontCombo = CreateSystemFontComboBox();
            string preferredFont = PickSystemFontFamilyName(
                fontCombo,
                "Liberation Sans",
                "Arial",
                "Helvetica",
                "Open Sans",
                "Noto Sans",
                "DejaVu Sans",
                "Segoe UI",
                "Calibri",
                "Verdana");
            fontCombo.SelectedItem = preferredFont;

            bool IsPreferredFont(string font) =>
                string.Equals(font, preferredFont, StringComparison.CurrentCultureIgnoreCase);

            CheckBox boldCheck = new()
            {
                Content = Loc.T("Grassetto"),
                Margin = new Thickness(0, 2, 0, 10)
            };

            ComboBox holeLayoutCombo = new()
            {
                Margin = new Thickness(0, 0, 0, 10),
                Height = 28
            };
            holeLayoutCombo.Items.Add(new ComboBoxItem { Content = Loc.T("Senza buco") });
            holeLayoutCombo.Items.Add(new ComboBoxItem { Content = Loc.T("Buco singolo") });
            holeLayoutCombo.Items.Add(new ComboBoxItem { Content = Loc.T("Due fori: affiancati orizzontalmente") });
            holeLayoutCombo.Items.Add(new ComboBoxItem { Content = Loc.T("Due fori: affiancati verticalmente") });
            holeLayoutCombo.Items.Add(new ComboBoxItem { Content = Loc.T("Quattro fori: 2 × 2") });
            // Defaults to a single hole. The item order matches GetSelectedHoleLayout below and
            // the indices 1 to 4 that CreateTagWithSettings accepts.
            holeLayoutCombo.SelectedIndex = 1;

            ComboBox holeKindCombo = CreateDialogComboBox(new[]
            {
                Loc.T("Tondi"),
                Loc.T("Occhiellati orizzontali"),
                Loc.T("Occhiellati verticali")
            });

            TagHoleLayout GetSelectedHoleLayout() => holeLayoutCombo.SelectedIndex switch
            {
                1 => TagHoleLayout.Single,
                2 => TagHoleLayout.TwoHorizontal,
                3 => TagHoleLayout.TwoVertical,
                4 => TagHoleLayout.FourCorners,
                _ => TagHoleLayout.None
            };

            TagHoleKind GetSelectedHoleKind() => holeKindCombo.SelectedIndex switch
            {
                1 => TagHoleKind.HorizontalSlot,
                2 => TagHoleKind.VerticalSlot,
                _ => TagHoleKind.Circle
            };

            Grid holeKindRow = new()
            {
                Margin = new Thickness(0, 0, 0, 0)
            };

            holeKindRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            holeKindRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Each 1-pixel width is raised to its MinWidth, so the two columns are 135 and 170
            // pixels wide with a 10-pixel spacer between them.
            holeKindRow.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(1), MinWidth = 135 });

            holeKindRow.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(10) });

            holeKindRow.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(1), MinWidth = 170 });

            TextBlock holeKindLabel = new()
            {
                Text = Loc.T("Forma dei fori"),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6),
                VerticalAlignment = VerticalAlignment.Bottom,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("PrimaryTextBrush")
            };
            Grid.SetRow(holeKindLabel, 0);
            Grid.SetColumn(holeKindLabel, 0);

            // La combo deve stare nella colonna delle etichette, non nella colonna del valore.
            Grid.SetRow(holeKindCombo, 1);
            Grid.SetColumn(holeKindCombo, 0);


            holeKindRow.Children.Add(holeKindLabel);
            holeKindRow.Children.Add(holeKindCombo);

            TextBox holeDiameterBox = CreateDialogTextBox("3.2");
            TextBox holeSlotLengthBox = CreateDialogTextBox("9");
            TextBox holeOffsetBox = CreateDialogTextBox("8");

            TextBox columnsBox = CreateDialogTextBox("1");
            TextBox rowsBox = CreateDialogTextBox("1");
            TextBox gapXBox = CreateDialogTextBox("3");
            TextBox gapYBox = CreateDialogTextBox("10");

            // Index 1 is the rounded outline; the radius row, the summary's radius parsing and the
            // default width all test for it.
            ComboBox shapeCombo = CreateDialogComboBox(new[]
            {
                Loc.T("Rettangolari"),
                Loc.T("Rettangolari arrotondati"),
                Loc.T("A cuore"),
                Loc.T("Forma libera: cuore a sinistra")
            });
            ComboBox holeSideCombo = CreateDialogComboBox(new[]
            {
                Loc.T("Sinistra"),
                Loc.T("Destra")
            });

            CheckBox innerFrameCheck = new()
            {
                Content = Loc.T("Aggiungi profilo interno"),
                Margin = new Thickness(0, 2, 0, 10)
            };

            TextBox innerFrameInsetBox = CreateDialogTextBox("2");

            ComboBox textAlignmentCombo = new()
            {
                Margin = new Thickness(0, 2, 0, 14),
                Height = 28
            };
            textAlignmentCombo.Items.Add(new ComboBoxItem { Content = Loc.T("Sinistra") });
            textAlignmentCombo.Items.Add(new ComboBoxItem { Content = Loc.T("Centrato") });
            textAlignmentCombo.SelectedIndex = 0;

            // Hint panel: a thin border around two wrapped lines of help text.
            Border panel = new()
            {
                CornerRadius = new CornerRadius(0),
                Padding = new Thickness(2),
                Margin = new Thickness(0),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE6, 0xE1, 0xD7)),
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF))
            };

            StackPanel panelStack = new();
            panelStack.Children.Add(new TextBlock
            {
                Text = Loc.T("Suggerimento: usa il numero presente in nome del file per nominare automaticamente i tag."),
                FontSize = 11,
                Foreground = (Brush)FindResource("SecondaryTextBrush"),
                TextWrapping = TextWrapping.Wrap
            });
            panelStack.Children.Add(new TextBlock
            {
                Text = Loc.T("Esempio: nome file 01__cip_totale_accessi.dxf → Tag 01"),
                FontSize = 11,
                Foreground = (Brush)FindResource("SecondaryTextBrush"),
                TextWrapping = TextWrapping.Wrap
            });
            panel.Child = panelStack;

            TextBlock validationText = new()
            {
                Text = Loc.T("Testo del tag"),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 4, 0, 4),
                TextWrapping = TextWrapping.Wrap
            };
            validationText.SetResourceReference(TextBlock.ForegroundProperty, "StressColorBrush");

            TextBlock previewInfo = new()
            {
                FontSize = 11,
                Foreground = (Brush)FindResource("SecondaryTextBrush"),
                Margin = new Thickness(0, 2, 0, 4),
                TextWrapping = TextWrapping.Wrap
            };

            CheckBox centerCheck = new()
            {
                Content = Loc.T("Centra sul foglio"),
                IsChecked = Properties.Settings.Default.CenterShapeOnLoad
            };

            // Optional rows start collapsed; UpdateCreateState decides which to show on its first
            // run, before the dialog opens.
            Grid radiusRow = CreateDialogFieldRow(Loc.T("Raggio R profilo arrotondato"), radiusBox);
            Grid secondaryTextRow = CreateDialogFieldRow(Loc.T("Testo aggiuntivo"), secondaryTextBox);
            Grid secondaryFontRow = CreateDialogFieldRow(Loc.T("Font secondario"), secondaryFontSizeBox);
            Grid lineGapRow = CreateDialogFieldRow(Loc.T("Lineati verticali tra testi"), lineGapBox);
            Grid textOffsetRow = CreateDialogFieldRow(Loc.T("Distanza testo dai fori"), textOffsetBox);
            Grid innerFrameInsetRow = CreateDialogFieldRow(Loc.T("Distanza profilo interno"), innerFrameInsetBox);
            Grid holeDiameterRow = CreateDialogFieldRow(Loc.T("Diametro foro"), holeDiameterBox);
            Grid holeSlotLengthRow = CreateDialogFieldRow(Loc.T("Lunghezza occhiellato"), holeSlotLengthBox);
            Grid holeOffsetRow = CreateDialogFieldRow(Loc.T("Distanza centro dal bordo"), holeOffsetBox);
            Grid holeSideRow = CreateDialogFieldRow(Loc.T("Foro a un fianco"), holeSideCombo);

            radiusRow.Visibility = Visibility.Collapsed;
            textOffsetRow.Visibility = Visibility.Collapsed;
            secondaryTextRow.Visibility = Visibility.Collapsed;
            secondaryFontRow.Visibility = Visibility.Collapsed;
            lineGapRow.Visibility = Visibility.Collapsed;
            innerFrameInsetRow.Visibility = Visibility.Collapsed;
            holeKindRow.Visibility = Visibility.Collapsed;
            holeDiameterRow.Visibility = Visibility.Collapsed;
            holeSlotLengthRow.Visibility = Visibility.Collapsed;
            holeOffsetRow.Visibility = Visibility.Collapsed;
            holeSideRow.Visibility = Visibility.Collapsed;

            root.Children.Add(title);
            root.Children.Add(CreateDialogFieldRow(Loc.T("Margine attorno ai fori"), marginBox));
            root.Children.Add(CreateDialogFieldRow(Loc.T("Profilo esterno"), shapeCombo));
            root.Children.Add(radiusRow);

            Grid textHolderRow = CreateDialogFieldRow(Loc.T("Testo tag"), textBox);
            // This group is added to root once, just below. The items appended to it later (text
            // offset, bold, hint panel) still appear at that position, above the alignment and
            // font rows.
            StackPanel textLayout = new();
            textLayout.Children.Add(innerFrameCheck);
            textLayout.Children.Add(innerFrameInsetRow);

            textLayout.Children.Add(textHolderRow);
            textLayout.Children.Add(secondaryTextRow);
            root.Children.Add(textLayout);

            root.Children.Add(CreateDialogFieldRow(Loc.T("Allineamento testo"), textAlignmentCombo));
            root.Children.Add(CreateDialogFieldRow(Loc.T("Dimensione testo primario (mm)"), fontSizeBox));
            root.Children.Add(secondaryFontRow);
            root.Children.Add(lineGapRow);

            textLayout.Children.Add(textOffsetRow);

            root.Children.Add(CreateDialogFieldRow(Loc.T("Carattere primario"), fontCombo));
            root.Children.Add(CreateDialogFieldRow(Loc.T("Margine testo dal bordo (mm)"), textMarginBox));

            textLayout.Children.Add(boldCheck);
            textLayout.Children.Add(panel);

            root.Children.Add(CreateDialogFieldRow(Loc.T("Disposizione fori"), holeLayoutCombo));

            root.Children.Add(holeKindRow);
            root.Children.Add(holeDiameterRow);
            root.Children.Add(holeSlotLengthRow);
            root.Children.Add(holeOffsetRow);
            root.Children.Add(holeSideRow);

            root.Children.Add(CreateDialogFieldRow(Loc.T("Colonne"), columnsBox, Loc.T("Righe"), rowsBox));
            root.Children.Add(CreateDialogFieldRow(Loc.T("Distanza orizzontale tra fori (mm)"), gapXBox));
            root.Children.Add(CreateDialogFieldRow(Loc.T("Distanza verticale tra fori (mm)"), gapYBox));

            root.Children.Add(validationText);
            root.Children.Add(previewInfo);
            root.Children.Add(centerCheck);

            Grid buttonRow = new()
            {
                Margin = new Thickness(0, 14, 0, 0)
            };

            buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            System.Windows.Controls.Button cancelButton = CreateDialogButton(Loc.T("Annulla"));
            cancelButton.Width = 92;
            cancelButton.Height = 34;
            cancelButton.Margin = new Thickness(0, 0, 10, 0);
            Grid.SetColumn(cancelButton, 1);
            buttonRow.Children.Add(cancelButton);

            System.Windows.Controls.Button createButton = CreateDialogButton(Loc.T("Crea parametri tag"), true);
            createButton.Width = 150;
            createButton.Height = 34;
            Grid.SetColumn(createButton, 2);
            buttonRow.Children.Add(createButton);

            root.Children.Add(buttonRow);

            // Same 820-pixel switch as the puzzle dialog, applied to this dialog's own grid,
            // scroll area and preview border.
            void ConfigureResponsiveTagMaker()
            {
                double dialogWidth = dialog.ActualWidth > 0 ? dialog.ActualWidth : dialog.Width;
                bool oneColumn = dialogWidth < 820;

                if (oneColumn)
                {
                    body.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                    body.ColumnDefinitions[1].Width = new GridLength(0);
                    body.RowDefinitions[0].Height = GridLength.Auto;
                    body.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);

                    Grid.SetColumn(controlsScroll, 0);
                    Grid.SetColumnSpan(controlsScroll, 2);
                    Grid.SetRow(controlsScroll, 0);
                    controlsScroll.Margin = new Thickness(0, 0, 0, 12);
                    controlsScroll.MaxHeight = Math.Max(230, Math.Min(330, dialog.ActualHeight * 0.44));

                    Grid.SetColumn(previewBorder, 0);
                    Grid.SetColumnSpan(previewBorder, 2);
                    Grid.SetRow(previewBorder, 1);
                    return;
                }

                body.ColumnDefinitions[0].Width = new GridLength(370);
                body.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                body.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                body.RowDefinitions[1].Height = new GridLength(0);

                Grid.SetColumn(controlsScroll, 0);
                Grid.SetColumnSpan(controlsScroll, 1);
                Grid.SetRow(controlsScroll, 0);
                controlsScroll.Margin = new Thickness(0, 0, 8, 0);
                controlsScroll.MaxHeight = double.PositiveInfinity;

                Grid.SetColumn(previewBorder, 1);
                Grid.SetColumnSpan(previewBorder, 1);
                Grid.SetRow(previewBorder, 0);
            }

            // Refresh run on every change. It redoes the responsive layout and shows or hides the
            // hole, text and inner frame rows. It also locks the grid-count and spacing boxes and
            // writes the size and hole-count summary.
            void UpdateCreateState()
            {
                ConfigureResponsiveTagMaker();
                bool innerEnabled = innerFrameCheck.IsChecked == true;

                TagHoleLayout layout = GetSelectedHoleLayout();

                bool holesNeeded = true;
                bool slots = GetSelectedHoleKind() != TagHoleKind.Circle;

                holeKindRow.Visibility = holesNeeded ? Visibility.Visible : Visibility.Collapsed;
                holeDiameterRow.Visibility = holesNeeded && !slots ? Visibility.Visible : Visibility.Collapsed;
                holeSlotLengthRow.Visibility = holesNeeded && slots ? Visibility.Visible : Visibility.Collapsed;
                holeOffsetRow.Visibility = holesNeeded ? Visibility.Visible : Visibility.Collapsed;
                // The side choice only applies to one hole, so its row appears for the single
                // layout only.
                holeSideRow.Visibility = layout == TagHoleLayout.Single
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                bool roundedShape = shapeCombo.SelectedIndex == 1;

                radiusRow.Visibility = roundedShape
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                textOffsetRow.Visibility = holesNeeded
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                textBox.IsEnabled = true;

                secondaryTextRow.Visibility =
                    textBox.IsEnabled
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                // The secondary font size row appears once some non-blank secondary text has been
                // typed.
                secondaryFontRow.Visibility =
                    (textBox.IsEnabled && !string.IsNullOrWhiteSpace(secondaryTextBox.Text))
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                lineGapRow.Visibility = holesNeeded
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                innerFrameInsetRow.Visibility = innerEnabled
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                holeKindCombo.IsEnabled = holesNeeded;
                holeDiameterBox.IsEnabled = holesNeeded;
                holeSlotLengthBox.IsEnabled = holesNeeded;
                holeOffsetBox.IsEnabled = holesNeeded;
                // The grid count and spacing boxes are disabled, so the create button reads their
                // defaults of 1, 1, 3 and 10.
                columnsBox.IsEnabled = false;
                rowsBox.IsEnabled = false;
                gapXBox.IsEnabled = false;
                gapYBox.IsEnabled = false;

                holeKindRow.Opacity = holesNeeded ? 1.0 : 0.45;
                holeDiameterRow.Opacity = holesNeeded ? 1.0 : 0.45;
                holeSlotLengthRow.Opacity = holesNeeded ? 1.0 : 0.45;
                holeOffsetRow.Opacity = holesNeeded ? 1.0 : 0.45;

                // Hole count for the summary: none gives 0, single 1, four corners 4, and the two
                // side-by-side layouts 2.
                int totalHoles = holesNeeded
                    ? layout == TagHoleLayout.None
                        ? 0
                        : layout == TagHoleLayout.Single
                            ? 1
                            : layout == TagHoleLayout.FourCorners
                                ? 4
                                : 2
                    : 0;

                bool roundedOuter = shapeCombo.SelectedIndex == 1;
                // Parsed leniently, with a comma read as a decimal point; bad text becomes a
                // radius of 0 or a margin of 5, so the summary keeps updating while the user
                // types.
                double currentPieceRadius = roundedOuter
                    ? (double.TryParse(radiusBox.Text.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out double rv) ? rv : 0)
                    : 0;
                double currentMargin = double.TryParse(marginBox.Text.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out double mv) ? mv : 5;

                double dynamicExtraHeight = 0;
                if (currentMargin < currentPieceRadius)
                {
                    dynamicExtraHeight = Math.Max(0, currentPieceRadius - currentMargin);
                }

                // Mirrors the default width in CreateTagWithSettings: radius 8 with margin 5 shows
                // 93 × 30, while any radius up to the margin shows 90 × 30.
                double dynamicPieceWidth = TagFixedWidth + dynamicExtraHeight;

                validationText.Text = Loc.F(
                    "View.009",
                    $"Tag {Fmt(dynamicPieceWidth)} × {Fmt(TagFixedHeight)} mm · {totalHoles} foro/i.");
            }

            TextChangedEventHandler updateOnChange = (s, e) => UpdateCreateState();

            widthBox.TextChanged += updateOnChange;
            heightBox.TextChanged += updateOnChange;
            marginBox.TextChanged += updateOnChange;
            radiusBox.TextChanged += updateOnChange;
            textBox.TextChanged += updateOnChange;
            secondaryTextBox.TextChanged += updateOnChange;

            fontCombo.SelectionChanged += (s, e) =>
            {
                UpdateCreateState();
            };

            fontSizeBox.TextChanged += updateOnChange;
            secondaryFontSizeBox.TextChanged += updateOnChange;
            lineGapBox.TextChanged += updateOnChange;
            textMarginBox.TextChanged += updateOnChange;
            textOffsetBox.TextChanged += updateOnChange;
            boldCheck.Checked += (s, e) => UpdateCreateState();
            boldCheck.Unchecked += (s, e) => UpdateCreateState();
            holeDiameterBox.TextChanged += updateOnChange;
            holeSlotLengthBox.TextChanged += updateOnChange;
            holeOffsetBox.TextChanged += updateOnChange;
            columnsBox.TextChanged += updateOnChange;
            rowsBox.TextChanged += updateOnChange;
            gapXBox.TextChanged += updateOnChange;
            gapYBox.TextChanged += updateOnChange;

            holeLayoutCombo.SelectionChanged += (s, e) => UpdateCreateState();
            holeKindCombo.SelectionChanged += (s, e) => UpdateCreateState();
            shapeCombo.SelectionChanged += (s, e) => UpdateCreateState();
            textAlignmentCombo.SelectionChanged += (s, e) => UpdateCreateState();
            holeSideCombo.SelectionChanged += (s, e) => UpdateCreateState();

            innerFrameCheck.Checked += (s, e) => UpdateCreateState();
            innerFrameCheck.Unchecked += (s, e) => UpdateCreateState();
            innerFrameInsetBox.TextChanged += updateOnChange;
            centerCheck.Checked += (s, e) => UpdateCreateState();
            centerCheck.Unchecked += (s, e) => UpdateCreateState();
            dialog.SizeChanged += (s, e) =>
            {
                ConfigureResponsiveTagMaker();
                UpdateCreateState();
            };

            cancelButton.Click += (s, e) => dialog.DialogResult = false;

            createButton.Click += (s, e) =>
            {
                // Range checks for the click. Margin, font sizes, hole diameter and slot length
                // must be at least 0.1, the other distances at least 0, and the counts 1 to 1000.
                // These values only gate the click; the raw texts are passed on and parsed again.
                if (!TryEvaluateDouble(marginBox.Text, out double boxMargin, 0.1, 1000000) ||
                    !TryEvaluateDouble(radiusBox.Text, out double boxRadius, 0, 1000000) ||
                    !TryEvaluateDouble(fontSizeBox.Text, out double fontSize, 0.1, 1000000) ||
                    !TryEvaluateDouble(secondaryFontSizeBox.Text, out double secondaryFontSize, 0.1, 1000000) ||
                    !TryEvaluateDouble(lineGapBox.Text, out double lineGap, 0, 1000000) ||
                    !TryEvaluateDouble(textMarginBox.Text, out double textMargin, 0, 1000000) ||
                    !TryEvaluateDouble(textOffsetBox.Text, out double textOffset, 0, 1000000) ||
                    !TryEvaluateDouble(holeDiameterBox.Text, out double boxHoleDiameter, 0.1, 1000000) ||
                    !TryEvaluateDouble(holeSlotLengthBox.Text, out double boxSlotLength, 0.1, 1000000) ||
                    !TryEvaluateDouble(holeOffsetBox.Text, out double boxHoleOffset, 0, 1000000) ||
                    !TryEvaluateIntegerInput(columnsBox.Text, out int columns, 1, 1000) ||
                    !TryEvaluateIntegerInput(rowsBox.Text, out int rows, 1, 1000) ||
                    !TryEvaluateDouble(gapXBox.Text, out double boxHoleGapX, 0, 1000000) ||
                    !TryEvaluateDouble(gapYBox.Text, out double boxHoleGapY, 0, 1000000))
                {
                    MessageBox.Show(
                        Loc.T("Controlla i numeri del tag: dimensioni e distanze devono essere valori validi e i fori devono restare entro il pezzo."),
                        Loc.T("Crea tag"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                double effectiveHeight = TagFixedHeight;

                // The fixed 30 mm height must leave 10 mm between the two margins. Margin 10
                // passes (30 is not below 30); 10.5 needs 31 and is refused.
                if (effectiveHeight < boxMargin * 2 + 10)
                {
                    MessageBox.Show(
                        Loc.F("Dynamic.213", $"L'altezza totale è troppo bassa. Servono almeno 10 mm tra margine e lato. Attuale: {Fmt(effectiveHeight)} mm."),
                        Loc.T("Crea tag"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                // Width, height, column and row texts go in as null, so CreateTagWithSettings
                // derives the width from radius and margin, uses a 30 mm height and takes the
                // parsed counts. With no font selected, the preferred font is used.
                CreateTagWithSettings(
                    dialog,
                    marginBox.Text,
                    radiusBox.Text,
                    textBox.IsEnabled ? textBox.Text : string.Empty,
                    fontCombo.SelectedItem?.ToString() ?? preferredFont,
                    fontSizeBox.Text,
                    boldCheck.IsChecked == true,
                    holeLayoutCombo.SelectedIndex,
                    holeKindCombo.SelectedIndex,
                    holeDiameterBox.Text,
                    holeSlotLengthBox.Text,
                    holeOffsetBox.Text,
                    columns,
                    rows,
                    gapXBox.Text,
                    gapYBox.Text,
                    shapeCombo.SelectedIndex,
                    textAlignmentCombo.SelectedIndex,
                    centerCheck.IsChecked == true,
                    lineGapBox.Text,
                    textMarginBox.Text,
                    textOffsetBox.Text,
                    holeSideCombo.SelectedIndex == 0,
                    null,
                    null,
                    null,
                    null,
                    innerFrameCheck.IsChecked == true,
                    innerFrameInsetBox.Text,
                    secondaryTextBox.Text,
                    secondaryFontSizeBox.Text);
            };

            dialog.Content = body;

            // Layout and summary are set before showing, so the dialog opens with its optional
            // rows already correct.
            ConfigureResponsiveTagMaker();
            UpdateCreateState();
            dialog.ShowDialog();
        }
    }
}
