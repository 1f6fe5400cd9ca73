/*
 * Translates the visible strings of WPF controls as they load and keeps them translated while they
 * stay loaded. Register hooks Loaded class handlers that pass window titles, content, headers,
 * text and tooltips through LocalizationService.TranslateRuntimeText. It then attaches
 * value-change observers so that later string assignments are translated too, and removes them
 * again on Unloaded. Two attached flags coordinate this: one stops the bridge from reacting to its
 * own writes, and the other keeps observers from being attached twice. Item lists that have no
 * presentation of their own get a shared template that converts each item through
 * LocalizedDisplayValueConverter, while grid column headers are translated once at load.
 */
namespace Mitania.Localization;

using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

/// <summary>
/// Localizes controls from the historical combined window when they are loaded and keeps
/// their string properties localized while they stay loaded.
/// </summary>
internal static class LegacyUiLocalizationBridge
{
    /// <summary>
    /// Prevents a second set of class handlers. Class handlers are process-wide per type, so
    /// registering twice would run every handler twice for each Loaded event.
    /// </summary>
    private static bool _registered;
    /// <summary>
    /// True only while LocalizeStringProperty writes a translated value. The value-changed
    /// notification raised by that write then returns early instead of translating the result
    /// again.
    /// </summary>
    private static readonly DependencyProperty IsApplyingLocalizationProperty =
        DependencyProperty.RegisterAttached(
            "IsApplyingLocalization",
            typeof(bool),
            typeof(LegacyUiLocalizationBridge),
            new PropertyMetadata(false));

    /// <summary>
    /// Marks elements whose observers are already attached. An element can reach
    /// AttachDynamicObservers several times, from repeated loads or from more than one class
    /// handler, and it must still get each observer only once. Unloaded also uses this flag to tell
    /// whether there is anything to remove.
    /// </summary>
    private static readonly DependencyProperty DynamicObserversAttachedProperty =
        DependencyProperty.RegisterAttached(
            "DynamicObserversAttached",
            typeof(bool),
            typeof(LegacyUiLocalizationBridge),
            new PropertyMetadata(false));

    /// <summary>
    /// Built once and shared by every items control it is assigned to.
    /// </summary>
    private static readonly DataTemplate LocalizedItemTemplate = CreateLocalizedItemTemplate();

