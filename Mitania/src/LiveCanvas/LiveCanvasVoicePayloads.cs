namespace Mitania.LiveCanvas;

// Command values the voice service sends as JSON. The host reads them back by the same property
// names (default System.Text.Json naming).

/// <summary>
/// Which objects a voice shape workflow acts on: the selection, or a filter by type, name,
/// ordinal (-1 = last) and layer. Label is the spoken description used in messages.
/// </summary>
internal sealed record VoiceShapeTargetSpec(
    bool UseSelection,
    string Type,
    bool All,
    string Name,
    int Ordinal,
    string FilterLayerId,
    string Label);

internal sealed class VoiceShapeWorkflowPayload
{
    public string Action { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool UseSelection { get; set; }
    public bool All { get; set; }
    public string FilterLayerId { get; set; } = string.Empty;
    public string DestinationLayerId { get; set; } = string.Empty;
    public string Direction { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public double Value1 { get; set; }
    public double Value2 { get; set; }
    public int Count { get; set; }
    public bool Flag { get; set; }
    public string Text { get; set; } = string.Empty;
    public int Ordinal { get; set; }
}

internal sealed class VoiceTextCreatePayload
{
    public string Text { get; set; } = string.Empty;
    public double FontSize { get; set; } = 18d;
    public double Rotation { get; set; }
    public string LayerId { get; set; } = string.Empty;
    public double? X { get; set; }
    public double? Y { get; set; }
}

internal sealed class VoiceTargetLayerPayload
{
    public bool All { get; set; }
    public string Type { get; set; } = string.Empty;
    public string LayerId { get; set; } = string.Empty;
}

internal sealed class VoiceTargetResizePayload
{
    public bool All { get; set; }
    public string Type { get; set; } = string.Empty;
    public double Width { get; set; }
    public double Height { get; set; }
}
