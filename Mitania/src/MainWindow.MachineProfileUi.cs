/*
 * Builds and lays out the controls of a machine profile form: combo boxes, check boxes and buttons
 * with fixed sizes and margins, their text passed through Loc.T. Callers create an editor with one
 * of the Make helpers, then place it in a two-column grid with AddMachineProfileRow (label left,
 * editor right) or AddMachineProfileWideRow (editor across both columns). Each add call appends
 * one auto-height row definition whatever row it is given, so rows line up only when callers pass
 * 0, 1, 2 in call order. SelectMachineProfileComboItem later selects a stored value in a combo.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Mitania;

public partial class MainWindow
{
    private static ComboBox MakeMachineProfileComboBox(
        System.Windows.Media.Brush background,
        System.Windows.Media.Brush foreground,
        System.Windows.Media.Brush border,
        params string[] values)
    {
        // A background counts as light when the mean of its channels is at least 160, e.g.
        // (225,231,238) averages about 231; any brush that is not a SolidColorBrush is treated as
        // dark.
        bool isLightBackground = background is System.Windows.Media.SolidColorBrush solidBackground &&
                                 (solidBackground.Color.R + solidBackground.Color.G + solidBackground.Color.B) / 3d >= 160d;

        ComboBox combo = new()
        {
            MinWidth = 150,
            Margin = new Thickness(0, 6, 0, 0),
            Padding = new Thickness(8, 5, 28, 5),
            MinHeight = 30,
            MaxDropDownHeight = 260
        };
        // The two blue brushes are the same for every background, while the last two switch
        // between light and dark tones to match the background.
        ApplyVectorforgeReadableComboBoxStyle(
            combo,
            background,
            foreground,
            border,
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235)),
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 64, 175)),
            new System.Windows.Media.SolidColorBrush(isLightBackground
                ? System.Windows.Media.Color.FromRgb(225, 231, 238)
                : System.Windows.Media.Color.FromRgb(20, 24, 31)),
            new System.Windows.Media.SolidColorBrush(isLightBackground
                ? System.Windows.Media.Color.FromRgb(88, 101, 118)
                : System.Windows.Media.Color.FromRgb(203, 213, 225)));

        foreach (string value in values)
        {
            combo.Items.Add(value);
        }

        // With no values the combo keeps SelectedIndex -1 and shows nothing selected.
        if (combo.Items.Count > 0)
        {
            combo.SelectedIndex = 0;
        }

        return combo;
    }

    private static CheckBox MakeMachineProfileCheckBox(
        string text,
        bool isChecked,
        System.Windows.Media.Brush foreground)
    {
        return new CheckBox
        {
            Content = Loc.T(text),
            IsChecked = isChecked,
            Foreground = foreground,
            Margin = new Thickness(0, 8, 0, 0)
        };
    }

    private static Button MakeMachineProfileButton(
        string text,
        System.Windows.Media.Brush background,
        System.Windows.Media.Brush foreground)
    {
        return new Button
        {
            Content = Loc.T(text),
            Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(14, 7, 14, 7),
            Background = background,
            Foreground = foreground,
            BorderThickness = new Thickness(1),
            MinWidth = 88
        };
    }

    private static void AddMachineProfileRow(
        Grid grid,
        int row,
        string label,
        UIElement editor,
        System.Windows.Media.Brush labelForeground)
    {
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        TextBlock text = new()
        {
            Text = Loc.T(label),
            Foreground = labelForeground,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 8, 12, 0)
        };
        Grid.SetRow(text, row);
        grid.Children.Add(text);

        Grid.SetRow(editor, row);
        Grid.SetColumn(editor, 1);
        grid.Children.Add(editor);
    }

    private static void AddMachineProfileWideRow(Grid grid, int row, UIElement editor)
    {
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(editor, row);
        Grid.SetColumnSpan(editor, 2);
        grid.Children.Add(editor);
    }

    private static void SelectMachineProfileComboItem(ComboBox combo, string value)
    {
        for (int index = 0; index < combo.Items.Count; index++)
        {
            // Items match by ToString ignoring case, so "abc" finds "ABC"; with duplicates the
            // first match wins, and a null item never matches a non-null value.
            if (string.Equals(combo.Items[index]?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedIndex = index;
                return;
            }
        }

        // An unknown value falls back to the first item rather than clearing the selection; an
        // empty combo is left unchanged.
        if (combo.Items.Count > 0)
        {
            combo.SelectedIndex = 0;
        }
    }
}
