using System;

namespace NordeLix
{
    /// <summary>
    /// Extension methods for dealing with temperature coefficients.
    /// </summary>
    internal static class TemperatureCoefficientsExtensions
    {
        #region "CONSTANTS & TYPES"

        /// <summary>
        /// Adjustable adjustment relaxation parameter.
        /// </summary>
        private const double TEMPERATURE_COMPENSATION_RELAXATION = 1.0;
        
        /// <summary>
        /// Maximum allowable temperature delta from reference.
        /// </summary>
        private const int TEMPERATURE_MAXIMUM_DELTA_T = 100;
        
        #endregion

        #region "METHODS"

        /// <summary>
        /// Get individual double adjustment values.
        /// </summary>
        /// <param name="value">The source value.</param>
        /// <returns>Adjustment value for spectral, green, and red channels.</returns>
        public static double[] GetDoubles(this TemperatureCoefficients value)
        {
            // Every set is negative, so a scan warmer than the reference divides by a number below
            // 1 and increases the raw value.
            switch (value)
            {
                case TemperatureCoefficients.PRO2_YUJI_5000_G01:
                    return new double[]
                    {
                        -0.000371032907323720,
                        -0.000383928068674555,
                        -0.000704195837372986
                    };
                case TemperatureCoefficients.PRO2_YUJI_6500_G01:
                    return new double[]
                    {
                        -0.000393515772020019,
                        -0.000401168915218116,
                        -0.000688815273750229
                    };
                case TemperatureCoefficients.MINI_YUJI_6500_G01:
                    return new double[]
                    {
                        -0.000381158134572364,
                        -0.000386500835259737,
                        -0.000653231265527265
                    };
                case TemperatureCoefficients.PRO2_CREE_5000_J95:
                    return new double[]
                    {
                        -0.000280673752015275,
                        -0.000330639707546565,
                        -0.000194735155316865
                    };
                case TemperatureCoefficients.PRO2_CREE_6500_J95:
                    return new double[]
                    {
                        -0.000291297870817578,
                        -0.000373466926187596,
                        -0.000208370376130058
                    };
                case TemperatureCoefficients.MINI_CREE_6500_J95:
                    return new double[]
                    {
                        -0.000290534182078590,
                        -0.000348271947416198,
                        -0.000176149169084110
                    };
                default:
                    // Unknown or NONE coefficients give zeros. The divisor in ApplyToRaw is then
                    // 1, so the values pass through unchanged.
                    return new double[] { 0, 0, 0 };
            }
        }

        /// <summary>
        /// Map a specifc type A device to its temperature coefficients.
        /// </summary>
        /// <param name="device">The device to map.</param>
        /// <param name="reference">The reference white of the spectrum.</param>
        /// <returns>The temperature coefficients type.</returns>
        public static TemperatureCoefficients GetTemperatureCoefficients(
            this IDeviceTypeA device, ReferenceWhite reference)
        {
            // Only Mini2, Pro2 and QC have coefficients. Every other type gets NONE.
            switch (device.Type)
            {
                case DeviceType.Mini2:
                    // Mini2 ignores the reference white and always uses the 6500 set, even when
                    // D50_2 is asked for.
                    switch (device.HardwareVersion.Minor)
                    {
                        case 0:
                        case 1:
                            return TemperatureCoefficients.MINI_YUJI_6500_G01;
                        case 2:
                            return TemperatureCoefficients.MINI_CREE_6500_J95;
                        default:
                            return TemperatureCoefficients.NONE;
                    }

                case DeviceType.Pro2:
                case DeviceType.QC:
                    // The hardware minor version selects the LED supplier. Minor 0 and 1 share one
                    // set and minor 2 uses the other.
                    switch (device.HardwareVersion.Minor)
                    {
                        case 0:
                        case 1:
                            switch (reference)
                            {
                                case ReferenceWhite.D50_2:
                                    return TemperatureCoefficients.PRO2_YUJI_5000_G01;
                                case ReferenceWhite.D65_10:
                                    return TemperatureCoefficients.PRO2_YUJI_6500_G01;
                                default:
                                    return TemperatureCoefficients.NONE;
                            }
                        case 2:
                            switch (reference)
                            {
                                case ReferenceWhite.D50_2:
                                    return TemperatureCoefficients.PRO2_CREE_5000_J95;
                                case ReferenceWhite.D65_10:
                                    return TemperatureCoefficients.PRO2_CREE_6500_J95;
                                default:
                                    return TemperatureCoefficients.NONE;
                            }
                        default:
                            return TemperatureCoefficients.NONE;
                    }
                default:
                    return TemperatureCoefficients.NONE;
            }
        }

        /// <summary>
        /// Check if scan temperature is too far outside of the reference temperature.
        /// </summary>
        /// <remarks>
        /// Assumes degrees Celsius.
        /// </remarks>
        /// <param name="tScan">The scan temperature.</param>
        /// <param name="tReference">The reference temperature.</param>
        /// <returns>True if too far apart, false otherwise.</returns>
        public static bool IsTemperatureOutOfRange(this int tScan, int tReference)
        {
            // The limit is inclusive. A difference of exactly 100 is still in range, and 101 is
            // out.
            return Math.Abs(tScan - tReference) > TEMPERATURE_MAXIMUM_DELTA_T;
        }

        /// <summary>
        /// Apply the coefficients to the raw values.
        /// </summary>
        /// <param name="coeffs">The coefficients apply.</param>
        /// <param name="raw">The raw array.</param>
        /// <param name="tScan">The temperature at time of scan.</param>
        /// <param name="tReference">The reference temperature (saved).</param>
        /// <returns>An adjusted array.</returns>
        public static int[] ApplyToRaw(
            this TemperatureCoefficients coeffs,
            int[] raw,
            int tScan,
            int tReference)
        {
            if (raw == null || raw.Length != 3)
            {
                return Array.Empty<int>();
            }

            // When the coefficients are NONE, the same array instance is returned, not a copy.
            // Changing the result would change the caller's raw array.
            if (coeffs == TemperatureCoefficients.NONE)
            {
                return raw;
            }
            
            double[] a = coeffs.GetDoubles();

            // The difference is clamped to ±100 so the divisor stays near 1. With coefficients
            // around -0.0007, the smallest divisor is about 0.93 and it never reaches zero.
            int tDelta = tScan - tReference;

            if (tDelta < -TEMPERATURE_MAXIMUM_DELTA_T)
            {
                tDelta = -TEMPERATURE_MAXIMUM_DELTA_T;
            }
            else if (tDelta > TEMPERATURE_MAXIMUM_DELTA_T)
            {
                tDelta = TEMPERATURE_MAXIMUM_DELTA_T;
            }

            int[] result = new int[3];
            
            for (int i = 0; i < raw.Length; i++)
            {
                // Worked example: raw 10000, a = -0.0004, tDelta 10 gives a divisor of 0.996, so
                // the result is 10040.16, rounded to 10040.
                result[i] =
                    (int)Math.Round(raw[i] / (1.0 + TEMPERATURE_COMPENSATION_RELAXATION * a[i] * tDelta));
            }
            
            return result;
        }

        #endregion
    }
}
