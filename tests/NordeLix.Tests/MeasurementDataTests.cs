using NordeLix;

namespace NordeLix.Tests;

public class MeasurementDataTests
{
    private static readonly double[] XyzA = { 0.41, 0.35, 0.22 };
    private static readonly double[] XyzB = { 0.39, 0.36, 0.27 };

    private static byte[] Spectrum() =>
        Enumerable.Range(0, 31).Select(i => 0.2f + 0.02f * i).ToArray().AsByteArray();

    public static TheoryData<IMeasurementData, ReferenceWhite> Families() => new()
    {
        { new MeasurementData.Mini(1, XyzA), ReferenceWhite.D50_2 },
        { new MeasurementData.Pro(1, XyzA), ReferenceWhite.D50_2 },
        { new MeasurementData.QC(1, XyzA, XyzB, 2500, 2710, true, true), ReferenceWhite.D65_10 },
        { new MeasurementData.Pro2(1, XyzA, XyzB, 2500, 2710, false), ReferenceWhite.D50_2 },
        { new MeasurementData.Mini2(1, XyzA, XyzB, 2500, 2710, true), ReferenceWhite.D65_10 },
        { new MeasurementData.Spectro2(1, Spectrum(), ScanMode.M1, 24.5f, 25.25f, true, false), ReferenceWhite.D65_10 },
        { new MeasurementData.Mini3(1, Spectrum(), 24.5f, 25.25f, false, true), ReferenceWhite.F2_2 },
        { new MeasurementData.SpectroL(1, Spectrum(), ScanMode.M0, 24.5f, 25.25f, true, true), ReferenceWhite.A_10 },
    };

    [Theory]
    [MemberData(nameof(Families))]
    public void RawRoundTripKeepsTheColour(IMeasurementData measurement, ReferenceWhite reference)
    {
        var restored = MeasurementData.FromRaw(measurement.Raw);

        Assert.Equal(measurement.DeviceType, restored.DeviceType);
        Assert.Equal(measurement.Mode, restored.Mode);
        Assert.Equal(measurement.TScan, restored.TScan);
        Assert.Equal(measurement.Raw, restored.Raw);
        foreach (var type in new[] { ColorType.CIEXYZ, ColorType.CIELAB })
        {
            Assert.Equal(measurement.ToColorData(reference, type).Value, restored.ToColorData(reference, type).Value);
        }
        Assert.Equal(measurement.ToRgbValue(reference), restored.ToRgbValue(reference));
    }

    [Fact]
    public void StoredXyzIsReturnedPerReference()
    {
        var qc = new MeasurementData.QC(1, XyzA, XyzB, 2500, 2710, true, true);

        Assert.Equal(XyzA, qc.ToColorData(ReferenceWhite.D50_2).Value);
        Assert.Equal(XyzB, qc.ToColorData(Illuminant.D65, Observer.CIE1964).Value);
        Assert.Equal(ColorUtils.XyzToLab(XyzA, ReferenceWhite.D50_2), qc.ToColorData(ReferenceWhite.D50_2, ColorType.CIELAB).Value);
    }

    [Fact]
    public void UnsupportedOrBrokenInputGivesNull()
    {
        var pro = new MeasurementData.Pro(1, XyzA);
        Assert.Null(pro.ToColorData(ReferenceWhite.D65_10));
        Assert.False(pro.ProvidesColor(Illuminant.A, Observer.CIE1931));
        Assert.Null(new MeasurementData.Spectro2(1, Spectrum(), ScanMode.M0, 0, 0, false, false).ToColorData(ReferenceWhite.Empty));

        var raw = Convert.FromBase64String(pro.Raw);
        Assert.Null(MeasurementData.FromRaw(Convert.ToBase64String(raw.Take(raw.Length - 1).ToArray())));
        raw[0] = 0x42; // no such device type
        Assert.Null(MeasurementData.FromRaw(Convert.ToBase64String(raw)));
    }

    [Fact]
    public void SpectralAndDensityNeedALicence()
    {
        LicenseManager.Deactivate();
        var spectro = new MeasurementData.SpectroL(1, Spectrum(), ScanMode.M2, 24.5f, 25.25f, true, true);

        Assert.False(spectro.ProvidesSpectral);
        Assert.False(spectro.ProvidesDensity);
        Assert.Null(spectro.SpectralData);
        Assert.Null(spectro.ToDensityData());
        Assert.Null(new SpectralData(new[] { 400, 410 }, new[] { 0.5f, 0.5f }).ToDensityData());
    }
}
