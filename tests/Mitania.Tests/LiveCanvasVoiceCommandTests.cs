/*
 * Feeds Italian phrases to the voice interpreter and checks the command id, action kind and
 * command value each one produces. Almost every case goes through Interpret, which reuses one
 * shared service with the fixture's command list and workspace. Command values come as
 * pipe-separated strings, plain strings or JSON payloads, and the JSON ones are parsed so the
 * exact property names and their casing are pinned. Some cases check refusal instead, where a
 * number outside its allowed range leaves the phrase unrecognized.
 */
using System.Text.Json;
using Mitania.LiveCanvas;

namespace Mitania.Tests;

/// <summary>
/// Rules of the voice interpreter that the server's voice endpoint rests on: which command a
/// phrase becomes and the command value the host reads back.
/// </summary>
public class LiveCanvasVoiceCommandTests
{
    private static readonly LiveCanvasVoiceCommandService Service = new();

    /// <summary>
    /// Every call writes HasSelection, defaulting to false, so a true left by a selection test
    /// cannot carry into a later call if the fixture hands back the same workspace object.
    /// </summary>
    private static LiveCanvasVoiceInterpretation Interpret(string phrase, bool hasSelection = false)
    {
        var workspace = LiveCanvasServerFixture.Workspace;
        workspace.HasSelection = hasSelection;
        return Service.Interpret(phrase, LiveCanvasServerFixture.Commands, workspace);
    }

    [Fact]
    public void LayerParametersTravelUnderTheNamesTheHostReads()
    {
        // Only the power is spoken, and workSpeed 1200 and passes 1 are not in the phrase, so the
        // payload carries the layer's other settings alongside the new value, all under camelCase
        // keys.
        var update = Interpret("layer taglio potenza al 80 percento");
        Assert.Equal("remote.layer.update", update.CommandId);
        var payload = JsonDocument.Parse(update.CommandValue).RootElement;
        Assert.Equal("layer-cut", payload.GetProperty("id").GetString());
        Assert.Equal(80, payload.GetProperty("powerPercent").GetDouble());
        Assert.Equal(1200, payload.GetProperty("workSpeed").GetDouble());
        Assert.Equal(1, payload.GetProperty("passes").GetInt32());

        // The Italian decimal comma in 0,2 is read as 0.2, and the layer is named by its spoken
        // name, which resolves to the id layer-engrave.
        var fill = Interpret("spaziatura riempimento 0,2 del layer incisione fine");
        Assert.Equal("remote.layer.fill-settings", fill.CommandId);
        var fillPayload = JsonDocument.Parse(fill.CommandValue).RootElement;
        Assert.Equal("layer-engrave", fillPayload.GetProperty("Id").GetString());
        Assert.Equal(0.2, fillPayload.GetProperty("Spacing").GetDouble());
        // An unspoken cross-hatch is written as an explicit JSON null, and GetProperty would throw
        // if the key were left out.
        Assert.Equal(JsonValueKind.Null, fillPayload.GetProperty("CrossHatch").ValueKind);

        var outOfRange = Interpret("spaziatura riempimento 9 del layer taglio");
        Assert.False(outOfRange.Recognized);
        Assert.Contains("0,05 e 5", outOfRange.Message);
    }

    /// <summary>
    /// Each shorter verb sits inside its longer partner, blocca in sblocca and attiva in disattiva,
    /// so matching the shorter one first would flip the flag in the layer-id|flag value.
    /// </summary>
    [Theory]
    [InlineData("sblocca layer taglio", "remote.layer.locked", "layer-cut|false")]
    [InlineData("blocca layer taglio", "remote.layer.locked", "layer-cut|true")]
    [InlineData("disattiva output del layer incisione fine", "remote.layer.output", "layer-engrave|false")]
    [InlineData("attiva output del layer incisione fine", "remote.layer.output", "layer-engrave|true")]
    public void LongerLayerPhrasesWinOverTheShorterOnesTheyContain(string phrase, string commandId, string value)
    {
        var interpretation = Interpret(phrase);
        Assert.Equal(commandId, interpretation.CommandId);
        Assert.Equal(value, interpretation.CommandValue);
    }

    /// <summary>
    /// The value starts kind|width|height|count|angle. Three circles of 20 give circle|20|20|3|0, a
    /// circle of 30 by 20 becomes an ellipse, a square with no size falls to 10 by 10, and a
    /// vertical line of 50 gets angle 90 with 50 in both size fields.
    /// </summary>
    [Theory]
    [InlineData("crea 3 cerchi da 20", "circle|20|20|3|0|||||row|")]
    [InlineData("disegna un cerchio 30 per 20", "ellipse|30|20|1|0|||||row|")]
    [InlineData("aggiungi un quadrato", "square|10|10|1|0|||||row|")]
    [InlineData("crea una linea lunga 50 in verticale", "line|50|50|1|90|||||row|")]
    public void ShapesAreCreatedWithCountSizeAndKind(string phrase, string value)
    {
        var interpretation = Interpret(phrase);
        Assert.Equal("remote.voice.create-shape", interpretation.CommandId);
        Assert.Equal(value, interpretation.CommandValue);
        Assert.Equal(LiveCanvasVoiceActionKind.ExecuteCommand, interpretation.Action);
    }

