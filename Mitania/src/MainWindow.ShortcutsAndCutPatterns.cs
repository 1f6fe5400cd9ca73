/*
 * Manages configurable keyboard shortcuts and the runtime settings for cut patterns (perforation
 * and tabs). Stored shortcut bindings are normalized against ShortcutCommandDefinitions and cached
 * in _effectiveShortcutBindings. Menu items and tooltips read that cache through
 * GetShortcutPresentation, and key events are matched against it and sent to
 * ExecuteShortcutCommand. After KeyboardShortcuts in _appConfig.Preferences changes,
 * InvalidateShortcutBindingCache must be called so the next lookup rebuilds the cache. Perforation
 * and tab settings are loaded lazily, defaulted and clamped into runtime fields, then mirrored
 * into both _uiPreferences and _appConfig.Preferences; per-item overrides are resolved when a
 * laser path is planned.
 */
using Microsoft.Win32;
using System.IO;
using System.Buffers;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Path = System.IO.Path;
using SWF = System.Windows.Forms;
using SWM = System.Windows.Media;
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingColor = System.Drawing.Color;
using DrawingImage = System.Drawing.Image;
using DrawingBitmap = System.Drawing.Bitmap;
using Window = System.Windows.Window;
using OpenCvSharp;
using System.Windows.Threading;

using Mitania.Licensing;

namespace Mitania;

public partial class MainWindow : Window
{
    /// <summary>
    /// Edition gate for shortcut commands: only the listed ids depend on a Pro feature, and any
    /// other id, including unknown ones, is reported as available.
    /// </summary>
    private bool IsShortcutCommandAvailableForCurrentEdition(string commandId)
        => commandId switch
        {
            "file.save" or "file.save-as" => IsProFeatureAvailable(Mitania.Licensing.ProductFeature.SaveProject),
            "file.import" => IsProFeatureAvailable(Mitania.Licensing.ProductFeature.ProjectImport),
            "file.export" => IsProFeatureAvailable(Mitania.Licensing.ProductFeature.ExportProject),
            "file.export-gcode" => IsProFeatureAvailable(Mitania.Licensing.ProductFeature.ExportGCode),
            "file.print-black" or "file.print-color" => IsProFeatureAvailable(Mitania.Licensing.ProductFeature.PrintWorkspace),
            "tool.measure-angle" => IsProFeatureAvailable(Mitania.Licensing.ProductFeature.ConstructionCad),
            "tool.trace-image" => IsProFeatureAvailable(Mitania.Licensing.ProductFeature.ImageTracing),
            "remote.voice.push-to-talk" => IsProFeatureAvailable(Mitania.Licensing.ProductFeature.Remote),
            "laser.frame" or "laser.start" => IsProFeatureAvailable(Mitania.Licensing.ProductFeature.LaserOutput),
            _ => true,
        };

