using System;

namespace NordeLix
{
    /// <summary>
    /// Calibration coefficients for calculating a target color.
    /// </summary>
    internal class CalibrationCoefficients
    {
        #region "CONSTANTS & TYPES"

        /// <summary>
        /// The expected coefficient array length.
        /// </summary>
        internal const uint COEFFICIENT_COUNT = 10;

        /// <summary>
        /// The internal value to indicate an error.
        /// </summary>
        internal static readonly double[] ERROR_ARRAY = 
        { 
            double.NaN, 
            double.NaN, 
            double.NaN 
        };

        #endregion

        #region "FIELDS & PROPERTIES"
        
        /// <summary>
        /// First coefficient array (X channel).
        /// </summary>
        private readonly double[] XC;
        
        /// <summary>
        /// Second coefficient array (Y channel).
        /// </summary>
        private readonly double[] YC;

        /// <summary>
        /// Third coefficient array (Z channel).
        /// </summary>
        private readonly double[] ZC;

        #endregion

        #region "CONSTRUCTORS & DESTRUCTORS"
        
        /// <summary>
        /// Construct a Coefficients instance.
        /// </summary>
        /// <param name="xc">The X coefficient array.</param>
        /// <param name="yc">The Y coefficient array.</param>
        /// <param name="zc">The Z coefficient array.</param>
        public CalibrationCoefficients(double[] xc, double[] yc, double[] zc)
        {
            // The arrays are kept by reference and not copied. ApplyToRaw checks their lengths on
            // each call, not here.
            XC = xc;
            YC = yc;
            ZC = zc;
        }

        #endregion

        #region "METHODS"

        /// <summary>
        /// Apply calibration coefficients to a set of raw XYZ values.
        /// </summary>
        /// <param name="raw">The source XYZ values.</param>
        /// <returns>The calibrated XYZ values.</returns>
        public double[] ApplyToRaw(int[] raw)
        {
            // Any input of the wrong shape gives an empty array instead of an exception. Callers
            // must check the length before using the result.
            if (raw == null || raw.Length != 3 ||
                XC.Length != COEFFICIENT_COUNT || 
                YC.Length != COEFFICIENT_COUNT ||
                ZC.Length != COEFFICIENT_COUNT)
            {
                return Array.Empty<double>();                
            }
            
            double[] b = new double[3];

            for (int i = 0; i < b.Length; i++)
            {
                double[] coeffs;

                switch (i)
                {
                    case 0:
                        coeffs = XC;
                        break;
                    case 1:
                        coeffs = YC;
                        break;
                    case 2:
                        coeffs = ZC;
                        break;
                    default:
                        // This branch cannot be reached while b has length 3. It is there only so
                        // coeffs is definitely assigned.
                        return Array.Empty<double>();
                }

                // This is a full second-order polynomial in three inputs: six squared and cross
                // terms, three linear terms and one constant, which is why exactly 10 coefficients
                // are needed. With an all-zero raw input, b[i] is coeffs[9] / 100.
                b[i] = 
                    coeffs[0] * raw[0] * raw[0] +
                    coeffs[1] * raw[0] * raw[1] +
                    coeffs[2] * raw[0] * raw[2] +
                    coeffs[3] * raw[0] +
                    coeffs[4] * raw[1] * raw[1] +
                    coeffs[5] * raw[1] * raw[2] +
                    coeffs[6] * raw[1] +
                    coeffs[7] * raw[2] * raw[2] +
                    coeffs[8] * raw[2] +
                    coeffs[9];
                    
                // The polynomial result is divided by 100 to give the calibrated value. For
                // example, a sum of 4520 becomes 45.2.
                b[i] /= 100.0;
            }

            return b;
        }
        
        #endregion
    }
}
