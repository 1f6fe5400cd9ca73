using System.Collections.ObjectModel;

namespace Mitania.Licensing;

/// <summary>
/// Enabled is a global switch checked before the per-edition flags. A feature off globally is off
/// for every edition except Dev.
/// </summary>
public sealed class FeaturePolicyEntry
{
    public ProductFeature Feature { get; init; }
    public bool Enabled { get; init; }
    public bool BaseEnabled { get; init; }
    public bool ProEnabled { get; init; }
}

public sealed class FeatureConfigurationPayload
{
    public int SchemaVersion { get; set; }
    public long ConfigVersion { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
    public string Note { get; set; } = string.Empty;
    public List<FeatureConfigurationItem> Features { get; set; } = [];
}

public sealed class FeatureConfigurationItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Defaults apply to fields missing from the remote JSON: enabled, Pro on, Base off.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public bool Base { get; set; }
    public bool Pro { get; set; } = true;
    public bool Locked { get; set; }
}

public static class FeaturePolicyRuntime
{
    /// <summary>
    /// Guards the entries, version, publish date and source so readers never see them from two
    /// different policies.
    /// </summary>
    private static readonly object Sync = new();

    private static IReadOnlyDictionary<ProductFeature, FeaturePolicyEntry> _entries = BuildEmbeddedDefaults();
    private static long _currentVersion;
    private static DateTimeOffset? _publishedAt;
    private static string _source = "embedded";

    private static readonly ProductFeature[] GranularGeneratorFeatures =
    [
        ProductFeature.GeneratorBoxes,
        ProductFeature.GeneratorMaze,
        ProductFeature.GeneratorChristmasHouse,
        ProductFeature.GeneratorPyramid,
        ProductFeature.GeneratorPuzzle,
        ProductFeature.GeneratorTemplates,
        ProductFeature.GeneratorTags,
        ProductFeature.GeneratorFrames,
        ProductFeature.GeneratorClocks,
        ProductFeature.GeneratorGears,
        ProductFeature.GeneratorComicClouds,
        ProductFeature.GeneratorJoints,
        ProductFeature.GeneratorSlots
    ];

    public static event EventHandler? ConfigurationChanged;

    public static long CurrentVersion
    {
        get
        {
            lock (Sync)
            {
                return _currentVersion;
            }
        }
    }

    public static DateTimeOffset? PublishedAt
    {
        get
        {
            lock (Sync)
            {
                return _publishedAt;
            }
        }
    }

    public static string Source
    {
        get
        {
            lock (Sync)
            {
                return _source;
            }
        }
    }

    public static IReadOnlyDictionary<ProductFeature, FeaturePolicyEntry> Snapshot
    {
        get
        {
            lock (Sync)
            {
                return new ReadOnlyDictionary<ProductFeature, FeaturePolicyEntry>(
                    new Dictionary<ProductFeature, FeaturePolicyEntry>(_entries));
            }
        }
    }