    /// <summary>
    /// Returns exactly one binding per entry of ShortcutCommandDefinitions, in definition order, so
    /// stored ids that match no definition are dropped. Gestures are handed out first come, first
    /// served, so when two commands claim the same gesture the one defined earlier keeps it.
    /// </summary>
    private static List<ShortcutBindingConfiguration> NormalizeShortcutBindings(
          IEnumerable<ShortcutBindingConfiguration>? source)
    {
        // A null source acts as empty, and entries with a blank CommandId are skipped. Ids are
        // trimmed and grouped ignoring case, and the last entry per id wins. For example,
        // "file.save" followed by " FILE.SAVE " keeps the second entry. The map ignores case, so
        // the lookup by definition.Id below matches either spelling.
        Dictionary<string, ShortcutBindingConfiguration> sourceMap = (source ?? Enumerable.Empty<ShortcutBindingConfiguration>())
            .Where(item => item is not null && !string.IsNullOrWhiteSpace(item.CommandId))
            .GroupBy(item => item.CommandId.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);

        // Holds canonical gesture text already given to some command across the whole loop, so a
        // gesture ends up bound to at most one command slot.
        HashSet<string> usedGestures = new(StringComparer.OrdinalIgnoreCase);
        List<ShortcutBindingConfiguration> normalized = new();

        foreach (ShortcutCommandDefinition definition in ShortcutCommandDefinitions)
        {
            bool hasExisting = sourceMap.TryGetValue(definition.Id, out ShortcutBindingConfiguration? existing);
            // A command with no stored entry starts enabled with its default gestures. A stored
            // entry keeps its own flag and gestures, even empty ones, so a gesture the user
            // cleared is not brought back from the defaults.
            ShortcutBindingConfiguration binding = new()
            {
                CommandId = definition.Id,
                IsEnabled = !hasExisting || existing!.IsEnabled,
                PrimaryGesture = hasExisting ? existing!.PrimaryGesture : definition.DefaultPrimaryGesture,
                SecondaryGesture = hasExisting ? existing!.SecondaryGesture : definition.DefaultSecondaryGesture,
            };

            // Turns each gesture into canonical text, or into empty when it is unparseable, uses a
            // reserved key, or lacks a required modifier. Because the text is canonical,
            // "shift+ctrl+s" and "Ctrl+Shift+S" become the same string before the duplicate
            // checks.
            binding.PrimaryGesture = NormalizeShortcutGestureText(binding.PrimaryGesture, definition.RequiresModifier);
            binding.SecondaryGesture = NormalizeShortcutGestureText(binding.SecondaryGesture, definition.RequiresModifier);
            // A disabled command keeps no gestures, so it never reserves a gesture in usedGestures
            // that an enabled command could use.
            if (!binding.IsEnabled)
            {
                binding.PrimaryGesture = string.Empty;
                binding.SecondaryGesture = string.Empty;
            }

            // If Add fails, an earlier command already owns this gesture; the current command
            // loses its primary, and the earlier command keeps it.
            if (!string.IsNullOrWhiteSpace(binding.PrimaryGesture) && !usedGestures.Add(binding.PrimaryGesture))
            {
                binding.PrimaryGesture = string.Empty;
            }

            // The secondary is dropped when it repeats the primary or is already owned by another
            // command. If the primary was cleared just above, the equality test compares against
            // empty and only the set decides.
            if (!string.IsNullOrWhiteSpace(binding.SecondaryGesture)
                && (binding.SecondaryGesture.Equals(binding.PrimaryGesture, StringComparison.OrdinalIgnoreCase)
                    || !usedGestures.Add(binding.SecondaryGesture)))
            {
                binding.SecondaryGesture = string.Empty;
            }

            normalized.Add(binding);
        }

        return normalized;
    }

    /// <summary>
    /// Gives canonical "Ctrl+Alt+Shift+Key" text, or empty when the gesture cannot be used. Callers
    /// treat an empty result as "not assigned".
    /// </summary>
    private static string NormalizeShortcutGestureText(string value, bool requiresModifier)
    {
        if (!TryParseShortcutGesture(value, out ParsedShortcutGesture gesture))
        {
            return string.Empty;
        }

        // Reserved keys are refused even with modifiers, so "Ctrl+Delete" also becomes empty.
        if (IsReservedShortcutKey(gesture.Key))
        {
            return string.Empty;
        }

        // For commands that require a modifier, a bare key is refused: "S" gives empty, while
        // "Ctrl+S" is kept.
        if (requiresModifier && gesture.Modifiers == ModifierKeys.None)
        {
            return string.Empty;
        }

        return SerializeShortcutGesture(gesture.Key, gesture.Modifiers);
    }

    /// <summary>
    /// Parses text such as "Ctrl+Shift+S" into one key plus modifier flags. '+' is the separator,
    /// so a plus key must be written by its enum name, for example "OemPlus". Modifier tokens are
    /// matched ignoring case, and "Control" is accepted as well as "Ctrl".
    /// </summary>
    private static bool TryParseShortcutGesture(string? value, out ParsedShortcutGesture gesture)
    {
        gesture = default;
        string normalized = (value ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            return false;
        }

        string[] parts = normalized.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        ModifierKeys modifiers = ModifierKeys.None;
        Key key = Key.None;

        foreach (string part in parts)
        {
            switch (part.Trim().ToLowerInvariant())
            {
                case "ctrl":
                case "control":
                    modifiers |= ModifierKeys.Control;
                    break;
                case "shift":
                    modifiers |= ModifierKeys.Shift;
                    break;
                case "alt":
                    modifiers |= ModifierKeys.Alt;
                    break;
                // Any Windows-key token makes the whole gesture invalid instead of just being
                // ignored.
                case "win":
                case "windows":
                    return false;
                default:
                    // Refuses a second main key ("Ctrl+A+B"), a token that is not a Key name, and
                    // modifier keys written as the main key, such as "LeftCtrl". The result is
                    // always exactly one non-modifier key.
                    if (key != Key.None || !Enum.TryParse(part, ignoreCase: true, out Key parsedKey) || IsModifierKey(parsedKey))
                    {
                        return false;
                    }

                    key = parsedKey;
                    break;
            }
        }

        // Text that holds only modifiers, such as "Ctrl+Shift", ends here with no key and fails.
        if (key == Key.None)
        {
            return false;
        }

        gesture = new ParsedShortcutGesture(key, modifiers);
        return true;
    }

