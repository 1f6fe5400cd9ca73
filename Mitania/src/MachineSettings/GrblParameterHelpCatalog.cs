/*
 * Maps a GRBL parameter definition to the Italian help text shown in the machine settings. Get
 * rejects null, then switches on the definition's numeric Id to pick one private builder per known
 * parameter. The four per-axis families (100–102, 110–112, 120–122, 130–132) share one builder
 * each, which is handed the axis letter. Every builder returns a new GrblParameterHelpContent with
 * six texts: purpose, effect of raising or enabling, effect of lowering or disabling, risks,
 * procedure and technical notes. Ids not listed fall through to a generic cautionary text that
 * quotes the definition's Code. No state is kept between calls.
 */
namespace Mitania.MachineSettings;

/// <summary>
/// Testi di riferimento per i parametri GRBL mostrati nelle impostazioni della macchina.
/// </summary>
internal static class GrblParameterHelpCatalog
{
    /// <summary>
    /// Returns help for any definition and never returns null for a non-null argument, because the
    /// switch ends in a discard arm. Dispatch uses only definition.Id; definition.Code is read only
    /// by the fallback text. Each call builds a fresh content object, so callers never share an
    /// instance.
    /// </summary>
    public static GrblParameterHelpContent Get(GrblParameterDefinition definition)
    {
        // The guard runs before Id is read, so a null argument raises ArgumentNullException
        // instead of a NullReferenceException inside the switch. It also means Unknown never
        // receives null.
        ArgumentNullException.ThrowIfNull(definition);

        // Ids in the gaps (7–9, 14–19, 28–29, 33–99, 103 and so on) reach Unknown. For example, Id
        // 101 maps to StepsPerMillimeter("Y"), while Id 103 gets the generic text even though it
        // sits in the same numeric block. Adding an axis means adding arms here as well as passing
        // a new letter. Several texts cite other parameters by number ($3, $23, $25, $130), so
        // renumbering an arm means updating those texts too.
        return definition.Id switch
        {
            0 => StepPulse(),
            1 => StepIdleDelay(),
            2 => StepPulseInvert(),
            3 => DirectionInvert(),
            4 => EnableInvert(),
            5 => LimitPinsInvert(),
            6 => ProbePinInvert(),
            10 => StatusReportMask(),
            11 => JunctionDeviation(),
            12 => ArcTolerance(),
            13 => ReportInches(),
            20 => SoftLimits(),
            21 => HardLimits(),
            22 => HomingEnable(),
            23 => HomingDirection(),
            24 => HomingLocateRate(),
            25 => HomingSeekRate(),
            26 => HomingDebounce(),
            27 => HomingPullOff(),
            30 => MaximumPwm(),
            31 => MinimumPwm(),
            32 => LaserMode(),
            100 => StepsPerMillimeter("X"),
            101 => StepsPerMillimeter("Y"),
            102 => StepsPerMillimeter("Z"),
            110 => MaximumRate("X"),
            111 => MaximumRate("Y"),
            112 => MaximumRate("Z"),
            120 => Acceleration("X"),
            121 => Acceleration("Y"),
            122 => Acceleration("Z"),
            130 => MaximumTravel("X"),
            131 => MaximumTravel("Y"),
            132 => MaximumTravel("Z"),
            _ => Unknown(definition),
        };
    }

    /// <summary>
    /// Help for Id 0, the STEP pulse length in microseconds. The two effect texts describe the
    /// trade-off between driver recognition and maximum step frequency. The notes give about 10 µs
    /// as a common value, not a rule, and warn that some firmware enforces its own minimum.
    /// </summary>
    private static GrblParameterHelpContent StepPulse() => new()
    {
        Purpose = "Definisce per quanti microsecondi il controller mantiene attivo ogni impulso STEP inviato ai driver dei motori. Il driver deve riuscire a riconoscere con certezza ogni impulso.",
        HigherOrEnabledEffect = "Impulsi più lunghi sono più facili da riconoscere per driver lenti o particolari, ma riducono la frequenza massima di passi che il controller può generare.",
        LowerOrDisabledEffect = "Impulsi più brevi consentono frequenze di passo maggiori, purché restino sopra il minimo richiesto dal driver.",
        Risks = "Un valore troppo basso può causare passi mancanti, assi che non si muovono o movimenti irregolari. Un valore troppo alto può limitare le velocità elevate e, nei casi estremi, far sovrapporre gli impulsi.",
        SafeProcedure = "Controlla il tempo minimo STEP nel datasheet del driver. Modifica un solo valore alla volta, prova prima a bassa velocità e poi aumenta gradualmente. Se non conosci il driver, conserva il valore letto dalla macchina.",
        TechnicalNotes = "Su GRBL classico è comune un valore vicino a 10 µs, ma non è una regola universale. Alcuni firmware impongono anche un minimo accettabile."
    };

