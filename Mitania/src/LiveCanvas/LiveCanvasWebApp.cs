/*
 * Holds the phone remote's web content as strings: a single-page app written in Italian, a page
 * for a session that is not valid, a web app manifest and an SVG icon. Only the app page is
 * localized. Reading Html runs the template through LocalizeHtml, which takes the current language
 * code and, for any language but Italian, rewrites the lang attribute and swaps each text listed
 * in HtmlUiSources for its translation. Text missing from that list stays Italian. The other three
 * constants are handed out exactly as written, and no state is kept between calls.
 */
using System;
using System.Linq;

namespace Mitania.LiveCanvas;

/// <summary>
/// Has no instance state: every member is a constant or the readonly source list, so concurrent
/// reads of Html share nothing mutable. For a non-Italian language, each read produces its own
/// string. A read costs one translation call per listed text, plus up to two full-page Replace
/// scans for each text that actually translates.
/// </summary>
internal static class LiveCanvasWebApp
{
    /// <summary>
    /// Being a const, this value is copied into every place that reads it at compile time, so a
    /// change takes effect only in code compiled afterwards.
    /// </summary>
    public const string UiVersion = "1219-context-aware-voice";

    /// <summary>
    /// Recomputed on every read and never cached. A change of the current language therefore shows
    /// up the next time the page is served, and every read repeats the whole translation loop. For
    /// the code "it", the result is the template constant itself, returned unchanged.
    /// </summary>
    public static string Html => LocalizeHtml(HtmlTemplate);

    /// <summary>
    /// Works on the whole page as one string with ordinal Replace calls, so matching is exact and
    /// case-sensitive: a listed text is swapped only where the template holds the same characters.
    /// A translation can go in twice: once where the source appears as plain text, and once where
    /// it appears in the backslash-escaped form used inside single-quoted script literals. The two
    /// spellings differ, so one Replace cannot hit both. The input is never modified; each Replace
    /// returns a new string that becomes the working copy.
    /// </summary>
    private static string LocalizeHtml(string html)
    {
        // Read once, before the loop, so the lang attribute and every translation come from the
        // same language even if the setting changes while the page is being built.
        var code = Mitania.Localization.LocalizationService.CurrentLanguageCode;
        // Italian is the template's own language, so the page is returned as it is and no
        // translation is requested. The comparison is exact: a code spelled differently, such as
        // "IT", takes the translation path.
        if (code == "it") return html;
        // Sets the document language to the current code. The search text must match the
        // template's single opening html tag character for character. If that tag's attributes or
        // spacing were edited, this Replace would find nothing and the lang attribute would stay
        // at its Italian value.
        var localized = html.Replace("<html lang=\"it\">", $"<html lang=\"{code}\">", StringComparison.Ordinal);
        // Longest texts go first, so a listed text that also occurs inside a longer one cannot
        // spoil the longer match. Example: "Comandi vocali" (14 chars) is handled before "Comandi"
        // (7). In the other order, the voice button's aria-label would become the translation of
        // "Comandi" followed by " vocali", and the longer entry would then find nothing.
        // OrderByDescending is stable, so texts of equal length keep their array order. Each pass
        // runs on the output of the earlier ones, so a translation that contains a later, shorter
        // source text is rewritten again by that later pass.
        foreach (var source in HtmlUiSources.OrderByDescending(text => text.Length))
        {
            // Called once per source string on every render. Straight apostrophes in a translation
            // become typographic ones; any markup or other quote characters become part of the page.
            var translated = Mitania.Localization.LocalizationService.TranslateRuntimeText(source);
            // An identical result leaves nothing to substitute. Both Replace scans are skipped,
            // and the Italian wording stays in place for that text.
            if (string.Equals(source, translated, StringComparison.Ordinal)) continue;
            // Done before any insertion because the same translation also lands inside
            // single-quoted script literals, such as the status strings and confirmation prompts
            // built by the page's script. A straight apostrophe there would end the literal early
            // and stop the whole script from running. Example: a translation Don't wait becomes
            // Don’t wait, which is inert in markup and script alike.
            translated = translated.Replace("'", "’", StringComparison.Ordinal);
            // First pass: every plain occurrence of the source text anywhere in the page is
            // replaced, whether in element text, attribute values or script literals. Sources
            // written with a typographic apostrophe, such as the empty-controller message, match
            // here directly because the template spells them the same way.
            localized = localized.Replace(source, translated, StringComparison.Ordinal);
            // Builds the spelling a source takes inside a single-quoted script literal. The
            // template is a raw string literal, so a sequence like l\'homing reaches the page with
            // its backslash intact, and the plain source containing l'homing never matches it.
            // Example: "Ritornare a X0 Y0 senza eseguire l'homing?" becomes the same sentence with
            // \' in place of the apostrophe. That is how the sentence is written in the
            // data-confirm attribute that the script builds.
            var jsSource = source.Replace("'", "\\'", StringComparison.Ordinal);
            // Only a source containing a straight apostrophe differs from its escaped form. In the
            // current list, that is the two homing confirmation prompts. Every other source skips
            // the second scan.
            if (!string.Equals(jsSource, source, StringComparison.Ordinal))
            {
                // Escaped the same way as the source, so the inserted text stays inside the
                // enclosing single-quoted literal. Straight apostrophes in the translation were
                // already made typographic above, so no backslash is expected to be added here.
                var jsTranslated = translated.Replace("'", "\\'", StringComparison.Ordinal);
                // Second pass, over the escaped spelling. At run time the script literal drops the
                // backslash, so the confirm dialog shows the translated prompt. Without this pass,
                // the two homing prompts would stay Italian, because their plain spelling does not
                // occur anywhere in the page.
                localized = localized.Replace(jsSource, jsTranslated, StringComparison.Ordinal);
            }
        }
        // A fresh string for each call. Nothing is stored, so the next read of Html starts again
        // from the Italian template.
        return localized;
    }

    /// <summary>
    /// Italian source texts that LocalizeHtml may replace, each matched character for character
    /// against the template. Exact spelling matters: the typographic apostrophe in the
    /// empty-controller message, the single ellipsis character in the search placeholder, and the
    /// trailing spaces in "Velocità " and "Layer attivo: " must all appear in the template exactly
    /// as here, or the entry matches nothing. Array order matters only for ties in length, since
    /// the loop sorts by length. Matching is plain text over the whole page, so an entry also
    /// rewrites that word in attribute values and script literals.
    /// </summary>
    private static readonly string[] HtmlUiSources =
    [
        "Flusso in tempo reale della webcam collegata a Vectorforge.",
        "Nessun tasto configurato. Apri l’editor sul PC.",
        "Webcam non attiva. Attiva prima Overlay camera in Vectorforge.",
        "Nessuna funzione trovata.",
        "Webcam calibrata attiva.",
        "Webcam non disponibile.",
        "Strumento attivo",
        "Cancella ricerca",
        "Cerca funzione…",
        "Comandi vocali",
        "Lavorazione in corso",
        "Vista lavoro",
        "In attesa…",
        "Risultati",
        "Comandi",
        "funzioni",
        "tasti",
        "oggetti",
        "Strumenti",
        "Selezione",
        "Forme",
        "Nodi",
        "Lavoro",
        "Webcam",
        "Vista",
        "Online",
        "Offline",
        "VOCE",
        "Pronto",
        "Nessun layer disponibile.",
        "Layer attivo: ",
        "nessuno",
        "Colore layer",
        "Oggetti nel layer",
        "Elementi layer",
        "Visibilità",
        "Blocca",
        "Output laser",
        "Solo layer",
        "Sposta su",
        "Sposta giù",
        "Assegna selezione",
        "Layer CAD di sistema: visibilità e blocco restano controllabili, i parametri laser no.",
        "Parametri layer",
        "Potenza %",
        "Velocità ",
        "Passaggi",
        "Air assist per questo layer",
        "Macchina laser",
        "collegata",
        "scollegata",
        "Tempo: 00:00:00 | Stima: --",
        "Spostamento",
        "Anteprima",
        "Consolle",
        "CONTROLLO MANUALE",
        "Laser frame",
        "Potenza punto laser",
        "Passo mm",
        "Avviare l'homing macchina? La testa si muoverà fino ai finecorsa.",
        "Ritornare a X0 Y0 senza eseguire l'homing?",
        "Vai a X0 Y0",
        "POSIZIONE LAVORO",
        "Coordinate assolute",
        "Posizione attuale",
        "Origine utente",
        "Punto iniziale",
        "Con coordinate assolute il selettore a 9 punti non è necessario.",
        "Porte",
        "Aggiorna",
        "Cornice",
        "Esporta",
        "Calibra tempo",
        "Punta e vai",
        "Avvia lavoro",
        "Pausa",
        "Premi Aggiorna per calcolare il lavoro.",
        "Eventi, stato macchina, avvisi ed errori. Il flusso G-code non viene mostrato.",
        "Consolle pronta.",
        "Avviare il test cornice?",
        "Avviare la calibrazione tempo dal PC?"
    ];

    /// <summary>
    /// Self-contained page whose text reports a session that is not valid and asks for the QR code
    /// to be scanned again. It uses inline styles only, with no script and no linked resources, so
    /// it renders without any other request. It is a constant and is not run through LocalizeHtml,
    /// so its lang attribute and its text stay Italian whatever the current language.
    /// </summary>
    public const string UnauthorizedHtml = "<!doctype html><html lang=\"it\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><body style=\"margin:0;background:#070a10;color:#eef5ff;font:16px system-ui;display:grid;place-items:center;min-height:100vh\"><main style=\"max-width:34rem;padding:2rem;text-align:center\"><div style=\"font-size:3rem\">⌁</div><h1>Sessione Vectorforge Remote non valida</h1><p style=\"color:#9eacc0;line-height:1.55\">Il QR è scaduto oppure Vectorforge ha generato un nuovo collegamento. Scansiona nuovamente il QR mostrato sul PC.</p></main></body></html>";

    /// <summary>
    /// Web app manifest as a JSON string. The page adds a manifest link built by its endpoint
    /// helper, and start_url "./" and the icon path "icon.svg" resolve relative to that link's URL.
    /// display_override lists fullscreen first and standalone second, so a browser without
    /// fullscreen display falls back to standalone. The background and theme colours match the
    /// page's dark theme-color meta value.
    /// </summary>
    public const string Manifest = "{\"name\":\"Vectorforge Remote\",\"short_name\":\"VF Remote\",\"start_url\":\"./\",\"display\":\"fullscreen\",\"display_override\":[\"fullscreen\",\"standalone\"],\"orientation\":\"any\",\"background_color\":\"#070a10\",\"theme_color\":\"#070a10\",\"icons\":[{\"src\":\"icon.svg\",\"sizes\":\"any\",\"type\":\"image/svg+xml\"}]}";
    /// <summary>
    /// Vector app icon with a 128 by 128 viewBox, which fits the manifest's sizes value of any. The
    /// outer frame's stroke refers to the gradient by its id g, so renaming one means renaming the
    /// other. The shapes repeat, at a larger scale, the logo drawn inline in the page header.
    /// </summary>
    public const string IconSvg = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 128 128\"><defs><linearGradient id=\"g\" x1=\"0\" y1=\"0\" x2=\"1\" y2=\"1\"><stop stop-color=\"#29d7ff\"/><stop offset=\"1\" stop-color=\"#8b5cf6\"/></linearGradient></defs><rect width=\"128\" height=\"128\" rx=\"30\" fill=\"#080d16\"/><rect x=\"19\" y=\"18\" width=\"90\" height=\"92\" rx=\"17\" fill=\"none\" stroke=\"url(#g)\" stroke-width=\"8\"/><path d=\"M40 44h48M40 61h28M40 78h17\" stroke=\"#eef5ff\" stroke-width=\"7\" stroke-linecap=\"round\"/><circle cx=\"88\" cy=\"78\" r=\"13\" fill=\"#0e2f2a\" stroke=\"#35e5aa\" stroke-width=\"5\"/><path d=\"M82 78l4 4 8-9\" fill=\"none\" stroke=\"#35e5aa\" stroke-width=\"4\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/></svg>";

