/*
 * Turns base64 DER text into the pieces ECDsa needs: a P-256 public key as an ECParameters point,
 * and a signature as fixed-width r and s arrays. Both parsers catch every exception and report
 * failure through their bool result instead of throwing.
 */
namespace NordeLix;

using System;
using System.Linq;
using System.Formats.Asn1;
using System.Security.Cryptography;

internal static class LicenseUtils
{
    private const string LogPrefix = "LicenseUtils";

    private const string PublicKeyPrefix = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE";
    private const int PublicKeyLength = 91; // 91 bytes of X509 for the NIST P-256...

    private const int CurveParameterLength = 32; // ...is 32 bytes each of qX and qY

    public static bool TryParsePublicKeyDer(string der, out ECParameters curveParams)
    {
        curveParams = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256
        };

        try
        {
            byte[] inputBuffer = Convert.FromBase64String(der);
            if (inputBuffer.Length != PublicKeyLength)
            {
                throw new FormatException("Raw public key is not the correct length");
            }

            var prefixBuffer = Convert.FromBase64String(PublicKeyPrefix);
            // The 36-character prefix decodes to 27 bytes, and 27 + 32 + 32 = 91, so after an
            // exact prefix match the remaining bytes are X followed by Y.
            if (!inputBuffer.Take(prefixBuffer.Length).SequenceEqual(prefixBuffer))
            {
                throw new CryptographicException("Raw key is not the correct format");
            }

            var qX = new byte[CurveParameterLength];
            Buffer.BlockCopy(inputBuffer, prefixBuffer.Length, qX, 0, qX.Length);

            var qY = new byte[CurveParameterLength];
            Buffer.BlockCopy(inputBuffer, prefixBuffer.Length + qX.Length, qY, 0, qY.Length);

            curveParams.Q.X = qX;
            curveParams.Q.Y = qY;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool TryParseSignatureDer(string der, out byte[] r, out byte[] s)
    {
        AsnReader reader;

        try
        {
            byte[] inputBuffer = Convert.FromBase64String(der);
            reader = new AsnReader(inputBuffer, AsnEncodingRules.DER).ReadSequence(null);
            // A DER integer gains a leading 0x00 when its top bit is set, so r or s may arrive as
            // 33 bytes; trimming and left-padding brings each to the 32 bytes that the r-then-s
            // signature format expects.
            r = TrimAndPadMemory(reader.ReadIntegerBytes(null));
            s = TrimAndPadMemory(reader.ReadIntegerBytes(null));
        }
        catch (Exception)
        {
            r = Array.Empty<byte>();
            s = Array.Empty<byte>();
        }
        // TrimAndPadMemory always returns a 32-byte buffer, so this is false only after an
        // exception.
        return r.Length > 0 && s.Length > 0;
    }

    /// <summary>
    /// Strips leading trimValue bytes and right-aligns the rest in a buffer prefilled with
    /// padValue. Example: 00 8F followed by 31 more bytes becomes 32 bytes starting 8F; a 31-byte
    /// value gets one pad byte in front.
    /// </summary>
    private static byte[] TrimAndPadMemory(ReadOnlyMemory<byte> memory, byte trimValue = 0x00, byte padValue = 0x00, int finalLength = 32)
    {
        byte[] buffer = new byte[CurveParameterLength];
        DataUtils.Fill(buffer, padValue);

        var arraySlice = memory.ToArray().SkipWhile(x => x == trimValue);
        var length = Math.Min(arraySlice.Count(), finalLength);
        var offset = finalLength - length;
        Buffer.BlockCopy(arraySlice.ToArray(), 0, buffer, offset, length);
        return buffer;
    }
}
