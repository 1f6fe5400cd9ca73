using System.Diagnostics;
using System.Globalization;
using System.Text;
using Mitania.MachineSettings;

namespace Mitania.Tests;

// The settings job against the simulated board over the program's own TCP connection: read $$ into
// the catalogue's parameters, send the changed $n=value lines, read them back. The dialog that
// joins these steps in the program is not in the tree, so the test joins them as it would.
public class MachineSettingsControllerTests
{
    // Sends one line and collects the reply until the parser sees its ok, error: or ALARM: line.
    private static string Exchange(IGrblConnection connection, string line)
    {
        connection.Write(line + "\n");
        var reply = new StringBuilder();
        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < 5000)
        {
            reply.Append(connection.ReadExisting());
            if (GrblSettingsParser.ContainsTerminalResponse(reply.ToString(), out _))
            {
                return reply.ToString();
            }

            Thread.Sleep(5);
        }

        throw new TimeoutException("No reply to " + line + ": " + reply);
    }

    [Fact]
    public async Task ChangedSettingsAreWrittenToTheControllerAndReadBack()
    {
        using var grbl = new SimulatedGrbl();
        using var connection = GrblConnectionFactory.Create(grbl.Connection);
        await connection.OpenAsync(CancellationToken.None);
        var watch = Stopwatch.StartNew();
        while (!GrblSettingsParser.Normalize(connection.ReadExisting()).Contains("Grbl") && watch.ElapsedMilliseconds < 5000)
        {
            Thread.Sleep(5);
        }

        var snapshot = GrblSettingsParser.ParseSettings(Exchange(connection, "$$"));
        Assert.Equal(34, snapshot.Count);
        Assert.All(snapshot.Keys, id => Assert.NotNull(GrblParameterCatalog.Find(id)));

        var edited = new Dictionary<int, double>(snapshot) { [32] = 1, [110] = 6000.0002, [120] = 350.5, [11] = 0.0104 };
        var lines = new List<string>();
        var previousCulture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("it-IT");
        try
        {
            foreach (var (id, original) in snapshot.OrderBy(pair => pair.Key))
            {
                var definition = GrblParameterCatalog.Find(id)!;
                var value = definition.Quantize(edited[id]);
                if (!definition.IsEquivalent(original, value))
                {
                    lines.Add("$" + id + "=" + GrblSettingsParser.FormatValue(id, value));
                }
            }
        }
        finally
        {
            CultureInfo.CurrentCulture = previousCulture;
        }

        // Only what changed beyond half a step, with the controller's decimal point under a comma
        // culture and no trailing zeros.
        Assert.Equal(new[] { "$32=1", "$110=6000", "$120=350.5" }, lines);
        foreach (var line in lines)
        {
            GrblSettingsParser.ContainsTerminalResponse(Exchange(connection, line), out var terminal);
            Assert.False(GrblSettingsParser.IsErrorTerminal(terminal), line + " -> " + terminal);
        }

        // A line the board refuses ends in an error the parser recognises, and changes nothing.
        GrblSettingsParser.ContainsTerminalResponse(Exchange(connection, "$130=-5"), out var refused);
        Assert.True(GrblSettingsParser.IsErrorTerminal(refused));

        var readBack = GrblSettingsParser.ParseSettings(Exchange(connection, "$$"));
        Assert.Equal(1d, readBack[32]);
        Assert.Equal(6000d, readBack[110]);
        Assert.Equal(350.5, readBack[120]);
        Assert.Equal(snapshot[130], readBack[130]);
        Assert.Equal(snapshot.Count, readBack.Count);
    }
}
