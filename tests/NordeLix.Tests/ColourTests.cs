using NordeLix;

namespace NordeLix.Tests;

public class ColourTests
{
    private static readonly int[] Lambda = Enumerable.Range(0, 31).Select(i => 400 + 10 * i).ToArray();

    private static float[] Flat(float value) => Enumerable.Repeat(value, 31).ToArray();

    private static void Close(double[] expected, double[] actual, double tolerance)
    {
        Assert.Equal(expected.Length, actual.Length);
        for (int i = 0; i < expected.Length; i++)
        {
            Assert.InRange(actual[i], expected[i] - tolerance, expected[i] + tolerance);
        }
    }

    [Fact]
    public void PerfectWhiteGivesTheReferenceWhite()
    {
        var white = new SpectralData(Lambda, Flat(1.0f));
        var color = white.ToColorData(ReferenceWhite.D50_2);

        // the published white points of D50 and D65 for the 2° observer
        Close(new[] { 0.9642, 1.0, 0.8251 }, color.Value, 2e-3);
        Close(new[] { 0.9505, 1.0, 1.0888 }, white.ToColorData(ReferenceWhite.D65_2).Value, 2e-3);
        Close(new[] { 100.0, 0, 0 }, color.ConvertTo(ColorType.CIELAB).Value, 1e-4);
    }

    [Fact]
    public void ConversionsRoundTripThroughXyz()
    {
        var xyz = new[] { 0.31, 0.22, 0.45 };
        var white = ReferenceWhite.D50_2.GetXYZ();
        var lab = ColorUtils.XyzToLab(xyz, white);

        Close(xyz, ColorUtils.LabToXyz(lab, white), 1e-9);
        Close(xyz, ColorUtils.LabToXyz(ColorUtils.LchToLab(ColorUtils.LabToLch(lab)), white), 1e-9);
        Close(xyz, ColorUtils.LuvToXyz(ColorUtils.XyzToLuv(xyz, white), white), 1e-9);
        Close(xyz, ColorUtils.SRgbToXyz(ColorUtils.XyzToSRgb(xyz, white), white), 5e-3);

        var data = new ColorData(xyz, ReferenceWhite.D50_2);
        Close(lab, data.ConvertTo(ColorType.CIELAB).Value, 1e-12);
        Close(ColorUtils.LabToLch(lab), data.ConvertTo(ColorType.CIELCH).Value, 1e-12);
        Close(xyz, data.ConvertTo(ColorType.CIEXYZ).Value, 0);
        Assert.Equal("#FFFFFF", new ColorData(white, ReferenceWhite.D50_2).HexRgbValue());
    }

    private static ColorData FromLab(params double[] lab) => new(ColorUtils.LabToXyz(lab, ReferenceWhite.D50_2), ReferenceWhite.D50_2);

    [Theory]
    // published CIEDE2000 test pairs (Sharma, Wu and Dalal)
    [InlineData(50.0, 2.6772, -79.7751, 50.0, 0.0, -82.7485, 2.0425)]
    [InlineData(50.0, 0.0, 0.0, 50.0, -1.0, 2.0, 2.3669)]
    [InlineData(50.0, 2.5, 0.0, 73.0, 25.0, -18.0, 27.1492)]
    [InlineData(60.2574, -34.0099, 36.2677, 60.4626, -34.1751, 39.4387, 1.2644)]
    public void Ciede2000MatchesPublishedPairs(double l1, double a1, double b1, double l2, double a2, double b2, double expected)
    {
        Assert.Equal(expected, FromLab(l1, a1, b1).CompareTo(FromLab(l2, a2, b2)), 3);
    }

    [Theory]
    // (50, 20, 10) against (52, 18, 14), worked by hand from each formula
    [InlineData(ColorDifferenceType.CIE76, 4.8990)]
    [InlineData(ColorDifferenceType.CIE94G, 3.8928)]
    [InlineData(ColorDifferenceType.CIE94T, 3.5401)]
    [InlineData(ColorDifferenceType.CMC1_1, 4.9862)]
    [InlineData(ColorDifferenceType.CMC2_1, 4.7254)]
    public void OtherDifferences(ColorDifferenceType type, double expected)
    {
        Assert.Equal(expected, FromLab(50, 20, 10).CompareTo(FromLab(52, 18, 14), type), 3);
    }