    public static bool TryApply(FeatureConfigurationPayload payload, string source)
    {
        if (payload == null || payload.SchemaVersion != 1)
        {
            return false;
        }

        // Every apply starts from the embedded defaults, so a feature missing from the payload
        // returns to its default instead of keeping a previous remote value.
        var next = BuildEmbeddedDefaults().ToDictionary(pair => pair.Key, pair => pair.Value);
        var remoteItems = payload.Features ?? [];
        var remoteGenerators = remoteItems.FirstOrDefault(item =>
            string.Equals(item.Id, nameof(ProductFeature.AdvancedGenerators), StringComparison.OrdinalIgnoreCase));
        var configuredFeatures = new HashSet<ProductFeature>();

        foreach (var item in remoteItems)
        {
            // Unknown ids are skipped, so a server that knows newer features does not break older
            // clients.
            if (!Enum.TryParse<ProductFeature>(item.Id, ignoreCase: true, out var feature)
                || !next.ContainsKey(feature))
            {
                continue;
            }

            // Il DesignWorkspace è la base tecnica da cui partono generatori,
            // importazione, selezione e animazioni: lo spegnimento non deve lasciare
            // una schermata a moduli funzionanti ma strumenti bloccati.
            var locked = feature == ProductFeature.DesignWorkspace;
            next[feature] = new FeaturePolicyEntry
            {
                Feature = feature,
                Enabled = locked || item.Enabled,
                BaseEnabled = locked || item.Base,
                ProEnabled = locked || item.Pro
            };

            configuredFeatures.Add(feature);
        }

        // Compatibilità con il Worker precedente: se esiste solo l'interruttore
        // complessivo, espanderlo ai generatori concreti usati dal prodotto.
        if (remoteGenerators != null)
        {
            // Generators that the payload sets individually keep their own values. Only the ones
            // it leaves out inherit the AdvancedGenerators flags.
            foreach (var feature in GranularGeneratorFeatures)
            {
                if (configuredFeatures.Contains(feature))
                {
                    continue;
                }

                next[feature] = new FeaturePolicyEntry
                {
                    Feature = feature,
                    Enabled = remoteGenerators.Enabled,
                    BaseEnabled = remoteGenerators.Base,
                    ProEnabled = remoteGenerators.Pro
                };
            }
        }

        // The dictionary is built outside the lock, and the version check and swap happen together
        // inside it, so two concurrent applies cannot leave a mix of both.
        lock (Sync)
        {
            if (payload.ConfigVersion > 0 && _currentVersion > payload.ConfigVersion)
            {
                // Protezione contro una risposta arrivata in ritardo.
                return false;
            }

            // The same version is treated as success without swapping or raising the event, so the
            // cache load and a refresh returning that version cause no extra notification.
            if (payload.ConfigVersion > 0 && _currentVersion == payload.ConfigVersion)
            {
                return true;
            }

            _entries = new ReadOnlyDictionary<ProductFeature, FeaturePolicyEntry>(next);
            // A payload with version 0 or negative skips both guards above and always replaces the
            // policy, recording 0 as the version.
            _currentVersion = Math.Max(0, payload.ConfigVersion);
            _publishedAt = payload.PublishedAt;
            _source = string.IsNullOrWhiteSpace(source) ? "remote" : source.Trim();
        }

        // The event is raised outside the lock, so handlers can read the properties without
        // deadlocking. It may fire on a background thread.
        ConfigurationChanged?.Invoke(null, EventArgs.Empty);
        return true;
    }

    public static bool CanUseFeature(ProductEdition edition, ProductFeature feature)
    {
        // Il proprietario del sistema lavora sempre con tutte le funzioni.
        if (edition == ProductEdition.Dev)
        {
            return true;
        }

        FeaturePolicyEntry entry;
        lock (Sync)
        {
            // A feature with no entry is denied. Embedded defaults cover every enum value, so this
            // happens only for undefined numeric values.
            if (!_entries.TryGetValue(feature, out entry!))
            {
                return false;
            }
        }

        if (!entry.Enabled)
        {
            return false;
        }

        // Beta segue la stessa configurazione online di Pro: nessun permesso speciale
        // e nessuna sottofunzione nascosta legata al tester.
        return edition switch
        {
            ProductEdition.Base => entry.BaseEnabled,
            ProductEdition.Trial or ProductEdition.Pro or ProductEdition.Beta => entry.ProEnabled,
            _ => entry.BaseEnabled
        };
    }

    public static bool IsGloballyEnabled(ProductFeature feature)
    {
        lock (Sync)
        {
            return _entries.TryGetValue(feature, out var entry) && entry.Enabled;
        }
    }

    public static bool IsEnabledForBase(ProductFeature feature)
    {
        lock (Sync)
        {
            return _entries.TryGetValue(feature, out var entry) && entry.Enabled && entry.BaseEnabled;
        }
    }

    public static bool IsEnabledForPro(ProductFeature feature)
    {
        lock (Sync)
        {
            return _entries.TryGetValue(feature, out var entry) && entry.Enabled && entry.ProEnabled;
        }
    }

    private static IReadOnlyDictionary<ProductFeature, FeaturePolicyEntry> BuildEmbeddedDefaults()
    {
        var defaults = new Dictionary<ProductFeature, FeaturePolicyEntry>();

        foreach (var feature in Enum.GetValues<ProductFeature>())
        {
            // The Base default depends on the enum's numeric order: everything up to
            // MachineMovement, plus the range from BugReporting to TimeCalibration. Reordering or
            // inserting enum members changes which features Base gets by default.
            var baseEnabled =
                (int)feature <= (int)ProductFeature.MachineMovement
                || ((int)feature >= (int)ProductFeature.BugReporting
                    && (int)feature <= (int)ProductFeature.TimeCalibration);

            defaults[feature] = new FeaturePolicyEntry
            {
                Feature = feature,
                Enabled = true,
                BaseEnabled = baseEnabled,
                ProEnabled = true
            };
        }

        return new ReadOnlyDictionary<ProductFeature, FeaturePolicyEntry>(defaults);
    }
}
