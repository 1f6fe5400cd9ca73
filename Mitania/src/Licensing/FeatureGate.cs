namespace Mitania.Licensing;

public static class FeatureGate
{
    /// <summary>
    /// Modalità temporanea direttor → tester.
    /// Non modifica licenza, policy remota o prodotto pubblicato.
    /// </summary>
    public static bool TesterUsesNativeEdition => _testerUsesNativeEdition;

    /// <summary>
    /// Changes only what Beta and Dev testers see through ResolveActiveEdition. ResolveEdition
    /// ignores it.
    /// </summary>
    public static void SetTesterUsesNativeEdition(bool useNativeEdition)
    {
        _testerUsesNativeEdition = useNativeEdition;
    }

    /// <summary>
    /// Stato reale dell'account. Serve a decidere se mostrare il selettore tester:
    /// Beta e Dev possono simulare Base; Pro e Trial restano sempre Pro.
    /// </summary>
    public static ProductEdition ResolveEdition(LicenseInfo? license)
    {
        // The developer bypass wins over any licence, including a missing or expired one.
        if (LicensingConfiguration.IsDeveloperBypassEnabled())
        {
            return ProductEdition.Dev;
        }

        // A null or unusable licence falls to Base, not to a blocked state. Whether the
        // application may run at all is decided separately by CanUseApplication.
        if (license?.IsUsableOffline(DateTimeOffset.UtcNow) != true)
        {
            return ProductEdition.Base;
        }

        return license.Type switch
        {
            LicenseType.Base => ProductEdition.Base,
            LicenseType.Trial => ProductEdition.Trial,
            LicenseType.Beta => ProductEdition.Beta,
            LicenseType.Full => ProductEdition.Pro,
            LicenseType.DevBeta => ProductEdition.Dev,
            _ => ProductEdition.Base
        };
    }

    public static bool CanSelectTesterEdition(LicenseInfo? license)
    {
        var edition = ResolveEdition(license);
        return edition == ProductEdition.Beta || edition == ProductEdition.Dev;
    }

    public static bool CanUseApplication(LicenseInfo? license)
    {
        if (LicensingConfiguration.IsDeveloperBypassEnabled())
        {
            return true;
        }

        // Types outside the five listed here cannot open the application, even when
        // IsUsableOffline is true.
        return license?.IsUsableOffline(DateTimeOffset.UtcNow) == true
               && license.Type is LicenseType.Base or LicenseType.Trial or LicenseType.Beta or LicenseType.Full or LicenseType.DevBeta;
    }

    public static ProductEdition ResolveActiveEdition(LicenseInfo? license)
    {
        var edition = ResolveEdition(license);
        // Only Beta and Dev can be shown as Base. Trial and Pro always keep their real edition
        // here.
        if (edition == ProductEdition.Beta || edition == ProductEdition.Dev)
        {
            // Il tester Beta/Dev deve vedere esattamente ciò che vedrebbe il direttore
            // in Base: niente PRO/GRATUITA e niente controlli ProOnly attivi.
            return _testerUsesNativeEdition ? edition : ProductEdition.Base;
        }

        return edition;
    }

    public static bool IsBaseEdition(LicenseInfo? license)
    {
        return ResolveActiveEdition(license) == ProductEdition.Base;
    }

    /// <summary>
    /// Usato per marchiare bottoni e funzioni dell'interfaccia PRO.
    /// Il tester Beta ha Pro, mentre un account Base/Trial in errore resta Base.
    /// </summary>
    public static bool HasProInterface(LicenseInfo? license)
    {
        // Every edition except Base counts as Pro interface, including Trial and a Beta or Dev
        // tester in native mode.
        return ResolveActiveEdition(license) != ProductEdition.Base;
    }

    public static bool CanUsePremiumFeature(LicenseInfo? license)
    {
        return HasProInterface(license);
    }

    public static bool IsPublicBetaLicense(LicenseInfo? license)
    {
        return ResolveEdition(license) == ProductEdition.Beta;
    }

    /// <summary>
    /// Funzione concreta della seconda fase: la natura prova/Base/Beta/Full
    /// governa gli attuali pulsanti e la configurazione remota governa le capacità Base/Pro.
    /// </summary>
    public static bool CanUseFeature(LicenseInfo? license, ProductFeature feature)
    {
        // The edition used here is the active one, so a tester viewing as Base gets Base
        // permissions from the policy.
        return FeaturePolicyRuntime.CanUseFeature(ResolveActiveEdition(license), feature);
    }