    /// <summary>
    /// Writes the canonical storage form with a fixed order of Ctrl, Alt, Shift and then the Key
    /// name. For example, Key.S with Shift|Control gives "Ctrl+Shift+S". NormalizeShortcutBindings
    /// relies on this fixed order when it compares gestures for duplicates.
    /// </summary>
    private static string SerializeShortcutGesture(Key key, ModifierKeys modifiers)
    {
        List<string> parts = new();
        if (modifiers.HasFlag(ModifierKeys.Control))
        {
            parts.Add("Ctrl");
        }

        if (modifiers.HasFlag(ModifierKeys.Alt))
        {
            parts.Add("Alt");
        }

        if (modifiers.HasFlag(ModifierKeys.Shift))
        {
            parts.Add("Shift");
        }

        parts.Add(key.ToString());
        return string.Join("+", parts);
    }

    /// <summary>
    /// Builds the display form shown in menus and tooltips, separate from the storage form.
    /// Unparseable or empty text shows the "Non assegnata" label. Some keys get localized names or
    /// their symbol, and the parts are joined with " + ". For example, "Ctrl+OemPlus" is shown as
    /// "Ctrl + +".
    /// </summary>
    private static string FormatShortcutGesture(string value)
    {
        if (!TryParseShortcutGesture(value, out ParsedShortcutGesture gesture))
        {
            return "Non assegnata";
        }

        // In WPF, Key.Return and Key.Enter share one value, so both are shown with the Return
        // label.
        string keyText = gesture.Key switch
        {
            Key.Return => "Invio",
            Key.Back => "Backspace",
            Key.PageUp => "PagSu",
            Key.PageDown => "PagGiù",
            Key.OemPlus => "+",
            Key.OemMinus => "-",
            Key.OemComma => ",",
            Key.OemPeriod => ".",
            _ => gesture.Key.ToString(),
        };

        List<string> parts = new();
        if (gesture.Modifiers.HasFlag(ModifierKeys.Control))
        {
            parts.Add("Ctrl");
        }

        if (gesture.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            parts.Add("Alt");
        }

        if (gesture.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            parts.Add("Shift");
        }

        parts.Add(keyText);
        return string.Join(" + ", parts);
    }

    /// <summary>
    /// Used by the parser so that a modifier key or a Windows key can't be bound as the main key of
    /// a gesture.
    /// </summary>
    private static bool IsModifierKey(Key key)
        => key is Key.LWin or Key.RWin or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift;

    private static bool IsWindowsScreenshotKey(Key key)
        => key == Key.Print || key == Key.PrintScreen;

