using System.Formats.Asn1;
using NordeLix;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NordeLix.Tests;

public class LicenseTests
{
    private const string Options = "u=0123&d=0&d=5&f=1&f=2&t=4102444800";

    /// <summary>A DER SEQUENCE of two INTEGERs, as a real signature is, but with arbitrary r and s.</summary>
    private static string WellFormedSignature()
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            writer.WriteIntegerUnsigned(Enumerable.Repeat((byte)0x5A, 32).ToArray());
            writer.WriteIntegerUnsigned(Enumerable.Repeat((byte)0xA5, 32).ToArray());
        }
        return Convert.ToBase64String(writer.Encode());
    }

    [Fact]
    public void NotActivatedReportsNothing()
    {
        LicenseManager.Deactivate();

        Assert.Equal(LicenseManagerState.Inactive, LicenseManager.State);
        Assert.Empty(LicenseManager.Features);
        Assert.Empty(LicenseManager.AllowedDeviceTypes);
        Assert.Equal(string.Empty, LicenseManager.Uuid);
        Assert.Equal(DateTime.UnixEpoch, LicenseManager.Expiry);
        Assert.False(LicenseManager.IsFeatureEnabled(LicenseFeature.BasicData));
    }

    [Theory]
    [InlineData(null)]            // well-formed DER that does not match the options
    [InlineData("not base64 !")]  // not Base64
    public void BadSignatureIsRefusedAndDeactivateResets(string? signature)
    {
        var state = LicenseManager.Activate(Options, signature ?? WellFormedSignature());

        Assert.Equal(LicenseManagerState.ErrorLicenseBadSignature, state);
        Assert.Equal(LicenseManagerState.ErrorLicenseBadSignature, LicenseManager.State);
        Assert.Empty(LicenseManager.Features);
        Assert.Empty(LicenseManager.AllowedDeviceTypes);
        Assert.False(LicenseManager.IsDeviceTypeSupported(DeviceType.Mini));

        LicenseManager.Deactivate();
        Assert.Equal(LicenseManagerState.Inactive, LicenseManager.State);
    }
}
