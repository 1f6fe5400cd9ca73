/*
 * Builds and runs the keyboard-shortcut editor inside the main window: a searchable list of
 * command rows, grouped under category headers, each with primary and alternative gesture buttons
 * and a per-row reset. The constructor turns the incoming bindings into rows and keeps copies of
 * the bindings whose commands are unavailable, so that TryBuildConfiguration can return them
 * unchanged with the edited ones. Gestures are captured in a small modal window. When a captured
 * gesture already belongs to another row, TryAssignGesture can move it to the new command. Export
 * checks the whole set with TryBuildConfiguration before writing JSON. Import reads a JSON list
 * and pushes its gestures into the visible rows.
 */
#nullable disable
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Mitania.Localization;
using WF = System.Windows.Forms;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        private sealed partial class ShortcutSettingsEditor
        {
            /// <summary>
            /// Rows keyed by command id, ignoring case. Only commands that passed the availability
            /// filter get a row; iteration order follows insertion, which is the definition order.
            /// </summary>
            private readonly Dictionary<string, ShortcutEditorRow> _rows = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Copies of bindings for commands the availability callback rejected. They get no row
            /// and are never edited, reset or imported, but TryBuildConfiguration appends them so
            /// saving does not drop them.
            /// </summary>
            private readonly List<ShortcutBindingConfiguration> _preservedHiddenBindings = [];
            /// <summary>
            /// Holds category header TextBlocks and row borders interleaved in display order.
            /// ApplyFilter finds the headers here by their "category:" tag.
            /// </summary>
            private readonly StackPanel _rowsPanel = new();

            public ShortcutSettingsEditor(
                Window owner,
                Brush panelBackground,
                Brush panelBorder,
                Brush primaryForeground,
                Brush subtleForeground,
                Brush inputBackground,
                Brush inputForeground,
                Brush accentBackground,
                Brush buttonBackground,
                IEnumerable<ShortcutBindingConfiguration> current,
                Func<string, bool> commandAvailability)
            {
                _owner = owner;
                _panelBackground = panelBackground;
                _panelBorder = panelBorder;
                _primaryForeground = primaryForeground;
                _subtleForeground = subtleForeground;
                _inputBackground = inputBackground;
                _inputForeground = inputForeground;
                _accentBackground = accentBackground;
                _buttonBackground = buttonBackground;
                // byId needs one entry per command id: ToDictionary throws on a duplicate key, and
                // the byId indexer in the row loop throws KeyNotFoundException for any visible
                // definition whose id is missing from the normalized list.
                List<ShortcutBindingConfiguration> values = NormalizeShortcutBindings(current);
                Dictionary<string, ShortcutBindingConfiguration> byId = values.ToDictionary(
                    item => item.CommandId,
                    StringComparer.OrdinalIgnoreCase);

                // With a null callback every command counts as available, so nothing is preserved
                // and every definition gets a row.
                if (commandAvailability is not null)
                {
                    // Stores new objects rather than the incoming instances, so later changes to
                    // the caller's list do not reach the preserved values.
                    _preservedHiddenBindings.AddRange(values
                        .Where(item => !commandAvailability(item.CommandId))
                        .Select(item => new ShortcutBindingConfiguration
                        {
                            CommandId = item.CommandId,
                            PrimaryGesture = item.PrimaryGesture,
                            SecondaryGesture = item.SecondaryGesture,
                            IsEnabled = item.IsEnabled
                        }));
                }

                _searchBox = new TextBox
                {
                    Background = inputBackground,
                    Foreground = inputForeground,
                    BorderBrush = panelBorder,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(8, 6, 8, 6),
                    ToolTip = Loc.T("Cerca per nome o categoria")
                };
                // Every text change re-filters at once; there is no delay or batching.
                _searchBox.TextChanged += (_, _) => ApplyFilter();

                Button exportButton = MakeSmallButton("Esporta...");
                exportButton.Click += (_, _) => ExportBindings();
                Button importButton = MakeSmallButton("Importa...");
                importButton.Click += (_, _) => ImportBindings();
                Button resetAll = MakeSmallButton("Ripristina tutte");
                resetAll.Click += (_, _) => ResetToDefaults();

                WrapPanel toolbar = new()
                {
                    Margin = new Thickness(0, 10, 0, 10)
                };
                toolbar.Children.Add(importButton);
                toolbar.Children.Add(exportButton);
                toolbar.Children.Add(resetAll);

                // A header is added whenever the category differs from the previous definition's.
                // Definitions are expected to come grouped by category; a category that shows up
                // again after another one gets a second header.
                string currentCategory = null;
                foreach (ShortcutCommandDefinition definition in ShortcutCommandDefinitions
                             .Where(item => commandAvailability is null || commandAvailability(item.Id)))
                {
                    if (!string.Equals(currentCategory, definition.Category, StringComparison.Ordinal))
                    {
                        currentCategory = definition.Category;
                        _rowsPanel.Children.Add(new TextBlock
                        {
                            Text = definition.Category,
                            Foreground = primaryForeground,
                            FontWeight = FontWeights.SemiBold,
                            FontSize = 14,
                            Margin = new Thickness(0, 14, 0, 6),
                            Tag = "category:" + definition.Category
                        });
                    }

                    // Throws if the normalized bindings have no entry for this definition id.
                    ShortcutBindingConfiguration binding = byId[definition.Id];
                    ShortcutEditorRow row = new(this, definition, binding);
                    _rows[definition.Id] = row;
                    _rowsPanel.Children.Add(row.Root);
                }

                StackPanel layout = new();
                layout.Children.Add(new TextBlock
                {
                    Text = Loc.T(
                        "Le scorciatoie contestuali di sicurezza restano protette: Esc, Canc, Tab, F1, Ctrl temporaneo, comandi Nodi/CAD e input numerici non vengono riassegnati."),
                    Foreground = subtleForeground,
                    TextWrapping = TextWrapping.Wrap
                });
                layout.Children.Add(new TextBlock
                {
                    Text = Loc.T(
                        "Per Avvia lavoro, Test cornice e Arresta lavoro è obbligatorio usare almeno Ctrl, Alt o Shift."),
                    Foreground = subtleForeground,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 4)
                });
                // The note about the Fn key and the Remote microphone appears only when the
                // push-to-talk command is available, or when there is no availability callback.
                if (commandAvailability is null || commandAvailability("remote.voice.push-to-talk"))
                {
                    layout.Children.Add(new TextBlock
                    {
                        Text = Loc.T(
                            "Il tasto Fn puro di molti portatili è gestito dall'hardware e non arriva a Windows. Per attivare il microfono Remote premi F11 una volta, oppure assegna qui un altro tasto rilevabile."),
                        Foreground = subtleForeground,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 4, 0, 10)
                    });
                }
                layout.Children.Add(_searchBox);
                layout.Children.Add(toolbar);
                layout.Children.Add(_rowsPanel);
                // Root is only assigned here, after every child is added, so callers always get
                // the complete layout.
                Root = layout;
            }

            public UIElement Root { get; }

            /// <summary>
            /// The text is passed through Loc.T, so callers give the Italian source string. The
            /// right margin of 8 spaces the toolbar buttons in the WrapPanel.
            /// </summary>
            private Button MakeSmallButton(string text)
            {
                var button = new Button { Content = Loc.T(text), Height = 30, MinWidth = 96, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 0, 10, 0), Background = _buttonBackground, Foreground = _primaryForeground, BorderBrush = _panelBorder, BorderThickness = new Thickness(1), Cursor = Cursors.Hand };
                return button;
            }

            /// <summary>
            /// Resets only the visible rows to their definition defaults. Preserved hidden bindings
            /// keep their stored gestures, and nothing checks defaults against gestures in other
            /// rows.
            /// </summary>
            public void ResetToDefaults()
            {
                foreach (ShortcutEditorRow row in _rows.Values)
                {
                    row.SetGestures(row.Definition.DefaultPrimaryGesture, row.Definition.DefaultSecondaryGesture);
                }
            }

            /// <summary>
            /// Builds the full binding list from the rows plus the preserved hidden bindings, then
            /// checks it. The out list is assigned even when false is returned; it is normalized
            /// only on success, and error is empty on success.
            /// </summary>
            public bool TryBuildConfiguration(
                out List<ShortcutBindingConfiguration> bindings,
                out string error)
            {
                // IsEnabled comes from the gestures: a row with both slots blank is written as
                // disabled. For example, primary "" and secondary null give IsEnabled false.
                bindings = _rows.Values.Select(row => new ShortcutBindingConfiguration
                {
                    CommandId = row.Definition.Id,
                    PrimaryGesture = row.PrimaryGesture,
                    SecondaryGesture = row.SecondaryGesture,
                    IsEnabled = !string.IsNullOrWhiteSpace(row.PrimaryGesture) ||
                                !string.IsNullOrWhiteSpace(row.SecondaryGesture)
                }).ToList();
                // Hidden bindings keep their stored IsEnabled and go through the same checks
                // below, so a visible gesture that clashes with a hidden one is rejected.
                bindings.AddRange(_preservedHiddenBindings.Select(item => new ShortcutBindingConfiguration
                {
                    CommandId = item.CommandId,
                    PrimaryGesture = item.PrimaryGesture,
                    SecondaryGesture = item.SecondaryGesture,
                    IsEnabled = item.IsEnabled
                }));
                // Maps each gesture string already seen (ignoring case) to the title of the
                // command that owns it. This is how the first owner is named in the conflict
                // message.
                var assigned = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (ShortcutBindingConfiguration binding in bindings)
                {
                    // Lookup uses ordinal == on the id, unlike the case-insensitive dictionaries
                    // elsewhere. First throws InvalidOperationException if a binding's id matches
                    // no definition.
                    ShortcutCommandDefinition definition = ShortcutCommandDefinitions.First(item => item.Id == binding.CommandId);
                    foreach (string gesture in new[] { binding.PrimaryGesture, binding.SecondaryGesture }
                                 .Where(value => !string.IsNullOrWhiteSpace(value)))
                    {
                        // The modifier rule applies only to gestures that TryParseShortcutGesture
                        // accepts; an unparseable gesture skips this check and only takes part in
                        // the duplicate check.
                        if (definition.RequiresModifier &&
                            TryParseShortcutGesture(gesture, out ParsedShortcutGesture parsed) &&
                            parsed.Modifiers == ModifierKeys.None)
                        {
                            error = $"La scorciatoia di '{definition.Title}' deve contenere Ctrl, Alt o Shift.";
                            return false;
                        }
                        // Also catches the same gesture in a command's own primary and secondary
                        // slots: with Ctrl+S in both, the second pass finds the first entry, and
                        // the message names the same title twice.
                        if (assigned.TryGetValue(gesture, out string owner))
                        {
                            error = $"La combinazione {FormatShortcutGesture(gesture)} è assegnata sia a '{owner}' sia a '{definition.Title}'.";
                            return false;
                        }
                        assigned[gesture] = definition.Title;
                    }
                }
                // The checked list is normalized again, so the caller gets it in the same shape as
                // the constructor's input.
                bindings = NormalizeShortcutBindings(bindings);
                error = string.Empty;
                return true;
            }

            /// <summary>
            /// Rows are updated first, because the header pass below reads each row's new
            /// visibility.
            /// </summary>
            private void ApplyFilter()
            {
                string search = _searchBox.Text.Trim();
                foreach (ShortcutEditorRow row in _rows.Values)
                {
                    // An empty or whitespace-only search shows every row; otherwise the title or
                    // category must contain the trimmed text, ignoring case by the current
                    // culture.
                    row.Root.Visibility = search.Length == 0 ||
                        row.Definition.Title.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                        row.Definition.Category.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                            ? Visibility.Visible
                            : Visibility.Collapsed;
                }
                // Only TextBlocks tagged "category:" are headers; other TextBlocks in the panel
                // are left alone.
                foreach (TextBlock header in _rowsPanel.Children.OfType<TextBlock>()
                             .Where(block => block.Tag is string tag && tag.StartsWith("category:", StringComparison.Ordinal)))
                {
                    // Removes the "category:" prefix, so a tag of "category:View" gives "View".
                    string category = ((string)header.Tag)["category:".Length..];
                    // A header stays visible only when at least one row of its category is
                    // visible. The category match here is exact and case-sensitive.
                    header.Visibility = _rows.Values.Any(row => row.Definition.Category == category &&
                                                                row.Root.Visibility == Visibility.Visible)
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                }
            }

            private void ExportBindings()
            {
                // Runs the same checks as saving, so a set with conflicts or a missing required
                // modifier is never written; the user sees the error message instead.
                if (!TryBuildConfiguration(out List<ShortcutBindingConfiguration> values, out string error))
                {
                    LocalizedMessageBox.Show(_owner, error, "Scorciatoie", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // AddExtension with DefaultExt adds ".json" when the typed name has no extension.
                var dialog = new SaveFileDialog
                {
                    Title = Loc.T("Esporta scorciatoie Vectorforge"),
                    Filter = Loc.K("Shortcuts.ExportFilter"),
                    FileName = "Vectorforge_scorciatoie.vfshortcuts.json",
                    AddExtension = true,
                    DefaultExt = ".json"
                };
                // ShowDialog returns bool?, so a closed or cancelled dialog (false or null) ends
                // the export quietly.
                if (dialog.ShowDialog(_owner) != true)
                {
                    return;
                }
                try
                {
                    // The file holds the result of TryBuildConfiguration, so the export includes
                    // the preserved hidden bindings.
                    File.WriteAllText(
                        dialog.FileName,
                        JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
                }
                catch (Exception ex)
                {
                    LocalizedMessageBox.Show(_owner, Loc.F("Dynamic.158", $"Esportazione non riuscita.\n\n{ex.Message}"), "Scorciatoie", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            /// <summary>
            /// Imported gestures replace the visible rows' gestures only. Hidden bindings are left
            /// as they are, and no conflict check runs here; conflicts are caught the next time
            /// TryBuildConfiguration runs.
            /// </summary>
            private void ImportBindings()
            {
                var dialog = new OpenFileDialog
                {
                    Title = Loc.T("Importa scorciatoie Vectorforge"),
                    Filter = Loc.K("Shortcuts.ImportFilter"),
                    CheckFileExists = true
                };
                if (dialog.ShowDialog(_owner) != true)
                {
                    return;
                }
                try
                {
                    string json = File.ReadAllText(dialog.FileName);
                    // Deserialization errors, a duplicate id after normalization, and a visible
                    // command missing from the result all throw inside the try block and end in
                    // the failure message.
                    List<ShortcutBindingConfiguration> imported = NormalizeShortcutBindings(
                        JsonSerializer.Deserialize<List<ShortcutBindingConfiguration>>(json));
                    Dictionary<string, ShortcutBindingConfiguration> byId = imported.ToDictionary(
                        item => item.CommandId,
                        StringComparer.OrdinalIgnoreCase);
                    foreach (ShortcutEditorRow row in _rows.Values)
                    {
                        // Throws KeyNotFoundException if the imported list, after normalization,
                        // has no entry for this row's command; the catch below reports it.
                        ShortcutBindingConfiguration value = byId[row.Definition.Id];
                        row.SetGestures(value.PrimaryGesture, value.SecondaryGesture);
                    }
                }
                catch (Exception ex)
                {
                    LocalizedMessageBox.Show(_owner, Loc.F("Dynamic.159", $"Importazione non riuscita.\n\n{ex.Message}"), "Scorciatoie", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            /// <summary>
            /// Puts a gesture into one slot of the target row. Another row that already holds it,
            /// in either slot and ignoring case, must give it up with the user's consent. Returns
            /// false, changing nothing, when the user declines.
            /// </summary>
            private bool TryAssignGesture(ShortcutEditorRow target, bool secondary, string gesture)
            {
                foreach (ShortcutEditorRow other in _rows.Values)
                {
                    // The target's own row is skipped, so the same gesture in its other slot is
                    // not caught here; TryBuildConfiguration rejects that case later.
                    if (ReferenceEquals(other, target))
                    {
                        continue;
                    }
                    bool primaryConflict =
                        string.Equals(other.PrimaryGesture, gesture, StringComparison.OrdinalIgnoreCase);
                    bool secondaryConflict =
                        string.Equals(other.SecondaryGesture, gesture, StringComparison.OrdinalIgnoreCase);
                    if (primaryConflict || secondaryConflict)
                    {
                        var result = LocalizedMessageBox.Show(
                            _owner,
                            Loc.F("Dynamic.160", $"{FormatShortcutGesture(gesture)} è già assegnata a '{other.Definition.Title}'.\n\nVuoi spostarla sul comando '{target.Definition.Title}'?"),
                            "Scorciatoia già utilizzata",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);
                        if (result != MessageBoxResult.Yes)
                        {
                            return false;
                        }
                        // Only the slot that matched is cleared, or both slots if the other row
                        // held the gesture twice.
                        if (primaryConflict)
                        {
                            other.SetPrimary(string.Empty);
                        }
                        if (secondaryConflict)
                        {
                            other.SetSecondary(string.Empty);
                        }
                        // The scan stops after the first conflicting row, so at most one other row
                        // is asked and cleared for each assignment.
                        break;
                    }
                }
                // The target slot is written only after any conflict has been resolved, and also
                // when no conflict was found.
                if (secondary)
                {
                    target.SetSecondary(gesture);
                }
                else
                {
                    target.SetPrimary(gesture);
                }
                return true;
            }

            /// <summary>
            /// Shows a modal capture window and returns null when it is cancelled or closed, an
            /// empty string when Backspace is pressed alone (clear the slot), or the serialized
            /// gesture otherwise.
            /// </summary>
            private string CaptureGesture(ShortcutCommandDefinition definition)
            {
                var capture = new Window
                {
                    Title = Loc.F("RuntimeUI.011", $"Scorciatoia - {definition.Title}"),
                    Owner = _owner,
                    Width = 430,
                    Height = 210,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Background = _panelBackground,
                    Foreground = _primaryForeground
                };
                var valueText = new TextBlock
                {
                    Text = Loc.T("Premi la combinazione desiderata"),
                    FontSize = 18,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = _primaryForeground,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 16, 0, 8)
                };
                var helpText = new TextBlock
                {
                    Text = Loc.T("Esc annulla. Backspace cancella l'assegnazione."),
                    Foreground = _subtleForeground,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                // Set by the key handler before DialogResult is set; setting DialogResult closes
                // the modal window, so ShowDialog then returns.
                string result = null;
                capture.PreviewKeyDown += (_, e) =>
                {
                    // While Alt is held, WPF reports Key.System and puts the real key in
                    // SystemKey. Without this, Alt+F would be captured as Key.System.
                    Key key = e.Key == Key.System ? e.SystemKey : e.Key;
                    // A lone Ctrl, Alt or Shift press is swallowed, and the window keeps waiting
                    // for the main key.
                    if (IsModifierKey(key))
                    {
                        e.Handled = true;
                        return;
                    }
                    // Esc always cancels, even with modifiers held, so Esc itself can never be
                    // captured.
                    if (key == Key.Escape)
                    {
                        capture.DialogResult = false;
                        e.Handled = true;
                        return;
                    }
                    ModifierKeys modifiers = Keyboard.Modifiers;
                    // Any combination that includes the Windows key is refused; the window stays
                    // open for another try.
                    if (modifiers.HasFlag(ModifierKeys.Windows))
                    {
                        valueText.Text = Loc.T("Il tasto Windows non è utilizzabile");
                        e.Handled = true;
                        return;
                    }
                    // Only Ctrl, Alt and Shift are kept, so Ctrl+Shift+K keeps both modifiers and
                    // any other flags are dropped.
                    ModifierKeys supported = modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift);
                    // Plain Backspace clears the slot. With a modifier, such as Ctrl+Backspace, it
                    // goes on through the checks below and can become a gesture.
                    if (key == Key.Back && supported == ModifierKeys.None)
                    {
                        result = string.Empty;
                        capture.DialogResult = true;
                        e.Handled = true;
                        return;
                    }
                    // Reserved keys are refused before the modifier check, so adding Ctrl does not
                    // make them usable.
                    if (IsReservedShortcutKey(key))
                    {
                        valueText.Text = Loc.T("Tasto riservato da Vectorforge");
                        e.Handled = true;
                        return;
                    }
                    // Commands that need a modifier refuse a bare key here, and
                    // TryBuildConfiguration checks the same rule again on save.
                    if (definition.RequiresModifier && supported == ModifierKeys.None)
                    {
                        valueText.Text = Loc.T("Aggiungi Ctrl, Alt o Shift");
                        e.Handled = true;
                        return;
                    }
                    // The gesture is shown in its formatted form just before the window closes on
                    // success.
                    result = SerializeShortcutGesture(key, supported);
                    valueText.Text = FormatShortcutGesture(result);
                    capture.DialogResult = true;
                    e.Handled = true;
                };
                var content = new StackPanel { Margin = new Thickness(18) };
                content.Children.Add(valueText);
                content.Children.Add(helpText);
                capture.Content = content;
                // Focusing the window on load makes key presses reach its PreviewKeyDown handler.
                capture.Loaded += (_, _) => capture.Focus();
                return capture.ShowDialog() == true ? result : null;
            }

            private sealed partial class ShortcutEditorRow
            {
                /// <summary>
                /// Parent editor, used for its brushes when the row's controls are built.
                /// </summary>
                private readonly ShortcutSettingsEditor _owner;
                private readonly Button _primaryButton;
                private readonly Button _secondaryButton;

                /// <summary>
                /// Starts the row from the given binding's gestures. _owner must be set before
                /// CreateGestureButton runs, because that method reads the owner's brushes.
                /// </summary>
                public ShortcutEditorRow(
                    ShortcutSettingsEditor owner,
                    ShortcutCommandDefinition definition,
                    ShortcutBindingConfiguration value)
                {
                    _owner = owner;
                    Definition = definition;
                    PrimaryGesture = value.PrimaryGesture;
                    SecondaryGesture = value.SecondaryGesture;

                    Grid grid = new()
                    {
                        Margin = new Thickness(0, 0, 0, 6)
                    };
                    // Four columns: the title takes the remaining width, the two gesture buttons
                    // get 170 each, and the reset button 64.
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });

                    var title = new TextBlock
                    {
                        Text = definition.Title,
                        Foreground = owner._primaryForeground,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 10, 0)
                    };
                    grid.Children.Add(title);

                    _primaryButton = CreateGestureButton();
                    _primaryButton.ToolTip = Loc.T("Scorciatoia principale");
                    // The flag passed to Capture selects the slot: false for the primary button,
                    // true for the alternative button.
                    _primaryButton.Click += (_, _) => Capture(false);
                    Grid.SetColumn(_primaryButton, 1);
                    grid.Children.Add(_primaryButton);

                    _secondaryButton = CreateGestureButton();
                    _secondaryButton.ToolTip = Loc.T("Scorciatoia alternativa");
                    _secondaryButton.Click += (_, _) => Capture(true);
                    Grid.SetColumn(_secondaryButton, 2);
                    grid.Children.Add(_secondaryButton);

                    Button reset = new()
                    {
                        Content = Loc.T("↺"),
                        Width = 52,
                        Height = 30,
                        Margin = new Thickness(6, 0, 0, 0),
                        Background = owner._buttonBackground,
                        Foreground = owner._primaryForeground,
                        BorderBrush = owner._panelBorder,
                        BorderThickness = new Thickness(1),
                        ToolTip = Loc.T("Ripristina questa scorciatoia"),
                        Cursor = Cursors.Hand
                    };
                    // Restores this one command to its definition defaults, with no prompt.
                    reset.Click += (_, _) =>
                    {
                        SetGestures(definition.DefaultPrimaryGesture, definition.DefaultSecondaryGesture);
                    };
                    Grid.SetColumn(reset, 3);
                    grid.Children.Add(reset);

                    Root = new Border
                    {
                        Background = owner._inputBackground,
                        BorderBrush = owner._panelBorder,
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(5),
                        Padding = new Thickness(10, 7, 8, 7),
                        Child = grid
                    };
                    // Runs after both gesture buttons exist, since it updates their content from
                    // the current gestures.
                    RefreshButtons();
                }

                public ShortcutCommandDefinition Definition { get; }
                public Border Root { get; }
                /// <summary>
                /// The setters are private, so only code inside the row can change the gestures.
                /// </summary>
                public string PrimaryGesture { get; private set; }
                public string SecondaryGesture { get; private set; }

                /// <summary>
                /// Reads brushes through _owner, so this method only works after the constructor
                /// has assigned the owner.
                /// </summary>
                private Button CreateGestureButton()
                {
                    return new Button
                    {
                        Height = 30,
                        Margin = new Thickness(4, 0, 0, 0),
                        Padding = new Thickness(8, 0, 8, 0),
                        Background = _owner._buttonBackground,
                        Foreground = _owner._inputForeground,
                        BorderBrush = _owner._panelBorder,
                        BorderThickness = new Thickness(1),
                        Cursor = Cursors.Hand
                    };
                }
            }
        }
    }
}
