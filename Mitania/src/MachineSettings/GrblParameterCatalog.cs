/*
 * Holds a fixed catalog of GRBL numbered settings, each built once into an immutable list by three
 * factory helpers (numeric, toggle, bit mask). The helpers set the range, step, nudge step,
 * decimals, editor kind and risk level for each setting. The list is then indexed by id, so Find
 * can look up an entry in constant time and returns null for any id not listed. For a setting
 * reported by the controller but absent from the catalog, CreateUnknown builds a permissive
 * numeric entry from its current value and marks it Critical. CategoryOrder fixes an order for the
 * seven category strings.
 */
namespace Mitania.MachineSettings;

internal static class GrblParameterCatalog
{
    public const string CategoryMotion = "Movimento";
    public const string CategoryLaser = "Laser";
    public const string CategoryHoming = "Homing e limiti";
    public const string CategoryQuality = "Qualità movimento";
    public const string CategorySignals = "Segnali e direzioni";
    public const string CategoryMachine = "Dimensioni macchina";
    public const string CategoryOther = "Altri parametri";

    /// <summary>
    /// Must stay above DefinitionsById because static field initializers run in textual order;
    /// placed below it, ToDictionary would receive null and the type initializer would throw.
    /// </summary>
    private static readonly IReadOnlyList<GrblParameterDefinition> Definitions = BuildDefinitions();
    /// <summary>
    /// ToDictionary throws on a repeated key, so every Id in BuildDefinitions must be unique or the
    /// whole class fails to initialize.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, GrblParameterDefinition> DefinitionsById =
        Definitions.ToDictionary(item => item.Id);

    /// <summary>
    /// Returns the same list instance on every call; it is built once and never rebuilt.
    /// </summary>
    public static IReadOnlyList<GrblParameterDefinition> All => Definitions;

    /// <summary>
    /// Contains all seven category constants exactly once, and places CategoryMachine before
    /// CategorySignals even though BuildDefinitions lists them the other way round.
    /// </summary>
    public static IReadOnlyList<string> CategoryOrder { get; } =
    [
        CategoryMotion,
        CategoryLaser,
        CategoryHoming,
        CategoryQuality,
        CategoryMachine,
        CategorySignals,
        CategoryOther
    ];

    /// <summary>
    /// Returns null for ids that are not in the catalog; for example 14 is not defined there.
    /// </summary>
    public static GrblParameterDefinition? Find(int id)
        => DefinitionsById.TryGetValue(id, out var definition) ? definition : null;

    /// <summary>
    /// Used for ids the catalog does not know, so the bounds are guessed from the current value
    /// alone, and the result is always Critical.
    /// </summary>
    public static GrblParameterDefinition CreateUnknown(int id, double currentValue)
    {
        // Clamped to at least 1 so that a current value of 0 or a tiny fraction still yields a
        // non-degenerate range.
        var sensibleWidth = Math.Max(1d, Math.Abs(currentValue));
        // A negative value gets a lower bound five widths below zero; otherwise the floor is 0.
        // For example, -3 gives width 3, minimum -15 and maximum 1000.
        var minimum = currentValue < 0d ? -sensibleWidth * 5d : 0d;
        // The maximum is never below 1000 and grows to five times the magnitude for large values;
        // for example, 250 gives 1250.
        var maximum = Math.Max(1000d, sensibleWidth * 5d);
        // A value within 1e-7 of an integer is treated as integral. For example, 8 gives step 1,
        // nudge 1 and 0 decimals, while 2.5 gives step 0.001, nudge 0.1 and 3 decimals.
        var step = Math.Abs(currentValue - Math.Round(currentValue)) < 0.0000001d ? 1d : 0.001d;

        // Unit and BitMaskHelp are left at their defaults here; only Numeric, Toggle and BitMask
        // fill Unit.
        return new GrblParameterDefinition
        {
            Id = id,
            Category = CategoryOther,
            Name = "Parametro rilevato " + id.ToString(),
            Description = "Parametro restituito dal firmware ma non presente nel catalogo GRBL standard di Vectorforge. Modificalo soltanto consultando la documentazione del controller.",
            Minimum = minimum,
            Maximum = maximum,
            Step = step,
            NudgeStep = step < 1d ? 0.1d : step,
            Decimals = step < 1d ? 3 : 0,
            EditorKind = GrblParameterEditorKind.Numeric,
            Risk = GrblParameterRisk.Critical
        };
    }