    /// <summary>
    /// Keys that can never be shortcuts. NormalizeShortcutBindings, through
    /// NormalizeShortcutGestureText, clears any stored or default gesture that uses one of them.
    /// </summary>
    private static bool IsReservedShortcutKey(Key key)
    {
        switch (key)
        {
            case Key.None:
            case Key.Tab:
            case Key.Escape:
            case Key.Print:
            case Key.PrintScreen:
            case Key.Delete:
            case Key.F1:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Builds the cache lazily. The first call normalizes the stored list and writes the result
    /// back into _appConfig.Preferences, then maps command ids, ignoring case, to Clone() results.
    /// The cache is reused until InvalidateShortcutBindingCache clears it, so later edits to the
    /// preferences list have no effect before that.
    /// </summary>
    private Dictionary<string, ShortcutBindingConfiguration> GetEffectiveShortcutBindings()
    {
        if (_effectiveShortcutBindings is not null)
        {
            return _effectiveShortcutBindings;
        }

        _appConfig.Preferences.KeyboardShortcuts = NormalizeShortcutBindings(_appConfig.Preferences.KeyboardShortcuts);
        _effectiveShortcutBindings = _appConfig.Preferences.KeyboardShortcuts
            .ToDictionary(item => item.CommandId, item => item.Clone(), StringComparer.OrdinalIgnoreCase);
        return _effectiveShortcutBindings;
    }

    /// <summary>
    /// Call this after the shortcut preferences change; the next GetEffectiveShortcutBindings call
    /// normalizes and rebuilds the cache.
    /// </summary>
    private void InvalidateShortcutBindingCache()
    {
        _effectiveShortcutBindings = null;
    }

    /// <summary>
    /// Returns empty for an unknown or disabled command. Otherwise it joins the display forms of
    /// the gestures that are set with " / ". For example, primary "Ctrl+Z" and secondary "Alt+Back"
    /// give "Ctrl + Z / Alt + Backspace", and a command with only a primary shows just that one.
    /// </summary>
    private string GetShortcutPresentation(string commandId)
    {
        if (!GetEffectiveShortcutBindings().TryGetValue(commandId, out ShortcutBindingConfiguration? binding) || !binding.IsEnabled)
        {
            return string.Empty;
        }

        return string.Join(
            " / ",
            new[]
            {
                string.IsNullOrWhiteSpace(binding.PrimaryGesture) ? string.Empty : FormatShortcutGesture(binding.PrimaryGesture),
                string.IsNullOrWhiteSpace(binding.SecondaryGesture) ? string.Empty : FormatShortcutGesture(binding.SecondaryGesture),
            }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Pushes the current bindings into the menus and toolbar tooltips, so it has to run again
    /// after the cache is invalidated for the UI to show new shortcuts. The import command's text
    /// is applied to two menu items.
    /// </summary>
    private void ApplyShortcutPresentationToUi()
    {
        ApplyMenuShortcutPresentation(MenuNewProjectItem, "file.new");
        ApplyMenuShortcutPresentation(MenuOpenProjectItem, "file.open");
        ApplyMenuShortcutPresentation(MenuImportRootItem, "file.import");
        ApplyMenuShortcutPresentation(MenuImportSupportedItem, "file.import");
        ApplyMenuShortcutPresentation(MenuSaveProjectItem, "file.save");
        ApplyMenuShortcutPresentation(MenuSaveProjectAsItem, "file.save-as");
        ApplyMenuShortcutPresentation(MenuSaveGCodeItem, "file.export-gcode");
        ApplyMenuShortcutPresentation(MenuExportWorkspaceItem, "file.export");
        ApplyMenuShortcutPresentation(MenuPrintBlackItem, "file.print-black");
        ApplyMenuShortcutPresentation(MenuPrintColorItem, "file.print-color");
        ApplyMenuShortcutPresentation(MenuExitItem, "file.close");
        ApplyMenuShortcutPresentation(MenuUndoItem, "edit.undo");
        ApplyMenuShortcutPresentation(MenuRedoItem, "edit.redo");
        ApplyMenuShortcutPresentation(MenuSelectAllItem, "edit.select-all");
        ApplyMenuShortcutPresentation(MenuDeselectAllItem, "edit.deselect-all");
        ApplyMenuShortcutPresentation(MenuCutItem, "edit.cut");
        ApplyMenuShortcutPresentation(MenuCopyItem, "edit.copy");
        ApplyMenuShortcutPresentation(MenuPasteItem, "edit.paste");
        ApplyMenuShortcutPresentation(MenuDuplicateItem, "edit.duplicate");
        ApplyMenuShortcutPresentation(MenuSettingsItem, "app.settings");
        ApplyMenuShortcutPresentation(MenuSelectToolItem, "tool.select");
        ApplyMenuShortcutPresentation(MenuPanToolItem, "tool.pan");
        ApplyMenuShortcutPresentation(MenuLineToolItem, "tool.line");
        ApplyMenuShortcutPresentation(MenuRectangleToolItem, "tool.rectangle");
        ApplyMenuShortcutPresentation(MenuEllipseToolItem, "tool.ellipse");
        ApplyMenuShortcutPresentation(MenuScissorToolItem, "tool.scissor");
        ApplyMenuShortcutPresentation(MenuNodesToolItem, "tool.nodes");
        ApplyMenuShortcutPresentation(MenuTextToolItem, "tool.text");
        ApplyMenuShortcutPresentation(MenuMeasureToolItem, "tool.measure");
        ApplyMenuShortcutPresentation(MenuAngleMeasureToolItem, "tool.measure-angle");
        ApplyMenuShortcutPresentation(MenuOffsetToolItem, "edit.offset");
        ApplyMenuShortcutPresentation(MenuWeldToolItem, "edit.weld");
        ApplyMenuShortcutPresentation(MenuBooleanToolItem, "edit.boolean");
        ApplyMenuShortcutPresentation(MenuTraceImageItem, "tool.trace-image");
        ApplyMenuShortcutPresentation(MenuGroupObjectsItem, "edit.group");
        ApplyMenuShortcutPresentation(MenuUngroupObjectsItem, "edit.ungroup");

        string undoShortcut = GetShortcutPresentation("edit.undo");
        string redoShortcut = GetShortcutPresentation("edit.redo");
        string snapShortcut = GetShortcutPresentation("tool.toggle-snap");
        string remoteShortcut = GetShortcutPresentation("remote.voice.push-to-talk");

        // The toolbar controls are checked for null before use. Each tooltip falls back to plain
        // text without the bracketed shortcut when the command has none.
        if (UndoToolbarButton is { })
        {
            UndoToolbarButton.ToolTip = string.IsNullOrWhiteSpace(undoShortcut)
                ? Loc.T("Annulla")
                : Loc.F("Undo.WithShortcut", $"Annulla [{undoShortcut}]");
        }

        if (RedoToolbarButton is { })
        {
            RedoToolbarButton.ToolTip = string.IsNullOrWhiteSpace(redoShortcut)
                ? Loc.T("Ripristina")
                : Loc.F("Redo.WithShortcut", $"Ripristina [{redoShortcut}]");
        }

        if (SnapEnabledToggleButton is { })
        {
            SnapEnabledToggleButton.ToolTip = string.IsNullOrWhiteSpace(snapShortcut)
                ? Loc.T("Attiva/disattiva Snap CAD")
                : Loc.F("Patch20260831.Tooltip.SnapWithShortcut", $"Attiva/disattiva Snap CAD [{snapShortcut}]");
        }

        if (LiveCanvasToolbarButton is { })
        {
            LiveCanvasToolbarButton.ToolTip = string.IsNullOrWhiteSpace(remoteShortcut)
                ? Loc.T("Vectorforge Remote: comandi sincronizzati sul telefono")
                : Loc.F("Patch20260831.Tooltip.RemoteWithShortcut", $"Vectorforge Remote: premi {remoteShortcut} per attivare il microfono del telefono");
        }

        ApplyToolButtonTooltip(SelectToolButton, "Seleziona", "tool.select");
        ApplyToolButtonTooltip(PanToolButton, "Muovi canvas", "tool.pan");
        ApplyToolButtonTooltip(LineToolButton, "Linea", "tool.line");
        ApplyToolButtonTooltip(TextToolButton, "Testo", "tool.text");
        ApplyToolButtonTooltip(ScissorToolButton, "Forbici / rifila fino alle intersezioni", "tool.scissor");
        ApplyToolButtonTooltip(NodesToolButton, "Nodi: clicca per aprire il pannello nodi", "tool.nodes");
        ApplyToolButtonTooltip(MeasureToolButton, "Misure: clicca per aprire il pannello misure", "tool.measure");
    }

    /// <summary>
    /// Checks whether the pressed key matches one of the command's gestures. With Alt held, WPF
    /// reports Key.System and puts the real key in SystemKey, so that case is unwrapped. Modifiers
    /// come from the current keyboard state, not from the event.
    /// </summary>
    private bool MatchesConfiguredShortcut(string commandId, KeyEventArgs e)
    {
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        ModifierKeys modifiers = Keyboard.Modifiers;

        // While the Windows key is held nothing matches, which agrees with the parser refusing Win
        // tokens.
        if (modifiers.HasFlag(ModifierKeys.Windows))
        {
            return false;
        }

        // Only Ctrl, Alt and Shift are kept, and the later comparison is exact. So Ctrl+Shift+S
        // does not trigger a binding of "Ctrl+S".
        ModifierKeys normalizedModifiers = modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift);
        if (!GetEffectiveShortcutBindings().TryGetValue(commandId, out ShortcutBindingConfiguration? binding)
            || !binding.IsEnabled)
        {
            return false;
        }

        return GestureMatches(binding.PrimaryGesture, key, normalizedModifiers)
               || GestureMatches(binding.SecondaryGesture, key, normalizedModifiers);
    }

    /// <summary>
    /// Each gesture is parsed again on every key event. An empty gesture fails to parse, so an
    /// unset secondary never matches.
    /// </summary>
    private static bool GestureMatches(string serialized, Key key, ModifierKeys modifiers)
        => TryParseShortcutGesture(serialized, out ParsedShortcutGesture gesture)
           && gesture.Key == key
           && gesture.Modifiers == modifiers;

    /// <summary>
    /// Scans the definitions in order and runs the first command whose gesture matches. Commands
    /// blocked by the edition are skipped, and undo and redo are never dispatched here. If the
    /// matched id has no case in ExecuteShortcutCommand, the method returns false without marking
    /// the event handled and without trying later definitions.
    /// </summary>
    private bool TryHandleConfiguredWorkspaceShortcut(object sender, KeyEventArgs e)
    {
        foreach (ShortcutCommandDefinition definition in ShortcutCommandDefinitions)
        {
            if (!IsShortcutCommandAvailableForCurrentEdition(definition.Id))
            {
                continue;
            }

            if (definition.Id is "edit.undo" or "edit.redo")
            {
                continue;
            }

            if (!MatchesConfiguredShortcut(definition.Id, e))
            {
                continue;
            }

            if (!ExecuteShortcutCommand(definition.Id, sender))
            {
                return false;
            }

            e.Handled = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Maps command ids to their click handlers or tool changes, passing a new empty
    /// RoutedEventArgs. Every known id returns true, even when the handler ends up doing nothing,
    /// and only unknown ids return false so the key stays unhandled.
    /// </summary>
    private bool ExecuteShortcutCommand(string commandId, object sender)
    {
        RoutedEventArgs emptyArgs = new();

        switch (commandId)
        {
            case "file.new":
                NewProject_Click(sender, emptyArgs);
                return true;
            case "file.open":
                OpenProject_Click(sender, emptyArgs);
                return true;
            case "file.import":
                ImportAnySupportedFile_Click(sender, emptyArgs);
                return true;
            case "file.save":
                SaveProject_Click(sender, emptyArgs);
                return true;
            case "file.save-as":
                SaveProjectAs_Click(sender, emptyArgs);
                return true;
            case "file.export":
                ExportWorkspace_Click(sender, emptyArgs);
                return true;
            case "file.export-gcode":
                SaveGCodeFromMenu_Click(sender, emptyArgs);
                return true;
            case "file.print-black":
                PrintBlackOnly_Click(sender, emptyArgs);
                return true;
            case "file.print-color":
                PrintColor_Click(sender, emptyArgs);
                return true;
            case "file.close":
                Close();
                return true;
            case "edit.select-all":
                SelectAllWorkspaceItems_Click(sender, emptyArgs);
                return true;
            case "edit.deselect-all":
                DeselectAllWorkspaceItems_Click(sender, emptyArgs);
                return true;
            case "edit.cut":
                CutSelection_Click(sender, emptyArgs);
                return true;
            case "edit.copy":
                CopySelection_Click(sender, emptyArgs);
                return true;
            case "edit.paste":
                PasteSelection_Click(sender, emptyArgs);
                return true;
            case "edit.duplicate":
                DuplicateSelection_Click(sender, emptyArgs);
                return true;
            case "edit.group":
                GroupSelectedObjects_Click(sender, emptyArgs);
                return true;
            case "edit.ungroup":
                UngroupSelectedObjects_Click(sender, emptyArgs);
                return true;
            case "edit.weld":
                WeldSelectedShapes_Click(sender, emptyArgs);
                return true;
            case "edit.boolean":
                BooleanOperations_Click(sender, emptyArgs);
                return true;
            case "edit.offset":
                OffsetTool_Click(sender, emptyArgs);
                return true;
            case "edit.bring-forward":
                BringForward_Click(sender, emptyArgs);
                return true;
            case "edit.send-backward":
                SendBackward_Click(sender, emptyArgs);
                return true;
            case "tool.select":
                SetCurrentTool(WorkspaceTool.Select);
                return true;
            case "tool.pan":
                SetCurrentTool(WorkspaceTool.Pan);
                return true;
            case "tool.rectangle":
                SetCurrentTool(WorkspaceTool.Rectangle);
                return true;
            case "tool.ellipse":
                SetCurrentTool(WorkspaceTool.Ellipse);
                return true;
            case "tool.line":
                SetCurrentTool(WorkspaceTool.Line);
                return true;
            case "tool.text":
                SetCurrentTool(WorkspaceTool.Text);
                return true;
            // This tool case does extra setup: it arms the scissor from the current selection
            // before SetCurrentTool switches the tool.
            case "tool.scissor":
                ArmScissorFromCurrentSelection();
                SetCurrentTool(WorkspaceTool.Scissor);
                return true;
            case "tool.nodes":
                SetCurrentTool(WorkspaceTool.Nodes);
                return true;
            case "tool.measure":
                MeasureTool_Click(sender, emptyArgs);
                return true;
            case "tool.measure-angle":
                AngleMeasureTool_Click(sender, emptyArgs);
                return true;
            case "tool.trace-image":
                TraceSelectedImage_Click(sender, emptyArgs);
                return true;
            case "tool.toggle-snap":
                ToggleSnapCadQuick();
                return true;
            case "app.settings":
                OpenSettings_Click(sender, emptyArgs);
                return true;
            // Each laser command runs only when its main job button is enabled, so the shortcut
            // follows the same state as the button. Otherwise a status message is shown, and the
            // case still returns true so the key counts as handled.
            case "laser.frame":
                if (MainJobFrameButton?.IsEnabled == true)
                {
                    MainJobFrameButton_Click(sender, emptyArgs);
                }
                else
                {
                    UpdateStatus("Test cornice non disponibile nello stato attuale.");
                }
                return true;
            case "laser.start":
                if (MainJobStartButton?.IsEnabled == true)
                {
                    MainJobStartButton_Click(sender, emptyArgs);
                }
                else
                {
                    UpdateStatus("Avvio lavoro non disponibile nello stato attuale.");
                }
                return true;
            case "laser.stop":
                if (MainJobStopButton?.IsEnabled == true)
                {
                    MainJobStopButton_Click(sender, emptyArgs);
                }
                else
                {
                    UpdateStatus("Nessun lavoro da arrestare.");
                }
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Loads perforation settings once. The mode always starts disabled, whatever was saved. Each
    /// value comes from _uiPreferences when it is positive, otherwise from _appConfig.Preferences.
    /// A value that is still non-positive gets a default of 6 for the cut and 2 for the gap, and
    /// both are then clamped to 0.1–200 mm. For example, a UI cut of 0 with a config cut of 0 gives
    /// 6, and a UI cut of 500 gives 200.
    /// </summary>
    private void EnsurePerforationRuntimeState()
    {
        if (_perforationRuntimeInitialized)
        {
            return;
        }

        // The config is normalized first, so the fallback values are read from normalized
        // preferences.
        _appConfig.Normalize();
        _perforationRuntimeEnabled = false;
        double cutMm = _uiPreferences.PerforationCutMm > 0
            ? _uiPreferences.PerforationCutMm
            : _appConfig.Preferences.PerforationCutMm;
        double gapMm = _uiPreferences.PerforationGapMm > 0
            ? _uiPreferences.PerforationGapMm
            : _appConfig.Preferences.PerforationGapMm;
        _perforationRuntimeCutMm = Math.Clamp(cutMm <= 0 ? 6 : cutMm, 0.1, 200);
        _perforationRuntimeGapMm = Math.Clamp(gapMm <= 0 ? 2 : gapMm, 0.1, 200);
        _perforationRuntimeInitialized = true;
    }

    /// <summary>
    /// Sets the perforation runtime state and marks it initialized, so a later
    /// EnsurePerforationRuntimeState call won't reload it. The clamped values are copied into both
    /// preference stores, which keeps them identical. For example, (true, -1, 0.05) stores a cut of
    /// 6 and a gap of 0.1.
    /// </summary>
    private void SetPerforationRuntimeState(bool enabled, double cutMm, double gapMm)
    {
        _perforationRuntimeInitialized = true;
        _perforationRuntimeEnabled = enabled;
        _perforationRuntimeCutMm = Math.Clamp(cutMm <= 0 ? 6 : cutMm, 0.1, 200);
        _perforationRuntimeGapMm = Math.Clamp(gapMm <= 0 ? 2 : gapMm, 0.1, 200);

        _uiPreferences.EnablePerforationMode = _perforationRuntimeEnabled;
        _uiPreferences.PerforationCutMm = _perforationRuntimeCutMm;
        _uiPreferences.PerforationGapMm = _perforationRuntimeGapMm;
        _appConfig.Preferences.EnablePerforationMode = _perforationRuntimeEnabled;
        _appConfig.Preferences.PerforationCutMm = _perforationRuntimeCutMm;
        _appConfig.Preferences.PerforationGapMm = _perforationRuntimeGapMm;
    }

    /// <summary>
    /// Same lazy load for tabs: the mode starts disabled, the width defaults to 2 and is clamped to
    /// 0.1–50 mm, and the count defaults to 2 and is clamped to 1–64. The UI value is used when
    /// positive, otherwise the config value.
    /// </summary>
    private void EnsureCutTabsRuntimeState()
    {
        if (_cutTabsRuntimeInitialized)
        {
            return;
        }

        _appConfig.Normalize();
        _cutTabsRuntimeEnabled = false;
        double widthMm = _uiPreferences.CutTabWidthMm > 0
            ? _uiPreferences.CutTabWidthMm
            : _appConfig.Preferences.CutTabWidthMm;
        int count = _uiPreferences.CutTabCount > 0
            ? _uiPreferences.CutTabCount
            : _appConfig.Preferences.CutTabCount;
        _cutTabsRuntimeWidthMm = Math.Clamp(widthMm <= 0 ? 2 : widthMm, 0.1, 50);
        _cutTabsRuntimeCount = Math.Clamp(count <= 0 ? 2 : count, 1, 64);
        _cutTabsRuntimeInitialized = true;
    }

    /// <summary>
    /// Sets the tab runtime state the same way as the perforation setter: it marks the state
    /// initialized, clamps the values and mirrors them into both stores. For example, a count of
    /// 100 is stored as 64 and a width of 0 as 2.
    /// </summary>
    private void SetCutTabsRuntimeState(bool enabled, double widthMm, int count)
    {
        _cutTabsRuntimeInitialized = true;
        _cutTabsRuntimeEnabled = enabled;
        _cutTabsRuntimeWidthMm = Math.Clamp(widthMm <= 0 ? 2 : widthMm, 0.1, 50);
        _cutTabsRuntimeCount = Math.Clamp(count <= 0 ? 2 : count, 1, 64);

        _uiPreferences.EnableCutTabs = _cutTabsRuntimeEnabled;
        _uiPreferences.CutTabWidthMm = _cutTabsRuntimeWidthMm;
        _uiPreferences.CutTabCount = _cutTabsRuntimeCount;
        _appConfig.Preferences.EnableCutTabs = _cutTabsRuntimeEnabled;
        _appConfig.Preferences.CutTabWidthMm = _cutTabsRuntimeWidthMm;
        _appConfig.Preferences.CutTabCount = _cutTabsRuntimeCount;
    }

    /// <summary>
    /// Compares the item's single CutPatternMode string with the mode constants, ignoring case, so
    /// an item uses tabs or perforation but never both. A null item uses neither.
    /// </summary>
    private static bool ItemUsesTabs(WorkspaceItem? item)
        => item is not null && string.Equals(item.CutPatternMode, CutPatternModeTabs, StringComparison.OrdinalIgnoreCase);

    private static bool ItemUsesPerforation(WorkspaceItem? item)
        => item is not null && string.Equals(item.CutPatternMode, CutPatternModePerforation, StringComparison.OrdinalIgnoreCase);

    private static bool ItemHasCutPattern(WorkspaceItem? item)
        => ItemUsesTabs(item) || ItemUsesPerforation(item);

    /// <summary>
    /// A path whose source item is in tabs mode uses the item's own width: 2 when non-positive,
    /// clamped to 0.1–50. Any other path uses the job-wide option as it is, with no clamping here.
    /// </summary>
    private static double GetEffectiveTabWidthMm(LaserJobOptions options, LaserPlannedPath path)
        => ItemUsesTabs(path.SourceItem)
            ? Math.Clamp(path.SourceItem!.CutPatternTabWidthMm <= 0 ? 2 : path.SourceItem.CutPatternTabWidthMm, 0.1, 50)
            : options.CutTabWidthMm;

    /// <summary>
    /// The item-level count defaults to 4, not the 2 used by the runtime state. For example, an
    /// item count of 0 gives 4, and 100 gives 64. Paths without tabs mode take options.CutTabCount.
    /// </summary>
    private static int GetEffectiveTabCount(LaserJobOptions options, LaserPlannedPath path)
        => ItemUsesTabs(path.SourceItem)
            ? Math.Clamp(path.SourceItem!.CutPatternTabCount <= 0 ? 4 : path.SourceItem.CutPatternTabCount, 1, 64)
            : options.CutTabCount;

    /// <summary>
    /// A perforated item's own cut length defaults to 6 and is clamped to 0.1–200. Otherwise the
    /// job option is used.
    /// </summary>
    private static double GetEffectivePerforationCutMm(LaserJobOptions options, LaserPlannedPath path)
        => ItemUsesPerforation(path.SourceItem)
            ? Math.Clamp(path.SourceItem!.CutPatternPerforationCutMm <= 0 ? 6 : path.SourceItem.CutPatternPerforationCutMm, 0.1, 200)
            : options.PerforationCutMm;

    /// <summary>
    /// A perforated item's own gap defaults to 2 and is clamped to 0.1–200. Otherwise the job
    /// option is used.
    /// </summary>
    private static double GetEffectivePerforationGapMm(LaserJobOptions options, LaserPlannedPath path)
        => ItemUsesPerforation(path.SourceItem)
            ? Math.Clamp(path.SourceItem!.CutPatternPerforationGapMm <= 0 ? 2 : path.SourceItem.CutPatternPerforationGapMm, 0.1, 200)
            : options.PerforationGapMm;
}