    /// <summary>
    /// Help for Id 1, how long motors stay energised after a move. The raising text singles out 255
    /// as normally meaning "always enabled" on compatible firmware. The notes state the parameter
    /// does not set driver current, only when ENABLE is released.
    /// </summary>
    private static GrblParameterHelpContent StepIdleDelay() => new()
    {
        Purpose = "Stabilisce quanto tempo i motori restano alimentati dopo la fine di un movimento, prima che il segnale ENABLE venga rilasciato.",
        HigherOrEnabledEffect = "I motori mantengono la posizione più a lungo. Il valore 255, sui firmware GRBL compatibili, normalmente li mantiene sempre abilitati.",
        LowerOrDisabledEffect = "I motori vengono disabilitati prima, riducendo calore e consumo, ma gli assi non sono più trattenuti elettricamente.",
        Risks = "Se il valore è troppo basso, un asse può spostarsi a mano, per gravità o per elasticità della macchina e la posizione conosciuta dal controller diventa falsa. Se i motori restano sempre alimentati possono scaldarsi maggiormente.",
        SafeProcedure = "Verifica che i motori e i driver non scaldino eccessivamente. Dopo aver ridotto il valore, controlla che il carrello non perda posizione quando il lavoro si ferma.",
        TechnicalNotes = "Questo parametro non regola la corrente del driver: decide soltanto quando disabilitare i motori."
    };

    /// <summary>
    /// Help for Id 2, a bit mask selecting which axes get inverted STEP polarity. The risks text
    /// steers users to $3 (DirectionInvert, Id 3) for reversed motion. The notes explain the mask:
    /// X=1, Y=2, Z=4, summed, so X with Z would be 5.
    /// </summary>
    private static GrblParameterHelpContent StepPulseInvert() => new()
    {
        Purpose = "Inverte il livello logico dell'impulso STEP sugli assi selezionati dalla maschera. Non inverte il verso del movimento.",
        HigherOrEnabledEffect = "Aggiungendo il bit di un asse, l'impulso STEP di quell'asse passa dalla polarità normale a quella invertita.",
        LowerOrDisabledEffect = "Rimuovendo il bit, l'asse usa la polarità STEP standard del firmware.",
        Risks = "Una polarità incompatibile con il driver può rendere l'asse immobile, instabile o causare passi persi. Non va usato per correggere un asse che si muove al contrario: per quello esiste $3.",
        SafeProcedure = "Modificalo solo se la documentazione della scheda o del driver richiede esplicitamente l'inversione STEP. Prova un asse per volta, a laser spento e a velocità ridotta.",
        TechnicalNotes = "Maschera assi standard: X=1, Y=2, Z=4. Le combinazioni si ottengono sommando i valori, ad esempio X+Y=3."
    };

    /// <summary>
    /// Help for Id 3, a per-axis mask inverting the DIR signal, using the same X=1, Y=2, Z=4
    /// encoding as Id 2 and Id 23. The risks text ties it to $23 (HomingDirection), since normal
    /// and homing directions must be checked together.
    /// </summary>
    private static GrblParameterHelpContent DirectionInvert() => new()
    {
        Purpose = "Inverte il segnale DIR degli assi selezionati. Serve a correggere il verso fisico di movimento senza cambiare i cavi del motore.",
        HigherOrEnabledEffect = "Aggiungendo il bit di un asse, tutti i movimenti di quell'asse vengono eseguiti nel verso opposto.",
        LowerOrDisabledEffect = "Rimuovendo il bit, l'asse torna al verso definito dal cablaggio e dalla scheda.",
        Risks = "Un asse invertito può muoversi verso il bordo sbagliato, rendere incoerente l'origine e provocare urti durante jog o homing. Il verso del movimento normale e quello dell'homing devono essere verificati insieme a $23.",
        SafeProcedure = "Spegni il laser, porta il carrello lontano dai bordi e prova piccoli jog di pochi millimetri. Verifica X e Y separatamente prima di eseguire l'homing.",
        TechnicalNotes = "Maschera assi standard: X=1, Y=2, Z=4. Questo parametro non modifica le coordinate già memorizzate."
    };

    /// <summary>
    /// Help for Id 4, a single on/off value rather than a mask, so the effect texts talk about 1
    /// and 0 instead of bits. The risks cover motors stuck disabled or left powered when the
    /// firmware believes they are off.
    /// </summary>
    private static GrblParameterHelpContent EnableInvert() => new()
    {
        Purpose = "Inverte la polarità del segnale che abilita i driver dei motori.",
        HigherOrEnabledEffect = "Con valore 1 il controller usa la polarità ENABLE invertita.",
        LowerOrDisabledEffect = "Con valore 0 usa la polarità ENABLE standard.",
        Risks = "Con la polarità sbagliata i motori possono restare sempre disabilitati, oppure sempre alimentati anche quando il firmware pensa di averli spenti. Possono quindi non muoversi, perdere posizione o scaldarsi.",
        SafeProcedure = "Cambialo solo se i driver non si abilitano correttamente o la documentazione della scheda lo richiede. Dopo la modifica verifica a laser spento che i motori si blocchino durante un jog e si comportino correttamente a riposo.",
        TechnicalNotes = "Questo parametro agisce su tutti i driver collegati al segnale ENABLE comune, salvo implementazioni particolari del firmware."
    };

