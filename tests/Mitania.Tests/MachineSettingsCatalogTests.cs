using Mitania.MachineSettings;

namespace Mitania.Tests;

// The catalogue side of the GRBL settings dialog: which definition a reported id gets, and the
// rules its editor relies on to decide what changed.
public class MachineSettingsCatalogTests
{
    [Fact]
    public void CatalogGivesKnownIdsTheirEditorAndRangeAndUnknownIdsNothing()
    {
        var stepsX = GrblParameterCatalog.Find(100)!;
        Assert.Equal(GrblParameterEditorKind.Numeric, stepsX.EditorKind);
        Assert.Equal("$100", stepsX.Code);
        Assert.Equal(3, stepsX.Decimals);
        Assert.Equal(0.1, stepsX.NudgeStep);

        var laserMode = GrblParameterCatalog.Find(32)!;
        Assert.Equal(GrblParameterEditorKind.Toggle, laserMode.EditorKind);
        Assert.Equal((0d, 1d), (laserMode.Minimum, laserMode.Maximum));

        var homingDirection = GrblParameterCatalog.Find(23)!;
        Assert.Equal(GrblParameterEditorKind.BitMask, homingDirection.EditorKind);
        Assert.Equal(GrblParameterRisk.Critical, homingDirection.Risk);
        Assert.Equal((0d, 7d), (homingDirection.Minimum, homingDirection.Maximum));

        // $31 has no nudge step of its own and falls back to its step.
        Assert.Equal(1d, GrblParameterCatalog.Find(31)!.NudgeStep);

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
    public void EditedValueIsQuantizedToTheSettingResolutionAndComparedWithinHalfAStep()
    {
        var acceleration = GrblParameterCatalog.Find(120)!;
        // Floating noise from arithmetic is dropped, not carried into the sent value.
        Assert.Equal(0.3, acceleration.Quantize(0.1 + 0.2));
        Assert.Equal(500.001, acceleration.Quantize(500.0006));
        Assert.True(acceleration.IsEquivalent(500, 500.0004));
        Assert.False(acceleration.IsEquivalent(500, 500.001));

        var laserMode = GrblParameterCatalog.Find(32)!;
        Assert.Equal(1d, laserMode.Quantize(0.6));
        Assert.Equal(0d, laserMode.Quantize(0.4));

        // Quantizing does not clamp: the range is checked where a value is committed.
        Assert.Equal(9d, GrblParameterCatalog.Find(23)!.Quantize(9.2));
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
