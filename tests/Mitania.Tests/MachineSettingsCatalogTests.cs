using Mitania.MachineSettings;

namespace Mitania.Tests;

// The catalogue side of the GRBL settings dialog: which definition a reported id gets, and its help.
public class MachineSettingsCatalogTests
{
    [Fact]
    public void CatalogGivesEachSettingItsResolutionAndPlacesEveryCategory()
    {
        var stepsX = GrblParameterCatalog.Find(100)!;
        Assert.Equal("$100", stepsX.Code);
        Assert.Equal((0.001, 0.1, 3), (stepsX.Step, stepsX.NudgeStep, stepsX.Decimals));
        // $31 has no nudge step of its own and falls back to its step.
        Assert.Equal(1d, GrblParameterCatalog.Find(31)!.NudgeStep);
        // A mask is bounded as a whole value.
        Assert.Equal((0d, 7d), (GrblParameterCatalog.Find(23)!.Minimum, GrblParameterCatalog.Find(23)!.Maximum));

        Assert.Null(GrblParameterCatalog.Find(300));
        // Every category used is in the display order, so no entry is left out of the dialog.
        Assert.All(GrblParameterCatalog.All, item => Assert.Contains(item.Category, GrblParameterCatalog.CategoryOrder));
    }

    [Theory]
    // A whole value: integer step, range 0 to 1000.
    [InlineData(2d, 0d, 1000d, 1d, 0)]
    // A fraction: step 0.001 and three decimals.
    [InlineData(0.2d, 0d, 1000d, 0.001d, 3)]
    // A large value: the ceiling is five widths.
    [InlineData(400d, 0d, 2000d, 1d, 0)]
    // A negative value: the floor is five widths below zero.
    [InlineData(-3d, -15d, 1000d, 1d, 0)]
    public void UnknownSettingGetsRangeAndResolutionFromItsValue(
        double value, double minimum, double maximum, double step, int decimals)
    {
        var definition = GrblParameterCatalog.CreateUnknown(300, value);

        Assert.Equal((minimum, maximum, step, decimals), (definition.Minimum, definition.Maximum, definition.Step, definition.Decimals));
        Assert.InRange(value, definition.Minimum, definition.Maximum);
        Assert.Equal(GrblParameterRisk.Critical, definition.Risk);
        Assert.Equal(GrblParameterCatalog.CategoryOther, definition.Category);
    }

    [Fact]
    public void HelpForAnAxisSettingNamesTheAxisAndUnknownSettingsGetTheCautiousText()
    {
        var stepsY = GrblParameterHelpCatalog.Get(GrblParameterCatalog.Find(101)!);
        var stepsZ = GrblParameterHelpCatalog.Get(GrblParameterCatalog.Find(102)!);
        Assert.NotEqual(stepsY.Purpose, stepsZ.Purpose);
        Assert.Contains("Y", stepsY.Purpose);

        var unknown = GrblParameterHelpCatalog.Get(GrblParameterCatalog.CreateUnknown(300, 1));
        Assert.Contains("$300", unknown.Purpose);
        Assert.False(string.IsNullOrWhiteSpace(unknown.SafeProcedure));

        Assert.Throws<ArgumentNullException>(() => GrblParameterHelpCatalog.Get(null!));
    }
}