    /// <summary>
    /// Entries are grouped by category in source order, not sorted by id; axis settings pass an
    /// explicit nudge step larger than their 0.001 step.
    /// </summary>
    private static IReadOnlyList<GrblParameterDefinition> BuildDefinitions()
    {
        return
        [
            Numeric(100, CategoryMotion, "Passi per millimetro X", "Calibrazione dell'asse X. Un valore errato altera le dimensioni reali del lavoro.", "step/mm", 0.001, 100000, 0.001, 3, GrblParameterRisk.Caution, 0.1),
            Numeric(101, CategoryMotion, "Passi per millimetro Y", "Calibrazione dell'asse Y. Un valore errato altera le dimensioni reali del lavoro.", "step/mm", 0.001, 100000, 0.001, 3, GrblParameterRisk.Caution, 0.1),
            Numeric(102, CategoryMotion, "Passi per millimetro Z", "Calibrazione dell'asse Z, se presente.", "step/mm", 0.001, 100000, 0.001, 3, GrblParameterRisk.Caution, 0.1),
            Numeric(110, CategoryMotion, "Velocità massima X", "Limite massimo imposto dal firmware agli spostamenti dell'asse X.", "mm/min", 0.001, 100000, 0.001, 3, GrblParameterRisk.Caution, 1),
            Numeric(111, CategoryMotion, "Velocità massima Y", "Limite massimo imposto dal firmware agli spostamenti dell'asse Y.", "mm/min", 0.001, 100000, 0.001, 3, GrblParameterRisk.Caution, 1),
            Numeric(112, CategoryMotion, "Velocità massima Z", "Limite massimo imposto dal firmware agli spostamenti dell'asse Z.", "mm/min", 0.001, 100000, 0.001, 3, GrblParameterRisk.Caution, 1),
            Numeric(120, CategoryMotion, "Accelerazione X", "Accelerazione dell'asse X. Valori troppo alti possono causare vibrazioni, perdita di passi e tagli a zig-zag.", "mm/s²", 0.001, 100000, 0.001, 3, GrblParameterRisk.Caution, 0.1),
            Numeric(121, CategoryMotion, "Accelerazione Y", "Accelerazione dell'asse Y. Valori troppo alti possono causare vibrazioni, perdita di passi e tagli a zig-zag.", "mm/s²", 0.001, 100000, 0.001, 3, GrblParameterRisk.Caution, 0.1),
            Numeric(122, CategoryMotion, "Accelerazione Z", "Accelerazione dell'asse Z, se presente.", "mm/s²", 0.001, 100000, 0.001, 3, GrblParameterRisk.Caution, 0.1),

            Numeric(30, CategoryLaser, "Potenza PWM massima", "Valore S che corrisponde al 100% di potenza. Deve essere coerente con il profilo Vectorforge.", "S", 1, 100000, 1, 0, GrblParameterRisk.Caution),
            Numeric(31, CategoryLaser, "Potenza PWM minima", "Valore minimo dell'uscita spindle/laser.", "S", 0, 100000, 1, 0, GrblParameterRisk.Caution),
            Toggle(32, CategoryLaser, "Modalità laser", "Attiva il comportamento laser GRBL: potenza dinamica e spegnimento durante gli spostamenti rapidi.", GrblParameterRisk.Caution),

            Toggle(20, CategoryHoming, "Limiti software", "Impedisce movimenti oltre l'area configurata. Richiede homing e dimensioni macchina corrette.", GrblParameterRisk.Caution),
            Toggle(21, CategoryHoming, "Limiti hardware", "Abilita i finecorsa fisici. Polarità e cablaggio devono essere corretti.", GrblParameterRisk.Caution),
            Toggle(22, CategoryHoming, "Ciclo homing", "Abilita il comando di homing del controller.", GrblParameterRisk.Caution),
            BitMask(23, CategoryHoming, "Direzione homing", "Maschera di inversione della direzione di ricerca home.", 0, 7, "Bit 0 = X, bit 1 = Y, bit 2 = Z. Somma i bit degli assi da invertire.", GrblParameterRisk.Critical),
            Numeric(24, CategoryHoming, "Velocità avvicinamento home", "Velocità lenta usata nella fase precisa del ciclo homing.", "mm/min", 0.001, 10000, 0.001, 3, GrblParameterRisk.Caution, 1),
            Numeric(25, CategoryHoming, "Velocità ricerca home", "Velocità rapida usata per trovare i finecorsa.", "mm/min", 0.001, 50000, 0.001, 3, GrblParameterRisk.Caution, 1),
            Numeric(26, CategoryHoming, "Debounce finecorsa", "Filtro temporale contro i rimbalzi elettrici dei finecorsa.", "ms", 0, 5000, 1, 0, GrblParameterRisk.Caution),
            Numeric(27, CategoryHoming, "Distacco dai finecorsa", "Distanza percorsa dopo l'attivazione del finecorsa per liberarlo.", "mm", 0, 100, 0.001, 3, GrblParameterRisk.Caution, 0.1),

            Numeric(11, CategoryQuality, "Junction deviation", "Controlla quanto aggressivamente il firmware mantiene la velocità negli angoli. Più alto significa angoli più rapidi ma maggiore rischio di vibrazioni.", "mm", 0.001, 10, 0.001, 3, GrblParameterRisk.Caution),
            Numeric(12, CategoryQuality, "Tolleranza archi", "Precisione con cui GRBL approssima gli archi. Valori più piccoli aumentano la precisione e il carico di calcolo.", "mm", 0.001, 10, 0.001, 3, GrblParameterRisk.Caution),
            Numeric(0, CategoryQuality, "Durata impulso step", "Durata elettrica dell'impulso inviato ai driver motore.", "µs", 1, 255, 1, 0, GrblParameterRisk.Critical),
            Numeric(1, CategoryQuality, "Ritardo disattivazione motori", "Tempo prima di disabilitare i motori dopo l'arresto. 255 mantiene spesso i motori sempre attivi sui firmware compatibili.", "ms", 0, 255, 1, 0, GrblParameterRisk.Caution),

            Numeric(130, CategoryMachine, "Corsa massima X", "Dimensione utile configurata nel firmware per l'asse X.", "mm", 0.001, 100000, 0.001, 3, GrblParameterRisk.Caution, 0.1),
            Numeric(131, CategoryMachine, "Corsa massima Y", "Dimensione utile configurata nel firmware per l'asse Y.", "mm", 0.001, 100000, 0.001, 3, GrblParameterRisk.Caution, 0.1),
            Numeric(132, CategoryMachine, "Corsa massima Z", "Dimensione utile configurata nel firmware per l'asse Z.", "mm", 0.001, 100000, 0.001, 3, GrblParameterRisk.Caution, 0.1),

            BitMask(2, CategorySignals, "Inversione impulsi step", "Inverte il livello logico degli impulsi step per gli assi selezionati.", 0, 7, "Bit 0 = X, bit 1 = Y, bit 2 = Z.", GrblParameterRisk.Critical),
            BitMask(3, CategorySignals, "Inversione direzione assi", "Inverte il verso di movimento degli assi selezionati.", 0, 7, "Bit 0 = X, bit 1 = Y, bit 2 = Z.", GrblParameterRisk.Critical),
            Toggle(4, CategorySignals, "Inversione enable motori", "Inverte il segnale di abilitazione dei driver motore.", GrblParameterRisk.Critical),
            Toggle(5, CategorySignals, "Inversione ingressi finecorsa", "Inverte la polarità logica dei finecorsa. Utile con contatti NC/NO, ma un valore errato può renderli sempre attivi o invisibili.", GrblParameterRisk.Critical),
            Toggle(6, CategorySignals, "Inversione ingresso probe", "Inverte la polarità dell'ingresso sonda.", GrblParameterRisk.Critical),
            BitMask(10, CategorySignals, "Maschera report stato", "Seleziona le informazioni incluse nel report di stato GRBL. Il significato varia tra firmware.", 0, 255, "Maschera firmware-dipendente: consultare la documentazione del controller.", GrblParameterRisk.Critical),
            Toggle(13, CategorySignals, "Report in pollici", "Mostra i valori dei report in pollici invece che in millimetri.", GrblParameterRisk.Critical)
        ];
    }