    /// <summary>
    /// Help for Id 5, inversion of the limit-switch inputs (0 or 1). HomingEnable's procedure cites
    /// this parameter as $5, so the two texts should stay consistent. The notes point out that
    /// logical inversion does not cure electrical noise.
    /// </summary>
    private static GrblParameterHelpContent LimitPinsInvert() => new()
    {
        Purpose = "Inverte la lettura logica degli ingressi dei finecorsa. Permette di adattare il firmware a contatti normalmente aperti, normalmente chiusi o a schede con logica invertita.",
        HigherOrEnabledEffect = "Con valore 1 uno stato elettrico prima considerato libero viene considerato attivo, e viceversa.",
        LowerOrDisabledEffect = "Con valore 0 viene usata la polarità standard prevista dal firmware.",
        Risks = "Con il valore sbagliato i finecorsa possono risultare sempre premuti oppure non essere mai rilevati. L'homing può fallire o il carrello può continuare a spingere contro il bordo meccanico.",
        SafeProcedure = "Prima controlla lo stato dei pin con il report del controller e premi ogni finecorsa a mano. Esegui il primo homing tenendo pronta l'interruzione di emergenza o l'alimentazione.",
        TechnicalNotes = "L'inversione logica non corregge disturbi elettrici o cablaggi difettosi. Per cavi lunghi e ambienti rumorosi possono servire schermatura, pull-up corretti o filtri hardware."
    };

    /// <summary>
    /// Help for Id 6, probe input polarity. The notes say that on laser machines without a probe it
    /// is normally left alone, which is why the procedure stresses minimal movement on first test.
    /// </summary>
    private static GrblParameterHelpContent ProbePinInvert() => new()
    {
        Purpose = "Inverte la polarità logica dell'ingresso sonda o probe.",
        HigherOrEnabledEffect = "Con valore 1 il contatto elettrico viene interpretato con logica invertita.",
        LowerOrDisabledEffect = "Con valore 0 viene usata la logica standard del firmware.",
        Risks = "Una configurazione errata può far risultare la sonda sempre attiva o mai attiva. Durante una procedura di probing l'asse potrebbe non fermarsi al contatto.",
        SafeProcedure = "Usa il report pin del controller per verificare lo stato a sonda aperta e chiusa. Effettua la prima prova con spostamento minimo e possibilità di arresto immediato.",
        TechnicalNotes = "Sulle macchine laser senza sonda questo parametro normalmente non va modificato."
    };

    /// <summary>
    /// Help for Id 10, the status report mask used in replies to the ? character. Unlike the axis
    /// masks, no bit table is given: the texts say bit meanings depend on the installed firmware
    /// and tell the user to keep the original value.
    /// </summary>
    private static GrblParameterHelpContent StatusReportMask() => new()
    {
        Purpose = "Seleziona quali informazioni il controller include nei report di stato inviati in risposta al carattere ?. Può influire su posizione riportata e dati dei buffer.",
        HigherOrEnabledEffect = "Aggiungendo bit vengono abilitate ulteriori opzioni di report, ma il significato esatto dipende dal firmware.",
        LowerOrDisabledEffect = "Rimuovendo bit il report diventa più semplice e contiene meno campi opzionali.",
        Risks = "Un valore non compatibile con il firmware o con il software di controllo può far sparire campi attesi, cambiare tra posizione macchina e posizione lavoro o rendere meno affidabile la visualizzazione dello stato.",
        SafeProcedure = "Conserva il valore originale e modifica questo parametro solo conoscendo la tabella del firmware installato. Dopo il cambio verifica posizione, stato e avanzamento sia da fermo sia durante un movimento breve.",
        TechnicalNotes = "Nel GRBL 1.1 standard i bit principali sono limitati e riguardano tipo di posizione e dati buffer. grblHAL, ESP32 e altri fork possono aggiungere o reinterpretare opzioni."
    };

    /// <summary>
    /// Help for Id 11, the junction deviation used by the planner for cornering speed. The
    /// procedure suggests steps of a few thousandths. The notes link it to Acceleration and
    /// MaximumRate, whose own notes point back here.
    /// </summary>
    private static GrblParameterHelpContent JunctionDeviation() => new()
    {
        Purpose = "Regola il compromesso tra velocità e fedeltà del percorso nei cambi di direzione. Il planner usa questo valore per decidere quanto può mantenere la velocità attraversando un angolo.",
        HigherOrEnabledEffect = "La macchina rallenta meno agli angoli e può terminare prima il lavoro, ma aumenta la deviazione dinamica dalla traiettoria ideale e lo sforzo meccanico.",
        LowerOrDisabledEffect = "La macchina rallenta maggiormente nei cambi di direzione, seguendo gli angoli in modo più prudente ma allungando i tempi.",
        Risks = "Valori troppo alti possono produrre vibrazioni, risonanze, sovraelongazioni, angoli arrotondati o perdita di passi. Valori eccessivamente bassi possono creare continue frenate e una lavorazione molto lenta.",
        SafeProcedure = "Parti dal valore attuale, cambia di pochi millesimi per volta e prova una geometria con linee, curve e angoli a velocità crescente. Controlla soprattutto gli assi pesanti.",
        TechnicalNotes = "Non è una tolleranza geometrica semplice: lavora insieme ad accelerazione e velocità massima. Un valore adatto a una macchina leggera può essere inadatto a una K40 o a un portale pesante."
    };