    [Fact]
    public void DifferentReferencesDoNotCompare()
    {
        Assert.True(double.IsNaN(new ColorData(new[] { 0.5, 0.5, 0.5 }, ReferenceWhite.D50_2)
            .CompareTo(new ColorData(new[] { 0.5, 0.5, 0.5 }, ReferenceWhite.D65_10))));
    }

    [Fact]
    public void InterpolateHitsTheKnots()
    {
        var values = Lambda.Select(l => (float)(0.5 + 0.4 * Math.Sin(l / 40.0))).ToArray();
        var spectrum = new SpectralData(Lambda, values);

        for (int i = 0; i < Lambda.Length; i++)
        {
            Assert.Equal(values[i], spectrum.Interpolate(Lambda[i]), 4);
        }
        var between = spectrum.Interpolate(505);
        Assert.InRange(between, Math.Min(values[10], values[11]) - 0.01, Math.Max(values[10], values[11]) + 0.01);
        Assert.True(float.IsNaN(new SpectralData(new[] { 400 }, new[] { 1f }).Interpolate(400)));
    }

    [Fact]
    public void DensityOfKnownSpectra()
    {
        Close(new[] { 1.0, 1.0, 1.0, 1.0 }, new DensityData(Lambda, Flat(0.1f)).Value, 1e-3);

        // a cyan ink absorbs red light: high cyan density, the others near zero
        var cyan = Lambda.Select(l => l >= 600 ? 0.01f : 0.9f).ToArray();
        var density = new DensityData(Lambda, cyan, ScanMode.M1, DensityStatus.T);
        Assert.InRange(density.Value[DensityData.DensityChannelC], 1.9, 2.0);
        Assert.InRange(density.Value[DensityData.DensityChannelY], 0.0, 0.1);
        Assert.Equal(DensityData.DensityChannelC, density.AutoIndex);
        Assert.Equal("T", density.StatusLabel);
        Assert.Equal(DensityStatus.None, DensityStatusExtensions.GetDensityStatus(""));
    }

    [Fact]
    public void CmykThroughTheLookUpTables()
    {
        var d50 = ReferenceWhite.D50_2.GetXYZ();

        Close(new[] { 0.0, 0, 0, 0 }, ColorUtils.XyzToCmyk(d50, d50, false), 0.01);
        Assert.True(ColorUtils.XyzToCmyk(new[] { 0.0, 0, 0 }, d50, false)[3] > 0.9);
        Close(new[] { 16.0, 0, 0 }, ColorUtils.XyzToLab(ColorUtils.CmykToXyz(new[] { 0.0, 0, 0, 1 }, d50, false), d50), 0.5);

        // black-point compensation maps the tables' black of L* 16 onto black, and keeps white
        Close(new[] { 0.0, 0, 0 }, ColorUtils.CmykToXyz(new[] { 0.0, 0, 0, 1 }, d50, true), 1e-5);
        Assert.True(ColorUtils.XyzToCmyk(new[] { 0.0, 0, 0 }, d50, true)[3] >= 0.99);
        Close(new[] { 0.0, 0, 0, 0 }, ColorUtils.XyzToCmyk(d50, d50, true), 0.01);
        Close(d50, ColorUtils.CmykToXyz(new[] { 0.0, 0, 0, 0 }, d50, true), 1e-3);

        // each ink alone gives its own hue: magenta a* > 0 and b* < 0, yellow b* > 0
        var magenta = ColorUtils.XyzToLab(ColorUtils.CmykToXyz(new[] { 0.0, 1, 0, 0 }, d50, false), d50);
        var yellow = ColorUtils.XyzToLab(ColorUtils.CmykToXyz(new[] { 0.0, 0, 1, 0 }, d50, false), d50);
        Assert.True(magenta[1] > 50 && magenta[2] < 0 && yellow[2] > 50, $"magenta {string.Join(", ", magenta)}, yellow {string.Join(", ", yellow)}");

        var xyz = ColorUtils.LabToXyz(new[] { 55.0, 20.0, -15.0 }, d50);
        var back = ColorUtils.CmykToXyz(ColorUtils.XyzToCmyk(xyz, d50, false), d50, false);
        Assert.True(ColorUtils.DeltaE00(ColorUtils.XyzToLab(xyz, d50), ColorUtils.XyzToLab(back, d50)) < 3);
    }
}
