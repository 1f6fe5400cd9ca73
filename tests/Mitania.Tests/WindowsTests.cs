using System.Runtime.CompilerServices;
using System.Text.Json;
using LicenseServer;
using Mitania.Licensing;
using Mitania.Localization;
using SkiaSharp;

namespace Mitania.Tests;

// The catalogues of the Windows and services part: Google Fonts metadata, patch notes. None of them
// touches WPF.
public class WindowsCatalogTests
{
    [Fact]
    public void GoogleFontsMetadataBecomesCatalogRowsWithNormalisedCategories()
    {
        // The metadata endpoint's guard line comes first; "fonts" counts styles, "variants" is
        // the fallback, "axes" marks a variable font.
        const string metadata = """
            )]}'
            {"familyMetadataList": [
              {"family": "Zeta Sans", "category": "SANS_SERIF", "popularity": 3,
               "fonts": {"400": {}, "400i": {}, "700": {}}, "axes": [{"tag": "wght"}],
               "designers": ["Ada", "", 7, "Bo"], "subsets": ["latin", "latin-ext"]},
              {"family": "Alpha Script", "category": "hand-written", "variants": ["regular", "italic"]},
              {"family": "Mono One", "category": "monospace", "popularity": "1", "fonts": {}},
              {"family": "ZETA SANS", "category": "Serif", "popularity": 2},
              {"family": "  ", "category": "Display"},
              {"name": "Named Only", "popularity": 2}
            ]}
            """;

        var rows = GoogleFontsCatalogService.ParseCatalog(metadata);

        // Ranked fonts by popularity, unranked ones last; a family repeated in another case and a
        // blank family are dropped; "name" stands in for "family".
        Assert.Equal(new[] { "Mono One", "Named Only", "Zeta Sans", "Alpha Script" }, rows.Select(row => row.Family));
        var zeta = rows.Single(row => row.Family == "Zeta Sans");
        Assert.Equal("Sans Serif", zeta.CategoryDisplay);
        Assert.Equal(3, zeta.StyleCount);
        Assert.True(zeta.IsVariable);
        Assert.Equal("Ada, Bo", zeta.Designers);
        Assert.Equal("latin, latin-ext", zeta.Subsets);
        Assert.Equal("3 stili · variabile", zeta.DetailsDisplay);

        var alpha = rows.Single(row => row.Family == "Alpha Script");
        Assert.Equal("Hand Written", alpha.CategoryDisplay);
        Assert.Equal(2, alpha.StyleCount);
        Assert.Null(alpha.Popularity);
        Assert.Equal("Monospace", rows[0].CategoryDisplay);
        Assert.Equal(1, rows[0].StyleCount);
        Assert.Equal("Altro", rows.Single(row => row.Family == "Named Only").CategoryDisplay);

        // The other shape of the document: an "items" array.
        Assert.Equal("Roboto", Assert.Single(GoogleFontsCatalogService.ParseCatalog("""{"items":[{"family":"Roboto","category":"sans-serif"}]}""")).Family);
    }

    [Theory]
    [InlineData("{\"familyMetadataList\": [{\"family\": \"Cut")]
    [InlineData("{\"familyMetadataList\": {\"family\": \"Roboto\"}}")]
    [InlineData("<html>Service unavailable</html>")]
    [InlineData("")]
    public void BrokenGoogleFontsMetadataGivesAnEmptyCatalog(string metadata)
        => Assert.Empty(GoogleFontsCatalogService.ParseCatalog(metadata));

    [Fact]
    public void PatchNotesAreDeduplicatedSortedByVersionAndMarkTheInstalledOne()
    {
        var entries = new[]
        {
            new ReleaseHistoryEntry { Version = "1.9.0", PublishedUtc = "2026-01-10T10:00:00Z", Notes = "  nove  " },
            new ReleaseHistoryEntry { Version = "v1.10.0", PublishedUtc = "2026-03-01T10:00:00Z" },
            new ReleaseHistoryEntry { Version = "1.10.0", Notes = "duplicate" },
            new ReleaseHistoryEntry { Version = "  " },
            null!,
            new ReleaseHistoryEntry { Version = "v01.2.x.7" }
        };

        var releases = PatchNotesCatalog.NormalizeEntries(entries, "v1.09.0");

        // 1.10 sorts above 1.9 (numbers, not text); "v01.2.x.7" reads as 1.2.0, and the installed
        // "v1.09.0" as 1.9.0.
        Assert.Equal(new[] { "1.10.0", "1.9.0", "1.2.0" }, releases.Select(entry => entry.Version));
        Assert.Equal(string.Empty, releases[0].Notes);
        Assert.Equal("nove", releases[1].Notes);
        Assert.Equal(new[] { false, true, false }, releases.Select(entry => entry.IsInstalled));
        Assert.Equal("Versione 1.9.0  •  installata", releases[1].DisplayTitle);
        Assert.Equal("Data non disponibile", releases[2].PublishedDisplay);

        // The window's fallback when no history can be read: one installed entry, never blank.
        var fallback = ReleaseHistoryDocument.CreateFallback(" ", "", "Storico non disponibile");
        var only = Assert.Single(fallback.Releases);
        Assert.Equal("sconosciuta", only.Version);
        Assert.True(only.IsInstalled);
        Assert.False(string.IsNullOrWhiteSpace(only.Notes));
        Assert.False(fallback.IsRemoteData);
    }

