/*
 * Turns a spoken Italian command transcript into a LiveCanvasVoiceInterpretation. Interpret
 * normalizes the text and strips wake words, then runs fixed checks (stop, start, pause, resume,
 * deselect) and a fixed chain of handlers, returning the first non-null result; shape creation and
 * selection edits run before any catalog lookup. The contextual selection handlers share one
 * target spec for the current selection, and each builds a shape payload for ExecuteShapeWorkflow.
 * When no handler matches, commands are ranked by ScoreAdvancedCatalogCommand, which mixes token
 * coverage, Jaccard overlap and Levenshtein similarity over canonicalized text, and the best one
 * is accepted only if it is both high and clearly ahead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Mitania.LiveCanvas;

internal sealed partial class LiveCanvasVoiceCommandService
{
    /// <summary>
    /// Scores one catalog command against a phrase that the caller has already passed through
    /// CanonicalizeUniversalCommand, so both sides are compared in the same canonical form. The
    /// fixed tiers run in order: 100 for an exact match, 94 if the phrase contains the label, 87 if
    /// the label contains a phrase of at least 5 characters. Otherwise a token score is built. A
    /// result of 0 means no match, and the caller drops those candidates.
    /// </summary>
    private static double ScoreAdvancedCatalogCommand(string phraseCore, LiveCanvasRemoteCommandState command)
    {
        // Label, description and category are canonicalized the same way as the phrase, so
        // synonyms, noise words and repeats cannot block a match.
        var label = CanonicalizeUniversalCommand(Normalize(command.Label));
        var description = CanonicalizeUniversalCommand(Normalize(command.Description));
        var category = CanonicalizeUniversalCommand(Normalize(command.Category));
        // A label made only of noise or one-character tokens canonicalizes to empty and can never
        // be matched.
        if (label.Length == 0)
        {
            return 0;
        }

        if (phraseCore == label)
        {
            return 100;
        }

        if (ContainsPhrase(phraseCore, label))
        {
            return 94;
        }

        // The length floor keeps a very short phrase, such as a single short word, from scoring 87
        // against every longer label that happens to contain it.
        if (ContainsPhrase(label, phraseCore) && phraseCore.Length >= 5)
        {
            return 87;
        }

        var phraseTokens = phraseCore.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var labelTokens = label.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (labelTokens.Length == 0)
        {
            return 0;
        }

        // Coverage is the share of label tokens the phrase says. With the 0.50 gate below, a
        // two-token label needs at least one of its tokens, and a three-token label needs two,
        // since 1/3 is under the gate.
        var coveredLabelTokens = labelTokens.Count(token => phraseTokens.Contains(token, StringComparer.Ordinal));
        var coverage = coveredLabelTokens / (double)labelTokens.Length;
        // This gate runs before the Levenshtein step, so a phrase that is only close in spelling
        // but shares too few whole tokens still scores 0.
        if (coverage < 0.50)
        {
            return 0;
        }

        var shared = phraseTokens.Intersect(labelTokens, StringComparer.Ordinal).Count();
        var union = phraseTokens.Union(labelTokens, StringComparer.Ordinal).Count();
        var jaccard = union == 0 ? 0 : shared / (double)union;
        // Coverage weighs more than Jaccard, so a phrase with extra words still ranks well if it
        // covers the whole label. For example, label "avvia cornice" and phrase "avvia subito la
        // cornice" (canonical "avvia subito cornice") give coverage 1.0 and Jaccard 2/3, so the
        // score is 61 + 16.7 = 77.7, before bonuses.
        var score = coverage * 61 + jaccard * 25;

        // Sharing any category token adds a flat 5, so among similar labels the command from the
        // spoken area ranks higher.
        if (category.Length > 0 && phraseTokens.Intersect(category.Split(' ', StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal).Any())
        {
            score += 5;
        }

        if (description.Length > 0)
        {
            // Two or more shared description tokens add 4. A single shared word is ignored because
            // one common word would match too many descriptions.
            var descriptionShared = phraseTokens.Intersect(description.Split(' ', StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal).Count();
            if (descriptionShared >= 2)
            {
                score += 4;
            }
        }

        // Character-level similarity helps with misheard endings. For example, a distance of 2
        // between strings whose longer side has 13 characters gives 1 - 2/13 = 0.846, which clears
        // 0.72 and lifts the score to at least 77.8.
        var distance = LevenshteinDistance(phraseCore, label);
        var maxLength = Math.Max(phraseCore.Length, label.Length);
        if (maxLength > 0)
        {
            var similarity = 1 - (distance / (double)maxLength);
            if (similarity >= 0.72)
            {
                // Math.Max means similarity can only raise the token score, never lower it. Since
                // similarity is at most 1, this step alone gives at most 92.
                score = Math.Max(score, similarity * 92);
            }
        }

        return score;
    }

    /// <summary>
    /// Builds the canonical form used on both sides of scoring. It fixes a few multi-word
    /// spellings, drops noise tokens, maps each remaining token through UniversalTokenMap, discards
    /// one-character results and removes repeated tokens.
    /// </summary>
    private static string CanonicalizeUniversalCommand(string value)
    {
        // The replacements run before splitting because each one joins or rewrites a two-token
        // sequence that the token map, which sees one token at a time, could not handle.
        var normalized = Normalize(value)
            .Replace("g code", "gcode", StringComparison.Ordinal)
            .Replace("x 4", "quattro", StringComparison.Ordinal)
            .Replace("per 4", "quattro", StringComparison.Ordinal);
        var tokens = new List<string>();
        foreach (var rawToken in normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (UniversalNoiseTokens.Contains(rawToken))
            {
                continue;
            }

            var token = UniversalTokenMap.TryGetValue(rawToken, out var mapped) ? mapped : rawToken;
            // The length check runs after mapping, so a token that maps to a single character is
            // dropped as well.
            if (token.Length > 1)
            {
                tokens.Add(token);
            }
        }

        // LINQ Distinct keeps the first occurrence of each token in order, so the canonical text
        // keeps the spoken word order.
        return string.Join(' ', tokens.Distinct(StringComparer.Ordinal));
    }

    /// <summary>
    /// Standard edit distance where each insertion, deletion or substitution costs 1, using only
    /// two rows of length right.Length + 1 instead of the full matrix. For example, "kitten" and
    /// "sitting" give 3.
    /// </summary>
    private static int LevenshteinDistance(string left, string right)
    {
        if (left.Length == 0)
        {
            return right.Length;
        }

        if (right.Length == 0)
        {
            return left.Length;
        }

        // Row 0 is the cost of building each prefix of right from an empty string, which is its
        // length.
        var previous = Enumerable.Range(0, right.Length + 1).ToArray();
        var current = new int[right.Length + 1];
        for (var i = 1; i <= left.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= right.Length; j++)
            {
                var cost = left[i - 1] == right[j - 1] ? 0 : 1;
                // The three options are insertion (left neighbour + 1), deletion (cell above + 1)
                // and substitution or match (diagonal + cost).
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
            }

            (previous, current) = (current, previous);
        }

        // After the last swap, the row that was just filled sits in previous, so its last cell
        // holds the full distance.
        return previous[right.Length];
    }

    /// <summary>
    /// Builds a recognized result that needs a hold gesture before the command runs, unlike Execute
    /// results.
    /// </summary>
    private static LiveCanvasVoiceInterpretation Confirm(string original, string normalized, string commandId, string commandValue, string label)
    {
        return new LiveCanvasVoiceInterpretation
        {
            Recognized = true,
            Transcript = original,
            NormalizedText = normalized,
            Message = $"{label} riconosciuto. Tieni premuto per confermare.",
            Action = LiveCanvasVoiceActionKind.ConfirmCommand,
            CommandId = commandId,
            CommandValue = commandValue,
            CommandLabel = label,
            RequiresHold = true
        };
    }

    private static string LimitVoiceLabel(string value, int maximum)
    {
        // The result is at most maximum characters, with the ellipsis taking the last place. For
        // example, "Seleziona tutto" (15) with maximum 10 becomes "Seleziona…". Math.Max keeps at
        // least one character even when maximum is 1 or less.
        return value.Length <= maximum ? value : value[..Math.Max(1, maximum - 1)] + "…";
    }

    /// <summary>
    /// Reads commands that act on the current selection without naming it. It only runs when the
    /// workspace has a selection and hands back null for anything else, so Interpret continues down
    /// its chain.
    /// </summary>
    private static LiveCanvasVoiceInterpretation? TryInterpretContextualSelectionRequest(
        string original,
        string normalized,
        LiveCanvasWorkspaceControlState workspace)
    {
        if (!workspace.HasSelection)
        {
            return null;
        }

        // Creation verbs go to shape creation, so "crea un cerchio 50" with a selection is never
        // read as a resize of that selection.
        if (ContainsAny(normalized, new[]
        {
            "crea", "disegna", "aggiungi", "inserisci", "genera", "costruisci", "fai un", "fai una"
        }))
        {
            return null;
        }

        // Node moves go to the node workflow, so "sposta nodo 3 a destra di 5" is not read as a
        // move of the selection.
        if (ContainsAny(normalized, new[] { "sposta nodo", "sposta i nodi", "muovi nodo", "muovi i nodi" }))
        {
            return null;
        }

        // One target spec, describing the selection as the subject with the display text "la
        // selezione", is shared by every contextual handler below.
        var target = new VoiceShapeTargetSpec(true, string.Empty, false, string.Empty, 0, string.Empty, "la selezione");

        // Order matters. Resize and layer run before rotation and move because phrases such as
        // "porta a" or "sposta in" appear in more than one trigger list, and the first handler
        // that returns a result wins.
        var resize = TryInterpretContextualResize(original, normalized, target);
        if (resize is not null)
        {
            return resize;
        }

        var layer = TryInterpretContextualLayerAssignment(original, normalized, workspace, target);
        if (layer is not null)
        {
            return layer;
        }

        var rotation = TryInterpretContextualRotation(original, normalized, target);
        if (rotation is not null)
        {
            return rotation;
        }

        var move = TryInterpretContextualMove(original, normalized, target);
        if (move is not null)
        {
            return move;
        }

        return null;
    }

    /// <summary>
    /// Reads a resize of the selection. A pair of dimensions is accepted with a resize word, or
    /// alone when the whole phrase is just the pair. Otherwise labeled width and height are read,
    /// and one labeled side sets only that side. A value that fails IsValidVoiceDimension gives
    /// Unknown, not null.
    /// </summary>
    private static LiveCanvasVoiceInterpretation? TryInterpretContextualResize(string original, string normalized, VoiceShapeTargetSpec target)
    {
        var hasDimensionPair = TryReadDimensionPair(original, out var width, out var height);
        var isResizeCommand = ContainsAny(normalized, new[]
        {
            "ridimensiona", "ridimensionami", "dimensioni", "dimensione", "cambia misura", "cambia misure",
            "imposta misura", "imposta misure", "porta a", "metti a", "falla", "fallo"
        });
        // Matches a phrase that is only two numbers, such as "80 x 40", "80,5 per 40 mm" or "80 ×
        // 40", so a bare size counts as a resize without a verb.
        var hasImplicitResizeIntent = Regex.IsMatch(
            original.Trim(),
            @"^\s*\d+(?:[\.,]\d+)?\s*(?:x|×|per)\s*\d+(?:[\.,]\d+)?\s*(?:mm|millimetri|millimetro)?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // A dimension pair inside a longer phrase with no resize word falls through to the labeled
        // readers below instead of being taken as a resize.
        if ((isResizeCommand || hasImplicitResizeIntent) && hasDimensionPair)
        {
            if (!IsValidVoiceDimension(width) || !IsValidVoiceDimension(height))
            {
                return Unknown(original, normalized, "Le dimensioni devono essere comprese tra 0,1 e 10000 millimetri.");
            }

            var payload = CreateShapePayload("resize", target);
            payload.Value1 = width;
            payload.Value2 = height;
            return ExecuteShapeWorkflow(original, normalized, payload, $"Ridimensiona la selezione a {width:0.###} × {height:0.###} mm");
        }

        var hasWidth = TryReadLabeledNumber(original, @"(?:larghezza|largo|larga)\s*(?:di|a)?\s*", out width);
        // The lookbehind skips "alto" after "in" or "l'" (as in "in alto" or "l'alto"), so a move
        // such as "sposta in alto di 10" is not read as a height of 10.
        var hasHeight = TryReadLabeledNumber(original, @"(?:altezza|(?<!\b(?:in|l)['’\s]+)alto|alta)\s*(?:di|a)?\s*", out height);
        if (hasWidth && hasHeight)
        {
            if (!IsValidVoiceDimension(width) || !IsValidVoiceDimension(height))
            {
                return Unknown(original, normalized, "Le dimensioni pronunciate non sono valide.");
            }

            var payload = CreateShapePayload("resize", target);
            payload.Value1 = width;
            payload.Value2 = height;
            return ExecuteShapeWorkflow(original, normalized, payload, $"Ridimensiona la selezione a {width:0.###} × {height:0.###} mm");
        }

        // With only one labeled side, a single-side workflow is sent, so the other side is left to
        // that workflow and not copied.
        if (hasWidth)
        {
            if (!IsValidVoiceDimension(width))
            {
                return Unknown(original, normalized, "La larghezza pronunciata non è valida.");
            }

            var payload = CreateShapePayload("set-width", target);
            payload.Value1 = width;
            return ExecuteShapeWorkflow(original, normalized, payload, $"Imposta larghezza della selezione a {width:0.###} mm");
        }

        if (hasHeight)
        {
            if (!IsValidVoiceDimension(height))
            {
                return Unknown(original, normalized, "L'altezza pronunciata non è valida.");
            }

            var payload = CreateShapePayload("set-height", target);
            payload.Value1 = height;
            return ExecuteShapeWorkflow(original, normalized, payload, $"Imposta altezza della selezione a {height:0.###} mm");
        }

        return null;
    }

    private static LiveCanvasVoiceInterpretation? TryInterpretContextualLayerAssignment(string original, string normalized, LiveCanvasWorkspaceControlState workspace, VoiceShapeTargetSpec target)
    {
        if (!ContainsAny(normalized, new[]
        {
            "metti in", "metti sul", "metti nel", "porta in", "porta sul", "assegna a", "assegna al",
            "sposta in", "sposta sul", "sul taglio", "in incisione", "in riempimento", "sulla guida"
        }))
        {
            return null;
        }

        // The trigger words only open this path. An unrecognized layer name returns Unknown
        // instead of null, unless the phrase names a direction, which is left to the move path.
        var layer = FindVoiceDestinationLayer(normalized, workspace);
        // TryReadDirection is used here only as a test, so its outputs are discarded.
        if (layer is null && TryReadDirection(normalized, out _, out _))
        {
            return null;
        }

        if (layer is null)
        {
            return Unknown(original, normalized, "Non trovo il layer di destinazione pronunciato.");
        }

        // The payload carries the layer id for execution, while the confirmation message shows the
        // layer name.
        var payload = CreateShapePayload("assign-layer", target);
        payload.DestinationLayerId = layer.Id;
        return ExecuteShapeWorkflow(original, normalized, payload, "Metti la selezione sul layer " + layer.Name);
    }

    /// <summary>
    /// Reads a directional move of the selection by a distance in millimetres. It needs a direction
    /// and either a move verb or a direction phrase. The trigger list includes bare phrases such as
    /// "a destra", so "a destra 15" can pass without a verb.
    /// </summary>
    private static LiveCanvasVoiceInterpretation? TryInterpretContextualMove(string original, string normalized, VoiceShapeTargetSpec target)
    {
        if (!TryReadDirection(normalized, out var direction, out var directionLabel))
        {
            return null;
        }

        if (!ContainsAny(normalized, new[] { "sposta", "muovi", "trasla", "porta", "a destra", "a sinistra", "in alto", "in basso", "verso destra", "verso sinistra" }))
        {
            return null;
        }

        // Takes the first standalone number in the original text, so in "sposta a destra di 15 mm"
        // the distance is 15. The pattern has no minus sign, so direction, not sign, sets where
        // the selection goes.
        var value = Regex.Match(original, @"(?<!\d)(?<value>\d+(?:[\.,]\d+)?)(?!\d)", RegexOptions.CultureInvariant);
        // Out-of-range or unparsable distances return null rather than Unknown, leaving the phrase
        // to later handlers in Interpret.
        if (!value.Success || !TryParseVoiceNumber(value.Groups["value"].Value, out var distance) || !double.IsFinite(distance) || distance < 0.01 || distance > 10000)
        {
            return null;
        }

        var payload = CreateShapePayload("move", target);
        payload.Direction = direction;
        payload.Value1 = distance;
        return ExecuteShapeWorkflow(original, normalized, payload, $"Sposta la selezione {directionLabel} di {distance:0.###} mm");
    }

    /// <summary>
    /// Reads a rotation of the selection in degrees. Unlike the move pattern, this one accepts a
    /// leading minus, so "ruota di -30" gives -30.
    /// </summary>
    private static LiveCanvasVoiceInterpretation? TryInterpretContextualRotation(string original, string normalized, VoiceShapeTargetSpec target)
    {
        if (!ContainsAny(normalized, new[] { "ruota", "rotazione", "angolo", "inclina" }))
        {
            return null;
        }

        var value = Regex.Match(original, @"(?<!\d)(?<value>-?\d+(?:[\.,]\d+)?)(?!\d)", RegexOptions.CultureInvariant);
        // The limit is on the absolute value, so angles up to 36000 in either direction pass.
        if (!value.Success || !TryParseVoiceNumber(value.Groups["value"].Value, out var angle) || !double.IsFinite(angle) || Math.Abs(angle) > 36000)
        {
            return null;
        }

        // Rotation is relative unless a phrase such as "rotazione a" or "angolo a" asks for a
        // target angle. For example, "ruota di 45" turns by 45 degrees, while "imposta rotazione a
        // 90" sets the angle to 90.
        var absolute = ContainsAny(normalized, new[] { "rotazione a", "porta a", "imposta rotazione", "angolo a" });
        var payload = CreateShapePayload("rotate", target);
        payload.Mode = absolute ? "absolute" : "relative";
        payload.Value1 = angle;
        return ExecuteShapeWorkflow(original, normalized, payload, absolute ? $"Porta la rotazione della selezione a {angle:0.###}°" : $"Ruota la selezione di {angle:0.###}°");
    }

    /// <summary>
    /// Main entry point. It tries each interpretation in a fixed order and returns the first one
    /// found, so a phrase that fits several readings is settled by position in this chain. Safety
    /// commands come first, then creation and selection edits, then catalog matching.
    /// </summary>
    public LiveCanvasVoiceInterpretation Interpret(
        string? transcript,
        IReadOnlyList<LiveCanvasRemoteCommandState> commands,
        LiveCanvasWorkspaceControlState workspace)
    {
        // A null transcript is treated as empty, so it ends in the Unknown below.
        var original = (transcript ?? string.Empty).Trim();
        var normalized = RemoveWakeWords(Normalize(original));
        if (normalized.Length == 0)
        {
            return Unknown(original, normalized, "Non ho ricevuto un comando vocale.");
        }

        // Stop is checked first so that no other reading of the phrase can delay it, and its
        // result needs no hold.
        if (IsStopRequest(normalized))
        {
            return new LiveCanvasVoiceInterpretation
            {
                Recognized = true,
                Transcript = original,
                NormalizedText = normalized,
                Message = "STOP riconosciuto. Invio immediato a Mitania.",
                Action = LiveCanvasVoiceActionKind.StopJob,
                CommandLabel = "STOP lavorazione"
            };
        }

        // Starting a job is recognized but marked RequiresHold, and the message directs the user
        // to the job panel.
        if (IsStartJobRequest(normalized))
        {
            return new LiveCanvasVoiceInterpretation
            {
                Recognized = true,
                Transcript = original,
                NormalizedText = normalized,
                Message = "Avvio lavorazione riconosciuto. Apri il pannello Lavoro e tieni premuto AVVIA: la voce da sola non può accendere il laser.",
                Action = LiveCanvasVoiceActionKind.StartJob,
                CommandLabel = "Avvia lavorazione",
                RequiresHold = true
            };
        }


        // Pause and resume send the same toggle command. Pause is checked first, so a phrase with
        // both words counts as pause.
        if (ContainsAny(normalized, new[] { "metti in pausa", "pausa lavorazione", "pausa laser", "pausa" }))
        {
            return Execute(original, normalized, "remote.laser.pause", string.Empty, "Pausa / Riprendi");
        }

        if (ContainsAny(normalized, new[] { "riprendi lavorazione", "riprendi lavoro", "continua lavorazione", "continua lavoro", "riprendi" }))
        {
            return Execute(original, normalized, "remote.laser.pause", string.Empty, "Pausa / Riprendi");
        }
        if (IsDeselectRequest(normalized))
        {
            return Execute(original, normalized, "edit.deselect-all", string.Empty, "Deseleziona tutto");
        }

        // Creation is checked before selection edits, and the contextual selection handler also
        // refuses creation verbs, so "crea" phrases stay with creation in both places.
        var shapeRequest = TryInterpretCreateShapeRequest(original, normalized, workspace);
        if (shapeRequest is not null)
        {
            return shapeRequest;
        }

        var contextualSelectionRequest = TryInterpretContextualSelectionRequest(original, normalized, workspace);
        if (contextualSelectionRequest is not null)
        {
            return contextualSelectionRequest;
        }

        var inSelectionShapeWorkflow = TryInterpretShapeWorkflowRequest(original, normalized, workspace);
        if (inSelectionShapeWorkflow is not null)
        {
            return inSelectionShapeWorkflow;
        }

        var advancedParameterizedCommand = TryInterpretAdvancedParameterizedRequest(original, normalized, commands, workspace);
        if (advancedParameterizedCommand is not null)
        {
            return advancedParameterizedCommand;
        }

        var selectionLayerAssignment = TryInterpretSelectionLayerAssignment(original, normalized, workspace);
        if (selectionLayerAssignment is not null)
        {
            return selectionLayerAssignment;
        }

        var selectionResize = TryInterpretSelectionResizeRequest(original, normalized);
        if (selectionResize is not null)
        {
            return selectionResize;
        }

        var selectionRotation = TryInterpretSelectionRotationRequest(original, normalized);
        if (selectionRotation is not null)
        {
            return selectionRotation;
        }

        var selectionMove = TryInterpretSelectionMoveRequest(original, normalized);
        if (selectionMove is not null)
        {
            return selectionMove;
        }

        var duplicateSelection = TryInterpretDuplicateSelectionRequest(original, normalized);
        if (duplicateSelection is not null)
        {
            return duplicateSelection;
        }

        var typeAndLayerSelection = TryInterpretTypeAndLayerSelection(original, normalized, workspace);
        if (typeAndLayerSelection is not null)
        {
            return typeAndLayerSelection;
        }

        var jogRequest = TryInterpretJogRequest(original, normalized, workspace);
        if (jogRequest is not null)
        {
            return jogRequest;
        }

        var layerSelection = TryInterpretLayerSelection(original, normalized, workspace);
        if (layerSelection is not null)
        {
            return layerSelection;
        }

        var typeSelection = TryInterpretTypeSelection(original, normalized);
        if (typeSelection is not null)
        {
            return typeSelection;
        }

        if (IsSelectAllRequest(normalized))
        {
            return Execute(original, normalized, "edit.select-all", string.Empty, "Seleziona tutto");
        }

        // Exact or alias lookups run before fuzzy ranking, so a catalog hit found here is never
        // overridden by scoring.
        var advancedCatalogCommand = FindAdvancedCatalogCommand(normalized, commands);
        if (advancedCatalogCommand is not null)
        {
            return FromCatalogCommand(original, normalized, advancedCatalogCommand);
        }

        var directMatch = FindAliasCommand(normalized, commands);
        if (directMatch is not null)
        {
            return FromCatalogCommand(original, normalized, directMatch);
        }

        // Ranks every command against the canonical phrase and keeps the top 4. Ties on score are
        // ordered by label so the order stays stable. The phrase is canonicalized again inside the
        // lambda for each command.
        var ranked = commands
            .Select(command => new { Command = command, Score = ScoreAdvancedCatalogCommand(CanonicalizeUniversalCommand(normalized), command) })
            .Where(candidate => candidate.Score > 0)
            .OrderByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.Command.Label, StringComparer.CurrentCultureIgnoreCase)
            .Take(4)
            .ToList();

        // Auto-accepts only a clear winner, with a score of at least 66 that is also 7 or more
        // ahead of the runner-up. For example, scores 77.7 and 72 differ by 5.7, so neither is
        // accepted and both become suggestions.
        if (ranked.Count > 0 && ranked[0].Score >= 66 && (ranked.Count == 1 || ranked[0].Score - ranked[1].Score >= 7))
        {
            return FromCatalogCommand(original, normalized, ranked[0].Command);
        }

        // Suggestions are ranked candidates scoring 42 or more, with up to 3 distinct labels. When
        // there are none, the message gives example phrases instead.
        var suggestions = ranked
            .Where(candidate => candidate.Score >= 42)
            .Select(candidate => candidate.Command.Label)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Take(3)
            .ToArray();

        return Unknown(
            original,
            normalized,
            suggestions.Length > 0
                ? "Comando ambiguo. Prova a pronunciare una delle azioni suggerite."
                : "Comando non riconosciuto. Prova, per esempio: “crea un rettangolo 80 per 40”, “seleziona tutti i cerchi” oppure “avvia cornice”.",
            suggestions);
    }

    /// <summary>
    /// Builds a create-shape command from a phrase with a create verb and a known shape. It
    /// resolves count, size, rotation, position, layer, spacing, layout and name, and packs them
    /// into a pipe-separated payload. Bad values give Unknown. A phrase that only names a shape,
    /// with no size and no clear create verb, gives null.
    /// </summary>
    private static LiveCanvasVoiceInterpretation? TryInterpretCreateShapeRequest(
        string original,
        string normalized,
        LiveCanvasWorkspaceControlState workspace)
    {
        var hasCreateIntent = ContainsAny(normalized, new[]
        {
            "crea", "disegna", "aggiungi", "inserisci", "genera", "costruisci", "fai"
        });
        if (!hasCreateIntent)
        {
            return null;
        }

        var shape = FindVoiceShape(normalized);
        if (shape is null)
        {
            return null;
        }

        var descriptor = shape.Value.Shape;
        // The count is read relative to where the shape word was found, and defaults to 1 when no
        // count is said.
        var hasCount = TryReadCreationCount(normalized, shape.Value.Index, out var parsedCount);
        var count = hasCount ? parsedCount : 1;
        if (count is < 1 or > 50)
        {
            return Unknown(original, normalized, "Puoi creare da 1 a 50 forme con un singolo comando vocale.");
        }

        var hasDimensionPair = TryReadDimensionPair(original, out var width, out var height);
        var hasWidth = TryReadLabeledNumber(
            original,
            @"(?:larghezza|largo|larga|base)\s*(?:di|a)?\s*",
            out var labeledWidth);
        var hasHeight = TryReadLabeledNumber(
            original,
            @"(?:altezza|alto|alta)\s*(?:di|a)?\s*",
            out var labeledHeight);
        var hasDiameter = TryReadLabeledNumber(
            original,
            @"(?:diametro(?:\s+esterno)?|diametro\s+di)\s*(?:di|a)?\s*",
            out var diameter);
        var hasLength = TryReadLabeledNumber(
            original,
            @"(?:lunghezza|lungo|lunga)\s*(?:di|a)?\s*",
            out var length);
        var hasBareMeasure = TryReadLabeledNumber(
            original,
            @"(?:da|misura|dimensione)\s*",
            out var bareMeasure);
        var usedDefaultSize = false;

        double resolvedWidth;
        double resolvedHeight;
        // Size sources are tried in priority order: a W×H pair, labeled width/height, diameter,
        // length, a bare measure such as "da 30", then a number after the shape word. With only
        // one labeled side, that side is used for both; "larghezza 60" gives 60 × 60.
        if (hasDimensionPair)
        {
            resolvedWidth = width;
            resolvedHeight = height;
        }
        else if (hasWidth || hasHeight)
        {
            resolvedWidth = hasWidth ? labeledWidth : labeledHeight;
            resolvedHeight = hasHeight ? labeledHeight : resolvedWidth;
        }
        else if (hasDiameter)
        {
            resolvedWidth = diameter;
            resolvedHeight = diameter;
        }
        else if (hasLength)
        {
            resolvedWidth = length;
            resolvedHeight = length;
        }
        else if (hasBareMeasure)
        {
            resolvedWidth = bareMeasure;
            resolvedHeight = bareMeasure;
        }
        else if (TryReadBareShapeDimension(normalized, shape.Value.Index + shape.Value.MatchedAlias.Length, out var bareCount))
        {
            resolvedWidth = bareCount;
            resolvedHeight = bareCount;
        }
        else if (!ContainsAny(normalized, new[] { "crea", "aggiungi", "inserisci", "genera", "costruisci", "fai" }) && !(hasCount && count > 1))
        {
            return null;
        }
        else
        {
            resolvedWidth = DefaultVoiceShapeSizeMm;
            resolvedHeight = DefaultVoiceShapeSizeMm;
            usedDefaultSize = true;
        }

        if (!IsValidVoiceDimension(resolvedWidth) || !IsValidVoiceDimension(resolvedHeight))
        {
            return Unknown(original, normalized, "Le dimensioni devono essere comprese tra 0,1 e 10000 millimetri.");
        }

        var dimensionSelectionNote = string.Empty;
        // A square with unequal sides becomes a rectangle, and a circle with unequal sides becomes
        // an ellipse, with a note in the message. For example, "crea un quadrato 50 per 30" yields
        // a 50 × 30 rectangle.
        if (descriptor.ForceSquare
            && Math.Abs(resolvedWidth - resolvedHeight) > 0.001)
        {
            if (descriptor.Key == "square")
            {
                descriptor = VoiceShapes.First(item => item.Key == "rectangle");
                dimensionSelectionNote = " (interpretato come rettangolo perché i lati sono diversi)";
            }
            else if (descriptor.Key == "circle")
            {
                descriptor = VoiceShapes.First(item => item.Key == "ellipse");
                dimensionSelectionNote = " (interpretato come ellisse perché le misure sono diverse)";
            }
        }
        else if (descriptor.ForceSquare)
        {
            resolvedHeight = resolvedWidth;
        }

        var rotation = 0d;
        // The return value is ignored, so rotation keeps whatever TryReadRotation writes to it.
        TryReadRotation(original, out rotation);
        // For lines, "verticale" is checked first and wins over "orizzontale". Height is set to
        // the width, which then acts as the line length.
        if (descriptor.IsLine)
        {
            if (ContainsAny(normalized, new[] { "verticale", "in verticale" }))
            {
                rotation = 90d;
            }
            else if (ContainsAny(normalized, new[] { "orizzontale", "in orizzontale" }))
            {
                rotation = 0d;
            }
            resolvedHeight = resolvedWidth;
        }

        double? explicitX = null;
        double? explicitY = null;
        if (TryReadVoicePosition(original, out var x, out var y))
        {
            // Coordinates are capped at 100000 in absolute value. Unlike sizes, they may be
            // negative.
            if (!double.IsFinite(x)
                || !double.IsFinite(y)
                || Math.Abs(x) > 100000d
                || Math.Abs(y) > 100000d)
            {
                return Unknown(original, normalized, "Le coordinate X e Y pronunciate non sono valide.");
            }

            explicitX = x;
            explicitY = y;
        }

        var layer = FindMentionedLayer(normalized, workspace);
        double? spacing = null;
        // The number must follow a spacing word, optionally with "tra loro" or a similar phrase
        // and "di"/"a". The pattern has no minus sign, so the negative check below cannot be
        // reached through this match.
        var spacingMatch = Regex.Match(
            original,
            @"(?:distanziat[ei]|separat[ei]|distanti|spaziat[ei]|con\s+(?:una\s+)?distanza|con\s+(?:uno\s+)?spazio|distanza|spazio|intervallo)\s*(?:tra\s+(?:loro|le\s+forme|gli\s+oggetti))?\s*(?:di|a)?\s*(\d+(?:[\.,]\d+)?)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (spacingMatch.Success && TryParseVoiceNumber(spacingMatch.Groups[1].Value, out var parsedSpacing))
        {
            spacing = parsedSpacing;
        }

        if (spacing.HasValue
            && (!double.IsFinite(spacing.Value)
                || spacing.Value < 0
                || spacing.Value > 10000d))
        {
            return Unknown(original, normalized, "La distanza tra le forme deve essere compresa tra 0 e 10000 millimetri.");
        }

        // Multiple shapes are laid out in a row unless a column phrase is present.
        var layout = ContainsAny(normalized, new[]
        {
            "in colonna", "uno sotto l altro", "una sotto l altra", "disposti verticalmente", "disposte verticalmente"
        }) ? "column" : "row";

        var shapeName = string.Empty;
        // A quoted name of 1 to 80 characters takes priority. Otherwise "chiamato …" or "con nome
        // …" takes everything up to the end of the phrase as the name.
        var quotedName = Regex.Match(original, @"[""“](?<name>[^""”]{1,80})[""”]", RegexOptions.CultureInvariant);
        var namedMatch = Regex.Match(
            original,
            @"(?:chiamat[oaie]?|denominat[oaie]?|con\s+nome)\s+(?<name>.+)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (quotedName.Success)
        {
            shapeName = quotedName.Groups["name"].Value.Trim();
        }
        else if (namedMatch.Success)
        {
            shapeName = namedMatch.Groups["name"].Value.Trim().Trim('"', '“', '”');
        }

        // The payload is positional, with 11 fields in fixed order and empty strings for absent
        // options. Numbers use the invariant culture with up to 3 decimals. For example, 3
        // rectangles of 80 × 40 spaced 10, with nothing else, give
        // "rectangle|80|40|3|0||||10|row|".
        var payload = string.Join(
            '|',
            descriptor.Key,
            resolvedWidth.ToString("0.###", CultureInfo.InvariantCulture),
            resolvedHeight.ToString("0.###", CultureInfo.InvariantCulture),
            count.ToString(CultureInfo.InvariantCulture),
            rotation.ToString("0.###", CultureInfo.InvariantCulture),
            explicitX?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty,
            explicitY?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty,
            layer?.Id ?? string.Empty,
            spacing?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty,
            layout,
            shapeName);

        var countText = count == 1 ? "un " + descriptor.Label : $"{count} {PluralizeShapeLabel(descriptor.Label)}";
        var defaultSizeNote = usedDefaultSize ? " (dimensione predefinita)" : string.Empty;
        var dimensions = descriptor.IsLine
            ? $"lunghezza {resolvedWidth:0.###} mm, angolo {rotation:0.###}°{defaultSizeNote}"
            : $"{resolvedWidth:0.###} × {resolvedHeight:0.###} mm{defaultSizeNote}";
        // Spacing and layout notes appear only for more than one shape, although both values are
        // still sent in the payload for a single shape.
        var spacingNote = count > 1 && spacing.HasValue ? $", distanza {spacing.Value:0.###} mm" : string.Empty;
        var layoutNote = count > 1 && layout == "column" ? ", in colonna" : string.Empty;
        var layerNote = layer is null ? string.Empty : ", sul layer " + layer.Name;
        return Execute(
            original,
            normalized,
            "remote.voice.create-shape",
            payload,
            $"Crea {countText}, {dimensions}{spacingNote}{layoutNote}{layerNote}{dimensionSelectionNote}");
    }
}
