/*
 * Maps a WPF element to the title of a help topic, and draws or clears a highlight adorner on that
 * element. GetContextualHelpQuery first tries the element's name, against an exact table and then
 * an ordered list of name fragments. Only for buttons, menu items, tabs, text boxes, combo boxes
 * and sliders does it fall back to a text built from the label, the parent menu path and the
 * tooltip, which MapContextualHelpTextToTopic matches against ordered keyword rules. The two
 * highlight methods share three fields that describe the single adorner on screen. The
 * parent-walking helpers test whether one node lies inside another across visual, logical and
 * content trees.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a topic title, or null when nothing matches. Rules run top to bottom and the
        /// first hit wins, so their order sets priority. For example, "MainJobPowerTextBox" misses
        /// the Jog prefix and is caught by the explicit engraving list before the generic "MainJob"
        /// rule. "MainJobGCodeButton" reaches the "GCode" rule before that fallback.
        /// </summary>
        private string GetContextualHelpQuery(FrameworkElement element)
        {
            // The empty-string fallback means the string calls below never run on null.
            string elementName = element.Name ?? string.Empty;

            // An exact name in the table overrides every fragment rule below, so a control that a
            // prefix would send to the wrong topic can be pinned here.
            if (ContextualHelpTopicsByName.TryGetValue(elementName, out string? exactTopic))
                return exactTopic;

            // Within the Construction family the coincident link is tested before the management
            // words, and any other name falls to the general construction topic. A name containing
            // both "Coincident" and "Lock" therefore opens the coincident topic.
            if (elementName.StartsWith("Construction", StringComparison.OrdinalIgnoreCase))
            {
                if (elementName.Contains("Coincident", StringComparison.OrdinalIgnoreCase)) return "Collegamento coincidente permanente";
                if (elementName.Contains("Visibility", StringComparison.OrdinalIgnoreCase) ||
                    elementName.Contains("Lock", StringComparison.OrdinalIgnoreCase) ||
                    elementName.Contains("Info", StringComparison.OrdinalIgnoreCase)) return "Gestire le geometrie di costruzione";
                return "Costruzione: attivazione e uso";
            }
            if (elementName.StartsWith("CadDynamic", StringComparison.OrdinalIgnoreCase)) return "Alias CAD e input dinamico";
            if (elementName.StartsWith("Quote", StringComparison.OrdinalIgnoreCase)) return "Pannello Quote CAD";
            // This is a suffix test, so a drag handle of any module maps to the movable-modules
            // topic whatever its prefix, unless an earlier rule already claimed the name.
            if (elementName.EndsWith("DockDragHandle", StringComparison.OrdinalIgnoreCase)) return "Moduli spostabili";
            if (elementName.StartsWith("Snap", StringComparison.OrdinalIgnoreCase)) return "Tipi di snap";
            if (elementName.StartsWith("Zoom", StringComparison.OrdinalIgnoreCase)) return "Zoom";
            // Besides the "MaterialLibrary" prefix and the "MaterialPreset" fragment, six button
            // names are listed exactly because they share neither.
            if (elementName.StartsWith("MaterialLibrary", StringComparison.OrdinalIgnoreCase) ||
                elementName.Contains("MaterialPreset", StringComparison.OrdinalIgnoreCase) ||
                elementName == "AddMaterialButton" || elementName == "DuplicateMaterialButton" || elementName == "DeleteMaterialButton" ||
                elementName == "ImportMaterialLibraryButton" || elementName == "ExportMaterialLibraryButton" || elementName == "SaveMaterialLibraryButton")
                return "Libreria materiali";
            if (elementName.StartsWith("VirtualSheets", StringComparison.OrdinalIgnoreCase)) return "Fogli virtuali";
            if (elementName.StartsWith("Machine", StringComparison.OrdinalIgnoreCase)) return "Profili macchina";
            // This runs before the Align, Mirror and similar fragment rules, so a name such as
            // "LayerAlignButton" opens the layer row topic rather than the align topic.
            if (elementName.StartsWith("Layer", StringComparison.OrdinalIgnoreCase) ||
                elementName.Contains("LayerButton", StringComparison.OrdinalIgnoreCase)) return "Riga del layer";
            // The MainJob rules go from specific to general: Jog, then the engraving parameters,
            // then the preview controls, then any name containing "GCode", and only then the whole
            // right laser panel.
            if (elementName.StartsWith("MainJobJog", StringComparison.OrdinalIgnoreCase)) return "Scheda Spostamento";
            if (elementName.StartsWith("MainJobEngrave", StringComparison.OrdinalIgnoreCase) ||
                elementName == "MainJobPowerTextBox" || elementName == "MainJobSpeedTextBox" || elementName == "MainJobPassesTextBox")
                return "Parametri del layer attivo";
            if (elementName.StartsWith("MainJobShow", StringComparison.OrdinalIgnoreCase) ||
                elementName.StartsWith("MainJobFade", StringComparison.OrdinalIgnoreCase) ||
                elementName.Contains("PreviewDiagnostics", StringComparison.OrdinalIgnoreCase)) return "Scheda Anteprima";
            if (elementName.Contains("GCode", StringComparison.OrdinalIgnoreCase)) return "Scheda G-CODE";
            if (elementName.StartsWith("MainJob", StringComparison.OrdinalIgnoreCase)) return "Pannello laser destro";
            // Both prefixes lead to text editing. A name only takes this path if it begins with
            // "Font" or "Text", so a name that merely contains "TextBox" elsewhere does not.
            if (elementName.StartsWith("Font", StringComparison.OrdinalIgnoreCase) || elementName.StartsWith("Text", StringComparison.OrdinalIgnoreCase)) return "Modificare il testo";
            if (elementName.Contains("Align", StringComparison.OrdinalIgnoreCase)) return "Allinea";
            if (elementName.Contains("Distribut", StringComparison.OrdinalIgnoreCase)) return "Distribuisci";
            if (elementName.Contains("Nesting", StringComparison.OrdinalIgnoreCase)) return "Nesting automatico";
            if (elementName.Contains("Mirror", StringComparison.OrdinalIgnoreCase)) return "Specchia";
            if (elementName.Contains("Array", StringComparison.OrdinalIgnoreCase)) return "Array";
            // Spacing shares the text-editing topic, but only for names that got this far without
            // matching Align, Distribut, Nesting, Mirror or Array.
            if (elementName.Contains("Spacing", StringComparison.OrdinalIgnoreCase)) return "Modificare il testo";
            // An element whose name matched nothing and that is not one of these interactive kinds
            // gets no topic, so panels, borders and text blocks are not guessed from their
            // content.
            if (element is not (ButtonBase or MenuItem or TabItem or TextBox or ComboBox or Slider)) return null;

            // From here on the topic comes from shown or localized text instead of the name.
            string label = GetContextualHelpElementLabel(element);
            if (element is MenuItem menuItem)
            {
                // For a menu item the chain of parent headers is put in front of the label. An
                // item "Apri" under "File" thus yields "File Apri", and the keyword rules can see
                // which menu it belongs to.
                string parentPath = GetContextualHelpMenuPath(menuItem);
                if (!string.IsNullOrWhiteSpace(parentPath)) label = parentPath + " " + label;
            }
            // The tooltip is added because it often carries keywords the short label lacks. A
            // missing tooltip adds only a trailing space.
            string tooltip = element.ToolTip?.ToString() ?? string.Empty;
            string subjectText = label + " " + tooltip;

            return MapContextualHelpTextToTopic(subjectText);
        }

        /// <summary>
        /// Collects the headers of the enclosing MenuItems from the inside out, inserting each at
        /// the front so the result reads from the outermost menu down. A top-level item returns an
        /// empty string.
        /// </summary>
        private static string GetContextualHelpMenuPath(MenuItem menuItem)
        {
            var parts = new List<string>();
            // ItemsControlFromItemContainer returns the ItemsControl that generated the container;
            // for a submenu entry that is the parent MenuItem. The walk stops at the first
            // container that is not a MenuItem, such as the Menu or ContextMenu.
            ItemsControl? parent = ItemsControl.ItemsControlFromItemContainer(menuItem);
            int depth = 0;
            // The loop runs at most eight times, so headers above the eighth enclosing item are
            // left out.
            while (parent is MenuItem parentMenu && depth < 8)
            {
                string label = GetContextualHelpElementLabel(parentMenu);
                // Blank headers are skipped, so the joined path has no doubled spaces.
                if (!string.IsNullOrWhiteSpace(label)) parts.Insert(0, label);
                parent = ItemsControl.ItemsControlFromItemContainer(parentMenu);
                depth++;
            }
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Matches by ordinal substring on the normalized text, and the first rule that hits
        /// decides. The patterns are lowercase and unaccented, such as "velocita" and "dell
        /// oggetto". A new pattern matches only if it is written in the same form that
        /// NormalizeContextualHelpText produces. Short generic words sit near the end because they
        /// would otherwise capture specific texts. For example, "riprendi interrotto" reaches its
        /// own topic before the bare "riprendi" rule can send it to pause and stop.
        /// </summary>
        private static string? MapContextualHelpTextToTopic(string text)
        {
            string value = NormalizeContextualHelpText(text);
            // Text that is empty or only whitespace after normalization gets no topic, for example
            // a label and tooltip that are both blank.
            if (string.IsNullOrWhiteSpace(value)) return null;

            // Match più specifici prima dei generici. Gli alias sono trattati come testo:
            // "Multi Laser" deve aprire la guida della funzione e non il menu File/Apri.
            if (value.Contains("multi laser", StringComparison.Ordinal)) return "Multi-Laser";
            // The multilingual groups list Italian, English, German, French and Spanish spellings
            // of one feature, so each spelling lands on the same Italian topic title.
            if (value.Contains("produzione in serie", StringComparison.Ordinal) ||
                value.Contains("batch production", StringComparison.Ordinal) ||
                value.Contains("serienproduktion", StringComparison.Ordinal) ||
                value.Contains("production en serie", StringComparison.Ordinal)) return "Produzione in serie";
            if (value.Contains("studio foto", StringComparison.Ordinal) ||
                value.Contains("photo studio", StringComparison.Ordinal) ||
                value.Contains("studio photo", StringComparison.Ordinal) ||
                value.Contains("estudio foto", StringComparison.Ordinal) ||
                value.Contains("fotostudio", StringComparison.Ordinal)) return "Studio foto";
            if (value.Contains("applica maschera", StringComparison.Ordinal) ||
                value.Contains("rimuovi maschera", StringComparison.Ordinal) ||
                value.Contains("appiattisci maschera", StringComparison.Ordinal) ||
                value.Contains("ritaglia con maschera", StringComparison.Ordinal) ||
                value.Contains("image mask", StringComparison.Ordinal) ||
                value.Contains("masque", StringComparison.Ordinal) ||
                value.Contains("mascara", StringComparison.Ordinal) ||
                value.Contains("bildmaske", StringComparison.Ordinal)) return "Maschere immagini";
            if (value.Contains("immagine diretta", StringComparison.Ordinal) ||
                value.Contains("direct image", StringComparison.Ordinal) ||
                value.Contains("image directe", StringComparison.Ordinal) ||
                value.Contains("imagen directa", StringComparison.Ordinal) ||
                value.Contains("direktbild", StringComparison.Ordinal)) return "Immagine diretta";
            if (value.Contains("riprendi interrotto", StringComparison.Ordinal) ||
                value.Contains("lavoro interrotto", StringComparison.Ordinal) ||
                value.Contains("resume interrupted", StringComparison.Ordinal) ||
                value.Contains("unterbrochenen job", StringComparison.Ordinal)) return "Riprendi lavoro interrotto";
            if (value.Contains("posizione lavoro", StringComparison.Ordinal) ||
                value.Contains("origine utente", StringComparison.Ordinal) ||
                value.Contains("user origin", StringComparison.Ordinal) ||
                value.Contains("job origin", StringComparison.Ordinal)) return "Origine e punto di ancoraggio del lavoro";
            if (value.Contains("generazione g code avanzata", StringComparison.Ordinal) ||
                value.Contains("advanced g code", StringComparison.Ordinal) ||
                value.Contains("g2 g3", StringComparison.Ordinal) ||
                value.Contains("buffer grbl", StringComparison.Ordinal)) return "Generazione G-code avanzata";
            if (value.Contains("compensazione scansione", StringComparison.Ordinal) ||
                value.Contains("scan compensation", StringComparison.Ordinal) ||
                value.Contains("scan kompensation", StringComparison.Ordinal)) return "Compensazione scansione del profilo";
            if (value.Contains("autosalvataggio", StringComparison.Ordinal) ||
                value.Contains("recupero sessione", StringComparison.Ordinal) ||
                value.Contains("automatic project recovery", StringComparison.Ordinal) ||
                value.Contains("projektwiederherstellung", StringComparison.Ordinal)) return "Recupero automatico del progetto";
            // Stems such as "labirint" and "orologi" match both singular and plural forms.
            if (value.Contains("labirint", StringComparison.Ordinal) || value.Contains("maze", StringComparison.Ordinal) || value.Contains("labyrinth", StringComparison.Ordinal)) return "Labirinti";
            if (value.Contains("orologi", StringComparison.Ordinal) || value.Contains("clock generator", StringComparison.Ordinal) || value.Contains("uhr", StringComparison.Ordinal)) return "Orologi";
            if (value.Contains("piano vuoto", StringComparison.Ordinal) || value.Contains("empty bed", StringComparison.Ordinal) ||
                value.Contains("plateau vide", StringComparison.Ordinal) || value.Contains("leere arbeitsflache", StringComparison.Ordinal) ||
                value.Contains("leeres bett", StringComparison.Ordinal) || value.Contains("plano vacio", StringComparison.Ordinal) ||
                value.Contains("cama vacia", StringComparison.Ordinal)) return "Rilevare gli oggetti sul piano";
            // Coincident phrases are checked before the broader dimension, reference and
            // constraint rules, so they are not taken by a more general CAD topic below.
            if (value.Contains("vincolo coincidente", StringComparison.Ordinal) ||
                value.Contains("collegamento coincidente", StringComparison.Ordinal)) return "Collegamento coincidente permanente";
            if (value.Contains("quota ortogonale", StringComparison.Ordinal) || value.Contains("vincolo tra oggetti", StringComparison.Ordinal)) return "Quota ortogonale e quote CAD già esistenti";
            if (value.Contains("linea infinita", StringComparison.Ordinal) || value.Contains("xline", StringComparison.Ordinal) ||
                value.Contains("semiretta", StringComparison.Ordinal) ||
                value.Contains("riferimenti cad", StringComparison.Ordinal) || value.Contains("riferimento cad", StringComparison.Ordinal) ||
                value.Contains("assi di costruzione", StringComparison.Ordinal) ||
                value.Contains("parallela passante", StringComparison.Ordinal) || value.Contains("perpendicolare passante", StringComparison.Ordinal)) return "Riferimenti CAD: XLINE, RAY, assi e parallele";
            if (value.Contains("punto libero", StringComparison.Ordinal) || value.Contains("punti cad", StringComparison.Ordinal) ||
                value.Contains("centro dell oggetto", StringComparison.Ordinal) || value.Contains("punto medio del segmento", StringComparison.Ordinal) ||
                value.Contains("proiezione perpendicolare", StringComparison.Ordinal) || value.Contains("divisione in parti", StringComparison.Ordinal)) return "Punti CAD";
            if (value.Contains("vincoli geometrici", StringComparison.Ordinal) ||
                value.Contains("parallelo al riferimento", StringComparison.Ordinal) ||
                value.Contains("perpendicolare al riferimento", StringComparison.Ordinal) ||
                value.Contains("rimuovi vincolo di direzione", StringComparison.Ordinal)) return "Vincoli geometrici";
            if (value.Contains("concentrico", StringComparison.Ordinal) ||
                value.Contains("tangente linea", StringComparison.Ordinal) ||
                value.Contains("tangente esterna", StringComparison.Ordinal) || value.Contains("tangente interna", StringComparison.Ordinal) ||
                value.Contains("angolo relativo", StringComparison.Ordinal) ||
                value.Contains("distanza diretta", StringComparison.Ordinal) ||
                value.Contains("relazioni tra entita", StringComparison.Ordinal)) return "Relazioni tra entità";
            if (value.Contains("quote parametriche", StringComparison.Ordinal) ||
                value.Contains("imposta lunghezza", StringComparison.Ordinal) ||
                value.Contains("imposta angolo", StringComparison.Ordinal) ||
                value.Contains("gestione vincoli", StringComparison.Ordinal) ||
                value.Contains("diagnosi vincoli", StringComparison.Ordinal)) return "Quote parametriche e diagnosi vincoli";
            // This is the only rule that uses StartsWith, so "vincoli cad" must open the text. A
            // menu path produces that when this menu is the outermost parent, because parent
            // headers are placed first. "quote e vincoli" may appear anywhere.
            if (value.StartsWith("vincoli cad", StringComparison.Ordinal) || value.Contains("quote e vincoli", StringComparison.Ordinal)) return "Quote e vincoli sulle costruzioni";
            if (value.Contains("input dinamico", StringComparison.Ordinal) ||
                value.Contains("comando cad", StringComparison.Ordinal) || value.Contains("tracciamento polare", StringComparison.Ordinal) || value.Contains("modalita orto", StringComparison.Ordinal)) return "Alias CAD e input dinamico";
            if (value.Contains("vista e gestione costruzioni", StringComparison.Ordinal) ||
                value.Contains("seleziona tutte le costruzioni", StringComparison.Ordinal) ||
                value.Contains("blocca costruzioni", StringComparison.Ordinal) ||
                value.Contains("nascondi costruzioni", StringComparison.Ordinal)) return "Gestire le geometrie di costruzione";
            if (value.Contains("menu contestuale costruzione", StringComparison.Ordinal) ||
                value.Contains("disegna geometria di costruzione", StringComparison.Ordinal)) return "Menu contestuale Costruzione";
            if (value.Contains("costruzione on", StringComparison.Ordinal) ||
                value.Contains("costruzione off", StringComparison.Ordinal) ||
                value.Contains("modalita geometria di costruzione", StringComparison.Ordinal) ||
                value.Contains("layer costruzione", StringComparison.Ordinal)) return "Costruzione: attivazione e uso";
            // The M3/M4 checks come before the later "layer" rule, so "comando reale del layer"
            // opens the M3/M4 topic and not the general layer topic.
            if (value.Contains("comando reale del layer", StringComparison.Ordinal) ||
                value.Contains("m3 costante", StringComparison.Ordinal) || value.Contains("m4 dinamico", StringComparison.Ordinal) ||
                value.Contains("pulsante m3", StringComparison.Ordinal) || value.Contains("pulsante m4", StringComparison.Ordinal) ||
                value.Contains("m3 m4", StringComparison.Ordinal)) return "Comando M3/M4 del layer";
            // Fill phrases are tested before the generic "layer" and power/speed rules that a fill
            // tooltip could also match.
            if (value.Contains("fill intelligente", StringComparison.Ordinal) ||
                value.Contains("fill incrociato", StringComparison.Ordinal) ||
                value.Contains("overscan", StringComparison.Ordinal) ||
                value.Contains("contorno finale", StringComparison.Ordinal) ||
                value.Contains("distanza tra le linee del riempimento", StringComparison.Ordinal) ||
                value.Contains("angolo delle linee del riempimento", StringComparison.Ordinal)) return "Fill: righe, ordine, overscan e outline";
            if (value.Contains("forbici", StringComparison.Ordinal) ||
                value.Contains("rifila", StringComparison.Ordinal) ||
                value.Contains("rifilare", StringComparison.Ordinal) ||
                value.Contains("tratto che verra eliminato", StringComparison.Ordinal))
                return "Forbici — X";
            // Without this rule, "google fonts" would fall to the generic "font" rule near the end
            // and open text editing.
            if (value.Contains("scarica font", StringComparison.Ordinal) || value.Contains("google fonts", StringComparison.Ordinal) || value.Contains("cartella font", StringComparison.Ordinal)) return "Scaricare nuovi font da Google Fonts";

            // Intestazioni delle schede laser: coprono pannelli senza un controllo runtime dedicato.
            if (value == "spostamento" || value.Contains("scheda spostamento", StringComparison.Ordinal)) return "Scheda Spostamento";
            // The exact-equality test catches a bare tab header. A longer text must contain
            // "scheda anteprima", so "anteprima" inside other tooltips does not open the preview
            // tab.
            if (value == "anteprima" || value.Contains("scheda anteprima", StringComparison.Ordinal)) return "Scheda Anteprima";

            // As with the tab headers, "consolle" alone must be the whole text, while the other
            // console phrases match as fragments anywhere.
            if (value == "consolle" || value.Contains("consolle di lavoro", StringComparison.Ordinal) ||
                value.Contains("comando grbl", StringComparison.Ordinal) || value.Contains("salva consolle", StringComparison.Ordinal) ||
                value.Contains("cartella log", StringComparison.Ordinal)) return "Consolle integrata nel pannello laser";
            // "pausa", "riprendi" and "stop" are broad, so any text reaching this point that
            // contains them opens pause and stop, even when the word is part of a longer one.
            if (value.Contains("pausa", StringComparison.Ordinal) || value.Contains("riprendi", StringComparison.Ordinal) || value.Contains("stop", StringComparison.Ordinal)) return "Pausa e STOP";
            if (value.Contains("configura https", StringComparison.Ordinal) || value.Contains("certificato ca", StringComparison.Ordinal) || value.Contains("certificato https", StringComparison.Ordinal)) return "Configurare HTTPS e installare il certificato sul telefono";
            // "f11" is matched as a fragment, so any label or tooltip that names that key opens
            // voice commands.
            if (value.Contains("remote vocale", StringComparison.Ordinal) ||
                value.Contains("microfono telefono", StringComparison.Ordinal) ||
                value.Contains("comando vocale", StringComparison.Ordinal) ||
                value.Contains("comandi vocali", StringComparison.Ordinal) ||
                value.Contains("f11", StringComparison.Ordinal)) return "Comandi vocali e microfono remoto";
            if (value.Contains("mitania remote", StringComparison.Ordinal) ||
                value.Contains("pulsantiera sincronizzata", StringComparison.Ordinal) ||
                value.Contains("controller personalizzato", StringComparison.Ordinal) ||
                value.Contains("controller predefinito", StringComparison.Ordinal) ||
                value.Contains("nuovo qr", StringComparison.Ordinal) ||
                value.Contains("livecanvas mobile", StringComparison.Ordinal)) return "Mitania Remote";
            if (value.Contains("kerf", StringComparison.Ordinal)) return "Kerf del layer";
            // Because this comes before the homing and G-code rules, a text that mentions both the
            // camera and G-code opens the camera topic.
            if (value.Contains("fotocamera", StringComparison.Ordinal) || value.Contains("camera", StringComparison.Ordinal)) return "Fotocamera";
            if (value.Contains("homing", StringComparison.Ordinal)) return "Homing automatico alla connessione";
            // Only texts without the advanced G-code phrases reach this rule, so a plain "g code"
            // or "gcode" maps to the general G-code topic.
            if (value.Contains("g code", StringComparison.Ordinal) || value.Contains("gcode", StringComparison.Ordinal)) return "G-code generato e G-code esterno";
            // Both the frame and "avvia lavoro" lead to the safe start sequence.
            if (value.Contains("cornice", StringComparison.Ordinal) || value.Contains("frame", StringComparison.Ordinal)) return "Sequenza sicura di avvio";
            if (value.Contains("avvia lavoro", StringComparison.Ordinal)) return "Sequenza sicura di avvio";
            if (value.Contains("nodi", StringComparison.Ordinal) || value.Contains("nodo", StringComparison.Ordinal)) return "Nodi, segmenti e curve Bézier";
            if (value.Contains("offset", StringComparison.Ordinal)) return "Offset contorno";
            if (value.Contains("boolean", StringComparison.Ordinal)) return "Operazioni booleane";
            // This comes after every layer-specific rule above (M3/M4, kerf, construction layer),
            // so only texts that matched none of them get the general layers topic. The power and
            // speed rule below therefore never sees a text that contains "layer".
            if (value.Contains("layer", StringComparison.Ordinal)) return "Layer e lavorazioni";
            if (value.Contains("potenza", StringComparison.Ordinal) || value.Contains("velocita", StringComparison.Ordinal) || value.Contains("passaggi", StringComparison.Ordinal) || value.Contains("air assist", StringComparison.Ordinal)) return "Parametri del layer attivo";
            if (value.Contains("visibile", StringComparison.Ordinal) || value.Contains("bloccato", StringComparison.Ordinal) || value.Contains("output", StringComparison.Ordinal)) return "Visibile, bloccato e output";
            // The stem "material" covers both "materiale" and "materials".
            if (value.Contains("material", StringComparison.Ordinal)) return "Libreria materiali";
            if (value.Contains("snap", StringComparison.Ordinal) || value.Contains("griglia", StringComparison.Ordinal)) return "Snap, griglia e Zoom";
            if (value.Contains("zoom", StringComparison.Ordinal)) return "Zoom";
            if (value.Contains("simul", StringComparison.Ordinal)) return "Simulazione lavoro";
            if (value.Contains("duplica", StringComparison.Ordinal)) return "Duplica";
            if (value.Contains("allinea", StringComparison.Ordinal)) return "Allinea";
            if (value.Contains("distribu", StringComparison.Ordinal)) return "Distribuisci";
            if (value.Contains("nesting", StringComparison.Ordinal)) return "Nesting automatico";
            if (value.Contains("specchi", StringComparison.Ordinal)) return "Specchia";
            if (value.Contains("array", StringComparison.Ordinal)) return "Array";
            if (value.Contains("ponticell", StringComparison.Ordinal) || value.Contains("perfor", StringComparison.Ordinal)) return "Ponticelli e taglio tratteggiato";
            if (value.Contains("montaggio 3d", StringComparison.Ordinal)) return "Montaggio 3D";
            if (value.Contains("spessore", StringComparison.Ordinal)) return "Adatta spessore materiale";
            if (value.Contains("fogli virtual", StringComparison.Ordinal)) return "Fogli virtuali";
            // "quote" and "misur" only reach the CAD dimension panel once all the parametric and
            // orthogonal dimension phrases above have missed.
            if (value.Contains("quote", StringComparison.Ordinal) || value.Contains("misur", StringComparison.Ordinal)) return "Pannello Quote CAD";
            if (value.Contains("testo", StringComparison.Ordinal) || value.Contains("font", StringComparison.Ordinal)) return "Modificare il testo";
            // LaserPreflightModeWarning is used as a pattern as it stands, so it matches only if
            // its value has the same form as the normalized text.
            if (value.Contains("errore", StringComparison.Ordinal) || value.Contains(LaserPreflightModeWarning, StringComparison.Ordinal) || value.Contains("preflight", StringComparison.Ordinal)) return "Preflight, anteprima e diagnostica";
            if (value.Contains("segnala bug", StringComparison.Ordinal)) return "Segnala bug";
            if (value.Contains("licenza", StringComparison.Ordinal) || value.Contains("account", StringComparison.Ordinal)) return "Licenza";
            // "generazione g code avanzata" was handled earlier, so the remaining texts with the
            // stem "genera", such as "generatore", come here.
            if (value.Contains("genera", StringComparison.Ordinal)) return "Generatori parametrici";
            if (value.Contains("macchina", StringComparison.Ordinal) || value.Contains("profil", StringComparison.Ordinal)) return "Profili macchina";
            // File verbs are placed second to last because "apri" or "salva" inside a longer label
            // would otherwise pull specific commands into the File menu topic; "salva consolle",
            // for example, is already caught by the console rule.
            if (value.Contains("file", StringComparison.Ordinal) || value.Contains("apri", StringComparison.Ordinal) || value.Contains("salva", StringComparison.Ordinal) || value.Contains("import", StringComparison.Ordinal) || value.Contains("esporta", StringComparison.Ordinal)) return "Menu File e formati supportati";
            // "guida" is the last resort and sends any remaining text that mentions help to the
            // interface map.
            if (value.Contains("guida", StringComparison.Ordinal)) return "Mappa completa dell’interfaccia";

            // Text that matches no rule yields null, the same result as an unnamed,
            // non-interactive element.
            return null;
        }

        /// <summary>
        /// Returns a label from the first source available: the localization key, the header,
        /// textual content, the control name split into words, and finally a fixed generic label.
        /// </summary>
        private static string GetContextualHelpElementLabel(FrameworkElement element)
        {
            // Per le schede e i pulsanti tecnici la chiave di localizzazione è più stabile del
            // testo mostrato all'utente: Spostamento e Anteprima restano utilizzabili anche
            // quando l'interfaccia è tradotta in un'altra lingua.
            if (element != null)
            {
                string sourceKey = Mitania.Localization.LocalizationMetadata.GetSourceKey(element);
                // An element that has a key returns here even when its Italian text is blank, and
                // does not fall back to its header or name.
                if (!string.IsNullOrWhiteSpace(sourceKey))
                    return StripContextualHelpMarkdown(Mitania.Localization.LocalizationService.GetItalian(sourceKey));
            }

            // TabItem and Expander derive from HeaderedContentControl, and MenuItem from
            // HeaderedItemsControl, so these two checks cover tab and menu headers. A header that
            // is not a string contributes its ToString text.
            if (element is HeaderedContentControl headered && headered.Header != null) return StripContextualHelpMarkdown(headered.Header.ToString() ?? string.Empty);
            if (element is HeaderedItemsControl itemsHeaded && itemsHeaded.Header != null) return StripContextualHelpMarkdown(itemsHeaded.Header.ToString() ?? string.Empty);
            // ContentControl includes buttons and check boxes, whose label is usually their
            // content.
            if (element is ContentControl content && content.Content != null)
            {
                string txt = content.Content.ToString() ?? string.Empty;
                // Non-text content such as a StackPanel or Image uses the default ToString, which
                // is its full type name starting with "System.Windows". Such content is skipped,
                // and the label comes from the name instead.
                if (!txt.StartsWith("System.Windows", StringComparison.Ordinal)) return StripContextualHelpMarkdown(txt);
            }
            if (!string.IsNullOrWhiteSpace(element?.Name))
            {
                // One trailing control-type suffix is removed, case-insensitively. Then a space is
                // inserted wherever a lowercase letter is followed by an uppercase one, so
                // "ImportSvgButton" becomes "ImportSvg" and then "Import Svg". Runs of capitals
                // are not split, so "GCodeExport" gives "GCode Export".
                string name = Regex.Replace(element.Name, "(Button|TextBox|ComboBox|CheckBox|Toolbar)$", string.Empty, RegexOptions.IgnoreCase);
                return Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ").Trim();
            }
            return "Elemento dell’interfaccia";
        }

        /// <summary>
        /// Highlights one element at a time. A call with the element already highlighted returns
        /// early, so its adorner is not removed and added again. Any other call first removes the
        /// previous highlight, so a hidden target, or one without an adorner layer, ends with
        /// nothing highlighted.
        /// </summary>
        private void ShowContextualHelpHighlight(FrameworkElement element)
        {
            if (ReferenceEquals(element, _contextualHelpHighlightedElement)) return;
            RemoveContextualHelpHighlight();
            // FrameworkElement always derives from UIElement, so the type test only binds
            // uiElement. An element that is collapsed, hidden or not in a displayed tree returns
            // here.
            if (element is not UIElement uiElement || !element.IsVisible) return;
            AdornerLayer? layer = AdornerLayer.GetAdornerLayer(uiElement);
            // GetAdornerLayer gives null when no adorner layer lies above the element. In that
            // case nothing is drawn and the fields stay cleared.
            if (layer == null) return;
            _contextualHelpHighlightedElement = element;
            // The layer is stored with the adorner, so removal uses the layer the adorner was
            // added to and does not look it up again from an element that may have left the tree.
            _contextualHelpAdornerLayer = layer;
            _contextualHelpAdorner = new ContextualHelpHighlightAdorner(uiElement);
            layer.Add(_contextualHelpAdorner);
        }

        /// <summary>
        /// A second call in a row finds the fields already null and only reassigns them. All three
        /// fields are cleared even when no adorner was present, so the next
        /// ShowContextualHelpHighlight treats every element as new.
        /// </summary>
        private void RemoveContextualHelpHighlight()
        {
            if (_contextualHelpAdornerLayer != null && _contextualHelpAdorner != null)
            {
                _contextualHelpAdornerLayer.Remove(_contextualHelpAdorner);
            }
            _contextualHelpHighlightedElement = null;
            _contextualHelpAdornerLayer = null;
            _contextualHelpAdorner = null;
        }

        /// <summary>
        /// Returns true when ancestor is candidate itself or any node reached by repeated
        /// GetContextualHelpParent calls. A null candidate gives false, and so does a null
        /// ancestor, because only non-null nodes are compared. The walk stops after 60 steps and
        /// reports false, so an ancestor more than 59 levels up is not found.
        /// </summary>
        private static bool IsContextualHelpDescendantOf(DependencyObject? candidate, DependencyObject? ancestor)
        {
            DependencyObject? current = candidate;
            for (int depth = 0; current != null && depth < 60; depth++)
            {
                if (ReferenceEquals(current, ancestor)) return true;
                current = GetContextualHelpParent(current);
            }
            return false;
        }

        /// <summary>
        /// Picks the parent by node kind, so the walk can cross between text content, the visual
        /// tree and the logical tree.
        /// </summary>
        private static DependencyObject? GetContextualHelpParent(DependencyObject current)
        {
            // Content elements such as Run or Paragraph are not Visuals, so they go straight to
            // their logical parent, or to their templated parent when they have none.
            if (current is FrameworkContentElement content) return content.Parent ?? content.TemplatedParent;
            try
            {
                // Visual and Visual3D nodes use their visual parent. VisualTreeHelper throws
                // InvalidOperationException for other node types; the catch below absorbs it so
                // the logical fallbacks run.
                DependencyObject? visualParent = VisualTreeHelper.GetParent(current);
                if (visualParent != null) return visualParent;
            }
            catch (InvalidOperationException)
            {
                // I FlowDocument e alcune strutture di testo non sono Visual: in quel caso si
                // usa il logical tree.
            }
            // A FrameworkElement without a visual parent, such as the root of a separate visual
            // tree, continues through its logical or templated parent.
            if (current is FrameworkElement element) return element.Parent ?? element.TemplatedParent;
            // Any other DependencyObject uses LogicalTreeHelper. A null result here ends the walk
            // in IsContextualHelpDescendantOf.
            return LogicalTreeHelper.GetParent(current);
        }
    }
}