    [Fact]
    public void PatchNoteContentKeepsOnlyBlocksWithSomethingToShowAndNormalisesTheirStyle()
    {
        var blocks = PatchNotesCatalog.NormalizeContent(new[]
        {
            new ReleaseNoteBlock { Type = "TITLE", Text = " Novità ", Color = "#a0b1c2" },
            new ReleaseNoteBlock { Type = "bullet", Text = "Export", Color = "pink", Alignment = "middle" },
            new ReleaseNoteBlock { Type = "divider" },
            new ReleaseNoteBlock { Type = "text", Text = " " },
            new ReleaseNoteBlock
            {
                Type = "quote",
                ListStyle = "NUMBER",
                ListIndex = -2,
                Runs = new List<ReleaseNoteRun>
                {
                    new() { Text = "New ", FontSize = 200, FontWeight = 0, Foreground = "red" },
                    new() { Text = "" },
                    new() { Text = "export", Baseline = "SUPERSCRIPT", Background = "#12345678" }
                }
            }
        });

        Assert.Equal(new[] { "title", "bullet", "divider", "text" }, blocks.Select(block => block.Type));
        Assert.Equal("Novità", blocks[0].Text);
        Assert.Equal("#A0B1C2", blocks[0].Color);
        // An unknown bullet colour becomes green; an unknown alignment becomes left.
        Assert.Equal("green", blocks[1].Color);
        Assert.Equal("left", blocks[1].Alignment);

        var rebuilt = blocks[3];
        Assert.Equal("New export", rebuilt.Text);
        Assert.Equal("number", rebuilt.ListStyle);
        Assert.Equal(0, rebuilt.ListIndex);
        Assert.Equal(2, rebuilt.Runs!.Count);
        Assert.Equal(14, rebuilt.Runs[0].FontSize);
        Assert.Equal(400, rebuilt.Runs[0].FontWeight);
        Assert.Null(rebuilt.Runs[0].Foreground);
        Assert.Equal("superscript", rebuilt.Runs[1].Baseline);
        Assert.Equal("#12345678", rebuilt.Runs[1].Background);
    }
}

// The legal documents follow the language, which is process-wide, so these tests run with the
// localisation tests.
[Collection("Localization")]
public class WindowsLegalDocumentTests : IDisposable
{
    public void Dispose() => LocalizationService.ApplyCulture(LocalizationService.Italian);

    private static string Shipped(string fileName, [CallerFilePath] string testFile = "")
        => File.ReadAllText(Path.Combine(Path.GetDirectoryName(testFile)!, "..", "..", "Mitania", "src", "Legal", fileName)).Trim();

    [Fact]
    public void LegalDocumentsShowTheShippedItalianTextAlsoInALanguageWithoutItsOwn()
    {
        // What the EULA window, the disclaimer window and the set-up wizard's first page show.
        LocalizationService.ApplyCulture(LocalizationService.Italian);
        Assert.Equal(Shipped("EULA.it.txt"), LegalDocumentCatalog.GetEula());
        Assert.Equal(Shipped("OperationalDisclaimer.it.txt"), LegalDocumentCatalog.GetOperationalDisclaimer());
        Assert.StartsWith("CONTRATTO DI LICENZA", LegalDocumentCatalog.GetEula());

        // English ships no text of its own, so it falls back to the Italian one.
        LocalizationService.ApplyCulture(LocalizationService.English);
        Assert.Equal(Shipped("EULA.it.txt"), LegalDocumentCatalog.GetEula());
        Assert.Equal(Shipped("OperationalDisclaimer.it.txt"), LegalDocumentCatalog.GetOperationalDisclaimer());
    }
}

// Crash and bug reports go to the licence API, whose address comes from MITANIA_LICENSE_API_URL,
// and are kept under the user's local application data, which on Linux follows XDG_DATA_HOME. Both
// are process-wide, so these tests run alone.
[CollectionDefinition("Windows reports", DisableParallelization = true)]
public class WindowsReportsCollection;

[Collection("Windows reports")]
public class WindowsReportTests : IDisposable
{
    private const string ApiUrlVariable = "MITANIA_LICENSE_API_URL";

    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? _apiUrl = Environment.GetEnvironmentVariable(ApiUrlVariable);
    private readonly string _root = Directory.CreateTempSubdirectory("mitania-windows-test-").FullName;
    private readonly LicenseServerStub _server = LicenseServerStub.Start();

