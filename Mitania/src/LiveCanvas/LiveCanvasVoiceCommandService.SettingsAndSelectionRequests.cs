/*
 * Turns a spoken command, mostly in Italian with a few English phrases, into an interpretation for
 * layer fill, laser frame and jog settings, feature toggles, transform anchors, selection
 * position, name and stroke, exact zoom, or a catalog command. Each interpreter first checks key
 * phrases in the normalized text and reads numbers with regexes from the original text, where
 * decimal commas and points survive. It then checks the number's range and returns one of three
 * things: Execute or Confirm with a command id and a string payload, Unknown with an Italian hint,
 * or null when the utterance is not its kind of request. The smaller readers return null when
 * nothing matches, so callers can fall through to other interpreters. The methods are static and
 * keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace Mitania.LiveCanvas;

internal sealed partial class LiveCanvasVoiceCommandService
{
    /// <summary>
    /// Returns null unless the utterance mentions a fill setting at all. Returns Unknown when the
    /// utterance names fill but carries no usable value, or when the spacing is out of range.
    /// Otherwise it sends every setting that was recognized in one JSON payload for the layer's id.
    /// </summary>
    private static LiveCanvasVoiceInterpretation TryInterpretLayerFillSettings(
        string original,
        string normalized,
        LiveCanvasLayerControlState layer)
    {
        if (!ContainsAny(normalized,
                "spaziatura riempimento",
                "distanza linee riempimento",
                "passo riempimento",
                "angolo riempimento",
                "tratteggio incrociato",
                "cross hatch",
                "riempimento intelligente",
                "percorso intelligente",
                "smart fill"))
            return null;

        // Each setting is nullable so that "not spoken" stays distinct from a spoken zero or
        // false; only spoken settings get a value.
        double? spacing = null;
        // Matched on the original text so the decimal separator is kept; for example "spaziatura
        // riempimento di 0,3" captures "0,3". The pattern has no minus sign, so a negative spacing
        // is never captured.
        var spacingMatch = Regex.Match(
            original,
            @"(?:spaziatura|distanza\s+linee|passo)\s+(?:del\s+)?riempimento\s*(?:di|a)?\s*(\d+(?:[\.,]\d+)?)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (spacingMatch.Success && TryParseVoiceNumber(spacingMatch.Groups[1].Value, out var fillSpacing))
            spacing = fillSpacing;

        double? angle = null;
        // Unlike spacing, the angle pattern accepts a leading minus, and the angle gets no range
        // check below.
        var angleMatch = Regex.Match(
            original,
            @"angolo\s+(?:del\s+)?riempimento\s*(?:di|a)?\s*(-?\d+(?:[\.,]\d+)?)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (angleMatch.Success && TryParseVoiceNumber(angleMatch.Groups[1].Value, out var fillAngle))
            angle = fillAngle;

        bool? crossHatch = null;
        // The enabling phrases are tested before the disabling ones, so when both kinds appear the
        // first branch decides.
        if (ContainsAny(normalized,
                "attiva tratteggio incrociato",
                "tratteggio incrociato attivo",
                "cross hatch on",
                "abilita cross hatch"))
        {
            crossHatch = true;
        }
        else if (ContainsAny(normalized,
                     "disattiva tratteggio incrociato",
                     "senza tratteggio incrociato",
                     "cross hatch off"))
        {
            crossHatch = false;
        }

        bool? smartFill = null;
        if (ContainsAny(normalized,
                "attiva riempimento intelligente",
                "riempimento intelligente attivo",
                "percorso intelligente attivo",
                "smart fill on"))
        {
            smartFill = true;
        }
        else if (ContainsAny(normalized,
                     "disattiva riempimento intelligente",
                     "riempimento intelligente disattivo",
                     "percorso intelligente disattivo",
                     "smart fill off"))
        {
            smartFill = false;
        }

        // Only spacing is range-checked: 0.05 to 5 is accepted, while 0.04 or 6 turns the whole
        // request into Unknown, even if an angle or toggle was also spoken.
        if (spacing.HasValue && (spacing.Value < 0.05 || spacing.Value > 5.0))
            return Unknown(original, normalized,
                "La spaziatura riempimento deve essere compresa tra 0,05 e 5 millimetri.");

        // The gate phrases can match without any readable value, for example "smart fill" on its
        // own, so this asks the user to name what to change.
        if (!spacing.HasValue && !angle.HasValue && !crossHatch.HasValue && !smartFill.HasValue)
        {
            return Unknown(original, normalized,
                "Specifica spaziatura, angolo, tratteggio incrociato oppure riempimento intelligente.");
        }

        // Settings that were not spoken go out as JSON null, which the default serializer writes
        // rather than omitting. The property names are taken as written, so SmartTraversal carries
        // the smart fill choice.
        var arguments = JsonSerializer.Serialize(new
        {
            Id = layer.Id,
            Spacing = spacing,
            Angle = angle,
            CrossHatch = crossHatch,
            SmartTraversal = smartFill
        });

        return Execute(original, normalized,
            "remote.layer.fill-settings",
            arguments,
            "Aggiorna riempimento layer " + layer.Name);
    }

    /// <summary>
    /// Returns a colour as an "#AARRGGBB" string, or null when none is recognized. An explicit hex
    /// code in the original text wins over a colour name in the normalized text.
    /// </summary>
    private static string ReadVoiceColor(string original, string normalized)
    {
        // A six-digit code is tried first, but the trailing \b makes it fail inside an eight-digit
        // run, so the regex backtracks and takes all eight digits.
        var hexMatch = Regex.Match(
            original,
            @"#?(?<hex>[0-9a-fA-F]{6}|[0-9a-fA-F]{8})\b",
            RegexOptions.CultureInvariant);
        if (hexMatch.Success)
        {
            var hex = hexMatch.Groups["hex"].Value.ToUpperInvariant();
            // A six-digit code gets full opacity in front: "00b050" becomes "#FF00B050". An
            // eight-digit code is taken as already holding alpha and only gets the "#".
            return hex.Length == 6 ? "#FF" + hex : "#" + hex;
        }

        // The names are checked in array order with whole-phrase matching, so the first name
        // present decides. The values are the fixed ARGB strings returned for each name.
        var colors = new[]
        {
            ("rosso", "#FFFF0000"),
            ("verde", "#FF00B050"),
            ("blu", "#FF0078D7"),
            ("azzurro", "#FF00B7FF"),
            ("ciano", "#FF00FFFF"),
            ("giallo", "#FFFFFF00"),
            ("arancione", "#FFFF8C00"),
            ("viola", "#FF8B5CF6"),
            ("magenta", "#FFFF00FF"),
            ("rosa", "#FFFF69B4"),
            ("marrone", "#FF8B4513"),
            ("nero", "#FF000000"),
            ("bianco", "#FFFFFFFF"),
            ("grigio", "#FF808080")
        };

        foreach (var (name, value) in colors)
        {
            if (ContainsPhrase(normalized, name))
                return value;
        }

        return null;
    }

    /// <summary>
    /// Maps the utterance to a layer operation id: "fill", "engrave", "guide" or "cut". The groups
    /// are tested in that order, so an utterance that names two operations gets the earlier one.
    /// Returns null when none is named.
    /// </summary>
    private static string ReadVoiceLayerOperation(string normalized)
    {
        if (ContainsAny(normalized,
                "operazione riempimento",
                "modalita riempimento",
                "imposta riempimento",
                "come riempimento",
                "su riempimento",
                "tipo riempimento"))
        {
            return "fill";
        }

        if (ContainsAny(normalized,
                "operazione incisione",
                "modalita incisione",
                "imposta incisione",
                "come incisione",
                "su incisione",
                "tipo incisione"))
        {
            return "engrave";
        }

        if (ContainsAny(normalized,
                "operazione guida",
                "segno guida",
                "modalita guida",
                "come guida",
                "su guida",
                "tipo guida"))
        {
            return "guide";
        }

        if (ContainsAny(normalized,
                "operazione taglio",
                "modalita taglio",
                "imposta taglio",
                "come taglio",
                "su taglio",
                "tipo taglio"))
        {
            return "cut";
        }

        return null;
    }

    /// <summary>
    /// Converts a spoken jog speed only when the user named a unit explicitly and it differs from
    /// the workspace unit. A unit counts as per-second when its normalized text contains "s" and
    /// not "min".
    /// </summary>
    private static double ConvertExplicitVoiceSpeedToCurrentUnit(
        string original,
        double value,
        string currentUnit)
    {
        // The utterance is normalized again here because the caller passes only the original text.
        var normalizedOriginal = Normalize(original);
        var explicitMillimetersPerSecond =
            ContainsAny(normalizedOriginal,
                "millimetri al secondo", "millimetro al secondo", "mm s", "mm secondo");
        var explicitMillimetersPerMinute =
            ContainsAny(normalizedOriginal,
                "millimetri al minuto", "millimetro al minuto", "mm min", "mm minuto");
        var currentUnitIsSecond =
            Normalize(currentUnit).Contains("s", StringComparison.Ordinal) &&
            !Normalize(currentUnit).Contains("min", StringComparison.Ordinal);

        // Per-second speech with a per-minute workspace: 20 mm/s becomes 1200. If both unit kinds
        // are spoken, this branch is tested first.
        if (explicitMillimetersPerSecond && !currentUnitIsSecond)
            return value * 60.0;
        // Per-minute speech with a per-second workspace: 1200 mm/min becomes 20. With no explicit
        // unit the spoken value is assumed to be in the workspace unit already.
        if (explicitMillimetersPerMinute && currentUnitIsSecond)
            return value / 60.0;
        return value;
    }

    /// <summary>
    /// Tries each laser setting in a fixed order and returns on the first match. The order is:
    /// frame guide on or off, frame power, jog step, jog speed, start mode, then anchor. Returns
    /// null when none applies.
    /// </summary>
    private static LiveCanvasVoiceInterpretation TryInterpretLaserSettingsRequest(
        string original,
        string normalized,
        LiveCanvasWorkspaceControlState workspace)
    {
        // Switching the frame guide on goes through Confirm, so the user must approve it.
        // Switching it off is executed at once.
        if (ContainsAny(normalized, "accendi laser frame", "attiva laser frame", "accendi guida laser"))
            return Confirm(original, normalized, "remote.laser.frame-guide", "true",
                "Accendi Laser frame");
        if (ContainsAny(normalized, "spegni laser frame", "disattiva laser frame", "spegni guida laser"))
            return Execute(original, normalized, "remote.laser.frame-guide", "false",
                "Spegni Laser frame");

        var power = Regex.Match(
            original,
            @"potenza\s+(?:laser\s+)?frame\s*(?:di|a|al)?\s*(\d+(?:[\.,]\d+)?)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Numbers go out in invariant "0.###" form, at most three decimals with no trailing zeros,
        // so 12.5 gives "12.5" and 40 gives "40". No range is checked here for power or jog step.
        if (power.Success && TryParseVoiceNumber(power.Groups[1].Value, out var framePower))
            return Execute(original, normalized, "remote.laser.frame-power",
                framePower.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                $"Potenza Laser frame {framePower:0.###}%");

        var step = Regex.Match(
            original,
            @"(?:passo|distanza)\s+(?:jog|movimento)\s*(?:di|a)?\s*(\d+(?:[\.,]\d+)?)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (step.Success && TryParseVoiceNumber(step.Groups[1].Value, out var jogStep))
            return Execute(original, normalized, "remote.laser.jog-step",
                jogStep.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                $"Passo jog {jogStep:0.###} mm");

        var speed = Regex.Match(
            original,
            @"velocit[aà]\s+jog\s*(?:di|a)?\s*(\d+(?:[\.,]\d+)?)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (speed.Success && TryParseVoiceNumber(speed.Groups[1].Value, out var jogSpeed))
        {
            // The speed is converted before it is formatted, so both the payload and the label are
            // in the workspace unit.
            jogSpeed = ConvertExplicitVoiceSpeedToCurrentUnit(
                original,
                jogSpeed,
                workspace.SpeedUnit);
            return Execute(original, normalized, "remote.laser.jog-speed",
                jogSpeed.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                $"Velocità jog {jogSpeed:0.###} {workspace.SpeedUnit}");
        }

        if (ContainsAny(normalized, "coordinate assolute", "origine assoluta"))
            return Execute(original, normalized, "remote.laser.start-mode", "AbsoluteCoordinates",
                "Partenza a coordinate assolute");
        if (ContainsAny(normalized, "posizione corrente", "parti da qui", "inizia da qui"))
            return Execute(original, normalized, "remote.laser.start-mode", "CurrentPosition",
                "Partenza dalla posizione corrente");
        if (ContainsAny(normalized, "usa origine utente", "partenza origine utente",
                "modalita origine utente"))
        {
            return Execute(original, normalized, "remote.laser.start-mode", "UserOrigin",
                "Partenza dall'origine utente");
        }

        // The anchor is tried last, because its gate words "partenza da" could also appear in
        // utterances meant for the earlier checks.
        var anchor = ReadVoiceLaserAnchor(normalized);
        if (anchor != null)
            return Execute(original, normalized, "remote.laser.anchor", anchor,
                "Punto iniziale " + VoiceAnchorLabel(anchor));

        return null;
    }

    /// <summary>
    /// Returns a PascalCase anchor id, or null unless a start-point phrase is present. Compound
    /// positions are checked before the bare word "centro", so "punto iniziale alto centro" gives
    /// TopCenter rather than Center.
    /// </summary>
    private static string ReadVoiceLaserAnchor(string normalized)
    {
        if (!ContainsAny(normalized, "punto iniziale", "ancoraggio", "partenza da", "origine lavoro"))
            return null;

        if (ContainsAny(normalized, "alto sinistra", "in alto a sinistra")) return "TopLeft";
        if (ContainsAny(normalized, "alto centro", "centro alto")) return "TopCenter";
        if (ContainsAny(normalized, "alto destra", "in alto a destra")) return "TopRight";
        if (ContainsAny(normalized, "centro sinistra", "meta sinistra")) return "MiddleLeft";
        if (ContainsAny(normalized, "centro destra", "meta destra")) return "MiddleRight";
        if (ContainsAny(normalized, "basso sinistra", "in basso a sinistra")) return "BottomLeft";
        if (ContainsAny(normalized, "basso centro", "centro basso")) return "BottomCenter";
        if (ContainsAny(normalized, "basso destra", "in basso a destra")) return "BottomRight";
        if (ContainsPhrase(normalized, "centro")) return "Center";
        return null;
    }

    /// <summary>
    /// Gives the Italian label used in confirmation text; an unknown id is returned unchanged.
    /// </summary>
    private static string VoiceAnchorLabel(string anchor)
    {
        return anchor switch
        {
            "TopLeft" => "alto sinistra",
            "TopCenter" => "alto centro",
            "TopRight" => "alto destra",
            "MiddleLeft" => "centro sinistra",
            "Center" => "centro",
            "MiddleRight" => "centro destra",
            "BottomLeft" => "basso sinistra",
            "BottomCenter" => "basso centro",
            "BottomRight" => "basso destra",
            _ => anchor
        };
    }

    /// <summary>
    /// Handles on/off requests for the features below. Each payload is "key|true" or "key|false",
    /// lowercased from bool.ToString(). When a feature is named but no direction word is found, the
    /// method moves on to the next feature instead of returning, and it returns null when no
    /// feature resolves.
    /// </summary>
    private static LiveCanvasVoiceInterpretation TryInterpretDesiredToggleRequest(
        string original, string normalized)
    {
        bool? desired;

        if (ContainsPhrase(normalized, "snap"))
        {
            desired = ReadDesiredState(normalized, new[] { "attiva", "abilita", "accendi" },
                new[] { "disattiva", "disabilita", "spegni" });
            if (desired.HasValue)
                return Execute(original, normalized, "remote.voice.set-toggle",
                    "snap|" + desired.Value.ToString().ToLowerInvariant(),
                    desired.Value ? "Attiva Snap CAD" : "Disattiva Snap CAD");
        }

        if (ContainsAny(normalized, "modalita costruzione", "attiva costruzione",
            "disattiva costruzione", "costruzione on", "costruzione off"))
        {
            desired = ReadDesiredState(normalized,
                new[] { "attiva", "abilita", "accendi", "on" },
                new[] { "disattiva", "disabilita", "spegni", "off" });
            if (desired.HasValue)
                return Execute(original, normalized, "remote.voice.set-toggle",
                    "construction|" + desired.Value.ToString().ToLowerInvariant(),
                    desired.Value ? "Attiva modalità costruzione" : "Disattiva modalità costruzione");
        }

        if (ContainsAny(normalized, "overlay camera", "overlay fotocamera", "mostra camera",
            "nascondi camera"))
        {
            desired = ReadDesiredState(normalized, new[] { "attiva", "mostra", "apri", "accendi" },
                new[] { "disattiva", "nascondi", "chiudi", "spegni" });
            if (desired.HasValue)
                return Execute(original, normalized, "remote.voice.set-toggle",
                    "camera-overlay|" + desired.Value.ToString().ToLowerInvariant(),
                    desired.Value ? "Mostra overlay camera" : "Nascondi overlay camera");
        }

        if (ContainsAny(normalized, "punta e vai", "point move"))
        {
            desired = ReadDesiredState(normalized, new[] { "attiva", "abilita", "accendi" },
                new[] { "disattiva", "disabilita", "spegni" });
            if (desired.HasValue)
                return Execute(original, normalized, "remote.voice.set-toggle",
                    "point-move|" + desired.Value.ToString().ToLowerInvariant(),
                    desired.Value ? "Attiva Punta e vai" : "Disattiva Punta e vai");
        }

        if (ContainsAny(normalized, "etichette quote", "etichette misure"))
        {
            desired = ReadDesiredState(normalized, new[] { "attiva", "mostra", "abilita" },
                new[] { "disattiva", "nascondi", "disabilita" });
            if (desired.HasValue)
                return Execute(original, normalized, "remote.voice.set-toggle",
                    "measure-labels|" + desired.Value.ToString().ToLowerInvariant(),
                    desired.Value ? "Mostra etichette quote" : "Nascondi etichette quote");
        }

        if (ContainsAny(normalized, "pannello laterale", "barra laterale"))
        {
            desired = ReadDesiredState(normalized, new[] { "apri", "mostra", "espandi" },
                new[] { "chiudi", "nascondi", "comprimi" });
            if (desired.HasValue)
                return Execute(original, normalized, "remote.voice.set-toggle",
                    "sidebar|" + desired.Value.ToString().ToLowerInvariant(),
                    desired.Value ? "Apri pannello laterale" : "Chiudi pannello laterale");
        }

        // Here "mantieni" and "blocca" mean on, and "sblocca" or "libera" mean off.
        if (ContainsAny(normalized,
                "proporzioni selezione", "proporzioni oggetto",
                "mantieni proporzioni", "blocca proporzioni", "sblocca proporzioni"))
        {
            desired = ReadDesiredState(normalized,
                new[] { "blocca", "mantieni", "attiva" }, new[] { "sblocca", "libera", "disattiva" });
            if (desired.HasValue)
                return Execute(original, normalized, "remote.voice.set-toggle",
                    "aspect-lock|" + desired.Value.ToString().ToLowerInvariant(),
                    desired.Value ? "Blocca proporzioni selezione" : "Sblocca proporzioni selezione");
        }

        return null;
    }

    /// <summary>
    /// Negative words are checked first, so an utterance that holds both a positive and a negative
    /// word resolves to false. Each word is normalized first so it has the same form as the
    /// utterance. Returns null when neither list matches.
    /// </summary>
    private static bool? ReadDesiredState(string normalized, string[] positiveWords, string[] negativeWords)
    {
        if (negativeWords.Any(word => ContainsPhrase(normalized, Normalize(word))))
            return false;
        if (positiveWords.Any(word => ContainsPhrase(normalized, Normalize(word))))
            return true;
        return null;
    }

    /// <summary>
    /// Needs a transform phrase and no machining-origin phrase, so that work-start anchors are left
    /// to the laser reader. Once the gate passes it returns either an anchor or Unknown with a
    /// hint, never null.
    /// </summary>
    private static LiveCanvasVoiceInterpretation TryInterpretTransformAnchorRequest(
        string original,
        string normalized)
    {
        if (!ContainsAny(normalized,
                "ancoraggio trasformazione", "punto trasformazione", "punto di trasformazione",
                "ancoraggio ridimensionamento", "ridimensiona da", "trasforma da", "ruota da") ||
            ContainsAny(normalized,
                "ancoraggio lavorazione", "partenza lavorazione", "origine macchina"))
        {
            return null;
        }

        // These ids are kebab-case, unlike the PascalCase laser anchors. The label holds the
        // Italian wording used in the confirmation text.
        string anchor = null;
        var label = string.Empty;
        if (ContainsAny(normalized, "alto sinistra", "in alto a sinistra"))
        {
            anchor = "top-left";
            label = "alto sinistra";
        }
        else if (ContainsAny(normalized, "alto centro", "in alto al centro", "centro alto"))
        {
            anchor = "top-center";
            label = "alto centro";
        }
        else if (ContainsAny(normalized, "alto destra", "in alto a destra"))
        {
            anchor = "top-right";
            label = "alto destra";
        }
        else if (ContainsAny(normalized, "centro sinistra", "a sinistra al centro"))
        {
            anchor = "middle-left";
            label = "centro sinistra";
        }
        else if (ContainsAny(normalized, "centro destra", "a destra al centro"))
        {
            anchor = "middle-right";
            label = "centro destra";
        }
        else if (ContainsAny(normalized, "basso sinistra", "in basso a sinistra"))
        {
            anchor = "bottom-left";
            label = "basso sinistra";
        }
        else if (ContainsAny(normalized, "basso centro", "in basso al centro", "centro basso"))
        {
            anchor = "bottom-center";
            label = "basso centro";
        }
        else if (ContainsAny(normalized, "basso destra", "in basso a destra"))
        {
            anchor = "bottom-right";
            label = "basso destra";
        }
        else if (ContainsPhrase(normalized, "centro"))
        {
            anchor = "center";
            label = "centro";
        }

        if (anchor is not null)
        {
            return Execute(original, normalized, "remote.voice.transform-anchor",
                anchor,
                "Ancoraggio trasformazioni " + label);
        }

        return Unknown(original, normalized,
            "Specifica l'ancoraggio: alto sinistra, centro, basso destra e così via.");
    }

    /// <summary>
    /// Needs three things: a selection word, a placement verb or noun, and both an explicit X and
    /// an explicit Y. Without all three it returns null, so "sposta selezione x 10" alone does
    /// nothing here.
    /// </summary>
    private static LiveCanvasVoiceInterpretation TryInterpretSelectionPositionRequest(
        string original,
        string normalized)
    {
        var hasSelectionTarget = ContainsAny(normalized,
            "selezione", "oggetto selezionato", "oggetti selezionati", "forma selezionata");
        var hasPositionIntent = ContainsAny(normalized,
            "posizione", "coordinate", "porta", "metti", "sposta");
        if (!hasSelectionTarget || !hasPositionIntent || !TryReadExplicitXY(original, out var x, out var y))
            return null;

        // Coordinates are in millimetres and limited to ±100000. The finiteness check comes first
        // so that non-numeric values never reach the magnitude test.
        if (!double.IsFinite(x) || !double.IsFinite(y) ||
            Math.Abs(x) > 100000 || Math.Abs(y) > 100000)
        {
            return Unknown(original, normalized,
                "Le coordinate devono essere comprese tra -100000 e 100000 millimetri.");
        }

        // The payload is "x|y" in invariant format; for example X 12,5 and Y -3 give "12.5|-3".
        return Execute(original, normalized,
            "remote.voice.position-selection",
            x.ToString("0.###", CultureInfo.InvariantCulture) + "|" +
            y.ToString("0.###", CultureInfo.InvariantCulture),
            $"Posiziona selezione a X {x:0.###}, Y {y:0.###}");
    }

    /// <summary>
    /// Each axis letter must start the text or follow whitespace, so the "x" in "max 5" is not read
    /// as a coordinate. The words "uguale", "a" or "di" may come between the letter and the number.
    /// Both axes must parse; the out values stay 0 otherwise.
    /// </summary>
    private static bool TryReadExplicitXY(string original, out double x, out double y)
    {
        x = y = default;
        var xMatch = Regex.Match(original,
            @"(?:^|\s)x\s*(?:uguale|a|di)?\s*(-?\d+(?:[\.,]\d+)?)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var yMatch = Regex.Match(original,
            @"(?:^|\s)y\s*(?:uguale|a|di)?\s*(-?\d+(?:[\.,]\d+)?)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return xMatch.Success && yMatch.Success &&
               TryParseVoiceNumber(xMatch.Groups[1].Value, out x) &&
               TryParseVoiceNumber(yMatch.Groups[1].Value, out y);
    }

    private static LiveCanvasVoiceInterpretation TryInterpretSelectionRenameRequest(
        string original,
        string normalized)
    {
        if (!ContainsAny(normalized,
                "rinomina selezione", "rinomina oggetto", "chiama la selezione", "nome oggetto"))
        {
            return null;
        }

        // The name is everything after the selection word and an optional "in", "come" or "a", up
        // to the end of the utterance. "rinomina selezione in Logo fronte" gives "Logo fronte".
        var match = Regex.Match(original,
            @"(?:rinomina|chiama|nome)\s+(?:la\s+)?(?:selezione|oggetto(?:\s+selezionato)?)\s+(?:(?:in|come|a)\s+)?(?<name>.+)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // The gate phrase matched but no name followed it, so the user is asked to say the name.
        if (!match.Success)
            return Unknown(original, normalized, "Pronuncia il nuovo nome dell'oggetto.");

        var name = match.Groups["name"].Value.Trim();
        // The length is checked after trimming; an empty or whitespace-only name, or one over 80
        // characters, is rejected.
        if (name.Length is < 1 or > 80)
            return Unknown(original, normalized, "Il nome deve contenere da 1 a 80 caratteri.");

        return Execute(original, normalized, "remote.voice.rename-selection", name,
            "Rinomina selezione in " + name);
    }

    private static LiveCanvasVoiceInterpretation TryInterpretSelectionStrokeRequest(
        string original,
        string normalized)
    {
        // Needs both a stroke phrase and a word for the target. Once both are present, a missing
        // or out-of-range number gives Unknown rather than null.
        if (!ContainsAny(normalized, "spessore linea", "spessore contorno", "spessore tratto") ||
            !ContainsAny(normalized, "selezione", "oggetto", "forma"))
        {
            return null;
        }

        var match = Regex.Match(original,
            @"spessore\s+(?:linea|contorno|tratto)(?:\s+(?:della|del|degli|delle)?\s*(?:selezione|oggetto|forma|oggetti|forme))?\s*(?:di|a)?\s*(\d+(?:[\.,]\d+)?)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // The accepted range is 0.01 to 100 millimetres; 0 or 150 gets the range hint.
        if (!match.Success || !TryParseVoiceNumber(match.Groups[1].Value, out var strokeWidth) ||
            strokeWidth < 0.01 || strokeWidth > 100)
        {
            return Unknown(original, normalized,
                "Lo spessore deve essere compreso tra 0,01 e 100 millimetri.");
        }

        return Execute(original, normalized,
            "remote.voice.stroke-selection",
            strokeWidth.ToString("0.###", CultureInfo.InvariantCulture),
            $"Spessore selezione {strokeWidth:0.###} mm");
    }

    /// <summary>
    /// No phrase gate is used: any "zoom" followed by a number matches, with an optional "a"/"al"
    /// before it and "%" or "percento" after. For example, "zoom al 150 percento" gives 150.
    /// </summary>
    private static LiveCanvasVoiceInterpretation TryInterpretExactZoomRequest(
        string original,
        string normalized)
    {
        var match = Regex.Match(original,
            @"(?:imposta\s+)?zoom\s*(?:a|al)?\s*(\d+(?:[\.,]\d+)?)\s*(?:%|percento)?",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success || !TryParseVoiceNumber(match.Groups[1].Value, out var requestedZoom))
            return null;

        // Values from 5 to 7000 percent pass; 4 or 8000 gets the range hint instead of falling
        // through as null.
        if (requestedZoom is < 5 or > 7000)
        {
            return Unknown(original, normalized,
                "Lo zoom deve essere compreso tra 5 e 7000 percento.");
        }

        return Execute(original, normalized,
            "remote.voice.zoom",
            requestedZoom.ToString("0.###", CultureInfo.InvariantCulture),
            $"Zoom {requestedZoom:0.###}%");
    }

    /// <summary>
    /// Resolves a phrase against the command catalog in two stages. An alias match by command id
    /// comes first; if that fails, fuzzy scoring decides. Returns null when neither gives a clear
    /// winner.
    /// </summary>
    private static LiveCanvasRemoteCommandState FindAdvancedCatalogCommand(
        string normalized,
        IReadOnlyList<LiveCanvasRemoteCommandState> commands)
    {
        // An empty canonical phrase could match anything through the containment tests, so it ends
        // the search at once.
        var phraseCore = CanonicalizeUniversalCommand(normalized);
        if (phraseCore.Length == 0) return null;

        (string CommandId, int Score)? aliasBest = null;
        // An alias counts when it equals the canonical phrase, appears as a phrase inside it, or
        // appears raw inside the normalized utterance. Among the matches the longest canonical
        // alias wins, because the "Score" field holds alias length, and with equal lengths the
        // first one found is kept because the comparison is strict.
        foreach (var (commandId, aliases) in AdvancedCommandAliases)
        {
            foreach (var alias in aliases)
            {
                var normalizedAlias = CanonicalizeUniversalCommand(Normalize(alias));
                if (normalizedAlias.Length == 0) continue;
                var exact = phraseCore == normalizedAlias;
                var contains = ContainsPhrase(phraseCore, normalizedAlias);
                var spokenContains = ContainsPhrase(normalized, Normalize(alias));
                if (!exact && !contains && !spokenContains) continue;

                if (aliasBest is null || normalizedAlias.Length > aliasBest.Value.Score)
                    aliasBest = (commandId, normalizedAlias.Length);
            }
        }

        if (aliasBest is not null)
        {
            // The alias winner is used only if the catalog passed in holds that id. Otherwise the
            // method falls back to scoring.
            var exactById = commands.FirstOrDefault(command =>
                string.Equals(command.Id, aliasBest.Value.CommandId, StringComparison.Ordinal));
            if (exactById is not null) return exactById;
        }

        // Keeps the three best-scoring commands with a positive score. Equal scores are ordered by
        // label, ignoring case, so the outcome does not depend on catalog order.
        var candidates = commands
            .Select(command => (Command: command,
                Score: ScoreAdvancedCatalogCommand(phraseCore, command)))
            .Where(item => item.Score > 0)
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.Command.Label, StringComparer.CurrentCultureIgnoreCase)
            .Take(3)
            .ToList();
        if (candidates.Count == 0) return null;

        // With a single candidate the margin is set to 100, so it needs only 72. For example,
        // scores 78 and 70 give a margin of 8 and return null, while 78 and 66 give 12 and return
        // the top command.
        var margin = candidates.Count == 1
            ? 100
            : candidates[0].Score - candidates[1].Score;
        // The top candidate wins outright at a score of 83 or more; from 72 to 82 it also needs a
        // lead over the runner-up of at least 10 points.
        return candidates[0].Score >= 83 || (candidates[0].Score >= 72 && margin >= 10.0)
            ? candidates[0].Command
            : null;
    }
}
