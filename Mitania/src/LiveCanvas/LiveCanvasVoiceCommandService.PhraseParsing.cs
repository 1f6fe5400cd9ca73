/*
 * Turns a spoken Italian request into a LiveCanvasVoiceInterpretation. Each TryInterpret method
 * first checks for keywords in the normalized text. It returns null when the request is not its
 * kind, Unknown with a corrective hint when the kind is recognized but a value is missing or out
 * of range, and otherwise a command id plus a pipe-separated value string. Keyword tests run on
 * the Normalize form through the whole-word helpers ContainsAny, ContainsPhrase and
 * FindPhraseIndex. Most numbers are read by regex from the original transcript, because Normalize
 * turns "12,5" into "12 5". TryParseVoiceNumber accepts either a comma or a dot as the decimal
 * mark.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Mitania.LiveCanvas
{
    internal sealed partial class LiveCanvasVoiceCommandService
    {
        /// <summary>
        /// Needs all three: a moving verb, a word for the selection, and "layer" as a whole word. A
        /// layer that is mentioned but not found gives an Unknown hint rather than null, so a later
        /// interpreter does not claim the phrase.
        /// </summary>
        private static LiveCanvasVoiceInterpretation? TryInterpretSelectionLayerAssignment(string original, string normalized, LiveCanvasWorkspaceControlState workspace)
        {
            bool wantsAssign = ContainsAny(normalized, "assegna", "porta", "sposta", "metti");
            bool mentionsSelection = ContainsAny(normalized, "selezione", "selezionati", "oggetti", "forme", "elementi");
            if (!wantsAssign || !mentionsSelection || !ContainsPhrase(normalized, "layer"))
            {
                return null;
            }

            // FindMentionedLayer returns null when no name matches, even though the declared type
            // is non-nullable, so the null test below is required.
            LiveCanvasLayerControlState layer = FindMentionedLayer(normalized, workspace);
            return layer is null
                ? Unknown(original, normalized, "Non trovo il layer pronunciato. Usa il nome esatto mostrato nel Remote.", null!)
                : Execute(original, normalized, "remote.voice.assign-layer", layer.Id, "Assegna la selezione al layer " + layer.Name);
        }

        /// <summary>
        /// "sposta la selezione a destra di 12,5 mm" reads direction "right" and distance 12.5,
        /// giving the value "right|12.5" and the label "Sposta la selezione a destra di 12.5 mm".
        /// </summary>
        private static LiveCanvasVoiceInterpretation? TryInterpretSelectionMoveRequest(string original, string normalized)
        {
            bool mentionsTarget = ContainsAny(normalized,
                "selezione", "selezionati", "oggetto", "oggetti", "forma", "forme", "elemento", "elementi");
            bool wantsMove = ContainsAny(normalized, "muovi", "sposta", "trasla");
            if (!mentionsTarget || !wantsMove)
            {
                return null;
            }

            // The direction is read from the normalized text, with right checked before left, then
            // up, then down; a missing direction is reported rather than defaulted.
            if (!TryReadDirection(normalized, out string direction, out string label))
            {
                return Unknown(original, normalized, "Indica la direzione: destra, sinistra, alto oppure basso.", null!);
            }

            // Takes the first number in the raw transcript that is not preceded by a digit,
            // whether or not "mm" follows. Any earlier number in the sentence therefore wins.
            Match distanceMatch = Regex.Match(
                original,
                @"(?<!\d)(\d+(?:[\.,]\d+)?)\s*(?:mm|millimetri|millimetro)?",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // The allowed range is 0.01 to 10000 inclusive. Parsing also rejects non-finite
            // results.
            if (!distanceMatch.Success || !TryParseVoiceNumber(distanceMatch.Groups[1].Value, out double distance) || distance is < 0.01 or > 10000.0)
            {
                return Unknown(original, normalized, "Indica una distanza tra 0,01 e 10000 millimetri.", null!);
            }

            return Execute(
                original,
                normalized,
                "remote.voice.move-selection",
                direction + "|" + distance.ToString("0.###", CultureInfo.InvariantCulture),
                $"Sposta la selezione {label} di {distance:0.###} mm");
        }

        private static LiveCanvasVoiceInterpretation? TryInterpretSelectionRotationRequest(string original, string normalized)
        {
            bool mentionsTarget = ContainsAny(normalized,
                "selezione", "selezionati", "oggetto", "oggetti", "forma", "forme", "elemento", "elementi");
            bool wantsRotation = ContainsAny(normalized, "ruota", "rotazione", "inclina");
            if (!mentionsTarget || !wantsRotation)
            {
                return null;
            }

            // The angle must follow a rotation keyword within at most 50 characters that contain
            // no digit or hyphen, and it may be negative. The text in between is captured so that
            // absolute and relative forms can be told apart.
            Match angleMatch = Regex.Match(
                original,
                @"\b(?:ruota|rotazione|inclina)\b(?<between>[^\d-]{0,50})(?<angle>-?\d+(?:[\.,]\d+)?)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Any angle whose magnitude is at most 36000 is accepted; the value is not wrapped to
            // one turn.
            if (!angleMatch.Success || !TryParseVoiceNumber(angleMatch.Groups["angle"].Value, out double angle) || Math.Abs(angle) > 36000.0)
            {
                return Unknown(original, normalized, "Indica un angolo valido, per esempio: “ruota la selezione di 45 gradi”.", null!);
            }

            // "ruota la selezione a 90 gradi" leaves "la selezione a" here, which ends with " a",
            // so the mode is absolute and the value is "absolute|90". "ruota la selezione di 45
            // gradi" leaves "la selezione di", which gives "relative|45".
            string between = Normalize(angleMatch.Groups["between"].Value);
            bool absolute = between.EndsWith(" a", StringComparison.Ordinal)
                            || string.Equals(between, "a", StringComparison.Ordinal)
                            || ContainsAny(normalized, "porta la rotazione", "imposta la rotazione", "imposta rotazione");
            string mode = absolute ? "absolute" : "relative";
            string label = absolute
                ? $"Porta la selezione a {angle:0.###}°"
                : $"Ruota la selezione di {angle:0.###}°";

            return Execute(
                original,
                normalized,
                "remote.voice.rotate-selection",
                mode + "|" + angle.ToString("0.###", CultureInfo.InvariantCulture),
                label);
        }

        /// <summary>
        /// The value is "width|height" in invariant culture, for example "80|40" for "ridimensiona
        /// la selezione a 80 per 40".
        /// </summary>
        private static LiveCanvasVoiceInterpretation? TryInterpretSelectionResizeRequest(string original, string normalized)
        {
            bool mentionsSelection = ContainsAny(normalized,
                "selezione", "selezionati", "oggetto", "oggetti", "forma", "forme", "elemento", "elementi");
            bool wantsResize = ContainsAny(normalized,
                "ridimensiona", "dimensioni", "imposta misura", "imposta misure");
            if (!mentionsSelection || !wantsResize)
            {
                return null;
            }

            // Both sides must parse and each must lie between 0.1 and 10000 mm; one bad side
            // rejects the pair.
            if (!TryReadDimensionPair(original, out double width, out double height)
                || !IsValidVoiceDimension(width)
                || !IsValidVoiceDimension(height))
            {
                return Unknown(original, normalized, "Pronuncia larghezza e altezza, per esempio: “ridimensiona la selezione a 80 per 40”.", null!);
            }

            return Execute(
                original,
                normalized,
                "remote.voice.resize-selection",
                width.ToString("0.###", CultureInfo.InvariantCulture) + "|" + height.ToString("0.###", CultureInfo.InvariantCulture),
                $"Ridimensiona la selezione a {width:0.###} × {height:0.###} mm");
        }

        /// <summary>
        /// Only the duplication verb is required, not a selection word. If no count is spoken this
        /// returns null instead of a hint, so other interpreters still get the phrase.
        /// </summary>
        private static LiveCanvasVoiceInterpretation? TryInterpretDuplicateSelectionRequest(string original, string normalized)
        {
            if (!ContainsAny(normalized, "duplica", "crea copie", "fai copie"))
            {
                return null;
            }

            // The count is one or two digits, or an Italian number word up to ten, directly before
            // "volte" or "copie". The lookbehind keeps it from starting inside a longer word or
            // number.
            Match countMatch = Regex.Match(
                original,
                @"(?<![\p{L}\d])(\d{1,2}|una|un|due|tre|quattro|cinque|sei|sette|otto|nove|dieci)\s*(?:volte|copie)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // TryParseVoiceInteger normalizes the case, so "Tre copie" reads as 3.
            if (!countMatch.Success || !TryParseVoiceInteger(countMatch.Groups[1].Value, out int count))
            {
                return null;
            }

            // A spoken "0 copie" parses successfully as 0 and is rejected here with the range
            // hint.
            if (count is < 1 or > 30)
            {
                return Unknown(original, normalized, "Puoi creare da 1 a 30 copie con un singolo comando vocale.", null!);
            }

            // Without a spoken direction the copies go to the right, 5 mm apart. "duplica 3 volte
            // verso l alto" therefore yields "3|up|5".
            string direction = "right";
            string label = "a destra";
            if (TryReadDirection(normalized, out string readDirection, out string readLabel))
            {
                direction = readDirection;
                label = readLabel;
            }

            double spacing = 5d;
            // The spacing is the number after "distanza", "spazio", "intervallo" or "ogni", with
            // an optional "di". Zero is allowed, unlike the move distance.
            Match spacingMatch = Regex.Match(
                original,
                @"(?:distanza|spazio|intervallo|ogni)\s*(?:di)?\s*(\d+(?:[\.,]\d+)?)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (spacingMatch.Success && TryParseVoiceNumber(spacingMatch.Groups[1].Value, out double readSpacing))
            {
                spacing = readSpacing;
            }

            if (!double.IsFinite(spacing) || spacing is < 0d or > 10000d)
            {
                return Unknown(original, normalized, "La distanza tra le copie deve essere compresa tra 0 e 10000 millimetri.", null!);
            }

            return Execute(
                original,
                normalized,
                "remote.voice.duplicate-selection",
                count.ToString(CultureInfo.InvariantCulture) + "|" + direction + "|" + spacing.ToString("0.###", CultureInfo.InvariantCulture),
                $"Crea {count} copie {label}, distanza {spacing:0.###} mm");
        }

        /// <summary>
        /// Matches when "selez" occurs anywhere in the text (a plain substring, so "deseleziona"
        /// also counts) together with the whole word "layer" and a known object type. The value
        /// joins the type id and layer id with "|".
        /// </summary>
        private static LiveCanvasVoiceInterpretation? TryInterpretTypeAndLayerSelection(
            string original,
            string normalized,
            LiveCanvasWorkspaceControlState workspace)
        {
            if (!normalized.Contains("selez", StringComparison.Ordinal) || !ContainsPhrase(normalized, "layer"))
            {
                return null;
            }

            (string TypeId, string TypeLabel, bool Plural)? type = FindVoiceObjectTypeMention(normalized);
            if (type is null)
            {
                return null;
            }

            LiveCanvasLayerControlState layer = FindMentionedLayer(normalized, workspace);
            return layer is null
                ? Unknown(original, normalized, "Non trovo il layer pronunciato. Usa il nome esatto mostrato nel Remote.", null!)
                : Execute(original, normalized, "remote.voice.select-filter", type.Value.TypeId + "|" + layer.Id, "Seleziona " + type.Value.TypeLabel + " del layer " + layer.Name);
        }

        /// <summary>
        /// Returns the longest alias across all VoiceShapes found as whole words, with its start
        /// index in the normalized text. On equal lengths the first one met is kept. For "crea 3
        /// doppie stelle", "doppie stelle" beats "stelle".
        /// </summary>
        private static (VoiceShapeDescriptor Shape, string MatchedAlias, int Index)? FindVoiceShape(string normalized)
        {
            (VoiceShapeDescriptor Shape, string MatchedAlias, int Index)? best = null;
            foreach (VoiceShapeDescriptor candidate in VoiceShapes)
            {
                foreach (string alias in candidate.Aliases)
                {
                    // Aliases are normalized here on each call, so the table may hold accented or
                    // mixed-case forms.
                    string normalizedAlias = Normalize(alias);
                    int index = FindPhraseIndex(normalized, normalizedAlias);
                    if (index < 0)
                    {
                        continue;
                    }

                    if (best is null || normalizedAlias.Length > best.Value.MatchedAlias.Length)
                    {
                        best = (candidate, normalizedAlias, index);
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Reads the count in the words just before the shape: "crea 3 cerchi" gives prefix "crea
        /// 3" and count 3. The count stays 1 and the result is false when the shape starts the text
        /// (index 0 or less) or when no number follows the verb.
        /// </summary>
        private static bool TryReadCreationCount(string normalized, int shapeIndex, out int count)
        {
            count = 1;
            if (shapeIndex <= 0)
            {
                return false;
            }

            string prefix = normalized[..shapeIndex].Trim();
            // The pattern is anchored at the end of the prefix, so the number must be the last
            // word before the shape. It is case-sensitive and relies on the normalized, lower-case
            // input.
            Match match = Regex.Match(
                prefix,
                @"(?:crea|disegna|aggiungi|inserisci|genera|costruisci|fai)\s+(?:esattamente\s+)?(?:un|una|uno)?\s*(\d+|due|tre|quattro|cinque|sei|sette|otto|nove|dieci)\s*$",
                RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                return false;
            }

            string raw = match.Groups[1].Value;
            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
            {
                return true;
            }

            // Reached only when raw is a number word, which maps to its value here.
            count = raw switch
            {
                "due" => 2,
                "tre" => 3,
                "quattro" => 4,
                "cinque" => 5,
                "sei" => 6,
                "sette" => 7,
                "otto" => 8,
                "nove" => 9,
                "dieci" => 10,
                _ => 1
            };
            return raw is not "un" and not "una" and not "uno";
        }

        /// <summary>
        /// Reads the first "A x B", "A × B" or "A per B" pair. The digit lookarounds stop the pair
        /// from starting or ending inside a longer number. Both outputs are 0 on failure.
        /// </summary>
        private static bool TryReadDimensionPair(string original, out double first, out double second)
        {
            Match match = Regex.Match(
                original,
                @"(?<!\d)(\d+(?:[\.,]\d+)?)\s*(?:x|×|per)\s*(\d+(?:[\.,]\d+)?)(?!\d)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            first = second = 0d;
            return match.Success
                   && TryParseVoiceNumber(match.Groups[1].Value, out first)
                   && TryParseVoiceNumber(match.Groups[2].Value, out second);
        }

        /// <summary>
        /// The label pattern is inserted into the regex unescaped and the number must follow it
        /// directly, so the pattern itself has to match any spaces before the number.
        /// </summary>
        private static bool TryReadLabeledNumber(string original, string labelPattern, out double value)
        {
            Match match = Regex.Match(
                original,
                labelPattern + @"(\d+(?:[\.,]\d+)?)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            value = 0d;
            return match.Success && TryParseVoiceNumber(match.Groups[1].Value, out value);
        }

        /// <summary>
        /// Reads a number that starts at startIndex in the normalized text, for example just after
        /// a shape alias. An index outside the text returns false.
        /// </summary>
        private static bool TryReadBareShapeDimension(string normalized, int startIndex, out double value)
        {
            value = 0d;
            if (startIndex < 0 || startIndex >= normalized.Length)
            {
                return false;
            }

            string segment = normalized[startIndex..];
            Match match = Regex.Match(
                segment,
                @"^\s*(?:(?:da|di)\s+)?(\d+(?:\s+\d+)?)\s*(?:mm|millimetri|millimetro)?(?:\s|$)",
                RegexOptions.CultureInvariant);
            // Normalize has already split "12,5" into "12 5", so the space is turned back into a
            // decimal point: the segment " da 12 5 mm" yields 12.5.
            return match.Success && TryParseVoiceNumber(match.Groups[1].Value.Replace(' ', '.'), out value);
        }

        /// <summary>
        /// Looks first for a keyword such as "ruotato" or "angolo" followed by an optional "di" or
        /// "a" and a signed number. If that fails, it falls back to any number after "a" or "di"
        /// that is followed by "gradi" or "°". The result is 0 on failure.
        /// </summary>
        private static bool TryReadRotation(string original, out double rotation)
        {
            Match match = Regex.Match(
                original,
                @"\b(?:ruotato|ruotata|rotazione|angolo|inclinato|inclinata)\b\s*(?:di|a)?\s*(-?\d+(?:[\.,]\d+)?)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                match = Regex.Match(
                    original,
                    @"(?:a|di)\s*(-?\d+(?:[\.,]\d+)?)\s*(?:gradi|°)",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }

            rotation = 0d;
            return match.Success && TryParseVoiceNumber(match.Groups[1].Value, out rotation);
        }

        /// <summary>
        /// Expects the x value before the y value, as in "posizione x 10 y 20". Both values may be
        /// negative, and both are 0 on failure.
        /// </summary>
        private static bool TryReadVoicePosition(string original, out double x, out double y)
        {
            Match match = Regex.Match(
                original,
                @"(?:posizione|coordinate|alla posizione)\s*x\s*(-?\d+(?:[\.,]\d+)?)\s*y\s*(-?\d+(?:[\.,]\d+)?)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            x = y = 0d;
            return match.Success
                   && TryParseVoiceNumber(match.Groups[1].Value, out x)
                   && TryParseVoiceNumber(match.Groups[2].Value, out y);
        }

        /// <summary>
        /// A comma becomes a dot before invariant parsing, so "12,5" and "12.5" both give 12.5.
        /// Infinite or NaN results are reported as failures.
        /// </summary>
        private static bool TryParseVoiceNumber(string text, out double value)
        {
            return double.TryParse(
                       text.Replace(',', '.'),
                       NumberStyles.Float,
                       CultureInfo.InvariantCulture,
                       out value)
                   && double.IsFinite(value);
        }

        /// <summary>
        /// Accepts digits or the Italian words for one to ten after normalization. Unknown words
        /// map to 0 and return false. A literal "0" still returns true with value 0, so callers
        /// check the range themselves.
        /// </summary>
        private static bool TryParseVoiceInteger(string text, out int value)
        {
            string normalized = Normalize(text);
            if (int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return true;
            }

            value = normalized switch
            {
                "un" or "una" or "uno" => 1,
                "due" => 2,
                "tre" => 3,
                "quattro" => 4,
                "cinque" => 5,
                "sei" => 6,
                "sette" => 7,
                "otto" => 8,
                "nove" => 9,
                "dieci" => 10,
                _ => 0
            };
            return value > 0;
        }

        /// <summary>
        /// Bounds for one side of a resize: 0.1 to 10000 mm inclusive.
        /// </summary>
        private static bool IsValidVoiceDimension(double value)
        {
            return double.IsFinite(value) && value >= 0.1d && value <= 10000d;
        }

        /// <summary>
        /// The first matching group wins, so "a destra in alto" is read as right. The bare word
        /// "su" also means up, and "giu" (its accent removed by Normalize) means down. Both outputs
        /// are empty when nothing matches.
        /// </summary>
        private static bool TryReadDirection(string normalized, out string direction, out string label)
        {
            if (ContainsAny(normalized, "a destra", "verso destra", "destra"))
            {
                direction = "right";
                label = "a destra";
                return true;
            }

            if (ContainsAny(normalized, "a sinistra", "verso sinistra", "sinistra"))
            {
                direction = "left";
                label = "a sinistra";
                return true;
            }

            if (ContainsAny(normalized, "in alto", "verso l alto", "alto", "su"))
            {
                direction = "up";
                label = "verso l'alto";
                return true;
            }

            if (ContainsAny(normalized, "in basso", "verso il basso", "basso", "giu"))
            {
                direction = "down";
                label = "verso il basso";
                return true;
            }

            direction = string.Empty;
            label = string.Empty;
            return false;
        }

        /// <summary>
        /// Returns the longest ObjectTypeAliases entry found as whole words. TypeLabel holds that
        /// normalized alias, which is why the length test compares against it.
        /// </summary>
        private static (string TypeId, string TypeLabel, bool Plural)? FindVoiceObjectTypeMention(string normalized)
        {
            (string TypeId, string TypeLabel, bool Plural)? best = null;
            foreach ((string typeId, string[] aliases) in ObjectTypeAliases)
            {
                foreach (string rawAlias in aliases)
                {
                    string alias = Normalize(rawAlias);
                    if (!ContainsPhrase(normalized, alias))
                    {
                        continue;
                    }

                    // A singular alias still counts as plural when "tutti", "tutte" or "ogni"
                    // appears anywhere in the text.
                    bool plural = IsPluralVoiceObjectAlias(alias)
                                  || ContainsAny(normalized, "tutti", "tutte", "ogni");
                    if (best is null || alias.Length > best.Value.TypeLabel.Length)
                    {
                        best = (typeId, alias, plural);
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// The comparison is against the normalized alias, so each entry here must be lower case
        /// and without accents to match.
        /// </summary>
        private static bool IsPluralVoiceObjectAlias(string alias)
        {
            return alias is "rettangoli" or "forme rettangolari" or "quadrati" or "ottagoni" or "decagoni" or "segmenti"
                   or "percorsi" or "immagini" or "forme quadrate" or "cerchi" or "stelle" or "circonferenze"
                   or "doppie stelle" or "stelle doppie" or "ellissi" or "esagoni" or "scritte" or "ovali"
                   or "linee" or "testi" or "triangoli" or "pentagoni" or "tracciati" or "polilinee";
        }

        /// <summary>
        /// Layers with the names "Taglio" and "Taglio fine", given "... layer taglio fine", yield
        /// "Taglio fine", because the longest whole-word match wins. Names that are empty after
        /// normalization are skipped.
        /// </summary>
        private static LiveCanvasLayerControlState FindMentionedLayer(
            string normalized,
            LiveCanvasWorkspaceControlState workspace)
        {
            return workspace.Layers
                .Select(candidate => new { Layer = candidate, Name = Normalize(candidate.Name) })
                .Where(candidate => candidate.Name.Length > 0 && ContainsPhrase(normalized, candidate.Name))
                .OrderByDescending(candidate => candidate.Name.Length)
                .Select(candidate => candidate.Layer)
                .FirstOrDefault()!;
        }

        /// <summary>
        /// Padding both strings with spaces makes the match whole-word. The index found in the
        /// padded value is the start of the phrase in the unpadded value. For example, "un cerchio"
        /// in "crea un cerchio" returns 5.
        /// </summary>
        private static int FindPhraseIndex(string value, string phrase)
        {
            string paddedValue = " " + value + " ";
            string paddedPhrase = " " + phrase + " ";
            int index = paddedValue.IndexOf(paddedPhrase, StringComparison.Ordinal);
            return index >= 0 ? index : -1;
        }

        /// <summary>
        /// True when any of the phrases stands in the value as whole words (see ContainsPhrase);
        /// spaces around a phrase are ignored.
        /// </summary>
        private static bool ContainsAny(string value, params string[] phrases)
        {
            // Trim lets callers pass phrases with surrounding spaces; an empty phrase never
            // matches.
            return phrases.Any(phrase => ContainsPhrase(value, phrase.Trim()));
        }

        /// <summary>
        /// Whole-word test: the phrase must stand between spaces or the ends of the value.
        /// </summary>
        private static bool ContainsPhrase(string value, string phrase)
        {
            return phrase.Length > 0 && FindPhraseIndex(value, phrase) >= 0;
        }

        /// <summary>
        /// Lower case without accents; every character that is not a letter or a digit becomes a
        /// space and spaces collapse. For example "Velocità 12,5 mm/s" gives "velocita 12 5 mm s".
        /// </summary>
        private static string Normalize(string? value)
        {
            // FormD splits accented letters into a base letter plus combining marks, and the loop
            // below drops those marks.
            string decomposed = (value ?? string.Empty).ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder(decomposed.Length);
            foreach (char character in decomposed)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }

                builder.Append(char.IsLetterOrDigit(character) ? character : ' ');
            }

            // Splitting on spaces and rejoining collapses runs of spaces and removes leading and
            // trailing ones.
            return string.Join(' ', builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Drops a leading wake phrase such as "ok mitania" or "ehi mitania" from normalized text.
        /// </summary>
        private static string RemoveWakeWords(string normalized)
        {
            // Matches only at the start of the text. Both "ok mitania" and a bare "mitania" are
            // removed, and "mitania" must be a whole word.
            return Regex.Replace(normalized, @"^(?:(?:ok|okay|ehi|hey)\s+)?mitania(?:\s+|$)", string.Empty, RegexOptions.CultureInvariant).Trim();
        }

        /// <summary>
        /// Drops articles and articulated prepositions from normalized text, so "avvia il taglio
        /// normale" and "avvia taglio normale" compare equal.
        /// </summary>
        private static string RemoveAliasFillers(string normalized)
        {
            return string.Join(' ', normalized
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(token => token is not ("il" or "lo" or "la" or "i" or "gli" or "le" or "l" or "un" or "uno" or "una"
                    or "di" or "del" or "dello" or "della" or "dei" or "degli" or "delle"
                    or "al" or "allo" or "alla" or "ai" or "agli" or "alle")));
        }

        /// <summary>
        /// Unlisted labels are returned unchanged.
        /// </summary>
        private static string PluralizeShapeLabel(string label)
        {
            return label switch
            {
                "rettangolo" => "rettangoli",
                "quadrato" => "quadrati",
                "cerchio" => "cerchi",
                "ellisse" => "ellissi",
                "triangolo" => "triangoli",
                "pentagono" => "pentagoni",
                "esagono" => "esagoni",
                "ottagono" => "ottagoni",
                "decagono" => "decagoni",
                "stella" => "stelle",
                "doppia stella" => "doppie stelle",
                "linea" => "linee",
                _ => label
            };
        }

        /// <summary>
        /// Handles laser head jogs. Any mention of the canvas, the view, objects, the selection,
        /// text or an object type returns null, so the selection and view interpreters handle those
        /// phrases instead.
        /// </summary>
        private static LiveCanvasVoiceInterpretation? TryInterpretJogRequest(
            string original,
            string normalized,
            LiveCanvasWorkspaceControlState workspace)
        {
            bool looksLikeJog = ContainsAny(normalized, "muovi", "sposta", "vai", "jog");
            if (!looksLikeJog)
            {
                return null;
            }

            if (ContainsAny(normalized, "tela", "vista", "oggetto", "oggetti", "selezione", "forma", "forme", "testo")
                || FindVoiceObjectTypeMention(normalized).HasValue)
            {
                return null;
            }

            // Unlike TryReadDirection, the bare words "alto" and "basso" are not accepted here.
            // "muovi in alto" jogs up, but "muovi alto" returns null.
            string? direction;
            string label;
            if (ContainsPhrase(normalized, "a destra") || ContainsPhrase(normalized, "destra"))
            {
                direction = "right"; label = "a destra";
            }
            else if (ContainsPhrase(normalized, "a sinistra") || ContainsPhrase(normalized, "sinistra"))
            {
                direction = "left"; label = "a sinistra";
            }
            else if (ContainsPhrase(normalized, "in alto") || ContainsPhrase(normalized, "verso l alto") || ContainsPhrase(normalized, "su"))
            {
                direction = "up"; label = "verso l'alto";
            }
            else if (ContainsPhrase(normalized, "in basso") || ContainsPhrase(normalized, "verso il basso") || ContainsPhrase(normalized, "giu"))
            {
                direction = "down"; label = "verso il basso";
            }
            else
            {
                return null;
            }

            // The workspace jog step is the default distance, and any spoken number replaces it.
            // That number is the first one in the raw transcript, so "muovi a destra 2,5" gives
            // 2.5.
            double distance = workspace.Laser.JogStep;
            Match match = Regex.Match(original, @"(?<!\d)(\d+(?:[\.,]\d+)?)(?!\d)", RegexOptions.CultureInvariant);
            if (match.Success && double.TryParse(match.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedDistance))
            {
                distance = parsedDistance;
            }

            // The range check runs after the default is chosen, so a configured jog step outside
            // 0.1 to 1000 mm is also reported.
            if (!double.IsFinite(distance) || distance < 0.1d || distance > 1000d)
            {
                return Unknown(original, normalized, "La distanza di movimento deve essere compresa tra 0,1 e 1000 millimetri.", null!);
            }

            // Jogs move the machine, so the result always asks for a hold-to-confirm instead of
            // executing at once.
            return new LiveCanvasVoiceInterpretation
            {
                Recognized = true,
                Transcript = original,
                NormalizedText = normalized,
                Message = $"Movimento {label} di {distance:0.###} mm riconosciuto. Tieni premuto per confermare.",
                Action = LiveCanvasVoiceActionKind.ConfirmCommand,
                CommandId = "remote.voice.jog",
                CommandValue = direction + "|" + distance.ToString("0.###", CultureInfo.InvariantCulture),
                CommandLabel = $"Muovi {label} di {distance:0.###} mm",
                RequiresHold = true
            };
        }

        /// <summary>
        /// "seleziona layer taglio" activates that layer (remote.layer.select). Adding "oggetti",
        /// "elementi", "forme", "tutto" or "tutti" instead selects the objects on the layer.
        /// </summary>
        private static LiveCanvasVoiceInterpretation? TryInterpretLayerSelection(
            string original,
            string normalized,
            LiveCanvasWorkspaceControlState workspace)
        {
            bool wantsObjects = ContainsAny(normalized, "oggetti", "elementi", "forme", "tutto", "tutti");
            if (!normalized.Contains("layer", StringComparison.Ordinal)
                || !normalized.Contains("selez", StringComparison.Ordinal))
            {
                return null;
            }

            // Layer names are matched here as plain substrings, unlike the whole-word test in
            // FindMentionedLayer. The longest name found still wins.
            LiveCanvasLayerControlState? layer = workspace.Layers
                .Select(candidate => new { Layer = candidate, Name = Normalize(candidate.Name) })
                .Where(candidate => candidate.Name.Length > 0 && normalized.Contains(candidate.Name, StringComparison.Ordinal))
                .OrderByDescending(candidate => candidate.Name.Length)
                .Select(candidate => candidate.Layer)
                .FirstOrDefault();

            if (layer is null)
            {
                return Unknown(
                    original,
                    normalized,
                    "Non trovo il layer pronunciato. Usa il nome esatto mostrato nel Remote.");
            }

            return wantsObjects
                ? Execute(original, normalized, "remote.voice.select-layer", layer.Id, "Seleziona oggetti del layer " + layer.Name)
                : Execute(original, normalized, "remote.layer.select", layer.Id, "Attiva layer " + layer.Name);
        }

        /// <summary>
        /// Needs only "selez" and an object type. Because it has no layer check, type-plus-layer
        /// phrases must be handled by TryInterpretTypeAndLayerSelection before reaching here.
        /// </summary>
        private static LiveCanvasVoiceInterpretation? TryInterpretTypeSelection(
            string original,
            string normalized)
        {
            if (!normalized.Contains("selez", StringComparison.Ordinal))
            {
                return null;
            }

            (string TypeId, string TypeLabel, bool Plural)? mention = FindVoiceObjectTypeMention(normalized);
            return mention is not null
                ? Execute(original, normalized, "remote.voice.select-type", mention.Value.TypeId, "Seleziona " + mention.Value.TypeLabel)
                : null;
        }

        /// <summary>
        /// Each alias is tried twice: as written, and with articles and articulated prepositions
        /// removed from both sides. The longest match across all aliases picks the command id. If
        /// that id is not in the current commands list the result is null, even when a shorter
        /// alias would have found a listed command.
        /// </summary>
        private static LiveCanvasRemoteCommandState? FindAliasCommand(
            string normalized,
            IReadOnlyList<LiveCanvasRemoteCommandState> commands)
        {
            string normalizedWithoutFillers = RemoveAliasFillers(normalized);
            (string CommandId, int Length)? best = null;

            foreach ((string commandId, string[] aliases) in CommandAliases)
            {
                foreach (string rawAlias in aliases)
                {
                    string alias = Normalize(rawAlias);
                    string aliasWithoutFillers = RemoveAliasFillers(alias);
                    if (!ContainsPhrase(normalized, alias)
                        && !ContainsPhrase(normalizedWithoutFillers, aliasWithoutFillers))
                    {
                        continue;
                    }

                    // Uses the longer of the two forms, so an alias keeps its full length when
                    // only the form without fillers matched.
                    int length = Math.Max(alias.Length, aliasWithoutFillers.Length);
                    if (best is null || length > best.Value.Length)
                    {
                        best = (commandId, length);
                    }
                }
            }

            return best is null
                ? null
                : commands.FirstOrDefault(command => string.Equals(command.Id, best.Value.CommandId, StringComparison.Ordinal));
        }

        /// <summary>
        /// A disabled command is still reported as recognized, with Action None, so the user is
        /// told why nothing happens.
        /// </summary>
        private static LiveCanvasVoiceInterpretation FromCatalogCommand(
            string original,
            string normalized,
            LiveCanvasRemoteCommandState command)
        {
            if (!command.Enabled)
            {
                return new LiveCanvasVoiceInterpretation
                {
                    Recognized = true,
                    Transcript = original,
                    NormalizedText = normalized,
                    Message = command.Label + " è stato riconosciuto, ma non è disponibile nello stato corrente.",
                    Action = LiveCanvasVoiceActionKind.None,
                    CommandId = command.Id,
                    CommandLabel = command.Label
                };
            }

            // Hold-to-confirm is forced for commands flagged RequiresHold or Danger and for every
            // id beginning "laser.jog.".
            bool requiresHold = command.RequiresHold
                || command.Danger
                || command.Id.StartsWith("laser.jog.", StringComparison.Ordinal);
            return new LiveCanvasVoiceInterpretation
            {
                Recognized = true,
                Transcript = original,
                NormalizedText = normalized,
                Message = requiresHold
                    ? command.Label + " riconosciuto. Tieni premuto per confermare."
                    : command.Label + " riconosciuto.",
                Action = requiresHold ? LiveCanvasVoiceActionKind.ConfirmCommand : LiveCanvasVoiceActionKind.ExecuteCommand,
                CommandId = command.Id,
                CommandLabel = command.Label,
                RequiresHold = requiresHold
            };
        }

        /// <summary>
        /// Builds a recognized result that runs at once, with no hold. The label also serves as the
        /// spoken confirmation.
        /// </summary>
        private static LiveCanvasVoiceInterpretation Execute(
            string original,
            string normalized,
            string commandId,
            string commandValue,
            string label)
        {
            return new LiveCanvasVoiceInterpretation
            {
                Recognized = true,
                Transcript = original,
                NormalizedText = normalized,
                Message = label + " riconosciuto.",
                Action = LiveCanvasVoiceActionKind.ExecuteCommand,
                CommandId = commandId,
                CommandValue = commandValue,
                CommandLabel = label
            };
        }

        /// <summary>
        /// Builds an unrecognized result with no action. Missing alternatives become an empty
        /// array, never null.
        /// </summary>
        private static LiveCanvasVoiceInterpretation Unknown(
            string original,
            string normalized,
            string message,
            IReadOnlyList<string>? alternatives = null)
        {
            return new LiveCanvasVoiceInterpretation
            {
                Recognized = false,
                Transcript = original,
                NormalizedText = normalized,
                Message = message,
                Action = LiveCanvasVoiceActionKind.None,
                Alternatives = alternatives ?? Array.Empty<string>()
            };
        }

        /// <summary>
        /// The single words "stop", "ferma", "arresta" and "emergenza" count only when they are the
        /// whole text. The longer forms may appear anywhere in the text as whole words.
        /// </summary>
        private static bool IsStopRequest(string normalized)
        {
            return normalized is "stop" or "ferma" or "arresta" or "emergenza"
                   || ContainsAny(normalized,
                       "stop lavorazione",
                       "stop laser",
                       "ferma lavorazione",
                       "ferma il lavoro",
                       "ferma laser",
                       "arresta lavorazione",
                       "interrompi lavorazione",
                       "blocca lavorazione",
                       "emergenza laser");
        }

        /// <summary>
        /// A start verb and a job term must both appear. "avvia la lavorazione" qualifies; "avvia"
        /// alone does not.
        /// </summary>
        private static bool IsStartJobRequest(string normalized)
        {
            bool hasStartVerb = ContainsAny(normalized, "avvia", "inizia", "fai partire", "parti con", "lancia");
            bool hasJobTerm = ContainsAny(normalized, "lavorazione", "il lavoro", "job laser", "taglio laser", "incisione laser");
            return hasStartVerb && hasJobTerm;
        }

        private static bool IsSelectAllRequest(string normalized)
        {
            return ContainsAny(normalized,
                "seleziona tutto",
                "seleziona tutti",
                "seleziona ogni oggetto",
                "seleziona tutti gli oggetti");
        }

        /// <summary>
        /// Whole-word matching keeps these apart from IsSelectAllRequest: "deseleziona tutto" does
        /// not contain "seleziona tutto" as whole words.
        /// </summary>
        private static bool IsDeselectRequest(string normalized)
        {
            return ContainsAny(normalized,
                "deseleziona",
                "togli selezione",
                "annulla selezione",
                "nessuna selezione");
        }
    }
}
