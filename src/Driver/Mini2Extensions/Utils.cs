/*
 * Adds temperature compensation for raw integer readings; if either temperature is the
 * short.MinValue marker, the same array is returned untouched.
 */
namespace NordeLix.Driver.Mini2Extensions {
    internal static class Utils {
        internal static int[] ApplyTemperatureCompensation(
            this int[] raw,
            int tScan,
            int tRef,
            TemperatureCoefficients tCoeff) {
            // No calibration data available yet
            if (tScan == short.MinValue || tRef == short.MinValue) {
                return raw;
            }
            return tCoeff.ApplyToRaw(raw, tScan, tRef);
        }
    }
}
