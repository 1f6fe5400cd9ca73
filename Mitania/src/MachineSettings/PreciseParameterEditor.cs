/*
 * A WPF card that edits one controller parameter described by a GrblParameterDefinition. It offers
 * a slider, a text box with −/+ buttons, a reset button, a help button and status lines. The owner
 * supplies the value read from the machine through SetSnapshotValue. A null or non-finite value
 * marks the parameter unsupported and disables the card. SetBusy and SetDangerUnlocked gate
 * editing. Slider drags, typing, nudges and reset all go through SetCurrentValue. That method
 * quantizes unless told to preserve the value exactly, syncs the slider and text under the
 * _updating guard, refreshes the visuals and raises ValueChanged only when the value really moved.
 * IsModified compares the edited value with the snapshot.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Mitania.Localization;

namespace Mitania.MachineSettings;

internal sealed class PreciseParameterEditor : UserControl
{
    private readonly GrblSettingsPalette _palette;
    private readonly Border _card;
    private readonly Slider _slider;
    private readonly TextBox _valueBox;
    private readonly Button _minusButton;
    private readonly Button _plusButton;
    private readonly Button _resetButton;
    private readonly Button _helpButton;
    private readonly TextBlock _stateText;
    private readonly TextBlock _valueMeaningText;
    private readonly Border _riskBadge;
    private readonly TextBlock _riskBadgeText;
    /// <summary>
    /// The value captured by the last SetSnapshotValue. It is null while unsupported, and it is
    /// both the reset target and the baseline for IsModified.
    /// </summary>
    private double? _originalValue;
    /// <summary>
    /// The value being edited. While unsupported it holds Definition.Minimum only so the slider has
    /// a legal position.
    /// </summary>
    private double _currentValue;
    private bool _supported;
    /// <summary>
    /// Only consulted for definitions whose Risk is Critical; other risks are editable regardless.
    /// </summary>
    private bool _dangerUnlocked;
    private bool _busy;
    /// <summary>
    /// Set while this code writes slider properties, so Slider_ValueChanged ignores those
    /// programmatic changes instead of re-quantizing them and raising ValueChanged.
    /// </summary>
    private bool _updating;

    /// <summary>
    /// Builds a four-row grid: a header with code badge, title, description, help and risk badge;
    /// the slider; the input row; and the value-meaning line. It finishes unsupported and disabled
    /// until the owner provides a snapshot.
    /// </summary>
    public PreciseParameterEditor(GrblParameterDefinition definition, GrblSettingsPalette palette)
    {
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
        _palette = palette ?? throw new ArgumentNullException(nameof(palette));

        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        Margin = new Thickness(0, 0, 0, 12);

        _card = new Border
        {
            Background = palette.PanelBackground,
            BorderBrush = palette.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(16, 14, 16, 14)
        };
        Content = _card;

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _card.Child = root;

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        var codeBadge = new Border
        {
            Background = palette.AccentSoft,
            BorderBrush = palette.Accent,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(7, 3, 7, 3),
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = definition.Code,
                Foreground = palette.Accent,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Consolas")
            }
        };
        header.Children.Add(codeBadge);

        var titleStack = new StackPanel();
        Grid.SetColumn(titleStack, 1);
        header.Children.Add(titleStack);

        titleStack.Children.Add(new TextBlock
        {
            Text = definition.Name,
            Foreground = palette.PrimaryText,
            FontWeight = FontWeights.SemiBold,
            FontSize = 14.5,
            TextWrapping = TextWrapping.Wrap
        });
        titleStack.Children.Add(new TextBlock
        {
            Text = definition.Description,
            Foreground = palette.SecondaryText,
            FontSize = 12,
            Margin = new Thickness(0, 3, 12, 0),
            TextWrapping = TextWrapping.Wrap
        });

        _helpButton = GrblSettingsButtonFactory.Create(
            "?",
            32,
            32,
            new Thickness(8, 3, 8, 3),
            new Thickness(8, 0, 9, 0),
            _palette,
            fontWeight: FontWeights.Bold);
        _helpButton.ToolTip = Loc.T("Spiegazione completa, effetti e rischi di questo parametro.");
        _helpButton.VerticalAlignment = VerticalAlignment.Top;
        _helpButton.Click += (_, _) => OpenHelpDialog();
        Grid.SetColumn(_helpButton, 2);
        header.Children.Add(_helpButton);

        _riskBadgeText = new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            FontSize = 11
        };
        _riskBadge = new Border
        {
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(7, 3, 7, 3),
            VerticalAlignment = VerticalAlignment.Top,
            Child = _riskBadgeText
        };
        Grid.SetColumn(_riskBadge, 3);
        header.Children.Add(_riskBadge);

        ConfigureRiskBadge();

        // SmallChange and TickFrequency are floored at 0.000001 so a zero step never yields a zero
        // interval. When NudgeStep is negative, the Math.Max keeps LargeChange at NudgeStep rather
        // than ten times it. Tick snapping is off only for Continuous editors.
        _slider = new Slider
        {
            Minimum = definition.Minimum,
            Maximum = definition.Maximum,
            SmallChange = Math.Max(definition.NudgeStep, 0.000001),
            LargeChange = Math.Max(definition.NudgeStep * 10, definition.NudgeStep),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 14, 14, 4),
            IsMoveToPointEnabled = true,
            IsSnapToTickEnabled = definition.EditorKind != GrblParameterEditorKind.Continuous,
            TickFrequency = Math.Max(definition.Step, 0.000001)
        };
        _slider.ValueChanged += Slider_ValueChanged;
        Grid.SetRow(_slider, 1);
        root.Children.Add(_slider);

        var inputGrid = new Grid
        {
            Margin = new Thickness(0, 8, 0, 0)
        };
        inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(inputGrid, 2);
        root.Children.Add(inputGrid);

        _minusButton = CreateButton("−", 36);
        _minusButton.ToolTip = Loc.T("Diminuisci. Ctrl = passo fine, Shift = passo grande.");
        _minusButton.Click += (_, _) => Nudge(-1);
        inputGrid.Children.Add(_minusButton);

        _valueBox = new TextBox
        {
            MinWidth = 140,
            Height = 34,
            Margin = new Thickness(6, 0, 6, 0),
            Padding = new Thickness(8, 5, 8, 5),
            HorizontalContentAlignment = HorizontalAlignment.Right,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = palette.InputBackground,
            Foreground = palette.PrimaryText,
            BorderBrush = palette.Border,
            BorderThickness = new Thickness(1),
            FontFamily = new FontFamily("Consolas"),
            FontWeight = FontWeights.SemiBold,
            ToolTip = Loc.T("Puoi scrivere il valore direttamente. Invio applica il valore al controllo, non ancora alla macchina.")
        };
        // Losing focus commits without a message box. Invalid text is reverted by CommitText to
        // the current value rather than reported.
        _valueBox.LostKeyboardFocus += (_, _) => CommitText(silent: true);
        _valueBox.KeyDown += ValueBox_KeyDown;
        // Only acts while the box has keyboard focus. Marking the event handled keeps a
        // surrounding scroll viewer from scrolling at the same time.
        _valueBox.PreviewMouseWheel += ValueBox_PreviewMouseWheel;
        Grid.SetColumn(_valueBox, 1);
        inputGrid.Children.Add(_valueBox);

        var unitText = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(definition.Unit) ? string.Empty : definition.Unit,
            Foreground = palette.SecondaryText,
            MinWidth = 58,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(unitText, 2);
        inputGrid.Children.Add(unitText);

        _plusButton = CreateButton("+", 36);
        _plusButton.ToolTip = Loc.T("Aumenta. Ctrl = passo fine, Shift = passo grande.");
        _plusButton.Click += (_, _) => Nudge(1);
        Grid.SetColumn(_plusButton, 3);
        inputGrid.Children.Add(_plusButton);

        _resetButton = CreateButton("Ripristina", 92);
        _resetButton.Margin = new Thickness(8, 0, 0, 0);
        _resetButton.Click += (_, _) => ResetToOriginal();
        Grid.SetColumn(_resetButton, 4);
        inputGrid.Children.Add(_resetButton);

        _stateText = new TextBlock
        {
            Foreground = palette.SecondaryText,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(_stateText, 5);
        inputGrid.Children.Add(_stateText);

        _valueMeaningText = new TextBlock
        {
            Foreground = palette.SecondaryText,
            FontSize = 11.5,
            Margin = new Thickness(0, 9, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetRow(_valueMeaningText, 3);
        root.Children.Add(_valueMeaningText);

        // Starts in the unsupported state, so every input is disabled and the text shows "—".
        SetSnapshotValue(null);
    }

    public event EventHandler? ValueChanged;

    public GrblParameterDefinition Definition { get; }
    public bool IsSupported => _supported;

    /// <summary>
    /// False when unsupported or without a snapshot. Uses the definition's IsEquivalent rather than
    /// exact equality, so values the definition treats as equal do not count as edits.
    /// </summary>
    public bool IsModified
        => _supported && _originalValue.HasValue && !Definition.IsEquivalent(_originalValue.Value, _currentValue);

    public double CurrentValue => _currentValue;

    /// <summary>
    /// Joins the descriptive fields with spaces into one string for filtering; null fields
    /// contribute empty text.
    /// </summary>
    public string SearchText => string.Join(" ",
        Definition.Code,
        Definition.Name,
        Definition.Description,
        Definition.Category,
        Definition.Unit,
        Definition.BitMaskHelp);

    /// <summary>
    /// Replaces the baseline and the current value together. It deliberately raises no
    /// ValueChanged, since loading from the machine is not an edit.
    /// </summary>
    public void SetSnapshotValue(double? value)
    {
        _updating = true;
        try
        {
            _supported = value.HasValue && double.IsFinite(value.Value);
            _originalValue = _supported ? value!.Value : null;
            _currentValue = _supported ? value!.Value : Definition.Minimum;

            // The slider range is widened to include the snapshot. With a range of 0–100 and a
            // snapshot of 250, the slider maximum becomes 250 so the thumb can show it.
            _slider.Minimum = _supported ? Math.Min(Definition.Minimum, _currentValue) : Definition.Minimum;
            _slider.Maximum = _supported ? Math.Max(Definition.Maximum, _currentValue) : Definition.Maximum;
            _slider.Value = _currentValue;
            _valueBox.Text = _supported ? FormatValue(_currentValue) : "—";
        }
        finally
        {
            _updating = false;
        }

        // Called after _updating is cleared so the card reflects the new supported state and
        // baseline.
        UpdateVisualState();
    }

    public void SetDangerUnlocked(bool unlocked)
    {
        _dangerUnlocked = unlocked;
        UpdateVisualState();
    }

    public void SetBusy(bool busy)
    {
        _busy = busy;
        UpdateVisualState();
    }

    /// <summary>
    /// Parses the text box and applies it. It returns true with an empty error for unsupported
    /// parameters, so a caller committing every editor can skip them. It does not check CanEdit;
    /// CommitText does. Example with range 0–100 and snapshot 250: "250" is accepted and restored
    /// exactly, while "300" gives the range error. In-range values are quantized by
    /// SetCurrentValue.
    /// </summary>
    public bool TryCommit(out string error)
    {
        error = string.Empty;
        if (!_supported)
        {
            return true;
        }

        if (!TryParseValue(_valueBox.Text, out double value))
        {
            error = Definition.Code + " contiene un valore non valido.";
            return false;
        }

        if (value < Definition.Minimum || value > Definition.Maximum)
        {
            // A snapshot value can legitimately be outside the conservative UI
            // range.  Keeping it unchanged must not be blocked; editing it to an
            // out-of-range value still is.
            if (_originalValue.HasValue && Definition.IsEquivalent(value, _originalValue.Value))
            {
                SetCurrentValue(_originalValue.Value, raiseEvent: true, preserveExact: true);
                return true;
            }

            error = Definition.Code + " deve essere compreso tra "
                + FormatValue(Definition.Minimum) + " e " + FormatValue(Definition.Maximum) + ".";
            return false;
        }

        SetCurrentValue(value, raiseEvent: true);
        return true;
    }

    /// <summary>
    /// Does nothing when there is no snapshot to restore.
    /// </summary>
    public void ResetToOriginal()
    {
        if (!_supported || !_originalValue.HasValue)
        {
            return;
        }

        // Restore the exact bytes captured from the controller.  A snapshot may
        // legitimately contain values outside the UI slider range; quantizing
        // Reset would turn that snapshot into a different configuration.
        SetCurrentValue(_originalValue.Value, raiseEvent: true, preserveExact: true);
    }

    /// <summary>
    /// Ignores changes made by this code and changes on an unsupported card. A user drag is
    /// quantized by SetCurrentValue, which then writes the snapped value back into the slider under
    /// the guard.
    /// </summary>
    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updating || !_supported)
        {
            return;
        }

        SetCurrentValue(e.NewValue, raiseEvent: true);
    }

    /// <summary>
    /// Enter commits with error reporting; Up and Down nudge by one step. Escape discards typed
    /// text by reformatting the current value, which stays unchanged.
    /// </summary>
    private void ValueBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            CommitText(silent: false);
            // Selecting all lets the next keystrokes replace the value instead of appending to it.
            _valueBox.SelectAll();
            return;
        }

        if (e.Key == Key.Up)
        {
            e.Handled = true;
            Nudge(1);
            return;
        }

        if (e.Key == Key.Down)
        {
            e.Handled = true;
            Nudge(-1);
            return;
        }

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            _valueBox.Text = FormatValue(_currentValue);
            _valueBox.SelectAll();
        }
    }

    private void ValueBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!_valueBox.IsKeyboardFocusWithin)
        {
            return;
        }

        e.Handled = true;
        Nudge(e.Delta >= 0 ? 1 : -1);
    }

    /// <summary>
    /// Ctrl picks the fine Step, Shift picks ten nudge steps, and Ctrl wins when both are held. The
    /// result is clamped to the definition range. Example: current 5, NudgeStep 1, Shift with
    /// direction −1 gives −5, clamped to a Minimum of 0. A snapshot above Maximum is pulled back
    /// into range by any nudge.
    /// </summary>
    private void Nudge(int direction)
    {
        if (!_supported || !CanEdit())
        {
            return;
        }

        double step = Definition.NudgeStep;
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            step = Definition.Step;
        }
        else if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
        {
            step = Definition.NudgeStep * 10;
        }

        if (Definition.EditorKind == GrblParameterEditorKind.Toggle)
        {
            // Toggles ignore direction and step: any value of 0.5 or more counts as on and flips
            // to 0, anything lower flips to 1.
            SetCurrentValue(_currentValue >= 0.5 ? 0 : 1, raiseEvent: true);
            return;
        }

        double value = Math.Clamp(_currentValue + direction * step, Definition.Minimum, Definition.Maximum);
        SetCurrentValue(value, raiseEvent: true);
    }

    /// <summary>
    /// Skipped when unsupported or not editable, so text typed while the card is locked or busy is
    /// not applied.
    /// </summary>
    private void CommitText(bool silent)
    {
        if (!_supported || !CanEdit())
        {
            return;
        }

        // In the non-silent path a failed commit shows the error and refocuses the box with the
        // bad text still in it, so the user can correct it.
        if (!TryCommit(out string error) && !silent)
        {
            LocalizedMessageBox.Show(error, "Valore non valido", MessageBoxButton.OK, MessageBoxImage.Warning);
            _valueBox.Focus();
            _valueBox.SelectAll();
            return;
        }

        // The error is non-blank only after a failed TryCommit. Reaching this line with an error
        // therefore means silent mode, and the box is reverted to the last good value.
        if (!string.IsNullOrWhiteSpace(error))
        {
            _valueBox.Text = FormatValue(_currentValue);
        }
    }

    /// <summary>
    /// Pass preserveExact only for values taken from the snapshot; everything else is snapped by
    /// Definition.Quantize.
    /// </summary>
    private void SetCurrentValue(double value, bool raiseEvent, bool preserveExact = false)
    {
        // Reset keeps the original controller representation. Quantizing a
        // firmware snapshot to the visible slider resolution would change it.
        double next = preserveExact ? value : Definition.Quantize(value);
        // Compared against the previous value before it is overwritten. Re-committing unchanged
        // text therefore does not notify listeners.
        bool changed = !Definition.IsEquivalent(next, _currentValue);

        _updating = true;
        try
        {
            _currentValue = next;
            // The slider range is widened to include the new value so setting slider.Value cannot
            // be coerced to a different number.
            _slider.Minimum = Math.Min(Definition.Minimum, next);
            _slider.Maximum = Math.Max(Definition.Maximum, next);
            _slider.Value = next;
            _valueBox.Text = FormatValue(next);
        }
        finally
        {
            _updating = false;
        }

        // Visuals are refreshed and the guard is released before the event fires, so handlers see
        // a consistent card and IsModified.
        UpdateVisualState();
        if (changed && raiseEvent)
        {
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Enables inputs from CanEdit, and enables reset only when there is also a modification. The
    /// status line has a priority: busy first, then a locked Critical parameter, then modified,
    /// then unchanged. An unsupported card is dimmed and returns early, leaving the meaning line on
    /// the not-detected text.
    /// </summary>
    private void UpdateVisualState()
    {
        bool editable = CanEdit();
        _slider.IsEnabled = editable;
        _valueBox.IsEnabled = editable;
        _minusButton.IsEnabled = editable;
        _plusButton.IsEnabled = editable;
        _resetButton.IsEnabled = editable && IsModified;

        if (!_supported)
        {
            _stateText.Text = Loc.T("Non rilevato dal firmware");
            _stateText.Foreground = _palette.DisabledText;
            _valueMeaningText.Text = Loc.T("Questo parametro resterà disabilitato: Vectorforge non invia impostazioni che la macchina non ha dichiarato.");
            _card.BorderBrush = _palette.Border;
            Opacity = 0.72;
            return;
        }

        Opacity = 1;
        if (_busy)
        {
            _stateText.Text = Loc.T("Operazione in corso...");
            _stateText.Foreground = _palette.SecondaryText;
        }
        else if (Definition.Risk == GrblParameterRisk.Critical && !_dangerUnlocked)
        {
            _stateText.Text = Loc.T("Bloccato per sicurezza");
            _stateText.Foreground = _palette.Danger;
        }
        else if (IsModified)
        {
            _stateText.Text = Loc.T("Modificato · originale ") + FormatValue(_originalValue!.Value);
            _stateText.Foreground = _palette.Warning;
        }
        else
        {
            _stateText.Text = Loc.T("Valore letto dalla macchina");
            _stateText.Foreground = _palette.Success;
        }

        _card.BorderBrush = IsModified ? _palette.Warning : _palette.Border;
        _valueMeaningText.Text = BuildValueMeaning();
    }

    /// <summary>
    /// Editing needs a supported value and no busy operation. Critical-risk parameters also need
    /// the danger unlock.
    /// </summary>
    private bool CanEdit()
        => _supported
            && !_busy
            && (Definition.Risk != GrblParameterRisk.Critical || _dangerUnlocked);

    /// <summary>
    /// Toggle values of 0.5 or more read as active. Bit masks are rounded and shown in binary. For
    /// example, 5 becomes "101" with axes "X Z". A mask above 7, such as 12, is padded to eight
    /// bits, "00001100", and shows no axes. Other kinds describe the definition's range and steps.
    /// </summary>
    private string BuildValueMeaning()
    {
        if (Definition.EditorKind == GrblParameterEditorKind.Toggle)
        {
            return _currentValue >= 0.5 ? "Stato: ATTIVO (1)" : "Stato: DISATTIVO (0)";
        }

        if (Definition.EditorKind == GrblParameterEditorKind.BitMask)
        {
            // Rounding away from zero turns a stored 2.5 into 3 rather than 2.
            int mask = (int)Math.Round(_currentValue, MidpointRounding.AwayFromZero);
            string bits = Convert.ToString(mask, 2).PadLeft(mask <= 7 ? 3 : 8, '0');
            string axes = mask <= 7 ? " · assi: " + BuildAxes(mask) : string.Empty;
            return "Maschera: " + mask + " · binario " + bits + axes + ". " + Definition.BitMaskHelp;
        }

        return "Intervallo visuale: " + FormatValue(Definition.Minimum)
            + " – " + FormatValue(Definition.Maximum) + " " + Definition.Unit
            + ". Passo pulsanti: " + FormatValue(Definition.NudgeStep)
            + "; con Ctrl: " + FormatValue(Definition.Step) + ".";
    }

    /// <summary>
    /// Maps bits 0, 1 and 2 to X, Y and Z and ignores higher bits. It returns "nessuno" when none
    /// of the three is set.
    /// </summary>
    private static string BuildAxes(int mask)
    {
        string axes = string.Empty;
        if ((mask & 1) != 0)
        {
            axes += "X ";
        }

        if ((mask & 2) != 0)
        {
            axes += "Y ";
        }

        if ((mask & 4) != 0)
        {
            axes += "Z ";
        }

        return string.IsNullOrWhiteSpace(axes) ? "nessuno" : axes.TrimEnd();
    }

    /// <summary>
    /// Called once from the constructor. Critical, Caution and every other risk get red, amber and
    /// green styling respectively.
    /// </summary>
    private void ConfigureRiskBadge()
    {
        switch (Definition.Risk)
        {
            case GrblParameterRisk.Critical:
                _riskBadgeText.Text = Loc.T("DELICATO");
                _riskBadgeText.Foreground = _palette.Danger;
                _riskBadge.Background = _palette.PanelInnerBackground;
                _riskBadge.BorderBrush = _palette.Danger;
                _riskBadge.BorderThickness = new Thickness(1);
                break;
            case GrblParameterRisk.Caution:
                _riskBadgeText.Text = Loc.T("MACCHINA");
                _riskBadgeText.Foreground = _palette.Warning;
                _riskBadge.Background = _palette.PanelInnerBackground;
                _riskBadge.BorderBrush = _palette.Warning;
                _riskBadge.BorderThickness = new Thickness(1);
                break;
            default:
                _riskBadgeText.Text = Loc.T("STANDARD");
                _riskBadgeText.Foreground = _palette.Success;
                _riskBadge.Background = _palette.PanelInnerBackground;
                _riskBadge.BorderBrush = _palette.Success;
                _riskBadge.BorderThickness = new Thickness(1);
                break;
        }
    }

    private void OpenHelpDialog()
    {
        // Passes null as the current value when unsupported, so the help window is not shown the
        // placeholder Minimum.
        var dialog = new GrblParameterHelpWindow(Definition, _palette, _supported ? _currentValue : null);
        // The owner is set only when the control is hosted in a window, tying the modal dialog to
        // it.
        Window? owner = Window.GetWindow(this);
        if (owner != null)
        {
            dialog.Owner = owner;
        }

        dialog.ShowDialog();
    }

    private Button CreateButton(string text, double minWidth)
    {
        var button = GrblSettingsButtonFactory.Create(
            text,
            minWidth,
            34,
            new Thickness(9, 4, 9, 4),
            new Thickness(0),
            _palette);
        button.VerticalAlignment = VerticalAlignment.Center;
        return button;
    }

    /// <summary>
    /// Toggle and bit-mask values are shown as whole numbers. Other kinds use Definition.Decimals
    /// fixed places in the current culture. For example, Decimals 3 formats 1.5 as "1.500", or
    /// "1,500" where the comma is the decimal separator.
    /// </summary>
    private string FormatValue(double value)
    {
        if (Definition.EditorKind == GrblParameterEditorKind.BitMask
            || Definition.EditorKind == GrblParameterEditorKind.Toggle)
        {
            return Math.Round(value, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.CurrentCulture);
        }

        string format = Definition.Decimals <= 0 ? "0" : "0." + new string('0', Definition.Decimals);
        return value.ToString(format, CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Rejects infinities and NaN even when they parse. Example: under a culture using a dot
    /// decimal, "1,5" fails the first attempt because NumberStyles.Float does not allow thousands
    /// separators. It becomes "1.5" on the second attempt and parses as 1.5.
    /// </summary>
    private static bool TryParseValue(string? text, out double value)
    {
        string candidate = (text ?? string.Empty).Trim();

        // The user's culture is tried first; a comma is then accepted as the
        // decimal separator in the invariant form.
        if (double.TryParse(candidate, NumberStyles.Float, CultureInfo.CurrentCulture, out value) && double.IsFinite(value))
        {
            return true;
        }

        candidate = candidate.Replace(',', '.');
        return double.TryParse(candidate, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && double.IsFinite(value);
    }
}