    [Obsolete("Usa l'overload con ProductFeature.")]
    public static bool CanUseFeature(LicenseInfo? license, BetaFeature feature)
    {
        // The cast relies on BetaFeature values matching ProductFeature values one to one.
        return CanUseFeature(license, (ProductFeature)feature);
    }

    public static string GetFeatureDisplayName(ProductFeature feature)
    {
        return feature switch
        {
            ProductFeature.ExportProject => "esportazione SVG/PNG",
            ProductFeature.ExportGCode => "esportazione G-code",
            ProductFeature.SaveProject => "salvataggio progetto",
            ProductFeature.ProjectImport => "importazione file",
            ProductFeature.LaserOutput => "invio al laser",
            ProductFeature.MachineMovement => "movimento macchina",
            ProductFeature.Nesting => "nesting automatico",
            ProductFeature.ProductionFill => "produzione in serie",
            ProductFeature.CameraCalibration => "fotocamera laser",
            ProductFeature.CameraVision => "visione camera",
            ProductFeature.AdvancedGenerators => "generatori",
            ProductFeature.GeneratorBoxes => "generatore di scatole",
            ProductFeature.GeneratorMaze => "generatore di labirinti",
            ProductFeature.GeneratorChristmasHouse => "generatore casetta natalizia",
            ProductFeature.GeneratorPyramid => "generatore piramide",
            ProductFeature.GeneratorPuzzle => "generatore puzzle",
            ProductFeature.GeneratorTemplates => "generatore dime e template",
            ProductFeature.GeneratorTags => "generatore targhette e portachiavi",
            ProductFeature.GeneratorFrames => "generatore cornici e decorazioni",
            ProductFeature.GeneratorClocks => "generatore orologi",
            ProductFeature.GeneratorGears => "generatore ingranaggi",
            ProductFeature.GeneratorComicClouds => "generatore nuvolette fumetto",
            ProductFeature.GeneratorJoints => "gestore giunti e incastri",
            ProductFeature.GeneratorSlots => "gestore asole e slot",
            ProductFeature.PhotoStudio => "Studio Foto",
            ProductFeature.ImageMasking => "maschere immagine",
            ProductFeature.Remote => "Mitania Remote",
            ProductFeature.ConstructionCad => "geometria di costruzione e quote avanzate",
            ProductFeature.AdvancedCam => "strumenti CAM avanzati",
            ProductFeature.FourWaySymmetry => "simmetria a 4",
            ProductFeature.MaterialThicknessAdapter => "adattamento spessore materiale",
            ProductFeature.Assembly3D => "montaggio 3D",
            ProductFeature.VirtualSheets => "fogli virtuali",
            ProductFeature.LocalProjectShare => "condivisione locale progetto",
            ProductFeature.ImageTracing => "Studio tracciamento vettoriale",
            ProductFeature.DirectImage => "Immagine diretta",
            ProductFeature.MultiLaser => "Multi-Laser",
            ProductFeature.BugReporting => "segnalazione bug",
            ProductFeature.JobSimulation => "simulazione lavoro",
            ProductFeature.JobRecovery => "recupero lavoro interrotto",
            ProductFeature.PrintWorkspace => "stampa progetto",
            ProductFeature.ExternalGCode => "apertura G-code esterno",
            ProductFeature.MaterialLibrary => "libreria materiali",
            ProductFeature.GoogleFonts => "Google Fonts",
            ProductFeature.GrblConsole => "console GRBL e macro",
            ProductFeature.MachineProfiles => "profili macchina",
            ProductFeature.WifiConnection => "collegamento Wi-Fi",
            ProductFeature.LaserTests => "test laser",
            ProductFeature.TimeCalibration => "calibrazione tempo",
            _ => "strumento"
        };
    }

    [Obsolete("Usa GetFeatureDisplayName(ProductFeature).")]
    public static string GetBetaFeatureDisplayName(BetaFeature feature)
    {
        return GetFeatureDisplayName((ProductFeature)feature);
    }

    // Modalità per i tester Beta/Dev: true = vedono la propria edizione reale,
    // false = vedono il prodotto come Base.
    private static volatile bool _testerUsesNativeEdition = true;
}
