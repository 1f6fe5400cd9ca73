using Mitania.MachineSettings;

namespace Mitania.Tests;

// Reading a controller's replies into settings, and the values written back.
public class MachineSettingsParserTests
{
    // A GRBL 1.1 $$ reply as a controller sends it (CRLF), with a grblHAL extension, a message,
    // malformed lines, a repeated id and the closing ok.
    private const string DollarListing =
        "$0=10\r\n$1=25\r\n$2=0\r\n$3=2\r\n$4=0\r\n$5=0\r\n$6=1e999\r\n$10=1\r\n$11=0,010\r\n$12=0.002\r\n"
        + "$13=0\r\n$20=0\r\n$21=0\r\n$22=1\r\n$23=3\r\n$24=25.000\r\n$25=500.000\r\n$26=250\r\n"
        + "$27=1.000 (pull-off, mm)\r\n$30=1000\r\n$31=0\r\n$32=1\r\n$100=80.000\r\n$101=80.000\r\n"
        + "$102=250.000\r\n$110=6000.000\r\n$111=6000.000\r\n$112=500.000\r\n$120=500.000\r\n"
        + "$121=500.000\r\n$122=10.000\r\n$130=400.000\r\n$131=400.000\r\n$132=200.000\r\n"
        + "$300=2.5\r\n$341=-3\r\n[MSG:'$H'|'$X' to unlock]\r\n$=5\r\n$abc=1\r\n$12=\r\n$40=on\r\n"
        + "$1=255\r\nok\r\n";

    private static GrblParameterDefinition DefinitionFor(int id, double value)
        => GrblParameterCatalog.Find(id) ?? GrblParameterCatalog.CreateUnknown(id, value);

    [Fact]
    public void DollarListingParsesIntoCatalogParametersWithKindsAndValues()
    {
        var values = GrblSettingsParser.ParseSettings(DollarListing);

        // The malformed lines, the message, ok and the infinite $6 are skipped.
        Assert.Equal(35, values.Count);
        Assert.False(values.ContainsKey(6));
        Assert.False(values.ContainsKey(40));
        // The last of a repeated id wins; a comma decimal and a trailing comment are read.
        Assert.Equal(255d, values[1]);
        Assert.Equal(0.01, values[11]);
        Assert.Equal(0.002, values[12]);
        Assert.Equal(1d, values[27]);

        var parameters = values.ToDictionary(pair => pair.Key, pair => DefinitionFor(pair.Key, pair.Value));
        Assert.Equal(GrblParameterEditorKind.Toggle, parameters[32].EditorKind);
        Assert.Equal(GrblParameterEditorKind.BitMask, parameters[23].EditorKind);
        Assert.Equal(GrblParameterEditorKind.Numeric, parameters[110].EditorKind);
        Assert.Equal(GrblParameterCatalog.CategoryMotion, parameters[110].Category);
        Assert.Equal(6000d, values[110]);

        // Ids the catalogue lacks become cautious "other" parameters whose range holds the value.
        Assert.Equal(GrblParameterCatalog.CategoryOther, parameters[300].Category);
        Assert.Equal(GrblParameterRisk.Critical, parameters[300].Risk);
        Assert.InRange(values[341], parameters[341].Minimum, parameters[341].Maximum);

        Assert.Empty(GrblSettingsParser.ParseSettings(null));
    }

    [Theory]
    // Catalogue decimals, trailing zeros dropped.
    [InlineData(100, 80.0, "80")]
    [InlineData(100, 80.12345, "80.123")]
    // A mask is always whole.
    [InlineData(23, 3.0, "3")]
    // Unknown ids: whole numbers (within floating noise) print whole, others with three decimals.
    [InlineData(300, 2.0000000001, "2")]
    [InlineData(300, 1.23456, "1.235")]
    [InlineData(300, -0.5, "-0.5")]
    public void FormatValueUsesTheCatalogueResolutionOrInfersOne(int id, double value, string expected)
        => Assert.Equal(expected, GrblSettingsParser.FormatValue(id, value));

    [Theory]
    [InlineData("$0=10\r\n$1=25\r\nok\r\n", true, "ok", false)]
    // The most recent terminal line decides.
    [InlineData("ok\nerror:9\n", true, "error:9", true)]
    [InlineData("$32=1\r\nALARM:1", true, "ALARM:1", true)]
    // Text that merely contains ok is not a reply.
    [InlineData("[MSG:ok]\n$0=10\nlookup", false, "", false)]
    [InlineData(null, false, "", false)]
    public void TerminalResponseIsTheLastOkErrorOrAlarmLine(string? reply, bool found, string line, bool isError)
    {
        Assert.Equal(found, GrblSettingsParser.ContainsTerminalResponse(reply, out var terminalLine));
        Assert.Equal(line, terminalLine);
        Assert.Equal(isError, GrblSettingsParser.IsErrorTerminal(terminalLine));
    }

    [Fact]
    public void FirmwareIsRecognisedFromTheBannerAndBuildInfo()
    {
        var grbl = GrblSettingsParser.ParseFirmware("[VER:1.1h.20190825:]\r\n[OPT:V,15,128]\r\nok");
        Assert.Equal("1.1h.20190825:", grbl.Version);
        Assert.Equal("GRBL · 1.1h.20190825:", grbl.Summary);
        Assert.False(grbl.LooksLikeGrblHal);

        var hal = GrblSettingsParser.ParseFirmware("GrblHAL 1.1f ['$' or '$HELP' for help]");
        Assert.True(hal.LooksLikeGrblHal);
        Assert.Equal("GrblHAL 1.1f ['$' or '$HELP' for help]", hal.Summary);

        var fluid = GrblSettingsParser.ParseFirmware("FluidNC v3.7.8 (wifi) '$' for help");
        Assert.True(fluid.LooksLikeEsp32);
        Assert.False(fluid.LooksLikeGrblHal);

        var longBanner = GrblSettingsParser.ParseFirmware("Grbl " + new string('x', 120));
        Assert.Equal(90, longBanner.Summary.Length);
        Assert.EndsWith("…", longBanner.Summary);

        Assert.Equal("GRBL rilevato", GrblSettingsParser.ParseFirmware(null).Summary);
    }
}