    /// <summary>
    /// The page behind Html, kept in a raw string literal so quotes and backslashes reach the
    /// browser exactly as typed. Its script reads the token from the t query parameter and keeps a
    /// client id in localStorage; endpoint appends both to every request. The poll loop waits 2500
    /// ms when hidden, else 1400 while listening, else 350 while the laser runs, else 850 online or
    /// 1500 offline. Actions need a hold: 900 ms for requiresHold commands, 2000 ms for job start
    /// after a /api/job/prepare challenge, and 1200 ms for voice confirmation.
    /// </summary>
    private const string HtmlTemplate = """
<!doctype html>
<html lang="it">
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width,initial-scale=1,maximum-scale=1,user-scalable=no,viewport-fit=cover">
  <meta name="theme-color" content="#070a10">
  <meta name="apple-mobile-web-app-capable" content="yes">
  <meta name="apple-mobile-web-app-status-bar-style" content="black-translucent">
  <meta name="mobile-web-app-capable" content="yes">
  <title>Vectorforge Remote</title>
  <style>
    :root{color-scheme:dark;--bg:#070a10;--panel:#0d1420;--panel2:#111b2a;--line:#26364d;--text:#edf5ff;--muted:#8fa0b7;--cyan:#2bd9ff;--violet:#9465ff;--green:#35e5aa;--red:#ff5269;--amber:#ffca58;--key-image:none;--key-size:20.5mm;--key-gap:2.2mm;--key-radius:4mm;--custom-background:#080a0d;--custom-panel:#15181d;--custom-text:#f0f2f5;--custom-active:#2bd9ff;--custom-danger:#ff5269;--custom-button:#24272c;--custom-key-width:79.37px;--custom-key-height:79.37px;--custom-gap:8.315px;--custom-padding:9.449px;--custom-font:9.071px;--custom-icon:21.165px;--custom-radius:15.118px;--custom-key-opacity:1;--custom-columns:4;--custom-surface-width:370.394px;--custom-surface-height:566.929px;--custom-grid-step:7.559px;--custom-background-image:none;--custom-background-opacity:0;--custom-background-fit:cover;--safe-t:env(safe-area-inset-top,0px);--safe-b:env(safe-area-inset-bottom,0px)}
    *{box-sizing:border-box;-webkit-tap-highlight-color:transparent}
    html,body{margin:0;width:100%;height:100%;overflow:hidden;background:var(--bg);color:var(--text);font:500 14px/1.3 Inter,ui-sans-serif,system-ui,-apple-system,"Segoe UI",sans-serif;overscroll-behavior:none}
    button,input{font:inherit;color:inherit}button{border:0;cursor:pointer}button:disabled{cursor:default}
    #app{position:relative;isolation:isolate;height:100dvh;display:grid;grid-template-rows:auto auto minmax(0,1fr) auto;padding-top:var(--safe-t);background:radial-gradient(circle at 85% -8%,rgba(148,101,255,.14),transparent 32%),radial-gradient(circle at -8% 28%,rgba(43,217,255,.09),transparent 30%),repeating-linear-gradient(105deg,rgba(255,255,255,.008) 0 1px,transparent 1px 5px),#080a0d}#app::before{content:"";position:absolute;z-index:0;inset:0;pointer-events:none;background-image:var(--custom-background-image);background-position:center;background-repeat:no-repeat;background-size:var(--custom-background-fit);opacity:var(--custom-background-opacity)}#app>*{position:relative;z-index:1}
    header{min-height:59px;display:flex;align-items:center;gap:9px;padding:8px 10px;border-bottom:1px solid rgba(92,119,153,.25);background:rgba(7,10,16,.9);backdrop-filter:blur(18px);z-index:10}
    .logo{width:38px;height:38px;flex:0 0 auto;border-radius:12px;border:1px solid #36516f;background:linear-gradient(145deg,#10263a,#19172f);display:grid;place-items:center;box-shadow:0 0 24px rgba(43,217,255,.12)}.logo svg{width:24px;height:24px}
    .brand{min-width:0;flex:1}.brand b{display:block;font-size:14px;letter-spacing:.2px}.brand small{display:block;margin-top:2px;color:var(--muted);font-size:10px;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
    .pill{height:34px;display:flex;align-items:center;gap:6px;padding:0 10px;border:1px solid var(--line);border-radius:999px;background:#0e1724;color:var(--muted);font-size:10px;white-space:nowrap}.dot{width:7px;height:7px;border-radius:50%;background:#66758a}.online .dot{background:var(--green);box-shadow:0 0 11px var(--green)}.running .dot{background:var(--red);box-shadow:0 0 12px var(--red);animation:pulse 1s infinite}
    .cameraBtn{width:38px;height:38px;flex:0 0 auto;border-radius:12px;border:1px solid var(--line);background:#101a28;display:grid;place-items:center}.cameraBtn svg{width:20px}.cameraBtn.ready{color:var(--green);border-color:#226c58}.cameraBtn:active{transform:scale(.95)}
    .statusDeck{display:grid;grid-template-columns:1.35fr .75fr .75fr;gap:6px;padding:7px 9px 0}.statusCard{min-width:0;height:50px;border:1px solid rgba(69,91,120,.48);border-radius:12px;background:linear-gradient(145deg,rgba(18,29,44,.94),rgba(11,18,29,.94));padding:7px 9px}.statusCard span{display:block;color:var(--muted);font-size:8px;text-transform:uppercase;letter-spacing:.65px}.statusCard b{display:block;margin-top:3px;font-size:12px;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}.statusCard.tool b{color:#bdefff}.statusCard.active{border-color:#337693;box-shadow:inset 0 0 0 1px rgba(43,217,255,.11)}
    main{min-height:0;overflow:hidden;display:grid;grid-template-rows:auto auto minmax(0,1fr)}
    .controls{display:flex;gap:7px;padding:7px 9px}.search{height:40px;flex:1;min-width:0;border:1px solid var(--line);border-radius:12px;background:#0b131f;padding:0 12px;outline:0}.search:focus{border-color:#387f9c;box-shadow:0 0 0 3px rgba(43,217,255,.09)}.search::placeholder{color:#718198}.clearBtn{width:40px;height:40px;border:1px solid var(--line);border-radius:12px;background:#101a28;color:#aebdd0}
    .tabs{display:flex;gap:6px;overflow-x:auto;padding:0 9px 7px;scrollbar-width:none}.tabs::-webkit-scrollbar{display:none}.tab{height:34px;flex:0 0 auto;padding:0 12px;border:1px solid var(--line);border-radius:10px;background:#0d1623;color:#91a2ba;font-size:11px}.tab.active{color:#fff;border-color:#397b9a;background:linear-gradient(145deg,rgba(43,217,255,.18),rgba(148,101,255,.12));box-shadow:inset 0 0 0 1px rgba(43,217,255,.1)}
    #commandScroll{min-height:0;overflow:auto;padding:0 7px 104px;scrollbar-width:thin;scrollbar-color:#33455d transparent}.sectionTitle{display:flex;align-items:center;justify-content:space-between;margin:5px 3px 7px}.sectionTitle h2{font-size:13px;margin:0}.sectionTitle span{color:var(--muted);font-size:9px}
    .commandGrid{display:grid;grid-template-columns:repeat(auto-fit,var(--key-size));grid-auto-rows:var(--key-size);justify-content:center;align-content:start;gap:var(--key-gap);padding:3mm 2mm 4.2mm;border:1px solid #292b2e;border-radius:5mm;background:radial-gradient(circle at 42% -12%,rgba(255,255,255,.09),transparent 42%),repeating-linear-gradient(105deg,rgba(255,255,255,.012) 0 1px,transparent 1px 4px),linear-gradient(145deg,#202226,#0c0d0f 62%,#17191c);box-shadow:inset 0 1.2mm 2.4mm rgba(0,0,0,.8),inset 0 -1px 0 rgba(255,255,255,.09),0 2.4mm 5mm rgba(0,0,0,.44)}
    .command{--hold:0%;position:relative;isolation:isolate;width:var(--key-size);height:var(--key-size);min-width:var(--key-size);min-height:var(--key-size);overflow:visible;border:0;border-radius:20%;background-color:transparent;background-image:var(--key-image);background-position:center;background-repeat:no-repeat;background-size:100% 100%;padding:2.3mm 2.8mm 5mm;color:#f0f2f5;display:flex;flex-direction:column;align-items:center;justify-content:center;gap:.65mm;text-align:center;touch-action:none;user-select:none;-webkit-user-select:none;filter:drop-shadow(0 1.15mm .9mm rgba(0,0,0,.88));transition:transform .06s ease-out,filter .14s,color .14s}
    .command::after{content:"";position:absolute;z-index:0;left:15%;right:15%;top:9.5%;bottom:24%;border:.28mm solid transparent;border-radius:18%;background:transparent;pointer-events:none;transition:background .14s,border-color .14s,box-shadow .14s}
    .command::before{content:"";position:absolute;z-index:1;left:15.5%;right:15.5%;bottom:24%;height:var(--hold);max-height:66.5%;border-radius:18%;background:linear-gradient(0deg,rgba(43,217,255,.55),rgba(148,101,255,.26));box-shadow:0 0 2mm rgba(43,217,255,.4);pointer-events:none}
    .command>*{position:relative;z-index:2}.command .ico{font-size:5.15mm;line-height:1;min-height:5.25mm;color:#f1f3f6;text-shadow:0 .45mm .55mm rgba(0,0,0,.98)}.command .label{width:100%;max-height:5.5mm;overflow:hidden;font-size:2.2mm;font-weight:800;line-height:1.1;letter-spacing:.02mm;white-space:normal;text-shadow:0 .38mm .5mm #000}.command .holdMark{position:absolute;right:2.55mm;top:2.1mm;font-size:1.6mm;font-weight:850;letter-spacing:.08mm;color:var(--amber);text-shadow:0 .3mm .4mm #000}
    .command.active{color:white;transform:translateY(.5mm);filter:drop-shadow(0 .6mm .5mm rgba(0,0,0,.9)) drop-shadow(0 0 2.2mm rgba(43,217,255,.76)) brightness(1.08)}.command.active::after{border-color:rgba(95,230,255,.76);background:rgba(19,148,181,.18);box-shadow:inset 0 0 1.5mm rgba(43,217,255,.32),0 0 1.5mm rgba(43,217,255,.38)}.command.active .ico{color:#8cf2ff;text-shadow:0 0 1.8mm rgba(43,217,255,.8),0 .35mm .45mm #000}
    .command.danger{color:#ffd9de;filter:drop-shadow(0 1.15mm .9mm rgba(0,0,0,.9)) drop-shadow(0 0 1.35mm rgba(255,82,105,.35))}.command.danger::after{border-color:rgba(255,105,125,.45);background:rgba(128,16,34,.13)}.command.danger .ico{color:#ff8999}
    .command:active:not(:disabled){transform:translateY(1.1mm) scale(.985);filter:drop-shadow(0 .18mm .25mm rgba(0,0,0,.92)) brightness(.83)}.command:focus-visible{outline:.65mm solid rgba(43,217,255,.72);outline-offset:.7mm}.command:disabled{opacity:.3;filter:grayscale(.75) brightness(.72) drop-shadow(0 .45mm .35mm rgba(0,0,0,.75))}.empty{margin:34px 10px;text-align:center;color:var(--muted)}
    body.custom-controller{background:var(--custom-background);color:var(--custom-text)}body.custom-controller #app{background:var(--custom-background);color:var(--custom-text)}body.custom-controller header,body.custom-controller footer{background:var(--custom-panel);border-color:var(--custom-active)}body.custom-controller .statusCard,body.custom-controller .search,body.custom-controller .tab,body.custom-controller .sheet{background:var(--custom-panel);color:var(--custom-text)}body.custom-controller .commandGrid.customGrid{display:block;position:relative;width:var(--custom-surface-width);height:var(--custom-surface-height);min-width:var(--custom-surface-width);min-height:var(--custom-surface-height);margin:0 auto 15.118px;padding:0;overflow:hidden;background-color:var(--custom-panel);background-image:none;border-color:var(--custom-active);border-radius:calc(var(--custom-radius) + 3.78px)}body.custom-controller.show-controller-grid .commandGrid.customGrid{background-image:linear-gradient(rgba(43,217,255,.12) .756px,transparent .756px),linear-gradient(90deg,rgba(43,217,255,.12) .756px,transparent .756px);background-size:var(--custom-grid-step) var(--custom-grid-step)}
    body.custom-controller .customKeySlot{position:absolute!important;display:block!important;flex:none!important;width:var(--item-width)!important;height:var(--item-height)!important;min-width:var(--item-width)!important;max-width:var(--item-width)!important;min-height:var(--item-height)!important;max-height:var(--item-height)!important;inline-size:var(--item-width)!important;block-size:var(--item-height)!important;box-sizing:border-box!important;overflow:visible;border:0;background-color:transparent;background-image:var(--key-image);background-position:center;background-repeat:no-repeat;background-size:100% 100%;opacity:var(--item-opacity,var(--custom-key-opacity));filter:drop-shadow(0 4.346px 3.402px rgba(0,0,0,.88));transition:transform .06s ease-out,filter .14s;--item-width:var(--custom-key-width);--item-height:var(--custom-key-height);--item-font:var(--custom-font);--item-icon:var(--custom-icon);--item-button:var(--custom-button);--item-tint:transparent;--item-active-tint:rgba(43,217,255,.2);--item-active-border:var(--custom-active);--item-danger-tint:rgba(255,82,105,.18)}body.custom-controller .customKeySlot.active{transform:translateY(1.89px);filter:drop-shadow(0 2.268px 1.89px rgba(0,0,0,.9)) drop-shadow(0 0 8.315px var(--item-active-border)) brightness(1.08)}body.custom-controller .customKeySlot.danger{filter:drop-shadow(0 4.346px 3.402px rgba(0,0,0,.9)) drop-shadow(0 0 5.102px rgba(255,82,105,.35))}body.custom-controller .customKeySlot:active{transform:translateY(4.157px) scale(.985);filter:drop-shadow(0 .68px .945px rgba(0,0,0,.92)) brightness(.83)}
    body.custom-controller .customKeySlot>.command.customCommand{-webkit-appearance:none!important;appearance:none!important;position:absolute!important;inset:0!important;left:0!important;top:0!important;display:flex!important;flex:none!important;width:100%!important;height:100%!important;min-width:100%!important;max-width:100%!important;min-height:100%!important;max-height:100%!important;inline-size:100%!important;block-size:100%!important;aspect-ratio:auto!important;box-sizing:border-box!important;overflow:hidden;border:0;border-radius:var(--custom-radius);padding:12% 13% 22%;background-color:transparent!important;background-image:none!important;color:var(--item-text,var(--custom-text));font-family:inherit;opacity:1;filter:none!important;transform:none!important;--hold:0%}body.custom-controller .customKeySlot>.command.customCommand::after{left:15%;right:15%;top:9.5%;bottom:24%;background:var(--item-tint);border-color:transparent;border-radius:var(--custom-radius)}body.custom-controller .customKeySlot>.command.customCommand .label{font-size:var(--item-font);color:var(--item-text,var(--custom-text));max-height:none}body.custom-controller .customKeySlot>.command.customCommand .ico{font-size:var(--item-icon);min-height:var(--item-icon);color:var(--item-text,var(--custom-text))}body.custom-controller .customKeySlot>.command.customCommand.active::after{background:var(--item-active-tint);border-color:var(--item-active-border)}body.custom-controller .customKeySlot>.command.customCommand.danger::after{background:var(--item-danger-tint);border-color:var(--custom-danger)}body.custom-controller .customKeySlot>.command.customCommand:active{filter:none!important;transform:none!important}
    body.custom-controller.key-style-flat .customKeySlot,body.custom-controller.key-style-outline .customKeySlot,body.custom-controller.key-style-glass .customKeySlot{background-image:none;filter:drop-shadow(0 3.78px 3.024px rgba(0,0,0,.62))}body.custom-controller.key-style-flat .customKeySlot>.command.customCommand,body.custom-controller.key-style-outline .customKeySlot>.command.customCommand,body.custom-controller.key-style-glass .customKeySlot>.command.customCommand{border:1px solid var(--item-active-border);padding:10%;overflow:hidden}body.custom-controller.key-style-flat .customKeySlot>.command.customCommand{background:linear-gradient(145deg,var(--item-button),#101216)!important}body.custom-controller.key-style-outline .customKeySlot>.command.customCommand{background:transparent!important;border-width:1.701px}body.custom-controller.key-style-glass .customKeySlot>.command.customCommand{background:linear-gradient(145deg,rgba(255,255,255,.2),var(--item-button))!important;backdrop-filter:blur(9px);border-color:rgba(255,255,255,.3)}body.custom-controller.key-style-flat .customKeySlot>.command.customCommand::after,body.custom-controller.key-style-outline .customKeySlot>.command.customCommand::after,body.custom-controller.key-style-glass .customKeySlot>.command.customCommand::after{inset:0;border:0;border-radius:inherit}body.custom-controller .sectionTitle.hidden{display:none}
    footer{position:relative;z-index:12;display:grid;grid-template-columns:repeat(4,1fr);gap:5px;padding:6px 7px calc(7px + var(--safe-b));border-top:1px solid rgba(92,119,153,.28);background:rgba(7,10,16,.94);backdrop-filter:blur(18px)}.navBtn{height:52px;border:1px solid transparent;border-radius:12px;background:transparent;color:#8393aa;display:flex;flex-direction:column;align-items:center;justify-content:center;gap:2px;font-size:9px}.navBtn i{font-style:normal;font-size:18px}.navBtn.active{color:#dff8ff;border-color:#2b4f68;background:#101d2b}.navBtn.cameraNav{color:#91a2ba}.navBtn.stop{display:none;color:white;border-color:#ff6e81;background:linear-gradient(145deg,#a61f35,#671522);font-weight:800}.navBtn.stop.show{display:flex}
    .laserHud{display:none;position:fixed;left:9px;right:9px;bottom:calc(71px + var(--safe-b));z-index:19;border:1px solid #823746;border-radius:14px;background:rgba(31,13,20,.96);padding:9px 11px;box-shadow:0 15px 45px rgba(0,0,0,.5)}.laserHud.show{display:block}.laserTop{display:flex;justify-content:space-between;gap:10px;font-size:11px}.laserTop b{color:#ff8393}.progress{height:5px;margin-top:7px;border-radius:5px;background:#42202a;overflow:hidden}.progress i{display:block;height:100%;width:0;background:linear-gradient(90deg,#ff5269,#ff9d62);transition:width .2s}
    .workView{padding:8px 2px 34px;color:#eef4fb}.workSection{margin:0 0 11px;border:1px solid #28313d;border-radius:8px;background:#0c1118;padding:9px}.workActions{display:grid;grid-template-columns:repeat(4,1fr);gap:8px;margin-bottom:9px}.workBtn,.miniBtn,.jobBtn,.laserTabBtn{min-height:31px;border:1px solid #3b4552;border-radius:4px;background:#20262e;color:#f2f5f8;padding:5px 7px;font-size:11px}.workBtn:active,.miniBtn:active,.jobBtn:active,.laserTabBtn:active{filter:brightness(.78)}.workBtn:disabled,.miniBtn:disabled,.jobBtn:disabled{opacity:.35}.jobBtn.active{border-color:#4f9ac0;background:#17324a;color:#c9f2ff}.activeLayerLabel{color:#a9bfd8;font-size:10px;margin:0 0 7px}.layerLayout{display:grid;grid-template-columns:18px minmax(0,1fr);gap:0;align-items:start}.layerTabsRail{display:flex;flex-direction:column;gap:7px;padding-top:8px;transform:translateX(1px);z-index:2}.layerTabRail{width:20px;height:34px;border:1px solid var(--layer-color);border-right:0;border-radius:5px 0 0 5px;background:var(--layer-color);color:#fff;font-size:12px;font-weight:900;padding:0;text-shadow:0 1px 2px #000}.layerTabRail:not(.active){filter:saturate(.8) brightness(.85)}.layerCard{min-width:0;border:2px solid var(--layer-color);border-radius:6px;background:#11161d;padding:7px}.layerHead{display:grid;grid-template-columns:28px minmax(0,1fr) 34px;gap:6px;align-items:center}.colorPick{width:28px;height:28px;border:1px solid #485260;border-radius:5px;background:#171c23;padding:4px}.colorPick::-webkit-color-swatch-wrapper{padding:0}.colorPick::-webkit-color-swatch{border:0;border-radius:50%}.layerName,.workInput,.workSelect{width:100%;height:29px;border:1px solid #4a5360;border-radius:3px;background:#0c1117;color:#fff;padding:0 8px;font-size:11px;outline:0}.layerName:focus,.workInput:focus,.workSelect:focus{border-color:var(--cyan)}.itemCount{display:flex;align-items:center;justify-content:center;height:28px;border:1px solid #343d48;border-radius:4px;background:#171c23;font-size:10px}.layerMeta{display:flex;align-items:center;gap:8px;margin-top:6px;color:#b8c5d3;font-size:10px}.layerMeta .workSelect{width:90px}.layerTools{display:grid;grid-template-columns:36px 1fr repeat(8,23px);gap:4px;margin-top:7px;align-items:center}.miniBtn{min-width:0;min-height:25px;height:25px;padding:2px;font-size:10px}.miniBtn.active{border-color:#4f9ac0;background:#17324a;color:#c9f2ff}.miniBtn.dangerActive{border-color:#d7a42c;color:#ffe08a}.layerParams{margin-top:8px;border:1px solid #29323d;border-radius:5px;padding:7px}.layerParamsTitle{color:#7aa8dd;font-size:10px;margin-bottom:7px}.paramGrid{display:grid;grid-template-columns:1fr 1fr;gap:8px 14px}.fieldLabel{display:block;color:#c6d1dd;font-size:9px}.fieldLabel .workInput{margin-top:4px}.switchLine{display:flex;align-items:center;gap:6px;margin-top:8px;font-size:10px}.switchLine input{accent-color:#ef4354}.machineLine{display:flex;align-items:center;gap:7px;font-size:10px;font-weight:750}.machineDot{width:8px;height:8px;border-radius:50%;background:#f04b59}.machineDot.connected{background:#32cf75}.jobPhase{font-size:11px;font-weight:700;margin:8px 0 4px}.jobProgress{height:12px;border:1px solid #59616b;background:#e8e8e8;overflow:hidden}.jobProgress i{display:block;width:0;height:100%;background:#2387cf}.jobTime{font-size:10px;margin-top:5px}.laserTabs{display:flex;gap:4px;margin:9px 0}.laserTabBtn{border-radius:3px;border-bottom-color:#3b4552}.laserTabBtn.active{border-color:#4e738e;background:#17293a;color:#fff}.laserPane{display:none}.laserPane.active{display:block}.controlBox{border:1px solid #2e3741;border-radius:6px;padding:8px;margin-bottom:8px}.controlTitle{display:flex;align-items:center;justify-content:space-between;font-size:10px;font-weight:850;margin-bottom:8px}.controlGrid{display:grid;grid-template-columns:1fr 1fr;gap:8px}.jogPad{display:grid;grid-template-columns:40px 40px 40px;grid-template-rows:32px 32px 32px;justify-content:center;gap:4px;margin:9px auto}.jogPad .miniBtn{height:32px}.jogUp{grid-column:2}.jogLeft{grid-column:1;grid-row:2}.jogHome{grid-column:2;grid-row:2}.jogRight{grid-column:3;grid-row:2}.jogDown{grid-column:2;grid-row:3}.anchorRow{display:grid;grid-template-columns:1fr 90px;align-items:center;gap:8px;margin-top:9px}.anchorGrid{display:grid;grid-template-columns:repeat(3,24px);grid-template-rows:repeat(3,24px);gap:3px;justify-content:center}.anchorBtn{border:0;border-radius:50%;background:#19212a;color:#44505e;font-size:12px;padding:0}.anchorBtn.active{background:#183a56;color:#55c8ff}.anchorBtn:disabled{opacity:.35}.jobActions{display:grid;grid-template-columns:1fr 1fr;gap:4px 8px}.jobFooter{display:grid;grid-template-columns:1.35fr .8fr .9fr;gap:4px;margin-top:8px}.jobStart{--start-hold:0%;position:relative;overflow:hidden;background:#0e4a84;border-color:#1f70b9}.jobStart::before{content:"";position:absolute;inset:0 auto 0 0;width:var(--start-hold);background:rgba(54,211,255,.38)}.jobStart span{position:relative}.jobPause{background:#66520f;border-color:#d6b341}.jobStop{background:#7a1616;border-color:#e25555;font-weight:800}.summaryBox,.gcodeBox{min-height:190px;max-height:48dvh;overflow:auto;white-space:pre-wrap;border:1px solid #303a46;border-radius:5px;background:#080c11;padding:9px;color:#c6d1dd;font:10px/1.4 ui-monospace,Consolas,monospace}.workHint{color:#7f91a5;font-size:9px;margin-top:7px}
    .modal{position:fixed;inset:0;z-index:40;display:none;align-items:flex-end;justify-content:center;padding:12px 9px calc(12px + var(--safe-b));background:rgba(2,5,10,.78);backdrop-filter:blur(10px)}.modal.show{display:flex}.sheet{width:min(560px,100%);max-height:91dvh;overflow:auto;border:1px solid #354862;border-radius:20px;background:linear-gradient(180deg,#142033,#0b131f);padding:16px;box-shadow:0 28px 90px rgba(0,0,0,.7)}.sheet h2{font-size:18px;margin:0 0 4px}.sheet p{margin:0 0 12px;color:var(--muted);font-size:11px}.close{float:right;width:36px;height:36px;border-radius:10px;background:#202d3e;color:#d7e2f0}.cameraFrame{position:relative;width:100%;aspect-ratio:16/10;border-radius:14px;overflow:hidden;border:1px solid #314258;background:#05080d;display:grid;place-items:center}.cameraFrame img{position:absolute;inset:0;width:100%;height:100%;object-fit:contain}.cameraFrame span{color:var(--muted);font-size:11px;padding:20px;text-align:center}.camMeta{display:flex;justify-content:space-between;gap:8px;margin-top:9px;color:var(--muted);font-size:10px}
    .voiceFab{position:fixed;z-index:31;right:13px;bottom:calc(76px + var(--safe-b));width:58px;height:58px;border:1px solid #3e86a8;border-radius:50%;background:radial-gradient(circle at 35% 28%,#36dfff,#12668e 45%,#18203c 72%);color:white;font-size:25px;box-shadow:0 12px 34px rgba(0,0,0,.58),0 0 24px rgba(43,217,255,.32);display:grid;place-items:center;transition:.18s;touch-action:none}.voiceFab:active{transform:scale(.94)}.voiceFab.listening{border-color:#ff7790;background:radial-gradient(circle at 35% 28%,#ff98aa,#a72443 48%,#3a1628 76%);animation:voicePulse 1s infinite}.voiceFab.unsupported{filter:grayscale(.7);opacity:.74}.voiceFab span{font-size:9px;position:absolute;bottom:-17px;white-space:nowrap;color:#9eb1c8;text-shadow:0 1px 3px #000}
    .voiceSheet{overflow:visible}.voiceOrb{width:74px;height:74px;margin:4px auto 12px;border-radius:50%;display:grid;place-items:center;font-size:31px;border:1px solid #34728e;background:radial-gradient(circle at 36% 28%,rgba(65,225,255,.45),rgba(22,78,109,.36) 48%,rgba(10,18,30,.95) 76%);box-shadow:inset 0 0 24px rgba(43,217,255,.17),0 0 28px rgba(43,217,255,.2)}.voiceOrb.listening{border-color:#ff7187;box-shadow:inset 0 0 24px rgba(255,82,105,.24),0 0 34px rgba(255,82,105,.35);animation:voicePulse 1s infinite}.voiceStatus{text-align:center;color:#b8c9dc;font-size:11px;min-height:18px}.voiceTranscript{margin-top:11px;padding:11px;border:1px solid #31465f;border-radius:12px;background:#09111c;color:#eff8ff;min-height:52px;font-size:13px;line-height:1.35}.voiceManual{display:grid;grid-template-columns:minmax(0,1fr) auto;gap:7px;margin-top:10px}.voiceInput{height:40px;border:1px solid #354a63;border-radius:10px;background:#09111b;padding:0 11px;outline:0}.voiceInput:focus{border-color:#3cb8e2}.voiceAction{min-width:82px;border:1px solid #397b99;border-radius:10px;background:#13334a;color:#e8f9ff;padding:0 12px;font-weight:750}.voiceControls{display:grid;grid-template-columns:1fr 1fr;gap:8px;margin-top:10px}.voiceControl{height:40px;border:1px solid #3b4f67;border-radius:10px;background:#152235;color:#eef6ff}.voiceControl.primary{border-color:#2f93bb;background:linear-gradient(145deg,#146d94,#153351)}.voiceBrowse{width:100%;margin-top:8px;border-color:#315f79;background:#10283a}.voiceResult{display:none;margin-top:11px;border:1px solid #324a63;border-radius:12px;background:#0b1623;padding:11px}.voiceResult.show{display:block}.voiceResult.ok{border-color:#27775e}.voiceResult.warn{border-color:#9c6b24}.voiceResult.error{border-color:#94394b}.voiceResult b{display:block;font-size:12px}.voiceResult p{margin:5px 0 0}.voiceSuggestions{display:flex;flex-wrap:wrap;gap:6px;margin-top:9px}.voiceSuggestion{min-height:29px;border:1px solid #34516c;border-radius:999px;background:#101f2f;color:#cfeeff;padding:4px 10px;font-size:10px}.voiceConfirm{--voice-hold:0%;position:relative;display:none;width:100%;height:48px;margin-top:10px;overflow:hidden;border:1px solid #d68d36;border-radius:11px;background:#623d11;color:#fff1cf;font-weight:850}.voiceConfirm.show{display:block}.voiceConfirm::before{content:"";position:absolute;inset:0 auto 0 0;width:var(--voice-hold);background:linear-gradient(90deg,rgba(255,202,88,.2),rgba(255,98,72,.58))}.voiceConfirm span{position:relative}.voiceMeta{display:flex;align-items:center;justify-content:space-between;gap:10px;margin-top:10px;padding:9px 10px;border:1px solid #2e435b;border-radius:11px;background:#0b1623;color:#8297af;font-size:9px}.voiceReplyToggle{display:flex;align-items:center;gap:8px;min-width:0;color:#dcecff;cursor:pointer}.voiceReplyToggle input{width:18px;height:18px;flex:0 0 auto;accent-color:#2bd9ff}.voiceReplyToggle span{display:flex;flex-direction:column;gap:1px}.voiceReplyToggle b{font-size:10px}.voiceReplyToggle small{color:#8297af;font-size:8px}.voiceHistory{margin-top:10px;border-top:1px solid #293b50;padding-top:9px}.voiceHistoryTitle{font-size:9px;text-transform:uppercase;letter-spacing:.55px;color:#748aa3}.voiceHistory button{display:block;width:100%;margin-top:5px;padding:6px 8px;border:0;border-radius:7px;background:#0e1a28;color:#aebed0;text-align:left;font-size:10px}.voiceExamples{margin-top:10px;color:#7f94ac;font-size:9px;line-height:1.45}
    #toast{position:fixed;z-index:80;left:50%;top:calc(67px + var(--safe-t));transform:translate(-50%,-12px);opacity:0;pointer-events:none;max-width:90%;padding:10px 13px;border-radius:11px;background:#101a28;border:1px solid #3b4d65;color:#eef5ff;font-size:11px;box-shadow:0 14px 38px rgba(0,0,0,.5);transition:.18s}#toast.show{opacity:1;transform:translate(-50%,0)}#toast.error{border-color:#983c4b;color:#ffc3cb}
    @keyframes pulse{50%{opacity:.38}}@keyframes voicePulse{50%{transform:scale(1.055);filter:brightness(1.2)}}
    @media (max-width:350px){:root{--key-size:19mm;--key-gap:1.7mm}.command .label{font-size:2.2mm}}
    @media (min-width:520px){:root{--key-size:21.5mm;--key-gap:2.4mm}.statusDeck{grid-template-columns:1.5fr 1fr 1fr}}
    @media (min-width:800px){:root{--key-size:22mm;--key-gap:2.6mm}#commandScroll{padding-inline:14px}.controls,.tabs,.statusDeck{padding-left:14px;padding-right:14px}}
  </style>
</head>
<body>
<div id="app">
  <header>
    <div class="logo"><svg viewBox="0 0 24 24" fill="none" stroke="currentColor" stroke-width="1.7"><rect x="4" y="3" width="16" height="18" rx="4" stroke="#48dfff"/><path d="M8 8h8M8 12h5"/><circle cx="16.5" cy="16.5" r="2.5" stroke="#35e5aa"/><path d="M15.4 16.5l.8.8 1.5-1.8" stroke="#35e5aa"/></svg></div>
    <div class="brand"><b>Vectorforge Remote</b><small id="sessionLabel">Connessione al PC…</small></div>
    <div id="connectionPill" class="pill"><i class="dot"></i><span id="connectionText">Offline</span></div>
    <button id="cameraBtn" class="cameraBtn" aria-label="Webcam"><svg viewBox="0 0 24 24" fill="none" stroke="currentColor" stroke-width="1.8"><path d="M4 7h4l2-2h4l2 2h4v12H4z"/><circle cx="12" cy="13" r="4"/></svg></button>
  </header>

  <section class="statusDeck">
    <div class="statusCard tool active"><span>Strumento attivo</span><b id="activeTool">—</b></div>
    <div class="statusCard"><span>Selezione</span><b id="selectionState">0 oggetti</b></div>
    <div class="statusCard"><span>Vista</span><b id="viewState">100% · snap off</b></div>
  </section>

  <main>
    <div class="controls"><input id="search" class="search" type="search" autocomplete="off" placeholder="Cerca funzione…"><button id="clearSearch" class="clearBtn" aria-label="Cancella ricerca">×</button></div>
    <div id="tabs" class="tabs"></div>
    <div id="commandScroll"><div id="commandContent"></div></div>
  </main>

  <footer id="bottomNav">
    <button class="navBtn active" data-category="Strumenti"><i>⌖</i><span>Strumenti</span></button>
    <button class="navBtn" data-category="Forme"><i>◇</i><span>Forme</span></button>
    <button class="navBtn" data-category="Nodi"><i>◆</i><span>Nodi</span></button>
    <button class="navBtn" id="workNav"><i>▤</i><span>Lavoro</span></button>
    <button class="navBtn cameraNav" id="cameraNav"><i>◉</i><span>Webcam</span></button>
    <button class="navBtn stop" id="stopBtn"><i>■</i><span>STOP</span></button>
  </footer>
</div>

<button id="voiceBtn" class="voiceFab" aria-label="Comandi vocali">🎙<span>VOCE</span></button>

<div id="laserHud" class="laserHud"><div class="laserTop"><span id="laserPhase">Lavorazione in corso</span><b id="laserPercent">0%</b></div><div class="progress"><i id="laserProgress"></i></div><div id="laserTime" style="color:#c197a0;font-size:9px;margin-top:5px"></div></div>

<div id="cameraModal" class="modal"><div class="sheet"><button id="closeCamera" class="close">×</button><h2>Vista lavoro</h2><p>Flusso in tempo reale della webcam collegata a Vectorforge.</p><div class="cameraFrame"><span id="cameraMessage">Webcam non disponibile.</span><img id="cameraStream" alt="Webcam laser"></div><div class="camMeta"><span id="cameraStatus">In attesa…</span><span id="cameraMode"></span></div></div></div>

<div id="voiceModal" class="modal"><div class="sheet voiceSheet"><button id="closeVoice" class="close">×</button><h2>Comando vocale</h2><p>Sul telefono tocca “Ascolta” e parla. Dal PC premi una volta il tasto assegnato nelle scorciatoie per attivare il microfono.</p><div id="voiceOrb" class="voiceOrb">🎙</div><div id="voiceStatus" class="voiceStatus">Tocca “Ascolta” e parla chiaramente.</div><div id="voiceTranscript" class="voiceTranscript">In attesa del comando…</div><div class="voiceManual"><input id="voiceText" class="voiceInput" type="text" autocomplete="off" enterkeyhint="go" placeholder="Oppure scrivi il comando…"><button id="voiceRunText" class="voiceAction">Esegui</button></div><div class="voiceControls"><button id="voiceListen" class="voiceControl primary">🎙 Ascolta</button><button id="voiceCancelListen" class="voiceControl">Interrompi</button></div><button id="voiceBrowse" class="voiceControl voiceBrowse">☰ Sfoglia tutti i comandi</button><div id="voiceResult" class="voiceResult"><b id="voiceResultTitle"></b><p id="voiceResultMessage"></p><div id="voiceSuggestions" class="voiceSuggestions"></div></div><button id="voiceConfirm" class="voiceConfirm"><span>TIENI PREMUTO PER CONFERMARE</span></button><div class="voiceMeta"><label class="voiceReplyToggle"><input id="voiceSpeakReplies" type="checkbox"><span><b>🔊 Conferme vocali</b><small id="voiceReplyState">Disattivate</small></span></label><span id="voiceSupport"></span></div><div id="voiceHistory" class="voiceHistory"></div><div class="voiceExamples">Esempi: “crea 3 rettangoli 50 per 70 distanziati di 30 millimetri”, “ridimensiona a 60 per 40”, “sposta il cerchio a destra di 10”, “metti tutti i cerchi sul taglio”, “raggio angoli del rettangolo 5”, “duplica la selezione 3 volte a destra distanza 20”, “seleziona nodo 2”, “sposta nodo 2 a destra di 3”, “crea un layer chiamato casa”, “crea testo ciao a tutti”, “disattiva risposta vocale”, “stop”.</div></div></div>

<div id="toast"></div>

<script>
(()=>{
  'use strict';
  const $=id=>document.getElementById(id);
  const params=new URLSearchParams(location.search);
  const token=params.get('t')||'';
  let clientId=localStorage.getItem('vf_remote_client');
  if(!clientId){clientId='remote_'+Math.random().toString(36).slice(2)+Date.now().toString(36);localStorage.setItem('vf_remote_client',clientId)}
  const endpoint=(path,extra='')=>path+'?t='+encodeURIComponent(token)+'&client='+encodeURIComponent(clientId)+(extra?'&'+extra:'');
  const manifest=document.createElement('link');manifest.rel='manifest';manifest.href=endpoint('/manifest.webmanifest');document.head.appendChild(manifest);
  const keycapUrl=endpoint('/remote-keycap.png');document.documentElement.style.setProperty('--key-image','url("'+keycapUrl+'")');
  const keycapPreload=document.createElement('link');keycapPreload.rel='preload';keycapPreload.as='image';keycapPreload.href=keycapUrl;document.head.appendChild(keycapPreload);

  let state=null,commands=[],controller=null,controllerRevision=-1,category='Strumenti',search='',pollBusy=false,online=false,cameraOpen=false,mainView='commands',workLaserTab='move',workLayerSignature='';
  let holdTimer=null,holdFrame=null,holdStarted=0,holdButton=null;
  let startHoldTimer=null,startHoldFrame=null,startHoldButton=null,startHoldStarted=0,startHoldPointer=false,startChallenge=null;
  let voiceRecognition=null,voiceListening=false,voiceFinalReceived=false,voiceSingleTapMode=false,voicePending=null,voiceHoldTimer=null,voiceHoldFrame=null,voiceHoldStarted=0,voiceHoldButton=null;
  let voicePttHeld=false,voicePttSource='',voicePttCommittedText='',voiceCycleFinalText='',voiceCycleInterimText='',voicePttFinishing=false,voicePttFatalError=false,voiceRestartTimer=null,voiceFinishTimer=null,voiceAbortRequested=false;
  let voiceControlRevision=0,voiceControlStopped=false,voiceAudioContext=null;
  let fullscreenPending=false,fullscreenFailures=0,wakeLock=null;

  async function api(path,options={}){
    const {timeoutMs=5000,...fetchOptions}=options;
    const abortController=new AbortController();
    const timeout=setTimeout(()=>abortController.abort(),timeoutMs);
    try{
      const response=await fetch(endpoint(path),{cache:'no-store',...fetchOptions,signal:abortController.signal,headers:{'Content-Type':'application/json',...(fetchOptions.headers||{})}});
      let data={ok:false,message:'Risposta non valida'};try{data=await response.json()}catch{}
      if(!response.ok&&!data.message)data.message='Errore '+response.status;return data;
    }catch(error){
      return {ok:false,message:error?.name==='AbortError'?'Vectorforge non risponde entro il tempo previsto.':'Connessione al Remote non disponibile.'};
    }finally{clearTimeout(timeout)}
  }
  function clamp(value,min,max){return Math.min(max,Math.max(min,value))}
  function escapeHtml(value){return String(value??'').replace(/[&<>"']/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;',"'":'&#39;'}[c]))}
  function isCustomController(){return controller?.mode==='custom'}
  function numberValue(value,fallback,min,max){const number=Number(value);return Number.isFinite(number)?clamp(number,min,max):fallback}
  function integerValue(value,fallback,min,max){return Math.round(numberValue(value,fallback,min,max))}
  function safeColor(value,fallback){const text=String(value||'').trim();return /^#[0-9a-f]{6}([0-9a-f]{2})?$/i.test(text)?text:fallback}
  function rgba(value,alpha){const color=safeColor(value,'#000000').slice(1,7);return 'rgba('+parseInt(color.slice(0,2),16)+','+parseInt(color.slice(2,4),16)+','+parseInt(color.slice(4,6),16)+','+clamp(alpha,0,1)+')'}
  const cssPixelsPerMillimeter=96/25.4;
  function cssPixelsFromMillimeters(value){return (Number(value)*cssPixelsPerMillimeter).toFixed(3)+'px'}
  function configuredCommandIds(){return new Set((controller?.buttons||[]).map(button=>button.commandId))}
  function categoryList(){const source=isCustomController()?commands.filter(command=>configuredCommandIds().has(command.id)):commands;return [...new Set(source.map(command=>command.category))]}
  function setCategory(next){mainView='commands';category=next;search='';$('search').value='';syncMainView();renderTabs();renderCommands();document.querySelectorAll('[data-category]').forEach(button=>button.classList.toggle('active',button.dataset.category===next));$('workNav').classList.remove('active');$('commandScroll').scrollTop=0}

  function renderTabs(){
    if(isCustomController()&&!controller.showCategories){$('tabs').innerHTML='';return}
    const categories=categoryList();
    if(categories.length&&!categories.includes(category))category=categories[0];
    $('tabs').innerHTML=categories.map(name=>'<button class="tab '+(name===category?'active':'')+'" data-tab="'+escapeHtml(name)+'">'+escapeHtml(name)+'</button>').join('');
    $('tabs').querySelectorAll('[data-tab]').forEach(button=>button.addEventListener('click',()=>setCategory(button.dataset.tab)));
  }

  function renderCommands(){
    if(isCustomController()){
      const term=search.trim().toLocaleLowerCase('it');
      let entries=(controller.buttons||[]).filter(layout=>layout.visible!==false).map(layout=>({layout,command:commands.find(command=>command.id===layout.commandId)})).filter(entry=>entry.command);
      entries=entries.filter(entry=>term
        ? ((entry.layout.label||entry.command.label)+' '+entry.command.category+' '+(entry.command.description||'')).toLocaleLowerCase('it').includes(term)
        : (!controller.showCategories||entry.command.category===category));
      const title=term?'Risultati':(controller.name||'Controller personalizzato');
      const sectionClass=controller.showSectionTitle?'sectionTitle':'sectionTitle hidden';
      const buttons=entries.map(entry=>{
        const layout=entry.layout,command=entry.command;
        const keyWidth=numberValue(controller.keyWidthMm,21,12,45),keyHeight=numberValue(controller.keyHeightMm,21,12,45),gap=numberValue(controller.gapMm,2.2,0,12),padding=numberValue(controller.paddingMm,2.5,0,15);
        const column=integerValue(layout.column,1,1,integerValue(controller.columns,4,1,12)),row=integerValue(layout.row,1,1,120),columnSpan=integerValue(layout.columnSpan,1,1,12),rowSpan=integerValue(layout.rowSpan,1,1,12);
        const free=layout.freePositioned===true;
        const x=free?numberValue(layout.xMm,0,0,400):padding+(column-1)*(keyWidth+gap);
        const y=free?numberValue(layout.yMm,0,0,1600):padding+(row-1)*(keyHeight+gap);
        const customSize=layout.useCustomSize===true;
        const width=free&&customSize?numberValue(layout.widthMm,keyWidth,8,400):(free?keyWidth:columnSpan*keyWidth+Math.max(0,columnSpan-1)*gap);
        const height=free&&customSize?numberValue(layout.heightMm,keyHeight,8,1600):(free?keyHeight:rowSpan*keyHeight+Math.max(0,rowSpan-1)*gap);
        const textColor=safeColor(layout.textColor,safeColor(controller.textColor,'#f0f2f5'));
        const activeColor=safeColor(layout.activeColor,safeColor(controller.activeColor,'#2bd9ff'));
        const buttonColor=safeColor(layout.buttonColor,safeColor(controller.buttonColor,'#24272c'));
        const font=numberValue(layout.fontSizeMm,0,0,10)||numberValue(controller.fontSizeMm,2.4,1.2,8);
        const icon=numberValue(layout.iconSizeMm,0,0,18)||numberValue(controller.iconSizeMm,5.6,2,15);
        const opacity=numberValue(layout.opacity,1,.15,1)*numberValue(controller.keyOpacity,1,.15,1);
        const showLabel=controller.showLabels!==false&&layout.showLabel!==false;
        const showIcon=controller.showIcons!==false&&layout.showIcon!==false;
        const xPx=x*cssPixelsPerMillimeter,yPx=y*cssPixelsPerMillimeter,widthPx=width*cssPixelsPerMillimeter,heightPx=height*cssPixelsPerMillimeter;
        const style='left:'+xPx.toFixed(3)+'px!important;top:'+yPx.toFixed(3)+'px!important;width:'+widthPx.toFixed(3)+'px!important;height:'+heightPx.toFixed(3)+'px!important;--item-width:'+widthPx.toFixed(3)+'px;--item-height:'+heightPx.toFixed(3)+'px;--item-font:'+cssPixelsFromMillimeters(font)+';--item-icon:'+cssPixelsFromMillimeters(icon)+';--item-text:'+textColor+';--item-button:'+buttonColor+';--item-tint:'+rgba(buttonColor,.08)+';--item-active-border:'+activeColor+';--item-active-tint:'+rgba(activeColor,.2)+';--item-danger-tint:'+rgba(safeColor(controller.dangerColor,'#ff5269'),.2)+';--item-opacity:'+opacity;
        const label=layout.label||command.label,iconText=layout.icon||command.icon||'•';
        return '<div class="customKeySlot '+(command.active?'active ':'')+(command.danger?'danger ':'')+'" data-left-px="'+xPx.toFixed(3)+'" data-top-px="'+yPx.toFixed(3)+'" data-width-px="'+widthPx.toFixed(3)+'" data-height-px="'+heightPx.toFixed(3)+'" style="'+style+'"><button class="command customCommand '+(command.active?'active ':'')+(command.danger?'danger ':'')+'" data-command="'+escapeHtml(command.id)+'" '+(command.enabled?'':'disabled')+' aria-pressed="'+(command.active?'true':'false')+'" title="'+escapeHtml(command.description||label)+'">'+(showIcon?'<span class="ico">'+escapeHtml(iconText)+'</span>':'')+(showLabel?'<span class="label">'+escapeHtml(label)+'</span>':'')+(command.requiresHold?'<span class="holdMark">TIENI</span>':'')+'</button></div>';
      }).join('');
      $('commandContent').innerHTML='<div class="'+sectionClass+'"><h2>'+escapeHtml(title)+'</h2><span>'+entries.length+' tasti</span></div>'+(buttons?'<div class="commandGrid customGrid">'+buttons+'</div>':'<div class="empty">Nessun tasto configurato. Apri l’editor sul PC.</div>');
      bindCommandButtons();
      enforceCustomButtonGeometry();
      requestAnimationFrame(enforceCustomButtonGeometry);
      return;
    }
    const term=search.trim().toLocaleLowerCase('it');
    const filtered=commands.filter(command=>term
      ? (command.label+' '+command.category+' '+(command.description||'')).toLocaleLowerCase('it').includes(term)
      : command.category===category);
    const title=term?'Risultati':'Comandi · '+category;
    $('commandContent').innerHTML='<div class="sectionTitle"><h2>'+escapeHtml(title)+'</h2><span>'+filtered.length+' funzioni</span></div>'+ 
      (filtered.length?'<div class="commandGrid">'+filtered.map(command=>'<button class="command '+(command.active?'active ':'')+(command.danger?'danger ':'')+'" data-command="'+escapeHtml(command.id)+'" '+(command.enabled?'':'disabled')+' title="'+escapeHtml(command.description||command.label)+'"><span class="ico">'+escapeHtml(command.icon||'•')+'</span><span class="label">'+escapeHtml(command.label)+'</span>'+(command.requiresHold?'<span class="holdMark">TIENI</span>':'')+'</button>').join('')+'</div>':'<div class="empty">Nessuna funzione trovata.</div>');
    bindCommandButtons();
  }

  function syncMainView(){
    const work=mainView==='work',custom=isCustomController(),c=controller||{};
    document.body.classList.toggle('work-mode',work);
    document.querySelector('.statusDeck').style.display=work?'none':(custom&&c.showStatus===false?'none':'grid');
    document.querySelector('.controls').style.display=work?'none':(custom&&c.showSearch!==true?'none':'flex');
    $('tabs').style.display=work?'none':(custom&&c.showCategories!==true?'none':'flex');
    $('workNav').classList.toggle('active',work);
    if(work)document.querySelectorAll('[data-category]').forEach(button=>button.classList.remove('active'));
  }

  function openWorkView(){
    mainView='work';workLayerSignature='';syncMainView();renderWorkPanel(true);$('commandScroll').scrollTop=0;
  }

  function webColor(value){const color=safeColor(value,'#ffffff');return color.length===9?'#'+color.slice(-6):color}
  function checked(value){return value?' checked':''}
  function disabled(value){return value?' disabled':''}
  function operationOptions(selected,construction){
    const choices=[['cut','Taglio'],['engrave','Incisione'],['fill','Riempimento'],['guide','Segno / guida']];
    return choices.map(choice=>'<option value="'+choice[0]+'" '+(choice[0]===selected?'selected':'')+'>'+choice[1]+'</option>').join('');
  }

  function renderWorkPanel(force=false){
    if(mainView!=='work'||!state?.controlPanel)return;
    const panel=state.controlPanel,layers=panel.layers||[],selected=layers.find(layer=>layer.id===panel.selectedLayerId)||layers[0]||null;
    const signature=JSON.stringify({selected:panel.selectedLayerId,speed:panel.speedUnit,hasSelection:panel.hasSelection,layers});
    if(!force&&signature===workLayerSignature){updateWorkLiveState();return}
    workLayerSignature=signature;
    const tabs=layers.map(layer=>'<button class="layerTabRail '+(selected&&layer.id===selected.id?'active':'')+'" style="--layer-color:'+webColor(layer.color)+'" data-layer-select="'+escapeHtml(layer.id)+'" title="'+escapeHtml(layer.name)+'">'+(selected&&layer.id===selected.id?'✓':'')+'</button>').join('');
    const editor=selected?renderLayerEditor(selected,panel):'<div class="layerCard" style="--layer-color:#596573">Nessun layer disponibile.</div>';
    $('commandContent').innerHTML='<div class="workView" id="workPanel">'+
      '<section class="workSection"><div class="workActions"><button class="workBtn" data-layer-command="add">+ Layer</button><button class="workBtn" data-layer-command="duplicate" '+disabled(!selected||selected.construction)+'>Duplica</button><button class="workBtn" data-layer-command="delete" '+disabled(!selected||selected.construction||layers.length<=1)+'>Elimina</button><button class="workBtn" data-layer-command="show-all">Mostra</button></div><div class="activeLayerLabel">Layer attivo: '+escapeHtml(selected?.name||'nessuno')+'</div><div class="layerLayout"><div class="layerTabsRail">'+tabs+'</div>'+editor+'</div></section>'+
      renderLaserPanel(panel.laser||{},panel)+
      '</div>';
    bindWorkPanel();updateWorkLiveState();
  }

  function renderLayerEditor(layer,panel){
    const construction=!!layer.construction,accent=webColor(layer.color),summary=Math.round(layer.powerPercent)+'% · '+Number(layer.workSpeed).toLocaleString('it-IT')+' '+escapeHtml(panel.speedUnit||'mm/min')+' · ×'+layer.passes;
    return '<div class="layerCard" style="--layer-color:'+accent+'" data-layer-id="'+escapeHtml(layer.id)+'">'+
      '<div class="layerHead"><input id="layerColor" class="colorPick" type="color" value="'+accent+'" '+disabled(construction)+' aria-label="Colore layer"><input id="layerName" class="layerName" maxlength="48" value="'+escapeHtml(layer.name)+'" '+disabled(construction)+'><span class="itemCount" title="Oggetti nel layer">✎ '+layer.itemCount+'</span></div>'+
      '<div class="layerMeta"><select id="layerOperation" class="workSelect" '+disabled(construction)+'>'+operationOptions(layer.operation,construction)+'</select><span>'+summary+'</span></div>'+
      '<div class="layerTools"><button class="miniBtn" data-layer-action="items" title="Elementi layer">▤</button><span></span><button class="miniBtn '+(layer.laserMode==='M4'?'active':'')+'" data-layer-action="laser-mode" '+disabled(construction)+'>'+escapeHtml(layer.laserMode||'M3')+'</button><button class="miniBtn '+(layer.visible?'active':'')+'" data-layer-action="visible" title="Visibilità">◉</button><button class="miniBtn '+(layer.locked?'dangerActive':'')+'" data-layer-action="locked" title="Blocca">▣</button><button class="miniBtn '+(layer.outputEnabled?'active':'')+'" data-layer-action="output" '+disabled(construction)+' title="Output laser">ϟ</button><button class="miniBtn '+(layer.solo?'active':'')+'" data-layer-action="solo" title="Solo layer">⊙</button><button class="miniBtn" data-layer-action="move-up" '+disabled(!layer.canMoveUp)+' title="Sposta su">↑</button><button class="miniBtn" data-layer-action="move-down" '+disabled(!layer.canMoveDown)+' title="Sposta giù">↓</button><button class="miniBtn" data-layer-action="assign" '+disabled(!panel.hasSelection||construction)+' title="Assegna selezione">+</button></div>'+
      (construction?'<div class="workHint">Layer CAD di sistema: visibilità e blocco restano controllabili, i parametri laser no.</div>':'<div class="layerParams"><div class="layerParamsTitle">Parametri layer</div><div class="paramGrid"><label class="fieldLabel">Potenza %<input id="layerPower" class="workInput" inputmode="decimal" value="'+layer.powerPercent+'"></label><label class="fieldLabel">Velocità '+escapeHtml(panel.speedUnit||'mm/min')+'<input id="layerSpeed" class="workInput" inputmode="decimal" value="'+layer.workSpeed+'"></label><label class="fieldLabel">Passaggi<input id="layerPasses" class="workInput" inputmode="numeric" value="'+layer.passes+'"></label><label class="fieldLabel">Kerf mm<input id="layerKerf" class="workInput" inputmode="decimal" value="'+layer.kerfOffset+'"></label></div><label class="switchLine"><input id="layerAir" type="checkbox" '+checked(layer.airAssist)+'> Air assist per questo layer</label></div>')+
      '</div>';
  }

  function renderLaserPanel(laser,panel){
    const anchors=['TopLeft','TopCenter','TopRight','MiddleLeft','Center','MiddleRight','BottomLeft','BottomCenter','BottomRight'];
    const anchorButtons=anchors.map(anchor=>'<button class="anchorBtn '+(laser.startAnchor===anchor?'active':'')+'" data-anchor="'+anchor+'" '+disabled(laser.startMode==='AbsoluteCoordinates')+'>●</button>').join('');
    return '<section class="workSection" id="laserControl"><div class="machineLine"><i id="workMachineDot" class="machineDot '+(laser.connected?'connected':'')+'"></i><span id="workMachineName">'+escapeHtml(laser.machineName||'Macchina laser')+' '+(laser.connected?'collegata':'scollegata')+'</span></div><div id="workPhase" class="jobPhase">'+escapeHtml(laser.phase||'Pronto')+'</div><div class="jobProgress"><i id="workProgress" style="width:'+clamp(laser.progress||0,0,100)+'%"></i></div><div id="workTime" class="jobTime">'+escapeHtml(laser.time||'Tempo: 00:00:00 | Stima: --')+'</div>'+
      '<div class="laserTabs"><button class="laserTabBtn '+(workLaserTab==='move'?'active':'')+'" data-laser-tab="move">Spostamento</button><button class="laserTabBtn '+(workLaserTab==='preview'?'active':'')+'" data-laser-tab="preview">Anteprima</button><button class="laserTabBtn '+(workLaserTab==='console'?'active':'')+'" data-laser-tab="console">Consolle</button></div>'+
      '<div class="laserPane '+(workLaserTab==='move'?'active':'')+'" data-laser-pane="move"><div class="controlBox"><div class="controlTitle"><span>CONTROLLO MANUALE</span><label class="switchLine" style="margin:0"><input id="frameLaserToggle" type="checkbox" '+checked(laser.frameLaserEnabled)+' '+disabled(!laser.frameLaserAvailable&&!laser.frameLaserEnabled)+'> Laser frame</label></div><div class="controlGrid"><label class="fieldLabel">Potenza punto laser<input id="frameLaserPower" class="workInput" inputmode="decimal" value="'+(laser.frameLaserPower??0.5)+'"></label><span></span><label class="fieldLabel">Passo mm<input id="jogStep" class="workInput" inputmode="decimal" value="'+(laser.jogStep??10)+'"></label><label class="fieldLabel">Velocità ('+escapeHtml(laser.speedUnit||'mm/min')+')<input id="jogSpeed" class="workInput" inputmode="decimal" value="'+(laser.jogSpeed??3000)+'"></label></div><div class="jogPad"><button class="miniBtn jogUp" data-laser-command="laser.jog.up">▲</button><button class="miniBtn jogLeft" data-laser-command="laser.jog.left">◀</button><button class="miniBtn jogHome" data-laser-command="laser.homing" data-confirm="Avviare l\'homing macchina? La testa si muoverà fino ai finecorsa.">⌂</button><button class="miniBtn jogRight" data-laser-command="laser.jog.right">▶</button><button class="miniBtn jogDown" data-laser-command="laser.jog.down">▼</button></div><button class="miniBtn" style="display:block;width:128px;margin:6px auto 0" data-laser-command="laser.jog.zero" data-confirm="Ritornare a X0 Y0 senza eseguire l\'homing?">Vai a X0 Y0</button></div>'+
      '<div class="controlBox"><div class="controlTitle">POSIZIONE LAVORO</div><select id="startMode" class="workSelect"><option value="AbsoluteCoordinates" '+(laser.startMode==='AbsoluteCoordinates'?'selected':'')+'>Coordinate assolute</option><option value="CurrentPosition" '+(laser.startMode==='CurrentPosition'?'selected':'')+'>Posizione attuale</option><option value="UserOrigin" '+(laser.startMode==='UserOrigin'?'selected':'')+'>Origine utente</option></select><div class="anchorRow"><span class="fieldLabel">Punto iniziale</span><div id="anchorGrid" class="anchorGrid">'+anchorButtons+'</div></div><div class="workHint">Con coordinate assolute il selettore a 9 punti non è necessario.</div></div>'+
      '<div class="jobActions"><button class="jobBtn" data-laser-command="laser.refresh-ports">Porte</button><button class="jobBtn" data-laser-command="laser.preview">Aggiorna</button><button class="jobBtn" data-laser-command="laser.frame" data-confirm="Avviare il test cornice?">Cornice</button><button class="jobBtn" data-laser-command="laser.export">Esporta</button><button class="jobBtn" data-laser-command="laser.calibrate-time" data-confirm="Avviare la calibrazione tempo dal PC?">Calibra tempo</button><button class="jobBtn '+(laser.pointMoveEnabled?'active':'')+'" data-laser-command="laser.point-move">⌖ Punta e vai</button></div><div class="jobFooter"><button id="workStartBtn" class="jobBtn jobStart"><span>▶ Avvia lavoro</span></button><button id="workPauseBtn" class="jobBtn jobPause">Ⅱ Pausa</button><button id="workStopBtn" class="jobBtn jobStop">■ STOP</button></div></div>'+
      '<div class="laserPane '+(workLaserTab==='preview'?'active':'')+'" data-laser-pane="preview"><pre id="workSummary" class="summaryBox">'+escapeHtml(laser.summary||'Premi Aggiorna per calcolare il lavoro.')+'</pre><div class="jobActions" style="margin-top:8px"><button class="jobBtn" data-laser-command="laser.preview">Aggiorna anteprima</button><button class="jobBtn" id="openCameraFromWork">Webcam</button></div></div>'+
      '<div class="laserPane '+(workLaserTab==='console'?'active':'')+'" data-laser-pane="console"><div class="workHint" style="margin-bottom:6px">Eventi, stato macchina, avvisi ed errori. Il flusso G-code non viene mostrato.</div><pre id="workConsole" class="gcodeBox">'+escapeHtml(laser.gcodeLog||'Consolle pronta.')+'</pre></div></section>';
  }

  function bindWorkPanel(){
    document.querySelectorAll('[data-layer-select]').forEach(button=>button.addEventListener('click',()=>sendRawCommand('remote.layer.select',button.dataset.layerSelect)));
    document.querySelectorAll('[data-layer-command]').forEach(button=>button.addEventListener('click',()=>handleLayerToolbar(button.dataset.layerCommand)));
    document.querySelectorAll('[data-layer-action]').forEach(button=>button.addEventListener('click',()=>sendRawCommand('remote.layer.'+button.dataset.layerAction,state.controlPanel.selectedLayerId)));
    ['layerName','layerOperation','layerPower','layerSpeed','layerPasses','layerKerf','layerAir'].forEach(id=>$(id)?.addEventListener('change',sendLayerUpdate));
    $('layerColor')?.addEventListener('change',event=>sendRawCommand('remote.layer.color',state.controlPanel.selectedLayerId+'|'+event.target.value));
    document.querySelectorAll('[data-laser-tab]').forEach(button=>button.addEventListener('click',()=>{workLaserTab=button.dataset.laserTab;document.querySelectorAll('[data-laser-tab]').forEach(item=>item.classList.toggle('active',item.dataset.laserTab===workLaserTab));document.querySelectorAll('[data-laser-pane]').forEach(item=>item.classList.toggle('active',item.dataset.laserPane===workLaserTab))}));
    document.querySelectorAll('[data-laser-command]').forEach(button=>button.addEventListener('click',()=>{if(button.dataset.confirm&&!confirm(button.dataset.confirm))return;sendRawCommand(button.dataset.laserCommand,button.dataset.confirm?'hold-confirmed':'')}));
    $('frameLaserToggle')?.addEventListener('change',event=>sendRawCommand('remote.laser.frame-guide',String(event.target.checked)));
    $('frameLaserPower')?.addEventListener('change',event=>sendRawCommand('remote.laser.frame-power',event.target.value));
    $('jogStep')?.addEventListener('change',event=>sendRawCommand('remote.laser.jog-step',event.target.value));
    $('jogSpeed')?.addEventListener('change',event=>sendRawCommand('remote.laser.jog-speed',event.target.value));
    $('startMode')?.addEventListener('change',event=>sendRawCommand('remote.laser.start-mode',event.target.value));
    document.querySelectorAll('[data-anchor]').forEach(button=>button.addEventListener('click',()=>sendRawCommand('remote.laser.anchor',button.dataset.anchor)));
    $('workPauseBtn')?.addEventListener('click',()=>sendRawCommand('remote.laser.pause'));
    $('workStopBtn')?.addEventListener('click',requestWorkStop);
    $('openCameraFromWork')?.addEventListener('click',openCamera);
    const start=$('workStartBtn');if(start){start.addEventListener('pointerdown',beginLaserStartHold);['pointerup','pointercancel','pointerleave'].forEach(name=>start.addEventListener(name,cancelLaserStartHold))}
  }

  function handleLayerToolbar(action){
    const selected=state?.controlPanel?.selectedLayerId||'';
    if(action==='delete'&&!confirm('Eliminare il layer? Gli oggetti verranno spostati sul layer più coerente.'))return;
    const id=action==='show-all'||action==='add'?'':selected;sendRawCommand('remote.layer.'+action,id);
  }

  function sendLayerUpdate(){
    const layer=state?.controlPanel?.layers?.find(item=>item.id===state.controlPanel.selectedLayerId);if(!layer||layer.construction)return;
    const payload={id:layer.id,name:$('layerName').value,operation:$('layerOperation').value,powerPercent:Number(String($('layerPower').value).replace(',','.')),workSpeed:Number(String($('layerSpeed').value).replace(',','.')),passes:Number($('layerPasses').value),kerfOffset:Number(String($('layerKerf').value).replace(',','.')),airAssist:$('layerAir').checked};
    sendRawCommand('remote.layer.update',JSON.stringify(payload));
  }

  async function sendRawCommand(id,value=''){
    navigator.vibrate?.(16);const data=await api('/api/command',{method:'POST',body:JSON.stringify({id,value})});
    toast(data.message||'Comando eseguito',!data.ok);await refreshState();return data;
  }

  function setText(id,value){const element=$(id);if(element)element.textContent=value??''}
  function setInputValue(id,value){const element=$(id);if(element&&document.activeElement!==element)element.value=value??''}
  function updateWorkLiveState(){
    if(mainView!=='work'||!state?.controlPanel?.laser)return;const laser=state.controlPanel.laser;
    $('workMachineDot')?.classList.toggle('connected',!!laser.connected);setText('workMachineName',(laser.machineName||'Macchina laser')+' '+(laser.connected?'collegata':'scollegata'));setText('workPhase',laser.phase||'Pronto');if($('workProgress'))$('workProgress').style.width=clamp(laser.progress||0,0,100)+'%';setText('workTime',laser.time||'Tempo: 00:00:00 | Stima: --');
    setText('workSummary',laser.summary||'Premi Aggiorna per calcolare il lavoro.');setText('workConsole',laser.gcodeLog||'Consolle pronta.');
    const frame=$('frameLaserToggle');if(frame){frame.checked=!!laser.frameLaserEnabled;frame.disabled=!laser.frameLaserAvailable&&!laser.frameLaserEnabled}setInputValue('frameLaserPower',laser.frameLaserPower);setInputValue('jogStep',laser.jogStep);setInputValue('jogSpeed',laser.jogSpeed);
    const mode=$('startMode');if(mode&&document.activeElement!==mode)mode.value=laser.startMode||'AbsoluteCoordinates';document.querySelectorAll('[data-anchor]').forEach(button=>{button.classList.toggle('active',button.dataset.anchor===laser.startAnchor);button.disabled=laser.startMode==='AbsoluteCoordinates'});
    document.querySelectorAll('[data-laser-command^="laser.jog"]').forEach(button=>button.disabled=!laser.canMove);
    const start=$('workStartBtn');if(start&&!startHoldPointer){start.disabled=!laser.canStart;start.querySelector('span').textContent=state.remoteStartArmed?'▶ Avvia lavoro':'▶ Arma sul PC'}
    const pause=$('workPauseBtn');if(pause){pause.disabled=!laser.canPause;pause.textContent=laser.paused||laser.pauseRequested?'▶ Riprendi':'Ⅱ Pausa'}const stop=$('workStopBtn');if(stop)stop.disabled=!laser.canStop;
  }

  async function beginLaserStartHold(event){
    const button=event.currentTarget;if(button.disabled||startHoldPointer)return;startHoldPointer=true;startHoldButton=button;button.setPointerCapture?.(event.pointerId);button.querySelector('span').textContent='Controllo lavoro…';
    const prepared=await api('/api/job/prepare',{method:'POST',body:'{}'});if(!startHoldPointer)return;if(!prepared.ok){toast(prepared.message||'Avvio non disponibile',true);cancelLaserStartHold();return}
    startChallenge={challenge:prepared.challenge,revision:prepared.revision};startHoldStarted=performance.now();button.querySelector('span').textContent='TIENI PREMUTO';
    const animate=()=>{if(!startHoldPointer||!startHoldButton)return;const value=clamp((performance.now()-startHoldStarted)/2000*100,0,100);startHoldButton.style.setProperty('--start-hold',value+'%');if(value<100)startHoldFrame=requestAnimationFrame(animate)};animate();
    startHoldTimer=setTimeout(confirmLaserStartFromWork,2000);
  }

  function cancelLaserStartHold(){if(startHoldTimer)clearTimeout(startHoldTimer);if(startHoldFrame)cancelAnimationFrame(startHoldFrame);if(startHoldButton){startHoldButton.style.setProperty('--start-hold','0%');const span=startHoldButton.querySelector('span');if(span)span.textContent=state?.remoteStartArmed?'▶ Avvia lavoro':'▶ Arma sul PC'}startHoldTimer=startHoldFrame=null;startHoldStarted=0;startHoldButton=null;startHoldPointer=false;startChallenge=null}
  async function confirmLaserStartFromWork(){
    const challenge=startChallenge,button=startHoldButton;startHoldTimer=null;if(!startHoldPointer||!challenge)return;startHoldPointer=false;navigator.vibrate?.([60,25,60]);if(button)button.querySelector('span').textContent='Avvio…';
    const data=await api('/api/job/start',{method:'POST',body:JSON.stringify(challenge)});toast(data.message||'Richiesta di avvio inviata',!data.ok);if(button)button.style.setProperty('--start-hold','0%');startHoldButton=null;startChallenge=null;await refreshState();
  }

  async function requestWorkStop(){navigator.vibrate?.([80,35,80]);const data=await api('/api/job/stop',{method:'POST',body:'{}'});toast(data.message||'STOP richiesto',!data.ok);await refreshState()}

  function bindCommandButtons(){
    $('commandContent').querySelectorAll('[data-command]').forEach(button=>{
      const command=commands.find(item=>item.id===button.dataset.command);if(!command)return;
      if(command.requiresHold){button.addEventListener('pointerdown',event=>beginCommandHold(event,commands.find(item=>item.id===command.id)||command));['pointerup','pointercancel','pointerleave'].forEach(name=>button.addEventListener(name,cancelCommandHold));}
      else button.addEventListener('click',()=>sendCommand(commands.find(item=>item.id===command.id)||command));
    });
  }

  function enforceCustomButtonGeometry(){
    $('commandContent').querySelectorAll('.customKeySlot').forEach(slot=>{
      const width=slot.dataset.widthPx+'px',height=slot.dataset.heightPx+'px';
      slot.style.setProperty('left',slot.dataset.leftPx+'px','important');
      slot.style.setProperty('top',slot.dataset.topPx+'px','important');
      for(const property of ['width','min-width','max-width','inline-size'])slot.style.setProperty(property,width,'important');
      for(const property of ['height','min-height','max-height','block-size'])slot.style.setProperty(property,height,'important');
      const button=slot.querySelector('.customCommand');
      if(button){
        button.style.setProperty('inset','0','important');
        for(const property of ['width','min-width','max-width','height','min-height','max-height','inline-size','block-size'])button.style.setProperty(property,'100%','important');
      }
    });
  }

  function updateCommandVisuals(){
    $('commandContent').querySelectorAll('[data-command]').forEach(button=>{
      const command=commands.find(item=>item.id===button.dataset.command);if(!command)return;
      button.classList.toggle('active',!!command.active);button.classList.toggle('danger',!!command.danger);button.disabled=!command.enabled;
      const slot=button.closest('.customKeySlot');if(slot){slot.classList.toggle('active',!!command.active);slot.classList.toggle('danger',!!command.danger)}
    });
  }

  async function sendCommand(command,holdConfirmed=false){
    if(!command.enabled)return;navigator.vibrate?.(18);
    const data=await api('/api/command',{method:'POST',body:JSON.stringify({id:command.id,value:holdConfirmed?'hold-confirmed':'',confirmed:holdConfirmed})});
    if(!data.ok)toast(data.message||'Comando non eseguito',true);else if(command.danger||command.requiresHold)toast(data.message||'Comando eseguito');
    await refreshState();
  }
  function beginCommandHold(event,command){
    const button=event.currentTarget;if(button.disabled)return;cancelCommandHold();button.setPointerCapture?.(event.pointerId);holdButton=button;holdStarted=performance.now();
    const animate=()=>{if(!holdStarted||!holdButton)return;const value=clamp((performance.now()-holdStarted)/900*100,0,100);holdButton.style.setProperty('--hold',value+'%');if(value<100)holdFrame=requestAnimationFrame(animate)};animate();
    holdTimer=setTimeout(()=>{const target=holdButton;cancelCommandHold();navigator.vibrate?.([45,25,45]);sendCommand(command,true);target?.blur()},900);
  }
  function cancelCommandHold(){if(holdTimer)clearTimeout(holdTimer);if(holdFrame)cancelAnimationFrame(holdFrame);if(holdButton)holdButton.style.setProperty('--hold','0%');holdTimer=holdFrame=null;holdStarted=0;holdButton=null}

  function updateFooterColumns(running){
    const categoriesVisible=!(isCustomController()&&controller?.showCategories!==true);
    const visibleButtons=(categoriesVisible?3:0)+2+(running?1:0);
    $('bottomNav').style.gridTemplateColumns='repeat('+Math.max(1,visibleButtons)+',1fr)';
  }

  function applyControllerLayout(){
    const custom=isCustomController(),c=controller||{};
    document.body.classList.toggle('custom-controller',custom);
    document.body.classList.toggle('show-controller-grid',custom&&c.showGrid===true);
    document.body.classList.remove('key-style-physical','key-style-flat','key-style-outline','key-style-glass');
    if(custom)document.body.classList.add('key-style-'+(['flat','outline','glass'].includes(c.buttonStyle)?c.buttonStyle:'physical'));
    const root=document.documentElement.style;
    if(custom){
      root.setProperty('--custom-background',safeColor(c.backgroundColor,'#080a0d'));
      root.setProperty('--custom-panel',safeColor(c.panelColor,'#15181d'));
      root.setProperty('--custom-text',safeColor(c.textColor,'#f0f2f5'));
      root.setProperty('--custom-active',safeColor(c.activeColor,'#2bd9ff'));
      root.setProperty('--custom-danger',safeColor(c.dangerColor,'#ff5269'));
      root.setProperty('--custom-button',safeColor(c.buttonColor,'#24272c'));
      root.setProperty('--custom-key-width',cssPixelsFromMillimeters(numberValue(c.keyWidthMm,21,12,45)));
      root.setProperty('--custom-key-height',cssPixelsFromMillimeters(numberValue(c.keyHeightMm,21,12,45)));
      root.setProperty('--custom-gap',cssPixelsFromMillimeters(numberValue(c.gapMm,2.2,0,12)));
      root.setProperty('--custom-padding',cssPixelsFromMillimeters(numberValue(c.paddingMm,2.5,0,15)));
      root.setProperty('--custom-font',cssPixelsFromMillimeters(numberValue(c.fontSizeMm,2.4,1.2,8)));
      root.setProperty('--custom-icon',cssPixelsFromMillimeters(numberValue(c.iconSizeMm,5.6,2,15)));
      root.setProperty('--custom-radius',cssPixelsFromMillimeters(numberValue(c.buttonRadiusMm,4,0,20)));
      root.setProperty('--custom-key-opacity',numberValue(c.keyOpacity,1,.15,1));
      root.setProperty('--custom-columns',integerValue(c.columns,4,1,12));
      root.setProperty('--custom-surface-width',cssPixelsFromMillimeters(numberValue(c.surfaceWidthMm,98,60,400)));
      root.setProperty('--custom-surface-height',cssPixelsFromMillimeters(numberValue(c.surfaceHeightMm,150,80,1600)));
      root.setProperty('--custom-grid-step',cssPixelsFromMillimeters(numberValue(c.gridStepMm,2,.5,20)));
      root.setProperty('--custom-background-image',c.hasBackgroundImage?'url("'+endpoint('/remote-background','v='+integerValue(c.revision,1,1,Number.MAX_SAFE_INTEGER))+'")':'none');
      root.setProperty('--custom-background-opacity',c.hasBackgroundImage?numberValue(c.backgroundImageOpacity,.72,0,1):0);
      root.setProperty('--custom-background-fit',c.backgroundImageFit==='contain'?'contain':'cover');
      document.body.style.fontFamily=String(c.fontFamily||'Segoe UI').slice(0,80)+',sans-serif';
    }else{
      document.body.style.removeProperty('font-family');
      root.setProperty('--custom-background-image','none');root.setProperty('--custom-background-opacity',0);
    }
    const header=document.querySelector('header'),status=document.querySelector('.statusDeck'),controls=document.querySelector('.controls'),footer=$('bottomNav');
    header.style.display=custom&&c.showHeader===false?'none':'flex';
    status.style.display=custom&&c.showStatus===false?'none':'grid';
    controls.style.display=custom&&c.showSearch!==true?'none':'flex';
    $('tabs').style.display=custom&&c.showCategories!==true?'none':'flex';
    footer.style.display=custom&&c.showFooter===false?'none':'grid';
    document.querySelectorAll('#bottomNav [data-category]').forEach(button=>button.style.display=custom&&c.showCategories!==true?'none':'flex');
    updateFooterColumns(!!state?.runtime?.laserRunning);
    document.querySelector('.brand b').textContent=custom?(c.headerTitle||'Vectorforge Remote'):'Vectorforge Remote';
    document.querySelector('meta[name="theme-color"]').content=custom?safeColor(c.backgroundColor,'#080a0d'):'#070a10';
    syncMainView();
  }

  function applyState(next){
    if(!next||!next.runtime)return;const previousCommands=commands;const incomingController=next.controller||{mode:'default',revision:0};const layoutChanged=controllerRevision!==incomingController.revision||controller?.mode!==incomingController.mode;state=next;commands=next.commands||[];controller=incomingController;controllerRevision=incomingController.revision??0;online=true;
    if(layoutChanged)applyControllerLayout();
    $('connectionPill').className='pill '+(next.runtime.laserRunning?'running':'online');$('connectionText').textContent=next.runtime.laserRunning?'LASER':'Online';$('sessionLabel').textContent=isCustomController()?(controller.headerSubtitle||next.sessionName):(next.sessionName+' · '+(next.runtime.machineProfile||next.runtime.machineName||'PC'));
    $('activeTool').textContent=next.runtime.activeToolLabel||'Selezione';$('selectionState').textContent=(next.runtime.selectionCount||0)+' / '+(next.runtime.objectCount||0)+' oggetti';$('viewState').textContent=(next.runtime.zoomPercent||100)+'% · snap '+(next.runtime.snapEnabled?'on':'off');
    $('cameraBtn').classList.toggle('ready',!!next.runtime.cameraReady);$('cameraStatus').textContent=next.runtime.cameraMessage||'Webcam non disponibile';$('cameraMode').textContent=next.runtime.cameraReady?'LIVE':'';$('cameraMessage').textContent=next.runtime.cameraMessage||'Webcam non disponibile';$('cameraMessage').style.display=next.runtime.cameraReady?'none':'block';
    const running=!!next.runtime.laserRunning;$('stopBtn').classList.toggle('show',running);updateFooterColumns(running);$('laserHud').classList.toggle('show',running);$('laserPhase').textContent=next.runtime.laserPhase||'Lavorazione in corso';$('laserPercent').textContent=Math.round(next.runtime.laserProgress||0)+'%';$('laserProgress').style.width=clamp(next.runtime.laserProgress||0,0,100)+'%';$('laserTime').textContent=next.runtime.laserTime||next.statusMessage||'';
    const structureChanged=previousCommands.length!==commands.length||previousCommands.some((item,index)=>commands[index]?.id!==item.id);
    if(mainView==='work'){renderWorkPanel();updateWorkLiveState()}
    else if(structureChanged||layoutChanged){renderTabs();renderCommands()}else updateCommandVisuals();
  }

  async function refreshState(){
    if(pollBusy)return;pollBusy=true;
    try{const next=await api('/api/state',{timeoutMs:4000});if(!next.ok)throw new Error(next.message||'Connessione rifiutata');applyState(next)}
    catch(error){online=false;$('connectionPill').className='pill';$('connectionText').textContent='Offline'}
    finally{pollBusy=false}
  }
  function pollDelay(){
    if(document.hidden)return 2500;
    if(voiceListening)return 1400;
    if(state?.runtime?.laserRunning)return 350;
    return online?850:1500;
  }
  async function poll(){await refreshState();setTimeout(poll,pollDelay())}

  const SpeechRecognitionCtor=window.SpeechRecognition||window.webkitSpeechRecognition||null;
  const VoiceDirectSupported=!!SpeechRecognitionCtor&&window.isSecureContext;
  function voiceDirectUnavailableMessage(){
    if(!SpeechRecognitionCtor)return 'Questo browser non offre il riconoscimento vocale diretto. Usa Chrome aggiornato sul telefono.';
    if(!window.isSecureContext)return 'Il Remote non è aperto tramite HTTPS attendibile. Chiudilo e usa il QR Remote sicuro dopo aver installato il certificato Vectorforge.';
    return 'Riconoscimento vocale diretto non disponibile. Usa il microfono della tastiera.';
  }
  function loadVoiceHistory(){try{return JSON.parse(localStorage.getItem('vf_remote_voice_history')||'[]').filter(item=>typeof item==='string').slice(0,5)}catch{return[]}}
  function saveVoiceHistory(text){const value=String(text||'').trim();if(!value)return;const history=[value,...loadVoiceHistory().filter(item=>item.toLocaleLowerCase('it')!==value.toLocaleLowerCase('it'))].slice(0,5);localStorage.setItem('vf_remote_voice_history',JSON.stringify(history));renderVoiceHistory()}
  function renderVoiceHistory(){const history=loadVoiceHistory(),host=$('voiceHistory');if(!host)return;host.innerHTML=history.length?'<div class="voiceHistoryTitle">Comandi recenti</div>'+history.map(item=>'<button data-voice-history="'+escapeHtml(item)+'">'+escapeHtml(item)+'</button>').join(''):'';host.querySelectorAll('[data-voice-history]').forEach(button=>button.addEventListener('click',()=>{$('voiceText').value=button.dataset.voiceHistory;submitVoiceTranscript(button.dataset.voiceHistory)}))}
  function openVoice(){voicePending=null;resetVoiceConfirmation();$('voiceModal').classList.add('show');$('voiceResult').className='voiceResult';$('voiceTranscript').textContent='In attesa del comando…';$('voiceBrowse').textContent='☰ Sfoglia '+commands.length+' comandi';$('voiceStatus').textContent=VoiceDirectSupported?'Tocca “Ascolta” e parla chiaramente.':voiceDirectUnavailableMessage();setVoiceRepliesEnabled(localStorage.getItem('vf_remote_voice_speak')==='1');$('voiceSupport').textContent=VoiceDirectSupported?'HTTPS · microfono disponibile · F11 attiva l’ascolto':(SpeechRecognitionCtor?'HTTPS non attendibile':'browser non compatibile');$('voiceListen').textContent=VoiceDirectSupported?'🎙 Ascolta':'Microfono non disponibile';renderVoiceHistory();setTimeout(()=>(VoiceDirectSupported?$('voiceListen'):$('voiceText'))?.focus(),80)}
  function closeVoice(){if(voicePttHeld)cancelVoicePushToTalk(false);else stopPhoneVoiceRecognition(false);resetVoiceConfirmation();$('voiceModal').classList.remove('show')}
  function setVoiceListening(active,message=''){voiceListening=active;$('voiceBtn').classList.toggle('listening',active);$('voiceOrb').classList.toggle('listening',active);$('voiceListen').textContent=active?(voicePttSource==='pc'?'● In ascolto dal PC…':'● In ascolto…'):'🎙 Ascolta';if(message)$('voiceStatus').textContent=message}
  function clearVoiceTimers(){if(voiceRestartTimer)clearTimeout(voiceRestartTimer);if(voiceFinishTimer)clearTimeout(voiceFinishTimer);voiceRestartTimer=voiceFinishTimer=null}
  function abortVoiceRecognition(){clearVoiceTimers();voiceAbortRequested=true;try{voiceRecognition?.abort()}catch{}voiceRecognition=null;setVoiceListening(false)}
  function stopPhoneVoiceRecognition(showMessage=true){voiceSingleTapMode=false;voiceFinalReceived=false;abortVoiceRecognition();if(showMessage)$('voiceStatus').textContent='Ascolto interrotto.'}
  function startPhoneVoiceRecognition(source='telefono'){
    source=source==='pc'?'pc':'telefono';
    if(!VoiceDirectSupported){openVoice();$('voiceStatus').textContent=voiceDirectUnavailableMessage();$('voiceText').focus();return}
    abortVoiceRecognition();openVoice();voiceAbortRequested=false;voiceSingleTapMode=true;voiceFinalReceived=false;voicePttSource=source;voiceRecognition=new SpeechRecognitionCtor();voiceRecognition.lang='it-IT';voiceRecognition.interimResults=true;voiceRecognition.continuous=false;voiceRecognition.maxAlternatives=3;
    voiceRecognition.onstart=()=>setVoiceListening(true,source==='pc'?'Microfono attivato da F11. Parla normalmente.':'Sto ascoltando…');
    voiceRecognition.onspeechstart=()=>setVoiceListening(true,'Voce rilevata. Continua a parlare.');
    voiceRecognition.onresult=event=>{let interim='',finalText='';for(let i=event.resultIndex;i<event.results.length;i++){const transcript=event.results[i][0]?.transcript||'';if(event.results[i].isFinal)finalText+=transcript;else interim+=transcript}$('voiceTranscript').textContent=(finalText||interim||'Sto ascoltando…').trim();if(finalText.trim()){voiceFinalReceived=true;voiceSingleTapMode=false;submitVoiceTranscript(finalText.trim())}};
    voiceRecognition.onerror=event=>{const messages={"not-allowed":window.isSecureContext?'Microfono bloccato. Consenti il microfono nelle autorizzazioni del sito, poi ricarica la pagina.':voiceDirectUnavailableMessage(),"service-not-allowed":'Il browser non consente il servizio vocale. Verifica il permesso microfono del sito e usa Chrome aggiornato.',"no-speech":'Non ho sentito nulla.',"network":'Il servizio di riconoscimento non è raggiungibile.',"audio-capture":'Microfono non disponibile o già utilizzato da un’altra applicazione.'};voiceSingleTapMode=false;voicePttSource='';setVoiceListening(false,messages[event.error]||('Errore microfono: '+event.error));if(event.error==='not-allowed'||event.error==='service-not-allowed')$('voiceText').focus()};
    voiceRecognition.onend=()=>{const completed=voiceFinalReceived;voiceRecognition=null;voicePttSource='';setVoiceListening(false);if(voiceSingleTapMode)$('voiceStatus').textContent=completed?'Comando ricevuto.':'Ascolto terminato. Puoi riprovare.';voiceSingleTapMode=false};
    try{voiceRecognition.start()}catch{voiceSingleTapMode=false;voicePttSource='';setVoiceListening(false,'Impossibile avviare il microfono. Controlla il permesso del sito e riprova.')}
  }
  function stopVoiceRecognitionGracefully(){try{voiceRecognition?.stop()}catch{finishVoicePushToTalk()}}
  function normalizeVoiceCaptureText(value){return String(value||'').replace(/\s+/g,' ').trim()}
  function currentVoiceCaptureText(){return normalizeVoiceCaptureText([voicePttCommittedText,voiceCycleFinalText,voiceCycleInterimText].filter(Boolean).join(' '))}
  function updateVoiceCaptureTranscript(){const text=currentVoiceCaptureText();$('voiceTranscript').textContent=text||'Sto ascoltando…'}
  function resetVoiceCaptureState(){voicePttCommittedText='';voiceCycleFinalText='';voiceCycleInterimText='';voicePttFinishing=false;voicePttFatalError=false;voiceAbortRequested=false;clearVoiceTimers()}
  function ensureVoiceAudioContext(){try{const AudioCtor=window.AudioContext||window.webkitAudioContext;if(!AudioCtor)return null;if(!voiceAudioContext)voiceAudioContext=new AudioCtor();if(voiceAudioContext.state==='suspended')voiceAudioContext.resume?.();return voiceAudioContext}catch{return null}}
  function playVoiceTone(frequency,duration=70){try{const context=ensureVoiceAudioContext();if(!context)return;const oscillator=context.createOscillator(),gain=context.createGain(),now=context.currentTime;oscillator.frequency.value=frequency;gain.gain.setValueAtTime(.0001,now);gain.gain.exponentialRampToValueAtTime(.06,now+.01);gain.gain.exponentialRampToValueAtTime(.0001,now+duration/1000);oscillator.connect(gain);gain.connect(context.destination);oscillator.start(now);oscillator.stop(now+duration/1000+.02)}catch{}}
  function voiceErrorMessage(error){const messages={"not-allowed":window.isSecureContext?'Microfono bloccato. Consenti il microfono nelle autorizzazioni del sito, poi ricarica la pagina.':voiceDirectUnavailableMessage(),"service-not-allowed":'Il browser non consente il servizio vocale. Verifica il permesso microfono del sito e usa Chrome aggiornato.',"no-speech":'Non ho sentito nulla. Continua a tenere premuto il tasto del PC e riprova.',"network":'Il servizio di riconoscimento non è raggiungibile.',"audio-capture":'Microfono non disponibile o già utilizzato da un’altra applicazione.',"aborted":'Ascolto annullato.'};return messages[error]||('Errore microfono: '+error)}
  function startVoiceRecognitionCycle(){
    if(!VoiceDirectSupported){$('voiceStatus').textContent=voiceDirectUnavailableMessage();$('voiceText').focus();voicePttHeld=false;return}
    if(!voicePttHeld||voicePttSource!=='pc'||voiceRecognition)return;
    voiceAbortRequested=false;voiceCycleFinalText='';voiceCycleInterimText='';voiceRecognition=new SpeechRecognitionCtor();voiceRecognition.lang='it-IT';voiceRecognition.interimResults=true;voiceRecognition.continuous=true;voiceRecognition.maxAlternatives=3;
    voiceRecognition.onstart=()=>{setVoiceListening(true,'Microfono attivato dal tasto del PC. Parla normalmente.');navigator.vibrate?.(25)};
    voiceRecognition.onspeechstart=()=>setVoiceListening(true,'Voce rilevata. Continua a parlare.');
    voiceRecognition.onresult=event=>{let finalText='',interim='';for(let i=0;i<event.results.length;i++){const transcript=event.results[i][0]?.transcript||'';if(event.results[i].isFinal)finalText+=' '+transcript;else interim+=' '+transcript}voiceCycleFinalText=normalizeVoiceCaptureText(finalText);voiceCycleInterimText=normalizeVoiceCaptureText(interim);updateVoiceCaptureTranscript()};
    voiceRecognition.onerror=event=>{const error=event.error||'unknown';const fatal=error==='not-allowed'||error==='service-not-allowed'||error==='audio-capture'||error==='network';voicePttFatalError=fatal;$('voiceStatus').textContent=voiceErrorMessage(error);if(fatal)voicePttHeld=false};
    voiceRecognition.onend=()=>{voiceRecognition=null;setVoiceListening(false);if(voiceAbortRequested)return;if(voicePttHeld&&voicePttSource==='pc'&&!voicePttFatalError){if(voiceCycleFinalText)voicePttCommittedText=normalizeVoiceCaptureText(voicePttCommittedText+' '+voiceCycleFinalText);voiceCycleFinalText='';voiceCycleInterimText='';voiceRestartTimer=setTimeout(startVoiceRecognitionCycle,80);return}finishVoicePushToTalk()};
    try{voiceRecognition.start()}catch{voiceRecognition=null;voicePttHeld=false;voicePttFatalError=true;setVoiceListening(false,'Impossibile avviare il microfono dal tasto del PC. Tocca una volta il Remote, controlla il permesso del sito e riprova.');finishVoicePushToTalk()}
  }
  function beginVoicePushToTalk(source){
    if(source!=='pc')return;
    if(!VoiceDirectSupported){openVoice();$('voiceStatus').textContent=voiceDirectUnavailableMessage();$('voiceText').focus();return}
    if(voicePttHeld)return;
    if(voiceSingleTapMode||voiceRecognition)stopPhoneVoiceRecognition(false);ensureVoiceAudioContext();openVoice();resetVoiceCaptureState();voicePttHeld=true;voicePttSource='pc';playVoiceTone(880,65);startVoiceRecognitionCycle()
  }
  function releaseVoicePushToTalk(source=''){if(!voicePttHeld||voicePttSource!=='pc')return;if(source&&source!=='pc')return;voicePttHeld=false;$('voiceStatus').textContent='Tasto del PC rilasciato. Elaboro il comando…';playVoiceTone(520,55);navigator.vibrate?.([20,18,20]);if(voiceRecognition){stopVoiceRecognitionGracefully();voiceFinishTimer=setTimeout(finishVoicePushToTalk,1000)}else finishVoicePushToTalk()}
  function finishVoicePushToTalk(){if(voicePttFinishing)return;voicePttFinishing=true;clearVoiceTimers();const text=currentVoiceCaptureText();voiceRecognition=null;setVoiceListening(false);voicePttSource='';voicePttHeld=false;if(voicePttFatalError&&!text){voicePttFinishing=false;return}if(!text){$('voiceStatus').textContent='Non ho sentito un comando dal tasto del PC. Riprova.';voicePttFinishing=false;return}voicePttCommittedText='';voiceCycleFinalText='';voiceCycleInterimText='';submitVoiceTranscript(text).finally(()=>{voicePttFinishing=false})}
  function cancelVoicePushToTalk(showMessage=true){voicePttHeld=false;voicePttSource='';resetVoiceCaptureState();abortVoiceRecognition();if(showMessage)$('voiceStatus').textContent='Ascolto dal PC annullato.'}
  async function waitForPcVoiceControl(){
    if(!VoiceDirectSupported||voiceControlStopped)return;
    const abortController=new AbortController(),timeout=setTimeout(()=>abortController.abort(),15000);
    try{const response=await fetch(endpoint('/api/voice/control','since='+encodeURIComponent(voiceControlRevision)),{cache:'no-store',signal:abortController.signal,headers:{'Content-Type':'application/json'}});let data={ok:false};try{data=await response.json()}catch{}if(data.ok){const previousRevision=voiceControlRevision,nextRevision=Number(data.revision)||previousRevision;voiceControlRevision=nextRevision;if(nextRevision!==previousRevision&&data.targeted&&data.pressed)startPhoneVoiceRecognition('pc')}}
    catch{}
    finally{clearTimeout(timeout);if(!voiceControlStopped)setTimeout(waitForPcVoiceControl,40)}
  }
  function setVoiceRepliesEnabled(enabled,showToast=false){const active=enabled===true;$('voiceSpeakReplies').checked=active;$('voiceReplyState').textContent=active?'Attivate':'Disattivate';localStorage.setItem('vf_remote_voice_speak',active?'1':'0');if(!active&&'speechSynthesis'in window){try{speechSynthesis.cancel()}catch{}}if(showToast)toast(active?'Conferme vocali attivate.':'Conferme vocali disattivate.')}
  function normalizeVoiceUiText(value){return String(value||'').toLocaleLowerCase('it').normalize('NFD').replace(/[\u0300-\u036f]/g,'').replace(/[^a-z0-9]+/g,' ').trim()}
  function tryHandleVoiceReplySetting(transcript){const text=normalizeVoiceUiText(transcript);const mentionsReply=text.includes('risposta vocale')||text.includes('risposte vocali')||text.includes('conferma vocale')||text.includes('conferme vocali')||text.includes('voce di conferma');if(!mentionsReply)return false;const disable=['disattiva','spegni','togli','silenzia','muta'].some(word=>text.includes(word));const enable=['attiva','accendi','abilita','riattiva'].some(word=>text.includes(word));if(!disable&&!enable)return false;setVoiceRepliesEnabled(enable&&!disable);renderVoiceResult({ok:true,recognized:true,commandLabel:enable&&!disable?'Conferme vocali attivate':'Conferme vocali disattivate',message:enable&&!disable?'Vectorforge ripeterà ad alta voce l’esito dei comandi.':'Le conferme resteranno soltanto visive.'});$('voiceStatus').textContent='Impostazione aggiornata.';if(enable&&!disable)voiceSpeak('Conferme vocali attivate');return true}
  function voiceSpeak(message){if(!$('voiceSpeakReplies').checked||!('speechSynthesis'in window))return;try{speechSynthesis.cancel();const utterance=new SpeechSynthesisUtterance(String(message||'').slice(0,220));utterance.lang='it-IT';utterance.rate=1.02;speechSynthesis.speak(utterance)}catch{}}
  function renderVoiceResult(data){
    const panel=$('voiceResult');panel.className='voiceResult show '+(data.ok?'ok':data.recognized?'warn':'error');$('voiceResultTitle').textContent=data.commandLabel||((data.recognized?'Comando riconosciuto':'Non riconosciuto'));$('voiceResultMessage').textContent=data.message||'Nessun dettaglio disponibile.';
    const alternatives=Array.isArray(data.alternatives)?data.alternatives:[];$('voiceSuggestions').innerHTML=alternatives.map(item=>'<button class="voiceSuggestion" data-voice-suggestion="'+escapeHtml(item)+'">'+escapeHtml(item)+'</button>').join('');$('voiceSuggestions').querySelectorAll('[data-voice-suggestion]').forEach(button=>button.addEventListener('click',()=>submitVoiceTranscript(button.dataset.voiceSuggestion)));
  }
  async function submitVoiceTranscript(transcript){
    const text=String(transcript||'').trim();if(!text)return;voiceSingleTapMode=false;abortVoiceRecognition();saveVoiceHistory(text);$('voiceText').value=text;$('voiceTranscript').textContent=text;$('voiceStatus').textContent='Interpreto il comando…';resetVoiceConfirmation();if(tryHandleVoiceReplySetting(text))return;
    const data=await api('/api/voice',{method:'POST',body:JSON.stringify({transcript:text})});renderVoiceResult(data);$('voiceStatus').textContent=data.ok?'Comando elaborato.':'Serve una frase più precisa.';
    if(data.action==='confirm-command'){voicePending=data;$('voiceConfirm').classList.add('show');$('voiceConfirm span').textContent='TIENI PREMUTO: '+(data.commandLabel||'CONFERMA');navigator.vibrate?.([30,20,30]);return}
    if(data.action==='start-job'){voiceSpeak('Comando riconosciuto. Conferma l avvio dal pannello lavoro.');openWorkView();closeVoice();toast(data.message||'Apri il pannello Lavoro per confermare.');return}
    if(data.action==='executed'){voiceSpeak(data.message||'Comando eseguito');navigator.vibrate?.(30);await refreshState()}
  }
  function beginVoiceConfirmation(event){if(!voicePending||voiceHoldTimer)return;const button=event.currentTarget;voiceHoldButton=button;voiceHoldStarted=performance.now();button.setPointerCapture?.(event.pointerId);const animate=()=>{if(!voiceHoldButton)return;const value=clamp((performance.now()-voiceHoldStarted)/1200*100,0,100);voiceHoldButton.style.setProperty('--voice-hold',value+'%');if(value<100)voiceHoldFrame=requestAnimationFrame(animate)};animate();voiceHoldTimer=setTimeout(confirmVoiceCommand,1200)}
  function cancelVoiceConfirmation(){if(voiceHoldTimer)clearTimeout(voiceHoldTimer);if(voiceHoldFrame)cancelAnimationFrame(voiceHoldFrame);if(voiceHoldButton)voiceHoldButton.style.setProperty('--voice-hold','0%');voiceHoldTimer=voiceHoldFrame=null;voiceHoldStarted=0;voiceHoldButton=null}
  function resetVoiceConfirmation(){cancelVoiceConfirmation();voicePending=null;$('voiceConfirm')?.classList.remove('show')}
  async function confirmVoiceCommand(){const pending=voicePending;cancelVoiceConfirmation();if(!pending)return;navigator.vibrate?.([50,25,50]);const data=await api('/api/command',{method:'POST',body:JSON.stringify({id:pending.commandId,value:pending.commandValue||'',confirmed:true})});renderVoiceResult({...pending,ok:data.ok,action:data.ok?'executed':'blocked',message:data.message||pending.message});$('voiceConfirm').classList.remove('show');voicePending=null;toast(data.message||'Comando confermato',!data.ok);if(data.ok)voiceSpeak(data.message||'Comando eseguito');await refreshState()}
  $('voiceBtn').classList.toggle('unsupported',!VoiceDirectSupported);$('voiceBtn').title=VoiceDirectSupported?'Comandi vocali':'Comandi vocali: apri il QR Remote HTTPS';$('voiceBtn').addEventListener('click',startPhoneVoiceRecognition);$('voiceListen').addEventListener('click',startPhoneVoiceRecognition);$('closeVoice').addEventListener('click',closeVoice);$('voiceModal').addEventListener('click',event=>{if(event.target===$('voiceModal'))closeVoice()});$('voiceCancelListen').addEventListener('click',()=>{if(voicePttHeld)cancelVoicePushToTalk();else stopPhoneVoiceRecognition()});$('voiceBrowse').addEventListener('click',()=>{closeVoice();mainView='commands';search='';$('search').value='';syncMainView();renderTabs();renderCommands();toast(commands.length+' comandi disponibili: tocca o pronuncia il nome.');});$('voiceRunText').addEventListener('click',()=>submitVoiceTranscript($('voiceText').value));$('voiceText').addEventListener('keydown',event=>{if(event.key==='Enter')submitVoiceTranscript(event.currentTarget.value)});$('voiceSpeakReplies').addEventListener('change',event=>setVoiceRepliesEnabled(event.target.checked,true));$('voiceConfirm').addEventListener('pointerdown',beginVoiceConfirmation);['pointerup','pointercancel','pointerleave'].forEach(name=>$('voiceConfirm').addEventListener(name,cancelVoiceConfirmation));waitForPcVoiceControl();

  function openCamera(){cameraOpen=true;$('cameraModal').classList.add('show');$('cameraStream').src=endpoint('/camera.mjpg','v='+Date.now())}
  function closeCamera(){cameraOpen=false;$('cameraModal').classList.remove('show');$('cameraStream').removeAttribute('src')}
  $('cameraBtn').addEventListener('click',openCamera);$('cameraNav').addEventListener('click',openCamera);$('closeCamera').addEventListener('click',closeCamera);$('cameraModal').addEventListener('click',event=>{if(event.target===$('cameraModal'))closeCamera()});

  $('search').addEventListener('input',event=>{search=event.target.value;renderCommands()});$('clearSearch').addEventListener('click',()=>{search='';$('search').value='';renderCommands();$('search').focus()});
  document.querySelectorAll('[data-category]').forEach(button=>button.addEventListener('click',()=>setCategory(button.dataset.category)));
  $('workNav').addEventListener('click',openWorkView);

  $('stopBtn').addEventListener('click',requestWorkStop);

  let toastTimer;function toast(message,error=false){clearTimeout(toastTimer);$('toast').textContent=message;$('toast').className='show'+(error?' error':'');toastTimer=setTimeout(()=>$('toast').className='',3000)}
  function isFullscreen(){return !!(document.fullscreenElement||document.webkitFullscreenElement||document.msFullscreenElement)}
  function maximizeBrowserViewport(){
    document.documentElement.style.height='100%';document.body.style.height='100%';
    try{window.scrollTo(0,1)}catch{}
  }
  function requestFullscreenFromGesture(){
    if(isFullscreen()||fullscreenPending)return;
    if(navigator.userActivation&&navigator.userActivation.isActive===false)return;
    const root=document.documentElement;
    const enter=root.requestFullscreen||root.webkitRequestFullscreen||root.webkitRequestFullScreen||root.msRequestFullscreen;
    if(!enter){maximizeBrowserViewport();return}
    try{
      const result=enter.call(root);
      fullscreenPending=true;
      if(result&&typeof result.then==='function'){
        result.then(()=>{fullscreenPending=false;fullscreenFailures=0;maximizeBrowserViewport()}).catch(()=>{fullscreenPending=false;fullscreenFailures++;maximizeBrowserViewport()});
      }else{fullscreenPending=false;fullscreenFailures=0;maximizeBrowserViewport()}
    }catch{fullscreenPending=false;fullscreenFailures++;maximizeBrowserViewport()}
  }
  async function requestWakeLock(){try{wakeLock=await navigator.wakeLock?.request('screen')}catch{}}
  function immersiveGesture(){requestFullscreenFromGesture();if(!wakeLock)requestWakeLock()}
  maximizeBrowserViewport();requestWakeLock();
  document.addEventListener('pointerup',immersiveGesture,{capture:true,passive:true});
  document.addEventListener('touchend',immersiveGesture,{capture:true,passive:true});
  document.addEventListener('click',immersiveGesture,true);
  document.addEventListener('keydown',immersiveGesture,true);
  document.addEventListener('fullscreenchange',()=>{fullscreenPending=false;maximizeBrowserViewport()});
  document.addEventListener('webkitfullscreenchange',()=>{fullscreenPending=false;maximizeBrowserViewport()});
  document.addEventListener('fullscreenerror',()=>{fullscreenPending=false;fullscreenFailures++;maximizeBrowserViewport()});
  window.addEventListener('orientationchange',()=>setTimeout(maximizeBrowserViewport,120));
  document.addEventListener('visibilitychange',()=>{if(!document.hidden){requestWakeLock();refreshState();if(cameraOpen)$('cameraStream').src=endpoint('/camera.mjpg','v='+Date.now())}});
  poll();renderTabs();renderCommands();
})();
</script>
</body>
</html>
""";
}
