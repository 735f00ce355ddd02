using NordeLix;

namespace NordeLix.Tests;

public class DataUtilsTests
{
    [Fact]
    public void StoredValuesRoundTripLittleEndian()
    {
        Assert.Equal(new byte[] { 0x34, 0x12 }, ((ushort)0x1234).AsByteArray());
        Assert.Equal(-123456, (-123456).AsByteArray().AsInt());
        Assert.Equal(1234567890123UL, 1234567890123UL.AsByteArray().AsULong());
        Assert.Equal(21.5f, 21.5f.AsByteArray().AsFloat());
        Assert.Equal(new[] { 0.25, -1e10, 3.0 }, new[] { 0.25, -1e10, 3.0 }.AsByteArray().AsDoubleArray());
        Assert.Equal(new[] { 0.5f, 1.5f }, new[] { 0.5f, 1.5f }.AsByteArray().AsFloatArray());
        Assert.Equal(new ushort[] { 1, 0xFFFF }, new byte[] { 1, 0, 0xFF, 0xFF, 9 }.AsUShortArray());

        // a failed read passes an empty array
        Assert.Empty(Array.Empty<byte>().AsDoubleArray());
        Assert.Equal(0, Array.Empty<byte>().AsUShort());
        Assert.False(Array.Empty<byte>().AsBool());

        Assert.Equal("0AFF", new byte[] { 0x0A, 0xFF }.AsHexString());
        Assert.Equal("note", new byte[] { (byte)'n', (byte)'o', (byte)'t', (byte)'e', 0, 0 }.AsString());
        Assert.Equal("C0:FF:EE:00:12:34", 0xC0FFEE001234UL.AsAddressString());
        Assert.Equal(0xC0FFEE001234UL, DataUtils.AsAddressULong("C0:FF:EE:00:12:34"));
        Assert.Null(DataUtils.AsAddressULong("not an address"));
        Assert.Equal(new DateTime(2001, 9, 9, 1, 46, 40, DateTimeKind.Utc), 1_000_000_000_000UL.AsDateTime());
    }
}
