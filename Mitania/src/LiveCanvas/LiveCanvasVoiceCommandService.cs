/*
 * Turns recognised Italian speech into remote commands for the live canvas. The caller passes both
 * the raw phrase and a normalized form of it. TryInterpretAdvancedParameterizedRequest runs a
 * fixed chain of interpreters and returns the first result that is not null. Each interpreter
 * returns null when its trigger words are absent. When the trigger words are present but the
 * phrase is malformed, it returns an Unknown result carrying a spoken hint; otherwise it returns
 * an Execute or Confirm result with a command id, a payload string and a label. The workspace
 * state supplies the layers, the selected layer and the speed unit, and the static tables hold
 * phrase aliases, filler tokens and token corrections.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Mitania.LiveCanvas;

#pragma warning disable CA1707
internal sealed partial class LiveCanvasVoiceCommandService
{
    /// <summary>
    /// Tries each advanced interpreter in turn and returns the first one that claims the phrase, so
    /// the order decides ownership. For example, "sposta selezione sul layer taglio" is taken by
    /// the object-layer assignment step before the layer interpreter ever sees it. Likewise, a
    /// "premi ..." phrase reaches the generic dialog-button matcher only after the text and
    /// layer-assignment steps have declined it. Moving a step changes which command ambiguous
    /// phrases produce.
    /// </summary>
    private static LiveCanvasVoiceInterpretation? TryInterpretAdvancedParameterizedRequest(
        string original,
        string normalized,
        IReadOnlyList<LiveCanvasRemoteCommandState> commands,
        LiveCanvasWorkspaceControlState workspace)
    {
        // Help is checked first, so a question such as "quali comandi posso usare per i layer"
        // lists commands instead of acting on a layer.
        LiveCanvasVoiceInterpretation? help = TryInterpretVoiceHelpRequest(original, normalized, commands);
        if (help is not null)
        {
            return help;
        }

        LiveCanvasVoiceInterpretation? objectLayer = TryInterpretObjectLayerAssignmentRequest(original, normalized, workspace);
        if (objectLayer is not null)
        {
            return objectLayer;
        }

        LiveCanvasVoiceInterpretation? resize = TryInterpretObjectResizeRequest(original, normalized);
        if (resize is not null)
        {
            return resize;
        }

        LiveCanvasVoiceInterpretation? text = TryInterpretCreateTextRequest(original, normalized, workspace);
        if (text is not null)
        {
            return text;
        }

        LiveCanvasVoiceInterpretation? dialog = TryInterpretDialogRequest(original, normalized);
        if (dialog is not null)
        {
            return dialog;
        }

        LiveCanvasVoiceInterpretation? layer = TryInterpretLayerAdvancedRequest(original, normalized, workspace);
        if (layer is not null)
        {
            return layer;
        }

        LiveCanvasVoiceInterpretation? laserSettings = TryInterpretLaserSettingsRequest(original, normalized, workspace);
        if (laserSettings is not null)
        {
            return laserSettings;
        }

        LiveCanvasVoiceInterpretation? toggle = TryInterpretDesiredToggleRequest(original, normalized);
        if (toggle is not null)
        {
            return toggle;
        }

        LiveCanvasVoiceInterpretation? anchor = TryInterpretTransformAnchorRequest(original, normalized);
        if (anchor is not null)
        {
            return anchor;
        }

        LiveCanvasVoiceInterpretation? position = TryInterpretSelectionPositionRequest(original, normalized);
        if (position is not null)
        {
            return position;
        }

        LiveCanvasVoiceInterpretation? selectionName = TryInterpretSelectionRenameRequest(original, normalized);
        if (selectionName is not null)
        {
            return selectionName;
        }

        LiveCanvasVoiceInterpretation? stroke = TryInterpretSelectionStrokeRequest(original, normalized);
        if (stroke is not null)
        {
            return stroke;
        }

        // Exact zoom is the last step, so its null result means no advanced interpretation matched
        // at all.
        LiveCanvasVoiceInterpretation? zoom = TryInterpretExactZoomRequest(original, normalized);
        return zoom;
    }

    /// <summary>
    /// Answers only the fixed help phrases; any other phrase returns null so the chain continues.
    /// </summary>
    private static LiveCanvasVoiceInterpretation? TryInterpretVoiceHelpRequest(
        string original,
        string normalized,
        IReadOnlyList<LiveCanvasRemoteCommandState> commands)
    {
        if (!ContainsAny(
                normalized,
                "cosa posso dire",
                "quali comandi posso usare",
                "elenca comandi vocali",
                "mostra comandi vocali",
                "aiuto comandi vocali",
                "aiuto voce",
                "funzioni vocali",
                "tutti i comandi"))
        {
            return null;
        }

        // Picks the command category named in the phrase, comparing normalized names and trying
        // the longest first, so a longer category wins over a shorter one it contains. If no
        // category is named, the query is empty, which asks for general help. Distinct uses a
        // case-insensitive comparison under the current culture, so categories differing only in
        // case count once.
        string query = commands
            .Select(command => command.Category)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderByDescending(name => Normalize(name).Length)
            .FirstOrDefault(name => ContainsPhrase(normalized, Normalize(name))) ?? string.Empty;
        return Execute(original, normalized, "remote.voice.help", query, "Guida comandi vocali");
    }

    /// <summary>
    /// Handles "move these objects to that layer" phrases. It needs a movement verb, then either a
    /// selection word or an object type, then a destination layer.
    /// </summary>
    private static LiveCanvasVoiceInterpretation? TryInterpretObjectLayerAssignmentRequest(string original, string normalized, LiveCanvasWorkspaceControlState workspace)
    {
        if (!ContainsAny(normalized, "assegna", "metti", "porta", "sposta", "manda", "trasferisci"))
        {
            return null;
        }

        // Selection words take priority: when present, the payload ignores any object type that
        // was also mentioned.
        bool selectedScope = ContainsAny(normalized, "selezione", "selezionati", "selezionate", "oggetto selezionato", "oggetti selezionati");
        (string Type, string Label, bool All)? objectType = FindVoiceObjectTypeMention(normalized);
        // Without a selection or an object type there is nothing to move, so the phrase is left to
        // later interpreters.
        if (!selectedScope && objectType is null)
        {
            return null;
        }

        LiveCanvasLayerControlState? destination = FindVoiceDestinationLayer(normalized, workspace);
        // When no destination resolves, the phrase is answered with a hint only if it clearly
        // spoke of a layer or an operation. Otherwise it returns null, so that later interpreters,
        // such as selection position, can still handle a plain "sposta" phrase.
        if (destination is null)
        {
            if (!ContainsAny(normalized, "layer", "livello", "taglio", "incisione", "riempimento", "guida", "segno"))
            {
                return null;
            }

            return Unknown(original, normalized, "Non trovo il layer di destinazione. Puoi usare il nome del layer oppure dire taglio, incisione, riempimento o guida.");
        }

        (string Type, string Label, bool All) value = objectType.GetValueOrDefault();
        // For the selection scope, Type is empty and All is false. For a named type, All comes
        // from the mention, so a plural mention targets every object of that type.
        VoiceTargetLayerPayload payload = new()
        {
            LayerId = destination.Id,
            Type = selectedScope ? string.Empty : value.Type,
            All = !selectedScope && value.All
        };
        // Builds the spoken label: "la selezione" for the selection, the bare label when All is
        // set, and "il " plus the label otherwise.
        string target = selectedScope ? "la selezione" : value.All ? value.Label : "il " + value.Label;
        return Execute(
            original,
            normalized,
            "remote.voice.assign-target-layer",
            JsonSerializer.Serialize(payload),
            "Metti " + target + " sul layer " + destination.Name);
    }

    /// <summary>
    /// Resizes either the selection or objects of a named type to an explicit width and height. It
    /// follows the same trigger-then-scope pattern as the layer assignment above.
    /// </summary>
    private static LiveCanvasVoiceInterpretation? TryInterpretObjectResizeRequest(string original, string normalized)
    {
        if (!ContainsAny(normalized, "ridimensiona", "cambia dimensioni", "imposta dimensioni", "porta a misura", "porta alla misura"))
        {
            return null;
        }

        bool selectedScope = ContainsAny(normalized, "selezione", "selezionati", "selezionate", "oggetto selezionato", "oggetti selezionati");
        (string Type, string Label, bool All)? objectType = FindVoiceObjectTypeMention(normalized);
        if (!selectedScope && objectType is null)
        {
            return null;
        }

        // Both numbers must be read from the original text and both must pass
        // IsValidVoiceDimension. Otherwise the user gets an example phrase instead of a partial
        // resize.
        if (!TryReadDimensionPair(original, out double width, out double height)
            || !IsValidVoiceDimension(width)
            || !IsValidVoiceDimension(height))
        {
            return Unknown(original, normalized, "Pronuncia larghezza e altezza, per esempio: “ridimensiona rettangolo 60 per 40”.");
        }

        (string Type, string Label, bool All) value = objectType.GetValueOrDefault();
        // Circles and squares demand equal sides within 0.001 mm; "cerchio 30 per 30" passes,
        // "cerchio 30 per 40" is refused. The check applies only to a named type, not to the
        // selection.
        if (!selectedScope
            && value.Type is "circle" or "square"
            && Math.Abs(width - height) > 0.001)
        {
            string shapeName = value.Type == "circle" ? "Un cerchio" : "Un quadrato";
            return Unknown(original, normalized, shapeName + " richiede due dimensioni uguali.");
        }

        VoiceTargetResizePayload payload = new()
        {
            Type = selectedScope ? string.Empty : value.Type,
            All = !selectedScope && value.All,
            Width = width,
            Height = height
        };
        // In the label, {width:0.###} drops trailing zeros and keeps up to three decimals, so 60
        // shows as "60" and 12.5 as "12.5", using the current culture's separator.
        string target = selectedScope ? "la selezione" : value.All ? value.Label : "il " + value.Label;
        return Execute(
            original,
            normalized,
            "remote.voice.resize-target",
            JsonSerializer.Serialize(payload),
            $"Ridimensiona {target} a {width:0.###} × {height:0.###} mm");
    }

    /// <summary>
    /// Resolves the destination layer for an assignment: first a layer named in the phrase, then a
    /// layer chosen by operation keyword.
    /// </summary>
    private static LiveCanvasLayerControlState? FindVoiceDestinationLayer(string normalized, LiveCanvasWorkspaceControlState workspace)
    {
        LiveCanvasLayerControlState? explicit_ = FindMentionedLayer(normalized, workspace);
        if (explicit_ is not null)
        {
            return explicit_;
        }

        // Keywords are tested in a fixed order, fill, engrave, guide, cut, so a phrase naming two
        // operations takes the earlier one in that order.
        string? operation = ContainsAny(normalized, "riempimento", "fill")
            ? "fill"
            : ContainsAny(normalized, "incisione", "incidi", "engrave")
                ? "engrave"
                : ContainsAny(normalized, "guida", "segno", "marcatura")
                    ? "guide"
                    : ContainsAny(normalized, "taglio", "taglia", "cut")
                        ? "cut"
                        : null;
        if (operation is null)
        {
            return null;
        }

        // Prefers the selected layer when it has the wanted operation, otherwise the first layer
        // with it. For example, with layers A (cut) and B (cut, selected), "taglio" picks B, and
        // if A were selected it would pick A. The result is null when no layer has the operation.
        return workspace.Layers.FirstOrDefault(layer =>
                   string.Equals(layer.Id, workspace.SelectedLayerId, StringComparison.Ordinal)
                   && string.Equals(layer.Operation, operation, StringComparison.OrdinalIgnoreCase))
               ?? workspace.Layers.FirstOrDefault(layer => string.Equals(layer.Operation, operation, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Creates a text object from phrases like "scrivi Ciao dimensione 24 sul layer taglio". It
    /// reads the content, font size, rotation, optional position and optional layer.
    /// </summary>
    private static LiveCanvasVoiceInterpretation? TryInterpretCreateTextRequest(
        string original,
        string normalized,
        LiveCanvasWorkspaceControlState workspace)
    {
        // Accepts either an explicit "create a text" construction or any phrase that starts with
        // "scrivi ". The regex runs on the normalized text.
        bool asksToWrite = Regex.IsMatch(
            normalized,
            "(?:^|\\s)(?:scrivi|crea|inserisci|aggiungi)\\s+(?:(?:un|una|il|la)\\s+)?(?:testo|testa|scritta|frase)(?:\\s|$)",
            RegexOptions.CultureInvariant)
            || normalized.StartsWith("scrivi ", StringComparison.Ordinal);
        if (!asksToWrite)
        {
            return null;
        }

        string content = ExtractVoiceTextContent(original);
        if (string.IsNullOrWhiteSpace(content))
        {
            return Unknown(original, normalized, "Pronuncia anche il contenuto, per esempio: “scrivi Vectorforge dimensione 24”.");
        }

        // A content length limit of 240 characters is enforced before any other option is parsed.
        if (content.Length > 240)
        {
            return Unknown(original, normalized, "Il testo vocale può contenere al massimo 240 caratteri.");
        }

        // Font size defaults to 18 when no size is spoken. The regex accepts a comma or a dot as
        // the decimal mark, so "corpo 12,5" yields 12.5 through TryParseVoiceNumber.
        double fontSize = 18;
        Match fontMatch = Regex.Match(
            original,
            "(?:dimensione|grandezza|corpo|font|altezza\\s+testo)\\s*(?:di|a)?\\s*(\\d+(?:[\\.,]\\d+)?)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (fontMatch.Success && TryParseVoiceNumber(fontMatch.Groups[1].Value, out double parsedFontSize))
        {
            fontSize = parsedFontSize;
        }

        // The range check also covers the default and rejects a parsed NaN or infinity, keeping
        // sizes between 1 and 1000 mm.
        if (!double.IsFinite(fontSize) || fontSize < 1 || fontSize > 1000)
        {
            return Unknown(original, normalized, "La dimensione del testo deve essere compresa tra 1 e 1000 millimetri.");
        }

        double rotation = 0;
        // The boolean result is ignored, so rotation holds whatever TryReadRotation writes to its
        // out parameter.
        TryReadRotation(original, out rotation);
        // X and Y stay null unless a position was spoken, and they are serialized as null in that
        // case.
        double? x = null;
        double? y = null;
        if (TryReadVoicePosition(original, out double readX, out double readY))
        {
            x = readX;
            y = readY;
        }

        // The layer is optional; when none is named, LayerId is sent as an empty string.
        LiveCanvasLayerControlState? layer = FindMentionedLayer(normalized, workspace);
        string payload = JsonSerializer.Serialize(new VoiceTextCreatePayload
        {
            Text = content.Trim(),
            FontSize = fontSize,
            Rotation = rotation,
            X = x,
            Y = y,
            LayerId = layer?.Id ?? string.Empty
        });
        string layerClause = layer is null ? string.Empty : " sul layer " + layer.Name;
        // The label shows the content cut by LimitVoiceLabel to 34, while the payload carries the
        // full trimmed text.
        return Execute(original, normalized, "remote.voice.create-text", payload, "Crea testo “" + LimitVoiceLabel(content, 34) + "”" + layerClause);
    }

    /// <summary>
    /// Pulls the literal text out of a create-text phrase. Quoted text wins; otherwise it takes
    /// what follows the verb, minus trailing options.
    /// </summary>
    private static string ExtractVoiceTextContent(string original)
    {
        // Straight and curly quotes are interchangeable, and the lazy match takes only the first
        // quoted span.
        Match quoted = Regex.Match(original, "[\\\"“”](?<text>.+?)[\\\"“”]", RegexOptions.CultureInvariant);
        if (quoted.Success)
        {
            return quoted.Groups["text"].Value.Trim();
        }

        // Captures everything after "scrivi" or after "crea/inserisci/aggiungi [un/una/il/la]
        // testo". For example, "scrivi Ciao mondo dimensione 24" captures "Ciao mondo dimensione
        // 24".
        Match match = Regex.Match(
            original,
            "(?:^|\\s)(?:scrivi|(?:crea|inserisci|aggiungi)\\s+(?:(?:un|una|il|la)\\s+)?(?:testo|testa|scritta|frase))\\s+(?<text>.+)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success)
        {
            return string.Empty;
        }

        string content = match.Groups["text"].Value.Trim();
        // Drops a leading "che dice", "con scritto" or "contenuto", so "scrivi con scritto Ciao"
        // gives "Ciao".
        content = Regex.Replace(content, "^(?:che\\s+dice|con\\s+scritto|contenuto)\\s+", string.Empty, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Cuts the content at the first spoken option keyword. Continuing the example, "
        // dimensione" is found and "Ciao mondo" remains. A word such as "font" inside the intended
        // text would also cut it there.
        Match optionStart = Regex.Match(
            content,
            "\\s+(?:dimensione|grandezza|corpo|font|altezza\\s+testo|ruotat[oa]?|rotazione|posizione\\s+x|coordinate\\s+x|sul\\s+layer|nel\\s+layer)\\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (optionStart.Success)
        {
            content = content[..optionStart.Index];
        }

        // Strips spaces and trailing or leading punctuation that speech recognition often adds.
        return content.Trim(' ', '.', ',', ';', ':');
    }

    /// <summary>
    /// Drives the active dialog. Cancel phrases use Execute, while confirm phrases and button
    /// presses go through Confirm.
    /// </summary>
    private static LiveCanvasVoiceInterpretation? TryInterpretDialogRequest(string original, string normalized)
    {
        if (ContainsAny(normalized, "chiudi finestra", "annulla finestra", "chiudi dialogo", "annulla dialogo"))
        {
            return Execute(original, normalized, "remote.voice.dialog-action", "cancel", "Chiudi finestra attiva");
        }

        if (ContainsAny(normalized, "premi ok", "conferma finestra", "conferma dialogo", "applica finestra", "premi conferma"))
        {
            return Confirm(original, normalized, "remote.voice.dialog-action", "confirm", "Conferma interfaccia attiva");
        }

        // Any phrase beginning with "premi", "clicca" or "tocca" is read as a button press on the
        // active interface, after optional "su", "il", "pulsante" or "tasto". Because the pattern
        // is anchored at the start, this only matches when the verb opens the utterance.
        Match match = Regex.Match(
            original,
            "^(?:premi|clicca|tocca)\\s+(?:su\\s+)?(?:il\\s+)?(?:pulsante\\s+|tasto\\s+)?(?<label>.+)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (match.Success)
        {
            string label = match.Groups["label"].Value.Trim();
            int length = label.Length;
            // The label must be 1 to 80 characters; longer captures fall through to null rather
            // than producing an error.
            if (length > 0 && length <= 80)
            {
                return Confirm(original, normalized, "remote.voice.dialog-button", label, "Premi “" + label + "” nell’interfaccia attiva");
            }
        }

        return null;
    }

    /// <summary>
    /// Handles every layer-level command: create, select, assign, rename, visibility, lock, output,
    /// solo, order, laser mode, colour, fill and process parameters. It runs only when "layer" or
    /// "livello" is spoken.
    /// </summary>
    private static LiveCanvasVoiceInterpretation? TryInterpretLayerAdvancedRequest(
        string original,
        string normalized,
        LiveCanvasWorkspaceControlState workspace)
    {
        if (!ContainsPhrase(normalized, "layer") && !ContainsPhrase(normalized, "livello"))
        {
            return null;
        }

        // Layer creation is checked before the target is resolved, because the new layer does not
        // exist yet.
        if (Regex.IsMatch(normalized, "(?:^|\\s)(?:crea|aggiungi|inserisci|nuovo)\\s+(?:(?:un|uno)\\s+)?(?:nuovo\\s+)?(?:layer|livello)(?:\\s|$)", RegexOptions.CultureInvariant))
        {
            string createdName = ExtractVoiceLayerName(original);
            // The name may be empty, which requests a default new layer; only names over 48
            // characters are refused.
            if (createdName.Length > 48)
            {
                return Unknown(original, normalized, "Il nome del layer può contenere al massimo 48 caratteri.");
            }
            return Execute(original, normalized, "remote.voice.add-layer", createdName, string.IsNullOrWhiteSpace(createdName) ? "Crea nuovo layer" : "Crea layer " + createdName);
        }

        LiveCanvasLayerControlState? target = ResolveVoiceLayer(normalized, workspace);
        bool layerParameterRequest = ContainsAny(normalized, "potenza", "velocita", "passaggi", "passate", "kerf", "aria assistita", "air assist", "operazione", "taglio", "incisione", "riempimento", "guida", "colore", "m3", "m4");
        // A parameter phrase without a named layer falls back to the selected layer. For example,
        // "potenza 80 sul layer" edits the active layer. Phrases without parameter words still
        // need an explicit or "current layer" reference.
        if (target is null && layerParameterRequest && !string.IsNullOrWhiteSpace(workspace.SelectedLayerId))
        {
            target = workspace.Layers.FirstOrDefault(candidate => string.Equals(candidate.Id, workspace.SelectedLayerId, StringComparison.Ordinal));
        }

        if (target is null)
        {
            return Unknown(original, normalized, "Non trovo il layer pronunciato. Puoi usare il nome mostrato nel Remote oppure dire “layer corrente”.");
        }

        // An object type mentioned together with a select or activate phrase means the phrase is
        // about objects. The method returns null so later interpreters can handle it.
        bool objectTypeMentioned = ObjectTypeAliases.Values.SelectMany(aliases => aliases)
            .Any(alias => ContainsPhrase(normalized, Normalize(alias)));
        // The substring "selez" covers every form of "seleziona".
        if (normalized.Contains("selez", StringComparison.Ordinal) || ContainsAny(normalized, "attiva layer", "usa layer", "passa al layer"))
        {
            if (objectTypeMentioned)
            {
                return null;
            }

            // "seleziona layer taglio" just activates the layer. Adding a word such as "oggetti"
            // or "tutto" selects the layer's objects instead.
            if (!ContainsAny(normalized, "oggetti", "elementi", "forme", "contenuto", "tutto", "tutti"))
            {
                return Execute(original, normalized, "remote.layer.select", target.Id, "Attiva layer " + target.Name);
            }

            return Execute(original, normalized, "remote.voice.select-layer", target.Id, "Seleziona oggetti del layer " + target.Name);
        }

        if (ContainsAny(normalized, "assegna", "sposta selezione", "metti selezione", "porta selezione")
            && ContainsAny(normalized, "selezione", "oggetti", "forme", "elementi"))
        {
            return Execute(original, normalized, "remote.voice.assign-layer", target.Id, "Assegna la selezione al layer " + target.Name);
        }

        // The old name is skipped lazily up to the first " in " or " come ". For example,
        // "rinomina layer Taglio in Contorni" gives the name "Contorni", sent as "id|name".
        Match rename = Regex.Match(original, "rinomina\\s+(?:il\\s+)?layer(?:\\s+.+?)?\\s+(?:in|come)\\s+(?<name>.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (rename.Success)
        {
            string name = rename.Groups["name"].Value.Trim();
            if (name.Length == 0 || name.Length > 48)
            {
                return Unknown(original, normalized, "Il nuovo nome del layer deve contenere da 1 a 48 caratteri.");
            }
            return Execute(original, normalized, "remote.voice.rename-layer", target.Id + "|" + name, "Rinomina layer " + target.Name + " in " + name);
        }

        if (ContainsAny(normalized, "mostra layer", "rendi visibile", "visualizza layer"))
        {
            return Execute(original, normalized, "remote.layer.visible", target.Id + "|true", "Mostra layer " + target.Name);
        }

        if (ContainsAny(normalized, "nascondi layer", "rendi invisibile"))
        {
            return Execute(original, normalized, "remote.layer.visible", target.Id + "|false", "Nascondi layer " + target.Name);
        }

        // Unlock is tested before lock, so "sblocca layer" never reaches the lock branch.
        if (ContainsAny(normalized, "sblocca layer", "rendi modificabile"))
        {
            return Execute(original, normalized, "remote.layer.locked", target.Id + "|false", "Sblocca layer " + target.Name);
        }

        if (ContainsAny(normalized, "blocca layer", "proteggi layer"))
        {
            return Execute(original, normalized, "remote.layer.locked", target.Id + "|true", "Blocca layer " + target.Name);
        }

        if (ContainsAny(normalized, "attiva output", "abilita output", "includi nel lavoro"))
        {
            return Execute(original, normalized, "remote.layer.output", target.Id + "|true", "Attiva output del layer " + target.Name);
        }

        if (ContainsAny(normalized, "disattiva output", "escludi dal lavoro", "non lavorare layer"))
        {
            return Execute(original, normalized, "remote.layer.output", target.Id + "|false", "Disattiva output del layer " + target.Name);
        }

        if (ContainsAny(normalized, "solo layer", "mostra soltanto layer", "isola layer"))
        {
            return Execute(original, normalized, "remote.layer.solo", target.Id, "Mostra solo layer " + target.Name);
        }

        if (ContainsAny(normalized, "sposta layer su", "porta layer su", "alza layer"))
        {
            return Execute(original, normalized, "remote.layer.move-up", target.Id, "Sposta layer " + target.Name + " in alto");
        }

        // The keyword "giu" is written without an accent, like the other keywords compared against
        // normalized text. The regexes run on the original text and allow "à" explicitly.
        if (ContainsAny(normalized, "sposta layer giu", "porta layer giu", "abbassa layer"))
        {
            return Execute(original, normalized, "remote.layer.move-down", target.Id, "Sposta layer " + target.Name + " in basso");
        }

        // Laser mode is sent as a boolean after the layer id: M3 maps to false and M4 to true.
        if (ContainsPhrase(normalized, "m3"))
        {
            return Execute(original, normalized, "remote.layer.laser-mode", target.Id + "|false", "Imposta M3 sul layer " + target.Name);
        }

        if (ContainsPhrase(normalized, "m4"))
        {
            return Execute(original, normalized, "remote.layer.laser-mode", target.Id + "|true", "Imposta M4 sul layer " + target.Name);
        }

        if (ContainsPhrase(normalized, "colore"))
        {
            // ReadVoiceColor returns null when no colour can be read, which is reported with an
            // example list.
            string? color = ReadVoiceColor(original, normalized);
            if (color is null)
            {
                return Unknown(original, normalized, "Pronuncia un colore come rosso, blu, verde, nero oppure un codice esadecimale.");
            }
            return Execute(original, normalized, "remote.layer.color", target.Id + "|" + color, "Colore layer " + target.Name);
        }

        // Fill settings get the first chance at any remaining phrase, before the generic parameter
        // update.
        if (TryInterpretLayerFillSettings(original, normalized, target) is { } fillResult)
        {
            return fillResult;
        }

        if (!ContainsAny(normalized, "potenza", "velocita", "passaggi", "passate", "kerf", "aria assistita", "air assist", "operazione", "taglio", "incisione", "riempimento", "guida"))
        {
            return null;
        }

        // Each process parameter starts from the layer's current value, so only the spoken ones
        // change. For example, "potenza 80" on a cut layer at speed 1500 sends power 80 with speed
        // 1500 unchanged.
        double power = target.PowerPercent;
        double speed = target.WorkSpeed;
        int passes = target.Passes;
        double kerf = target.KerfOffset;
        bool airAssist = target.AirAssist;
        string operation = target.Operation;
        bool changed = false;

        // Power accepts an optional "di/a/al" and an optional "%" or "percento". The number may
        // use a comma or a dot.
        Match powerMatch = Regex.Match(original, "potenza\\s*(?:di|a|al)?\\s*(\\d+(?:[\\.,]\\d+)?)\\s*(?:%|percento)?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (powerMatch.Success && TryParseVoiceNumber(powerMatch.Groups[1].Value, out double parsedPower))
        {
            power = parsedPower;
            changed = true;
        }

        // Speed is converted from any unit spoken in the phrase into the workspace's current unit
        // before the range check.
        Match speedMatch = Regex.Match(original, "velocit[aà]\\s*(?:di|a)?\\s*(\\d+(?:[\\.,]\\d+)?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (speedMatch.Success && TryParseVoiceNumber(speedMatch.Groups[1].Value, out double parsedSpeed))
        {
            speed = ConvertExplicitVoiceSpeedToCurrentUnit(original, parsedSpeed, workspace.SpeedUnit);
            changed = true;
        }

        // Passes accept one or two digits, either after the word ("passaggi 3") or before it ("3
        // passate"). Whichever group matched supplies the value.
        Match passesMatch = Regex.Match(original, "(?:(?:passaggi|passate|passata)\\s*(?:di|a)?\\s*(\\d{1,2})|(\\d{1,2})\\s*(?:passaggi|passate|passata))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        string passValue = passesMatch.Groups[1].Success ? passesMatch.Groups[1].Value : passesMatch.Groups[2].Value;
        if (passesMatch.Success && int.TryParse(passValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedPasses))
        {
            passes = parsedPasses;
            changed = true;
        }

        Match kerfMatch = Regex.Match(original, "kerf\\s*(?:di|a)?\\s*(\\d+(?:[\\.,]\\d+)?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (kerfMatch.Success && TryParseVoiceNumber(kerfMatch.Groups[1].Value, out double parsedKerf))
        {
            kerf = parsedKerf;
            changed = true;
        }

        // Switching air assist on is tested first; the off phrases are only checked when no on
        // phrase matched.
        if (ContainsAny(normalized, "attiva aria assistita", "aria assistita attiva", "accendi aria", "air assist on"))
        {
            airAssist = true;
            changed = true;
        }
        else if (ContainsAny(normalized, "disattiva aria assistita", "spegni aria", "senza aria", "air assist off"))
        {
            airAssist = false;
            changed = true;
        }

        string? operationByVoice = ReadVoiceLayerOperation(normalized);
        if (operationByVoice is not null)
        {
            operation = operationByVoice;
            changed = true;
        }

        // A phrase with parameter words but no readable value changes nothing and returns null.
        if (!changed)
        {
            return null;
        }

        // Valid ranges are power 0 to 100, speed above 0 up to 100000, passes 1 to 99, and kerf 0
        // to 20. One bad value rejects the whole update.
        if (power < 0 || power > 100 || speed <= 0 || speed > 100000 || passes < 1 || passes > 99 || kerf < 0 || kerf > 20)
        {
            return Unknown(original, normalized, "Controlla potenza, velocità, passaggi e kerf pronunciati.");
        }

        // The anonymous object serializes with these camelCase property names, including
        // "operation" and "passes" taken from the variable names. Every field is sent, changed or
        // not.
        string payload = JsonSerializer.Serialize(new
        {
            id = target.Id,
            name = target.Name,
            operation,
            powerPercent = power,
            workSpeed = speed,
            passes,
            kerfOffset = kerf,
            airAssist
        });
        return Execute(original, normalized, "remote.layer.update", payload, "Aggiorna parametri layer " + target.Name);
    }

    /// <summary>
    /// Reads the name for a new layer: quoted text first, otherwise whatever follows "crea [un]
    /// [nuovo] layer". The result is an empty string when nothing follows.
    /// </summary>
    private static string ExtractVoiceLayerName(string original)
    {
        Match quoted = Regex.Match(original, "[\\\"“”](?<name>.+?)[\\\"“”]", RegexOptions.CultureInvariant);
        if (quoted.Success)
        {
            return quoted.Groups["name"].Value.Trim();
        }

        // For example, "crea nuovo layer chiamato Contorno." captures "Contorno.", which the final
        // trim turns into "Contorno".
        Match match = Regex.Match(original, "(?:crea|aggiungi|inserisci|nuovo)\\s+(?:(?:un|uno)\\s+)?(?:nuovo\\s+)?(?:layer|livello)(?:\\s+(?:chiamato|chiamata|che\\s+si\\s+chiama|nome|con\\s+nome)\\b)?\\s*(?<name>.*)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success)
        {
            return string.Empty;
        }
        string name = match.Groups["name"].Value.Trim();
        // Removes an introducing word that the optional group in the pattern did not consume.
        name = Regex.Replace(name, "^(?:chiamato|chiamata|che\\s+si\\s+chiama|nome|con\\s+nome)\\s+", string.Empty, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return name.Trim(' ', '"', '“', '”', '.', ',', ';', ':');
    }

    /// <summary>
    /// Resolves the target for layer commands. A named layer comes first; otherwise "layer
    /// corrente" and similar phrases give the selected layer. In every other case it returns null,
    /// even when a layer is selected.
    /// </summary>
    private static LiveCanvasLayerControlState? ResolveVoiceLayer(string normalized, LiveCanvasWorkspaceControlState workspace)
    {
        LiveCanvasLayerControlState? mentioned = FindMentionedLayer(normalized, workspace);
        if (mentioned is not null)
        {
            return mentioned;
        }

        return ContainsAny(normalized, "layer corrente", "layer attivo", "livello corrente", "livello attivo", "questo layer")
            ? workspace.Layers.FirstOrDefault(layer => string.Equals(layer.Id, workspace.SelectedLayerId, StringComparison.Ordinal))
            : null;
    }
    /// <summary>
    /// Maps command ids to extra spoken phrases, written lowercase and mostly without accents to
    /// match normalized text. One phrase can sit under two ids, for example "coordinate macchina"
    /// under both "remote.state" and "remote.coordinate.mpos", so the reader of this table settles
    /// which id it yields.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> AdvancedCommandAliases = new Dictionary<string, string[]>
    {
        ["remote.state"] = [
            "stato macchina",
            "spazio macchina",
            "area macchina",
            "lunghezza macchina",
            "larghezza macchina",
            "coordinate macchina",
            "posizione macchina",
            "stato attuale",
            "informazioni macchina"
        ],
        ["remote.catalog"] = [
            "catalogo comandi",
            "lista remote",
            "elenca comandi remote",
            "cosa posso fare",
            "voce di comando",
            "comando vocale"
        ],
        ["laser.refresh-ports"] = [
            "aggiorna dispositivi",
            "ricarica elenco seriali",
            "aggiorna porte seriali",
            "riscopri laser",
            "ricerca dispositivi"
        ],
        ["remote.connect"] = [
            "collega laser",
            "collega la macchina",
            "connetti laser",
            "allaccia il laser",
            "inizializza laser"
        ],
        ["remote.disconnect"] = [
            "scollega laser",
            "scollega la macchina",
            "disconnetti laser",
            "stacca il laser",
            "chiudi connessione laser"
        ],
        ["laser.homing"] = [
            "home completa",
            "zero completo",
            "riporta origine",
            "riporta al punto zero",
            "riferimento completo",
            "vai in origine"
        ],
        ["laser.jog.left"] = ["muovi sinistra", "vai a sinistra", "muovi verso sinistra", "jog sinistra"],
        ["laser.jog.right"] = ["muovi destra", "vai a destra", "muovi verso destra", "jog destra"],
        ["laser.jog.up"] = ["muovi avanti", "vai avanti", "muovi verso avanti", "jog avanti"],
        ["laser.jog.down"] = ["muovi indietro", "vai indietro", "muovi verso indietro", "jog indietro"],
        ["remote.jog.stop"] = [
            "ferma asse",
            "ferma gli assi",
            "stop assi",
            "interrompi muovi",
            "ferma il movimento"
        ],
        ["laser.set-user-origin"] = [
            "imposta punto zero",
            "memorizza origine",
            "imposta origine",
            "fai diventare origine",
            "imposta allineamento diviso"
        ],
        ["laser.jog.zero"] = [
            "vai a origine",
            "torna a origine",
            "vai al punto zero",
            "riporta alla origine memorizzata"
        ],
        ["remote.coordinate.mpos"] = [
            "modalita coordinate macchina",
            "usa coordinate macchina",
            "visualizza mpos",
            "coordinate macchina"
        ],
        ["remote.coordinate.wpos"] = [
            "modalita coordinate pezzo",
            "usa coordinate pezzo",
            "visualizza wpos",
            "coordinate pezzo"
        ],
        ["remote.air.toggle"] = [
            "commuta aria assistita",
            "alterna aria compressa",
            "commuta air assist"
        ],
        ["view.camera-overlay"] = [
            "avvia live cam",
            "apri webcam remote",
            "attiva fotocamera",
            "accendi camera"
        ],
        ["view.camera-hide"] = [
            "ferma live cam",
            "chiudi webcam remote",
            "spegni fotocamera",
            "disattiva camera"
        ],
        ["remote.camera.refresh"] = [
            "ricarica webcam",
            "riscopri fotocamere",
            "aggiorna camere remote",
            "ricerca camere"
        ],
        ["view.camera-refresh"] = [
            "aggiorna immagine webcam",
            "aggiorna preview remote",
            "nuova foto camera",
            "rinnova anteprima"
        ],
        ["remote.camera.align"] = [
            "allinea webcam",
            "piazza camera sul punto zero",
            "allinea fotocamera",
            "curva telecamera"
        ],
        ["project.new"] = [
            "nuovo documento",
            "crea documento",
            "nuovo progetto",
            "svuota area lavoro"
        ],
        ["project.open"] = [
            "apri vectorforge",
            "carica vectorforge",
            "apri progetto",
            "apri file vettoriale"
        ],
        ["remote.workspace.open-laser"] = [
            "apri laserprojects",
            "carica laser",
            "apri progetto laser",
            "apri lavoro laser"
        ],
        ["project.save-as"] = [
            "salva vettoriale con nome",
            "salva con nome vectorforge",
            "salva come vettoriale",
            "salva progetto vettoriale come"
        ],
        ["remote.workspace.save-laserprojects-as"] = [
            "salva laser con nome",
            "salva con nome laser",
            "salva come laserprojects",
            "salva progetto laser come"
        ],
        ["project.import-svg"] = [
            "importa svg",
            "carica svg",
            "importa file svg",
            "apri svg"
        ],
        ["remote.workspace.import-dxf"] = [
            "importa dxf",
            "carica dxf",
            "importa file dxf",
            "apri dxf"
        ],
        ["remote.workspace.export-dxf"] = [
            "esporta dxf",
            "salva dxf",
            "esporta come dxf",
            "esporta file dxf"
        ],
        ["laser.export"] = [
            "esporta g code",
            "esporta gcode",
            "salva g code",
            "salva gcode",
            "esporta programma"
        ],
        ["remote.workspace.export-material-preview"] = [
            "esporta preview materiale",
            "esporta anteprima materiale",
            "salva preview layer",
            "genera anteprima materiale"
        ],
        ["remote.workspace.import-material-preview"] = [
            "carica preview materiale",
            "importa anteprima materiale",
            "apri preview layer",
            "importa preview layer"
        ],
        ["edit.select-all"] = [
            "seleziona tutto",
            "seleziona ogni oggetto",
            "seleziona tutti gli oggetti",
            "seleziona l'area intera"
        ],
        ["edit.deselect-all"] = [
            "deseleziona tutto",
            "togli selezione",
            "elimina selezione",
            "annulla selezione"
        ],
        ["remote.selection.next"] = [
            "oggetto successivo",
            "prossima forma",
            "seleziona avanti",
            "passa alla forma successiva"
        ],
        ["remote.selection.previous"] = [
            "oggetto precedente",
            "forma precedente",
            "seleziona indietro",
            "torna alla forma precedente"
        ],
        ["remote.selection.cycle-order"] = [
            "cambia ordine selezione",
            "inverti ordine z",
            "scambia z in su giu",
            "usa ordine alternato"
        ],
        ["edit.undo"] = [
            "annulla",
            "torna indietro",
            "annulla modifica",
            "ripristina precedente",
            "undo"
        ],
        ["edit.redo"] = [
            "ripeti",
            "rifai",
            "ripristina successivo",
            "ripeti modifica",
            "redo"
        ],
        ["remote.nesting.single"] = [
            "disponi una volta",
            "nesting una disposizione",
            "piazza oggetti una volta",
            "una copia nesting"
        ],
        ["remote.nesting.optimize"] = [
            "ottimizza disposizione",
            "nesting ottimizzato",
            "aumenta oggetti nel foglio",
            "ottimizza foglio"
        ],
        ["remote.nesting.step"] = [
            "aggiungi un passo nesting",
            "passo nesting",
            "nesting avanti",
            "ottimizza passo per passo"
        ],
        ["remote.nesting.continue"] = [
            "continua nesting",
            "ottimizza ancora",
            "ripeti nesting",
            "prosegui ottimizzazione"
        ],
        ["remote.camera.workregion.hide"] = [
            "nascondi area lavoro",
            "nascondi workregion",
            "nasconde workregion",
            "nascondi bordo area",
            "togli riquadro giallo"
        ],
        ["remote.camera.workregion.show"] = [
            "mostra area lavoro",
            "mostra workregion",
            "mostra bordo area",
            "riporta riquadro giallo"
        ],
        ["remote.camera.workregion.align"] = [
            "allinea workregion",
            "centra workregion",
            "porta workregion al centro"
        ],
        ["remote.camera.workregion.toggle-level"] = [
            "commuta livello workregion",
            "cambia livello workregion",
            "alterna workregion sotto sopra"
        ],
        ["remote.orientation.undo-rotate"] = [
            "annulla rotazione",
            "ripristina rotazione",
            "togli rotazione",
            "ruota opposta"
        ],
        ["arrange.mirror-h"] = [
            "specchia orizzontale",
            "ribalta sinistra destra",
            "capovolgi sinistra destra"
        ],
        ["arrange.mirror-v"] = [
            "specchia verticale",
            "ribalta sopra sotto",
            "capovolgi su giu"
        ],
        ["view.fit"] = [
            "mostra tutto",
            "zoom su tutto",
            "metti tutto nel visore",
            "adatta area lavoro"
        ],
        ["view.zoom-in"] = ["zoom avanti", "ingrandisci vista", "vedi meglio", "avvicina"],
        ["view.zoom-out"] = ["zoom indietro", "rimpicciolisci vista", "allontana", "vedi tutto"],
        ["tool.line"] = [
            "strumento linea",
            "attiva strumento linea",
            "usa strumento linea",
            "disegna linee",
            "modalita linea"
        ],
        ["shape.rectangle"] = [
            "strumento rettangolo",
            "attiva rettangolo",
            "usa strumento rettangolo",
            "disegna rettangoli",
            "modalita rettangolo"
        ],
        ["remote.tool.square"] = [
            "strumento quadrato",
            "attiva quadrato",
            "usa quadrato",
            "disegna quadrati",
            "modalita quadrato"
        ],
        ["shape.circle"] = [
            "strumento cerchio",
            "attiva cerchio",
            "usa strumento cerchio",
            "disegna cerchi",
            "modalita cerchio"
        ],
        ["remote.tool.haircell"] = [
            "strumento cella capelli",
            "attiva cella capelli",
            "usa hair cell",
            "disegna cella capelli",
            "pettine capelli"
        ],
        ["tool.select"] = [
            "strumento selezione",
            "attiva selezione",
            "usa selezione",
            "modalita seleziona",
            "muovi oggetto selezionato"
        ]
    };
    /// <summary>
    /// Filler tokens such as articles, prepositions and generic verbs. The comparison is ordinal,
    /// so a token must match exactly in lowercase.
    /// </summary>
    private static readonly HashSet<string> UniversalNoiseTokens = new(StringComparer.Ordinal)
    {
        "a", "ad", "adesso", "al", "alla", "allo", "ai", "agli", "all",
        "apri", "applica", "attiva", "da", "dai", "del", "della", "dello",
        "dei", "degli", "delle", "di", "dove", "e", "fai", "for",
        "giu", "il", "in", "inserisci", "inserisce", "io", "la", "le", "lo",
        "me", "mi", "metti", "mettere", "mostra", "per", "premi", "prendi",
        "pulsante", "quel", "quella", "quello", "questa", "questo", "seleziona",
        "sposta", "spostare", "stampa", "tasto", "un", "una", "uno", "usa", "voglio",
        "voleva", "vorrei"
    };
    /// <summary>
    /// Rewrites single tokens to a canonical word with ordinal lookup. Some entries map a word to
    /// itself, and some targets keep accents, such as "velocità" and "menù", unlike the unaccented
    /// keywords elsewhere.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> UniversalTokenMap = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["aprii"] = "apri",
        ["applica"] = "applicare",
        ["carica"] = "caricare",
        ["clicca"] = "cliccare",
        ["imposta"] = "impostare",
        ["taglia"] = "tagliare",
        ["imprime"] = "stampare",
        ["salva"] = "salvare",
        ["scrivi"] = "scrivere",
        ["scrive"] = "scrivere",
        ["menu"] = "menù",
        ["preset"] = "pressé",
        ["preseó"] = "pressé",
        ["presa"] = "pressé",
        ["pressuet"] = "pressé",
        ["pressú"] = "pressé",
        ["pressut"] = "pressé",
        ["scarica"] = "scaricare",
        ["laser"] = "laser",
        ["laseró"] = "laser",
        ["laserro"] = "laser",
        ["lesser"] = "laser",
        ["file"] = "file",
        ["fail"] = "file",
        ["presoe"] = "pressé",
        ["origine"] = "origine",
        ["affine"] = "origine",
        ["aulione"] = "origine",
        ["all'origine"] = "origine",
        ["ordine"] = "origine",
        ["telecamera"] = "camera",
        ["camion"] = "laser",
        ["frequenza"] = "velocità",
        ["frequenti"] = "velocità",
        ["speed"] = "velocità",
        ["valore"] = "velocità",
        ["velocitá"] = "velocità",
        ["feed"] = "avanzamento",
        ["francesco"] = "frequenza",
        ["francesca"] = "frequenza",
        ["formula"] = "frequenza",
        ["credenza"] = "credenza",
        ["offset"] = "offset",
        ["workspace"] = "workspace",
        ["urk"] = "workspace",
        ["urkspace"] = "workspace",
        ["workyspace"] = "workspace",
        ["lavoro"] = "lavoro",
        ["lavor"] = "lavoro",
        ["areow"] = "area",
        ["aria"] = "area",
        ["arie"] = "area",
        ["against"] = "against",
        ["no"] = "no"
    };
    /// <summary>
    /// A second id-to-phrases table. "tool.select" appears here and in AdvancedCommandAliases with
    /// different phrases.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> CommandAliases = new Dictionary<string, string[]>
    {
        ["remote.coordinate.origin.set-split"] = [
            "imposta allineamento diviso",
            "allineamento diviso",
            "memorizza origine divisa"
        ],
        ["remote.laser.start.m4desktop"] = [
            "avvia taglio normale",
            "avvia lavoro normale",
            "o normale",
            "normale s25"
        ],
        ["remote.laser.start.m4ctl"] = [
            "avvia aria taglio",
            "taglio aria assistita",
            "normale s25 aria"
        ],
        ["remote.laser.start.m3.inherit"] = [
            "m3 senza spindle",
            "avvia m3 senza spindle",
            "solo alimentazione",
            "m3 senza s25"
        ],
        ["remote.laser.start.m3.desktop"] = [
            "m3 s25 normale",
            "incisione m3 s25",
            "basso desk"
        ],
        ["remote.laser.start.m3.ctl"] = [
            "m3 s25 aria",
            "aria m3 s25",
            "basso ctl"
        ],
        ["remote.coordinate.jog-distance.set"] = [
            "passo manuale",
            "distanza jog",
            "imposta distanza jog"
        ],
        ["tool.select"] = [
            "usa seleziona",
            "selezionatore",
            "strumento select",
            "strumento selection"
        ]
    };

    /// <summary>
    /// Singular and plural Italian nouns for each object type key. They are matched against the
    /// normalized phrase when the layer interpreter checks for an object mention, and reused by
    /// VoiceShapeDescriptor.Aliases.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> ObjectTypeAliases = new Dictionary<string, string[]>
    {
        ["rectangle"] = ["rettangolo", "rettangoli"],
        ["square"] = ["quadrato", "quadrati", "quadretto", "quadretti"],
        ["circle"] = ["cerchio", "cerchi", "circonferenza", "circonferenze"],
        ["vector-text"] = ["testo", "testi", "scritta", "scritte", "frase", "frasi"]
    };

    /// <summary>
    /// A 10 mm size constant for voice shapes, in the same millimetre unit as the voice resize
    /// dimensions.
    /// </summary>
    private const double DefaultVoiceShapeSizeMm = 10.0;
    /// <summary>
    /// Describes one shape that can be spoken. Key is the shape id, Label is its Italian name, and
    /// the two flags state whether fill and kerf overrides apply to it.
    /// </summary>
    private sealed record VoiceShapeDescriptor(string Key, string Label, bool HasFillOverride, bool HasKerfOverride)
    {
        /// <summary>
        /// ForceSquare covers the same square-and-circle pair whose width and height must match in
        /// the resize interpreter.
        /// </summary>
        public bool ForceSquare => Key is "square" or "circle";
        public bool IsLine => Key == "line";
        /// <summary>
        /// The label, its plural and the object-type aliases of the key. Text is left to the
        /// create-text interpreter, so "testo" alone never creates a shape.
        /// </summary>
        public IEnumerable<string> Aliases => new[] { Label, PluralizeShapeLabel(Label) }
            .Concat(Key == "vector-text" ? Array.Empty<string>() : ObjectTypeAliases.GetValueOrDefault(Key, Array.Empty<string>()));
    }

    /// <summary>
    /// Thirteen shape descriptors. Only "vector-text" has neither fill nor kerf overrides, and only
    /// "haircell" has kerf without fill. The circle's label is "circonferenza", so "cerchio"
    /// reaches it only through ObjectTypeAliases.
    /// </summary>
    private static readonly VoiceShapeDescriptor[] VoiceShapes =
    [
        new("line", "linea", true, true),
        new("polyline", "polilinea", true, true),
        new("square", "quadrato", true, true),
        new("rectangle", "rettangolo", true, true),
        new("circle", "circonferenza", true, true),
        new("ellipse", "ellisse", true, true),
        new("arc", "arco", true, true),
        new("rounded-rectangle", "rettangolo arrotondato", true, true),
        new("slot", "asola", true, true),
        new("polygon", "poligono", true, true),
        new("star", "stella", true, true),
        new("vector-text", "testo vettoriale", false, false),
        new("haircell", "cella capelli", false, true)
    ];

#pragma warning restore CA1707
}
