using System;
using System.Linq;

namespace NordeLix
{
    /// <summary>
    /// Print densities for one spectral scan, in cyan, magenta, yellow, black order.
    /// </summary>
    public class DensityData : IDensityData
    {
        public const int DensityChannelC = 0;
        public const int DensityChannelM = 1;
        public const int DensityChannelY = 2;
        public const int DensityChannelK = 3;
        /// <summary>
        /// Minimum ratio of the smallest to largest of the C, M, Y densities at which a sample
        /// counts as grey.
        /// </summary>
        private const double GreyThreshold = 0.82;

        private readonly double[] _Value;
        private readonly DensityStatus _Status;
        private readonly ScanMode _Mode;

        /// <summary>
        /// Creates a new instance of the <see cref="DensityData"/> class.
        /// </summary>
        /// <param name="lambda">Array of 31 numbers, 400 - 700, at 10 nm measurement intervals, representing the wavelength at which each <paramref name="reflectance"/> value was measured.</param>
        /// <param name="reflectance">Array of 31 numbers, in the range of <c>[0.0, 1.0]</c>, representing the percentage of light reflected off the measurement surface at the given <paramref name="lambda"/>.</param>
        /// <param name="mode">The scan mode of the measurement from which density data was sourced.</param>
        /// <param name="status">The density status to use when calculating channel densities.</param>
        public DensityData(int[] lambda, float[] reflectance, ScanMode mode = ScanMode.M2, DensityStatus status = DensityStatus.T)
        {
            _Mode = mode;
            _Status = status;
            // Densities are computed once here and not recalculated when Value is read.
            _Value = ColorUtils.Spectral10ToDensity(lambda, reflectance, status);
        }

        /// <summary>
        /// The density channel values of the measurement, in <c>[cyan, magenta, yellow, black]</c> order.
        /// </summary>
        public double[] Value => _Value;

        /// <summary>
        /// The index of the calculated density value of the most prominent colorant.
        /// </summary>
        public int AutoIndex => IsGrey ? DensityChannelK : MaxIndex;

        /// <summary>
        /// The status by which density channel values were calculated.
        /// </summary>
        public DensityStatus Status => _Status;

        /// <summary>
        /// A text string describing the status by which density values were calculated.
        /// </summary>
        public string StatusLabel => _Status.GetFullName();

        /// <summary>
        /// The scan mode of the measurement from which density data was sourced.
        /// </summary>
        public ScanMode Mode => _Mode;

        private double Max => Value.Max();
        private int MaxIndex
        {
            get
            {
                try
                {
                    // Returns the first channel holding the maximum, so ties go to the lower
                    // index.
                    return Array.IndexOf(Value, Max);
                }
                catch
                {
                    return -1;
                }
            }
        }
        /// <summary>
        /// Only the C, M and Y channels take part, so K never affects the greyness ratio.
        /// </summary>
        private double Greyness
        {
            get
            {
                double[] cmy = new double[3];
                for (int i = 0; i < cmy.Length; i ++)
                {
                    cmy[i] = Value[i];
                }
                // Example: C 0.90, M 1.00, Y 0.95 gives 0.90, which passes the 0.82 threshold and
                // makes AutoIndex report K. If all three are zero the division gives NaN, which
                // never passes.
                return cmy.Min() / cmy.Max();
            }
        }
        private bool IsGrey => Greyness >= GreyThreshold;
    }
}