    /// <summary>
    /// Help for Id 12, the tolerance for firmware-side G2/G3 arc segmentation. The notes, citing
    /// $12 itself, explain that curves already flattened into line segments upstream are not
    /// rebuilt by this setting.
    /// </summary>
    private static GrblParameterHelpContent ArcTolerance() => new()
    {
        Purpose = "Definisce la precisione con cui il firmware approssima internamente gli archi G2/G3 mediante piccoli segmenti.",
        HigherOrEnabledEffect = "Il firmware usa un'approssimazione meno fitta: minore carico di calcolo, ma maggiore possibile errore radiale sull'arco.",
        LowerOrDisabledEffect = "Gli archi vengono approssimati più finemente, aumentando la precisione teorica e il lavoro del controller.",
        Risks = "Un valore troppo grande può rendere cerchi e archi meno accurati. Un valore inutilmente piccolo può aumentare il carico del processore e, su controller limitati, favorire movimenti meno fluidi senza un vantaggio visibile.",
        SafeProcedure = "Mantieni il valore originale salvo problemi misurabili sugli archi. Prova cerchi di varie dimensioni e confronta il risultato prima e dopo, senza cambiare contemporaneamente altri parametri.",
        TechnicalNotes = "Questo parametro riguarda gli archi gestiti dal firmware. Se Vectorforge ha già convertito una curva in molti segmenti lineari, $12 non ricostruisce la curva originale."
    };

    /// <summary>
    /// Help for Id 13, which switches reported units between millimetres (0) and inches (1). The
    /// procedure checks a known 25,4 mm position, exactly one inch, so the reported number shows
    /// which unit is active. The notes separate this from G20/G21 and steps/mm.
    /// </summary>
    private static GrblParameterHelpContent ReportInches() => new()
    {
        Purpose = "Cambia l'unità usata dal controller nei report di posizione e in alcune informazioni restituite all'interfaccia.",
        HigherOrEnabledEffect = "Con valore 1 i report vengono espressi in pollici.",
        LowerOrDisabledEffect = "Con valore 0 i report vengono espressi in millimetri.",
        Risks = "Se il software si aspetta millimetri ma riceve pollici, le coordinate visualizzate possono essere interpretate in modo errato. Non è un modo sicuro per convertire un progetto da millimetri a pollici.",
        SafeProcedure = "Per Vectorforge lascia normalmente il valore a 0. Dopo qualsiasi modifica controlla che una posizione nota, ad esempio 25,4 mm, venga riportata con l'unità prevista.",
        TechnicalNotes = "Non modifica i passi/mm, le dimensioni fisiche della macchina o il significato dei comandi G-code già inviati con unità esplicite G20/G21."
    };

    /// <summary>
    /// Help for Id 20, soft limits, which check moves against the travel limits $130, $131 and $132
    /// (the MaximumTravel arms). The texts say standard GRBL needs homing first, linking this to Id
    /// 22.
    /// </summary>
    private static GrblParameterHelpContent SoftLimits() => new()
    {
        Purpose = "Fa controllare al firmware che ogni movimento resti dentro la corsa configurata della macchina prima di iniziarlo.",
        HigherOrEnabledEffect = "Con valore 1 i movimenti oltre $130, $131 e $132 vengono rifiutati. Richiede una posizione macchina affidabile, normalmente ottenuta con l'homing.",
        LowerOrDisabledEffect = "Con valore 0 il firmware non impedisce via software di superare l'area configurata.",
        Risks = "Con dimensioni o origine errate può comparire un allarme anche per movimenti validi, oppure la protezione può consentire un urto prima del limite reale. Non sostituisce i finecorsa o un arresto di emergenza.",
        SafeProcedure = "Prima calibra passi/mm, verifica homing, direzioni e corse massime. Attiva i limiti software solo dopo aver provato piccoli jog vicino a ciascun bordo.",
        TechnicalNotes = "Nel GRBL standard i limiti software non possono essere attivati senza homing. La protezione usa coordinate macchina e corse massime, non le dimensioni del foglio nel progetto."
    };

    /// <summary>
    /// Help for Id 21, continuous hard-limit checking of physical switches. The disabling text
    /// notes that the switches may still be used by homing. The notes say behaviour after an alarm
    /// differs between firmware variants.
    /// </summary>
    private static GrblParameterHelpContent HardLimits() => new()
    {
        Purpose = "Abilita il controllo continuo dei finecorsa fisici durante il funzionamento della macchina.",
        HigherOrEnabledEffect = "Con valore 1 l'attivazione di un finecorsa genera normalmente un allarme immediato e arresta il ciclo.",
        LowerOrDisabledEffect = "Con valore 0 i finecorsa non vengono usati come limiti hardware durante i movimenti normali, anche se possono restare utilizzati dall'homing secondo il firmware.",
        Risks = "Cablaggi rumorosi possono generare falsi allarmi. Polarità errata o finecorsa guasti possono impedirne l'uso oppure lasciare la macchina senza protezione. L'arresto non garantisce che una macchina veloce si fermi prima dell'impatto meccanico.",
        SafeProcedure = "Verifica prima ogni ingresso manualmente, poi prova a bassa velocità. Usa cavi corretti, schermatura e messa a terra adeguata se compaiono falsi allarmi.",
        TechnicalNotes = "Dopo un allarme può essere necessario sbloccare o rifare l'homing. Il comportamento preciso varia tra GRBL, grblHAL e fork ESP32."
    };

