/*
 * Wires up typed CAD commands. Setup hooks window text input, turns ortho and polar tracking off
 * and dynamic input on, and fills a registry that maps each command name and its aliases to an
 * action. Typed letters and digits extend the command buffer only after something has started it.
 * Switching construction mode clears the buffer. MOVE and COPY snapshot the selection and begin a
 * two-click point command.
 */
using OpenCvSharp;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Microsoft.Win32;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Must run before typed commands can work, since it attaches the text-input handler and fills
    /// the registry.
    /// </summary>
    private void InitializeCadModeSubsystem()
    {
        PreviewTextInput += Window_PreviewTextInput;
        _cadOrthoEnabled = false;
        _cadPolarTrackingEnabled = false;
        _cadDynamicInputEnabled = true;
        InitializeCadCommandRegistry();
    }

    /// <summary>
    /// Centralizes command vocabulary instead of distributing hard-coded literals
    /// throughout the keyboard event path.
    /// </summary>
    private void InitializeCadCommandRegistry()
    {
        // Clearing first means calling this again gives a fresh table rather than merged entries.
        _cadCommandRegistry.Clear();
        // Keys are in upper case, matching the buffer, which upper-cases all typed text; here PL,
        // PLINE and LINE all select the line tool.
        RegisterCadCommand("PL", () => SetCurrentTool(WorkspaceTool.Line), "PLINE", "LINE");
        RegisterCadCommand("CIRCLE", () => SetCurrentTool(WorkspaceTool.Circle));
        RegisterCadCommand("REC", () => SetCurrentTool(WorkspaceTool.Rectangle), "RECTANG", "RECTANGLE");
        RegisterCadCommand("EL", () => SetCurrentTool(WorkspaceTool.Ellipse), "ELLIPSE");
        RegisterCadCommand("POL", () => SetCurrentTool(WorkspaceTool.RegularPolygon), "POLYGON");
        RegisterCadCommand("TEXT", () => SetCurrentTool(WorkspaceTool.Text));
        RegisterCadCommand("PAN", () => SetCurrentTool(WorkspaceTool.Pan));
        RegisterCadCommand("ERASE", () => DeleteSelection_Click(this, new RoutedEventArgs()));
        RegisterCadCommand("TR", () => ScissorTool_Click(this, new RoutedEventArgs()), "TRIM");
        RegisterCadCommand("MOVE", () => StartCadPointCommand(CadPointCommandKind.Move));
        RegisterCadCommand("CO", () => StartCadPointCommand(CadPointCommandKind.Copy), "COPY");
        RegisterCadCommand("O", () => OffsetTool_Click(this, new RoutedEventArgs()), "OFFSET");
        RegisterCadCommand("XL", () => ActivateConstructionReferenceCommand(ConstructionReferenceToolKind.InfiniteLine), "XLINE");
        RegisterCadCommand("RAY", () => ActivateConstructionReferenceCommand(ConstructionReferenceToolKind.Ray));
        RegisterCadCommand("GROUP", () => GroupSelectedObjects_Click(this, new RoutedEventArgs()));
        RegisterCadCommand("J", () => JoinSelectedOpenPaths_Click(this, new RoutedEventArgs()), "JOIN");
        RegisterCadCommand("EXPLODE", () => UngroupSelectedObjects_Click(this, new RoutedEventArgs()));
    }

    /// <summary>
    /// The canonical name and every non-blank alias point to the same registration object; a key
    /// registered again replaces the earlier entry.
    /// </summary>
    private void RegisterCadCommand(string canonicalAlias, Action execute, params string[] aliases)
    {
        var registration = new CadCommandRegistration { CanonicalAlias = canonicalAlias, Execute = execute };
        _cadCommandRegistry[canonicalAlias] = registration;
        foreach (var alias in aliases.Where(value => !string.IsNullOrWhiteSpace(value)))
            _cadCommandRegistry[alias] = registration;
    }

    private void ActivateConstructionReferenceCommand(ConstructionReferenceToolKind tool)
    {
        // Returns without any effect when the feature is unavailable. Otherwise it turns
        // construction mode on if it is off, then activates the tool.
        if (!IsProFeatureAvailable(Licensing.ProductFeature.ConstructionCad))
            return;
        if (!_constructionModeEnabled)
            SetConstructionMode(true);
        ActivateConstructionReferenceTool(tool);
    }

    private void OnConstructionModeChangedForCadCommands(bool enabled)
    {
        // A partly typed command does not carry over to the other mode, and the overlay is redrawn
        // to show the empty buffer.
        ClearCadCommandBuffer();
        RefreshCadDynamicInputOverlay();
    }

    /// <summary>
    /// MOVE and COPY act on the items selected now; the next two workspace clicks give the base
    /// point and the destination.
    /// </summary>
    private void StartCadPointCommand(CadPointCommandKind kind)
    {
        // With nothing selected, only the status message changes and no command starts.
        if (_selectedItems.Count == 0)
        {
            UpdateStatus("Seleziona prima gli oggetti da spostare o copiare.");
            return;
        }

        // Stage 0 waits for the base point. ToList takes a separate list, so later selection
        // changes do not change which items the command moves.
        _cadPointCommand = kind;
        _cadPointCommandStage = 0;
        _cadPointCommandItems = _selectedItems.ToList();
        RefreshCadDynamicInputOverlay();
        UpdateStatus("Clicca il punto base.");
    }

    /// <summary>
    /// While a CAD command is being typed, letters and digits extend it; a text box with focus
    /// keeps its own input. The seed letter's own text input is already in the buffer.
    /// </summary>
    private void Window_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Input is ignored when no command is being typed, when it is empty or has any character
        // that is not a letter or digit, or when a text box has focus.
        if (string.IsNullOrEmpty(_cadCommandBuffer) || string.IsNullOrEmpty(e.Text) || !e.Text.All(char.IsLetterOrDigit) ||
            System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase)
            return;
        // For example, a shortcut that seeds "C" is followed by its own text "c"; without this
        // check the buffer would become "CC".
        if (!(_cadCommandBufferSeededByShortcut && _cadCommandBuffer.Length == 1 && string.Equals(e.Text, _cadCommandBuffer, StringComparison.OrdinalIgnoreCase)))
        {
            _cadCommandBuffer += e.Text.ToUpperInvariant();
            RefreshCadDynamicInputOverlay();
        }

        // Input is marked handled even when nothing was appended, so the seed character does not
        // reach other controls.
        e.Handled = true;
    }

    private void ClearCadCommandBuffer()
    {
        // The seeded flag is reset along with the text, so the next single-letter buffer is not
        // mistaken for a shortcut seed.
        _cadCommandBuffer = string.Empty;
        _cadCommandBufferSeededByShortcut = false;
    }
}
