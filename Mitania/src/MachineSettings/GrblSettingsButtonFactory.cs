/*
 * Builds the buttons for the GRBL settings dialogs, with their look driven by a palette instead of
 * the WPF theme. BuildTemplate supplies a bare rounded Border around a ContentPresenter, and binds
 * the Border's fill, edge and thickness to the button's own properties. Inside Create, the local
 * Apply and ApplyPressed repaint those properties from the palette whenever the enabled, hover,
 * press or key state changes, so the template itself needs no triggers. The palette passed in is
 * captured by those handlers for the button's whole lifetime.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Mitania.MachineSettings;

internal static class GrblSettingsButtonFactory
{
    /// <summary>
    /// An explicit fontWeight wins over the primary flag. Apart from setting the default SemiBold
    /// weight, primary only switches the colour scheme to an Accent fill with white text.
    /// </summary>
    public static Button Create(
        string text,
        double minWidth,
        double height,
        Thickness padding,
        Thickness margin,
        GrblSettingsPalette palette,
        bool primary = false,
        FontWeight? fontWeight = null)
    {
        // Every GRBL dialog button shares this template. Intercepting the
        // paint-time hover/press lifecycle prevents WPF from showing the
        // platform blue rectangle without requiring a custom WPF theme.
        var button = new Button
        {
            Content = Loc.T(text),
            MinWidth = minWidth,
            Height = height,
            Padding = padding,
            Margin = margin,
            BorderThickness = new Thickness(1),
            FontWeight = fontWeight ?? (primary ? FontWeights.SemiBold : FontWeights.Normal),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            FocusVisualStyle = null,
            OverridesDefaultStyle = true,
            Template = BuildTemplate(),
        };

        // Recomputes the resting look from the current state, and every release, enter, leave and
        // enable change routes here. Disabled takes precedence over both hover and primary. It
        // uses the inner panel colour and keeps Opacity at 1.0, so the faded look comes only from
        // the palette's DisabledText.
        void Apply()
        {
            if (!button.IsEnabled)
            {
                button.Background = palette.PanelInnerBackground;
                button.Foreground = palette.DisabledText;
                button.BorderBrush = palette.Border;
                button.Opacity = 1.0;
                button.Cursor = Cursors.Arrow;
                return;
            }

            // Hover feedback differs by kind: a secondary button switches to ButtonHover, while a
            // primary button keeps Accent and is instead faded to 0.90 opacity just below.
            button.Background = primary
                ? palette.Accent
                : button.IsMouseOver ? palette.ButtonHover : palette.ButtonBackground;
            button.Foreground = primary ? Brushes.White : palette.PrimaryText;
            button.BorderBrush = primary ? palette.Accent : palette.Border;
            button.Opacity = button.IsMouseOver && primary ? 0.90 : 1.0;
            button.Cursor = Cursors.Hand;
        }

        // Gives the pressed look. A disabled button falls back to Apply, so a press can never
        // paint it as active. A primary press swaps to AccentSoft with PrimaryText instead of
        // white.
        void ApplyPressed()
        {
            if (!button.IsEnabled)
            {
                Apply();
                return;
            }

            button.Background = primary ? palette.AccentSoft : palette.PanelInnerBackground;
            button.Foreground = palette.PrimaryText;
            button.BorderBrush = primary ? palette.Accent : palette.Border;
            button.Opacity = 1.0;
        }

        button.Loaded += (_, _) => Apply();
        button.IsEnabledChanged += (_, _) => Apply();
        button.MouseEnter += (_, _) => Apply();
        button.MouseLeave += (_, _) => Apply();
        button.PreviewMouseLeftButtonDown += (_, _) => ApplyPressed();
        button.PreviewMouseLeftButtonUp += (_, _) => Apply();
        // Covers releases that never reach the button, such as when capture is lost after dragging
        // away, so the pressed look is not left stuck.
        button.LostMouseCapture += (_, _) => Apply();
        // Keyboard activation gets the same pressed feedback as the mouse. Only Space and Enter
        // count as presses, and the matching key-up handler restores the resting look.
        button.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is System.Windows.Input.Key.Space
                or System.Windows.Input.Key.Enter)
            {
                ApplyPressed();
            }
        };
        button.PreviewKeyUp += (_, e) =>
        {
            if (e.Key is System.Windows.Input.Key.Space
                or System.Windows.Input.Key.Enter)
            {
                Apply();
            }
        };
        // Paints the button once now, so it has palette colours before Loaded fires.
        Apply();
        return button;
    }

    /// <summary>
    /// No triggers are defined here. All state colours come from local values set by Create, which
    /// reach the Border through the bindings to the templated parent.
    /// </summary>
    private static ControlTemplate BuildTemplate()
    {
        var root = new FrameworkElementFactory(typeof(Border));
        root.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        root.SetBinding(Border.BackgroundProperty, new Binding("Background")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
        });
        root.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
        });
        root.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
        });

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // Lets an underscore in string content mark an access key.
        content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        content.SetBinding(ContentPresenter.ContentProperty, new Binding("Content")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
        });
        content.SetBinding(ContentPresenter.ContentTemplateProperty, new Binding("ContentTemplate")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
        });
        // The button's Padding is honoured by binding it to the presenter's margin inside the
        // Border.
        content.SetBinding(FrameworkElement.MarginProperty, new Binding("Padding")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
        });
        root.AppendChild(content);

        return new ControlTemplate(typeof(Button))
        {
            VisualTree = root,
        };
    }
}
