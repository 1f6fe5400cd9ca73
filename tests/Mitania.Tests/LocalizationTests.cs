/*
 * Switches the process language through LocalizationService and checks lookups through Loc. K
 * looks up by key, T by Italian source text with template matching for embedded numbers, and F by
 * key with a formatted Italian default. Each test points XDG_DATA_HOME at a fresh temporary
 * directory so a saved choice lands there, and Dispose restores Italian and the previous variable,
 * then removes the directory. One test reads the resource sets directly to check translation
 * coverage.
 */
using System.Collections;
using System.Globalization;
using System.Resources;
using Mitania.Localization;

namespace Mitania.Tests;

// The language is process-wide state (it also sets the default UI culture of new threads), so these
// tests run alone.
[CollectionDefinition("Localization", DisableParallelization = true)]
public class LocalizationCollection;

[Collection("Localization")]
public class LocalizationTests : IDisposable
{
    /// <summary>
    /// Captured before the constructor overwrites it. If the variable was unset this is null, and
    /// setting null in Dispose removes the variable again.
    /// </summary>
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _root = Directory.CreateTempSubdirectory("mitania-localization-test-").FullName;

    public LocalizationTests()
    {
        // The preference store falls back to a file under LocalApplicationData, which on Linux
        // follows XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
    }

    public void Dispose()
    {
        LocalizationService.ApplyCulture(LocalizationService.Italian);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Directory.Delete(_root, true);
    }

    [Fact]
    public void EnglishTranslatesKeysSourcesAndTemplates()
    {
        LocalizationService.ApplyCulture("en");

        Assert.Equal("Circle", Loc.K("Item.Circle"));
        Assert.Equal("Circle", Loc.T("Cerchio"));
        // A source text with a value in it goes through the template rules.
        Assert.Equal("12 days remaining", Loc.T("12 giorni rimasti"));
        Assert.Equal("5 days remaining", Loc.F("License.DaysRemaining", $"{5} giorni rimasti"));
        Assert.Equal("Machine ready", Loc.K("Machine.Ready"));
    }

    [Theory]
    [InlineData("en")]
    [InlineData("de")]
    [InlineData("fr")]
    [InlineData("es")]
    public void EachTranslationHoldsEveryItalianKey(string code)
    {
        // Read as the program reads them: the Italian set is the neutral one in the main assembly, each
        // translation its culture's satellite, without falling back to the parents.
        var resources = new ResourceManager("Vectorforge.Localization.Strings", typeof(LocalizationService).Assembly);
        static HashSet<string> Keys(ResourceSet? set) => set!.Cast<DictionaryEntry>().Select(entry => (string)entry.Key).ToHashSet();

        // The invariant culture selects the neutral Italian set, and tryParents false stops a key
        // absent from a satellite from being filled in from Italian.
        var italian = Keys(resources.GetResourceSet(CultureInfo.InvariantCulture, true, false));
        var translated = Keys(resources.GetResourceSet(CultureInfo.GetCultureInfo(code), true, false));

        // Extra keys in a translation are allowed, and only Italian keys it lacks make the test
        // fail.
        Assert.Empty(italian.Except(translated));
    }

    [Fact]
    public void ItalianShowsTheSourceTexts()
    {
        LocalizationService.ApplyCulture("it");

        Assert.Equal("Cerchio", Loc.K("Item.Circle"));
        Assert.Equal("Cerchio", Loc.T("Cerchio"));
        Assert.Equal("5 giorni rimasti", Loc.F("License.DaysRemaining", $"{5} giorni rimasti"));
        Assert.Equal("Inserisci una larghezza ponticello valida tra 0,1 e 50 mm.", Loc.K("CAM.Tabs.InvalidWidth"));
        // When the key exists, its Italian resource text is returned and the English fallback
        // argument is not used.
        Assert.Equal("Modello generato: {0} × {1} elementi su {2} × {3} mm.", Loc.T("Dynamic.139", "Template generated: {0} × {1} elements over {2} × {3} mm."));
    }

    [Theory]
    [InlineData("xx")]
    [InlineData("")]
    [InlineData(null)]
    public void UnknownLanguageFallsBackToItalian(string? code)
    {
        // Switching to English first makes the fall back to Italian observable, since Italian is
        // not already current.
        LocalizationService.ApplyCulture("en");
        LocalizationService.ApplyCulture(code);

        Assert.Equal(LocalizationService.Italian, LocalizationService.CurrentLanguageCode);
        Assert.Equal("Cerchio", Loc.K("Item.Circle"));
        Assert.Equal("Cerchio", Loc.T("Cerchio"));
    }

    [Fact]
    public void MissingKeyComesBackAsItself()
    {
        LocalizationService.ApplyCulture("de");

        Assert.Equal("Nonexistent.Key", Loc.K("Nonexistent.Key"));
        Assert.Equal("Testo senza chiave", Loc.T("Testo senza chiave"));
        Assert.Equal("Shown instead", Loc.T("Nonexistent.Key", "Shown instead"));
    }

    [Fact]
    public void SavedChoiceIsLoadedAtStartAndTheCommandLineWins()
    {
        // The display name Français is stored as the code fr in language.txt under the redirected
        // data home.
        LocalizationService.SaveAndApply("Français");

        Assert.Equal("fr", File.ReadAllText(Path.Combine(_root, "Vectorforge", "language.txt")));
        LocalizationService.ApplyCulture("it");
        // With no arguments, the saved choice is applied over the Italian set just before.
        LocalizationService.Initialize([]);
        Assert.Equal("fr", LocalizationService.CurrentLanguageCode);
        Assert.Equal("Cercle", Loc.K("Item.Circle"));

        // The empty --lang= does not prevent /lang=es-ES from applying. The region is dropped to
        // es, and the command line overrides the saved fr.
        LocalizationService.Initialize(["--lang=", "/lang=es-ES"]);
        Assert.Equal("es", LocalizationService.CurrentLanguageCode);
        Assert.Equal("Círculo", Loc.K("Item.Circle"));
    }
}