    /// <summary>
    /// The NaN default marks the nudge step as not supplied. Any non-finite or non-positive value
    /// falls back to step, so id 30 gets a nudge step of 1, while id 100 keeps 0.1 against a step
    /// of 0.001.
    /// </summary>
    private static GrblParameterDefinition Numeric(
        int id,
        string category,
        string name,
        string description,
        string unit,
        double minimum,
        double maximum,
        double step,
        int decimals,
        GrblParameterRisk risk,
        double nudgeStep = double.NaN)
    {
        return new GrblParameterDefinition
        {
            Id = id,
            Category = category,
            Name = name,
            Description = description,
            Unit = unit,
            Minimum = minimum,
            Maximum = maximum,
            Step = step,
            NudgeStep = double.IsFinite(nudgeStep) && nudgeStep > 0 ? nudgeStep : step,
            Decimals = decimals,
            EditorKind = GrblParameterEditorKind.Numeric,
            Risk = risk
        };
    }

    /// <summary>
    /// Fixes a 0 to 1 range with whole steps, so callers supply only the id, text and risk.
    /// </summary>
    private static GrblParameterDefinition Toggle(
        int id,
        string category,
        string name,
        string description,
        GrblParameterRisk risk)
    {
        return new GrblParameterDefinition
        {
            Id = id,
            Category = category,
            Name = name,
            Description = description,
            Unit = "0 / 1",
            Minimum = 0,
            Maximum = 1,
            Step = 1,
            NudgeStep = 1,
            Decimals = 0,
            EditorKind = GrblParameterEditorKind.Toggle,
            Risk = risk
        };
    }

    /// <summary>
    /// Unlike Toggle, the range comes from the caller: 0 to 7 for the three-axis masks and 0 to 255
    /// for id 10. BitMaskHelp is the extra hint text, and it is set only by this helper.
    /// </summary>
    private static GrblParameterDefinition BitMask(
        int id,
        string category,
        string name,
        string description,
        double minimum,
        double maximum,
        string bitMaskHelp,
        GrblParameterRisk risk)
    {
        return new GrblParameterDefinition
        {
            Id = id,
            Category = category,
            Name = name,
            Description = description,
            Unit = "maschera",
            Minimum = minimum,
            Maximum = maximum,
            Step = 1,
            NudgeStep = 1,
            Decimals = 0,
            EditorKind = GrblParameterEditorKind.BitMask,
            Risk = risk,
            BitMaskHelp = bitMaskHelp
        };
    }
}