    /// <summary>
    /// Help for Id 22, the homing cycle switch. The procedure asks the user to check $3, $5 and $23
    /// first, so these three builders form a chain whose texts must agree. The notes distinguish
    /// machine origin from job origin.
    /// </summary>
    private static GrblParameterHelpContent HomingEnable() => new()
    {
        Purpose = "Abilita il ciclo di ricerca dell'origine macchina tramite i finecorsa.",
        HigherOrEnabledEffect = "Con valore 1 il comando di homing è disponibile e, sui firmware che lo prevedono, la macchina può richiederlo dopo accensione o reset.",
        LowerOrDisabledEffect = "Con valore 0 il controller non esegue il ciclo di homing e non dispone di un riferimento macchina automatico affidabile.",
        Risks = "Se direzioni, polarità o finecorsa sono configurati male, attivare l'homing può far muovere il carrello verso il lato sbagliato o contro un fermo meccanico.",
        SafeProcedure = "Verifica $3, $5 e $23, controlla a mano gli ingressi dei finecorsa e avvia la prima prova con il carrello lontano dai bordi e alimentazione facilmente interrompibile.",
        TechnicalNotes = "I limiti software richiedono normalmente l'homing. L'origine macchina non è la stessa cosa dell'origine lavoro scelta nel progetto."
    };

    /// <summary>
    /// Help for Id 23, a per-axis mask (X=1, Y=2, Z=4) reversing the homing search direction. The
    /// risks call it one of the most dangerous to try. The notes contrast it with $3, which affects
    /// all normal moves.
    /// </summary>
    private static GrblParameterHelpContent HomingDirection() => new()
    {
        Purpose = "Sceglie per quali assi invertire la direzione usata durante la ricerca dei finecorsa di homing.",
        HigherOrEnabledEffect = "Aggiungendo il bit di un asse, quell'asse cercherà l'origine nel verso opposto rispetto alla configurazione predefinita.",
        LowerOrDisabledEffect = "Rimuovendo il bit, l'asse usa la direzione di homing predefinita del firmware.",
        Risks = "Una maschera errata può mandare il carrello lontano dal finecorsa e farlo urtare il lato opposto. È uno dei parametri più pericolosi da provare senza controllo manuale.",
        SafeProcedure = "Spegni il laser, posiziona il carrello circa al centro e prova un asse alla volta. Tieni pronta l'interruzione immediata. Dopo la correzione verifica anche il verso dei jog normali.",
        TechnicalNotes = "Maschera assi standard: X=1, Y=2, Z=4. $23 riguarda l'homing; $3 riguarda invece tutti i movimenti normali."
    };

    /// <summary>
    /// Help for Id 24, the slow locate speed of homing. The procedure requires it to stay well
    /// below $25 (HomingSeekRate). HomingSeekRate states the same rule in reverse, so the pair must
    /// agree if either text changes.
    /// </summary>
    private static GrblParameterHelpContent HomingLocateRate() => new()
    {
        Purpose = "Imposta la velocità lenta usata nella fase di localizzazione precisa del finecorsa durante l'homing.",
        HigherOrEnabledEffect = "La fase precisa termina prima, ma il contatto viene raggiunto con maggiore energia e la ripetibilità può peggiorare.",
        LowerOrDisabledEffect = "La ricerca precisa è più lenta e generalmente più delicata, ma aumenta la durata del ciclo.",
        Risks = "Un valore troppo alto può causare urti, rimbalzi del contatto e origine poco ripetibile. Un valore troppo basso rende l'homing molto lento e può evidenziare attriti o stalli.",
        SafeProcedure = "Usa una velocità nettamente inferiore a $25. Modifica a piccoli passi e ripeti l'homing più volte misurando se l'origine torna nello stesso punto.",
        TechnicalNotes = "È la velocità della fase lenta di precisione, non la velocità iniziale con cui la macchina cerca rapidamente il finecorsa."
    };

    /// <summary>
    /// Help for Id 25, the fast seek speed while homing. The notes say it does not limit jogs or
    /// jobs, which are governed by $110–$112 (MaximumRate) and the G-code feed.
    /// </summary>
    private static GrblParameterHelpContent HomingSeekRate() => new()
    {
        Purpose = "Imposta la velocità rapida con cui gli assi cercano inizialmente i finecorsa durante l'homing.",
        HigherOrEnabledEffect = "Riduce il tempo necessario per raggiungere i finecorsa, ma aumenta energia d'impatto, inerzia e rischio di perdita di passi.",
        LowerOrDisabledEffect = "Rende l'avvicinamento più prudente ma allunga il ciclo di homing.",
        Risks = "Valori troppo alti possono danneggiare supporti o finecorsa, superare il punto di intervento per inerzia o far perdere passi. Su una macchina grande il rischio è maggiore.",
        SafeProcedure = "Parti da una velocità moderata, prova con il carrello lontano dai bordi e aumenta solo dopo aver verificato arresto e ripetibilità. La fase precisa $24 deve restare più lenta.",
        TechnicalNotes = "Questo limite vale per la ricerca home, non per jog e lavori normali, che dipendono da $110-$112 e dal G-code."
    };

