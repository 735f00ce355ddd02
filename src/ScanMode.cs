/*
 * Defines the device scan modes as byte values and converts between them, raw bytes, display names
 * and the legacy mode enumeration. The legacy mapping is defined in one direction only, in
 * GetLegacyValue. The other legacy conversions search enum members against that mapping and fall
 * back to NA when nothing matches.
 */
using System;
using System.Linq;

#pragma warning disable CS1591

namespace NordeLix
{
    /// <summary>
    /// Scan mode enumerator (device modes)
    /// </summary>
    public enum ScanMode : byte
    {
        /// <summary>
        /// Reflective A (chart mode)
        /// </summary>
        M0 = 0x00,

        /// <summary>
        /// Patch mode
        /// </summary>
        M1 = 0x01,

        /// <summary>
        /// Error mode
        /// </summary>
        M2 = 0x02,

        /// <summary>
        /// Invalid / unsupported scan mode (inactive)
        /// </summary>
        NA = 0xff
    };

    public static class ScanModeExtensions
    {
        internal static ScanModeLegacy GetScanModeLegacy(this ScanMode mode) =>
            Enum.GetValues(typeof(ScanModeLegacy)).OfType<ScanModeLegacy>().Where(x => x.GetScanMode() == mode).DefaultIfEmpty(ScanModeLegacy.NA).First();

        internal static ScanModeLegacy GetScanModeLegacy(this byte value) =>
            Enum.GetValues(typeof(ScanModeLegacy)).OfType<ScanModeLegacy>().Where(x => (byte)x == value).DefaultIfEmpty(ScanModeLegacy.NA).First();

        public static string GetFullName(this ScanMode value) =>
            value == ScanMode.NA ? "N/A" : Enum.GetName(typeof(ScanMode), value);

        /// <summary>
        /// Only M0 and M1 have legacy values (2 and 1); M2 and NA both map to 255.
        /// </summary>
        internal static byte GetLegacyValue(this ScanMode mode) =>
            mode switch
            {
                ScanMode.M0 => (byte)2,
                ScanMode.M1 => (byte)1,
                _ => (byte)255
            };

        internal static ScanMode GetScanMode(this ScanModeLegacy legacy) =>
            Enum.GetValues(typeof(ScanMode)).OfType<ScanMode>().Where(x => x.GetLegacyValue() == (byte)legacy).DefaultIfEmpty(ScanMode.NA).First();

        public static ScanMode GetScanMode(this byte value) =>
            Enum.GetValues(typeof(ScanMode)).OfType<ScanMode>().Where(x => (byte)x == value).DefaultIfEmpty(ScanMode.NA).First();
    }
}