    [Fact]
    public void CameraAliasReachesTheOverlayCommandTheHostPublishes()
    {
        // The host publishes the overlay as MainWindow.BuildMobileRemoteCommandDefinitions adds it.
        LiveCanvasRemoteCommandState overlay = new() { Id = "view.camera-overlay", Category = "Vista", Label = "Overlay camera", Icon = "◉", Enabled = true };
        // The collection expression builds a new list, so the overlay command is offered to this
        // call only and the fixture's command list stays as it was.
        var interpretation = Service.Interpret("accendi camera", [.. LiveCanvasServerFixture.Commands, overlay], LiveCanvasServerFixture.Workspace);
        Assert.Equal("view.camera-overlay", interpretation.CommandId);
        Assert.Equal(LiveCanvasVoiceActionKind.ExecuteCommand, interpretation.Action);
    }

    [Fact]
    public void TextRequestsAreNotTakenForShapes()
    {
        // The verb crea would otherwise start a shape request. The quoted text keeps its casing,
        // and dimensione 24 becomes the font size.
        var text = Interpret("crea un testo \"Ciao mondo\" dimensione 24");
        Assert.Equal("remote.voice.create-text", text.CommandId);
        var payload = JsonDocument.Parse(text.CommandValue).RootElement;
        Assert.Equal("Ciao mondo", payload.GetProperty("Text").GetString());
        Assert.Equal(24, payload.GetProperty("FontSize").GetDouble());
    }

    [Fact]
    public void MachineMovesAlwaysAskForAHold()
    {
        // The leading wake words are not part of the command. A jog comes back for confirmation
        // with a hold required and carries direction|distance.
        var jog = Interpret("ok mitania muovi a destra di 5");
        Assert.Equal(LiveCanvasVoiceActionKind.ConfirmCommand, jog.Action);
        Assert.Equal("remote.voice.jog", jog.CommandId);
        Assert.Equal("right|5", jog.CommandValue);
        Assert.True(jog.RequiresHold);

        var tooFar = Interpret("muovi in alto di 5000");
        Assert.False(tooFar.Recognized);
    }

    [Theory]
    [InlineData("sposta in alto di 10", "move", "up", 10)]
    [InlineData("ruota a destra di 30", "rotate", "", 30)]
    public void SelectionEditsKeepTheirVerb(string phrase, string action, string direction, double value)
    {
        // With a selection present, move and rotate become shape-workflow payloads. Rotate keeps
        // an empty Direction even though a destra is spoken, while move stores up.
        var interpretation = Interpret(phrase, hasSelection: true);
        Assert.Equal("remote.voice.shape-workflow", interpretation.CommandId);
        var payload = JsonDocument.Parse(interpretation.CommandValue).RootElement;
        Assert.Equal(action, payload.GetProperty("Action").GetString());
        Assert.Equal(direction, payload.GetProperty("Direction").GetString());
        Assert.Equal(value, payload.GetProperty("Value1").GetDouble());
    }

    [Fact]
    public void SpokenNamesKeepTheirFirstLetters()
    {
        var rename = Interpret("rinomina selezione Antonio", hasSelection: true);
        Assert.Equal("remote.voice.rename-selection", rename.CommandId);
        Assert.Equal("Antonio", rename.CommandValue);

        var content = Interpret("cambia testo Antonio", hasSelection: true);
        var payload = JsonDocument.Parse(content.CommandValue).RootElement;
        Assert.Equal("text-content", payload.GetProperty("Action").GetString());
        Assert.Equal("Antonio", payload.GetProperty("Text").GetString());

        var layer = Interpret("crea layer nomenclatura");
        Assert.Equal("remote.voice.add-layer", layer.CommandId);
        Assert.Equal("nomenclatura", layer.CommandValue);
    }

    [Theory]
    [InlineData("rendi il testo in grassetto", "text-bold", 0)]
    [InlineData("imposta font size del testo a 24", "text-font-size", 24)]
    public void TextStyleAndSizeReachTheirActions(string phrase, string action, double value)
    {
        var interpretation = Interpret(phrase, hasSelection: true);
        Assert.Equal("remote.voice.shape-workflow", interpretation.CommandId);
        var payload = JsonDocument.Parse(interpretation.CommandValue).RootElement;
        Assert.Equal(action, payload.GetProperty("Action").GetString());
        Assert.Equal(value, payload.GetProperty("Value1").GetDouble());
    }

    [Fact]
    public void NodeMovesKeepTheNodeAndTheSelection()
    {
        // The phrase numero 3 becomes Ordinal 3, and UseSelection is true because the call is made
        // with a selection.
        var move = Interpret("sposta nodo numero 3 a destra di 5", hasSelection: true);
        Assert.Equal("remote.voice.shape-workflow", move.CommandId);
        var payload = JsonDocument.Parse(move.CommandValue).RootElement;
        Assert.Equal("node-move", payload.GetProperty("Action").GetString());
        Assert.Equal(3, payload.GetProperty("Ordinal").GetInt32());
        Assert.True(payload.GetProperty("UseSelection").GetBoolean());
        Assert.Equal("right", payload.GetProperty("Direction").GetString());
        Assert.Equal(5, payload.GetProperty("Value1").GetDouble());
    }
}