    public WindowsReportTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
        Environment.SetEnvironmentVariable(ApiUrlVariable, _server.BaseUrl);
    }

    public void Dispose()
    {
        _server.Dispose();
        Environment.SetEnvironmentVariable(ApiUrlVariable, _apiUrl);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Directory.Delete(_root, true);
    }

    private string CrashFolder => Path.Combine(_root, "Vectorforge", "CrashReports");

    [Fact]
    public async Task CrashIsSavedAndStaysPendingWhileTheServerRefusesIt()
    {
        CrashReportService.TrackAction("Apertura progetto");
        Exception crash;
        try
        {
            throw new InvalidOperationException("boom", new FormatException("inner"));
        }
        catch (Exception exception)
        {
            crash = exception;
        }

        // The handler Install hooks to AppDomain.UnhandledException, raised as the runtime does
        // for a crash off the UI thread (the UI handlers need WPF, which does not run here).
        typeof(CrashReportService)
            .GetMethod("CurrentDomain_UnhandledException", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .Invoke(null, new object[] { AppDomain.CurrentDomain, new UnhandledExceptionEventArgs(crash, true) });

        var saved = Assert.Single(Directory.GetFiles(CrashFolder, "crash_*.json"));
        using (var document = JsonDocument.Parse(File.ReadAllText(saved)))
        {
            var payload = document.RootElement.GetProperty("Payload");
            Assert.Equal("Crash: InvalidOperationException", payload.GetProperty("Title").GetString());
            var context = payload.GetProperty("Context");
            Assert.True(context.GetProperty("IsCrashReport").GetBoolean());
            Assert.Equal("Crash fatale", context.GetProperty("CrashKind").GetString());
            Assert.Equal("System.FormatException", context.GetProperty("InnerExceptionType").GetString());
            Assert.Contains(context.GetProperty("RecentActions").EnumerateArray(), action => action.GetString()!.EndsWith("Apertura progetto"));
        }

        // The next start tries again; still refused, the report waits on disk. A file that is not
        // a report is put aside in "bad" so it is not retried.
        File.WriteAllText(Path.Combine(CrashFolder, "crash_00000000_000000_broken.json"), "{ not json");
        var manager = new LicenseManager();
        await CrashReportService.ProcessPendingReportsAsync(manager);

        Assert.Equal(new[] { saved }, Directory.GetFiles(CrashFolder, "*.json"));
        Assert.Empty(Directory.GetFiles(Path.Combine(CrashFolder, "sent")));
        Assert.True(File.Exists(Path.Combine(CrashFolder, "bad", "crash_00000000_000000_broken.json")));
        Assert.NotEqual(string.Empty, manager.LastBugReportError);
    }

    [Fact]
    public async Task BugReportWithAScreenshotIsSentThroughTheLicenceApiAndRefusedByTheStandIn()
    {
        // A wide screenshot with a transparent half, as a PNG.
        var screenshot = Path.Combine(_root, "schermata.png");
        using (var bitmap = new SKBitmap(new SKImageInfo(3840, 960, SKColorType.Rgba8888, SKAlphaType.Unpremul)))
        {
            bitmap.Erase(SKColors.Transparent);
            using (var canvas = new SKCanvas(bitmap))
                canvas.DrawRect(0, 0, 1920, 960, new SKPaint { Color = SKColors.Navy });
            using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(screenshot, png.ToArray());
        }

        var attachment = BugReportImageCompressor.Compress(screenshot);

        Assert.Equal(screenshot, attachment.SourcePath);
        Assert.Equal("schermata.jpg", attachment.Payload.FileName);
        Assert.Equal("image/jpeg", attachment.Payload.ContentType);
        using (var sent = SKBitmap.Decode(Convert.FromBase64String(attachment.Payload.DataBase64)))
        {
            // The longer side is brought to 1920; the transparent half is white in the JPEG.
            Assert.Equal((1920, 480), (sent.Width, sent.Height));
            var right = sent.GetPixel(1800, 240);
            Assert.True(right.Red > 240 && right.Green > 240 && right.Blue > 240);
        }

        // As BugReportWindow sends it: the stand-in refuses, and the window shows the server's
        // reason.
        var manager = new LicenseManager();
        await manager.LoadLocalLicenseAsync();
        var ok = await manager.ReportBugAsync(new BugReportPayload
        {
            Area = "Area di lavoro",
            Severity = "Media",
            Title = "Schermata",
            Steps = "Apro il progetto",
            IncludeTechnicalData = true,
            Context = new BugReportContext { CurrentTool = "Selezione" },
            Attachments = new[] { attachment.Payload }
        });

        Assert.False(ok);
        Assert.NotEqual(string.Empty, manager.LastBugReportError);
    }
}