    internal static void Register()
    {
        if (_registered)
        {
            return;
        }

        _registered = true;

        // Class handlers for base types also fire for derived types. A Window is also a
        // ContentControl and a Control, and a Button is both a ContentControl and a Control, so
        // one Loaded event can run several of these handlers.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded));
        EventManager.RegisterClassHandler(typeof(ContentControl), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnContentControlLoaded));
        EventManager.RegisterClassHandler(typeof(HeaderedItemsControl), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnHeaderedItemsControlLoaded));
        EventManager.RegisterClassHandler(typeof(TextBlock), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnTextBlockLoaded));
        EventManager.RegisterClassHandler(typeof(Control), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnControlLoaded));
        EventManager.RegisterClassHandler(typeof(ComboBox), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnComboBoxLoaded));
        EventManager.RegisterClassHandler(typeof(ListBox), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnListBoxLoaded));
        EventManager.RegisterClassHandler(typeof(DataGrid), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnDataGridLoaded));
        EventManager.RegisterClassHandler(typeof(ListView), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnListViewLoaded));
        // Registered on FrameworkElement so that every element that could have observers is
        // covered. Elements without the attached flag return immediately.
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.UnloadedEvent, new RoutedEventHandler(OnFrameworkElementUnloaded));
    }

    private static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is Window window)
        {
            LocalizeStringProperty(window, Window.TitleProperty);
            AttachDynamicObservers(window);
        }
    }

    private static void OnContentControlLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ContentControl control)
        {
            return;
        }

        // Only string content is translated. Child elements and other objects are skipped inside
        // LocalizeStringProperty.
        LocalizeStringProperty(control, ContentControl.ContentProperty);

        // Keep this outside the early type filter; HeaderedContentControl does not
        // derive from HeaderedItemsControl but does expose an important Header string.
        if (control is HeaderedContentControl headeredContentControl)
        {
            LocalizeStringProperty(headeredContentControl, HeaderedContentControl.HeaderProperty);
        }

        AttachDynamicObservers(control);
    }

    private static void OnHeaderedItemsControlLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is HeaderedItemsControl control)
        {
            LocalizeStringProperty(control, HeaderedItemsControl.HeaderProperty);
            AttachDynamicObservers(control);
        }
    }

    private static void OnTextBlockLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBlock control)
        {
            LocalizeStringProperty(control, TextBlock.TextProperty);
            AttachDynamicObservers(control);
        }
    }

    private static void OnControlLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Control control)
        {
            return;
        }

        // The tooltip is translated only when it is a plain string.
        LocalizeStringProperty(control, FrameworkElement.ToolTipProperty);
        AttachDynamicObservers(control);

        // Editable boxes keep the user's input. Read-only text is translated once at load and is
        // not observed, so later changes stay untranslated.
        if (control is TextBox textBox && textBox.IsReadOnly && !string.IsNullOrWhiteSpace(textBox.Text))
        {
            textBox.SetCurrentValue(TextBox.TextProperty, LocalizationService.TranslateRuntimeText(textBox.Text));
        }
    }

    private static void OnComboBoxLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ComboBox comboBox)
        {
            return;
        }

        // Respects any presentation the control already defines. The shared template is applied
        // only when there is no template, no template selector and no DisplayMemberPath.
        if (comboBox.ItemTemplate == null && comboBox.ItemTemplateSelector == null && string.IsNullOrWhiteSpace(comboBox.DisplayMemberPath))
        {
            comboBox.ItemTemplate ??= LocalizedItemTemplate;
        }
    }

    private static void OnListBoxLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is ListBox listBox && listBox.ItemTemplate == null && listBox.ItemTemplateSelector == null && string.IsNullOrWhiteSpace(listBox.DisplayMemberPath))
        {
            listBox.ItemTemplate ??= LocalizedItemTemplate;
        }
    }

    private static void OnDataGridLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not DataGrid dataGrid)
        {
            return;
        }

        // Only string headers are rewritten. They are translated at each load and are not
        // observed, so a header changed later is not translated.
        foreach (DataGridColumn column in dataGrid.Columns.ToArray())
        {
            if (column.Header is string header)
            {
                column.Header = LocalizationService.TranslateRuntimeText(header);
            }
        }
    }

    private static void OnListViewLoaded(object sender, RoutedEventArgs e)
    {
        // Only ListViews whose View is a GridView have column headers to translate.
        if (sender is not ListView listView || listView.View is not GridView gridView)
        {
            return;
        }

        foreach (GridViewColumn column in gridView.Columns.ToArray())
        {
            if (column.Header is string header)
            {
                column.Header = LocalizationService.TranslateRuntimeText(header);
            }
        }
    }

    private static void OnFrameworkElementUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is DependencyObject removedControl)
        {
            DetachDynamicObservers(removedControl);
        }
    }

    /// <summary>
    /// Mirrors AttachDynamicObservers type by type. Removal has to use the same descriptor and the
    /// same handler, or the registration stays in place.
    /// </summary>
    private static void DetachDynamicObservers(DependencyObject target)
    {
        if (!(bool)target.GetValue(DynamicObserversAttachedProperty))
        {
            return;
        }

        if (target is Window)
        {
            RemoveValueObserver(target, Window.TitleProperty);
        }

        if (target is TextBlock)
        {
            RemoveValueObserver(target, TextBlock.TextProperty);
        }

        if (target is ContentControl)
        {
            RemoveValueObserver(target, ContentControl.ContentProperty);

            if (target is HeaderedContentControl)
            {
                RemoveValueObserver(target, HeaderedContentControl.HeaderProperty);
            }
        }

        if (target is HeaderedItemsControl)
        {
            RemoveValueObserver(target, HeaderedItemsControl.HeaderProperty);
        }

        if (target is FrameworkElement)
        {
            RemoveValueObserver(target, FrameworkElement.ToolTipProperty);
        }

        // Clearing the flag lets the next Loaded attach the observers again.
        target.SetValue(DynamicObserversAttachedProperty, false);
    }

    private static void AttachDynamicObservers(DependencyObject target)
    {
        if ((bool)target.GetValue(DynamicObserversAttachedProperty))
        {
            return;
        }

        // The flag is set before the observers are added.
        target.SetValue(DynamicObserversAttachedProperty, true);

        if (target is Window)
        {
            AddValueObserver(target, Window.TitleProperty);
        }

        if (target is TextBlock)
        {
            AddValueObserver(target, TextBlock.TextProperty);
        }

        if (target is ContentControl)
        {
            AddValueObserver(target, ContentControl.ContentProperty);

            if (target is HeaderedContentControl)
            {
                AddValueObserver(target, HeaderedContentControl.HeaderProperty);
            }
        }

        if (target is HeaderedItemsControl)
        {
            AddValueObserver(target, HeaderedItemsControl.HeaderProperty);
        }

        // Every caller passes a FrameworkElement, so the tooltip observer is always attached.
        if (target is FrameworkElement)
        {
            AddValueObserver(target, FrameworkElement.ToolTipProperty);
        }
    }

    private static void AddValueObserver(DependencyObject target, DependencyProperty property)
    {
        // The descriptor is resolved for the target's runtime type. If it is null, no observer is
        // added and the call does nothing.
        DependencyPropertyDescriptor? descriptor = DependencyPropertyDescriptor.FromProperty(property, target.GetType());
        descriptor?.AddValueChanged(target, OnObservedStringPropertyChanged);
    }

    private static void RemoveValueObserver(DependencyObject target, DependencyProperty property)
    {
        DependencyPropertyDescriptor? descriptor = DependencyPropertyDescriptor.FromProperty(property, target.GetType());
        descriptor?.RemoveValueChanged(target, OnObservedStringPropertyChanged);
    }

    /// <summary>
    /// One handler serves every observed property, and EventArgs does not say which property
    /// changed. It therefore re-localizes all properties that apply to the target type. Any
    /// property whose translation equals its current text is left unchanged by
    /// LocalizeStringProperty.
    /// </summary>
    private static void OnObservedStringPropertyChanged(object? sender, EventArgs e)
    {
        // Ignores the change notification raised by the bridge's own SetCurrentValue.
        if (sender is not DependencyObject target || (bool)target.GetValue(IsApplyingLocalizationProperty))
        {
            return;
        }

        if (target is Window)
        {
            LocalizeStringProperty(target, Window.TitleProperty);
        }

        if (target is TextBlock)
        {
            LocalizeStringProperty(target, TextBlock.TextProperty);
        }

        if (target is ContentControl)
        {
            LocalizeStringProperty(target, ContentControl.ContentProperty);

            if (target is HeaderedContentControl)
            {
                LocalizeStringProperty(target, HeaderedContentControl.HeaderProperty);
            }
        }

        if (target is HeaderedItemsControl)
        {
            LocalizeStringProperty(target, HeaderedItemsControl.HeaderProperty);
        }

        if (target is FrameworkElement)
        {
            LocalizeStringProperty(target, FrameworkElement.ToolTipProperty);
        }
    }

    private static void LocalizeStringProperty(DependencyObject target, DependencyProperty property)
    {
        // Stops nested translation while a translated value is being written to this element.
        if (target.GetValue(IsApplyingLocalizationProperty) is true)
        {
            return;
        }

        // Non-string values such as elements or data objects are skipped, as are null, empty and
        // whitespace strings.
        if (target.GetValue(property) is not string text || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        string localized = LocalizationService.TranslateRuntimeText(text);
        // When the translation equals the text, nothing is written and no change notification
        // fires. For example, if TranslateRuntimeText returns "OK" for "OK", the method returns
        // here.
        if (string.Equals(text, localized, System.StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            target.SetValue(IsApplyingLocalizationProperty, true);
            // SetCurrentValue changes the effective value but keeps any binding or style in place.
            // SetValue would replace a binding with a local value.
            target.SetCurrentValue(property, localized);
        }
        finally
        {
            // The guard is cleared even if the write throws, so later changes to the element are
            // still observed.
            target.SetValue(IsApplyingLocalizationProperty, false);
        }
    }

    private static DataTemplate CreateLocalizedItemTemplate()
    {
        FrameworkElementFactory textBlock = new(typeof(TextBlock));
        // The path "." binds each item itself, and the converter turns it into the displayed text.
        // OneWay means the TextBlock never writes back to the item.
        textBlock.SetBinding(TextBlock.TextProperty, new Binding(".")
        {
            Converter = LocalizedDisplayValueConverter.Instance,
            Mode = BindingMode.OneWay
        });
        textBlock.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        DataTemplate template = new()
        {
            VisualTree = textBlock
        };

        return template;
    }

    /// <summary>
    /// Passes text to the same translation used for all the properties above, for callers outside
    /// this class.
    /// </summary>
    internal static string Localize(string text) =>
        LocalizationService.TranslateRuntimeText(text);

    /// <summary>
    /// Uses the same condition as the ComboBox and ListBox handlers, but works for any ItemsControl
    /// and is called explicitly rather than on load. It throws when control is null.
    /// </summary>
    internal static void ApplyLocalizedItemTemplate(ItemsControl control)
    {
        System.ArgumentNullException.ThrowIfNull(control);

        if (control.ItemTemplate == null && control.ItemTemplateSelector == null && string.IsNullOrWhiteSpace(control.DisplayMemberPath))
        {
            control.ItemTemplate = LocalizedItemTemplate;
        }
    }
}
