using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Mitania;

/// <summary>
/// Record di valori che rappresenta notizie di aggiornamento.
/// </summary>
internal sealed record ReleaseHistoryDocument(
    IReadOnlyList<ReleaseHistoryEntry> Releases,
    string StatusMessage,
    bool IsRemoteData)
{
    /// <summary>
    /// Crea fallback.
    /// </summary>
    public static ReleaseHistoryDocument CreateFallback(string installedVersion, string notes, string statusMessage)
    {
        // A blank normalized version is shown as "sconosciuta", so the title never reads "Versione
        // " with nothing after it.
        var version = PatchNotesCatalog.NormalizeVersion(installedVersion);
        // The fallback entry gets no date, download link, checksum or content blocks. Its empty
        // PublishedUtc makes PublishedDisplay show "Data non disponibile", and its Notes is never
        // blank.
        var entry = new ReleaseHistoryEntry
        {
            Version = string.IsNullOrWhiteSpace(version) ? "sconosciuta" : version,
            Notes = string.IsNullOrWhiteSpace(notes)
                ? "Le note di questa versione non sono ancora disponibili nello storico online."
                : notes.Trim(),
            IsInstalled = true
        };

        // This document always holds exactly one entry, marked as installed. It is built locally,
        // so IsRemoteData is false and callers can tell it apart from the online history.
        return new ReleaseHistoryDocument(
            new[] { entry },
            statusMessage,
            false);
    }
}

/// <summary>
/// Contiene gli elementi della release del programma.
/// </summary>
internal sealed class ReleaseHistoryPayload
{
    /// <summary>
    /// Ottiene o imposta lo schema version.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = 3;

    /// <summary>
    /// Prodotto salvato o restituito dalla routine.
    /// </summary>
    [JsonPropertyName("product")]
    public string Product { get; set; } = "Vectorforge";

    /// <summary>
    /// Ottiene o imposta il valore Releases.
    /// </summary>
    [JsonPropertyName("releases")]
    public List<ReleaseHistoryEntry> Releases { get; set; } = new();
}

/// <summary>
/// Contiene gli elementi della release del programma.
/// </summary>
internal sealed class ReleaseHistoryEntry
{
    /// <summary>
    /// Ottiene o imposta un valore che indica se installato è attivo.
    /// </summary>
    [JsonIgnore]
    public bool IsInstalled { get; set; }

    /// <summary>
    /// Titolo o testo da mostrare per display title.
    /// </summary>
    [JsonIgnore]
    public string DisplayTitle
    {
        // IsInstalled is ignored by JSON, so the installed suffix appears only after the caller
        // sets the flag on a loaded entry.
        get
        {
            // Example: Version "1.4.2" with IsInstalled gives "Versione 1.4.2  •  installata",
            // with two spaces on each side of the bullet.
            return IsInstalled
                ? $"Versione {Version}  •  installata"
                : $"Versione {Version}";
        }
    }

    /// <summary>
    /// Ottiene o imposta la versione valore della release.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// Ottiene il valore mostrato per published display.
    /// </summary>
    [JsonIgnore]
    public string PublishedDisplay
    {
        get
        {
            // Parsing uses the current culture. A string with "Z" or an offset comes back as local
            // time, and ToLocalTime leaves it unchanged. A string without a zone comes back
            // unspecified, and ToLocalTime treats it as UTC. An empty or unparsable string shows
            // the placeholder.
            return DateTime.TryParse(PublishedUtc, out var publishedUtc)
                ? publishedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
                : "Data non disponibile";
        }
    }

    /// <summary>
    /// Ottiene o imposta il valore Published utc.
    /// </summary>
    [JsonPropertyName("publishedUtc")]
    public string PublishedUtc { get; set; } = string.Empty;

    /// <summary>
    /// Ottiene o imposta il valore Notes.
    /// </summary>
    [JsonPropertyName("notes")]
    public string Notes { get; set; } = string.Empty;

    /// <summary>
    /// Contenuto dell'elemento gestito dalla modalità.
    /// </summary>
    [JsonPropertyName("content")]
    public List<ReleaseNoteBlock> Content { get; set; } = new();

    /// <summary>
    /// Ottiene o imposta il valore Download url.
    /// </summary>
    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = string.Empty;

    /// <summary>
    /// Ottiene o imposta il valore SHA256.
    /// </summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;
}

/// <summary>
/// Note di release modellate come blocchi di testo o immagini.
/// </summary>
internal sealed class ReleaseNoteBlock
{
    /// <summary>
    /// Ottiene o imposta il valore type.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "text";

    /// <summary>
    /// Ottiene o imposta il valore Color.
    /// </summary>
    [JsonPropertyName("color")]
    public string? Color { get; set; }

    /// <summary>
    /// Ottiene o imposta il valore Alignment.
    /// </summary>
    [JsonPropertyName("alignment")]
    public string? Alignment { get; set; }

    /// <summary>
    /// Testo usato dalla funzionalità.
    /// </summary>
    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Ottiene o imposta il valore List style.
    /// </summary>
    [JsonPropertyName("listStyle")]
    public string? ListStyle { get; set; }

    /// <summary>
    /// Ottiene o imposta il numero dell'elemento all'interno dell'elenco.
    /// </summary>
    [JsonPropertyName("listIndex")]
    public int ListIndex { get; set; }

    /// <summary>
    /// Ottiene o imposta il valore Indent level.
    /// </summary>
    [JsonPropertyName("indentLevel")]
    public int IndentLevel { get; set; }

    /// <summary>
    /// Ottiene o imposta il valore Runs.
    /// </summary>
    [JsonPropertyName("runs")]
    public List<ReleaseNoteRun>? Runs { get; set; }
}

/// <summary>
/// Porzione di testo formattato all'interno di un blocco delle note di release.
/// </summary>
internal sealed class ReleaseNoteRun
{
    /// <summary>
    /// Testo usato dalla funzionalità.
    /// </summary>
    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Ottiene o imposta il valore Foreground.
    /// </summary>
    [JsonPropertyName("foreground")]
    public string? Foreground { get; set; }

    /// <summary>
    /// Ottiene o imposta il valore Background.
    /// </summary>
    [JsonPropertyName("background")]
    public string? Background { get; set; }

    /// <summary>
    /// Ottiene o imposta la famiglia del font.
    /// </summary>
    [JsonPropertyName("fontFamily")]
    public string? FontFamily { get; set; }

    /// <summary>
    /// Ottiene o imposta il valore Font size.
    /// </summary>
    [JsonPropertyName("fontSize")]
    public double FontSize { get; set; } = 14;

    /// <summary>
    /// Ottiene o imposta il valore Font weight.
    /// </summary>
    [JsonPropertyName("fontWeight")]
    public int FontWeight { get; set; } = 400;

    /// <summary>
    /// Ottiene o imposta il valore Italic.
    /// </summary>
    [JsonPropertyName("italic")]
    public bool Italic { get; set; }

    /// <summary>
    /// Ottiene o imposta il valore Underline.
    /// </summary>
    [JsonPropertyName("underline")]
    public bool Underline { get; set; }

    /// <summary>
    /// Ottiene o imposta il valore che indica se strikethrough è attivo.
    /// </summary>
    [JsonPropertyName("strikethrough")]
    public bool Strikethrough { get; set; }

    /// <summary>
    /// Ottiene o imposta il valore Baseline.
    /// </summary>
    [JsonPropertyName("baseline")]
    public string? Baseline { get; set; }
}