    /// <summary>
    /// Help for Id 26, the homing debounce delay. The procedure puts wiring and shielding checks
    /// ahead of raising the delay, because a longer debounce can hide a fault without fixing it.
    /// </summary>
    private static GrblParameterHelpContent HomingDebounce() => new()
    {
        Purpose = "Introduce un ritardo per permettere ai contatti dei finecorsa e ai segnali elettrici di stabilizzarsi durante il ciclo di homing.",
        HigherOrEnabledEffect = "Il firmware attende più a lungo, riducendo la sensibilità ai rimbalzi del contatto ma allungando l'homing.",
        LowerOrDisabledEffect = "Il ciclo reagisce più rapidamente, ma può diventare sensibile a rimbalzi o disturbi.",
        Risks = "Un valore troppo basso può causare rilevamenti multipli o homing incoerente. Un valore eccessivo rallenta inutilmente il ciclo e può nascondere un problema reale di cablaggio senza risolverlo.",
        SafeProcedure = "Mantieni il valore originale se i finecorsa funzionano. Se compaiono falsi segnali, controlla prima cablaggio e schermatura e modifica il debounce solo dopo.",
        TechnicalNotes = "Il debounce software non sostituisce un impianto elettrico corretto, soprattutto su macchine laser con alimentatori rumorosi."
    };

    /// <summary>
    /// Help for Id 27, the distance backed off from a switch after it triggers. The risks explain
    /// both ends: too little leaves the switch pressed and homing fails, too much shrinks the
    /// usable area. The notes tie it to MaximumTravel.
    /// </summary>
    private static GrblParameterHelpContent HomingPullOff() => new()
    {
        Purpose = "Definisce di quanto l'asse si allontana dal finecorsa dopo averlo trovato, così il contatto torna libero e la macchina non resta in allarme.",
        HigherOrEnabledEffect = "Il carrello si stacca maggiormente dal finecorsa e lascia più margine meccanico.",
        LowerOrDisabledEffect = "Il riferimento resta più vicino al punto di intervento del finecorsa, ma il contatto potrebbe non liberarsi completamente.",
        Risks = "Un valore troppo piccolo può lasciare il finecorsa premuto e far fallire l'homing. Un valore troppo grande riduce l'area utile e altera la posizione macchina stabilita dopo l'homing.",
        SafeProcedure = "Usa una distanza appena superiore alla corsa necessaria per liberare stabilmente il contatto. Ripeti l'homing più volte e verifica che il pin non resti attivo.",
        TechnicalNotes = "La distanza deve essere coerente con corse massime e posizione dei finecorsa. Non è un offset del progetto o dell'origine lavoro."
    };

    /// <summary>
    /// Help for Id 30, the S value treated as full PWM. Worked example from the text: S500 is
    /// 500/1000 = 50% with $30=1000, but 500/2000 = 25% with $30=2000. The procedure asks that it
    /// match the software profile's maximum S.
    /// </summary>
    private static GrblParameterHelpContent MaximumPwm() => new()
    {
        Purpose = "Definisce il valore S che il firmware considera pari al massimo comando PWM del laser. In un profilo laser rappresenta normalmente il 100% richiesto.",
        HigherOrEnabledEffect = "A parità di valore S inviato, la percentuale relativa diminuisce. Ad esempio S500 vale il 50% se $30=1000, ma solo il 25% se $30=2000.",
        LowerOrDisabledEffect = "A parità di valore S inviato, la percentuale relativa aumenta e può raggiungere prima il massimo PWM.",
        Risks = "Se $30 e Max S di Vectorforge non coincidono, le percentuali di potenza diventano sbagliate. Un valore troppo basso rispetto al G-code può saturare il laser al massimo per una parte ampia dei comandi.",
        SafeProcedure = "Mantieni $30 identico al Max S del profilo Vectorforge e alla scala prevista dal controller. Dopo la modifica esegui un test di potenza su materiale di scarto, partendo basso.",
        TechnicalNotes = "Il nome originale GRBL è velocità massima spindle, ma in modalità laser viene usato per scalare il PWM. Non aumenta la potenza fisica massima disponibile dall'alimentatore o dal modulo."
    };

