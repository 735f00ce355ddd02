namespace NordeLix;

using System.Globalization;
using System.Text;

/// <summary>
/// Conversions between values and their little-endian wire bytes. Short input (a failed read
/// gives an empty array) is padded with zeros rather than rejected.
/// </summary>
internal static class DataUtils
{
    internal static ulong CurrentTimeMillis() => (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    internal static DateTime AsDateTime(this ulong ms) => DateTime.UnixEpoch.AddMilliseconds(ms);

    private static byte[] Pad(byte[] bytes, int size) =>
        bytes.Length >= size ? bytes : bytes.Concat(new byte[size - bytes.Length]).ToArray();

    // scalars from bytes

    internal static byte AsByte(this byte[] bytes) => Pad(bytes, 1)[0];
    internal static bool AsBool(this byte[] bytes) => AsByte(bytes) != 0;
    internal static short AsShort(this byte[] bytes) => BitConverter.ToInt16(Pad(bytes, 2));
    internal static ushort AsUShort(this byte[] bytes) => BitConverter.ToUInt16(Pad(bytes, 2));
    internal static int AsInt(this byte[] bytes) => BitConverter.ToInt32(Pad(bytes, 4));
    internal static uint AsUInt(this byte[] bytes) => BitConverter.ToUInt32(Pad(bytes, 4));
    internal static long AsLong(this byte[] bytes) => BitConverter.ToInt64(Pad(bytes, 8));
    internal static ulong AsULong(this byte[] bytes) => BitConverter.ToUInt64(Pad(bytes, 8));
    internal static float AsFloat(this byte[] bytes) => BitConverter.ToSingle(Pad(bytes, 4));

    // arrays from bytes (trailing bytes that do not fill a whole value are dropped)

    private static T[] AsArray<T>(byte[] bytes, int size, Func<byte[], int, T> convert) =>
        Enumerable.Range(0, bytes.Length / size).Select(i => convert(bytes, i * size)).ToArray();

    internal static short[] AsShortArray(this byte[] bytes) => AsArray(bytes, 2, BitConverter.ToInt16);
    internal static ushort[] AsUShortArray(this byte[] bytes) => AsArray(bytes, 2, BitConverter.ToUInt16);
    internal static float[] AsFloatArray(this byte[] bytes) => AsArray(bytes, 4, BitConverter.ToSingle);
    internal static double[] AsDoubleArray(this byte[] bytes) => AsArray(bytes, 8, BitConverter.ToDouble);

    // bytes from values

    internal static byte AsByte(this bool value) => value ? (byte)1 : (byte)0;
    internal static int AsInt(bool value) => value ? 1 : 0;
    internal static byte[] AsByteArray(this bool value) => new[] { value.AsByte() };
    internal static byte[] AsByteArray(this ushort value) => BitConverter.GetBytes(value);
    internal static byte[] AsByteArray(this int value) => BitConverter.GetBytes(value);
    internal static byte[] AsByteArray(this long value) => BitConverter.GetBytes(value);
    internal static byte[] AsByteArray(this ulong value) => BitConverter.GetBytes(value);
    internal static byte[] AsByteArray(this float value) => BitConverter.GetBytes(value);
    internal static byte[] AsByteArray(this float[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();
    internal static byte[] AsByteArray(this double[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

    // text

    internal static string AsHexString(this byte[] bytes, string separator = "") =>
        string.Join(separator, bytes.Select(b => b.ToString("X2")));

    /// <summary>Decodes text (UTF-8 unless given), dropping the NUL padding of fixed-size fields.</summary>
    internal static string AsString(this byte[] bytes, Encoding? encoding = null) =>
        (encoding ?? Encoding.UTF8).GetString(bytes).Trim('\0');

    /// <summary>Parses "AA:BB:CC:DD:EE:FF" (or the bare hex digits); null when it is not an address.</summary>
    internal static ulong? AsAddressULong(this string? address)
    {
        var hex = address?.Replace(":", string.Empty) ?? string.Empty;
        return hex.Length == 12 && ulong.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    internal static string AsAddressString(this ulong address) =>
        string.Join(":", Enumerable.Range(0, 6).Select(i => ((address >> (8 * (5 - i))) & 0xFF).ToString("X2")));

    internal static int ParseInt(string value, int fallback) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : fallback;

    internal static void Fill(byte[] buffer, byte value) => Array.Fill(buffer, value);
}
