/*
 * Turns spoken Italian phrases about shapes into shape-workflow commands. Each interpreter checks
 * the normalized phrase for keyword sets, reads numbers from the original phrase with regexes, and
 * fills a payload that starts from a target spec. The payload is then serialized to JSON and
 * executed. The entry method first tries the text and node interpreters, which build their own
 * targets. Otherwise it reads the target once and passes it to the remaining interpreters in a
 * fixed order, and the first non-null result wins. A matched keyword with a missing or
 * out-of-range value gives an Unknown result that carries an Italian message.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Mitania.LiveCanvas
{
    internal sealed partial class LiveCanvasVoiceCommandService
    {
        /// <summary>
        /// Text and node edits find their own target; the other shape edits need a target read
        /// from the phrase or the current selection, and are tried in a fixed order.
        /// </summary>
        private static LiveCanvasVoiceInterpretation? TryInterpretShapeWorkflowRequest(string original, string normalized, LiveCanvasWorkspaceControlState workspace)
        {
            // Text edits are tried before node edits. The text path needs both a text word and an
            // edit verb, and the node path needs "nodo" or "nodi", so most phrases fall through
            // both.
            var result = TryInterpretVoiceShapeTextEditRequest(original, normalized, workspace)
                ?? TryInterpretVoiceNodeWorkflowRequest(original, normalized, workspace);
            if (result is not null)
                return result;

            // The target is null only when the phrase names no selection, type, name or ordinal
            // and the workspace has nothing selected; in that case none of the remaining
            // interpreters run.
            var target = ReadVoiceShapeTarget(normalized, workspace);
            if (target is null)
                return null;

            // Unknown results are non-null, so an invalid value in an earlier interpreter stops
            // the chain here instead of letting a later interpreter try the phrase.
            return TryInterpretVoiceShapeAppearanceRequest(original, normalized, target)
                ?? TryInterpretVoiceShapeLockRequest(original, normalized, target)
                ?? TryInterpretVoiceShapeLaserOverrideRequest(original, normalized, target)
                ?? TryInterpretVoiceShapeCutPatternRequest(original, normalized, target)
                ?? TryInterpretVoiceShapeArrangeRequest(original, normalized, target);
        }

        private static LiveCanvasVoiceInterpretation TryInterpretVoiceShapeAppearanceRequest(string original, string normalized, VoiceShapeTargetSpec target)
        {
            // Keywords are matched on the normalized phrase, but the number is taken from the
            // original phrase; the pattern accepts either a dot or a comma as decimal separator.
            if (ContainsAny(normalized, "spessore linea", "spessore contorno", "spessore bordo"))
            {
                // An optional "di" or "a" may sit between the keyword and the number, e.g.
                // "spessore linea di 0,5" captures "0,5".
                var match = Regex.Match(original, @"(?:spessore\s+(?:linea|contorno|bordo))\s*(?:di|a)?\s*(?<value>\d+(?:[\.,]\d+)?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                // The accepted range is 0.01 to 100 inclusive. A missing number also gives
                // Unknown, so the phrase is not handed on to the lock or arrange interpreters.
                if (!match.Success || !TryParseVoiceNumber(match.Groups["value"].Value, out var value) || value < 0.01 || value > 100)
                    return Unknown(original, normalized, "Lo spessore deve essere compreso tra 0,01 e 100 mm.");

                var payload = CreateShapePayload("stroke", target);
                payload.Value1 = value;
                return ExecuteShapeWorkflow(original, normalized, payload, $"Imposta spessore di {target.Label} a {value:0.###} mm");
            }

            if (ContainsAny(normalized, "raggio angoli", "angoli arrotondati", "arrotonda angoli", "raggio raccordo"))
            {
                // The lazy \D*? skips any non-digits up to the first number, so "raggio angoli di
                // 3 mm" captures 3; bare "raggio" also satisfies the first alternative.
                var match = Regex.Match(original, @"(?:raggio(?:\s+(?:angoli|raccordo))?|angoli\s+arrotondati|arrotonda\s+angoli)\D*?(?<value>\d+(?:[\.,]\d+)?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                // Zero is accepted, unlike stroke width, and the upper bound is 5000.
                if (!match.Success || !TryParseVoiceNumber(match.Groups["value"].Value, out var value) || value < 0 || value > 5000)
                    return Unknown(original, normalized, "Il raggio degli angoli non è valido.");

                var payload = CreateShapePayload("corner-radius", target);
                payload.Value1 = value;
                return ExecuteShapeWorkflow(original, normalized, payload, $"Imposta raggio angoli di {target.Label} a {value:0.###} mm");
            }

            return null;
        }

        private static LiveCanvasVoiceInterpretation TryInterpretVoiceShapeLockRequest(string original, string normalized, VoiceShapeTargetSpec target)
        {
            // Unlock words are checked first and take precedence, so a phrase holding both
            // "sblocca" and "blocca" counts as unlock.
            var unlock = ContainsAny(normalized, "sblocca", "libera", "disattiva blocco");
            if (!unlock && !ContainsAny(normalized, "blocca", "mantieni", "fissa"))
                return null;

            // Only the first matching dimension counts: width, then height, then aspect ratio.
            // With no dimension word the method returns null, so cut-pattern and arrange still get
            // the phrase.
            string mode = ContainsAny(normalized, "larghezza") ? "width"
                        : ContainsAny(normalized, "altezza") ? "height"
                        : ContainsAny(normalized, "proporzioni", "rapporto", "aspetto") ? "aspect"
                        : string.Empty;
            if (mode.Length == 0)
                return null;

            var payload = CreateShapePayload("lock", target);
            payload.Mode = mode;
            // Flag true means lock and false means unlock, e.g. "sblocca larghezza" sends mode
            // "width" with Flag false.
            payload.Flag = !unlock;
            return ExecuteShapeWorkflow(original, normalized, payload, $"{(unlock ? "Sblocca" : "Blocca")} {mode} di {target.Label}");
        }

        private static LiveCanvasVoiceInterpretation TryInterpretVoiceShapeLaserOverrideRequest(string original, string normalized, VoiceShapeTargetSpec target)
        {
            // Clearing overrides is checked before speed and power, so it needs no number.
            if (ContainsAny(normalized, "rimuovi parametri personali", "ripristina parametri layer", "usa parametri layer", "cancella override"))
                return ExecuteShapeWorkflow(original, normalized, CreateShapePayload("clear-overrides", target), "Ripristina parametri layer per " + target.Label);

            // Only phrases that tie speed or power to an object ("velocita oggetto", "potenza
            // della" and similar) take this path; a bare "velocita" or "potenza" returns null.
            bool speed = ContainsAny(normalized, "velocita oggetto", "velocita forma", "velocita del", "velocita della");
            bool power = ContainsAny(normalized, "potenza oggetto", "potenza forma", "potenza del", "potenza della");
            if (!speed && !power)
                return null;

            // The regex takes the first number after the first speed or power word and accepts the
            // accented or plain spelling in the original phrase.
            var match = Regex.Match(original, @"(?:velocit[aà]|potenza)\D*?(?<value>\d+(?:[\.,]\d+)?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success || !TryParseVoiceNumber(match.Groups["value"].Value, out var value))
                return Unknown(original, normalized, "Il valore pronunciato non è valido.");
            // If both speed and power words appear, both range checks apply and the power action
            // is chosen; for example, 50 passes both checks and becomes a power override of 50.
            if (power && (value < 0 || value > 100)) return Unknown(original, normalized, "La potenza deve essere compresa tra 0 e 100 percento.");
            // Speed must be strictly positive and at most 1000000, while power allows 0.
            if (speed && (value <= 0 || value > 1000000)) return Unknown(original, normalized, "La velocità non è valida.");

            var payload = CreateShapePayload(power ? "power-override" : "speed-override", target);
            payload.Value1 = value;
            return ExecuteShapeWorkflow(original, normalized, payload, $"Imposta {(power ? "potenza" : "velocità")} di {target.Label} a {value:0.###}");
        }

        private static LiveCanvasVoiceInterpretation TryInterpretVoiceShapeCutPatternRequest(string original, string normalized, VoiceShapeTargetSpec target)
        {
            // Only the first matching group counts, in order: perforation, tabs, normal. Normal
            // mode sends only the mode, with no values.
            string mode = ContainsAny(normalized, "perforazione", "tratteggio") ? "perforation"
                        : ContainsAny(normalized, "ponticelli", "tabs", "linguette") ? "tabs"
                        : ContainsAny(normalized, "taglio normale", "contorno normale", "senza ponticelli", "senza perforazione") ? "normal"
                        : string.Empty;
            if (mode.Length == 0)
                return null;

            var payload = CreateShapePayload("cut-pattern", target);
            payload.Mode = mode;
            if (mode == "tabs")
            {
                // The helper's return value is not checked; the width is used only when it is
                // greater than 0, otherwise it defaults to 2.
                TryReadLabeledNumber(original, @"(?:larghezza\s+ponticelli|ponticello\s+da|larghezza\s+linguette)\s*", out var width);
                // The count must be a number right before the tab word in the normalized phrase,
                // e.g. "6 ponticelli" gives Count 6; otherwise it is 4.
                var count = Regex.Match(normalized, @"(?<count>\d+)\s+(?:ponticelli|linguette|tabs)", RegexOptions.CultureInvariant);
                payload.Value1 = width > 0 ? width : 2;
                payload.Count = count.Success && int.TryParse(count.Groups["count"].Value, out var parsed) ? parsed : 4;
            }
            else if (mode == "perforation")
            {
                // Perforation reads a cut length and a gap length separately, defaulting to 6 and
                // 2 when either is absent or not positive.
                TryReadLabeledNumber(original, @"(?:tratto|taglio)\s*", out var cut);
                TryReadLabeledNumber(original, @"(?:spazio|vuoto|intervallo)\s*", out var gap);
                payload.Value1 = cut > 0 ? cut : 6;
                payload.Value2 = gap > 0 ? gap : 2;
            }

            return ExecuteShapeWorkflow(original, normalized, payload, "Imposta " + mode + " su " + target.Label);
        }

        private static LiveCanvasVoiceInterpretation TryInterpretVoiceShapeArrangeRequest(string original, string normalized, VoiceShapeTargetSpec target)
        {
            // The first matching phrase in this order decides the action, so alignment phrases win
            // over grouping or copy words found in the same phrase.
            string action = ContainsAny(normalized, "allinea a sinistra", "allinea sinistra") ? "align-left"
                    : ContainsAny(normalized, "allinea a destra", "allinea destra") ? "align-right"
                    : ContainsAny(normalized, "allinea in alto", "allinea alto") ? "align-top"
                    : ContainsAny(normalized, "allinea in basso", "allinea basso") ? "align-bottom"
                    : ContainsAny(normalized, "centra orizzontalmente", "allinea centro orizzontale") ? "align-center-h"
                    : ContainsAny(normalized, "centra verticalmente", "allinea centro verticale") ? "align-center-v"
                    : ContainsAny(normalized, "distribuisci orizzontalmente", "distribuisci in orizzontale") ? "distribute-h"
                    : ContainsAny(normalized, "distribuisci verticalmente", "distribuisci in verticale") ? "distribute-v"
                    : ContainsAny(normalized, "centra sulla griglia", "centra nel piano", "centra area di lavoro", "centra la selezione") ? "center-workspace"
                    : ContainsAny(normalized, "porta avanti", "primo piano", "sopra agli altri") ? "forward"
                    : ContainsAny(normalized, "porta indietro", "ultimo piano", "sotto agli altri") ? "backward"
                    : ContainsAny(normalized, "raggruppa") ? "group"
                    : ContainsAny(normalized, "separa gruppo", "sciogli gruppo", "dividi gruppo") ? "ungroup"
                    : ContainsAny(normalized, "copia negli appunti", "copia la", "copia il") ? "copy"
                    : string.Empty;
            if (action.Length == 0)
                return null;

            // The label is the raw action id followed by the target label, e.g. "group la
            // selezione".
            return ExecuteShapeWorkflow(original, normalized, CreateShapePayload(action, target), action + " " + target.Label);
        }

        private static LiveCanvasVoiceInterpretation TryInterpretVoiceShapeTextEditRequest(string original, string normalized, LiveCanvasWorkspaceControlState workspace)
        {
            // Both a text word and an edit verb are required; "curva" and "onda" count as verbs,
            // so "curva testo 20" qualifies.
            if (!ContainsAny(normalized, "testo", "scritta", "frase") || !ContainsAny(normalized, "modifica", "cambia", "imposta", "rendi", "attiva", "disattiva", "curva", "onda"))
                return null;

            // When no target is found, the fallback uses the selection flag and targets type
            // "text". Its label is "la selezione" or "il testo" depending on whether anything is
            // selected.
            var target = ReadVoiceShapeTarget(normalized, workspace) ?? new VoiceShapeTargetSpec(workspace.HasSelection, "text", false, string.Empty, 0, string.Empty, workspace.HasSelection ? "la selezione" : "il testo");

            // When bold or italic words appear, a quote mark is needed to read the phrase as a
            // content change; "cambia testo in grassetto" therefore goes to the bold branch.
            if (ContainsAny(normalized, "contenuto", "cambia testo", "modifica testo", "testo in")
                && (!ContainsAny(normalized, "grassetto", "corsivo") || Regex.IsMatch(original, @"[""“]", RegexOptions.CultureInvariant)))
            {
                // Quoted text is preferred. The opening mark may be straight or left-curly and the
                // closing mark straight or right-curly.
                var quoted = Regex.Match(original, @"[""“](?<text>[^""”]+)[""”]", RegexOptions.CultureInvariant);
                // Without quotes, everything after the trigger words up to the end of the phrase
                // is used, skipping a leading "in", "a" or "con".
                var after = Regex.Match(original, @"(?:contenuto|cambia\s+testo|modifica\s+testo|testo\s+in)\s*(?:(?:in|a|con)\s+)?(?<text>.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                string text = quoted.Success ? quoted.Groups["text"].Value.Trim() : after.Success ? after.Groups["text"].Value.Trim() : string.Empty;
                if (text.Length == 0)
                    return Unknown(original, normalized, "Pronuncia il nuovo contenuto tra virgolette.");
                var payload = CreateShapePayload("text-content", target);
                // Leftover quote characters at either end are stripped after trimming.
                payload.Text = text.Trim('"', '“', '”');
                return ExecuteShapeWorkflow(original, normalized, payload, "Cambia contenuto di " + target.Label);
            }

            if (ContainsAny(normalized, "dimensione testo", "corpo testo", "font size", "grandezza testo"))
            {
                var match = Regex.Match(original, @"(?:dimensione|corpo|grandezza|font\s+size)(?:\s+testo)?\D*?(?<value>\d+(?:[\.,]\d+)?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                // A missing size returns null rather than Unknown, so the node interpreter gets
                // the phrase next.
                if (!match.Success || !TryParseVoiceNumber(match.Groups["value"].Value, out var value))
                    return null;
                var payload = CreateShapePayload("text-font-size", target);
                payload.Value1 = value;
                return ExecuteShapeWorkflow(original, normalized, payload, $"Imposta dimensione testo a {value:0.###}");
            }

            // Only the first matching style word counts: bold, then italic, then uppercase, then
            // wave.
            string action = ContainsAny(normalized, "grassetto") ? "text-bold"
                          : ContainsAny(normalized, "corsivo") ? "text-italic"
                          : ContainsAny(normalized, "maiuscolo", "maiuscola") ? "text-uppercase"
                          : ContainsAny(normalized, "onda") ? "text-wave"
                          : string.Empty;
            if (action.Length > 0)
            {
                var payload = CreateShapePayload(action, target);
                // Flag is false when a turn-off word appears, e.g. "disattiva grassetto del testo"
                // sends text-bold with Flag false; "minuscolo" turns uppercase off.
                payload.Flag = !ContainsAny(normalized, "disattiva", "togli", "rimuovi", "normale", "minuscolo");
                return ExecuteShapeWorkflow(original, normalized, payload, "Modifica " + action + " su " + target.Label);
            }

            if (ContainsAny(normalized, "spaziatura lettere", "spaziatura orizzontale"))
            {
                // A leading sign is allowed, so "spaziatura lettere -1,5" captures a negative
                // spacing value.
                var match = Regex.Match(original, @"(?:spaziatura\s+(?:lettere|orizzontale))\D*?(?<value>[-+]?\d+(?:[\.,]\d+)?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (!match.Success || !TryParseVoiceNumber(match.Groups["value"].Value, out var value)) return null;
                var payload = CreateShapePayload("text-spacing-h", target);
                payload.Value1 = value;
                return ExecuteShapeWorkflow(original, normalized, payload, $"Imposta spaziatura lettere a {value:0.###}");
            }

            if (ContainsAny(normalized, "curvatura testo", "curva testo", "piega testo"))
            {
                // The value may be signed, so the curve can bend either way; a missing number
                // returns null like the other text branches.
                var match = Regex.Match(original, @"(?:curvatura|curva|piega)(?:\s+testo)?\D*?(?<value>[-+]?\d+(?:[\.,]\d+)?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (!match.Success || !TryParseVoiceNumber(match.Groups["value"].Value, out var value)) return null;
                var payload = CreateShapePayload("text-curve", target);
                payload.Value1 = value;
                return ExecuteShapeWorkflow(original, normalized, payload, $"Imposta curvatura testo a {value:0.###}");
            }

            return null;
        }

        private static LiveCanvasVoiceInterpretation TryInterpretVoiceNodeWorkflowRequest(string original, string normalized, LiveCanvasWorkspaceControlState workspace)
        {
            if (!ContainsAny(normalized, "nodo", "nodi"))
                return null;

            // The fallback always sets the selection flag with label "la selezione", even when
            // nothing is selected.
            var target = ReadVoiceShapeTarget(normalized, workspace) ?? new VoiceShapeTargetSpec(true, string.Empty, false, string.Empty, 0, string.Empty, "la selezione");

            // This is checked before selection by index and before moves, so any phrase containing
            // "tutti i nodi" becomes select-all.
            if (ContainsAny(normalized, "seleziona tutti i nodi", "tutti i nodi"))
            {
                var all = CreateShapePayload("node-select", target);
                all.Mode = "all";
                return ExecuteShapeWorkflow(original, normalized, all, "Seleziona tutti i nodi");
            }

            // Ordinal words are limited to the masculine forms from "primo" to "decimo" and
            // "ultimo"; digits are also accepted.
            var select = Regex.Match(normalized, @"(?:seleziona\s+)?(?:il\s+)?nodo\s+(?:numero\s+)?(?<index>\d+|primo|secondo|terzo|quarto|quinto|sesto|settimo|ottavo|nono|decimo|ultimo)", RegexOptions.CultureInvariant);
            // Move words exclude this branch, so "sposta nodo 2 ..." is handled as a move, not a
            // selection.
            if (select.Success && !ContainsAny(normalized, "sposta nodo", "sposta i nodi", "muovi nodo", "muovi i nodi"))
            {
                var payload = CreateShapePayload("node-select", target);
                // The node index replaces the ordinal copied from the target; "ultimo" becomes -1.
                payload.Ordinal = ParseVoiceOrdinal(select.Groups["index"].Value);
                return ExecuteShapeWorkflow(original, normalized, payload, "Seleziona nodo " + select.Groups["index"].Value);
            }

            if (ContainsAny(normalized, "sposta nodo", "sposta i nodi", "muovi nodo", "muovi i nodi"))
            {
                var payload = CreateShapePayload("node-move", target);
                // If no node index is spoken, the payload keeps the target's own ordinal.
                var index = Regex.Match(normalized, @"nodo\s+(?:numero\s+)?(?<index>\d+|primo|secondo|terzo|quarto|quinto|sesto|settimo|ottavo|nono|decimo|ultimo)", RegexOptions.CultureInvariant);
                if (index.Success) payload.Ordinal = ParseVoiceOrdinal(index.Groups["index"].Value);
                // Explicit X and Y coordinates take precedence over a direction.
                if (TryReadExplicitXY(original, out var x, out var y))
                {
                    payload.Mode = "absolute";
                    payload.Value1 = x;
                    payload.Value2 = y;
                }
                else if (TryReadDirection(normalized, out var direction, out _))
                {
                    // The distance must follow "di" or "distanza". For example, "sposta nodo 2 a
                    // destra di 5" gives relative mode, Ordinal 2 and Value1 5.
                    var distance = Regex.Match(original, @"(?:di|distanza)\s*(?<value>\d+(?:[\.,]\d+)?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    if (!distance.Success || !TryParseVoiceNumber(distance.Groups["value"].Value, out var d))
                        return Unknown(original, normalized, "Pronuncia direzione e distanza oppure coordinate X e Y del nodo.");
                    payload.Mode = "relative";
                    payload.Direction = direction;
                    payload.Value1 = d;
                }
                else return Unknown(original, normalized, "Pronuncia direzione e distanza oppure coordinate X e Y del nodo.");
                return ExecuteShapeWorkflow(original, normalized, payload, "Sposta nodi");
            }

            if (ContainsAny(normalized, "quanti nodi", "numero di nodi", "conta nodi"))
                return ExecuteShapeWorkflow(original, normalized, CreateShapePayload("node-describe", target), "Descrivi nodi");

            return null;
        }

        /// <summary>
        /// No caller here passes ignoreLayerFilter, so layer mentions always filter the target in
        /// this file.
        /// </summary>
        private static VoiceShapeTargetSpec ReadVoiceShapeTarget(string normalized, LiveCanvasWorkspaceControlState workspace, bool ignoreLayerFilter = false)
        {
            bool selected = ContainsAny(normalized, "selezione", "selezionato", "selezionata", "selezionati", "selezionate", "oggetto attivo", "forma attiva");
            var explicitType = FindVoiceObjectTypeMention(normalized);
            string type = explicitType?.TypeId ?? string.Empty;
            // All is set either by a plural type mention or by "tutti", "tutte" or "ogni " with
            // its trailing space.
            bool all = explicitType?.Plural == true || ContainsAny(normalized, "tutti", "tutte", "ogni ");
            string name = string.Empty;
            // The lazy name capture stops before a following preposition, one of the listed verb
            // stems, or the end of the phrase, so "oggetto chiamato logo del layer 2" gives the
            // name "logo".
            var named = Regex.Match(normalized, @"(?:oggetto|forma|elemento|testo|immagine)\s+(?:chiamat[oa]|denominat[oa]|con\s+nome)\s+[""“]?(?<name>[^""”]+?)[""”]?(?=\s+(?:del|sul|nel|a|di|da|in|con|ruot|spost|ridimension|elimin|duplica|metti|assegna)|$)", RegexOptions.CultureInvariant);
            if (named.Success) name = named.Groups["name"].Value.Trim();
            int ordinal = 0;
            // An ordinal word counts only when a shape or object noun follows it, e.g. "il terzo
            // cerchio" gives 3.
            var labelled = Regex.Match(normalized, @"(?:il|la|l)?\s*(?<ordinal>primo|prima|secondo|seconda|terzo|terza|quarto|quarta|quinto|quinta|sesto|sesta|settimo|settima|ottavo|ottava|nono|nona|decimo|decima|ultimo|ultima)\s+(?:rettangolo|cerchio|ellisse|triangolo|pentagono|esagono|ottagono|decagono|stella|linea|testo|immagine|forma|oggetto)", RegexOptions.CultureInvariant);
            if (labelled.Success) ordinal = ParseVoiceOrdinal(labelled.Groups["ordinal"].Value);
            // "numero 5" or "n 5" overrides any ordinal word. The lookbehind keeps "nodo numero 2"
            // from being read as an object index.
            var numbered = Regex.Match(normalized, @"(?<!nod[oi]\s+)\b(?:numero|n)\s*(?<index>\d+)", RegexOptions.CultureInvariant);
            if (numbered.Success && int.TryParse(numbered.Groups["index"].Value, out int parsed)) ordinal = parsed;

            string layerId = string.Empty;
            // The layer id stays empty when no layer phrase is present or no mentioned layer is
            // found.
            if (!ignoreLayerFilter && ContainsAny(normalized, "del layer", "del livello", "nel layer", "nel livello"))
                layerId = FindMentionedLayer(normalized, workspace)?.Id ?? string.Empty;

            // If nothing identifies a target, the current selection is used; with no selection the
            // method returns null.
            if (!selected && type.Length == 0 && name.Length == 0 && ordinal == 0)
            {
                if (!workspace.HasSelection) return null;
                selected = true;
            }

            // The label is chosen in this order: selection, name, all, positive ordinal, last,
            // then type. For example, ordinal 2 with type label "cerchio" gives "il 2° cerchio".
            string label = selected ? "la selezione"
                           : name.Length > 0 ? "l'oggetto " + name
                           : all ? "tutti i " + (explicitType?.TypeLabel ?? "oggetti")
                           : ordinal > 0 ? "il " + ordinal + "° " + (explicitType?.TypeLabel ?? "oggetto")
                           : ordinal < 0 ? "l'ultimo " + (explicitType?.TypeLabel ?? "oggetto")
                           : "il " + (explicitType?.TypeLabel ?? "oggetto");

            return new VoiceShapeTargetSpec(selected, type, all, name, ordinal, layerId, label);
        }

        /// <summary>
        /// Digits are parsed with the invariant culture. The words cover 1 to 10 and "ultimo" maps
        /// to -1; anything else gives 0, which callers treat as no ordinal.
        /// </summary>
        private static int ParseVoiceOrdinal(string value)
        {
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)) return parsed;
            return value switch
            {
                "primo" or "prima" => 1,
                "secondo" or "seconda" => 2,
                "terzo" or "terza" => 3,
                "quarto" or "quarta" => 4,
                "quinto" or "quinta" => 5,
                "sesto" or "sesta" => 6,
                "settimo" or "settima" => 7,
                "ottavo" or "ottava" => 8,
                "nono" or "nona" => 9,
                "decimo" or "decima" => 10,
                "ultimo" or "ultima" => -1,
                _ => 0,
            };
        }

        /// <summary>
        /// Only the target fields are copied here; each interpreter then sets its own Mode, Value1,
        /// Value2, Count, Flag, Text, Direction or Ordinal.
        /// </summary>
        private static VoiceShapeWorkflowPayload CreateShapePayload(string action, VoiceShapeTargetSpec target)
        {
            return new VoiceShapeWorkflowPayload
            {
                Action = action,
                UseSelection = target.UseSelection,
                Type = target.Type,
                All = target.All,
                Name = target.Name,
                Ordinal = target.Ordinal,
                FilterLayerId = target.FilterLayerId,
            };
        }

        /// <summary>
        /// Every shape edit goes out under the same command id, so the action field inside the
        /// serialized payload is what tells the edits apart.
        /// </summary>
        private static LiveCanvasVoiceInterpretation ExecuteShapeWorkflow(string original, string normalized, VoiceShapeWorkflowPayload payload, string label)
        {
            return Execute(original, normalized, "remote.voice.shape-workflow", JsonSerializer.Serialize(payload), LimitVoiceLabel(label, 90));
        }
    }
}