    /// <summary>
    /// Help for Id 31, the bottom of the S/PWM scale. Raising it lifts low S commands to a larger
    /// share of output. The procedure suggests 0 for most laser boards. The notes say S=0 still
    /// normally means output off.
    /// </summary>
    private static GrblParameterHelpContent MinimumPwm() => new()
    {
        Purpose = "Definisce il valore minimo della scala spindle/PWM usata dal firmware tra il minimo e il massimo configurati.",
        HigherOrEnabledEffect = "La parte bassa della scala viene sollevata: piccoli comandi S possono produrre una percentuale maggiore rispetto a una scala che parte da zero.",
        LowerOrDisabledEffect = "La scala può partire più vicino a zero, offrendo maggiore controllo sulle potenze basse.",
        Risks = "Su un laser un minimo maggiore di zero può rendere poco prevedibili le incisioni leggere e ridurre la gamma utile. Una configurazione incoerente con $30 e il software può alterare tutte le percentuali.",
        SafeProcedure = "Per la maggior parte dei laser GRBL si mantiene normalmente a 0, salvo istruzioni specifiche della scheda. Verifica sempre con un test di potenza molto basso.",
        TechnicalNotes = "S=0 continua normalmente a rappresentare uscita spenta nel GRBL standard. Il comportamento esatto dei fork può variare."
    };

    /// <summary>
    /// Help for Id 32, laser mode (0 or 1), covering output off during rapids and M4 dynamic power.
    /// The notes list what else affects the result: M3/M4/M5, S values, $30 and PWM wiring.
    /// </summary>
    private static GrblParameterHelpContent LaserMode() => new()
    {
        Purpose = "Attiva il comportamento specifico per il laser nel planner GRBL, incluso lo spegnimento durante i rapidi e la gestione delle variazioni di potenza senza arresti inutili.",
        HigherOrEnabledEffect = "Con valore 1 il controller opera in modalità laser. Consente il comportamento dinamico M4 sui firmware compatibili e gestisce correttamente gli spostamenti G0 senza emissione.",
        LowerOrDisabledEffect = "Con valore 0 il controller si comporta come uno spindle tradizionale, con logiche meno adatte a un laser.",
        Risks = "Con la modalità laser disattivata possono comparire pause o bruciature durante variazioni di potenza e movimenti. Con modalità attiva su una macchina spindle tradizionale il comportamento dello spindle può essere inadatto.",
        SafeProcedure = "Su una macchina laser GRBL usa normalmente 1. Dopo il cambio prova framing e un piccolo lavoro a potenza minima, verificando che il laser resti spento negli spostamenti rapidi.",
        TechnicalNotes = "L'attivazione di $32 non accende il laser da sola. Il risultato dipende anche da M3/M4/M5, valori S, $30 e cablaggio PWM."
    };

    /// <summary>
    /// Help for Ids 100–102, with axis as "X", "Y" or "Z". Only Purpose, the two effects and
    /// SafeProcedure interpolate the letter; Risks and TechnicalNotes are the same for every axis.
    /// Worked example of the given formula: current 80, commanded 100 mm, measured 98 mm gives 80 ×
    /// 100 ÷ 98 ≈ 81,63.
    /// </summary>
    private static GrblParameterHelpContent StepsPerMillimeter(string axis) => new()
    {
        Purpose = $"Calibra quanti impulsi STEP servono per spostare fisicamente di un millimetro l'asse {axis}. Determina direttamente la scala dimensionale dei lavori su quell'asse.",
        HigherOrEnabledEffect = $"Il controller invia più passi per ogni millimetro comandato. Se la meccanica non cambia, l'asse {axis} percorrerà una distanza reale maggiore rispetto a prima per lo stesso comando.",
        LowerOrDisabledEffect = $"Il controller invia meno passi per millimetro e l'asse {axis} percorrerà una distanza reale minore per lo stesso comando.",
        Risks = "Un valore errato rende tutte le dimensioni sbagliate e può far superare la corsa fisica anche quando il progetto sembra rientrare nell'area. Errori grandi possono causare urti immediati.",
        SafeProcedure = $"Comanda uno spostamento misurabile sull'asse {axis}, ad esempio 100 mm, misura la distanza reale e calcola: nuovo valore = valore attuale × distanza comandata ÷ distanza misurata. Ripeti la misura dopo la modifica.",
        TechnicalNotes = "Il valore dipende da passi del motore, microstepping, passo della cinghia o vite e rapporto di trasmissione. Non copiarlo da una macchina diversa senza verificarlo."
    };

    /// <summary>
    /// Help for Ids 110–112, the per-axis speed ceiling. The axis letter appears in Purpose, both
    /// effects and SafeProcedure. The notes say it caps speed but does not force it, and that
    /// simultaneous multi-axis moves and acceleration change the rate actually reached.
    /// </summary>
    private static GrblParameterHelpContent MaximumRate(string axis) => new()
    {
        Purpose = $"Imposta la velocità massima che il firmware permette all'asse {axis}, anche se il G-code o il jog richiedono un valore superiore.",
        HigherOrEnabledEffect = $"L'asse {axis} può raggiungere velocità maggiori, se motore, driver, alimentazione e meccanica riescono a sostenerle.",
        LowerOrDisabledEffect = $"Il firmware limita prima la velocità dell'asse {axis}; lavori e spostamenti rapidi possono diventare più lenti ma più stabili.",
        Risks = "Valori troppo alti possono causare perdita di passi, fischi, stalli, vibrazioni e traiettorie tremolanti o a zig-zag. La macchina può perdere la posizione senza che il controller se ne accorga.",
        SafeProcedure = $"Spegni il laser ed esegui movimenti lunghi sull'asse {axis}, aumentando gradualmente. Quando compaiono rumore anomalo o passi persi, torna con un margine di sicurezza significativo.",
        TechnicalNotes = "È un limite, non la velocità obbligatoria di ogni lavoro. Il valore effettivo dipende anche dal feed G-code, dall'accelerazione e dal movimento simultaneo degli assi."
    };

    /// <summary>
    /// Help for Ids 120–122, per-axis acceleration. Here LowerOrDisabledEffect, Risks and
    /// TechnicalNotes are plain strings without the axis letter. The notes link it to MaximumRate
    /// and junction deviation (Id 11), explaining why lowering speed alone may not stop jitter.
    /// </summary>
    private static GrblParameterHelpContent Acceleration(string axis) => new()
    {
        Purpose = $"Definisce quanto rapidamente l'asse {axis} può aumentare o ridurre la velocità. Influisce soprattutto su partenze, fermate, curve e piccoli segmenti.",
        HigherOrEnabledEffect = $"L'asse {axis} raggiunge prima la velocità richiesta e rallenta più tardi. I lavori con molti cambi di direzione possono risultare più rapidi.",
        LowerOrDisabledEffect = "Le variazioni di velocità diventano più dolci, riducendo sollecitazioni e vibrazioni ma aumentando i tempi, soprattutto sui percorsi corti.",
        Risks = "Valori troppo alti possono causare colpi, risonanze, perdita di passi, linee ondulate e tagli a zig-zag. Valori troppo bassi impediscono di raggiungere la velocità programmata nei tratti brevi.",
        SafeProcedure = $"Prova prima a laser spento con inversioni di direzione e piccoli quadrati sull'asse {axis}. Aumenta a piccoli passi e conserva margine rispetto al primo segno di vibrazione o perdita di posizione.",
        TechnicalNotes = "L'accelerazione lavora insieme a velocità massima e junction deviation. Correggere soltanto la velocità può non eliminare il tremolio se l'accelerazione resta eccessiva."
    };

    /// <summary>
    /// Help for Ids 130–132, the per-axis maximum travel used by homing and by soft limits (Id 20).
    /// The notes say scale comes from $100–$102 (StepsPerMillimeter) and that the software
    /// profile's bed size is not updated automatically.
    /// </summary>
    private static GrblParameterHelpContent MaximumTravel(string axis) => new()
    {
        Purpose = $"Dichiara al firmware la corsa utile massima dell'asse {axis}. Viene usata soprattutto da homing e limiti software.",
        HigherOrEnabledEffect = $"Il firmware considera disponibile una corsa maggiore sull'asse {axis} e consente coordinate macchina più lontane prima di generare un limite software.",
        LowerOrDisabledEffect = $"L'area ammessa sull'asse {axis} si riduce e il limite software interviene prima.",
        Risks = "Un valore troppo grande può permettere al carrello di raggiungere il fermo meccanico prima che il limite software intervenga. Un valore troppo piccolo genera allarmi e impedisce di usare parte dell'area reale.",
        SafeProcedure = $"Dopo un homing corretto misura la corsa realmente utilizzabile dell'asse {axis}, lasciando un piccolo margine dai fermi. Prova i bordi con jog lenti e laser spento.",
        TechnicalNotes = "Non cambia la scala del movimento: quella dipende da $100-$102. Non modifica automaticamente le dimensioni del piano impostate nel profilo Vectorforge."
    };

    /// <summary>
    /// Fallback for every Id without its own arm. It interpolates definition.Code, so the user sees
    /// the parameter as the firmware named it. The text names other GRBL-derived firmware as
    /// possible sources, then warns against any change until the firmware and its documentation are
    /// identified and a backup is taken. The notes describe the parameter as classified sensitive.
    /// </summary>
    private static GrblParameterHelpContent Unknown(GrblParameterDefinition definition) => new()
    {
        Purpose = $"Il firmware ha restituito {definition.Code}, ma Vectorforge non dispone di una definizione affidabile per questo parametro. Potrebbe appartenere a grblHAL, FluidNC, GRBL-ESP32 o a una personalizzazione del produttore.",
        HigherOrEnabledEffect = "L'effetto di un valore maggiore o di bit aggiuntivi non può essere determinato in sicurezza senza la documentazione esatta del firmware e della scheda.",
        LowerOrDisabledEffect = "Anche l'effetto di un valore minore o azzerato è firmware-dipendente e potrebbe disattivare funzioni essenziali.",
        Risks = "Modificare un parametro sconosciuto può alterare pin, motori, homing, protezioni, comunicazione o uscita laser. Il rischio non è valutabile dal solo numero restituito.",
        SafeProcedure = "Non modificarlo finché non hai identificato firmware, versione e documentazione ufficiale del produttore. Salva un backup completo e annota il valore originale prima di qualsiasi prova.",
        TechnicalNotes = "Vectorforge mostra il parametro perché è stato realmente dichiarato dalla macchina, ma lo mantiene classificato come delicato proprio per evitare ipotesi pericolose."
    };
}
